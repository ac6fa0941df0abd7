namespace ChiselGraph.Core;

/// <summary>
/// The part of an overlay that actually controls its generated symmetric mirror. It is
/// deliberately restricted to inputs consumed by <see cref="SymmetryLayout"/>: removing an
/// irrelevant property such as visibility or colour must not make the generated pre-pass stale.
/// </summary>
public readonly record struct SymmetryKey(
    Anchor Anchor,
    PlaneOrientation Orientation,
    double Width,
    double Height,
    double CenterU,
    double CenterV,
    int OffsetU,
    int OffsetV,
    int Depth,
    int Front,
    int Back,
    SymmetryDirection Direction,
    bool Details,
    int Grid,
    int OffsetN = 0,
    double Angle = 0,
    ShapeDisplay Display = ShapeDisplay.Chiseled,
    bool Reference = false)
{
    /// <summary>
    /// Details is derived from the display mode, so only the Blocks display keeps the central
    /// column or row out of the source side. Record equality compares every field, so a change to
    /// any of them marks the generated mirror stale.
    /// </summary>
    public static SymmetryKey From(Overlay layer) =>
        new(
            layer.Anchor,
            layer.Orientation,
            layer.Width,
            layer.Height,
            layer.SymmetryCenterU,
            layer.SymmetryCenterV,
            layer.OffsetU,
            layer.OffsetV,
            layer.Depth,
            layer.SymmetryFront,
            layer.SymmetryBack,
            layer.Symmetry,
            SymmetryFrame.Display(layer) != ShapeDisplay.Blocks,
            SymmetryFrame.Grid(layer),
            layer.OffsetN,
            layer.SymmetryAngle,
            SymmetryFrame.Display(layer),
            layer.SymmetryReference);
}
