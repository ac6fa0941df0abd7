/*
 * Checks what reaches the renderer and the helpers that read the world: tint and culling, shader
 * rebuilds, array copies, measure guides, mesh sizes of each shape, construction and symmetry
 * checks, block and voxel reading, the performance HUD and image textures. Meshes runs a frame, a
 * tick and another frame so finished builds are drawn, then collects the MeshDraw records from the
 * render API. Uniforms such as layerColor, modelMatrix, opacity and pixelated tell which kind of
 * draw took place. The shape tests call ShapeMeshBuilder directly and measure the extent of the
 * returned positions.
 */
using ChiselGraph.Core;
using SkiaSharp;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Xunit;

namespace ChiselGraph.Tests;

public class WorldTests
{
    /// <summary>
    /// The tick between frames lets queued builds finish before the draws are read.
    /// </summary>
    static MeshDraw[] Meshes(Game game) { game.Run("frame\ntick 100\nframe"); return [.. game.Api.Render.Draws.OfType<MeshDraw>()]; }

    static string Error<T>(Action action) where T : Exception => Assert.Throws<T>(action).Message;
    /// <summary>
    /// Positions are packed as x, y, z, so axis 0 selects every third value starting at the first.
    /// </summary>
    static float[] Axis(float[] positions, int axis) => positions.Where((_, i) => i % 3 == axis).ToArray();
    /// <summary>
    /// Types one measure point at (x, 65, 0); point is 'a' or 'b'.
    /// </summary>
    static string Measure(char point, int x) => $"type measure-{point}0 {x}\ntype measure-{point}1 65\ntype measure-{point}2 0";

    /// <summary>
    /// A 2 × 2 × 2 cuboid with chiselled display, placed.
    /// </summary>
    static Game Cuboid() { var game = new Game().Add(LayerKind.Cuboid); game.Run("type width 2\ntype height 2\ntype span 2\nchoose display Chiseled"); return game.Place(); }

