namespace Common.Items;

/// <summary>
/// A mine lying on the map; PlacedByPlayer is -1 for mines the map itself defines.
/// </summary>
public class PlacedMine
{
    public int Floor { get; set; }
    public Vector2 Cell { get; set; } = null!;
    public double Damage { get; set; }
    public int PlacedByPlayer { get; set; }
}
