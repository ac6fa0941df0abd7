/*
 * Computes geometry for directed layers, meaning lines and ramps: their direction vector, world
 * origin, vertices, padded bounds and squared camera distance. It also rebuilds a ramp's direction
 * from a new run, rise or heading. Direction is the shared root, since Run, Side, Vertices and
 * Bounds all derive from it, and Origin places the results in world space. ShapeAnchors.Choices
 * lists the named anchor positions for each shape profile, and Position, Label and Ensure resolve
 * a layer's AnchorId against that list.
 */
namespace ChiselGraph.Core;

public static class DirectedGeometry
{
    /// <summary>
    /// IsKind accepts any line or ramp, but IsDirected accepts a line only when it carries a
    /// LineVector. Because &amp;&amp; binds tighter than ||, a ramp is always directed.
    /// </summary>
    public static bool IsKind(LayerKind kind) => kind == LayerKind.Line || kind == LayerKind.Ramp;
    public static bool IsDirected(Overlay layer) => layer.Kind == LayerKind.Ramp || layer.Kind == LayerKind.Line && layer.LineVector is not null;

    /// <summary>
    /// Each component must be finite and within ±256, and the squared length must be at least
    /// 1/256, so the length is at least 1/16. Ramps also need |Y| ≥ 1/16 and a horizontal run whose
    /// square is at least 1/256. For example, (1, 0, 0) passes for a line but fails for a ramp
    /// because its Y is 0.
    /// </summary>
    public static bool ValidDirection(Point vector, bool ramp) =>
        double.IsFinite(vector.X) && double.IsFinite(vector.Y) && double.IsFinite(vector.Z) &&
        Math.Abs(vector.X) <= 256 && Math.Abs(vector.Y) <= 256 && Math.Abs(vector.Z) <= 256 &&
        vector.Dot(vector) >= 1d / 256 && (!ramp || Math.Abs(vector.Y) >= 1d / 16 && vector.X * vector.X + vector.Z * vector.Z >= 1d / 256);

    /// <summary>
    /// An explicit LineVector wins. A ramp without one rises Height over a run of Width along X.
    /// Any other layer maps the start-to-end difference of its first path into the right and up
    /// vectors of its effective face.
    /// </summary>
    public static Point Direction(Overlay layer)
    {
        if (layer.LineVector is { } vector) return vector;
        if (layer.Kind == LayerKind.Ramp) return new Point(layer.Width, layer.Height, 0);
        var points = ShapeCatalog.Paths(layer, true, true)[0].Points; var basis = Geometry.Basis(Geometry.EffectiveFace(layer));
        return basis.Right * (points[^1].X - points[0].X) + basis.Up * (points[^1].Y - points[0].Y);
    }

    /// <summary>
    /// WorldOrigin overrides everything, and a directed layer with no Anchor sits at the world
    /// origin. Otherwise a rectangle copy is built, with a default South anchor and no line vector
    /// or anchor id, and that copy is passed to Geometry.Create.
    /// </summary>
    public static Point Origin(Overlay layer)
    {
        if (layer.WorldOrigin is { } origin) return origin;
        if (IsDirected(layer) && layer.Anchor is null) return new(0, 0, 0);
        var rectangle = layer.Copy();
        rectangle.Anchor ??= new Anchor(0, 0, 0, 0, Face.South);
        rectangle.Kind = LayerKind.Rectangle; rectangle.LineVector = null; rectangle.AnchorId = null;
        var plane = Geometry.Create(rectangle);
        // A line without a vector starts at the plane origin. Other layers are offset by their
        // first path point along the plane's right and up vectors.
        if (layer.Kind == LayerKind.Line && layer.LineVector is null) return plane.Origin;
        var point = ShapeCatalog.Paths(layer, true, true)[0].Points[0]; return plane.Origin + plane.Right * point.X + plane.Up * point.Y;
    }

    /// <summary>
    /// The world X, Y and Z axes are passed at Origin, so Vertices and Bounds are plain world-axis
    /// offsets from that point.
    /// </summary>
    public static Plane Plane(Overlay layer) => new(Origin(layer), new(1, 0, 0), new(0, 1, 0), new(0, 0, 1), 1, 1);
    public static double Length(Overlay layer) { var direction = Direction(layer); return Math.Sqrt(direction.Dot(direction)); }
    public static double Run(Overlay layer) { var direction = Direction(layer); return Math.Sqrt(direction.X * direction.X + direction.Z * direction.Z); }
    /// <summary>
    /// Side is the unit horizontal perpendicular (-Z, 0, X) / run. For example, direction (3, 2, 4)
    /// has run 5 and side (-0.8, 0, 0.6).
    /// </summary>
    public static Point Side(Overlay layer) { var direction = Direction(layer); var run = Run(layer); return new(-direction.Z / run, 0, direction.X / run); }

