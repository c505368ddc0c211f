/*
 * Holds the authoritative state of one session: players by player number, enemies, and doors keyed
 * by cell and floor. Callers add players, feed commands through ApplyCommand, and call Tick each
 * step to get a full snapshot of players and enemies. After building the snapshot, Tick clears
 * each player's moving and firing flags, so flags set between two Ticks appear in exactly the next
 * snapshot. Door toggles are not in that snapshot; they are queued separately and read through
 * DequeuePendingUpdate.
 */
using Common.Protocol;
using SimulatedPlayer = Common.Protocol.PlayerSnapshot;
using SimulatedEnemy = Common.Protocol.EnemySnapshot;
using DoorState = Common.Protocol.DoorEvent;

namespace Common.World
{
    /// <summary>
    /// Simulates the world state for a single room session (host-authoritative).
    /// Processes game commands, advances entity AI, and produces world updates.
    /// </summary>
    public class WorldSimulation
    {
        /// <summary>
        /// Tile size in world units; move destinations are divided by it to find the tile checked
        /// for walkability.
        /// </summary>
        private readonly double _blockSize;
        public MapData Map { get; }
        public long CurrentTick { get; private set; }

        public Dictionary<int, SimulatedPlayer> Players { get; } = new();
        public List<SimulatedEnemy> Enemies { get; } = new();
        /// <summary>
        /// Entries are created the first time a door is toggled, keyed by the integer coordinates
        /// sent in the command.
        /// </summary>
        public Dictionary<(int X, int Y, int Floor), DoorState> Doors { get; } = new();

        /// <summary>
        /// Door changes in the order they happened, drained one at a time by DequeuePendingUpdate.
        /// </summary>
        private readonly Queue<WorldUpdate> _pendingUpdates = new();

        public WorldSimulation(MapData map, double blockSize = 64.0)
        {
            Map = map;
            _blockSize = blockSize;
        }

        /// <summary>Add a player by listen-server player number.</summary>
        public void AddPlayer(int playerNumber)
        {
            // Adding the same player number twice keeps the existing player and position.
            if (Players.ContainsKey(playerNumber)) return;

            // Player numbers start at 1, so player 3 uses SpawnPoints[2]. With only two spawn
            // points, player 3 falls back to the first; with none, the player spawns at (32, 32).
            var spawnIndex = playerNumber - 1; // 0-based index
            SpawnPoint spawn;
            if (spawnIndex < Map.SpawnPoints.Count)
                spawn = Map.SpawnPoints[spawnIndex];
            else if (Map.SpawnPoints.Count > 0)
                spawn = Map.SpawnPoints[0]; // fallback
            else
                spawn = new SpawnPoint { X = 32.0, Y = 32.0 };

            Players[playerNumber] = new SimulatedPlayer
            {
                PlayerNumber = playerNumber,
                X = spawn.X,
                Y = spawn.Y,
                Angle = spawn.Angle,
                Floor = spawn.Floor
            };
        }

        /// <summary>Remove a disconnected player.</summary>
        public void RemovePlayer(int playerNumber)
        {
            Players.Remove(playerNumber);
        }

        /// <summary>Apply an incoming game command.</summary>
        public void ApplyCommand(GameCommand command)
        {
            // Commands from player numbers not in Players are dropped.
            if (!Players.TryGetValue(command.PlayerNumber, out var player)) return;

            switch (command.Type)
            {
                case GameCommandType.Move:
                    ApplyMove(player, command);
                    break;
                case GameCommandType.Rotate:
                    ApplyRotate(player, command);
                    break;
                case GameCommandType.Fire:
                    // Firing is only a flag, which stays set until the next Tick clears it.
                    player.IsFiring = true;
                    break;
                case GameCommandType.OpenDoor:
                    ApplyOpenDoor(player, command);
                    break;
                // UseItem, PressButton, PickupItem
            }
        }

