using System.Text.Json.Serialization;
using Common;

namespace Common.Enemies;

/// <summary>
/// A group of enemies to spawn when a trigger fires.
/// Loaded from JSON data, instantiated on map load.
/// </summary>
public class AmbushGroup
{
    public string Id { get; set; } = "";

    public string Trigger { get; set; } = "";

    /// <summary>
    /// Tile coordinates for tile/indoor/door triggers.
    /// </summary>
    public int TriggerFloor { get; set; } = -1;

    /// <summary>
    /// -1 on these coordinates is the default when the trigger gives no tile.
    /// </summary>
    public int TriggerX { get; set; } = -1;

    public int TriggerY { get; set; } = -1;

    /// <summary>
    /// Item ID for "item" trigger type (pickup).
    /// </summary>
    public string TriggerItemId { get; set; } = "";

    /// <summary>
    /// An empty list is valid; firing such a group spawns nothing.
    /// </summary>
    public List<AmbushEnemy> Enemies { get; set; } = new();

    /// <summary>
    /// Transient state: set to true once the ambush has fired (for one-shot triggers).
    /// </summary>
    [JsonIgnore]
    public bool Fired { get; set; }
}

/// <summary>
/// Root object for ambushes.json.
/// </summary>
public class AmbushGroupList
{
    public List<AmbushGroup> Ambushes { get; set; } = new();
}
