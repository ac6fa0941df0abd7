/*
 * Holds the rules for three-dimensional volume layers: which kinds count as volumes, how their
 * width, height and span must relate, how a resize spreads to the other axes, and how the
 * wireframe is drawn. Cross-sections come back as points in a unit square at a height fraction
 * from 0 to 1. Section builds them from Polygon and Transform, and Wire scales them by Width,
 * Height and Span. Resize clamps SliceIndex against SliceCount, so it runs after the new sizes are
 * stored.
 */
namespace ChiselGraph.Core;

public static class VolumeCatalog
{
    /// <summary>
    /// Membership depends on enum declaration order, so a kind inserted inside any range becomes
    /// a volume.
    /// </summary>
    public static bool IsVolume(LayerKind kind) => kind is >= LayerKind.Cuboid and <= LayerKind.Dome
        or >= LayerKind.BarrelVault and <= LayerKind.SpiralStair or >= LayerKind.SegmentalVault and <= LayerKind.CloisterVault;
    public static bool HasSides(LayerKind kind) => kind is LayerKind.Pyramid or LayerKind.Prism;

    public static double? BaseRatio(Overlay layer) => ShapeCatalog.Ratio(layer);

    public static void Validate(Overlay layer)
    {
        // SpiralStair checks run before the early return below, so free or ratio-sized stairs are
        // still checked.
        if (layer.Kind == LayerKind.SpiralStair) SpiralStair.Validate(layer);
        if (layer.FreeDimensions || layer.RatioSize != null) return;
        // Only span and width are compared here; height is not checked for cubes or spheres.
        if (layer.Kind is LayerKind.Cube or LayerKind.Sphere && Math.Abs(layer.Span - layer.Width) > 1e-6)
            throw new InvalidDataException(L10n.Get("error-equal-volume"));
        // A dome's span is half its width, so a width of 10 needs a span of 5.
        if (layer.Kind == LayerKind.Dome && Math.Abs(layer.Span * 2 - layer.Width) > 1e-6)
            throw new InvalidDataException(L10n.Get("error-dome"));
    }

    /// <summary>
    /// Axis 0 is width, 1 is height and 2 is span. A size that fails ValidSize throws before
    /// anything is assigned, so the layer stays unchanged.
    /// </summary>
    public static void Resize(Overlay layer, double value, int axis)
    {
        var width = axis == 0 ? value : layer.Width;
        var height = axis == 1 ? value : layer.Height;
        var span = axis == 2 ? value : layer.Span;
        if (ShapeSizing.ResizedRatio(layer, value, axis) is { X: var resizedWidth, Y: var resizedHeight, Z: var resizedSpan })
        {
            width = resizedWidth;
            height = resizedHeight;
            span = resizedSpan;
        }
        else if (!layer.FreeDimensions && layer.Kind is LayerKind.Cube or LayerKind.Sphere)
            width = height = span = value;
        else if (!layer.FreeDimensions && layer.Kind == LayerKind.Dome)
        {
            // With axis 2 and value 5, width and height become 10 and span 5. With axis 0 and
            // value 8, all three end as 8, 8, 4.
            height = width = axis == 2 ? value * 2 : value;
            span = width / 2;
        }
        else if (BaseRatio(layer) is { } ratio)
        {
            // On axes 0 and 2, height is recomputed from the current width.
            if (axis == 1) width = height * ratio; else height = width / ratio;
        }
        if (!Overlay.ValidSize(width) || !Overlay.ValidSize(height) || !Overlay.ValidSize(span))
            throw new InvalidOperationException(L10n.Get("error-volume-size"));
        layer.Width = width;
        layer.Height = height;
        layer.Span = span;
        // Runs after the new sizes are stored because SliceCount reads them.
        layer.SliceIndex = Math.Clamp(layer.SliceIndex, 0, SliceCount(layer) - 1);
    }

    public static int SliceCount(Overlay layer) => layer.Kind == LayerKind.Ramp
        ? (int)Math.Ceiling(layer.Span * layer.ShapeCellsPerBlock - 1e-8)
        : new VolumeSampling(layer).Count.Z;

    public static Point2[] Polygon(Overlay layer)
    {
        // Vertices start at the top (angle π/2) and go counterclockwise. The result is then
        // stretched to fill the unit square, so Sides 4 gives (0.5,1), (0,0.5), (0.5,0), (1,0.5).
        var points = Enumerable.Range(0, layer.Sides).Select(i => new Point2(
            Math.Cos(Math.PI / 2 + i * 2 * Math.PI / layer.Sides),
            Math.Sin(Math.PI / 2 + i * 2 * Math.PI / layer.Sides))).ToArray();
        var minimumX = points.Min(p => p.X); var minimumY = points.Min(p => p.Y);
        var width = points.Max(p => p.X) - minimumX; var height = points.Max(p => p.Y) - minimumY;
        return points.Select(p => Transform(new Point2((p.X - minimumX) / width,
            (p.Y - minimumY) / height), layer)).ToArray();
    }

    public static Point2 Transform(Point2 p, Overlay layer)
    {
        // Rotation counts quarter turns inside the unit square. For example, rotation 1 maps (1,0)
        // to (0,0). Any other value leaves the point as it is, and mirroring flips X afterwards.
        var rotated = layer.Rotation switch
        {
            1 => new Point2(p.Y, 1 - p.X),
            2 => new Point2(1 - p.X, 1 - p.Y),
            3 => new Point2(1 - p.Y, p.X),
            _ => p
        };
        return new Point2(layer.Mirror ? 1 - rotated.X : rotated.X, rotated.Y);
    }

