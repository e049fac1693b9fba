/*
 * Manages one named RSA decryption key that cannot be exported. It prefers the TPM-backed platform
 * crypto provider and falls back to the software key storage provider. GetOrCreate returns the
 * key's public parts, a hash of them and a SecurityLevel label naming the provider used.
 * DecryptWrappedKey later opens the same named key through that label and unwraps a
 * server-supplied key with OAEP SHA-256.
 */
using System;
using System.Security.Cryptography;

namespace _valmeTia.LicenseV2
{
    /// <summary>
    /// Public part of the plugin-local RSA key pair held by Windows CNG.
    /// Only the public modulus/exponent are exported; the private key is not exportable.
    /// </summary>
    internal sealed class SecureContentPublicKeyInfo
    {
        public string PublicKeyHash { get; set; }
        public string ModulusBase64 { get; set; }
        public string ExponentBase64 { get; set; }
        public string SecurityLevel { get; set; }
    }

    internal static class SecureContentKeyService
    {
        private const string KeyName = "ZENNOREL_NET_SECURE_CONTENT_V1";
        private static readonly CngProvider TpmProvider = new CngProvider("Microsoft Platform Crypto Provider");

        internal static SecureContentPublicKeyInfo GetOrCreate()
        {
            // A TPM provider failure, such as no TPM being present, is kept only to build the
            // combined error message if the software provider fails too.
            Exception tpmError = null;
            try
            {
                return OpenOrCreate(TpmProvider, "TPM_CNG");
            }
            catch (Exception ex)
            {
                tpmError = ex;
            }

            try
            {
                // Explicit fallback marker is preserved in SecurityLevel. It is never called a true TPM key.
                return OpenOrCreate(CngProvider.MicrosoftSoftwareKeyStorageProvider, "SOFTWARE_CNG");
            }
            catch (Exception swError)
            {
                throw new InvalidOperationException("Korumali icerik cihaz anahtari olusturulamadi. TPM: " + (tpmError == null ? "-" : tpmError.Message) + " / Yazilim: " + swError.Message, swError);
            }
        }

        internal static byte[] DecryptWrappedKey(string wrappedKeyBase64, string securityLevel)
        {
            if (string.IsNullOrWhiteSpace(wrappedKeyBase64)) throw new InvalidOperationException("Korumali paket anahtari sunucudan alinmadi.");
            byte[] wrapped;
            try { wrapped = Convert.FromBase64String(wrappedKeyBase64.Trim()); }
            catch (Exception ex) { throw new InvalidOperationException("Korumali paket anahtari gecersiz Base64 formatinda.", ex); }

            // Any label other than TPM_CNG selects the software provider, so callers must pass the
            // SecurityLevel returned by GetOrCreate to reach the key the data was wrapped for.
            CngProvider provider = string.Equals(securityLevel, "TPM_CNG", StringComparison.OrdinalIgnoreCase) ? TpmProvider : CngProvider.MicrosoftSoftwareKeyStorageProvider;
            using (CngKey key = CngKey.Open(KeyName, provider))
            using (RSACng rsa = new RSACng(key))
            {
                return rsa.Decrypt(wrapped, RSAEncryptionPadding.OaepSHA256);
            }
        }

        private static SecureContentPublicKeyInfo OpenOrCreate(CngProvider provider, string securityLevel)
        {
            // The key is created only when none of this name exists in the provider, so later
            // calls reopen the same key and return the same public values.
            if (!CngKey.Exists(KeyName, provider))
            {
                var parameters = new CngKeyCreationParameters
                {
                    Provider = provider,
                    KeyUsage = CngKeyUsages.Decryption,
                    ExportPolicy = CngExportPolicies.None
                };
                // The Length property fixes the modulus at 2048 bits; the creation handle is
                // disposed at once, and the key is reopened below for export.
                parameters.Parameters.Add(new CngProperty("Length", BitConverter.GetBytes(2048), CngPropertyOptions.None));
                using (CngKey.Create(CngAlgorithm.Rsa, KeyName, parameters)) { }
            }

            using (CngKey key = CngKey.Open(KeyName, provider))
            using (RSACng rsa = new RSACng(key))
            {
                // Passing false exports only the public modulus and exponent; the hash input joins
                // their Base64 forms with '|' before HashUtil.Sha256 is applied.
                RSAParameters p = rsa.ExportParameters(false);
                string modulus = Convert.ToBase64String(p.Modulus);
                string exponent = Convert.ToBase64String(p.Exponent);
                return new SecureContentPublicKeyInfo { PublicKeyHash = HashUtil.Sha256(modulus + "|" + exponent), ModulusBase64 = modulus, ExponentBase64 = exponent, SecurityLevel = securityLevel };
            }
        }
    }
}
