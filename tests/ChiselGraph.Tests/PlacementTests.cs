/*
 * Tests picking points with the place hotkey, the placement, measures and performance tabs, the
 * pick HUD, and the pure rules of PointPlacement, MeasureArray, ArrayPlan and PlacementOffset. In
 * Game scripts, "aim x y z face" sets the targeted block, "key chiselgraph-place" commits a pick,
 * and "tick" lets queued work apply before values are read. The rule tests call the static methods
 * directly and compare thrown messages with localized keys. Picked block positions map to world
 * points at the block's centre in x and z and at its top face in y, so block (0, 64, 0) becomes
 * (.5, 65, .5).
 */
using ChiselGraph.Core;
using Xunit;
using static ChiselGraph.Core.PointPlacement;

namespace ChiselGraph.Tests;

public class PlacementTests
{
    /// <summary>
    /// Shorthand for the localized text of a key.
    /// </summary>
    static string L(string key, params object[] args) => L10n.Get(key, args);
    // Background builds finish in their own time, so results are polled.
    static bool Until(Func<bool> done) => SpinWait.SpinUntil(done, 10000);
    /// <summary>
    /// A world point on the Up face, in dimension 0 unless one is given.
    /// </summary>
    static WorldPoint W(double x, double y, double z, int dimension = 0) => new(new(x, y, z), dimension, Face.Up);

    // Adds a kind by library search beside stone at (0, 64, 0), places a shape, then runs more.
    static Game New(LayerKind kind, string then = "")
    {
        var game = new Game().Add(kind);
        if (DirectedGeometry.IsKind(kind)) game.Run("at 0.5 65 -5\nblock 0 64 0 stone"); else game.Place();
        game.Run(then);
        return game;
    }

    // Start and end picked by the place hotkey; only a ramp's width stage follows.
    static Game Line(LayerKind kind = LayerKind.Line) =>
        New(kind, "key chiselgraph-settings\naim 0 64 0 up\nkey chiselgraph-place\naim 4 66 0 up\nkey chiselgraph-place\ntick 100");

    [Fact]
    public void PlacementTabMovesAShape()
    {
        // Offsets, anchor and orientation change the origin that Geometry.Create computes for the
        // layer.
        using var game = New(LayerKind.Rectangle, "click tab-placement");
        Point Origin() => Geometry.Create(game.Layer).Origin;
        var before = Origin();
        game.Run("type offset-u 2");
        // An offset of 2 along U moves the origin by 2 on x.
        Assert.Equal(before + new Point(2, 0, 0), Origin());
        game.Run("choose anchor Center");
        // Switching to the Center anchor shifts the origin to (−2, 0, 4) from the start.
        Assert.Equal(before + new Point(-2, 0, 4), Origin());
        game.Run("choose orientation VerticalSouth");
        Assert.NotEqual(before + new Point(-2, 0, 4), Origin());
        game.Run("type offset-v 0.03");
        // An offset of 0.03 is refused and reported in the status.
        Assert.Equal(L("error-offset"), game.Status);
        // Picking the origin on block (3, 64, −2) gives (3.5, 65, −1.5): block centre in x and z,
        // top face in y.
        game.Run("click point-origin\naim 3 64 -2 up\nkey chiselgraph-place\ntick 100");
        Assert.Equal(new Point(3.5, 65, -1.5), game.Layer.WorldOrigin);
    }

    [Fact]
    public void PlacementTabOfAVolumePicksItsDepth()
    {
        // Depth picked on block (0, 67, 0): its top face at 68 minus the origin height 65 gives a
        // span of 3. The target above the origin clears the reverse flag that was set first.
        using var game = New(LayerKind.Cuboid, "click tab-placement\nclick reverse-depth\nclick pick-depth\naim 0 67 0 up\nkey chiselgraph-place\ntick 100");
        Assert.Equal(3, game.Layer.Span, 2);
        Assert.False(game.Layer.ReverseExtrusion);
    }

    [Fact]
    public void PlacementTabOfALineTypesAndPicksItsEnd()
    {
        using var game = Line();
        Assert.Equal((new Point(4, 2, 0), L("pick-complete")), (game.Layer.LineVector, game.Status));
        // A typed end coordinate is absolute. Typing z = 3 against an origin z of .5 makes the
        // vector's z 2.5.
        game.Run("key chiselgraph-settings\nclick tab-placement\ntype point-b2 3");
        Assert.Equal(new Point(4, 2, 2.5), game.Layer.LineVector);
        // Picking the end on block (0, 70, 0) gives the top face 71 minus 65, so the vector is (0,
        // 6, 0), while the origin stays put.
        game.Run("click point-b\naim 0 70 0 up\nkey chiselgraph-place\ntick 100");
        Assert.Equal(new Point(0, 6, 0), game.Layer.LineVector);
        Assert.Equal(new Point(.5, 65, .5), game.Layer.WorldOrigin);
    }

