/*
 * Decides which video license tier the user has and whether a curriculum category may be watched.
 * The tier comes first from the optional direct code provider set through
 * ConfigureDirectLicenseCodeProvider. If that provider is unset, throws, or returns an
 * unrecognised code, the tier is found instead by matching the session flags against three fixed
 * ten-position patterns. CanWatch and CurrentTypeText both read CurrentType, so each call runs the
 * provider again and nothing is cached.
 */
using System;
using LicenseSession = _valmeTia.Class6;

namespace _valmeTia
{
    internal static class VideoLisansContext
    {
        private static Func<string> _directLicenseCodeProvider;
        /// <summary>
        /// These are compared position by position with the first ten session flags. Standard
        /// differs from Full at indices 5, 7 and 9, and Premium differs from Full only at index 7.
        /// </summary>
        private static readonly bool[] StandardPattern = { true, true, true, true, true, false, true, false, true, false };
        private static readonly bool[] PremiumPattern = { true, true, true, true, true, true, true, false, true, true };
        private static readonly bool[] FullPattern = { true, true, true, true, true, true, true, true, true, true };

        internal static void ConfigureDirectLicenseCodeProvider(Func<string> provider)
        {
            _directLicenseCodeProvider = provider;
        }

        internal static VideoLisansTipi CurrentType
        {
            get
            {
                bool admin;
                VideoLisansTipi directType;
                if (TryResolveDirectCode(out directType, out admin))
                    return directType;
                return ResolveFromCurrentFlags();
            }
        }

        internal static bool IsCurriculumAdmin
        {
            get
            {
                // The admin-mode setting wins even when no provider is configured.
                if (VideoEgitimleriAyarlar.AdminMode)
                    return true;

                bool admin;
                VideoLisansTipi directType;
                if (TryResolveDirectCode(out directType, out admin))
                    return admin;

                return false;
            }
        }

        internal static bool CanWatch(VideoMufredatKategori category)
        {
            if (category == null || !category.Aktif)
                return false;
            // Admins may watch every active category whatever its tier permissions are, but an
            // inactive category stays blocked even for them.
            if (IsCurriculumAdmin)
                return true;

            switch (CurrentType)
            {
                case VideoLisansTipi.Standart: return category.IzinStandart;
                case VideoLisansTipi.Premium: return category.IzinPremium;
                case VideoLisansTipi.Full: return category.IzinFull;
                // An unknown tier can watch nothing.
                default: return false;
            }
        }

        internal static string CurrentTypeText
        {
            get
            {
                switch (CurrentType)
                {
                    case VideoLisansTipi.Standart: return "Standart (S)";
                    case VideoLisansTipi.Premium: return "Premium (P)";
                    case VideoLisansTipi.Full: return "Full (F)";
                    default: return "Bilinmiyor";
                }
            }
        }

        /// <summary>
        /// Trims the code and compares it case-insensitively, so " p " gives Premium and "A" gives
        /// Full plus admin. A null code becomes empty and falls to default, returning false so
        /// callers fall back to the session flags. A throwing provider is treated the same way.
        /// </summary>
        private static bool TryResolveDirectCode(out VideoLisansTipi type, out bool admin)
        {
            type = VideoLisansTipi.Bilinmiyor;
            admin = false;

            var provider = _directLicenseCodeProvider;
            if (provider == null)
                return false;

            string code;
            try { code = provider(); }
            catch { return false; }

            switch ((code ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "S":
                    type = VideoLisansTipi.Standart;
                    return true;
                case "P":
                    type = VideoLisansTipi.Premium;
                    return true;
                case "F":
                    type = VideoLisansTipi.Full;
                    return true;
                case "A":
                    type = VideoLisansTipi.Full;
                    admin = true;
                    return true;
                default:
                    return false;
            }
        }

        private static VideoLisansTipi ResolveFromCurrentFlags()
        {
            // Requires a valid session and at least ten flags; any flags beyond the tenth are
            // ignored.
            if (!(LicenseSession.SessionOk && LicenseSession.Flags != null) || LicenseSession.Flags.Length < 10)
                return VideoLisansTipi.Bilinmiyor;
            // The three patterns differ from one another, so at most one can match. Any other
            // combination, for example all false, yields Bilinmiyor.
            if (Matches(LicenseSession.Flags, StandardPattern)) return VideoLisansTipi.Standart;
            if (Matches(LicenseSession.Flags, PremiumPattern)) return VideoLisansTipi.Premium;
            if (Matches(LicenseSession.Flags, FullPattern)) return VideoLisansTipi.Full;
            return VideoLisansTipi.Bilinmiyor;
        }

        private static bool Matches(bool[] actual, bool[] expected)
        {
            // Only the first expected.Length entries of actual are compared, and an actual array
            // shorter than expected never matches.
            if (actual == null || expected == null || actual.Length < expected.Length)
                return false;
            for (int i = 0; i < expected.Length; i++)
                if (actual[i] != expected[i]) return false;
            return true;
        }
    }
}
