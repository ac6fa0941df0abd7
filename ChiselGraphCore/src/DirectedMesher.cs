/*
 * Builds meshes for a directed shape, either a straight segment or a ramp: an edge mesh of thin
 * lines in every case and, unless the display is continuous, a block mesh of exposed voxel faces.
 * A segment becomes the set of cells found by a grid traversal, and each cell face without a
 * neighbour in the set is emitted. A ramp is cut into x runs per (y, z) row from the planes of a
 * triangular prism, with faces emitted at run ends and where a run reaches past a neighbouring
 * row. All faces go through one Emit callback that throws the private DensityLimit at the face
 * cap, which Build turns into an empty block mesh.
 */
namespace ChiselGraph.Core;

public static class DirectedMesher
{
    /// <summary>
    /// The edge mesh is always returned. Block faces are added only when Display is not Continuous.
    /// Hitting the face cap returns an empty block mesh with the volume-dense message.
    /// </summary>
    public static ShapeMeshes Build(Overlay layer, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        layer.Validate();
        var vertices = DirectedGeometry.Vertices(layer);

        var edges = new SpatialMesh(1, 1);
        var thickness = layer.Stroke / 16;
        if (layer.Kind == LayerKind.Ramp)
        {
            // Prism faces share edges, so each undirected vertex pair is drawn only once.
            var drawn = new HashSet<(int, int)>();
            foreach (var face in RampFaces)
                for (var i = 0; i < face.Length; i++)
                {
                    var a = face[i];
                    var b = face[(i + 1) % face.Length];
                    if (drawn.Add((Math.Min(a, b), Math.Max(a, b)))) edges.Line(vertices[a], vertices[b], thickness, true);
                }
        }
        else
        {
            edges.Line(vertices[0], vertices[1], thickness, true);
            // Other kinds draw the segment from vertex 0 to 1 plus a small three-axis cross at
            // every vertex, at least 0.08 in radius.
            var radius = Math.Max(.08, thickness * 1.5);
            foreach (var vertex in vertices)
                foreach (var axis in new Point[] { new(1, 0, 0), new(0, 1, 0), new(0, 0, 1) })
                    edges.Line(vertex - axis * radius, vertex + axis * radius, thickness * .7, true);
        }
        var edgeMesh = edges.Build();
        if (layer.Display == ShapeDisplay.Continuous)
            return new ShapeMeshes(edgeMesh, new PlanarMesh([], [], []), 0);

        var scale = layer.ShapeCellsPerBlock;
        var voxelKey = ShapeKey.From(layer);
        var phase = new Point(voxelKey.PhaseX, voxelKey.PhaseY, voxelKey.PhaseZ);
        var mesh = new SpatialMesh(1, 1);
        var emitted = new HashSet<Cell3>();
        // Face indices follow Neighbors. The cell is shifted back by the phase and scaled by
        // 1/scale into block units, and because emitted is a set, the reported count is the number
        // of distinct cells that received a face.
        void Emit(Cell3 cell, int face)
        {
            token.ThrowIfCancellationRequested();
            if (mesh.Faces >= VolumeMesher.MaxFaces)
                throw new DensityLimit();
            emitted.Add(cell);
            mesh.VoxelFace((new Point(cell.X, cell.Y, cell.Z) - phase) * (1d / scale), 1d / scale, face);
        }

        try
        {
            if (layer.Kind == LayerKind.Ramp)
                Ramp(layer, vertices, phase, Emit, token);
            else
            {
                var cells = LineCells(layer, phase, token);
                // Sorting gives a face order independent of hash-set order; a face is emitted only
                // where the neighbouring cell along that axis is absent.
                foreach (var cell in cells.OrderBy(c => c.Z).ThenBy(c => c.Y).ThenBy(c => c.X))
                    for (var axis = 0; axis < Neighbors.Length; axis++)
                    {
                        var step = Neighbors[axis];
                        if (!cells.Contains(new Cell3(cell.X + step.X, cell.Y + step.Y, cell.Z + step.Z)))
                            Emit(cell, axis);
                    }
            }
            return new ShapeMeshes(edgeMesh, mesh.Build(), emitted.Count);
        }
        catch (DensityLimit)
        {
            // Both the face cap and LineCells' step guard end up here, and the edge mesh is still
            // returned.
            return new ShapeMeshes(edgeMesh, new PlanarMesh([], [], []), 0, L10n.Get("volume-dense"));
        }
    }

