namespace ChiselGraph.Core;

/// <summary>
/// Exact geometry of the arcade, the bridge and the arch vaults, in the shape's own frame: x along
/// its own width, y along its own height, z along Span. Single vaults and the bridge extrude their
/// profile along z. Cross vaults cover a Width × Height bay and rise by Span along z: the groin
/// vault is the union and the cloister vault the intersection of two crossing elliptic barrels.
/// </summary>
public sealed class ArchitecturalGeometry
{
    private readonly Overlay layer;
    private readonly bool volume;
    private readonly double w, h, thickness, cap;
    // Bays: the lower edge of the wall, piers and arches, from (0, 0) to (w, 0). Vaults: the arch
    // across x, and for cross vaults crossProfile is the arch across y. Every profile runs with x never
    // decreasing.
    private readonly Point2[] profile, crossProfile = [];
    private readonly bool[] edges = [];

    public ArchitecturalGeometry(Overlay layer) : this(layer, layer.Thickness) { }

    /// <summary>Depth is the shell thickness; the bridge and the arcade are shells of their solid.</summary>
    public ArchitecturalGeometry(Overlay layer, double depth)
    {
        this.layer = layer;
        volume = VolumeCatalog.IsVolume(layer.Kind);
        (w, h) = Size(layer);
        thickness = depth;
        // Distances beyond cap only need their sign, so profile searches stop there. The margin
        // keeps one SliceWire contour step exact.
        cap = depth + Math.Max(layer.Width, Math.Max(layer.Height, layer.Span)) / 48;
        if (HasBays(layer.Kind))
        {
            var bottom = Bottom(w, h, layer.Bays);
            (profile, edges) = (bottom.Select(e => e.P).ToArray(), bottom.Select(e => e.Edge).ToArray());
        }
        else if (CrossVault(layer.Kind)) (profile, crossProfile) = (Curve(layer, w, layer.Span), Curve(layer, h, layer.Span));
        else profile = Curve(layer, w, h);
    }

    public static bool HasBays(LayerKind kind) => kind is LayerKind.Arcade or LayerKind.ArchBridge;
    public static bool CrossVault(LayerKind kind) => kind is LayerKind.GroinVault or LayerKind.CloisterVault;
    /// <summary>
    /// Arcade to CloisterVault. The arcade has paths, but its outline is not convex, so
    /// PlanarThickness cannot draw it; it takes the flat branch of ArchitecturalMesher.
    /// </summary>
    public static bool UsesMesher(LayerKind kind) => kind is >= LayerKind.Arcade and <= LayerKind.CloisterVault;

    /// <summary>One closed outline in the unit square: the wall with its arches open to the ground.</summary>
    public static ShapePath[] ArcadePaths(Overlay layer)
    {
        var (w, h) = Size(layer);
        return [new(Bottom(w, h, layer.Bays).Select(e => new Point2(e.P.X / w, e.P.Y / h))
            .Append(new(1, 1)).Append(new(0, 1)).ToArray(), true)];
    }

    static (double W, double H) Size(Overlay layer) => layer.Rotation % 2 == 0 ? (layer.Width, layer.Height) : (layer.Height, layer.Width);

    /// <summary>
    /// Openings three piers wide between piers one wide: width 20 with 3 bays gives piers of 20/13.
    /// Crowns sit at three quarters of the height, and arches too wide for that flatten into
    /// half-ellipses springing from the ground. Quarter points of each arch are edges.
    /// </summary>
    static List<(Point2 P, bool Edge)> Bottom(double w, double h, int bays)
    {
        double pier = w / (4 * bays + 1), radius = 1.5 * pier, rise = Math.Min(radius, .75 * h), spring = .75 * h - rise;
        int samples = Math.Clamp(4 * (int)Math.Ceiling(Math.Sqrt(radius * 4)), 16, 256);
        var points = new List<(Point2 P, bool Edge)> { (new(0, 0), true) };
        for (int i = 0; i < bays; i++)
        {
            double centre = pier * (4 * i + 2.5);
            points.Add((new(centre - radius, 0), true));
            for (int k = 0; k <= samples; k++)
                points.Add((new(centre - radius * Math.Cos(Math.PI * k / samples),
                    spring + rise * Math.Sin(Math.PI * k / samples)), k % (samples / 4) == 0));
            points.Add((new(centre + radius, 0), true));
        }
        points.Add((new(w, 0), true));
        return points;
    }

