/*
 * Turns a fixed-width leveling record file into paired forward and return height differences
 * between control points. The reader pairs each back-reading line with the next fore-reading line
 * into setups, counting runs at each line starting with "*410". In a separate pass over the same
 * file it collects point elevations from word-83 tokens. The builder chains setups within a run
 * into segments that end at output points, then matches each segment with a later one running the
 * opposite way between the same points. Warnings from every stage go into one list on the result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace _valmeTia
{
    /// <summary>
    /// One instrument setup: a back reading to one point and a fore reading to the next, both taken
    /// from one matched pair of file lines.
    /// </summary>
    internal sealed class NivelmanSetup
    {
        internal int SequenceNo { get; set; }
        internal int RunNo { get; set; }
        /// <summary>
        /// 1-based line number of the back-reading line, which is the line quoted in later warnings
        /// about this setup.
        /// </summary>
        internal int SourceLineNo { get; set; }
        internal string BackPoint { get; set; }
        internal string ForePoint { get; set; }
        internal double BackReading { get; set; }
        internal double ForeReading { get; set; }
        internal double BackDistance { get; set; }
        internal double ForeDistance { get; set; }

        /// <summary>
        /// Height gain from the back point to the fore point, for example back 1.52000 minus fore
        /// 0.80000 gives 0.72000.
        /// </summary>
        internal double DeltaHeight
        {
            get { return BackReading - ForeReading; }
        }

        internal double TotalDistance
        {
            get { return BackDistance + ForeDistance; }
        }
    }

    /// <summary>
    /// Sums of consecutive setups in one run, from one output point to the next output point.
    /// </summary>
    internal sealed class NivelmanSegment
    {
        internal int SequenceNo { get; set; }
        internal int RunNo { get; set; }
        internal string FirstPoint { get; set; }
        internal string SecondPoint { get; set; }
        internal double DeltaHeight { get; set; }
        internal double Distance { get; set; }
    }

    internal sealed class NivelmanPointElevation
    {
        internal int SequenceNo { get; set; }
        internal int SourceLineNo { get; set; }
        internal string PointName { get; set; }
        internal double Elevation { get; set; }
    }

    /// <summary>
    /// One output line per undirected point pair: the forward values are set when the row is
    /// created, and the return values stay null until an opposite-direction segment is matched to
    /// it.
    /// </summary>
    internal sealed class NivelmanOutputRow
    {
        public string FirstPoint { get; set; }
        public string SecondPoint { get; set; }
        public double? ForwardDeltaHeight { get; set; }
        public double? ForwardDistance { get; set; }
        public double? ReturnDeltaHeight { get; set; }
        public double? ReturnDistance { get; set; }
        public double? DistributedCorrection { get; set; }
        public double? BalancedDeltaHeight { get; set; }
        public double? BalancedEndElevation { get; set; }

        public NivelmanOutputRow()
        {
            FirstPoint = string.Empty;
            SecondPoint = string.Empty;
        }
    }

    /// <summary>
    /// Every list is created here and the setters are private, so Build fills the lists with
    /// AddRange and callers can't swap them.
    /// </summary>
    internal sealed class NivelmanBuildResult
    {
        internal NivelmanBuildResult()
        {
            Setups = new List<NivelmanSetup>();
            PointElevations = new List<NivelmanPointElevation>();
            Segments = new List<NivelmanSegment>();
            Rows = new List<NivelmanOutputRow>();
            Warnings = new List<string>();
        }

        internal List<NivelmanSetup> Setups
        {
            get;
            private set;
        }

        internal List<NivelmanPointElevation> PointElevations
        {
            get;
            private set;
        }

        internal List<NivelmanSegment> Segments
        {
            get;
            private set;
        }

        internal List<NivelmanOutputRow> Rows
        {
            get;
            private set;
        }

        internal List<string> Warnings
        {
            get;
            private set;
        }
    }

    internal static class LeicaGsiNivelmanReader
    {
        /// <summary>
        /// Divisor for the 16-digit integer fields, so the digits 0000000000123456 become 1.23456.
        /// </summary>
        private const double GsiScale = 100000.0;

        /// <summary>
        /// Single pass that holds at most one back reading waiting for its fore reading; a setup is
        /// emitted only when a readable fore-reading line follows a readable back-reading line in
        /// the same run. Warnings are added directly, so the list must not be null whenever a
        /// warning is raised.
        /// </summary>
        internal static List<NivelmanSetup> Read(string filePath, List<string> warnings)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                throw new ArgumentException("GSI dosya yolu boş.");

            if (!File.Exists(filePath))
                throw new FileNotFoundException("GSI dosyası bulunamadı.", filePath);

            string[] lines = File.ReadAllLines(filePath);
            List<NivelmanSetup> setups = new List<NivelmanSetup>();
            PendingBackSight pendingBackSight = null;
            // Starts at 0, so readings before the first "*410" line belong to run 0 and the first
            // marked run is 1.
            int runNo = 0;
            int setupSequenceNo = 0;

            for (int lineIndex = 0; lineIndex < lines.Length; lineIndex++)
            {
                string line = lines[lineIndex] ?? string.Empty;
                int lineNo = lineIndex + 1;

                // A run marker discards any waiting back reading, so a setup never joins a back
                // reading from one run to a fore reading from the next.
                if (line.StartsWith("*410", StringComparison.Ordinal))
                {
                    runNo++;
                    if (pendingBackSight != null)
                    {
                        warnings.Add(
                            "Satır " + pendingBackSight.SourceLineNo.ToString(CultureInfo.InvariantCulture) +
                            ": geri okuma bulundu ancak aynı oturum içinde ileri okuma bulunamadı.");
                        pendingBackSight = null;
                    }
                    continue;
                }

                // This test comes before the fore-reading test, so a line containing both codes is
                // handled as a back reading.
                if (line.IndexOf("331.08", StringComparison.Ordinal) >= 0)
                {
                    string pointName;
                    double distance;
                    double reading;

                    if (!TryReadPointName(line, out pointName) ||
                        !TryReadWordValue(line, "32...8", out distance) ||
                        !TryReadWordValue(line, "331.08", out reading))
                    {
                        warnings.Add(
                            "Satır " + lineNo.ToString(CultureInfo.InvariantCulture) +
                            ": geri okuma kaydı çözülemedi.");
                        // An unreadable back-reading line also drops any earlier waiting back
                        // reading, and only the unreadable line gets a warning.
                        pendingBackSight = null;
                        continue;
                    }

                    // The earlier waiting back reading is replaced by the new one and is reported
                    // as unmatched.
                    if (pendingBackSight != null)
                    {
                        warnings.Add(
                            "Satır " + pendingBackSight.SourceLineNo.ToString(CultureInfo.InvariantCulture) +
                            ": önceki geri okumanın ileri okuması bulunmadan yeni geri okuma başladı.");
                    }

                    pendingBackSight = new PendingBackSight
                    {
                        RunNo = runNo,
                        SourceLineNo = lineNo,
                        PointName = pointName,
                        Distance = distance,
                        Reading = reading
                    };
                    continue;
                }

                if (line.IndexOf("332.08", StringComparison.Ordinal) >= 0)
                {
                    // A fore reading with nothing waiting is reported and skipped, and
                    // setupSequenceNo is not advanced.
                    if (pendingBackSight == null)
                    {
                        warnings.Add(
                            "Satır " + lineNo.ToString(CultureInfo.InvariantCulture) +
                            ": geri okuması olmayan bir ileri okuma bulundu.");
                        continue;
                    }

                    string forePointName;
                    double foreDistance;
                    double foreReading;

                    if (!TryReadPointName(line, out forePointName) ||
                        !TryReadWordValue(line, "32...8", out foreDistance) ||
                        !TryReadWordValue(line, "332.08", out foreReading))
                    {
                        warnings.Add(
                            "Satır " + lineNo.ToString(CultureInfo.InvariantCulture) +
                            ": ileri okuma kaydı çözülemedi.");
                        // After an unreadable fore reading the waiting back reading is dropped, so
                        // the next fore reading can't pair with it.
                        pendingBackSight = null;
                        continue;
                    }

                    // Only completed setups are counted, so sequence numbers run 1, 2, 3 without
                    // gaps even when lines are skipped.
                    setupSequenceNo++;
                    setups.Add(new NivelmanSetup
                    {
                        SequenceNo = setupSequenceNo,
                        RunNo = pendingBackSight.RunNo,
                        SourceLineNo = pendingBackSight.SourceLineNo,
                        BackPoint = pendingBackSight.PointName,
                        ForePoint = forePointName,
                        BackDistance = pendingBackSight.Distance,
                        ForeDistance = foreDistance,
                        BackReading = pendingBackSight.Reading,
                        ForeReading = foreReading
                    });

                    pendingBackSight = null;
                }
            }

            // A back reading still waiting at the end of the file is reported but never becomes a
            // setup.
            if (pendingBackSight != null)
            {
                warnings.Add(
                    "Satır " + pendingBackSight.SourceLineNo.ToString(CultureInfo.InvariantCulture) +
                    ": dosya sonunda eşleşmemiş geri okuma kaldı.");
            }

            return setups;
        }

        /// <summary>
        /// Reads the file again on its own and keeps every line with a signed word-83 token and a
        /// readable point name. Unlike Read, it accepts a null warnings list.
        /// </summary>
        internal static List<NivelmanPointElevation> ReadElevations(string filePath, List<string> warnings)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                throw new ArgumentException("GSI dosya yolu boş.");

            if (!File.Exists(filePath))
                throw new FileNotFoundException("GSI dosyası bulunamadı.", filePath);

            string[] lines = File.ReadAllLines(filePath);
            List<NivelmanPointElevation> elevations = new List<NivelmanPointElevation>();
            int sequenceNo = 0;

            for (int lineIndex = 0; lineIndex < lines.Length; lineIndex++)
            {
                string line = lines[lineIndex] ?? string.Empty;
                // Cheap pre-filter: the line is parsed for a point name only if a token starts
                // with 83 and has a sign at index 6.
                if (!ContainsWordId(line, "83"))
                    continue;

                string pointName;
                double elevation;

                if (!TryReadPointName(line, out pointName) ||
                    !TryReadWordValueById(line, "83", out elevation))
                {
                    if (warnings != null)
                    {
                        warnings.Add(
                            "Satır " + (lineIndex + 1).ToString(CultureInfo.InvariantCulture) +
                            ": WI83 nokta kotu kaydı çözülemedi.");
                    }
                    continue;
                }

                sequenceNo++;
                elevations.Add(new NivelmanPointElevation
                {
                    SequenceNo = sequenceNo,
                    SourceLineNo = lineIndex + 1,
                    PointName = pointName,
                    Elevation = elevation
                });
            }

            return elevations;
        }

        /// <summary>
        /// Splits on whitespace and looks for a token whose first characters are the word id and
        /// whose seventh character is a sign, which is the same shape TryReadWordValueById later
        /// parses.
        /// </summary>
        private static bool ContainsWordId(string line, string wordId)
        {
            if (string.IsNullOrWhiteSpace(line) || string.IsNullOrWhiteSpace(wordId))
                return false;

            string[] tokens = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < tokens.Length; i++)
            {
                string token = tokens[i];
                if (token.Length < 7)
                    continue;

                if (!token.StartsWith(wordId, StringComparison.Ordinal))
                    continue;

                char sign = token[6];
                if (sign == '+' || sign == '-')
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Takes the first whitespace-separated token that starts with the id, has a sign at index
        /// 6 and has 16 parseable characters after it. Bad tokens are skipped, not failed. For
        /// example, a 6-character prefix starting with 83, then "-", then 0000000000123456 gives
        /// -1.23456.
        /// </summary>
        private static bool TryReadWordValueById(string line, string wordId, out double value)
        {
            value = 0.0;
            if (string.IsNullOrWhiteSpace(line) || string.IsNullOrWhiteSpace(wordId))
                return false;

            string[] tokens = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < tokens.Length; i++)
            {
                string token = tokens[i];
                // 23 is the 6-character prefix plus the sign plus 16 value characters, so shorter
                // tokens can't be read.
                if (token.Length < 23)
                    continue;

                if (!token.StartsWith(wordId, StringComparison.Ordinal))
                    continue;

                char sign = token[6];
                if (sign != '+' && sign != '-')
                    continue;

                string rawValue = token.Substring(7, 16);
                long numeric;
                if (!long.TryParse(rawValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out numeric))
                    continue;

                value = numeric / GsiScale;
                if (sign == '-')
                    value = -value;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Uses the first '+' anywhere in the line, so the point name must be the first plus-signed
        /// field; the 16 characters after it are trimmed of spaces and leading zeros. For example,
        /// 0000000000000A12 gives "A12", and all zeros give "0".
        /// </summary>
        private static bool TryReadPointName(string line, out string pointName)
        {
            pointName = null;

            int plusIndex = line.IndexOf('+');
            if (plusIndex < 0 || plusIndex + 17 > line.Length)
                return false;

            string raw = line.Substring(plusIndex + 1, 16).Trim();
            raw = raw.TrimStart('0').Trim();
            if (raw.Length == 0)
                raw = "0";

            pointName = raw;
            return true;
        }

        /// <summary>
        /// Finds the first literal, case-sensitive occurrence of the code (the dots in "32...8" are
        /// matched as plain characters), then reads the sign right after it and the 16 characters
        /// after that.
        /// </summary>
        private static bool TryReadWordValue(string line, string wordCode, out double value)
        {
            value = 0.0;

            int wordIndex = line.IndexOf(wordCode, StringComparison.Ordinal);
            if (wordIndex < 0)
                return false;

            int signIndex = wordIndex + wordCode.Length;
            if (signIndex + 17 > line.Length)
                return false;

            char sign = line[signIndex];
            string rawValue = line.Substring(signIndex + 1, 16);

            long numeric;
            if (!long.TryParse(rawValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out numeric))
                return false;

            value = numeric / GsiScale;
            if (sign == '-')
                value = -value;
            else if (sign != '+')
                return false;

            return true;
        }

        /// <summary>
        /// The back half of a setup, held until the matching fore-reading line arrives.
        /// </summary>
        private sealed class PendingBackSight
        {
            internal int RunNo { get; set; }
            internal int SourceLineNo { get; set; }
            internal string PointName { get; set; }
            internal double Distance { get; set; }
            internal double Reading { get; set; }
        }
    }

    internal static class NivelmanGidiDonusBuilder
    {
        /// <summary>
        /// The steps must run in this order: segments need both setups and elevations, and rows
        /// need segments. File errors thrown by the reader reach the caller and no partial result
        /// is returned.
        /// </summary>
        internal static NivelmanBuildResult Build(string filePath)
        {
            NivelmanBuildResult result = new NivelmanBuildResult();
            result.Setups.AddRange(LeicaGsiNivelmanReader.Read(filePath, result.Warnings));
            result.PointElevations.AddRange(LeicaGsiNivelmanReader.ReadElevations(filePath, result.Warnings));
            result.Segments.AddRange(BuildControlPointSegments(result.Setups, result.PointElevations, result.Warnings));
            result.Rows.AddRange(PairForwardAndReturn(result.Segments));
            return result;
        }

        /// <summary>
        /// Walks the setups in order and sums height difference and distance from a segment start
        /// until a fore point is an output point. The sums are then emitted as a segment, and that
        /// point becomes the next start.
        /// </summary>
        private static List<NivelmanSegment> BuildControlPointSegments(
            IList<NivelmanSetup> setups,
            IList<NivelmanPointElevation> pointElevations,
            List<string> warnings)
        {
            List<NivelmanSegment> segments = new List<NivelmanSegment>();
            // Stays null when the file has no elevations, and IsOutputPoint then falls back to
            // treating every non-integer name as an output point.
            HashSet<string> pointElevationNameSet = null;

            if (pointElevations != null && pointElevations.Count > 0)
            {
                // Case-insensitive set of the names that have elevations; entries with null or
                // blank names are left out.
                pointElevationNameSet = new HashSet<string>(
                    System.Linq.Enumerable.Select(
                        System.Linq.Enumerable.Where(pointElevations, delegate(NivelmanPointElevation x)
                        {
                            return x != null && !string.IsNullOrWhiteSpace(x.PointName);
                        }),
                        delegate(NivelmanPointElevation x)
                        {
                            return x.PointName;
                        }),
                    StringComparer.OrdinalIgnoreCase);
            }
            // -1 never equals a run number from the reader, so the first setup always starts a new
            // run.
            int currentRunNo = -1;
            string segmentStartPoint = null;
            string expectedBackPoint = null;
            double deltaHeightSum = 0.0;
            double distanceSum = 0.0;
            int segmentSequenceNo = 0;

            for (int i = 0; i < setups.Count; i++)
            {
                NivelmanSetup setup = setups[i];

                if (setup.RunNo != currentRunNo)
                {
                    // Sums left over from the previous run never reached an output point, so they
                    // are reported and dropped. The 1e-9 tolerance treats a start with nothing
                    // summed as clean.
                    if (segmentStartPoint != null && (Math.Abs(deltaHeightSum) > 0.000000001 || Math.Abs(distanceSum) > 0.000000001))
                    {
                        warnings.Add(
                            "Oturum " + currentRunNo.ToString(CultureInfo.InvariantCulture) +
                            ": sabit noktada kapanmayan ölçü parçası atlandı.");
                    }

                    currentRunNo = setup.RunNo;
                    segmentStartPoint = setup.BackPoint;
                    expectedBackPoint = setup.BackPoint;
                    deltaHeightSum = 0.0;
                    distanceSum = 0.0;
                }

                // The chain is broken when this setup's back point is not the previous fore point.
                // The partial sums are discarded without a segment, and a new segment starts from
                // this back point.
                if (!string.Equals(expectedBackPoint, setup.BackPoint, StringComparison.OrdinalIgnoreCase))
                {
                    warnings.Add(
                        "Satır " + setup.SourceLineNo.ToString(CultureInfo.InvariantCulture) +
                        ": ölçü zinciri kesildi. Beklenen geri nokta '" + expectedBackPoint + "', bulunan '" + setup.BackPoint + "'.");
                    segmentStartPoint = setup.BackPoint;
                    deltaHeightSum = 0.0;
                    distanceSum = 0.0;
                }

                deltaHeightSum += setup.DeltaHeight;
                distanceSum += setup.TotalDistance;
                expectedBackPoint = setup.ForePoint;

                // Non-output points are intermediate points. For example, A→1 (0.3, 40 m) and 1→B
                // (-0.1, 38 m), with A and B output points and 1 an integer, give one segment A-B
                // with 0.2 and 78 m.
                if (!IsOutputPoint(setup.ForePoint, pointElevationNameSet))
                    continue;

                segmentSequenceNo++;
                segments.Add(new NivelmanSegment
                {
                    SequenceNo = segmentSequenceNo,
                    RunNo = setup.RunNo,
                    FirstPoint = segmentStartPoint,
                    SecondPoint = setup.ForePoint,
                    DeltaHeight = deltaHeightSum,
                    Distance = distanceSum
                });

                segmentStartPoint = setup.ForePoint;
                deltaHeightSum = 0.0;
                distanceSum = 0.0;
            }

            return segments;
        }

        /// <summary>
        /// Keeps rows in the order their forward segment first appears. A later segment fills the
        /// return values of the first open row whose points are its own in reverse order, so a
        /// repeat in the same direction opens a new row instead.
        /// </summary>
        private static List<NivelmanOutputRow> PairForwardAndReturn(IList<NivelmanSegment> segments)
        {
            List<NivelmanOutputRow> rows = new List<NivelmanOutputRow>();
            Dictionary<string, List<NivelmanOutputRow>> openRowsByKey =
                new Dictionary<string, List<NivelmanOutputRow>>(StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < segments.Count; i++)
            {
                NivelmanSegment segment = segments[i];
                // Both directions of a pair share one bucket, which limits the match search to
                // rows with the same two points.
                string key = CreateUndirectedKey(segment.FirstPoint, segment.SecondPoint);
                List<NivelmanOutputRow> bucket;
                if (!openRowsByKey.TryGetValue(key, out bucket))
                {
                    bucket = new List<NivelmanOutputRow>();
                    openRowsByKey.Add(key, bucket);
                }

                NivelmanOutputRow matchingRow = null;
                for (int j = 0; j < bucket.Count; j++)
                {
                    NivelmanOutputRow existingRow = bucket[j];
                    if (string.Equals(existingRow.FirstPoint, segment.SecondPoint, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(existingRow.SecondPoint, segment.FirstPoint, StringComparison.OrdinalIgnoreCase) &&
                        !existingRow.ReturnDeltaHeight.HasValue && !existingRow.ReturnDistance.HasValue)
                    {
                        matchingRow = existingRow;
                        break;
                    }
                }

                if (matchingRow != null)
                {
                    matchingRow.ReturnDeltaHeight = segment.DeltaHeight;
                    matchingRow.ReturnDistance = segment.Distance;
                    continue;
                }

                NivelmanOutputRow newRow = new NivelmanOutputRow
                {
                    FirstPoint = segment.FirstPoint,
                    SecondPoint = segment.SecondPoint,
                    ForwardDeltaHeight = segment.DeltaHeight,
                    ForwardDistance = segment.Distance
                };

                bucket.Add(newRow);
                rows.Add(newRow);
            }

            return rows;
        }

        /// <summary>
        /// With elevations present, only names in that set are output points. Otherwise only names
        /// that don't parse as an integer count, so "BM1" is one and "17" is not.
        /// </summary>
        private static bool IsOutputPoint(string pointName, ISet<string> elevationPointNames)
        {
            if (string.IsNullOrWhiteSpace(pointName))
                return false;

            if (elevationPointNames != null && elevationPointNames.Count > 0)
            {
                return elevationPointNames.Contains(pointName);
            }

            int numericValue;
            bool isNumeric = int.TryParse(pointName, NumberStyles.Integer, CultureInfo.InvariantCulture, out numericValue);
            return !isNumeric;
        }

        /// <summary>
        /// Orders the two names case-insensitively before joining them, so A,B and B,A both give A
        /// then B with the 0x1F separator between them, and the case-insensitive dictionary also
        /// merges keys that differ only in case.
        /// </summary>
        private static string CreateUndirectedKey(string firstPoint, string secondPoint)
        {
            int comparison = string.Compare(firstPoint, secondPoint, StringComparison.OrdinalIgnoreCase);
            if (comparison <= 0)
                return firstPoint + "\u001F" + secondPoint;

            return secondPoint + "\u001F" + firstPoint;
        }
    }
}
