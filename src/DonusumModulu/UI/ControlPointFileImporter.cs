/*
 * Reads control point pairs from a text file with one pair per line, in the form name, source X,
 * source Y, target X and target Y. Blank lines and lines starting with '#' are skipped. Lines with
 * fewer than five tokens, or with any coordinate that fails to parse, are dropped without an
 * error. Every pair that is kept starts enabled, with weight 1 and zero height.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using _valmeTia.DonusumModulu.Core;
using System.Text.RegularExpressions;
namespace _valmeTia.DonusumModulu.UI
{
    internal static class ControlPointFileImporter
    {
        public static List<ControlPointPair> Read(string file)
        {
            List<ControlPointPair> list = new List<ControlPointPair>();
            foreach (string raw in File.ReadAllLines(file))
            {
                string t = raw.Trim();
                if (t.Length == 0 || t.StartsWith("#")) continue;
                // Because ';' is a separator, a decimal comma such as "1,5" survives as a token
                // only for the CurrentCulture retry in TryParseDouble.
                string[] p = Regex.Split(t, @"[;\t ]+");
                // Tokens after the fifth are ignored, so a line can carry trailing columns.
                if (p.Length < 5) continue;
                double x1, y1, x2, y2;
                if (TryParseDouble(p[1], out x1) && TryParseDouble(p[2], out y1) && TryParseDouble(p[3], out x2) && TryParseDouble(p[4], out y2))
                    list.Add(new ControlPointPair { Name = p[0], Source = new CoordinatePoint(x1, y1, 0, p[0]), Target = new CoordinatePoint(x2, y2, 0, p[0]), Enabled = true, Weight = 1 });
            }
            return list;
        }
        /// <summary>
        /// The invariant culture is tried first, so "1.5" parses the same everywhere, and the
        /// current culture is only a fallback. NumberStyles.Float does not allow thousands
        /// separators, so "1,5" fails the invariant pass.
        /// </summary>
        private static bool TryParseDouble(string s, out double d) { return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d) || double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out d); }
    }
}
