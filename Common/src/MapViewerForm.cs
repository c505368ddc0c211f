/*
 * Shows a level from a MapEditorModel as a zoomable grid, one floor at a time, with filters, floor
 * tabs, cell details and a small live 3D preview run by a Game instance. A 16 ms timer advances
 * that Game, composes its frame with the HUD and copies the player's cell, heading and floor back
 * onto the grid. A right-hand panel, rebuilt after every state change, offers LevelSolver solving,
 * a scripted walkthrough, auto-fixing, saving and play recording. The form returns DialogResult OK
 * for Edit and Cancel for Back or Escape.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Common.Items;
using Common.SaveSystem;
using SkiaSharp;

namespace Common;

/// <summary>
/// All view state lives in the fields below. Event handlers change those fields and then invalidate
/// the canvas, info panel or viewport, whose Paint handlers redraw everything from that state.
/// </summary>
public class MapViewerForm : Form
{
    /// <summary>
    /// Shared model. The viewer reads pixels, floors, pushbuttons and item boxes from it. It also
    /// writes to it: floor switches, and the door, pushbutton and item box edits made by auto-fix.
    /// </summary>
    private readonly MapEditorModel _model;
    /// <summary>
    /// Edge length in screen pixels of one map cell. AutoFitCells and wheel zoom change it, and
    /// both clamp it to the model's Min/MaxCellSize. It starts at 24 until the first fit.
    /// </summary>
    private int _cellSize = 24;
    private Point _dragStart;
    private bool _isPanning;
    /// <summary>
    /// Screen position of cell (0,0). Cell (cx,cy) is drawn at cx*_cellSize+X, cy*_cellSize+Y. For
    /// example, offset (-48,10) with 24 px cells puts cell (2,0) at screen (0,10).
    /// </summary>
    private Point _scrollOffset = Point.Empty;
    private MapFilter _activeFilter = MapFilter.None;
    /// <summary>
    /// Null when nothing is selected. Mouse clicks set it, and while the preview runs, player
    /// tracking overwrites it every tick with the preview player's cell.
    /// </summary>
    private Point? _selectedCell;
    private bool _showAdjacentFloors = true;
    private readonly Panel _canvasPanel;
    private readonly Panel _floorPanel;
    private readonly Panel _filterPanel;
    private readonly Panel _infoPanel;
    private readonly TextBox _infoTextBox;
    private readonly Label _statusLabel;
    private readonly Label _coordLabel;

    private readonly Button _editButton;
    /// <summary>
    /// Becomes true only through the EDIT button, which also sets DialogResult OK. Back and Escape
    /// leave it false and return Cancel, so whoever shows the form can tell the two exits apart.
    /// </summary>
    public bool SwitchToEdit { get; private set; }

    private readonly Panel _rightPanel;
    private readonly Panel _viewportPanel;
    /// <summary>
    /// Preview game. It stays null until InitViewportGame succeeds, and every later init replaces
    /// it with a new instance rather than reusing it.
    /// </summary>
    private Game? _viewportGame;
    /// <summary>
    /// When true, OnKeyDown forwards keys to the preview game. The viewport's Fixed3D border shows
    /// this state. A canvas click or Escape clears it.
    /// </summary>
    private bool _viewportActive;
    private Point _viewportPlayerCell;
    /// <summary>
    /// Facing as 0 north, 1 east, 2 south, 3 west. These match the angles 0, 90, 180 and 270 set in
    /// InitViewportGame and the arrow directions painted on the canvas.
    /// </summary>
    private int _viewportPlayerDir;
    /// <summary>
    /// Floor the preview game was last seen on. Tracking switches the model's floor only when the
    /// game's floor differs from this value.
    /// </summary>
    private int _viewportLastKnownFloor;
    /// <summary>
    /// Solver route as ordered (floor, x, y) steps, with element 0 as the start cell. It is null
    /// when no route is shown. Its presence turns Solve into Clear Route and hides the visited-cell
    /// overlay.
    /// </summary>
    private List<(int floor, int cx, int cy)>? _solveRoute;
    /// <summary>
    /// Null before any solve or after Clear Route. Otherwise it holds the result of the last solve
    /// or auto-fix, and it drives the banner and whether Walkthrough or Auto-Fix is offered.
    /// </summary>
    private bool? _levelSolvable;
    private bool _walkthroughActive;
    /// <summary>
    /// Index into _solveRoute of the step being carried out. UpdateWalkthrough increments it before
    /// acting and decrements it again when the same target must be retried.
    /// </summary>
    private int _walkthroughStep;
    /// <summary>
    /// Environment.TickCount64 milliseconds of the last walkthrough action. It is sometimes set
    /// into the future so the next 300 ms pause runs longer.
    /// </summary>
    private long _walkthroughLastStepTime;
    /// <summary>
    /// Set after Space was pressed toward a door on the next route step. The retry then walks
    /// through the door instead of pressing Space again.
    /// </summary>
    private bool _walkthroughDoorOpened;
    private bool _walkthroughButtonPressed;
    /// <summary>
    /// Set when the walkthrough runs past the last route step. The viewport then paints an exit
    /// message over the frame until a new walkthrough resets it.
    /// </summary>
    private bool _walkthroughReachedExit;
    /// <summary>
    /// One line for each in-memory change ApplyAutoFixes makes during the current OnAutoFix run. It
    /// is cleared when the run starts, and the fix loop measures progress by whether its count
    /// grows.
    /// </summary>
    private List<string> _autoFixLog = new();
    /// <summary>
    /// Most recently composed preview bitmap. This form owns it and disposes it before each
    /// replacement.
    /// </summary>
    private Bitmap? _viewportFrame;
    private readonly System.Windows.Forms.Timer _viewportTimer;
    private string? _solveFailReason;
    /// <summary>
    /// True when an auto-fix run changed anything. It keeps the Save Fixed Map button visible until
    /// a save clears it.
    /// </summary>
    private bool _hasUnsavedFixes;
    /// <summary>
    /// Cells the last solve explored, as (floor, x, y) triples. They are painted as "V" marks only
    /// while no route is displayed.
    /// </summary>
    private HashSet<(int, int, int)>? _solverVisitedCells;
    private bool _recordingActive;
    /// <summary>
    /// Cell of the last recorded entry, so a new Move is logged only when the player's cell
    /// changes. It is (-1,-1,-1) when recording starts before any preview game exists.
    /// </summary>
    private (int floor, int cx, int cy) _recordedLastCell;
    private List<RecordedAction> _recordedActions = new();
    /// <summary>
    /// Access-card ids held at the previous tick. The difference between the current inventory and
    /// this set gives the cards picked up since then.
    /// </summary>
    private HashSet<string> _recordedInventorySnapshot = new();

    /// <summary>
    /// Creates and wires every control, then builds the floor tabs and filter buttons with whatever
    /// sizes exist. Real sizes are known only once the maximized form appears, so Shown lays out
    /// again, rebuilds the filter row against the true panel width, fits cells to the canvas and
    /// repaints.
    /// </summary>
    public MapViewerForm(MapEditorModel model)
    {
        _model = model;
        Text = "Map Viewer - " + Path.GetFileName(_model.LoadedDirectory ?? "untitled");
        FormBorderStyle = FormBorderStyle.None;
        WindowState = FormWindowState.Maximized;
        BackColor = Color.FromArgb(30, 30, 30);
        DoubleBuffered = true;
        // KeyPreview makes the form's KeyDown and KeyUp handlers see keys before a focused child
        // button does. That is how Escape, F1 and the WASD keys reach OnKeyDown whichever control
        // has focus.
        KeyPreview = true;

        _filterPanel = new Panel { Height = 36, BackColor = Color.FromArgb(32, 32, 38) };
        _floorPanel = new Panel { Height = 24, BackColor = Color.FromArgb(35, 35, 40) };
        _floorPanel.MouseDown += OnFloorPanelMouseDown;

        _infoPanel = new Panel { BackColor = Color.FromArgb(35, 35, 40), Padding = new Padding(6) };
        _infoPanel.Paint += OnInfoPanelPaint;

        // This box is not added to any control collection. Its Text holds the string
        // OnInfoPanelPaint draws, so every change to Text has to be followed by invalidating
        // _infoPanel.
        _infoTextBox = new TextBox
        {
            Multiline = true, ReadOnly = true, Visible = false,
            BackColor = Color.FromArgb(28, 28, 32), ForeColor = Color.FromArgb(210, 210, 210),
            Font = new Font("Segoe UI", 9f, FontStyle.Regular),
            ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None
        };

        _statusLabel = new Label
        {
            Height = 15, BackColor = Color.FromArgb(45, 45, 48), ForeColor = Color.FromArgb(200, 200, 200),
            TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 0, 0)
        };
        _coordLabel = new Label
        {
            Height = 15, BackColor = Color.FromArgb(45, 45, 48), ForeColor = Color.FromArgb(160, 160, 160),
            TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 0, 0)
        };

        // Uses the nested DoubleBufferedPanel, so the grid, which is repainted on every tick while
        // the preview runs, is drawn off-screen first and shown in one step.
        _canvasPanel = new DoubleBufferedPanel
        {
            BackColor = Color.FromArgb(20, 20, 20)
        };
        _canvasPanel.Paint += OnCanvasPaint;
        _canvasPanel.MouseDown += OnCanvasMouseDown;
        _canvasPanel.MouseMove += OnCanvasMouseMove;
        _canvasPanel.MouseUp += OnCanvasMouseUp;
        _canvasPanel.MouseWheel += OnCanvasMouseWheel;

        _editButton = new Button
        {
            Text = "EDIT",
            FlatStyle = FlatStyle.Flat,
            Size = new Size(70, 28),
            ForeColor = Color.White,
            BackColor = Color.FromArgb(140, 80, 40),
            Font = new Font("Segoe UI", 8f, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        _editButton.FlatAppearance.BorderColor = Color.FromArgb(80, 80, 85);
        _editButton.Click += (_, _) => { SwitchToEdit = true; DialogResult = DialogResult.OK; };

        _rightPanel = new Panel { BackColor = Color.FromArgb(32, 32, 38) };
        _viewportPanel = new DoubleBufferedPanel
        {
            Size = new Size(200, 150),
            BackColor = Color.Black,
            BorderStyle = BorderStyle.FixedSingle,
            Visible = false
        };
        _viewportPanel.Paint += OnViewportPaint;
        // A click on the preview hands it the keyboard: it sets the active flag, switches to the
        // 3D border, focuses the form so OnKeyDown receives keys, and repaints the canvas.
        _viewportPanel.MouseDown += (_, _) => { _viewportActive = true; _viewportPanel.BorderStyle = BorderStyle.Fixed3D; Focus(); _canvasPanel.Invalidate(); };
        // A 16 ms interval gives roughly 60 ticks a second. Each tick runs one game update and
        // recomposes the frame. Only InitViewportGame starts the timer, and closing the form stops
        // it.
        _viewportTimer = new System.Windows.Forms.Timer { Interval = 16 };
        _viewportTimer.Tick += (_, _) => { UpdateViewportGame(); RefreshViewport(); };
        FormClosed += (_, _) => _viewportTimer.Stop();

        KeyDown += OnKeyDown;
        KeyUp += OnKeyUp;

        Resize += (_, _) => LayoutPanels();

        // LayoutPanels sets every child's position and size by hand, with no docking, so the order
        // of the Add calls only affects z-order.
        SuspendLayout();
        Controls.Add(_canvasPanel);
        Controls.Add(_infoPanel);
        Controls.Add(_rightPanel);
        Controls.Add(_coordLabel);
        Controls.Add(_statusLabel);
        Controls.Add(_filterPanel);
        Controls.Add(_floorPanel);
        ResumeLayout(true);

        // These first builds run before the form has its final size, so the filter row falls back
        // to a 960 px width. The Shown handler rebuilds it with the real width.
        BuildFloorTabs();
        BuildFilterButtons();
        Shown += (_, _) =>
        {
            LayoutPanels();
            BuildFilterButtons();
            AutoFitCells();
            _canvasPanel.Invalidate();
        };
        UpdateStatus();
    }

    /// <summary>
    /// Places the panels by hand: the filter row at the top, the floor tabs below it, two 15 px
    /// labels at the bottom, and info, canvas and right panels side by side in between. For
    /// example, a 1920 px wide client gives the canvas 1920-140-420 = 1360 px.
    /// </summary>
    private void LayoutPanels()
    {
        int w = ClientSize.Width;
        int h = ClientSize.Height;
        if (w <= 0 || h <= 0) return;

        // Falls back to 36 px when the filter panel has no height yet.
        int filterH = _filterPanel.Height > 0 ? _filterPanel.Height : 36;
        _filterPanel.Location = new Point(0, 0);
        _filterPanel.Size = new Size(w, filterH);

        _floorPanel.Location = new Point(0, filterH);
        _floorPanel.Size = new Size(w, _floorPanel.Height);
        int topH = filterH + _floorPanel.Height;

        // The 30 px reserved at the bottom is two 15 px rows: the coordinate label sits above the
        // status label.
        int statusH = 30;
        _statusLabel.Location = new Point(0, h - 15);
        _statusLabel.Size = new Size(w, 15);
        _coordLabel.Location = new Point(0, h - 30);
        _coordLabel.Size = new Size(w, 15);

        int canvasH = h - topH - statusH;
        // The canvas keeps at least 50 px of height even when the window is very short.
        if (canvasH < 50) canvasH = 50;

        int infoW = 140;
        int rightW = 420;
        int canvasW = w - infoW - rightW;
        // On narrow windows the side panels shrink. For example, at 600 px wide the normal split
        // would leave 40 px, so the sides become 100 and 240 and the canvas gets 260.
        if (canvasW < 100)
        {
            infoW = 100;
            rightW = 240;
            canvasW = w - infoW - rightW;
        }

        _infoPanel.Location = new Point(0, topH);
        _infoPanel.Size = new Size(infoW, canvasH);

        _canvasPanel.Location = new Point(infoW, topH);
        _canvasPanel.Size = new Size(canvasW, canvasH);

        _rightPanel.Location = new Point(infoW + canvasW, topH);
        _rightPanel.Size = new Size(rightW, canvasH);

        // The right panel's buttons and viewport are sized from its width and height, so it is
        // rebuilt after every layout.
        BuildRightPanel();
    }

    /// <summary>
    /// Throws away and recreates the right-hand buttons, stacked 32 px apart from y=4, so their
    /// text, colours and presence follow the current solve, walkthrough, fix and recording fields.
    /// The viewport panel is the same instance each time and keeps its frame, and it is placed
    /// below the last button.
    /// </summary>
    private void BuildRightPanel()
    {
        _rightPanel.Controls.Clear();
        int y = 4;

        var solveBtn = new Button
        {
            Text = _solveRoute != null ? "Clear Route" : "Solve",
            FlatStyle = FlatStyle.Flat,
            Size = new Size(_rightPanel.Width - 8, 28), Location = new Point(4, y),
            ForeColor = Color.White,
            BackColor = _solveRoute != null ? Color.FromArgb(40, 140, 40) : Color.FromArgb(100, 50, 20),
            Font = new Font("Segoe UI", 8f, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        solveBtn.FlatAppearance.BorderColor = Color.FromArgb(80, 80, 85);
        solveBtn.Click += (_, _) => OnSolveLevel();
        _rightPanel.Controls.Add(solveBtn);
        y += 32;

        // Walkthrough is offered only when the last solve succeeded and its route is still shown.
        if (_levelSolvable == true && _solveRoute != null)
        {
            var walkthroughBtn = new Button
            {
                Text = _walkthroughActive ? "Stop Walkthrough" : "Walkthrough",
                FlatStyle = FlatStyle.Flat,
                Size = new Size(_rightPanel.Width - 8, 28), Location = new Point(4, y),
                ForeColor = Color.White,
                BackColor = _walkthroughActive ? Color.FromArgb(140, 40, 40) : Color.FromArgb(20, 80, 120),
                Font = new Font("Segoe UI", 8f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            walkthroughBtn.FlatAppearance.BorderColor = Color.FromArgb(80, 80, 85);
            walkthroughBtn.Click += (_, _) => OnWalkthrough();
            _rightPanel.Controls.Add(walkthroughBtn);
            y += 32;
        }

        // Auto-fix appears only after a failed solve (false). It does not appear when no solve has
        // run (null).
        if (_levelSolvable == false)
        {
            var fixBtn = new Button
            {
                Text = "Auto-Fix Level",
                FlatStyle = FlatStyle.Flat,
                Size = new Size(_rightPanel.Width - 8, 28), Location = new Point(4, y),
                ForeColor = Color.White,
                BackColor = Color.FromArgb(140, 100, 20),
                Font = new Font("Segoe UI", 8f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            fixBtn.FlatAppearance.BorderColor = Color.FromArgb(80, 80, 85);
            fixBtn.Click += (_, _) => OnAutoFix();
            _rightPanel.Controls.Add(fixBtn);
            y += 32;
        }

        // The save button exists only while auto-fix changes are pending in memory.
        if (_hasUnsavedFixes)
        {
            var saveBtn = new Button
            {
                Text = "Save Fixed Map",
                FlatStyle = FlatStyle.Flat,
                Size = new Size(_rightPanel.Width - 8, 28), Location = new Point(4, y),
                ForeColor = Color.White,
                BackColor = Color.FromArgb(30, 120, 30),
                Font = new Font("Segoe UI", 8f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            saveBtn.FlatAppearance.BorderColor = Color.FromArgb(80, 80, 85);
            saveBtn.Click += (_, _) => OnSaveFixedMap();
            _rightPanel.Controls.Add(saveBtn);
            y += 32;
        }

        // The record button has three states: "Stop Recording" while recording, "Record (N
        // actions)" when a finished recording exists, and "Record Play" otherwise.
        var recordBtn = new Button
        {
            Text = _recordingActive ? "Stop Recording"
                : _recordedActions.Count > 0 ? $"Record ({_recordedActions.Count} actions)" : "Record Play",
            FlatStyle = FlatStyle.Flat,
            Size = new Size(_rightPanel.Width - 8, 28), Location = new Point(4, y),
            ForeColor = Color.White,
            BackColor = _recordingActive ? Color.FromArgb(180, 30, 30) : Color.FromArgb(100, 40, 120),
            Font = new Font("Segoe UI", 8f, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        recordBtn.FlatAppearance.BorderColor = Color.FromArgb(80, 80, 85);
        recordBtn.Click += (_, _) => OnToggleRecording();
        _rightPanel.Controls.Add(recordBtn);
        y += 32;

        // Comparison needs a finished recording. It is hidden while recording is still in
        // progress.
        if (_recordedActions.Count > 0 && !_recordingActive)
        {
            var compareBtn = new Button
            {
                Text = "Compare with Solver",
                FlatStyle = FlatStyle.Flat,
                Size = new Size(_rightPanel.Width - 8, 28), Location = new Point(4, y),
                ForeColor = Color.White,
                BackColor = Color.FromArgb(80, 80, 40),
                Font = new Font("Segoe UI", 8f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            compareBtn.FlatAppearance.BorderColor = Color.FromArgb(80, 80, 85);
            compareBtn.Click += (_, _) => OnCompareRecordingWithSolver();
            _rightPanel.Controls.Add(compareBtn);
            y += 32;
        }

        // Fits the viewport at an 800:500 aspect into the space left under the buttons. For
        // example, a 420 px wide panel gives 412 x 257. If only 200 px of height remain, it
        // becomes 320 x 200.
        if (_viewportPanel.Visible)
        {
            int vw = _rightPanel.Width - 8;
            int vh = (int)(vw / (800.0 / 500));
            int availableH = _rightPanel.Height - y - 8;
            if (vh > availableH) { vh = availableH; vw = (int)(vh * (800.0 / 500)); }
            // The viewport is placed only when at least 51 px of height fit. Otherwise it keeps
            // its previous place and size.
            if (vh > 50)
            {
                _viewportPanel.Location = new Point(4, y + 4);
                _viewportPanel.Size = new Size(vw, vh);
                if (!_rightPanel.Controls.Contains(_viewportPanel))
                    _rightPanel.Controls.Add(_viewportPanel);
            }
        }
    }

    /// <summary>
    /// Picks the largest cell size that fits the whole map in the canvas, then clamps it to the
    /// model limits and resets the scroll. For example, a 1360 x 900 canvas and a 64 x 64 map give
    /// min(21, 14) = 14 before clamping. It uses a 400 px fallback when the canvas has no size yet.
    /// </summary>
    private void AutoFitCells()
    {
        if (_model.MapWidth <= 0 || _model.MapHeight <= 0) return;
        int cw = _canvasPanel.Width > 0 ? _canvasPanel.Width : 400;
        int ch = _canvasPanel.Height > 0 ? _canvasPanel.Height : 400;
        int cellW = cw / _model.MapWidth;
        int cellH = ch / _model.MapHeight;
        _cellSize = Math.Clamp(Math.Min(cellW, cellH), MapEditorModel.MinCellSize, MapEditorModel.MaxCellSize);
        _scrollOffset = Point.Empty;
    }


    /// <summary>
    /// Rebuilds the top row: Back, Edit, View Level, then one 58 px button per filter that wraps
    /// when it would pass the panel width. With the 960 px fallback the filters start at x=306, ten
    /// fit on the first row, three wrap, and the panel becomes 64 px tall.
    /// </summary>
    private void BuildFilterButtons()
    {
        _filterPanel.Controls.Clear();
        int x = 4;
        int btnH = 28;

        var backBtn = new Button
        {
            Text = "Back (Esc)",
            FlatStyle = FlatStyle.Flat,
            Size = new Size(90, btnH),
            Location = new Point(x, 4),
            ForeColor = Color.White,
            BackColor = Color.FromArgb(50, 50, 55),
            Font = new Font("Segoe UI", 8f, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        backBtn.FlatAppearance.BorderColor = Color.FromArgb(80, 80, 85);
        backBtn.Click += (_, _) => DialogResult = DialogResult.Cancel;
        _filterPanel.Controls.Add(backBtn);
        x += 90 + 4;

        // The EDIT button is created once in the constructor and only repositioned here, so its
        // click handler is not attached again on each rebuild.
        _editButton.Location = new Point(x, 4);
        _filterPanel.Controls.Add(_editButton);
        x += 70 + 4;

        // Disabled when the model has no loaded directory, because launching the level loads its
        // maps from that folder.
        var viewLevelBtn = new Button
        {
            Text = "View Level (F1)",
            FlatStyle = FlatStyle.Flat,
            Size = new Size(120, btnH),
            Location = new Point(x, 4),
            ForeColor = Color.FromArgb(200, 210, 220),
            BackColor = Color.FromArgb(30, 60, 90),
            Font = new Font("Segoe UI", 8f, FontStyle.Bold),
            Cursor = Cursors.Hand,
            Enabled = _model.LoadedDirectory != null
        };
        viewLevelBtn.FlatAppearance.BorderColor = Color.FromArgb(80, 80, 85);
        viewLevelBtn.Click += (_, _) => { if (_model.LoadedDirectory != null) LaunchViewLevel(_model.LoadedDirectory); };
        _filterPanel.Controls.Add(viewLevelBtn);
        x += 120 + 4;

        // Leaves an extra 10 px gap between the command buttons and the filter buttons.
        x += 10;
        int filterStart = x;

        var filters = new[]
        {
            (MapFilter.None, "All"),
            (MapFilter.Doors, "Doors"),
            (MapFilter.LockedDoors, "Locked"),
            (MapFilter.KeycardDoors, "Keycard"),
            (MapFilter.PushbuttonDoors, "BtnDoor"),
            (MapFilter.Pushbuttons, "Buttons"),
            (MapFilter.PushBlocks, "PshBlk"),
            (MapFilter.Enemies, "Enemy"),
            (MapFilter.Items, "Items"),
            (MapFilter.Teleports, "Telep"),
            (MapFilter.Exit, "Exit"),
            (MapFilter.PlayerSpawns, "Spawn"),
            (MapFilter.Elevators, "Elev"),
        };

        int filX = filterStart;
        int filY = 0;
        // Uses 960 px before the panel has a real width, which is why the Shown handler rebuilds
        // this row.
        int maxW = _filterPanel.Width > 0 ? _filterPanel.Width : 960;

        foreach (var (filter, label) in filters)
        {
            int bw = 58;
            // Wraps to a new 28 px row when this button plus its 4 px gap would pass the panel's
            // right edge.
            if (filX + bw + 4 > maxW)
            {
                filX = filterStart;
                filY += 28;
            }
            var btn = new Button
            {
                Text = label,
                FlatStyle = FlatStyle.Flat,
                Size = new Size(bw, 24),
                Location = new Point(filX, 4 + filY),
                ForeColor = Color.White,
                BackColor = _activeFilter == filter ? Color.FromArgb(70, 100, 140) : Color.FromArgb(50, 50, 55),
                Font = new Font("Segoe UI", 7f, FontStyle.Regular),
                Cursor = Cursors.Hand
            };
            btn.FlatAppearance.BorderColor = Color.FromArgb(80, 80, 85);
            // A foreach variable is fresh on each iteration in C#, so each button's lambda keeps
            // its own filter. Rebuilding the row moves the highlight colour to the chosen filter.
            btn.Click += (_, _) => { _activeFilter = filter; BuildFilterButtons(); _canvasPanel.Invalidate(); };
            _filterPanel.Controls.Add(btn);
            filX += bw + 4;
        }

        // Height is 28 px per row plus 8. Relayout happens only when this changes, so a rebuild
        // that keeps the same row count does not trigger LayoutPanels again.
        int newH = (filY + 28) + 8;
        if (_filterPanel.Height != newH)
        {
            _filterPanel.Height = newH;
            LayoutPanels();
        }
    }

    /// <summary>
    /// Lays out one tab per floor, ten to a row, each 80 x 24 with 2 px gaps. Each tab's Tag stores
    /// its floor index, which OnFloorPanelMouseDown reads back.
    /// </summary>
    private void BuildFloorTabs()
    {
        _floorPanel.Controls.Clear();
        int tabsPerRow = 10;
        int tabW = 80;
        int tabH = 24;
        int gapX = 2;
        int gapY = 2;
        int stepX = tabW + gapX;
        int stepY = tabH + gapY;
        int x = 4;
        int y = 2;

        for (int i = 0; i < _model.Floors.Count; i++)
        {
            int col = i % tabsPerRow;
            int row = i / tabsPerRow;
            // A for-loop counter is shared by all iterations in C#. This copy gives each Click
            // lambda the index of its own tab rather than the final count.
            int floorIndex = i;
            var tab = new Button
            {
                Text = $"Floor {i}",
                FlatStyle = FlatStyle.Flat,
                Size = new Size(tabW, tabH),
                Location = new Point(x + col * stepX, y + row * stepY),
                ForeColor = Color.White,
                BackColor = i == _model.CurrentFloor ? Color.FromArgb(70, 100, 140) : Color.FromArgb(50, 50, 55),
                Font = new Font("Segoe UI", 9f, FontStyle.Regular),
                Cursor = Cursors.Hand,
                TabStop = false,
                Tag = floorIndex
            };
            tab.FlatAppearance.BorderColor = Color.FromArgb(80, 80, 85);
            tab.Click += (_, _) => SwitchFloor(floorIndex);
            _floorPanel.Controls.Add(tab);
        }

        // For example, 12 floors give 2 rows and a height of 4 + 2*26 - 2 = 54. Zero floors still
        // count as one row, which gives a height of 28.
        int rows = Math.Max(1, (_model.Floors.Count + tabsPerRow - 1) / tabsPerRow);
        int newH = y * 2 + rows * stepY - gapY;
        if (_floorPanel.Height != newH)
        {
            _floorPanel.Height = newH;
            LayoutPanels();
        }
    }

    /// <summary>
    /// The model switch happens before the tabs are rebuilt, so the highlighted tab and the status
    /// text show the new current floor.
    /// </summary>
    private void SwitchFloor(int floorIndex)
    {
        _model.SwitchFloor(floorIndex);
        BuildFloorTabs();
        _canvasPanel.Invalidate();
        UpdateStatus();
    }

    /// <summary>
    /// Hit-tests each Button's bounds against the click point and switches to the floor stored in
    /// its Tag. The first matching button wins.
    /// </summary>
    private void OnFloorPanelMouseDown(object? sender, MouseEventArgs e)
    {
        foreach (var ctrl in _floorPanel.Controls)
        {
            if (ctrl is Button btn && btn.Bounds.Contains(e.Location))
            {
                if (btn.Tag is int idx)
                {
                    SwitchFloor(idx);
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Paints in layers, with later layers drawn on top: background, then for each visible cell its
    /// colour, grid line, filter dimming, selection outline, label and adjacent-floor tints, then
    /// solver visited marks, the route, the preview player marker and finally the solvability
    /// banner.
    /// </summary>
    private void OnCanvasPaint(object? sender, PaintEventArgs e)
    {
        if (_model.Pixels == null) return;
        var g = e.Graphics;
        using var bgBrush = new SolidBrush(Color.FromArgb(20, 20, 20));
        g.FillRectangle(bgBrush, 0, 0, _canvasPanel.Width, _canvasPanel.Height);
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;

        using var gridPen = new Pen(Color.FromArgb(50, 50, 50), 1f);
        // The label font scales with the cell size but never goes below 7 px. For example, 24 px
        // cells give 24/3.5 = 6.9, so 7 is used.
        using var labelFont = new Font("Segoe UI", Math.Max(7f, _cellSize / 3.5f), GraphicsUnit.Pixel);
        using var labelBrush = new SolidBrush(Color.FromArgb(220, 220, 220));

        for (int cx = 0; cx < _model.MapWidth; cx++)
        {
            for (int cy = 0; cy < _model.MapHeight; cy++)
            {
                int sx = cx * _cellSize + _scrollOffset.X;
                int sy = cy * _cellSize + _scrollOffset.Y;
                // Skips cells lying wholly outside the canvas, so large maps cost only what is on
                // screen.
                if (sx + _cellSize < 0 || sy + _cellSize < 0 || sx > _canvasPanel.Width || sy > _canvasPanel.Height)
                    continue;

                // Pixels the model cannot identify are painted in the background colour, so they
                // look like empty space.
                var brush = MapEditorModel.IdentifyPixel(_model.Pixels[cx, cy]);
                using var cellBrush = new SolidBrush(brush != null
                    ? MapEditorModel.GetDisplayColor(brush.Value)
                    : Color.FromArgb(20, 20, 20));

                g.FillRectangle(cellBrush, sx, sy, _cellSize, _cellSize);
                g.DrawRectangle(gridPen, sx, sy, _cellSize, _cellSize);

                // Under an active filter, cells that do not match are covered with 180-alpha
                // black, which leaves only the matches bright.
                if (_activeFilter != MapFilter.None)
                {
                    if (!CellMatchesFilter(brush, _model.CurrentFloor, cx, cy))
                    {
                        using var overlay = new SolidBrush(Color.FromArgb(180, 0, 0, 0));
                        g.FillRectangle(overlay, sx, sy, _cellSize, _cellSize);
                    }
                }

                if (_selectedCell.HasValue && _selectedCell.Value.X == cx && _selectedCell.Value.Y == cy)
                {
                    using var selPen = new Pen(Color.FromArgb(255, 255, 200, 0), 2f);
                    g.DrawRectangle(selPen, sx + 1, sy + 1, _cellSize - 2, _cellSize - 2);
                }

                // Text labels are drawn only when cells are at least 16 px, where they can be
                // read.
                if (_cellSize >= 16 && brush != null)
                {
                    string label = MapEditorModel.GetCellLabel(brush.Value);
                    if (!string.IsNullOrEmpty(label))
                    {
                        var size = g.MeasureString(label, labelFont);
                        g.DrawString(label, labelFont, labelBrush,
                            sx + (_cellSize - size.Width) / 2f, sy + (_cellSize - size.Height) / 2f);
                    }
                }

                // Tints a cell blue when the floor above has anything other than an eraser pixel
                // at the same x,y, and orange for the floor below. Both tints can land on one
                // cell.
                if (_showAdjacentFloors)
                {
                    int upFloor = _model.CurrentFloor + 1;
                    if (upFloor < _model.Floors.Count && _model.Floors[upFloor] != null)
                    {
                        var upBrush = MapEditorModel.IdentifyPixel(_model.Floors[upFloor][cx, cy]);
                        if (upBrush != null && upBrush.Value != MapEditorModel.BrushType.Eraser)
                        {
                            using var adjBrush = new SolidBrush(Color.FromArgb(60, 80, 140, 255));
                            g.FillRectangle(adjBrush, sx + 2, sy + 2, _cellSize - 4, _cellSize - 4);
                        }
                    }
                    int downFloor = _model.CurrentFloor - 1;
                    if (downFloor >= 0 && downFloor < _model.Floors.Count && _model.Floors[downFloor] != null)
                    {
                        var downBrush = MapEditorModel.IdentifyPixel(_model.Floors[downFloor][cx, cy]);
                        if (downBrush != null && downBrush.Value != MapEditorModel.BrushType.Eraser)
                        {
                            using var adjBrush = new SolidBrush(Color.FromArgb(50, 255, 160, 40));
                            g.FillRectangle(adjBrush, sx + 2, sy + 2, _cellSize - 4, _cellSize - 4);
                        }
                    }
                }
            }
        }

        // Visited cells from a failed or cleared solve are shown only when no route is on screen,
        // so the two overlays never mix.
        if (_solverVisitedCells != null && _solveRoute == null)
        {
            using var solverBrush = new SolidBrush(Color.FromArgb(80, 0, 200, 100));
            using var solverFont = new Font("Segoe UI", Math.Max(6f, _cellSize / 3f), FontStyle.Bold, GraphicsUnit.Pixel);
            using var solverBrushFg = new SolidBrush(Color.FromArgb(180, 0, 200, 100));
            foreach (var (vf, vx, vy) in _solverVisitedCells)
            {
                if (vf != _model.CurrentFloor) continue;
                int sx = vx * _cellSize + _scrollOffset.X;
                int sy = vy * _cellSize + _scrollOffset.Y;
                if (sx + _cellSize < 0 || sy + _cellSize < 0 || sx > _canvasPanel.Width || sy > _canvasPanel.Height) continue;
                g.FillRectangle(solverBrush, sx, sy, _cellSize, _cellSize);
                if (_cellSize >= 10)
                {
                    var vs = g.MeasureString("V", solverFont);
                    g.DrawString("V", solverFont, solverBrushFg, sx + (_cellSize - vs.Width) / 2f, sy + (_cellSize - vs.Height) / 2f);
                }
            }
        }

        if (_solveRoute != null)
        {
            // Maps each route cell to its 1-based step numbers, so a cell passed more than once
            // carries every step at which it is visited.
            var cellToSteps = new Dictionary<(int, int, int), List<int>>();
            for (int i = 0; i < _solveRoute.Count; i++)
            {
                var rc = _solveRoute[i];
                if (!cellToSteps.ContainsKey(rc)) cellToSteps[rc] = new List<int>();
                cellToSteps[rc].Add(i + 1);
            }
            for (int i = 0; i < _solveRoute.Count; i++)
            {
                var (rf, rx, ry) = _solveRoute[i];
                if (rf != _model.CurrentFloor) continue;
                int sx = rx * _cellSize + _scrollOffset.X;
                int sy = ry * _cellSize + _scrollOffset.Y;
                if (sx + _cellSize < 0 || sy + _cellSize < 0 || sx > _canvasPanel.Width || sy > _canvasPanel.Height) continue;
                var steps = cellToSteps[(rf, rx, ry)];
                // Only the first visit to a cell draws the highlight and label, so repeated visits
                // do not stack fills on top of each other.
                if (steps[0] == i + 1)
                {
                    using var highlight = new SolidBrush(Color.FromArgb(120, 255, 220, 0));
                    g.FillRectangle(highlight, sx + 1, sy + 1, _cellSize - 2, _cellSize - 2);
                    using var routePen = new Pen(Color.FromArgb(200, 255, 180, 0), 2f);
                    g.DrawRectangle(routePen, sx + 1, sy + 1, _cellSize - 2, _cellSize - 2);
                    if (_cellSize >= 14)
                    {
                        // Up to three steps are listed in full, as in "3,7,12". More become a
                        // range, so steps 2, 5, 9 and 12 show as "2..12".
                        string stepStr = steps.Count <= 3
                            ? string.Join(",", steps)
                            : $"{steps[0]}..{steps[steps.Count - 1]}";
                        // Longer labels get a smaller font: with 24 px cells, "2..12" uses 24/5 =
                        // 4.8, raised to the 6 px minimum.
                        float fontSize = Math.Max(6f, _cellSize / (stepStr.Length > 4 ? 5f : 4f));
                        using var routeFont = new Font("Segoe UI", fontSize, FontStyle.Bold, GraphicsUnit.Pixel);
                        using var routeBrush = new SolidBrush(Color.FromArgb(40, 40, 0));
                        var rs = g.MeasureString(stepStr, routeFont);
                        g.DrawString(stepStr, routeFont, routeBrush,
                            sx + (_cellSize - rs.Width) / 2f, sy + (_cellSize - rs.Height) / 2f);
                    }
                }
                // Draws a line to the next step only when that step is on the shown floor, so
                // floor changes leave a gap in the path.
                if (i + 1 < _solveRoute.Count && _solveRoute[i + 1].floor == _model.CurrentFloor)
                {
                    var (nf, nx, ny) = _solveRoute[i + 1];
                    float nsx = nx * _cellSize + _scrollOffset.X + _cellSize / 2f;
                    float nsy = ny * _cellSize + _scrollOffset.Y + _cellSize / 2f;
                    float msx = sx + _cellSize / 2f;
                    float msy = sy + _cellSize / 2f;
                    using var linkPen = new Pen(Color.FromArgb(180, 255, 140, 0), 2f);
                    g.DrawLine(linkPen, msx, msy, nsx, nsy);
                }
            }
        }

        // Marks the preview player's cell and draws an arrow 35% of a cell long from its centre.
        // Direction 0 points up (north), 1 right, 2 down and 3 left.
        if (_viewportGame != null)
        {
            int vx = _viewportPlayerCell.X * _cellSize + _scrollOffset.X;
            int vy = _viewportPlayerCell.Y * _cellSize + _scrollOffset.Y;
            using var markerBrush = new SolidBrush(Color.FromArgb(80, 0, 255, 200));
            g.FillRectangle(markerBrush, vx, vy, _cellSize, _cellSize);
            using var markerPen = new Pen(Color.FromArgb(220, 0, 255, 200), 2f);
            g.DrawRectangle(markerPen, vx + 1, vy + 1, _cellSize - 2, _cellSize - 2);
            float cx = vx + _cellSize / 2f;
            float cy = vy + _cellSize / 2f;
            float len = _cellSize * 0.35f;
            float dx = 0, dy = 0;
            switch (_viewportPlayerDir)
            {
                case 0: dy = -len; break;
                case 1: dx = len; break;
                case 2: dy = len; break;
                case 3: dx = -len; break;
            }
            using var arrowPen = new Pen(Color.FromArgb(255, 255, 80), 3f);
            g.DrawLine(arrowPen, cx, cy, cx + dx, cy + dy);
        }

        // The banner sits 180 px from the canvas's right edge and shows the last solve or auto-fix
        // result. It is absent while the result is null.
        if (_levelSolvable.HasValue)
        {
            int align = _canvasPanel.Width - 180;
            int yy = 8;
            if (_levelSolvable.Value)
            {
                using var bg = new SolidBrush(Color.FromArgb(200, 20, 80, 20));
                g.FillRectangle(bg, align - 4, yy - 2, 176, 28);
                using var font = new Font("Segoe UI", 12f, FontStyle.Bold, GraphicsUnit.Pixel);
                using var brush = new SolidBrush(Color.FromArgb(100, 255, 100));
                g.DrawString("SOLVABLE", font, brush, align + 28, yy + 4);
            }
            else
            {
                using var bg = new SolidBrush(Color.FromArgb(200, 80, 20, 20));
                g.FillRectangle(bg, align - 4, yy - 2, 176, 28);
                using var font = new Font("Segoe UI", 12f, FontStyle.Bold, GraphicsUnit.Pixel);
                using var brush = new SolidBrush(Color.FromArgb(255, 100, 100));
                g.DrawString("NOT SOLVABLE", font, brush, align + 28, yy + 4);
            }
        }
    }

    /// <summary>
    /// Reverses the paint mapping. For example, 24 px cells with offset (-48,0) put screen x=30 in
    /// cell (30+48)/24 = 3.
    /// </summary>
    private Point ScreenToCell(Point screen)
    {
        int cx = (screen.X - _scrollOffset.X) / _cellSize;
        int cy = (screen.Y - _scrollOffset.Y) / _cellSize;
        return new Point(cx, cy);
    }

    /// <summary>
    /// Any canvas click first takes the keyboard back from the preview. Middle starts panning, left
    /// selects a cell and starts the preview, and right only selects and describes.
    /// </summary>
    private void OnCanvasMouseDown(object? sender, MouseEventArgs e)
    {
        if (_viewportActive)
        {
            _viewportActive = false;
            _viewportPanel.BorderStyle = BorderStyle.FixedSingle;
        }
        if (e.Button == MouseButtons.Middle)
        {
            _isPanning = true;
            _dragStart = e.Location;
            _canvasPanel.Cursor = Cursors.SizeAll;
        }
        else if (e.Button == MouseButtons.Left)
        {
            SelectCell(e.Location);
        }
        else if (e.Button == MouseButtons.Right)
        {
            // A right click updates the selection and info text without creating a preview game.
            var c = ScreenToCell(e.Location);
            if (c.X >= 0 && c.Y >= 0 && c.X < _model.MapWidth && c.Y < _model.MapHeight)
            {
                _selectedCell = c;
                _infoTextBox.Text = GetCellDescription(_model.CurrentFloor, c.X, c.Y);
                _infoPanel.Invalidate();
                _canvasPanel.Invalidate();
            }
        }
    }

    /// <summary>
    /// Shows the hovered cell and the name of its brush. An unidentified pixel reads "Empty", and
    /// an identified brush with no name entry reads "Unknown".
    /// </summary>
    private void OnCanvasMouseMove(object? sender, MouseEventArgs e)
    {
        var c = ScreenToCell(e.Location);
        if (c.X >= 0 && c.Y >= 0 && c.X < _model.MapWidth && c.Y < _model.MapHeight)
        {
            var brush = MapEditorModel.IdentifyPixel(_model.Pixels[c.X, c.Y]);
            string contents = brush == null ? "Empty"
                : MapEditorModel.BrushDefs.GetValueOrDefault(brush.Value).Name ?? "Unknown";
            _coordLabel.Text = $"Cell: ({c.X}, {c.Y})  |  Content: {contents}";
        }
        else
        {
            _coordLabel.Text = "";
        }

        // Moves the map by the mouse movement since the last event, then makes the current point
        // the new start, so the map follows the cursor exactly.
        if (_isPanning)
        {
            _scrollOffset.X += e.X - _dragStart.X;
            _scrollOffset.Y += e.Y - _dragStart.Y;
            _dragStart = e.Location;
            _canvasPanel.Invalidate();
        }
    }

    private void OnCanvasMouseUp(object? sender, MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Middle)
        {
            _isPanning = false;
            _canvasPanel.Cursor = Cursors.Default;
        }
    }

    /// <summary>
    /// Zooms in 4 px steps around the cursor. For example, going from 24 to 28 at mouse x=200 with
    /// offset 0 gives scale 1.167, and the new offset 200 - 200*1.167 = -33 keeps the same map
    /// point under the cursor.
    /// </summary>
    private void OnCanvasMouseWheel(object? sender, MouseEventArgs e)
    {
        int oldSize = _cellSize;
        _cellSize = Math.Clamp(_cellSize + (e.Delta > 0 ? 4 : -4), MapEditorModel.MinCellSize, MapEditorModel.MaxCellSize);
        if (oldSize != _cellSize)
        {
            float scale = (float)_cellSize / oldSize;
            _scrollOffset.X = (int)(e.X - (e.X - _scrollOffset.X) * scale);
            _scrollOffset.Y = (int)(e.Y - (e.Y - _scrollOffset.Y) * scale);
            _canvasPanel.Invalidate();
        }
    }

    /// <summary>
    /// A left click outside the map clears the selection. Inside it, the click describes the cell
    /// and builds a fresh preview game standing there, facing the last tracked direction.
    /// </summary>
    private void SelectCell(Point screen)
    {
        var cell = ScreenToCell(screen);
        if (cell.X < 0 || cell.Y < 0 || cell.X >= _model.MapWidth || cell.Y >= _model.MapHeight)
        {
            _selectedCell = null;
            _infoTextBox.Text = "";
            _infoPanel.Invalidate();
            _canvasPanel.Invalidate();
            return;
        }

        _selectedCell = cell;
        _infoTextBox.Text = GetCellDescription(_model.CurrentFloor, cell.X, cell.Y);
        _infoPanel.Invalidate();

        _viewportPlayerCell = cell;
        InitViewportGame(cell.X, cell.Y);
        _canvasPanel.Invalidate();
    }

    /// <summary>
    /// F1 always launches the full level view. Escape first releases the preview's keyboard focus,
    /// and a second press closes the form. Any other key goes to the preview game while it is
    /// active.
    /// </summary>
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.F1)
        {
            if (_model.LoadedDirectory != null) LaunchViewLevel(_model.LoadedDirectory);
            e.Handled = true;
            return;
        }
        if (e.KeyCode == Keys.Escape)
        {
            if (_viewportActive) { _viewportActive = false; _viewportPanel.BorderStyle = BorderStyle.FixedSingle; _canvasPanel.Invalidate(); }
            else DialogResult = DialogResult.Cancel;
            e.Handled = true;
        }
        else if (_viewportActive && _viewportGame != null)
        {
            // Key repeat fires KeyDown again while a key is held, so the key is added only once.
            if (!_viewportGame.Pressedkeys.Contains(e.KeyCode)) _viewportGame.Pressedkeys.Add(e.KeyCode);
            e.Handled = true;
        }
    }

    private void OnKeyUp(object? sender, KeyEventArgs e)
    {
        // KeyUp releases the key even when the preview is not active, so a key held while focus
        // moved away does not stay pressed.
        if (_viewportGame != null) _viewportGame.Pressedkeys.Remove(e.KeyCode);
    }

    /// <summary>
    /// Builds a new preview Game from the level folder's maps. It sets the global view mode,
    /// registers the game as renderer instance 1, and sets player 1's HUD health. It then places
    /// the player in the centre of the chosen cell, shows and activates the viewport and starts the
    /// timer. Any exception is written to the console and the rest of the setup is skipped.
    /// </summary>
    private void InitViewportGame(int cellX, int cellY)
    {
        if (_model.LoadedDirectory == null) return;
        try
        {
            Common.SaveSystem.CampaignLevelResolver.LoadOriginalLevelMaps(_model.LoadedDirectory);
            PlayerAvatarManager.Initialize();
            // Player 1 gets the "Player1" character when no avatar folder is set for that player.
            if (string.IsNullOrEmpty(PlayerAvatarManager.GetPlayerAvatarFolder(1)))
                PlayerAvatarManager.SetPlayerCharacter(1, "Player1");

            GameState.ViewMode = true;
            _viewportGame = new Game { PlayerNumber = 1 };
            _viewportGame.Init();
            Rendering.HudRenderer.InitializePlayerHealth(1, _viewportGame.Stats.MaxHealth);
            Rendering.HudRenderer.SetPlayerHealth(1, _viewportGame.Stats.CurrentHealth);
            // The floor switch is skipped for floor 0 and for any floor the game did not load.
            if (_model.CurrentFloor != 0 && _viewportGame.Floors.ContainsKey(_model.CurrentFloor))
                _viewportGame.SwitchToFloor(_model.CurrentFloor);

            double bs = _viewportGame.BlockSize;
            // Centres the player in the cell. For example, a block size of 64 and cell (3,5) give
            // position (224,352).
            _viewportGame.PlayerPos = new Vector2(cellX * bs + bs / 2, cellY * bs + bs / 2);
            _viewportGame.PlayerAngle = _viewportPlayerDir switch
            {
                0 => new Angle(0),
                1 => new Angle(90),
                2 => new Angle(180),
                _ => new Angle(270),
            };
            _viewportPlayerCell = new Point(cellX, cellY);
            _viewportLastKnownFloor = _model.CurrentFloor;
            // The 3D renderer and HUD draw player 1 from this instance, so the preview must be
            // registered here before the first DrawFrame.
            Rendering.Renderer3D.GameInstances[1] = _viewportGame;
            _viewportPanel.Visible = true;
            _viewportActive = true;
            _viewportPanel.BorderStyle = BorderStyle.Fixed3D;
            BuildRightPanel();
            _viewportTimer.Start();
            RefreshViewport();
        }
        catch (Exception ex)
        {
            Console.WriteLine("[MapViewer] Viewport init failed: " + ex.Message);
        }
    }

    /// <summary>
    /// The order matters: the walkthrough first sets the pressed keys, Update then acts on them,
    /// and tracking finally reads the resulting position.
    /// </summary>
    private void UpdateViewportGame()
    {
        if (_viewportGame == null) return;
        UpdateWalkthrough();
        _viewportGame.Update();
        UpdateViewportPlayerTracking();
    }

    /// <summary>
    /// Turns the game's position into a cell and its angle into one of four directions. For
    /// example, an angle of -30 becomes 330, which falls in the north sector (0). An angle of 100
    /// becomes east (1).
    /// </summary>
    private void UpdateViewportPlayerTracking()
    {
        if (_viewportGame == null) return;
        double bs = _viewportGame.BlockSize;
        int cx = (int)(_viewportGame.PlayerPos.X / bs);
        int cy = (int)(_viewportGame.PlayerPos.Y / bs);
        _viewportPlayerCell = new Point(cx, cy);
        double angle = ((double)_viewportGame.PlayerAngle % 360 + 360) % 360;
        _viewportPlayerDir = angle switch
        {
            >= 315 or < 45 => 0,
            >= 45 and < 135 => 1,
            >= 135 and < 225 => 2,
            _ => 3
        };
        // Follows floor changes made inside the game, such as stairs or elevators. It switches the
        // model only to floors the model actually has.
        if (_viewportGame.CurrentFloor != _viewportLastKnownFloor && _viewportGame.CurrentFloor < _model.Floors.Count)
        {
            _viewportLastKnownFloor = _viewportGame.CurrentFloor;
            _model.SwitchFloor(_viewportGame.CurrentFloor);
            BuildFloorTabs();
            UpdateStatus();
        }
        // The grid selection follows the preview player, and the canvas is repainted on every
        // tick.
        _selectedCell = _viewportPlayerCell;
        _canvasPanel.Invalidate();

        // While recording, each change of cell adds one entry. The entry is named "Floor change
        // a->b" when the floor differs from the last entry, and "Move" otherwise.
        if (_recordingActive)
        {
            var currentCell = (_viewportGame.CurrentFloor, cx, cy);
            if (currentCell != _recordedLastCell)
            {
                string action = currentCell.Item1 != _recordedLastCell.floor
                    ? $"Floor change {_recordedLastCell.floor}->{currentCell.Item1}"
                    : "Move";
                _recordedActions.Add(new RecordedAction(Environment.TickCount64, currentCell.Item1, cx, cy, action));
                _recordedLastCell = currentCell;
            }
            // Compares the access-card ids held now with the ids held last tick. Every newly held
            // id is logged as "Picked up <id>" at the current cell.
            var inventory = new HashSet<string>(_viewportGame.Inventory.AllItems
                .Where(i => i.Id != null && i.Id.StartsWith("access_"))
                .Select(i => i.Id!));
            foreach (var id in inventory.Except(_recordedInventorySnapshot))
                _recordedActions.Add(new RecordedAction(Environment.TickCount64, _viewportGame.CurrentFloor, cx, cy, "Picked up " + id));
            _recordedInventorySnapshot = inventory;
        }
    }

    /// <summary>
    /// Renders a new frame, moves the scene down below the HUD top bar, blacks out the bar, and
    /// draws the HUD items for player 1 over it. Any exception during this is swallowed, and the
    /// timer tries again on its next tick.
    /// </summary>
    private void RefreshViewport()
    {
        if (_viewportGame == null) return;
        try
        {
            _viewportFrame?.Dispose();
            _viewportFrame = Rendering.Renderer3D.DrawFrame(_viewportGame);
            int w = _viewportFrame.Width, h = _viewportFrame.Height;
            int topBarH = Rendering.HudRenderer.GetTopBarHeight(h);
            int viewportH = h - topBarH;
            using var gx = Graphics.FromImage(_viewportFrame);
            gx.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            // Draws the bitmap onto itself, squeezing the full frame into the rows below the top
            // bar, so the HUD top bar does not cover the scene.
            gx.DrawImage(_viewportFrame, new Rectangle(0, topBarH, w, viewportH),
                new Rectangle(0, 0, w, h), GraphicsUnit.Pixel);
            gx.FillRectangle(Brushes.Black, 0, 0, w, topBarH);
            // Converts the player's angle from radians to degrees for the compass.
            double heading = _viewportGame.PlayerAngle.GetRad() * 180 / Math.PI;
            Rendering.HudRenderer.DrawViewportFrame(gx, w, h, 1);
            Rendering.HudRenderer.DrawPlayerPortrait(gx, 1, h);
            Rendering.HudRenderer.DrawCategoryRotator(gx, 1, w, h);
            Rendering.HudRenderer.DrawTopBarWeaponInfo(gx, 1, w, h, _viewportGame);
            Rendering.HudRenderer.DrawHealthMeter(gx, 1, w, h, _viewportGame);
            Rendering.HudRenderer.DrawCompass(gx, heading, w, h, 1);
            Rendering.HudRenderer.DrawActiveBuffs(gx, 1, w, h, _viewportGame);
            Rendering.HudRenderer.DrawTabContent(gx, 1, w, h, _viewportGame);
            Rendering.HudRenderer.DrawItemBoxPrompt(gx, 1, w, h, _viewportGame);
            Rendering.HudRenderer.DrawAccessCardPrompt(gx, w, h, _viewportGame);
            _viewportPanel.Invalidate();
        }
        catch { }
    }

    /// <summary>
    /// Stretches the last frame to fill the panel using nearest-neighbour scaling. Before any frame
    /// exists, it paints a hint to select a cell.
    /// </summary>
    private void OnViewportPaint(object? sender, PaintEventArgs e)
    {
        if (_viewportFrame != null)
        {
            e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            e.Graphics.DrawImage(_viewportFrame, 0, 0, _viewportPanel.Width, _viewportPanel.Height);
            // After a walkthrough ends, a centred message on a dark box is drawn over every later
            // frame.
            if (_walkthroughReachedExit)
            {
                using var msgFont = new Font("Segoe UI", 18f, FontStyle.Bold);
                var msgSize = e.Graphics.MeasureString("Exit has been reached", msgFont);
                float mx = (_viewportPanel.Width - msgSize.Width) / 2f;
                float my = (_viewportPanel.Height - msgSize.Height) / 2f;
                using var msgBg = new SolidBrush(Color.FromArgb(180, 0, 0, 0));
                e.Graphics.FillRectangle(msgBg, mx - 10, my - 6, msgSize.Width + 20, msgSize.Height + 12);
                using var msgBrush = new SolidBrush(Color.FromArgb(255, 50, 255, 50));
                e.Graphics.DrawString("Exit has been reached", msgFont, msgBrush, mx, my);
            }
        }
        else
        {
            using var b = new SolidBrush(Color.Black);
            e.Graphics.FillRectangle(b, 0, 0, _viewportPanel.Width, _viewportPanel.Height);
            using var f = new Font("Segoe UI", 10f, FontStyle.Regular);
            e.Graphics.DrawString("Select a cell to preview", f, Brushes.Gray, 10, 10);
        }
    }

    /// <summary>
    /// Draws a header and, below it, the text stored in _infoTextBox.Text, wrapped to the panel's
    /// width.
    /// </summary>
    private void OnInfoPanelPaint(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        using var bgBrush = new SolidBrush(Color.FromArgb(35, 35, 40));
        g.FillRectangle(bgBrush, 0, 0, _infoPanel.Width, _infoPanel.Height);

        using var headerFont = new Font("Segoe UI", 9f, FontStyle.Bold);
        using var headerBrush = new SolidBrush(Color.FromArgb(160, 200, 220));
        g.DrawString("Selection Info", headerFont, headerBrush, 6, 4);

        string text = _infoTextBox.Text;
        if (!string.IsNullOrEmpty(text))
        {
            using var textFont = new Font("Segoe UI", 9f, FontStyle.Regular);
            using var textBrush = new SolidBrush(Color.FromArgb(210, 210, 210));
            var rect = new RectangleF(6, 24, _infoPanel.Width - 12, _infoPanel.Height - 30);
            g.DrawString(text, textFont, textBrush, rect);
        }
    }

    /// <summary>
    /// Builds the info text for one cell. It reads the pixel from the current floor's buffer and
    /// uses the floor argument for labels and for the pushbutton and item box lookups. Unidentified
    /// and eraser cells get a one-line "Empty" description.
    /// </summary>
    private string GetCellDescription(int floor, int cx, int cy)
    {
        var brush = MapEditorModel.IdentifyPixel(_model.Pixels[cx, cy]);
        if (brush == null || brush.Value == MapEditorModel.BrushType.Eraser)
            return $"Empty cell at ({cx}, {cy}) Floor {floor}";

        var sb = new StringBuilder();
        string name = MapEditorModel.BrushDefs.TryGetValue(brush.Value, out var def) ? def.Name : brush.Value.ToString();
        sb.AppendLine($"{name}");
        sb.AppendLine($"Position: ({cx}, {cy}) Floor {floor}");
        sb.AppendLine();

        switch (brush.Value)
        {
            case MapEditorModel.BrushType.Door:
            case MapEditorModel.BrushType.Door90:
                // A plain door is reported as pushbutton-operated when the model says so. The
                // first button found targeting it is listed.
                if (_model.IsPushbuttonDoor(floor, cx, cy))
                {
                    sb.AppendLine("Opened by: Pushbutton");
                    var pbPos = FindPushbuttonTargetingDoor(floor, cx, cy);
                    if (pbPos != null)
                        sb.AppendLine($"  Button at: ({pbPos.Value.cx}, {pbPos.Value.cy}) Floor {pbPos.Value.floor}");
                }
                else
                {
                    sb.AppendLine("Opened by: Player interaction (unlocked)");
                }
                break;
            case MapEditorModel.BrushType.DoorLock_Civilian:
            case MapEditorModel.BrushType.Door90Lock_Civilian:
                sb.AppendLine("Lock: Civilian Keycard required");
                // Names the first item box holding the matching keycard, or reports that none
                // holds one.
                DescribeKeycardLocation(sb, "access_civilian");
                break;
            case MapEditorModel.BrushType.DoorLock_Employee:
            case MapEditorModel.BrushType.Door90Lock_Employee:
                sb.AppendLine("Lock: Employee Keycard required");
                DescribeKeycardLocation(sb, "access_employee");
                break;
            case MapEditorModel.BrushType.DoorLock_Officers:
            case MapEditorModel.BrushType.Door90Lock_Officers:
                sb.AppendLine("Lock: Officers Keycard required");
                DescribeKeycardLocation(sb, "access_officers");
                break;
            case MapEditorModel.BrushType.DoorLock_Master:
            case MapEditorModel.BrushType.Door90Lock_Master:
                sb.AppendLine("Lock: Master Keycard required");
                DescribeKeycardLocation(sb, "access_master");
                break;
            case MapEditorModel.BrushType.Pushbutton:
                // Lists the configured action and, for the five known action types, its target. A
                // target floor below 0 means no target is set.
                if (_model.Pushbuttons.TryGetValue((floor, cx, cy), out var pbData))
                {
                    sb.AppendLine($"Action: {pbData.ActionType}");
                    if (pbData.ActionType == "ActivateLift" && pbData.TargetLiftFloor >= 0)
                        sb.AppendLine($"  Target Elevator: ({pbData.TargetLiftX}, {pbData.TargetLiftY}) Floor {pbData.TargetLiftFloor}");
                    if (pbData.ActionType == "UnlockDoor" && pbData.TargetUnlockDoorFloor >= 0)
                        sb.AppendLine($"  Target Door: ({pbData.TargetUnlockDoorX}, {pbData.TargetUnlockDoorY}) Floor {pbData.TargetUnlockDoorFloor}");
                    if (pbData.ActionType == "OpenDoor" && pbData.TargetDoorFloor >= 0)
                        sb.AppendLine($"  Target Door: ({pbData.TargetDoorX}, {pbData.TargetDoorY}) Floor {pbData.TargetDoorFloor}");
                    if (pbData.ActionType == "RemoveForceField" && pbData.TargetForceFieldFloor >= 0)
                        sb.AppendLine($"  Target ForceField: ({pbData.TargetForceFieldX}, {pbData.TargetForceFieldY}) Floor {pbData.TargetForceFieldFloor}");
                    if (pbData.ActionType == "BlockOff" && pbData.TargetBlockFloor >= 0)
                        sb.AppendLine($"  Target Block: ({pbData.TargetBlockX}, {pbData.TargetBlockY}) Floor {pbData.TargetBlockFloor}");
                }
                else sb.AppendLine("Action: Not configured");
                break;
            case MapEditorModel.BrushType.ElevatorEntity:
                DescribeElevator(sb, floor, cx, cy);
                break;
            case MapEditorModel.BrushType.Teleportal:
                DescribeTeleport(sb, floor, cx, cy);
                break;
            case MapEditorModel.BrushType.ItemBox:
                // Lists each item by name, falling back to its id. A box with no entry, or an
                // empty list, reads "Empty".
                if (_model.ItemBoxes.TryGetValue((floor, cx, cy), out var items) && items.Count > 0)
                {
                    sb.AppendLine("Contents:");
                    foreach (var item in items)
                        sb.AppendLine($"  - {item.Name ?? item.Id}");
                }
                else sb.AppendLine("Contents: Empty");
                break;
            case MapEditorModel.BrushType.ExitPortal:
                sb.AppendLine("Level exit portal");
                break;
            case MapEditorModel.BrushType.Spawn_N:
            case MapEditorModel.BrushType.Spawn_E:
            case MapEditorModel.BrushType.Spawn_S:
            case MapEditorModel.BrushType.Spawn_W:
                string dir = brush.Value switch
                {
                    MapEditorModel.BrushType.Spawn_N => "North",
                    MapEditorModel.BrushType.Spawn_E => "East",
                    MapEditorModel.BrushType.Spawn_S => "South",
                    _ => "West",
                };
                sb.AppendLine($"Player spawn facing {dir}");
                break;
            // The stair destinations are computed as the current floor plus or minus one.
            case MapEditorModel.BrushType.StairUp:
                sb.AppendLine("Goes to: Floor " + (floor + 1));
                break;
            case MapEditorModel.BrushType.StairDown:
                sb.AppendLine("Goes to: Floor " + (floor - 1));
                break;
            default:
                sb.AppendLine($"Category: {def.Category}");
                break;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Returns the first button, in dictionary order, whose UnlockDoor or OpenDoor target is
    /// exactly this door.
    /// </summary>
    private (int floor, int cx, int cy)? FindPushbuttonTargetingDoor(int doorFloor, int doorX, int doorY)
    {
        foreach (var kvp in _model.Pushbuttons)
        {
            var pd = kvp.Value;
            if ((pd.ActionType == "UnlockDoor" && pd.TargetUnlockDoorFloor == doorFloor && pd.TargetUnlockDoorX == doorX && pd.TargetUnlockDoorY == doorY)
                || (pd.ActionType == "OpenDoor" && pd.TargetDoorFloor == doorFloor && pd.TargetDoorX == doorX && pd.TargetDoorY == doorY))
                return (kvp.Key.floor, kvp.Key.x, kvp.Key.y);
        }
        return null;
    }

    /// <summary>
    /// Stops at the first item box, in dictionary order, that contains the keycard id.
    /// </summary>
    private void DescribeKeycardLocation(StringBuilder lines, string keycardId)
    {
        foreach (var kvp in _model.ItemBoxes)
        {
            foreach (var item in kvp.Value)
            {
                if (item.Id == keycardId)
                {
                    lines.AppendLine($"  Key location: ({kvp.Key.x}, {kvp.Key.y}) Floor {kvp.Key.floor}");
                    return;
                }
            }
        }
        lines.AppendLine("  Key location: Not found in item boxes");
    }

    /// <summary>
    /// Treats every floor with an elevator at the same x,y as one shaft. The shaft is reported as
    /// activated by the first ActivateLift button aimed at this x,y on a floor in that shaft, and
    /// as automatic otherwise.
    /// </summary>
    private void DescribeElevator(StringBuilder lines, int floor, int cx, int cy)
    {
        var reachableFloors = new List<int>();
        for (int f = 0; f < _model.Floors.Count; f++)
        {
            if (MapEditorModel.IdentifyPixel(_model.Floors[f][cx, cy]) == MapEditorModel.BrushType.ElevatorEntity)
                reachableFloors.Add(f);
        }
        if (reachableFloors.Count > 1)
            lines.AppendLine("Shaft: Floors " + string.Join(", ", reachableFloors));
        else
            lines.AppendLine("Shaft: Single floor only");

        foreach (var kvp in _model.Pushbuttons)
        {
            if (kvp.Value.ActionType == "ActivateLift"
                && kvp.Value.TargetLiftX == cx && kvp.Value.TargetLiftY == cy
                && reachableFloors.Contains(kvp.Value.TargetLiftFloor))
            {
                lines.AppendLine($"Activation: Pushbutton at ({kvp.Key.x}, {kvp.Key.y}) Floor {kvp.Key.floor}");
                return;
            }
        }
        lines.AppendLine("Activation: Always active (automatic)");
    }

    /// <summary>
    /// Pairs a teleportal with the first other teleportal found, scanning floor by floor, then x,
    /// then y.
    /// </summary>
    private void DescribeTeleport(StringBuilder lines, int floor, int cx, int cy)
    {
        for (int f = 0; f < _model.Floors.Count; f++)
        {
            for (int x = 0; x < _model.MapWidth; x++)
            {
                for (int y = 0; y < _model.MapHeight; y++)
                {
                    if (f == floor && x == cx && y == cy) continue;
                    if (MapEditorModel.IdentifyPixel(_model.Floors[f][x, y]) == MapEditorModel.BrushType.Teleportal)
                    {
                        lines.AppendLine($"Destination: ({x}, {y}) Floor {f}");
                        return;
                    }
                }
            }
        }
        lines.AppendLine("Destination: No paired teleportal found");
    }

    /// <summary>
    /// Decides whether a cell stays bright under the active filter. Null brushes never match once a
    /// filter is set.
    /// </summary>
    private bool CellMatchesFilter(MapEditorModel.BrushType? brush, int floor, int cx, int cy)
    {
        if (_activeFilter == MapFilter.None) return true;
        if (brush == null) return false;

        // LockedDoors also matches any cell the model reports as a pushbutton door, whatever its
        // brush. PushbuttonDoors needs both a plain door brush and that flag.
        return _activeFilter switch
        {
            MapFilter.Doors => brush.Value is MapEditorModel.BrushType.Door or MapEditorModel.BrushType.Door90
                or MapEditorModel.BrushType.DoorLock_Civilian or MapEditorModel.BrushType.DoorLock_Employee
                or MapEditorModel.BrushType.DoorLock_Officers or MapEditorModel.BrushType.DoorLock_Master
                or MapEditorModel.BrushType.Door90Lock_Civilian or MapEditorModel.BrushType.Door90Lock_Employee
                or MapEditorModel.BrushType.Door90Lock_Officers or MapEditorModel.BrushType.Door90Lock_Master,
            MapFilter.LockedDoors => brush.Value is MapEditorModel.BrushType.DoorLock_Civilian or MapEditorModel.BrushType.DoorLock_Employee
                or MapEditorModel.BrushType.DoorLock_Officers or MapEditorModel.BrushType.DoorLock_Master
                or MapEditorModel.BrushType.Door90Lock_Civilian or MapEditorModel.BrushType.Door90Lock_Employee
                or MapEditorModel.BrushType.Door90Lock_Officers or MapEditorModel.BrushType.Door90Lock_Master
                || _model.IsPushbuttonDoor(floor, cx, cy),
            MapFilter.KeycardDoors => brush.Value is MapEditorModel.BrushType.DoorLock_Civilian or MapEditorModel.BrushType.DoorLock_Employee
                or MapEditorModel.BrushType.DoorLock_Officers or MapEditorModel.BrushType.DoorLock_Master
                or MapEditorModel.BrushType.Door90Lock_Civilian or MapEditorModel.BrushType.Door90Lock_Employee
                or MapEditorModel.BrushType.Door90Lock_Officers or MapEditorModel.BrushType.Door90Lock_Master,
            MapFilter.PushbuttonDoors => (brush.Value is MapEditorModel.BrushType.Door or MapEditorModel.BrushType.Door90)
                && _model.IsPushbuttonDoor(floor, cx, cy),
            MapFilter.Pushbuttons => brush.Value == MapEditorModel.BrushType.Pushbutton,
            MapFilter.PushBlocks => brush.Value == MapEditorModel.BrushType.PushBlock,
            MapFilter.Enemies => brush.Value is MapEditorModel.BrushType.Gargoyle or MapEditorModel.BrushType.WingedGargoyle or MapEditorModel.BrushType.Sith
                or MapEditorModel.BrushType.AHL_CIM or MapEditorModel.BrushType.AHL_CIM_2000 or MapEditorModel.BrushType.Elyste
                or MapEditorModel.BrushType.Hadrahl or MapEditorModel.BrushType.Hoverbot or MapEditorModel.BrushType.Rahl
                or MapEditorModel.BrushType.Robodyne or MapEditorModel.BrushType.SwampMan or MapEditorModel.BrushType.Xenom
                or MapEditorModel.BrushType.Lizard or MapEditorModel.BrushType.Shark
                or MapEditorModel.BrushType.Sentry_N or MapEditorModel.BrushType.Sentry_E
                or MapEditorModel.BrushType.Sentry_S or MapEditorModel.BrushType.Sentry_W,
            MapFilter.Items => brush.Value == MapEditorModel.BrushType.ItemBox,
            MapFilter.Teleports => brush.Value == MapEditorModel.BrushType.Teleportal,
            MapFilter.Exit => brush.Value == MapEditorModel.BrushType.ExitPortal,
            MapFilter.PlayerSpawns => brush.Value is MapEditorModel.BrushType.Spawn_N or MapEditorModel.BrushType.Spawn_E
                or MapEditorModel.BrushType.Spawn_S or MapEditorModel.BrushType.Spawn_W,
            MapFilter.Elevators => brush.Value == MapEditorModel.BrushType.ElevatorEntity,
            _ => true
        };
    }

    /// <summary>
    /// Works as a toggle. With a route shown it clears the route and result. Otherwise it solves
    /// and shows either a step and floor count or the solver's failure reason in the info panel.
    /// </summary>
    private void OnSolveLevel()
    {
        if (_solveRoute != null)
        {
            _solveRoute = null; _levelSolvable = null; _solveFailReason = null;
            _coordLabel.Text = "Route cleared.";
            BuildFilterButtons(); BuildRightPanel(); _canvasPanel.Invalidate();
            return;
        }

        _coordLabel.Text = "Solving...";
        _solveRoute = SolveLevel();
        if (_solveRoute != null && _solveRoute.Count > 0)
        {
            _levelSolvable = true;
            // For example, a 40-step route that touches floors 0 and 1 reads "40 steps across 2
            // floors".
            _coordLabel.Text = $"Solution found: {_solveRoute.Count} steps across {_solveRoute.Select(r => r.floor).Distinct().Count()} floors.";
        }
        else
        {
            _solveRoute = null;
            _levelSolvable = false;
            _coordLabel.Text = "No solution found.";
            _infoTextBox.Text = _solveFailReason ?? "Unknown reason.";
            _infoPanel.Invalidate();
        }
        BuildFilterButtons();
        BuildRightPanel();
        _canvasPanel.Invalidate();
    }

    /// <summary>
    /// Stopping shows a summary. Starting clears earlier data and logs a "Start" entry at the
    /// preview player's cell. If no preview exists yet, it starts one on the first spawn cell it
    /// finds.
    /// </summary>
    private void OnToggleRecording()
    {
        if (_recordingActive)
        {
            _recordingActive = false;
            _coordLabel.Text = $"Recording stopped. {_recordedActions.Count} actions captured.";
            _infoTextBox.Visible = true;
            _infoTextBox.Text = GetRecordingSummary();
        }
        else
        {
            _recordedActions.Clear();
            _recordedInventorySnapshot.Clear();
            _recordingActive = true;
            if (_viewportGame != null)
            {
                double bs = _viewportGame.BlockSize;
                int cx = (int)(_viewportGame.PlayerPos.X / bs);
                int cy = (int)(_viewportGame.PlayerPos.Y / bs);
                _recordedLastCell = (_viewportGame.CurrentFloor, cx, cy);
                _recordedActions.Add(new RecordedAction(Environment.TickCount64, _viewportGame.CurrentFloor, cx, cy, "Start"));
            }
            else
            {
                _recordedLastCell = (-1, -1, -1);
                // Scans floors, then x, then y for a spawn brush and stops as soon as a preview
                // game exists. If init fails at one spawn, the scan moves on to the next.
                for (int f = 0; f < _model.Floors.Count && _viewportGame == null; f++)
                {
                    if (_model.Floors[f] == null) continue;
                    for (int x = 0; x < _model.MapWidth && _viewportGame == null; x++)
                    {
                        for (int y = 0; y < _model.MapHeight && _viewportGame == null; y++)
                        {
                            var bt = MapEditorModel.IdentifyPixel(_model.Floors[f][x, y]);
                            if (bt is not (MapEditorModel.BrushType.Spawn_N or MapEditorModel.BrushType.Spawn_E
                                or MapEditorModel.BrushType.Spawn_S or MapEditorModel.BrushType.Spawn_W))
                                continue;

                            _model.SwitchFloor(f);
                            InitViewportGame(x, y);
                            if (_viewportGame != null)
                            {
                                if (f != 0 && _viewportGame.Floors.ContainsKey(f))
                                    _viewportGame.SwitchToFloor(f);
                                _recordedLastCell = (f, x, y);
                                _recordedActions.Add(new RecordedAction(Environment.TickCount64, f, x, y, "Start"));
                            }
                        }
                    }
                }
            }
            _coordLabel.Text = "Recording... Play the level in the viewport.";
        }
        BuildRightPanel();
    }

    /// <summary>
    /// Summarises floors visited in ascending order, the card pickups with their cells, and the
    /// full recorded cell path.
    /// </summary>
    private string GetRecordingSummary()
    {
        if (_recordedActions.Count == 0) return "No actions recorded.";

        var sb = new StringBuilder();
        sb.AppendLine($"=== Play Session Recording ({_recordedActions.Count} actions) ===");
        var floorsVisited = _recordedActions.Select(a => a.Floor).Distinct().OrderBy(f => f).ToList();
        sb.AppendLine($"Floors visited: {string.Join(", ", floorsVisited)}");
        var pickups = _recordedActions.Where(a => a.Action.StartsWith("Picked up")).ToList();
        if (pickups.Count > 0)
        {
            sb.AppendLine("Keys collected:");
            foreach (var pickup in pickups)
                sb.AppendLine($"  {pickup.Action} at floor {pickup.Floor} ({pickup.X},{pickup.Y})");
        }
        sb.AppendLine();
        sb.AppendLine("Cell path:");
        foreach (var recorded in _recordedActions)
            sb.AppendLine($"  F{recorded.Floor} ({recorded.X},{recorded.Y}) - {recorded.Action}");
        return sb.ToString();
    }

    /// <summary>
    /// Runs a fresh solve. On success it compares step counts. On failure it lists the solver's
    /// reason and the recorded path split by floor, so the route the player took can be checked
    /// against the solver's result.
    /// </summary>
    private void OnCompareRecordingWithSolver()
    {
        var route = SolveLevel();
        var sb = new StringBuilder();
        sb.AppendLine("=== Solver vs Recorded Play Comparison ===");
        sb.AppendLine();
        if (route != null)
        {
            sb.AppendLine("Solver found a solution!");
            sb.AppendLine($"Solver path: {route.Count} steps");
            sb.AppendLine($"Recorded path: {_recordedActions.Count} actions");
        }
        else
        {
            sb.AppendLine($"Solver FAILED. Reason: {_solveFailReason ?? "unknown"}");
            sb.AppendLine();
            var uniqueCells = _recordedActions.Select(a => (a.Floor, a.X, a.Y)).Distinct().ToList();
            sb.AppendLine($"Player visited {uniqueCells.Count} unique cells across floors: {string.Join(", ", uniqueCells.Select(c => c.Floor).Distinct().OrderBy(f => f))}");
            sb.AppendLine();
            sb.AppendLine("Recorded cell path (for solver debugging):");
            int lastFloor = -1;
            foreach (var recorded in _recordedActions)
            {
                if (recorded.Floor != lastFloor)
                {
                    sb.AppendLine($"  --- Floor {recorded.Floor} ---");
                    lastFloor = recorded.Floor;
                }
                sb.AppendLine($"  ({recorded.X},{recorded.Y}) {recorded.Action}");
            }
        }
        _infoTextBox.Visible = true;
        _infoTextBox.Text = sb.ToString();
        _coordLabel.Text = "Comparison written to Debug Output.";
    }


    /// <summary>
    /// Works as a toggle. Stopping releases all keys. Starting needs a route of at least two steps,
    /// rebuilds the preview at the route's first cell facing north, and resets every walkthrough
    /// flag so UpdateWalkthrough starts from step 0.
    /// </summary>
    private void OnWalkthrough()
    {
        if (_walkthroughActive)
        {
            _walkthroughActive = false;
            _viewportGame?.Pressedkeys.Clear();
            BuildFilterButtons();
            BuildRightPanel();
            return;
        }

        if (_solveRoute == null || _solveRoute.Count < 2) return;

        var first = _solveRoute[0];
        int startFloor = first.floor, startX = first.cx, startY = first.cy;

        InitViewportGame(startX, startY);
        if (_viewportGame == null) return;
        if (startFloor != 0 && _viewportGame.Floors.ContainsKey(startFloor))
            _viewportGame.SwitchToFloor(startFloor);

        // InitViewportGame set the facing from _viewportPlayerDir, so the position and angle are
        // set again here to give a fixed start.
        double bs = _viewportGame.BlockSize;
        _viewportGame.PlayerPos = new Vector2(startX * bs + bs / 2, startY * bs + bs / 2);
        _viewportGame.PlayerAngle = new Angle(0);

        _walkthroughActive = true;
        _walkthroughStep = 0;
        _walkthroughDoorOpened = false;
        _walkthroughButtonPressed = false;
        _walkthroughReachedExit = false;
        _walkthroughLastStepTime = Environment.TickCount64;
        _viewportActive = true;
        _viewportPanel.BorderStyle = BorderStyle.Fixed3D;
        BuildFilterButtons();
        BuildRightPanel();
    }

    /// <summary>
    /// Runs once per timer tick. It does nothing while the game animates, then takes at most one
    /// action every 300 ms: collect cards, change floor, jump, turn, open a door, press a button or
    /// walk forward to the next route cell.
    /// </summary>
    private void UpdateWalkthrough()
    {
        if (!_walkthroughActive || _viewportGame == null || _solveRoute == null) return;
        // Waits for movement and rotation to finish, then releases the keys held from the last
        // action, so each action lasts one update.
        if (_viewportGame.IsMoving || _viewportGame.IsRotating) return;
        _viewportGame.Pressedkeys.Clear();

        long now = Environment.TickCount64;
        if (now - _walkthroughLastStepTime < 300) return;

        double bs = _viewportGame.BlockSize;
        int curCx = (int)(_viewportGame.PlayerPos.X / bs);
        int curCy = (int)(_viewportGame.PlayerPos.Y / bs);

        // Standing on an item box that holds an access card presses Space and W, and the next
        // action waits 400+300 = 700 ms. The step index does not move.
        if (Game.ItemBoxes.HasBox(_viewportGame.CurrentFloor, curCx, curCy))
        {
            var boxItems = Game.ItemBoxes.GetItems(_viewportGame.CurrentFloor, curCx, curCy);
            if (boxItems != null && boxItems.Any(i => i.Id?.StartsWith("access_") == true))
            {
                _viewportGame.Pressedkeys.Clear();
                _viewportGame.Pressedkeys.Add(Keys.Space);
                _viewportGame.Pressedkeys.Add(Keys.W);
                _walkthroughLastStepTime = now + 400;
                return;
            }
        }

        // Moving past the last index ends the walkthrough and shows the exit message.
        _walkthroughStep++;
        if (_walkthroughStep >= _solveRoute.Count)
        {
            _walkthroughActive = false;
            _walkthroughReachedExit = true;
            _coordLabel.Text = "Walkthrough complete!";
            BuildFilterButtons();
            return;
        }

        var target = _solveRoute[_walkthroughStep];
        int floor = target.floor, tx = target.cx, ty = target.cy;

        double blockSize = _viewportGame.BlockSize;
        int playerFloor = _viewportGame.CurrentFloor;
        int playerCellX = (int)(_viewportGame.PlayerPos.X / blockSize);
        int playerCellY = (int)(_viewportGame.PlayerPos.Y / blockSize);

        // A route step on another floor is reached by switching floor and placing the player
        // directly on the target cell, with no movement.
        if (floor != playerFloor)
        {
            if (_viewportGame.Floors.ContainsKey(floor))
                _viewportGame.SwitchToFloor(floor);
            _viewportGame.PlayerPos = new Vector2(tx * blockSize + blockSize / 2, ty * blockSize + blockSize / 2);
            _walkthroughLastStepTime = now;
            return;
        }

        // Maps the one-cell offset to a heading: up 0, right 90, down 180, left 270. Any other
        // offset, such as a diagonal or a jump, is handled by placing the player on the target
        // cell.
        int dx = tx - playerCellX, dy = ty - playerCellY;
        double targetAngle;
        if (dx == 0 && dy == -1) targetAngle = 0;
        else if (dx == 1 && dy == 0) targetAngle = 90;
        else if (dx == 0 && dy == 1) targetAngle = 180;
        else if (dx == -1 && dy == 0) targetAngle = 270;
        else { _viewportGame.PlayerPos = new Vector2(tx * blockSize + blockSize / 2, ty * blockSize + blockSize / 2); _walkthroughLastStepTime = now; return; }

        double currentAngle = (double)_viewportGame.PlayerAngle;
        // Normalises the turn to 0..360. For example, from 0 to 270 gives 270, so A is pressed.
        // From 0 to 90 gives 90, so D is pressed. Turning retries the same step until within 1
        // degree.
        double diff = ((targetAngle - currentAngle) % 360 + 360) % 360;
        if (diff > 1 && diff < 359)
        {
            _viewportGame.Pressedkeys.Clear();
            _viewportGame.Pressedkeys.Add(diff <= 180 ? Keys.D : Keys.A);
            _walkthroughStep--;
            _walkthroughLastStepTime = now;
            return;
        }

        _viewportGame.Pressedkeys.Clear();
        // The first time a door is the target, Space is pressed and the step is retried after
        // 600+300 = 900 ms. The second time, the flag is cleared and the walk goes on.
        var targetBrush = MapEditorModel.IdentifyPixel(_model.Floors[floor][tx, ty]);
        if (targetBrush != null && (targetBrush.Value == MapEditorModel.BrushType.Door || targetBrush.Value == MapEditorModel.BrushType.Door90
            || targetBrush.Value == MapEditorModel.BrushType.DoorLock_Civilian || targetBrush.Value == MapEditorModel.BrushType.DoorLock_Employee
            || targetBrush.Value == MapEditorModel.BrushType.DoorLock_Officers || targetBrush.Value == MapEditorModel.BrushType.DoorLock_Master
            || targetBrush.Value == MapEditorModel.BrushType.Door90Lock_Civilian || targetBrush.Value == MapEditorModel.BrushType.Door90Lock_Employee
            || targetBrush.Value == MapEditorModel.BrushType.Door90Lock_Officers || targetBrush.Value == MapEditorModel.BrushType.Door90Lock_Master))
        {
            if (!_walkthroughDoorOpened)
            {
                _viewportGame.Pressedkeys.Add(Keys.Space);
                _walkthroughStep--;
                _walkthroughLastStepTime = now + 600;
                _walkthroughDoorOpened = true;
                return;
            }
            _walkthroughDoorOpened = false;
        }

        // A pushbutton target gets Space and W in one action. The step counts as done, and the
        // next action waits 800 ms.
        if (targetBrush != null && targetBrush.Value == MapEditorModel.BrushType.Pushbutton)
        {
            _viewportGame.Pressedkeys.Add(Keys.Space);
            _viewportGame.Pressedkeys.Add(Keys.W);
            _walkthroughButtonPressed = false;
            _walkthroughLastStepTime = now + 500;
            return;
        }
        // Standing on a pushbutton presses Space once and retries the same step 800 ms later. The
        // flag stops a second press before moving on.
        var currentBrush = MapEditorModel.IdentifyPixel(_model.Floors[_viewportGame.CurrentFloor][playerCellX, playerCellY]);
        if (currentBrush == MapEditorModel.BrushType.Pushbutton && !_walkthroughButtonPressed)
        {
            _viewportGame.Pressedkeys.Add(Keys.Space);
            _walkthroughStep--;
            _walkthroughButtonPressed = true;
            _walkthroughLastStepTime = now + 500;
            return;
        }

        _walkthroughButtonPressed = false;
        _viewportGame.Pressedkeys.Add(Keys.W);
        _walkthroughLastStepTime = now;
    }

    /// <summary>
    /// Runs the solver and keeps its visited cells and failure text in fields for painting and
    /// reports. It returns the route only when the solve succeeded.
    /// </summary>
    private List<(int floor, int cx, int cy)>? SolveLevel()
    {
        var result = LevelSolver.Solve(_model);
        _solverVisitedCells = result.VisitedCells;
        if (result.Solved)
        {
            _solveFailReason = null;
            return result.Route;
        }
        _solveFailReason = result.DiagnosticMessage;
        return null;
    }
    /// <summary>
    /// Repeats solve-then-fix up to 20 rounds. It stops with a report once the solver succeeds, or
    /// when a round adds no fix. All changes stay in memory until Save Fixed Map is used.
    /// </summary>
    private void OnAutoFix()
    {
        _autoFixLog.Clear();
        _coordLabel.Text = "Auto-fixing...";

        int maxIterations = 20;
        for (int iter = 0; iter < maxIterations; iter++)
        {
            _solveRoute = SolveLevel();
            if (_solveRoute != null && _solveRoute.Count > 0)
            {
                _levelSolvable = true;
                _hasUnsavedFixes = _autoFixLog.Count > 0;
                _coordLabel.Text = _autoFixLog.Count > 0
                    ? $"✅ Level solvable after {_autoFixLog.Count} fix(es). Review changes below before saving."
                    : "Level was already solvable.";

                var sb = new StringBuilder();
                if (_autoFixLog.Count > 0)
                {
                    sb.AppendLine("=== AUTO-FIX REPORT ===");
                    sb.AppendLine($"{_autoFixLog.Count} change(s) applied in memory.");
                    sb.AppendLine("These changes are NOT saved yet.");
                    sb.AppendLine("Click 'Save Fixed Map' to persist, or close/re-solve to discard.");
                    sb.AppendLine();
                    sb.AppendLine("--- Changes ---");
                    for (int i = 0; i < _autoFixLog.Count; i++)
                        sb.AppendLine($"{i + 1}. {_autoFixLog[i]}");
                }
                else
                {
                    sb.AppendLine("Level was already solvable. No changes needed.");
                }

                _infoTextBox.Text = sb.ToString();

                _infoPanel.Invalidate();
                BuildFilterButtons();
                BuildRightPanel();
                _canvasPanel.Invalidate();
                return;
            }

            int beforeCount = _autoFixLog.Count;
            ApplyAutoFixes();

            // No new log entries means ApplyAutoFixes found nothing more to change, so further
            // rounds would repeat the same failed solve.
            if (_autoFixLog.Count == beforeCount)
                break;
        }

        // Reached after the 20 rounds run out or no more fixes are found. It lists whatever was
        // changed together with the solver's last failure reason.
        _levelSolvable = false;
        _hasUnsavedFixes = _autoFixLog.Count > 0;
        _coordLabel.Text = _autoFixLog.Count > 0
            ? $"⚠ Applied {_autoFixLog.Count} fix(es) but level still unsolvable. Review below."
            : "No automatic fixes available. Manual editing required.";

        var sb2 = new StringBuilder();
        sb2.AppendLine("=== AUTO-FIX REPORT (INCOMPLETE) ===");
        if (_autoFixLog.Count > 0)
        {
            sb2.AppendLine($"{_autoFixLog.Count} change(s) applied but level is still unsolvable.");
            sb2.AppendLine("You can save the partial fixes or discard them.");
            sb2.AppendLine();
            sb2.AppendLine("--- Changes Applied ---");
            for (int i = 0; i < _autoFixLog.Count; i++)
                sb2.AppendLine($"{i + 1}. {_autoFixLog[i]}");
            sb2.AppendLine();
        }
        else
        {
            sb2.AppendLine("No automatic fixes could be applied.");
        }
        sb2.AppendLine("--- Remaining Issues (manual fix needed) ---");
        sb2.AppendLine(_solveFailReason ?? "Unknown.");

        _infoTextBox.Text = sb2.ToString();

        _infoPanel.Invalidate();
        BuildFilterButtons();
        BuildRightPanel();
        _canvasPanel.Invalidate();
    }

    /// <summary>
    /// Scans every floor into sets of passable cells, blocking cells, locks, force fields, keycard
    /// boxes and buttons. It then runs a breadth-first search from the first spawn over cell states
    /// that carry key and button bitmasks. Finally it unlocks locked doors that were never passed,
    /// adjusts pushbutton doors with no matching button, and places missing keycards into a reached
    /// item box.
    /// </summary>
    private void ApplyAutoFixes()
    {
        var accessOrder = new List<string> { "access_civilian", "access_employee", "access_officers", "access_master" };
        var lockedToRegular = new Dictionary<MapEditorModel.BrushType, MapEditorModel.BrushType>
        {
            [MapEditorModel.BrushType.DoorLock_Civilian] = MapEditorModel.BrushType.Door,
            [MapEditorModel.BrushType.DoorLock_Employee] = MapEditorModel.BrushType.Door,
            [MapEditorModel.BrushType.DoorLock_Officers] = MapEditorModel.BrushType.Door,
            [MapEditorModel.BrushType.DoorLock_Master] = MapEditorModel.BrushType.Door,
            [MapEditorModel.BrushType.Door90Lock_Civilian] = MapEditorModel.BrushType.Door90,
            [MapEditorModel.BrushType.Door90Lock_Employee] = MapEditorModel.BrushType.Door90,
            [MapEditorModel.BrushType.Door90Lock_Officers] = MapEditorModel.BrushType.Door90,
            [MapEditorModel.BrushType.Door90Lock_Master] = MapEditorModel.BrushType.Door90,
        };

        // allCells holds passable cells and movableWalls holds wall-type cells that block. Cells
        // with unidentified pixels are in neither set, so the search treats them as impassable.
        var allCells = new HashSet<(int, int, int)>();
        var movableWalls = new HashSet<(int, int, int)>();
        var doorKeyReq = new Dictionary<(int, int, int), string>();
        var pushbuttonDoors = new HashSet<(int, int, int)>();
        var forceFieldCells = new HashSet<(int, int, int)>();
        var keyLocations = new Dictionary<(int, int, int), List<string>>();
        var pbActions = new Dictionary<(int, int, int), PushbuttonEditorData>();
        var pbPositions = new List<(int, int, int)>();
        (int f, int x, int y) startRC = (-1, 0, 0);
        (int f, int x, int y) exitRC = (-1, 0, 0);

        for (int f = 0; f < _model.Floors.Count; f++)
            for (int x = 0; x < _model.MapWidth; x++)
                for (int y = 0; y < _model.MapHeight; y++)
                {
                    var bt = MapEditorModel.IdentifyPixel(_model.Floors[f][x, y]);
                    if (bt == null) continue;
                    var rc = (f, x, y);

                    // Eraser pixels are treated as open floor.
                    if (bt == MapEditorModel.BrushType.Eraser) { allCells.Add(rc); continue; }

                    switch (bt.Value)
                    {
                        case MapEditorModel.BrushType.Wall:
                        case MapEditorModel.BrushType.WallMetallic:
                        case MapEditorModel.BrushType.Block:
                        case MapEditorModel.BrushType.Statue:
                        case MapEditorModel.BrushType.PilarComLink:
                        case MapEditorModel.BrushType.PilarScrew:
                        case MapEditorModel.BrushType.PilarTree:
                        case MapEditorModel.BrushType.PilarStandard:
                        case MapEditorModel.BrushType.IndoorWall:
                        case MapEditorModel.BrushType.IndoorWall2:
                        case MapEditorModel.BrushType.OutdoorWall:
                        case MapEditorModel.BrushType.OutdoorWall2:
                        case MapEditorModel.BrushType.OutdoorWallMountain:
                        case MapEditorModel.BrushType.WallDecoration:
                            movableWalls.Add(rc);
                            break;
                        case MapEditorModel.BrushType.Door:
                        case MapEditorModel.BrushType.Door90:
                            allCells.Add(rc);
                            doorKeyReq[rc] = "";
                            break;
                        case MapEditorModel.BrushType.ForceField:
                            allCells.Add(rc);
                            forceFieldCells.Add(rc);
                            break;
                        case MapEditorModel.BrushType.DoorLock_Civilian:
                        case MapEditorModel.BrushType.Door90Lock_Civilian:
                            allCells.Add(rc); doorKeyReq[rc] = "access_civilian";
                            break;
                        case MapEditorModel.BrushType.DoorLock_Employee:
                        case MapEditorModel.BrushType.Door90Lock_Employee:
                            allCells.Add(rc); doorKeyReq[rc] = "access_employee";
                            break;
                        case MapEditorModel.BrushType.DoorLock_Officers:
                        case MapEditorModel.BrushType.Door90Lock_Officers:
                            allCells.Add(rc); doorKeyReq[rc] = "access_officers";
                            break;
                        case MapEditorModel.BrushType.DoorLock_Master:
                        case MapEditorModel.BrushType.Door90Lock_Master:
                            allCells.Add(rc); doorKeyReq[rc] = "access_master";
                            break;
                        case MapEditorModel.BrushType.ExitPortal:
                            // If there are several exit portals, the last one found in scan order
                            // is kept. It only needs to exist for the search to run.
                            allCells.Add(rc); exitRC = rc;
                            break;
                        case MapEditorModel.BrushType.Spawn_N:
                        case MapEditorModel.BrushType.Spawn_E:
                        case MapEditorModel.BrushType.Spawn_S:
                        case MapEditorModel.BrushType.Spawn_W:
                            allCells.Add(rc);
                            // The start is the first spawn found in floor, x, y scan order.
                            if (startRC.f < 0) startRC = rc;
                            break;
                        case MapEditorModel.BrushType.ItemBox:
                            allCells.Add(rc);
                            if (_model.ItemBoxes.TryGetValue((f, x, y), out var items))
                            {
                                var accessItems = items.Where(i => i.Id != null && i.Id.StartsWith("access_")).Select(i => i.Id!).ToList();
                                if (accessItems.Count > 0)
                                    keyLocations[rc] = accessItems;
                            }
                            break;
                        case MapEditorModel.BrushType.Pushbutton:
                            allCells.Add(rc);
                            if (_model.Pushbuttons.TryGetValue((f, x, y), out var pbd))
                            {
                                pbActions[rc] = pbd;
                                pbPositions.Add(rc);
                            }
                            break;
                        default:
                            allCells.Add(rc);
                            break;
                    }
                }

        // Collects every door that some button opens or unlocks. Those doors block until that
        // button's bit is set.
        foreach (var pbRC in pbPositions)
        {
            var pd = pbActions[pbRC];
            if (pd.ActionType == "OpenDoor")
            {
                if (pd.TargetDoorFloor >= 0)
                    pushbuttonDoors.Add((pd.TargetDoorFloor, pd.TargetDoorX, pd.TargetDoorY));
            }
            else if (pd.ActionType == "UnlockDoor")
            {
                if (pd.TargetUnlockDoorFloor >= 0)
                    pushbuttonDoors.Add((pd.TargetUnlockDoorFloor, pd.TargetUnlockDoorX, pd.TargetUnlockDoorY));
            }
        }

        // Nothing can be fixed without both a spawn and an exit.
        if (startRC.f < 0 || exitRC.f < 0) return;

        var visited = new HashSet<(int f, int x, int y)>();
        var dirs = new[] { (0, 1), (0, -1), (1, 0), (-1, 0) };
        // A search state is a cell plus a key mask and a button mask, so the same cell can be
        // visited again once more keys or buttons are held.
        var queue = new Queue<(int f, int x, int y, int keys, int pbs)>();
        var seenStates = new HashSet<(int, int, int, int, int)>();

        queue.Enqueue((startRC.f, startRC.x, startRC.y, 0, 0));
        seenStates.Add((startRC.f, startRC.x, startRC.y, 0, 0));
        int maxKeyBits = 0;
        int maxPbBits = 0;

        var blockedLockedDoors = new HashSet<(int, int, int)>();
        var blockedPushbuttonDoors = new HashSet<(int, int, int)>();

        while (queue.Count > 0)
        {
            var (curFloor, cx, cy, keys, pbs) = queue.Dequeue();
            visited.Add((curFloor, cx, cy));
            if (keys > maxKeyBits) maxKeyBits = keys;
            if (pbs > maxPbBits) maxPbBits = pbs;

            int newKeys = keys;
            if (keyLocations.TryGetValue((curFloor, cx, cy), out var curKeys))
            {
                foreach (var key in curKeys)
                {
                    // Each card type owns a 4-bit slot: civilian is bit 0, employee bit 4,
                    // officers bit 8 and master bit 12. Holding an employee card sets the value
                    // 16.
                    int kIdx = accessOrder.IndexOf(key);
                    if (kIdx >= 0)
                        newKeys |= 1 << (kIdx * 4);
                }
            }

            int newPb = pbs;
            var curRc3d = (curFloor, cx, cy);
            int pbIdxOnEnter = pbPositions.IndexOf(curRc3d);
            // Entering a button cell sets that button's bit. For example, the third button in
            // pbPositions sets 1<<2 = 4.
            if (pbIdxOnEnter >= 0) newPb |= 1 << pbIdxOnEnter;

            // When entering the cell picked something up, the same cell is queued again with the
            // new masks instead of expanding now. That way, neighbours are explored with the full
            // set of items held.
            if (newKeys != keys || newPb != pbs)
            {
                if (!seenStates.Contains((curFloor, cx, cy, newKeys, newPb)))
                {
                    seenStates.Add((curFloor, cx, cy, newKeys, newPb));
                    queue.Enqueue((curFloor, cx, cy, newKeys, newPb));
                }
                continue;
            }

            for (int i = 0; i < 4; i++)
            {
                int nx = cx + dirs[i].Item1, ny = cy + dirs[i].Item2;
                if (nx < 0 || ny < 0 || nx >= _model.MapWidth || ny >= _model.MapHeight) continue;
                var nb = (curFloor, nx, ny);
                if (movableWalls.Contains(nb)) continue;
                if (!allCells.Contains(nb)) continue;

                int nk = keys;
                // A button-controlled door is passable only when a pressed button opens or unlocks
                // that exact cell. Otherwise it is recorded as a blocked pushbutton door.
                if (pushbuttonDoors.Contains(nb))
                {
                    bool canPass = false;
                    for (int pi = 0; pi < pbPositions.Count; pi++)
                    {
                        if (((1 << pi) & pbs) == 0) continue;
                        var pd2 = pbActions[pbPositions[pi]];
                        if (pd2.ActionType == "OpenDoor")
                        {
                            if (pd2.TargetDoorFloor == curFloor && pd2.TargetDoorX == nx && pd2.TargetDoorY == ny)
                            { canPass = true; break; }
                        }
                        else if (pd2.ActionType == "UnlockDoor")
                        {
                            if (pd2.TargetUnlockDoorFloor == curFloor && pd2.TargetUnlockDoorX == nx && pd2.TargetUnlockDoorY == ny)
                            { canPass = true; break; }
                        }
                    }
                    if (!canPass) { blockedPushbuttonDoors.Add(nb); continue; }
                }
                else if (doorKeyReq.TryGetValue(nb, out var keyType) && !string.IsNullOrEmpty(keyType))
                {
                    int kIdx = accessOrder.IndexOf(keyType);
                    if (kIdx >= 0)
                    {
                        // Reads this card's 4-bit slot. With no card, the door is recorded as
                        // blocked. With one, the card's value is taken off the mask on the way
                        // through.
                        int hasKey = (keys >> (kIdx * 4)) & 0xF;
                        if (hasKey == 0) { blockedLockedDoors.Add(nb); continue; }
                        nk = keys - (1 << (kIdx * 4));
                    }
                }

                // Force fields can be passed only after a RemoveForceField button aimed at that
                // exact cell has been pressed.
                if (forceFieldCells.Contains(nb))
                {
                    bool canPass = false;
                    for (int pi = 0; pi < pbPositions.Count; pi++)
                    {
                        if (((1 << pi) & pbs) == 0) continue;
                        var pd2 = pbActions[pbPositions[pi]];
                        if (pd2.ActionType == "RemoveForceField" && pd2.TargetForceFieldFloor == curFloor && pd2.TargetForceFieldX == nx && pd2.TargetForceFieldY == ny)
                        { canPass = true; break; }
                    }
                    if (!canPass) continue;
                }

                // Each cell-and-mask combination is queued at most once, which bounds the search.
                if (!seenStates.Contains((curFloor, nx, ny, nk, pbs)))
                {
                    seenStates.Add((curFloor, nx, ny, nk, pbs));
                    queue.Enqueue((curFloor, nx, ny, nk, pbs));
                }
            }
        }

        // Every locked door the search bumped into without its key, and never got through in any
        // state, is turned into the matching unlocked door type. The change is made in the floor
        // bitmap and, if that floor is shown, in the live pixel buffer too.
        foreach (var lockedDoor in blockedLockedDoors)
        {
            if (visited.Contains(lockedDoor)) continue;
            var bt = MapEditorModel.IdentifyPixel(_model.Floors[lockedDoor.Item1][lockedDoor.Item2, lockedDoor.Item3]);
            // Only brushes listed in lockedToRegular are changed. Each maps to the plain door with
            // the same orientation.
            if (bt == null || !lockedToRegular.TryGetValue(bt.Value, out var regular)) continue;
            string oldKey = doorKeyReq.ContainsKey(lockedDoor) ? doorKeyReq[lockedDoor] : "?";
            var regularColor = MapEditorModel.BrushDefs[regular].Color;
            _model.Floors[lockedDoor.Item1][lockedDoor.Item2, lockedDoor.Item3] = regularColor;
            if (lockedDoor.Item1 == _model.CurrentFloor)
                _model.Pixels[lockedDoor.Item2, lockedDoor.Item3] = regularColor;
            string keyName = oldKey.Replace("access_", "");
            _autoFixLog.Add($"DOOR UNLOCKED: ({lockedDoor.Item2},{lockedDoor.Item3}) floor {lockedDoor.Item1} — was locked [{keyName}], changed to regular door. Reason: no {keyName} keycard was reachable.");
        }

        // Checks each pushbutton door the search stopped at against the button entries gathered in
        // the scan. A door with no entry aiming at it is logged, and every OpenDoor button in the
        // model aimed at it is reset to "Nothing" with -1 targets.
        foreach (var cell in blockedPushbuttonDoors)
        {
            bool hasButton = false;
            foreach (var kvp in pbActions)
            {
                var pd = kvp.Value;
                if ((pd.ActionType == "OpenDoor"
                    && pd.TargetDoorFloor == cell.Item1 && pd.TargetDoorX == cell.Item2 && pd.TargetDoorY == cell.Item3)
                    || (pd.ActionType == "UnlockDoor"
                    && pd.TargetUnlockDoorFloor == cell.Item1 && pd.TargetUnlockDoorX == cell.Item2 && pd.TargetUnlockDoorY == cell.Item3))
                { hasButton = true; break; }
            }
            if (!hasButton)
            {
                _autoFixLog.Add($"PUSHBUTTON DOOR FREED: ({cell.Item2},{cell.Item3}) floor {cell.Item1} — this door required a pushbutton to open but no button was configured to activate it. Changed to open normally.");
                foreach (var kvp in _model.Pushbuttons.ToList())
                {
                    if (kvp.Value.ActionType == "OpenDoor" && kvp.Value.TargetDoorFloor == cell.Item1 && kvp.Value.TargetDoorX == cell.Item2 && kvp.Value.TargetDoorY == cell.Item3)
                    {
                        kvp.Value.ActionType = "Nothing";
                        kvp.Value.TargetDoorFloor = -1; kvp.Value.TargetDoorX = -1; kvp.Value.TargetDoorY = -1;
                    }
                }
            }
        }

        // For each key type some door needs, a keycard is added when the largest key mask reached
        // holds none of it and no item box on the map contains it.
        foreach (var keyType in doorKeyReq.Values.Where(v => !string.IsNullOrEmpty(v)).Distinct().ToList())
        {
            int keyIdx = accessOrder.IndexOf(keyType);
            if (keyIdx < 0) continue;
            // maxKeyBits is the largest mask value seen, compared as a number. Its 4-bit slot for
            // this key type is what is tested here.
            int anyKey = (maxKeyBits >> (keyIdx * 4)) & 0xF;
            if (anyKey == 0 && !keyLocations.Values.Any(v => v.Contains(keyType)))
            {
                // Candidate boxes are item box cells the search reached. The first one the visited
                // set yields receives the card, with a new list made for it if the box has none.
                var emptyItemBoxes = visited.Where(r => MapEditorModel.IdentifyPixel(_model.Floors[r.f][r.x, r.y]) == MapEditorModel.BrushType.ItemBox).ToList();
                if (emptyItemBoxes.Count > 0)
                {
                    var target = emptyItemBoxes[0];
                    var targetKey3d = (target.f, target.x, target.y);
                    if (!_model.ItemBoxes.ContainsKey(targetKey3d))
                        _model.ItemBoxes[targetKey3d] = new List<ItemDefinition>();
                    _model.ItemBoxes[targetKey3d].Add(new ItemDefinition
                    {
                        Id = keyType,
                        Name = keyType.Replace("access_", "Keycard "),
                        Type = ItemType.AccessCard
                    });
                    string keyName = keyType.Replace("access_", "");
                    _autoFixLog.Add($"KEYCARD ADDED: placed '{keyName}' keycard in item box at ({target.x},{target.y}) floor {target.f}. Reason: locked doors require this keycard but it was not placed anywhere on the map.");
                }
            }
        }
    }

    private void OnSaveFixedMap()
    {
        if (_model.LoadedDirectory == null) return;
        // SaveToFile writes every floor and sky layer, floor N as levelmap_floorN.bmp: the same
        // names the level loader reads from this folder.
        _model.SaveToFile(Path.Combine(_model.LoadedDirectory, "levelmap.bmp"));

        // Item box contents and pushbutton settings go to JSON files beside the bitmap, so card
        // placements and button changes made by auto-fix are saved too.
        string itemBoxPath = Path.Combine(_model.LoadedDirectory, "levelmap_itemboxes.json");
        _model.SaveItemBoxes(itemBoxPath);

        string pbPath = Path.Combine(_model.LoadedDirectory, "levelmap_pushbuttons.json");
        _model.SavePushbuttons(pbPath);

        _hasUnsavedFixes = false;
        _coordLabel.Text = "Fixed map saved.";
        BuildRightPanel();
    }

    /// <summary>
    /// Closes this viewer's dialog result as Cancel and loads the folder's maps in view mode with
    /// player 1's default avatar. It then runs the full game form with one Game and a single
    /// keyboard input assignment to viewport 0, resetting view mode when that form returns and
    /// disposing it in every case.
    /// </summary>
    private void LaunchViewLevel(string levelPath)
    {
        DialogResult = DialogResult.Cancel;
        Common.SaveSystem.CampaignLevelResolver.LoadOriginalLevelMaps(levelPath);
        GameState.ViewMode = true;
        Common.PlayerAvatarManager.Initialize();
        if (string.IsNullOrEmpty(Common.PlayerAvatarManager.GetPlayerAvatarFolder(1)))
            Common.PlayerAvatarManager.SetPlayerCharacter(1, "Player1");

        var instances = new Dictionary<int, Game>();
        var g = new Game { PlayerNumber = 1 };
        g.Init();
        instances[1] = g;
        Rendering.Renderer3D.GameInstances[1] = g;

        var assignments = new List<InputAssignment>
        {
            new InputAssignment { ViewportIndex = 0, DeviceType = InputDeviceType.Keyboard, DeviceIndex = 0 },
        };

        var f = new Form1(false, 0, false, false, false, null, -1, instances, assignments, null, null, null);
        try { Application.Run(f); GameState.ViewMode = false; }
        finally { f.Dispose(); }
    }

    /// <summary>
    /// Shows the map size and the current floor out of the highest floor index. For example,
    /// "Floor: 2/4" means five floors.
    /// </summary>
    private void UpdateStatus()
    {
        _statusLabel.Text = $"Map: {_model.MapWidth}x{_model.MapHeight} | Floor: {_model.CurrentFloor}/{_model.Floors.Count - 1} | Esc=Back | F1=View Level | Viewport: WASD=Move";
    }

    /// <summary>
    /// One recorded event. Tick is in Environment.TickCount64 milliseconds, followed by the floor,
    /// the cell and a short action text.
    /// </summary>
    private record RecordedAction(long Tick, int Floor, int X, int Y, string Action);

    /// <summary>
    /// Filters selectable from the top row. None disables dimming, and each other value is tested
    /// by CellMatchesFilter.
    /// </summary>
    private enum MapFilter : int
    {
        None = 0,
        Doors = 1,
        LockedDoors = 2,
        KeycardDoors = 3,
        PushbuttonDoors = 4,
        Pushbuttons = 5,
        PushBlocks = 6,
        Enemies = 7,
        Items = 8,
        Teleports = 9,
        Exit = 10,
        PlayerSpawns = 11,
        Elevators = 12,
    }

    /// <summary>
    /// Panel that paints through an off-screen buffer, so the frequent redraws of the grid and
    /// preview do not flicker.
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
