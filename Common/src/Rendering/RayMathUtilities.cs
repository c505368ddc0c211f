/*
 * Computes where a ray leaving a point first crosses a grid line, as used when ray casting over a
 * square grid. Horizontal methods find the next row line (constant Y) and shift X by the vertical
 * gap times the tangent. Vertical methods find the next column line (constant X) and shift Y by
 * the horizontal gap times the cotangent. Each comes in a 64-unit form using BlockSize and a
 * 32-unit MidPoint form, and each of those in an Angle form and a Fast form that takes a
 * precomputed tangent or cotangent and quadrant.
 */
namespace Common.Rendering;

public static class RayMathUtilities
{
    /// <summary>
    /// Grid spacing for the non-MidPoint methods; the MidPoint methods use 32, half of it.
    /// </summary>
    private const double BlockSize = 64;

    public static Vector2 GetMidPointHorizontal(Vector2 current, Angle angle)
    {
        var tileSize = 32;
        var angleTan = Math.Tan(Angle.GetRad(angle));

        // The angle's integer value divided by 90 gives the quadrant, so 0 to 89 gives 0 and 90 to
        // 179 gives 1; the quadrant alone sets the step direction on both axes.
        var quadrant = (int)angle / 90;

        double ray_Y;
        // Quadrants 0 and 3 head toward larger Y, so this snaps down to the current row line and
        // adds one tile: Y = 70 gives 70 - 6 + 32 = 96.
        if (quadrant == 0 || quadrant == 3)
        {
            ray_Y = current.Y - (current.Y % tileSize) + tileSize;
        }
        else
        {
            var modulo = current.Y % tileSize;
            ray_Y = current.Y - (modulo);
            // Modulo is 0 when the point already lies on a line, so a full tile is stepped back
            // instead of returning the same line: Y = 64 gives 32, not 64. Below zero, C#'s %
            // keeps the dividend's sign, so a negative modulo also takes this branch.
            if (modulo <= 0)
            {
                ray_Y -= tileSize;
            }
        }

        // The horizontal travel between the two lines is the vertical gap times tan(angle). The
        // outer Abs drops the sign, so only the quadrant sets the direction. At 45 degrees from Y
        // = 70, the gap of 26 gives 26 along X.
        var distanceToY = Math.Abs(Math.Abs(ray_Y - current.Y) * angleTan);

        double newX = current.X;
        switch (quadrant)
        {
            // Quadrants 0 and 1 move toward larger X.
            case 1 or 0:
                newX += distanceToY;
                break;
            default:
                newX -= distanceToY;
                break;
        }

        return new Vector2(newX, ray_Y);
    }

    public static Vector2 GetMidPointVertical(Vector2 current, Angle angle)
    {
        var tileSize = 32;
        var angleInRad = Angle.GetRad(angle);
        // The cotangent turns the horizontal gap to the next column line into the vertical
        // distance travelled.
        var angleCot = 1 / Math.Tan(angleInRad);

        var quadrant = (int)angle / 90;

        double ray_X;
        // Quadrants 0 and 1 head toward larger X: X = 40 gives 40 - 8 + 32 = 64.
        if (quadrant == 1 || quadrant == 0)
        {
            ray_X = current.X - (current.X % tileSize) + tileSize;
        }
        else
        {
            var modulo = current.X % tileSize;
            ray_X = current.X - (modulo);
            if (modulo <= 0)
            {
                ray_X -= tileSize;
            }
        }

        var distanceToX = Math.Abs(Math.Abs(ray_X - current.X) * angleCot);

        double newY = current.Y;
        switch (quadrant)
        {
            // Quadrants 0 and 3 move toward larger Y, the same test that picks the Y direction in
            // the horizontal methods.
            case 0 or 3:
                newY += distanceToX;
                break;
            default:
                newY -= distanceToX;
                break;
        }

        return new Vector2(ray_X, newY);
    }

