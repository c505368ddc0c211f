/*
 * Reads gamepad state through the native XInputGetState call and exposes button bit masks and
 * dead-zone tests for the left stick. The native call is made only on Windows, and a
 * DllNotFoundException turns it off for the rest of the process, after which GetState returns
 * false with a zeroed state.
 */
using System.Runtime.InteropServices;

namespace Common.Input
{
    /// <summary>
    /// Fields follow the native gamepad record in order, since the struct is passed to native code
    /// and its sequential layout must match.
    /// </summary>
    internal struct XInputGamepad
    {
        public const ushort DPadUp = 0x0001;
        public const ushort DPadDown = 0x0002;
        public const ushort DPadLeft = 0x0004;
        public const ushort DPadRight = 0x0008;
        public const ushort Start = 0x0010;
        public const ushort Back = 0x0020;
        public const ushort LeftThumb = 0x0040;
        public const ushort RightThumb = 0x0080;
        public const ushort LeftShoulder = 0x0100;
        public const ushort RightShoulder = 0x0200;
        public const ushort A = 0x1000;
        public const ushort B = 0x2000;
        public const ushort X = 0x4000;
        public const ushort Y = 0x8000;

        public ushort Buttons;
        public byte LeftTrigger;
        public byte RightTrigger;
        public short ThumbLX;
        public short ThumbLY;
        public short ThumbRX;
        public short ThumbRY;

        /// <summary>
        /// True when any bit of the given mask is set in Buttons.
        /// </summary>
        public bool IsButtonPressed(ushort button)
        {
            return (Buttons & button) != 0;
        }
    }

    internal static class XInput
    {
        /// <summary>
        /// Axis values run from −32768 to 32767; only values beyond ±8000 count, so 8000 reads as
        /// centred and 8001 as pushed.
        /// </summary>
        private const short DeadZone = 8000;
        private static bool _available;

        static XInput()
        {
            _available = OperatingSystem.IsWindows();
        }

        [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")]
        private static extern uint XInputGetState(uint userIndex, ref XInputState state);

        public static bool GetState(uint userIndex, out XInputState state)
        {
            state = default;
            if (!_available)
                return false;

            try
            {
                // The native call returns 0 on success, and any other code, such as for an
                // unconnected pad, is reported as not connected.
                return XInputGetState(userIndex, ref state) == 0;
            }
            catch (DllNotFoundException)
            {
                // Sticky: once the DLL is missing, later calls return false without trying the
                // native call again.
                _available = false;
                return false;
            }
        }

        public static bool IsThumbUp(short thumbY) => thumbY > DeadZone;
        public static bool IsThumbDown(short thumbY) => thumbY < -DeadZone;
        public static bool IsThumbLeft(short thumbX) => thumbX < -DeadZone;
        public static bool IsThumbRight(short thumbX) => thumbX > DeadZone;
    }
}
