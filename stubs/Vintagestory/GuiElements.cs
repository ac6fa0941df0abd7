// Stand-in for the Vintage Story game client (the game cannot be had here): written from the mod's calls only.
using Cairo;
using Vintagestory.API.Common;

namespace Vintagestory.API.Client;

public class GuiElementTextButton(ICoreClientAPI capi, string text, CairoFont font, CairoFont hoverFont,
    ActionConsumable onClick, ElementBounds bounds, EnumButtonStyle style) : GuiElementControl(capi, bounds)
{
    LoadedTexture normal, hover;
    bool pressed;
    public string Text { get; set; } = text;
    public bool Visible = true;

    public void SetOrientation(EnumTextOrientation orientation) => font.Orientation = hoverFont.Orientation = orientation;
    public override void ComposeElements(Context ctx, ImageSurface surface) { Draw(ref normal, font); Draw(ref hover, hoverFont); }

    void Draw(ref LoadedTexture texture, CairoFont face)
    {
        using var s = Surface(Bounds);
        using var c = new Context(s);
        // Normal style is only a flat colour fill here, not the game's own button look.
        if (style == EnumButtonStyle.Normal) { c.SetSourceRGBA(0.22, 0.2, 0.16, 1); c.Paint(); }
        DrawText(c, face, Text, face.Orientation, scaled(4), 0, s.Width - scaled(8), s.Height, true);
        generateTexture(s, ref texture);
    }

    public override void RenderInteractiveElements(float deltaTime)
    {
        if (Visible) Show(Enabled && (HasFocus || IsPositionInside(api.Input.MouseX, api.Input.MouseY)) ? hover : normal);
    }

    public override void OnMouseDownOnElement(ICoreClientAPI capi, MouseEvent args) { if (Enabled && Visible) pressed = args.Handled = true; }

    public override void OnMouseUp(ICoreClientAPI capi, MouseEvent args)
    {
        if (pressed && Enabled && Visible && IsPositionInside(args.X, args.Y)) args.Handled = onClick?.Invoke() ?? true;
        pressed = false;
    }

    public override void Dispose() { normal?.Dispose(); hover?.Dispose(); }
}

public class GuiElementToggleButton(ICoreClientAPI capi, string icon, string text, CairoFont font,
    Action<bool> onToggled, ElementBounds bounds) : GuiElementControl(capi, bounds)
{
    LoadedTexture texture;
    public bool On;
    public string icon = icon, Text = text;

    public override void OnMouseDownOnElement(ICoreClientAPI capi, MouseEvent args)
    {
        if (!Enabled) return;
        args.Handled = true;
        On = !On;
        onToggled?.Invoke(On);
    }

    public override void ComposeElements(Context ctx, ImageSurface surface)
    {
        using var s = Surface(Bounds);
        using var c = new Context(s);
        if (icon != null) api.Gui.Icons.DrawIcon(c, icon, 0, 0, s.Height, s.Height, font.Color);
        DrawText(c, font, Text, EnumTextOrientation.Left, s.Height, 0, s.Width - s.Height, s.Height, true);
        generateTexture(s, ref texture);
    }

    public override void RenderInteractiveElements(float deltaTime) => Show(texture);
    public override void Dispose() => texture?.Dispose();
}

public class GuiElementSwitch(ICoreClientAPI capi, Action<bool> onToggled, ElementBounds bounds, double size, double padding)
    : GuiElementControl(capi, bounds)
{
    LoadedTexture check;
    public bool On;

    public void SetValue(bool on) => On = on;
    void Toggle() { On = !On; onToggled?.Invoke(On); }
    public override void OnMouseDownOnElement(ICoreClientAPI capi, MouseEvent args) { if (!Enabled) return; args.Handled = true; Toggle(); }

    public override void OnKeyDown(ICoreClientAPI capi, KeyEvent args)
    {
        if (!HasFocus || args.KeyCode != (int)GlKeys.Enter) return;
        args.Handled = true;
        Toggle();
    }

    public override void ComposeElements(Context ctx, ImageSurface surface)
    {
        double side = Math.Min(scaled(size), Bounds.OuterWidth), inset = scaled(padding);
        ctx.SetSourceRGBA(0.5, 0.45, 0.38, 1);
        ctx.LineWidth = 1;
        ctx.Rectangle(Bounds.bgDrawX + .5, Bounds.bgDrawY + .5, side - 1, side - 1);
        ctx.Stroke();
        using var s = Surface(Bounds);
        using var c = new Context(s);
        c.SetSourceRGBA(0.7, 0.63, 0.46, 1);
        c.Rectangle(inset, inset, Math.Max(1, side - 2 * inset), Math.Max(1, side - 2 * inset));
        c.Fill();
        generateTexture(s, ref check);
    }

    public override void RenderInteractiveElements(float deltaTime) { if (On) Show(check); }
    public override void Dispose() => check?.Dispose();
}