    /// <summary>
    /// Walks the cells crossed by the segment from the phase point, with the direction scaled to
    /// cells: delta is the parameter span of one cell per axis and next is the parameter of the
    /// next boundary. For example, an x amount of 2.5 from phase 0 gives cells 0, 1 and 2, with
    /// delta 0.4 and the first crossing at 0.4.
    /// </summary>
    public static HashSet<Cell3> LineCells(Overlay layer, Point phase, CancellationToken token = default)
    {
        static double Component(Point value, int axis) => axis switch { 0 => value.X, 1 => value.Y, _ => value.Z };
        var voxelDirection = DirectedGeometry.Direction(layer) * layer.ShapeCellsPerBlock;
        var basisZ = Geometry.Basis(layer.Anchor?.Face ?? Face.South).Normal;
        var cell = new int[3];
        var end = new int[3];
        var step = new int[3];
        var next = new double[3];
        var delta = new double[3];
        for (var axis = 0; axis < 3; axis++)
        {
            var amount = Component(voxelDirection, axis);
            var boundary = Component(phase, axis);
            step[axis] = Math.Sign(amount);
            // The start is nudged along the travel direction and the end pulled back, so an
            // endpoint exactly on a cell boundary does not claim the next cell. Axes that don't
            // move use the anchor face's Z basis, so ties fall on a consistent side. A move shorter
            // than the nudge keeps its end in the start cell rather than behind it.
            var tieBias = step[axis] == 0 ? Component(basisZ, axis) * 1e-7 : step[axis] * 1e-7;
            cell[axis] = (int)Math.Floor(boundary + tieBias);
            end[axis] = (int)Math.Floor(boundary + amount + (step[axis] == 0 ? tieBias : -tieBias));
            if ((end[axis] - cell[axis]) * step[axis] < 0) end[axis] = cell[axis];
            delta[axis] = step[axis] == 0 ? double.PositiveInfinity : Math.Abs(1 / amount);
            next[axis] = step[axis] == 0 ? double.PositiveInfinity
                : (cell[axis] + (step[axis] > 0 ? 1 : 0) - boundary) / amount;
        }
        var cells = new HashSet<Cell3>();
        for (var guard = 0; guard < 16384; guard++)
        {
            token.ThrowIfCancellationRequested();
            cells.Add(new Cell3(cell[0], cell[1], cell[2]));
            if (cell.SequenceEqual(end)) return cells;
            // Every axis whose next crossing ties the earliest within 1e-10 steps at once, so a
            // line through a cell corner moves straight to the diagonal cell without touching a
            // side cell; more than 16384 steps throws DensityLimit.
            var moment = next.Min();
            for (var axis = 0; axis < 3; axis++)
                if (next[axis] <= moment + 1e-10)
                {
                    cell[axis] += step[axis];
                    next[axis] += delta[axis];
                }
        }
        throw new DensityLimit();
    }

    /// <summary>
    /// The order fixes the face index passed to VoxelFace (0 -X, 1 +X, 2 -Y, 3 +Y, 4 -Z, 5 +Z), and
    /// Ramp's literal indices use the same order.
    /// </summary>
    private static readonly Cell3[] Neighbors =
    [
        new(-1, 0, 0), new(1, 0, 0), new(0, -1, 0), new(0, 1, 0), new(0, 0, -1), new(0, 0, 1)
    ];
    /// <summary>
    /// Vertex indices of a triangular prism: two triangular ends and three quad sides.
    /// </summary>
    private static readonly int[][] RampFaces =
    [
        [0, 2, 1], [3, 4, 5], [0, 1, 4, 3], [1, 2, 5, 4], [2, 0, 3, 5]
    ];

