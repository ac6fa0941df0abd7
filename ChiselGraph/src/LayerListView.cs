/*
 * Provides a themed scrollbar and two windowed list views, one for the overlay layers and one for
 * the searchable library of layer kinds. The scrollbar paints its track only while the content
 * overflows and scrolls only when the wheel turns over the list viewport or the bar itself. The
 * layer list builds controls only for the currently loaded window of rows. It keeps per-row
 * closures that update the name, hint and opacity text only when their values change. The library
 * list first flattens matching families and kinds into a row array in Filter, then BuildRows turns
 * the visible slice into headings and buttons. In both lists, button clicks pass their work to the
 * later callback, and Control looks up the buttons built for the current window by key.
 */
using System.Globalization;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using ChiselGraph.Core;

namespace ChiselGraph;

/// <summary>Scrollbar with a flat track and handle that only reacts to the mouse wheel
/// over its viewport or itself.</summary>
public sealed class LayerScrollbar(ICoreClientAPI api, Action<float> changed,
    ElementBounds bounds, ElementBounds viewport) : GuiElementScrollbar(api, changed, bounds)
{
    /// <summary>
    /// The track is filled only while the content is taller than the visible area, but the handle
    /// is recomposed every time so its texture follows the current handle height.
    /// </summary>
    public override void ComposeElements(Context context, ImageSurface surface)
    {
        Bounds.CalcWorldBounds();
        if (totalHeight > visibleHeight)
        {
            context.SetSourceRGBA(OverlayTheme.Surface);
            context.Rectangle(Bounds.drawX, Bounds.drawY, Bounds.InnerWidth, Bounds.InnerHeight);
            context.Fill();
        }
        RecomposeHandle();
    }

    public override void RecomposeHandle()
    {
        Bounds.CalcWorldBounds();
        // Both sizes are clamped to at least 1 pixel so the surface is never zero-sized; a handle
        // height of 0.4 truncates to 0 and becomes 1.
        int width = Math.Max(1, (int)Bounds.InnerWidth), height = Math.Max(1, (int)currentHandleHeight);
        using var handle = new ImageSurface(Format.Argb32, width, height);
        using var context = new Context(handle);
        context.SetSourceRGBA(OverlayTheme.Border);
        // Insets the handle 2 pixels on each side and 1 pixel at top and bottom; for width 10 and
        // height 40 it fills a 6 by 38 rectangle at (2, 1).
        context.Rectangle(2, 1, Math.Max(1, width - 4), Math.Max(1, height - 2));
        context.Fill();
        base.generateTexture(handle, ref handleTexture, true);
    }

    public override void RenderInteractiveElements(float deltaTime)
    {
        // When everything fits, the handle is not drawn at all, matching the missing track.
        if (totalHeight > visibleHeight) base.RenderInteractiveElements(deltaTime);
    }

    public override void OnMouseWheel(ICoreClientAPI api, MouseWheelEventArgs args)
    {
        // The wheel reaches the base scroll only when the pointer is over the list viewport or the
        // bar, so wheel turns elsewhere on screen leave the position unchanged.
        if (viewport.PointInside(api.Input.MouseX, api.Input.MouseY) ||
            Bounds.PointInside(api.Input.MouseX, api.Input.MouseY)) base.OnMouseWheel(api, args);
    }
}

/// <summary>Scrollable layer list: per row a visibility toggle, the selectable name,
/// kind badge, opacity and delete.</summary>
public sealed class LayerListView : WindowedListView
{
    private readonly LayerCollection layers;
    /// <summary>
    /// Every click handler hands its action to this delegate instead of calling select, toggle or
    /// delete directly.
    /// </summary>
    private readonly Action<Action> later;
    private readonly Action<string> select;
    private readonly Action<string> toggle;
    private readonly Action<string> delete;
    protected override int RowCount => layers.Layers.Count;
    /// <summary>
    /// Keys are "eye-", "select-" or "delete-" followed by the layer id, refilled on every
    /// BuildRows, so it only covers rows in the loaded window.
    /// </summary>
    private readonly Dictionary<string, GuiElement> controls = new();
    /// <summary>
    /// One closure per changing value of each loaded row; Refresh runs them and BuildRows replaces
    /// them.
    /// </summary>
    private readonly List<Action> refresh = [];