/// <summary>Vertical bar; CurrentYPosition is the scrolled distance, from 0 to total minus visible height.</summary>
public class GuiElementScrollbar(ICoreClientAPI capi, Action<float> onNewValue, ElementBounds bounds) : GuiElementControl(capi, bounds)
{
    protected float totalHeight = 1, visibleHeight = 1, currentHandleHeight;
    protected LoadedTexture handleTexture;
    bool dragging;
    float position;
    float Range => Math.Max(0, totalHeight - visibleHeight);
    double Track => Math.Max(0, Bounds.InnerHeight - currentHandleHeight);
    public float CurrentYPosition { get => position; set => position = Math.Clamp(value, 0, Range); }

    public void SetHeights(float visible, float total)
    {
        visibleHeight = visible;
        totalHeight = total;
        currentHandleHeight = (float)Math.Clamp(Bounds.InnerHeight * visible / Math.Max(1, Math.Max(total, visible)),
            Math.Min(scaled(10), Bounds.InnerHeight), Bounds.InnerHeight);
        CurrentYPosition = position;
        if (Bounds.Initialized) RecomposeHandle();
    }

    public void TriggerChanged() => onNewValue?.Invoke(CurrentYPosition);

    public virtual void RecomposeHandle()
    {
        using var s = new ImageSurface(Format.Argb32, Math.Max(1, (int)Bounds.InnerWidth), Math.Max(1, (int)currentHandleHeight));
        using var c = new Context(s);
        c.SetSourceRGBA(0.5, 0.45, 0.38, 1);
        c.Paint();
        generateTexture(s, ref handleTexture);
    }

    public override void ComposeElements(Context ctx, ImageSurface surface)
    {
        ctx.SetSourceRGBA(0, 0, 0, 0.3);
        ctx.Rectangle(Bounds.drawX, Bounds.drawY, Bounds.InnerWidth, Bounds.InnerHeight);
        ctx.Fill();
        RecomposeHandle();
    }

    public override void RenderInteractiveElements(float deltaTime)
    {
        if (handleTexture != null) api.Render.Render2DTexturePremultipliedAlpha(handleTexture.TextureId, Bounds.renderX + Bounds.absPaddingX,
            Bounds.renderY + Bounds.absPaddingY + (Range == 0 ? 0 : position / Range * Track), Bounds.InnerWidth, currentHandleHeight, 50);
    }

    void DragTo(int y)
    {
        CurrentYPosition = (float)(Track == 0 ? 0 : (y - Bounds.renderY - Bounds.absPaddingY - currentHandleHeight / 2) / Track * Range);
        TriggerChanged();
    }

    public override void OnMouseDownOnElement(ICoreClientAPI capi, MouseEvent args) { if (!Enabled) return; dragging = args.Handled = true; DragTo(args.Y); }
    public override void OnMouseMove(ICoreClientAPI capi, MouseEvent args) { if (dragging) { args.Handled = true; DragTo(args.Y); } }
    public override void OnMouseUp(ICoreClientAPI capi, MouseEvent args) => dragging = false;

    // One wheel notch scrolls 31 scaled units; a positive delta scrolls towards the top.
    public override void OnMouseWheel(ICoreClientAPI capi, MouseWheelEventArgs args)
    {
        if (!Enabled || Range <= 0 || args.deltaPrecise == 0) return;
        args.SetHandled(true);
        CurrentYPosition -= args.deltaPrecise * (float)scaled(31);
        TriggerChanged();
    }

    public override void Dispose() => handleTexture?.Dispose();
}

/// <summary>Holds child elements placed inside its bounds; composes them into its own texture.</summary>
public class GuiElementContainer(ICoreClientAPI capi, ElementBounds bounds) : GuiElement(capi, bounds)
{
    LoadedTexture texture;
    (double, double) composedAt;
    public List<GuiElement> Elements = new();
    public bool Tabbable;
    public int unscaledCellSpacing = 10;