    /// <summary>
    /// A line yields its two endpoints. A ramp yields a triangle of start, low corner and top at
    /// the near offset, then the same triangle at the far offset along Side.
    /// </summary>
    public static Point[] Vertices(Overlay layer)
    {
        var top = Direction(layer);
        if (layer.Kind != LayerKind.Ramp) return [new(0, 0, 0), top];
        // A rising ramp puts its low corner under the top end, while a falling ramp puts it
        // straight below the start. Either way the horizontal leg lies at the lower level.
        var bottom = top.Y > 0 ? new Point(top.X, 0, top.Z) : new Point(0, top.Y, 0);
        var side = Side(layer) * (layer.ReverseExtrusion ? -1 : 1);
        // With SliceOnly, the clamped SliceIndex is converted to a distance in blocks, and the end
        // sits one cell later, capped at Span. For example, 4 cells per block, index 2 and Span 3
        // give a range from 0.5 to 0.75.
        var slices = VolumeCatalog.SliceCount(layer); var slice = layer.SliceOnly ? (double)Math.Clamp(layer.SliceIndex, 0, slices - 1) / layer.ShapeCellsPerBlock : 0;
        var end = layer.SliceOnly ? Math.Min(layer.Span, slice + 1d / layer.ShapeCellsPerBlock) : layer.Span;
        return [side * slice, bottom + side * slice, top + side * slice, side * end, bottom + side * end, top + side * end];
    }

    public static (Point Minimum, Point Maximum) Bounds(Overlay layer)
    {
        // Only lines are padded, by half their Thickness on every axis, so a line's box encloses
        // its width.
        var points = Vertices(layer); var padding = layer.Kind == LayerKind.Line ? layer.Thickness / 2 : 0;
        return (new(points.Min(p => p.X) - padding, points.Min(p => p.Y) - padding, points.Min(p => p.Z) - padding),
            new(points.Max(p => p.X) + padding, points.Max(p => p.Y) + padding, points.Max(p => p.Z) + padding));
    }

    /// <summary>
    /// The camera is moved into layer-local space and then clamped into the box, so the result is 0
    /// inside the box. For example, a box from 0 to 2 and a local camera at (5, 1, -1) clamp to (2,
    /// 1, 0), giving delta (3, 0, -1) and a result of 10.
    /// </summary>
    public static double DistanceSquared(Overlay layer, Point camera)
    {
        var local = camera - Origin(layer); var (min, max) = Bounds(layer);
        var delta = local - new Point(Math.Clamp(local.X, min.X, max.X), Math.Clamp(local.Y, min.Y, max.Y), Math.Clamp(local.Z, min.Z, max.Z));
        return delta.Dot(delta);
    }
}

public static class RampDimensions
{
    /// <summary>
    /// The heading is atan2(Z, X) in degrees before normalization, so direction (0, 0, 1) gives 90.
    /// </summary>
    public static double Heading(Overlay layer) { var d = DirectedGeometry.Direction(layer); return SymmetryControls.Normalize(Math.Atan2(d.Z, d.X) * 180 / Math.PI); }
    /// <summary>
    /// X and Z are scaled by the ratio of the new run to the current run, and Y is kept, so the
    /// heading is unchanged. For example, (3, 2, 4) with run 10 gives a ratio of 2 and the result
    /// (6, 2, 8).
    /// </summary>
    public static Point WithRun(Overlay layer, double run) { var direction = DirectedGeometry.Direction(layer); var ratio = run / DirectedGeometry.Run(layer); return new(direction.X * ratio, direction.Y, direction.Z * ratio); }
    /// <summary>
    /// The new rise takes the sign of the current Y, so a falling ramp stays falling.
    /// </summary>
    public static Point WithRise(Overlay layer, double rise) { var direction = DirectedGeometry.Direction(layer); direction.Y = Math.CopySign(rise, direction.Y); return direction; }
    public static Point WithHeading(Overlay layer, double angle)
    {
        // The run and Y are kept while X and Z are rebuilt from the angle. Components below 1e-10
        // are snapped to 0, so 90° with run 5 yields exactly (0, Y, 5).
        var run = DirectedGeometry.Run(layer); var radians = angle * Math.PI / 180; var x = Math.Cos(radians) * run; var z = Math.Sin(radians) * run;
        return new(Math.Abs(x) < 1e-10 ? 0 : x, DirectedGeometry.Direction(layer).Y, Math.Abs(z) < 1e-10 ? 0 : z);
    }
}
/// <summary>
/// Position is in layer units, not normalized.
/// </summary>
public sealed record ShapeAnchor(string Id, string Label, Point Position);

