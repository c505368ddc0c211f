/*
 * Keeps a game instance's floor-based mechanisms in step: floor switching, vertical and horizontal
 * elevators, floor buttons, push blocks, pushbuttons and bridges. Each instance holds live
 * collections for the floor it is on and per-floor stored data in Floors. Most methods use the
 * live collection when the target floor equals CurrentFloor and the stored one otherwise. Changes
 * made here are written directly into the other instances in Renderer3D.GameInstances, skipping
 * this instance's PlayerNumber, and some are also announced through RaiseWorldEvent. The save-data
 * methods flatten state into records for protocol sync, and the restore methods write server-sent
 * records back. UpdateElevators and CheckFloorButtons are per-tick checks driven by Now and by who
 * or what stands on each cell.
 */
namespace Common;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Common.Items;
using Common.Rendering;
using Common.Enemies;

public partial class Game : GameEngineBase
{
    // Restore elevator state without full spawn (for client sync)
    public void RestoreElevatorState(System.Collections.Generic.List<Common.SaveSystem.ElevatorSaveData> saveData)
    {
        // Each record is matched to at most one local elevator: the first whose world position is
        // within 1.0 of the saved X and Y on both axes. Records with no match are skipped. Only
        // the five state keys are overwritten, so TimerMs, visuals and floor textures are left as
        // they are.
        foreach (var data in saveData)
        {
            // Find elevator by position
            var elev = _elevators.FirstOrDefault(e =>
                Math.Abs(e.Position.X - data.PositionX) < 1.0 &&
                Math.Abs(e.Position.Y - data.PositionY) < 1.0);

            if (elev != null)
            {
                // The values are stored boxed in the data dictionary. UpdateElevators and
                // CheckStepOnElevator later unbox CurrentFloor and Direction as int and Active as
                // bool, so these record fields feed those casts directly.
                elev.data["CurrentFloor"] = data.CurrentFloor;
                elev.data["Direction"] = data.Direction;
                elev.data["MinFloor"] = data.MinFloor;
                elev.data["MaxFloor"] = data.MaxFloor;
                elev.data["Active"] = data.Active;
            }
        }
    }

    // Extract PushBlock position/floor data for protocol sync
    public System.Collections.Generic.List<Common.SaveSystem.PushBlockSaveData> GetPushBlockSaveData()
    {
        var result = new System.Collections.Generic.List<Common.SaveSystem.PushBlockSaveData>();

        // Push blocks on the floor the player is on come from the live Blocks map and are tagged
        // with CurrentFloor. Positions are the world-space keys of the map, not cell indices.
        foreach (var kvp in Blocks)
        {
            if (kvp.Value.EntityType == "PushBlock")
                result.Add(new() { Floor = CurrentFloor, PositionX = kvp.Key.X, PositionY = kvp.Key.Y });
        }

        foreach (var floorKvp in Floors)
        {
            // The current floor's stored copy is skipped because the live map above already covers
            // it. Including both would list that floor twice, and the stored copy can differ from
            // the live one since SwitchToFloor made them separate collections.
            if (floorKvp.Key == CurrentFloor) continue;
            foreach (var kvp in floorKvp.Value.Blocks)
            {
                if (kvp.Value.EntityType == "PushBlock")
                    result.Add(new() { Floor = floorKvp.Key, PositionX = kvp.Key.X, PositionY = kvp.Key.Y });
            }
        }

        return result;
    }

    // Extract pushbutton state for protocol sync
    public System.Collections.Generic.List<Common.SaveSystem.PushbuttonSaveData> GetPushbuttonSaveData()
    {
        var result = new System.Collections.Generic.List<Common.SaveSystem.PushbuttonSaveData>();
        // Every list in Pushbuttons is flattened into one record per button. Each record carries
        // the button's own Floor, X and Y, so buttons on all floors are included whatever key they
        // are stored under.
        foreach (var kvp in Pushbuttons)
        {
            foreach (var pb in kvp.Value)
            {
                result.Add(new() { Floor = pb.Floor, X = pb.X, Y = pb.Y, IsGreen = pb.IsGreen });
            }
        }
        return result;
    }

    /// <summary>
    /// Static because _placedBridges is read without an instance, so the list is shared by every
    /// Game in the process. The result has one record per placed bridge, in list order.
    /// </summary>
    public static System.Collections.Generic.List<Common.SaveSystem.BridgeSaveData> GetBridgeSaveData()
    {
        var result = new System.Collections.Generic.List<Common.SaveSystem.BridgeSaveData>();
        foreach (var (floor, x, y) in _placedBridges)
        {
            result.Add(new() { Floor = floor, PositionX = x, PositionY = y });
        }
        return result;
    }

    // Restore bridge state from server
    public void RestoreBridges(System.Collections.Generic.List<Common.SaveSystem.BridgeSaveData> bridges)
    {
        // The shared list is emptied first so the server's list fully replaces it. An empty input
        // leaves no recorded bridges, while textures painted earlier stay in the maps.
        _placedBridges.Clear();
        foreach (var b in bridges)
        {
            var pos = new Vector2(b.PositionX, b.PositionY);
            // The bridge is recorded even when its floor is unknown. Only the texture step depends
            // on the floor existing: it uses the live FloorTextureMap for the current floor and
            // the stored map otherwise.
            _placedBridges.Add((b.Floor, b.PositionX, b.PositionY));
            // If on current floor, restore texture
            if (b.Floor == CurrentFloor)
                FloorTextureMap[pos] = "ElevatorPlatform";
            else if (Floors.TryGetValue(b.Floor, out var fd))
                fd.FloorTextureMap[pos] = "ElevatorPlatform";
        }
    }

