/*
 * Works out when a measurement file was recorded. A date, and optionally a time, is parsed from
 * the file name with digit patterns tried in a fixed order. It is then compared with the file's
 * last-write time, which is optionally shifted into a project time zone, and a user-chosen time
 * overrides both. The result keeps both candidates, the chosen source, a confidence and any
 * conflict warning, and an unconfirmed conflict is resolved through SelectFileMetadata or
 * SelectFilename.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using _valmeTia.MonitoringModulu.Domain;

namespace _valmeTia.MonitoringModulu.Application
{
    internal static class MonitoringDateDetector
    {
        /// <summary>
        /// Lookarounds stop every date pattern from matching inside a longer digit run, so
        /// 1202403150 yields no date. Tokens accepted include 20240315, 2024-03-15, 15.03.2024,
        /// 15-03-24 and 240315.
        /// </summary>
        private static readonly Regex CompactFourDigitYear = new Regex(
            @"(?<!\d)(?<year>\d{4})(?<month>\d{2})(?<day>\d{2})(?!\d)",
            RegexOptions.CultureInvariant);
        private static readonly Regex SeparatedFourDigitYear = new Regex(
            @"(?<!\d)(?<year>\d{4})-(?<month>\d{2})-(?<day>\d{2})(?!\d)",
            RegexOptions.CultureInvariant);
        private static readonly Regex DayFirstFourDigitYear = new Regex(
            @"(?<!\d)(?<day>\d{2})\.(?<month>\d{2})\.(?<year>\d{4})(?!\d)",
            RegexOptions.CultureInvariant);
        private static readonly Regex DayFirstTwoDigitYear = new Regex(
            @"(?<!\d)(?<day>\d{2})-(?<month>\d{2})-(?<year>\d{2})(?!\d)",
            RegexOptions.CultureInvariant);
        private static readonly Regex CompactTwoDigitYear = new Regex(
            @"(?<!\d)(?<year>\d{2})(?<month>\d{2})(?<day>\d{2})(?!\d)",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// Hour 00-23 and minute are required and seconds are optional, each optionally separated
        /// by a colon, dot, underscore or hyphen. The time must start the searched text or follow
        /// an underscore, T, whitespace or hyphen, so _0930 gives 09:30:00.
        /// </summary>
        private static readonly Regex TimeSuffix = new Regex(
            @"(?:^|[_T\s-])(?<hour>[01]\d|2[0-3])(?:[:._-]?(?<minute>[0-5]\d))(?:[:._-]?(?<second>[0-5]\d))?",
            RegexOptions.CultureInvariant);

        internal static DateTime? DetectFileNameCandidate(string fileName)
        {
            var stem = Path.GetFileNameWithoutExtension(fileName ?? string.Empty);
            Match match;
            // Prefer explicit four-digit or dot day-first tokens. Compact two-digit
            // job codes such as AR00250 may otherwise look like ddmmyy dates.
            DateTime date;
            // The double negation is an OR chain: the four preferred patterns run in order, and
            // the compact two-digit one runs only if all of them fail. Short-circuiting keeps
            // match and date from the pattern that succeeded, since each call overwrites them.
            // Only the first match of each pattern is checked.
            if (!(!TryDate(stem, CompactFourDigitYear, false, out match, out date)
                && !TryDate(stem, SeparatedFourDigitYear, false, out match, out date)
                && !TryDate(stem, DayFirstFourDigitYear, false, out match, out date)
                && !TryDate(stem, DayFirstTwoDigitYear, true, out match, out date))
                || TryDate(stem, CompactTwoDigitYear, true, out match, out date))
            {
                // The time is searched only after the date token, taking its first match anywhere
                // there; 20240315_143005 adds 14:30:05 to the parsed date.
                var suffix = TimeSuffix.Match(stem.Substring(match.Index + match.Length));
                if (suffix.Success)
                {
                    var hour = int.Parse(suffix.Groups["hour"].Value);
                    var minute = int.Parse(suffix.Groups["minute"].Value);
                    var second = suffix.Groups["second"].Success
                        ? int.Parse(suffix.Groups["second"].Value)
                        : 0;
                    date = date.AddHours(hour).AddMinutes(minute).AddSeconds(second);
                }
                return date;
            }
            return null;
        }

        internal static MeasurementTimeDetection Detect(ImportFileMetadata metadata)
        {
            return Detect(metadata, null);
        }

        // The file's last-write moment is the recorded instant. Convert that
        // instant, not the wall-clock value, between project time zones.
        internal static MeasurementTimeDetection Detect(
            ImportFileMetadata metadata,
            TimeZoneInfo projectTimeZone)
        {
            if (metadata == null) throw new ArgumentNullException("metadata");
            var fileName = DetectFileNameCandidate(metadata.FileName);
            var fileMetadata = projectTimeZone == null
                ? metadata.FileLastWriteTime
                : TimeZoneInfo.ConvertTime(metadata.FileLastWriteTime, projectTimeZone);
            var invalidFileNameLocal = false;
            DateTimeOffset? filenameCandidate = null;
            if (fileName.HasValue)
            {
                var localFileName = DateTime.SpecifyKind(fileName.Value, DateTimeKind.Unspecified);
                if (projectTimeZone == null)
                {
                    // Without a project zone the file-name clock borrows the file time's offset,
                    // so both candidates are read on the same clock.
                    filenameCandidate = new DateTimeOffset(localFileName, fileMetadata.Offset);
                }
                else if (projectTimeZone.IsInvalidTime(localFileName))
                {
                    // A nonexistent project-local time must not be interpreted through
                    // the computer clock. Force an explicit decision/time correction.
                    invalidFileNameLocal = true;
                }
                else
                {
                    // Ambiguous clock values use the largest of the possible UTC offsets.
                    var offset = projectTimeZone.IsAmbiguousTime(localFileName)
                        ? MaxOffset(projectTimeZone.GetAmbiguousTimeOffsets(localFileName))
                        : projectTimeZone.GetUtcOffset(localFileName);
                    // With possible offsets +2h and +1h the larger wins, so local 01:30 becomes
                    // 23:30 UTC of the previous day rather than 00:30.
                    filenameCandidate = new DateTimeOffset(localFileName, offset);
                }
            }
            // More than one second apart in UTC is a conflict: a name saying 10:00:00 agrees with
            // a file time of 10:00:01 but not with 10:00:02. An invalid file-name clock leaves no
            // candidate, so this stays false in that case.
            var conflict = filenameCandidate.HasValue
                && Math.Abs((filenameCandidate.Value.ToUniversalTime() - fileMetadata.ToUniversalTime()).TotalSeconds) > 1d;
            // An invalid project-local filename clock and a filename/file-date
            // mismatch are tracked independently; either one is a conflict.
            var hasConflict = conflict || invalidFileNameLocal;
            var selected = metadata.UserSelectedTime
                ?? filenameCandidate
                ?? fileMetadata;
            // A user-chosen time is shifted into the project zone; the other candidates already
            // carry the project offset.
            var selectedTime = metadata.UserSelectedTime.HasValue
                ? (projectTimeZone == null
                    ? metadata.UserSelectedTime.Value
                    : TimeZoneInfo.ConvertTime(metadata.UserSelectedTime.Value, projectTimeZone))
                : selected;
            var selectedSource = metadata.UserSelectedTime.HasValue
                ? SelectedTimeSource.User
                : filenameCandidate.HasValue
                    ? SelectedTimeSource.FileName
                    : SelectedTimeSource.FileMetadata;
            // HasConflict and Warning describe the candidates even when the user picked a time.
            // The invalid-clock test comes before the missing-candidate test because that case
            // also has no candidate and would otherwise rate Medium instead of Low.
            return new MeasurementTimeDetection
            {
                SelectedTime = selectedTime,
                SelectedSource = selectedSource,
                FileMetadataCandidate = fileMetadata,
                FilenameCandidate = filenameCandidate,
                HasConflict = hasConflict,
                SourceSelectionConfirmed = metadata.UserSelectedTime.HasValue || !hasConflict,
                Confidence = metadata.UserSelectedTime.HasValue
                    ? DetectionConfidence.High
                    : invalidFileNameLocal
                        ? DetectionConfidence.Low
                        : filenameCandidate == null
                            ? DetectionConfidence.Medium
                            : conflict
                                ? DetectionConfidence.Low
                                : DetectionConfidence.High,
                Warning = invalidFileNameLocal
                    ? "Dosya adındaki tarih/saat proje saat diliminde bulunmuyor. Devam etmek için dosya tarihini seçin veya tarihi düzeltin."
                    : conflict
                        ? "Dosya adı tarih/saatini öneriyoruz. Windows dosya zamanı farklı. Devam etmek için 'Dosya adı tarihini kullan' veya 'Dosya tarihini kullan' düğmesiyle açıkça onaylayın."
                        : string.Empty
            };
        }

        internal static bool RequiresSourceConfirmation(MeasurementTimeDetection detection)
        {
            // False for null. After either Select method this turns false, although HasConflict
            // stays set.
            return detection != null
                && detection.HasConflict
                && !detection.SourceSelectionConfirmed;
        }

        internal static MeasurementTimeDetection SelectFileMetadata(MeasurementTimeDetection detection)
        {
            if (detection == null) throw new ArgumentNullException("detection");
            // Changes this detection in place; Confidence and Warning are left as they were.
            detection.SelectedTime = detection.FileMetadataCandidate;
            detection.SelectedSource = SelectedTimeSource.FileMetadata;
            detection.SourceSelectionConfirmed = true;
            return detection;
        }

        private static TimeSpan MaxOffset(TimeSpan[] offsets)
        {
            if (offsets == null || offsets.Length == 0)
                throw new ArgumentException("Belirsiz saat için UTC farkı bulunamadı.");
            var result = offsets[0];
            for (var index = 1; index < offsets.Length; index++)
            {
                if (offsets[index] > result) result = offsets[index];
            }
            return result;
        }

        internal static MeasurementTimeDetection SelectFilename(MeasurementTimeDetection detection)
        {
            // Null and a missing candidate both throw, as after an invalid project-local file-name
            // clock, where only the file time can be confirmed.
            if (detection == null || !detection.FilenameCandidate.HasValue)
                throw new ArgumentException("Dosya adında seçilebilir tarih bulunamadı.");
            detection.SelectedTime = detection.FilenameCandidate.Value;
            detection.SelectedSource = SelectedTimeSource.FileName;
            detection.SourceSelectionConfirmed = true;
            return detection;
        }

        private static bool TryDate(
            string value,
            Regex expression,
            bool twoDigitYear,
            out Match match,
            out DateTime date)
        {
            match = expression.Match(value);
            date = default(DateTime);
            if (!match.Success) return false;
            var year = int.Parse(match.Groups["year"].Value);
            // 00-79 map to 2000-2079 and 80-99 to 1980-1999, so 24 gives 2024 and 85 gives 1985.
            if (twoDigitYear) year = year <= 79 ? 2000 + year : 1900 + year;
            var month = int.Parse(match.Groups["month"].Value);
            var day = int.Parse(match.Groups["day"].Value);
            try
            {
                date = new DateTime(year, month, day);
                return true;
            }
            catch (ArgumentOutOfRangeException)
            {
                // Digits that are no real date, such as month 13 or 30 February, make the
                // constructor throw; returning false lets the caller fall through to the next
                // pattern.
                match = Match.Empty;
                return false;
            }
        }
    }
}
