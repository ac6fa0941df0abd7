/*
 * Exercises the overlay dialog end to end: each test builds a Game, opens the dialog with the
 * chiselgraph-settings key, adds layers and runs scripted clicks, typing, wheel and key events. It
 * then checks the layer collection, the status line, chat and the text of named elements. A new
 * game starts with one Image layer, so Open with kinds gives Image followed by those kinds, with
 * the last one selected. Dialog finds the single open OverlayDialog, Texts reads its composer's
 * static texts, Rows describes a container's children, and Has tells whether a key is currently
 * composed.
 */
using System.Reflection;
using ChiselGraph.Core;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Xunit;

namespace ChiselGraph.Tests;

public class DialogTests
{
    static OverlayDialog? Dialog => GuiDialog.Opened.OfType<OverlayDialog>().SingleOrDefault();
    /// <summary>
    /// Reads GuiComposer's private elements list by reflection, so renaming that field breaks every
    /// caller; Dialog must be open or the null-forgiving access throws.
    /// </summary>
    static IEnumerable<string> Texts() => ((List<GuiElement>)typeof(GuiComposer)
        .GetField("elements", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Dialog!.SingleComposer)!)
        .OfType<GuiElementStaticText>().Select(t => t.Text);
    static string[] Rows(Game game, string list = "layer-list") =>
        ((GuiElementContainer)game.Host.Find(list).Element).Elements.Select(GuiComposer.Describe).ToArray();
    static string Names(Game game) => string.Join(",", game.Session.Collection.Layers.Select(l => l.Name));
    /// <summary>
    /// Find throwing KeyNotFoundException is taken to mean the key is not composed; any other
    /// exception still fails the test.
    /// </summary>
    static bool Has(Game game, string key) { try { game.Host.Find(key); return true; } catch (KeyNotFoundException) { return false; } }

    static Game Open(params LayerKind[] kinds)
    {
        var game = new Game();
        game.Run("key chiselgraph-settings");
        foreach (var kind in kinds) game.Add(kind);
        return game;
    }

    [Fact]
    public void EscapeClosesTheDialogAndSaves()
    {
        using var game = Open();
        // Escape closes the dialog and writes exactly one layout JSON file that holds the typed
        // name.
        game.Run("type name Plan A\npress Escape");
        Assert.Null(Dialog);
        var file = Directory.GetFiles(Path.Combine(game.Data, "ChiselGraph", "layouts"), "*.json").Single();
        Assert.Contains("\"Plan A\"", File.ReadAllText(file));
    }

    [Fact]
    public void BuildRefusesBadScales()
    {
        using var game = new Game();
        try
        {
            // GUIScale is static and shared by all tests, so the finally block puts it back to 1
            // whatever fails.
            RuntimeEnv.GUIScale = 12;
            game.Run("key chiselgraph-settings");
            Assert.Contains(L10n.Get("error-ui-scale"), game.Chat);
            RuntimeEnv.GUIScale = 1;
            // A 300 by 200 screen is too small, so this open also only posts an error to chat.
            game.Api.Render.Screen = new Cairo.ImageSurface(Cairo.Format.Argb32, 300, 200);
            game.Run("key chiselgraph-settings");
            Assert.Contains(L10n.Get("error-ui-small"), game.Chat);
            Assert.Null(Dialog);
        }
        finally { RuntimeEnv.GUIScale = 1; }
    }

    [Theory]
    [InlineData(LayerKind.Image, "tab-image")]
    [InlineData(LayerKind.Cube, "tab-volume")]
    [InlineData(LayerKind.Axes, "tab-symmetry")]
    [InlineData(LayerKind.Circle, "tab-shape")]
    public void ContentTabIsNamedByKind(LayerKind kind, string label)
    {
        // The Image case adds nothing because the game already starts with an Image layer.
        using var game = kind == LayerKind.Image ? Open() : Open(kind);
        Assert.Contains($"\"{L10n.Get(label)}\"", game.Text("tab-content"));
    }

