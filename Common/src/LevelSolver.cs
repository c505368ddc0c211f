using static Common.MapEditorModel;

namespace Common;

/// <summary>
/// Editor-side check that a level can be finished: a breadth-first search from the first spawn
/// (in floor, x, y scan order) to any exit portal. It walks the four neighbours on a floor and
/// takes stairs as the game does (StairUp to the StairDown on the floor above within one cell,
/// StairDown to the StairUp below). A search state is a cell plus the keycards picked up from item
/// boxes and the pushbuttons pressed, so a locked door opens with its card or an UnlockDoor
/// button, a button-only door with its OpenDoor button, a force field with its RemoveForceField
/// button and a block with its BlockOff button. A card opens every door of its level here, while
/// the game spends it on the first one.
/// </summary>
public static class LevelSolver
{
    public sealed class Result
    {
        public bool Solved { get; init; }
        /// <summary>Spawn to exit, one entry per cell entered; a stair step changes floor.</summary>
        public List<(int floor, int cx, int cy)> Route { get; init; } = new();
        public HashSet<(int, int, int)> VisitedCells { get; init; } = new();
        public string? DiagnosticMessage { get; init; }
    }

    private static readonly HashSet<BrushType> Walls = new()
    {
        BrushType.Wall, BrushType.WallMetallic, BrushType.IndoorWall, BrushType.IndoorWall2,
        BrushType.OutdoorWall, BrushType.OutdoorWall2, BrushType.OutdoorWallMountain,
        BrushType.WallDecoration, BrushType.WallDecorationExit, BrushType.Block, BrushType.Statue,
        BrushType.PilarComLink, BrushType.PilarScrew, BrushType.PilarTree, BrushType.PilarStandard,
        BrushType.PilarBush, BrushType.PilarBush2,
    };

    private static readonly string[] AccessCards = { "access_civilian", "access_employee", "access_officers", "access_master" };

    private static int? CardNeeded(BrushType b) => b switch
    {
        BrushType.DoorLock_Civilian or BrushType.Door90Lock_Civilian => 0,
        BrushType.DoorLock_Employee or BrushType.Door90Lock_Employee => 1,
        BrushType.DoorLock_Officers or BrushType.Door90Lock_Officers => 2,
        BrushType.DoorLock_Master or BrushType.Door90Lock_Master => 3,
        _ => null,
    };

