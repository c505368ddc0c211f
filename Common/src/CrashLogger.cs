/*
 * Appends timestamped crash entries to one log file under a Logs folder in the platform's writable
 * data path. The file name is fixed on the first Initialize or Log call and then reused; all
 * methods share one lock, and Log swallows any failure so that reporting a crash cannot throw.
 */
using System;
using System.IO;
using System.Text;
using Common.Platform;

namespace Common;

public static class CrashLogger
{
    private static readonly object Sync = new();
    private static string logFilePath;

    public static string GetLogsDirectory()
    {
        // Log and Initialize call this while already holding Sync; C# locks are reentrant on one
        // thread, so the nesting does not deadlock.
        lock (Sync)
        {
            string logsDir = Path.Combine(PlatformInfo.GetWritableDataPath(), "Logs");
            Directory.CreateDirectory(logsDir);
            return logsDir;
        }
    }

    public static string Initialize()
    {
        lock (Sync)
        {
            if (string.IsNullOrWhiteSpace(logFilePath))
            {
                string logsDir = GetLogsDirectory();
                string fileName = $"crash-{DateTime.Now:yyyyMMdd-HHmmss-fff}.log";
                logFilePath = Path.Combine(logsDir, fileName);
            }

            return logFilePath;
        }
    }

    public static void Log(string title, Exception exception = null)
    {
        try
        {
            lock (Sync)
            {
                string path = Initialize();
                // The header line is added only when the file does not exist yet, so it appears
                // once, at the top.
                bool isNewFile = !File.Exists(path);
                var sb = new StringBuilder();
                if (isNewFile)
                {
                    sb.AppendLine($"[{DateTime.Now:O}] Crash log initialized");
                }

                sb.AppendLine($"[{DateTime.Now:O}] {title}");
                if (exception != null)
                {
                    sb.AppendLine(exception.ToString());
                }

                sb.AppendLine(new string('-', 80));
                File.AppendAllText(path, sb.ToString());
            }
        }
        catch
        {
            // ignore logging failure
        }
    }
}
