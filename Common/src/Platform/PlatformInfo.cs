namespace Common.Platform;

/// <summary>
/// What the program needs to know about the machine it runs on: a desktop here, so there is no
/// touch screen, the app is never sent to the background, and the system ends the process itself
/// when asked to.
/// </summary>
public static class PlatformInfo
{
    public static bool IsTouchDevice => OperatingSystem.IsIOS() || OperatingSystem.IsAndroid();

    public static bool IsBackgrounded => false;

    public static bool IsTerminationRequested => false;

    /// <summary>
    /// The per-user folder for settings, logs and client data, created on first use.
    /// </summary>
    public static string GetWritableDataPath()
    {
        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), GameInfo.Title);
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// A relative asset path is looked up in the current directory, then beside the program.
    /// When it is in neither, the path beside the program is returned, so callers that test
    /// File.Exists see it missing.
    /// </summary>
    public static string ResolveAssetPath(string relativePath)
    {
        if (Path.IsPathRooted(relativePath))
            return relativePath;
        if (File.Exists(relativePath) || Directory.Exists(relativePath))
            return Path.GetFullPath(relativePath);
        return Path.Combine(AppContext.BaseDirectory, relativePath);
    }
}