    /// <summary>
    /// Writes an undecodable a.png and a valid 6 × 4 b.png, then chooses b.png. The bad file is
    /// reported in chat.
    /// </summary>
    static Game WithImages()
    {
        var game = new Game();
        var folder = Path.Combine(game.Data, "ChiselGraph");
        File.WriteAllText(Path.Combine(folder, "a.png"), "not an image");
        using var bitmap = new SKBitmap(6, 4);
        File.WriteAllBytes(Path.Combine(folder, "b.png"), bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        game.Run("key chiselgraph-settings\nchoose image b.png");
        return game;
    }

    [Fact]
    public void LayerIsTintedByItsColourAndSkippedWithoutAnchorElsewhereOrAway()
    {
        // Colour FF0000 reaches the shader as (1, 0, 0). Nothing is drawn in another dimension,
        // 300 blocks away, or after the anchor is removed.
        using var game = new Game().Add(LayerKind.Rectangle);
        game.Run("type color FF0000");
        game.Place();
        Assert.Contains(Meshes(game), d => new Vec3f(1, 0, 0).Equals(d.Uniforms["layerColor"]));
        game.Run("at 0.5 65 -5 1");
        Assert.Empty(Meshes(game));
        game.Run("at 300 65 0 0");
        Assert.Empty(Meshes(game));
        game.Run("at 0.5 65 -5 0\nclick remove");
        Assert.Empty(Meshes(game));
    }

    [Fact]
    public void ShaderIsAMemoryProgramRebuiltOnReload()
    {
        // A shader reload disposes the old program and registers a new one, and drawing still
        // works.
        using var game = new Game().Add(LayerKind.Rectangle).Place();
        var first = game.Api.Shader.Programs["chiselgraph"];
        Assert.True(game.Api.Event.FireReloadShader());
        Assert.True(first.Disposed);
        Assert.NotSame(first, game.Api.Shader.Programs["chiselgraph"]);
        Assert.NotEmpty(Meshes(game));
    }

    [Fact]
    public void RepeatDrawsCopiesAlongTheMeasureUpToTheBudget()
    {
        using var game = new Game().Add(LayerKind.Rectangle).Place();
        // A at x 0 and B at x 20 with three copies: the translation x (modelMatrix[12]) steps by
        // 20 / 2 = 10.
        game.Run($"click tab-measures\nclick measure-guides\n{Measure('a', 0)}\n{Measure('b', 20)}\nclick array-repeat\ntype array-value 3");
        var x = Meshes(game).Select(d => ((float[])d.Uniforms["modelMatrix"])[12]).ToArray();
        Assert.Equal([10f, 10f], [x[1] - x[0], x[2] - x[1]]);
        // A thousand copies are cut to the draw budget, and the renderer reports the limit.
        game.Run("type array-value 1000");
        Assert.Equal(ArrayPlan.DrawBudget, Meshes(game).Length);
        Assert.True(game.Session.Renderer.ArrayLimited);
    }

    [Fact]
    public void MeasureGuideIsDrawnWhileGuidesAreOn()
    {
        using var game = new Game().Add(LayerKind.Rectangle).Place();
        game.Run("click tab-measures\n" + Measure('a', 0));
        // The guide is drawn in this colour only while guides are on; the click turns them off.
        var guide = new Vec3f(.88f, .82f, .64f);
        Assert.Contains(Meshes(game), d => guide.Equals(d.Uniforms["layerColor"]));
        game.Run("click measure-guides");
        Assert.DoesNotContain(Meshes(game), d => guide.Equals(d.Uniforms["layerColor"]));
    }

    [Theory]
    [InlineData(LayerKind.Cuboid)] [InlineData(LayerKind.Sphere)] [InlineData(LayerKind.Cylinder)] [InlineData(LayerKind.BarrelVault)]
    [InlineData(LayerKind.PointedVault)] [InlineData(LayerKind.GroinVault)]
    [InlineData(LayerKind.CloisterVault)] [InlineData(LayerKind.ArchBridge)] [InlineData(LayerKind.Arcade)] [InlineData(LayerKind.SpiralStair)]
    public void ShapeMeshesFollowWidthHeightAndSpan(LayerKind kind)
    {
        // Each shape is widened by 4 and each volume deepened by 2. Extents are compared with the
        // layer's sizes within −1.01 to +1.2.
        var layer = new LayerCollection().Add(kind);
        bool volume = VolumeCatalog.IsVolume(kind);
        ShapeCatalog.Resize(layer, layer.Width + 4, true);
        if (volume) VolumeCatalog.Resize(layer, layer.Span + 2, 2);
        double[] Size()
        {
            var meshes = ShapeMeshBuilder.Build(layer);
            // Cell positions are used when there are any, otherwise the outline.
            var p = (meshes.Cells.Indices.Length > 0 ? meshes.Cells : meshes.Outline).Positions;
            // Positions are scaled by width and height on the first two axes. The third axis is
            // scaled by 1, so it is compared with the span directly.
            return [.. new[] { layer.Width, layer.Height, 1 }.Select((scale, a) => (Axis(p, a).Max() - Axis(p, a).Min()) * scale)];
        }
        var size = Size();
        Assert.InRange(size[0], layer.Width - 1.01, layer.Width + 1.2);
        Assert.InRange(size[1], layer.Height - 1.01, layer.Height + 1.2);
        // Flat shapes must have a depth of at most .01.
        Assert.InRange(size[2], volume ? layer.Span - 1.01 : 0, volume ? layer.Span + 1.2 : .01);
        if (!volume) return;
        // A single slice of a volume is one block deep.
        layer.SliceOnly = true; layer.SliceIndex = 2;
        Assert.Equal(1, Size()[2], 3);
    }

    [Fact]
    public void SphereIsRoundAndDomeShrinksFromItsBase()
    {
        // Counts the cell positions of an 8 × 8 × 8 solid shape in blocks display, optionally one
        // slice only. A dome's span is 4.
        int Cells(LayerKind kind, int slice = -1)
        {
            var layer = new LayerCollection().Add(kind);
            (layer.Width, layer.Height, layer.Span, layer.Thickness, layer.Display) = (8, 8, kind == LayerKind.Dome ? 4 : 8, 0, ShapeDisplay.Blocks);
            (layer.SliceOnly, layer.SliceIndex) = (slice >= 0, Math.Max(slice, 0));
            return ShapeMeshBuilder.Build(layer).Cells.Positions.Length;
        }
        // A sphere meshes exactly like an ellipsoid of equal axes.
        Assert.Equal(Cells(LayerKind.Ellipsoid), Cells(LayerKind.Sphere));
        // Dome slices shrink from the base upward, and the top slice is not empty.
        var dome = Enumerable.Range(0, 4).Select(i => Cells(LayerKind.Dome, i)).ToArray();
        Assert.True(dome[0] > dome[3] && dome[3] > 0);
        Assert.Equal(dome.OrderDescending(), dome);
    }

    [Fact]
    public void SolidVolumeCellsOnlyShowOuterFaces()
    {
        // With thickness 0 the cuboid is solid, so no inner faces may appear.
        var layer = new LayerCollection().Add(LayerKind.Cuboid);
        layer.Thickness = 0;
        var p = ShapeMeshBuilder.Build(layer).Cells.Positions;
        float Bound(int axis, bool max) => max ? Axis(p, axis).Max() : Axis(p, axis).Min();
        // Each quad is 12 floats, four vertices of x, y, z. Face f tests axis f / 2 against its
        // maximum when f is odd and its minimum when f is even, and every vertex of the quad must
        // lie on one of these six bounds.
        for (int quad = 0; quad < p.Length; quad += 12)
            Assert.Contains(Enumerable.Range(0, 6), f => Enumerable.Range(0, 4).All(v => p[quad + v * 3 + f / 2] == Bound(f / 2, f % 2 == 1)));
    }

    [Fact]
    public void ConstructionCheckShowsMissingThenExcessBlocks()
    {
        using var game = Cuboid();
        string Status() => game.Session.Construction.Status(game.Layer.Id);
        // With the block at (0, 64, 0) cleared, the check reports 18 and 0. Draws of render kind 5
        // appear and none of kind 2.
        game.Run("block 0 64 0 air\nclick construction\ntick 300");
        Assert.Equal(L10n.Get("construction-result", 18, 0), Status());
        var draws = Meshes(game);
        Assert.Contains(draws, d => 5.Equals(d.RenderKind));
        Assert.DoesNotContain(draws, d => 2.Equals(d.RenderKind));
        // A stone at (0, 67, 0) raises the second count to 1.
        game.Run("block 0 67 0 stone\ntick 300");
        Assert.Equal(L10n.Get("construction-result", 18, 1), Status());
    }

    [Fact]
    public void ClientBlocksReadChiselledCuboidsAndClassifyBlocks()
    {
        using var game = new Game();
        // Chisels one box from (0, 0, 0) to (16, 8, 16) into the block at (3, 65, 3).
        game.Run("chisel 3 65 3 0 0 0 16 8 16");
        var blocks = new ClientBlocks(game.Api);
        // The box holds 16 × 8 × 16 = 2048 voxels.
        Assert.Equal(2048, blocks.Read(new(3, 65, 3, 0), true).Count);
        Assert.True(blocks.Read(new(3, 65, 3, 0), false).Full);
        Assert.True(blocks.Read(new(3, 66, 3, 0), true).Empty);
        // A block below the world reads as null.
        Assert.Null(blocks.Read(new(3, -1, 3, 0), true));
        // Snow layers, leaves by material and microblocks are grouped differently. A microblock
        // with snow material still counts as building.
        Assert.Equal(BlockGroup.Snow, ClientBlocks.Classify(new BlockSnowLayer()));
        Assert.Equal(BlockGroup.Vegetation, ClientBlocks.Classify(new Block { BlockMaterial = EnumBlockMaterial.Leaves }));
        Assert.Equal(BlockGroup.Building, ClientBlocks.Classify(new BlockMicroBlock { BlockMaterial = EnumBlockMaterial.Snow }));
        // 4097 cuboids are too many and are refused.
        var micro = new BlockEntityMicroBlock { VoxelCuboids = [.. new uint[4097]] };
        Assert.Equal(L10n.Get("error-voxel-count"), Error<InvalidDataException>(() => ClientBlocks.ReadMicroblock(micro)));
    }

    [Theory]
    [InlineData(12, 0, 0, 0, 16, 8, 16)]
    [InlineData(24, 0, 0, 0, 4, 4, 4, 8, 8, 8, 12, 12, 12)]
    public void ContoursAreTheEdgesOfTheVoxels(int edges, params int[] c)
    {
        // Each six numbers form one box. One box gives 12 edges, and two separate boxes give 24,
        // counted as six indices per edge.
        var boxes = c.Chunk(6).Select(b => new VoxelBox(b[0], b[1], b[2], b[3], b[4], b[5]));
        var surface = ChiselCubes.Surface(BlockVoxels.FromBoxes(boxes), new Point());
        Assert.Equal(edges, VoxelContours.Build(surface, out _, 100, true).Indices.Length / 6);
    }

    [Fact]
    public void SymmetryCountsMissingExcessAndMatchingBlocks()
    {
        // Blocks at x 3 and −5 around the axis give the counts 1, 1, 0. Adding x −3, the mirror of
        // 3, gives 0, 1, 1.
        using var game = new Game().Add(LayerKind.Axes).Place();
        string Status() => game.Session.Symmetry.Status(game.Layer.Id);
        game.Run("block 3 65 0 stone\nblock -5 65 0 stone\ntick 600");
        Assert.Equal(L10n.Get("symmetry-result", 1, 1, 0), Status());
        Assert.Contains(Meshes(game), d => new Vec3f(1, .62f, .22f).Equals(d.Uniforms["layerColor"]));
        game.Run("block -3 65 0 stone\ntick 300");
        Assert.Equal(L10n.Get("symmetry-result", 0, 1, 1), Status());
        // On a turned axis the distance marker of unmirrored leaves follows the vegetation slider.
        var focus = new Vec3f(1, .94f, .78f);
        // On a rotated axis with distance markers on, the marker of unmirrored leaves hides when
        // the vegetation opacity is 0, not when the snow opacity is.
        game.Run("click rotate\nclick symmetry-distances\nclick snow-opacity 0\nblock 0 65 3 leaves\ntick 600\naim 0 65 3 up\ntick 300");
        Assert.Contains(Meshes(game), d => focus.Equals(d.Uniforms["layerColor"]));
        game.Run("click snow-opacity 1\nclick vegetation-opacity 0\ntick 300");
        Assert.DoesNotContain(Meshes(game), d => focus.Equals(d.Uniforms["layerColor"]));
    }

    /// <summary>
    /// The status asks to place before anchoring, tells when markers are disabled or layers are
    /// hidden, and asks to place again after the layers are shown.
    /// </summary>
    [Fact]
    public void SymmetryStatusTellsPlaceDisabledAndHidden()
    {
        using var game = new Game().Add(LayerKind.Axes);
        string Status() => game.Session.Symmetry.Status(game.Layer.Id);
        Assert.Equal(L10n.Get("symmetry-place"), Status());
        game.Place().Run("click symmetry-markers");
        Assert.Equal(L10n.Get("symmetry-disabled"), Status());
        game.Run("click symmetry-markers\nkey chiselgraph-toggle");
        Assert.Equal(L10n.Get("symmetry-hidden"), Status());
        game.Run("key chiselgraph-toggle\ntick 300\nkey chiselgraph-place");
        Assert.Equal(L10n.Get("symmetry-place"), Status());
    }

    [Fact]
    public void SymmetryVolumeDrawsTheGuide()
    {
        using var game = new Game().Add(LayerKind.Axes).Place();
        // The volume guide is drawn at .22 of the layer's opacity, and only while the volume
        // option is on.
        var extent = (float)game.Layer.Opacity * .22f;
        Assert.DoesNotContain(Meshes(game), d => extent.Equals(d.Uniforms["opacity"]));
        game.Run("click symmetry-volume");
        Assert.Contains(Meshes(game), d => extent.Equals(d.Uniforms["opacity"]));
        // A layout cannot be built from a layer whose symmetry is off.
        game.Layer.Symmetry = SymmetryDirection.Off;
        Assert.Equal(L10n.Get("error-symmetry-source"), Error<InvalidOperationException>(() => new SymmetryLayout(game.Layer)));
    }

    [Fact]
    public void PerformanceHudShowsWhileAConstructionLayerIsOutOfRange()
    {
        // A construction layer 300 blocks away opens the performance HUD with the outside count.
        // Coming back in range closes it.
        using var game = Cuboid();
        game.Run("click construction\ntick 1000\nat 300 65 0\ntick 1000");
        Assert.Contains(L10n.Get("performance-outside", 0, 1), game.Text("stage"));
        game.Run("at 0.5 65 -5\ntick 1000");
        Assert.Empty(GuiDialog.Opened.OfType<PerformanceHud>());
    }

    [Fact]
    public void ChosenImageLoadsItsTextureAndBadImagesAreReported()
    {
        // The bad file is reported in chat while the good one loads at 6 × 4.
        using var game = WithImages();
        Assert.Contains("[ChiselGraph] " + L10n.Get("error-image-decode"), game.Api.ChatMessages);
        Assert.Equal(L10n.Get("image-loaded", "b.png", 6, 4), game.Status);
        Assert.Equal((6, 4), (game.Session.Renderer.ImageWidth, game.Session.Renderer.ImageHeight));
        // With a maximum texture size of 4, the reload fails with the GPU error and the previous 6
        // pixel width stays.
        game.Api.Render.MaxTextureSize = 4;
        game.Run("click reload");
        Assert.Equal(L10n.Get("error-image-gpu"), game.Status);
        Assert.Equal(6, game.Session.Renderer.ImageWidth);
    }

    [Fact]
    public void ImageFilesRejectBadNamesAndEmptyFiles()
    {
        // Refuses an empty name, a parent path, a backslash, a drive prefix and a non-png name. An
        // empty png is refused as having no bytes.
        var folder = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllBytes(Path.Combine(folder, "empty.png"), []);
        foreach (var name in new[] { "", "../a.png", "a\\b.png", "c:a.png", "a.gif" })
            Assert.Equal(L10n.Get("error-image-file"), Error<InvalidDataException>(() => ImageFiles.Read(folder, name)));
        Assert.Equal(L10n.Get("error-image-bytes"), Error<InvalidDataException>(() => ImageFiles.Read(folder, "empty.png")));
    }

    [Fact]
    public void PixelatedImageDrawsARasterTexture()
    {
        // Pixelation builds a separate 128 × 128 raster texture. It is polled for up to 40 × 25 ms
        // = 1 s.
        using var game = WithImages().Place();
        game.Run("click pixelate");
        var draw = Assert.Single(Meshes(game));
        // The raster is built on a worker.
        for (var i = 0; i < 40 && !1.Equals(draw.Uniforms["pixelated"]); i++) { Thread.Sleep(25); draw = Meshes(game)[0]; }
        Assert.Equal(1, draw.Uniforms["pixelated"]);
        var raster = LoadedTexture.ById((int)draw.Uniforms["imageTex"]);
        Assert.NotEqual(game.Session.Renderer.TextureId, raster.TextureId);
        Assert.Equal((128, 128), (raster.Width, raster.Height));
    }
}
