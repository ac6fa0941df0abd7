/*
 * Incrementally checks a mirrored layout. For each source cell it snapshots the block and its
 * reflected target, reflects the source voxels and compares them with the target, and keeps a Pair
 * of missing (Add) and excess (Cut) voxels with running totals. Notify queues edited cells, and
 * each Update call spends its budget first on queued cells and then on a cursor that cycles
 * through the layout. Revision increases whenever a stored pair is added, replaced or removed.
 * Meshes turns the stored pairs into capped marker, reference and focus-helper meshes.
 */
namespace ChiselGraph.Core;

public sealed class SymmetryTracker : ISymmetryTracker
{
    public const int MaxMarkers = 1024, MaxFaces = 24576, MaxPairs = 8192;
    public SymmetryLayout Layout { get; }
    public long Revision { get; private set; }
    public int MissingCount { get; private set; }
    public int ExcessCount { get; private set; }
    public int CompleteCount { get; private set; }
    public bool Scanned { get; private set; }
    public SymmetryKey Key => Layout.Key;
    public int CellCount => Layout.Count;
    public bool CapacityReached { get; private set; }
    /// <summary>
    /// Gives the cursor percentage until the first full pass; the long product avoids int overflow,
    /// and an empty layout reads 100.
    /// </summary>
    public int Progress => Layout.Count == 0 || Scanned ? 100 : (int)(100L * cursor / Layout.Count);

    public BlockCell? SourceFor(BlockCell cell) => Layout.SourceFor(cell) is { } source ? Layout.World(source) : null;

    /// <summary>
    /// Keyed by source cell; completed holds exactly the keys whose pair is complete and supplies
    /// eviction candidates at capacity.
    /// </summary>
    private readonly Dictionary<Cell3, Pair> pairs = [];
    private readonly HashSet<Cell3> completed = [];
    private readonly Queue<Cell3> changed = new();
    /// <summary>
    /// Mirrors the contents of changed, so a cell is queued at most once.
    /// </summary>
    private readonly HashSet<Cell3> queued = [];
    private int cursor;
    private sealed class Pair
    {
        public BlockGroup SourceGroup { get; }
        public BlockGroup TargetGroup { get; }
        public BlockVoxels OriginalSource { get; }
        public BlockVoxels Source { get; }
        public BlockVoxels Target { get; }
        public BlockVoxels Add { get; }
        public BlockVoxels Cut { get; }
        public bool Missing => !Add.Empty;
        public bool Excess => !Cut.Empty;
        public bool Complete => Add.Empty && Cut.Empty;

        /// <summary>
        /// Add and Cut come from comparing the reflected source with the target, and one pair can
        /// be both missing and excess.
        /// </summary>
        public Pair(BlockVoxels source, BlockVoxels target, int mirrorCoordinate,
            BlockGroup sourceGroup = BlockGroup.Building, BlockGroup targetGroup = BlockGroup.Building, BlockVoxels? originalSource = null)
        {
            OriginalSource = originalSource ?? source;
            SourceGroup = sourceGroup;
            TargetGroup = targetGroup;
            Source = source;
            Target = target;
            (Add, Cut) = source.Reflect(mirrorCoordinate).Compare(target);
        }

        /// <summary>
        /// Returns itself when it is already at the requested resolution; otherwise it coarsens
        /// both sides and recomputes, keeping the groups and the uncoarsened original source.
        /// </summary>
        public Pair AtScale(int scale, int mirrorCoordinate) => Source.Resolution == scale ? this :
            new(Source.Coarsen(scale), Target.Coarsen(scale), mirrorCoordinate, SourceGroup, TargetGroup, OriginalSource);
    }

    public SymmetryTracker(Overlay layer) { Layout = new(layer); Scanned = Layout.Count == 0; }

    public void Notify(BlockCell position)
    {
        // The position is mapped through SourceFor; a request is dropped when 4096 are pending,
        // when there is no source, or when the source is already queued.
        if (changed.Count >= 4096 || Layout.SourceFor(position) is not { } source || !queued.Add(source)) return;
        changed.Enqueue(source);
    }

