/*
 * Supplies ellipsoid constants and builds coordinate system definitions from a datum, a projection
 * and a central meridian. EllipsoidFor maps ED50 to International 1924, WGS84 to WGS84, and every
 * other datum to GRS80. Create fills in the projection parameters and the name, and sets an epoch
 * for TUREF and ITRF96.
 */
namespace _valmeTia.DonusumModulu.CoordinateSystems
{
    public static class GeodeticCatalog
    {
        public static readonly EllipsoidDefinition International1924=new EllipsoidDefinition{Name="International 1924",SemiMajorAxis=6378388.0,InverseFlattening=297.0};
        public static readonly EllipsoidDefinition GRS80=new EllipsoidDefinition{Name="GRS80",SemiMajorAxis=6378137.0,InverseFlattening=298.257222101};
        public static readonly EllipsoidDefinition WGS84=new EllipsoidDefinition{Name="WGS84",SemiMajorAxis=6378137.0,InverseFlattening=298.257223563};
        public static EllipsoidDefinition EllipsoidFor(DatumKind datum){return datum==DatumKind.ED50?International1924:(datum==DatumKind.WGS84?WGS84:GRS80);}
        public static CoordinateSystemDefinition Create(DatumKind datum,ProjectionKind projection,double centralMeridian)
        {
            var cs=new CoordinateSystemDefinition{Datum=datum,Ellipsoid=EllipsoidFor(datum),Projection=projection,CentralMeridianDegrees=centralMeridian};
            // TM3 uses scale 1 and UTM6 uses 0.9996, both with a 500000 m false easting. Any other
            // projection gets scale 1 and no false offsets.
            if(projection==ProjectionKind.TM3){cs.ScaleFactor=1.0;cs.FalseEasting=500000.0;cs.FalseNorthing=0.0;}
            else if(projection==ProjectionKind.UTM6){cs.ScaleFactor=0.9996;cs.FalseEasting=500000.0;cs.FalseNorthing=0.0;}
            else {cs.ScaleFactor=1.0;cs.FalseEasting=0.0;cs.FalseNorthing=0.0;}
            // For example, ED50, TM3 and 27.5 give "ED50 / TM3 / DOM 27.5". The meridian is
            // formatted with the current culture.
            cs.Name=datum.ToString()+" / "+projection.ToString()+" / DOM "+centralMeridian.ToString("0.###");
            if(datum==DatumKind.TUREF || datum==DatumKind.ITRF96) cs.Epoch=2005.0;
            return cs;
        }
    }
}
