using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ChiselGraph.Core;

/// <summary>Identifies one complete translatable template.</summary>
public readonly record struct ConstructionKey(
		ShapeKey Shape,
		Plane Plane,
		int Dimension,
		MeasureArray Measure)
{
	/// <summary>Whether the layer takes part in construction: construction is on, it has an anchor or a ready repeat array, and it is not an image, axes or continuous layer.</summary>
	public static bool Active(Overlay layer) =>
		layer.Construction &&
		(layer.Anchor is not null || layer.Measure is { Repeat: true, Ready: true }) &&
		layer.Kind is not (LayerKind.Image or LayerKind.Axes) &&
		layer.Display is not ShapeDisplay.Continuous;

	/// <summary>Returns the layer itself, or the layer placed at its first copy when it has a ready repeat array.</summary>
	public static Overlay GeometryFor(Overlay layer) =>
		layer.Measure is not { Repeat: true, Ready: true } ?
			layer :
		ArrayPlan.From(layer.Measure).Template(layer);

	public static ConstructionKey From(Overlay layer)
	{
		Overlay geometry = GeometryFor(layer);
		return new(ShapeKey.From(geometry), Geometry.Create(geometry), geometry.Anchor!.Dimension, layer.Measure);
	}
}

/// <summary>Thrown when the shape has no usable mesh or needs more blocks or crossings than a construction allows.</summary>
public sealed class ConstructionCapacityException : Exception;

/// <summary>The voxels the shape wants in one block, and the voxels where surplus material counts.</summary>
public sealed record ConstructionCell(BlockVoxels Desired, BlockVoxels Domain);

/// <summary>A rotation-independent translatable construction source.</summary>
public sealed class ConstructionTemplate
{
	public const int MaxBlocks = 32_768;
	const int MaxEvents = MaxBlocks * 64;

