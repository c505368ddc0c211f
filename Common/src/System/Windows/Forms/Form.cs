/*
 * Runs top-level forms on one shared SDL window and routes input to them. RunLoop registers the
 * form with Application, places it against the window's client area, raises Load and Shown through
 * Application.Handle, then pumps events until Close succeeds or the form is disposed. The pump
 * calls the Raise* methods with window coordinates, and they hand input to the focused or
 * hit-tested control. An open ComboBox drop-down (Popup) takes keys, clicks and wheel input first.
 * MessageBox builds a small form and runs it modally.
 */
using SkiaSharp;

namespace System.Windows.Forms
{
    /// <summary>
    /// A top-level form. All forms share one SDL window: a form shown with ShowDialog or
    /// Application.Run has it until it closes, drawn over the forms below it; a maximized form
    /// fills the window, any other one is centred in it.
    /// </summary>
    public class Form : Control
    {
        /// <summary>
        /// Pixel height of the title bar drawn above the form's Top. Both centring and painting use
        /// it.
        /// </summary>
        private const int TitleHeight = 26;
        /// <summary>
        /// RunLoop sets _modal on each showing. _closed ends the loop and turns repeated Close
        /// calls into no-ops until the next RunLoop clears it.
        /// </summary>
        private bool _modal, _closed;
        /// <summary>
        /// Changes only through SetFocus, so each lost-focus call pairs with a got-focus call.
        /// </summary>
        private Control? _focused;

        public Form()
        {
            // Stays hidden until RunLoop shows it. RunLoop's finally block hides it again.
            Visible = false;
        }

        protected override Size DefaultSize => new Size(300, 300);
        internal override bool Selectable => false;

        public DialogResult DialogResult { get; set; }
        public FormBorderStyle FormBorderStyle { get; set; } = FormBorderStyle.Sizable;
        public FormWindowState WindowState { get; set; }
        public FormStartPosition StartPosition { get; set; } = FormStartPosition.WindowsDefaultLocation;
        public bool KeyPreview { get; set; }
        public bool MaximizeBox { get; set; } = true;
        public bool MinimizeBox { get; set; } = true;
        public bool TopMost { get; set; }
        public bool ShowInTaskbar { get; set; } = true;
        public AutoScaleMode AutoScaleMode { get; set; }
        public SizeF AutoScaleDimensions { get; set; }
        public Button? AcceptButton { get; set; }
        public Button? CancelButton { get; set; }

        /// <summary>The form on top of the shared window, which gets its input.</summary>
        public static Form? ActiveForm => Application.TopForm;

        /// <summary>Whether the shared menu window is (or, once destroyed, was last) fullscreen.</summary>
        public static bool IsMenuFullscreen => Application.MenuFullscreen;

        public event EventHandler? Load;
        public event EventHandler? Shown;
        public event FormClosingEventHandler? FormClosing;
        public event FormClosedEventHandler? FormClosed;

        internal Control? FocusedControl => _focused;
        /// <summary>True while the layer's own loop runs this form (not a game loop).</summary>
        internal bool RunningLoop { get; private set; }
        /// <summary>The ComboBox whose drop-down list is open over the form, if any.</summary>
        internal ComboBox? Popup { get; set; }

        protected virtual void OnShown(EventArgs e) => Shown?.Invoke(this, e);
        protected virtual void OnFormClosing(FormClosingEventArgs e) => FormClosing?.Invoke(this, e);
        protected virtual void OnFormClosed(FormClosedEventArgs e) => FormClosed?.Invoke(this, e);
        protected virtual void WndProc(ref Message m) { }

        /// <summary>Tears down the shared menu window, so a game loop can open its own.</summary>
        protected static void DestroySharedSdlWindow() => Application.DestroyWindow();

        /// <summary>
        /// The owner argument is not used. RunLoop does the placement and returns the form's
        /// DialogResult once the loop ends.
        /// </summary>
        public DialogResult ShowDialog(Form owner) => RunLoop(true);

        /// <summary>
        /// The form's loop, entered through Application.Run; Form1 replaces it with the game loop.
        /// </summary>
        internal virtual void RunSDL() => RunLoop(false);

