using Common.Rendering;
using Common.SaveSystem;

namespace Common;

public partial class Form1
{
    /// <summary>
    /// Replaces the running games with fresh ones on the saved level, one per saved player, and
    /// puts the save into them. Campaign progress comes from the save too.
    /// </summary>
    public void ApplyLoadedSave(SaveGameData save)
    {
        CampaignProgress.SetCompletedLevels(save.CompletedLevels);
        CampaignProgress.CurrentLevel = save.CurrentLevel;
        CampaignLevelResolver.LoadOriginalLevelMaps(save.MapDirectory);

        // Bot control stays with the player numbers that had it.
        var running = CollectGamesToSave();
        GameState.Reset();
        Renderer3D.ClearAllGameState();

        var games = new Dictionary<int, Game>();
        foreach (var player in save.Players)
        {
            var game = new Game
            {
                PlayerNumber = player.PlayerNumber,
                IsBotControlled = running.TryGetValue(player.PlayerNumber, out var old) && old.IsBotControlled
            };
            game.Init();
            games[player.PlayerNumber] = game;
            Renderer3D.GameInstances[player.PlayerNumber] = game;
        }

        // Health and items carried over from an earlier level would be added on top of the save.
        _persistedPlayerStates.Clear();
        SwitchToGame(games);
        SaveGameManager.Restore(games, save);
        // The next level chosen on the world map starts with the loaded players' health and items.
        SavePlayerStates();
        Console.WriteLine($"[SAVE] Loaded '{save.SaveName}' ({save.Players.Count} players, level {save.CurrentLevel})");
    }
}
