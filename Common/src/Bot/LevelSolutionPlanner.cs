using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Common.Items;

namespace Common.Bot
{
    /// <summary>
    /// Heuristic solution planner for level completion.
    /// Analyzes level structure and builds a high-level plan:
    /// find route to exit, identify key requirements, sequence pickups before locked doors.
    /// </summary>
    public class LevelSolutionPlanner
    {
        private readonly Game _refGame;
        private readonly double _blockSize;

        // Per-floor analysis data
        private readonly Dictionary<int, HashSet<Point>> _floorCells = new();
        private readonly Dictionary<int, HashSet<Point>> _floorCellsRespectingDoors = new();
        private readonly Dictionary<int, List<(Point pos, AccessCardLevel level)>> _lockedDoors = new();
        private readonly Dictionary<int, Dictionary<string, List<Point>>> _entities = new();

        // Floor connectivity graph
        private readonly List<FloorConnection> _connections = new();

        // Per-floor region map: floor → (cell → regionId)
        private readonly Dictionary<int, Dictionary<Point, int>> _floorRegionMap = new();

        public LevelSolutionPlanner(Game refGame)
        {
            _refGame = refGame;
            _blockSize = refGame.BlockSize;
        }

        /// <summary>
        /// Build a complete solution plan from spawn to exit.
        /// Returns null if no valid plan can be constructed.
        /// </summary>
        public LevelSolutionPlan? BuildPlan(int spawnFloor, Point spawnCell)
        {
            // Phase 1: Analyze all floors
            AnalyzeAllFloors();

            // Phase 2: Build connectivity graph
            BuildConnectivityGraph();

            // Phase 3: Find all exits, sort by floor distance from spawn
            var allExits = FindAllExits();
            // With no ExitPortal on any floor there is nothing to route to, so no plan is made.
            if (allExits.Count == 0) return null;

            // Sort exits: prefer those closest to spawn floor (fewer floors to traverse)
            var sortedExits = allExits.OrderBy(e => Math.Abs(e.floor - spawnFloor));

            // Phase 4: Try each exit until one produces a valid plan
            foreach (var (exitFloor, exitCell) in sortedExits)
            {
                var route = FindFloorRoute(spawnFloor, spawnCell, exitFloor, exitCell);
                if (route == null || route.Count == 0) continue;

                // Step building always returns a list. A route that exists therefore always gives
                // a plan, even when keys could not be resolved.
                var steps = BuildSolutionSteps(route, spawnFloor, spawnCell, exitFloor, exitCell);

                return new LevelSolutionPlan
                {
                    Steps = steps,
                    ExitFloor = exitFloor,
                    ExitCell = exitCell,
                    SpawnFloor = spawnFloor,
                    SpawnCell = spawnCell
                };
            }

            // No valid plan found for any exit
            return null;
        }