        /// <summary>
        /// Closing a modal form only ends its loop; any other form is also disposed, which is what
        /// ends a custom loop that watches IsDisposed.
        /// </summary>
        public void Close()
        {
            if (IsDisposedCore || _closed) return;
            var closing = new FormClosingEventArgs();
            OnFormClosing(closing);
            // A cancelled close leaves the loop running. On a modal form whose DialogResult is
            // set, the loop calls Close again on every iteration.
            if (closing.Cancel) return;
            _closed = true;
            // A modal form closed while no result is set reports Cancel.
            if (_modal && DialogResult == DialogResult.None) DialogResult = DialogResult.Cancel;
            OnFormClosed(new FormClosedEventArgs());
            // Disposing makes IsDisposedCore true, which also ends RunLoop's while loop.
            if (!_modal) Dispose();
        }

        private DialogResult RunLoop(bool modal)
        {
            var oldContext = SynchronizationContext.Current;
            // While this loop runs, code that reads SynchronizationContext.Current gets
            // Application.SyncContext. The finally block restores the previous context, even after
            // an exception.
            SynchronizationContext.SetSynchronizationContext(Application.SyncContext);
            _modal = modal;
            _closed = false;
            // Clearing a result left from an earlier showing keeps the loop from closing the form
            // at once.
            if (modal) DialogResult = DialogResult.None;
            Application.AddOpenForm(this);
            try
            {
                var client = Application.EnsureWindow();
                // Centring counts the title bar as part of the form. Example: client 800x600,
                // bordered 300x300 form gives X=(800-300)/2=250 and Y=(600-300+26)/2=163, so bar
                // and form span 137..463.
                if (WindowState == FormWindowState.Maximized)
                    SetBounds(0, 0, client.Width, client.Height);
                else if (StartPosition != FormStartPosition.Manual)
                    Location = new Point((client.Width - Width) / 2, (client.Height - Height + TitleBarHeight) / 2);
                HandleCreatedFlag = true;
                RunningLoop = true;
                Visible = true;
                Application.SetWindowTitle(Text);
                // Initial focus is set only if Load did not focus a control. SelectNext(true) then
                // picks the first tab stop.
                Application.Handle(() =>
                {
                    Load?.Invoke(this, EventArgs.Empty);
                    if (_focused == null) SelectNext(true);
                    OnShown(EventArgs.Empty);
                });
                while (!_closed && !IsDisposedCore)
                {
                    // As in WinForms, a result set on a modal form closes it.
                    if (modal && DialogResult != DialogResult.None)
                    {
                        // Close may be cancelled by FormClosing. In that case the loop keeps
                        // pumping and tries again next time.
                        Close();
                        if (_closed) break;
                    }
                    Application.Pump(true);
                }
            }
            finally
            {
                // Undoes every flag and the registration made above, also when Load, Shown or the
                // pump throws.
                Visible = false;
                RunningLoop = false;
                HandleCreatedFlag = false;
                Application.RemoveOpenForm(this);
                SynchronizationContext.SetSynchronizationContext(oldContext);
            }
            // For a non-modal run this is whatever DialogResult held. RunSDL discards it.
            return DialogResult;
        }

        /// <summary>
        /// Only maximized forms follow window resizes. Other forms keep their location and are not
        /// re-centred.
        /// </summary>
        internal void ResizeToWindow(Size client)
        {
            if (WindowState == FormWindowState.Maximized && client != ClientSize)
                SetBounds(0, 0, client.Width, client.Height);
        }

        /// <summary>
        /// A borderless form has no bar drawn, and centring uses its height alone.
        /// </summary>
        private int TitleBarHeight => FormBorderStyle == FormBorderStyle.None ? 0 : TitleHeight;

        /// <summary>Draws a plain frame and title bar around a bordered form, then the form.</summary>
        internal override void PaintTree(SKCanvas canvas)
        {
            if (TitleBarHeight > 0 && Visible)
            {
                using var g = new Graphics(canvas);
                using var frame = new SolidBrush(Color.FromArgb(45, 62, 80));
                // The frame reaches one pixel past the left, right and bottom edges and
                // TitleHeight above. A form at (250,163) sized 300x300 gets a frame at (249,137)
                // sized 302x327.
                g.FillRectangle(frame, Left - 1, Top - TitleHeight, Width + 2, Height + TitleHeight + 1);
                using var title = new SolidBrush(Color.White);
                g.DrawString(Text, Font, title, Left + 8, Top - TitleHeight + 5);
            }
            base.PaintTree(canvas);
            // The drop-down is painted after the control tree so it lies over the other controls.
            // Translating to the form's origin lets PaintDropDown draw in form coordinates.
            if (Popup != null && Visible)
            {
                canvas.Save();
                canvas.Translate(Left, Top);
                using (var g = new Graphics(canvas)) Popup.PaintDropDown(g);
                canvas.Restore();
            }
        }

