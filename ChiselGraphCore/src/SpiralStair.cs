/*
 * Derives a spiral stair's step layout from an overlay's span, turns, step height, passage and
 * thickness, tests whether points fall inside a step, and builds a line mesh outlining every step.
 * The constructor fixes Steps, Rise and StepAngle once, and the other members read them. At maps
 * an angle, radius and height into the overlay rectangle, and Contains applies mirror and rotation
 * to a point before testing the ring and the step range. Wire sweeps each step's four-corner
 * cross-section along its arc; given a slab, it clips edges to that height band and adds where the
 * slab's planes cut the swept faces.
 */
using System.IO;

namespace ChiselGraph.Core;

/// <summary>Parametric spiral stair built from an overlay's settings.</summary>
public sealed class SpiralStair
{
    public const int MaxOutlineFaces = 131_072;
    private readonly Overlay layer;

    public SpiralStair(Overlay layer)
    {
        this.layer = layer;
        // Steps is at least 12 per turn and at least enough that no rise exceeds SpiralStepHeight;
        // Span 4, step .25 and 1 turn give max(16, 12) = 16, and the 1e-9 stops floating noise
        // above 16 from rounding up to 17.
        Steps = Math.Max((int)Math.Ceiling(layer.Span / layer.SpiralStepHeight - 1e-9), (int)Math.Ceiling(layer.SpiralTurns * 12 - 1e-9));
        Rise = layer.Span / Steps;
        TotalAngle = layer.SpiralTurns * Math.Tau;
        StepAngle = TotalAngle / Steps;
        // A passage of 1 gives InnerRadius 0, so the steps reach the centre.
        InnerRadius = 1 - layer.SpiralPassage;
        Thickness = Math.Min(layer.SpiralThickness, layer.Span);
    }
    public int Steps { get; }
    public double Rise { get; }
    public double StepAngle { get; }
    public double TotalAngle { get; }
    public double InnerRadius { get; }
    public double WalkingRadius => (1 + InnerRadius) / 2;
    public double Pitch => layer.Span / layer.SpiralTurns;
    public double Thickness { get; }
    /// <summary>
    /// Clearance under the step one full turn higher: steps per turn times Rise, less Thickness; 24
    /// steps, 2 turns, Rise .25 and Thickness 1 give 12 × .25 − 1 = 2, and there is no value at one
    /// turn or fewer.
    /// </summary>
    public double? Headroom => !(layer.SpiralTurns > 1) ? null : Math.Max(0, Math.Floor(Steps / layer.SpiralTurns + 1e-9) * Rise - Thickness);
    public double PassageWidth => Math.Min(layer.Width, layer.Height) * layer.SpiralPassage / 2;
    /// <summary>
    /// Rise rounded up to the shape grid, so .3 with 16 cells per block gives ceil(4.8)/16 = .3125.
    /// </summary>
    public double GridRise => Math.Ceiling(Rise * layer.ShapeCellsPerBlock - 1e-9) / layer.ShapeCellsPerBlock;

    public static void Validate(Overlay layer)
    {
        if (!double.IsFinite(layer.SpiralTurns) || layer.SpiralTurns is < .125 or > 32) throw new InvalidDataException(L10n.Get("error-spiral-turns"));
        if (!double.IsFinite(layer.SpiralPassage) || layer.SpiralPassage is < .05 or > 1) throw new InvalidDataException(L10n.Get("error-spiral-passage"));
        if (!double.IsFinite(layer.SpiralStepHeight) || layer.SpiralStepHeight is < .0625 or > 1) throw new InvalidDataException(L10n.Get("error-spiral-rise"));
        if (!double.IsFinite(layer.SpiralThickness) || layer.SpiralThickness is < .0625 or > 16) throw new InvalidDataException(L10n.Get("error-spiral-thickness"));
    }

    /// <summary>Maps a model-space angle/radius into the overlay's outer rectangle.</summary>
    public Point At(double angle, double radius, double z)
    {
        // Radius 1 is the circle inscribed in the unit square before the transform and scaling to
        // Width and Height.
        var normalized = VolumeCatalog.Transform(new Point2(.5 + .5 * radius * Math.Cos(angle), .5 + .5 * radius * Math.Sin(angle)), layer);
        return new Point(normalized.X * layer.Width, normalized.Y * layer.Height, z);
    }

    public bool Contains(Point point, double halfHeight = 0)
    {
        // A nonzero halfHeight turns the test into a vertical interval, so a cell counts if any
        // part of it overlaps a step.
        if (point.Z + halfHeight < 0 || point.Z - halfHeight > layer.Span) return false;
        var u = point.X / layer.Width * 2 - 1; var v = point.Y / layer.Height * 2 - 1;
        if (layer.Mirror) u = -u;
        (u, v) = layer.Rotation switch { 1 => (-v, u), 2 => (-u, -v), 3 => (v, -u), _ => (u, v) };
        var radius2 = u * u + v * v; if (radius2 > 1 + 1e-9 || radius2 < InnerRadius * InnerRadius - 1e-9) return false;
        // Step s spans (s+1)·Rise − Thickness up to (s+1)·Rise; with Rise .25, Thickness .5 and z
        // 1.0, first = 3 and last = 5, and steps 3 to 5 all contain that height.
        var first = Math.Max(0, (int)Math.Ceiling((point.Z - halfHeight) / Rise - 1e-9) - 1);
        var last = Math.Min(Steps - 1, (int)Math.Floor((point.Z + halfHeight + Thickness) / Rise + 1e-9) - 1);
        if (first > last) return false;
        // At the exact centre the angle is undefined, and with no inner hole every step covers
        // that point.
        if (radius2 < 1e-18 && InnerRadius == 0) return true;
        var angle = Math.Atan2(v, u); if (angle < 0) angle += Math.Tau;
        // Shifts the angle by whole turns to its first value at or after the first step's start
        // angle, so the check below only needs that value to lie before the last step's end.
        angle += Math.Ceiling((first * StepAngle - angle) / Math.Tau - 1e-10) * Math.Tau;
        return angle >= -1e-9 && angle < (last + 1) * StepAngle - 1e-9;
    }

