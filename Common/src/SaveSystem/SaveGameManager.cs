using System.Text.Json;
using Common.Items;
using Common.Rendering;

namespace Common.SaveSystem;

/// <summary>
/// Writes and reads save files (JSON of <see cref="SaveGameData"/>, extension .ckt) and moves the
/// state between them and running games. The world state is taken from the game with the lowest
/// player number and given back to every game; each game keeps its own player.
/// </summary>
public static class SaveGameManager
{
    private const string SaveExtension = ".ckt";
    private const string AutosaveFileName = "autosave" + SaveExtension;
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Writes a new save file into directory and returns its JSON, which network games also
    /// upload.
    /// </summary>
    public static string SaveAndSerialize(Dictionary<int, Game> games, string directory, List<InputAssignmentSaveData> assignments, bool isNetworkGame)
    {
        string name = $"save_{DateTime.Now:yyyyMMdd_HHmmss}";
        return Write(Capture(games, name, assignments, isNetworkGame), Path.Combine(directory, name + SaveExtension));
    }

    public static void Save(Dictionary<int, Game> games, string directory, List<InputAssignmentSaveData> assignments, bool isNetworkGame)
        => SaveAndSerialize(games, directory, assignments, isNetworkGame);

    /// <summary>There is one autosave; each call overwrites it.</summary>
    public static void Autosave(Dictionary<int, Game> games, string directory, List<InputAssignmentSaveData> assignments, bool isNetworkGame)
        => Write(Capture(games, "Autosave", assignments, isNetworkGame), Path.Combine(directory, AutosaveFileName));

    /// <summary>Null when the current directory holds no readable autosave.</summary>
    public static SaveGameData? LoadAutosave()
        => Read(Path.Combine(Environment.CurrentDirectory, AutosaveFileName));

    /// <summary>
    /// Every readable save in the current directory, the autosave included, newest first. A file
    /// that cannot be read is passed over.
    /// </summary>
    public static List<(string FilePath, SaveGameData Save)> GetAllSaves()
    {
        var saves = new List<(string FilePath, SaveGameData Save)>();
        foreach (string path in Directory.GetFiles(Environment.CurrentDirectory, "*" + SaveExtension))
        {
            var save = Read(path);
            if (save != null)
                saves.Add((path, save));
        }
        return saves.OrderByDescending(s => s.Save.SaveDate).ToList();
    }

    public static string GetSaveDescription(SaveGameData data)
    {
        string players = data.Players.Count == 1 ? "1 player" : $"{data.Players.Count} players";
        return $"{data.SaveName} - Level {data.CurrentLevel}, {players}{(data.IsNetworkGame ? " (network)" : "")}";
    }

    private static string Write(SaveGameData data, string path)
    {
        string json = JsonSerializer.Serialize(data, JsonOptions);
        File.WriteAllText(path, json);
        Console.WriteLine($"[SAVE] Saved to {path}");
        return json;
    }

    private static SaveGameData? Read(string path)
    {
        try
        {
            return JsonSerializer.Deserialize<SaveGameData>(File.ReadAllText(path), JsonOptions);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[SAVE] Cannot read {path}: {ex.Message}");
            return null;
        }
    }

