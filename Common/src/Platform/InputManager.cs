namespace Common.Platform
{
    /// <summary>
    /// Raw input state fed by the SDL loop: held keys (as VirtualKey, the keys the loop maps),
    /// held controller buttons and stick values per controller, and the keys and buttons that went
    /// down since the last BeginFrame.
    /// </summary>
    public static class InputManager
    {
        private static readonly HashSet<VirtualKey> _keysDown = new();
        private static readonly HashSet<VirtualKey> _keysPressed = new();
        private static readonly HashSet<(int Controller, int Button)> _buttonsDown = new();
        private static readonly HashSet<(int Controller, int Button)> _buttonsPressed = new();
        private static readonly Dictionary<(int Controller, int Axis), short> _axes = new();

        /// <summary>
        /// SDL scancodes of the keys VirtualKey names; any other scancode is ignored.
        /// </summary>
        private static VirtualKey ToVirtualKey(int scancode) => scancode switch
        {
            26 => VirtualKey.W,
            4 => VirtualKey.A,
            22 => VirtualKey.S,
            7 => VirtualKey.D,
            44 => VirtualKey.Space,
            41 => VirtualKey.Escape,
            40 => VirtualKey.Return,
            43 => VirtualKey.Tab,
            82 => VirtualKey.Up,
            81 => VirtualKey.Down,
            80 => VirtualKey.Left,
            79 => VirtualKey.Right,
            12 => VirtualKey.I,
            13 => VirtualKey.J,
            14 => VirtualKey.K,
            15 => VirtualKey.L,
            16 => VirtualKey.M,
            23 => VirtualKey.T,
            9 => VirtualKey.F,
            10 => VirtualKey.G,
            11 => VirtualKey.H,
            98 => VirtualKey.NumPad0,
            58 => VirtualKey.F1,
            59 => VirtualKey.F2,
            60 => VirtualKey.F3,
            61 => VirtualKey.F4,
            62 => VirtualKey.F5,
            _ => VirtualKey.None,
        };

        public static void HandleKey(int scancode, bool isDown)
        {
            VirtualKey key = ToVirtualKey(scancode);
            if (key == VirtualKey.None) return;
            // A repeat of a held key is not a new press.
            if (isDown && _keysDown.Add(key))
                _keysPressed.Add(key);
            else if (!isDown)
                _keysDown.Remove(key);
        }

        public static void HandleControllerButton(int controllerIndex, int button, bool isDown)
        {
            if (isDown && _buttonsDown.Add((controllerIndex, button)))
                _buttonsPressed.Add((controllerIndex, button));
            else if (!isDown)
                _buttonsDown.Remove((controllerIndex, button));
        }

        public static void HandleControllerAxis(int controllerIndex, int axis, short value)
        {
            _axes[(controllerIndex, axis)] = value;
        }

        /// <summary>
        /// Forgets this frame's presses; held state stays until the release arrives.
        /// </summary>
        public static void BeginFrame()
        {
            _keysPressed.Clear();
            _buttonsPressed.Clear();
        }
    }
}
