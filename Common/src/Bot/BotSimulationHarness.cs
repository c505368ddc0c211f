/*
 * Runs a headless co-op simulation where a BotAIEngine drives one Game per player and reports
 * whether the players reach the exit. Initialize must be called first. It finds and switches to
 * the content directory, loads level maps, resets shared static state and builds the games and
 * then the AI engine. Each tick advances the shared virtual clock, lets the AI press keys, updates
 * every game and copies player state into the GameState snapshot. The harness is also the AI's
 * IBotEnvironment: it answers grid queries and maps the AI's WASD/Space presses onto each player's
 * own key layout, while BotPlayerState holds what the AI keeps per player between ticks.
 */
using System.Drawing;
using Common.Bot;
using Common.Enemies;
using Common.Items;
using Common.Rendering;
using Common.SaveSystem;
using System.IO;
using System.Text.Json;

namespace Common.Bot;

/// <summary>
/// Headless simulation harness that drives bot AI for a co-op game (4 players by default).
/// Thin wrapper around BotAIEngine + Game engines.
/// </summary>
public class BotSimulationHarness : IBotEnvironment
{
    /// <summary>
    /// Seed handed to BotAIEngine when Initialize builds it.
    /// </summary>
    private readonly int _botSeed;
    private readonly int _playerCount;
    /// <summary>
    /// Keyed by player number 1 to _playerCount. Key 1 is the reference game read by ValidateLevel,
    /// GetReferenceGame and the init log, so these throw KeyNotFoundException before Initialize.
    /// </summary>
    private readonly Dictionary<int, Game> _games = new();
    /// <summary>
    /// Null until Initialize assigns it, so RunSimulation, StepOnce and GetStatusSnapshot need
    /// Initialize to have run.
    /// </summary>
    private BotAIEngine _botAI = null!;

    public int MaxTicks { get; set; } = 10000;
    /// <summary>
    /// Status is logged on ticks that are positive multiples of this value. Zero makes the modulo
    /// in RunSimulation throw DivideByZeroException.
    /// </summary>
    public int LogInterval { get; set; } = 500;
    /// <summary>
    /// Values below 1 are treated as 1. It divides the move and rotation durations and multiplies
    /// the virtual time step. With 4, moves take 50 ms and each tick advances the clock by 64.
    /// </summary>
    public int SpeedMultiplier { get; set; } = 1;
    /// <summary>Abort if positions don't change for this many ticks (0 = disabled).</summary>
    public int StuckAbortThreshold { get; set; } = 2000;
    /// <summary>
    /// Receives the harness's own messages and everything the AI writes through
    /// IBotEnvironment.Log.
    /// </summary>
    public List<string> Log { get; } = new();
    /// <summary>
    /// RunSimulation sets it to the loop index; StepOnce increments it.
    /// </summary>
    public int TickCount { get; private set; }
    /// <summary>
    /// Dead players count as finished, so success only needs every survivor at the exit; at least
    /// one player must have reached it, so a run where all die is not a success.
    /// </summary>
    public bool AllPlayersReachedExit => _games.Values.All(g => g.HasReachedExit || g.IsDead) && AnyPlayerReachedExit;
    /// <summary>
    /// All() is true on an empty collection, so with zero players this is true and RunSimulation
    /// returns false on tick 0.
    /// </summary>
    public bool AllPlayersDead => _games.Values.All(g => g.IsDead);
    public bool AnyPlayerReachedExit => _games.Values.Any(g => g.HasReachedExit);

    /// <summary>
    /// Get the reference Game instance (player 1) for level analysis.
    /// Must call Initialize() first.
    /// </summary>
    public Game GetReferenceGame() => _games[1];

    /// <summary>
    /// Run the level solution planner on the current floor from the spawn position.
    /// Must call Initialize() first.
    /// </summary>
    public LevelValidationResult ValidateLevel()
    {
        var game = _games[1];
        // Floor-divides the world position by BlockSize to get the grid cell. X 130 with BlockSize
        // 64 gives column 2; flooring keeps negative positions rounding down rather than toward
        // zero.
        var spawnCell = new Point(
            (int)Math.Floor(game.PlayerPos.X / game.BlockSize),
            (int)Math.Floor(game.PlayerPos.Y / game.BlockSize));
        var planner = new LevelSolutionPlanner(game);
        return planner.Validate(game.CurrentFloor, spawnCell);
    }

