/*
 * Maps each layer kind to a fixed shape definition and derives sizing behaviour from it. A
 * definition holds an anchor profile, an aspect rule, an optional depth ratio and a default
 * anchor. NaturalAspect turns the aspect rule into a width-to-height ratio. ShapeSizing combines
 * that ratio with the layer's own RatioSize and FreeDimensions to decide whether proportions are
 * locked and whether depth moves on its own. It also rescales a locked ratio and checks stored
 * ratio data. Lock sets FreeDimensions and RatioSize together, and the other methods read them as
 * that pair.
 */
using System;
using System.Collections.Generic;

namespace ChiselGraph.Core;

public sealed record ShapeDefinition(
    AnchorProfile Anchors,
    AspectRule Aspect = AspectRule.Free,
    double? DepthRatio = null,
    string DefaultAnchor = "center")
{
    /// <summary>
    /// Kinds given only an anchor profile have no natural aspect, so they stay unlocked unless the
    /// layer stores a RatioSize.
    /// </summary>
    private static readonly IReadOnlyDictionary<LayerKind, ShapeDefinition> definitions = new Dictionary<LayerKind, ShapeDefinition> {
        [LayerKind.Image] = new(AnchorProfile.Frame),
        [LayerKind.Line] = new(AnchorProfile.Points),
        [LayerKind.Rectangle] = new(AnchorProfile.Frame, DefaultAnchor: "bottom-left"),
        [LayerKind.Square] = new(AnchorProfile.Frame, AspectRule.Equal, DefaultAnchor: "bottom-left"),
        [LayerKind.GoldenRectangle] = new(AnchorProfile.Frame, AspectRule.Golden, DefaultAnchor: "bottom-left"),
        [LayerKind.Triangle] = new(AnchorProfile.Triangle, DefaultAnchor: "base"),
        [LayerKind.RightTriangle] = new(AnchorProfile.Triangle, DefaultAnchor: "vertex-0"),
        [LayerKind.Polygon] = new(AnchorProfile.Polygon, AspectRule.Polygon),
        [LayerKind.Circle] = new(AnchorProfile.Round, AspectRule.Equal),
        [LayerKind.Ellipse] = new(AnchorProfile.Round),
        [LayerKind.RoundArch] = new(AnchorProfile.Arch, AspectRule.Double, DefaultAnchor: "base"),
        [LayerKind.EllipticArch] = new(AnchorProfile.Arch, DefaultAnchor: "base"),
        [LayerKind.PointedArch] = new(AnchorProfile.Arch, DefaultAnchor: "base"),
        [LayerKind.ParabolicArch] = new(AnchorProfile.Arch, DefaultAnchor: "base"),
        [LayerKind.Axes] = new(AnchorProfile.Symmetry),
        [LayerKind.Cuboid] = new(AnchorProfile.Box, DefaultAnchor: "base"),
        [LayerKind.Cube] = new(AnchorProfile.Box, AspectRule.Equal, 1, "base"),
        [LayerKind.Sphere] = new(AnchorProfile.RoundVolume, AspectRule.Equal, 1, "base"),
        [LayerKind.Ellipsoid] = new(AnchorProfile.RoundVolume, DefaultAnchor: "base"),
        [LayerKind.Cylinder] = new(AnchorProfile.RoundVolume, AspectRule.Equal, DefaultAnchor: "base"),
        [LayerKind.Cone] = new(AnchorProfile.Taper, AspectRule.Equal, DefaultAnchor: "base"),
        [LayerKind.Pyramid] = new(AnchorProfile.Taper, AspectRule.Polygon, DefaultAnchor: "base"),
        [LayerKind.Prism] = new(AnchorProfile.Box, AspectRule.Polygon, DefaultAnchor: "base"),
        [LayerKind.Dome] = new(AnchorProfile.Dome, AspectRule.Equal, 0.5, "base"),
        [LayerKind.BarrelVault] = new(AnchorProfile.Vault, AspectRule.Double, DefaultAnchor: "base"),
        [LayerKind.Ramp] = new(AnchorProfile.Points),
        [LayerKind.SpiralStair] = new(AnchorProfile.Spiral, AspectRule.Equal, DefaultAnchor: "base"),
        [LayerKind.SegmentalArch] = new(AnchorProfile.Arch, DefaultAnchor: "base"),
        [LayerKind.CatenaryArch] = new(AnchorProfile.Arch, DefaultAnchor: "base"),
        [LayerKind.Arcade] = new(AnchorProfile.Frame, DefaultAnchor: "base"),
        [LayerKind.SegmentalVault] = new(AnchorProfile.Vault, DefaultAnchor: "base"),
        [LayerKind.PointedVault] = new(AnchorProfile.Vault, DefaultAnchor: "base"),
        [LayerKind.ParabolicVault] = new(AnchorProfile.Vault, DefaultAnchor: "base"),
        [LayerKind.CatenaryVault] = new(AnchorProfile.Vault, DefaultAnchor: "base"),
        [LayerKind.ArchBridge] = new(AnchorProfile.Arcade, DefaultAnchor: "base"),
        [LayerKind.GroinVault] = new(AnchorProfile.Dome, DefaultAnchor: "base"),
        [LayerKind.CloisterVault] = new(AnchorProfile.Dome, DefaultAnchor: "base")
    };

    /// <summary>
    /// Uses the dictionary indexer, so a kind missing from the table throws KeyNotFoundException.
    /// </summary>
    public static ShapeDefinition For(LayerKind kind) => definitions[kind];

    public double? NaturalAspect(Overlay layer)
    {
        // Polygon ratios depend on the layer's side count, so they are computed per layer rather
        // than stored.
        double? ratio = Aspect switch {
            AspectRule.Equal => 1,
            AspectRule.Golden => (1 + Math.Sqrt(5)) / 2,
            AspectRule.Double => 2,
            AspectRule.Polygon => ShapeCatalog.PolygonRatio(layer.Sides),
            _ => null };
        // An odd rotation inverts the ratio. A golden rectangle gives about 1.618 at rotation 0 or
        // 2 and about 0.618 at rotation 1. Negative odd rotations also invert, because -1 % 2 is
        // -1.
        return layer.Rotation % 2 == 0 || ratio is null ? ratio : 1 / ratio;
    }
}

