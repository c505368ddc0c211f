/*
 * Holds an editable multi-floor tile map in which every cell is a Color, and that colour encodes
 * what occupies the cell: walls, doors, enemies, floor types or spawns, plus a separate sky layer
 * for each floor. The static BrushDefs table gives each BrushType its file colour, IdentifyPixel
 * and IdentifySkyPixel turn colours back into brushes, and GetDisplayColor and GetCellLabel give
 * the on-screen look. Loading reads the base bitmap and consecutive levelmap_floorN.bmp files into
 * Floors, then sky bitmaps into SkyLayers, fills any gaps with EnsureSkyLayers, and then reads
 * item box, pushbutton and teleportal JSON into dictionaries keyed by (floor, x, y). All floor and
 * sky arrays share MapWidth and MapHeight, and floor loading may enlarge them, so floors must be
 * loaded before sky layers. Pixels refers to the array of the current floor and is reassigned by
 * the loads, CreateNewMap and SwitchFloor.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Text.Json;
using Common.Items;

namespace Common
{
    public class MapEditorModel
    {
        // ── Grid constants ──
        public const int DefaultMapWidth = 32;
        /// <summary>
        /// LoadFromDirectory passes these two defaults to CreateNewMap when no levelmap.bmp exists,
        /// which gives a single 32 by 32 all-black floor.
        /// </summary>
        public const int DefaultMapHeight = 32;
        public const int MinCellSize = 8;
        public const int MaxCellSize = 64;

        // ── Instance state ──
        public int MapWidth { get; set; }
        /// <summary>
        /// MapWidth and MapHeight are the shared size of every floor and sky array. Both save loops
        /// index each array up to these bounds, so any array smaller than this would throw there.
        /// LoadFloorFromFile keeps all floors padded to this size.
        /// </summary>
        public int MapHeight { get; set; }
        /// <summary>
        /// Index into Floors. It is changed only together with Pixels, by the load methods,
        /// CreateNewMap and SwitchFloor.
        /// </summary>
        public int CurrentFloor { get; set; }
        /// <summary>
        /// This is the same array instance as Floors[CurrentFloor], not a copy, so painting through
        /// Pixels changes that floor directly and the change is what SaveToFile writes.
        /// </summary>
        public Color[,] Pixels { get; set; }
        /// <summary>
        /// Index 0 is the base bitmap, and index N comes from levelmap_floorN.bmp. Each array is
        /// indexed [x, y]. During loading a slot may briefly hold a null placeholder until its
        /// bitmap is read.
        /// </summary>
        public List<Color[,]> Floors { get; set; } = new();
        /// <summary>
        /// Once EnsureSkyLayers has run, this list has at least one layer per floor and no nulls.
        /// Before that, LoadSkyLayerFromFile can leave null placeholders for sky files that were
        /// skipped.
        /// </summary>
        public List<Color[,]> SkyLayers { get; set; } = new();
        /// <summary>
        /// LoadFromDirectory sets this to the directory it was given, and LoadFromFile sets it to
        /// the folder of the opened file, or "." when that folder is null. CreateNewMap does not
        /// touch it.
        /// </summary>
        public string LoadedDirectory { get; set; }
        /// <summary>
        /// An empty list may sit under a key, but SaveItemBoxes leaves such cells out of the file.
        /// </summary>
        public Dictionary<(int floor, int x, int y), List<ItemDefinition>> ItemBoxes { get; set; } = new();
        public Dictionary<(int floor, int x, int y), PushbuttonEditorData> Pushbuttons { get; set; } = new();
        /// <summary>
        /// Maps a portal cell to its destination cell. LoadTeleportals truncates the destination X
        /// and Y from JSON numbers to ints.
        /// </summary>
        public Dictionary<(int floor, int x, int y), (int destFloor, int destX, int destY)> Teleportals { get; set; } = new();

        // ═══════════════════════════════════════════════════════
        // Brush type enum
        // ═══════════════════════════════════════════════════════
        public enum BrushType
        {
            /// <summary>
            /// The numeric enum values only identify brushes. The colour each brush writes into a
            /// bitmap comes from BrushDefs, and IdentifyPixel maps colours back to brushes, so
            /// renumbering these values does not change the file format.
            /// </summary>
            Eraser = 0,
            Wall = 1,
            WallMetallic = 2,
            Door = 3,
            Door90 = 4,
            Block = 5,
            Statue = 6,
            Spawn_N = 7,
            Spawn_E = 8,
            Spawn_S = 9,
            Spawn_W = 10,
            StairUp = 11,
            StairDown = 12,
            FloorGap = 13,
            CeilingGap = 14,
            ItemBox = 15,
            ExitPortal = 16,
            Teleportal = 17,
            // Pilars
            PilarComLink = 18,
            PilarScrew = 19,
            PilarTree = 20,
            PilarStandard = 21,
            PilarBush = 22,
            PilarBush2 = 23,
            // Enemies
            Gargoyle = 24,
            WingedGargoyle = 25,
            Sith = 26,
            AHL_CIM = 27,
            AHL_CIM_2000 = 28,
            Elyste = 29,
            Hadrahl = 30,
            Hoverbot = 31,
            Rahl = 32,
            Robodyne = 33,
            SwampMan = 34,
            Xenom = 35,
            Lizard = 36,
            Sentry_N = 37,
            Sentry_E = 38,
            Sentry_S = 39,
            Sentry_W = 40,
            Shark = 41,
            PushBlock = 42,
            // Sky
            Sky_Ceiling = 43,
            /// <summary>
            /// Sky brush colours must be decoded with IdentifySkyPixel, not IdentifyPixel.
            /// IdentifyPixel would read Sky_Ceiling's black as Eraser, and it returns null for
            /// (0,0,1) and (0,0,2).
            /// </summary>
            Sky_OutdoorDay = 44,
            Sky_OutdoorNight = 45,
            // Door Locks
            DoorLock_Civilian = 46,
            DoorLock_Employee = 47,
            DoorLock_Officers = 48,
            DoorLock_Master = 49,
            Door90Lock_Civilian = 50,
            Door90Lock_Employee = 51,
            Door90Lock_Officers = 52,
            Door90Lock_Master = 53,
            // Floors
            DirtGround1 = 54,
            DirtGround2 = 55,
            FloorGreen = 56,
            MountainRock = 57,
            Mud = 58,
            // Wall Types
            IndoorWall = 59,
            IndoorWall2 = 60,
            OutdoorWall = 61,
            OutdoorWall2 = 62,
            OutdoorWallMountain = 63,
            // Extra
            ElevatorEntity = 64,
            ElevatorPipeEntity = 65,
            PlacedMineEntity = 66,
            // Water
            WaterShallow = 67,
            WaterShallowMud = 68,
            WaterFull = 69,
            WaterShallowIndoor = 70,
            WaterFullIndoor = 71,
            // Pushbutton
            Pushbutton = 72,
            ForceField = 73,
            GrassFloor = 74,
            FloorSciFi = 75,
            OutsideFloor = 76,
            ArtifactPedestal = 77,
            WallDecoration = 78,
            WallDecorationExit = 79,
            FloorButton = 80,
        }

        /// <summary>
        /// Name is the label for the brush picker, Color is the exact RGB written into the map
        /// bitmap, and Category groups the brushes. The colours follow the scheme that
        /// IdentifyPixel decodes: G=255 marks walls with B as the variant, B=255 marks entities and
        /// enemies with R as the id, R=0 with G=128 marks floors and water with B as the id, and
        /// R=255 marks spawns with G as the direction. For example, Gargoyle is (18,0,255), and
        /// IdentifyPixel takes the B==255 branch with R=18 and returns Gargoyle.
        /// </summary>
        public static readonly Dictionary<BrushType, (string Name, Color Color, string Category)> BrushDefs = new()
        {
            { BrushType.Eraser, ("Eraser (Empty)", Color.Black, "Tools") },
            { BrushType.Wall, ("Wall", Color.FromArgb(0, 255, 0), "Walls") },
            { BrushType.WallMetallic, ("Wall - Metallic", Color.FromArgb(0, 255, 1), "Walls") },
            { BrushType.Door, ("Door", Color.FromArgb(0, 0, 255), "Entities") },
            { BrushType.Door90, ("Door 90°", Color.FromArgb(1, 0, 255), "Entities") },
            { BrushType.Block, ("Block", Color.FromArgb(2, 0, 255), "Entities") },
            { BrushType.Statue, ("Statue", Color.FromArgb(5, 0, 255), "Entities") },
            { BrushType.Spawn_N, ("Spawn ↑ North", Color.FromArgb(255, 0, 0), "Spawns") },
            { BrushType.Spawn_E, ("Spawn → East", Color.FromArgb(255, 1, 0), "Spawns") },
            { BrushType.Spawn_S, ("Spawn ↓ South", Color.FromArgb(255, 2, 0), "Spawns") },
            { BrushType.Spawn_W, ("Spawn ← West", Color.FromArgb(255, 3, 0), "Spawns") },
            { BrushType.StairUp, ("Stair Up", Color.FromArgb(8, 0, 255), "Stairs") },
            { BrushType.StairDown, ("Stair Down", Color.FromArgb(9, 0, 255), "Stairs") },
            { BrushType.FloorGap, ("Floor Gap (Cliff)", Color.FromArgb(10, 0, 255), "Gaps") },
            { BrushType.CeilingGap, ("Ceiling Gap", Color.FromArgb(11, 0, 255), "Gaps") },
            { BrushType.ItemBox, ("Item Box", Color.FromArgb(12, 0, 255), "Items") },
            { BrushType.ExitPortal, ("Exit Portal", Color.FromArgb(13, 0, 255), "Entities") },
            { BrushType.Teleportal, ("Teleportal", Color.FromArgb(15, 0, 255), "Entities") },
            { BrushType.PilarComLink, ("Pilar - ComLink", Color.FromArgb(14, 0, 255), "Entities") },
            { BrushType.PilarScrew, ("Pilar - Screw", Color.FromArgb(16, 0, 255), "Entities") },
            { BrushType.PilarTree, ("Pilar - Tree", Color.FromArgb(17, 0, 255), "Entities") },
            { BrushType.PilarStandard, ("Pilar - Standard", Color.FromArgb(48, 0, 255), "Entities") },
            { BrushType.PilarBush, ("Pilar - Bush", Color.FromArgb(55, 0, 255), "Entities") },
            { BrushType.PilarBush2, ("Pilar - Bush 2", Color.FromArgb(56, 0, 255), "Entities") },
            { BrushType.Gargoyle, ("Gargoyle", Color.FromArgb(18, 0, 255), "Enemies") },
            { BrushType.WingedGargoyle, ("Winged Gargoyle", Color.FromArgb(19, 0, 255), "Enemies") },
            { BrushType.Sith, ("Sith", Color.FromArgb(28, 0, 255), "Enemies") },
            { BrushType.AHL_CIM, ("AHL-CIM", Color.FromArgb(30, 0, 255), "Enemies") },
            { BrushType.AHL_CIM_2000, ("AHL-CIM-2000", Color.FromArgb(31, 0, 255), "Enemies") },
            { BrushType.Elyste, ("Elyste", Color.FromArgb(32, 0, 255), "Enemies") },
            { BrushType.Hadrahl, ("Hadrahl", Color.FromArgb(33, 0, 255), "Enemies") },
            { BrushType.Hoverbot, ("Hoverbot", Color.FromArgb(34, 0, 255), "Enemies") },
            { BrushType.Rahl, ("Rahl", Color.FromArgb(35, 0, 255), "Enemies") },
            { BrushType.Robodyne, ("Robodyne", Color.FromArgb(36, 0, 255), "Enemies") },
            { BrushType.SwampMan, ("Swamp Man", Color.FromArgb(37, 0, 255), "Enemies") },
            { BrushType.Xenom, ("Xenom", Color.FromArgb(38, 0, 255), "Enemies") },
            { BrushType.Lizard, ("Lizard", Color.FromArgb(39, 0, 255), "Enemies") },
            { BrushType.Sentry_N, ("Sentry ↑ North", Color.FromArgb(40, 0, 255), "Enemies") },
            { BrushType.Shark, ("Shark", Color.FromArgb(41, 0, 255), "Enemies") },
            { BrushType.Sentry_E, ("Sentry → East", Color.FromArgb(42, 0, 255), "Enemies") },
            { BrushType.Sentry_S, ("Sentry ↓ South", Color.FromArgb(43, 0, 255), "Enemies") },
            { BrushType.Sentry_W, ("Sentry ← West", Color.FromArgb(44, 0, 255), "Enemies") },
            { BrushType.PushBlock, ("Push Block", Color.FromArgb(45, 0, 255), "Entities") },
            { BrushType.DoorLock_Civilian, ("Door [Civilian]", Color.FromArgb(20, 0, 255), "Entities") },
            { BrushType.DoorLock_Employee, ("Door [Employee]", Color.FromArgb(21, 0, 255), "Entities") },
            { BrushType.DoorLock_Officers, ("Door [Officers]", Color.FromArgb(22, 0, 255), "Entities") },
            { BrushType.DoorLock_Master, ("Door [Master]", Color.FromArgb(23, 0, 255), "Entities") },
            { BrushType.Door90Lock_Civilian, ("Door 90° [Civilian]", Color.FromArgb(24, 0, 255), "Entities") },
            { BrushType.Door90Lock_Employee, ("Door 90° [Employee]", Color.FromArgb(25, 0, 255), "Entities") },
            { BrushType.Door90Lock_Officers, ("Door 90° [Officers]", Color.FromArgb(26, 0, 255), "Entities") },
            { BrushType.Door90Lock_Master, ("Door 90° [Master]", Color.FromArgb(27, 0, 255), "Entities") },
            { BrushType.DirtGround1, ("Dirt Ground 1", Color.FromArgb(0, 128, 0), "Floors") },
            { BrushType.DirtGround2, ("Dirt Ground 2", Color.FromArgb(0, 128, 1), "Floors") },
            { BrushType.FloorGreen, ("Floor Green", Color.FromArgb(0, 128, 2), "Floors") },
            { BrushType.MountainRock, ("Mountain Rock", Color.FromArgb(0, 128, 10), "Floors") },
            { BrushType.Mud, ("Mud", Color.FromArgb(0, 128, 11), "Floors") },
            { BrushType.IndoorWall, ("Indoor Wall", Color.FromArgb(0, 255, 6), "Walls") },
            { BrushType.IndoorWall2, ("Indoor Wall 2", Color.FromArgb(0, 255, 7), "Walls") },
            { BrushType.OutdoorWall, ("Outdoor Wall", Color.FromArgb(0, 255, 2), "Walls") },
            { BrushType.OutdoorWall2, ("Outdoor Wall 2", Color.FromArgb(0, 255, 3), "Walls") },
            { BrushType.OutdoorWallMountain, ("Outdoor Wall - Mountain", Color.FromArgb(0, 255, 8), "Walls") },
            { BrushType.ElevatorEntity, ("Elevator Platform", Color.FromArgb(29, 0, 255), "Entities") },
            { BrushType.ElevatorPipeEntity, ("Elevator Pipe", Color.FromArgb(53, 0, 255), "Entities") },
            { BrushType.PlacedMineEntity, ("Placed Mine", Color.FromArgb(54, 0, 255), "Entities") },
            { BrushType.WaterShallow, ("Water Shallow (Dirt)", Color.FromArgb(0, 128, 4), "Water") },
            { BrushType.WaterShallowMud, ("Water Shallow (Mud)", Color.FromArgb(0, 128, 12), "Water") },
            { BrushType.WaterFull, ("Water Full (Dirt)", Color.FromArgb(0, 128, 5), "Water") },
            { BrushType.WaterShallowIndoor, ("Water Shallow (Indoor)", Color.FromArgb(0, 128, 6), "Water") },
            { BrushType.WaterFullIndoor, ("Water Full (Indoor)", Color.FromArgb(0, 128, 7), "Water") },
            { BrushType.Pushbutton, ("Pushbutton", Color.FromArgb(46, 0, 255), "Entities") },
            { BrushType.ForceField, ("Force Field", Color.FromArgb(49, 0, 255), "Entities") },
            { BrushType.GrassFloor, ("Grass Floor", Color.FromArgb(0, 128, 3), "Floors") },
            { BrushType.FloorSciFi, ("Floor Sci-Fi", Color.FromArgb(0, 128, 8), "Floors") },
            { BrushType.OutsideFloor, ("Outside Floor", Color.FromArgb(0, 128, 9), "Floors") },
            { BrushType.ArtifactPedestal, ("Artifact Pedestal", Color.FromArgb(47, 0, 255), "Entities") },
            { BrushType.WallDecoration, ("Wall Decoration", Color.FromArgb(50, 0, 255), "Walls") },
            { BrushType.WallDecorationExit, ("Wall Decoration (Exit)", Color.FromArgb(51, 0, 255), "Walls") },
            { BrushType.FloorButton, ("Floor Button", Color.FromArgb(52, 0, 255), "Entities") },
            { BrushType.Sky_Ceiling, ("Ceiling (Indoor)", Color.FromArgb(0, 0, 0), "Sky") },
            { BrushType.Sky_OutdoorDay, ("Outdoor Day", Color.FromArgb(0, 0, 1), "Sky") },
            { BrushType.Sky_OutdoorNight, ("Outdoor Night", Color.FromArgb(0, 0, 2), "Sky") },
        };

        /// <summary>
        /// Decodes a floor pixel into the brush it encodes, or null when no rule matches. Only R, G
        /// and B are compared; alpha is ignored. The branches are tested in a fixed order, and the
        /// first matching group returns even if a later group would also have matched.
        /// </summary>
        public static BrushType? IdentifyPixel(Color c)
        {
            // Any colour with RGB (0,0,0) is Eraser, whatever its alpha. This covers Color.Black
            // and also default(Color), whose alpha is 0.
            if (c.R == 0 && c.G == 0 && c.B == 0) return BrushType.Eraser;
            // Every colour with G==255 is a wall, whatever its R. A B value with no arm, including
            // 0, falls back to plain Wall. For example, (255,255,0) returns Wall here and never
            // reaches the spawn test below.
            if (c.G == 255)
            {
                return c.B switch
                {
                    1 => BrushType.WallMetallic,
                    2 => BrushType.OutdoorWall,
                    3 => BrushType.OutdoorWall2,
                    6 => BrushType.IndoorWall,
                    7 => BrushType.IndoorWall2,
                    8 => BrushType.OutdoorWallMountain,
                    _ => BrushType.Wall,
                };
            }
            // This is the entity and enemy range, reached only when G is not 255. G is otherwise
            // not checked, so (18,7,255) still reads as Gargoyle. R values 2, 3 and 4 all give
            // Block, while R values with no arm, such as 6, 7 or 57 and above, give null.
            if (c.B == 255)
            {
                return c.R switch
                {
                    0 => BrushType.Door,
                    1 => BrushType.Door90,
                    2 => BrushType.Block,
                    3 => BrushType.Block,
                    4 => BrushType.Block,
                    5 => BrushType.Statue,
                    8 => BrushType.StairUp,
                    9 => BrushType.StairDown,
                    10 => BrushType.FloorGap,
                    11 => BrushType.CeilingGap,
                    12 => BrushType.ItemBox,
                    13 => BrushType.ExitPortal,
                    14 => BrushType.PilarComLink,
                    15 => BrushType.Teleportal,
                    16 => BrushType.PilarScrew,
                    17 => BrushType.PilarTree,
                    18 => BrushType.Gargoyle,
                    19 => BrushType.WingedGargoyle,
                    20 => BrushType.DoorLock_Civilian,
                    21 => BrushType.DoorLock_Employee,
                    22 => BrushType.DoorLock_Officers,
                    23 => BrushType.DoorLock_Master,
                    24 => BrushType.Door90Lock_Civilian,
                    25 => BrushType.Door90Lock_Employee,
                    26 => BrushType.Door90Lock_Officers,
                    27 => BrushType.Door90Lock_Master,
                    28 => BrushType.Sith,
                    30 => BrushType.AHL_CIM,
                    31 => BrushType.AHL_CIM_2000,
                    32 => BrushType.Elyste,
                    33 => BrushType.Hadrahl,
                    34 => BrushType.Hoverbot,
                    35 => BrushType.Rahl,
                    36 => BrushType.Robodyne,
                    37 => BrushType.SwampMan,
                    38 => BrushType.Xenom,
                    39 => BrushType.Lizard,
                    40 => BrushType.Sentry_N,
                    41 => BrushType.Shark,
                    42 => BrushType.Sentry_E,
                    43 => BrushType.Sentry_S,
                    44 => BrushType.Sentry_W,
                    29 => BrushType.ElevatorEntity,
                    45 => BrushType.PushBlock,
                    46 => BrushType.Pushbutton,
                    48 => BrushType.PilarStandard,
                    49 => BrushType.ForceField,
                    47 => BrushType.ArtifactPedestal,
                    50 => BrushType.WallDecoration,
                    51 => BrushType.WallDecorationExit,
                    52 => BrushType.FloorButton,
                    53 => BrushType.ElevatorPipeEntity,
                    54 => BrushType.PlacedMineEntity,
                    55 => BrushType.PilarBush,
                    56 => BrushType.PilarBush2,
                    _ => (BrushType?)null,
                };
            }
            // Floors and water are selected by B. A colour such as (0,128,255) never reaches this
            // branch, because the B==255 test above returns Door for R=0 first.
            if (c.G == 128 && c.R == 0)
            {
                return c.B switch
                {
                    0 => BrushType.DirtGround1,
                    1 => BrushType.DirtGround2,
                    2 => BrushType.FloorGreen,
                    3 => BrushType.GrassFloor,
                    4 => BrushType.WaterShallow,
                    5 => BrushType.WaterFull,
                    6 => BrushType.WaterShallowIndoor,
                    7 => BrushType.WaterFullIndoor,
                    8 => BrushType.FloorSciFi,
                    12 => BrushType.WaterShallowMud,
                    9 => BrushType.OutsideFloor,
                    10 => BrushType.MountainRock,
                    11 => BrushType.Mud,
                    _ => (BrushType?)null,
                };
            }
            // Spawn direction is held in G, from 0 (north) to 3 (west). Any other G returns null,
            // for example (255,9,0).
            if (c.R == 255 && c.G < 255 && c.B < 255)
            {
                return c.G switch
                {
                    0 => BrushType.Spawn_N,
                    1 => BrushType.Spawn_E,
                    2 => BrushType.Spawn_S,
                    3 => BrushType.Spawn_W,
                    _ => (BrushType?)null,
                };
            }
            // Colours outside every group, such as (128,128,128), are not brushes.
            return null;
        }

        /// <summary>
        /// Decodes a sky-layer pixel. Only R=0 and G=0 with B from 0 to 2 match, so a valid floor
        /// colour such as a wall's (0,255,0) returns null here.
        /// </summary>
        public static BrushType? IdentifySkyPixel(Color c)
        {
            if (c.R == 0 && c.G == 0)
            {
                return c.B switch
                {
                    0 => BrushType.Sky_Ceiling,
                    1 => BrushType.Sky_OutdoorDay,
                    2 => BrushType.Sky_OutdoorNight,
                    _ => null,
                };
            }
            return null;
        }

        /// <summary>
        /// The colour used to draw a cell in the editor, which is separate from the colour stored
        /// in the file. For example, Wall is stored as (0,255,0) but drawn as (60,100,200). All
        /// four spawns share one red, so their direction is told apart by GetCellLabel's arrows.
        /// Brushes without an arm, such as Lizard, the Sentry brushes and GrassFloor, are drawn
        /// Gray.
        /// </summary>
        public static Color GetDisplayColor(BrushType brush) => brush switch
        {
            BrushType.Eraser => Color.FromArgb(40, 40, 40),
            BrushType.Wall => Color.FromArgb(60, 100, 200),
            BrushType.WallMetallic => Color.FromArgb(160, 170, 180),
            BrushType.OutdoorWall => Color.FromArgb(140, 110, 60),
            BrushType.OutdoorWall2 => Color.FromArgb(120, 90, 50),
            BrushType.OutdoorWallMountain => Color.FromArgb(110, 100, 95),
            BrushType.Door => Color.FromArgb(50, 80, 180),
            BrushType.Door90 => Color.FromArgb(70, 100, 200),
            BrushType.Block => Color.FromArgb(110, 110, 100),
            BrushType.Statue => Color.FromArgb(180, 180, 170),
            BrushType.Spawn_N or BrushType.Spawn_E or BrushType.Spawn_S or BrushType.Spawn_W => Color.FromArgb(255, 60, 60),
            BrushType.StairUp => Color.FromArgb(180, 140, 60),
            BrushType.StairDown => Color.FromArgb(140, 100, 40),
            BrushType.FloorGap => Color.FromArgb(60, 20, 20),
            BrushType.CeilingGap => Color.FromArgb(20, 40, 80),
            BrushType.ItemBox => Color.FromArgb(200, 160, 50),
            BrushType.ExitPortal => Color.FromArgb(0, 255, 128),
            BrushType.Teleportal => Color.FromArgb(0, 200, 255),
            BrushType.PilarComLink => Color.FromArgb(140, 100, 80),
            BrushType.PilarScrew => Color.FromArgb(130, 130, 110),
            BrushType.PilarTree => Color.FromArgb(80, 140, 60),
            BrushType.PilarStandard => Color.FromArgb(120, 120, 120),
            BrushType.PilarBush => Color.FromArgb(70, 150, 70),
            BrushType.PilarBush2 => Color.FromArgb(50, 120, 50),
            BrushType.Gargoyle => Color.FromArgb(180, 50, 50),
            BrushType.WingedGargoyle => Color.FromArgb(200, 80, 80),
            BrushType.Sith => Color.FromArgb(100, 0, 0),
            BrushType.AHL_CIM => Color.FromArgb(160, 120, 60),
            BrushType.AHL_CIM_2000 => Color.FromArgb(180, 140, 80),
            BrushType.Elyste => Color.FromArgb(140, 80, 180),
            BrushType.Hadrahl => Color.FromArgb(80, 40, 40),
            BrushType.Hoverbot => Color.FromArgb(60, 160, 200),
            BrushType.Rahl => Color.FromArgb(120, 40, 60),
            BrushType.Robodyne => Color.FromArgb(100, 120, 140),
            BrushType.SwampMan => Color.FromArgb(60, 120, 40),
            BrushType.Xenom => Color.FromArgb(80, 0, 120),
            BrushType.DoorLock_Civilian => Color.FromArgb(80, 180, 80),
            BrushType.DoorLock_Employee => Color.FromArgb(80, 130, 200),
            BrushType.DoorLock_Officers => Color.FromArgb(200, 160, 50),
            BrushType.DoorLock_Master => Color.FromArgb(200, 60, 60),
            BrushType.ElevatorPipeEntity => Color.FromArgb(150, 120, 90),
            BrushType.PlacedMineEntity => Color.FromArgb(200, 80, 40),
            BrushType.Door90Lock_Civilian => Color.FromArgb(100, 200, 100),
            BrushType.Door90Lock_Employee => Color.FromArgb(100, 150, 220),
            BrushType.Door90Lock_Officers => Color.FromArgb(220, 180, 70),
            BrushType.Door90Lock_Master => Color.FromArgb(220, 80, 80),
            BrushType.DirtGround1 => Color.FromArgb(120, 100, 60),
            BrushType.DirtGround2 => Color.FromArgb(100, 80, 50),
            BrushType.FloorGreen => Color.FromArgb(60, 120, 60),
            BrushType.MountainRock => Color.FromArgb(110, 110, 110),
            BrushType.Mud => Color.FromArgb(90, 70, 55),
            BrushType.ElevatorEntity => Color.FromArgb(180, 100, 220),
            BrushType.WaterShallow => Color.FromArgb(60, 120, 180),
            BrushType.WaterShallowMud => Color.FromArgb(75, 105, 135),
            BrushType.WaterFull => Color.FromArgb(30, 80, 160),
            BrushType.WaterShallowIndoor => Color.FromArgb(80, 130, 180),
            BrushType.WaterFullIndoor => Color.FromArgb(40, 90, 160),
            BrushType.WallDecoration => Color.FromArgb(100, 100, 110),
            BrushType.WallDecorationExit => Color.FromArgb(140, 140, 80),
            BrushType.FloorButton => Color.FromArgb(220, 60, 60),
            BrushType.Sky_Ceiling => Color.FromArgb(80, 80, 100),
            BrushType.Sky_OutdoorDay => Color.FromArgb(100, 160, 240),
            BrushType.Sky_OutdoorNight => Color.FromArgb(20, 20, 80),
            _ => Color.Gray,
        };

        /// <summary>
        /// Short text drawn over a cell. Labels are not unique: a locked door and its 90° variant
        /// share a label, for example "DM" for both master locks, and Spawn_N and StairUp are both
        /// "↑". Brushes without an arm, such as walls, floors, water and Eraser, get an empty
        /// label.
        /// </summary>
        public static string GetCellLabel(BrushType brush) => brush switch
        {
            BrushType.Door or BrushType.Door90 => "D",
            BrushType.DoorLock_Civilian or BrushType.Door90Lock_Civilian => "DC",
            BrushType.DoorLock_Employee or BrushType.Door90Lock_Employee => "DE",
            BrushType.DoorLock_Officers or BrushType.Door90Lock_Officers => "DO",
            BrushType.DoorLock_Master or BrushType.Door90Lock_Master => "DM",
            BrushType.Statue => "St",
            BrushType.Spawn_N => "↑",
            BrushType.Spawn_E => "→",
            BrushType.Spawn_S => "↓",
            BrushType.Spawn_W => "←",
            BrushType.StairUp => "↑",
            BrushType.StairDown => "↓",
            BrushType.FloorGap => "V",
            BrushType.CeilingGap => "^",
            BrushType.ItemBox => "B",
            BrushType.ExitPortal => "E",
            BrushType.Teleportal => "T",
            BrushType.PilarComLink => "PC",
            BrushType.PilarScrew => "PS",
            BrushType.PilarTree => "PT",
            BrushType.PilarStandard => "P",
            BrushType.PilarBush => "Bu",
            BrushType.PilarBush2 => "B2",
            BrushType.Gargoyle => "G",
            BrushType.WingedGargoyle => "WG",
            BrushType.Sith => "Si",
            BrushType.AHL_CIM => "AC",
            BrushType.AHL_CIM_2000 => "A2",
            BrushType.Elyste => "El",
            BrushType.Hadrahl => "Ha",
            BrushType.Hoverbot => "Hb",
            BrushType.Rahl => "Ra",
            BrushType.Robodyne => "Rb",
            BrushType.SwampMan => "SM",
            BrushType.Xenom => "Xe",
            BrushType.ElevatorPipeEntity => "EP",
            BrushType.PlacedMineEntity => "Mi",
            BrushType.Pushbutton => "PB",
            BrushType.WallDecoration => "WD",
            BrushType.WallDecorationExit => "WX",
            BrushType.FloorButton => "FB",
            BrushType.Sky_Ceiling => "C",
            BrushType.Sky_OutdoorDay => "☀",
            BrushType.Sky_OutdoorNight => "☽",
            _ => "",
        };

        /// <summary>
        /// Replaces the whole map from a level folder. Floor bitmaps are read first, because they
        /// fix MapWidth and MapHeight. Sky bitmaps come next, EnsureSkyLayers fills missing sky
        /// layers, the three JSON side files are read, and floor 0 is selected last. An exception
        /// from a floor or sky bitmap propagates out of this method. The JSON loaders shown here
        /// swallow their own errors.
        /// </summary>
        public void LoadFromDirectory(string directory)
        {
            // Both lists are cleared first because the floor and sky loaders grow them by index.
            // Without this, arrays from the previous map would survive at the higher indices.
            Floors.Clear();
            SkyLayers.Clear();

            string defaultPath = Path.Combine(directory, "levelmap.bmp");
            // When there is no base bitmap, a blank 32 by 32 map is created, but the JSON side
            // files in this folder are still read below.
            if (File.Exists(defaultPath))
            {
                LoadFloorFromFile(defaultPath, 0);
                // Extra floors must be numbered without gaps, up to floor 99. For example, with
                // floor1, floor2 and floor4 present, floors 0 to 2 are loaded and floor4 is never
                // read, because the loop breaks at the missing floor3.
                for (int i = 1; i < 100; i++)
                {
                    string floorPath = Path.Combine(directory, $"levelmap_floor{i}.bmp");
                    if (File.Exists(floorPath)) LoadFloorFromFile(floorPath, i);
                    else break;
                }
                string skyPath = Path.Combine(directory, "levelmap_sky.bmp");
                if (File.Exists(skyPath)) LoadSkyLayerFromFile(skyPath, 0);
                // This loop is bounded by the number of floors actually loaded and does not break
                // on a missing file. A missing sky file simply leaves a null placeholder or a
                // shorter list, which EnsureSkyLayers fills with black.
                for (int i = 1; i < Floors.Count; i++)
                {
                    string skyFloorPath = Path.Combine(directory, $"levelmap_sky_floor{i}.bmp");
                    if (File.Exists(skyFloorPath)) LoadSkyLayerFromFile(skyFloorPath, i);
                }
            }
            else
            {
                CreateNewMap(DefaultMapWidth, DefaultMapHeight);
            }
            // This must run after all floors are loaded, since it uses Floors.Count and the final
            // MapWidth and MapHeight.
            EnsureSkyLayers();
            string itemBoxesPath = Path.Combine(directory, "levelmap_itemboxes.json");
            LoadItemBoxes(itemBoxesPath);
            string pbPath = Path.Combine(directory, "levelmap_pushbuttons.json");
            LoadPushbuttons(pbPath);
            string tpPath = Path.Combine(directory, "levelmap_teleportals.json");
            LoadTeleportals(tpPath);
            CurrentFloor = 0;
            // Assigned only after all loading is done, because LoadFloorFromFile replaces
            // Floors[0] with a padded copy whenever a later floor is larger. Taking the reference
            // earlier could leave Pixels pointing at the discarded array.
            Pixels = Floors[0];
            // Set last, so when a bitmap fails to load and the exception leaves the method, the
            // previous directory value is kept.
            LoadedDirectory = directory;
        }

        /// <summary>
        /// Same sequence as LoadFromDirectory, except that floor 0 is the given file, whatever its
        /// name. The extra floors, sky layers and JSON side files are still looked up under the
        /// fixed levelmap_ names in that file's folder.
        /// </summary>
        public void LoadFromFile(string path)
        {
            Floors.Clear();
            SkyLayers.Clear();
            // The ?? "." fallback gives the later Path.Combine calls a non-null base when
            // GetDirectoryName returns null.
            LoadedDirectory = Path.GetDirectoryName(path) ?? ".";
            // The file's existence is not checked, so a missing path throws from the FileStream
            // inside LoadFloorFromFile, after both lists have already been cleared.
            LoadFloorFromFile(path, 0);
            for (int i = 1; i < 100; i++)
            {
                string floorPath = Path.Combine(LoadedDirectory, $"levelmap_floor{i}.bmp");
                if (File.Exists(floorPath)) LoadFloorFromFile(floorPath, i);
                else break;
            }
            string skyPath = Path.Combine(LoadedDirectory, "levelmap_sky.bmp");
            if (File.Exists(skyPath)) LoadSkyLayerFromFile(skyPath, 0);
            for (int i = 1; i < Floors.Count; i++)
            {
                string skyFloorPath = Path.Combine(LoadedDirectory, $"levelmap_sky_floor{i}.bmp");
                if (File.Exists(skyFloorPath)) LoadSkyLayerFromFile(skyFloorPath, i);
            }
            EnsureSkyLayers();
            string itemBoxesPath = Path.Combine(LoadedDirectory, "levelmap_itemboxes.json");
            LoadItemBoxes(itemBoxesPath);
            string pbPath = Path.Combine(LoadedDirectory, "levelmap_pushbuttons.json");
            LoadPushbuttons(pbPath);
            string tpPath = Path.Combine(LoadedDirectory, "levelmap_teleportals.json");
            LoadTeleportals(tpPath);
            CurrentFloor = 0;
            Pixels = Floors[0];
        }
        /// <summary>
        /// Starts a one-floor map of the given size. The item box, pushbutton and teleportal
        /// dictionaries are left as they are; LoadFromDirectory reloads them from disk right after
        /// calling this method.
        /// </summary>
        public void CreateNewMap(int width, int height)
        {
            MapWidth = width;
            MapHeight = height;
            Floors.Clear();
            SkyLayers.Clear();
            // Elements of a new Color array are default(Color) with alpha 0. Filling them with
            // Color.Black makes every saved cell opaque black, which IdentifyPixel reads as
            // Eraser.
            var pixels = new Color[width, height];
            for (int x = 0; x < width; x++)
                for (int y = 0; y < height; y++)
                    pixels[x, y] = Color.Black;
            Floors.Add(pixels);
            // SkyLayers was just cleared, so this adds one black sky layer for the single floor.
            EnsureSkyLayers();
            CurrentFloor = 0;
            Pixels = Floors[0];
        }

        /// <summary>
        /// Writes every floor and every sky layer as a BMP, naming them from the given path. Saving
        /// to dir/levelmap.bmp writes floor 1 as dir/levelmap_floor1.bmp, sky 0 as
        /// dir/levelmap_sky.bmp and sky 2 as dir/levelmap_sky_floor2.bmp, which are the names the
        /// loaders look for. The JSON side files are written by the separate Save methods.
        /// </summary>
        public void SaveToFile(string path)
        {
            for (int f = 0; f < Floors.Count; f++)
            {
                string floorPath = f == 0 ? path : Path.Combine(Path.GetDirectoryName(path) ?? ".", $"{Path.GetFileNameWithoutExtension(path)}_floor{f}{Path.GetExtension(path)}");
                var pixels = Floors[f];
                // A fresh bitmap is built for each floor and disposed at the end of the iteration.
                // Each array must be at least MapWidth by MapHeight, or the indexing below throws.
                using var bmp = new Bitmap(MapWidth, MapHeight);
                for (int x = 0; x < MapWidth; x++)
                    for (int y = 0; y < MapHeight; y++)
                        bmp.SetPixel(x, y, pixels[x, y]);
                bmp.Save(floorPath, ImageFormat.Bmp);
            }
            // This loop runs over SkyLayers.Count, not Floors.Count, so any sky layers beyond the
            // last floor are written too.
            for (int s = 0; s < SkyLayers.Count; s++)
            {
                string skyPath = s == 0 ? Path.Combine(Path.GetDirectoryName(path) ?? ".", Path.GetFileNameWithoutExtension(path) + "_sky" + Path.GetExtension(path)) : Path.Combine(Path.GetDirectoryName(path) ?? ".", $"{Path.GetFileNameWithoutExtension(path)}_sky_floor{s}{Path.GetExtension(path)}");
                var skyPixels = SkyLayers[s];
                using var skyBmp = new Bitmap(MapWidth, MapHeight);
                for (int x = 0; x < MapWidth; x++)
                    for (int y = 0; y < MapHeight; y++)
                        skyBmp.SetPixel(x, y, skyPixels[x, y]);
                skyBmp.Save(skyPath, ImageFormat.Bmp);
            }
        }

        /// <summary>
        /// Writes item boxes as MapItemBoxes JSON, overwriting the file. Only each item's Id is
        /// kept, and any cell whose list is empty is left out, so clearing a box removes its entry
        /// on the next save.
        /// </summary>
        public void SaveItemBoxes(string path)
        {
            var json = new MapItemBoxes();
            foreach (var (key, items) in ItemBoxes)
            {
                if (items.Count == 0) continue;
                json.Boxes.Add(new ItemBoxData
                {
                    Floor = key.floor,
                    X = key.x,
                    Y = key.y,
                    Items = items.Select(i => new ItemReference { Id = i.Id }).ToList(),
                });
            }
            var options = new JsonSerializerOptions { WriteIndented = true };
            string jsonString = JsonSerializer.Serialize(json, options);
            File.WriteAllText(path, jsonString);
        }

        /// <summary>
        /// The anonymous object's property names are serialized as written, with no naming policy.
        /// They match the names LoadPushbuttons reads, so the file round-trips. Every target field
        /// is written whatever the action type, and the file is overwritten.
        /// </summary>
        public void SavePushbuttons(string path)
        {
            var json = new
            {
                pushbuttons = Pushbuttons.Select(kvp => new
                {
                    floor = kvp.Key.floor,
                    x = kvp.Key.x,
                    y = kvp.Key.y,
                    action = kvp.Value.ActionType,
                    targetDoorFloor = kvp.Value.TargetDoorFloor,
                    targetDoorX = kvp.Value.TargetDoorX,
                    targetDoorY = kvp.Value.TargetDoorY,
                    targetLiftFloor = kvp.Value.TargetLiftFloor,
                    targetLiftX = kvp.Value.TargetLiftX,
                    targetLiftY = kvp.Value.TargetLiftY,
                    targetBlockFloor = kvp.Value.TargetBlockFloor,
                    targetBlockX = kvp.Value.TargetBlockX,
                    targetBlockY = kvp.Value.TargetBlockY,
                    targetUnlockDoorFloor = kvp.Value.TargetUnlockDoorFloor,
                    targetUnlockDoorX = kvp.Value.TargetUnlockDoorX,
                    targetUnlockDoorY = kvp.Value.TargetUnlockDoorY,
                    targetForceFieldFloor = kvp.Value.TargetForceFieldFloor,
                    targetForceFieldX = kvp.Value.TargetForceFieldX,
                    targetForceFieldY = kvp.Value.TargetForceFieldY,
                }).ToList()
            };
            var options = new JsonSerializerOptions { WriteIndented = true };
            string jsonString = JsonSerializer.Serialize(json, options);
            File.WriteAllText(path, jsonString);
        }

        /// <summary>
        /// Loops until there is one sky layer per floor and no null entries. Each pass builds a
        /// black layer of the current map size, then fills the first null slot or, when there is
        /// none, appends the layer. For example, with 3 floors and SkyLayers [A, null], the first
        /// pass fills index 1 and the second appends, giving [A, black, black]. Layers beyond the
        /// floor count are left alone.
        /// </summary>
        public void EnsureSkyLayers()
        {
            while (SkyLayers.Count < Floors.Count || SkyLayers.Contains(null!))
            {
                var arr = new Color[MapWidth, MapHeight];
                for (int x = 0; x < MapWidth; x++)
                    for (int y = 0; y < MapHeight; y++)
                        arr[x, y] = Color.Black;
                int gap = SkyLayers.IndexOf(null!);
                if (gap >= 0) SkyLayers[gap] = arr;
                else SkyLayers.Add(arr);
            }
        }

        /// <summary>
        /// An index outside the loaded floors is ignored, and the current floor and Pixels stay as
        /// they were.
        /// </summary>
        public void SwitchFloor(int floorIndex)
        {
            if (floorIndex < 0 || floorIndex >= Floors.Count) return;
            CurrentFloor = floorIndex;
            Pixels = Floors[CurrentFloor];
        }

        /// <summary>
        /// Returns true for G=255 and R=0 with any B except 200, and for the Block range (R from 2
        /// to 4, G=0, B=255). For example, IndoorWall2 (0,255,7) is true, while Statue (5,0,255)
        /// and (1,255,0) are false here, even though IdentifyPixel reads (1,255,0) as Wall. The
        /// method uses no instance state.
        /// </summary>
        public bool IsWallPixel(Color c)
        {
            if (c.G == 255 && c.R == 0 && c.B != 200) return true;
            if (c.G == 0 && c.B == 255 && c.R >= 2 && c.R <= 4) return true;
            return false;
        }

        /// <summary>
        /// Scans every pushbutton and returns true when one targets this cell through an UnlockDoor
        /// or OpenDoor action. The action strings are compared exactly, and lift, block and
        /// force-field targets are not considered. The cost grows with the number of pushbuttons.
        /// </summary>
        public bool IsPushbuttonDoor(int floor, int cx, int cy)
        {
            foreach (var kvp in Pushbuttons)
            {
                var sw = kvp.Value;
                if (sw.ActionType == "UnlockDoor" && sw.TargetUnlockDoorFloor == floor && sw.TargetUnlockDoorX == cx && sw.TargetUnlockDoorY == cy) return true;
                if (sw.ActionType == "OpenDoor" && sw.TargetDoorFloor == floor && sw.TargetDoorX == cx && sw.TargetDoorY == cy) return true;
            }
            return false;
        }

        /// <summary>
        /// FileShare.ReadWrite lets the file open even while another process holds it for writing.
        /// The Bitmap reads from the stream, so both stay open until the pixels below are copied,
        /// and both are disposed when the method ends.
        /// </summary>
        private void LoadFloorFromFile(string path, int floorIndex)
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var bmp = new Bitmap(fs);

            // Floor 0 sets MapWidth and MapHeight and a larger later floor widens them, as in the
            // game; every floor is padded with black to that size.
            if (floorIndex == 0 || bmp.Width > MapWidth || bmp.Height > MapHeight)
            {
                // For example, if floor 0 is 32x32 and floor 1 is 40x30, MapWidth becomes 40 and
                // MapHeight stays 32. Floor 0 is rebuilt at 40x32, and floor 1 gets black rows 30
                // and 31.
                MapWidth = floorIndex == 0 ? bmp.Width : Math.Max(MapWidth, bmp.Width);
                MapHeight = floorIndex == 0 ? bmp.Height : Math.Max(MapHeight, bmp.Height);
                // Only floors below this index are resized, which relies on the callers loading
                // floors in ascending order without gaps. Sky layers are not resized here, which
                // is why sky bitmaps are loaded only after every floor.
                for (int f = 0; f < floorIndex; f++)
                {
                    var old = Floors[f];
                    Floors[f] = new Color[MapWidth, MapHeight];
                    for (int x = 0; x < MapWidth; x++)
                        for (int y = 0; y < MapHeight; y++)
                            Floors[f][x, y] = x < old.GetLength(0) && y < old.GetLength(1) ? old[x, y] : Color.Black;
                }
            }

            // By this point the map is at least as large as the bitmap, so bitmap cells are copied
            // with full ARGB and any extra area is padded with opaque black.
            var pixels = new Color[MapWidth, MapHeight];
            for (int x = 0; x < MapWidth; x++)
                for (int y = 0; y < MapHeight; y++)
                    pixels[x, y] = x < bmp.Width && y < bmp.Height ? bmp.GetPixel(x, y) : Color.Black;

            // Grows the list with null placeholders up to floorIndex. With sequential calls, this
            // adds exactly one slot.
            while (Floors.Count <= floorIndex)
                Floors.Add(null!);
            Floors[floorIndex] = pixels;
        }

        /// <summary>
        /// Copies only the overlap between the bitmap and the current map size, so a larger sky
        /// bitmap is cropped and MapWidth and MapHeight never change. Cells outside the bitmap stay
        /// default(Color), with RGB 0 and alpha 0, which IdentifySkyPixel reads as Sky_Ceiling
        /// because alpha is not checked.
        /// </summary>
        private void LoadSkyLayerFromFile(string path, int floorIndex)
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var bmp = new Bitmap(fs);

            var pixels = new Color[MapWidth, MapHeight];
            for (int x = 0; x < Math.Min(bmp.Width, MapWidth); x++)
                for (int y = 0; y < Math.Min(bmp.Height, MapHeight); y++)
                    pixels[x, y] = bmp.GetPixel(x, y);

            // Sky layers may be skipped, so placeholders can remain here; EnsureSkyLayers
            // replaces them with black layers.
            while (SkyLayers.Count <= floorIndex)
                SkyLayers.Add(null!);
            // Assigning by index overwrites any null placeholder that an earlier call left at this
            // slot.
            SkyLayers[floorIndex] = pixels;
        }

        private void LoadItemBoxes(string path)
        {
            // Passes the live ItemBoxes dictionary to MapItemBoxes.Load, which fills it from the
            // given path.
            MapItemBoxes.Load(path, ItemBoxes);
        }

        /// <summary>
        /// The dictionary is cleared first, so a missing file leaves no pushbuttons. Any exception
        /// inside the try is swallowed by the empty catch. When that happens, the entries added
        /// before the faulty element remain and the remaining elements are skipped.
        /// </summary>
        internal void LoadPushbuttons(string path)
        {
            Pushbuttons.Clear();
            if (!File.Exists(path)) return;
            try
            {
                var json = File.ReadAllText(path);
                using var doc = JsonDocument.Parse(json);
                // A document without a "pushbuttons" property yields no pushbuttons. If the root
                // is not a JSON object, TryGetProperty throws, and the catch swallows that too.
                if (!doc.RootElement.TryGetProperty("pushbuttons", out var arr)) return;
                foreach (var elem in arr.EnumerateArray())
                {
                    // floor, x and y are required. A missing one throws KeyNotFoundException, and
                    // a non-integer value throws from GetInt32, and either ends the loop through
                    // the catch.
                    int floor = elem.GetProperty("floor").GetInt32();
                    int x = elem.GetProperty("x").GetInt32();
                    int y = elem.GetProperty("y").GetInt32();
                    // A missing action, or a JSON null action, becomes "Nothing", and every
                    // missing target coordinate becomes -1.
                    string action = elem.TryGetProperty("action", out var a) ? a.GetString() ?? "Nothing" : "Nothing";
                    int tdF = elem.TryGetProperty("targetDoorFloor", out var tdf) ? tdf.GetInt32() : -1;
                    int tdX = elem.TryGetProperty("targetDoorX", out var tdx) ? tdx.GetInt32() : -1;
                    int tdY = elem.TryGetProperty("targetDoorY", out var tdy) ? tdy.GetInt32() : -1;
                    int tlF = elem.TryGetProperty("targetLiftFloor", out var tlf) ? tlf.GetInt32() : -1;
                    int tlX = elem.TryGetProperty("targetLiftX", out var tlx) ? tlx.GetInt32() : -1;
                    int tlY = elem.TryGetProperty("targetLiftY", out var tly) ? tly.GetInt32() : -1;
                    int tbF = elem.TryGetProperty("targetBlockFloor", out var tbf) ? tbf.GetInt32() : -1;
                    int tbX = elem.TryGetProperty("targetBlockX", out var tbx) ? tbx.GetInt32() : -1;
                    int tbY = elem.TryGetProperty("targetBlockY", out var tby) ? tby.GetInt32() : -1;
                    int tuF = elem.TryGetProperty("targetUnlockDoorFloor", out var tuf) ? tuf.GetInt32() : -1;
                    int tuX = elem.TryGetProperty("targetUnlockDoorX", out var tux) ? tux.GetInt32() : -1;
                    int tuY = elem.TryGetProperty("targetUnlockDoorY", out var tuy) ? tuy.GetInt32() : -1;
                    int tffF = elem.TryGetProperty("targetForceFieldFloor", out var tfff) ? tfff.GetInt32() : -1;
                    int tffX = elem.TryGetProperty("targetForceFieldX", out var tffx) ? tffx.GetInt32() : -1;
                    int tffY = elem.TryGetProperty("targetForceFieldY", out var tffy) ? tffy.GetInt32() : -1;
                    // The assignment goes through the indexer, so a later entry with the same
                    // floor, x and y replaces an earlier one instead of throwing.
                    Pushbuttons[(floor, x, y)] = new PushbuttonEditorData
                    {
                        ActionType = action,
                        TargetDoorFloor = tdF, TargetDoorX = tdX, TargetDoorY = tdY,
                        TargetLiftFloor = tlF, TargetLiftX = tlX, TargetLiftY = tlY,
                        TargetBlockFloor = tbF, TargetBlockX = tbX, TargetBlockY = tbY,
                        TargetUnlockDoorFloor = tuF, TargetUnlockDoorX = tuX, TargetUnlockDoorY = tuY,
                        TargetForceFieldFloor = tffF, TargetForceFieldX = tffX, TargetForceFieldY = tffY,
                    };
                }
            }
            catch { }
        }

        /// <summary>
        /// Clears and then refills Teleportals from JSON. All six fields are required, and any
        /// error, such as a missing field or a fractional floor value, ends loading through the
        /// empty catch while keeping the entries already read.
        /// </summary>
        private void LoadTeleportals(string path)
        {
            Teleportals.Clear();
            if (!File.Exists(path)) return;
            try
            {
                var json = File.ReadAllText(path);
                using var doc = JsonDocument.Parse(json);
                if (!doc.RootElement.TryGetProperty("teleportals", out var arr)) return;
                foreach (var elem in arr.EnumerateArray())
                {
                    int floor = elem.GetProperty("floor").GetInt32();
                    int x = elem.GetProperty("x").GetInt32();
                    int y = elem.GetProperty("y").GetInt32();
                    int destFloor = elem.GetProperty("destFloor").GetInt32();
                    // The destination X and Y are read as doubles and cast, which truncates toward
                    // zero: 3.7 becomes 3 and -0.5 becomes 0. The source floor, x, y and destFloor
                    // must be integral, or GetInt32 throws.
                    int destX = (int)elem.GetProperty("destX").GetDouble();
                    int destY = (int)elem.GetProperty("destY").GetDouble();
                    // A later entry at the same source cell overwrites the earlier destination.
                    Teleportals[(floor, x, y)] = (destFloor, destX, destY);
                }
            }
            catch { }
        }
    }
}
