/*
 * Builds the full-screen, borderless menu screens: a network lobby, a local-game screen choice, a
 * local play menu and the main menu. Each form creates its buttons through MenuStyleHelper, wires
 * keyboard navigation and background animation, and positions controls in a layout method that
 * runs on Shown and on every Resize. Every OnPaint draws the shared background first and then a
 * title centered from the measured text width. The selection forms close with DialogResult.OK and
 * set Choice, or close with DialogResult.Cancel and leave Choice unset, so callers read Choice
 * only after OK. The lobby reacts to NetworkSession events and also reaches an account client to
 * list and invite friends.
 */
namespace Common;

/// <summary>
/// Shows the players in a networked session and lets the local player toggle ready, invite a
/// friend, and (as host) start the game. It closes with OK when the session reports that the game
/// has started, and with Cancel when the player backs out.
/// </summary>
public sealed class LobbyForm : Form
{
    private readonly NetworkSession networkSession;
    /// <summary>
    /// Optional; when null, the friends list stays empty and inviting only shows a status message.
    /// </summary>
    private readonly Common.Networking.NetworkClient? accountClient;
    private readonly Label headerLabel;
    private readonly ListBox playersList;
    private readonly ListBox friendsList;
    private readonly Button readyButton;
    private readonly Button inviteButton;
    private readonly Button startButton;
    private readonly Button cancelButton;
    private readonly Label statusLabel;
    private readonly bool autoReady;
    private readonly bool autoStartHost;
    /// <summary>
    /// Clamped into 2..4 by the constructor and passed to CanHostStartGame, both for enabling Start
    /// and for the automatic host start.
    /// </summary>
    private readonly int minimumPlayersToStart;
    /// <summary>
    /// Pause in milliseconds before an automatic host start; zero or negative means no pause.
    /// </summary>
    private readonly int autoDelayMs;
    /// <summary>
    /// Local copy of the ready flag, flipped by ToggleReady and pushed to the session, so the
    /// button caption and the session stay in step.
    /// </summary>
    private bool localReady;

    /// <summary>
    /// Lobby identifier passed to the invite call; while it is null or empty, no invite request
    /// goes to the account server.
    /// </summary>
    public string? SessionId { get; set; }

