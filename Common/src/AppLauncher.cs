using System;
using System.Threading.Tasks;
using Common.Bot;
using Common.Platform;
using Common.Rendering;
using Common.SaveSystem;

namespace Common;

/// <summary>
/// The program's start: parses the launch options and dispatches to the job they ask for.
/// </summary>
public static partial class AppLauncher
{
    public static int Run(string[] args)
    {
        var options = LaunchOptions.Parse(args);

        CrashLogger.Initialize();
        AppDomain.CurrentDomain.UnhandledException += (_, e) => CrashLogger.Log("Unhandled exception", e.ExceptionObject as Exception);
        Application.ThreadException += (_, e) => CrashLogger.Log("UI thread exception", e.Exception);
        TaskScheduler.UnobservedTaskException += (_, e) => CrashLogger.Log("Unobserved task exception", e.Exception);

        WindowSizeOverride.Set(options.WindowWidth, options.WindowHeight);
        Game.DebugStartFloor = options.DebugStartFloor;

        // Paths given on the command line are taken from where the program was started.
        if (options.MapDirectory != ".")
            options.MapDirectory = Path.GetFullPath(options.MapDirectory);
        if (!string.IsNullOrEmpty(options.SolveLevelPath))
            options.SolveLevelPath = Path.GetFullPath(options.SolveLevelPath);

        // Levels, data and textures are opened relative to the current directory, so it is the
        // content beside the program.
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);

        GraphicsSettingsStore.ApplyPreset(GraphicsSettingsStore.Load().Preset);
        AmbientSoundManager.GetActiveWorlds = () => Renderer3D.GameInstances.Values;
        PlayerAvatarManager.Initialize();
        foreach (var (player, folder) in options.Characters)
            PlayerAvatarManager.SetPlayerCharacter(player, folder);

        return SetExitCode(Dispatch(options));
    }

    /// <summary>The kinds of start the launch options can ask for.</summary>
    internal enum StartKind { Solve, MapEditorView, Network, Direct, Menus }

    /// <summary>
    /// Picks the start the options ask for; with none, the menus.
    /// </summary>
    internal static StartKind ChooseStart(LaunchOptions options)
    {
        if (options.SolveLevel) return StartKind.Solve;
        if (options.MapEditorView) return StartKind.MapEditorView;
        if (options.IsHost.HasValue) return StartKind.Network;
        if (options.IsLocalMode || options.EnableBot || options.Level > 0 || options.MapDirectory != ".")
            return StartKind.Direct;
        return StartKind.Menus;
    }

    private static int Dispatch(LaunchOptions options)
    {
        switch (ChooseStart(options))
        {
            case StartKind.Solve:
                return SolveLevel(options);
            case StartKind.MapEditorView:
                using (var editor = new MapEditorForm { PreselectedLevelName = options.MapEditorLevelName })
                    Application.Run(editor);
                break;
            case StartKind.Network:
                RunNetworkAuto(options);
                break;
            case StartKind.Direct:
                RunDirect(options);
                break;
            default:
                RunMenus(options);
                break;
        }
        return 0;
    }

    // The caller ignores the return value, so the exit code is set on the process too.
    private static int SetExitCode(int code)
    {
        Environment.ExitCode = code;
        return code;
    }

    /// <summary>
    /// --solve [path]: plays the level headless with bots, and prints the level check and the
    /// run's log. The level is the folder (or a level bitmap in it) given, else --level N, else the
    /// demo level. Exit code 0 when the bots reach the exit, 1 when they do not, 2 when the level
    /// cannot be found.
    /// </summary>
    private static int SolveLevel(LaunchOptions options)
    {
        var harness = new BotSimulationHarness(options.ExpectedPlayers, options.BotSeed);
        if (!string.IsNullOrEmpty(options.SolveLevelPath))
        {
            // Run has already made the path full.
            string dir = File.Exists(options.SolveLevelPath)
                ? Path.GetDirectoryName(options.SolveLevelPath)!
                : options.SolveLevelPath;
            if (!CampaignLevelResolver.LoadOriginalLevelMaps(dir))
            {
                Console.Error.WriteLine($"[SOLVE] Level folder not found: {options.SolveLevelPath}");
                return 2;
            }
        }
        else if (options.Level >= 1)
        {
            harness.LevelNumber = options.Level;
            if (CampaignLevelResolver.GetLevelDirectory(options.Level) == null)
            {
                Console.Error.WriteLine($"[SOLVE] Campaign level {options.Level} not found");
                return 2;
            }
        }
        else
        {
            harness.IsDemo = true;
        }

        harness.Initialize();
        Console.WriteLine(harness.ValidateLevel().ToString());
        bool solved = harness.RunSimulation();
        foreach (var line in harness.Log)
            Console.WriteLine(line);
        return solved ? 0 : 1;
    }
}
