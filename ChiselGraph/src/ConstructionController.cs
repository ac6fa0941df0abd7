/*
 * Tracks, for each visible construction layer, how the world's blocks compare with a template, and
 * feeds the resulting meshes and status text to that layer's overlay renderer. A game tick
 * listener calls Update every 100 ms. Update drops layers that are hidden, in another dimension or
 * out of range, and creates a fresh State whenever a layer's key or array window changes. It then
 * starts a background template build, passes queued block changes to the trackers, and splits a
 * per-tick scan budget across layers. Finished mesh builds are uploaded and new ones started when
 * the tracker revision or view changes. Status, Diagnostics and Notice read this per-layer state
 * for the UI.
 */
#nullable disable
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ChiselGraph.Core;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace ChiselGraph;

public sealed class ConstructionController : IDisposable
{
    /// <summary>
    /// Total tracker work units one Update may spend, shared across all active layers.
    /// </summary>
    public const int ScanBudget = 128;
    /// <summary>
    /// Static, so every controller instance shares these two slots; both template builds and mesh
    /// builds wait on it.
    /// </summary>
    private static readonly SemaphoreSlim Workers = new(2);
    private readonly ICoreClientAPI api;
    private readonly LayerCollection collection;
    private readonly IReadOnlyDictionary<string, OverlayRenderer> renderers;
    private readonly Action<Exception> report;
    private readonly IReadOnlyBlocks blocks;
    private readonly long listener;
    /// <summary>
    /// Filled by the BlockChanged handler and drained in Update, up to 512 entries per tick.
    /// </summary>
    private readonly ConcurrentQueue<BlockCell> changed = new();
    private readonly Dictionary<string, State> states = new();
    /// <summary>
    /// Ids of layers skipped for distance in the last Update; Notice counts them as hidden.
    /// </summary>
    private readonly HashSet<string> outOfRange = new();
    /// <summary>
    /// Rotating start index into the active list, so a different layer gets the first share of the
    /// scan budget each tick.
    /// </summary>
    private int firstLayer;
    private bool disposed;

    public ConstructionController(ICoreClientAPI api, LayerCollection collection, IReadOnlyDictionary<string, OverlayRenderer> renderers, Action<Exception> report)
    {
        this.api = api;
        this.collection = collection;
        this.renderers = renderers;
        this.report = report;
        blocks = new ClientBlocks(api);
        api.Event.BlockChanged += Changed;
        listener = api.Event.RegisterGameTickListener(_ => Update(), 100, 0);
    }

    private void Changed(BlockPos pos, Block oldBlock)
    {
        // The queue is capped at 4096 entries; changes arriving while it is full are dropped.
        if (!disposed && changed.Count < 4096) changed.Enqueue(new BlockCell(pos.X, pos.Y, pos.Z, pos.dimension));
    }

    public string Status(string id) => states.TryGetValue(id, out var state) ? state.Status : L10n.Get("construction-place");
    public ConstructionDiagnostics? Diagnostics(string id) => states.GetValueOrDefault(id)?.Diagnostics;

    /// <summary>
    /// Returns no lines when nothing is approximated, outside or hidden; the first failed layer
    /// found replaces the whole notice with its failure text. Hidden layers are counted before the
    /// state lookup because out-of-range layers have their state removed.
    /// </summary>
    public string[] Notice()
    {
        if (!collection.Visible) return [];
        int approximate = 0, outside = 0, hidden = 0; bool focusLimited = false;
        foreach (var layer in collection.Layers)
        {
            if (!layer.Visible || layer.Opacity <= 0 || !ConstructionKey.Active(layer)) continue;
            if (outOfRange.Contains(layer.Id)) hidden++;
            if (!states.TryGetValue(layer.Id, out var state)) continue;
            if (state.Failed) return [L10n.Get("performance-unavailable"), state.Status, L10n.Get(state.Capacity ? "performance-capacity-help" : "performance-open")];
            var diagnostics = state.Diagnostics; if (diagnostics == null) continue;
            approximate += diagnostics.Approximate; outside += diagnostics.Outside;
            focusLimited |= diagnostics.FocusLimited > 0;
        }
        var performance = collection.Performance;
        if (approximate == 0 && outside == 0 && hidden == 0) return [];
        // With no approximated cells the notice only explains range limits; otherwise it reports
        // the level-of-detail count plus either the focus or the budget message.
        return approximate <= 0 ? [L10n.Get("performance-outside", outside, hidden), L10n.Get("performance-radius-value", performance.RenderRadius), L10n.Get("performance-open")]
            : [L10n.Get("performance-notice", approximate), L10n.Get(focusLimited ? "performance-focus-limited" : "performance-notice-budget", performance.DetailBudget, performance.FocusRadius), L10n.Get("performance-notice-range", performance.RenderRadius, outside)];
    }