	/// <summary>Collects candidate blocks in grid space, then samples each candidate block once.</summary>
	public static ConstructionTemplate Build(Overlay layer, ShapeMeshes mesh, IReadOnlyList<Point>? translations = null,
			CancellationToken token = default)
	{
		if (mesh.Notice is not null || mesh.Cells.Indices.Length == 0)
			throw new ConstructionCapacityException();
		var plane = Geometry.Create(layer);
		int scale = layer.ShapeCellsPerBlock;
		bool directed = DirectedGeometry.IsDirected(layer);
		bool flat = !directed && !VolumeCatalog.IsVolume(layer.Kind);
		bool slice = !directed && !flat && layer.SliceOnly;
		bool clipped = flat || slice;
		bool envelope = !flat && layer.Thickness is 0 && layer.Kind is not LayerKind.SpiralStair;
		// Match Geometry.TransformPoint's floating association: an absolute model
		// coordinate can cross a grid line before the relative mesh is translated.
		Point absolute = plane.Origin + (translations is { Count: > 0 } ? translations[0] : default);
		var origin = new Point(Math.Floor(absolute.X), Math.Floor(absolute.Y), Math.Floor(absolute.Z));
		Point face = Geometry.Basis(Geometry.EffectiveFace(layer)).Normal;
		Point offset = directed ? default : face * -0.002;
		var rows = new Dictionary<(int Y, int Z), List<(int X, int Sign)>>();
		var candidates = new HashSet<Cell3>();
		var slab = new HashSet<(int Axis, int Distance)>();
		var instanceCells = new HashSet<Cell3>();
		var clip = new Dictionary<Cell3, HashSet<(int Axis, int Distance)>>();
		int events = 0;
		var vertices = mesh.Cells.Positions;
		var indices = mesh.Cells.Indices;

		void Add(int x, int y, int z)
		{
			Cell3 cell = new(x, y, z);
			candidates.Add(cell);
			if (clipped) instanceCells.Add(cell);
			// The cap applies after inserting, so the count can reach MaxBlocks without throwing.
			if (candidates.Count > MaxBlocks)
				throw new ConstructionCapacityException();
		}

		// Adds one surface crossing to every block sharing that interior boundary.
		void AddFace(int axis, int coordinate, int u0, int u1, int v0, int v1, int sign)
		{
			token.ThrowIfCancellationRequested();
			int u = (axis + 1) % 3;
			int v = (axis + 2) % 3;
			var coords = new int[3];
			// The 0.0001 margin makes a face lying exactly on a block boundary mark both
			// neighbouring blocks. With scale 4 and coordinate 8, q runs from 1 to 2. With
			// coordinate 6, only block 1 is marked.
			int q0 = (int)Math.Floor((coordinate - 0.0001) / scale);
			int q1 = (int)Math.Floor((coordinate + 0.0001) / scale);
			for (int q = q0; q <= q1; q++)
				for (int qv = Cell(v0, scale); qv <= Cell(v1 - 1, scale); qv++)
					for (int qu = Cell(u0, scale); qu <= Cell(u1 - 1, scale); qu++)
					{
						coords[axis] = q;
						coords[u] = qu;
						coords[v] = qv;
						Add(coords[0], coords[1], coords[2]);
					}
			// Only X-facing faces feed the row sweep; Y and Z faces only add candidate blocks.
			if (axis != 0) return;
			for (int row = v0; row < v1; row++)
				for (int col = u0; col < u1; col++)
				{
					if (++events > MaxEvents) throw new ConstructionCapacityException();
					// For axis 0, u is Y and v is Z, so (col, row) matches the (Y, Z) key.
					if (!rows.TryGetValue((col, row), out var list))
						rows[(col, row)] = list = [];
					// The sign is stored inverted, so the sweep below adds it as depth.
					list.Add((coordinate, -sign));
				}
		}

		void AddSurface(int[] low, int[] high)
		{
			for (int axis = 0; axis < 3; axis++)
			{
				int u = (axis + 1) % 3;
				int v = (axis + 2) % 3;
				AddFace(axis, low[axis], low[u], high[u], low[v], high[v], -1);
				AddFace(axis, high[axis], low[u], high[u], low[v], high[v], 1);
			}
		}
		// A duplicate translation would add every crossing twice.
		foreach (var translation in (translations ?? [default]).Distinct())
		{
		int faceStart = 0;
		Point P(int index)
		{
			int o = indices[faceStart + index] * 3;
			return plane.Origin - origin + offset + translation +
				plane.Right * (vertices[o] * plane.Width) +
				plane.Up * (vertices[o + 1] * plane.Height) +
				plane.Normal * vertices[o + 2];
		}
		// Slabs are collected per instance, so each cell only gets the slabs of instances that
		// touched it.
		instanceCells.Clear();
		slab.Clear();
		while (faceStart < indices.Length)
		{
		token.ThrowIfCancellationRequested();
		// Each face is six indices, two triangles; these four indices are taken as its corners.
		var points = new[] { P(0), P(1), P(2), P(5) };
		var low = new int[3];
		var high = new int[3];
		for (int axis = 0; axis < 3; axis++)
		{
			// Checked conversion throws on overflow instead of wrapping into a wrong cell.
			low[axis] = checked((int)Math.Round(points.Min(p => Value(p, axis)) * scale));
			high[axis] = checked((int)Math.Round(points.Max(p => Value(p, axis)) * scale));
		}

		// A slice's only interior boundary is the current view plane. Every
		// shape-local axis is cell-aligned, so it needs no per-block geometry.
		if (slice)
		{
			var normal = plane.Normal;
			int axis = Math.Abs(normal.X) > 0.5 ? 0 : Math.Abs(normal.Y) > 0.5 ? 1 : 2;
			for (int distance = low[axis]; distance < high[axis]; distance++)
				slab.Add((axis, distance));
		}

		// The face must be flat on some axis; if several axes are flat, the last one wins.
		int planar = -1;
		for (int i = 0; i < 3; i++)
			if (low[i] == high[i]) planar = i;
		if (planar < 0)
			throw new InvalidDataException("Construction grid face is not axis aligned.");
		if (flat)
		{
			int normalSign = Math.Sign(Value(face, planar));
			double faceLevel = Value(points[0], planar) * scale;
			// This thickens the face to one sub-cell, placed behind the face normal. With faceLevel 8
			// and normalSign 1 the slab is 7..8; with normalSign -1 it is 8..9.
			low[planar] = (int)Math.Floor(faceLevel - normalSign * 0.0001);
			high[planar] = low[planar] + 1;
			slab.Add((planar, low[planar]));
			AddSurface(low, high);
		}
		else
		{
			Point normal = (points[1] - points[0]).Cross(points[2] - points[0]);
			int u = (planar + 1) % 3;
			int v = (planar + 2) % 3;
			AddFace(planar, low[planar], low[u], high[u], low[v], high[v],
				Math.Sign(Value(normal, planar)));
		}
		faceStart += 6;
		} // faces
		if (clipped)
			foreach (var cell in instanceCells)
				if (clip.TryGetValue(cell, out var set)) set.UnionWith(slab);
				else clip[cell] = [..slab];
		}
		var runs = new Dictionary<(int Y, int Z), (int Begin, int End)[]>();
		foreach (var ((y, z), list) in rows)
		{
			token.ThrowIfCancellationRequested();
			list.Sort((a, b) => a.X.CompareTo(b.X));
			var output = new List<(int Begin, int End)>();
			int depth = 0;
			int begin = 0;
			for (int i = 0; i < list.Count;)
			{
				int coordinate = list[i].X;
				int old = depth;
				// All crossings at one X are applied together, so bodies that touch there do not
				// split into separate runs.
				do depth += list[i++].Sign; while (i < list.Count && list[i].X == coordinate);
				if (old == 0 && depth != 0) begin = coordinate;
				else if (old != 0 && depth == 0 && coordinate > begin)
				{
					output.Add((begin, coordinate));
					if (!envelope && !clipped)
						for (int x = Cell(begin, scale); x <= Cell(coordinate - 1, scale); x++)
							Add(x, Cell(y, scale), Cell(z, scale));
				}
			}
			// Every run must bring depth back to zero; a leftover depth means the crossings do not
			// balance.
			if (depth != 0)
				throw new InvalidDataException("Construction grid surface is not closed.");
			if (output.Count > 0)
				runs[(y, z)] = output.ToArray();
		}

		// Returns whether the grid sub-cell lies inside any run of the shape.
		bool LookupRun(int x, int y, int z)
		{
			if (!runs.TryGetValue((y, z), out var row)) return false;
			foreach (var (left, right) in row)
			{
				// Runs are sorted and disjoint, so the scan stops at the first run starting beyond
				// x.
				if (x < left) return false;
				if (x < right) return true;
			}
			return false;
		}
		var result = new Dictionary<BlockCell, ConstructionCell>();
		foreach (var cell in candidates)
		{
			token.ThrowIfCancellationRequested();
			clip.TryGetValue(cell, out var cellSlab);
			BlockVoxels[] masks = BlockVoxels.SampleMasks(scale, clipped ? 2 : 1, (x, y, z) =>
			{
				x += cell.X * scale; y += cell.Y * scale; z += cell.Z * scale;
				bool inside = LookupRun(x, y, z);
				// Envelope mode keeps only sub-cells with at least one of their six neighbours
				// outside every run, which gives a one-sub-cell shell.
				if (inside && envelope)
					inside = !(LookupRun(x - 1, y, z) && LookupRun(x + 1, y, z) &&
						LookupRun(x, y - 1, z) && LookupRun(x, y + 1, z) &&
						LookupRun(x, y, z - 1) && LookupRun(x, y, z + 1));
				bool isSlab = cellSlab is not null && (cellSlab.Contains((0, x)) || cellSlab.Contains((1, y)) || cellSlab.Contains((2, z)));
				// Bit 0 feeds the desired mask and bit 1 the domain mask; only clipped sampling
				// reads the second.
				return (inside ? 1 : 0) | (isSlab ? 2 : 0);
			});
			var desired = masks[0].Expand(16);
			var domain = clipped ? masks[1].Expand(16) : BlockVoxels.Solid(16);
			// This drops only clipped blocks, since an unclipped domain is solid.
			if (domain.Empty) continue;
			result[checked(new BlockCell((int)origin.X + cell.X, (int)origin.Y + cell.Y, (int)origin.Z + cell.Z,
				layer.Anchor!.Dimension))] = new(desired, domain);
		}
		return new ConstructionTemplate(origin, result);
	}

	static double Value(Point p, int axis) => axis == 1 ? p.Y : axis == 0 ? p.X : p.Z;

	public IReadOnlyDictionary<BlockCell, ConstructionCell> Cells { get; }
	public Point Origin { get; }

	/// <summary>
	/// This is floor division, so negative coordinates go down: Cell(-1, 4) is -1.
	/// </summary>
	static int Cell(int coordinate, int n) => (int)Math.Floor((double)coordinate / n);

	ConstructionTemplate(Point origin, Dictionary<BlockCell, ConstructionCell> cells) =>
		(Origin, Cells) = (origin, cells);
}

/// <summary>Missing and excess outlines of detailed cells, and box outlines of approximate cells.</summary>
public sealed record ConstructionMeshes(
		Point Origin,
		PlanarMesh Missing,
		PlanarMesh Excess,
		PlanarMesh Approximate,
		ConstructionDiagnostics Diagnostics)
{

	/// <summary>Whether some cells were drawn only as box outlines instead of in detail.</summary>
	public bool Limited => Diagnostics.Limited;
}