    public LobbyForm(NetworkSession networkSession, Common.Networking.NetworkClient? accountClient = null, bool autoReady = false, bool autoStartHost = false, int minimumPlayersToStart = 2, int autoDelayMs = 0)
    {
        this.networkSession = networkSession;
        this.accountClient = accountClient;
        this.autoReady = autoReady;
        this.autoStartHost = autoStartHost;
        // Keeps the start threshold between 2 and 4 players: 1 becomes 2, 6 becomes 4, and 3 is
        // kept.
        this.minimumPlayersToStart = Math.Clamp(minimumPlayersToStart, 2, 4);
        this.autoDelayMs = autoDelayMs;
        Text = $"{GameInfo.Title} - Game Lobby";
        FormBorderStyle = FormBorderStyle.None;
        WindowState = FormWindowState.Maximized;
        BackColor = Color.FromArgb(10, 25, 40);
        DoubleBuffered = true;
        StartPosition = FormStartPosition.CenterScreen;

        headerLabel = new Label
        {
            ForeColor = Color.FromArgb(100, 200, 230),
            Text = $"Player {networkSession.LocalPlayerNumber} ({(networkSession.IsHost ? "Host" : "Client")})"
        };
        statusLabel = new Label
        {
            ForeColor = Color.FromArgb(200, 220, 200),
            Text = ""
        };
        playersList = new ListBox
        {
            BackColor = Color.FromArgb(20, 40, 60),
            ForeColor = Color.White
        };
        friendsList = new ListBox
        {
            BackColor = Color.FromArgb(20, 40, 60),
            ForeColor = Color.White
        };
        
        readyButton = MenuStyleHelper.CreateStyledButton("Ready");
        inviteButton = MenuStyleHelper.CreateStyledButton("Invite Friend");
        startButton = MenuStyleHelper.CreateStyledButton("Start Game");
        cancelButton = MenuStyleHelper.CreateStyledButton("Cancel");
        // Only the host can ever enable Start; RefreshLobby later narrows this to hosts with
        // enough players.
        startButton.Enabled = networkSession.IsHost;

        readyButton.Click += (_, _) => ToggleReady();
        inviteButton.Click += async (_, _) =>
        {
            try
            {
                if (accountClient is null)
                {
                    statusLabel.Text = "No account connection.";
                    return;
                }
                if (friendsList.SelectedItem is string friendEntry)
                {
                    // Friend entries are formatted by LoadFriends as "name" followed by a space
                    // and an optional "[Online]" tag, so the first space-separated token is the
                    // name: "player7 [Online]" gives "player7".
                    var friendName = friendEntry.Split(' ')[0];
                    statusLabel.Text = $"Inviting {friendName}...";
                    // Send invite through account server
                    if (!string.IsNullOrEmpty(SessionId))
                    {
                        var response = await accountClient.InvitePlayerAsync(SessionId, friendName);
                        // A failed response falls back to the server message, and to a generic
                        // text when that message is null.
                        statusLabel.Text = response.Success ? $"Invite sent to {friendName}!" : (response.Message ?? "Failed to invite.");
                    }
                    else
                    {
                        statusLabel.Text = $"Invite sent to {friendName}!";
                    }
                }
                else
                {
                    statusLabel.Text = "Select a friend to invite.";
                }
            }
            catch (Exception ex)
            {
                statusLabel.Text = $"Error: {ex.Message}";
            }
        };
        // The form does not close here; it closes when the session raises StartGameReceived.
        startButton.Click += (_, _) => networkSession.StartGame();
        cancelButton.Click += (_, _) =>
        {
            DialogResult = DialogResult.Cancel;
            Close();
        };

        Controls.Add(headerLabel);
        Controls.Add(statusLabel);
        Controls.Add(playersList);
        Controls.Add(friendsList);
        Controls.Add(readyButton);
        Controls.Add(inviteButton);
        Controls.Add(startButton);
        Controls.Add(cancelButton);
        MenuStyleHelper.SetupMenuNavigation(this, readyButton, inviteButton, startButton, cancelButton);
        MenuStyleHelper.EnableBackgroundAnimation(this);

        networkSession.LobbyStateChanged += HandleLobbyStateChanged;
        networkSession.StartGameReceived += HandleStartGameReceived;
        // Detaches the session handlers on close, so later lobby or start events no longer reach
        // this form.
        FormClosed += (_, _) =>
        {
            networkSession.LobbyStateChanged -= HandleLobbyStateChanged;
            networkSession.StartGameReceived -= HandleStartGameReceived;
        };
        Shown += async (_, _) =>
        {
            // Lays out on Shown because the maximized client size is known by then; Resize keeps
            // it current afterwards.
            LayoutControls();
            // Auto-ready only switches a player who is not yet ready, because ToggleReady would
            // otherwise flip them back to not ready.
            if (this.autoReady && !localReady)
            {
                ToggleReady();
            }
            await LoadFriends();
        };
        Resize += (_, _) => LayoutControls();
        // Fills the player list from the session's current state before any event arrives; with
        // autoStartHost set and enough players, this call can already start the game during
        // construction.
        RefreshLobby(networkSession.GetLobbyPlayers());
    }