    /// <summary>
    /// Disposing the state cancels its background work; the renderer is cleared even when no state
    /// existed.
    /// </summary>
    private void Remove(string id)
    {
        if (states.Remove(id, out var state)) state.Dispose();
        if (renderers.TryGetValue(id, out var renderer)) renderer.SetConstruction(null, null);
    }

    public void Update()
    {
        if (disposed) return;
        var player = api.World.Player.Entity;
        var cameraPosition = player.CameraPos;
        // Removes the player's dimension Y adjustment so the camera point is compared in the same
        // space as layer geometry.
        Point camera = new(cameraPosition.X, cameraPosition.Y - player.Pos.DimensionYAdjustment, cameraPosition.Z);
        var active = new List<Overlay>();
        outOfRange.Clear();
        foreach (var layer in collection.Layers)
        {
            if (!collection.Visible || !layer.Visible || layer.Opacity <= 0 || !ConstructionKey.Active(layer)) continue;
            var geometry = ConstructionKey.GeometryFor(layer);
            if (geometry.Anchor.Dimension != player.Pos.Dimension) continue;
            // Range grows with the layer's size so large layers stay active near their edges; for
            // example radius 64, width 10, height 5, span 3 gives 84, plus the direction length
            // for directed geometry.
            var range = collection.Performance.RenderRadius + 2 + geometry.Width + geometry.Height + geometry.Span;
            if (DirectedGeometry.IsDirected(geometry)) range += Math.Sqrt(DirectedGeometry.Direction(geometry).Dot(DirectedGeometry.Direction(geometry)));
            var key = ConstructionKey.From(layer);
            ArrayPlan? plan = layer.Measure is { Repeat: true, Ready: true } ? ArrayPlan.From(layer.Measure) : null;
            (long First, long Last, bool Limited) window = plan is { } repeated ? repeated.Window(camera - (key.Plane.Origin - repeated.Position(0)), range) : (0, 0, false);
            var delta = camera - key.Plane.Origin;
            // An empty window (Last below First) or a single layer farther than range drops the
            // layer for this tick.
            if (window.Last < window.First || (plan == null && delta.Dot(delta) > range * range))
            {
                outOfRange.Add(layer.Id);
                continue;
            }
            active.Add(layer);
            // A changed key or window replaces the state, which cancels work built for the old
            // one.
            if (!states.TryGetValue(layer.Id, out var state) || state.Key != key || state.First != window.First || state.Last != window.Last)
            {
                Remove(layer.Id); states[layer.Id] = state = new(key, window.First, window.Last);
            }
            // Each state starts at most one template build; a failed state stays failed until its
            // key or window changes or it is removed.
            if (state.Work != null || state.Failed) continue;
            try
            {
                var data = renderers[layer.Id].ShapeData(geometry);
                // With no shape data yet nothing is started, so the build is attempted again next
                // tick.
                if (data == null) continue;
                // The background build receives geometry.Copy() rather than the live geometry.
                var snapshot = geometry.Copy();
                // A single layer passes a one-element array holding the default Point.
                var series = new Point[1];
                if (plan is { } array)
                {
                    // One translation per window index, with duplicates removed; a window 3..5
                    // yields up to three entries.
                    series = Enumerable.Range(0, (int)(window.Last - window.First + 1))
                        .Select(i => array.Translation(window.First + i, ArrayPlan.Grid(geometry))).Distinct().ToArray();
                }
                var token = state.Cancellation.Token;
                async Task<ConstructionTemplate> Workload()
                {
                    // Waiting uses the state's token, so a cancelled state never takes a slot; the
                    // slot is released even if Build throws.
                    await Workers.WaitAsync(token); try { return ConstructionTemplate.Build(snapshot, data, series, token); } finally { Workers.Release(); }
                }
                state.Work = Task.Run(Workload, token);
            }
            catch (Exception exception) { Fail(layer, state, exception); }
        }
        var ids = active.Select(l => l.Id).ToHashSet(StringComparer.Ordinal);
        // States for layers that were not active this tick are removed and cancelled.
        foreach (var id in states.Keys.Where(id => !ids.Contains(id)).ToArray()) Remove(id);

        int processed = 0;
        while (processed++ < 512 && changed.TryDequeue(out var cell)) foreach (var state in states.Values) state.Tracker?.Notify(cell);
        // The block under the crosshair is re-notified each tick so its tracker checks it again.
        var pick = api.World.Player.CurrentBlockSelection?.Position;
        int remaining = ScanBudget;
        for (int index = 0; index < active.Count && remaining > 0; index++)
        {
            var layer = active[(firstLayer + index) % active.Count];
            // Only layers whose template build has finished are scanned.
            var state = states[layer.Id]; if (state.Failed || state.Work?.IsCompleted != true) continue;
            try
            {
                // The tracker is created once from the template; GetResult rethrows a build
                // exception, which the catch turns into Fail.
                state.Tracker ??= new(state.Work!.GetAwaiter().GetResult(), camera);
                if (pick != null) state.Tracker.Notify(new(pick.X, pick.Y, pick.Z, pick.dimension));
                // Each layer gets the remaining budget divided by the layers still to go, at least
                // 1: with 128 and three layers the first gets 42; if it spends all 42, the next
                // gets 86 / 2 = 43.
                remaining -= state.Tracker.Update(blocks, Math.Max(1, remaining / (active.Count - index)));
                var performance = collection.Performance;
                var eye = camera + new Point(player.LocalEyePos.X, player.LocalEyePos.Y, player.LocalEyePos.Z);
                var view = EntityPos.GetViewVector(api.Input.MousePitch, api.Input.MouseYaw);
                var aim = pick != null && pick.dimension == player.Pos.Dimension ? new Point(pick.X + .5, pick.Y + .5, pick.Z + .5) : camera;
                // Focus distance is the eye-to-picked-block distance capped at the render radius,
                // or the full radius with nothing picked.
                var focusDistance = pick == null ? performance.RenderRadius : Math.Min(performance.RenderRadius, Math.Sqrt((aim - eye).Dot(aim - eye)));
                aim = state.Tracker.RayFocus(eye, new Point(view.X, view.Y, view.Z), focusDistance, aim);
                // Eye and aim are snapped to block centres so movement inside one block leaves the
                // view unchanged and triggers no rebuild.
                var cameraCell = new Point(Math.Floor(eye.X) + .5, Math.Floor(eye.Y) + .5, Math.Floor(eye.Z) + .5);
                aim = new Point(Math.Floor(aim.X) + .5, Math.Floor(aim.Y) + .5, Math.Floor(aim.Z) + .5);
                var nextView = new ConstructionView(cameraCell, aim, performance.RenderRadius + 1, performance.FocusRadius, performance.DetailBudget);
                // A finished mesh is uploaded, and the revision and view it was built for become
                // the current ones.
                if (state.MeshWork?.IsCompleted == true)
                {
                    var meshes = state.MeshWork.GetAwaiter().GetResult();
                    renderers[layer.Id].SetConstruction(meshes, state.Key);
                    state.Uploaded = state.PendingRevision; state.View = state.PendingView; state.Diagnostics = meshes.Diagnostics; state.MeshWork = null;
                }
                // When the last mesh needed no level-of-detail limit, the previous focus is kept
                // so aiming elsewhere alone does not rebuild.
                if (state.Diagnostics?.Limited == false && state.View is { } stableView) nextView = nextView with { Focus = stableView.Focus };
                // At most one mesh build runs per layer; a new one starts only when the uploaded
                // revision or view is stale.
                if (state.MeshWork == null && (state.Uploaded != state.Tracker.Revision || state.View != nextView))
                {
                    var token = state.Cancellation.Token;
                    // PrepareMeshes runs on the tick thread; only the returned delegate runs in
                    // the background.
                    var build = state.Tracker.PrepareMeshes(nextView, token);
                    state.PendingView = nextView; state.PendingRevision = state.Tracker.Revision;
                    async Task<ConstructionMeshes> Workload()
                    {
                        await Workers.WaitAsync(token); try { return build.Invoke(); } finally { Workers.Release(); }
                    }
                    state.MeshWork = Task.Run(Workload, token);
                }
                state.Status = L10n.Get("construction-result", state.Tracker.MissingCount, state.Tracker.ExcessCount);
                // Progress is shown until it reaches 100; after that any unknown count is shown
                // instead.
                if (state.Tracker.Progress < 100) state.Status += L10n.Get("construction-progress", state.Tracker.Progress);
                else if (state.Tracker.UnknownCount > 0) state.Status += L10n.Get("construction-unknown", state.Tracker.UnknownCount);
                if (state.Diagnostics is { } diagnostics)
                {
                    if (diagnostics.Limited) state.Status += L10n.Get("construction-lod", diagnostics.Approximate);
                    if (diagnostics.Outside > 0) state.Status += L10n.Get("construction-range", diagnostics.Outside);
                }
            }
            catch (Exception exception) { Fail(layer, state, exception); }
        }
        // Advances the start layer so budget order rotates; resets to 0 when no layer is active.
        firstLayer = active.Count == 0 ? 0 : (firstLayer + 1) % active.Count;
    }

