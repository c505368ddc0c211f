/*
 * Makes the form the bot environment for a BotAIEngine and drives bot input on each tick. Through
 * the IBotEnvironment members it hands the engine the clock, the games, grid bounds, walkable
 * cells, cells with item boxes, enemies and locked doors, and a way to press keys for a given
 * player. UpdateBotInput either ends an auto demo, steers a single bot along a breadth-first path
 * toward a chosen final cell, or updates the multi-player engine. The navigation helpers share
 * state through the botNavigationBounds, traversableBotCells and botRandom fields, so the bounds
 * must be set before traversable cells are built.
 */
using Common;
using Common.Bot;
using Common.Enemies;
using Common.Items;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using Common.Input;
using Common.SaveSystem;
using Common.Networking;

namespace Common
{
    public partial class Form1 : Form, IBotEnvironment
    {
        /// <summary>
        /// Same millisecond clock (Environment.TickCount64) that the demo and idle timers in
        /// UpdateBotInput compare against.
        /// </summary>
        long IBotEnvironment.Now => Environment.TickCount64;

        /// <summary>
        /// Messages from the bot engine are discarded.
        /// </summary>
        void IBotEnvironment.Log(string message) { }

        /// <summary>
        /// The engine sees the same localModeGames dictionary the form uses, so key changes made
        /// through SetBotKeys act on live games.
        /// </summary>
        IReadOnlyDictionary<int, Game> IBotEnvironment.Games => localModeGames;

        /// <summary>
        /// Converts the System.Drawing cell rectangle into the bot library's rectangle type, field
        /// by field.
        /// </summary>
        Common.Bot.Rectangle IBotEnvironment.CreateNavigationBounds(Game game) { var r = CreateBotNavigationBoundsForGame(game); return new Common.Bot.Rectangle(r.X, r.Y, r.Width, r.Height); }

        HashSet<Point> IBotEnvironment.CreateTraversableCells(Game game, Common.Bot.Rectangle bounds)
        {
            // CreateTraversableBotCellsForGame reads the botNavigationBounds field rather than
            // taking bounds as a parameter, so the requested bounds are swapped in for the call
            // and the form's own bounds are put back afterwards; the casts truncate any fractional
            // bounds.
            var prev = botNavigationBounds;
            botNavigationBounds = new System.Drawing.Rectangle((int)bounds.X, (int)bounds.Y, (int)bounds.Width, (int)bounds.Height);
            var result = CreateTraversableBotCellsForGame(game);
            botNavigationBounds = prev;
            return result;
        }

        /// <summary>
        /// Item box state is read from the static Game.ItemBoxes, so one list covers every game;
        /// only boxes on the given floor that still hold items are returned.
        /// </summary>
        List<Point> IBotEnvironment.GetItemBoxCellsForFloor(int floor)
        {
            var cells = new List<Point>();
            foreach (var (boxFloor, cx, cy, items) in Game.ItemBoxes.GetAllBoxStates())
            {
                if (boxFloor == floor && items.Count > 0)
                    cells.Add(new Point(cx, cy));
            }
            return cells;
        }

        /// <summary>
        /// Same filter as GetItemBoxCellsForFloor, with the floor taken from refGame.CurrentFloor.
        /// </summary>
        List<Point> IBotEnvironment.GetItemBoxCells(Game refGame)
        {
            var cells = new List<Point>();
            int floor = refGame.CurrentFloor;
            foreach (var (boxFloor, cx, cy, items) in Game.ItemBoxes.GetAllBoxStates())
            {
                if (boxFloor == floor && items.Count > 0)
                    cells.Add(new Point(cx, cy));
            }
            return cells;
        }

        /// <summary>
        /// Math.Floor keeps negative positions in the right cell: with BlockSize 32, X = -10 gives
        /// cell -1, where a plain cast would give 0; X = 95 gives cell 2.
        /// </summary>
        List<Point> IBotEnvironment.GetEnemyCellsForFloor(Game game, int floor)
        {
            var cells = new List<Point>();
            if (game.EnemyManager == null) return cells;
            foreach (var enemy in game.EnemyManager.Enemies)
            {
                if (enemy.IsAlive && enemy.CurrentFloor == floor)
                    cells.Add(new Point(
                        (int)Math.Floor(enemy.Position.X / game.BlockSize),
                        (int)Math.Floor(enemy.Position.Y / game.BlockSize)));
            }
            return cells;
        }

