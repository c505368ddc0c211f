/*
 * Keeps the set of completed levels in static memory and decides which levels are unlocked from
 * Texts/Levels.json. There, each entry's "unlocks" array names later levels, which is inverted
 * into a map from each named level to the levels that unlock it. Levels.json is read again on
 * every unlock check, with no caching. With no usable file or no "unlocks" data, it falls back to
 * a chain in which each level needs the one before it, up to the highest level number, or 15 by
 * default.
 */
using System.Text.Json;
using Common.Platform;

namespace Common.SaveSystem;

public static class CampaignProgress
{
    /// <summary>
    /// Shared by all callers; SetCompletedLevels replaces its contents and Reset empties it.
    /// </summary>
    private static readonly HashSet<int> _completedLevels = new HashSet<int>();

    public static int CurrentLevel { get; set; }
    public static IReadOnlySet<int> CompletedLevels => _completedLevels;

    public static bool IsLevelUnlocked(int level)
    {
        // Level 1, and any number at or below it, is always open.
        if (level <= 1) return true;

        var adj = GetAdjacency();
        if (adj.TryGetValue(level, out var parents))
        {
            // A level is unlocked if any of its parents are completed.
            return parents.Any(p => _completedLevels.Contains(p));
        }

        // Fallback to linear logic if not in JSON.
        return _completedLevels.Contains(level - 1);
    }

    /// <summary>
    /// Returns every uncompleted level that this level unlocks, without checking whether another
    /// parent had already opened it. Example: if 1 unlocks [2, 3], completing 1 returns [2, 3].
    /// </summary>
    public static List<int> CompleteLevel(int level)
    {
        _completedLevels.Add(level);

        // Compute and return levels that just became unlocked.
        var adj = GetAdjacency();
        var newlyUnlocked = new List<int>();

        foreach (var entry in adj)
        {
            int child = entry.Key;
            var parents = entry.Value;

            // If this level is one of the parents of 'child', and child is not yet completed...
            if (parents.Contains(level) && !_completedLevels.Contains(child))
            {
                newlyUnlocked.Add(child);
            }
        }

        // Legacy fallback: if this level is not a parent of any level,
        // assume linear unlocking.
        if (!adj.Values.Any(v => v.Contains(level)))
        {
            int next = level + 1;
            int maxLevels = GetMaxLevelNumber();
            if (next <= maxLevels && !_completedLevels.Contains(next))
            {
                newlyUnlocked.Add(next);
            }
        }

        return newlyUnlocked;
    }

    public static void SetCompletedLevels(IEnumerable<int> levels)
    {
        _completedLevels.Clear();
        foreach (var l in levels)
            _completedLevels.Add(l);
    }

    public static List<int> GetCompletedLevelsList()
    {
        return _completedLevels.ToList();
    }

    public static void Reset()
    {
        _completedLevels.Clear();
        CurrentLevel = 0;
    }

    /// <summary>
    /// Keys are unlocked levels and values the levels whose completion opens them. An exception
    /// partway through keeps the entries already added; only an empty map falls back to the chain.
    /// </summary>
    private static Dictionary<int, List<int>> GetAdjacency()
    {
        var dict = new Dictionary<int, List<int>>();
        string levelsJson = PlatformInfo.ResolveAssetPath(Path.Combine("Texts", "Levels.json"));
        if (File.Exists(levelsJson))
        {
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(levelsJson));
                var levelsArr = doc.RootElement.GetProperty("levels");
                foreach (var lv in levelsArr.EnumerateArray())
                {
                    int lNum = lv.GetProperty("level").GetInt32();
                    if (lv.TryGetProperty("unlocks", out var unlocks) && unlocks.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var pLevel in unlocks.EnumerateArray())
                        {
                            int p = pLevel.GetInt32();
                            if (!dict.ContainsKey(p)) dict[p] = new List<int>();
                            dict[p].Add(lNum);
                        }
                    }
                }
            }
            catch { }
        }

        if (dict.Count == 0)
        {
            // Legacy fallback: linear progression
            int maxLevels = GetMaxLevelNumber();
            // Builds the chain 2←1, 3←2, … up to the highest level number.
            for (int l = 2; l <= maxLevels; l++)
            {
                dict[l] = new List<int> { l - 1 };
            }
        }

        return dict;
    }

    /// <summary>
    /// Returns 15 when the file is missing, unreadable, malformed or has an empty levels array.
    /// </summary>
    private static int GetMaxLevelNumber()
    {
        string levelsJson = PlatformInfo.ResolveAssetPath(Path.Combine("Texts", "Levels.json"));
        if (File.Exists(levelsJson))
        {
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(levelsJson));
                var levels = doc.RootElement.GetProperty("levels");
                return levels.EnumerateArray().Select(lv => lv.GetProperty("level").GetInt32()).DefaultIfEmpty(15).Max();
            }
            catch { }
        }
        return 15;
    }
}
