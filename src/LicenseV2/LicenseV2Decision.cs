namespace _valmeTia.LicenseV2
{
    /// <summary>
    /// The V2 server's answer for this machine. An authoritative decision replaces the legacy table;
    /// Rights is the ten-flag string, Bdzmn the start date (yyyy.M.d) and Gn the number of days.
    /// </summary>
    internal sealed class LicenseV2Decision
    {
        public bool Authoritative { get; set; }
        public bool Allow { get; set; }
        public string Rights { get; set; }
        public string Bdzmn { get; set; }
        public string Gn { get; set; }
        public string Info1 { get; set; }
        public string Info2 { get; set; }
        public string Message { get; set; }
    }
}
