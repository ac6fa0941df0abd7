/*
 * Accumulates quads as four vertices, each with 3 position floats and 2 UV floats, plus 6 indices
 * forming two triangles. Build copies the data out as a PlanarMesh. Line, Path, Rectangle and
 * VoxelFace reduce to Quad, while Contour and Append write vertices directly. Face groups stay
 * null until a nonzero group or a grouped mesh arrives, and are then backfilled with zeros so each
 * face has one entry.
 */
namespace ChiselGraph.Core;

/// <summary>Opaque quad mesh in exporter coordinates.</summary>
public sealed class SpatialMesh
{
    private readonly double width, height;
    private readonly List<float> positions = [], uv = [];
    private readonly List<int> indices = [];
    private List<int>? faceGroups;
    /// <summary>
    /// Faces is the index count over six, treating every face as a two-triangle quad.
    /// </summary>
    public int Faces => indices.Count / 6;

    public SpatialMesh(double width, double height) { this.width = width; this.height = height; }

    /// <summary>Emits an axis-aligned wireframe segment encoded for the Shader's contour UV.</summary>
    public void Contour(Point a, Point b, int axis, int mask)
    {
        // The corners are a, b, b, a, all on the segment, and they are stored without Quad's width
        // and height scaling. The sign of u separates the two sides and v carries the signed
        // length along the axis. |u| packs axis and mask: axis 2 with mask 1 gives 7.
        int start = positions.Count / 3;
        foreach (var point in new[] { a, b, b, a })
            positions.AddRange([(float)point.X, (float)point.Y, (float)point.Z]);
        float direction = axis switch { 0 => (float)(b.X - a.X), 1 => (float)(b.Y - a.Y), _ => (float)(b.Z - a.Z) };
        float encoded = axis + 1 + 4 * mask;
        uv.AddRange([-encoded, direction, -encoded, -direction, encoded, -direction, encoded, direction]);
        indices.AddRange([start, start + 1, start + 2, start, start + 2, start + 3]);
        faceGroups?.Add(0);
    }

    public void Append(PlanarMesh mesh)
    {
        int start = positions.Count / 3;
        // Existing faces get group 0, and an ungrouped mesh adds one 0 per six indices, which
        // keeps one group per face.
        if (mesh.FaceGroups != null && faceGroups == null)
            faceGroups = Enumerable.Repeat(0, Faces).ToList();
        faceGroups?.AddRange(mesh.FaceGroups ?? new int[mesh.Indices.Length / 6]);
        positions.AddRange(mesh.Positions);
        uv.AddRange(mesh.Uv);
        // Indices are offset by the vertices already present.
        indices.AddRange(mesh.Indices.Select(i => start + i));
    }

    public void Quad(Point a, Point b, Point c, Point d, double u = 1, double v = 1, int group = 0)
    {
        if (group != 0 && faceGroups == null) faceGroups = Enumerable.Repeat(0, Faces).ToList();
        faceGroups?.Add(group);
        int start = positions.Count / 3;
        foreach (var point in new[] { a, b, c, d })
            positions.AddRange([(float)(point.X / width), (float)(point.Y / height), (float)point.Z]);
        uv.AddRange([0, 0, (float)u, 0, (float)u, (float)v, 0, (float)v]);
        indices.AddRange([start, start + 1, start + 2, start, start + 2, start + 3]);
    }

    /// <summary>Segment drawn as a quad of the given thickness; spatial lines add a second, crossed quad.</summary>
    public void Line(Point a, Point b, double thickness, bool spatial = true)
    {
        Point segment = b - a;
        double length = Math.Sqrt(segment.Dot(segment));
        if (length < 1E-9) return;
        Point direction = segment * (1 / length);
        // Crossing with Z, or with Y when the segment is within about 26° of vertical, gives a
        // vector perpendicular to it.
        Point normal = (Math.Abs(direction.Z) < 0.9 ? new Point(0, 0, 1) : new Point(0, 1, 0)).Cross(direction);
        // This scaling makes the quad as wide as the thickness.
        normal *= thickness / (2 * Math.Sqrt(normal.Dot(normal)));
        Quad(a - normal, b - normal, b + normal, a + normal);
        if (spatial)
        {
            // Because direction is unit length and perpendicular to normal, minor is also half the
            // thickness long and at right angles to the first quad.
            Point minor = direction.Cross(normal);
            Quad(a - minor, b - minor, b + minor, a + minor);
        }
    }

    /// <summary>Outer face of a voxel: face 0 to 5 is -X, +X, -Y, +Y, -Z, +Z, as the meshers number them.</summary>
    public void VoxelFace(Point origin, double size, int face)
    {
        double x = origin.X, y = origin.Y, z = origin.Z;
        Point p000 = new(x, y, z), p100 = new(x + size, y, z), p110 = new(x + size, y + size, z), p010 = new(x, y + size, z);
        Point p001 = new(x, y, z + size), p101 = new(x + size, y, z + size), p111 = new(x + size, y + size, z + size), p011 = new(x, y + size, z + size);
        switch (face)
        {
            // Corners wind so that (b − a) × (c − a) points out of the voxel; for example, face 0
            // gives −X.
            case 0: Quad(p000, p001, p011, p010); break;
            case 1: Quad(p100, p110, p111, p101); break;
            case 2: Quad(p000, p100, p101, p001); break;
            case 3: Quad(p010, p011, p111, p110); break;
            case 4: Quad(p000, p010, p110, p100); break;
            default: Quad(p001, p101, p111, p011); break;
        }
    }

    public void Path(IEnumerable<Point> points, bool closed, double thickness)
    {
        var list = points.ToArray();
        for (int i = 1; i < list.Length; i++) Line(list[i - 1], list[i], thickness);
        // The closing segment needs three points, since with two it would repeat the only segment.
        if (closed && list.Length > 2) Line(list[^1], list[0], thickness);
    }

    public void Rectangle(double x, double y, double w, double h, double thickness, double z = 0)
    {
        Point[] p = [new(x, y, z), new(x + w, y, z), new(x + w, y + h, z), new(x, y + h, z)];
        // Edges are flat quads lying in the plane at height z.
        for (int i = 0; i < 4; i++) Line(p[i], p[(i + 1) % 4], thickness, false);
    }

    public PlanarMesh Build() => new([.. positions], [.. uv], [.. indices]) { FaceGroups = faceGroups?.ToArray() };
}
