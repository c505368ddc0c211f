/*
 * Shows a borderless, maximized map on which the player steers a crosshair with the mouse, the
 * keyboard or controller 0, and picks an unlocked level. The chosen level number goes into
 * SelectedLevel, and the form closes with DialogResult OK. Levels come from Texts/Levels.json.
 * Each level's 0–1 position comes from Texts/LevelPositions.json, or from a serpentine fallback,
 * and GetMapBounds maps it onto the letterboxed image on screen. A 16 ms timer polls held keys and
 * the gamepad, moves the crosshair, finds the hovered node again and repaints. F2 switches to an
 * editor in which Enter or Space stores the crosshair position for each level in turn, and the
 * file is written after the last one. The static drawing and geometry helpers take all state as
 * parameters, while the instance handlers own the fields.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Text.Json;
using System.Windows.Forms;
using Common.Input;
using Common.SaveSystem;

namespace Common;

/// <summary>
/// World map. Displays level nodes at relative positions over a background image.
/// Player can move a crosshair over the map and select a level. Controller A button confirms selection.
/// </summary>
public class WorldMapForm : Form
{
    /// <summary>
    /// Stays -1 until a selection is made; it holds the node's Level number, not its list index,
    /// and is set just before DialogResult OK and Close.
    /// </summary>
    public int SelectedLevel { get; private set; } = -1;

    // Map content
    private Bitmap? _worldMapImage;
    /// <summary>
    /// Kept in Levels.json order; _hoveredNode and _editorPlacingIndex are indices into this list.
    /// </summary>
    private readonly List<LevelNode> _nodes = [];

    // Cursor
    private Point _crosshairPos;
    /// <summary>
    /// A 16 ms interval gives about 60 ticks a second; every tick polls input and invalidates,
    /// whether or not anything moved.
    /// </summary>
    private readonly System.Windows.Forms.Timer _repaintTimer;
    /// <summary>
    /// Pixels per tick per direction. Keyboard and controller add together, so Left plus D-pad left
    /// moves 12 px, while Left plus Right cancels to 0.
    /// </summary>
    private const int CrosshairSpeed = 6;

    // Hovering feedback
    private int _hoveredNode = -1;

    // Input tracking
    private readonly HashSet<Keys> _keysHeld = [];

    /// <summary>
    /// One map entry: the data read from Levels.json plus a relative position and an optional
    /// avatar bitmap, which Dispose releases.
    /// </summary>
    internal class LevelNode
    {
        public int Level;
        public string Name = "";
        public string Description = "";
        /// <summary>
        /// A file name looked up under Textures/Levels.
        /// </summary>
        public string ImageFile = "";
        public PointF RelativePos; // (0-1, 0-1) relative to map image
        public Bitmap? Avatar;

        /// <summary>
        /// Queried from CampaignProgress on every read, so unlock changes take effect without
        /// reloading the nodes.
        /// </summary>
        public bool IsUnlocked => CampaignProgress.IsLevelUnlocked(Level);
    }

    public WorldMapForm()
    {
        Text = $"{GameInfo.Title} - World Map";
        FormBorderStyle = FormBorderStyle.None;
        WindowState = FormWindowState.Maximized;
        BackColor = Color.Black;
        DoubleBuffered = true;
        StartPosition = FormStartPosition.CenterScreen;
        // Paired with Cursor.Show in Dispose.
        Cursor.Hide();

        // The out parameter fills _lockedLevelIcon, which is declared further down; either bitmap
        // may come back null.
        LoadWorldMap(out _worldMapImage, out _lockedLevelIcon);
        LoadLevels(_nodes);
        // Starts at the window centre, clamped onto the map area computed for the current client
        // size.
        _crosshairPos = ClampPointToMap(new Point(ClientSize.Width / 2, ClientSize.Height / 2), GetMapBounds(ClientSize.Width, ClientSize.Height));

        _repaintTimer = new System.Windows.Forms.Timer { Interval = 16 };
        _repaintTimer.Tick += OnTick;
        _repaintTimer.Start();

        // Set initial crosshair position from map bounds after the form has dimensions
        Shown += (_, _) => {
            // A crosshair still at (0,0) is treated as never placed and is recentred; any other
            // position is only pulled back inside the map bounds for the final window size.
            if (_crosshairPos.X == 0 && _crosshairPos.Y == 0)
                _crosshairPos = ClampPointToMap(new Point(ClientSize.Width / 2, ClientSize.Height / 2), GetMapBounds(ClientSize.Width, ClientSize.Height));
            else
                ClampCrosshairToMap();
        };

        // OnMouseDown is overridden separately, so a press selects before MouseClick fires.
        MouseMove += OnMouseMove;
        MouseClick += OnMouseClick;
        KeyDown += OnKeyDown;
        KeyUp += OnKeyUp;
    }

    /// <summary>
    /// Paths are relative to the working directory. The locked icon is looked for under
    /// Campaign/Levels first, then Campaign. Missing files leave the outputs null, and drawing
    /// skips null images.
    /// </summary>
    internal static void LoadWorldMap(out Bitmap? worldMapImage, out Bitmap? lockedLevelIcon)
    {
        worldMapImage = null;
        lockedLevelIcon = null;
        string mapPath = Path.Combine("Campaign", "WorldMap.png");
        if (File.Exists(mapPath))
            worldMapImage = new Bitmap(mapPath);

        string lockedPath = Path.Combine("Campaign", "Levels", "Levelcon.png");
        if (!File.Exists(lockedPath))
            lockedPath = Path.Combine("Campaign", "Levelcon.png");
        if (File.Exists(lockedPath))
            lockedLevelIcon = new Bitmap(lockedPath);
    }

    private Bitmap? _lockedLevelIcon;

    /// <summary>
    /// With no Levels.json the list stays empty. Any exception, such as a missing property or a
    /// wrong JSON type, is swallowed, and nodes added before the failure remain in the list.
    /// </summary>
    internal static void LoadLevels(List<LevelNode> nodes)
    {
        string jsonPath = Path.Combine("Texts", "Levels.json");
        if (!File.Exists(jsonPath)) return;

        // Load saved level positions
        var savedPositions = LoadLevelPositions();

        try
        {
            var json = File.ReadAllText(jsonPath);
            using var doc = JsonDocument.Parse(json);
            var levels = doc.RootElement.GetProperty("levels");
            // The total sets how many rows the fallback layout spreads across.
            int total = levels.GetArrayLength();
            // Incremented for every node, even those with saved positions, so a fallback slot
            // always equals the node's index in the file.
            int fallbackIndex = 0;
            foreach (var el in levels.EnumerateArray())
            {
                var node = new LevelNode
                {
                    Level = el.GetProperty("level").GetInt32(),
                    Name = el.GetProperty("name").GetString() ?? "",
                    Description = el.GetProperty("description").GetString() ?? "",
                    ImageFile = el.GetProperty("image").GetString() ?? ""
                };

                // A saved position keyed by level number takes precedence over the serpentine
                // slot.
                if (savedPositions.TryGetValue(node.Level, out var savedPos))
                    node.RelativePos = savedPos;
                else
                    node.RelativePos = GetFallbackPosition(fallbackIndex, total);

                // Load small level image
                string imgPath = Path.Combine("Textures", "Levels", node.ImageFile);
                // Without an avatar, the tooltip draws a plain placeholder square instead.
                if (File.Exists(imgPath))
                    node.Avatar = new Bitmap(imgPath);

                nodes.Add(node);
                fallbackIndex++;
            }
        }
        catch { /* skip malformed JSON */ }
    }

    /// <summary>
    /// Reads an object keyed by level-number strings with {x, y} values. Non-numeric keys are
    /// skipped, a repeated level keeps the last value, and an exception stops reading but keeps the
    /// entries read so far.
    /// </summary>
    private static Dictionary<int, PointF> LoadLevelPositions()
    {
        var result = new Dictionary<int, PointF>();
        string jsonPath = Path.Combine("Texts", "LevelPositions.json");
        if (!File.Exists(jsonPath)) return result;
        try
        {
            var json = File.ReadAllText(jsonPath);
            using var doc = JsonDocument.Parse(json);
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                if (int.TryParse(prop.Name, out int level))
                {
                    var pos = prop.Value;
                    float x = pos.GetProperty("x").GetSingle();
                    float y = pos.GetProperty("y").GetSingle();
                    result[level] = new PointF(x, y);
                }
            }
        }
        catch { }
        return result;
    }

    /// <summary>
    /// Overwrites the whole file with every node's current position, in the same shape
    /// LoadLevelPositions reads.
    /// </summary>
    private void SaveLevelPositions()
    {
        string jsonPath = Path.Combine("Texts", "LevelPositions.json");
        Directory.CreateDirectory(Path.GetDirectoryName(jsonPath)!);

        // The using declarations dispose in reverse order, so the writer flushes into the stream
        // before the stream closes.
        using var stream = File.Create(jsonPath);
        using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true });
        writer.WriteStartObject();
        foreach (var node in _nodes)
        {
            writer.WriteStartObject(node.Level.ToString());
            // Five decimals is sub-pixel precision even on very wide maps.
            writer.WriteNumber("x", Math.Round(node.RelativePos.X, 5));
            writer.WriteNumber("y", Math.Round(node.RelativePos.Y, 5));
            writer.WriteEndObject();
        }
        writer.WriteEndObject();
    }

    /// <summary>
    /// Example with index 5 and total 12: row 1, col 0, mirrored to col 4, rows = 3. That gives x =
    /// 0.08 + 4 × 0.21 = 0.92 and y = 0.10 + 1 × 0.40 = 0.50. With one row, Math.Max keeps the
    /// divisor at 1 and y stays 0.10.
    /// </summary>
    private static PointF GetFallbackPosition(int index, int total)
    {
        // Serpentine path fallback: 5 columns, alternating row direction
        int cols = 5;
        int row = index / cols;
        int col = index % cols;
        if (row % 2 == 1) col = cols - 1 - col;
        float leftRight = 0.08f;
        float topBottom = 0.10f;
        int rows = (total + cols - 1) / cols;
        float x = leftRight + col * ((1f - 2 * leftRight) / Math.Max(1, cols - 1));
        float y = topBottom + row * ((1f - 2 * topBottom) / Math.Max(1, rows - 1));
        return new PointF(x, y);
    }

    private void OnMouseMove(object? sender, MouseEventArgs e)
    {
        // The mouse also drives the crosshair, but it can never leave the map area.
        _crosshairPos = ClampPointToMap(e.Location, GetMapBounds(ClientSize.Width, ClientSize.Height));
        UpdateHoveredNode();
    }

    private bool _editorMode;
    private int _editorPlacingIndex;
    private bool _showLevelNumbers;

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // F2 works in both modes and always restarts placement at the first node.
        if (e.KeyCode == Keys.F2)
        {
            _editorMode = !_editorMode;
            _editorPlacingIndex = 0;
            Invalidate();
            return;
        }

        // F3 is ignored while editing, since editor drawing hides the numbers anyway.
        if (e.KeyCode == Keys.F3 && !_editorMode)
        {
            _showLevelNumbers = !_showLevelNumbers;
            Invalidate();
            return;
        }

        if (_editorMode)
        {
            // Leaving the editor with Escape keeps positions already placed in memory but does not
            // write them to the file.
            if (e.KeyCode == Keys.Escape) { _editorMode = false; Invalidate(); return; }
            if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Space)
            {
                PlaceCurrentEditorNode();
                return;
            }
            // Other keys are recorded so that the timer still moves the crosshair while editing.
            _keysHeld.Add(e.KeyCode);
            return;
        }

        // Outside the editor, Escape cancels the whole map.
        if (e.KeyCode == Keys.Escape)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }
        else if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Space)
        {
            // Enter on a locked or empty spot does nothing.
            if (_hoveredNode >= 0 && _nodes[_hoveredNode].IsUnlocked)
            {
                SelectedLevel = _nodes[_hoveredNode].Level;
                DialogResult = DialogResult.OK;
                Close();
            }
        }
        // Every key, including Enter and Escape, is tracked until KeyUp; only movement keys affect
        // ReadCrosshairInput.
        _keysHeld.Add(e.KeyCode);
    }

    private void OnKeyUp(object? sender, KeyEventArgs e)
    {
        _keysHeld.Remove(e.KeyCode);
    }

    /// <summary>
    /// Confirm acts only when an unlocked node is hovered; otherwise it falls through. So A with
    /// nothing to select still lets B cancel, and A plus B on a valid node selects.
    /// </summary>
    private void OnTick(object? sender, EventArgs e)
    {
        var (dx, dy, confirm, cancel) = ReadCrosshairInput(_keysHeld);

        // A button confirms
        if (confirm)
        {
            if (_hoveredNode >= 0 && _nodes[_hoveredNode].IsUnlocked)
            {
                SelectedLevel = _nodes[_hoveredNode].Level;
                DialogResult = DialogResult.OK;
                Close();
                return;
            }
        }

        // B button cancels
        if (cancel)
        {
            DialogResult = DialogResult.Cancel;
            Close();
            return;
        }

        // Apply movement with clamping
        if (dx != 0 || dy != 0)
        {
            _crosshairPos = MoveCrosshair(_crosshairPos, dx, dy, ClientSize.Width, ClientSize.Height, GetMapBounds(ClientSize.Width, ClientSize.Height));
            UpdateHoveredNode();
        }

        // Repaints every tick, even without movement.
        Invalidate();
    }

    /// <summary>
    /// Held keys and controller 0 as one crosshair step; the A button confirms and B cancels.
    /// </summary>
    internal static (int dx, int dy, bool confirm, bool cancel) ReadCrosshairInput(HashSet<Keys> keysHeld)
    {
        // Opposite directions cancel out. Each axis ends in the range -12 to 12. If
        // XInput.GetState fails for pad 0, confirm and cancel stay false.
        int dx = 0, dy = 0;
        bool confirm = false, cancel = false;

        // Keyboard
        if (keysHeld.Contains(Keys.Left) || keysHeld.Contains(Keys.A)) dx -= CrosshairSpeed;
        if (keysHeld.Contains(Keys.Right) || keysHeld.Contains(Keys.D)) dx += CrosshairSpeed;
        if (keysHeld.Contains(Keys.Up) || keysHeld.Contains(Keys.W)) dy -= CrosshairSpeed;
        if (keysHeld.Contains(Keys.Down) || keysHeld.Contains(Keys.S)) dy += CrosshairSpeed;

        // Controller
        if (XInput.GetState(0, out var state))
        {
            var gp = state.Gamepad;
            if (XInput.IsThumbLeft(gp.ThumbLX) || gp.IsButtonPressed(XInputGamepad.DPadLeft)) dx -= CrosshairSpeed;
            if (XInput.IsThumbRight(gp.ThumbLX) || gp.IsButtonPressed(XInputGamepad.DPadRight)) dx += CrosshairSpeed;

            if (XInput.IsThumbUp(gp.ThumbLY) || gp.IsButtonPressed(XInputGamepad.DPadUp)) dy -= CrosshairSpeed;
            if (XInput.IsThumbDown(gp.ThumbLY) || gp.IsButtonPressed(XInputGamepad.DPadDown)) dy += CrosshairSpeed;

            // Reads the raw button state each tick; holding A keeps reporting confirm.
            confirm = gp.IsButtonPressed(XInputGamepad.A);
            cancel = gp.IsButtonPressed(XInputGamepad.B);
        }
        return (dx, dy, confirm, cancel);
    }

    /// <summary>
    /// Keeps the crosshair inside the window first, then narrows it to the letterboxed image.
    /// </summary>
    internal static Point MoveCrosshair(Point crosshairPos, int dx, int dy, int w, int h, RectangleF mapBounds)
    {
        // Example: x = 3 with dx = -6 becomes 0, and then ClampPointToMap may push it right again
        // onto the image's left edge.
        crosshairPos.X = Math.Clamp(crosshairPos.X + dx, 0, w - 1);
        crosshairPos.Y = Math.Clamp(crosshairPos.Y + dy, 0, h - 1);
        return ClampPointToMap(crosshairPos, mapBounds);
    }

    private void OnMouseClick(object? sender, MouseEventArgs e)
    {
        if (_editorMode)
        {
            // In the editor this replaces the clamped point from OnMouseDown with the raw
            // location; PlaceCurrentEditorNode clamps again before storing it.
            _crosshairPos = e.Location;
            Invalidate();
            return;
        }

        if (_hoveredNode >= 0 && _nodes[_hoveredNode].IsUnlocked)
        {
            SelectedLevel = _nodes[_hoveredNode].Level;
            DialogResult = DialogResult.OK;
            Close();
        }
    }

    private void UpdateHoveredNode()
    {
        _hoveredNode = FindHoveredNode(_nodes, _crosshairPos, GetMapBounds(ClientSize.Width, ClientSize.Height));
    }

    /// <summary>
    /// Returns the first node in list order within a 30 px radius, using squared distances to avoid
    /// a square root. An offset of (18, 24) is exactly 30 px and does not count, because the test
    /// is strictly less than 900.
    /// </summary>
    internal static int FindHoveredNode(List<LevelNode> nodes, Point crosshairPos, RectangleF mapBounds)
    {
        float threshold = 30f;
        for (int i = 0; i < nodes.Count; i++)
        {
            var pt = GetNodeScreenPosition(nodes[i], mapBounds);
            float cx = crosshairPos.X - pt.X;
            float cy = crosshairPos.Y - pt.Y;
            if (cx * cx + cy * cy < threshold * threshold)
                return i;
        }
        return -1;
    }

    /// <summary>
    /// Moves the crosshair to the press point and, outside editor mode, selects at once. A press
    /// on an unlocked node closes the form before the click event.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Runs before MouseClick, so hover and selection use the clamped press point.
        _crosshairPos = ClampPointToMap(new Point(e.X, e.Y), GetMapBounds(ClientSize.Width, ClientSize.Height));
        UpdateHoveredNode();

        // Click to move + select
        if (!_editorMode && _hoveredNode >= 0 && _nodes[_hoveredNode].IsUnlocked)
        {
            SelectedLevel = _nodes[_hoveredNode].Level;
            DialogResult = DialogResult.OK;
            Close();
        }
        // Still reached after Close when a level was selected.
        Invalidate();
    }

    /// <summary>
    /// Drawing order: the map and nodes first, then the editor bar, then the crosshair on top of
    /// everything.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;

        int w = ClientSize.Width;
        int h = ClientSize.Height;

        // All state is passed in, and DrawWorldMap reads none of the fields itself.
        DrawWorldMap(g, w, h, _worldMapImage, _nodes, _hoveredNode, _lockedLevelIcon, _showLevelNumbers, _editorMode, _editorPlacingIndex, _crosshairPos);

        // Editor mode overlay
        if (_editorMode)
            DrawEditorOverlay(g, w, h);

        // Crosshair
        DrawCrosshair(g, _crosshairPos, _editorMode);
    }

    /// <summary>
    /// Background, map, nodes and the hovered level's tooltip; the editor bar and the crosshair
    /// go on top of this.
    /// </summary>
    internal static void DrawWorldMap(Graphics g, int w, int h, Bitmap? worldMapImage, List<LevelNode> nodes, int hoveredNode,
        Bitmap? lockedLevelIcon, bool showLevelNumbers, bool editorMode, int editorPlacingIndex, Point crosshairPos)
    {
        // Background
        MenuStyleHelper.DrawFormBackground(g, w, h);

        // Recomputed on every paint, so a resize re-letterboxes the map and its nodes.
        var mapBounds = GetMapBounds(worldMapImage, w, h);

        // World map image
        if (worldMapImage != null)
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawImage(worldMapImage, mapBounds);
        }

        // Marker diameter in pixels, slightly under the 30 px hover radius.
        const float nodeSize = 28f;
        using var selectedPen = new Pen(Color.FromArgb(200, 255, 255, 100), 2.5f);
        using var hoverPen = new Pen(Color.FromArgb(150, 100, 100, 100), 2f);
        using var labelFont = new Font("Segoe UI", 12, FontStyle.Bold, GraphicsUnit.Pixel);
        using var labelBrush = new SolidBrush(Color.FromArgb(240, 255, 255, 220));
        using var lockedLabelBrush = new SolidBrush(Color.FromArgb(150, 120, 120, 120));
        using var shadowBrush = new SolidBrush(Color.FromArgb(180, 0, 0, 0));

        for (int i = 0; i < nodes.Count; i++)
        {
            var node = nodes[i];
            var screenPos = GetNodeScreenPosition(node, mapBounds);
            float x = screenPos.X;
            float y = screenPos.Y;
            bool isHovered = i == hoveredNode;
            bool isLocked = !node.IsUnlocked;
            bool hasLockedIcon = isLocked && lockedLevelIcon != null;

            // In number mode every level shows its number, greyed when locked. Outside number
            // mode, unlocked nodes have no marker until hovered, when a ring is drawn. Locked
            // nodes show the lock icon if it loaded and otherwise get the ring on hover. The
            // editor draws no node markers.
            if (showLevelNumbers && !editorMode)
            {
                // Level number mode: draw level number at node position instead of icons
                string numStr = node.Level.ToString();
                var numSize = g.MeasureString(numStr, labelFont);
                float numX = x - numSize.Width / 2f;
                float numY = y - numSize.Height / 2f;
                // A 1 px offset dark copy underneath keeps the text readable over the map.
                g.DrawString(numStr, labelFont, shadowBrush, numX + 1, numY + 1);
                g.DrawString(numStr, labelFont, isLocked ? lockedLabelBrush : labelBrush, numX, numY);
            }
            else if (!editorMode)
            {
                // Locked level: only draw the lock icon image
                if (hasLockedIcon)
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(lockedLevelIcon!, x - nodeSize / 2f, y - nodeSize / 2f, nodeSize, nodeSize);
                }
                if (isHovered && !hasLockedIcon)
                {
                    g.DrawEllipse(selectedPen, x - nodeSize / 2f, y - nodeSize / 2f, nodeSize, nodeSize);
                }
            }
            // Editor mode: show which level is being placed
            if (editorMode && i == editorPlacingIndex)
            {
                string indicator = nodes[i].Level.ToString();
                var indSize = g.MeasureString(indicator, labelFont);
                float indX = crosshairPos.X - indSize.Width / 2f;
                float indY = crosshairPos.Y - 14 - indSize.Height;
                g.DrawString(indicator, labelFont, shadowBrush, indX + 1, indY + 1);
                g.DrawString(indicator, labelFont, labelBrush, indX, indY);
            }
        }

        // Hovered level tooltip
        if (hoveredNode >= 0 && !editorMode)
            DrawTooltip(g, nodes[hoveredNode], crosshairPos, w, h);
    }

    internal static void DrawTooltip(Graphics g, LevelNode node, Point crosshairPos, int w, int h)
    {
        // Example for a 1920 px window: 480 px wide, which leaves 480 − 24 − 80 − 8 = 368 px for
        // description wrapping.
        float tooltipW = Math.Max(280, w * 0.25f);
        float avatarSize = 80f;
        float pad = 12f;
        using var nameFont = new Font("Segoe UI", 16, FontStyle.Bold, GraphicsUnit.Pixel);
        using var descFont = new Font("Segoe UI", 13, FontStyle.Regular, GraphicsUnit.Pixel);

        // Measure description text height
        var descSize = g.MeasureString(node.Description, descFont, (int)(tooltipW - pad * 2 - avatarSize - 8));
        // 24 px for the name line and 8 px of spacing; the avatar box sets the minimum height.
        float tooltipH = Math.Max(avatarSize + pad * 2, pad * 2 + 24f + descSize.Height + 8f);

        float tx = crosshairPos.X + 20;
        float ty = crosshairPos.Y - tooltipH / 2;
        // Flips to the left of the crosshair when it would overflow the right edge.
        if (tx + tooltipW > w) tx = crosshairPos.X - tooltipW - 20;
        if (ty < 5) ty = 5;
        // Checked after the top clamp, so for a tooltip taller than the window the bottom rule
        // wins.
        if (ty + tooltipH > h) ty = h - tooltipH - 5;

        // Background
        using var bgBrush = new SolidBrush(Color.FromArgb(220, 10, 20, 35));
        using var borderPen = new Pen(Color.FromArgb(180, 140, 170, 200), 1.5f);
        g.FillRectangle(bgBrush, tx, ty, tooltipW, tooltipH);
        g.DrawRectangle(borderPen, tx, ty, tooltipW, tooltipH);

        // Avatar image
        float ax = tx + pad;
        float ay = ty + pad;
        if (node.Avatar != null)
            g.DrawImage(node.Avatar, ax, ay, avatarSize, avatarSize);
        else
        {
            using var placeholderBrush = new SolidBrush(Color.FromArgb(60, 80, 100));
            g.FillRectangle(placeholderBrush, ax, ay, avatarSize, avatarSize);
        }

        // Name
        float nameX = ax + avatarSize + 8;
        using var nameBrush = new SolidBrush(Color.FromArgb(230, 240, 255));
        g.DrawString(node.Name, nameFont, nameBrush, nameX, ty + pad);

        // Description (below name)
        using var descBrush = new SolidBrush(Color.FromArgb(170, 180, 190));
        // The name is placed 22 px higher than the description; this rectangle uses the same width
        // as the measuring call at the top.
        g.DrawString(node.Description, descFont, descBrush,
            new RectangleF(nameX, ty + pad + 22, tooltipW - pad - avatarSize - 8 - pad, tooltipH - pad*2 - 22));
    }

    /// <summary>
    /// Four arms leave a 4 px gap around the exact point: lime in the editor, red otherwise.
    /// </summary>
    internal static void DrawCrosshair(Graphics g, Point crosshairPos, bool editorMode)
    {
        int cx = crosshairPos.X;
        int cy = crosshairPos.Y;
        int len = 14;
        int gap = 4;

        float thickness = 2f;
        using var pen = new Pen(editorMode ? Color.Lime : Color.Red, thickness);
        g.DrawLine(pen, cx - len, cy, cx - gap, cy);
        g.DrawLine(pen, cx + gap, cy, cx + len, cy);
        g.DrawLine(pen, cx, cy - len, cx, cy - gap);
        g.DrawLine(pen, cx, cy + gap, cx, cy + len);
    }

    private void DrawEditorOverlay(Graphics g, int w, int h)
    {
        using var bgBrush = new SolidBrush(Color.FromArgb(200, 0, 0, 0));
        // A 50 px bar across the top holding the placement prompt.
        g.FillRectangle(bgBrush, 0, 0, w, 50);

        using var font = new Font("Segoe UI", 16, FontStyle.Bold, GraphicsUnit.Pixel);
        using var brush = new SolidBrush(Color.Lime);
        string status;
        // The second branch appears only while the editor is on with the index at the count, for
        // example with no nodes loaded.
        if (_editorPlacingIndex < _nodes.Count)
        {
            var node = _nodes[_editorPlacingIndex];
            status = $"EDITOR: Move crosshair and press ENTER/SPACE to place Level {node.Level} - {node.Name}  ({_editorPlacingIndex + 1}/{_nodes.Count})  |  ESC to cancel";
        }
        else
        {
            status = "EDITOR: All levels placed! Positions saved. Press F2 to exit.";
        }
        g.DrawString(status, font, brush, 10, 15);
    }

    /// <summary>
    /// Releases the timer, every bitmap and every avatar, and shows the cursor again.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _repaintTimer?.Stop();
            _repaintTimer?.Dispose();
            _worldMapImage?.Dispose();
            _lockedLevelIcon?.Dispose();
            foreach (var node in _nodes)
                node.Avatar?.Dispose();
            Cursor.Show();
        }
        base.Dispose(disposing);
    }

    private void PlaceCurrentEditorNode()
    {
        // Pressing Enter after the last node has no effect.
        if (_editorPlacingIndex >= _nodes.Count) return;
        // Math.Max keeps the map rectangle non-empty while the window has no size.
        var mapBounds = GetMapBounds(Math.Max(1, ClientSize.Width), Math.Max(1, ClientSize.Height));
        _crosshairPos = ClampPointToMap(_crosshairPos, mapBounds);
        // Stores the clamped crosshair as 0–1 map coordinates, so placement survives other window
        // sizes.
        _nodes[_editorPlacingIndex].RelativePos = GetRelativePosition(_crosshairPos, mapBounds);
        _editorPlacingIndex++;
        // Only the completed pass saves, and it exits the editor.
        if (_editorPlacingIndex >= _nodes.Count)
        {
            SaveLevelPositions();
            _editorMode = false;
        }
        Invalidate();
    }

    private RectangleF GetMapBounds(int width, int height) => GetMapBounds(_worldMapImage, width, height);

    /// <summary>
    /// Letterboxes the image to fit while keeping its aspect ratio. A 2000×1000 image in 1920×1080
    /// gives scale 0.96 and a 1920×960 image at offset (0, 60). Without an image, the whole client
    /// area is used.
    /// </summary>
    internal static RectangleF GetMapBounds(Bitmap? worldMapImage, int width, int height)
    {
        if (worldMapImage == null || width <= 0 || height <= 0)
            return new RectangleF(0, 0, Math.Max(1, width), Math.Max(1, height));

        float scale = Math.Min(
            width / (float)worldMapImage.Width,
            height / (float)worldMapImage.Height);
        float drawW = worldMapImage.Width * scale;
        float drawH = worldMapImage.Height * scale;
        float offsetX = (width - drawW) * 0.5f;
        float offsetY = (height - drawH) * 0.5f;
        return new RectangleF(offsetX, offsetY, drawW, drawH);
    }

    /// <summary>
    /// Inverse of GetRelativePosition. With the example bounds, (0.5, 0.25) maps to (960, 300).
    /// </summary>
    internal static PointF GetNodeScreenPosition(LevelNode node, RectangleF mapBounds)
    {
        return new PointF(
            mapBounds.Left + node.RelativePos.X * mapBounds.Width,
            mapBounds.Top + node.RelativePos.Y * mapBounds.Height);
    }

    private static PointF GetRelativePosition(Point point, RectangleF mapBounds)
    {
        // The centre is returned when the map rectangle is empty.
        if (mapBounds.Width <= 0 || mapBounds.Height <= 0) return new PointF(0.5f, 0.5f);
        float relX = (point.X - mapBounds.Left) / mapBounds.Width;
        float relY = (point.Y - mapBounds.Top) / mapBounds.Height;
        // Clamping keeps stored positions inside the image even if the point lay outside it.
        return new PointF(Math.Clamp(relX, 0f, 1f), Math.Clamp(relY, 0f, 1f));
    }

    internal static Point ClampPointToMap(Point point, RectangleF mapBounds)
    {
        // Ceiling and Floor − 1 keep the point on whole pixels inside the rectangle; with the
        // bounds (0, 60, 1920, 960), Y is held to 60–1019.
        int minX = (int)Math.Ceiling(mapBounds.Left);
        int maxX = (int)Math.Floor(mapBounds.Right) - 1;
        int minY = (int)Math.Ceiling(mapBounds.Top);
        int maxY = (int)Math.Floor(mapBounds.Bottom) - 1;
        // A rectangle narrower than one pixel leaves the point unchanged.
        if (maxX < minX || maxY < minY) return point;
        return new Point(
            Math.Clamp(point.X, minX, maxX),
            Math.Clamp(point.Y, minY, maxY));
    }

    private void ClampCrosshairToMap()
    {
        _crosshairPos = ClampPointToMap(_crosshairPos, GetMapBounds(ClientSize.Width, ClientSize.Height));
    }

}
