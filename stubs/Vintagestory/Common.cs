// Stand-in for the Vintage Story game client (the game cannot be had here): written from the mod's calls only.
using SkiaSharp;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common;

public abstract class ModSystem
{
    public virtual bool ShouldLoad(EnumAppSide forSide) => true;
    public virtual void StartClientSide(ICoreClientAPI api) { }
    public virtual void Dispose() { }
}

public enum EnumAppSide { Client }

public delegate bool ActionConsumable();
public delegate bool ActionConsumable<T>(T t);
public delegate bool ActionBoolReturn();
public delegate void BlockChangedDelegate(BlockPos pos, Block oldBlock);
public delegate TextCommandResult OnCommandDelegate(string args);

public class TextCommandResult
{
    public static TextCommandResult Success() => new();
}

public class AssetLocation(string domain, string path)
{
    public string Domain = domain, Path = path;
    public override string ToString() => Domain + ":" + Path;
}

// Unpremultiplied BGRA pixels in an SKBitmap.
public class BitmapExternal(SKBitmap bmp) : IDisposable
{
    public SKBitmap bmp = bmp;
    public int Width => bmp.Width;
    public int Height => bmp.Height;
    public void Dispose() => bmp.Dispose();
}

public class EntityPlayer
{
    public EntityPos Pos = new();
    public Vec3d LocalEyePos = new(0, 1.6, 0);
    // The camera sits at the entity's position in render space (dimension offset included).
    public Vec3d CameraPos => new(Pos.X, Pos.Y + Pos.DimensionYAdjustment, Pos.Z);
}

public class BlockSelection
{
    public BlockPos Position;
    public BlockFacing Face;
    public Vec3d HitPosition;
    public bool DidOffset;
}

public enum EnumBlockMaterial { Air, Stone, Wood, Plant, Leaves, Snow }

public class Block
{
    public int Id;
    public EnumBlockMaterial BlockMaterial;
    public JsonObject Attributes;
}

public class BlockEntity { }

// A value of a parsed JSON tree: dictionaries for objects, plain values otherwise.
public class JsonObject(object token)
{
    public JsonObject this[string key] => new(token is IDictionary<string, object> d && d.TryGetValue(key, out var v) ? v : null);
    public bool Exists => token != null;
    public bool AsBool(bool defaultValue = false) => token is bool b ? b : defaultValue;
}

public interface IBlockAccessor
{
    bool IsValidPos(BlockPos pos);
    object GetChunkAtBlockPos(BlockPos pos);
    Block GetBlock(BlockPos pos, int layer);
    BlockEntity GetBlockEntity(BlockPos pos);
}

public static class BlockLayersAccess
{
    public const int SolidBlocks = 1;
}
