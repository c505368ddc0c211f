/*
 * Shows a full-screen lobby dialog where a logged-in user manages friends and chooses how to start
 * a networked game. Each button handler calls the NetworkClient asynchronously and writes the
 * server's message, or the exception text, to the status label. On success it reloads the lists
 * through RefreshFriends and RefreshSessions. The lists hold display strings, so handlers get
 * usernames and session ids back by splitting strings in the formats those refresh methods build.
 * LayoutControls and OnPaint compute the same three-panel geometry separately, so the painted
 * titles and frames line up with the lists only while both formulas match.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using Common.Networking;
using Common.Protocol;

namespace Common;

public sealed class NetworkLobbyForm : Form
{
    private readonly NetworkClient _client;
    private readonly ListBox _friendsList;
    private readonly ListBox _requestsList;
    private readonly ListBox _sessionsList;
    private readonly TextBox _addFriendBox;
    private readonly Button _addFriendButton;
    private readonly Button _removeFriendButton;
    private readonly Button _acceptRequestButton;
    private readonly Button _declineRequestButton;
    private readonly Button _refreshButton;
    private readonly Button _newGameButton;
    private readonly Button _loadGameButton;
    private readonly Button _backButton;
    private readonly Label _statusLabel;

    /// <summary>
    /// Stays Cancelled unless New Game or Resume Game sets it, so a close that bypasses those
    /// handlers reports cancellation.
    /// </summary>
    public NetworkLobbyResult Result { get; private set; } = NetworkLobbyResult.Cancelled;
    /// <summary>
    /// Holds bare usernames without the online marker, and is filled only by the New Game handler.
    /// </summary>
    public List<string> InvitedFriends { get; private set; } = [];
    /// <summary>
    /// Remains null until Resume Game runs with a session selected.
    /// </summary>
    public string? SelectedSessionId { get; private set; }

    public NetworkLobbyForm(NetworkClient client)
    {
        _client = client;
        Text = $"{GameInfo.Title} - Network Lobby";
        FormBorderStyle = FormBorderStyle.None;
        WindowState = FormWindowState.Maximized;
        BackColor = Color.FromArgb(10, 25, 40);
        DoubleBuffered = true;
        StartPosition = FormStartPosition.CenterScreen;

        _friendsList = new ListBox
        {
            BackColor = Color.FromArgb(20, 40, 60),
            ForeColor = Color.White,
            SelectionMode = SelectionMode.MultiExtended
        };
        _requestsList = new ListBox
        {
            BackColor = Color.FromArgb(20, 40, 60),
            ForeColor = Color.FromArgb(255, 220, 150)
        };
        _sessionsList = new ListBox
        {
            BackColor = Color.FromArgb(20, 40, 60),
            ForeColor = Color.White
        };
        _addFriendBox = new TextBox { BackColor = Color.FromArgb(30, 50, 70), ForeColor = Color.White };
        _addFriendButton = MenuStyleHelper.CreateStyledButton("Add Friend");
        _removeFriendButton = MenuStyleHelper.CreateStyledButton("Remove Friend");
        _acceptRequestButton = MenuStyleHelper.CreateStyledButton("Accept");
        _declineRequestButton = MenuStyleHelper.CreateStyledButton("Decline");
        _refreshButton = MenuStyleHelper.CreateStyledButton("Refresh");
        _newGameButton = MenuStyleHelper.CreateStyledButton("New Game");
        _loadGameButton = MenuStyleHelper.CreateStyledButton("Resume Game");
        _backButton = MenuStyleHelper.CreateStyledButton("Back");
        _statusLabel = new Label
        {
            ForeColor = Color.FromArgb(200, 220, 200),
            Text = $"Logged in as: {client.LoggedInUsername}"
        };

        _addFriendButton.Click += async (_, __) =>
        {
            try
            {
                var username = _addFriendBox.Text.Trim();
                // Whitespace-only input is caught here because of the Trim above, so no network
                // call is made.
                if (string.IsNullOrEmpty(username)) { _statusLabel.Text = "Enter a username to add."; return; }
                _statusLabel.Text = "Adding friend...";
                var response = await _client.AddFriendAsync(username);
                _statusLabel.Text = response.Message ?? "";
                // The typed name is cleared only on success, so a failed add leaves it for
                // correction.
                if (response.Success) { _addFriendBox.Text = ""; await RefreshFriends(); }
            }
            catch (Exception ex) { _statusLabel.Text = $"Error: {ex.Message}"; }
        };

        _removeFriendButton.Click += async (_, __) =>
        {
            try
            {
                // The list allows multi-select, but only the item SelectedItem reports is removed
                // here, not every selected friend.
                if (_friendsList.SelectedItem is string selected)
                {
                    // Entries look like "alice [Online]" or "alice ", so the first space-separated
                    // token is the username, "alice" in both cases.
                    var username = selected.Split(' ')[0];
                    var response = await _client.RemoveFriendAsync(username);
                    _statusLabel.Text = response.Message ?? "";
                    if (response.Success) await RefreshFriends();
                }
                else { _statusLabel.Text = "Select a friend to remove."; }
            }
            catch (Exception ex) { _statusLabel.Text = $"Error: {ex.Message}"; }
        };

        _refreshButton.Click += async (_, __) =>
        {
            // The calls run in sequence, so an exception from the friends refresh skips the
            // sessions refresh.
            try { await RefreshFriends(); await RefreshSessions(); }
            catch (Exception ex) { _statusLabel.Text = $"Error: {ex.Message}"; }
        };

        _acceptRequestButton.Click += async (_, __) =>
        {
            try
            {
                if (_requestsList.SelectedItem is string req)
                {
                    // Request entries are stored as raw usernames by RefreshFriends, so they are
                    // passed on unchanged.
                    var response = await _client.AcceptFriendAsync(req);
                    _statusLabel.Text = response.Message ?? "";
                    if (response.Success) await RefreshFriends();
                }
                else { _statusLabel.Text = "Select a request to accept."; }
            }
            catch (Exception ex) { _statusLabel.Text = $"Error: {ex.Message}"; }
        };

        _declineRequestButton.Click += async (_, __) =>
        {
            try
            {
                if (_requestsList.SelectedItem is string req)
                {
                    var response = await _client.DeclineFriendAsync(req);
                    _statusLabel.Text = response.Message ?? "";
                    // RefreshFriends rebuilds the requests list too, which removes the declined
                    // entry.
                    if (response.Success) await RefreshFriends();
                }
                else { _statusLabel.Text = "Select a request to decline."; }
            }
            catch (Exception ex) { _statusLabel.Text = $"Error: {ex.Message}"; }
        };

        _newGameButton.Click += (_, __) =>
        {
            InvitedFriends = [];
            // Every selected friend is invited, since the list allows multi-select. With nothing
            // selected the game starts with an empty invite list.
            foreach (var item in _friendsList.SelectedItems)
                if (item is string selected)
                    InvitedFriends.Add(selected.Split(' ')[0]);
            // DialogResult is set before Close so the caller sees OK, and reads Result and
            // InvitedFriends afterwards.
            Result = NetworkLobbyResult.StartNewGame;
            DialogResult = DialogResult.OK;
            Close();
        };

        _loadGameButton.Click += (_, __) =>
        {
            // With no session selected the click does nothing: no status message is shown and the
            // form stays open.
            if (_sessionsList.SelectedItem is string session)
            {
                // Entries look like "abc | Level1 | alice, bob"; splitting on '|' gives "abc ",
                // and Trim drops the trailing space to give "abc".
                SelectedSessionId = session.Split('|')[0].Trim();
                Result = NetworkLobbyResult.LoadGame;
                DialogResult = DialogResult.OK;
                Close();
            }
        };

        _backButton.Click += (_, __) =>
        {
            // Only Back clears ClientSession; New Game and Resume Game close without clearing it.
            ClientSession.Clear();
            Result = NetworkLobbyResult.Cancelled;
            DialogResult = DialogResult.Cancel;
            Close();
        };

        Controls.Add(_friendsList);
        Controls.Add(_requestsList);
        Controls.Add(_sessionsList);
        Controls.Add(_addFriendBox);
        Controls.Add(_addFriendButton);
        Controls.Add(_removeFriendButton);
        Controls.Add(_acceptRequestButton);
        Controls.Add(_declineRequestButton);
        Controls.Add(_refreshButton);
        Controls.Add(_newGameButton);
        Controls.Add(_loadGameButton);
        Controls.Add(_backButton);
        Controls.Add(_statusLabel);

        MenuStyleHelper.SetupMenuNavigation(
            this,
            [_addFriendButton, _removeFriendButton, _acceptRequestButton, _declineRequestButton,
             _refreshButton, _newGameButton, _loadGameButton, _backButton],
            [_friendsList, _requestsList, _sessionsList]);
        MenuStyleHelper.EnableBackgroundAnimation(this);

        // Every resize reruns the whole layout from the current client size.
        Resize += (_, __) => LayoutControls();
        // Layout runs before loading so the lists are sized before any items arrive; load errors
        // go to the status label rather than escaping the event.
        Shown += async (_, __) =>
        {
            Cursor.Show();
            LayoutControls();
            try { await RefreshFriends(); await RefreshSessions(); }
            catch (Exception ex) { _statusLabel.Text = $"Error: {ex.Message}"; }
        };
        // Pairs with Cursor.Show in the Shown handler, hiding the cursor again whichever button
        // closes the form.
        FormClosing += (_, __) => Cursor.Hide();
    }

    private void LayoutControls()
    {
        var w = ClientSize.Width;
        var h = ClientSize.Height;
        var margin = 40;
        // Four margins (left edge, two gaps, right edge) surround three equal panels; at w=1920
        // this gives (1920-160)/3 = 586.
        var panelW = (w - margin * 4) / 3;
        // Button height scales with the window but never drops below 50; at h=1080 it is 90.
        var buttonH = Math.Max(50, h / 12);

        var panelTop = h / 5;
        _statusLabel.SetBounds(margin, panelTop - 30, w - margin * 2, 24);

        var listH = h / 3;
        _friendsList.SetBounds(margin, panelTop, panelW, listH);
        _requestsList.SetBounds(margin * 2 + panelW, panelTop, panelW, listH);
        _sessionsList.SetBounds(margin * 3 + panelW * 2, panelTop, panelW, listH);

        var actionY = panelTop + listH + 15;
        // At w=1920 this is 293; narrow windows keep at least 130.
        var btnW = Math.Max(130, panelW / 2);
        // The text box fills what the Add Friend button leaves of the first panel, minus a 10 px
        // gap: 586-293-10 = 283 at w=1920.
        _addFriendBox.SetBounds(margin, actionY, panelW - btnW - 10, 32);
        _addFriendButton.SetBounds(margin + panelW - btnW, actionY - 2, btnW, buttonH);
        _removeFriendButton.SetBounds(margin, actionY + buttonH + 8, btnW, buttonH);

        var reqX = margin * 2 + panelW;
        _acceptRequestButton.SetBounds(reqX, actionY - 2, btnW, buttonH);
        _declineRequestButton.SetBounds(reqX + btnW + 10, actionY - 2, btnW, buttonH);
        _refreshButton.SetBounds(margin + btnW + 10, actionY + buttonH + 8, btnW, buttonH);

        // Reserves two button rows, the 15 px gap between them, a further 5 px and the bottom
        // margin; at h=1080 with buttonH=90 this gives 1080-40-180-20 = 840.
        var bottomY = h - margin - buttonH * 2 - 20;
        var btnBigW = Math.Max(200, w / 5);
        // New Game and Resume Game sit symmetrically about the centre with 30 px between them, and
        // Back is centred on the row below.
        _newGameButton.SetBounds(w / 2 - btnBigW - 15, bottomY, btnBigW, buttonH);
        _loadGameButton.SetBounds(w / 2 + 15, bottomY, btnBigW, buttonH);
        _backButton.SetBounds(w / 2 - btnBigW / 2, bottomY + buttonH + 15, btnBigW, buttonH);
    }

    private async Task RefreshFriends()
    {
        // If this call throws, the clears below never run and the old entries stay visible; a
        // failed response instead leaves both lists empty.
        var response = await _client.GetFriendsAsync();
        _friendsList.Items.Clear();
        _requestsList.Items.Clear();

        if (response.Success)
        {
            if (response.Friends != null)
            {
                for (int i = 0; i < response.Friends.Count; i++)
                {
                    var name = response.Friends[i];
                    // Online flags are matched to friends by index, and a missing or shorter flag
                    // list counts the friend as offline.
                    var online = response.FriendsOnline != null && i < response.FriendsOnline.Count && response.FriendsOnline[i];
                    // Offline entries keep a trailing space, which the Split(' ')[0] in the
                    // handlers still reduces to the bare name.
                    _friendsList.Items.Add($"{name} {(online ? "[Online]" : "")}");
                }
            }
            if (response.IncomingFriendRequests != null)
            {
                foreach (var req in response.IncomingFriendRequests)
                    _requestsList.Items.Add(req);
            }
        }
    }

    private async Task RefreshSessions()
    {
        var response = await _client.GetSessionsAsync();
        _sessionsList.Items.Clear();
        // An unsuccessful response leaves the list empty instead of showing stale sessions.
        if (response.Success && response.Sessions != null)
        {
            foreach (var session in response.Sessions)
                _sessionsList.Items.Add($"{session.SessionId} | {session.LevelName} | {string.Join(", ", session.Players)}");
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The background is painted first so the header, titles and frames draw on top of it.
        MenuStyleHelper.DrawFormBackground(g, ClientSize.Width, ClientSize.Height);

        var w = ClientSize.Width;
        var h = ClientSize.Height;

        // The header scales with width at w/20, with a 28 px floor; at w=1920 it is 96 px.
        var headerSize = Math.Max(28f, w / 20f);
        using var headerFont = new Font("Impact", headerSize, FontStyle.Bold, GraphicsUnit.Pixel);
        using var headerBrush = new SolidBrush(Color.FromArgb(200, 210, 220));
        const string header = "NETWORK LOBBY";
        var headerSizeMeasure = g.MeasureString(header, headerFont);
        // Centred horizontally using the measured text width and placed 8% of the height down.
        g.DrawString(header, headerFont, headerBrush, (w - headerSizeMeasure.Width) / 2f, h * 0.08f);

        var margin = 40;
        // Repeats the LayoutControls formulas so the titles and frames match the list positions.
        var panelW = (w - margin * 4) / 3;
        var labelY = h / 5 - 18;
        var labelSize = Math.Max(14f, w / 60f);
        using var labelFont = new Font("Impact", labelSize, FontStyle.Bold, GraphicsUnit.Pixel);
        using var labelBrush = new SolidBrush(Color.FromArgb(100, 200, 230));
        g.DrawString("FRIENDS", labelFont, labelBrush, margin, labelY);
        g.DrawString("FRIEND REQUESTS", labelFont, labelBrush, margin * 2 + panelW, labelY);
        g.DrawString("SAVED GAMES", labelFont, labelBrush, margin * 3 + panelW * 2, labelY);

        var panelTop = h / 5;
        var listH = h / 3;
        // The alpha of 60 makes the frames faint over the animated background.
        using var panelPen = new Pen(Color.FromArgb(60, 100, 160, 220), 1.5f);
        // Each frame sits 2 px outside its list and is 3 px larger, so it stays visible around the
        // list's edge.
        g.DrawRectangle(panelPen, margin - 2, panelTop - 2, panelW + 3, listH + 3);
        g.DrawRectangle(panelPen, margin * 2 + panelW - 2, panelTop - 2, panelW + 3, listH + 3);
        g.DrawRectangle(panelPen, margin * 3 + panelW * 2 - 2, panelTop - 2, panelW + 3, listH + 3);
    }
}
