/*
 * Tracks whether blocks on one side of an oblique mirror plane are matched by blocks on the other
 * side, and turns the differences into marker meshes. Notify queues an edited cell and every cell
 * its reflected box overlaps. Update drains that queue first, then advances a wrapping cursor over
 * all projection cells, within a work budget. For each cell it keeps a source snapshot and, for
 * cells not wholly behind the plane, a nine-mask comparison against the mirrored voxels, changing
 * the running counts and Revision whenever either store changes. Meshes reads both stores to draw
 * missing and excess voxels, exact sources and a focus distance marker.
 */
namespace ChiselGraph.Core;

public sealed class ObliqueSymmetryTracker : ISymmetryTracker
{
    private const double Epsilon = 1e-8;

    /// <summary>
    /// Non-empty snapshots of cells on the source side of the plane; new keys stop being added at
    /// 8192, but existing keys are still replaced.
    /// </summary>
    private readonly Dictionary<BlockCell, BlockSnapshot> sources = [];
    private readonly Dictionary<BlockCell, Comparison> targets = [];
    /// <summary>
    /// Targets whose comparison is Complete, kept so a full targets store has entries it can evict.
    /// </summary>
    private readonly HashSet<BlockCell> completed = [];
    private readonly Queue<BlockCell> changed = new();
    /// <summary>
    /// Mirrors the contents of changed so a cell already waiting is not enqueued twice.
    /// </summary>
    private readonly HashSet<BlockCell> queued = [];
    private readonly bool exact;
    private readonly bool discrete;
    /// <summary>
    /// Next projection index the background scan reads; it wraps to 0 after the last cell.
    /// </summary>
    private int cursor;

    public SymmetryKey Key { get; }
    public SymmetryProjection Projection { get; }
    public int CellCount => Projection.Count;
    public long Revision { get; private set; }
    public int MissingCount { get; private set; }
    public int ExcessCount { get; private set; }
    public int CompleteCount { get; private set; }
    public bool Scanned { get; private set; }
    public bool CapacityReached { get; private set; }
    /// <summary>
    /// For example, cursor 250 of 1000 cells gives 25, and an empty projection reports 100.
    /// </summary>
    public int Progress => Scanned || CellCount == 0 ? 100 : (int)(100L * cursor / CellCount);

    public ObliqueSymmetryTracker(Overlay layer)
    {
        Key = SymmetryKey.From(layer);
        Projection = new(layer);
        exact = SymmetryFrame.Exact(layer);
        discrete = SymmetryFrame.Display(layer) != ShapeDisplay.Continuous;
        Scanned = CellCount == 0;
    }

    public BlockCell? SourceFor(BlockCell cell) => Projection.SourceFor(cell);

    private void Queue(BlockCell cell)
    {
        // The queue is capped at 4096 pending cells; cells outside the projection are never
        // queued.
        if (changed.Count < 4096 && Projection.Intersects(cell) && queued.Add(cell))
            changed.Enqueue(cell);
    }

    /// <summary>Marks the block and its copied targets so an edit appears immediately.</summary>
    public void Notify(BlockCell cell)
    {
        if (!Projection.Intersects(cell))
            return;
        Queue(cell);

        // The eight corners of the unit cell are reflected, and every cell inside their bounding
        // box is queued, because an edit changes what each of those mirrored cells is compared
        // against.
        var position = SymmetryProjection.Position(cell);
        var points = new List<Point>(8);
        for (var x = 0; x <= 1; ++x)
            for (var y = 0; y <= 1; ++y)
                for (var z = 0; z <= 1; ++z)
                    points.Add(Projection.Reflect(position + new Point(x, y, z)));
        // Epsilon shrinks the range so a corner that lands on a cell boundary only through
        // rounding does not pull in the neighbour: a span from 3.0000000001 to 4.0 yields only x =
        // 3.
        for (var z = (int)Math.Floor(points.Min(p => p.Z) + Epsilon); z < Math.Ceiling(points.Max(p => p.Z) - Epsilon); ++z)
            for (var y = (int)Math.Floor(points.Min(p => p.Y) + Epsilon); y < Math.Ceiling(points.Max(p => p.Y) - Epsilon); ++y)
                for (var x = (int)Math.Floor(points.Min(p => p.X) + Epsilon); x < Math.Ceiling(points.Max(p => p.X) - Epsilon); ++x)
                    Queue(new(x, y, z, cell.Dimension));
    }

