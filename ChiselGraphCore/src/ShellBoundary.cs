/*
 * Gives the distance from a point to the surface of the overlay's solid, positive inside, chosen
 * by shape kind. Boxes, ellipsoids, cylinders, cones and vaults use closed-form or iterative
 * formulas. Other kinds use floor, top and the side planes that the constructor derives once from
 * the catalogue polygon. InnerDepth subtracts a wall thickness and adds the flat walls that some
 * curved kinds lack.
 */
namespace ChiselGraph.Core;

/// <summary>Exact depth from a voxel point to the nearest surface of each exported solid volume.</summary>
public sealed class ShellBoundary
{
    private readonly Overlay layer;
    private readonly (Point Normal, double Limit)[] planes;

    public ShellBoundary(Overlay layer)
    {
        this.layer = layer;
        List<(Point Normal, double Limit)> planeList = [];
        if (VolumeCatalog.HasSides(layer.Kind))
        {
            ConvexPolygon polygon = new([.. VolumeCatalog.Polygon(layer).Select(p => new Point2(p.X * layer.Width, p.Y * layer.Height))]);
            Point2 centroid = new(polygon.Points.Average(p => p.X), polygon.Points.Average(p => p.Y));

            foreach (var plane in polygon.Planes)
            {
                // For a pyramid each side tilts by the centroid's depth over the span, so depth at
                // the centroid falls from that value at z = 0 to zero at z = span. The sides meet
                // at an apex above the centroid; other kinds keep vertical sides.
                double slope = layer.Kind == LayerKind.Pyramid ? plane.Depth(centroid) / layer.Span : 0;
                double length = Math.Sqrt(1 + slope * slope);
                // Dividing normal and limit by the same length keeps each plane's zero set. When
                // the 2D normal is unit length, the tilted normal becomes unit length again, so
                // limit − normal·p stays a distance.
                planeList.Add((new Point(plane.Normal.X, plane.Normal.Y, slope) * (1 / length), plane.Limit / length));
            }
        }
        planes = [.. planeList];
    }

    public double Depth(Point p)
    {
        double width = layer.Width, height = layer.Height, span = layer.Span;

        switch (layer.Kind)
        {
            case LayerKind.Cuboid or LayerKind.Cube:
                return Math.Min(Math.Min(Math.Min(p.X, width - p.X), Math.Min(p.Y, height - p.Y)), Math.Min(p.Z, span - p.Z));

            case LayerKind.Sphere or LayerKind.Ellipsoid:
                return EllipsoidDepth([p.X - width / 2, p.Y - height / 2, p.Z - span / 2], [width / 2, height / 2, span / 2]);

            case LayerKind.Dome:
                // The dome is the upper half of an ellipsoid centred on the floor, with the span
                // as its Z radius; InnerDepth adds its floor.
                return EllipsoidDepth([p.X - width / 2, p.Y - height / 2, p.Z], [width / 2, height / 2, span]);

            case LayerKind.Cylinder:
                return Math.Min(EllipsoidDepth([p.X - width / 2, p.Y - height / 2], [width / 2, height / 2]),
                    Math.Min(p.Z, span - p.Z));

            case LayerKind.Cone:
                // p.Z bounds the base, and ConeDepth gives the slanted side rising to an apex at z
                // = span.
                return Math.Min(p.Z, ConeDepth(p.X - width / 2, p.Y - height / 2, p.Z, width / 2, height / 2, span));

            case LayerKind.BarrelVault:
                // The vault is a 2D ellipse in the layer plane. Coordinates are mirrored, then
                // turned by Rotation quarter turns, which puts the centre at the middle of the
                // local Y = 0 edge. Odd rotations swap which of width and height gives the
                // half-width across and the full length along.
                Point2 local = new(layer.Mirror ? 1 - p.X / width : p.X / width, p.Y / height);
                local = layer.Rotation switch { 1 => new(1 - local.Y, local.X), 2 => new(1 - local.X, 1 - local.Y), 3 => new(local.Y, 1 - local.X), _ => local };
                double radiusX = layer.Rotation % 2 == 0 ? width / 2 : height / 2;
                double radiusY = layer.Rotation % 2 == 0 ? height : width;
                return EllipsoidDepth([(local.X - 0.5) * radiusX * 2, local.Y * radiusY], [radiusX, radiusY]);

            default:
                // This is the smallest distance to floor, top and every side plane; with no planes
                // only the slab counts.
                double depth = Math.Min(p.Z, span - p.Z);
                foreach (var (normal, limit) in planes) depth = Math.Min(depth, limit - normal.Dot(p));
                return depth;
        }
    }

    public double InnerDepth(Point p, double thickness)
    {
        // Subtracting the thickness measures to the inner face of the wall, so a negative result
        // means p is inside the wall or outside the shape.
        double depth = Depth(p) - thickness;
        if (layer.Kind == LayerKind.Dome) depth = Math.Min(depth, p.Z);
        if (layer.Kind == LayerKind.BarrelVault)
        {
            // The wall uses the same mirror and rotation mapping as Depth and measures to the flat
            // edge through the ellipse centre, while the slab bounds Z.
            double mirrored = layer.Mirror ? layer.Width - p.X : p.X;
            double wall = layer.Rotation switch { 1 => mirrored, 2 => layer.Height - p.Y, 3 => layer.Width - mirrored, _ => p.Y };
            depth = Math.Min(depth, Math.Min(wall, Math.Min(p.Z, layer.Span - p.Z)));
        }
        return depth;
    }

