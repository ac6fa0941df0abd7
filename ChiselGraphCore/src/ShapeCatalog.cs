/*
 * Builds a layer's outline paths. Each kind first yields paths in the unit square; every point is
 * then quarter-turned by Rotation, optionally mirrored, scaled to Width and Height, and, when
 * transform is set, rotated by ShapeRotation.Apply. Axes with symmetry switched on return
 * SymmetryLayout's guide instead and skip all of these steps.
 */
namespace ChiselGraph.Core;

public static partial class ShapeCatalog
{
	public static ShapePath[] Paths(Overlay layer, bool validate = true, bool transform = true)
	{
		if (validate)
			layer.Validate();
		if (layer.Kind == LayerKind.Axes && layer.Symmetry != SymmetryDirection.Off)
			return SymmetryLayout.Guide(layer);
		// For an odd Rotation the unit shape is drawn in the swapped frame, so size-dependent
		// shapes use the width and height from before the turn.
		var width = layer.Rotation % 2 == 0 ? layer.Width : layer.Height;
		var height = layer.Rotation % 2 == 0 ? layer.Height : layer.Width;
		// The sample count grows with the square root of the larger side, is rounded up to a
		// multiple of 4, and is held to 32..1024. A side of 100 gives ceil(π·80) = 252, which is
		// already a multiple of 4.
		var samples = Math.Clamp((((int)Math.Ceiling(Math.PI * Math.Sqrt(Math.Max(width, height) * 64)) + 3) / 4) * 4, 32, 1024);
		var raw = layer.Kind switch
		{
			LayerKind.Image => Array.Empty<ShapePath>(),
			LayerKind.Line => new[] { new ShapePath(new[] { new Point2(0, 0), new Point2(1, 1) }, false) },
			LayerKind.Axes => new[] { new ShapePath(new[] { new Point2(0, .5), new Point2(1, .5) }, false), new ShapePath(new[] { new Point2(.5, 0), new Point2(.5, 1) }, false) },
			LayerKind.Rectangle or LayerKind.Square or LayerKind.GoldenRectangle => new[] { new ShapePath(new Point2[] { new(0, 0), new(1, 0), new(1, 1), new(0, 1) }, true) },
			LayerKind.Triangle => new[] { new ShapePath(new Point2[] { new(0, 0), new(1, 0), new(.5, 1) }, true) },
			LayerKind.RightTriangle => new[] { new ShapePath(new Point2[] { new(0, 0), new(1, 0), new(0, 1) }, true) },
			LayerKind.Polygon => new[] { new ShapePath(Normalize(Polygon(layer.Sides)), true) },
			LayerKind.Circle or LayerKind.Ellipse => new[] { new ShapePath(Ellipse(t => new(.5 + .5 * Math.Cos(2 * Math.PI * t), .5 + .5 * Math.Sin(2 * Math.PI * t)), samples), true) },
			LayerKind.RoundArch or LayerKind.EllipticArch => new[] { new ShapePath(Ellipse(t => new(.5 - .5 * Math.Cos(Math.PI * t), Math.Sin(Math.PI * t)), samples), false) },
			LayerKind.ParabolicArch => new[] { new ShapePath(Ellipse(t => new(t, 4 * t * (1 - t)), samples), false) },
			LayerKind.PointedArch => new[] { new ShapePath(Pointed(width, Math.Max(height, width / 2), samples), false) },
			LayerKind.SegmentalArch or LayerKind.CatenaryArch => new[] { new ShapePath(ArchProfiles.Points(layer.Kind, width, height, samples), false) },
			LayerKind.Arcade => ArchitecturalGeometry.ArcadePaths(layer),
			_ => throw new ArgumentOutOfRangeException(nameof(layer))
		};
		return raw.Select(path => new ShapePath(path.Points.Select(p =>
		{
			// These are quarter-turns inside the unit square, so every result stays in [0, 1];
			// Rotation 1 sends (1, 0) to (0, 0).
			var turned = layer.Rotation switch
			{
				1 => new Point2(p.Y, 1 - p.X),
				2 => new Point2(1 - p.X, 1 - p.Y),
				3 => new Point2(1 - p.Y, p.X),
				_ => p
			};
			// Mirroring flips X after the turn, and the point is then scaled by the stored Width
			// and Height.
			var point = new Point((layer.Mirror ? 1 - turned.X : turned.X) * layer.Width, turned.Y * layer.Height, 0);
			if (transform)
				point = ShapeRotation.Apply(layer, point);
			return new Point2(point.X, point.Y);
		}).ToArray(), path.Closed)).ToArray();
	}

	private static Point2[] Ellipse(Func<double, Point2> at, int samples, int count = 0) =>
		Enumerable.Range(0, (count > 0 ? count : samples) + 1).Select(i => at(i / (double)(count > 0 ? count : samples))).ToArray();

	private static Point2[] Normalize(Point2[] points)
	{
		var x = points.Min(p => p.X);
		var y = points.Min(p => p.Y);
		var w = points.Max(p => p.X) - x;
		var h = points.Max(p => p.Y) - y;
		// Stretches the points' bounding box to fill the unit square exactly.
		return points.Select(p => new Point2((p.X - x) / w, (p.Y - y) / h)).ToArray();
	}

	private static Point2[] Pointed(double w, double h, int samples)
	{
		var r = w / 2;
		// The left arc's centre lies on the springing line at a distance offset right of the
		// midline. Its radius of offset + r passes through both (0, 0) and the apex (r, h): w = 2,
		// h = 2 gives offset 1.5 and radius 2.5.
		var offset = (h * h - r * r) / (2 * r);
		var radius = offset + r;
		// Paths passes a height of at least w/2, and Resize clamps to the same bound.
		if (h < r - 1e-8)
			throw new InvalidDataException(L10n.Get("error-pointedarch-height"));
		// This is the angle swept at the centre from the springing point up to the apex.
		var angle = Math.Atan2(h, offset);
		var points = new List<Point2>();
		for (var i = 0; i <= samples; i++)
		{
			var theta = angle * i / samples;
			points.Add(new Point2((offset - radius * Math.Cos(theta) + r) / w, radius * Math.Sin(theta) / h));
		}
		// The right half mirrors the left points in reverse order and starts below the apex, so
		// the apex appears only once.
		for (var i = samples - 1; i >= 0; i--)
			points.Add(new(1 - points[i].X, points[i].Y));
		return points.ToArray();
	}
}
