/*
 * Provides a full-screen, borderless editor for a multi-floor grid map held in a MapEditorModel,
 * where each cell is a Color that the model maps to a brush type. Toolbar, floor tabs, layer
 * toggle and palette are built as plain controls and laid out by hand around a custom-painted
 * canvas. Mouse handlers turn screen points into cells and write brush colors into the model's
 * tile or sky arrays, keeping gap cells in sync with sky layers and opening item-box or pushbutton
 * dialogs. Every edit invalidates the canvas, whose paint handler redraws the whole grid from the
 * model. The Back, View and Escape actions set SwitchToView and a DialogResult so the caller can
 * tell how the editor was left.
 */
using System.Drawing.Drawing2D;
using Common.Items;

namespace Common
{
    public class MapEditForm : Form
    {
        private readonly MapEditorModel _model;
        /// <summary>
        /// Width and height in pixels of one map cell on the canvas; changed by the wheel zoom and
        /// by AutoFitCells.
        /// </summary>
        private int _cellSize = 24;
        /// <summary>
        /// Screen position of the top-left corner of cell (0,0); panning and zooming move it, and
        /// it can go negative.
        /// </summary>
        private Point _scrollOffset = Point.Empty;
        /// <summary>
        /// Mouse position at the previous pan step, not at the start of the drag, because each move
        /// adds only the change since the last one.
        /// </summary>
        private Point _dragStart;
        private bool _isPanning;
        private bool _isDrawing;
        /// <summary>
        /// Button that began the current stroke, so mouse moves keep painting (left) or erasing
        /// (right) even if other buttons change.
        /// </summary>
        private MouseButtons _drawButton;
        private bool _showAdjacentFloors = true;

        /// <summary>
        /// Tiles edits the floor's cell colors; Sky edits the matching sky-layer array of the same
        /// floor.
        /// </summary>
        private enum EditLayer { Tiles, Sky }

        private EditLayer _editLayer = EditLayer.Tiles;
        private MapEditorModel.BrushType _currentBrush = MapEditorModel.BrushType.Wall;

        private readonly Panel _canvasPanel;
        private readonly Panel _palettePanel;
        private readonly Panel _floorPanel;
        private readonly Panel _layerPanel;
        private readonly Panel _toolbarPanel;
        private readonly Label _statusLabel;
        private readonly Label _coordLabel;

        /// <summary>
        /// Set before the form closes with DialogResult.OK, so whoever opened the editor can see
        /// that the user asked to go back to viewing.
        /// </summary>
        public bool SwitchToView { get; private set; } = false;

        public MapEditForm(MapEditorModel model)
        {
            _model = model;
            Text = $"Map Editor - {Path.GetFileName(_model.LoadedDirectory ?? "untitled")}";
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Maximized;
            BackColor = Color.FromArgb(30, 30, 30);
            DoubleBuffered = true;
            // KeyPreview lets the form's KeyDown see Escape even when a child control has focus.
            KeyPreview = true;

            _toolbarPanel = new Panel { Height = 36, BackColor = Color.FromArgb(32, 32, 38) };
            _floorPanel = new Panel { Height = 24, BackColor = Color.FromArgb(35, 35, 40) };
            _floorPanel.MouseDown += OnFloorPanelMouseDown;
            _layerPanel = new Panel { Height = 32, BackColor = Color.FromArgb(38, 38, 42) };
            _palettePanel = new Panel { BackColor = Color.FromArgb(40, 40, 45), AutoScroll = true, Padding = new Padding(4) };
            _statusLabel = new Label { Height = 15, BackColor = Color.FromArgb(45, 45, 48), ForeColor = Color.FromArgb(200, 200, 200), TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 0, 0) };
            _coordLabel = new Label { Height = 15, BackColor = Color.FromArgb(45, 45, 48), ForeColor = Color.FromArgb(160, 160, 160), TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 0, 0) };

            _canvasPanel = new DoubleBufferedPanel { BackColor = Color.FromArgb(20, 20, 20) };
            _canvasPanel.Paint += OnCanvasPaint;
            _canvasPanel.MouseDown += OnCanvasMouseDown;
            _canvasPanel.MouseMove += OnCanvasMouseMove;
            _canvasPanel.MouseUp += OnCanvasMouseUp;
            _canvasPanel.MouseWheel += OnCanvasMouseWheel;
            _canvasPanel.DoubleClick += OnCanvasDoubleClick;

            KeyDown += OnKeyDown;
            Resize += (_, _) => LayoutPanels();

            SuspendLayout();
            Controls.Add(_canvasPanel);
            Controls.Add(_palettePanel);
            Controls.Add(_coordLabel);
            Controls.Add(_statusLabel);
            Controls.Add(_layerPanel);
            Controls.Add(_floorPanel);
            Controls.Add(_toolbarPanel);
            ResumeLayout(true);

            BuildToolbar();
            BuildFloorTabs();
            BuildLayerToggle();
            BuildPalette();

            // Layout and cell fitting wait until the form is shown, because the maximized client
            // size, and so the canvas size AutoFitCells divides by, is only known then.
            Shown += (_, _) =>
            {
                LayoutPanels();
                AutoFitCells();
                _canvasPanel.Invalidate();
            };

