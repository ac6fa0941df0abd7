/*
 * Works out an Overlay's mirror display and frame settings: which shape display applies, whether
 * the grid is per block or per cell, and whether the general (angled or continuous) projection is
 * needed. Turn and Follow rotate the mirror source in quarter turns. Follow stores the last
 * placement turn, so each call applies only the change since the previous one. Normal turns the
 * source direction and angle into a world-space mirror normal, which the label and description
 * methods map to cardinal names for localized text. DistanceSquared uses General to choose between
 * SymmetryLayout and SymmetryProjection.
 */
using System;
using System.Linq;

namespace ChiselGraph.Core;

public static class SymmetryFrame
{
    /// <summary>
    /// Source directions in quarter-turn order; Turn moves one index per quarter turn, so this
    /// order defines which direction comes next.
    /// </summary>
    static readonly SymmetryDirection[] turns =
    {
        SymmetryDirection.LeftToRight, SymmetryDirection.TopToBottom,
        SymmetryDirection.RightToLeft, SymmetryDirection.BottomToTop,
    };

    /// <summary>
    /// An explicit SymmetryDisplay wins; without one, SymmetryDetails chooses Chiseled over Blocks.
    /// </summary>
    public static ShapeDisplay Display(Overlay layer) => layer.SymmetryDisplay ??
        (layer.SymmetryDetails ? ShapeDisplay.Chiseled : ShapeDisplay.Blocks);

    public static bool Exact(Overlay layer) => Display(layer) == ShapeDisplay.Continuous ||
        layer.SymmetryReference;

    /// <summary>
    /// Blocks display snaps to whole blocks (1); every other display uses CellsPerBlock cells.
    /// </summary>
    public static int Grid(Overlay layer) =>
        Display(layer) == ShapeDisplay.Blocks ? 1 : layer.CellsPerBlock;

    public static bool General(Overlay layer) =>
        layer.SymmetryAngle != 0 || Display(layer) == ShapeDisplay.Continuous;

    public static double Opacity(Overlay layer, BlockGroup group) => group switch
    {
        BlockGroup.Snow => layer.SnowOpacity,
        BlockGroup.Vegetation => layer.VegetationOpacity,
        _ => 1,
    };

    /// <summary>
    /// Bit mask of fully transparent groups: 1 for vegetation, 2 for snow, so both at zero opacity
    /// gives 3.
    /// </summary>
    public static int HiddenGroups(Overlay layer) =>
        (layer.VegetationOpacity == 0 ? 1 : 0) | (layer.SnowOpacity == 0 ? 2 : 0);

    public static void Turn(Overlay layer, int quarterTurns)
    {
        int index = Array.IndexOf(turns, layer.Symmetry);
        // Off, or any direction not in the array, leaves the layer unchanged.
        if (index < 0) return;
        // The inner % 4 and the + 4 keep negative turn counts in range: index 3 with -5 gives -5 %
        // 4 = -1, (3 - 1) % 4 = 2, (2 + 4) % 4 = 2, so RightToLeft.
        var next = turns[((index + quarterTurns % 4) % 4 + 4) % 4];
        // Width and height swap only when the current vertical flag differs from whether next is a
        // left/right direction, so the extents follow the rotation.
        if (SymmetryLayout.IsVertical(layer) != (next is
            SymmetryDirection.LeftToRight or SymmetryDirection.RightToLeft))
            (layer.Width, layer.Height) = (layer.Height, layer.Width);
        layer.Symmetry = next;
    }

