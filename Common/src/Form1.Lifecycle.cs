/*
 * Sets up and tears down the game window. The constructor wires network-session and static game
 * events, maps input devices to player numbers and picks a pause menu. It then chooses one of four
 * setups (prepared local games, a fresh four-player local game, a prepared network game, or a
 * single fresh game) and starts a background Draw thread. Level completion runs from player-exit
 * events through Game.TriggerLevelCompleted into HandleLevelCompleted, which captures player
 * state, autosaves and moves to the world map or congratulations screen, or closes. The bot
 * helpers steer localGame along a breadth-first path by pressing and releasing keys in its
 * Pressedkeys set, and OnFormClosing detaches the static and network-session handlers the
 * constructor attached.
 */
using SkiaSharp;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Common.Input;
using Common.Enemies;
using Common.SaveSystem;
using Common.Bot;
using Common.Networking;
using Common.Protocol;
using Common.Platform;
using Common.Rendering;

namespace Common
{
    public partial class Form1 : Form, IBotEnvironment
    {
        /// <summary>
        /// Set by HandleLevelCompleted and checked at its start, so a second completion event
        /// reaching the same form is ignored.
        /// </summary>
        public bool LevelCompleted { get; private set; }
        public bool GameOverRestartRequested { get; private set; }
        public bool CampaignCompleteRestart { get; private set; }
        /// <summary>
        /// Player number to Game for the local modes. AllAlivePlayersReachedExit and
        /// SavePlayerStates read it, and it is copied into the dictionary handed to GamepadPoller.
        /// </summary>
        private readonly Dictionary<int, Game> localModeGames = new();
        private bool hudEnabled = true; // HUD enabled by default
        private int _hiResMode = OperatingSystem.IsWindows() ? 3 : 0; // Hyper High Res (8x) on Windows, Normal on other platforms
        private int _graphicsPresetMode = -1; // -1 = Graphics preset off, 0/1/2 = Graphics preset on
        private readonly bool[] spaceHeldPerPlayer = new bool[5];
        private readonly bool[] tabCycleLeftConsumedPerPlayer = new bool[5];
        private readonly bool[] tabCycleRightConsumedPerPlayer = new bool[5];
        /// <summary>
        /// Filled by MapInputAssignmentsToPlayers. Keyboard groups are keyed by DeviceIndex + 1,
        /// controllers by the raw DeviceIndex and viewports by ViewportIndex, and each maps to a
        /// player number counted from 1.
        /// </summary>
        private readonly Dictionary<int, int> _kbGroupToPlayer = new Dictionary<int, int>();
        private readonly Dictionary<int, int> _controllerToPlayer = new Dictionary<int, int>();
        private readonly Dictionary<int, int> _viewportToPlayer = new Dictionary<int, int>();
        /// <summary>
        /// Player number to the health, items and death flag captured by SavePlayerStates at level
        /// end. A later save for the same player overwrites the entry, and RestorePlayerStates
        /// applies it to newly built games.
        /// </summary>
        private readonly Dictionary<int, PersistedPlayerState> _persistedPlayerStates = new();

        private RectangleF[] _pauseItemRects = Array.Empty<RectangleF>();

        /// <summary>
        /// The keys passed to the most recent SetBotAction call. The next call removes each of them
        /// from localGame.Pressedkeys before pressing its own set.
        /// </summary>
        private readonly List<Keys> botControlledKeys = new();
        private readonly List<ViewportSetupIcon> _vpSetupIcons = new List<ViewportSetupIcon>();
        private readonly int?[] _vpSetupAssignments = new int?[4];
        /// <summary>
        /// A value of -1 means no automatic pick. SwitchToWorldMap uses a non-negative value once
        /// and then sets it back to -1, so only the next world map is affected.
        /// </summary>
        public int AutoSelectLevel { get; set; } = -1;
        public int AutoSelectLevelDelayMs { get; set; } = 0;
        private readonly HashSet<Keys> _vpSetupHeldKeys = new HashSet<Keys>();
        /// <summary>
        /// HandleLevelCompleted treats a null value here as a short game and closes the form
        /// instead of opening the world map.
        /// </summary>
        public Action<int>? OnWorldMapLevelSelected { get; set; }
        public Action? OnWorldMapCancelled { get; set; }

        private readonly Dictionary<int, Game> _remoteViewGames = new();
        private volatile bool _sdlModeActive = true;