        /// <summary>
        /// Validate level structure without full planning.
        /// </summary>
        public LevelValidationResult Validate(int spawnFloor, Point spawnCell)
        {
            // Analysis appends to and replaces shared maps, so these two calls must run in this
            // order before any query. Graph building depends on the analyzed cells and entities.
            AnalyzeAllFloors();
            BuildConnectivityGraph();

            var result = new LevelValidationResult
            {
                SpawnFloor = spawnFloor,
                SpawnCell = spawnCell
            };

            // Floor cell counts
            foreach (var kvp in _floorCells)
                result.FloorWalkableCellCounts[kvp.Key] = kvp.Value.Count;

            // Exit
            var exit = FindExit();
            if (exit == null)
            {
                result.Issues.Add("NO EXIT PORTAL found on any floor");
            }
            else
            {
                result.ExitFloor = exit.Value.floor;
                result.ExitCell = exit.Value.cell;
                result.HasExit = true;
            }

            // Connections
            foreach (var conn in _connections)
            {
                result.Connections.Add(new LevelValidationResult.ConnectionInfo
                {
                    FromFloor = conn.FromFloor,
                    FromCell = conn.FromCell,
                    ToFloor = conn.ToFloor,
                    ToCell = conn.ToCell,
                    Type = conn.Type.ToString()
                });
            }

            // Stair pairing validation
            foreach (var floorKey in _entities.Keys)
            {
                var floorEntities = _entities[floorKey];
                if (floorEntities.TryGetValue("StairUp", out var upStairs))
                {
                    foreach (var cell in upStairs)
                    {
                        int upperFloor = floorKey + 1;
                        // A StairUp counts as paired only when the floor above has a StairDown at
                        // the exact same cell. The connectivity graph is more lenient and also
                        // links to the nearest stair.
                        bool hasMatchingDown = _entities.ContainsKey(upperFloor) &&
                            _entities[upperFloor].TryGetValue("StairDown", out var downStairs) &&
                            downStairs.Any(d => d == cell);
                        result.StairPairings.Add(new LevelValidationResult.StairPairInfo
                        {
                            Floor = floorKey, Cell = cell, Direction = "Up",
                            TargetFloor = upperFloor, HasMatchingPair = hasMatchingDown
                        });
                        if (!hasMatchingDown)
                            result.Issues.Add($"StairUp at floor {floorKey} ({cell.X},{cell.Y}) has NO matching StairDown on floor {upperFloor} at same position");
                    }
                }
                if (floorEntities.TryGetValue("StairDown", out var downStairCells))
                {
                    foreach (var cell in downStairCells)
                    {
                        int lowerFloor = floorKey - 1;
                        bool hasMatchingUp = _entities.ContainsKey(lowerFloor) &&
                            _entities[lowerFloor].TryGetValue("StairUp", out var upStairsBelow) &&
                            upStairsBelow.Any(u => u == cell);
                        result.StairPairings.Add(new LevelValidationResult.StairPairInfo
                        {
                            Floor = floorKey, Cell = cell, Direction = "Down",
                            TargetFloor = lowerFloor, HasMatchingPair = hasMatchingUp
                        });
                        if (!hasMatchingUp)
                            result.Issues.Add($"StairDown at floor {floorKey} ({cell.X},{cell.Y}) has NO matching StairUp on floor {lowerFloor} at same position");
                    }
                }
            }

            // Locked doors + key availability
            foreach (var kvp in _lockedDoors)
            {
                foreach (var (pos, level) in kvp.Value)
                {
                    var keyLoc = FindAccessCardLocation(level);
                    bool hasKey = keyLoc != null;
                    bool keyReachable = false;
                    if (keyLoc != null)
                    {
                        var (keyFloor, keyCell) = keyLoc.Value;
                        // For a key on the spawn floor three checks run, each more permissive than
                        // the last: a plain walk, then a key chain from nothing, then a walk
                        // ignoring locks. The last one makes any key in the same connected area
                        // count as reachable.
                        if (keyFloor == spawnFloor)
                        {
                            // Same floor: try respecting locks first, then resolve the key chain
                            keyReachable = CanReach(spawnFloor, spawnCell, keyCell, ignoreLocks: false);
                            if (!keyReachable)
                            {
                                var emptyOwned = new HashSet<AccessCardLevel>();
                                keyReachable = ResolveKeyDependencyChain(spawnFloor, spawnCell, keyCell, emptyOwned) != null;
                            }
                            // If still not reachable, fall back to reachability ignoring locks
                            if (!keyReachable)
                                keyReachable = CanReach(spawnFloor, spawnCell, keyCell, ignoreLocks: true);
                        }
                        else
                        {
                            // A key on another floor is checked only through the route BFS, which
                            // ignores locks.
                            keyReachable = FindFloorRoute(spawnFloor, spawnCell, keyFloor, keyCell) != null;
                        }
                    }
                    result.LockedDoors.Add(new LevelValidationResult.LockedDoorInfo
                    {
                        Floor = kvp.Key,
                        DoorCell = pos,
                        RequiredLevel = level.ToString(),
                        KeyExists = hasKey,
                        KeyFloor = keyLoc?.floor ?? -1,
                        KeyCell = keyLoc?.cell ?? default,
                        KeyReachableFromSpawn = keyReachable
                    });
                    if (!hasKey)
                        result.Issues.Add($"Locked door ({level}) on floor {kvp.Key} at ({pos.X},{pos.Y}) — NO KEY EXISTS in level");
                    else if (!keyReachable)
                        result.Issues.Add($"Locked door ({level}) on floor {kvp.Key} at ({pos.X},{pos.Y}) — key exists on floor {keyLoc!.Value.floor} but may not be reachable from spawn");
                }
            }

            // Route to exit (via floor route)
            if (result.HasExit)
            {
                var route = FindFloorRoute(spawnFloor, spawnCell, result.ExitFloor, result.ExitCell);
                result.ExitReachableIgnoringLocks = route != null;
                if (!result.ExitReachableIgnoringLocks)
                    result.Issues.Add($"EXIT on floor {result.ExitFloor} at ({result.ExitCell.X},{result.ExitCell.Y}) is NOT reachable from spawn even ignoring locks — level is structurally broken");

                // Test full plan build capability
                var steps = BuildSolutionStepsIfPossible(spawnFloor, spawnCell, result.ExitFloor, result.ExitCell);
                result.PlanBuildable = steps != null;
                result.PlanStepCount = steps?.Count ?? 0;
                // Plan building only fails when there is no floor route. Since that is the same
                // test as ExitReachableIgnoringLocks, this issue is not raised from the shown
                // paths.
                if (!result.PlanBuildable && result.ExitReachableIgnoringLocks)
                    result.Issues.Add("Route to exit exists (ignoring locks) but full plan could not be built — key retrieval path may be blocked");
            }

            // Entity summary per floor
            foreach (var floorEntities in _entities)
            {
                var entityCounts = new Dictionary<string, int>();
                foreach (var (type, positions) in floorEntities.Value)
                    entityCounts[type] = positions.Count;
                result.EntitiesPerFloor[floorEntities.Key] = entityCounts;
            }

            // Spawn cell check
            var spawnFloorCells = _floorCells.GetValueOrDefault(spawnFloor);
            if (spawnFloorCells == null || !spawnFloorCells.Contains(spawnCell))
                result.Issues.Add($"Spawn cell ({spawnCell.X},{spawnCell.Y}) on floor {spawnFloor} is NOT in the walkable cell set");

            // Check for isolated cells (regions)
            foreach (var floorKey in _floorCells.Keys)
            {
                var cells = _floorCells[floorKey];
                if (cells.Count == 0) continue;
                var visited = new HashSet<Point>();
                int regionIndex = 0;
                foreach (var start in cells)
                {
                    if (visited.Contains(start)) continue;
                    regionIndex++;
                    var queue = new Queue<Point>();
                    queue.Enqueue(start);
                    visited.Add(start);
                    int count = 0;
                    // Regions use 4-way adjacency only, so diagonal cells count as separate.
                    var dirs = new[] { new Point(0, -1), new Point(1, 0), new Point(0, 1), new Point(-1, 0) };
                    while (queue.Count > 0)
                    {
                        var p = queue.Dequeue();
                        count++;
                        foreach (var d in dirs)
                        {
                            var np = new Point(p.X + d.X, p.Y + d.Y);
                            if (!visited.Contains(np) && cells.Contains(np))
                            {
                                visited.Add(np);
                                queue.Enqueue(np);
                            }
                        }
                    }
                    result.FloorRegions.Add(new LevelValidationResult.RegionInfo
                    {
                        Floor = floorKey, RegionIndex = regionIndex, CellCount = count
                    });
                }
                // region numbers start at 1, so more than one means the floor is split.
                if (regionIndex > 1)
                    result.Issues.Add($"Floor {floorKey} has {regionIndex} disconnected walkable regions (may require transitions or pushblock movement to connect)");
            }

            return result;
        }

        /// <summary>
        /// Tries to build solution steps, returning null if no floor route to the exit exists.
        /// </summary>
        private List<SolutionStep>? BuildSolutionStepsIfPossible(int spawnFloor, Point spawnCell, int exitFloor, Point exitCell)
        {
            var floorRoute = FindFloorRoute(spawnFloor, spawnCell, exitFloor, exitCell);
            if (floorRoute == null || floorRoute.Count == 0) return null;

            return BuildSolutionSteps(floorRoute, spawnFloor, spawnCell, exitFloor, exitCell);
        }

        // =========================================================
        // PHASE 1: FLOOR ANALYSIS
        // =========================================================

        private void AnalyzeAllFloors()
        {
            // Analyze current floor first
            AnalyzeFloor(_refGame.CurrentFloor, _refGame.TileMap, _refGame.Doors,
                         _refGame.Blocks, _refGame.GameEntities);

            // Analyze all other floors
            foreach (var kvp in _refGame.Floors)
            {
                if (kvp.Key == _refGame.CurrentFloor) continue;
                var fd = kvp.Value;
                AnalyzeFloor(kvp.Key, fd.TileMap, fd.Doors, fd.Blocks, fd.GameEntities);
            }

            // Build region maps: flood-fill each floor's walkable cells and assign region IDs
            ComputeFloorRegions();
        }

        /// <summary>
        /// For each floor, flood-fill walkable cells into connected regions.
        /// Assigns each region a unique integer ID for connectivity tracking.
        /// </summary>
        private void ComputeFloorRegions()
        {
            // Cells are joined in 4 directions only. Ids run from 0 in hash-set order, so they are
            // not stable between calls.
            var dirs = new[] { new Point(0, -1), new Point(1, 0), new Point(0, 1), new Point(-1, 0) };
            foreach (var (floor, cells) in _floorCells)
            {
                var regionMap = new Dictionary<Point, int>();
                int nextRegionId = 0;
                foreach (var start in cells)
                {
                    if (regionMap.ContainsKey(start)) continue;
                    var queue = new Queue<Point>();
                    queue.Enqueue(start);
                    regionMap[start] = nextRegionId;
                    while (queue.Count > 0)
                    {
                        var p = queue.Dequeue();
                        foreach (var d in dirs)
                        {
                            var np = new Point(p.X + d.X, p.Y + d.Y);
                            if (!regionMap.ContainsKey(np) && cells.Contains(np))
                            {
                                regionMap[np] = nextRegionId;
                                queue.Enqueue(np);
                            }
                        }
                    }
                    nextRegionId++;
                }
                _floorRegionMap[floor] = regionMap;
            }
        }