        // ---- Focus ----

        internal void SetFocus(Control? control)
        {
            if (_focused == control) return;
            var old = _focused;
            // _focused is updated before the events fire, so handlers already see the new
            // FocusedControl.
            _focused = control;
            old?.OnLostFocus();
            control?.OnGotFocus();
        }

        /// <summary>
        /// Depth-first, parent before children. A container's children are searched even when the
        /// container itself is not a tab stop.
        /// </summary>
        private void Collect(Control parent, List<Control> into)
        {
            foreach (Control c in parent.Controls)
            {
                if (c.CanSelect && c.TabStop) into.Add(c);
                Collect(c, into);
            }
        }

        /// <summary>Moves the focus to the next (or previous) selectable control, in tree order.</summary>
        internal void SelectNext(bool forward)
        {
            var all = new List<Control>();
            Collect(this, all);
            if (all.Count == 0) return;
            // IndexOf gives -1 when the focused control is not in the list. Forward then yields 0,
            // backward yields the last entry.
            int i = _focused != null ? all.IndexOf(_focused) : -1;
            // Wraps at both ends. With 3 controls, forward from 2 gives 0 and backward from 0
            // gives 2.
            i = forward ? (i + 1) % all.Count : (i <= 0 ? all.Count - 1 : i - 1);
            SetFocus(all[i]);
        }

        // ---- Input dispatch (the SDL pump calls these; points are in window coordinates) ----

        private bool _suppressText;
        private Control? _capture;

        internal void RaiseKeyDown(Keys keyData)
        {
            var e = new KeyEventArgs(keyData);
            ModifierState = e.Modifiers;
            // Only a focused control that can still be selected receives keys.
            var target = _focused != null && _focused.CanSelect ? _focused : null;
            // When the drop-down consumes the key, nobody else sees it and _suppressText keeps its
            // previous value.
            if (Popup != null && Popup.DropDownKey(e)) return;
            // The form sees the key first with KeyPreview, or when nothing is focused. Setting
            // Handled there keeps it from the focused control.
            if (KeyPreview || target == null) OnKeyDown(e);
            if (!e.Handled && target != null) target.OnKeyDown(e);
            if (!e.Handled) ProcessDialogKey(e);
            // Remembers SuppressKeyPress so the text event from the same key press can be dropped.
            _suppressText = e.SuppressKeyPress;
        }

        private void ProcessDialogKey(KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.Tab:
                    // Shift+Tab moves backward.
                    SelectNext((e.Modifiers & Keys.Shift) == 0);
                    break;
                case Keys.Return:
                    AcceptButton?.PerformClick();
                    break;
                case Keys.Escape:
                    CancelButton?.PerformClick();
                    break;
            }
        }

        internal void RaiseKeyUp(Keys keyData)
        {
            var e = new KeyEventArgs(keyData);
            ModifierState = e.Modifiers;
            var target = _focused != null && _focused.CanSelect ? _focused : null;
            if (KeyPreview || target == null) OnKeyUp(e);
            if (!e.Handled && target != null) target.OnKeyUp(e);
        }

        internal void RaiseTextInput(string text)
        {
            // Drops exactly one text event after a suppressed key, then resumes.
            if (_suppressText)
            {
                _suppressText = false;
                return;
            }
            if (_focused != null && _focused.CanSelect) _focused.OnTextInput(text);
        }

        /// <summary>
        /// Descends one level per pass. Each pass subtracts the container's scroll offset, takes
        /// the first visible child in Controls order that contains the point, and converts the
        /// point to that child's coordinates. Disabled controls can be returned; callers check
        /// Enabled. Returns the form itself when no child matches.
        /// </summary>
        private Control HitTest(Point window)
        {
            Control target = this;
            var p = new Point(window.X - Left, window.Y - Top);
            bool found = true;
            while (found)
            {
                found = false;
                var offset = target.ScrollOffset;
                p = new Point(p.X - offset.X, p.Y - offset.Y);
                foreach (Control c in target.Controls)
                {
                    if (c.Visible && c.Bounds.Contains(p))
                    {
                        target = c;
                        p = new Point(p.X - c.Left, p.Y - c.Top);
                        found = true;
                        break;
                    }
                }
            }
            return target;
        }

