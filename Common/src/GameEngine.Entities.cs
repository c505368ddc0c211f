/*
 * Handles what a player does inside one game instance and pushes the resulting world changes onto
 * every other running instance listed in Renderer3D.GameInstances. Using an item either heals the
 * player or starts a gadget; a "Bridge" gadget lays floor in the facing cell. Toggling a
 * pushbutton raises a world event, runs the button's action or its release through the target
 * helpers, and syncs the button's colour on the other instances. Each target helper edits the live
 * TileMap, Blocks, Doors and GameEntities when the target floor is the current one, and otherwise
 * edits the stored FloorData in Floors. SaveCurrentFloor takes a separate copy of the live
 * collections, so a helper that must reach both the live state and the stored state edits each
 * one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Common.Rendering;
using Common.SaveSystem;
using Common.Protocol;

namespace Common
{
    public partial class Game
    {
        /// <summary>
        /// Returns false and uses nothing when the subtype restriction rejects the item or the
        /// player is already at full health. Otherwise the modified heal is capped at max health.
        /// Example: 90 of 100 HP with a heal of 25 gives 100, and the log shows +25 even though
        /// only 10 HP was restored.
        /// </summary>
        private bool UseHealingItem(Items.HealingItem healingItem)
        {
            // The compatibility check only runs while CommandRestrictMismatchedHealing is set;
            // when it is clear, every healing subtype is accepted.
            if (CommandRestrictMismatchedHealing && !IsHealingItemCompatible(healingItem))
            {
                Console.WriteLine($"[CMD] Player {this.PlayerNumber} cannot use {healingItem.Name}: subtype mismatch ({healingItem.HealingSubType})");
                return false;
            }

            // Health is read from the HUD, not from Stats, and both are written back at the end so
            // the two stay in step.
            int currentHealth = HudRenderer.GetPlayerHealth(this.PlayerNumber);
            int maxHealth = HudRenderer.GetPlayerMaxHealth(this.PlayerNumber);

            if (currentHealth >= maxHealth)
            {
                Console.WriteLine($"[HEAL] Player {this.PlayerNumber} already at full health.");
                return false;
            }

            int healN = ApplyHealingAbilityModifier(healingItem.HealAmount);
            // A modifier that reduces the heal to zero or below still restores one point, so a
            // successful use always changes health.
            if (healN <= 0) healN = 1;

            int newHealth = Math.Min(currentHealth + healN, maxHealth);
            HudRenderer.SetPlayerHealth(this.PlayerNumber, newHealth);
            Stats.CurrentHealth = newHealth;

            Console.WriteLine($"[HEAL] Player {this.PlayerNumber} used {healingItem.Name}: +{healN} HP ({currentHealth} -> {newHealth})");
            return true;
        }

        /// <summary>
        /// The effect name is compared without regard to case. "Bridge" succeeds only if a bridge
        /// is placed. Any other effect is passed to Buffs.Activate by name for gadget.Duration, and
        /// the use always reports success.
        /// </summary>
        private bool UseGadgetItem(Items.GadgetItem gadget)
        {
            string effect = gadget.Effect;
            if (string.Equals(effect, "Bridge", StringComparison.OrdinalIgnoreCase))
            {
                // Bridges place a floor, not a buff.
                bool placed = PlaceBridgeInFront();
                // The sound plays only on a successful placement, so a blocked bridge is silent.
                if (placed) Common.Rendering.SfxPlayer.Play(System.IO.Path.Combine("Sound", "Misc", "ampzap.wav"));
                return placed;
            }

            // The effect string is used as the buff key that other code checks with
            // Buffs.IsActive, for example "WaterResistance".
            Buffs.Activate(effect, gadget.Duration);
            Common.Rendering.SfxPlayer.Play(System.IO.Path.Combine("Sound", "Misc", "ampzap.wav"));
            Console.WriteLine($"[PSIAMP] Player {this.PlayerNumber} activated {gadget.Name} ({effect}) for {gadget.Duration}s");
            return true;
        }

        private bool PlaceBridgeInFront()
        {
            // Converts the view angle to the nearest quarter turn, 0 to 3. The extra +4 and %4 map
            // negative results into range: -90° gives -1, and -1 % 4 is -1, so (-1 + 4) % 4 = 3.
            int dir = ((int)Math.Round(PlayerAngle.GetRad() * 180 / Math.PI / 90) % 4 + 4) % 4;
            int dx = 0, dy = 0;
            // In this method quarter turn 0 steps to y-1 and quarter turn 2 steps to y+1.
            switch (dir)
            {
                case 0: dy = -1; break;
                case 1: dx = 1; break;
                case 2: dy = 1; break;
                case 3: dx = -1; break;
            }

            // The int cast truncates toward zero to find the player's cell. The world key is that
            // cell times BlockSize, which is the form TileMap, Blocks and Doors are keyed by.
            int px = (int)(PlayerPos.X / BlockSize);
            int py = (int)(PlayerPos.Y / BlockSize);
            int tx = px + dx;
            int ty = py + dy;
            Vector2 target = new Vector2(tx * BlockSize, ty * BlockSize);

            // A bridge cannot go where a wall tile, a block or a door already stands.
            if (TileMap.ContainsKey(target) || Blocks.ContainsKey(target) || Doors.ContainsKey(target))
            {
                Console.WriteLine($"[BRIDGE] Player {PlayerNumber}: target cell ({tx},{ty}) already has a wall/block.");
                return false;
            }

            // A bridge only fills a cell with no floor texture and no water, so it never
            // overwrites existing ground.
            if (FloorTextureMap.ContainsKey(target) || WaterZoneMap.ContainsKey(target))
            {
                Console.WriteLine($"[BRIDGE] Player {PlayerNumber}: target cell ({tx},{ty}) already has floor.");
                return false;
            }

            // The bridge is just a floor texture entry. _placedBridges keeps its floor and world
            // coordinates alongside.
            FloorTextureMap[target] = "ElevatorPlatform";
            _placedBridges.Add((CurrentFloor, target.X, target.Y));
            Console.WriteLine($"[BRIDGE] Player {PlayerNumber} placed bridge at ({tx},{ty})");

            // A bridge is a shared world feature; mirror it onto co-floor players.
            foreach (var kv in Common.Rendering.Renderer3D.GameInstances)
            {
                // Other instances get the texture only if they are on the same floor; instances on
                // other floors are not updated here.
                if (kv.Key == this.PlayerNumber) continue;
                GameEngineBase engine = kv.Value;
                if (engine.CurrentFloor != this.CurrentFloor) continue;
                engine.FloorTextureMap[target] = "ElevatorPlatform";
            }

            return true;
        }

        /// <summary>
        /// Uses the same quarter-turn rounding as PlaceBridgeInFront, but here quarter turn 0 steps
        /// to y+1 and quarter turn 2 steps to y-1. Each cell key holds a collection of buttons, and
        /// only a button whose Floor equals CurrentFloor counts.
        /// </summary>
        private bool HasPushbuttonInFront()
        {
            int dir = ((int)Math.Round(PlayerAngle.GetRad() * 180 / Math.PI / 90) % 4 + 4) % 4;
            int dx = 0, dy = 0;
            switch (dir)
            {
                case 0: dy = 1; break;
                case 1: dx = 1; break;
                case 2: dy = -1; break;
                case 3: dx = -1; break;
            }
            int px = (int)(PlayerPos.X / BlockSize);
            int py = (int)(PlayerPos.Y / BlockSize);
            int tx = px + dx;
            int ty = py + dy;
            Vector2 target = new Vector2(tx * BlockSize, ty * BlockSize);
            return Pushbuttons.TryGetValue(target, out var pbs) && pbs.Any(pb => pb.Floor == CurrentFloor);
        }

        /// <summary>
        /// Flips the facing button on the current floor, raises a "pushbutton" world event, then
        /// runs the action on green or the release on red. Those calls already push door, lift,
        /// block and force-field changes to other instances. The loop afterwards only copies the
        /// button colour so each instance shows the same state.
        /// </summary>
        private void TryTogglePushbutton()
        {
            int dir = ((int)Math.Round(PlayerAngle.GetRad() * 180 / Math.PI / 90) % 4 + 4) % 4;
            int dx = 0, dy = 0;
            switch (dir)
            {
                case 0: dy = 1; break;
                case 1: dx = 1; break;
                case 2: dy = -1; break;
                case 3: dx = -1; break;
            }
            int px = (int)(PlayerPos.X / BlockSize);
            int py = (int)(PlayerPos.Y / BlockSize);
            int tx = px + dx;
            int ty = py + dy;
            Vector2 target = new Vector2(tx * BlockSize, ty * BlockSize);
            // No button in the facing cell, or none on this floor, means nothing happens: no event
            // and no sound.
            if (!Pushbuttons.TryGetValue(target, out var pbs)) return;
            var pb = pbs.FirstOrDefault(pb => pb.Floor == CurrentFloor);
            if (pb == null) return;
            pb.IsGreen = !pb.IsGreen;

            Console.WriteLine($"[PUSHBUTTON] Player {PlayerNumber} toggled ({tx},{ty}) to {(pb.IsGreen ? "GREEN" : "RED")}");

            // IntValue carries the new state: 1 for green, 0 for red.
            RaiseWorldEvent(new WorldEventState { EventType = "pushbutton", CellX = tx, CellY = ty, Floor = CurrentFloor, IntValue = pb.IsGreen ? 1 : 0 });

            // Execute configured action if toggled to green
            if (pb.IsGreen)
                ExecutePushbuttonAction(pb);
            else
                ExecutePushbuttonDeactivation(pb);

            // Also toggle for all other players on the same floor
            foreach (var kv in Renderer3D.GameInstances)
            {
                // Other instances receive the resulting colour rather than a second flip, so an
                // instance that was out of step ends up matching this one. The button is picked
                // using this instance's CurrentFloor.
                if (kv.Key != PlayerNumber)
                {
                    var engine = kv.Value;
                    if (engine.Pushbuttons.TryGetValue(target, out var otherPbs))
                    {
                        var otherPb = otherPbs.FirstOrDefault(pb => pb.Floor == CurrentFloor);
                        if (otherPb != null)
                        {
                            otherPb.IsGreen = pb.IsGreen;
                        }
                    }
                }
            }

            // Play switch sound
            SfxPlayer.Play(System.IO.Path.Combine("Sound","Misc","switch.wav"));
        }

        /// <summary>
        /// Dispatches on ActionType, ignoring case, to one of five actions: OpenDoor, ActivateLift,
        /// BlockOff, UnlockDoor or RemoveForceField. Each action runs here first and then on every
        /// other instance. Any other ActionType does nothing. The target coordinates are cell
        /// indices, and each helper resolves the target floor itself.
        /// </summary>
        public override void ExecutePushbuttonAction(PushbuttonState pb)
        {
            if (string.Equals(pb.ActionType, "OpenDoor", StringComparison.OrdinalIgnoreCase))
            {
                // Door targets are stored as cells and converted to the world-space key used by
                // the Doors dictionaries.
                var doorWorldPos = new Vector2(pb.TargetDoorX * BlockSize, pb.TargetDoorY * BlockSize);
                OpenDoorAtPosition(doorWorldPos, pb.TargetDoorFloor);
                foreach (var kv in Renderer3D.GameInstances)
                {
                    if (kv.Key != PlayerNumber)
                        kv.Value.OpenDoorAtPosition(doorWorldPos, pb.TargetDoorFloor);
                }
                Console.WriteLine($"[PUSHBUTTON] Opened door at ({pb.TargetDoorX},{pb.TargetDoorY}) floor {pb.TargetDoorFloor}");
            }
            else if (string.Equals(pb.ActionType, "ActivateLift", StringComparison.OrdinalIgnoreCase))
            {
                // Lifts take no floor argument; SetLiftActive matches on the cell alone.
                SetLiftActive(pb.TargetLiftX, pb.TargetLiftY, true);
                foreach (var kv in Renderer3D.GameInstances)
                {
                    if (kv.Key != PlayerNumber)
                        kv.Value.SetLiftActive(pb.TargetLiftX, pb.TargetLiftY, true);
                }
                Console.WriteLine($"[PUSHBUTTON] Activated lift at ({pb.TargetLiftX},{pb.TargetLiftY})");
            }
            else if (string.Equals(pb.ActionType, "BlockOff", StringComparison.OrdinalIgnoreCase))
            {
                // Clears both the wall tile and the block entity in the target cell on the target
                // floor.
                RemoveBlockAtPosition(pb.TargetBlockX, pb.TargetBlockY, pb.TargetBlockFloor);
                foreach (var kv in Renderer3D.GameInstances)
                {
                    if (kv.Key != PlayerNumber)
                        kv.Value.RemoveBlockAtPosition(pb.TargetBlockX, pb.TargetBlockY, pb.TargetBlockFloor);
                }
                Console.WriteLine($"[PUSHBUTTON] Removed block at ({pb.TargetBlockX},{pb.TargetBlockY}) floor {pb.TargetBlockFloor}");
            }
            else if (string.Equals(pb.ActionType, "UnlockDoor", StringComparison.OrdinalIgnoreCase))
            {
                // Unlocking only clears the access-card requirement; the door stays closed until
                // it is opened by other means.
                UnlockDoorAtPosition(pb.TargetUnlockDoorX, pb.TargetUnlockDoorY, pb.TargetUnlockDoorFloor);
                foreach (var kv in Renderer3D.GameInstances)
                {
                    if (kv.Key != PlayerNumber)
                        kv.Value.UnlockDoorAtPosition(pb.TargetUnlockDoorX, pb.TargetUnlockDoorY, pb.TargetUnlockDoorFloor);
                }
                Console.WriteLine($"[PUSHBUTTON] Unlocked door at ({pb.TargetUnlockDoorX},{pb.TargetUnlockDoorY}) floor {pb.TargetUnlockDoorFloor}");
            }
            else if (string.Equals(pb.ActionType, "RemoveForceField", StringComparison.OrdinalIgnoreCase))
            {
                // Besides removing the tile and entity, each instance's call also notifies that
                // instance's ambushes.
                RemoveForceFieldAtPosition(pb.TargetForceFieldX, pb.TargetForceFieldY, pb.TargetForceFieldFloor);
                foreach (var kv in Renderer3D.GameInstances)
                {
                    if (kv.Key != PlayerNumber)
                        kv.Value.RemoveForceFieldAtPosition(pb.TargetForceFieldX, pb.TargetForceFieldY, pb.TargetForceFieldFloor);
                }
                Console.WriteLine($"[PUSHBUTTON] Removed force field at ({pb.TargetForceFieldX},{pb.TargetForceFieldY}) floor {pb.TargetForceFieldFloor}");
            }
        }

        /// <summary>
        /// Only two actions are undone when a button turns red: OpenDoor, and only when HoldOpen is
        /// set, and ActivateLift. Removed blocks, unlocked doors and removed force fields stay as
        /// they are.
        /// </summary>
        public override void ExecutePushbuttonDeactivation(PushbuttonState pb)
        {
            if (string.Equals(pb.ActionType, "OpenDoor", StringComparison.OrdinalIgnoreCase))
            {
                if (pb.HoldOpen) 
                {
                    var doorWorldPos = new Vector2(pb.TargetDoorX * BlockSize, pb.TargetDoorY * BlockSize);
                    // The door is closed on this instance and then on every other instance, at the
                    // same world position and floor.
                    CloseDoorAtPosition(doorWorldPos, pb.TargetDoorFloor);
                    foreach (var kv in Renderer3D.GameInstances)
                    {
                        if (kv.Key != PlayerNumber)
                            kv.Value.CloseDoorAtPosition(doorWorldPos, pb.TargetDoorFloor);
                    }
                    Console.WriteLine($"[PUSHBUTTON] Released door at ({pb.TargetDoorX},{pb.TargetDoorY}) floor {pb.TargetDoorFloor}");
                }
            }
            else if (string.Equals(pb.ActionType, "ActivateLift", StringComparison.OrdinalIgnoreCase))
            {
                SetLiftActive(pb.TargetLiftX, pb.TargetLiftY, false);
                foreach (var kv in Renderer3D.GameInstances)
                {
                    if (kv.Key != PlayerNumber)
                        kv.Value.SetLiftActive(pb.TargetLiftX, pb.TargetLiftY, false);
                }
                Console.WriteLine($"[PUSHBUTTON] Deactivated lift at ({pb.TargetLiftX},{pb.TargetLiftY})");
            }
        }

        /// <summary>
        /// Looks for the elevator whose own cell matches the target. If none matches, it falls back
        /// to a horizontal elevator whose first Path point lies in that cell. Activating stamps
        /// TimerMs with Now; deactivating leaves the timer alone. No match means no change.
        /// </summary>
        public override void SetLiftActive(int targetX, int targetY, bool active)
        {
            // The division truncates, so any position inside the cell matches the target cell.
            var elevator = _elevators.FirstOrDefault(e => (int)(e.Position.X / BlockSize) == targetX && (int)(e.Position.Y / BlockSize) == targetY);
            if (elevator == null)
            {
                elevator = _elevators.FirstOrDefault(e => e.data.ContainsKey("Horizontal") && (bool)e.data["Horizontal"] && e.data.ContainsKey("Path") && (int)(((List<Vector2>)e.data["Path"])[0].X / BlockSize) == targetX && (int)(((List<Vector2>)e.data["Path"])[0].Y / BlockSize) == targetY);
            }
            if (elevator != null)
            {
                elevator.data["Active"] = active;
                if (active) elevator.data["TimerMs"] = Now;
            }
        }

        /// <summary>
        /// Only elevators currently on the player's floor count. A horizontal elevator counts
        /// whether or not it is active, while any other elevator counts only while Active is set.
        /// The player's cell from GetCellForPosition is compared directly with the elevator's
        /// Position.
        /// </summary>
        private bool IsPlayerOnElevatorPlatform()
        {
            Vector2 pCell = GetCellForPosition(this.PlayerPos);
            foreach (var elevator in _elevators)
            {
                if (CurrentFloor == (int)elevator.data["CurrentFloor"])
                {
                    if (elevator.data.ContainsKey("Horizontal") && (bool)elevator.data["Horizontal"])
                    {
                        if (pCell.X == elevator.Position.X && pCell.Y == elevator.Position.Y) return true;
                    }
                    else if (elevator.data.ContainsKey("Active") && (bool)elevator.data["Active"])
                    {
                        if (pCell.X == elevator.Position.X && pCell.Y == elevator.Position.Y) return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// On the current floor this edits the live collections; on another floor it edits that
        /// floor's stored FloorData. If no data exists for the floor, nothing changes.
        /// </summary>
        public override void RemoveBlockAtPosition(int targetX, int targetY, int targetFloor)
        {
            Vector2 pos = new Vector2(targetX * BlockSize, targetY * BlockSize);
            Dictionary<Vector2, Tile>? targetTileMap = null;
            Dictionary<Vector2, Entity>? targetBlocks = null;

            if (targetFloor == CurrentFloor)
            {
                targetTileMap = TileMap;
            }
            else if (Floors.TryGetValue(targetFloor, out var f)) { targetTileMap = f.TileMap; }
            if (targetTileMap != null && targetTileMap.ContainsKey(pos))
            {
                targetTileMap.Remove(pos);
            }
            if (targetFloor == CurrentFloor)
            {
                targetBlocks = Blocks;
            }
            else if (Floors.TryGetValue(targetFloor, out var f2)) { targetBlocks = f2.Blocks; }
            if (targetBlocks != null && targetBlocks.ContainsKey(pos))
            {
                targetBlocks.Remove(pos);
            }
        }

        // When an item is picked up, notify the ambushes of every running game.
        internal static void NotifyItemPickedUp(string itemId)
        {
            // An empty or null id is ignored. Only instances that are Game objects have ambushes
            // to notify.
            if (string.IsNullOrEmpty(itemId)) return;
            foreach (var kv in Renderer3D.GameInstances)
            {
                if (kv.Value is not Game g) continue;
                g.Ambushes.OnItemPickedUp(g.EnemyManager, itemId);
            }
        }

        /// <summary>
        /// Clears the tile at the cell, then removes ForceField entities lying within 1 unit of the
        /// cell's origin on each axis, which tolerates small offsets in the stored position. The
        /// floor is resolved the same way as in RemoveBlockAtPosition.
        /// </summary>
        public override void RemoveForceFieldAtPosition(int targetX, int targetY, int targetFloor)
        {
            Vector2 pos = new Vector2(targetX * BlockSize, targetY * BlockSize);
            Dictionary<Vector2, Tile>? targetTileMap = null;
            List<Entity>? targetEntities = null;
            if (targetFloor == CurrentFloor) { targetTileMap = TileMap; }
            else if (Floors.TryGetValue(targetFloor, out var f)) { targetTileMap = f.TileMap; }
            if (targetTileMap != null && targetTileMap.ContainsKey(pos)) { targetTileMap.Remove(pos); }
            if (targetFloor == CurrentFloor) { targetEntities = GameEntities; }
            else if (Floors.TryGetValue(targetFloor, out var f2)) { targetEntities = f2.GameEntities; }
            if (targetEntities != null)
            {
                targetEntities.RemoveAll(e => e.EntityType == "ForceField"
                    && Math.Abs(e.Position.X - pos.X) < 1 && Math.Abs(e.Position.Y - pos.Y) < 1);
            }
            // The ambush notice is sent even when no tile or entity was found, and it uses this
            // instance's EnemyManager.
            Ambushes.OnForceFieldRemoved(EnemyManager, targetFloor, targetX, targetY);
        }

        public override void UnlockDoorAtPosition(int targetX, int targetY, int targetFloor)
        {
            Vector2 pos = new Vector2(targetX * BlockSize, targetY * BlockSize);
            // The live Doors are used when the target is the current floor; otherwise the stored
            // floor's doors are used. No data, or no door at the cell, leaves everything
            // unchanged.
            Dictionary<Vector2, Entity>? doors = targetFloor == CurrentFloor ? Doors : (Floors.TryGetValue(targetFloor, out var f) ? f.Doors : null);
            if (doors != null && doors.TryGetValue(pos, out var door))
            {
                door.data["RequiredAccessCard"] = "";
            }
        }

        /// <summary>
        /// Acts only while the door is closing, which is also its resting closed state. It clears
        /// the lock and the pushbutton-only flag and marks the door PermanentlyOpen, so
        /// UpdateDoorAnimation opens it and never lets the auto-close timer shut it. A door that is
        /// already opening or open is left alone and raises no event.
        /// </summary>
        public override void OpenDoorAtPosition(Vector2 doorPos, int targetFloor)
        {
            Dictionary<Vector2, Entity>? targetDoors = targetFloor == CurrentFloor ? Doors : (Floors.TryGetValue(targetFloor, out var f) ? f.Doors : null);
            if (targetDoors != null && targetDoors.TryGetValue(doorPos, out var door))
            {
                if ((bool)door.data["Closing"] == true)
                {
                    door.data["Closing"] = false;
                    // Clearing Played lets the next animation step start the opening sounds.
                    door.data["Played"] = false;
                    door.data["Timer"] = 0.0;
                    door.data["RequiredAccessCard"] = "";
                    door.data["PushbuttonOnly"] = false;
                    door.data["PermanentlyOpen"] = true;
                    RaiseWorldEvent(new WorldEventState { EventType = "door_open", Floor = targetFloor, FromX = doorPos.X, FromY = doorPos.Y });
                }
            }
        }

        // Only these species take water damage; all others move through water without harm.
        private void UpdateWaterDamage()
        {
            // A null species counts as empty, which takes no damage. Matching is done on
            // lower-case text: a name containing "human" or "luminal", or equal to "xenohumanoid",
            // takes damage.
            string sp = (this.PlayerSpecies ?? "").ToLowerInvariant();
            bool takesWaterDamage = sp.Contains("human") || sp == "xenohumanoid" || sp.Contains("luminal");
            if (!takesWaterDamage) return;

            if (Buffs.IsActive("WaterResistance")) return;

            // Math.Floor snaps correctly for negative positions: X at -0.5 blocks gives cell -1,
            // where an int cast would give 0.
            Vector2 cell = new Vector2(
                Math.Floor(PlayerPos.X / BlockSize) * BlockSize,
                Math.Floor(PlayerPos.Y / BlockSize) * BlockSize);

            if (!WaterZoneMap.TryGetValue(cell, out string? waterType)) return;

            bool isFull = string.Equals(waterType, "WaterFull", StringComparison.OrdinalIgnoreCase);
            bool isShallow = string.Equals(waterType, "WaterShallow", StringComparison.OrdinalIgnoreCase);
            // Water types other than full or shallow, when present in the map, cause no damage.
            if (!isFull && !isShallow) return;

            // Special boots grant immunity to shallow water only.
            if (isShallow && Inventory.HasBootsEquipped) return;

            long now = Now;
            int intervalMs = isShallow ? 2000 : 1000; // 0.5 dmg/s shallow, 5 dmg/s full
            // One timestamp throttles both water types, so damage from one type can delay the
            // first hit after moving into the other.
            if (now - _lastWaterDamageMs < intervalMs) return;
            _lastWaterDamageMs = now;

            int damage = isShallow ? 1 : 5;
            // Bots are never pushed below 10% of max health, rounded down. With max 100 the floor
            // is 10: at 12 HP a full-water hit of 5 becomes 2, and at 10 HP it becomes 0, so the
            // method returns early.
            if (IsBotControlled)
            {
                int minBotHealth = (int)(Stats.MaxHealth * 0.1);
                if (Stats.CurrentHealth - damage < minBotHealth)
                {
                    damage = Math.Max(0, Stats.CurrentHealth - minBotHealth);
                }
            }
            if (damage <= 0) return;
            Stats.CurrentHealth -= damage;
            HudRenderer.SetPlayerHealth(PlayerNumber, Stats.CurrentHealth);
            PlayerState? ps = GameState.GetPlayerState(PlayerNumber);
            // The damage flash lasts 150 ms from this tick.
            if (ps != null) ps.DamageFlashUntilMs = now + 150;
            Console.WriteLine($"[WATER] Player {PlayerNumber} took {damage} water damage (HP: {Stats.CurrentHealth})");
            // Subscribers receive the player number and the health after damage.
            OnPlayerEnvironmentalDamage?.Invoke(PlayerNumber, Stats.CurrentHealth);
        }

        /// <summary>
        /// Adds an ItemBox at the cell to this instance's live entity list if none is there yet,
        /// then to each other instance whose current floor equals floor. Duplicates are detected by
        /// exact Position equality, so calling this again for the same cell adds nothing.
        /// </summary>
        private void EnsureItemBoxEntity(int floor, int cellX, int cellY)
        {
            Vector2 cellPos = new Vector2(cellX * BlockSize, cellY * BlockSize);
            foreach (var e in GameEntities)
            {
                if (e.EntityType == "ItemBox" && e.Position == cellPos) return;
            }
            GameEntities.Add(new Entity("ItemBox", cellPos));
            foreach (var kv in Renderer3D.GameInstances)
            {
                if (kv.Key == this.PlayerNumber) continue;
                GameEngineBase engine = kv.Value;
                if (engine.CurrentFloor != floor) continue;
                bool exists = false;
                foreach (var e in engine.GameEntities) { if (e.EntityType == "ItemBox" && e.Position == cellPos) { exists = true; break; } }
                if (!exists) engine.GameEntities.Add(new Entity("ItemBox", cellPos));
            }
        }

        // When a block moves between floors, mirror the box entity off the origin (so
        // cross-floor players also see the pushed block move) and onto the target.
        private void MoveItemBoxEntity(int fromFloor, int toFloor, int cellX, int cellY)
        {
            // The box keeps the same cell coordinates on both floors. For each floor the live list
            // is used when it is the current floor, and the stored snapshot otherwise. The add
            // checks for an existing box first, so a repeated move does not create duplicates.
            Vector2 cellPos = new Vector2(cellX * BlockSize, cellY * BlockSize);
            if (fromFloor == CurrentFloor)
            {
                GameEntities.RemoveAll(e => e.EntityType == "ItemBox" && e.Position == cellPos);
            }
            else if (Floors.TryGetValue(fromFloor, out var f))
            {
                f.GameEntities.RemoveAll(e => e.EntityType == "ItemBox" && e.Position == cellPos);
            }
            if (toFloor == CurrentFloor)
            {
                if (!GameEntities.Any(e => e.EntityType == "ItemBox" && e.Position == cellPos))
                    GameEntities.Add(new Entity("ItemBox", cellPos));
            }
            else if (Floors.TryGetValue(toFloor, out var t))
            {
                if (!t.GameEntities.Any(e => e.EntityType == "ItemBox" && e.Position == cellPos))
                    t.GameEntities.Add(new Entity("ItemBox", cellPos));
            }
            // Every other instance gets the same removal and add, each resolving the floors
            // against its own CurrentFloor.
            foreach (var kv in Renderer3D.GameInstances)
            {
                if (kv.Key == this.PlayerNumber) continue;
                GameEngineBase engine = kv.Value;
                if (fromFloor == engine.CurrentFloor)
                    engine.GameEntities.RemoveAll(e => e.EntityType == "ItemBox" && e.Position == cellPos);
                else if (engine.Floors.TryGetValue(fromFloor, out var ef))
                    ef.GameEntities.RemoveAll(e => e.EntityType == "ItemBox" && e.Position == cellPos);
                if (toFloor == engine.CurrentFloor)
                {
                    if (!engine.GameEntities.Any(e => e.EntityType == "ItemBox" && e.Position == cellPos))
                        engine.GameEntities.Add(new Entity("ItemBox", cellPos));
                }
                else if (engine.Floors.TryGetValue(toFloor, out var et))
                {
                    if (!et.GameEntities.Any(e => e.EntityType == "ItemBox" && e.Position == cellPos))
                        et.GameEntities.Add(new Entity("ItemBox", cellPos));
                }
            }
        }

        /// <summary>
        /// The 200-unit radius only decides whether door sounds play; the animation runs regardless
        /// of distance.
        /// </summary>
        private bool IsDoorInRange(Entity door)
        {
            return door.Position.Dist(this.PlayerPos) < 200;
        }

        /// <summary>
        /// Advances one door a single step per call. The offset moves 2 units per step between 0
        /// (closed) and 64 (open), so a full swing takes 32 calls. Played makes the sounds start
        /// once per phase. The loop tag includes the player number, so each instance's looping
        /// sound can be stopped on its own.
        /// </summary>
        private void UpdateDoorAnimation(Entity door)
        {
            bool closing = (bool)door.data["Closing"];
            bool played = (bool)door.data["Played"];
            // Doors of the DOOR class slide along OffSetX; every other door type slides along
            // OffSetY.
            string offsetKey = Entities.GetEntity(door.EntityType).Type == EntityType.EntityClass.DOOR ? "OffSetX" : "OffSetY";
            string loopTag = $"doortrans_{door.Position.X}_{door.Position.Y}_{this.PlayerNumber}";

            if (closing)
            {
                double doorOffset = (double)door.data[offsetKey];
                if (played == false && doorOffset > 0 && IsDoorInRange(door))
                {
                    Common.Rendering.SfxPlayer.PlayLooping(DoorTransSound, loopTag);
                    door.data["Played"] = true;
                }
                if (doorOffset > 0)
                {
                    // On reaching 0 the looping sound stops and the end sound plays if the player
                    // is in range. The door then stays in the closing state until something opens
                    // it.
                    doorOffset -= 2;
                    if (doorOffset <= 0)
                    {
                        doorOffset = 0;
                        Common.Rendering.SfxPlayer.StopLooping(loopTag);
                        if (IsDoorInRange(door))
                            Common.Rendering.SfxPlayer.Play(DoorEndSound);
                    }
                }
                door.data[offsetKey] = doorOffset;
            }
            else
            {
                double doorOffset = (double)door.data[offsetKey];
                // The start sound plays together with the loop, but only once per opening, because
                // Played is set right after.
                if (played == false && doorOffset < 64 && IsDoorInRange(door))
                {
                    Common.Rendering.SfxPlayer.Play(DoorStartSound);
                    Common.Rendering.SfxPlayer.PlayLooping(DoorTransSound, loopTag);
                    door.data["Played"] = true;
                }
                if (doorOffset < 64)
                {
                    doorOffset += 2;
                    if (doorOffset >= 64)
                    {
                        doorOffset = 64;
                        Common.Rendering.SfxPlayer.StopLooping(loopTag);
                    }
                }
                else
                {
                    // Timer is stored as a double but counts whole steps while the door stays
                    // fully open.
                    int t = (int)(double)door.data["Timer"];
                    t++;
                    door.data["Timer"] = (double)t;
                    bool permanentlyOpen = door.data.ContainsKey("PermanentlyOpen") && (bool)door.data["PermanentlyOpen"];
                    // Closing begins on the 256th step spent fully open. Resetting Played lets the
                    // closing branch start its loop sound.
                    if (t > 255 && !permanentlyOpen)
                    {
                        door.data["Closing"] = true;
                        door.data["Played"] = false;
                    }
                }
                door.data[offsetKey] = doorOffset;
            }
        }

        /// <summary>
        /// The answer depends only on whether stored data exists for the floor directly below the
        /// current one.
        /// </summary>
        public override bool HasFloorBelow(Vector2 worldPos)
        {
            int belowFloor = CurrentFloor - 1;
            if (!Floors.TryGetValue(belowFloor, out var belowData)) return false;
            return true; // allow access even if there is a wall block or not
        }

        /// <summary>
        /// Snaps to a cell by subtracting the remainder. For negative positions C# % gives a
        /// negative remainder, so this rounds toward zero rather than down.
        /// </summary>
        public override bool FloorBelowHasWall(Vector2 worldPos)
        {
            int belowFloor = CurrentFloor - 1;
            if (!Floors.TryGetValue(belowFloor, out var belowData)) return false;
            Vector2 cell = new Vector2(
                worldPos.X - (worldPos.X % BlockSize),
                worldPos.Y - (worldPos.Y % BlockSize));
            // Either a wall tile or a block entity in that cell of the stored floor below counts
            // as a wall.
            return belowData.TileMap.ContainsKey(cell) || belowData.Blocks.ContainsKey(cell);
        }

        public override bool FloorAboveHasWall(Vector2 worldPos)
        {
            // Mirrors FloorBelowHasWall, using the stored data for CurrentFloor + 1.
            int aboveFloor = CurrentFloor + 1;
            if (!Floors.TryGetValue(aboveFloor, out var aboveData)) return false;
            Vector2 cell = new Vector2(
                worldPos.X - (worldPos.X % BlockSize),
                worldPos.Y - (worldPos.Y % BlockSize));
            return aboveData.TileMap.ContainsKey(cell) || aboveData.Blocks.ContainsKey(cell);
        }

        // Public accessor for a floor's data snapshot.
        public override FloorData? GetFloorData(int floor)
        {
            return Floors.TryGetValue(floor, out var fd) ? fd : null;
        }

        /// <summary>
        /// A cell is a gap when the live current floor has neither a wall tile nor a block there.
        /// It uses the same toward-zero cell snapping as the floor-wall checks.
        /// </summary>
        public override bool IsGapOnCurrentFloor(Vector2 worldPos)
        {
            Vector2 cell = new Vector2(
                worldPos.X - (worldPos.X % BlockSize),
                worldPos.Y - (worldPos.Y % BlockSize));
            return !TileMap.ContainsKey(cell) && !Blocks.ContainsKey(cell);
        }

        /// <summary>
        /// Runs on every instance, this one included. It matches boxes by the cell they fall in
        /// rather than by exact position, and skips any instance with no data for the floor.
        /// </summary>
        private void RemoveItemBoxEntity(int floor, int cellX, int cellY)
        {
            foreach (var kv in Renderer3D.GameInstances)
            {
                GameEngineBase engine = kv.Value;
                List<Entity>? targetEntities;
                if (engine.CurrentFloor == floor) targetEntities = engine.GameEntities;
                else if (engine.Floors.TryGetValue(floor, out var f)) targetEntities = f.GameEntities;
                else continue;

                targetEntities.RemoveAll(e =>
                    e.EntityType == "ItemBox" &&
                    (int)(e.Position.X / BlockSize) == cellX &&
                    (int)(e.Position.Y / BlockSize) == cellY);

                // Also remove from the stored floor snapshot.
                if (engine.CurrentFloor == floor && engine.Floors.TryGetValue(floor, out var fd))
                {
                    fd.GameEntities.RemoveAll(e =>
                        e.EntityType == "ItemBox" &&
                        (int)(e.Position.X / BlockSize) == cellX &&
                        (int)(e.Position.Y / BlockSize) == cellY);
                }
            }
        }

        /// <summary>
        /// Replaces this floor's stored entry with new containers holding the same Tile and Entity
        /// objects, which stay shared between live and stored. Later additions or removals in the
        /// live collections do not reach the snapshot until this runs again.
        /// </summary>
        public void SaveCurrentFloor()
        {
            Floors[CurrentFloor] = new FloorData
            {
                TileMap = new Dictionary<Vector2, Tile>(TileMap),
                Doors = new Dictionary<Vector2, Entity>(Doors),
                Blocks = new Dictionary<Vector2, Entity>(Blocks),
                GameEntities = new List<Entity>(GameEntities),
                FloorTextureMap = new Dictionary<Vector2, string>(FloorTextureMap),
                CeilingTextureMap = new Dictionary<Vector2, string>(CeilingTextureMap),
                WaterZoneMap = new Dictionary<Vector2, string>(WaterZoneMap),
                WallDecorations = new HashSet<Vector2>(WallDecorations),
                WallDecorationsExit = new HashSet<Vector2>(WallDecorationsExit),
            };
        }

        /// <summary>
        /// Builds one record per elevator, in _elevators order. Active is saved as false when the
        /// key is absent.
        /// </summary>
        public List<ElevatorSaveData> GetElevatorSaveData()
        {
            var list = new List<ElevatorSaveData>();
            foreach (var e in _elevators)
            {
                list.Add(new ElevatorSaveData
                {
                    PositionX = e.Position.X,
                    PositionY = e.Position.Y,
                    CurrentFloor = (int)e.data["CurrentFloor"],
                    Direction = (int)e.data["Direction"],
                    MinFloor = (int)e.data["MinFloor"],
                    MaxFloor = (int)e.data["MaxFloor"],
                    Active = e.data.ContainsKey("Active") && (bool)e.data["Active"]
                });
            }
            return list;
        }
    }
}
