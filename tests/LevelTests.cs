/*
 * Writes level bitmaps by hand into temporary folders and loads them through CampaignLevelResolver
 * into a fresh Game. It checks what loading builds, that every enemy brush spawns, what the bot
 * harness reports, and how a game moves under its keys. Each test clears the shared renderer state
 * before loading, and the movement tests set the virtual clock first so Press can advance it.
 */
using System.Windows.Forms;
using Common;
using Common.Bot;
using Common.Rendering;
using Common.SaveSystem;

namespace Common.Tests;

// The level, the player registry and the virtual clock are process-wide, so these tests run in
// one class, one after another.
public class LevelTests
{
    // One character per cell, in the editor's colours.
    private static readonly Dictionary<char, (byte R, byte G, byte B)> Palette = new()
    {
        ['.'] = (0, 0, 0),
        ['#'] = (0, 255, 0),
        ['N'] = (255, 0, 0),
        ['S'] = (255, 1, 0),
        ['D'] = (0, 0, 255),
        ['U'] = (8, 0, 255),
        ['V'] = (9, 0, 255),
        ['E'] = (13, 0, 255),
    };

    /// <summary>Writes a 24-bit BMP, bottom row first, as the editor's bitmaps are stored.</summary>
    private static void WriteLevelBitmap(string path, params string[] rows)
    {
        // BMP rows are padded to a multiple of four bytes: a 5-pixel row is 15 bytes, giving a
        // stride of (15+3)/4*4 = 16.
        int w = rows[0].Length, h = rows.Length, stride = (w * 3 + 3) / 4 * 4;
        using var bw = new BinaryWriter(File.Create(path));
        bw.Write((byte)'B'); bw.Write((byte)'M');
        // The file size is the 54 header bytes (14 file header plus 40 info header) and the pixel
        // data; a reserved zero and the pixel data offset of 54 follow.
        bw.Write(54 + stride * h); bw.Write(0); bw.Write(54);
        bw.Write(40); bw.Write(w); bw.Write(h); bw.Write((short)1); bw.Write((short)24);
        bw.Write(0); bw.Write(stride * h); bw.Write(2835); bw.Write(2835); bw.Write(0); bw.Write(0);
        for (int y = h - 1; y >= 0; y--)
        {
            foreach (char c in rows[y])
            {
                var (r, g, b) = Palette[c];
                // Pixels are stored in blue, green, red order.
                bw.Write(b); bw.Write(g); bw.Write(r);
            }
            for (int p = w * 3; p < stride; p++) bw.Write((byte)0);
        }
    }

    private static Game StartLevel(string dir)
    {
        // Renderer and game state are cleared before the maps load, so nothing from an earlier
        // level remains; the new game is registered as player 1.
        Renderer3D.ClearAllGameState();
        GameState.Reset();
        CampaignLevelResolver.LoadOriginalLevelMaps(dir);
        var game = new Game { PlayerNumber = 1 };
        game.Init();
        Renderer3D.GameInstances[1] = game;
        return game;
    }

    private static string NewLevelDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "level-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static Vector2 Cell(int x, int y) => new Vector2(x * 64, y * 64);

