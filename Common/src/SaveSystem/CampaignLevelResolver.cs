/*
 * Finds level folders on disk and records the chosen one as ActiveLevelDirectory, which
 * ResolveLevelFilePath checks first for relative level file names. Campaign levels are found by
 * number under Campaign/Levels beside the executable, with a folder name built from
 * Texts/Levels.json preferred over a prefix match. Editor listings and the demo level also search
 * parent directories of the output folder for a source tree. The Load methods only set
 * ActiveLevelDirectory, and only when the folder exists; on failure they return false and leave
 * the previous value. Progress is written to the console and, for demo lookups, to startup.log
 * under the writable data path.
 */
using Common.Platform;
using System.Text;

namespace Common.SaveSystem;

public static class CampaignLevelResolver
{
    /// <summary>
    /// Fixed once when the type is initialised, relative to the executable's folder.
    /// </summary>
    private static readonly string CampaignRoot = Path.Combine(AppContext.BaseDirectory, "Campaign", "Levels");
    private static readonly string DemoLevelRoot = Path.Combine(AppContext.BaseDirectory, "DemoLevel");
    private static readonly string OriginalLevelsRoot = Path.Combine(AppContext.BaseDirectory, "OriginalLevels");

    /// <summary>
    /// Built on first use and never rebuilt, so later edits to Levels.json are not seen; an empty
    /// result from a failed read is cached too.
    /// </summary>
    private static Dictionary<int, string>? _canonicalLevelFolderNames;

    public static string? ActiveLevelDirectory { get; private set; }

    /// <summary>
    /// All exceptions are swallowed, so a failure to log never fails the caller.
    /// </summary>
    private static void LogStartup(string message)
    {
        try
        {
            string logsDir = Path.Combine(PlatformInfo.GetWritableDataPath(), "Logs");
            Directory.CreateDirectory(logsDir);
            File.AppendAllText(
                Path.Combine(logsDir, "startup.log"),
                $"[{DateTime.Now:O}] [CampaignLevelResolver] {message}{Environment.NewLine}");
        }
        catch
        {
        }
    }

    /// <summary>
    /// The process's current working directory, so the result follows any change to it.
    /// </summary>
    public static string GetLevelStagingDirectory()
    {
        return Environment.CurrentDirectory;
    }

    /// <summary>
    /// Order: a rooted name is returned unchanged; then the active folder, if the file exists
    /// there; otherwise the staging directory, whether or not the file exists.
    /// </summary>
    public static string ResolveLevelFilePath(string fileName)
    {
        if (Path.IsPathRooted(fileName))
            return fileName;

        if (!string.IsNullOrEmpty(ActiveLevelDirectory))
        {
            string activePath = Path.Combine(ActiveLevelDirectory, fileName);
            if (File.Exists(activePath))
                return activePath;
        }

        return Path.Combine(GetLevelStagingDirectory(), fileName);
    }

    /// <summary>
    /// Returns the path to the source Campaign/Levels directory by walking up from
    /// the output directory. This works during development (dotnet run or VS) where
    /// AppContext.BaseDirectory is bin/Debug/net8.0/ and Campaign/Levels/ lives in
    /// the project root. Returns null if the source directory cannot be found.
    /// </summary>
    public static string? GetSourceCampaignRoot()
    {
        string sourceRelative = Path.Combine("Campaign", "Levels");

        // Walk up from the output directory looking for Campaign/Levels
        string? dir = AppContext.BaseDirectory;
        Console.WriteLine($"[CAMPAIGN] Looking for source Campaign root, starting at: {dir}");
        // Starts at the parent of the output folder, so the output folder itself is never checked,
        // and climbs at most six levels. Example: from bin/Debug/net8.0 it reaches the project
        // root on the third step.
        for (int i = 0; i < 6 && dir != null; i++)
        {
            dir = Directory.GetParent(dir)?.FullName;
            if (dir != null && Directory.Exists(Path.Combine(dir, sourceRelative)))
            {
                string result = Path.Combine(dir, sourceRelative);
                Console.WriteLine($"[CAMPAIGN] Found source Campaign root: {result}");
                return result;
            }
        }
        Console.WriteLine($"[CAMPAIGN] Source Campaign root NOT found, falling back to output dir: {CampaignRoot}");
        return null;
    }

