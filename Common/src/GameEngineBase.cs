namespace Common
{
	/// <summary>
	/// Shared game engine base class that contains platform-independent game state and logic
	/// </summary>
	public class GameEngineBase: IGameWorld
	{
		// Grid properties
		public double BlockSize = 64;

		// Rotation animation state
		protected bool rotating = false;
		protected double rotationStartDeg = 0;
		protected double rotationTargetDeg = 0;
		protected long rotationStartTimeMs = 0;
		public double RotationDurationMs { get; set; } = 200; // Rotation animation duration in milliseconds

		// Movement animation state
		protected bool moving = false;
		protected Vector2 moveStart = new Vector2(0, 0);
		protected Vector2 moveTarget = new Vector2(0, 0);
		protected long moveStartTimeMs = 0;
		public double MoveDurationMs { get; set; } = 200;

		// Facing state
		protected int currentFacingQuadrant = 0;

		protected long _lastElevatorUpdateMs;

		/// <summary>
		/// Map width from WorldState broadcast (client-side)
		/// </summary>
		public int MapWidth { get; set; } = 0;
		/// <summary>
		/// Map height from WorldState broadcast (client-side)
		/// </summary>
		public int MapHeight { get; set; } = 0;
		public int CurrentFloor { get; set; } = 0;

		// Platform-independent game state
		public Angle PlayerAngle = 0;
		public double PlayerSpeed = 64;
		public Vector2 PlayerPos = new Vector2(32, 32);
		public List<System.Windows.Forms.Keys> Pressedkeys = new List<System.Windows.Forms.Keys>();

		public int PlayerNumber = 1;

		public Dictionary<Vector2, Tile> TileMap = new Dictionary<Vector2, Tile>();
		public Dictionary<Vector2, Entity> Doors = new Dictionary<Vector2, Entity>();
		public Dictionary<Vector2, Entity> Blocks = new Dictionary<Vector2, Entity>();
		public List<Entity> GameEntities = new List<Entity>();
		public Dictionary<Vector2, string> FloorTextureMap = new Dictionary<Vector2, string>();
		public Dictionary<Vector2, string> CeilingTextureMap = new Dictionary<Vector2, string>();
		public Dictionary<Vector2, string> WaterZoneMap = new Dictionary<Vector2, string>();
		public Dictionary<Vector2, List<PushbuttonState>> Pushbuttons = new Dictionary<Vector2, List<PushbuttonState>>();
		/// <summary>Cells with wall decoration sprites</summary>
		public HashSet<Vector2> WallDecorations = new HashSet<Vector2>();
		/// <summary>Cells with exit wall plates</summary>
		public HashSet<Vector2> WallDecorationsExit = new HashSet<Vector2>();
		/// <summary>Per-level exit plate text</summary>
		public string ExitPlateText = "";
		public Dictionary<Vector2, List<PushbuttonState>> Floorbuttons = new Dictionary<Vector2, List<PushbuttonState>>();

		public Dictionary<int, FloorData> Floors = new Dictionary<int, FloorData>();
		protected internal List<Entity> _elevators = new List<Entity>();
		public IReadOnlyList<Entity> Elevators => _elevators;

		/// <summary>Tracks which entity the player is currently latched onto for stair transitions. Null if not on a stair.</summary>
		protected Entity? _stairLatchedEntity = null;

		public bool HasReachedExit { get; set; } = false;
		protected bool _exitPortalTriggered = false;

		/// <summary>
		/// Current sky texture for this player (room-based).
		/// </summary>
		public string CurrentSkyTexture = "OutdoorSkyDay";

		/// <summary>
		/// Room-based sky lookup — maps map coordinates to sky textures.
		/// </summary>
		protected readonly RoomSkyManager roomSkyManager = new RoomSkyManager(320, "CeilingDefault");

		/// <summary>Exposes the RoomSkyManager for server override registration.</summary>
		public RoomSkyManager RoomSkyManagerInstance => roomSkyManager;

		/// <summary>Player stats — level, health, rage, armor, experience.</summary>
		public virtual PlayerStats Stats { get; set; } = new PlayerStats();

		/// <summary>Item-granted temporary stat overrides (flight gauge, berserk ticks, etc.).</summary>
		public virtual Common.Items.ActiveBuffs Buffs { get; } = new Common.Items.ActiveBuffs();

		/// <summary>Shared sprite animation controller.</summary>
		public SpriteAnimationController AnimationController { get; protected set; } = null!;
		public bool IsRotating => rotating;
		public bool IsMoving => moving;
		public int CurrentFacingQuadrant => currentFacingQuadrant;

		/// <summary>Returns true if the player character is dead.</summary>
		public virtual bool IsDead => false;

		/// <summary>
		/// True if this player is controlled by the server bot AI (enemy-like input).
		/// Set by the server when creating a bot companion.
		/// </summary>
		public virtual bool IsBotControlled { get; set; }

		#region Virtual methods – override in ServerGameEngine / ClientGameEngine

		public virtual void SwitchToFloor(int floor, bool preservePosition = false)
		{
			// Default no-op; logic in engines can be overridden
		}

		public virtual void ExecutePushbuttonAction(PushbuttonState pb)
		{
			// Default no-op; server applies game effects (open door, etc.)
		}

		public virtual void ExecutePushbuttonDeactivation(PushbuttonState pb)
		{
			// Default no-op; server applies deactivation effects
		}

		public virtual void UpdateElevatorVisuals(Entity elevator, int fromFloor, int toFloor)
		{
			// Default no-op; client animates lift entity
		}

		public virtual void UpdateHorizontalElevatorVisuals(Entity elevator, Vector2 fromPos, Vector2 toPos, int floor)
		{
			// Default no-op; client animates horizontal lift entity
		}

		#endregion

		#region Clock and world events

		/// <summary>
		/// Virtual clock for GameEngineBase.Now. When set, Now returns this instead of real time.
		/// </summary>
		public static long? VirtualTickCount { get; set; }
        /// <summary>
        /// Setting VirtualTickCount freezes or drives every timed animation, because all timing
        /// reads Now.
        /// </summary>
        public static long Now => VirtualTickCount ?? Environment.TickCount64;

		/// <summary>Raised whenever any world state slot is set. Server engine subscribes to broadcast-once.</summary>
		public static event System.Action<Protocol.WorldEventState>? OnWorldEvent;
		/// <summary>Suppress broadcast-once callbacks during client-side message processing.</summary>
		public static bool SuppressWorldEvents { get; set; }

		protected static void RaiseWorldEvent(Protocol.WorldEventState data)
		{
			// When SuppressWorldEvents is set, events are dropped, not queued.
			if (!SuppressWorldEvents)
				OnWorldEvent?.Invoke(data);
		}

		#endregion

		#region IGameWorld explicit implementations

		double IGameWorld.BlockSize => BlockSize;
		Angle IGameWorld.PlayerAngle => PlayerAngle;
		Vector2 IGameWorld.PlayerPos => PlayerPos;
		int IGameWorld.PlayerNumber => PlayerNumber;
		string IGameWorld.CurrentSkyTexture => CurrentSkyTexture;
		Dictionary<Vector2, Tile> IGameWorld.TileMap => TileMap;
		Dictionary<Vector2, Entity> IGameWorld.Doors => Doors;
		Dictionary<Vector2, Entity> IGameWorld.Blocks => Blocks;
		List<Entity> IGameWorld.GameEntities => GameEntities;
		Dictionary<Vector2, string> IGameWorld.FloorTextureMap => FloorTextureMap;
		Dictionary<Vector2, string> IGameWorld.CeilingTextureMap => CeilingTextureMap;
		Dictionary<Vector2, string> IGameWorld.WaterZoneMap => WaterZoneMap;
		Dictionary<Vector2, List<PushbuttonState>> IGameWorld.Pushbuttons => Pushbuttons;
		HashSet<Vector2> IGameWorld.WallDecorations => WallDecorations;
		HashSet<Vector2> IGameWorld.WallDecorationsExit => WallDecorationsExit;

		#endregion

		/// <summary>
		/// Returns the enemies that should be active on the given floor.
		/// Base implementation returns empty.
		/// </summary>
		public virtual List<Common.Enemies.EnemyInstance> GetEnemiesOnFloor(int floor)
		{
			return new List<Common.Enemies.EnemyInstance>();
		}

		public void AddTile(string id, double X, double Y)
		{
			// Map coordinates are in cells and are scaled to world units for the key. Example:
			// cell (2,3) with BlockSize 64 is stored at (128,192).
			TileMap[new Vector2(X * BlockSize, Y * BlockSize)] = new Tile(id, new Vector2(X * BlockSize, Y * BlockSize));
		}

		public void AddFloorTile(string textureId, double X, double Y)
		{
			FloorTextureMap[new Vector2(X * BlockSize, Y * BlockSize)] = textureId;
		}

		public void AddWaterZone(string waterType, double X, double Y)
		{
			WaterZoneMap[new Vector2(X * BlockSize, Y * BlockSize)] = waterType;
		}

		public void AddDoor(string id, double X, double Y, string requiredAccessCard = "")
		{
			var door = new Entity(id, new Vector2(X * BlockSize, Y * BlockSize));
			// Doors start closed, with zero offset and no timer. Add throws if a key already
			// exists, but this is a new entity, so every key is set exactly once.
			door.data.Add("Closing", true);
			door.data.Add("Played", false);
			door.data.Add("OffSetX", 0.0);
			door.data.Add("OffSetY", 0.0);
			door.data.Add("Timer", 0.0);
			door.data.Add("RequiredAccessCard", requiredAccessCard);
			door.data.Add("PushbuttonOnly", false);
			door.data.Add("PermanentlyOpen", false);
			// The indexer replaces any earlier door in the same cell instead of throwing.
			Doors[new Vector2(X * BlockSize, Y * BlockSize)] = door;
		}

		public void AddBlock(string blockId, string tileId, double X, double Y)
		{
			var pos = new Vector2(X * BlockSize, Y * BlockSize);
			var block = new Entity(blockId, pos);

			Blocks[pos] = block;
			// A block is also a wall tile, so IsBlockedCell and line-of-sight checks both see it.
			AddTile(tileId, X, Y);
		}

		/// <summary>Adds a pushable block. Blocks dictionary (for collision) + TileMap (for LOS). NOT in Floor.Blocks.</summary>
		public void AddPushBlock(double X, double Y)
		{
			var pos = new Vector2(X * BlockSize, Y * BlockSize);
			Blocks[pos] = new Entity("PushBlock", pos);
			// Only the current-floor collections are written here. FloorData stays untouched, so
			// the block is not kept per floor.
			TileMap[pos] = new Tile("PushBlock", pos);
		}

		public void AddEntity(string id, double X, double Y)
		{
            GameEntities.Add(new Entity(id, new Vector2(X * BlockSize, Y * BlockSize)));
		}

		public Vector2 GetCellForPosition(Vector2 position)
		{
			// Floor (not truncation) snaps negative coordinates to the correct cell. With
			// BlockSize 64, a position of (-1, 70) maps to the cell (-64, 64).
			return new Vector2(Math.Floor(position.X / BlockSize) * BlockSize, Math.Floor(position.Y / BlockSize) * BlockSize);
		}

		public virtual int CalculateFacingQuadrant(Angle angle)
		{
			// Normalize angle to 0-360 range
			double degrees = angle % 360.0;
			while (degrees < 0) degrees += 360.0;

			// Quadrant 0 = North: 315-45 (covers -45 to +45)
			if (degrees >= 315.0 || degrees < 45.0)
				return 0;
			// Quadrant 1 = East: 45-135
			if (degrees >= 45.0 && degrees < 135.0)
				return 1;
			// Quadrant 2 = South: 135-225
			if (degrees >= 135.0 && degrees < 225.0)
				return 2;
			// Quadrant 3 = West: 225-315
			return 3;
		}

		protected virtual void StartRotation(double deltaDeg)
		{
			rotating = true;
			rotationStartDeg = PlayerAngle;
			// The target is start plus delta and is not normalized here, so it can go above 360 or
			// below 0. CalculateFacingQuadrant handles such angles.
			rotationTargetDeg = (double)PlayerAngle + deltaDeg;
			rotationStartTimeMs = Now;
		}

		protected virtual void UpdateRotation()
		{
			// Progress is measured against the Now clock, which follows VirtualTickCount when it
			// is set. Example: a 90 degree turn that is 50 ms into a 200 ms duration gives t =
			// 0.25 and an angle of start + 22.5.
			double t = Math.Min((Now - rotationStartTimeMs) / RotationDurationMs, 1.0);
			PlayerAngle = (Angle)(rotationStartDeg + (rotationTargetDeg - rotationStartDeg) * t);
			if (t >= 1.0)
			{
				// The target is assigned exactly at the end, so a chain of turns does not build up
				// interpolation error.
				PlayerAngle = (Angle)rotationTargetDeg;
				rotating = false;
			}
		}

		protected virtual void UpdateMovement()
		{
			// Elapsed time divided by duration gives a 0..1 progress value, capped at 1 so a late
			// frame snaps to the target. Example: 100 ms into a 200 ms move from (0,0) to (64,0)
			// gives t = 0.5 and a position of (32,0).
			double t = Math.Min((Now - moveStartTimeMs) / MoveDurationMs, 1.0);
			PlayerPos = new Vector2(
				moveStart.X + (moveTarget.X - moveStart.X) * t,
				moveStart.Y + (moveTarget.Y - moveStart.Y) * t
			);
			// The exact target is assigned once t reaches 1 so interpolation rounding cannot leave
			// the player off the grid. The moving flag is cleared before OnMovementCompleted runs,
			// so an override can start a new move from there.
			if (t >= 1.0)
			{
				PlayerPos = moveTarget;
				moving = false;
				OnMovementCompleted();
			}
		}

		/// <summary>Override to perform actions after a move finishes (e.g. stair floor switch).</summary>
		protected virtual void OnMovementCompleted() { }

		/// <summary>True if the given cell is outside the map bounds. Used by player and enemy movement to prevent leaving the map.</summary>
		public bool IsOutsideMapBounds(Vector2 cell)
		{
			// When the map size is unknown (zero or less), nothing counts as outside, so movement
			// is limited only by tiles and blocks.
			if (MapWidth <= 0 || MapHeight <= 0) return false;
			int tileX = (int)Math.Floor(cell.X / BlockSize);
			int tileY = (int)Math.Floor(cell.Y / BlockSize);
			// Width and height are counted in cells. Example: with MapWidth 10 and BlockSize 64, x
			// = 640 gives tileX 10, which is out of bounds.
			return tileX < 0 || tileY < 0 || tileX >= MapWidth || tileY >= MapHeight;
		}

		/// <summary>
		/// True if the target cell is outside the map or has a wall or block (blocks movement).
		/// </summary>
		public virtual bool IsBlockedCell(Vector2 cell)
		{
			if (IsOutsideMapBounds(cell)) return true;
			// Keys are cell origins, so the argument must already be snapped by
			// GetCellForPosition. A raw position inside a cell will not match.
			if (TileMap.ContainsKey(cell)) return true;
			if (Blocks.ContainsKey(cell)) return true;
			return false;
		}

		// Room-based sky lookup.
		public virtual void UpdateCurrentSkyTexture()
		{
			roomSkyManager.CurrentFloor = this.CurrentFloor;
			CurrentSkyTexture = roomSkyManager.GetSkyTextureForPosition(PlayerPos);
		}

		/// <summary>
		/// Gets the floor texture ID for a given floor number
		/// </summary>
		public virtual string GetFloorTextureId(int floor)
		{
			return floor switch
			{
				0 => "FloorDefault",
				1 => "FloorLevel1",
				2 => "FloorLevel2",
				_ => "FloorDefault"
			};
		}

		/// <summary>
		/// Gets the data for a specific floor
		/// </summary>
		public virtual FloorData? GetFloorData(int floor)
		{
			return Floors.TryGetValue(floor, out var data) ? data : null;
		}

		/// <summary>
		/// Checks if the cell at the given world position has a tile or block on the floor below.
		/// </summary>
		public virtual bool HasFloorBelow(Vector2 worldPos)
		{
			// Floors are numbered consecutively, so the floor below is CurrentFloor - 1. If that
			// floor is not loaded, the answer is false.
			int belowFloor = CurrentFloor - 1;
			if (!Floors.TryGetValue(belowFloor, out var floor))
				return false;
			var cell = GetCellForPosition(worldPos);
			return floor.TileMap.ContainsKey(cell) || floor.Blocks.ContainsKey(cell);
		}

		/// <summary>
		/// True if there is a wall (level starter or other tile) at the given world position on the floor below.
		/// </summary>
		public virtual bool FloorBelowHasWall(Vector2 worldPos)
		{
			int belowFloor = CurrentFloor - 1;
			if (!Floors.TryGetValue(belowFloor, out var floor))
				return false;
			var cell = GetCellForPosition(worldPos);
			return floor.TileMap.ContainsKey(cell);
		}

		/// <summary>True if there is a wall at the given world position on the floor above.</summary>
		public virtual bool FloorAboveHasWall(Vector2 worldPos)
		{
			int aboveFloor = CurrentFloor + 1;
			if (!Floors.TryGetValue(aboveFloor, out var floor))
				return false;
			var cell = GetCellForPosition(worldPos);
			return floor.TileMap.ContainsKey(cell);
		}

		/// <summary>True if a floor gap entity occupies the cell at the given world position on the current floor.</summary>
		public virtual bool IsGapOnCurrentFloor(Vector2 worldPos)
		{
			var cell = GetCellForPosition(worldPos);

			foreach (var ge in GameEntities)
			{
				// This is a linear scan of GameEntities on every call, and it compares against the
				// snapped cell origin.
				if (ge.EntityType == "FloorGap" && ge.Position == cell)
					return true;
			}
			return false;
		}

		public virtual bool CanSeeDoor(Vector2 doorPosition)
		{
			double angleRad = PlayerAngle.GetRad();

			// Get player's facing direction as a normalized ray
			Vector2 rayEnd = new Vector2(
				PlayerPos.X + Math.Sin(angleRad) * (BlockSize),  // Look ~1 block ahead
				PlayerPos.Y + Math.Cos(angleRad) * (BlockSize)
			);

			// Check if the door is in the cell the player is facing
			Vector2 playerCell = GetCellForPosition(rayEnd);
			// Only the single cell one block ahead counts as seen, so a door two cells away or off
			// to the side returns false.
			return playerCell == doorPosition;
		}

		/// <summary>Sets door to open. On client uses CurrentFloor; on server specify targetFloor.</summary>
		public virtual void OpenDoorAtPosition(Vector2 doorPos, int targetFloor)
		{
			// The live collections hold the current floor. Any other floor is edited through its
			// FloorData, and a missing floor or door is ignored without error.
			if (targetFloor == CurrentFloor)
			{
				if (Doors.TryGetValue(doorPos, out var door))
				{
					door.data["Closing"] = false;
					// PermanentlyOpen is set together with clearing Closing so the door stays
					// open.
					door.data["PermanentlyOpen"] = true;
				}
			}
			else
			{
				if (Floors.TryGetValue(targetFloor, out var floor) && floor.Doors.TryGetValue(doorPos, out var door))
				{
					door.data["Closing"] = false;
					door.data["PermanentlyOpen"] = true;
				}
			}
		}

		/// <summary>Sets door to close. On client uses CurrentFloor; on server specify targetFloor.</summary>
		public virtual void CloseDoorAtPosition(Vector2 doorPos, int targetFloor)
		{
			if (targetFloor == CurrentFloor)
			{
				if (Doors.TryGetValue(doorPos, out var door))
				{
					// PermanentlyOpen is cleared before Closing is set, so the door can close
					// again.
					door.data["PermanentlyOpen"] = false;
					door.data["Closing"] = true;
				}
			}
			else
			{
				if (Floors.TryGetValue(targetFloor, out var floor) && floor.Doors.TryGetValue(doorPos, out var door))
				{
					door.data["PermanentlyOpen"] = false;
					door.data["Closing"] = true;
				}
			}
		}

		/// <summary>Unlocks door (clears RequiredAccessCard).</summary>
		public virtual void UnlockDoorAtPosition(int targetX, int targetY, int targetFloor)
		{
			// Unlike the open and close methods, the target is given in cell units and scaled
			// here.
			var doorPos = new Vector2(targetX * BlockSize, targetY * BlockSize);
			if (targetFloor == CurrentFloor)
			{
				if (Doors.TryGetValue(doorPos, out var door))
					door.data["RequiredAccessCard"] = "";
			}
			else
			{
				if (Floors.TryGetValue(targetFloor, out var floor) && floor.Doors.TryGetValue(doorPos, out var door))
					door.data["RequiredAccessCard"] = "";
			}
		}

		/// <summary>Removes block/tile (e.g. PushBlock, ForceField).</summary>
		public virtual void RemoveBlockAtPosition(int targetX, int targetY, int targetFloor)
		{
			var pos = new Vector2(targetX * BlockSize, targetY * BlockSize);
			if (targetFloor == CurrentFloor)
			{
				// Remove on a missing key does nothing, so calling this for an empty cell is
				// harmless.
				Blocks.Remove(pos);
				TileMap.Remove(pos);
			}
			else if (Floors.TryGetValue(targetFloor, out var floor))
			{
				floor.Blocks.Remove(pos);
				floor.TileMap.Remove(pos);
			}
		}

		/// <summary>Removes force field at position.</summary>
		public virtual void RemoveForceFieldAtPosition(int targetX, int targetY, int targetFloor)
		{
			var pos = new Vector2(targetX * BlockSize, targetY * BlockSize);
			if (targetFloor == CurrentFloor)
			{
				Blocks.Remove(pos);
				TileMap.Remove(pos);
			}
			else if (Floors.TryGetValue(targetFloor, out var floor))
			{
				floor.Blocks.Remove(pos);
				floor.TileMap.Remove(pos);
			}
		}

		/// <summary>Sets lift active/inactive at position (elevator can be activated via pushbutton).</summary>
		public virtual void SetLiftActive(int targetX, int targetY, bool active)
		{
			var pos = new Vector2(targetX * BlockSize, targetY * BlockSize);
			// Only the first elevator at the cell is changed. If no elevator matches, nothing
			// happens.
			foreach (var elev in _elevators)
			{
				if (elev.Position == pos)
				{
					elev.data["Active"] = active;
					break;
				}
			}
		}
	}

	/// <summary>
	/// This is the process-wide player registry. Every access to _players goes through _lock.
	/// </summary>
	public static class GameState
	{
		private static readonly object _lock = new object();
		private static Dictionary<int, PlayerState> _players = new Dictionary<int, PlayerState>();
		public static Action? OnReset { get; set; }
		public static bool ViewMode { get; set; }
		public static List<Vector2> SpawnPoints = new List<Vector2>();
		public static List<Angle> SpawnAngles = new List<Angle>();
		public static List<int> SpawnFloors = new List<int>();

		public static void UpdatePlayer(int playerNumber, Vector2 position, Angle angle, int frameIndex = 0, bool isRotating = false, bool rotateLeft = false, int facingQuadrant = 0, bool isMoving = false, string? skyTexture = null, bool isFiring = false, int currentFloor = 0)
		{
			lock (_lock)
			{
				// The first update for a player number creates that player's entry. Later updates
				// overwrite every field except the sky texture.
				if (!_players.TryGetValue(playerNumber, out var state))
				{
					state = new PlayerState(playerNumber, position, angle);
					_players[playerNumber] = state;
				}

				state.Position = position;
				state.Angle = angle;
				state.CurrentFrameIndex = frameIndex;
				state.IsRotating = isRotating;
				state.RotateLeft = rotateLeft;
				state.CurrentFacingQuadrant = facingQuadrant;
				state.IsMoving = isMoving;
				state.IsFiring = isFiring;
				state.CurrentFloor = currentFloor;

				// Update sky texture only if provided
				if (!string.IsNullOrWhiteSpace(skyTexture))
					state.CurrentSkyTexture = skyTexture;

				// Remember the last rotation direction while rotating
				if (isRotating)
				{
					state.LastRotateLeft = rotateLeft;
				}
			}
		}

		public static List<PlayerState> GetOtherPlayers(int excludePlayerNumber)
		{
			lock (_lock)
			{
				// The returned list is new, but its items are the live PlayerState objects, so
				// changes made later are visible through it.
				var result = new List<PlayerState>(_players.Count);
				foreach (var kv in _players)
				{
					if (kv.Value.PlayerNumber != excludePlayerNumber)
						result.Add(kv.Value);
				}
				return result;
			}
		}

		public static void GetOtherPlayersNonAlloc(int excludePlayerNumber, List<PlayerState> result)
		{
			// The list is cleared before the lock is taken, so the caller must not share it
			// between threads.
			result.Clear();
			lock (_lock)
			{
				foreach (var kv in _players)
				{
					if (kv.Value.PlayerNumber != excludePlayerNumber)
						result.Add(kv.Value);
				}
			}
		}

		public static PlayerState? GetPlayerState(int playerNumber)
		{
			lock (_lock)
			{
				// This returns the shared instance, not a copy.
				return _players.TryGetValue(playerNumber, out var state) ? state : null;
			}
		}

		public static PlayerState? GetPlayer(int playerNumber)
		{
			lock (_lock)
			{
				if (!_players.TryGetValue(playerNumber, out var state))
					return null;

				// This returns a snapshot with a new Vector2 and Angle, so the caller can modify
				// it without affecting the registry.
				return new PlayerState(state.PlayerNumber, new Vector2(state.Position.X, state.Position.Y), new Angle((double)state.Angle))
				{
					CurrentFrameIndex = state.CurrentFrameIndex,
					IsRotating = state.IsRotating,
					RotateLeft = state.RotateLeft,
					LastRotateLeft = state.LastRotateLeft,
					CurrentFacingQuadrant = state.CurrentFacingQuadrant,
					IsMoving = state.IsMoving,
					IsFiring = state.IsFiring,
					CurrentSkyTexture = state.CurrentSkyTexture,
					CurrentFloor = state.CurrentFloor
				};
			}
		}

		public static void Reset()
		{
			lock (_lock)
			{
				_players.Clear();
				SpawnPoints.Clear();
				SpawnAngles.Clear();
				SpawnFloors.Clear();
			}
			// OnReset is called outside the lock, so a handler can call back into GameState
			// without deadlocking.
			OnReset?.Invoke();
		}
	}

	/// <summary>
	/// Holds all game objects for a single floor/level
	/// </summary>
	public class FloorData
	{
		public Dictionary<Vector2, Tile> TileMap = new Dictionary<Vector2, Tile>();
		public Dictionary<Vector2, Entity> Doors = new Dictionary<Vector2, Entity>();
		public Dictionary<Vector2, Entity> Blocks = new Dictionary<Vector2, Entity>();
		public List<Entity> GameEntities = new List<Entity>();
		public Dictionary<Vector2, string> FloorTextureMap = new Dictionary<Vector2, string>();
		public Dictionary<Vector2, string> CeilingTextureMap = new Dictionary<Vector2, string>();
		public Dictionary<Vector2, string> WaterZoneMap = new Dictionary<Vector2, string>();
		public HashSet<Vector2> WallDecorations = new HashSet<Vector2>();
		public HashSet<Vector2> WallDecorationsExit = new HashSet<Vector2>();
	}

	/// <summary>Pushbutton state for server-side logic</summary>
	public class PushbuttonState
	{
		public int Floor { get; set; }
		public int X { get; set; }
		public int Y { get; set; }
		public bool IsGreen { get; set; }
		public string ActionType { get; set; } = "Nothing";
		/// <summary>
		/// A value of -1 marks an unset target or partner.
		/// </summary>
		public int TargetDoorFloor { get; set; } = -1;
		public int TargetDoorX { get; set; } = -1;
		public int TargetDoorY { get; set; } = -1;
		public int TargetLiftFloor { get; set; } = -1;
		public int TargetLiftX { get; set; } = -1;
		public int TargetLiftY { get; set; } = -1;
		public int TargetBlockFloor { get; set; } = -1;
		public int TargetBlockX { get; set; } = -1;
		public int TargetBlockY { get; set; } = -1;
		public int TargetUnlockDoorFloor { get; set; } = -1;
		public int TargetUnlockDoorX { get; set; } = -1;
		public int TargetUnlockDoorY { get; set; } = -1;
		public int TargetForceFieldFloor { get; set; } = -1;
		public int TargetForceFieldX { get; set; } = -1;
		public int TargetForceFieldY { get; set; } = -1;
		public int PartnerFloor { get; set; } = -1;
		public int PartnerX { get; set; } = -1;
		public int PartnerY { get; set; } = -1;
		public bool HoldOpen { get; set; }
		public bool RequiresPlayer { get; set; }
	}
}