    public LayerListView(ICoreClientAPI api, ElementBounds bounds, ElementBounds clip, double scale,
        LayerCollection layers, Action<Action> later, Action<string> select, Action<string> toggle,
        Action<string> delete) : base(api, bounds, clip, scale, 6)
    {
        this.layers = layers;
        this.later = later;
        this.select = select;
        this.toggle = toggle;
        this.delete = delete;
        unscaledCellSpacing = 0;
        Tabbable = true;
        InsideClipBounds = clip;
        Scroll(0, false);
    }

    /// <summary>
    /// Returns null for unknown keys and for layers outside the loaded window.
    /// </summary>
    public GuiElement? Control(string key) => controls.GetValueOrDefault(key);

    protected override void BuildRows()
    {
        void Register(string key, GuiElement control)
        {
            controls[key] = control;
            Add(control);
        }
        // Each icon button gets a hover hint covering the same 28 by 28 cell.
        void Icon(string key, string icon, string hint, double x, double y, Action action)
        {
            Register(key, new LayerIconButton(api, icon, At(x, y, 28, 28), () => later(action)));
            Add(new GuiElementHoverText(api, hint, Font(12), 250, At(x, y, 28, 28)));
        }

        // Clearing first keeps keys and closures from the previous window from outliving their
        // elements.
        controls.Clear(); refresh.Clear();
        // The Min stops at the last layer: with firstRow 10, LoadedRows 6 and 13 layers, rows 10
        // to 12 are built.
        for (int row = firstRow; row < Math.Min(firstRow + LoadedRows, layers.Layers.Count); row++)
        {
            Overlay layer = layers.Layers[row];
            // Positions are relative to the window start; row 12 with firstRow 10 sits at 2 *
            // RowHeight.
            int y = (row - firstRow) * RowHeight;
            Icon("eye-" + layer.Id, layer.Visible ? "chiselgraph-eye" : "chiselgraph-hidden",
                L10n.Get("layer-toggle-hint", layer.Name), 0, y, () => toggle(layer.Id));
            // The panel behind the name is drawn highlighted when this layer is the selected one.
            Add(new GuiElementCustomDraw(api, At(34, y, 374, 28), (context, _, b) =>
                OverlayTheme.DrawPanel(context, b, layer.Id == layers.SelectedId, false)));
            var font = Font().WithOrientation(EnumTextOrientation.Left);
            var button = new GuiElementTextButton(api, "", font,
                font.Clone().WithColor((double[])OverlayTheme.Accent.Clone()),
                new ActionConsumable(() =>
                {
                    later(() => select(layer.Id));
                    return true;
                }), At(36, y, 333, 28), EnumButtonStyle.None);
            button.SetOrientation(EnumTextOrientation.Left);
            // Caches the last fitted text so the button is only recomposed when the visible label
            // changes.
            string? lastName = null;
            refresh.Add(() =>
            {
                // The selected layer gets a "› " prefix, and the whole label is fitted to 323
                // scaled units.
                string text = UiText.Fit((layer.Id == layers.SelectedId ? "› " : "") + layer.Name, font, 323 * scale);
                if (lastName == text) return;
                lastName = text;
                button.Text = text;
                // Before bounds are initialized, only the text is stored and composing is skipped.
                if (!Bounds.Initialized) return;
                // A throwaway 2 by 2 surface is passed to ComposeElements to re-render the button
                // with its new text.
                using var surface = new ImageSurface(Format.Argb32, 2, 2);
                using var context = new Context(surface);
                button.ComposeElements(context, surface);
            });
            Register("select-" + layer.Id, button);
            var nameHint = new GuiElementHoverText(api, layer.Name, Font(12), 320, At(36, y, 333, 28));
            // The hint keeps its own copy of the name so a rename is detected independently of the
            // button label.
            string hintName = layer.Name;
            Add(nameHint);
            refresh.Add(() =>
            {
                if (hintName != layer.Name)
                {
                    hintName = layer.Name;
                    nameHint.SetNewText(hintName);
                }
            });
            Add(new GuiElementStaticText(api, LayerLibrary.Badge(layer.Kind), EnumTextOrientation.Left,
                At(375, y + 4, 35), Font(11)));
            var alpha = new GuiElementDynamicText(api, "", Font(12), At(420, y + 3, 70));
            string? lastAlpha = null;
            Add(alpha);
            refresh.Add(() =>
            {
                // Opacity is shown as a whole percentage, so 0.456 becomes "46 %".
                string text = $"{layer.Opacity * 100:0} %";
                if (lastAlpha != text)
                {
                    lastAlpha = text;
                    alpha.SetNewText(text);
                }
            });
            Icon("delete-" + layer.Id, "chiselgraph-trash", L10n.Get("layer-delete-hint", layer.Name), 518, y,
                () => delete(layer.Id));
        }
    }

