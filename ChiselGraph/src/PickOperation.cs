/*
 * Selects which placement, depth, measure or array point a world pick sets.
 */
namespace ChiselGraph;

public enum PickOperation
{
    Measure = 0,
    Origin = 1,
    Destination = 2,
    Depth = 3,
    Array = 4,
    ArrayA = 5,
    ArrayB = 6,
}
