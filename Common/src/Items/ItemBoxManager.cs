namespace Common.Items;

/// <summary>
/// The item boxes of the running level, keyed by floor and cell, shared by every local player.
/// A box whose last item is taken stays listed but counts as gone for <see cref="HasBox"/>.
/// </summary>
public class ItemBoxManager
{
    private readonly Dictionary<(int floor, int x, int y), List<ItemDefinition>> _boxes = new();

    /// <summary>Replaces all boxes with those of a levelmap_itemboxes.json file.</summary>
    public void LoadFromFile(string path) => MapItemBoxes.Load(path, _boxes);

    public IEnumerable<(int floor, int x, int y, List<ItemDefinition> items)> GetAllBoxStates()
    {
        foreach (var (key, items) in _boxes)
            yield return (key.floor, key.x, key.y, items);
    }

    /// <summary>True when a box with at least one item stands on the cell.</summary>
    public bool HasBox(int floor, int x, int y) => _boxes.TryGetValue((floor, x, y), out var items) && items.Count > 0;

    /// <summary>The box's live item list, or null where there is no box.</summary>
    public List<ItemDefinition>? GetItems(int floor, int x, int y) => _boxes.TryGetValue((floor, x, y), out var items) ? items : null;

    /// <summary>Takes the item at index out of the box; callers check the box and the index first.</summary>
    public void PickupItemAt(int floor, int x, int y, int index) => _boxes[(floor, x, y)].RemoveAt(index);

    /// <summary>Puts an item into the box on the cell, making the box if there is none.</summary>
    public void AddItem(int floor, int x, int y, ItemDefinition item)
    {
        if (!_boxes.TryGetValue((floor, x, y), out var items))
            _boxes[(floor, x, y)] = items = new List<ItemDefinition>();
        items.Add(item);
    }

    /// <summary>Carries a box to another floor (a box riding an elevator); a box already there takes its items.</summary>
    public void MoveBoxFloor(int oldFloor, int x, int y, int newFloor)
    {
        if (!_boxes.Remove((oldFloor, x, y), out var items))
            return;
        if (_boxes.TryGetValue((newFloor, x, y), out var existing))
            existing.AddRange(items);
        else
            _boxes[(newFloor, x, y)] = items;
    }
}
