/*
 * Shortens text to one line that fits a width scaled by the GUI scale, cutting only between whole
 * text elements and ending with an ellipsis, or returning an empty string when even the ellipsis
 * does not fit.
 */
namespace ChiselGraph;

using System;
using System.Globalization;
using Vintagestory.API.Client;
using Vintagestory.API.Config;

public static class UiText
{
    public static string Fit(string text, CairoFont font, double unscaledWidth)
    {
        text = text.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
        var width = Math.Max(0, unscaledWidth * RuntimeEnv.GUIScale);
        static bool Fits(string value, CairoFont font, double maximum)
        {
            var extents = font.GetTextExtents(value);
            return Math.Max(extents.Width + Math.Max(0, extents.XBearing), extents.XAdvance) <= maximum;
        }
        if (Fits(text, font, width)) return text;
        if (!Fits("…", font, width)) return "";
        var boundaries = StringInfo.ParseCombiningCharacters(text);
        // Binary search over text-element counts: low is always a count known to fit with the
        // ellipsis, starting at zero because the bare ellipsis fit, and middle rounds up so every
        // pass shrinks the range.
        int low = 0, high = boundaries.Length;
        while (low < high)
        {
            var middle = (low + high + 1) / 2;
            var stop = middle == boundaries.Length ? text.Length : boundaries[middle];
            if (Fits(text[..stop] + "…", font, width)) low = middle;
            else high = middle - 1;
        }
        return text[..(low == boundaries.Length ? text.Length : boundaries[low])] + "…";
    }
}
