using System;
using System.IO;
using Autodesk.AutoCAD.Runtime;

namespace _valmeTia
{
    /// <summary>The video trainings command (ribbon "1E1VIDEO ") and the video debug log.</summary>
    public sealed class VideoEgitimleriCommands
    {
        [CommandMethod("1E1VIDEO", CommandFlags.Session)]
        public void ShowVideoTrainings()
        {
            // The embedded WebView2 SDK is resolved before the control first touches its types.
            VideoWebView2EmbeddedBootstrap.Register();
            VideoEgitimleriPalette.Show();
        }

        /// <summary>Best effort: the plug-in's debug log, and the capture log while 1E1VIDEOLOG is on.</summary>
        internal static void TryVideoDebugLog(string message)
        {
            try
            {
                _valmeTia.LicenseV2.LicenseV2Client.DebugLog(message);
                VideoDiagnosticCapture.Append(message);
            }
            catch { }
        }
    }

    /// <summary>Video palette settings. AdminMode opens the curriculum editor whatever the licence tier.</summary>
    internal static class VideoEgitimleriAyarlar
    {
        internal static bool AdminMode { get; set; }
    }

    /// <summary>
    /// Shown when the in-Civil player cannot start. Opening the videos in an outside browser is turned off,
    /// so it only tells the user, once per session, on the command line.
    /// </summary>
    internal static class VideoEgitimleriBrowserFallback
    {
        private static bool _shown;

        internal static void Show(string technicalMessage)
        {
            if (_shown) return;
            _shown = true;
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc != null)
                    doc.Editor.WriteMessage("\n[1E1 Video] Civil içi oynatıcı başlatılamadı; harici tarayıcıda açma devre dışıdır. WebView2 Runtime kurulumunu kontrol edin. (" + technicalMessage + ")");
            }
            catch { }
        }
    }
}