    /// <summary>
    /// Replaces the friends list with the account server's friends, marking each one whose online
    /// flag is set. Nothing changes when there is no account client, and the list keeps its old
    /// entries if the request throws before the clear.
    /// </summary>
    private async Task LoadFriends()
    {
        if (accountClient is null) return;
        try
        {
            var response = await accountClient.GetFriendsAsync();
            friendsList.Items.Clear();
            if (response.Success && response.Friends is not null)
            {
                for (int i = 0; i < response.Friends.Count; i++)
                {
                    // Online flags are matched to friends by index; a missing flags list or a list
                    // shorter than the friends list counts the unmatched friends as offline.
                    bool online = response.FriendsOnline is not null && i < response.FriendsOnline.Count && response.FriendsOnline[i];
                    friendsList.Items.Add($"{response.Friends[i]} {(online ? "[Online]" : "")}");
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Places the two lists side by side under the header row, Ready and Invite under their lists,
    /// and Start and Cancel as a centered pair below. At 1920x1080: buttons 320x90, each column 900
    /// wide, lists at y 216 and 360 tall, Ready/Invite at y 596, Start/Cancel at y 701 starting at
    /// x 633.
    /// </summary>
    private void LayoutControls()
    {
        var w = ClientSize.Width;
        var h = ClientSize.Height;
        // Button sizes scale with the window but never fall below 180x50.
        var buttonW = Math.Max(180, w / 6);
        var buttonH = Math.Max(50, h / 12);
        var margin = 40;
        // Two equal columns with three margins: left, between, and right.
        var headerW = (w - margin * 3) / 2;

        // Title at top
        var topY = h / 5;
        headerLabel.SetBounds(margin, topY - 40, headerW, 28);
        statusLabel.SetBounds(margin + headerW + margin, topY - 40, headerW, 28);

        // Lists below title
        var listTopY = topY;
        // Lists take a third of the height, with at least 200 pixels.
        var listH = Math.Max(200, h / 3);
        playersList.SetBounds(margin, listTopY, headerW, listH);
        friendsList.SetBounds(margin * 2 + headerW, listTopY, headerW, listH);

        // Buttons below lists
        var btnTopY = listTopY + listH + 20;
        readyButton.SetBounds(margin, btnTopY, buttonW, buttonH);
        inviteButton.SetBounds(margin * 2 + headerW, btnTopY, buttonW, buttonH);

        // Start/Cancel centered below
        var startCancelY = btnTopY + buttonH + 15;
        var totalWidth = buttonW * 2 + 15;
        // Centers Start plus the 15-pixel gap plus Cancel, so the pair straddles the middle of the
        // window.
        var startX = w / 2 - totalWidth / 2;
        startButton.SetBounds(startX, startCancelY, buttonW, buttonH);
        cancelButton.SetBounds(startX + buttonW + 15, startCancelY, buttonW, buttonH);
    }

    /// <summary>
    /// Flips the local ready state, shows the opposite action on the button, and reports the new
    /// state to the session.
    /// </summary>
    private void ToggleReady()
    {
        localReady = !localReady;
        readyButton.Text = localReady ? "Unready" : "Ready";
        networkSession.SetLocalReady(localReady);
    }

    private void HandleLobbyStateChanged(IReadOnlyList<Common.Protocol.LobbyPlayerInfo> players)
    {
        // Lobby updates are routed through SafeInvokeOnUIThread instead of touching the list box
        // directly from the event.
        SafeInvokeOnUIThread(() => RefreshLobby(players));
    }

    private void HandleStartGameReceived()
    {
        // Closing with OK tells the caller that the host started the game.
        SafeInvokeOnUIThread(() =>
        {
            DialogResult = DialogResult.OK;
            Close();
        });
    }

    /// <summary>
    /// Runs the action on the first tick of a one-shot 1 ms Windows Forms timer instead of calling
    /// it directly. The tick stops and disposes the timer before doing anything, so the action runs
    /// at most once, and it is skipped when the form has already been disposed.
    /// </summary>
    private void SafeInvokeOnUIThread(Action action)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 1 };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            timer.Dispose();
            if (!IsDisposed)
            {
                action();
            }
        };
        timer.Start();
    }

    /// <summary>
    /// Rebuilds the player list sorted by player number, labelling player 1 as Host and every other
    /// number as Client. It then sets Start's enabled state and, with autoStartHost on, lets the
    /// host start as soon as the session allows it.
    /// </summary>
    private void RefreshLobby(IReadOnlyList<Common.Protocol.LobbyPlayerInfo> players)
    {
        playersList.Items.Clear();
        foreach (var player in players.OrderBy(p => p.PlayerNumber))
        {
            var role = player.PlayerNumber == 1 ? "Host" : "Client";
            var readiness = player.IsReady ? "Ready" : "Not ready";
            playersList.Items.Add($"Player {player.PlayerNumber} ({role}) - {readiness}");
        }
        // Recomputed on every lobby change, so Start turns off again if a player leaves or
        // unreadies.
        startButton.Enabled = networkSession.IsHost && networkSession.CanHostStartGame(minimumPlayersToStart);
        if (autoStartHost && networkSession.IsHost && networkSession.CanHostStartGame(minimumPlayersToStart))
        {
            if (autoDelayMs > 0)
            {
                // Pauses the calling thread for the configured delay before starting.
                Thread.Sleep(autoDelayMs);
            }
            networkSession.StartGame();
        }
    }

    /// <summary>
    /// The section headers and border rectangles use the same margin, column width, top and list
    /// height as LayoutControls; changing one without the other leaves the borders out of line with
    /// the list boxes.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        MenuStyleHelper.DrawFormBackground(g, ClientSize.Width, ClientSize.Height);

        var w = ClientSize.Width;
        var h = ClientSize.Height;

        // Title
        var titleSize = Math.Max(28f, w / 20f);
        using var titleFont = new Font("Impact", titleSize, FontStyle.Bold, GraphicsUnit.Pixel);
        using var titleBrush = new SolidBrush(Color.FromArgb(200, 210, 220));
        var titleText = "WAITING FOR PLAYERS";
        var titleSizeM = g.MeasureString(titleText, titleFont);
        g.DrawString(titleText, titleFont, titleBrush, (w - titleSizeM.Width) / 2f, h * 0.08f);

        // Section headers and border lines
        var margin = 40;
        var headerW = (w - margin * 3) / 2;
        var topY = h / 5;
        var listH = Math.Max(200, h / 3);

        var headerSize = Math.Max(14f, w / 60f);
        using var headerFont = new Font("Impact", headerSize, FontStyle.Bold, GraphicsUnit.Pixel);
        using var headerBrush = new SolidBrush(Color.FromArgb(100, 200, 230));
        // Headers sit 18 pixels above the list tops, inside the gap left above the lists.
        g.DrawString("PLAYERS", headerFont, headerBrush, margin, topY - 18);
        g.DrawString("FRIENDS", headerFont, headerBrush, margin * 2 + headerW, topY - 18);

        // Section borders
        using var pen = new Pen(Color.FromArgb(60, 100, 160, 220), 1.5f);
        // Each border is drawn 2 pixels outside its list on every side, hence the minus 2 on
        // position and plus 3 on size.
        g.DrawRectangle(pen, margin - 2, topY - 2, headerW + 3, listH + 3);
        g.DrawRectangle(pen, margin * 2 + headerW - 2, topY - 2, headerW + 3, listH + 3);
    }
}