    [Fact]
    public void MeasurePointsArePickedOneByOne()
    {
        // Only B is picked, so A stays null. A measure point sits at the block's centre, (4.5,
        // 64.5, .5), not on its face.
        using var game = New(LayerKind.Rectangle, "click tab-measures\nclick measure-b\naim 4 64 0 up\nkey chiselgraph-place\ntick 100");
        Assert.Equal((null, new Point(4.5, 64.5, .5)), (game.Layer.Measure.A, game.Layer.Measure.B?.Position));
        game.Run("click measure-a\naim 0 64 0 up\nkey chiselgraph-place\ntick 100");
        Assert.Equal(new Point(.5, 64.5, .5), game.Layer.Measure.A?.Position);
        // With A at x .5 and B at x 4.5 the distance is 4.
        Assert.Contains(L("measure-distance", 4.0), game.Text("measure-distance"));
    }

    [Fact]
    public void MeasureCoordinatesAreTyped()
    {
        // Untyped coordinates come from the centre of the player's block: floor(65) + .5 = 65.5
        // and floor(−5.2) + .5 = −5.5. The typed x of 10 is kept as given.
        using var game = New(LayerKind.Rectangle, "click tab-measures\nat 3.7 65 -5.2\ntype measure-b0 10");
        Assert.Equal(new WorldPoint(new(10, 65.5, -5.5), 0, Face.Up), game.Layer.Measure.B);
        // Text that is not a number is refused in the status. A height of −3 is refused with the
        // measure error in chat, and A stays unset.
        game.Run("type measure-a1 x");
        Assert.Equal(L("error-pick-position"), game.Status);
        game.Run("type measure-a1 -3");
        Assert.Contains(L("error-measure"), game.Chat);
        Assert.Null(game.Layer.Measure.A);
    }

    [Fact]
    public void MeasureOptionsAndLabels()
    {
        using var game = New(LayerKind.Rectangle, "click tab-measures\nat 0.5 65 0.5\ntype measure-a0 0.5\ntype measure-b0 4.5");
        Assert.Contains(L("measure-distance", 4.0) + L("measure-blocks", 5, 3), game.Text("measure-distance"));
        Assert.Contains(L("measure-middle", 2.5, 65.5, .5) + L("measure-one-middle"), game.Text("measure-middle"));
        // Guides are turned off, surface snapping clears BlockCenters, and swap exchanges the x
        // values of A and B.
        game.Run("click measure-guides\nchoose measure-snap surface\nclick measure-swap");
        var m = game.Layer.Measure;
        Assert.Equal((false, false, 4.5, .5), (m.Guides, m.BlockCenters, m.A?.Position.X, m.B?.Position.X));
        // Clear removes both points and also turns Repeat off, which was switched on just before.
        game.Run("click array-repeat\nclick measure-clear");
        m = game.Layer.Measure;
        Assert.Equal((null, null, false), (m.A, m.B, m.Repeat));
        Assert.Contains(L("measure-empty"), game.Text("measure-distance"));
    }

    [Fact]
    public void ArrayRepeatsTheLayerBetweenPickedPoints()
    {
        // Measures from block (0, 64, 0) to (8, 64, 0). Three copies over a distance of 8 are 4
        // apart, starting at 0.
        using var game = New(LayerKind.Rectangle, "click tab-measures\nclick measure-pick\naim 0 64 0 up\nkey chiselgraph-place\naim 8 64 0 up\nkey chiselgraph-place\ntick 100");
        game.Run("click measure-guides\nclick array-repeat\ntype array-value 3");
        Assert.Contains(L("array-summary", 3, 4.0, 0.0), game.Text("array-summary"));
        // Copies are built in the background, so frames are polled until exactly three mesh lines
        // appear.
        Assert.True(Until(() => game.Run("tick 50\nframe").Split('\n').Count(line => line.StartsWith("mesh")) == 3));
        // A fractional count is refused.
        game.Run("type array-value 1.5");
        Assert.Equal(L("error-array"), game.Status);
        game.Run("choose array-mode Spacing\ntype array-value 2\nclick array-ends");
        Assert.Contains(L("array-summary", 3, 2.0, 2.0), game.Text("array-summary"));
        // A zero spacing is refused, so Spacing stays at 2.
        game.Run("type array-value 0");
        Assert.Equal(2, game.Layer.Measure.Spacing);
    }

