/*
 * Describes a mirror as a box in world space: a centre on the mirror plane, the mirror normal, a
 * direction along the mirror line, and the layer plane's normal as depth. The box has half extents
 * Reach and Length and depth extents Back and Front. The constructor derives these from the layer,
 * then the integer block range that covers the box's eight corners, which At enumerates by index.
 * Reflect, SourceFor, Intersects and ClipSource treat points with signed distance at or below zero
 * as the source half. Local maps world points into the plane's right, up and depth frame used by
 * meshes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ChiselGraph.Core;

public sealed class SymmetryProjection
{
    public Plane Plane { get; }
    public Point Center { get; }
    public Point Normal { get; }
    public Point Along { get; }
    public Point Depth => Plane.Normal;
    public double Reach { get; }
    public double Length { get; }
    public int Front { get; }
    public int Back { get; }
    public int Dimension { get; }
    public BlockCell Minimum { get; }
    public int Columns { get; }
    public int Rows { get; }
    public int Slices { get; }
    public int Count => Columns * Rows * Slices;

    public SymmetryProjection(Overlay layer)
    {
        // Validation runs before any field is derived; the Anchor! dereference below relies on an
        // anchor being set.
        layer.Validate();
        Plane = Geometry.Create(layer);
        bool vertical = SymmetryLayout.IsVertical(layer);
        // The centre sits on the mirror axis and halfway along the other extent, pulled back 0.002
        // along depth.
        Center = Plane.Origin - Depth * 0.002
            + Plane.Right * (vertical ? SymmetryLayout.Axis(layer) : layer.Width / 2)
            + Plane.Up * (vertical ? layer.Height / 2 : SymmetryLayout.Axis(layer));
        Normal = SymmetryFrame.Normal(layer);
        // Depth × Normal lies in the plane and is perpendicular to the normal, giving the
        // direction of the mirror line.
        Along = Depth.Cross(Normal);
        // Reach is half the size across the mirror and Length half the size along it.
        Reach = (vertical ? layer.Width : layer.Height) / 2;
        Length = (vertical ? layer.Height : layer.Width) / 2;
        Front = layer.SymmetryFront;
        Back = layer.SymmetryBack;
        Dimension = layer.Anchor!.Dimension;
        var corners = Corners().ToArray();
        // The epsilons keep corners at whole coordinates from falling into the next block:
        // floor(2.9999999999 + 1e-8) is 3, and ceiling(5.0000000001 - 1e-8) is 5.
        Minimum = new BlockCell(
            (int)Math.Floor(corners.Min(p => p.X) + 0.00000001),
            (int)Math.Floor(corners.Min(p => p.Y) + 0.00000001),
            (int)Math.Floor(corners.Min(p => p.Z) + 0.00000001), Dimension);
        Columns = Math.Max(0, (int)Math.Ceiling(corners.Max(p => p.X) - 0.00000001) - Minimum.X);
        Rows = Math.Max(0, (int)Math.Ceiling(corners.Max(p => p.Y) - 0.00000001) - Minimum.Y);
        Slices = Math.Max(0, (int)Math.Ceiling(corners.Max(p => p.Z) - 0.00000001) - Minimum.Z);
    }

    public IEnumerable<Point> Corners()
    {
        foreach (double across in new[] { -Reach, Reach })
            foreach (double along in new[] { -Length, Length })
                foreach (int depth in new[] { -Back, Front })
                    yield return Center + Normal * across + Along * along + Depth * depth;
    }

    public Point Reflect(Point point)
    {
        // For example, with Normal (1,0,0) and Center at x = 2, a point at x = 5 has distance 3
        // and reflects to x = -1.
        return point - Normal * (2 * SignedDistance(point));
    }

    public double SignedDistance(Point point)
    {
        return (point - Center).Dot(Normal);
    }

    // Coordinates in the same untransformed plane/depth frame used by the
    // ordinary voxel meshes.
    public Point Local(Point point)
    {
        var v = point - Plane.Origin;
        return new Point(v.Dot(Plane.Right), v.Dot(Plane.Up), v.Dot(Depth));
    }

    public bool Contains(Point point)
    {
        var v = point - Center;
        // The depth range is half-open: -Back is included and Front is excluded.
        return Math.Abs(v.Dot(Normal)) <= Reach + 0.00000001 &&
            Math.Abs(v.Dot(Along)) <= Length + 0.00000001 &&
            v.Dot(Depth) >= -Back - 0.00000001 && v.Dot(Depth) < Front - 0.00000001;
    }

    // Conservative intersection with one full cell.
    public bool Intersects(BlockCell cell, bool source = false)
    {
        if (cell.Dimension != Dimension) return false;
        // Vector from the box centre to the cell's centre.
        Point local = Position(cell) + new Point(.5, .5, .5) - Center;
        // Half the width of a unit cube projected onto the axis, used to widen each test by the
        // cell's size.
        double HalfExtent(Point axis) =>
            (Math.Abs(axis.X) + Math.Abs(axis.Y) + Math.Abs(axis.Z)) / 2;
        double projected = local.Dot(Normal);
        // With source set, the upper bound is 0 instead of Reach, so only cells that reach into
        // the source half pass.
        return projected - HalfExtent(Normal) < (source ? 0 : Reach) - 0.00000001 &&
            projected + HalfExtent(Normal) > -Reach + 0.00000001 &&
            Math.Abs(local.Dot(Along)) < Length + HalfExtent(Along) - 0.00000001 &&
            local.Dot(Depth) + 0.5 > -Back + 0.00000001 &&
            local.Dot(Depth) - 0.5 < Front - 0.00000001;
    }

    public BlockCell At(int index)
    {
        // x changes fastest, then y, then z; with 4 columns and 3 rows, index 13 gives offsets (1,
        // 0, 1).
        return new(Minimum.X + index % Columns, Minimum.Y + (index / Columns) % Rows,
            Minimum.Z + index / (Columns * Rows), Dimension);
    }

    // A global cell, not a renderer vertex/cube.
    public BlockCell Cell(Point p) => new(
        (int)Math.Floor(p.X + 0.000000001), (int)Math.Floor(p.Y + 0.000000001),
        (int)Math.Floor(p.Z + 0.000000001), Dimension);

    public static Point Position(BlockCell cell) => new(cell.X, cell.Y, cell.Z);

    public BlockCell? SourceFor(BlockCell cell)
    {
        if (!Intersects(cell)) return null;
        var p = Position(cell) + new Point(.5, .5, .5);
        // A cell whose centre is on the source side maps to itself; any other maps to the cell
        // that holds its reflected centre.
        return SignedDistance(p) <= 0 ? cell : Cell(Reflect(p));
    }

    public double DistanceSquared(Point point)
    {
        var relative = point - Center;
        // Clamping each coordinate into the box gives the closest box point; depth uses the
        // asymmetric range from -Back to Front.
        var closest = Center + Normal * Math.Clamp(relative.Dot(Normal), -Reach, Reach) +
            Along * Math.Clamp(relative.Dot(Along), -Length, Length) +
            Depth * Math.Clamp(relative.Dot(Depth), -Back, Front);
        var delta = point - closest;
        return delta.Dot(delta);
    }

    // Sutherland-Hodgman clipping of a convex polygon to the source half.
    public Point[] ClipSource(IEnumerable<Point> polygon)
    {
        var result = polygon.ToList();
        // Each plane keeps points where (p - Center)·Axis ≤ Offset: the first plane keeps the
        // source half and the others bound the box.
        foreach ((Point Axis, double Offset) plane in new[]
        {
            (Normal, 0.0), (Normal * -1, Reach), (Along, Length), (Along * -1, Length),
            (Depth, Front), (Depth * -1, Back),
        })
        {
            // Once every point is clipped away, the result stays empty.
            if (result.Count == 0) break;
            var clipped = new List<Point>();
            var previous = result[^1];
            double previousDistance = (previous - Center).Dot(plane.Axis) - plane.Offset;
            foreach (var current in result)
            {
                double currentDistance = (current - Center).Dot(plane.Axis) - plane.Offset;
                // When the two endpoints fall on different sides, the crossing point at t =
                // previousDistance / (previousDistance - currentDistance) is added.
                if ((previousDistance <= 0.000000001) != (currentDistance <= 0.000000001))
                    clipped.Add(previous +
                        (current - previous) * (previousDistance /
                        (previousDistance - currentDistance)));
                if (currentDistance <= 0.000000001) clipped.Add(current);
                previous = current;
                previousDistance = currentDistance;
            }
            result = clipped;
        }
        return result.ToArray();
    }
}