    /// <summary>
    /// Content directory path (e.g. CH/bin/Debug/net10.0).
    /// Discovered automatically if not set before Initialize().
    /// </summary>
    public string? ContentDirectory { get; set; }

    /// <summary>Mark enemies as already spawned so none appear.</summary>
    public bool SkipEnemies { get; set; }

    /// <summary>Campaign level to load; null leaves the level maps untouched.</summary>
    public int? LevelNumber { get; set; }

    /// <summary>Load the demo level maps instead of a campaign level.</summary>
    public bool IsDemo { get; set; }

    /// <summary>
    /// Nothing is validated; a playerCount below 1 creates no games at all.
    /// </summary>
    public BotSimulationHarness(int playerCount = 4, int botSeed = 42)
    {
        _playerCount = playerCount;
        _botSeed = botSeed;
    }

    public void Initialize()
    {
        // Find game content directory if not explicitly set
        if (string.IsNullOrEmpty(ContentDirectory))
        {
            // A null result means the current directory already holds the content, and the
            // directory check below then leaves it as is.
            ContentDirectory = FindGameContentDirectory();
        }

        // Set working directory so level maps, textures, and config can be found
        if (!string.IsNullOrEmpty(ContentDirectory) && Directory.Exists(ContentDirectory))
        {
            // This changes the working directory for the whole process, not just this harness. It
            // must happen before the map loads below, which use relative paths.
            Directory.SetCurrentDirectory(ContentDirectory);
        }

        // Load level maps (sets BlockSize, LevelMapsData dimensions)
        if (IsDemo)
        {
            // IsDemo wins over LevelNumber. With neither set, whatever maps are already loaded
            // stay in use.
            CampaignLevelResolver.LoadDemoLevelMaps();
        }
        else if (LevelNumber.HasValue)
        {
            CampaignLevelResolver.LoadLevelMaps(LevelNumber.Value);
        }

        // Set virtual time BEFORE creating games
        GameEngineBase.VirtualTickCount = 1000;

        GameState.Reset();
        // Renderer3D.GameInstances is static and shared. Clearing it means only the games
        // registered in the loop below remain in it.
        Renderer3D.GameInstances.Clear();

        if (SkipEnemies)
        {
            // Runs before any Game is created and initialised below.
            EnemyManager.GetSharedInstance(64).MarkEnemiesSpawned();
        }

        // Create one game per player
        for (int p = 1; p <= _playerCount; p++)
        {
            // Numbering from 1 matches the keys of _games and the cases in MapKeyForPlayer.
            var game = new Game { PlayerNumber = p };
            // Reduce movement/rotation duration by SpeedMultiplier for faster bot simulation
            double speed = Math.Max(1, SpeedMultiplier);
            // The 200 ms base is divided by the clamped multiplier, so SpeedMultiplier 3 gives
            // about 66.7 ms. Both durations are set before Init runs.
            game.MoveDurationMs = 200.0 / speed;
            game.RotationDurationMs = 200.0 / speed;
            game.IsBotControlled = true;
            game.Init();
            _games[p] = game;
            // Registered under the same player number as in _games.
            Renderer3D.GameInstances[p] = game;

            // Load player stats and starting weapon from config
            InitializePlayerHealth(p, game);
        }

        // Built only after every game exists and receives this harness, so its Initialize can see
        // the full Games table.
        _botAI = new BotAIEngine(this, _botSeed);
        _botAI.Initialize();

        var refGame = _games[1];
        Log.Add($"[INIT] {_playerCount} players initialized on floor {refGame.CurrentFloor}");
        // Floor keys are sorted so the log order does not depend on dictionary order.
        Log.Add("[INIT] Floors: " + string.Join(", ", refGame.Floors.Keys.OrderBy(k => k)));
        if (_botAI.GameKnowledge != null)
            Log.Add(_botAI.GameKnowledge.ToString()!);
    }

