/*
 * Turns an overlay layer into flat triangle meshes and caches them per layer. ShapeKey.From
 * reduces a layer to the values that change its triangles. ShapeCache compares that key on each
 * Get and starts a background ShapeMeshBuilder.Build only when the key differs, cancelling the
 * previous build. Build hands special kinds to dedicated meshers. Otherwise it strokes catalog
 * paths into quads and may add one square quad per rasterized cell, using a Builder that scales
 * coordinates by layer width and height.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ChiselGraph.Core;

/// <summary>Inputs that decide the triangles, minus <see cref="Overlay.Color"/>, which only tints.</summary>
public readonly record struct ShapeKey(LayerKind Kind, ShapeDisplay Display,
    double Width, double Height, int Sides, int Rotation, bool Mirror, double Stroke,
    int CellsPerBlock, double PhaseX, double PhaseY, double Span, double PhaseZ,
    bool SliceOnly, int SliceIndex, SymmetryDirection Symmetry, double Axis,
    Point? Direction = null, bool Reverse = false, Face GuideFace = Face.South,
    SymmetryKey? VolumeGuide = null, double Angle = 0, Rotation3 Pose = default, double SymmetryAngle = 0,
    SpiralKey? Spiral = null, double Thickness = 0) {

    /// <summary>
    /// Set only for kinds that have bays, so it stays 0 for every other kind.
    /// </summary>
    public int Bays { get; init; }

    public static ShapeKey From(Overlay layer) {
        var offset = Geometry.PlaneOffset(layer);
        var cellsPerBlock = layer.ShapeCellsPerBlock;
        // The null, false and South arguments are placeholders; the `with` steps below replace
        // them for symmetry-guided, spiral, volume and directed layers.
        var key = new ShapeKey(
            layer.Kind, layer.Display,
            layer.Width, layer.Height, layer.Sides, layer.Rotation, layer.Mirror, layer.Stroke,
            cellsPerBlock,
            ShapeRasterizer.Fraction(offset.PlaneU * cellsPerBlock),
            ShapeRasterizer.Fraction(offset.PlaneV * cellsPerBlock),
            layer.Span,
            ShapeRasterizer.Fraction(Geometry.NormalOffset(layer) * cellsPerBlock),
            layer.SliceOnly, layer.SliceIndex, layer.Symmetry, SymmetryLayout.Axis(layer), null, false, Face.South, null,
            layer.Angle, layer.Pose, layer.SymmetryAngle, null, layer.Thickness);
        if (ArchitecturalGeometry.HasBays(layer.Kind)) key = key with { Bays = layer.Bays };
        if (SymmetryGuide.Active(layer))
            key = key with { VolumeGuide = SymmetryKey.From(layer) };
        if (layer.Kind == LayerKind.SpiralStair)
            key = key with { Spiral = new SpiralKey(layer.SpiralTurns, layer.SpiralPassage,
                layer.SpiralStepHeight, layer.SpiralThickness) };
        // Non-directed, non-volume layers keep Direction null, Reverse false and GuideFace South.
        // Volumes record their effective face and reverse flag.
        if (!DirectedGeometry.IsDirected(layer)) {
            if (!VolumeCatalog.IsVolume(layer.Kind)) return key;
            return key with { GuideFace = Geometry.EffectiveFace(layer), Reverse = layer.ReverseExtrusion };
        }
        var origin = DirectedGeometry.Origin(layer);
        var direction = DirectedGeometry.Direction(layer);
        // Directed layers replace the plane phases with phases of the 3D origin. GuideFace falls
        // back to South when the layer has no anchor.
        return key with {
            PhaseX = ShapeRasterizer.Fraction(origin.X * cellsPerBlock),
            PhaseY = ShapeRasterizer.Fraction(origin.Y * cellsPerBlock),
            PhaseZ = ShapeRasterizer.Fraction(origin.Z * cellsPerBlock),
            Direction = direction, Reverse = layer.ReverseExtrusion,
            GuideFace = layer.Anchor?.Face ?? Face.South
        };
    }
}

public static class ShapeMeshBuilder {
    /// <summary>
    /// The checks run in order and the first match wins, so an architectural kind never reaches the
    /// thickness path. Image, Axes and SpiralStair layers skip the thickness mesher even when
    /// Thickness is positive.
    /// </summary>
    public static ShapeMeshes Build(Overlay layer, CancellationToken token = default) {
        if (ArchitecturalGeometry.UsesMesher(layer.Kind)) return ArchitecturalMesher.Build(layer, token);
        if (SymmetryGuide.Active(layer)) return SymmetryGuide.Build(layer, token);
        if (layer.Thickness > 0 && layer.Kind is not (LayerKind.Image or LayerKind.Axes or LayerKind.SpiralStair))
            return ThicknessMesher.Build(layer, token);
        if (DirectedGeometry.IsDirected(layer)) return DirectedMesher.Build(layer, token);
        if (VolumeCatalog.IsVolume(layer.Kind)) return VolumeMesher.Build(layer, token);
        var paths = ShapeCatalog.Paths(layer, true, true);
        var line = new Builder(layer.Width, layer.Height);
        var cell = new Builder(layer.Width, layer.Height);

        foreach (var path in paths)
        for (var i = 0; i < path.Points.Length - (path.Closed ? 0 : 1); i++) {
            token.ThrowIfCancellationRequested();
            var a = path.Points[i];
            var b = path.Points[(i + 1) % path.Points.Length];
            var dx = b.X - a.X;
            var dy = b.Y - a.Y;
            var length = Math.Sqrt(dx * dx + dy * dy);
            // A zero-length segment has no direction, and dividing by its length would fail, so it
            // is skipped.
            if (length < 1E-9) continue;
            // Each side of the line is offset by Stroke/32. For example, stroke 2 gives 0.0625 per
            // side, a band 0.125 wide.
            var half = layer.Stroke / 32.0;
            // (nx, ny) is the segment's unit normal scaled to the half width.
            var nx = -dy / length * half;
            var ny = dx / length * half;
            line.Quad(new Point2(a.X - nx, a.Y - ny), new Point2(b.X - nx, b.Y - ny),
                new Point2(b.X + nx, b.Y + ny), new Point2(a.X + nx, a.Y + ny));
        }

        var totalCells = 0;
        // No cells are built for continuous display or for symmetric axes, and totalCells then
        // stays 0.
        if (layer.Display != ShapeDisplay.Continuous
            && !(layer.Kind == LayerKind.Axes && layer.Symmetry != SymmetryDirection.Off)) {
            var cells = ShapeRasterizer.Cells(layer, paths);
            totalCells = cells.Count;
            var key = ShapeKey.From(layer);
            var cellsPerBlock = key.CellsPerBlock;
            // Sorting by row, then column, fixes the quad order regardless of the order Cells
            // returns.
            foreach (var c in cells.OrderBy(c => c.Y).ThenBy(c => c.X)) {
                token.ThrowIfCancellationRequested();
                // Maps a cell index back to layer units by removing the phase. With 4 cells per
                // block, c.X = 6 and PhaseX = 0.5, x = 1.375 and each quad is 0.25 wide.
                var x = (c.X - key.PhaseX) / cellsPerBlock;
                var y = (c.Y - key.PhaseY) / cellsPerBlock;
                var size = 1.0 / cellsPerBlock;
                cell.Quad(new Point2(x, y), new Point2(x + size, y),
                    new Point2(x + size, y + size), new Point2(x, y + size));
            }
        }

        return new ShapeMeshes(line.Build(), cell.Build(), totalCells);
    }

    internal sealed class Builder {
        private readonly double width;
        private readonly double height;
        private readonly List<float> positions = new();
        private readonly List<float> uv = new();
        private readonly List<int> indices = new();

        public Builder(double width, double height) {
            this.width = width;
            this.height = height;
        }

        public void Quad(Point2 a, Point2 b, Point2 c, Point2 d) {
            // Each vertex takes three floats, so this is the index of the first vertex the quad
            // adds.
            var start = positions.Count / 3;
            foreach (var p in new[] { a, b, c, d }) {
                var x = (float)(p.X / width);
                var y = (float)(p.Y / height);
                positions.AddRange([x, y, 0]);
                // UVs equal the scaled x and y positions.
                uv.AddRange([x, y]);
            }

            // Two triangles, a-b-c and a-c-d, share the diagonal a-c.
            indices.AddRange([start, start + 1, start + 2, start, start + 2, start + 3]);
        }

        public PlanarMesh Build() => new(positions.ToArray(), uv.ToArray(), indices.ToArray());
    }
}

/// <summary>
/// One shape in flight per cache, at most two builds at once across all caches; a newer
/// request cancels the older one rather than queuing behind it.
/// </summary>
public sealed class ShapeCache : IDisposable {
    /// <summary>
    /// Static, so all caches share two build slots.
    /// </summary>
    private static readonly SemaphoreSlim Workers = new(2);
    private ShapeKey? key;
    private Task<ShapeMeshes>? work;
    private CancellationTokenSource? cancellation;

    /// <summary>Null until the meshes for this exact layer exist.</summary>
    public ShapeMeshes? Get(Overlay layer) {
        var wanted = ShapeKey.From(layer);
        // Record-struct equality compares every field, including Bays, so any difference in the
        // key starts a new build.
        if (wanted != key) {
            Cancel();
            key = wanted;
            var snapshot = layer.Copy();
            cancellation = new CancellationTokenSource();
            var token = cancellation.Token;
            work = Task.Run(async () => {
                // The wait sits outside the try, so Release runs only after a slot was actually
                // taken. A cancellation during the wait never releases a slot it did not hold.
                await Workers.WaitAsync(token);
                try { return ShapeMeshBuilder.Build(snapshot, token); }
                finally { Workers.Release(); }
            }, token);
        }

        // Returns the meshes once the build is done and rethrows the build's exception if it
        // faulted. It returns null while the build runs or after it was cancelled.
        return work is { IsCompletedSuccessfully: true } ? work.Result
            : work is { IsFaulted: true } ? work.GetAwaiter().GetResult() : null;
    }

    private void Cancel() {
        cancellation?.Cancel();
        cancellation?.Dispose();
        cancellation = null;
        // Reading Exception on a faulted abandoned task marks the exception as observed, so it is
        // not later reported as unobserved.
        work?.ContinueWith(static t => { _ = t.Exception; },
            CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion
                | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
        work = null;
        // Clearing the key makes the next Get start a fresh build.
        key = null;
    }

    /// <summary>
    /// Only cancels this cache's build; the shared static semaphore stays in use.
    /// </summary>
    public void Dispose() => Cancel();
}
