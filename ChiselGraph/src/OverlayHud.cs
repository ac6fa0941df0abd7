/*
 * Builds a non-interactive text panel with two or three lines and updates its text in place.
 * EnsureLayout composes a new GUI composer whenever the frame width, frame height or GUI scale
 * differ from the last build. It swaps that composer in for the old one and clears the cached
 * strings. Update calls EnsureLayout first, then pushes only the lines whose text changed, each
 * shortened by UiText.Fit to the panel width.
 */
using System;
using ChiselGraph.Core;
using Vintagestory.API.Client;
using Vintagestory.API.Config;

namespace ChiselGraph;

/// <summary>Non-interactive HUD panel with a title, a detail line and an optional
/// third line. Its layout is rebuilt whenever the frame size or GUI scale changes.</summary>
public class OverlayHud : HudElement
{
    private double width;
    /// <summary>
    /// Frame width, frame height and GUI scale from the last build; EnsureLayout compares against
    /// this to decide whether to rebuild.
    /// </summary>
    private (int w, int h, float scale) layout;
    private readonly CairoFont titleFont, detailFont;
    private string title, detail, extra;

    public override bool Focusable => false;

    protected OverlayHud(ICoreClientAPI api, EnumDialogArea alignment,
        double offset, bool thirdLine = false) : base(api)
    {
        // These must be set before EnsureLayout, which reads them to build the bounds.
        this.alignment = alignment;
        this.offset = offset;
        this.thirdLine = thirdLine;
        titleFont = CairoFont.WhiteSmallText().WithFontSize(14)
            .WithColor((double[])OverlayTheme.Text.Clone());
        detailFont = CairoFont.WhiteSmallText().WithFontSize(12)
            .WithColor((double[])OverlayTheme.Muted.Clone());
        EnsureLayout();
    }

    private void EnsureLayout()
    {
        var next = (capi.Render.FrameWidth, capi.Render.FrameHeight, RuntimeEnv.GUIScale);
        if (layout == next) return;
        // Panel width is the frame width in GUI units minus 48, clamped to 240–700: 1920 px at
        // scale 1 gives 700, and 800 px at scale 2 gives 352.
        width = Math.Max(240, Math.Min(700, next.FrameWidth / next.GUIScale - 48));
        var bounds = new ElementBounds().WithSizing(ElementSizing.FitToChildren)
            .WithAlignment(alignment).WithFixedOffset(0, offset);
        var panel = ElementBounds.Fixed(0, 0, width, thirdLine ? 76 : 52).WithFixedPadding(8);
        var composer = GuiComposer.CreateEmpty(capi);
        composer.Clear(bounds);
        OverlayTheme.Panel(composer, panel, false, true);
        composer.BeginChildElements(panel)
            .AddDynamicText("", titleFont, ElementBounds.Fixed(0, 3, width, 24), "stage")
            .AddDynamicText("", detailFont, ElementBounds.Fixed(0, 29, width, 20), "detail");
        if (thirdLine) composer.AddDynamicText("", detailFont,
            ElementBounds.Fixed(0, 53, width, 20), "extra");
        composer.EndChildElements().Compose();
        // The old composer is disposed only after its replacement is fully composed.
        SingleComposer?.Dispose();
        SingleComposer = composer;
        layout = next;
        // The new composer's texts start empty, so clearing the cache makes the next Update send
        // every line.
        title = detail = extra = null;
    }

    private readonly EnumDialogArea alignment;
    private readonly double offset;
    private readonly bool thirdLine;

    public override bool ShouldReceiveMouseEvents() => false;
    public override bool ShouldReceiveKeyboardEvents() => false;
    public override void Dispose() { TryClose(); base.Dispose(); }

    public void Update(string nextTitle, string nextDetail, string nextExtra = "")
    {
        EnsureLayout();
        if (title != nextTitle)
        {
            SingleComposer.GetDynamicText("stage").SetNewText(
                UiText.Fit(nextTitle, titleFont, width - 2));
            title = nextTitle;
        }
        if (detail != nextDetail)
        {
            SingleComposer.GetDynamicText("detail").SetNewText(
                UiText.Fit(nextDetail, detailFont, width - 2));
            detail = nextDetail;
        }
        // The extra element exists only when thirdLine is set, so the lookup is skipped otherwise.
        if (thirdLine && extra != nextExtra)
        {
            SingleComposer.GetDynamicText("extra").SetNewText(
                UiText.Fit(nextExtra, detailFont, width - 2));
            extra = nextExtra;
        }
    }
}

/// <summary>Two-line placement HUD, anchored at the bottom centre.</summary>
public sealed class PlacementHud(ICoreClientAPI api) : OverlayHud(
    api, EnumDialogArea.CenterBottom, -125);

/// <summary>Three-line HUD, anchored at the top centre.</summary>
public sealed class PerformanceHud(ICoreClientAPI api) : OverlayHud(
    api, EnumDialogArea.CenterTop, 24, true);