    public override void Refresh()
    {
        // Runs each closure of the loaded rows; closures whose values are unchanged return without
        // touching their element.
        foreach (var update in refresh) update();
    }

    /// <summary>
    /// Layout is written in unscaled units; with scale 1.5, At(34, y, 374) gives x 51, width 561
    /// and height 42.
    /// </summary>
    private ElementBounds At(double x, double y, double w, double h = 28) =>
        ElementBounds.Fixed(x * scale, y * scale, w * scale, h * scale);
    /// <summary>
    /// Sizes of 12 and below use the muted color, and each font gets its own copy of the theme
    /// color array.
    /// </summary>
    private CairoFont Font(float size = 14) => CairoFont.WhiteSmallText().WithFontSize((float)(size * scale))
        .WithColor((double[])(size <= 12 ? OverlayTheme.Muted : OverlayTheme.Text).Clone());
}

/// <summary>Searchable kind list grouped into collapsible families.</summary>
public sealed class LibraryListView : WindowedListView
{
    private readonly Action<Action> later;
    private readonly Action<LayerKind> select;
    private readonly Action changed;
    /// <summary>
    /// Counts heading rows as well as kind rows.
    /// </summary>
    public int TotalRows => rows.Length;
    protected override int RowCount => rows.Length;
    public string Search { get; private set; } = "";
    private readonly Dictionary<string, GuiElement> controls = new();
    /// <summary>
    /// Families whose kind rows are hidden under their heading.
    /// </summary>
    private readonly HashSet<LayerFamily> collapsed = [];
    private Row[] rows = [];

    public LibraryListView(ICoreClientAPI api, ElementBounds bounds, ElementBounds clip,
        double scale, Action<Action> later, Action<LayerKind> select, Action changed) :
        base(api, bounds, clip, scale, 15)
    {
        this.later = later;
        this.select = select;
        this.changed = changed;
        // Builds the full row list before the first scroll.
        Filter("");
        Scroll(0, false);
    }

