/*
 * Keeps one saved login, a username and password, as indented JSON in session.json under the
 * platform's writable data folder, so it can be read on a later run. Save overwrites the file,
 * Load reads it back and Clear deletes it. Each method swallows every exception, so callers see
 * failure only as a null from Load.
 */
using System.Text.Json;
using Common.Platform;

namespace Common.Networking;

public sealed class SavedSession
{
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
}

public static class ClientSession
{
    private static readonly string SessionFilePath =
        Path.Combine(PlatformInfo.GetWritableDataPath(), "ClientData", "session.json");

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    public static SavedSession? Load()
    {
        try
        {
            if (File.Exists(SessionFilePath))
            {
                string json = File.ReadAllText(SessionFilePath);
                return JsonSerializer.Deserialize<SavedSession>(json, JsonOpts);
            }
        }
        catch { }
        // Reached when the file is absent, or when reading or parsing it threw.
        return null;
    }

    public static void Save(string username, string password)
    {
        try
        {
            // Creates the ClientData folder when it is missing and does nothing when it already
            // exists.
            Directory.CreateDirectory(Path.GetDirectoryName(SessionFilePath)!);
            var session = new SavedSession { Username = username, Password = password };
            // The file holds the password, so outside Windows (whose per-user data folder is
            // private already) only the user may read it, before anything is written to it.
            if (!OperatingSystem.IsWindows())
            {
                File.WriteAllText(SessionFilePath, "");
                File.SetUnixFileMode(SessionFilePath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
            File.WriteAllText(SessionFilePath, JsonSerializer.Serialize(session, JsonOpts));
        }
        catch { }
    }

    public static void Clear()
    {
        try
        {
            if (File.Exists(SessionFilePath))
                File.Delete(SessionFilePath);
        }
        catch { }
    }
}
