namespace ChiselGraph.Core;

public sealed record MeasureArray
{
    public WorldPoint? A { get; init; }
    public WorldPoint? B { get; init; }

    /// <summary>The picks are block centres rather than faces.</summary>
    public bool BlockCenters { get; init; } = true;

    /// <summary>Whether reference lines are shown through the picks.</summary>
    public bool Guides { get; init; } = true;

    /// <summary>Whether the array repeats.</summary>
    public bool Repeat { get; init; }
    /// <summary>The two picks are the outermost copies themselves; off spreads the copies inside the measured span without coinciding with either pick.</summary>
    public bool IncludeEnds { get; init; } = true;

    /// <summary>Equal spacing by count, or fixed spacing by distance.</summary>
    public ArrayMode Mode { get; init; } = ArrayMode.Count;
    /// <summary>Copies in Count mode.</summary>
    public int Count { get; init; } = 5;
    /// <summary>World blocks per copy in Every mode.</summary>
    public double Spacing { get; init; } = 4;

    [System.Text.Json.Serialization.JsonIgnore] public bool Ready => A.HasValue && B.HasValue;
    /// <summary>
    /// Delta is zero while either pick is missing, so Distance and Midpoint are then zero too.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public Point Delta => Ready ? B!.Value.Position - A!.Value.Position : default;
    [System.Text.Json.Serialization.JsonIgnore] public double Distance => Math.Sqrt(Delta.Dot(Delta));
    [System.Text.Json.Serialization.JsonIgnore]
    public Point Midpoint => Ready ? A!.Value.Position + Delta * 0.5 : default;

    public void Validate()
    {
        // Only picks that are set are checked. A missing pick is not an error here.
        foreach (var point in (WorldPoint?[])[A, B])
            if (point is { } value && (!PointPlacement.ValidPosition(value.Position) || value.Dimension is < 0 or > short.MaxValue || !Enum.IsDefined(value.Face)))
                throw new InvalidDataException(L10n.Get("error-measure"));
        // Both picks must share one dimension before a span between them means anything.
        if (Ready && A!.Value.Dimension != B!.Value.Dimension)
            throw new InvalidDataException(L10n.Get("error-pick-dimension"));
        if (!Enum.IsDefined(Mode) || Count < 1 || !double.IsFinite(Spacing) || Spacing < 1.0 / 16 || Spacing > 1e9)
            throw new InvalidDataException(L10n.Get("error-array"));
    }

    /// <summary>
    /// The record is never mutated. An invalid pick throws, and the caller keeps the previous
    /// value.
    /// </summary>
    public MeasureArray WithPoint(bool first, WorldPoint point)
    {
        var next = first ? this with { A = point } : this with { B = point };
        next.Validate();
        return next;
    }

    /// <summary>The number of aligned block centres spanning the pair.</summary>
    public long? BlockCount()
    {
        if (!Ready || !BlockCenters) return null;
        var a = A!.Value.Position; var b = B!.Value.Position;
        // True for a coordinate whose fractional part is .5 within 1e-7, e.g. 3.5.
        static bool Center(double v) => Math.Abs(v - Math.Floor(v) - 0.5) < 1e-7;
        if (!Center(a.X) || !Center(a.Y) || !Center(a.Z) || !Center(b.X) || !Center(b.Y) || !Center(b.Z)) return null;
        var delta = Delta;
        // Counts only picks that differ along at most one axis. Diagonal spans give null.
        if ((Math.Abs(delta.X) > 1e-7 ? 1 : 0) + (Math.Abs(delta.Y) > 1e-7 ? 1 : 0) + (Math.Abs(delta.Z) > 1e-7 ? 1 : 0) > 1) return null;
        // The count includes both ends. Centres 0.5 and 4.5 are 4 apart, which gives 5 blocks.
        return (long)Math.Round(Distance) + 1;
    }

    /// <summary>The blocks at the pair's midpoint (empty unless <see cref="BlockCount"/> applies).</summary>
    public Point[] CentralBlocks()
    {
        if (BlockCount() is null) return [];
        // A midpoint on a whole number sits between two blocks, so both are returned. For example,
        // 2.0 gives blocks 1 and 2, while 2.5 gives block 2 alone.
        static double[] AxisIndices(double value) => Math.Abs(value - Math.Round(value)) < 1e-7
            ? [Math.Round(value) - 1, Math.Round(value)] : [Math.Floor(value)];
        var mid = Midpoint;
        return [.. AxisIndices(mid.X).SelectMany(x => AxisIndices(mid.Y), (x, y) => new { x, y }).SelectMany(a => AxisIndices(mid.Z), (a, z) => new Point(a.x, a.y, z))];
    }
}