    /// <summary>
    /// Marks the state failed and clears the renderer; capacity errors only set status text, while
    /// other errors go to report wrapped with the layer name.
    /// </summary>
    private void Fail(Overlay layer, State state, Exception error)
    {
        state.Failed = true; state.Capacity = error is ConstructionCapacityException;
        state.Status = L10n.Get(error is ConstructionCapacityException ? "construction-capacity" : "construction-unavailable");
        renderers[layer.Id].SetConstruction(null, null);
        if (error is not ConstructionCapacityException) report(new InvalidOperationException(layer.Name + " : " + error.Message, error));
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        // Unhooks events and the tick listener before removing states, so no new changes or
        // updates arrive during teardown.
        api.Event.BlockChanged -= Changed; api.Event.UnregisterGameTickListener(listener);
        foreach (var id in states.Keys.ToArray()) Remove(id);
        while (changed.TryDequeue(out _)) { }
    }

    /// <summary>
    /// Per-layer record for one construction key and array window; replaced, never updated, when
    /// either changes.
    /// </summary>
    private sealed class State(ConstructionKey key, long first, long last) : IDisposable
    {
        public readonly ConstructionKey Key = key;
        public readonly long First = first, Last = last;
        public readonly CancellationTokenSource Cancellation = new();
        public Task<ConstructionTemplate>? Work;
        public ConstructionTracker? Tracker;
        public Task<ConstructionMeshes>? MeshWork;
        public ConstructionView? View, PendingView;
        public long PendingRevision;
        public ConstructionDiagnostics? Diagnostics;
        /// <summary>
        /// Revision of the mesh last handed to the renderer; -1 before any upload.
        /// </summary>
        public long Uploaded = -1;
        public bool Failed, Capacity;
        public string Status = L10n.Get("construction-reading");
        public void Dispose()
        {
            Cancellation.Cancel(); Cancellation.Dispose();
            // With NotOnRanToCompletion and NotOnCanceled the continuation runs only for faulted
            // tasks, reading Exception so the fault is observed after the state is dropped.
            if (Work != null) _ = Work.ContinueWith(t => _ = t.Exception, CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            if (MeshWork != null) _ = MeshWork.ContinueWith(t => _ = t.Exception, CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }
    }
}
