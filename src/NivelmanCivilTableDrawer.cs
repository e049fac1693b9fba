/*
 * Draws a table of nivelman rows into the active drawing. Draw rejects an empty list or a missing
 * document, asks the user to pick the table's upper-left corner, then, under a document lock and
 * inside a transaction, appends the table built by CreateTable to the current space. CreateTable
 * lays out a merged title row, a header row and one row per data item across eight columns, and
 * FormatValue turns the optional numbers into cell text. Failures are reported as false plus
 * errorMessage rather than thrown.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace _valmeTia
{
    internal static class NivelmanCivilTableDrawer
    {
        /// <summary>
        /// Returns true only after the transaction commits. On failure errorMessage holds the
        /// reason, except when the user cancels the point pick.
        /// </summary>
        internal static bool Draw(IList<NivelmanOutputRow> rows, out string errorMessage)
        {
            errorMessage = null;
            if (rows == null || rows.Count == 0)
            {
                errorMessage = "Çizdirilecek nivelman satırı bulunmuyor.";
                return false;
            }

            Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                errorMessage = "Aktif Civil 3D çizimi bulunamadı.";
                return false;
            }

            Editor editor = document.Editor;
            PromptPointOptions promptOptions = new PromptPointOptions(
                "\nNivelman tablosunun sol üst köşesini seçin: ");
            PromptPointResult promptResult = editor.GetPoint(promptOptions);
            if (promptResult.Status != PromptStatus.OK)
            {
                // A cancelled or failed pick returns false with errorMessage still null, unlike
                // the other failure paths.
                return false;
            }

            try
            {
                // If anything throws before Commit, the transaction is disposed uncommitted and
                // the table is discarded. The catch then turns the exception into errorMessage.
                using (document.LockDocument())
                using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
                {
                    BlockTableRecord currentSpace = (BlockTableRecord)transaction.GetObject(
                        document.Database.CurrentSpaceId, OpenMode.ForWrite);
                    // The table is fully built in memory first and only joins the database through
                    // AppendEntity and AddNewlyCreatedDBObject.
                    Table table = CreateTable(document.Database, promptResult.Value, rows);
                    currentSpace.AppendEntity(table);
                    transaction.AddNewlyCreatedDBObject(table, true);
                    transaction.Commit();
                }

                editor.WriteMessage("\nNivelman gidiş-dönüş tablosu çizime eklendi.");
                return true;
            }
            catch (Exception exception)
            {
                errorMessage = exception.Message;
                return false;
            }
        }

        private static Table CreateTable(Database database, Point3d insertionPoint, IList<NivelmanOutputRow> rows)
        {
            Table table = new Table();
            table.TableStyle = database.Tablestyle;
            table.Position = insertionPoint;
            // Two extra rows hold the title (row 0) and the headers (row 1). For example, 3 data
            // rows give a 5-row table with data in rows 2 to 4.
            table.SetSize(rows.Count + 2, 8);
            table.SetRowHeight(6.0);
            table.SetColumnWidth(25.0);

            // The title cell spans all eight columns, so only cell [0,0] carries text in row 0.
            table.MergeCells(CellRange.Create(table, 0, 0, 0, 7));
            table.Cells[0, 0].TextString = "NİVELMAN GİDİŞ - DÖNÜŞ ÖZETİ";

            string[] headers = new[]
            {
                "İlk Nokta",
                "İkinci Nokta",
                "dH (gidiş)",
                "S (gidiş)",
                "dH (dönüş)",
                "S (dönüş)",
                "Dağıtılan Hata (m)",
                "Dengeli Kot (m)"
            };

            for (int col = 0; col < headers.Length; col++)
            {
                table.Cells[1, col].TextString = headers[col];
            }

            for (int row = 0; row < rows.Count; row++)
            {
                // Shifts past the title and header rows, matching the size set above.
                int tableRow = row + 2;
                NivelmanOutputRow dataRow = rows[row];

                // Null point names become empty cells instead of null text.
                table.Cells[tableRow, 0].TextString = dataRow.FirstPoint ?? string.Empty;
                table.Cells[tableRow, 1].TextString = dataRow.SecondPoint ?? string.Empty;
                table.Cells[tableRow, 2].TextString = FormatValue(dataRow.ForwardDeltaHeight);
                table.Cells[tableRow, 3].TextString = FormatValue(dataRow.ForwardDistance);
                table.Cells[tableRow, 4].TextString = FormatValue(dataRow.ReturnDeltaHeight);
                table.Cells[tableRow, 5].TextString = FormatValue(dataRow.ReturnDistance);
                table.Cells[tableRow, 6].TextString = FormatValue(dataRow.DistributedCorrection);
                table.Cells[tableRow, 7].TextString = FormatValue(dataRow.BalancedEndElevation);
            }

            // Covers the title and header rows too. The title gets text height 3.0 and every other
            // row gets 2.5.
            for (int row = 0; row < rows.Count + 2; row++)
            {
                for (int column = 0; column < 8; column++)
                {
                    table.Cells[row, column].Alignment = CellAlignment.MiddleCenter;
                    table.Cells[row, column].TextHeight = row == 0 ? 3.0 : 2.5;
                }
            }

            // Recomputes the layout after content and formatting changes, before the table is
            // returned for appending.
            table.GenerateLayout();
            return table;
        }

        private static string FormatValue(double? value)
        {
            // Uses four decimals and the invariant culture, so the separator is always a dot; for
            // example, 1.23456 becomes "1.2346". A null value gives an empty cell.
            return value.HasValue ? value.Value.ToString("F4", System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
        }
    }
}
