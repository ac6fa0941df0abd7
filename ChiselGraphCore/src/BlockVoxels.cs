/*
 * Stores one block's occupied voxels as an immutable packed bit set, in which voxel (x,y,z) at
 * resolution R is bit (z*R+y)*R+x across 64-bit words. Instances come from Create, SampleMasks or
 * FromBoxes. Coarsen, Expand, Reflect and the set operations derive new instances, and several of
 * them return the cached Air or Solid instance when a result is empty or full. ChiselCubes lifts a
 * set to resolution 16, splits it into the largest aligned cubes, and meshes their faces.
 */
using System.Numerics;

namespace ChiselGraph.Core;

/// <summary>
/// The occupied voxels of one block, at a resolution of up to 16 per axis.
/// Unlike a mutable boolean tensor, this is a dense immutable value that can
/// be used as an equality and memoization key.
/// </summary>
public sealed class BlockVoxels : IEquatable<BlockVoxels>
{
    /// <summary>
    /// One cached empty set per supported resolution, sized (n³+63)/64 words: 64 words at 16, and a
    /// single word at 1, 2 or 4.
    /// </summary>
    private static readonly Dictionary<int,BlockVoxels> air =
       new[] { 1, 2, 4, 8, 16 }.ToDictionary(n =>n,n =>new BlockVoxels(n,new ulong[(n*n*n+63)/64]));
    private static readonly Dictionary<int,BlockVoxels> solid =
       new[] { 1, 2, 4, 8, 16 }.ToDictionary(n =>n,n =>Create(n,(_,_,_) =>true));

    private readonly ulong[] bits;
    public int Resolution { get; }
    public int Count { get; }
    public bool Empty => Count == 0;
    public bool Full => Count == Resolution*Resolution*Resolution;

    public static BlockVoxels Air(int resolution = 16)
      => air[resolution];
    public static BlockVoxels Solid(int resolution = 16)
      => solid[resolution];

    private BlockVoxels(int resolution, ulong[] data,int? count = null)
    {
        Resolution = resolution; bits = data;
        // Count is popcounted from the words unless the caller already knows it.
        Count = count ?? data.Sum(word =>BitOperations.PopCount(word));
    }

    public bool At(int x,int y,int z)
    {
        // The uint casts turn negative coordinates into large values, so one comparison per axis
        // rejects both ends, and such voxels read as empty.
        if ((uint)x >= Resolution || (uint)y >= Resolution ||
            (uint)z >= Resolution) return false;
        int index = (z*Resolution+y)*Resolution+x;
        return (bits[index >> 6] & (1UL << (index & 63))) != 0;
    }
    internal int CountInside(VoxelBox box)
    {
        int count = 0;
        // Builds an (X1-X0)-bit mask and shifts it to each row's start. A row at a power-of-two
        // resolution up to 16 starts at a multiple of its length, so the box's span within a row
        // stays inside one word.
        ulong mask = (1UL << (box.X1-box.X0))-1;
        for (int z = box.Z0; z < box.Z1; z++)
           for (int y = box.Y0; y < box.Y1; y++)
           {
              int first = (z*Resolution+y)*Resolution+box.X0;
              count += BitOperations.PopCount(bits[first >> 6] &
                 (mask << (first & 63)));
           }
        return count;
    }

    public static BlockVoxels Create(int resolution,
       Func<int,int,int,bool> occupied)
    {
        // Only the five resolutions that have cached Air and Solid instances are accepted.
        if (resolution is not (1 or 2 or 4 or 8 or 16))
           throw new ArgumentOutOfRangeException(nameof(resolution));
        var data = new ulong[(resolution*resolution*resolution+63)/64];
        for (int z = 0; z < resolution; z++)
           for (int y = 0; y < resolution; y++)
              for (int x = 0; x < resolution; x++)
                 if (occupied(x,y,z))
                 {
                    int index = (z*resolution+y)*resolution+x;
                    data[index >> 6] |= 1UL << (index & 63);
                 }
        return new BlockVoxels(resolution,data);
    }

