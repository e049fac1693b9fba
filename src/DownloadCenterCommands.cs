/*
 * Registers four AutoCAD command names that all open one shared download window. Each calls the
 * same helper, which reuses an already open window when it finds one and otherwise creates and
 * shows a new one.
 */
using Autodesk.AutoCAD.Runtime;

namespace _valmeTia
{
    public sealed class DownloadCenterCommands
    {
        /// <summary>
        /// Session runs the command in application context rather than a document's, so it can open
        /// the window regardless of which drawing is active.
        /// </summary>
        [CommandMethod("DOWNLOADS", CommandFlags.Session)]
        public void OpenDownloads()
        {
            ShowDownloadCenter();
        }

        [CommandMethod("1E1_DOWNLOADS", CommandFlags.Session)]
        public void OpenDownloadsAlias()
        {
            ShowDownloadCenter();
        }

        [CommandMethod("DOWNLOADCENTER", CommandFlags.Session)]
        public void OpenDownloadCenterAlias()
        {
            ShowDownloadCenter();
        }

        [CommandMethod("1E1DOWNLOADCENTER", CommandFlags.Session)]
        public void OpenDownloadCenterSafeAlias()
        {
            ShowDownloadCenter();
        }

        private static void ShowDownloadCenter()
        {
            // The first open DownloadCenterForm found is shown, raised and focused, then the
            // method returns, so repeated commands don't stack copies.
            foreach (System.Windows.Forms.Form openForm in System.Windows.Forms.Application.OpenForms)
            {
                DownloadCenterForm existingForm = openForm as DownloadCenterForm;
                if (existingForm != null)
                {
                    existingForm.Show();
                    existingForm.BringToFront();
                    existingForm.Activate();
                    return;
                }
            }

            DownloadCenterForm form = new DownloadCenterForm();
            // Modeless keeps drawings usable while open; false stops AutoCAD persisting the
            // window's size and position.
            Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(null, form, false);
        }
    }
}
