namespace Common;

/// <summary>
/// Anything placed on the map (door, block, elevator, stair, item box...). Its state lives in the
/// loose property bag <see cref="data"/>.
/// </summary>
public class Entity
{
    /// <summary>Entity type id, the key into the <see cref="Entities"/> registry.</summary>
    public string EntityType { get; set; }
    public Vector2 Position { get; set; }
    public Dictionary<string, object> data = new Dictionary<string, object>();

    public Entity(string type, Vector2 pos)
    {
        EntityType = type;
        Position = pos;
    }
}

/// <summary>
/// Registered definition of an entity type id: its textures, whether it blocks movement, and its
/// class.
/// </summary>
public class EntityType
{
    /// <summary>DOOR doors slide along X; DOOR90 (the door turned 90°) along Y.</summary>
    public enum EntityClass
    {
        OBJECT,
        DOOR,
        DOOR90,
    }

    public EntityClass Type { get; set; }
    /// <summary>Texture ids, one per frame or view.</summary>
    public List<string> Texture { get; set; } = new List<string>();
    public bool BlocksMovement { get; set; }
}

/// <summary>
/// A wall-like cell of the tile map.
/// </summary>
public class Tile
{
    public string Type { get; set; }
    public Vector2 Position { get; set; }

    public Tile(string type, Vector2 pos)
    {
        Type = type;
        Position = pos;
    }
}
