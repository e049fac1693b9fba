/*
 * Finds the JXL or HTML companion file of a Trimble JOB file by scanning the JOB's folder and
 * scoring each .jxl, .htm and .html file in it. Resolve first checks that the JOB exists and
 * carries the General Survey Journal header. It then collects printable ASCII runs from the JOB's
 * leading bytes to use as identity hints. Each candidate is scored by its file name, by the job or
 * project name read from inside it, and by whether that name occurs among the JOB's strings. Only
 * a single highest-scoring candidate is accepted, and every failure, including a tie, is reported
 * through the result's Error text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace _valmeTia.RasatModulu.Services
{
    /// <summary>
    /// Trimble Access JOB dosyalari proprietary ikili formatta olabilir.
    /// Bu nedenle ayni isin JXL/XML veya ISO Rounds HTML raporu eş dosya olarak aranir.
    ///
    /// JOB dosyasi adi, JOB icindeki proje kimligi veya aralarindaki Windows kopya eki farkindan
    /// en guvenli ayni-is JXL/HTML eslesmesi bulunur. Belirsiz veya dusuk guvenli eslestirmede Error doldurulur.
    /// </summary>
    public class RasatTrimbleJobSidecarResolveResult
    {
        public string JobFilePath { get; set; }
        public string ResolvedFilePath { get; set; }
        /// <summary>
        /// Stays Unknown on every failure path, which also keeps Success false.
        /// </summary>
        public RasatObservationFileFormat ResolvedFormat { get; set; }
        public string JobIdentity { get; set; }
        public string ResolvedIdentity { get; set; }
        /// <summary>
        /// Holds the Turkish description of the rule that produced the winning candidate's score,
        /// copied from the candidate.
        /// </summary>
        public string Strategy { get; set; }
        public string Error { get; set; }
        /// <summary>
        /// Non-fatal notes for the caller; Resolve adds one when the chosen companion is an HTML
        /// report instead of a JXL.
        /// </summary>
        public List<string> Warnings { get; set; }

        /// <summary>
        /// Every string starts empty rather than null, so callers and Success can test with
        /// IsNullOrWhiteSpace alone.
        /// </summary>
        public RasatTrimbleJobSidecarResolveResult()
        {
            JobFilePath = "";
            ResolvedFilePath = "";
            ResolvedFormat = RasatObservationFileFormat.Unknown;
            JobIdentity = "";
            ResolvedIdentity = "";
            Strategy = "";
            Error = "";
            Warnings = new List<string>();
        }

        /// <summary>
        /// True only when a path was chosen, its format is known and no error was recorded; Resolve
        /// sets Error without setting a path, so any failure leaves this false.
        /// </summary>
        public bool Success
        {
            get { return !string.IsNullOrWhiteSpace(ResolvedFilePath) && ResolvedFormat != RasatObservationFileFormat.Unknown && string.IsNullOrWhiteSpace(Error); }
        }

        /// <summary>
        /// On failure returns the recorded error, or a generic message if none was set; on success
        /// builds a multi-line text with the file name, strategy and the two identities, omitting
        /// identity lines that are blank.
        /// </summary>
        public string GetResolutionText()
        {
            if (!Success)
                return string.IsNullOrWhiteSpace(Error) ? "Trimble JOB eş dosyası çözülemedi." : Error;

            string text = "Trimble JOB eş kaynak: " + Path.GetFileName(ResolvedFilePath) + Environment.NewLine +
                          "Çözüm yöntemi: " + (string.IsNullOrWhiteSpace(Strategy) ? "-" : Strategy);

            if (!string.IsNullOrWhiteSpace(JobIdentity))
                text += Environment.NewLine + "JOB kimliği: " + JobIdentity;

            if (!string.IsNullOrWhiteSpace(ResolvedIdentity))
                text += Environment.NewLine + "Eş dosya kimliği: " + ResolvedIdentity;

            return text;
        }
    }

    /// <summary>
    /// Stateless; each Resolve call rescans the folder and rereads every candidate file.
    /// </summary>
    public class RasatTrimbleJobSidecarResolver
    {
        /// <summary>
        /// One scored companion file; Score 0 means no matching rule applied and the file is
        /// discarded.
        /// </summary>
        private sealed class Candidate
        {
            public string Path;
            public RasatObservationFileFormat Format;
            public string Identity;
            public int Score;
            public string Strategy;
        }

        /// <summary>
        /// Checks run in a fixed order: blank path, missing file, JOB header, then the containing
        /// folder; the first failing check sets Error and returns at once.
        /// </summary>
        public RasatTrimbleJobSidecarResolveResult Resolve(string jobFilePath)
        {
            RasatTrimbleJobSidecarResolveResult result = new RasatTrimbleJobSidecarResolveResult();
            result.JobFilePath = jobFilePath ?? "";

            if (string.IsNullOrWhiteSpace(jobFilePath))
            {
                result.Error = "Trimble JOB dosya yolu boş.";
                return result;
            }

            if (!File.Exists(jobFilePath))
            {
                result.Error = "Trimble JOB dosyası bulunamadı: " + jobFilePath;
                return result;
            }

            // Guards against a file that merely has a .JOB extension; only the first 512 bytes are
            // inspected.
            if (!LooksLikeTrimbleGeneralSurveyJob(jobFilePath))
            {
                result.Error = "Dosya .JOB uzantılı fakat 'Trimble General Survey Journal' başlığı doğrulanamadı.";
                return result;
            }

            string folder = Path.GetDirectoryName(jobFilePath);
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            {
                result.Error = "Trimble JOB eş dosyalarının aranacağı klasör bulunamadı.";
                return result;
            }

            // The selected name is kept both as is and with any trailing "(n)" copy marker
            // removed, so "Site A (2)" is also compared as "Site A".
            string selectedBase = Path.GetFileNameWithoutExtension(jobFilePath) ?? "";
            string normalizedSelectedBase = NormalizeCopySuffix(selectedBase);

            // JOB binary icindeki stringlerde proje kimligi bazen ASCII olarak gorunur.
            // Sadece yardimci kimlik ipucu olarak okunur; duzgun XML/HTML parse varken icerik onceliklidir.
            HashSet<string> jobStrings = ReadPrintableStrings(jobFilePath, 2 * 1024 * 1024);
            // Empty when neither form of the JOB's file name, nor any string that normalizes to
            // it, is found in the JOB bytes.
            result.JobIdentity = FindLikelyJobIdentity(jobStrings, selectedBase, normalizedSelectedBase);

            string[] files;
            try
            {
                // Only the JOB's own folder is listed, not subfolders; a listing error ends the
                // resolve with its message.
                files = Directory.GetFiles(folder);
            }
            catch (Exception ex)
            {
                result.Error = "Trimble JOB eş dosyaları taranamadı: " + ex.Message;
                return result;
            }

            List<Candidate> candidates = new List<Candidate>();
            foreach (string file in files)
            {
                // Extension matching is case-insensitive because the extension is lowered first;
                // every other extension is skipped.
                string ext = (Path.GetExtension(file) ?? "").ToLowerInvariant();
                RasatObservationFileFormat format;

                if (ext == ".jxl") format = RasatObservationFileFormat.TrimbleJxl;
                else if (ext == ".htm" || ext == ".html") format = RasatObservationFileFormat.TrimbleHtml;
                else continue;

                // A file that cannot be parsed, or lacks the expected root or Project cell, yields
                // an empty identity and can then score only by file name.
                string identity = format == RasatObservationFileFormat.TrimbleJxl
                    ? TryReadJxlJobName(file)
                    : TryReadHtmlProjectName(file);

                Candidate candidate = ScoreCandidate(file, format, identity, selectedBase, normalizedSelectedBase, jobStrings);
                // Files that match no name or identity rule are dropped here, so an empty list
                // means nothing in the folder relates to this JOB.
                if (candidate.Score > 0)
                    candidates.Add(candidate);
            }

            if (candidates.Count == 0)
            {
                result.Error = BuildNotFoundError(jobFilePath);
                return result;
            }

            // Ayni isimli JXL ve HTML varsa JXL tercih edilir; farkli adli fakat gercek proje kimligi eslesen dosyayi da bulabilir.
            var ordered = candidates
                .OrderByDescending(x => x.Score)
                .ThenBy(x => x.Format == RasatObservationFileFormat.TrimbleJxl ? 0 : 1)
                .ThenBy(x => x.Path, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Sorting is by score, then JXL before HTML, then path; because a JXL already carries
            // +20 from scoring, a same-name JXL (1020) outranks a same-name HTML (1000).
            Candidate best = ordered[0];
            // A winner below 600 is treated the same as finding no candidate.
            if (best.Score < 600)
            {
                result.Error = BuildNotFoundError(jobFilePath);
                return result;
            }

            // A tie is refused instead of picking one, e.g. "Job7.htm" and "Job7.html" both score
            // 1000 against "Job7.JOB", so both names are listed in the error.
            var tied = ordered.Where(x => x.Score == best.Score).ToList();
            if (tied.Count > 1)
            {
                string names = string.Join(", ", tied.Select(x => Path.GetFileName(x.Path)).Distinct().ToArray());
                result.Error = "Trimble JOB için birden fazla eşdeğer JXL/HTML adayı bulundu. Yanlış dosya seçilmemesi için otomatik import durduruldu." +
                               Environment.NewLine + "Adaylar: " + names;
                return result;
            }

            result.ResolvedFilePath = best.Path;
            result.ResolvedFormat = best.Format;
            result.ResolvedIdentity = best.Identity ?? "";
            result.Strategy = best.Strategy ?? "";

            // The format check is made after acceptance so a successful HTML result still tells
            // the caller its data is limited.
            if (best.Format == RasatObservationFileFormat.TrimbleHtml)
            {
                result.Warnings.Add("JOB için JXL bulunamadı; Trimble HTML eş dosyası kullanılıyor. Ham Face1/Face2 verileri HTML raporunun içerdiği ölçülerle sınırlıdır.");
            }

            return result;
        }

        /// <summary>
        /// Reads at most the first 512 bytes as ASCII and searches them case-insensitively for the
        /// header text; an unreadable, empty or missing file gives false.
        /// </summary>
        public static bool LooksLikeTrimbleGeneralSurveyJob(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                return false;

            try
            {
                // FileShare.ReadWrite lets the header be read while another program has the file
                // open for writing.
                byte[] buffer = new byte[512];
                int read;
                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    read = fs.Read(buffer, 0, buffer.Length);

                if (read <= 0) return false;
                string s = Encoding.ASCII.GetString(buffer, 0, read);
                return s.IndexOf("Trimble General Survey Journal", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Name rules give 1000 for an exact base-name match and 900 for a match after copy-marker
        /// removal; identity rules can lift the score to 850, 800 or 750 but never lower it, and
        /// Strategy changes only when the score is raised. A JXL with any positive score then gets
        /// +20, e.g. "Site A (2).JOB" against "Site A.jxl" gives 900 + 20 = 920.
        /// </summary>
        private Candidate ScoreCandidate(string path, RasatObservationFileFormat format, string identity, string selectedBase, string normalizedSelectedBase, HashSet<string> jobStrings)
        {
            Candidate c = new Candidate();
            c.Path = path;
            c.Format = format;
            c.Identity = identity == null ? "" : identity.Trim();
            c.Score = 0;
            c.Strategy = "";

            string candidateBase = Path.GetFileNameWithoutExtension(path) ?? "";
            string candidateNormalized = NormalizeCopySuffix(candidateBase);

            // Compared without extensions and case-insensitively, so "site a.JXL" matches "Site
            // A.JOB".
            if (string.Equals(candidateBase, selectedBase, StringComparison.OrdinalIgnoreCase))
            {
                c.Score = 1000;
                c.Strategy = "aynı dosya adı";
            }
            else if (!string.IsNullOrWhiteSpace(normalizedSelectedBase) && string.Equals(candidateNormalized, normalizedSelectedBase, StringComparison.OrdinalIgnoreCase))
            {
                c.Score = 900;
                c.Strategy = "Windows kopya eki normalize edilmiş aynı dosya adı";
            }

            // Identity checks use the name read from inside the candidate, so a differently named
            // file can still qualify when its job or project name matches.
            if (!string.IsNullOrWhiteSpace(c.Identity))
            {
                if (string.Equals(c.Identity, selectedBase, StringComparison.OrdinalIgnoreCase))
                {
                    if (c.Score < 850) { c.Score = 850; c.Strategy = "JXL jobName / HTML Project = JOB dosya adı"; }
                }
                else if (!string.IsNullOrWhiteSpace(normalizedSelectedBase) && string.Equals(NormalizeCopySuffix(c.Identity), normalizedSelectedBase, StringComparison.OrdinalIgnoreCase))
                {
                    if (c.Score < 800) { c.Score = 800; c.Strategy = "JXL jobName / HTML Project = normalize edilmiş JOB adı"; }
                }

                // JOB icinde bu kimlik varsa ayni JOB'a ait olma ihtimali tam dosya adi esitliginden daha guclu degilse de cok zayif kalmaz.
                if (ContainsIgnoreCase(jobStrings, c.Identity) && c.Score < 750)
                {
                    c.Score = 750;
                    c.Strategy = "JOB binary içindeki proje kimliği = JXL jobName / HTML Project";
                }
            }

            // Ayni skorda JXL daha kullanisli: gercek round/HA/VA/face ayiriminin cogu JXL XML iceriginden gelir.
            if (c.Score > 0 && format == RasatObservationFileFormat.TrimbleJxl)
                c.Score += 20;

            return c;
        }

        /// <summary>
        /// Shared by the empty-candidate case and the below-threshold case so both give the same
        /// message.
        /// </summary>
        private static string BuildNotFoundError(string jobFilePath)
        {
            return "Trimble JOB dosyası ikili/proprietary formattadır. Güvenli import için aynı işe ait .JXL veya Trimble ISO Rounds .HTM/.HTML eş dosyası bulunamadı." +
                   Environment.NewLine +
                   "JOB: " + Path.GetFileName(jobFilePath) +
                   Environment.NewLine +
                   "Eşleştirme aynı ad, '(1)' gibi Windows kopya eki ve JOB içindeki proje kimliği üzerinden denendi.";
        }

        /// <summary>
        /// Returns the root JOBFile element's jobName attribute, matched case-insensitively; any
        /// load or XML error, or a different root, gives an empty string.
        /// </summary>
        private static string TryReadJxlJobName(string path)
        {
            try
            {
                XDocument doc = XDocument.Load(path, LoadOptions.None);
                XElement root = doc.Root;
                if (root == null || !string.Equals(root.Name.LocalName, "JOBFile", StringComparison.OrdinalIgnoreCase))
                    return "";

                XAttribute attr = root.Attributes().FirstOrDefault(x => string.Equals(x.Name.LocalName, "jobName", StringComparison.OrdinalIgnoreCase));
                return attr == null ? "" : (attr.Value ?? "").Trim();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Takes the first table row whose header cell is "Project", strips inner tags and decodes
        /// entities, so
        /// "&lt;th&gt;Project&lt;/th&gt;&lt;td&gt;&lt;b&gt;A&amp;amp;B&lt;/b&gt;&lt;/td&gt;" yields
        /// "A&amp;B"; any read error gives an empty string.
        /// </summary>
        private static string TryReadHtmlProjectName(string path)
        {
            try
            {
                string html = File.ReadAllText(path);
                Match m = Regex.Match(html, @"<th[^>]*>\s*Project\s*</th>\s*<td[^>]*>(.*?)</td>",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline);

                if (!m.Success) return "";

                string value = Regex.Replace(m.Groups[1].Value, "<[^>]+>", "");
                value = WebUtility.HtmlDecode(value);
                return value == null ? "" : value.Trim();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Splits the file's leading bytes into runs of printable ASCII and keeps each run of 4 to
        /// 200 characters in a case-insensitive set; any read error returns whatever was collected
        /// so far, often an empty set.
        /// </summary>
        private static HashSet<string> ReadPrintableStrings(string path, int maxBytes)
        {
            HashSet<string> values = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                byte[] data;
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // The read length is the smaller of the file length and max(4096, maxBytes),
                    // so with 2 MB requested a 500 KB JOB is read whole.
                    int size = (int)Math.Min(fs.Length, Math.Max(4096, maxBytes));
                    data = new byte[size];
                    int read = fs.Read(data, 0, size);
                    // A single Read may return fewer bytes than asked, so the buffer is shrunk to
                    // avoid scanning unfilled zero bytes.
                    if (read < size) Array.Resize(ref data, read);
                }

                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < data.Length; i++)
                {
                    byte b = data[i];
                    // Bytes 32 to 126 are printable ASCII; any other byte ends the current run and
                    // flushes it to the set.
                    if (b >= 32 && b <= 126)
                    {
                        sb.Append((char)b);
                    }
                    else
                    {
                        AddPrintable(values, sb);
                        sb.Length = 0;
                    }
                }
                // Flushes the run that reaches the end of the buffer, which the loop never
                // terminates itself.
                AddPrintable(values, sb);
            }
            catch
            {
                // Binary ipucu okunamazsa eş dosya seçimi yalnızca dosya adı ve eş dosya içeriğiyle sürer.
            }

            return values;
        }

        /// <summary>
        /// Runs shorter than 4 characters are ignored before trimming; after trimming, the length
        /// must still be 4 to 200.
        /// </summary>
        private static void AddPrintable(HashSet<string> values, StringBuilder sb)
        {
            if (sb == null || sb.Length < 4) return;
            string s = sb.ToString().Trim();
            if (s.Length >= 4 && s.Length <= 200) values.Add(s);
        }

        /// <summary>
        /// Tries the exact file name, then the copy-marker-free name, then the first enumerated
        /// string that normalizes to that name; HashSet order is not defined, so with several such
        /// strings the one returned is arbitrary.
        /// </summary>
        private static string FindLikelyJobIdentity(HashSet<string> jobStrings, string selectedBase, string normalizedSelectedBase)
        {
            if (ContainsIgnoreCase(jobStrings, selectedBase)) return selectedBase;
            if (ContainsIgnoreCase(jobStrings, normalizedSelectedBase)) return normalizedSelectedBase;
            if (jobStrings == null) return "";

            foreach (string s in jobStrings)
            {
                if (string.IsNullOrWhiteSpace(s)) continue;
                if (string.Equals(NormalizeCopySuffix(s), normalizedSelectedBase, StringComparison.OrdinalIgnoreCase))
                    return s;
            }

            return "";
        }

        /// <summary>
        /// The set is case-insensitive, so lookup ignores case; the probe text is trimmed first,
        /// and blank text or a null set gives false.
        /// </summary>
        private static bool ContainsIgnoreCase(HashSet<string> values, string text)
        {
            return values != null && !string.IsNullOrWhiteSpace(text) && values.Contains(text.Trim());
        }

        /// <summary>
        /// Removes one trailing "(digits)" group with the spaces around it, so "Site A (2)" becomes
        /// "Site A"; a name with no such group only gets trimmed.
        /// </summary>
        private static string NormalizeCopySuffix(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "";

            // Windows kopyalama eki: "Face10011(1).JOB" -> "Face10011"
            return Regex.Replace(value.Trim(), @"\s*\(\d+\)\s*$", "").Trim();
        }
    }
}
