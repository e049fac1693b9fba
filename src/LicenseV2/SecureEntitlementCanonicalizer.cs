/*
 * Builds the exact string an entitlement signature covers: a fixed tag, then every ticket field
 * except the signature, joined by '|'. Text fields are base64 of their UTF-8 bytes, so a '|'
 * inside a value cannot shift field boundaries. Null fields encode as empty, and ticks use the
 * invariant culture. Any change to field order or encoding makes existing signatures fail to
 * verify.
 */
using System;
using System.Globalization;
using System.Text;

namespace _valmeTia.LicenseV2
{
    internal static class SecureEntitlementCanonicalizer
    {
        internal static string Build(SecureEntitlementTicket t)
        {
            if (t == null)
                throw new ArgumentNullException("t");

            return string.Join("|", new[]
            {
                "1E1ENT1",
                B64(t.Version),
                B64(t.FeatureId),
                B64(t.ActivationId),
                B64(t.DevicePublicKeyHash),
                B64(t.AssemblySha256),
                B64(t.AssemblyMvid),
                B64(t.PluginBuild),
                B64(t.TicketId),
                B64(t.Nonce),
                t.IssuedUtcTicks.ToString(CultureInfo.InvariantCulture),
                t.ExpiresUtcTicks.ToString(CultureInfo.InvariantCulture)
            });
        }

        private static string B64(string value)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? string.Empty));
        }
    }
}
