using System.Text.Json.Serialization;

namespace ChiselGraph.Core;

/// <summary>
/// One layer: what it draws, where it is placed and how it is shown. Saved as JSON inside
/// LayerCollection.Layers, so every state property has a public getter and setter.
/// </summary>
public sealed class Overlay
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = ShapeCatalog.Label(LayerKind.Image);
    public bool Visible { get; set; } = true;
    public LayerKind Kind { get; set; }
    /// <summary>RGB hex without '#'; it only tints.</summary>
    public string Color { get; set; } = "FFFFFF";
    public double Opacity { get; set; } = .35;
    public double Stroke { get; set; } = 2;
    public ShapeDisplay Display { get; set; }
    public bool Reference { get; set; }

    /// <summary>Image file name in the session folder; "" means none.</summary>
    public string Image { get; set; } = "";
    public bool Smooth { get; set; } = true;
    public bool Pixelate { get; set; }
    public bool Grid { get; set; }
    public double GridOpacity { get; set; } = .5;
    public ChiselGrid Granularity { get; set; } = ChiselGrid.Sixteen;

    public Anchor? Anchor { get; set; }
    public Point? WorldOrigin { get; set; }
    public PlaneOrientation Orientation { get; set; }
    public string? AnchorId { get; set; }
    public AnchorPoint AnchorPoint { get; set; }
    /// <summary>Offsets and depth in sixteenths of a block.</summary>
    public int OffsetU { get; set; }
    public int OffsetV { get; set; }
    public int OffsetN { get; set; }
    public int Depth { get; set; }
    public bool ReverseExtrusion { get; set; }
    /// <summary>Null counts as grid snapping.</summary>
    public bool? SnapToGrid { get; set; }

    public double Width { get; set; } = 8;
    public double Height { get; set; } = 8;
    public double Span { get; set; } = 8;
    public Point? RatioSize { get; set; }
    public bool FreeDimensions { get; set; }
    public int Sides { get; set; } = 6;
    public double Thickness { get; set; }
    public int Bays { get; set; } = 3;

    /// <summary>Quarter turns, 0 to 3.</summary>
    public int Rotation { get; set; }
    public bool Mirror { get; set; }
    /// <summary>Degrees, flat layers only.</summary>
    public double Angle { get; set; }
    /// <summary>Volumes only.</summary>
    public Rotation3 Pose { get; set; } = Rotation3.Identity;
    public RotationAxis RotationAxis { get; set; } = RotationAxis.Y;
    public double RotationStep { get; set; } = 90;

    public bool SliceOnly { get; set; }
    public int SliceIndex { get; set; }
    public Point? LineVector { get; set; }
    public MeasureArray Measure { get; set; } = new();
    public bool Construction { get; set; }

    public double SpiralTurns { get; set; } = 1;
    public double SpiralPassage { get; set; } = .5;
    public double SpiralStepHeight { get; set; } = .25;
    public double SpiralThickness { get; set; } = .25;

    public SymmetryDirection Symmetry { get; set; }
    public double SymmetryAngle { get; set; }
    public double SymmetryCenterU { get; set; } = .5;
    public double SymmetryCenterV { get; set; } = .5;
    /// <summary>Slice depths in blocks in front of and behind the axis plane.</summary>
    public int SymmetryFront { get; set; } = 8;
    public int SymmetryBack { get; set; } = 8;
    public int SymmetryPlacementTurn { get; set; }
    public MirrorPlan SymmetryPlan { get; set; }
    public bool SymmetryMarkers { get; set; } = true;
    public bool SymmetryReference { get; set; }
    public bool SymmetryExcess { get; set; } = true;
    public bool SymmetryDistances { get; set; }
    public bool SymmetryVolume { get; set; }
    public bool SymmetryDetails { get; set; }
    public ShapeDisplay? SymmetryDisplay { get; set; }
    public double VegetationOpacity { get; set; } = 1;
    public double SnowOpacity { get; set; } = 1;

    [JsonIgnore] public int CellsPerBlock => (int)Granularity;
    /// <summary>Block display samples whole blocks; the others the chosen granularity.</summary>
    [JsonIgnore] public int ShapeCellsPerBlock => Display == ShapeDisplay.Blocks ? 1 : CellsPerBlock;
    [JsonIgnore] public int PlacementCellsPerBlock => SnapToGrid == false ? 1 : CellsPerBlock;
    [JsonIgnore] public double MaximumSize => 256;

    /// <summary>Finite, above zero and at most maximum.</summary>
    public static bool ValidSize(double value, double maximum = 256) => double.IsFinite(value) && value > 0 && value <= maximum;

    /// <summary>
    /// One step of a ± button: a voxel when fine, else a block, kept between one voxel and maximum.
    /// </summary>
    public static double StepSize(double value, int direction, bool fine, double maximum) =>
        Math.Clamp(value + direction * (fine ? 1d / 16 : 1), 1d / 16, maximum);

    /// <summary>
    /// The height that keeps an image's aspect ratio at the current Width, with its sides swapped by
    /// an odd quarter turn; without an image the Height stays.
    /// </summary>
    public double HeightForImage(int imageWidth, int imageHeight) => imageWidth == 0 || imageHeight == 0 ? Height
        : Rotation % 2 == 0 ? Width * imageHeight / imageWidth : Width * imageWidth / imageHeight;

    /// <summary>Every member is a value, a string or an immutable record, so a shallow copy is independent.</summary>
    public Overlay Copy() => (Overlay)MemberwiseClone();

    public void Validate()
    {
        static void Check(bool valid, string key, params object[] args) { if (!valid) throw new InvalidDataException(L10n.Get(key, args)); }
        Check(!string.IsNullOrEmpty(Id) && Name is not null && Image is not null && Measure is not null && Enum.IsDefined(Kind) && Enum.IsDefined(Display)
            && Enum.IsDefined(Orientation) && Enum.IsDefined(AnchorPoint) && Enum.IsDefined(Granularity) && Enum.IsDefined(RotationAxis)
            && Enum.IsDefined(Symmetry) && Enum.IsDefined(SymmetryPlan) && (SymmetryDisplay is null || Enum.IsDefined(SymmetryDisplay.Value))
            && (Anchor is null || Enum.IsDefined(Anchor.Face) && Anchor.Dimension is >= 0 and <= short.MaxValue)
            && (WorldOrigin is null || PointPlacement.ValidPosition(WorldOrigin.Value)), "error-collection");
        Check(Color is { Length: 6 } && Color.All(Uri.IsHexDigit), "error-color-input");
        Check(double.IsFinite(Opacity) && Opacity is >= 0 and <= 1 && GridOpacity is >= 0 and <= 1
            && VegetationOpacity is >= 0 and <= 1 && SnowOpacity is >= 0 and <= 1, "error-collection");
        Check(Stroke is >= .25 and <= 16, "error-stroke");
        Check(ValidSize(Width, MaximumSize) && ValidSize(Height, MaximumSize), "error-shape-size-range", MaximumSize);
        Check(!VolumeCatalog.IsVolume(Kind) || ValidSize(Span), "error-volume-size");
        Check(Thickness is >= 0 and <= 256, "error-collection");
        Check(Sides is >= 3 and <= 64, "error-sides");
        Check(Bays is >= 1 and <= 32, "error-bays");
        Check(Rotation is >= 0 and <= 3 && double.IsFinite(Angle) && Angle is >= 0 and < 360 && Pose.Valid
            && RotationStep is > 0 and <= 360, "error-angle");
        Check(new[] { OffsetU, OffsetV, OffsetN, Depth }.All(o => Math.Abs(o) <= PlacementOffset.Limit), "error-offset");
        Check(LineVector is not { } vector || DirectedGeometry.ValidDirection(vector, Kind == LayerKind.Ramp), "error-line-vector");
        Check(SymmetryFront is >= 0 and <= SymmetryLayout.MaxDepth && SymmetryBack is >= 0 and <= SymmetryLayout.MaxDepth
            && double.IsFinite(SymmetryAngle) && SymmetryAngle is >= 0 and < 360 && double.IsFinite(SymmetryCenterU)
            && double.IsFinite(SymmetryCenterV) && SymmetryPlacementTurn is >= 0 and <= 3, "error-collection");
        Check(SliceIndex >= 0, "error-collection");
        Check(AnchorId is null || ShapeAnchors.Choices(this).Any(a => a.Id == AnchorId), "error-shape-anchor");
        Measure.Validate();
        ShapeSizing.Validate(this);
        VolumeCatalog.Validate(this);
    }
}
