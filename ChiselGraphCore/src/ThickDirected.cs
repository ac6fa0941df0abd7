/*
 * Builds the two meshes of a thick overlay: a wire outline and, unless the display is continuous,
 * a voxel surface. ThicknessMesher.Build validates the layer and hands architectural, directed and
 * non-volume kinds to their own builders, sampling only volume kinds itself. Both this path and
 * ThickDirected.Build fill a BitArray indexed as (z*ny+y)*nx+x and pass it to
 * VoxelSurfaceMesher.Build. An oversized grid or a null surface falls back to Dense. Contour
 * traces where a depth field changes sign across a plane and feeds the outline wire.
 */
using System.Collections;

namespace ChiselGraph.Core;

public static class ThickDirected
{
    public static ShapeMeshes Build(Overlay layer, CancellationToken token)
    {
        bool ramp=layer.Kind==LayerKind.Ramp;
        Point end=DirectedGeometry.Direction(layer);
        double length=DirectedGeometry.Length(layer);
        Point axis=end*(1/length);
        // For ramps the side comes from DirectedGeometry.Side, negated under ReverseExtrusion;
        // otherwise a helper axis is crossed with the direction, Y unless the direction is nearly
        // vertical (|Y| at least 0.9), where that cross product would be near zero.
        Point side=ramp?DirectedGeometry.Side(layer)*(layer.ReverseExtrusion?-1:1):(Math.Abs(axis.Y)<.9?new Point(0,1,0):new Point(1,0,0)).Cross(axis);
        side*=1/Math.Sqrt(side.Dot(side));
        // Only the round profile below uses up.
        Point up=axis.Cross(side);
        Point[] profile,tip;
        if(ramp)
        {
            double horizontalLength=DirectedGeometry.Run(layer);
            Point horizontal=new Point(end.X/horizontalLength,0,end.Z/horizontalLength);
            // Right triangle in (run, rise) coordinates whose hypotenuse runs from the origin to
            // (run, end.Y); the right angle sits at (run,0) when rising and at (0,end.Y)
            // otherwise.
            Point2[] vertices={new(0,0),end.Y>0?new(horizontalLength,0):new(0,end.Y),new(horizontalLength,end.Y)};
            Point2 inwardNormal=new(-end.Y/length,horizontalLength/length);
            // Clipping against the half-plane built from the negated normal and Thickness gives
            // the ramp's cross-section in run/rise coordinates.
            Point2[] clipped=ConvexPolygon.Clip(vertices,new(new(-inwardNormal.X,-inwardNormal.Y),layer.Thickness));
            // In slice mode the extrusion across the side covers one cell: with ShapeCellsPerBlock
            // 4 and SliceIndex 2, low is 0.5 and high 0.75, capped at Span.
            double low=layer.SliceOnly?Math.Clamp(layer.SliceIndex,0,VolumeCatalog.SliceCount(layer)-1)/(double)layer.ShapeCellsPerBlock:0;
            double high=layer.SliceOnly?Math.Min(layer.Span,low+1/(double)layer.ShapeCellsPerBlock):layer.Span;
            // Run maps onto the horizontal unit direction and rise onto world Y, then the profile
            // is offset sideways to the low or high face.
            profile=clipped.Select(p=>horizontal*p.X+new Point(0,p.Y,0)+side*low).ToArray();
            tip=clipped.Select(p=>horizontal*p.X+new Point(0,p.Y,0)+side*high).ToArray();
        }
        else
        {
            // Round section: 24 points every 15 degrees, radius Thickness/2, in the side/up plane
            // around the start; the tip ring is the same ring moved by end.
            profile=Enumerable.Range(0,24).Select(i=>(side*Math.Cos(i*Math.PI/12)+up*Math.Sin(i*Math.PI/12))*(layer.Thickness/2)).ToArray();
            tip=profile.Select(p=>p+end).ToArray();
        }
        Point[] outlinePoints=profile.Concat(tip).ToArray();
        SpatialMesh contourMesh=new(1,1);
        contourMesh.Path(profile,true,layer.Stroke/16);
        contourMesh.Path(tip,true,layer.Stroke/16);
        // Each profile vertex is joined to its matching tip vertex, so the wire shows both rings
        // and the lateral edges.
        for(int i=0;i<profile.Length;i++)contourMesh.Line(profile[i],tip[i],layer.Stroke/16,true);
        PlanarMesh outline=contourMesh.Build();
        if(layer.Display==ShapeDisplay.Continuous)return new(outline,new PlanarMesh(Array.Empty<float>(),Array.Empty<float>(),Array.Empty<int>()),0);

        // The centroid of all vertices orients every plane outward.
        Point centroid=outlinePoints.Aggregate(default(Point),(sum,p)=>sum+p)*(1.0/outlinePoints.Length);
        var planes=new List<(Point N,double D)>();
        // Stores each face as (N, D) with N flipped away from the centroid, so a point is inside
        // when N·p <= D; near-degenerate triangles add no plane.
        void AddPlane(Point p,Point q,Point r)
        {
            Point n=(q-p).Cross(r-p),unitN=n*(1/Math.Sqrt(n.Dot(n)));
            if(Math.Sqrt(n.Dot(n))<1e-10)return;
            if((centroid-p).Dot(unitN)>0)unitN*=-1;
            planes.Add((unitN,unitN.Dot(p)));
        }
        AddPlane(profile[0],profile[1],profile[2]);
        AddPlane(tip[0],tip[1],tip[2]);
        // Side faces use consecutive profile vertices, wrapping from the last to the first, plus
        // the matching tip vertex.
        for(int i=0;i<profile.Length;i++)AddPlane(profile[i],profile[(i+1)%profile.Length],tip[i]);
        int scale=layer.ShapeCellsPerBlock;
        ShapeKey key=ShapeKey.From(layer);
        Point shift=new(key.PhaseX,key.PhaseY,key.PhaseZ);
        Point boundsMin=new(outlinePoints.Min(p=>p.X),outlinePoints.Min(p=>p.Y),outlinePoints.Min(p=>p.Z));
        Point boundsMax=new(outlinePoints.Max(p=>p.X),outlinePoints.Max(p=>p.Y),outlinePoints.Max(p=>p.Z));
        // Bounds are converted to cell units, offset by the key's phase and floored; the 1e-8
        // nudges keep values lying on a cell boundary from adding a cell. Each box axis has at
        // least one cell.
        Point origin=new(Math.Floor(boundsMin.X*scale+shift.X+1e-8),Math.Floor(boundsMin.Y*scale+shift.Y+1e-8),Math.Floor(boundsMin.Z*scale+shift.Z+1e-8));
        Cell3 box=new(Math.Max(1,(int)(Math.Ceiling(boundsMax.X*scale+shift.X-1e-8)-origin.X)),Math.Max(1,(int)(Math.Ceiling(boundsMax.Y*scale+shift.Y-1e-8)-origin.Y)),Math.Max(1,(int)(Math.Ceiling(boundsMax.Z*scale+shift.Z-1e-8)-origin.Z)));
        // After this, box index i covers cell coordinates [i-shift, i+1-shift).
        shift-=origin;
        if((long)box.X*box.Y*box.Z>SpiralMesher.MaxSamples)return ThicknessMesher.Dense(outline);
        BitArray solid=new(box.X*box.Y*box.Z);
        // A slab thinner than one cell could fall between sample centres, so each plane is pushed
        // outward by half a cell's extent along its normal.
        if(layer.Thickness<1.0/scale)for(int i=0;i<planes.Count;i++)planes[i]=(planes[i].N,planes[i].D+(Math.Abs(planes[i].N.X)+Math.Abs(planes[i].N.Y)+Math.Abs(planes[i].N.Z))/(2*scale));
        // Samples the centre of the cell clipped to the bounds: with shift -1, cell 0 covers
        // [1,2]; a low bound of 1.2 gives centre 1.6, which scale 4 turns into 0.4.
        static double ClampCentre(int index,double shift,double low,double high)=>(Math.Max(low,index-shift)+Math.Min(high,index+1-shift))/2;
        for(int z=0;z<box.Z;z++)for(int y=0;y<box.Y;y++)
        {
            token.ThrowIfCancellationRequested();
            for(int x=0;x<box.X;x++)
            {
                Point p=new(ClampCentre(x,shift.X,boundsMin.X*scale,boundsMax.X*scale)/scale,ClampCentre(y,shift.Y,boundsMin.Y*scale,boundsMax.Y*scale)/scale,ClampCentre(z,shift.Z,boundsMin.Z*scale,boundsMax.Z*scale)/scale);
                bool inside=true;
                // The test passes only when every plane holds; writing it as !(<=) also rejects
                // NaN.
                foreach((Point N,double D)in planes)if(!(N.Dot(p)<=D+1e-8))
                {
                    inside=false;
                    break;
                }
                solid[(z*box.Y+y)*box.X+x]=inside;
            }
        }
        var surface=VoxelSurfaceMesher.Build(solid,box,shift,scale,1,1,token);
        return surface is null?ThicknessMesher.Dense(outline):new(outline,surface.Value.Mesh,surface.Value.Cells);
    }
}

