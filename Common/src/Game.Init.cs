using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using Common.Enemies;
using Common.Items;
using Common.Rendering;
using Common.SaveSystem;

namespace Common
{
    public partial class Game : GameEngineBase
    {
        // Entity types that stand in a cell and stop movement and shots.
        private static readonly string[] BlockingEntityTypes =
        {
            "Statue", "PilarComLink", "PilarScrew", "PilarTree", "PilarStandard", "PilarBush", "PilarBush2",
        };

        // Entity types that are stepped on, passed or only marked.
        private static readonly string[] PassableEntityTypes =
        {
            "StairUp", "StairDown", "FloorGap", "CeilingGap", "ItemBox", "ExitPortal", "Teleportal",
            "ArtifactPedestal", "Elevator", "ElevatorPipe", "PlacedMine", "ForceField",
        };

        /// <summary>
        /// Loads the active level (CampaignLevelResolver.ActiveLevelDirectory, else the current
        /// directory) into this player's game: every floor bitmap, item boxes, spawn, lifts, sky
        /// and button configuration. Set PlayerNumber and IsBotControlled before calling.
        /// </summary>
        public void Init()
        {
            RegisterEntityTypes();
            controlScheme = PlayerControlSchemes.GetForPlayer(PlayerNumber);
            AnimationController = new SpriteAnimationController(PlayerAvatarManager.GetAvatarSpritesForPlayer(PlayerNumber));
            EnemyManager = EnemyManager.GetSharedInstance(BlockSize);
            RegisterEnemyTextures();
            GenerateFloorTextures();

            // The item box registry is static and shared by all players, so only the first game
            // of a session fills it; the others would add every item again.
            if (Renderer3D.GameInstances.Count == 0)
                ItemBoxes.LoadFromFile(CampaignLevelResolver.ResolveLevelFilePath("levelmap_itemboxes.json"));

            // Floors are numbered without gaps, as the editor writes them: levelmap.bmp is floor 0
            // and the scan stops at the first missing levelmap_floorN.bmp.
            Floors.Clear();
            _elevators.Clear();
            string floor0Path = CampaignLevelResolver.ResolveLevelFilePath("levelmap.bmp");
            if (File.Exists(floor0Path))
                LoadFloorFromFile(floor0Path, 0);
            for (int i = 1; i < 100; i++)
            {
                string floorPath = CampaignLevelResolver.ResolveLevelFilePath($"levelmap_floor{i}.bmp");
                if (!File.Exists(floorPath)) break;
                LoadFloorFromFile(floorPath, i);
            }
            _currentLoadingFloor = -1;
            ApplyPushbuttonConfig(CampaignLevelResolver.ResolveLevelFilePath("levelmap_pushbuttons.json"));
            // Every game reads the ambush groups so its own pickups can fire them; only the first
            // game's load spawns their dormant enemies into the shared manager.
            Ambushes.Load(CampaignLevelResolver.ResolveLevelFilePath("levelmap_ambushes.json"), EnemyManager);
            ArtifactGate.Load(CampaignLevelResolver.ResolveLevelFilePath("levelmap_artifactgate.json"));
            // The first game spawned the level's enemies into the shared manager; later games
            // must not add a second set.
            EnemyManager.MarkEnemiesSpawned();

            // Floor 0 becomes the live floor directly: SwitchToFloor would first save the still
            // empty live maps over it.
            CurrentFloor = 0;
            if (Floors.TryGetValue(0, out var startFloor))
            {
                TileMap = new Dictionary<Vector2, Tile>(startFloor.TileMap);
                Doors = new Dictionary<Vector2, Entity>(startFloor.Doors);
                Blocks = new Dictionary<Vector2, Entity>(startFloor.Blocks);
                GameEntities = new List<Entity>(startFloor.GameEntities);
                FloorTextureMap = new Dictionary<Vector2, string>(startFloor.FloorTextureMap);
                CeilingTextureMap = new Dictionary<Vector2, string>(startFloor.CeilingTextureMap);
                WaterZoneMap = new Dictionary<Vector2, string>(startFloor.WaterZoneMap);
                WallDecorations = new HashSet<Vector2>(startFloor.WallDecorations);
                WallDecorationsExit = new HashSet<Vector2>(startFloor.WallDecorationsExit);
            }

            // Players take the spawns in turn; with fewer spawns than players they share them.
            if (GameState.SpawnPoints.Count > 0)
            {
                int s = (PlayerNumber - 1) % GameState.SpawnPoints.Count;
                PlayerPos = new Vector2(GameState.SpawnPoints[s].X, GameState.SpawnPoints[s].Y);
                PlayerAngle = new Angle((double)GameState.SpawnAngles[s]);
                if (GameState.SpawnFloors[s] != 0)
                    SwitchToFloor(GameState.SpawnFloors[s], true);
            }

            // A debug start floor above the level's own floors is reached through generated
            // floors, joined to floor 0 by a stair near the spawn.
            if (DebugStartFloor > 0 && !Floors.ContainsKey(DebugStartFloor) && CurrentFloor == 0)
            {
                EnsureStairOnFloor0(MapWidth, MapHeight);
                for (int f = 1; f <= DebugStartFloor; f++)
                {
                    if (!Floors.ContainsKey(f))
                        GenerateRandomFloor(f, MapWidth, MapHeight);
                }
            }
            RepairLevelStructure();

            BuildElevators();
            SetUpRoomSky();
            LoadFloorbuttonConfig(CampaignLevelResolver.ResolveLevelFilePath("levelmap_floorbuttons.json"));
            LoadTeleportalConfig(CampaignLevelResolver.ResolveLevelFilePath("levelmap_teleportals.json"));

            if (DebugStartFloor >= 0 && DebugStartFloor != CurrentFloor && Floors.ContainsKey(DebugStartFloor))
            {
                SwitchToFloor(DebugStartFloor);
                // The stair the start puts the player on counts as just used.
                _stairLatchedEntity = FindNearbyStair();
            }

            UpdateCurrentSkyTexture();
            GameState.UpdatePlayer(PlayerNumber, PlayerPos, PlayerAngle, skyTexture: CurrentSkyTexture, currentFloor: CurrentFloor);
            Console.WriteLine($"[INIT] Player {PlayerNumber}: {Floors.Count} floor(s) {MapWidth}x{MapHeight}, at ({PlayerPos.X},{PlayerPos.Y}) floor {CurrentFloor}");
        }

