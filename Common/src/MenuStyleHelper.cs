/*
 * Paints menu windows and wires up their controls and input. The form background is a cached box
 * image, or a gradient if the image is missing, with animated scan beam, scanline, flicker and
 * waver effects clipped to the inner panel. DrawCrtEffect draws the same effects over any
 * rectangle. Every effect is derived from time elapsed since one shared start instant, so all
 * surfaces animate in phase as long as something keeps repainting them, which
 * EnableBackgroundAnimation does with a timer. Buttons are painted from the same cached image, and
 * SetupMenuNavigation attaches keyboard handlers plus two controller polling timers that move
 * focus among those buttons.
 */
using System.Drawing.Drawing2D;
using Common.Input;

namespace Common
{
    public static class MenuStyleHelper
    {
        /// <summary>
        /// Shared by the form background and every styled button. It stays null when the file is
        /// absent.
        /// </summary>
        private static Bitmap? _boxImage;
        /// <summary>
        /// Set before the file check, so a missing file is looked for once only and never retried.
        /// </summary>
        private static bool _boxImageLoadAttempted;
        /// <summary>
        /// Captured when the type initialises. Every effect computes its time from here, which
        /// keeps form and control effects in step.
        /// </summary>
        private static readonly DateTime _animStartTime = DateTime.UtcNow;
        
        // Box image margins (as fraction of image size)
        private const float BorderLeft = 0.015f;
        private const float BorderRight = 0.015f;
        private const float BorderTop = 0.04f;
        private const float BorderBottom = 0.04f;


        /// <summary>
        /// Gets the ViewPortBox.png image, loading it once and caching.
        /// Returns null if the image doesn't exist.
        /// </summary>
        private static Bitmap? GetBoxImage()
        {
            // Only the first call touches the disk; later calls return the cached result, even if
            // it is null.
            if (!_boxImageLoadAttempted)
            {
                _boxImageLoadAttempted = true;
                // The path is relative, so it resolves against the process's current working
                // directory.
                string boxPath = Path.Combine("Textures", "Misc", "ViewPortBox.png");
                if (File.Exists(boxPath))
                {
                    _boxImage = new Bitmap(boxPath);
                    // Make the image's top-left pixel color transparent
                    var transparent = _boxImage.GetPixel(0, 0);
                    // Every pixel matching the corner colour becomes transparent, not just the
                    // outer border.
                    _boxImage.MakeTransparent(transparent);
                }
            }
            return _boxImage;
        }

        /// <summary>
        /// Draws the ViewPortBox.png image to fill the form background,
        /// or falls back to a dark gradient if the image isn't available.
        /// </summary>
        public static void DrawFormBackground(Graphics g, int w, int h)
        {
            var box = GetBoxImage();
            if (box != null)
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                // The image is stretched to the full size without keeping its aspect ratio.
                g.DrawImage(box, 0, 0, w, h);
            }
            else
            {
                using var brush = new LinearGradientBrush(
                    new Rectangle(0, 0, w, h),
                    Color.FromArgb(255, 10, 25, 40), Color.FromArgb(255, 20, 50, 60),
                    LinearGradientMode.ForwardDiagonal);
                g.FillRectangle(brush, 0, 0, w, h);
            }

            // Runs in both branches so the effects always sit on top of whichever background was
            // drawn.
            DrawInnerFrameEffects(g, w, h);
        }

