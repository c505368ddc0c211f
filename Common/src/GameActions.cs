using Common.Enemies;
using Common.Rendering;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Common
{
    public partial class Game : GameEngineBase
    {
		private bool offCenterPositionLogged;
		private bool spaceReleased;
		private bool firedDuringInteract;
		private bool rotateInputLatched;
		private bool walkInputLatched;
		private bool _pushBlockLatched;
		private bool _pushbuttonLatched;

		// Block move that is applied once a pull movement finishes.
		private Vector2 _pendingPullBlockFrom;
		private Vector2 _pendingPullBlockTo;

		private double? queuedRotationDelta;
		private bool isFiringActive;

		private long _lastWaterDamageMs = 0;

		private bool _pickupLatched = false;

		private bool _fireLatched = false;
		private bool _reloadLatched = false;

		// ── Command Assistance Tab state ──
		private bool _tabNavigateLatched = false;     // Prevents navigation repeat
		private bool _tabActionLatched = false;       // Prevents other Command Tab actions repeat

		private bool _tabDropBackwardLatched = false; // Prevents Backward movement repeat

		private bool _commandTabToggleLatched = false; // Prevents D-pad Down re-entry from bouncing the restore

		// ── Item-box browse state ──
		private bool _itemBoxBrowseLatched = false;   // Prevents item-box browse repeat

		// ── Healing item transfer ──
		// Records when the current healing transfer hold started.
		private long _healingTransferHeldSinceMs = 0;
		private bool _healingTransferLatched = false; // Prevents repeated healing transfers

		// ── Interaction result prompts ──
		// Access-card wrong-card warning and healing transfer blocked warning.
		private string _accessCardPromptMessage = null;
		private string _accessCardPromptSprite = null;
		private long _accessCardPromptExpireMs = 0;
		private string _healingTransferPromptMessage = null;
		private long _healingTransferPromptExpireMs = 0;

		private PlayerControlScheme controlScheme;

		private static bool playerEntitiesInitialized = false;

		private static bool _enemyTexturesRegistered;

		// True when generated pixel floor textures are loaded (not procedural defaults).
		private static bool _floorTexturesGenerated = false;

		// Floor number currently being loaded; -1 for the initial startup load.
		private int _currentLoadingFloor = -1;

		private const double MapMineDamage = 35;

		// ── Network client flag ──
		// Set to true when running as a network client.
		public static bool IsNetworkClient { get; set; } = false;

		// ── Environmental damage event ──
		// Fired when a player takes environmental damage.
		// Subscribers receive (playerNumber, damageAmount).
		public static event Action<int,int> OnPlayerEnvironmentalDamage;

		/// <summary>Static event fired when a level completes — used by the server.</summary>
		public static event Action<int> OnLevelCompleted;

		/// <summary>Static event fired when a player reaches the exit — used by the server.</summary>
		public static event Action<int> OnPlayerReachedExit;

		/// <summary>
		/// Triggers OnLevelCompleted from outside Game (e.g., server when all players exit).
		/// </summary>
		public static void TriggerLevelCompleted(int level)
		{
			OnLevelCompleted?.Invoke(level);
		}

		public bool IsFiring => isFiringActive;

        /// <summary>
        /// True only while a rotation is in progress and its target lies below its start angle,
        /// i.e. the turn runs toward smaller degrees.
        /// </summary>
        public bool RotateLeftDirection => rotating && rotationTargetDeg - rotationStartDeg < 0;
        /// <summary>
        /// Zero health counts as dead, so a crush that sets health to exactly 0 is enough to make
        /// this true.
        /// </summary>
        public override bool IsDead => Stats.CurrentHealth <= 0;

		public override bool IsBotControlled { get; set; }

		public PlayerBio PlayerBioProfile { get; set; }

		public long CannotCarryMessageUntil { get; set; }

		public int EquippedWeaponIndex { get; set; }

		public bool IsHoldingItem => HeldItemIndex >= 0;

		public bool CommandAutoBreakDuplicateWeapons { get; set; }

		public bool CommandRestrictMismatchedHealing { get; set; }

		public int CommandTabCursor { get; set; }

		public int ItemBoxBrowseIndex { get; set; }

		/// <summary>Message text for in-world access-card mismatch prompt (null when hidden).</summary>
		public string AccessCardPromptMessage => Now < _accessCardPromptExpireMs ? _accessCardPromptMessage : null;
		/// <summary>Sprite path key for in-world access-card mismatch icon.</summary>
		public string AccessCardPromptSprite => Now < _accessCardPromptExpireMs ? _accessCardPromptSprite : null;
		/// <summary>Message text for healing transfer blocked prompt (null when hidden).</summary>
		public string HealingTransferPromptMessage => Now < _healingTransferPromptExpireMs ? _healingTransferPromptMessage : null;

		private void ShowAccessCardPrompt(string message, string sprite, int durationMs = 3000)
		{
			_accessCardPromptMessage = message;
			_accessCardPromptSprite = sprite;
			_accessCardPromptExpireMs = Now + durationMs;
		}

		private void ShowHealingTransferPrompt(string message, int durationMs = 2500)
		{
			_healingTransferPromptMessage = message;
			_healingTransferPromptExpireMs = Now + durationMs;
		}

		public EnemyManager EnemyManager { get; private set; }

        /// <summary>Enemies on a specific floor.</summary>
        public override List<Enemies.EnemyInstance> GetEnemiesOnFloor(int floor)
        {
            return EnemyManager?.GetEnemiesOnFloor(floor) ?? new List<Enemies.EnemyInstance>();
        }

        /// <summary>
        /// Returns true if the grid cell is occupied by another player's avatar.
        /// </summary>
        private bool IsCellOccupiedByOtherPlayer(Vector2 cell)
        {
            // While this player is invisible no other avatar blocks its movement, so it can pass
            // through peers.
            if (Buffs.IsActive("Invisible")) return false;
            foreach (var other in GameState.GetOtherPlayers(PlayerNumber))
            {
                // Skip players on other floors and dead/exited players.
                if (other.CurrentFloor != CurrentFloor ||
                    Common.Rendering.Renderer3D.DeadPlayers.Contains(other.PlayerNumber) ||
                    Common.Rendering.Renderer3D.ExitedPlayers.Contains(other.PlayerNumber))
                    continue;

                // Also check local instance state directly — covers the race window
                // before the poller picks up server-broadcast death/exit events.
                // Read from the Game instance (authoritative source), not PlayerState.
                if (Common.Rendering.Renderer3D.GameInstances.TryGetValue(other.PlayerNumber, out var otherGame)
                    && otherGame is Game peerGame
                    && (peerGame.IsDead || peerGame.HasReachedExit))
                    continue;

                // Invisible avatars don't block movement.
                if (Common.Rendering.Renderer3D.GameInstances.TryGetValue(other.PlayerNumber, out var otherGameInv)
                    && otherGameInv is Game otherGameInvisible
                    && otherGameInvisible.Buffs.IsActive("Invisible"))
                    continue;
                // Peer positions are world coordinates; they are snapped to a cell before
                // comparing with the grid cell asked about.
                if (GetCellForPosition(other.Position) == cell)
                {
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Refresh the per-floor sky texture so the renderer always shows the
        /// correct sky for the player's current floor.
        /// Call this after changing CurrentFloor.
        /// </summary>
        public override void UpdateCurrentSkyTexture()
        {
            roomSkyManager.CurrentFloor = CurrentFloor;
            CurrentSkyTexture = roomSkyManager.GetSkyTextureForPosition(PlayerPos);
        }

        private bool IsActionPressed(PlayerAction action)
        {
            return controlScheme != null && controlScheme.IsActionPressed(Pressedkeys, action);
        }

        public override bool CanSeeDoor(Vector2 doorPosition)
        {
            // 1. Proximity Check (Render Distance)
            // Limit is 300 units
            if (doorPosition.Dist(PlayerPos) > 300) return false;

            // 2. Angle Check (FOV)
            double dx = doorPosition.X + BlockSize / 2.0 - PlayerPos.X;
            double dy = doorPosition.Y + BlockSize / 2.0 - PlayerPos.Y;
            
            // Arguments are (dx, dy), not (dy, dx), so the angle is measured from the +Y axis;
            // this matches the Sin/Cos pairing used for facing offsets in TryPushBlock.
            double angleToDoor = Math.Atan2(dx, dy); 
            double playerRad = PlayerAngle.GetRad();

            // Picks up the door if offset is <= Math.PI * 0.5 (90 degrees)
            double diff = Math.Abs(angleToDoor - playerRad);
            while (diff > Math.PI) diff -= 2 * Math.PI;
            // After folding into (-PI, PI] the sign is dropped, so a door on either side of the
            // view line counts the same.
            diff = Math.Abs(diff);

            // The cone is 90 degrees to each side, 180 in total; a door exactly at 90 degrees
            // still counts as seen.
            if (diff > Math.PI * 0.5) return false;

            return true;
        }

        public override int CalculateFacingQuadrant(Angle angle)
        {
            double rad = angle.GetRad();
            // C# % keeps the sign of the dividend, so -90 degrees stays -90 here and is moved into
            // range by the next line (giving 270).
            double deg = (rad * 180.0 / Math.PI) % 360.0;
            if (deg < 0) deg += 360.0;
            
            deg = deg % 360;
            
            // Each quadrant covers 90 degrees centred on an axis; 315..360 and 0..45 both map to
            // quadrant 0 so the top quadrant wraps through zero.
            if (deg >= 315 || deg < 45) return 0; // Quadrant 1 (Top)
            if (deg >= 45 && deg < 135) return 1; // Quadrant 2 (Right)
            if (deg >= 135 && deg < 225) return 2; // Quadrant 3 (Bottom)
            return 3; // Quadrant 4 (Left)
        }

        private bool IsPositionTileCentered(Vector2 position)
        {
            double half = BlockSize / 2.0;
            // A tile centre lies at half a block past a multiple of BlockSize; the offset is zero
            // there. Example with BlockSize 64: X = 96 gives (96 - 32) % 64 = 0.
            double offsetX = (position.X - half) % BlockSize;
            if (offsetX < 0) offsetX += BlockSize;
            double offsetY = (position.Y - half) % BlockSize;
            if (offsetY < 0) offsetY += BlockSize;

            // A remainder just under BlockSize is floating-point noise around a centre, so values
            // within 0.01 of BlockSize also count as centred.
            bool centeredX = offsetX <= 0.01 || Math.Abs(offsetX - BlockSize) <= 0.01;
            bool centeredY = offsetY <= 0.01 || Math.Abs(offsetY - BlockSize) <= 0.01;
            return centeredX && centeredY;
        }

        public override bool IsBlockedCell(Vector2 cell)
        {
            if (IsOutsideMapBounds(cell))
            {
                return true;
            }

            // Only the "Closing" flag makes a door block; the cast throws if that key is missing
            // or holds a non-bool.
            if (Doors.ContainsKey(cell) && (bool)Doors[cell].data["Closing"])
            {
                return true;
            }

            // Tiles block unless their type is in the passable set; a cell with no tile at all
            // does not block on this check.
            if (TileMap.ContainsKey(cell) && !_passableTileTypes.Contains(TileMap[cell].Type))
            {
                return true;
            }

            if (Blocks.ContainsKey(cell))
            {
                return true;
            }

            if (IsCellOccupiedByOtherPlayer(cell)) return true;

            foreach (var e in GameEntities)
            {
                if (e.Position == cell)
                {
                    var def = Entities.GetEntity(e.EntityType);
                    if (def != null && def.BlocksMovement)
                        return true;
                }
            }

            // Enemies block movement while not in view mode.
            if (EnemyManager != null && !GameState.ViewMode)
            {
                // Enemy positions are cell corners, so half a block is added to test the enemy's
                // centre rather than an edge that could round into a neighbouring cell.
                foreach (var enemy in EnemyManager.GetEnemiesOnFloor(CurrentFloor))
                {
                    Vector2 enemyCell = GetCellForPosition(new Vector2(enemy.Position.X + BlockSize / 2.0,
                        enemy.Position.Y + BlockSize / 2.0));
                    if (enemyCell == cell)
                        return true;
                }
            }

            return false;
        }



        private bool TryMoveToTarget(Vector2 target)
        {
            Vector2 destinationCell = GetCellForPosition(target);
            if (IsBlockedCell(destinationCell))
            {
                return false;
            }

            PlayerPos = target;
            return true;
        }

        private bool TryPushBlock(int dir)
        {
            double rad = PlayerAngle.GetRad();
            // Sin goes to X and Cos to Y, the same axis convention as CanSeeDoor, so the offset is
            // one full block straight ahead.
            double offsetX = Math.Sin(rad) * BlockSize;
            double offsetY = Math.Cos(rad) * BlockSize;

            // Block is in direction of facing
            Vector2 blockTarget = new Vector2(PlayerPos.X + offsetX, PlayerPos.Y + offsetY);
            Vector2 blockCell = GetCellForPosition(blockTarget);

            if (!Blocks.ContainsKey(blockCell) || Blocks[blockCell].EntityType != "PushBlock")
            {
                return false;
            }

            Vector2 blockDestCell;
            Vector2 playerMoveTargetCell;

            if (dir == 1) // Forward
            {
                // Adding the raw offset to the block cell only lands on a grid cell when the
                // player faces along an axis; the destination is not snapped again.
                blockDestCell = new Vector2(blockCell.X + offsetX, blockCell.Y + offsetY);
                playerMoveTargetCell = blockTarget;

                // A push needs an empty destination: any tile, block or door there refuses the
                // move, including passable tile types.
                if (TileMap.ContainsKey(blockDestCell) || Blocks.ContainsKey(blockDestCell) || Doors.ContainsKey(blockDestCell))
                    return false;
            }
            else // Backward (Pull)
            {
                // On a pull the block moves into the player's current cell while the player steps
                // one block backward.
                blockDestCell = GetCellForPosition(PlayerPos);
                playerMoveTargetCell = new Vector2(PlayerPos.X - offsetX, PlayerPos.Y - offsetY);
            }

            Vector2 pullCell = GetCellForPosition(playerMoveTargetCell);
            if (dir == -1)
            {
                if (TileMap.ContainsKey(pullCell) || Blocks.ContainsKey(pullCell) || Doors.ContainsKey(pullCell))
                    return false;
                // The cell behind the player must be free for the player itself; the checks below
                // cover the block's destination.
                if (IsCellOccupiedByOtherPlayer(pullCell)) return false;
            }

            // Also check for other blocking entities stack
            if (IsCellOccupiedByOtherPlayer(blockDestCell)) return false;
            foreach (var e in GameEntities)
            {
                if (e.Position == blockDestCell)
                {
                    EntityType def = Entities.GetEntity(e.EntityType);
                    if (def != null && def.BlocksMovement) return false;
                }
            }
            if (dir == -1)
            {
                foreach (var e in GameEntities)
                {
                    if (e.Position == pullCell)
                    {
                        var def = Entities.GetEntity(e.EntityType);
                        if (def != null && def.BlocksMovement) return false;
                    }
                }
            }

            // Also check enemies
            if (EnemyManager != null)
            {
                foreach (var enemy in EnemyManager.GetEnemiesOnFloor(CurrentFloor))
                {
                    Vector2 enemyCell = GetCellForPosition(new Vector2(enemy.Position.X + BlockSize / 2.0,
                        enemy.Position.Y + BlockSize / 2.0));
                    if (enemyCell == blockDestCell) return false;
                    if (dir == -1 && enemyCell == pullCell) return false;
                }
            }

            // A push moves the block at once; a pull defers the move until the player's step
            // finishes, so the block never shares a cell with the player mid-move.
            if (dir == 1)
                ApplyPushBlockMove(blockCell, blockDestCell);
            else
            {
                _pendingPullBlockFrom = blockCell;
                _pendingPullBlockTo = blockDestCell;
            }

            // Set up movement interpolation
            moving = true;
            moveStart = PlayerPos;
            // On a push the player advances into the cell the block just left; on a pull the
            // player backs away.
            moveTarget = dir == 1 ? blockTarget : playerMoveTargetCell;
            moveStartTimeMs = Now;
            // Latching walk input keeps a held key from starting another move as soon as this one
            // finishes.
            walkInputLatched = true;

            // Play block slide sound locally.
            SfxPlayer.Play(Path.Combine("Sound", "Misc", "blokmove.wav"));

            return true;
        }

        /// <summary>
        /// Apply a push-block move to the local and sibling game instance state,
        /// raise the world event and let the block fall through a floor gap.
        /// </summary>
        private void ApplyPushBlockMove(Vector2 blockCell, Vector2 blockDestCell)
        {
            // Returns without change if the source cell no longer holds a PushBlock, e.g. when a
            // deferred pull is applied after the block has already moved.
            if (!Blocks.ContainsKey(blockCell) || Blocks[blockCell].EntityType != "PushBlock")
                return;

            var blockEnt = Blocks[blockCell];
            blockEnt.Position = blockDestCell;
            Blocks[blockDestCell] = blockEnt;
            Blocks.Remove(blockCell);

            // Some blocks also mirror as a "PushBlock" tile; that tile is moved with the block so
            // the two maps stay in step.
            if (TileMap.ContainsKey(blockCell) && TileMap[blockCell].Type == "PushBlock")
            {
                TileMap[blockDestCell] = new Tile("PushBlock", blockDestCell);
                TileMap.Remove(blockCell);
            }

            // Sync block across all other game instances on the same floor
            foreach (var kvp in Common.Rendering.Renderer3D.GameInstances)
            {
                if (kvp.Key == PlayerNumber) continue;
                var other = kvp.Value;
                // Peers on this floor hold the live Blocks and TileMap; peers elsewhere keep this
                // floor in Floors and are updated in the next loop.
                if (other.CurrentFloor != CurrentFloor) continue;

                if (other.Blocks.ContainsKey(blockCell) && other.Blocks[blockCell].EntityType == "PushBlock")
                {
                    var otherBlockEnt = other.Blocks[blockCell];
                    otherBlockEnt.Position = blockDestCell;
                    other.Blocks[blockDestCell] = otherBlockEnt;
                    other.Blocks.Remove(blockCell);

                    if (other.TileMap.ContainsKey(blockCell) && other.TileMap[blockCell].Type == "PushBlock")
                    {
                        other.TileMap[blockDestCell] = new Tile("PushBlock", blockDestCell);
                        other.TileMap.Remove(blockCell);
                    }
                }
            }

            // Also update any instances on a different floor that have this block saved
            foreach (var kvp in Common.Rendering.Renderer3D.GameInstances)
            {
                if (kvp.Key == PlayerNumber) continue;
                var other = kvp.Value;
                if (other.CurrentFloor == CurrentFloor) continue; // Already handled above

                if (other.Floors.TryGetValue(CurrentFloor, out var otherFloor))
                {
                    if (otherFloor.Blocks.ContainsKey(blockCell) && otherFloor.Blocks[blockCell].EntityType == "PushBlock")
                    {
                        var otherBlockEnt = otherFloor.Blocks[blockCell];
                        otherFloor.Blocks.Remove(blockCell);
                        otherBlockEnt.Position = blockDestCell;
                        otherFloor.Blocks[blockDestCell] = otherBlockEnt;

                        if (otherFloor.TileMap.ContainsKey(blockCell) && otherFloor.TileMap[blockCell].Type == "PushBlock")
                        {
                            otherFloor.TileMap.Remove(blockCell);
                            otherFloor.TileMap[blockDestCell] = new Tile("PushBlock", blockDestCell);
                        }
                    }
                }
            }

            // The world event carries world coordinates, not tile indices, for both ends of the
            // move.
            GameEngineBase.RaiseWorldEvent(new Common.Protocol.WorldEventState
            {
                EventType = "push_block",
                Floor = CurrentFloor,
                FromX = blockCell.X,
                FromY = blockCell.Y,
                ToX = blockDestCell.X,
                ToY = blockDestCell.Y
            });
                
            // The fall check runs last, after every instance already shows the block at its
            // destination, so it can remove it from there.
            HandlePushBlockFall(blockDestCell);
        }

        private void HandlePushBlockFall(Vector2 blockCell)
        {
            // Check if there is a FloorGap on the current floor at this position
            bool gapFound = false;
            foreach (var ent in GameEntities)
            {
                if (ent.EntityType == "FloorGap" && ent.Position.X == blockCell.X && ent.Position.Y == blockCell.Y)
                {
                    gapFound = true;
                    break;
                }
            }

            if (!gapFound)
                return;

            // Remove from current floor
            Blocks.Remove(blockCell);
            if (TileMap.ContainsKey(blockCell) && TileMap[blockCell].Type == "PushBlock")
            {
                TileMap.Remove(blockCell);
            }

            // Save back to dict so it's not lost
            SaveCurrentFloor();

            // Remove from all sibling game instances on current floor
            foreach (var kvp in Common.Rendering.Renderer3D.GameInstances)
            {
                if (kvp.Key == PlayerNumber) continue;
                var other = kvp.Value;
                if (other.CurrentFloor == CurrentFloor)
                {
                    if (other.Blocks.ContainsKey(blockCell) && other.Blocks[blockCell].EntityType == "PushBlock")
                    {
                        other.Blocks.Remove(blockCell);
                        if (other.TileMap.ContainsKey(blockCell) && other.TileMap[blockCell].Type == "PushBlock")
                        {
                            other.TileMap.Remove(blockCell);
                        }
                    }
                }
                else if (other.Floors.TryGetValue(CurrentFloor, out var otherFloor))
                {
                    if (otherFloor.Blocks.ContainsKey(blockCell) && otherFloor.Blocks[blockCell].EntityType == "PushBlock")
                    {
                        otherFloor.Blocks.Remove(blockCell);
                        if (otherFloor.TileMap.ContainsKey(blockCell) && otherFloor.TileMap[blockCell].Type == "PushBlock")
                        {
                            otherFloor.TileMap.Remove(blockCell);
                        }
                    }
                }
            }

            // Find the first floor below that either has no gap or is the ground floor
            int targetFloor = CurrentFloor - 1;
            // The block keeps dropping while each lower floor also has a FloorGap at the same
            // cell; it stops on the first floor without one or on floor 0.
            while (targetFloor >= 0 && Floors.ContainsKey(targetFloor))
            {
                var fData = Floors[targetFloor];
                bool hasGapOnTarget = false;
                // A gap on the lowest loaded floor is ignored, so the block settles there instead
                // of falling to a floor that is not in Floors.
                if (targetFloor > 0 && Floors.ContainsKey(targetFloor - 1))
                {
                    foreach (var ent in fData.GameEntities)
                    {
                        if (ent.EntityType == "FloorGap" && ent.Position.X == blockCell.X && ent.Position.Y == blockCell.Y)
                        {
                            hasGapOnTarget = true;
                            break;
                        }
                    }
                }

                if (!hasGapOnTarget)
                    break;
                
                // Has gap, continue falling step by step
                targetFloor--;
            }

            // Fires when even the floor directly below is absent; the block is then dropped
            // entirely.
            if (!Floors.ContainsKey(targetFloor))
                return;

            // Damage check on ALL players on target floor
            foreach (var kvp in Common.Rendering.Renderer3D.GameInstances)
            {
                var playerGame = kvp.Value;
                // Players who are already dead or have left through the exit are not crushed.
                if (playerGame.CurrentFloor == targetFloor && !playerGame.IsDead && !playerGame.HasReachedExit)
                {
                    // Every player is compared by cell, not exact position, so anyone standing
                    // anywhere in the landing cell is killed.
                    Vector2 pCell = GetCellForPosition(playerGame.PlayerPos);
                    if (pCell.X == blockCell.X && pCell.Y == blockCell.Y)
                    {
                        // Crushed player!
                        playerGame.Stats.CurrentHealth = 0;
                        // The HUD is set straight to 0 because health is assigned directly and not
                        // passed through the normal damage path.
                        Common.Rendering.HudRenderer.SetPlayerHealth(kvp.Key, 0);
                        
                        // Trigger damage flash
                        var state = GameState.GetPlayerState(kvp.Key);
                        if (state != null)
                            state.DamageFlashUntilMs = Now + 150;

                        Console.WriteLine($"[PUSHBLOCK] Player {kvp.Key} crushed by falling block at ({(int)(blockCell.X / BlockSize)},{(int)(blockCell.Y / BlockSize)}) on floor {targetFloor}");

                        // Local death sound
                        SfxPlayer.PlayCharacterSound(kvp.Key, "death");

                        // Notify network layer
                        OnPlayerEnvironmentalDamage?.Invoke(kvp.Key, 0);
                    }
                }
            }

            // Damage check on Enemies on target floor
            if (EnemyManager != null)
            {
                foreach (var enemy in EnemyManager.GetEnemiesOnFloor(targetFloor))
                {
                    Vector2 eCell = GetCellForPosition(new Vector2(enemy.Position.X + BlockSize / 2.0, enemy.Position.Y + BlockSize / 2.0));
                    if (eCell.X == blockCell.X && eCell.Y == blockCell.Y)
                    {
                        // Enemy health is set to 0 directly; it relies on the enemy system to
                        // notice and remove the dead enemy.
                        enemy.CurrentHealth = 0; // Crushed!
                        Console.WriteLine($"[PUSHBLOCK] Enemy {enemy.DefinitionId} crushed by falling block at ({(int)(blockCell.X / BlockSize)},{(int)(blockCell.Y / BlockSize)}) on floor {targetFloor}");
                    }
                }
            }

            // Place block on target floor
            var targetFloorData = Floors[targetFloor];
            // A new entity is built for the target floor rather than reusing the old one, which
            // other instances may still reference.
            targetFloorData.Blocks[blockCell] = new Entity("PushBlock", blockCell);
            targetFloorData.TileMap[blockCell] = new Tile("PushBlock", blockCell);

            Console.WriteLine($"[PUSHBLOCK] Block fell from floor {CurrentFloor} to floor {targetFloor} at ({(int)(blockCell.X / BlockSize)},{(int)(blockCell.Y / BlockSize)})");

            // Sync into visible siblings on target floor
            foreach (var kvp in Common.Rendering.Renderer3D.GameInstances)
            {
                if (kvp.Key == PlayerNumber) continue;
                var other = kvp.Value;
                // Each peer gets its own Entity, so later moves on one instance never change
                // another's block through a shared reference.
                if (other.CurrentFloor == targetFloor)
                {
                    other.Blocks[blockCell] = new Entity("PushBlock", blockCell);
                    other.TileMap[blockCell] = new Tile("PushBlock", blockCell);
                }
                else if (other.Floors.TryGetValue(targetFloor, out var otherFloor))
                {
                    otherFloor.Blocks[blockCell] = new Entity("PushBlock", blockCell);
                    otherFloor.TileMap[blockCell] = new Tile("PushBlock", blockCell);
                }
            }
        }
    }
}
