namespace ChiselGraph.Core;

/// <summary>User-tunable renderer, culling, LOD and memory-budget limits.</summary>
public sealed record PerformanceOptions
{
    /// <summary>
    /// The init defaults of 96, 32768 and 4 lie inside these bounds.
    /// </summary>
    public const int MinRadius = 16, MaxRadius = 256, MinBudget = 4096, MaxBudget = 262144, MaxFocusRadius = 32;

    /// <summary>Render distance in blocks.</summary>
    public int RenderRadius { get; init; } = 96;
    /// <summary>Maximum voxels submitted before coarser approximation begins.</summary>
    public int DetailBudget { get; init; } = 32768;
    /// <summary>Block radius that survives beyond rendering limits; zero disables it.</summary>
    public int FocusRadius { get; init; } = 4;
    /// <summary>Rejects values outside documented bounds.</summary>
    public void Validate()
    {
        // Init setters do not check ranges, so a record holds any values until this runs. One
        // error covers all three fields, and a FocusRadius of zero passes.
        if (RenderRadius is < MinRadius or > MaxRadius || DetailBudget is < MinBudget or > MaxBudget || FocusRadius is < 0 or > MaxFocusRadius)
            throw new InvalidDataException(L10n.Get("error-performance"));
    }
}

/// <summary>Spatial request combining the camera and an optional editing focus.</summary>
public readonly record struct ConstructionView(Point Camera, Point Focus, int RenderRadius, int FocusRadius, int DetailBudget);

/// <summary>Detail retention counts produced by one construction-view culling pass.</summary>
public sealed record ConstructionDiagnostics(int Detailed, int Approximate, int Outside, int Segments, int RequiredSegments, int FocusLimited)
{
    /// <summary>
    /// Only approximated voxels count. Outside or focus-limited counts alone do not set this.
    /// </summary>
    public bool Limited => Approximate > 0;
}

/// <summary>One layer's cell lattice with its fractional phase.</summary>
public readonly record struct VoxelGrid(double Width, double Height, double PhaseU, double PhaseV)
{
    /// <summary>Creates the finest rectangular grid needed to cover a layer.</summary>
    public static VoxelGrid From(Overlay overlay)
    {
        (double planeU, double planeV) = Geometry.PlaneOffset(overlay);
        // Sizes are in cells, e.g. Width 2 at 16 cells per block gives 32.
        int cellsPerBlock = overlay.CellsPerBlock;
        return new(overlay.Width * cellsPerBlock, overlay.Height * cellsPerBlock,
            Fraction(planeU * cellsPerBlock), Fraction(planeV * cellsPerBlock));
    }

    private static double Fraction(double value)
    {
        // The phase lies in [0, 1). Values within 1e-9 of either end snap to zero, so 2.9999999999
        // gives no phase.
        double phase = value - Math.Floor(value);
        return phase is < 1e-9 or > 1 - 1e-9 ? 0 : phase;
    }

    /// <summary>
    /// The tolerance keeps an exact fit from adding a column, e.g. width 32 gives 32 at phase 0 and
    /// 33 at phase 0.5.
    /// </summary>
    public int Columns => (int)Math.Ceiling(Width + PhaseU - 1e-9);
    public int Rows => (int)Math.Ceiling(Height + PhaseV - 1e-9);
    /// <summary>
    /// True when the lattice is shifted or does not end on a whole cell, so edge cells are clipped
    /// by Cell.
    /// </summary>
    public bool PartialEdges => PhaseU != 0 || PhaseV != 0 || Math.Abs(Width + PhaseU - Columns) > 1e-9 || Math.Abs(Height + PhaseV - Rows) > 1e-9;
    /// <summary>Unit bounds of a phased lattice cell in layer U/V coordinates.</summary>
    public (double U0, double V0, double U1, double V1) Cell(int column, int row) =>
        (Math.Clamp((column - PhaseU) / Width, 0, 1), Math.Clamp((row - PhaseV) / Height, 0, 1),
         Math.Clamp((column + 1 - PhaseU) / Width, 0, 1), Math.Clamp((row + 1 - PhaseV) / Height, 0, 1));
}

/// <summary>Layer-local content identity independent of its rigid world pose.</summary>
public readonly record struct RasterKey(VoxelGrid Grid, int Rotation, bool Mirror)
{
    /// <summary>Captures the grid, image orientation and mirror state of a layer.</summary>
    public static RasterKey From(Overlay overlay) =>
        new(VoxelGrid.From(overlay), overlay.Rotation, overlay.Mirror);
}
