using System.Reflection;
using ChiselGraph.Core;
using ChiselGraph.Example;
using Vintagestory.API.Client;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ChiselGraph.Tests;

/// <summary>
/// The program as the example host joins it: ChiselGraphSystem on the stand-in client in a fresh
/// data folder, driven by the host's player commands.
/// </summary>
public sealed class Game : IDisposable
{
    public readonly string Data;
    public readonly StringWriter Output = new();
    public Host Host { get; private set; }

    public Game(string? data = null, string world = "world", string player = "player")
    {
        Data = data ?? Directory.CreateTempSubdirectory("chiselgraph").FullName;
        foreach (var dialog in GuiDialog.Opened) dialog.TryClose();
        Host = new Host(Output, Data, world, player);
    }

    public ClientApi Api => Host.Api;
    public OverlaySession Session => (OverlaySession)typeof(ChiselGraphSystem)
        .GetField("session", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Host.System)!;
    public Overlay Layer => Session.Overlay;
    public string Status => Session.Status;
    public string Chat => string.Join("\n", Api.ChatMessages);

    /// <summary>Runs player commands, one a line, and returns what they printed.</summary>
    public string Run(string script)
    {
        var start = Output.GetStringBuilder().Length;
        foreach (var line in script.Split('\n')) Host.Execute(line);
        return Output.ToString()[start..];
    }

    /// <summary>The open dialog's element with that key, described as `show` prints it.</summary>
    public string Text(string key) => GuiComposer.Describe(Host.Find(key).Element);

    /// <summary>Opens the dialog and adds a layer of that kind from the library.</summary>
    public Game Add(LayerKind kind)
    {
        if (!GuiDialog.Opened.OfType<OverlayDialog>().Any()) Run("key chiselgraph-settings");
        Run($"click add\ntype library-search {ShapeCatalog.Label(kind)}\nclick kind-{kind}");
        return this;
    }

    /// <summary>Stands the player beside block (0, 64, 0), aims at its top and places the layer.</summary>
    public Game Place(string face = "up") { Run($"at 0.5 65 -5\nblock 0 64 0 stone\naim 0 64 0 {face}\nkey chiselgraph-place\ntick 100"); return this; }

    public void Dispose() { Run("leave"); foreach (var dialog in GuiDialog.Opened) dialog.TryClose(); }
}
