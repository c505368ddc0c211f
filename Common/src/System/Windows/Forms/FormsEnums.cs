/*
 * Declares, in the System.Windows.Forms namespace, the enums and delegate types for windows,
 * controls, dialogs and keyboard and mouse input, so code can name Keys, DialogResult, DockStyle
 * and the rest. Each enum holds only the members listed, with explicit values, and each event
 * delegate takes an object sender plus a matching event-args type. Keys is also the type
 * IBotEnvironment.SetBotKeys uses to press keys for a bot player.
 */
namespace System.Windows.Forms
{
    /// <summary>
    /// Values are separate bits, so sides combine by bitwise OR; for example Top | Left is 5.
    /// </summary>
    public enum AnchorStyles
    {
        None = 0,
        Top = 1,
        Bottom = 2,
        Left = 4,
        Right = 8,
    }

    public enum AutoScaleMode
    {
        None = 0,
        Font = 1,
        Dpi = 2,
        Inherit = 3,
    }

    public enum BorderStyle
    {
        None = 0,
        FixedSingle = 1,
        Fixed3D = 2,
    }

    public enum CheckState
    {
        Unchecked = 0,
        Checked = 1,
        Indeterminate = 2,
    }

    /// <summary>
    /// None = 0 is what an unset CloseReason reads as.
    /// </summary>
    public enum CloseReason
    {
        None = 0,
        UserClosing = 1,
        ApplicationExitCall = 2,
        WindowsShutDown = 3,
    }

    public enum ComboBoxStyle
    {
        Simple = 0,
        DropDown = 1,
        DropDownList = 2,
    }

    public enum ContentAlignment
    {
        TopLeft = 0,
        TopCenter = 1,
        TopRight = 2,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5,
        BottomLeft = 6,
        BottomCenter = 7,
        BottomRight = 8,
    }

    /// <summary>
    /// [Flags] allows OR-ing styles; for example UserPaint | AllPaintingInWmPaint |
    /// OptimizedDoubleBuffer gives 2 + 8192 + 131072 = 139266.
    /// </summary>
    [Flags]
    public enum ControlStyles
    {
        AllPaintingInWmPaint = 8192,
        UserPaint = 2,
        OptimizedDoubleBuffer = 131072,
        DoubleBuffer = 65536,
        ResizeRedraw = 16,
        Selectable = 512,
    }

    /// <summary>
    /// None = 0 is the default, so a DialogResult that was never set reads as None.
    /// </summary>
    public enum DialogResult
    {
        None = 0,
        OK = 1,
        Cancel = 2,
        Yes = 3,
        No = 4,
        Abort = 5,
        Retry = 6,
        Ignore = 7,
    }

    public enum DockStyle
    {
        None = 0,
        Top = 1,
        Bottom = 2,
        Left = 3,
        Right = 4,
        Fill = 5,
    }

    public enum FlatStyle
    {
        Standard = 0,
        System = 1,
        Flat = 2,
        Popup = 3,
    }

    public enum FormBorderStyle
    {
        None = 0,
        FixedSingle = 1,
        Fixed3D = 2,
        FixedDialog = 3,
        Sizable = 4,
        FixedToolWindow = 5,
        SizableToolWindow = 6,
    }

    public delegate void FormClosedEventHandler(object sender, FormClosedEventArgs e);

    public delegate void FormClosingEventHandler(object sender, FormClosingEventArgs e);

    public enum FormStartPosition
    {
        Manual = 0,
        CenterScreen = 1,
        WindowsDefaultLocation = 2,
        CenterParent = 3,
    }

    public enum FormWindowState
    {
        Normal = 0,
        Minimized = 1,
        Maximized = 2,
    }

    public enum HorizontalAlignment
    {
        Left = 0,
        Right = 1,
        Center = 2,
    }

    public enum ImageLayout
    {
        None = 0,
        Tile = 1,
        Center = 2,
        Stretch = 3,
        Zoom = 4,
    }

    public delegate void KeyEventHandler(object sender, KeyEventArgs e);

