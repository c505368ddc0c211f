namespace Common;

/// <summary>
/// STAND-IN: the program has no sound device binding yet, so this music player plays nothing and
/// passes over every file, present or missing.
/// </summary>
public static class MusicPlayer
{
    public static void Play(string path, bool looping = false)
    {
    }

    public static void Stop()
    {
    }
}
