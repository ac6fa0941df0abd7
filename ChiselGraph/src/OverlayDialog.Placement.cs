using System;
using System.Linq;
using ChiselGraph.Core;
using Vintagestory.API.Client;

namespace ChiselGraph;

public sealed partial class OverlayDialog
{
    /// <summary>Composition waits for Open, which builds the dialog.</summary>
    public OverlayDialog(OverlaySession session) : base(session.Api) => this.session = session;

    private void BuildPlacement()
    {
        // Lines and ramps are placed by their start and end points.
        if (DirectedGeometry.IsKind(Settings.Kind)) { BuildLinePlacement(); return; }
        // Symmetry axes are measured from their centre, so no anchor applies to them.
        if (Settings.Kind != LayerKind.Axes)
        {
            var choices = ShapeAnchors.Choices(Settings);
            // The shape's own anchors come first, then the nine points of the face grid.
            // Choosing a grid point clears the shape anchor, which would otherwise take precedence.
            composer.AddDropDown(choices.Select(choice => choice.Id).Concat(Enum.GetNames<AnchorPoint>()).ToArray(),
                choices.Select(choice => choice.Label).Concat(Enum.GetValues<AnchorPoint>().Select(AnchorLabel)).ToArray(),
                Settings.AnchorId is { } id ? Array.FindIndex(choices, choice => choice.Id == id) : choices.Length + (int)Settings.AnchorPoint,
                (value, on) =>
                {
                    if (!initializing && on) Later(() => EditPlacement(layer =>
                    {
                        bool shape = choices.Any(choice => choice.Id == value);
                        layer.AnchorId = shape ? value : null;
                        if (!shape) layer.AnchorPoint = Enum.Parse<AnchorPoint>(value);
                    }));
                }, B(80, 371, 210), Font(), "anchor");
            Text(L10n.Get("anchor"), 0, 375, 75, 12);
            PointButton("point-origin", L10n.Get("pick-origin"), 0, 529, 185, PickOperation.Origin, L10n.Get("pick-origin-hint"));
            // A flat shape has no destination of its own: its far corner comes from the measuring
            // pick, which sizes the layer between two points.
            PointButton("pick-measure", L10n.Get("pick-measure"), 195, 529, 185, PickOperation.Measure, L10n.Get("pick-points-hint", PlaceKey));
        }
        Text(L10n.Get("orientation"), 300, 375, 95, 12);
        Drop("orientation", Enum.GetValues<PlaneOrientation>(), OrientationLabel, Settings.Orientation, 400, 371, 180,
            orientation => { Settings.Orientation = orientation; session.Changed(); RefreshState(); });
        void Offset(string key, double x, double y, Func<Overlay, int> get, Action<Overlay, int> set)
        {
            Text(L10n.Get(key), x, y + 3, 95, 12);
            Input(key, () => Number(get(Settings) / 16.0), x + 100, y, 90, text =>
            {
                // Offsets are typed in blocks and kept in sixteenths, so only multiples of 1/16
                // within the limit pass. Example: -1.25 gives Compose(-1, -4) = -20.
                if (!Parse(text, out double value) || Math.Abs(value) > PlacementOffset.Limit / 16 || value * 16 != Math.Round(value * 16))
                { session.Note(L10n.Get("error-offset")); return; }
                EditPlacement(layer => set(layer, PlacementOffset.Compose((int)value, (int)(value % 1 * 16))));
            });
            // Each step moves one block, or one sixteenth with Shift, and stays within the limit.
            foreach (int direction in new[] { -1, 1 })
                StepButton(key + (direction < 0 ? "-minus" : "-plus"), direction < 0 ? "−" : "+", x + (direction < 0 ? 198 : 232), y, 28,
                    fine => EditPlacement(layer => set(layer, Math.Clamp(get(layer) + direction * (fine ? 1 : 16), -PlacementOffset.Limit, PlacementOffset.Limit))));
            composer.AddHoverText(L10n.Get("size-hint"), Font(12), 300, B(x, y, 95), key + "-units");
        }
        Offset("offset-u", 0, 411, layer => layer.OffsetU, (layer, value) => layer.OffsetU = value);
        Offset("offset-v", 290, 411, layer => layer.OffsetV, (layer, value) => layer.OffsetV = value);
        Offset("offset-n", 0, 449, layer => layer.OffsetN, (layer, value) => layer.OffsetN = value);
        Offset("depth", 290, 449, layer => layer.Depth, (layer, value) => layer.Depth = value);
        PointSnap(0, 489, 290);
        // Only volumes extrude, so only they can turn to the other side of the face.
        if (VolumeCatalog.IsVolume(Settings.Kind))
            Switch("reverse-depth", L10n.Get("line-other-side"), 310, 492, () => Settings.ReverseExtrusion, on => EditPlacement(layer => layer.ReverseExtrusion = on), 240);
        if (PointPlacement.HasDepth(Settings))
            PointButton("pick-depth", L10n.Get("pick-depth"), 390, 529, 190, PickOperation.Depth, L10n.Get("pick-depth-hint"), () => Settings.Anchor is not null);
    }

    /// <summary>Edits a copy, so an invalid placement is refused before the layer changes.</summary>
    private void EditPlacement(Action<Overlay> edit)
    {
        var next = Settings.Copy();
        edit(next);
        session.ApplyPlacement(next);
    }
}
