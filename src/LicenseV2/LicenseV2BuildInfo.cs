/*
 * Holds five compile-time string constants. C# copies a const value into each place it is used, so
 * a change takes effect only where the using code is recompiled.
 */
namespace _valmeTia.LicenseV2
{
    internal static class LicenseV2BuildInfo
    {
        public const string ProductVersion = "1.024";
        public const string TelemetryBuild = "1.024-V2P5-KVKK-P2-LIVE-LICENSE-2H";
        public const string PrivacyNoticeVersion = "2026-09-15-P2";
        public const string AnalyticsConsentVersion = "2026-09-15-P2";
        public const string ApiUrl = "http://licensing.example/LicenseV2";
    }
}