        /// <summary>Advance one simulation step (tick). Returns generated world updates.</summary>
        public WorldUpdate Tick()
        {
            // Incremented before building, so the first snapshot carries tick 1.
            CurrentTick++;

            // Build full state update
            var update = new WorldUpdate
            {
                Type = WorldUpdateType.FullState,
                Tick = CurrentTick,
                Players = Players.Values.Select(p => new PlayerSnapshot
                {
                    PlayerNumber = p.PlayerNumber,
                    X = p.X,
                    Y = p.Y,
                    Angle = p.Angle,
                    Floor = p.Floor,
                    IsMoving = p.IsMoving,
                    IsFiring = p.IsFiring,
                    FacingQuadrant = p.FacingQuadrant,
                    Health = p.Health
                }).ToList(),
                Enemies = Enemies.Select(e => new EnemySnapshot
                {
                    EnemyId = e.EnemyId,
                    X = e.X,
                    Y = e.Y,
                    Floor = e.Floor,
                    Health = e.Health,
                    IsAlive = e.IsAlive
                }).ToList()
            };

            // Reset per-tick flags
            foreach (var p in Players.Values)
            {
                p.IsMoving = false;
                p.IsFiring = false;
            }

            return update;
        }

        private void ApplyMove(SimulatedPlayer player, GameCommand cmd)
        {
            // Both coordinates must be present. A destination on a non-walkable tile drops the
            // whole move rather than clamping it; with block size 64, (130, 70) checks tile (2,
            // 1). Only the destination is checked, using the floor the player had before this
            // command.
            if (cmd.X.HasValue && cmd.Y.HasValue)
            {
                double newX = cmd.X.Value;
                double newY = cmd.Y.Value;

                // Basic wall collision: check tile at destination
                int tileX = (int)(newX / _blockSize);
                int tileY = (int)(newY / _blockSize);
                if (Map.IsWalkable(tileX, tileY, player.Floor))
                {
                    player.X = newX;
                    player.Y = newY;
                    player.IsMoving = true;
                }
            }
            // Floor change is applied even when the move was rejected or had no coordinates.
            if (cmd.Floor.HasValue)
                player.Floor = cmd.Floor.Value;
        }

        private void ApplyRotate(SimulatedPlayer player, GameCommand cmd)
        {
            if (cmd.Angle.HasValue)
            {
                player.Angle = cmd.Angle.Value;
                // Integer division then modulo 4: 135 gives 1 and 360 gives 0. A negative angle
                // such as -100 gives -1, because the cast truncates toward zero and % keeps the
                // sign.
                player.FacingQuadrant = (int)(player.Angle / 90) % 4;
            }
        }

        private void ApplyOpenDoor(SimulatedPlayer player, GameCommand cmd)
        {
            // Door coordinates are truncated to integers, and a missing floor defaults to the
            // player's current floor.
            if (!cmd.X.HasValue || !cmd.Y.HasValue) return;
            int doorX = (int)cmd.X.Value;
            int doorY = (int)cmd.Y.Value;
            int doorFloor = cmd.Floor ?? player.Floor;

            var key = (doorX, doorY, doorFloor);
            if (!Doors.TryGetValue(key, out var door))
            {
                door = new DoorState { X = doorX, Y = doorY, Floor = doorFloor };
                Doors[key] = door;
            }

            // Every command toggles the door, so two commands between Ticks cancel out but still
            // queue two updates.
            door.IsOpen = !door.IsOpen;
            // Stamped with CurrentTick, which is the most recently completed tick.
            _pendingUpdates.Enqueue(new WorldUpdate
            {
                Type = WorldUpdateType.DoorStateChanged,
                Tick = CurrentTick,
                Door = new DoorEvent { X = doorX, Y = doorY, Floor = doorFloor, IsOpen = door.IsOpen }
            });
        }

        /// <summary>Get the next pending world update (e.g. door changes), or null.</summary>
        public WorldUpdate? DequeuePendingUpdate()
        {
            // Returns null when nothing is queued, so callers can loop until null.
            return _pendingUpdates.Count > 0 ? _pendingUpdates.Dequeue() : null;
        }
    }
}
