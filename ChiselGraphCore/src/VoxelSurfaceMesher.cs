/*
 * Holds two mesh builders for voxel data. VoxelSurfaceMesher.Build scans an occupancy bit field
 * one face direction and plane at a time. It marks faces that no neighbour covers, then greedily
 * merges them into rectangles that become SpatialMesh quads. VoxelContours.Build takes a quad
 * surface on the 1/16 lattice and records each quad's span as start and stop events on every
 * lattice line it covers. It then sweeps each line for stretches where exposed faces bend across
 * two axes and writes them as segment quads. VoxelContours.Merge joins several PlanarMesh values
 * through one ContourMesh.
 */
using System.Collections;

namespace ChiselGraph.Core;

public static class VoxelContours
{
    /// <summary>
    /// Enumerates the sequence once, appending each mesh in order, and builds the combined mesh a
    /// single time at the end.
    /// </summary>
    public static PlanarMesh Merge(IEnumerable<PlanarMesh> meshes)
    {
        var merged = new ContourMesh();
        foreach (var mesh in meshes) merged.Append(mesh);
        return merged.Build();
    }

    /// <summary>
    /// Turns quads on the 1/16 lattice, such as ChiselCubes.Surface with its shared faces, into
    /// silhouette edges whose mask has a bit for every exposed axis direction. With merge set,
    /// pieces with equal masks join into one segment. truncated tells that maxSegments cut the
    /// output short.
    /// </summary>
    public static PlanarMesh Build(PlanarMesh surface, out bool truncated, int maxSegments, bool merge)
    {
        var buffer = new SegmentBuffer { xyz = surface.Positions, indices = [], maxSegments = maxSegments, positions = [], uv = [] };
        // Each lattice line collects a +1 event where a quad side starts along it and a −1 event
        // where it stops.
        var lines = new Dictionary<Line, List<Event>>();
        // Face is 2 × direction + side, where side 1 means the face lies toward the higher
        // coordinate across the line. Face ^ 2 is the opposite direction on the same half-plane.
        void Add(Line line, int from, int to, int face)
        {
            if (!lines.TryGetValue(line, out var events)) lines[line] = events = [];
            events.Add(new(from, face, 1)); events.Add(new(to, face, -1));
        }
        // Each quad uses six indices, as two triangles; only its first three corners are read, and
        // a and c are diagonally opposite.
        for (int i = 0; i < surface.Indices.Length; i += 6)
        {
            Cell3 a = ToCell(surface.Indices[i], ref buffer), b = ToCell(surface.Indices[i + 1], ref buffer),
                c = ToCell(surface.Indices[i + 2], ref buffer);
            // The normal axis n is the one on which opposite corners a and c agree.
            int n = Coordinate(a, 0) == Coordinate(c, 0) ? 0 : Coordinate(a, 1) == Coordinate(c, 1) ? 1 : 2, u = (n + 1) % 3, v = (n + 2) % 3;
            // For example, a = (16, 0, 32) and c = (32, 16, 32) agree only on z, so n = 2, u = 0,
            // v = 1, plane = 32, u spans 16 to 32 and v spans 0 to 16.
            int plane = Coordinate(a, n), u0 = Math.Min(Coordinate(a, u), Coordinate(c, u)),
                u1 = Math.Max(Coordinate(a, u), Coordinate(c, u)), v0 = Math.Min(Coordinate(a, v), Coordinate(c, v)), v1 = Math.Max(Coordinate(a, v), Coordinate(c, v));
            // Quads wind counterclockwise about their outward normal, so a positive turn from a→b to
            // b→c faces toward +n, direction 2n + 1.
            var d = 2 * n + ((Coordinate(b, u) - Coordinate(a, u)) * (Coordinate(c, v) - Coordinate(b, v)) >
                (Coordinate(b, v) - Coordinate(a, v)) * (Coordinate(c, u) - Coordinate(b, u)) ? 1 : 0);
            // Inner lattice lines get the face on both sides, so a large face still cancels the
            // small faces that meet it partway.
            for (int t = v0; t <= v1; t++)
            {
                // Line keeps the two cross coordinates in the order (Axis + 1) % 3, then (Axis +
                // 2) % 3; for a line along u that is v then n, hence (t, plane). The lowest line t
                // = v0 only gets side 1 and the highest, t = v1, only side 0.
                if (t < v1) Add(new(u, t, plane), u0, u1, 2 * d + 1);
                if (t > v0) Add(new(u, t, plane), u0, u1, 2 * d);
            }
            for (int t = u0; t <= u1; t++)
            {
                // Along v the following axes are n then u, so the cross coordinates flip to
                // (plane, t).
                if (t < u1) Add(new(v, plane, t), v0, v1, 2 * d + 1);
                if (t > u0) Add(new(v, plane, t), v0, v1, 2 * d);
            }
        }
        truncated = false;
        // Twelve slots, one for each of the six directions on each of the two sides of a line.
        var counts = new int[12];
        foreach (var (line, events) in lines)
        {
            events.Sort((x, y) => x.Position.CompareTo(y.Position));
            Array.Clear(counts);
            // start and mask describe the stretch that is open; a mask of 0 means no segment is
            // being built.
            int start = 0, mask = 0;
            for (int k = 0; k < events.Count && !truncated;)
            {
                int position = events[k].Position, next = 0;
                // All events at one position apply before any test, so a quad that ends where
                // another begins leaves no gap. Bit face / 2 of next is the direction d; for Axis
                // 0 the bend test below reads bits 2–3 and 4–5.
                for (; k < events.Count && events[k].Position == position; k++) counts[events[k].Face] += events[k].Delta;
                // A face is exposed unless the opposite face shares its half-plane, as between two
                // touching cubes.
                for (int face = 0; face < 12; face++) if (counts[face] > 0 && counts[face ^ 2] == 0) next |= 1 << face / 2;
                // Exposed faces across only one axis are a flat seam; an edge bends across both.
                if ((next >> 2 * ((line.Axis + 1) % 3) & 3) == 0 || (next >> 2 * ((line.Axis + 2) % 3) & 3) == 0) next = 0;
                // With merge on, a run of equal masks keeps its start and becomes one segment;
                // with it off, every event position splits the segment.
                if (merge && next == mask) continue;
                // Writes the stretch that ends here under the mask it had; a false return means
                // the segment cap was reached, so the sweep stops and later lines are skipped.
                if (mask != 0) truncated = !AddSegment(line, start, position, mask, ref buffer);
                (start, mask) = (position, next);
            }
            if (truncated) break;
        }
        // Returns whatever was written, which is all segments when truncated is false.
        return new([.. buffer.positions], [.. buffer.uv], [.. buffer.indices]);
    }

