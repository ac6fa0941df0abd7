namespace ChiselGraph.Core;

/// <summary>
/// The block (X, Y, Z) in a dimension and the face of it that a layer is placed on.
/// </summary>
public sealed record Anchor(int X, int Y, int Z, int Dimension, Face Face);
