using Common.Bot;

namespace Common;

public partial class Form1 : Form, IBotEnvironment
{
    private enum ScreenMode
    {
        Game,
        WorldMap,
        Congratulations
    }
}

/// <summary>
/// Unified controller icon for viewport setup — both gamepads and keypads are assigned viewports.
/// </summary>
internal class ViewportSetupIcon
{
    public InputDeviceType Type;
    public int DeviceIndex;          // index within Gamepads or Keypads list
    public float X, Y;               // navigation cursor position (0-1)
    /// <summary>
    /// A viewport value of -1 means the icon has no viewport yet.
    /// </summary>
    public int AssignedViewport = -1; // -1 = not assigned
}