    readonly record struct Line(int Axis, int U, int V);
    readonly record struct Event(int Position, int Face, int Delta);

    /// <summary>
    /// Scales by 16 and rounds to the nearest integer, so a position of 0.5 becomes lattice cell 8.
    /// </summary>
    static Cell3 ToCell(int index, ref SegmentBuffer buffer) => new(
        (int)Math.Round(buffer.xyz[index * 3] * 16),
        (int)Math.Round(buffer.xyz[index * 3 + 1] * 16),
        (int)Math.Round(buffer.xyz[index * 3 + 2] * 16));
    /// <summary>
    /// Any axis other than 0 or 1 reads Z.
    /// </summary>
    internal static int Coordinate(Cell3 p, int axis) => axis switch { 0 => p.X, 1 => p.Y, _ => p.Z };

    /// <summary>
    /// Writes one segment as four corners: corners 0 and 3 sit at from, 1 and 2 at to, and all four
    /// share the same cross position, so the quad has no width. The uv pair carries the id and the
    /// length, with signs that tell the corners apart.
    /// </summary>
    static bool AddSegment(Line line, int from, int to, int mask, ref SegmentBuffer buffer)
    {
        // Six indices per segment, so this counts the segments written so far.
        if (buffer.indices.Count / 6 >= buffer.maxSegments) return false;
        int basePoint = buffer.positions.Count / 3;
        for (int corner = 0; corner < 4; corner++)
        {
            var lengthwise = corner == 0 || corner == 3 ? from : to;
            for (int axis = 0; axis < 3; axis++)
                buffer.positions.Add((axis == line.Axis ? lengthwise : axis == (line.Axis + 1) % 3 ? line.U : line.V) / 16f);
        }
        // Axis + 1 fills the low two bits and the mask sits above them, so id / 4 gives the mask
        // back; axis 2 with mask 5 gives 3 + 20 = 23.
        var id = line.Axis + 1 + 4 * mask;
        var len = (to - from) / 16f;
        buffer.uv.AddRange([-id, len, -id, -len, id, -len, id, len]);
        buffer.indices.AddRange([basePoint, basePoint + 1, basePoint + 2, basePoint, basePoint + 2, basePoint + 3]);
        return true;
    }

    /// <summary>
    /// Holds the input positions, the segment cap and the three output lists that AddSegment fills.
    /// </summary>
    private struct SegmentBuffer
    {
        public float[] xyz;

        public List<int> indices;

        public int maxSegments;

        public List<float> positions;

        public List<float> uv;
    }
}

