/*
 * Checks that ambush groups read from a JSON file start with their enemies dormant, and that each
 * group wakes only on its own trigger (its exact item id, or the force field at its exact floor
 * and cell) while the other group stays asleep.
 */
using Common.Enemies;

namespace Common.Tests;

public class AmbushTests
{
    // Two groups with one enemy each: "vault" wakes on picking up red_keycard, "lab" when the
    // force field at floor 1 (3,4) goes. The enemy type is any one from Data/Enemies.json.
    private static (AmbushManager, EnemyManager) LoadTwoGroups()
    {
        EnemyManager.EnsureDefinitionsLoaded();
        string type = EnemyManager.GetAllEnemyIds().First();
        // A fresh GUID in the name keeps test runs that overlap from writing the same file.
        string path = Path.Combine(Path.GetTempPath(), $"ambushes-{Guid.NewGuid():N}.json");
        File.WriteAllText(path, $$"""
            {"ambushes": [
              {"id": "vault", "trigger": "item", "triggerItemId": "red_keycard",
               "enemies": [{"floor": 0, "x": 2, "y": 2, "type": "{{type}}"}]},
              {"id": "lab", "trigger": "forcefield", "triggerFloor": 1, "triggerX": 3, "triggerY": 4,
               "enemies": [{"floor": 1, "x": 5, "y": 5, "type": "{{type}}"}]}
            ]}
            """);
        var enemies = new EnemyManager(64);
        var ambushes = new AmbushManager();
        ambushes.Load(path, enemies);
        File.Delete(path);
        // Both enemies must start dormant, or the later False assertions would prove nothing.
        Assert.Equal(2, enemies.Enemies.Count(e => e.IsDormant));
        return (ambushes, enemies);
    }

    /// <summary>
    /// Single throws unless the group has exactly one enemy, so loading that drops or duplicates an
    /// enemy fails here.
    /// </summary>
    private static bool Awake(EnemyManager enemies, string group) =>
        enemies.Enemies.Single(e => e.AmbushGroupId == group).IsDormant == false;

    [Fact]
    public void ItemGroupWakesWhenItsItemIsPickedUp()
    {
        var (ambushes, enemies) = LoadTwoGroups();
        ambushes.OnItemPickedUp(enemies, "blue_keycard");
        Assert.False(Awake(enemies, "vault"));
        ambushes.OnItemPickedUp(enemies, "red_keycard");
        Assert.True(Awake(enemies, "vault"));
        Assert.False(Awake(enemies, "lab"));
    }

    [Fact]
    public void ForceFieldGroupWakesWhenItsForceFieldGoes()
    {
        var (ambushes, enemies) = LoadTwoGroups();
        // Floor 1, cell (3,5) matches the field's floor and x but not its y.
        ambushes.OnForceFieldRemoved(enemies, 1, 3, 5);
        Assert.False(Awake(enemies, "lab"));
        ambushes.OnForceFieldRemoved(enemies, 1, 3, 4);
        Assert.True(Awake(enemies, "lab"));
        Assert.False(Awake(enemies, "vault"));
    }
}
