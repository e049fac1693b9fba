/*
 * Plain data for an ellipsoid and a projected coordinate system. The ellipsoid derives flattening
 * and eccentricity squared from its inverse flattening each time they are read.
 */
namespace _valmeTia.DonusumModulu.CoordinateSystems{
 /// <summary>
 /// Flattening f is 1/InverseFlattening and eccentricity squared is 2f − f², so setting
 /// InverseFlattening updates both.
 /// </summary>
 public sealed class EllipsoidDefinition{public string Name{get;set;} public double SemiMajorAxis{get;set;} public double InverseFlattening{get;set;} public double Flattening=>1.0/InverseFlattening; public double EccentricitySquared=>2.0*Flattening-Flattening*Flattening;}
 /// <summary>
 /// Unset values default to zero latitude of origin, unit scale, 500000 false easting and zero
 /// false northing; Epoch stays null unless assigned.
 /// </summary>
 public sealed class CoordinateSystemDefinition{public string Name{get;set;} public DatumKind Datum{get;set;} public EllipsoidDefinition Ellipsoid{get;set;} public ProjectionKind Projection{get;set;} public double CentralMeridianDegrees{get;set;} public double LatitudeOfOriginDegrees{get;set;}=0.0; public double ScaleFactor{get;set;}=1.0; public double FalseEasting{get;set;}=500000.0; public double FalseNorthing{get;set;}=0.0; public double? Epoch{get;set;}}
}
