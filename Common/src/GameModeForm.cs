/*
 * Shows a borderless, maximised menu where the player picks a game mode, and reports the choice
 * through SelectedMode and DialogResult. Each mode button sets the mode and closes with OK, and
 * Back closes with Cancel. The original-levels button is shown only when
 * GameInfo.HasOriginalLevels is true. LayoutButtons stacks the visible buttons in the centre on
 * every Resize and again in OnShown. OnPaint draws the shared background, the title and, while the
 * campaign is locked, an unlock hint.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Common;

/// <summary>
/// Full-screen game mode selection form (Campaign, Short Game, Original Game Levels).
/// </summary>
public class GameModeForm : Form
{
    private readonly Button _campaignButton;
    private readonly Button _shortGameButton;
    private readonly Button _originalLevelsButton;
    private readonly Button _backButton;

    /// <summary>
    /// Only the mode buttons set this, and Back leaves it unchanged, so only a DialogResult of OK
    /// means a mode was chosen.
    /// </summary>
    public GameMode SelectedMode { get; private set; }

    public GameModeForm()
    {
        Text = $"{GameInfo.Title} - Game Mode";
        FormBorderStyle = FormBorderStyle.None;
        WindowState = FormWindowState.Maximized;
        BackColor = Color.FromArgb(10, 25, 40);
        DoubleBuffered = true;
        StartPosition = FormStartPosition.CenterScreen;

        _campaignButton = MenuStyleHelper.CreateStyledButton("Campaign");
        _shortGameButton = MenuStyleHelper.CreateStyledButton("Short Game");
        _originalLevelsButton = MenuStyleHelper.CreateStyledButton("Original Game Levels");
        _backButton = MenuStyleHelper.CreateStyledButton("Back");

        // The handler checks the unlock state again, so a locked campaign is never returned as the
        // mode, whatever the button's enabled state.
        _campaignButton.Click += (_, _) =>
        {
            if (!Common.Platform.PurchaseManager.IsCampaignUnlocked())
                return;
            SelectedMode = GameMode.Campaign;
            DialogResult = DialogResult.OK;
            Close();
        };
        // The lock state is read once, when the form is built, so the disabled look does not
        // follow purchases made while the form is open.
        if (!Common.Platform.PurchaseManager.IsCampaignUnlocked())
        {
            _campaignButton.Enabled = false;
            _campaignButton.Text = "Campaign  🔒";
            _campaignButton.ForeColor = Color.FromArgb(100, 120, 130);
            _campaignButton.Cursor = Cursors.Default;
        }
        _shortGameButton.Click += (_, _) => { SelectedMode = GameMode.ShortGame; DialogResult = DialogResult.OK; Close(); };
        _originalLevelsButton.Click += (_, _) => { SelectedMode = GameMode.OriginalGameLevels; DialogResult = DialogResult.OK; Close(); };
        _backButton.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };

        // The original-levels button is always created and wired, but it is added only when
        // HasOriginalLevels is true. LayoutButtons and the navigation list apply the same check,
        // so all three must agree.
        Controls.Add(_campaignButton);
        Controls.Add(_shortGameButton);
        if (GameInfo.HasOriginalLevels)
            Controls.Add(_originalLevelsButton);
        Controls.Add(_backButton);

        Resize += (_, _) => LayoutButtons();

        var navButtons = new List<Button> { _campaignButton, _shortGameButton };
        if (GameInfo.HasOriginalLevels)
            navButtons.Add(_originalLevelsButton);
        navButtons.Add(_backButton);
        MenuStyleHelper.SetupMenuNavigation(this, navButtons.ToArray());
        MenuStyleHelper.EnableBackgroundAnimation(this);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        LayoutButtons();
    }

    private void LayoutButtons()
    {
        int clientW = ClientSize.Width;
        int clientH = ClientSize.Height;

        // Sizes scale with the client area but never go below 220 by 50 pixels, and the gap is
        // half a button height: at 1920 by 1080 each button is 480 by 90 with a 45-pixel gap.
        int buttonW = Math.Max(220, clientW / 4);
        int buttonH = Math.Max(50, clientH / 12);
        int buttonSpacing = buttonH / 2;

        // With four buttons the stack is 4 * 135 - 45 = 495 pixels tall, because the last gap is
        // dropped. It starts at y = (1080 - 495) / 2 = 292 and x = (1920 - 480) / 2 = 720.
        int totalButtons = 2 + (GameInfo.HasOriginalLevels ? 1 : 0) + 1;
        int totalHeight = totalButtons * (buttonH + buttonSpacing) - buttonSpacing;
        int currentY = (clientH - totalHeight) / 2;
        int centerX = (clientW - buttonW) / 2;

        // buttonIdx advances only for placed buttons, so Back moves up one slot when the
        // original-levels button is hidden.
        int buttonIdx = 0;
        _campaignButton.SetBounds(centerX, currentY + buttonIdx * (buttonH + buttonSpacing), buttonW, buttonH); buttonIdx++;
        _shortGameButton.SetBounds(centerX, currentY + buttonIdx * (buttonH + buttonSpacing), buttonW, buttonH); buttonIdx++;
        if (GameInfo.HasOriginalLevels)
        {
            _originalLevelsButton.SetBounds(centerX, currentY + buttonIdx * (buttonH + buttonSpacing), buttonW, buttonH); buttonIdx++;
        }
        _backButton.SetBounds(centerX, currentY + buttonIdx * (buttonH + buttonSpacing), buttonW, buttonH);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        int clientWidth = ClientSize.Width, clientHeight = ClientSize.Height;
        MenuStyleHelper.DrawFormBackground(g, clientWidth, clientHeight);

        // The title is at least 28 pixels high (96 at 1920 wide). It is drawn first in translucent
        // black offset by 3 pixels as a shadow, then in the text colour at 12% of the height.
        float titleSize = Math.Max(28f, clientWidth / 20f);
        using var titleFont = new Font("Impact", titleSize, FontStyle.Bold, GraphicsUnit.Pixel);
        string title = "SELECT GAME MODE";
        var titleTextSize = g.MeasureString(title, titleFont);
        float titleX = (clientWidth - titleTextSize.Width) / 2, titleY = clientHeight * 0.12f;
        using var shadowBrush = new SolidBrush(Color.FromArgb(100, 0, 0, 0));
        g.DrawString(title, titleFont, shadowBrush, titleX + 3, titleY + 3);
        using var textBrush = new SolidBrush(Color.FromArgb(200, 210, 220));
        g.DrawString(title, titleFont, textBrush, titleX, titleY);
        // The hint needs both a locked campaign and an available store. It is centred at 88% of
        // the height.
        if (!Common.Platform.PurchaseManager.IsCampaignUnlocked() && Common.Platform.PurchaseManager.IsStoreAvailable)
        {
            float hintSize = Math.Max(12f, clientWidth / 60f);
            using var hintFont = new Font("Segoe UI", hintSize, FontStyle.Italic, GraphicsUnit.Pixel);
            using var hintBrush = new SolidBrush(Color.FromArgb(180, 255, 200, 60));
            string hint = "Visit the Store from the main menu to unlock the Campaign";
            var hintTextSize = g.MeasureString(hint, hintFont);
            float hintX = (clientWidth - hintTextSize.Width) / 2;
            float hintY = clientHeight * 0.88f;
            g.DrawString(hint, hintFont, hintBrush, hintX, hintY);
        }
    }
}
