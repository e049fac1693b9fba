/*
 * Formats elevations, lengths and percentages as fixed-decimal strings. Each method builds a
 * custom pattern from its static digit count and formats with the invariant culture, so output
 * always uses '.' as the decimal separator whatever the machine locale.
 */
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using Autodesk.AutoCAD.Colors;

namespace _valmeTia
{
    internal static class InfraNumberFormat
    {
        // Kodlama ayarları (dışarıdan değiştirmek istersen buradan yönetirsin)
        internal static int ElevationDigits = 2; // koteler
        internal static int LengthDigits = 2; // L2D/L3D
        internal static int PercentDigits = 2; // eğim yüzdesi

        internal static string Elev(double z)
        {
            string fmt = "0." + new string('0', ElevationDigits);
            return z.ToString(fmt, System.Globalization.CultureInfo.InvariantCulture);
        }

        internal static string Len(double l)
        {
            string fmt = "0." + new string('0', LengthDigits);
            return l.ToString(fmt, System.Globalization.CultureInfo.InvariantCulture);
        }

        internal static string Pct(double v)
        {
            string fmt = "0." + new string('0', PercentDigits);
            return v.ToString(fmt, System.Globalization.CultureInfo.InvariantCulture);
        }
    }


}
