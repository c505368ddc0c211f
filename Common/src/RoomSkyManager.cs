using System.Collections.Generic;
using System.Drawing;

namespace Common
{
    public class RoomSkyManager
    {
        // room index → sky texture for spawn-only outdoor rooms (no per-cell map).
        // The per-cell data lives in _floorCellSkyMaps / _floorSkyGrids.
        private readonly Dictionary<Vector2, string> roomSkyMap = new Dictionary<Vector2, string>();

        // floor → sparse cell→sky-texture map (only cells that differ from default)
        private readonly Dictionary<int, Dictionary<(int x, int y), string>> _floorCellSkyMaps = new Dictionary<int, Dictionary<(int x, int y), string>>();

        // floor → dense spatial index built on demand from _floorCellSkyMaps. Lets the
        // per-cell renderer lookup do an O(1) bounded-array read instead of several
        // Dictionary probes per cell.
        private readonly Dictionary<int, SkyGrid> _floorSkyGrids = new Dictionary<int, SkyGrid>();

        // Per-floor cell sets (dense bool-mask blocks; same interface as HashSet).
        private readonly CellMask _stairUpCells = new CellMask();
        private readonly CellMask _stairDownCells = new CellMask();
        private readonly CellMask _floorGapCells = new CellMask();
        private readonly CellMask _ceilingGapCells = new CellMask();

        // Floors whose stair registration has run.
        private readonly HashSet<int> _registeredFloors = new HashSet<int>();

        // Dense bool table mirroring _registeredFloors — array[floor] = true if registered.
        // Rebuilt whenever a new floor is registered. Lets IsFloorRegistered() in the
        // per-cell sky lookup avoid HashSet probes per cell.
        private bool[] _registeredFloorFlags = System.Array.Empty<bool>();

        // Cells where the ceiling texture is suppressed.
        private readonly CellMask _sealedCeilingCells = new CellMask();

        // floor → set of cells that have map content (registered tile positions).
        // Used to distinguish registered-but-empty cells from unregistered cells.
        private readonly CellMask _floorContentCells = new CellMask();

        // Elevator entity tracking for shaft visibility
        private readonly Dictionary<(int, int), List<Entity>> _elevatorsByCell = new Dictionary<(int, int), List<Entity>>();
        private List<Entity>[] _elevatorGrid = System.Array.Empty<List<Entity>>();
        private int _elevMinX, _elevMinY, _elevWidth, _elevHeight;
        private double _blockSize = 64.0;
        private IReadOnlyList<Entity> _elevators;

        // Pack the per-floor HashSet lookup into a dense bool table when a new floor is
        // registered (rare event) so the per-cell sky renderer doesn't pay HashSet.Contains
        // probes per floor per cell.
        private void RebuildRegisteredFloorFlags()
        {
            int maxFloor = -1;
            foreach (int f in _registeredFloors)
                if (f > maxFloor) maxFloor = f;
            // The array has maxFloor + 2 entries so it always has at least one slot, even when the
            // set is empty and maxFloor is -1. Floors {0,2} give length 4: [T,F,T,F].
            var arr = new bool[maxFloor + 2];
            foreach (int f in _registeredFloors)
                if (f >= 0) arr[f] = true;
            _registeredFloorFlags = arr;
        }

        private bool IsFloorRegistered(int floor)
        {
            var arr = _registeredFloorFlags;
            // The uint cast also rejects negative floors in the same comparison.
            return (uint)floor < (uint)arr.Length && arr[floor];
        }

        // Resolves the cached SkyGrid for a floor, building it on demand from the
        // sparse cell map. Returns null if the floor has no sparse map registered.
        private SkyGrid GetSkyGrid(int floor)
        {
            // The cached grid stays valid until LoadSkyMap replaces this floor's map and removes
            // it.
            if (_floorSkyGrids.TryGetValue(floor, out var grid)) return grid;
            if (!_floorCellSkyMaps.TryGetValue(floor, out var source)) return null;
            grid = SkyGrid.Build(source);
            _floorSkyGrids[floor] = grid;
            return grid;
        }

