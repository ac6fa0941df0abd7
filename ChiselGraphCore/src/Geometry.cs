namespace ChiselGraph.Core;

/// <summary>Derives normalized projection planes from integer placement blocks.</summary>
public static class Geometry
{
    /// <summary>Returns the face implied by an explicit orientation, or else the anchor's face.</summary>
    /// <param name="layer">Layer to normalize.</param>
    /// <returns>Face the layer is projected onto.</returns>
    public static Face EffectiveFace(Overlay layer) => layer.Orientation switch
    {
        PlaneOrientation.Horizontal => Face.Up, PlaneOrientation.Ceiling => Face.Down,
        PlaneOrientation.VerticalNorth => Face.North, PlaneOrientation.VerticalEast => Face.East,
        PlaneOrientation.VerticalSouth => Face.South, PlaneOrientation.VerticalWest => Face.West,
        _ => layer.Anchor?.Face ?? Face.South };

    /// <summary>Maps a nine-point anchor to unit pivot coordinates.</summary>
    /// <param name="point">Named point of the three-by-three anchor grid.</param>
    /// <returns>Pivot coordinates where each axis runs from zero to one.</returns>
    public static (double U, double V) Pivot(AnchorPoint point)
    {
        // Casting any integer to the enum compiles, so undefined values are rejected before they
        // reach the pivot arithmetic.
        if (!Enum.IsDefined(point)) throw new ArgumentOutOfRangeException(nameof(point));
        // Treats the value as a row-major index into the three-by-three grid, e.g. value 5 gives
        // column 2, row 1, pivot (1.0, 0.5).
        int index = (int)point; return (index % 3 / 2.0, index / 3 / 2.0);
    }

    /// <summary>Computes the prescribed two-axis placement-block offset in blocks.</summary>
    /// <param name="overlay">Layer whose pivot and offset are measured.</param>
    /// <returns>U and V plane translation in block units.</returns>
    public static (double PlaneU, double PlaneV) PlaneOffset(Overlay overlay)
    {
        // Offsets are stored in sixteenths of a block, so OffsetU 8 shifts by half a block.
        if (overlay.Kind == LayerKind.Axes)
        {
            // A symmetry planner has no meaningful chisel pivot. Its offset is
            // measured from the chosen symmetry center.
            return (overlay.SymmetryCenterU - overlay.Width / 2.0 + overlay.OffsetU / 16.0,
                overlay.SymmetryCenterV - overlay.Height / 2.0 + overlay.OffsetV / 16.0);
        }
        // Computed after the Axes return, since symmetry planners never use a local shape
        // position.
        Point localPosition = ShapeRotation.Apply(overlay, ShapeAnchors.Position(overlay));
        double pivotU, pivotV;
        // A captured world origin takes precedence over both AnchorId and AnchorPoint.
        if (overlay.WorldOrigin is Point origin)
        {
            // A captured world point is measured along the face's U and V axes.
            (Point basisU, Point basisV, _) = Basis(EffectiveFace(overlay));
            return (origin.Dot(basisU) - localPosition.X + overlay.OffsetU / 16.0,
                origin.Dot(basisV) - localPosition.Y + overlay.OffsetV / 16.0);
        }
        // With an AnchorId set, the pivot is the face center whatever AnchorPoint holds.
        if (overlay.AnchorId is not null)
        {
            (pivotU, pivotV) = (0.5, 0.5);
        }
        else (pivotU, pivotV) = Pivot(overlay.AnchorPoint);
        // E.g. pivot (0.5, 0.5), local X 0.25 and OffsetU 8 give U = 0.5 - 0.25 + 0.5 = 0.75.
        return (pivotU - localPosition.X + overlay.OffsetU / 16.0,
            pivotV - localPosition.Y + overlay.OffsetV / 16.0);
    }

    /// <summary>Defines a right-handed basis with W equal to the inward normal.</summary>
    /// <param name="face">Face whose orientation is required.</param>
    /// <returns>World-axis unit vectors for U, V and inward W.</returns>
    public static (Point Right, Point Up, Point Normal) Basis(Face face) => face switch
    {
        Face.North => (new(-1, 0, 0), new(0, 1, 0), new(0, 0, -1)),
        Face.East => (new(0, 0, -1), new(0, 1, 0), new(1, 0, 0)),
        Face.South => (new(1, 0, 0), new(0, 1, 0), new(0, 0, 1)),
        Face.West => (new(0, 0, 1), new(0, 1, 0), new(-1, 0, 0)),
        Face.Up => (new(1, 0, 0), new(0, 0, -1), new(0, 1, 0)),
        Face.Down => (new(1, 0, 0), new(0, 0, 1), new(0, -1, 0)),
        _ => throw new ArgumentOutOfRangeException(nameof(face)) };

