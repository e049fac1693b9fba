namespace _valmeTia
{
    /// <summary>The band bulk editor's last applied settings, kept for the session.</summary>
    internal static class ProfileBandBulkSettingsStore
    {
        private static ProfileBandBulkRememberedSettings _last = new ProfileBandBulkRememberedSettings();

        internal static void Save(ProfileBandBulkRememberedSettings settings)
        {
            if (settings == null) return;
            settings.HasValue = true;
            _last = settings;
        }
    }
}
