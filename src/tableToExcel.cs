/*
 * Asks the user to pick a table and then a file name, writes the text of every cell row by row to
 * that file, and reports the path on the command line. Cells are joined by tabs and each row ends
 * with CR LF, and the file gets the UTF-16 byte order mark. Cancelling either prompt returns null
 * before anything is read or written.
 */
using System.IO;
using System.Text;
using System.Windows.Forms;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace _valmeTia
{
    /// <summary>Writes a drawing table as a tab-separated Unicode (UTF-16) text file that Excel opens with Turkish characters intact.</summary>
    internal class tableToExcel
    {
        public string ExportTableToUnicode()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var options = new PromptEntityOptions("\nExcel'e aktarılacak tabloyu seçin: ");
            options.SetRejectMessage("\nTablo seçilmeli.");
            options.AddAllowedClass(typeof(Table), true);
            PromptEntityResult picked = doc.Editor.GetEntity(options);
            if (picked.Status != PromptStatus.OK) return null;
            string path;
            using (var dialog = new SaveFileDialog { Filter = "Unicode metin (*.txt)|*.txt", FileName = "Tablo.txt" })
            {
                if (dialog.ShowDialog() != DialogResult.OK) return null;
                path = dialog.FileName;
            }
            var sb = new StringBuilder();
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                var table = (Table)tr.GetObject(picked.ObjectId, OpenMode.ForRead);
                for (int r = 0; r < table.Rows.Count; r++)
                {
                    // The tab goes before every cell but the first, so a row with cells A, B and C
                    // becomes A, tab, B, tab, C, with no tab at the end.
                    for (int c = 0; c < table.Columns.Count; c++) sb.Append(c == 0 ? "" : "\t").Append(table.Cells[r, c].TextString);
                    sb.Append("\r\n");
                }
            }
            File.WriteAllText(path, sb.ToString(), Encoding.Unicode);
            doc.Editor.WriteMessage("\nTablo yazıldı: " + path);
            return path;
        }
    }
}
