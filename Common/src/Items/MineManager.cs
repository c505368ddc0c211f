using Common;

namespace Common.Items;

/// <summary>
/// Walkable, hit-detectable mine objects on specific exact tiles.
/// Map-defined mines (PlacedByPlayer == -1) are always at exact clicked sub-tile coords.
/// </summary>
public static class MineManager
{
    /// <summary>
    /// Shared process-wide list with no locking; every method reads or mutates it directly, so
    /// callers must serialize access themselves.
    /// </summary>
    private static readonly List<PlacedMine> _mines = new();
    public const int MapMineOwner = -1;

    /// <summary>
    /// Place a player mine at exact tile.
    /// </summary>
    public static void PlaceMine(int floor, Vector2 cell, double damage, int playerNumber)
    {
        // No duplicate check here, unlike PlaceMapMine; two player mines on the same floor and
        // cell can coexist, and TriggerMine removes them one at a time.
        _mines.Add(new PlacedMine
        {
            Floor = floor,
            Cell = cell,
            Damage = damage,
            PlacedByPlayer = playerNumber
        });
    }

    public static bool HasMine(int floor, Vector2 cell)
    {
        // Exact equality on the cell, so a mine is found only at its precise coordinates, not
        // anywhere within its tile.
        return _mines.Any(m => m.Floor == floor && m.Cell == cell);
    }

    public static IReadOnlyList<PlacedMine> GetMinesOnFloor(int floor)
    {
        // Returns a copy, so callers may iterate it while mines are triggered or removed.
        return _mines.Where(m => m.Floor == floor).ToList();
    }

    /// <summary>
    /// Remove a mine from tracking and return it. Returns null if not found.
    /// </summary>
    public static PlacedMine? TriggerMine(int floor, Vector2 cell)
    {
        // Takes the first match in placement order; with duplicates, later mines at the same spot
        // stay until triggered again.
        var mine = _mines.FirstOrDefault(m => m.Floor == floor && m.Cell == cell);
        if (mine != null)
            _mines.Remove(mine);
        return mine;
    }

    /// <summary>
    /// Get cells affected by explosion: center + 4 cardinal blockSize steps.
    /// </summary>
    public static List<Vector2> GetExplosionCells(Vector2 mineCell, double blockSize)
    {
        // Five points: the centre plus one blockSize step in each cardinal direction, no
        // diagonals. With a mine at (64,64) and blockSize 64 they are (64,64), (128,64), (0,64),
        // (64,128) and (64,0).
        return new List<Vector2>
        {
            mineCell,
            new(mineCell.X + blockSize, mineCell.Y),
            new(mineCell.X - blockSize, mineCell.Y),
            new(mineCell.X, mineCell.Y + blockSize),
            new(mineCell.X, mineCell.Y - blockSize)
        };
    }

    /// <summary>
    /// Clear all mines (for new game / new map).
    /// </summary>
    public static void ClearAll() => _mines.Clear();

    /// <summary>
    /// Place a map-defined mine at exact sub-tile coords.
    /// Called at map load time.
    /// </summary>
    public static void PlaceMapMine(int floor, Vector2 cell, double damage)
    {
        // Skips a cell that already holds any mine, so reloading the same map never stacks map
        // mines.
        if (HasMine(floor, cell)) return;
        PlaceMine(floor, cell, damage, MapMineOwner);
    }

    /// <summary>
    /// Clear map-defined mines (those with owner -1).
    /// </summary>
    public static void RemoveMapMines()
    {
        // Player mines survive, so a map can be reloaded without losing what players placed.
        _mines.RemoveAll(m => m.PlacedByPlayer == MapMineOwner);
    }

    /// <summary>
    /// Get all mines (for save serialization).
    /// </summary>
    public static IReadOnlyList<PlacedMine> GetAllMines() => _mines;

    /// <summary>
    /// Restore mines from save data (replaces all existing).
    /// </summary>
    public static void RestoreFromSaveData(IEnumerable<PlacedMine> mines)
    {
        // Clear comes first, so restored data replaces every mine rather than merging; passing an
        // empty sequence leaves no mines.
        _mines.Clear();
        _mines.AddRange(mines);
    }
}
