/*
 * Parses FOR conditions into a tree of OR, AND, NOT and atom nodes and evaluates that tree against
 * a condition context. KesitKosulParser strips enclosing parentheses and splits at the last
 * top-level OR, then at the last top-level AND, then at a leading NOT. This makes OR bind loosest
 * and groups equal operators to the left. Any other text becomes an atom that keeps its text.
 * KesitKosulDegerlendirici walks the tree with short-circuit AND/OR and matches each uppercased
 * atom against fixed keywords and patterns for cut/fill, side, surfaces, station and
 * superelevation, reading the values from the context. Unrecognized atoms and node types throw
 * KesitKuralParseException.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace _valmeTia.KesitDuzenleme.Rules
{
    /// <summary>
    /// Evaluates a parsed condition tree against the context. A null IsCut, IsFill,
    /// IntersectsSource or SuperelevationValue makes the atom that reads it false rather than
    /// failing.
    /// </summary>
    public sealed class KesitKosulDegerlendirici
    {
        public bool Evaluate(KesitKosulIfadesi expression, KesitKosulBaglami context)
        {
            if (expression == null)
                throw new ArgumentNullException("expression");
            if (context == null)
                throw new ArgumentNullException("context");

            var binary = expression as KesitKosulBinary;
            if (binary != null)
            {
                // C# && and || short-circuit, so when the left operand decides the result the
                // right one is not evaluated and cannot throw for an unknown atom. For example,
                // CUT OR XYZ is true in cut without XYZ being reached.
                return binary.Tip == KesitKosulBinaryTipi.And
                    ? Evaluate(binary.Left, context) && Evaluate(binary.Right, context)
                    : Evaluate(binary.Left, context) || Evaluate(binary.Right, context);
            }

            var not = expression as KesitKosulNot;
            if (not != null)
                return !Evaluate(not.Inner, context);

            var atom = expression as KesitKosulAtom;
            if (atom == null)
                throw new KesitKuralParseException("Taninmayan kosul dugumu.");

            return EvaluateAtom(atom.Atom, context);
        }

        private bool EvaluateAtom(string raw, KesitKosulBaglami context)
        {
            // Atoms are matched in uppercase with their inner spaces kept. So 'side=sol' matches,
            // but 'SIDE = SOL' reaches the final throw. The SURFACES, KM and superelevation
            // patterns do allow spaces around the operator.
            string atom = raw.Trim().ToUpperInvariant();
            // A null IsCut or IsFill counts as false, so NOT CUT is true when that state is
            // unknown.
            if (atom == "CUT")
                return context.IsCut.HasValue && context.IsCut.Value;
            if (atom == "FILL")
                return context.IsFill.HasValue && context.IsFill.Value;
            if (atom == "SIDE=SOL")
                return string.Equals(context.Side, "SOL", StringComparison.OrdinalIgnoreCase);
            // Both the SAG and SAĞ spellings are accepted in the atom, and Side may use either
            // one.
            if (atom == "SIDE=SAG" || atom == "SIDE=SAĞ")
                return string.Equals(context.Side, "SAG", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(context.Side, "SAĞ", StringComparison.OrdinalIgnoreCase);

            // The surface order must follow UT directly as digits. A digit run too large for int
            // makes int.Parse throw OverflowException instead of KesitKuralParseException.
            var has = Regex.Match(atom, @"^HAS\(UT(\d+)\)$");
            if (has.Success)
            {
                int order = int.Parse(has.Groups[1].Value, CultureInfo.InvariantCulture);
                return context.AvailableSurfaceOrders.Contains(order);
            }

            var intersects = Regex.Match(atom, @"^INTERSECTS\(UT(\d+)\)$");
            if (intersects.Success)
            {
                int order = int.Parse(intersects.Groups[1].Value, CultureInfo.InvariantCulture);
                // Without an IntersectsSource delegate, crossings cannot be tested and the atom is
                // false.
                return context.IntersectsSource != null && context.IntersectsSource(order);
            }

            // For example, SURFACES>=2 with SurfaceCount 3 compares 3 >= 2 and is true. The = and
            // == forms are the same tolerance test.
            var surfaces = Regex.Match(atom, @"^SURFACES\s*(<=|>=|==|=|<|>)\s*(\d+)$");
            if (surfaces.Success)
                return Compare(
                    context.SurfaceCount,
                    surfaces.Groups[1].Value,
                    int.Parse(surfaces.Groups[2].Value, CultureInfo.InvariantCulture));

            // The literal may be plain metres or km+m, e.g. KM>=1+250 compares Station against
            // 1250. The character class also admits strings such as 1.2.3, which double.Parse
            // rejects with FormatException.
            var km = Regex.Match(atom, @"^KM\s*(<=|>=|==|=|<|>)\s*([0-9.+]+)$");
            if (km.Success)
            {
                double value = ParseStation(km.Groups[2].Value);
                return Compare(context.Station, km.Groups[1].Value, value);
            }

            var superelevation = Regex.Match(
                atom,
                @"^(LLO|LLI|LSO|LSI|RLO|RLI|RSO|RSI)\s*(<=|>=|==|=|<|>)\s*([+-]?\d+(?:\.\d+)?)(%)?$");
            if (superelevation.Success)
            {
                // With no superelevation source, or no value for this code, the atom is false, so
                // NOT LLO>2% would be true.
                if (context.SuperelevationValue == null)
                    return false;

                double? actual = context.SuperelevationValue(superelevation.Groups[1].Value);
                if (!actual.HasValue)
                    return false;

                double expected = double.Parse(
                    superelevation.Groups[3].Value,
                    CultureInfo.InvariantCulture);
                // A trailing % scales the literal to a fraction. LLO>=2.5% compares against 0.025,
                // while LLO>=2.5 compares against 2.5.
                if (superelevation.Groups[4].Success)
                    expected /= 100.0;

                return Compare(actual.Value, superelevation.Groups[2].Value, expected);
            }

            throw new KesitKuralParseException("Taninmayan kosul: " + raw);
        }

        private static bool Compare(double left, string op, double right)
        {
            // Equality accepts an absolute difference of up to 1e-7, e.g. 0.0200000001 = 0.02 is
            // true. The ordering operators compare exactly, with no tolerance.
            const double eps = 1e-7;
            switch (op)
            {
                case "<": return left < right;
                case ">": return left > right;
                case "<=": return left <= right;
                case ">=": return left >= right;
                case "=":
                case "==": return Math.Abs(left - right) <= eps;
                default: throw new KesitKuralParseException("Taninmayan karsilastirma operatoru: " + op);
            }
        }

        /// <summary>
        /// Converts a station to metres: text before the first '+' is kilometres and text after it
        /// is metres, e.g. 2+040.5 gives 2040.5. With no '+', or with '+' at index 0, the whole
        /// string is parsed as one number.
        /// </summary>
        private static double ParseStation(string text)
        {
            string source = text.Trim();
            int plus = source.IndexOf('+');
            if (plus > 0)
            {
                double km = double.Parse(
                    source.Substring(0, plus),
                    CultureInfo.InvariantCulture);
                double m = double.Parse(
                    source.Substring(plus + 1),
                    CultureInfo.InvariantCulture);
                return (km * 1000.0) + m;
            }

            return double.Parse(source, CultureInfo.InvariantCulture);
        }
    }

    public sealed class KesitKosulParser
    {
        public KesitKosulIfadesi Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                throw new KesitKuralParseException("FOR kosulu bos olamaz.");
            }

            string normalized = TrimOuterParentheses(text.Trim());
            return ParseExpression(normalized);
        }

        private KesitKosulIfadesi ParseExpression(string text)
        {
            string expression = TrimOuterParentheses(text.Trim());

            // OR is searched before AND, so it ends up at the top of the tree and binds loosest.
            // The search returns the last top-level match, so A OR B OR C becomes (A OR B) OR C.
            int orIndex = FindTopLevelKeyword(expression, "OR");
            if (orIndex >= 0)
            {
                return new KesitKosulBinary
                {
                    RawText = expression,
                    Tip = KesitKosulBinaryTipi.Or,
                    Left = ParseExpression(expression.Substring(0, orIndex)),
                    Right = ParseExpression(expression.Substring(orIndex + 2))
                };
            }

            // Reached only when there is no top-level OR. For example, NOT CUT AND FILL splits
            // here into (NOT CUT) AND FILL, because NOT is looked at only after both binary
            // operators.
            int andIndex = FindTopLevelKeyword(expression, "AND");
            if (andIndex >= 0)
            {
                return new KesitKosulBinary
                {
                    RawText = expression,
                    Tip = KesitKosulBinaryTipi.And,
                    Left = ParseExpression(expression.Substring(0, andIndex)),
                    Right = ParseExpression(expression.Substring(andIndex + 3))
                };
            }

            // A word boundary is required after NOT, so an atom such as NOTE is not read as a
            // negation, while NOT(CUT) is. The rest of the text is parsed again with its
            // parentheses stripped.
            if (StartsWithKeyword(expression, "NOT"))
            {
                return new KesitKosulNot
                {
                    RawText = expression,
                    Inner = ParseExpression(expression.Substring(3))
                };
            }

            // Reached for empty operands, such as 'CUT AND' or a bare 'NOT', whose missing side
            // arrives here as an empty string.
            if (string.IsNullOrWhiteSpace(expression))
            {
                throw new KesitKuralParseException("Gecersiz kosul ifadesi.");
            }

            // The atom keeps its original case and inner spacing and is only trimmed. The
            // evaluator uppercases it when matching.
            return new KesitKosulAtom
            {
                RawText = expression,
                Atom = expression.Trim()
            };
        }

        /// <summary>
        /// Scans from the end, so the last top-level occurrence is returned. Read right to left,
        /// ')' raises the depth and '(' lowers it, so text in parentheses or brackets is skipped.
        /// In 'HAS(UT3) OR (CUT OR FILL)', only the first OR qualifies.
        /// </summary>
        private static int FindTopLevelKeyword(string text, string keyword)
        {
            int depthParen = 0;
            int depthBracket = 0;

            for (int i = text.Length - 1; i >= 0; i--)
            {
                char ch = text[i];
                if (ch == ')')
                    depthParen++;
                else if (ch == '(')
                    depthParen--;
                else if (ch == ']')
                    depthBracket++;
                else if (ch == '[')
                    depthBracket--;

                if (depthParen != 0 || depthBracket != 0)
                    continue;

                // The match is case-insensitive and needs a non-word character or a string edge on
                // both sides, so words such as FLOOR or ORDER do not split.
                if (i + keyword.Length <= text.Length
                    && string.Compare(text, i, keyword, 0, keyword.Length, StringComparison.OrdinalIgnoreCase) == 0
                    && IsWordBoundary(text, i - 1)
                    && IsWordBoundary(text, i + keyword.Length))
                {
                    return i;
                }
            }

            return -1;
        }

        private static bool StartsWithKeyword(string text, string keyword)
        {
            if (!text.StartsWith(keyword, StringComparison.OrdinalIgnoreCase))
                return false;

            return IsWordBoundary(text, keyword.Length);
        }

        private static bool IsWordBoundary(string text, int index)
        {
            if (index < 0 || index >= text.Length)
                return true;

            char ch = text[index];
            return !char.IsLetterOrDigit(ch) && ch != '_';
        }

        /// <summary>
        /// Removes any number of enclosing layers, e.g. ((CUT)) becomes CUT, but only while the
        /// first '(' closes at the last character.
        /// </summary>
        private static string TrimOuterParentheses(string text)
        {
            var trimmed = text.Trim();
            while (trimmed.Length >= 2
                   && trimmed[0] == '('
                   && trimmed[trimmed.Length - 1] == ')'
                   && IsWholeWrapped(trimmed))
            {
                trimmed = trimmed.Substring(1, trimmed.Length - 2).Trim();
            }

            return trimmed;
        }

        /// <summary>
        /// True only when the '(' at index 0 is closed by the final character. For (A) OR (B),
        /// depth drops to zero before the end, so the result is false.
        /// </summary>
        private static bool IsWholeWrapped(string text)
        {
            int depth = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '(')
                    depth++;
                else if (text[i] == ')')
                    depth--;

                if (depth == 0 && i < text.Length - 1)
                    return false;

                if (depth < 0)
                    return false;
            }

            return depth == 0;
        }
    }

    /// <summary>
    /// Base of the condition tree. RawText holds the text the node was parsed from.
    /// </summary>
    public abstract class KesitKosulIfadesi
    {
        protected KesitKosulIfadesi()
        {
            RawText = string.Empty;
        }

        public string RawText { get; set; }
    }

    public sealed class KesitKosulAtom : KesitKosulIfadesi
    {
        public KesitKosulAtom()
        {
            Atom = string.Empty;
        }

        public string Atom { get; set; }
    }

    /// <summary>
    /// Negation node. Inner is the operand parsed after the NOT keyword.
    /// </summary>
    public sealed class KesitKosulNot : KesitKosulIfadesi
    {
        public KesitKosulIfadesi Inner { get; set; }
    }

    /// <summary>
    /// AND/OR node whose Tip selects the operator. The parser sets both operands.
    /// </summary>
    public sealed class KesitKosulBinary : KesitKosulIfadesi
    {
        public KesitKosulBinaryTipi Tip { get; set; }
        public KesitKosulIfadesi Left { get; set; }
        public KesitKosulIfadesi Right { get; set; }
    }
}
