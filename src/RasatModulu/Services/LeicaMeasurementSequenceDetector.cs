/*
 * Sorts a traverse setup's horizontal readings, classifies them as an ABAB or ABBA face sequence,
 * and gives each reading a set number and a face number (1 or 2). Detect is the entry point: it
 * drops blank rows, sorts the rest and may hold back a repeated opening reading. It takes the
 * target order from the first readings, up to the first repeat, and scores both patterns against
 * that order. A reading that repeats a target can add weight to one pattern. Faces are then set
 * from each target's angle difference to its first reading, and any sequence or count problems go
 * into Warnings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace _valmeTia.RasatModulu.Services
{
    public class LeicaMeasurementSequenceDetector
    {
        /// <summary>
        /// Angles are in gon, so a full circle is 400 and a half circle, the difference between the
        /// two faces, is 200.
        /// </summary>
        private const double FullCircleGon = 400.0;
        private const double HalfCircleGon = 200.0;

        /// <summary>
        /// Pattern, Confidence, assignments and warnings are all written into one result object. An
        /// empty or null input gives an Unknown result with a warning and no exception.
        /// </summary>
        public LeicaSequenceDetectionResult Detect(IList<LeicaSequenceInputRow> sourceRows)
        {
            var result = new LeicaSequenceDetectionResult();

            if (sourceRows == null || sourceRows.Count == 0)
            {
                result.Warnings.Add("Leica sıra algılama için ölçü satırı bulunamadı.");
                return result;
            }

            // Rows are sorted by SequenceNo, with RowKey as the tie-break, so the order of
            // sourceRows does not matter. Rows with a blank target are dropped and get no
            // assignment.
            var rows = sourceRows
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Target))
                .OrderBy(x => x.SequenceNo)
                .ThenBy(x => x.RowKey)
                .ToList();

            if (rows.Count == 0)
            {
                result.Warnings.Add("Leica sıra algılama için geçerli hedef bulunamadı.");
                return result;
            }

            int startIndex = 0;

            // A first reading that is repeated at once is taken out of pattern detection so it
            // does not shift the group boundaries. It is added back later with the flag set.
            if (IsManualFirstReading(rows))
            {
                result.ManualFirstRowKey = rows[0].RowKey;
                startIndex = 1;
            }

            var detectionRows = rows.Skip(startIndex).ToList();

            if (detectionRows.Count == 0)
            {
                AddAssignment(result, rows[0], 1, 1, true);
                result.Pattern = LeicaMeasurementPattern.Unknown;
                result.Confidence = 0.0;
                return result;
            }

            // firstRepeatedTarget is the first target met again, which ends the initial target
            // order. For A B C A it is A, and for A B C C it is C.
            string firstRepeatedTarget;
            BuildInitialTargetOrder(detectionRows, result.TargetOrder, out firstRepeatedTarget);

            // Both patterns are scored on the same target order. ApplyRepeatTargetEvidence then
            // changes the Score properties of these two objects in place.
            var abab = ScorePattern(detectionRows, result.TargetOrder, LeicaMeasurementPattern.ABAB);
            var abba = ScorePattern(detectionRows, result.TargetOrder, LeicaMeasurementPattern.ABBA);

            ApplyRepeatTargetEvidence(result.TargetOrder, firstRepeatedTarget, abab, abba);

            // On equal scores ABAB is chosen.
            var best = abab.Score >= abba.Score ? abab : abba;
            double scoreDiff = Math.Abs(abab.Score - abba.Score);

            // A pattern is accepted only with at least two targets and at least 75% target
            // matches. The two scores must also differ by 0.05 or more, unless the match rate is
            // at least 95% and the scores differ at all. For example, match 1.0 with scores 0.97
            // and 0.95 is accepted, but match 0.8 with a 0.03 gap is not.
            bool patternDetected =
                result.TargetOrder.Count >= 2 &&
                best.MatchRatio >= 0.75 &&
                (scoreDiff >= 0.05 || (best.MatchRatio >= 0.95 && scoreDiff > 0.0));

            if (patternDetected)
            {
                result.Pattern = best.Pattern;
                result.Confidence = Clamp01(best.Score);
                AssignByAngleRelationship(detectionRows, result.TargetOrder, best.Pattern, result);
            }
            else
            {
                result.Pattern = LeicaMeasurementPattern.Unknown;
                // An unclassified sequence keeps 75% of the best score as its confidence, so a
                // best score of 0.8 gives 0.6.
                result.Confidence = Clamp01(best.Score * 0.75);
                AssignByAngleRelationship(detectionRows, result.TargetOrder, LeicaMeasurementPattern.Unknown, result);
                result.Warnings.Add("Ölçü sırası kesin olarak ABAB/ABBA sınıflandırılamadı; yüzler aynı hedefin yaklaşık 200 gon farkına göre atandı.");
            }

            // The held-back first reading takes the set and face of the earliest assignment,
            // because it was a repeat of that opening reading.
            if (startIndex == 1)
            {
                var first = result.Assignments
                    .OrderBy(x => x.SequenceNo)
                    .FirstOrDefault();

                int firstSetNo = first == null ? 1 : first.SetNo;
                int firstFaceNo = first == null ? 1 : first.FaceNo;

                AddAssignment(result, rows[0], firstSetNo, firstFaceNo, true);
            }

            // Sorting again puts the added manual reading back in sequence with the others.
            result.Assignments = result.Assignments
                .OrderBy(x => x.SequenceNo)
                .ThenBy(x => x.RowKey)
                .ToList();

            // Only detectionRows is passed, so the count check does not include the held-back
            // reading.
            ValidateAssignments(detectionRows, result);

            return result;
        }

        /// <summary>
        /// Needs at least three rows. The first two must share a target and, when both have angles,
        /// lie within 5 gon of each other, and the third must differ. A, A, B qualifies, while A,
        /// A, A does not.
        /// </summary>
        private bool IsManualFirstReading(List<LeicaSequenceInputRow> rows)
        {
            if (rows == null || rows.Count < 3)
                return false;

            var a = rows[0];
            var b = rows[1];

            if (!SameTarget(a.Target, b.Target))
                return false;

            if (a.AngleGon.HasValue && b.AngleGon.HasValue)
            {
                double diff = CircularDistanceGon(a.AngleGon.Value, b.AngleGon.Value);

                if (diff > 5.0)
                    return false;
            }

            return !SameTarget(b.Target, rows[2].Target);
        }

        private void BuildInitialTargetOrder(
            List<LeicaSequenceInputRow> rows,
            List<string> targetOrder,
            out string firstRepeatedTarget)
        {
            // An empty string means no target repeated, and ApplyRepeatTargetEvidence then does
            // nothing.
            firstRepeatedTarget = "";

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var row in rows)
            {
                string target = NormalizeTarget(row.Target);

                if (string.IsNullOrWhiteSpace(target))
                    continue;

                // The loop stops at the first repeat, so targets that first appear after it are
                // not in the order.
                if (seen.Contains(target))
                {
                    firstRepeatedTarget = target;
                    break;
                }

                seen.Add(target);
                targetOrder.Add(target);
            }

            if (targetOrder.Count == 0 && rows.Count > 0)
                targetOrder.Add(NormalizeTarget(rows[0].Target));
        }

        /// <summary>
        /// Rows are cut into groups of targetOrder.Count. ABAB expects the same order in every
        /// group, and ABBA reverses every odd group. With order A B C and rows A B C C B A, ABBA
        /// matches 6 of 6, but ABAB matches only the middle B of the second group, giving 4 of 6.
        /// </summary>
        private LeicaPatternScore ScorePattern(
            List<LeicaSequenceInputRow> rows,
            List<string> targetOrder,
            LeicaMeasurementPattern pattern)
        {
            var score = new LeicaPatternScore(pattern);

            if (rows == null || rows.Count == 0 || targetOrder == null || targetOrder.Count == 0)
                return score;

            int gruplarBoyutu = targetOrder.Count;
            int eslesenOlcu = 0;

            for (int i = 0; i < rows.Count; i++)
            {
                int grupNo = i / gruplarBoyutu;
                int grupIci = i % gruplarBoyutu;

                int expectedIndex = grupIci;

                // expectedIndex stays within the order, since grupIci is always less than
                // gruplarBoyutu.
                if (pattern == LeicaMeasurementPattern.ABBA && grupNo % 2 == 1)
                {
                    expectedIndex = gruplarBoyutu - 1 - grupIci;
                }

                string expectedTarget = targetOrder[expectedIndex];
                string actualTarget = NormalizeTarget(rows[i].Target);

                if (string.Equals(expectedTarget, actualTarget, StringComparison.OrdinalIgnoreCase))
                {
                    eslesenOlcu++;
                }
            }

            score.MatchRatio = rows.Count == 0 ? 0.0 : eslesenOlcu / (double)rows.Count;

            double angleConsistency = CalculateAngleFaceConsistency(rows, targetOrder, pattern);
            score.AngleConsistency = angleConsistency;

            // The target match rate counts for 80% and angle consistency for 20%, so match 0.75
            // with consistency 0.5 gives 0.7.
            score.Score = score.MatchRatio * 0.80 + angleConsistency * 0.20;

            return score;
        }

        /// <summary>
        /// Even groups are expected to be face 1 and odd groups face 2, whatever the pattern. A
        /// later reading of a target within 100 gon of its first reading counts as face 1, and one
        /// further away counts as face 2. The result is the share of those readings that agree with
        /// the expectation.
        /// </summary>
        private double CalculateAngleFaceConsistency(
            List<LeicaSequenceInputRow> rows,
            List<string> targetOrder,
            LeicaMeasurementPattern pattern)
        {
            if (rows == null || rows.Count == 0 || targetOrder == null || targetOrder.Count == 0)
                return 0.0;

            int gruplarBoyutu = targetOrder.Count;
            var ilkOkumaAci = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

            int degerlendirilen = 0;
            int formuyaUygun = 0;

            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];

                if (!row.AngleGon.HasValue)
                    continue;

                int grupNo = i / gruplarBoyutu;
                int beklentiFaceNo = grupNo % 2 == 0 ? 1 : 2;
                string target = NormalizeTarget(row.Target);

                double ilkAci;

                // Only a first reading from a face-1 group becomes the reference. A target first
                // seen in a face-2 group has no reference until it appears again in a face-1
                // group.
                if (!ilkOkumaAci.TryGetValue(target, out ilkAci))
                {
                    if (beklentiFaceNo == 1)
                        ilkOkumaAci[target] = row.AngleGon.Value;

                    continue;
                }

                double fark = CircularDistanceGon(ilkAci, row.AngleGon.Value);
                int yorumlananFace = fark <= 100.0 ? 1 : 2;

                degerlendirilen++;

                if (yorumlananFace == beklentiFaceNo)
                    formuyaUygun++;
            }

            // With nothing to compare, 0.5 is returned as a neutral value, so the 20% angle share
            // adds 0.1 to both scores.
            if (degerlendirilen == 0)
                return 0.50;

            return formuyaUygun / (double)degerlendirilen;
        }

        /// <summary>
        /// A target that repeats at the start of the order, as in A B C A, supports ABAB. One that
        /// repeats at the end, as in A B C C, supports ABBA. Each adds 0.15, and with a single
        /// target both get it.
        /// </summary>
        private void ApplyRepeatTargetEvidence(
            List<string> targetOrder,
            string repeatedTarget,
            LeicaPatternScore abab,
            LeicaPatternScore abba)
        {
            if (targetOrder == null || targetOrder.Count == 0 || string.IsNullOrWhiteSpace(repeatedTarget))
                return;

            string first = targetOrder[0];
            string last = targetOrder[targetOrder.Count - 1];

            if (string.Equals(repeatedTarget, first, StringComparison.OrdinalIgnoreCase))
            {
                abab.Score += 0.15;
            }

            if (string.Equals(repeatedTarget, last, StringComparison.OrdinalIgnoreCase))
            {
                abba.Score += 0.15;
            }

            // Clamping keeps the adjusted scores within 0 to 1, the range used for Confidence.
            abab.Score = Clamp01(abab.Score);
            abba.Score = Clamp01(abba.Score);
        }

        private void AssignByDetectedPattern(
            List<LeicaSequenceInputRow> rows,
            List<string> targetOrder,
            LeicaMeasurementPattern pattern,
            LeicaSequenceDetectionResult result)
        {
            int gruplarBoyutu = targetOrder.Count;

            for (int i = 0; i < rows.Count; i++)
            {
                int grupNo = i / gruplarBoyutu;
                int faceNo = grupNo % 2 == 0 ? 1 : 2;
                int setNo = (grupNo / 2) + 1;

                AddAssignment(result, rows[i], setNo, faceNo, false);
            }
        }

        /// <summary>
        /// When a reading has an angle, the angle decides its face: the first reading of a target
        /// is face 1, and later ones are face 1 within 100 gon of it, otherwise face 2. Without an
        /// angle, the face comes from the pattern group parity, or from the previous reading for
        /// Unknown.
        /// </summary>
        private void AssignByAngleRelationship(
            List<LeicaSequenceInputRow> rows,
            List<string> targetOrder,
            LeicaMeasurementPattern pattern,
            LeicaSequenceDetectionResult result)
        {
            var firstReadingByTarget = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

            // The set counter is keyed on the first target in the order, and rows[0] is used when
            // the order is empty.
            string firstTarget = targetOrder != null && targetOrder.Count > 0
                ? targetOrder[0]
                : NormalizeTarget(rows[0].Target);

            int currentSetNo = 1;
            int lastFaceNo = 1;

            foreach (var row in rows)
            {
                string target = NormalizeTarget(row.Target);
                int expectedFaceByPattern = GetExpectedFaceFromPattern(rows, targetOrder, pattern, row);
                int faceNo = expectedFaceByPattern == 1 || expectedFaceByPattern == 2
                    ? expectedFaceByPattern
                    : lastFaceNo;

                if (row.AngleGon.HasValue)
                {
                    double firstAngle;

                    if (!firstReadingByTarget.TryGetValue(target, out firstAngle))
                    {
                        firstReadingByTarget[target] = row.AngleGon.Value;
                        faceNo = 1;
                    }
                    else
                    {
                        double diff = CircularDistanceGon(firstAngle, row.AngleGon.Value);
                        faceNo = diff <= 100.0 ? 1 : 2;
                    }
                }

                // A new set starts when the first target is read on face 1 right after a face-2
                // reading. For A0 B50 B250 A200 A0.2, the faces are 1 1 2 2 1, and the last
                // reading opens set 2.
                if (lastFaceNo == 2 &&
                    faceNo == 1 &&
                    string.Equals(target, firstTarget, StringComparison.OrdinalIgnoreCase))
                {
                    currentSetNo++;
                }

                AddAssignment(result, row, currentSetNo, faceNo, false);
                lastFaceNo = faceNo;
            }
        }

        /// <summary>
        /// Returns 0 when no pattern applies, so the caller keeps the previous face. Otherwise it
        /// returns 1 for even groups and 2 for odd ones, based on the row's position.
        /// </summary>
        private int GetExpectedFaceFromPattern(
            List<LeicaSequenceInputRow> rows,
            List<string> targetOrder,
            LeicaMeasurementPattern pattern,
            LeicaSequenceInputRow row)
        {
            if (pattern == LeicaMeasurementPattern.Unknown ||
                rows == null ||
                targetOrder == null ||
                targetOrder.Count == 0 ||
                row == null)
            {
                return 0;
            }

            // LeicaSequenceInputRow does not override Equals, so IndexOf finds this exact row
            // object by reference.
            int index = rows.IndexOf(row);

            if (index < 0)
                return 0;

            int groupNo = index / targetOrder.Count;

            return groupNo % 2 == 0 ? 1 : 2;
        }

        /// <summary>
        /// Only adds warnings and never changes assignments. It warns when either face is missing
        /// among the non-manual readings, and when the row count is not a multiple of the target
        /// count, such as 7 rows for 3 targets.
        /// </summary>
        private void ValidateAssignments(
            List<LeicaSequenceInputRow> rows,
            LeicaSequenceDetectionResult result)
        {
            if (rows == null || result == null)
                return;

            int facek1Sayisi = result.Assignments.Count(x => !x.IsManualFirstReading && x.FaceNo == 1);
            int facek2Sayisi = result.Assignments.Count(x => !x.IsManualFirstReading && x.FaceNo == 2);

            if (facek1Sayisi == 0 || facek2Sayisi == 0)
            {
                result.Warnings.Add("Kurulumda iki yüzün ikisi de güvenilir biçimde bulunamadı.");
            }

            int hedefSayisi = result.TargetOrder == null ? 0 : result.TargetOrder.Count;

            if (hedefSayisi > 0 && rows.Count % hedefSayisi != 0)
            {
                result.Warnings.Add(
                    "Kurulumun son turunda eksik/fazla hedef olabilir. " +
                    "Hedef sayısı=" + hedefSayisi + ", ölçü satırı=" + rows.Count + ".");
            }
        }

        /// <summary>
        /// Normalises its inputs: a set number of zero or less becomes 1, and any face other than 2
        /// becomes 1.
        /// </summary>
        private void AddAssignment(
            LeicaSequenceDetectionResult result,
            LeicaSequenceInputRow row,
            int setNo,
            int faceNo,
            bool manualFirst)
        {
            var assignment = new LeicaSequenceAssignment();
            assignment.RowKey = row.RowKey;
            assignment.SequenceNo = row.SequenceNo;
            assignment.SetNo = setNo <= 0 ? 1 : setNo;
            assignment.FaceNo = faceNo == 2 ? 2 : 1;
            assignment.IsManualFirstReading = manualFirst;

            result.Assignments.Add(assignment);
        }

        private bool SameTarget(string first, string second)
        {
            return string.Equals(
                NormalizeTarget(first),
                NormalizeTarget(second),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Comparisons ignore surrounding spaces and letter case, so " a " and "A" are the same
        /// target.
        /// </summary>
        private string NormalizeTarget(string target)
        {
            return target == null ? "" : target.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Gives the shorter arc between two directions, from 0 to 200 gon. For 395 and 5, the raw
        /// difference of -390 wraps to 10.
        /// </summary>
        private double CircularDistanceGon(double first, double second)
        {
            double diff = Math.Abs(Mod(second - first, FullCircleGon));

            if (diff > HalfCircleGon)
                diff = FullCircleGon - diff;

            return diff;
        }

        /// <summary>
        /// In C#, % keeps the sign of the dividend, so the divisor is added and the remainder taken
        /// again. For -390 and 400: -390 + 400 = 10, and 10 % 400 = 10.
        /// </summary>
        private double Mod(double value, double divisor)
        {
            return ((value % divisor) + divisor) % divisor;
        }

        private double Clamp01(double value)
        {
            if (value < 0.0)
                return 0.0;

            if (value > 1.0)
                return 1.0;

            return value;
        }

        /// <summary>
        /// Score is settable so repeat-target evidence can be added after scoring.
        /// </summary>
        private class LeicaPatternScore
        {
            public LeicaMeasurementPattern Pattern { get; private set; }
            public double MatchRatio { get; set; }
            public double AngleConsistency { get; set; }
            public double Score { get; set; }

            public LeicaPatternScore(LeicaMeasurementPattern pattern)
            {
                Pattern = pattern;
                MatchRatio = 0.0;
                AngleConsistency = 0.0;
                Score = 0.0;
            }
        }
    }

    /// <summary>
    /// RowKey identifies the caller's row in the assignments, and SequenceNo sets the reading
    /// order. AngleGon may be null, in which case the face falls back to the pattern.
    /// </summary>
    public class LeicaSequenceInputRow
    {
        public int RowKey { get; set; }
        public int SequenceNo { get; set; }
        public string Target { get; set; }
        public double? AngleGon { get; set; }

        public LeicaSequenceInputRow()
        {
            Target = "";
        }
    }

    /// <summary>
    /// One entry for each kept input row. SetNo is at least 1 and FaceNo is always 1 or 2.
    /// </summary>
    public class LeicaSequenceAssignment
    {
        public int RowKey { get; set; }
        public int SequenceNo { get; set; }
        public int SetNo { get; set; }
        public int FaceNo { get; set; }
        public bool IsManualFirstReading { get; set; }
    }

    public class LeicaSequenceDetectionResult
    {
        public LeicaMeasurementPattern Pattern { get; set; }
        public double Confidence { get; set; }
        /// <summary>
        /// Set only when the opening reading was held back from detection.
        /// </summary>
        public int? ManualFirstRowKey { get; set; }
        public List<string> TargetOrder { get; set; }
        public List<LeicaSequenceAssignment> Assignments { get; set; }
        public List<string> Warnings { get; set; }

        public LeicaSequenceDetectionResult()
        {
            Pattern = LeicaMeasurementPattern.Unknown;
            Confidence = 0.0;
            ManualFirstRowKey = null;
            TargetOrder = new List<string>();
            Assignments = new List<LeicaSequenceAssignment>();
            Warnings = new List<string>();
        }

        /// <summary>
        /// Returns the first assignment with this row key, or null when none matches.
        /// </summary>
        public LeicaSequenceAssignment FindAssignment(int rowKey)
        {
            return Assignments.FirstOrDefault(x => x.RowKey == rowKey);
        }
    }
    /// <summary>
    /// Defaults are 0.005, 0.010 and a minimum of 2; callers may override them.
    /// </summary>
    public class RasatAverageCalculatorOptions
    {
        public double MaxFarkYA { get; set; }
        public double MaxFarkYM { get; set; }
        public int MinActiveCount { get; set; }

        public RasatAverageCalculatorOptions()
        {
            MaxFarkYA = 0.005;
            MaxFarkYM = 0.010;
            MinActiveCount = 2;
        }
    }
}
