using System;
using System.Runtime.InteropServices;

namespace Common.Platform
{
    /// <summary>
    /// The few SDL3 calls only the System.Windows.Forms layer needs: the pointer, the displays and
    /// the window state of the shared menu window.
    /// </summary>
    public static partial class SDL2
    {
        public const uint SDL_WINDOW_MAXIMIZED = 0x00000080u;

        // Modifier bits of SDL_KeyboardEvent.mod; each pair covers the left and right key.
        public const ushort SDL_KMOD_SHIFT = 0x0003;
        public const ushort SDL_KMOD_CTRL = 0x00C0;
        public const ushort SDL_KMOD_ALT = 0x0300;

        public const int SDL_SYSTEM_CURSOR_DEFAULT = 0;
        public const int SDL_SYSTEM_CURSOR_MOVE = 9;
        public const int SDL_SYSTEM_CURSOR_POINTER = 11;

        public struct SDL_Rect
        {
            public int x;
            public int y;
            public int w;
            public int h;
        }

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool SDL_ShowCursor();

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool SDL_HideCursor();

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr SDL_CreateSystemCursor(int id);

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool SDL_SetCursor(IntPtr cursor);

        /// <summary>
        /// Returns an SDL-allocated array of display ids; the caller frees it with SDL_free.
        /// </summary>
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr SDL_GetDisplays(out int count);

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint SDL_GetPrimaryDisplay();

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool SDL_GetDisplayBounds(uint displayID, out SDL_Rect rect);

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool SDL_GetDisplayUsableBounds(uint displayID, out SDL_Rect rect);

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern ulong SDL_GetWindowFlags(IntPtr window);
    }
}