public static class ShapeAnchors
{
    const string Prefix = "anchor-shape-";

    /// <summary>
    /// Add scales normalized coordinates by Width, Height and Span, while AddVector takes path
    /// points that are already in layer units. The Points and Symmetry profiles offer no anchors.
    /// </summary>
    public static ShapeAnchor[] Choices(Overlay layer)
    {
        var choices = new List<ShapeAnchor>();
        void Add(string id, Point normalized, string? label = null) =>
            choices.Add(new ShapeAnchor(id, label ?? L10n.Get(Prefix + id),
                new Point(normalized.X * layer.Width, normalized.Y * layer.Height, normalized.Z * layer.Span)));
        void AddVector(string id, Point position, string? label = null) =>
            choices.Add(new(id, label ?? L10n.Get(Prefix + id), position));
        var profile = ShapeDefinition.For(layer.Kind).Anchors;
        switch (profile)
        {
            case AnchorProfile.Points or AnchorProfile.Symmetry: return [];
            case AnchorProfile.Frame:
                string[] positions = ["bottom-left", "base", "bottom-right", "left", "center", "right", "top-left", "top", "top-right"];
                // index % 3 / 2 gives u values of 0, 0.5 and 1, and index / 3 / 2 gives v the same
                // way, so index 5 ("right") maps to (1, 0.5).
                for (var index = 0; index < positions.Length; ++index) Add(positions[index], new(index % 3 / 2d, index / 3 / 2d, 0));
                break;
            case AnchorProfile.Triangle or AnchorProfile.Polygon or AnchorProfile.Arch:
                var items = ShapeCatalog.Paths(layer, false, false)[0].Points;
                // A triangle takes its feet from points 0 and 1 and its apex from point 2. An arch
                // uses the first and last points as feet and the middle point as its apex.
                var first = items[0]; var second = profile == AnchorProfile.Triangle ? items[1] : items[^1];
                if (profile != AnchorProfile.Polygon)
                {
                    AddVector("base", new((first.X + second.X) / 2, (first.Y + second.Y) / 2, 0));
                    AddVector("left-foot", new(first.X, first.Y, 0)); AddVector("right-foot", new(second.X, second.Y, 0));
                    var apex = profile == AnchorProfile.Triangle ? items[2] : items[items.Length / 2];
                    AddVector("apex", new(apex.X, apex.Y, 0));
                }
                AddVector("center", new(items.Average(point => point.X), items.Average(point => point.Y), 0));
                // Arches get no vertex anchors, and a polygon gets only center and vertices.
                // Vertex ids count from 0 while their labels count from 1.
                if (profile != AnchorProfile.Arch)
                    for (var index = 0; index < items.Length; index += 1)
                        AddVector("vertex-" + index, new(items[index].X, items[index].Y, 0), L10n.Get("anchor-shape-vertex", index + 1));
                break;
            case AnchorProfile.Round:
                Add("center", new(.5, .5, 0));
                Add("base", new(.5, 0, 0)); Add("top", new(.5, 1, 0)); Add("left", new(0, .5, 0)); Add("right", new(1, .5, 0));
                break;
            case AnchorProfile.Arcade:
                Add("base", new(.5, 0, .5), L10n.Get("anchor-shape-vault-base"));
                Add("center", new(.5, .5, .5));
                Add("top", new(.5, 1, .5));
                Add("left-foot", new(0, 0, 0));
                Add("right-foot", new(1, 0, 0));
                break;
            case AnchorProfile.Spiral:
                var spiral = new SpiralStair(layer);
                Add("base", new(.5, .5, 0), L10n.Get("anchor-shape-base-volume"));
                Add("center", new(.5, .5, .5));
                Add("top", new(.5, .5, 1));
                AddVector("start", spiral.At(0, spiral.WalkingRadius, 0));
                AddVector("end", spiral.At(spiral.TotalAngle, spiral.WalkingRadius, layer.Span));
                break;
            default:
                // The center becomes the footprint average when the kind has sides, and otherwise
                // stays (0.5, 0.5). Either way Add scales it.
                var center = new Point(.5, .5, 0); var footprint = VolumeCatalog.HasSides(layer.Kind) ? VolumeCatalog.Polygon(layer) : [];
                if (footprint.Length > 0) center = new(footprint.Average(point => point.X), footprint.Average(point => point.Y), 0);
                if (profile == AnchorProfile.Vault)
                {
                    // A vault takes its feet from the first and last section points and its apex
                    // from the middle point. Its base and apex sit at half depth.
                    var points = VolumeCatalog.Section(layer, 0, 64);
                    Add("base", new((points[0].X + points[^1].X) / 2, (points[0].Y + points[^1].Y) / 2, .5), L10n.Get("anchor-shape-vault-base"));
                    Add("apex", new(points[points.Length / 2].X, points[points.Length / 2].Y, .5));
                    Add("left-foot", new(points[0].X, points[0].Y, 0)); Add("right-foot", new(points[^1].X, points[^1].Y, 0));
                    break;
                }
                // A taper names its top "apex" and places its side anchors at Z 0 rather than at
                // mid depth.
                var pointed = profile is AnchorProfile.Taper;
                Add("base", center, L10n.Get("anchor-shape-base-volume")); Add("center", center with { Z = .5 });
                Add(pointed ? "apex" : "top", center with { Z = 1 });
                if (footprint.Length > 0)
                    for (var index = 0; index < footprint.Length; index += 1)
                        Add("vertex-" + index, new(footprint[index].X, footprint[index].Y, 0), L10n.Get("anchor-shape-base-vertex", index + 1));
                else if (profile == AnchorProfile.Box)
                {
                    // A box gets eight corners with ids of the form corner-z-index, where index %
                    // 2 and index / 2 pick x and y. For example, corner-1-3 is (1, 1, 1) before
                    // scaling.
                    foreach (var z in new[] { 0, 1 })
                        for (var index = 0; index < 4; ++index)
                            Add("corner-" + z + "-" + index, new(index % 2, index / 2, z), L10n.Get("anchor-shape-corner-" + z, index + 1));
                }
                else
                {
                    var z = pointed ? 0.0 : .5;
                    Add("left", new(0, .5, z)); Add("right", new(1, .5, z));
                    Add("near", new(.5, 0, z)); Add("far", new(.5, 1, z));
                }
                break;
        }
        return [.. choices];
    }
    /// <summary>
    /// With no AnchorId, the pivot of AnchorPoint is scaled by Width and Height. Otherwise the id
    /// is looked up in Choices, and an unknown id throws InvalidDataException.
    /// </summary>
    public static Point Position(Overlay layer)
    {
        if (layer.AnchorId is null)
        {
            var (u, v) = Geometry.Pivot(layer.AnchorPoint);
            return new(u * layer.Width, v * layer.Height, 0);
        }
        return (Choices(layer).FirstOrDefault(a => a.Id == layer.AnchorId) ?? throw new InvalidDataException(L10n.Get("error-shape-anchor"))).Position;
    }
    /// <summary>
    /// Unlike Position, an unknown id here fails inside First rather than with the localized error.
    /// </summary>
    public static string Label(Overlay layer) => layer.AnchorId is null
        ? L10n.EnumLabel("anchor", layer.AnchorPoint)
        : Choices(layer).First(a => a.Id == layer.AnchorId).Label;
    /// <summary>
    /// Lines, ramps and axes never carry an anchor id.
    /// </summary>
    public static void Reset(Overlay layer) => layer.AnchorId =
        DirectedGeometry.IsKind(layer.Kind) || layer.Kind == LayerKind.Axes
            ? null : ShapeDefinition.For(layer.Kind).DefaultAnchor;
    /// <summary>
    /// An id that Choices no longer offers reverts through Reset, while a null id is left
    /// untouched.
    /// </summary>
    public static void Ensure(Overlay layer) { if (layer.AnchorId is not null && !Choices(layer).Any(a => a.Id == layer.AnchorId)) Reset(layer); }
}
