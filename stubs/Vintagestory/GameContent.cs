// Stand-in for the Vintage Story game client (the game cannot be had here): written from the mod's calls only.
using Vintagestory.API.Common;

namespace Vintagestory.GameContent;

public class BlockMicroBlock : Block { }
public class BlockLog : Block { }
public class BlockPlant : Block { }
public class BlockLeaves : Block { }
public class BlockBamboo : Block { }
public class BlockFernTree : Block { }
public class BlockFruitTreePart : Block { }
public class BlockSnow : Block { }
public class BlockSnowLayer : Block { }

public class BlockEntityMicroBlock : BlockEntity
{
    public List<uint> VoxelCuboids = new();
    public int[] BlockIds;

    // 4 bits each for x1, y1, z1 and the inclusive maxima x2-1, y2-1, z2-1; the material index above.
    // Decoded ends x2, y2, z2 are exclusive.
    public static void FromUint(uint v, out int x1, out int y1, out int z1, out int x2, out int y2, out int z2, out int material)
    {
        x1 = (int)(v & 15); y1 = (int)(v >> 4 & 15); z1 = (int)(v >> 8 & 15);
        x2 = (int)(v >> 12 & 15) + 1; y2 = (int)(v >> 16 & 15) + 1; z2 = (int)(v >> 20 & 15) + 1;
        material = (int)(v >> 24);
    }

    public static uint ToUint(int x1, int y1, int z1, int x2, int y2, int z2, int material) =>
        (uint)(x1 | y1 << 4 | z1 << 8 | (x2 - 1) << 12 | (y2 - 1) << 16 | (z2 - 1) << 20 | material << 24);
}
