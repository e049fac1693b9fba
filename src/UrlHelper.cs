/*
 * Opens a URL through the operating-system shell so that its default handler launches it. Any
 * launch failure is shown to the user in a message box instead of being thrown.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;


namespace _valmeTia
{
    public static class UrlHelper
    {
        public static void OpenUrl(string url)
        {
            try
            {
                // UseShellExecute lets FileName be a link rather than an executable path.
                var startInfo = new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                };
                Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Bağlantı açılamadı:\n" + ex.Message);
            }
        }
    }

    internal class v
    {
        public v()
        {
        }
    }

}
