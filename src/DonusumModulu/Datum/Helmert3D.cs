/*
 * Converts geodetic latitude, longitude and height to and from earth-centred Cartesian coordinates
 * on a chosen ellipsoid, and applies seven-parameter similarity transforms to those coordinates.
 * Helmert3D uses a small-angle rotation matrix in position-vector form and negates the angles for
 * the coordinate-frame convention. Kinematic parameters produce a Helmert7Parameters that changes
 * linearly with time from a reference epoch. Molodensky-Badekas runs the same Helmert step about a
 * chosen origin point.
 */
using System; using _valmeTia.DonusumModulu.CoordinateSystems; using _valmeTia.DonusumModulu.Core;
namespace _valmeTia.DonusumModulu.Datum {
 /// <summary>
 /// Plain mutable XYZ triple with public fields.
 /// </summary>
 public struct Cartesian3D { public double X,Y,Z; public Cartesian3D(double x,double y,double z){X=x;Y=y;Z=z;} }
 /// <summary>
 /// n is the prime vertical radius a/√(1−e²sin²φ). The inverse takes longitude directly from atan2.
 /// It starts latitude from the zero-height guess atan2(Z, r(1−e²)) and refines latitude and h for
 /// up to 12 rounds, stopping early once the change is below 1e-13 radians. It then recomputes h
 /// from the final latitude.
 /// </summary>
 public static class GeocentricConverter { public static Cartesian3D ToCartesian(double latDeg,double lonDeg,double h,EllipsoidDefinition ell){double lat=latDeg*Math.PI/180.0,lon=lonDeg*Math.PI/180.0;double e2=ell.EccentricitySquared,a=ell.SemiMajorAxis;double sin=Math.Sin(lat),cos=Math.Cos(lat);double n=a/Math.Sqrt(1.0-e2*sin*sin);return new Cartesian3D((n+h)*cos*Math.Cos(lon),(n+h)*cos*Math.Sin(lon),(n*(1.0-e2)+h)*sin);}public static void FromCartesian(Cartesian3D p,EllipsoidDefinition ell,out double latDeg,out double lonDeg,out double h){double a=ell.SemiMajorAxis,e2=ell.EccentricitySquared;double lon=Math.Atan2(p.Y,p.X);double r=Math.Sqrt(p.X*p.X+p.Y*p.Y);double lat=Math.Atan2(p.Z,r*(1.0-e2));for(int i=0;i<12;i++){double s=Math.Sin(lat);double n=a/Math.Sqrt(1.0-e2*s*s);h=r/Math.Cos(lat)-n;double next=Math.Atan2(p.Z,r*(1.0-e2*n/(n+h)));if(Math.Abs(next-lat)<1e-13){lat=next;break;}lat=next;}double sinFinal=Math.Sin(lat);double nFinal=a/Math.Sqrt(1.0-e2*sinFinal*sinFinal);h=r/Math.Cos(lat)-nFinal;latDeg=lat*180.0/Math.PI;lonDeg=lon*180.0/Math.PI;}}
 /// <summary>7-parametreli Helmert (öteleme + dönüklük + ölçek). PositionVector varsayilan, CoordinateFrame acikca secilebilir.</summary>
 public class Helmert7Parameters { public double Tx{get;set;}public double Ty{get;set;}public double Tz{get;set;}public double RxArcSec{get;set;}public double RyArcSec{get;set;}public double RzArcSec{get;set;}public double ScalePpm{get;set;}public RotationConvention Convention{get;set;}=RotationConvention.PositionVector; }
 /// <summary>
 /// Arcseconds become radians through 2π/(360·3600), and scale is 1 + ppm·1e-6, so 2 ppm gives
 /// 1.000002. The matrix [[1,−rz,ry],[rz,1,−rx],[−ry,rx,1]] is linearised for small angles.
 /// Translation is added after rotation and scaling.
 /// </summary>
 public static class Helmert3D { public static Cartesian3D Apply(Cartesian3D p,Helmert7Parameters par){double arc=2*Math.PI/(360.0*3600.0);double rx=par.RxArcSec*arc,ry=par.RyArcSec*arc,rz=par.RzArcSec*arc;if(par.Convention==RotationConvention.CoordinateFrame){rx=-rx;ry=-ry;rz=-rz;}double m=1.0+par.ScalePpm*1e-6;return new Cartesian3D(par.Tx+m*(p.X-rz*p.Y+ry*p.Z),par.Ty+m*(rz*p.X+p.Y-rx*p.Z),par.Tz+m*(-ry*p.X+rx*p.Y+p.Z));}}
 /// <summary>Hiz (rate) tabanli kinematik Helmert; referans epoch anina gore parametreleri yayar.</summary>
 public sealed class KinematicHelmertParameters{public double ReferenceEpoch{get;set;}public Helmert7Parameters AtReferenceEpoch{get;set;}=new Helmert7Parameters();public Helmert7Parameters AnnualRates{get;set;}=new Helmert7Parameters();public Helmert7Parameters Evaluate(double epoch){double d=epoch-ReferenceEpoch;return new Helmert7Parameters{Tx=AtReferenceEpoch.Tx+AnnualRates.Tx*d,Ty=AtReferenceEpoch.Ty+AnnualRates.Ty*d,Tz=AtReferenceEpoch.Tz+AnnualRates.Tz*d,RxArcSec=AtReferenceEpoch.RxArcSec+AnnualRates.RxArcSec*d,RyArcSec=AtReferenceEpoch.RyArcSec+AnnualRates.RyArcSec*d,RzArcSec=AtReferenceEpoch.RzArcSec+AnnualRates.RzArcSec*d,ScalePpm=AtReferenceEpoch.ScalePpm+AnnualRates.ScalePpm*d,Convention=AtReferenceEpoch.Convention};}}
 /// <summary>Molodensky-Badekas: donusum verilen orijin noktasi etrafinda uygulanir.</summary>
 public sealed class MolodenskyBadekasParameters:Helmert7Parameters{public double OriginX{get;set;}public double OriginY{get;set;}public double OriginZ{get;set;}}
 /// <summary>
 /// Rotation and scale act about the origin point instead of the earth centre. The origin is
 /// subtracted, the shared Helmert step runs with the same parameters and convention, and the
 /// origin is added back. A zero origin gives plain Helmert3D.
 /// </summary>
 public static class MolodenskyBadekas{public static Cartesian3D Apply(Cartesian3D p,MolodenskyBadekasParameters par){var c=new Cartesian3D(p.X-par.OriginX,p.Y-par.OriginY,p.Z-par.OriginZ);var t=Helmert3D.Apply(c,par);return new Cartesian3D(t.X+par.OriginX,t.Y+par.OriginY,t.Z+par.OriginZ);}}
}