        /// <summary>
        /// After BuildConnectivityGraph, ensure all connection cells are in walkable floor cells.
        /// Also recompute the region map so connection cells belong to floor regions.
        /// </summary>
        private void EnsureConnectionCellsWalkableAndRecomputeRegions()
        {
            bool anyAdded = false;
            foreach (var conn in _connections)
            {
                if (_floorCells.TryGetValue(conn.FromFloor, out var fromCells))
                {
                    if (fromCells.Add(conn.FromCell)) anyAdded = true;
                    // Also add to respecting doors since connections bypass locks
                    _floorCellsRespectingDoors.GetValueOrDefault(conn.FromFloor)?.Add(conn.FromCell);
                }
                if (_floorCells.TryGetValue(conn.ToFloor, out var toCells))
                {
                    if (toCells.Add(conn.ToCell)) anyAdded = true;
                    _floorCellsRespectingDoors.GetValueOrDefault(conn.ToFloor)?.Add(conn.ToCell);
                }
                else
                {
                    // Target floor may not have been analyzed
                    _floorCells[conn.ToFloor] = new HashSet<Point> { conn.ToCell };
                    _floorCellsRespectingDoors[conn.ToFloor] = new HashSet<Point> { conn.ToCell };
                    anyAdded = true;
                }
            }
            if (anyAdded)
            {
                // Recompute region maps to reflect newly added connection cells
                _floorRegionMap.Clear();
                ComputeFloorRegions();
            }
        }

        private void AnalyzeFloor(int floor, Dictionary<Vector2, Tile> tileMap,
            Dictionary<Vector2, Entity> doors, Dictionary<Vector2, Entity> blocks,
            List<Entity> entities)
        {
            var floorCells = new HashSet<Point>();
            var floorCellsRespectDoors = new HashSet<Point>();
            var lockedDoorsList = new List<(Point, AccessCardLevel)>();
            var entitiesByType = new Dictionary<string, List<Point>>();

            // Determine bounds
            var allPositions = tileMap.Keys.Concat(doors.Keys).Concat(blocks.Keys)
                .Concat(entities.Select(e => e.Position)).ToList();
            // An empty floor still gets empty entries in all four maps, so later lookups by floor
            // key find it.
            if (allPositions.Count == 0)
            {
                _floorCells[floor] = floorCells;
                _floorCellsRespectingDoors[floor] = floorCellsRespectDoors;
                _lockedDoors[floor] = lockedDoorsList;
                _entities[floor] = entitiesByType;
                return;
            }

            // Positions are world units divided by block size and truncated toward zero. Negative
            // world coordinates inside a cell therefore round toward zero instead of down.
            int minX = (int)(allPositions.Min(p => p.X) / _blockSize);
            int maxX = (int)(allPositions.Max(p => p.X) / _blockSize);
            int minY = (int)(allPositions.Min(p => p.Y) / _blockSize);
            int maxY = (int)(allPositions.Max(p => p.Y) / _blockSize);

            // Analyze entities
            var blocksMovementMap = new HashSet<Point>();
            foreach (var entity in entities)
            {
                // Entities are placed by the cell that contains their position. Several entities
                // of one type in the same cell all appear in the list.
                int ex = (int)(entity.Position.X / _blockSize);
                int ey = (int)(entity.Position.Y / _blockSize);
                var cell = new Point(ex, ey);

                if (!entitiesByType.ContainsKey(entity.EntityType))
                    entitiesByType[entity.EntityType] = new List<Point>();
                entitiesByType[entity.EntityType].Add(cell);

                var entityDef = Entities.GetEntity(entity.EntityType);
                if (entityDef?.BlocksMovement == true)
                {
                    blocksMovementMap.Add(cell);
                }
            }

            // Determine walkable cells
            for (int y = minY; y <= maxY; y++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    var pos = new Vector2(x * _blockSize, y * _blockSize);
                    var cell = new Point(x, y);

                    bool hasTile = tileMap.ContainsKey(pos);
                    bool hasBlock = blocks.ContainsKey(pos);
                    bool hasDoor = doors.ContainsKey(pos);
                    bool blockMoves = blocksMovementMap.Contains(cell);

                    // A cell is walkable when it has no tile and either no block or a PushBlock,
                    // and no movement-blocking entity sits on it. A pushable block is counted as
                    // passable ground for planning.
                    bool isWalkable = (!hasTile && (!hasBlock || (hasBlock && blocks.TryGetValue(pos, out var blk) && blk.EntityType == "PushBlock"))) && !blockMoves;

                    if (isWalkable)
                    {
                        floorCells.Add(cell);
                        if (!hasDoor)
                            floorCellsRespectDoors.Add(cell);
                    }

                    if (hasDoor)
                    {
                        var door = doors[pos];
                        // Every door cell goes into the ignore-locks set. Only doors with no card
                        // requirement, or one that does not parse, go into the respecting-doors
                        // set.
                        floorCells.Add(cell); // Doors are walkable (complete level counts)

                        string reqCard = door.data.ContainsKey("RequiredAccessCard")
                            ? (string)door.data["RequiredAccessCard"] : "";

                        // Parsing ignores case. An unrecognized card name makes the door count as
                        // unlocked rather than as blocked.
                        if (!string.IsNullOrEmpty(reqCard) && Enum.TryParse<AccessCardLevel>(reqCard, true, out var level))
                        {
                            lockedDoorsList.Add((cell, level));
                        }
                        else
                        {
                            floorCellsRespectDoors.Add(cell);
                        }
                    }
                }
            }

            // Also add entity-specific walkable cells (stairs, elevators, portals, etc.)
            // These don't have visible floor tiles but are walkable
            foreach (var entityType in new[] { "StairUp", "StairDown", "Elevator", "Teleportal", "ExitPortal", "FloorGap" })
            {
                if (entitiesByType.TryGetValue(entityType, out var positions))
                {
                    foreach (var pos in positions)
                    {
                        floorCells.Add(pos);
                        floorCellsRespectDoors.Add(pos);
                    }
                }
            }

            _floorCells[floor] = floorCells;
            _floorCellsRespectingDoors[floor] = floorCellsRespectDoors;
            _lockedDoors[floor] = lockedDoorsList;
            _entities[floor] = entitiesByType;
        }

        // =========================================================
        // PHASE 2: CONNECTIVITY GRAPH
        // =========================================================