    [Fact]
    public void ALevelBitmapLoadsIntoTilesEntitiesSpawnAndExitOnTwoFloors()
    {
        string dir = NewLevelDir();
        WriteLevelBitmap(Path.Combine(dir, "levelmap.bmp"),
            "#####",
            "#S.U#",
            "#.D.#",
            "#####");
        WriteLevelBitmap(Path.Combine(dir, "levelmap_floor1.bmp"),
            "#####",
            "#..V#",
            "#.E.#",
            "#####");

        var game = StartLevel(dir);

        Assert.Equal(new[] { 0, 1 }, game.Floors.Keys.OrderBy(f => f));
        var floor0 = game.Floors[0];
        var floor1 = game.Floors[1];
        Assert.Equal("Wall", floor0.TileMap[Cell(0, 0)].Type);
        // The 5x4 map has 14 '#' cells (5+5+2+2), and the open cell (1,2) gets no tile.
        Assert.Equal(14, floor0.TileMap.Count);
        Assert.False(floor0.TileMap.ContainsKey(Cell(1, 2)));
        Assert.True((bool)floor0.Doors[Cell(2, 2)].data["Closing"]);
        Assert.Contains(floor0.GameEntities, e => e.EntityType == "StairUp" && e.Position == Cell(3, 1));
        Assert.Contains(floor1.GameEntities, e => e.EntityType == "StairDown" && e.Position == Cell(3, 1));
        Assert.Contains(floor1.GameEntities, e => e.EntityType == "ExitPortal" && e.Position == Cell(2, 2));
        Assert.DoesNotContain(floor0.GameEntities, e => e.EntityType == "ExitPortal");
        // The player starts at the centre of the spawn cell (1,1), 64+32 = 96 on each axis, facing
        // 90 degrees.
        Assert.Equal(new Vector2(96, 96), game.PlayerPos);
        Assert.Equal(90.0, (double)game.PlayerAngle);
        Assert.Equal(0, game.CurrentFloor);
        Assert.Equal((5, 4), (game.MapWidth, game.MapHeight));
    }

    [Fact]
    public void EveryEnemyBrushSpawnsAnEnemyFromTheShippedData()
    {
        // Each enemy brush gets its own letter from 'a' on, added to the shared palette. All of
        // them sit in one row after the spawn, with the exit on the row below.
        var enemyColours = MapEditorModel.BrushDefs.Values.Where(b => b.Category == "Enemies").Select(b => b.Color).ToList();
        string row = "";
        foreach (var colour in enemyColours)
        {
            char c = (char)('a' + row.Length);
            Palette[c] = (colour.R, colour.G, colour.B);
            row += c;
        }
        string dir = NewLevelDir();
        WriteLevelBitmap(Path.Combine(dir, "levelmap.bmp"), "S" + row, "E" + new string('.', row.Length));

        var game = StartLevel(dir);

        var spawned = game.GetEnemiesOnFloor(0).Select(e => e.DefinitionId).ToList();
        Assert.Equal(enemyColours.Count, spawned.Count);
        // The count matches the brushes one for one, and four of them spawn the Sentry definition.
        Assert.Equal(4, spawned.Count(id => id == "Sentry"));
    }

    [Fact]
    public void TheSolverReachesTheDemoExitAndReportsABlockedOne()
    {
        Renderer3D.ClearAllGameState();
        // The demo level must have a reachable exit and the bots must finish it; the log becomes
        // the failure message.
        var demo = new BotSimulationHarness(2, 42) { IsDemo = true };
        demo.Initialize();
        Assert.True(demo.ValidateLevel().ExitReachableIgnoringLocks);
        Assert.True(demo.RunSimulation(), string.Join("\n", demo.Log));

        string dir = NewLevelDir();
        // The wall at x=4 shuts the exit at x=5 off from the spawn, so even ignoring locks it is
        // unreachable and the run fails.
        WriteLevelBitmap(Path.Combine(dir, "levelmap.bmp"),
            "#######",
            "#S..#E#",
            "#######");
        Renderer3D.ClearAllGameState();
        CampaignLevelResolver.LoadOriginalLevelMaps(dir);
        var blocked = new BotSimulationHarness(2, 42);
        blocked.Initialize();
        var report = blocked.ValidateLevel();
        Assert.False(report.ExitReachableIgnoringLocks);
        Assert.Contains("Exit Reachable (ignoring locks): False", report.ToString());
        Assert.False(blocked.RunSimulation());

        // This run uses the same loaded maps. With the reference game and player 2 both at zero
        // health, it fails at once because all players died at tick 0.
        var fallen = new BotSimulationHarness(2, 42);
        fallen.Initialize();
        fallen.GetReferenceGame().Stats.CurrentHealth = 0;
        Renderer3D.GameInstances[2].Stats.CurrentHealth = 0;
        Assert.False(fallen.RunSimulation());
        Assert.Contains("[FAIL] All players died at tick 0", fallen.Log);
    }