    /// <summary>
    /// Same steps as GetMidPointHorizontal on the 64-unit grid: Y = 70 at 45 degrees gives ray_Y =
    /// 70 - 6 + 64 = 128, and X moves 58.
    /// </summary>
    public static Vector2 GetPointHorizontal(Vector2 current, Angle angle)
    {
        var angleTan = Math.Tan(Angle.GetRad(angle));

        var quadrant = (int)angle / 90;

        double ray_Y;
        if (quadrant == 0 || quadrant == 3)
        {
            ray_Y = current.Y - (current.Y % BlockSize) + BlockSize;
        }
        else
        {
            var modulo = current.Y % BlockSize;
            ray_Y = current.Y - (modulo);
            if (modulo <= 0)
            {
                ray_Y -= BlockSize;
            }
        }

        var distanceToY = Math.Abs(Math.Abs(current.Y - ray_Y) * angleTan);

        double newX = current.X;
        switch (quadrant)
        {
            case 1 or 0:
                newX += distanceToY;
                break;
            default:
                newX -= distanceToY;
                break;
        }

        return new Vector2(newX, ray_Y);
    }
    /// <summary>
    /// Same steps as GetMidPointVertical, but on the 64-unit grid.
    /// </summary>
    public static Vector2 GetPointVertical(Vector2 current, Angle angle)
    {
        var angleInRad = Angle.GetRad(angle);
        var angleCot = 1 / Math.Tan(angleInRad);

        var quadrant = (int)angle / 90;

        double ray_X;
        if (quadrant == 1 || quadrant == 0)
        {
            ray_X = current.X - (current.X % (BlockSize)) + BlockSize;
        }
        else
        {
            var modulo = current.X % BlockSize;
            ray_X = current.X - (modulo);
            if (modulo <= 0)
            {
                ray_X -= BlockSize;
            }
        }

        var distanceToX = Math.Abs(Math.Abs(current.X - ray_X) * angleCot);

        double newY = current.Y;
        switch (quadrant)
        {
            case 0 or 3:
                newY += distanceToX;
                break;
            default:
                newY -= distanceToX;
                break;
        }

        return new Vector2(ray_X, newY);
    }
    /// <summary>
    /// Allocates a Vector2, passes it to the destination overload, then returns it.
    /// </summary>
    public static Vector2 GetPointHorizontalFast(Vector2 current, double tanAngle, int quadrant)
    {
        var ray = new Vector2(0, 0);
        GetPointHorizontalFast(current, tanAngle, quadrant, ray);
        return ray;
    }
    /// <summary>
    /// Takes tanAngle and quadrant already computed, so a ray stepping through many cells skips the
    /// trig per call. The quadrant is expected to be 0 to 3 and to match the angle the tangent came
    /// from.
    /// </summary>
    public static void GetPointHorizontalFast(Vector2 current, double tanAngle, int quadrant, Vector2 destination)
    {

        double ray_Y;
        if (quadrant == 0 || quadrant == 3)
        {
            ray_Y = current.Y - (current.Y % BlockSize) + BlockSize;
        }
        else
        {
            var modulo = current.Y % BlockSize;
            ray_Y = current.Y - (modulo);
            if (modulo <= 0)
            {
                ray_Y -= BlockSize;
            }
        }

        var distanceToY = Math.Abs(Math.Abs(current.Y - ray_Y) * tanAngle);

        // For quadrants 0 to 3, quadrant <= 1 is the same test as quadrant 0 or 1 in the Angle
        // version.
        destination.X = quadrant <= 1 ? current.X + distanceToY : current.X - distanceToY;
        destination.Y = ray_Y;
    }

    public static Vector2 GetPointVerticalFast(Vector2 current, double cotAngle, int quadrant)
    {
        var ray = new Vector2(0, 0);
        GetPointVerticalFast(current, cotAngle, quadrant, ray);
        return ray;
    }
    /// <summary>
    /// Fast counterpart of GetPointVertical, taking a precomputed cotangent in place of the angle.
    /// </summary>
    public static void GetPointVerticalFast(Vector2 current, double cotAngle, int quadrant, Vector2 destination)
    {

        double ray_X;
        if (quadrant == 1 || quadrant == 0)
        {
            ray_X = current.X - (current.X % (BlockSize)) + BlockSize;
        }
        else
        {
            var modulo = current.X % BlockSize;
            ray_X = current.X - (modulo);
            if (modulo <= 0)
            {
                ray_X -= BlockSize;
            }
        }

        var distanceToX = Math.Abs(Math.Abs(current.X - ray_X) * cotAngle);

        destination.X = ray_X;
        destination.Y = quadrant is 0 or 3 ? current.Y + distanceToX : current.Y - distanceToX;
    }

    public static Vector2 GetMidPointHorizontalFast(Vector2 current, double tanAngle, int quadrant)
    {
        var ray = new Vector2(0, 0);
        GetMidPointHorizontalFast(current, tanAngle, quadrant, ray);
        return ray;
    }
    /// <summary>
    /// Fast counterpart of GetMidPointHorizontal on the 32-unit grid.
    /// </summary>
    public static void GetMidPointHorizontalFast(Vector2 current, double tanAngle, int quadrant, Vector2 destination)
    {
        const double mapTileSize = 32;

        double ray_Y;
        if (quadrant == 0 || quadrant == 3)
        {
            ray_Y = current.Y - (current.Y % mapTileSize) + mapTileSize;
        }
        else
        {
            var modulo = current.Y % mapTileSize;
            ray_Y = current.Y - (modulo);
            if (modulo <= 0)
            {
                ray_Y -= mapTileSize;
            }
        }

        var distanceToY = Math.Abs(Math.Abs(ray_Y - current.Y) * tanAngle);

        destination.X = quadrant <= 1 ? current.X + distanceToY : current.X - distanceToY;
        destination.Y = ray_Y;
    }

    public static Vector2 GetMidPointVerticalFast(Vector2 current, double cotAngle, int quadrant)
    {
        var ray = new Vector2(0, 0);
        GetMidPointVerticalFast(current, cotAngle, quadrant, ray);
        return ray;
    }
    /// <summary>
    /// Fast counterpart of GetMidPointVertical; Y grows in quadrants 0 and 3, as in the Angle
    /// version.
    /// </summary>
    public static void GetMidPointVerticalFast(Vector2 current, double cotAngle, int quadrant, Vector2 destination)
    {

        const double mapTileSize = 32;

        double ray_X;
        if (quadrant == 1 || quadrant == 0)
        {
            ray_X = current.X - (current.X % mapTileSize) + mapTileSize;
        }
        else
        {
            var modulo = current.X % mapTileSize;

            ray_X = current.X - (modulo);
            if (modulo <= 0)
            {
                ray_X -= mapTileSize;
            }
        }

        var distanceToX = Math.Abs(Math.Abs(ray_X - current.X) * cotAngle);

        destination.X = ray_X;
        destination.Y = quadrant is 0 or 3 ? current.Y + distanceToX : current.Y - distanceToX;
    }
}
