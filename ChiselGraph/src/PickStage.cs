/*
 * Steps of a world pick, in the order Confirm advances through them.
 */
namespace ChiselGraph;

public enum PickStage
{
    Origin = 0,
    Destination = 1,
    Depth = 2,
}
