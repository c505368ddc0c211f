/*
 * Shows the network play menu after login and records the player's pick in Choice, closing with OK
 * for every option except Logout. When a client is supplied, a two-second timer asks the server
 * for invites and shows the first one in a clickable label. Accepting through that label,
 * AutoAcceptInvite or the notifications dialog fills AcceptedSessionId, AcceptedGameType and
 * AcceptedMaxPlayers and sets Choice to AcceptedInvite. Without a client, polling and
 * notifications do nothing. The timer is stopped and disposed when an acceptance starts and when
 * the form closes.
 */
using System.Drawing.Drawing2D;
using Common.Networking;
using Common.Protocol;

namespace Common;

/// <summary>
/// Network play submenu shown after login.
/// Provides New Game, Resume Game, Friends, Notifications and Logout options.
/// </summary>
public sealed class NetworkMainMenuForm : Form
{
    private readonly Button _newGameButton;
    private readonly Button _resumeGameButton;
    private readonly Button _friendsButton;
    private readonly Button _notificationsButton;
    private readonly Button _backButton;
    private readonly Label _inviteLabel;
    /// <summary>
    /// May be null; every network feature checks it first and returns early.
    /// </summary>
    private readonly NetworkClient? _client;
    private System.Windows.Forms.Timer? _pollTimer;
    /// <summary>
    /// Session id of the invite currently shown in the label; null when none is shown.
    /// </summary>
    private string? _pendingInviteSessionId;

    /// <summary>
    /// Defaults to Back, so a close without a button press reads as Back.
    /// </summary>
    public NetworkMenuChoice Choice { get; private set; } = NetworkMenuChoice.Back;
    public string? AcceptedSessionId { get; private set; }
    /// <summary>
    /// These defaults apply when the server's response leaves the game type or player count unset.
    /// </summary>
    public string AcceptedGameType { get; private set; } = "Campaign";
    public int AcceptedMaxPlayers { get; private set; } = 4;

    public NetworkMainMenuForm(string loggedInUsername, NetworkClient? client = null)
    {
        _client = client;
        Text = GameInfo.Title + " - Network";
        FormBorderStyle = FormBorderStyle.None;
        WindowState = FormWindowState.Maximized;
        BackColor = Color.FromArgb(10, 25, 40);
        DoubleBuffered = true;
        StartPosition = FormStartPosition.CenterScreen;

        _newGameButton = MenuStyleHelper.CreateStyledButton("New Game");
        _resumeGameButton = MenuStyleHelper.CreateStyledButton("Resume Game");
        _friendsButton = MenuStyleHelper.CreateStyledButton("Friends");
        _notificationsButton = MenuStyleHelper.CreateStyledButton("Notifications");
        _backButton = MenuStyleHelper.CreateStyledButton("Logout");

        _inviteLabel = new Label
        {
            Text = "",
            ForeColor = Color.FromArgb(255, 200, 60),
            BackColor = Color.Transparent,
            TextAlign = ContentAlignment.MiddleCenter,
            Visible = false,
        };

        _newGameButton.Click += (_, _) => { Choice = NetworkMenuChoice.NewGame; DialogResult = DialogResult.OK; Close(); };
        _resumeGameButton.Click += (_, _) => { Choice = NetworkMenuChoice.ResumeGame; DialogResult = DialogResult.OK; Close(); };
        _friendsButton.Click += (_, _) => { Choice = NetworkMenuChoice.Friends; DialogResult = DialogResult.OK; Close(); };
        _notificationsButton.Click += (_, _) => { OpenNotifications(); };
        _backButton.Click += (_, _) => { Choice = NetworkMenuChoice.Back; DialogResult = DialogResult.Cancel; Close(); };
        // Clicking the yellow invite text accepts the pending invite.
        _inviteLabel.Click += (_, _) => AcceptPendingInvite();

        Controls.Add(_newGameButton);
        Controls.Add(_resumeGameButton);
        Controls.Add(_friendsButton);
        Controls.Add(_notificationsButton);
        Controls.Add(_backButton);
        Controls.Add(_inviteLabel);

        MenuStyleHelper.SetupMenuNavigation(this, _newGameButton, _resumeGameButton, _friendsButton, _notificationsButton, _backButton);
        MenuStyleHelper.EnableBackgroundAnimation(this);
        Resize += (_, _) => LayoutButtons();
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        LayoutButtons();
        // Polling starts only once the form is on screen, not in the constructor.
        StartInvitePolling();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Stopping the timer first means no tick fires against a closed form.
        _pollTimer?.Stop();
        _pollTimer?.Dispose();
        base.OnFormClosed(e);
    }

    private void StartInvitePolling()
    {
        if (_client == null) return;
        // A WinForms timer ticks on the UI thread, so PollInvites can update the label directly.
        _pollTimer = new System.Windows.Forms.Timer { Interval = 2000 };
        _pollTimer.Tick += (_, _) => PollInvites();
        _pollTimer.Start();
    }