        private void BuildConnectivityGraph()
        {
            _connections.Clear();
            var seen = new HashSet<string>();

            foreach (var floorKey in _floorCells.Keys)
            {
                if (!_entities.ContainsKey(floorKey)) continue;
                var floorEntities = _entities[floorKey];

                // Stairs — check adjacent floors for matching stair entities
                if (floorEntities.TryGetValue("StairUp", out var upStairs))
                {
                    foreach (var cell in upStairs)
                    {
                        int targetFloor = floorKey + 1;
                        if (_entities.ContainsKey(targetFloor) &&
                            _entities[targetFloor].TryGetValue("StairDown", out var downStairs))
                        {
                            // Find matching destination on target floor
                            var dest = downStairs.FirstOrDefault(s => s == cell);
                            // Point is a struct, so FirstOrDefault returns (0,0) when nothing
                            // matches. A real StairDown at cell (0,0) is treated as "no match"
                            // here and the nearest-stair fallback runs instead; the result is the
                            // same cell because (0,0) sorts first at distance 0.
                            if (dest == default && downStairs.Count > 0)
                            {
                                // Use nearest
                                dest = downStairs.OrderBy(s =>
                                    Math.Abs(s.X - cell.X) + Math.Abs(s.Y - cell.Y)).First();
                            }
                            // Reached only when downStairs is non-empty, because the
                            // FirstOrDefault/nearest step above leaves dest non-default whenever
                            // any stair exists. With an empty list the TryGetValue branch still
                            // wins, so the "assume traversable" branch below is skipped.
                            if (dest != default || downStairs.Count > 0)
                            {
                                // The downStairs[0] fallback only runs when the list is non-empty
                                // and dest is still (0,0). In that case (0,0) was the nearest
                                // stair, so both choices agree.
                                var arrivalCell = dest != default ? dest : downStairs[0];
                                var key = $"S:{floorKey},{cell.X},{cell.Y}->{targetFloor},{arrivalCell.X},{arrivalCell.Y}";
                                if (!seen.Contains(key))
                                {
                                    seen.Add(key);
                                    _connections.Add(new FloorConnection
                                    {
                                        FromFloor = floorKey, FromCell = cell,
                                        ToFloor = targetFloor, ToCell = arrivalCell,
                                        Type = TransitionType.Stair
                                    });

                                    // Also add reverse connection (spawning on target floor, going down to this floor)
                                    var reverseKey = $"S:{targetFloor},{arrivalCell.X},{arrivalCell.Y}->{floorKey},{cell.X},{cell.Y}";
                                    if (!seen.Contains(reverseKey))
                                    {
                                        seen.Add(reverseKey);
                                        _connections.Add(new FloorConnection
                                        {
                                            FromFloor = targetFloor, FromCell = arrivalCell,
                                            ToFloor = floorKey, ToCell = cell,
                                            Type = TransitionType.Stair
                                        });
                                    }
                                }
                            }
                        }
                        else if (_floorCells.ContainsKey(targetFloor))
                        {
                            // No matching stair entity on target floor — assume traversable
                            var key = $"S:{floorKey},{cell.X},{cell.Y}->{targetFloor},{cell.X},{cell.Y}";
                            if (!seen.Contains(key))
                            {
                                seen.Add(key);
                                _connections.Add(new FloorConnection
                                {
                                    FromFloor = floorKey, FromCell = cell,
                                    ToFloor = targetFloor, ToCell = cell,
                                    Type = TransitionType.Stair
                                });

                                // Also add reverse connection for target floor → current floor
                                var reverseKey = $"S:{targetFloor},{cell.X},{cell.Y}->{floorKey},{cell.X},{cell.Y}";
                                if (!seen.Contains(reverseKey))
                                {
                                    seen.Add(reverseKey);
                                    _connections.Add(new FloorConnection
                                    {
                                        FromFloor = targetFloor, FromCell = cell,
                                        ToFloor = floorKey, ToCell = cell,
                                        Type = TransitionType.Stair
                                    });
                                }
                            }
                        }
                    }
                }

                if (floorEntities.TryGetValue("StairDown", out var downStairsEntities))
                {
                    foreach (var cell in downStairsEntities)
                    {
                        int targetFloor = floorKey - 1;
                        if (targetFloor >= 0)
                        {
                            // This key uses the same format as the reverse keys added while
                            // handling StairUp on the lower floor. A stair pair already linked
                            // from below is therefore skipped here and not added twice.
                            var key = $"S:{floorKey},{cell.X},{cell.Y}->{targetFloor},{cell.X},{cell.Y}";
                            if (!seen.Contains(key))
                            {
                                // Check if target floor has matching StairUp
                                if (_entities.ContainsKey(targetFloor) &&
                                    _entities[targetFloor].TryGetValue("StairUp", out var upOnLower))
                                {
                                    var dest = upOnLower.FirstOrDefault(s => s == cell);
                                    // Same (0,0) sentinel caveat as the StairUp branch: a real
                                    // StairUp at (0,0) goes through the nearest-distance search,
                                    // and that search picks it again.
                                    if (dest == default && upOnLower.Count > 0)
                                        dest = upOnLower.OrderBy(s =>
                                            Math.Abs(s.X - cell.X) + Math.Abs(s.Y - cell.Y)).First();
                                    if (dest != default || upOnLower.Count > 0)
                                    {
                                        var arrivalCell = dest != default ? dest : upOnLower[0];
                                        var key2 = $"S:{floorKey},{cell.X},{cell.Y}->{targetFloor},{arrivalCell.X},{arrivalCell.Y}";
                                        if (!seen.Contains(key2))
                                        {
                                            seen.Add(key2);
                                            _connections.Add(new FloorConnection
                                            {
                                                FromFloor = floorKey, FromCell = cell,
                                                ToFloor = targetFloor, ToCell = arrivalCell,
                                                Type = TransitionType.Stair
                                            });
                                            // Add reverse: lower floor → upper floor
                                            var reverseKey = $"S:{targetFloor},{arrivalCell.X},{arrivalCell.Y}->{floorKey},{cell.X},{cell.Y}";
                                            if (!seen.Contains(reverseKey))
                                            {
                                                seen.Add(reverseKey);
                                                _connections.Add(new FloorConnection
                                                {
                                                    FromFloor = targetFloor, FromCell = arrivalCell,
                                                    ToFloor = floorKey, ToCell = cell,
                                                    Type = TransitionType.Stair
                                                });
                                            }
                                        }
                                    }
                                }
                                else if (_floorCells.ContainsKey(targetFloor) && seen.Add(key))
                                {
                                    _connections.Add(new FloorConnection
                                    {
                                        FromFloor = floorKey, FromCell = cell,
                                        ToFloor = targetFloor, ToCell = cell,
                                        Type = TransitionType.Stair
                                    });
                                    // Add reverse
                                    var reverseKey = $"S:{targetFloor},{cell.X},{cell.Y}->{floorKey},{cell.X},{cell.Y}";
                                    if (!seen.Contains(reverseKey))
                                    {
                                        seen.Add(reverseKey);
                                        _connections.Add(new FloorConnection
                                        {
                                            FromFloor = targetFloor, FromCell = cell,
                                            ToFloor = floorKey, ToCell = cell,
                                            Type = TransitionType.Stair
                                        });
                                    }
                                }
                            }
                        }
                    }
                }

                // Elevators
                if (floorEntities.TryGetValue("Elevator", out var elevators))
                {
                    // Get elevator entities from game to check floor range
                    foreach (var cell in elevators)
                    {
                        var elevEntity = GetElevatorEntityAtCell(floorKey, cell);
                        if (elevEntity != null)
                        {
                            // These casts unbox directly to int, so MinFloor and MaxFloor must be
                            // stored as boxed ints. A stored long or double throws
                            // InvalidCastException here.
                            int minF = (int)(elevEntity.data["MinFloor"]);
                            int maxF = (int)(elevEntity.data["MaxFloor"]);
                            // Each elevator adds a pair of edges for every other floor in its
                            // range, and the seen set is not used. An elevator listed on several
                            // floors therefore produces duplicate edges. FindFloorRoute tolerates
                            // this because it tracks visited (floor, region) states.
                            for (int f = minF; f <= maxF; f++)
                            {
                                if (f != floorKey)
                                {
                                    // Bidirectional-ish: elevator goes from this floor to any pair floor
                                    _connections.Add(new FloorConnection
                                    {
                                        FromFloor = floorKey, FromCell = cell,
                                        ToFloor = f, ToCell = cell,
                                        Type = TransitionType.Elevator
                                    });
                                    _connections.Add(new FloorConnection
                                    {
                                        FromFloor = f, FromCell = cell,
                                        ToFloor = floorKey, ToCell = cell,
                                        Type = TransitionType.Elevator
                                    });
                                }
                            }
                        }
                    }
                }

                // Teleportals
                if (floorEntities.TryGetValue("Teleportal", out var teleportals))
                {
                    foreach (var cell in teleportals)
                    {
                        var tpEntity = GetTeleportalEntityAtCell(floorKey, cell);
                        if (tpEntity != null)
                        {
                            // DestFloor is unboxed straight to int, while DestX and DestY go
                            // through Convert and accept any numeric type. A missing value becomes
                            // -1, and the check below drops the link.
                            int destFloor = tpEntity.data.ContainsKey("DestFloor") ? (int)tpEntity.data["DestFloor"] : -1;
                            double dx = tpEntity.data.ContainsKey("DestX") ? Convert.ToDouble(tpEntity.data["DestX"]) : -1;
                            double dy = tpEntity.data.ContainsKey("DestY") ? Convert.ToDouble(tpEntity.data["DestY"]) : -1;
                            if (destFloor >= 0 && dx >= 0 && dy >= 0)
                            {
                                // Destination coordinates are world units and are turned into a
                                // cell the same way entity positions are, by truncating division
                                // by block size. For example, DestX 96 with block size 32 gives
                                // cell X 3.
                                var destCell = new Point((int)(dx / _blockSize), (int)(dy / _blockSize));
                                // Teleportal links are one-way, and no reverse edge is added. The
                                // route BFS can only use them in the direction they point.
                                _connections.Add(new FloorConnection
                                {
                                    FromFloor = floorKey, FromCell = cell,
                                    ToFloor = destFloor, ToCell = destCell,
                                    Type = TransitionType.Teleportal
                                });
                            }
                        }
                    }
                }
            }

            // Floor gap connections (single linear gaps)
            foreach (var floorKey in _floorCells.Keys)
            {
                if (_entities.ContainsKey(floorKey) && _entities[floorKey].TryGetValue("FloorGap", out var gapCells))
                {
                    foreach (var cell in gapCells)
                    {
                        // Floor gap leads down to floor-1
                        int targetFloor = floorKey - 1;
                        // Keep falling through stacked gaps at the same cell (floor gap is linear)
                        while (targetFloor >= 0)
                        {
                            if (targetFloor > 0 && _entities.ContainsKey(targetFloor) && _entities[targetFloor].TryGetValue("FloorGap", out var tgtGaps) && tgtGaps.Contains(cell))
                            {
                                targetFloor--;
                                continue;
                            }
                            break;
                        }

                        // Gaps fall only downward, so these edges are never reversed. The target
                        // floor must have been analyzed; otherwise the gap adds no connection.
                        if (targetFloor >= 0 && _floorCells.ContainsKey(targetFloor) && targetFloor != floorKey)
                        {
                            var key = $"FG:{floorKey},{cell.X},{cell.Y}->{targetFloor},{cell.X},{cell.Y}";
                            if (!seen.Contains(key))
                            {
                                seen.Add(key);
                                _connections.Add(new FloorConnection
                                {
                                    FromFloor = floorKey, FromCell = cell,
                                    ToFloor = targetFloor, ToCell = cell,
                                    Type = TransitionType.FloorGap
                                });
                            }
                        }
                    }
                }
            }

            // Ensure all connection cells are walkable in their floors (critical for flood-fill region maps)
            EnsureConnectionCellsWalkableAndRecomputeRegions();
        }