    /// <summary>
    /// Run the full simulation loop.
    /// </summary>
    public bool RunSimulation()
    {
        // Virtual tick: advance by ~16ms per tick (60Hz), scaled by speed multiplier
        // Start at 1000 (virtual real-time) to avoid Stopwatch timing contamination
        int virtualStep = 16 * Math.Max(1, SpeedMultiplier);
        // Ticks since the fingerprint last changed, counted in steps of 50 because positions are
        // sampled every 50 ticks.
        int stuckTicks = 0;
        string lastPositionFingerprint = "";

        for (int t = 0; t < MaxTicks; t++)
        {
            TickCount = t;
            // The clock moves before the AI and game updates, so both run against this tick's
            // time. It falls back to 1000 if VirtualTickCount is null; from 1000 with step 16 the
            // first tick sees 1016.
            GameEngineBase.VirtualTickCount = (GameEngineBase.VirtualTickCount ?? 1000) + virtualStep;

            // Bot AI updates button states
            _botAI!.Update();

            // Update each Game engine (pure engine updates, no direct state mutation)
            foreach (var game in _games.Values)
                game.Update();

            // Sync engine state to GameState snapshot for 3DRenderer
            SyncGameState();

            // Check completion
            if (AllPlayersReachedExit)
            {
                // Converts the tick index at 50 ms per tick: tick 1200 gives 60000 ms, logged as
                // "1m 00s".
                var gameTime = TimeSpan.FromMilliseconds(t * 50.0);
                Log.Add($"[SUCCESS] All players reached exit at tick {t} (game time: {(int)gameTime.TotalMinutes}m {gameTime.Seconds:D2}s)");
                return true;
            }

            if (AllPlayersDead)
            {
                Log.Add($"[FAIL] All players died at tick {t}");
                return false;
            }

            // Stuck detection: abort if all bot positions haven't changed in StuckAbortThreshold ticks
            if (StuckAbortThreshold > 0 && t % 50 == 0)
            {
                var fingerprint = GetPositionFingerprint();
                if (fingerprint == lastPositionFingerprint)
                {
                    stuckTicks += 50;
                    if (stuckTicks >= StuckAbortThreshold)
                    {
                        Log.Add($"[STUCK] All bots stuck at same positions for {stuckTicks} ticks, aborting at tick {t}");
                        LogStatus(t);
                        return false;
                    }
                }
                else
                {
                    stuckTicks = 0;
                    // Any change resets the counter, including a player dying or exiting, since
                    // those flags are part of the fingerprint.
                    lastPositionFingerprint = fingerprint;
                }
            }

            // Periodic logging
            if (t > 0 && t % LogInterval == 0)
            {
                LogStatus(t);
            }
        }

        Log.Add($"[TIMEOUT] Simulation reached {MaxTicks} ticks without completing");
        // The status header uses MaxTicks as the tick label.
        LogStatus(MaxTicks);
        return false;
    }

    /// <summary>
    /// Single-step one tick for step-through debugging.
    /// </summary>
    public void StepOnce()
    {
        // Same order as one RunSimulation iteration, without the success, death and stuck checks.
        // Callers must read AllPlayersReachedExit and AllPlayersDead themselves.
        int virtualStep = 16 * Math.Max(1, SpeedMultiplier);
        GameEngineBase.VirtualTickCount = (GameEngineBase.VirtualTickCount ?? 1000) + virtualStep;
        _botAI!.Update();
        foreach (var game in _games.Values)
            game.Update();
        SyncGameState();
        TickCount++;
    }