    [Fact]
    public void TabsSwitchTheirContent()
    {
        using var game = Open();
        game.Run("click tab-measures");
        Assert.True(Has(game, "measure-pick"));
        game.Run("click tab-placement");
        Assert.True(Has(game, "anchor"));
        game.Run("click tab-performance");
        Assert.False(Has(game, "name"));
        game.Run("click tab-layers\nclick tab-content");
        Assert.True(Has(game, "smooth"));
        // Deleting the only layer shows the empty hints. Undo brings it back, and the name input's
        // description reads Image once its 21-character prefix and closing quote are cut off.
        game.Run($"click delete-{game.Layer.Id}");
        Assert.Contains(L10n.Get("empty-add"), Texts());
        Assert.Contains(L10n.Get("empty-undo"), Texts());
        game.Run("click undo-delete");
        Assert.Equal("Image", game.Text("name")[21..^1]);
    }

    [Fact]
    public void ListShowsAWindowOfRowsAndScrolls()
    {
        // Eight layers with Ramp selected: the list shows a window that ends at the selection, so
        // the first row is not composed.
        using var game = Open(LayerKind.Cube, LayerKind.Line, LayerKind.Axes, LayerKind.Circle, LayerKind.Square, LayerKind.Cone, LayerKind.Ramp);
        var layers = game.Session.Collection.Layers;
        Assert.Contains("\"Layers (8)\"", game.Text("collection-label"));
        Assert.Contains("\"› Ramp\"", game.Text("select-" + layers[7].Id));
        Assert.False(Has(game, "select-" + layers[0].Id));
        // Wheel on the name field does not move the list; wheel on layer-scroll moves the window
        // to the top and hides the last row.
        game.Run("wheel name 10");
        Assert.False(Has(game, "select-" + layers[0].Id));
        game.Run("wheel layer-scroll 10");
        Assert.Contains("\"Image\"", game.Text("select-" + layers[0].Id));
        Assert.False(Has(game, "select-" + layers[7].Id));
        // Cutting the 22-character prefix and closing quote from each static text leaves five
        // distinct labels, and a dynamic text shows 35 %.
        Assert.Equal(["IMG", "3D", "A/B", "SYM", "2D"], Rows(game).Where(t => t.StartsWith("GuiElementStaticText"))
            .Select(t => t[22..^1]).Distinct());
        Assert.Contains("GuiElementDynamicText \"35 %\"", Rows(game));
        // Hiding the first layer keeps its row in the list.
        game.Run($"click eye-{layers[0].Id}");
        Assert.True(Has(game, "select-" + layers[0].Id));
        game.Run($"click select-{layers[1].Id}");
        Assert.Same(layers[1], game.Layer);
        game.Run("key chiselgraph-toggle");
        Assert.Contains(L10n.Get("layers-hidden"), game.Text("collection-label"));
    }

    [Fact]
    public void TogglesDeletesAndRestoresRows()
    {
        using var game = Open(LayerKind.Circle, LayerKind.Square);
        var (image, circle) = (game.Session.Collection.Layers[0], game.Session.Collection.Layers[1]);
        game.Run($"click eye-{image.Id}");
        Assert.False(image.Visible);
        Assert.Contains("chiselgraph-hidden", game.Text("eye-" + image.Id));
        // Deleting a layer that is not selected leaves Image selected; undo puts Circle back at
        // its old index, selects it and disables undo.
        game.Run($"click select-{image.Id}\nclick delete-{circle.Id}");
        Assert.Equal(L10n.Get("layer-deleted"), game.Status);
        Assert.Equal("Image,Square", Names(game));
        Assert.Same(image, game.Layer);
        game.Run("click undo-delete");
        Assert.Equal(L10n.Get("layer-restored"), game.Status);
        Assert.Equal("Image,Circle,Square", Names(game));
        Assert.Same(circle, game.Layer);
        Assert.Contains("disabled", game.Text("undo-delete"));
    }

    [Fact]
    public void UndoKeepsOnlyTheLastDelete()
    {
        using var game = Open(LayerKind.Circle, LayerKind.Square);
        var layers = game.Session.Collection.Layers.ToArray();
        // The array is a snapshot of Image, Circle and Square: deleting Image and then Square and
        // undoing restores only Square.
        game.Run($"click delete-{layers[0].Id}\nclick delete-{layers[2].Id}\nclick undo-delete");
        Assert.Equal("Circle,Square", Names(game));
        Assert.Contains("disabled", game.Text("undo-delete"));
    }