        public Form1(bool botEnabled = false, int botSeed = 0, bool autoDemoMode = false, bool enableMultiview = false, bool isLocalMode = false, int[]? assignedPlayers = null, int screenIndex = -1, Dictionary<int, Game>? sharedGames = null,
            List<InputAssignment>? inputAssignments = null, NetworkSession? networkSession = null, NetworkClient? accountClient = null, string? networkSessionId = null)
        {
            this.botEnabled = botEnabled;
            this.botSeed = botSeed;
            this.autoDemoMode = autoDemoMode;

            // Touch devices can override this below, so later code must read multiviewEnabled
            // rather than the argument.
            multiviewEnabled = enableMultiview;

            // Multiview is turned off on touch devices unless running the demo.
            if (PlatformInfo.IsTouchDevice && !autoDemoMode)
                multiviewEnabled = false;

            // A null argument becomes an empty array, and later code checks Length > 0 to fall
            // back to the lowest game key.
            this.assignedPlayers = assignedPlayers ?? Array.Empty<int>();
            this.screenIndex = screenIndex;
            this.sharedGames = sharedGames;
            _inputAssignments = inputAssignments ?? new List<InputAssignment>();
            _networkSession = networkSession;
            _accountClient = accountClient;
            _networkSessionId = networkSessionId;

            if (_networkSession != null)
            {
                _networkSession.PlayerStateReceived += OnRemotePlayerStateReceived;
                _networkSession.PauseReceived += OnRemotePause;
                _networkSession.UnpauseReceived += OnRemoteUnpause;
                _networkSession.PauseSelectionReceived += OnRemotePauseSelection;
                _networkSession.WorldMapCrosshairReceived += OnRemoteWorldMapCrosshair;
                _networkSession.WorldMapLevelSelectedReceived += OnRemoteWorldMapLevelSelected;
                _networkSession.WorldMapCancelledReceived += OnRemoteWorldMapCancelled;
                _networkSession.WorldEventReceived += OnRemoteWorldEvent;
                _networkSession.EnemyStatesReceived += OnRemoteEnemyStates;
                _networkSession.HealthSyncReceived += OnRemoteHealthSync;
                // GameEngineBase.OnWorldEvent is static, so the subscription holds this form alive
                // until OnFormClosing removes it.
                GameEngineBase.OnWorldEvent += OnLocalWorldEvent;

                if (!_networkSession.IsHost)
                {
                    // IsNetworkClient is a static flag, so it applies to every Game in the process
                    // until OnFormClosing sets it back to false.
                    Game.IsNetworkClient = true;
                }

                if (_networkSession.IsHost)
                {
                    // Only the host reports health changes caused by enemies, while host and
                    // clients both report environmental damage and enemy damage.
                    EnemyManager.OnPlayerHealthChanged += OnLocalHealthChanged;
                }
                Game.OnPlayerEnvironmentalDamage += OnLocalHealthChanged;
                EnemyManager.OnEnemyDamaged += OnLocalEnemyDamaged;

                if (_networkSession.IsHost)
                {
                    // Only the host answers save requests from the session.
                    _networkSession.SaveRequested += OnNetworkSaveRequested;
                }
            }

            // This must run before the player count and the GamepadPoller setup below, because
            // both read the maps it fills.
            MapInputAssignmentsToPlayers();

            // Prepared games take precedence over assignments for the count. For example, no
            // shared games and two assignments give 2, which selects the multiplayer pause menu
            // when there is no network session.
            int playerCount = sharedGames?.Count ?? _inputAssignments.Count;

            if (_networkSession != null)
            {
                _pauseMenuItems = _pauseMenuItemsNetwork;
            }
            else
            {
                _pauseMenuItems = playerCount > 1 ? _pauseMenuItemsMulti : _pauseMenuItemsSingle;
            }

            // The designer-generated controls must exist before the size, title and picture box
            // below are applied.
            InitializeComponent();

            Cursor.Hide();
            // In local multiplayer mode with 4+ players, use 64x max textures instead of 128x
            if (isLocalMode && playerCount >= 4 && OperatingSystem.IsWindows())
            {
                // This limit is static and affects all textures loaded afterwards. For example,
                // four local players on Windows cap textures at 64 and set _hiResMode to 1 in
                // place of the Windows default of 3.
                Textures.MaxHiResTextureDimension = 64;
                _hiResMode = 1; // Keep config in sync so checkbox reflects reality
            }
            // These are static events, so OnFormClosing removes both handlers again.
            Game.OnLevelCompleted += HandleLevelCompleted;
            Game.OnPlayerReachedExit += HandlePlayerReachedExit;

            Console.WriteLine("\n=== Initializing Player Avatar System ===\n");
            PlayerAvatarManager.Initialize();

            ClientSize = WindowSizeOverride.IsSet
                ? new Size(WindowSizeOverride.Width, WindowSizeOverride.Height)
                : new Size(RenderingConfig.DefaultWindowWidth, RenderingConfig.DefaultWindowHeight);
            Text = "HG Local Game";

            // Set initial position and size if multiple screens
            if (screenIndex >= 0 && screenIndex < Screen.AllScreens.Length)
            {
                StartPosition = FormStartPosition.Manual;
                var targetScreen = Screen.AllScreens[screenIndex];
                Location = targetScreen.WorkingArea.Location;
                WindowState = FormWindowState.Maximized;
            }

            // The rendered frame is stretched to fill the window with nearest-neighbour sampling,
            // so pixels are scaled without smoothing.
            pictureBox = new PictureBoxWithInterpolationMode
            {
                InterpolationMode = InterpolationMode.NearestNeighbor,
                SizeMode = PictureBoxSizeMode.StretchImage,
                Dock = DockStyle.Fill,
                BackColor = Color.Black
            };

            Controls.Add(pictureBox);
            // Mouse input is forwarded only while the world map is showing. The click handler also
            // passes the current picture box size with the point.
            pictureBox.MouseMove += (_, e) =>
            {
                if (_screenMode == ScreenMode.WorldMap)
                    _worldMapScreen?.HandleMouseMove(e.X, e.Y);
            };
            pictureBox.MouseClick += (_, e) =>
            {
                if (_screenMode == ScreenMode.WorldMap)
                    _worldMapScreen?.HandleMouseClick(e.X, e.Y, pictureBox.Width, pictureBox.Height);
            };

            // Clear any lingering game state from previous games, unless prepared games were passed in
            if (sharedGames == null || sharedGames.Count == 0)
            {
                GameState.Reset();
                Renderer3D.ClearAllGameState();
            }

            // First setup: games were prepared by the caller. Each game is registered under its
            // key, given health from its bio, and marked bot-controlled when bots are on.
            if (isLocalMode && sharedGames != null && sharedGames.Count > 0)
            {
                this.isLocalMode = true;

                foreach (var kvp in sharedGames)
                {
                    localModeGames[kvp.Key] = kvp.Value;
                    InitializePlayerHealthFromBio(kvp.Key, kvp.Value);
                    if (botEnabled)
                    {
                        kvp.Value.IsBotControlled = true;
                    }
                }

                // The assigned players are used in the order given, otherwise every key in
                // ascending order, and the first id becomes localGame. For example, assigned {3,
                // 1} picks game 3, while no assignment with keys {2, 4} picks game 2.
                int[] playerIds = this.assignedPlayers.Length > 0 ? this.assignedPlayers : sharedGames.Keys.OrderBy(k => k).ToArray();
                localGame = sharedGames[playerIds.Length > 0 ? playerIds[0] : sharedGames.Keys.Min()];

                Text = $"HG Local Game - Players {string.Join(", ", playerIds)}";

                // The poller receives the games typed as GameEngineBase. The controller map is
                // passed only when it has entries, and null is passed otherwise.
                gamepadPoller = new GamepadPoller(localModeGames.ToDictionary(k => k.Key, k => (GameEngineBase)k.Value), _controllerToPlayer.Count > 0 ? _controllerToPlayer : null);
                // Poller requests are queued onto the form's thread with BeginInvoke before they
                // touch window state or the pause menu.
                gamepadPoller.FullscreenToggleRequested += () => BeginInvoke(new System.Action(() =>
                {
                    SwitchFullScreen();
                }));
                gamepadPoller.PauseMenuRequested += () => BeginInvoke(new System.Action(() => ShowPauseMenu()));
                // Set up tab cycling callbacks for gamepads
                GamepadPoller.OnTabCycleLeft = HudRenderer.CycleTabLeft;
                GamepadPoller.OnTabCycleRight = HudRenderer.CycleTabRight;

                // The navigation bounds are created first because IsWalkableBotCellForGame rejects
                // any cell outside them. The current target starts equal to the final target.
                if (botEnabled)
                {
                    botNavigationBounds = CreateBotNavigationBounds();
                    traversableBotCells = CreateTraversableBotCells();
                    botRandom = new Random(HashCode.Combine(botSeed, 1));
                    botFinalTargetCell = CreateBotTargetCell();
                    botCurrentTargetCell = botFinalTargetCell;
                    demoStartMs = Environment.TickCount64;
                    botTargetRefreshMs = demoStartMs;
                    InitializeMultiPlayerBots();
                }

                // As a background thread, Draw does not keep the process alive once the window
                // closes.
                new Thread(Draw) { IsBackground = true }.Start();

                // Without a size override, the window becomes borderless, maximized and marked
                // fullscreen.
                if (!WindowSizeOverride.IsSet)
                {
                    FormBorderStyle = FormBorderStyle.None;
                    WindowState = FormWindowState.Maximized;
                    fullscreen = true;
                }
            }
            else if (isLocalMode)
            {
                this.isLocalMode = true;

                localGame = new Game { PlayerNumber = 1, IsBotControlled = botEnabled };
                if (autoDemoMode)
                {
                    // Auto-demo mode uses the demo's own move and rotation durations, set before
                    // Init runs.
                    localGame.MoveDurationMs = Form1.AutoDemoMoveDurationMs;
                    localGame.RotationDurationMs = Form1.AutoDemoRotationDurationMs;
                }
                localGame.Init();
                InitializePlayerHealthFromBio(1, localGame);
                botNavigationBounds = CreateBotNavigationBounds();
                traversableBotCells = CreateTraversableBotCells();
                botRandom = new Random(HashCode.Combine(botSeed, 1));
                botFinalTargetCell = CreateBotTargetCell();
                botCurrentTargetCell = botFinalTargetCell;
                demoStartMs = Environment.TickCount64;
                _lastBotMovementMs = demoStartMs;
                botTargetRefreshMs = demoStartMs;

                Text = "HG Local Game - 4 Players";

                Renderer3D.GameInstances[1] = localGame;
                localModeGames[1] = localGame;

                // Players 2 to 4 are built the same way and registered both in localModeGames and
                // in Renderer3D.GameInstances.
                for (int i = 2; i <= 4; i++)
                {
                    var game = new Game { PlayerNumber = i, IsBotControlled = true };
                    game.Init();
                    InitializePlayerHealthFromBio(i, game);
                    localModeGames[i] = game;
                    Renderer3D.GameInstances[i] = game;
                }
                // The player count above came from the (empty) assignments; this mode has four.
                _pauseMenuItems = _pauseMenuItemsMulti;

                if (botEnabled)
                {
                    InitializeMultiPlayerBots();
                }

                gamepadPoller = new GamepadPoller(localModeGames.ToDictionary(k => k.Key, k => (GameEngineBase)k.Value), _controllerToPlayer.Count > 0 ? _controllerToPlayer : null);
                gamepadPoller.FullscreenToggleRequested += () => BeginInvoke(new System.Action(() =>
                {
                    SwitchFullScreen();
                }));
                gamepadPoller.PauseMenuRequested += () => BeginInvoke(new System.Action(() => ShowPauseMenu()));

                new Thread(Draw) { IsBackground = true }.Start();

                if (!WindowSizeOverride.IsSet)
                {
                    FormBorderStyle = FormBorderStyle.None;
                    WindowState = FormWindowState.Maximized;
                    fullscreen = true;
                }
            }
            else if (!isLocalMode && sharedGames != null && sharedGames.Count > 0)
            {
                localGame = sharedGames[this.assignedPlayers.Length > 0 ? this.assignedPlayers[0] : sharedGames.Keys.Min()];
                Text = $"HG Network Game - Player {localGame.PlayerNumber}";

                // The bot is set up only when the game has an AnimationController. Its Random is
                // seeded with the player number, so each peer's bot gets a different seed.
                if (botEnabled && localGame.AnimationController != null)
                {
                    localGame.IsBotControlled = true;
                    botNavigationBounds = CreateBotNavigationBounds();
                    traversableBotCells = CreateTraversableBotCells();
                    botRandom = new Random(HashCode.Combine(botSeed, localGame.PlayerNumber));
                    botFinalTargetCell = CreateBotTargetCell();
                    botCurrentTargetCell = botFinalTargetCell;
                    demoStartMs = Environment.TickCount64;
                    _lastBotMovementMs = demoStartMs;
                    botTargetRefreshMs = demoStartMs;
                }

                new Thread(Draw) { IsBackground = true }.Start();

                if (!WindowSizeOverride.IsSet)
                {
                    FormBorderStyle = FormBorderStyle.None;
                    WindowState = FormWindowState.Maximized;
                    fullscreen = true;
                }
            }
            else
            {
                localGame = new Game { PlayerNumber = 1 };
                if (autoDemoMode)
                {
                    localGame.MoveDurationMs = Form1.AutoDemoMoveDurationMs;
                    localGame.RotationDurationMs = Form1.AutoDemoRotationDurationMs;
                }
                localGame.Init();
                botNavigationBounds = CreateBotNavigationBounds();
                traversableBotCells = CreateTraversableBotCells();
                botRandom = new Random(HashCode.Combine(botSeed, 1));
                botFinalTargetCell = CreateBotTargetCell();
                botCurrentTargetCell = botFinalTargetCell;
                demoStartMs = Environment.TickCount64;
                _lastBotMovementMs = demoStartMs;
                botTargetRefreshMs = demoStartMs;

                Text = "HG Local Game";

                Renderer3D.GameInstances[1] = localGame;

                new Thread(Draw) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Fills the viewport, controller and keyboard-group maps from the input assignments.
        /// </summary>
        private void MapInputAssignmentsToPlayers()
        {
            _viewportToPlayer.Clear();
            _controllerToPlayer.Clear();
            _kbGroupToPlayer.Clear();

            // Player numbers follow viewport order, not list order. For example, assignments for
            // viewports 2 and 0 make viewport 0 player 1 and viewport 2 player 2. A keyboard with
            // DeviceIndex 0 becomes group 1, and a repeated viewport or device key keeps the later
            // player number.
            var sortedAssignments = _inputAssignments.OrderBy(a => a.ViewportIndex).ToList();

            for (int i = 0; i < sortedAssignments.Count; i++)
            {
                var assignment = sortedAssignments[i];
                int playerNum = i + 1;
                _viewportToPlayer[assignment.ViewportIndex] = playerNum;

                if (assignment.DeviceType == InputDeviceType.Controller)
                {
                    _controllerToPlayer[assignment.DeviceIndex] = playerNum;
                }
                else
                {
                    var keyboardGroup = assignment.DeviceIndex + 1;
                    _kbGroupToPlayer[keyboardGroup] = playerNum;
                }
            }
        }

        /// <summary>
        /// The handlers are removed without checking which were added, since removing a handler
        /// that was never attached leaves a C# event unchanged.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            Game.OnLevelCompleted -= HandleLevelCompleted;
            Game.OnPlayerReachedExit -= HandlePlayerReachedExit;
            GameEngineBase.OnWorldEvent -= OnLocalWorldEvent;
            EnemyManager.OnPlayerHealthChanged -= OnLocalHealthChanged;
            EnemyManager.OnEnemyDamaged -= OnLocalEnemyDamaged;
            Game.OnPlayerEnvironmentalDamage -= OnLocalHealthChanged;

            if (_networkSession != null)
            {
                _networkSession.SaveRequested -= OnNetworkSaveRequested;
                _networkSession.PlayerStateReceived -= OnRemotePlayerStateReceived;
                _networkSession.PauseReceived -= OnRemotePause;
                _networkSession.UnpauseReceived -= OnRemoteUnpause;
                _networkSession.PauseSelectionReceived -= OnRemotePauseSelection;
                _networkSession.WorldMapCrosshairReceived -= OnRemoteWorldMapCrosshair;
                _networkSession.WorldMapLevelSelectedReceived -= OnRemoteWorldMapLevelSelected;
                _networkSession.WorldMapCancelledReceived -= OnRemoteWorldMapCancelled;
                _networkSession.WorldEventReceived -= OnRemoteWorldEvent;
                _networkSession.EnemyStatesReceived -= OnRemoteEnemyStates;
                _networkSession.HealthSyncReceived -= OnRemoteHealthSync;
            }

            // The static client flag is cleared so the next form does not inherit it.
            Game.IsNetworkClient = false;

            // Calling it with no keys releases every key the bot is still holding in localGame.
            SetBotAction();
            MusicPlayer.Stop();
            AmbientSoundManager.Reset();
            _worldMapScreen?.Dispose();
            _worldMapScreen = null;
            _congratulationsImage?.Dispose();
            _congratulationsImage = null;

            // The image is detached from the picture box and the display bitmap cleared before it
            // is disposed, so nothing paints from a disposed bitmap.
            var image = pictureBox.Image;
            pictureBox.Image = null;
            displayBitmap = null;
            image?.Dispose();

            base.OnFormClosing(e);
        }

        /// <summary>
        /// In auto-demo mode, the first exit reached schedules a return to the title screen after
        /// BotIdleDemoExitMs, and the flag blocks further schedules. The demo path skips the
        /// completion check.
        /// </summary>
        private void HandlePlayerReachedExit(int playerNumber)
        {
            if (autoDemoMode && !demoCloseRequested)
            {
                demoCloseRequested = true;
                // The continuation runs off the UI thread, so it checks that the form still exists
                // and has a handle before queuing the call with BeginInvoke.
                _ = Task.Delay(BotIdleDemoExitMs).ContinueWith(_ =>
                {
                    if (!IsDisposed && IsHandleCreated)
                        BeginInvoke(new System.Action(ReturnToTitleScreen));
                });
                return;
            }

            // The level completes only once every living player has reached the exit. The
            // completion event then reaches HandleLevelCompleted through the static subscription.
            if (AllAlivePlayersReachedExit())
            {
                Game.TriggerLevelCompleted(CampaignProgress.CurrentLevel);
            }
        }

        /// <summary>
        /// Check if all alive players have reached the exit.
        /// Dead players don't need to reach the exit.
        /// </summary>
        private bool AllAlivePlayersReachedExit()
        {
            // Dead players are skipped, so if every local player is dead this returns true.
            // Outside local mode, only localGame's exit flag counts.
            if (isLocalMode && localModeGames.Count > 0)
            {
                foreach (var game in localModeGames.Values)
                {
                    if (!game.IsDead && !game.HasReachedExit)
                        return false;
                }
                return true;
            }
            else
            {
                return localGame.HasReachedExit;
            }
        }

        private void SavePlayerStates()
        {
            // Outside local mode, the single localGame is wrapped in a one-entry dictionary keyed
            // by its player number.
            var gamesToSave = isLocalMode && localModeGames.Count > 0
                ? localModeGames
                : new Dictionary<int, Game> { { localGame.PlayerNumber, localGame } };

            foreach (var kvp in gamesToSave)
            {
                var game = kvp.Value;
                _persistedPlayerStates[kvp.Key] = new PersistedPlayerState
                {
                    CurrentHealth = game.Stats.CurrentHealth,
                    MaxHealth = game.Stats.MaxHealth,
                    Items = game.Inventory.AllItems.Where(i => i.Type != Items.ItemType.AccessCard).ToList(),
                    IsDead = game.IsDead
                };
            }
        }

        /// <summary>
        /// Only games with a stored entry are touched. Saved items are added on top of whatever
        /// inventory the new game already holds, and a player who was dead gets health 0 after the
        /// stored values are applied.
        /// </summary>
        private void RestorePlayerStates(Dictionary<int, Game> newGames)
        {
            foreach (var kvp in newGames)
            {
                if (_persistedPlayerStates.TryGetValue(kvp.Key, out var state))
                {
                    var game = kvp.Value;
                    game.Stats.CurrentHealth = state.CurrentHealth;
                    game.Stats.MaxHealth = state.MaxHealth;
                    foreach (var item in state.Items)
                        game.Inventory.AddItem(item);
                    if (state.IsDead)
                        game.Stats.CurrentHealth = 0;
                }
            }
        }

        /// <summary>
        /// Progress is recorded and player state captured before PerformAutosave runs. Levels
        /// numbered 15 and above count as final.
        /// </summary>
        private void HandleLevelCompleted(int level)
        {
            if (LevelCompleted) return;

            CampaignProgress.CompleteLevel(level);
            LevelCompleted = true;
            SavePlayerStates();
            PerformAutosave();
            bool isFinalLevel = level >= 15;
            bool isShortGame = OnWorldMapLevelSelected == null;

            try
            {
                // The completion event can arrive off the UI thread, so the same choices are then
                // queued with BeginInvoke. The checks run in a fixed order: a short game closes
                // even on the final level, the final level shows congratulations, and otherwise
                // the world map opens unless it is already showing.
                if (InvokeRequired)
                {
                    BeginInvoke(new System.Action(() =>
                    {
                        LevelCompletedCallback?.Invoke();
                        if (isShortGame) { Close(); return; }
                        if (isFinalLevel)
                        {
                            SwitchToCongratulations();
                            return;
                        }
                        if (_screenMode != ScreenMode.WorldMap)
                            SwitchToWorldMap();
                    }));
                }
                else
                {
                    LevelCompletedCallback?.Invoke();
                    if (isShortGame)
                    {
                        Close();
                    }
                    else if (isFinalLevel)
                    {
                        SwitchToCongratulations();
                    }
                    else if (_screenMode != ScreenMode.WorldMap)
                        SwitchToWorldMap();
                }
            }
            catch (Exception)
            {
                // Window already closed
            }
        }

        public Action? LevelCompletedCallback { get; set; }

        public void SwitchToWorldMap()
        {
            // The world map screen is created once and reused. It is re-initialized on each call
            // with the current size, falling back to the client size while the picture box has no
            // width or height.
            if (_worldMapScreen == null)
                _worldMapScreen = new WorldMapScreen();

            int width = pictureBox.Width > 0 ? pictureBox.Width : this.ClientSize.Width;
            int height = pictureBox.Height > 0 ? pictureBox.Height : this.ClientSize.Height;
            _worldMapScreen.Initialize(width, height);

            _screenMode = ScreenMode.WorldMap;

            // On a network client the map is read-only, leaving level choice to the host.
            if (_networkSession != null && !_networkSession.IsHost)
            {
                _worldMapScreen.IsReadOnly = true;
            }

            // The pending level is read and cleared at once, so it applies only to this visit. A
            // thread-pool task sets the selection after the optional delay, provided the map
            // screen still exists.
            if (AutoSelectLevel >= 0)
            {
                int levelToSelect = AutoSelectLevel;
                AutoSelectLevel = -1;
                int delay = AutoSelectLevelDelayMs;
                _ = Task.Run(async () =>
                {
                    if (delay > 0)
                        await Task.Delay(delay);
                    if (_worldMapScreen != null)
                    {
                        _worldMapScreen.SelectedLevel = levelToSelect;
                        _worldMapScreen.LevelSelected = true;
                    }
                });
            }
        }

        public void SwitchToCongratulations()
        {
            AmbientSoundManager.Reset();

            // If the image file is missing, no new bitmap is loaded, but the screen mode and
            // looping menu music are still switched.
            string path = Path.Combine(AppContext.BaseDirectory, "Textures", "Misc", "Congratulations.png");
            if (File.Exists(path))
                _congratulationsImage = new Bitmap(path);

            MusicPlayer.Play(Path.Combine("Sound", "MainMenu.mp3"), looping: true);
            _screenMode = ScreenMode.Congratulations;
        }
        /// <summary>
        /// Each call presses at most one action. If the bot is already on the target cell, all keys
        /// are released. Otherwise it taps Space for a closing door, turns toward the next step, or
        /// moves forward.
        /// </summary>
        private void MoveBotTowards(Point targetCell)
        {
            Point botCell = GetCell(localGame!.PlayerPos);
            if (botCell == targetCell)
            {
                SetBotAction();
                return;
            }

            // If the current target cannot be reached, the final target is tried instead. A path
            // shorter than two cells after that means no route, so the bot releases all keys and
            // stays put.
            List<Point> path = FindBotPath(botCell, targetCell);
            if (path.Count < 2 && targetCell != botFinalTargetCell)
            {
                path = FindBotPath(botCell, botFinalTargetCell);
            }

            if (path.Count < 2)
            {
                SetBotAction();
                return;
            }

            Point nextCell = path[1];
            // A closing door on the next cell is handled by tapping Space instead of moving: doors
            // toggle when Space is released, so a Space the bot holds is let go on the next call.
            // The move is tried again on a later call.
            if (IsClosedDoorCell(nextCell))
            {
                SetBotAction(botControlledKeys.Contains(Keys.Space) ? Array.Empty<Keys>() : new[] { Keys.Space });
                return;
            }

            // The +4 keeps the difference non-negative before the modulo. When the count would be
            // 3, a single A press is used instead of three D presses. For example, facing 1 and
            // needing 0 gives (0 - 1 + 4) % 4 = 3, so A. Facing 0 and needing 2 gives 2, so D,
            // repeated on later calls until the facing matches.
            int requiredQuadrant = GetQuadrantForStep(botCell, nextCell);
            int currentQuadrant = localGame.CurrentFacingQuadrant;
            if (currentQuadrant != requiredQuadrant)
            {
                int rightTurns = (requiredQuadrant - currentQuadrant + 4) % 4;
                Keys turnKey = rightTurns == 3 ? Keys.A : Keys.D;
                SetBotAction(turnKey);
                return;
            }

            SetBotAction(Keys.W);
        }

        /// <summary>
        /// Breadth-first search over the four neighbours of each cell, returning the shortest path
        /// including both start and target. For example, from (1,1) to (3,1) with open cells gives
        /// [(1,1), (2,1), (3,1)]. The result is empty if either end is not traversable or the
        /// target is never reached.
        /// </summary>
        private List<Point> FindBotPath(Point startCell, Point targetCell)
        {
            var queue = new Queue<Point>();
            // This doubles as the visited set: the start maps to null, and each other cell maps to
            // the cell it was first reached from.
            var cameFrom = new Dictionary<Point, Point?>();
            var directions = new[]
            {
            new Point(0, -1),
            new Point(1, 0),
            new Point(0, 1),
            new Point(-1, 0)
        };

            if (!IsTraversableOrDoorCell(startCell) || !IsTraversableOrDoorCell(targetCell))
            {
                return new List<Point>();
            }

            queue.Enqueue(startCell);
            cameFrom[startCell] = null;

            while (queue.Count > 0)
            {
                Point current = queue.Dequeue();
                if (current == targetCell)
                {
                    break;
                }

                foreach (Point direction in directions)
                {
                    Point candidate = new Point(current.X + direction.X, current.Y + direction.Y);
                    if (cameFrom.ContainsKey(candidate) || !IsTraversableOrDoorCell(candidate))
                    {
                        continue;
                    }

                    cameFrom[candidate] = current;
                    queue.Enqueue(candidate);
                }
            }

            if (!cameFrom.ContainsKey(targetCell))
            {
                return new List<Point>();
            }

            var path = new List<Point>();
            // The path is rebuilt by following predecessors back from the target to the start's
            // null entry, then reversed.
            Point? step = targetCell;
            while (step != null)
            {
                path.Add(step.Value);
                step = cameFrom[step.Value];
            }

            path.Reverse();
            return path;
        }

        /// <summary>
        /// Door cells count as passable whatever their state, so paths can run through them.
        /// MoveBotTowards deals with a closing door on the next step.
        /// </summary>
        private bool IsTraversableOrDoorCell(Point cell)
        {
            if (traversableBotCells.Contains(cell))
            {
                return true;
            }

            // Doors are keyed by world position, which is the cell coordinate multiplied by
            // BlockSize.
            Vector2 position = new Vector2(cell.X * localGame.BlockSize, cell.Y * localGame.BlockSize);
            return localGame.Doors.ContainsKey(position);
        }

        private bool IsClosedDoorCell(Point cell)
        {
            Vector2 position = new Vector2(cell.X * localGame.BlockSize, cell.Y * localGame.BlockSize);
            // A door cell counts as closed when its "Closing" data flag is true.
            return localGame.Doors.ContainsKey(position) && (bool)localGame.Doors[position].data["Closing"];
        }

        /// <summary>
        /// All keys from the previous call are released first, then each given key is pressed,
        /// without adding a key already in Pressedkeys a second time. Every given key is recorded
        /// so the next call releases it.
        /// </summary>
        private void SetBotAction(params Keys[] sourceKeys)
        {
            foreach (Keys key in botControlledKeys)
            {
                localGame.Pressedkeys.Remove(key);
            }

            botControlledKeys.Clear();
            foreach (Keys key in sourceKeys)
            {
                if (!localGame.Pressedkeys.Contains(key))
                {
                    localGame.Pressedkeys.Add(key);
                }

                botControlledKeys.Add(key);
            }
        }

        /// <summary>
        /// Flooring rather than truncating keeps negative positions in the correct cell. For
        /// example, with BlockSize 64 the position (130, 70) gives cell (2, 1) and x = -1 gives
        /// column -1.
        /// </summary>
        private Point GetCell(Vector2 position)
        {
            return new Point(
                (int)Math.Floor(position.X / localGame.BlockSize),
                (int)Math.Floor(position.Y / localGame.BlockSize));
        }

        private static int GetManhattanDistance(Point a, Point b)
        {
            return Math.Abs(a.X - b.X) + Math.Abs(a.Y - b.Y);
        }

        /// <summary>
        /// Steps found by FindBotPath change one axis by one. Moving +Y gives 0, +X gives 1, -Y
        /// gives 2, and anything else, including -X, gives 3.
        /// </summary>
        private static int GetQuadrantForStep(Point currentCell, Point nextCell)
        {
            if (nextCell.Y > currentCell.Y)
            {
                return 0;
            }

            if (nextCell.X > currentCell.X)
            {
                return 1;
            }

            if (nextCell.Y < currentCell.Y)
            {
                return 2;
            }

            return 3;
        }

        /// <summary>
        /// Groups cells into 5×5 rooms by integer division. For example, cell (12, 7) lies in room
        /// (2, 1).
        /// </summary>
        private static Point GetRoomCoordinate(Point cell)
        {
            return new Point(cell.X / 5, cell.Y / 5);
        }

        /// <summary>
        /// The bounds are half-open, with Left and Top inside and Right and Bottom outside. Inside
        /// them, a cell is blocked by a tile, a block, or an entity at exactly that block position
        /// whose type blocks movement. An entity whose type is not found does not block.
        /// </summary>
        private bool IsWalkableBotCellForGame(Game game, Point cell)
        {
            if (cell.X < botNavigationBounds.Left || cell.X >= botNavigationBounds.Right || cell.Y < botNavigationBounds.Top || cell.Y >= botNavigationBounds.Bottom)
            {
                return false;
            }

            Vector2 blockPos = new Vector2(cell.X * game.BlockSize, cell.Y * game.BlockSize);

            if (game.TileMap.ContainsKey(blockPos) || game.Blocks.ContainsKey(blockPos))
            {
                return false;
            }

            foreach (Entity entity in game.GameEntities)
            {
                if (entity.Position != blockPos)
                {
                    continue;
                }

                EntityType? type = Entities.GetEntity(entity.EntityType);
                if (type != null && type.BlocksMovement)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
