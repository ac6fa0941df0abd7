/*
 * Connects core translations to the game's language system and defines a themed text button.
 * Register installs a lookup that returns the game's text for keys prefixed with "chiselgraph:"
 * when the current locale is among the available languages, and null otherwise. OverlayButton
 * renders three textures, for the normal, hover and disabled states, when composed. Each frame it
 * draws the one matching its enabled, focus and pointer state.
 */
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using ChiselGraph.Core;

namespace ChiselGraph;

/// <summary>Routes core translations through the game translator when a known locale is active.</summary>
public static class Localization
{
    public static void Register() => L10n.Configure(key =>
        Vintagestory.API.Config.Lang.CurrentLocale is { } locale &&
        Vintagestory.API.Config.Lang.AvailableLanguages.ContainsKey(locale)
            ? Vintagestory.API.Config.Lang.GetUnformatted("chiselgraph:" + key)
            : null);
}

public sealed class OverlayButton : GuiElementTextButton
{
    private readonly CairoFont font;
    private readonly bool selected;
    private readonly bool textured;
    /// <summary>
    /// Owned by this button and released in Dispose.
    /// </summary>
    private LoadedTexture normal, hover, disabled;

    public OverlayButton(ICoreClientAPI api, string text, CairoFont font,
        ActionConsumable clicked, ElementBounds bounds, bool selected = false, bool textured = false)
        : base(api, text, font, font, clicked, bounds, EnumButtonStyle.Normal)
    {
        this.font = font;
        this.selected = selected;
        this.textured = textured;
        normal = new LoadedTexture(api);
        hover = new LoadedTexture(api);
        disabled = new LoadedTexture(api);
    }

    /// <summary>
    /// A no-op override, so the base class's pre-layout step is skipped.
    /// </summary>
    public override void BeforeCalcBounds() { }

    public override void ComposeElements(Context context, ImageSurface surface)
    {
        Bounds.CalcWorldBounds();
        // The normal face looks active only for a selected button; the hover face is always
        // active, and the disabled face is neither.
        Draw(ref normal, selected, true);
        Draw(ref hover, true, true);
        Draw(ref disabled, false, false);
    }

    /// <summary>Renders the themed face and label of one button state into a texture.</summary>
    private void Draw(ref LoadedTexture texture, bool active, bool available)
    {
        // Sizes are rounded up and clamped to at least 1, so an outer width of 40.2 gives a
        // 41-pixel surface.
        int width = Math.Max(1, (int)Math.Ceiling(Bounds.OuterWidth)), height = Math.Max(1, (int)Math.Ceiling(Bounds.OuterHeight));
        using var surface = new ImageSurface(Format.Argb32, width, height);
        using var c = new Context(surface);
        OverlayTheme.Button(api, c, width, height, active, available, textured);
        // The label is disabled-colored when unavailable, accent-colored when active, and plain
        // text otherwise.
        OverlayTheme.TextLine(c, font, Text, width, height, !available ? OverlayTheme.Disabled : active ? OverlayTheme.Accent : OverlayTheme.Text);
        generateTexture(surface, ref texture);
    }

    public override void RenderInteractiveElements(float deltaTime)
    {
        if (!Visible) return;
        // Disabled takes precedence; otherwise focus or the pointer over the bounds selects the
        // hover face.
        api.Render.Render2DTexturePremultipliedAlpha(
            !Enabled ? disabled.TextureId : HasFocus || Bounds.PointInside(api.Input.MouseX, api.Input.MouseY) ? hover.TextureId : normal.TextureId,
            Bounds, 50f);
    }

    public override void Dispose()
    {
        // Releases the three state textures before the base cleanup.
        normal.Dispose(); hover.Dispose(); disabled.Dispose();
        base.Dispose();
    }
}
