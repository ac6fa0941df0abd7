/*
 * Covers quaternion rotations (Rotation3) and the ShapeRotation helpers that turn layers. Flat
 * layers use a single in-plane Angle in degrees, while volume kinds keep a Pose quaternion that
 * acts in the layer's right/up/normal basis. Turn either composes a new axis rotation onto the
 * pose or wraps the angle. Apply maps local points through whichever of the two applies, and
 * Bounds, DistanceSquared and Transform are all built on Apply. Reset and Turn both set SliceIndex
 * back to 0.
 */
using System.Text.Json.Serialization;

namespace ChiselGraph.Core;

public readonly record struct Rotation3(double X, double Y, double Z, double W)
{
	public static Rotation3 Identity => new(0, 0, 0, 1);
	/// <summary>
	/// Only the vector part is tested, so W = -1 with a zero vector also counts as identity, which
	/// is the same rotation.
	/// </summary>
	[JsonIgnore] public bool IsIdentity => Math.Abs(X) + Math.Abs(Y) + Math.Abs(Z) < 1e-10;
	/// <summary>
	/// The conjugate equals the inverse only for unit quaternions, which is the condition Valid
	/// checks.
	/// </summary>
	[JsonIgnore] public Rotation3 Inverse => new(-X, -Y, -Z, W);
	[JsonIgnore] public bool Valid => double.IsFinite(X + Y + Z + W) && Math.Abs(X * X + Y * Y + Z * Z + W * W - 1) < 1e-8;
	// The generated ToString would print Inverse, itself a Rotation3, without end.
	private bool PrintMembers(System.Text.StringBuilder builder) { builder.Append($"X = {X}, Y = {Y}, Z = {Z}, W = {W}"); return true; }

	public Point Apply(Point p)
	{
		var qv = new Point(X, Y, Z);
		var t = qv.Cross(p) * 2;
		// This is the cross-product form of q p q⁻¹ for a unit quaternion: p + 2W(q×p) +
		// q×(2(q×p)).
		return p + t * W + qv.Cross(t);
	}

	public static Rotation3 Around(RotationAxis axis, double degrees)
	{
		// Quaternions use half the angle in radians, so 90 degrees about Z gives half = π/4 and
		// the result (0, 0, 0.707, 0.707).
		var half = degrees * Math.PI / 360;
		var sin = Math.Sin(half);
		return new(
			axis == RotationAxis.X ? sin : 0,
			axis == RotationAxis.Y ? sin : 0,
			axis == RotationAxis.Z ? sin : 0,
			Math.Cos(half));
	}

	/// <summary>
	/// This is the Hamilton product: the result rotates by b first, then by a. Dividing by the
	/// length keeps the result at unit length after repeated compositions.
	/// </summary>
	public static Rotation3 operator *(Rotation3 a, Rotation3 b)
	{
		var v = new Point(a.X, a.Y, a.Z) * b.W + new Point(b.X, b.Y, b.Z) * a.W +
			new Point(a.X, a.Y, a.Z).Cross(new Point(b.X, b.Y, b.Z));
		var w = a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z;
		var length = Math.Sqrt(v.Dot(v) + w * w);
		return new(v.X / length, v.Y / length, v.Z / length, w / length);
	}
}

public static class ShapeRotation
{
	public static double[] Suggestions(Overlay layer)
	{
		// For sided kinds, half the central angle comes first: 6 sides gives 30. Distinct removes
		// it when it matches a fixed entry, as 4 sides giving 45 does.
		var angles = layer.Kind == LayerKind.Polygon || VolumeCatalog.HasSides(layer.Kind)
			? new[] { 180.0 / layer.Sides, 15, 45, 90, 180 }
			: new double[] { 15, 45, 90, 180 };
		return angles.Distinct().ToArray();
	}

	public static void Reset(Overlay layer)
	{
		layer.Angle = 0;
		layer.Pose = Rotation3.Identity;
		// Odd quarter-turns work with swapped sides, so width, height and any RatioSize are
		// swapped when Rotation goes back to 0.
		if (layer.Rotation % 2 != 0)
		{
			(layer.Width, layer.Height) = (layer.Height, layer.Width);
			if (layer.RatioSize is { } ratio)
				layer.RatioSize = ratio with { X = ratio.Y, Y = ratio.X };
		}
		layer.Rotation = 0;
		layer.SliceIndex = 0;
	}