    public void Add(GuiElement element)
    {
        element.Bounds.ParentBounds = Bounds;
        Bounds.ChildBounds.Add(element.Bounds);
        Elements.Add(element);
    }

    public void Clear() { Elements.Clear(); Bounds.ChildBounds.Clear(); }
    public void CalcTotalHeight() => Bounds.fixedHeight = Elements.Select(e => e.Bounds.fixedY + e.Bounds.fixedHeight).DefaultIfEmpty().Max();

    public override void ComposeElements(Context ctx, ImageSurface surface)
    {
        using var s = Surface(Bounds);
        using var c = new Context(s);
        c.Translate(-Bounds.bgDrawX, -Bounds.bgDrawY);
        if (InsideClipBounds is { } clip) { c.Rectangle(clip.bgDrawX, clip.bgDrawY, clip.OuterWidth, clip.OuterHeight); c.Clip(); }
        composedAt = (Bounds.renderX, Bounds.renderY);
        foreach (var element in Elements) { c.Save(); element.ComposeElements(c, s); c.Restore(); }
        generateTexture(s, ref texture);
    }

    bool Shown(ElementBounds b) => InsideClipBounds?.PointInside((int)(b.renderX + b.OuterWidth / 2), (int)(b.renderY + b.OuterHeight / 2)) ?? true;

    // Moved since composed (a scroll within the loaded rows): recompose, so the clip stays put.
    public override void RenderInteractiveElements(float deltaTime)
    {
        if (composedAt != (Bounds.renderX, Bounds.renderY)) ComposeElements(null, null);
        Show(texture);
        foreach (var element in Elements.ToArray()) if (Shown(element.Bounds)) element.RenderInteractiveElements(deltaTime);
    }

    public override void OnMouseDown(ICoreClientAPI capi, MouseEvent args)
    {
        if (InsideClipBounds?.PointInside(args.X, args.Y) == false) return;
        foreach (var element in Elements.ToArray()) { element.OnMouseDown(capi, args); if (args.Handled) return; }
    }

    public override void OnMouseUp(ICoreClientAPI capi, MouseEvent args) { foreach (var element in Elements.ToArray()) element.OnMouseUp(capi, args); }
    public override void OnMouseMove(ICoreClientAPI capi, MouseEvent args) { foreach (var element in Elements.ToArray()) element.OnMouseMove(capi, args); }

    public override void OnMouseWheel(ICoreClientAPI capi, MouseWheelEventArgs args)
    {
        foreach (var element in Elements.ToArray()) { element.OnMouseWheel(capi, args); if (args.IsHandled) return; }
    }

    public override void Dispose() { foreach (var element in Elements) element.Dispose(); texture?.Dispose(); }
}

public class GuiElementCustomDraw(ICoreClientAPI capi, ElementBounds bounds, DrawDelegateWithBounds draw) : GuiElement(capi, bounds)
{
    public override void ComposeElements(Context ctx, ImageSurface surface) => draw(ctx, surface, Bounds);
}

public class GuiElementStaticText(ICoreClientAPI capi, string text, EnumTextOrientation orientation, ElementBounds bounds, CairoFont font)
    : GuiElement(capi, bounds)
{
    public string Text = text;
    /// <summary>
    /// Draws one unbroken line from the top of the inner bounds, while the game's static text
    /// breaks lines to fit the bounds width.
    /// </summary>
    public override void ComposeElements(Context ctx, ImageSurface surface) =>
        DrawText(ctx, font, Text, orientation, Bounds.drawX, Bounds.drawY, Bounds.InnerWidth, Bounds.InnerHeight, false);
}

public class GuiElementDynamicText(ICoreClientAPI capi, string text, CairoFont font, ElementBounds bounds) : GuiElement(capi, bounds)
{
    LoadedTexture texture;
    bool composed;
    public string Text { get; private set; } = text;

    /// <summary>
    /// autoHeight, forceRedraw and async are ignored: once composed, the text is redrawn at once,
    /// on the calling thread and at the same size, while the game can grow the height to fit or
    /// draw off the main thread.
    /// </summary>
    public void SetNewText(string newText, bool autoHeight = false, bool forceRedraw = false, bool async = false)
    {
        Text = newText;
        if (composed) Draw();
    }