    /// <summary>
    /// Get a snapshot of each bot's current state as strings.
    /// </summary>
    public List<string> GetStatusSnapshot()
    {
        var lines = new List<string>();
        // Iterates the AI's BotPlayers rather than _games, so it shows only the players the AI
        // tracks.
        foreach (var bot in _botAI!.BotPlayers.Values)
        {
            var cell = new Point(
                (int)Math.Floor(bot.Game.PlayerPos.X / bot.Game.BlockSize),
                (int)Math.Floor(bot.Game.PlayerPos.Y / bot.Game.BlockSize));
            lines.Add($"P{bot.PlayerNumber}: Mission={bot.Mission} Phase={bot.Phase} Floor={bot.Game.CurrentFloor} " +
                      $"Cell=({cell.X},{cell.Y}) Target=({bot.FinalTargetCell.X},{bot.FinalTargetCell.Y}) " +
                      $"HP={bot.Game.Stats.CurrentHealth} Weapons={bot.Game.Inventory.Weapons.Count} " +
                      $"HasKey={bot.Game.Inventory.AllItems.OfType<AccessCardItem>().Any()} " +
                      $"Dead={bot.Game.IsDead} Exit={bot.Game.HasReachedExit}");
        }
        return lines;
    }

    /// <summary>
    /// Create a fingerprint of all bot positions for stuck detection.
    /// </summary>
    private string GetPositionFingerprint()
    {
        var parts = new List<string>();
        foreach (var game in _games.Values)
        {
            // Uses grid cells, not world coordinates, so movement inside one cell does not count
            // as progress.
            var cellX = (int)Math.Floor(game.PlayerPos.X / game.BlockSize);
            var cellY = (int)Math.Floor(game.PlayerPos.Y / game.BlockSize);
            // Produces entries like "1:0,3,5,False,False", joined with "|", one per game in _games
            // order.
            parts.Add($"{game.PlayerNumber}:{game.CurrentFloor},{cellX},{cellY},{game.HasReachedExit},{game.IsDead}");
        }
        return string.Join("|", parts);
    }

    /// <summary>
    /// Push Game class state into GameState snapshot.
    /// </summary>
    private void SyncGameState()
    {
        foreach (var game in _games.Values)
        {
            GameState.UpdatePlayer(
                game.PlayerNumber,
                game.PlayerPos,
                new Angle((double)game.PlayerAngle),
                game.AnimationController?.CurrentFrameIndex ?? 0,
                game.IsRotating,
                game.RotateLeftDirection,
                game.CurrentFacingQuadrant,
                game.IsMoving,
                game.CurrentSkyTexture,
                game.IsFiring,
                game.CurrentFloor
            );
        }
    }

    private void LogStatus(int tick)
    {
        // A tick header, then one GetStatusSnapshot line per bot.
        Log.Add($"--- Tick {tick} ---");
        foreach (var line in GetStatusSnapshot())
            Log.Add(line);
    }

    /// <summary>
    /// Load player stats and starting weapon from the player bios and apply to game instance.
    /// </summary>
    private static void InitializePlayerHealth(int playerNumber, Game game)
    {
        // The bio file is loaded again on each call, which means once per player during
        // Initialize.
        var bios = PlayerBioLoader.Load();

        var folder = PlayerAvatarManager.GetPlayerAvatarFolder(playerNumber);
        // A player with no avatar folder keeps whatever stats and inventory Init left.
        if (folder == null) return;

        var folderName = Path.GetFileName(folder);
        // Matches the folder's last path segment against SpriteFolder case-insensitively; the
        // first match wins. No match leaves bio null, so neither block below runs.
        var bio = bios.FirstOrDefault(b =>
            string.Equals(b.SpriteFolder, folderName, StringComparison.OrdinalIgnoreCase));

        if (bio?.Stats != null)
        {
            game.Stats.MaxHealth = bio.Stats.MaxHealth;
            // Health starts full: CurrentHealth is set to the bio's MaxHealth, not to any bio
            // current value.
            game.Stats.CurrentHealth = bio.Stats.MaxHealth;
            game.Stats.Strength = bio.Stats.Strength;
            game.Stats.Stamina = bio.Stats.Stamina;
        }

        // Give starting weapon (grants pickup permission without auto-equipping)
        if (game != null && !string.IsNullOrEmpty(bio?.StartingWeapon)
            && game.Inventory.AllItems.Count == 0)
        {
            var weaponDef = ItemCatalog.Resolve(new ItemReference { Id = bio.StartingWeapon });
            // An Id the catalog cannot resolve yields null, and nothing is added.
            if (weaponDef != null)
                game.Inventory.AddItem(weaponDef);
        }
    }

