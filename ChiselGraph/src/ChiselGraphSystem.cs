/*
 * Registers hotkeys and a chat command on the client, then keeps one OverlaySession for each
 * loaded world. The session is built on LevelFinalize and torn down on LeaveWorld or when the mod
 * is disposed. Every hotkey and the command go through Run, which calls the session inside its
 * Guard, or prints a chat notice when no session exists.
 */
using ChiselGraph.Core;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace ChiselGraph;

public sealed class ChiselGraphSystem : ModSystem
{
    ICoreClientAPI api;
    OverlaySession session;

    public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Client;

    public override void StartClientSide(ICoreClientAPI api)
    {
        this.api = api;
        Localization.Register();
        OverlayHotkeys.Register(api.Input);
        api.Input.SetHotKeyHandler("chiselgraph-settings", _ => Run(session => session.ToggleDialog()));
        api.Input.SetHotKeyHandler("chiselgraph-place", _ => Run(session => session.PlaceTarget()));
        api.Input.SetHotKeyHandler("chiselgraph-toggle", _ => Run(session => session.ToggleVisibility()));
        api.ChatCommands.Create("chiselgraph")
            .WithDescription(L10n.Get("command-description"))
            .HandleWith(_ => { Run(session => session.ToggleDialog()); return TextCommandResult.Success(); });
        api.Event.LevelFinalize += Loaded;
        api.Event.LeaveWorld += Leaving;
    }

    bool Run(Action<OverlaySession> action)
    {
        if (session != null) session.Guard(() => action(session));
        else api?.ShowChatMessage("[ChiselGraph] " + L10n.Get("world-not-loaded"));
        // Always true, so each hotkey counts as handled even when no session exists.
        return true;
    }

    void Loaded()
    {
        // Disposes any earlier session first, so a repeated LevelFinalize never leaves two
        // sessions alive.
        Leaving();
        try
        {
            session = new OverlaySession(api);
        }
        catch (Exception error)
        {
            api.Logger.Error("[ChiselGraph] {0}", error);
            api.ShowChatMessage("[ChiselGraph] " + L10n.Get("error-initialization", error.Message));
        }
    }
    void Leaving()
    {
        var current = session;
        // The field is cleared before Dispose runs, so a Run call made during disposal finds no
        // session.
        session = null;
        current?.Dispose();
    }
    public override void Dispose()
    {
        Leaving();
        if (api != null)
        {
            api.Event.LevelFinalize -= Loaded;
            api.Event.LeaveWorld -= Leaving;
        }
        base.Dispose();
    }
}
