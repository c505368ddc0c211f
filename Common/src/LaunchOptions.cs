/*
 * Turns command-line arguments into one options object by scanning them left to right. Option
 * names are trimmed and lowercased before matching, so --PORT works, but their values are used
 * exactly as typed. Unknown arguments are ignored, and later occurrences overwrite earlier ones.
 * An option that takes a value consumes the next argument whenever one exists, even if that
 * argument then fails to parse, so "--port abc" skips abc and leaves Port at 7777.
 */
using System;
using System.Collections.Generic;

namespace Common;

public sealed class LaunchOptions
{
    public bool IsAutomated { get; set; }
    /// <summary>
    /// Null means neither --host nor --join was given; true selects host, false selects join.
    /// </summary>
    public bool? IsHost { get; set; }
    public string HostAddress { get; set; } = "127.0.0.1";
    public int Port { get; set; } = 7777;
    public bool AutoReady { get; set; }
    public bool AutoStartHost { get; set; }
    public bool EnableBot { get; set; }
    public int BotSeed { get; set; }
    public bool IsLocalMode { get; set; }
    public bool EnableMultiview { get; set; }

    // Multiple windows options
    public int ExpectedPlayers { get; set; } = 2;
    /// <summary>
    /// Stays -1 only while --screen-index is absent, because a parsed value is raised to at least
    /// 0.
    /// </summary>
    public int ScreenIndex { get; set; } = -1;
    public int[] AssignedPlayers { get; set; } = Array.Empty<int>();
    public bool DualScreen { get; set; }

    // Automatic debug options
    public string MapDirectory { get; set; } = ".";
    /// <summary>
    /// Keyed by the player index that comes before the colon in --characters.
    /// </summary>
    public Dictionary<int, string> Characters { get; set; } = new Dictionary<int, string>();
    /// <summary>
    /// Remains -1 unless given; a parsed value is raised to at least 0, just as Level is raised to
    /// at least 1.
    /// </summary>
    public int DebugStartFloor { get; set; } = -1;
    public int Level { get; set; } = -1;
    public bool MapEditorView { get; set; } = false;
    public string MapEditorLevelName { get; set; } = "";
    public bool SolveLevel { get; set; } = false;
    public string SolveLevelPath { get; set; } = "";

    // Optional network login
    public string NetworkLoginUser { get; set; } = null;
    public string NetworkLoginPassword { get; set; } = null;

    public int WindowWidth { get; set; }
    public int WindowHeight { get; set; }

    // Main menu character selection
    public int AutoSelectCharacter { get; set; } = -1;

    // Multiplayer auto-flow options
    public bool AutoNewGame { get; set; } = false;
    public string AutoInvite { get; set; } = null;
    public bool AutoAcceptInvite { get; set; } = false;
    public int AutoDelayMs { get; set; } = 0;
    public bool AutoMove { get; set; } = false;
    public string AutoGameMode { get; set; } = null;

