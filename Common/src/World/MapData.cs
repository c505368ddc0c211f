namespace Common.World
{
    /// <summary>
    /// The map a <see cref="WorldSimulation"/> runs on: where players spawn and which cells block.
    /// </summary>
    public class MapData
    {
        public List<SpawnPoint> SpawnPoints { get; set; } = new();

        /// <summary>Wall cells as (tile x, tile y, floor).</summary>
        public HashSet<(int X, int Y, int Floor)> BlockedCells { get; set; } = new();

        public bool IsWalkable(int x, int y, int floor) => !BlockedCells.Contains((x, y, floor));
    }

    public class SpawnPoint
    {
        public double X { get; init; }
        public double Y { get; init; }
        /// <summary>Facing in degrees.</summary>
        public double Angle { get; init; }
        public int Floor { get; init; }
    }
}
