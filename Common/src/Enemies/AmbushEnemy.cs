namespace Common.Enemies;

/// <summary>
/// A single enemy spawn entry inside an ambush group.
/// </summary>
public class AmbushEnemy
{
    /// <summary>
    /// Together with X and Y this gives the enemy's spawn location.
    /// </summary>
    public int Floor { get; set; }

    public int X { get; set; }

    public int Y { get; set; }

    public string Type { get; set; } = "";

    /// <summary>
    /// -1 is the default when no facing is given.
    /// </summary>
    public int Facing { get; set; } = -1;
}
