/*
 * Holds a convex polygon both as its vertex list and as one half-plane per edge, and answers
 * queries against either form: point depth, containment, the highest edge crossing at an x, the
 * horizontal span at a y, and inward insets built by clipping. The constructor derives the planes
 * and a winding sign from the cleaned vertices. With fewer than three distinct vertices the plane
 * list is empty, and Depth, Contains and Row then report outside.
 */
namespace ChiselGraph.Core;

public sealed class ConvexPolygon
{
    /// <summary>
    /// Sign of the first edge's cross product with the vertex average, so 1 or -1 gives the vertex
    /// order; it stays 0 for a degenerate polygon, which makes Contains reject every point.
    /// </summary>
    private readonly double winding;

    public Point2[] Points { get; }
    public HalfPlane[] Planes { get; }

    public ConvexPolygon(IEnumerable<Point2> points)
    {
        // Consecutive points closer than 1e-10 in summed axis distance count as one, and a closing
        // point that repeats the first is dropped.
        bool Same(Point2 a, Point2 q) => Math.Abs(a.X - q.X) + Math.Abs(a.Y - q.Y) < 1e-10;
        var cleaned = new List<Point2>();
        foreach (var p in points)
            if (cleaned.Count == 0 || !Same(cleaned[^1], p))
                cleaned.Add(p);
        if (cleaned.Count > 1 && Same(cleaned[0], cleaned[^1]))
            cleaned.RemoveAt(cleaned.Count - 1);
        Points = cleaned.ToArray();
        if (Points.Length < 3)
        {
            Planes = Array.Empty<HalfPlane>();
            return;
        }

        var center = new Point2(Points.Average(p => p.X), Points.Average(p => p.Y));
        winding = Math.Sign(Cross(Points[0], Points[1], center));
        // Each edge normal (dy, -dx) is normalised and flipped where needed so the vertex average
        // satisfies Normal·p <= Limit, which makes every normal point outward. For the square
        // (0,0),(2,0),(2,2),(0,2) the right edge gives normal (1,0) and Limit 2.
        Planes = Enumerable.Range(0, Points.Length).Select(i =>
        {
            var a = Points[i];
            var b = Points[(i + 1) % Points.Length];
            var nx = b.Y - a.Y;
            var ny = a.X - b.X;
            var length = Math.Sqrt(nx * nx + ny * ny);
            nx /= length;
            ny /= length;
            var limit = nx * a.X + ny * a.Y;
            return nx * center.X + ny * center.Y > limit
                ? new HalfPlane(new Point2(-nx, -ny), -limit)
                : new HalfPlane(new Point2(nx, ny), limit);
        }).ToArray();
    }

    private static double Cross(Point2 a, Point2 b, Point2 p)
        => (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);
    /// <summary>
    /// The minimum over all planes means the nearest edge decides; a polygon with no planes reports
    /// -1e12.
    /// </summary>
    public double Depth(Point2 p) => Planes.Length >= 3 ? Planes.Min(plane => plane.Depth(p)) : -1e12;

    /// <summary>
    /// Largest y at which any non-vertical edge crosses x, with 1e-9 slack on the edge's x range,
    /// or null if none does; for the square, x = 1 meets the bottom and top edges and yields 2.
    /// </summary>
    public double? Top(double x)
    {
        double? best = null;
        for (var i = 0; i < Points.Length; i++)
        {
            var a = Points[i];
            var b = Points[(i + 1) % Points.Length];
            if (x < Math.Min(a.X, b.X) - 1e-9 || x > Math.Max(a.X, b.X) + 1e-9 || Math.Abs(a.X - b.X) < 1e-10)
                continue;
            var y = a.Y + (b.Y - a.Y) * (x - a.X) / (b.X - a.X);
            best = best is null ? y : Math.Max(best.Value, y);
        }
        return best;
    }

    public bool Contains(Point2 p)
    {
        if (Points.Length < 3 || winding == 0)
            return false;
        // Fan test from Points[0]: p must lie in the wedge between the first and last edges, a
        // binary search finds the fan triangle whose sweep covers p, and p must be on the inner
        // side of that triangle's outer edge; points within 1e-9 of the boundary count as inside.
        var origin = Points[0];
        if (winding * Cross(origin, Points[1], p) < -1e-9 || winding * Cross(origin, Points[^1], p) > 1e-9)
            return false;
        int low = 1, high = Points.Length - 1;
        while (high - low > 1)
        {
            var middle = (low + high) / 2;
            if (winding * Cross(origin, Points[middle], p) >= 0)
                low = middle;
            else
                high = middle;
        }
        return winding * Cross(Points[low], Points[high], p) >= -1e-9;
    }

    public ConvexPolygon Inset(double thickness, int openEdge = -1)
    {
        var polygon = Points;
        for (var i = 0; i < Planes.Length && polygon.Length >= 3; i++)
        {
            // Every plane except openEdge moves inward by thickness before clipping, so that edge
            // stays where it is; if fewer than three points survive, the result is an empty
            // polygon.
            var plane = Planes[i] with { Limit = Planes[i].Limit - (i == openEdge ? 0 : thickness) };
            polygon = Clip(polygon, plane);
        }
        return new ConvexPolygon(polygon.Length >= 3 ? polygon : Array.Empty<Point2>());
    }

    public static Point2[] Clip(Point2[] polygon, HalfPlane plane)
    {
        if (polygon.Length == 0)
            return Array.Empty<Point2>();
        var result = new List<Point2>();
        // Starting from the last vertex closes the loop so the wrap-around edge is clipped too;
        // vertices with depth >= 0 are kept, and a point is interpolated where depth changes sign.
        var previous = polygon[^1];
        var previousDepth = plane.Depth(previous);
        foreach (var current in polygon)
        {
            var currentDepth = plane.Depth(current);
            if ((previousDepth >= 0) != (currentDepth >= 0))
            {
                var amount = previousDepth / (previousDepth - currentDepth);
                result.Add(new Point2(
                    previous.X + (current.X - previous.X) * amount,
                    previous.Y + (current.Y - previous.Y) * amount));
            }
            if (currentDepth >= 0)
                result.Add(current);
            previous = current;
            previousDepth = currentDepth;
        }
        return result.ToArray();
    }

    public (double Left, double Right)? Row(double y)
    {
        if (Planes.Length < 3)
            return null;
        double start = double.NegativeInfinity, end = double.PositiveInfinity;
        foreach (var plane in Planes)
        {
            // Each plane bounds x at height y: a positive x normal caps the end, a negative one
            // raises the start, and a horizontal plane either excludes the whole row or adds
            // nothing. For the square, y = 1 gives (0, 2) and y = -1 fails on the bottom plane.
            var limit = plane.Limit - plane.Normal.Y * y;
            if (Math.Abs(plane.Normal.X) < 1e-10)
            {
                if (limit < -1e-9)
                    return null;
                continue;
            }
            if (plane.Normal.X > 0) end = Math.Min(end, limit / plane.Normal.X);
            else start = Math.Max(start, limit / plane.Normal.X);
        }
        return start <= end ? (start, end) : null;
    }
}