    /// <summary>The layer's arch profile (ArchProfiles.Plan) unturned, spanning width and rising height.</summary>
    static Point2[] Curve(Overlay layer, double width, double height)
    {
        var plan = ArchProfiles.Plan(layer);
        (plan.Width, plan.Height, plan.Rotation, plan.Mirror) = (width, height, 0, false);
        return ShapeCatalog.Paths(plan, false, false)[0].Points;
    }

    /// <summary>Own frame to layer frame: the quarter turn and mirror of VolumeCatalog.Transform.</summary>
    Point Local(Point p)
    {
        var q = VolumeCatalog.Transform(new(p.X / w, p.Y / h), layer);
        return new(q.X * layer.Width, q.Y * layer.Height, p.Z);
    }

    (double X, double Y) Own(Point p)
    {
        double u = layer.Mirror ? 1 - p.X / layer.Width : p.X / layer.Width, v = p.Y / layer.Height;
        var (s, t) = layer.Rotation switch { 1 => (1 - v, u), 2 => (1 - u, 1 - v), 3 => (v, 1 - u), _ => (u, v) };
        return (s * w, t * h);
    }

    public bool Contains(Point local) => Field(local, false) <= 0;

    /// <summary>
    /// Negative inside the shell and positive outside, the distance near the surface. Unless exact,
    /// points outside a profile skip their distance, which keeps every sign.
    /// </summary>
    double Field(Point p, bool exact)
    {
        var (x, y) = Own(p);
        double box = Math.Max(-p.Z, p.Z - layer.Span);
        if (layer.Kind == LayerKind.GroinVault)
            return Math.Max(Shell(Math.Min(Arch(profile, x, p.Z, exact), Arch(crossProfile, y, p.Z, exact))),
                Math.Max(Math.Max(-x, x - w), Math.Max(-y, y - h)));
        if (layer.Kind == LayerKind.CloisterVault) return Shell(Math.Max(Arch(profile, x, p.Z, exact), Arch(crossProfile, y, p.Z, exact)));
        if (!HasBays(layer.Kind)) return Math.Max(Shell(Arch(profile, x, y, exact)), box);
        bool inside = x >= 0 && x <= w && y <= h && y >= Height(profile, x);
        if (!inside && !exact) return cap;
        // The wall's edges are its bottom profile, the top and both ends.
        double d = Math.Min(Distance(profile, x, y), Math.Min(Segment(new(w, 0), new(w, h), x, y),
            Math.Min(Segment(new(w, h), new(0, h), x, y), Segment(new(0, h), new(0, 0), x, y))));
        double wall = inside ? -d : d;
        return Shell(volume ? Math.Max(wall, box) : wall);
    }

    /// <summary>A zero thickness keeps the whole solid, so its outline can still be traced.</summary>
    double Shell(double signed) => thickness > 0 ? Math.Max(signed, -signed - thickness) : signed;

    /// <summary>Signed distance to the curve, negative between it and its chord.</summary>
    double Arch(Point2[] curve, double u, double v, bool exact)
    {
        bool inside = u >= 0 && u <= curve[^1].X && v >= 0 && v <= Height(curve, u);
        return inside ? -Distance(curve, u, v) : exact ? Distance(curve, u, v) : cap;
    }

    static double Height(Point2[] curve, double x)
    {
        int lo = 0, hi = curve.Length;
        while (lo < hi) { int mid = (lo + hi) / 2; if (curve[mid].X <= x) lo = mid + 1; else hi = mid; }
        if (lo == 0 || lo == curve.Length) return lo == 0 ? curve[0].Y : curve[^1].Y;
        var (p, q) = (curve[lo - 1], curve[lo]);
        return p.Y + (q.Y - p.Y) * (x - p.X) / (q.X - p.X);
    }

    /// <summary>
    /// Distance up to cap. Since x never decreases, the search walks out from the segment under x
    /// and stops once the horizontal gap alone exceeds the best distance.
    /// </summary>
    double Distance(Point2[] curve, double x, double y)
    {
        int lo = 0, hi = curve.Length - 1;
        while (lo < hi) { int mid = (lo + hi) / 2; if (curve[mid].X < x) lo = mid + 1; else hi = mid; }
        double best = cap * cap;
        for (int i = Math.Max(0, lo - 1); i + 1 < curve.Length
            && !(curve[i].X > x && (curve[i].X - x) * (curve[i].X - x) >= best); i++)
            best = Math.Min(best, Squared(curve[i], curve[i + 1], x, y));
        for (int i = lo - 2; i >= 0 && !(curve[i + 1].X < x && (x - curve[i + 1].X) * (x - curve[i + 1].X) >= best); i--)
            best = Math.Min(best, Squared(curve[i], curve[i + 1], x, y));
        return Math.Sqrt(best);
    }

