using System.Collections;
using System.Drawing.Drawing2D;

namespace System.Windows.Forms
{
    public class FlatButtonAppearance
    {
        /// <summary>
        /// Empty colours mean "use the default": ForeColor for the border, and the built-in hover
        /// and press look for the fills.
        /// </summary>
        public Color BorderColor { get; set; } = Color.Empty;
        public int BorderSize { get; set; } = 1;
        public Color MouseOverBackColor { get; set; } = Color.Empty;
        public Color MouseDownBackColor { get; set; } = Color.Empty;
    }

    public class Button : Control
    {
        protected override Size DefaultSize => new Size(75, 23);

        public FlatStyle FlatStyle { get; set; }
        public FlatButtonAppearance FlatAppearance { get; } = new FlatButtonAppearance();
        public DialogResult DialogResult { get; set; }
        public ContentAlignment TextAlign { get; set; } = ContentAlignment.MiddleCenter;

        public void PerformClick()
        {
            if (Enabled) OnClick(EventArgs.Empty);
        }

        /// <summary>A button with a DialogResult hands it to its form, which closes a modal form.</summary>
        internal override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            // Click handlers run first, and then the form receives the result.
            if (DialogResult != DialogResult.None && FindForm() is Form form) form.DialogResult = DialogResult;
        }

