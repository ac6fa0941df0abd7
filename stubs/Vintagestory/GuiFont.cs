// Stand-in for the Vintage Story game client (the game cannot be had here): written from the mod's calls only.
using Cairo;

namespace Vintagestory.API.Client;

/// <summary>Cairo toy-text font; sizes are unscaled and scaled by the GUI scale when set up.</summary>
public class CairoFont
{
    static CairoFont() => AppDomain.CurrentDomain.ProcessExit += (_, _) => { measure.Dispose(); measureSurface.Dispose(); };
    static readonly ImageSurface measureSurface = new(Format.Argb32, 1, 1);
    static readonly Context measure = new(measureSurface);
    public double UnscaledFontsize = 14;
    public double[] Color = [1, 1, 1, 1];
    public EnumTextOrientation Orientation;
    public string Fontname = "Sans";

    public static CairoFont WhiteSmallText() => new();
    public static CairoFont WhiteDetailText() => new() { UnscaledFontsize = 12 };
    public CairoFont WithFontSize(float size) { UnscaledFontsize = size; return this; }
    public CairoFont WithColor(double[] color) { Color = color; return this; }
    public CairoFont WithOrientation(EnumTextOrientation orientation) { Orientation = orientation; return this; }

    public CairoFont Clone()
    {
        var font = (CairoFont)MemberwiseClone();
        font.Color = (double[])Color.Clone();
        return font;
    }

    public void SetupContext(Context ctx)
    {
        ctx.SelectFontFace(Fontname, FontSlant.Normal, FontWeight.Normal);
        ctx.SetFontSize(GuiElement.scaled(UnscaledFontsize));
        ctx.SetSourceRGBA(Color);
    }

    public TextExtents GetTextExtents(string text)
    {
        lock (measure)
        {
            SetupContext(measure);
            return measure.TextExtents(text ?? "");
        }
    }
}

public static class GuiStyle
{
    public static double ElementToDialogPadding = 20;
}

public class IconUtil
{
    public IconUtil(ICoreClientAPI capi) { }
    public Dictionary<string, DrawIconDelegate> CustomIcons = new();

    /// <summary>
    /// Besides custom icons, only plus is drawn here and any other name draws nothing, while the
    /// game's IconUtil draws many built-in icons.
    /// </summary>
    public void DrawIcon(Context cr, string name, double x, double y, double w, double h, double[] rgba)
    {
        if (CustomIcons.TryGetValue(name, out var draw)) { draw(cr, (int)x, (int)y, (float)w, (float)h, rgba); return; }
        if (name != "plus") return;
        cr.SetSourceRGBA(rgba);
        cr.LineWidth = Math.Max(1, w / 8);
        cr.MoveTo(x + w / 2, y); cr.LineTo(x + w / 2, y + h);
        cr.MoveTo(x, y + h / 2); cr.LineTo(x + w, y + h / 2);
        cr.Stroke();
    }
}

public static class CairoExtensions
{
    public static void SetSourceRGBA(this Context ctx, double[] rgba) => ctx.SetSourceRGBA(rgba[0], rgba[1], rgba[2], rgba.Length > 3 ? rgba[3] : 1);
}