            UpdateStatus();
        }

        /// <summary>
        /// Stacks toolbar (36), floor tabs (their current height) and layer bar (32) from the top,
        /// places the coordinate and status labels (15 each) at the bottom, and splits the rest
        /// into a 180-pixel palette on the left and the canvas on the right. With a client height
        /// of 800 and one row of tabs (28), the canvas gets 800 - 96 - 30 = 674 pixels of height.
        /// </summary>
        private void LayoutPanels()
        {
            int w = ClientSize.Width;
            int h = ClientSize.Height;
            // A minimized or not-yet-sized form reports zero, and the sizes below would come out
            // negative.
            if (w <= 0 || h <= 0) return;

            int toolH = 36;
            _toolbarPanel.Location = new Point(0, 0);
            _toolbarPanel.Size = new Size(w, toolH);

            _floorPanel.Location = new Point(0, toolH);
            _floorPanel.Size = new Size(w, _floorPanel.Height);
            int floorH = _floorPanel.Height;

            int layerH = 32;
            _layerPanel.Location = new Point(0, toolH + floorH);
            _layerPanel.Size = new Size(w, layerH);
            int topOffset = toolH + floorH + layerH;

            int statusH = 30;
            _statusLabel.Location = new Point(0, h - 15);
            _statusLabel.Size = new Size(w, 15);
            _coordLabel.Location = new Point(0, h - 30);
            _coordLabel.Size = new Size(w, 15);

            int canvasH = h - topOffset - statusH;
            // Keeps a usable canvas height when the window is very short, even if that makes the
            // canvas overlap the bottom labels.
            if (canvasH < 50) canvasH = 50;
            int paletteW = 180;
            int canvasW = w - paletteW;

            _palettePanel.Location = new Point(0, topOffset);
            _palettePanel.Size = new Size(paletteW, canvasH);

            _canvasPanel.Location = new Point(paletteW, topOffset);
            _canvasPanel.Size = new Size(canvasW, canvasH);
        }

        /// <summary>
        /// Picks the largest cell size at which the whole map fits, then clamps it to the model's
        /// limits and resets the pan. A canvas of 800x600 and a map of 40x30 give 20 and 20, so 20
        /// pixels per cell. Called only when the form is shown, so resizing later does not refit.
        /// </summary>
        private void AutoFitCells()
        {
            if (_model.MapWidth <= 0 || _model.MapHeight <= 0) return;
            // Falls back to 400 pixels when the canvas has no size yet, so the division still
            // yields a cell size.
            int cw = _canvasPanel.Width > 0 ? _canvasPanel.Width : 400;
            int ch = _canvasPanel.Height > 0 ? _canvasPanel.Height : 400;
            int cellW = cw / _model.MapWidth;
            int cellH = ch / _model.MapHeight;
            _cellSize = Math.Clamp(Math.Min(cellW, cellH), MapEditorModel.MinCellSize, MapEditorModel.MaxCellSize);
            _scrollOffset = Point.Empty;
        }

        /// <summary>
        /// Places the buttons left to right, moving x by each button's width plus a 4-pixel gap.
        /// </summary>
        private void BuildToolbar()
        {
            _toolbarPanel.Controls.Clear();
            int x = 4;

            var backBtn = new Button
            {
                Text = "Back (Esc)",
                FlatStyle = FlatStyle.Flat,
                Size = new Size(90, 28),
                Location = new Point(x, 4),
                ForeColor = Color.White,
                BackColor = Color.FromArgb(50, 50, 55),
                Font = new Font("Segoe UI", 8, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            backBtn.FlatAppearance.BorderColor = Color.FromArgb(80, 80, 85);
            // Back and VIEW do the same thing; setting DialogResult closes the form when it was
            // opened with ShowDialog.
            backBtn.Click += (_, _) => { SwitchToView = true; DialogResult = DialogResult.OK; };
            _toolbarPanel.Controls.Add(backBtn);
            x += 94;

            var viewBtn = new Button
            {
                Text = "VIEW",
                FlatStyle = FlatStyle.Flat,
                Size = new Size(70, 28),
                Location = new Point(x, 4),
                ForeColor = Color.White,
                BackColor = Color.FromArgb(40, 120, 80),
                Font = new Font("Segoe UI", 8, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            viewBtn.FlatAppearance.BorderColor = Color.FromArgb(80, 80, 85);
            viewBtn.Click += (_, _) => { SwitchToView = true; DialogResult = DialogResult.OK; };
            _toolbarPanel.Controls.Add(viewBtn);
            x += 74;

            var saveBtn = new Button
            {
                Text = "Save",
                FlatStyle = FlatStyle.Flat,
                Size = new Size(70, 28),
                Location = new Point(x, 4),
                ForeColor = Color.White,
                BackColor = Color.FromArgb(30, 60, 90),
                Font = new Font("Segoe UI", 8, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            saveBtn.FlatAppearance.BorderColor = Color.FromArgb(80, 80, 85);
            saveBtn.Click += (_, _) => OnSave();
            x += 74;
            _toolbarPanel.Controls.Add(saveBtn);

            var addFloorBtn = new Button
            {
                Text = "+ Floor",
                FlatStyle = FlatStyle.Flat,
                Size = new Size(70, 28),
                Location = new Point(x, 4),
                ForeColor = Color.White,
                BackColor = Color.FromArgb(50, 50, 55),
                Font = new Font("Segoe UI", 8, FontStyle.Regular),
                Cursor = Cursors.Hand
            };
            addFloorBtn.FlatAppearance.BorderColor = Color.FromArgb(80, 80, 85);
            addFloorBtn.Click += (_, _) => OnAddFloor();
            x += 74;
            _toolbarPanel.Controls.Add(addFloorBtn);

            var clearBtn = new Button
            {
                Text = "Clear",
                FlatStyle = FlatStyle.Flat,
                Size = new Size(58, 28),
                Location = new Point(x, 4),
                ForeColor = Color.White,
                BackColor = Color.FromArgb(100, 40, 40),
                Font = new Font("Segoe UI", 8, FontStyle.Regular),
                Cursor = Cursors.Hand
            };
            clearBtn.FlatAppearance.BorderColor = Color.FromArgb(80, 80, 85);
            clearBtn.Click += (_, _) => OnClearFloor();
            _toolbarPanel.Controls.Add(clearBtn);
        }

        /// <summary>
        /// Rebuilds one tab per floor in rows of ten, highlighting the current floor, then grows or
        /// shrinks the panel to fit the rows. It is called again after every floor switch so the
        /// highlight follows the current floor.
        /// </summary>
        private void BuildFloorTabs()
        {
            _floorPanel.Controls.Clear();
            int btnW = 80;
            int btnH = 24;
            int padX = 4;
            int padY = 2;
            int gap = 2;
            // stride includes gap so buttons don't overlap
            int strideX = btnW + gap;
            int strideY = btnH + gap;
            int tabsPerRow = 10;

            for (int i = 0; i < _model.Floors.Count; i++)
            {
                int col = i % tabsPerRow;
                int row = i / tabsPerRow;
                // The for-loop variable i is shared by all iterations, so the click handler
                // captures this copy; capturing i would make every tab use the final count.
                int floorIndex = i;
                var btn = new Button
                {
                    Text = $"Floor {i}",
                    FlatStyle = FlatStyle.Flat,
                    Size = new Size(btnW, btnH),
                    Location = new Point(padX + col * strideX, padY + row * strideY),
                    ForeColor = Color.White,
                    BackColor = i == _model.CurrentFloor ? Color.FromArgb(70, 100, 140) : Color.FromArgb(50, 50, 55),
                    Font = new Font("Segoe UI", 9, FontStyle.Regular),
                    Cursor = Cursors.Hand,
                    TabStop = false,
                    Tag = floorIndex
                };
                btn.FlatAppearance.BorderColor = Color.FromArgb(80, 80, 85);
                btn.Click += (_, _) => SwitchFloor(floorIndex);
                _floorPanel.Controls.Add(btn);
            }

            // Rounds up to whole rows and keeps at least one even with no floors: 12 floors give
            // (12 + 9) / 10 = 2 rows.
            int rows = Math.Max(1, (_model.Floors.Count + tabsPerRow - 1) / tabsPerRow);
            // Two rows give 2*2 + 2*26 - 2 = 54 pixels; the trailing gap after the last row is
            // dropped.
            int newFloorH = padY * 2 + rows * strideY - gap;
            if (_floorPanel.Height != newFloorH)
            {
                _floorPanel.Height = newFloorH;
                // The layer bar, palette and canvas sit below this panel, so a height change has
                // to move them too.
                LayoutPanels();
            }
        }

        private void SwitchFloor(int floorIndex)
        {
            _model.SwitchFloor(floorIndex);
            BuildFloorTabs();
            _canvasPanel.Invalidate();
            UpdateStatus();
        }

        /// <summary>
        /// Handles clicks on the tab panel's own background, which the tab buttons do not pass on,
        /// by turning the point into a floor index. A click at (90, 10) gives column 1, row 0 and
        /// so floor 1; indexes outside the floor list are ignored.
        /// </summary>
        private void OnFloorPanelMouseDown(object? sender, MouseEventArgs e)
        {
            int tabsPerRow = 10;
            int col = (e.X - 4) / 84;
            int row = (e.Y + 2) / 26;
            int idx = row * tabsPerRow + col;
            if (idx >= 0 && idx < _model.Floors.Count)
                SwitchFloor(idx);
        }

        /// <summary>
        /// Makes one button per EditLayer value plus the adjacent-floor checkbox after them, and
        /// rebuilds itself when a layer is picked so the highlight moves.
        /// </summary>
        private void BuildLayerToggle()
        {
            _layerPanel.Controls.Clear();
            var layers = Enum.GetValues<EditLayer>();

            foreach (var layer in layers)
            {
                var layerVal = layer;
                var btn = new Button
                {
                    Text = layer.ToString(),
                    FlatStyle = FlatStyle.Flat,
                    Size = new Size(80, 24),
                    Location = new Point(4 + (int)layer * 84, 4),
                    ForeColor = Color.White,
                    BackColor = layer == _editLayer ? Color.FromArgb(90, 60, 130) : Color.FromArgb(50, 50, 55),
                    Font = new Font("Segoe UI", 9, FontStyle.Regular),
                    Cursor = Cursors.Hand
                };
                btn.FlatAppearance.BorderColor = Color.FromArgb(80, 80, 85);
                btn.Click += (_, _) =>
                {
                    _editLayer = layerVal;
                    // Switching layer also resets the brush to one that appears in that layer's
                    // palette, so the current brush is always one the palette shows.
                    if (layerVal == EditLayer.Sky)
                        _currentBrush = MapEditorModel.BrushType.Sky_OutdoorDay;
                    else
                        _currentBrush = MapEditorModel.BrushType.Wall;
                    BuildLayerToggle();
                    BuildPalette();
                    _canvasPanel.Invalidate();
                    UpdateStatus();
                };
                _layerPanel.Controls.Add(btn);
            }

            var ghostChk = new CheckBox
            {
                Text = "Show Adjacent Floors",
                Checked = _showAdjacentFloors,
                ForeColor = Color.FromArgb(180, 200, 220),
                BackColor = Color.Transparent,
                Font = new Font("Segoe UI", 9, FontStyle.Regular),
                Location = new Point(4 + layers.Length * 84 + 10, 6),
                AutoSize = true
            };
            ghostChk.CheckedChanged += (_, _) => { _showAdjacentFloors = ghostChk.Checked; _canvasPanel.Invalidate(); };
            _layerPanel.Controls.Add(ghostChk);
        }

        /// <summary>
        /// Lists the brushes of the active layer, where the Sky category belongs to the Sky layer
        /// and every other category to Tiles, as 160-pixel buttons stacked 32 pixels apart. A
        /// category label is added whenever the category differs from the one before, so a category
        /// that shows up again after another one gets a second label.
        /// </summary>
        private void BuildPalette()
        {
            _palettePanel.Controls.Clear();
            int y = 8;
            string currentCategory = "";

            foreach (var kvp in MapEditorModel.BrushDefs)
            {
                var brush = kvp.Key;
                var def = kvp.Value;
                bool isSky = def.Category == "Sky";

                if (_editLayer == EditLayer.Sky && !isSky) continue;
                if (_editLayer == EditLayer.Tiles && isSky) continue;

                if (def.Category != currentCategory)
                {
                    currentCategory = def.Category;
                    var lblCategory = new Label
                    {
                        Text = def.Category,
                        ForeColor = Color.FromArgb(140, 180, 200),
                        Font = new Font("Segoe UI", 10, FontStyle.Bold),
                        Location = new Point(8, y),
                        AutoSize = true
                    };
                    _palettePanel.Controls.Add(lblCategory);
                    y += 24;
                }

                var btn = new Button
                {
                    Text = def.Name,
                    Tag = brush,
                    FlatStyle = FlatStyle.Flat,
                    Location = new Point(8, y),
                    Size = new Size(160, 28),
                    ForeColor = Color.White,
                    BackColor = (_currentBrush == brush) ? Color.FromArgb(70, 100, 140) : Color.FromArgb(50, 50, 55),
                    Font = new Font("Segoe UI", 9, FontStyle.Regular),
                    TextAlign = ContentAlignment.MiddleLeft,
                    Cursor = Cursors.Hand
                };
                btn.FlatAppearance.BorderColor = Color.FromArgb(80, 80, 85);
                // The handler is static and reads the brush from Tag, so one delegate serves every
                // button; it paints a 16-pixel color swatch 26 pixels in from the right edge.
                btn.Paint += static (s, e) =>
                {
                    var b = (Button)s!;
                    var rect = new Rectangle(b.Width - 26, 6, 16, 16);
                    using var sb = new SolidBrush(MapEditorModel.GetDisplayColor((MapEditorModel.BrushType)b.Tag!));
                    e.Graphics.FillRectangle(sb, rect);
                    using var outline = new Pen(Color.FromArgb(100, 100, 105), 1);
                    e.Graphics.DrawRectangle(outline, rect);
                };
                btn.Click += (_, _) =>
                {
                    _currentBrush = (MapEditorModel.BrushType)btn.Tag!;
                    // The whole palette is rebuilt just to move the highlight to the new brush.
                    BuildPalette();
                };
                _palettePanel.Controls.Add(btn);
                y += 32;
            }
        }

        /// <summary>
        /// Redraws every visible cell of the current floor on each paint: fill from the brush
        /// color, grid line, short label when cells are at least 16 pixels, then a translucent mark
        /// for adjacent floors on the Tiles layer or the sky color on the Sky layer.
        /// </summary>
        private void OnCanvasPaint(object? sender, PaintEventArgs e)
        {
            if (_model.Pixels is null) return;
            var g = e.Graphics;
            using var backBrush = new SolidBrush(Color.FromArgb(20, 20, 20));
            g.FillRectangle(backBrush, 0, 0, _canvasPanel.Width, _canvasPanel.Height);
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            using var gridPen = new Pen(Color.FromArgb(50, 50, 50), 1);
            // Label font grows with zoom but never below 7 pixels: a 24-pixel cell gives 24 / 3.5
            // ≈ 6.9, so 7, and a 42-pixel cell gives 12.
            using var font = new Font("Segoe UI", Math.Max(7, _cellSize / 3.5f), GraphicsUnit.Pixel);
            using var labelBrush = new SolidBrush(Color.FromArgb(220, 220, 220));

            for (int x = 0; x < _model.MapWidth; x++)
            {
                for (int y = 0; y < _model.MapHeight; y++)
                {
                    int screenX = x * _cellSize + _scrollOffset.X;
                    int screenY = y * _cellSize + _scrollOffset.Y;
                    // Skips cells entirely outside the canvas; the loops still visit every cell of
                    // the map.
                    if (screenX + _cellSize < 0 || screenY + _cellSize < 0 ||
                        screenX > _canvasPanel.Width || screenY > _canvasPanel.Height)
                        continue;

                    Color pixel = _model.Pixels[x, y];
                    var brush = MapEditorModel.IdentifyPixel(pixel);

                    // A color that matches no brush is drawn in the background color, so it looks
                    // empty.
                    using var cellBrush = new SolidBrush(brush.HasValue
                        ? MapEditorModel.GetDisplayColor(brush.Value)
                        : Color.FromArgb(20, 20, 20));
                    g.FillRectangle(cellBrush, screenX, screenY, _cellSize, _cellSize);
                    g.DrawRectangle(gridPen, screenX, screenY, _cellSize, _cellSize);

                    if (_cellSize >= 16 && brush.HasValue)
                    {
                        var label = MapEditorModel.GetCellLabel(brush.Value);
                        if (!string.IsNullOrEmpty(label))
                        {
                            var sz = g.MeasureString(label, font);
                            g.DrawString(label, font, labelBrush, screenX + (_cellSize - sz.Width) / 2,
                                screenY + (_cellSize - sz.Height) / 2);
                        }
                    }

                    // Marks are inset 2 pixels. Blue means the floor above has something other
                    // than an eraser at this cell, orange means the floor below does; when both
                    // apply they are drawn one over the other.
                    if (_showAdjacentFloors && _editLayer == EditLayer.Tiles)
                    {
                        int floorAbove = _model.CurrentFloor + 1;
                        if (floorAbove < _model.Floors.Count && _model.Floors[floorAbove] is not null)
                        {
                            var aboveBrushType = MapEditorModel.IdentifyPixel(_model.Floors[floorAbove][x, y]);
                            if (aboveBrushType.HasValue && aboveBrushType != MapEditorModel.BrushType.Eraser)
                            {
                                using var aboveBrush = new SolidBrush(Color.FromArgb(60, 80, 140, 255));
                                g.FillRectangle(aboveBrush,
                                    screenX + 2, screenY + 2, _cellSize - 4, _cellSize - 4);
                            }
                        }
                        int floorBelow = _model.CurrentFloor - 1;
                        if (floorBelow >= 0 && floorBelow < _model.Floors.Count && _model.Floors[floorBelow] is not null)
                        {
                            var belowBrushType = MapEditorModel.IdentifyPixel(_model.Floors[floorBelow][x, y]);
                            if (belowBrushType.HasValue && belowBrushType != MapEditorModel.BrushType.Eraser)
                            {
                                using var belowBrush = new SolidBrush(Color.FromArgb(50, 255, 160, 40));
                                g.FillRectangle(belowBrush,
                                    screenX + 2, screenY + 2, _cellSize - 4, _cellSize - 4);
                            }
                        }
                    }

                    // On the Sky layer the sky color is drawn at alpha 180 over the tile already
                    // painted, so the tile still shows faintly, and the grid line and label are
                    // drawn again on top.
                    if (_editLayer == EditLayer.Sky && _model.CurrentFloor < _model.SkyLayers.Count)
                    {
                        var skyBrush = MapEditorModel.IdentifySkyPixel(
                            _model.SkyLayers[_model.CurrentFloor][x, y]);
                        if (skyBrush.HasValue)
                        {
                            var c = MapEditorModel.GetDisplayColor(skyBrush.Value);
                            using var skyFill = new SolidBrush(Color.FromArgb(180, c));
                            g.FillRectangle(skyFill,
                                screenX, screenY, _cellSize, _cellSize);
                            g.DrawRectangle(gridPen, screenX, screenY, _cellSize, _cellSize);
                            if (_cellSize >= 16)
                            {
                                var label = MapEditorModel.GetCellLabel(skyBrush.Value);
                                if (!string.IsNullOrEmpty(label))
                                {
                                    var sz = g.MeasureString(label, font);
                                    g.DrawString(label, font, labelBrush,
                                        screenX + (_cellSize - sz.Width) / 2,
                                        screenY + (_cellSize - sz.Height) / 2);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Math.Floor keeps points left of or above the grid negative: with no offset and 24-pixel
        /// cells, x = -5 gives -1, while plain integer division would give 0 and paint the first
        /// column.
        /// </summary>
        private Point ScreenToCell(Point screen)
        {
            int x = (int)Math.Floor((screen.X - _scrollOffset.X) / (double)_cellSize);
            int y = (int)Math.Floor((screen.Y - _scrollOffset.Y) / (double)_cellSize);
            return new Point(x, y);
        }

        /// <summary>
        /// Writes the current brush's color into the cell under the point on the active layer, and
        /// does nothing outside the map or when the cell already has that color. That check also
        /// keeps a drag from repeating side effects or reopening dialogs while the mouse stays in
        /// one cell.
        /// </summary>
        private void PaintCell(Point screen)
        {
            var cell = ScreenToCell(screen);
            if (cell.X < 0 || cell.Y < 0 || cell.X >= _model.MapWidth || cell.Y >= _model.MapHeight)
                return;

            if (_editLayer == EditLayer.Sky && _model.CurrentFloor < _model.SkyLayers.Count)
            {
                var color = MapEditorModel.BrushDefs[_currentBrush].Color;
                if (_model.SkyLayers[_model.CurrentFloor][cell.X, cell.Y] != color)
                {
                    _model.SkyLayers[_model.CurrentFloor][cell.X, cell.Y] = color;
                    _canvasPanel.Invalidate();
                }
                return;
            }

            if (_editLayer == EditLayer.Tiles)
            {
                var color = MapEditorModel.BrushDefs[_currentBrush].Color;
                if (_model.Pixels[cell.X, cell.Y] != color)
                {
                    var prevBrush = MapEditorModel.IdentifyPixel(_model.Pixels[cell.X, cell.Y]);

                    _model.Pixels[cell.X, cell.Y] = color;

                    // Gap Logic
                    if (_currentBrush == MapEditorModel.BrushType.FloorGap)
                    {
                        int below = _model.CurrentFloor - 1;
                        if (below >= 0 && below < _model.SkyLayers.Count)
                            _model.SkyLayers[below][cell.X, cell.Y] = MapEditorModel.BrushDefs[MapEditorModel.BrushType.Sky_OutdoorDay].Color;
                    }
                    else if (_currentBrush == MapEditorModel.BrushType.CeilingGap)
                    {
                        if (_model.CurrentFloor < _model.SkyLayers.Count)
                            _model.SkyLayers[_model.CurrentFloor][cell.X, cell.Y] = MapEditorModel.BrushDefs[MapEditorModel.BrushType.Sky_OutdoorDay].Color;
                    }
                    else if (prevBrush == MapEditorModel.BrushType.FloorGap && _currentBrush != MapEditorModel.BrushType.FloorGap)
                    {
                        int below = _model.CurrentFloor - 1;
                        if (below >= 0 && below < _model.SkyLayers.Count)
                            _model.SkyLayers[below][cell.X, cell.Y] = Color.Black;
                    }
                    else if (prevBrush == MapEditorModel.BrushType.CeilingGap && _currentBrush != MapEditorModel.BrushType.CeilingGap)
                    {
                        _model.SkyLayers[_model.CurrentFloor][cell.X, cell.Y] = Color.Black;
                    }

                    // ItemBox editor prompt
                    if (_currentBrush == MapEditorModel.BrushType.ItemBox)
                    {
                        var key = (_model.CurrentFloor, cell.X, cell.Y);
                        if (!_model.ItemBoxes.ContainsKey(key))
                        {
                            // Drawing is stopped before the modal dialog, so moves after it closes
                            // do not keep painting while the button is no longer held.
                            _isDrawing = false;
                            using var dlg = new ItemBoxEditorDialog(new List<ItemDefinition>());
                            if (dlg.ShowDialog(this) == DialogResult.OK)
                                _model.ItemBoxes[key] = dlg.Items;
                        }
                    }
                    else if (prevBrush == MapEditorModel.BrushType.ItemBox && _currentBrush != MapEditorModel.BrushType.ItemBox)
                    {
                        _model.ItemBoxes.Remove((_model.CurrentFloor, cell.X, cell.Y));
                    }

                    // Pushbutton editor prompt
                    if (_currentBrush == MapEditorModel.BrushType.Pushbutton)
                    {
                        var pbKey = (_model.CurrentFloor, cell.X, cell.Y);
                        if (!_model.Pushbuttons.ContainsKey(pbKey))
                        {
                            _isDrawing = false;
                            using var dlg = new PushbuttonEditorDialog(new PushbuttonEditorData());
                            if (dlg.ShowDialog(this) == DialogResult.OK)
                                _model.Pushbuttons[pbKey] = dlg.Data;
                        }
                    }
                    else if (prevBrush == MapEditorModel.BrushType.Pushbutton && _currentBrush != MapEditorModel.BrushType.Pushbutton)
                    {
                        _model.Pushbuttons.Remove((_model.CurrentFloor, cell.X, cell.Y));
                    }

                    _canvasPanel.Invalidate();
                }
            }
        }

        /// <summary>
        /// Middle button starts panning, left starts painting with the current brush, and right
        /// erases the clicked cell to black. Erasing also blacks out the sky cell a gap had opened.
        /// Left and right both set _drawButton so mouse moves carry the stroke on.
        /// </summary>
        private void OnCanvasMouseDown(object? sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Middle)
            {
                _isPanning = true;
                _dragStart = e.Location;
                _canvasPanel.Cursor = Cursors.SizeAll;
            }
            else if (e.Button == MouseButtons.Left)
            {
                _isDrawing = true;
                _drawButton = e.Button;
                PaintCell(e.Location);
            }
            else if (e.Button == MouseButtons.Right)
            {
                var cell = ScreenToCell(e.Location);
                if (cell.X >= 0 && cell.Y >= 0 && cell.X < _model.MapWidth && cell.Y < _model.MapHeight)
                {
                    if (_editLayer == EditLayer.Sky && _model.CurrentFloor < _model.SkyLayers.Count)
                    {
                        // On the Sky layer only the sky cell is erased; the tile under it is left
                        // as it is.
                        _model.SkyLayers[_model.CurrentFloor][cell.X, cell.Y] = Color.Black;
                    }
                    else
                    {
                        var prevBrush = MapEditorModel.IdentifyPixel(_model.Pixels[cell.X, cell.Y]);
                        if (prevBrush == MapEditorModel.BrushType.FloorGap)
                        {
                            int below = _model.CurrentFloor - 1;
                            if (below >= 0 && below < _model.SkyLayers.Count)
                                _model.SkyLayers[below][cell.X, cell.Y] = Color.Black;
                        }
                        else if (prevBrush == MapEditorModel.BrushType.CeilingGap)
                        {
                            if (_model.CurrentFloor < _model.SkyLayers.Count)
                                _model.SkyLayers[_model.CurrentFloor][cell.X, cell.Y] = Color.Black;
                        }
                        _model.Pixels[cell.X, cell.Y] = Color.Black;
                    }
                    _canvasPanel.Invalidate();
                }
                _isDrawing = true;
                _drawButton = e.Button;
            }
        }

        /// <summary>
        /// Updates the coordinate line first, then either pans or continues the stroke started in
        /// MouseDown. The Content field always reports the tile layer, even while the Sky layer is
        /// being edited.
        /// </summary>
        private void OnCanvasMouseMove(object? sender, MouseEventArgs e)
        {
            var cell = ScreenToCell(e.Location);
            if (cell.X >= 0 && cell.Y >= 0 && cell.X < _model.MapWidth && cell.Y < _model.MapHeight)
            {
                var brush = MapEditorModel.IdentifyPixel(_model.Pixels[cell.X, cell.Y]);
                string content = brush.HasValue
                    ? (MapEditorModel.BrushDefs.GetValueOrDefault(brush.Value).Name ?? "Unknown")
                    : "Empty";
                _coordLabel.Text = $"Cell: ({cell.X}, {cell.Y})  |  Content: {content}  |  Brush: {MapEditorModel.BrushDefs[_currentBrush].Name}";
            }
            else
            {
                _coordLabel.Text = "";
            }

            if (_isPanning)
            {
                // Adds the change since the previous move and then moves the reference point, so
                // the map follows the cursor step by step.
                _scrollOffset.X += e.X - _dragStart.X;
                _scrollOffset.Y += e.Y - _dragStart.Y;
                _dragStart = e.Location;
                _canvasPanel.Invalidate();
                return;
            }

            if (_isDrawing)
            {
                if (_drawButton == MouseButtons.Left)
                    PaintCell(e.Location);
                else if (_drawButton == MouseButtons.Right)
                {
                    var c = ScreenToCell(e.Location);
                    if (c.X >= 0 && c.Y >= 0 && c.X < _model.MapWidth && c.Y < _model.MapHeight)
                    {
                        if (_editLayer == EditLayer.Sky && _model.CurrentFloor < _model.SkyLayers.Count)
                        {
                            _model.SkyLayers[_model.CurrentFloor][c.X, c.Y] = Color.Black;
                        }
                        else
                        {
                            var prev = MapEditorModel.IdentifyPixel(_model.Pixels[c.X, c.Y]);
                            if (prev == MapEditorModel.BrushType.FloorGap)
                            {
                                int below = _model.CurrentFloor - 1;
                                if (below >= 0 && below < _model.SkyLayers.Count)
                                    _model.SkyLayers[below][c.X, c.Y] = Color.Black;
                            }
                            else if (prev == MapEditorModel.BrushType.CeilingGap)
                            {
                                if (_model.CurrentFloor < _model.SkyLayers.Count)
                                    _model.SkyLayers[_model.CurrentFloor][c.X, c.Y] = Color.Black;
                            }
                            _model.Pixels[c.X, c.Y] = Color.Black;
                        }
                        _canvasPanel.Invalidate();
                    }
                }
            }
        }

        /// <summary>
        /// Releasing any button ends a stroke, but only the middle button ends panning and restores
        /// the cursor.
        /// </summary>
        private void OnCanvasMouseUp(object? sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Middle)
            {
                _isPanning = false;
                _canvasPanel.Cursor = Cursors.Default;
            }
            _isDrawing = false;
        }

        /// <summary>
        /// Zooms by 4 pixels per wheel notch, clamped to the model's limits, and shifts the offset
        /// so the cell under the cursor stays under it. Going from 24 to 28 with the cursor at x =
        /// 240 and offset 0, the scale is 28/24 and the offset becomes 240 - 240*28/24 = -40; cell
        /// (240 + 40) / 28 = 10 is still under the cursor, as (240 - 0) / 24 = 10 was before.
        /// </summary>
        private void OnCanvasMouseWheel(object? sender, MouseEventArgs e)
        {
            var oldCellSize = _cellSize;
            _cellSize = Math.Clamp(_cellSize + (e.Delta > 0 ? 4 : -4), MapEditorModel.MinCellSize, MapEditorModel.MaxCellSize);
            if (oldCellSize != _cellSize)
            {
                float scale = (float)_cellSize / oldCellSize;
                _scrollOffset.X = (int)(e.X - (e.X - _scrollOffset.X) * scale);
                _scrollOffset.Y = (int)(e.Y - (e.Y - _scrollOffset.Y) * scale);
                _canvasPanel.Invalidate();
            }
        }

        /// <summary>
        /// Opens the editor for an item box or pushbutton already on the map, pre-filled with its
        /// stored data or empty data if none exists, and saves the result only when the dialog
        /// returns OK.
        /// </summary>
        private void OnCanvasDoubleClick(object? sender, EventArgs e)
        {
            // If the event does not carry mouse data, location (0,0) is used instead.
            var me = e as MouseEventArgs ?? new MouseEventArgs(MouseButtons.Left, 2, 0, 0, 0);
            var cell = ScreenToCell(me.Location);
            if (cell.X < 0 || cell.Y < 0 || cell.X >= _model.MapWidth || cell.Y >= _model.MapHeight) return;

            var brush = MapEditorModel.IdentifyPixel(_model.Pixels[cell.X, cell.Y]);
            if (brush == MapEditorModel.BrushType.ItemBox)
            {
                var key = (_model.CurrentFloor, cell.X, cell.Y);
                _model.ItemBoxes.TryGetValue(key, out var items);
                using var dlg = new ItemBoxEditorDialog(items ?? new List<ItemDefinition>());
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    _model.ItemBoxes[key] = dlg.Items;
            }
            else if (brush == MapEditorModel.BrushType.Pushbutton)
            {
                var key = (_model.CurrentFloor, cell.X, cell.Y);
                _model.Pushbuttons.TryGetValue(key, out var pbData);
                using var dlg = new PushbuttonEditorDialog(pbData ?? new PushbuttonEditorData());
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    _model.Pushbuttons[key] = dlg.Data;
            }
        }

        /// <summary>
        /// Escape leaves the editor the same way as the Back and VIEW buttons.
        /// </summary>
        private void OnKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                SwitchToView = true;
                DialogResult = DialogResult.OK;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Writes the map image and the two JSON side files with fixed names into the loaded
        /// directory, or the working directory when none is loaded, creating the folder first if
        /// needed. The status line shows the folder until the next UpdateStatus call replaces it.
        /// </summary>
        private void OnSave()
        {
            string dir = Path.GetFullPath(_model.LoadedDirectory ?? ".");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            _model.SaveToFile(Path.Combine(dir, "levelmap.bmp"));
            _model.SaveItemBoxes(Path.Combine(dir, "levelmap_itemboxes.json"));
            _model.SavePushbuttons(Path.Combine(dir, "levelmap_pushbuttons.json"));
            _statusLabel.Text = "Saved to " + dir;
        }

        private void OnAddFloor()
        {
            var newFloor = new Color[_model.MapWidth, _model.MapHeight];
            for (int x = 0; x < _model.MapWidth; x++)
                for (int y = 0; y < _model.MapHeight; y++)
                    newFloor[x, y] = Color.Black;
            _model.Floors.Add(newFloor);
            // Called after the new floor is added to the list, so it sees the new floor count
            // before the editor switches to it.
            _model.EnsureSkyLayers();
            // Switching to the new floor also rebuilds the tabs, so its tab appears at once.
            SwitchFloor(_model.Floors.Count - 1);
        }

        /// <summary>
        /// After a Yes, replaces the current floor and its sky layer, when one exists, with new
        /// all-black arrays instead of clearing the old ones in place.
        /// </summary>
        private void OnClearFloor()
        {
            if (MessageBox.Show($"Clear Floor {_model.CurrentFloor}?", "Confirm", MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                var newPixel = new Color[_model.MapWidth, _model.MapHeight];
                for (int x = 0; x < _model.MapWidth; x++)
                    for (int y = 0; y < _model.MapHeight; y++)
                        newPixel[x, y] = Color.Black;
                _model.Floors[_model.CurrentFloor] = newPixel;
                // Pixels is pointed at the new array so painting and drawing use it and not the
                // array that was just replaced.
                _model.Pixels = _model.Floors[_model.CurrentFloor];

                if (_model.CurrentFloor < _model.SkyLayers.Count)
                {
                    var newSky = new Color[_model.MapWidth, _model.MapHeight];
                    for (int x = 0; x < _model.MapWidth; x++)
                        for (int y = 0; y < _model.MapHeight; y++)
                            newSky[x, y] = Color.Black;
                    _model.SkyLayers[_model.CurrentFloor] = newSky;
                }
                _canvasPanel.Invalidate();
            }
        }

        private void UpdateStatus()
        {
            // The floor shows as current index over last index, so being on the second of three
            // floors reads "1/2".
            _statusLabel.Text = $"EDIT | Map: {_model.MapWidth}x{_model.MapHeight} | Floor: {_model.CurrentFloor}/{_model.Floors.Count - 1} | Brush: {MapEditorModel.BrushDefs[_currentBrush].Name} | Layer: {_editLayer}";
        }

        /// <summary>
        /// DoubleBuffered is protected on Control, so the canvas needs this subclass to turn it on;
        /// together with these paint styles the full-grid repaint on each mouse move is drawn
        /// off-screen first and does not flicker.
        /// </summary>
        private class DoubleBufferedPanel : Panel
        {
            public DoubleBufferedPanel()
            {
                DoubleBuffered = true;
                SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }
        }
    }
}
