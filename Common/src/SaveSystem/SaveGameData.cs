using Common.Items;

namespace Common.SaveSystem;

/// <summary>
/// Top-level save data structure for a game save file.
/// </summary>
public class SaveGameData
{
    /// <summary>User-provided name for this save slot (e.g. "My Save 1").</summary>
    public string SaveName { get; set; } = "";

    /// <summary>Timestamp when this save was created.</summary>
    public DateTime SaveDate { get; set; } = DateTime.Now;

    /// <summary>Map directory path (which demo level was active).</summary>
    public string MapDirectory { get; set; } = ".";

    /// <summary>Current dungeon level.</summary>
    public int CurrentLevel { get; set; }

    /// <summary>Whether this save captured a network (host or client) session.</summary>
    public bool IsNetworkGame { get; set; }

    /// <summary>All player states (up to 4).</summary>
    public List<PlayerSaveData> Players { get; set; } = new();

    /// <summary>Boxes that have been opened/emptied.</summary>
    public List<BoxSaveData> EmptiedBoxes { get; set; } = new();

    /// <summary>Persisted level numbers completed by the local campaign (Levels.json level ids).</summary>
    public List<int> CompletedLevels { get; set; } = new();

    /// <summary>Door states (destructible doors that have been destroyed).</summary>
    public List<DoorSaveData> Doors { get; set; } = new();

    /// <summary>Enemy states (all alive enemies including bosses).</summary>
    public List<EnemySaveData> Enemies { get; set; } = new();

    /// <summary>Pickup item states (remaining items after being picked up).</summary>
    public List<ItemSaveData> Items { get; set; } = new();

    /// <summary>Moved block positions.</summary>
    public List<PushBlockSaveData> PushBlocks { get; set; } = new();

    /// <summary>Pressed pushbutton states.</summary>
    public List<PushbuttonSaveData> Pushbuttons { get; set; } = new();

    /// <summary>Elevator states (floor, direction, position).</summary>
    public List<ElevatorSaveData> Elevators { get; set; } = new();

    /// <summary>Bridge raise/lower states.</summary>
    public List<BridgeSaveData> Bridges { get; set; } = new();

    /// <summary>Fuse amounts on all mines.</summary>
    public List<MineSaveData> Mines { get; set; } = new();

    /// <summary>Player-to-input-device assignments for local split-screen or networked games.</summary>
    /// <remarks>Each entry records which device (e.g., keyboard, controller) a player should use.</remarks>
    public List<InputAssignmentSaveData> InputAssignments { get; set; } = new();
}

/// <summary>
/// Persisted state of an opened treasure box. Tracks the remaining items;
/// the position keys (<see cref="Floor"/>, <see cref="X"/>, <see cref="Y"/>)
/// are kept so old save files still load.
/// </summary>
public class BoxSaveData
{
    // ── New format ──────────────────────────────────────────────────────────

    /// <summary>
    /// Items remaining in the box after the player has opened it.
    /// </summary>
    public List<ItemDefinition> RemainingItems { get; set; } = new();

    // ── Legacy fields (for backward compatibility with old .ckt save files) ──

    /// <summary>Legacy field — use <see cref="RemainingItems"/> instead.</summary>
    public int Floor { get; set; }

    /// <summary>Legacy field.</summary>
    public int X { get; set; }

    /// <summary>Legacy field.</summary>
    public int Y { get; set; }
}

/// <summary>
/// Persisted player state including position, health, inventory, and equipped weapon.
/// </summary>
public class PlayerSaveData
{
    /// <summary>Player slot number (1–4).</summary>
    public int PlayerNumber { get; set; }

    /// <summary>Folder name of the character used, to restore the exact sprite set.</summary>
    public string CharacterFolder { get; set; } = "";

    /// <summary>World X position as a double for sub-pixel accuracy.</summary>
    public double PositionX { get; set; }

    /// <summary>World Y position as a double for sub-pixel accuracy.</summary>
    public double PositionY { get; set; }

    /// <summary>Facing direction in degrees.</summary>
    public double AngleDegrees { get; set; }

    /// <summary>Current floor level the player occupies.</summary>
    public int CurrentFloor { get; set; }

    /// <summary>Current health points.</summary>
    public int Health { get; set; } = 15;

    /// <summary>Base attack strength.</summary>
    public int Strength { get; set; } = 10;

    /// <summary>Base stamina.</summary>
    public int Stamina { get; set; } = 10;

    /// <summary>Base maximum health.</summary>
    public int MaxHealth { get; set; } = 100;

    /// <summary>
    /// Items currently in the player's inventory.
    /// </summary>
    public List<ItemDefinition> InventoryItems { get; set; } = new();

    /// <summary>
    /// Rounds remaining for each inventory panel, index-matched with
    /// <see cref="InventoryItems"/>.
    /// </summary>
    public List<int> CurrentRounds { get; set; } = new();

    /// <summary>Reserve ammo counts keyed by <c>GunDefinition.RoundsName</c>.</summary>
    public Dictionary<string, int> AmmoReserves { get; set; } = new();

    /// <summary>Index into InventoryItems of the weapon currently equipped.</summary>
    public int EquippedWeaponIndex { get; set; }

    /// <summary>Active timed buffs currently affecting the player.</summary>
    public List<BuffSaveData> ActiveBuffs { get; set; } = new();

    /// <summary>Species identifier (e.g. "human").</summary>
    public string PlayerSpecies { get; set; } = "human";
}
