/*
 * Two palette-matched controls draw their own vector graphics with Cairo at the current scale. The
 * slider paints its track onto the static surface during composition and bakes a stretched fill
 * pixel, three handle variants and a value tooltip into textures. The render pass places those
 * textures from the current value on each frame. Mouse press, drag, wheel, arrow keys and Home and
 * End all produce a candidate value, which Change clamps and reports through the callback only
 * when it differs. The switch keeps its base toggle behaviour and replaces only the drawing of the
 * check and the hover or focus outline.
 */
using System;
using Cairo;
using Vintagestory.API.Client;

namespace ChiselGraph;

/// <summary>
/// Integer slider that renders everything itself. Stock slider graphics blur when the
/// overlay is scaled; vectors remain exact at every preference scale.
/// </summary>
public sealed class OverlaySlider : GuiElementControl
{
    /// <summary>
    /// Called with the new value only after user input moves it; SetValue and SetValues never call
    /// it.
    /// </summary>
    readonly Action<int> changed;
    int value;
    int minimum;
    int maximum = 100;
    int step = 1;
    string unit = "";
    LoadedTexture fill, handle, focusedHandle, disabledHandle, tooltip;
    /// <summary>
    /// Set whenever the value, range, unit or scale may have changed, so the tooltip texture is
    /// rebuilt on the next hovered frame instead of on every change.
    /// </summary>
    bool tooltipDirty = true;
    /// <summary>
    /// True from a left press inside the slider until the next mouse up, focus loss or disabling;
    /// mouse moves change the value only while it holds.
    /// </summary>
    bool dragging;
    /// <summary>
    /// Distance in pixels that the handle's left edge can move: the inner width minus both insets
    /// and one handle width. The floor of 1 keeps ChangeAt from dividing by zero on a very narrow
    /// slider.
    /// </summary>
    double Travel => Math.Max(1, Bounds.InnerWidth - 2 * inset - handleWidth);
    /// <summary>
    /// ComposeElements sets these from the scale, so they stay zero until the element has been
    /// composed.
    /// </summary>
    double handleWidth, handleHeight, inset, trackHeight;

    public override bool Focusable => Enabled;

    public override bool Enabled
    {
        get => base.Enabled;
        set
        {
            base.Enabled = value;
            // Clearing the drag here stops a later mouse move from changing a slider that was
            // disabled mid-drag.
            if (!value) dragging = false;
        }
    }

    public OverlaySlider(ICoreClientAPI api, Action<int> changed, ElementBounds bounds) : base(api, bounds)
    {
        this.changed = changed;
        fill = new LoadedTexture(api);
        handle = new LoadedTexture(api);
        focusedHandle = new LoadedTexture(api);
        disabledHandle = new LoadedTexture(api);
        tooltip = new LoadedTexture(api);
    }

    public void SetValues(int current, int min, int max, int increment, string suffix = "")
    {
        // Rejects an empty range and a step below 1, since ChangeAt divides by the step.
        if (min > max || increment < 1) throw new ArgumentOutOfRangeException(nameof(max));
        minimum = min; maximum = max; step = increment; unit = suffix;
        // Clamps the stored value into the new range without raising the change callback.
        SetValue(current);
        tooltipDirty = true;
    }

    public int GetValue() => value;

    public void SetValue(int current)
    {
        int next = Math.Clamp(current, minimum, maximum);
        // If the value is unchanged, the tooltip is left as it is.
        if (next == value) return;
        value = next;
        tooltipDirty = true;
    }