/// <summary>Turns a binary voxel field into merged boundary faces.</summary>
public static class VoxelSurfaceMesher
{
    /// <summary>
    /// Returns null once SpatialMesh reaches VolumeMesher.MaxFaces; otherwise the mesh and the
    /// number of distinct cells that have at least one exposed face.
    /// </summary>
    public static (PlanarMesh Mesh, int Cells)? Build(BitArray occupied, Cell3 size, Point phase, int scale,
        double width, double height, CancellationToken token,
        Func<int, int, int, bool>? outside = null, bool solid = false, int depthLimit = 0)
    {
        var mesh = new SpatialMesh(width, height);
        // seen makes sure a cell exposed in several directions is counted once.
        var seen = new BitArray(occupied.Length); int cells = 0, depth; var dims = new[] { size.X, size.Y, size.Z };
        // X varies fastest: in a 4×3×2 field, cell (1, 2, 1) is at (1 × 3 + 2) × 4 + 1 = 21.
        int Index(int[] p) => (p[2] * size.Y + p[1]) * size.X + p[0];
        // An even d looks toward −axis and an odd d toward +axis, with axis = d / 2; u and v are
        // the next two axes in cyclic order.
        for (int d = 0; d < 6; d++)
        {
            int axis = d / 2, u = (axis + 1) % 3, v = (axis + 2) % 3, nu = dims[u], nv = dims[v];
            var positive = d % 2 == 1; var mask = new bool[nu * nv]; var groups = depthLimit > 0 ? new int[nu * nv] : null; var p = new int[3];
            for (int plane = 0; plane < dims[axis]; plane++)
            {
                // With solid set, only the outermost plane in each direction is scanned.
                if (solid && plane != (positive ? dims[axis] - 1 : 0)) continue;
                token.ThrowIfCancellationRequested();
                p[axis] = plane;
                for (int n = 0; n < nv; n++)
                    for (int m = 0; m < nu; m++)
                    {
                        p[u] = m; p[v] = n; var index = Index(p);
                        var next = plane + (positive ? 1 : -1); p[axis] = next;
                        // A neighbour past the field's edge counts as covered only if outside says
                        // so; without outside, faces on the boundary are always exposed.
                        var covered = next >= 0 && next < dims[axis] ? occupied[Index(p)] : outside != null && outside(p[0], p[1], p[2]);
                        p[axis] = plane; var face = occupied[index] && !covered;
                        mask[n * nu + m] = face;
                        if (face && groups is not null)
                        {
                            // Counts occupied cells going inward from the face, capped at
                            // depthLimit. With a limit of 3, an occupied cell behind the face and
                            // an empty one behind that give depth 2.
                            for (depth = 1; depth < depthLimit; depth++)
                            {
                                p[axis] = plane + depth * (positive ? -1 : 1);
                                var tested = p[axis] >= 0 && p[axis] < dims[axis] ? occupied[Index(p)] : outside != null && outside(p[0], p[1], p[2]);
                                if (!tested) break;
                            }
                            p[axis] = plane; groups[n * nu + m] = depth;
                        }
                        if (face && !seen[index]) { seen[index] = true; cells++; }
                    }
                // The face lies on the far side of the cell for positive directions, and the
                // result is shifted by phase and divided by scale; with scale 16 and phase 0,
                // lattice 8 maps to 0.5.
                Point Corner(int column, int row)
                {
                    p[axis] = plane + (positive ? 1 : 0);
                    p[u] = column;
                    p[v] = row;
                    return (new Point(p[0], p[1], p[2]) - phase) * (1d / scale);
                }
                // Greedy merge: a run grows along u, then rows grow along v while every cell in
                // the run fits. Covered cells are then cleared so later starts skip them.
                for (int n = 0; n < nv; n++)
                    for (int m = 0; m < nu;)
                    {
                        if (!mask[n * nu + m]) { m++; continue; }
                        // Hitting the face cap abandons the whole build instead of returning a
                        // partial mesh.
                        if (mesh.Faces >= VolumeMesher.MaxFaces) return null;
                        var group = groups?[n * nu + m] ?? 0;
                        var run = 1;
                        bool Fits(int cell) => mask[cell] && (groups is null || groups[cell] == group);
                        bool RowFits(int row)
                        {
                            for (int k = 0; k < run; k++) if (!Fits(row * nu + m + k)) return false;
                            return true;
                        }
                        while (m + run < nu && Fits(n * nu + m + run)) run++;
                        var rows = 1;
                        while (n + rows < nv && RowFits(n + rows)) rows++;
                        for (int y = n; y < n + rows; y++) Array.Clear(mask, y * nu + m, run);
                        var a00 = Corner(m, n); var a10 = Corner(m + run, n);
                        var a11 = Corner(m + run, n + rows); var a01 = Corner(m, n + rows);
                        // Negative faces list the corners in reverse order, and the run and row
                        // counts swap to match the edge that now comes first.
                        if (positive) mesh.Quad(a00, a10, a11, a01, run, rows, group);
                        else mesh.Quad(a00, a01, a11, a10, rows, run, group);
                        m += run;
                    }
            }
        }
        return (mesh.Build(), cells);
    }
}
