// Stand-in for the Vintage Story game client (the game cannot be had here): written from the mod's calls only.
using Cairo;
using Vintagestory.API.Common;

namespace Vintagestory.API.Client;

/// <summary>Holds a dialog's elements by key, composes them onto one Cairo surface and routes mouse and keys to them.</summary>
public class GuiComposer
{
    internal readonly ICoreClientAPI Api;
    readonly List<GuiElement> elements = new();
    readonly Dictionary<string, GuiElement> keyed = new();
    readonly Stack<ElementBounds> parents = new();
    ElementBounds root, clip;
    LoadedTexture texture;
    GuiElement focused;
    public string DialogName;
    public bool Composed { get; private set; }
    public IReadOnlyDictionary<string, GuiElement> Elements => keyed;
    public ElementBounds Bounds => root;
    internal ElementBounds Parent => parents.Peek();

    GuiComposer(ICoreClientAPI api) => Api = api;

    public static GuiComposer CreateEmpty(ICoreClientAPI api)
    {
        ElementBounds.Api = api;
        return new GuiComposer(api);
    }

    /// <summary>
    /// Only the bounds and the parent stack are reset here, so elements added earlier stay; the
    /// game's Clear also drops and disposes its old elements.
    /// </summary>
    public GuiComposer Clear(ElementBounds bounds)
    {
        root = bounds;
        parents.Clear();
        parents.Push(bounds);
        return this;
    }

    public GuiComposer BeginChildElements(ElementBounds bounds) { Attach(bounds); parents.Push(bounds); return this; }
    public GuiComposer EndChildElements() { parents.Pop(); return this; }
    public GuiComposer BeginClip(ElementBounds bounds) { clip = bounds; return BeginChildElements(bounds); }
    public GuiComposer EndClip() { clip = null; return EndChildElements(); }

    void Attach(ElementBounds bounds)
    {
        if (bounds == Parent || bounds.ParentBounds != null) return;
        bounds.ParentBounds = Parent;
        Parent.ChildBounds.Add(bounds);
    }

    public GuiComposer AddInteractiveElement(GuiElement element, string key = null)
    {
        Attach(element.Bounds);
        if (clip != null) element.InsideClipBounds ??= clip;
        elements.Add(element);
        if (key != null) keyed[key] = element;
        return this;
    }

    public GuiElement GetElement(string key) => keyed.GetValueOrDefault(key);

    public GuiComposer Compose(bool focusFirst = true)
    {
        foreach (var element in elements) element.BeforeCalcBounds();
        root.CalcWorldBounds();
        using var surface = GuiElement.Surface(root);
        using var ctx = new Context(surface);
        foreach (var element in elements) { ctx.Save(); element.ComposeElements(ctx, surface); ctx.Restore(); }
        GuiElement.Upload(Api, surface, ref texture);
        Composed = true;
        if (focusFirst) Focus(elements.FirstOrDefault(e => e.Focusable));
        return this;
    }

    /// <summary>Paints the static texture, then every element's interactive part (tooltips last).</summary>
    public void Render(float deltaTime)
    {
        if (!Composed) return;
        Api.Render.Render2DTexturePremultipliedAlpha(texture.TextureId, root);
        foreach (var element in elements.OrderBy(e => e is GuiElementHoverText)) element.RenderInteractiveElements(deltaTime);
    }

    public void Dispose()
    {
        foreach (var element in elements) element.Dispose();
        texture?.Dispose();
        Composed = false;
    }

    void Focus(GuiElement element)
    {
        if (focused == element) return;
        focused?.OnFocusLost();
        focused = element;
        element?.OnFocusGained();
    }

    // Host hooks: the example drives the game's part through these.
    MouseEvent Mouse(int x, int y, EnumMouseButton button)
    {
        if (Api.Input is ClientInput input) (input.MouseX, input.MouseY) = (x, y);
        return new MouseEvent { X = x, Y = y, Button = button };
    }

    public bool MouseDown(int x, int y, EnumMouseButton button = EnumMouseButton.Left)
    {
        var args = Mouse(x, y, button);
        Focus(elements.LastOrDefault(e => e.Focusable && e.IsPositionInside(x, y)));
        foreach (var element in elements) { element.OnMouseDown(Api, args); if (args.Handled) break; }
        return args.Handled;
    }

    public bool MouseUp(int x, int y, EnumMouseButton button = EnumMouseButton.Left)
    {
        var args = Mouse(x, y, button);
        foreach (var element in elements) element.OnMouseUp(Api, args);
        return args.Handled;
    }

    public bool MouseMove(int x, int y)
    {
        var args = Mouse(x, y, EnumMouseButton.Left);
        foreach (var element in elements) element.OnMouseMove(Api, args);
        return args.Handled;
    }

    public bool MouseWheel(int x, int y, float delta)
    {
        Mouse(x, y, EnumMouseButton.Middle);
        var args = new MouseWheelEventArgs { deltaPrecise = delta };
        foreach (var element in elements) { element.OnMouseWheel(Api, args); if (args.IsHandled) break; }
        return args.IsHandled;
    }

    public bool KeyDown(KeyEvent args)
    {
        foreach (var element in elements) { element.OnKeyDown(Api, args); if (args.Handled) break; }
        return args.Handled;
    }

