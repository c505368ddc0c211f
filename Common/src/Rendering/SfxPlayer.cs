namespace Common.Rendering;

/// <summary>
/// STAND-IN: the program has no sound device binding yet, so this effects player plays nothing and
/// passes over every file, present or missing.
/// </summary>
public static class SfxPlayer
{
    public static void Play(string path)
    {
    }

    /// <summary>A character's "walk", "damage" or "death" sound.</summary>
    public static void PlayCharacterSound(int playerNumber, string kind)
    {
    }

    /// <summary>Starts a loop that StopLooping ends by its tag.</summary>
    public static void PlayLooping(string path, string tag)
    {
    }

    public static void StopLooping(string tag)
    {
    }
}
