using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;

namespace Common;

/// <summary>
/// The world map as a screen that Form1 draws into its own frame: the same map, level nodes,
/// crosshair and tooltip as WorldMapForm (whose helpers it uses), driven by Form1's key, mouse and
/// touch handlers and its Update/Render calls. A pick sets LevelSelected and SelectedLevel, Escape
/// or the B button sets Cancelled; Form1 clears the flag it reports. A read-only screen (network
/// client) ignores local input and follows SetCrosshairPosition.
/// </summary>
public sealed class WorldMapScreen : IDisposable
{
    private const int CrosshairSpeed = 6;

    private Bitmap? _worldMapImage;
    private Bitmap? _lockedLevelIcon;
    private readonly List<WorldMapForm.LevelNode> _nodes = [];
    private readonly HashSet<Keys> _keysHeld = [];
    private Point _crosshairPos;
    private int _hoveredNode = -1;
    private bool _showLevelNumbers;
    private bool _loaded;
    private int _width = 1, _height = 1;

    public bool LevelSelected { get; set; }
    public bool Cancelled { get; set; }
    public int SelectedLevel { get; set; } = -1;
    public bool IsReadOnly { get; set; }
    public Point CrosshairPosition => _crosshairPos;

    /// <summary>
    /// Loads the map and levels the first time, then starts from the centre with no pick pending.
    /// </summary>
    public void Initialize(int width, int height)
    {
        if (!_loaded)
        {
            WorldMapForm.LoadWorldMap(out _worldMapImage, out _lockedLevelIcon);
            WorldMapForm.LoadLevels(_nodes);
            _loaded = true;
        }
        _width = Math.Max(1, width);
        _height = Math.Max(1, height);
        _keysHeld.Clear();
        LevelSelected = false;
        Cancelled = false;
        _crosshairPos = WorldMapForm.ClampPointToMap(new Point(_width / 2, _height / 2), MapBounds);
        UpdateHoveredNode();
    }

    private RectangleF MapBounds => WorldMapForm.GetMapBounds(_worldMapImage, _width, _height);

    /// <summary>
    /// One frame (about 16 ms): moves the crosshair by the held keys and controller 0, and picks
    /// or cancels with the controller's A and B buttons.
    /// </summary>
    public void Update(int width, int height)
    {
        _width = Math.Max(1, width);
        _height = Math.Max(1, height);
        if (IsReadOnly)
        {
            UpdateHoveredNode();
            return;
        }

        var (dx, dy, confirm, cancel) = WorldMapForm.ReadCrosshairInput(_keysHeld);
        if (confirm)
            SelectHovered();
        if (cancel)
            Cancelled = true;
        _crosshairPos = WorldMapForm.MoveCrosshair(_crosshairPos, dx, dy, _width, _height, MapBounds);
        UpdateHoveredNode();
    }

    public Bitmap Render(int width, int height)
    {
        _width = Math.Max(1, width);
        _height = Math.Max(1, height);
        var bmp = new Bitmap(_width, _height);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        WorldMapForm.DrawWorldMap(g, _width, _height, _worldMapImage, _nodes, _hoveredNode, _lockedLevelIcon,
            _showLevelNumbers, false, 0, _crosshairPos);
        WorldMapForm.DrawCrosshair(g, _crosshairPos, false);
        return bmp;
    }

    public void HandleKeyDown(Keys key)
    {
        if (IsReadOnly) return;
        if (key == Keys.F3)
            _showLevelNumbers = !_showLevelNumbers;
        else if (key == Keys.Escape)
            Cancelled = true;
        else if (key == Keys.Enter || key == Keys.Space)
            SelectHovered();
        _keysHeld.Add(key);
    }

    public void HandleKeyUp(Keys key)
    {
        _keysHeld.Remove(key);
    }

    public void HandleMouseMove(int x, int y)
    {
        if (IsReadOnly) return;
        _crosshairPos = WorldMapForm.ClampPointToMap(new Point(x, y), MapBounds);
        UpdateHoveredNode();
    }

    /// <summary>
    /// The click arrives in window pixels of a window of the given size; it is scaled to the
    /// frame, moves the crosshair there and picks the node under it.
    /// </summary>
    public void HandleMouseClick(int x, int y, int windowWidth, int windowHeight)
    {
        if (IsReadOnly) return;
        int fx = windowWidth > 0 ? x * _width / windowWidth : x;
        int fy = windowHeight > 0 ? y * _height / windowHeight : y;
        _crosshairPos = WorldMapForm.ClampPointToMap(new Point(fx, fy), MapBounds);
        UpdateHoveredNode();
        SelectHovered();
    }

    public void HandleTouchTap(int x, int y, int windowWidth, int windowHeight) =>
        HandleMouseClick(x, y, windowWidth, windowHeight);

    /// <summary>
    /// The host's crosshair, mirrored on a client.
    /// </summary>
    public void SetCrosshairPosition(int x, int y)
    {
        _crosshairPos = new Point(x, y);
        UpdateHoveredNode();
    }

    private void UpdateHoveredNode()
    {
        _hoveredNode = WorldMapForm.FindHoveredNode(_nodes, _crosshairPos, MapBounds);
    }

    /// <summary>
    /// Locked nodes can be hovered but not chosen.
    /// </summary>
    private void SelectHovered()
    {
        if (_hoveredNode >= 0 && _nodes[_hoveredNode].IsUnlocked)
        {
            SelectedLevel = _nodes[_hoveredNode].Level;
            LevelSelected = true;
        }
    }

    public void Dispose()
    {
        _worldMapImage?.Dispose();
        _lockedLevelIcon?.Dispose();
        foreach (var node in _nodes)
            node.Avatar?.Dispose();
        _nodes.Clear();
        _loaded = false;
    }
}