public static class ThicknessMesher
{
    public static ShapeMeshes Build(Overlay layer,CancellationToken token=default)
    {
        // Invalid layers and cancellation are rejected before any builder runs.
        layer.Validate();token.ThrowIfCancellationRequested();
        if(ArchitecturalGeometry.UsesMesher(layer.Kind))return ArchitecturalMesher.Build(layer,token);
        if(DirectedGeometry.IsDirected(layer))return ThickDirected.Build(layer,token);
        if(!VolumeCatalog.IsVolume(layer.Kind))return PlanarThickness.Build(layer,token);
        var sampling=new VolumeSampling(layer);
        var boundary=new ShellBoundary(layer);
        var intersection=new VolumeIntersection(layer);
        int sliceZ=Math.Clamp(layer.SliceIndex,0,sampling.Count.Z-1);
        // Slice contours rotate their points into the shape frame before measuring depth; the
        // full-shape contours below use raw points and transform the finished wire instead.
        double ShapeDepth(Point p)=>boundary.InnerDepth(ShapeRotation.Apply(layer,p,true),layer.Thickness);
        SpatialMesh outline=new(layer.Width,layer.Height);
        outline.Append(layer.SliceOnly
            ?intersection.SliceWire(sampling,sliceZ,token)
            :ShapeRotation.Transform(layer,VolumeCatalog.Wire(layer,null,token)));
        if(layer.SliceOnly)
            Contour(outline,ShapeDepth,new(sampling.Min.X,sampling.Min.Y,sampling.CenterZ(sliceZ)),new(sampling.Max.X-sampling.Min.X,0,0),new(0,sampling.Max.Y-sampling.Min.Y,0),layer.Stroke/16,token);
        else
        {
            double Depth(Point p)=>boundary.InnerDepth(p,layer.Thickness);
            SpatialMesh shapeContours=new(layer.Width,layer.Height);
            // Three middle cuts, at z=Span/2, y=Height/2 and x=Width/2.
            Contour(shapeContours,Depth,new(0,0,layer.Span/2),new(layer.Width,0,0),new(0,layer.Height,0),layer.Stroke/16,token);
            Contour(shapeContours,Depth,new(0,layer.Height/2,0),new(layer.Width,0,0),new(0,0,layer.Span),layer.Stroke/16,token);
            Contour(shapeContours,Depth,new(layer.Width/2,0,0),new(0,layer.Height,0),new(0,0,layer.Span),layer.Stroke/16,token);
            outline.Append(ShapeRotation.Transform(layer,shapeContours.Build()));
        }
        PlanarMesh outlineMesh=outline.Build();
        if(layer.Display==ShapeDisplay.Continuous)return new(outlineMesh,new(Array.Empty<float>(),Array.Empty<float>(),Array.Empty<int>()),0);
        // Slice mode samples a single layer, taken at sliceZ.
        int nx=sampling.Count.X,ny=sampling.Count.Y,nz=layer.SliceOnly?1:sampling.Count.Z;
        if((long)nx*ny*nz>SpiralMesher.MaxSamples)return Dense(outlineMesh);
        BitArray solid=new(nx*ny*nz);
        Point axisX=ShapeRotation.Apply(layer,new Point(1,0,0),true),axisY=ShapeRotation.Apply(layer,new Point(0,1,0),true),axisZ=ShapeRotation.Apply(layer,new Point(0,0,1),true);
        double spacing=1.0/sampling.Scale;
        // When the shell is thinner than the sample spacing, an outside sample still counts if any
        // of its six axis neighbours one spacing away has negative depth.
        bool tangentiallyThin=layer.Thickness<spacing;
        Point[] offsets={axisX*spacing,axisX*-spacing,axisY*spacing,axisY*-spacing,axisZ*spacing,axisZ*-spacing};
        for(int z=0;z<nz;z++)for(int y=0;y<ny;y++)
        {
            token.ThrowIfCancellationRequested();
            double centerY=sampling.CenterY(y),centerZ=sampling.CenterZ(layer.SliceOnly?sliceZ:z);
            var span=intersection.Row(centerY,centerZ);
            // Rows missing the volume keep all their bits false.
            if(span is null)continue;
            Point origin=axisY*centerY+axisZ*centerZ;
            for(int x=0;x<nx;x++)
            {
                double centerX=sampling.CenterX(x);
                if(centerX<span.Value.Start-1e-8||centerX>span.Value.End+1e-8)continue;
                Point p=origin+axisX*centerX;
                bool inside=boundary.Depth(p)<=layer.Thickness+1e-8;
                if(!inside&&tangentiallyThin)foreach(Point offset in offsets)if(boundary.Depth(p+offset)<0){inside=true;break;}
                solid[(z*ny+y)*nx+x]=inside;
            }
        }
        // In slice mode the phase moves back by sliceZ, since the one sampled layer sits at that
        // index.
        var surface=VoxelSurfaceMesher.Build(solid,new(nx,ny,nz),sampling.Phase-new Point(0,0,layer.SliceOnly?sliceZ:0),sampling.Scale,layer.Width,layer.Height,token);
        return surface is null?Dense(outlineMesh):new(outlineMesh,surface.Value.Mesh,surface.Value.Cells);
    }
    /// <summary>
    /// Outline only: empty surface, zero cells and the localized "volume-dense" notice.
    /// </summary>
    internal static ShapeMeshes Dense(PlanarMesh outline)=>new(outline,new(Array.Empty<float>(),Array.Empty<float>(),Array.Empty<int>()),0,L10n.Get("volume-dense"));
    /// <summary>
    /// Marching squares on a 97 by 97 grid over origin+u*s+v*t with s and t in [0,1]; only two rows
    /// of samples are held at a time.
    /// </summary>
    internal static void Contour(SpatialMesh mesh,Func<Point,double> field,Point origin,Point u,Point v,double stroke,CancellationToken token)
    {
        Point At(double x,double y)=>origin+u*(x/96)+v*(y/96);
        double[] current=new double[97],next=new double[97];
        for(int x=0;x<=96;x++)current[x]=field(At(x,0));
        for(int y=0;y<96;y++)
        {
            token.ThrowIfCancellationRequested();
            for(int x=0;x<=96;x++)next[x]=field(At(x,y+1));
            for(int x=0;x<96;x++)
            {
                var hits=new List<Point>(4);
                void Edge(double ax,double ay,double bx,double by,double a,double p)
                {
                    // An edge is crossed only when one end is above 1e-9 and the other is not.
                    if((a>1e-9)==(p>1e-9))return;
                    // Linear interpolation: ends of 2 and -2 give s=0.5, the edge midpoint; the
                    // clamp keeps the hit on the edge.
                    double s=Math.Clamp(a/(a-p),0,1);
                    hits.Add(At(ax+(bx-ax)*s,ay+(by-ay)*s));
                }
                Edge(x,y,x+1,y,current[x],current[x+1]);
                Edge(x+1,y,x+1,y+1,current[x+1],next[x+1]);
                Edge(x+1,y+1,x,y+1,next[x+1],next[x]);
                Edge(x,y+1,x,y,next[x],current[x]);
                // Hits are joined in pairs in edge order, so a saddle's four hits become two
                // segments and an odd leftover hit is dropped.
                for(int hit=1;hit<hits.Count;hit+=2)mesh.Line(hits[hit-1],hits[hit],stroke,true);
            }
            // Swapping reuses the old row's buffer for the next row's samples.
            double[] swap=next;next=current;current=swap;
        }
    }
}
