/*
 * Tracks how far a build has progressed against a template, cell by cell, and turns the
 * differences into drawable meshes. Update reads block snapshots, stores a Delta of missing and
 * excess voxels for each read cell, and keeps the missing, excess and revision counters in step.
 * PrepareMeshes copies the stored deltas, and BuildMeshes ranks the work cells by distance to the
 * focus, fits them to a segment budget, and gives every cell left over a box outline instead.
 * Contour meshes are kept in a cache per cell, and the same Delta instance is what makes a cached
 * mesh reusable. ContourMesh and HalfPlane are small geometry helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace ChiselGraph.Core;

public sealed class ConstructionTracker
{
    readonly ConstructionTemplate template;

    /// <summary>
    /// Holds only cells whose snapshot was available, so a cell missing from it counts as unknown
    /// in UnknownCount.
    /// </summary>
    readonly Dictionary<BlockCell, Delta> states = new();
    /// <summary>
    /// The Actual slot holds the Delta instance the meshes were built from, and Contours compares
    /// it by reference to tell whether the cache entry is still valid.
    /// </summary>
    readonly Dictionary<BlockCell, (Delta Actual, PlanarMesh Missing, PlanarMesh Excess)> meshes = new();
    readonly BlockCell[] order;
    readonly Queue<BlockCell> pending = new();
    /// <summary>
    /// Mirrors pending so that a cell notified several times before it is read is queued only once.
    /// </summary>
    readonly HashSet<BlockCell> queued = new();
    readonly Point initialCamera;
    /// <summary>
    /// cursor is the next index into order for the round-robin scan; visited counts scan steps up
    /// to order.Length and drives Progress.
    /// </summary>
    int cursor, visited;

    public ConstructionTracker(ConstructionTemplate template, Point camera)
    {
        this.template = template;
        initialCamera = camera;
        // The first scan is starting from the camera. After that the
        // scan resumes at the beginning, only honouring budget.
        order = template.Cells.Keys.OrderBy(c => Distance(c, camera)).ToArray();
    }
    /// <summary>
    /// Squared distance from the cell centre, which is enough for ordering and avoids a square
    /// root.
    /// </summary>
    static double Distance(BlockCell c, Point camera) { var d = new Point(c.X + .5, c.Y + .5, c.Z + .5) - camera; return d.Dot(d); }

    /// Marks one occupied template cell whose material changed.
    public void Notify(BlockCell cell)
    {
        // Cells outside the template are ignored, and a cell that is already queued is not added
        // again.
        if (template.Cells.ContainsKey(cell) && queued.Add(cell)) pending.Enqueue(cell);
    }

    /// Reads up to budget template cells, taking notified cells and the fair
    /// scan in turn, and returns how many were read.
    public int Update(IReadOnlyBlocks blocks, int budget)
    {
        // Each cell is read at most once per call, and the loop also ends once every template cell
        // has been seen, even with budget left.
        var seen = new HashSet<BlockCell>();
        int processed = 0;
        while (processed < budget &&
               order.Length > 0 && seen.Count < order.Length)
        {
            BlockCell cell;
            // Even slots take a notified cell first. A duplicate skipped by seen does not raise
            // processed, so the next pass also tries the queue.
            if (processed % 2 == 0 && pending.TryDequeue(out var immediate))
            { cell = immediate; queued.Remove(cell); }
            else
            {
                cell = order[cursor];
                cursor = (cursor + 1) % order.Length;
                // Saturates, so Progress reaches 100 after one full pass and stays there.
                visited = Math.Min(order.Length, visited + 1);
            }
            if (!seen.Add(cell)) continue;
            processed++;

            var snapshot = blocks.Snapshot(cell, true);
            var model = template.Cells[cell];
            // A null snapshot leaves the cell unknown. A non-construction material counts as all
            // air at resolution 16.
            var actual = snapshot is null ? null :
                snapshot.ConstructionMaterial
                    ? snapshot.Voxels.Expand(16)
                    : BlockVoxels.Air(16);
            states.TryGetValue(cell, out var old);
            // The cell was unknown and still is, so nothing changes.
            if (actual is null && old is null) continue;
            // An unchanged reading keeps the old Delta, which keeps its cached meshes and segment
            // count.
            if (actual is not null && old?.Actual.Equals(actual) == true)
                continue;
            // Remove the old aggregate before adding the new one, allowing
            // either activity counter to return exactly to zero.
            if (old is not null)
            { if (!old.Missing.Empty) MissingCount--;
              if (!old.Excess.Empty) ExcessCount--; }
            if (actual is null)
            {
                // The counters were already decremented above, so a cell that becomes unknown
                // drops out of both counts.
                states.Remove(cell);
            }
            else
            {
                var (missing, excess) = model.Desired.Compare(actual);
                // Excess outside the model's domain is ignored, so only voxels inside the domain
                // count as wrong.
                excess = excess.Intersect(model.Domain);
                states[cell] = new Delta(actual, missing, excess);
                if (!missing.Empty) MissingCount++;
                if (!excess.Empty) ExcessCount++;
            }
            // Increases on every stored change, including a cell becoming unknown.
            Revision++;
        }
        return processed;
    }

    public int UnknownCount => order.Length - states.Count;
    public long Revision { get; private set; }
    public int MissingCount { get; private set; }
    public int ExcessCount { get; private set; }
    /// <summary>
    /// For example, 40 cells with visited at 10 give 10 * 100 / 40 = 25.
    /// </summary>
    public int Progress => order.Length == 0 ? 100 : Math.Min(100, visited * 100 / order.Length);

    /// Returns the centre of the nearest cell with work that the ray hits
    /// within range, or fallback when it hits none.
    public Point RayFocus(Point eye, Point direction, double range, Point fallback)
    {
        // Starting best at range makes the slab tests reject any hit farther than range.
        double best = range; var result = fallback;
        foreach (var (cell, state) in states)
        {
            if (!state.Work) continue;
            // near starts at 0, so boxes behind the eye are not hit.
            double near = 0, far = best;
            bool Axis(double origin, double ray, double min)
            {
                // A ray parallel to this slab hits only if the origin already lies between min and
                // min + 1.
                if (Math.Abs(ray) < 1e-10) return origin >= min && origin <= min + 1;
                var a = (min - origin) / ray;
                var b = (min + 1 - origin) / ray;
                near = Math.Max(near, Math.Min(a, b));
                far = Math.Min(far, Math.Max(a, b));
                return far >= near;
            }
            if (Axis(eye.X, direction.X, cell.X) && Axis(eye.Y, direction.Y, cell.Y) &&
                Axis(eye.Z, direction.Z, cell.Z) && near < best)
                (best, result) = (near, new Point(cell.X + .5,
                    cell.Y + .5, cell.Z + .5));
        }
        return result;
    }

    /// <summary>
    /// Uses the initial camera as both camera and focus, with unlimited render and focus radii and
    /// the default detail budget.
    /// </summary>
    public ConstructionMeshes Meshes() => Meshes(new(initialCamera, initialCamera, int.MaxValue,
        int.MaxValue, new PerformanceOptions().DetailBudget));
    public ConstructionMeshes Meshes(ConstructionView view) => PrepareMeshes(view)();

    public Func<ConstructionMeshes> PrepareMeshes(ConstructionView view, CancellationToken token = default)
    {
        // Copies only the dictionary, so the Delta records, and their Segments fields, are shared
        // with states.
        var snapshot = new Dictionary<BlockCell, Delta>(states);
        return () => BuildMeshes(view, snapshot, token);
    }

    ConstructionMeshes BuildMeshes(ConstructionView view,
        Dictionary<BlockCell, Delta> snapshot, CancellationToken token)
    {
        // Collects the work cells within the render radius with their squared
        // distance to the focus, and counts the work cells outside it.
        var ordered = new List<(BlockCell Cell, Delta State, double Distance)>();
        int outside = 0;
        foreach (var (cell, state) in snapshot)
        {
            if (!state.Work) continue;
            // The offset runs from the camera to the nearest point of the unit box, so it is zero
            // when the camera is inside the cell.
            var offset = view.Camera - new Point(
                Math.Clamp(view.Camera.X, cell.X, cell.X + 1),
                Math.Clamp(view.Camera.Y, cell.Y, cell.Y + 1),
                Math.Clamp(view.Camera.Z, cell.Z, cell.Z + 1));
            // Casting to double keeps int.MaxValue from overflowing when squared.
            if (offset.Dot(offset) > view.RenderRadius * (double)view.RenderRadius) { outside++; continue; }
            ordered.Add((cell, state, Distance(cell, view.Focus)));
        }
        // Ties in distance are broken by X, Y and Z, so equal distances always come out in the
        // same order.
        ordered.Sort((a, b) => { int r = a.Distance.CompareTo(b.Distance);
            if (r != 0) return r; r = a.Cell.X.CompareTo(b.Cell.X);
            if (r != 0) return r; r = a.Cell.Y.CompareTo(b.Cell.Y);
            return r != 0 ? r : a.Cell.Z.CompareTo(b.Cell.Z); });
        int required = 0, chosen = 0;
        foreach (var item in ordered)
        {
            token.ThrowIfCancellationRequested();
            // Segments is -1 until it is first computed, and then it stays with that Delta.
            if (item.State.Segments < 0)
            {
                var (m, e) = Contours(item.Cell, snapshot, token);
                // Each segment takes six indices.
                item.State.Segments = (m.Indices.Length + e.Indices.Length) / 6;
                // The meshes are cached only when the cell still fits in the
                // detail budget.
                if (chosen + item.State.Segments <= view.DetailBudget)
                    meshes[item.Cell] = (item.State, m, e);
            }
            required += item.State.Segments;
            // Greedy fit: a cell that does not fit is skipped, but smaller cells after it can
            // still be counted.
            if (chosen + item.State.Segments <= view.DetailBudget)
                chosen += item.State.Segments;
        }
        // When all cells together need more segments than the budget, only
        // cells within the focus radius are drawn in detail. A cell that is
        // not drawn in detail gets a box outline instead.
        bool wide = required > view.DetailBudget;
        var detailed = new HashSet<BlockCell>();
        var missing = new List<PlanarMesh>(); var excess = new List<PlanarMesh>();
        var outlines = new ContourMesh();
        int segments = 0, approximate = 0, focusLimited = 0;
        foreach (var item in ordered)
        {
            token.ThrowIfCancellationRequested();
            bool focused = item.Distance <= (double)view.FocusRadius *
                view.FocusRadius;
            // A cell is detailed when the budget is not exceeded overall, or it is focused, and
            // its segments still fit. Any other cell gets an outline, and a focused one counts as
            // focus-limited.
            if (!((!wide || focused) && segments + item.State.Segments <= view.DetailBudget))
            { approximate++; if (focused) focusLimited++;
              outlines.Block(new Point(item.Cell.X, item.Cell.Y, item.Cell.Z) - template.Origin); continue; }
            var (m, e) = Contours(item.Cell, snapshot, token);
            meshes[item.Cell] = (item.State, m, e);
            detailed.Add(item.Cell);
            missing.Add(m); excess.Add(e); segments += item.State.Segments;
        }
        // Keeps only the meshes drawn this time, so the cache stays no larger than the detailed
        // set.
        foreach (var key in meshes.Keys.Where(c => !detailed.Contains(c)).ToArray()) meshes.Remove(key);
        var detailedMissing = VoxelContours.Merge(missing); var detailedExcess = VoxelContours.Merge(excess);
        return new(template.Origin, detailedMissing, detailedExcess, outlines.Build(),
            new ConstructionDiagnostics(detailed.Count, approximate, outside, (detailedMissing.Indices.Length +
            detailedExcess.Indices.Length) / 6, required, focusLimited));
    }

    (PlanarMesh Missing, PlanarMesh Excess) Contours(BlockCell cell,
        Dictionary<BlockCell, Delta> snapshot, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var state = snapshot[cell];
        // A new Delta from Update makes any cached entry stale, even when the cell has not
        // changed.
        if (meshes.TryGetValue(cell, out var cached) && ReferenceEquals(cached.Actual, state))
            return (cached.Missing, cached.Excess);
        // Mesh coordinates are relative to the template origin, matching the outlines and the
        // returned Origin.
        var local = new Point(cell.X, cell.Y, cell.Z) - template.Origin;
        return (VoxelContours.Build(ChiselCubes.Surface(state.Missing, local), out _, int.MaxValue, true),
            VoxelContours.Build(ChiselCubes.Surface(state.Excess, local), out _, int.MaxValue, true));
    }

    /// <summary>
    /// Segments is a mutable cache on a record. It is not part of equality, and it is shared with
    /// every snapshot that holds the same instance.
    /// </summary>
    sealed record Delta(BlockVoxels Actual, BlockVoxels Missing, BlockVoxels Excess)
    { public int Segments = -1; public bool Work => !Missing.Empty || !Excess.Empty; }
}

/// Collects box edges, each with a bit for every exposed face direction.
/// Coincident edges merge their bits, and Build turns the edges into one
/// contour mesh.
public sealed class ContourMesh
{
    readonly Dictionary<Edge, int> edges = new();
    /// <summary>
    /// Edges match only when every float coordinate, the axis and the length are exactly equal.
    /// </summary>
    readonly record struct Edge(float X, float Y, float Z, int Axis, float Length);
    public void Append(PlanarMesh mesh)
    {
        for (int i = 0; i < mesh.Indices.Length; i += 6)
        { int a = mesh.Indices[i]; int m = (int)Math.Abs(mesh.Uv[a * 2]);
          Add(new Edge(mesh.Positions[a * 3], mesh.Positions[a * 3 + 1],
            mesh.Positions[a * 3 + 2], (m & 3) - 1, mesh.Uv[a * 2 + 1]), m >> 2); }
    }
    void Add(Edge edge, int mask) => edges[edge] = edges.GetValueOrDefault(edge) | mask;
    public void Block(Point origin)
    {
        for (int axis = 0; axis < 3; axis++) for (int a = 0; a <= 1; a++) for (int b = 0; b <= 1; b++)
        {
            var p = origin + (axis == 0 ? new Point(0, a, b) : axis == 1 ? new Point(b, 0, a) : new Point(a, b, 0));
            // The bit is 2 * faceAxis + side. For axis 0 with a = 1 and b = 0, the mask is bit 3
            // (axis 1 high) | bit 4 (axis 2 low).
            int mask = 1 << (2 * ((axis + 1) % 3) + a) | 1 << (2 * ((axis + 2) % 3) + b);
            Add(new Edge((float)p.X, (float)p.Y, (float)p.Z, axis, 1f), mask);
        }
    }
    public PlanarMesh Build()
    {
        var surface = new SpatialMesh(1, 1);
        foreach (var (edge, mask) in edges)
        {
            var a = new Point(edge.X, edge.Y, edge.Z);
            // The edge runs from a for Length units along its axis.
            var b = a + (edge.Axis == 0 ? new Point(edge.Length, 0, 0) : edge.Axis == 1 ? new Point(0, edge.Length, 0) : new Point(0, 0, edge.Length));
            surface.Contour(a, b, edge.Axis, mask);
        }
        return surface.Build();
    }
}

/// <summary>
/// Depth is positive when Normal·p is below Limit. With Normal (1, 0), Limit 2 and p (0.5, 3), it
/// gives 1.5.
/// </summary>
public readonly record struct HalfPlane(Point2 Normal, double Limit)
{ public double Depth(Point2 p) => Limit - Normal.X * p.X - Normal.Y * p.Y; }
