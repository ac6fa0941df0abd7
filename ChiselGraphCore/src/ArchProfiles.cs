/*
 * Turns vault layer kinds into their arch counterparts and samples a unit arch profile. Plan
 * returns a copy of a layer whose kind is swapped to the matching arch, with any other kind
 * becoming EllipticArch, and whose anchor is cleared. Points returns samples+1 points from x=0 to
 * x=1, with heights running from 0 at both ends up to 1 at the crown.
 */
namespace ChiselGraph.Core;

public static class ArchProfiles
{
    public static bool IsVault(LayerKind kind)
      => kind is LayerKind.SegmentalVault or LayerKind.PointedVault
      or LayerKind.ParabolicVault or LayerKind.CatenaryVault;

    public static Overlay Plan(Overlay layer)
    {
        var planned = layer.Copy();
        planned.Kind = layer.Kind switch
        {
           LayerKind.SegmentalVault => LayerKind.SegmentalArch,
           LayerKind.PointedVault => LayerKind.PointedArch,
           LayerKind.ParabolicVault => LayerKind.ParabolicArch,
           LayerKind.CatenaryVault => LayerKind.CatenaryArch,
           _ => LayerKind.EllipticArch
        };
        planned.AnchorId = null;
        return planned;
    }

    public static Point2[] Points(LayerKind kind,double width,
       double height,int samples)
    {
        Func<double,double> ordinate;
        if (kind == LayerKind.CatenaryArch)
        {
           // Bisection finds the catenary parameter a whose rise-to-span ratio, (cosh a - 1)/(2a),
           // matches height/width; 64 halvings of [0,24] leave a negligible bracket.
           double argLow = 0, argHigh = 24;
           for (int i = 0; i < 64; i++)
           {
              double mid = (argLow+argHigh)/2;
              if ((Math.Cosh(mid)-1)/(2*mid) < height/width) argLow = mid;
              else argHigh = mid;
           }
           double arg = (argLow+argHigh)/2,peak = Math.Cosh(arg);
           ordinate = s => (peak-Math.Cosh((2*s-1)*arg))/(peak-1);
        }
        else
        {
           // Every other kind uses a circular arc through (0,0), (1,0) and the crown (0.5,h), with
           // h capped at 0.5; h=0.5 gives radius 0.5, a semicircle.
           double h = Math.Min(.5,height/width);
           double radius = (.25+h*h)/(2*h);
           ordinate = s => (Math.Sqrt(Math.Max(0,radius*radius-
                 (s-.5)*(s-.5)))-radius+h)/h;
        }
        return Enumerable.Range(0,samples+1).Select(i =>
        {
           // Cosine spacing packs samples near the ends, and both end points are pinned to zero
           // height.
           double x = .5-.5*Math.Cos(Math.PI*i/samples);
           return new Point2(x,i == 0 || i == samples ? 0 :
              Math.Clamp(ordinate(x),0,1));
        }).ToArray();
    }
}
