/*
 * Stores what a bot knows about each floor, keyed by floor number, alongside a solution plan, and
 * renders it as a text summary. ToString walks only AllFloors, so a floor stored in the
 * dictionaries but missing from that list is never printed.
 */
using System.Drawing;

namespace Common.Bot;

public class BotGameKnowledge
{
    public LevelSolutionPlan SolutionPlan;

    public List<int> AllFloors = new();

    public Dictionary<int, List<Point>> ItemBoxesByFloor = new();
    public Dictionary<int, List<Point>> EnemiesByFloor = new();
    /// <summary>
    /// A nullable point lets a floor be recorded as having no such feature.
    /// </summary>
    public Dictionary<int, Point?> StairUpByFloor = new();
    public Dictionary<int, Point?> StairDownByFloor = new();
    public Dictionary<int, Point?> ExitPortalByFloor = new();
    public Dictionary<int, Point?> TeleportalByFloor = new();
    public Dictionary<int, List<Point>> ElevatorsByFloor = new();
    public Dictionary<int, List<Point>> LockedDoorsByFloor = new();

    public override string ToString()
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"[KNOWLEDGE] Floors: {string.Join(", ", AllFloors)}");
        foreach (var f in AllFloors)
        {
            // Each lookup returns null when that floor has no entry, so the counts fall back to 0,
            // and a missing point prints as empty text.
            var items = ItemBoxesByFloor.GetValueOrDefault(f);
            var enemies = EnemiesByFloor.GetValueOrDefault(f);
            var stairUp = StairUpByFloor.GetValueOrDefault(f);
            var stairDown = StairDownByFloor.GetValueOrDefault(f);
            var exit = ExitPortalByFloor.GetValueOrDefault(f);
            var teleportal = TeleportalByFloor.GetValueOrDefault(f);
            var elevators = ElevatorsByFloor.GetValueOrDefault(f);
            var locked = LockedDoorsByFloor.GetValueOrDefault(f);
            sb.AppendLine($"  Floor {f}: Items={items?.Count ?? 0} Enemies={enemies?.Count ?? 0} StairUp={stairUp} StairDown={stairDown} Exit={exit} Teleportal={teleportal} Elevators={elevators?.Count ?? 0} LockedDoors={locked?.Count ?? 0}");
        }
        return sb.ToString();
    }
}
