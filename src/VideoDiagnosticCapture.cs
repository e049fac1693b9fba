/*
 * Keeps a diagnostic log file for the video palette while capture is on. Start creates a log file
 * with a timestamp in its name and switches capture on. Append adds timestamped lines only while
 * capture is on. Snapshot records palette, licence, curriculum, WebView2, open-form and OS state
 * as one line. Sync guards IsActive, LogPath and the file writes, so lines from different threads
 * do not interleave. LogPath keeps the last file name after Stop.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace _valmeTia
{
    /// <summary>
    /// The video diagnostics capture (1E1VIDEOLOG / 1E1VIDEOLOGSTATUS): while it is on, every video debug line
    /// also goes to a log file of its own, and Snapshot writes the palette and WebView2 state into it.
    /// </summary>
    internal static class VideoDiagnosticCapture
    {
        private static readonly object Sync = new object();

        internal static bool IsActive { get; private set; }
        internal static string LogPath { get; private set; } = string.Empty;

        internal static string Start()
        {
            lock (Sync)
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "zennorel.NET", "Logs");
                Directory.CreateDirectory(dir);
                // The name has one-second resolution, so two Starts within the same second share a
                // file and AppendAllText keeps adding to it.
                LogPath = Path.Combine(dir, "VideoDiagnostic_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".log");
                IsActive = true;
            }
            // IsActive is already true here, so the start line and the snapshot land in the new
            // file.
            Append("CAPTURE START");
            Snapshot("START");
            return LogPath;
        }

        internal static string Stop()
        {
            // These are written before IsActive is cleared; in the other order Append would drop
            // them.
            Snapshot("STOP");
            Append("CAPTURE STOP");
            lock (Sync) IsActive = false;
            return LogPath;
        }

        internal static void Snapshot(string label)
        {
            var sb = new StringBuilder("SNAPSHOT " + label);
            sb.Append(" | paletteVisible=").Append(VideoEgitimleriPalette.IsPaletteVisible);
            sb.Append(" | licence=").Append(VideoLisansContext.CurrentTypeText);
            sb.Append(" | admin=").Append(VideoLisansContext.IsCurriculumAdmin);
            // Also records whether the curriculum file exists at snapshot time.
            sb.Append(" | curriculum=").Append(VideoMufredatStore.UserConfigPath).Append(File.Exists(VideoMufredatStore.UserConfigPath) ? " (var)" : " (yok)");
            sb.Append(" | server=").Append(VideoMufredatStore.LastPlaybackStatus ?? string.Empty);
            sb.Append(" | webview2=").Append(typeof(Microsoft.Web.WebView2.WinForms.WebView2).Assembly.GetName().Version);
            sb.Append(" | openForms=").Append(Application.OpenForms.Count);
            sb.Append(" | os=").Append(Environment.OSVersion).Append(Environment.Is64BitProcess ? " x64" : " x86");
            Append(sb.ToString());
        }

        internal static void Append(string message)
        {
            lock (Sync)
            {
                // While capture is off, messages are dropped silently, so callers can log without
                // checking first.
                if (!IsActive) return;
                // The file is opened and closed for each line, and write failures are swallowed,
                // so logging never throws into the caller.
                try { File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " | " + message + Environment.NewLine, Encoding.UTF8); }
                catch { }
            }
        }
    }
}
