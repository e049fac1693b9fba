// Stand-in for Civil 3D's point group queries: numbers ("1-5,9"), names, raw descriptions and elevations, with
// include and exclude lists ('*' and '?' wildcards, comma separated).
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Autodesk.Civil.DatabaseServices
{
    public abstract class PointGroupQuery
    {
        internal abstract bool Matches(CogoPoint p);
        /// <summary>The query as text; empty for a query that names nothing.</summary>
        public abstract string QueryString { get; }
    }

    public class StandardPointGroupQuery : PointGroupQuery
    {
        public string IncludeNumbers { get; set; } = "";
        public string ExcludeNumbers { get; set; } = "";
        public string IncludeNames { get; set; } = "";
        public string ExcludeNames { get; set; } = "";
        public string IncludeRawDescriptions { get; set; } = "";
        public string ExcludeRawDescriptions { get; set; } = "";
        public string IncludeElevations { get; set; } = "";
        public string ExcludeElevations { get; set; } = "";
        /// <summary>
        /// IncludePointGroups and ExcludePointGroups are stored but never read by Matches or
        /// QueryString, so naming other groups here changes no membership. In Civil 3D these lists
        /// add or remove the members of the named groups.
        /// </summary>
        public string IncludePointGroups { get; set; } = "";
        public string ExcludePointGroups { get; set; } = "";

        public override string QueryString
        {
            get
            {
                var parts = new System.Collections.Generic.List<string>();
                void Add(string key, string v) { if (!string.IsNullOrEmpty(v)) parts.Add(key + "(" + v + ")"); }
                Add("IncludeNumbers", IncludeNumbers); Add("ExcludeNumbers", ExcludeNumbers);
                Add("IncludeNames", IncludeNames); Add("ExcludeNames", ExcludeNames);
                Add("IncludeRawDescriptions", IncludeRawDescriptions); Add("ExcludeRawDescriptions", ExcludeRawDescriptions);
                Add("IncludeElevations", IncludeElevations); Add("ExcludeElevations", ExcludeElevations);
                return string.Join(" AND ", parts);
            }
        }

        internal override bool Matches(CogoPoint p)
        {
            bool anyInclude = IncludeNumbers.Length + IncludeNames.Length + IncludeRawDescriptions.Length + IncludeElevations.Length > 0;
            // With every include list empty, each point that is not excluded counts as a member,
            // so a new group made by PointGroupCollection.Add holds all points. In Civil 3D a
            // group with nothing included holds no points.
            bool included = !anyInclude
                || InNumbers(IncludeNumbers, p.PointNumber) || Wild(IncludeNames, p.PointName)
                || Wild(IncludeRawDescriptions, p.RawDescription) || InElevations(IncludeElevations, p.Elevation);
            bool excluded = InNumbers(ExcludeNumbers, p.PointNumber) || Wild(ExcludeNames, p.PointName)
                || Wild(ExcludeRawDescriptions, p.RawDescription) || InElevations(ExcludeElevations, p.Elevation);
            return included && !excluded;
        }

        internal static bool InNumbers(string list, uint n)
        {
            foreach (var part in (list ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var r = part.Trim().Split('-');
                uint a, b;
                if (r.Length == 1 && uint.TryParse(r[0], out a) && a == n) return true;
                if (r.Length == 2 && uint.TryParse(r[0], out a) && uint.TryParse(r[1], out b) && n >= a && n <= b) return true;
            }
            return false;
        }

        private static bool Wild(string list, string value)
        {
            foreach (var part in (list ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var rx = "^" + Regex.Escape(part.Trim()).Replace("\\*", ".*").Replace("\\?", ".") + "$";
                if (Regex.IsMatch(value ?? "", rx, RegexOptions.IgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>"&gt;10", "&lt;5" or "a-b".</summary>
        private static bool InElevations(string list, double z)
        {
            foreach (var part in (list ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var s = part.Trim(); double a, b;
                if (s.StartsWith(">") && double.TryParse(s.Substring(1), NumberStyles.Float, CultureInfo.InvariantCulture, out a) && z > a) return true;
                if (s.StartsWith("<") && double.TryParse(s.Substring(1), NumberStyles.Float, CultureInfo.InvariantCulture, out a) && z < a) return true;
                var r = s.Split('-');
                if (r.Length == 2 && double.TryParse(r[0], NumberStyles.Float, CultureInfo.InvariantCulture, out a) && double.TryParse(r[1], NumberStyles.Float, CultureInfo.InvariantCulture, out b) && z >= a && z <= b) return true;
            }
            return false;
        }
    }
}
