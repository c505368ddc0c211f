namespace Common.SaveSystem
{
    /// <summary>
    /// Persisted state of a door.
    /// </summary>
    public class DoorSaveData
    {
        public double PositionX { get; set; }
        public double PositionY { get; set; }
        public int Floor { get; set; }
        public bool Closing { get; set; }
        public bool Played { get; set; }
        public double OffSetX { get; set; }
        public double OffSetY { get; set; }
        public double Timer { get; set; }
        public bool PushbuttonOnly { get; set; }
        public bool PermanentlyOpen { get; set; }
        /// <summary>
        /// Empty by default so that a record built in code never holds null here; a value read from
        /// JSON can still override it.
        /// </summary>
        public string EntityType { get; set; } = "";
        public string RequiredAccessCard { get; set; } = "";
    }

    /// <summary>
    /// Persisted state of an active buff.
    /// </summary>
    public class BuffSaveData
    {
        /// <summary>
        /// Seconds left on the effect at the moment of saving, stored as a double so fractional
        /// time survives the round trip.
        /// </summary>
        public double RemainingSeconds { get; set; }
        public string Effect { get; set; } = "";
    }

    /// <summary>
    /// Persisted state of a push block.
    /// </summary>
    public class PushBlockSaveData
    {
        public int Floor { get; set; }
        public double PositionX { get; set; }
        public double PositionY { get; set; }
    }

    /// <summary>
    /// Persisted state of a pushbutton.
    /// </summary>
    public class PushbuttonSaveData
    {
        public int Floor { get; set; }
        /// <summary>
        /// Whole-number coordinates here, unlike the double positions that doors, push blocks and
        /// bridges store.
        /// </summary>
        public int X { get; set; }
        public int Y { get; set; }
        public bool IsGreen { get; set; }
    }

    /// <summary>
    /// Persisted state of a bridge.
    /// </summary>
    public class BridgeSaveData
    {
        public int Floor { get; set; }
        public double PositionX { get; set; }
        public double PositionY { get; set; }
    }

    /// <summary>
    /// Persisted state of a placed mine.
    /// </summary>
    public class MineSaveData
    {
        public int Floor { get; set; }
        /// <summary>
        /// Held as doubles even though the names speak of cells, so no rounding happens when
        /// saving.
        /// </summary>
        public double CellX { get; set; }
        public double CellY { get; set; }
        public double Damage { get; set; }
        public int PlacedByPlayer { get; set; }
    }

    /// <summary>
    /// Persisted assignment of an input device to a viewport.
    /// </summary>
    public class InputAssignmentSaveData
    {
        public int ViewportIndex { get; set; }
        public int DeviceIndex { get; set; }
        /// <summary>
        /// Starts empty rather than null, like the other string fields in these records.
        /// </summary>
        public string DeviceType { get; set; } = "";
    }

    /// <summary>
    /// Persisted state of an enemy.
    /// </summary>
    public class EnemySaveData
    {
        /// <summary>Enemy definition id.</summary>
        public string Type { get; set; } = "";
        public double PositionX { get; set; }
        public double PositionY { get; set; }
        public int Floor { get; set; }
        public int CurrentHealth { get; set; }
        public double AngleDegrees { get; set; }
        /// <summary>EnemyAIState as its number.</summary>
        public int AIState { get; set; }
        public string? AmbushGroupId { get; set; }
        public bool IsDormant { get; set; }
    }

    /// <summary>
    /// Persisted state of an elevator.
    /// </summary>
    public class ElevatorSaveData
    {
        public double PositionX { get; set; }
        public double PositionY { get; set; }
        public int CurrentFloor { get; set; }
        public int Direction { get; set; }
        public int MinFloor { get; set; }
        public int MaxFloor { get; set; }
        public bool Active { get; set; }
    }

    /// <summary>
    /// Persisted state of a pickup item. Nothing is stored yet: the items left in boxes are kept
    /// in <see cref="BoxSaveData"/>.
    /// </summary>
    public class ItemSaveData
    {
    }
}