        /// <summary>
        /// Unlike GetEnemyCellsForFloor, this applies no floor filter, so every living enemy is
        /// returned.
        /// </summary>
        List<Point> IBotEnvironment.GetEnemyCells(Game refGame)
        {
            var cells = new List<Point>();
            if (refGame.EnemyManager == null) return cells;
            foreach (var enemy in refGame.EnemyManager.Enemies)
            {
                if (enemy.IsAlive)
                    cells.Add(new Point(
                        (int)Math.Floor(enemy.Position.X / refGame.BlockSize),
                        (int)Math.Floor(enemy.Position.Y / refGame.BlockSize)));
            }
            return cells;
        }

        /// <summary>
        /// Returns, for each door that needs an access card, one neighbouring walkable cell for the
        /// bot to stand on.
        /// </summary>
        List<Point> IBotEnvironment.GetLockedDoorAdjacentCells(Game refGame, HashSet<Point> traversableCells)
        {
            var cells = new List<Point>();
            foreach (var door in refGame.Doors)
            {
                var reqCard = door.Value.data.ContainsKey("RequiredAccessCard") ? (string)door.Value.data["RequiredAccessCard"] : "";
                // Doors with no RequiredAccessCard entry, or an empty one, are not locked and are
                // skipped.
                if (string.IsNullOrEmpty(reqCard)) continue;

                var cellX = (int)(door.Key.X / refGame.BlockSize);
                var cellY = (int)(door.Key.Y / refGame.BlockSize);
                // Neighbours are tried in the order up, right, down, left, and the break keeps
                // only the first walkable one, so each locked door adds at most one cell. A door
                // with no walkable neighbour adds none.
                Point[] offsets = { new(cellX, cellY-1), new(cellX+1, cellY), new(cellX, cellY+1), new(cellX-1, cellY) };
                foreach (var offset in offsets)
                {
                    if (traversableCells.Contains(offset))
                    {
                        cells.Add(offset);
                        break;
                    }
                }
            }
            return cells;
        }