    /// <summary>
    /// Processes queued edits first, then continues the scan over all cells, within the given budget.
    /// </summary>
    public int Update(IReadOnlyBlocks blocks, int budget)
    {
        // Both caches last only for this call, so each cell is fetched and coarsened at most once
        // per Update.
        var snapshots = new Dictionary<BlockCell, BlockSnapshot>();
        var coarse = new Dictionary<BlockCell, BlockSnapshot>();
        BlockSnapshot? Read(BlockCell cell, bool raw = false)
        {
            if (!snapshots.TryGetValue(cell, out var actual))
                snapshots[cell] = actual = blocks.Snapshot(cell, exact || Key.Details);
            if (raw || actual == null)
                return actual;
            // raw returns the snapshot as fetched; otherwise a copy coarsened to Key.Grid is built
            // once and reused.
            return coarse.TryGetValue(cell, out var result)
                ? result
                : coarse[cell] = new(actual.Voxels.Coarsen(Key.Grid), actual.Group);
        }
        var used = 0;
        var remaining = CellCount;
        // remaining starts at CellCount, so the scan visits each cell at most once per call, while
        // queued cells are limited only by the budget.
        while (used < budget && (remaining > 0 || changed.Count > 0))
        {
            BlockCell cell;
            if (changed.TryDequeue(out cell))
                queued.Remove(cell);
            else
            {
                --remaining;
                cell = Projection.At(cursor++);
                if (cursor >= CellCount)
                {
                    cursor = 0;
                    Scanned = true;
                }
            }
            ++used;

            if (Projection.Intersects(cell))
            {
                // Only cells on the source side get a snapshot; in exact mode it is kept at full
                // detail for drawing.
                var source = Projection.Intersects(cell, true) ? Read(cell, exact) : null;
                if (source == null || source.Voxels.Empty)
                {
                    if (sources.Remove(cell)) Revision++;
                }
                else if (!sources.TryGetValue(cell, out var current) || current != source)
                {
                    // A new key is refused once 8192 sources exist, and CapacityReached is set
                    // instead.
                    if (current != null || sources.Count < 8192)
                    {
                        sources[cell] = source;
                        Revision++;
                    }
                    else
                        CapacityReached = true;
                }

                // Half the L1 norm of the normal is the farthest a plane distance can move from a
                // cell's centre to its corner, so only cells lying wholly behind the plane are
                // skipped; Continuous display skips comparison entirely.
                if (discrete && !(Projection.SignedDistance(SymmetryProjection.Position(cell) + new Point(.5, .5, .5))
                    + (Math.Abs(Projection.Normal.X) + Math.Abs(Projection.Normal.Y) + Math.Abs(Projection.Normal.Z)) / 2 < Epsilon))
                {
                    // Reached only when part of the cell can lie in front of the plane: with
                    // normal (1,0,0) half the L1 norm is 0.5, so a centre at -0.6 gives -0.1 and
                    // is skipped, while -0.4 gives 0.1 and is compared.
                    var actual = Read(cell);
                    if (actual == null)
                        Forget(cell);
                    else
                    {
                        var n = Key.Grid;
                        var origin = SymmetryProjection.Position(cell);
                        // Cells that are uniformly full or empty, with uniform mirrors, skip
                        // per-voxel sampling.
                        var uniform = Uniform(cell, actual, position => Read(position));
                        Comparison comparison;
                        if (uniform != null)
                            comparison = uniform;
                        else
                        {
                            // Sampling is charged on top of the cell itself: grid 16 adds 4096 /
                            // 64 = 64 units, while grid 2 would add 0 and is raised to 1.
                            used += Math.Max(1, n * n * n / 64);
                            comparison = new(BlockVoxels.SampleMasks(n, 9, (x, y, z) =>
                            {
                                // Centre of voxel (x, y, z) in block coordinates.
                                var point = origin + new Point((x + .5) / n, (y + .5) / n, (z + .5) / n);
                                // Voxels outside the projection or behind the plane have no mirror
                                // image and set no mask bit.
                                if (!Projection.Contains(point) || Projection.SignedDistance(point) < -Epsilon) return 0;
                                var reflected = Projection.Reflect(point);
                                var position = Projection.Cell(reflected);
                                var source = Read(position);
                                if (source == null) return 0;
                                var local = (reflected - SymmetryProjection.Position(position)) * n;
                                // Clamping keeps the index in 0..n-1 when a reflected point lands
                                // on the far face of its cell.
                                var solid = source.Voxels.At(Math.Clamp((int)Math.Floor(local.X + Epsilon), 0, n - 1),
                                    Math.Clamp((int)Math.Floor(local.Y + Epsilon), 0, n - 1),
                                    Math.Clamp((int)Math.Floor(local.Z + Epsilon), 0, n - 1));
                                var owner = actual.Voxels.At(x, y, z);
                                // Indices 0-2 miss the existing restricted symmetry and
                                // 3-5 add outside it, both by block family
                                // (building, snow, vegetation).
                                if (solid && !owner) return 1 << (int)source.Group;
                                // Shift binds looser than addition in C#, so this is 1 << (3 +
                                // group).
                                if (owner && !solid) return 1 << 3 + (int)actual.Group;
                                // Indices 6-8 mark voxels filled on both sides, by the
                                // family of the mirrored block.
                                return solid ? 1 << 6 + (int)source.Group : 0;
                            }));
                        }
                        // A comparison with no bits set is removed rather than stored.
                        if (comparison.Empty)
                            Forget(cell);
                        else if (!targets.TryGetValue(cell, out var old) || !comparison.Same(old!))
                        {
                            // Only a new key can hit MaxPairs; an existing key is always replaced.
                            if (old == null && targets.Count >= SymmetryTracker.MaxPairs)
                            {
                                CapacityReached = true;
                                // When the store is full, a complete comparison, or any comparison
                                // when none are complete, is dropped; continue moves on to the
                                // next cell without changing counts.
                                if (comparison.Complete || completed.Count == 0)
                                    continue;
                                Forget(completed.First());
                            }
                            // Removing the old flags before adding the new ones keeps the three
                            // counters equal to the tallies over targets.
                            Count(old, -1);
                            Count(comparison, +1);
                            targets[cell] = comparison;
                            if (comparison.Complete) completed.Add(cell); else completed.Remove(cell);
                            Revision++;
                        }
                    }
                }
            }
        }
        // Sampling cost can push used past the budget, so the caller is never told more than it
        // allowed.
        return Math.Min(used, budget);
    }