        internal override void DefaultKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return)
            {
                PerformClick();
                e.Handled = true;
            }
        }

        internal override void PaintDefault(Graphics g)
        {
            bool hovered = ClientRectangle.Contains(PointToClient(MousePosition));
            // A press counts only while the pointer is over the button, so dragging off shows it
            // released.
            bool pressed = hovered && MouseButtons == MouseButtons.Left;
            Color fill, border;
            int borderSize = 1;
            if (FlatStyle == FlatStyle.Flat)
            {
                fill = pressed && !FlatAppearance.MouseDownBackColor.IsEmpty ? FlatAppearance.MouseDownBackColor
                    : hovered && !FlatAppearance.MouseOverBackColor.IsEmpty ? FlatAppearance.MouseOverBackColor
                    : hovered ? Color.FromArgb(40, 255, 255, 255) : Color.Empty;
                border = FlatAppearance.BorderColor.IsEmpty ? ForeColor : FlatAppearance.BorderColor;
                borderSize = FlatAppearance.BorderSize;
            }
            else
            {
                fill = pressed ? Color.FromArgb(204, 228, 247) : hovered ? Color.FromArgb(229, 241, 251) : Color.FromArgb(225, 225, 225);
                border = hovered || Focused ? Color.FromArgb(0, 120, 215) : Color.FromArgb(173, 173, 173);
            }
            if (!fill.IsEmpty)
            {
                using var brush = new SolidBrush(fill);
                g.FillRectangle(brush, 0, 0, Width, Height);
            }
            // In flat style the focus cue is a border of at least 2 pixels.
            if (Focused && FlatStyle == FlatStyle.Flat) borderSize = Math.Max(borderSize, 2);
            // A zero border size or a fully transparent colour, such as Color.Empty, draws no
            // border.
            if (borderSize > 0 && border.A > 0)
            {
                using var pen = new Pen(border, borderSize);
                // A pen strokes centred on the path, so the rectangle is inset by half the pen
                // width. This keeps the whole border inside the control. With width 2 the
                // rectangle starts at 1 and is Width - 2 wide.
                g.DrawRectangle(pen, borderSize / 2f, borderSize / 2f, Width - borderSize, Height - borderSize);
            }
            DrawText(g, Text, new Rectangle(2, 2, Width - 4, Height - 4), TextAlign, ForeColor);
        }
    }

    public class Label : Control
    {
        internal override bool Selectable => false;
        public ContentAlignment TextAlign { get; set; } = ContentAlignment.TopLeft;

        internal override Size PreferredSize
        {
            get
            {
                // An empty label is measured as a space, so it keeps the height of one line.
                var s = MeasureGraphics.MeasureString(Text.Length > 0 ? Text : " ", Font);
                return new Size((int)Math.Ceiling(s.Width) + Padding.Left + Padding.Right,
                    (int)Math.Ceiling(s.Height) + Padding.Top + Padding.Bottom);
            }
        }

        internal override void PaintDefault(Graphics g)
        {
            var rect = new Rectangle(Padding.Left, Padding.Top, Width - Padding.Left - Padding.Right, Height - Padding.Top - Padding.Bottom);
            DrawText(g, Text, rect, TextAlign, ForeColor);
        }
    }

    public class TextBox : Control
    {
        private int _caret, _scrollY;

        protected override Size DefaultSize => new Size(100, 23);
        internal override Color DefaultBackColor => Color.White;

        public bool Multiline { get; set; }
        public bool ReadOnly { get; set; }
        /// <summary>A single-line box then shows a dot for each character.</summary>
        public bool UseSystemPasswordChar { get; set; }
        public BorderStyle BorderStyle { get; set; } = BorderStyle.Fixed3D;
        public ScrollBars ScrollBars { get; set; }

        public override string Text
        {
            get => base.Text;
            set
            {
                base.Text = value;
                // Any assignment to Text, from outside or from editing, leaves the caret at the
                // end. This keeps _caret within Text.Length, which the Substring in painting
                // relies on.
                _caret = base.Text.Length;
            }
        }

        internal override void OnTextInput(string text)
        {
            if (ReadOnly) return;
            // Setting Text moves the caret to the end, so the caret is saved first and put back
            // just after the inserted text.
            int caret = _caret;
            Text = Text.Insert(caret, text);
            _caret = caret + text.Length;
        }

        internal override void DefaultKeyDown(KeyEventArgs e)
        {
            int caret = _caret;
            string text = Text;
            switch (e.KeyCode)
            {
                case Keys.Left: caret = Math.Max(0, caret - 1); break;
                case Keys.Right: caret = Math.Min(text.Length, caret + 1); break;
                case Keys.Home: caret = 0; break;
                case Keys.End: caret = text.Length; break;
                case Keys.Up: _scrollY = Math.Max(0, _scrollY - LineHeight); break;
                case Keys.Down: _scrollY += LineHeight; break;
                case Keys.Back when !ReadOnly && caret > 0:
                    Text = text.Remove(--caret, 1);
                    break;
                case Keys.Delete when !ReadOnly && caret < text.Length:
                    Text = text.Remove(caret, 1);
                    break;
                case Keys.Return when Multiline && !ReadOnly:
                    OnTextInput("\r\n");
                    caret = _caret;
                    break;
                default:
                    // Unhandled keys leave e.Handled false and skip the repaint.
                    return;
            }
            _caret = caret;
            e.Handled = true;
            Invalidate();
        }

        private int LineHeight => (int)Math.Ceiling(Font.GetHeight(MeasureGraphics));

        internal override bool OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            if (!Multiline) return false;
            // Each wheel notch scrolls three lines, whatever the size of the delta. A single-line
            // box reports the wheel as not handled.
            _scrollY = Math.Max(0, _scrollY - Math.Sign(e.Delta) * 3 * LineHeight);
            return true;
        }

        internal override void PaintDefault(Graphics g)
        {
            if (!Enabled)
            {
                using var gray = new SolidBrush(Color.FromArgb(240, 240, 240));
                g.FillRectangle(gray, 0, 0, Width, Height);
            }
            using var brush = new SolidBrush(Enabled ? ForeColor : Color.Gray);
            int lineHeight = LineHeight;
            if (Multiline)
            {
                // 3 pixels of margin on each side, plus 12 more kept clear for the scroll bar when
                // one is shown.
                int textWidth = Width - 6 - (ScrollBars != ScrollBars.None ? 12 : 0);
                var full = g.MeasureString(Text, Font, textWidth);
                // Down scrolls without limit and this clamps it to the content. For example, a
                // text 200 high in a box 100 high can scroll up to 106, which includes the 3-pixel
                // margins. Text shorter than the box gives 0.
                _scrollY = Math.Max(0, Math.Min(_scrollY, (int)full.Height - Height + 6));
                // The layout height is one line taller than the measured text, so the last line is
                // not clipped by rounding.
                g.DrawString(Text, Font, brush, new RectangleF(3, 3 - _scrollY, textWidth, full.Height + lineHeight));
                if (ScrollBars != ScrollBars.None && full.Height > Height)
                    DrawScrollBar(g, Width - 10, Height, _scrollY, (int)full.Height);
            }
            else
            {
                string shown = UseSystemPasswordChar ? new string('\u25CF', Text.Length) : Text;
                // The caret position is measured on the shown string, so in password mode it sits
                // after the dots rather than after the real characters.
                float caretX = g.MeasureString(shown.Substring(0, _caret), Font).Width;
                // The text scrolls sideways only once the caret passes the right edge. For
                // example, caretX 150 in a box 100 wide gives a shift of 58.
                float shift = Math.Max(0, caretX - (Width - 8));
                float y = (Height - lineHeight) / 2f;
                g.DrawString(shown, Font, brush, 3 - shift, y);
                if (Focused && !ReadOnly)
                {
                    using var pen = new Pen(ForeColor, 1f);
                    g.DrawLine(pen, 4 + caretX - shift, y + 1, 4 + caretX - shift, y + lineHeight - 1);
                }
            }
            DrawBorder(g, Width, Height, BorderStyle);
        }

        /// <summary>A thin bar showing which part of the content is in view.</summary>
        internal static void DrawScrollBar(Graphics g, int x, int height, int offset, int contentHeight)
        {
            using var track = new SolidBrush(Color.FromArgb(60, 128, 128, 128));
            using var thumb = new SolidBrush(Color.FromArgb(160, 128, 128, 128));
            g.FillRectangle(track, x, 0, 8, height);
            // The thumb is in proportion to the visible share, with a minimum of 16. For example,
            // height 100 and content 400 give a thumb of 25.
            int thumbHeight = Math.Max(16, height * height / Math.Max(1, contentHeight));
            // Continuing that example, offset 300 is the last scroll position and puts the thumb
            // at (100 - 25) * 300 / 300 = 75, the bottom. Max(1, ...) avoids division by zero when
            // the content fits.
            int thumbY = (height - thumbHeight) * offset / Math.Max(1, contentHeight - height);
            g.FillRectangle(thumb, x, thumbY, 8, thumbHeight);
        }
    }

    public class ListBox : Control
    {
        private readonly List<int> _selected = new();
        private int _top, _anchor;

        public ListBox()
        {
            Items = new ObjectCollection(this);
            SelectedItems = new SelectedObjectCollection(this);
            SelectedIndices = new SelectedIndexCollection(this);
        }

        protected override Size DefaultSize => new Size(120, 96);
        internal override Color DefaultBackColor => Color.White;

        public ObjectCollection Items { get; }
        public SelectedObjectCollection SelectedItems { get; }
        public SelectedIndexCollection SelectedIndices { get; }
        public SelectionMode SelectionMode { get; set; } = SelectionMode.One;
        public BorderStyle BorderStyle { get; set; } = BorderStyle.Fixed3D;

        public int SelectedIndex
        {
            // _selected is kept sorted, so SelectedIndex is the lowest selected index.
            get => _selected.Count > 0 ? _selected[0] : -1;
            set
            {
                // In One mode setting an index replaces the selection; in the Multi modes it adds
                // to it. -1 clears it in every mode, and an out-of-range index adds nothing.
                if (value < 0 || SelectionMode == SelectionMode.One) _selected.Clear();
                if (value >= 0 && value < Items.Count && !_selected.Contains(value))
                {
                    _selected.Add(value);
                    _selected.Sort();
                    _anchor = value;
                    EnsureVisible(value);
                }
                Invalidate();
            }
        }

        public object? SelectedItem
        {
            get => SelectedIndex >= 0 ? Items[SelectedIndex] : null;
            set => SelectedIndex = value == null ? -1 : Items.IndexOf(value);
        }

        private int ItemHeight => (int)Math.Ceiling(Font.GetHeight(MeasureGraphics)) + 2;
        /// <summary>
        /// At least one row, so scrolling and clamping still work in a box shorter than an item.
        /// The 4 is the 2-pixel inset at the top and bottom.
        /// </summary>
        private int VisibleRows => Math.Max(1, (Height - 4) / ItemHeight);

        private void EnsureVisible(int index)
        {
            // For example, with _top 0 and 5 visible rows, index 7 scrolls to _top 3 so that it is
            // the last row shown.
            if (index < _top) _top = index;
            else if (index >= _top + VisibleRows) _top = index - VisibleRows + 1;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // The - 2 skips the top inset. Clicks below the last item are ignored.
            int index = _top + (e.Y - 2) / ItemHeight;
            if (index < 0 || index >= Items.Count) return;
            SelectAt(index, (ModifierState & Keys.Control) != 0, (ModifierState & Keys.Shift) != 0,
                SelectionMode == SelectionMode.MultiSimple);
        }

        /// <summary>
        /// MultiSimple toggles the item; MultiExtended selects a range with Shift and toggles with
        /// Control; otherwise the item becomes the only selection.
        /// </summary>
        private void SelectAt(int index, bool ctrl, bool shift, bool toggle)
        {
            if (SelectionMode == SelectionMode.None) return;
            if (toggle || (SelectionMode == SelectionMode.MultiExtended && ctrl))
            {
                if (!_selected.Remove(index)) _selected.Add(index);
                _selected.Sort();
                _anchor = index;
            }
            else if (SelectionMode == SelectionMode.MultiExtended && shift)
            {
                _selected.Clear();
                // Shift selects from the anchor, which stays put, so later Shift-clicks measure
                // from the same item. The range is added in ascending order, so the list stays
                // sorted.
                for (int i = Math.Min(_anchor, index); i <= Math.Max(_anchor, index); i++) _selected.Add(i);
            }
            else
            {
                _selected.Clear();
                _selected.Add(index);
                _anchor = index;
            }
            EnsureVisible(index);
            Invalidate();
        }

        internal override void DefaultKeyDown(KeyEventArgs e)
        {
            int step = e.KeyCode == Keys.Up ? -1 : e.KeyCode == Keys.Down ? 1 : 0;
            if (step == 0 || Items.Count == 0) return;
            // Keys move from the anchor, the last item clicked or set. With nothing selected, Down
            // goes to 0 and Up clamps to 0.
            int current = _selected.Count > 0 ? _anchor : -1;
            int next = Math.Clamp(current + step, 0, Items.Count - 1);
            SelectAt(next, false, (e.Modifiers & Keys.Shift) != 0, false);
            e.Handled = true;
        }

        internal override bool OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // Three rows per notch, clamped so that the last page stays full.
            _top = Math.Clamp(_top - Math.Sign(e.Delta) * 3, 0, Math.Max(0, Items.Count - VisibleRows));
            return true;
        }

        internal override void PaintDefault(Graphics g)
        {
            int h = ItemHeight;
            // Clamped again here because the items or the height may have changed since the last
            // scroll.
            _top = Math.Clamp(_top, 0, Math.Max(0, Items.Count - VisibleRows));
            using var text = new SolidBrush(ForeColor);
            using var selectedText = new SolidBrush(Color.White);
            using var highlight = new SolidBrush(Color.FromArgb(0, 120, 215));
            // Drawing stops at the first row that starts below the bottom, so a partly visible
            // last row is still drawn.
            for (int i = _top; i < Items.Count && (i - _top) * h < Height; i++)
            {
                int y = 2 + (i - _top) * h;
                bool selected = _selected.Contains(i);
                if (selected) g.FillRectangle(highlight, 2, y, Width - 4, h);
                g.DrawString(Items[i]?.ToString() ?? "", Font, selected ? selectedText : text, 4, y + 1);
            }
            if (Items.Count > VisibleRows)
                TextBox.DrawScrollBar(g, Width - 10, Height, _top * h, Items.Count * h);
            DrawBorder(g, Width, Height, BorderStyle);
        }

        internal void ItemsChanged(bool cleared)
        {
            if (cleared) _selected.Clear();
            else _selected.RemoveAll(i => i >= Items.Count);
            Invalidate();
        }

        /// <summary>The item list of a ListBox or ComboBox.</summary>
        public class ObjectCollection : IEnumerable
        {
            private readonly List<object> _items = new();
            private readonly Action<bool> _changed;

            /// <summary>
            /// A ListBox gets its own callback; a ComboBox passes a delegate to the second
            /// constructor.
            /// </summary>
            internal ObjectCollection(ListBox owner) => _changed = owner.ItemsChanged;
            internal ObjectCollection(Action<bool> changed) => _changed = changed;

            public int Count => _items.Count;
            public object this[int index] => _items[index];

            public int Add(object item)
            {
                _items.Add(item);
                _changed(false);
                return _items.Count - 1;
            }

            public void AddRange(object[] items)
            {
                _items.AddRange(items);
                _changed(false);
            }

            public void Clear()
            {
                _items.Clear();
                _changed(true);
            }

            public bool Contains(object item) => _items.Contains(item);
            internal int IndexOf(object item) => _items.IndexOf(item);
            public IEnumerator GetEnumerator() => _items.GetEnumerator();
        }

        public class SelectedObjectCollection : IEnumerable
        {
            private readonly ListBox _owner;
            internal SelectedObjectCollection(ListBox owner) => _owner = owner;

            public int Count => _owner._selected.Count;
            /// <summary>
            /// The selection is copied first, so changing it during enumeration does not break the
            /// loop.
            /// </summary>
            public IEnumerator GetEnumerator() => _owner._selected.Select(i => _owner.Items[i]).ToList().GetEnumerator();
        }

        public class SelectedIndexCollection : IEnumerable
        {
            private readonly ListBox _owner;
            internal SelectedIndexCollection(ListBox owner) => _owner = owner;

            public IEnumerator GetEnumerator() => _owner._selected.ToList().GetEnumerator();
        }
    }

    /// <summary>A drop-down list: a click opens the item list over the form, a click in it chooses.</summary>
    public class ComboBox : Control
    {
        private const int MaxRows = 8;
        private int _selectedIndex = -1, _top;

        public ComboBox()
        {
            Items = new ListBox.ObjectCollection(cleared =>
            {
                // Clearing the items, or removing the selected one, resets the selection to -1.
                // This raises SelectedIndexChanged unless it was already -1.
                if (cleared || _selectedIndex >= Items.Count) SelectedIndex = -1;
                Invalidate();
            });
        }

        protected override Size DefaultSize => new Size(121, 23);
        internal override Color DefaultBackColor => Color.White;

        public ListBox.ObjectCollection Items { get; }
        public ComboBoxStyle DropDownStyle { get; set; } = ComboBoxStyle.DropDown;
        public event EventHandler? SelectedIndexChanged;

        public int SelectedIndex
        {
            get => _selectedIndex;
            set
            {
                // Setting the same index raises no event. The index is not range-checked, so
                // SelectedItem checks it.
                if (value == _selectedIndex) return;
                _selectedIndex = value;
                Invalidate();
                SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public object? SelectedItem
        {
            get => _selectedIndex >= 0 && _selectedIndex < Items.Count ? Items[_selectedIndex] : null;
            // IndexOf gives -1 for an item not in the list, which clears the selection.
            set => SelectedIndex = value == null ? -1 : Items.IndexOf(value);
        }

        private int ItemHeight => (int)Math.Ceiling(Font.GetHeight(MeasureGraphics)) + 4;

        /// <summary>The open list, in the form's client coordinates.</summary>
        private Rectangle DropDownBounds
        {
            get
            {
                var form = FindForm()!;
                var origin = WindowOrigin();
                int rows = Math.Min(MaxRows, Math.Max(1, Items.Count));
                // The list sits just under the box. rows is at least 1, so an empty list still
                // shows one row. The + 2 is the one-pixel border at the top and bottom: 20 items
                // with ItemHeight 19 give 8 * 19 + 2 = 154.
                return new Rectangle(origin.X - form.Left, origin.Y - form.Top + Height, Width, rows * ItemHeight + 2);
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (FindForm() is not Form form) return;
            // The list opens with the selection near its middle, clamped so that no empty rows
            // show. For example, with 20 items and item 10 selected, _top is 6; the highest
            // possible _top is 12.
            _top = Math.Clamp(_selectedIndex - MaxRows / 2, 0, Math.Max(0, Items.Count - MaxRows));
            form.Popup = this;
        }

        internal void DropDownClick(Point p)
        {
            var form = FindForm()!;
            var bounds = DropDownBounds;
            if (bounds.Contains(p))
            {
                // The - 1 skips the top border. A click outside the list closes it without
                // changing the selection.
                int index = _top + (p.Y - bounds.Y - 1) / ItemHeight;
                // With no items, the single empty row gives index 0, which this check rejects.
                if (index < Items.Count) SelectedIndex = index;
            }
            form.Popup = null;
            Invalidate();
        }

        internal void DropDownWheel(int delta)
        {
            _top = Math.Clamp(_top - Math.Sign(delta), 0, Math.Max(0, Items.Count - MaxRows));
            Invalidate();
        }

        internal bool DropDownKey(KeyEventArgs e)
        {
            // Escape and Return both close the list without changing the selection. Other keys are
            // reported as unhandled.
            if (e.KeyCode != Keys.Escape && e.KeyCode != Keys.Return) return false;
            FindForm()!.Popup = null;
            Invalidate();
            return true;
        }

        internal override void DefaultKeyDown(KeyEventArgs e)
        {
            int step = e.KeyCode == Keys.Up ? -1 : e.KeyCode == Keys.Down ? 1 : 0;
            if (step == 0 || Items.Count == 0) return;
            // With nothing selected (-1), both Up and Down land on item 0.
            SelectedIndex = Math.Clamp(_selectedIndex + step, 0, Items.Count - 1);
            e.Handled = true;
        }

        internal override bool OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // Wheel up (a positive delta) moves to the previous item.
            if (Items.Count > 0) SelectedIndex = Math.Clamp(_selectedIndex - Math.Sign(e.Delta), 0, Items.Count - 1);
            return true;
        }

        internal override void PaintDefault(Graphics g)
        {
            DrawText(g, SelectedItem?.ToString() ?? "", new Rectangle(3, 0, Width - 20, Height), ContentAlignment.MiddleLeft, ForeColor);
            NumericUpDown.DrawArrow(g, Width - 10, Height / 2, false, ForeColor);
            DrawBorder(g, Width, Height, Focused ? BorderStyle.FixedSingle : BorderStyle.Fixed3D);
        }

        internal void PaintDropDown(Graphics g)
        {
            var b = DropDownBounds;
            using var back = new SolidBrush(Color.White);
            using var text = new SolidBrush(Color.Black);
            using var selectedText = new SolidBrush(Color.White);
            using var highlight = new SolidBrush(Color.FromArgb(0, 120, 215));
            using var border = new Pen(Color.FromArgb(100, 100, 100), 1f);
            g.FillRectangle(back, b.X, b.Y, b.Width, b.Height);
            var form = FindForm()!;
            var pointer = form.PointToClient(MousePosition);
            for (int i = _top; i < Items.Count && i < _top + MaxRows; i++)
            {
                var row = new Rectangle(b.X + 1, b.Y + 1 + (i - _top) * ItemHeight, b.Width - 2, ItemHeight);
                // The row under the pointer is lit. While the pointer is outside the list, the
                // selected item is lit instead.
                bool lit = row.Contains(pointer) || (i == _selectedIndex && !b.Contains(pointer));
                if (lit) g.FillRectangle(highlight, row.X, row.Y, row.Width, row.Height);
                g.DrawString(Items[i]?.ToString() ?? "", Font, lit ? selectedText : text, row.X + 3, row.Y + 2);
            }
            g.DrawRectangle(border, b.X, b.Y, b.Width - 1, b.Height - 1);
        }
    }

    /// <summary>A number kept within Minimum..Maximum; arrows, keys, wheel or typing change it.</summary>
    public class NumericUpDown : Control
    {
        private decimal _value, _minimum, _maximum = 100;
        private string? _typed;

        protected override Size DefaultSize => new Size(120, 23);
        internal override Color DefaultBackColor => Color.White;

        public decimal Value
        {
            // Reading Value first applies any pending typed text, so even a read can change the
            // value.
            get { Commit(); return _value; }
            // Math.Clamp throws if its minimum exceeds its maximum, so the upper bound is never
            // below _minimum. Assigning Value also discards any text being typed.
            set { _value = Math.Clamp(value, _minimum, Math.Max(_minimum, _maximum)); _typed = null; Invalidate(); }
        }

        public decimal Minimum
        {
            get => _minimum;
            // Raising Minimum above Maximum pulls Maximum up with it. The current value is then
            // clamped again, which drops any pending typed text.
            set { _minimum = value; if (_maximum < value) _maximum = value; Value = _value; }
        }

        public decimal Maximum
        {
            get => _maximum;
            set { _maximum = value; if (_minimum > value) _minimum = value; Value = _value; }
        }

        private void Commit()
        {
            if (_typed == null) return;
            string typed = _typed;
            // The typed text is cleared before parsing, so text that does not parse, in the
            // current culture, is discarded and the display goes back to the value.
            _typed = null;
            if (decimal.TryParse(typed, out var parsed)) Value = parsed;
        }

        internal override void OnTextInput(string text)
        {
            _typed = (_typed ?? "") + text;
            Invalidate();
        }

        internal override void OnLostFocus()
        {
            Commit();
            base.OnLostFocus();
        }

        internal override void DefaultKeyDown(KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                // Value += reads the getter first, so typed text is committed before stepping.
                case Keys.Up: Value += 1; break;
                case Keys.Down: Value -= 1; break;
                case Keys.Return: Commit(); break;
                case Keys.Back:
                    // Backspace starts editing from the displayed value. On empty text it does
                    // nothing.
                    _typed = (_typed ?? _value.ToString());
                    _typed = _typed.Length > 0 ? _typed[..^1] : _typed;
                    break;
                default: return;
            }
            e.Handled = true;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // The right 16 pixels hold the arrows: the top half steps up and the bottom half steps
            // down.
            if (e.X >= Width - 16) Value += e.Y < Height / 2 ? 1 : -1;
        }

        internal override bool OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            Value += Math.Sign(e.Delta);
            return true;
        }

        internal static void DrawArrow(Graphics g, int cx, int cy, bool up, Color color)
        {
            using var pen = new Pen(color, 1f);
            for (int i = 0; i < 4; i++)
            {
                // The four lines shrink from 7 pixels to 1 to form a triangle. Pointing up, the
                // base is at cy + 2 and the tip at cy - 1.
                int y = up ? cy + 2 - i : cy - 2 + i;
                g.DrawLine(pen, cx - 3 + i, y, cx + 3 - i, y);
            }
        }

        internal override void PaintDefault(Graphics g)
        {
            DrawText(g, _typed ?? _value.ToString(), new Rectangle(3, 0, Width - 20, Height), ContentAlignment.MiddleLeft, ForeColor);
            using var line = new Pen(Color.FromArgb(173, 173, 173), 1f);
            g.DrawLine(line, Width - 16, 0, Width - 16, Height);
            g.DrawLine(line, Width - 16, Height / 2, Width, Height / 2);
            DrawArrow(g, Width - 8, Height / 4, true, ForeColor);
            DrawArrow(g, Width - 8, Height * 3 / 4, false, ForeColor);
            DrawBorder(g, Width, Height, Focused ? BorderStyle.FixedSingle : BorderStyle.Fixed3D);
        }
    }

    public class CheckBox : Control
    {
        private bool _checked;

        protected override Size DefaultSize => new Size(104, 24);
        public event EventHandler? CheckedChanged;

        public bool Checked
        {
            get => _checked;
            set
            {
                if (_checked == value) return;
                _checked = value;
                Invalidate();
                OnCheckedChanged();
            }
        }

        internal virtual void OnCheckedChanged() => CheckedChanged?.Invoke(this, EventArgs.Empty);

        internal override Size PreferredSize
        {
            get
            {
                var s = MeasureGraphics.MeasureString(Text, Font);
                // 22 pixels leave room for the 13-pixel box and the gap before the text. The
                // height is at least 17.
                return new Size((int)Math.Ceiling(s.Width) + 22, Math.Max(17, (int)Math.Ceiling(s.Height) + 2));
            }
        }

        internal override void OnClick(EventArgs e)
        {
            // The state flips before the Click event, so handlers see the new Checked value.
            Toggle();
            base.OnClick(e);
        }

        internal virtual void Toggle() => Checked = !Checked;

        internal override void DefaultKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Space) return;
            // Space goes through OnClick, so the keyboard both toggles and raises Click.
            OnClick(EventArgs.Empty);
            e.Handled = true;
        }

        internal override void PaintDefault(Graphics g)
        {
            int box = 13, y = (Height - box) / 2;
            using var white = new SolidBrush(Color.White);
            using var pen = new Pen(Enabled ? Color.FromArgb(51, 51, 51) : Color.Gray, 1f);
            g.FillRectangle(white, 0, y, box, box);
            g.DrawRectangle(pen, 0, y, box, box);
            if (Checked)
            {
                using var mark = new Pen(ForeColor, 2f);
                g.DrawLine(mark, 3, y + 6, 5, y + 9);
                g.DrawLine(mark, 5, y + 9, 10, y + 3);
            }
            DrawText(g, Text, new Rectangle(18, 0, Width - 18, Height), ContentAlignment.MiddleLeft, ForeColor);
            if (Focused) g.DrawRectangle(pen, 17, 1, Width - 18, Height - 2);
        }
    }

    /// <summary>Checking one radio button unchecks the others with the same parent.</summary>
    public class RadioButton : CheckBox
    {
        /// <summary>
        /// Clicking a checked radio button leaves it checked.
        /// </summary>
        internal override void Toggle() => Checked = true;

        internal override void OnCheckedChanged()
        {
            // Siblings are unchecked before this button's event fires, so their CheckedChanged
            // events come first. Unchecking does not recurse, because only a check clears the
            // others.
            if (Checked && Parent != null)
                foreach (Control c in Parent.Controls)
                    if (c is RadioButton other && other != this) other.Checked = false;
            base.OnCheckedChanged();
        }

        internal override void PaintDefault(Graphics g)
        {
            int box = 13, y = (Height - box) / 2;
            using var white = new SolidBrush(Color.White);
            using var pen = new Pen(Enabled ? Color.FromArgb(51, 51, 51) : Color.Gray, 1f);
            g.FillEllipse(white, 0, y, box, box);
            g.DrawEllipse(pen, 0, y, box, box);
            if (Checked)
            {
                using var dot = new SolidBrush(ForeColor);
                g.FillEllipse(dot, 3, y + 3, 7, 7);
            }
            DrawText(g, Text, new Rectangle(18, 0, Width - 18, Height), ContentAlignment.MiddleLeft, ForeColor);
            if (Focused) g.DrawRectangle(pen, 17, 1, Width - 18, Height - 2);
        }
    }

    /// <summary>A container; with AutoScroll the wheel scrolls children that reach past its bottom.</summary>
    public class Panel : Control
    {
        private int _scrollY;

        protected override Size DefaultSize => new Size(200, 100);
        internal override bool Selectable => false;

        public BorderStyle BorderStyle { get; set; }
        public bool AutoScroll { get; set; }

        // Clamped here too, so a panel whose children were replaced by shorter ones is not left
        // scrolled past its content.
        internal override Point ScrollOffset => new Point(0, -Math.Min(_scrollY, Math.Max(0, ContentHeight - Height)));

        private int ContentHeight
        {
            get
            {
                int bottom = 0;
                foreach (Control c in Controls)
                    if (c.Visible) bottom = Math.Max(bottom, c.Top + c.Height + Padding.Bottom);
                return bottom;
            }
        }

        internal override bool OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            if (!AutoScroll) return false;
            // Deltas count in whole notches of 120, each scrolling 30 pixels. A delta of 60
            // scrolls nothing.
            _scrollY = Math.Clamp(_scrollY - e.Delta / 120 * 30, 0, Math.Max(0, ContentHeight - Height));
            return true;
        }

        internal override void PaintDefault(Graphics g)
        {
            if (AutoScroll && ContentHeight > Height)
                TextBox.DrawScrollBar(g, Width - 8, Height, _scrollY, ContentHeight);
            DrawBorder(g, Width, Height, BorderStyle);
        }
    }

    public class PictureBox : Control
    {
        private Image? _image;

        protected override Size DefaultSize => new Size(100, 50);
        internal override bool Selectable => false;

        public PictureBoxSizeMode SizeMode { get; set; }

        public Image? Image
        {
            get => _image;
            set { _image = value; Invalidate(); }
        }

        internal override void PaintDefault(Graphics g)
        {
            if (_image == null) return;
            int w = _image.Width, h = _image.Height;
            switch (SizeMode)
            {
                case PictureBoxSizeMode.StretchImage:
                    g.DrawImage(_image, new Rectangle(0, 0, Width, Height));
                    break;
                case PictureBoxSizeMode.CenterImage:
                    // An image larger than the box gets negative offsets and is cropped equally on
                    // both sides.
                    g.DrawImage(_image, new Rectangle((Width - w) / 2, (Height - h) / 2, w, h));
                    break;
                case PictureBoxSizeMode.Zoom:
                    // Zoom keeps the aspect ratio. For example, a 200x100 image in a 100x100 box
                    // scales by 0.5 and is drawn 100x50 at y 25.
                    float scale = Math.Min((float)Width / w, (float)Height / h);
                    int zw = (int)(w * scale), zh = (int)(h * scale);
                    g.DrawImage(_image, new Rectangle((Width - zw) / 2, (Height - zh) / 2, zw, zh));
                    break;
                default:
                    // Normal mode draws the image at its natural size from the top left, clipped
                    // by the control.
                    g.DrawImage(_image, new Rectangle(0, 0, w, h));
                    break;
            }
        }
    }

    /// <summary>A PictureBox that scales its image with the chosen interpolation (e.g. nearest neighbour).</summary>
    public class PictureBoxWithInterpolationMode : PictureBox
    {
        public InterpolationMode InterpolationMode { get; set; }

        internal override void PaintDefault(Graphics g)
        {
            // The mode is set on the Graphics before the base class draws, so its DrawImage
            // scaling uses it.
            g.InterpolationMode = InterpolationMode;
            base.PaintDefault(g);
        }
    }
}
