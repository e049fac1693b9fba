/*
 * Stores a table of tunnel ranges (start, end, type per row) as tab-separated text and reads it
 * back. writeSettings writes the DataGridView rows to the file chosen by TunelDataPath.
 * getTunelData reads that file into the raw text tunelData and the flat array filEC; it creates a
 * one-row default file when none exists and falls back to the same defaults on any error. The
 * ESKICALISAN methods are an older pair that use fixed paths and ';' as the separator. The
 * document fields are filled when the object is constructed.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Autodesk.Civil.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace _valmeTia
{
    class TunelDataLoader
    {
        public string tunelData = "";
        /// <summary>
        /// Set to true only after a successful read or file creation, and to false when a read
        /// fails and defaults are used.
        /// </summary>
        public bool uploadStatus = false;
        public List<double> startKMs = new List<double>();
        public List<double> endKMs = new List<double>();
        public List<string> types = new List<string>();


        /// <summary>
        /// These initialisers run at construction, so an instance must be created while a drawing
        /// is active; the Editor line dereferences MdiActiveDocument directly.
        /// </summary>
        CivilDocument CivDoc = Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument;

        Document AcadDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
        Database db = HostApplicationServices.WorkingDatabase;

        /// <summary>
        /// Writes one line per grid row with cells joined by tabs, replacing the whole file. Any
        /// exception is swallowed, so the caller gets no sign of failure.
        /// </summary>
        public void writeSettings(System.Windows.Forms.DataGridView dgv)
        {
            try
            {
                string path = TunelDataPath.GetFilePath();
                string dir = System.IO.Path.GetDirectoryName(path);
                if (!System.IO.Directory.Exists(dir))
                    System.IO.Directory.CreateDirectory(dir);

                using (var sw = new System.IO.StreamWriter(path, false, System.Text.Encoding.UTF8))
                {
                    for (int i = 0; i < dgv.RowCount; i++)
                    {
                        // The grid's placeholder row for new input is not saved.
                        if (dgv.Rows[i].IsNewRow) continue;
                        var cells = new System.Collections.Generic.List<string>();
                        for (int col = 0; col < dgv.ColumnCount; col++)
                        {
                            // Empty cells are written as empty strings, which keeps column
                            // positions. The reader keeps empty fields, so those positions
                            // survive a reload.
                            cells.Add(dgv[col, i].Value?.ToString() ?? "");
                        }
                        sw.WriteLine(string.Join("\t", cells));
                    }
                }
            }
            catch { }
        }

        public string fileTEXT;
        public string[] filEC;
        public string[] sendText;

        public string getTunelData()
        {
            string result;
            try
            {
                // The path is chosen by TunelDataPath, which creates the per-user directory when
                // needed, so writing the default file below has a folder to go into.
                string paydaslarFile = TunelDataPath.GetFilePath();
                if (!System.IO.File.Exists(paydaslarFile))
                {
                    System.IO.File.WriteAllText(paydaslarFile, "0\t10000\tNATM", System.Text.Encoding.UTF8);
                }
                // Example: "0\t100\tNATM\r\n100\t200\tX\r\n" becomes six entries, "0", "100",
                // "NATM", "100", "200" and "X", which readers must take three at a time.
                string content = System.IO.File.ReadAllText(paydaslarFile, System.Text.Encoding.UTF8);
                // Line breaks are turned into tabs and empty cells are kept, so filEC is a
                // flat sequence of start, end and type values with row boundaries gone.
                filEC = content.Replace("\r", "").TrimEnd('\n').Replace("\n", "\t").Split('\t')
                    .ToArray();
                tunelData = content;
                uploadStatus = true;
                result = tunelData;
            }
            catch
            {
                // On any failure the same single-row default is used as for a new file, and
                // uploadStatus reports the failure.
                tunelData = "0\t10000\tNATM";
                filEC = new[] { "0", "10000", "NATM" };
                uploadStatus = false;
                result = tunelData;
            }
            return result;
        }

        /// <summary>
        /// Deletes and recreates a fixed ProgramData file. It stops at RowCount - 1 so that the
        /// last grid row is not written.
        /// </summary>
        public void writeSettingsESKICALISAN(System.Windows.Forms.DataGridView dataGridView2)
        {
            string writepath = @"C:\ProgramData\Autodesk\ApplicationPlugins\1e1TunelData.txt";
            string s = "";
            try
            {
                if (System.IO.File.Exists(writepath))
                {
                    System.IO.File.Delete(writepath);
                }
                using (System.IO.StreamWriter sw = System.IO.File.CreateText(writepath))
                {
                    // Satırlar ve sütunlar arasında dolaştık.
                    try
                    {
                        for (int i = 0; i < dataGridView2.RowCount - 1; i++)
                        {
                            for (int j = 0; j < dataGridView2.ColumnCount; j++)
                            {
                                s = s + (dataGridView2[j, i].Value?.ToString() ?? "");
                                if (j < dataGridView2.ColumnCount - 1)
                                {
                                    s = s + '\t';
                                }
                            }
                            sw.WriteLine(s);
                            s = "";
                        }
                    }
                    catch (NullReferenceException) { }
                }
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// Looks for the ProgramData file first, then the per-user file, and creates the per-user
        /// file with one default row when neither exists.
        /// </summary>
        public string getTunelDataESKICALISAN()
        {
            string writepathSYSTEM = @"C:\ProgramData\Autodesk\ApplicationPlugins\1e1TunelData.txt";
            string myDocuments = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string writepathUSER = Path.Combine(myDocuments, "Autodesk", "ApplicationPlugins", "1e1TunelData.txt");
            string file = null; // Hangi dosyanın kullanılacağını belirlemek için

            try
            {

                // --- SİSTEM (ProgramData) yolunu öncelikli kontrol et ---
                if (File.Exists(writepathSYSTEM))
                {
                    file = writepathSYSTEM;
                }
                else if (File.Exists(writepathUSER))
                {
                    file = writepathUSER;
                }
                else
                {
                    file = writepathUSER; // Tercih edilen yol
                                          // Klasör yoksa oluştur
                    string dir = Path.GetDirectoryName(file);
                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                        Console.WriteLine("Klasör oluşturuldu: " + dir);
                    }
                    // Dosyayı oluştur ve başlangıç değerini yaz
                    File.WriteAllText(file, "0\t10000\tNATM", System.Text.Encoding.UTF8);

                    tunelData = "0   10000   NATM";
                    filEC = new[] { "0", "10000", "NATM" };
                    uploadStatus = true; // Dosya oluşturuldu ve yüklendi
                    Console.WriteLine("Dosya oluşturuldu: " + file);
                    return tunelData;
                }

                // --- Dosyayı oku ---
                string text = File.ReadAllText(file);

                // Satır sonlarını ve tabları ';' ile ayır
                text = text.TrimEnd('\r', '\n').Replace(Environment.NewLine, ";").Replace("\t", ";");

                // Boş hücreleri koruyarak dizi oluştur
                string[] parts = text.Split(';');
                List<string> items = new List<string>();
                foreach (string item in parts)
                {
                    items.Add(item);
                }

                filEC = items.ToArray();
                // tunelData holds the ';'-joined text here, unlike getTunelData, which keeps the
                // file content as read.
                tunelData = text;
                uploadStatus = true;

                Console.WriteLine("Dosya okundu: " + file + " -> " + text);
                return tunelData;
            }
            catch (Exception e)
            {
                Console.WriteLine("Hata oluştu: " + e.Message);
                tunelData = "0   10000   NATM";
                filEC = new[] { "0", "10000", "NATM" };
                uploadStatus = false;
                return tunelData;
            }
        }

        private void yaz(string s)
        {
            // Writes the text to the active drawing's command line as given, without adding a line
            // break.
            ed.WriteMessage(s);
        }

    }
}
