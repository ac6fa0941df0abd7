/*
 * Turns picked world points into updated layer placements, always working on a copy of the layer.
 * MoveOrigin re-anchors a layer at a point. Measure re-anchors it at the first point and sizes it
 * from the vector to the second. Depth extrudes it along its normal up to a point, and Destination
 * re-measures a directed layer from its current origin. Every picked point passes through
 * CheckPoint, and every result is validated before it is returned.
 */
namespace ChiselGraph.Core;

/// <summary>Immutable pick location: a world point, a Chisel dimension and the clicked face.</summary>
public readonly record struct WorldPoint(Point Position, int Dimension, Face Face);

/// <summary>Origin, measuring and depth conversions (no UI dependency).</summary>
public static class PointPlacement
{
    /// <summary>
    /// Copies only the anchoring, size, extrusion, offset, depth and slice fields, and leaves the
    /// target's other properties as they are.
    /// </summary>
    public static void CopyTo(Overlay source, Overlay target)
    {
        target.Anchor = source.Anchor; target.WorldOrigin = source.WorldOrigin; target.LineVector = source.LineVector;
        target.Width = source.Width; target.Height = source.Height; target.Span = source.Span;
        target.ReverseExtrusion = source.ReverseExtrusion;
        target.AnchorPoint = source.AnchorPoint; target.AnchorId = source.AnchorId; target.OffsetU = source.OffsetU; target.OffsetV = source.OffsetV;
        target.OffsetN = source.OffsetN; target.Depth = source.Depth; target.SliceIndex = source.SliceIndex;
    }

    public static bool HasDepth(Overlay layer) => ShapeSizing.IndependentDepth(layer);

    /// <summary>
    /// Y must lie in 0..1,000,000, X and Z must stay strictly within the given bound, and any
    /// non-finite coordinate fails.
    /// </summary>
    public static bool ValidPosition(Point point) => double.IsFinite(point.X) && double.IsFinite(point.Y) && double.IsFinite(point.Z)
        && Math.Abs(point.X) < 2_147_482_623 && Math.Abs(point.Z) < 2_147_482_623 && point.Y is >= 0 and <= 1_000_000;
    /// <summary>
    /// Each axis is rounded to the nearest 1/cellsPerBlock, with halves rounded away from zero.
    /// With 16 cells, 0.03125 becomes 0.0625 and -0.03125 becomes -0.0625.
    /// </summary>
    public static Point Snap(Point point, int cellsPerBlock) => new(
        Math.Round(point.X * cellsPerBlock, MidpointRounding.AwayFromZero) / cellsPerBlock,
        Math.Round(point.Y * cellsPerBlock, MidpointRounding.AwayFromZero) / cellsPerBlock,
        Math.Round(point.Z * cellsPerBlock, MidpointRounding.AwayFromZero) / cellsPerBlock);
    public static Point Origin(Overlay layer)
    {
        if (DirectedGeometry.IsKind(layer.Kind)) return DirectedGeometry.Origin(layer);
        if (layer.Anchor is null) return new(0, 0, 0);
        var plane = Geometry.Create(layer);
        // With an anchor id, the local anchor position is rotated into the plane frame. Without
        // one, the plane origin itself is used.
        var local = layer.AnchorId is null ? new Point(0, 0, 0) : ShapeRotation.Apply(layer, ShapeAnchors.Position(layer), false);
        // The result sits 0.002 back along the effective face normal, the same offset Depth
        // applies when it collapses an anchored shape.
        return plane.Origin + plane.Right * local.X + plane.Up * local.Y + plane.Normal * local.Z
            - Geometry.Basis(Geometry.EffectiveFace(layer)).Normal * .002;
    }

    public static Overlay MoveOrigin(Overlay source, WorldPoint target)
    {
        CheckPoint(target);
        var result = source.Copy();
        // The direction is read from the source before the anchor changes, so a directed layer
        // keeps its vector after it moves.
        if (DirectedGeometry.IsKind(source.Kind)) result.LineVector = DirectedGeometry.Direction(source);
        // The anchor block is the floor of each coordinate, so -0.5 falls in block -1.
        result.Anchor = new((int)Math.Floor(target.Position.X), (int)Math.Floor(target.Position.Y), (int)Math.Floor(target.Position.Z), target.Dimension, target.Face);
        result.WorldOrigin = target.Position;
        result.OffsetU = result.OffsetV = result.OffsetN = result.Depth = 0;
        result.AnchorPoint = AnchorPoint.BottomLeft; result.Visible = true; result.Validate();
        return result;
    }

