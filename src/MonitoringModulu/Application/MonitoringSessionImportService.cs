/*
 * Validates a measurement session, stores its raw bytes under a date-based folder, and parses
 * delimited or whitespace text files into point and measurement rows. Commit checks the command,
 * picks the effective measurement time, hashes a copy of the bytes and writes it to a staging
 * file. It re-hashes that file and passes the command, hash, relative path and both file paths to
 * the repository. If anything throws, it deletes the staging and final files before rethrowing. On
 * the text side, Decode turns bytes into text, and ParseRows turns each line into a name,
 * coordinates and an optional description. ParsePoints and ParseMeasurements then shape those rows
 * into previews.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using _valmeTia.MonitoringModulu.Domain;
using _valmeTia.MonitoringModulu.Storage;

namespace _valmeTia.MonitoringModulu.Application
{
    /// <summary>
    /// Writes the raw file and commits the session record; the constructor must have created both
    /// directories before Commit or CleanupStagingArtifacts runs.
    /// </summary>
    internal sealed class MonitoringSessionImportService
    {
        private readonly MonitoringSessionRepository repository;
        /// <summary>
        /// Absolute form of the configured folder; daily subfolders and the staging folder both
        /// live beneath it.
        /// </summary>
        private readonly string rawDataDirectory;
        private readonly string stagingDirectory;

        /// <summary>
        /// Throws on a null database or a blank path, then creates the raw data folder and its
        /// ".staging" subfolder if they are missing.
        /// </summary>
        internal MonitoringSessionImportService(MonitoringDatabase database, string rawDataDirectory)
        {
            if (database == null) throw new ArgumentNullException(nameof(database));
            if (string.IsNullOrWhiteSpace(rawDataDirectory))
                throw new ArgumentException("RawData klasörü gerekli.");
            this.rawDataDirectory = Path.GetFullPath(rawDataDirectory);
            Directory.CreateDirectory(this.rawDataDirectory);
            stagingDirectory = Path.Combine(this.rawDataDirectory, ".staging");
            Directory.CreateDirectory(stagingDirectory);
            repository = new MonitoringSessionRepository(database);
        }

        internal MeasurementSessionResult Commit(MeasurementSessionCommit command)
        {
            Validate(command);
            var effectiveTime = EffectiveMeasuredTime(command);
            // The effective time may be at most five minutes ahead of the current UTC clock;
            // anything later is rejected.
            if (effectiveTime > DateTimeOffset.UtcNow.AddMinutes(5))
                throw new ArgumentException("Ölçüm zamanı gelecekte olamaz.");
            // The array produced here is the one that is hashed and written, so the stored file
            // and its hash come from the same bytes.
            var bytes = command.RawBytes.ToArray();
            var hash = ComputeContentHash(bytes);
            var manifestId = Guid.NewGuid().ToString("D");
            // The staging name is the manifest GUID with dashes removed, so each commit gets its
            // own staging file.
            var stagingPath = Path.Combine(stagingDirectory, manifestId.Replace("-", "") + ".raw");
            var folder = effectiveTime.ToUniversalTime().ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            var directory = Path.Combine(rawDataDirectory, folder);
            Directory.CreateDirectory(directory);
            // The name is built as UTC timestamp to milliseconds, then the 32 hex digits of the
            // GUID, then the sanitized original name, for example "yyyyMMdd_HHmmssfff_<32
            // hex>_run_.txt".
            var fileName = effectiveTime.ToUniversalTime().ToString(
                "yyyyMMdd_HHmmssfff_", CultureInfo.InvariantCulture)
                + manifestId.Replace("-", "")
                + "_" + SafeFileName(command.OriginalFileName);
            var finalPath = Path.Combine(directory, fileName);
            // The relative path stored with the record always starts with the literal "RawData"
            // segment, followed by the day folder and the file name.
            var relativePath = Path.Combine("RawData", folder, fileName);
            try
            {
                WriteStaging(stagingPath, bytes);
                // Reads the staging file back from disk and compares its hash with the in-memory
                // hash. Both hashes come from Hex, so an ordinal comparison is enough; a mismatch
                // goes through the cleanup below.
                if (!string.Equals(hash, Sha256File(stagingPath), StringComparison.Ordinal))
                    throw new IOException("Ham veri staging hash doğrulaması başarısız.");
                return repository.Commit(command, manifestId, effectiveTime, hash, relativePath,
                    stagingPath, finalPath);
            }
            catch
            {
                // Both paths are removed on any failure, including a failed repository commit, and
                // the bare throw keeps the original exception and stack trace.
                SafeDelete(stagingPath);
                SafeDelete(finalPath);
                throw;
            }
        }

        /// <summary>
        /// Deletes only ".raw" files in the staging folder whose last write time is strictly
        /// earlier than the threshold, and returns how many it deleted; an error while deleting is
        /// not caught here.
        /// </summary>
        internal int CleanupStagingArtifacts(DateTimeOffset olderThanUtc)
        {
            var deleted = 0;
            foreach (var path in Directory.GetFiles(stagingDirectory, "*.raw"))
            {
                // A UTC DateTime yields an offset of zero, so it compares directly with the
                // threshold converted to UTC.
                var modified = new DateTimeOffset(File.GetLastWriteTimeUtc(path));
                if (modified >= olderThanUtc.ToUniversalTime()) continue;
                File.Delete(path);
                deleted++;
            }
            return deleted;
        }

        /// <summary>
        /// Checks run in order and the first failure throws. Missing or invalid input gives
        /// ArgumentException, while a preview that has blocking issues or no aggregates gives
        /// InvalidOperationException.
        /// </summary>
        private static void Validate(MeasurementSessionCommit command)
        {
            if (command == null) throw new ArgumentNullException(nameof(command));
            if (string.IsNullOrWhiteSpace(command.StationId))
                throw new ArgumentException("İstasyon seçin.");
            if (command.MeasuredTime == default(DateTimeOffset))
                throw new ArgumentException("Ölçüm zamanı gerekli.");
            if (string.IsNullOrWhiteSpace(command.SourceKind))
                throw new ArgumentException("Ölçüm kaynağı gerekli.");
            if (command.RawBytes == null || command.RawBytes.Length == 0)
                throw new ArgumentException("Ham veri boş olamaz.");
            if (string.IsNullOrWhiteSpace(command.OriginalFileName))
                throw new ArgumentException("Özgün dosya adı gerekli.");
            // The preview must have rows, aggregates and decision history, and it needs at least
            // one row.
            if (command.Aggregation == null || command.Aggregation.Rows == null ||
                command.Aggregation.Aggregates == null ||
                command.Aggregation.DecisionHistory == null ||
                command.Aggregation.Rows.Count == 0)
                throw new ArgumentException("Oturum kalite önizlemesi gerekli.");
            if (command.Aggregation.Rows.Any(row => row == null || row.Observation == null))
                throw new ArgumentException("Oturum önizlemesinde boş ham satır olamaz.");
            if (command.Aggregation.HasBlockingIssues || command.Aggregation.Aggregates.Count == 0)
                throw new InvalidOperationException(
                    "Engelleyici kalite/eşleme sorunları giderilmeden oturum kabul edilemez.");
            if (string.IsNullOrWhiteSpace(command.Actor))
                throw new ArgumentException("Oturumu kabul eden kullanıcı gerekli.");
            if (command.ConflictResolution != SessionConflictResolution.None &&
                string.IsNullOrWhiteSpace(command.ConflictResolutionReason))
                throw new ArgumentException("Çakışma çözüm gerekçesi gerekli.");
            // ChangeTime requires a corrected time that differs from the original, and every other
            // resolution must leave the corrected time empty.
            if (command.ConflictResolution == SessionConflictResolution.ChangeTime)
            {
                if (!command.ChangedMeasuredTime.HasValue)
                    throw new ArgumentException("Düzeltilmiş ölçüm zamanı gerekli.");
                if (command.ChangedMeasuredTime.Value == command.MeasuredTime)
                    throw new ArgumentException("Düzeltilmiş zaman özgün zamandan farklı olmalı.");
            }
            else if (command.ChangedMeasuredTime.HasValue)
            {
                throw new ArgumentException("Düzeltilmiş zaman yalnız ChangeTime çözümüyle kullanılabilir.");
            }
            // Any disposition other than NormalMonitoring needs a written reason.
            if (command.ChronologyDisposition != SessionChronologyDisposition.NormalMonitoring &&
                string.IsNullOrWhiteSpace(command.ChronologyReason))
                throw new ArgumentException("Sıfır adayı veya tarihsel kayıt için açıklama yazın.");
        }

        private static DateTimeOffset EffectiveMeasuredTime(MeasurementSessionCommit command)
        {
            // The null-forgiving access relies on Validate, which has already required a value
            // whenever ChangeTime is chosen.
            return command.ConflictResolution == SessionConflictResolution.ChangeTime
                ? command.ChangedMeasuredTime!.Value : command.MeasuredTime;
        }

        private static void WriteStaging(string path, byte[] bytes)
        {
            // CreateNew throws if the file already exists. WriteThrough and Flush(true) push the
            // bytes to disk before the hash check reads them back.
            using (var stream = new FileStream(
                path, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                bufferSize: 81920, options: FileOptions.WriteThrough))
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(flushToDisk: true);
            }
        }

        /// <summary>
        /// Returns the SHA-256 digest as 64 uppercase hex characters, and throws on null.
        /// </summary>
        internal static string ComputeContentHash(byte[] rawBytes)
        {
            if (rawBytes == null) throw new ArgumentNullException(nameof(rawBytes));
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                return Hex(sha.ComputeHash(rawBytes));
            }
        }

        private static string Sha256File(string path)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            using (var stream = File.OpenRead(path))
            {
                return Hex(sha.ComputeHash(stream));
            }
        }

        /// <summary>
        /// BitConverter gives uppercase pairs such as "AB-CD"; removing the dashes leaves "ABCD".
        /// </summary>
        private static string Hex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", "");
        }

        // Generated filenames never carry control data.
        private static readonly char[] WindowsInvalidNameCharacters = "<>:\"/\\|?*".ToCharArray();
        /// <summary>
        /// Example: "  C:\data\run?.txt. " is trimmed to "C:/data/run?.txt.", cut after the last
        /// slash to "run?.txt.", has '?' replaced to give "run_.txt.", and loses the trailing dot
        /// to become "run_.txt".
        /// </summary>
        private static string SafeFileName(string originalFileName)
        {
            var clean = originalFileName.Trim().Replace('\\', '/');
            var slash = clean.LastIndexOf('/');
            if (slash >= 0) clean = clean.Substring(slash + 1);
            foreach (var character in WindowsInvalidNameCharacters)
                clean = clean.Replace(character, '_');
            clean = new string(clean.Select(character => character < 32 ? '_' : character).ToArray());
            clean = clean.Trim().TrimEnd('.', ' ');
            // An empty result or a bare dot name falls back to a fixed default, and longer names
            // are cut to 120 characters.
            if (clean.Length == 0 || clean == "." || clean == "..") clean = "raw-data.txt";
            if (clean.Length > 120) clean = clean.Substring(0, 120);
            return clean;
        }

        private static void SafeDelete(string path)
        {
            // Only a missing file, IOException and UnauthorizedAccessException are tolerated here;
            // any other exception still propagates.
            try
            {
                if (File.Exists(path)) File.Delete(path);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
                // Cleanup failure must not hide the original commit failure.
            }
        }
    }

    /// <summary>
    /// Plain field holder returned by Parse and ParseWithMapping, copied from a catalog row.
    /// </summary>
    internal sealed class PointInput
    {
        public string Name;
        public string Key;
        public Coordinates Position;
        public string Description;
    }

    internal static class MonitoringTextImport
    {
        /// <summary>
        /// Trims, applies NFC normalization and uppercases with the invariant culture, so " p1 "
        /// and "P1" share the key "P1".
        /// </summary>
        internal static string Key(string name) => name.Trim().Normalize(System.Text.NormalizationForm.FormC).ToUpperInvariant();

        /// <summary>
        /// Both encodings throw on invalid bytes instead of inserting replacement characters. A
        /// leading U+FEFF character is dropped from the decoded text.
        /// </summary>
        internal static string Decode(byte[] bytes, bool windows1254)
        {
            if (bytes == null) throw new ArgumentNullException(nameof(bytes));
            var strictUtf8 = new System.Text.UTF8Encoding(false, true);
            var encoding = windows1254 ? System.Text.Encoding.GetEncoding(1254, System.Text.EncoderFallback.ExceptionFallback, System.Text.DecoderFallback.ExceptionFallback) : (System.Text.Encoding)strictUtf8;
            var text = encoding.GetString(bytes);
            return text.Length > 0 && text[0] == '\uFEFF' ? text.Substring(1) : text;
        }

        /// <summary>
        /// Keys are compared ordinally after normalization, so two names that differ only in case
        /// or surrounding spaces make the whole import fail with the later line number.
        /// </summary>
        internal static PointCatalogPreview ParsePoints(string text, TextImportOptions options)
        {
            var parsed = ParseRows(text, options);
            var keys = new HashSet<string>(StringComparer.Ordinal);
            var rows = new List<PointCatalogRow>();
            foreach (var row in parsed)
            {
                var key = Key(row.Name);
                if (!keys.Add(key)) throw new FormatException($"Satır {row.LineNumber}: normalize edilmiş nokta adı yineleniyor: {row.Name}");
                rows.Add(new PointCatalogRow { Name = row.Name, Key = key, Position = row.Position, Description = row.Description, SourceLineNumber = row.LineNumber });
            }
            return new PointCatalogPreview(rows);
        }

        internal static MeasurementImportPreview ParseMeasurements(string text, TextImportOptions options) =>
            ParseMeasurements(text, options, null);

        /// <summary>
        /// Each row starts with its parsed name as both OriginalName and BaseName. The face
        /// detector returns the rows used in the preview, and date detection runs only when
        /// metadata is supplied.
        /// </summary>
        internal static MeasurementImportPreview ParseMeasurements(string text, TextImportOptions options, ImportFileMetadata metadata)
        {
            var rows = ParseRows(text, options).Select(row => new MeasurementImportRow { SourceLineNumber = row.LineNumber, OriginalName = row.Name, BaseName = row.Name, Key = Key(row.Name), Position = row.Position, Description = row.Description }).ToList();
            var detected = MonitoringFaceDetector.Detect(rows, options);
            return new MeasurementImportPreview(detected.Rows, detected,
                metadata == null ? null : MonitoringDateDetector.Detect(metadata));
        }

        /// <summary>
        /// Maps a delimiter character onto the options; a tab, ';', ',' or ' ' is accepted and any
        /// other character throws. A null culture falls back to the invariant culture.
        /// </summary>
        internal static List<PointInput> Parse(string text, char delimiter, CultureInfo culture, bool header, bool swapXY)
        {
            var options = TextImportOptions.Default;
            options.Delimiter = FromCharacter(delimiter);
            options.Culture = culture ?? CultureInfo.InvariantCulture;
            options.HasHeader = header;
            options.SwapXY = swapXY;
            var preview = ParsePoints(text, options);
            return preview.Rows.Select(row => new PointInput { Name = row.Name, Key = row.Key, Position = row.Position, Description = row.Description }).ToList();
        }
        /// <summary>
        /// Same conversion as Parse, but with a column mapping supplied by the caller.
        /// </summary>
        internal static List<PointInput> ParseWithMapping(string text, TextImportOptions options)
        {
            return ParsePoints(text, options).Rows.Select(row => new PointInput { Name = row.Name, Key = row.Key, Position = row.Position, Description = row.Description }).ToList();
        }

        private sealed class ParsedTextRow
        {
            internal int LineNumber;
            internal string Name;
            internal Coordinates Position;
            internal string Description;
        }
        /// <summary>
        /// Splits text into lines and maps the configured columns to a name, X, Y, Z and an
        /// optional description; the description column is -1 when it is not used.
        /// </summary>
        private static List<ParsedTextRow> ParseRows(string text, TextImportOptions options)
        {
            if (options == null) throw new ArgumentNullException(nameof(options));
            if (text == null) throw new ArgumentNullException(nameof(text));
            if (options.Culture == null) throw new ArgumentException("Sayı kültürü gerekli.");
            // A comma delimiter is refused when the culture uses a decimal comma, because a value
            // such as "1,5" would be split into two columns.
            if (options.Delimiter == MonitoringDelimiter.Comma && options.Culture.NumberFormat.NumberDecimalSeparator == ",")
                throw new ArgumentException("Virgül ayırıcı ile ondalık virgül birlikte kullanılamaz.");
            var indexes = new[] { options.NameColumn, options.XColumn, options.YColumn, options.ZColumn };
            // Name and coordinate indexes must be 0 to 100 and distinct, and a used description
            // column must not share an index with them.
            if (indexes.Any(i => i < 0 || i > 100) || indexes.Distinct().Count() != 4
                || options.DescriptionColumn < -1 || options.DescriptionColumn > 100
                || (options.DescriptionColumn >= 0 && indexes.Contains(options.DescriptionColumn)))
                throw new ArgumentException("Kolon eşlemesinde ad, X, Y, Z ve açıklama ayrı kolonlar olmalı.");
            // Only the default mapping with 0, 1, 2, 3 and 4 uses SplitWhitespace, which keeps
            // spaces inside the trailing description. Other whitespace mappings treat every token
            // as its own column.
            var classicWhitespace = options.NameColumn == 0 && options.XColumn == 1
                && options.YColumn == 2 && options.ZColumn == 3 && options.DescriptionColumn == 4;
            var rows = new List<ParsedTextRow>();
            using (var reader = new StringReader(text))
            {
                for (var lineNumber = 0; reader.ReadLine() is { } raw;)
                {
                    lineNumber++;
                    if ((lineNumber == 1 && options.HasHeader) || string.IsNullOrWhiteSpace(raw)) continue;
                    try
                    {
                        var columns = options.Delimiter == MonitoringDelimiter.Whitespace && !classicWhitespace
                            ? SplitWhitespaceColumns(raw) : Split(raw, options.Delimiter);
                        // The description column is not part of this minimum, so a row without it
                        // gets an empty description instead of failing.
                        var required = indexes.Max();
                        if (columns.Count <= required) throw new FormatException($"Gerekli sütun bulunamadı (en az {required + 1} sütun).");
                        var name = columns[options.NameColumn].Trim();
                        if (name.Length == 0) throw new FormatException("Nokta adı boş olamaz.");
                        var a = ParseNumber(columns[options.XColumn], options.Culture);
                        var b = ParseNumber(columns[options.YColumn], options.Culture);
                        var z = ParseNumber(columns[options.ZColumn], options.Culture);
                        rows.Add(new ParsedTextRow
                        {
                            LineNumber = lineNumber, Name = name,
                            Position = new Coordinates(options.SwapXY ? b : a, options.SwapXY ? a : b, z),
                            Description = options.DescriptionColumn >= 0 && columns.Count > options.DescriptionColumn
                                ? columns[options.DescriptionColumn] : string.Empty
                        });
                    }
                    catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is ArgumentException)
                    {
                        // Format, overflow and argument errors are rethrown with the line number
                        // prepended; other exception types pass through unchanged.
                        throw new FormatException($"Satır {lineNumber}: {ex.Message}", ex);
                    }
                }
            }
            // A file with no data lines after the header and blank lines are skipped is rejected.
            if (rows.Count == 0) throw new FormatException("Dosyada nokta bulunamadı.");
            return rows;
        }
        /// <summary>
        /// NumberStyles.Float accepts a sign, a decimal point and an exponent but not thousands
        /// separators, so "1.5E3" parses as 1500 under the invariant culture.
        /// </summary>
        private static double ParseNumber(string value, CultureInfo culture) => double.Parse(value, System.Globalization.NumberStyles.Float, culture);
        private static MonitoringDelimiter FromCharacter(char delimiter) => delimiter == '\t' ? MonitoringDelimiter.Tab : delimiter == ';' ? MonitoringDelimiter.Semicolon : delimiter == ',' ? MonitoringDelimiter.Comma : delimiter == ' ' ? MonitoringDelimiter.Whitespace : throw new ArgumentException("Desteklenmeyen ayraç: " + delimiter);

        private static List<string> Split(string line, MonitoringDelimiter delimiter)
        {
            if (delimiter == MonitoringDelimiter.Whitespace) return SplitWhitespace(line);
            var d = delimiter == MonitoringDelimiter.Tab ? '\t' : delimiter == MonitoringDelimiter.Semicolon ? ';' : ',';
            return SplitExplicit(line, d);
        }

        /// <summary>
        /// Quoting works as in CSV: a delimiter inside quotes stays in the field, and a doubled
        /// quote inside quotes becomes one literal quote. With ';', the line "A;B";1 (the first
        /// field quoted) gives "A;B" and "1". Every field is trimmed, and a trailing delimiter adds
        /// an empty last field.
        /// </summary>
        private static List<string> SplitExplicit(string line, char delimiter)
        {
            var values = new List<string>(); var current = new System.Text.StringBuilder(); var quoted = false;
            for (var i = 0; i < line.Length; i++)
            {
                var c = line[i];
                if (c == '"') { if (quoted && i + 1 < line.Length && line[i + 1] == '"') { current.Append('"'); i++; } else quoted = !quoted; }
                else if (c == delimiter && !quoted) { values.Add(current.ToString().Trim()); current.Clear(); }
                else current.Append(c);
            }
            if (quoted) throw new FormatException("Kapanmayan tırnak.");
            values.Add(current.ToString().Trim());
            return values;
        }

        // First four generic columns are split; any remainder, including spaces, remains the final description.
        private static List<string> SplitWhitespace(string line)
        {
            var values = new List<string>();
            var index = 0;
            while (values.Count < 4)
            {
                SkipWhitespace(line, ref index);
                if (index >= line.Length) return values;
                values.Add(ReadWhitespaceToken(line, ref index));
            }
            SkipWhitespace(line, ref index);
            if (index < line.Length)
                values.Add(DecodeQuotedValue(line.Substring(index).Trim()));
            return values;
        }

        /// <summary>
        /// Every whitespace-separated token becomes its own column, and a quoted token may contain
        /// spaces.
        /// </summary>
        private static List<string> SplitWhitespaceColumns(string line)
        {
            var values = new List<string>();
            var index = 0;
            while (index < line.Length)
            {
                SkipWhitespace(line, ref index);
                if (index >= line.Length) break;
                values.Add(ReadWhitespaceToken(line, ref index));
            }
            return values;
        }

        /// <summary>
        /// Advances the shared index past one token. Quotes toggle quoted mode and are not kept, so
        /// ab"c d"e reads as "abc de"; a doubled quote inside quotes adds one literal quote.
        /// </summary>
        private static string ReadWhitespaceToken(string line, ref int index)
        {
            var value = new System.Text.StringBuilder();
            var quoted = false;
            while (index < line.Length)
            {
                var c = line[index];
                if (c == '"')
                {
                    if (quoted && index + 1 < line.Length && line[index + 1] == '"')
                    {
                        value.Append('"');
                        // Skips both quote characters so the second one does not toggle quoted
                        // mode.
                        index += 2;
                    }
                    else
                    {
                        quoted = !quoted;
                        index++;
                    }
                    continue;
                }
                // Unquoted whitespace ends the token and leaves the index on that character for
                // the next SkipWhitespace.
                if (char.IsWhiteSpace(c) && !quoted) break;
                value.Append(c);
                index++;
            }
            if (quoted) throw new FormatException("Kapanmayan tırnak.");
            return value.ToString().Trim();
        }

        /// <summary>
        /// Removes quote characters from the description remainder and turns a doubled quote inside
        /// quotes into one literal quote, then trims the result.
        /// </summary>
        private static string DecodeQuotedValue(string value)
        {
            var decoded = new System.Text.StringBuilder();
            var quoted = false;
            for (var i = 0; i < value.Length; i++)
            {
                var c = value[i];
                if (c == '"')
                {
                    if (quoted && i + 1 < value.Length && value[i + 1] == '"') { decoded.Append('"'); i++; }
                    else quoted = !quoted;
                }
                else decoded.Append(c);
            }
            if (quoted) throw new FormatException("Kapanmayan tırnak.");
            return decoded.ToString().Trim();
        }

        /// <summary>
        /// Moves the shared index past every character that char.IsWhiteSpace accepts, stopping at
        /// the end of the line.
        /// </summary>
        private static void SkipWhitespace(string line, ref int index)
        {
            while (index < line.Length && char.IsWhiteSpace(line[index])) index++;
        }
    }
}
