/*
 * Builds the outline wireframe for a flat band of the layer's thickness along its first path and,
 * unless the display is continuous, a voxel-strip mesh for it as well. A line layer is widened
 * into a four-point rectangle. Other shapes get an inner contour inset by the thickness, and an
 * open path's closing edge is left open. The strip is then scanned row by row on the layer's cell
 * grid: each row keeps the cells touched by the outer polygon, minus those whose centres fall
 * inside the inner contour, merges adjacent ranges, and emits one quad per range.
 */
namespace ChiselGraph.Core;

/// <summary>Global voxel strip for a plane which may be at a fixed column between two cells.</summary>
public static class PlanarThickness
{
    public static ShapeMeshes Build(Overlay layer, CancellationToken token)
    {
        var shape = ShapeCatalog.Paths(layer, true, true)[0];
        var line = layer.Kind == LayerKind.Line;
        var outer = new ConvexPolygon(shape.Points);
        if (line)
        {
            // Preserve authored direction: left, destination, right, origin.
            var first = shape.Points[0]; var last = shape.Points[^1];
            // The offset is the perpendicular (-dy, dx), scaled to half the thickness. Example:
            // (0,0)→(2,0) with thickness 1 gives scale 0.25 and corners (0,0.5), (2,0.5),
            // (2,-0.5), (0,-0.5).
            var dx = last.X - first.X; var dy = last.Y - first.Y; var scale = layer.Thickness / (2 * Math.Sqrt(dx * dx + dy * dy));
            outer = new([new(first.X - dy * scale, first.Y + dx * scale), new(last.X - dy * scale, last.Y + dx * scale), new(last.X + dy * scale, last.Y - dx * scale), new(first.X + dy * scale, first.Y - dx * scale)]);
            shape = new(outer.Points, true);
        }
        // For an open path, the edge left open is the last polygon edge, the one from the final
        // point back to the first.
        var openEdge = shape.Closed ? -1 : outer.Points.Length - 1;
        var inner = line ? new([]) : outer.Inset(layer.Thickness, openEdge);
        var wire = new SpatialMesh(layer.Width, layer.Height);
        static Point P(Point2 p) => new(p.X, p.Y, 0);
        void Line(Point2 a, Point2 b) => wire.Line(P(a), P(b), layer.Stroke / 16d, false);
        for (var i = 0; i < shape.Points.Length - (shape.Closed ? 0 : 1); i++) Line(shape.Points[i], shape.Points[(i + 1) % shape.Points.Length]);
        for (var i = 0; i < inner.Points.Length; i++)
        {
            var a = inner.Points[i]; var b = inner.Points[(i + 1) % inner.Points.Length];
            // Inner edges that lie on the open edge's plane, within 1e-8, are skipped.
            if (openEdge < 0 || Math.Abs(outer.Planes[openEdge].Depth(a)) > 1e-8 || Math.Abs(outer.Planes[openEdge].Depth(b)) > 1e-8) Line(a, b);
        }
        if (openEdge >= 0)
        {
            // The open edge contributes only its endpoints to the inner contour.
            var onOpenEdge = inner.Points.Where(p => Math.Abs(outer.Planes[openEdge].Depth(p)) < 1e-8).ToArray();
            // If the inset left no point on the open edge, the path ends are joined directly.
            // Otherwise each end is joined to its nearest such point.
            if (onOpenEdge.Length == 0) Line(shape.Points[0], shape.Points[^1]);
            else foreach (var p in new[] { shape.Points[0], shape.Points[^1] }) Line(p, onOpenEdge.MinBy(o => Math.Pow(o.X - p.X, 2) + Math.Pow(o.Y - p.Y, 2)));
        }
        var outline = wire.Build();
        if (layer.Display == ShapeDisplay.Continuous) return new(outline, new([], [], []), 0);
        var key = ShapeKey.From(layer);
        var cells = key.CellsPerBlock;
        var top = outer.Points.Min(p => p.Y); var bottom = outer.Points.Max(p => p.Y);
        // The 1e-8 nudges stop a bound lying exactly on a row boundary from adding an empty row.
        // For example, top 0 and bottom 1 with 16 cells and zero phase give rows 0 to 15.
        var firstRow = (int)Math.Floor(top * cells + key.PhaseY + 1e-8);
        var lastRow = (int)Math.Ceiling(bottom * cells + key.PhaseY - 1e-8) - 1;
        // Bands thinner than one voxel also take the rasterized cells of the path.
        var rasterized = layer.Thickness * cells < 1
            ? ShapeRasterizer.Cells(layer, [shape]).GroupBy(c => c.Y).ToDictionary(g => g.Key, g => g.Select(c => (c.X, c.X)).ToList())
            : new Dictionary<int, List<(int A, int B)>>();
        var builder = new ShapeMeshBuilder.Builder(layer.Width, layer.Height); var voxels = 0; var spans = 0;
        for (var row = firstRow; row <= lastRow; row++)
        {
            token.ThrowIfCancellationRequested();
            // The sample height is the middle of the part of this row that lies inside the shape,
            // converted back to shape units.
            var v = (Math.Max(top * cells, row - key.PhaseY) + Math.Min(bottom * cells, row + 1 - key.PhaseY)) / (2 * cells);
            List<(int A, int B)> ranges = rasterized.TryGetValue(row, out var items) ? items : [];
            if (outer.Row(v) is { } outerRange)
            {
                var start = (int)Math.Floor(outerRange.Left * cells + key.PhaseX + 1e-8);
                var end = (int)Math.Ceiling(outerRange.Right * cells + key.PhaseX - 1e-8) - 1;
                if (inner.Row(v) is { } innerRange)
                {
                    // Inner bounds are shifted by half a cell, so a cell is removed only when its
                    // centre lies inside the inner contour.
                    var left = (int)Math.Ceiling(innerRange.Left * cells + key.PhaseX - .5 + 1e-8);
                    var right = (int)Math.Floor(innerRange.Right * cells + key.PhaseX - .5 - 1e-8);
                    if (start < left) ranges.Add((start, Math.Min(end, left - 1)));
                    if (end > right) ranges.Add((Math.Max(start, right + 1), end));
                }
                else if (start <= end) ranges.Add((start, end));
            }
            var merged = new List<(int A, int B)>();
            foreach (var range in ranges.Where(r => r.A <= r.B).OrderBy(r => r.A))
            {
                // Ranges that overlap or touch, where the next start is at most the previous end
                // plus one, are joined so that each run becomes one quad.
                if (merged.Count > 0 && range.A <= merged[^1].B + 1) merged[^1] = (merged[^1].A, Math.Max(merged[^1].B, range.B));
                else merged.Add(range);
            }
            foreach (var range in merged)
            {
                // Above 32768 spans the mesh is dropped, and only the outline is returned together
                // with the dense-volume message.
                if (++spans > 32768) return new(outline, new([], [], []), 0, L10n.Get("volume-dense"));
                var u0 = (range.A - key.PhaseX) / cells; var u1 = (range.B + 1 - key.PhaseX) / cells;
                var v0 = (row - key.PhaseY) / cells; var v1 = v0 + 1d / cells;
                builder.Quad(new(u0, v0), new(u1, v0), new(u1, v1), new(u0, v1));
                voxels += range.B - range.A + 1;
            }
        }
        return new(outline, builder.Build(), voxels);
    }
}
