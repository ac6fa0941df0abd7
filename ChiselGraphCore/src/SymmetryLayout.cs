namespace ChiselGraph.Core;

/// <summary>A source layer's finite, exact reflection grid and generated-plane clipping.</summary>
public sealed class SymmetryLayout
{
    public const int MaxDepth = 128;
    public SymmetryKey Key { get; }
    public Plane Plane { get; }
    public int MinX { get; }
    public int MinY { get; }
    public int MinZ { get; }
    public int Columns { get; }
    public int Rows { get; }
    public int Slices { get; }
    public int Count => Columns * Rows * Slices;
    public bool Vertical { get; }
    public int MirrorCoordinate { get; }
    readonly Point origin;
    readonly double offsetU;
    readonly double offsetV;
    readonly double axis;
    readonly int twiceAxis;
    readonly bool positive;

    public static bool IsVertical(Overlay layer) =>
        layer.Symmetry is SymmetryDirection.LeftToRight or SymmetryDirection.RightToLeft;

    public static string Label(SymmetryDirection direction) =>
        L10n.EnumLabel("direction", direction);

    /// <summary>The central plane's position, snapped to half voxels.</summary>
    public static double Axis(Overlay layer)
    {
        if (layer.Symmetry == SymmetryDirection.Off)
            return 0;
        var (offsetU, offsetV) = Geometry.PlaneOffset(layer);
        var local = IsVertical(layer) ? offsetU : offsetV;
        // OffsetU and OffsetV are in sixteenths. Doubling, rounding away from zero and halving
        // snaps to half voxels: 3.3 becomes 3.5, and 2.25 becomes 2.5.
        var snapped = Math.Round(((IsVertical(layer) ? layer.SymmetryCenterU + layer.OffsetU / 16.0
                                                     : layer.SymmetryCenterV + layer.OffsetV / 16.0) * 2),
                                 MidpointRounding.AwayFromZero) / 2;
        // The plane offset is subtracted here, and the constructor adds it back to get the
        // grid-space axis.
        return snapped - local;
    }

    /// <summary>The symmetry plane's guide line across the layer, through its centre.</summary>
    public static ShapePath[] Guide(Overlay layer)
    {
        var vertical = IsVertical(layer);
        var center = vertical ? new Point2(Axis(layer), layer.Height / 2)
                              : new Point2(layer.Width / 2, Axis(layer));
        // `Angle` tilts the plane about its pole; the guide shows the same in-plane tilt.
        var turn = layer.SymmetryAngle * Math.PI / 180;
        var extent = (vertical ? layer.Height : layer.Width) / 2;
        var dx = (vertical ? -Math.Sin(turn) : Math.Cos(turn)) * extent;
        var dy = (vertical ? Math.Cos(turn) : Math.Sin(turn)) * extent;
        return [new ShapePath(
            [new Point2(center.X - dx, center.Y - dy), new Point2(center.X + dx, center.Y + dy)],
            false)];
    }

    /// <summary>Builds the reflection grid of an axes layer that has a symmetry direction.</summary>
    public SymmetryLayout(Overlay layer)
    {
        // This gives the first cell index whose centre (n + .5) is at or after start. The epsilon
        // keeps a centre lying exactly on start: 2.5 gives 2, and 2.6 gives 3.
        static int First(double start) => (int)Math.Ceiling(start - .5 - 1e-9);
        if (layer.Kind != LayerKind.Axes || layer.Symmetry == SymmetryDirection.Off)
            throw new InvalidOperationException(L10n.Get("error-symmetry-source"));
        layer.Validate();
        Key = SymmetryKey.From(layer);
        Plane = Geometry.Create(layer);
        (offsetU, offsetV) = Geometry.PlaneOffset(layer);
        var start = (layer.OffsetN - layer.Depth) / 16.0;
        origin = Plane.Origin - Plane.Right * offsetU - Plane.Up * offsetV
                              - Plane.Normal * (0.002 + start);
        Vertical = IsVertical(layer);
        positive = layer.Symmetry is SymmetryDirection.LeftToRight or SymmetryDirection.BottomToTop;
        axis = Axis(layer) + (Vertical ? offsetU : offsetV);
        // The axis always sits on a half voxel, so doubling it keeps Reflect in integers.
        twiceAxis = (int)Math.Round(axis * 2);
        // The block axis across the mirror: a cell joins its reflected partner only along this direction.
        var normal = Plane.Up;
        if (Vertical)
            normal = Plane.Right;
        // This is the world axis index (X = 0, Y = 1, Z = 2) that the mirror direction runs along,
        // and Half indexes voxels by it.
        MirrorCoordinate = normal.X != 0 ? 0 : normal.Y != 0 ? 1 : 2;
        MinX = First(offsetU);
        MinY = First(offsetV);
        MinZ = First(start - layer.SymmetryBack);
        // The last cell is inclusive, whose centre is at or before the far edge. With offsetU 0
        // and Width 4, the cells are 0..3. A negative span clamps to zero.
        Columns = Math.Max(0, (int)Math.Floor(offsetU + layer.Width - .5 + 1e-9) - MinX + 1);
        Rows = Math.Max(0, (int)Math.Floor(offsetV + layer.Height - .5 + 1e-9) - MinY + 1);
        // This range is exclusive at the front. With start 0, back 1 and front 2, the cells are
        // -1, 0 and 1.
        Slices = Math.Max(0, First(start + layer.SymmetryFront) - MinZ);
    }

    /// <summary>
    /// X varies fastest, then Y, then Z, for index 0..Count-1.
    /// </summary>
    public Cell3 At(int index) =>
        new(MinX + index % Columns, MinY + index / Columns % Rows, MinZ + index / (Columns * Rows));

