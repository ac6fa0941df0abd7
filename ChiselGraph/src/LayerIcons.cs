/*
 * Registers three Cairo vector icons in the client icon table: an open eye, a crossed-out eye and
 * a trash can. Each draws on a 24 by 24 grid scaled to the requested width and height.
 */
#nullable disable
using System;
using Vintagestory.API.Client;

namespace ChiselGraph;

/// <summary>Small vector icons for layer visibility and removal.</summary>
public static class LayerIcons
{
    public static void Register(IconUtil icons)
    {
        // The two eye icons share Draw and differ only in the hidden flag.
        icons.CustomIcons["chiselgraph-eye"] = (c, x, y, w, h, rgba) => Draw(c, x, y, w, h, rgba, false);
        icons.CustomIcons["chiselgraph-hidden"] = (c, x, y, w, h, rgba) => Draw(c, x, y, w, h, rgba, true);
        icons.CustomIcons["chiselgraph-trash"] = (c, x, y, w, h, rgba) =>
        {
            c.Save(); c.Translate(x, y); c.Scale(w / 24f, h / 24f);
            // Alpha defaults to 1 when the colour array has only three components.
            c.SetSourceRGBA(rgba[0], rgba[1], rgba[2], rgba.Length > 3 ? rgba[3] : 1);
            c.LineWidth = 1.8;
            c.MoveTo(4, 6); c.LineTo(20, 6);
            c.MoveTo(9, 6); c.LineTo(9, 3); c.LineTo(15, 3); c.LineTo(15, 6);
            c.MoveTo(6, 8); c.LineTo(7, 21); c.LineTo(17, 21); c.LineTo(18, 8);
            c.MoveTo(10, 10); c.LineTo(10, 18); c.MoveTo(14, 10); c.LineTo(14, 18);
            c.Stroke(); c.Restore();
        };
    }

    internal static void Draw(Cairo.Context c, int x, int y, float w, float h, double[] rgba, bool hidden)
    {
        // Save and Restore keep the translation, scale and colour from leaking into the caller's
        // context.
        c.Save(); c.Translate(x, y); c.Scale(w / 24f, h / 24f);
        c.SetSourceRGBA(rgba[0], rgba[1], rgba[2], rgba.Length > 3 ? rgba[3] : 1);
        c.LineWidth = 1.8;
        c.MoveTo(2, 12); c.CurveTo(7, 4, 17, 4, 22, 12); c.CurveTo(17, 20, 7, 20, 2, 12);
        c.Stroke(); c.Arc(12, 12, 3, 0, Math.PI * 2); c.Stroke();
        // The hidden variant adds a diagonal stroke from top left to bottom right across the eye.
        if (hidden) { c.MoveTo(3, 3); c.LineTo(21, 21); c.Stroke(); }
        c.Restore();
    }
}