    public override void ComposeElements(Context context, ImageSurface surface)
    {
        Bounds.CalcWorldBounds();
        // Each size is scaled and then floored, so very small scales still leave a visible,
        // clickable handle and track.
        inset = scaled(2) * Scale;
        handleWidth = Math.Max(5, scaled(9) * Scale);
        handleHeight = Math.Max(10, scaled(18) * Scale);
        trackHeight = Math.Max(2, scaled(3) * Scale);
        // The track is drawn once onto the static surface and centred vertically. It runs from the
        // handle's centre at minimum to its centre at maximum.
        context.SetSourceRGBA(OverlayTheme.Border);
        context.Rectangle(Bounds.drawX + inset + handleWidth / 2, Bounds.drawY + (Bounds.InnerHeight - trackHeight) / 2,
            Travel, trackHeight);
        context.Fill();
        // The accent fill is a single-pixel texture that the render pass stretches to the filled
        // length, so moving the value needs no recomposition.
        using (var pixel = new ImageSurface(Format.Argb32, 1, 1))
        using (var pixelContext = new Context(pixel))
        {
            pixelContext.SetSourceRGBA(OverlayTheme.Accent);
            pixelContext.Paint();
            generateTexture(pixel, ref fill);
        }
        DrawHandle(ref handle, OverlayTheme.Muted);
        DrawHandle(ref focusedHandle, OverlayTheme.Accent);
        DrawHandle(ref disabledHandle, OverlayTheme.Disabled);
        // A new scale changes the tooltip's font size and box size, so the tooltip is marked for
        // rebuilding as well.
        tooltipDirty = true;
    }

    /// <summary>
    /// Bakes one handle look: filled with the selected surface colour, outlined in the given
    /// colour, and rounded up to whole pixels.
    /// </summary>
    void DrawHandle(ref LoadedTexture texture, double[] color)
    {
        using var surface = new ImageSurface(Format.Argb32,
            (int)Math.Ceiling(handleWidth), (int)Math.Ceiling(handleHeight));
        using var context = new Context(surface);
        context.SetSourceRGBA(OverlayTheme.Selected);
        context.Paint();
        OverlayTheme.Outline(context, 0, 0, surface.Width, surface.Height, color);
        generateTexture(surface, ref texture);
    }

    public override void RenderInteractiveElements(float deltaTime)
    {
        // Finds where the value lies in the range, from 0 to 1; an empty range pins the handle
        // left instead of dividing by zero. For example, min 10, max 30 and value 15 give 0.25,
        // and with a Travel of 200 the handle sits 50 pixels in.
        double fraction = maximum == minimum ? 0 : (value - (double)minimum) / (maximum - (double)minimum);
        double handleDistance = Travel * fraction;
        double left = Bounds.renderX + Bounds.absPaddingX;
        double top = Bounds.renderY + Bounds.absPaddingY;
        // The fill runs from the track start to the handle centre, and it is not drawn when the
        // slider is disabled or at its minimum.
        if (Enabled && handleDistance > 0)
            api.Render.Render2DTexturePremultipliedAlpha(fill.TextureId,
                left + inset + handleWidth / 2, top + (Bounds.InnerHeight - trackHeight) / 2,
                handleDistance, trackHeight, 50);
        // Dragging and keyboard focus keep the handle highlighted and the tooltip shown even when
        // the pointer is elsewhere.
        bool hovered = Enabled && (dragging || HasFocus || Bounds.PointInside(api.Input.MouseX, api.Input.MouseY));
        api.Render.Render2DTexturePremultipliedAlpha(!Enabled
                ? disabledHandle.TextureId : hovered ? focusedHandle.TextureId : handle.TextureId,
            left + inset + handleDistance, top + (Bounds.InnerHeight - handleHeight) / 2,
            handleWidth, handleHeight, 50);
        if (!hovered) return;
        if (tooltipDirty) ComposeTooltip();
        // Centres the tooltip over the handle, then clamps it inside the slider width. The outer
        // Math.Max keeps the upper bound at or above 0, because Math.Clamp throws when the tooltip
        // is wider than the slider.
        double tooltipX = left + Math.Clamp(inset + handleDistance + (handleWidth - tooltip.Width) / 2,
            0, Math.Max(0, Bounds.InnerWidth - tooltip.Width));
        // The tooltip is drawn just above the slider, with a larger z value than the handle.
        api.Render.Render2DTexturePremultipliedAlpha(tooltip.TextureId,
            tooltipX, top - tooltip.Height - scaled(3) * Scale, tooltip.Width, tooltip.Height, 300);
    }

