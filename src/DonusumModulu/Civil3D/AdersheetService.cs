/*
 * Builds one ADERSHEET command string from the enabled control point pairs and sends it to the
 * active drawing. Each pair is written as source easting,northing followed by target
 * easting,northing, with spaces between them. Fewer than three enabled pairs throws, and when no
 * drawing is open the method returns without sending anything.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using _valmeTia.DonusumModulu.Core;
using Autodesk.AutoCAD.ApplicationServices;

namespace _valmeTia.DonusumModulu.Civil3D
{
    public sealed class AdersheetService
    {
        public void Start(IEnumerable<ControlPointPair> pairs)
        {
            var list = pairs.Where(x=>x.Enabled).ToList();
            if(list.Count<3)
                throw new InvalidOperationException("ADERSHEET için en az 3 ortak nokta önerilir.");
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if(doc==null) return;
            StringBuilder sb = new StringBuilder("._ADERSHEET ");
            foreach(ControlPointPair p in list)
            {
                sb.Append(F(p.Source.Easting)).Append(',').Append(F(p.Source.Northing)).Append(' ');
                sb.Append(F(p.Target.Easting)).Append(',').Append(F(p.Target.Northing)).Append(' ');
            }
            sb.Append(" ");
            doc.SendStringToExecute(sb.ToString(), true, false, false);
        }
        /// <summary>
        /// Uses invariant culture so the decimal separator is always a dot, with up to 15
        /// fractional digits and no trailing zeros: 12.5 gives "12.5" and 3.0 gives "3".
        /// </summary>
        static string F(double d){return d.ToString("0.###############",CultureInfo.InvariantCulture);}
    }
}
