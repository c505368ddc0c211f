/*
 * Shows every save returned by SaveGameManager as a full-screen, owner-drawn list that the player
 * moves through with keyboard or gamepad, then loads or deletes the selected entry. The saves are
 * read once into a list, and a selected index is the only navigation state. Key handlers, a 100 ms
 * gamepad polling timer and the three buttons all lead into ConfirmLoad, ConfirmDelete or a Cancel
 * close. OnPaint redraws the list after each Invalidate, and LayoutControls positions the buttons
 * when the form is shown and resized. Callers read SelectedSaveFilePath and SelectedSaveData after
 * an OK result.
 */
using System.Windows.Forms;
using System.Drawing;
using Common.Input;
using Common.SaveSystem;

namespace Common;

public class LoadGameForm : Form
{
    private readonly Button _loadButton;
    private readonly Button _deleteButton;
    private readonly Button _backButton;
    /// <summary>
    /// Filled once in the constructor and never reread from disk. It only shrinks, when a delete
    /// succeeds.
    /// </summary>
    private readonly List<(string FilePath, SaveGameData Data)> _saves;
    /// <summary>
    /// Stays 0 even when the list is empty, so every read is guarded by a Count check or by the
    /// range checks in ConfirmLoad and ConfirmDelete.
    /// </summary>
    private int _selectedIndex;

    /// <summary>
    /// Set together with SelectedSaveData only in ConfirmLoad, just before the form closes with OK.
    /// </summary>
    public string? SelectedSaveFilePath { get; private set; }
    public SaveGameData? SelectedSaveData { get; private set; }

    public LoadGameForm()
    {
        Text = GameInfo.Title + " - Load Game";
        FormBorderStyle = FormBorderStyle.None;
        WindowState = FormWindowState.Maximized;
        BackColor = Color.FromArgb(10, 25, 40);
        DoubleBuffered = true;
        StartPosition = FormStartPosition.CenterScreen;
        // Lets the form's KeyDown handler run for keys sent to the focused button as well.
        KeyPreview = true;

        _saves = SaveGameManager.GetAllSaves();
        _selectedIndex = 0;

        _loadButton = MenuStyleHelper.CreateStyledButton("Load");
        _deleteButton = MenuStyleHelper.CreateStyledButton("Delete");
        _backButton = MenuStyleHelper.CreateStyledButton("Back");

        _loadButton.Click += (_, _) => ConfirmLoad();
        _deleteButton.Click += (_, _) => ConfirmDelete();
        _backButton.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };

        Controls.Add(_loadButton);
        Controls.Add(_deleteButton);
        Controls.Add(_backButton);

        KeyDown += (_, e) =>
        {
            switch (e.KeyCode)
            {
                case Keys.Escape:
                    DialogResult = DialogResult.Cancel;
                    Close();
                    break;
                case Keys.Up:
                case Keys.W:
                    // Adding Count before the modulo keeps the result non-negative, because C#'s %
                    // keeps the sign of the left operand. With 3 saves, moving up from 0 gives (0
                    // - 1 + 3) % 3 = 2, the last entry.
                    if (_saves.Count > 0) { _selectedIndex = (_selectedIndex - 1 + _saves.Count) % _saves.Count; Invalidate(); }
                    e.Handled = true;
                    break;
                case Keys.Down:
                case Keys.S:
                    // Wraps from the last entry back to the first: with 3 saves, (2 + 1) % 3 = 0.
                    if (_saves.Count > 0) { _selectedIndex = (_selectedIndex + 1) % _saves.Count; Invalidate(); }
                    e.Handled = true;
                    break;
                case Keys.Return:
                case Keys.Space:
                    ConfirmLoad();
                    e.Handled = true;
                    break;
                case Keys.Delete:
                    ConfirmDelete();
                    e.Handled = true;
                    break;
            }
        };

        Resize += (_, _) => LayoutControls();
        MenuStyleHelper.EnableBackgroundAnimation(this);

        // Controller input with delayed repeat
        ushort prevControllerButtons = 0;
        bool wasActive = false;
        // Seeds the previous state with any buttons already held as the form opens, so a button
        // still down from the earlier screen does not count as a fresh press on the first tick.
        if (XInput.GetState(0, out var initPadState))
        {
            prevControllerButtons = initPadState.Gamepad.Buttons;
        }

