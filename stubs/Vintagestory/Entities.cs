// Stand-in for the Vintage Story game client (the game cannot be had here): written from the mod's calls only.
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common.Entities;

public class EntityPos
{
    public double X, Y, Z;
    public int Dimension;
    // Each dimension lies this far above the previous one in render space.
    public int DimensionYAdjustment => Dimension * 32768;

    // Angles in radians; yaw 0 and pitch 0 look along +Z, positive pitch looks up.
    public static Vec3f GetViewVector(float pitch, float yaw) =>
        new(MathF.Cos(pitch) * MathF.Sin(yaw), MathF.Sin(pitch), MathF.Cos(pitch) * MathF.Cos(yaw));
}
