/*
 * Declares the contract for a symmetry tracker: counters and scan state to read, a source lookup
 * per cell, Notify for single cell changes, Update taking blocks and an integer budget, and Meshes
 * for an overlay.
 */
namespace ChiselGraph.Core;

public interface ISymmetryTracker
{
    SymmetryKey Key { get; }
    int CellCount { get; }
    long Revision { get; }
    int MissingCount { get; }
    int ExcessCount { get; }
    int CompleteCount { get; }
    bool Scanned { get; }
    bool CapacityReached { get; }
    int Progress { get; }
    BlockCell? SourceFor(BlockCell cell);
    void Notify(BlockCell cell);
    int Update(IReadOnlyBlocks blocks, int budget);
    SymmetryMeshes Meshes(Overlay layer, BlockCell? focus);
}
