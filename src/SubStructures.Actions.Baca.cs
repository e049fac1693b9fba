/*
 * Lets the user pick a block reference in the drawing and finds its row in the relational baca
 * table. It reads the baca's name, cover elevation and floor elevation, then opens ManholeEditForm
 * with those values filled in. If the user confirms, it writes back the name, cover text, pipe
 * inverts and diameters, and the stored floor offset with its source. It then refreshes pipe
 * arrows, the akar kotu summary and the neighbouring assemblies, all in one transaction under one
 * document lock. The helper methods list block names from the block table and pipe types from the
 * pipe types table, and fill the pipe grid with previews. They also colour a grid cell from an ACI
 * index, wrap MText content in font codes and copy textbox values into the current infra style.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using _valmeTia.SubStructureModulu.Manholes.Integration;

namespace _valmeTia
{
    public partial class SubStructures : Form
    {
        // --- Ana Ekrandaki "Baca Düzenle" Butonu Tıklaması ---
        private void button10_Click(object sender, EventArgs e)
        {
            // The form is hidden and loses TopMost so the drawing can take the pick; the finally
            // block calls RestoreFormState however the method exits, including the early returns
            // inside the try.
            TopMost = false; this.Hide();

            Document doc = this.AcadDoc;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            try
            {
                // Focus moves to the drawing view before GetEntity, so the prompt gets keyboard
                // and mouse input while the form is hidden.
                Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView();
                PromptEntityOptions peo = new PromptEntityOptions("\nDüzenlemek için bir Baca bloğu seçin: ");
                peo.SetRejectMessage("\nBu bir baca bloğu değil.");
                // With exactMatch false, block references and any subclass of them pass; anything
                // else shows the reject message and GetEntity prompts again.
                peo.AddAllowedClass(typeof(BlockReference), false);
                PromptEntityResult per = ed.GetEntity(peo);
                // Escape or any other non-OK status ends the command before a lock or transaction
                // is taken.
                if (per.Status != PromptStatus.OK) { RestoreFormState(); return; }
                ObjectId bacaBlockId = per.ObjectId;

                // The lock is needed because this runs from a form event, not from a command. The
                // modal edit form is shown while the lock and transaction are open, so every read
                // and write below shares one transaction. An exception or early return disposes it
                // without Commit, which discards all changes.
                using (doc.LockDocument())
                {
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        // 1. SEÇİLEN BACAYI TABLODAN BUL VE ÖZELLİKLERİNİ AL
                        var rtm = RelationalTableManager.InitForCurrentDrawing();
                        if (rtm == null) { MessageBox.Show("Relational tablolar başlatılamadı."); RestoreFormState(); return; }

                        // The block's handle string is the key that ties the drawing entity to its
                        // table row; a negative index means no row holds that handle.
                        string bacaHandle = DbHandleUtils.ToHandleString(bacaBlockId);
                        int rowIndex = BacaTable.FindRowByBacaHandleString(db, tr, rtm, bacaHandle);
                        if (rowIndex < 0) { MessageBox.Show("Bu blok bir baca kaydıyla ilişkili değil."); RestoreFormState(); return; }

                        BacaRecord rec = BacaTable.GetBacaRecordAtRow(db, tr, rtm, rowIndex);

                        // --- YENİ: BACA ADI OKUMA ---
                        string currentBacaName = "";
                        // The name is optional: with no handle, a handle that resolves to nothing,
                        // or an object that is not MText, the form gets an empty name.
                        if (!string.IsNullOrWhiteSpace(rec.BacaAdiMtextHandle))
                        {
                            ObjectId idName = DbHandleUtils.FromHandleString(db, rec.BacaAdiMtextHandle);
                            if (!idName.IsNull)
                            {
                                MText mt = tr.GetObject(idName, OpenMode.ForRead) as MText;
                                currentBacaName = mt?.Text ?? "";
                            }
                        }

                        // 2. KAPAK KOTU VE TABAN KOTUNU HESAPLA
                        double currentKapakZ = double.NaN;
                        ProfileBuilder.TryReadCoverZFromKapakMText(db, tr, rec.KapakMtextHandle, out currentKapakZ);
                        // If the cover text yields no number the cover is taken as 0.0, so the
                        // form and the depth calculation always start from a real value.
                        if (double.IsNaN(currentKapakZ)) currentKapakZ = 0.0;

                        // Taban Kotu ve Farkı Oku
                        var farkRes = ProfileBuilder.ReadTabanKotFarkiResolutionFromBacaTable(db, tr, rtm, bacaBlockId);
                        // farkValue is the stored gap between the minimum invert and the floor;
                        // farkSource is written back unchanged later unless the user edits the
                        // allowance.
                        double farkValue = farkRes.Value;
                        string farkSource = farkRes.Source;

                        // NaN is passed as the default, so a NaN result means no invert was found
                        // for this baca.
                        double currentTabanZ = NetworkBuilder.GetMinInvertFromBaca(db, tr, rtm, bacaBlockId, double.NaN);
                        double initialTabanZ;
                        // Example: minimum invert 98.50 with a stored gap of 0.20 gives a floor of
                        // 98.30; with no invert and a cover of 100.00 the floor falls back to
                        // 99.00.
                        if (!double.IsNaN(currentTabanZ))
                        {
                            // Tabandan farkı çıkararak asıl Taban Kotunu buluyoruz
                            initialTabanZ = currentTabanZ - farkValue;
                        }
                        else
                        {
                            initialTabanZ = (currentKapakZ - 1.0);
                        }

                        // Depth shown in the form is cover minus floor, e.g. 100.00 − 98.30 =
                        // 1.70.
                        double calculatedDiff = currentKapakZ - initialTabanZ;

                        // akarCount counts the handles in the stored list and stays 0 when the
                        // list is blank; it is passed to the form's constructor.
                        int akarCount = 0;
                        if (!string.IsNullOrWhiteSpace(rec.AkarMtextHandleList))
                            akarCount = DbHandleUtils.Split(rec.AkarMtextHandleList).Length;

                        using (ManholeEditForm editForm = new ManholeEditForm(currentKapakZ, akarCount))
                        {
                            editForm.SetBacaName(currentBacaName);
                            editForm.SetInitialValues(currentKapakZ, initialTabanZ, calculatedDiff);
                            // The current per-pipe akar kotu values are loaded into the form;
                            // after OK the edited values come back in PipeAkarKotuMap and
                            // PipeDiameterMap.
                            var tempAkarMap = PipeUtils.GetPipeAkarKotuMapForBaca(bacaBlockId, tr, db, rtm);
                            editForm.LoadPipeList(tempAkarMap);

                            if (editForm.ShowDialog() == DialogResult.OK)
                            {
                                // --- YENİ: BACA ADINI GÜNCELLE ---
                                if (!string.IsNullOrWhiteSpace(editForm.EditedBacaName) && !string.IsNullOrWhiteSpace(rec.BacaAdiMtextHandle))
                                {
                                    ObjectId idName = DbHandleUtils.FromHandleString(db, rec.BacaAdiMtextHandle);
                                    if (!idName.IsNull)
                                    {
                                        ManholeEditForm.UpdateBacaNamePreserveStyle(db, tr, idName, editForm.EditedBacaName);
                                    }
                                }

                                // 3. KAPAK KOTU GÜNCELLE
                                double minPipeZ = double.NaN;
                                // minPipeZ is the lowest edited pipe value, or NaN when the form
                                // returned no pipes; it goes to the cover text update together
                                // with the new cover elevation.
                                if (editForm.PipeAkarKotuMap.Count > 0) minPipeZ = editForm.PipeAkarKotuMap.Values.Min();

                                NetworkBuilder.UpdateKapakMtextFromBacaId(db, tr, bacaBlockId, editForm.KapakZ, minPipeZ);

                                // 4. BORU BİLGİLERİNİ UYGULA
                                PipeUtils.ApplyPipeAkarKotuMap(db, tr, rtm, editForm.PipeAkarKotuMap);
                                // Pipe inverts and diameters are written before the minimum invert
                                // is read again in step 5, so the saved gap reflects the edited
                                // pipes.
                                PipeUtils_DiameterExt.ApplyDiameterMapUsingInvHandle(db, tr, rtm, editForm.PipeDiameterMap);

                                // 5. TABAN KOTUNU (OUTVERTICALPROFILE) GÜNCELLE
                                double calculatedNewMinInvert = NetworkBuilder.GetMinInvertFromBaca(db, tr, rtm, bacaBlockId, double.NaN);

                                // When no invert can be read after the edits, the stored gap and
                                // its source are left untouched.
                                if (!double.IsNaN(calculatedNewMinInvert))
                                {
                                    // This reverses the earlier floor calculation: for a new
                                    // minimum invert of 98.60 and an entered floor of 98.30, a gap
                                    // of 0.30 is saved.
                                    double diffToSave = calculatedNewMinInvert - editForm.TabanZ;

                                    string sourceToSave;
                                    if (editForm.TabanPayiEditedByUser)
                                    {
                                        sourceToSave = "USER"; // Kullanıcı dokunmuş, kalıcı yap
                                    }
                                    else
                                    {
                                        sourceToSave = farkSource; // Kullanıcı dokunmamış, kaynağı koru
                                    }

                                    ProfileBuilder.WriteTabanKotFarkiToBacaRec(db, tr, rtm, rec.BacaBlockId, diffToSave, sourceToSave);
                                }

                                // 6. BORU YÖNLERİNİ DÜZELT VE RAPORLARI GÜNCELLE
                                PipeUtils.UpdatePipeArrowsFromInvTexts(db, tr, rtm);
                                // The summary is rebuilt only after all elevations and diameters
                                // have been written in this transaction, so it reads the new
                                // values.
                                NetworkEditor.UpdateOrCreateAkarKotSummaryForBaca(db, tr, rtm, bacaBlockId, null, null);
                               // Neighbour synchronisation runs last, with both the Elevation and
                               // PipeSize flags, so it works from every change made above.
                               ManholeAssemblyEditSynchronizer.SynchronizeNeighborhood(
                                    db,
                                    tr,
                                    rtm,
                                    bacaBlockId,
                                    InfrastructureMutationKind.Elevation | InfrastructureMutationKind.PipeSize,
                                    true);
                            }
                        }
                        // When the dialog is cancelled nothing above has modified the database, so
                        // this commit only closes the transaction.
                        tr.Commit();
                    }
                }
            }
            catch (System.Exception ex) { MessageBox.Show("Hata: " + ex.Message); }
            finally { RestoreFormState(); }
        }
        // --- Diğer Yardımcı Metotlar ---
        public string GetSelectedBacaBlockName()
        {
            // Returns null when no row is current or when its BlokAdı cell is empty.
            if (dataGridView1.CurrentRow == null) return null;
            if (dataGridView1.CurrentRow.Cells["BlokAdı"].Value == null) return null;
            return dataGridView1.CurrentRow.Cells["BlokAdı"].Value.ToString();
        }

        /// <summary>
        /// Rebuilds dataGridView2 from the pipe types table, reading block name, diameter, material
        /// and description from columns 1 to 4. The filter is a case-insensitive substring match on
        /// the block name, and a blank filter shows every row.
        /// </summary>
        private void RefreshPipeGridFromTable(string filter)
        {
            if (dataGridView2 == null) return;

            // Rows and columns are cleared first, so if the table manager or the table is missing,
            // the grid is left with headers and no rows.
            dataGridView2.Rows.Clear();
            dataGridView2.Columns.Clear();
            DataGridViewImageColumn imgCol = new DataGridViewImageColumn { HeaderText = "Preview", Name = "img", Width = 60, ImageLayout = DataGridViewImageCellLayout.Zoom };
            dataGridView2.Columns.Add(imgCol);
            dataGridView2.Columns.Add("colBlockName", "Block Name");
            dataGridView2.Columns.Add("colDiameter", "Diameter (mm)");
            dataGridView2.Columns.Add("colMaterial", "Material");
            dataGridView2.Columns.Add("colDesc", "Description");

            using (AcadDoc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var rtm = RelationalTableManager.InitForCurrentDrawing();
                if (rtm == null) return;
                Table table = rtm.GetPipeTypesTable(tr);
                if (table == null) return;
                BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);

                // Row 0 is skipped; data rows start at index 1.
                for (int i = 1; i < table.Rows.Count; i++)
                {
                    string blockName = table.Cells[i, 1].TextString;
                    if (!string.IsNullOrWhiteSpace(filter) && blockName.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) continue;

                    string diameter = table.Cells[i, 2].TextString;
                    string material = table.Cells[i, 3].TextString;
                    string desc = table.Cells[i, 4].TextString;

                    // Table rows whose block is not defined in the drawing are left out of the
                    // grid.
                    if (!bt.Has(blockName)) continue;
                    BlockTableRecord btr = (BlockTableRecord)tr.GetObject(bt[blockName], OpenMode.ForRead);

                    Bitmap preview = null;
                    // Any exception from PreviewIcon counts as no icon, which triggers the
                    // geometry-based preview below.
                    try { preview = btr.PreviewIcon; } catch { preview = null; }

                    if (preview == null)
                    {
                        Polyline poly = null;
                        Circle circle = null;
                        // The first closed polyline wins and stops the scan; the first circle is
                        // kept in case no closed polyline is found.
                        foreach (ObjectId id in btr)
                        {
                            var ent = tr.GetObject(id, OpenMode.ForRead);
                            if (ent is Polyline pl && pl.Closed) { poly = pl; break; }
                            if (circle == null) circle = ent as Circle;
                        }
                        // A closed polyline is drawn, else a circle, else the grey fallback image.
                        preview = poly != null ? CreatePolylinePreview(poly, 60, 6) : circle != null ? CreateCirclePreview(circle, 60, 6) : CreateFallbackPreview(60);
                    }

                    // Every preview, icon or generated, is scaled to 60×60 to fit the image
                    // column.
                    preview = ResizePreview(preview, 60, 60);

                    int rIdx = dataGridView2.Rows.Add(preview, blockName, diameter, material, desc);
                    dataGridView2.Rows[rIdx].Tag = blockName;
                }

                tr.Commit();
            }

            // Column 1 holds the block name (column 0 is the image), so the rows end up in
            // ascending name order.
            dataGridView2.Sort(dataGridView2.Columns[1], System.ComponentModel.ListSortDirection.Ascending);
        }

        /// <summary>
        /// Returns the names of non-layout block definitions that hold at least one closed polyline
        /// directly, deduplicated case-insensitively and sorted. It returns an empty list when db
        /// is null or there is no active document, whose lock is taken.
        /// </summary>
        public static List<string> GetBacaNamesFromSubStructures(Database db)
        {
            var list = new List<string>();
            if (db == null) return list;
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return list;

            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                foreach (ObjectId btrId in bt)
                {
                    BlockTableRecord btr = tr.GetObject(btrId, OpenMode.ForRead) as BlockTableRecord;
                    if (btr == null || btr.IsLayout) continue;

                    bool found = false;
                    foreach (ObjectId id in btr)
                    {
                        Autodesk.AutoCAD.DatabaseServices.Entity ent = tr.GetObject(id, OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Entity;
                        // Only entities directly in the definition are checked; polylines inside
                        // nested block references are not found.
                        if (ent is Polyline pl && pl.Closed) { found = true; break; }
                    }
                    if (found) list.Add(btr.Name);
                }
                tr.Commit();
            }
            return list.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x).ToList();
        }

        /// <summary>
        /// Like GetBacaNamesFromSubStructures, but a block also qualifies by having a preview icon,
        /// and names must contain filterText case-insensitively when it is given.
        /// </summary>
        public static List<string> GetBacaBlockNames(Database db, string filterText = "")
        {
            var list = new List<string>();
            if (db == null) return list;
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return list;

            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                foreach (ObjectId btrId in bt)
                {
                    BlockTableRecord btr = tr.GetObject(btrId, OpenMode.ForRead) as BlockTableRecord;
                    if (btr == null || btr.IsLayout) continue;
                    if (!string.IsNullOrWhiteSpace(filterText) && btr.Name.IndexOf(filterText, StringComparison.OrdinalIgnoreCase) < 0) continue;

                    bool found = false;
                    // An icon alone is enough; an exception from PreviewIcon is treated as no
                    // icon, and the closed polyline scan decides.
                    try { if (btr.PreviewIcon != null) found = true; } catch { }
                    if (!found)
                    {
                        foreach (ObjectId id in btr)
                        {
                            Autodesk.AutoCAD.DatabaseServices.Entity ent = tr.GetObject(id, OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Entity;
                            if (ent is Polyline pl && pl.Closed) { found = true; break; }
                        }
                    }
                    if (found) list.Add(btr.Name);
                }
                tr.Commit();
            }
            return list.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x).ToList();
        }

        /// <summary>
        /// Reads column 1 of the pipe types table from row 1 on, trims each name and skips blank
        /// ones. It returns an empty list when db, the active document, the table manager or the
        /// table is missing.
        /// </summary>
        public static List<string> GetPipeTypesFromSubStructures(Database db)
        {
            var list = new List<string>();
            if (db == null) return list;

            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return list;

            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var rtm = RelationalTableManager.InitForCurrentDrawing();
                if (rtm == null) return list;

                Table pipeTable = rtm.GetPipeTypesTable(tr);
                if (pipeTable == null) return list;

                for (int i = 1; i < pipeTable.Rows.Count; i++)
                {
                    string blockName = pipeTable.Cells[i, 1].TextString?.Trim();
                    if (string.IsNullOrWhiteSpace(blockName)) continue;
                    list.Add(blockName);
                }

                tr.Commit();
            }

            return list.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x).ToList();
        }

        /// <summary>
        /// Text colour follows luminance from Rec. 709 weights: ACI 1 (255,0,0) gives about 54,
        /// below 128, so the text is white. Selection colours match the normal ones, so selecting
        /// the cell does not change how it looks.
        /// </summary>
        private void ApplyColorCellStyle(DataGridViewCell cell, short aci)
        {
            if (cell == null) return;
            var autColor = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, aci);
            Color drawingColor = autColor.ColorValue;
            cell.Style.BackColor = drawingColor;
            int luminance = (int)(0.2126 * drawingColor.R + 0.7152 * drawingColor.G + 0.0722 * drawingColor.B);
            cell.Style.ForeColor = luminance < 128 ? Color.White : Color.Black;
            cell.Style.SelectionBackColor = drawingColor;
            cell.Style.SelectionForeColor = cell.Style.ForeColor;
        }

        /// <summary>
        /// Builds an MText inline font code: "K" with the default font becomes {\fSwis721 Cn
        /// BT|b0|i0|c0|p34;K}, with bold and italic off.
        /// </summary>
        private string ProduceFormattedMTextContent(string content, string fontName = "Swis721 Cn BT")
        {
            return "{\\f" + fontName + "|b0|i0|c0|p34;" + content + "}";
        }

        /// <summary>
        /// Does nothing when there is no current style; each field keeps its current value as the
        /// fallback passed to ParseDoubleSafe. The name and cover text heights both read textBox4,
        /// so they always get the same value.
        /// </summary>
        internal void ApplyUiValuesToCurrentInfraStyle()
        {
            InfraStyleSet style = InfraStyleManager.Current;
            if (style == null)
                return;

            style.BacaAdi.Height = ParseDoubleSafe(textBox4.Text, style.BacaAdi.Height);
            style.BacaKapakKotu.Height = ParseDoubleSafe(textBox4.Text, style.BacaKapakKotu.Height);
            style.BacaLeaderLength = ParseDoubleSafe(textBox5.Text, style.BacaLeaderLength);
            style.BacaCember.Radius = ParseDoubleSafe(textBox13.Text, style.BacaCember.Radius);
        }

        private void dataGridView1_SelectionChanged(object sender, EventArgs e)
        {
        }
    }
}