    /// <summary>
    /// Each key has an explicit code: letters use their uppercase ASCII values, A = 65 to Z = 90,
    /// and digits D0 to D9 use 48 to 57.
    /// </summary>
    public enum Keys
    {
        None = 0,
        W = 87,
        A = 65,
        S = 83,
        D = 68,
        Up = 38,
        Down = 40,
        Left = 37,
        Right = 39,
        Space = 32,
        Return = 13,
        /// <summary>
        /// Enter repeats Return's value 13, so both names are the same value and a switch cannot
        /// list them as separate cases.
        /// </summary>
        Enter = 13,
        Escape = 27,
        Tab = 9,
        I = 73,
        J = 74,
        K = 75,
        L = 76,
        M = 77,
        T = 84,
        F = 70,
        G = 71,
        H = 72,
        NumPad0 = 96,
        /// <summary>
        /// F1 to F12 are consecutive, 112 to 123, so function key n is 111 + n.
        /// </summary>
        F1 = 112,
        F2 = 113,
        F3 = 114,
        F4 = 115,
        F5 = 116,
        F6 = 117,
        F7 = 118,
        F8 = 119,
        F9 = 120,
        F10 = 121,
        F11 = 122,
        F12 = 123,
        E = 69,
        Q = 81,
        R = 82,
        X = 88,
        N = 78,
        P = 80,
        O = 79,
        C = 67,
        V = 86,
        Z = 90,
        Y = 89,
        U = 85,
        D0 = 48,
        D1 = 49,
        D2 = 50,
        D3 = 51,
        D4 = 52,
        D5 = 53,
        D6 = 54,
        D7 = 55,
        D8 = 56,
        D9 = 57,
        /// <summary>
        /// Control, Shift and Alt are single bits above every key code here, all of which are below
        /// 256, so OR-ing one with a key keeps both recoverable; for example Control | S is 131155.
        /// ControlKey and ShiftKey are the plain key codes of those keys.
        /// </summary>
        Control = 131072,
        ControlKey = 17,
        Shift = 65536,
        ShiftKey = 16,
        Alt = 262144,
        Delete = 46,
        Insert = 45,
        Back = 8,
        Home = 36,
        End = 35,
        PageUp = 33,
        PageDown = 34,
        /// <summary>
        /// Punctuation keys use codes in the ranges 186 to 192 and 219 to 226, not their character
        /// codes; OemComma is 188, not 44.
        /// </summary>
        OemMinus = 189,
        Oemplus = 187,
        OemPeriod = 190,
        OemComma = 188,
        OemQuestion = 191,
        OemSemicolon = 186,
        OemOpenBrackets = 219,
        OemCloseBrackets = 221,
        OemPipe = 220,
        OemBackslash = 226,
        OemQuotes = 222,
        Oemtilde = 192,
    }

    /// <summary>
    /// MessageBoxButtons picks the button set and MessageBoxIcon the icon; both default to their 0
    /// member, OK and None.
    /// </summary>
    public enum MessageBoxButtons
    {
        OK = 0,
        OKCancel = 1,
        YesNo = 2,
        YesNoCancel = 3,
        AbortRetryIgnore = 4,
        RetryCancel = 5,
    }

    public enum MessageBoxIcon
    {
        None = 0,
        Error = 1,
        Warning = 2,
        Information = 3,
        Question = 4,
        Asterisk = 5,
        Exclamation = 6,
        Hand = 7,
        Stop = 8,
    }

    /// <summary>
    /// Parameterless void delegate for passing a plain action.
    /// </summary>
    public delegate void MethodInvoker();

    /// <summary>
    /// Values are sequential, each naming one button, so compare them for equality rather than
    /// combining them.
    /// </summary>
    public enum MouseButtons
    {
        None = 0,
        Left = 1,
        Right = 2,
        Middle = 3,
        XButton1 = 4,
        XButton2 = 5,
    }

    public delegate void MouseEventHandler(object sender, MouseEventArgs e);

    public enum Orientation
    {
        Horizontal = 0,
        Vertical = 1,
    }

    public delegate void PaintEventHandler(object sender, PaintEventArgs e);

    public enum PictureBoxSizeMode
    {
        Normal = 0,
        StretchImage = 1,
        AutoSize = 2,
        CenterImage = 3,
        Zoom = 4,
    }

    public enum RightToLeft
    {
        No = 0,
        Yes = 1,
        Inherit = 2,
    }

    public enum ScrollBars
    {
        None = 0,
        Horizontal = 1,
        Vertical = 2,
        Both = 3,
    }

    public enum SelectionMode
    {
        None = 0,
        One = 1,
        MultiSimple = 2,
        MultiExtended = 3,
    }

    public enum SortOrder
    {
        None = 0,
        Ascending = 1,
        Descending = 2,
    }

    public enum ToolStripRenderMode
    {
        ManagerRenderMode = 0,
        System = 1,
        Professional = 2,
        Custom = 3,
    }

    public enum View
    {
        LargeIcon = 0,
        Details = 1,
        SmallIcon = 2,
        List = 3,
        Tile = 4,
    }
}
