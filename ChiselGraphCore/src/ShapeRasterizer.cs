/*
 * Collects the grid cells that straight path segments pass through, at the overlay's cell density.
 * Points are scaled by the density and shifted by the fractional part of the plane offset. Each
 * segment is then clamped into the shared bounding box of all points and walked cell by cell with
 * a parametric grid traversal.
 */
namespace ChiselGraph.Core;

/// <summary>
/// Grid traversal that collects every layout cell crossed by the segments of the given paths.
/// </summary>
public static class ShapeRasterizer
{
    /// <summary>
    /// At least one point is needed across all paths, since Min and Max throw on an empty sequence.
    /// A closed path also walks its last-to-first segment.
    /// </summary>
    public static HashSet<Cell> Cells(Overlay layer, ShapePath[] paths)
    {
        int density = layer.ShapeCellsPerBlock;
        var (offsetX, offsetY) = Geometry.PlaneOffset(layer);
        var shiftX = Fraction(offsetX * density);
        var shiftY = Fraction(offsetY * density);

        Point2[] points = [.. paths.SelectMany(path => path.Points)];
        // The 1e-8 nudges stop a point lying on a grid line from opening an extra cell: with
        // density 1, no shift and x from 0 to 2, minX is 0 and maxX is ceil(2 − 1e-8) − 1 = 1,
        // giving cells 0 and 1.
        int minX = (int)Math.Floor(points.Min(p => p.X) * density + shiftX + 1E-8);
        int minY = (int)Math.Floor(points.Min(p => p.Y) * density + shiftY + 1E-8);
        int maxX = (int)Math.Ceiling(points.Max(p => p.X) * density + shiftX - 1E-8) - 1;
        int maxY = (int)Math.Ceiling(points.Max(p => p.Y) * density + shiftY - 1E-8) - 1;
        maxX = Math.Max(minX, maxX);
        maxY = Math.Max(minY, maxY);
        HashSet<Cell> result = [];

        foreach (var path in paths)
        for (int segment = 0; segment < path.Points.Length - (path.Closed ? 0 : 1); segment++)
        {
            var start = path.Points[segment];
            var end = path.Points[(segment + 1) % path.Points.Length];

            // Clamping to just under maxX + 1 keeps an endpoint on the box's upper edge inside the
            // last cell.
            double startX = Math.Clamp(start.X * density + shiftX, minX, maxX + 1 - 1E-8);
            double startY = Math.Clamp(start.Y * density + shiftY, minY, maxY + 1 - 1E-8);
            double endX = Math.Clamp(end.X * density + shiftX, minX, maxX + 1 - 1E-8);
            double endY = Math.Clamp(end.Y * density + shiftY, minY, maxY + 1 - 1E-8);
            int cellX = (int)Math.Floor(startX);
            int cellY = (int)Math.Floor(startY);
            int targetX = (int)Math.Floor(endX);
            int targetY = (int)Math.Floor(endY);
            double deltaX = endX - startX, deltaY = endY - startY;
            int stepX = Math.Sign(deltaX), stepY = Math.Sign(deltaY);
            double incrementX = deltaX == 0 ? double.PositiveInfinity : 1 / Math.Abs(deltaX);
            double incrementY = deltaY == 0 ? double.PositiveInfinity : 1 / Math.Abs(deltaY);
            // nextX is the segment parameter t at the next vertical grid line, and incrementX is
            // the t between lines. A zero delta uses infinity so that axis never steps.
            double nextX = deltaX == 0 ? double.PositiveInfinity : (stepX > 0 ? cellX + 1 - startX : startX - cellX) * incrementX;
            double nextY = deltaY == 0 ? double.PositiveInfinity : (stepY > 0 ? cellY + 1 - startY : startY - cellY) * incrementY;
            // The Manhattan distance plus two caps the loop even if rounding misses the target
            // cell.
            int steps = Math.Abs(targetX - cellX) + Math.Abs(targetY - cellY) + 2;

            while (steps-- > 0)
            {
                result.Add(new(cellX, cellY));
                if (cellX == targetX && cellY == targetY) break;
                // Crossings at the same t move diagonally, so a segment through a grid corner adds
                // neither side cell.
                if (Math.Abs(nextX - nextY) < 1E-10) { cellX += stepX; cellY += stepY; nextX += incrementX; nextY += incrementY; }
                else if (nextX < nextY) { cellX += stepX; nextX += incrementX; }
                else { cellY += stepY; nextY += incrementY; }
            }
        }

        return result;
    }


    /// <summary>Fraction comparisons absorb float noise so grid-aligned shapes keep exact coverage.</summary>
    public static double Fraction(double value)
    {
        // Example: 2.999999999 gives 0.999999999, above the cut, so the result is 0; −0.25 gives
        // 0.75.
        double result = value - Math.Floor(value);
        return result is < 1E-8 or > 0.99999999 ? 0 : result;
    }
}