    public static void Follow(Overlay layer, Point view)
    {
        // Only layers placed on a selected face with an anchor follow the view.
        if (layer.Orientation != PlaneOrientation.SelectedFace || layer.Anchor == null) return;
        var basis = Geometry.Basis(layer.Anchor.Face);
        int turn = 0;
        // The view chooses a turn only on faces whose normal has a Y part; on other faces turn
        // stays 0.
        if (basis.Normal.Y != 0)
        {
            // Snaps the view to its dominant horizontal axis as a unit vector.
            var facing = Math.Abs(view.X) > Math.Abs(view.Z)
                ? new Point(Math.Sign(view.X), 0, 0)
                : new Point(0, 0, view.Z > 0 ? 1 : -1);
            var toward = facing.Cross(new Point(0, 1, 0));
            double right = toward.Dot(basis.Right);
            double up = toward.Dot(basis.Up);
            // Where facing × up lands in the face basis picks the turn: along Right gives 0, along
            // -Up gives 1, along -Right gives 2, otherwise 3.
            turn = right > 0.5 ? 0 : up < -0.5 ? 1 : right < -0.5 ? 2 : 3;
        }
        // Applying only the difference from the stored turn means a repeated call with the same
        // view does not rotate again.
        Turn(layer, turn - layer.SymmetryPlacementTurn);
        layer.SymmetryPlacementTurn = turn;
    }

    public static Point Normal(Overlay layer, SymmetryDirection? direction = null)
    {
        var basis = Geometry.Basis(Geometry.EffectiveFace(layer));
        var source = direction ?? layer.Symmetry;
        // Off falls back to LeftToRight, so a normal is always produced.
        if (source == SymmetryDirection.Off) source = SymmetryDirection.LeftToRight;
        bool vertical = source is SymmetryDirection.LeftToRight or SymmetryDirection.RightToLeft;
        var angle = layer.SymmetryAngle * Math.PI / 180;
        // Left/right sources rotate Right by the angle and top/bottom sources rotate Up; at angle
        // 0 these are exactly basis.Right and basis.Up.
        var from = vertical
            ? basis.Right * Math.Cos(angle) + basis.Up * Math.Sin(angle)
            : basis.Right * -Math.Sin(angle) + basis.Up * Math.Cos(angle);
        // RightToLeft and TopToBottom flip the normal.
        return from * (source is SymmetryDirection.RightToLeft or SymmetryDirection.TopToBottom
            ? -1 : 1);
    }

    public static string? Cardinal(Point direction)
    {
        // The near-one threshold absorbs floating-point error, so only near axis-aligned
        // directions get a name and tilted ones return null.
        if (Math.Abs(direction.X) > 0.99999999)
            return direction.X > 0 ? "east" : "west";
        if (Math.Abs(direction.Y) > 0.99999999)
            return direction.Y > 0 ? "up" : "down";
        if (Math.Abs(direction.Z) > 0.99999999)
            return direction.Z > 0 ? "south" : "north";
        return null;
    }

    static string CardinalName(string cardinal) => L10n.Get("cardinal-" + cardinal);

    public static string DirectionLabel(Overlay layer, SymmetryDirection direction)
    {
        if (direction == SymmetryDirection.Off) return SymmetryLayout.Label(direction);
        var normal = Normal(layer, direction);
        // toward is where the normal points and from is its opposite; if either side is not
        // cardinal, the plain layout label is used.
        string? toward = Cardinal(normal), from = Cardinal(normal * -1);
        return from == null ||
                toward == null
            ? SymmetryLayout.Label(direction)
            : L10n.Get("symmetry-from-to", CardinalName(from), CardinalName(toward));
    }

    public static string Description(Overlay layer)
    {
        if (layer.Symmetry == SymmetryDirection.Off)
            return L10n.Get("symmetry-choose-source");
        var normal = Normal(layer);
        // Axis tests run before the "vertical" test, so a normal along X or Z is named by its axis
        // and only the remaining normals with no Y part count as vertical.
        string mirror = Math.Abs(normal.Y) > 0.99999999 ? "horizontal"
            : Math.Abs(normal.X) > 0.99999999 ? "north-south"
            : Math.Abs(normal.Z) > 0.99999999 ? "east-west"
            : Math.Abs(normal.Y) < 0.00000001 ? "vertical"
            : "tilted";
        return L10n.Get("symmetry-frame", L10n.Get("mirror-" + mirror),
            SymmetryControls.SourceLabel(layer, layer.Symmetry));
    }

    public static double DistanceSquared(Overlay layer, Point camera)
    {
        // Non-general frames use the axis-aligned layout; angled or continuous ones need the
        // projection.
        if (!General(layer))
            return new SymmetryLayout(layer).DistanceSquared(camera);
        return new SymmetryProjection(layer).DistanceSquared(camera);
    }
}
