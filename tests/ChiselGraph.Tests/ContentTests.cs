/*
 * Checks the content tab's inputs by driving a Game with scripted commands (type, click, choose,
 * hold and release of a key, tick, frame) and then reading the selected layer, the status line or
 * an element's text. New adds a layer of one kind and confirms it became the selected layer. Png
 * drops a solid image into the game's ChiselGraph data folder so that an image layer can find it.
 * Says runs a script and compares the status line with a localized message. The last two tests
 * call ShapeCatalog and VolumeCatalog on bare Overlay objects, without a game.
 */
using ChiselGraph.Core;
using SkiaSharp;
using Vintagestory.API.Client;
using Xunit;

namespace ChiselGraph.Tests;

public class ContentTests
{
    /// <summary>
    /// Reuses the given game when one is passed, so a test can switch kinds within one session; the
    /// assertion fails at once if Add did not select the new layer.
    /// </summary>
    static Game New(LayerKind kind, Game? game = null)
    {
        game = (game ?? new Game()).Add(kind);
        Assert.Equal(kind, game.Layer.Kind);
        return game;
    }

    static void Png(Game game, string name, int w, int h)
    {
        using var bitmap = new SKBitmap(w, h);
        bitmap.Erase(SKColors.Red);
        // File.WriteAllBytes needs the ChiselGraph folder under the game's data path to exist
        // already; the image assertions read back only the file names and pixel sizes.
        File.WriteAllBytes(Path.Combine(game.Data, "ChiselGraph", name), bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
    }

    /// <summary>Runs the script and checks the status line it leaves.</summary>
    static void Says(Game game, string script, string key, params object[] args)
    {
        game.Run(script);
        // The whole status text is compared, so the args must fill the message's placeholders
        // exactly, for example the field's localized name and the range bounds as strings.
        Assert.Equal(L10n.Get(key, args), game.Status);
    }

    [Fact]
    public void KindAndDisplayDropDowns()
    {
        using var game = New(LayerKind.Rectangle);
        // After a typed height of 4, the switch to Square is expected to give 8 by 8 and the
        // square's catalog label as its name.
        game.Run("type height 4\nchoose shape-kind Square");
        Assert.Equal((LayerKind.Square, 8d, 8d), (game.Layer.Kind, game.Layer.Width, game.Layer.Height));
        Assert.Equal(ShapeCatalog.Label(LayerKind.Square), game.Layer.Name);
        // A name typed by hand is kept through the next kind change, unlike the default label
        // above.
        game.Run("type name Mine\nchoose shape-kind Circle\nchoose display Chiseled");
        Assert.Equal(("Mine", LayerKind.Circle, ShapeDisplay.Chiseled), (game.Layer.Name, game.Layer.Kind, game.Layer.Display));
        Assert.Contains("Sixteen", game.Text("granularity"));
    }

    [Fact]
    public void WidthHeightInputsAndSteppers()
    {
        using var game = New(LayerKind.Rectangle);
        // A plain stepper moves by 1 and a Shift step by 1/16: width 5 + 1 = 6, height 8 - 0.0625
        // + 1 = 8.9375.
        game.Run("type width 5\nclick width-plus\nhold ShiftLeft\nclick height-minus\nrelease ShiftLeft\nclick height-plus");
        Assert.Equal((6d, 8.9375), (game.Layer.Width, game.Layer.Height));
        Says(game, "type width x", "error-size-input");
    }

    [Fact]
    public void RatioLockKeepsProportions()
    {
        using var game = New(LayerKind.Rectangle);
        // Locking at 8 by 4 stores (8, 4, 8) as RatioSize; typing width 4 then scales height by
        // 4/8 to 2.
        game.Run("type height 4\nclick shape-ratio\ntype width 4");
        Assert.Equal(new Point(8, 4, 8), game.Layer.RatioSize);
        Assert.Equal((4d, 2d), (game.Layer.Width, game.Layer.Height));
    }

    [Fact]
    public void ThicknessInputAndSteppers()
    {
        using var game = New(LayerKind.Rectangle);
        game.Run("type thickness 2\nclick thickness-plus\nhold ShiftLeft\nclick thickness-minus\nrelease ShiftLeft");
        // 300 lies outside 0..256 and is refused, so thickness keeps 2 + 1 - 0.0625 = 2.9375.
        Says(game, "type thickness 300", "error-number-range", L10n.Get("thickness"), "0", "256");
        Assert.Equal(2.9375, game.Layer.Thickness);
    }

    [Fact]
    public void SidesAndBays()
    {
        using var game = New(LayerKind.Polygon);
        game.Run("type sides 5");
        // With five sides, the height follows from the width through PolygonRatio, compared to
        // nine decimals.
        Assert.Equal(game.Layer.Width / ShapeCatalog.PolygonRatio(5), game.Layer.Height, 9);
        Says(game, "type sides 65", "error-sides");
        Assert.Equal(5, game.Layer.Sides);
        // Switches the same game to an Arcade layer, so from here on Layer is the new one; 65
        // sides and 33 bays are refused and the earlier 5 and 4 are kept.
        New(LayerKind.Arcade, game).Run("type bays 4");
        Says(game, "type bays 33", "error-bays");
        Assert.Equal(4, game.Layer.Bays);
    }

    [Fact]
    public void StrokeAndReferenceOutline()
    {
        using var game = New(LayerKind.Rectangle);
        Says(game, "type stroke 3\ntype stroke 20", "error-stroke");
        Assert.Equal(3, game.Layer.Stroke);
        game.Run("choose display Blocks");
        // In Blocks display no draw of render kind 1 appears until reference is switched on.
        Assert.DoesNotContain("mesh kind 1", game.Place().Run("frame"));
        game.Run("click reference\ntick 100");
        Assert.True(game.Layer.Reference);
        Assert.Contains("mesh kind 1", game.Run("frame"));
    }

    [Fact]
    public void VolumeSliceAndSpan()
    {
        using var game = New(LayerKind.Cuboid);
        // Span 4 plus 1 gives 5; clicking slice-index at 1 selects the last slice, SliceCount - 1.
        game.Run("type span 4\nclick span-plus\nclick slice-only\nclick slice-index 1");
        Assert.Equal((true, 5d, VolumeCatalog.SliceCount(game.Layer) - 1), (game.Layer.SliceOnly, game.Layer.Span, game.Layer.SliceIndex));
        // Shrinking the span to 2 pulls the slice index down to the new last slice.
        game.Run("type span 2");
        Assert.Equal(VolumeCatalog.SliceCount(game.Layer) - 1, game.Layer.SliceIndex);
        Says(game, "type span x", "error-span-input");
        // A non-number and a span of 300 are refused with different messages, and Span stays 2.
        Says(game, "type span 300", "error-volume-size");
        Assert.Equal(2, game.Layer.Span);
    }

    [Fact]
    public void RotationAndMirror()
    {
        using var game = New(LayerKind.Rectangle);
        // With a step of 45, rotate gives 45 and two rotate-minus give -45, which is stored
        // wrapped as 315; mirror turns on.
        game.Run("type rotation-angle 45\nclick rotate\nclick rotate-minus\nclick rotate-minus\nclick mirror");
        Assert.Equal((315d, true), (game.Layer.Angle, game.Layer.Mirror));
        // Reset zeroes the angle but keeps the 45 step, and a typed 400 is refused.
        Says(game, "click rotation-reset\ntype rotation-angle 400", "error-angle");
        Assert.Equal((0d, 45d), (game.Layer.Angle, game.Layer.RotationStep));
        game.Run("choose rotation-suggestion 1");
        Assert.Equal(ShapeRotation.Suggestions(game.Layer)[1], game.Layer.RotationStep);
        // For a Cube, rotate turns the 3D Pose 90 degrees about X and leaves Angle at 0.
        New(LayerKind.Cube, game).Run("choose rotation-axis X\nclick rotate");
        Assert.Equal((0d, Rotation3.Around(RotationAxis.X, 90)), (game.Layer.Angle, game.Layer.Pose));
    }

    [Fact]
    public void ImageChooseAndReload()
    {
        using var game = new Game();
        // No image file exists yet, and clicking ratio is expected to leave the height at 8.
        game.Run("key chiselgraph-settings\nclick ratio");
        Assert.Equal(8, game.Layer.Height);
        Png(game, "a.png", 4, 2);
        Png(game, "B.png", 2, 2);
        // Of the two files, the new Image layer picks a.png, and the status gives its name and its
        // 4 by 2 size.
        Assert.Equal("a.png", New(LayerKind.Image, game).Layer.Image);
        Assert.Contains(L10n.Get("image-loaded", "a.png", 4, 2), game.Text("status"));
        game.Run("choose image B.png");
        Assert.Equal("B.png", game.Layer.Image);
        Assert.Contains(L10n.Get("image-loaded", "B.png", 2, 2), game.Text("status"));
        // Points the layer at a path with no file, so reload fails and the error appears in both
        // the status line and chat.
        game.Layer.Image = "x/y.png";
        Says(game, "click reload", "error-image-file");
        Assert.Contains(L10n.Get("error-image-file"), game.Chat);
    }

    [Fact]
    public void ImageSizeFilterGridAndResolution()
    {
        using var game = new Game();
        Png(game, "a.png", 4, 2);
        // On a 4 by 2 image the script clicks ratio, turns a quarter, then clicks ratio again; the
        // test expects Rotation 1 with width 4 and height 8. Smooth is expected off after one
        // click, pixelate and grid on, and a grid-opacity click at 0.2 is checked loosely between
        // 0.1 and 0.3.
        New(LayerKind.Image, game).Run("click ratio\nclick rotate\nclick ratio\nclick smooth\nclick pixelate\nclick grid\nclick grid-opacity 0.2\nchoose granularity Four");
        var layer = game.Layer;
        Assert.Equal((1, 4d, 8d), (layer.Rotation, layer.Width, layer.Height));
        Assert.Equal((false, true, true, ChiselGrid.Four), (layer.Smooth, layer.Pixelate, layer.Grid, layer.Granularity));
        Assert.InRange(layer.GridOpacity, .1, .3);
        var grid = VoxelGrid.From(layer);
        // The resolution text must show the Columns and Rows that VoxelGrid computes from the same
        // layer.
        Assert.Contains(L10n.Get("resolution-image", grid.Columns, grid.Rows), game.Text("resolution"));
    }

    [Fact]
    public void LineDirectionVector()
    {
        using var game = New(LayerKind.Line);
        // Starting from the default (8, 0, 0): y typed as 3, x plus 1 gives 9, and the Shift step
        // on z gives 0.0625.
        game.Run("type line-y 3\nclick line-x-plus\nhold ShiftLeft\nclick line-z-plus\nrelease ShiftLeft");
        Assert.Equal(new Point(9, 3, .0625), game.Layer.LineVector);
        // Length 5 with horizontal gives (5, 0, 0); vertical and then reverse give (0, -5, 0).
        game.Run("type line-length 5\nclick line-horizontal");
        Assert.Equal(new Point(5, 0, 0), game.Layer.LineVector);
        game.Run("click line-vertical\nclick line-reverse");
        Assert.Contains(L10n.Get("line-vertical", 5), game.Text("line-metrics"));
        // Length 0 and an x of 300 are both refused, so the vector stays (0, -5, 0).
        Says(game, "type line-length 0", "error-line-vector");
        Says(game, "type line-x 300", "error-line-vector");
        Assert.Equal(new Point(0, -5, 0), game.Layer.LineVector);
        // A tiny x keeps the vector almost vertical at length 5, and the built Blocks mesh has
        // five cells and no notice.
        game.Run("type thickness 0\nchoose display Blocks\ntype line-x 0.00000005");
        var meshes = ShapeMeshBuilder.Build(game.Layer);
        Assert.Equal((null, 5), (meshes.Notice, meshes.CellCount));
    }

    [Fact]
    public void RampRunRiseHeadingAndReverse()
    {
        using var game = New(LayerKind.Ramp);
        // Run 6, rise 3 and heading 90 put the run on z: (0, 3, 6).
        game.Run("type ramp-run 6\ntype ramp-rise 3\ntype ramp-heading 90");
        Assert.Equal(new Point(0, 3, 6), game.Layer.LineVector);
        // The heading of 50000 is replaced by the 180 suggestion, and descending flips the rise:
        // (-6, -3, 0).
        game.Run("type ramp-heading 50000\nchoose ramp-heading-suggestions 180\nclick ramp-descending");
        Assert.Equal(new Point(-6, -3, 0), game.Layer.LineVector);
        game.Run("click line-reverse");
        Assert.Equal((new Point(6, 3, 0), true), (game.Layer.LineVector!.Value, game.Layer.ReverseExtrusion));
        // reverse-depth turns ReverseExtrusion off again, and a run of 0 is below the 0.0625
        // minimum.
        Says(game, "click reverse-depth\ntype ramp-run 0", "error-number-range", L10n.Get("ramp-run"), "0.0625", "256");
        Assert.False(game.Layer.ReverseExtrusion);
    }

    [Fact]
    public void SpiralStairSettings()
    {
        using var game = New(LayerKind.SpiralStair);
        Assert.Contains(L10n.Get("tab-volume"), game.Text("tab-content"));
        // turns-plus gives 1.25, the rise is typed as 0.5, and span-plus gives 9.
        game.Run("click spiral-turns-plus\ntype spiral-rise 0.5\nclick span-plus");
        Assert.Equal((1.25, .5, 9d), (game.Layer.SpiralTurns, game.Layer.SpiralStepHeight, game.Layer.Span));
        // Each bad value, non-numeric turns included, is refused with its own message, and the
        // earlier values stay.
        Says(game, "type spiral-turns 99", "error-spiral-turns");
        Says(game, "type spiral-passage 50", "error-spiral-passage");
        Says(game, "type spiral-rise 0", "error-spiral-rise");
        Says(game, "type spiral-thickness -1", "error-spiral-thickness");
        Says(game, "type spiral-turns x", "error-number");
        Assert.Equal((1.25, .5), (game.Layer.SpiralTurns, game.Layer.SpiralStepHeight));
    }

    [Fact]
    public void SymmetryPlaneSetup()
    {
        using var game = New(LayerKind.Axes);
        // Reach 3.5 gives width 7, front-minus takes the front to 7, back is typed 0, and rotate
        // sets SymmetryAngle to 90; the click on symmetry-markers leaves it off.
        game.Run("click symmetry-markers\nchoose symmetry-direction RightToLeft\ntype symmetry-reach 3.5\nclick symmetry-front-minus\ntype symmetry-back 0\nclick rotate");
        var layer = game.Layer;
        Assert.Equal((false, SymmetryDirection.RightToLeft, 7d, 7, 0, 90d),
            (layer.SymmetryMarkers, layer.Symmetry, layer.Width, layer.SymmetryFront, layer.SymmetryBack, layer.SymmetryAngle));
        // Front must be a whole number in 0..128; 0 is refused with symmetry-empty-depth while
        // back is 0, so front stays 7.
        Says(game, "type symmetry-front 1.5", "error-integer-range", L10n.Get("symmetry-front"), "0", "128");
        Says(game, "type symmetry-front 0", "symmetry-empty-depth");
        Assert.Equal(7, layer.SymmetryFront);
    }

    [Fact]
    public void SymmetryDisplayOptions()
    {
        using var game = New(LayerKind.Axes);
        // Continuous display turns SymmetryDetails on and Blocks turns it off; the opacity sliders
        // are clicked at 0 and 0.5.
        game.Run("choose symmetry-display Continuous");
        Assert.Equal((ShapeDisplay.Continuous, true), (game.Layer.SymmetryDisplay, game.Layer.SymmetryDetails));
        game.Run("choose symmetry-display Blocks\nclick vegetation-opacity 0\nclick snow-opacity 0.5");
        Assert.Equal((ShapeDisplay.Blocks, false, 0d, .5),
            (game.Layer.SymmetryDisplay, game.Layer.SymmetryDetails, game.Layer.VegetationOpacity, game.Layer.SnowOpacity));
    }

    [Fact]
    public void ShapeResizeRules()
    {
        var square = new Overlay { Kind = LayerKind.Square };
        ShapeCatalog.Resize(square, 5, false);
        Assert.Equal((5d, 5d), (square.Width, square.Height));
        // Pinned results: this arch resized to 10 with the flag set gets height 5, and after
        // Rotation 1 a resize to 12 without the flag sets width 6.
        var arch = new Overlay { Kind = LayerKind.PointedArch, Height = 1 };
        ShapeCatalog.Resize(arch, 10, true);
        Assert.Equal(5, arch.Height);
        (arch.Rotation, arch.Width) = (1, 1);
        ShapeCatalog.Resize(arch, 12, false);
        Assert.Equal(6, arch.Width);
        var golden = new Overlay { Kind = LayerKind.GoldenRectangle };
        // 256 is refused with an error naming the size, and the golden rectangle's height stays 8.
        var error = Assert.Throws<InvalidOperationException>(() => ShapeCatalog.Resize(golden, 256, false));
        Assert.Equal((L10n.Get("error-shape-size-range", 256d), 8d), (error.Message, golden.Height));
    }

    [Fact]
    public void VolumeResizeRules()
    {
        var sphere = new Overlay { Kind = LayerKind.Sphere };
        VolumeCatalog.Resize(sphere, 3, 1);
        Assert.Equal(new Point(3, 3, 3), new Point(sphere.Width, sphere.Height, sphere.Span));
        var dome = new Overlay { Kind = LayerKind.Dome };
        // A sphere gets 3 on all three axes; a dome resized to 3 on axis 2 ends 6 by 6 by 3.
        VolumeCatalog.Resize(dome, 3, 2);
        Assert.Equal(new Point(6, 6, 3), new Point(dome.Width, dome.Height, dome.Span));
        // SliceIndex 1000 lies far past the last slice; with the ratio locked, width 16 scales
        // height 4 and span 2 by 2 to 8 and 4, and the index is clamped to SliceCount - 1.
        var box = new Overlay { Kind = LayerKind.Cuboid, Height = 4, Span = 2, SliceIndex = 1000 };
        ShapeSizing.Lock(box, true);
        VolumeCatalog.Resize(box, 16, 0);
        Assert.Equal(new Point(16, 8, 4), new Point(box.Width, box.Height, box.Span));
        Assert.Equal(VolumeCatalog.SliceCount(box) - 1, box.SliceIndex);
        // 300 throws error-volume-size and leaves width at 16.
        Assert.Equal(L10n.Get("error-volume-size"), Assert.Throws<InvalidOperationException>(() => VolumeCatalog.Resize(box, 300, 0)).Message);
        Assert.Equal(16, box.Width);
    }
}
