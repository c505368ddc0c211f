/*
 * Runs network play: a login from the command line, ClientSession or the login form, then the
 * network menu, from which New Game hosts a session and an accepted invite or a resumed game joins
 * one. Hosting and joining both end in PlayNetworkSession, which runs the lobby, character
 * selection, the level load and the shared Form1 in that order. The NetworkClient belongs to
 * RunNetworkMenus or RunNetworkAuto and lives until the menu loop returns, while each
 * NetworkSession is disposed by PlayNetworkSession. The timer helpers at the end drive the
 * automated --auto-* steps on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;
using Common.Networking;
using Common.Rendering;
using Common.SaveSystem;

namespace Common;

/// <summary>
/// The network flow of AppLauncher: login, the network menu, hosting or joining a session over
/// the lobby/relay server, the lobby, character selection and the shared game.
/// </summary>
public static partial class AppLauncher
{
    /// <summary>
    /// How long the saved or command-line login waits for ConnectAsync; past it that login gives
    /// up, and LogIn falls back to the login form.
    /// </summary>
    private const int ConnectTimeoutMs = 5000;

    /// <summary>
    /// Network Play from the main menu: the remembered login or the login form, then the network
    /// menu until Back, which logs out.
    /// </summary>
    internal static void RunNetworkMenus(LaunchOptions options)
    {
        var client = LogIn(options);
        if (client == null) return;
        // The menu loop returns only through its default case, which has already cleared the
        // remembered login, so the client is disposed right after logging out.
        using (client)
            RunNetworkMainMenu(options, client);
    }

    /// <summary>The saved or given login, else the login form; null when Back is chosen.</summary>
    private static NetworkClient? LogIn(LaunchOptions options)
    {
        // A saved login that cannot reach the server or is rejected returns null, so a stale saved
        // password just leads to the login form.
        var client = LoginWithSavedSession(options);
        if (client != null) return client;
        using var login = new NetworkLoginForm();
        Application.Run(login);
        return login.DialogResult == DialogResult.OK ? login.Client : null;
    }

    /// <summary>
    /// --network-login, else the login remembered in ClientSession; null when neither logs in.
    /// </summary>
    private static NetworkClient? LoginWithSavedSession(LaunchOptions options)
    {
        // A user given on the command line wins, together with its password even when that is
        // null; only with no user is ClientSession consulted.
        string? user = options.NetworkLoginUser, password = options.NetworkLoginPassword;
        if (user == null)
        {
            var saved = ClientSession.Load();
            user = saved?.Username;
            password = saved?.Password;
        }
        // An empty or missing user, or a missing password, returns before any connection is made.
        if (string.IsNullOrEmpty(user) || password == null) return null;

        var client = new NetworkClient();
        var connect = client.ConnectAsync(NetworkConfig.ServerAddress, NetworkConfig.ServerPort);
        // Result is read only after Wait reports completion within the timeout, so an unreachable
        // server costs at most five seconds.
        if (!connect.Wait(ConnectTimeoutMs) || !connect.Result)
        {
            Console.WriteLine($"[NET] Cannot reach the server at {NetworkConfig.ServerAddress}:{NetworkConfig.ServerPort}");
            client.Dispose();
            return null;
        }
        // Blocks the calling thread until the server answers the login.
        var response = client.LoginAsync(user, password).GetAwaiter().GetResult();
        if (!response.Success)
        {
            Console.WriteLine("[NET] Login failed: " + response.Message);
            client.Dispose();
            return null;
        }
        // Only a command-line login is remembered; one read from ClientSession is not written
        // back.
        if (options.NetworkLoginUser != null)
            ClientSession.Save(user, password);
        return client;
    }

    private static void RunNetworkMainMenu(LaunchOptions options, NetworkClient client)
    {
        // A local copy, so --auto-new-game fires on the first showing of the menu only; later
        // returns to the menu wait for the user.
        bool autoNewGame = options.AutoNewGame;
        while (true)
        {
            NetworkMenuChoice choice;
            string? acceptedSession;
            string acceptedGameType;
            using (var menu = new NetworkMainMenuForm(client.LoggedInUsername ?? "", client))
            {
                if (autoNewGame)
                {
                    // --auto-new-game chooses New Game once, as the button would.
                    autoNewGame = false;
                    // After the menu is shown and AutoDelayMs has passed, the button whose text is
                    // exactly "New Game" is clicked; with no such button nothing happens.
                    menu.Shown += (_, _) => RunAfter(menu, options.AutoDelayMs, () => ClickButton(menu, "New Game"));
                }
                if (options.AutoAcceptInvite)
                    menu.Shown += (_, _) => RepeatUntilClosed(menu, 500, menu.AutoAcceptInvite);
                Application.Run(menu);
                // The choice and any accepted invite are copied out before the using block
                // disposes the menu.
                choice = menu.Choice;
                acceptedSession = menu.AcceptedSessionId;
                acceptedGameType = menu.AcceptedGameType;
            }

            switch (choice)
            {
                case NetworkMenuChoice.NewGame:
                    HostNetworkGame(options, client);
                    break;
                case NetworkMenuChoice.Friends:
                    using (var friends = new NetworkFriendsForm(client))
                        Application.Run(friends);
                    break;
                case NetworkMenuChoice.ResumeGame:
                    using (var saved = new NetworkSavedGamesForm(client))
                    {
                        Application.Run(saved);
                        // Joins only when a saved session was picked and the server accepts it; a
                        // missing game type from the server becomes Campaign.
                        if (saved.DialogResult == DialogResult.OK && saved.SelectedSessionId != null
                            && client.AcceptInviteAsync(saved.SelectedSessionId).GetAwaiter().GetResult() is { Success: true } resumed)
                            JoinNetworkGame(options, client, saved.SelectedSessionId, resumed.GameType ?? "Campaign");
                    }
                    break;
                case NetworkMenuChoice.AcceptedInvite:
                    if (acceptedSession != null)
                        JoinNetworkGame(options, client, acceptedSession, acceptedGameType);
                    break;
                // Every other choice, Back included, forgets the remembered login and leaves the
                // loop.
                default:
                    ClientSession.Clear();
                    return;
            }
        }
    }

    /// <summary>
    /// --host / --join: the same flow without the menus, driven by the --auto-* options.
    /// </summary>
    internal static void RunNetworkAuto(LaunchOptions options)
    {
        var client = LogIn(options);
        if (client == null) return;
        using (client)
        {
            // The host skips the menu only when an automated New Game or invite can drive hosting;
            // joiners, with IsHost false, use the menu, where --auto-accept-invite can act.
            if (options.IsHost == true && (options.AutoNewGame || options.AutoInvite != null))
                HostNetworkGame(options, client);
            else
                RunNetworkMainMenu(options, client);
        }
    }

    /// <summary>
    /// New Game: the game mode, the friends to invite, the session on the server, then the host's
    /// lobby, selection and game.
    /// </summary>
    private static void HostNetworkGame(LaunchOptions options, NetworkClient client)
    {
        var mode = GameMode.None;
        // The mode name is parsed ignoring case; a value that does not parse falls back to the
        // mode form.
        if (options.AutoGameMode != null && Enum.TryParse(options.AutoGameMode, true, out GameMode autoMode))
            mode = autoMode;
        else
        {
            using var modeForm = new GameModeForm();
            Application.Run(modeForm);
            if (modeForm.DialogResult != DialogResult.OK) return;
            mode = modeForm.SelectedMode;
        }
        // A locked campaign ends hosting silently, before any friend is invited or any session is
        // created.
        if (mode == GameMode.Campaign && !Common.Platform.PurchaseManager.IsCampaignUnlocked()) return;

        var invited = new List<string>();
        if (options.AutoInvite != null)
            invited.Add(options.AutoInvite);
        else
        {
            using var inviteForm = new InviteFriendsForm(client);
            Application.Run(inviteForm);
            if (inviteForm.DialogResult != DialogResult.OK) return;
            invited.AddRange(inviteForm.SelectedFriends);
        }

        // The mode's name is sent as the session's game type, the same string JoinNetworkGame
        // parses back on the joining side.
        var created = client.CreateSessionAsync(invited, mode.ToString(), 4).GetAwaiter().GetResult();
        if (!created.Success || created.SessionId == null)
        {
            Console.WriteLine("[NET] Could not create the session: " + created.Message);
            return;
        }
        var session = new NetworkSession();
        session.StartHostAsync(client, created.SessionId).GetAwaiter().GetResult();
        PlayNetworkSession(options, client, session, created.SessionId, mode);
    }

    /// <summary>
    /// An accepted invite or a resumed game: join the host's session, then the lobby, selection
    /// and game.
    /// </summary>
    private static void JoinNetworkGame(LaunchOptions options, NetworkClient client, string sessionId, string gameType)
    {
        var session = new NetworkSession();
        try
        {
            session.StartClientAsync(client, sessionId).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            Console.WriteLine("[NET] Could not join the session: " + ex.Message);
            session.Dispose();
            return;
        }
        // A game type that does not parse leaves mode at the enum's default value.
        Enum.TryParse(gameType, true, out GameMode mode);
        PlayNetworkSession(options, client, session, sessionId, mode);
    }

    private static void PlayNetworkSession(LaunchOptions options, NetworkClient client, NetworkSession session, string sessionId, GameMode mode)
    {
        // The session is disposed on every exit, including Back from the lobby or the selection
        // screen.
        using (session)
        {
            using (var lobby = new LobbyForm(session, client, options.AutoReady, options.AutoStartHost, options.ExpectedPlayers, options.AutoDelayMs) { SessionId = sessionId })
            {
                Application.Run(lobby);
                if (lobby.DialogResult != DialogResult.OK) return;
            }

            Dictionary<int, string> picks;
            using (var selection = new NetworkPlayerSelectionForm(session, options.ExpectedPlayers))
            {
                if (options.AutoSelectCharacter >= 0)
                    selection.SetAutoSelect(options.AutoSelectCharacter, options.AutoDelayMs);
                Application.Run(selection);
                if (selection.DialogResult != DialogResult.OK) return;
                picks = selection.AllPicks;
            }

            foreach (var (player, folder) in picks)
                PlayerAvatarManager.SetPlayerCharacter(player, folder);
            // Every mode other than Campaign loads a short-game level; a failed load returns to
            // the network menu.
            if (!LoadLevelForMode(mode == GameMode.Campaign ? GameMode.Campaign : GameMode.ShortGame, null)) return;

            // Enough games for every pick, every lobby player and the local player's own number;
            // with 2 picks, 3 lobby players and local player 4, four games are made.
            int count = Math.Max(picks.Count, session.GetLobbyPlayers().Count);
            var games = CreateGames(Math.Max(count, session.LocalPlayerNumber));
            // The window follows only the local player, with one keyboard group; bots move it only
            // with --auto-move.
            var form = new Form1(botEnabled: options.AutoMove, botSeed: options.BotSeed, isLocalMode: false,
                assignedPlayers: new[] { session.LocalPlayerNumber }, sharedGames: games, inputAssignments: KeyboardAssignments(1),
                networkSession: session, accountClient: client, networkSessionId: sessionId);
            if (mode == GameMode.Campaign)
                StartCampaign(form, games.Count, options);
            // The restart request is ignored, so a network game plays once and then the network
            // menu shows again.
            RunGameForm(form);
        }
    }

    /// <summary>Runs an automated step on the UI thread once the delay has passed.</summary>
    private static void RunAfter(Form form, int delayMs, Action action)
    {
        // Intervals below 1 are raised to 1 ms; the timer stops and disposes itself on its first
        // tick, so the action runs once, and not at all if the form has closed.
        var timer = new Timer { Interval = Math.Max(1, delayMs) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            timer.Dispose();
            if (!form.IsDisposed) action();
        };
        timer.Start();
    }

    private static void RepeatUntilClosed(Form form, int intervalMs, Action action)
    {
        // The timer keeps ticking while the form exists and stops and disposes itself on the first
        // tick after the form is disposed.
        var timer = new Timer { Interval = intervalMs };
        timer.Tick += (_, _) =>
        {
            if (form.IsDisposed) { timer.Stop(); timer.Dispose(); return; }
            action();
        };
        timer.Start();
    }

    private static void ClickButton(Form form, string text)
    {
        // Only the form's top-level controls are searched, and only the first button with matching
        // text is clicked.
        foreach (Control c in form.Controls)
            if (c is Button b && b.Text == text)
            {
                b.PerformClick();
                return;
            }
    }
}