    public static Result Solve(MapEditorModel model)
    {
        BrushType? Brush(int f, int x, int y) =>
            f >= 0 && f < model.Floors.Count && x >= 0 && y >= 0 && x < model.MapWidth && y < model.MapHeight
                ? IdentifyPixel(model.Floors[f][x, y]) : null;

        (int f, int x, int y)? spawn = null;
        bool hasExit = false;
        for (int f = 0; f < model.Floors.Count; f++)
            for (int x = 0; x < model.MapWidth; x++)
                for (int y = 0; y < model.MapHeight; y++)
                {
                    var b = Brush(f, x, y);
                    if (spawn == null && b is BrushType.Spawn_N or BrushType.Spawn_E or BrushType.Spawn_S or BrushType.Spawn_W) spawn = (f, x, y);
                    if (b == BrushType.ExitPortal) hasExit = true;
                }
        if (spawn == null) return new Result { DiagnosticMessage = "No spawn point on any floor." };
        if (!hasExit) return new Result { DiagnosticMessage = "No exit portal on any floor." };

        // Buttons are numbered by their place in this list; an int mask holds 31 of them.
        var buttons = model.Pushbuttons.Where(kv => Brush(kv.Key.floor, kv.Key.x, kv.Key.y) == BrushType.Pushbutton).ToList();
        bool Pressed(int mask, string action, (int f, int x, int y) c)
        {
            for (int i = 0; i < buttons.Count && i < 31; i++)
            {
                if ((mask & (1 << i)) == 0) continue;
                var d = buttons[i].Value;
                if (d.ActionType != action) continue;
                var t = action switch
                {
                    "OpenDoor" => (d.TargetDoorFloor, d.TargetDoorX, d.TargetDoorY),
                    "UnlockDoor" => (d.TargetUnlockDoorFloor, d.TargetUnlockDoorX, d.TargetUnlockDoorY),
                    "RemoveForceField" => (d.TargetForceFieldFloor, d.TargetForceFieldX, d.TargetForceFieldY),
                    _ => (d.TargetBlockFloor, d.TargetBlockX, d.TargetBlockY),
                };
                if (t == c) return true;
            }
            return false;
        }
        var buttonDoors = buttons.Where(kv => kv.Value.ActionType == "OpenDoor")
            .Select(kv => (kv.Value.TargetDoorFloor, kv.Value.TargetDoorX, kv.Value.TargetDoorY)).ToHashSet();

        var blocked = new Dictionary<(int, int, int), string>();
        bool CanEnter((int f, int x, int y) c, int keys, int pressed)
        {
            var b = Brush(c.f, c.x, c.y);
            if (b == null) return false;
            if (Walls.Contains(b.Value)) return Pressed(pressed, "BlockOff", c);
            string? reason = null;
            if (b == BrushType.ForceField && !Pressed(pressed, "RemoveForceField", c)) reason = "force field";
            else if (buttonDoors.Contains(c) && !Pressed(pressed, "OpenDoor", c)) reason = "door opened by a pushbutton";
            else if (CardNeeded(b.Value) is int card && (keys & (1 << card)) == 0 && !Pressed(pressed, "UnlockDoor", c))
                reason = $"door locked [{AccessCards[card].Replace("access_", "")}]";
            if (reason == null) return true;
            blocked[c] = reason;
            return false;
        }

        IEnumerable<(int f, int x, int y)> Moves((int f, int x, int y) c)
        {
            yield return (c.f, c.x, c.y - 1);
            yield return (c.f, c.x + 1, c.y);
            yield return (c.f, c.x, c.y + 1);
            yield return (c.f, c.x - 1, c.y);
            var here = Brush(c.f, c.x, c.y);
            if (here is not (BrushType.StairUp or BrushType.StairDown)) yield break;
            int target = here == BrushType.StairUp ? c.f + 1 : c.f - 1;
            var match = here == BrushType.StairUp ? BrushType.StairDown : BrushType.StairUp;
            // The same cell first, then the four neighbours, as the game takes the closest.
            foreach (var (dx, dy) in new[] { (0, 0), (0, -1), (1, 0), (0, 1), (-1, 0) })
                if (Brush(target, c.x + dx, c.y + dy) == match) { yield return (target, c.x + dx, c.y + dy); yield break; }
        }

        var start = (spawn.Value.f, spawn.Value.x, spawn.Value.y, keys: 0, pressed: 0);
        var parent = new Dictionary<(int f, int x, int y, int keys, int pressed), (int f, int x, int y, int keys, int pressed)?> { [start] = null };
        var queue = new Queue<(int f, int x, int y, int keys, int pressed)>();
        queue.Enqueue(start);
        var visited = new HashSet<(int, int, int)>();

        while (queue.Count > 0)
        {
            var s = queue.Dequeue();
            var cell = (s.f, s.x, s.y);
            visited.Add(cell);

            if (Brush(s.f, s.x, s.y) == BrushType.ExitPortal)
            {
                var route = new List<(int floor, int cx, int cy)>();
                // States that only picked something up repeat their cell, which is listed once.
                for ((int f, int x, int y, int keys, int pressed)? step = s; step is { } st; step = parent[st])
                    if (route.Count == 0 || route[^1] != (st.f, st.x, st.y))
                        route.Add((st.f, st.x, st.y));
                route.Reverse();
                return new Result { Solved = true, Route = route, VisitedCells = visited };
            }

            // Picking up cards or pressing a button here gives a new state on the same cell; its
            // moves are expanded from that state.
            int keys = s.keys, pressed = s.pressed;
            if (model.ItemBoxes.TryGetValue(cell, out var items))
                foreach (var item in items)
                    if (Array.IndexOf(AccessCards, item.Id) is int k and >= 0) keys |= 1 << k;
            int button = buttons.FindIndex(kv => kv.Key == cell);
            if (button >= 0 && button < 31) pressed |= 1 << button;
            if (keys != s.keys || pressed != s.pressed)
            {
                if (parent.TryAdd((s.f, s.x, s.y, keys, pressed), s)) queue.Enqueue((s.f, s.x, s.y, keys, pressed));
                continue;
            }

            foreach (var n in Moves(cell))
            {
                var next = (n.f, n.x, n.y, keys, pressed);
                if (parent.ContainsKey(next) || !CanEnter(n, keys, pressed)) continue;
                parent[next] = s;
                queue.Enqueue(next);
            }
        }

        var message = new System.Text.StringBuilder();
        message.AppendLine($"Exit not reachable from the spawn at ({spawn.Value.x},{spawn.Value.y}) floor {spawn.Value.f}.");
        message.AppendLine($"Reached {visited.Count} cells on floor(s) {string.Join(", ", visited.Select(v => v.Item1).Distinct().OrderBy(f => f))}.");
        foreach (var (c, reason) in blocked.Where(kv => !visited.Contains(kv.Key)))
            message.AppendLine($"Blocked at ({c.Item2},{c.Item3}) floor {c.Item1}: {reason}.");
        return new Result { VisitedCells = visited, DiagnosticMessage = message.ToString() };
    }
}
