/*
 * Records carrying shape mesh data: outline, cells and cell count with an optional notice, extent
 * and volume grid, each mesh built from flat arrays.
 */
namespace ChiselGraph.Core;

public sealed record ShapeMeshes(
    PlanarMesh Outline,
    PlanarMesh Cells,
    int CellCount,
    string? Notice = null,
    PlanarMesh? Extent = null,
    PlanarMesh? VolumeGrid = null);

public sealed record PlanarMesh(float[] Positions, float[] Uv, int[] Indices)
{
    public int[]? FaceGroups { get; init; }
}