    public override void ComposeElements(Context ctx, ImageSurface surface) { composed = true; Draw(); }

    void Draw()
    {
        using var s = Surface(Bounds);
        using var c = new Context(s);
        DrawText(c, font, Text, font.Orientation, 0, 0, s.Width, s.Height, false);
        generateTexture(s, ref texture);
    }

    public override void RenderInteractiveElements(float deltaTime) => Show(texture);
    public override void Dispose() => texture?.Dispose();
}

/// <summary>Tooltip shown next to the mouse while it is over the bounds.</summary>
public class GuiElementHoverText(ICoreClientAPI capi, string text, CairoFont font, int maxWidth, ElementBounds bounds) : GuiElement(capi, bounds)
{
    LoadedTexture texture;
    int width, height;
    bool dirty = true;
    public string Text { get; private set; } = text;

    public void SetNewText(string newText) { Text = newText; dirty = true; }

    public override void RenderInteractiveElements(float deltaTime)
    {
        int x = api.Input.MouseX, y = api.Input.MouseY;
        if (string.IsNullOrEmpty(Text) || !IsPositionInside(x, y)) return;
        if (dirty)
        {
            double pad = scaled(5);
            // The text stays on one line and is cut off past maxWidth, while the game's hover text
            // wraps to that width.
            width = (int)Math.Ceiling(Math.Min(scaled(maxWidth), font.GetTextExtents(Text).XAdvance + 2 * pad));
            height = (int)Math.Ceiling(scaled(font.UnscaledFontsize) * 1.3 + 2 * pad);
            using var s = new ImageSurface(Format.Argb32, Math.Max(1, width), height);
            using var c = new Context(s);
            c.SetSourceRGBA(0.1, 0.1, 0.09, 0.95);
            c.Paint();
            DrawText(c, font, Text, EnumTextOrientation.Left, pad, 0, width, height, true);
            generateTexture(s, ref texture);
            dirty = false;
        }
        api.Render.Render2DTexturePremultipliedAlpha(texture.TextureId, x + scaled(10), y + scaled(10), width, height, 300);
    }

    public override void Dispose() => texture?.Dispose();
}

public class GuiElementTextInput(ICoreClientAPI capi, ElementBounds bounds, Action<string> onChanged, CairoFont font) : GuiElementControl(capi, bounds)
{
    LoadedTexture texture;
    bool composed;
    public string Text { get; private set; } = "";

    public void SetValue(string text, bool fire = true)
    {
        Text = text ?? "";
        if (composed) Draw();
        if (fire) onChanged?.Invoke(Text);
    }

    public override void ComposeElements(Context ctx, ImageSurface surface) { composed = true; Draw(); }
    /// <summary>
    /// A click only marks the event handled, and OnKeyDown keeps the empty base body, so a player
    /// cannot type and Text changes only through SetValue, while the game's input takes typed keys.
    /// </summary>
    public override void OnMouseDownOnElement(ICoreClientAPI capi, MouseEvent args) => args.Handled = true;

    void Draw()
    {
        using var s = Surface(Bounds);
        using var c = new Context(s);
        c.SetSourceRGBA(0, 0, 0, 0.35);
        c.Paint();
        DrawText(c, font, Text, EnumTextOrientation.Left, scaled(4), 0, s.Width - scaled(8), s.Height, true);
        generateTexture(s, ref texture);
    }

    public override void RenderInteractiveElements(float deltaTime) => Show(texture);
    public override void Dispose() => texture?.Dispose();
}