    [Fact]
    public void PerformanceInputsSlidersAndReset()
    {
        using var game = new Game();
        // A radius of 64 is accepted. A budget of 5,000,000 lies outside 4096 to 262144 and is
        // refused.
        game.Run("key chiselgraph-settings\nclick tab-performance\ntype performance-radius 64\ntype performance-budget 5000000");
        Assert.Equal(L("performance-valid-range", 4096, 262144), game.Status);
        // The budget slider at 0 sets the minimum of 4096, and the focus slider at 1 sets a focus
        // radius of 32.
        game.Run("click performance-budget-slider 0\nclick performance-focus-slider 1");
        Assert.Equal(new PerformanceOptions { RenderRadius = 64, DetailBudget = 4096, FocusRadius = 32 }, game.Session.Collection.Performance);
        game.Run("click performance-reset");
        Assert.Equal(new PerformanceOptions(), game.Session.Collection.Performance);
    }

    [Fact]
    public void PerformanceDiagnosticsShowTheConstructionCheck()
    {
        // Diagnostics read idle until a construction check runs on a chiselled display.
        using var game = New(LayerKind.Rectangle, "click tab-performance");
        Assert.Contains(L("performance-idle"), game.Text("performance-diagnostics"));
        game.Run("click tab-layers\nchoose display Chiseled\nclick construction\nclick tab-performance");
        // The Length test only makes each poll run a tick before diagnostics are read.
        Assert.True(Until(() => game.Run("tick 100").Length >= 0 && game.Session.Construction.Diagnostics(game.Layer.Id) != null));
        game.Run("tick 1000");
        var d = game.Session.Construction.Diagnostics(game.Layer.Id)!;
        Assert.Contains(L("performance-stats", d.Detailed, d.Approximate, d.Outside), game.Text("performance-diagnostics"));
        // Usage is shown against a limit of 32768 segments.
        Assert.Contains(L("performance-usage", d.Segments, 32768), game.Text("performance-usage"));
    }

    [Fact]
    public void PickStartsOnlyFromAnAnchor()
    {
        // After the anchor is removed, a depth pick cannot begin. Guard turns the thrown error
        // into the status.
        using var game = New(LayerKind.Cuboid, "click remove");
        game.Session.Guard(() => game.Session.BeginPicking(PickOperation.Depth));
        Assert.Equal(L("error-pick-origin-first"), game.Status);
    }

    [Fact]
    public void PickTracksTheTargetInTheHud()
    {
        // The HUD follows the aimed block while picking a measure.
        using var game = New(LayerKind.Rectangle, "click tab-placement\nclick pick-measure\naim none\ntick 100");
        Assert.Contains(L("pick-target", 16), game.Run("show"));
        game.Run("aim 0 64 0 up\ntick 100");
        Assert.Contains(L("pick-coordinates", .5, 65, .5, 16), game.Run("show"));
        game.Run("key chiselgraph-place\naim 300 64 0 up\ntick 100");
        // After the first corner, a second corner 300 blocks away breaks the 256 area limit.
        Assert.Contains(L("error-pick-area", 256), game.Run("show"));
        game.Run("aim 3 64 -2 up\ntick 100");
        // Corners at (.5, .5) and (3.5, −1.5) in x and z span 3 by 2.
        Assert.Contains(L("pick-plan-dimensions", 3, 2), game.Run("show"));
    }

    [Fact]
    public void EscapeCancelsAndEnterFinishesAtDepth()
    {
        using (var game = New(LayerKind.Rectangle, "click tab-placement"))
        {
            // Escape cancels a pick in progress.
            game.Run("click point-origin\npress Escape\ntick 100");
            Assert.Contains(L("pick-cancelled"), game.Text("status"));
        }
        // After both corners of a cuboid, the HUD asks for depth. Enter then finishes with the
        // measured 3 by 2 and no depth pick.
        using var cuboid = New(LayerKind.Cuboid, "click tab-placement\nclick pick-measure\naim 0 64 0 up\nkey chiselgraph-place\naim 3 64 2 up\nkey chiselgraph-place\ntick 100");
        Assert.Contains(L("pick-hud-depth", L("pick-depth"), "Shift + W"), cuboid.Run("show"));
        cuboid.Run("press Enter\ntick 100");
        Assert.Equal((3.0, 2.0), (cuboid.Layer.Width, cuboid.Layer.Height));
        Assert.Equal(L("pick-complete"), cuboid.Status);
    }

