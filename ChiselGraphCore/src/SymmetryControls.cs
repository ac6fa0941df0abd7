/*
 * Reads and edits an overlay's mirror settings. Plan classifies the mirror from the orientation,
 * the stored plan and the plane normal, while Sources and SourceLabel list and name the source
 * directions the layer allows. SetPlan rebuilds orientation, direction, size and center on a copy
 * before writing them to the layer. SetAngle uses SetPlan to reorient a vertical mirror before it
 * stores an angle and marks the plan Inclined.
 */
namespace ChiselGraph.Core;

public static class SymmetryControls
{
    /// <summary>
    /// SelectedFace orientation always gives FollowFace and a stored Inclined plan is kept. Otherwise the
    /// normal's Y decides: near 0 is vertical, near ±1 is horizontal, anything else is inclined.
    /// </summary>
    public static MirrorPlan Plan(Overlay layer)
    {
        if (layer.Orientation == PlaneOrientation.SelectedFace) return MirrorPlan.FollowFace;
        if (layer.SymmetryPlan == MirrorPlan.Inclined) return MirrorPlan.Inclined;
        var normal = SymmetryFrame.Normal(layer);
        if (Math.Abs(normal.Y) < 1e-8) return MirrorPlan.Vertical;
        return Math.Abs(normal.Y) > 0.99999999 ? MirrorPlan.Horizontal : MirrorPlan.Inclined;
    }

    /// <summary>
    /// Vertical and Off layers get the left/right pair and all others the bottom/top pair; Off
    /// leads the list only while it is already set, e.g. [Off, LeftToRight, RightToLeft].
    /// </summary>
    public static SymmetryDirection[] Sources(Overlay layer)
    {
        var sources = SymmetryLayout.IsVertical(layer) || layer.Symmetry == SymmetryDirection.Off
            ? new[] { SymmetryDirection.LeftToRight, SymmetryDirection.RightToLeft }
            : new[] { SymmetryDirection.BottomToTop, SymmetryDirection.TopToBottom };
        return layer.Symmetry == SymmetryDirection.Off
            ? [SymmetryDirection.Off, ..sources]
            : sources;
    }

    public static string SourceLabel(Overlay layer, SymmetryDirection direction)
    {
        if (direction == SymmetryDirection.Off) return L10n.Get("direction-off");
        // The negated normal names the side the source lies on; if Cardinal yields null, the key
        // falls back to the direction itself, e.g. source-lefttoright.
        var source = SymmetryFrame.Cardinal(SymmetryFrame.Normal(layer, direction) * -1);
        return L10n.Get("symmetry-source-value",
            L10n.Get(source != null ? $"cardinal-{source}" : $"source-{direction.ToString().ToLowerInvariant()}"));
    }

    public static void SetSource(Overlay layer, SymmetryDirection direction)
    {
        if (!Sources(layer).Contains(direction)) throw new ArgumentOutOfRangeException(nameof(direction));
        layer.Symmetry = direction;
    }

    public static void SetPlan(Overlay layer, MirrorPlan plan, bool force = false)
    {
        if (!Enum.IsDefined(plan)) throw new ArgumentOutOfRangeException(nameof(plan));
        // Inclined requests return with no change, and so does the current plan unless force is
        // set.
        if (plan == MirrorPlan.Inclined || (!force && plan == Plan(layer))) return;
        // All edits go to a copy, and the layer is written only after edited.Validate() returns.
        var edited = layer.Copy();
        var center = edited.Anchor != null ? new SymmetryProjection(edited).Center : new Point?();
        var oldNormal = SymmetryFrame.Normal(edited);
        // Sizes are read in vertical-layout terms, so they swap exactly when verticality changes:
        // a vertical 8 by 4 layer set to Horizontal becomes 4 by 8, while a non-vertical one keeps
        // its size.
        double oldWidth = SymmetryLayout.IsVertical(edited) ? edited.Width : edited.Height;
        double oldHeight = SymmetryLayout.IsVertical(edited) ? edited.Height : edited.Width;
        edited.SymmetryPlacementTurn = 0;
        edited.SymmetryAngle = 0;
        if (plan == MirrorPlan.Horizontal)
        {
            edited.Orientation = PlaneOrientation.VerticalSouth;
            edited.Symmetry = oldNormal.Y < 0 ? SymmetryDirection.BottomToTop : SymmetryDirection.TopToBottom;
            edited.Width = oldHeight;
            edited.Height = oldWidth;
        }
        else
        {
            edited.Orientation = plan == MirrorPlan.Vertical ? PlaneOrientation.Horizontal : PlaneOrientation.SelectedFace;
            edited.Symmetry = SymmetryDirection.LeftToRight;
            edited.Width = oldWidth;
            edited.Height = oldHeight;
            // Uses the heading of the old normal in the X-Z plane and skips it when the normal is
            // nearly vertical: normal (0, 0, 1) gives -90°, stored as 270.
            if (plan == MirrorPlan.Vertical && Math.Abs(oldNormal.Y) < 0.999999)
                edited.SymmetryAngle = Normalize(Math.Atan2(-oldNormal.Z, oldNormal.X) * 180 / Math.PI);
        }
        if (center is { } oldCenter)
        {
            // Moves the center back onto the old projected point; the normal part is scaled by 16
            // and rounded, so a shift of 0.1 along the normal adds 2 to OffsetN.
            var delta = oldCenter - new SymmetryProjection(edited).Center;
            var (right, up, normal) = Geometry.Basis(Geometry.EffectiveFace(edited));
            edited.SymmetryCenterU += delta.Dot(right);
            edited.SymmetryCenterV += delta.Dot(up);
            edited.OffsetN += (int)Math.Round(delta.Dot(normal) * 16);
        }
        // If Validate throws, the layer is left unchanged.
        edited.Validate();
        layer.Orientation = edited.Orientation;
        layer.Symmetry = edited.Symmetry;
        layer.SymmetryAngle = edited.SymmetryAngle;
        layer.SymmetryPlacementTurn = 0;
        layer.SymmetryPlan = plan;
        layer.Width = edited.Width;
        layer.Height = edited.Height;
        layer.SymmetryCenterU = edited.SymmetryCenterU;
        layer.SymmetryCenterV = edited.SymmetryCenterV;
        layer.OffsetN = edited.OffsetN;
    }

    public static void SetAngle(Overlay layer, double angle)
    {
        if (!double.IsFinite(angle) || Math.Abs(angle) > 36000) throw new ArgumentOutOfRangeException(nameof(angle));
        var plan = Plan(layer);
        // A vertical plan that is not yet Horizontal-oriented is rebuilt by a forced SetPlan
        // before the angle is stored.
        if (plan == MirrorPlan.Vertical && layer.Orientation != PlaneOrientation.Horizontal)
            SetPlan(layer, MirrorPlan.Vertical, true);
        layer.SymmetryAngle = Normalize(angle);
        layer.SymmetryPlan = plan is MirrorPlan.Vertical or MirrorPlan.Inclined ? MirrorPlan.Inclined : plan;
    }

    /// <summary>
    /// The second remainder handles negative input: -30 gives 330 and 725 gives 5.
    /// </summary>
    public static double Normalize(double angle) => (angle % 360 + 360) % 360;
}
