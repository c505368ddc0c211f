/*
 * Wraps an SDL window, renderer and one streaming texture, turning SDL's event queue into C#
 * events and drawing software-rendered frames. The constructor sets hints, starts SDL, loads
 * controller mappings, and creates the window, icon, renderer and texture before opening
 * controllers that are already connected. PollEvents refreshes Width and Height and raises key,
 * controller, mouse and touch events, keeping the held-key set that IsKeyDown reads. On touch
 * devices, on-screen controls are turned into the same scancode key events as the keyboard.
 * PresentFrame and PresentPixels copy pixels into the texture and stretch it over the window.
 * AppVersionInfo separately resolves a version string from an override, a file or the assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SkiaSharp;

namespace Common.Platform
{
    public static class AppVersionInfo
    {
        /// <summary>
        /// Null means no override; it is only set through SetOverrideVersion, which stores it
        /// trimmed.
        /// </summary>
        private static string? _overrideVersion;

        public static void SetOverrideVersion(string? version)
        {
            // Blank or whitespace-only input clears the override instead of storing it, so
            // GetCurrentVersion falls back to the file; any other input is trimmed, e.g. "  v  "
            // is stored as "v".
            _overrideVersion = string.IsNullOrWhiteSpace(version) ? null : version.Trim();
        }

        /// <summary>
        /// Resolves the version in a fixed order: the runtime override, then a non-blank
        /// version.txt beside the executable (trimmed), then the assembly version, and finally the
        /// literal "unknown".
        /// </summary>
        public static string GetCurrentVersion()
        {
            if (!string.IsNullOrWhiteSpace(_overrideVersion))
                return _overrideVersion!;

            // Any I/O failure while reading the file is swallowed, so the lookup moves on to the
            // assembly version instead of throwing.
            try
            {
                var versionPath = Path.Combine(AppContext.BaseDirectory, "version.txt");
                if (File.Exists(versionPath))
                {
                    var value = File.ReadAllText(versionPath).Trim();
                    // A file that is empty or holds only whitespace counts as absent.
                    if (!string.IsNullOrWhiteSpace(value))
                        return value;
                }
            }
            catch
            {
            }

            // Version can be null when the assembly carries none; the null-conditional then yields
            // null and the lookup reaches the final fallback.
            var asmVer = typeof(AppVersionInfo).Assembly.GetName().Version?.ToString();
            if (!string.IsNullOrWhiteSpace(asmVer))
                return asmVer!;

            return "unknown";
        }
    }

    /// <summary>
    /// Owns the SDL handles below, releases them in Dispose and shuts SDL down there.
    /// </summary>
    public class GameWindow : IDisposable
    {
        private IntPtr _window;
        private IntPtr _renderer;
        private IntPtr _texture;
        private int _width;
        private int _height;
        /// <summary>
        /// Set true only at the end of a successful constructor and cleared by a quit event or
        /// RequestClose; nothing sets it back to true.
        /// </summary>
        private bool _running;
        private bool _disposed;

        // Persistent texture tracking for SDL_UpdateTexture (resize/recreate when frame dims change)
        private int _textureWidth;
        private int _textureHeight;

        // Controller support
        private readonly List<IntPtr> _controllers = new List<IntPtr>();
        /// <summary>
        /// Maps SDL joystick instance ids, which controller events report, to the zero-based index
        /// passed to OnControllerButton and OnControllerAxis. Indices follow opening order, so the
        /// first controller opened is 0.
        /// </summary>
        private readonly Dictionary<int, int> _instanceIdToIndex = new Dictionary<int, int>();
        /// <summary>
        /// Scancodes currently held, from the keyboard and from touch controls alike.
        /// </summary>
        private readonly HashSet<int> _keysDown = new HashSet<int>();
        /// <summary>
        /// Tracked here rather than queried from SDL; it starts from the constructor argument and
        /// ToggleFullscreen flips it.
        /// </summary>
        private bool _isFullscreen;
        public bool IsRunning => _running;

        public int Width => _width;
        public int Height => _height;

        public void RequestClose()
        {
            // Only clears the flag; the window and its native resources stay until Dispose.
            _running = false;
        }

        public event Action OnQuit;
        public event Action<int, bool> OnKey;                      // scancode, down
        public event Action<int, int, bool> OnControllerButton;    // controllerIndex, button, down
        public event Action<int, int, short> OnControllerAxis;     // controllerIndex, axis, value (-32768 to 32767)
        public event Action<int, int, byte> OnMouseButton;          // x, y, sdl button index (1=left, 3=right)
        public event Action<float, float, int> OnFingerDown;        // normalised x, y, fingerId
        public event Action<float, float, int> OnFingerUp;
        public event Action<float, float, int> OnFingerMotion;

        public bool IsKeyDown(int scancode)
        {
            return _keysDown.Contains(scancode);
        }

        /// <summary>
        /// Throws if SDL initialisation, or window, renderer or texture creation, fails, with SDL's
        /// error text appended to the message.
        /// </summary>
        public GameWindow(string title, int width, int height, bool fullscreen = false)
        {
            _width = width;
            _height = height;

            // Allow SDL to generate controller events even when the window loses focus
            SDL2.SDL_SetHint("SDL_JOYSTICK_ALLOW_BACKGROUND_EVENTS", "1");
            // Nearest-neighbour texture sampling to preserve pixel art textures on the final scale-up.
            SDL2.SDL_SetHint("SDL_RENDER_SCALE_QUALITY", "0");

            // The hints above are set before SDL_Init so the subsystems see them from the start.
            if (SDL2.SDL_Init(SDL2.SDL_INIT_VIDEO | SDL2.SDL_INIT_JOYSTICK | SDL2.SDL_INIT_GAMECONTROLLER) < 0)
            {
                throw new Exception("SDL_Init failed: " + SDL2.GetError());
            }

            // Load gamecontrollerdb.txt if present (native runs / AppImage).
            var dbPath = Path.Combine(AppContext.BaseDirectory, "gamecontrollerdb.txt");
            // Mappings are added before controllers are opened below, so devices described in the
            // file already count as game controllers for SDL_IsGameController. A file beside the
            // executable wins; the system-wide Linux path is only tried when that file is absent.
            if (File.Exists(dbPath))
                SDL2.GameControllerAddMappingsFromFile(dbPath);
            else if (OperatingSystem.IsLinux())
            {
                const string linuxSdlDb = "/usr/share/sdl/gamecontrollerdb.txt";
                if (File.Exists(linuxSdlDb))
                    SDL2.GameControllerAddMappingsFromFile(linuxSdlDb);
            }

            uint windowFlags = 0;
            // The window is resizable on Windows.
            if (OperatingSystem.IsWindows())
                windowFlags |= SDL2.SDL_WINDOW_RESIZABLE;

            // SDL_WINDOW_FULLSCREEN is exclusive fullscreen, not a desktop-sized borderless
            // window.
            if (fullscreen)
                windowFlags |= SDL2.SDL_WINDOW_FULLSCREEN;

            _window = SDL2.SDL_CreateWindow(
                title,
                SDL2.SDL_WINDOWPOS_CENTERED,
                SDL2.SDL_WINDOWPOS_CENTERED,
                width,
                height,
                windowFlags);

            if (_window == IntPtr.Zero)
            {
                throw new Exception("SDL_CreateWindow failed: " + SDL2.GetError());
            }

            // Runs after the window exists and before the renderer is created; it gives up
            // silently on any failure.
            TrySetWindowIcon();

            // Let SDL pick the best backend.
            _renderer = SDL2.SDL_CreateRenderer(_window, -1, 0);
            if (_renderer == IntPtr.Zero)
            {
                throw new Exception("SDL_CreateRenderer failed: " + SDL2.GetError());
            }

            // Create a streaming BGRA32 texture for per-frame updates.
            _texture = SDL2.SDL_CreateTexture(
                _renderer,
                SDL2.SDL_PIXELFORMAT_ARGB8888, // BGRA32 in SDL terms
                SDL2.SDL_TEXTUREACCESS_STREAMING,
                width,
                height);

            if (_texture == IntPtr.Zero)
            {
                throw new Exception("SDL_CreateTexture failed: " + SDL2.GetError());
            }

            // Recorded so PresentFrame can tell when an incoming frame no longer matches the
            // texture and must recreate it.
            _textureWidth = width;
            _textureHeight = height;

            _isFullscreen = fullscreen; // store it

            // Open any already-connected game controllers
            int numJoysticks = SDL2.SDL_NumJoysticks();
            // Joystick devices that SDL does not recognise as game controllers are skipped. Each
            // one opened gets the next index and is keyed by its instance id, because later events
            // report that id rather than the device index.
            for (int i = 0; i < numJoysticks; i++)
            {
                if (SDL2.SDL_IsGameController(i) != 0)
                {
                    IntPtr controller = SDL2.SDL_GameControllerOpen(i);
                    if (controller != IntPtr.Zero)
                    {
                        int ctrlIdx = _controllers.Count;
                        _controllers.Add(controller);
                        IntPtr joy = SDL2.SDL_GameControllerGetJoystick(controller);
                        int instanceId = SDL2.SDL_JoystickInstanceID(joy);
                        _instanceIdToIndex[instanceId] = ctrlIdx;
                    }
                }
            }

            _running = true;
        }

        private void RefreshWindowSize()
        {
            // Non-positive sizes from SDL are ignored, so Width and Height keep their last good
            // values.
            if (_window == IntPtr.Zero) return;
            SDL2.SDL_GetWindowSize(_window, out int w, out int h);
            if (w > 0) _width = w;
            if (h > 0) _height = h;
        }

        public void PollEvents()
        {
            // The size is read before and after draining the queue, so Width and Height reflect
            // any resize handled during this pass.
            RefreshWindowSize();
            // Drains every queued event; SDL_PollEvent returns 0 once the queue is empty.
            while (SDL2.SDL_PollEvent(out var evt) != 0)
            {
                switch (evt.type)
                {
                    case SDL2.SDL_QUIT:
                        // The flag is cleared before OnQuit runs, so a handler already sees
                        // IsRunning as false.
                        _running = false;
                        OnQuit?.Invoke();
                        break;

                    case SDL2.SDL_KEYDOWN:
                        // Auto-repeat events are dropped, so holding a key raises one down event;
                        // key-up has no such filter.
                        if (evt.key.repeat == 0)
                        {
                            _keysDown.Add(evt.key.keysym.scancode);
                            OnKey?.Invoke(evt.key.keysym.scancode, true);
                        }
                        break;

                    case SDL2.SDL_KEYUP:
                        _keysDown.Remove(evt.key.keysym.scancode);
                        OnKey?.Invoke(evt.key.keysym.scancode, false);
                        break;

                    case SDL2.SDL_CONTROLLERBUTTONDOWN:
                        // Events from controllers that were never registered have no index and are
                        // dropped.
                        if (_instanceIdToIndex.TryGetValue((int)evt.cbutton.which, out int ctrlIdx))
                        {
                            OnControllerButton?.Invoke(ctrlIdx, evt.cbutton.button, true);
                        }
                        break;

                    case SDL2.SDL_CONTROLLERBUTTONUP:
                        if (_instanceIdToIndex.TryGetValue((int)evt.cbutton.which, out int ctrlIdx2))
                        {
                            OnControllerButton?.Invoke(ctrlIdx2, evt.cbutton.button, false);
                        }
                        break;

                    case SDL2.SDL_CONTROLLERAXISMOTION:
                        if (_instanceIdToIndex.TryGetValue((int)evt.caxis.which, out int ctrlIdx3))
                        {
                            OnControllerAxis?.Invoke(ctrlIdx3, evt.caxis.axis, evt.caxis.value);
                        }
                        break;

                    case SDL2.SDL_CONTROLLERDEVICEADDED:
                        // New controller plugged in — open and register
                        if (SDL2.SDL_IsGameController((int)evt.cdevice.which) != 0)
                        {
                            IntPtr ctrl = SDL2.SDL_GameControllerOpen((int)evt.cdevice.which);
                            if (ctrl != IntPtr.Zero)
                            {
                                IntPtr joy = SDL2.SDL_GameControllerGetJoystick(ctrl);
                                int instId = SDL2.SDL_JoystickInstanceID(joy);
                                // A controller that is already registered, for example one opened
                                // in the constructor and then reported again as added, is closed
                                // here. Each device therefore keeps one handle and one index.
                                if (_instanceIdToIndex.ContainsKey(instId))
                                {
                                    SDL2.SDL_GameControllerClose(ctrl);
                                }
                                else
                                {
                                    int idx = _controllers.Count;
                                    _controllers.Add(ctrl);
                                    _instanceIdToIndex[instId] = idx;
                                }
                            }
                        }
                        break;

                    case SDL2.SDL_MOUSEBUTTONDOWN:
                        // Window coordinates are cast to int, and the button index is passed on
                        // unchanged from SDL.
                        OnMouseButton?.Invoke((int)evt.button.x, (int)evt.button.y, evt.button.button);
                        break;

                    case SDL2.SDL_FINGERDOWN:
                        OnFingerDown?.Invoke(evt.tfinger.x, evt.tfinger.y, (int)evt.tfinger.fingerId);
                        // On touch devices the finger also drives the on-screen controls: the
                        // overlay highlight follows HitTest, and a non-negative scancode is
                        // recorded and raised through OnKey just like a physical key press.
                        if (PlatformInfo.IsTouchDevice)
                        {
                            TouchOverlayRenderer.SetPressed(TouchControls.HitTest(evt.tfinger.x, evt.tfinger.y), true);
                            var downScancode = TouchControls.HandleFingerDown(evt.tfinger.x, evt.tfinger.y, (int)evt.tfinger.fingerId);
                            if (downScancode >= 0)
                            {
                                _keysDown.Add(downScancode);
                                OnKey?.Invoke(downScancode, true);
                            }
                        }
                        break;

                    case SDL2.SDL_FINGERUP:
                        OnFingerUp?.Invoke(evt.tfinger.x, evt.tfinger.y, (int)evt.tfinger.fingerId);
                        if (PlatformInfo.IsTouchDevice)
                        {
                            // A negative result means the finger was not on a control, so nothing
                            // is released.
                            var upScancode = TouchControls.HandleFingerUp(evt.tfinger.x, evt.tfinger.y, (int)evt.tfinger.fingerId);
                            if (upScancode >= 0)
                            {
                                TouchOverlayRenderer.SetPressed(TouchControls.HitTestScancode(upScancode), false);
                                _keysDown.Remove(upScancode);
                                OnKey?.Invoke(upScancode, false);
                            }
                        }
                        break;

                    case SDL2.SDL_FINGERMOTION:
                        OnFingerMotion?.Invoke(evt.tfinger.x, evt.tfinger.y, (int)evt.tfinger.fingerId);
                        if (PlatformInfo.IsTouchDevice)
                        {
                            // A sliding finger can leave one control and enter another. The old
                            // scancode is released before the new one is pressed, so moving from
                            // button A onto button B gives an up event for A, then a down event
                            // for B.
                            var (oldScancode, newScancode) = TouchControls.HandleFingerMotion(evt.tfinger.x, evt.tfinger.y, (int)evt.tfinger.fingerId);
                            if (oldScancode >= 0)
                            {
                                TouchOverlayRenderer.SetPressed(TouchControls.HitTestScancode(oldScancode), false);
                                _keysDown.Remove(oldScancode);
                                OnKey?.Invoke(oldScancode, false);
                            }
                            if (newScancode >= 0)
                            {
                                TouchOverlayRenderer.SetPressed(TouchControls.HitTestScancode(newScancode), true);
                                _keysDown.Add(newScancode);
                                OnKey?.Invoke(newScancode, true);
                            }
                        }
                        break;
                }
            }
            RefreshWindowSize();
        }

        /// <summary>Present frame to window via the streaming texture.</summary>
        public void PresentFrame(SKBitmap frame)
        {
            RefreshWindowSize();

            // A null frame or a missing renderer skips drawing, but the window size has still been
            // refreshed.
            if (frame == null || _renderer == IntPtr.Zero) return;

            int newW = frame.Width;
            int newH = frame.Height;

            // Resize texture if frame size changed (e.g. resolution change)
            if (newW != _textureWidth || newH != _textureHeight)
            {
                if (_texture != IntPtr.Zero)
                    SDL2.SDL_DestroyTexture(_texture);

                _texture = SDL2.SDL_CreateTexture(
                    _renderer,
                    SDL2.SDL_PIXELFORMAT_ARGB8888,
                    SDL2.SDL_TEXTUREACCESS_STREAMING,
                    newW, newH);

                _textureWidth = newW;
                _textureHeight = newH;
            }

            // Texture creation above can fail, and in that case the frame is dropped.
            if (_texture == IntPtr.Zero) return;

            IntPtr pixelsPtr = frame.GetPixels();
            // RowBytes is passed as the pitch because a bitmap row may span more bytes than width
            // × 4.
            int pitch = frame.RowBytes;

            // The pixels are copied without conversion, so the bitmap must already be in the
            // texture's byte layout.
            SDL2.SDL_UpdateTexture(
                _texture,
                IntPtr.Zero,
                pixelsPtr,
                pitch);

            SDL2.SDL_RenderClear(_renderer);
            // Null source and destination rectangles stretch the whole texture over the whole
            // window. A 320×200 frame in a 1280×800 window is drawn four times larger, with the
            // nearest-neighbour sampling set by the constructor's hint.
            SDL2.SDL_RenderCopy(_renderer, _texture, IntPtr.Zero, IntPtr.Zero);
            SDL2.SDL_RenderPresent(_renderer);
        }

        /// <summary>
        /// Windows only. The PNG is decoded and re-encoded as BMP into a temporary file because
        /// SDL_LoadBMP reads only BMP files.
        /// </summary>
        private void TrySetWindowIcon()
        {
            if (!OperatingSystem.IsWindows() || _window == IntPtr.Zero) return;
            var iconPath = ResolveWindowIconPath();
            if (string.IsNullOrEmpty(iconPath)) return;
            string? tempBmp = null;
            IntPtr surface = IntPtr.Zero;
            try
            {
                using var bitmap = SKBitmap.Decode(iconPath);
                if (bitmap == null) return;
                using var image = SKImage.FromBitmap(bitmap);
                using var data = image.Encode(SKEncodedImageFormat.Bmp, 100);
                if (data == null) return;
                // A GUID in the file name keeps runs happening at the same time from writing the
                // same temporary file.
                tempBmp = Path.Combine(Path.GetTempPath(), $"ch-icon-{Guid.NewGuid():N}.bmp");
                // This inner using closes the stream before SDL_LoadBMP opens the file.
                using (var stream = File.OpenWrite(tempBmp))
                    data.SaveTo(stream);
                surface = SDL2.SDL_LoadBMP(tempBmp);
                if (surface == IntPtr.Zero) return;
                SDL2.SDL_SetWindowIcon(_window, surface);
            }
            catch
            {
                // ignore
            }
            finally
            {
                // The finally block runs on every path, including the early returns above: it
                // frees the surface and deletes the temporary file, ignoring a failed delete.
                if (surface != IntPtr.Zero)
                    SDL2.SDL_FreeSurface(surface);
                if (!string.IsNullOrEmpty(tempBmp) && File.Exists(tempBmp))
                {
                    try
                    {
                        File.Delete(tempBmp);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Checks CH.png in the executable directory and the working directory first. It then walks
        /// up at most eight levels from each, starting directory included, checking CH.png and
        /// CH/CH.png at each level, and returns the first hit or null. From /a/b/c the walk visits
        /// c, b, a and the root, then stops because the root has no parent.
        /// </summary>
        private static string? ResolveWindowIconPath()
        {
            var baseDir = AppContext.BaseDirectory;
            var cwd = Environment.CurrentDirectory;
            var direct = new[]
            {
                Path.Combine(baseDir, "CH.png"),
                Path.Combine(cwd, "CH.png")
            };
            foreach (var path in direct)
            {
                if (File.Exists(path))
                    return path;
            }

            // A case-insensitive set, so when the two path strings are equal ignoring case the
            // walk runs only once.
            var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                baseDir,
                cwd
            };
            foreach (var root in roots)
            {
                var dir = new DirectoryInfo(root);
                for (var i = 0; i < 8 && dir != null; i++, dir = dir.Parent)
                {
                    var candidate = Path.Combine(dir.FullName, "CH.png");
                    if (File.Exists(candidate))
                        return candidate;
                    var nested = Path.Combine(dir.FullName, "CH", "CH.png");
                    if (File.Exists(nested))
                        return nested;
                }
            }

            return null;
        }

        public void ToggleFullscreen()
        {
            // Flips the stored flag and then applies it; passing 0 returns the window to windowed
            // mode.
            _isFullscreen = !_isFullscreen;
            uint flags = _isFullscreen ? SDL2.SDL_WINDOW_FULLSCREEN : 0u;
            SDL2.SDL_SetWindowFullscreen(_window, flags);
        }

        /// <summary>Resizes the windowed window; frames are still stretched to whatever size it has.</summary>
        public void SetSize(int width, int height)
        {
            SDL2.SDL_SetWindowSize(_window, width, height);
        }

        /// <summary>Present a BGRA32 int[] frame buffer (used by software rasteriser menu renderer).</summary>
        public unsafe void PresentPixels(int[] pixels, int width, int height)
        {
            // The array is pinned only for the copy, so the garbage collector cannot move it while
            // SDL reads it. The pitch is width × 4 bytes per int pixel, e.g. 320 wide gives 1280.
            // The current texture is used without resizing, so the buffer is expected to match its
            // dimensions.
            fixed (int* p = pixels)
            {
                SDL2.SDL_UpdateTexture(_texture, IntPtr.Zero, (IntPtr)p, width * 4);
            }
            SDL2.SDL_RenderClear(_renderer);
            SDL2.SDL_RenderCopy(_renderer, _texture, IntPtr.Zero, IntPtr.Zero);
            SDL2.SDL_RenderPresent(_renderer);
        }

        public void Dispose()
        {
            // A second call does nothing.
            if (_disposed) return;
            _disposed = true;
            // Controllers are closed first. The texture is destroyed before its renderer, and the
            // renderer before the window, so each object goes before the one it belongs to.
            // SDL_Quit then shuts down the subsystems started in the constructor.
            foreach (var ctrl in _controllers)
                SDL2.SDL_GameControllerClose(ctrl);
            _controllers.Clear();
            if (_texture != IntPtr.Zero)
                SDL2.SDL_DestroyTexture(_texture);
            if (_renderer != IntPtr.Zero)
                SDL2.SDL_DestroyRenderer(_renderer);
            if (_window != IntPtr.Zero)
                SDL2.SDL_DestroyWindow(_window);

            SDL2.SDL_Quit();
        }
    }
}