    /// <summary>
    /// Returns all level directories for the editor from the source Campaign/Levels
    /// directory (walked up from the output dir), followed by the DemoLevel and
    /// OriginalLevels directories beside it, numbered from 900.
    /// </summary>
    public static List<(int LevelNumber, string Directory)> GetAllLevelDirectoriesForEditor()
    {
        // Without a source tree the editor gets an empty list, even if the output folder has
        // levels.
        string? sourceRoot = GetSourceCampaignRoot();
        if (sourceRoot == null)
        {
            Console.WriteLine("[CAMPAIGN] Editor: source Campaign root not found, no levels available.");
            return new List<(int, string)>();
        }

        // Scan source directory
        var results = GetLevelDirectoriesFrom(sourceRoot);

        // Discover DemoLevel and OriginalLevels siblings of the source Campaign dir
        string dataRoot = Directory.GetParent(Directory.GetParent(sourceRoot).FullName).FullName;
        // Campaign folder numbers come from two characters, so they stay below 900 and cannot
        // collide with these extra entries.
        int nextVirtual = 900;
        string demoDir = Path.Combine(dataRoot, "DemoLevel");
        // DemoLevel counts only when it has levelmap* files; each subfolder of OriginalLevels is
        // added likewise, in the order Directory.GetDirectories returns them.
        if (Directory.Exists(demoDir) && Directory.GetFiles(demoDir, "levelmap*").Length > 0)
        {
            results.Add((nextVirtual++, demoDir));
        }
        string origDir = Path.Combine(dataRoot, "OriginalLevels");
        if (Directory.Exists(origDir))
        {
            foreach (string lvDir in Directory.GetDirectories(origDir))
            {
                if (Directory.GetFiles(lvDir, "levelmap*").Length > 0)
                {
                    results.Add((nextVirtual++, lvDir));
                }
            }
        }

        return results;
    }

    /// <summary>
    /// Maps each level number to a name of the form Level_NN_Name. Example: level 3 named "The Dark
    /// Keep!" gives Level_03_The_Dark_Keep. A later entry with the same number overwrites an
    /// earlier one, and entries without a numeric level or a string name are skipped.
    /// </summary>
    private static Dictionary<int, string> GetCanonicalLevelFolderNames()
    {
        if (_canonicalLevelFolderNames != null)
            return _canonicalLevelFolderNames;

        var names = new Dictionary<int, string>();

        try
        {
            string levelsJsonPath = PlatformInfo.ResolveAssetPath(
                Path.Combine("Texts", "Levels.json"));
            if (File.Exists(levelsJsonPath))
            {
                using var doc = System.Text.Json.JsonDocument.Parse(
                    File.ReadAllText(levelsJsonPath));
                if (doc.RootElement.TryGetProperty("levels", out var levelsArr)
                    && levelsArr.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    foreach (var lv in levelsArr.EnumerateArray())
                    {
                        if (lv.TryGetProperty("level", out var levelProp)
                            && levelProp.ValueKind == System.Text.Json.JsonValueKind.Number
                            && lv.TryGetProperty("name", out var nameProp)
                            && nameProp.ValueKind == System.Text.Json.JsonValueKind.String)
                        {
                            int levelNum = levelProp.GetInt32();
                            string levelName = nameProp.GetString() ?? string.Empty;
                            string sanitized = SanitizeLevelName(levelName);
                            names[levelNum] = $"Level_{levelNum:D2}_{sanitized}";
                        }
                    }
                }
            }
        }
        catch
        {
            // Fall back to wildcard scanning if Levels.json is unavailable
        }

        _canonicalLevelFolderNames = names;
        return names;
    }