    /// <summary>
    /// Search upward from the application base directory for a game build output containing
    /// levelmap.bmp or the demo level.
    /// Returns null when the current directory already holds the content or nothing is found.
    /// </summary>
    private static string? FindGameContentDirectory()
    {
        // Checked against the current working directory. Returning null tells Initialize to stay
        // where it is.
        if (File.Exists("levelmap.bmp"))
            return null;

        // Walks from the application base directory up through each parent; the loop ends at the
        // root, where GetDirectoryName returns null.
        for (var dir = AppContext.BaseDirectory; dir != null; dir = Path.GetDirectoryName(dir))
        {
            foreach (var configuration in new[] { "Debug", "Release" })
            {
                foreach (var framework in new[] { "net10.0" })
                {
                    // Debug is tried before Release, so the first matching build output wins when
                    // both exist.
                    var candidate = Path.Combine(dir, "CH", "bin", configuration, framework);
                    // A candidate counts if it holds either the campaign levelmap.bmp or
                    // DemoLevel/levelmap.bmp.
                    if (Directory.Exists(candidate) && (File.Exists(Path.Combine(candidate, "levelmap.bmp"))
                        || File.Exists(Path.Combine(candidate, "DemoLevel", "levelmap.bmp"))))
                        return candidate;
                }
            }
        }
        // Initialize then leaves the working directory unchanged.
        return null;
    }

    // ========== IBotEnvironment Implementation ==========
    // Pure helpers — no Game struct access, delegated from the AI engine

    long IBotEnvironment.Now => GameEngineBase.Now;

    void IBotEnvironment.Log(string message) => Log.Add(message);

    /// <summary>
    /// The AI gets a read-only view of the same dictionary, so it sees and drives the live Game
    /// objects.
    /// </summary>
    IReadOnlyDictionary<int, Game> IBotEnvironment.Games => _games;

    Common.Bot.Rectangle IBotEnvironment.CreateNavigationBounds(Game game)
    {
        // Gathers the world positions of every tile, door, block, floor texture, water zone and
        // entity, so the bounds cover any cell the map defines.
        var positions = game.TileMap.Keys
            .Concat(game.Doors.Keys)
            .Concat(game.Blocks.Keys)
            .Concat(game.FloorTextureMap.Keys)
            .Concat(game.WaterZoneMap.Keys)
            .Concat(game.GameEntities.Select(e => e.Position))
            .ToList();

        // An empty map gets a 1×1 rectangle at the origin instead of failing in Min/Max on an
        // empty list.
        if (positions.Count == 0)
            return new Common.Bot.Rectangle(0, 0, 1, 1);

        double minX = positions.Min(p => Math.Floor(p.X / game.BlockSize));
        double maxX = positions.Max(p => Math.Floor(p.X / game.BlockSize));
        double minY = positions.Min(p => Math.Floor(p.Y / game.BlockSize));
        double maxY = positions.Max(p => Math.Floor(p.Y / game.BlockSize));

        // Inclusive cell range, hence the +1. Cells 2 to 9 give X 2 and width 8.
        return new Common.Bot.Rectangle(minX, minY, maxX - minX + 1, maxY - minY + 1);
    }

