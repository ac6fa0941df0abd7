/*
 * Turns an overlay shape into a voxel face mesh at the overlay's cells-per-block resolution, along
 * with an outline wire and a count of distinct voxel cells. VolumeSampling fixes the cell grid: a
 * phase-aligned start, per-axis counts and clipped cell centers. Lattice turns each (y, z) row of
 * cells into one inclusive x-index interval. It uses closed-form profiles in the shape's
 * normalized unit box, or VolumeIntersection's line clipping in world space when a rotation is
 * active. Build caches those rows and emits a face wherever a neighbor row does not cover a cell,
 * falling back to an empty mesh with a message when a cap is exceeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace ChiselGraph.Core;

/// <summary>Intersects an overlay footprint with thin slabs derived from the exact block field.</summary>
public static class VolumeMesher
{
    /// <summary>
    /// Cap on emitted faces; reaching it aborts meshing through DensityLimit, and slice mode
    /// applies the same cap to its rim cell count.
    /// </summary>
    public const int MaxFaces = 32_768;
    /// <summary>
    /// Cap on Ny*Nz rows for a full-volume mesh; slice mode is not checked against it.
    /// </summary>
    public const int MaxRows = 131_072;

    /// <summary>
    /// Thrown only to unwind out of nested loops and lambdas once a cap is hit; Build catches it
    /// and returns an empty mesh with a message.
    /// </summary>
    private sealed class DensityLimit : Exception;

    /// <summary>
    /// Per-build view of the sampling grid that answers, for each (y, z) row of cells, which x
    /// indices lie inside the shape.
    /// </summary>
    private sealed class Lattice
    {
        private readonly Overlay layer;
        private readonly Point2[] polygon;
        public VolumeSampling Grid { get; }
        /// <summary>
        /// Cells per block, copied from the overlay; cell index i spans scaled coordinates i -
        /// phase to i + 1 - phase.
        /// </summary>
        public int Scale;
        public int Nx, Ny, Nz;
        public double Px, Py, Pz;
        /// <summary>
        /// Set only when a rotation is active; Row then uses world-space intersection instead of
        /// the normalized closed-form profiles.
        /// </summary>
        public VolumeIntersection? Intersection { get; }

        public Lattice(Overlay layer)
        {
            this.layer = layer;
            Scale = layer.ShapeCellsPerBlock;
            Grid = new VolumeSampling(layer);
            (Px, Py, Pz) = (Grid.Phase.X, Grid.Phase.Y, Grid.Phase.Z);
            (Nx, Ny, Nz) = (Grid.Count.X, Grid.Count.Y, Grid.Count.Z);
            Intersection = ShapeRotation.Active(layer) ? new VolumeIntersection(layer) : null;
            polygon = VolumeCatalog.HasSides(layer.Kind) ? VolumeCatalog.Polygon(layer) : [];
        }

        /// <summary>
        /// Normalized center of cell i along an axis of size blocks: the span i - phase .. i + 1 -
        /// phase is clipped to 0 .. size*Scale and its midpoint divided by size*Scale, so partly
        /// outside edge cells still get centers inside. Example: Scale 2, size 3, phase 0.5, i 0
        /// gives (0 + 0.5) / 12 ≈ 0.042.
        /// </summary>
        private double Center(int i, double phase, double size)
            => (Math.Max(0, i - phase) + Math.Min(size * Scale, i + 1 - phase)) / (2.0 * size * Scale);

        public double CenterZ(int z) => Center(z, Pz, layer.Span);

        /// <summary>
        /// Returns the inclusive x-index range of cells whose centers fall inside the shape on this
        /// row, or (0, -1) when the row is empty; callers test Start &gt; End.
        /// </summary>
        public (int Start, int End) Row(int yIndex, int zIndex)
        {
            // Binary search for the first x index whose center exceeds target (upper) or reaches
            // it (lower); relies on centers rising with index, and the 1e-9 slack keeps a center
            // lying exactly on a boundary inside the range.
            int Bound(double target, bool upper)
            {
                var lo = 0;
                var hi = Nx;
                while (lo < hi)
                {
                    var mid = (lo + hi) / 2;
                    var value = Center(mid, Px, layer.Width);
                    if (upper ? value <= target + 1e-9 : value < target - 1e-9) lo = mid + 1;
                    else hi = mid;
                }

                return lo;
            }

            // Same search as Bound, but against world-space centers, because VolumeIntersection
            // reports x in world units rather than normalized ones.
            int BoundWorld(double target, bool upper)
            {
                var lo = 0;
                var hi = Nx;
                while (lo < hi)
                {
                    var mid = (lo + hi) / 2;
                    var value = Grid.CenterX(mid);
                    if (upper ? value <= target + 1e-9 : value < target - 1e-9) lo = mid + 1;
                    else hi = mid;
                }

                return lo;
            }

            double minX;
            double maxX;
            if (Intersection is not null)
            {
                var range = Intersection.Row(Grid.CenterY(yIndex), Grid.CenterZ(zIndex));
                if (range is null) return (0, -1);
                (minX, maxX) = range.Value;
                // The upper search returns one past the last inside cell, hence the minus one.
                return (BoundWorld(minX, false), BoundWorld(maxX, true) - 1);
            }

            // u and v are the normalized row height and depth in 0..1; the default interval 0..1
            // covers the full width, which cuboids and cubes keep.
            var u = Center(yIndex, Py, layer.Height);
            var v = CenterZ(zIndex);
            minX = 0;
            maxX = 1;
            if (polygon.Length > 0)
            {
                // Pyramids scale the footprint polygon toward its centroid by 1 - v, so it
                // collapses to a point at v = 1.
                var shrink = layer.Kind == LayerKind.Pyramid ? 1 - v : 1;
                var cu = polygon.Average(p => p.X);
                var cv = polygon.Average(p => p.Y);
                var crossings = new List<double>();
                for (var index = 0; index < polygon.Length; index++)
                {
                    var a = polygon[index];
                    var b = polygon[(index + 1) % polygon.Length];
                    a = new Point2(cu + ((a.X - cu) * shrink), cv + ((a.Y - cv) * shrink));
                    b = new Point2(cu + ((b.X - cu) * shrink), cv + ((b.Y - cv) * shrink));
                    // Edges that do not span height u are skipped; a horizontal edge at u
                    // contributes both endpoints so its whole length is covered.
                    if (u < Math.Min(a.Y, b.Y) - 1e-9 || u > Math.Max(a.Y, b.Y) + 1e-9) continue;

                    if (Math.Abs(a.Y - b.Y) < 1e-9)
                    {
                        crossings.Add(a.X);
                        crossings.Add(b.X);
                    }
                    else crossings.Add(a.X + ((b.X - a.X) * (u - a.Y) / (b.Y - a.Y)));
                }

                // Taking the minimum and maximum crossing fills the row as one interval, so a
                // non-convex footprint is filled across any notch on that row.
                if (crossings.Count == 0) return (0, -1);
                minX = crossings.Min();
                maxX = crossings.Max();
            }
            else if (layer.Kind == LayerKind.BarrelVault)
            {
                // Barrel vault profile: even rotations measure the arc from u = 0 (or from 1 - u
                // at rotation 2) and give a centered width; odd rotations center the circle at u =
                // 0.5 and grow the width from the left edge (rotation 1) or right edge. Example:
                // rotation 0, u = 0.6 gives value 0.64, radius 0.8, x in 0.1..0.9.
                var value = layer.Rotation % 2 == 0
                    ? 1 - Math.Pow(layer.Rotation == 2 ? 1 - u : u, 2)
                    : 1 - Math.Pow((2 * u) - 1, 2);
                var radius = Math.Sqrt(Math.Max(0, value));
                if (layer.Rotation % 2 == 0)
                {
                    minX = 0.5 - (0.5 * radius);
                    maxX = 0.5 + (0.5 * radius);
                }
                else if (layer.Rotation == 1) maxX = radius;
                else minX = 1 - radius;
                // Mirroring reflects the interval about x = 0.5.
                if (layer.Mirror) (minX, maxX) = (1 - maxX, 1 - minX);
            }
            else if (layer.Kind is not (LayerKind.Cuboid or LayerKind.Cube))
            {
                // Circular cross-section (2x-1)^2 <= 1 - (2u-1)^2; spheres and ellipsoids also
                // subtract (2v-1)^2, domes subtract v^2, and cones use a circle of radius 1 - v.
                // Other kinds keep the plain circle along z. Example: sphere at u = 0.75, v = 0.5
                // gives value 0.75, radius ≈ 0.866, x in ≈0.067..0.933.
                var value = 1 - Math.Pow((2 * u) - 1, 2);
                if (layer.Kind is LayerKind.Sphere or LayerKind.Ellipsoid) value -= Math.Pow((2 * v) - 1, 2);
                if (layer.Kind == LayerKind.Dome) value -= v * v;
                if (layer.Kind == LayerKind.Cone) value = ((1 - v) * (1 - v)) - Math.Pow((2 * u) - 1, 2);
                // A negative value means this row misses the shape entirely.
                if (value < 0) return (0, -1);
                var radius = Math.Sqrt(value);
                minX = 0.5 - (radius * 0.5);
                maxX = 0.5 + (radius * 0.5);
            }

            return (Bound(minX, false), Bound(maxX, true) - 1);
        }
    }

    /// <summary>A direct analytic volume projection, capped in rows and faces.</summary>
    public static ShapeMeshes Build(Overlay layer, CancellationToken token = default)
    {
        // Architectural kinds and spiral stairs have their own meshers; all other kinds are
        // sampled here.
        layer.Validate();
        if (ArchitecturalGeometry.UsesMesher(layer.Kind))
            return ArchitecturalMesher.Build(layer, token);
        if (layer.Kind == LayerKind.SpiralStair)
            return SpiralMesher.Build(layer, token);
        var lattice = new Lattice(layer);
        // Clamping means an out-of-range SliceIndex picks the nearest slice instead of failing.
        var slice = Math.Clamp(layer.SliceIndex, 0, lattice.Nz - 1);
        // The exact slice outline is computed only for rotated shapes in slice mode; otherwise the
        // catalog wire is transformed by the rotation, taking the slice's normalized depth when
        // slicing.
        var outline = lattice.Intersection is not null && layer.SliceOnly
            ? lattice.Intersection.SliceWire(lattice.Grid, slice, token)
            : ShapeRotation.Transform(layer, VolumeCatalog.Wire(layer, layer.SliceOnly ? lattice.CenterZ(slice) : null, token));
        var mesh = new SpatialMesh(layer.Width, layer.Height);
        var cells = new HashSet<Cell3>();
        // Continuous display skips the density limits and reports zero cells.
        if (layer.Display == ShapeDisplay.Continuous)
            return new(outline, mesh.Build(), 0);

        try
        {
            // The product is taken in long so large grids cannot overflow int; e.g. 512 by 512
            // rows is 262,144, above the cap.
            if (!layer.SliceOnly && (long)lattice.Ny * lattice.Nz > MaxRows) throw new DensityLimit();
            // Each row is queried for itself and by up to four neighbors, so the cache computes
            // each Lattice.Row once.
            var rows = new Dictionary<(int y, int z), (int Start, int End)>();
            (int Start, int End) Row(int y, int z)
            {
                // Out-of-grid rows read as empty, so every cell on the grid boundary counts as
                // exposed.
                if (y < 0 || y >= lattice.Ny || z < 0 || z >= lattice.Nz) return (0, -1);
                if (!rows.TryGetValue((y, z), out var value)) rows.Add((y, z), value = lattice.Row(y, z));
                return value;
            }

            // Face indices follow the offsets order: 0 -x, 1 +x, 2 -y, 3 +y, 4 -z, 5 +z. The cap
            // is checked before adding, and cells is a set, so a cell with several faces counts
            // once.
            void Emit(Cell3 cell, int face)
            {
                token.ThrowIfCancellationRequested();
                if (mesh.Faces >= MaxFaces) throw new DensityLimit();
                cells.Add(cell);
                // Converts the cell index to block units: the cell's lower corner is (index -
                // phase) / Scale and its edge is 1 / Scale blocks.
                var blockX = (cell.X - lattice.Px) / lattice.Scale;
                var blockY = (cell.Y - lattice.Py) / lattice.Scale;
                var blockZ = (cell.Z - lattice.Pz) / lattice.Scale;
                var size = 1.0 / lattice.Scale;
                mesh.VoxelFace(new(blockX, blockY, blockZ), size, face);
            }

            // Slice mode collects the boundary ring of the chosen slice: row ends plus cells not
            // covered by the row above or below.
            if (layer.SliceOnly)
            {
                var rim = new HashSet<Cell3>();
                for (var y = 0; y < lattice.Ny; y++)
                {
                    token.ThrowIfCancellationRequested();
                    var row = Row(y, slice);
                    if (row.Start > row.End) continue;
                    rim.Add(new(row.Start, y, slice));
                    rim.Add(new(row.End, y, slice));
                    ExposedRow(row, Row(y - 1, slice), x => rim.Add(new(x, y, slice)));
                    ExposedRow(row, Row(y + 1, slice), x => rim.Add(new(x, y, slice)));
                    // The rim size is checked against MaxFaces before any face is emitted.
                    if (rim.Count > MaxFaces) throw new DensityLimit();
                }

                Cell3[] offsets = [new(-1, 0, 0), new(1, 0, 0), new(0, -1, 0), new(0, 1, 0), new(0, 0, -1), new(0, 0, 1)];
                // Faces are emitted wherever the neighbor is not a rim cell, whether that neighbor
                // is outside or inside the shape; both z faces always qualify since the rim is one
                // slice thick. Sorting by Y then X gives a stable face order.
                foreach (var cell in rim.OrderBy(c => c.Y).ThenBy(c => c.X))
                    for (var face = 0; face < 6; face++)
                    {
                        var offset = offsets[face];
                        if (!rim.Contains(new(cell.X + offset.X, cell.Y + offset.Y, cell.Z + offset.Z)))
                            Emit(cell, face);
                    }
            }
            else
                for (var z = 0; z < lattice.Nz; z++)
                {
                    for (var y = 0; y < lattice.Ny; y++)
                    {
                        token.ThrowIfCancellationRequested();
                        var row = Row(y, z);
                        if (row.Start > row.End) continue;
                        // Each row is a single interval, so only its first and last cells get x
                        // faces; y and z faces come from comparing with neighbor rows.
                        Emit(new(row.Start, y, z), 0);
                        Emit(new(row.End, y, z), 1);
                        ExposedRow(row, Row(y - 1, z), x => Emit(new(x, y, z), 2));
                        ExposedRow(row, Row(y + 1, z), x => Emit(new(x, y, z), 3));
                        ExposedRow(row, Row(y, z - 1), x => Emit(new(x, y, z), 4));
                        ExposedRow(row, Row(y, z + 1), x => Emit(new(x, y, z), 5));
                    }
                }

            // The cell count is the number of distinct cells that received at least one face, not
            // the solid volume.
            return new(outline, mesh.Build(), cells.Count);
        }
        catch (DensityLimit)
        {
            // On a cap the outline is still returned, with an empty mesh, zero cells and the
            // localized volume-dense message.
            return new(outline, new([], [], []), 0, L10n.Get("volume-dense"));
        }
    }

    /// <summary>
    /// Calls emit for each x in row not covered by neighbor, treating both as single inclusive
    /// intervals. Example: row 2..8 against neighbor 4..6 emits 2, 3, 7 and 8; an empty neighbor
    /// (0, -1) gives nothing from the first loop and the whole row from the second.
    /// </summary>
    internal static void ExposedRow((int Start, int End) row, (int Start, int End) neighbor, Action<int> emit)
    {
        for (var x = row.Start; x <= Math.Min(row.End, neighbor.Start - 1); x++) emit(x);
        for (var x = Math.Max(row.Start, neighbor.End + 1); x <= row.End; x++) emit(x);
    }
}

/// <summary>The exact half-open equal-thickness grid occupied by shape block overlap.</summary>
public sealed class VolumeSampling
{
    /// <summary>
    /// Min and Max are the rotated shape bounds in block units, as returned by
    /// ShapeRotation.Bounds.
    /// </summary>
    public Point Min { get; }
    public Point Max { get; }
    public int Scale { get; }
    public Point Phase { get; }
    public Cell3 Count { get; }
    public VolumeSampling(Overlay layer)
    {
        (Min, Max) = ShapeRotation.Bounds(layer);
        Scale = layer.ShapeCellsPerBlock;
        // Fractional grid offset per axis, in cells, that aligns cell boundaries with the plane
        // and normal offsets.
        var (phaseX, phaseY) = Geometry.PlaneOffset(layer);
        var phase = new Point(
            ShapeRasterizer.Fraction(phaseX * Scale),
            ShapeRasterizer.Fraction(phaseY * Scale),
            ShapeRasterizer.Fraction(Geometry.NormalOffset(layer) * Scale));
        // First scaled grid line at or below Min; the 1e-8 nudge stops a bound lying on a grid
        // line from dropping a whole cell lower.
        var start = new Point(
            Math.Floor((Min.X * Scale) + phase.X + 1e-8),
            Math.Floor((Min.Y * Scale) + phase.Y + 1e-8),
            Math.Floor((Min.Z * Scale) + phase.Z + 1e-8));
        // Stored Phase folds in start, so cell 0 is the first cell and index i spans scaled
        // coordinates i - Phase .. i + 1 - Phase.
        Phase = phase - start;
        // Count runs from start to the first grid line at or above Max, at least one per axis.
        // Example: Min.X 0, Max.X 1.5, Scale 2, phase 0 gives start 0 and Count.X 3.
        Count = new(
            Math.Max(1, (int)Math.Ceiling((Max.X * Scale) + phase.X - 1e-8) - (int)start.X),
            Math.Max(1, (int)Math.Ceiling((Max.Y * Scale) + phase.Y - 1e-8) - (int)start.Y),
            Math.Max(1, (int)Math.Ceiling((Max.Z * Scale) + phase.Z - 1e-8) - (int)start.Z));
    }

    /// <summary>
    /// World-unit center of cell i with its span clipped to Min..Max, so edge cells report the
    /// midpoint of their covered part. Continuing the example, CenterX(2) is (2 + 3) / 4 = 1.25.
    /// </summary>
    private double Center(int i, double phase, double min, double max)
        => (Math.Max(min * Scale, i - phase) + Math.Min(max * Scale, i + 1 - phase)) / (2 * Scale);

    public double CenterX(int x) => Center(x, Phase.X, Min.X, Max.X);
    public double CenterY(int y) => Center(y, Phase.Y, Min.Y, Max.Y);
    public double CenterZ(int z) => Center(z, Phase.Z, Min.Z, Max.Z);
}

/// <summary>Exact per-row intersection of a rotated shape with its unit volume.</summary>
public sealed class VolumeIntersection
{
    private readonly Overlay layer;
    /// <summary>
    /// dx, dy and dz are the world unit axes mapped into the shape's normalized box; Row combines
    /// them linearly, taking a world point (x, y, z) to x*dx + y*dy + z*dz.
    /// </summary>
    private readonly Point dx;
    private readonly Point dy;
    private readonly Point dz;
    private readonly Point2[] polygon;
    private readonly Point2 center;

    public VolumeIntersection(Overlay layer)
    {
        this.layer = layer;
        static Point Map(Overlay l, Point p)
        {
            p = ShapeRotation.Apply(l, p, true);
            return new(p.X / l.Width, p.Y / l.Height, p.Z / l.Span);
        }

        dx = Map(layer, new(1, 0, 0));
        dy = Map(layer, new(0, 1, 0));
        dz = Map(layer, new(0, 0, 1));
        // center is the polygon centroid, used to orient edge half-planes, or the box center for
        // kinds without sides.
        polygon = VolumeCatalog.HasSides(layer.Kind) ? VolumeCatalog.Polygon(layer) : [];
        center = polygon.Length == 0 ? new(.5, .5) : new(polygon.Average(p => p.X), polygon.Average(p => p.Y));
    }

    /// <summary>
    /// Clips the world line through (y, z) along x against the shape, returning its x interval in
    /// world units or null when nothing remains. value is the shape-space point at x = 0 and slope
    /// its change per unit x; lo and hi narrow with each constraint.
    /// </summary>
    public (double Start, double End)? Row(double y, double z)
    {
        var value = (dy * y) + (dz * z);
        var slope = dx;
        var lo = double.NegativeInfinity;
        var hi = double.PositiveInfinity;
        // Applies f + m*x <= 0: a near-zero slope leaves the interval alone and passes only if f
        // is non-positive; otherwise the root bounds hi for positive m or lo for negative m.
        bool Plane(double f, double m)
        {
            if (Math.Abs(m) < 1e-12) return f <= 1e-10;
            var root = -f / m;
            if (m > 0) hi = Math.Min(hi, root); else lo = Math.Max(lo, root);
            return lo <= hi + 1e-10;
        }

        // Applies a*x^2 + b*x + c <= 0, falling back to Plane when a is near zero.
        bool Quad(double a, double b, double c)
        {
            if (Math.Abs(a) < 1e-12) return Plane(c, b);
            var discriminant = (b * b) - (4 * a * c);
            // With no real roots the quadratic keeps the sign of a, so it holds everywhere when a
            // < 0 and nowhere otherwise.
            if (discriminant < -1e-10) return a < 0;
            var root = Math.Sqrt(Math.Max(0, discriminant));
            var first = (-b - root) / (2 * a);
            var second = (-b + root) / (2 * a);
            if (first > second) (first, second) = (second, first);
            if (a > 0)
            {
                lo = Math.Max(lo, first);
                hi = Math.Min(hi, second);
            }
            else
            {
                // Negative a allows two outer pieces; the longer part within lo..hi is kept so the
                // result stays one interval, with ties going left.
                var left = Math.Max(0, Math.Min(hi, first) - lo);
                var right = Math.Max(0, hi - Math.Max(lo, second));
                if (left >= right) hi = Math.Min(hi, first);
                else lo = Math.Max(lo, second);
            }
            return lo <= hi + 1e-10;
        }

        // Undoes mirror and rotation in the normalized square; points use offset 1, while
        // directions use 0 and only change sign under mirroring.
        Point Inverse(Point q, bool vector)
        {
            var u = layer.Mirror ? (vector ? -q.X : 1 - q.X) : q.X;
            var offset = vector ? 0 : 1;
            return layer.Rotation switch
            {
                1 => new(offset - q.Y, u, q.Z),
                2 => new(offset - u, offset - q.Y, q.Z),
                3 => new(q.Y, offset - u, q.Z),
                _ => new(u, q.Y, q.Z),
            };
        }

        // These six calls clip the line to 0..1 on each normalized axis.
        if (!Plane(-value.X, -slope.X) || !Plane(value.X - 1, slope.X) || !Plane(-value.Y, -slope.Y)
            || !Plane(value.Y - 1, slope.Y) || !Plane(-value.Z, -slope.Z) || !Plane(value.Z - 1, slope.Z))
            return null;

        if (polygon.Length > 0)
            for (var i = 0; i < polygon.Length; i++)
            {
                var a = polygon[i];
                var b = polygon[(i + 1) % polygon.Length];
                // Each edge becomes a half-plane n·p <= constant, flipped when needed so the
                // centroid lies inside.
                var normal = new Point2(b.Y - a.Y, a.X - b.X);
                var constant = (normal.X * a.X) + (normal.Y * a.Y);
                var inside = (normal.X * center.X) + (normal.Y * center.Y);
                if (inside > constant)
                {
                    normal = new(-normal.X, -normal.Y);
                    constant = -constant;
                    inside = -inside;
                }
                // For pyramids the height term tightens each half-plane with z until the edge
                // passes through the centroid at z = 1; prisms ignore z.
                var height = layer.Kind == LayerKind.Pyramid ? constant - inside : 0;
                if (!Plane((normal.X * value.X) + (normal.Y * value.Y) + (height * value.Z) - constant,
                        (normal.X * slope.X) + (normal.Y * slope.Y) + (height * slope.Z)))
                    return null;
            }
        else if (layer.Kind is not (LayerKind.Cuboid or LayerKind.Cube))
        {
            if (layer.Kind == LayerKind.BarrelVault)
            {
                // Barrel vaults are brought back to their unrotated frame and tested as (2X - 1)^2
                // + Y^2 <= 1 with z dropped, the profile Lattice uses at rotation 0.
                value = Inverse(value, false);
                slope = Inverse(slope, true);
                value = new((2 * value.X) - 1, value.Y, 0);
                slope = new(2 * slope.X, slope.Y, 0);
            }
            else
            {
                // X and Y are mapped to -1..1; spheres and ellipsoids also map Z, cones use 1 - Z
                // as the allowed radius, cylinders drop Z, and remaining kinds such as domes keep
                // Z, giving a hemisphere.
                value = new((2 * value.X) - 1, (2 * value.Y) - 1, value.Z);
                slope = new(2 * slope.X, 2 * slope.Y, slope.Z);
                if (layer.Kind is LayerKind.Sphere or LayerKind.Ellipsoid) { value.Z = (2 * value.Z) - 1; slope.Z = 2 * slope.Z; }
                else if (layer.Kind == LayerKind.Cone) { value.Z = 1 - value.Z; slope.Z = -slope.Z; }
                else if (layer.Kind == LayerKind.Cylinder) { value.Z = 0; slope.Z = 0; }
            }
            // Substituting value + slope*x gives the coefficients; cones test X^2 + Y^2 <= Z^2,
            // other kinds X^2 + Y^2 + Z^2 <= 1.
            var cone = layer.Kind == LayerKind.Cone;
            var direction = cone ? -1 : 1;
            if (!Quad((slope.X * slope.X) + (slope.Y * slope.Y) + (direction * slope.Z * slope.Z),
                    2 * ((value.X * slope.X) + (value.Y * slope.Y) + (direction * value.Z * slope.Z)),
                    (value.X * value.X) + (value.Y * value.Y) + (direction * value.Z * value.Z) - (cone ? 0 : 1)))
                return null;
        }

        return (lo, hi);
    }

    public PlanarMesh SliceWire(VolumeSampling grid, int index, CancellationToken token)
    {
        var mesh = new SpatialMesh(layer.Width, layer.Height);
        var left = new List<Point>();
        var right = new List<Point>();
        var z = grid.CenterZ(index);
        // Samples 513 evenly spaced heights across Min.Y..Max.Y plus every row center,
        // deduplicated and sorted, so the outline follows both the smooth profile and the actual
        // rows.
        foreach (var y in Enumerable.Range(0, 513)
                     .Select(i => grid.Min.Y + ((grid.Max.Y - grid.Min.Y) * i / 512.0))
                     .Concat(Enumerable.Range(0, grid.Count.Y).Select(grid.CenterY)).Distinct().Order())
        {
            token.ThrowIfCancellationRequested();
            if (Row(y, z) is not { } range) continue;
            left.Add(new(range.Start, y, z));
            right.Add(new(range.End, y, z));
        }
        // Left ends run upward and right ends back down, forming one closed loop; stroke width is
        // Stroke / 16.
        mesh.Path(left.Concat(right.AsEnumerable().Reverse()), true, layer.Stroke / 16.0);
        return mesh.Build();
    }
}
