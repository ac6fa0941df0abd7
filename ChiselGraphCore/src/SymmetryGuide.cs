/*
 * Builds the preview meshes for a mirror before any edit. For axis layers with the volume option
 * on, Build draws the layout's guide lines, an outlined mirror plane, a box around the mirrored
 * block range and a filled plane quad whose UVs count blocks. Angled mirrors go through Oblique
 * instead, which lays the same pieces out in a SymmetryProjection frame and adds a small arrow
 * along the mirror normal. SymmetryMeshSet holds four layer-sized meshes that are built together
 * into SymmetryMeshes. SymmetrySurface emits one cell's exposed voxel faces into a mesh, either as
 * slightly offset quads or as reflected wire edges clipped to the source half, and stops when a
 * face budget runs out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace ChiselGraph.Core;

// A thin, semantic guide for the mirrored grid a later edit would create.
public static class SymmetryGuide
{
    /// <summary>
    /// The guide needs an axis layer with the volume option, an anchor and a chosen source
    /// direction.
    /// </summary>
    public static bool Active(Overlay layer)
    {
        return layer.Kind == LayerKind.Axes && layer.SymmetryVolume &&
            layer.Anchor != null && layer.Symmetry != SymmetryDirection.Off;
    }

    public static ShapeMeshes Build(Overlay layer, CancellationToken token)
    {
        // Cancellation is checked once, before any mesh work starts.
        token.ThrowIfCancellationRequested();
        // A nonzero angle cannot use the axis-aligned layout, so it takes the projection-based
        // path.
        if (layer.SymmetryAngle != 0) return Oblique(layer);

        var mapping = new SymmetryLayout(layer);
        var sheet = new SpatialMesh(layer.Width, layer.Height);

        // Guide paths are 2D; only their first two points are used, placed at z = 0 on the plane.
        foreach (var path in SymmetryLayout.Guide(layer))
            sheet.Line(new Point(path.Points[0].X, path.Points[0].Y, 0),
                new Point(path.Points[1].X, path.Points[1].Y, 0), layer.Stroke / 16);
        // With no mapped cells the result holds only the guide lines, empty planar cells and no
        // volume or surface.
        if (mapping.Count == 0)
            return new(sheet.Build(), new(Array.Empty<float>(), Array.Empty<float>(),
                Array.Empty<int>()), 0);

        // minimum is the lowest mapped cell in local coordinates and maximum adds the block
        // extents; for example, 4 columns, 3 rows and 2 slices give a box 4 wide, 3 tall and 2
        // deep.
        var minimum = mapping.Local(new Cell3(mapping.MinX, mapping.MinY, mapping.MinZ));
        var maximum = minimum + new Point(mapping.Columns, mapping.Rows, mapping.Slices);
        double axis = SymmetryLayout.Axis(layer);
        // A vertical mirror sits at x = axis and spans y and z; otherwise it sits at y = axis and
        // spans x and z. The corners form a closed loop that is reused as the fill quad.
        var mirror = mapping.Vertical ? new[]
        {
            new Point(axis, minimum.Y, minimum.Z), new Point(axis, maximum.Y, minimum.Z),
            new Point(axis, maximum.Y, maximum.Z), new Point(axis, minimum.Y, maximum.Z),
        } : new[]
        {
            new Point(minimum.X, axis, minimum.Z), new Point(maximum.X, axis, minimum.Z),
            new Point(maximum.X, axis, maximum.Z), new Point(minimum.X, axis, maximum.Z),
        };
        // The plane outline uses Stroke / 16, heavier than the Stroke / 24 box edges.
        sheet.Path(mirror, true, layer.Stroke / 16);

        var volume = new SpatialMesh(layer.Width, layer.Height);
        // The front face sits at minimum z; a copy offset by Slices plus four joining edges
        // completes the box.
        var face = new[]
        {
            new Point(minimum.X, minimum.Y, minimum.Z), new Point(maximum.X, minimum.Y, minimum.Z),
            new Point(maximum.X, maximum.Y, minimum.Z), new Point(minimum.X, maximum.Y, minimum.Z),
        };
        var mirrorDepth = new Point(0, 0, mapping.Slices);
        volume.Path(face, true, layer.Stroke / 24);
        volume.Path(face.Select(p => p + mirrorDepth), true, layer.Stroke / 24);
        foreach (var point in face) volume.Line(point, point + mirrorDepth, layer.Stroke / 24);

        var fill = new SpatialMesh(layer.Width, layer.Height);
        fill.Quad(mirror[0], mirror[1], mirror[2], mirror[3], 1, 1);
        int across = mapping.Vertical ? mapping.Rows : mapping.Columns;
        // The UVs follow the mirror corner order and run from 0 to across and from 0 to Slices, so
        // one UV unit is one block; a vertical mirror uses Rows across because its first edge runs
        // along y.
        var surface = fill.Build() with
        {
            Uv = new[]
            {
                0, 0, (float)across, 0, across, mapping.Slices, 0, mapping.Slices,
            },
        };

        // Positional order: sheet lines, empty planar cells, count 0, null, then the volume box
        // and the plane surface.
        return new(sheet.Build(), new(Array.Empty<float>(),
            Array.Empty<float>(), Array.Empty<int>()), 0, null,
            volume.Build(), surface);
    }

    static ShapeMeshes Oblique(Overlay layer)
    {
        var frame = new SymmetryProjection(layer);
        var sheet = new SpatialMesh(layer.Width, layer.Height);
        var volume = new SpatialMesh(layer.Width, layer.Height);
        var fill = new SpatialMesh(layer.Width, layer.Height);

        // Maps frame coordinates (across the normal, along the mirror line, along depth) to
        // plane-local coordinates.
        Point Local(double across, double along, double depth) => frame.Local(
            frame.Center + frame.Normal * across + frame.Along * along + frame.Depth * depth);

        // The window is the mirror plane itself (across 0), covering the full length and depth
        // from -Back to Front.
        var window = new[]
        {
            Local(0, -frame.Length, -frame.Back), Local(0, frame.Length, -frame.Back),
            Local(0, frame.Length, frame.Front), Local(0, -frame.Length, frame.Front),
        };
        sheet.Path(window, true, layer.Stroke / 16);
        // The mirror line through the centre of the window.
        sheet.Line(Local(0, -frame.Length, 0), Local(0, frame.Length, 0), layer.Stroke / 16);

        // The back face of the whole reach, at depth -Back.
        var face = new[]
        {
            Local(-frame.Reach, -frame.Length, -frame.Back),
            Local(frame.Reach, -frame.Length, -frame.Back),
            Local(frame.Reach, frame.Length, -frame.Back),
            Local(-frame.Reach, frame.Length, -frame.Back),
        };
        // Taking the difference of two Local calls gives the full-depth offset (Front + Back) in
        // local coordinates, ready to add to local face points.
        var delta = frame.Local(frame.Center + frame.Depth * (frame.Front + frame.Back)) -
            frame.Local(frame.Center);
        volume.Path(face, true, layer.Stroke / 24);
        volume.Path(face.Select(p => p + delta), true, layer.Stroke / 24);
        foreach (var point in face) volume.Line(point, point + delta, layer.Stroke / 24);

        // A compact mirror-direction marker.
        double span = Math.Min(frame.Reach * 0.65, 1.5);
        // The arrow shaft runs from -span to span across the normal, with two head strokes 0.2
        // back and 0.15 to each side; depth .01 lifts it just off the plane.
        var middle = Local(span, 0, .01);
        sheet.Line(Local(-span, 0, .01), middle, layer.Stroke / 16);
        sheet.Line(middle, Local(span - .2, .15, .01), layer.Stroke / 16);
        sheet.Line(middle, Local(span - .2, -.15, .01), layer.Stroke / 16);

        fill.Quad(window[0], window[1], window[2], window[3], 1, 1);
        var emptyCells = new PlanarMesh(Array.Empty<float>(),
            Array.Empty<float>(), Array.Empty<int>());
        // UVs span 2 * Length along the mirror and Front + Back in depth, matching the window's
        // size.
        return new(sheet.Build(), emptyCells, 0, null, volume.Build(), fill.Build() with
        {
            Uv = new[]
            {
                0, 0, (float)(2 * frame.Length), 0,
                (float)(2 * frame.Length), frame.Front + frame.Back,
                0, frame.Front + frame.Back,
            },
        });
    }
}

/// <summary>
/// Four meshes of the layer's size; Faces sums them so that a caller can check one budget across
/// all four.
/// </summary>
internal sealed class SymmetryMeshSet
{
    public readonly SpatialMesh Missing, Excess, Focus, Exact;
    public SymmetryMeshSet(Overlay layer)
    {
        Missing = new(layer.Width, layer.Height);
        Excess = new(layer.Width, layer.Height);
        Focus = new(layer.Width, layer.Height);
        Exact = new(layer.Width, layer.Height);
    }

    public int Faces => Missing.Faces + Excess.Faces + Focus.Faces + Exact.Faces;

    /// <summary>
    /// The arguments follow the SymmetryMeshes constructor order (Missing, Focus, displayed,
    /// Excess, limited, Exact), not the order of the fields.
    /// </summary>
    public SymmetryMeshes Build(int displayed = 0, bool limited = false,
        SymmetryMeshes? vegetation = null, SymmetryMeshes? snow = null) =>
        new(Missing.Build(), Focus.Build(), displayed, Excess.Build(), limited,
            Exact.Build(), vegetation, snow);
}

internal static class SymmetrySurface
{
    /// <summary>
    /// Six face neighbours in the same order as the faces array in Draw, so index i pairs a
    /// direction with the face that looks toward it.
    /// </summary>
    static readonly (int X, int Y, int Z)[] neighbors =
    {
        (-1, 0, 0), (1, 0, 0), (0, -1, 0), (0, 1, 0), (0, 0, -1), (0, 0, 1),
    };

    /// <summary>
    /// Returns false when the next face would exceed the available budget; faces added before that
    /// stay in the mesh.
    /// </summary>
    public static bool Draw(SpatialMesh mesh, BlockVoxels voxels, BlockCell cell,
        SymmetryProjection projection, bool reflect, double stroke, int available)
    {
        // Empty voxels add nothing and count as success.
        if (voxels.Empty) return true;
        int before = mesh.Faces;
        // A full voxel set collapses to one solid cube at resolution 1, giving six faces instead
        // of one set per subcube.
        var resolved = voxels.Full ? BlockVoxels.Solid(1) : voxels;
        int resolution = resolved.Resolution;
        double size = 1.0 / resolution;
        var origin = SymmetryProjection.Position(cell);
        // The edge set is needed only when reflected wires are drawn.
        var wires = reflect ? new HashSet<(Point A, Point B)>() : null;
        for (int z = 0; z < resolution; z++)
            for (int y = 0; y < resolution; y++)
                for (int x = 0; x < resolution; x++)
                {
                    if (!resolved.At(x, y, z)) continue;
                    var minimum = origin + new Point(x * size, y * size, z * size);
                    var maximum = minimum + new Point(size, size, size);
                    // Faces at min x, max x, min y, max y, min z and max z of this subcube,
                    // matching the neighbours table.
                    var faces = new Point[][]
                    {
                        new[] { new Point(minimum.X, minimum.Y, minimum.Z), new Point(minimum.X, minimum.Y, maximum.Z), new Point(minimum.X, maximum.Y, maximum.Z), new Point(minimum.X, maximum.Y, minimum.Z) },
                        new[] { new Point(maximum.X, minimum.Y, minimum.Z), new Point(maximum.X, maximum.Y, minimum.Z), new Point(maximum.X, maximum.Y, maximum.Z), new Point(maximum.X, minimum.Y, maximum.Z) },
                        new[] { new Point(minimum.X, minimum.Y, minimum.Z), new Point(maximum.X, minimum.Y, minimum.Z), new Point(maximum.X, minimum.Y, maximum.Z), new Point(minimum.X, minimum.Y, maximum.Z) },
                        new[] { new Point(minimum.X, maximum.Y, minimum.Z), new Point(minimum.X, maximum.Y, maximum.Z), new Point(maximum.X, maximum.Y, maximum.Z), new Point(maximum.X, maximum.Y, minimum.Z) },
                        new[] { new Point(minimum.X, minimum.Y, minimum.Z), new Point(minimum.X, maximum.Y, minimum.Z), new Point(maximum.X, maximum.Y, minimum.Z), new Point(maximum.X, minimum.Y, minimum.Z) },
                        new[] { new Point(minimum.X, minimum.Y, maximum.Z), new Point(maximum.X, minimum.Y, maximum.Z), new Point(maximum.X, maximum.Y, maximum.Z), new Point(minimum.X, maximum.Y, maximum.Z) },
                    };
                    for (int i = 0; i < neighbors.Length; i++)
                    {
                        var n = neighbors[i];
                        // A face shared with a filled neighbour is inside the shape and is
                        // skipped.
                        if (resolved.At(x + n.X, y + n.Y, z + n.Z)) continue;
                        if (reflect)
                        {
                            // Each face is clipped to the source half first, then reflected across
                            // the mirror and converted to local coordinates.
                            var clipped = projection.ClipSource(faces[i])
                                .Select(p => projection.Local(projection.Reflect(p))).ToArray();
                            for (int edge = 0; edge < clipped.Length; edge++)
                            {
                                var a = clipped[edge];
                                var b = clipped[(edge + 1) % clipped.Length];
                                // Two neighbouring coplanar faces trace the same
                                // reflected edge in opposite directions; the set
                                // keeps only one copy of each edge.
                                if (wires!.Contains((b, a)) || !wires.Add((a, b))) continue;
                                // The budget check reserves two faces for each line.
                                if (mesh.Faces - before + 2 > available) return false;
                                // Line width is stroke / 48 kept between 1/256 and an eighth of
                                // the subcube size; with stroke 1 at resolution 16 this is 0.0208,
                                // clamped to 0.0078.
                                mesh.Line(a, b, Math.Clamp(stroke / 48, 1.0 / 256, size / 8), true);
                            }
                        }
                        else
                        {
                            if (mesh.Faces - before + 1 > available) return false;
                            // Moving the quad 0.0015 outward along the face direction keeps it
                            // just outside the cube surface.
                            var shift = new Point(n.X, n.Y, n.Z) * .0015;
                            var quad = faces[i].Select(p => projection.Local(p + shift)).ToArray();
                            mesh.Quad(quad[0], quad[1], quad[2], quad[3]);
                        }
                    }
                }
        return true;
    }
}
