/*
 * Holds the shared colours and Cairo drawing helpers for overlay panels and controls. Colours are
 * RGBA arrays in the 0 to 1 range, passed straight to SetSourceRGBA. Panel registers a static draw
 * that defers to DrawPanel. Button and TextLine draw at the origin of a surface sized to the
 * element.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Cairo;

namespace ChiselGraph;

/// <summary>
/// Shared overlay colour vocabulary.
/// </summary>
public static class OverlayTheme
{
    public static readonly double[] Text = [0.85, 0.83, 0.77, 1], Muted = [0.63, 0.62, 0.56, 1];
    public static readonly double[] Accent = [0.70, 0.63, 0.46, 1];
    public static readonly double[] Background = [0.12, 0.13, 0.115, 1],
        Surface = [0.15, 0.155, 0.135, 1], Selected = [0.23, 0.225, 0.175, 1],
        Border = [0.32, 0.31, 0.26, 1], Disabled = [0.44, 0.43, 0.38, 1];
    /// <summary>
    /// The soil background texture from the game's own assets, laid as a faint pattern over
    /// textured buttons.
    /// </summary>
    static readonly AssetLocation Soil = new AssetLocation("game", "textures/gui/backgrounds/soil.png");

    public static void Panel(GuiComposer composer, ElementBounds bounds, bool selected = false, bool background = false)
    {
        composer.AddStaticCustomDraw(bounds, (ctx, surface, b) =>
        {
            DrawPanel(ctx, b, selected, background);
        });
    }

    public static void DrawPanel(Context ctx, ElementBounds b, bool selected = false, bool background = false)
    {
        // The saved state plus the clip keeps the fill inside the bounds, and Restore removes the
        // clip for later drawing.
        ctx.Save(); double x = b.bgDrawX, y = b.bgDrawY, width = b.OuterWidth, height = b.OuterHeight;
        ctx.Rectangle(x, y, width, height); ctx.Clip();
        // The background colour takes precedence over selected, which takes precedence over the
        // plain surface.
        ctx.SetSourceRGBA(background ? Background : selected ? Selected : Surface); ctx.Paint();
        if (background || selected) Outline(ctx, x, y, width, height, Border);
        // A selected panel also gets a 2 pixel accent bar along its left edge.
        if (selected) { ctx.Rectangle(x, y, 2, height); ctx.SetSourceRGBA(Accent); ctx.Fill(); }
        ctx.Restore();
    }

    public static void Outline(Context ctx, double x, double y, double width, double height, double[] color)
    {
        ctx.SetSourceRGBA(color); ctx.LineWidth = 1;
        // The half-pixel offset puts the 1 pixel line on pixel centres, so it stays sharp inside
        // the rectangle. Sizes below 1 are floored to 0.
        ctx.Rectangle(x + .5, y + .5, Math.Max(0, width - 1), Math.Max(0, height - 1)); ctx.Stroke();
    }

    public static void Button(ICoreClientAPI api, Context ctx, double width, double height,
        bool active, bool enabled = true, bool textured = false)
    {
        ctx.SetSourceRGBA(active && enabled ? Selected : Surface);
        ctx.Rectangle(0, 0, width, height); ctx.Fill();
        // The pattern goes over the base fill and under the outline, and only on enabled buttons.
        if (enabled && textured)
        {
            ctx.Rectangle(0, 0, width, height);
            GuiElement.fillWithPattern(api, ctx, Soil, true, false, 55, .20f);
        }
        Outline(ctx, 0, 0, width, height, active && enabled ? Accent : Border);
    }

    public static void TextLine(Context ctx, CairoFont font, string text, double width, double height, double[] color)
    {
        font.SetupContext(ctx); ctx.SetSourceRGBA(color); var extents = ctx.TextExtents(text);
        // Left-aligned text starts 4 pixels in. Otherwise the bearing is subtracted so the drawn
        // glyphs, not the text origin, are centred; vertical centring uses the Y bearing the same
        // way.
        double x = font.Orientation == EnumTextOrientation.Left ? 4 : (width - extents.Width) / 2 - extents.XBearing;
        ctx.MoveTo(x, (height - extents.Height) / 2 - extents.YBearing); ctx.ShowText(text);
    }
}