    static double Segment(Point2 p, Point2 q, double x, double y) => Math.Sqrt(Squared(p, q, x, y));

    static double Squared(Point2 p, Point2 q, double x, double y)
    {
        double dx = q.X - p.X, dy = q.Y - p.Y, length = dx * dx + dy * dy;
        double s = length < 1e-18 ? 0 : Math.Clamp(((x - p.X) * dx + (y - p.Y) * dy) / length, 0, 1);
        double ex = x - p.X - s * dx, ey = y - p.Y - s * dy;
        return ex * ex + ey * ey;
    }

    /// <summary>
    /// Edges of the outer surface: both end profiles of an extrusion joined at its corners, or the
    /// wall arches, springing lines, crowns and diagonal creases of a cross vault.
    /// </summary>
    public PlanarMesh Wire(CancellationToken token)
    {
        var mesh = new SpatialMesh(layer.Width, layer.Height);
        void Path(IEnumerable<Point> own, bool closed)
        {
            token.ThrowIfCancellationRequested();
            var points = own.Select(Local).ToArray();
            for (int i = 1; i < points.Length; i++) mesh.Line(points[i - 1], points[i], layer.Stroke / 16, volume);
            if (closed && points.Length > 2) mesh.Line(points[^1], points[0], layer.Stroke / 16, volume);
        }
        double span = layer.Span;
        if (CrossVault(layer.Kind))
        {
            Path(profile.Select(q => new Point(q.X, q.X * h / w, q.Y)), false);
            Path(profile.Select(q => new Point(q.X, h - q.X * h / w, q.Y)), false);
            if (layer.Kind == LayerKind.GroinVault)
            {
                foreach (var y in new[] { 0, h }) Path(profile.Select(q => new Point(q.X, y, q.Y)), false);
                foreach (var x in new[] { 0, w }) Path(crossProfile.Select(q => new Point(x, q.X, q.Y)), false);
                Path([new(w / 2, 0, span), new(w / 2, h, span)], false);
                Path([new(0, h / 2, span), new(w, h / 2, span)], false);
            }
            else
            {
                Path([new(0, 0, 0), new(w, 0, 0), new(w, h, 0), new(0, h, 0)], true);
                Path(profile.Select(q => new Point(q.X, h / 2, q.Y)), false);
                Path(crossProfile.Select(q => new Point(w / 2, q.X, q.Y)), false);
            }
        }
        else
        {
            var outline = HasBays(layer.Kind) ? profile.Append(new(w, h)).Append(new(0, h)).ToArray() : profile;
            var joined = HasBays(layer.Kind) ? edges.Append(true).Append(true).ToArray()
                : outline.Select((_, i) => i % Math.Max(1, outline.Length / 8) == 0 || i == outline.Length - 1).ToArray();
            foreach (var z in volume ? new[] { 0, span } : new[] { 0.0 })
                Path(outline.Select(q => new Point(q.X, q.Y, z)), true);
            if (volume)
                for (int i = 0; i < outline.Length; i++)
                    if (joined[i]) Path([new(outline[i].X, outline[i].Y, 0), new(outline[i].X, outline[i].Y, span)], false);
        }
        return ShapeRotation.Transform(layer, mesh.Build());
    }

    /// <summary>
    /// The shell's cut at one sample slice, traced like ThicknessMesher's slices over the sampled
    /// bounds grown by one step, so faces on the bounds are traced too.
    /// </summary>
    public PlanarMesh SliceWire(VolumeSampling space, int slice, CancellationToken token)
    {
        var mesh = new SpatialMesh(layer.Width, layer.Height);
        var size = space.Max - space.Min;
        ThicknessMesher.Contour(mesh, p => Field(ShapeRotation.Apply(layer, p, true), true),
            new(space.Min.X - size.X / 94, space.Min.Y - size.Y / 94, space.CenterZ(slice)),
            new(size.X * 96 / 94, 0, 0), new(0, size.Y * 96 / 94, 0), layer.Stroke / 16, token);
        return mesh.Build();
    }
}