/// <summary>
/// Asks whether a local game uses one screen or two; Choice holds the answer when the form closes
/// with OK.
/// </summary>
public class LocalGameMenuForm : Form
{
    private readonly Button _singleButton;
    private readonly Button _dualButton;
    private readonly Button _backButton;
    public LocalGameChoice Choice { get; private set; }

    public LocalGameMenuForm()
    {
        Text = $"{GameInfo.Title} - Local Game";
        FormBorderStyle = FormBorderStyle.None;
        WindowState = FormWindowState.Maximized;
        BackColor = Color.FromArgb(10, 25, 40);
        DoubleBuffered = true;
        StartPosition = FormStartPosition.CenterScreen;

        // The screen count is read once here; Dual Screen is disabled with fewer than two
        // monitors, so that choice can only be made when two or more are attached.
        var screenCount = Screen.AllScreens.Length;

        _singleButton = MenuStyleHelper.CreateStyledButton("Single Screen");
        _dualButton = MenuStyleHelper.CreateStyledButton("Dual Screen");
        _dualButton.Enabled = screenCount >= 2;
        _backButton = MenuStyleHelper.CreateStyledButton("Back");

        _singleButton.Click += (_, _) =>
        {
            Choice = LocalGameChoice.SingleScreen;
            DialogResult = DialogResult.OK;
            Close();
        };
        _dualButton.Click += (_, _) =>
        {
            Choice = LocalGameChoice.DualScreen;
            DialogResult = DialogResult.OK;
            Close();
        };
        _backButton.Click += (_, _) =>
        {
            DialogResult = DialogResult.Cancel;
            Close();
        };

        Controls.Add(_singleButton);
        Controls.Add(_dualButton);
        Controls.Add(_backButton);
        Resize += (_, _) => LayoutButtons();
        // Escape backs out like the Back button and leaves Choice unset.
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape)
            {
                DialogResult = DialogResult.Cancel;
                Close();
            }
        };
        MenuStyleHelper.SetupMenuNavigation(this, _singleButton, _dualButton, _backButton);
        MenuStyleHelper.EnableBackgroundAnimation(this);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        LayoutButtons();
    }

    /// <summary>
    /// Stacks the three buttons in a centered column with a gap of half a button height. At
    /// 1920x1080: 480x90 buttons, gap 45, column 360 tall, starting at y 360.
    /// </summary>
    private void LayoutButtons()
    {
        var w = ClientSize.Width;
        var h = ClientSize.Height;
        // Buttons get a quarter of the width, at least 220x50.
        var buttonWidth = Math.Max(220, w / 4);
        var buttonHeight = Math.Max(50, h / 12);
        var buttonGap = buttonHeight / 2;
        var totalHeight = buttonHeight * 3 + buttonGap * 2;
        var startY = (h - totalHeight) / 2;
        var x = (w - buttonWidth) / 2;
        _singleButton.SetBounds(x, startY, buttonWidth, buttonHeight);
        _dualButton.SetBounds(x, startY + buttonHeight + buttonGap, buttonWidth, buttonHeight);
        _backButton.SetBounds(x, startY + (buttonHeight + buttonGap) * 2, buttonWidth, buttonHeight);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

        var w = ClientSize.Width;
        var h = ClientSize.Height;
        MenuStyleHelper.DrawFormBackground(g, w, h);

        var titleSize = Math.Max(28f, w / 20f);
        using var titleFont = new Font("Impact", titleSize, FontStyle.Bold, GraphicsUnit.Pixel);
        var title = "LOCAL GAME";
        var titleSizeM = g.MeasureString(title, titleFont);
        var titleX = (w - titleSizeM.Width) / 2f;
        var titleY = ClientSize.Height * 0.15f;
        using (var titleBrush = new SolidBrush(Color.FromArgb(200, 210, 220)))
        {
            g.DrawString(title, titleFont, titleBrush, titleX, titleY);
        }

        // The screen count is read again on each paint, so the note about needing two monitors
        // appears whenever fewer than two are attached during painting.
        var screenCount = Screen.AllScreens.Length;
        if (screenCount < 2)
        {
            var noteSize = Math.Max(14f, w / 60f);
            using var noteFont = new Font("Segoe UI", noteSize, FontStyle.Italic, GraphicsUnit.Pixel);
            using var noteBrush = new SolidBrush(Color.FromArgb(150, 180, 180, 180));
            var note = "Dual Screen requires 2 monitors";
            var noteSizeM = g.MeasureString(note, noteFont);
            var noteX = (w - noteSizeM.Width) / 2f;
            var noteY = ClientSize.Height * 0.75f;
            g.DrawString(note, noteFont, noteBrush, noteX, noteY);
        }
    }
}

