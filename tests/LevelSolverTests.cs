/*
 * Builds small two-floor maps through MapEditorModel and checks LevelSolver.Solve. One map has a
 * route that climbs a stair to the exit; in the other the exit is cut off by a locked door with no
 * card, and the door's cell is reported. Routes and visited cells are (floor, x, y) tuples.
 */
using Common;
using static Common.MapEditorModel;

namespace Common.Tests;

public class LevelSolverTests
{
    /// <summary>Two walled 8x8 floors, built as the editor does: a new map, one added floor, painted cells.</summary>
    private static MapEditorModel TwoFloors()
    {
        // CreateNewMap gives floor 0, floor 1 is added as an all-black array, and EnsureSkyLayers
        // is called once both floors exist.
        var model = new MapEditorModel();
        model.CreateNewMap(8, 8);
        var floor1 = new Color[8, 8];
        for (int x = 0; x < 8; x++)
            for (int y = 0; y < 8; y++)
                floor1[x, y] = Color.Black;
        model.Floors.Add(floor1);
        model.EnsureSkyLayers();
        for (int f = 0; f < 2; f++)
            for (int i = 0; i < 8; i++)
            {
                // Rows 0 and 7 and columns 0 and 7 become walls on both floors, leaving cells 1..6
                // open.
                Paint(model, f, i, 0, BrushType.Wall); Paint(model, f, i, 7, BrushType.Wall);
                Paint(model, f, 0, i, BrushType.Wall); Paint(model, f, 7, i, BrushType.Wall);
            }
        Paint(model, 0, 1, 1, BrushType.Spawn_S);
        return model;
    }

    private static void Paint(MapEditorModel model, int floor, int x, int y, BrushType brush)
        => model.Floors[floor][x, y] = BrushDefs[brush].Color;

    [Fact]
    public void FindsARouteUpTheStairsToTheExit()
    {
        var model = TwoFloors();
        Paint(model, 0, 6, 1, BrushType.StairUp);
        Paint(model, 1, 6, 1, BrushType.StairDown);
        Paint(model, 1, 2, 6, BrushType.ExitPortal);

        var result = LevelSolver.Solve(model);

        Assert.True(result.Solved);
        Assert.Equal((0, 1, 1), result.Route[0]);
        Assert.Equal((1, 2, 6), result.Route[^1]);
        // Each step is one cell on a floor, or the stair climb from (6,1) on floor 0 to floor 1.
        for (int i = 1; i < result.Route.Count; i++)
        {
            var (a, b) = (result.Route[i - 1], result.Route[i]);
            if (a.floor == b.floor) Assert.Equal(1, Math.Abs(a.cx - b.cx) + Math.Abs(a.cy - b.cy));
            else Assert.Equal(((0, 6, 1), (1, 6, 1)), (a, b));
        }
    }

    [Fact]
    public void ReportsAnExitBehindALockedDoorWithNoCard()
    {
        var model = TwoFloors();
        // The wall column at x=4 splits floor 0 in two. The locked door at (4,3) is the only gap,
        // so the spawn side reaches (3,3) but never (5,3).
        for (int y = 1; y < 7; y++)
            Paint(model, 0, 4, y, BrushType.Wall);
        Paint(model, 0, 4, 3, BrushType.DoorLock_Civilian);
        Paint(model, 0, 6, 6, BrushType.ExitPortal);

        var result = LevelSolver.Solve(model);

        Assert.False(result.Solved);
        Assert.Contains((0, 3, 3), result.VisitedCells);
        Assert.DoesNotContain((0, 5, 3), result.VisitedCells);
        Assert.Contains("(4,3) floor 0: door locked [civilian]", result.DiagnosticMessage);
    }
}
