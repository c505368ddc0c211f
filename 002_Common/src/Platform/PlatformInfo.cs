using System.Runtime.InteropServices;

namespace Common.Platform;

/// <summary>
/// What the program needs to know about the machine it runs on: a desktop here, so there is no
/// touch screen and the app is never sent to the background; only a TERM signal ends the game
/// loop from outside.
/// </summary>
public static class PlatformInfo
{
    private static volatile bool _terminationRequested;

    // The registration must stay referenced, or the handler is dropped with it.
    private static readonly PosixSignalRegistration? _termRegistration = CreateTermRegistration();

    private static PosixSignalRegistration? CreateTermRegistration()
    {
        try
        {
            return PosixSignalRegistration.Create(PosixSignal.SIGTERM, ctx =>
            {
                // The game loop closes its window itself once it sees the flag.
                ctx.Cancel = true;
                _terminationRequested = true;
            });
        }
        catch (PlatformNotSupportedException)
        {
            return null;
        }
    }

    public static bool IsTouchDevice => OperatingSystem.IsIOS() || OperatingSystem.IsAndroid();

    public static bool IsBackgrounded => false;

    public static bool IsTerminationRequested => _terminationRequested;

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
