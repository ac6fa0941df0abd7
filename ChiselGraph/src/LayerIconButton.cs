/*
 * A toggle button that draws two textures when composed, a normal one and an accent-coloured one,
 * each a themed button background with a centred icon. At render time it shows the accent texture
 * while the button is on, focused or under the mouse.
 */
#nullable disable
using System;
using Cairo;
using Vintagestory.API.Client;

namespace ChiselGraph;

/// <summary>A compact bordered toggle; active state uses the palette accent.</summary>
public sealed class LayerIconButton : GuiElementToggleButton
{
    private LoadedTexture normal, active;
    public LayerIconButton(ICoreClientAPI api, string icon, ElementBounds bounds, Action action)
        : base(api, icon, "", CairoFont.WhiteDetailText(), _ => action(), bounds) { normal = new LoadedTexture(api); active = new LoadedTexture(api); }

    /// <summary>
    /// Both textures are regenerated on every compose, using world bounds calculated first so their
    /// sizes match the current layout.
    /// </summary>
    public override void ComposeElements(Context context, ImageSurface surface)
    {
        Bounds.CalcWorldBounds();
        Draw(ref normal, false);
        Draw(ref active, true);
    }

    private void Draw(ref LoadedTexture texture, bool selected)
    {
        // Sizes are rounded up and kept at least 1 pixel so a zero-sized bounds still yields a
        // valid surface.
        var width = Math.Max(1, (int)Math.Ceiling(Bounds.OuterWidth));
        var height = Math.Max(1, (int)Math.Ceiling(Bounds.OuterHeight));
        using var bitmap = new ImageSurface(Format.Argb32, width, height);
        using var context = new Context(bitmap);
        OverlayTheme.Button(api, context, width, height, selected, true);
        // Each side is padded by 16% of the smaller edge; a 30 by 24 button gets 3.84 pixels,
        // leaving a 22.32 by 16.32 icon area.
        var padding = Math.Min(width, height) * .16;
        api.Gui.Icons.DrawIcon(context, icon, padding, padding, width - 2 * padding, height - 2 * padding, selected ? OverlayTheme.Accent : OverlayTheme.Text);
        generateTexture(bitmap, ref texture);
    }

    public override void RenderInteractiveElements(float deltaTime)
    {
        api.Render.Render2DTexturePremultipliedAlpha(On || HasFocus || Bounds.PointInside(api.Input.MouseX, api.Input.MouseY) ? active.TextureId : normal.TextureId, Bounds);
    }

    /// <summary>
    /// Both textures are released before the base cleanup.
    /// </summary>
    public override void Dispose() { normal.Dispose(); active.Dispose(); base.Dispose(); }
}