    /// <summary>Computes the exact target plane in world coordinates.</summary>
    /// <param name="overlay">Supported face, filter or volume layer.</param>
    /// <returns>Origin, unit axes, extrusion axis and physical width and height in blocks.</returns>
    public static Plane Create(Overlay overlay)
    {
        // Validation runs first, so an invalid layer fails before the missing-anchor check.
        overlay.Validate();
        Anchor anchor = overlay.Anchor ?? throw new InvalidOperationException(L10n.Get("place-target-first"));
        // Directed layers skip the face basis, offsets and reversal below entirely.
        if (DirectedGeometry.IsDirected(overlay)) return DirectedGeometry.Plane(overlay);
        (Point u, Point v, Point n) = Basis(EffectiveFace(overlay));
        // The reversal flag is ignored for kinds that are not volumes.
        bool reverse = overlay.ReverseExtrusion && VolumeCatalog.IsVolume(overlay.Kind);
        // A volume may request the opposite face via the reversal toggle; its
        // extrusion direction then flips.
        Point extrusion = reverse ? n * -1 : n;
        // Axes layers use a zero local position, matching PlaneOffset and NormalOffset.
        Point localPosition = overlay.Kind == LayerKind.Axes ? default : ShapeRotation.Apply(overlay, ShapeAnchors.Position(overlay));
        // Corner of the anchor's face, e.g. anchor (0, 0, 0) on South gives (0.5, 0.5, 0.5) + (0,
        // 0, 0.5) - (0.5, 0, 0) - (0, 0.5, 0) = (0, 0, 1).
        Point position = new Point(anchor.X + .5, anchor.Y + .5, anchor.Z + .5) + n * .5 - u * .5 - v * .5;
        (double u0, double v0) = PlaneOffset(overlay);
        Point origin;
        // Replaces the preserved point's U and V components with the computed offsets and keeps
        // its normal component. The 0.002 shift along n keeps a zero offset from lying exactly on
        // the face.
        if (overlay.WorldOrigin is Point preserved)
            origin = preserved + u * (u0 - preserved.Dot(u)) + v * (v0 - preserved.Dot(v))
                + n * (.002 + (overlay.OffsetN - overlay.Depth) / 16.0) - extrusion * localPosition.Z;
        else origin = position + u * u0 + v * v0 + n * (.002 + (overlay.OffsetN - overlay.Depth) / 16.0) - extrusion * localPosition.Z;
        return new(origin, u, v, extrusion, overlay.Width, overlay.Height);
    }

    /// <summary>Measures the current normal offset from the target block.</summary>
    /// <param name="layer">Layer whose plane is measured.</param>
    /// <returns>Inward normal distance of its prescribed origin plus offset.</returns>
    public static double NormalOffset(Overlay layer)
    {
        (_, _, Point n) = Basis(EffectiveFace(layer));
        Point localPosition = layer.Kind == LayerKind.Axes
            ? default
            : ShapeRotation.Apply(layer, ShapeAnchors.Position(layer));
        // Without a world origin the result is relative to the anchor face, e.g. OffsetN 4 and
        // Depth 2 give 0.125. The sign flip applies before local Z is subtracted.
        return ((layer.WorldOrigin is Point origin ? origin.Dot(n) : 0.0) + (layer.OffsetN - layer.Depth) / 16.0)
            // A reversed volume measures its offset against the inverted normal.
            * (layer.ReverseExtrusion && VolumeCatalog.IsVolume(layer.Kind) ? -1 : 1) - localPosition.Z;
    }

    /// <summary>Maps a unit grid coordinate through a horizontal mirror and clockwise quarter turn.</summary>
    /// <param name="u">Original horizontal coordinate.</param>
    /// <param name="v">Original vertical coordinate.</param>
    /// <param name="rotation">Visual clockwise quarter-turn count from 0 to 3.</param>
    /// <param name="mirror">Whether the result is flipped horizontally.</param>
    /// <returns>Transformed image-content coordinate.</returns>
    public static (double U, double V) ImageUv(double u, double v, int rotation, bool mirror)
    {
        // V is inverted before rotating, e.g. (0.25, 0) with rotation 1 and no mirror gives (1.0,
        // 0.75). A rotation outside 0 to 3 throws.
        double x = mirror ? 1.0 - u : u, y = 1.0 - v;
        return rotation switch { 0 => (x, y), 1 => (y, 1.0 - x), 2 => (1.0 - x, 1.0 - y), 3 => (1.0 - y, x), _ => throw new ArgumentOutOfRangeException(nameof(rotation)) };
    }
}
