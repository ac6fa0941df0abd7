// Stand-in for the Vintage Story game client (the game cannot be had here): written from the mod's calls only.
using Cairo;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace Vintagestory.API.Client;

public abstract class GuiElement
{
    public ElementBounds Bounds;
    protected ICoreClientAPI api;
    public bool HasFocus { get; private set; }
    public virtual double Scale { get; set; } = 1;
    public virtual ElementBounds InsideClipBounds { get; set; }
    public virtual bool Focusable => false;

    public GuiElement(ICoreClientAPI api, ElementBounds bounds)
    {
        this.api = api;
        Bounds = bounds;
    }

    public static double scaled(double value) => value * RuntimeEnv.GUIScale;
    public bool IsPositionInside(int x, int y) => Bounds.PointInside(x, y) && (InsideClipBounds?.PointInside(x, y) ?? true);

    /// <summary>
    /// The dispose flag is ignored and the surface is left open, while the game's generateTexture
    /// disposes it by default; callers in this stub wrap the surface in using instead.
    /// </summary>
    protected void generateTexture(ImageSurface surface, ref LoadedTexture texture, bool dispose = true) => Upload(api, surface, ref texture);

    internal static void Upload(ICoreClientAPI api, ImageSurface surface, ref LoadedTexture texture)
    {
        surface.Flush();
        texture ??= new LoadedTexture(api);
        texture.Set(surface.Width, surface.Height, surface.Data);
    }

    // The game art is missing here: the pattern is a blank placeholder.
    public static void fillWithPattern(ICoreClientAPI capi, Context ctx, AssetLocation location, bool nearestScalingFiltering, bool preserve, int mulAlpha, float scale)
    {
        if (!preserve) ctx.NewPath();
    }

    internal static ImageSurface Surface(ElementBounds b) =>
        new(Format.Argb32, Math.Max(1, (int)Math.Ceiling(b.OuterWidth)), Math.Max(1, (int)Math.Ceiling(b.OuterHeight)));

    internal static void DrawText(Context ctx, CairoFont font, string text, EnumTextOrientation orientation, double x, double y, double w, double h, bool middle)
    {
        text ??= "";
        font.SetupContext(ctx);
        var extents = ctx.FontExtents;
        double left = orientation == EnumTextOrientation.Center ? x + (w - ctx.TextExtents(text).XAdvance) / 2 : x;
        ctx.MoveTo(left, middle ? y + (h + extents.Ascent - extents.Descent) / 2 : y + extents.Ascent);
        ctx.ShowText(text);
    }

    protected void Show(LoadedTexture texture)
    {
        if (texture != null) api.Render.Render2DTexturePremultipliedAlpha(texture.TextureId, Bounds);
    }

    public virtual void BeforeCalcBounds() { }
    public virtual void ComposeElements(Context ctx, ImageSurface surface) { }
    public virtual void RenderInteractiveElements(float deltaTime) { }
    public virtual void OnMouseDown(ICoreClientAPI api, MouseEvent args) { if (IsPositionInside(args.X, args.Y)) OnMouseDownOnElement(api, args); }
    public virtual void OnMouseDownOnElement(ICoreClientAPI api, MouseEvent args) { }
    public virtual void OnMouseUp(ICoreClientAPI api, MouseEvent args) { }
    public virtual void OnMouseMove(ICoreClientAPI api, MouseEvent args) { }
    public virtual void OnMouseWheel(ICoreClientAPI api, MouseWheelEventArgs args) { }
    public virtual void OnKeyDown(ICoreClientAPI api, KeyEvent args) { }
    public virtual void OnFocusGained() => HasFocus = true;
    public virtual void OnFocusLost() => HasFocus = false;
    public virtual void Dispose() { }
}

public abstract class GuiElementControl(ICoreClientAPI capi, ElementBounds bounds) : GuiElement(capi, bounds)
{
    public virtual bool Enabled { get; set; } = true;
    public override bool Focusable => Enabled;
}