        public int RoomSize { get; }
        public string DefaultSkyTexture { get; }
        public int CurrentFloor { get; set; } = 0;

        /// <summary>Gets the set of floor gap cells on the given floor.</summary>
        public HashSet<(int x, int y)> GetFloorGapCells(int floor) => _floorGapCells.GetSet(floor);

        /// <summary>Gets the set of cells where walking down stairs is possible on the given floor.</summary>
        public HashSet<(int x, int y)> GetStairDownCells(int floor) => _stairDownCells.GetSet(floor);

        /// <summary>Gets the set of cells where walking up stairs is possible on the given floor.</summary>
        public HashSet<(int x, int y)> GetStairUpCells(int floor) => _stairUpCells.GetSet(floor);

        /// <summary>Gets the set of cells where the ceiling above has a gap showing floor above.</summary>
        public HashSet<(int x, int y)> GetCeilingGapCells(int floor) => _ceilingGapCells.GetSet(floor);

        /// <summary>
        /// True if the cell on the given floor is explicitly outdoor-sky-marked (day or
        /// night). Non-outdoor cells return false — including unregistered cells.
        /// </summary>
        public bool IsCellOutdoor(int floor, int cellX, int cellY)
        {
            var grid = GetSkyGrid(floor);
            if (grid != null)
            {
                int idx = grid.IndexOf(cellX, cellY);
                return idx >= 0 && grid.Outdoor[idx];
            }

            if (floor == 0)
            {
                // Room index from cell coordinates. With the default RoomSize 320 a room is 5
                // cells wide, so cell 12 is in room 2.
                var roomPos = new Vector2(cellX / (RoomSize / 64), cellY / (RoomSize / 64));
                if (roomSkyMap.TryGetValue(roomPos, out var room))
                    return room == "OutdoorSkyDay" || room == "OutdoorSkyNight";
            }

            return false;
        }

        public RoomSkyManager(int roomSize = 320, string defaultSkyTexture = "CeilingDefault")
        {
            RoomSize = roomSize;
            DefaultSkyTexture = defaultSkyTexture;
        }

        public void Initialize(Bitmap level)
        {
            roomSkyMap.Clear();
            var added = new HashSet<Vector2>();
            for (int x = 0; x < level.Width; x++)
            {
                for (int y = 0; y < level.Height; y++)
                {
                    var roomPos = new Vector2(x / 5, y / 5);
                    if (!added.Contains(roomPos))
                    {
                        added.Add(roomPos);
                        roomSkyMap[roomPos] = "CeilingDefault";
                    }
                }
            }
        }

