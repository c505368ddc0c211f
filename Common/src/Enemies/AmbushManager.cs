using System.Text.Json;

namespace Common.Enemies;

/// <summary>
/// A level's ambush groups. Load places every group's enemies dormant; a group wakes once, the
/// first time its trigger fires: "item" when TriggerItemId is picked up, "forcefield" when the
/// force field at TriggerFloor/X/Y is removed. The groups are read from the level's
/// levelmap_ambushes.json (an AmbushGroupList).
/// </summary>
public class AmbushManager
{
    private List<AmbushGroup> _groups = new();

    /// <summary>
    /// Must run before EnemyManager.MarkEnemiesSpawned, which stops further spawns. A missing or
    /// unreadable file leaves the level without ambushes.
    /// </summary>
    public void Load(string path, EnemyManager enemies)
    {
        if (!File.Exists(path)) return;
        try
        {
            var list = JsonSerializer.Deserialize<AmbushGroupList>(File.ReadAllText(path),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            _groups = list?.Ambushes ?? new();
        }
        catch (Exception ex)
        {
            Console.WriteLine("[AMBUSH] Failed to load " + path + ": " + ex.Message);
            return;
        }
        foreach (var group in _groups)
            foreach (var e in group.Enemies)
                enemies.SpawnAmbushEnemy(e.Type, e.X, e.Y, e.Floor, group.Id, e.Facing);
    }

    public void OnItemPickedUp(EnemyManager enemies, string itemId) =>
        Fire(enemies, g => g.Trigger.Equals("item", StringComparison.OrdinalIgnoreCase)
            && g.TriggerItemId.Equals(itemId, StringComparison.OrdinalIgnoreCase));

    public void OnForceFieldRemoved(EnemyManager enemies, int floor, int x, int y) =>
        Fire(enemies, g => g.Trigger.Equals("forcefield", StringComparison.OrdinalIgnoreCase)
            && g.TriggerFloor == floor && g.TriggerX == x && g.TriggerY == y);

    private void Fire(EnemyManager enemies, Func<AmbushGroup, bool> triggeredBy)
    {
        foreach (var group in _groups)
        {
            if (group.Fired || !triggeredBy(group)) continue;
            group.Fired = true;
            int woken = enemies.ActivateAmbushGroup(group.Id);
            Console.WriteLine($"[AMBUSH] Group '{group.Id}' fired ({group.Trigger}): {woken} enemies woke");
        }
    }
}
