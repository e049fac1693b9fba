/*
 * Keeps one modeless culvert manager form for the session. Opening it hides the calling form, and
 * a second open only restores the existing window. Closing it clears the shared reference and
 * restores the hidden caller. Nothing happens when the access check fails.
 */
using System.Windows.Forms;
using _valmeTia.MenfezModulu.Services;
using _valmeTia.MenfezModulu.UI;
using CulvertModuleAccessService = _valmeTia.Class6;

namespace _valmeTia.MenfezModulu.Integration
{
    public static class MenfezModuleLauncher
    {
        private static MenfezYonetimForm _manager;
        private static Form _returnOwner;

        public static void OpenManager(Form returnOwner = null)
        {
            if (!CulvertModuleAccessService.CanOpen(5)) return;

            if (returnOwner != null && !returnOwner.IsDisposed)
            {
                _returnOwner = returnOwner;
                returnOwner.Hide();
            }

            // The caller is hidden above and becomes the form restored on close even when the
            // manager was already open.
            if (_manager != null && !_manager.IsDisposed)
            {
                CulvertFormHostService.Restore(_manager);
                return;
            }

            _manager = new MenfezYonetimForm();
            _manager.FormClosed += Manager_FormClosed;
            CulvertFormHostService.ShowModeless(_manager);
        }

        public static void RestoreManager()
        {
            if (_manager != null && !_manager.IsDisposed) CulvertFormHostService.Restore(_manager);
        }

        private static void Manager_FormClosed(object sender, FormClosedEventArgs e)
        {
            _manager = null;
            var owner = _returnOwner;
            _returnOwner = null;
            if (owner != null && !owner.IsDisposed) CulvertFormHostService.Restore(owner);
        }
    }
}