    private static SaveGameData Capture(Dictionary<int, Game> games, string name, List<InputAssignmentSaveData> assignments, bool isNetworkGame)
    {
        var world = games[games.Keys.Min()];
        var data = new SaveGameData
        {
            SaveName = name,
            MapDirectory = CampaignLevelResolver.ActiveLevelDirectory ?? ".",
            CurrentLevel = CampaignProgress.CurrentLevel,
            IsNetworkGame = isNetworkGame,
            CompletedLevels = CampaignProgress.GetCompletedLevelsList(),
            Enemies = world.EnemyManager?.GetSaveData() ?? new(),
            PushBlocks = world.GetPushBlockSaveData(),
            Pushbuttons = world.GetPushbuttonSaveData(),
            Elevators = world.GetElevatorSaveData(),
            Bridges = Game.GetBridgeSaveData(),
            InputAssignments = assignments,
        };

        foreach (var game in games.Values.OrderBy(g => g.PlayerNumber))
            data.Players.Add(CapturePlayer(game));

        foreach (var (floor, x, y, items) in Game.ItemBoxes.GetAllBoxStates())
            data.EmptiedBoxes.Add(new BoxSaveData { Floor = floor, X = x, Y = y, RemainingItems = items?.ToList() ?? new() });

        foreach (var (floor, doors) in DoorsByFloor(world))
        {
            foreach (var door in doors.Values)
            {
                data.Doors.Add(new DoorSaveData
                {
                    PositionX = door.Position.X,
                    PositionY = door.Position.Y,
                    Floor = floor,
                    Closing = (bool)door.data["Closing"],
                    Played = (bool)door.data["Played"],
                    OffSetX = (double)door.data["OffSetX"],
                    OffSetY = (double)door.data["OffSetY"],
                    Timer = (double)door.data["Timer"],
                    PushbuttonOnly = (bool)door.data["PushbuttonOnly"],
                    PermanentlyOpen = (bool)door.data["PermanentlyOpen"],
                    EntityType = door.EntityType,
                    RequiredAccessCard = (string)door.data["RequiredAccessCard"],
                });
            }
        }

        foreach (var mine in MineManager.GetAllMines())
            data.Mines.Add(new MineSaveData { Floor = mine.Floor, CellX = mine.Cell.X, CellY = mine.Cell.Y, Damage = mine.Damage, PlacedByPlayer = mine.PlacedByPlayer });

        return data;
    }

    private static PlayerSaveData CapturePlayer(Game game)
    {
        var items = game.Inventory.AllItems.ToList();
        var equipped = game.Inventory.Weapons.ElementAtOrDefault(game.EquippedWeaponIndex);
        return new PlayerSaveData
        {
            PlayerNumber = game.PlayerNumber,
            CharacterFolder = Path.GetFileName(PlayerAvatarManager.GetPlayerAvatarFolder(game.PlayerNumber) ?? ""),
            PositionX = game.PlayerPos.X,
            PositionY = game.PlayerPos.Y,
            AngleDegrees = game.PlayerAngle,
            CurrentFloor = game.CurrentFloor,
            Health = game.Stats.CurrentHealth,
            Strength = game.Stats.Strength,
            Stamina = game.Stats.Stamina,
            MaxHealth = game.Stats.MaxHealth,
            InventoryItems = items,
            // A weapon's rounds are stored at its place in InventoryItems; other items hold 0.
            CurrentRounds = items.Select(i => i is WeaponItem w ? game.Inventory.GetCurrentRounds(game.Inventory.Weapons.IndexOf(w)) : 0).ToList(),
            EquippedWeaponIndex = equipped == null ? -1 : items.IndexOf(equipped),
            ActiveBuffs = game.Buffs.GetActiveBuffs().Select(b => new BuffSaveData { Effect = b.Effect, RemainingSeconds = b.RemainingSeconds }).ToList(),
            PlayerSpecies = game.PlayerSpecies,
        };
    }