    /// <summary>A screen point on the element: at the fraction of its width (of its height for scrollbars), centred the other way.</summary>
    public static (int X, int Y) PointAt(GuiElement element, double fraction = 0.5)
    {
        var b = element.Bounds;
        double f = Math.Clamp(fraction, 0, 1), fx = element is GuiElementScrollbar ? .5 : f, fy = element is GuiElementScrollbar ? f : .5;
        return ((int)(b.renderX + Math.Min(b.OuterWidth - 1, b.OuterWidth * fx)), (int)(b.renderY + Math.Min(b.OuterHeight - 1, b.OuterHeight * fy)));
    }

    /// <summary>Mouse down, move and up at PointAt(element, fraction), routed as a player's click.</summary>
    public bool Click(GuiElement element, double fraction = 0.5)
    {
        var (x, y) = PointAt(element, fraction);
        bool down = MouseDown(x, y);
        MouseMove(x, y);
        return MouseUp(x, y) || down;
    }

    public bool Type(GuiElement element, string text)
    {
        if (element is not GuiElementTextInput input) return false;
        Focus(input);
        input.SetValue(text, true);
        return true;
    }

    public bool Choose(GuiElement element, string value)
    {
        if (element is not GuiElementDropDown dropDown) return false;
        Focus(dropDown);
        return dropDown.Choose(value);
    }

    public bool Wheel(GuiElement element, float delta)
    {
        var (x, y) = PointAt(element);
        return MouseWheel(x, y, delta);
    }

    /// <summary>Kind, then text or value, then state, for the example's show command.</summary>
    public static string Describe(GuiElement element) => element.GetType().Name + element switch
    {
        GuiElementTextButton b => $" \"{b.Text}\"" + (b.Visible ? "" : " hidden"),
        GuiElementToggleButton t => $" {t.icon}" + (t.On ? " on" : " off"),
        GuiElementSwitch s => s.On ? " on" : " off",
        GuiElementTextInput i => $" \"{i.Text}\"",
        GuiElementDropDown d => $" {d.SelectedValue} \"{d.SelectedName}\" ({d.SelectedIndex + 1} of {d.Values.Length})",
        GuiElementScrollbar s => $" at {s.CurrentYPosition:0.#}",
        GuiElementDynamicText t => $" \"{t.Text}\"",
        GuiElementHoverText h => $" \"{h.Text}\"",
        GuiElementStaticText t => $" \"{t.Text}\"",
        GuiElementContainer c => $" {c.Elements.Count} elements",
        _ => ""
    } + (element is GuiElementControl { Enabled: false } ? " disabled" : "") + (element.HasFocus ? " focused" : "");
}

public static class GuiComposerHelpers
{
    /// <summary>
    /// withTitleBar is ignored in this stub; the game passes it to the background so the shading
    /// leaves room for the title bar.
    /// </summary>
    public static GuiComposer AddShadedDialogBG(this GuiComposer composer, ElementBounds bounds, bool withTitleBar, double strokeWidth, float alpha) =>
        composer.AddInteractiveElement(new GuiElementDialogBackground(composer.Api, bounds, strokeWidth, alpha));
    public static GuiComposer AddDialogTitleBar(this GuiComposer composer, string text, Action onClose, CairoFont font) =>
        composer.AddInteractiveElement(new GuiElementDialogTitleBar(composer.Api, text, onClose, font, composer.Parent));
    public static GuiComposer AddStaticCustomDraw(this GuiComposer composer, ElementBounds bounds, DrawDelegateWithBounds draw) =>
        composer.AddInteractiveElement(new GuiElementCustomDraw(composer.Api, bounds, draw));
    public static GuiComposer AddStaticText(this GuiComposer composer, string text, CairoFont font, ElementBounds bounds) =>
        composer.AddInteractiveElement(new GuiElementStaticText(composer.Api, text, font.Orientation, bounds, font));
    public static GuiComposer AddDynamicText(this GuiComposer composer, string text, CairoFont font, ElementBounds bounds, string key) =>
        composer.AddInteractiveElement(new GuiElementDynamicText(composer.Api, text, font, bounds), key);
    public static GuiComposer AddHoverText(this GuiComposer composer, string text, CairoFont font, int width, ElementBounds bounds, string key = null) =>
        composer.AddInteractiveElement(new GuiElementHoverText(composer.Api, text, font, width, bounds), key);
    public static GuiComposer AddTextInput(this GuiComposer composer, ElementBounds bounds, Action<string> onChanged, CairoFont font, string key) =>
        composer.AddInteractiveElement(new GuiElementTextInput(composer.Api, bounds, onChanged, font), key);
    public static GuiComposer AddDropDown(this GuiComposer composer, string[] values, string[] names, int selectedIndex,
        SelectionChangedDelegate onChanged, ElementBounds bounds, CairoFont font, string key) =>
        composer.AddInteractiveElement(new GuiElementDropDown(composer.Api, values, names, selectedIndex, onChanged, bounds, font), key);

    public static GuiElementTextButton GetButton(this GuiComposer composer, string key) => composer.GetElement(key) as GuiElementTextButton;
    public static GuiElementSwitch GetSwitch(this GuiComposer composer, string key) => composer.GetElement(key) as GuiElementSwitch;
    public static GuiElementTextInput GetTextInput(this GuiComposer composer, string key) => composer.GetElement(key) as GuiElementTextInput;
    public static GuiElementDynamicText GetDynamicText(this GuiComposer composer, string key) => composer.GetElement(key) as GuiElementDynamicText;
    public static GuiElementHoverText GetHoverText(this GuiComposer composer, string key) => composer.GetElement(key) as GuiElementHoverText;
    public static GuiElementDropDown GetDropDown(this GuiComposer composer, string key) => composer.GetElement(key) as GuiElementDropDown;
}
