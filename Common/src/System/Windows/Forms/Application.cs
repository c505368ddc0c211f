/*
 * Runs the forms on one SDL window: Run installs a synchronization context that feeds awaits into
 * a posted-action queue, then enters the form's own loop, which calls Pump each round. Pump runs
 * posted actions, then due timers, then window events, then painting. Every handler goes through
 * Handle, which sets the shared busy flag and routes escaping exceptions to ThreadException. The
 * open-form list is a stack: its last entry gets the input, sets the window title and is painted
 * last. The window, renderer, texture and frame are created lazily by EnsureWindow and torn down
 * together by DestroyWindow.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Common.Platform;
using SkiaSharp;

namespace System.Windows.Forms
{
    /// <summary>
    /// The forms' message loop over SDL: one shared window, the stack of open forms, the queue of
    /// actions posted from other threads (BeginInvoke, awaits, timers started anywhere) and the
    /// timers. The UI thread is whichever thread runs the loop.
    /// </summary>
    public static class Application
    {
        /// <summary>
        /// Thread-safe because BeginInvoke, awaits and timers may post from any thread; only the
        /// loop's thread dequeues.
        /// </summary>
        private static readonly ConcurrentQueue<Action> _posted = new();
        /// <summary>
        /// Guarded by lock(_timers), since Start and Stop may be called from any thread while the
        /// loop reads the list.
        /// </summary>
        private static readonly List<Timer> _timers = new();
        /// <summary>
        /// Ordered bottom to top; the last entry is TopForm, which receives input.
        /// </summary>
        private static readonly List<Form> _openForms = new();
        /// <summary>
        /// SDL cursor handles by SdlId, so each system cursor is created once per window.
        /// </summary>
        private static readonly Dictionary<int, IntPtr> _sdlCursors = new();
        /// <summary>
        /// All three are zero while no window exists; DestroyWindow zeroes them together.
        /// </summary>
        private static IntPtr _window, _renderer, _texture;
        /// <summary>
        /// Off-screen Bgra8888 frame the forms paint into; it is replaced when the window size
        /// changes.
        /// </summary>
        private static SKBitmap? _frame;
        /// <summary>
        /// Size read by the last EnsureWindow; PumpWindowEvents compares against it to detect a
        /// resize.
        /// </summary>
        private static Size _windowSize;
        /// <summary>
        /// -1 means no shape set yet, so the next SetPointerShape always applies one.
        /// </summary>
        private static int _pointerShape = -1;
        /// <summary>True while a posted action, timer tick or input event is being handled.</summary>
        private static bool _busy;

        /// <summary>
        /// Set whenever the form list or window size changes; Paint clears it and draws only while
        /// it is set.
        /// </summary>
        internal static bool Dirty = true;
        /// <summary>
        /// Mirrors the window's fullscreen flag, refreshed by EnsureWindow and just before
        /// DestroyWindow.
        /// </summary>
        internal static bool MenuFullscreen;
        internal static readonly SynchronizationContext SyncContext = new FormsSynchronizationContext();

        /// <summary>
        /// Runs the form's loop (Form1's game loop, or the layer's own) and blocks until it ends;
        /// it may be called from a handler of a running form.
        /// </summary>
        public static void Run(Form form)
        {
            // The caller's context is restored in the finally block, so a nested Run leaves the
            // outer one intact.
            var oldContext = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(SyncContext);
            // A nested Run is usually entered from a handler with _busy set; clearing it lets
            // posted actions run inside the inner loop, and the old value returns afterwards.
            bool wasBusy = _busy;
            _busy = false;
            AddOpenForm(form);
            form.HandleCreatedFlag = true;
            try
            {
                form.RunSDL();
                // When the loop ends without the form having been disposed, it is closed and
                // disposed here, so every Run leaves its form disposed.
                if (!form.IsDisposedCore)
                {
                    form.Close();
                    form.Dispose();
                }
            }
            finally
            {
                RemoveOpenForm(form);
                _busy = wasBusy;
                SynchronizationContext.SetSynchronizationContext(oldContext);
            }
        }

        public static void DoEvents() => Pump(false);

        /// <summary>Closes and disposes every open form, which ends all their loops.</summary>
        public static void Exit()
        {
            // Goes from the top so each form closes before the ones beneath it.
            for (int i = _openForms.Count - 1; i >= 0; i--)
            {
                // Closing one form can shrink the list by more than one entry; indexes past its
                // end are skipped.
                if (i >= _openForms.Count) continue;
                var form = _openForms[i];
                form.Close();
                form.Dispose();
            }
        }

        internal static void AddOpenForm(Form form)
        {
            // Adding a form that is already open does not duplicate it.
            if (!_openForms.Contains(form)) _openForms.Add(form);
            Dirty = true;
        }

        internal static void RemoveOpenForm(Form form)
        {
            _openForms.Remove(form);
            Dirty = true;
            // The form now on top gives the window its title.
            if (_openForms.Count > 0) SetWindowTitle(_openForms[^1].Text);
        }

        // ---- Posted actions and timers ----

        internal static void Post(Action action) => _posted.Enqueue(action);

        /// <summary>Runs the actions posted so far, unless a handler is running right now.</summary>
        internal static void RunPostedIfIdle()
        {
            // Skipping while busy keeps a posted action from running in the middle of another
            // handler, for example during a DoEvents call inside one.
            if (!_busy && !_posted.IsEmpty) RunPosted();
        }

        private static void RunPosted()
        {
            // Only the count queued at entry is run, so actions posted meanwhile, including by
            // these actions, wait for the next round and the loop cannot spin forever.
            for (int n = _posted.Count; n > 0 && _posted.TryDequeue(out var action); n--)
                Handle(action);
        }

        /// <summary>Raised for an exception that a handler run by the loop lets escape.</summary>
        public static event ThreadExceptionEventHandler? ThreadException;

        internal static void Handle(Action action)
        {
            // Saving and restoring instead of clearing keeps _busy correct when Handle nests, as
            // in Pump's paint inside a handler's DoEvents.
            bool wasBusy = _busy;
            _busy = true;
            // With no ThreadException subscriber the filter fails and the exception propagates out
            // of the loop; the finally still restores _busy.
            try { action(); }
            catch (Exception ex) when (ThreadException != null) { ThreadException(null!, new ThreadExceptionEventArgs(ex)); }
            finally { _busy = wasBusy; }
        }

        internal static void StartTimer(Timer timer)
        {
            lock (_timers)
            {
                // Restarting a running timer moves its due time instead of adding it twice; an
                // Interval of 0 or less is treated as 1 ms.
                timer.DueTicks = Environment.TickCount64 + Math.Max(1, timer.Interval);
                if (!_timers.Contains(timer)) _timers.Add(timer);
            }
        }

        internal static void StopTimer(Timer timer)
        {
            lock (_timers) _timers.Remove(timer);
        }

        private static void RunTimers()
        {
            long now = Environment.TickCount64;
            Timer[] due;
            // The due set is copied under the lock and ticked outside it, so threads calling Start
            // or Stop never wait on a Tick handler.
            lock (_timers) due = _timers.Where(t => t.DueTicks <= now).ToArray();
            foreach (var timer in due)
            {
                lock (_timers)
                {
                    // A timer stopped by an earlier tick in this round is skipped.
                    if (!_timers.Contains(timer)) continue;
                    // Rescheduled from this round's time before ticking: with Interval 100, due at
                    // 950 and now 1000, it next falls due at 1100, so a late timer ticks once
                    // instead of catching up.
                    timer.DueTicks = now + Math.Max(1, timer.Interval);
                }
                Handle(timer.OnTick);
            }
        }

        /// <summary>One round of the loop: posted actions, timers, window events, painting.</summary>
        internal static void Pump(bool wait)
        {
            // Posted actions run before timers and events, so work queued from other threads is
            // seen before new input.
            RunPosted();
            RunTimers();
            PumpWindowEvents();
            bool painted = false;
            // Painting runs through Handle so its exceptions reach ThreadException like any
            // handler's.
            Handle(() => painted = Paint());
            // A short sleep when nothing was drawn keeps a waiting loop from spinning the CPU.
            if (wait && !painted) Thread.Sleep(2);
        }

        // ---- The shared SDL window ----

        internal static Size EnsureWindow()
        {
            // The window spans the primary screen's working area and opens maximized and
            // resizable.
            if (_window == IntPtr.Zero)
            {
                // Runs again after a game window's SDL_Quit.
                if (SDL2.SDL_Init(SDL2.SDL_INIT_VIDEO) < 0)
                    throw new Exception("SDL_Init failed: " + SDL2.GetError());
                var area = Screen.PrimaryScreen.WorkingArea;
                _window = SDL2.SDL_CreateWindow(Common.GameInfo.Title, SDL2.SDL_WINDOWPOS_CENTERED, SDL2.SDL_WINDOWPOS_CENTERED,
                    area.Width, area.Height, SDL2.SDL_WINDOW_RESIZABLE | SDL2.SDL_WINDOW_MAXIMIZED);
                if (_window == IntPtr.Zero)
                    throw new Exception("SDL_CreateWindow failed: " + SDL2.GetError());
                _renderer = SDL2.SDL_CreateRenderer(_window, -1, 0);
                SDL2.SDL_StartTextInput(_window);
                // A new window gets the current cursor visibility, and the pointer-shape memory is
                // reset so the next SetPointerShape applies to it.
                ApplyCursorVisibility();
                _pointerShape = -1;
                Dirty = true;
            }
            // The size and fullscreen flag are read on every call, not only on creation, which is
            // how resizes are noticed.
            SDL2.SDL_GetWindowSize(_window, out int w, out int h);
            _windowSize = new Size(w, h);
            MenuFullscreen = (SDL2.SDL_GetWindowFlags(_window) & SDL2.SDL_WINDOW_FULLSCREEN) != 0;
            return _windowSize;
        }

        internal static void DestroyWindow()
        {
            if (_window == IntPtr.Zero) return;
            // Records the fullscreen state before the window is gone.
            MenuFullscreen = (SDL2.SDL_GetWindowFlags(_window) & SDL2.SDL_WINDOW_FULLSCREEN) != 0;
            // Torn down texture, renderer, window, in reverse order of dependence.
            if (_texture != IntPtr.Zero) SDL2.SDL_DestroyTexture(_texture);
            SDL2.SDL_DestroyRenderer(_renderer);
            SDL2.SDL_DestroyWindow(_window);
            _window = _renderer = _texture = IntPtr.Zero;
            _frame?.Dispose();
            _frame = null;
            // The cached cursor handles belonged to the old window; a new one creates them again.
            _sdlCursors.Clear();
        }

        internal static void SetWindowTitle(string title)
        {
            if (_window != IntPtr.Zero) SDL2.SDL_SetWindowTitle(_window, title);
        }

        /// <summary>
        /// Null when no form is open.
        /// </summary>
        internal static Form? TopForm => _openForms.Count > 0 ? _openForms[^1] : null;

        /// <summary>
        /// Reads the window's events and hands them to the topmost form. Nothing is read while the
        /// shared window is gone, so a game loop with its own window keeps its events.
        /// </summary>
        private static void PumpWindowEvents()
        {
            // With no window, it is recreated only for a top form whose loop is running; otherwise
            // nothing is read.
            if (_window == IntPtr.Zero)
            {
                // A form still open after a game loop closed its window gets the window back.
                if (TopForm is { RunningLoop: true }) EnsureWindow();
                else return;
            }
            var oldSize = _windowSize;
            var size = EnsureWindow();
            if (size != oldSize)
            {
                // Iterates over a copy because a resize handler may open or close forms.
                foreach (var f in _openForms.ToArray()) f.ResizeToWindow(size);
                Dirty = true;
            }
            // The window is tested on each pass because a handler may destroy it mid-batch.
            while (_window != IntPtr.Zero && SDL2.SDL_PollEvent(out var e) != 0)
            {
                var form = TopForm;
                // Events arriving with no open form are dropped.
                if (form == null) continue;
                Handle(() => Dispatch(form, e));
            }
        }

        internal static void Dispatch(Form form, SDL2.SDL_Event e)
        {
            switch (e.type)
            {
                // A window close request closes only the top form.
                case SDL2.SDL_QUIT:
                    form.Close();
                    break;
                case SDL2.SDL_KEYDOWN:
                    // Modifier flags are ORed into the key code, as Keys combines them.
                    form.RaiseKeyDown(TranslateKey(e.key.key) | Modifiers(e.key.mod));
                    break;
                case SDL2.SDL_KEYUP:
                    form.RaiseKeyUp(TranslateKey(e.key.key) | Modifiers(e.key.mod));
                    break;
                case SDL2.SDL_TEXTINPUT:
                    form.RaiseTextInput(Marshal.PtrToStringUTF8(e.text.text) ?? "");
                    break;
                case SDL2.SDL_MOUSEMOTION:
                    form.RaiseMouseMove(new Point((int)e.motion.x, (int)e.motion.y));
                    break;
                case SDL2.SDL_MOUSEBUTTONDOWN:
                    form.RaiseMouseDown(new Point((int)e.button.x, (int)e.button.y), ToMouseButtons(e.button.button), e.button.clicks);
                    break;
                case SDL2.SDL_MOUSEBUTTONUP:
                    form.RaiseMouseUp(new Point((int)e.button.x, (int)e.button.y), ToMouseButtons(e.button.button), e.button.clicks);
                    break;
                case SDL2.SDL_MOUSEWHEEL:
                    // One wheel notch becomes 120, so y = 1 gives 120 and y = -0.5 gives -60; the
                    // position is the current pointer, not the event's.
                    form.RaiseMouseWheel(Control.MousePosition, (int)(e.wheel.y * 120));
                    break;
            }
        }

        // SDL numbers the buttons 1 left, 2 middle, 3 right.
        private static MouseButtons ToMouseButtons(byte button) =>
            button == 2 ? MouseButtons.Middle : button == 3 ? MouseButtons.Right : (MouseButtons)button;

        /// <summary>
        /// Maps SDL modifier bits to Keys flags; left and right variants fall under the same mask.
        /// </summary>
        private static Keys Modifiers(ushort mod)
        {
            Keys keys = Keys.None;
            if ((mod & SDL2.SDL_KMOD_SHIFT) != 0) keys |= Keys.Shift;
            if ((mod & SDL2.SDL_KMOD_CTRL) != 0) keys |= Keys.Control;
            if ((mod & SDL2.SDL_KMOD_ALT) != 0) keys |= Keys.Alt;
            return keys;
        }

        /// <summary>SDL3 key codes to virtual key codes: characters by value, the rest by table.</summary>
        internal static Keys TranslateKey(int sdlKey)
        {
            // Lower-case letters map to upper-case codes, which equal the Keys letters: 'a' (97)
            // becomes 65, Keys.A.
            if (sdlKey >= 'a' && sdlKey <= 'z') return (Keys)(sdlKey - 32);
            // Digits and space already equal their Keys values.
            if ((sdlKey >= '0' && sdlKey <= '9') || sdlKey == ' ') return (Keys)sdlKey;
            // The twelve codes of this range map in order, the first to F1 and the last to F12.
            if (sdlKey >= 0x4000003A && sdlKey <= 0x40000045) return (Keys)(sdlKey - 0x4000003A + (int)Keys.F1);
            // Any code not listed gives Keys.None.
            return sdlKey switch
            {
                '\r' or 0x40000058 => Keys.Return,
                0x1B => Keys.Escape,
                '\b' => Keys.Back,
                '\t' => Keys.Tab,
                0x7F => Keys.Delete,
                '-' => Keys.OemMinus,
                '=' => Keys.Oemplus,
                '.' => Keys.OemPeriod,
                ',' => Keys.OemComma,
                '/' => Keys.OemQuestion,
                ';' => Keys.OemSemicolon,
                '[' => Keys.OemOpenBrackets,
                ']' => Keys.OemCloseBrackets,
                '\\' => Keys.OemPipe,
                '\'' => Keys.OemQuotes,
                '`' => Keys.Oemtilde,
                0x4000004F => Keys.Right,
                0x40000050 => Keys.Left,
                0x40000051 => Keys.Down,
                0x40000052 => Keys.Up,
                0x40000049 => Keys.Insert,
                0x4000004A => Keys.Home,
                0x4000004B => Keys.PageUp,
                0x4000004D => Keys.End,
                0x4000004E => Keys.PageDown,
                0x40000062 => Keys.NumPad0,
                0x400000E0 or 0x400000E4 => Keys.ControlKey,
                0x400000E1 or 0x400000E5 => Keys.ShiftKey,
                _ => Keys.None,
            };
        }

        /// <summary>Paints the open forms, bottom to top, when something changed.</summary>
        private static bool Paint()
        {
            // Nothing is drawn without a window or when nothing changed.
            if (_window == IntPtr.Zero || !Dirty) return false;
            // Cleared before painting, so a change made while painting sets it again and is drawn
            // next round.
            Dirty = false;
            var size = _windowSize;
            // A zero-sized window, as when minimized, is skipped.
            if (size.Width <= 0 || size.Height <= 0) return false;
            if (_frame == null || _frame.Width != size.Width || _frame.Height != size.Height)
            {
                _frame?.Dispose();
                _frame = new SKBitmap(size.Width, size.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
                if (_texture != IntPtr.Zero) SDL2.SDL_DestroyTexture(_texture);
                // The streaming texture always matches the frame's size; in SDL's packed ARGB8888
                // on a little-endian machine the bytes are in Bgra8888 order, so the frame uploads
                // without conversion.
                _texture = SDL2.SDL_CreateTexture(_renderer, SDL2.SDL_PIXELFORMAT_ARGB8888, SDL2.SDL_TEXTUREACCESS_STREAMING, size.Width, size.Height);
            }
            using (var canvas = new SKCanvas(_frame))
            {
                canvas.Clear(SKColors.Black);
                // Only forms whose loop is running are painted, in stack order, so upper forms
                // cover lower ones.
                foreach (var form in _openForms.ToArray())
                    if (form.RunningLoop) form.PaintTree(canvas);
            }
            // The canvas was disposed at the end of the using block, so all drawing is in the
            // frame before upload.
            SDL2.SDL_UpdateTexture(_texture, IntPtr.Zero, _frame.GetPixels(), _frame.RowBytes);
            SDL2.SDL_RenderClear(_renderer);
            SDL2.SDL_RenderTexture(_renderer, _texture, IntPtr.Zero, IntPtr.Zero);
            SDL2.SDL_RenderPresent(_renderer);
            return true;
        }

        // ---- Pointer ----

        internal static void ApplyCursorVisibility()
        {
            // Without a window nothing is applied; EnsureWindow applies it on creation.
            if (_window == IntPtr.Zero) return;
            if (Cursor.IsVisible) SDL2.SDL_ShowCursor();
            else SDL2.SDL_HideCursor();
        }

        internal static void SetPointerShape(Cursor cursor)
        {
            // The same shape is not set twice in a row.
            if (_window == IntPtr.Zero || cursor.SdlId == _pointerShape) return;
            _pointerShape = cursor.SdlId;
            if (!_sdlCursors.TryGetValue(cursor.SdlId, out var sdlCursor))
                _sdlCursors[cursor.SdlId] = sdlCursor = SDL2.SDL_CreateSystemCursor(cursor.SdlId);
            SDL2.SDL_SetCursor(sdlCursor);
        }

        /// <summary>Lets awaits in form handlers resume inside the loop.</summary>
        private sealed class FormsSynchronizationContext : SynchronizationContext
        {
            /// <summary>
            /// Every callback goes through the posted queue, so awaits in form handlers resume on
            /// the loop's thread.
            /// </summary>
            public override void Post(SendOrPostCallback d, object? state) => Application.Post(() => d(state));
            /// <summary>
            /// Copies share this instance, and with it the same queue.
            /// </summary>
            public override SynchronizationContext CreateCopy() => this;
        }
    }

    /// <summary>
    /// Ticks inside the forms loop, on the UI thread, wherever Start was called from.
    /// </summary>
    public class Timer : IDisposable
    {
        /// <summary>
        /// Absolute due time in Environment.TickCount64 milliseconds, written only under
        /// Application's timer lock.
        /// </summary>
        internal long DueTicks;

        /// <summary>
        /// In milliseconds; a change takes effect at the next Start or the next reschedule after a
        /// tick.
        /// </summary>
        public int Interval { get; set; } = 100;
        public event EventHandler? Tick;

        public void Start() => Application.StartTimer(this);
        public void Stop() => Application.StopTimer(this);
        /// <summary>
        /// Disposing only removes the timer from the loop; it can be started again.
        /// </summary>
        public void Dispose() => Stop();
        internal void OnTick() => Tick?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>This machine's displays, as SDL reports them.</summary>
    public class Screen
    {
        private Screen(uint displayId)
        {
            // Bounds is the whole display; the usable bounds, which can be smaller, become
            // WorkingArea.
            SDL2.SDL_GetDisplayBounds(displayId, out var b);
            SDL2.SDL_GetDisplayUsableBounds(displayId, out var u);
            Bounds = new Rectangle(b.x, b.y, b.w, b.h);
            WorkingArea = new Rectangle(u.x, u.y, u.w, u.h);
        }

        public Rectangle Bounds { get; }
        public Rectangle WorkingArea { get; }

        public static Screen[] AllScreens
        {
            get
            {
                // Video is initialised here too, so screens can be read before any window exists.
                SDL2.SDL_Init(SDL2.SDL_INIT_VIDEO);
                var ids = SDL2.SDL_GetDisplays(out int count);
                var screens = new Screen[count];
                for (int i = 0; i < count; i++)
                    screens[i] = new Screen((uint)Marshal.ReadInt32(ids, i * 4));
                SDL2.SDL_free(ids);
                return screens;
            }
        }

        public static Screen PrimaryScreen
        {
            get
            {
                SDL2.SDL_Init(SDL2.SDL_INIT_VIDEO);
                // A new Screen is built on each read, so it reflects the current bounds.
                return new Screen(SDL2.SDL_GetPrimaryDisplay());
            }
        }
    }
}
