/*
 * Smoke test: a placed rectangle gets its origin at the block's top centre, reports placement and
 * draws a kind 1 mesh.
 */
using ChiselGraph.Core;
using Xunit;

namespace ChiselGraph.Tests;

public class StartTests
{
    [Fact]
    public void PlacesARectangleAndDrawsIt()
    {
        using var game = new Game().Add(LayerKind.Rectangle).Place();
        Assert.Equal(LayerKind.Rectangle, game.Layer.Kind);
        Assert.Equal(new Point(.5, 65, .5), game.Layer.WorldOrigin);
        Assert.Contains("Layer placed", game.Status);
        game.Run("frame\ntick 100");
        Assert.Contains("mesh kind 1", game.Run("frame"));
    }
}
