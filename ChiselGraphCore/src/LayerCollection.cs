/*
 * Holds the serialised list of overlay layers, with one layer selected by id, and edits that list
 * while keeping the selection on an existing layer. Validate checks the schema version, unique ids
 * and the selection, and Add, Duplicate, Remove and Move all work relative to the selected layer.
 */
using System.Text.Json.Serialization;

namespace ChiselGraph.Core;

public sealed class LayerCollection
{
    public const int SchemaVersion = 15;
    public int Version { get; set; } = SchemaVersion;
    public bool Visible { get; set; } = true;
    public string SelectedId { get; set; } = "";
    public List<Overlay> Layers { get; set; } = new();
    public PerformanceOptions Performance { get; set; } = new();
    [JsonIgnore]
    public Overlay Selected => Layers.First(l => l.Id == SelectedId);

    public static LayerCollection From(Overlay layer) => new() { Layers = [layer], SelectedId = layer.Id };

    public static LayerCollection Create() => From(new Overlay());

    public void Validate()
    {
        if (Version != SchemaVersion || Layers is null || Performance is null)
            throw new InvalidDataException(L10n.Get("error-collection"));
        Performance.Validate();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var layer in Layers)
        {
            if (layer is null || !ids.Add(layer.Id)) throw new InvalidDataException(L10n.Get("error-collection"));
            layer.Validate();
        }
        // An empty list must have an empty selection; otherwise the selection must name an
        // existing layer.
        if (Layers.Count == 0 ? SelectedId != "" : !ids.Contains(SelectedId))
            throw new InvalidDataException(L10n.Get("error-selection"));
    }

    public Overlay Add(LayerKind kind)
    {
        // The new layer inherits anchor, origin and orientation from the current selection when
        // there is one, but axes never take the origin.
        var current = Layers.Count == 0 ? null : Selected;
        var layer = new Overlay
        {
            Kind = kind,
            Name = ShapeCatalog.Label(kind),
            Anchor = current?.Anchor,
            WorldOrigin = kind == LayerKind.Axes ? null : current?.WorldOrigin,
            Orientation = current?.Orientation ?? PlaneOrientation.SelectedFace,
            Color = kind == LayerKind.Image ? "FFFFFF" : "5ADAE8",
            Opacity = kind == LayerKind.Image ? .35 : .8,
            Stroke = 2
        };
        if (kind == LayerKind.Pyramid) layer.Sides = 4;
        if (kind != LayerKind.Image && kind != LayerKind.Axes && kind != LayerKind.SpiralStair)
            layer.Thickness = 1;
        if (kind != LayerKind.Image)
        {
            // Later assignments override earlier ones, so order matters: the resize with 8 runs
            // before the bay, segmental and axes kinds change width or height.
            layer.Width = 8; layer.Height = 8;
            ShapeCatalog.Resize(layer, 8, true);
        }
        if (VolumeCatalog.IsVolume(kind))
        {
            layer.Display = ShapeDisplay.Blocks;
            layer.Orientation = PlaneOrientation.Horizontal;
        }
        if (kind == LayerKind.BarrelVault || ArchProfiles.IsVault(kind) || ArchitecturalGeometry.HasBays(kind))
            layer.Orientation = PlaneOrientation.VerticalSouth;
        if (kind == LayerKind.SegmentalArch || kind == LayerKind.SegmentalVault)
            layer.Height = 2;
        if (ArchitecturalGeometry.HasBays(kind)) { layer.Width = 20; layer.Height = 8; layer.Span = 5; }
        if (ArchitecturalGeometry.CrossVault(kind)) layer.Span = 4;
        if (kind == LayerKind.Axes) { layer.Symmetry = SymmetryDirection.LeftToRight; layer.Width = 32; layer.Height = 16; }
        if (DirectedGeometry.IsKind(kind))
            layer.LineVector = new(8, kind == LayerKind.Ramp ? 4 : 0, 0);
        // Anchors are reset last, once all size fields are final, and the new layer becomes the
        // selection.
        ShapeAnchors.Reset(layer);
        Layers.Add(layer);
        SelectedId = layer.Id;
        return layer;
    }

    public Overlay Duplicate()
    {
        if (Layers.Count == 0) throw new InvalidOperationException(L10n.Get("error-duplicate-selection"));
        var copy = Selected.Copy();
        copy.Id = Guid.NewGuid().ToString("N");
        // Long names are cut to 48 characters before going into the copy-name template, and the
        // copy is placed right after the original.
        copy.Name = L10n.Get("layer-copy-name", copy.Name.Length > 48 ? copy.Name[..48] : copy.Name);
        Layers.Insert(Layers.IndexOf(Selected) + 1, copy);
        SelectedId = copy.Id;
        return copy;
    }

    public Overlay Remove()
    {
        var removed = Selected;
        var index = Layers.IndexOf(removed);
        Layers.RemoveAt(index);
        // Selection moves to the layer that took the removed index, or to the new last layer; an
        // empty list leaves it empty.
        SelectedId = Layers.Count == 0 ? "" : Layers[Math.Min(index, Layers.Count - 1)].Id;
        return removed;
    }

    public void Move(int direction)
    {
        if (Layers.Count == 0) return;
        var index = Layers.IndexOf(Selected);
        // Only the sign of direction counts, so a layer moves one place at most and stays put at
        // either end; the selection id does not change.
        var target = Math.Clamp(index + Math.Sign(direction), 0, Layers.Count - 1);
        var layer = Selected;
        Layers.RemoveAt(index);
        Layers.Insert(target, layer);
    }
}
