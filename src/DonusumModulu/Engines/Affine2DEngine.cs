/*
 * Estimates plane transformations from control-point pairs by weighted least squares and applies
 * them to points. Each engine keeps only enabled pairs and builds a design matrix, observations
 * and weights (a weight of zero or less counts as 1). It solves them through
 * LinearAlgebra.WeightedLeastSquares and wraps the parameters in a transformer. The polynomial
 * engine reduces source coordinates to their centroid and spread. The transformer stores that same
 * centroid and spread, so a point is reduced exactly as the control points were. Both transformers
 * pass Elevation and Id through unchanged.
 */
using System; using System.Collections.Generic; using System.Linq; using _valmeTia.DonusumModulu.Core; using _valmeTia.DonusumModulu.MathTools;
namespace _valmeTia.DonusumModulu.Engines{
 /// <summary>6-parameter affine: E' = Tx + a·x + b·y, N' = Ty + c·x + d·y, weighted least squares.</summary>
 public sealed class Affine2DEngine{
  public TransformResult Estimate(IEnumerable<ControlPointPair> input){
   // Three pairs give six equations for the six unknowns, the smallest count that can be solved at
   // all; fewer pairs throw before any matrix is built.
   var pairs=input.Where(p=>p.Enabled).ToList();if(pairs.Count<3)throw new InvalidOperationException("Afin 2B için en az 3 ortak nokta gerekir.");
   int rows=pairs.Count*2;var A=new double[rows,6];var l=new double[rows];var w=new double[rows];
   // Each pair gives an Easting row and a Northing row, with the unknown order [Tx, Ty, a, b, c,
   // d]: row 2i uses columns 0, 2, 3 and row 2i+1 uses columns 1, 4, 5. Both rows share the pair's
   // weight.
   for(int i=0;i<pairs.Count;i++){double x=pairs[i].Source.Easting,y=pairs[i].Source.Northing;A[2*i,0]=1;A[2*i,2]=x;A[2*i,3]=y;A[2*i+1,1]=1;A[2*i+1,4]=x;A[2*i+1,5]=y;l[2*i]=pairs[i].Target.Easting;l[2*i+1]=pairs[i].Target.Northing;w[2*i]=w[2*i+1]=pairs[i].Weight>0?pairs[i].Weight:1;}
   // The solution vector is read back in the same column order, so p[2..5] become a, b, c, d.
   var p=LinearAlgebra.WeightedLeastSquares(A,l,w);var tr=new Affine2DTransformer(p[0],p[1],p[2],p[3],p[4],p[5]);
   var res=new TransformResult{Method=TransformMethod.Affine2D,Transformer=tr};res.Parameters["Tx"]=tr.Tx;res.Parameters["Ty"]=tr.Ty;res.Parameters["a"]=tr.M00;res.Parameters["b"]=tr.M01;res.Parameters["c"]=tr.M10;res.Parameters["d"]=tr.M11;return res;
  }
 }
 public sealed class Affine2DTransformer:ILinear2DTransformer{
  public Affine2DTransformer(double tx,double ty,double a,double b,double c,double d){Tx=tx;Ty=ty;M00=a;M01=b;M10=c;M11=d;}
  public string Name=>"Afin 2B";public bool IsLinear2D=>true;
  public double Tx{get;} public double Ty{get;} public double M00{get;} public double M01{get;} public double M10{get;} public double M11{get;}
  public CoordinatePoint Transform(CoordinatePoint p){return new CoordinatePoint(Tx+M00*p.Easting+M01*p.Northing,Ty+M10*p.Easting+M11*p.Northing,p.Elevation,p.Id);}
 }
 /// <summary>2nd or 3rd degree polynomial in the source coordinates, reduced to their centroid and spread for conditioning.</summary>
 public sealed class Polynomial2DEngine{
  /// <summary>
  /// The degree sets the number of terms and the reported method; Estimate labels degree 2 as
  /// Polynomial2 and every other degree as Polynomial3.
  /// </summary>
  readonly int _degree;public Polynomial2DEngine(int degree){_degree=degree;}
  public TransformResult Estimate(IEnumerable<ControlPointPair> input){
   // u is the number of terms per coordinate: degree 2 gives 6 and degree 3 gives 10, so those are
   // the minimum pair counts.
   var pairs=input.Where(p=>p.Enabled).ToList();int u=(_degree+1)*(_degree+2)/2;
   if(pairs.Count<u)throw new InvalidOperationException(_degree+". derece polinom için en az "+u+" ortak nokta gerekir.");
   // s is the largest absolute offset of any source coordinate from the centroid, with a floor of
   // 1e-9 so coincident points don't divide by zero. Example: Eastings from 0 to 200 give cx = 100
   // and s = 100, so the reduced coordinates fall in [-1, 1].
   double cx=pairs.Average(p=>p.Source.Easting),cy=pairs.Average(p=>p.Source.Northing);double s=Math.Max(1e-9,pairs.Max(p=>Math.Max(Math.Abs(p.Source.Easting-cx),Math.Abs(p.Source.Northing-cy))));
   var A=new double[pairs.Count,u];var le=new double[pairs.Count];var ln=new double[pairs.Count];var w=new double[pairs.Count];
   // One row per pair, unlike the affine case: Easting and Northing are solved as two separate
   // systems that share the same matrix and weights.
   for(int i=0;i<pairs.Count;i++){var t=Polynomial2DTransformer.Terms((pairs[i].Source.Easting-cx)/s,(pairs[i].Source.Northing-cy)/s,_degree);for(int k=0;k<u;k++)A[i,k]=t[k];le[i]=pairs[i].Target.Easting;ln[i]=pairs[i].Target.Northing;w[i]=pairs[i].Weight>0?pairs[i].Weight:1;}
   // The same centroid and spread go into the transformer so that Transform rebuilds the identical
   // terms.
   var tr=new Polynomial2DTransformer(_degree,cx,cy,s,LinearAlgebra.WeightedLeastSquares(A,le,w),LinearAlgebra.WeightedLeastSquares(A,ln,w));
   return new TransformResult{Method=_degree==2?TransformMethod.Polynomial2:TransformMethod.Polynomial3,Transformer=tr,Notes="Polinom dönüşüm kontrol noktalarının kapsadığı alan dışında hızla bozulur."};
  }
 }
 public sealed class Polynomial2DTransformer:IPointTransformer{
  readonly int _d;readonly double _cx,_cy,_s;readonly double[] _e,_n;
  public Polynomial2DTransformer(int degree,double cx,double cy,double s,double[] e,double[] n){_d=degree;_cx=cx;_cy=cy;_s=s;_e=e;_n=n;}
  public string Name=>_d+". Derece Polinom";public bool IsLinear2D=>false;
  /// <summary>
  /// Terms come in rising total degree, and within a degree in rising power of y: 1, x, y, x², xy,
  /// y², then x³, x²y, xy², y³. Coefficients are stored in this order, so estimation and
  /// application must both use this method.
  /// </summary>
  internal static double[] Terms(double x,double y,int degree){var t=new List<double>();for(int k=0;k<=degree;k++)for(int j=0;j<=k;j++)t.Add(Math.Pow(x,k-j)*Math.Pow(y,j));return t.ToArray();}
  /// <summary>
  /// Reduces the point with the stored centroid and spread, then sums the coefficient-weighted
  /// terms for each axis.
  /// </summary>
  public CoordinatePoint Transform(CoordinatePoint p){var t=Terms((p.Easting-_cx)/_s,(p.Northing-_cy)/_s,_d);double e=0,n=0;for(int k=0;k<t.Length;k++){e+=_e[k]*t[k];n+=_n[k]*t[k];}return new CoordinatePoint(e,n,p.Elevation,p.Id);}
 }
}
