// Stand-in for the Vintage Story game client (the game cannot be had here): written from the mod's calls only.
namespace Vintagestory.API.Client;

/// <summary>Fixed units are scaled by the GUI scale; positions are relative to the parent's content box, or the screen.</summary>
public class ElementBounds
{
    internal static ICoreClientAPI Api;
    public ElementBounds ParentBounds;
    public List<ElementBounds> ChildBounds = new();
    public EnumDialogArea Alignment;
    public ElementSizing horizontalSizing, verticalSizing;
    public double fixedX, fixedY, fixedWidth, fixedHeight, fixedPaddingX, fixedPaddingY, fixedOffsetX, fixedOffsetY;
    public double absPaddingX, absPaddingY, renderX, renderY, drawX, drawY, bgDrawX, bgDrawY;
    public bool Initialized;
    public double InnerWidth { get; private set; }
    public double InnerHeight { get; private set; }
    public double OuterWidth => InnerWidth + 2 * absPaddingX;
    public double OuterHeight => InnerHeight + 2 * absPaddingY;

    public static ElementBounds Fixed(double x, double y, double w, double h) =>
        new() { fixedX = x, fixedY = y, fixedWidth = w, fixedHeight = h };
    public ElementBounds WithSizing(ElementSizing sizing) { horizontalSizing = verticalSizing = sizing; return this; }
    public ElementBounds WithAlignment(EnumDialogArea area) { Alignment = area; return this; }
    public ElementBounds WithFixedOffset(double x, double y) { fixedOffsetX = x; fixedOffsetY = y; return this; }
    public ElementBounds WithFixedPadding(double padding) { fixedPaddingX = fixedPaddingY = padding; return this; }

    public ElementBounds FlatCopy()
    {
        var copy = (ElementBounds)MemberwiseClone();
        copy.ParentBounds = null;
        copy.ChildBounds = new();
        return copy;
    }

    public bool PointInside(int x, int y) => x >= renderX && x < renderX + OuterWidth && y >= renderY && y < renderY + OuterHeight;

    public void CalcWorldBounds()
    {
        Measure();
        if (ParentBounds is { } p) Place(p.renderX + p.absPaddingX, p.renderY + p.absPaddingY, p.InnerWidth, p.InnerHeight);
        else Place(0, 0, Api?.Render.FrameWidth ?? 0, Api?.Render.FrameHeight ?? 0);
    }

    double Offset(double fixedPos, double offset) => Alignment == EnumDialogArea.None ? GuiElement.scaled(fixedPos + offset) : 0;

    void Measure()
    {
        absPaddingX = GuiElement.scaled(fixedPaddingX);
        absPaddingY = GuiElement.scaled(fixedPaddingY);
        foreach (var child in ChildBounds) child.Measure();
        InnerWidth = horizontalSizing == ElementSizing.FitToChildren
            ? ChildBounds.Select(c => c.Offset(c.fixedX, c.fixedOffsetX) + c.OuterWidth).DefaultIfEmpty().Max() : GuiElement.scaled(fixedWidth);
        InnerHeight = verticalSizing == ElementSizing.FitToChildren
            ? ChildBounds.Select(c => c.Offset(c.fixedY, c.fixedOffsetY) + c.OuterHeight).DefaultIfEmpty().Max() : GuiElement.scaled(fixedHeight);
    }

    void Place(double x, double y, double width, double height)
    {
        // Only these three areas move the box here, and any other alignment leaves it at the
        // parent's top left. The game places each of its dialog areas, such as the centred and
        // left ones, by its alignment.
        var (ax, ay) = Alignment switch
        {
            EnumDialogArea.CenterTop => ((width - OuterWidth) / 2, 0),
            EnumDialogArea.CenterBottom => ((width - OuterWidth) / 2, height - OuterHeight),
            EnumDialogArea.RightMiddle => (width - OuterWidth, (height - OuterHeight) / 2),
            _ => (0d, 0d)
        };
        renderX = x + ax + GuiElement.scaled(fixedX + fixedOffsetX);
        renderY = y + ay + GuiElement.scaled(fixedY + fixedOffsetY);
        var root = this;
        while (root.ParentBounds != null) root = root.ParentBounds;
        bgDrawX = renderX - root.renderX;
        bgDrawY = renderY - root.renderY;
        drawX = bgDrawX + absPaddingX;
        drawY = bgDrawY + absPaddingY;
        Initialized = true;
        foreach (var child in ChildBounds) child.Place(renderX + absPaddingX, renderY + absPaddingY, InnerWidth, InnerHeight);
    }
}
