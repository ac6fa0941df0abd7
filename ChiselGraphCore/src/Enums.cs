/*
 * Declares the option sets the core code picks from: anchor positions and profiles, array and
 * aspect modes, chisel grid sizes, faces, layer families and kinds, mirror plans, plane
 * orientations, rotation axes, display styles and symmetry directions. Every member has an
 * explicit value, so adding or reordering members does not renumber the existing ones.
 */
namespace ChiselGraph.Core;

/// <summary>
/// Members form a 3×3 grid numbered row by row from the bottom, value = 3 × row + column, so
/// TopRight is 3 × 2 + 2 = 8 and Center is 4.
/// </summary>
public enum AnchorPoint
{
    BottomLeft = 0,
    BottomCenter = 1,
    BottomRight = 2,
    MiddleLeft = 3,
    Center = 4,
    MiddleRight = 5,
    TopLeft = 6,
    TopCenter = 7,
    TopRight = 8,
}

public enum AnchorProfile
{
    Frame = 0,
    Triangle = 1,
    Polygon = 2,
    Arch = 3,
    Round = 4,
    Box = 5,
    RoundVolume = 6,
    Taper = 7,
    Dome = 8,
    Vault = 9,
    Points = 10,
    Symmetry = 11,
    Spiral = 12,
    Arcade = 13,
}

public enum ArrayMode
{
    Count = 0,
    Spacing = 1,
}

public enum AspectRule
{
    Free = 0,
    Equal = 1,
    Golden = 2,
    Double = 3,
    Polygon = 4,
}

public enum BlockGroup
{
    Building = 0,
    Vegetation = 1,
    Snow = 2,
}

/// <summary>
/// Each value equals the number in its name, so (int)ChiselGrid.Eight is 8; members are declared
/// from largest to smallest.
/// </summary>
public enum ChiselGrid
{
    Sixteen = 16,
    Eight = 8,
    Four = 4,
    Two = 2,
}

/// <summary>
/// The four horizontal directions take 0 to 3 in compass order, and Up and Down come last as 4 and
/// 5.
/// </summary>
public enum Face
{
    North = 0,
    East = 1,
    South = 2,
    West = 3,
    Up = 4,
    Down = 5,
}

public enum LayerFamily
{
    Images = 0,
    Plans = 1,
    Volumes = 2,
    Guides = 3,
    Arches = 4,
    Bridges = 5,
    Vaults = 6,
    Stairs = 7,
}

public enum LayerKind
{
    Image = 0,
    Line = 1,
    Rectangle = 2,
    Square = 3,
    GoldenRectangle = 4,
    Triangle = 5,
    RightTriangle = 6,
    Polygon = 7,
    Circle = 8,
    Ellipse = 9,
    RoundArch = 10,
    EllipticArch = 11,
    PointedArch = 12,
    ParabolicArch = 13,
    Axes = 14,
    Cuboid = 15,
    Cube = 16,
    Sphere = 17,
    Ellipsoid = 18,
    Cylinder = 19,
    Cone = 20,
    Pyramid = 21,
    Prism = 22,
    Dome = 23,
    BarrelVault = 24,
    Ramp = 25,
    SpiralStair = 26,
    SegmentalArch = 27,
    CatenaryArch = 28,
    Arcade = 29,
    SegmentalVault = 30,
    PointedVault = 31,
    ParabolicVault = 32,
    CatenaryVault = 33,
    ArchBridge = 34,
    GroinVault = 35,
    CloisterVault = 36,
}

public enum MirrorPlan
{
    FollowFace = 0,
    Vertical = 1,
    Horizontal = 2,
    Inclined = 3,
}

public enum PlaneOrientation
{
    SelectedFace = 0,
    Horizontal = 1,
    Ceiling = 2,
    VerticalNorth = 3,
    VerticalEast = 4,
    VerticalSouth = 5,
    VerticalWest = 6,
}

public enum RotationAxis
{
    X = 0,
    Y = 1,
    Z = 2,
}

public enum ShapeDisplay
{
    Continuous = 0,
    Blocks = 1,
    Chiseled = 2,
}

/// <summary>
/// Off is 0, so a field of this type that was never set reads as Off.
/// </summary>
public enum SymmetryDirection
{
    Off = 0,
    LeftToRight = 1,
    RightToLeft = 2,
    BottomToTop = 3,
    TopToBottom = 4,
}