    public int Update(IReadOnlyBlocks blocks, int budget)
    {
        // remaining limits the cursor to one pass over the layout per call, while queued cells are
        // drained first and do not count against it.
        int used = 0, remaining = Layout.Count;
        while (used < budget && (remaining > 0 || changed.Count > 0))
        {
            Cell3 cell;
            if (changed.TryDequeue(out cell)) queued.Remove(cell);
            else
            {
                remaining--;
                cell = Layout.At(cursor++);
                if (cursor >= Layout.Count) { cursor = 0; Scanned = true; }
            }
            // Each visited cell costs 1, a partial block 31 more and a central cell another 31, so
            // a partial central cell costs 63; used can overshoot, but the result is capped at
            // budget.
            used++;
            if (!Layout.IsSource(cell)) continue;
            Cell3 target = Layout.Reflect(cell);
            BlockSnapshot? sourceBlock = blocks.Snapshot(Layout.World(cell), Key.Details || Key.Reference);
            // A target outside the layout yields no pair and forgets any old one; a cell that is
            // its own target reuses the source snapshot.
            BlockSnapshot? targetBlock = sourceBlock != null && Layout.Inside(target)
                ? target == cell ? sourceBlock : blocks.Snapshot(Layout.World(target), Key.Details) : null;
            var source = sourceBlock?.Voxels;
            var targetVoxels = targetBlock?.Voxels;
            pairs.TryGetValue(cell, out var old);
            if (source == null || targetVoxels == null)
            {
                if (old != null) Forget(cell);
                continue;
            }
            if (!source.Full && !source.Empty || !targetVoxels.Full && !targetVoxels.Empty) used += 31;
            source = source.Coarsen(Key.Grid);
            targetVoxels = targetVoxels.Coarsen(Key.Grid);
            // Central cells are cut with Half, keeping one half on the source side and the other
            // half on the target side.
            if (Layout.Central(cell))
            {
                source = Layout.Half(source, true);
                targetVoxels = Layout.Half(targetVoxels, false);
                used += 31;
            }
            if (source.Empty && targetVoxels.Empty)
            {
                Forget(cell);
                continue;
            }
            // An unchanged pair is skipped without touching counts or Revision; in Reference mode
            // the uncoarsened source must also match, because coarsening can hide a change.
            if (old != null && old.Source.Equals(source) && old.Target.Equals(targetVoxels) &&
                old.SourceGroup == sourceBlock!.Group && old.TargetGroup == targetBlock!.Group &&
                (!Key.Reference || old.OriginalSource.Equals(sourceBlock.Voxels))) continue;
            var pair = new Pair(source, targetVoxels, Layout.MirrorCoordinate, sourceBlock!.Group, targetBlock!.Group,
                Key.Reference ? sourceBlock.Voxels : null);
            // Only new cells are limited. At MaxPairs, a new complete pair is dropped, while an
            // incomplete one replaces an arbitrary stored complete pair or is dropped if there is
            // none.
            if (old == null && pairs.Count >= MaxPairs)
            {
                CapacityReached = true;
                if (pair.Complete || completed.Count == 0) continue;
                Forget(completed.First());
            }
            // The old contributions are removed before the new ones are added, so the totals stay
            // equal to the counts over the stored pairs.
            Count(old, -1);
            Count(pair, 1);
            pairs[cell] = pair;
            if (pair.Complete) completed.Add(cell); else completed.Remove(cell);
            Revision++;
        }
        return Math.Min(budget, used);
    }

    private void Forget(Cell3 source)
    {
        if (!pairs.Remove(source, out var old)) return;
        Count(old, -1);
        completed.Remove(source);
        Revision++;
    }

    private void Count(Pair? pair, int direction)
    {
        if (pair == null) return;
        // Missing and Excess can both count for one pair, and Complete excludes both.
        if (pair.Missing) MissingCount += direction;
        if (pair.Excess) ExcessCount += direction;
        if (pair.Complete) CompleteCount += direction;
    }