    // Restore PushBlock positions from server (handles pushes by other players)
    public void RestorePushBlocks(System.Collections.Generic.List<Common.SaveSystem.PushBlockSaveData> pushBlocks)
    {
        // Remove all PushBlocks on all floors before applying the authoritative server state
        foreach (var pos in Blocks.Where(kvp => kvp.Value.EntityType == "PushBlock").Select(kvp => kvp.Key).ToList())
        {
            // ToList above snapshots the keys so the dictionary can be modified inside the loop.
            // The TileMap entry at the same position is removed only when its tile is also a
            // PushBlock, so another tile kind under that key is kept.
            Blocks.Remove(pos);
            if (TileMap.ContainsKey(pos) && TileMap[pos].Type == "PushBlock")
                TileMap.Remove(pos);
        }
        foreach (var floorKvp in Floors)
        {
            // Every stored floor is cleared the same way, including any stored copy of the current
            // floor, so no PushBlock remains anywhere before the server list is applied.
            foreach (var pos in floorKvp.Value.Blocks.Where(kvp => kvp.Value.EntityType == "PushBlock").Select(kvp => kvp.Key).ToList())
            {
                floorKvp.Value.Blocks.Remove(pos);
                if (floorKvp.Value.TileMap.ContainsKey(pos) && floorKvp.Value.TileMap[pos].Type == "PushBlock")
                    floorKvp.Value.TileMap.Remove(pos);
            }
        }

        // Place PushBlocks from server state
        foreach (var pb in pushBlocks)
        {
            // Server positions are used directly as world-space keys. Records for the current
            // floor go to the live maps, records for floors in Floors go to that floor's stored
            // maps, and records for any other floor are dropped. Two records with the same floor
            // and position collapse into one block.
            var pos = new Vector2(pb.PositionX, pb.PositionY);
            if (pb.Floor == CurrentFloor)
            {
                Blocks[pos] = new Entity("PushBlock", pos);
                TileMap[pos] = new Tile("PushBlock", pos);
            }
            else if (Floors.TryGetValue(pb.Floor, out var fd))
            {
                fd.Blocks[pos] = new Entity("PushBlock", pos);
                fd.TileMap[pos] = new Tile("PushBlock", pos);
            }
        }
    }