        // =========================================================
        // PHASE 3: FIND EXIT & ROUTING
        // =========================================================

        private (int floor, Point cell)? FindExit()
        {
            foreach (var floorKey in _entities.Keys)
            {
                if (_entities[floorKey].TryGetValue("ExitPortal", out var exitCells) && exitCells.Count > 0)
                {
                    return (floorKey, exitCells[0]);
                }
            }
            return null;
        }

        private List<(int floor, Point cell)> FindAllExits()
        {
            var exits = new List<(int floor, Point cell)>();
            foreach (var floorKey in _entities.Keys)
            {
                if (_entities[floorKey].TryGetValue("ExitPortal", out var exitCells))
                {
                    foreach (var cell in exitCells)
                        exits.Add((floorKey, cell));
                }
            }
            return exits;
        }

        /// <summary>
        /// BFS through the floor connectivity graph to find route from spawn to exit.
        /// Uses flood-fill connectivity: only switches floors to regions connected to the current floor region.
        /// Returns a list of route hops with floor + cell info + region-aware transition points.
        /// </summary>
        private List<RouteHop>? FindFloorRoute(int spawnFloor, Point spawnCell, int exitFloor, Point exitCell)
        {
            // First check: can we reach exit on the same floor?
            if (spawnFloor == exitFloor && _floorCells.GetValueOrDefault(spawnFloor) != null)
            {
                // If spawn and exit are on the same floor, just return exit directly —
                // subsequent CanReach/plan-building calls handle lock resolution.
                if (CanReach(spawnFloor, spawnCell, exitCell, ignoreLocks: true))
                {
                    return new List<RouteHop>
                    {
                        new RouteHop { Floor = spawnFloor, TargetCell = exitCell, TransitionType = TransitionType.Exit }
                    };
                }
            }

            // Routing works on (floor, region) states, not cells. Two transitions in the same
            // region lead to the same state, and only the first one dequeued is kept.
            int spawnRegion = GetRegionId(spawnFloor, spawnCell);
            if (spawnRegion < 0) return null;

            // This can be -1 when the exit cell has no region. The exit test below then never
            // matches, and the search ends with null unless the same-floor shortcut above
            // succeeded.
            int exitRegion = GetRegionId(exitFloor, exitCell);

            var queue = new Queue<(int floor, int region, Point pos, List<RouteHop> route)>();
            var visited = new HashSet<(int floor, int region)>();

            queue.Enqueue((spawnFloor, spawnRegion, spawnCell, new List<RouteHop>()));
            visited.Add((spawnFloor, spawnRegion));

            while (queue.Count > 0)
            {
                var (currentFloor, currentRegion, currentCell, route) = queue.Dequeue();

                // Check exit (matching region on exit floor)
                if (currentFloor == exitFloor && currentRegion == exitRegion && exitRegion >= 0)
                {
                    // Done — just add exit hop
                    var newRoute = new List<RouteHop>(route);
                    newRoute.Add(new RouteHop
                    {
                        Floor = exitFloor,
                        TargetCell = exitCell,
                        TransitionType = TransitionType.Exit
                    });
                    return newRoute;
                }

                // Explore connections — only those leading from this specific region
                foreach (var conn in _connections.Where(c => c.FromFloor == currentFloor))
                {
                    int connFromRegion = GetRegionId(currentFloor, conn.FromCell);
                    // Edges are filtered by the region of their source cell. A stair in another
                    // disconnected part of the same floor is not usable from here.
                    if (connFromRegion != currentRegion) continue; // connection is in a different region

                    int connToRegion = GetRegionId(conn.ToFloor, conn.ToCell);
                    if (connToRegion < 0) continue;

                    // A state is marked visited when it is enqueued, not when it is dequeued. This
                    // gives the first-found, fewest-hop route to each (floor, region).
                    var stateKey = (conn.ToFloor, connToRegion);
                    if (visited.Contains(stateKey)) continue;
                    visited.Add(stateKey);

                    var newRoute = new List<RouteHop>(route);
                    newRoute.Add(new RouteHop
                    {
                        Floor = currentFloor,
                        TargetCell = conn.FromCell, // Go to the connection point
                        NextFloor = conn.ToFloor,
                        ArrivalCell = conn.ToCell,
                        TransitionType = conn.Type
                    });

                    queue.Enqueue((conn.ToFloor, connToRegion, conn.ToCell, newRoute));
                }
            }

            return null; // No route found
        }