    public SymmetryMeshes Meshes(Overlay layer, BlockCell? focus)
    {
        var clipped = false;
        var missing = new SpatialMesh(layer.Width, layer.Height);
        var excess = new SpatialMesh(layer.Width, layer.Height);
        var helpers = new SpatialMesh(layer.Width, layer.Height);
        var vegetation = new SymmetryMeshSet(layer); var snow = new SymmetryMeshSet(layer);
        var reference = new SpatialMesh(layer.Width, layer.Height);
        var projection = layer.SymmetryReference ? new SymmetryProjection(layer) : null;
        int markers = 0, grid = SymmetryFrame.Grid(layer);
        var focused = focus == null ? null : Layout.SourceFor(focus.Value);
        // Orders the focused pair first, then incomplete pairs, then complete ones, each sorted by
        // |Z|, Y and X, so the marker and face caps clip complete pairs before the focused one.
        foreach (var entry in pairs.OrderBy(p => p.Key == focused ? 0 : p.Value.Complete ? 2 : 1)
            .ThenBy(p => Math.Abs(p.Key.Z)).ThenBy(p => p.Key.Y).ThenBy(p => p.Key.X))
        {
            Pair pair = entry.Value.AtScale(grid, Layout.MirrorCoordinate);
            // Missing voxels are hidden when the source group's opacity is 0; excess voxels show
            // only with SymmetryExcess and a target group that is visible.
            var add = SymmetryFrame.Opacity(layer, pair.SourceGroup) == 0 ? BlockVoxels.Air(grid) : pair.Add;
            var cut = layer.SymmetryExcess && SymmetryFrame.Opacity(layer, pair.TargetGroup) > 0
                ? pair.Cut : BlockVoxels.Air(grid);
            bool drawSource = projection != null && !pair.OriginalSource.Empty && SymmetryFrame.Opacity(layer, pair.SourceGroup) > 0;
            if (add.Empty && cut.Empty && !drawSource) continue;
            if (markers >= MaxMarkers) { clipped = true; break; }
            var addMesh = new SpatialMesh(layer.Width, layer.Height);
            var cutMesh = new SpatialMesh(layer.Width, layer.Height);
            // Marker meshes sit at the local position of the reflected cell, where the target
            // block is.
            var origin = Layout.Local(Layout.Reflect(entry.Key));
            // The face cap counts every mesh built so far plus this pair's new ones; going over
            // sets clipped and stops without appending them.
            if (!Surface(addMesh, add, origin) || !Surface(cutMesh, cut, origin) ||
                missing.Faces + excess.Faces + reference.Faces + vegetation.Faces + snow.Faces + addMesh.Faces + cutMesh.Faces > MaxFaces)
            { clipped = true; break; }
            (pair.SourceGroup == BlockGroup.Vegetation ? vegetation.Missing : pair.SourceGroup == BlockGroup.Snow ? snow.Missing : missing).Append(addMesh.Build());
            (pair.TargetGroup == BlockGroup.Vegetation ? vegetation.Excess : pair.TargetGroup == BlockGroup.Snow ? snow.Excess : excess).Append(cutMesh.Build());
            if (drawSource)
            {
                // Reference surfaces get whatever face budget remains.
                if (!SymmetrySurface.Draw(pair.SourceGroup == BlockGroup.Vegetation ? vegetation.Exact : pair.SourceGroup == BlockGroup.Snow ? snow.Exact : reference,
                    pair.OriginalSource, Layout.World(entry.Key), projection!, true, layer.Stroke, MaxFaces - missing.Faces - excess.Faces - reference.Faces - vegetation.Faces - snow.Faces)) clipped = true;
            }
            markers++;
            if (clipped) break;
        }
        if (focused is { } focusedCell && pairs.TryGetValue(focusedCell, out var selected))
        {
            // An empty source means the pair is only excess, so the target's group chooses the
            // helper mesh.
            var group = selected.Source.Empty ? selected.TargetGroup : selected.SourceGroup;
            if (group == BlockGroup.Vegetation) helpers = vegetation.Focus;
            if (group == BlockGroup.Snow) helpers = snow.Focus;
            var start = Layout.Local(focusedCell) + new Point(0.5, 0.5, 1.008);
            var end = Layout.Local(Layout.Reflect(focusedCell)) + new Point(0.5, 0.5, 1.008);
            // Line width is stroke/48 clamped to the range 1/64 to 1/16: a stroke of 24 gives 0.5,
            // which is clamped to 1/16.
            if (!selected.Complete) helpers.Rectangle(end.X - .5, end.Y - .5, 1, 1,
                Math.Clamp(layer.Stroke / 48.0, 1.0 / 64, 1.0 / 16), end.Z);
            if (layer.SymmetryDistances)
            {
                var delta = end - start;
                double distance = Math.Sqrt(delta.Dot(delta));
                // Draws four dashes per block of distance, from 1 to 512 in all, each filling 45%
                // of its slot: a distance of 3 gives 12 dashes.
                int parts = Math.Min(512, Math.Max(1, (int)Math.Ceiling(distance * 4)));
                for (int dash = 0; dash < parts; dash++)
                    helpers.Line(start + delta * ((double)dash / parts), start + delta * ((dash + .45) / parts), 1.0 / 96, false);
                var label = Layout.Distance(focusedCell).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "b";
                // Labels such as 2.5b are shifted left 0.06 per character, half of the 0.12 digit
                // advance in Digits.
                Digits(helpers, label, new(start.X - label.Length * .06, start.Y + .62, start.Z));
                Digits(helpers, label, new(end.X - label.Length * .06, end.Y + .62, end.Z));
            }
        }
        // Helpers redirected into a vegetation or snow set are not built here, and an empty mesh
        // is returned in their place.
        return new(missing.Build(), ReferenceEquals(helpers, vegetation.Focus) || ReferenceEquals(helpers, snow.Focus)
            ? new PlanarMesh([], [], []) : helpers.Build(), markers, excess.Build(), clipped, reference.Build(), vegetation.Build(0, false), snow.Build(0, false));
    }