    public static LaunchOptions Parse(string[] args)
    {
        var options = new LaunchOptions();
        for (int i = 0; i < args.Length; i++)
        {
            // Only the switch key is normalized; args[i] is read again, untouched, whenever a
            // value is taken.
            string arg = args[i].Trim().ToLowerInvariant();
            switch (arg)
            {
                case "--local-mode":
                    options.IsLocalMode = true;
                    break;
                case "--multiview":
                    options.EnableMultiview = true;
                    break;
                case "--auto":
                    options.IsAutomated = true;
                    break;
                case "--host":
                    options.IsAutomated = true;
                    options.IsHost = true;
                    break;
                case "--join":
                    options.IsAutomated = true;
                    options.IsHost = false;
                    break;
                case "--auto-ready":
                    options.IsAutomated = true;
                    options.AutoReady = true;
                    break;
                case "--auto-start-host":
                    options.IsAutomated = true;
                    options.AutoStartHost = true;
                    break;
                case "--bot":
                    options.IsAutomated = true;
                    options.EnableBot = true;
                    break;
                case "--host-address":
                case "--ip":
                    if (i + 1 < args.Length) options.HostAddress = args[++i];
                    break;
                case "--port":
                    if (i + 1 < args.Length && int.TryParse(args[++i], out int portValue))
                    {
                        // Out-of-range ports are clamped rather than rejected: 80 becomes 1024 and
                        // 70000 becomes 65535.
                        options.Port = Math.Clamp(portValue, 1024, 65535);
                    }
                    break;
                case "--bot-seed":
                    if (i + 1 < args.Length && int.TryParse(args[++i], out int seedValue))
                    {
                        options.BotSeed = Math.Max(0, seedValue);
                    }
                    break;
                case "--expected-players":
                    if (i + 1 < args.Length && int.TryParse(args[++i], out int expectedPlayersValue))
                    {
                        // A value of 1 becomes 2 and a value of 9 becomes 4.
                        options.ExpectedPlayers = Math.Clamp(expectedPlayersValue, 2, 4);
                    }
                    break;
                case "--screen-index":
                    if (i + 1 < args.Length && int.TryParse(args[++i], out int screenIndexValue))
                    {
                        options.ScreenIndex = Math.Max(0, screenIndexValue);
                    }
                    break;
                case "--assigned-players":
                    if (i + 1 < args.Length)
                    {
                        // Entries that do not parse, or that fall outside 1 to 4, are dropped: "1,
                        // 3,x,5" gives [1, 3], with the spaces trimmed before parsing.
                        string[] assignedParts = args[++i].Split(',');
                        options.AssignedPlayers = System.Linq.Enumerable.ToArray(
                            System.Linq.Enumerable.Where(
                                System.Linq.Enumerable.Select(assignedParts, p => int.TryParse(p.Trim(), out int val) ? val : -1),
                                v => v >= 1 && v <= 4
                            )
                        );
                    }
                    break;
                case "--dual-screen":
                    // Dual-screen also switches on local mode and multiview, but unlike --host or
                    // --bot it does not mark the run as automated.
                    options.DualScreen = true;
                    options.IsLocalMode = true;
                    options.EnableMultiview = true;
                    break;
                case "--map":
                    if (i + 1 < args.Length) options.MapDirectory = args[++i];
                    break;
                case "--level":
                    if (i + 1 < args.Length && int.TryParse(args[++i], out int lvl))
                    {
                        options.Level = Math.Max(1, lvl);
                    }
                    break;
                case "--debug-start-floor":
                    if (i + 1 < args.Length && int.TryParse(args[++i], out int floorVal)) options.DebugStartFloor = Math.Max(0, floorVal);
                    break;
                case "--characters":
                    if (i + 1 < args.Length)
                    {
                        string[] parts = args[++i].Split(',');
                        foreach (var part in parts)
                        {
                            // Each entry must be exactly index:name with an integer index;
                            // "1:a,2:b" gives {1:a, 2:b}, while "x:a" and "1:a:b" are skipped, and
                            // a repeated index keeps its last name.
                            string[] kv = part.Split(':');
                            if (kv.Length == 2 && int.TryParse(kv[0], out int pIdx))
                            {
                                options.Characters[pIdx] = kv[1];
                            }
                        }
                    }
                    break;
                case "--mapeditor-view":
                    options.MapEditorView = true;
                    // The level name is optional: the next argument is taken only when it does not
                    // start with "--", so "--mapeditor-view --auto" leaves the name empty.
                    if (i + 1 < args.Length && !args[i + 1].StartsWith("--"))
                    {
                        options.MapEditorLevelName = args[++i];
                    }
                    break;
                case "--solve":
                    options.SolveLevel = true;
                    if (i + 1 < args.Length && !args[i+1].StartsWith("--"))
                    {
                        options.SolveLevelPath = args[++i];
                    }
                    break;
                case "--network-login":
                    // Both a user and a password must follow; with only one argument left, nothing
                    // is consumed and that lone argument is then read as an ordinary option.
                    if (i + 2 < args.Length)
                    {
                        options.NetworkLoginUser = args[++i];
                        options.NetworkLoginPassword = args[++i];
                    }
                    break;
                case "--window-size":
                    if (i + 1 < args.Length)
                    {
                        // The separator is only a lowercase x, so "1280x720" sets 1280 by 720
                        // while "1280X720" is ignored; the numbers are not range-checked.
                        var parts = args[++i].Split('x');
                        if (parts.Length == 2 && int.TryParse(parts[0], out int w) && int.TryParse(parts[1], out int h))
                        {
                            options.WindowWidth = w;
                            options.WindowHeight = h;
                        }
                    }
                    break;
                case "--auto-new-game":
                    options.AutoNewGame = true;
                    break;
                case "--auto-invite":
                    if (i + 1 < args.Length) options.AutoInvite = args[++i];
                    break;
                case "--auto-accept-invite":
                    options.AutoAcceptInvite = true;
                    break;
                case "--auto-select-character":
                    if (i + 1 < args.Length && int.TryParse(args[++i], out int charVal))
                    {
                        // Unlike most numeric options, this value and the --auto-delay value are
                        // stored without any clamping.
                        options.AutoSelectCharacter = charVal;
                    }
                    break;
                case "--auto-delay":
                    if (i + 1 < args.Length && int.TryParse(args[++i], out int delayVal))
                    {
                        options.AutoDelayMs = delayVal;
                    }
                    break;
                case "--auto-move":
                    options.AutoMove = true;
                    break;
                case "--auto-game-mode":
                    if (i + 1 < args.Length) options.AutoGameMode = args[++i];
                    break;
            }
        }
        return options;
    }
}
