/*
 * Registers two AutoCAD commands, 1E1GDRIVE and GDRIVEEXPORT, that pass the same license feature
 * and form factory to OpenIfLicensed and keep no state.
 */
using System.IO.Compression;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Microsoft.Win32;
using LicenseManager = _valmeTia.Class6;

namespace _valmeTia
{
    // Kisa komutlar: GDRIVEEXPORT / 1E1GDRIVE
    public sealed class GoogleDriveTransferCommands
    {
        /// <summary>
        /// Session runs this handler in application context rather than inside one document.
        /// </summary>
        [CommandMethod("1E1GDRIVE", CommandFlags.Modal | CommandFlags.Session)]
        public void OpenGoogleDriveTransfer()
        {
            // A lambda is passed instead of a form instance, so creating the form is left to
            // OpenIfLicensed.
            LicenseManager.OpenIfLicensed(
                LicenseFeature.GoogleDriveTransfer,
                () => new GoogleDriveTransferForm());
        }

        /// <summary>
        /// Same body as 1E1GDRIVE, so a change to the feature or the form must be made in both
        /// commands.
        /// </summary>
        [CommandMethod("GDRIVEEXPORT", CommandFlags.Modal | CommandFlags.Session)]
        public void OpenGoogleDriveTransferAlias()
        {
            LicenseManager.OpenIfLicensed(
                LicenseFeature.GoogleDriveTransfer,
                () => new GoogleDriveTransferForm());
        }
    }
}
