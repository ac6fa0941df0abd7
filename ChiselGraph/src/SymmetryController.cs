/*
 * Keeps one symmetry tracker for each visible, nearby axes layer, and drives them all from a 100
 * ms game tick. Block change events are queued, and on each tick they are drained into every
 * tracker. Layers then take turns, in a rotating order, to scan within a shared 2048 budget. A
 * layer's meshes are rebuilt only when a key of tracker revision and display settings changes, and
 * a status line is kept for each layer. A tracker that throws is marked failed, its markers are
 * cleared and the error is reported.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using ChiselGraph.Core;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace ChiselGraph;

/// <summary>Incrementally scans nearby visible symmetry axes and rebuilds changed symmetry markers.</summary>
public sealed class SymmetryController : IDisposable
{
    sealed class State
    {
        public readonly ISymmetryTracker Tracker;
        /// <summary>
        /// Inputs of the last mesh upload; null until the first upload, so the first pass always
        /// uploads.
        /// </summary>
        public (long Revision, BlockCell? Source, bool Distances, bool Excess, ChiselGrid Grid, double Stroke, int Groups)? Uploaded;
        public string Status;
        /// <summary>
        /// Set after an exception. The layer is then skipped until its state is replaced by a key
        /// change, Reset, or the layer leaving the active set.
        /// </summary>
        public bool Failed;
        public int Displayed;
        public bool Limited;
        public State(ISymmetryTracker tracker) { Tracker = tracker; Status = L10n.Get("symmetry-reading"); }
    }

    readonly ICoreClientAPI api;
    readonly LayerCollection collection;
    readonly IReadOnlyDictionary<string, OverlayRenderer> renderers;
    readonly Action<Exception> report;
    readonly Dictionary<string, State> states = [];
    readonly ConcurrentQueue<BlockCell> changed = [];
    readonly IReadOnlyBlocks blocks;
    /// <summary>
    /// Tick listener id, kept so Dispose can unregister it.
    /// </summary>
    readonly long listener;
    /// <summary>
    /// The most recent drained block change and its TickCount64 time, used to prefer that block's
    /// source for 2.5 s.
    /// </summary>
    BlockCell? lastChanged;
    long changedAt;
    /// <summary>
    /// Position in the active list where the next tick starts sharing out the budget.
    /// </summary>
    int firstLayer;
    bool disposed;
    public const int ScanBudget = 2048;

    public SymmetryController(ICoreClientAPI api, LayerCollection collection,
        IReadOnlyDictionary<string, OverlayRenderer> renderers, Action<Exception> report)
    {
        this.api = api; this.collection = collection; this.renderers = renderers; this.report = report;
        blocks = new ClientBlocks(api);
        api.Event.BlockChanged += Changed;
        listener = api.Event.RegisterGameTickListener(_ => Update(), 100);
    }

    void Changed(BlockPos pos, Block oldBlock)
    {
        // Events are dropped once 4096 are waiting, and after disposal.
        if (!disposed && changed.Count < 4096)
            changed.Enqueue(new BlockCell(pos.X, pos.Y, pos.Z, pos.dimension));
    }

    public string Status(string id)
    {
        var layer = collection.Layers.FirstOrDefault(l => l.Id == id);
        // The checks run in order: markers turned off, then overlay or layer hidden, then the
        // tracker's own status. An id with no state falls back to the "symmetry-place" text.
        if (layer?.SymmetryMarkers == false) return L10n.Get("symmetry-disabled");
        if (layer is not null && (!collection.Visible || !layer.Visible)) return L10n.Get("symmetry-hidden");
        return states.TryGetValue(id, out var state) ? state.Status : L10n.Get("symmetry-place");
    }

    public void Reset(string id)
    {
        // Dropping the state clears the markers now and makes the next Update build a fresh
        // tracker.
        states.Remove(id);
        if (renderers.TryGetValue(id, out var renderer)) renderer.SetSymmetry(null);
    }

    public void Update()
    {
        if (disposed) return;
        var player = api.World.Player.Entity;
        var cameraPosition = player.CameraPos;
        // The camera's Y is shifted back by the dimension adjustment so that distances compare
        // with layer coordinates.
        var camera = new Point(cameraPosition.X, cameraPosition.Y - player.Pos.DimensionYAdjustment, cameraPosition.Z);
        // A layer takes part only if the overlay and layer are visible and opaque, the layer is an
        // axes layer with markers and symmetry on, and it is anchored in the player's dimension
        // within 97 blocks of the camera.
        var active = collection.Layers.Where(l => collection.Visible && l.Visible && l.Opacity > 0 &&
                l.Kind == LayerKind.Axes && l.SymmetryMarkers && l.Symmetry != SymmetryDirection.Off &&
                l.Anchor?.Dimension == player.Pos.Dimension &&
                SymmetryFrame.DistanceSquared(l, camera) <= 97 * 97)
            .ToArray();
        var activeIds = active.Select(l => l.Id).ToHashSet(StringComparer.Ordinal);
        // ToArray copies the keys first, because the loop removes entries from states.
        foreach (var id in states.Keys.Where(id => !activeIds.Contains(id)).ToArray())
        {
            states.Remove(id);
            if (renderers.TryGetValue(id, out var renderer)) renderer.SetSymmetry(null);
        }
        foreach (var layer in active)
            if (!states.TryGetValue(layer.Id, out var state) || state.Tracker.Key != SymmetryKey.From(layer))
            {
                renderers[layer.Id].SetSymmetry(null);
                states[layer.Id] = new State(SymmetryFrame.General(layer)
                    ? new ObliqueSymmetryTracker(layer) : new SymmetryTracker(layer));
            }

        // The counter is incremented in the condition, so at most 512 queued changes are drained
        // per tick, and every tracker receives each one.
        for (int n = 0; n++ < 512 && changed.TryDequeue(out var pos);)
        {
            lastChanged = pos; changedAt = Environment.TickCount64;
            foreach (var state in states.Values) state.Tracker.Notify(pos);
        }
        if (active.Length == 0) return;
        int remaining = ScanBudget;
        var aimed = api.World.Player.CurrentBlockSelection?.Position is { } pick
            ? new BlockCell(pick.X, pick.Y, pick.Z, pick.dimension) : (BlockCell?)null;
        int examined = 0;
        for (int n = 0; n < active.Length && remaining > 0; n++)
        {
            examined++;
            var layer = active[(firstLayer + n) % active.Length]; var state = states[layer.Id];
            if (state.Failed) continue;
            try
            {
                if (aimed is BlockCell p) state.Tracker.Notify(p);
                // Each remaining layer gets an even share of what is left, at least 1, and budget
                // left unused flows on to later layers. With 2048 and three layers, the first
                // layer gets 682; if it spends 100, the next gets 1948 / 2 = 974.
                int budget = Math.Max(1, remaining / (active.Length - n));
                remaining -= state.Tracker.Update(blocks, budget);
                var preferred = aimed is BlockCell pos ? state.Tracker.SourceFor(pos) : null;
                // Markers prefer the source of the block being aimed at, or failing that, of a
                // block changed in the last 2.5 s. Only the selected layer keeps this preference.
                if (preferred is null && Environment.TickCount64 - changedAt < 2500 && lastChanged is BlockCell recent)
                    preferred = state.Tracker.SourceFor(recent);
                if (layer.Id != collection.SelectedId) preferred = null;
                // Meshes are rebuilt only when one of these inputs differs from the last upload.
                var key = (state.Tracker.Revision, preferred, layer.SymmetryDistances, layer.SymmetryExcess,
                    layer.Granularity, layer.Stroke, SymmetryFrame.HiddenGroups(layer));
                if (state.Uploaded != key)
                {
                    var meshes = state.Tracker.Meshes(layer, preferred);
                    renderers[layer.Id].SetSymmetry(meshes);
                    state.Uploaded = key; state.Displayed = meshes.Displayed; state.Limited = meshes.Limited;
                }
                // The status shows progress while scanning, a separate message when the scan finds
                // no cells, and otherwise the missing, excess and complete counts. Continuous
                // display then overrides it, and reached limits append a note.
                state.Status = !state.Tracker.Scanned ? L10n.Get("symmetry-progress",
                        state.Tracker.Progress, state.Tracker.MissingCount, state.Tracker.ExcessCount)
                    : state.Tracker.CellCount == 0 ? L10n.Get("symmetry-narrow")
                    : L10n.Get("symmetry-result", state.Tracker.MissingCount, state.Tracker.ExcessCount, state.Tracker.CompleteCount);
                if (SymmetryFrame.Display(layer) == ShapeDisplay.Continuous)
                    state.Status = L10n.Get("symmetry-exact-status", state.Tracker.Progress);
                if (state.Limited || state.Tracker.CapacityReached) state.Status += L10n.Get("symmetry-limit", state.Displayed);
            }
            catch (Exception exception)
            {
                state.Failed = true; renderers[layer.Id].SetSymmetry(null);
                state.Status = L10n.Get("symmetry-unavailable");
                report(new InvalidOperationException($"{layer.Name} : {exception.Message}", exception));
            }
        }
        // If the budget ran out, the next tick starts at the layer after the last one examined. If
        // every layer was examined, the start moves on by one so the first share rotates. The
        // modulo is safe because active is non-empty here.
        firstLayer = (firstLayer + Math.Max(1, examined < active.Length ? examined : 1)) % active.Length;
    }

    public void Dispose()
    {
        // Repeat calls do nothing, and the flag also stops Changed and Update from doing any work.
        if (disposed) return;
        disposed = true;
        api.Event.BlockChanged -= Changed;
        api.Event.UnregisterGameTickListener(listener);
        states.Clear();
        while (changed.TryDequeue(out _)) { }
    }
}
