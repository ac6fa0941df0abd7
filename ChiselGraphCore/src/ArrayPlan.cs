namespace ChiselGraph.Core;

/// <summary>
/// The geometry of one array: a line segment and the copies placed along it.
/// </summary>
public readonly record struct ArrayPlan(Point Origin, Point Direction, double Length, long Count, double Start, double Step)
{
    /// <summary>The most copies drawn per window.</summary>
    public const int DrawBudget = 256;

    public static ArrayPlan From(MeasureArray measure)
    {
        // A pair that isn't ready yields a zero-count plan.
        if (!measure.Ready) return default;
        var distance = measure.Distance;
        var direction = distance > 1e-9 ? measure.Delta * (1 / distance) : new Point();
        // Coincident picks give one copy with ends included, otherwise none.
        if (distance < 1e-9) return new(measure.A!.Value.Position, direction, 0, measure.IncludeEnds ? 1 : 0, 0, 0);
        long count; double step, start;
        if (measure.Mode == ArrayMode.Count)
        {
            count = measure.Count;
            // Distance 8 with count 5 and ends included gives step 2 from 0. With ends excluded it
            // gives step 8/6 from 8/6, so copies land at 1.33 to 6.67. A single copy sits at the
            // midpoint.
            step = count == 1 ? 0 : distance / (measure.IncludeEnds ? count - 1 : count + 1);
            start = count == 1 ? distance / 2 : measure.IncludeEnds ? 0 : step;
        }
        else
        {
            step = measure.Spacing;
            // The 1e-9 keeps an exact fit whole despite rounding. Distance 8 with spacing 4 gives
            // 3 copies, not 2.
            count = (long)Math.Floor(distance / step + 1e-9) + 1;
            // The leftover is split evenly at both ends. Distance 9 with spacing 4 gives 3 copies
            // starting at 0.5. Start is only zero when the copies land exactly on the picks.
            start = Math.Max(0, (distance - (count - 1) * step) / 2);
            // With ends off, drop the two copies that would land on the picks.
            if (!measure.IncludeEnds && start < 1e-7) { count = Math.Max(0, count - 2); start = step; }
        }
        return new(measure.A!.Value.Position, direction, distance, count, start, step);
    }
    public Point Position(long index) => Origin + Direction * (Start + index * Step);

    /// <summary>
    /// The translation of copy <paramref name="index"/>, snapped to the grid when one is given.
    /// </summary>
    public Point Translation(long index, int grid) => grid == 0 ? Direction * (index * Step) : PointPlacement.Snap(Direction * (index * Step), grid);

    /// <summary>
    /// The grid denominator a layer's copies snap to — 0 when the layer pins none.
    /// </summary>
    public static int Grid(Overlay layer) => layer.Kind switch
    {
        // An image pins a grid only when pixelated or gridded.
        LayerKind.Image => layer.Pixelate || layer.Grid ? layer.CellsPerBlock : 0,
        _ => layer.Display != ShapeDisplay.Continuous ? layer.ShapeCellsPerBlock : 0,
    };

    /// <summary>
    /// Whether <see cref="Translation"/>'s per-copy snap moves a copy off its ideal step.
    /// </summary>
    public bool Rounded(int grid)
    {
        // Only copy 1's offset is tested. With no grid or a single copy, no copy is ever moved.
        if (grid <= 0 || Count <= 1) return false;
        var snapped = Translation(1, grid);
        var ideal = Direction * Step;
        return (snapped - ideal).Dot(snapped - ideal) > 1e-12;
    }

    /// <summary>
    /// Whether the run may merge its copies instead of instancing them: only when the
    /// step is smaller than one grid cell along the dominant axis.
    /// </summary>
    public bool MayMerge(int grid) => grid > 0 && Count > 1
        && Step * Math.Max(Math.Abs(Direction.X), Math.Max(Math.Abs(Direction.Y), Math.Abs(Direction.Z))) * grid < 1 - 1e-9;

    /// <returns>The covered copy range and whether it is only a budget-sized slice of more.</returns>
    public (long Low, long High, bool Capped) Window(Point camera, double radius)
    {
        // (0, -1) is the empty range.
        if (Count == 0) return (0, -1, false);
        var toCamera = camera - Position(0);
        var along = toCamera.Dot(Direction);
        var lateral = toCamera - Direction * along;
        // The camera's distance to the infinite line exceeds the radius, so no copy can be in
        // view.
        if (lateral.Dot(lateral) > radius * radius) return (0, -1, false);
        // With a zero step every copy shares one spot, so only copy 0 is drawn.
        if (Step < 1e-9) return (0, 0, false);
        // This is half the chord the view sphere cuts from the line. Radius 10 with lateral 6
        // gives span 8.
        var span = Math.Sqrt(Math.Max(0, radius * radius - lateral.Dot(lateral)));
        // Along is measured from copy 0, so Start is already accounted for.
        var low = Math.Max(0L, (long)Math.Ceiling((along - span) / Step));
        var high = Math.Min(Count - 1, (long)Math.Floor((along + span) / Step));
        var capped = high - low + 1 > DrawBudget;
        if (capped)
        {
            // Centre a budget-sized window on the copy nearest the camera.
            low = Math.Clamp((long)Math.Round(along / Step) - DrawBudget / 2, low, high - DrawBudget + 1);
            high = low + DrawBudget - 1;
        }
        return (low, high, capped);
    }
    /// <summary>The shared template every copy is built from, anchored at the first copy.</summary>
    public Overlay Template(Overlay layer)
    {
        // This needs the layer's measure to have pick A set. The anchor is the block holding copy
        // 0, in A's dimension. It keeps the layer's own face when it has an anchor.
        var copy = layer.Copy();
        var origin = Position(0);
        copy.Anchor = new((int)Math.Floor(origin.X), (int)Math.Floor(origin.Y), (int)Math.Floor(origin.Z), layer.Measure.A!.Value.Dimension, layer.Anchor?.Face ?? layer.Measure.A!.Value.Face);
        // The exact origin, not only the floored anchor.
        copy.WorldOrigin = origin;
        return copy;
    }
}

