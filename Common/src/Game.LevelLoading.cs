using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using System.Threading;
using SkiaSharp;
using Common.Enemies;
using Common.Items;

namespace Common
{
    public partial class Game : GameEngineBase
    {
        // ==================== FLOOR BUTTON CONFIG LOADER ====================
        private void LoadFloorbuttonConfig(string path)
        {
            // Every failure, from a missing file to bad JSON, a missing "floor"/"x"/"y" or a value
            // of the wrong kind, lands in the catch below. One bad entry stops all later entries
            // from being applied, but entries applied before it keep their settings.
            try
            {
                var json = File.ReadAllText(path);
                // The JsonDocument is never disposed, so its pooled buffers are not returned
                // early; they are left for the garbage collector.
                var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                // A file with no "floorbuttons" array is a silent no-op, and no warning is
                // printed.
                if (!root.TryGetProperty("floorbuttons", out var floorbuttonsArray))
                    return;

                foreach (var elem in floorbuttonsArray.EnumerateArray())
                {
                    // These three fields are required: GetProperty throws KeyNotFoundException
                    // when one is absent, which ends the whole load through the catch.
                    int floor = elem.GetProperty("floor").GetInt32();
                    int x = elem.GetProperty("x").GetInt32();
                    int y = elem.GetProperty("y").GetInt32();

                    // A missing "action" and an explicit JSON null both become "Nothing", which is
                    // the same value AddFloorButton seeds.
                    var action = elem.TryGetProperty("action", out var actionProp)
                        ? actionProp.GetString() ?? "Nothing"
                        : "Nothing";

                    // -1 means "no target" for every coordinate triple. The check further down for
                    // ActivateLift relies on a negative X or Y meaning unset.
                    int targetDoorFloor = elem.TryGetProperty("targetDoorFloor", out var tdf) ? tdf.GetInt32() : -1;
                    int targetDoorX = elem.TryGetProperty("targetDoorX", out var tdx) ? tdx.GetInt32() : -1;
                    int targetDoorY = elem.TryGetProperty("targetDoorY", out var tdy) ? tdy.GetInt32() : -1;

                    int targetLiftFloor = elem.TryGetProperty("targetLiftFloor", out var tlf) ? tlf.GetInt32() : -1;
                    int targetLiftX = elem.TryGetProperty("targetLiftX", out var tlx) ? tlx.GetInt32() : -1;
                    int targetLiftY = elem.TryGetProperty("targetLiftY", out var tly) ? tly.GetInt32() : -1;

                    int targetBlockFloor = elem.TryGetProperty("targetBlockFloor", out var tbf) ? tbf.GetInt32() : -1;
                    int targetBlockX = elem.TryGetProperty("targetBlockX", out var tbx) ? tbx.GetInt32() : -1;
                    int targetBlockY = elem.TryGetProperty("targetBlockY", out var tby) ? tby.GetInt32() : -1;

                    int targetUnlockDoorFloor = elem.TryGetProperty("targetUnlockDoorFloor", out var tudf) ? tudf.GetInt32() : -1;
                    int targetUnlockDoorX = elem.TryGetProperty("targetUnlockDoorX", out var tudx) ? tudx.GetInt32() : -1;
                    int targetUnlockDoorY = elem.TryGetProperty("targetUnlockDoorY", out var tudy) ? tudy.GetInt32() : -1;

                    int targetForceFieldFloor = elem.TryGetProperty("targetForceFieldFloor", out var tffloor) ? tffloor.GetInt32() : -1;
                    int targetForceFieldX = elem.TryGetProperty("targetForceFieldX", out var tffx) ? tffx.GetInt32() : -1;
                    int targetForceFieldY = elem.TryGetProperty("targetForceFieldY", out var tffy) ? tffy.GetInt32() : -1;

                    // Absent means false. A present value that is not a JSON boolean throws and
                    // aborts the load.
                    bool holdOpen = elem.TryGetProperty("holdOpen", out var ho) && ho.GetBoolean();

                    int partnerFloor = elem.TryGetProperty("partnerFloor", out var pf) ? pf.GetInt32() : -1;
                    int partnerX = elem.TryGetProperty("partnerX", out var px) ? px.GetInt32() : -1;
                    int partnerY = elem.TryGetProperty("partnerY", out var py) ? py.GetInt32() : -1;
                    bool requiresPlayer = elem.TryGetProperty("requiresPlayer", out var rp) && rp.GetBoolean();

                    // Button keys are pixel positions, cell * BlockSize. With BlockSize 64, cell
                    // (3,5) is keyed as (192,320), so the JSON must give cell coordinates, not
                    // pixels.
                    var pos = new Vector2(x * BlockSize, y * BlockSize);
                    if (Floorbuttons.TryGetValue(pos, out var list))
                    {
                        // Several floors can share one cell position, so the button is picked by
                        // floor. Only the first match is configured; if two buttons are listed at
                        // the same position and floor, the second is never touched.
                        var floorbutton = list.FirstOrDefault(f => f.Floor == floor);
                        if (floorbutton != null)
                        {
                            // Every field is overwritten, including with -1/false for absent keys.
                            // A later entry for the same button fully replaces an earlier one
                            // rather than merging with it.
                            floorbutton.ActionType = action;
                            floorbutton.TargetDoorFloor = targetDoorFloor;
                            floorbutton.TargetDoorX = targetDoorX;
                            floorbutton.TargetDoorY = targetDoorY;
                            floorbutton.TargetLiftFloor = targetLiftFloor;
                            floorbutton.TargetLiftX = targetLiftX;
                            floorbutton.TargetLiftY = targetLiftY;
                            floorbutton.TargetBlockFloor = targetBlockFloor;
                            floorbutton.TargetBlockX = targetBlockX;
                            floorbutton.TargetBlockY = targetBlockY;
                            floorbutton.TargetUnlockDoorFloor = targetUnlockDoorFloor;
                            floorbutton.TargetUnlockDoorX = targetUnlockDoorX;
                            floorbutton.TargetUnlockDoorY = targetUnlockDoorY;
                            floorbutton.TargetForceFieldFloor = targetForceFieldFloor;
                            floorbutton.TargetForceFieldX = targetForceFieldX;
                            floorbutton.TargetForceFieldY = targetForceFieldY;
                            floorbutton.HoldOpen = holdOpen;
                            floorbutton.PartnerFloor = partnerFloor;
                            floorbutton.PartnerX = partnerX;
                            floorbutton.PartnerY = partnerY;
                            floorbutton.RequiresPlayer = requiresPlayer;
                            Console.WriteLine($"[FLOORBUTTON] Configured ({x},{y}) floor {floor}: action={action}");

                            // Lifts activated by a floor button start inactive
                            if (action.Equals("ActivateLift", StringComparison.OrdinalIgnoreCase) && targetLiftX >= 0 && targetLiftY >= 0)
                            {
                                // The lift is marked inactive by cell X/Y only; targetLiftFloor is
                                // not passed.
                                MarkLiftAsInactive(targetLiftX, targetLiftY);
                            }
                        }
                        else
                        {
                            // Reached when there are buttons at this cell but none on the
                            // requested floor.
                            Console.WriteLine($"[FLOORBUTTON] Warning: no floor button found at ({x},{y}) floor {floor}");
                        }
                    }
                    else
                    {
                        // Reached when no floor button was loaded from any floor image at this
                        // cell.
                        Console.WriteLine($"[FLOORBUTTON] Warning: no floor button found at ({x},{y}) floor {floor}");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[FLOORBUTTON] Failed to load config: " + ex.Message);
            }
        }
        // ==================== HELPER METHODS FOR FLOOR LOADING ====================

        // Exit plate (WallDecorationExit) text management
        private static readonly string[] ExitPlateTexts = new[]
        {
            "You Survived. Barely.",
            "Congratulations. You Found the Exit.",
            "Achievement Unlocked: Leaving.",
            "Nothing Left to Loot. Probably.",
            "Please Exit Calmly. Or Don't.",
            "Thanks for Breaking Our Stuff.",
            "Mission Complete. Go Touch Grass.",
            "You've Escaped... For Now.",
        };
        /// <summary>
        /// This instance is separate from the per-call Random used for the exit text and the seeded
        /// one in GenerateRandomFloor.
        /// </summary>
        private static readonly Random _rng = new Random();
        /// <summary>
        /// Global item box state manager — tracks which floors have box inventories.
        /// </summary>
        public static ItemBoxManager ItemBoxes { get; } = new ItemBoxManager();

        // Track placed bridges to prevent duplicates: (floor, halfCellX, halfCellY)
        private static readonly HashSet<(int floor, double halfCellX, double halfCellY)> _placedBridges = new HashSet<(int, double, double)>();

        // Lock for player entity list swap operations
        private static readonly object playerEntityLock = new object();

        /// <summary>
        /// A one-entry set; lookups are case-sensitive because the default string comparer is used.
        /// </summary>
        private static readonly HashSet<string> _passableTileTypes = new HashSet<string>
        {
            "ExitPortal",
        };

        private static readonly string DoorStartSound = Path.Combine("Sound", "Misc", "dorstart.wav");
        private static readonly string DoorTransSound = Path.Combine("Sound", "Misc", "dortrans.wav");
        private static readonly string DoorEndSound = Path.Combine("Sound", "Misc", "dorend.wav");

        public static int DebugStartFloor { get; set; } = -1;

        public ArtifactGateManager ArtifactGate { get; } = new ArtifactGateManager();

        public Common.Enemies.AmbushManager Ambushes { get; } = new Common.Enemies.AmbushManager();

        private int lastAnimationFrame = -1;

        // === PLAYER PROGRESSION & BUFFS ===
        public override PlayerStats Stats { get; set; } = new PlayerStats();
        public override Common.Items.ActiveBuffs Buffs { get; } = new Common.Items.ActiveBuffs();

        /// <summary>
        /// The player's selected character species. Defaults to "human".
        /// </summary>
        public string PlayerSpecies { get; set; } = "human";

        // === PLAYER INVENTORY ===
        public PlayerInventory Inventory { get; } = new PlayerInventory();

        /// <summary>
        /// Currently held item index in the inventory (-1 = nothing held).
        /// </summary>
        public int HeldItemIndex { get; set; } = -1;

        // Exit decorations waiting for their wall type to be matched after the floor is loaded
        private List<(int x, int y)> _pendingExitDecorations = new List<(int x, int y)>();

        /// <summary>
        /// Count starts at 0 unless set; FirstWeaponIndex is the inventory index of the first
        /// weapon in the stack.
        /// </summary>
        private sealed class WeaponStackEntry
        {
            public required Common.Items.WeaponItem Weapon { get; init; }
            public required int FirstWeaponIndex { get; init; }
            public int Count { get; set; }
        }

        /// <summary>
        /// Load a single floor from a PNG file for the current floor with special pixels and spawns.
        /// Tiles and entities are loaded into temporary dictionaries, then saved to the Floors dictionary
        /// to avoid corrupting existing floor data.
        /// </summary>
        private void LoadFloorFromFile(string path, int floorIndex)
        {
            // Save current active collections
            var oldTileMap = TileMap;
            // Every active collection is swapped out because the Add* helpers and
            // LoadTilesAndEntities write to the active fields. Without the swap, a floor load
            // would write into whichever floor is currently live.
            var oldDoors = Doors;
            var oldBlocks = Blocks;
            var oldEntities = GameEntities;
            var oldFloorTextureMap = FloorTextureMap;
            var oldCeilingTextureMap = CeilingTextureMap;
            var oldWaterZoneMap = WaterZoneMap;
            var oldWallDecorations = WallDecorations;
            var oldWallDecorationsExit = WallDecorationsExit;

            // Create TEMPORARY dictionaries for this floor only (don't touch the saved floors)
            TileMap = new Dictionary<Vector2, Tile>();
            // These objects are the ones stored in Floors below, so they must be fresh instances
            // and not cleared copies of the old ones.
            Doors = new Dictionary<Vector2, Entity>();
            Blocks = new Dictionary<Vector2, Entity>();
            GameEntities = new List<Entity>();
            FloorTextureMap = new Dictionary<Vector2, string>();
            CeilingTextureMap = new Dictionary<Vector2, string>();
            WaterZoneMap = new Dictionary<Vector2, string>();
            WallDecorations = new HashSet<Vector2>();
            WallDecorationsExit = new HashSet<Vector2>();

            // The Add* helpers read this field to stamp the Floor on each button state they
            // create.
            _currentLoadingFloor = floorIndex;

            // The bitmap is disposed at method end, after all pixels have been read.
            using var bmp = LoadBitmapWithoutLock(path);

            // Update MapWidth and MapHeight to accommodate the largest floor
            MapWidth = Math.Max(MapWidth, bmp.Width);
            // The map size only grows. A smaller floor never shrinks the bounds set by a larger
            // one.
            MapHeight = Math.Max(MapHeight, bmp.Height);

            // This must run before the post-process, because it fills _pendingExitDecorations and
            // TileMap.
            LoadTilesAndEntities(bmp);

            // Post-process: update WallDecorationExit tiles with correct wallType for adjacent walls
            PostProcessExitDecorations();

            // Generate WallDecorationExit texture with random text (once per game)
            if (WallDecorationsExit.Count > 0 && string.IsNullOrEmpty(ExitPlateText))
            {
                // The text is chosen only once per game: the first floor that has an exit plate
                // sets it, and later floors keep that text while ExitPlateText is non-empty.
                ExitPlateText = ExitPlateTexts[new Random().Next(ExitPlateTexts.Length)];
                // This depends on the "WallDecorationExit" texture already being loaded; otherwise
                // nothing is generated, but the text is still kept.
                GenerateExitPlateTextTexture();
            }

            // SAVE this floor's loaded tiles+entities into the Floors dictionary BEFORE placing item boxes.
            // Item boxes must survive room transitions, so we add them to those same entity lists.
            Floors[floorIndex] = new FloorData
            {
                TileMap = TileMap,
                Doors = Doors,
                Blocks = Blocks,
                GameEntities = GameEntities,
                FloorTextureMap = FloorTextureMap,
                CeilingTextureMap = CeilingTextureMap,
                WaterZoneMap = WaterZoneMap,
                WallDecorations = WallDecorations,
                WallDecorationsExit = WallDecorationsExit
            };

            // Place item box entities directly into this floor's entity lists (pre-loop, truly persistent).
            PlaceItemBoxEntities(floorIndex, GameEntities);
            // This runs after placement, so a box whose state has items is added and then kept,
            // and an image-placed ItemBox with no stored state is removed.
            RemoveEmptyItemBoxEntities(floorIndex, GameEntities);

            // Restore old collections
            TileMap = oldTileMap;
            Doors = oldDoors;
            Blocks = oldBlocks;
            GameEntities = oldEntities;
            FloorTextureMap = oldFloorTextureMap;
            CeilingTextureMap = oldCeilingTextureMap;
            WaterZoneMap = oldWaterZoneMap;
            WallDecorations = oldWallDecorations;
            WallDecorationsExit = oldWallDecorationsExit;
        }

        /// <summary>
        /// Place ItemBox entities into the specified floor's entity list so they survive room transitions.
        /// Called once per floor at load time only — does NOT accumulate across transitions.
        /// </summary>
        internal void PlaceItemBoxEntities(int floor, List<Entity>? targetEntities = null)
        {
            // When targetEntities is null, the call falls back to the live GameEntities list,
            // which belongs to whichever floor is active.
            var entities = targetEntities ?? GameEntities;

            // States from every floor are iterated, and any state not on the requested floor is
            // skipped.
            foreach (var (f, cellX, cellY, items) in ItemBoxes.GetAllBoxStates())
            {
                if (f != floor) continue;
                // Null and empty states get no entity, which matches RemoveEmptyItemBoxEntities
                // dropping them.
                if (items == null || items.Count == 0) continue;

                // This converts cell to pixel. The 1.0 tolerance below treats any entity within
                // one pixel as the same box.
                double posX = cellX * BlockSize;
                double posY = cellY * BlockSize;

                bool alreadyPresent = false;
                foreach (var existing in entities)
                {
                    if (existing.EntityType == "ItemBox" &&
                        Math.Abs(existing.Position.X - posX) < 1.0 &&
                        Math.Abs(existing.Position.Y - posY) < 1.0)
                    {
                        // The duplicate check makes repeated calls for the same floor idempotent.
                        alreadyPresent = true;
                        break;
                    }
                }

                if (!alreadyPresent)
                {
                    AddEntityToList(entities, "ItemBox", cellX, cellY);
                }
            }
        }

        /// <summary>
        /// Remove ItemBox entities whose stored state is null or empty.
        /// This makes emptied boxes leave the floor.
        /// </summary>
        internal void RemoveEmptyItemBoxEntities(int floor, List<Entity> entities)
        {
            // The pixel position is truncated back to a cell. Entities at negative coordinates
            // would round toward zero and hit the wrong cell.
            entities.RemoveAll(e =>
                e.EntityType == "ItemBox" &&
                !ItemBoxes.HasBox(floor, (int)(e.Position.X / BlockSize), (int)(e.Position.Y / BlockSize)));
        }

        /// <summary>
        /// Helper to add an entity to an entity list.
        /// </summary>
        private void AddEntityToList(List<Entity> entities, string entityType, int cellX, int cellY)
        {
            // The position is the cell's top-left pixel, not its centre.
            double posX = cellX * BlockSize;
            double posY = cellY * BlockSize;
            entities.Add(new Entity(entityType, new Vector2(posX, posY)));
        }

        /// <summary>
        /// Ensure floor 0 has a StairUp leading to floor 1 if no StairUp exists yet.
        /// Places one near the player's starting position.
        /// </summary>
        private void EnsureStairOnFloor0(int mapWidth, int mapHeight)
        {
            // If floor 1 already exists, skip
            if (Floors.ContainsKey(1)) return;

            // Check if floor 0 already has a StairUp
            foreach (var e in GameEntities)
            {
                // Any StairUp already on the live floor counts, wherever it is placed.
                if (e.EntityType == "StairUp")
                    return;
            }

            // Place a StairUp near the player's position
            int spawnX = (int)Math.Floor(PlayerPos.X / BlockSize);
            // Floor is used rather than a cast, so positions left of or above the origin map to
            // negative cells, which the bounds check then rejects.
            int spawnY = (int)Math.Floor(PlayerPos.Y / BlockSize);

            // Look for a nearby open cell (not wall, not occupied), starting at radius 2
            for (int ring = 2; ring < Math.Max(mapWidth, mapHeight); ring++)
            {
                // The search starts at ring 2, so the stair is never placed adjacent to the spawn
                // cell. If no perimeter cell is free out to max(width, height) - 1, no stair is
                // placed and nothing is logged.
                for (int dx = -ring; dx <= ring; dx++)
                {
                    for (int dy = -ring; dy <= ring; dy++)
                    {
                        // Only cells on the square's edge are visited. For ring 2 that is the 16
                        // cells of a 5x5 border around the spawn.
                        if (Math.Abs(dx) != ring && Math.Abs(dy) != ring) continue; // Only check the ring perimeter
                        int sx = spawnX + dx;
                        int sy = spawnY + dy;
                        if (sx < 0 || sy < 0 || sx >= mapWidth || sy >= mapHeight) continue;

                        var pos = new Vector2(sx * BlockSize, sy * BlockSize);
                        // A free cell has no tile of any type, so floor-texture-only cells qualify
                        // and walls, blocks and doors do not.
                        if (TileMap.ContainsKey(pos) || Blocks.ContainsKey(pos) || Doors.ContainsKey(pos))
                            continue;

                        // Check not occupied by other entities
                        bool occupied = false;
                        foreach (var sp in GameState.SpawnPoints)
                        {
                            if ((int)Math.Floor(sp.X / BlockSize) == sx && (int)Math.Floor(sp.Y / BlockSize) == sy)
                            { occupied = true; break; }
                        }
                        if (occupied) continue;

                        // The first qualifying cell wins. The scan order is dx outer and dy inner,
                        // starting at the top-left of the ring.
                        GameEntities.Add(new Entity("StairUp", pos));
                        // Saving persists the new stair into Floors for the current floor.
                        SaveCurrentFloor();
                        Console.WriteLine($"[FLOOR] Placed StairUp at cell ({sx},{sy})");
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Generate a simple random floor with border walls, random wall pillars, a StairDown and statues.
        /// Each floor gets a unique seed derived from its floor index.
        /// </summary>
        private void GenerateRandomFloor(int floorIndex, int mapWidth, int mapHeight)
        {
            // The fixed seed makes each floor index generate the same layout on every run.
            var rng = new Random(42 + floorIndex);
            var newTileMap = new Dictionary<Vector2, Tile>();
            var newDoors = new Dictionary<Vector2, Entity>();
            var newBlocks = new Dictionary<Vector2, Entity>();
            var newEntities = new List<Entity>();

            // Surround the grid with walls
            for (int x = 0; x < mapWidth; x++)
            {
                for (int y = 0; y < mapHeight; y++)
                {
                    var pos = new Vector2(x * BlockSize, y * BlockSize);
                    // Border walls always filled
                    if (x == 0 || y == 0 || x == mapWidth - 1 || y == mapHeight - 1)
                    {
                        // Only the border is walled. All interior cells default to open.
                        newTileMap[pos] = new Tile("Wall", pos);
                    }
                }
            }

            // Scatter some wall pillars
            for (int x = 2; x < mapWidth - 2; x += 2)
            {
                // Pillars sit on even cells from 2 to size-3, so odd rows and columns stay open as
                // corridors between them.
                for (int y = 2; y < mapHeight - 2; y += 2)
                {
                    var pos = new Vector2(x * BlockSize, y * BlockSize);
                    if (rng.NextDouble() < 0.35) // 35% chance of a wall pillar
                    {
                        newTileMap[pos] = new Tile("Wall", pos);
                    }
                }
            }

            // Place a StairDown near the map center
            // Use spiral search from center to find an open cell
            int stairX = mapWidth / 2, stairY = mapHeight / 2;
            bool stairPlaced = false;
            // The search starts at ring 1 and the centre cell itself is never checked. Without an
            // open cell, the floor has no StairDown.
            for (int ring = 1; ring < Math.Max(mapWidth, mapHeight) && !stairPlaced; ring++)
            {
                for (int dx = -ring; dx <= ring && !stairPlaced; dx++)
                {
                    for (int dy = -ring; dy <= ring && !stairPlaced; dy++)
                    {
                        if (Math.Abs(dx) != ring && Math.Abs(dy) != ring) continue;
                        int cx = stairX + dx, cy = stairY + dy;
                        // Border cells are excluded, so the stair is always placed inside the wall
                        // ring.
                        if (cx <= 0 || cy <= 0 || cx >= mapWidth - 1 || cy >= mapHeight - 1) continue;
                        var pos = new Vector2(cx * BlockSize, cy * BlockSize);
                        if (!newTileMap.ContainsKey(pos))
                        {
                            newEntities.Add(new Entity("StairDown", pos));
                            stairPlaced = true;
                        }
                    }
                }
            }

            // Scatter some statues in open areas
            for (int i = 0; i < 5; i++)
            {
                // Next's upper bound is exclusive, so x ranges over 1..width-2 and stays off the
                // border. Positions can repeat, and a statue can land on the stair cell, since
                // only walls are checked.
                int sx = rng.Next(1, mapWidth - 1);
                int sy = rng.Next(1, mapHeight - 1);
                var pos = new Vector2(sx * BlockSize, sy * BlockSize);
                if (!newTileMap.ContainsKey(pos))
                {
                    // With a single type, the rng.Next call still consumes a random value, so
                    // adding types changes later draws for the same seed.
                    var types = new[] { "Statue" };
                    newEntities.Add(new Entity(types[rng.Next(types.Length)], pos));
                }
            }

            // This overwrites any existing data for the index. The texture, ceiling, water and
            // decoration maps are left at FloorData's defaults.
            Floors[floorIndex] = new FloorData
            {
                TileMap = newTileMap,
                Doors = newDoors,
                Blocks = newBlocks,
                GameEntities = newEntities,
            };
            Console.WriteLine($"[FLOOR] Generated random floor {floorIndex} ({mapWidth}x{mapHeight})");
        }

        // Helper methods for pushbuttons and wall decorations
        private void AddPushbutton(int x, int y)
        {
            // A pushbutton is also a wall tile, so it blocks movement like any wall.
            AddTile("Wall", x, y);
            var pos = new Vector2(x * BlockSize, y * BlockSize);
            if (!Pushbuttons.TryGetValue(pos, out var list))
            {
                list = new List<PushbuttonState>();
                // A list is kept per position because buttons from different floors share pixel
                // keys.
                Pushbuttons[pos] = list;
            }
            // Unlike floor buttons, pushbuttons are given no config here and start with "Nothing".
            list.Add(new PushbuttonState { Floor = _currentLoadingFloor, X = x, Y = y, IsGreen = false, ActionType = "Nothing", TargetDoorFloor = -1, TargetDoorX = -1, TargetDoorY = -1 });
            Console.WriteLine($"[PUSHBUTTON] Added at ({x},{y}) floor {_currentLoadingFloor}");
        }

        private void AddFloorButton(int x, int y)
        {
            var pos = new Vector2(x * BlockSize, y * BlockSize);
            // A floor button is a floor texture only, so its cell stays walkable.
            FloorTextureMap[pos] = "FloorButtonRed";
            if (!Floorbuttons.TryGetValue(pos, out var list))
            {
                list = new List<PushbuttonState>();
                Floorbuttons[pos] = list;
            }
            list.Add(new PushbuttonState { Floor = _currentLoadingFloor, X = x, Y = y, IsGreen = false, ActionType = "Nothing", TargetDoorFloor = -1, TargetDoorX = -1, TargetDoorY = -1 });
            Console.WriteLine($"[FLOORBUTTON] Added at ({x},{y}) floor {_currentLoadingFloor}");
        }

        private void AddWallDecoration(int x, int y)
        {
            // Place a wall tile behind the decoration so it renders correctly
            AddTile("Wall", x, y);
            var pos = new Vector2(x * BlockSize, y * BlockSize);
            WallDecorations.Add(pos);
            Console.WriteLine($"[WALLDECORATION] Added at ({x},{y}) floor {_currentLoadingFloor}");
        }

        private void AddWallDecorationExit(int x, int y)
        {
            // Place a wall tile behind the decoration (we'll update type later via post-processing)
            AddTile("Wall", x, y);
            var pos = new Vector2(x * BlockSize, y * BlockSize);
            // An exit plate is in both sets, so code handling plain decorations sees it too.
            WallDecorations.Add(pos);
            WallDecorationsExit.Add(pos);
            // This is queued because the neighbouring walls may not be loaded yet when this pixel
            // is read.
            _pendingExitDecorations.Add((x, y));
            Console.WriteLine($"[WALLDECORATION-EXIT] Added at ({x},{y}) floor {_currentLoadingFloor}");
        }

        /// <summary>
        /// Post-process pending exit decorations: match each one to its adjacent wall type.
        /// </summary>
        private void PostProcessExitDecorations()
        {
            // The list is an instance field shared across loads, so it is cleared after every
            // pass.
            foreach (var (x, y) in _pendingExitDecorations)
            {
                // Find the adjacent wall type (check 4 neighbors)
                string wallType = FindAdjacentWallType(x, y);
                // Plates with no specially typed neighbour keep the plain "Wall" tile set at add
                // time.
                if (wallType != "Wall") // Only update if we found a non-default wall type
                {
                    var pos = new Vector2(x * BlockSize, y * BlockSize);
                    if (TileMap.ContainsKey(pos))
                    {
                        TileMap[pos] = new Tile(wallType, pos);
                        Console.WriteLine($"[WALLDECORATION-EXIT] Updated ({x},{y}) to wallType={wallType}");
                    }
                }
            }
            _pendingExitDecorations.Clear();
        }

        /// <summary>
        /// Check 4 neighbors for a Wall tile; return its type, or "Wall" if none found.
        /// </summary>
        private string FindAdjacentWallType(int x, int y)
        {
            // Check order is left, right, up, down, and the first match wins when neighbours
            // differ.
            int[][] dirs = { new[] { -1, 0 }, new[] { 1, 0 }, new[] { 0, -1 }, new[] { 0, 1 } };
            foreach (var d in dirs)
            {
                var pos = new Vector2((x + d[0]) * BlockSize, (y + d[1]) * BlockSize);
                // This is a substring test, so any type containing "Wall" matches, including a
                // neighbouring plate's own "Wall".
                if (TileMap.TryGetValue(pos, out var tile) && tile.Type.Contains("Wall"))
                    return tile.Type;
            }
            return "Wall";
        }

        /// <summary>
        /// Generate the WallDecorationExitWithText texture once: base texture + random text overlay.
        /// This avoids creating new bitmaps on each frame.
        /// </summary>
        private void GenerateExitPlateTextTexture()
        {
            var baseTex = Textures.GetTexture("WallDecorationExit");
            if (baseTex == null || string.IsNullOrEmpty(ExitPlateText)) return;

            // Create a copy of the base texture and overlay text
            var textureWithText = new Bitmap(baseTex.Width, baseTex.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(textureWithText))
            {
                // Draw the base plate
                g.DrawImage(baseTex, 0, 0, baseTex.Width, baseTex.Height);

                // Draw the text onto the plate
                // Text area: plate left portion (excluding lever on right), with padding
                float textX = baseTex.Width * 0.4f - 40;
                // For a 256x256 plate the text box is x=62.4, y=155.8, with width 180.8 and height
                // 102.4. It can run past the right edge because it is right-aligned.
                float textY = baseTex.Height * 0.55f + 15;
                float textWidth = baseTex.Width * 0.55f + 40; // allow overflow to the right
                float textHeight = baseTex.Height * 0.4f;

                // Right-align text: measure first, then position so text ends at right boundary
                var fmt = new StringFormat
                {
                    Alignment = StringAlignment.Far, // Right-align horizontally
                    LineAlignment = StringAlignment.Center,
                };

                // Fit text to two lines (automatically wrap; shrink font if it extends past the second line)
                float fontSize = textHeight * 0.3f;
                if (fontSize < 3) fontSize = 3;
                var font = new Font("Segoe UI", fontSize, FontStyle.Regular, GraphicsUnit.Pixel);
                while (fontSize > 3)
                {
                    var meas = g.MeasureString(ExitPlateText, font, (int)textWidth);
                    // The 2.1 factor allows slack over exactly two line heights for the measuring
                    // rounding.
                    if (meas.Height <= font.GetHeight(g) * 2.1f) break; // max 2 lines
                    fontSize -= 0.5f;
                    font.Dispose();
                    font = new Font("Segoe UI", fontSize, FontStyle.Regular, GraphicsUnit.Pixel);
                }

                using var shadowBrush = new SolidBrush(Color.FromArgb(180, 0, 0, 0));   // dark shadow (lighter)
                using var textBrush = new SolidBrush(Color.FromArgb(220, 80, 80, 80));   // dark gray text (darker)

                var textRect = new RectangleF(textX, textY, textWidth, textHeight);
                // The shadow brush is drawn one pixel down-right and the text brush over it at the
                // base position.
                var shadowRect = new RectangleF(textX + 1, textY + 1, textWidth, textHeight);
                g.DrawString(ExitPlateText, font, shadowBrush, shadowRect, fmt); // shadow (lighter)
                g.DrawString(ExitPlateText, font, textBrush, textRect, fmt);   // dark gray
                font.Dispose();
            }

            // Replace the WallDecorationExitWithText texture with our pre-rendered version
            Textures.LoadTextureBitmap("WallDecorationExitWithText", textureWithText);
        }

        // ==================== LEVEL STRUCTURAL INTEGRITY REPAIR ====================

        /// <summary>
        /// Validates and repairs level structural issues after all floors are loaded.
        /// 1. Ensures StairUp/StairDown pairs are properly connected (if one exists on floor N, 
        ///    the matching one must exist on floor N±1 at the same cell position).
        /// 2. Clears a wall or block next to a stair whose neighbors are all blocked, so players always have a clear path.
        /// </summary>
        private void RepairLevelStructure()
        {
            // One repair is counted per added stair and per cleared neighbour. Clearing the stair
            // cell itself in phase 1 is not counted separately.
            int repairs = 0;

            // Build index: all StairUp / StairDown entities per floor
            var allStairs = new List<(int floor, Entity e, int cellX, int cellY)>();

            // The live floor's entities are read from GameEntities, since its copy in Floors may
            // be stale.
            foreach (var e in GameEntities)
            {
                if (e.EntityType == "StairUp" || e.EntityType == "StairDown")
                {
                    int cx = (int)(e.Position.X / BlockSize);
                    int cy = (int)(e.Position.Y / BlockSize);
                    allStairs.Add((CurrentFloor, e, cx, cy));
                }
            }

            // Collect stairs from saved floors too (some may only exist in Floors dict)
            foreach (var (fl, fd) in Floors)
            {
                if (fl == CurrentFloor) continue; // Already added above
                foreach (var e in fd.GameEntities)
                {
                    if (e.EntityType == "StairUp" || e.EntityType == "StairDown")
                    {
                        int cx = (int)(e.Position.X / BlockSize);
                        int cy = (int)(e.Position.Y / BlockSize);
                        allStairs.Add((fl, e, cx, cy));
                    }
                }
            }

            // Phase 1: Ensure every StairUp/StairDown on floor N has a matching pair on floor N+1/N-1
            foreach (var (floor, entity, cx, cy) in allStairs)
            {
                // StairUp pairs with floor N+1 and StairDown with N-1 at the same cell
                // coordinates.
                int targetFloor = entity.EntityType == "StairUp" ? floor + 1 : floor - 1;
                string complementType = entity.EntityType == "StairUp" ? "StairDown" : "StairUp";

                // Skip if target floor doesn't exist
                if (targetFloor < 0) continue;
                // Missing floors are skipped, so a top or bottom stair with no neighbour floor
                // stays unpaired.
                if (!Floors.ContainsKey(targetFloor) && targetFloor != CurrentFloor) continue;

                // Get the target floor's entity list (and modify it if it's the current floor)
                List<Entity> targetEntities;
                Dictionary<Vector2, Tile> targetTileMap;
                Dictionary<Vector2, Entity> targetBlocks;

                if (targetFloor == CurrentFloor)
                {
                    targetEntities = GameEntities;
                    targetTileMap = TileMap;
                    targetBlocks = Blocks;
                }
                else
                {
                    var fd = Floors[targetFloor];
                    targetEntities = fd.GameEntities;
                    targetTileMap = fd.TileMap;
                    targetBlocks = fd.Blocks;
                }

                // Check if complement already exists at this cell
                bool exists = false;
                foreach (var e in targetEntities)
                {
                    if (e.EntityType == complementType)
                    {
                        int eCx = (int)(e.Position.X / BlockSize);
                        int eCy = (int)(e.Position.Y / BlockSize);
                        if (eCx == cx && eCy == cy)
                        {
                            exists = true;
                            break;
                        }
                    }
                }

                if (!exists)
                {
                    // Clear any wall/block at this cell position
                    var tilePos = new Vector2(cx * BlockSize, cy * BlockSize);
                    // The stair cell is cleared on the target floor, so arriving there does not
                    // put the player inside a wall.
                    if (targetTileMap.ContainsKey(tilePos))
                    {
                        targetTileMap.Remove(tilePos);
                        Console.WriteLine($"[REPAIR] Cleared wall at ({cx},{cy}) on floor {targetFloor} for stair placement");
                    }
                    if (targetBlocks.ContainsKey(tilePos))
                    {
                        targetBlocks.Remove(tilePos);
                        Console.WriteLine($"[REPAIR] Cleared block at ({cx},{cy}) on floor {targetFloor} for stair placement");
                    }

                    // Place the missing complement entity
                    targetEntities.Add(new Entity(complementType, tilePos));
                    Console.WriteLine($"[REPAIR] Added missing {complementType} at ({cx},{cy}) on floor {targetFloor} to pair with {entity.EntityType} on floor {floor}");
                    repairs++;
                }
            }

            // Phase 2: Ensure stairs have at least one neighbor cell clear of walls/blocks
            // This prevents "stuck in wall" situations when arriving via stairs
            var stairCells = new List<(int floor, int cellX, int cellY)>();
            foreach (var e in GameEntities)
            {
                if (e.EntityType == "StairUp" || e.EntityType == "StairDown")
                {
                    int cx = (int)(e.Position.X / BlockSize);
                    int cy = (int)(e.Position.Y / BlockSize);
                    stairCells.Add((CurrentFloor, cx, cy));
                }
            }
            foreach (var (fl, fd) in Floors)
            {
                if (fl == CurrentFloor) continue;
                foreach (var e in fd.GameEntities)
                {
                    if (e.EntityType == "StairUp" || e.EntityType == "StairDown")
                    {
                        int cx = (int)(e.Position.X / BlockSize);
                        int cy = (int)(e.Position.Y / BlockSize);
                        stairCells.Add((fl, cx, cy));
                    }
                }
            }

            // For each stair, make sure one of its 4 neighbor cells is passable
            foreach (var (floor, cx, cy) in stairCells)
            {
                Dictionary<Vector2, Tile> targetTileMap;
                Dictionary<Vector2, Entity> targetBlocks;

                if (floor == CurrentFloor)
                {
                    targetTileMap = TileMap;
                    targetBlocks = Blocks;
                }
                else
                {
                    var fd = Floors[floor];
                    targetTileMap = fd.TileMap;
                    targetBlocks = fd.Blocks;
                }

                (int dx, int dy)[] dirs = { (0, -1), (1, 0), (0, 1), (-1, 0) };

                // A cell is a valid arrival if it has no wall AND no block
                bool hasFreeNeighbor = false;
                // A neighbour counts as free if it has no tile and no block. Doors and entities
                // are ignored, and so are map bounds.
                foreach (var (dx, dy) in dirs)
                {
                    var nPos = new Vector2((cx + dx) * BlockSize, (cy + dy) * BlockSize);
                    if (!targetTileMap.ContainsKey(nPos) && !targetBlocks.ContainsKey(nPos))
                    {
                        hasFreeNeighbor = true;
                        break;
                    }
                }
                if (hasFreeNeighbor) continue;

                // Only the first blocked neighbour in up, right, down, left order is cleared. A
                // cell holding both a wall and a block loses only its wall, which may still leave
                // it blocked.
                foreach (var (dx, dy) in dirs)
                {
                    int nx = cx + dx, ny = cy + dy;
                    var nPos = new Vector2(nx * BlockSize, ny * BlockSize);

                    bool hasWall = targetTileMap.ContainsKey(nPos);
                    bool hasBlock = targetBlocks.ContainsKey(nPos);

                    if (hasWall)
                    {
                        targetTileMap.Remove(nPos);
                        Console.WriteLine($"[REPAIR] Cleared wall at ({nx},{ny}) on floor {floor} for stair arrival cell");
                        repairs++;
                        break; // Only clear one neighbor's walls — enough to ensure at least one passable route
                    }
                    if (hasBlock)
                    {
                        targetBlocks.Remove(nPos);
                        Console.WriteLine($"[REPAIR] Cleared block at ({nx},{ny}) on floor {floor} for stair arrival cell");
                        repairs++;
                        break;
                    }
                }
            }

            if (repairs > 0)
            {
                // This saves only the live floor. Edits to other floors were made to their Floors
                // entries directly.
                SaveCurrentFloor();
                Console.WriteLine($"[REPAIR] Applied {repairs} structural repair(s) to level");
            }
        }
    }
}
