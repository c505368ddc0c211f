/*
 * Saves MapEditorModel floors, item boxes and pushbuttons to a temporary folder, loads them with
 * LoadFromDirectory, and compares floors by the brush each pixel identifies. The second test loads
 * floors of different sizes, one with its sky layer renamed away. It checks that the larger size
 * wins and that the loaded map saves again.
 */
using Common;
using Common.Items;
using static Common.MapEditorModel;

namespace Common.Tests;

public class MapEditorModelTests
{
    [Fact]
    public void ASavedEditReadsBackWithEachFloorsTilesEntitiesItemBoxesAndPushbuttons()
    {
        var model = new MapEditorModel();
        model.CreateNewMap(6, 5);
        // Floor 1 starts as a copy of floor 0, and EnsureSkyLayers runs after it is added.
        model.Floors.Add((Color[,])model.Floors[0].Clone());
        model.EnsureSkyLayers();
        void Paint(int f, int x, int y, BrushType b) => model.Floors[f][x, y] = BrushDefs[b].Color;
        Paint(0, 0, 0, BrushType.Wall); Paint(0, 1, 1, BrushType.Spawn_E); Paint(0, 4, 3, BrushType.Gargoyle);
        Paint(0, 2, 1, BrushType.ItemBox); Paint(0, 3, 1, BrushType.Pushbutton); Paint(0, 5, 1, BrushType.Door);
        Paint(1, 1, 1, BrushType.StairDown); Paint(1, 4, 4, BrushType.ExitPortal);
        Paint(1, 2, 2, BrushType.ItemBox); Paint(1, 3, 2, BrushType.Pushbutton); Paint(1, 5, 2, BrushType.DoorLock_Master);
        // Item boxes and pushbuttons are keyed by (floor, x, y) at the ItemBox and Pushbutton
        // cells painted above, and the pushbutton targets name the painted door cells.
        model.ItemBoxes[(0, 2, 1)] = new() { new WeaponItem { Id = "pistol" } };
        model.ItemBoxes[(1, 2, 2)] = new() { new AmmoItem { Id = "ammo_9mm" }, new AccessCardItem { Id = "access_civilian" } };
        model.Pushbuttons[(0, 3, 1)] = new PushbuttonEditorData { ActionType = "OpenDoor", TargetDoorFloor = 0, TargetDoorX = 5, TargetDoorY = 1 };
        model.Pushbuttons[(1, 3, 2)] = new PushbuttonEditorData { ActionType = "UnlockDoor", TargetUnlockDoorFloor = 1, TargetUnlockDoorX = 5, TargetUnlockDoorY = 2 };

        string dir = Path.Combine(Path.GetTempPath(), "editor-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // Floors, item boxes and pushbuttons go to separate files in one folder, which
        // LoadFromDirectory reads back together.
        model.SaveToFile(Path.Combine(dir, "levelmap.bmp"));
        model.SaveItemBoxes(Path.Combine(dir, "levelmap_itemboxes.json"));
        model.SavePushbuttons(Path.Combine(dir, "levelmap_pushbuttons.json"));
        var read = new MapEditorModel();
        read.LoadFromDirectory(dir);

        Assert.Equal(2, read.Floors.Count);
        for (int f = 0; f < 2; f++)
            for (int x = 0; x < 6; x++)
                for (int y = 0; y < 5; y++)
                    Assert.Equal(IdentifyPixel(model.Floors[f][x, y]), IdentifyPixel(read.Floors[f][x, y]));
        // Both sides are sorted by key, and each box is reduced to its item ids in order.
        Assert.Equal(
            model.ItemBoxes.OrderBy(b => b.Key).Select(b => (b.Key, string.Join(",", b.Value.Select(i => i.Id)))),
            read.ItemBoxes.OrderBy(b => b.Key).Select(b => (b.Key, string.Join(",", b.Value.Select(i => i.Id)))));
        Assert.Equal(2, read.Pushbuttons.Count);
        Assert.Equivalent(model.Pushbuttons[(0, 3, 1)], read.Pushbuttons[(0, 3, 1)]);
        Assert.Equivalent(model.Pushbuttons[(1, 3, 2)], read.Pushbuttons[(1, 3, 2)]);
    }

    [Fact]
    public void ALaterLargerFloorAndAMissingSkyLayerLoadAndSaveWhole()
    {
        string dir = Path.Combine(Path.GetTempPath(), "editor-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var small = new MapEditorModel();
        small.CreateNewMap(6, 5);
        small.SaveToFile(Path.Combine(dir, "levelmap.bmp"));
        // Saving floor 0 also wrote levelmap_sky.bmp. Renaming it leaves floor 0 without a sky
        // layer and gives floor 1 one of the smaller 6x5 size.
        File.Move(Path.Combine(dir, "levelmap_sky.bmp"), Path.Combine(dir, "levelmap_sky_floor1.bmp"));
        var large = new MapEditorModel();
        large.CreateNewMap(8, 7);
        // The wall at (7,6) lies outside a 6x5 floor, so it survives only if floor 1 keeps its
        // full size.
        large.Floors[0][7, 6] = BrushDefs[BrushType.Wall].Color;
        large.SaveToFile(Path.Combine(dir, "levelmap_floor1.bmp"));

        var read = new MapEditorModel();
        read.LoadFromDirectory(dir);
        read.SaveToFile(Path.Combine(dir, "levelmap.bmp"));

        Assert.Equal((8, 7), (read.MapWidth, read.MapHeight));
        Assert.Equal(BrushType.Wall, IdentifyPixel(read.Floors[1][7, 6]));
    }
}