/// <summary>
/// The measure array as guides: a cross at each pick and a ticked line between them,
/// limited to the view radius.
/// </summary>
public static class MeasureGuide
{
    public static PlanarMesh Build(MeasureArray measure, Point origin, double radius = 98)
    {
        var mesh = new SpatialMesh(1, 1);
        // A block-centre pick is pushed half a block plus 0.004 along the face normal, and a face
        // pick only 0.004, so both sit just off that face.
        Point Picked(WorldPoint point) => point.Position + Geometry.Basis(point.Face).Normal * (measure.BlockCenters ? 0.504 : 0.004);
        bool Near(Point p) { var d = p - origin; return d.Dot(d) <= radius * radius; }
        void Cross(Point position, double size)
        {
            if (!Near(position)) return;
            var p = position - origin;
            mesh.Line(p - new Point(size, 0, 0), p + new Point(size, 0, 0), 0.018);
            mesh.Line(p - new Point(0, size, 0), p + new Point(0, size, 0), 0.018);
            mesh.Line(p - new Point(0, 0, size), p + new Point(0, 0, size), 0.018);
        }
        if (measure.A is { } first) Cross(Picked(first), 0.22);
        if (measure.B is { } second) Cross(Picked(second), 0.22);
        // With one pick set, only its cross is drawn.
        if (!measure.Ready) return mesh.Build();
        var start = Picked(measure.A!.Value); var delta = Picked(measure.B!.Value) - start;
        var distance = measure.Distance;
        // The line and its unit ticks between the picks, within the view span.
        if (distance > 1e-9)
        {
            var unit = measure.Delta * (1 / distance);
            var along = (origin - start).Dot(unit);
            // This clips the segment to the span within the radius of the origin's projection onto
            // it.
            var from = Math.Max(0, along - radius); var to = Math.Min(distance, along + radius);
            // The line is skipped when the segment's closest point to the origin is out of range.
            if (from < to && Near(start + unit * Math.Clamp(along, 0, distance)))
            {
                mesh.Line(start + delta * (from / distance) - origin, start + delta * (to / distance) - origin, 0.012);
                // The cross product is taken with X instead of Y for a near-vertical line, where Y
                // would give a zero vector.
                var normal = unit.Cross(Math.Abs(unit.Y) < 0.9 ? new Point(0, 1, 0) : new Point(1, 0, 0));
                normal *= 0.07 / Math.Sqrt(normal.Dot(normal));
                // Ticks fall on whole units from the first pick. A span from 2.3 starts at 3.
                for (double s = Math.Ceiling(from); s <= to; s++)
                {
                    var tick = start + delta * (s / distance) - origin;
                    mesh.Line(tick - normal, tick + normal, 0.012);
                }
            }
        }
        Cross(start + delta * 0.5, 0.35);
        // The block(s) at the midpoint of a block-centre pair, drawn as unit cages.
        if (measure.CentralBlocks() is { Length: > 0 } central)
            foreach (var block in central)
                if (Near(block + new Point(0.5, 0.5, 0.5)))
                {
                    // Shifting by 0.004 and scaling by 1.008 makes each cage run from -0.004 to
                    // 1.004, just enclosing the block.
                    var lo = block - origin - new Point(0.004, 0.004, 0.004);
                    for (int axis = 0; axis < 3; axis++)
                        for (int g1 = 0; g1 < 2; g1++)
                            for (int g2 = 0; g2 < 2; g2++)
                            {
                                // For each axis, the other two offsets pick one of the block's
                                // four parallel edges, giving all twelve.
                                var basis = axis == 2 ? new Point(g1, g2, 0) : axis == 1 ? new Point(g1, 0, g2) : new Point(0, g1, g2);
                                var along = axis == 0 ? new Point(1, 0, 0) : axis == 1 ? new Point(0, 1, 0) : new Point(0, 0, 1);
                                mesh.Line(lo + basis * 1.008, lo + (basis + along) * 1.008, 0.018);
                            }
                }
        return mesh.Build();
    }
}
