/*
 * Keeps every enemy instance on a block grid and advances them each frame. Definitions are read
 * once from a JSON file into a static table. Spawn methods turn block coordinates into pixel
 * positions, and UpdateAll runs once per floor per tick, passing each living enemy either to the
 * turret routine or to the roaming state machine. A roaming enemy moves one block at a time: it
 * first rotates toward the move, then slides over time, and only makes a new decision once both
 * finish. Collision queries read the entities, sky manager and floor cached by the latest
 * UpdateAll call, while damage goes out through the game instances table and two static events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using SkiaSharp;
using Common.Rendering;
using Common.SaveSystem;

namespace Common.Enemies
{
    /// <summary>
    /// Manages enemy AI, spawning, and lifecycle.
    /// Handles block-based movement, simple chasing, and combat.
    /// </summary>
    public class EnemyManager
    {
        /// <summary>
        /// Static table keyed by definition id, shared by every manager and filled once by
        /// EnsureDefinitionsLoaded; a later entry with the same id replaces the earlier one.
        /// </summary>
        private static readonly Dictionary<string, EnemyDefinition> _definitions = new();
        private static bool _definitionsLoaded = false;

        /// <summary>
        /// Every spawned enemy, alive or dead, on all floors; dead ones are not removed, so an
        /// enemy's index in this list is what the network damage event carries.
        /// </summary>
        private readonly List<EnemyInstance> _enemies = new();
        private readonly Random _rng = new();
        /// <summary>
        /// Pixel size of one grid cell; spawn coordinates are multiplied by it and every cell snap
        /// divides by it.
        /// </summary>
        private readonly double _blockSize;
        /// <summary>
        /// This field and the two below are overwritten by each UpdateAll call and read by
        /// IsCellBlocked and the turret scan, so those checks reflect the floor of the most recent
        /// update.
        /// </summary>
        private RoomSkyManager? _roomSkyManager;
        private int _currentFloor = 0;
        private List<Entity> _currentFloorEntities = new();
        /// <summary>
        /// Once MarkEnemiesSpawned sets this, the two level spawn methods do nothing; player-placed
        /// turrets are not affected.
        /// </summary>
        private bool _enemiesSpawned = false;

        // Single shared instance
        private static EnemyManager? _sharedInstance;
        private static readonly object _sharedLock = new();

        /// <summary>
        /// Builds the process-wide manager on first use under the lock; the blockSize of that first
        /// call is kept, and later arguments are ignored until ResetSharedInstance clears it.
        /// </summary>
        public static EnemyManager GetSharedInstance(double blockSize)
        {
            lock (_sharedLock)
            {
                _sharedInstance ??= new EnemyManager(blockSize);
                return _sharedInstance;
            }
        }

        /// <summary>
        /// The next GetSharedInstance call builds a fresh manager with an empty enemy list.
        /// </summary>
        public static void ResetSharedInstance()
        {
            lock (_sharedLock)
                _sharedInstance = null;
        }

        // Dedupe: prevent multiple games on the same floor from all running UpdateAll
        // in the same tick.
        private long _lastUpdateTick = -1;
        /// <summary>
        /// Floors already updated during the current TickCount64 millisecond; the set is cleared
        /// whenever the tick value changes.
        /// </summary>
        private readonly HashSet<int> _updatedFloorsThisTick = new();

        public bool HasSpawnedEnemies => _enemiesSpawned;
        public IReadOnlyList<EnemyInstance> Enemies => _enemies;

        // Network events
        /// <summary>Fired when any player's health changes. Args: (playerNumber, newHealth)</summary>
        public static event Action<int, int>? OnPlayerHealthChanged;
        /// <summary>Fired when an enemy takes damage on a network client. Args: (enemyIndex, damage)</summary>
        public static event Action<int, int>? OnEnemyDamaged;

        /// <summary>
        /// The definitions must be loaded before any spawn method looks up a type, so loading
        /// happens here at construction.
        /// </summary>
        public EnemyManager(double blockSize)
        {
            _blockSize = blockSize;
            EnsureDefinitionsLoaded();
        }

        public static void EnsureDefinitionsLoaded()
        {
            if (_definitionsLoaded) return;
            // The flag is set before reading, so a missing or malformed file is reported once and
            // never retried; the table then stays empty and every spawn reports an unknown type.
            _definitionsLoaded = true;

            // A path relative to the working directory is tried first, then the same path under
            // the application's base directory.
            string jsonPath = Path.Combine("Data", "Enemies.json");
            if (!File.Exists(jsonPath))
                jsonPath = Path.Combine(AppContext.BaseDirectory, "Data", "Enemies.json");
            if (!File.Exists(jsonPath))
            {
                Console.WriteLine("[ENEMY] Enemies.json not found");
                return;
            }
            try
            {
                string json = File.ReadAllText(jsonPath);
                var defs = JsonSerializer.Deserialize<EnemyDefinitionList>(json);
                if (defs?.Enemies != null)
                {
                    foreach (var def in defs.Enemies)
                    {
                        _definitions[def.Id] = def;
                        Console.WriteLine($"[ENEMY] Loaded definition: {def.Id} (HP={def.Health}, ATK={def.AttackDamage}, Range={def.AttackRange}, Speed={def.Speed}, INT={def.Intelligence})");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ENEMY] Failed to load Enemies.json: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns null for an id not in the table, which every spawn and restore path treats as a
        /// reason to skip that enemy.
        /// </summary>
        public static EnemyDefinition? GetDefinition(string id)
        {
            _definitions.TryGetValue(id, out var def);
            return def;
        }

        /// <summary>
        /// Only ids that loaded successfully appear; the sequence is empty if the file was missing
        /// or failed to parse.
        /// </summary>
        public static IEnumerable<string> GetAllEnemyIds() => _definitions.Keys;

        /// <summary>Spawn an enemy of the given type at a position on a floor.</summary>
        public void SpawnEnemy(string definitionId, double x, double y, int floor, int facingAngle = -1)
        {
            if (_enemiesSpawned) return;

            var def = GetDefinition(definitionId);
            if (def == null)
            {
                Console.WriteLine("[ENEMY] Unknown enemy type: " + definitionId);
                return;
            }

            // Grid to pixel conversion: with a block size of 64, block (3,5) becomes pixel
            // (192,320), the top-left corner of that cell.
            var pixelPos = new Vector2(x * _blockSize, y * _blockSize);
            var enemy = new EnemyInstance(def, pixelPos, floor);
            // A negative facing angle, the default, keeps whatever angle the new instance starts
            // with.
            if (facingAngle >= 0) enemy.Angle = new Angle(facingAngle);
            // The base texture name; UpdateEnemyTexture later swaps in a directional or attack
            // variant when one exists.
            enemy.CurrentTexture = "Enemy_" + definitionId;
            _enemies.Add(enemy);
            Console.WriteLine($"[ENEMY] {definitionId} spawned at ({x},{y}) floor {floor}");
        }

        /// <summary>Spawn an ambush enemy — starts dormant until triggered.</summary>
        public void SpawnAmbushEnemy(string definitionId, double x, double y, int floor, string groupId, int facingAngle = -1)
        {
            if (_enemiesSpawned) return;

            var def = GetDefinition(definitionId);
            if (def == null)
            {
                Console.WriteLine("[AMBUSH] Unknown enemy type: " + definitionId);
                return;
            }

            var pixelPos = new Vector2(x * _blockSize, y * _blockSize);
            var enemy = new EnemyInstance(def, pixelPos, floor);
            if (facingAngle >= 0) enemy.Angle = new Angle(facingAngle);
            enemy.CurrentTexture = "Enemy_" + definitionId;
            // Built the same way as in SpawnEnemy, then tagged with its group and marked dormant
            // so ActivateAmbushGroup can wake it; no spawn message is logged.
            enemy.AmbushGroupId = groupId;
            enemy.IsDormant = true;
            _enemies.Add(enemy);
        }

        /// <summary>Activate all dormant enemies in the given ambush group.</summary>
        public int ActivateAmbushGroup(string groupId)
        {
            // Group matching is case-insensitive, and a null or empty id wakes nothing. Only
            // enemies that are still dormant are counted, so a second call for the same group
            // returns 0.
            if (string.IsNullOrEmpty(groupId)) return 0;

            int activated = 0;
            foreach (var enemy in _enemies)
            {
                if (enemy.IsDormant && string.Equals(enemy.AmbushGroupId, groupId, StringComparison.OrdinalIgnoreCase))
                {
                    enemy.IsDormant = false;
                    enemy.AIState = EnemyAIState.Idle;
                    // Both timers restart at activation, so the reaction delay before chasing and
                    // the wander interval are measured from the wake-up rather than from spawn.
                    enemy.LastStateChangeMs = Environment.TickCount64;
                    enemy.LastMoveTimeMs = Environment.TickCount64;
                    activated++;
                }
            }

            return activated;
        }

        /// <summary>Mark enemies as spawned so we don't spawn them again.</summary>
        public void MarkEnemiesSpawned()
        {
            _enemiesSpawned = true;
        }

        /// <summary>
        /// Spawn a player-placed sentry at a pixel position with a given facing angle.
        /// Sentry activates after 10 seconds.
        /// </summary>
        public void SpawnSentryDynamic(Vector2 position, int floor, double angleDeg, int placedByPlayerNumber = -1)
        {
            // This method does not check the spawned flag, so turrets can be placed at any time,
            // and the position is already in pixels rather than blocks.
            var def = GetDefinition("Sentry");
            if (def == null)
            {
                Console.WriteLine("[SENTRY] No Sentry definition found in Enemies.json");
                return;
            }

            var enemy = new EnemyInstance(def, position, floor);
            enemy.Angle = new Angle(angleDeg);
            enemy.CurrentTexture = "Enemy_Sentry";
            enemy.IsPlayerPlaced = true;
            enemy.PlacedByPlayerNumber = placedByPlayerNumber;
            // The placement time is stored on the instance; UpdateSentryAI reads IsSentryActive to
            // decide whether the turret may fire yet.
            enemy.PlacedTimeMs = Environment.TickCount64;
            _enemies.Add(enemy);
            Console.WriteLine($"[SENTRY] Player-placed sentry spawned at ({position.X:F0},{position.Y:F0}) floor {floor}, angle {angleDeg:F0}. Activates in 10s.");
        }

        /// <summary>
        /// Update all alive enemies on the given floor — called every frame.
        /// </summary>
        public void UpdateAll(
            Dictionary<Vector2, Tile> tileMap,
            Dictionary<Vector2, Entity> doors,
            Dictionary<Vector2, Entity> blocks,
            List<Entity> gameEntities,
            int currentFloor,
            RoomSkyManager? roomSkyManager = null)
        {
            // No enemy AI in ViewMode
            if (GameState.ViewMode) return;

            // Dedupe across games instantiated on the same floor.
            // Reset the per-tick set when the timestamp changes.
            long now = Environment.TickCount64;
            // TickCount64 has millisecond resolution, so calls within the same millisecond share
            // one tick, and a new value starts a fresh dedupe set.
            if (now != _lastUpdateTick)
            {
                _lastUpdateTick = now;
                _updatedFloorsThisTick.Clear();
            }
            // HashSet.Add returns false for a floor already present, so only the first caller for
            // a floor in a given tick runs the AI; callers for other floors still run theirs.
            if (!_updatedFloorsThisTick.Add(currentFloor))
                return; // Another game on this floor already updated this tick

            // Cached for IsCellBlocked and the turret scan, which take no entity or floor
            // arguments of their own.
            _currentFloorEntities = gameEntities;
            _roomSkyManager = roomSkyManager;
            _currentFloor = currentFloor;

            foreach (var enemy in _enemies)
            {
                // Enemies on other floors are not advanced at all, so their state and timers stay
                // as they were at their last update.
                if (!enemy.IsAlive || enemy.CurrentFloor != currentFloor) continue;

                UpdateEnemyAI(enemy, tileMap, doors, blocks, now);
            }
        }

        private void UpdateEnemyAI(
            EnemyInstance enemy,
            Dictionary<Vector2, Tile> tileMap,
            Dictionary<Vector2, Entity> doors,
            Dictionary<Vector2, Entity> blocks,
            long now)
        {
            // ===== SENTRY: stationary turret AI =====
            if (enemy.Definition.Stationary)
            {
                // Stationary definitions skip rotation, movement and the chase state machine
                // entirely.
                UpdateSentryAI(enemy, tileMap, doors, blocks, now);
                return;
            }

            // ===== ROTATION TICK =====
            if (enemy.Rotating)
            {
                // t is the fraction of the turn completed; at 1 or beyond, the angle snaps to the
                // exact target so no interpolation error is left behind.
                double elapsed = now - enemy.RotationStartTimeMs;
                double duration = enemy.GetRotationDurationMs();
                double t = elapsed / duration;

                if (t >= 1.0)
                {
                    // Rotation complete
                    enemy.Angle = new Angle(enemy.RotationTargetDeg);
                    enemy.Rotating = false;

                    // Check if we had a pending move after rotation
                    if (enemy.PendingMoveTarget != null)
                    {
                        // A move that StartEnemyMove queued begins in the same tick the rotation
                        // finishes, but the position first changes on the next tick's movement
                        // block.
                        var target = enemy.PendingMoveTarget;
                        enemy.PendingMoveTarget = null;
                        enemy.Moving = true;
                        enemy.MoveStart = enemy.Position;
                        enemy.MoveTarget = target;
                        enemy.MoveStartTimeMs = now;
                        enemy.LastMoveTimeMs = now;
                        enemy.IsMoving = true;
                    }
                }
                else
                {
                    // Interpolate rotation
                    double currentDeg = enemy.RotationStartDeg + (enemy.RotationTargetDeg - enemy.RotationStartDeg) * t;
                    // Linear interpolation: turning from 90 to 180 degrees with t = 0.25 gives
                    // 112.5 degrees.
                    enemy.Angle = new Angle(currentDeg);
                }

                // Update facing quadrant + texture even during rotation
                UpdateEnemyFacingQuadrant(enemy);
                UpdateEnemyTexture(enemy);
                // Returning here means an enemy never re-targets or attacks mid-turn; the decision
                // logic resumes only after the rotation and any queued move complete.
                return; // Don't do other AI while rotating
            }

            // ===== MOVEMENT TICK =====
            if (enemy.Moving)
            {
                // Uses the same time-based scheme as rotation: moving from (0,0) to (64,0) with
                // half the duration elapsed places the enemy at (32,0).
                double elapsed = now - enemy.MoveStartTimeMs;
                double duration = enemy.GetMoveDurationMs();
                double t = elapsed / duration;

                if (t >= 1.0)
                {
                    // Snapping to the target leaves the enemy exactly on the destination corner
                    // instead of a fractional position.
                    enemy.Position = enemy.MoveTarget;
                    enemy.Moving = false;
                    enemy.IsMoving = false;
                }
                else
                {
                    enemy.Position = new Vector2(
                        enemy.MoveStart.X + (enemy.MoveTarget.X - enemy.MoveStart.X) * t,
                        enemy.MoveStart.Y + (enemy.MoveTarget.Y - enemy.MoveStart.Y) * t
                    );
                    enemy.IsMoving = true;
                }
                return; // Don't do other AI while moving
            }

            // ===== AI DECISION =====
            PlayerState? nearestPlayer = null;
            // The loop below keeps the closest player on the enemy's floor who is alive, not at
            // the exit, not invisible, within detection range and not hidden behind a wall.
            double nearestDist = double.MaxValue;
            double detectionRange = enemy.GetDetectionRange(_blockSize);

            foreach (var p in GameState.GetOtherPlayers(-1))
            {
                if (p.CurrentFloor != enemy.CurrentFloor) continue;

                // Skip dead or exited players
                if (Common.Rendering.Renderer3D.GameInstances.TryGetValue(p.PlayerNumber, out var otherGame))
                    if (otherGame.IsDead || otherGame.HasReachedExit) continue;

                // Skip invisible players
                if (otherGame != null && otherGame.Buffs.IsActive("Invisible")) continue;

                // When a player has no entry in GameInstances, otherGame is left null by the
                // failed lookup, so the invisibility check is skipped and that player can still be
                // targeted.
                double dist = enemy.Position.Dist(p.Position);
                // The distance test runs first, so the stepped wall check is only done for a
                // player who would become the new nearest.
                if (dist < nearestDist && dist < detectionRange)
                {
                    // Check line of sight (walls block detection)
                    if (HasLineOfSight(enemy.Position, p.Position, tileMap, blocks))
                    {
                        nearestPlayer = p;
                        nearestDist = dist;
                    }
                }
            }

            // Measured in milliseconds against LastStateChangeMs and LastMoveTimeMs below; halved,
            // it also throttles how often a chasing enemy steps.
            double reactionDelay = enemy.GetReactionDelayMs();

            // Idle waits for a sighting, Chasing closes in, Attacking hits on cooldown while
            // adjacent and facing, and Returning wanders briefly before settling back to Idle.
            switch (enemy.AIState)
            {
                case EnemyAIState.Idle:
                    enemy.IsAttacking = false;
                    if (nearestPlayer != null)
                    {
                        // Player spotted - react after delay
                        if (now - enemy.LastStateChangeMs > reactionDelay)
                        {
                            // The switch to Chasing waits until the reaction delay has passed
                            // since the last state change, so the enemy stays Idle for that long
                            // even with a player in view.
                            enemy.AIState = EnemyAIState.Chasing;
                            enemy.TargetPlayerNumber = nearestPlayer.PlayerNumber;
                            enemy.LastStateChangeMs = now;
                        }
                    }
                    else if (enemy.Definition.Intelligence > 0.3)
                    {
                        // Occasional wandering for intelligent enemies
                        if (now - enemy.LastMoveTimeMs > 3000 + _rng.Next(2000))
                        {
                            // The threshold is drawn again on every tick, between 3000 and 4999
                            // ms, so the wait before a random step varies; enemies with
                            // Intelligence at or below 0.3 never wander.
                            TryRandomMove(enemy, tileMap, doors, blocks, now);
                        }
                    }
                    break;

                case EnemyAIState.Chasing:
                    enemy.IsAttacking = false;

                    if (nearestPlayer == null)
                    {
                        // Lost sight
                        if (enemy.Definition.Intelligence > 0.5)
                        {
                            // Enemies with Intelligence above 0.5 go to Returning, which can
                            // re-acquire a nearby player; the rest drop straight back to Idle.
                            enemy.AIState = EnemyAIState.Returning;
                        }
                        else
                        {
                            enemy.AIState = EnemyAIState.Idle;
                        }
                        enemy.LastStateChangeMs = now;
                    }
                    else
                    {
                        // Get cell positions for cardinal adjacency check
                        Vector2 enemyCell = GetCellForPosition(enemy.Position);
                        // Cells are compared rather than raw positions, so a player standing
                        // anywhere inside a cell counts as being in that cell.
                        Vector2 targetCell = GetCellForPosition(nearestPlayer.Position);

                        // Check if cardinally adjacent and in attack range
                        double cellDist = Math.Max(
                            Math.Abs(targetCell.X - enemyCell.X),
                            Math.Abs(targetCell.Y - enemyCell.Y)
                        ) / _blockSize;

                        // cellDist above is the larger of the two cell gaps in blocks: enemy cell
                        // (64,128) and player cell (128,192) with a block of 64 give 1. Attacking
                        // also needs exact cardinal adjacency, so that diagonal neighbour is
                        // chased, not attacked.
                        if (enemy.CanAttack(cellDist) && TryGetCardinalAdjacentQuadrant(enemy, nearestPlayer.Position, out int requiredQuadrant))
                        {
                            enemy.TargetPlayerNumber = nearestPlayer.PlayerNumber;

                            // Check if already facing the right way
                            if (enemy.CurrentFacingQuadrant == requiredQuadrant)
                            {
                                enemy.AIState = EnemyAIState.Attacking;
                                enemy.LastStateChangeMs = now;
                            }
                            else
                            {
                                // Need to rotate to face player before attacking
                                enemy.PendingMoveTarget = null; // No move after rotation (it's an attack rotation)
                                // The quadrant times 90 gives the facing angle (0, 90, 180 or
                                // 270); after the turn, the next Chasing tick finds the enemy
                                // facing its target and switches it to Attacking.
                                StartEnemyRotation(enemy, requiredQuadrant * 90.0, now);
                                // Setting the move timer also holds off the chase branch for half
                                // the reaction delay once the turn is over.
                                enemy.LastMoveTimeMs = now;
                            }
                        }
                        else if (now - enemy.LastMoveTimeMs > reactionDelay * 0.5)
                        {
                            // Move toward player - try to be cardinally adjacent
                            TryChasePlayer(enemy, nearestPlayer, tileMap, doors, blocks, now);
                        }
                    }
                    break;

                case EnemyAIState.Attacking:
                    // Losing sight, leaving adjacency or no longer facing the player drops the
                    // enemy back to Chasing, which checks range again and rotates or moves as
                    // needed.
                    if (nearestPlayer == null || !IsCardinallyAdjacentAndFacing(enemy, nearestPlayer.Position))
                    {
                        enemy.AIState = EnemyAIState.Chasing;
                        enemy.IsAttacking = false;
                        enemy.LastStateChangeMs = now;
                        break;
                    }

                    // Clear attack pose if still held from previous tick
                    if (enemy.IsAttacking && now - enemy.AttackPoseStartMs > EnemyInstance.AttackPoseDurationMs)
                        enemy.IsAttacking = false;

                    // Deal damage on cooldown only
                    if (now - enemy.LastAttackTimeMs > enemy.Definition.AttackCooldownMs)
                    {
                        // The cooldown test is a strict greater-than: with a 1000 ms cooldown, the
                        // next hit lands on the first tick more than 1000 ms after the last. The
                        // check above clears the pose flag set here once AttackPoseDurationMs has
                        // passed.
                        enemy.LastAttackTimeMs = now;
                        enemy.IsAttacking = true;
                        enemy.AttackPoseStartMs = now;
                        // Deal damage once per attack cycle
                        DealDamageToPlayer(nearestPlayer.PlayerNumber, enemy.Definition.AttackDamage);
                    }
                    break;

                case EnemyAIState.Returning:
                    enemy.IsAttacking = false;
                    // Return to idle after moving a bit
                    if (nearestPlayer != null && nearestDist < detectionRange * 0.7)
                    {
                        // Re-acquiring from Returning needs the player inside 70% of the detection
                        // range: with a range of 10 blocks, that means within 7.
                        enemy.AIState = EnemyAIState.Chasing;
                        enemy.LastStateChangeMs = now;
                    }
                    else if (now - enemy.LastMoveTimeMs > 2000)
                    {
                        // Every 2000 ms or more, one random step is attempted (it may be blocked),
                        // and then there is a 30% chance the enemy settles back to Idle.
                        TryRandomMove(enemy, tileMap, doors, blocks, now);
                        if (_rng.NextDouble() < 0.3)
                        {
                            enemy.AIState = EnemyAIState.Idle;
                            enemy.LastStateChangeMs = now;
                        }
                    }
                    break;
            }

            // Update angle to face target when attacking
            if (nearestPlayer != null && enemy.AIState == EnemyAIState.Attacking && !enemy.Rotating)
            {
                // Uses the cell-based direction toward the player; if that differs from the
                // current facing, a rotation starts and the next tick's rotation block takes over.
                int requiredQuadrant = GetCardinalQuadrantToward(enemy.Position, nearestPlayer.Position);
                if (enemy.CurrentFacingQuadrant != requiredQuadrant)
                {
                    double targetDeg = requiredQuadrant * 90.0;
                    StartEnemyRotation(enemy, targetDeg, now);
                }
            }

            // ===== DIRECTION-AWARE TEXTURE =====
            UpdateEnemyFacingQuadrant(enemy);
            // Runs after every decision so the sprite follows both the angle and the attack flag
            // set above.
            UpdateEnemyTexture(enemy);
        }

        /// <summary>
        /// Sentry AI: stationary turret that scans its facing direction for players.
        /// Attacks any player (real or bot) in a straight line up to AttackRange blocks.
        /// </summary>
        private void UpdateSentryAI(
            EnemyInstance enemy,
            Dictionary<Vector2, Tile> tileMap,
            Dictionary<Vector2, Entity> doors,
            Dictionary<Vector2, Entity> blocks,
            long now)
        {
            // IsSentryActive belongs to the instance; while it is false, the turret only refreshes
            // its facing and sprite.
            if (!enemy.IsSentryActive)
            {
                // Still warming up — face direction but don't attack
                UpdateEnemyFacingQuadrant(enemy);
                UpdateEnemyTexture(enemy);
                return;
            }

            // Calculate facing direction vector
            double facingRad = (double)enemy.Angle * Math.PI / 180.0;
            // Angle 0 maps to (0,1), which is +y, and 90 maps to (1,0), which is +x, matching the
            // quadrant layout in UpdateEnemyFacingQuadrant.
            double dirX = Math.Sin(facingRad);
            double dirY = Math.Cos(facingRad);

            // Clear attack pose if held from previous tick
            if (enemy.IsAttacking && now - enemy.AttackPoseStartMs > EnemyInstance.AttackPoseDurationMs)
                enemy.IsAttacking = false;

            // Check attack cooldown
            if (now - enemy.LastAttackTimeMs < enemy.Definition.AttackCooldownMs)
            {
                // While the cooldown runs, the turret does not scan at all, so no line-of-fire
                // work happens between shots.
                UpdateEnemyFacingQuadrant(enemy);
                UpdateEnemyTexture(enemy);
                return;
            }

            // Scan from sentry position along facing direction
            double stepSize = _blockSize * 0.5;
            // The ray starts at the turret's cell centre and samples every half block up to
            // AttackRange blocks: with range 3 and block 64, it samples at 32, 64 and so on up to
            // 192 pixels, six points reaching the third cell out.
            double maxRange = enemy.Definition.AttackRange * _blockSize;
            Vector2 sentryCenter = new Vector2(enemy.Position.X + _blockSize / 2.0, enemy.Position.Y + _blockSize / 2.0);

            int? targetPlayerNumber = null;
            EnemyInstance? targetEnemy = null;
            double scanDist = stepSize;
            while (scanDist <= maxRange)
            {
                double scanX = sentryCenter.X + dirX * scanDist;
                double scanY = sentryCenter.Y + dirY * scanDist;
                Vector2 scanCell = new Vector2(
                    Math.Floor(scanX / _blockSize) * _blockSize,
                    Math.Floor(scanY / _blockSize) * _blockSize
                );

                // Check for blocking walls/doors/blocks
                if (tileMap.ContainsKey(scanCell) || blocks.ContainsKey(scanCell))
                    break;
                // Walls and blocks stop the ray at the first hit; a door stops it only when its
                // data holds a Closing value of true, so a door without that key lets the ray
                // pass.
                if (doors.ContainsKey(scanCell) && (doors[scanCell].data.ContainsKey("Closing") && (bool)doors[scanCell].data["Closing"]))
                    break;

                // Check for entity walls on the floor
                bool entityBlocks = false;
                // Floor entities whose type is marked BlocksMovement stop the ray the same way
                // walls do.
                if (_currentFloorEntities != null)
                {
                    foreach (var ent in _currentFloorEntities)
                    {
                        if (ent.Position == scanCell)
                        {
                            var et = Entities.GetEntity(ent.EntityType);
                            if (et != null && et.BlocksMovement)
                            {
                                entityBlocks = true;
                                break;
                            }
                        }
                    }
                }
                if (entityBlocks) break;

                // ---- Player-placed sentry: scan for enemies ----
                if (enemy.IsPlayerPlaced)
                {
                    // A player-placed turret looks for other enemies before the blocking check
                    // below, so the first enemy on the ray becomes its target instead of an
                    // obstacle.
                    foreach (var otherEnemy in _enemies)
                    {
                        if (otherEnemy == enemy) continue;
                        if (!otherEnemy.IsAlive || otherEnemy.CurrentFloor != enemy.CurrentFloor) continue;
                        Vector2 otherCell = new Vector2(
                            Math.Floor(otherEnemy.Position.X / _blockSize) * _blockSize,
                            Math.Floor(otherEnemy.Position.Y / _blockSize) * _blockSize
                        );
                        if (otherCell == scanCell)
                        {
                            targetEnemy = otherEnemy;
                            break;
                        }
                    }
                    if (targetEnemy != null) break;
                }

                // Other enemies block the line of fire
                bool enemyBlocks = false;
                // For turrets not placed by a player, any other living enemy on the ray ends the
                // scan with no target, so they never fire through one another.
                foreach (var otherEnemy in _enemies)
                {
                    if (otherEnemy == enemy) continue;
                    if (!otherEnemy.IsAlive || otherEnemy.CurrentFloor != enemy.CurrentFloor) continue;
                    Vector2 otherCell = new Vector2(
                        Math.Floor(otherEnemy.Position.X / _blockSize) * _blockSize,
                        Math.Floor(otherEnemy.Position.Y / _blockSize) * _blockSize
                    );
                    if (otherCell == scanCell)
                    {
                        enemyBlocks = true;
                        break;
                    }
                }
                if (enemyBlocks) break;

                // Check for players at this cell
                foreach (var p in GameState.GetOtherPlayers(-1))
                {
                    if (p.CurrentFloor != enemy.CurrentFloor) continue;

                    // Skip dead or exited players
                    if (Common.Rendering.Renderer3D.GameInstances.TryGetValue(p.PlayerNumber, out var otherGame))
                        if (otherGame.IsDead || otherGame.HasReachedExit) continue;

                    // Turrets do not check the Invisible buff; any living player on the floor
                    // whose cell matches the sample becomes a target, including for player-placed
                    // turrets.
                    Vector2 playerCell = new Vector2(
                        Math.Floor(p.Position.X / _blockSize) * _blockSize,
                        Math.Floor(p.Position.Y / _blockSize) * _blockSize
                    );
                    if (playerCell == scanCell)
                    {
                        targetPlayerNumber = p.PlayerNumber;
                        break;
                    }
                }
                // The scan stops at the first cell holding a target, so the nearest target along
                // the ray is the one chosen.
                if (targetPlayerNumber.HasValue) break;

                scanDist += stepSize;
            }

            // Attack player or enemy if found
            if (targetPlayerNumber != null)
            {
                // Player-placed sentry: never damage a bot player if the
                // placing player is also a bot.
                bool shouldAttack = true;
                // The exemption applies only when both the placing player and the target have game
                // instances flagged as bot-controlled; if either lookup fails, the shot goes
                // ahead.
                if (enemy.IsPlayerPlaced && enemy.PlacedByPlayerNumber >= 0)
                {
                    if (Common.Rendering.Renderer3D.GameInstances.TryGetValue(enemy.PlacedByPlayerNumber, out var placingGame)
                        && placingGame.IsBotControlled
                        && Common.Rendering.Renderer3D.GameInstances.TryGetValue(targetPlayerNumber.Value, out var targetGame)
                        && targetGame.IsBotControlled)
                    {
                        // Skipping the shot also leaves LastAttackTimeMs unchanged, so the turret
                        // scans again on the next tick.
                        shouldAttack = false;
                    }
                }
                if (shouldAttack)
                {
                    enemy.LastAttackTimeMs = now;
                    enemy.IsAttacking = true;
                    enemy.AttackPoseStartMs = now;
                    DealDamageToPlayer(targetPlayerNumber.Value, enemy.Definition.AttackDamage);
                }
            }
            else if (targetEnemy != null)
            {
                enemy.LastAttackTimeMs = now;
                enemy.IsAttacking = true;
                enemy.AttackPoseStartMs = now;
                // Enemy targets are hit through TakeDamage, which also switches a surviving target
                // to Chasing.
                TakeDamage(targetEnemy, enemy.Definition.AttackDamage);
            }

            UpdateEnemyFacingQuadrant(enemy);
            UpdateEnemyTexture(enemy);
        }

        /// <summary>
        /// Steps one block along the axis with the larger gap to the player, or along the other
        /// axis if that cell is blocked; if both are blocked nothing moves, and the attempt repeats
        /// on a later tick.
        /// </summary>
        private void TryChasePlayer(EnemyInstance enemy, PlayerState target,
            Dictionary<Vector2, Tile> tileMap, Dictionary<Vector2, Entity> doors,
            Dictionary<Vector2, Entity> blocks, long now)
        {
            // Move directly toward player
            double dx = target.Position.X - enemy.Position.X;
            double dy = target.Position.Y - enemy.Position.Y;

            // Try the dominant axis first, then the other
            Vector2 move;
            // A tie between |dx| and |dy| picks the y axis. For example, dx = 128 and dy = -64
            // first try (+64, 0), and if that is blocked, (0, -64).
            if (Math.Abs(dx) > Math.Abs(dy))
                move = new Vector2(Math.Sign(dx) * _blockSize, 0);
            else
                move = new Vector2(0, Math.Sign(dy) * _blockSize);

            var moveTarget = new Vector2(enemy.Position.X + move.X, enemy.Position.Y + move.Y);
            var targetCell = GetCellForPosition(moveTarget);
            if (!IsCellBlocked(targetCell, tileMap, doors, blocks, enemy.CurrentFloor))
            {
                StartEnemyMove(enemy, moveTarget, now);
            }
            else
            {
                // Try alternate axis
                if (Math.Abs(dx) > Math.Abs(dy))
                    move = new Vector2(0, Math.Sign(dy != 0 ? dy : 1) * _blockSize);
                else
                    move = new Vector2(Math.Sign(dx != 0 ? dx : 1) * _blockSize, 0);

                // A zero gap on the fallback axis is treated as +1, so an enemy whose path
                // straight at the player is blocked sidesteps in the positive direction.
                moveTarget = new Vector2(enemy.Position.X + move.X, enemy.Position.Y + move.Y);
                targetCell = GetCellForPosition(moveTarget);
                if (!IsCellBlocked(targetCell, tileMap, doors, blocks, enemy.CurrentFloor))
                {
                    StartEnemyMove(enemy, moveTarget, now);
                }
            }
        }

        private void TryRandomMove(EnemyInstance enemy,
            Dictionary<Vector2, Tile> tileMap, Dictionary<Vector2, Entity> doors,
            Dictionary<Vector2, Entity> blocks, long now)
        {
            var directions = new[] { new Vector2(_blockSize, 0), new Vector2(-_blockSize, 0),
                                     new Vector2(0, _blockSize), new Vector2(0, -_blockSize) };
            // Each of the four directions has an equal chance; if the chosen cell is blocked, the
            // step is skipped without trying another direction.
            var dir = directions[_rng.Next(4)];
            var moveTarget = new Vector2(enemy.Position.X + dir.X, enemy.Position.Y + dir.Y);
            var targetCell = GetCellForPosition(moveTarget);
            if (!IsCellBlocked(targetCell, tileMap, doors, blocks, enemy.CurrentFloor))
            {
                StartEnemyMove(enemy, moveTarget, now);
            }
        }

        /// <summary>
        /// Either starts the slide at once or queues it behind a rotation; both paths set
        /// LastMoveTimeMs, so the throttles in UpdateEnemyAI count from this call.
        /// </summary>
        private void StartEnemyMove(EnemyInstance enemy, Vector2 target, long now)
        {
            // Calculate target angle from move direction
            double dx = target.X - enemy.Position.X;
            double dy = target.Y - enemy.Position.Y;
            int targetQuadrant = GetCardinalQuadrant(dx, dy);
            double targetDeg = targetQuadrant * 90.0;

            // Check if rotation needed
            double currentDeg = (double)enemy.Angle;
            // The difference is wrapped into -180..180 so the test below sees the true angular
            // gap: turning from 350 to 0 gives -350, which wraps to 10.
            double angleDiff = targetDeg - currentDeg;
            while (angleDiff > 180) angleDiff -= 360;
            while (angleDiff < -180) angleDiff += 360;

            // A one-degree tolerance treats small angle errors as already facing the right way.
            if (Math.Abs(angleDiff) < 1.0)
            {
                // Already facing the right direction, start moving immediately
                enemy.Moving = true;
                enemy.MoveStart = enemy.Position;
                enemy.MoveTarget = target;
                enemy.MoveStartTimeMs = now;
                enemy.LastMoveTimeMs = now;
                enemy.IsMoving = true;
            }
            else
            {
                // Need to rotate first, then move
                enemy.PendingMoveTarget = target;
                StartEnemyRotation(enemy, targetDeg, now);
                enemy.LastMoveTimeMs = now; // Prevents immediate re-AI
            }
        }

        /// <summary>
        /// Turns the shorter way round without wrapping the stored target into 0..360: from 350 to
        /// 0 the target becomes 360, and UpdateEnemyFacingQuadrant later reduces it modulo 360.
        /// </summary>
        private void StartEnemyRotation(EnemyInstance enemy, double targetDeg, long now)
        {
            double currentDeg = (double)enemy.Angle;
            double angleDiff = targetDeg - currentDeg;
            while (angleDiff > 180) angleDiff -= 360;
            while (angleDiff < -180) angleDiff += 360;

            enemy.Rotating = true;
            enemy.RotationStartDeg = currentDeg;
            enemy.RotationTargetDeg = currentDeg + angleDiff; // Target may exceed 360 for multi-step
            enemy.RotationStartTimeMs = now;
        }

        /// <summary>Get quadrant (0-3) for cardinal direction from dx/dy.</summary>
        private static int GetCardinalQuadrant(double dx, double dy)
        {
            // Quadrants 0 to 3 are +y, +x, -y and -x; a tie or a zero vector resolves to the y
            // axis, so (0,0) gives 0.
            if (Math.Abs(dy) >= Math.Abs(dx))
                return dy >= 0 ? 0 : 2; // Front : Back
            else
                return dx >= 0 ? 1 : 3; // Right : Left
        }

        private int GetCardinalQuadrantToward(Vector2 from, Vector2 to)
        {
            // Enemy positions are cell corners and player positions cell centres, so the cells are
            // compared.
            Vector2 fromCell = GetCellForPosition(from), toCell = GetCellForPosition(to);
            return GetCardinalQuadrant(toCell.X - fromCell.X, toCell.Y - fromCell.Y);
        }

        /// <summary>
        /// A cell is blocked by a solid tile, a block, a closing door, a movement-blocking or
        /// FloorGap entity, a gap cell from the sky manager, any living enemy's cell or move
        /// destination, or a living player's cell on the given floor.
        /// </summary>
        private bool IsCellBlocked(Vector2 cell, Dictionary<Vector2, Tile> tileMap,
            Dictionary<Vector2, Entity> doors, Dictionary<Vector2, Entity> blocks, int currentFloor)
        {
            if (tileMap.ContainsKey(cell)) return true;
            if (blocks.ContainsKey(cell)) return true;
            if (doors.ContainsKey(cell) && (bool)doors[cell].data["Closing"]) return true;

            foreach (var entity in _currentFloorEntities)
            {
                if (entity.Position == cell)
                {
                    var entityData = Entities.GetEntity(entity.EntityType);
                    if (entityData != null && entityData.BlocksMovement) return true;
                }
            }

            // FloorGap entities block movement even when their type is not marked BlocksMovement.
            foreach (var entity in _currentFloorEntities)
            {
                if (entity.EntityType == "FloorGap" && entity.Position == cell)
                    return true;
            }

            if (_roomSkyManager != null)
            {
                // The sky manager works in whole grid coordinates, so the pixel cell is divided
                // back: cell (192,320) with block 64 becomes (3,5).
                int gridCx = (int)(cell.X / _blockSize);
                int gridCy = (int)(cell.Y / _blockSize);
                var gapCells = _roomSkyManager.GetFloorGapCells(_currentFloor);
                if (gapCells != null && gapCells.Contains((gridCx, gridCy)))
                    return true;
            }

            // A moving enemy also reserves its destination, so two enemies cannot both step into
            // the same empty cell.
            foreach (var other in _enemies)
            {
                if (!other.IsAlive) continue;
                if (GetCellForPosition(other.Position) == cell) return true;
                if (other.Moving && GetCellForPosition(other.MoveTarget) == cell) return true;
            }

            // Players block a cell only on the given floor, and only while alive and not at the
            // exit.
            foreach (var p in GameState.GetOtherPlayers(-1))
            {
                if (p.CurrentFloor != currentFloor) continue;

                // Skip dead or exited players
                if (Common.Rendering.Renderer3D.GameInstances.TryGetValue(p.PlayerNumber, out var otherGame))
                    if (otherGame.IsDead || otherGame.HasReachedExit) continue;

                if (GetCellForPosition(p.Position) == cell) return true;
            }

            return false;
        }

        /// <summary>
        /// Snaps down to the cell's top-left corner with Math.Floor, so negative coordinates round
        /// away from zero: x = -10 with block 64 gives -64.
        /// </summary>
        private Vector2 GetCellForPosition(Vector2 position)
        {
            return new Vector2(
                Math.Floor(position.X / _blockSize) * _blockSize,
                Math.Floor(position.Y / _blockSize) * _blockSize
            );
        }

        /// <summary>
        /// True only when the target is exactly one block away along one axis and the enemy's
        /// current quadrant already points at it.
        /// </summary>
        private bool IsCardinallyAdjacentAndFacing(EnemyInstance enemy, Vector2 targetPosition)
        {
            return TryGetCardinalAdjacentQuadrant(enemy, targetPosition, out int requiredQuadrant) &&
                   enemy.CurrentFacingQuadrant == requiredQuadrant;
        }

        /// <summary>Check if target is cardinally adjacent and return required quadrant for facing.</summary>
        private bool TryGetCardinalAdjacentQuadrant(EnemyInstance enemy, Vector2 targetPosition, out int requiredQuadrant)
        {
            // Set to -1 first so the out value is defined even when the method returns false.
            requiredQuadrant = -1;
            var enemyCell = GetCellForPosition(enemy.Position);
            var targetCell = GetCellForPosition(targetPosition);

            // Both positions are snapped to cells, so each offset is a multiple of the block size
            // and can be compared with it directly.
            double dx = targetCell.X - enemyCell.X;
            double dy = targetCell.Y - enemyCell.Y;

            // Must be cardinally adjacent (one block in exactly one axis)
            if (!((Math.Abs(dx) == _blockSize && dy == 0) || (dx == 0 && Math.Abs(dy) == _blockSize)))
                return false;

            // Determine required quadrant to face the target
            if (dy > 0)      requiredQuadrant = 0; // Front (target is below)
            else if (dx > 0) requiredQuadrant = 1; // Right (target is to the right)
            else if (dy < 0) requiredQuadrant = 2; // Back (target is above)
            else             requiredQuadrant = 3; // Left (target is to the left)

            return true;
        }

        /// <summary>Update the enemy's CurrentFacingQuadrant based on its angle.</summary>
        private void UpdateEnemyFacingQuadrant(EnemyInstance enemy)
        {
            // Converts back to degrees and wraps into 0..360: -30 becomes 330 and 360 becomes 0,
            // both Front, while 100 falls in Right.
            double angleDeg = (enemy.Angle.GetRad() * 180.0 / Math.PI) % 360.0;
            if (angleDeg < 0) angleDeg += 360.0;

            // Normalize to quadrant:
            // Angle 0°  = y+ (Front)
            // Angle 90° = x+ (Right)
            // Angle 180°= y- (Back)
            // Angle 270°= x- (Left)
            enemy.CurrentFacingQuadrant = angleDeg switch
            {
                >= 315 or < 45      => 0, // Front: facing y+
                >= 45  and < 135    => 1, // Right: facing x+
                >= 135 and < 225    => 2, // Back: facing y-
                _                   => 3  // Left: facing x-
            };
        }

        /// <summary>Update the texture based on current facing quadrant.</summary>
        private void UpdateEnemyTexture(EnemyInstance enemy)
        {
            // Attack animation has priority. Enemies with an "_Attack" texture
            // use it while attacking; enemies without one fall through to their
            // directional sprite.
            if (enemy.IsAttacking)
            {
                string attackTextureName = "Enemy_" + enemy.DefinitionId + "_Attack";
                if (Textures.HasTexture(attackTextureName))
                {
                    enemy.CurrentTexture = attackTextureName;
                    return;
                }
            }

            string quadrantName = enemy.CurrentFacingQuadrant switch
            {
                0 => "Front",
                1 => "Right",
                2 => "Back",
                3 => "Left",
                _ => "Front"
            };

            // Check for directional texture: "Enemy_<Id>_<Direction>"
            string directionalTexName = "Enemy_" + enemy.DefinitionId + "_" + quadrantName;
            if (Textures.HasTexture(directionalTexName))
            {
                enemy.CurrentTexture = directionalTexName;
            }
            else
            {
                // Fallback to default texture
                enemy.CurrentTexture = "Enemy_" + enemy.DefinitionId;
            }
        }

        /// <summary>
        /// Damage is adjusted in order: Shield halves it with integer division, an equipped vest
        /// takes off a further 10% with truncation, and then bots are capped. For example, 15
        /// becomes 7 with a shield, then 6 with a vest.
        /// </summary>
        private static void DealDamageToPlayer(int playerNumber, int damage)
        {
            // A player number with no game instance takes no damage, and no event or sound
            // follows.
            if (Common.Rendering.Renderer3D.GameInstances.TryGetValue(playerNumber, out var game))
            {
                // Shield halves incoming enemy damage
                if (game.Buffs.IsActive("Shield"))
                    damage = damage / 2;
                if (game is Game g && g.Inventory.HasVestEquipped)
                    damage = (int)(damage * 0.9);
                // Bot survival cap: min HP = 10% of max (ceiling).
                if (game.IsBotControlled)
                {
                    // With MaxHealth 100 the floor is 10; at 25 HP, a hit of 20 is cut to 15,
                    // leaving exactly 10.
                    int minHp = (int)System.Math.Ceiling(game.Stats.MaxHealth * 0.10);
                    if (game.Stats.CurrentHealth - damage < minHp)
                    {
                        // A bot already at or below the floor takes nothing and gets no flash, HUD
                        // update, event or sound.
                        if (game.Stats.CurrentHealth <= minHp) return; // already at cap
                        damage = game.Stats.CurrentHealth - minHp;
                    }
                }
                game.Stats.CurrentHealth -= damage;
                // Health never goes below zero, so a 30-point hit on 20 HP leaves 0.
                if (game.Stats.CurrentHealth < 0) game.Stats.CurrentHealth = 0;
                // Damage flash for 150ms
                var flashState = GameState.GetPlayerState(playerNumber);
                if (flashState != null)
                    flashState.DamageFlashUntilMs = Environment.TickCount64 + 150;
                // Publish player health to the HUD
                HudRenderer.SetPlayerHealth(playerNumber, game.Stats.CurrentHealth);
                // Unlike OnEnemyDamaged, this event is raised for every applied hit, with the
                // clamped health value.
                OnPlayerHealthChanged?.Invoke(playerNumber, game.Stats.CurrentHealth);
                Console.WriteLine($"[ENEMY] Dealt {damage} damage to Player {playerNumber} (HP: {game.Stats.CurrentHealth})");

                if (game.IsDead)
                    SfxPlayer.PlayCharacterSound(playerNumber, "death");
                else
                    SfxPlayer.PlayCharacterSound(playerNumber, "damage");
            }
        }

        /// <summary>
        /// Only interior points of the segment are sampled, never the endpoints, so the cells
        /// holding the enemy and the player are not tested; doors, entities and other enemies do
        /// not block sight here.
        /// </summary>
        private bool HasLineOfSight(Vector2 from, Vector2 to,
            Dictionary<Vector2, Tile> tileMap, Dictionary<Vector2, Entity> blocks)
        {
            // Simple stepped line check for walls
            double dx = to.X - from.X;
            double dy = to.Y - from.Y;
            double dist = Math.Sqrt(dx * dx + dy * dy);
            // Anything less than one block away is always visible.
            if (dist < _blockSize) return true;

            // Step along the line
            double stepSize = _blockSize * 0.5;
            int steps = (int)(dist / stepSize);
            if (steps < 1) return true;

            // The segment is split into equal steps of at least half a block: a 200-pixel line
            // with block 64 gives 6 steps of about 33.3 pixels, and the 5 interior points are
            // checked.
            double stepX = dx / steps;
            double stepY = dy / steps;

            for (int i = 1; i < steps; i++)
            {
                double checkX = from.X + stepX * i;
                double checkY = from.Y + stepY * i;
                var cell = new Vector2(
                    Math.Floor(checkX / _blockSize) * _blockSize,
                    Math.Floor(checkY / _blockSize) * _blockSize
                );

                // Only check solid tiles and blocks (stairs/doors don't block LOS)
                if (tileMap.ContainsKey(cell)) return false;
                if (blocks.ContainsKey(cell)) return false;
            }

            return true;
        }

        /// <summary>
        /// A killing blow leaves health at zero; a surviving enemy is forced into Chasing whatever
        /// its previous state, so hitting an idle or returning enemy makes it pursue.
        /// </summary>
        public void TakeDamage(EnemyInstance enemy, int damage)
        {
            // Resolve enemy index BEFORE mutating so the event carries a stable handle.
            int enemyIndex = _enemies.IndexOf(enemy);
            enemy.CurrentHealth -= damage;
            enemy.DamageFlashUntilMs = Environment.TickCount64 + EnemyInstance.DamageFlashDurationMs;
            if (enemy.CurrentHealth <= 0)
            {
                enemy.CurrentHealth = 0;
                Console.WriteLine($"[ENEMY] {enemy.DefinitionId} at ({enemy.Position.X:F0},{enemy.Position.Y:F0}) defeated!");
            }
            else
            {
                // Start chasing when damaged
                enemy.AIState = EnemyAIState.Chasing;
                enemy.LastStateChangeMs = Environment.TickCount64;
            }
            // Only notify when running as a network client
            if (enemyIndex >= 0 && Game.IsNetworkClient)
            {
                // The event carries the list index and the raw damage, and is raised only on a
                // network client and only when the enemy is in this manager's list.
                OnEnemyDamaged?.Invoke(enemyIndex, damage);
            }
        }

        public List<EnemyInstance> GetEnemiesOnFloor(int floor)
        {
            // Returns a new list, so callers can keep it while the manager's own list changes.
            return _enemies.Where(e => e.IsAlive && e.CurrentFloor == floor).ToList();
        }

        public List<EnemySaveData> GetSaveData()
        {
            // Every instance is saved, including dead ones and player-placed turrets; the record
            // holds no placement fields and no rotation or movement progress, so a restore never
            // sets those.
            return _enemies.Select(e => new EnemySaveData
            {
                Type = e.DefinitionId,
                PositionX = e.Position.X,
                PositionY = e.Position.Y,
                Floor = e.CurrentFloor,
                CurrentHealth = e.CurrentHealth,
                AngleDegrees = e.Angle.GetRad() * 180.0 / Math.PI,
                AIState = (int)e.AIState,
                AmbushGroupId = e.AmbushGroupId,
                IsDormant = e.IsDormant
            }).ToList();
        }

        public void RestoreFromSaveData(List<EnemySaveData> saveData)
        {
            // Restoring replaces the enemies on every floor; records whose type has no definition
            // are dropped without a message, and the logged count shows how many were rebuilt.
            _enemies.Clear();
            foreach (var save in saveData)
            {
                var def = GetDefinition(save.Type);
                if (def != null)
                {
                    var pos = new Vector2(save.PositionX, save.PositionY);
                    var enemy = new EnemyInstance(def, pos, save.Floor);
                    enemy.CurrentHealth = save.CurrentHealth;
                    // The saved angle is in degrees and is converted back to radians for the Angle
                    // setter.
                    enemy.Angle.SetRad(save.AngleDegrees * Math.PI / 180.0);
                    enemy.AIState = (EnemyAIState)save.AIState;
                    enemy.CurrentTexture = "Enemy_" + save.Type;
                    enemy.AmbushGroupId = save.AmbushGroupId;
                    // A restore leaves the spawned flag as it was.
                    enemy.IsDormant = save.IsDormant;
                    _enemies.Add(enemy);
                }
            }
            Console.WriteLine($"[ENEMY] Restored {_enemies.Count} enemies from save data");
        }
    }
}