    void ComposeTooltip()
    {
        // The text is the value followed by the unit, and the box is padded so it grows with the
        // text width.
        var font = CairoFont.WhiteSmallText().WithFontSize((float)(12 * Scale));
        string text = value + unit;
        var extents = font.GetTextExtents(text);
        int width = Math.Max(1, (int)Math.Ceiling(extents.XAdvance + scaled(12) * Scale));
        int height = Math.Max(1, (int)Math.Ceiling(scaled(23) * Scale));
        using var surface = new ImageSurface(Format.Argb32, width, height);
        using var context = new Context(surface);
        context.SetSourceRGBA(OverlayTheme.Background);
        context.Paint();
        OverlayTheme.Outline(context, 0, 0, width, height, OverlayTheme.Border);
        OverlayTheme.TextLine(context, font, text, width, height, OverlayTheme.Text);
        generateTexture(surface, ref tooltip);
        tooltipDirty = false;
    }

    /// <summary>
    /// Every user input reaches the callback through this method. It clamps through SetValue and
    /// reports only a real change, so repeated drag events on the same step fire nothing.
    /// </summary>
    void Change(int next)
    {
        int before = value;
        SetValue(next);
        if (before != value) changed(value);
    }

    void ChangeAt(int mouseX)
    {
        // Converts the pointer position to a fraction of Travel, measured from the handle centre
        // at minimum, then snaps it to the nearest whole step. With min 0, max 100, step 5 and
        // fraction 0.33, 100 × 0.33 / 5 = 6.6, which rounds to 7 and gives 35.
        double fraction = Math.Clamp(
            (mouseX - Bounds.renderX - Bounds.absPaddingX - inset - handleWidth / 2) / Travel, 0, 1);
        double range = (double)maximum - minimum;
        double steps = Math.Round(range * fraction / step, MidpointRounding.AwayFromZero);
        // The clamp handles ranges that are not a multiple of the step. With max 10 and step 4, a
        // full fraction gives 2.5, which rounds away from zero to 3; that makes 12, which is cut
        // back to 10.
        Change((int)Math.Clamp(minimum + steps * step, minimum, maximum));
    }

    public override void OnMouseDownOnElement(ICoreClientAPI api, MouseEvent args)
    {
        // Only a left press inside the bounds starts a drag, and the value jumps to the pressed
        // point at once.
        if (!Enabled || args.Button != Vintagestory.API.Common.EnumMouseButton.Left ||
            !Bounds.PointInside(args.X, args.Y)) return;
        dragging = true; args.Handled = true; ChangeAt(args.X);
    }

    public override void OnMouseMove(ICoreClientAPI api, MouseEvent args)
    {
        if (!Enabled || !dragging) return;
        args.Handled = true; ChangeAt(args.X);
    }

    /// <summary>
    /// Ends the drag wherever the button is released, even outside the slider.
    /// </summary>
    public override void OnMouseUp(ICoreClientAPI api, MouseEvent args) => dragging = false;

    public override void OnFocusLost()
    {
        dragging = false;
        base.OnFocusLost();
    }

    public override void OnMouseWheel(ICoreClientAPI api, MouseWheelEventArgs args)
    {
        // The wheel works on hover without focus. Only the sign of the delta counts, so each event
        // moves exactly one step.
        if (!Enabled || !Bounds.PointInside(api.Input.MouseX, api.Input.MouseY) || args.deltaPrecise == 0) return;
        args.SetHandled(true);
        // The long cast keeps value plus step from overflowing int before the clamp.
        Change((int)Math.Clamp(value + (long)Math.Sign(args.deltaPrecise) * step, minimum, maximum));
    }

