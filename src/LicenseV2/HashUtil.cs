using System;
using System.Security.Cryptography;
using System.Text;

namespace _valmeTia.LicenseV2
{
    internal static class HashUtil
    {
        /// <summary>Uppercase hex SHA-256 of the UTF-8 text, as SecureAssemblyIdentity writes its hash.</summary>
        internal static string Sha256(string text)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty))).Replace("-", string.Empty);
        }
    }
}
