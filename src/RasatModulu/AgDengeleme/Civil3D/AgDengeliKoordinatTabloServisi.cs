/*
 * Builds one AutoCAD table from an adjustment result. It first asks for the insertion point. Then,
 * with the document locked and inside a single transaction, it fills a merged title row, a header
 * row and one row per non-null point, applies alignment and text heights, appends the table to the
 * current space and commits. It returns false without drawing anything when the result has no
 * points, there is no active document, or the pick is cancelled.
 */
using System;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using _valmeTia.RasatModulu.AgDengeleme.Core;

namespace _valmeTia.RasatModulu.AgDengeleme.Civil3D
{
    /// <summary>
    /// Draws the adjusted coordinates as an AutoCAD table at a picked point in the current space:
    /// point, state, adjusted X and Y, their sigmas and the error ellipse semi-axes.
    /// </summary>
    public sealed class AgDengeliKoordinatTabloServisi
    {
        /// <summary>
        /// The project may be null; only its name is used, in the title.
        /// </summary>
        public bool Ciz(AgDengelemeProjesi project, AgDengelemeSonucu result)
        {
            // A list made only of null entries passes this check, and produces a table with just
            // the title and header rows.
            if (result == null || result.Noktalar == null || result.Noktalar.Count == 0) return false;
            Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null) return false;

            PromptPointResult pick = document.Editor.GetPoint(new PromptPointOptions("\nDengeli koordinat tablosunun sol üst köşesini seçin: "));
            if (pick.Status != PromptStatus.OK) return false;

            // Eight columns; each row's values array below follows the same order.
            string[] headers = { "Nokta", "Durum", "Dengeli X (m)", "Dengeli Y (m)", "σX (mm)", "σY (mm)", "Elips A (mm)", "Elips B (mm)" };
            var points = result.Noktalar.Where(x => x != null).ToList();
            using (document.LockDocument())
            using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
            {
                // CurrentSpaceId is model space or the active layout, whichever is current.
                BlockTableRecord space = (BlockTableRecord)transaction.GetObject(document.Database.CurrentSpaceId, OpenMode.ForWrite);
                Table table = new Table();
                // The drawing's current table style is used, and the heights and widths set below
                // are applied on top of it.
                table.TableStyle = document.Database.Tablestyle;
                table.Position = pick.Value;
                // Rows are the points plus the title and header rows; for example, 3 points give 5
                // rows.
                table.SetSize(points.Count + 2, headers.Length);
                table.SetRowHeight(6.0);
                table.SetColumnWidth(25.0);
                // Row 0 is merged across all columns to hold the title alone.
                table.MergeCells(CellRange.Create(table, 0, 0, 0, headers.Length - 1));
                table.Cells[0, 0].TextString = "DENGELİ KOORDİNATLAR" + (project == null || string.IsNullOrWhiteSpace(project.Ad) ? "" : " - " + project.Ad);
                for (int c = 0; c < headers.Length; c++) table.Cells[1, c].TextString = headers[c];
                for (int i = 0; i < points.Count; i++)
                {
                    AgNoktaSonucu p = points[i];
                    // Sigmas and ellipse semi-axes are multiplied by 1000 for the millimetre
                    // columns; for example, 0.0123 becomes "12.3". Coordinates keep three
                    // decimals.
                    string[] values =
                    {
                        p.Ad ?? "", p.Durum.ToString(), Format(p.DengeliX, "0.000"), Format(p.DengeliY, "0.000"),
                        Format(p.SigmaX * 1000.0, "0.0"), Format(p.SigmaY * 1000.0, "0.0"),
                        Format(p.ElipsBuyukYariEksen * 1000.0, "0.0"), Format(p.ElipsKucukYariEksen * 1000.0, "0.0")
                    };
                    for (int c = 0; c < values.Length; c++) table.Cells[i + 2, c].TextString = values[c];
                }
                for (int r = 0; r < points.Count + 2; r++)
                {
                    for (int c = 0; c < headers.Length; c++)
                    {
                        table.Cells[r, c].Alignment = CellAlignment.MiddleCenter;
                        // The title row gets text height 3.0 and every other row 2.5.
                        table.Cells[r, c].TextHeight = r == 0 ? 3.0 : 2.5;
                    }
                }
                // The layout is generated before the table is added to the space and the
                // transaction is committed.
                table.GenerateLayout();
                space.AppendEntity(table);
                transaction.AddNewlyCreatedDBObject(table, true);
                transaction.Commit();
            }
            document.Editor.WriteMessage("\nDengeli koordinat tablosu çizime eklendi.");
            return true;
        }

        private static string Format(double value, string format)
        {
            // Invariant culture keeps '.' as the decimal separator whatever the user's regional
            // settings are.
            return value.ToString(format, CultureInfo.InvariantCulture);
        }
    }
}
