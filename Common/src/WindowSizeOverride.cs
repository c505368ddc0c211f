/*
 * Process-wide window size that counts as set only when both dimensions are positive.
 */
namespace Common;

public static class WindowSizeOverride
{
    public static int Width { get; private set; }
    public static int Height { get; private set; }
    public static bool IsSet => Width > 0 && Height > 0;

    public static void Set(int width, int height)
    {
        Width = width;
        Height = height;
    }
}
