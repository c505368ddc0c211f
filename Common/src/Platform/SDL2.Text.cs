using System;
using System.Runtime.InteropServices;

namespace Common.Platform
{
    public static partial class SDL2
    {
        /// <summary>
        /// Copies the legacy event's fixed 32-byte, NUL-terminated UTF-8 text into LegacyTextBuffer,
        /// which the converted event's text pointer refers to.
        /// </summary>
        private static unsafe void CopyLegacyText(in SDL2_TextInputEvent legacyText)
        {
            fixed (byte* source = legacyText.text)
            {
                Buffer.MemoryCopy(source, (void*)LegacyTextBuffer, 32, 32);
            }
        }

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SDL_SetClipboardText([MarshalAs(UnmanagedType.LPUTF8Str)] string text);
    }
}
