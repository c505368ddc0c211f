namespace Common.Networking;

/// <summary>
/// Network trace log: each line goes to the console and to Logs/network.log (beside the crash
/// logs), stamped with the time.
/// </summary>
public static class NetworkLogger
{
    private static readonly object Sync = new();

    public static void Log(string message)
    {
        string line = $"[{DateTime.Now:HH:mm:ss.fff}] {message}";
        Console.WriteLine(line);
        try
        {
            lock (Sync)
                File.AppendAllText(Path.Combine(CrashLogger.GetLogsDirectory(), "network.log"), line + Environment.NewLine);
        }
        catch
        {
            // A line that cannot be written is dropped, so logging never stops the game.
        }
    }
}
