/*
 * Stores one entitlement ticket per feature on disk, encrypted with Windows DPAPI for the current
 * user. Save turns the ticket into key=value lines with base64 values and protects them with
 * entropy from the activation id and device key hash. It writes the result to a file named after
 * HashUtil.Sha256 of the feature id, under the user's application data folder. TryLoad reverses
 * these steps and deletes the file when reading or decrypting fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace _valmeTia.LicenseV2
{
    internal static class SecureEntitlementCache
    {
        /// <summary>
        /// Creates the folder if needed and returns the cache path. Hashing the feature id turns
        /// any id into a valid file name. A null id is hashed as empty, and a blank hash result
        /// falls back to EMPTY.
        /// </summary>
        private static string GetPath(string featureId)
        {
            string baseDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "1E1",
                "SecureEntitlements");

            Directory.CreateDirectory(baseDir);

            string safeName = HashUtil.Sha256(featureId ?? string.Empty);
            if (string.IsNullOrWhiteSpace(safeName))
                safeName = "EMPTY";

            return Path.Combine(baseDir, safeName + ".bin");
        }

        internal static void Save(SecureEntitlementTicket ticket, string activationId, string devicePublicKeyHash)
        {
            if (ticket == null)
                return;

            try
            {
                string plain = Serialize(ticket);
                byte[] plainBytes = Encoding.UTF8.GetBytes(plain);

                // TryLoad must be given the same activation id and device hash. Different values
                // make Unprotect fail, and that load then deletes the file.
                byte[] entropy = BuildEntropy(activationId, devicePublicKeyHash);
                byte[] protectedBytes = ProtectedData.Protect(
                    plainBytes,
                    entropy,
                    DataProtectionScope.CurrentUser);

                File.WriteAllBytes(GetPath(ticket.FeatureId), protectedBytes);
                // Wipes the UTF-8 plaintext buffer once it has been written.
                Array.Clear(plainBytes, 0, plainBytes.Length);
            }
            catch (Exception ex)
            {
                try { LicenseV2Client.DebugLog("SECURE ENT CACHE SAVE FAIL | " + ex.Message); } catch { }
            }
        }

        internal static bool TryLoad(
            string featureId,
            string activationId,
            string devicePublicKeyHash,
            out SecureEntitlementTicket ticket)
        {
            ticket = null;
            // GetPath runs outside the try. A failure while creating the folder therefore reaches
            // the caller instead of returning false.
            string path = GetPath(featureId);

            try
            {
                if (!File.Exists(path))
                    return false;

                byte[] protectedBytes = File.ReadAllBytes(path);
                byte[] entropy = BuildEntropy(activationId, devicePublicKeyHash);
                byte[] plainBytes = ProtectedData.Unprotect(
                    protectedBytes,
                    entropy,
                    DataProtectionScope.CurrentUser);

                string plain = Encoding.UTF8.GetString(plainBytes);
                Array.Clear(plainBytes, 0, plainBytes.Length);

                ticket = Deserialize(plain);
                // If the tick fields are missing or not numeric, Deserialize returns null. This
                // then returns false and leaves the file in place.
                return ticket != null;
            }
            catch (Exception ex)
            {
                try { LicenseV2Client.DebugLog("SECURE ENT CACHE LOAD FAIL | " + ex.Message); } catch { }
                // After a read, decrypt or decode exception, the cached file is removed so that
                // later loads do not hit the same bad file again.
                try
                {
                    if (File.Exists(path))
                        File.Delete(path);
                }
                catch { }

                return false;
            }
        }

        /// <summary>
        /// Deletes the cached ticket for a feature and ignores every error.
        /// </summary>
        internal static void Clear(string featureId)
        {
            try
            {
                string path = GetPath(featureId);
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch { }
        }

        /// <summary>
        /// Hashes a fixed prefix, the activation id and the device hash, joined by '|', into 32
        /// bytes of DPAPI entropy. Null parts count as empty.
        /// </summary>
        private static byte[] BuildEntropy(string activationId, string deviceHash)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return sha.ComputeHash(Encoding.UTF8.GetBytes(
                    "1E1-SECURE-ENT-CACHE-V1|" +
                    (activationId ?? string.Empty) + "|" +
                    (deviceHash ?? string.Empty)));
            }
        }

        /// <summary>
        /// Each text field is stored as base64 of its UTF-8 bytes, so a value containing '=' or a
        /// line break cannot break the line format. Tick counts are written as plain decimal
        /// numbers.
        /// </summary>
        private static string Serialize(SecureEntitlementTicket t)
        {
            var lines = new List<string>
            {
                "Version=" + B64(t.Version),
                "FeatureId=" + B64(t.FeatureId),
                "ActivationId=" + B64(t.ActivationId),
                "DevicePublicKeyHash=" + B64(t.DevicePublicKeyHash),
                "AssemblySha256=" + B64(t.AssemblySha256),
                "AssemblyMvid=" + B64(t.AssemblyMvid),
                "PluginBuild=" + B64(t.PluginBuild),
                "TicketId=" + B64(t.TicketId),
                "Nonce=" + B64(t.Nonce),
                "IssuedUtcTicks=" + t.IssuedUtcTicks.ToString(),
                "ExpiresUtcTicks=" + t.ExpiresUtcTicks.ToString(),
                "SignatureBase64=" + B64(t.SignatureBase64)
            };

            return string.Join("\n", lines.ToArray());
        }

        private static SecureEntitlementTicket Deserialize(string text)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Strips carriage returns and splits on '\n'. Each line splits at its first '=' only,
            // because base64 padding can add more '=' signs. Lines with no key are skipped, keys
            // match case-insensitively, and a later duplicate key overwrites an earlier one.
            foreach (string line in (text ?? string.Empty).Replace("\r", string.Empty).Split('\n'))
            {
                int idx = line.IndexOf('=');
                if (idx <= 0)
                    continue;

                map[line.Substring(0, idx)] = line.Substring(idx + 1);
            }

            long issued;
            long expires;
            if (!long.TryParse(Get(map, "IssuedUtcTicks"), out issued))
                return null;
            if (!long.TryParse(Get(map, "ExpiresUtcTicks"), out expires))
                return null;

            // Missing or malformed text fields become empty strings through Get and UB64, so they
            // do not fail here.
            return new SecureEntitlementTicket
            {
                Version = UB64(Get(map, "Version")),
                FeatureId = UB64(Get(map, "FeatureId")),
                ActivationId = UB64(Get(map, "ActivationId")),
                DevicePublicKeyHash = UB64(Get(map, "DevicePublicKeyHash")),
                AssemblySha256 = UB64(Get(map, "AssemblySha256")),
                AssemblyMvid = UB64(Get(map, "AssemblyMvid")),
                PluginBuild = UB64(Get(map, "PluginBuild")),
                TicketId = UB64(Get(map, "TicketId")),
                Nonce = UB64(Get(map, "Nonce")),
                IssuedUtcTicks = issued,
                ExpiresUtcTicks = expires,
                SignatureBase64 = UB64(Get(map, "SignatureBase64"))
            };
        }

        /// <summary>
        /// Absent keys give an empty string instead of null.
        /// </summary>
        private static string Get(Dictionary<string, string> map, string key)
        {
            string value;
            return map.TryGetValue(key, out value) ? value : string.Empty;
        }

        private static string B64(string value)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? string.Empty));
        }

        /// <summary>
        /// Invalid base64 yields an empty string instead of an exception.
        /// </summary>
        private static string UB64(string value)
        {
            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(value ?? string.Empty));
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