        var controllerTimer = new System.Windows.Forms.Timer { Interval = 100 };
        controllerTimer.Tick += (_, _) =>
        {
            // While controller 0 can't be read, the stored state is cleared, so any button held
            // when it returns counts as newly pressed.
            if (!XInput.GetState(0, out var padState))
            {
                prevControllerButtons = 0;
                return;
            }

            ushort currentButtons = padState.Gamepad.Buttons;
            // Keeps only buttons that are down now but were up at the last tick. A held D-pad up
            // therefore moves the selection once, not once every 100 ms.
            ushort pressedButtons = (ushort)(currentButtons & ~prevControllerButtons);
            prevControllerButtons = currentButtons;

            // The previous state was already updated above, so presses arriving while this check
            // fails are consumed and never replayed later.
            if (!MenuStyleHelper.PadInputReaches(this, ref wasActive)) return;

            // If up and down are both newly pressed in one tick, up wins. A, X and B are then
            // checked independently of the D-pad.
            if ((pressedButtons & XInputGamepad.DPadUp) != 0)
            {
                if (_saves.Count > 0) { _selectedIndex = (_selectedIndex - 1 + _saves.Count) % _saves.Count; Invalidate(); }
            }
            else if ((pressedButtons & XInputGamepad.DPadDown) != 0)
            {
                if (_saves.Count > 0) { _selectedIndex = (_selectedIndex + 1) % _saves.Count; Invalidate(); }
            }

            if ((pressedButtons & XInputGamepad.A) != 0)
            {
                ConfirmLoad();
            }

            if ((pressedButtons & XInputGamepad.X) != 0)
            {
                ConfirmDelete();
            }

            if ((pressedButtons & XInputGamepad.B) != 0)
            {
                DialogResult = DialogResult.Cancel;
                Close();
            }
        };
        controllerTimer.Start();
        // Stopping and disposing the timer on close ends polling once the form is gone.
        FormClosed += (_, _) => { controllerTimer.Stop(); controllerTimer.Dispose(); };
    }

    /// <summary>
    /// Does nothing on an empty list or an out-of-range index, so Enter, Space or A leave the form
    /// open when there are no saves.
    /// </summary>
    private void ConfirmLoad()
    {
        if (_selectedIndex >= 0 && _selectedIndex < _saves.Count)
        {
            var (filePath, data) = _saves[_selectedIndex];
            SelectedSaveFilePath = filePath;
            SelectedSaveData = data;
            DialogResult = DialogResult.OK;
            Close();
        }
    }

    /// <summary>
    /// The entry is removed from the list only after File.Delete succeeds. A failed delete leaves
    /// both the list and the selection as they were.
    /// </summary>
    private void ConfirmDelete()
    {
        if (_selectedIndex >= 0 && _selectedIndex < _saves.Count)
        {
            var (filePath, _) = _saves[_selectedIndex];
            string saveName = Path.GetFileNameWithoutExtension(filePath);
            if (ShowDeleteConfirmation(saveName))
            {
                try
                {
                    File.Delete(filePath);
                    _saves.RemoveAt(_selectedIndex);
                    // Moves the selection to the new last entry when the last one was deleted:
                    // deleting index 4 of 5 leaves 4 saves with index 3 selected. When the list
                    // becomes empty, the index is left as it was.
                    if (_selectedIndex >= _saves.Count && _saves.Count > 0)
                    {
                        _selectedIndex = _saves.Count - 1;
                    }
                    Invalidate();
                }
                catch
                {
                    // ignore delete errors
                }
            }
        }
    }

    /// <summary>
    /// Runs once the maximized client size is known; the Resize handler covers later size changes.
    /// </summary>
    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        LayoutControls();
    }

    /// <summary>
    /// Centres three equal buttons at 82% of the height, and their size scales with the client area
    /// above fixed minimums. At 1920 by 1080, each button is 384 by 77 with 15-pixel gaps, 1182
    /// wide in total, starting at x 369 and y 885.
    /// </summary>
    private void LayoutControls()
    {
        int w = ClientSize.Width;
        int h = ClientSize.Height;
        int buttonW = Math.Max(180, w / 5);
        int buttonH = Math.Max(45, h / 14);
        int gap = 15;
        int buttonY = (int)(h * 0.82f);
        int totalWidth = 3 * buttonW + 2 * gap;
        int startX = (w - totalWidth) / 2;

        _loadButton.SetBounds(startX, buttonY, buttonW, buttonH);
        _deleteButton.SetBounds(startX + buttonW + gap, buttonY, buttonW, buttonH);
        _backButton.SetBounds(startX + 2 * (buttonW + gap), buttonY, buttonW, buttonH);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        MenuStyleHelper.DrawFormBackground(g, ClientSize.Width, ClientSize.Height);

        int w = ClientSize.Width;
        int h = ClientSize.Height;

        // Title
        using var titleFont = new Font("Impact", Math.Max(28f, w / 20f), FontStyle.Bold, GraphicsUnit.Pixel);
        using var titleBrush = new SolidBrush(Color.FromArgb(220, 200, 220, 200));
        string title = "LOAD GAME";
        var titleSize = g.MeasureString(title, titleFont);
        g.DrawString(title, titleFont, titleBrush, (w - titleSize.Width) / 2, h * 0.08f);

        // Save file entries or empty message
        using var entryFont = new Font("Consolas", Math.Max(12f, h / 28f), FontStyle.Regular, GraphicsUnit.Pixel);
        using var entryBrush = new SolidBrush(Color.FromArgb(200, 220, 200));
        using var selectedBrush = new SolidBrush(Color.FromArgb(100, 200, 255));
        using var selectedBgBrush = new SolidBrush(Color.FromArgb(60, 100, 200, 255));
        // Row height scales with the height but is never below 28 pixels. The list starts at 20%
        // of the height.
        float entryHeight = Math.Max(28f, h / 14f);
        float listY = h * 0.2f;

        if (_saves.Count == 0)
        {
            string noSavesMsg = "No save files found.";
            var noSavesSize = g.MeasureString(noSavesMsg, entryFont);
            g.DrawString(noSavesMsg, entryFont, entryBrush, (w - noSavesSize.Width) / 2, listY);
        }
        else
        {
            // Calculate visible range based on selected index and available space
            int maxVisible = Math.Min(_saves.Count, (int)(h * 0.55f / entryHeight));
            // Fits as many rows as 55% of the height allows, capped by the save count, and scrolls
            // only enough to keep the selection as the last visible row. At h = 1080, rows are
            // about 77.1 pixels, so 594 / 77.1 gives 7 rows; selecting index 9 gives offset 3 and
            // shows entries 3 to 9.
            int scrollOffset = Math.Max(0, _selectedIndex - maxVisible + 1);

            for (int i = scrollOffset; i < Math.Min(_saves.Count, scrollOffset + maxVisible); i++)
            {
                var (_, data) = _saves[i];
                // Each row shows the save time followed by SaveGameManager's description, centred
                // on its own measured width.
                string description = $"{data.SaveDate:yyyy-MM-dd HH:mm} - {SaveGameManager.GetSaveDescription(data)}";
                var descSize = g.MeasureString(description, entryFont);
                float x = (w - descSize.Width) / 2;
                float y = listY + (i - scrollOffset) * entryHeight;

                if (i == _selectedIndex)
                {
                    g.FillRectangle(selectedBgBrush, x - 10, y - 2, descSize.Width + 20, descSize.Height + 4);
                    g.DrawString(description, entryFont, selectedBrush, x, y);
                }
                else
                {
                    g.DrawString(description, entryFont, entryBrush, x, y);
                }
            }
        }

        // Navigation hint
        using var hintFont = new Font("Segoe UI", Math.Max(10f, h / 38f), FontStyle.Regular, GraphicsUnit.Pixel);
        using var hintBrush = new SolidBrush(Color.FromArgb(140, 140, 140));
        string hint = "[Up/Down] Navigate   [Enter/A] Load   [Del/X] Delete   [Esc/B] Back";
        var hintSize = g.MeasureString(hint, hintFont);
        g.DrawString(hint, hintFont, hintBrush, (w - hintSize.Width) / 2, h * 0.76f);
    }

    /// <summary>
    /// Runs a nested modal dialog owned by this form and returns true only for a Yes result.
    /// </summary>
    private bool ShowDeleteConfirmation(string saveName)
    {
        using var dialog = new Form
        {
            Text = "Confirm Delete",
            FormBorderStyle = FormBorderStyle.None,
            StartPosition = FormStartPosition.CenterParent,
            BackColor = Color.FromArgb(10, 25, 40),
            Size = new Size(460, 200),
            KeyPreview = true
        };

        var label = new Label
        {
            Text = $"Are you sure you want to delete\n\"{saveName}\"?",
            ForeColor = Color.FromArgb(200, 210, 220),
            Font = new Font("Segoe UI", 16, FontStyle.Regular, GraphicsUnit.Pixel),
            TextAlign = ContentAlignment.MiddleCenter,
            Dock = DockStyle.Top,
            Height = 100
        };

        var yesButton = MenuStyleHelper.CreateStyledButton("Yes, Delete");
        var noButton = MenuStyleHelper.CreateStyledButton("Cancel");
        yesButton.Size = new Size(180, 45);
        noButton.Size = new Size(180, 45);
        yesButton.Location = new Point(40, 120);
        noButton.Location = new Point(240, 120);

        yesButton.Click += (_, _) => { dialog.DialogResult = DialogResult.Yes; dialog.Close(); };
        noButton.Click += (_, _) => { dialog.DialogResult = DialogResult.No; dialog.Close(); };

        dialog.KeyDown += (_, e) =>
        {
            // Escape or N declines and Enter or Y confirms; no other key closes the dialog.
            if (e.KeyCode == Keys.Escape || e.KeyCode == Keys.N)
            {
                dialog.DialogResult = DialogResult.No;
                dialog.Close();
            }
            else if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Y)
            {
                dialog.DialogResult = DialogResult.Yes;
                dialog.Close();
            }
        };

        // Poll controller state for confirmation dialog
        ushort prevButtons = 0;
        // Seeded the same way as the main form's poll, so buttons still held as this dialog opens
        // are not taken as new presses.
        if (XInput.GetState(0, out var initPad))
        {
            prevButtons = initPad.Gamepad.Buttons;
        }

        var pollTimer = new System.Windows.Forms.Timer { Interval = 100 };
        pollTimer.Tick += (_, _) =>
        {
            if (!XInput.GetState(0, out var padState))
            {
                prevButtons = 0;
                return;
            }

            ushort currentButtons = padState.Gamepad.Buttons;
            ushort pressedButtons = (ushort)(currentButtons & ~prevButtons);
            prevButtons = currentButtons;

            // D-pad left/right to switch focus
            if ((pressedButtons & XInputGamepad.DPadLeft) != 0 || (pressedButtons & XInputGamepad.DPadRight) != 0)
            {
                // Left or right toggles focus between the two buttons; if neither has focus, Yes
                // receives it.
                if (yesButton.Focused)
                {
                    noButton.Focus();
                }
                else
                {
                    yesButton.Focus();
                }
            }

            // A button - activate focused button
            if ((pressedButtons & XInputGamepad.A) != 0)
            {
                // A confirms only while Yes has focus; otherwise it declines.
                if (yesButton.Focused)
                {
                    dialog.DialogResult = DialogResult.Yes;
                    dialog.Close();
                }
                else
                {
                    dialog.DialogResult = DialogResult.No;
                    dialog.Close();
                }
            }

            // B button - cancel
            if ((pressedButtons & XInputGamepad.B) != 0)
            {
                dialog.DialogResult = DialogResult.No;
                dialog.Close();
            }
        };
        pollTimer.Start();
        // Stops polling once the dialog has closed, before the using declaration disposes the
        // dialog.
        dialog.FormClosed += (_, _) => { pollTimer.Stop(); pollTimer.Dispose(); };

        dialog.Controls.Add(label);
        dialog.Controls.Add(yesButton);
        dialog.Controls.Add(noButton);

        // Focus the "Cancel" button by default (safer default)
        noButton.Focus();

        // ShowDialog blocks until one of the handlers above sets a result and closes the dialog.
        return dialog.ShowDialog(this) == DialogResult.Yes;
    }
}