/// <summary>
/// Offers New Game or Load Game for local play; Choice holds the pick when the form closes with OK,
/// and Back closes with Cancel.
/// </summary>
public sealed class LocalPlayMenuForm : Form
{
    private readonly Button _newGameButton;
    private readonly Button _loadGameButton;
    private readonly Button _backButton;
    public LocalPlayChoice Choice { get; private set; }

    public LocalPlayMenuForm()
    {
        Text = $"{GameInfo.Title} - Local Play";
        FormBorderStyle = FormBorderStyle.None;
        WindowState = FormWindowState.Maximized;
        BackColor = Color.FromArgb(10, 25, 40);
        DoubleBuffered = true;
        StartPosition = FormStartPosition.CenterScreen;

        _newGameButton = MenuStyleHelper.CreateStyledButton("New Game");
        _loadGameButton = MenuStyleHelper.CreateStyledButton("Load Game");
        _backButton = MenuStyleHelper.CreateStyledButton("Back");

        _newGameButton.Click += (_, _) =>
        {
            Choice = LocalPlayChoice.NewGame;
            DialogResult = DialogResult.OK;
            Close();
        };
        _loadGameButton.Click += (_, _) =>
        {
            Choice = LocalPlayChoice.LoadGame;
            DialogResult = DialogResult.OK;
            Close();
        };
        _backButton.Click += (_, _) =>
        {
            DialogResult = DialogResult.Cancel;
            Close();
        };

        Controls.Add(_newGameButton);
        Controls.Add(_loadGameButton);
        Controls.Add(_backButton);
        MenuStyleHelper.SetupMenuNavigation(this, _newGameButton, _loadGameButton, _backButton);
        MenuStyleHelper.EnableBackgroundAnimation(this);
        Resize += (_, _) => LayoutButtons();
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        LayoutButtons();
    }

