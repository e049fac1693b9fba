/*
 * Keeps licensing and privacy-consent flags in a key=value text file under the user's roaming
 * application data folder. Load builds a fresh instance from that file, or returns defaults when
 * it is missing. It then drops analytics consent unless both the notice and the consent carry the
 * current version string. Save writes every field back in the same format, and the two IsCurrent
 * checks apply the same version rule to an instance already in memory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace _valmeTia.LicenseV2
{
    internal sealed class LicenseV2State
    {
        public string PrivacyVersion { get; set; }
        public bool NoticeAccepted { get; set; }
        public bool AnalyticsConsent { get; set; }
        public string AnalyticsConsentVersion { get; set; }
        public string ActivationId { get; set; }
        public bool V2Locked { get; set; }
        public DateTime LastPrivacyPromptUtc { get; set; }

        /// <summary>
        /// Creates the folder on every read, so callers can write to the returned path without
        /// preparing it; the file itself is not created here.
        /// </summary>
        public static string StatePath
        {
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "1E1", "LicenseV2");
                Directory.CreateDirectory(dir);
                return Path.Combine(dir, "state.ini");
            }
        }

        public static LicenseV2State Load()
        {
            var state = new LicenseV2State();
            try
            {
                if (!File.Exists(StatePath)) return state;
                // Keys match case-insensitively, and a later duplicate line overwrites an earlier
                // one.
                var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (string line in File.ReadAllLines(StatePath, Encoding.UTF8))
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    int idx = line.IndexOf('=');
                    // Skips lines with no '=' or with a leading '=' (an empty key); only the first
                    // '=' splits, so "ActivationId=a=b" yields the value "a=b".
                    if (idx <= 0) continue;
                    string key = line.Substring(0, idx).Trim();
                    string value = line.Substring(idx + 1).Trim();
                    dict[key] = value;
                }
                string v;
                if (dict.TryGetValue("PrivacyVersion", out v)) state.PrivacyVersion = v;
                if (dict.TryGetValue("NoticeAccepted", out v)) state.NoticeAccepted = ParseBool(v);
                if (dict.TryGetValue("AnalyticsConsent", out v)) state.AnalyticsConsent = ParseBool(v);
                if (dict.TryGetValue("AnalyticsConsentVersion", out v)) state.AnalyticsConsentVersion = v;
                if (dict.TryGetValue("ActivationId", out v)) state.ActivationId = v;
                if (dict.TryGetValue("V2Locked", out v)) state.V2Locked = ParseBool(v);
                if (dict.TryGetValue("LastPrivacyPromptUtc", out v))
                {
                    DateTime dt;
                    // RoundtripKind reads back the "o" format that Save writes and keeps the UTC
                    // kind; an unparsable value leaves the default DateTime.
                    if (DateTime.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out dt)) state.LastPrivacyPromptUtc = dt;
                }
                // Consent tied to an outdated notice or consent version is not carried forward.
                // For example, NoticeAccepted=1 with the current PrivacyVersion but an empty
                // AnalyticsConsentVersion yields AnalyticsConsent false; the other fields are kept
                // as read.
                bool noticeCurrent = state.NoticeAccepted && string.Equals(state.PrivacyVersion ?? string.Empty, "2026-09-15-P2", StringComparison.OrdinalIgnoreCase);
                bool analyticsCurrent = state.AnalyticsConsent && noticeCurrent && string.Equals(state.AnalyticsConsentVersion ?? string.Empty, "2026-09-15-P2", StringComparison.OrdinalIgnoreCase);
                if (!noticeCurrent || !analyticsCurrent) state.AnalyticsConsent = false;
            }
            catch { state.AnalyticsConsent = false; }
            // If reading or parsing throws, fields set before the failure remain, but analytics
            // consent is forced off.
            return state;
        }

        /// <summary>
        /// Writes all seven keys, with nulls as empty values and booleans as 1/0, and replaces the
        /// file; any failure is swallowed, so callers get no signal that nothing was saved.
        /// </summary>
        public void Save()
        {
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("PrivacyVersion=" + (PrivacyVersion ?? string.Empty));
                sb.AppendLine("NoticeAccepted=" + (NoticeAccepted ? "1" : "0"));
                sb.AppendLine("AnalyticsConsent=" + (AnalyticsConsent ? "1" : "0"));
                sb.AppendLine("AnalyticsConsentVersion=" + (AnalyticsConsentVersion ?? string.Empty));
                sb.AppendLine("ActivationId=" + (ActivationId ?? string.Empty));
                sb.AppendLine("V2Locked=" + (V2Locked ? "1" : "0"));
                sb.AppendLine("LastPrivacyPromptUtc=" + LastPrivacyPromptUtc.ToString("o", CultureInfo.InvariantCulture));
                File.WriteAllText(StatePath, sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }

        public bool IsCurrentNoticeAccepted()
        {
            return NoticeAccepted && string.Equals(PrivacyVersion ?? string.Empty, "2026-09-15-P2", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Applies the same rule Load uses before returning, against the same literal, so both
        /// places must change together.
        /// </summary>
        public bool IsCurrentAnalyticsConsent()
        {
            return AnalyticsConsent && IsCurrentNoticeAccepted() && string.Equals(AnalyticsConsentVersion ?? string.Empty, "2026-09-15-P2", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Accepts "1", "true" or "yes" (the last two in any case, with surrounding spaces
        /// ignored); anything else, including "0", "no" or empty, is false.
        /// </summary>
        private static bool ParseBool(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            string v = value.Trim();
            return string.Equals(v, "1", StringComparison.Ordinal) || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase) || string.Equals(v, "yes", StringComparison.OrdinalIgnoreCase);
        }
    }
}
