/*
 * Builds the text templates that name point label components, with the chosen precision inserted
 * into each one. componentTexter first picks latitude and longitude templates from angleType and
 * stores them in two fields. It then calls returner, which picks one template from compt and puts
 * it in compInclude. Because returner reads those two fields, calling it directly before
 * componentTexter has run leaves the latitude and longitude cases null.
 */
using System;
using System.Drawing;


using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using aCad = Autodesk.AutoCAD;
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;

using Exception = Autodesk.AutoCAD.Runtime.Exception;
using Autodesk.Civil.ApplicationServices;

namespace _valmeTia
{
    class NoktaEditBG
    {

        /// <summary>
        /// These four fields are read once, when the object is created, from whichever document is
        /// active then. None of the methods shown here use them.
        /// </summary>
        CivilDocument CivDoc = CivilApplication.ActiveDocument;
        Document AcadDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
        Database db = HostApplicationServices.WorkingDatabase;

        /// <summary>
        /// Only componentTexter sets these, and only when angleType is 0 to 4. Until then they stay
        /// null, and a later call with any other value keeps the previous pair.
        /// </summary>
        string stringLat = null;
        string stringLong = null;

        public string compInclude { get; set; }
        /// <summary>
        /// Each precision value is joined into its template after "P". For example, presicionY of 3
        /// gives "|P3|" in the Northing text.
        /// </summary>
        public int presicionX { get; set; }
        public int presicionY { get; set; }
        public int presicionLat { get; set; }
        public int presicionLong { get; set; }
        public int presicionElv { get; set; }
        public int angleType { get; set; }

        public void componentTexter(int compt)
        {
            // The branches differ only in their unit and format segments. Any angleType outside 0
            // to 4 matches none of them and changes nothing.
            if (angleType == 0)
            {
                stringLat = "<[Latitude(Udeg|FDMSdSp|P" + presicionLat + "|RN|DPSn|CU|AP|EN|DZY|OF)]>";
                stringLong = "<[Longitude(Udeg|FDMSdSp|P" + presicionLong + "|RN|DPSn|CU|AP|EN|DZY|OF)]>";
            }
            else if (angleType == 1)
            {
                stringLat = "<[Latitude(Ugrads|P" + presicionLat + "|RN|DPSn|CU|AP|EN|DZY|OF)]>";
                stringLong = "<[Longitude(Ugrads|P" + presicionLong + "|RN|DPSn|CU|AP|EN|DZY|OF)]>";
            }
            else if (angleType == 2)
            {
                // Unlike the other branches, this one has no DZY segment.
                stringLat = "<[Latitude(Urad|P" + presicionLat + "|RN|DPSn|CU|AP|EN|OF)]>";
                stringLong = "<[Longitude(Urad|P" + presicionLong + "|RN|DPSn|CU|AP|EN|OF)]>";
            }
            else if (angleType == 3)
            {
                stringLat = "<[Latitude(Udeg|FDMSd|P" + presicionLat + "|RN|DPSn|CU|AP|EN|DZY|OF)]>";
                stringLong = "<[Longitude(Udeg|FDMSd|P" + presicionLong + "|RN|DPSn|CU|AP|EN|DZY|OF)]>";
            }
            else if (angleType == 4)
            {
                stringLat = "<[Latitude(Ugrads|FDMSdSp|P" + presicionLat + "|RN|DPSn|CU|AP|EN|DZY|OF)]>";
                stringLong = "<[Longitude(Ugrads|FDMSdSp|P" + presicionLong + "|RN|DPSn|CU|AP|EN|DZY|OF)]>";
            }

            // This call has to come after the strings are set, since cases 5 and 6 copy them.
            returner(compt);
        }

        public void returner(int compt)
        {
            // Any compt outside 0 to 8 falls to the default, which gives the same Point Number
            // text as case 0.
            switch (compt)
            {
                case 0:
                    compInclude = "<[Point Number(GC|UN)]>";
                    break;
                case 1:

                    compInclude = "<[Northing(Um|P" + presicionY + "|RN|AP|GC|UN|Sn|OF)]>";
                    break;
                case 2:
                    compInclude = "<[Easting(Um|P" + presicionX + "|RN|AP|GC|UN|Sn|OF)]>";
                    break;
                case 3:
                    compInclude = "<[Point Elevation(Um|P" + presicionElv + "|RN|AP|GC|UN|Sn|OF)]>";
                    break;
                case 4:
                    compInclude = "<[Raw Description(CP)]>";
                    break;
                case 5:
                    // This is still null if componentTexter has not yet set it.
                    compInclude = stringLat;
                    break;
                case 6:
                    compInclude = stringLong;
                    break;
                case 7:
                    compInclude = "<[Name(CP)]>";
                    break;
                case 8:
                    compInclude = "<[Full Description(CP)]>";
                    break;
                default:
                    compInclude = "<[Point Number(GC|UN)]>";
                    break;

            }

        }
    }
}