    public bool Inside(Cell3 cell) =>
        cell.X >= MinX && cell.X < MinX + Columns && cell.Y >= MinY && cell.Y < MinY + Rows &&
        cell.Z >= MinZ && cell.Z < MinZ + Slices;

    /// <summary>
    /// This is true only when the axis passes through a cell centre, which Reflect then maps to
    /// itself.
    /// </summary>
    public bool Central(Cell3 cell) =>
        Math.Abs((Vertical ? cell.X : cell.Y) + .5 - axis) < 1e-8;

    /// <summary>`Details` lets the plane's own column or row through, while its reflection excludes it.</summary>
    public bool IsSource(Cell3 cell)
    {
        var coordinate = (Vertical ? cell.X : cell.Y) + .5;
        if (!Inside(cell))
            return false;
        // A central cell is never strictly on either side, so only Details can make it source.
        return Key.Details && Central(cell) || (positive ? coordinate < axis - 1e-8
                                                           : coordinate > axis + 1e-8);
    }

    /// <summary>The half of a voxel shape on the source side (or, when <paramref name="source"/>
    /// is false, the mirrored side) of its midpoint along `MirrorCoordinate`.</summary>
    public BlockVoxels Half(BlockVoxels shape, bool source)
    {
        var direction = Vertical ? Plane.Right : Plane.Up;
        var toward = direction.X + direction.Y + direction.Z;
        // The sign of the basis direction flips which voxel half is lower when the plane axis
        // points along a negative world axis.
        var lower = positive == toward > 0;
        if (!source)
            lower = !lower;
        return BlockVoxels.Create(shape.Resolution, (x, y, z) =>
        {
            var v = MirrorCoordinate == 0 ? x : MirrorCoordinate == 1 ? y : z;
            return (lower ? v < shape.Resolution / 2 : v >= shape.Resolution / 2) && shape.At(x, y, z);
        });
    }

    /// <summary>
    /// With an axis of 3.5 (twiceAxis 7), cell 1 maps to 5 and cell 3 maps to itself.
    /// </summary>
    public Cell3 Reflect(Cell3 cell) =>
        Vertical ? cell with { X = twiceAxis - cell.X - 1 } : cell with { Y = twiceAxis - cell.Y - 1 };

    /// <summary>Unsigned distance from a cell's centre to the mirror axis.</summary>
    public double Distance(Cell3 cell) =>
        Math.Abs((Vertical ? cell.X : cell.Y) + .5 - axis);

    /// <summary>A cell's position in the layer's local plane coordinates.</summary>
    public Point Local(Cell3 cell) =>
        new(cell.X - offsetU, cell.Y - offsetV,
            cell.Z + (Key.Depth - Key.OffsetN) / 16.0 - 0.002);

    public BlockCell World(Cell3 cell)
    {
        var point = origin + Plane.Right * (cell.X + .5) + Plane.Up * (cell.Y + .5) +
                    Plane.Normal * (cell.Z + .5);
        return new BlockCell((int)Math.Floor(point.X), (int)Math.Floor(point.Y),
                             (int)Math.Floor(point.Z), Key.Anchor.Dimension);
    }

    public Cell3? Project(BlockCell position)
    {
        if (position.Dimension != Key.Anchor.Dimension)
            return null;
        var point = new Point(position.X + .5, position.Y + .5, position.Z + .5) - origin;
        var cell = new Cell3((int)Math.Floor(point.Dot(Plane.Right)),
                             (int)Math.Floor(point.Dot(Plane.Up)),
                             (int)Math.Floor(point.Dot(Plane.Normal)));
        return Inside(cell) ? cell : null;
    }

    /// <summary>A raw model position's authoritative source voxel, reflecting across a selected generated mirror.</summary>
    public Cell3? SourceFor(BlockCell position)
    {
        if (Project(position) is not { } cell)
            return null;
        if (IsSource(cell))
            return cell;
        var reflected = Reflect(cell);
        // A cell whose partner is not source, such as a central cell without Details, has no
        // source voxel.
        return IsSource(reflected) && Inside(cell) ? reflected : null;
    }

    /// <summary>A position inside one resolved voxel, converted into this layer's own basis.</summary>
    public Cell3 LocalVoxel(int x, int y, int z, int resolution)
    {
        int Along(Point basis)
        {
            var absolute = new Point(x + .5, y + .5, z + .5);
            // A negative basis gives negative coordinates, and adding resolution brings them back
            // into range. With resolution 16 on -X, x = 0 gives 15.
            return (int)Math.Floor(absolute.Dot(basis) +
                                   (basis.X + basis.Y + basis.Z < 0 ? resolution : 0));
        }

        return new Cell3(Along(Plane.Right), Along(Plane.Up), Along(Plane.Normal));
    }

    /// <summary>Squared distance from a camera to the exact finite generated mirror volume.</summary>
    public double DistanceSquared(Point camera)
    {
        var relative = camera - origin;
        // The camera is clamped into the grid box in plane coordinates, so the result is zero when
        // the camera is inside it.
        var closest = origin +
            Plane.Right * Math.Clamp(relative.Dot(Plane.Right), MinX, MinX + Columns) +
            Plane.Up * Math.Clamp(relative.Dot(Plane.Up), MinY, MinY + Rows) +
            Plane.Normal * Math.Clamp(relative.Dot(Plane.Normal), MinZ, MinZ + Slices);
        var delta = camera - closest;
        return delta.Dot(delta);
    }
}