public static class ShapeSizing
{
    public static bool CanLock(Overlay layer) => layer.Kind != LayerKind.Axes
        && !DirectedGeometry.IsKind(layer.Kind);
 /// <summary>
 /// Locked means the layer is not free and a ratio exists, either stored on the layer or natural to
 /// its kind.
 /// </summary>
 public static bool Locked(Overlay layer) => !layer.FreeDimensions
        && (layer.RatioSize is not null || ShapeDefinition.For(layer.Kind).NaturalAspect(layer) is not null);
 /// <summary>
 /// Depth is independent only for volumes, and then only when free or when neither a stored ratio
 /// nor the kind's DepthRatio fixes it. Here &amp;&amp; binds tighter than ||.
 /// </summary>
 public static bool IndependentDepth(Overlay layer) => VolumeCatalog.IsVolume(layer.Kind)
        && (layer.FreeDimensions || layer.RatioSize is null && ShapeDefinition.For(layer.Kind).DepthRatio is null);

    public static void Lock(Overlay layer, bool value)
    {
        layer.FreeDimensions = !value;
        // Locking snapshots the current width, height and span as the ratio to keep, and unlocking
        // discards it.
        layer.RatioSize = value ? new Point(layer.Width, layer.Height, layer.Span) : null;
    }

    public static Point? ResizedRatio(Overlay layer, double value, int axis)
    {
        if (layer.FreeDimensions || layer.RatioSize is not Point previous)
            return null;
        // Axis 0 reads X, 1 reads Y and any other value reads Z.
        double old = axis == 1 ? previous.Y : axis == 0 ? previous.X : previous.Z;
        // Multiplies the stored ratio by value / old. With a stored Y of 2 and a new height of 6,
        // the factor is 3.
        return previous * (value / old);
    }

    public static void Validate(Overlay layer)
    {
        if (layer.RatioSize is not Point p)
            return;
        // Each ratio component must pass ValidSize with the limit 256.
        if (!Overlay.ValidSize(p.X, 256) || !Overlay.ValidSize(p.Y, 256) || !Overlay.ValidSize(p.Z, 256))
            throw new InvalidDataException(L10n.Get("error-ratio"));
        // For locked volumes, span divided by width must match the ratio's Z/X within 1e-6.
        if (!layer.FreeDimensions && VolumeCatalog.IsVolume(layer.Kind) && Math.Abs(layer.Span / layer.Width - p.Z / p.X) > 1e-6)
            throw new InvalidDataException(L10n.Get("error-ratio"));
    }
}
