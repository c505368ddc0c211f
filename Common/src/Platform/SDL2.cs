/*
 * Lets the rest of the program call one set of SDL2-style functions whether the process runs on
 * SDL3 or, on Windows only, on an SDL2 library. The static constructor installs a DllImport
 * resolver that picks the native file for the platform and records in _nativeBackend which backend
 * it loaded. The wrappers then branch on UseLegacyWindowsSdl2 to call either the SDL3 entry point
 * or its SDL2 twin, translating flags, return codes and argument shapes. Legacy events are polled
 * into the 56-byte SDL2 union and copied field by field into the 128-byte SDL3-shaped SDL_Event.
 * On Windows the backend must be known before any wrapper branches, and SDL_Init forces that on
 * its first call.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Common.Platform
{
    public static partial class SDL2
    {
        // On desktop the native library name is "SDL3". On iOS, try the XCFramework-embedded
        // framework first (Frameworks/SDL3.framework/SDL3) before falling back to flat names.
        private const string LibName = "SDL3";
        /// <summary>
        /// Import name for the SDL2 externs. The resolver returns IntPtr.Zero for this name, so
        /// these imports go through the runtime's default probing, for example SDL2.dll next to the
        /// app or on the search path.
        /// </summary>
        private const string WindowsLegacyLibName = "SDL2";
        /// <summary>
        /// Starts at Unknown and changes only when a resolver candidate loads: SDL3 after an SDL3
        /// file loads, WindowsSDL2 after the Windows fallback loads SDL2.dll. Every wrapper reads
        /// it through UseLegacyWindowsSdl2, so a wrong value here sends calls to a library that was
        /// never loaded.
        /// </summary>
        private static NativeBackend _nativeBackend = NativeBackend.Unknown;

        // Set at startup (before any SDL call) to the absolute path of the .app bundle so that
        // per-framework paths resolve correctly.
        public static string IOSBundlePath { get; set; } = null;

        // Keep a persistent pinned buffer for reading fixed-size text input from legacy SDL2.
        private static readonly IntPtr LegacyTextBuffer = Marshal.AllocHGlobal(32);
        
        /// <summary>
        /// Each API that differs between versions gets a private pair: the Native or 3 import binds
        /// LibName with the SDL3 signature, and the Legacy or 2 import binds WindowsLegacyLibName
        /// with the SDL2 signature. The SDL3 results are marshalled as one-byte bools, while the
        /// SDL2 imports return the C int, where 0 means success.
        /// </summary>
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_Init")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SDL_Init_Native(uint flags);

        /// <summary>
        /// SDL2 form. It returns 0 on success and a negative value on failure, and SDL_Init passes
        /// that value straight to its caller.
        /// </summary>
        [DllImport(WindowsLegacyLibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_Init")]
        private static extern int SDL_Init_Legacy(uint flags);

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_Quit")]
        private static extern void SDL_Quit_Native();

        [DllImport(WindowsLegacyLibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_Quit")]
        private static extern void SDL_Quit_Legacy();

        /// <summary>
        /// The SDL3 call takes no window position, so SDL_CreateWindow drops x and y on this path.
        /// </summary>
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_CreateWindow")]
        private static extern IntPtr SDL_CreateWindow3([MarshalAs(UnmanagedType.LPUTF8Str)] string title, int w, int h, uint flags);

        /// <summary>
        /// The SDL2 call takes an explicit position and SDL2 window flags, which
        /// NormalizeLegacyWindowFlags produces from the SDL3-style flags callers pass.
        /// </summary>
        [DllImport(WindowsLegacyLibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_CreateWindow")]
        private static extern IntPtr SDL_CreateWindow2([MarshalAs(UnmanagedType.LPUTF8Str)] string title, int x, int y, int w, int h, uint flags);

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_DestroyWindow")]
        private static extern void SDL_DestroyWindow_Native(IntPtr window);

        [DllImport(WindowsLegacyLibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_DestroyWindow")]
        private static extern void SDL_DestroyWindow_Legacy(IntPtr window);

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_CreateRenderer")]
        private static extern IntPtr SDL_CreateRenderer3(IntPtr window, [MarshalAs(UnmanagedType.LPUTF8Str)] string name);

        /// <summary>
        /// SDL2 chooses the renderer by driver index and flag bits. The SDL3 form above chooses it
        /// by name, and a null name lets SDL pick.
        /// </summary>
        [DllImport(WindowsLegacyLibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_CreateRenderer")]
        private static extern IntPtr SDL_CreateRenderer2(IntPtr window, int index, uint flags);

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_DestroyRenderer")]
        private static extern void SDL_DestroyRenderer_Native(IntPtr renderer);

        [DllImport(WindowsLegacyLibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_DestroyRenderer")]
        private static extern void SDL_DestroyRenderer_Legacy(IntPtr renderer);

        /// <summary>
        /// Externs like this one have no legacy twin, so they bind to whatever handle the resolver
        /// returned for LibName. In WindowsSDL2 mode that handle is the SDL2 library, and the call
        /// goes to its export of the same name.
        /// </summary>
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr SDL_CreateTexture(IntPtr renderer, uint format, int access, int w, int h);

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SDL_DestroyTexture(IntPtr texture);

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool SDL_UpdateTexture(IntPtr texture, IntPtr rect, IntPtr pixels, int pitch);

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool SDL_RenderClear(IntPtr renderer);

        /// <summary>
        /// SDL3 renamed the draw call, and the SDL2 entry point below is SDL_RenderCopy.
        /// SDL_RenderTexture chooses between them and turns SDL2's 0-on-success result into a bool.
        /// </summary>
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_RenderTexture")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SDL_RenderTexture3(IntPtr renderer, IntPtr texture, IntPtr srcrect, IntPtr dstrect);

        [DllImport(WindowsLegacyLibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_RenderCopy")]
        private static extern int SDL_RenderCopy_Legacy(IntPtr renderer, IntPtr texture, IntPtr srcrect, IntPtr dstrect);

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool SDL_RenderPresent(IntPtr renderer);

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_SetRenderLogicalPresentation")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SDL_SetRenderLogicalPresentation_Native(IntPtr renderer, int w, int h, int mode, int scaleMode);

        /// <summary>
        /// SDL2 takes only the logical size. The presentation mode and scale mode that the SDL3
        /// form accepts have no SDL2 counterpart.
        /// </summary>
        [DllImport(WindowsLegacyLibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_RenderSetLogicalSize")]
        private static extern int SDL_RenderSetLogicalSize_Legacy(IntPtr renderer, int w, int h);

        /// <summary>
        /// SDL3 only. The SDL2 path sets vsync through a flag when the renderer is created, so no
        /// legacy twin is declared.
        /// </summary>
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_SetRenderVSync")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SDL_SetRenderVSync_Native(IntPtr renderer, int vsync);

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SDL_GetWindowSize(IntPtr window, out int w, out int h);

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SDL_SetWindowSize(IntPtr window, int w, int h);

        /// <summary>
        /// SDL3 writes its whole event union into the 128-byte SDL_Event declared below.
        /// </summary>
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_PollEvent")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SDL_PollEvent_Native(out SDL_Event e);

        /// <summary>
        /// SDL2's union is smaller and laid out differently, so it is read into SDL2_EventNative
        /// and converted afterwards, never read straight into SDL_Event.
        /// </summary>
        [DllImport(WindowsLegacyLibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_PollEvent")]
        private static extern int SDL_PollEvent_Legacy(out SDL2_EventNative e);

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SDL_Delay(uint ms);

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr SDL_GetError();

        /// <summary>
        /// This file treats the result as an array of count 32-bit instance IDs that must be
        /// released with SDL_free, and it releases the array on every branch that uses it.
        /// </summary>
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr SDL_GetGamepads(out int count);

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr SDL_OpenGamepad(uint instance_id);

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SDL_CloseGamepad(IntPtr gamepad);

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern short SDL_GetGamepadAxis(IntPtr gamepad, int axis);

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool SDL_GetGamepadButton(IntPtr gamepad, int button);

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool SDL_IsGamepad(uint instance_id);

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint SDL_GetGamepadID(IntPtr gamepad);

        /// <summary>
        /// The SDL2 gamepad API addresses devices by joystick index. The wrappers below turn that
        /// index into a position in SDL3's gamepad ID array.
        /// </summary>
        [DllImport(WindowsLegacyLibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_NumJoysticks")]
        private static extern int SDL_NumJoysticks_Legacy();

        [DllImport(WindowsLegacyLibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_IsGameController")]
        private static extern int SDL_IsGameController_Legacy(int joystick_index);

        [DllImport(WindowsLegacyLibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_GameControllerOpen")]
        private static extern IntPtr SDL_GameControllerOpen_Legacy(int joystick_index);

        [DllImport(WindowsLegacyLibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_GameControllerClose")]
        private static extern void SDL_GameControllerClose_Legacy(IntPtr gamecontroller);

        [DllImport(WindowsLegacyLibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_GameControllerGetAxis")]
        private static extern short SDL_GameControllerGetAxis_Legacy(IntPtr gamecontroller, int axis);

        [DllImport(WindowsLegacyLibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_GameControllerGetButton")]
        private static extern byte SDL_GameControllerGetButton_Legacy(IntPtr gamecontroller, int button);

        /// <summary>
        /// SDL2 has separate controller and joystick handles, and this import returns the joystick
        /// handle that SDL_JoystickInstanceID_Legacy needs.
        /// </summary>
        [DllImport(WindowsLegacyLibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_GameControllerGetJoystick")]
        private static extern IntPtr SDL_GameControllerGetJoystick_Legacy(IntPtr gamecontroller);

        [DllImport(WindowsLegacyLibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_JoystickInstanceID")]
        private static extern int SDL_JoystickInstanceID_Legacy(IntPtr joystick);

        /// <summary>
        /// Frees memory that SDL allocated. This file uses it for the array returned by
        /// SDL_GetGamepads.
        /// </summary>
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_free")]
        public static extern void SDL_free(IntPtr mem);

        /// <summary>
        /// SDL3 takes a bool. The SDL2 twin below takes window flag bits, where 0 leaves
        /// fullscreen.
        /// </summary>
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_SetWindowFullscreen")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SDL_SetWindowFullscreen_Native(IntPtr window, bool fullscreen);

        [DllImport(WindowsLegacyLibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_SetWindowFullscreen")]
        private static extern int SDL_SetWindowFullscreen_Legacy(IntPtr window, uint flags);

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool SDL_SetWindowTitle(IntPtr window, [MarshalAs(UnmanagedType.LPUTF8Str)] string title);

        /// <summary>
        /// SDL3 returns a success bool, and the wrapper discards it. The SDL2 twin below returns
        /// nothing.
        /// </summary>
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_SetWindowIcon")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SDL_SetWindowIcon_Native(IntPtr window, IntPtr icon);

        [DllImport(WindowsLegacyLibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_SetWindowIcon")]
        private static extern void SDL_SetWindowIcon_Legacy(IntPtr window, IntPtr icon);

        /// <summary>
        /// With closeio true, SDL closes the stream itself whether or not the load succeeds. SDL2's
        /// freesrc argument works the same way with 1.
        /// </summary>
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_LoadBMP_IO")]
        private static extern IntPtr SDL_LoadBMP_IO_Native(IntPtr src, [MarshalAs(UnmanagedType.I1)] bool closeio);

        [DllImport(WindowsLegacyLibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_LoadBMP_RW")]
        private static extern IntPtr SDL_LoadBMP_RW_Legacy(IntPtr src, int freesrc);

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_DestroySurface")]
        private static extern void SDL_DestroySurface_Native(IntPtr surface);

        [DllImport(WindowsLegacyLibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_FreeSurface")]
        private static extern void SDL_FreeSurface_Legacy(IntPtr surface);

        /// <summary>
        /// SDL3 stream constructor. SDL2 calls the same object an RWops, and both return
        /// IntPtr.Zero when the file cannot be opened.
        /// </summary>
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_IOFromFile")]
        private static extern IntPtr SDL_IOFromFile_Native(
            [MarshalAs(UnmanagedType.LPUTF8Str)] string file,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string mode);

        [DllImport(WindowsLegacyLibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_RWFromFile")]
        private static extern IntPtr SDL_RWFromFile_Legacy(
            [MarshalAs(UnmanagedType.LPUTF8Str)] string file,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string mode);

        /// <summary>
        /// This import has no I1 attribute, so its bool argument is marshalled with the default
        /// bool marshalling. The SDL2 twin below takes the close flag as an int.
        /// </summary>
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_AddGamepadMappingsFromIO")]
        private static extern int SDL_AddGamepadMappingsFromIO_Native(IntPtr src, bool closeio);

        [DllImport(WindowsLegacyLibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_GameControllerAddMappingsFromRW")]
        private static extern int SDL_GameControllerAddMappingsFromRW_Legacy(IntPtr rw, int freerw);

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool SDL_SetHint(
            [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string value);

        /// <summary>
        /// SDL3 turns text input on per window. The SDL2 twin is global and takes no window.
        /// </summary>
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_StartTextInput")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SDL_StartTextInput_Native(IntPtr window);

        [DllImport(WindowsLegacyLibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_StartTextInput")]
        private static extern void SDL_StartTextInput_Legacy();

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_StopTextInput")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SDL_StopTextInput_Native(IntPtr window);

        [DllImport(WindowsLegacyLibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_StopTextInput")]
        private static extern void SDL_StopTextInput_Legacy();

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SDL_SetMainReady();

        /// <summary>
        /// True only on Windows after the resolver fell back to SDL2. On other platforms, and while
        /// the backend is still Unknown, every wrapper takes the SDL3 branch.
        /// </summary>
        private static bool UseLegacyWindowsSdl2
        {
            get { return OperatingSystem.IsWindows() && _nativeBackend == NativeBackend.WindowsSDL2; }
        }

        /// <summary>
        /// Records the backend only when the load succeeds. A failed attempt leaves _nativeBackend
        /// unchanged, so later candidates are still tried.
        /// </summary>
        private static nint TryLoadCandidate(string candidate, NativeBackend backend)
        {
            if (NativeLibrary.TryLoad(candidate, out nint handle))
            {
                _nativeBackend = backend;
                return handle;
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// An explicit static constructor runs before any static member of the class is first used,
        /// including an extern call. The resolver is therefore registered before the first SDL
        /// import in this assembly is resolved.
        /// </summary>
        static SDL2()
        {
            NativeLibrary.SetDllImportResolver(
                typeof(SDL2).Assembly,
                (name, assembly, path) =>
                {
                    // Only LibName, and on iOS also SDL3_mixer, are handled here. Returning
                    // IntPtr.Zero hands any other name, including WindowsLegacyLibName, to the
                    // runtime's default probing.
                    if (name != SDL2.LibName && (name != "SDL3_mixer" || !OperatingSystem.IsIOS()))
                    {
                        return IntPtr.Zero;
                    }
                    
                    // Windows tries SDL3.dll first, by absolute path beside the app and then by
                    // bare name. SDL2.dll is tried only when both SDL3 attempts fail.
                    if (OperatingSystem.IsWindows() && name == LibName)
                    {
                        var sdl3Paths = new[]
                        {
                            Path.Combine(AppContext.BaseDirectory, "SDL3.dll"),
                            "SDL3.dll"
                        };

                        foreach (var candidate in sdl3Paths)
                        {
                            var handle = TryLoadCandidate(candidate, NativeBackend.SDL3);
                            if (handle != IntPtr.Zero)
                            {
                                return handle;
                            }
                        }

                        // The SDL2 handle is returned for the LibName import. From here on,
                        // imports of LibName with no legacy twin call into SDL2, and the wrappers
                        // switch to their Legacy branches.
                        var sdl2Paths = new[]
                        {
                            Path.Combine(AppContext.BaseDirectory, "SDL2.dll"),
                            "SDL2.dll"
                        };

                        foreach (var candidate in sdl2Paths)
                        {
                            var handle = TryLoadCandidate(candidate, NativeBackend.WindowsSDL2);
                            if (handle != IntPtr.Zero)
                            {
                                return handle;
                            }
                        }
                    }

                    // For a base name like SDL3 the order is the bundle framework binary (only
                    // when IOSBundlePath is set), then the framework under
                    // AppContext.BaseDirectory, then an @rpath framework reference, then the bare
                    // name.
                    if (OperatingSystem.IsIOS())
                    {
                        string baseName = name;
                        var candidates = new List<string>();

                        if (IOSBundlePath != null)
                        {
                            candidates.Add(System.IO.Path.Combine(
                                IOSBundlePath, "Frameworks",
                                baseName + ".framework", baseName));
                        }

                        candidates.Add(System.IO.Path.Combine(
                            AppContext.BaseDirectory, "Frameworks",
                            baseName + ".framework", baseName));
                        // Passed as-is to the loader, so the @rpath prefix is resolved by the
                        // platform's dynamic loader, not by this code.
                        candidates.Add("@rpath/" + baseName + ".framework/" + baseName);
                        candidates.Add(baseName);

                        foreach (var candidate in candidates)
                        {
                            if (NativeLibrary.TryLoad(candidate, out nint handle))
                            {
                                // SDL3_mixer also passes through this loop, but only the core
                                // library sets the backend, so loading the mixer first does not
                                // mark SDL3 as loaded.
                                if (name == LibName)
                                {
                                    _nativeBackend = NativeBackend.SDL3;
                                }

                                return handle;
                            }
                        }
                    }

                    // Reached by SDL3_mixer on iOS when no candidate loaded. It returns Zero so
                    // that default probing runs and the Linux attempt below is skipped for it.
                    if (name != LibName)
                    {
                        return IntPtr.Zero;
                    }

                    // Tries the versioned soname libSDL3.so.0 before the unversioned libSDL3.so.
                    if (OperatingSystem.IsLinux())
                    {
                        var candidateNames = new[] { "libSDL3.so.0", "libSDL3.so" };
                        foreach (var candidateName in candidateNames)
                        {
                            var handle = TryLoadCandidate(candidateName, NativeBackend.SDL3);
                            if (handle != IntPtr.Zero)
                                return handle;
                        }
                    }

                    // Falling through here, as on macOS, leaves _nativeBackend at Unknown and lets
                    // default probing find the library. UseLegacyWindowsSdl2 is still false, so
                    // the SDL3 branches are used.
                    return IntPtr.Zero;
                });
        }

        /// <summary>
        /// Returns the SDL2 convention on both backends: 0 for success and negative for failure. An
        /// SDL3 true becomes 0 and false becomes -1.
        /// </summary>
        public static int SDL_Init(uint flags)
        {
            if (OperatingSystem.IsWindows() && _nativeBackend == NativeBackend.Unknown)
            {
                // This overload of NativeLibrary.TryLoad goes through the registered resolver, so
                // the backend is settled before UseLegacyWindowsSdl2 is read. If this step were
                // skipped, the first Windows call would take the SDL3 branch even when only
                // SDL2.dll exists.
                NativeLibrary.TryLoad(LibName, typeof(SDL2).Assembly, null, out _);
            }

            if (!UseLegacyWindowsSdl2)
            {
                return SDL_Init_Native(flags) ? 0 : -1;
            }

            return SDL_Init_Legacy(flags);
        }

        /// <summary>
        /// Must run on the same backend that SDL_Init used. The backend does not change once set,
        /// so the same branch is taken.
        /// </summary>
        public static void SDL_Quit()
        {
            if (UseLegacyWindowsSdl2)
            {
                SDL_Quit_Legacy();
                return;
            }

            SDL_Quit_Native();
        }

        /// <summary>
        /// Only three properties carry over to SDL2: shown, resizable and fullscreen. Any other bit
        /// in flags is dropped. For example, flags 0x21 (resizable and fullscreen) becomes 0x4 |
        /// 0x20 | 0x1001 = 0x1025.
        /// </summary>
        private static uint NormalizeLegacyWindowFlags(uint flags)
        {
            // SDL2 needs the shown bit for a visible window, while the SDL3 SDL_WINDOW_SHOWN
            // constant is 0, so the bit is always added here.
            uint normalized = SDL2_WINDOW_SHOWN;

            if ((flags & SDL_WINDOW_RESIZABLE) != 0)
            {
                normalized |= SDL2_WINDOW_RESIZABLE;
            }

            // Both SDL3 constants are 0x1, so either request maps to SDL2 desktop fullscreen and
            // exclusive fullscreen is never requested on this path.
            if ((flags & SDL_WINDOW_FULLSCREEN) != 0 || (flags & SDL_WINDOW_FULLSCREEN_DESKTOP) != 0)
            {
                normalized |= SDL2_WINDOW_FULLSCREEN_DESKTOP;
            }

            return normalized;
        }

        /// <summary>
        /// x and y reach only the SDL2 call, while flags go to SDL3 unchanged. Both return
        /// IntPtr.Zero on failure.
        /// </summary>
        public static IntPtr SDL_CreateWindow(string title, int x, int y, int w, int h, uint flags)
        {
            if (!UseLegacyWindowsSdl2)
            {
                return SDL_CreateWindow3(title, w, h, flags);
            }

            return SDL_CreateWindow2(title, x, y, w, h, NormalizeLegacyWindowFlags(flags));
        }

        public static void SDL_DestroyWindow(IntPtr window)
        {
            if (UseLegacyWindowsSdl2)
            {
                SDL_DestroyWindow_Legacy(window);
                return;
            }

            SDL_DestroyWindow_Native(window);
        }

        /// <summary>
        /// index and flags are ignored on both backends. SDL2 always gets accelerated plus
        /// present-vsync, and SDL3 gets its default renderer with vsync set to 1 right after
        /// creation.
        /// </summary>
        public static IntPtr SDL_CreateRenderer(IntPtr window, int index, uint flags)
        {
            if (UseLegacyWindowsSdl2)
            {
                return SDL_CreateRenderer2(window, index, SDL2_RENDERER_ACCELERATED | SDL2_RENDERER_PRESENTVSYNC);
            }

            // The vsync call is made only for a non-null renderer. If it fails, its result is
            // discarded and the renderer is still returned.
            var renderer = SDL_CreateRenderer3(window, null);
            if (renderer != IntPtr.Zero)
            {
                // SDL_SetRenderVSync only accepts -1 (adaptive), 0 (disabled), or 1 (enabled).
                SDL_SetRenderVSync(renderer, 1);
            }

            return renderer;
        }

        public static void SDL_DestroyRenderer(IntPtr renderer)
        {
            if (UseLegacyWindowsSdl2)
            {
                SDL_DestroyRenderer_Legacy(renderer);
                return;
            }

            SDL_DestroyRenderer_Native(renderer);
        }

        /// <summary>
        /// SDL_RenderCopy is kept as an SDL2-named alias for this method, so both names draw the
        /// same way.
        /// </summary>
        public static bool SDL_RenderTexture(IntPtr renderer, IntPtr texture, IntPtr srcrect, IntPtr dstrect)
        {
            if (!UseLegacyWindowsSdl2)
            {
                return SDL_RenderTexture3(renderer, texture, srcrect, dstrect);
            }

            return SDL_RenderCopy_Legacy(renderer, texture, srcrect, dstrect) == 0;
        }

        public static bool SDL_RenderCopy(IntPtr renderer, IntPtr texture, IntPtr srcrect, IntPtr dstrect)
        {
            // Legacy alias — treat it the same as SDL_RenderTexture
            return SDL_RenderTexture(renderer, texture, srcrect, dstrect);
        }

        /// <summary>
        /// On SDL2, mode and scaleMode are ignored and only the width and height take effect.
        /// </summary>
        public static bool SDL_SetRenderLogicalPresentation(IntPtr renderer, int w, int h, int mode, int scaleMode)
        {
            if (!UseLegacyWindowsSdl2)
            {
                return SDL_SetRenderLogicalPresentation_Native(renderer, w, h, mode, scaleMode);
            }

            return SDL_RenderSetLogicalSize_Legacy(renderer, w, h) == 0;
        }

        /// <summary>
        /// The SDL3 branch passes 1 for both mode and scaleMode. Callers that need other values use
        /// SDL_SetRenderLogicalPresentation.
        /// </summary>
        public static bool SDL_RenderSetLogicalSize(IntPtr renderer, int w, int h)
        {
            if (!UseLegacyWindowsSdl2)
            {
                return SDL_SetRenderLogicalPresentation_Native(renderer, w, h, 1, 1);
            }

            return SDL_RenderSetLogicalSize_Legacy(renderer, w, h) == 0;
        }

        /// <summary>
        /// Returns true on SDL2 without any native call. vsync there was fixed when
        /// SDL_CreateRenderer set the present-vsync flag, so changing it here has no effect.
        /// </summary>
        public static bool SDL_SetRenderVSync(IntPtr renderer, int vsync)
        {
            if (UseLegacyWindowsSdl2)
            {
                return true;
            }

            return SDL_SetRenderVSync_Native(renderer, vsync);
        }

        /// <summary>
        /// Returns 1 when an event was written and 0 when the queue is empty, the SDL2 int
        /// convention, for both backends.
        /// </summary>
        public static int SDL_PollEvent(out SDL_Event e)
        {
            if (UseLegacyWindowsSdl2)
            {
                SDL2_EventNative legacyEvent;
                var eventResult = SDL_PollEvent_Legacy(out legacyEvent);
                // An empty poll yields a default event, so e.type reads 0 and no stale legacy data
                // reaches the caller.
                e = eventResult == 0 ? default : ConvertLegacyEvent(legacyEvent);
                return eventResult != 0 ? 1 : 0;
            }

            return SDL_PollEvent_Native(out e) ? 1 : 0;
        }

        /// <summary>
        /// A null error pointer is turned into an empty string, so callers never get null.
        /// </summary>
        public static string GetError()
        {
            return Marshal.PtrToStringUTF8(SDL_GetError()) ?? "";
        }

        /// <summary>
        /// The type value is copied unchanged, so the case labels compare SDL2 type values against
        /// the same constants used for SDL3. Any unlisted type, such as SDL_QUIT or a finger event,
        /// carries only its type field. Each 32-bit SDL2 timestamp is widened into the 64-bit SDL3
        /// field.
        /// </summary>
        private static SDL_Event ConvertLegacyEvent(in SDL2_EventNative legacyEvent)
        {
            SDL_Event e = default;
            e.type = legacyEvent.type;

            switch (legacyEvent.type)
            {
                case SDL_KEYDOWN:
                case SDL_KEYUP:
                    // Flattens SDL2's nested keysym into SDL_KeyboardEvent's scancode, key and mod
                    // fields. which is left at 0.
                    e.key = new SDL_KeyboardEvent
                    {
                        type = legacyEvent.key.type,
                        timestamp = legacyEvent.key.timestamp,
                        windowID = legacyEvent.key.windowID,
                        scancode = legacyEvent.key.keysym.scancode,
                        key = legacyEvent.key.keysym.sym,
                        mod = legacyEvent.key.keysym.mod,
                        state = legacyEvent.key.state,
                        repeat = legacyEvent.key.repeat
                    };
                    break;

                // text receives a pointer to the one shared LegacyTextBuffer, not to a copy per
                // event. A caller that keeps the pointer past the next converted text event reads
                // whatever the buffer holds by then.
                case SDL_TEXTINPUT:
                    CopyLegacyText(in legacyEvent.text);
                    e.text = new SDL_TextInputEvent
                    {
                        type = legacyEvent.text.type,
                        timestamp = legacyEvent.text.timestamp,
                        windowID = legacyEvent.text.windowID,
                        text = LegacyTextBuffer
                    };
                    break;

                case SDL_MOUSEBUTTONDOWN:
                case SDL_MOUSEBUTTONUP:
                    // SDL2's integer coordinates become SDL3's floats, for example x = 120 becomes
                    // 120.0f.
                    e.button = new SDL_MouseButtonEvent
                    {
                        type = legacyEvent.button.type,
                        timestamp = legacyEvent.button.timestamp,
                        windowID = legacyEvent.button.windowID,
                        which = legacyEvent.button.which,
                        button = legacyEvent.button.button,
                        state = legacyEvent.button.state,
                        clicks = legacyEvent.button.clicks,
                        x = legacyEvent.button.x,
                        y = legacyEvent.button.y
                    };
                    break;

                case SDL_MOUSEMOTION:
                    // Position and relative motion are converted from int to float in the same way
                    // as button coordinates.
                    e.motion = new SDL_MouseMotionEvent
                    {
                        type = legacyEvent.motion.type,
                        timestamp = legacyEvent.motion.timestamp,
                        windowID = legacyEvent.motion.windowID,
                        which = legacyEvent.motion.which,
                        state = legacyEvent.motion.state,
                        x = legacyEvent.motion.x,
                        y = legacyEvent.motion.y,
                        xrel = legacyEvent.motion.xrel,
                        yrel = legacyEvent.motion.yrel
                    };
                    break;

                case SDL_MOUSEWHEEL:
                    // Wheel amounts become floats. mouse_x and mouse_y have no SDL2 source here
                    // and stay 0.
                    e.wheel = new SDL_MouseWheelEvent
                    {
                        type = legacyEvent.wheel.type,
                        timestamp = legacyEvent.wheel.timestamp,
                        windowID = legacyEvent.wheel.windowID,
                        which = legacyEvent.wheel.which,
                        x = legacyEvent.wheel.x,
                        y = legacyEvent.wheel.y,
                        direction = legacyEvent.wheel.direction
                    };
                    break;

                case SDL_CONTROLLERBUTTONDOWN:
                case SDL_CONTROLLERBUTTONUP:
                    // Controller events in both SDL versions have no windowID field, so only type,
                    // timestamp, device, button and state are carried over.
                    e.cbutton = new SDL_ControllerButtonEvent
                    {
                        type = legacyEvent.cbutton.type,
                        timestamp = legacyEvent.cbutton.timestamp,
                        which = legacyEvent.cbutton.which,
                        button = legacyEvent.cbutton.button,
                        state = legacyEvent.cbutton.state
                    };
                    break;

                case SDL_CONTROLLERAXISMOTION:
                    e.caxis = new SDL_ControllerAxisEvent
                    {
                        type = legacyEvent.caxis.type,
                        timestamp = legacyEvent.caxis.timestamp,
                        which = legacyEvent.caxis.which,
                        axis = legacyEvent.caxis.axis,
                        value = legacyEvent.caxis.value
                    };
                    break;

                case SDL_CONTROLLERDEVICEADDED:
                case SDL_CONTROLLERDEVICEREMOVED:
                    // The signed SDL2 device value is reinterpreted as unsigned, so -1 becomes
                    // 4294967295. A nonnegative value keeps its number.
                    e.cdevice = new SDL_ControllerDeviceEvent
                    {
                        type = legacyEvent.cdevice.type,
                        timestamp = legacyEvent.cdevice.timestamp,
                        which = unchecked((uint)legacyEvent.cdevice.which)
                    };
                    break;
            }

            return e;
        }

        /// <summary>
        /// On SDL3 the value is the number of gamepads, not all joysticks, so indexes passed to the
        /// functions below are positions in the gamepad list.
        /// </summary>
        public static int SDL_NumJoysticks()
        {
            if (UseLegacyWindowsSdl2)
            {
                return SDL_NumJoysticks_Legacy();
            }

            // The array is needed only for its count, so it is freed at once. A null array is not
            // passed to SDL_free.
            var gamepads = SDL_GetGamepads(out int count);
            if (gamepads != IntPtr.Zero)
            {
                SDL_free(gamepads);
            }
            return count;
        }

        /// <summary>
        /// Returns 1 or 0 in SDL2 style. A null array or an out-of-range index returns 0, and the
        /// array is freed on every path that received one.
        /// </summary>
        public static int SDL_IsGameController(int joystick_index)
        {
            if (UseLegacyWindowsSdl2)
            {
                return SDL_IsGameController_Legacy(joystick_index);
            }

            var gamepads = SDL_GetGamepads(out int count);
            if (gamepads == IntPtr.Zero)
            {
                return 0;
            }

            if (joystick_index < 0 || joystick_index >= count)
            {
                SDL_free(gamepads);
                return 0;
            }

            // Instance IDs are 32-bit, so entry i starts at byte i * 4. For example, index 2 reads
            // the ID at offset 8.
            int instanceId = Marshal.ReadInt32(gamepads, joystick_index * 4);
            SDL_free(gamepads);
            return SDL_IsGamepad((uint)instanceId) ? 1 : 0;
        }

        /// <summary>
        /// Returns IntPtr.Zero when the list cannot be read or the index is outside 0 to count - 1.
        /// Otherwise it opens the gamepad whose instance ID sits at that index.
        /// </summary>
        public static IntPtr SDL_GameControllerOpen(int joystick_index)
        {
            if (UseLegacyWindowsSdl2)
            {
                return SDL_GameControllerOpen_Legacy(joystick_index);
            }

            var gamepads = SDL_GetGamepads(out int count);
            if (gamepads == IntPtr.Zero)
            {
                return IntPtr.Zero;
            }

            if (joystick_index < 0 || joystick_index >= count)
            {
                SDL_free(gamepads);
                return IntPtr.Zero;
            }

            int instanceId = Marshal.ReadInt32(gamepads, joystick_index * 4);
            // The ID has already been copied out, so the array is freed before the open call.
            SDL_free(gamepads);
            return SDL_OpenGamepad((uint)instanceId);
        }

        public static void SDL_GameControllerClose(IntPtr gamecontroller)
        {
            if (UseLegacyWindowsSdl2)
            {
                SDL_GameControllerClose_Legacy(gamecontroller);
                return;
            }

            SDL_CloseGamepad(gamecontroller);
        }

        /// <summary>
        /// Both backends return the raw signed 16-bit axis value, so no scaling is applied here.
        /// </summary>
        public static short SDL_GameControllerGetAxis(IntPtr gamecontroller, int axis)
        {
            if (!UseLegacyWindowsSdl2)
            {
                return SDL_GetGamepadAxis(gamecontroller, axis);
            }

            return SDL_GameControllerGetAxis_Legacy(gamecontroller, axis);
        }

        /// <summary>
        /// The SDL3 bool is returned as 1 or 0 so callers get SDL2's byte result.
        /// </summary>
        public static byte SDL_GameControllerGetButton(IntPtr gamecontroller, int button)
        {
            if (!UseLegacyWindowsSdl2)
            {
                return SDL_GetGamepadButton(gamecontroller, button) ? (byte)1 : (byte)0;
            }

            return SDL_GameControllerGetButton_Legacy(gamecontroller, button);
        }

        /// <summary>
        /// On SDL3 the same handle comes back, so SDL_JoystickInstanceID then receives a gamepad
        /// handle. That is why its SDL3 branch calls SDL_GetGamepadID and not a joystick function.
        /// </summary>
        public static IntPtr SDL_GameControllerGetJoystick(IntPtr gamecontroller)
        {
            if (!UseLegacyWindowsSdl2)
            {
                // With SDL_GetGamepads the returned handle is already what we close.
                return gamecontroller;
            }

            return SDL_GameControllerGetJoystick_Legacy(gamecontroller);
        }

        /// <summary>
        /// The unsigned SDL3 ID is cast to int, so an ID above int.MaxValue comes back negative.
        /// </summary>
        public static int SDL_JoystickInstanceID(IntPtr joystick)
        {
            if (!UseLegacyWindowsSdl2)
            {
                return (int)SDL_GetGamepadID(joystick);
            }

            return SDL_JoystickInstanceID_Legacy(joystick);
        }

        // ---- Fullscreen ----
        public static bool SDL_SetWindowFullscreen(IntPtr window, bool fullscreen)
        {
            if (!UseLegacyWindowsSdl2)
            {
                return SDL_SetWindowFullscreen_Native(window, fullscreen);
            }

            // true maps to SDL2 desktop fullscreen (0x1001) and false to 0, windowed. SDL2's 0
            // result becomes true.
            return SDL_SetWindowFullscreen_Legacy(window, fullscreen ? SDL2_WINDOW_FULLSCREEN_DESKTOP : 0) == 0;
        }

        /// <summary>
        /// Any nonzero flags mean fullscreen and 0 means windowed. Which fullscreen bit is set does
        /// not matter, since the SDL2 branch always uses desktop fullscreen.
        /// </summary>
        public static bool SDL_SetWindowFullscreen(IntPtr window, uint flags)
        {
            if (!UseLegacyWindowsSdl2)
            {
                return SDL_SetWindowFullscreen_Native(window, flags != 0);
            }

            return SDL_SetWindowFullscreen_Legacy(window, flags != 0 ? SDL2_WINDOW_FULLSCREEN_DESKTOP : 0) == 0;
        }

        public static void SDL_SetWindowIcon(IntPtr window, IntPtr icon)
        {
            if (UseLegacyWindowsSdl2)
            {
                SDL_SetWindowIcon_Legacy(window, icon);
                return;
            }

            SDL_SetWindowIcon_Native(window, icon);
        }

        /// <summary>
        /// Opens the file through the backend-matched stream function and then passes ownership of
        /// the stream to the loader with close-on-finish set. The caller therefore never closes the
        /// stream, and IntPtr.Zero means either the open or the load failed.
        /// </summary>
        public static IntPtr SDL_LoadBMP(string file)
        {
            IntPtr stream = SDL_IOFromFile(file, "rb");
            if (stream == IntPtr.Zero)
            {
                return IntPtr.Zero;
            }

            if (!UseLegacyWindowsSdl2)
            {
                return SDL_LoadBMP_IO_Native(stream, true);
            }

            return SDL_LoadBMP_RW_Legacy(stream, 1);
        }

        /// <summary>
        /// A null surface returns early, before either native free function is called.
        /// </summary>
        public static void SDL_FreeSurface(IntPtr surface)
        {
            if (surface == IntPtr.Zero)
            {
                return;
            }

            if (UseLegacyWindowsSdl2)
            {
                SDL_FreeSurface_Legacy(surface);
                return;
            }

            SDL_DestroySurface_Native(surface);
        }

        /// <summary>
        /// The MarshalAs attributes on this managed method do not change anything. Marshalling is
        /// controlled by the attributes on the two extern declarations it calls.
        /// </summary>
        public static IntPtr SDL_IOFromFile(
            [MarshalAs(UnmanagedType.LPUTF8Str)] string file,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string mode)
        {
            if (!UseLegacyWindowsSdl2)
            {
                return SDL_IOFromFile_Native(file, mode);
            }

            return SDL_RWFromFile_Legacy(file, mode);
        }

        /// <summary>
        /// SDL2-named alias that goes through the same backend choice as SDL_IOFromFile.
        /// </summary>
        public static IntPtr SDL_RWFromFile(string file, string mode)
        {
            return SDL_IOFromFile(file, mode);
        }

        /// <summary>
        /// Returns SDL's result unchanged: on success the mapping count, on failure a negative
        /// value. The bool close flag becomes 1 or 0 for SDL2.
        /// </summary>
        public static int SDL_AddGamepadMappingsFromIO(IntPtr src, bool closeio)
        {
            if (!UseLegacyWindowsSdl2)
            {
                return SDL_AddGamepadMappingsFromIO_Native(src, closeio);
            }

            return SDL_GameControllerAddMappingsFromRW_Legacy(src, closeio ? 1 : 0);
        }

        /// <summary>
        /// The SDL2-style int flag is mapped for SDL3 by treating any nonzero value as
        /// close-after-read.
        /// </summary>
        public static int SDL_GameControllerAddMappingsFromRW(IntPtr rw, int freerw)
        {
            if (!UseLegacyWindowsSdl2)
            {
                return SDL_AddGamepadMappingsFromIO_Native(rw, freerw != 0);
            }

            return SDL_GameControllerAddMappingsFromRW_Legacy(rw, freerw);
        }

        /// <summary>
        /// Returns -1 when the file cannot be opened. Otherwise the stream is handed over with
        /// close set, so it is released by SDL either way.
        /// </summary>
        public static int GameControllerAddMappingsFromFile(string file)
        {
            IntPtr stream = SDL_IOFromFile(file, "rb");
            if (stream == IntPtr.Zero)
            {
                return -1;
            }

            return SDL_AddGamepadMappingsFromIO(stream, true);
        }

        /// <summary>
        /// The SDL2 branch ignores window and always reports success. On SDL3 the result of the
        /// per-window call is returned.
        /// </summary>
        public static bool SDL_StartTextInput(IntPtr window)
        {
            if (UseLegacyWindowsSdl2)
            {
                SDL_StartTextInput_Legacy();
                return true;
            }

            return SDL_StartTextInput_Native(window);
        }

        public static bool SDL_StopTextInput(IntPtr window)
        {
            if (UseLegacyWindowsSdl2)
            {
                SDL_StopTextInput_Legacy();
                return true;
            }

            return SDL_StopTextInput_Native(window);
        }

        // Convenience overloads used by callers that don't hold a window handle.
        public static void SDL_StartTextInput() => SDL_StartTextInput(IntPtr.Zero);
        /// <summary>
        /// These overloads pass IntPtr.Zero as the window and discard the result. That matters on
        /// SDL3 only, since SDL2 ignores the window.
        /// </summary>
        public static void SDL_StopTextInput() => SDL_StopTextInput(IntPtr.Zero);

        /// <summary>
        /// enabled is ignored on every backend.
        /// </summary>
        public static void SDL_iPhoneSetEventPump(int enabled)
        {
            // No-op: SDL3 manages its iOS event loop internally.
        }

        /// <summary>
        /// Backends the resolver can detect. WindowsSDL2 is set only by the Windows fallback path.
        /// </summary>
        private enum NativeBackend
        {
            Unknown = 0,
            SDL3 = 1,
            WindowsSDL2 = 2,
        }

        /// <summary>
        /// SDL2 layout with a 32-bit timestamp and no reserved field. The value sits at offset 16,
        /// where the SDL3 struct has it at offset 24.
        /// </summary>
        private struct SDL2_ControllerAxisEvent
        {
            public uint type;
            public uint timestamp;
            public uint which;
            public byte axis;
            public byte padding1;
            public byte padding2;
            public byte padding3;
            public short value;
            public ushort padding4;
        }

        private struct SDL2_ControllerButtonEvent
        {
            public uint type;
            public uint timestamp;
            public uint which;
            public byte button;
            public byte state;
            public byte padding1;
            public byte padding2;
        }

        /// <summary>
        /// SDL2 stores the device as a signed int. ConvertLegacyEvent casts it to the unsigned
        /// which of the SDL3-shaped event.
        /// </summary>
        private struct SDL2_ControllerDeviceEvent
        {
            public uint type;
            public uint timestamp;
            public int which;
        }

        /// <summary>
        /// All legacy event views share offset 0. The explicit size matches the native SDL2 event
        /// union.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 56)]
        private struct SDL2_EventNative
        {
            /// <summary>
            /// type overlaps the first four bytes of every view, so reading it tells the converter
            /// which view holds valid data.
            /// </summary>
            [FieldOffset(0)] public uint type;
            [FieldOffset(0)] public SDL2_KeyboardEvent key;
            [FieldOffset(0)] public SDL2_ControllerButtonEvent cbutton;
            [FieldOffset(0)] public SDL2_ControllerAxisEvent caxis;
            [FieldOffset(0)] public SDL2_ControllerDeviceEvent cdevice;
            [FieldOffset(0)] public SDL2_TextInputEvent text;
            [FieldOffset(0)] public SDL2_MouseButtonEvent button;
            [FieldOffset(0)] public SDL2_MouseMotionEvent motion;
            [FieldOffset(0)] public SDL2_MouseWheelEvent wheel;
        }

        /// <summary>
        /// SDL3 layout: the reserved field and the 64-bit timestamp put windowID at offset 16. Key
        /// data is flattened where SDL2 nests it in a keysym.
        /// </summary>
        public struct SDL_KeyboardEvent
        {
            public uint type;
            public uint reserved;
            public ulong timestamp;
            public uint windowID;
            public uint which; // unused but required for SDL_KeyboardEvent
            public int scancode;
            public int key;
            public ushort mod;
            public ushort unused;
            public byte state;
            public byte repeat;
            public byte padding1;
            public byte padding2;

            /// <summary>
            /// Rebuilds an SDL2-style keysym from the flat fields for code that reads key.keysym.
            /// unused is left at 0.
            /// </summary>
            public SDL_Keysym keysym => new SDL_Keysym
            {
                scancode = scancode,
                sym = key,
                mod = mod
            };
        }

        /// <summary>
        /// SDL2 layout: state and repeat come before the nested keysym at offset 16.
        /// </summary>
        private struct SDL2_KeyboardEvent
        {
            public uint type;
            public uint timestamp;
            public uint windowID;
            public byte state;
            public byte repeat;
            public byte padding2;
            public byte padding3;
            public SDL2_Keysym keysym;
        }

        /// <summary>
        /// SDL3 layout, 32 bytes with axis at offset 20 and value at offset 24.
        /// </summary>
        public struct SDL_ControllerAxisEvent
        {
            public uint type;
            public uint reserved;  // SDL3 inserts a 4-byte reserved field after type
            public ulong timestamp;
            public uint which;
            public byte axis;
            public byte padding1;
            public byte padding2;
            public byte padding3;
            public short value;
            public ushort padding4;
        }

        public struct SDL_ControllerButtonEvent
        {
            public uint type;
            public uint reserved;  // SDL3 inserts a 4-byte reserved field after type
            public ulong timestamp;
            public uint which;
            public byte button;
            public byte state;
            public byte padding1;
            public byte padding2;
        }

        /// <summary>
        /// Only which is carried over from SDL2 device events.
        /// </summary>
        public struct SDL_ControllerDeviceEvent
        {
            public uint type;
            public uint reserved;  // SDL3 inserts a 4-byte reserved field after type
            public ulong timestamp;
            public uint which;
        }

        /// <summary>
        /// With default sequential layout, two padding bytes follow mod so that unused starts at
        /// offset 12, giving 16 bytes. The SDL2 keyboard struct above needs that size.
        /// </summary>
        private struct SDL2_Keysym
        {
            public int scancode;
            public int sym;
            public ushort mod;
            public uint unused;
        }

        // SDL_PollEvent expects ONE combined event struct that works for all event types.
        // In SDL2 this union had SDL_Event (56+ bytes). In SDL3 events are 128 bytes.
        // We declare all possible event layouts as explicit fields at offset 0 to match
        // the C union size, so P/Invoke marshalling works correctly.
        [StructLayout(LayoutKind.Explicit, Size = 128)]
        public struct SDL_Event
        {
            /// <summary>
            /// Every view starts at offset 0 and the struct is 128 bytes. The SDL3 PollEvent can
            /// write a whole event, and the legacy converter fills only the view that matches type.
            /// </summary>
            [FieldOffset(0)] public uint type;
            [FieldOffset(0)] public SDL_KeyboardEvent key;
            [FieldOffset(0)] public SDL_ControllerButtonEvent cbutton;
            [FieldOffset(0)] public SDL_ControllerAxisEvent caxis;
            [FieldOffset(0)] public SDL_ControllerDeviceEvent cdevice;
            [FieldOffset(0)] public SDL_TextInputEvent text;
            [FieldOffset(0)] public SDL_MouseButtonEvent button;
            [FieldOffset(0)] public SDL_MouseMotionEvent motion;
            [FieldOffset(0)] public SDL_MouseWheelEvent wheel;
            /// <summary>
            /// Only the SDL3 branch fills this view. ConvertLegacyEvent has no finger case.
            /// </summary>
            [FieldOffset(0)] public SDL_TouchFingerEvent tfinger;
        }

        /// <summary>
        /// SDL3 layout with float coordinates at offsets 28 and 32.
        /// </summary>
        public struct SDL_MouseButtonEvent
        {
            public uint type;
            public uint reserved;
            public ulong timestamp;
            public uint windowID;
            public uint which;
            public byte button;
            public byte state;
            public byte clicks;
            public byte padding1;
            public float x;
            public float y;
        }

        public struct SDL_MouseMotionEvent
        {
            public uint type;
            public uint reserved;
            public ulong timestamp;
            public uint windowID;
            public uint which;
            public uint state;
            public float x;
            public float y;
            public float xrel;
            public float yrel;
        }

        public struct SDL_MouseWheelEvent
        {
            public uint type;
            public uint reserved;
            public ulong timestamp;
            public uint windowID;
            public uint which;
            public float x;
            public float y;
            public int mouse_x;
            public int mouse_y;
            public uint direction;
        }

        /// <summary>
        /// SDL2 layout with integer coordinates at offsets 20 and 24. The converter widens them to
        /// float.
        /// </summary>
        private struct SDL2_MouseButtonEvent
        {
            public uint type;
            public uint timestamp;
            public uint windowID;
            public uint which;
            public byte button;
            public byte state;
            public byte clicks;
            public byte padding1;
            public int x;
            public int y;
        }

        private struct SDL2_MouseMotionEvent
        {
            public uint type;
            public uint timestamp;
            public uint windowID;
            public uint which;
            public uint state;
            public int x;
            public int y;
            public int xrel;
            public int yrel;
        }

        /// <summary>
        /// SDL2 wheel layout. It has no mouse position fields, so those SDL3 fields stay 0 after
        /// conversion.
        /// </summary>
        private struct SDL2_MouseWheelEvent
        {
            public uint type;
            public uint timestamp;
            public uint windowID;
            public uint which;
            public int x;
            public int y;
            public uint direction;
        }

        /// <summary>
        /// SDL3 touch layout. x, y, dx and dy are floats, and this file neither scales nor converts
        /// them.
        /// </summary>
        public struct SDL_TouchFingerEvent
        {
            public uint type;
            public uint reserved;
            public ulong timestamp;
            public ulong touchId;
            public ulong fingerId;
            public float x;
            public float y;
            public float dx;
            public float dy;
            public float pressure;
            public uint windowID;
        }

        /// <summary>
        /// Public counterpart of SDL2_Keysym with the same field order, returned by
        /// SDL_KeyboardEvent.keysym.
        /// </summary>
        public struct SDL_Keysym
        {
            public int scancode;
            public int sym;
            public ushort mod;
            public uint unused;
        }

        /// <summary>
        /// SDL2 keeps the text inline in the event instead of behind a pointer. That is why
        /// ConvertLegacyEvent routes it through LegacyTextBuffer.
        /// </summary>
        private struct SDL2_TextInputEvent
        {
            public uint type;
            public uint timestamp;
            public uint windowID;
            /// <summary>
            /// Fixed 32-byte inline buffer, the same size as LegacyTextBuffer. Declaring it
            /// requires unsafe code.
            /// </summary>
            public unsafe fixed byte text[32];
        }

        // ---- SDL init / window / renderer ----
        public const uint SDL_INIT_VIDEO    = 0x00000020u;
        public const uint SDL_INIT_AUDIO    = 0x00000010u;
        public const uint SDL_INIT_GAMEPAD  = 0x00002000u;
        /// <summary>
        /// SDL2-named alias with the same bit as SDL_INIT_GAMEPAD.
        /// </summary>
        public const uint SDL_INIT_GAMECONTROLLER = SDL_INIT_GAMEPAD;
        public const uint SDL_INIT_JOYSTICK = 0x00000200u;

        // SDL2 uses WINDOWSHOWN=0x00000004, SDL3 uses SHOWN=0x00000000 (no-op).
        public const uint SDL_WINDOW_SHOWN              = 0x00000000u;
        /// <summary>
        /// Both fullscreen constants have the value 1, so the wrappers cannot tell desktop from
        /// exclusive fullscreen.
        /// </summary>
        public const uint SDL_WINDOW_FULLSCREEN_DESKTOP = 0x00000001u;
        public const uint SDL_WINDOW_FULLSCREEN         = 0x00000001u;

        // SDL2: 0x00000020, SDL3: 0x00000020 — same bit.
        public const uint SDL_WINDOW_RESIZABLE          = 0x00000020u;

        /// <summary>
        /// Both renderer flags are 0, so ORing them into a flags argument changes nothing. Neither
        /// renderer path uses the caller's flags.
        /// </summary>
        public const uint SDL_RENDERER_ACCELERATED  = 0x00000000u;
        public const uint SDL_RENDERER_PRESENTVSYNC = 0x00000000u;

        // SDL_WINDOWPOS sentinel values (same in SDL2 and SDL3 headers).
        public const int SDL_WINDOWPOS_CENTERED = unchecked((int)0x2FFF0000u);
        public const int SDL_WINDOWPOS_UNDEFINED = unchecked((int)0x1FFF0000u);

        // ---- Pixel formats ----
        public const uint SDL_PIXELFORMAT_ARGB8888 = 372645892u; // 0x16362004
        public const uint SDL_PIXELFORMAT_BGRA8888 = 377888772u; // 0x16862004

        public const string SDL_HINT_JOYSTICK_ALLOW_BACKGROUND_EVENTS = "SDL_JOYSTICK_ALLOW_BACKGROUND_EVENTS";

        // ---- Pixel access ----
        public const int SDL_TEXTUREACCESS_STREAMING = 1;

        // ---- Event types ----
        public const uint SDL_QUIT              = 0x100;
        public const uint SDL_KEYDOWN           = 0x300;
        public const uint SDL_KEYUP             = 0x301;
        public const uint SDL_TEXTINPUT         = 0x303;
        public const uint SDL_MOUSEMOTION       = 0x400;
        public const uint SDL_MOUSEBUTTONDOWN   = 0x401;
        public const uint SDL_MOUSEBUTTONUP     = 0x402;
        public const uint SDL_MOUSEWHEEL        = 0x403;
        public const uint SDL_GAMEPADAXISMOTION     = 0x650;
        public const uint SDL_GAMEPADBUTTONDOWN     = 0x651;
        public const uint SDL_GAMEPADBUTTONUP       = 0x652;
        public const uint SDL_GAMEPADADDED          = 0x653;
        public const uint SDL_GAMEPADREMOVED        = 0x654;
        /// <summary>
        /// The CONTROLLER names repeat the GAMEPAD values, so ConvertLegacyEvent's CONTROLLER case
        /// labels also match events tested against the GAMEPAD names.
        /// </summary>
        public const uint SDL_CONTROLLERAXISMOTION  = 0x650;
        public const uint SDL_CONTROLLERBUTTONDOWN  = 0x651;
        public const uint SDL_CONTROLLERBUTTONUP    = 0x652;
        public const uint SDL_CONTROLLERDEVICEADDED = 0x653;
        public const uint SDL_CONTROLLERDEVICEREMOVED = 0x654;
        public const uint SDL_FINGERDOWN        = 0x700;
        public const uint SDL_FINGERUP          = 0x701;
        public const uint SDL_FINGERMOTION      = 0x702;

        // ---- Scancodes (SDL3 layout) ----
        public const int SDL_SCANCODE_W     = 26;
        public const int SDL_SCANCODE_A     = 4;
        public const int SDL_SCANCODE_S     = 22;
        public const int SDL_SCANCODE_D     = 7;
        public const int SDL_SCANCODE_E     = 8;
        public const int SDL_SCANCODE_SPACE = 44;
        public const int SDL_SCANCODE_ESCAPE = 41;
        public const int SDL_SCANCODE_RETURN = 40;
        public const int SDL_SCANCODE_UP    = 82;
        public const int SDL_SCANCODE_DOWN  = 81;
        public const int SDL_SCANCODE_LEFT  = 80;
        public const int SDL_SCANCODE_RIGHT = 79;
        public const int SDL_SCANCODE_BACKSPACE = 42;
        public const int SDL_SCANCODE_TAB = 43;
        public const int SDL_SCANCODE_F1 = 58;
        public const int SDL_SCANCODE_F2 = 59;
        public const int SDL_SCANCODE_F3 = 60;
        public const int SDL_SCANCODE_F4 = 61;
        public const int SDL_SCANCODE_F5 = 62;
        public const int SDL_SCANCODE_F6 = 63;
        public const int SDL_SCANCODE_F7 = 64;
        public const int SDL_SCANCODE_I = 12;
        public const int SDL_SCANCODE_J = 13;
        public const int SDL_SCANCODE_K = 14;
        public const int SDL_SCANCODE_L = 15;
        public const int SDL_SCANCODE_M = 16;
        public const int SDL_SCANCODE_T = 23;
        public const int SDL_SCANCODE_F = 9;
        public const int SDL_SCANCODE_G = 10;
        public const int SDL_SCANCODE_H = 11;
        public const int SDL_SCANCODE_KP_0 = 98;

        // ---- Gamepad buttons / axes ----
        public const int SDL_GAMEPAD_BUTTON_SOUTH      = 0;
        public const int SDL_GAMEPAD_BUTTON_EAST       = 1;
        public const int SDL_GAMEPAD_BUTTON_WEST       = 2;
        public const int SDL_GAMEPAD_BUTTON_NORTH      = 3;
        public const int SDL_GAMEPAD_BUTTON_DPAD_UP    = 11;
        public const int SDL_GAMEPAD_BUTTON_DPAD_DOWN  = 12;
        public const int SDL_GAMEPAD_BUTTON_DPAD_LEFT  = 13;
        public const int SDL_GAMEPAD_BUTTON_DPAD_RIGHT = 14;
        public const int SDL_GAMEPAD_BUTTON_START      = 6;
        public const int SDL_GAMEPAD_BUTTON_BACK        = 4;
        /// <summary>
        /// SDL2-named aliases with the same values as the GAMEPAD button constants above.
        /// </summary>
        public const int SDL_CONTROLLER_BUTTON_A        = 0;
        public const int SDL_CONTROLLER_BUTTON_B        = 1;
        public const int SDL_CONTROLLER_BUTTON_X        = 2;
        public const int SDL_CONTROLLER_BUTTON_Y        = 3;
        public const int SDL_CONTROLLER_BUTTON_DPAD_UP   = 11;
        public const int SDL_CONTROLLER_BUTTON_DPAD_DOWN = 12;
        public const int SDL_CONTROLLER_BUTTON_DPAD_LEFT = 13;
        public const int SDL_CONTROLLER_BUTTON_DPAD_RIGHT = 14;
        public const int SDL_CONTROLLER_BUTTON_START      = 6;
        public const int SDL_CONTROLLER_BUTTON_BACK        = 4;

        public const int SDL_GAMEPAD_AXIS_LEFTX        = 0;
        public const int SDL_GAMEPAD_AXIS_LEFTY        = 1;
        public const int SDL_GAMEPAD_AXIS_RIGHTX       = 2;
        public const int SDL_GAMEPAD_AXIS_RIGHTY       = 3;
        /// <summary>
        /// SDL2-named aliases with the same values as the GAMEPAD axis constants above.
        /// </summary>
        public const int SDL_CONTROLLER_AXIS_LEFTX     = 0;
        public const int SDL_CONTROLLER_AXIS_LEFTY     = 1;
        public const int SDL_CONTROLLER_AXIS_RIGHTX    = 2;
        public const int SDL_CONTROLLER_AXIS_RIGHTY    = 3;

        // ---- Legacy SDL2 flag constants ----
        private const uint SDL2_WINDOW_SHOWN              = 0x00000004u;
        /// <summary>
        /// Used only by the legacy branches. The public SDL_ constants are translated into these
        /// before any SDL2 call.
        /// </summary>
        private const uint SDL2_WINDOW_RESIZABLE           = 0x00000020u;
        /// <summary>
        /// Two bits combined into the single SDL2 desktop-fullscreen value, used by
        /// NormalizeLegacyWindowFlags and both SDL_SetWindowFullscreen overloads.
        /// </summary>
        private const uint SDL2_WINDOW_FULLSCREEN_DESKTOP = 0x00000001u | 0x00001000u;
        /// <summary>
        /// Always passed together with PRESENTVSYNC to the SDL2 renderer by SDL_CreateRenderer,
        /// whatever flags the caller gave.
        /// </summary>
        private const uint SDL2_RENDERER_ACCELERATED       = 0x00000002u;
        private const uint SDL2_RENDERER_PRESENTVSYNC      = 0x00000004u;
    }
}