    [Fact]
    public void BotsThatReachADoorTogetherGetThroughIt()
    {
        string dir = NewLevelDir();
        // Spawn, door and exit sit in a row, so both bots must pass the one door cell.
        WriteLevelBitmap(Path.Combine(dir, "levelmap.bmp"),
            "#####",
            "#SDE#",
            "#####");
        Renderer3D.ClearAllGameState();
        CampaignLevelResolver.LoadOriginalLevelMaps(dir);
        var bots = new BotSimulationHarness(2, 42);
        bots.Initialize();

        Assert.True(bots.RunSimulation(), string.Join("\n", bots.Log));
    }

    // Holds one key through a whole step or turn, then lets go.
    private static void Press(Game game, Keys key)
    {
        // One update sees the key, 250 virtual ms pass before the next, and a third runs with no
        // keys. The clock must already be set, since adding to a null clock leaves it null.
        game.Pressedkeys.Add(key);
        game.Update();
        GameEngineBase.VirtualTickCount += 250;
        game.Update();
        game.Pressedkeys.Clear();
        game.Update();
    }

    [Fact]
    public void AGameMovesWithItsKeysPassesAnOpenDoorAndStopsAtAWall()
    {
        string dir = NewLevelDir();
        WriteLevelBitmap(Path.Combine(dir, "levelmap.bmp"),
            "#######",
            "#N.D..#",
            "#######");
        GameEngineBase.VirtualTickCount = 1000;
        var game = StartLevel(dir);

        // D turns right to 90 degrees, and W then moves from N at (1,1) one cell along x to (2,1).
        Press(game, Keys.D);
        Assert.Equal(90.0, (double)game.PlayerAngle, 3);
        Press(game, Keys.W);
        Assert.Equal(game.GetCellForPosition(game.PlayerPos), Cell(2, 1));

        // The closed door at (3,1) stops the next step.
        Press(game, Keys.W);
        Assert.Equal(game.GetCellForPosition(game.PlayerPos), Cell(2, 1));

        // After Space the door no longer blocks, so three steps reach (5,1). The wall at (6,1)
        // holds the fourth step at the cell centre: 5*64+32 = 352 across and 96 down.
        Press(game, Keys.Space);
        Press(game, Keys.W);
        Press(game, Keys.W);
        Press(game, Keys.W);
        Assert.Equal(game.GetCellForPosition(game.PlayerPos), Cell(5, 1));
        Press(game, Keys.W);
        Assert.Equal(new Vector2(5 * 64 + 32, 96), game.PlayerPos);
    }

    [Fact]
    public void ADebugStartFloorStartsOnItsStairAndLeavesOnlyByWalkingOntoAStair()
    {
        string dir = NewLevelDir();
        WriteLevelBitmap(Path.Combine(dir, "levelmap.bmp"),
            "#####",
            "#S.U#",
            "#####");
        WriteLevelBitmap(Path.Combine(dir, "levelmap_floor1.bmp"),
            "#####",
            "#E.V#",
            "#####");
        GameEngineBase.VirtualTickCount = 1000;
        // DebugStartFloor is static, so it is set only around StartLevel and put back to -1 for
        // later tests.
        Game.DebugStartFloor = 1;
        var game = StartLevel(dir);
        Game.DebugStartFloor = -1;

        // The first update leaves the player on floor 1, although it starts on that floor's stair.
        game.Update();
        Assert.Equal(1, game.CurrentFloor);

        // Two right turns face the other way and W steps off the stair; two left turns face it
        // again and W steps back onto it, which takes the player to floor 0.
        Press(game, Keys.D);
        Press(game, Keys.D);
        Press(game, Keys.W);
        Press(game, Keys.A);
        Press(game, Keys.A);
        Press(game, Keys.W);
        Assert.Equal(0, game.CurrentFloor);
    }
}
