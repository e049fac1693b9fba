/*
 * Fits a four-parameter 2D similarity (shift, rotation and uniform scale) to the enabled control
 * pairs by weighted least squares. The fit is wrapped in a transformer that maps easting and
 * northing and passes elevation and id through unchanged.
 */
using System; using System.Collections.Generic; using System.Linq; using _valmeTia.DonusumModulu.Core; using _valmeTia.DonusumModulu.MathTools;
namespace _valmeTia.DonusumModulu.Engines{
 public sealed class Similarity2DEngine{
  public TransformResult Estimate(IEnumerable<ControlPointPair> input){
   var pairs=input.Where(p=>p.Enabled).ToList(); if(pairs.Count<2) throw new InvalidOperationException("Helmert 2B için en az 2 ortak nokta gerekir.");
   int rows=pairs.Count*2; double[,] A=new double[rows,4]; double[] l=new double[rows],w=new double[rows];
   // Each pair gives two rows for the unknowns Tx, Ty, a and b, with E' = Tx + a·E − b·N and N' =
   // Ty + b·E + a·N. Two points therefore fix all four unknowns exactly.
   for(int i=0;i<pairs.Count;i++){double x=pairs[i].Source.Easting,y=pairs[i].Source.Northing;A[2*i,0]=1;A[2*i,1]=0;A[2*i,2]=x;A[2*i,3]=-y;
    // Non-positive weights are replaced by 1, and both rows of a pair share the same weight.
    A[2*i+1,0]=0;A[2*i+1,1]=1;A[2*i+1,2]=y;A[2*i+1,3]=x;l[2*i]=pairs[i].Target.Easting;l[2*i+1]=pairs[i].Target.Northing;w[2*i]=w[2*i+1]=pairs[i].Weight>0?pairs[i].Weight:1;}
   var par=LinearAlgebra.WeightedLeastSquares(A,l,w);var tr=new Similarity2DTransformer(par[0],par[1],par[2],par[3]);
   var res=new TransformResult{Method=TransformMethod.Similarity2D,Transformer=tr};res.Parameters["Tx"]=tr.Tx;res.Parameters["Ty"]=tr.Ty;res.Parameters["Scale"]=tr.Scale;res.Parameters["RotationRad"]=tr.RotationRadians;res.Parameters["ScalePpm"]=(tr.Scale-1.0)*1000000.0;return res;
  }
 }
 public sealed class Similarity2DTransformer:ILinear2DTransformer,IPointTransformer{
  public Similarity2DTransformer(double tx,double ty,double a,double b){Tx=tx;Ty=ty;A=a;B=b;}
  public string Name=>"Helmert / Benzerlik 2B";public bool IsLinear2D=>true;
  public double Tx{get;} public double Ty{get;} public double A{get;} public double B{get;}
  /// <summary>
  /// With a = s·cosθ and b = s·sinθ, scale is √(a²+b²) and rotation is atan2(b,a). For example, a=1
  /// and b=0.001 give scale ≈ 1.0000005, which is ScalePpm ≈ 0.5.
  /// </summary>
  public double Scale=>Math.Sqrt(A*A+B*B);public double RotationRadians=>Math.Atan2(B,A);
  public double M00=>A;public double M01=>-B;public double M10=>B;public double M11=>A;
  public CoordinatePoint Transform(CoordinatePoint p){return new CoordinatePoint(Tx+A*p.Easting-B*p.Northing,Ty+B*p.Easting+A*p.Northing,p.Elevation,p.Id);}
 }
}
