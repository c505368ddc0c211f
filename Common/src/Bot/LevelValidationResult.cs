/*
 * Collects the findings of a level check: spawn and exit positions, whether the exit can be
 * reached and a plan built, walkable cell and entity counts per floor, floor connections, stair
 * pairings, locked doors with their key status, connected regions and a list of issue messages.
 * ToString turns it into a report in which each optional section appears only when its collection
 * has entries, while the floor section and the closing banner are always printed.
 * IsStructurallyValid combines three flags and does not look at Issues.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Common.Bot
{
    public class LevelValidationResult
    {
        public int SpawnFloor;
        public System.Drawing.Point SpawnCell;
        public int ExitFloor;
        public System.Drawing.Point ExitCell;
        public bool HasExit;
        public bool ExitReachableIgnoringLocks;
        public bool PlanBuildable;
        public int PlanStepCount;

        /// <summary>
        /// Keyed by floor number, with the count of walkable cells on that floor; ToString prints
        /// them in ascending floor order.
        /// </summary>
        public Dictionary<int, int> FloorWalkableCellCounts = new Dictionary<int, int>();
        public List<ConnectionInfo> Connections = new List<ConnectionInfo>();
        public List<StairPairInfo> StairPairings = new List<StairPairInfo>();
        public List<LockedDoorInfo> LockedDoors = new List<LockedDoorInfo>();
        public List<RegionInfo> FloorRegions = new List<RegionInfo>();
        /// <summary>
        /// Outer key is the floor; the inner dictionary maps an entity kind name to its count, and
        /// inner entries are printed without sorting.
        /// </summary>
        public Dictionary<int, Dictionary<string, int>> EntitiesPerFloor = new Dictionary<int, Dictionary<string, int>>();
        /// <summary>
        /// The closing banner depends only on whether this list is empty, not on
        /// IsStructurallyValid.
        /// </summary>
        public List<string> Issues = new List<string>();

        public bool IsStructurallyValid
        {
            // True only when all three flags hold; for example HasExit and
            // ExitReachableIgnoringLocks true with PlanBuildable false gives false.
            get { return HasExit && ExitReachableIgnoringLocks && PlanBuildable; }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("=== Level Validation Result ===");
            sb.AppendLine($"Spawn: Floor {SpawnFloor} ({SpawnCell.X},{SpawnCell.Y})");
            // With HasExit false the exit coordinates are not printed, only NONE.
            sb.AppendLine($"Exit: {(HasExit ? $"Floor {ExitFloor} ({ExitCell.X},{ExitCell.Y})" : "NONE")}");
            sb.AppendLine($"Exit Reachable (ignoring locks): {ExitReachableIgnoringLocks}");
            sb.AppendLine($"Full Plan Buildable: {PlanBuildable} ({PlanStepCount} steps)");
            sb.AppendLine($"Structurally Valid: {IsStructurallyValid}");
            sb.AppendLine();
            // This section is always written, so a result with no floors still shows a count of 0
            // with no rows.
            sb.AppendLine($"--- Floors ({FloorWalkableCellCounts.Count}) ---");
            foreach (KeyValuePair<int, int> floorCount in FloorWalkableCellCounts.OrderBy(k => k.Key))
            {
                sb.AppendLine($"  Floor {floorCount.Key}: {floorCount.Value} walkable cells");
            }

            if (EntitiesPerFloor.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("--- Entities Per Floor ---");
                foreach (KeyValuePair<int, Dictionary<string, int>> floorEntities in EntitiesPerFloor.OrderBy(k => k.Key))
                {
                    // Each floor's counts become one comma-separated line of name=count pairs.
                    string counts = string.Join(", ", floorEntities.Value.Select(e => $"{e.Key}={e.Value}"));
                    sb.AppendLine($"  Floor {floorEntities.Key}: {counts}");
                }
            }

            if (Connections.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine($"--- Floor Connections ({Connections.Count}) ---");
                foreach (ConnectionInfo connection in Connections)
                {
                    sb.AppendLine($"  {connection.Type}: Floor {connection.FromFloor} ({connection.FromCell.X},{connection.FromCell.Y}) -> Floor {connection.ToFloor} ({connection.ToCell.X},{connection.ToCell.Y})");
                }
            }

            if (StairPairings.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine($"--- Stair Pairings ({StairPairings.Count}) ---");
                foreach (StairPairInfo stair in StairPairings)
                {
                    // Direction is appended straight after "Stair", so a Direction of "Up" would
                    // print as StairUp.
                    sb.AppendLine($"  Stair{stair.Direction} Floor {stair.Floor} ({stair.Cell.X},{stair.Cell.Y}) -> Floor {stair.TargetFloor} Paired={stair.HasMatchingPair}");
                }
            }

            if (LockedDoors.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine($"--- Locked Doors ({LockedDoors.Count}) ---");
                foreach (LockedDoorInfo door in LockedDoors)
                {
                    // KeyFloor and KeyReachableFromSpawn are printed whatever they hold, even when
                    // KeyExists is false.
                    sb.AppendLine($"  Floor {door.Floor} ({door.DoorCell.X},{door.DoorCell.Y}) requires {door.RequiredLevel} — Key exists={door.KeyExists} KeyFloor={door.KeyFloor} KeyReachable={door.KeyReachableFromSpawn}");
                }
            }

            if (FloorRegions.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("--- Floor Regions ---");
                // Distinct floors in ascending order, then each floor's regions sorted largest
                // first, so a floor with regions of 12, 40 and 3 cells prints "3 region(s) —
                // sizes: 40, 12, 3".
                foreach (int floor in FloorRegions.Select(r => r.Floor).Distinct().OrderBy(f => f))
                {
                    List<RegionInfo> regions = FloorRegions
                        .Where(r => r.Floor == floor)
                        .OrderByDescending(r => r.CellCount)
                        .ToList();
                    sb.AppendLine($"  Floor {floor}: {regions.Count} region(s) — sizes: {string.Join(", ", regions.Select(r => r.CellCount))}");
                }
            }

            if (Issues.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine($"=== ISSUES ({Issues.Count}) ===");
                foreach (string issue in Issues)
                {
                    sb.AppendLine($"  ❌ {issue}");
                }
            }
            else
            {
                sb.AppendLine();
                sb.AppendLine("=== NO ISSUES — Level is structurally valid ===");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Connection flattened for reporting, with its type held as a string rather than
        /// TransitionType.
        /// </summary>
        public class ConnectionInfo
        {
            public int FromFloor;
            public System.Drawing.Point FromCell;
            public int ToFloor;
            public System.Drawing.Point ToCell;
            public string Type = "";
        }

        /// <summary>
        /// One stair cell and the floor it leads to; HasMatchingPair is printed as Paired.
        /// </summary>
        public class StairPairInfo
        {
            public int Floor;
            public System.Drawing.Point Cell;
            public int TargetFloor;
            public bool HasMatchingPair;
            public string Direction = "";
        }

        /// <summary>
        /// A locked door, the access level it needs as text, and where its key lies when KeyExists
        /// is true.
        /// </summary>
        public class LockedDoorInfo
        {
            public int Floor;
            public System.Drawing.Point DoorCell;
            public bool KeyExists;
            public int KeyFloor;
            public System.Drawing.Point KeyCell;
            public bool KeyReachableFromSpawn;
            public string RequiredLevel = "";
        }

        /// <summary>
        /// Size of one region on a floor; RegionIndex is not printed by ToString.
        /// </summary>
        public class RegionInfo
        {
            public int Floor;
            public int RegionIndex;
            public int CellCount;
        }
    }
}
