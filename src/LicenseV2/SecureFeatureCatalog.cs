/*
 * Lists the feature ids the entitlement layer recognises. There is one, matched
 * case-insensitively, with null treated as empty.
 */
using System;

namespace _valmeTia.LicenseV2
{
    internal static class SecureFeatureCatalog
    {
        internal const string GeneralRetainingWall = "E1F-DB77AEA2-8330-4B03-8999-4F4B9637298B";

        internal static bool IsKnown(string featureId)
        {
            return string.Equals(featureId ?? string.Empty, GeneralRetainingWall, StringComparison.OrdinalIgnoreCase);
        }
    }
}
