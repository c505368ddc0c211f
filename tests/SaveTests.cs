/*
 * Tests that a saved game restores its state, that returning to the world map starts the next
 * level from the autosave, and that listing saves skips an unreadable file. The constructor makes
 * a fresh temporary directory the current one and Dispose removes it, so saves from one test are
 * not seen by another. WriteLevel builds a two-floor map with the editor model and loads it as the
 * level before games are created.
 */
using System.Text.Json;
using System.Windows.Forms;
using Common;
using Common.Items;
using Common.SaveSystem;
using static Common.MapEditorModel;

namespace Common.Tests;

/// <summary>Saves are listed from the current directory, so these tests run alone.</summary>
[CollectionDefinition("CurrentDirectory", DisableParallelization = true)]
public class CurrentDirectoryCollection { }

[Collection("CurrentDirectory")]
public class SaveTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("savetests").FullName;
    /// <summary>
    /// Kept so Dispose can put back the working directory the runner started in.
    /// </summary>
    private readonly string _oldDir = Environment.CurrentDirectory;

    public SaveTests() => Environment.CurrentDirectory = _dir;

    public void Dispose()
    {
        Environment.CurrentDirectory = _oldDir;
        // Recursive, so the saves and level files written during the test go too.
        Directory.Delete(_dir, true);
    }

    private static ItemDefinition Item(string id) => ItemCatalog.Resolve(new ItemReference { Id = id })!;

    /// <summary>
    /// Floor 0: spawn, a door, an item box and a gargoyle; floor 1 is reached by stairs. Written
    /// with the editor's model into the level directory.
    /// </summary>
    private void WriteLevel()
    {
        // Called first so game state from an earlier test does not carry into this level.
        Common.Rendering.Renderer3D.ClearAllGameState();
        var model = new MapEditorModel();
        model.CreateNewMap(8, 8);
        // A second 8 by 8 floor, all black, is appended by hand.
        var floor1 = new Color[8, 8];
        for (int x = 0; x < 8; x++)
            for (int y = 0; y < 8; y++)
                floor1[x, y] = Color.Black;
        model.Floors.Add(floor1);
        model.EnsureSkyLayers();
        // Writes the colour stored as Item2 of the brush's BrushDefs entry into that floor's
        // pixel.
        void Paint(int f, int x, int y, BrushType b) => model.Floors[f][x, y] = BrushDefs[b].Item2;
        // For i from 0 to 7 this paints rows y=0 and y=7 and columns x=0 and x=7, walling in a 6
        // by 6 interior on both floors.
        for (int f = 0; f < 2; f++)
            for (int i = 0; i < 8; i++)
            {
                Paint(f, i, 0, BrushType.Wall); Paint(f, i, 7, BrushType.Wall);
                Paint(f, 0, i, BrushType.Wall); Paint(f, 7, i, BrushType.Wall);
            }
        Paint(0, 1, 1, BrushType.Spawn_S);
        Paint(0, 3, 1, BrushType.Door);
        Paint(0, 1, 3, BrushType.ItemBox);
        Paint(0, 5, 5, BrushType.Gargoyle);
        // The up and down stairs share (6,1), so the two floors connect at the same spot.
        Paint(0, 6, 1, BrushType.StairUp);
        Paint(1, 6, 1, BrushType.StairDown);
        Paint(1, 5, 5, BrushType.ExitPortal);
        // The key (floor, x, y) is the ItemBox painted at (0,1,3).
        model.ItemBoxes[(0, 1, 3)] = new List<ItemDefinition> { Item("healing_human"), Item("access_civilian") };
        model.SaveToFile(Path.Combine(_dir, "levelmap.bmp"));
        model.SaveItemBoxes(Path.Combine(_dir, "levelmap_itemboxes.json"));
        // Loads the files just written, so games made after this use this map.
        CampaignLevelResolver.LoadOriginalLevelMaps(_dir);
    }

    private static Game NewGame()
    {
        var game = new Game { PlayerNumber = 1 };
        game.Init();
        return game;
    }

    [Fact]
    public void SavedGameLoadsBackWithTheSameState()
    {
        WriteLevel();
        var game = NewGame();
        // Single fails the test unless the level has exactly one door.
        var door = game.Doors.Keys.Single();
        game.Doors[door].data["Closing"] = false;
        // Takes item index 0 out of the box, leaving one of its two items.
        Game.ItemBoxes.PickupItemAt(0, 1, 3, 0);
        var enemy = game.EnemyManager.GetEnemiesOnFloor(0).First();
        enemy.CurrentHealth -= 1;
        game.Inventory.AddItem(Item("healing_human"));
        game.Stats.CurrentHealth = 7;
        game.SwitchToFloor(1, true);
        game.PlayerPos = new Vector2(100, 120);
        // Serialized so the later check compares enemy state by content, not by reference.
        string enemiesAtSave = JsonSerializer.Serialize(game.EnemyManager.GetSaveData());
        int boxItemsAtSave = Game.ItemBoxes.GetItems(0, 1, 3).Count;
        SaveGameManager.Save(new() { [1] = game }, _dir, new(), false);

        // Changes after the save, which loading must undo.
        Game.ItemBoxes.AddItem(0, 1, 3, Item("healing_human"));
        // Further damage after the save, which the restore must undo.
        enemy.CurrentHealth -= 1;

        // Single also checks that exactly one save is listed from the current directory.
        var (_, save) = Assert.Single(SaveGameManager.GetAllSaves());
        var loaded = NewGame();
        SaveGameManager.Restore(new() { [1] = loaded }, save);

        Assert.Equal(1, loaded.CurrentFloor);
        Assert.Equal(new Vector2(100, 120), loaded.PlayerPos);
        Assert.Equal(7, loaded.Stats.CurrentHealth);
        Assert.Equal(game.Inventory.AllItems.Select(i => i.Id), loaded.Inventory.AllItems.Select(i => i.Id));
        Assert.False((bool)loaded.Floors[0].Doors[door].data["Closing"]);
        // Restore must bring the box back to its count at save time, not the count after the later
        // AddItem.
        Assert.Equal(boxItemsAtSave, Game.ItemBoxes.GetItems(0, 1, 3).Count);
        Assert.Equal(enemiesAtSave, JsonSerializer.Serialize(loaded.EnemyManager.GetSaveData()));
    }

    [Fact]
    public void GoingBackToTheWorldMapStartsTheNextLevelFromTheAutosave()
    {
        WriteLevel();
        var game = NewGame();
        Common.Rendering.Renderer3D.GameInstances[1] = game;
        using var form = new Form1(isLocalMode: true, sharedGames: new() { [1] = game });
        Game? next = null;
        // Keeps the game built when a world-map level is picked, so its state can be checked.
        form.OnWorldMapLevelSelected = _ => form.SwitchToGame(new() { [1] = next = NewGame() });
        game.Inventory.AddItem(Item("healing_human"));
        game.Stats.CurrentHealth = 7;
        SaveGameManager.Autosave(new() { [1] = game }, _dir, new(), false);
        var itemsAtSave = game.Inventory.AllItems.Select(i => i.Id).ToList();

        // Pause, then "Go back to world map", and a level picked there.
        var keyDown = typeof(Form1).GetMethod("Form1_KeyDown", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
        // The private key handler is called through reflection with these keys in order, so the
        // test depends on the menu's item order.
        foreach (var key in new[] { Keys.F12, Keys.Down, Keys.Down, Keys.Return })
            keyDown.Invoke(form, new object[] { form, new KeyEventArgs(key) });
        form.OnWorldMapLevelSelected(1);

        // Health set before the autosave must carry into the next level's game.
        Assert.Equal(7, next!.Stats.CurrentHealth);
        Assert.Equal(itemsAtSave, next.Inventory.AllItems.Select(i => i.Id));
    }

    [Fact]
    public void GetAllSavesPassesOverACorruptFile()
    {
        SaveGameManager.Save(new() { [1] = new Game { PlayerNumber = 1 } }, _dir, new(), false);
        string saved = Directory.GetFiles(_dir).Single();
        // Given the real save's extension so the listing picks it up, but its content is not a
        // valid save.
        File.WriteAllText(Path.Combine(_dir, "broken" + Path.GetExtension(saved)), "{ not a save");

        // Only the real save comes back; the broken file is passed over without an exception.
        var (path, _) = Assert.Single(SaveGameManager.GetAllSaves());
        Assert.Equal(saved, path);
    }
}