    private static void Ramp(Overlay layer, Point[] vertices, Point phase, Action<Cell3, int> emit,
        CancellationToken token)
    {
        // Each face normal comes from the face's first three vertices and is flipped away from the
        // vertex average, so points inside satisfy Normal·p <= Limit.
        var center = vertices.Aggregate(default(Point), (a, b) => a + b) * (1d / vertices.Length);
        var planes = RampFaces.Select(face =>
        {
            var a = vertices[face[0]];
            var normal = (vertices[face[1]] - a).Cross(vertices[face[2]] - a);
            normal *= 1d / Math.Sqrt(normal.Dot(normal));
            if (normal.Dot(center - a) > 0) normal *= -1d;
            return new HalfSpace(normal, normal.Dot(a));
        }).ToArray();
        var (min, max) = DirectedGeometry.Bounds(layer);
        var scale = layer.ShapeCellsPerBlock;
        // Cell index ranges covering the bounds in scaled, phase-shifted coordinates; the 1e-8
        // nudges keep a bound lying on a boundary from adding a cell, so bounds 0 to 2 at scale 1
        // and phase 0 give cells 0 and 1.
        int x0 = (int)Math.Floor(min.X * scale + phase.X + 1e-8), x1 = (int)Math.Ceiling(max.X * scale + phase.X - 1e-8) - 1,
            y0 = (int)Math.Floor(min.Y * scale + phase.Y + 1e-8), y1 = (int)Math.Ceiling(max.Y * scale + phase.Y - 1e-8) - 1,
            z0 = (int)Math.Floor(min.Z * scale + phase.Z + 1e-8), z1 = (int)Math.Ceiling(max.Z * scale + phase.Z - 1e-8) - 1;
        // The row count is checked against the row cap before any row is computed.
        if ((long)(y1 - y0 + 1) * (z1 - z0 + 1) > VolumeMesher.MaxRows) throw new DensityLimit();
        // Sample coordinate of a cell: the midpoint of the part of that cell lying inside the
        // bounds, in block units.
        double Center(int index, double offset, double low, double high)
            => (Math.Max(low, (index - offset) / scale) + Math.Min(high, (index + 1 - offset) / scale)) * .5;
        var rows = new Dictionary<(int Y, int Z), (int Start, int End)>();
        (int Start, int End) Row(int yi, int zi)
        {
            // Rows are cached because each one is read for itself and as a neighbour of up to four
            // others; out-of-range rows are the empty run (0, -1). The x interval is intersected
            // over all planes at the row's sample y and z.
            if (yi < y0 || yi > y1 || zi < z0 || zi > z1) return (0, -1);
            if (rows.TryGetValue((yi, zi), out var cached)) return cached;
            var y = Center(yi, phase.Y, min.Y, max.Y);
            var z = Center(zi, phase.Z, min.Z, max.Z);
            double rowStart = min.X, rowEnd = max.X;
            foreach (var plane in planes)
            {
                var limit = plane.Limit - plane.Normal.Y * y - plane.Normal.Z * z;
                if (Math.Abs(plane.Normal.X) < 1e-10)
                {
                    if (limit < -1e-9) { rowStart = 1; rowEnd = 0; break; }
                    continue;
                }
                if (plane.Normal.X > 0) rowEnd = Math.Min(rowEnd, limit / plane.Normal.X);
                else rowStart = Math.Max(rowStart, limit / plane.Normal.X);
            }
            // The run holds the cells whose sample centre lies in the interval with 1e-9 slack;
            // Boundary returns the first cell inside and one past the last.
            var row = rowStart > rowEnd ? (0, -1) : (Boundary(rowStart, false), Boundary(rowEnd, true) - 1);
            rows.Add((yi, zi), row);
            return row;
        }
        int Boundary(double target, bool upper)
        {
            // Binary search over x0..x1+1 for the first index whose centre fails the test: below
            // the target for the lower end, at or below it for the upper end.
            int low = x0, high = x1 + 1;
            while (low < high)
            {
                var middle = low + (high - low) / 2;
                var center = Center(middle, phase.X, min.X, max.X);
                if (upper ? center <= target + 1e-9 : center < target - 1e-9) low = middle + 1; else high = middle;
            }
            return low;
        }
        for (var z = z0; z <= z1; z++)
            for (var y = y0; y <= y1; y++)
            {
                token.ThrowIfCancellationRequested();
                var row = Row(y, z);
                if (row.Start > row.End) continue;
                // A run is contiguous, so only its two end cells have exposed x faces.
                emit(new Cell3(row.Start, y, z), 0);
                emit(new Cell3(row.End, y, z), 1);
                void DrawMissing((int Start, int End) missing, Action<int> draw)
                {
                    // Emits the cells of this run that lie outside the neighbour's run. An empty
                    // neighbour (0, -1) still yields the whole run: for run -3..2 the two loops
                    // draw -3..-1 and 0..2.
                    for (var x = row.Start; x <= Math.Min(row.End, missing.Start - 1); x++) draw(x);
                    for (var x = Math.Max(row.Start, missing.End + 1); x <= row.End; x++) draw(x);
                }
                DrawMissing(Row(y - 1, z), x => emit(new Cell3(x, y, z), 2));
                DrawMissing(Row(y + 1, z), x => emit(new Cell3(x, y, z), 3));
                DrawMissing(Row(y, z - 1), x => emit(new Cell3(x, y, z), 4));
                DrawMissing(Row(y, z + 1), x => emit(new Cell3(x, y, z), 5));
            }
    }

    private sealed class DensityLimit : Exception;
    private readonly record struct HalfSpace(Point Normal, double Limit);
}
