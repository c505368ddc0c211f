using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Common.Platform;
using Common.Rendering;
using Common.SaveSystem;

namespace Common;

/// <summary>
/// The menu flow and the direct starts of AppLauncher: which screen follows which, and the Form1
/// each path builds.
/// </summary>
public static partial class AppLauncher
{
    /// <summary>
    /// The main menu loop: the splash once, then the main menu until Exit.
    /// </summary>
    internal static void RunMenus(LaunchOptions options)
    {
        if (!options.IsAutomated)
        {
            using var splash = new ProducedByForm();
            Application.Run(splash);
        }

        // The editor only works on a source level tree, so its button shows only when one is found.
        bool showMapEditor = CampaignLevelResolver.GetSourceCampaignRoot() != null;
        while (true)
        {
            MainMenuChoice choice;
            using (var menu = new MainMenuForm(showMapEditor))
            {
                Application.Run(menu);
                if (menu.DialogResult != DialogResult.OK) return;
                choice = menu.Choice;
            }

            switch (choice)
            {
                case MainMenuChoice.LocalPlay:
                    RunLocalPlayMenu(options);
                    break;
                case MainMenuChoice.NewGame:
                case MainMenuChoice.LoadGame:
                    RunNewGameMenu(options, choice);
                    break;
                case MainMenuChoice.NetworkPlay:
                    RunNetworkMenus(options);
                    break;
                case MainMenuChoice.Settings:
                    using (var settings = new SettingsForm())
                        Application.Run(settings);
                    break;
                case MainMenuChoice.MapEditor:
                    using (var editor = new MapEditorForm())
                        Application.Run(editor);
                    break;
            }
        }
    }

    private static void RunLocalPlayMenu(LaunchOptions options)
    {
        while (true)
        {
            LocalPlayChoice choice;
            using (var form = new LocalPlayMenuForm())
            {
                Application.Run(form);
                if (form.DialogResult != DialogResult.OK) return;
                choice = form.Choice;
            }
            if (choice == LocalPlayChoice.NewGame)
                RunLocalNewGame(options);
            else if (choice == LocalPlayChoice.LoadGame)
                RunLoadGame(options);
        }
    }

    /// <summary>
    /// The menu of systems without a Local/Network choice: New Game or Load Game, then Local or
    /// Network.
    /// </summary>
    private static void RunNewGameMenu(LaunchOptions options, MainMenuChoice choice)
    {
        if (choice == MainMenuChoice.LoadGame)
        {
            RunLoadGame(options);
            return;
        }
        using var form = new NewGameMenuForm();
        Application.Run(form);
        if (form.DialogResult != DialogResult.OK) return;
        if (form.Choice == NewGameChoice.LocalGame) RunLocalNewGame(options);
        else if (form.Choice == NewGameChoice.NetworkGame) RunNetworkMenus(options);
    }

    /// <summary>
    /// Game mode, screens, player count and characters; Back on each screen returns to the one
    /// before.
    /// </summary>
    internal static void RunLocalNewGame(LaunchOptions options)
    {
        var mode = GameMode.None;
        string? originalLevelPath = null;
        int playerCount = 0;
        int step = 0;
        while (step >= 0)
        {
            switch (step)
            {
                case 0:
                    using (var form = new GameModeForm())
                    {
                        Application.Run(form);
                        if (form.DialogResult != DialogResult.OK) return;
                        mode = form.SelectedMode;
                    }
                    if (mode == GameMode.OriginalGameLevels)
                    {
                        using var levels = new OriginalLevelsForm();
                        Application.Run(levels);
                        if (levels.DialogResult != DialogResult.OK) break;
                        originalLevelPath = levels.SelectedLevelPath;
                    }
                    step = 1;
                    break;
                case 1:
                    using (var form = new LocalGameMenuForm())
                    {
                        Application.Run(form);
                        step = form.DialogResult == DialogResult.OK ? 2 : 0;
                    }
                    break;
                case 2:
                    using (var form = new PlayerCountForm())
                    {
                        Application.Run(form);
                        step = form.DialogResult == DialogResult.OK ? 3 : 1;
                        playerCount = form.SelectedPlayerCount;
                    }
                    break;
                case 3:
                    PlayerSelectionResult? selection;
                    using (var form = new LocalPlayerSelectionForm(playerCount))
                    {
                        Application.Run(form);
                        selection = form.DialogResult == DialogResult.OK ? form.Result : null;
                    }
                    if (selection == null)
                    {
                        step = 2;
                        break;
                    }
                    PlayLocalGame(options, mode, originalLevelPath, selection);
                    return;
            }
        }
    }

