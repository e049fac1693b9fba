/*
 * Keeps one cached entitlement proof per feature id and decides on each call whether to reuse it,
 * demand a new one or revalidate it through SecureEntitlementService. A single lock guards lookup
 * in the case-insensitive dictionary, while each state has its own lock, so features are checked
 * independently. The class also builds per-feature folder paths under local application data,
 * using a year from CommercialClientPolicy. It derives SHA-256 fingerprints and guard entropy from
 * ticket fields and reports a summary that counts package folders on disk. Each hashed string
 * starts with a fixed prefix, so changing a prefix changes every derived value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using _valmeTia.LicenseV2;

namespace _valmeTia
{
    /// <summary>
    /// Generic runtime core.
    /// Keeps an independent entitlement state for each protected PKT feature.
    /// </summary>
    internal static class ProtectedFeatureRuntimeCore
    {
        /// <summary>
        /// Reported by GetDiagnosticSummary. GetState adds states without checking this limit.
        /// </summary>
        internal const int MaxFeatureSlots = 64;
        private static readonly object StatesSync = new object();
        /// <summary>
        /// Ids that differ only in letter case share one state.
        /// </summary>
        private static readonly Dictionary<string, FeatureState> States =
            new Dictionary<string, FeatureState>(StringComparer.OrdinalIgnoreCase);

        private sealed class FeatureState
        {
            internal SecureEntitlementProof Proof;
            internal int CallCounter;
            internal readonly object Sync = new object();
            /// <summary>
            /// MinValue makes the first call on a fresh state run a full validation.
            /// </summary>
            internal DateTime NextFullEntitlementCheckUtc = DateTime.MinValue;
        }

        /// <summary>
        /// A state is created on first use and never removed, so an id keeps the same object and
        /// lock for the life of the process.
        /// </summary>
        private static FeatureState GetState(string featureId)
        {
            if (string.IsNullOrWhiteSpace(featureId)) throw new ArgumentException("featureId bos olamaz.", "featureId");
            lock (StatesSync)
            {
                FeatureState state;
                if (!States.TryGetValue(featureId, out state))
                {
                    state = new FeatureState();
                    States[featureId] = state;
                }
                return state;
            }
        }

        /// <summary>
        /// On failure, proof is null and reason holds ENT_FEATURE_EMPTY, "ENT_DEMAND:" plus the
        /// exception message, or the validation reason.
        /// </summary>
        internal static bool TryGetEntitlement(string featureId, out SecureEntitlementProof proof, out string reason)
        {
            proof = null;
            reason = string.Empty;
            if (string.IsNullOrWhiteSpace(featureId)) { reason = "ENT_FEATURE_EMPTY"; return false; }
            FeatureState state = GetState(featureId);
            lock (state.Sync)
            {
                state.CallCounter++;
                DateTime now = DateTime.UtcNow;
                // A new demand is made when no proof is cached or when its ticket expires within
                // one minute. For example, a ticket expiring 30 seconds from now is renewed.
                bool needFullDemand = state.Proof == null ||
                                      state.Proof.Ticket == null ||
                                      state.Proof.Ticket.ExpiresUtc <= now.AddMinutes(1);

                if (needFullDemand)
                {
                    try
                    {
                        // A throw here leaves state.Proof as it was, stale or null, and returns
                        // the exception message as the reason.
                        state.Proof = SecureEntitlementService.Demand(featureId, false);
                        state.NextFullEntitlementCheckUtc = now.AddSeconds(10);
                    }
                    catch (Exception ex)
                    {
                        proof = null;
                        reason = "ENT_DEMAND:" + ex.Message;
                        return false;
                    }
                }

                // Validation runs once the 10-second window has passed, and also on calls 128, 256
                // and so on. Just after a fresh demand it is skipped unless the counter hits a
                // multiple of 128.
                if (now >= state.NextFullEntitlementCheckUtc || (state.CallCounter % 128) == 0)
                {
                    string validateReason;
                    if (!SecureEntitlementService.ValidateProof(state.Proof, featureId, out validateReason))
                    {
                        // Dropping the proof forces the next call to make a full demand.
                        state.Proof = null;
                        proof = null;
                        reason = validateReason;
                        return false;
                    }
                    state.NextFullEntitlementCheckUtc = now.AddSeconds(10);
                }

                proof = state.Proof;
                reason = string.Empty;
                return true;
            }
        }

        /// <summary>
        /// Gives one folder per feature under the Civil year, e.g.
        /// LocalAppData\zennorel.NET\ProtectedRuntime\Packages\Civil2024\&lt;feature&gt;. When the
        /// year is 0 or below, "CivilUnknown" is used.
        /// </summary>
        internal static string GetStableRuntimeRoot(string featureId)
        {
            // An empty id throws ArgumentException here, before any path is built.
            string safe = SanitizeFeatureFolderName(featureId);
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(localAppData)) localAppData = Path.GetTempPath();
            int civilYear = CommercialClientPolicy.CurrentCivilYear;
            string yearFolder = civilYear > 0 ? "Civil" + civilYear.ToString(CultureInfo.InvariantCulture) : "CivilUnknown";
            return Path.Combine(
                localAppData,
                "zennorel.NET",
                "ProtectedRuntime",
                "Packages",
                yearFolder,
                safe);
        }

        /// <summary>
        /// Hashes the feature id, activation id and device key hash, hex-encodes the digest in
        /// upper case and keeps the first 24 of its 64 characters. A missing ticket yields the
        /// literal UNAVAILABLE instead.
        /// </summary>
        internal static string BuildInstallationFingerprint(string featureId, SecureEntitlementProof proof)
        {
            if (proof == null || proof.Ticket == null) return "UNAVAILABLE";
            string activation = proof.Ticket.ActivationId ?? string.Empty;
            string deviceHash = proof.Ticket.DevicePublicKeyHash ?? string.Empty;
            string material = "1E1-INSTALL-FP-V2|" + (featureId ?? string.Empty) + "|" + activation + "|" + deviceHash;
            string hash;
            using (SHA256 sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(material));
                hash = BitConverter.ToString(h).Replace("-", string.Empty).ToUpperInvariant();
            }
            return hash.Length > 24 ? hash.Substring(0, 24) : hash;
        }

        /// <summary>
        /// Returns the full 32-byte digest of the same three values. It uses a different prefix, so
        /// it differs from the fingerprint's hash input.
        /// </summary>
        internal static byte[] BuildGuardEntropy(string featureId, string activationId, string deviceHash)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return sha.ComputeHash(Encoding.UTF8.GetBytes(
                    "1E1-MULTI-FEATURE-GUARD-ENTROPY-V2|" +
                    (featureId ?? string.Empty) + "|" +
                    (activationId ?? string.Empty) + "|" +
                    (deviceHash ?? string.Empty)));
            }
        }

        /// <summary>
        /// The counts are best effort. An IO failure is swallowed and leaves the counts at whatever
        /// was reached.
        /// </summary>
        internal static string GetDiagnosticSummary()
        {
            int stateCount;
            lock (StatesSync)
            {
                stateCount = States.Count;
            }

            int runtimeCount = 0;
            int guardCount = 0;
            try
            {
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (string.IsNullOrWhiteSpace(localAppData)) localAppData = Path.GetTempPath();
                string packages = Path.Combine(localAppData, "zennorel.NET", "ProtectedRuntime", "Packages");
                if (Directory.Exists(packages))
                {
                    // The search runs recursively through every year folder. A folder counts as
                    // installed only if it directly holds a .pkt file, and as guarded only if it
                    // also holds a .guard.dpapi file.
                    string[] dirs = Directory.GetDirectories(packages, "E1F-*", SearchOption.AllDirectories);
                    foreach (string dir in dirs)
                    {
                        try
                        {
                            bool hasPkt = Directory.GetFiles(dir, "*.pkt", SearchOption.TopDirectoryOnly).Length > 0;
                            if (!hasPkt) continue;
                            runtimeCount++;
                            bool hasGuard = Directory.GetFiles(dir, "*.guard.dpapi", SearchOption.TopDirectoryOnly).Length > 0;
                            if (hasGuard) guardCount++;
                        }
                        catch { }
                    }
                }
            }
            catch { }

            return "V3.7B3B FIX2 generic multi-PKT runtime core" + Environment.NewLine +
                "Feature capacity: " + MaxFeatureSlots.ToString() + Environment.NewLine +
                "Installed runtime packages: " + runtimeCount.ToString() + Environment.NewLine +
                "Device-bound guard packages: " + guardCount.ToString() + Environment.NewLine +
                "In-memory entitlement states: " + stateCount.ToString() + Environment.NewLine +
                "Authority: server-signed feature ticket + device binding";
        }

        /// <summary>
        /// Trims the id and replaces invalid file-name characters and both directory separators
        /// with '_'. For example, "A/B" becomes "A_B", so an id always maps to one folder level.
        /// </summary>
        private static string SanitizeFeatureFolderName(string featureId)
        {
            if (string.IsNullOrWhiteSpace(featureId)) throw new ArgumentException("featureId bos olamaz.", "featureId");
            string safe = featureId.Trim();
            foreach (char c in Path.GetInvalidFileNameChars()) safe = safe.Replace(c, '_');
            safe = safe.Replace(Path.DirectorySeparatorChar, '_').Replace(Path.AltDirectorySeparatorChar, '_');
            return safe;
        }
    }
}