        /// <summary>
        /// Linear scan of all box states; a box on the cell that is empty counts as absent.
        /// </summary>
        bool IBotEnvironment.HasItemBox(int floor, int cellX, int cellY)
        {
            foreach (var (boxFloor, cx, cy, items) in Game.ItemBoxes.GetAllBoxStates())
            {
                if (boxFloor == floor && cx == cellX && cy == cellY && items.Count > 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Keys in previousKeys are removed exactly as passed, with no mapping applied, while the
        /// new keys are mapped to the player's layout before they are added.
        /// </summary>
        void IBotEnvironment.SetBotKeys(Game game, int playerNumber, List<Keys> previousKeys, Keys[] newKeys)
        {
            foreach (var key in previousKeys)
                game.Pressedkeys.Remove(key);

            foreach (var key in newKeys)
            {
                var mappedKey = MapKeyForBotPlayer(key, playerNumber);
                // The Contains check keeps one entry per key when a key is already held, for
                // example by a person on the same keyboard.
                if (!game.Pressedkeys.Contains(mappedKey))
                    game.Pressedkeys.Add(mappedKey);
            }
        }
        /// <summary>
        /// Stays null when a single bot is driven by UpdateSingleBotInput outside local mode.
        /// </summary>
        private Common.Bot.BotAIEngine _botAIEngine;
        private int _botTickCount;
        /// <summary>
        /// Idle exit is not considered until 12 seconds after the demo starts, so bots have time to
        /// plan their first moves.
        /// </summary>
        private const int BotIdleExitArmingDelayMs = 12000;
        /// <summary>
        /// Set once any bot is seen moving; idle exit needs it, so bots that never move do not end
        /// the demo early.
        /// </summary>
        private bool _botMovementObserved;
        private readonly PictureBoxWithInterpolationMode pictureBox;
        private Game localGame;
        private Common.Input.GamepadPoller gamepadPoller;
        private bool isLocalMode;
        private readonly bool botEnabled;
        private readonly int botSeed;
        private readonly bool autoDemoMode;
        /// <summary>
        /// Runs once per game tick. It first checks the fixed demo duration, then drives either the
        /// single bot or the multi-player engine, then watches the engine's bots for idleness in
        /// demo mode.
        /// </summary>
        private void UpdateBotInput()
        {
            long now = Environment.TickCount64;
            // AutomatedDemoDurationMs is 5 × 60 × 1000 = 300000 ms. demoCloseRequested makes the
            // exit fire only once.
            if (autoDemoMode && !demoCloseRequested && now - demoStartMs >= AutomatedDemoDurationMs)
            {
                demoCloseRequested = true;
                if (_botAIEngine != null)
                {
                    // Releases every key the bots hold, so the games do not keep moving while the
                    // title screen is queued.
                    foreach (var kvp in _botAIEngine.BotPlayers)
                    {
                        foreach (var key in kvp.Value.ControlledKeys)
                            kvp.Value.Game.Pressedkeys.Remove(key);
                        kvp.Value.ControlledKeys.Clear();
                    }
                }
                // BeginInvoke needs a window handle, hence the guard; the return to the title
                // screen runs later on the UI thread, not inside this tick.
                if (!IsDisposed && IsHandleCreated)
                    BeginInvoke(new Action(ReturnToTitleScreen));
                return;
            }

            // Outside local mode without an engine, the single-bot path handles the tick. In local
            // mode without an engine, the ?. below skips the update.
            if (_botAIEngine == null && !isLocalMode)
            {
                UpdateSingleBotInput(now);
                return;
            }

            _botAIEngine?.Update();
            _botTickCount++;

            // The first 10 ticks are ignored so that no movement right after start-up is not read
            // as idleness.
            if (autoDemoMode && !demoCloseRequested && _botAIEngine != null && _botTickCount > 10)
            {
                bool anyMovement = false;
                foreach (var kvp in _botAIEngine.BotPlayers)
                {
                    if (kvp.Value.Game.IsMoving || kvp.Value.Game.IsRotating)
                    {
                        anyMovement = true;
                        break;
                    }
                }

                // Example: demo started at 0, last movement at 15000, now 18000. Then 18000 ≥
                // 12000 and 18000 − 15000 ≥ 3000 (BotIdleDemoExitMs), so the demo exits.
                if (anyMovement)
                {
                    _botMovementObserved = true;
                    _lastBotMovementMs = now;
                }
                else if (_botMovementObserved
                    && now - demoStartMs >= BotIdleExitArmingDelayMs
                    && now - _lastBotMovementMs >= BotIdleDemoExitMs)
                {
                    demoCloseRequested = true;
                    foreach (var kvp in _botAIEngine.BotPlayers)
                    {
                        foreach (var key in kvp.Value.ControlledKeys)
                            kvp.Value.Game.Pressedkeys.Remove(key);
                        kvp.Value.ControlledKeys.Clear();
                    }
                    if (!IsDisposed && IsHandleCreated)
                        BeginInvoke(new Action(ReturnToTitleScreen));
                    return;
                }
            }
        }

        /// <summary>
        /// Keeps the current action while the player is moving or rotating, pauses briefly after a
        /// step in demo mode, and otherwise picks a new waypoint and moves toward it.
        /// </summary>
        private void UpdateSingleBotInput(long now)
        {
            if (localGame.IsMoving || localGame.IsRotating)
            {
                botWasInMotion = true;
                SetBotAction();
                return;
            }

            if (botWasInMotion)
            {
                // The pause is armed only on the first still tick after motion. Example: motion
                // ends at now = 1000, so the next action waits until 1080.
                botWasInMotion = false;
                if (autoDemoMode)
                {
                    botNextActionMs = now + AutoDemoStepPauseMs;
                    SetBotAction();
                    return;
                }
            }

            if (autoDemoMode && now < botNextActionMs)
            {
                SetBotAction();
                return;
            }

            // A new waypoint is chosen when the timer runs out or the current one is reached.
            // Next(900) returns 0 to 899, so the timer lasts 900 to 1799 ms.
            if (now >= botTargetRefreshMs || GetCell(localGame.PlayerPos) == botCurrentTargetCell)
            {
                botCurrentTargetCell = SelectBotTargetCell();
                botTargetRefreshMs = now + 900 + botRandom.Next(900);
            }

            MoveBotTowards(botCurrentTargetCell);
        }

        /// <summary>
        /// Builds the engine with this form as its environment and botSeed. It resets the tick and
        /// movement tracking so idle-exit timing starts fresh.
        /// </summary>
        private void InitializeMultiPlayerBots()
        {
            _botAIEngine = new Common.Bot.BotAIEngine(this, botSeed);
            _botAIEngine.Initialize();
            _botTickCount = 0;
            _botMovementObserved = false;
            _lastBotMovementMs = Environment.TickCount64;
        }

        /// <summary>
        /// Moves the W/A/S/D/Space layout onto each player's keys: player 2 uses the arrows and
        /// NumPad0, player 3 I/J/K/L and M, player 4 T/F/G/H and Return. Player 1, unknown player
        /// numbers and any other key pass through unchanged.
        /// </summary>
        private static Keys MapKeyForBotPlayer(Keys key, int playerNumber)
        {
            return playerNumber switch
            {
                1 => key,
                2 => key switch
                {
                    Keys.W => Keys.Up,
                    Keys.S => Keys.Down,
                    Keys.A => Keys.Left,
                    Keys.D => Keys.Right,
                    Keys.Space => Keys.NumPad0,
                    _ => key
                },
                3 => key switch
                {
                    Keys.W => Keys.I,
                    Keys.S => Keys.K,
                    Keys.A => Keys.J,
                    Keys.D => Keys.L,
                    Keys.Space => Keys.M,
                    _ => key
                },
                4 => key switch
                {
                    Keys.W => Keys.T,
                    Keys.S => Keys.G,
                    Keys.A => Keys.F,
                    Keys.D => Keys.H,
                    Keys.Space => Keys.Return,
                    _ => key
                },
                _ => key
            };
        }

        private System.Drawing.Rectangle CreateBotNavigationBounds()
        {
            return CreateBotNavigationBoundsForGame(localGame);
        }

        /// <summary>
        /// Bounding box, in cells, of everything placed on the map: tiles, doors, blocks, floor
        /// textures, water zones and entity positions.
        /// </summary>
        private System.Drawing.Rectangle CreateBotNavigationBoundsForGame(Game game)
        {
            var positions = Enumerable.Concat(
                Enumerable.Concat(
                    Enumerable.Concat(
                        Enumerable.Concat(
                            Enumerable.Concat(
                                game.TileMap.Keys,
                                game.Doors.Keys),
                            game.Blocks.Keys),
                        game.FloorTextureMap.Keys),
                    game.WaterZoneMap.Keys),
                game.GameEntities.Select(entity => entity.Position)).ToList();

            if (positions.Count == 0)
            {
                // An empty map gives a 1×1 box at the origin, so the grid loops still run.
                return new System.Drawing.Rectangle(0, 0, 1, 1);
            }

            var minX = positions.Min(position => (int)(position.X / game.BlockSize));
            var minY = positions.Min(position => (int)(position.Y / game.BlockSize));
            var maxX = positions.Max(position => (int)(position.X / game.BlockSize));
            var maxY = positions.Max(position => (int)(position.Y / game.BlockSize));

            // Width and height include both ends. Example: cells from X 3 to 10 give width 10 − 3
            // + 1 = 8.
            return new System.Drawing.Rectangle(minX, minY, maxX - minX + 1, maxY - minY + 1);
        }

        private HashSet<Point> CreateTraversableBotCells()
        {
            return CreateTraversableBotCellsForGame(localGame);
        }

        /// <summary>
        /// Scans botNavigationBounds for walkable cells, leaving out cells around teleporters and
        /// stairs. It then adds item-box, door and elevator cells unconditionally.
        /// </summary>
        private HashSet<Point> CreateTraversableBotCellsForGame(Game game)
        {
            var traversableCells = new HashSet<Point>();
            var excludedCells = new HashSet<Point>();

            foreach (var entity in game.GameEntities)
            {
                // A teleporter blocks its own cell and its four orthogonal neighbours, a plus
                // shape of five cells.
                if (entity.EntityType == "Teleportal")
                {
                    var teleporterCellX = (int)(entity.Position.X / game.BlockSize);
                    var teleporterCellY = (int)(entity.Position.Y / game.BlockSize);
                    excludedCells.Add(new Point(teleporterCellX, teleporterCellY));
                    excludedCells.Add(new Point(teleporterCellX - 1, teleporterCellY));
                    excludedCells.Add(new Point(teleporterCellX + 1, teleporterCellY));
                    excludedCells.Add(new Point(teleporterCellX, teleporterCellY - 1));
                    excludedCells.Add(new Point(teleporterCellX, teleporterCellY + 1));
                }

                // Stairs block only their own cell.
                if (entity.EntityType == "StairUp" || entity.EntityType == "StairDown")
                {
                    var stairCellX = (int)(entity.Position.X / game.BlockSize);
                    var stairCellY = (int)(entity.Position.Y / game.BlockSize);
                    excludedCells.Add(new Point(stairCellX, stairCellY));
                }
            }

            // Rectangle.Bottom and Right are exclusive, so the loops cover exactly Width × Height
            // cells.
            for (int y = botNavigationBounds.Top; y < botNavigationBounds.Bottom; y++)
            {
                for (int x = botNavigationBounds.Left; x < botNavigationBounds.Right; x++)
                {
                    var cell = new Point(x, y);

                    if (excludedCells.Contains(cell))
                    {
                        continue;
                    }

                    if (IsWalkableBotCellForGame(game, cell))
                    {
                        traversableCells.Add(cell);
                    }
                }
            }

            // Item boxes that still hold items are walkable unless a wall or block occupies the cell.
            foreach (var (boxFloor, cx, cy, items) in Game.ItemBoxes.GetAllBoxStates())
            {
                // This pass runs after the exclusion check, so an item-box cell is added even if
                // excluded or outside the scanned bounds.
                if (boxFloor == game.CurrentFloor && items.Count > 0)
                {
                    Point boxCell = new Point(cx, cy);
                    var boxPos = new Vector2(cx * game.BlockSize, cy * game.BlockSize);
                    if (!game.TileMap.ContainsKey(boxPos) && !game.Blocks.ContainsKey(boxPos))
                        traversableCells.Add(boxCell);
                }
            }

            // Door cells are always treated as traversable.
            foreach (var doorKvp in game.Doors)
            {
                int doorCellX = (int)(doorKvp.Key.X / game.BlockSize);
                int doorCellY = (int)(doorKvp.Key.Y / game.BlockSize);
                traversableCells.Add(new Point(doorCellX, doorCellY));
            }

            // Elevator cells, like door cells, are added after the scan whatever the exclusions or
            // bounds.
            foreach (var elevator in game.Elevators)
            {
                int cellX = (int)(elevator.Position.X / game.BlockSize);
                int cellY = (int)(elevator.Position.Y / game.BlockSize);
                traversableCells.Add(new Point(cellX, cellY));
            }

            return traversableCells;
        }

        /// <summary>
        /// Picks the demo's distant goal cell: a reachable cell in another room, at least 6 steps
        /// from the spawn, chosen in a way that depends only on botSeed.
        /// </summary>
        private Point CreateBotTargetCell()
        {
            // Uses the first spawn point if there is one, otherwise the player's current position.
            var localPlayerCell = GetCell(GameState.SpawnPoints.Count > 0 ? GameState.SpawnPoints[0] : localGame.PlayerPos);
            var distances = BuildDistanceMap(localPlayerCell);
            var startRoom = GetRoomCoordinate(localPlayerCell);
            // Groups reachable cells at least 6 steps away by room key. It drops the start room
            // and rooms with fewer than 4 such cells, then orders rooms by their farthest cell,
            // then by Y and X, so the order is stable.
            var candidateGroups = distances.Keys
                .Where(cell => distances[cell] >= 6)
                .GroupBy(GetRoomCoordinate)
                .Where(group => group.Key != startRoom && group.Count() >= 4)
                .Select(group => new
                {
                    Room = group.Key,
                    Cells = group.ToList(),
                    Distance = group.Max(cell => distances[cell])
                })
                .OrderBy(group => group.Distance)
                .ThenBy(group => group.Room.Y)
                .ThenBy(group => group.Room.X)
                .ToList();

            if (candidateGroups.Count == 0)
            {
                // With no suitable room, the farthest reachable cell is used. If the start itself
                // is not walkable the map is empty, and the start cell is returned.
                return distances.Count > 0
                    ? distances.OrderByDescending(entry => entry.Value).First().Key
                    : localPlayerCell;
            }

            // Same seed gives the same room. Example: seed 7 with 3 candidate rooms picks index 1.
            var selectedIndex = Math.Abs(botSeed) % candidateGroups.Count;
            var selectedGroup = candidateGroups[selectedIndex];
            // Room centre is computed as room × 5 + 2; for example, room (2,1) gives cell (12,7).
            var roomCenter = new Point((selectedGroup.Room.X * 5) + 2, (selectedGroup.Room.Y * 5) + 2);

            // Takes the room's cell closest to that centre, with ties broken by the shorter walk.
            return selectedGroup.Cells
                .OrderBy(cell => GetManhattanDistance(cell, roomCenter))
                .ThenBy(cell => distances[cell])
                .First();
        }

        /// <summary>
        /// Breadth-first search over the four orthogonal neighbours. Each cell gets its
        /// fewest-steps distance from startCell, and a cell is queued only once because it is
        /// checked before insertion.
        /// </summary>
        private Dictionary<Point, int> BuildDistanceMap(Point startCell)
        {
            var pending = new Queue<Point>();
            var distances = new Dictionary<Point, int>();
            Point[] offsets =
            {
                new Point(0, -1),
                new Point(1, 0),
                new Point(0, 1),
                new Point(-1, 0)
            };

            // A start cell that is neither walkable nor a door gives an empty map.
            if (!IsTraversableOrDoorCell(startCell))
            {
                return distances;
            }

            pending.Enqueue(startCell);
            distances[startCell] = 0;

            while (pending.Count > 0)
            {
                var current = pending.Dequeue();
                var nextDistance = distances[current] + 1;

                foreach (var offset in offsets)
                {
                    var neighbor = new Point(current.X + offset.X, current.Y + offset.Y);
                    if (!IsTraversableOrDoorCell(neighbor) || distances.ContainsKey(neighbor))
                    {
                        continue;
                    }

                    distances[neighbor] = nextDistance;
                    pending.Enqueue(neighbor);
                }
            }

            return distances;
        }

        /// <summary>
        /// Picks a short-range waypoint near the start of the path to botFinalTargetCell, so the
        /// bot moves in small, slightly varied steps.
        /// </summary>
        private Point SelectBotTargetCell()
        {
            var currentCell = GetCell(localGame.PlayerPos);
            var fullPath = FindBotPath(currentCell, botFinalTargetCell);

            // A path shorter than 2 means the bot is already there or no path exists, so it aims
            // straight at the final target.
            if (fullPath.Count < 2)
            {
                return botFinalTargetCell;
            }

            // Example: a 10-cell path gives maxLookahead 4 and a random index from 1 to 4. With
            // index 3, path cells 2 to 4 and their walkable neighbours become candidates.
            var maxLookahead = Math.Min(4, fullPath.Count - 1);
            var lookaheadIndex = 1 + botRandom.Next(maxLookahead);
            var candidateTargets = new List<Point>();
            var start = Math.Max(1, lookaheadIndex - 1);
            var end = Math.Min(fullPath.Count - 1, lookaheadIndex + 1);

            for (int index = start; index <= end; index++)
            {
                candidateTargets.Add(fullPath[index]);
                candidateTargets.AddRange(GetNearbyTraversableCells(fullPath[index], 1));
            }

            var groupCenter = GetGroupCenterCell();
            // Prefers candidates closest to the final target, then closest to the group centre so
            // bots stay together, with random tie-breaking. The current cell is never picked, and
            // if nothing is left the final target is used.
            return candidateTargets
                .Distinct()
                .Where(cell => cell != currentCell)
                .OrderBy(cell => GetManhattanDistance(cell, botFinalTargetCell))
                .ThenBy(cell => GetManhattanDistance(cell, groupCenter))
                .ThenBy(_ => botRandom.NextDouble())
                .DefaultIfEmpty(botFinalTargetCell)
                .First();
        }

        /// <summary>
        /// Averages the player positions in pixels before converting to a cell. Other players count
        /// only in local mode.
        /// </summary>
        private Point GetGroupCenterCell()
        {
            var positions = new List<Vector2> { localGame.PlayerPos };
            if (isLocalMode)
            {
                foreach (var kvp in localModeGames)
                {
                    if (kvp.Key != localGame.PlayerNumber)
                        positions.Add(kvp.Value.PlayerPos);
                }
            }
            var averageX = positions.Average(position => position.X);
            var averageY = positions.Average(position => position.Y);
            return GetCell(new Vector2(averageX, averageY));
        }

        /// <summary>
        /// Checks the (2·radius + 1)² square around the anchor, diagonals and the anchor included,
        /// against traversableBotCells. That set must be built first.
        /// </summary>
        private List<Point> GetNearbyTraversableCells(Point anchor, int radius)
        {
            var nearbyCells = new List<Point>();

            for (int y = anchor.Y - radius; y <= anchor.Y + radius; y++)
            {
                for (int x = anchor.X - radius; x <= anchor.X + radius; x++)
                {
                    var cell = new Point(x, y);
                    if (traversableBotCells.Contains(cell))
                    {
                        nearbyCells.Add(cell);
                    }
                }
            }

            return nearbyCells;
        }
        /// <summary>
        /// Read by CreateTraversableBotCellsForGame and swapped temporarily by
        /// IBotEnvironment.CreateTraversableCells.
        /// </summary>
        private System.Drawing.Rectangle botNavigationBounds;
        /// <summary>
        /// Walkable cells used by GetNearbyTraversableCells when choosing waypoints.
        /// </summary>
        private HashSet<System.Drawing.Point> traversableBotCells;
        /// <summary>
        /// Source of the random waypoint lookahead, timer jitter and tie-breaks in single-bot mode.
        /// </summary>
        private Random botRandom;
        /// <summary>
        /// Goal that SelectBotTargetCell steers toward; each waypoint is one step along the path to
        /// it.
        /// </summary>
        private Point botFinalTargetCell;
        /// <summary>
        /// Five minutes; after this UpdateBotInput ends the demo.
        /// </summary>
        private const int AutomatedDemoDurationMs = 5 * 60 * 1000;
        private const double AutoDemoMoveDurationMs = 450;
        private const double AutoDemoRotationDurationMs = 200;
        /// <summary>
        /// Pause after each completed step in auto demo mode, applied once per stop in
        /// UpdateSingleBotInput.
        /// </summary>
        private const int AutoDemoStepPauseMs = 80;
        private bool floorToggleKeyHeld;
        private bool multiviewToggleKeyHeld;
        private bool multiviewEnabled;
        private bool hudToggleKeyHeld;
        private bool debugOverlayEnabled;
        private bool debugOverlayKeyHeld;
        private bool touchOverlayDebug;
        private bool _hiResToggleKeyHeld;
        private bool _renderResolutionToggleKeyHeld;
        private bool _windowSizeToggleKeyHeld;
        private bool _graphicsPresetToggleKeyHeld;
        private bool _fogToggleKeyHeld;
        private int _renderResolutionMode;
        private int _windowSizeMode;
        private Bitmap displayBitmap;
        private readonly int[] assignedPlayers;
        private readonly int screenIndex;
        private readonly Dictionary<int, Game> sharedGames;
        private readonly NetworkSession _networkSession;
        private readonly NetworkClient _accountClient;
        private readonly string _networkSessionId;
        private long _lastNetworkSendMs;
        private const int NetworkSendIntervalMs = 50; // 20 Hz
        private long _lastEnemySyncMs;
        private const int EnemySyncIntervalMs = 100; // 10 Hz
        private readonly List<InputAssignment> _inputAssignments;
        private long botTargetRefreshMs;
        private long demoStartMs;
        private long botNextActionMs;
        private bool demoCloseRequested;
        private long _lastBotMovementMs;
        /// <summary>
        /// Idle time with no bot movement that ends a demo, checked only after
        /// BotIdleExitArmingDelayMs and once movement has been seen.
        /// </summary>
        private const int BotIdleDemoExitMs = 3000;
        private long _gameOverStartMs;
        private bool _gameOverExitTriggered;
        private bool botWasInMotion;
        private Point botCurrentTargetCell;
        private bool _isPaused;
        private bool _isRemotePaused;
        private int _pauseSelectedIndex;
        private int _pauseRenderWidth;
        private int _pauseRenderHeight;
        private const string GoBackToWorldMapItem = "Go back to world map";
        private string[] _pauseMenuItems;
        private bool _isLoadScreenActive;
        private int _loadSelectedIndex;
        private List<(string FilePath, SaveGameData Save)> _loadSaves;
        private bool _isViewportSetupActive;
        private Bitmap _vpControllerImage;
        private Bitmap _vpKeyboardImage;
        private Bitmap _vpBoxImage;
        /// <summary>
        /// volatile makes every read of the mode see the latest write from any thread.
        /// </summary>
        private volatile ScreenMode _screenMode;
        private WorldMapScreen _worldMapScreen;
        private Bitmap _congratulationsImage;
        /// <summary>
        /// volatile so a flag set on one thread is seen at once by reads on another.
        /// </summary>
        private volatile bool _exitPortalResetNeeded;
        private bool fullscreen;
        public System.Drawing.Rectangle originalBounds;
        private System.ComponentModel.IContainer components = null;
    }
}