    private async void PollInvites()
    {
        if (_client == null) return;
        try
        {
            var response = await _client.GetInvitesAsync();
            // The form may have closed while the request was in flight; touching its controls then
            // would fail.
            if (IsDisposed) return;
            if (response.Success && response.Sessions != null && response.Sessions.Count > 0)
            {
                // Only the first invite is offered; each tick rebuilds the label from the server's
                // current list.
                var session = response.Sessions[0];
                _pendingInviteSessionId = session.SessionId;
                _inviteLabel.Text = "🎮 " + session.HostUsername + " invited you! (Click to join)";
                _inviteLabel.Visible = true;
                Invalidate();
            }
            else
            {
                // A failed or empty poll hides the label and clears the id, so a click on stale
                // text does nothing.
                _pendingInviteSessionId = null;
                _inviteLabel.Visible = false;
            }
        }
        catch { /* ignore */ }
    }

    private async void AcceptPendingInvite()
    {
        if (_client == null || _pendingInviteSessionId == null) return;
        // Polling stops before the request so a tick cannot clear or replace the pending id while
        // acceptance is in progress.
        _pollTimer?.Stop();
        _pollTimer?.Dispose();
        _pollTimer = null;

        try
        {
            // The id is copied before the await so the value sent and the value stored are the
            // same.
            string sessionId = _pendingInviteSessionId;
            var response = await _client.AcceptInviteAsync(sessionId);
            if (IsDisposed) return;
            if (response.Success)
            {
                AcceptedSessionId = sessionId;
                AcceptedGameType = response.GameType ?? "Campaign";
                // A zero or negative player count from the server falls back to 4.
                AcceptedMaxPlayers = response.MaxPlayers > 0 ? response.MaxPlayers : 4;
                Choice = NetworkMenuChoice.AcceptedInvite;
                DialogResult = DialogResult.OK;
                Close();
            }
        }
        catch { /* ignore */ }
    }

    private void OpenNotifications()
    {
        if (_client == null) return;
        // The dialog is modal; only an OK result carrying a session id counts as an accepted
        // invite.
        using var form = new NotificationsForm(_client);
        if (form.ShowDialog(this) == DialogResult.OK && form.AcceptedSessionId != null)
        {
            AcceptedSessionId = form.AcceptedSessionId;
            AcceptedGameType = form.AcceptedGameType;
            AcceptedMaxPlayers = form.AcceptedMaxPlayers;
            Choice = NetworkMenuChoice.AcceptedInvite;
            DialogResult = DialogResult.OK;
            Close();
        }
    }

    /// <summary>Accepts the currently pending invite, if any.</summary>
    public void AutoAcceptInvite()
    {
        // Does nothing until a poll has found an invite.
        if (_pendingInviteSessionId != null)
            AcceptPendingInvite();
    }

    private void LayoutButtons()
    {
        int w = ClientSize.Width;
        int h = ClientSize.Height;
        // Example at 1920x1080: buttonWidth 480, buttonHeight 90, spacing 45, totalHeight 630,
        // startY 225, centerX 720.
        int buttonWidth = Math.Max(220, w / 4);
        int buttonHeight = Math.Max(50, h / 12);
        int spacing = buttonHeight / 2;
        int totalHeight = 5 * buttonHeight + 4 * spacing;
        int startY = (h - totalHeight) / 2;
        int centerX = (w - buttonWidth) / 2;

        _newGameButton.SetBounds(centerX, startY, buttonWidth, buttonHeight);
        _resumeGameButton.SetBounds(centerX, startY + (buttonHeight + spacing), buttonWidth, buttonHeight);
        _friendsButton.SetBounds(centerX, startY + 2 * (buttonHeight + spacing), buttonWidth, buttonHeight);
        _notificationsButton.SetBounds(centerX, startY + 3 * (buttonHeight + spacing), buttonWidth, buttonHeight);
        _backButton.SetBounds(centerX, startY + 4 * (buttonHeight + spacing), buttonWidth, buttonHeight);
        // The invite label takes one slot above New Game, at y = 225 - 90 - 45 = 90 in the
        // example, and is 50 pixels wider on each side.
        _inviteLabel.SetBounds(centerX - 50, startY - buttonHeight - spacing, buttonWidth + 100, buttonHeight);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        MenuStyleHelper.DrawFormBackground(g, ClientSize.Width, ClientSize.Height);

        // The title scales with width: at 1920 pixels it is 96 pixels, never below 28.
        float titleSize = Math.Max(28f, ClientSize.Width / 20f);
        using Font titleFont = new Font("Impact", titleSize, FontStyle.Bold, GraphicsUnit.Pixel);
        string titleText = "NETWORK PLAY";
        SizeF titleSizeF = g.MeasureString(titleText, titleFont);
        using SolidBrush titleBrush = new SolidBrush(Color.FromArgb(200, 210, 220));
        g.DrawString(titleText, titleFont, titleBrush,
            (ClientSize.Width - titleSizeF.Width) / 2f,
            ClientSize.Height * 0.12f);
    }
}
