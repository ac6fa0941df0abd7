/*
 * Runs an in-world pick that turns the block face the player aims at into an overlay change. Begin
 * snapshots the selected overlay as source, builds a translucent preview and a small marker, and
 * starts a 50 ms tick calling Update, which turns each new target into a candidate and shows it.
 * Confirm stores a first point, keeps a depth draft or commits, and Commit hands the result to the
 * session. Cancel tears everything down and bumps generation, which queued main-thread tasks
 * compare before acting.
 */
namespace ChiselGraph;

using ChiselGraph.Core;

using System;
using System.IO;
using Vintagestory.API.Client;

/// <summary>Live world picking for placement, depth and measure endpoints.</summary>
public sealed class WorldPlacement(OverlaySession session, OverlayShader shader) : IDisposable
{
    private OverlaySession session = session;
    private OverlayShader shader = shader;
    /// <summary>
    /// source is the overlay as it was when the pick began and also serves as the Active flag;
    /// draft carries a Measure result into the depth stage; preview and marker exist only while a
    /// pick runs.
    /// </summary>
    private Overlay? source, draft, preview, marker;
    private OverlayRenderer? previewRenderer, markerRenderer;
    private PlacementHud? hud;
    /// <summary>
    /// first holds the confirmed start of a two-point pick; lastTarget lets Update skip rebuilding
    /// while the aim stays on one point.
    /// </summary>
    private WorldPoint? first, lastTarget;
    private PickOperation operation;
    private long listener;
    private bool reopen;
    private bool disposed;
    /// <summary>
    /// Incremented by every Cancel, so a deferred key or reopen task sees a changed value once its
    /// pick has ended.
    /// </summary>
    private int generation;
    private string lastDetail = "";

    public PickStage Stage { get; private set; }
    public string Hint { get; private set; } = "";
    public bool Active => source != null;
    private ICoreClientAPI Api => session.Api;
    /// <summary>
    /// True only for the array operations; PickOperation.Measure is not included and goes through
    /// PointPlacement like the other placements.
    /// </summary>
    private bool Measuring => operation is PickOperation.Array or PickOperation.ArrayA or PickOperation.ArrayB;

    public void Begin(PickOperation nextOperation, bool openEditor = true)
    {
        Cancel(false);
        // Starts nothing when disposed, when there are no layers, or when the overlay is an Axes
        // layer and the operation is not an array pick.
        if (disposed || session.Collection.Layers.Count == 0 ||
            (session.Overlay.Kind == LayerKind.Axes &&
                nextOperation is not (PickOperation.Array or PickOperation.ArrayA or PickOperation.ArrayB))) return;
        if (nextOperation is PickOperation.Destination or PickOperation.Depth &&
            session.Overlay.Anchor == null)
        {
            throw new InvalidOperationException(L10n.Get("error-pick-origin-first"));
        }
        source = session.Overlay.Copy(); draft = source.Copy();
        operation = nextOperation; reopen = openEditor;
        // Depth starts at the depth stage, Destination and ArrayB at the destination stage, and
        // Measure, Origin, Array and ArrayA at the origin stage.
        Stage = nextOperation == PickOperation.Depth ? PickStage.Depth
            : nextOperation is PickOperation.Destination or PickOperation.ArrayB
                ? PickStage.Destination : PickStage.Origin;
        // Any failure while building renderers or subscribing cancels the half-started pick,
        // releasing what was created, before the exception is passed on.
        try
        {
            preview = source.Copy();
            preview.Id = Guid.NewGuid().ToString("N");
            preview.Anchor = null;
            preview.WorldOrigin = null;
            preview.Measure = Measuring ? source.Measure with { Repeat = false } : new();
            preview.Opacity = .55;
            // Preview the final construct, but never the source's display choices.
            preview.Display = default;
            if (preview.Kind == LayerKind.Image) preview.Kind = LayerKind.Rectangle;
            previewRenderer = new OverlayRenderer(Api, preview, session.PickingError, shader);
            // A line one eighth of a block long on X; Update sets its origin one sixteenth before
            // the aimed point so the marker is centered on it.
            marker = new Overlay { Kind = LayerKind.Line,
                LineVector = new Point(1D / 8D, 0, 0),
                Stroke = 1, Opacity = .95, Color = "D6CDB4" };
            markerRenderer = new OverlayRenderer(Api, marker, session.PickingError, shader);
            hud ??= new PlacementHud(Api);
            Api.Event.KeyDown += OnKeyDown;
            listener = Api.Event.RegisterGameTickListener(_ => session.Guard(Update), 50);
            Update();
            // Opening without focus keeps mouse look and world interaction usable.
            hud.TryOpen(false);
        }
        catch { Cancel(false); throw; }
    }

    public WorldPoint? Target() => source == null ? null :
        ReadTarget(Api, source.PlacementCellsPerBlock,
            Measuring && source.Measure.BlockCenters);

