// Stand-in for the Vintage Story game client (the game cannot be had here): written from the mod's calls only.
namespace Vintagestory.API.MathTools;

public record BlockPos(int X, int Y, int Z, int dimension);
public record Vec3d(double X, double Y, double Z);
public record Vec3f(float X, float Y, float Z);
public record Vec2f(float X, float Y);
public record BlockFacing(string Code);