    /// <summary>
    /// Same centered three-button column as the local game menu: a quarter of the width, a twelfth
    /// of the height, and half-height gaps.
    /// </summary>
    private void LayoutButtons()
    {
        var w = ClientSize.Width;
        var h = ClientSize.Height;
        var buttonWidth = Math.Max(220, w / 4);
        var buttonHeight = Math.Max(50, h / 12);
        var buttonGap = buttonHeight / 2;
        var totalHeight = buttonHeight * 3 + buttonGap * 2;
        var startY = (h - totalHeight) / 2;
        var x = (w - buttonWidth) / 2;
        _newGameButton.SetBounds(x, startY, buttonWidth, buttonHeight);
        _loadGameButton.SetBounds(x, startY + buttonHeight + buttonGap, buttonWidth, buttonHeight);
        _backButton.SetBounds(x, startY + (buttonHeight + buttonGap) * 2, buttonWidth, buttonHeight);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

        MenuStyleHelper.DrawFormBackground(g, ClientSize.Width, ClientSize.Height);

        var titleSize = Math.Max(28f, ClientSize.Width / 20f);
        using var titleFont = new Font("Impact", titleSize, FontStyle.Bold, GraphicsUnit.Pixel);
        var title = "LOCAL PLAY";
        var titleSizeM = g.MeasureString(title, titleFont);
        var titleX = (ClientSize.Width - titleSizeM.Width) / 2f;
        var titleY = ClientSize.Height * 0.15f;
        using (var titleBrush = new SolidBrush(Color.FromArgb(200, 210, 220)))
            g.DrawString(title, titleFont, titleBrush, titleX, titleY);
    }
}

/// <summary>
/// The top-level menu. Which buttons exist depends on the platform, store availability, the
/// constructor flag and whether the device is touch-based, and Choice records the pick when the
/// form closes with OK.
/// </summary>
public class MainMenuForm : Form
{
    /// <summary>
    /// Assigned only when network play is available; the New Game and Load Game fields are assigned
    /// only when it is not.
    /// </summary>
    private readonly Button? _localPlayButton;
    private readonly Button? _networkPlayButton;
    private readonly Button? _newGameButton;
    private readonly Button? _loadGameButton;
    private readonly Button _settingsButton;
    private readonly Button _mapEditorButton;
    private readonly Button _exitButton;
    private readonly bool _networkAvailable;
    private readonly Button? _storeButton;
    /// <summary>
    /// Copied from the constructor argument; it decides whether Map Editor is added and laid out.
    /// </summary>
    private readonly bool _mapEditorVisible;
    public MainMenuChoice Choice { get; private set; }

