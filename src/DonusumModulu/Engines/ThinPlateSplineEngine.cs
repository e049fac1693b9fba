/*
 * Fits a thin plate spline that reproduces the target at every enabled control point exactly, then
 * evaluates it for new points. The engine solves one (n+3)-square system per axis for n radial
 * weights plus an affine part. The transformer keeps the source points and both solution vectors
 * and sums the terms in that same order.
 */
using System; using System.Collections.Generic; using System.Linq; using _valmeTia.DonusumModulu.Core; using _valmeTia.DonusumModulu.MathTools;
namespace _valmeTia.DonusumModulu.Engines{
 public sealed class ThinPlateSplineEngine{
  public TransformResult Estimate(IEnumerable<ControlPointPair> input){var pairs=input.Where(p=>p.Enabled).ToList(); if(pairs.Count<3) throw new InvalidOperationException("Thin Plate Spline için en az 3 ortak nokta gerekir.");var n=pairs.Count;int m=n+3;var A=new double[m,m];var xv=new double[m];var yv=new double[m];
   // The last three rows force the radial weights to sum to zero with zero easting and northing
   // moments. Their right-hand sides and the lower 3×3 corner stay at the default zero.
   for(int i=0;i<n;i++){for(int j=0;j<n;j++)A[i,j]=U(Distance(pairs[i].Source,pairs[j].Source));A[i,n]=1;A[i,n+1]=pairs[i].Source.Easting;A[i,n+2]=pairs[i].Source.Northing;A[n,i]=1;A[n+1,i]=pairs[i].Source.Easting;A[n+2,i]=pairs[i].Source.Northing;xv[i]=pairs[i].Target.Easting;yv[i]=pairs[i].Target.Northing;}
   var wx=LinearAlgebra.Solve(A,xv);var wy=LinearAlgebra.Solve(A,yv);var tr=new ThinPlateSplineTransformer(pairs.Select(p=>p.Source).ToArray(),wx,wy);return new TransformResult{Method=TransformMethod.ThinPlateSpline,Transformer=tr,Notes="TPS kontrol noktalarında tam oturur; mühendislik geometrisinde deformasyon etkisi kalite kontrolü ile incelenmelidir."};
  }
  static double Distance(CoordinatePoint a,CoordinatePoint b){double dx=a.Easting-b.Easting,dy=a.Northing-b.Northing;return Math.Sqrt(dx*dx+dy*dy);}
  /// <summary>
  /// U(r) = r²·ln(r²), taken as 0 near r=0 where its limit is 0; for example, r=2 gives 4·ln4 ≈
  /// 5.545.
  /// </summary>
  internal static double U(double r){if(r<=1e-15)return 0;double r2=r*r;return r2*Math.Log(r2);}
 }
 public sealed class ThinPlateSplineTransformer:IPointTransformer{
  readonly CoordinatePoint[] _p;readonly double[] _e, _n;
  public ThinPlateSplineTransformer(CoordinatePoint[] p,double[] e,double[] n){_p=p;_e=e;_n=n;}
  public string Name=>"Thin Plate Spline";public bool IsLinear2D=>false;
  /// <summary>
  /// Entries n, n+1 and n+2 of each vector are the affine constant, easting and northing
  /// coefficients, placed after the n radial weights.
  /// </summary>
  public CoordinatePoint Transform(CoordinatePoint p){int n=_p.Length;double x=_e[n]+_e[n+1]*p.Easting+_e[n+2]*p.Northing;double y=_n[n]+_n[n+1]*p.Easting+_n[n+2]*p.Northing;for(int i=0;i<n;i++){double r=Math.Sqrt((p.Easting-_p[i].Easting)*(p.Easting-_p[i].Easting)+(p.Northing-_p[i].Northing)*(p.Northing-_p[i].Northing));double u=ThinPlateSplineEngine.U(r);x+=_e[i]*u;y+=_n[i]*u;}return new CoordinatePoint(x,y,p.Elevation,p.Id);}
 }
}