        /// <summary>
        /// Loads a per-cell sky map bmp into the sparse dictionary for the given floor.
        /// </summary>
        public void LoadSkyMap(string skyBmpPath, double blockSize, int floor = 0)
        {
            // A missing file leaves any earlier map for this floor untouched.
            if (!System.IO.File.Exists(skyBmpPath)) return;

            var cellMap = new Dictionary<(int x, int y), string>();

            // FileShare.ReadWrite lets the bitmap open while another process still has it open for
            // writing.
            using (var skyFile = new System.IO.FileStream(skyBmpPath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
            using (var bmp = new System.Drawing.Bitmap(skyFile))
            {
                for (int cx = 0; cx < bmp.Width; cx++)
                    for (int cy = 0; cy < bmp.Height; cy++)
                    {
                        var px = bmp.GetPixel(cx, cy);
                        string tex = null;
                        // Only pixels with R = 0 and G = 0 are read. Blue values 0, 1 and 2 pick a
                        // texture, and all other pixels leave the cell unmapped.
                        if (px.R == 0 && px.G == 0)
                            tex = px.B switch { 0 => "CeilingDefault", 1 => "OutdoorSkyDay", 2 => "OutdoorSkyNight", _ => null };
                        // Default cells are not stored, so the map stays sparse. A cell that is
                        // missing reads as null in SkyGrid.Cells.
                        if (tex != null && tex != "CeilingDefault")
                            cellMap[(cx, cy)] = tex;
                    }
            }

            _floorCellSkyMaps[floor] = cellMap;
            _floorSkyGrids.Remove(floor);  // discard cached dense form
        }

        /// <summary>
        /// For spawn rooms that don't have a per-cell sky map, mark the room as outdoor.
        /// </summary>
        public void SetSpawnRoomOutdoor(List<Vector2> spawnPoints, double blockSize)
        {
            // A per-cell map on floor 0 takes precedence in every lookup, so room-level outdoor
            // marking is skipped.
            if (_floorCellSkyMaps.ContainsKey(0)) return;

            var spawnRoomIndices = new HashSet<Vector2>();
            foreach (var pt in spawnPoints)
            {
                // World coordinates are divided by RoomSize directly, not by cell size, so spawn
                // points must be in world units.
                var roomPos = new Vector2((int)(pt.X / RoomSize), (int)(pt.Y / RoomSize));
                spawnRoomIndices.Add(roomPos);
            }
            foreach (var ri in spawnRoomIndices)
                roomSkyMap[ri] = "OutdoorSkyNight";
        }

        /// <summary>
        /// Registers StairUp, StairDown, FloorGap, and CeilingGap cells for a specific floor.
        /// </summary>
        public void RegisterStairCells(int floor, List<Entity> entities, double blockSize)
        {
            var upCells = new HashSet<(int, int)>();
            var downCells = new HashSet<(int, int)>();
            var floorGaps = new HashSet<(int, int)>();
            var ceilingGaps = new HashSet<(int, int)>();

            foreach (var entity in entities)
            {
                // The int cast truncates toward zero, while the position lookups use Math.Floor.
                // For x = -10 with blockSize 64, this gives cell 0 and Floor gives -1.
                int cx = (int)(entity.Position.X / blockSize);
                int cy = (int)(entity.Position.Y / blockSize);

                if (entity.EntityType == "StairUp")
                    upCells.Add((cx, cy));
                else if (entity.EntityType == "StairDown")
                    downCells.Add((cx, cy));
                else if (entity.EntityType == "FloorGap")
                    floorGaps.Add((cx, cy));
                else if (entity.EntityType == "CeilingGap")
                    ceilingGaps.Add((cx, cy));
            }

            // Only overwrite a set if this floor actually contributed some entities of that
            // type, so an empty contribution doesn't wipe earlier registrations.
            if (upCells.Count > 0) _stairUpCells.SetSet(floor, upCells);
            if (downCells.Count > 0) _stairDownCells.SetSet(floor, downCells);
            if (floorGaps.Count > 0) _floorGapCells.SetSet(floor, floorGaps);
            if (ceilingGaps.Count > 0) _ceilingGapCells.SetSet(floor, ceilingGaps);
            _registeredFloors.Add(floor);
            RebuildRegisteredFloorFlags();
        }

        /// <summary>
        /// Registers content cells for a floor from tile positions (world coords).
        /// Used to distinguish registered-but-empty cells from unregistered cells.
        /// </summary>
        public void RegisterFloorContent(int floor, IEnumerable<Vector2> tilePositions, double blockSize)
        {
            var cells = new HashSet<(int, int)>();
            foreach (var pos in tilePositions)
            {
                // This uses the same truncating cell conversion as RegisterStairCells.
                int cx = (int)(pos.X / blockSize);
                int cy = (int)(pos.Y / blockSize);
                cells.Add((cx, cy));
            }
            // An empty tile list keeps the previous content set for the floor.
            if (cells.Count > 0)
                _floorContentCells.SetSet(floor, cells);
        }

        /// <summary>True if the cell has runtime map content on the given floor.</summary>
        public bool HasContentAtCell(int floor, int cellX, int cellY)
        {
            return _floorContentCells.Contains(floor, cellX, cellY);
        }

        // ===== RUNTIME UPDATES (entities removed/added during gameplay) =====

        /// <summary>Adds a floor gap cell at runtime (e.g., hole dug in ground).</summary>
        public void AddFloorGapCell(int floor, int cx, int cy)
        {
            _floorGapCells.Add(floor, cx, cy);
        }

        /// <summary>Removes a floor gap cell at runtime (e.g., hole filled in).</summary>
        public void RemoveFloorGapCell(int floor, int cx, int cy)
        {
            _floorGapCells.Remove(floor, cx, cy);
        }

        /// <summary>Adds a ceiling gap cell at runtime (e.g., hole dug in ceiling).</summary>
        public void AddCeilingGapCell(int floor, int cx, int cy)
        {
            _ceilingGapCells.Add(floor, cx, cy);
        }

        /// <summary>Removes a ceiling gap cell at runtime.</summary>
        public void RemoveCeilingGapCell(int floor, int cx, int cy)
        {
            _ceilingGapCells.Remove(floor, cx, cy);
        }

        /// <summary>
        /// True if the player's current floor should be hidden (not drawn) at the given
        /// world position. Combines the fixed gap/stair cells with elevator shafts whose
        /// current floor differs from CurrentFloor.
        /// </summary>
        public bool IsFloorHiddenAtPosition(Vector2 position, double blockSize) =>
            IsFloorHiddenAtPosition(position.X, position.Y, blockSize);

        // ===== CEILING SEAL MAPS =====

        /// <summary>
        /// Loads a ceiling-seal mask (white = sealed, black = open) and
        /// marks the white cells as ceiling-suppressed for `floor`.
        /// </summary>
        public void LoadSealedCeilingMap(string bmpPath, int floor)
        {
            if (!System.IO.File.Exists(bmpPath)) return;

            System.Drawing.Bitmap bmp;
            using (var sealMapFile = new System.IO.FileStream(bmpPath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                bmp = new System.Drawing.Bitmap(sealMapFile);

            var cells = new HashSet<(int, int)>();
            using (bmp)
            {
                for (int cx = 0; cx < bmp.Width; cx++)
                    for (int cy = 0; cy < bmp.Height; cy++)
                    {
                        var px = bmp.GetPixel(cx, cy);
                        // Only pure white marks a sealed cell. Grey or tinted pixels count as
                        // open.
                        if (px.R == 255 && px.G == 255 && px.B == 255)
                            cells.Add((cx, cy));
                    }
            }

            // An all-open mask does not clear an earlier sealed set for this floor.
            if (cells.Count > 0) _sealedCeilingCells.SetSet(floor, cells);
        }

        public bool IsCeilingSealed(int floor, int cellX, int cellY)
        {
            return _sealedCeilingCells.Contains(floor, cellX, cellY);
        }

        public bool IsCeilingSealedAtPosition(double worldX, double worldY, double blockSize)
        {
            int cellX = (int)System.Math.Floor(worldX / blockSize);
            int cellY = (int)System.Math.Floor(worldY / blockSize);
            return IsCeilingSealed(CurrentFloor, cellX, cellY);
        }

        public bool IsFloorHidden(int floor, int cellX, int cellY)
        {
            // Fixed: downstairs exit at this cell.
            if (_stairDownCells.Contains(floor, cellX, cellY)) return true;
            // Fixed: explicit hole on this floor lets the floor below show through.
            if (_floorGapCells.Contains(floor, cellX, cellY)) return true;

            // Moving: elevator shaft passes through this floor while the lift is elsewhere.
            var elevsHere = GetElevatorsAt(cellX, cellY);
            if (elevsHere != null)
            {
                foreach (var elev in elevsHere)
                {
                    // The casts unbox, so each of MinFloor, MaxFloor and CurrentFloor must be
                    // stored as a boxed int. A missing key throws, and a long or double throws
                    // InvalidCastException.
                    int minFloor = (int)elev.data["MinFloor"];
                    int maxFloor = (int)elev.data["MaxFloor"];
                    int curFloor = (int)elev.data["CurrentFloor"];
                    // Together these conditions hide only floors above the shaft's bottom, up to
                    // MaxFloor, while the lift is not on that floor. With Min=0, Max=2 and the
                    // lift at 1, floor 2 is hidden and floors 0 and 1 are not.
                    if (floor >= minFloor && floor <= maxFloor && minFloor < floor && curFloor != floor)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Stores elevator entities and rebuilds the cell-lookup dictionary.
        /// Call this whenever the elevator entity list changes.
        /// </summary>
        public void RegisterElevators(IReadOnlyList<Entity> elevators, double blockSize)
        {
            _elevators = elevators;
            _blockSize = blockSize;
            _elevatorsByCell.Clear();
            // The grid is reset before the null check, so passing null clears every shaft lookup.
            _elevatorGrid = System.Array.Empty<List<Entity>>();
            _elevWidth = _elevHeight = 0;
            if (elevators == null) return;
            foreach (var elev in elevators)
            {
                int cx = (int)(elev.Position.X / blockSize);
                int cy = (int)(elev.Position.Y / blockSize);
                if (!_elevatorsByCell.TryGetValue((cx, cy), out var list))
                {
                    list = new List<Entity>();
                    _elevatorsByCell[(cx, cy)] = list;
                }
                list.Add(elev);
            }
            BuildElevatorGrid();
        }

        // Dense flat-array grid of elevator cells, built from _elevatorsByCell when an
        // elevator registration changes. Lets GetElevatorsAt do bounds-check + array read
        // instead of a dictionary probe per call.
        private void BuildElevatorGrid()
        {
            // When there are no elevators, width and height stay 0, so GetElevatorsAt always
            // returns null.
            if (_elevatorsByCell.Count == 0) return;
            int minX = int.MaxValue, maxX = int.MinValue;
            int minY = int.MaxValue, maxY = int.MinValue;
            foreach (var key in _elevatorsByCell.Keys)
            {
                if (key.Item1 < minX) minX = key.Item1;
                if (key.Item1 > maxX) maxX = key.Item1;
                if (key.Item2 < minY) minY = key.Item2;
                if (key.Item2 > maxY) maxY = key.Item2;
            }
            _elevMinX = minX; _elevMinY = minY;
            _elevWidth  = maxX - minX + 1;
            _elevHeight = maxY - minY + 1;
            _elevatorGrid = new List<Entity>[_elevWidth * _elevHeight];
            foreach (var kvp in _elevatorsByCell)
                _elevatorGrid[(kvp.Key.Item2 - minY) * _elevWidth + (kvp.Key.Item1 - minX)] = kvp.Value;
        }

        private List<Entity> GetElevatorsAt(int cellX, int cellY)
        {
            int x = cellX - _elevMinX;
            int y = cellY - _elevMinY;
            // The uint casts catch cells left of or above the bounding box in the same test.
            if ((uint)x >= (uint)_elevWidth || (uint)y >= (uint)_elevHeight) return null;
            return _elevatorGrid[y * _elevWidth + x];
        }

        public bool IsFloorHiddenAtPosition(double worldX, double worldY, double blockSize)
        {
            int cellX = (int)System.Math.Floor(worldX / blockSize);
            int cellY = (int)System.Math.Floor(worldY / blockSize);
            return IsFloorHidden(CurrentFloor, cellX, cellY);
        }

        public string GetSkyTextureForPosition(Vector2 playerPosition)
        {
            return GetSkyTextureForPosition(playerPosition.X, playerPosition.Y);
        }

        /// <summary>
        /// Returns the sky texture for a specific floor at a cell position.
        /// </summary>
        public string GetSkyTextureForCell(int floor, int cellX, int cellY)
        {
            // Stair-up cell: whole ceiling is open stairwell
            if (_stairUpCells.Contains(floor, cellX, cellY))
                return "StairOpen";

            // Hole-in-ceiling cell: the ceiling here is open onto the floor above.
            if (_ceilingGapCells.Contains(floor, cellX, cellY))
                return "StairOpen";

            // Cell where our ceiling sits under a floor-gap on the floor above.
            int floorAbove = floor + 1;
            bool floorAboveGap = _floorGapCells.Contains(floorAbove, cellX, cellY);
            // A gap in the floor above does not open an outdoor cell, which keeps its sky texture
            // from the map below.
            if (floorAboveGap && !IsCellOutdoor(floor, cellX, cellY))
                return "StairOpen";

            // Elevator shaft cell.
            var elevsHere = GetElevatorsAt(cellX, cellY);
            if (elevsHere != null)
            {
                foreach (var elev in elevsHere)
                {
                    int minFloor = (int)elev.data["MinFloor"];
                    int maxFloor = (int)elev.data["MaxFloor"];
                    int curFloor = (int)elev.data["CurrentFloor"];
                    // Shaft continues above this floor and the lift isn't on the floor above.
                    if (floor >= minFloor && floor < maxFloor && curFloor != floor + 1)
                        return "StairOpen";
                }
            }

            // Per-cell sky map lookup.
            var grid = GetSkyGrid(floor);
            if (grid != null)
            {
                int idx = grid.IndexOf(cellX, cellY);
                if (idx >= 0 && grid.Cells[idx] != null)
                    return grid.Cells[idx];
            }

            // A floor counts as registered only after RegisterStairCells has run for it, even if
            // it has content or a sky map.
            bool hasFloorAbove = IsFloorRegistered(floorAbove);

            // Floor above has content here, no gap, and is not outdoors: show its underside.
            if (hasFloorAbove && !floorAboveGap
                && HasContentAtCell(floorAbove, cellX, cellY)
                && !IsCellOutdoor(floorAbove, cellX, cellY))
                return DefaultSkyTexture;

            if (!hasFloorAbove)
            {
                if (grid != null)
                    return floor > 0 ? "OutdoorSkyNight" : DefaultSkyTexture;
                if (floor > 0) return "OutdoorSkyNight";
                // Cell to room index at 64 world units per cell. With RoomSize 320, cell 7 gives
                // 7*64/320 = 1.
                var roomPos = new Vector2(cellX * 64 / RoomSize, cellY * 64 / RoomSize);
                return roomSkyMap.TryGetValue(roomPos, out string room) ? room : DefaultSkyTexture;
            }

            // Floor above is registered: fall back to DefaultSkyTexture, except on floor 0
            // without a sparse map, which uses roomSkyMap first.
            if (grid != null) return DefaultSkyTexture;
            if (floor > 0)    return DefaultSkyTexture;

            var pos = new Vector2(cellX * 64 / RoomSize, cellY * 64 / RoomSize);
            if (!roomSkyMap.TryGetValue(pos, out string tex)) return DefaultSkyTexture;
            return tex;
        }

        public string GetSkyTextureForPosition(double posX, double posY)
        {
            // The cell size here is fixed at 64, regardless of the blockSize passed elsewhere.
            const int blockSize = 64;
            var cellX = (int)System.Math.Floor(posX / blockSize);
            var cellY = (int)System.Math.Floor(posY / blockSize);
            return GetSkyTextureForCell(CurrentFloor, cellX, cellY);
        }

        // CellMask: same interface as Dictionary<int, HashSet<(int,int)>> but cells are
        // stored in a dense 3-D bool block over all floors. Reads (Contains) are O(1)
        // bounded-array lookups with no hashing.
        private sealed class CellMask
        {
            private readonly Dictionary<int, HashSet<(int, int)>> _sets = new Dictionary<int, HashSet<(int, int)>>();
            private bool[] _flat;
            private int _minFloor, _minX, _minY, _floors, _width, _height;

            /// <summary>
            /// Returns the live set, or null for a floor never set. Changes made through this set
            /// skip the _flat reset, so Contains can keep old answers until another Add, Remove or
            /// SetSet.
            /// </summary>
            public HashSet<(int x, int y)> GetSet(int floor)
                => _sets.TryGetValue(floor, out var s) ? s : null;

            public void SetSet(int floor, HashSet<(int x, int y)> cells)
            {
                _sets[floor] = cells;
                // Any change drops the dense form, and the next Contains rebuilds it.
                _flat = null;
            }

            public void Add(int floor, int cx, int cy)
            {
                if (!_sets.TryGetValue(floor, out var s))
                {
                    s = new HashSet<(int, int)>();
                    _sets[floor] = s;
                }
                // The array is rebuilt only when the set actually changed, so a duplicate Add
                // keeps the cache.
                if (s.Add((cx, cy))) _flat = null;
            }

            public void Remove(int floor, int cx, int cy)
            {
                if (_sets.TryGetValue(floor, out var s))
                    if (s.Remove((cx, cy))) _flat = null;
            }

            public bool Contains(int floor, int cellX, int cellY)
            {
                // The first read after a change pays for a full rebuild over every floor.
                var flat = _flat ?? Build();
                int fi = floor - _minFloor, xi = cellX - _minX, yi = cellY - _minY;
                if ((uint)fi >= (uint)_floors || (uint)xi >= (uint)_width || (uint)yi >= (uint)_height) return false;
                // The layout is floor-major, then row, then column. With width 10 and height 5,
                // floor index 1, row 2 and column 3 map to (1*5+2)*10+3 = 73.
                return flat[(fi * _height + yi) * _width + xi];
            }

            private bool[] Build()
            {
                int minF = int.MaxValue, maxF = int.MinValue;
                int minX = int.MaxValue, maxX = int.MinValue;
                int minY = int.MaxValue, maxY = int.MinValue;
                foreach (var kv in _sets)
                {
                    foreach (var (x, y) in kv.Value)
                    {
                        if (kv.Key < minF) minF = kv.Key;
                        if (kv.Key > maxF) maxF = kv.Key;
                        if (x < minX) minX = x;
                        if (x > maxX) maxX = x;
                        if (y < minY) minY = y;
                        if (y > maxY) maxY = y;
                    }
                }
                // With no cells on any floor the bounds are zero, so every Contains returns false.
                if (maxF < minF) { _floors = _width = _height = 0; return _flat = System.Array.Empty<bool>(); }
                _minFloor = minF; _minX = minX; _minY = minY;
                _floors = maxF - minF + 1;
                _width  = maxX - minX + 1;
                _height = maxY - minY + 1;
                // One bounding box covers all floors, so a single far-off cell on any floor
                // enlarges the array for every floor.
                var arr = new bool[_floors * _width * _height];
                foreach (var kv in _sets)
                {
                    int fi = kv.Key - minF;
                    foreach (var (x, y) in kv.Value)
                        arr[(fi * _height + (y - minY)) * _width + (x - minX)] = true;
                }
                return _flat = arr;
            }
        }

        // Dense spatial index over a single floor's sparse cell→sky-texture map.
        // Build once per floor, then IndexOf is one bounds check + one array read.
        private sealed class SkyGrid
        {
            public string[] Cells = System.Array.Empty<string>();
            public bool[] Outdoor = System.Array.Empty<bool>();
            public int MinX, MinY, W, H;

            public static SkyGrid Build(Dictionary<(int x, int y), string> source)
            {
                var g = new SkyGrid();
                int minX = int.MaxValue, maxX = int.MinValue;
                int minY = int.MaxValue, maxY = int.MinValue;
                foreach (var key in source.Keys)
                {
                    if (key.x < minX) minX = key.x;
                    if (key.x > maxX) maxX = key.x;
                    if (key.y < minY) minY = key.y;
                    if (key.y > maxY) maxY = key.y;
                }
                // An empty source leaves W = H = 0, so IndexOf returns -1 for every cell.
                if (maxX < minX) return g;
                g.MinX = minX; g.MinY = minY;
                g.W = maxX - minX + 1;
                g.H = maxY - minY + 1;
                g.Cells = new string[g.W * g.H];
                g.Outdoor = new bool[g.W * g.H];
                foreach (var kv in source)
                {
                    int idx = (kv.Key.y - minY) * g.W + (kv.Key.x - minX);
                    g.Cells[idx] = kv.Value;
                    // Outdoor is worked out once here, so IsCellOutdoor needs no string
                    // comparisons per cell.
                    g.Outdoor[idx] = (kv.Value == "OutdoorSkyDay" || kv.Value == "OutdoorSkyNight");
                }
                return g;
            }

            public int IndexOf(int cellX, int cellY)
            {
                int x = cellX - MinX, y = cellY - MinY;
                return (uint)x >= (uint)W || (uint)y >= (uint)H ? -1 : y * W + x;
            }
        }
    }
}