    /// <summary>Placement coordinates at the selected integer editgrid intersection of the targeted face.</summary>
    public static WorldPoint? ReadTarget(ICoreClientAPI api, int cellsPerBlock,
        bool blockCenter = false)
    {
        var selection = api.World.Player.CurrentBlockSelection;
        if (selection?.Position == null || selection.Face == null ||
            selection.HitPosition == null) return null;
        var block = selection.Position;
        if (block.dimension != api.World.Player.Entity.Pos.Dimension ||
            !Enum.TryParse(selection.Face.Code, true, out Face face)) return null;
        var hit = selection.HitPosition;
        // When the selection reports DidOffset, the face normal is subtracted, moving the point
        // one block back against that face.
        var outward = selection.DidOffset ? Geometry.Basis(face).Normal : default;
        // Block-center mode takes the center of the block, otherwise the exact hit is snapped to
        // the cellsPerBlock grid; a position ValidPosition rejects yields null.
        var target = blockCenter ? new Point(block.X + .5, block.Y + .5, block.Z + .5) - outward
            : PointPlacement.Snap(new Point(block.X + hit.X, block.Y + hit.Y, block.Z + hit.Z)
                - outward, cellsPerBlock);
        return PointPlacement.ValidPosition(target)
            ? new WorldPoint(target, block.dimension, face) : null;
    }

    /// <summary>
    /// Explicit operations map straight to one PointPlacement call; Measure falls to the stage
    /// cases, moving the origin first, then measuring from first to the aim, then setting depth on
    /// the draft Confirm kept.
    /// </summary>
    private Overlay Candidate(WorldPoint point) => operation switch
    {
        PickOperation.Array or PickOperation.ArrayA or PickOperation.ArrayB => MeasureCandidate(point),
        PickOperation.Origin => PointPlacement.MoveOrigin(source!, point),
        PickOperation.Destination => PointPlacement.Destination(source!, point),
        PickOperation.Depth => PointPlacement.Depth(source!, point),
        _ when Stage == PickStage.Origin => PointPlacement.MoveOrigin(source!, point),
        _ when Stage == PickStage.Destination => PointPlacement.Measure(source!, first!.Value, point),
        _ => PointPlacement.Depth(draft!, point),
    };
    /// <summary>Builds a measure candidate on a copy, leaving the selected overlay untouched.</summary>
    private Overlay MeasureCandidate(WorldPoint point)
    {
        var candidate = source!.Copy();
        // ArrayA and ArrayB replace one endpoint through WithPoint; Array sets A alone at the
        // origin stage and later pairs first with the aim. Validate runs before returning, so a
        // rejected measure never reaches the preview or a commit.
        candidate.Measure = operation != PickOperation.Array
            ? candidate.Measure.WithPoint(operation == PickOperation.ArrayA, point)
            : Stage == PickStage.Origin ? candidate.Measure with { A = point, B = null }
            : candidate.Measure with { A = first, B = point };
        candidate.Measure.Validate();
        return candidate;
    }

    private void Update()
    {
        if (source == null) return;
        // Close if another selection or a dimension change invalidates world coordinates.
        if (source.Id != session.Collection.SelectedId ||
            (first is { } saved && saved.Dimension != Api.World.Player.Entity.Pos.Dimension)) { Cancel(false); return; }
        var target = Target();
        var labelKey = Measuring ? Stage == PickStage.Origin ? "measure-pick-a" : "measure-pick-b"
            : Stage switch { PickStage.Origin => "pick-origin", PickStage.Destination => "pick-destination",
                _ => source.Kind == LayerKind.Ramp ? "line-width" : "pick-depth" };
        var action = L10n.Get(labelKey);
        // Only the depth stage of a Measure pick gets the depth HUD text, the one case where Enter
        // finishes.
        Hint = L10n.Get(Stage == PickStage.Depth && operation == PickOperation.Measure ? "pick-hud-depth"
            : "pick-hud", action, session.PlaceKey);
        var detail = L10n.Get("pick-target", source.PlacementCellsPerBlock);
        // Without a target, the else branch hides marker and preview and clears lastTarget, so the
        // next aimed point always rebuilds.
        if (target is { } point)
        {
            var p = point.Position;
            detail = L10n.Get("pick-coordinates", p.X, p.Y, p.Z, source.PlacementCellsPerBlock);
            // The candidate is rebuilt only when the aim moves to a different point; the cached
            // detail covers the ticks in between.
            if (target != lastTarget)
            {
                marker!.Anchor = new Anchor((int)Math.Floor(p.X), (int)Math.Floor(p.Y), (int)Math.Floor(p.Z),
                    point.Dimension, point.Face);
                    marker.WorldOrigin = p - new Point(.0625, 0, 0);
                marker.Visible = true;
                try
                {
                    var candidate = Candidate(point);
                    CopyPreview(candidate);
                    if (Measuring && candidate.Measure.Ready)
                        detail = L10n.Get("measure-distance", candidate.Measure.Distance);
                    else if (Stage != PickStage.Origin && !Measuring) detail = Describe(candidate);
                }
                catch (InvalidOperationException error) { preview!.Visible = false; detail = error.Message; }
                catch (InvalidDataException error) { preview!.Visible = false; detail = error.Message; }
                // Stored even after an error, so the same failing point is not retried on every
                // tick.
                lastTarget = target; lastDetail = detail;
            }
            else detail = lastDetail;
        }
        else { marker!.Visible = false; preview!.Visible = false; lastTarget = null; }
        hud?.Update(Hint, detail);
    }