    /// <summary>Rebuilds the rows from the families whose label or kind labels contain the query,
    /// ignoring case and accents. A changed query expands every family again.</summary>
    public void Filter(string search)
    {
        // Comparing before assigning means a repeated query, as after a collapse toggle, keeps the
        // collapsed families.
        if (Search != search) collapsed.Clear();
        Search = search;
        // Only the trimmed text is matched, while Search keeps the query as typed.
        string query = search.Trim();
        var result = new List<Row>();
        foreach (var family in LayerLibrary.Order)
        {
            string label = LayerLibrary.Label(family);
            // A kind matches if either the family label or its own label contains the query, so a
            // query matching a family name keeps all of that family's kinds.
            bool Found(LayerKind kind)
            {
                string text = ShapeCatalog.Label(kind);
                return CultureInfo.CurrentCulture.CompareInfo.IndexOf(label, query,
                    CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0 ||
                    CultureInfo.CurrentCulture.CompareInfo.IndexOf(text, query,
                    CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0;
            }
            var kinds = LayerLibrary.Kinds(family).Where(Found).ToArray();
            // Families with no matching kind are dropped, heading included.
            if (kinds.Length == 0) continue;
            bool closed = collapsed.Contains(family);
            // The heading is added even when collapsed, so a collapsed family shows as a single
            // row.
            result.Add(new Row(family, null, label));
            if (!closed) result.AddRange(kinds.Select(kind =>
                new Row(family, kind, ShapeCatalog.Label(kind))));
        }
        rows = [.. result];
    }

    protected override void BuildRows()
    {
        ElementBounds B(double x, double y, double w) =>
            ElementBounds.Fixed(x * scale, y * scale, w * scale, 28 * scale);
        controls.Clear();
        // An empty result shows a single message row instead of buttons.
        if (rows.Length == 0)
        {
            Add(new GuiElementStaticText(api, L10n.Get("library-empty"), EnumTextOrientation.Left, B(8, 0, 530), Font()));
            return;
        }
        for (int i = firstRow; i < firstRow + LoadedRows; i++)
        {
            var row = rows[i];
            double y = (i - firstRow) * RowHeight;
            bool heading = row.Kind is null;
            if (heading)
            {
                Add(new GuiElementCustomDraw(api, B(0, y, 548), (context, _, bounds) =>
                    OverlayTheme.DrawPanel(context, bounds, false, false)));
                bool closed = collapsed.Contains(row.Family);
                Add(new GuiElementCustomDraw(api, B(8, y, 12), (context, _, b) =>
                {
                    // Draws a triangle of half the cell width that points right when collapsed and
                    // down when expanded.
                    double left = b.drawX, side = b.InnerWidth / 2, top = b.drawY + (b.InnerHeight - side) / 2;
                    context.SetSourceRGBA(OverlayTheme.Muted); context.MoveTo(left, top);
                    context.LineTo(left + side, closed ? top + side / 2 : top);
                    context.LineTo(closed ? left : left + side / 2, top + side); context.ClosePath(); context.Fill();
                }));
            }
            var font = Font(heading ? 13 : 14); font = font.WithOrientation(EnumTextOrientation.Left);
            // Shared by the label button and the arrow button of a heading, so both react the same
            // way.
            var clicked = new ActionConsumable(() =>
            {
                later(() =>
                {
                    // Kind rows select their kind; heading rows toggle collapse, because Remove
                    // returns false when the family was not collapsed.
                    if (row.Kind is { } kind) select(kind);
                    else if (!collapsed.Remove(row.Family)) collapsed.Add(row.Family);
                    // Rebuilding with the unchanged query keeps the collapse set, and changed then
                    // tells the owner the rows differ.
                    Filter(Search);
                    changed();
                });
                return true;
            });
            var button = new GuiElementTextButton(api, UiText.Fit(row.Text, font, 470 * scale),
                font, font.Clone().WithColor((double[])OverlayTheme.Accent.Clone()), clicked,
                B(22, y, heading ? 516 : 482), EnumButtonStyle.None);
            // A label-less button over the arrow area makes the arrow itself clickable.
            if (heading) Add(new GuiElementTextButton(api, "", font, font, clicked, B(0, y, 22), EnumButtonStyle.None));
            button.SetOrientation(EnumTextOrientation.Left);
            // Kind rows are keyed "kind-" plus the kind, headings "family-" plus the family.
            controls[row.Kind is { } exact ? "kind-" + exact : "family-" + row.Family] = button;
            Add(button);
            if (row.Kind is { } badgeKind) Add(new GuiElementStaticText(api, LayerLibrary.Badge(badgeKind), EnumTextOrientation.Left,
                B(511, y + 4, 34), Font(11)));
        }
    }

    private CairoFont Font(float size = 14) => CairoFont.WhiteSmallText().WithFontSize((float)(size * scale))
        .WithColor((double[])OverlayTheme.Text.Clone());
    public GuiElement? Control(string key) => controls.GetValueOrDefault(key);

    /// <summary>A family heading when Kind is null, otherwise an entry for a concrete kind.</summary>
    private sealed record Row(LayerFamily Family, LayerKind? Kind, string Text);
}
