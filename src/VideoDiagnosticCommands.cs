/*
 * Two AutoCAD commands control a static diagnostic capture. One toggles recording on or off and
 * reports the log path. The other writes a status snapshot, but only while recording is active.
 * Both report through a helper that writes to the active document's command line and swallows its
 * own failures.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace _valmeTia
{
    /// <summary>
    /// Geçici tanılama kontrolleri.
    /// Bir hatayı hazırlıklı bir modelde tekrar etmeden önce AutoCAD'de 1E1VIDEOLOG,
    /// ardından 1E1VIDEOLOGSTATUS çalıştırıp logu iletin.
    /// </summary>
    public sealed class VideoDiagnosticCommands
    {
        /// <summary>
        /// Session flag runs the command in application context rather than a single document's
        /// context.
        /// </summary>
        [CommandMethod("1E1VIDEOLOG", CommandFlags.Session)]
        public void Toggle()
        {
            try
            {
                // Capture state lives in VideoDiagnosticCapture, so repeating this one command
                // alternates between start and stop.
                if (VideoDiagnosticCapture.IsActive)
                {
                    var path = VideoDiagnosticCapture.Stop();
                    Print("Tanilama durduruldu. Log: " + path);
                }
                else
                {
                    var path = VideoDiagnosticCapture.Start();
                    Print("Tanilama acildi. Simdi 1E1VIDEO ile hatayi tekrarlayin; sonra 1E1VIDEOLOGSTATUS ve tekrar 1E1VIDEOLOG calistirin.");
                    Print("Log: " + path);
                }
            }
            catch (System.Exception ex)
            {
                // Failures are shown as type and message and are not rethrown to AutoCAD.
                Print("Tanilama komutu hata: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        [CommandMethod("1E1VIDEOLOGSTATUS", CommandFlags.Session)]
        public void Status()
        {
            try
            {
                // A snapshot needs a running capture, so this prints a hint and returns without
                // writing anything.
                if (!VideoDiagnosticCapture.IsActive)
                {
                    Print("Once 1E1VIDEOLOG ile kaydi baslatin.");
                    return;
                }

                VideoDiagnosticCapture.Snapshot("MANUAL_STATUS");
                Print("Video durumu loga yazildi. Log: " + VideoDiagnosticCapture.LogPath);
            }
            catch (System.Exception ex)
            {
                // Komut metni takip eden tanılama kutusunda da hassas yol/path tekrarlarını önler.
                Print("Durum alma hata: " + ex.GetType().Name);
            }
        }

        private static void Print(string message)
        {
            try
            {
                // With no open document the message is silently dropped, and the empty catch keeps
                // Print from throwing inside callers' catch blocks.
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc != null) doc.Editor.WriteMessage("\n[1E1 Video Tani] " + message);
            }
            catch { }
        }
    }
}