    // Splits one sampled bit field into a voxel set per bit, in a single scan.
    public static BlockVoxels[] SampleMasks(int resolution,int masks,
       Func<int,int,int,int> sample)
    {
        if (resolution is not (1 or 2 or 4 or 8 or 16) || masks is < 1 or > 16)
           throw new ArgumentOutOfRangeException(nameof(resolution));
        var data = Enumerable.Range(0,masks).Select(_ =>
           new ulong[(resolution*resolution*resolution+63)/64]).ToArray();
        for (int z = 0; z < resolution; z++)
           for (int y = 0; y < resolution; y++)
              for (int x = 0; x < resolution; x++)
              {
                 int value = sample(x,y,z), index = (z*resolution+y)*resolution+x;
                 // Bit b of each sample goes to mask b, so a sample of 5 marks the voxel in masks
                 // 0 and 2 and in no other mask.
                 for (int bit = 0; bit < masks; bit++)
                    if ((value & (1 << bit)) != 0)
                       data[bit][index >> 6] |= 1UL << (index & 63);
              }
        return data.Select(bits => new BlockVoxels(resolution,bits)).ToArray();
    }

    public static BlockVoxels FromBoxes(
       IEnumerable<VoxelBox> boxes)
    {
        // Boxes are always read at resolution 16 (4096 bits in 64 words), with half-open bounds
        // checked against 0..16.
        var data = new ulong[64];
        foreach (var box in boxes)
        {
           if (box.X0 < 0 || box.Y0 < 0 || box.Z0 < 0 ||
              box.X1 > 16 || box.Y1 > 16 || box.Z1 > 16 ||
              box.X0 >= box.X1 || box.Y0 >= box.Y1 || box.Z0 >= box.Z1)
              throw new InvalidDataException(L10n.Get("error-voxel-box"));
           // The run X0..X1-1 becomes a mask already shifted to X0; X0=2 and X1=5 give 0b11100. A
           // row of 16 starts at z*256+y*16, a multiple of 16, so the shifted run never leaves its
           // word.
           ulong mask = ((1UL << (box.X1-box.X0))-1) << box.X0;
           for (int z = box.Z0; z < box.Z1; z++)
              for (int y = box.Y0; y < box.Y1; y++)
              {
                 int first = z*256+y*16;
                 data[first >> 6] |= mask << (first & 63);
              }
        }
        var result = new BlockVoxels(16,data);
        // Empty and full results collapse to the shared cached instances.
        return result.Empty ? Air(16) :
           result.Full ? Solid(16) : result;
    }

    public BlockVoxels Coarsen(int resolution)
    {
        if (resolution == Resolution) return this;
        if (resolution > Resolution || Resolution % resolution != 0)
           throw new ArgumentOutOfRangeException(nameof(resolution));
        if (Full) return Solid(resolution);
        if (Empty) return Air(resolution);
        // A coarse voxel is occupied if any fine voxel in its step³ block is occupied. Going from
        // 16 to 4 gives step 4, so each coarse voxel ORs 64 fine ones.
        int step = Resolution/resolution;
        return Create(resolution,(x,y,z) =>
        {
           for (int zz = z*step; zz < (z+1)*step; zz++)
           for (int yy = y*step; yy < (y+1)*step; yy++)
           for (int xx = x*step; xx < (x+1)*step; xx++)
              if (At(xx,yy,zz)) return true;
           return false;
        });
    }

    // Mirrors the voxels along one axis (0 = x, 1 = y, 2 = z).
    public BlockVoxels Reflect(int coordinate)
    {
        // An empty or full set is its own mirror image.
        if (Empty || Full) return this;
        int last = Resolution-1;
        return Create(Resolution,(x,y,z) => At(
           coordinate == 0 ? last-x : x,
           coordinate == 1 ? last-y : y,
           coordinate == 2 ? last-z : z));
    }

    public BlockVoxels Expand(int resolution)
    {
        if (resolution == Resolution) return this;
        if (resolution < Resolution || resolution % Resolution != 0)
           throw new ArgumentOutOfRangeException(nameof(resolution));
        if (Full) return Solid(resolution);
        if (Empty) return Air(resolution);
        int step = resolution/Resolution;
        // Each coarse voxel fills a step³ block; going from 4 to 16, fine x=0..3 all read coarse
        // x=0.
        return Create(resolution,(x,y,z) => At(x/step,y/step,z/step));
    }