        /// <summary>
        /// Get the flood-fill region ID for a cell on a given floor.
        /// Returns -1 if the cell is not in any known walkable region.
        /// </summary>
        private int GetRegionId(int floor, Point cell)
        {
            if (_floorRegionMap.TryGetValue(floor, out var map) && map.TryGetValue(cell, out int id))
                return id;
            return -1;
        }

        // =========================================================
        // PHASE 4: SOLUTION STEP CONSTRUCTION
        // =========================================================

        /// <summary>
        /// Build ordered solution steps from the route.
        /// CRITICAL: For each hop, when a locked door (AccessCardDoor) blocks the path,
        /// the door does NOT appear in the BFS graph (it's excluded from floorCellsRespectingDoors).
        /// We need to detect this case and add access card pickup steps before the door.
        /// Also handles access card item pickup steps on the same floor.
        /// </summary>
        private List<SolutionStep> BuildSolutionSteps(List<RouteHop> route,
            int spawnFloor, Point spawnCell, int exitFloor, Point exitCell)
        {
            var steps = new List<SolutionStep>();
            var acquiredKeys = new HashSet<AccessCardLevel>();

            // Tracks where the player stands at the start of each hop. Key resolution and item
            // search for that hop begin from here.
            Point previousCell = spawnCell;

            foreach (var hop in route)
            {
                // Check if this hop requires a locked door that's blocking the path
                // We need to find what's BEFORE the target cell — a locked door
                var requiredKeys = ResolveKeyDependencyChain(hop.Floor, previousCell, hop.TargetCell, acquiredKeys);

                if (requiredKeys != null && requiredKeys.Count > 0)
                {
                    // Must pick up items in order
                    foreach (var neededLevel in requiredKeys)
                    {
                        if (!acquiredKeys.Contains(neededLevel))
                        {
                            var keyLoc = FindAccessCardLocation(neededLevel);
                            if (keyLoc != null)
                            {
                                var (keyFloor, keyCell) = keyLoc.Value;
                                if (keyFloor != hop.Floor)
                                {
                                    // Key is on a different floor — add navigation TO key floor, then back
                                    var keyRoute = FindFloorRoute(hop.Floor, previousCell, keyFloor, keyCell);
                                    if (keyRoute != null)
                                    {
                                        foreach (var keyHop in keyRoute)
                                        {
                                            if (keyHop.TransitionType == TransitionType.Exit)
                                            {
                                                steps.Add(new SolutionStep
                                                {
                                                    Type = SolutionStepType.PickupItem,
                                                    Floor = keyHop.Floor,
                                                    TargetCell = keyHop.TargetCell,
                                                    Description = $"Pick up {neededLevel} access card"
                                                });
                                            }
                                            else
                                            {
                                                steps.Add(new SolutionStep
                                                {
                                                    Type = SolutionStepType.NavigateToTransition,
                                                    Floor = keyHop.Floor,
                                                    TargetCell = keyHop.TargetCell,
                                                    NextFloor = keyHop.NextFloor,
                                                    TransitionType = keyHop.TransitionType,
                                                    Description = $"Take {keyHop.TransitionType} to floor {keyHop.NextFloor}"
                                                });
                                            }
                                        }

                                        // Continue from key location
                                        var backRoute = FindFloorRoute(keyFloor, keyCell, hop.Floor, previousCell);
                                        if (backRoute != null)
                                        {
                                            foreach (var backHop in backRoute)
                                            {
                                                if (backHop.TransitionType != TransitionType.Exit)
                                                {
                                                    steps.Add(new SolutionStep
                                                    {
                                                        Type = SolutionStepType.NavigateToTransition,
                                                        Floor = backHop.Floor,
                                                        TargetCell = backHop.TargetCell,
                                                        NextFloor = backHop.NextFloor,
                                                        TransitionType = backHop.TransitionType,
                                                        Description = $"Return: take {backHop.TransitionType} to floor {backHop.NextFloor}"
                                                    });
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Key is on the same floor — just add pickup step
                                    if (CanReachWithKeys(hop.Floor, previousCell, keyCell, acquiredKeys))
                                    {
                                        steps.Add(new SolutionStep
                                        {
                                            Type = SolutionStepType.PickupItem,
                                            Floor = keyFloor,
                                            TargetCell = keyCell,
                                            Description = $"Pick up {neededLevel} access card at ({keyCell.X},{keyCell.Y})"
                                        });
                                    }
                                    else
                                    {
                                        // If not directly reachable, might need to get the key via a route
                                        steps.Add(new SolutionStep
                                        {
                                            Type = SolutionStepType.PickupItem,
                                            Floor = keyFloor,
                                            TargetCell = keyCell,
                                            Description = $"Pick up {neededLevel} access card at ({keyCell.X},{keyCell.Y}) (via unlocked path)"
                                        });
                                    }
                                }
                                
                                // The key is marked as held even when no pickup step could be
                                // added because the route to it was missing. Later hops are then
                                // planned as if the key were in hand.
                                acquiredKeys.Add(neededLevel);
                                
                                // Add the locked door BEFORE the current target cell
                                var lockedDoorPos = FindLockedDoorOnPath(hop.Floor, previousCell, hop.TargetCell, neededLevel);
                                if (lockedDoorPos != null)
                                {
                                    steps.Add(new SolutionStep
                                    {
                                        Type = SolutionStepType.OpenLockedDoor,
                                        Floor = hop.Floor,
                                        TargetCell = lockedDoorPos.Value,
                                        Description = $"Open {neededLevel} locked door"
                                    });
                                }
                            }
                        }
                    }
                }

                // Check for item box pickup along the way (quest items, nuts, etc.)
                var boxPositions = FindItemBoxesOnFloor(hop.Floor, previousCell, hop.TargetCell);
                foreach (var boxPos in boxPositions)
                {
                    steps.Add(new SolutionStep
                    {
                        Type = SolutionStepType.PickupItem,
                        Floor = hop.Floor,
                        TargetCell = boxPos,
                        Description = $"Pick up items at ({boxPos.X},{boxPos.Y})"
                    });
                }

                // Navigate to transition or exit
                if (hop.TransitionType == TransitionType.Exit)
                {
                    steps.Add(new SolutionStep
                    {
                        Type = SolutionStepType.ReachExit,
                        Floor = hop.Floor,
                        TargetCell = hop.TargetCell,
                        Description = $"Reach the exit portal"
                    });
                }
                else
                {
                    steps.Add(new SolutionStep
                    {
                        Type = SolutionStepType.NavigateToTransition,
                        Floor = hop.Floor,
                        TargetCell = hop.TargetCell,
                        NextFloor = hop.NextFloor,
                        TransitionType = hop.TransitionType,
                        Description = $"Take {hop.TransitionType} at ({hop.TargetCell.X},{hop.TargetCell.Y}) to floor {hop.NextFloor}"
                    });
                }

                // Update spawn cell for next hop: use ArrivalCell (where transition placed us)
                // If no ArrivalCell was set (e.g., Exit), use TargetCell as fallback
                previousCell = hop.ArrivalCell != default(Point) ? hop.ArrivalCell : hop.TargetCell;
            }

            return steps;
        }

        // =========================================================
        // HELPER METHODS
        // =========================================================

        /// <summary>
        /// BFS reachability check: can we walk from 'from' to 'to' on the same floor?
        /// If ignoreLocks is false, locked doors block the path.
        /// </summary>
        private bool CanReach(int floor, Point from, Point to, bool ignoreLocks)
        {
            // ignoreLocks picks between the set that includes locked door cells and the set that
            // excludes them. Both sets hold the same cells otherwise.
            var cells = ignoreLocks
                ? _floorCells.GetValueOrDefault(floor)
                : _floorCellsRespectingDoors.GetValueOrDefault(floor);

            if (cells == null) return false;
            // Both endpoints must be walkable. An unwalkable spawn or target gives false rather
            // than a path that merely starts there.
            if (!cells.Contains(from) || !cells.Contains(to)) return false;

            var queue = new Queue<Point>();
            var visited = new HashSet<Point>();
            queue.Enqueue(from);
            visited.Add(from);

            var dirs = new[] { new Point(0, -1), new Point(1, 0), new Point(0, 1), new Point(-1, 0) };

            while (queue.Count > 0)
            {
                var p = queue.Dequeue();
                if (p == to) return true;

                foreach (var d in dirs)
                {
                    var np = new Point(p.X + d.X, p.Y + d.Y);
                    if (!visited.Contains(np) && cells.Contains(np))
                    {
                        visited.Add(np);
                        queue.Enqueue(np);
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Check if a locked door on this floor needs a key we don't have to reach the target.
        /// Returns the required level, or null if no keys are needed.
        /// </summary>
        private AccessCardLevel? FindRequiredKeyForPath(int floor, Point from, Point to, HashSet<AccessCardLevel> alreadyHave)
        {
            if (!_lockedDoors.ContainsKey(floor)) return null;

            // First check: can we reach without any locks?
            if (CanReach(floor, from, to, ignoreLocks: false))
                return null;

            // Try unlocking each locked door one at a time to see which one blocks the path
            foreach (var (doorPos, level) in _lockedDoors[floor])
            {
                if (alreadyHave.Contains(level)) continue;

                // Temporarily treat this locked door as walkable and check if it unlocks the path
                var cellsWithDoorOpen = new HashSet<Point>(_floorCellsRespectingDoors[floor]);
                cellsWithDoorOpen.Add(doorPos);

                if (BfsReachable(cellsWithDoorOpen, from, to))
                    return level;
            }

            // Fallback: just return the first lock level on the floor we don't have yet
            foreach (var (doorPos, level) in _lockedDoors[floor])
            {
                if (!alreadyHave.Contains(level))
                    return level;
            }

            return null;
        }

        /// <summary>
        /// Find the locked door position on the path between two cells.
        /// </summary>
        private Point? FindLockedDoorOnPath(int floor, Point from, Point to, AccessCardLevel level)
        {
            if (!_lockedDoors.ContainsKey(floor)) return null;

            // Returns the first door in list order with the given level, whatever from and to are.
            foreach (var (pos, doorLevel) in _lockedDoors[floor])
            {
                if (doorLevel == level)
                {
                    // First door on this floor with the matching level
                    return pos;
                }
            }
            return null;
        }

        /// <summary>
        /// Find where an access card pickup is located on the map.
        /// Searches the item box data of all floors.
        /// Returns the floor number and cell position of the card pickup.
        /// </summary>
        private (int floor, Point cell)? FindAccessCardLocation(AccessCardLevel level)
        {
            // Returns the first box in GetAllBoxStates order that holds a matching card. When
            // several cards share a level, the others are never considered.
            foreach (var (floor, cellX, cellY, contents) in Game.ItemBoxes.GetAllBoxStates())
            {
                foreach (var item in contents)
                {
                    if (item is AccessCardItem card && card.AccessLevel == level)
                        return (floor, new Point(cellX, cellY));
                }
            }
            return null;
        }

        /// <summary>
        /// Find item boxes on a floor that are reachable from the 'from' cell.
        /// Uses actual item box data from Game.ItemBoxes, not TileMap entity positions.
        /// Only returns boxes that still have items (consumed boxes aren't included).
        /// Sorted by distance from 'from' cell (nearest first) for efficient bot pickup.
        /// </summary>
        private List<Point> FindItemBoxesOnFloor(int floor, Point from, Point to)
        {
            var result = new List<Point>();
            foreach (var (boxFloor, cellX, cellY, contents) in Game.ItemBoxes.GetAllBoxStates())
            {
                if (boxFloor != floor || contents.Count == 0)
                    continue; // Box consumed or empty

                Point cell = new Point(cellX, cellY);
                // Check if the box is on a walkable path segment
                if (_floorCells.GetValueOrDefault(floor)?.Contains(cell) == true &&
                    CanReach(floor, from, cell, ignoreLocks: true))
                {
                    result.Add(cell);
                }
            }
            result.Sort((a, b) =>
            {
                int da = Math.Abs(a.X - from.X) + Math.Abs(a.Y - from.Y);
                int db = Math.Abs(b.X - from.X) + Math.Abs(b.Y - from.Y);
                return da.CompareTo(db);
            });
            return result;
        }

        /// <summary>
        /// BFS reachability on a given set of walkable cells.
        /// </summary>
        private bool BfsReachable(HashSet<Point> cells, Point from, Point to)
        {
            // Both endpoints must be in the set, or the search returns false at once.
            if (!cells.Contains(from) || !cells.Contains(to)) return false;

            var queue = new Queue<Point>();
            var visited = new HashSet<Point>();
            queue.Enqueue(from);
            visited.Add(from);

            var dirs = new[] { new Point(0, -1), new Point(1, 0), new Point(0, 1), new Point(-1, 0) };
            while (queue.Count > 0)
            {
                var p = queue.Dequeue();
                if (p == to) return true;
                foreach (var d in dirs)
                {
                    var np = new Point(p.X + d.X, p.Y + d.Y);
                    if (!visited.Contains(np) && cells.Contains(np))
                    {
                        visited.Add(np);
                        queue.Enqueue(np);
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Check if a destination is reachable from a starting position, respecting locks except those
        /// that require keys we've already acquired.
        /// </summary>
        private bool CanReachWithKeys(int floor, Point from, Point to, HashSet<AccessCardLevel> acquiredKeys)
        {
            // Build walkable cells from respecting doors
            var walkableCells = new HashSet<Point>(_floorCellsRespectingDoors.GetValueOrDefault(floor) ?? new HashSet<Point>());

            // Add locked doors that we have keys for
            if (_lockedDoors.TryGetValue(floor, out var lockedDoors))
            {
                foreach (var (doorPos, level) in lockedDoors)
                {
                    if (acquiredKeys.Contains(level))
                        walkableCells.Add(doorPos);
                }
            }

            return BfsReachable(walkableCells, from, to);
        }

        /// <summary>
        /// Build walkable cells for a floor respecting ONLY acquired keys.
        /// This is used for key-dependency-aware pathfinding.
        /// </summary>
        private HashSet<Point> GetWalkableCellsWithKeys(int floor, HashSet<AccessCardLevel> acquiredKeys)
        {
            var walkable = new HashSet<Point>(_floorCellsRespectingDoors.GetValueOrDefault(floor) ?? new HashSet<Point>());
            if (_lockedDoors.TryGetValue(floor, out var lockedDoors))
            {
                foreach (var (doorPos, level) in lockedDoors)
                {
                    if (acquiredKeys.Contains(level))
                        walkable.Add(doorPos);
                }
            }
            return walkable;
        }

        /// <summary>
        /// Resolve a dependency chain of keys required to reach a target on a floor.
        /// Supports multi-depth chains (e.g., level2 → level3 → level x → target).
        /// </summary>
        private List<AccessCardLevel>? ResolveKeyDependencyChain(
            int floor, Point from, Point targetCell,
            HashSet<AccessCardLevel> currentKeys, int maxDepth = 10)
        {
            var result = new List<AccessCardLevel>();
            // The recursion adds keys to workingKeys, so it gets a copy. The caller's set of
            // acquired keys is never changed here.
            var workingKeys = new HashSet<AccessCardLevel>(currentKeys);
            var resolving = new HashSet<AccessCardLevel>();
            
            // On success the result lists keys in pickup order. Keys needed to reach a key come
            // before that key, so the list can be walked in order.
            if (!ResolveChainRecursive(floor, from, targetCell, workingKeys, resolving, result, maxDepth))
                return null;
            
            return result;
        }

        /// <summary>
        /// Recursive helper that resolves a key dependency chain.
        /// workingKeys = keys already in possession (cumulative across recursion).
        /// resolving = keys currently being resolved (cycle detection).
        /// </summary>
        private bool ResolveChainRecursive(
            int floor, Point from, Point targetCell,
            HashSet<AccessCardLevel> workingKeys,
            HashSet<AccessCardLevel> resolving,
            List<AccessCardLevel> result,
            int remainingDepth)
        {
            // The depth limit bounds how far the chain of keys-to-reach-keys is followed. When it
            // runs out, that branch fails instead of recursing further.
            if (remainingDepth <= 0)
                return false;

            // Can we already reach the target with current keys (+ intermediate keys)?
            if (CanReachWithKeys(floor, from, targetCell, workingKeys))
                return true;

            // Look for a locked door we should try to unlock
            if (!_lockedDoors.ContainsKey(floor))
                return false;

            foreach (var (doorPos, level) in _lockedDoors[floor])
            {
                // Skipping levels being resolved breaks cycles, such as key A being behind door B
                // while key B is behind door A.
                if (workingKeys.Contains(level) || resolving.Contains(level))
                    continue;

                // This is an unmet key dependency — check if unlocking it gets us closer
                var tempKeys = new HashSet<AccessCardLevel>(workingKeys);
                tempKeys.Add(level); // assume we have this key
                // A door is only pursued if its key alone would complete the path. Doors that help
                // only together with another missing key are never tried.
                if (CanReachWithKeys(floor, from, targetCell, tempKeys))
                {
                    // This key would help — can we obtain it?
                    var keyLoc = FindAccessCardLocation(level);
                    if (keyLoc == null)
                        return false; // Key doesn't exist

                    var (keyFloor, keyCell) = keyLoc.Value;

                    resolving.Add(level);

                    if (keyFloor == floor)
                    {
                        // Key on same floor — recursively resolve keys needed to reach the key
                        if (!CanReachWithKeys(floor, from, keyCell, workingKeys))
                        {
                            var sub = new List<AccessCardLevel>();
                            // This call passes workingKeys directly, not a copy. Keys added in a
                            // failed sub-branch stay in the set even though the branch is
                            // abandoned.
                            if (!ResolveChainRecursive(floor, from, keyCell, workingKeys, resolving, sub, remainingDepth - 1))
                            {
                                resolving.Remove(level);
                                continue; // This sub-resolution failed, try next key
                            }
                            // Add intermediate keys in correct order
                            foreach (var sk in sub)
                            {
                                if (!result.Contains(sk))
                                {
                                    result.Add(sk);
                                    workingKeys.Add(sk);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Key on different floor
                        var keyRoute = FindFloorRoute(floor, from, keyFloor, keyCell);
                        if (keyRoute == null)
                        {
                            resolving.Remove(level);
                            continue; // Can't reach this floor at all
                        }
                    }

                    // Add this key and continue checking if target is now reachable
                    result.Add(level);
                    workingKeys.Add(level);
                    resolving.Remove(level);

                    if (CanReachWithKeys(floor, from, targetCell, workingKeys))
                        return true;
                }
            }

            // Reached after every candidate door has been tried. It succeeds only if the keys
            // gathered along the way now open a path.
            return CanReachWithKeys(floor, from, targetCell, workingKeys);
        }

        private Entity? GetElevatorEntityAtCell(int floor, Point cell)
        {
            // The floor argument is not used. The first elevator in _refGame.Elevators at this
            // cell position is returned, whichever floor it is on.
            foreach (var e in _refGame.Elevators)
            {
                int eX = (int)(e.Position.X / _blockSize);
                int eY = (int)(e.Position.Y / _blockSize);
                if (eX == cell.X && eY == cell.Y)
                    return e;
            }
            return null;
        }

        private Entity? GetTeleportalEntityAtCell(int floor, Point cell)
        {
            List<Entity>? floorEntities;
            // The current floor's entities live on the game itself; other floors come from stored
            // floor data. A floor with no data gives null.
            if (floor == _refGame.CurrentFloor)
                floorEntities = _refGame.GameEntities;
            else
            {
                var fd = _refGame.GetFloorData(floor);
                if (fd == null) return null;
                floorEntities = fd.GameEntities;
            }
            foreach (var e in floorEntities)
            {
                if (e.EntityType != "Teleportal") continue;
                int eX = (int)(e.Position.X / _blockSize);
                int eY = (int)(e.Position.Y / _blockSize);
                if (eX == cell.X && eY == cell.Y)
                    return e;
            }
            return null;
        }
    }
}