    /// <summary>
    /// A cell inside bounds is walkable unless it holds a teleportal or stair, a tile, a block or a
    /// movement-blocking entity. Doors, elevators and non-empty item boxes are then added on top,
    /// even outside bounds.
    /// </summary>
    HashSet<Point> IBotEnvironment.CreateTraversableCells(Game game, Common.Bot.Rectangle bounds)
    {
        var traversable = new HashSet<Point>();
        var interactTiles = new HashSet<Point>();

        foreach (var entity in game.GameEntities)
        {
            // Teleportal and stair cells are left out of the walkable set even when nothing else
            // occupies them.
            if (entity.EntityType == "Teleportal")
            {
                int tileX = (int)(entity.Position.X / game.BlockSize);
                int tileY = (int)(entity.Position.Y / game.BlockSize);
                interactTiles.Add(new Point(tileX, tileY));
            }

            if (entity.EntityType == "StairUp" || entity.EntityType == "StairDown")
            {
                int tileX = (int)(entity.Position.X / game.BlockSize);
                int tileY = (int)(entity.Position.Y / game.BlockSize);
                interactTiles.Add(new Point(tileX, tileY));
            }
        }

        for (int y = (int)bounds.Y; y < (int)(bounds.Y + bounds.Height); y++)
        {
            for (int x = (int)bounds.X; x < (int)(bounds.X + bounds.Width); x++)
            {
                var cell = new Point(x, y);

                if (interactTiles.Contains(cell))
                    continue;

                // Tiles, blocks and entities are looked up by exact world position at the cell's
                // origin. An entity is only matched if it sits exactly on x*BlockSize,
                // y*BlockSize.
                var pos = new Vector2(x * game.BlockSize, y * game.BlockSize);
                if (game.TileMap.ContainsKey(pos))
                    continue;
                if (game.Blocks.ContainsKey(pos))
                    continue;

                bool hasBlockingEntity = false;
                // Linear scan of all entities for each cell, so the cost grows with cells times
                // entities.
                foreach (var entity in game.GameEntities)
                {
                    if (entity.Position == pos)
                    {
                        var entityType = Entities.GetEntity(entity.EntityType);
                        // Entity types that Entities.GetEntity cannot find are treated as not
                        // blocking.
                        if (entityType != null && entityType.BlocksMovement)
                        {
                            hasBlockingEntity = true;
                            break;
                        }
                    }
                }
                if (hasBlockingEntity)
                    continue;

                traversable.Add(cell);
            }
        }

        // Doors are added after the wall checks, so a door cell is walkable even if a tile shares
        // its position. Lock state is not considered here.
        foreach (var kvp in game.Doors)
        {
            int cellX = (int)(kvp.Key.X / game.BlockSize);
            int cellY = (int)(kvp.Key.Y / game.BlockSize);
            traversable.Add(new Point(cellX, cellY));
        }

        foreach (var e in game.Elevators)
        {
            int cellX = (int)(e.Position.X / game.BlockSize);
            int cellY = (int)(e.Position.Y / game.BlockSize);
            traversable.Add(new Point(cellX, cellY));
        }

        // Add non-empty item box cells on the current floor
        foreach (var (boxFloor, cellX, cellY, items) in Game.ItemBoxes.GetAllBoxStates())
        {
            // Only boxes on this game's current floor that still hold items qualify.
            if (boxFloor != game.CurrentFloor) continue;
            if (items.Count == 0) continue;
            var cellPos = new Vector2(cellX * game.BlockSize, cellY * game.BlockSize);
            // Unlike doors, a box cell is not added when a tile or block sits at its position.
            if (!game.TileMap.ContainsKey(cellPos) && !game.Blocks.ContainsKey(cellPos))
                traversable.Add(new Point(cellX, cellY));
        }

        return traversable;
    }

    /// <summary>
    /// Same filter as GetItemBoxCells, but for an explicit floor instead of the reference game's
    /// current one.
    /// </summary>
    List<Point> IBotEnvironment.GetItemBoxCellsForFloor(int floor)
    {
        var cells = new List<Point>();
        foreach (var (boxFloor, cellX, cellY, items) in Game.ItemBoxes.GetAllBoxStates())
        {
            if (boxFloor != floor) continue;
            if (items.Count > 0)
                cells.Add(new Point(cellX, cellY));
        }
        return cells;
    }

    List<Point> IBotEnvironment.GetItemBoxCells(Game refGame)
    {
        var cells = new List<Point>();
        var currentFloor = refGame.CurrentFloor;
        foreach (var (boxFloor, cellX, cellY, items) in Game.ItemBoxes.GetAllBoxStates())
        {
            if (boxFloor != currentFloor) continue;
            if (items.Count > 0)
                cells.Add(new Point(cellX, cellY));
        }
        return cells;
    }

