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
            SDL2.SDL_SCANCODE_W => VirtualKey.W,
            SDL2.SDL_SCANCODE_A => VirtualKey.A,
            SDL2.SDL_SCANCODE_S => VirtualKey.S,
            SDL2.SDL_SCANCODE_D => VirtualKey.D,
            SDL2.SDL_SCANCODE_SPACE => VirtualKey.Space,
            SDL2.SDL_SCANCODE_ESCAPE => VirtualKey.Escape,
            SDL2.SDL_SCANCODE_RETURN => VirtualKey.Return,
            SDL2.SDL_SCANCODE_TAB => VirtualKey.Tab,
            SDL2.SDL_SCANCODE_UP => VirtualKey.Up,
            SDL2.SDL_SCANCODE_DOWN => VirtualKey.Down,
            SDL2.SDL_SCANCODE_LEFT => VirtualKey.Left,
            SDL2.SDL_SCANCODE_RIGHT => VirtualKey.Right,
            SDL2.SDL_SCANCODE_I => VirtualKey.I,
            SDL2.SDL_SCANCODE_J => VirtualKey.J,
            SDL2.SDL_SCANCODE_K => VirtualKey.K,
            SDL2.SDL_SCANCODE_L => VirtualKey.L,
            SDL2.SDL_SCANCODE_M => VirtualKey.M,
            SDL2.SDL_SCANCODE_T => VirtualKey.T,
            SDL2.SDL_SCANCODE_F => VirtualKey.F,
            SDL2.SDL_SCANCODE_G => VirtualKey.G,
            SDL2.SDL_SCANCODE_H => VirtualKey.H,
            SDL2.SDL_SCANCODE_KP_0 => VirtualKey.NumPad0,
            SDL2.SDL_SCANCODE_F1 => VirtualKey.F1,
            SDL2.SDL_SCANCODE_F2 => VirtualKey.F2,
            SDL2.SDL_SCANCODE_F3 => VirtualKey.F3,
            SDL2.SDL_SCANCODE_F4 => VirtualKey.F4,
            SDL2.SDL_SCANCODE_F5 => VirtualKey.F5,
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
