namespace Common;

/// <summary>
/// A world position or cell origin. A class, so a missing position can be null; equal by value,
/// so it serves as a dictionary key for cells.
/// </summary>
public class Vector2
{
    public double X { get; set; }
    public double Y { get; set; }

    public Vector2(double x, double y)
    {
        X = x;
        Y = y;
    }

    /// <summary>Straight-line distance, e.g. (0,0) to (3,4) is 5.</summary>
    public double Dist(Vector2 other)
    {
        double dx = X - other.X;
        double dy = Y - other.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    public override bool Equals(object? obj) => obj is Vector2 v && v.X == X && v.Y == Y;

    public override int GetHashCode() => HashCode.Combine(X, Y);

    public static bool operator ==(Vector2? a, Vector2? b) => a is null ? b is null : a.Equals(b);

    public static bool operator !=(Vector2? a, Vector2? b) => !(a == b);

    public override string ToString() => $"({X}, {Y})";
}