    List<Point> IBotEnvironment.GetEnemyCellsForFloor(Game game, int floor)
    {
        var cells = new List<Point>();
        // With no EnemyManager the result is simply empty.
        if (game.EnemyManager == null) return cells;
        foreach (var enemy in game.EnemyManager.Enemies)
        {
            // Only living enemies on the requested floor are kept.
            if (!enemy.IsAlive || enemy.CurrentFloor != floor) continue;
            cells.Add(new Point(
                (int)Math.Floor(enemy.Position.X / game.BlockSize),
                (int)Math.Floor(enemy.Position.Y / game.BlockSize)));
        }
        return cells;
    }

    List<Point> IBotEnvironment.GetEnemyCells(Game refGame)
    {
        var cells = new List<Point>();
        if (refGame.EnemyManager == null) return cells;
        foreach (var enemy in refGame.EnemyManager.Enemies)
        {
            // No floor filter here: every living enemy is returned, whatever floor it is on.
            if (!enemy.IsAlive) continue;
            cells.Add(new Point(
                (int)Math.Floor(enemy.Position.X / refGame.BlockSize),
                (int)Math.Floor(enemy.Position.Y / refGame.BlockSize)));
        }
        return cells;
    }

    List<Point> IBotEnvironment.GetLockedDoorAdjacentCells(Game refGame, HashSet<Point> traversableCells)
    {
        var cells = new List<Point>();
        foreach (var kvp in refGame.Doors)
        {
            // A door counts as locked when its data has a non-empty RequiredAccessCard entry; a
            // missing key or empty value skips it.
            var reqCard = kvp.Value.data.ContainsKey("RequiredAccessCard") ? (string)kvp.Value.data["RequiredAccessCard"] : "";
            if (string.IsNullOrEmpty(reqCard)) continue;
            int dx = (int)(kvp.Key.X / refGame.BlockSize);
            int dy = (int)(kvp.Key.Y / refGame.BlockSize);
            // Neighbours are tried north, east, south, west. At most one cell is taken per door,
            // and doors with no walkable neighbour add nothing. Two doors sharing a neighbour put
            // it in the list twice.
            foreach (var adjCell in new[]
            {
                new Point(dx, dy - 1), new Point(dx + 1, dy), new Point(dx, dy + 1), new Point(dx - 1, dy)
            })
            {
                if (traversableCells.Contains(adjCell))
                {
                    cells.Add(adjCell);
                    break;
                }
            }
        }
        return cells;
    }

    bool IBotEnvironment.HasItemBox(int floor, int cellX, int cellY)
    {
        foreach (var (boxFloor, boxCellX, boxCellY, items) in Game.ItemBoxes.GetAllBoxStates())
        {
            // An empty box reports false, the same rule as the cell lists above.
            if (boxFloor == floor && boxCellX == cellX && boxCellY == cellY && items.Count > 0)
                return true;
        }
        return false;
    }

    void IBotEnvironment.SetBotKeys(Game game, int playerNumber,
        List<System.Windows.Forms.Keys> previousKeys, System.Windows.Forms.Keys[] newKeys)
    {
        // Old keys are removed exactly as given, without mapping, so previousKeys must already be
        // in this player's layout.
        foreach (var oldKey in previousKeys)
            game.Pressedkeys.Remove(oldKey);
        foreach (var key in newKeys)
        {
            var mappedKey = MapKeyForPlayer(key, playerNumber);
            // The Contains check keeps a key from being added twice when it is already held.
            if (!game.Pressedkeys.Contains(mappedKey))
                game.Pressedkeys.Add(mappedKey);
        }
    }

