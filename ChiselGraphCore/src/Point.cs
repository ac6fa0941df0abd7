namespace ChiselGraph.Core;

/// <summary>
/// A position or vector in blocks. Mutable so that callers can set one component of a local copy.
/// </summary>
public record struct Point(double X, double Y, double Z)
{
    public static Point operator +(Point a, Point b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Point operator -(Point a, Point b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Point operator *(Point a, double factor) => new(a.X * factor, a.Y * factor, a.Z * factor);

    public readonly double Dot(Point other) => X * other.X + Y * other.Y + Z * other.Z;

    /// <summary>
    /// Right-handed: (1, 0, 0) × (0, 1, 0) gives (0, 0, 1).
    /// </summary>
    public readonly Point Cross(Point other) => new(Y * other.Z - Z * other.Y, Z * other.X - X * other.Z, X * other.Y - Y * other.X);
}
