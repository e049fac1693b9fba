/*
 * Classifies an observation file before any parser sees it, returning a result object that names
 * the detected format, gives a reason and marks it supported or not. Detect resolves most formats
 * by lowercased extension alone. JXL, HTML and files with any other extension are confirmed by
 * scanning a decoded preview of the file's leading bytes for marker strings. JOB files are checked
 * by the sidecar resolver. The first matching branch returns, so the order of checks decides which
 * format wins.
 */
using System;
using System.IO;
using System.Text;

namespace _valmeTia.RasatModulu.Services
{
    /// <summary>
    /// Defaults to an empty, unsupported, Unknown result with no null strings, so each branch in
    /// Detect only sets the fields it changes.
    /// </summary>
    public class RasatObservationFileDetectResult
    {
        public string FilePath { get; set; }
        public string FileName { get; set; }
        public RasatObservationFileFormat Format { get; set; }
        public string FormatName { get; set; }
        public string Reason { get; set; }
        public string Error { get; set; }
        public bool IsSupported { get; set; }

        public RasatObservationFileDetectResult()
        {
            FilePath = "";
            FileName = "";
            Format = RasatObservationFileFormat.Unknown;
            FormatName = "Bilinmeyen";
            Reason = "";
            Error = "";
            IsSupported = false;
        }
    }

    /// <summary>
    /// .01 .02 .03 ... gibi uzantılı dosyalar dahil her gelen ham/raporu
    /// önce ortak probe/router standardından geçirir.
    ///
    /// Amaç:
    /// Parser'a dosya gitmeden uzantısına ve text içeriğine bakmak.
    /// </summary>
    public class RasatObservationFileRouter
    {
        /// <summary>
        /// Error is filled only when the path is blank or the file is missing; a
        /// recognised-but-unsupported file leaves Error empty and explains itself through Reason.
        /// </summary>
        public RasatObservationFileDetectResult Detect(string filePath)
        {
            RasatObservationFileDetectResult result = new RasatObservationFileDetectResult();
            // Stores "" instead of null, so a null path still yields a result with non-null
            // strings.
            result.FilePath = filePath ?? "";

            if (string.IsNullOrWhiteSpace(filePath))
            {
                result.Error = "Dosya yolu boş.";
                return result;
            }

            if (!File.Exists(filePath))
            {
                result.Error = "Dosya bulunamadı: " + filePath;
                return result;
            }

            result.FileName = Path.GetFileName(filePath);

            // Lowercasing makes the match case-insensitive, so "Report.HTM" becomes ".htm"; a name
            // without an extension gives "" and falls through to the content check at the end.
            string ext = Path.GetExtension(filePath);
            ext = ext == null ? "" : ext.ToLowerInvariant();

            // YDE, YMK, Excel and TXT/CSV are accepted on extension alone, without opening the
            // file; content problems surface only later in the matching reader.
            if (ext == ".yde")
            {
                result.Format = RasatObservationFileFormat.LeicaYde;
                result.FormatName = "Leica YDE";
                result.Reason = ".YDE uzantısı algılandı.";
                result.IsSupported = true;
                return result;
            }

            if (ext == ".ymk")
            {
                result.Format = RasatObservationFileFormat.LeicaYmk;
                result.FormatName = "Leica YMK";
                result.Reason = ".YMK uzantısı algılandı.";
                result.IsSupported = true;
                return result;
            }

            if (ext == ".jxl")
            {
                string text = ReadTextPreview(filePath);
                if (LooksLikeTrimbleJxl(text))
                {
                    result.Format = RasatObservationFileFormat.TrimbleJxl;
                    result.FormatName = "Trimble JXL";
                    result.Reason = ".JXL uzantısı ve Trimble JobXML JOBFile içeriği algılandı.";
                    result.IsSupported = true;
                    return result;
                }

                // A .jxl file that fails the content test returns here as unsupported and does not
                // reach the generic HTML sniff below.
                result.Format = RasatObservationFileFormat.Unknown;
                result.FormatName = "JXL - bilinmeyen";
                result.Reason = "JXL uzantılı dosya Trimble JobXML gibi görünmüyor.";
                result.IsSupported = false;
                return result;
            }

            if (ext == ".job")
            {
                // The header check is delegated to the sidecar resolver, which takes the path and
                // returns true or false.
                if (RasatTrimbleJobSidecarResolver.LooksLikeTrimbleGeneralSurveyJob(filePath))
                {
                    result.Format = RasatObservationFileFormat.TrimbleJob;
                    result.FormatName = "Trimble JOB";
                    result.Reason = "Trimble General Survey Journal başlığı doğrulandı. Aynı işe ait JXL/HTML eş dosyası ad + proje kimliği ile güvenli biçimde aranacak.";
                    result.IsSupported = true;
                    return result;
                }

                result.Format = RasatObservationFileFormat.Unknown;
                result.FormatName = "JOB - bilinmeyen";
                result.Reason = ".JOB uzantısı var fakat Trimble General Survey Journal başlığı doğrulanamadı.";
                result.IsSupported = false;
                return result;
            }

            if (ext == ".htm" || ext == ".html")
            {
                string text = ReadTextPreview(filePath);
                if (LooksLikeTrimbleHtml(text))
                {
                    result.Format = RasatObservationFileFormat.TrimbleHtml;
                    result.FormatName = "Trimble HTML";
                    result.Reason = "HTML içinde Trimble / ISO Rounds Report / Averaged Data Sets bilgisi algılandı.";
                    result.IsSupported = true;
                    return result;
                }

                result.Format = RasatObservationFileFormat.Unknown;
                result.FormatName = "HTML - bilinmeyen";
                result.Reason = "HTML dosyası ama Trimble raporu gibi görünmüyor.";
                result.IsSupported = false;
                return result;
            }

            if (ext == ".xlsx" || ext == ".xls")
            {
                result.Format = RasatObservationFileFormat.LeicaExcel;
                result.FormatName = "Leica / Excel Ham Data";
                result.Reason = "Excel dosyası algılandı. Kolon tespiti Leica Excel reader tarafında yapılacak.";
                result.IsSupported = true;
                return result;
            }

            if (ext == ".txt" || ext == ".csv")
            {
                result.Format = RasatObservationFileFormat.DelimitedText;
                result.FormatName = "Genel TXT / CSV";
                result.Reason = "TXT/CSV dosyası algılandı. TAB/boşluk ayracı reader tarafında kontrol edilecek.";
                result.IsSupported = true;
                return result;
            }

            // Reached for every other extension, including numbered ones such as ".01", and for
            // names with no extension; only a report that passes the HTML marker test is accepted.
            string unknownText = ReadTextPreview(filePath);
            if (LooksLikeTrimbleHtml(unknownText))
            {
                result.Format = RasatObservationFileFormat.TrimbleHtml;
                result.FormatName = "Trimble HTML";
                result.Reason = "Uzantı farklı olsa da içerik Trimble HTML raporu gibi görünüyor.";
                result.IsSupported = true;
                return result;
            }

            result.Format = RasatObservationFileFormat.Unknown;
            result.FormatName = "Bilinmeyen";
            result.Reason = "Dosya formatı tanınamadı.";
            result.IsSupported = false;
            return result;
        }

