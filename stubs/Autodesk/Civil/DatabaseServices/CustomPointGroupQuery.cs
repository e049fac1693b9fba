// Stand-in for Civil 3D's CustomPointGroupQuery: a query string such as
// "(PointNumber>=1 AND PointNumber<=5) OR (RawDescription='TOP*')", evaluated against each point
// (PointNumber, PointElevation/Elevation, RawDescription, FullDescription, Name; = <> < <= > >=; AND, OR, NOT, parentheses).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Autodesk.Civil.DatabaseServices
{
    /// <summary>Holds the query text, so that the derived class can offer a settable QueryString.</summary>
    public abstract class CustomPointGroupQueryBase : PointGroupQuery
    {
        internal string Query = "";
        public override string QueryString => Query;
    }

    public class CustomPointGroupQuery : CustomPointGroupQueryBase
    {
        public new string QueryString { get => Query; set => Query = value ?? ""; }
        internal override bool Matches(CogoPoint p) => new Evaluator(Query, p).Run();

        private sealed class Evaluator
        {
            private readonly List<string> _t = new List<string>();
            private readonly CogoPoint _p;
            private int _i;

            public Evaluator(string query, CogoPoint p)
            {
                _p = p;
                foreach (Match m in Regex.Matches(query ?? "", @"'[^']*'|""[^""]*""|<=|>=|<>|[()=<>]|[^\s()=<>']+"))
                    _t.Add(m.Value);
            }

            public bool Run() { if (_t.Count == 0) return false; bool r = Or(); return r; }

            private string Peek => _i < _t.Count ? _t[_i] : null;
            private bool Is(string word) => Peek != null && string.Equals(Peek, word, StringComparison.OrdinalIgnoreCase);

            private bool Or() { bool r = And(); while (Is("OR")) { _i++; r |= And(); } return r; }
            private bool And() { bool r = Not(); while (Is("AND")) { _i++; r &= Not(); } return r; }
            private bool Not()
            {
                if (Is("NOT")) { _i++; return !Not(); }
                if (Peek == "(") { _i++; bool r = Or(); if (Peek == ")") _i++; return r; }
                string field = _t[_i++], op = _t[_i++], value = _t[_i++].Trim('\'', '"');
                object actual = Field(field);
                if (actual is string s)
                {
                    bool like = Regex.IsMatch(s ?? "", "^" + Regex.Escape(value).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);
                    return op == "<>" ? !like : like;
                }
                double a = Convert.ToDouble(actual, CultureInfo.InvariantCulture), b = double.Parse(value, CultureInfo.InvariantCulture);
                switch (op)
                {
                    case "=": return a == b;
                    case "<>": return a != b;
                    case "<": return a < b;
                    case "<=": return a <= b;
                    case ">": return a > b;
                    case ">=": return a >= b;
                }
                throw new ArgumentException("Unknown operator " + op);
            }

            private object Field(string name)
            {
                switch (name.ToLowerInvariant())
                {
                    case "pointnumber": return (double)_p.PointNumber;
                    case "pointelevation":
                    case "elevation": return _p.Elevation;
                    case "rawdescription": return _p.RawDescription ?? "";
                    case "fulldescription": return _p.FullDescription ?? "";
                    case "name":
                    case "pointname": return _p.PointName ?? "";
                }
                throw new ArgumentException("Unknown point property " + name);
            }
        }
    }
}
