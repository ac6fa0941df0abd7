namespace ChiselGraph.Core;

public readonly record struct BlockCell(int X, int Y, int Z, int Dimension);

public sealed record BlockSnapshot(BlockVoxels Voxels, BlockGroup Group = BlockGroup.Building)
{
    /// <summary>
    /// Defaults to true only for the Building group, but an init setter can override it.
    /// </summary>
    public bool ConstructionMaterial { get; init; } = Group == BlockGroup.Building;
    public bool Vegetation => Group == BlockGroup.Vegetation;

    /// <summary>
    /// false maps to Building, not to any other group.
    /// </summary>
    public BlockSnapshot(BlockVoxels voxels, bool vegetation) : this(voxels, vegetation ? BlockGroup.Vegetation : BlockGroup.Building) { }
}

/// <summary>Read-only block access.  Coordinates are block-space integer cells.</summary>
public interface IReadOnlyBlocks
{
    /// <summary>Null reports an unloaded or intentionally unavailable position.</summary>
    bool? Occupied(BlockCell position);

    /// <summary>Voxel contents of a position; by default occupancy maps to solid or air.</summary>
    BlockVoxels? Read(BlockCell position, bool details) => Occupied(position) is { } occupied ? occupied ? BlockVoxels.Solid(16) : BlockVoxels.Air(16) : null;
    /// <summary>
    /// The default snapshot always uses the Building group.
    /// </summary>
    BlockSnapshot? Snapshot(BlockCell position, bool details) => Read(position, details) is { } voxels ? new BlockSnapshot(voxels) : null;
}