    public static Point2[] Section(Overlay layer, double z, int samples)
    {
        if (ArchProfiles.IsVault(layer.Kind))
            return ShapeCatalog.Paths(ArchProfiles.Plan(layer), false)[0].Points
                .Select(p => new Point2(p.X / layer.Width, p.Y / layer.Height)).ToArray();
        if (layer.Kind is LayerKind.Cuboid or LayerKind.Cube)
            return [new(0, 0), new(1, 0), new(1, 1), new(0, 1)];
        if (HasSides(layer.Kind))
        {
            var polygon = Polygon(layer);
            // A pyramid shrinks toward the vertex average, down to a single point at z = 1.
            var cx = polygon.Average(p => p.X); var cy = polygon.Average(p => p.Y);
            var shrink = layer.Kind == LayerKind.Pyramid ? 1 - z : 1;
            return polygon.Select(p => new Point2(cx + (p.X - cx) * shrink,
                cy + (p.Y - cy) * shrink)).ToArray();
        }
        if (layer.Kind == LayerKind.BarrelVault)
            return Enumerable.Range(0, samples / 2 + 1).Select(i => Transform(new Point2(0.5 - 0.5 * Math.Cos(i * 2 * Math.PI / samples),
                Math.Sin(i * 2 * Math.PI / samples)), layer)).ToArray();
        var radius = layer.Kind switch
        {
            LayerKind.Cone => 1 - z,
            LayerKind.Sphere or LayerKind.Ellipsoid => Math.Sqrt(Math.Max(0, 1 - Math.Pow(2 * z - 1, 2))),
            LayerKind.Dome => Math.Sqrt(Math.Max(0, 1 - z * z)),
            _ => 1
        };
        return Enumerable.Range(0, samples).Select(i => new Point2(
            0.5 + 0.5 * radius * Math.Cos(i * 2 * Math.PI / samples),
            0.5 + 0.5 * radius * Math.Sin(i * 2 * Math.PI / samples))).ToArray();
    }

    public static PlanarMesh Wire(Overlay layer, double? slice, CancellationToken token)
    {
        var result = new SpatialMesh(layer.Width, layer.Height);
        var thickness = layer.Stroke / 16;
        // Detail grows with the square root of the largest dimension: 9 gives 48 and 1 gives 32,
        // and the count is capped at 256.
        var samples = Math.Clamp((int)Math.Ceiling(Math.Sqrt(Math.Max(layer.Width,
            Math.Max(layer.Height, layer.Span))) * 16), 32, 256);
        void Ring(double z)
        {
            token.ThrowIfCancellationRequested();
            result.Path(Section(layer, z, samples).Select(p => new Point(p.X * layer.Width,
                p.Y * layer.Height, z * layer.Span)), true, thickness);
        }
        if (slice is { } value)
        {
            Ring(value);
            return result.Build();
        }
        if (layer.Kind is LayerKind.Sphere or LayerKind.Ellipsoid or LayerKind.Dome)
        {
            var lower = layer.Kind == LayerKind.Dome ? 0 : -Math.PI / 2;
            // Seven rings at eighths of the span. A dome adds its base ring, while sphere poles
            // need none.
            for (var i = 1; i < 8; i++) Ring(i / 8.0);
            if (layer.Kind == LayerKind.Dome) Ring(0);
            for (var i = 0; i < 12; i++)
            {
                token.ThrowIfCancellationRequested();
                var azimuth = i * 2 * Math.PI / 12;
                result.Path(Enumerable.Range(0, samples / 2 + 1).Select(i =>
                {
                    // Each meridian ends at the top pole. A sphere starts at the bottom pole and a
                    // dome at its base.
                    var angle = lower + (Math.PI / 2 - lower) * i / (samples / 2);
                    var z = layer.Kind == LayerKind.Dome ? Math.Sin(angle) : 0.5 + 0.5 * Math.Sin(angle);
                    return Transform(new Point2(0.5 + 0.5 * Math.Cos(angle) * Math.Cos(azimuth),
                        0.5 + 0.5 * Math.Cos(angle) * Math.Sin(azimuth)), layer)
                        is var p ? new Point(p.X * layer.Width, p.Y * layer.Height, z * layer.Span) : default;
                }), false, thickness);
            }
        }
        else
        {
            Ring(0);
            // Cones and pyramids end in an apex, so they get no top ring.
            if (layer.Kind is not (LayerKind.Cone or LayerKind.Pyramid)) Ring(1);
            // Cylinders and cones take 12 sections, so only 12 side lines are drawn.
            var lower = Section(layer, 0, (layer.Kind is LayerKind.Cylinder or LayerKind.Cone) ? 12 : samples);
            var upper = Section(layer, 1, (layer.Kind is LayerKind.Cylinder or LayerKind.Cone) ? 12 : samples);
            // A barrel vault keeps about eight lengthwise lines, and the last point is joined
            // separately so the closing edge is always drawn.
            var step = layer.Kind == LayerKind.BarrelVault ? Math.Max(1, lower.Length / 8) : 1;
            Point At(Point2 p, double z) => new(p.X * layer.Width, p.Y * layer.Height, z * layer.Span);
            for (var i = 0; i < lower.Length; i += step) result.Line(At(lower[i], 0), At(upper[i], 1), thickness, true);
            if (layer.Kind == LayerKind.BarrelVault)
                result.Line(At(lower[^1], 0), At(upper[^1], 1), thickness, true);
        }
        return result.Build();
    }
}