public class GuiElementDropDown(ICoreClientAPI capi, string[] values, string[] names, int selectedIndex,
    SelectionChangedDelegate onChanged, ElementBounds bounds, CairoFont font) : GuiElementControl(capi, bounds)
{
    LoadedTexture texture;
    bool composed;
    public string[] Values { get; private set; } = values;
    public string[] Names { get; private set; } = names;
    public int SelectedIndex { get; private set; } = selectedIndex;
    public string SelectedValue => SelectedIndex >= 0 && SelectedIndex < Values.Length ? Values[SelectedIndex] : null;
    public string SelectedName => SelectedIndex >= 0 && SelectedIndex < Names.Length ? Names[SelectedIndex] : null;

    public void SetList(string[] values, string[] names) { Values = values; Names = names; if (composed) Draw(); }
    public void SetSelectedIndex(int index) { SelectedIndex = index; if (composed) Draw(); }

    /// <summary>Selects by value, else by shown name, and reports the choice as a player's pick would.</summary>
    public bool Choose(string value)
    {
        int index = Array.IndexOf(Values, value);
        if (index < 0) index = Array.IndexOf(Names, value);
        if (index < 0 || !Enabled) return false;
        SetSelectedIndex(index);
        onChanged?.Invoke(Values[index], true);
        return true;
    }

    public override void ComposeElements(Context ctx, ImageSurface surface) { composed = true; Draw(); }
    /// <summary>
    /// A click is only consumed and no list opens as in the game, so the selection changes only
    /// through SetSelectedIndex or Choose.
    /// </summary>
    public override void OnMouseDownOnElement(ICoreClientAPI capi, MouseEvent args) => args.Handled = true;

    void Draw()
    {
        using var s = Surface(Bounds);
        using var c = new Context(s);
        c.SetSourceRGBA(0, 0, 0, 0.35);
        c.Paint();
        double arrow = s.Height * 0.3;
        DrawText(c, font, SelectedName, EnumTextOrientation.Left, scaled(4), 0, s.Width - 3 * arrow, s.Height, true);
        c.MoveTo(s.Width - 2.5 * arrow, s.Height / 2.0 - arrow / 2);
        c.LineTo(s.Width - 1.5 * arrow, s.Height / 2.0 - arrow / 2);
        c.LineTo(s.Width - 2 * arrow, s.Height / 2.0 + arrow / 2);
        c.ClosePath();
        c.Fill();
        generateTexture(s, ref texture);
    }

    public override void RenderInteractiveElements(float deltaTime) => Show(texture);
    public override void Dispose() => texture?.Dispose();
}

class GuiElementDialogBackground(ICoreClientAPI capi, ElementBounds bounds, double strokeWidth, float alpha) : GuiElement(capi, bounds)
{
    /// <summary>
    /// A flat fill and border take the place of the game's textured dialog background.
    /// </summary>
    public override void ComposeElements(Context ctx, ImageSurface surface)
    {
        ctx.SetSourceRGBA(0.13, 0.12, 0.1, alpha);
        ctx.Rectangle(Bounds.bgDrawX, Bounds.bgDrawY, Bounds.OuterWidth, Bounds.OuterHeight);
        ctx.Fill();
        ctx.SetSourceRGBA(0.3, 0.27, 0.22, alpha);
        ctx.LineWidth = strokeWidth;
        ctx.Rectangle(Bounds.bgDrawX + strokeWidth / 2, Bounds.bgDrawY + strokeWidth / 2, Bounds.OuterWidth - strokeWidth, Bounds.OuterHeight - strokeWidth);
        ctx.Stroke();
    }
}

/// <summary>A 31 unit high bar over the top of its bounds, with a close cross at the right.</summary>
class GuiElementDialogTitleBar(ICoreClientAPI capi, string text, Action onClose, CairoFont font, ElementBounds bounds) : GuiElement(capi, bounds)
{
    public string Text = text;
    static double Height => scaled(31);

    public override void ComposeElements(Context ctx, ImageSurface surface)
    {
        double x = Bounds.bgDrawX, y = Bounds.bgDrawY, w = Bounds.OuterWidth, h = Height;
        ctx.SetSourceRGBA(0.24, 0.21, 0.17, 1);
        ctx.Rectangle(x, y, w, h);
        ctx.Fill();
        DrawText(ctx, font, Text, EnumTextOrientation.Left, x + scaled(10), y, w - h - scaled(10), h, true);
        ctx.LineWidth = 2;
        ctx.MoveTo(x + w - h * .7, y + h * .3); ctx.LineTo(x + w - h * .3, y + h * .7);
        ctx.MoveTo(x + w - h * .3, y + h * .3); ctx.LineTo(x + w - h * .7, y + h * .7);
        ctx.Stroke();
    }

    /// <summary>
    /// Only the close cross reacts here, while the game's title bar also lets a movable dialog be
    /// dragged by it.
    /// </summary>
    public override void OnMouseDownOnElement(ICoreClientAPI capi, MouseEvent args)
    {
        if (args.X < Bounds.renderX + Bounds.OuterWidth - Height || args.Y >= Bounds.renderY + Height) return;
        args.Handled = true;
        onClose?.Invoke();
    }
}