    public static Overlay Measure(Overlay source, WorldPoint first, WorldPoint second)
    {
        // Only the second point is checked here, because MoveOrigin checks the first.
        CheckPoint(second);
        if (first.Dimension != second.Dimension) throw new InvalidOperationException(L10n.Get("error-pick-dimension"));
        var result = MoveOrigin(source, first);
        var delta = second.Position - first.Position;
        if (DirectedGeometry.IsKind(result.Kind))
        {
            result.LineVector = delta;
            result.Validate();
            return result;
        }
        result.AnchorId = null;
        var basis = ShapeRotation.Basis(result);
        // The world delta is projected onto the basis and then un-rotated, so width and height
        // become signed extents in the shape's own frame.
        var coordinates = new Point(delta.Dot(basis.Right), delta.Dot(basis.Up), delta.Dot(basis.Normal));
        var local = ShapeRotation.Apply(result, coordinates, true);
        var width = local.X;
        var height = local.Y;
        var outerWidth = Math.Abs(width);
        var outerHeight = Math.Abs(height);
        if (!Overlay.ValidSize(outerWidth, result.MaximumSize) || !Overlay.ValidSize(outerHeight, result.MaximumSize))
            throw new InvalidOperationException(L10n.Get("error-pick-area", result.MaximumSize));
        var ratio = ShapeCatalog.Ratio(result);
        // A fixed ratio shrinks the longer side. For example, ratio 2 with a 10 by 3 drag gives
        // width min(10, 6) = 6 and height 6/2 = 3.
        if (ratio is { } strictRatio) { outerWidth = Math.Min(outerWidth, outerHeight * strictRatio); outerHeight = outerWidth / strictRatio; }
        if (result.Kind == LayerKind.PointedArch && !result.FreeDimensions && result.RatioSize is null)
        {
            // A pointed arch without free or ratio sizing is kept at most twice as wide as it is
            // high; the limit is swapped when the rotation is odd.
            if (result.Rotation % 2 == 0) outerWidth = Math.Min(outerWidth, 2 * outerHeight);
            else outerHeight = Math.Min(outerHeight, 2 * outerWidth);
        }
        result.Width = outerWidth; result.Height = outerHeight;
        if (VolumeCatalog.IsVolume(result.Kind)) VolumeCatalog.Resize(result, outerWidth, 0);
        // A negative drag moves the origin to the far corner, so the shape covers the dragged
        // rectangle. For example, width -4 places the corner 4 units along -Right, after rotation.
        var visualCorner = ShapeRotation.Apply(result, new(width < 0 ? -result.Width : 0, height < 0 ? -result.Height : 0, 0), false);
        result.WorldOrigin = first.Position + basis.Right * visualCorner.X + basis.Up * visualCorner.Y + basis.Normal * visualCorner.Z;
        result.SliceIndex = 0; result.Validate();
        return result;
    }

    public static Overlay Depth(Overlay source, WorldPoint target)
    {
        CheckPoint(target);
        if (!HasDepth(source) || source.Anchor is null) throw new InvalidOperationException(L10n.Get("error-pick-depth-first"));
        if (target.Dimension != source.Anchor.Dimension) throw new InvalidOperationException(L10n.Get("error-pick-dimension"));
        var result = source.Copy();
        // Ramps extrude along their side direction, and other shapes extrude along the posed face
        // normal.
        var normal = result.Kind == LayerKind.Ramp ? DirectedGeometry.Side(result) : result.Pose.Apply(Geometry.Basis(Geometry.EffectiveFace(result)).Normal);
        var origin = Origin(result);
        if (result.Kind != LayerKind.Ramp && result.AnchorId is not null)
        {
            // Compose a locally picked anchored shape into one free depth layer.
            origin = Geometry.Create(result).Origin - Geometry.Basis(Geometry.EffectiveFace(result)).Normal * .002;
            result.WorldOrigin = origin; result.AnchorId = null; result.AnchorPoint = AnchorPoint.BottomLeft;
            result.OffsetU = result.OffsetV = result.OffsetN = result.Depth = 0;
        }
        // The signed distance along the normal sets both the size (at most 256) and the extrusion
        // direction. A length within 1e-8 of zero is rounding noise (a slanted ramp's end point),
        // which would leave no slice, so it is refused as a zero length is.
        var length = (target.Position - origin).Dot(normal);
        if (!Overlay.ValidSize(Math.Abs(length), 256) || Math.Abs(length) <= 1e-8) throw new InvalidOperationException(L10n.Get("error-pick-depth"));
        result.ReverseExtrusion = length < 0;
        VolumeCatalog.Resize(result, Math.Abs(length), 2); result.Validate();
        return result;
    }

    public static Overlay Destination(Overlay source, WorldPoint target)
    {
        if (!DirectedGeometry.IsKind(source.Kind) || source.Anchor is null) throw new InvalidOperationException(L10n.Get("error-pick-origin-first"));
        // The first point is rebuilt from the current origin with the anchor's dimension and face,
        // so a target in another dimension makes Measure throw.
        return Measure(source, new(DirectedGeometry.Origin(source), source.Anchor.Dimension, source.Anchor.Face), target);
    }

    private static void CheckPoint(WorldPoint point)
    {
        // The dimension must lie in 0..short.MaxValue, and the face must be a defined enum value.
        if (!ValidPosition(point.Position) || point.Dimension is < 0 or > short.MaxValue || !Enum.IsDefined(point.Face))
            throw new InvalidOperationException(L10n.Get("error-pick-position"));
    }
}