	public static bool Active(Overlay layer) => VolumeCatalog.IsVolume(layer.Kind)
		? !layer.Pose.IsIdentity
		: Math.Abs(layer.Angle) > 1e-10;

	public static (Point Right, Point Up, Point Normal) Basis(Overlay layer)
	{
		var (u, v, n) = Geometry.Basis(Geometry.EffectiveFace(layer));
		return (u, v, layer.ReverseExtrusion && VolumeCatalog.IsVolume(layer.Kind) ? n * -1 : n);
	}

	public static Point Apply(Overlay layer, Point point, bool inverse = false)
	{
		if (!VolumeCatalog.IsVolume(layer.Kind))
		{
			// Flat layers rotate about the local origin in the XY plane, and the inverse simply
			// negates the angle.
			var radians = layer.Angle * Math.PI / 180 * (inverse ? -1 : 1);
			var (cos, sin) = (Math.Cos(radians), Math.Sin(radians));
			return new(cos * point.X - sin * point.Y, sin * point.X + cos * point.Y, point.Z);
		}
		var (u, v, n) = Basis(layer);
		// Local coordinates are first expressed in world axes, then rotated by the pose, then
		// projected back onto the same basis, so the result stays in layer-local terms.
		var world = u * point.X + v * point.Y + n * point.Z;
		var rotation = inverse ? layer.Pose.Inverse : layer.Pose;
		var rotated = rotation.Apply(world);
		return new(rotated.Dot(u), rotated.Dot(v), rotated.Dot(n));
	}

	public static void Turn(Overlay layer, RotationAxis axis, double degrees)
	{
		if (!double.IsFinite(degrees) || Math.Abs(degrees) > 360 || !Enum.IsDefined(axis))
			throw new InvalidOperationException(L10n.Get("error-angle"));
		if (VolumeCatalog.IsVolume(layer.Kind))
			layer.Pose = Rotation3.Around(axis, degrees) * layer.Pose;
		else
			layer.Angle = ((layer.Angle + degrees) % 360 + 360) % 360;
		layer.SliceIndex = 0;
	}

	public static (Point Min, Point Max) Bounds(Overlay layer)
	{
		var points = new List<Point>();
		// Every corner of the box is rotated and the extremes are kept, giving an axis-aligned box
		// in local space; flat layers repeat z = 0.
		foreach (var x in new[] { 0, layer.Width })
		foreach (var y in new[] { 0, layer.Height })
		foreach (var z in new[] { 0, VolumeCatalog.IsVolume(layer.Kind) ? layer.Span : 0 })
			points.Add(Apply(layer, new(x, y, z)));
		return (new(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
			new(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)));
	}

	public static double DistanceSquared(Overlay layer, Plane plane, Point camera)
	{
		var relative = camera - plane.Origin;
		var local = new Point(relative.Dot(plane.Right), relative.Dot(plane.Up), relative.Dot(plane.Normal));
		var (min, max) = Bounds(layer);
		// Clamping the camera's plane-local position into the box gives the nearest box point, so
		// the result is zero when the camera is inside the box.
		var delta = local - new Point(Math.Clamp(local.X, min.X, max.X), Math.Clamp(local.Y, min.Y, max.Y), Math.Clamp(local.Z, min.Z, max.Z));
		return delta.Dot(delta);
	}

	public static PlanarMesh Transform(Overlay layer, PlanarMesh mesh)
	{
		if (!Active(layer))
			return mesh;
		var positions = new float[mesh.Positions.Length];
		// Positions are unit-scaled triples, so X and Y are scaled to the layer size before Apply
		// and divided back afterwards; Z is left unscaled.
		for (var i = 0; i < positions.Length; i += 3)
		{
			var point = Apply(layer, new(mesh.Positions[i] * layer.Width, mesh.Positions[i + 1] * layer.Height, mesh.Positions[i + 2]));
			positions[i] = (float)(point.X / layer.Width);
			positions[i + 1] = (float)(point.Y / layer.Height);
			positions[i + 2] = (float)point.Z;
		}
		return mesh with { Positions = positions };
	}
}