    /// <summary>
    /// Builds and runs the Form1 of a local game, and plays again while the form asks for a
    /// restart.
    /// </summary>
    internal static void PlayLocalGame(LaunchOptions options, GameMode mode, string? originalLevelPath, PlayerSelectionResult selection)
    {
        if (mode == GameMode.Campaign && !PurchaseManager.IsCampaignUnlocked()) return;
        bool restart;
        do
        {
            var form = BuildLocalGameForm(options, mode, originalLevelPath, selection);
            if (form == null) return;
            restart = RunGameForm(form);
        } while (restart);
    }

    internal static Form1? BuildLocalGameForm(LaunchOptions options, GameMode mode, string? originalLevelPath, PlayerSelectionResult selection)
    {
        if (!LoadLevelForMode(mode, originalLevelPath)) return null;
        for (int i = 0; i < selection.SelectedPlayers.Count; i++)
            PlayerAvatarManager.SetPlayerCharacter(i + 1, selection.SelectedPlayers[i].SpriteFolder);
        int count = selection.PlayerCount;
        var games = CreateGames(count);
        var form = new Form1(botEnabled: options.EnableBot, botSeed: options.BotSeed, autoDemoMode: false,
            enableMultiview: count > 1 || options.EnableMultiview, isLocalMode: true, assignedPlayers: options.AssignedPlayers,
            screenIndex: options.ScreenIndex, sharedGames: games, inputAssignments: selection.InputAssignments);
        if (mode == GameMode.Campaign)
            StartCampaign(form, count, options);
        return form;
    }

    private static bool LoadLevelForMode(GameMode mode, string? originalLevelPath)
    {
        switch (mode)
        {
            case GameMode.Campaign:
                if (CampaignProgress.CurrentLevel < 1) CampaignProgress.CurrentLevel = 1;
                return CampaignLevelResolver.LoadLevelMaps(CampaignProgress.CurrentLevel);
            case GameMode.OriginalGameLevels:
                return originalLevelPath != null && CampaignLevelResolver.LoadOriginalLevelMaps(originalLevelPath);
            default:
                return CampaignLevelResolver.LoadDemoLevelMaps();
        }
    }

    /// <summary>
    /// One Game per player, each initialised on the active level and registered with the renderer.
    /// </summary>
    internal static Dictionary<int, Game> CreateGames(int count)
    {
        GameState.Reset();
        Renderer3D.ClearAllGameState();
        var games = new Dictionary<int, Game>();
        for (int n = 1; n <= count; n++)
        {
            var game = new Game { PlayerNumber = n };
            game.Init();
            games[n] = game;
            Renderer3D.GameInstances[n] = game;
        }
        return games;
    }

    /// <summary>
    /// The campaign runs through Form1's world map: a chosen level is loaded and replaces the
    /// running games.
    /// </summary>
    private static void StartCampaign(Form1 form, int playerCount, LaunchOptions options)
    {
        SetCampaignHandlers(form, playerCount);
        if (options.Level > 0)
        {
            form.AutoSelectLevel = options.Level;
            form.AutoSelectLevelDelayMs = options.AutoDelayMs;
        }
        form.SwitchToWorldMap();
    }

    /// <summary>
    /// A level chosen on the world map is loaded and replaces the running games; leaving the map
    /// closes the window.
    /// </summary>
    private static void SetCampaignHandlers(Form1 form, int playerCount)
    {
        form.OnWorldMapLevelSelected = level =>
        {
            CampaignProgress.CurrentLevel = level;
            if (!CampaignLevelResolver.LoadLevelMaps(level)) return;
            form.SwitchToGame(CreateGames(playerCount));
        };
        form.OnWorldMapCancelled = form.Close;
    }