    [Fact]
    public void MovesTheSelectedLayer()
    {
        using var game = Open(LayerKind.Circle, LayerKind.Square);
        // Square, selected as the last one added, climbs one place per click until move-up is
        // disabled at the top; two move-down clicks return it to the bottom.
        game.Run("click move-up");
        Assert.Equal("Image,Square,Circle", Names(game));
        game.Run("click move-up");
        Assert.Equal("Square,Image,Circle", Names(game));
        Assert.Contains("disabled", game.Text("move-up"));
        game.Run("click move-down\nclick move-down");
        Assert.Equal("Image,Circle,Square", Names(game));
        Assert.Contains("disabled", game.Text("move-down"));
    }

    [Fact]
    public void DuplicatesAfterTheOriginal()
    {
        using var game = Open(LayerKind.Circle);
        var layers = game.Session.Collection.Layers;
        // The copy of a 60-character name is the copy-name pattern over its first 48 characters;
        // the copy lands right after the original and is selected with a new Id.
        game.Run($"click select-{layers[0].Id}\ntype name {new string('n', 60)}\nclick duplicate");
        Assert.Equal(L10n.Get("duplicate-created"), game.Status);
        Assert.Equal(L10n.Get("layer-copy-name", new string('n', 48)) + ",Circle", string.Join(",", layers.Skip(1).Select(l => l.Name)));
        Assert.NotEqual(layers[0].Id, game.Layer.Id);
        Assert.Equal(L10n.Get("error-duplicate-selection"), Assert.Throws<InvalidOperationException>(new LayerCollection().Duplicate).Message);
    }

    [Fact]
    public void RenamesAndRejectsBadNames()
    {
        using var game = Open();
        game.Run("type name Tower");
        Assert.Contains("\"› Tower\"", game.Text("select-" + game.Layer.Id));
        // Blank names, names with a tab and 61-character names are refused, so the name stays
        // Tower.
        foreach (var bad in new[] { "  ", "a\tb", new string('n', 61) })
        {
            game.Run("type name " + bad);
            Assert.Equal(L10n.Get("error-name"), game.Status);
        }
        Assert.Equal("Tower", game.Layer.Name);
    }

    [Fact]
    public void VisibleSwitchHidesTheLayer()
    {
        using var game = new Game().Add(LayerKind.Rectangle).Place();
        game.Run("click visible");
        Assert.False(game.Layer.Visible);
        Assert.Contains("chiselgraph-hidden", game.Text("eye-" + game.Layer.Id));
        // A hidden layer gives no mesh draws over two frames with a tick between them.
        Assert.DoesNotContain("mesh kind", game.Run("frame\ntick 100\nframe"));
    }

    [Fact]
    public void OpacityAndColorReachTheShader()
    {
        using var game = new Game().Add(LayerKind.Rectangle).Place();
        game.Run("click opacity 0.5\ntype color #a1b2c3\nframe\ntick 100\nframe");
        Assert.Equal("A1B2C3", game.Layer.Color);
        Assert.InRange(game.Layer.Opacity, .45, .55);
        // The kind-1 mesh draw carries the colour as channel/255 floats, for example A1 = 161
        // gives 161/255, and the opacity as a float.
        var draw = game.Api.Render.Draws.OfType<MeshDraw>().First(d => d.RenderKind is 1);
        Assert.Equal(new Vec3f(0xA1 / 255f, 0xB2 / 255f, 0xC3 / 255f), draw.Uniforms["layerColor"]);
        Assert.Equal((float)game.Layer.Opacity, draw.Uniforms["opacity"]);
        // Five digits, non-hex letters and seven digits are all refused, keeping A1B2C3.
        foreach (var bad in new[] { "12345", "GGGGGG", "#1234567" })
        {
            game.Run("type color " + bad);
            Assert.Equal(L10n.Get("error-color-input"), game.Status);
        }
        Assert.Equal("A1B2C3", game.Layer.Color);
    }

