/*
 * Meshes an architectural layer. It first builds the exact outline wire, then samples each grid
 * cell against a thickened copy of the geometry to mark which cells are inside. Volume kinds pass
 * the occupied cells to VoxelSurfaceMesher, while flat kinds merge each row's runs of inside cells
 * into quads. Cancellation is checked before sampling and once per grid row.
 */
using System.Collections;
using System.Threading;

namespace ChiselGraph.Core;

public static class ArchitecturalMesher
{
    /// <summary>
    /// Continuous display returns an empty solid mesh. Grids over 4194304 cells, or more than 32768
    /// merged quads, fall back to ThicknessMesher.Dense instead.
    /// </summary>
    public static ShapeMeshes Build(Overlay layer, CancellationToken token = default)
    {
        layer.Validate();
        token.ThrowIfCancellationRequested();
        var space = new VolumeSampling(layer);
        bool volume = VolumeCatalog.IsVolume(layer.Kind);
        // Out-of-range slice indices are clamped onto the grid, so the chosen slice always exists.
        int slice = Math.Clamp(layer.SliceIndex, 0, space.Count.Z - 1);
        var exact = new ArchitecturalGeometry(layer);
        var wire = volume && layer.SliceOnly
           ? exact.SliceWire(space, slice, token)
           : exact.Wire(token);
        if (layer.Display == ShapeDisplay.Continuous)
           return new ShapeMeshes(wire, new PlanarMesh(Array.Empty<float>(),
              Array.Empty<float>(), Array.Empty<int>()), 0, null);
        int nx = space.Count.X, ny = space.Count.Y;
        int nz = volume && !layer.SliceOnly ? space.Count.Z : 1;
        // The product is taken in long, so large grids cannot overflow int before the limit check.
        if ((long)nx * ny * nz > SpiralMesher.MaxSamples) return ThicknessMesher.Dense(wire);
        // The mask gets at least one cell of depth, 1/Scale, so a zero thickness still samples as
        // solid.
        double depth = Math.Max(layer.Thickness,1/space.Scale);
        var mask    = new ArchitecturalGeometry(layer,depth);
        var inside  = new BitArray(nx*ny*nz);

        var rowAxis = ShapeRotation.Apply(layer,new Point(1,0,0),true);
        var columnAxis = ShapeRotation.Apply(layer,new Point(0,1,0),true);
        var depthAxis = ShapeRotation.Apply(layer,new Point(0,0,1),true);
        // Reuse holds only when the rotation leaves depth perpendicular to the row and column
        // axes, so every layer above z=0 sees the same crossing pattern; cross vaults are
        // excluded.
        bool alignedColumns = volume && !ArchitecturalGeometry.CrossVault(layer.Kind) &&
           Math.Abs(rowAxis.Z)+Math.Abs(columnAxis.Z)+
           Math.Abs(depthAxis.X)+Math.Abs(depthAxis.Y) < 1e-10;
        for (int z = 0; z < nz; z++)
        {
           for (int y = 0; y < ny; y++)
           {
              token.ThrowIfCancellationRequested();
              var local = columnAxis*space.CenterY(y)+
                 depthAxis*(volume?space.CenterZ(layer.SliceOnly?slice:z):0);
              // Bits are laid out with x fastest, then y, then z.
              int row = (z*ny+y)*nx;
              for (int x = 0; x < nx; x++)
              {
                 // A scalar shear keeps each column collinear, so its crossing
                 // chord is reusable. Skewed stacks keep their exact footprints.
                 inside[row+x] = alignedColumns && z > 0
                    ? inside[y*nx+x]
                    : mask.Contains(local+rowAxis*space.CenterX(x));
              }
           }
        }
        if (volume)
        {
           // Shifting the phase by the slice index places a single-slice result at that slice's
           // depth.
           var phase = space.Phase-
              new Point(0,0,layer.SliceOnly?slice:0);
           var solid = VoxelSurfaceMesher.Build(inside,
              new Cell3(nx,ny,nz),phase,space.Scale,
              layer.Width,layer.Height,token);
           if (solid is not { } surface) return ThicknessMesher.Dense(wire);
           return new ShapeMeshes(wire,surface.Mesh,surface.Cells);
        }
        var cells = new ShapeMeshBuilder.Builder(
           layer.Width,layer.Height);
        int cellCount = 0,faces = 0;
        for (int y = 0; y < ny; y++)
        {
           token.ThrowIfCancellationRequested();
           for (int x = 0; x < nx; x++)
           {
              // Each inside cell starts a run that extends right as long as the row stays inside,
              // so one quad covers the whole run while cellCount still counts individual cells.
              if (!inside[y*nx+x]) continue;
              int x0 = x;
              while (x+1 < nx && inside[y*nx+x+1]) x++;
              if (++faces > VolumeMesher.MaxFaces)
                 return ThicknessMesher.Dense(wire);
              cellCount += x-x0+1;
              // Cell indices map back to layer units by removing the grid phase and dividing by
              // Scale; each row is one cell, 1/Scale, tall.
              double x1=(x0-space.Phase.X)/space.Scale;
              double x2=(x+1-space.Phase.X)/space.Scale;
              double y1=(y-space.Phase.Y)/space.Scale;
              double y2=y1+1/space.Scale;
              cells.Quad(new Point2(x1,y1),new Point2(x2,y1),
                 new Point2(x2,y2),new Point2(x1,y2));
           }
        }
        return new ShapeMeshes(wire,cells.Build(),cellCount);
    }
}