        /// <summary>
        /// Draws CRT-style scanline, scan beam, and flicker effects on the inner
        /// panel border area so they don't obscure text content.
        /// </summary>
        private static void DrawInnerFrameEffects(Graphics g, int w, int h)
        {
            double t = (DateTime.UtcNow - _animStartTime).TotalSeconds;

            int left = (int)(w * BorderLeft);
            int top = (int)(h * BorderTop);
            // The inner width and height leave out both margins. With 800 by 600 the panel is
            // 12,24 sized 776 by 552.
            int innerW = w - left - (int)(w * BorderRight);
            int innerH = h - top - (int)(h * BorderBottom);
            var inner = new Rectangle(left, top, innerW, innerH);

            // Clip to inner panel so effects don't cover text
            var oldClip = g.Clip;
            // The previous clip is restored at the end; without that, later painting would stay
            // confined to the panel.
            g.SetClip(inner);

            int innerX = left;
            int innerY = top;

            // --- Scan beam (sweeps downward, spread across inner panel) ---
            const float beamPeriod = 6f; // 6 seconds per sweep
            // Phase runs 0 to 1 every six seconds. At t = 9, 9 % 6 = 3, so the phase is 0.5 and
            // the beam centre sits halfway down the panel. Near the ends the band extends past the
            // panel and the clip trims it.
            float beamPhase = (float)(t % beamPeriod) / beamPeriod;
            float beamCenterY = innerY + innerH * beamPhase;
            // With innerH 552 the half height is about 33 px, giving a band about 66 px tall.
            float beamHalf = innerH * 0.06f;

            using (var beamBrush = new LinearGradientBrush(
                new RectangleF(innerX, beamCenterY - beamHalf, innerW, beamHalf * 2),
                Color.FromArgb(0, 0, 200, 180),
                Color.FromArgb(35, 0, 220, 200),
                LinearGradientMode.Vertical))
            {
                // The blend overrides the two constructor colours so alpha goes 0, 35, 0 and the
                // beam fades out at both edges.
                var blend = new ColorBlend(3);
                blend.Positions = new float[] { 0f, 0.5f, 1f };
                blend.Colors = new Color[]
                {
                    Color.FromArgb(0, 0, 200, 180),
                    Color.FromArgb(35, 0, 220, 200),
                    Color.FromArgb(0, 0, 200, 180)
                };
                beamBrush.InterpolationColors = blend;
                g.FillRectangle(beamBrush, innerX, beamCenterY - beamHalf, innerW, beamHalf * 2);
            }

            // --- Scanlines (horizontal dark bands) ---
            int scanInterval = Math.Max(3, innerH / 250);
            using (var scanPen = new Pen(Color.FromArgb(12, 0, 0, 0), 1f))
            {
                for (int y = innerY; y < innerY + innerH; y += scanInterval)
                    g.DrawLine(scanPen, innerX, y, innerX + innerW, y);
            }

            // --- Interlace flicker (subtle brightness variation) ---
            using (var flickerBrush = new SolidBrush(Color.FromArgb(
                (int)Math.Clamp(8f + 6f * (float)Math.Sin(t * 1.2), 0, 25), 0, 180, 160)))
            {
                g.FillRectangle(flickerBrush, inner);
            }

            // --- Horizontal micro-waver (rare, subtle) ---
            double wiggle = Math.Sin(t * 3.7) * Math.Sin(t * 2.3);
            if (wiggle > 0.85)
            {
                using (var wiggleBrush = new SolidBrush(Color.FromArgb(
                    (int)((wiggle - 0.85) / 0.15 * 18), 200, 255, 240)))
                {
                    // 0.3 + 0.4·sin spans -0.1 to 0.7 of the height, so the streak can start above
                    // the panel, where the clip hides it. Its height is 1.2% of the panel.
                    float wy = innerY + innerH * (0.3f + 0.4f * (float)Math.Sin(t * 7.1));
                    float wh = innerH * 0.012f;
                    g.FillRectangle(wiggleBrush, innerX, wy, innerW, wh);
                }
            }

            g.Clip = oldClip;
        }