    [Fact]
    public void RampTakesStartEndAndWidthFromThreePoints()
    {
        // The third point on block (0, 64, 2), two blocks to the side of the start, sets a width
        // of 2.
        using (var game = Line(LayerKind.Ramp))
        {
            game.Run("aim 0 64 2 up\nkey chiselgraph-place\ntick 100");
            Assert.Equal((new Point(4, 2, 0), 2.0), (game.Layer.LineVector, game.Layer.Span));
        }
        // A slanted end leaves only rounding noise as the width while the aim rests on it.
        using var slanted = New(LayerKind.Ramp, "key chiselgraph-settings\naim 0 64 0 up\nkey chiselgraph-place\naim 5 65 2 up\nkey chiselgraph-place\ntick 100");
        var hud = slanted.Run("show");
        Assert.Contains(L("pick-hud-depth", L("line-width"), "Shift + W"), hud);
        Assert.Contains(L("error-pick-depth"), hud);
        Assert.Equal("", slanted.Chat);
        slanted.Run("aim 5 65 4 up\nkey chiselgraph-place\ntick 100");
        Assert.Equal(L("pick-complete"), slanted.Status);
    }

    [Fact]
    public void PlaceOnTheAimedFace()
    {
        using (var game = New(LayerKind.Rectangle, "click tab-placement"))
        {
            // Placing on a block face records the block and face as the anchor and leaves
            // WorldOrigin unset.
            game.Run("choose anchor Center\nblock 2 64 3 stone\naim 2 64 3 north\nkey chiselgraph-place");
            Assert.Equal((new Anchor(2, 64, 3, 0, Face.North), null), (game.Layer.Anchor, game.Layer.WorldOrigin));
            Assert.Equal(L("layer-placed", L("anchor-center")), game.Status);
            game.Run("aim none\nkey chiselgraph-place");
            Assert.Equal(L("place-target-first"), game.Status);
            // With the first layer selected, placing asks for an image instead.
            game.Run("aim 0 64 0 up\nclick select-" + game.Session.Collection.Layers[0].Id + "\nkey chiselgraph-place");
            Assert.Equal(L("place-image-first"), game.Status);
        }
        // Placing an Axes layer resets its symmetry centre to (.5, .5), reports this in chat, and
        // its placement tab offers no measure pick.
        using var axes = New(LayerKind.Axes);
        axes.Layer.SymmetryCenterU = .25;
        axes.Run("key chiselgraph-place");
        Assert.Equal((.5, .5), (axes.Layer.SymmetryCenterU, axes.Layer.SymmetryCenterV));
        Assert.Contains(L("axis-placed"), axes.Chat);
        Assert.DoesNotContain("pick-measure", axes.Run("click tab-placement\nshow"));
    }

    [Fact]
    public void PointPlacementRules()
    {
        // MoveOrigin floors x and z, so (−.5, 65, 2.25) anchors at block (−1, 65, 2).
        var rectangle = new Overlay { Kind = LayerKind.Rectangle, Anchor = new(0, 64, 0, 0, Face.Up) };
        var moved = MoveOrigin(rectangle, W(-.5, 65, 2.25));
        Assert.Equal(new Anchor(-1, 65, 2, 0, Face.Up), moved.Anchor);
        // Dragging from (4, 65, 0) to (1, 65, −2) gives width 3, height 2 and origin (1, 65, 0).
        var drag = Measure(rectangle, W(4, 65, 0), W(1, 65, -2));
        Assert.Equal((3.0, 2.0, new Point(1, 65, 0)), (drag.Width, drag.Height, drag.WorldOrigin));
        string Error(Func<Overlay> act) => Assert.Throws<InvalidOperationException>(() => act()).Message;
        // Corners 300 apart exceed the 256 area limit, corners in different dimensions are
        // refused, and a y of −1 is not a valid position.
        Assert.Equal(L("error-pick-area", 256), Error(() => Measure(rectangle, W(0, 65, 0), W(300, 65, 0))));
        Assert.Equal(L("error-pick-dimension"), Error(() => Measure(rectangle, W(0, 65, 0), W(1, 65, 1, 1))));
        Assert.Equal(L("error-pick-position"), Error(() => MoveOrigin(rectangle, W(0, -1, 0))));
        // A rectangle has no depth pick, and Destination needs a world origin first.
        Assert.Equal(L("error-pick-depth-first"), Error(() => Depth(rectangle, W(0, 66, 0))));
        Assert.Equal(L("error-pick-origin-first"), Error(() => Destination(rectangle, W(0, 66, 0))));
        // A cuboid with an origin refuses a depth at y 400. A depth below the origin sets
        // ReverseExtrusion.
        var cuboid = MoveOrigin(new Overlay { Kind = LayerKind.Cuboid }, W(.5, 65, .5));
        Assert.Equal(L("error-pick-depth"), Error(() => Depth(cuboid, W(.5, 400, .5))));
        Assert.True(Depth(cuboid, W(.5, 62, .5)).ReverseExtrusion);
    }

