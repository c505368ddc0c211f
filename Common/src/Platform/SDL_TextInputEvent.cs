/*
 * Text input event record whose text field is a native-sized integer used as a pointer.
 */
namespace Common.Platform
{
    public struct SDL_TextInputEvent
    {
        public uint type;
        public uint reserved;
        public ulong timestamp;
        public uint windowID;
        public nint text;
    }
}