        /// <summary>
        /// Applies CRT-style effects to a specific rectangular area:
        /// scanline pulse, interlace flicker, color tint, and micro-warp.
        /// Call LATE in paint (after other drawing) so effects overlay content.
        /// Safe to call on any control (text box, list view, etc.).
        /// </summary>
        public static void DrawCrtEffect(Graphics g, Rectangle rect)
        {
            // Empty or negative sizes return before the clip is changed, so nothing needs
            // restoring.
            if (rect.Width <= 0 || rect.Height <= 0) return;

            // Uses the same start instant as the form background, so a control's beam lines up in
            // phase with the form's.
            double t = (DateTime.UtcNow - _animStartTime).TotalSeconds;

            // Clip to the target rect so effects are fully contained
            var oldClip = g.Clip;
            g.SetClip(rect);

            int x = rect.X, y = rect.Y;
            int w = rect.Width, h = rect.Height;

            // --- Scan beam (sweeps downward) ---
            const float beamPeriod = 6f;
            float beamPhase = (float)(t % beamPeriod) / beamPeriod;
            float beamCenterY = y + h * beamPhase;
            float beamHalf = h * 0.06f;

            using (var beamBrush = new LinearGradientBrush(
                new RectangleF(x, beamCenterY - beamHalf, w, beamHalf * 2),
                Color.FromArgb(0, 0, 200, 180),
                Color.FromArgb(35, 0, 220, 200),
                LinearGradientMode.Vertical))
            {
                var blend = new ColorBlend(3);
                blend.Positions = new float[] { 0f, 0.5f, 1f };
                blend.Colors = new Color[]
                {
                    Color.FromArgb(0, 0, 200, 180),
                    Color.FromArgb(35, 0, 220, 200),
                    Color.FromArgb(0, 0, 200, 180)
                };
                beamBrush.InterpolationColors = blend;
                g.FillRectangle(beamBrush, x, beamCenterY - beamHalf, w, beamHalf * 2);
            }

            // --- Scanlines ---
            int scanInterval = Math.Max(3, h / 60);
            using (var scanPen = new Pen(Color.FromArgb(12, 0, 0, 0), 1f))
            {
                for (int py = y; py < y + h; py += scanInterval)
                    g.DrawLine(scanPen, x, py, x + w, py);
            }

            // --- Flicker ---
            using (var flickerBrush = new SolidBrush(Color.FromArgb(
                (int)Math.Clamp(8f + 6f * (float)Math.Sin(t * 1.2), 0, 25), 0, 180, 160)))
            {
                // The flicker tint covers the whole rectangle, including any text already drawn
                // there.
                g.FillRectangle(flickerBrush, rect);
            }

            // --- Micro-waver ---
            double wiggle = Math.Sin(t * 3.7) * Math.Sin(t * 2.3);
            if (wiggle > 0.85)
            {
                using (var wiggleBrush = new SolidBrush(Color.FromArgb(
                    (int)((wiggle - 0.85) / 0.15 * 18), 200, 255, 240)))
                {
                    float wy = y + h * (0.3f + 0.4f * (float)Math.Sin(t * 7.1));
                    float wh = h * 0.012f;
                    g.FillRectangle(wiggleBrush, x, wy, w, wh);
                }
            }

            g.Clip = oldClip;
        }

        public static Button CreateStyledButton(string text)
        {
            // The flat style and transparent colours only matter underneath; the Paint handler
            // below draws the whole face itself.
            var btn = new Button
            {
                Text = text,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 18, FontStyle.Bold, GraphicsUnit.Pixel),
                ForeColor = Color.FromArgb(200, 210, 220),
                BackColor = Color.Transparent,
                FlatAppearance =
                {
                    BorderColor = Color.FromArgb(0, 0, 0, 0),
                    BorderSize = 0,
                    MouseOverBackColor = Color.Transparent,
                    MouseDownBackColor = Color.Transparent
                },
                Cursor = Cursors.Hand
            };
            // Focus changes trigger a repaint so the highlight follows keyboard and controller
            // focus.
            btn.GotFocus += (s, _) => ((Control)s!).Invalidate();
            btn.LostFocus += (s, _) => ((Control)s!).Invalidate();

            btn.Paint += (sender, e) =>
            {
                var b = (Button)sender!;
                var g = e.Graphics;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                
                var box = GetBoxImage();
                if (box != null)
                {
                    g.DrawImage(box, 0, 0, b.Width, b.Height);
                }
                else
                {
                    using (var bgBrush = new SolidBrush(Color.FromArgb(30, 55, 75)))
                    {
                        g.FillRectangle(bgBrush, 0, 0, b.Width, b.Height);
                    }
                }

                // Hover is read from the global mouse position at paint time, converted to button
                // coordinates. No mouse enter or leave handlers are added, so hover shows only
                // when the button repaints.
                bool hovered = b.ClientRectangle.Contains(b.PointToClient(Control.MousePosition));
                bool focused = b.Focused;
                if (hovered || focused)
                {
                    // Pressed needs the left button down while hovered. It raises the overlay
                    // alpha from 100 to 140.
                    bool pressed = (Control.MouseButtons & MouseButtons.Left) != 0 && hovered;
                    using (var brush = new SolidBrush(Color.FromArgb(pressed ? 140 : 100, 60, 180, 220)))
                    {
                        g.FillRectangle(brush, 0, 0, b.Width, b.Height);
                    }
                }

                SizeF textSize = g.MeasureString(b.Text, b.Font);
                // Centres the measured text; for a 200 px wide button and 80 px of text, textX is
                // 60.
                float textX = (b.Width - textSize.Width) / 2;
                float textY = (b.Height - textSize.Height) / 2;
                using (var textBrush = new SolidBrush(b.ForeColor))
                {
                    g.DrawString(b.Text, b.Font, textBrush, textX, textY);
                }
            };