    /// <summary>
    /// Non-directed layers report width and height, plus span for volumes. Directed layers report
    /// horizontal run, rise and grade as 100·rise/run, so run 4 and rise 1 give 25; a run under
    /// 1e-9 is reported as vertical so the grade never divides by zero.
    /// </summary>
    public static string Describe(Overlay layer)
    {
        if (!DirectedGeometry.IsKind(layer.Kind))
        {
            if (!VolumeCatalog.IsVolume(layer.Kind))
                return L10n.Get("pick-plan-dimensions", layer.Width, layer.Height);
            return L10n.Get("pick-dimensions", layer.Width, layer.Height, layer.Span);
        }
        var direction = DirectedGeometry.Direction(layer);
        var run = DirectedGeometry.Run(layer);
        if (layer.Kind == LayerKind.Ramp)
            return L10n.Get("ramp-slope", run, direction.Y, layer.Span, 100 * direction.Y / run);
        return run < 1e-9 ? L10n.Get("line-vertical", Math.Abs(direction.Y))
            : L10n.Get("line-slope", run, direction.Y, 100 * direction.Y / run);
    }

    private void CopyPreview(Overlay candidate)
    {
        if (Measuring) preview!.Measure = candidate.Measure with { Guides = true, Repeat = false };
        else PointPlacement.CopyTo(candidate, preview!);
        preview!.Visible = true;
    }

    public void OnKeyDown(KeyEvent args)
    {
        if (!Active || args.Handled) return;
        // Escape cancels any pick. Enter finishes only the depth stage of a measure pick.
        if (args.KeyCode == (int)GlKeys.Escape || (args.KeyCode == (int)GlKeys.Enter && Stage == PickStage.Depth &&
            operation == PickOperation.Measure))
        {
            args.Handled = true;
            // The key is marked handled at once, but the action is queued to the main thread; the
            // captured generation lets the task ignore a pick cancelled or replaced meanwhile.
            var expected = generation; var finish = args.KeyCode == (int)GlKeys.Enter;
            Api.Event.EnqueueMainThreadTask(() => session.Guard(() =>
            {
                if (!Active || generation != expected) return;
                if (finish) Commit(draft!); else Cancel();
            }), "chiselgraph-points");
        }
    }

    /// <summary>
    /// Takes the aimed point for the current stage. A measure keeps its start, then commits at its
    /// end, or, for a layer with a depth, makes the draft from its end and commits with the depth;
    /// an array keeps A and commits with B; the other picks commit at once.
    /// </summary>
    public void Confirm()
    {
        if (!Active) return;
        if (Target() is not { } point)
        {
            session.Note(L10n.Get("place-target-first"));
            Api.ShowChatMessage("[ChiselGraph] " + session.Status);
            return;
        }
        var next = Candidate(point);
        // first must be set here for Measure, since Candidate dereferences it at the destination
        // stage.
        if (operation is PickOperation.Measure or PickOperation.Array && Stage == PickStage.Origin) first = point;
        else if (operation == PickOperation.Measure && Stage == PickStage.Destination && PointPlacement.HasDepth(next)) draft = next;
        else { Commit(next); return; }
        // Advancing the stage and clearing lastTarget makes Update rebuild the preview for the new
        // stage right away instead of waiting for a new aim.
        Stage++; lastTarget = null; Update();
    }

    private void Commit(Overlay next)
    {
        var reopen = this.reopen;
        if (Measuring) session.ApplyMeasure(next.Measure, next.Id, true);
        else session.ApplyPlacement(next, true);
        // Cancel(false) ends the pick without the cancel note, so only the completion note is
        // shown.
        Cancel(false); session.Note(L10n.Get("pick-complete"));
        if (reopen) ReopenEditor();
    }
    private void ReopenEditor()
    {
        var expected = generation;
        Api.Event.EnqueueMainThreadTask(() => session.Guard(() =>
        { if (!disposed && !Active && generation == expected) session.ReopenAfterPicking(); }),
            "chiselgraph-points-editor");
    }

    public void Cancel(bool notify = true)
    {
        // Active and reopen are read before source is cleared; bumping generation voids every task
        // queued by this pick.
        var wasActive = Active; var shouldReopen = reopen; generation++;
        source = draft = null; lastTarget = first = null;
        if (listener != 0) Api.Event.UnregisterGameTickListener(listener);
        listener = 0; if (wasActive) Api.Event.KeyDown -= OnKeyDown;
        hud?.TryClose(); previewRenderer?.Dispose(); markerRenderer?.Dispose();
        previewRenderer = markerRenderer = null; preview = marker = null;
        if (wasActive && notify) { session.Note(L10n.Get("pick-cancelled")); if (shouldReopen) ReopenEditor(); }
    }
    public void Dispose()
    {
        // Repeat calls do nothing; the HUD is kept across picks and only disposed here.
        if (disposed) return; Cancel(false); hud?.Dispose(); hud = null; disposed = true;
    }
}
