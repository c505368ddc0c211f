namespace Common.Items;

/// <summary>
/// One box in a map's item-box file: its cell and the ids of its items.
/// </summary>
public class ItemBoxData
{
    public int Floor { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public List<ItemReference> Items { get; set; } = new();
}