    private bool Surface(SpatialMesh mesh, BlockVoxels voxels, Point origin)
    {
        if (voxels.Empty) return true;
        // A full block becomes one unit cube; otherwise each cell is sampled by rotating its
        // center into the plane's right, up and normal axes around the block center.
        int n = voxels.Full ? 1 : voxels.Resolution;
        var grid = voxels.Full ? BlockVoxels.Solid(1) : BlockVoxels.Create(n, (x, y, z) =>
        {
            var local = Layout.Plane.Right * (x + .5 - n / 2.0) + Layout.Plane.Up * (y + .5 - n / 2.0) +
                Layout.Plane.Normal * (z + .5 - n / 2.0) + new Point(n / 2.0, n / 2.0, n / 2.0);
            return voxels.At((int)local.X, (int)local.Y, (int)local.Z);
        });
        double step = 1.0 / n;
        for (int z = 0; z < n; z++) for (int y = 0; y < n; y++) for (int x = 0; x < n; x++)
        {
            if (!grid.At(x, y, z)) continue;
            var a = origin + new Point(x * step, y * step, z * step);
            var b = a + new Point(step, step, step);
            // A face is drawn only where the neighbouring cell is empty, and it is pushed outward
            // by 1.5e-3.
            const double offset = 1.5e-3;
            if (!grid.At(x, y, z - 1)) mesh.Quad(new(a.X, a.Y, a.Z - offset), new(a.X, b.Y, a.Z - offset), new(b.X, b.Y, a.Z - offset), new(b.X, a.Y, a.Z - offset));
            if (!grid.At(x, y, z + 1)) mesh.Quad(new(a.X, a.Y, b.Z + offset), new(b.X, a.Y, b.Z + offset), new(b.X, b.Y, b.Z + offset), new(a.X, b.Y, b.Z + offset));
            if (!grid.At(x - 1, y, z)) mesh.Quad(new(a.X - offset, a.Y, a.Z), new(a.X - offset, a.Y, b.Z), new(a.X - offset, b.Y, b.Z), new(a.X - offset, b.Y, a.Z));
            if (!grid.At(x + 1, y, z)) mesh.Quad(new(b.X + offset, a.Y, a.Z), new(b.X + offset, b.Y, a.Z), new(b.X + offset, b.Y, b.Z), new(b.X + offset, a.Y, b.Z));
            if (!grid.At(x, y - 1, z)) mesh.Quad(new(a.X, a.Y - offset, a.Z), new(b.X, a.Y - offset, a.Z), new(b.X, a.Y - offset, b.Z), new(a.X, a.Y - offset, b.Z));
            if (!grid.At(x, y + 1, z)) mesh.Quad(new(a.X, b.Y + offset, a.Z), new(a.X, b.Y + offset, b.Z), new(b.X, b.Y + offset, b.Z), new(b.X, b.Y + offset, a.Z));
            // The count is checked after each voxel, so the mesh can exceed MaxFaces by up to six
            // faces before false is returned.
            if (mesh.Faces > MaxFaces) return false;
        }
        return true;
    }

    internal static void Digits(SpatialMesh into, string text, Point start)
    {
        int[] digits = [63, 6, 91, 79, 102, 109, 125, 7, 127, 111];
        (Point From, Point To)[] segments =
        [
            (new(0, .2, 0), new(.08, .2, 0)), (new(.08, .2, 0), new(.08, .1, 0)), (new(.08, .1, 0), new(.08, 0, 0)),
            (new(0, 0, 0), new(.08, 0, 0)), (new(0, .1, 0), new(0, 0, 0)), (new(0, .2, 0), new(0, .1, 0)),
            (new(0, .1, 0), new(.08, .1, 0))
        ];
        foreach (var item in text)
        {
            if (item == '.') into.Line(start, start + new Point(.012, 0, 0), .015, false);
            else
            {
                // Bit i of the mask lights segments[i], and 'b' uses its own mask.
                int segmentsLit = item == 'b' ? 124 : digits[item - '0'];
                for (int i = 0; i < 7; i++) if ((segmentsLit & (1 << i)) != 0) into.Line(start + segments[i].From, start + segments[i].To, .012, false);
            }
            // A '.' advances 0.04 and every other character 0.12.
            start += new Point(item == '.' ? .04 : .12, 0, 0);
        }
    }
}