    // Restore pushbutton states from server (lever activations by other players)
    public void RestorePushbuttonStates(System.Collections.Generic.List<Common.SaveSystem.PushbuttonSaveData> states)
    {
        // Each state updates at most one button: the first in any list whose Floor, X and Y all
        // match. States with no match are ignored. Only IsGreen changes here; floor textures and
        // pushbutton actions are not touched.
        foreach (var state in states)
        {
            // Find the matching pushbutton
            foreach (var kvp in Pushbuttons)
            {
                var pb = kvp.Value.FirstOrDefault(p => p.Floor == state.Floor && p.X == state.X && p.Y == state.Y);
                if (pb != null)
                {
                    pb.IsGreen = state.IsGreen;
                    // The break leaves the scan over Pushbuttons once a button is found, so later
                    // lists are not searched for a second match.
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Does nothing for a floor missing from Floors. SaveCurrentFloor runs before CurrentFloor
    /// changes, so it still sees the floor being left. The live collections are then rebuilt as new
    /// collections from the target floor's stored data. Adding or removing entries later does not
    /// alter Floors[floor], but the Entity objects inside are shared by both.
    /// </summary>
    public override void SwitchToFloor(int floor, bool preservePosition = false)
{
    if (!Floors.ContainsKey(floor))
        return;
    
    SaveCurrentFloor();
    CurrentFloor = floor;
    
    var targetFloorData = Floors[floor];
    TileMap = new Dictionary<Vector2, Tile>(targetFloorData.TileMap);
    Doors = new Dictionary<Vector2, Entity>(targetFloorData.Doors);
    Blocks = new Dictionary<Vector2, Entity>(targetFloorData.Blocks);
    GameEntities = new List<Entity>(targetFloorData.GameEntities);
    FloorTextureMap = new Dictionary<Vector2, string>(targetFloorData.FloorTextureMap);
    CeilingTextureMap = new Dictionary<Vector2, string>(targetFloorData.CeilingTextureMap);
    WaterZoneMap = new Dictionary<Vector2, string>(targetFloorData.WaterZoneMap);
    WallDecorations = new HashSet<Vector2>(targetFloorData.WallDecorations);
    WallDecorationsExit = new HashSet<Vector2>(targetFloorData.WallDecorationsExit);
    
    // Only move player to stairs if NOT preserving position (e.g., cliff fall)
    if (!preservePosition)
    {
        // Move player to stairs
        foreach (var entity in GameEntities)
        {
            // Without preservePosition, the player goes to the centre of the first StairDown or
            // StairUp entity in list order. With BlockSize 64 and a stair at (128, 192), that is
            // (160, 224). If the floor has no stairs, the position is kept.
            if (entity.EntityType == "StairDown" || entity.EntityType == "StairUp")
            {
                PlayerPos = new Vector2(entity.Position.X + BlockSize / 2.0, entity.Position.Y + BlockSize / 2.0);
                break;
            }
        }
    }
    
    // Update sky for room
    roomSkyManager.CurrentFloor = floor;
    UpdateCurrentSkyTexture();
    
    Console.WriteLine($"[FLOOR] Player {PlayerNumber} switched to floor {floor}{(preservePosition ? " (cliff fall)" : "")}");
}
    
    /// <summary>
    /// Activates a step-triggered vertical elevator when the local player stands on its cell. The
    /// result of GetCellForPosition is compared directly with the elevator's world Position. The
    /// elevator must be inactive, have TriggerOnStep set and currently sit on the player's floor. A
    /// missing TriggerOnStep or Active key counts as false.
    /// </summary>
    private void CheckStepOnElevator()
    {
        var cell = GetCellForPosition(PlayerPos);
        
        foreach (var elev in _elevators)
        {
            if (cell.X == elev.Position.X && cell.Y == elev.Position.Y)
            {
                bool isTriggerOnStep = elev.data.ContainsKey("TriggerOnStep") && (bool)elev.data["TriggerOnStep"];
                if (isTriggerOnStep)
                {
                    bool active = elev.data.ContainsKey("Active") && (bool)elev.data["Active"];
                    if (!active)
                    {
                        // CurrentFloor has no missing-key guard, so it must exist as a boxed int
                        // or the cast throws.
                        int currentFloor = (int)elev.data["CurrentFloor"];
                        if (CurrentFloor == currentFloor)
                        {
                            elev.data["Active"] = true;
                            // TimerMs is set to Now rather than 0, so UpdateElevators counts
                            // IntervalMs from this moment and the first floor change comes one
                            // interval after stepping on.
                            elev.data["TimerMs"] = Now;
                            
                            // Cell indices in world space via BlockSize, not screen coordinates
                            int elevCellX = (int)(elev.Position.X / BlockSize);
                            int elevCellY = (int)(elev.Position.Y / BlockSize);
                            
                            Console.WriteLine($"[ELEVATOR] Step-on activation at ({elevCellX},{elevCellY}) by player {PlayerNumber}");

                            // Activate the lift on the other players' instances
                            foreach (var kvp in Renderer3D.GameInstances)
                            {
                                // Peers receive cell indices, not world coordinates. The local
                                // instance is skipped because it was already activated above.
                                if (kvp.Key != PlayerNumber)
                                {
                                    kvp.Value.SetLiftActive(elevCellX, elevCellY, true);
                                }
                            }
                            
                            RaiseWorldEvent(new Common.Protocol.WorldEventState
                            {
                                EventType = "elevator_activate",
                                Floor = CurrentFloor,
                                CellX = elevCellX,
                                CellY = elevCellY
                            });
                            // At most one elevator is activated per call; the return also ends the
                            // scan after the first match.
                            return;
                        }
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// Checks floor buttons only on the floor the local player is on, and acts only on a change. An
    /// unoccupied red button that becomes occupied turns green and runs its action once; a green
    /// one that empties turns red and runs its deactivation. A button already in the matching state
    /// does nothing, so actions are not repeated every tick. The dictionary key is the button's
    /// world position, used both for occupancy and as the texture key.
    /// </summary>
    private void CheckFloorButtons()
    {
        foreach (var kvp in Floorbuttons)
        {
            var pos = kvp.Key;
            foreach (var fb in kvp.Value)
            {
                if (fb.Floor == CurrentFloor)
                {
                    bool occupied = IsFloorButtonOccupied(pos, fb.Floor, fb.RequiresPlayer);

                    // For paired floorbuttons, also check partner plate occupancy
                    if (occupied && fb.PartnerFloor >= 0)
                    {
                        // A paired button counts as occupied only when both its own plate and its
                        // partner plate are occupied. A PartnerFloor below zero means the button
                        // has no partner.
                        occupied = IsPartnerPlateOccupied(fb);
                    }

                    if (occupied && !fb.IsGreen)
                    {
                        fb.IsGreen = true;
                        FloorTextureMap[pos] = "FloorButtonGreen";
                        // The colour is set and the action runs before peers are synced and the
                        // world event is raised. In the event, IntValue 1 marks a press and 0 a
                        // release.
                        ExecutePushbuttonAction(fb);
                        SyncFloorButtonState(pos, fb);  // Sync to all players' Floorbuttons
                        Console.WriteLine($"[FLOORBUTTON] Activated at ({fb.X},{fb.Y}) floor {fb.Floor}");
                        RaiseWorldEvent(new Common.Protocol.WorldEventState { EventType = "floorbutton", CellX = fb.X, CellY = fb.Y, Floor = fb.Floor, IntValue = 1 });
                    }
                    else if (!occupied && fb.IsGreen)
                    {
                        fb.IsGreen = false;
                        FloorTextureMap[pos] = "FloorButtonRed";
                        ExecutePushbuttonDeactivation(fb);
                        SyncFloorButtonState(pos, fb);  // Sync to all players' Floorbuttons
                        Console.WriteLine($"[FLOORBUTTON] Deactivated at ({fb.X},{fb.Y}) floor {fb.Floor}");
                        RaiseWorldEvent(new Common.Protocol.WorldEventState { EventType = "floorbutton", CellX = fb.X, CellY = fb.Y, Floor = fb.Floor, IntValue = 0 });
                    }
                }
            }
        }
    }
    
/// <summary>
/// PartnerX and PartnerY are cell indices, turned into the world position IsFloorButtonOccupied
/// expects. With BlockSize 64, a partner at (3, 5) becomes (192, 320). The partner plate may lie on
/// another floor and uses the same RequiresPlayer rule as this button.
/// </summary>
private bool IsPartnerPlateOccupied(PushbuttonState fb)
    {
        Vector2 partnerPos = new Vector2(fb.PartnerX * BlockSize, fb.PartnerY * BlockSize);
        return IsFloorButtonOccupied(partnerPos, fb.PartnerFloor, fb.RequiresPlayer);
    }

    /// <summary>
    /// Returns true as soon as anything is found. It checks the local player first, then players of
    /// other instances, then, unless playersOnly is set, enemies, push blocks and item boxes. pos
    /// must be a cell-aligned world position, because the player checks compare the player's cell
    /// with it exactly. cellX and cellY are the truncated cell indices used by the later checks.
    /// </summary>
    private bool IsFloorButtonOccupied(Vector2 pos, int floor, bool playersOnly = false)
    {
        int cellX = (int)(pos.X / BlockSize);
        int cellY = (int)(pos.Y / BlockSize);

        Vector2 ourPlayerCell = GetCellForPosition(PlayerPos);
        
        // The floor must match too, so a player on the same cell of a different floor does not
        // press the plate.
        if (ourPlayerCell.X == pos.X && ourPlayerCell.Y == pos.Y && CurrentFloor == floor)
            return true;
        
        foreach (var kvp in Common.Rendering.Renderer3D.GameInstances)
        {
            if (kvp.Key != PlayerNumber)
            {
                GameEngineBase otherGame = kvp.Value;
                // The other player's cell is computed with this instance's GetCellForPosition and
                // paired with the other instance's CurrentFloor.
                Vector2 otherPlayerCell = GetCellForPosition(otherGame.PlayerPos);

                if (otherPlayerCell.X == pos.X && otherPlayerCell.Y == pos.Y && otherGame.CurrentFloor == floor)
                    return true;
            }
        }

        // If playersOnly is true, do not count enemies, push blocks, or item boxes for plate detection
        if (playersOnly)
            return false;

        // Check enemies via EnemyManager
        if (EnemyManager != null)
        {
            var enemies = EnemyManager.GetEnemiesOnFloor(floor);
            foreach (var enemy in enemies)
            {
                // Enemies are matched by truncated cell index, so any point inside the cell
                // counts. With BlockSize 64, an enemy at (200.5, 70) is in cell (3, 1).
                int enemyCellX = (int)(enemy.Position.X / BlockSize);
                int enemyCellY = (int)(enemy.Position.Y / BlockSize);
                if (enemyCellX == cellX && enemyCellY == cellY)
                    return true;
            }
        }

        // Check PushBlocks
        var blockPos = new Vector2(cellX * BlockSize, cellY * BlockSize);
        // Blocks is checked in the live map for the current floor and in the stored map otherwise.
        Dictionary<Vector2, Entity>? blockMap = floor == CurrentFloor
            ? Blocks
            : (Floors.TryGetValue(floor, out var blockFloorData) ? blockFloorData.Blocks : null);
        // The key is rebuilt from the cell indices so it matches a block stored at the cell's
        // corner. The stored floor map is used when the floor is not the current one, and a floor
        // absent from Floors has no blocks.
        if (blockMap != null && blockMap.ContainsKey(blockPos) && blockMap[blockPos].EntityType == "PushBlock")
        {
            return true;
        }

        // Item boxes count as occupying floor buttons
        if (ItemBoxes.HasBox(floor, cellX, cellY))
            return true;
                
        return false;
    }
    
    /// <summary>
    /// Copies one floor button's IsGreen and texture into every other instance. The peer's button
    /// is found under the same world-position key and must have the same Floor; if either lookup
    /// fails, that peer is skipped. The peer's own action or deactivation is not run here.
    /// </summary>
    private void SyncFloorButtonState(Vector2 pos, PushbuttonState fb)
    {
        foreach (var kvp in Common.Rendering.Renderer3D.GameInstances)
        {
            if (kvp.Key != PlayerNumber)
            {
                GameEngineBase otherGame = kvp.Value;

                if (otherGame.Floorbuttons.TryGetValue(pos, out var otherFloorbuttons))
                {
                    var otherFb = otherFloorbuttons.FirstOrDefault(f => f.Floor == fb.Floor);
                    if (otherFb != null)
                    {
                        otherFb.IsGreen = fb.IsGreen;
                        // The peer's texture map for the button's floor is updated so the colour
                        // shows without waiting for a server round trip.
                        Dictionary<Vector2, string>? otherTextures = otherGame.CurrentFloor == fb.Floor
                            ? otherGame.FloorTextureMap
                            : (otherGame.Floors.TryGetValue(fb.Floor, out var otherFloorData) ? otherFloorData.FloorTextureMap : null);
                        // A peer whose stored floors lack the button's floor gets the state change
                        // but no texture update.
                        if (otherTextures != null)
                            otherTextures[pos] = fb.IsGreen ? "FloorButtonGreen" : "FloorButtonRed";
                    }
                }
            }
        }
    }
    
/// <summary>
/// Advances every active elevator once per call. Horizontal ones are handed to
/// UpdateHorizontalElevator. Vertical ones change floor by Direction each time IntervalMs has
/// passed since TimerMs. They then carry the local player, enemies and item boxes on their cell and
/// push the new state to the other instances. A TimerMs of 0 only starts the timer, so no move
/// happens on that call.
/// </summary>
private void UpdateElevators()
{
    long now = Now;
    
    foreach (var elev in _elevators)
    {
        bool active = elev.data.ContainsKey("Active") && (bool)elev.data["Active"];
        if (active)
        {
            bool isHorizontal = elev.data.ContainsKey("Horizontal") && (bool)elev.data["Horizontal"];
            if (isHorizontal)
            {
                UpdateHorizontalElevator(elev, now);
                continue;
            }
            
            // These casts need TimerMs and IntervalMs stored as long and CurrentFloor and
            // Direction as int; a missing key or another boxed type throws.
            long timerMs = (long)elev.data["TimerMs"];
            long intervalMs = (long)elev.data["IntervalMs"];
            int currentFloor = (int)elev.data["CurrentFloor"];
            int dir = (int)elev.data["Direction"];
            
            long elapsed = now - timerMs;
            
            // Handle timer == 0 case (first update after activation)
            if (timerMs == 0)
            {
                elev.data["TimerMs"] = now;
                // Do not move this frame, just initialize the timer
            }
            else if (elapsed >= intervalMs)
            {
                // TimerMs is reset before the bounds checks, so an elevator that cannot move still
                // waits a full interval before trying again.
                elev.data["TimerMs"] = now;
                
                int minFloor = (int)elev.data["MinFloor"];
                int maxFloor = (int)elev.data["MaxFloor"];
                
                int newFloor = currentFloor + dir;
                
                // Handle floor bounds
                if (newFloor < minFloor || newFloor > maxFloor)
                {
                    // At an end the direction reverses. With MinFloor 0, MaxFloor 2, CurrentFloor
                    // 2 and Direction 1, newFloor 3 is out of range, so Direction becomes -1 and
                    // the elevator goes to floor 1.
                    dir = -dir;
                    newFloor = currentFloor + dir;
                    elev.data["Direction"] = dir;
                }
                
                if (newFloor < minFloor || newFloor > maxFloor)
                {
                    // Both directions are out of range when MinFloor equals MaxFloor. Direction is
                    // flipped back to its value at the start of this update and the elevator stays
                    // put. With Min and Max 1, Direction 1 becomes -1 above and is set back to 1
                    // here.
                    elev.data["Direction"] = -dir;
                    continue;
                }
                
                int oldFloor = currentFloor;
                elev.data["CurrentFloor"] = newFloor;
                
                // Visuals are updated before anyone is moved, using the old and new floor numbers.
                UpdateElevatorVisuals(elev, oldFloor, newFloor);
                
                Vector2 playerCell = GetCellForPosition(PlayerPos);
                // The player is carried only when standing on the elevator cell on the floor it
                // just left. Passing preservePosition true keeps the player's coordinates instead
                // of moving them to the stairs.
                if (playerCell.X == elev.Position.X && playerCell.Y == elev.Position.Y && CurrentFloor == oldFloor)
                {
                    if (Floors.ContainsKey(newFloor) || newFloor == 0)
                    {
                        SwitchToFloor(newFloor, true);
                        Console.WriteLine($"[ELEVATOR] Player {PlayerNumber} moved from floor {oldFloor} to {newFloor}");
                    }
                }
                
                // Move enemies on the elevator cell
                if (EnemyManager != null)
                {
                    int elevCellX = (int)(elev.Position.X / BlockSize);
                    int elevCellY = (int)(elev.Position.Y / BlockSize);
                    // Enemies keep their position and only change CurrentFloor; the list is
                    // fetched for oldFloor.
                    var enemies = EnemyManager.GetEnemiesOnFloor(oldFloor);
                    foreach (var enemy in enemies)
                    {
                        int enemyCellX = (int)(enemy.Position.X / BlockSize);
                        int enemyCellY = (int)(enemy.Position.Y / BlockSize);
                        if (enemyCellX == elevCellX && enemyCellY == elevCellY)
                        {
                            enemy.CurrentFloor = newFloor;
                            Console.WriteLine($"[ELEVATOR] Enemy moved from floor {oldFloor} to {newFloor}");
                        }
                    }
                }

                // Move ItemBoxes along with elevator
                int elevCellX2 = (int)(elev.Position.X / BlockSize);
                int elevCellY2 = (int)(elev.Position.Y / BlockSize);
                // Item boxes on the cell are moved in ItemBoxes first, then in the entity lists
                // used for 3D rendering.
                if (ItemBoxes.HasBox(oldFloor, elevCellX2, elevCellY2))
                {
                    ItemBoxes.MoveBoxFloor(oldFloor, elevCellX2, elevCellY2, newFloor);
                    // Sync Entity to GameEntities for 3D rendering
                    MoveItemBoxEntity(oldFloor, newFloor, elevCellX2, elevCellY2);
                }

                // Sync to all other players' elevator state
                int elevCellXFinal = (int)(elev.Position.X / BlockSize);
                int elevCellYFinal = (int)(elev.Position.Y / BlockSize);
                foreach (var kvp in Common.Rendering.Renderer3D.GameInstances)
                {
                    if (kvp.Key != PlayerNumber)
                    {
                        GameEngineBase other = kvp.Value;
                        // The peer's elevator is matched by cell index. Its TimerMs is set to now
                        // and its Direction to this instance's direction, so both instances count
                        // the next interval from the same moment.
                        var otherElev = other._elevators.FirstOrDefault(e =>
                            (int)(e.Position.X / BlockSize) == elevCellXFinal && (int)(e.Position.Y / BlockSize) == elevCellYFinal);
                        if (otherElev != null)
                        {
                            otherElev.data["CurrentFloor"] = newFloor;
                            otherElev.data["TimerMs"] = now; // Force timer sync
                            otherElev.data["Direction"] = dir; // Force direction sync to match server
                        }

                        // Also move them if they are on the elevator
                        var otherPlayerCell = GetCellForPosition(other.PlayerPos);
                        // Peer players are tested against this elevator's position and the floor
                        // it left. The peer switches floor first and then redraws the elevator,
                        // using this instance's elevator if the peer has no match.
                        if (otherPlayerCell.X == elev.Position.X && otherPlayerCell.Y == elev.Position.Y && other.CurrentFloor == oldFloor)
                        {
                            if (other.Floors.ContainsKey(newFloor) || newFloor == 0)
                            {
                                other.SwitchToFloor(newFloor, true);
                                other.UpdateElevatorVisuals(otherElev ?? elev, oldFloor, newFloor);
                                Console.WriteLine($"[ELEVATOR] Player {kvp.Key} moved from floor {oldFloor} to {newFloor} (synced)");
                            }
                        }
                    }
                }
            }
        }
    }
}

/// <summary>
/// Moves a horizontal elevator one step along its Path each time IntervalMs passes, reversing at
/// either end like the vertical case. Whatever stands on its old cell moves with it and keeps its
/// offset inside the cell: the local player, enemies on the elevator's floor, and entities other
/// than FloorGap and CeilingGap. The same move is then copied into every other instance.
/// </summary>
private void UpdateHorizontalElevator(Entity elevator, long now)
    {
        long timerMs = (long)elevator.data["TimerMs"];
        long intervalMs = (long)elevator.data["IntervalMs"];
        int dir = (int)elevator.data["Direction"];
        
        long elapsed = now - timerMs;
        
        if (timerMs == 0)
        {
            elevator.data["TimerMs"] = now;
        }
        else if (elapsed >= intervalMs)
        {
            elevator.data["TimerMs"] = now;
            
            // Path is the list of world positions the elevator visits, and PathIndex is its place
            // in that list. Both must exist with these types or the casts throw.
            var path = (List<Vector2>)elevator.data["Path"];
            int oldIndex = (int)elevator.data["PathIndex"];
            
            int elevatorFloor = (int)elevator.data["CurrentFloor"];
            
            // Determine new index - allow movement in both directions
            int newIndex = oldIndex + dir;
            
            // Check bounds and reverse if needed
            if (newIndex < 0 || newIndex >= path.Count)
            {
                // With a three-point Path, PathIndex 2 and Direction 1, index 3 is out of range,
                // so Direction becomes -1 and the elevator goes to index 1.
                dir = -dir;
                newIndex = oldIndex + dir;
                elevator.data["Direction"] = dir;
            }
            
            // Final bounds check - don't move if still out of bounds
            if (newIndex < 0 || newIndex >= path.Count)
                return;
            
            // Getting here needs a Path of at least two points. A single-point or empty Path
            // returns above with Direction already flipped.
            Vector2 oldPos = elevator.Position;
            Vector2 newPos = path[newIndex];
            
            elevator.data["PathIndex"] = newIndex;
            elevator.Position = newPos;
            
            // Update visuals - pass elevator's floor
            UpdateHorizontalElevatorVisuals(elevator, oldPos, newPos, elevatorFloor);
            
            // The check uses oldPos, so only a player on the cell the elevator is leaving is
            // carried. The player keeps the same offset from the cell corner: a player at oldPos
            // plus (20, 30) ends at newPos plus (20, 30).
            Vector2 playerCell = GetCellForPosition(PlayerPos);
            if (playerCell.X == oldPos.X && playerCell.Y == oldPos.Y && CurrentFloor == elevatorFloor)
            {
                double offsetX = PlayerPos.X - oldPos.X;
                double offsetY = PlayerPos.Y - oldPos.Y;
                PlayerPos = new Vector2(newPos.X + offsetX, newPos.Y + offsetY);
                
                Console.WriteLine($"[ELEVATOR] Player {PlayerNumber} moved horizontally to ({(int)(newPos.X / BlockSize)},{(int)(newPos.Y / BlockSize)})");
            }
            
            // Move enemies along with the elevator
            if (EnemyManager != null)
            {
                int oldCellX = (int)(oldPos.X / BlockSize);
                int oldCellY = (int)(oldPos.Y / BlockSize);
                var enemies = EnemyManager.GetEnemiesOnFloor(elevatorFloor);
                foreach (var enemy in enemies)
                {
                    int enemyCellX = (int)(enemy.Position.X / BlockSize);
                    int enemyCellY = (int)(enemy.Position.Y / BlockSize);
                    if (enemyCellX == oldCellX && enemyCellY == oldCellY)
                    {
                        double offsetX = enemy.Position.X - oldPos.X;
                        double offsetY = enemy.Position.Y - oldPos.Y;
                        enemy.Position = new Vector2(newPos.X + offsetX, newPos.Y + offsetY);
                    }
                }
            }

            // Move entities on the elevator cell along with it (FloorGap and CeilingGap stay)
            {
                int oldCellX = (int)(oldPos.X / BlockSize);
                int oldCellY = (int)(oldPos.Y / BlockSize);
                // Entities come from the live list when the elevator's floor is the current one
                // and from the stored floor data otherwise. A floor found in neither leaves
                // entities unmoved.
                List<Entity>? entitiesList = elevatorFloor == CurrentFloor
                    ? GameEntities
                    : (Floors.TryGetValue(elevatorFloor, out var floorAtElev) ? floorAtElev.GameEntities : null);
                if (entitiesList != null)
                {
                    foreach (var entity in entitiesList)
                    {
                        if (entity.EntityType != "FloorGap" && entity.EntityType != "CeilingGap")
                        {
                            int entityCellX = (int)(entity.Position.X / BlockSize);
                            int entityCellY = (int)(entity.Position.Y / BlockSize);
                            if (entityCellX == oldCellX && entityCellY == oldCellY)
                            {
                                double offsetX = entity.Position.X - oldPos.X;
                                double offsetY = entity.Position.Y - oldPos.Y;
                                entity.Position = new Vector2(newPos.X + offsetX, newPos.Y + offsetY);
                            }
                        }
                    }
                }
            }
            
            // Force sync to all other players
            foreach (var kvp in Common.Rendering.Renderer3D.GameInstances)
            {
                if (kvp.Key != PlayerNumber)
                {
                    GameEngineBase other = kvp.Value;
                    
                    // The peer's elevator is found by being horizontal, on the same floor and
                    // having the same first Path point, since its position changes as it moves.
                    // Only the first match is updated. It takes this instance's index, direction,
                    // timer and position, and its visuals are redrawn from its own previous
                    // position.
                    Entity? otherElevator = other._elevators
                        .FirstOrDefault(e => e.data.ContainsKey("Horizontal") && (bool)e.data["Horizontal"] 
                                        && e.data.ContainsKey("Path") && ((List<Vector2>)e.data["Path"])[0].X == path[0].X
                                        && ((List<Vector2>)e.data["Path"])[0].Y == path[0].Y
                                        && (int)e.data["CurrentFloor"] == elevatorFloor);
                    
                    if (otherElevator != null)
                    {
                        Vector2 oldOtherPos = otherElevator.Position;
                        otherElevator.data["PathIndex"] = newIndex;
                        otherElevator.data["Direction"] = dir;
                        otherElevator.data["TimerMs"] = now;
                        otherElevator.Position = newPos;
                        other.UpdateHorizontalElevatorVisuals(otherElevator, oldOtherPos, newPos, elevatorFloor);
                    }
                    
                    var otherPlayerCell = GetCellForPosition(other.PlayerPos);
                    // Peer players, enemies and entities are matched against this instance's
                    // oldPos, not the peer elevator's previous position.
                    if (otherPlayerCell.X == oldPos.X && otherPlayerCell.Y == oldPos.Y && other.CurrentFloor == elevatorFloor)
                    {
                        double offsetX = other.PlayerPos.X - oldPos.X;
                        double offsetY = other.PlayerPos.Y - oldPos.Y;
                        other.PlayerPos = new Vector2(newPos.X + offsetX, newPos.Y + offsetY);
                        Console.WriteLine($"[ELEVATOR] Player {kvp.Key} moved horizontally (synced)");
                    }

                    // Move enemies on synced player instance along with elevator
                    if (other is Game otherGame && otherGame.EnemyManager != null)
                    {
                        int elevCellX = (int)(oldPos.X / BlockSize);
                        int elevCellY = (int)(oldPos.Y / BlockSize);
                        var otherEnemies = otherGame.EnemyManager.GetEnemiesOnFloor(elevatorFloor);
                        foreach (var enemy in otherEnemies)
                        {
                            int enemyCellX = (int)(enemy.Position.X / BlockSize);
                            int enemyCellY = (int)(enemy.Position.Y / BlockSize);
                            if (enemyCellX == elevCellX && enemyCellY == elevCellY)
                            {
                                double offsetX = enemy.Position.X - oldPos.X;
                                double offsetY = enemy.Position.Y - oldPos.Y;
                                enemy.Position = new Vector2(newPos.X + offsetX, newPos.Y + offsetY);
                            }
                        }
                    }

                    // Sync entity movement on synced instance
                    {
                        int syOldCellX = (int)(oldPos.X / BlockSize);
                        int syOldCellY = (int)(oldPos.Y / BlockSize);
                        // The peer's entity list is chosen by comparing the elevator's floor with
                        // the peer's own CurrentFloor.
                        List<Entity>? syEntities = elevatorFloor == other.CurrentFloor
                            ? other.GameEntities
                            : (other.Floors.TryGetValue(elevatorFloor, out var syFloor) ? syFloor.GameEntities : null);
                        if (syEntities != null)
                        {
                            foreach (var entity in syEntities)
                            {
                                if (entity.EntityType != "FloorGap" && entity.EntityType != "CeilingGap")
                                {
                                    int entityCellX = (int)(entity.Position.X / BlockSize);
                                    int entityCellY = (int)(entity.Position.Y / BlockSize);
                                    if (entityCellX == syOldCellX && entityCellY == syOldCellY)
                                    {
                                        double offsetX = entity.Position.X - oldPos.X;
                                        double offsetY = entity.Position.Y - oldPos.Y;
                                        entity.Position = new Vector2(newPos.X + offsetX, newPos.Y + offsetY);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// Moves the platform texture from fromPos to toPos on the given floor's map, live or stored,
    /// and returns without changes for a floor absent from both. When roomSkyManager exists, the
    /// old cell is marked as a floor gap and the new one is unmarked.
    /// </summary>
    public override void UpdateHorizontalElevatorVisuals(Entity elevator, Vector2 fromPos, Vector2 toPos, int floor)
{
    // Update textures for the floor the elevator is on
    Dictionary<Vector2, string>? floorTexture;
    
    if (floor == CurrentFloor)
    {
        floorTexture = FloorTextureMap;
    }
    else if (Floors.TryGetValue(floor, out var floorData))
    {
        floorTexture = floorData.FloorTextureMap;
    }
    else
    {
        return;
    }
    
    // Update floor texture - remove from old position
    floorTexture.Remove(fromPos);
    
    // Add new position with elevator texture
    floorTexture[toPos] = "VerticalElevatorPlatform";
    
    // Update FloorGap cells
    if (roomSkyManager != null)
    {
        int fromCellX = (int)(fromPos.X / BlockSize);
        int fromCellY = (int)(fromPos.Y / BlockSize);
        int toCellX = (int)(toPos.X / BlockSize);
        int toCellY = (int)(toPos.Y / BlockSize);
        
        roomSkyManager.AddFloorGapCell(floor, fromCellX, fromCellY);  // Old position is gap
        roomSkyManager.RemoveFloorGapCell(floor, toCellX, toCellY);   // New position is not gap
    }
}

    /// <summary>
    /// Redraws a vertical elevator that moved from fromFloor to toFloor at the same position. The
    /// old floor is cleared with elevatorIsAbove true only when toFloor is the higher number, which
    /// the comments below treat as going up. That floor then shows a pipe and a ceiling platform.
    /// </summary>
    public override void UpdateElevatorVisuals(Entity elevator, int fromFloor, int toFloor)
    {
        Vector2 pos = elevator.Position;
        int cellX = (int)(pos.X / BlockSize);
        int cellY = (int)(pos.Y / BlockSize);
        
        // Remove from old floor
        UpdateElevatorOnFloor(fromFloor, pos, false, toFloor > fromFloor);
        
        // Add to new floor
        UpdateElevatorOnFloor(toFloor, pos, true, false);
        
        // Update sky manager
        if (roomSkyManager != null)
        {
            // The arrival floor's cell is never a gap. The departure floor's cell becomes a gap
            // only when the elevator went down; for example, moving from floor 2 to 1 marks floor
            // 2's cell as a gap.
            roomSkyManager.RemoveFloorGapCell(toFloor, cellX, cellY);
            
            if (fromFloor > toFloor)
            {
                // Elevator goes down - the floor it left becomes a gap (void above it)
                roomSkyManager.AddFloorGapCell(fromFloor, cellX, cellY);
            }
            else
            {
                // Elevator goes up - remove gap from the floor it left
                roomSkyManager.RemoveFloorGapCell(fromFloor, cellX, cellY);
            }
        }
    }
    
/// <summary>
/// Sets one floor's view of an elevator cell. Present: platform on the floor, no pipe and no
/// ceiling texture. Absent with the elevator above: no floor texture, one ElevatorPipe entity and a
/// platform on the ceiling. Absent otherwise: floor texture, pipe and ceiling texture all cleared.
/// A floor in neither the live maps nor Floors is ignored.
/// </summary>
private void UpdateElevatorOnFloor(int floor, Vector2 pos, bool elevatorPresent, bool elevatorIsAbove)
{
    List<Entity>? gameEntities;
    Dictionary<Vector2, string>? floorTexture;
    Dictionary<Vector2, string>? ceilingTexture;
    
    if (floor == CurrentFloor)
    {
        gameEntities = GameEntities;
        floorTexture = FloorTextureMap;
        ceilingTexture = CeilingTextureMap;
    }
    else if (Floors.TryGetValue(floor, out var floorData))
    {
        gameEntities = floorData.GameEntities;
        floorTexture = floorData.FloorTextureMap;
        ceilingTexture = floorData.CeilingTextureMap;
    }
    else
    {
        return;
    }
    
    if (elevatorPresent)
    {
        floorTexture[pos] = "ElevatorPlatform";
        gameEntities.RemoveAll(e => e.EntityType == "ElevatorPipe" && e.Position.X == pos.X && e.Position.Y == pos.Y);
        ceilingTexture.Remove(pos);
    }
    else
    {
        floorTexture.Remove(pos);
        
        if (elevatorIsAbove)
        {
            // The Any check keeps at most one pipe per position when the elevator stays above
            // across several moves.
            if (!gameEntities.Any(e => e.EntityType == "ElevatorPipe" && e.Position.X == pos.X && e.Position.Y == pos.Y))
            {
                gameEntities.Add(new Entity("ElevatorPipe", pos));
            }
            ceilingTexture[pos] = "ElevatorPlatform";
        }
        else
        {
            gameEntities.RemoveAll(e => e.EntityType == "ElevatorPipe" && e.Position.X == pos.X && e.Position.Y == pos.Y);
            ceilingTexture.Remove(pos);
        }
    }
    
    // Update Floors entry for current floor to maintain consistency
    if (floor == CurrentFloor && Floors.TryGetValue(floor, out var currentFloorData))
    {
        // For the current floor, the same edits are mirrored into its Floors entry. SwitchToFloor
        // made the live maps separate copies, so otherwise the stored ones would keep the old
        // layout.
        if (elevatorPresent)
        {
            currentFloorData.FloorTextureMap[pos] = "ElevatorPlatform";
            currentFloorData.GameEntities.RemoveAll(e => e.EntityType == "ElevatorPipe" && e.Position.X == pos.X && e.Position.Y == pos.Y);
            currentFloorData.CeilingTextureMap.Remove(pos);
        }
        else
        {
            currentFloorData.FloorTextureMap.Remove(pos);
            
            if (elevatorIsAbove)
            {
                if (!currentFloorData.GameEntities.Any(e => e.EntityType == "ElevatorPipe" && e.Position.X == pos.X && e.Position.Y == pos.Y))
                {
                    currentFloorData.GameEntities.Add(new Entity("ElevatorPipe", pos));
                }
                currentFloorData.CeilingTextureMap[pos] = "ElevatorPlatform";
            }
            else
            {
                currentFloorData.GameEntities.RemoveAll(e => e.EntityType == "ElevatorPipe" && e.Position.X == pos.X && e.Position.Y == pos.Y);
                currentFloorData.CeilingTextureMap.Remove(pos);
            }
        }
    }
}


}
