/*
 * Mutable value type for a planar point with elevation and an identifier.
 */
namespace _valmeTia.DonusumModulu.Core{
 /// <summary>
 /// The constructor turns a null id into an empty string, but default(CoordinatePoint) still has a
 /// null Id. ToString uses invariant culture and three decimals.
 /// </summary>
 public struct CoordinatePoint{public CoordinatePoint(double easting,double northing,double elevation=0.0,string id=null){Easting=easting;Northing=northing;Elevation=elevation;Id=id??string.Empty;}
  public string Id{get;set;} public double Easting{get;set;} public double Northing{get;set;} public double Elevation{get;set;}
  public override string ToString(){return string.Format(System.Globalization.CultureInfo.InvariantCulture,"{0}: E={1:0.###}, N={2:0.###}, Z={3:0.###}",Id,Easting,Northing,Elevation);}}
}
