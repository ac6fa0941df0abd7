namespace ChiselGraph;

using System;
using Cairo;
using Vintagestory.API.Client;

/// <summary>Virtualises an arbitrarily long vertical list by building only the rows near the viewport.</summary>
public abstract class WindowedListView : GuiElementContainer
{
    protected const int RowHeight = 31;
    private readonly int capacity;
    private bool composed;
    protected readonly double scale;
    protected int firstRow = -1;

    protected WindowedListView(ICoreClientAPI api, ElementBounds bounds, ElementBounds clip,
        double scale, int capacity) : base(api, bounds)
    {
        this.scale = scale;
        this.capacity = capacity;
        unscaledCellSpacing = 0;
        Tabbable = true;
        InsideClipBounds = clip;
    }

    protected abstract int RowCount { get; }
    /// <summary>
    /// Rows actually built: capacity, or fewer near the end of the list.
    /// </summary>
    public int LoadedRows => Math.Max(0, Math.Min(capacity, RowCount - firstRow));

    /// <summary>Moves to the relative reader position and rebuilds only when its visible window changes.</summary>
    public void Scroll(double position, bool rebuild = false)
    {
        // Keep one spare row above the viewport so smooth motion does not reveal empty space.
        var first = Math.Max(0, (int)Math.Floor(position / RowHeight) - 1);
        // Example: position 100 gives first row 2, so the window starts at 62 and is shifted up by
        // 38 units times scale.
        Bounds.fixedY = (first * RowHeight - position) * scale;
        if (firstRow != first || rebuild)
        {
            foreach (var element in Elements) element.Dispose();
            Clear();
            firstRow = first;
            BuildRows();
            CalcTotalHeight();
            if (composed)
            {
                Bounds.CalcWorldBounds();
                // Rows rebuilt after the first composition are composed at once. The 2×2 surface
                // only supplies a drawing context.
                using var surface = new ImageSurface(Format.Argb32, 2, 2);
                using var context = new Context(surface);
                base.ComposeElements(context, surface);
                Refresh();
            }
        }
        if (Bounds.Initialized) Bounds.CalcWorldBounds();
    }

    public override void ComposeElements(Context context, ImageSurface surface)
    {
        base.ComposeElements(context, surface);
        composed = true;
    }

    protected abstract void BuildRows();
    public virtual void Refresh() { }
}
