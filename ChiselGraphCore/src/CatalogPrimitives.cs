/*
 * Defines the 2D point, grid cell and path records used for shape outlines, plus ShapeCatalog
 * helpers for labels and aspect ratios and for resizing a layer so that any fixed ratio is kept.
 * Resize hands volume kinds to VolumeCatalog; for other kinds it derives the other side from
 * Ratio, then range-checks both sides before storing them.
 */
namespace ChiselGraph.Core;

public readonly record struct Point2(double X, double Y);
public readonly record struct Cell(int X, int Y);
public sealed record ShapePath(Point2[] Points, bool Closed);

public static partial class ShapeCatalog
{
	public static string Label(LayerKind kind) => L10n.EnumLabel("shape", kind);
	public static string ModeLabel(ShapeDisplay mode) => L10n.EnumLabel("mode", mode);
	public static double? Ratio(Overlay layer)
	{
		if (layer.FreeDimensions)
			return null;
		// A stored RatioSize takes precedence, so 16 by 9 gives about 1.78; otherwise the kind's
		// definition supplies its natural aspect.
		return layer.RatioSize is { } size ? size.X / size.Y : ShapeDefinition.For(layer.Kind).NaturalAspect(layer);
	}

	public static double PolygonRatio(int sides)
	{
		var points = Polygon(sides);
		// This is width over height of the unit polygon's bounding box, starting from the top
		// vertex; 4 sides puts points on both axes, giving a 2 by 2 box and ratio 1.
		return (points.Max(p => p.X) - points.Min(p => p.X)) / (points.Max(p => p.Y) - points.Min(p => p.Y));
	}

	public static void Resize(Overlay layer, double value, bool width)
	{
		if (VolumeCatalog.IsVolume(layer.Kind))
		{
			VolumeCatalog.Resize(layer, value, width ? 0 : 1);
			return;
		}
		var w = width ? value : layer.Width;
		var h = width ? layer.Height : value;
		if (Ratio(layer) is { } ratio)
		{
			if (width) h = w / ratio;
			else w = h * ratio;
		}
		// A pointed arch with no set ratio needs a height of at least half its width. An odd
		// Rotation swaps which side gets clamped.
		if (layer.Kind == LayerKind.PointedArch && !layer.FreeDimensions && layer.RatioSize is null)
		{
			if (layer.Rotation % 2 == 0) h = Math.Max(h, w / 2);
			else w = Math.Max(w, h / 2);
		}
		if (!Overlay.ValidSize(w, layer.MaximumSize) || !Overlay.ValidSize(h, layer.MaximumSize))
			throw new InvalidOperationException(L10n.Get("error-shape-size-range", layer.MaximumSize));
		layer.Width = w;
		layer.Height = h;
	}

	private static Point2[] Polygon(int sides) => Enumerable.Range(0, sides).Select(i => new Point2(
		Math.Cos(Math.PI / 2 + (i * 2 * Math.PI / sides)),
		Math.Sin(Math.PI / 2 + (i * 2 * Math.PI / sides)))).ToArray();
}