    /// <summary>
    /// Puts a save into games that were just built on its level (Init done): each game gets its
    /// player, and every game gets the world state.
    /// </summary>
    public static void Restore(Dictionary<int, Game> games, SaveGameData save)
    {
        foreach (var p in save.Players)
            RestorePlayer(games[p.PlayerNumber], p);

        // Boxes, mines and (when shared) the enemy manager are process-wide, so they are set once.
        foreach (var (floor, x, y, items) in Game.ItemBoxes.GetAllBoxStates().ToList())
            for (int n = items?.Count ?? 0; n > 0; n--)
                Game.ItemBoxes.PickupItemAt(floor, x, y, 0);
        foreach (var box in save.EmptiedBoxes)
            foreach (var item in box.RemainingItems)
                Game.ItemBoxes.AddItem(box.Floor, box.X, box.Y, item);

        MineManager.RestoreFromSaveData(save.Mines.Select(m => new PlacedMine { Floor = m.Floor, Cell = new Vector2(m.CellX, m.CellY), Damage = m.Damage, PlacedByPlayer = m.PlacedByPlayer }));
        foreach (var enemies in games.Values.Select(g => g.EnemyManager).Where(m => m != null).Distinct())
            enemies.RestoreFromSaveData(save.Enemies);

        foreach (var game in games.Values)
        {
            game.RestorePushBlocks(save.PushBlocks);
            game.RestorePushbuttonStates(save.Pushbuttons);
            game.RestoreElevatorState(save.Elevators);
            game.RestoreBridges(save.Bridges);

            var doorsByFloor = DoorsByFloor(game);
            foreach (var d in save.Doors)
            {
                if (!doorsByFloor.TryGetValue(d.Floor, out var doors) || !doors.TryGetValue(new Vector2(d.PositionX, d.PositionY), out var door))
                    continue;
                door.data["Closing"] = d.Closing;
                door.data["Played"] = d.Played;
                door.data["OffSetX"] = d.OffSetX;
                door.data["OffSetY"] = d.OffSetY;
                door.data["Timer"] = d.Timer;
                door.data["PushbuttonOnly"] = d.PushbuttonOnly;
                door.data["PermanentlyOpen"] = d.PermanentlyOpen;
                door.data["RequiredAccessCard"] = d.RequiredAccessCard;
            }

            // Box entities follow the restored boxes, on the stored floors and the live one.
            foreach (var (floor, fd) in game.Floors)
            {
                game.RemoveEmptyItemBoxEntities(floor, fd.GameEntities);
                game.PlaceItemBoxEntities(floor, fd.GameEntities);
            }
            game.RemoveEmptyItemBoxEntities(game.CurrentFloor, game.GameEntities);
            game.PlaceItemBoxEntities(game.CurrentFloor, game.GameEntities);
        }
    }

    private static void RestorePlayer(Game game, PlayerSaveData p)
    {
        PlayerAvatarManager.SetPlayerCharacter(p.PlayerNumber, p.CharacterFolder);
        // The floor is switched first: the switch would otherwise move the player to a stair.
        game.SwitchToFloor(p.CurrentFloor, true);
        game.PlayerPos = new Vector2(p.PositionX, p.PositionY);
        game.PlayerAngle = p.AngleDegrees;
        game.PlayerSpecies = p.PlayerSpecies;

        game.Stats.MaxHealth = p.MaxHealth;
        game.Stats.CurrentHealth = p.Health;
        game.Stats.Strength = p.Strength;
        game.Stats.Stamina = p.Stamina;
        HudRenderer.InitializePlayerHealth(p.PlayerNumber, p.MaxHealth);
        HudRenderer.SetPlayerHealth(p.PlayerNumber, p.Health);

        foreach (var item in game.Inventory.AllItems.ToList())
            game.Inventory.RemoveItem(item);
        foreach (var item in p.InventoryItems)
            game.Inventory.AddItem(item);
        // PlayerInventory sets no rounds directly, so each magazine is brought down to its saved
        // count by consuming rounds.
        for (int i = 0; i < p.InventoryItems.Count; i++)
        {
            if (p.InventoryItems[i] is not WeaponItem w) continue;
            int index = game.Inventory.Weapons.IndexOf(w);
            while (game.Inventory.GetCurrentRounds(index) > p.CurrentRounds[i] && game.Inventory.ConsumeRound(index)) { }
        }
        game.EquippedWeaponIndex = Math.Max(0, game.Inventory.Weapons.IndexOf(p.InventoryItems.ElementAtOrDefault(p.EquippedWeaponIndex) as WeaponItem));

        foreach (var buff in p.ActiveBuffs)
            game.Buffs.Activate(buff.Effect, buff.RemainingSeconds);
    }

    /// <summary>The live door map for the current floor, the stored maps for the others.</summary>
    private static Dictionary<int, Dictionary<Vector2, Entity>> DoorsByFloor(Game game)
    {
        var result = game.Floors.ToDictionary(kv => kv.Key, kv => kv.Value.Doors);
        result[game.CurrentFloor] = game.Doors;
        return result;
    }
}
