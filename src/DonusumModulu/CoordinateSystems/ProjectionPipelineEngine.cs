/*
 * Builds a point transformer that carries a projected point from one coordinate system into
 * another. Transform inverts the source Transverse Mercator projection to latitude, longitude and
 * height. When Helmert parameters are given, it shifts the datum through geocentric coordinates.
 * It then projects onto the target grid, keeping the point's Id. Create only wraps its three
 * arguments; each Pipeline keeps them read-only.
 */
using _valmeTia.DonusumModulu.Core; using _valmeTia.DonusumModulu.Datum;
namespace _valmeTia.DonusumModulu.CoordinateSystems{
 /// <summary>Projection/datum chain: source grid → geodetic (source ellipsoid) → [geocentric → 7-parameter Helmert → geodetic on the target ellipsoid] → target grid.</summary>
 public sealed class ProjectionPipelineEngine{
  public IPointTransformer Create(CoordinateSystemDefinition source,CoordinateSystemDefinition target,Helmert7Parameters helmert){return new Pipeline(source,target,helmert);}
  sealed class Pipeline:IPointTransformer{
   readonly CoordinateSystemDefinition _s,_t;readonly Helmert7Parameters _h;
   public Pipeline(CoordinateSystemDefinition s,CoordinateSystemDefinition t,Helmert7Parameters h){_s=s;_t=t;_h=h;}
   public string Name=>_s.Name+" → "+_t.Name;public bool IsLinear2D=>false;
   public CoordinatePoint Transform(CoordinatePoint p){
    double lat,lon,h;TransverseMercator.Inverse(p,_s,out lat,out lon,out h);
    // With no Helmert parameters the geodetic coordinates go straight into the target projection,
    // so both systems are treated as sharing a datum; with them, the Cartesian form is built on
    // the source ellipsoid and read back on the target ellipsoid.
    if(_h!=null){var c=Helmert3D.Apply(GeocentricConverter.ToCartesian(lat,lon,h,_s.Ellipsoid),_h);GeocentricConverter.FromCartesian(c,_t.Ellipsoid,out lat,out lon,out h);}
    var r=TransverseMercator.Forward(lat,lon,h,_t);return new CoordinatePoint(r.Easting,r.Northing,r.Elevation,p.Id);
   }
  }
 }
}
