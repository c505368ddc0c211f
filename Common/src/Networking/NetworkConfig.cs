using System.Text.Json;

namespace Common.Networking;

/// <summary>
/// Shared network configuration, read from the network.json file.
/// </summary>
internal sealed class NetworkConfigData
{
    public string ServerAddress { get; set; } = "localhost";

    public int ServerPort { get; set; } = 7780;

    public int GameplayPort { get; set; } = 7777;

    public string MinimumVersion { get; set; } = string.Empty;

    public string LatestVersion { get; set; } = string.Empty;
}

public static class NetworkConfig
{
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    private static NetworkConfigData? _cached;

    public static string ServerAddress => Load().ServerAddress;
    public static int ServerPort => Load().ServerPort;
    public static int GameplayPort => Load().GameplayPort;
    public static string MinimumVersion => Load().MinimumVersion;
    public static string LatestVersion => Load().LatestVersion;

    private static NetworkConfigData Load()
    {
        if (_cached != null) return _cached;

        // Look relative to the application's base directory first; if not found, fall back to current directory.
        string path = Path.Combine(AppContext.BaseDirectory, "network.json");
        if (!File.Exists(path))
            path = Path.Combine(Environment.CurrentDirectory, "network.json");

        if (File.Exists(path))
        {
            try
            {
                string json = File.ReadAllText(path);
                var data = JsonSerializer.Deserialize<NetworkConfigData>(json, JsonOpts);
                if (data != null)
                {
                    _cached = data;
                    Console.WriteLine($"[CONFIG] Loaded network.json: server={data.ServerAddress}:{data.ServerPort}, gameplayPort={data.GameplayPort}, minimumVersion={data.MinimumVersion}, latestVersion={data.LatestVersion}");
                    return _cached;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[CONFIG] Error reading network.json: {ex.Message}");
            }
        }

        // Hardcoded defaults if file missing or invalid
        _cached = new NetworkConfigData();
        Console.WriteLine($"[CONFIG] Using defaults: server={_cached.ServerAddress}:{_cached.ServerPort}, gameplayPort={_cached.GameplayPort}, minimumVersion={_cached.MinimumVersion}, latestVersion={_cached.LatestVersion}");
        return _cached;
    }

    public static void Reset() => _cached = null;
}
