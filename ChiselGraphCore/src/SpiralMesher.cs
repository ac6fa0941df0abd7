/*
 * Builds a spiral stair layer's display: the wireframe outline and, unless the display is
 * continuous, an opaque surface of the grid cells whose centres the stair contains. Cell centres
 * are mapped into the stair's frame by inverse rotation and stored as bits. In slice mode they are
 * reduced to one slice's edge ring, then meshed. Oversized grids and non-mesh results yield an
 * empty solid with a message.
 */
namespace ChiselGraph.Core;

public readonly record struct SpiralKey(double Turns, double Passage, double StepHeight, double Thickness);

/// <summary>Wire and opaque voxel display for Spiral Stair layers.</summary>
public static class SpiralMesher
{
    /// <summary>Dense display depends on stair dimensions and grid density, so very large ramps fail clearly instead of allocating unreasonable memory.</summary>
    public const int MaxSamples = 4_194_304;

    public static ShapeMeshes Build(Overlay layer, CancellationToken token = default)
    {
        SpiralStair stair = new(layer);
        VolumeSampling sampling = new(layer);
        int slice = Math.Clamp(layer.SliceIndex, 0, sampling.Count.Z - 1);
        double unit = 1 / sampling.Scale;
        (double, double)? window = layer.SliceOnly ? ((slice - sampling.Phase.Z) * unit, (slice + 1 - sampling.Phase.Z) * unit) : null;
        PlanarMesh outline = stair.Wire(window, token);
        SpatialMesh solid = new(layer.Width, layer.Height);
        if (layer.Display == ShapeDisplay.Continuous) return new(outline, solid.Build(), 0);

        int nx = sampling.Count.X, ny = sampling.Count.Y, nz = layer.SliceOnly ? 1 : sampling.Count.Z;
        // Multiplying in long keeps a huge grid from overflowing before the limit test.
        if ((long)nx * ny * nz > MaxSamples) return Dense(outline);
        // x varies fastest, then y, then z.
        int Index(int x, int y, int z) => (z * ny + y) * nx + x;
        Point derivativeX = ShapeRotation.Apply(layer, new Point(1, 0, 0), inverse: true);
        Point derivativeY = ShapeRotation.Apply(layer, new Point(0, 1, 0), inverse: true);
        Point derivativeZ = ShapeRotation.Apply(layer, new Point(0, 0, 1), inverse: true);
        // threshold is half the Z extent of one rotated cell, less 1e-8; with axis derivatives
        // (1,0,0), (0,1,0), (0,0,1) it is unit/2 − 1e-8.
        double threshold = (Math.Abs(derivativeX.Z) + Math.Abs(derivativeY.Z) + Math.Abs(derivativeZ.Z)) * unit / 2 - 1E-8;
        System.Collections.BitArray filled = new(nx * ny * nz);
        bool Solid(int x, int y, int z) => x >= 0 && x < nx && y >= 0 && y < ny && z >= 0 && z < nz && filled[Index(x, y, z)];

        for (int z = 0; z < nz; z++)
        for (int y = 0; y < ny; y++)
        {
            token.ThrowIfCancellationRequested();
            // Each row's base point is computed once, and slice mode samples the chosen slice into
            // layer 0.
            Point rowBase = derivativeY * sampling.CenterY(y) + derivativeZ * (((layer.SliceOnly ? slice : z) + 0.5 - sampling.Phase.Z) * unit);
            for (int x = 0; x < nx; x++) filled[Index(x, y, z)] = stair.Contains(rowBase + derivativeX * sampling.CenterX(x), threshold);
        }
        System.Collections.BitArray voxels = filled;
        // Only cells with an empty or off-grid 4-neighbour are kept, which leaves the
        // cross-section's outline.
        if (layer.SliceOnly)
        {
            voxels = new System.Collections.BitArray(filled.Length);
            for (int y = 0; y < ny; y++)
            {
                token.ThrowIfCancellationRequested();
                for (int x = 0; x < nx; x++)
                    voxels[Index(x, y, 0)] = filled[Index(x, y, 0)] && (!Solid(x - 1, y, 0) || !Solid(x + 1, y, 0) || !Solid(x, y - 1, 0) || !Solid(x, y + 1, 0));
            }
        }
        // Shifting the phase by the slice index lifts the single layer to the slice's height; any
        // result other than a mesh and count falls back to Dense.
        return VoxelSurfaceMesher.Build(voxels, new(nx, ny, nz), sampling.Phase - new Point(0, 0, layer.SliceOnly ? slice : 0),
            sampling.Scale, layer.Width, layer.Height, token)
            is (var mesh, var cellCount) ? new(outline, mesh, cellCount) : Dense(outline);
    }

    private static ShapeMeshes Dense(PlanarMesh outline) => new(outline, new PlanarMesh([], [], []), 0, L10n.Get("volume-dense"));
}
