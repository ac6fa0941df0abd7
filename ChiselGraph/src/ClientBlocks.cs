/*
 * Reads blocks from the client's world into the voxel and group form that the core code uses.
 * Snapshot checks the position and its chunk and returns null when nothing can be read. Otherwise
 * it maps air to an empty 16-grid, ordinary blocks to a full grid with a group from Classify, and
 * microblocks to their cuboids. Occupied and Read are thin views over Snapshot. Classify sorts
 * blocks into snow, vegetation or building, and a block attribute can override the vegetation
 * test.
 */
using ChiselGraph.Core;
using System.IO;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace ChiselGraph;

public sealed class ClientBlocks : IReadOnlyBlocks
{
    readonly ICoreClientAPI api;
    public ClientBlocks(ICoreClientAPI api) { this.api = api; }

    public bool? Occupied(BlockCell cell)
    {
        var voxels = Read(cell, false);
        // Null means unknown, because the chunk is unloaded or the block is unreadable, not empty,
        // so callers must keep all three results apart.
        return voxels == null ? null : !voxels.Empty;
    }

    public BlockVoxels Read(BlockCell cell, bool details) => Snapshot(cell, details)?.Voxels;

    public BlockSnapshot Snapshot(BlockCell cell, bool details)
    {
        IBlockAccessor access = api.World.BlockAccessor;
        var position = new BlockPos(cell.X, cell.Y, cell.Z, cell.Dimension);
        // An unloaded chunk yields null rather than air, so terrain that was never read is not
        // taken as empty.
        if (access == null || !access.IsValidPos(position) || access.GetChunkAtBlockPos(position) == null) return null;
        Block block = access.GetBlock(position, BlockLayersAccess.SolidBlocks);
        if (block.Id == 0) return new BlockSnapshot(BlockVoxels.Air(16), 0);
        if (!(block is BlockMicroBlock)) return new BlockSnapshot(BlockVoxels.Solid(16), Classify(block))
        {
            ConstructionMaterial = Classify(block) == BlockGroup.Building || block.BlockMaterial == EnumBlockMaterial.Wood || block is BlockLog
        };
        if (!(access.GetBlockEntity(position) is BlockEntityMicroBlock micro)
            || micro.VoxelCuboids == null || micro.BlockIds == null) return null;
        // Without details, a microblock is only full or empty, decided by whether it has any
        // cuboids, and the cuboid layout is parsed only when details is true.
        BlockVoxels voxels = details ? ReadMicroblock(micro)
            : micro.VoxelCuboids.Count == 0 ? BlockVoxels.Air(16) : BlockVoxels.Solid(16);
        return new BlockSnapshot(voxels, 0);
    }

    public static bool IsVegetation(Block block)
    {
        if (block is BlockMicroBlock) return false;
        if (block.Attributes?["chiselgraphVegetation"].Exists == true) return block.Attributes["chiselgraphVegetation"].AsBool();
        return block.BlockMaterial == EnumBlockMaterial.Plant || block.BlockMaterial == EnumBlockMaterial.Leaves
            || block is BlockPlant || block is BlockLeaves || block is BlockLog || block is BlockBamboo
            || block is BlockFernTree || block is BlockFruitTreePart;
    }

    public static BlockGroup Classify(Block block)
    {
        // Snow is checked before vegetation, so a block that is both snow and plant counts as
        // snow.
        if (!(block is BlockMicroBlock) && (block.BlockMaterial == EnumBlockMaterial.Snow
            || block is BlockSnow || block is BlockSnowLayer)) return BlockGroup.Snow;
        return IsVegetation(block) ? BlockGroup.Vegetation : BlockGroup.Building;
    }

    public static BlockVoxels ReadMicroblock(BlockEntityMicroBlock micro)
    {
        // Caps the cuboid count at 4096, equal to 16*16*16, before the array is allocated.
        if (micro.VoxelCuboids.Count > 4096)
            throw new InvalidDataException(L10n.Get("error-voxel-count"));
        var boxes = new VoxelBox[micro.VoxelCuboids.Count];
        for (int i = 0; i < boxes.Length; i++)
        {
            // Only the six corner coordinates are kept, and the last decoded value is discarded.
            BlockEntityMicroBlock.FromUint(micro.VoxelCuboids[i], out int x1, out int y1, out int z1,
                out int x2, out int y2, out int z2, out _);
            boxes[i] = new VoxelBox(x1, y1, z1, x2, y2, z2);
        }
        return BlockVoxels.FromBoxes(boxes);
    }
}