    /// <summary>
    /// Nine masks per target cell: indices 0-2 missing, 3-5 excess and 6-8 matched, each indexed by
    /// block group.
    /// </summary>
    private sealed record Comparison(BlockVoxels[] Masks)
    {
        public bool Missing => !Masks[0].Empty || !Masks[1].Empty || !Masks[2].Empty;
        public bool Excess => !Masks[3].Empty || !Masks[4].Empty || !Masks[5].Empty;
        public bool Complete => !Missing && !Excess && (!Masks[6].Empty || !Masks[7].Empty || !Masks[8].Empty);
        public bool Empty => Masks.All(mask => mask.Empty);
        /// <summary>
        /// Record equality would compare the array reference, so masks are compared one by one with
        /// Equals.
        /// </summary>
        public bool Same(Comparison other) => Masks.Zip(other.Masks).All(p => p.First.Equals(p.Second));
    }

    /// <summary>
    /// Builds the comparison directly when the cell and every cell its mirror image touches are
    /// uniformly full or empty; otherwise returns null.
    /// </summary>
    private Comparison? Uniform(BlockCell cell, BlockSnapshot actual, Func<BlockCell, BlockSnapshot?> read)
    {
        // A mixed cell needs per-voxel sampling.
        if (!actual.Voxels.Full && !actual.Voxels.Empty)
            return null;
        var position = SymmetryProjection.Position(cell);
        var reflected = new List<Point>(8);
        var inside = true;
        // The corners are pulled inward by 1e-7, so a reflection that lands exactly on a cell face
        // still falls in the cell that belongs to this one.
        foreach (var x in new[] { 1e-7, 0.9999999 })
            foreach (var y in new[] { 1e-7, 0.9999999 })
                foreach (var z in new[] { 1e-7, 0.9999999 })
                {
                    var sample = position + new Point(x, y, z);
                    // inside holds only if all eight corners are in the projection and on or in
                    // front of the plane.
                    inside &= Projection.Contains(sample)
                        && Projection.SignedDistance(sample) >= 0;
                    reflected.Add(Projection.Reflect(sample));
                }
        // Every cell between the lowest and highest reflected corner is one the mirror image may
        // touch.
        var low = Projection.Cell(new(reflected.Min(p => p.X), reflected.Min(p => p.Y), reflected.Min(p => p.Z)));
        var high = Projection.Cell(new(reflected.Max(p => p.X), reflected.Max(p => p.Y), reflected.Max(p => p.Z)));
        BlockSnapshot? source = null;
        for (var z = low.Z; z <= high.Z; ++z)
            for (var y = low.Y; y <= high.Y; ++y)
                for (var x = low.X; x <= high.X; ++x)
                {
                    var sample = read(new(x, y, z, cell.Dimension));
                    // Every touched cell must exist and be uniform, all full or all empty, and
                    // full ones must share a group; otherwise the sampled path runs.
                    if (sample == null || !sample.Voxels.Full && !sample.Voxels.Empty) return null;
                    source ??= sample;
                    if (source.Voxels.Full != sample.Voxels.Full
                        || !sample.Voxels.Empty && source.Group != sample.Group) return null;
                }
        // A cell that is partly outside or behind the plane takes the shortcut only when it and
        // its mirror are both empty.
        if (!inside && (!actual.Voxels.Empty || source.Voxels.Full))
            return null;
        // Full mirror and full cell set a matched mask, full mirror and empty cell a missing mask,
        // empty mirror and full cell an excess mask; both empty leaves all air, which Update then
        // forgets.
        var masks = Enumerable.Repeat(BlockVoxels.Air(Key.Grid), 9).ToArray();
        if (source.Voxels.Full)
            masks[(actual.Voxels.Full ? 6 : 0) + (int)source.Group] = BlockVoxels.Solid(Key.Grid);
        else if (actual.Voxels.Full)
            masks[3 + (int)actual.Group] = BlockVoxels.Solid(Key.Grid);
        return new(masks);
    }

