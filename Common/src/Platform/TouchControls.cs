namespace Common.Platform;

/// <summary>
/// Coordinates are normalized 0-1 across the screen, with Y growing downward. Finger state is
/// static and shared by every caller.
/// </summary>
public static class TouchControls
{
    // D-pad center and radius (normalized 0-1 coordinates)
    private const float DPadCenterX = 0.2f;
    private const float DPadCenterY = 0.75f;
    private const float DPadRadius = 0.22f;

    // Action button center and radius
    private const float ActionCenterX = 0.85f;
    private const float ActionCenterY = 0.8f;
    private const float ActionRadius = 0.08f;

    // Pause button center and radius (top-right corner)
    private const float PauseCenterX = 0.93f;
    private const float PauseCenterY = 0.07f;
    private const float PauseRadius = 0.05f;

    public enum TouchButton { None, Up, Down, Left, Right, Action, Pause }

    /// <summary>
    /// Circles are tested in a fixed order (pause, action, d-pad) and the first hit wins. Edges
    /// count as inside because the test uses &lt;=.
    /// </summary>
    public static TouchButton HitTest(float x, float y)
    {
        // Check pause button first
        float pdx = x - PauseCenterX;
        float pdy = y - PauseCenterY;
        if (pdx * pdx + pdy * pdy <= PauseRadius * PauseRadius)
            return TouchButton.Pause;

        // Check action button
        float adx = x - ActionCenterX;
        float ady = y - ActionCenterY;
        if (adx * adx + ady * ady <= ActionRadius * ActionRadius)
            return TouchButton.Action;

        // Check d-pad
        float dx = x - DPadCenterX;
        float dy = y - DPadCenterY;
        if (dx * dx + dy * dy <= DPadRadius * DPadRadius)
        {
            // Direction-based: the dominant axis selects the cardinal direction
            if (Math.Abs(dx) > Math.Abs(dy))
                return dx > 0 ? TouchButton.Right : TouchButton.Left;
            else
                return dy > 0 ? TouchButton.Down : TouchButton.Up;
        }

        return TouchButton.None;
    }

    /// <summary>
    /// Callers treat -1 as "nothing to send". Pause maps to 69 here and in HitTestScancode, so the
    /// two must change together.
    /// </summary>
    public static int ToScancode(TouchButton button) => button switch
    {
        TouchButton.Up => SDL2.SDL_SCANCODE_W,
        TouchButton.Down => SDL2.SDL_SCANCODE_S,
        TouchButton.Left => SDL2.SDL_SCANCODE_A,
        TouchButton.Right => SDL2.SDL_SCANCODE_D,
        TouchButton.Action => SDL2.SDL_SCANCODE_SPACE,
        TouchButton.Pause => 69,
        _ => -1,
    };

    public static TouchButton HitTestScancode(int scancode) => scancode switch
    {
        SDL2.SDL_SCANCODE_W => TouchButton.Up,
        SDL2.SDL_SCANCODE_S => TouchButton.Down,
        SDL2.SDL_SCANCODE_A => TouchButton.Left,
        SDL2.SDL_SCANCODE_D => TouchButton.Right,
        SDL2.SDL_SCANCODE_SPACE => TouchButton.Action,
        69 => TouchButton.Pause,
        _ => TouchButton.None,
    };

    // Track active fingers and their held buttons
    private static readonly Dictionary<int, TouchButton> _activeFingers = new();

    /// Returns the scancode to press, or -1
    public static int HandleFingerDown(float x, float y, int fingerId)
    {
        // Touches outside every button are not recorded, so the matching finger-up for that id
        // returns -1.
        TouchButton button = HitTest(x, y);
        if (button == TouchButton.None)
            return -1;

        // A finger id reused without an up overwrites the held button rather than adding a second
        // one.
        _activeFingers[fingerId] = button;
        return ToScancode(button);
    }

    /// Returns the scancode to release, or -1
    public static int HandleFingerUp(float x, float y, int fingerId)
    {
        // The position is ignored. The release is for whatever the finger holds, which may differ
        // from the button now under it.
        if (_activeFingers.TryGetValue(fingerId, out TouchButton held))
        {
            _activeFingers.Remove(fingerId);
            return ToScancode(held);
        }
        return -1;
    }

    /// Returns (releaseScancode, pressScancode) — one or both may be -1. Handles sliding between buttons.
    public static (int release, int press) HandleFingerMotion(float x, float y, int fingerId)
    {
        TouchButton newButton = HitTest(x, y);
        if (_activeFingers.TryGetValue(fingerId, out TouchButton held))
        {
            // When the finger stays on the same button, nothing is re-sent, so the key is not
            // pressed twice.
            if (held == newButton) return (-1, -1);
            _activeFingers.Remove(fingerId);
            int releaseSc = ToScancode(held);
            if (newButton != TouchButton.None)
            {
                _activeFingers[fingerId] = newButton;
                return (releaseSc, ToScancode(newButton));
            }
            return (releaseSc, -1);
        }

        // Sliding onto a button from empty space starts a press with no release.
        if (newButton != TouchButton.None)
        {
            _activeFingers[fingerId] = newButton;
            return (-1, ToScancode(newButton));
        }
        return (-1, -1);
    }
}
