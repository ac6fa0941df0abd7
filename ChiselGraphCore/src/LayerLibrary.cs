/*
 * Sorts layer kinds into families for the creation library and gives each kind a short badge.
 * Kinds filters every LayerKind value through Family, so a kind's listing always matches its
 * family, and family names come from L10n.
 */
namespace ChiselGraph.Core;

/// <summary>
/// The layer-creation library, indexed by the family each layer kind belongs to.
/// <see cref="Order"/> is the display order of the families.
/// </summary>
public static class LayerLibrary
{
    /// <summary>
    /// Each family that Family can return appears here exactly once, so walking Order and calling
    /// Kinds covers every layer kind.
    /// </summary>
    public static readonly LayerFamily[] Order =
    [
        LayerFamily.Images, LayerFamily.Plans, LayerFamily.Arches, LayerFamily.Bridges,
        LayerFamily.Vaults, LayerFamily.Volumes, LayerFamily.Stairs, LayerFamily.Guides,
    ];

    /// <summary>
    /// The first matching arm wins, so the named kinds keep their family even if
    /// VolumeCatalog.IsVolume accepts them. Anything unmatched falls to Plans.
    /// </summary>
    public static LayerFamily Family(LayerKind kind) => kind switch
    {
        LayerKind.Image => LayerFamily.Images,
        LayerKind.Axes => LayerFamily.Guides,
        LayerKind.RoundArch or LayerKind.EllipticArch or LayerKind.PointedArch
            or LayerKind.ParabolicArch or LayerKind.SegmentalArch or LayerKind.CatenaryArch => LayerFamily.Arches,
        LayerKind.Arcade or LayerKind.ArchBridge => LayerFamily.Bridges,
        LayerKind.Dome or LayerKind.BarrelVault or LayerKind.SegmentalVault or LayerKind.PointedVault
            or LayerKind.ParabolicVault or LayerKind.CatenaryVault or LayerKind.GroinVault
            or LayerKind.CloisterVault => LayerFamily.Vaults,
        LayerKind.Ramp or LayerKind.SpiralStair => LayerFamily.Stairs,
        var k when VolumeCatalog.IsVolume(k) => LayerFamily.Volumes,
        _ => LayerFamily.Plans,
    };

    public static string Label(LayerFamily family) => L10n.EnumLabel("family", family);

    /// <summary>
    /// The Axes badge is localised, while the others are fixed text. Non-volume kinds not named
    /// here show "2D".
    /// </summary>
    public static string Badge(LayerKind kind) => kind switch
    {
        LayerKind.Axes => L10n.Get("badge-axis"),
        LayerKind.Line => "A/B",
        LayerKind.Image => "IMG",
        var k when VolumeCatalog.IsVolume(k) => "3D",
        _ => "2D",
    };

    /// <summary>Entries in a family, in their display order.</summary>
    public static LayerKind[] Kinds(LayerFamily family) => [.. Enum.GetValues<LayerKind>().Where(k => Family(k) == family)];
}