    [Fact]
    public void MeasureArrayRules()
    {
        // WithPoint returns a new measure and leaves the original's B unset. A at 0 and B at 4
        // give a distance of 4.
        var measure = new MeasureArray { A = W(0, 65, 0) };
        var next = measure.WithPoint(false, W(4, 65, 0));
        Assert.Equal((null, 4.0), (measure.B, next.Distance));
        string Error(Action act) => Assert.Throws<InvalidDataException>(act).Message;
        // A height of two million is refused, and so is a point in another dimension.
        Assert.Equal(L("error-measure"), Error(() => measure.WithPoint(true, W(0, 2_000_000, 0))));
        Assert.Equal(L("error-pick-dimension"), Error(() => measure.WithPoint(false, W(4, 65, 0, 1))));
        // A count of 0 and a spacing of 1/32 both fail validation.
        Assert.Equal(L("error-array"), Error((measure with { Count = 0 }).Validate));
        Assert.Equal(L("error-array"), Error((measure with { Spacing = 1.0 / 32 }).Validate));
    }

    /// <summary>
    /// Count mode with ends spreads copies over the whole distance: 5 copies over 8 are 8/4 = 2
    /// apart, from 0. Without ends, the 5 copies split 8 into 6 gaps of 4/3, starting at 4/3. A
    /// single copy sits in the middle at 4 with step 0. Spacing 4 with ends over 9 fits 3 copies,
    /// centred by (9 − 8)/2 = .5. Without ends over 8 it fits one copy at 4. A zero distance gives
    /// no copies.
    /// </summary>
    [Theory]
    [InlineData(ArrayMode.Count, true, 8, 5, 0, 2)]
    [InlineData(ArrayMode.Count, false, 8, 5, 4 / 3.0, 4 / 3.0)]
    [InlineData(ArrayMode.Count, true, 8, 1, 4, 0)]
    [InlineData(ArrayMode.Spacing, true, 9, 3, .5, 4)]
    [InlineData(ArrayMode.Spacing, false, 8, 1, 4, 4)]
    [InlineData(ArrayMode.Count, false, 0, 0, 0, 0)]
    public void ArrayPlanCountsCopies(ArrayMode mode, bool ends, double distance, long count, double start, double step)
    {
        var plan = ArrayPlan.From(new MeasureArray { A = W(0, 65, 0), B = W(distance, 65, 0), Mode = mode, IncludeEnds = ends, Count = (int)count, Spacing = 4 });
        Assert.Equal(count, plan.Count);
        Assert.Equal(start, plan.Start, 9);
        Assert.Equal(step, plan.Step, 9);
    }

    [Fact]
    public void ArrayWindowDrawsAtMost256Copies()
    {
        // 1000 copies over 999 are 1 apart. Around x 500 within 400, the window is 372 to 627,
        // which is 256 copies, and the flag reports the cut. From z 500 the window is empty: (0,
        // −1, false).
        var plan = ArrayPlan.From(new MeasureArray { A = W(0, 65, 0), B = W(999, 65, 0), Count = 1000 });
        Assert.Equal((372L, 627L, true), plan.Window(new(500, 65, 0), 400));
        Assert.Equal((0L, -1L, false), plan.Window(new(500, 65, 500), 400));
    }

    [Fact]
    public void PlacementOffsetComposeBounds()
    {
        // The results equal a × 16 + b: −1 × 16 − 4 = −20 and 1024 × 16 = 16384. One more than
        // that, or int.MaxValue, throws rather than wrapping.
        Assert.Equal((-20, 16384), (PlacementOffset.Compose(-1, -4), PlacementOffset.Compose(1024, 0)));
        Assert.Throws<InvalidOperationException>(() => PlacementOffset.Compose(1024, 1));
        Assert.Throws<InvalidOperationException>(() => PlacementOffset.Compose(int.MaxValue, 0));
    }
}
