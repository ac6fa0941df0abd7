namespace ChiselGraph.Core;

/// <summary>The render meshes of one symmetry layer, with optional exact, vegetation and
/// snow components.</summary>
public sealed record SymmetryMeshes(
    PlanarMesh Missing,
    PlanarMesh Focus,
    int Displayed,
    PlanarMesh Excess,
    bool Limited = false,
    PlanarMesh? Exact = null,
    SymmetryMeshes? Vegetation = null,
    SymmetryMeshes? Snow = null);