    public MainMenuForm(bool showMapEditor = false)
    {
        // Network play is offered on Windows, Linux, macOS and iOS; on other systems the first two
        // buttons are New Game and Load Game instead.
        _networkAvailable = OperatingSystem.IsWindows()
            || OperatingSystem.IsLinux()
            || OperatingSystem.IsMacOS()
            || OperatingSystem.IsIOS();
        _mapEditorVisible = showMapEditor;

        Text = GameInfo.Title;
        FormBorderStyle = FormBorderStyle.None;
        WindowState = FormWindowState.Maximized;
        BackColor = Color.FromArgb(10, 25, 40);
        DoubleBuffered = true;
        StartPosition = FormStartPosition.CenterScreen;
        _settingsButton = MenuStyleHelper.CreateStyledButton("Settings");
        _mapEditorButton = MenuStyleHelper.CreateStyledButton("Map Editor");
        _exitButton = MenuStyleHelper.CreateStyledButton("Exit");

        _settingsButton.Click += (_, _) =>
        {
            Choice = MainMenuChoice.Settings;
            DialogResult = DialogResult.OK;
            Close();
        };
        // Created for every menu, but it is added to the form only when _mapEditorVisible is set.
        _mapEditorButton.Click += (_, _) =>
        {
            Choice = MainMenuChoice.MapEditor;
            DialogResult = DialogResult.OK;
            Close();
        };
        // Exit closes with Cancel and sets no Choice.
        _exitButton.Click += (_, _) =>
        {
            DialogResult = DialogResult.Cancel;
            Close();
        };

        // Collects the added buttons in display order for SetupMenuNavigation; LayoutButtons
        // builds the same order separately.
        var buttonsList = new List<Button>();

        if (_networkAvailable)
        {
            _localPlayButton = MenuStyleHelper.CreateStyledButton("Local Play");
            _networkPlayButton = MenuStyleHelper.CreateStyledButton("Network Play");
            _localPlayButton.Click += (_, _) =>
            {
                Choice = MainMenuChoice.LocalPlay;
                DialogResult = DialogResult.OK;
                Close();
            };
            _networkPlayButton.Click += (_, _) =>
            {
                Choice = MainMenuChoice.NetworkPlay;
                DialogResult = DialogResult.OK;
                Close();
            };
            Controls.Add(_localPlayButton);
            Controls.Add(_networkPlayButton);
            buttonsList.Add(_localPlayButton);
            buttonsList.Add(_networkPlayButton);
        }
        else
        {
            _localPlayButton = null;
            _newGameButton = MenuStyleHelper.CreateStyledButton("New Game");
            _loadGameButton = MenuStyleHelper.CreateStyledButton("Load Game");
            _newGameButton.Click += (_, _) =>
            {
                Choice = MainMenuChoice.NewGame;
                DialogResult = DialogResult.OK;
                Close();
            };
            _loadGameButton.Click += (_, _) =>
            {
                Choice = MainMenuChoice.LoadGame;
                DialogResult = DialogResult.OK;
                Close();
            };
            Controls.Add(_newGameButton);
            Controls.Add(_loadGameButton);
            buttonsList.Add(_newGameButton);
            buttonsList.Add(_loadGameButton);
        }

        if (Common.Platform.PurchaseManager.IsStoreAvailable)
        {
            _storeButton = MenuStyleHelper.CreateStyledButton("Store");
            _storeButton.Click += (_, _) =>
            {
                Choice = MainMenuChoice.Store;
                DialogResult = DialogResult.OK;
                Close();
            };
            Controls.Add(_storeButton);
            buttonsList.Add(_storeButton);
        }

        Controls.Add(_settingsButton);
        buttonsList.Add(_settingsButton);
        if (_mapEditorVisible)
        {
            Controls.Add(_mapEditorButton);
            buttonsList.Add(_mapEditorButton);
        }
        // Touch devices get no Exit button.
        if (!Common.Platform.PlatformInfo.IsTouchDevice)
        {
            Controls.Add(_exitButton);
            buttonsList.Add(_exitButton);
        }
        Resize += (_, _) => LayoutButtons();
        MenuStyleHelper.SetupMenuNavigation(this, buttonsList.ToArray());
        MenuStyleHelper.EnableBackgroundAnimation(this);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        LayoutButtons();
    }