    public override void OnKeyDown(ICoreClientAPI api, KeyEvent args)
    {
        if (!Enabled || !HasFocus) return;
        // Arrow keys step with the same overflow guard; any other key is left unhandled.
        int? next = (GlKeys)args.KeyCode switch
        {
            GlKeys.Down or GlKeys.Left => (int)Math.Max(minimum, (long)value - step),
            GlKeys.Up or GlKeys.Right => (int)Math.Min(maximum, (long)value + step),
            GlKeys.Home => minimum,
            GlKeys.End => maximum,
            _ => null
        };
        if (!next.HasValue) return;
        args.Handled = true; Change(next.Value);
    }

    public override void Dispose()
    {
        fill.Dispose(); handle.Dispose(); focusedHandle.Dispose(); disabledHandle.Dispose(); tooltip.Dispose();
        base.Dispose();
    }
}

/// <summary>Square palette-matched check.</summary>
public sealed class OverlaySwitch : GuiElementSwitch
{
    /// <summary>
    /// Textures baked at composition time: the stroked check mark, and an accent outline for hover
    /// or focus.
    /// </summary>
    LoadedTexture check, focus;

    public OverlaySwitch(ICoreClientAPI api, Action<bool> changed, ElementBounds bounds) :
        base(api, changed, bounds, bounds.fixedWidth, 4)
    {
        check = new LoadedTexture(api);
        focus = new LoadedTexture(api);
    }

    public override void ComposeElements(Context context, ImageSurface surface)
    {
        Bounds.CalcWorldBounds();
        // The idle border goes onto the static surface; only the check and the highlight are drawn
        // each frame.
        OverlayTheme.Outline(context, Bounds.bgDrawX, Bounds.bgDrawY, Bounds.OuterWidth, Bounds.OuterHeight, OverlayTheme.Border);
        int outerWidth = Math.Max(1, (int)Math.Ceiling(Bounds.OuterWidth));
        int outerHeight = Math.Max(1, (int)Math.Ceiling(Bounds.OuterHeight));
        using var checkSurface = new ImageSurface(Format.Argb32, outerWidth, outerHeight);
        // One surface serves both textures. The check is stroked and baked first, then the surface
        // is cleared and the outline is drawn and baked, so the order of the two generateTexture
        // calls matters.
        using (var checkContext = new Context(checkSurface))
        {
            checkContext.SetSourceRGBA(OverlayTheme.Accent);
            checkContext.LineWidth = Math.Max(1.5, outerWidth * 0.08);
            checkContext.MoveTo(outerWidth * 0.23, outerHeight * 0.51);
            checkContext.LineTo(outerWidth * 0.43, outerHeight * 0.71);
            checkContext.LineTo(outerWidth * 0.79, outerHeight * 0.29);
            checkContext.Stroke();
            generateTexture(checkSurface, ref check);
            // Clear erases every pixel of the check; Over is then restored so the outline draws
            // normally.
            checkContext.Operator = Operator.Clear;
            checkContext.Paint();
            checkContext.Operator = Operator.Over;
            OverlayTheme.Outline(checkContext, 0, 0, outerWidth, outerHeight, OverlayTheme.Accent);
            generateTexture(checkSurface, ref focus);
        }
    }

    public override void RenderInteractiveElements(float deltaTime)
    {
        // The check shows whenever the switch is on, even when disabled. The highlight needs the
        // switch to be enabled and either focused or hovered.
        if (On) api.Render.Render2DTexturePremultipliedAlpha(check.TextureId, Bounds);
        if (Enabled && (HasFocus || Bounds.PointInside(api.Input.MouseX, api.Input.MouseY)))
            api.Render.Render2DTexturePremultipliedAlpha(focus.TextureId, Bounds);
    }

    public override void OnKeyDown(ICoreClientAPI api, KeyEvent args)
    {
        // Keys reach the base switch only while it is enabled.
        if (Enabled) base.OnKeyDown(api, args);
    }

    public override void Dispose()
    {
        check.Dispose(); focus.Dispose(); base.Dispose();
    }
}
