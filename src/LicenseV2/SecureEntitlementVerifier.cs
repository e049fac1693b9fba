/*
 * Decides whether an entitlement ticket may be used with the given feature, activation, device and
 * assembly. It returns false with a short reason code at the first failed check. The order is:
 * version, identity and build fields, the time window and lifetime, required fields, and last an
 * RSA PKCS#1 SHA-256 signature check. That check covers the canonical string from
 * SecureEntitlementCanonicalizer.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace _valmeTia.LicenseV2
{
    internal static class SecureEntitlementVerifier
    {
        /// <summary>
        /// Issue and expiry may be at most 24 hours apart.
        /// </summary>
        private static readonly TimeSpan MaxTicketLifetime = TimeSpan.FromHours(24);
        /// <summary>
        /// Both time-window checks tolerate a 5-minute clock difference.
        /// </summary>
        private static readonly TimeSpan AllowedClockSkew = TimeSpan.FromMinutes(5);

        // Private RSA key kesinlikle buraya GÖMÜLMEZ.
        private const string PublicModulusBase64 = "tRQiRfdg+FjEWJcxfTOBXbb5TixsTYbf/nJ56xd8NAUY5Wp2diA5OUC2F4ntdafrw/ShftZjYkpjHbRWUN0vgRGQM4/zPwLtxtY8ULCKNT3QOrUEtHCPUppkit8qoV9P7wuupS+MKc4WmhqNGn25RVkt8l1QMAHUYbXQb4AAnOaAYtwyojQtPjXYzwuymWTSSyIthQN4f7scucvxbft/oyMUYT32oWFcq9JJwDu7VB/f0Hbx9MJ8vS6aFOXoG/7caJvEciN7q5adRYSHXr80+pKcf3Bu0umKvfgT82c5uC2rMvBLfn7H7XbyDnx3aYS87brYBrA6AaEE2vCWi3xHL7AkF+uBUets1W0MrewTkluFDTObFzZGcr+1ubczAVD1tdIl8afCRzz8GM5cduTb2IhZH1Dn/9Qo5iHPB2VbbH4PpTbjvyHIbJfnVs/IiH6MHmdWdyDh/Fg27KyEExwT4uNpSI/Jc9icAOtUvuwR5IN4bjBYWfocvh5xPb/iHWg5";
        /// <summary>
        /// Modulus and exponent are base64 byte arrays, imported through RSAParameters.
        /// </summary>
        private const string PublicExponentBase64 = "AQAB";

        internal static bool TryValidate(
            SecureEntitlementTicket ticket,
            string expectedFeatureId,
            string expectedActivationId,
            string expectedDevicePublicKeyHash,
            string expectedAssemblySha256,
            string expectedAssemblyMvid,
            out string reason)
        {
            reason = string.Empty;

            if (ticket == null)
            {
                reason = "ENT_TICKET_NULL";
                return false;
            }

            // Version must match exactly. The other fields go through Eq.
            if (!string.Equals(ticket.Version, "1", StringComparison.Ordinal))
            {
                reason = "ENT_VERSION";
                return false;
            }

            // Compared trimmed and case-insensitively through Eq, with null treated as empty.
            if (!Eq(ticket.FeatureId, expectedFeatureId))
            {
                reason = "ENT_FEATURE_MISMATCH";
                return false;
            }

            if (!Eq(ticket.ActivationId, expectedActivationId))
            {
                reason = "ENT_ACTIVATION_MISMATCH";
                return false;
            }

            if (!Eq(ticket.DevicePublicKeyHash, expectedDevicePublicKeyHash))
            {
                reason = "ENT_DEVICE_MISMATCH";
                return false;
            }

            // Birebir hash. Version/path/comment tek basta farksa calismaz.
            if (!Eq(ticket.AssemblySha256, expectedAssemblySha256))
            {
                reason = "ENT_ASSEMBLY_HASH_MISMATCH";
                return false;
            }

            // Bonus katman: ayni hash varsa MVID de eslesmeli.
            if (!Eq(ticket.AssemblyMvid, expectedAssemblyMvid))
            {
                reason = "ENT_MVID_MISMATCH";
                return false;
            }

            // The build string is fixed in code, so only tickets carrying this exact value pass.
            if (!Eq(ticket.PluginBuild, "1.024-V2P5-KVKK-P2-LIVE-LICENSE-2H"))
            {
                reason = "ENT_BUILD_MISMATCH";
                return false;
            }

            DateTime now = DateTime.UtcNow;
            DateTime issuedUtc = ticket.IssuedUtc;
            DateTime expiresUtc = ticket.ExpiresUtc;

            // MinValue marks ticks that could not be converted. Expiry must also fall strictly
            // after issue.
            if (issuedUtc == DateTime.MinValue || expiresUtc == DateTime.MinValue || expiresUtc <= issuedUtc)
            {
                reason = "ENT_TIME_INVALID";
                return false;
            }

            // Example with now at 12:00: issued 12:04 passes, but issued 12:06 fails.
            if (issuedUtc > now.Add(AllowedClockSkew))
            {
                reason = "ENT_NOT_YET_VALID";
                return false;
            }

            // Example with now at 12:00: expired 11:56 still passes, but expired 11:54 fails.
            if (expiresUtc < now.Subtract(AllowedClockSkew))
            {
                reason = "ENT_EXPIRED";
                return false;
            }

            // Example: issued 00:00 and expiring 00:30 the next day is 24.5 hours, so it fails.
            // Exactly 24 hours passes.
            if (expiresUtc.Subtract(issuedUtc) > MaxTicketLifetime)
            {
                reason = "ENT_LIFETIME_TOO_LONG";
                return false;
            }

            if (string.IsNullOrWhiteSpace(ticket.TicketId) ||
                string.IsNullOrWhiteSpace(ticket.Nonce) ||
                string.IsNullOrWhiteSpace(ticket.SignatureBase64))
            {
                reason = "ENT_REQUIRED_FIELDS";
                return false;
            }

            byte[] signature;
            try
            {
                signature = Convert.FromBase64String(ticket.SignatureBase64);
            }
            catch
            {
                reason = "ENT_SIGNATURE_FORMAT";
                return false;
            }

            // The signed bytes are rebuilt from the ticket's own fields. Changing any covered
            // field, including identity or time values, changes the data and fails verification.
            byte[] data = Encoding.UTF8.GetBytes(SecureEntitlementCanonicalizer.Build(ticket));

            try
            {
                var p = new RSAParameters
                {
                    Modulus = Convert.FromBase64String(PublicModulusBase64),
                    Exponent = Convert.FromBase64String(PublicExponentBase64)
                };

                using (var rsa = new RSACng())
                {
                    rsa.ImportParameters(p);
                    bool ok = rsa.VerifyData(
                        data,
                        signature,
                        HashAlgorithmName.SHA256,
                        RSASignaturePadding.Pkcs1);

                    if (!ok)
                    {
                        reason = "ENT_SIGNATURE_INVALID";
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception during key import or verification becomes a reason that carries the
                // exception type name.
                reason = "ENT_VERIFY_ERROR:" + ex.GetType().Name;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Null counts as empty. Surrounding whitespace and letter case are ignored.
        /// </summary>
        private static bool Eq(string a, string b)
        {
            return string.Equals(
                (a ?? string.Empty).Trim(),
                (b ?? string.Empty).Trim(),
                StringComparison.OrdinalIgnoreCase);
        }
    }
}
