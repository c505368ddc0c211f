/*
 * Full-screen menu that asks for local or network play and reports the choice through
 * SelectedPlayType and the dialog result. Each choice button sets the property, returns OK and
 * closes the form, while Back returns Cancel without touching the property. LayoutButtons places
 * the buttons when the form is shown and again on every resize. OnPaint draws the shared menu
 * background and a header above them.
 */
namespace Common;

using System.Windows.Forms;
using System.Drawing;

public class PlayTypeForm : Form
{
    /// <summary>
    /// Meaningful only after an OK result; after Back it keeps whatever value it already had.
    /// </summary>
    public PlayType SelectedPlayType { get; private set; }
    private readonly Button _localButton;
    private readonly Button _networkButton;
    private readonly Button _backButton;

    public PlayTypeForm()
    {
        this.Text = GameInfo.Title + " - Play Type";
        this.FormBorderStyle = FormBorderStyle.None;
        this.WindowState = FormWindowState.Maximized;
        this.BackColor = Color.FromArgb(10, 25, 40);
        this.DoubleBuffered = true;
        this.StartPosition = FormStartPosition.CenterScreen;

        _localButton  = MenuStyleHelper.CreateStyledButton("Local Play");
        _networkButton = MenuStyleHelper.CreateStyledButton("Network Play");
        _backButton = MenuStyleHelper.CreateStyledButton("Back");

        _localButton.Click += (_, _) =>
        {
            SelectedPlayType = PlayType.Local;
            this.DialogResult = DialogResult.OK;
            this.Close();
        };

        _networkButton.Click += (_, _) =>
        {
            SelectedPlayType = PlayType.Network;
            this.DialogResult = DialogResult.OK;
            this.Close();
        };

        _backButton.Click += (_, _) =>
        {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        };

        this.Controls.Add(_localButton);
        this.Controls.Add(_networkButton);
        this.Controls.Add(_backButton);

        Resize += (_, _) => LayoutButtons();

        // The buttons are passed in the same top-to-bottom order in which LayoutButtons stacks
        // them.
        MenuStyleHelper.SetupMenuNavigation(this, new[] { _localButton, _networkButton, _backButton });
        MenuStyleHelper.EnableBackgroundAnimation(this);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        LayoutButtons();
    }

    private void LayoutButtons()
    {
        int clientWidth  = ClientSize.Width;
        int clientHeight = ClientSize.Height;
        // Sizes scale with the client area but never drop below 220 by 50 pixels. For 1920 by 1080
        // this gives 480 by 90 with a 45-pixel gap, startX 720 and startY (1080 - 270) / 2 = 405,
        // so the buttons sit at y 405, 540 and 675.
        int buttonWidth  = Math.Max(220, clientWidth / 4);
        int buttonHeight = Math.Max(50, clientHeight / 12);
        int gap          = buttonHeight / 2;

        int totalHeight = 2 * buttonHeight + 2 * gap;
        int startY = (clientHeight - totalHeight) / 2;
        int startX = (clientWidth - buttonWidth) / 2;

        _localButton.SetBounds(startX,  startY,                          buttonWidth, buttonHeight);
        _networkButton.SetBounds(startX, startY + buttonHeight + gap,    buttonWidth, buttonHeight);
        _backButton.SetBounds(startX,  startY + 2 * (buttonHeight + gap), buttonWidth, buttonHeight);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

        MenuStyleHelper.DrawFormBackground(g, ClientSize.Width, ClientSize.Height);

        // The header grows with width, to 96 pixels at 1920 wide, with a 28-pixel floor. It is
        // centred horizontally and placed at 15 percent of the height, and its font and brush are
        // disposed at the end of each paint.
        float headerSize = Math.Max(28f, ClientSize.Width / 20f);
        using var headerFont = new Font("Impact", headerSize, FontStyle.Bold, GraphicsUnit.Pixel);
        const string headerText = "SELECT PLAY TYPE";
        SizeF headerSz = g.MeasureString(headerText, headerFont);
        float hx = (ClientSize.Width - headerSz.Width) / 2f;
        float hy = ClientSize.Height * 0.15f;
        using var brush = new SolidBrush(Color.FromArgb(200, 210, 220));
        g.DrawString(headerText, headerFont, brush, hx, hy);
    }

}
