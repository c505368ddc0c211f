using System.Collections.Concurrent;
using Common.Enemies;
using Common.Items;

namespace Common.Rendering;

/// <summary>
/// The running player games, the players who are dead or have left through the exit, and the
/// renderer's fog and floor switches.
///
/// DrawFrame is a STAND-IN for the game's raycaster, which is not part of this source: it draws
/// the player's view of the game's own map as flat-shaded wall columns (each wall in its map
/// editor colour, darker on east/west faces, fogged with distance), the ceiling through
/// CeilingRenderer and a plain floor. Sprites, textures and other floors are not drawn.
/// </summary>
public static class Renderer3D
{
    // Fog starts two blocks away and hides everything beyond ten.
    private const double FogStartBlocks = 2;
    private const double FogEndBlocks = 10;

    private static readonly Color FloorColor = Color.FromArgb(48, 44, 40);

    /// <summary>Every local player's game, by player number.</summary>
    public static ConcurrentDictionary<int, GameEngineBase> GameInstances { get; } = new();

    public static HashSet<int> DeadPlayers { get; } = new();

    public static HashSet<int> ExitedPlayers { get; } = new();

    /// <summary>Fog darkens walls, floor and ceiling with distance (F9 toggles it).</summary>
    public static bool FogEnabled { get; set; } = true;

    public static bool IsFogActive => FogEnabled;

    /// <summary>Wolf3D-style floor and ceiling ('0' toggles it); kept in RenderingConfig.</summary>
    public static bool UseCheckerboardFloor
    {
        get => RenderingConfig.UseCheckerboardFloor;
        set => RenderingConfig.UseCheckerboardFloor = value;
    }

    /// <summary>
    /// How much black (0-255) covers a point this many world units away: none up to
    /// FogStartBlocks, rising evenly to full at FogEndBlocks.
    /// </summary>
    public static int GetFogAlpha(double distance)
    {
        double start = FogStartBlocks * RenderingConfig.BlockSize;
        double end = FogEndBlocks * RenderingConfig.BlockSize;
        double t = (distance - start) / (end - start);
        return (int)(Math.Clamp(t, 0.0, 1.0) * 255);
    }

    /// <summary>
    /// Forgets the games of an earlier session: the registry, dead and exited players, the
    /// level's enemies and mines.
    /// </summary>
    public static void ClearAllGameState()
    {
        GameInstances.Clear();
        DeadPlayers.Clear();
        ExitedPlayers.Clear();
        EnemyManager.ResetSharedInstance();
        MineManager.ClearAll();
        HudRenderer.ResetAllHealth();
    }

    /// <summary>
    /// Draws the player's view at RenderingConfig.Resolution. The caller owns the bitmap.
    /// </summary>
    public static Bitmap DrawFrame(Game game)
    {
        int width = (int)RenderingConfig.Resolution.X;
        int height = (int)RenderingConfig.Resolution.Y;
        var bmp = new Bitmap(width, height);
        using var g = Graphics.FromImage(bmp);
        float horizon = (float)(height * RenderingConfig.HorizonRatio);

        g.Clear(Color.Black);
        using (var floorBrush = new SolidBrush(FloorColor))
            g.FillRectangle(floorBrush, 0, horizon, width, height - horizon);
        CeilingRenderer.Draw(g, width, horizon, game.PlayerAngle, game.PlayerPos, game.RoomSkyManagerInstance, game.CeilingTextureMap);

        double playerDeg = game.PlayerAngle;
        double fov = RenderingConfig.FieldOfView;
        for (int x = 0; x < width; x++)
        {
            double rayDeg = playerDeg - fov / 2 + fov * x / width;
            double rayDist = CastRay(game, rayDeg, out string? wallType, out bool eastWestFace);
            if (wallType == null) continue;

            // The straight-ahead distance keeps walls flat instead of bowed (no fisheye); the
            // height uses CeilingRenderer's projection, so walls meet its ceiling.
            double dist = Math.Max(1.0, rayDist * Math.Cos(Angle.GetRadRaw(rayDeg - playerDeg)));
            double halfHeight = game.BlockSize * RenderingConfig.WallHeightScale * height / (2 * dist);

            Color c = Enum.TryParse<MapEditorModel.BrushType>(wallType, out var brush)
                ? MapEditorModel.GetDisplayColor(brush)
                : Color.Gray;
            double shade = eastWestFace ? 0.7 : 1.0;
            if (IsFogActive) shade *= (255 - GetFogAlpha(dist)) / 255.0;
            using var wallBrush = new SolidBrush(Color.FromArgb((int)(c.R * shade), (int)(c.G * shade), (int)(c.B * shade)));
            g.FillRectangle(wallBrush, x, (float)(horizon - halfHeight), 1, (float)(2 * halfHeight));
        }
        return bmp;
    }

    /// <summary>
    /// Follows one ray from the player across the grid lines and returns how far it went to the
    /// first wall, block or not fully open door, with that cell's type ("Door" for doors).
    /// Returns a null type when the ray leaves the map or reaches MaxRaycastDistance first.
    /// </summary>
    private static double CastRay(Game game, double rayDeg, out string? wallType, out bool eastWestFace)
    {
        wallType = null;
        eastWestFace = false;
        // The grid-line steps divide by tan or cot, which are unbounded on the axes.
        if (rayDeg % 90 == 0) rayDeg += 0.001;
        var angle = new Angle(rayDeg);
        double rad = angle.GetRad();
        bool towardPlusX = Math.Sin(rad) > 0;
        bool towardPlusY = Math.Cos(rad) > 0;
        double bs = game.BlockSize;
        double maxDist = RenderingConfig.MaxRaycastDistance * bs;

        var from = game.PlayerPos;
        var hPoint = RayMathUtilities.GetPointHorizontal(from, angle);
        var vPoint = RayMathUtilities.GetPointVertical(from, angle);
        while (true)
        {
            double hDist = from.Dist(hPoint);
            double vDist = from.Dist(vPoint);
            bool vertical = vDist < hDist;
            var point = vertical ? vPoint : hPoint;
            double dist = vertical ? vDist : hDist;
            if (dist > maxDist) return dist;

            // The crossing lies on the cell's edge; the cell entered is the one the ray goes into.
            double cellX = Math.Floor(point.X / bs);
            double cellY = Math.Floor(point.Y / bs);
            if (vertical && !towardPlusX) cellX -= 1;
            if (!vertical && !towardPlusY) cellY -= 1;
            var cell = new Vector2(cellX * bs, cellY * bs);
            if (game.IsOutsideMapBounds(cell)) return dist;

            if (game.TileMap.TryGetValue(cell, out var tile) && CollisionDetection.CheckTileIntersection(tile, point))
            {
                wallType = tile.Type;
                eastWestFace = vertical;
                return dist;
            }
            if (game.Doors.TryGetValue(cell, out var door) && CollisionDetection.CheckDoorIntersection(door, point)
                && Math.Max((double)door.data["OffSetX"], (double)door.data["OffSetY"]) < bs)
            {
                wallType = "Door";
                eastWestFace = vertical;
                return dist;
            }

            if (vertical) vPoint = RayMathUtilities.GetPointVertical(vPoint, angle);
            else hPoint = RayMathUtilities.GetPointHorizontal(hPoint, angle);
        }
    }
}