    /// <summary>
    /// Rebuilds the visible button list using the same conditions as the constructor and stacks it
    /// as a centered column. The null-forgiving operators are valid because each branch picks the
    /// pair that the constructor assigned under the same condition. Example at 1920x1080 with
    /// network play, no store or editor, on a non-touch device: four 90-pixel buttons and three
    /// 45-pixel gaps make 495 pixels, so the column starts at y 292.
    /// </summary>
    private void LayoutButtons()
    {
        var w = ClientSize.Width;
        var h = ClientSize.Height;
        var buttonWidth = Math.Max(220, w / 4);
        var buttonHeight = Math.Max(50, h / 12);
        var buttonGap = buttonHeight / 2;

        // Build the visible button list
        var visibleButtons = new List<Button>();
        if (_networkAvailable)
        {
            visibleButtons.Add(_localPlayButton!);
            visibleButtons.Add(_networkPlayButton!);
        }
        else
        {
            visibleButtons.Add(_newGameButton!);
            visibleButtons.Add(_loadGameButton!);
        }
        if (_storeButton is not null) visibleButtons.Add(_storeButton);
        visibleButtons.Add(_settingsButton);
        if (_mapEditorVisible) visibleButtons.Add(_mapEditorButton);
        if (!Common.Platform.PlatformInfo.IsTouchDevice)
        {
            visibleButtons.Add(_exitButton);
        }

        // n buttons have n - 1 gaps between them.
        var totalButtonsHeight = visibleButtons.Count * buttonHeight + (visibleButtons.Count - 1) * buttonGap;
        var startY = (h - totalButtonsHeight) / 2;
        var x = (w - buttonWidth) / 2;

        for (int i = 0; i < visibleButtons.Count; i++)
        {
            var button = visibleButtons[i];
            var y = startY + i * (buttonHeight + buttonGap);
            button.SetBounds(x, y, buttonWidth, buttonHeight);
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

        var w = ClientSize.Width;
        var h = ClientSize.Height;
        MenuStyleHelper.DrawFormBackground(g, w, h);

        // The main title is larger than the submenu titles: 1/14 of the width, at least 36 pixels.
        var titleSize = Math.Max(36f, w / 14f);
        using var titleFont = new Font("Impact", titleSize, FontStyle.Bold, GraphicsUnit.Pixel);
        var suffix = GameInfo.TitleSuffix;
        var titleY = h * 0.12f;

        // Adds a trailing space to the uppercase title only when a suffix follows it.
        var fullText = GameInfo.TitleUpper + (string.IsNullOrEmpty(suffix) ? "" : " ");
        var fullSize = g.MeasureString(fullText, titleFont);
        var suffixSize = string.IsNullOrEmpty(suffix) ? new SizeF(0, 0) : g.MeasureString(suffix, titleFont);
        // Centers the title plus suffix as one string; the +4 allows for the suffix being drawn 4
        // pixels to the left of the title's measured end.
        var baseX = (w - fullSize.Width - suffixSize.Width + 4f) / 2;

        // Base text shadow
        using var shadowBrush = new SolidBrush(Color.FromArgb(100, 0, 0, 0));
        // The shadow is the same text in translucent black, offset 3 pixels right and down.
        g.DrawString(fullText, titleFont, shadowBrush, baseX + 3, titleY + 3);

        // Base text
        using var textBrush = new SolidBrush(Color.FromArgb(200, 210, 220));
        g.DrawString(fullText, titleFont, textBrush, baseX, titleY);

        // Red suffix
        if (!string.IsNullOrEmpty(suffix))
        {
            // Measures the same string and font as fullSize above, so this matches fullSize.Width.
            var fullSz = g.MeasureString(fullText, titleFont);
            var suffixX = baseX + fullSz.Width - 4f;
            using var red = new SolidBrush(Color.FromArgb(210, 20, 0));
            // The suffix is drawn in its own red brush right after the title and has no shadow.
            g.DrawString(suffix, titleFont, red, suffixX, titleY);
        }

        // Build indicator
        var buildText = "Build: " + Common.Platform.AppVersionInfo.GetCurrentVersion();
        using var buildFont = new Font("Segoe UI", 14f, FontStyle.Regular, GraphicsUnit.Pixel);
        using var buildBrush = new SolidBrush(Color.FromArgb(150, 180, 180, 180));
        var buildSize = g.MeasureString(buildText, buildFont);
        // Places the build text 12 pixels from the right edge and 10 from the bottom, measured so
        // it stays fully inside the window.
        g.DrawString(buildText, buildFont, buildBrush, w - buildSize.Width - 12f, h - buildSize.Height - 10f);
    }
}
