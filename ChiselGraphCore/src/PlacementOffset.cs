namespace ChiselGraph.Core;

/// <summary>Splits and composes placement offsets counted in sixteenths of a block.</summary>
public static class PlacementOffset
{
    public const int Limit = 16384;

    /// <summary>
    /// Integer division truncates toward zero. For example, -20 gives Blocks -1 and Fine -4, and
    /// Compose(-1, -4) gives back -20.
    /// </summary>
    public static int Blocks(int voxels) => voxels / 16;

    public static int Fine(int voxels) => voxels % 16;

    public static int Compose(int blocks, int voxels)
    {
        // The sum is computed in long so that blocks × 16 cannot overflow before the ±Limit check.
        var total = blocks * 16L + voxels;
        if (total is < -Limit or > Limit) throw new InvalidOperationException(L10n.Get("error-offset"));
        return (int)total;
    }
}