    /// <summary>
    /// Players 2 to 4 get their own layouts; player 1, any other number and any key outside
    /// WASD/Space pass through unchanged. For player 3, D becomes L and Space becomes M.
    /// </summary>
    private static System.Windows.Forms.Keys MapKeyForPlayer(System.Windows.Forms.Keys key, int playerNumber) =>
        playerNumber switch
        {
            1 => key, // WASD unchanged
            2 => key switch // Arrow keys + NumPad0
            {
                System.Windows.Forms.Keys.W => System.Windows.Forms.Keys.Up,
                System.Windows.Forms.Keys.S => System.Windows.Forms.Keys.Down,
                System.Windows.Forms.Keys.A => System.Windows.Forms.Keys.Left,
                System.Windows.Forms.Keys.D => System.Windows.Forms.Keys.Right,
                System.Windows.Forms.Keys.Space => System.Windows.Forms.Keys.NumPad0,
                _ => key
            },
            3 => key switch // IJKL + M
            {
                System.Windows.Forms.Keys.W => System.Windows.Forms.Keys.I,
                System.Windows.Forms.Keys.S => System.Windows.Forms.Keys.K,
                System.Windows.Forms.Keys.A => System.Windows.Forms.Keys.J,
                System.Windows.Forms.Keys.D => System.Windows.Forms.Keys.L,
                System.Windows.Forms.Keys.Space => System.Windows.Forms.Keys.M,
                _ => key
            },
            4 => key switch // TFGH + Enter
            {
                System.Windows.Forms.Keys.W => System.Windows.Forms.Keys.T,
                System.Windows.Forms.Keys.S => System.Windows.Forms.Keys.G,
                System.Windows.Forms.Keys.A => System.Windows.Forms.Keys.F,
                System.Windows.Forms.Keys.D => System.Windows.Forms.Keys.H,
                System.Windows.Forms.Keys.Space => System.Windows.Forms.Keys.Return,
                _ => key
            },
            _ => key
        };
}

/// <summary>
/// Per-player bot state: references the real Game engine instance and tracks AI objectives.
/// </summary>
public class BotPlayerState
{
    /// <summary>
    /// Must be assigned before use; null! only suppresses the nullable warning.
    /// </summary>
    public Game Game = null!;
    public int PlayerNumber;
    public BotMission Mission = BotMission.ArmAndPatrol;
    /// <summary>
    /// Also starts null!, so the owner must supply a Random before use.
    /// </summary>
    public Random Rng = null!;
    public Point FinalTargetCell;
    public Point CurrentTargetCell;
    public long TargetRefreshMs;
    public long NextActionMs;
    public bool WasInMotion;
    public List<System.Windows.Forms.Keys> ControlledKeys = new();
    public List<Point> Waypoints = new();
    public int WaypointIndex;
    /// <summary>
    /// Starts at -1 rather than the default 0.
    /// </summary>
    public int TargetFloor = -1;
    public BotPhase Phase;
    public int PickupTicksRemaining;
    public long PickupNextPressMs;
    public Point? DoorTarget;
    public long DoorInteractNextMs;
    public BotPhase PhaseAfterDoor;
    public bool RedirectedToLockedDoor;
    public int FloorWhenStartedStairNav = -1;
    public long StairNavStartMs;
    public Point StairNavStartCell;
    /// <summary>
    /// Starts at int.MaxValue, above any real floor number.
    /// </summary>
    public int LowestFloorVisited = int.MaxValue;
    public bool FloorObjectivesComplete;
    public bool IsElevatorRider;
    public bool IsKeyRetriever;
    public bool KeyRetrievalComplete;
    public long LastDebugLogMs;
    public Point? PushBlockTarget;
    public int PushBlockDirection;
    public long PushBlockNextMs;
    public HashSet<Point>? LocalTraversable;
    public Common.Bot.Rectangle LocalNavBounds;
    public long FireNextPressMs;
    public BotPhase PhaseBeforeFiring;
    public long BlockedSinceMs;
    public long EvasionStartMs;
    public Point EvasionStartCell;
    public long FireCooldownUntilMs;
    public int ConsecutiveFireTimeouts;
    public long WaitingStartMs;
    /// <summary>
    /// Starts as an empty set rather than null.
    /// </summary>
    public HashSet<Point> FailedStairTargets = new();
    /// <summary>
    /// The only BotPhase field with an explicit default. The other phase fields start at the enum's
    /// zero value.
    /// </summary>
    public BotPhase PhaseBeforePush = BotPhase.NavigatingToStair;
    public long LastFailedStairClearMs;
    public int PlanStepIndex;
    public bool FollowingPlan;
    public long PlanStepStartMs;
    public Point PlanStepArrivalCell;
}
