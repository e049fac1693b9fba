/*
 * Keeps one installed protected package per feature id on local disk. Install copies the encrypted
 * file in and writes a key=value record of the item and ticket fields. TryLoad reads that record
 * back into an InstalledProtectedContent. Both methods derive the folder from the feature id in
 * the same way, so a record is found only under the id it was installed with.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace _valmeTia
{
    /// <summary>One installed protected item: the encrypted payload kept on disk and the ticket that opens it.</summary>
    internal sealed class InstalledProtectedContent
    {
        public string FeatureId { get; set; }
        public string ItemId { get; set; }
        public string Title { get; set; }
        public string Version { get; set; }
        public string ContentRevision { get; set; }
        public string OriginalFileName { get; set; }
        public string PayloadPath { get; set; }
        public DateTime InstalledUtc { get; set; }
        public SecureDownloadTicket Ticket { get; set; }
    }

    /// <summary>
    /// The record of installed protected content, one folder per feature under
    /// %LocalAppData%\zennorel.NET\ProtectedContent: the encrypted payload (content.1e1pkg, still encrypted) and
    /// content.ini (item, revision, ticket). The download center installs into it and reads it back to tell
    /// installed and current items; the runtime rebuilds the shell PKT from it.
    /// </summary>
    internal static class ProtectedContentStore
    {
        private const string PayloadName = "content.1e1pkg";
        private const string RecordName = "content.ini";

        private static string GetFeatureFolder(string featureId)
        {
            // An empty local application data path falls back to the temp path.
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(local)) local = Path.GetTempPath();
            string safe = featureId.Trim();
            // Each invalid file-name character becomes '_', so the id "a/b" is stored in a folder
            // named "a_b".
            foreach (char c in Path.GetInvalidFileNameChars()) safe = safe.Replace(c, '_');
            return Path.Combine(local, "zennorel.NET", "ProtectedContent", safe);
        }

        /// <summary>Copies the payload into the store (the caller deletes its download), then writes the record.</summary>
        internal static void Install(string encryptedPath, SecureDownloadTicket ticket, string featureId, string itemId,
            string title, string version, string fileName, string contentRevision)
        {
            // The arguments are checked before the disk is touched, so a rejected call creates no
            // folder.
            if (string.IsNullOrWhiteSpace(featureId)) throw new ArgumentException("featureId bos olamaz.", "featureId");
            if (ticket == null) throw new ArgumentNullException("ticket");
            if (string.IsNullOrWhiteSpace(encryptedPath) || !File.Exists(encryptedPath))
                throw new FileNotFoundException("Korumalı paket bulunamadı.", encryptedPath);

            string folder = GetFeatureFolder(featureId);
            Directory.CreateDirectory(folder);
            string payload = Path.Combine(folder, PayloadName);
            // The payload is copied to a .tmp name first, and the old payload is deleted and
            // replaced only after that. A failed copy therefore leaves any earlier payload in
            // place.
            File.Copy(encryptedPath, payload + ".tmp", true);
            if (File.Exists(payload)) File.Delete(payload);
            File.Move(payload + ".tmp", payload);

            // Ordinal sorting writes the keys in the same order on every install.
            var values = new SortedDictionary<string, string>(StringComparer.Ordinal)
            {
                { "featureId", featureId }, { "itemId", itemId }, { "title", title }, { "version", version },
                { "contentRevision", contentRevision }, { "fileName", fileName },
                { "installedUtc", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) },
                { "ticket", ticket.Ticket }, { "wrappedKey", ticket.WrappedKeyBase64 }, { "iv", ticket.IvBase64 },
                { "hmac", ticket.HmacBase64 }, { "plainSha256", ticket.PlainSha256 }, { "ticketFileName", ticket.FileName },
                { "expiresUtc", ticket.ExpiresUtc }, { "keySecurityLevel", ticket.KeySecurityLevel },
                { "entitlementTicketId", ticket.EntitlementTicketId }
            };
            var sb = new StringBuilder();
            // Percent-escaping keeps '=' and line breaks out of the values, so the first '=' on
            // each line always separates the key from its value; a null value is written as empty.
            foreach (var kv in values) sb.Append(kv.Key).Append('=').Append(Uri.EscapeDataString(kv.Value ?? string.Empty)).Append('\n');
            // The record is written as UTF-8 without a byte order mark.
            File.WriteAllText(Path.Combine(folder, RecordName), sb.ToString(), new UTF8Encoding(false));
        }

        internal static bool TryLoad(string featureId, out InstalledProtectedContent content, out string reason)
        {
            content = null;
            reason = string.Empty;
            if (string.IsNullOrWhiteSpace(featureId)) { reason = "FeatureId bos."; return false; }
            string folder = GetFeatureFolder(featureId);
            string record = Path.Combine(folder, RecordName);
            string payload = Path.Combine(folder, PayloadName);
            // A missing record or payload returns false with a reason instead of throwing.
            if (!File.Exists(record)) { reason = "Kurulum kaydı yok."; return false; }
            if (!File.Exists(payload)) { reason = "Korumalı paket dosyası eksik."; return false; }

            var v = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string line in File.ReadAllLines(record, Encoding.UTF8))
            {
                // Lines with no '=' or starting with one are skipped, and a repeated key keeps its
                // last value.
                int eq = line.IndexOf('=');
                if (eq > 0) v[line.Substring(0, eq)] = Uri.UnescapeDataString(line.Substring(eq + 1));
            }
            // A missing key reads as an empty string.
            Func<string, string> get = k => v.TryGetValue(k, out string s) ? s : string.Empty;
            // The record's own feature id must match the requested one, ignoring case; this tells
            // apart ids that map to the same sanitized folder name.
            if (!string.Equals(get("featureId"), featureId.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                reason = "Kurulum kaydı başka bir içeriğe ait.";
                return false;
            }
            DateTime installed;
            // The parse result is ignored, so a missing or unparsable time leaves InstalledUtc at
            // DateTime.MinValue.
            DateTime.TryParse(get("installedUtc"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out installed);
            content = new InstalledProtectedContent
            {
                FeatureId = get("featureId"), ItemId = get("itemId"), Title = get("title"), Version = get("version"),
                ContentRevision = get("contentRevision"), OriginalFileName = get("fileName"), PayloadPath = payload,
                InstalledUtc = installed,
                Ticket = new SecureDownloadTicket
                {
                    Ticket = get("ticket"), WrappedKeyBase64 = get("wrappedKey"), IvBase64 = get("iv"), HmacBase64 = get("hmac"),
                    PlainSha256 = get("plainSha256"), FileName = get("ticketFileName"), ExpiresUtc = get("expiresUtc"),
                    KeySecurityLevel = get("keySecurityLevel"), EntitlementTicketId = get("entitlementTicketId")
                }
            };
            return true;
        }
    }
}
