/*
 * Integer three-axis coordinate, compared by value as a record struct.
 */
namespace ChiselGraph.Core;

public readonly record struct Cell3(int X, int Y, int Z);
