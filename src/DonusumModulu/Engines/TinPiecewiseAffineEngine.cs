/*
 * Triangulates the enabled source points by Delaunay insertion into an enclosing super-triangle. A
 * point is mapped by finding the triangle that contains it and applying its barycentric weights to
 * that triangle's target corners. The result is affine within each triangle and exact at control
 * points. Points that fall outside every triangle raise TransformOutOfDomainException.
 */
using System; using System.Collections.Generic; using System.Linq; using _valmeTia.DonusumModulu.Core;
namespace _valmeTia.DonusumModulu.Engines{
 public sealed class TinPiecewiseAffineEngine{
  public TransformResult Estimate(IEnumerable<ControlPointPair> input){var pairs=input.Where(p=>p.Enabled).ToList();if(pairs.Count<3)throw new InvalidOperationException("TIN dönüşümü için en az 3 ortak nokta gerekir.");var tr=new TinPiecewiseAffineTransformer(pairs);return new TransformResult{Method=TransformMethod.TinPiecewiseAffine,Transformer=tr,Notes="Kontrol noktalarının dışbükey zarfı dışında extrapolation yapılmaz."};}
 }
 public sealed class TinPiecewiseAffineTransformer:IPointTransformer{
  sealed class Node{public CoordinatePoint S,T;}
  sealed class Tri{public int A,B,C;}
  readonly List<Node> _nodes;readonly List<Tri> _tris;
  public string Name=>"TIN / Parçalı Afin";public bool IsLinear2D=>false;
  /// <summary>
  /// Triangle indices refer to _nodes, which keeps the order of the pairs. An empty triangulation,
  /// such as from collinear points, is rejected here.
  /// </summary>
  public TinPiecewiseAffineTransformer(IList<ControlPointPair> pairs){_nodes=pairs.Select(p=>new Node{S=p.Source,T=p.Target}).ToList();_tris=BuildDelaunay(_nodes.Select(n=>n.S).ToList());if(_tris.Count==0)throw new InvalidOperationException("Kontrol noktaları üçgenlenemedi. Noktalar aynı doğru üzerinde olabilir.");}
  /// <summary>
  /// Triangles are tried in list order and the first that contains the point is used. Neighbours
  /// agree along a shared edge, so points on an edge get the same result either way.
  /// </summary>
  public CoordinatePoint Transform(CoordinatePoint p){foreach(var t in _tris){double w1,w2,w3;if(Barycentric(p,_nodes[t.A].S,_nodes[t.B].S,_nodes[t.C].S,out w1,out w2,out w3)){var t1=_nodes[t.A].T;var t2=_nodes[t.B].T;var t3=_nodes[t.C].T;return new CoordinatePoint(w1*t1.Easting+w2*t2.Easting+w3*t3.Easting,w1*t1.Northing+w2*t2.Northing+w3*t3.Northing,p.Elevation,p.Id);}}throw new TransformOutOfDomainException("Nokta TIN kontrol alanının dışında.");}
  /// <summary>
  /// The 1e-10 tolerance lets points on edges count as inside. Example: with a=(0,0), b=(1,0),
  /// c=(0,1) and p=(0.25,0.25), den=1, w1=0.5, w2=0.25 and w3=0.25.
  /// </summary>
  static bool Barycentric(CoordinatePoint p,CoordinatePoint a,CoordinatePoint b,CoordinatePoint c,out double w1,out double w2,out double w3){double den=(b.Northing-c.Northing)*(a.Easting-c.Easting)+(c.Easting-b.Easting)*(a.Northing-c.Northing);if(Math.Abs(den)<1e-15){w1=w2=w3=0;return false;}w1=((b.Northing-c.Northing)*(p.Easting-c.Easting)+(c.Easting-b.Easting)*(p.Northing-c.Northing))/den;w2=((c.Northing-a.Northing)*(p.Easting-c.Easting)+(a.Easting-c.Easting)*(p.Northing-c.Northing))/den;w3=1-w1-w2;return w1>=-1e-10&&w2>=-1e-10&&w3>=-1e-10;}
  /// <summary>
  /// The super-triangle reaches 20 times the larger bounding-box side from the centre. Each
  /// inserted point removes the triangles whose circumcircle holds it and joins the point to edges
  /// seen once among them. Triangles using super vertices are dropped at the end.
  /// </summary>
  static List<Tri> BuildDelaunay(List<CoordinatePoint> input){int original=input.Count;double minX=input.Min(ab=>ab.Easting),maxX=input.Max(ad=>ad.Easting),minY=input.Min(al=>al.Northing),maxY=input.Max(ao=>ao.Northing);double d=Math.Max(maxX-minX,maxY-minY);if(d<1e-9)d=1;double cx=(minX+maxX)/2,cy=(minY+maxY)/2;var p=new List<CoordinatePoint>(input);p.Add(new CoordinatePoint(cx-20*d,cy-20*d));p.Add(new CoordinatePoint(cx,cy+20*d));p.Add(new CoordinatePoint(cx+20*d,cy-20*d));int i0=original,i1=original+1,i2=original+2;var tris=new List<Tri>{new Tri{A=i0,B=i1,C=i2}};for(int k=0;k<original;k++){var bad=tris.Where(t=>InCircumcircle(p[k],p[t.A],p[t.B],p[t.C])).ToList();var edgeCount=new Dictionary<Edge,int>();foreach(var t in bad)foreach(var e in new[]{new Edge(t.A,t.B),new Edge(t.B,t.C),new Edge(t.C,t.A)})edgeCount[e]=edgeCount.ContainsKey(e)?edgeCount[e]+1:1;foreach(var t in bad)tris.Remove(t);foreach(var e in edgeCount.Where(t=>t.Value==1))tris.Add(new Tri{A=e.Key.A,B=e.Key.B,C=k});}return tris.Where(t=>t.A<original&&t.B<original&&t.C<original).ToList();}
  /// <summary>
  /// The determinant's sign depends on triangle orientation, so orient chooses which sign means
  /// inside.
  /// </summary>
  static bool InCircumcircle(CoordinatePoint p,CoordinatePoint a,CoordinatePoint b,CoordinatePoint c){double ax=a.Easting-p.Easting,ay=a.Northing-p.Northing,bx=b.Easting-p.Easting,by=b.Northing-p.Northing,cx=c.Easting-p.Easting,cy=c.Northing-p.Northing;double det=(ax*ax+ay*ay)*(bx*cy-cx*by)-(bx*bx+by*by)*(ax*cy-cx*ay)+(cx*cx+cy*cy)*(ax*by-bx*ay);double orient=(b.Easting-a.Easting)*(c.Northing-a.Northing)-(b.Northing-a.Northing)*(c.Easting-a.Easting);return orient>0?det>1e-12:det<-1e-12;}
  /// <summary>
  /// The smaller index is stored first, so A-B and B-A compare and hash equal, and shared cavity
  /// edges are counted twice.
  /// </summary>
  struct Edge:IEquatable<Edge>{public int A,B;public Edge(int a,int b){if(a<b){A=a;B=b;}else{A=b;B=a;}}public bool Equals(Edge o){return A==o.A&&B==o.B;}public override bool Equals(object o){return o is Edge && Equals((Edge)o);}public override int GetHashCode(){return A*397^B;}}
 }
}