    public PlanarMesh Wire((double From, double To)? slab, CancellationToken token)
    {
        var mesh = new SpatialMesh(layer.Width, layer.Height);
        var weight = layer.Stroke / 16;
        // Choose the arc density from the printed geometry rather than a fixed tessellation, capped so the outline stays within MaxOutlineFaces.
        var maximumAngleDifference = 2 * Math.Acos(Math.Clamp(1 - 1 / (32.0 * Math.Max(layer.Width, layer.Height)), -1, 1));
        // With 16 steps this gives (4096 − 8)/4 = 1022, which the clamp limits to 64 splits per
        // step.
        var maximumArcSplits = Math.Clamp((MaxOutlineFaces / (2 * Steps) - 8) / 4, 1, 64);
        var segments = Math.Clamp((int)Math.Ceiling(StepAngle / maximumAngleDifference), 1, maximumArcSplits);
        for (var step = 0; step < Steps; step++)
        {
            token.ThrowIfCancellationRequested();
            // Each step is a slab hanging Thickness below its top, clamped at 0 so the lowest
            // steps stop at the floor.
            var top = (step + 1) * Rise; var bottom = Math.Max(0, top - Thickness); var previous = Corners(step * StepAngle, bottom, top); FrameSegment(previous);
            for (var split = 1; split <= segments; split++)
            {
                var next = Corners((step + split / (double)segments) * StepAngle, bottom, top);
                // Neighbouring corner indices bound the four long faces of the swept step, so each
                // pass draws one edge and one face.
                for (var index = 0; index < 4; index++) { Line(previous[index], next[index]); Quad(previous[index], next[index], next[(index + 1) % 4], previous[(index + 1) % 4]); }
                previous = next;
            }
            FrameSegment(previous);
        }
        return mesh.Build();
        Point Prepare(Point point) => ShapeRotation.Apply(layer, point, false);
        void Line(Point a, Point b)
        {
            if (slab is (var start, var finish))
            {
                var direction = b - a;
                // Tessellated horizontal arcs can cross a boundary exactly collinearly.  Preserve the complete boundary instead of clipping it at a vanishing tolerance band.
                if (Math.Abs(direction.Z) < 1e-10) { if (a.Z < start || a.Z > finish) return; }
                else
                {
                    // These are the edge parameters at each slab plane, and the part of [first,
                    // second] that lies inside [0, 1] is kept.
                    var first = (start - a.Z) / direction.Z; var second = (finish - a.Z) / direction.Z;
                    var entering = Math.Max(0, Math.Min(first, second)); var leaving = Math.Min(1, Math.Max(first, second));
                    if (leaving <= entering) return;
                    b = a + direction * leaving; a += direction * entering;
                }
            }
            mesh.Line(a, b, weight, true);
        }
        void Quad(Point a, Point b, Point c, Point d)
        {
            if (slab is not (var start, var finish)) return;
            // Cutting the swept faces with both slab planes adds the outline where the slab slices
            // through the step.
            foreach (var level in new[] { start, finish })
            {
                var vertices = new[] { a, b, c, d }; var hits = new List<Point>(4);
                for (var index = 0; index < 4; index++)
                {
                    var from = vertices[index]; var end = vertices[(index + 1) % 4];
                    var delta = end.Z - from.Z; if (Math.Abs(delta) < 1e-10) continue;
                    var t = (level - from.Z) / delta; if (t < 0 || t > 1) continue;
                    var hit = from + (end - from) * t;
                    // A plane through a shared corner hits two edges at the same point; keep it once.
                    var unique = hits.All(existing => { var distance = existing - hit; return distance.Dot(distance) > 1e-16; });
                    if (unique) hits.Add(hit);
                }
                // Only a proper crossing of the quad yields exactly two hits and a segment.
                if (hits.Count == 2) mesh.Line(hits[0], hits[1], weight, true);
            }
        }
        // Corners run inner-bottom, outer-bottom, outer-top, inner-top, so each index and the next
        // one share a face.
        Point[] Corners(double angle, double bottom, double top) => [Prepare(At(angle, InnerRadius, bottom)), Prepare(At(angle, 1, bottom)), Prepare(At(angle, 1, top)), Prepare(At(angle, InnerRadius, top))];
        void FrameSegment(Point[] p) { for (var index = 0; index < 4; index++) Line(p[index], p[(index + 1) % 4]); Quad(p[0], p[1], p[2], p[3]); }
    }
}
