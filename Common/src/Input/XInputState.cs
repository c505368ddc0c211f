/*
 * Gamepad snapshot tagged with a packet number, visible only inside this assembly.
 */
namespace Common.Input
{
    internal struct XInputState
    {
        public uint PacketNumber;
        public XInputGamepad Gamepad;
    }
}
