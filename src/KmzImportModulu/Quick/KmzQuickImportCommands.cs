/*
 * Runs a queued KML/KMZ import in the active AutoCAD drawing. It takes a pending job, can parse
 * the source into native TEXT entities, and can pass the vector content to MAPIMPORT through the
 * editor. The job's mode picks the stages: any mode other than MapImportOnly runs the text stage,
 * any mode other than NativeTextOnly runs MAPIMPORT, and Hybrid runs both. Each stage catches its
 * own errors, so a failure in one still lets the other run. Results go to the command line and, in
 * some cases, to an alert dialog. A temporary KML made for MAPIMPORT is deleted in the finally
 * block.
 */
using System;
using System.IO;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;

namespace _valmeTia.KmzImportModulu.Quick
{
    /// <summary>
    /// KML/KMZ hızlı içe aktarma komutları.
    /// </summary>
    public sealed class KmzQuickImportCommands
    {
        /// <summary>
        /// Registered as a modal command that asks the user nothing; all of its input comes from
        /// the pending job.
        /// </summary>
        [CommandMethod("PELNEVIO_KMZ_QUICK_EXEC", CommandFlags.Modal)]
        public void ExecutePendingImport()
        {
            KmzQuickImportJob? job = KmzQuickPendingJob.Take();
            Document? doc = Application.DocumentManager.MdiActiveDocument;

            // With no active document there is no editor to write to, so the command ends without
            // any message.
            if (doc is null)
                return;

            Editor ed = doc.Editor;

            // A missing job or a blank source path ends the command with a notice, before any file
            // is read.
            if (job is null || string.IsNullOrWhiteSpace(job.SourcePath))
            {
                ed.WriteMessage("\n[PELNEVIO KMZ] Bekleyen aktarım bulunamadı.");
                return;
            }

            // These counters and the error fields below hold each stage's outcome, so the summary
            // can be built after both stages have run.
            int createdTextCount = 0;
            int skippedTextCount = 0;

            bool mapImportCompleted = false;

            string? textError = null;
            string? mapImportError = null;

            // Set only when a temporary KML is created, so the finally block deletes generated
            // files and never the user's source.
            string? cleanupPath = null;

            try
            {
                ed.WriteMessage("\n[PELNEVIO KMZ] Hızlı aktarım başlıyor: " + Path.GetFileName(job.SourcePath));

                // 1) Yerel TEXT aktarımı
                if (job.Mode != KmzQuickImportMode.MapImportOnly)
                {
                    // Errors here are kept in textError instead of being thrown, so the MAPIMPORT
                    // stage still runs in Hybrid mode.
                    try
                    {
                        KmzQuickDocument parsed = KmzQuickParser.Parse(job.SourcePath);

                        ed.WriteMessage("\n[PELNEVIO KMZ] Yazı adayları: GroundOverlay=" + parsed.OverlayTexts.Count + " | İkonsuz Point etiketi=" + parsed.PointLabelTexts.Count + " | Toplam=" + parsed.NativeTextCount);
                        KmzQuickTextImportResult textResult = KmzQuickCadImporter.ImportNativeTexts(doc, parsed, job.TextHeightScale);

                        createdTextCount = textResult.CreatedCount;
                        skippedTextCount = textResult.SkippedCount;

                        ed.WriteMessage(
                            "\n[PELNEVIO KMZ] TEXT oluşturuldu: " +
                            createdTextCount +
                            " | GroundOverlay=" + textResult.CreatedOverlayCount +
                            " | İkonsuz Point etiketi=" + textResult.CreatedPointLabelCount +
                            (skippedTextCount > 0 ? " | Atlandı: " + skippedTextCount : ""));
                    }
                    catch (Exception ex)
                    {
                        textError = ex.Message;
                        ed.WriteMessage("\n[PELNEVIO KMZ] TEXT aktarımı çalışmadı: " + ex.Message);
                    }
                }

                // 2) MAPIMPORT vektör aktarımı
                if (job.Mode != KmzQuickImportMode.NativeTextOnly)
                {
                    try
                    {
                        string importPath = job.SourcePath;

                        // In Hybrid mode MAPIMPORT reads a stripped KML without the GroundOverlay
                        // and icon-less point records, which the text stage has already turned
                        // into TEXT.
                        if (job.Mode == KmzQuickImportMode.Hybrid)
                        {
                            cleanupPath = KmzQuickParser.ExtractVectorOnlyKmlToTemporaryFile(job.SourcePath);
                            importPath = cleanupPath;
                            ed.WriteMessage("\n[PELNEVIO KMZ] Hibrit KML hazırlandı: GroundOverlay + ikonsuz text-point kayıtları MAPIMPORT'tan çıkarıldı.");
                        }
                        else
                        {
                            // The extension check ignores case, so "site.KMZ" is passed straight
                            // through, while a source such as "site.zip" has its KML extracted to
                            // a temporary file first.
                            string ext = Path.GetExtension(importPath) ?? string.Empty;

                            if (!ext.Equals(".kml", StringComparison.OrdinalIgnoreCase) &&
                                !ext.Equals(".kmz", StringComparison.OrdinalIgnoreCase))
                            {
                                cleanupPath = KmzQuickParser.ExtractKmlToTemporaryFile(importPath);
                                importPath = cleanupPath;
                            }
                        }

                        ed.WriteMessage("\n[PELNEVIO KMZ] MAPIMPORT vektör aktarımı başlıyor...");
                        ExecuteMapImport(ed, importPath);
                        // Set only when ed.Command returns without throwing.
                        mapImportCompleted = true;
                        ed.WriteMessage("\n[PELNEVIO KMZ] MAPIMPORT tamamlandı.");
                    }
                    catch (Exception ex)
                    {
                        mapImportError = ex.Message;
                        ed.WriteMessage("\n[PELNEVIO KMZ] MAPIMPORT çalışmadı: " + ex.Message);
                    }
                }

                ed.WriteMessage("\n[PELNEVIO KMZ] İşlem tamamlandı.");

                // An alert appears in Hybrid mode only if MAPIMPORT failed or the text stage
                // threw. For example, if 12 texts were created and MAPIMPORT failed, the dialog
                // reports 12 created, MAPIMPORT not completed, and the stored error. In
                // MapImportOnly mode, failures appear only on the command line.
                if (job.Mode == KmzQuickImportMode.Hybrid &&
                   (!mapImportCompleted || textError != null))
                {
                    string message =
                    "Hızlı hibrit aktarım kısmen tamamlandı.\n\n" +
                    "TEXT: " + createdTextCount + " oluşturuldu" +
                    (textError == null ? string.Empty : " (TEXT hatası: " + textError + ")") + "\n" +
                    "MAPIMPORT: " + (mapImportCompleted ? "tamamlandı" : "otomatik tamamlanamadı") + ".";

                    if (!mapImportCompleted)
                    {
                        message +=
                        "\n\nAynı KMZ dosyasını mevcut MAPIMPORT yöntemiyle ayrıca içeri alabilirsiniz.\n" +
                        "Hata: " + (mapImportError ?? "Bilinmiyor");
                    }

                    Application.ShowAlertDialog(message);
                }
                else if (job.Mode == KmzQuickImportMode.NativeTextOnly &&
                         textError != null)
                {
                    Application.ShowAlertDialog(
                        "KMZ TEXT aktarımı tamamlanamadı:\n\n" + textError);
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the per-stage handlers, such as from the editor writes
                // or the alert dialogs.
                ed.WriteMessage("\n[PELNEVIO KMZ] HATA: " + ex.Message);

                Application.ShowAlertDialog(
                    "PELNEVIO KMZ hızlı aktarım hatası:\n\n" + ex.Message);
            }
            finally
            {
                // Runs on success and on failure. A failed delete is ignored, so it cannot hide
                // the import result.
                if (!string.IsNullOrWhiteSpace(cleanupPath))
                {
                    try
                    {
                        if (File.Exists(cleanupPath))
                            File.Delete(cleanupPath);
                    }
                    catch
                    {
                        // Geçici dosya silinemezse yok sayılır.
                    }
                }
            }
        }

        /// <summary>
        /// Drives the command-line form of MAPIMPORT with a fixed sequence of answers: OGCKML
        /// format, the file, all layers, the LL84 coordinate system, then confirmation. The
        /// underscore and dot prefixes select the language-independent name and the built-in
        /// command. Each answer must match the prompt it is aimed at, so a change in the order of
        /// prompts would send answers to the wrong prompts.
        /// </summary>
        private static void ExecuteMapImport(Editor ed, string filePath)
        {
            ed.Command(
                "_.-MAPIMPORT",
                "OGCKML",
                filePath,
                "_No",
                "_Layer",
                "_All",
                "_Coordinate",
                "LL84",
                "_Proceed",
                "_Import",
                "_Yes",
                "_Proceed"
            );
        }
    }
}
