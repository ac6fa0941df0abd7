/*
 * Drives the client-side mod system through its whole life. It covers loading before a world
 * exists, hotkey registration and migration, per-world sessions, leaving, dialog toggling, layout
 * files per world and player, corrupt and newer layouts, localization coverage and collection
 * validation. Most tests build a Game and pass newline-separated commands such as "key", "chat",
 * "click", "tick" and "leave" to Run, then check the status, the chat, the files on disk or the
 * session's collection. Expected text is always built through L10n.Get, so assertions follow the
 * English language file rather than fixed wording.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using ChiselGraph.Core;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Xunit;

namespace ChiselGraph.Tests;

public class LifecycleTests
{
    /// <summary>
    /// The order matters: Mappings returns mappings in this order, so expected arrays read
    /// settings, place, toggle.
    /// </summary>
    static readonly string[] Codes = ["chiselgraph-settings", "chiselgraph-place", "chiselgraph-toggle"];
    /// <summary>
    /// The default world and player are the ones a Game made without them writes to, as the save
    /// test shows by finding this file after a default session leaves.
    /// </summary>
    static string LayoutFile(string data, string world = "world", string player = "player")
        => Path.Combine(data, "ChiselGraph", "layouts", OverlayStore.WorldFile(world, player));
    /// <summary>
    /// True while any OverlayDialog is among the opened GUI dialogs.
    /// </summary>
    static bool DialogOpen => GuiDialog.Opened.OfType<OverlayDialog>().Any();
    /// <summary>
    /// Each code's current mapping as display text, for example "Alt + W".
    /// </summary>
    static string[] Mappings(ClientApi api) => Codes.Select(c => api.Input.GetHotKeyByCode(c).CurrentMapping.ToString()).ToArray();
    /// <summary>
    /// Runs the check, requires an InvalidDataException and compares its message with the localized
    /// text for the key and arguments.
    /// </summary>
    static void Fails(Action check, string key, params object[] args)
        => Assert.Equal(L10n.Get(key, args), Assert.Throws<InvalidDataException>(check).Message);

    /// <summary>
    /// Before any world is loaded, the system still registers its three hotkeys and the chat
    /// command, and both entry points answer with the world-not-loaded message.
    /// </summary>
    [Fact]
    public void LoadsOnTheClientAndAnswersBeforeTheWorld()
    {
        var (api, system) = (new ClientApi(), new ChiselGraphSystem());
        Assert.True(system.ShouldLoad(EnumAppSide.Client));
        system.StartClientSide(api);
        // Default mappings: settings on Alt + W, place on Shift + W, toggle on plain W.
        Assert.Equal(["Alt + W", "Shift + W", "W"], Mappings(api));
        Assert.Equal(L10n.Get("command-description"), api.ChatCommands.Commands["chiselgraph"].Description);
        Assert.True(api.Input.TriggerHotKey("chiselgraph-settings"));
        Assert.True(api.RunChatCommand("chiselgraph"));
        // Exactly two such messages: one from the settings hotkey and one from the chat command.
        Assert.Equal(2, api.ChatMessages.Count(m => m == "[ChiselGraph] " + L10n.Get("world-not-loaded")));
        system.Dispose();
    }

    /// <summary>
    /// Mappings are judged per code: Ctrl + G is replaced for settings and Alt + G for place, yet
    /// the same Ctrl + G is kept for toggle.
    /// </summary>
    [Fact]
    public void StartMovesOldDefaultHotkeysAndKeepsCustomOnes()
    {
        var api = new ClientApi();
        api.Input.RegisterHotKey(Codes[0], "", GlKeys.G, HotkeyType.CharacterControls, ctrlPressed: true);
        api.Input.RegisterHotKey(Codes[1], "", GlKeys.G, HotkeyType.CharacterControls, altPressed: true);
        api.Input.RegisterHotKey(Codes[2], "", GlKeys.G, HotkeyType.CharacterControls, ctrlPressed: true);
        new ChiselGraphSystem().StartClientSide(api);
        Assert.Equal(["Alt + W", "Shift + W", "Ctrl + G"], Mappings(api));
    }

    /// <summary>
    /// A default Game gets a session whose status names the place hotkey and a renderer registered
    /// as "chiselgraph".
    /// </summary>
    [Fact]
    public void StartsASessionPerWorldAndRefusesABlankWorldId()
    {
        using (var game = new Game())
        {
            Assert.Equal(L10n.Get("session-instructions", "Shift + W"), game.Status);
            Assert.Contains(game.Api.Event.Renderers, r => r.Name == "chiselgraph");
        }
        // A whitespace-only world id yields no session, a chat error wrapping the world-id message
        // and at least one logged error.
        using var blank = new Game(world: " ");
        Assert.Null(blank.Session);
        Assert.Contains("[ChiselGraph] " + L10n.Get("error-initialization", L10n.Get("error-world-id")), blank.Chat);
        Assert.NotEmpty(blank.Api.Logger.Errors);
    }

    /// <summary>
    /// Level finalize leaves the layer in place. Only "leave" ends the session, removes the
    /// renderer and writes a layout that contains the layer kind.
    /// </summary>
    [Fact]
    public void LeavingSavesAndEndsTheSession()
    {
        using var game = new Game().Add(LayerKind.Rectangle);
        game.Api.Event.FireLevelFinalize();
        Assert.Equal(LayerKind.Rectangle, game.Layer.Kind);
        game.Run("leave\nkey chiselgraph-settings");
        Assert.Null(game.Session);
        Assert.Empty(game.Api.Event.Renderers);
        Assert.Contains("Rectangle", File.ReadAllText(LayoutFile(game.Data)));
        // After leaving, the settings hotkey falls back to the world-not-loaded reply.
        Assert.EndsWith(L10n.Get("world-not-loaded"), game.Chat);
    }

    /// <summary>
    /// The settings hotkey, the chat command and Alt + W inside the dialog each toggle it. KeyDown
    /// returns true when the dialog handles the key.
    /// </summary>
    [Fact]
    public void HotkeyChatCommandAndDialogKeyToggleTheDialog()
    {
        using var game = new Game();
        game.Run("key chiselgraph-settings");
        Assert.True(DialogOpen);
        game.Run("key chiselgraph-settings");
        Assert.False(DialogOpen);
        game.Run("chat chiselgraph");
        Assert.True(DialogOpen);
        game.Run("chat chiselgraph");
        Assert.False(DialogOpen);
        game.Run("chat chiselgraph");
        Assert.True(GuiDialog.Opened.OfType<OverlayDialog>().Single().KeyDown(new KeyEvent { KeyCode = (int)GlKeys.W, AltPressed = true }));
        Assert.False(DialogOpen);
    }

    /// <summary>
    /// The place hotkey first needs an aimed block; with one but no layers it asks for a layer.
    /// </summary>
    [Fact]
    public void PlaceHotkeyAsksForATargetThenForALayer()
    {
        using var game = new Game();
        game.Run("aim none\nkey chiselgraph-place");
        Assert.Equal("[ChiselGraph] " + L10n.Get("place-target-first"), game.Api.ChatMessages.Last());
        // The default Game starts with one layer. Deleting it through the dialog and ticking lets
        // the removal apply before the hotkey is tried again.
        game.Run($"key chiselgraph-settings\nclick delete-{game.Layer.Id}\ntick 100\nkey chiselgraph-place");
        Assert.Empty(game.Session.Collection.Layers);
        Assert.Equal("[ChiselGraph] " + L10n.Get("place-add-first"), game.Api.ChatMessages.Last());
    }

    /// <summary>
    /// While layers are hidden, frames emit no mesh lines; showing them again brings back the kind
    /// 1 mesh.
    /// </summary>
    [Fact]
    public void ToggleHotkeyHidesAndShowsAllLayers()
    {
        using var game = new Game().Add(LayerKind.Rectangle).Place();
        Assert.Equal(96, game.Api.Event.Renderers.Single(r => r.Name == "chiselgraph").Renderer.RenderRange);
        game.Run("key chiselgraph-toggle\nframe\ntick 100");
        Assert.Equal(L10n.Get("collection-hidden"), game.Status);
        Assert.Contains(L10n.Get("layers-hidden"), game.Text("collection-label"));
        Assert.DoesNotContain("mesh kind", game.Run("frame"));
        game.Run("key chiselgraph-toggle\nframe\ntick 100");
        Assert.Equal(L10n.Get("collection-shown"), game.Status);
        Assert.Contains("mesh kind 1", game.Run("frame"));
    }

    /// <summary>
    /// Two layers come back on reload: the default one plus the placed rectangle, with its origin
    /// at the top centre of the stone block.
    /// </summary>
    [Fact]
    public void SavesLayersPerWorldAndPlayer()
    {
        string data;
        using (var game = new Game().Add(LayerKind.Rectangle).Place()) { data = game.Data; game.Run("leave"); }
        var file = LayoutFile(data);
        Assert.True(File.Exists(file));
        using (var again = new Game(data))
        {
            Assert.Equal(2, again.Session.Collection.Layers.Count);
            Assert.Equal(new Point(.5, 65, .5), again.Layer.WorldOrigin);
            // Saving over an existing layout keeps the previous file as ".bak".
            again.Run("key chiselgraph-toggle\nleave");
        }
        Assert.True(File.Exists(file + ".bak"));
        // Another player in the same world, or the same player in another world, starts with a
        // single unanchored layer and writes a separate file.
        foreach (var (world, player) in new[] { ("world", "other"), ("other", "player") })
        {
            using var other = new Game(data, world, player);
            Assert.Null(Assert.Single(other.Session.Collection.Layers).Anchor);
            other.Run("key chiselgraph-toggle\nleave");
            Assert.True(File.Exists(LayoutFile(data, world, player)));
        }
        // Three layout files in all; the ".bak" copy does not match "*.json".
        Assert.Equal(3, Directory.GetFiles(Path.GetDirectoryName(file)!, "*.json").Length);
    }

    /// <summary>
    /// An unparsable layout makes the session read-only, and edits followed by leave never
    /// overwrite or back up the file.
    /// </summary>
    [Fact]
    public void ACorruptLayoutWarnsAndStaysUntouched()
    {
        var data = Directory.CreateTempSubdirectory("chiselgraph").FullName;
        var file = LayoutFile(data);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, "{ broken");
        using var game = new Game(data).Add(LayerKind.Rectangle);
        Assert.True(game.Session.ReadOnly);
        // Passing "|" as the second argument and keeping the text before it checks the warning
        // without depending on the parser's error text.
        Assert.Contains("[ChiselGraph] " + L10n.Get("layout-unreadable", Path.GetFileName(file), "|").Split('|')[0], game.Chat);
        Assert.Contains(L10n.Get("read-only"), game.Text("status-full"));
        game.Run("key chiselgraph-toggle\nkey chiselgraph-settings\nleave");
        Assert.Equal("{ broken", File.ReadAllText(file));
        Assert.False(File.Exists(file + ".bak"));
    }

    /// <summary>
    /// An older schema version is migrated: the Axes layer gets the symmetry centre (.75, .875) and
    /// the version is raised to the current one. A version above the current one makes the session
    /// read-only and names that version in the status.
    /// </summary>
    [Fact]
    public void OlderLayoutsMigrateAndNewerOnesAreRefused()
    {
        var data = Directory.CreateTempSubdirectory("chiselgraph").FullName;
        var old = new LayerCollection();
        var axes = old.Add(LayerKind.Axes);
        (axes.Width, axes.Height, axes.AnchorPoint, old.Version) = (.5, .25, AnchorPoint.TopRight, LayerCollection.SchemaVersion - 1);
        Directory.CreateDirectory(Path.GetDirectoryName(LayoutFile(data))!);
        File.WriteAllText(LayoutFile(data), JsonSerializer.Serialize(old));
        using (var game = new Game(data))
        {
            Assert.False(game.Session.ReadOnly);
            Assert.Equal((.75, .875), (game.Layer.SymmetryCenterU, game.Layer.SymmetryCenterV));
            Assert.Equal(LayerCollection.SchemaVersion, game.Session.Collection.Version);
        }
        old.Version = LayerCollection.SchemaVersion + 1;
        File.WriteAllText(LayoutFile(data), JsonSerializer.Serialize(old));
        using var newer = new Game(data);
        Assert.True(newer.Session.ReadOnly);
        Assert.Contains(L10n.Get("layout-newer", old.Version), newer.Status);
    }

    /// <summary>
    /// Every English string formats completely, every literal key used in the sources exists, every
    /// enum value has a label, and bad translations fall back to English.
    /// </summary>
    [Fact]
    public void EveryStringResolvesAndTranslationsFallBackToEnglish()
    {
        using (var stream = typeof(L10n).Assembly.GetManifestResourceStream("ChiselGraph.lang.en.json")!)
            foreach (var (key, value) in JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!)
            {
                // Counts the arguments a string needs as its highest placeholder index plus one,
                // after dropping escaped "{{". For example "{0} of {2}" needs 3, and a string with
                // no placeholder needs 0.
                var count = Regex.Matches(value.Replace("{{", ""), @"\{(\d+)").Select(m => int.Parse(m.Groups[1].Value) + 1).DefaultIfEmpty(0).Max();
                // With 7 passed for each argument, no "{digit" may remain in the result.
                Assert.DoesNotMatch(@"\{\d", L10n.Get(key, Enumerable.Repeat<object>(7, count).ToArray()));
            }
        // Every literal key the sources ask for is in the English file.
        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "ChiselGraphCore"))) root = Path.GetDirectoryName(root)!;
        // Scans every .cs file under a "src" folder for literal keys passed to L10n.Get and
        // requires each to resolve to non-empty text with nine null arguments.
        foreach (var file in Directory.EnumerateFiles(root, "*.cs", SearchOption.AllDirectories).Where(f => f.Contains("/src/")))
            foreach (Match call in Regex.Matches(File.ReadAllText(file), @"L10n\.Get\(""([^""]+)""\s*[,)]"))
                Assert.NotEmpty(L10n.Get(call.Groups[1].Value, new object[9]));
        // Each value of the enum must have a non-empty label under the given group.
        static void Labels<T>(string group) where T : struct, Enum { foreach (var value in Enum.GetValues<T>()) Assert.NotEmpty(L10n.EnumLabel(group, value)); }
        Labels<LayerKind>("shape"); Labels<ShapeDisplay>("mode"); Labels<LayerFamily>("family"); Labels<AnchorPoint>("anchor");
        Labels<SymmetryDirection>("direction"); Labels<PlaneOrientation>("plane"); Labels<ArrayMode>("array-mode");
        var english = L10n.Get("layers-count", 3);
        try
        {
            // A translator that returns null, returns the key itself, or uses a placeholder beyond
            // the arguments given ({5} with one argument) must all yield the English text.
            foreach (var translate in new Func<string, string>[] { _ => null!, key => key, _ => "Ebenen {5}" })
            {
                L10n.Configure(translate);
                Assert.Equal(english, L10n.Get("layers-count", 3));
            }
            (Lang.CurrentLocale, Lang.AvailableLanguages["de"]) = ("de", "Deutsch");
            // Registering with a German locale still gives English here. Only an explicit
            // translator with a valid placeholder changes the output.
            Localization.Register();
            Assert.Equal(english, L10n.Get("layers-count", 3));
            L10n.Configure(_ => "Ebenen ({0})");
            Assert.Equal("Ebenen (3)", L10n.Get("layers-count", 3));
        }
        finally { L10n.Configure(null); Lang.CurrentLocale = null!; Lang.AvailableLanguages.Remove("de"); }
    }

    /// <summary>
    /// Validate rejects an invalid hex colour, the same layer listed twice, a version below the
    /// schema, and a SelectedId that matches no layer even when the list is empty. An empty
    /// SelectedId with no layers passes.
    /// </summary>
    [Fact]
    public void ValidationBoundsGiveTheirErrors()
    {
        // The dialog refuses a bad colour before it reaches the layer; a stored layout is checked here.
        var collection = new LayerCollection();
        // The sixth character is not a hex digit.
        collection.Add(LayerKind.Line).Color = "12345G";
        Fails(collection.Validate, "error-color-input");
        collection.Layers.Clear();
        var first = collection.Add(LayerKind.Rectangle);
        collection.Layers.Add(first);
        Fails(collection.Validate, "error-collection");
        collection.Layers.RemoveAt(1);
        collection.Version--;
        Fails(collection.Validate, "error-collection");
        collection.Version++;
        collection.SelectedId = "none";
        Fails(collection.Validate, "error-selection");
        collection.Layers.Clear();
        Fails(collection.Validate, "error-selection");
        collection.SelectedId = "";
        collection.Validate();
    }
}