    /// <summary>One keyboard group per viewport, in order: player 1 WASD, player 2 the arrows, ...</summary>
    internal static List<InputAssignment> KeyboardAssignments(int count) =>
        Enumerable.Range(0, count)
            .Select(i => new InputAssignment { ViewportIndex = i, DeviceType = InputDeviceType.Keyboard, DeviceIndex = i }).ToList();

    /// <summary>
    /// Runs the game window until it closes; true when it asked to play again.
    /// </summary>
    private static bool RunGameForm(Form1 form)
    {
        using (form)
            Application.Run(form);
        if (form.CampaignCompleteRestart)
        {
            CampaignProgress.Reset();
            return true;
        }
        return form.GameOverRestartRequested;
    }

    private static void RunLoadGame(LaunchOptions options)
    {
        SaveGameData? save;
        using (var form = new LoadGameForm())
        {
            Application.Run(form);
            if (form.DialogResult != DialogResult.OK) return;
            save = form.SelectedSaveData;
        }
        if (save == null) return;
        PlaySavedGame(options, save);
    }

    /// <summary>
    /// Loads the save's level, builds its players' games and restores the save into them.
    /// </summary>
    internal static void PlaySavedGame(LaunchOptions options, SaveGameData save)
    {
        CampaignProgress.SetCompletedLevels(save.CompletedLevels);
        CampaignProgress.CurrentLevel = save.CurrentLevel;
        bool campaign = save.CurrentLevel > 0;
        bool loaded = campaign
            ? CampaignLevelResolver.LoadLevelMaps(save.CurrentLevel)
            : !string.IsNullOrEmpty(save.MapDirectory) && Directory.Exists(save.MapDirectory)
                ? CampaignLevelResolver.LoadOriginalLevelMaps(save.MapDirectory)
                : CampaignLevelResolver.LoadDemoLevelMaps();
        if (!loaded) return;
        int count = Math.Max(1, save.Players.Count);
        var games = CreateGames(count);
        var form = new Form1(botEnabled: options.EnableBot, botSeed: options.BotSeed, enableMultiview: count > 1,
            isLocalMode: true, sharedGames: games, inputAssignments: KeyboardAssignments(count));
        if (campaign)
            SetCampaignHandlers(form, count);
        form.ApplyLoadedSave(save);
        RunGameForm(form);
    }

    /// <summary>
    /// The starts that skip the menus: --bot (the demo that returns to the title), --level,
    /// --map, --local-mode, --dual-screen and --multiview.
    /// </summary>
    internal static void RunDirect(LaunchOptions options)
    {
        if (options.Level > 0)
        {
            // The campaign stays behind the store, whatever the start.
            if (!PurchaseManager.IsCampaignUnlocked())
            {
                Console.WriteLine("The campaign is locked.");
                return;
            }
            CampaignProgress.CurrentLevel = options.Level;
            var selection = new PlayerSelectionResult { PlayerCount = 1, InputAssignments = KeyboardAssignments(1) };
            var form = BuildLocalGameForm(options, GameMode.Campaign, null, selection);
            if (form != null) RunGameForm(form);
            return;
        }

        bool loaded = options.MapDirectory != "."
            ? CampaignLevelResolver.LoadOriginalLevelMaps(options.MapDirectory)
            : CampaignLevelResolver.LoadDemoLevelMaps();
        if (!loaded)
        {
            Console.WriteLine("No level found.");
            return;
        }

        bool demo = options.EnableBot && !options.IsLocalMode;
        bool restart;
        do
        {
            var form = new Form1(botEnabled: options.EnableBot, botSeed: options.BotSeed, autoDemoMode: demo,
                enableMultiview: options.EnableMultiview, isLocalMode: options.IsLocalMode,
                assignedPlayers: options.AssignedPlayers, screenIndex: options.ScreenIndex);
            restart = RunGameForm(form);
        } while (restart);

        // The demo returns to the title screen.
        if (demo) RunMenus(options);
    }
}
