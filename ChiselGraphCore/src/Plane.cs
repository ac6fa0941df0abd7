namespace ChiselGraph.Core;

/// <summary>
/// Origin, unit axes, extrusion axis and physical width and height in blocks.
/// </summary>
public readonly record struct Plane(Point Origin, Point Right, Point Up, Point Normal, double Width, double Height)
{
    /// <summary>
    /// The squared distance from eye to the Width × Height rectangle; 0 on it.
    /// </summary>
    public double DistanceSquared(Point eye) => DistanceSquared(eye, 0);

    /// <summary>
    /// The squared distance from eye to the rectangle extruded span along Normal (a negative span
    /// extrudes backwards); 0 inside it.
    /// </summary>
    public double DistanceSquared(Point eye, double span)
    {
        var relative = eye - Origin;
        var local = new Point(relative.Dot(Right), relative.Dot(Up), relative.Dot(Normal));
        var delta = local - new Point(Math.Clamp(local.X, 0, Width), Math.Clamp(local.Y, 0, Height), Math.Clamp(local.Z, Math.Min(0, span), Math.Max(0, span)));
        return delta.Dot(delta);
    }
}