    public BlockVoxels Except(BlockVoxels other)
    {
        if (Resolution != other.Resolution) throw new ArgumentException(L10n.Get("error-voxel-resolution"));
        // When the result must be empty or equal to this set, no new words are built.
        if (Empty || other.Full) return Air(Resolution);
        if (other.Empty) return this;
        var result = new ulong[bits.Length];
        for (int i = 0; i < result.Length; i++) result[i] = bits[i] & ~other.bits[i];
        return new BlockVoxels(Resolution,result);
    }
    public BlockVoxels Intersect(BlockVoxels other)
    {
        if (Resolution != other.Resolution) throw new ArgumentException(L10n.Get("error-voxel-resolution"));
        // When one operand already equals the intersection, that existing instance is returned
        // unchanged.
        if (Empty || other.Full) return this;
        if (other.Empty || Full) return other;
        var result = new ulong[bits.Length];
        for (int i = 0; i < result.Length; i++) result[i] = bits[i] & other.bits[i];
        return new BlockVoxels(Resolution,result);
    }
    // Both differences are gathered in a single pass over the words.
    public (BlockVoxels Add,BlockVoxels Remove) Compare(BlockVoxels actual)
    {
        if (Resolution != actual.Resolution)
           throw new ArgumentException(L10n.Get("error-voxel-resolution"));
        if (ReferenceEquals(this,actual)) return (Air(Resolution),Air(Resolution));
        if (Empty) return (Air(Resolution),actual);
        if (actual.Empty) return (this,Air(Resolution));
        var add = new ulong[bits.Length]; var remove = new ulong[bits.Length];
        int addCount = 0, removeCount = 0;
        for (int i = 0; i < bits.Length; i++)
        {
           // Add holds voxels set here but absent from actual; Remove holds voxels set in actual
           // but not here.
           add[i] = bits[i] & ~actual.bits[i];
           remove[i] = actual.bits[i] & ~bits[i];
           addCount += BitOperations.PopCount(add[i]);
           removeCount += BitOperations.PopCount(remove[i]);
        }
        // The counts from the pass go straight into the constructor, so the words are not
        // popcounted again, and empty or full results reuse the cached instances.
        BlockVoxels Result(ulong[] data,int count) =>
           count == 0 ? Air(Resolution) :
           count == Resolution*Resolution*Resolution ? Solid(Resolution) :
           new(Resolution,data,count);
        return (Result(add,addCount),Result(remove,removeCount));
    }

    public bool Equals(BlockVoxels? other)
      => ReferenceEquals(this,other) || other is not null &&
         Resolution == other.Resolution && bits.AsSpan().SequenceEqual(other.bits);
    public override bool Equals(object? obj) => Equals(obj as BlockVoxels);
    /// <summary>
    /// Hashing by resolution and count stays consistent with Equals, because identical words always
    /// have identical counts.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Resolution,Count);
}

/// <summary>
/// Bounds are half-open: X0 is the first voxel and X1 is one past the last.
/// </summary>
public readonly record struct VoxelBox(int X0,int Y0,int Z0,int X1,int Y1,int Z1);
/// <summary>
/// Origin and edge length, both in voxel units of 1/16 block.
/// </summary>
public readonly record struct ChiselCube(int X,int Y,int Z,int Size);

public static class ChiselCubes
{
    /// <summary>
    /// Recursive octree split: a region with no voxels is dropped, a full region becomes one cube,
    /// and any other region is cut into eight half-size octants whose counts come from CountInside.
    /// A single voxel's count is 0 or 1, so recursion ends by size 1. For example, filling only
    /// z&lt;8 gives a count of 2048 out of 4096, so the block splits into four full 8-cubes while
    /// the four upper octants are dropped.
    /// </summary>
    public static IReadOnlyList<ChiselCube> Partition(BlockVoxels voxels)
    {
        voxels = voxels.Expand(16);
        var cubes = new List<ChiselCube>();
        void Split(int x,int y,int z,int size,int count)
        {
           if (count == 0) return;
           if (count == size*size*size)
           {
              cubes.Add(new ChiselCube(x,y,z,size));
              return;
           }
           int half = size/2;
           for (int zz = z; zz < z+size; zz += half)
              for (int yy = y; yy < y+size; yy += half)
                 for (int xx = x; xx < x+size; xx += half)
                    Split(xx,yy,zz,half,voxels.CountInside(new(
                       xx,yy,zz,xx+half,yy+half,zz+half)));
        }
        if (!voxels.Empty) Split(0,0,0,16,voxels.Count);
        return cubes;
    }

    public static PlanarMesh Surface(BlockVoxels voxels,Point offset)
    {
        var mesh = new SpatialMesh(1,1);
        foreach (var cube in Partition(voxels))
        {
           // Voxel coordinates are scaled by 1/16 into block units before the offset is added, and
           // every cube contributes all six of its faces.
           var origin = offset+new Point(cube.X,cube.Y,cube.Z)*0.0625;
           for (int face = 0; face < 6; face++)
              mesh.VoxelFace(origin,cube.Size/16.0,face);
        }
        return mesh.Build();
    }
}