    /// <summary>
    /// Keeps only letters, digits and spaces, then joins the words with single underscores.
    /// Example: "Mines -- Part 2" becomes "Mines  Part 2" and then Mines_Part_2.
    /// </summary>
    private static string SanitizeLevelName(string name)
    {
        var sb = new StringBuilder(name.Length);
        foreach (char c in name)
        {
            if (char.IsLetterOrDigit(c) || c == ' ')
                sb.Append(c);
        }
        string[] words = sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return string.Join("_", words);
    }

    public static string? GetLevelDirectory(int levelNumber)
    {
        // D2 pads to at least two digits: 7 gives Level_07_, while 123 gives Level_123_.
        string prefix = $"Level_{levelNumber:D2}_";
        if (!Directory.Exists(CampaignRoot))
            return null;

        // Prefer the canonical folder name from Levels.json over wildcard matching.
        var canonicalNames = GetCanonicalLevelFolderNames();
        // The canonical folder wins only if it exists; otherwise the prefix scan below still runs.
        if (canonicalNames.TryGetValue(levelNumber, out string? canonicalFolder))
        {
            string canonicalPath = Path.Combine(CampaignRoot, canonicalFolder);
            if (Directory.Exists(canonicalPath))
                return canonicalPath;
        }

        // The prefix match ignores case, and the folders are sorted by name so the first match is
        // the same on every run.
        var matchingDirs = Directory.GetDirectories(CampaignRoot)
            .Where(d => Path.GetFileName(d).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .OrderBy(d => Path.GetFileName(d), StringComparer.OrdinalIgnoreCase)
            .ToList();

        return matchingDirs.Count > 0 ? matchingDirs[0] : null;
    }

    /// <summary>
    /// Only records the folder; no map file is read here.
    /// </summary>
    public static bool LoadLevelMaps(int levelNumber)
    {
        string? levelDir = GetLevelDirectory(levelNumber);
        if (levelDir == null || !Directory.Exists(levelDir))
            return false;

        ActiveLevelDirectory = levelDir;
        Console.WriteLine($"[CAMPAIGN] Active level directory set for level {levelNumber}: {levelDir}");
        return true;
    }

    /// <summary>
    /// A folder qualifies with levelmap.bmp or with any levelmap_floor*.bmp.
    /// </summary>
    private static bool HasDemoLevelAssets(string directory)
    {
        LogStartup($"HasDemoLevelAssets check: {directory}");

        if (!Directory.Exists(directory))
        {
            LogStartup($"HasDemoLevelAssets missing directory: {directory}");
            return false;
        }

        if (File.Exists(Path.Combine(directory, "levelmap.bmp")))
        {
            LogStartup($"HasDemoLevelAssets found levelmap.bmp in: {directory}");
            return true;
        }

        bool hasFloorMaps = Directory.GetFiles(directory, "levelmap_floor*.bmp").Length > 0;
        LogStartup($"HasDemoLevelAssets floor maps in {directory}: {hasFloorMaps}");
        return hasFloorMaps;
    }

    private static string? FindDemoLevelDirectoryFrom(string? startDirectory)
    {
        LogStartup($"FindDemoLevelDirectoryFrom start: {startDirectory}");

        string? dir = startDirectory;
        // Unlike GetSourceCampaignRoot, this checks the start folder itself and climbs up to ten
        // levels, trying DemoLevel and then CH/DemoLevel at each.
        for (int i = 0; i < 10 && dir != null; i++)
        {
            string candidateBundle = Path.Combine(dir, "DemoLevel");
            if (HasDemoLevelAssets(candidateBundle))
            {
                LogStartup($"FindDemoLevelDirectoryFrom matched: {candidateBundle}");
                return candidateBundle;
            }

            string candidateBundleCH = Path.Combine(dir, "CH", "DemoLevel");
            if (HasDemoLevelAssets(candidateBundleCH))
            {
                LogStartup($"FindDemoLevelDirectoryFrom matched: {candidateBundleCH}");
                return candidateBundleCH;
            }

            dir = Directory.GetParent(dir)?.FullName;
        }

        LogStartup("FindDemoLevelDirectoryFrom no match.");
        return null;
    }

    /// <summary>
    /// Search order: DemoLevel beside the executable, then DemoLevel and CH/DemoLevel beside the
    /// source Campaign folder, then the upward search from the output folder.
    /// </summary>
    public static string? GetDemoLevelDirectory()
    {
        LogStartup($"GetDemoLevelDirectory start. BaseDirectory={AppContext.BaseDirectory}");

        if (HasDemoLevelAssets(DemoLevelRoot))
        {
            LogStartup($"GetDemoLevelDirectory using DemoLevelRoot: {DemoLevelRoot}");
            return DemoLevelRoot;
        }

        string? sourceCampaignRoot = GetSourceCampaignRoot();
        if (sourceCampaignRoot != null)
        {
            string dataRoot = Directory.GetParent(Directory.GetParent(sourceCampaignRoot).FullName).FullName;
            string sourceCandidate = Path.Combine(dataRoot, "DemoLevel");
            if (HasDemoLevelAssets(sourceCandidate))
            {
                LogStartup($"GetDemoLevelDirectory using source DemoLevel: {sourceCandidate}");
                return sourceCandidate;
            }

            string sourceCHCandidate = Path.Combine(dataRoot, "CH", "DemoLevel");
            if (HasDemoLevelAssets(sourceCHCandidate))
            {
                LogStartup($"GetDemoLevelDirectory using source CH DemoLevel: {sourceCHCandidate}");
                return sourceCHCandidate;
            }
        }

        string? fallback = FindDemoLevelDirectoryFrom(AppContext.BaseDirectory);
        if (fallback != null)
        {
            LogStartup($"GetDemoLevelDirectory using fallback: {fallback}");
            return fallback;
        }

        LogStartup("GetDemoLevelDirectory failed to resolve demo directory.");
        return null;
    }

    public static bool LoadDemoLevelMaps()
    {
        string? demoDir = GetDemoLevelDirectory();
        if (demoDir == null || !Directory.Exists(demoDir))
        {
            LogStartup($"LoadDemoLevelMaps failed. levelDir={demoDir ?? "<null>"}");
            return false;
        }

        ActiveLevelDirectory = demoDir;
        LogStartup($"LoadDemoLevelMaps success. ActiveLevelDirectory={demoDir}");
        Console.WriteLine($"[DEMO] Active demo level directory set: {demoDir}");
        return true;
    }

    /// <summary>
    /// Accepts any existing folder; its contents are not checked.
    /// </summary>
    public static bool LoadOriginalLevelMaps(string levelDirectory)
    {
        if (!Directory.Exists(levelDirectory))
            return false;

        ActiveLevelDirectory = levelDirectory;
        Console.WriteLine($"[ORIGINAL] Active original level directory set: {levelDirectory}");
        return true;
    }

    public static List<(int LevelNumber, string Directory)> GetAllLevelDirectories()
    {
        return GetLevelDirectoriesFrom(CampaignRoot);
    }

    /// <summary>
    /// Reads the two characters after "Level_", so Level_04_Foo gives 4. This prefix check is
    /// case-sensitive. When two folders share a number, the first one GetDirectories returns is
    /// kept.
    /// </summary>
    private static List<(int LevelNumber, string Directory)> GetLevelDirectoriesFrom(string root)
    {
        var results = new List<(int LevelNumber, string Directory)>();
        if (!Directory.Exists(root))
            return results;

        var seenNumbers = new HashSet<int>();
        foreach (string dir in Directory.GetDirectories(root))
        {
            string name = Path.GetFileName(dir);
            if (name.StartsWith("Level_") && name.Length >= 9 &&
                int.TryParse(name.Substring(6, 2), out int levelNum))
            {
                if (seenNumbers.Add(levelNum))
                    results.Add((levelNum, dir));
            }
        }
        // Sorted by number, because directory enumeration order is not guaranteed.
        results.Sort((a, b) => a.LevelNumber.CompareTo(b.LevelNumber));
        return results;
    }
}
