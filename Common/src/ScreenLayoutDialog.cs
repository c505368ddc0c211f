/*
 * Small fixed-size dialog that asks whether to show the four-player split screen on one screen or
 * across two. Either layout button sets DualScreenSelected and returns OK, while Cancel returns
 * Cancel and leaves the property false. The screen count is read once, when the dialog is built,
 * and both the prompt text and whether the dual button is enabled depend on it.
 */
using System.Windows.Forms;
using System.Drawing;

namespace Common;

public sealed class ScreenLayoutDialog : Form
{
    public bool DualScreenSelected { get; private set; } = false;

    public ScreenLayoutDialog()
    {
        this.Text = "Screen Layout";
        this.FormBorderStyle = FormBorderStyle.FixedDialog;
        this.StartPosition = FormStartPosition.CenterScreen;
        this.ClientSize = new Size(340, 150);
        this.MaximizeBox = false;
        this.MinimizeBox = false;

        // With fewer than two screens the dual button is disabled, so an OK result can then only
        // come with DualScreenSelected false.
        int screenCount = Screen.AllScreens.Length;

        Label prompt = new Label
        {
            Text = screenCount >= 2
                ? "Choose how to display the 4-player split screen:"
                : "Only one screen detected. Using single-screen layout.",
            Location = new Point(20, 20),
            Size = new Size(300, 40)
        };
        this.Controls.Add(prompt);

        Button singleButton = new Button
        {
            Text = "Single Screen (2�2 grid)",
            Location = new Point(20, 70),
            Width = 145,
        };
        singleButton.Click += (_, _) => { DualScreenSelected = false; this.DialogResult = DialogResult.OK; this.Close(); };
        this.Controls.Add(singleButton);

        Button dualButton = new Button
        {
            Text = "Dual Screen (2 per screen)",
            Location = new Point(175, 70),
            Width = 145,
            Enabled = screenCount >= 2
        };
        dualButton.Click += (_, _) => { DualScreenSelected = true; this.DialogResult = DialogResult.OK; this.Close(); };
        this.Controls.Add(dualButton);

        Button cancelButton = new Button
        {
            Text = "Cancel",
            Location = new Point(120, 110),
            Width = 100,
        };
        cancelButton.Click += (_, _) => { this.DialogResult = DialogResult.Cancel; this.Close(); };
        this.Controls.Add(cancelButton);
    }
}