    private void Forget(BlockCell cell)
    {
        // Nothing changes, not even Revision, when the cell has no comparison.
        if (!targets.Remove(cell, out var old)) return;
        Count(old, -1);
        completed.Remove(cell);
        Revision++;
    }

    private void Count(Comparison? comparison, int sign)
    {
        // Callers pass the old comparison, which is null for a new key, so null is a no-op.
        if (comparison == null) return;
        if (comparison.Missing) MissingCount += sign;
        if (comparison.Excess) ExcessCount += sign;
        if (comparison.Complete) CompleteCount += sign;
    }

    public SymmetryMeshes Meshes(Overlay layer, BlockCell? focus)
    {
        var normal = new SymmetryMeshSet(layer);
        var vegetation = new SymmetryMeshSet(layer);
        var snow = new SymmetryMeshSet(layer);
        var groups = 0;
        var full = false;
        SymmetryMeshSet Target(BlockGroup group) => group switch
        {
            BlockGroup.Snow => snow,
            BlockGroup.Vegetation => vegetation,
            _ => normal,
        };
        int Faces() => normal.Faces + vegetation.Faces + snow.Faces;
        // Cell holding the mirror of the focus cell's centre; its comparison is drawn first.
        var reflectedFocus = focus is { } f ? Projection.Cell(Projection.Reflect(SymmetryProjection.Position(f) + new Point(.5, .5, .5))) : (BlockCell?)null;
        // Order: the focus mirror, then incomplete cells, then complete ones (skipped below), each
        // by Y, X, Z, so capped output favours the focus and a stable sweep.
        foreach (var (cell, comparison) in targets.OrderBy(p => p.Key == reflectedFocus ? 0 : p.Value.Complete ? 2 : 1)
            .ThenBy(p => p.Key.Y).ThenBy(p => p.Key.X).ThenBy(p => p.Key.Z))
        {
            if (comparison.Complete) continue;
            // Only cells that added faces count towards MaxMarkers.
            if (groups >= SymmetryTracker.MaxMarkers) { full = true; break; }
            var before = Faces();
            for (var index = 0; index < 6; ++index)
            {
                var group = (BlockGroup)(index % 3);
                // Excess masks are drawn only when the layer asks for them, and zero-opacity
                // groups are skipped.
                if (index >= 3 && !layer.SymmetryExcess) continue;
                if (SymmetryFrame.Opacity(layer, group) == 0) continue;
                var mesh = Target(group);
                // Each draw gets the faces still left under MaxFaces; a false return means the
                // limit was hit and ends drawing.
                if (!SymmetrySurface.Draw(index < 3 ? mesh.Missing : mesh.Excess, comparison.Masks[index], cell, Projection, false,
                    layer.Stroke, SymmetryTracker.MaxFaces - Faces()))
                { full = true; break; }
            }
            if (Faces() > before) ++groups;
            if (full)
                break;
        }
        // Exact mode also draws every stored source voxel, with the focus cell first, under the
        // same limits.
        if (exact)
            foreach (var (cell, source) in sources.OrderBy(p => p.Key == focus ? 0 : 1).ThenBy(p => p.Key.Y).ThenBy(p => p.Key.X).ThenBy(p => p.Key.Z))
            {
                if (SymmetryFrame.Opacity(layer, source.Group) == 0) continue;
                if (groups >= SymmetryTracker.MaxMarkers) { full = true; break; }
                if (!SymmetrySurface.Draw(Target(source.Group).Exact,
                    source.Voxels, cell, Projection, true, layer.Stroke, SymmetryTracker.MaxFaces - Faces()))
                    { full = true; break; }
                ++groups;
            }
        // The focus marker needs either a stored source at the focus or a comparison at its
        // mirror.
        if (focus is { } focusCell && Projection.Intersects(focusCell)
            && (sources.ContainsKey(focusCell) || reflectedFocus is { } mirrorCell && targets.ContainsKey(mirrorCell)))
        {
            sources.TryGetValue(focusCell, out var focused);
            var group = focused?.Group ?? BlockGroup.Building;
            // Without a focus source, the group comes from whichever of excess masks 4 and 5 holds
            // voxels, else Building.
            if (focused == null && reflectedFocus is { } reflected
                && targets.TryGetValue(reflected, out var comparison))
                group = comparison.Masks[4].Empty ? comparison.Masks[5].Empty ? BlockGroup.Building : BlockGroup.Snow : BlockGroup.Vegetation;
            var mesh = Target(group).Focus;
            const double itemScale = 1.0 / 24.0;
            var point = SymmetryProjection.Position(focusCell) + new Point(.5, .5, .5);
            var near = Projection.Local(point);
            var far = Projection.Local(Projection.Reflect(point));
            if (layer.SymmetryDistances && SymmetryFrame.Opacity(layer, group) > 0)
            {
                var direction = far - near;
                // About four dashes per block of distance, clamped to 1..512; each dash covers 45%
                // of its step, so a 2.5-block span gives 10 dashes.
                var samples = Math.Clamp((int)Math.Ceiling(Math.Sqrt(direction.Dot(direction)) * 4), 1, 512);
                for (var index = 0; index < samples; ++index)
                    mesh.Line(near + direction * ((double)index / samples),
                        near + direction * ((index + .45) / samples), itemScale / 4, true);
                // The absolute plane distance with at most one decimal, for example 2.46 becomes
                // "2.5b", shown above both ends.
                var label = Math.Abs(Projection.SignedDistance(point)).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "b";
                SymmetryTracker.Digits(mesh, label, near + new Point(0, 0.6, 0));
                SymmetryTracker.Digits(mesh, label, far + new Point(0, 0.6, 0));
            }
        }
        // The other two sets are built with no marker count or full flag; groups and full pass
        // only through the normal set.
        return normal.Build(groups, full, vegetation.Build(0, false), snow.Build(0, false));
    }
}
