/*
 * Parses rule text into a tree of sequence groups, FOR conditionals and SLOPE@TARGET operations,
 * then walks that tree. KesitKuralParser splits on top-level ';' and ',' while tracking
 * parenthesis and bracket depth. It hands FOR conditions to KesitKosulParser and turns the two
 * sides of '@' into slope and target definitions. KesitKuralCalistirici visits the nodes
 * depth-first in source order, evaluates each condition and passes each operation to a
 * caller-supplied callback. It records one result for every FOR node and every operation, each
 * tagged with a dotted path. Malformed text throws KesitKuralParseException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace _valmeTia.KesitDuzenleme.Rules
{
    /// <summary>
    /// Thrown for malformed rule and condition text. The condition evaluator and the target step
    /// engine also throw it for atoms or targets they cannot resolve.
    /// </summary>
    public sealed class KesitKuralParseException : Exception
    {
        public KesitKuralParseException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// One entry of the execution trace: Yol is the dotted step path, Tanim the step's rule text
    /// and Mesaj a message. Basarili starts true, so a result the callback leaves untouched reads
    /// as a success.
    /// </summary>
    public sealed class KesitKuralAdimSonucu
    {
        public KesitKuralAdimSonucu()
        {
            Basarili = true;
            Yol = string.Empty;
            Tanim = string.Empty;
            Mesaj = string.Empty;
        }

        public bool Basarili { get; set; }
        public string Yol { get; set; }
        public string Tanim { get; set; }
        public string Mesaj { get; set; }
    }

    /// <summary>
    /// Inputs of a run: a fixed condition context or a provider for one, and the callback that
    /// performs each operation step.
    /// </summary>
    public sealed class KesitKuralCalismaBaglami
    {
        public KesitKosulBaglami KosulBaglami { get; set; }
        /// <summary>
        /// When set, the provider is called again at every FOR node and takes precedence over
        /// KosulBaglami. Each condition is therefore evaluated against a freshly obtained context,
        /// not one captured before the run.
        /// </summary>
        public Func<KesitKosulBaglami> KosulBaglamiSaglayici { get; set; }
        public Func<KesitIslemNode, KesitKuralAdimSonucu> IslemCalistir { get; set; }
    }

    public sealed class KesitKuralCalistirici
    {
        private readonly KesitKosulDegerlendirici _kosulDegerlendirici = new KesitKosulDegerlendirici();
        /// <summary>
        /// Returns one result per FOR node and per operation, in the order they are visited. The
        /// root node's path is '1'.
        /// </summary>
        public System.Collections.Generic.List<KesitKuralAdimSonucu> Execute(
            KesitKuralNode root,
            KesitKuralCalismaBaglami context)
        {
            if (root == null)
                throw new ArgumentNullException("root");
            if (context == null)
                throw new ArgumentNullException("context");
            // Either the fixed context or its provider must be present. The exception names
            // KosulBaglami in both cases.
            if (context.KosulBaglami == null && context.KosulBaglamiSaglayici == null)
                throw new ArgumentNullException("context.KosulBaglami");
            if (context.IslemCalistir == null)
                throw new ArgumentNullException("context.IslemCalistir");

            var results = new System.Collections.Generic.List<KesitKuralAdimSonucu>();
            ExecuteNode(root, context, "1", results);
            return results;
        }

        private void ExecuteNode(
            KesitKuralNode node,
            KesitKuralCalismaBaglami context,
            string path,
            System.Collections.Generic.List<KesitKuralAdimSonucu> results)
        {
            // Group children get 1-based suffixes, e.g. the second step under the root is '1.2'.
            // An empty group adds nothing.
            var group = node as KesitKuralGrubuNode;
            if (group != null)
            {
                for (int i = 0; i < group.Adimlar.Count; i++)
                {
                    ExecuteNode(
                        group.Adimlar[i],
                        context,
                        path + "." + (i + 1).ToString(),
                        results);
                }
                return;
            }

            var conditional = node as KesitKosulluNode;
            if (conditional != null)
            {
                var ctx = context.KosulBaglamiSaglayici != null
                    ? context.KosulBaglamiSaglayici()
                    : context.KosulBaglami;
                // If the condition throws, for example on an unknown atom, the exception leaves
                // Execute and the caller receives none of the results collected so far.
                bool trueBranch = _kosulDegerlendirici.Evaluate(conditional.Kosul, ctx);
                // The FOR record is added before its branch runs, so the trace reads condition
                // first, then the chosen steps. A true FOR at '1.2' with a two-step branch yields
                // '1.2', '1.2.T.1', '1.2.T.2'.
                results.Add(new KesitKuralAdimSonucu
                {
                    Yol = path,
                    Tanim = conditional.RawText,
                    Mesaj = "FOR = " + (trueBranch ? "TRUE" : "FALSE")
                });

                ExecuteNode(
                    trueBranch ? conditional.TrueCase : conditional.FalseCase,
                    context,
                    path + (trueBranch ? ".T" : ".F"),
                    results);
                return;
            }

            var operation = node as KesitIslemNode;
            if (operation == null)
                throw new KesitKuralParseException("Taninmayan kural dugumu.");

            // A null return from the callback becomes a default result, which counts as
            // successful. The path is always overwritten, and the rule text is filled in only when
            // the callback left Tanim empty.
            var result = context.IslemCalistir(operation) ?? new KesitKuralAdimSonucu();
            result.Yol = path;
            if (string.IsNullOrEmpty(result.Tanim))
                result.Tanim = operation.RawText;
            results.Add(result);
        }
    }

    /// <summary>
    /// Turns rule text into a node tree. Steps are separated by ';', and each step is either
    /// FOR(condition, true branch, false branch) or SLOPE@TARGET, with parentheses for grouping.
    /// </summary>
    public sealed class KesitKuralParser
    {
        /// <summary>
        /// The eight superelevation slope codes, the same set the condition evaluator accepts
        /// before a comparison.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> DeverTokens =
            new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "LLO", "LLI", "LSO", "LSI", "RLO", "RLI", "RSO", "RSI"
            };

        private readonly KesitKosulParser _kosulParser;

        public KesitKuralParser()
        {
            _kosulParser = new KesitKosulParser();
        }

        public KesitKuralNode Parse(string text)
        {
            // Blank text yields an empty group, which runs no steps.
            if (string.IsNullOrWhiteSpace(text))
                return new KesitKuralGrubuNode { RawText = string.Empty };

            return ParseNode(text.Trim());
        }

        private KesitKuralNode ParseNode(string text)
        {
            var trimmed = TrimOuterParentheses(text.Trim());
            // A top-level ';' makes a group. Blank parts are dropped, so 'A;;B' and 'A;' are
            // accepted, the latter as a group with one step.
            var sequenceParts = SplitTopLevel(trimmed, ';');
            if (sequenceParts.Count > 1)
            {
                var group = new KesitKuralGrubuNode { RawText = trimmed };
                for (int i = 0; i < sequenceParts.Count; i++)
                {
                    if (!string.IsNullOrWhiteSpace(sequenceParts[i]))
                        group.Adimlar.Add(ParseNode(sequenceParts[i]));
                }
                return group;
            }

            // The '(' must follow the keyword directly. 'FOR (' is treated as an operation and
            // fails the '@' check, because every '@' is then inside parentheses.
            if (StartsWithFor(trimmed))
                return ParseFor(trimmed);

            return ParseOperation(trimmed);
        }

        private KesitKuralNode ParseFor(string text)
        {
            // The first '(' must open a pair that closes at the last character, so trailing text
            // such as FOR(...)X or FOR(a)(b) is rejected.
            int open = text.IndexOf('(');
            if (open < 0
                || text[text.Length - 1] != ')'
                || !IsWholeFunctionCall(text, open))
                throw new KesitKuralParseException("FOR(...) ifadesinin parantezleri gecersiz.");

            string inner = text.Substring(open + 1, text.Length - open - 2);
            // Commas inside parentheses or brackets do not split, so UT[1,2] targets and nested
            // FORs stay in one argument. Each branch is parsed as a full rule, so it may be a
            // sequence or another FOR.
            var parts = SplitTopLevel(inner, ',');
            // Empty arguments still count as parts. FOR(CUT,A@UT1,) has three parts, and its empty
            // false branch then fails in ParseOperation.
            if (parts.Count != 3)
                throw new KesitKuralParseException("FOR(Kosul, TrueCase, FalseCase) tam olarak 3 parametre ister.");

            return new KesitKosulluNode
            {
                RawText = text,
                Kosul = _kosulParser.Parse(parts[0]),
                TrueCase = ParseNode(parts[1]),
                FalseCase = ParseNode(parts[2])
            };
        }

        private KesitIslemNode ParseOperation(string text)
        {
            // The first top-level '@' separates slope from target, and both sides must be
            // non-empty, so '@UT1' and '-3/2@' are rejected.
            int at = FindTopLevelChar(text, '@');
            if (at <= 0 || at >= text.Length - 1)
                throw new KesitKuralParseException("Islem 'EGIM@HEDEF' biciminde olmalidir: " + text);

            string slopeText = text.Substring(0, at).Trim();
            string targetText = text.Substring(at + 1).Trim();
            return new KesitIslemNode
            {
                RawText = text,
                Egim = ParseSlope(slopeText),
                Hedef = ParseTarget(targetText)
            };
        }

        /// <summary>
        /// Slope forms, tried in order: one of the superelevation codes, a signed D or P, a signed
        /// percentage, or a signed ratio of two unsigned numbers.
        /// </summary>
        private KesitEgimTanimi ParseSlope(string text)
        {
            string token = text.Trim().ToUpperInvariant();
            var slope = new KesitEgimTanimi { Token = token };

            if (DeverTokens.Contains(token))
            {
                slope.Tip = KesitEgimTipi.Dever;
                slope.Sign = 1.0;
                return slope;
            }

            if (Regex.IsMatch(token, "^[+-]?[DP]$", RegexOptions.IgnoreCase))
            {
                slope.Tip = KesitEgimTipi.Dikey;
                // The sign comes only from a leading '-'. Both '+D' and 'D' give +1.
                slope.Sign = token.StartsWith("-", StringComparison.Ordinal) ? -1.0 : 1.0;
                return slope;
            }

            var percent = Regex.Match(token, @"^([+-]?)(\d+(?:\.\d+)?)%$");
            if (percent.Success)
            {
                slope.Tip = KesitEgimTipi.Yuzde;
                slope.Sign = percent.Groups[1].Value == "-" ? -1.0 : 1.0;
                // For example, -2% gives Sign -1 and Value1 2. The percentage is stored as
                // written, not divided by 100.
                slope.Value1 = ParseInvariant(percent.Groups[2].Value);
                return slope;
            }

            var ratio = Regex.Match(token, @"^([+-]?)(\d+(?:\.\d+)?)/(\d+(?:\.\d+)?)$");
            if (ratio.Success)
            {
                double horizontal = ParseInvariant(ratio.Groups[2].Value);
                double vertical = ParseInvariant(ratio.Groups[3].Value);
                // The pattern admits no minus after the sign, so this check rejects only a zero
                // first number such as 0/1. A zero second number is accepted. For example, -3/2
                // gives Sign -1, Value1 3 and Value2 2.
                if (horizontal <= 0 || vertical < 0)
                    throw new KesitKuralParseException("Yatay/Dusey orani pozitif olmalidir: " + text);

                slope.Tip = KesitEgimTipi.YatayDusey;
                slope.Sign = ratio.Groups[1].Value == "-" ? -1.0 : 1.0;
                slope.Value1 = horizontal;
                slope.Value2 = vertical;
                return slope;
            }

            throw new KesitKuralParseException("Taninmayan egim tanimi: " + text);
        }

        /// <summary>
        /// Target forms: REF; UT* or ANY; a list UT[a,b,...]; a single UTn; or O, M or DZ followed
        /// by an unsigned number. All are matched after uppercasing.
        /// </summary>
        private KesitHedefTanimi ParseTarget(string text)
        {
            string token = text.Trim().ToUpperInvariant();
            var target = new KesitHedefTanimi { Token = token };

            if (token == "REF")
            {
                target.Tip = KesitHedefTipi.Referans;
                return target;
            }

            if (token == "UT*" || token == "ANY")
            {
                target.Tip = KesitHedefTipi.IlkUygunYuzey;
                return target;
            }

            // List entries keep their written order, and the step engine takes the first listed
            // surface that is crossed. Empty entries from doubled commas are skipped. A zero, an
            // out-of-range number or a blank list such as UT[ ] throws.
            var list = Regex.Match(token, @"^UT\[([0-9, ]+)\]$");
            if (list.Success)
            {
                string[] values = list.Groups[1].Value.Split(
                    new[] { ',' },
                    StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < values.Length; i++)
                {
                    int sourceOrder;
                    if (!int.TryParse(
                            values[i].Trim(),
                            NumberStyles.Integer,
                            CultureInfo.InvariantCulture,
                            out sourceOrder)
                        || sourceOrder <= 0)
                        throw new KesitKuralParseException("UT[...] kaynak sira numaralari 1 veya daha buyuk olmalidir.");
                    target.SourceOrders.Add(sourceOrder);
                }
                target.Tip = KesitHedefTipi.YuzeyListesi;
                return target;
            }

            var surface = Regex.Match(token, @"^UT(\d+)$");
            if (surface.Success)
            {
                target.Tip = KesitHedefTipi.YuzeySirasi;
                // Unlike the list form above, int.Parse throws OverflowException here for a digit
                // run beyond int range.
                target.SourceOrder = int.Parse(
                    surface.Groups[1].Value,
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture);
                if (target.SourceOrder <= 0)
                    throw new KesitKuralParseException("UT kaynak sira numarasi 1 veya daha buyuk olmalidir.");
                return target;
            }

            // O, M and DZ values carry no sign. The step engine reads O8 as ending at offset 8 on
            // the side, M5 as a horizontal run of 5 and DZ1 as an elevation change of 1.
            var offset = Regex.Match(token, @"^O(\d+(?:\.\d+)?)$");
            if (offset.Success)
            {
                target.Tip = KesitHedefTipi.Ofset;
                target.Value = ParseInvariant(offset.Groups[1].Value);
                return target;
            }

            var mesafe = Regex.Match(token, @"^M(\d+(?:\.\d+)?)$");
            if (mesafe.Success)
            {
                target.Tip = KesitHedefTipi.Mesafe;
                target.Value = ParseInvariant(mesafe.Groups[1].Value);
                return target;
            }

            var dz = Regex.Match(token, @"^DZ(\d+(?:\.\d+)?)$");
            if (dz.Success)
            {
                target.Tip = KesitHedefTipi.KotFarki;
                target.Value = ParseInvariant(dz.Groups[1].Value);
                return target;
            }

            throw new KesitKuralParseException("Taninmayan hedef tanimi: " + text);
        }

        /// <summary>
        /// Splits at separators outside parentheses and brackets and trims each part. It always
        /// returns at least one part, possibly empty, e.g. 'A;B;' gives A, B and ''. It throws when
        /// a closer comes before its opener or a pair is left open.
        /// </summary>
        public static System.Collections.Generic.List<string> SplitTopLevel(string text, char separator)
        {
            var result = new System.Collections.Generic.List<string>();
            int paren = 0;
            int bracket = 0;
            int start = 0;

            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                if (ch == '(') paren++;
                else if (ch == ')') paren--;
                else if (ch == '[') bracket++;
                else if (ch == ']') bracket--;
                if (paren < 0 || bracket < 0)
                    throw new KesitKuralParseException("Parantez dengesi bozuk: " + text);

                if (ch == separator && paren == 0 && bracket == 0)
                {
                    result.Add(text.Substring(start, i - start).Trim());
                    start = i + 1;
                }
            }

            if (paren != 0 || bracket != 0)
                throw new KesitKuralParseException("Parantez dengesi bozuk: " + text);

            result.Add(text.Substring(start).Trim());
            return result;
        }

        /// <summary>
        /// Returns the first occurrence at depth zero, or -1. Unlike SplitTopLevel, it does not
        /// check balance.
        /// </summary>
        private static int FindTopLevelChar(string text, char target)
        {
            int paren = 0;
            int bracket = 0;
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                if (ch == '(') paren++;
                else if (ch == ')') paren--;
                else if (ch == '[') bracket++;
                else if (ch == ']') bracket--;
                else if (ch == target && paren == 0 && bracket == 0)
                    return i;
            }
            return -1;
        }

        private static bool StartsWithFor(string text)
        {
            return text.StartsWith("FOR(", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checks that the ')' matching the '(' at openIndex is the last character of the text.
        /// </summary>
        private static bool IsWholeFunctionCall(string text, int openIndex)
        {
            int depth = 0;
            for (int i = openIndex; i < text.Length; i++)
            {
                if (text[i] == '(') depth++;
                else if (text[i] == ')') depth--;
                if (depth == 0 && i < text.Length - 1)
                    return false;
                if (depth < 0)
                    return false;
            }
            return depth == 0;
        }

        /// <summary>
        /// Strips enclosing parentheses layer by layer, e.g. ((A@UT1;B@UT2)) becomes the sequence
        /// inside. Brackets are not considered.
        /// </summary>
        private static string TrimOuterParentheses(string text)
        {
            string result = text.Trim();
            while (result.Length >= 2
                   && result[0] == '('
                   && result[result.Length - 1] == ')'
                   && IsWholeWrapped(result))
            {
                result = result.Substring(1, result.Length - 2).Trim();
            }
            return result;
        }

        private static bool IsWholeWrapped(string text)
        {
            int depth = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '(') depth++;
                else if (text[i] == ')') depth--;
                if (depth == 0 && i < text.Length - 1)
                    return false;
                if (depth < 0)
                    return false;
            }
            return depth == 0;
        }

        /// <summary>
        /// Uses the invariant culture, so '.' is the decimal separator whatever the machine locale.
        /// </summary>
        private static double ParseInvariant(string text)
        {
            double value;
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                throw new KesitKuralParseException("Sayisal deger okunamadi: " + text);
            return value;
        }
    }

    /// <summary>
    /// Base of the rule tree. RawText is the text the node was parsed from, and the executor uses
    /// it as the step definition in results.
    /// </summary>
    public abstract class KesitKuralNode
    {
        protected KesitKuralNode()
        {
            RawText = string.Empty;
        }

        public string RawText { get; set; }
    }

    /// <summary>
    /// One SLOPE@TARGET step, passed to the execution callback as it is.
    /// </summary>
    public sealed class KesitIslemNode : KesitKuralNode
    {
        public KesitEgimTanimi Egim { get; set; }
        public KesitHedefTanimi Hedef { get; set; }
    }

    public sealed class KesitKuralGrubuNode : KesitKuralNode
    {
        public KesitKuralGrubuNode()
        {
            Adimlar = new System.Collections.Generic.List<KesitKuralNode>();
        }

        public System.Collections.Generic.List<KesitKuralNode> Adimlar { get; private set; }
    }

    public sealed class KesitKosulluNode : KesitKuralNode
    {
        public KesitKosulIfadesi Kosul { get; set; }
        public KesitKuralNode TrueCase { get; set; }
        public KesitKuralNode FalseCase { get; set; }
    }

    /// <summary>
    /// Parsed slope. Sign is ±1 from a leading minus. Value1 holds the percentage or the ratio's
    /// first number, and Value2 the ratio's second number. Both stay zero for Dever and Dikey
    /// forms.
    /// </summary>
    public sealed class KesitEgimTanimi
    {
        public KesitEgimTanimi()
        {
            Token = string.Empty;
            Sign = 1.0;
        }

        public KesitEgimTipi Tip { get; set; }
        public string Token { get; set; }
        public double Sign { get; set; }
        public double Value1 { get; set; }
        public double Value2 { get; set; }
    }

    /// <summary>
    /// Parsed target. Value is used by the O, M and DZ forms, SourceOrder by UTn (-1 otherwise),
    /// and SourceOrders by UT[...].
    /// </summary>
    public sealed class KesitHedefTanimi
    {
        public KesitHedefTanimi()
        {
            Token = string.Empty;
            SourceOrder = -1;
            SourceOrders = new System.Collections.Generic.List<int>();
        }

        public KesitHedefTipi Tip { get; set; }
        public string Token { get; set; }
        public double Value { get; set; }
        public int SourceOrder { get; set; }
        public System.Collections.Generic.List<int> SourceOrders { get; private set; }
    }
}
