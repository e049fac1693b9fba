namespace _valmeTia
{
    /// <summary>
    /// Licence features opened through Class6 (LicenseManager) by name; the value is the module index in the
    /// rights string. The Drive transfer moves surfaces first, so it stands under the surface module (0).
    /// </summary>
    internal enum LicenseFeature
    {
        GoogleDriveTransfer = 0
    }
}