            return btn;
        }

        public static void SetupMenuNavigation(Form form, params Button[] buttons)
        {
            // Convenience overload with buttons only and no list boxes.
            SetupMenuNavigation(form, buttons, Array.Empty<ListBox>());
        }

        public static void SetupMenuNavigation(Form form, Button[] buttons, params ListBox[] lists)
        {
            // With nothing to navigate, no handlers or timers are attached.
            if (buttons.Length == 0 && lists.Length == 0) return;

            // Build all-focusable list for Tab
            var allFocusable = new List<Control>();
            // Lists are added before buttons, which fixes the Tab cycle order.
            allFocusable.AddRange(lists);
            allFocusable.AddRange(buttons);

            // Initial focus goes to the first list if any exist, otherwise the first button.
            form.Shown += (_, _) => { if (allFocusable.Count > 0) allFocusable[0].Focus(); };

            // Suppresses auto-repeat. A KeyDown for a key already held is swallowed until its
            // KeyUp removes it. This check runs before the TextBox check below, so it applies to
            // every key.
            var _heldKeys = new HashSet<Keys>();
            // Lets the form's handlers see keys before the focused control does.
            form.KeyPreview = true;
            form.KeyDown += (_, e) =>
            {
                if (_heldKeys.Contains(e.KeyCode))
                {
                    e.Handled = true; e.SuppressKeyPress = true;
                    return;
                }
                _heldKeys.Add(e.KeyCode);

                // Check if a list is focused (yield arrows to the ListBox)
                bool listFocused = false;
                foreach (var lv in lists)
                    if (lv.Focused) { listFocused = true; break; }

                // Check if a TextBox is focused — don't steal focus from it
                Control? activeControl = null;
                // Only direct children of the form are checked. A focused control inside a
                // container leaves activeControl null.
                foreach (Control c in form.Controls)
                    if (c.Focused) { activeControl = c; break; }
                if (activeControl is TextBox) return;

                // Tab navigates between all focusable controls (lists first, then buttons)
                if (e.KeyCode == Keys.Tab)
                {
                    // An unknown focus gives -1, so Tab goes to the first control and Shift+Tab to
                    // the last. With three controls, Tab from index 2 wraps to 0.
                    int idx = activeControl != null ? allFocusable.IndexOf(activeControl) : -1;
                    int next;
                    if (e.Modifiers.HasFlag(Keys.Shift))
                        next = idx <= 0 ? allFocusable.Count - 1 : idx - 1;
                    else
                        next = idx >= allFocusable.Count - 1 ? 0 : idx + 1;
                    allFocusable[next].Focus();
                    e.Handled = true; e.SuppressKeyPress = true;
                    return;
                }

                // Don't steal navigation keys from focused lists
                if (listFocused)
                    return;

                // The index is -1 when no button has focus; MoveFocus then lands on the first
                // button going down and the last going up.
                int focusedIndex = GetFocusedIndex(buttons);

                switch (e.KeyCode)
                {
                    case Keys.Up: case Keys.W:
                        MoveFocus(buttons, focusedIndex, -1);
                        e.Handled = true;
                        break;
                    case Keys.Down: case Keys.S:
                        MoveFocus(buttons, focusedIndex, 1);
                        e.Handled = true;
                        break;
                    case Keys.Return: case Keys.Space:
                        // Clicks only when a button has focus, but the key is marked handled
                        // either way.
                        if (focusedIndex >= 0) buttons[focusedIndex].PerformClick();
                        e.Handled = true;
                        break;
                }
            };
            // Releasing a key re-enables its next KeyDown.
            form.KeyUp += (_, e) => _heldKeys.Remove(e.KeyCode);

            // --- Gamepad abstraction timer ---

            uint _prevButtons = 0;
            bool _wasActive = false;
            // Controller 0 is polled every 100 ms.
            var pollTimer = new System.Windows.Forms.Timer { Interval = 100 };
            // Initialize to current state so held-from-launch buttons don't fire
            if (XInput.GetState(0, out var initGp))
                _prevButtons = initGp.Gamepad.Buttons;

            pollTimer.Tick += (_, _) =>
            {
                // When the controller cannot be read, the previous state is cleared, so buttons
                // held on reconnect count as new presses.
                if (!XInput.GetState(0, out var state))
                {
                    _prevButtons = 0;
                    return;
                }

                ushort current = state.Gamepad.Buttons;

                // Edge detection: fire once per new press
                ushort pressed = (ushort)(current & ~_prevButtons);
                // Updated before the active-form check, so presses made while another window is on
                // top are consumed rather than replayed later.
                _prevButtons = current;

                if (!PadInputReaches(form, ref _wasActive)) return;

                int focusedIndex = GetFocusedIndex(buttons);

                // D-pad up/down moves focus
                if ((pressed & XInputGamepad.DPadUp) != 0)
                    MoveFocus(buttons, focusedIndex, -1);
                else if ((pressed & XInputGamepad.DPadDown) != 0)
                    MoveFocus(buttons, focusedIndex, 1);

                // A button → PerformClick
                if ((pressed & XInputGamepad.A) != 0 && focusedIndex >= 0)
                    buttons[focusedIndex].PerformClick();

                // B button → DialogResult = Cancel
                if ((pressed & XInputGamepad.B) != 0)
                {
                    // B cancels and closes whichever form this was attached to.
                    form.DialogResult = DialogResult.Cancel;
                    form.Close();
                }
            };

            // Stick-based stepping, once per push
            bool _stickUp = false, _stickDown = false;
            // Focus moves only when the stick crosses into a direction, not while it is held
            // there.
            var stickTimer = new System.Windows.Forms.Timer { Interval = 100 };
            stickTimer.Tick += (_, _) =>
            {
                if (!XInput.GetState(0, out var state)) { _stickUp = _stickDown = false; return; }

                bool up = XInput.IsThumbUp(state.Gamepad.ThumbLY);
                bool down = XInput.IsThumbDown(state.Gamepad.ThumbLY);
                int focusedIndex = GetFocusedIndex(buttons);

                if (up && !_stickUp)
                    MoveFocus(buttons, focusedIndex, -1);
                if (down && !_stickDown)
                    MoveFocus(buttons, focusedIndex, 1);

                _stickUp = up;
                _stickDown = down;
            };

            pollTimer.Start();
            stickTimer.Start();

            // Both timers are stopped and disposed with the form so they don't keep firing after
            // it closes.
            form.FormClosed += (_, _) =>
            {
                pollTimer.Stop(); pollTimer.Dispose();
                stickTimer.Stop(); stickTimer.Dispose();
            };
        }

        /// <summary>
        /// Pad presses count only while the form is on top on this tick and was on the previous
        /// one, so a press meant for a dialog over it, or the one that closed that dialog, is not
        /// read by the form too.
        /// </summary>
        internal static bool PadInputReaches(Form form, ref bool wasActive)
        {
            // If a dialog closes on tick n, the form becomes active on tick n+1 with wasActive
            // still false and ignores that tick; input reaches it from tick n+2.
            bool active = Form.ActiveForm == form;
            bool reaches = active && wasActive;
            wasActive = active;
            return reaches;
        }

        private static int GetFocusedIndex(Button[] buttons)
        {
            // Returns the first focused button, or -1 when none has focus.
            for (int i = 0; i < buttons.Length; i++)
                if (buttons[i].Focused) return i;
            return -1;
        }

        private static void MoveFocus(Button[] buttons, int current, int direction)
        {
            // An empty array has nothing to focus.
            if (buttons.Length == 0) return;
            int next = current + direction;
            // Wraps both ways: stepping up from 0 goes to the last button, stepping down from the
            // last goes to 0.
            if (next < 0) next = buttons.Length - 1;
            if (next >= buttons.Length) next = 0;

            // Skips disabled buttons, stepping at most Length times. If every button is disabled,
            // Focus is called on whichever index the loop ends on.
            for (int i = 0; i < buttons.Length && !buttons[next].Enabled; i++)
            {
                next += direction;
                if (next < 0) next = buttons.Length - 1;
                if (next >= buttons.Length) next = 0;
            }

            buttons[next].Focus();
        }

        /// <summary>
        /// Adds a 30fps repaint timer so scanline/flicker effects animate smoothly.
        /// Call from each menu form constructor after InitializeComponent.
        /// </summary>
        public static void EnableBackgroundAnimation(Form form)
        {
            // 33 ms gives about 30 repaints per second. Because every effect is computed from
            // elapsed time, each repaint advances the animation.
            var timer = new System.Windows.Forms.Timer { Interval = 33 };
            timer.Tick += (_, _) => form.Invalidate();
            timer.Start();
            // The timer holds a reference to the form, so it is stopped and disposed when the form
            // closes.
            form.FormClosed += (_, _) => { timer.Stop(); timer.Dispose(); };
        }
    }
}
