/*
 * Holds the fields of an entitlement ticket, plus the proof object that pairs a ticket with local
 * values. Tick counts convert to UTC DateTime values, which the verifier reads for its time
 * checks.
 */
using System;

namespace _valmeTia.LicenseV2
{
    internal sealed class SecureEntitlementTicket
    {
        public string Version { get; set; }

        public string FeatureId { get; set; }

        public string ActivationId { get; set; }

        public string DevicePublicKeyHash { get; set; }

        public string AssemblySha256 { get; set; }

        public string AssemblyMvid { get; set; }

        public string PluginBuild { get; set; }

        public string TicketId { get; set; }

        public string Nonce { get; set; }

        public long IssuedUtcTicks { get; set; }

        public long ExpiresUtcTicks { get; set; }

        public string SignatureBase64 { get; set; }

        /// <summary>
        /// Ticks outside DateTime's range make the constructor throw, so MinValue is returned
        /// instead. Ticks of exactly 0 also give MinValue, and the verifier rejects both cases.
        /// </summary>
        public DateTime IssuedUtc
        {
            get
            {
                try { return new DateTime(IssuedUtcTicks, DateTimeKind.Utc); }
                catch { return DateTime.MinValue; }
            }
        }

        public DateTime ExpiresUtc
        {
            get
            {
                try { return new DateTime(ExpiresUtcTicks, DateTimeKind.Utc); }
                catch { return DateTime.MinValue; }
            }
        }
    }

    /// <summary>
    /// Pairs a ticket with the local assembly hash, MVID, device key hash and the time those were
    /// validated.
    /// </summary>
    internal sealed class SecureEntitlementProof
    {
        internal SecureEntitlementTicket Ticket { get; set; }

        internal string LocalAssemblySha256 { get; set; }

        internal string LocalAssemblyMvid { get; set; }

        internal string LocalDevicePublicKeyHash { get; set; }

        internal DateTime ValidatedUtc { get; set; }

        /// <summary>
        /// A null ticket and a null id both give an empty string, so callers can compare without
        /// null checks.
        /// </summary>
        internal string TicketId
        {
            get { return Ticket == null ? string.Empty : (Ticket.TicketId ?? string.Empty); }
        }

        internal string FeatureId
        {
            get { return Ticket == null ? string.Empty : (Ticket.FeatureId ?? string.Empty); }
        }
    }
}
