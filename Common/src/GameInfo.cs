/*
 * Process-wide title strings and a level flag that any code can reassign; these defaults apply
 * until it does.
 */
namespace Common;

public static class GameInfo
{
    public static string Title { get; set; } = "Hired Guns 2";
    public static string TitleUpper { get; set; } = "HIRED GUNS";
    public static string TitleSuffix { get; set; } = "2";
    public static string[] MainMenuTitleLines { get; set; } = new[] { "HIRED GUNS" };
    public static bool HasOriginalLevels { get; set; } = false;
}