        /// <summary>
        /// Works on an uppercased copy so the markers match in any case; "&lt;JOBFILE" must be
        /// present together with at least one product or JobXML marker.
        /// </summary>
        private bool LooksLikeTrimbleJxl(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return false;

            string t = text.ToUpperInvariant();

            return t.Contains("<JOBFILE") &&
                   (t.Contains("TRIMBLE ACCESS") ||
                    t.Contains("PRODUCT=\"TRIMBLE ACCESS\"") ||
                    t.Contains("JOBXML"));
        }

        /// <summary>
        /// All three groups must hold: an HTML or table tag, a vendor or rounds-report title, and
        /// an averaged-rounds or angle heading. For example, a page with "&lt;table", "ISO Rounds
        /// Report" and "Vertical Angles" passes, while one with "&lt;html&gt;" and the vendor name
        /// but no angle or rounds heading fails.
        /// </summary>
        private bool LooksLikeTrimbleHtml(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return false;

            string t = text.ToUpperInvariant();

            bool htmlLike = t.Contains("<HTML") || t.Contains("<TABLE");
            bool trimbleLike = t.Contains("TRIMBLE") || t.Contains("ISO ROUNDS REPORT");
            bool averagedLike = t.Contains("MULTIPLE ROUNDS") ||
                                t.Contains("AVERAGED DATA SETS") ||
                                t.Contains("HORIZONTAL ANGLES") ||
                                t.Contains("VERTICAL ANGLES");

            return htmlLike && trimbleLike && averagedLike;
        }

        /// <summary>
        /// Never throws: any failure ends in "", which both content tests treat as no match.
        /// </summary>
        private string ReadTextPreview(string filePath)
        {
            try
            {
                byte[] bytes;
                // FileShare.ReadWrite lets the file be opened even when another process still
                // holds it open for writing.
                using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // Caps the preview at 200000 bytes, so markers that appear only beyond that
                    // point are not seen; a smaller file is read in full.
                    int count = (int)Math.Min(fs.Length, 200000);
                    bytes = new byte[count];
                    fs.Read(bytes, 0, count);
                }

                // UTF-8 decoding replaces invalid byte sequences instead of throwing, so files in
                // other encodings still give searchable ASCII markers.
                return Encoding.UTF8.GetString(bytes);
            }
            catch
            {
                try
                {
                    // The fallback reads the whole file with the platform default encoding and has
                    // no size cap.
                    return File.ReadAllText(filePath, Encoding.Default);
                }
                catch
                {
                    return "";
                }
            }
        }
    }
}
