/*
 * Fetches a licence-gated content catalog and downloads its files over HTTPS form posts. Every
 * request carries the live activation and session identifiers from LicenseV2Runtime and tries the
 * endpoints in ApiUrls in order. LoadCatalog parses a line-based key=value reply into
 * DownloadCenterItem objects. Protected items take two calls in order: GetSecureTicket trades an
 * entitlement proof and content key for a ticket, then DownloadSecurePayload fetches the payload
 * with that ticket. Plain items go straight through DownloadFile. Redirects are followed by hand,
 * and only to the two HTTPS hosts that ResolveRedirectUrl allows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Text;
using System.Text.RegularExpressions;
using _valmeTia.LicenseV2;

namespace _valmeTia
{
    internal static class DownloadCenterApiClient
    {
        /// <summary>
        /// Built once when the type is first used. Its order sets which endpoint each request tries
        /// first. The loops in PostText, DownloadFile and DownloadSecurePayload fall back to the
        /// next entry only on the failures they catch.
        /// </summary>
        private static readonly string[] ApiUrls = BuildApiUrls();

        // The content catalog treats civil year 2024 as 2025; other years pass through unchanged.
        private static int ContentCatalogCivilYear
        {
            // Every request posts this value as civilYear, and LoadCatalog logs it next to the
            // real year.
            get
            {
                int civilYear = CommercialClientPolicy.CurrentCivilYear;
                return civilYear == 2024 ? 2025 : civilYear;
            }
        }

        // Candidate download-center endpoints, in order, without duplicates.
        private static string[] BuildApiUrls()
        {
            var urls = new List<string>();
            // The match ignores case, so two spellings of one URL differing only in letter case
            // keep just the first one added.
            Action<string> addUrl = delegate(string url)
            {
                if (string.IsNullOrWhiteSpace(url)) return;
                if (!urls.Any(x => string.Equals(x, url, StringComparison.OrdinalIgnoreCase)))
                    urls.Add(url);
            };

            // Any UriFormatException from the literal is swallowed, so the fixed entries below are
            // still added and the array is never empty.
            try
            {
                Uri uri = new Uri("http://contentcenter.example/LicenseV2");
                // Switching the scheme to https and setting Port to -1 drops any explicit port, so
                // the authority becomes the plain https host. The URL built here matches the first
                // fixed entry, so de-duplication leaves two entries in all.
                UriBuilder secureUri = new UriBuilder(uri) { Scheme = Uri.UriSchemeHttps, Port = -1 };
                string authority = secureUri.Uri.GetLeftPart(UriPartial.Authority).TrimEnd('/');
                addUrl(authority + "/DownloadCenterApi.aspx");
            }
            catch
            {
                // Public fallback
            }

            addUrl("https://contentcenter.example/DownloadCenterApi.aspx");
            addUrl("https://www.contentcenter.example/DownloadCenterApi.aspx");

            return urls.ToArray();
        }

        /// <summary>
        /// Counts the server does not report stay at -1 for catalog, eligible and available, and at
        /// 0 for locked-gift and missing-file. Throws before any network call when there is no live
        /// session, and after parsing when the reply has no ok=1 line.
        /// </summary>
        internal static List<DownloadCenterItem> LoadCatalog(
            out string edition,
            out bool isLifetime,
            out int catalogCount,
            out int eligibleCount,
            out int availableCount,
            out int lockedGiftCount,
            out int missingFileCount)
        {
            edition = string.Empty;
            isLifetime = false;
            catalogCount = -1;
            eligibleCount = -1;
            availableCount = -1;
            lockedGiftCount = 0;
            missingFileCount = 0;

            string activationId;
            string sessionId;
            if (!LicenseV2Runtime.TryGetLiveSessionIdentifiers(out activationId, out sessionId))
                throw new InvalidOperationException("Canlı lisans oturumu bulunamadı. Lisans doğrulaması yenileniyor olabilir.");

            string response = PostText(new Dictionary<string, string>
            {
                { "action", "catalog" },
                { "activationId", activationId },
                { "sessionId", sessionId },
                { "civilYear", ContentCatalogCivilYear.ToString(CultureInfo.InvariantCulture) }
            });

            List<DownloadCenterItem> items = new List<DownloadCenterItem>();
            // Removing carriage returns lets CRLF and LF replies split the same way. A null
            // response becomes one empty line, so it fails only through the ok=1 check below.
            string[] lines = (response ?? string.Empty).Replace("\r", string.Empty).Split('\n');
            // Lines may come in any order. Items parsed before the ok=1 line are kept, but the
            // whole result is thrown away if that line never appears.
            bool okSeen = false;
            foreach (string raw in lines)
            {
                string line = raw == null ? string.Empty : raw.Trim();
                if (line.Length == 0) continue;
                if (string.Equals(line, "ok=1", StringComparison.OrdinalIgnoreCase))
                {
                    okSeen = true;
                    continue;
                }
                if (line.StartsWith("edition=", StringComparison.OrdinalIgnoreCase))
                {
                    edition = Decode(line.Substring("edition=".Length));
                    continue;
                }
                if (line.StartsWith("isLifetime=", StringComparison.OrdinalIgnoreCase))
                {
                    string value = Decode(line.Substring("isLifetime=".Length));
                    isLifetime = value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                // Each TryReadCount call assigns its out value even when the prefix does not
                // match, so it reads into a local and only the matching counter is set. A line
                // that matches a prefix but has no parsable number is still consumed here and
                // never reaches the item check.
                int countValue;
                if (TryReadCount(line, "catalogCount=", out countValue)) { catalogCount = countValue; continue; }
                if (TryReadCount(line, "eligibleCount=", out countValue)) { eligibleCount = countValue; continue; }
                if (TryReadCount(line, "availableCount=", out countValue)) { availableCount = countValue; continue; }
                if (TryReadCount(line, "lockedGiftCount=", out countValue)) { lockedGiftCount = countValue; continue; }
                if (TryReadCount(line, "missingFileCount=", out countValue)) { missingFileCount = countValue; continue; }
                // Any other unknown line is skipped silently, so extra keys from the server do no
                // harm.
                if (!line.StartsWith("item=", StringComparison.OrdinalIgnoreCase)) continue;

                string payload = line.Substring("item=".Length);
                // Fields are tab-separated and each is percent-decoded on its own: 0 id, 1
                // category, 2 title, 3 description, 4 version, 5 file name, 6 size, 7 updated.
                // Fields 8 to 16 are optional and take defaults when absent.
                string[] parts = payload.Split('\t');
                // A row with fewer than eight fields is dropped without an error and is not
                // counted in items.
                if (parts.Length < 8) continue;

                long size = 0;
                // An empty or non-numeric size leaves 0. The download progress code then relies
                // only on the HTTP Content-Length.
                long.TryParse(Decode(parts[6]), out size);
                string category = DownloadCenterCategoryCatalog.Canonicalize(Decode(parts[1]));
                string title = Decode(parts[2]);
                string description = Decode(parts[3]);
                string fileName = Decode(parts[5]);
                string updated = Decode(parts[7]);
                string flags = parts.Length > 8 ? Decode(parts[8]) : string.Empty;
                string installMode = parts.Length > 9 ? Decode(parts[9]) : string.Empty;
                string featureId = parts.Length > 10 ? Decode(parts[10]) : string.Empty;
                // Older rows without this field default to "ready". An explicit blank value is
                // turned into "ready" as well when the item is built.
                string accessState = parts.Length > 11 ? Decode(parts[11]) : "ready";
                string accessMessage = parts.Length > 12 ? Decode(parts[12]) : string.Empty;
                string contentRevision = parts.Length > 13 ? Decode(parts[13]) : string.Empty;
                int minCivil3D = 0;
                int maxCivil3D = 0;
                // Missing or unparsable bounds stay 0. The parse uses the invariant culture,
                // unlike the size and count parses.
                if (parts.Length > 14) int.TryParse(Decode(parts[14]), NumberStyles.Integer, CultureInfo.InvariantCulture, out minCivil3D);
                if (parts.Length > 15) int.TryParse(Decode(parts[15]), NumberStyles.Integer, CultureInfo.InvariantCulture, out maxCivil3D);
                string packageKind = parts.Length > 16 ? Decode(parts[16]) : string.Empty;

                string version = Decode(parts[4]);
                // For example, a blank version with file name "Pack_v2.3.zip" becomes "V2.3"
                // through InferVersion.
                if (string.IsNullOrWhiteSpace(version))
                    version = InferVersion(fileName);

                items.Add(new DownloadCenterItem
                {
                    Id = Decode(parts[0]),
                    Category = category,
                    Title = title,
                    Description = CleanGiftMarkers(description),
                    Version = version,
                    FileName = fileName,
                    FileSize = size,
                    Updated = updated,
                    Flags = flags,
                    InstallMode = installMode,
                    FeatureId = featureId,
                    IsGift = IsGiftItem(category, title, description, flags),
                    IsNew = IsRecentlyUpdated(updated),
                    IsProtected = IsProtectedItem(flags, installMode),
                    AccessState = string.IsNullOrWhiteSpace(accessState) ? "ready" : accessState,
                    AccessMessage = accessMessage,
                    ContentRevision = contentRevision,
                    MinCivil3D = minCivil3D,
                    MaxCivil3D = maxCivil3D,
                    PackageKind = packageKind
                });
            }

            if (!okSeen)
            {
                string sample = GetResponseSample(response);
                throw new InvalidOperationException("İndirme merkezi sunucusu geçerli katalog yanıtı vermedi." +
                    (sample.Length == 0 ? string.Empty : " Yanıt: " + sample));
            }

            // When the server omits availableCount, the number of parsed rows stands in for it.
            // catalogCount and eligibleCount keep -1.
            if (availableCount < 0) availableCount = items.Count;
            // Logging sits in its own empty catch, so a logging failure cannot lose an already
            // parsed catalog.
            try
            {
                LicenseV2Client.DebugLog(
                    "DOWNLOAD CENTER CATALOG | edition=" + edition +
                    " | civilActual=" + CommercialClientPolicy.CurrentCivilYear.ToString(CultureInfo.InvariantCulture) +
                    " | civilCatalog=" + ContentCatalogCivilYear.ToString(CultureInfo.InvariantCulture) +
                    " | catalog=" + catalogCount.ToString() +
                    " | eligible=" + eligibleCount.ToString() +
                    " | available=" + availableCount.ToString() +
                    " | parsed=" + items.Count.ToString());
            }
            catch { }
            return items;
        }


        /// <summary>
        /// The category, title and description arguments play no part in the result. Only flags is
        /// tested.
        /// </summary>
        private static bool IsGiftItem(string category, string title, string description, string flags)
        {
            // Hediye etiketleri yalniz flags alaninda taşinir. Ayar renk profilleri gibi teknik
            // katalog turleri, aciklama icindeki alakasiz "hediye" kelimelerinden ötürü gift damgasi almaz.
            string flagText = flags ?? string.Empty;
            // "gift" must stand alone, bounded by the start or end of the text, whitespace, a
            // comma, semicolon or pipe, or a square bracket. So "protected,gift" and "[gift]"
            // match, while "gifted" does not.
            return System.Text.RegularExpressions.Regex.IsMatch(
                flagText,
                @"(?i)(?:^|[\s,;|\[])(?:gift)(?:$|[\s,;|\]])",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        }

        private static bool IsProtectedItem(string flags, string installMode)
        {
            // Joining both fields with a space lets a marker in either one count. For example,
            // empty flags with installMode "secure" gives " secure", which matches.
            string flagText = (flags ?? string.Empty) + " " + (installMode ?? string.Empty);
            // The accepted tokens are protected, secure, device-bound and secure-pkt, with a dash,
            // underscore, space or nothing as separator, in any letter case. Brackets are not
            // separators here, so "[secure]" does not match.
            return System.Text.RegularExpressions.Regex.IsMatch(
                flagText,
                @"(?i)(?:^|[\s,;|])(?:protected|secure|device[-_ ]?bound|secure[-_ ]?pkt)(?:$|[\s,;|])",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        }

        private static string CleanGiftMarkers(string description)
        {
            string text = description ?? string.Empty;
            // Only whole bracketed markers are removed, in any letter case. For example, "[Gift]
            // Color set" becomes "Color set" after the trim, while a bare "gift" word stays.
            text = System.Text.RegularExpressions.Regex.Replace(text, @"(?i)\[(?:gift|hediye|lifetime[-_ ]?gift|perpetual[-_ ]?gift)\]", string.Empty, System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            return text.Trim();
        }

        /// <summary>
        /// Feeds DownloadCenterItem.IsNew.
        /// </summary>
        private static bool IsRecentlyUpdated(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            DateTime parsed;
            string[] formats = new string[] { "dd.MM.yyyy", "d.M.yyyy", "yyyy-MM-dd", "yyyy.MM.dd", "dd/MM/yyyy", "d/M/yyyy" };
            // The fixed formats are tried first with the invariant culture. The lenient parse with
            // the current culture is only a fallback, so a day-first value such as 05.03 is not
            // read month-first.
            bool ok = DateTime.TryParseExact(value.Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out parsed);
            if (!ok) ok = DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out parsed);
            if (!ok) return false;
            double days = DateTime.Today.Subtract(parsed.Date).TotalDays;
            // The window is 0 to 30 days inclusive, counted from the local date. A date 30 days
            // ago counts as new, 31 days ago does not, and a future date gives a negative count
            // and is never new.
            return days >= 0 && days <= 30;
        }

        private static string InferVersion(string fileName)
        {
            // Only the name without its extension is searched, so ".zip" cannot be read as part of
            // a version.
            string stem = Path.GetFileNameWithoutExtension(fileName ?? string.Empty);
            if (string.IsNullOrWhiteSpace(stem)) return string.Empty;
            // The version needs two to four dot-separated numbers. It must follow the start of the
            // name, an underscore, dash or whitespace (an optional v may come in between), and be
            // followed by the end of the name or one of those separators. "Tool-1.4.2" gives
            // "V1.4.2", while "Tool_v3" and "Tool12.0" give nothing.
            Match m = Regex.Match(stem, @"(?i)(?:^|[_\-\s])v?(\d+(?:\.\d+){1,3})(?=$|[_\-\s])", RegexOptions.CultureInvariant);
            return m.Success ? "V" + m.Groups[1].Value : string.Empty;
        }

        private static bool TryReadCount(string line, string prefix, out int value)
        {
            // A prefix match with an unparsable number still returns true with -1. LoadCatalog
            // then sets that counter to -1, even for the locked-gift and missing-file counters
            // that otherwise default to 0.
            value = -1;
            if (string.IsNullOrWhiteSpace(line) || string.IsNullOrWhiteSpace(prefix)) return false;
            if (!line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
            int parsed;
            if (int.TryParse(Decode(line.Substring(prefix.Length)), out parsed)) value = parsed;
            return true;
        }

        private static string GetResponseSample(string response)
        {
            // Line breaks are flattened so the sample fits inside a one-line message.
            string sample = (response ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
            // A 300-character body is cut to 220 characters plus "...", 223 in all.
            if (sample.Length > 220) sample = sample.Substring(0, 220) + "...";
            return sample;
        }

        /// <summary>
        /// The returned ticket is what DownloadSecurePayload needs. Its Ticket, WrappedKeyBase64,
        /// IvBase64 and HmacBase64 are all non-blank on return.
        /// </summary>
        internal static SecureDownloadTicket GetSecureTicket(
            DownloadCenterItem item,
            SecureContentPublicKeyInfo keyInfo,
            SecureEntitlementProof entitlementProof)
        {
            if (item == null) throw new ArgumentNullException("item");
            if (keyInfo == null) throw new ArgumentNullException("keyInfo");
            if (entitlementProof == null) throw new ArgumentNullException("entitlementProof");
            string proofNotes;
            // The proof is checked locally against the item's FeatureId before any session lookup
            // or network traffic. A rejected proof throws, and its notes appear in the message.
            if (!SecureEntitlementService.ValidateProof(entitlementProof, item.FeatureId, out proofNotes))
                throw new InvalidOperationException("Korumali icerik entitlement kaniti gecersiz. [" + proofNotes + "]");
            string activationId;
            string sessionId;
            if (!LicenseV2Runtime.TryGetLiveSessionIdentifiers(out activationId, out sessionId))
                throw new InvalidOperationException("Korumalı içerik için canlı lisans oturumu gerekiyor.");

            Dictionary<string, string> values = new Dictionary<string, string>
            {
                { "action", "secureTicket" },
                { "activationId", activationId },
                { "sessionId", sessionId },
                { "itemId", item.Id ?? string.Empty },
                { "featureId", item.FeatureId ?? string.Empty },
                { "entitlementTicketId", entitlementProof.TicketId ?? string.Empty },
                { "entitlementSignature", entitlementProof.Ticket == null ? string.Empty : (entitlementProof.Ticket.SignatureBase64 ?? string.Empty) },
                { "contentPublicKeyHash", keyInfo.PublicKeyHash ?? string.Empty },
                { "contentPublicKeyModulus", keyInfo.ModulusBase64 ?? string.Empty },
                { "contentPublicKeyExponent", keyInfo.ExponentBase64 ?? string.Empty },
                { "contentKeySecurityLevel", keyInfo.SecurityLevel ?? string.Empty },
                { "civilYear", ContentCatalogCivilYear.ToString(CultureInfo.InvariantCulture) }
            };

            string response = PostText(values);
            SecureDownloadTicket ticket = new SecureDownloadTicket();
            bool okSeen = false;
            string[] lines = (response ?? string.Empty).Replace("\r", string.Empty).Split('\n');
            foreach (string rawLine in lines)
            {
                string line = (rawLine ?? string.Empty).Trim();
                if (line.Length == 0) continue;
                // The first prefix that matches claims the line. A key that repeats overwrites the
                // earlier value.
                if (string.Equals(line, "ok=1", StringComparison.OrdinalIgnoreCase)) okSeen = true;
                else if (line.StartsWith("ticket=", StringComparison.OrdinalIgnoreCase)) ticket.Ticket = Decode(line.Substring(7));
                else if (line.StartsWith("wrappedKey=", StringComparison.OrdinalIgnoreCase)) ticket.WrappedKeyBase64 = Decode(line.Substring(11));
                else if (line.StartsWith("iv=", StringComparison.OrdinalIgnoreCase)) ticket.IvBase64 = Decode(line.Substring(3));
                else if (line.StartsWith("hmac=", StringComparison.OrdinalIgnoreCase)) ticket.HmacBase64 = Decode(line.Substring(5));
                else if (line.StartsWith("plainSha256=", StringComparison.OrdinalIgnoreCase)) ticket.PlainSha256 = Decode(line.Substring(12));
                else if (line.StartsWith("fileName=", StringComparison.OrdinalIgnoreCase)) ticket.FileName = Decode(line.Substring(9));
                else if (line.StartsWith("expiresUtc=", StringComparison.OrdinalIgnoreCase)) ticket.ExpiresUtc = Decode(line.Substring(11));
                else if (line.StartsWith("keySecurityLevel=", StringComparison.OrdinalIgnoreCase)) ticket.KeySecurityLevel = Decode(line.Substring(17));
                else if (line.StartsWith("entitlementTicketId=", StringComparison.OrdinalIgnoreCase)) ticket.EntitlementTicketId = Decode(line.Substring(20));
            }

            // Without ok=1 and all four of the ticket, wrapped key, IV and HMAC, the reply is
            // rejected as a whole. Expiry, hash and file name may be absent.
            if (!okSeen || string.IsNullOrWhiteSpace(ticket.Ticket) || string.IsNullOrWhiteSpace(ticket.WrappedKeyBase64) ||
                string.IsNullOrWhiteSpace(ticket.IvBase64) || string.IsNullOrWhiteSpace(ticket.HmacBase64))
            {
                throw new InvalidOperationException("Sunucu korumalı içerik bileti üretmedi. DownloadCenterApi.aspx secureTicket desteği gerekli.");
            }

            if (string.IsNullOrWhiteSpace(ticket.KeySecurityLevel))
                ticket.KeySecurityLevel = keyInfo.SecurityLevel;
            // Missing values on either side compare as empty, so they match only each other. For
            // example, a proof with a ticket id and a reply without entitlementTicketId throws.
            if (!string.Equals(ticket.EntitlementTicketId ?? string.Empty, entitlementProof.TicketId ?? string.Empty, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Korumali paket bileti entitlement biletiyle eslesmiyor.");
            }
            return ticket;
        }

        /// <summary>
        /// Takes the ticket from GetSecureTicket and writes the file through DownloadFileFromUrl.
        /// An HTTP error status ends the call at once. Only transport failures move on to the next
        /// endpoint.
        /// </summary>
        internal static void DownloadSecurePayload(
            DownloadCenterItem item,
            SecureDownloadTicket ticket,
            string destinationPath,
            Action<int> progress)
        {
            if (item == null) throw new ArgumentNullException("item");
            // A ticket without its Ticket string is refused before the session lookup.
            if (ticket == null || string.IsNullOrWhiteSpace(ticket.Ticket)) throw new InvalidOperationException("Korumalı indirme bileti yok.");

            string activationId;
            string sessionId;
            if (!LicenseV2Runtime.TryGetLiveSessionIdentifiers(out activationId, out sessionId))
                throw new InvalidOperationException("Canlı lisans oturumu bulunamadı.");

            Dictionary<string, string> values = new Dictionary<string, string>
            {
                { "action", "downloadSecure" },
                { "activationId", activationId },
                { "sessionId", sessionId },
                { "itemId", item.Id ?? string.Empty },
                { "ticket", ticket.Ticket },
                { "civilYear", ContentCatalogCivilYear.ToString(CultureInfo.InvariantCulture) }
            };

            Exception lastError = null;
            foreach (string apiUrl in ApiUrls)
            {
                try
                {
                    DownloadFileFromUrl(apiUrl, values, item, destinationPath, progress);
                    try { LicenseV2Client.DebugLog("DOWNLOAD CENTER SECURE FILE OK | endpoint=" + apiUrl + " | item=" + (item.Id ?? string.Empty)); }
                    catch { }
                    return;
                }
                catch (DownloadCenterHttpStatusException ex)
                {
                    string body = GetResponseSample(ex.ResponseText);
                    throw new InvalidOperationException(string.IsNullOrWhiteSpace(body) ? "Korumalı indirme sunucusu isteği reddetti (HTTP " + ex.StatusCode.ToString() + ")." : body, ex);
                }
                catch (WebException ex)
                {
                    lastError = ex;
                }
            }
            throw new InvalidOperationException("Korumalı indirme sunucusuna ulaşılamadı." +
                (lastError == null ? string.Empty : " " + lastError.Message), lastError);
        }

        /// <summary>
        /// Same flow and fallback rules as DownloadSecurePayload, but the request carries no ticket
        /// and uses the plain download action.
        /// </summary>
        internal static void DownloadFile(DownloadCenterItem item, string destinationPath, Action<int> progress)
        {
            if (item == null) throw new ArgumentNullException("item");
            string activationId;
            string sessionId;
            if (!LicenseV2Runtime.TryGetLiveSessionIdentifiers(out activationId, out sessionId))
                throw new InvalidOperationException("Canlı lisans oturumu bulunamadı.");

            Dictionary<string, string> values = new Dictionary<string, string>
            {
                { "action", "download" },
                { "activationId", activationId },
                { "sessionId", sessionId },
                { "itemId", item.Id ?? string.Empty },
                { "civilYear", ContentCatalogCivilYear.ToString(CultureInfo.InvariantCulture) }
            };

            Exception lastError = null;
            foreach (string apiUrl in ApiUrls)
            {
                try
                {
                    DownloadFileFromUrl(apiUrl, values, item, destinationPath, progress);
                    try { LicenseV2Client.DebugLog("DOWNLOAD CENTER FILE OK | endpoint=" + apiUrl + " | item=" + (item.Id ?? string.Empty)); }
                    catch { }
                    return;
                }
                catch (DownloadCenterHttpStatusException ex)
                {
                    string body = GetResponseSample(ex.ResponseText);
                    throw new InvalidOperationException(string.IsNullOrWhiteSpace(body) ? "İndirme sunucusu isteği reddetti (HTTP " + ex.StatusCode.ToString() + ")." : body, ex);
                }
                catch (WebException ex)
                {
                    lastError = ex;
                }
            }
            throw new InvalidOperationException("İndirme sunucusuna ulaşılamadı." +
                (lastError == null ? string.Empty : " " + lastError.Message), lastError);
        }

        private static void DownloadFileFromUrl(string apiUrl, Dictionary<string, string> values, DownloadCenterItem item, string destinationPath, Action<int> progress)
        {
            // The form body is encoded once and posted again, unchanged, to every redirect target.
            byte[] payload = Encoding.UTF8.GetBytes(BuildForm(values));
            string url = apiUrl;
            // There are up to six requests: the first one plus five redirects. After that the loop
            // ends and throws the redirect error below.
            for (int redirect = 0; redirect <= 5; redirect++)
            {
                EnsureTls12();
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded; charset=utf-8";
                request.ContentLength = payload.Length;
                request.Timeout = 30000;
                request.ReadWriteTimeout = 30000;
                // Redirects are followed by hand so that each Location passes through
                // ResolveRedirectUrl and the POST body is sent again to it.
                request.AllowAutoRedirect = false;
                request.KeepAlive = false;
                request.UserAgent = "valmeTia-DownloadCenter";

                try
                {
                    using (Stream stream = request.GetRequestStream())
                        stream.Write(payload, 0, payload.Length);

                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    {
                        int statusCode = (int)response.StatusCode;
                        // A 3xx status is handled both here and in the WebException branch, so a
                        // redirect is followed whichever way HttpWebRequest reports it.
                        if (statusCode >= 300 && statusCode < 400)
                        {
                            string location = ResolveRedirectUrl(url, response.Headers[HttpResponseHeader.Location]);
                            if (string.IsNullOrWhiteSpace(location))
                                throw new DownloadCenterHttpStatusException(statusCode, "Sunucu yonlendirme adresi gondermedi.", url);
                            url = location;
                            continue;
                        }
                        // Any 2xx status other than 200, such as 204, is treated as a failure and
                        // carries the response body.
                        if (response.StatusCode != HttpStatusCode.OK)
                            throw new DownloadCenterHttpStatusException(statusCode, ReadResponseText(response), url);

                        using (Stream responseStream = response.GetResponseStream())
                        {
                            // Without a positive Content-Length, the catalog size is used for
                            // progress. If both are unknown, no percentages are reported until the
                            // final 100.
                            long total = response.ContentLength > 0 ? response.ContentLength : item.FileSize;
                            string destinationDir = Path.GetDirectoryName(destinationPath);
                            if (!string.IsNullOrWhiteSpace(destinationDir)) Directory.CreateDirectory(destinationDir);
                            // Data goes to a sibling ".download" file first, so an existing file
                            // at destinationPath stays intact until the download completes.
                            string tempPath = destinationPath + ".download";
                            try
                            {
                                using (FileStream output = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                                {
                                    byte[] buffer = new byte[65536];
                                    long readTotal = 0;
                                    int read;
                                    while ((read = responseStream.Read(buffer, 0, buffer.Length)) > 0)
                                    {
                                        output.Write(buffer, 0, read);
                                        readTotal += read;
                                        if (progress != null && total > 0)
                                        {
                                            // For example, 32768 of 131072 bytes gives 25. The
                                            // clamp keeps the value at 100 when more bytes arrive
                                            // than the catalog size promised.
                                            int percent = (int)Math.Max(0, Math.Min(100, readTotal * 100 / total));
                                            progress(percent);
                                        }
                                    }
                                }
                                // File.Move does not overwrite, so an older copy is deleted first.
                                // The move still fails if destinationPath is locked.
                                if (File.Exists(destinationPath)) File.Delete(destinationPath);
                                File.Move(tempPath, destinationPath);
                                if (progress != null) progress(100);
                                return;
                            }
                            catch
                            {
                                try { if (File.Exists(tempPath)) File.Delete(tempPath); }
                                catch { }
                                throw;
                            }
                        }
                    }
                }
                catch (WebException ex)
                {
                    HttpWebResponse response = ex.Response as HttpWebResponse;
                    // Without a response, the WebException is a transport failure and is rethrown
                    // as it is, so the caller can try its next endpoint.
                    if (response == null) throw;
                    using (response)
                    {
                        int statusCode = (int)response.StatusCode;
                        if (statusCode >= 300 && statusCode < 400)
                        {
                            string location = ResolveRedirectUrl(url, response.Headers[HttpResponseHeader.Location]);
                            if (string.IsNullOrWhiteSpace(location))
                                throw new DownloadCenterHttpStatusException(statusCode, "Sunucu yonlendirme adresi gondermedi.", url);
                            url = location;
                            continue;
                        }
                        throw new DownloadCenterHttpStatusException(statusCode, ReadResponseText(response), url);
                    }
                }
            }
            throw new InvalidOperationException("Indirme sunucusu cok fazla yonlendirme yapti.");
        }

        /// <summary>
        /// Returns the body from the first endpoint that answers 200. A 400, 401 or 403 stops at
        /// once with the server's text. Other statuses and all other exceptions are recorded, and
        /// the next endpoint is tried. If all endpoints fail, every recorded attempt goes into the
        /// error and the debug log.
        /// </summary>
        private static string PostText(Dictionary<string, string> values)
        {
            List<string> attempts = new List<string>();

            foreach (string apiUrl in ApiUrls)
            {
                string finalUrl;
                try
                {
                    string response = PostTextAtUrl(apiUrl, values, out finalUrl);
                    try { LicenseV2Client.DebugLog("DOWNLOAD CENTER API OK | endpoint=" + apiUrl + " | final=" + finalUrl); }
                    catch { }
                    return response;
                }
                catch (DownloadCenterHttpStatusException ex)
                {
                    string body = GetResponseSample(ex.ResponseText);
                    attempts.Add(ex.Endpoint + " -> HTTP " + ex.StatusCode.ToString() + (body.Length == 0 ? string.Empty : " [" + body + "]"));
                    // This differs from DownloadFile, which gives up on any HTTP status. Here a
                    // 404 or 500 still falls through to the next endpoint.
                    if (ex.StatusCode == 400 || ex.StatusCode == 401 || ex.StatusCode == 403)
                    {
                        throw new InvalidOperationException(body.Length == 0
                            ? "İndirme merkezi isteği sunucu tarafından reddedildi (HTTP " + ex.StatusCode.ToString() + ")."
                            : body, ex);
                    }
                }
                catch (WebException ex)
                {
                    attempts.Add(apiUrl + " -> " + ex.Status.ToString() + ": " + ex.Message);
                }
                catch (Exception ex)
                {
                    // This also catches the too-many-redirects error from PostTextAtUrl, so a
                    // redirect loop on one endpoint moves on to the next.
                    attempts.Add(apiUrl + " -> " + ex.GetType().Name + ": " + ex.Message);
                }
            }

            string detail = attempts.Count == 0 ? string.Empty : "\r\nTanı: " + string.Join(" | ", attempts.ToArray());
            try { LicenseV2Client.DebugLog("DOWNLOAD CENTER API FAILED | " + string.Join(" | ", attempts.ToArray())); }
            catch { }
            throw new InvalidOperationException("İndirme merkezi sunucusuna ulaşılamadı." + detail);
        }

        private static string PostTextAtUrl(string apiUrl, Dictionary<string, string> values, out string finalUrl)
        {
            // finalUrl follows each redirect, so callers see the last address reached even when a
            // later step throws.
            finalUrl = apiUrl ?? string.Empty;
            byte[] payload = Encoding.UTF8.GetBytes(BuildForm(values));
            string url = apiUrl;

            for (int redirect = 0; redirect <= 5; redirect++)
            {
                EnsureTls12();
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded; charset=utf-8";
                request.ContentLength = payload.Length;
                // Text calls use 15-second timeouts, half of the file download timeouts.
                request.Timeout = 15000;
                request.ReadWriteTimeout = 15000;
                request.AllowAutoRedirect = false;
                request.KeepAlive = false;
                request.UserAgent = "valmeTia-DownloadCenter";

                try
                {
                    using (Stream stream = request.GetRequestStream())
                        stream.Write(payload, 0, payload.Length);

                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    {
                        int statusCode = (int)response.StatusCode;
                        if (statusCode >= 300 && statusCode < 400)
                        {
                            string location = ResolveRedirectUrl(url, response.Headers[HttpResponseHeader.Location]);
                            if (string.IsNullOrWhiteSpace(location))
                                throw new DownloadCenterHttpStatusException(statusCode, "Sunucu yonlendirme adresi gondermedi.", url);
                            url = location;
                            finalUrl = url;
                            continue;
                        }

                        string responseText;
                        // The body is read in full before the status check, so a non-200 2xx reply
                        // keeps its text in the exception.
                        using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                            responseText = reader.ReadToEnd();
                        if (response.StatusCode != HttpStatusCode.OK)
                            throw new DownloadCenterHttpStatusException(statusCode, responseText, url);
                        finalUrl = url;
                        return responseText;
                    }
                }
                catch (WebException ex)
                {
                    HttpWebResponse response = ex.Response as HttpWebResponse;
                    if (response == null) throw;
                    using (response)
                    {
                        int statusCode = (int)response.StatusCode;
                        if (statusCode >= 300 && statusCode < 400)
                        {
                            string location = ResolveRedirectUrl(url, response.Headers[HttpResponseHeader.Location]);
                            if (string.IsNullOrWhiteSpace(location))
                                throw new DownloadCenterHttpStatusException(statusCode, "Sunucu yonlendirme adresi gondermedi.", url);
                            url = location;
                            finalUrl = url;
                            continue;
                        }
                        throw new DownloadCenterHttpStatusException(statusCode, ReadResponseText(response), url);
                    }
                }
            }

            throw new InvalidOperationException("İndirme merkezi çok fazla yönlendirme yaptı: " + finalUrl);
        }

        private sealed class DownloadCenterRedirectException : Exception
        {
            public DownloadCenterRedirectException() : base() { }
        }

        /// <summary>
        /// Carries the status, body and endpoint so the callers can decide between stopping and
        /// falling back, and can show the server's own text. Null inputs become empty strings, so
        /// callers use Length without null checks.
        /// </summary>
        private sealed class DownloadCenterHttpStatusException : Exception
        {
            internal int StatusCode { get; private set; }
            internal string ResponseText { get; private set; }
            internal string Endpoint { get; private set; }

            internal DownloadCenterHttpStatusException(int statusCode, string responseText, string endpoint)
                : base("HTTP " + statusCode.ToString() + " @ " + (endpoint ?? string.Empty))
            {
                StatusCode = statusCode;
                ResponseText = responseText ?? string.Empty;
                Endpoint = endpoint ?? string.Empty;
            }
        }

        private static void EnsureTls12()
        {
            // The OR adds TLS 1.2 to whatever protocols are already allowed. This is a
            // process-wide setting, and the call repeats before every request. Platforms that
            // reject the change are ignored.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
            catch { }
        }

        private static string ResolveRedirectUrl(string currentUrl, string location)
        {
            // An empty return means "no usable redirect", and every caller turns that into a
            // status exception. The same happens for a missing header and for a target that is not
            // allowed.
            if (string.IsNullOrWhiteSpace(location)) return string.Empty;
            Uri baseUri;
            if (!Uri.TryCreate(currentUrl, UriKind.Absolute, out baseUri)) return string.Empty;
            Uri next;
            // A relative Location is resolved against the current URL. For example, "/dl?id=1"
            // keeps the current scheme and host and replaces the path and query.
            if (!Uri.TryCreate(baseUri, location, out next)) return string.Empty;
            // Only HTTPS targets on the two download-center host names are followed. Anything
            // else, including a switch to plain http, ends the redirect chain with an error.
            if (!string.Equals(next.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                return string.Empty;
            string host = (next.Host ?? string.Empty).Trim().ToLowerInvariant();
            if (host != "contentcenter.example" && host != "www.contentcenter.example") return string.Empty;
            return next.AbsoluteUri;
        }

        /// <summary>
        /// Used only to build error messages. It returns a trimmed body, and an empty string on
        /// null or on any read failure, so reporting an error can never throw a second one.
        /// </summary>
        private static string ReadResponseText(HttpWebResponse response)
        {
            try
            {
                if (response == null) return string.Empty;
                using (Stream stream = response.GetResponseStream())
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                    return reader.ReadToEnd().Trim();
            }
            catch { return string.Empty; }
        }

        private static string ReadErrorResponse(WebException ex)
        {
            try
            {
                if (ex == null || ex.Response == null) return string.Empty;
                using (Stream stream = ex.Response.GetResponseStream())
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                    return reader.ReadToEnd().Trim();
            }
            catch { return string.Empty; }
        }

        private static string BuildForm(Dictionary<string, string> values)
        {
            // Keys and values are escaped with RFC 3986 rules and null values are sent as empty.
            // For example, action=catalog and civilYear=2025 give "action=catalog&civilYear=2025",
            // in dictionary order.
            return string.Join("&", values.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value ?? string.Empty)));
        }

        private static string Decode(string value)
        {
            // Percent escapes are decoded, but "+" is left as it is, not turned into a space. If
            // unescaping throws, the raw text is returned, so a bad field never aborts parsing.
            try { return Uri.UnescapeDataString(value ?? string.Empty); }
            catch { return value ?? string.Empty; }
        }

    }
}