        private static MouseEventArgs ArgsFor(Control c, Point window, MouseButtons button, int clicks, int delta)
        {
            var p = c.PointToClient(window);
            return new MouseEventArgs(button, clicks, p.X, p.Y, delta);
        }

        internal void RaiseMouseMove(Point window)
        {
            MousePosition = window;
            // The control that got the button press keeps receiving moves, even outside its
            // bounds, until the button is released.
            var target = _capture ?? HitTest(window);
            Application.SetPointerShape(target.Cursor);
            if (target.Enabled) target.OnMouseMove(ArgsFor(target, window, MouseButtons, 0, 0));
            Invalidate();
        }

        internal void RaiseMouseDown(Point window, MouseButtons button, int clicks)
        {
            MousePosition = window;
            MouseButtons = button;
            // An open drop-down takes the click, with no capture or focus change.
            if (Popup != null)
            {
                Popup.DropDownClick(PointToClient(window));
                return;
            }
            var target = HitTest(window);
            // Clicking a disabled control sets no capture, so the matching MouseUp does nothing.
            if (!target.Enabled) return;
            _capture = target;
            if (target.CanSelect) SetFocus(target);
            target.RaiseMouseDown(ArgsFor(target, window, button, clicks, 0));
            Invalidate();
        }

        internal void RaiseMouseUp(Point window, MouseButtons button, int clicks)
        {
            MousePosition = window;
            MouseButtons = MouseButtons.None;
            // _capture is null when the press went to the drop-down or a disabled control.
            var target = _capture;
            _capture = null;
            Invalidate();
            if (target == null || !target.Enabled) return;
            var e = ArgsFor(target, window, button, clicks, 0);
            target.OnMouseUp(e);
            // Click events fire only if the release happens over the control that got the press.
            // Pressing a button and dragging off it raises MouseUp but no Click.
            if (HitTest(window) != target) return;
            // Click fires for the left button only. MouseClick fires for any button, and
            // DoubleClick follows them when clicks is 2 or more.
            if (button == MouseButtons.Left) target.OnClick(EventArgs.Empty);
            target.OnMouseClick(e);
            if (clicks >= 2) target.OnDoubleClick(e);
        }

        /// <summary>The wheel goes to the control under the pointer, then up to a parent that scrolls.</summary>
        internal void RaiseMouseWheel(Point window, int delta)
        {
            if (Popup != null)
            {
                Popup.DropDownWheel(delta);
                return;
            }
            // Bubbles up the parent chain until a control's OnMouseWheel returns true. Disabled
            // controls are skipped, but their parents are still tried.
            for (Control? c = HitTest(window); c != null; c = c.Parent)
                if (c.Enabled && c.OnMouseWheel(ArgsFor(c, window, MouseButtons.None, 0, delta))) break;
            Invalidate();
        }
    }

    /// <summary>A small modal question box drawn like the classic dialogs.</summary>
    public static class MessageBox
    {
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons)
        {
            // StartPosition is not Manual, so RunLoop centres the box. The using block disposes it
            // after ShowDialog returns, because closing a modal form does not dispose it.
            using var box = new Form
            {
                Text = caption,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                ClientSize = new Size(380, 130),
            };
            box.Controls.Add(new Label { Text = text, Location = new Point(16, 14), Size = new Size(348, 64) });
            // YesNoCancel gets the same two buttons as YesNo.
            bool yesNo = buttons == MessageBoxButtons.YesNo || buttons == MessageBoxButtons.YesNoCancel;
            var first = new Button { Text = yesNo ? "Yes" : "OK", DialogResult = yesNo ? DialogResult.Yes : DialogResult.OK, Location = new Point(204, 92) };
            var second = new Button { Text = yesNo ? "No" : "Cancel", DialogResult = yesNo ? DialogResult.No : DialogResult.Cancel, Location = new Point(290, 92) };
            box.Controls.Add(first);
            if (buttons != MessageBoxButtons.OK) box.Controls.Add(second);
            box.AcceptButton = first;
            // With OK alone, Escape also presses the OK button.
            box.CancelButton = buttons != MessageBoxButtons.OK ? second : first;
            return box.ShowDialog(box);
        }
    }
}