    /// <summary>Depth to an ellipsoid/elliptic-cylinder surface from interior SDF values rather than coordinate ratios.</summary>
    public static double EllipsoidDepth(ReadOnlySpan<double> coordinates, ReadOnlySpan<double> radii)
    {
        // value is the ellipse equation's sum, below 1 inside. Example: for a circle of radius 2
        // and a point 0.5 from the centre, value is 0.0625 and the result is (1 − 0.25) × 2 = 1.5.
        double value = 0, minRadius = double.PositiveInfinity, maxRadius = 0;
        for (int axis = 0; axis < radii.Length; axis++)
        {
            value += Math.Pow(coordinates[axis] / radii[axis], 2);
            minRadius = Math.Min(minRadius, radii[axis]);
            maxRadius = Math.Max(maxRadius, radii[axis]);
        }

        // Points outside, and shapes with equal radii (sphere and circle), take the radial distance.
        if (value >= 1 || maxRadius - minRadius < 1E-10) return (1 - Math.Sqrt(value)) * minRadius;

        // Inside a non-round shape, the closest surface point has components radius²·c/(radius² +
        // λ) for some λ in (−minRadius², 0). λ = −minRadius² is tried first. That leaves the
        // smallest-radius axes free, which works only if p is zero on them, and minRadius²·(1 −
        // convexValue) is that free component squared.
        double minRadius2 = minRadius * minRadius, convexValue = 0, distance2 = 0;
        for (int axis = 0; axis < radii.Length; axis++)
        {
            double radius2 = radii[axis] * radii[axis];
            if (Math.Abs(radius2 - minRadius2) < 1E-12)
            {
                if (Math.Abs(coordinates[axis]) > 1E-12) convexValue = double.PositiveInfinity;
                continue;
            }
            double nearest = radius2 * coordinates[axis] / (radius2 - minRadius2);
            convexValue += nearest * nearest / radius2;
            distance2 += Math.Pow(nearest - coordinates[axis], 2);
        }
        if (convexValue <= 1) return Math.Sqrt(distance2 + minRadius2 * (1 - convexValue));

        // Otherwise the sum falls as λ rises: it exceeds 1 near −minRadius² and equals value < 1
        // at 0. Bisection therefore finds where the sum is 1, and 48 halvings shrink the bracket
        // by 2^48.
        double low = -minRadius2, high = 0;
        for (int iteration = 0; iteration < 48; iteration++)
        {
            double lambda = (low + high) / 2;
            double valueAtLambda = 0;
            for (int axis = 0; axis < radii.Length; axis++)
                valueAtLambda += Math.Pow(radii[axis] * coordinates[axis] / (radii[axis] * radii[axis] + lambda), 2);
            if (valueAtLambda > 1) low = lambda;
            else high = lambda;
        }

        double closestLambda = (low + high) / 2;
        distance2 = 0;
        for (int axis = 0; axis < radii.Length; axis++)
            distance2 += Math.Pow(closestLambda * coordinates[axis] / (radii[axis] * radii[axis] + closestLambda), 2);
        return Math.Sqrt(distance2);
    }

    private static double ConeDepth(double x, double y, double z, double a, double b, double height)
    {
        // At is the signed distance to the cone's tangent plane at an angle, with the base ellipse
        // at z = 0 and the apex at z = height. Depth inside is the smallest of these distances.
        double At(double angle)
        {
            double nx = Math.Cos(angle) / a, ny = Math.Sin(angle) / b;
            return (1 - z / height - nx * x - ny * y) / Math.Sqrt(nx * nx + ny * ny + 1 / (height * height));
        }
        // Equal semi-axes make all tangent planes alike, which gives this closed form in the
        // radial distance.
        if (Math.Abs(a - b) < 1E-9)
            return (1 - z / height - Math.Sqrt(x * x + y * y) / a) / Math.Sqrt(1 / (a * a) + 1 / (height * height));

        double best = double.PositiveInfinity;
        int bestIndex = 0;
        // 32 coarse angles locate the nearest plane roughly. The search then narrows the window of
        // one step either side, assuming a single minimum there, and 28 rounds shrink it by
        // (2/3)^28, about 1e-5.
        double step = 2 * Math.PI / 32;
        for (int i = 0; i < 32; i++)
        {
            double value = At(i * step);
            if (value < best) { best = value; bestIndex = i; }
        }
        // Ternary-search refinement around the best coarse sample.
        double left = (bestIndex - 1) * step, right = (bestIndex + 1) * step;
        for (int i = 0; i < 28; i++)
        {
            double m1 = left + (right - left) / 3, m2 = right - (right - left) / 3;
            if (At(m1) < At(m2)) right = m2; else left = m1;
        }
        return At((left + right) / 2);
    }
}