        /// <summary>
        /// Opens a bitmap without keeping its file locked, so the editor can save over a level
        /// that a game has open.
        /// </summary>
        private Bitmap LoadBitmapWithoutLock(string path)
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return new Bitmap(fs);
        }

        /// <summary>
        /// Reads one floor bitmap, one pixel per cell, into the live collections. Colours are
        /// decoded by the editor's own table (MapEditorModel.IdentifyPixel), so the game reads
        /// exactly what the editor writes. Unknown colours are left empty.
        /// </summary>
        private void LoadTilesAndEntities(Bitmap bmp)
        {
            if (_currentLoadingFloor == 0)
                roomSkyManager.Initialize(bmp);

            int floor = _currentLoadingFloor;
            for (int x = 0; x < bmp.Width; x++)
            {
                for (int y = 0; y < bmp.Height; y++)
                {
                    var brush = MapEditorModel.IdentifyPixel(bmp.GetPixel(x, y));
                    if (brush == null) continue;
                    string name = brush.Value.ToString();
                    switch (brush.Value)
                    {
                        case MapEditorModel.BrushType.Eraser:
                            break;
                        case MapEditorModel.BrushType.Wall:
                        case MapEditorModel.BrushType.WallMetallic:
                        case MapEditorModel.BrushType.IndoorWall:
                        case MapEditorModel.BrushType.IndoorWall2:
                        case MapEditorModel.BrushType.OutdoorWall:
                        case MapEditorModel.BrushType.OutdoorWall2:
                        case MapEditorModel.BrushType.OutdoorWallMountain:
                            AddTile(name, x, y);
                            break;
                        case MapEditorModel.BrushType.Door:
                        case MapEditorModel.BrushType.Door90:
                            AddDoor(name, x, y);
                            break;
                        case MapEditorModel.BrushType.DoorLock_Civilian:
                        case MapEditorModel.BrushType.DoorLock_Employee:
                        case MapEditorModel.BrushType.DoorLock_Officers:
                        case MapEditorModel.BrushType.DoorLock_Master:
                        case MapEditorModel.BrushType.Door90Lock_Civilian:
                        case MapEditorModel.BrushType.Door90Lock_Employee:
                        case MapEditorModel.BrushType.Door90Lock_Officers:
                        case MapEditorModel.BrushType.Door90Lock_Master:
                            // "Door90Lock_Master" gives a Door90 that needs the Master card; the
                            // card name is an AccessCardLevel, as the door logic parses it.
                            var lockParts = name.Split("Lock_");
                            AddDoor(lockParts[0], x, y, lockParts[1]);
                            break;
                        case MapEditorModel.BrushType.Block:
                            AddBlock("Block", "Block", x, y);
                            break;
                        case MapEditorModel.BrushType.PushBlock:
                            AddPushBlock(x, y);
                            break;
                        case MapEditorModel.BrushType.Spawn_N:
                        case MapEditorModel.BrushType.Spawn_E:
                        case MapEditorModel.BrushType.Spawn_S:
                        case MapEditorModel.BrushType.Spawn_W:
                            // Spawns face 0 = north, 90 = east, 180 = south, 270 = west, the
                            // quadrants the map viewer uses.
                            AddSpawnPoint(x, y, (brush.Value - MapEditorModel.BrushType.Spawn_N) * 90, floor);
                            break;
                        case MapEditorModel.BrushType.ElevatorEntity:
                            AddEntity("Elevator", x, y);
                            break;
                        case MapEditorModel.BrushType.ElevatorPipeEntity:
                            AddEntity("ElevatorPipe", x, y);
                            break;
                        case MapEditorModel.BrushType.PlacedMineEntity:
                            AddEntity("PlacedMine", x, y);
                            MineManager.PlaceMapMine(floor, new Vector2(x * BlockSize, y * BlockSize), MapMineDamage);
                            break;
                        case MapEditorModel.BrushType.Gargoyle:
                        case MapEditorModel.BrushType.WingedGargoyle:
                        case MapEditorModel.BrushType.Sith:
                        case MapEditorModel.BrushType.AHL_CIM:
                        case MapEditorModel.BrushType.AHL_CIM_2000:
                        case MapEditorModel.BrushType.Elyste:
                        case MapEditorModel.BrushType.Hadrahl:
                        case MapEditorModel.BrushType.Hoverbot:
                        case MapEditorModel.BrushType.Rahl:
                        case MapEditorModel.BrushType.Robodyne:
                        case MapEditorModel.BrushType.SwampMan:
                        case MapEditorModel.BrushType.Xenom:
                        case MapEditorModel.BrushType.Lizard:
                        case MapEditorModel.BrushType.Shark:
                            // The brush name is the enemy id in Data/Enemies.json.
                            EnemyManager.SpawnEnemy(name, x, y, floor);
                            break;
                        case MapEditorModel.BrushType.Sentry_N:
                            EnemyManager.SpawnEnemy("Sentry", x, y, floor, 0);
                            break;
                        case MapEditorModel.BrushType.Sentry_E:
                            EnemyManager.SpawnEnemy("Sentry", x, y, floor, 90);
                            break;
                        case MapEditorModel.BrushType.Sentry_S:
                            EnemyManager.SpawnEnemy("Sentry", x, y, floor, 180);
                            break;
                        case MapEditorModel.BrushType.Sentry_W:
                            EnemyManager.SpawnEnemy("Sentry", x, y, floor, 270);
                            break;
                        case MapEditorModel.BrushType.WaterShallow:
                        case MapEditorModel.BrushType.WaterShallowMud:
                        case MapEditorModel.BrushType.WaterShallowIndoor:
                            // The zone is the kind of water the damage rules know; the brush
                            // picks its look.
                            AddWaterZone("WaterShallow", x, y);
                            AddFloorTile(name, x, y);
                            break;
                        case MapEditorModel.BrushType.WaterFull:
                        case MapEditorModel.BrushType.WaterFullIndoor:
                            AddWaterZone("WaterFull", x, y);
                            AddFloorTile(name, x, y);
                            break;
                        case MapEditorModel.BrushType.Pushbutton:
                            AddPushbutton(x, y);
                            break;
                        case MapEditorModel.BrushType.ForceField:
                            // Walled like a wall until a pushbutton removes both.
                            AddTile("ForceField", x, y);
                            AddEntity("ForceField", x, y);
                            break;
                        case MapEditorModel.BrushType.WallDecoration:
                            AddWallDecoration(x, y);
                            break;
                        case MapEditorModel.BrushType.WallDecorationExit:
                            AddWallDecorationExit(x, y);
                            break;
                        case MapEditorModel.BrushType.FloorButton:
                            AddFloorButton(x, y);
                            break;
                        default:
                            if (MapEditorModel.BrushDefs[brush.Value].Category == "Floors")
                                AddFloorTile(name, x, y);
                            else
                                AddEntity(name, x, y);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Registers a spawn once per level; every player's Init reads the same bitmap.
        /// </summary>
        private void AddSpawnPoint(int x, int y, double angle, int floor)
        {
            var pos = new Vector2(x * BlockSize + BlockSize / 2.0, y * BlockSize + BlockSize / 2.0);
            for (int i = 0; i < GameState.SpawnPoints.Count; i++)
            {
                if (GameState.SpawnPoints[i] == pos && GameState.SpawnFloors[i] == floor) return;
            }
            GameState.SpawnPoints.Add(pos);
            GameState.SpawnAngles.Add(new Angle(angle));
            GameState.SpawnFloors.Add(floor);
        }

        /// <summary>
        /// The entity of the given type in the player's cell, or null.
        /// </summary>
        private Entity? FindNearbyEntity(string entityType)
        {
            var cell = GetCellForPosition(PlayerPos);
            foreach (var e in GameEntities)
            {
                if (e.EntityType == entityType && e.Position == cell)
                    return e;
            }
            return null;
        }

        /// <summary>
        /// The StairUp or StairDown in the player's cell, or null.
        /// </summary>
        private Entity? FindNearbyStair()
        {
            return FindNearbyEntity("StairUp") ?? FindNearbyEntity("StairDown");
        }

        /// <summary>
        /// A lift that a floor button starts waits, inactive, for that button.
        /// </summary>
        private void MarkLiftAsInactive(int x, int y)
        {
            var pos = new Vector2(x * BlockSize, y * BlockSize);
            foreach (var elev in _elevators)
            {
                if (elev.Position == pos)
                    elev.data["Active"] = false;
            }
        }

        /// <summary>
        /// One lift per cell that holds an Elevator pixel on any floor: it travels between the
        /// lowest and highest of those floors, starting at the lowest.
        /// </summary>
        private void BuildElevators()
        {
            var shafts = new SortedDictionary<(double x, double y), List<int>>();
            foreach (var (floor, fd) in Floors)
            {
                foreach (var e in fd.GameEntities.Where(e => e.EntityType == "Elevator"))
                {
                    if (!shafts.TryGetValue((e.Position.X, e.Position.Y), out var floors))
                        shafts[(e.Position.X, e.Position.Y)] = floors = new List<int>();
                    floors.Add(floor);
                }
            }
            foreach (var ((x, y), floors) in shafts)
            {
                var lift = new Entity("Elevator", new Vector2(x, y));
                lift.data["MinFloor"] = floors.Min();
                lift.data["MaxFloor"] = floors.Max();
                lift.data["CurrentFloor"] = floors.Min();
                lift.data["Direction"] = 1;
                lift.data["Active"] = true;
                lift.data["TriggerOnStep"] = false;
                lift.data["TimerMs"] = 0L;
                lift.data["IntervalMs"] = 3000L;
                _elevators.Add(lift);
            }
        }

        private void SetUpRoomSky()
        {
            foreach (var (floor, fd) in Floors)
            {
                string skyName = floor == 0 ? "levelmap_sky.bmp" : $"levelmap_sky_floor{floor}.bmp";
                roomSkyManager.LoadSkyMap(CampaignLevelResolver.ResolveLevelFilePath(skyName), BlockSize, floor);
                var entities = floor == CurrentFloor ? GameEntities : fd.GameEntities;
                roomSkyManager.RegisterStairCells(floor, entities, BlockSize);
                roomSkyManager.RegisterFloorContent(floor, fd.TileMap.Keys.Concat(fd.FloorTextureMap.Keys), BlockSize);
            }
            roomSkyManager.RegisterElevators(_elevators, BlockSize);
            roomSkyManager.SetSpawnRoomOutdoor(GameState.SpawnPoints, BlockSize);
            roomSkyManager.CurrentFloor = CurrentFloor;
        }

        /// <summary>
        /// Gives each Teleportal listed in levelmap_teleportals.json (cells, as the editor keeps
        /// them) its destination: the centre of the destination cell.
        /// </summary>
        private void LoadTeleportalConfig(string path)
        {
            if (!File.Exists(path)) return;
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                if (!doc.RootElement.TryGetProperty("teleportals", out var arr)) return;
                foreach (var elem in arr.EnumerateArray())
                {
                    int floor = elem.GetProperty("floor").GetInt32();
                    var pos = new Vector2(elem.GetProperty("x").GetInt32() * BlockSize, elem.GetProperty("y").GetInt32() * BlockSize);
                    var entities = floor == CurrentFloor ? GameEntities : Floors.TryGetValue(floor, out var fd) ? fd.GameEntities : null;
                    var tp = entities?.FirstOrDefault(e => e.EntityType == "Teleportal" && e.Position == pos);
                    if (tp == null) continue;
                    tp.data["DestFloor"] = elem.GetProperty("destFloor").GetInt32();
                    tp.data["DestX"] = (int)elem.GetProperty("destX").GetDouble() * BlockSize + BlockSize / 2.0;
                    tp.data["DestY"] = (int)elem.GetProperty("destY").GetDouble() * BlockSize + BlockSize / 2.0;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[TELEPORT] Failed to load config: " + ex.Message);
            }
        }

        /// <summary>
        /// Gives the level's pushbuttons the actions the editor saved for them, read with the
        /// editor's own model.
        /// </summary>
        private void ApplyPushbuttonConfig(string path)
        {
            var model = new MapEditorModel();
            model.LoadPushbuttons(path);
            foreach (var pb in Pushbuttons.Values.SelectMany(list => list))
            {
                if (!model.Pushbuttons.TryGetValue((pb.Floor, pb.X, pb.Y), out var d)) continue;
                pb.ActionType = d.ActionType;
                (pb.TargetDoorFloor, pb.TargetDoorX, pb.TargetDoorY) = (d.TargetDoorFloor, d.TargetDoorX, d.TargetDoorY);
                (pb.TargetLiftFloor, pb.TargetLiftX, pb.TargetLiftY) = (d.TargetLiftFloor, d.TargetLiftX, d.TargetLiftY);
                (pb.TargetBlockFloor, pb.TargetBlockX, pb.TargetBlockY) = (d.TargetBlockFloor, d.TargetBlockX, d.TargetBlockY);
                (pb.TargetUnlockDoorFloor, pb.TargetUnlockDoorX, pb.TargetUnlockDoorY) = (d.TargetUnlockDoorFloor, d.TargetUnlockDoorX, d.TargetUnlockDoorY);
                (pb.TargetForceFieldFloor, pb.TargetForceFieldX, pb.TargetForceFieldY) = (d.TargetForceFieldFloor, d.TargetForceFieldX, d.TargetForceFieldY);
                Console.WriteLine($"[PUSHBUTTON] Configured ({pb.X},{pb.Y}) floor {pb.Floor}: action={pb.ActionType}");
            }
        }

        /// <summary>
        /// Registers every entity type a level can hold, once per process.
        /// </summary>
        private static void RegisterEntityTypes()
        {
            if (Entities.GetEntity("Door") != null) return;
            Entities.AddEntity("Door", new EntityType { Type = EntityType.EntityClass.DOOR, Texture = new List<string> { "Door" } });
            Entities.AddEntity("Door90", new EntityType { Type = EntityType.EntityClass.DOOR90, Texture = new List<string> { "Door90" } });
            foreach (var id in BlockingEntityTypes)
                Entities.AddEntity(id, new EntityType { Type = EntityType.EntityClass.OBJECT, BlocksMovement = true, Texture = new List<string> { id } });
            foreach (var id in PassableEntityTypes)
                Entities.AddEntity(id, new EntityType { Type = EntityType.EntityClass.OBJECT, Texture = new List<string> { id } });
        }

        /// <summary>
        /// Loads each enemy's images from Textures/&lt;textureFolder&gt;/: Front.png is its
        /// default texture, and Front/Right/Back/Left/Attack.png its directional and attack ones.
        /// </summary>
        private static void RegisterEnemyTextures()
        {
            if (_enemyTexturesRegistered) return;
            _enemyTexturesRegistered = true;
            foreach (var id in EnemyManager.GetAllEnemyIds())
            {
                var def = EnemyManager.GetDefinition(id);
                foreach (var pose in new[] { "Front", "Right", "Back", "Left", "Attack" })
                {
                    string path = Textures.ResolveAssetPath(Textures.ResolveTexturePath(Path.Combine("Textures", def!.TextureFolder, pose + ".png")));
                    if (!File.Exists(path)) continue;
                    var bmp = new Bitmap(path);
                    Textures.LoadTextureBitmap($"Enemy_{id}_{pose}", bmp);
                    if (pose == "Front")
                        Textures.LoadTextureBitmap($"Enemy_{id}", bmp);
                }
            }
        }

        /// <summary>
        /// A floor brush without an image of its own gets a flat texture in its editor colour.
        /// </summary>
        private static void GenerateFloorTextures()
        {
            if (_floorTexturesGenerated) return;
            _floorTexturesGenerated = true;
            foreach (var (brush, def) in MapEditorModel.BrushDefs)
            {
                if ((def.Category != "Floors" && def.Category != "Water") || Textures.HasTexture(brush.ToString())) continue;
                var bmp = new Bitmap(64, 64);
                using (var g = Graphics.FromImage(bmp))
                    g.Clear(MapEditorModel.GetDisplayColor(brush));
                Textures.LoadTextureBitmap(brush.ToString(), bmp);
            }
        }
    }
}
