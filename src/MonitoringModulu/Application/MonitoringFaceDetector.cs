/*
 * Strips a trailing face suffix (a separator followed by 1 or 2) from measurement point names,
 * writing results onto `row.Clone()` copies sorted by `SourceLineNumber`. `Detect` takes one of
 * three paths by mode. `None` keeps every name. `Manual` applies one chosen separator to any row
 * that matches it. `Automatic` accepts a suffix only when a group sharing base name and separator
 * has equal, nonzero counts of face-1 and face-2 rows whose coordinate centroids lie within the
 * tolerance. `Apply` and `Preserve` both set the same row fields. `AssignRepeatIndexes` then
 * numbers rows per key and face, so it must run after every row has been classified.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using _valmeTia.MonitoringModulu.Domain;

namespace _valmeTia.MonitoringModulu.Application
{
    /// <summary>
    /// Decides whether a terminal .1/.2 suffix is a face-state suffix or part of
    /// a real point name. Coordinates, never filenames or Face=1 alone, provide
    /// the automatic pair evidence.
    /// </summary>
    internal static class MonitoringFaceDetector
    {
        /// <summary>
        /// Display descriptors for the three modes, in the order Automatic, None, Manual, exposed
        /// unchanged through `SupportedModes`.
        /// </summary>
        private static readonly IReadOnlyList<FaceDetectionModeDescriptor> modes = new[]
        {
            new FaceDetectionModeDescriptor(FaceDetectionMode.Automatic, "Otomatik durum ayracı"),
            new FaceDetectionModeDescriptor(FaceDetectionMode.None, "Durum ayracı yok"),
            new FaceDetectionModeDescriptor(FaceDetectionMode.Manual, "Durum ayracını elle seç")
        };

        internal static IReadOnlyList<FaceDetectionModeDescriptor> SupportedModes => modes;

        internal static FaceDetectionResult Detect(
            IReadOnlyList<MeasurementImportRow> sourceRows,
            TextImportOptions options)
        {
            if (sourceRows == null) throw new ArgumentNullException(nameof(sourceRows));
            if (options == null) throw new ArgumentNullException(nameof(options));
            // The tolerance is checked in every mode, even None and Manual, which never read it; a
            // NaN tolerance would otherwise make every centroid comparison false.
            if (double.IsNaN(options.FacePairToleranceMeters)
                || double.IsInfinity(options.FacePairToleranceMeters)
                || options.FacePairToleranceMeters <= 0.0)
            {
                throw new ArgumentException("Durum eşleştirme toleransı pozitif ve sonlu olmalı.");
            }

            // All later writes go to these clones, and the clones are what the result returns,
            // ordered by source line.
            var rows = sourceRows
                .Select(row => row.Clone())
                .OrderBy(row => row.SourceLineNumber)
                .ToList();

            if (options.FaceMode == FaceDetectionMode.None)
            {
                foreach (var row in rows) Preserve(row, DetectionConfidence.High);
                AssignRepeatIndexes(rows);
                return new FaceDetectionResult(
                    rows,
                    DetectionConfidence.High,
                    FaceSeparator.None,
                    false,
                    "Nokta adları değiştirilmedi.");
            }
            // In Manual mode, rows lacking the chosen suffix are kept at Low confidence while the
            // overall result still reports High.
            if (options.FaceMode == FaceDetectionMode.Manual)
            {
                if (options.ManualFaceSeparator == FaceSeparator.None)
                {
                    throw new ArgumentException("Elle kullanımda durum ayracı seçin.");
                }
                foreach (var row in rows)
                {
                    if (TrySuffix(row.OriginalName, options.ManualFaceSeparator,
                        out var baseName, out var face))
                    {
                        Apply(row, baseName, face, options.ManualFaceSeparator, DetectionConfidence.High);
                    }
                    else
                    {
                        Preserve(row, DetectionConfidence.Low);
                    }
                }
                AssignRepeatIndexes(rows);
                return new FaceDetectionResult(
                    rows,
                    DetectionConfidence.High,
                    options.ManualFaceSeparator,
                    false,
                    "Seçilen durum ayracı uygulandı.");
            }

            // Automatic path: rows with no suffix for any separator are final at High, while
            // suffixed rows wait as Low candidates until their group is judged.
            var candidates = new List<Candidate>();
            foreach (var row in rows)
            {
                if (TryAnySuffix(row.OriginalName, out var baseName, out var face, out var separator))
                {
                    candidates.Add(new Candidate
                    {
                        Row = row,
                        BaseName = baseName,
                        Face = face,
                        Separator = separator,
                        Confidence = DetectionConfidence.Low
                    });
                }
                else
                {
                    Preserve(row, DetectionConfidence.High);
                }
            }

            // The key joins the normalized base name and the separator, so "P1.1" and "p1.2" can
            // pair but "P1.1" and "P1_2" never do.
            foreach (var group in candidates.GroupBy(candidate =>
                Normalize(candidate.BaseName) + "|" + candidate.Separator))
            {
                var faceOne = group.Where(candidate => candidate.Face == 1).ToArray();
                var faceTwo = group.Where(candidate => candidate.Face == 2).ToArray();
                // Example: two ".1" rows with two ".2" rows is complete; two ".1" with one ".2",
                // or only ".2" rows, is not, and the whole group keeps its original names.
                bool complete = faceOne.Length > 0 && faceOne.Length == faceTwo.Length;
                // The short-circuit keeps `CentroidDistance` from averaging an empty array, which
                // would throw.
                bool close = complete
                    && CentroidDistance(faceOne, faceTwo)
                    <= options.FacePairToleranceMeters;
                bool accepted = complete && close;
                // Acceptance is all-or-nothing for the group; every member gets the same `Apply`
                // flag and confidence.
                foreach (var candidate in group)
                {
                    candidate.Apply = accepted;
                    candidate.Confidence = accepted
                        ? DetectionConfidence.High
                        : DetectionConfidence.Low;
                }
            }

            foreach (var candidate in candidates)
            {
                if (candidate.Apply)
                {
                    Apply(candidate.Row, candidate.BaseName, candidate.Face,
                        candidate.Separator, candidate.Confidence);
                }
                else
                {
                    Preserve(candidate.Row, candidate.Confidence);
                }
            }
            AssignRepeatIndexes(rows);

            // Overall confidence is High when nothing was rejected (including when there were no
            // candidates), Medium when some groups were accepted and others rejected, and Low when
            // every candidate was rejected.
            bool anyApplied = candidates.Any(candidate => candidate.Apply);
            bool rejected = candidates.Any(candidate => !candidate.Apply);
            var confidence = !rejected
                ? DetectionConfidence.High
                : anyApplied
                    ? DetectionConfidence.Medium
                    : DetectionConfidence.Low;
            // A separator is reported only when all applied candidates used the same one; mixed
            // separators or no applied candidates give None.
            var separators = candidates.Where(candidate => candidate.Apply)
                .Select(candidate => candidate.Separator)
                .Distinct()
                .ToArray();
            var resultSeparator = separators.Length == 1 ? separators[0] : FaceSeparator.None;
            return new FaceDetectionResult(
                rows,
                confidence,
                resultSeparator,
                rejected,
                rejected
                    ? "Bazı terminal .1/.2, _1/_2 veya -1/-2 adları düşük güven nedeniyle değiştirilmedi."
                    : anyApplied
                        ? "Eşleşen 1./2. durum adları ve koordinat yakınlığı yüksek güvenle algılandı."
                        : "Durum ayracı adayı bulunmadı; özgün adlar korundu.");
        }

        /// <summary>
        /// The key comes from the base name, so both faces of one point share a key and are told
        /// apart only by `Face`.
        /// </summary>
        private static void Apply(
            MeasurementImportRow row,
            string baseName,
            int face,
            FaceSeparator separator,
            DetectionConfidence confidence)
        {
            row.BaseName = baseName;
            row.Key = Normalize(baseName);
            row.Face = face;
            row.SuffixRemoved = true;
            row.DetectedSeparator = separator;
            row.FaceConfidence = confidence;
        }

        /// <summary>
        /// `Face` 0 marks a name kept whole, and the key is built from the full original name.
        /// </summary>
        private static void Preserve(MeasurementImportRow row, DetectionConfidence confidence)
        {
            row.BaseName = row.OriginalName;
            row.Key = Normalize(row.OriginalName);
            row.Face = 0;
            row.SuffixRemoved = false;
            row.DetectedSeparator = FaceSeparator.None;
            row.FaceConfidence = confidence;
        }

        private static void AssignRepeatIndexes(IReadOnlyList<MeasurementImportRow> rows)
        {
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var row in rows.OrderBy(value => value.SourceLineNumber))
            {
                string groupKey = row.Key + "|" + row.Face.ToString(CultureInfo.InvariantCulture);
                counts.TryGetValue(groupKey, out var value);
                value++;
                counts[groupKey] = value;
                row.RepeatIndex = value;
            }
        }

        /// <summary>
        /// Euclidean distance between the mean X, Y, Z of each side; both lists must be non-empty.
        /// </summary>
        private static double CentroidDistance(
            IReadOnlyList<Candidate> first,
            IReadOnlyList<Candidate> second)
        {
            double firstX = first.Average(value => value.Row.Position.X);
            double firstY = first.Average(value => value.Row.Position.Y);
            double firstZ = first.Average(value => value.Row.Position.Z);
            double secondX = second.Average(value => value.Row.Position.X);
            double secondY = second.Average(value => value.Row.Position.Y);
            double secondZ = second.Average(value => value.Row.Position.Z);
            double x = firstX - secondX;
            double y = firstY - secondY;
            double z = firstZ - secondZ;
            return Math.Sqrt(x * x + y * y + z * z);
        }

        /// <summary>
        /// Only the second-to-last character is tested, so at most one separator can match a given
        /// name and the order tried does not change the result.
        /// </summary>
        private static bool TryAnySuffix(
            string name,
            out string baseName,
            out int face,
            out FaceSeparator separator)
        {
            foreach (var candidate in new[]
            {
                FaceSeparator.Dot,
                FaceSeparator.Underscore,
                FaceSeparator.Hyphen
            })
            {
                if (TrySuffix(name, candidate, out baseName, out face))
                {
                    separator = candidate;
                    return true;
                }
            }
            baseName = name;
            face = 0;
            separator = FaceSeparator.None;
            return false;
        }

        private static bool TrySuffix(
            string name,
            FaceSeparator separator,
            out string baseName,
            out int face)
        {
            char character = separator == FaceSeparator.Dot ? '.'
                : separator == FaceSeparator.Underscore ? '_'
                : separator == FaceSeparator.Hyphen ? '-'
                : '\0';
            // The name must be longer than two characters and end in separator plus '1' or '2'.
            // Example: "A.1" gives base "A", face 1; ".1" fails on length and "A.12" fails on the
            // separator position.
            if (!string.IsNullOrWhiteSpace(name)
                && character != '\0'
                && name.Length > 2
                && name[name.Length - 2] == character
                && (name[name.Length - 1] == '1' || name[name.Length - 1] == '2'))
            {
                baseName = name.Substring(0, name.Length - 2);
                // Subtracting '0' turns the digit character into the number 1 or 2.
                face = name[name.Length - 1] - '0';
                return baseName.Length > 0;
            }
            baseName = name;
            face = 0;
            return false;
        }

        /// <summary>
        /// Trims, composes to Unicode form C and uppercases invariantly, so names differing only in
        /// case, surrounding spaces or composition give one key; a null value would throw.
        /// </summary>
        private static string Normalize(string value) =>
            value.Trim().Normalize(NormalizationForm.FormC).ToUpperInvariant();

        /// <summary>
        /// Holds the parsed suffix for one row until the group decision sets `Apply` and
        /// `Confidence`.
        /// </summary>
        private sealed class Candidate
        {
            internal MeasurementImportRow Row;
            internal string BaseName;
            internal FaceSeparator Separator;
            internal int Face;
            internal bool Apply;
            internal DetectionConfidence Confidence;
        }
    }
}