    [Fact]
    public void DetachStopsRendering()
    {
        using var game = new Game().Add(LayerKind.Rectangle).Place();
        // Repeat is set first so the test can see remove clear it along with Anchor and
        // WorldOrigin.
        game.Layer.Measure = game.Layer.Measure with { Repeat = true };
        game.Run("click remove");
        Assert.Equal(L10n.Get("detached"), game.Status);
        Assert.Equal((null, null, false), (game.Layer.Anchor, game.Layer.WorldOrigin, game.Layer.Measure.Repeat));
        Assert.DoesNotContain("mesh kind", game.Run("frame\ntick 100\nframe"));
    }

    [Fact]
    public void PlaceButtonDependsOnTabAndKind()
    {
        using var game = Open(LayerKind.Rectangle);
        var key = game.Session.PlaceKey;
        // For a shape, place closes the dialog and posts help naming the key and the selected-face
        // plane, without starting a pick.
        Assert.Contains(L10n.Get("place-button", key), game.Text("place"));
        game.Run("click place");
        Assert.Null(Dialog);
        Assert.Contains(L10n.Get("place-help", key, L10n.Get("plane-selectedface")), game.Chat);
        Assert.False(game.Session.Picking.Active);
        // On the measures tab the same button starts picking point A; for a Line it starts picking
        // the origin and closes the dialog.
        game.Run("key chiselgraph-settings\nclick tab-measures");
        Assert.Contains(L10n.Get("measure-pick"), game.Text("place"));
        game.Run("click place");
        Assert.Contains(L10n.Get("measure-pick-a"), game.Text("stage"));
        game.Run("press Escape");
        game.Add(LayerKind.Line);
        Assert.Contains(L10n.Get("pick-start"), game.Text("place"));
        game.Run("click place");
        Assert.Null(Dialog);
        Assert.Contains(L10n.Get("pick-origin"), game.Text("stage"));
    }

    [Fact]
    public void LibrarySearchesCollapsesAndScrolls()
    {
        using var game = Open();
        game.Run("click add");
        // CloisterVault is not composed until the list is scrolled by -30.
        Assert.False(Has(game, "kind-CloisterVault"));
        game.Run("wheel library-scroll -30");
        Assert.True(Has(game, "kind-CloisterVault"));
        // Search ignores case and the accent: ÁRCH finds RoundArch and drops Rectangle.
        game.Run("type library-search ÁRCH");
        Assert.True(Has(game, "kind-RoundArch"));
        Assert.False(Has(game, "kind-Rectangle"));
        // The family header collapses on the first click and expands on the second.
        game.Run("click family-Arches");
        Assert.False(Has(game, "kind-RoundArch"));
        game.Run("click family-Arches");
        Assert.True(Has(game, "kind-RoundArch"));
        game.Run("type library-search zzz");
        Assert.Contains(L10n.Get("library-empty"), Rows(game, "library-list").Single());
        // After cancel, the first add opens the library and the second closes it.
        game.Run("click library-cancel\nclick add\nclick add");
        Assert.False(Has(game, "library-search"));
    }

    [Fact]
    public void AddingAKindSetsItsDefaults()
    {
        using var game = Open(LayerKind.Rectangle);
        // Defaults per kind: Rectangle 8 by 8 by 1, Cube Blocks and horizontal, PointedVault
        // vertical south, Axes 32 by 16 with thickness 0, and Line (8, 0, 0).
        Assert.Equal((8, 8, 1.0), (game.Layer.Width, game.Layer.Height, game.Layer.Thickness));
        game.Add(LayerKind.Cube);
        Assert.Equal((ShapeDisplay.Blocks, PlaneOrientation.Horizontal), (game.Layer.Display, game.Layer.Orientation));
        game.Add(LayerKind.PointedVault);
        Assert.Equal(PlaneOrientation.VerticalSouth, game.Layer.Orientation);
        game.Add(LayerKind.Axes);
        Assert.Equal((32, 16, 0.0), (game.Layer.Width, game.Layer.Height, game.Layer.Thickness));
        game.Add(LayerKind.Line);
        Assert.Equal(new Point(8, 0, 0), game.Layer.LineVector);
        Assert.Equal("Image,Rectangle,Cube,Pointed vault,Symmetry axes,Line", Names(game));
    }
}
