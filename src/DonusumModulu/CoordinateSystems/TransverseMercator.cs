/*
 * Converts between geographic latitude and longitude in degrees and transverse Mercator easting
 * and northing for a CoordinateSystemDefinition. It uses truncated power series and a shared
 * meridional arc series. Both directions read the ellipsoid, central meridian, latitude of origin,
 * scale factor and false offsets from the definition. Geographic systems pass straight through,
 * with longitude as easting and latitude as northing. Height is carried through unchanged.
 */
using System;
using _valmeTia.DonusumModulu.Core;
namespace _valmeTia.DonusumModulu.CoordinateSystems
{
    public static class TransverseMercator
    {
        public static CoordinatePoint Forward(double latDeg,double lonDeg,double h,CoordinateSystemDefinition cs)
        {
            if(cs.Projection==ProjectionKind.Geographic)return new CoordinatePoint(lonDeg,latDeg,h);
            double a=cs.Ellipsoid.SemiMajorAxis,e2=cs.Ellipsoid.EccentricitySquared,ep2=e2/(1.0-e2);
            double lat=Rad(latDeg),lon=Rad(lonDeg),lon0=Rad(cs.CentralMeridianDegrees),sin=Math.Sin(lat),cos=Math.Cos(lat),tan=Math.Tan(lat);
            // n is the prime vertical radius at the latitude, and A is the longitude difference
            // scaled by cos(lat). Easting and northing are series in A up to its sixth power.
            double n=a/Math.Sqrt(1.0-e2*sin*sin),t=tan*tan,c=ep2*cos*cos,A=cos*(lon-lon0);
            // Northing is measured from the meridian arc at the latitude of origin, not from the
            // equator.
            double m=MeridionalArc(lat,a,e2)-MeridionalArc(Rad(cs.LatitudeOfOriginDegrees),a,e2);
            double x=cs.FalseEasting+cs.ScaleFactor*n*(A+(1.0-t+c)*Math.Pow(A,3.0)/6.0+(5.0-18.0*t+t*t+72.0*c-58.0*ep2)*Math.Pow(A,5.0)/120.0);
            double y=cs.FalseNorthing+cs.ScaleFactor*(m+n*tan*(A*A/2.0+(5.0-t+9.0*c+4.0*c*c)*Math.Pow(A,4.0)/24.0+(61.0-58.0*t+t*t+600.0*c-330.0*ep2)*Math.Pow(A,6.0)/720.0));
            return new CoordinatePoint(x,y,h);
        }
        public static void Inverse(CoordinatePoint p,CoordinateSystemDefinition cs,out double latDeg,out double lonDeg,out double h)
        {
            h=p.Elevation;
            if(cs.Projection==ProjectionKind.Geographic){lonDeg=p.Easting;latDeg=p.Northing;return;}
            double a=cs.Ellipsoid.SemiMajorAxis,e2=cs.Ellipsoid.EccentricitySquared,ep2=e2/(1.0-e2);
            // False northing and scale are removed to recover the arc length m of the footpoint
            // latitude.
            double m0=MeridionalArc(Rad(cs.LatitudeOfOriginDegrees),a,e2);double m=m0+(p.Northing-cs.FalseNorthing)/cs.ScaleFactor;
            // mu is the rectifying latitude. The e1 series on the next line turns it into the
            // footpoint latitude.
            double mu=m/(a*(1.0-e2/4.0-3.0*e2*e2/64.0-5.0*e2*e2*e2/256.0));double e1=(1.0-Math.Sqrt(1.0-e2))/(1.0+Math.Sqrt(1.0-e2));
            double lat=mu+(3.0*e1/2.0-27.0*Math.Pow(e1,3.0)/32.0)*Math.Sin(2.0*mu)+(21.0*e1*e1/16.0-55.0*Math.Pow(e1,4.0)/32.0)*Math.Sin(4.0*mu)+(151.0*Math.Pow(e1,3.0)/96.0)*Math.Sin(6.0*mu)+(1097.0*Math.Pow(e1,4.0)/512.0)*Math.Sin(8.0*mu);
            double sin=Math.Sin(lat),cos=Math.Cos(lat),tan=Math.Tan(lat),n=a/Math.Sqrt(1.0-e2*sin*sin),r=a*(1.0-e2)/Math.Pow(1.0-e2*sin*sin,1.5),t=tan*tan,c=ep2*cos*cos;
            // dEasting is the easting offset divided by n times the scale, and it is the expansion
            // variable for both the latitude and longitude corrections.
            double dEasting=(p.Easting-cs.FalseEasting)/(n*cs.ScaleFactor);
            double latOut=lat-(n*tan/r)*(dEasting*dEasting/2.0-(5.0+3.0*t+10.0*c-4.0*c*c-9.0*ep2)*Math.Pow(dEasting,4.0)/24.0+(61.0+90.0*t+298.0*c+45.0*t*t-252.0*ep2-3.0*c*c)*Math.Pow(dEasting,6.0)/720.0);
            double lonOut=Rad(cs.CentralMeridianDegrees)+(dEasting-(1.0+2.0*t+c)*Math.Pow(dEasting,3.0)/6.0+(5.0-2.0*c+28.0*t-3.0*c*c+8.0*ep2+24.0*t*t)*Math.Pow(dEasting,5.0)/120.0)/cos;
            latDeg=Deg(latOut);lonDeg=Deg(lonOut);
        }
        /// <summary>
        /// Returns the meridian distance in metres from the equator to lat, given in radians, as a
        /// series up to e2 cubed. At lat=0 it returns 0.
        /// </summary>
        static double MeridionalArc(double lat,double a,double e2)
        {return a*((1.0-e2/4.0-3.0*e2*e2/64.0-5.0*e2*e2*e2/256.0)*lat-(3.0*e2/8.0+3.0*e2*e2/32.0+45.0*e2*e2*e2/1024.0)*Math.Sin(2.0*lat)+(15.0*e2*e2/256.0+45.0*e2*e2*e2/1024.0)*Math.Sin(4.0*lat)-(35.0*e2*e2*e2/3072.0)*Math.Sin(6.0*lat));}
        static double Rad(double d){return d*Math.PI/180.0;}
        static double Deg(double r){return r*180.0/Math.PI;}
    }
}
