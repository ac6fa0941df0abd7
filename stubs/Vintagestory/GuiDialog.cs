// Stand-in for the Vintage Story game client (the game cannot be had here): written from the mod's calls only.
namespace Vintagestory.API.Client;

public abstract class GuiDialog
{
    static readonly List<GuiDialog> opened = new();
    /// <summary>Open dialogs and HUDs, in open order.</summary>
    public static IReadOnlyList<GuiDialog> Opened => opened.ToArray();
    protected ICoreClientAPI capi;
    public GuiComposer SingleComposer { get; set; }
    public abstract string ToggleKeyCombinationCode { get; }
    public virtual bool Focusable => true;

    public GuiDialog(ICoreClientAPI capi) => this.capi = capi;

    public virtual bool ShouldReceiveMouseEvents() => true;
    public virtual bool ShouldReceiveKeyboardEvents() => true;
    public bool IsOpened() => opened.Contains(this);

    public virtual bool TryOpen(bool withFocus = true)
    {
        if (IsOpened()) return false;
        opened.Add(this);
        return true;
    }

    public virtual bool TryClose()
    {
        if (!opened.Remove(this)) return false;
        OnGuiClosed();
        return true;
    }

    public virtual void OnGuiClosed() { }
    public virtual void Dispose() => SingleComposer?.Dispose();

    /// <summary>Keys go to the elements first; Escape or the dialog's own hotkey mapping then closes it.</summary>
    public virtual void OnKeyDown(KeyEvent args)
    {
        if (SingleComposer?.KeyDown(args) == true) return;
        var mapping = ToggleKeyCombinationCode is { } code ? capi.Input.GetHotKeyByCode(code)?.CurrentMapping : null;
        if (args.KeyCode != (int)GlKeys.Escape && (mapping == null || mapping.KeyCode != args.KeyCode || mapping.Alt != args.AltPressed ||
            mapping.Ctrl != args.CtrlPressed || mapping.Shift != args.ShiftPressed)) return;
        args.Handled = true;
        TryClose();
    }

    // Host hooks: the example routes the player's mouse, keys and frames through these.
    bool Mouse => IsOpened() && ShouldReceiveMouseEvents() && SingleComposer?.Composed == true;
    public bool MouseDown(int x, int y) => Mouse && SingleComposer.MouseDown(x, y);
    public bool MouseUp(int x, int y) => Mouse && SingleComposer.MouseUp(x, y);
    public bool MouseMove(int x, int y) => Mouse && SingleComposer.MouseMove(x, y);
    public bool MouseWheel(int x, int y, float delta) => Mouse && SingleComposer.MouseWheel(x, y, delta);

    public bool KeyDown(KeyEvent args)
    {
        if (IsOpened() && ShouldReceiveKeyboardEvents()) OnKeyDown(args);
        return args.Handled;
    }

    public void Render(float deltaTime)
    {
        if (IsOpened()) SingleComposer?.Render(deltaTime);
    }
}

public abstract class HudElement(ICoreClientAPI capi) : GuiDialog(capi)
{
    public override string ToggleKeyCombinationCode => null;
}
