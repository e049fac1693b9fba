using System;
using System.Globalization;
using System.IO;
using _valmeTia.LicenseV2;

namespace _valmeTia
{
    /// <summary>
    /// Opens a downloaded or installed .1e1pkg into the temporary runtime PKT. It checks the entitlement proof,
    /// the ticket and the payload, then unwraps the content key with this device's key
    /// (SecureContentKeyService). The payload cipher itself is the vendor's protected content format and is not
    /// part of this build (README): after the key is unwrapped the package is refused.
    /// </summary>
    internal static class ProtectedPktPackage
    {
        internal static string DecryptToRuntimePkt(string encryptedPath, SecureDownloadTicket ticket, string fileName,
            string featureId, SecureEntitlementProof proof)
        {
            DateTime expires;
            if (ticket != null && !string.IsNullOrWhiteSpace(ticket.ExpiresUtc) &&
                DateTime.TryParse(ticket.ExpiresUtc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out expires) &&
                expires <= DateTime.UtcNow)
                throw new InvalidOperationException("Korumalı indirme biletinin süresi dolmuş.");
            return Open(encryptedPath, ticket, fileName, featureId, proof);
        }

        /// <summary>The installed copy: the download ticket may have expired, the entitlement proof may not.</summary>
        internal static string DecryptInstalledToRuntimePkt(string encryptedPath, SecureDownloadTicket ticket, string fileName,
            string featureId, SecureEntitlementProof proof)
        {
            return Open(encryptedPath, ticket, fileName, featureId, proof);
        }

        private static string Open(string encryptedPath, SecureDownloadTicket ticket, string fileName, string featureId,
            SecureEntitlementProof proof)
        {
            string notes;
            if (!SecureEntitlementService.ValidateProof(proof, featureId, out notes))
                throw new UnauthorizedAccessException("Korumali icerik entitlement kaniti gecersiz. [" + notes + "]");
            if (ticket == null || string.IsNullOrWhiteSpace(ticket.WrappedKeyBase64) || string.IsNullOrWhiteSpace(ticket.IvBase64))
                throw new InvalidOperationException("Korumalı paket bileti eksik.");
            if (!string.Equals(ticket.EntitlementTicketId ?? string.Empty, proof.TicketId, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Korumali paket bileti entitlement biletiyle eslesmiyor.");
            if (string.IsNullOrWhiteSpace(encryptedPath) || !File.Exists(encryptedPath))
                throw new FileNotFoundException("Korumalı paket bulunamadı.", encryptedPath);
            if (!string.Equals(Path.GetExtension(fileName ?? string.Empty), ".pkt", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Korumalı paket bir PKT değil: " + fileName);

            byte[] key = SecureContentKeyService.DecryptWrappedKey(ticket.WrappedKeyBase64, ticket.KeySecurityLevel);
            Array.Clear(key, 0, key.Length);
            throw new NotSupportedException("Korumalı paket biçimi bu derlemede açılamaz.");
        }
    }
}
