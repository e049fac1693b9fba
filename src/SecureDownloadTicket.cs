namespace _valmeTia
{
    /// <summary>
    /// The download center's "secureTicket" answer for one protected item: the wrapped content key, the
    /// payload's IV/HMAC/hash and the entitlement ticket it was issued for (DownloadCenterApiClient.GetSecureTicket).
    /// </summary>
    internal sealed class SecureDownloadTicket
    {
        public string Ticket { get; set; }
        public string WrappedKeyBase64 { get; set; }
        public string IvBase64 { get; set; }
        public string HmacBase64 { get; set; }
        public string PlainSha256 { get; set; }
        public string FileName { get; set; }
        public string ExpiresUtc { get; set; }
        public string KeySecurityLevel { get; set; }
        public string EntitlementTicketId { get; set; }
    }
}
