/*
 * Keeps the offset columns of the section table in step with the drawing and removes highlighted
 * point rows. Offsets come from row 0 of dataGridView1 in normal mode or from the column headers
 * in simple mode, and simpleTableMode decides which. Rows of dataGridView2 painted magenta can be
 * dropped from the grid alone or also erased as COGO points inside one transaction. When the form
 * closes, the column layout is written to an Xrecord in the named objects dictionary.
 * LoadTableColumnsFromDrawing reads it back in the same order and rebuilds the columns, header
 * rows and usedRows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;

namespace _valmeTia
{
    public partial class KesitRolevesindenNoktaUret : Form
    {
        /// <summary>
        /// Tüm ofset kolon başlıklarını ofsetlerAll içine aktarır
        /// </summary>
        private void RebuildOffsetList()
        {
            // The existing list is emptied and refilled rather than replaced, so any code that
            // holds the same list reference sees the new values.
            if (ofsetlerAll == null) ofsetlerAll = new List<double>();
            ofsetlerAll.Clear();

            // Column 0 is the KM column and is skipped. A column whose offset does not parse is
            // dropped, so list positions can drift from column indices.
            for (int col = 1; col < dataGridView1.Columns.Count; col++)
            {
                // Normal modda: ilk satır (row=0) ofsetleri verir
                if (!simpleTableMode)
                {
                    // In normal mode, row 0 is a header row that holds the offset of each column.
                    object headerVal = dataGridView1[col, 0].Value;
                    if (headerVal != null && double.TryParse(headerVal.ToString(), out double d))
                        ofsetlerAll.Add(d);
                }
                else
                {
                    // Basit moda: sütun başlığı ofset
                    string headerText = dataGridView1.Columns[col].HeaderText;
                    if (double.TryParse(headerText, out double d))
                        ofsetlerAll.Add(d);
                }
            }
        }

        #region SELECTED ROW DELETE METHODS

        private void button7_Click(object sender, EventArgs e)
        {
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;

            List<int> selectedRowIndices = new List<int>();
            // The last grid row is left out of the scan.
            for (int i = 0; i < dataGridView2.Rows.Count - 1; i++)
            {
                DataGridViewRow row = dataGridView2.Rows[i];
                // A row counts as selected only when its back colour is Magenta; the grid's own
                // selection state is ignored.
                if (row.DefaultCellStyle.BackColor == Color.Magenta)
                    selectedRowIndices.Add(i);
            }
            if (selectedRowIndices.Count == 0) return;

            int deleteOption = this.ShowDeleteOptionsDialog(selectedRowIndices.Count);

            // Option 3 cancels. Option 1 also erases the points from the drawing, and any other
            // value removes only the grid rows.
            if (deleteOption == 3)
                return;

            bool deleteFromDrawing = (deleteOption == 1);

            // Rows are removed from the highest index down, so each RemoveAt leaves the lower
            // indices still waiting valid. For example, indices 2 and 5 are removed as 5 and then
            // 2.
            selectedRowIndices.Sort();
            selectedRowIndices.Reverse();

            using (AcadDoc.LockDocument())
            using (Transaction tr = AcadDoc.Database.TransactionManager.StartTransaction())
            {
                foreach (int index in selectedRowIndices)
                {
                    DataGridViewRow row = dataGridView2.Rows[index];
                    if (deleteFromDrawing)
                    {
                        try
                        {
                            if (row.Cells[0].Value != null)
                            {
                                // Cell 0 holds the COGO point number, which is matched against
                                // PointNumber.
                                uint pointNumber = Convert.ToUInt32(row.Cells[0].Value);
                                CogoPointCollection cogoPoints = CivilApplication.ActiveDocument.CogoPoints;
                                // Every COGO point is scanned for each row, and the scan stops at
                                // the first point with that number.
                                foreach (ObjectId cpId in cogoPoints)
                                {
                                    var cp = tr.GetObject(cpId, OpenMode.ForRead) as CogoPoint;
                                    if (cp != null && cp.PointNumber == pointNumber)
                                    {
                                        cp.UpgradeOpen();
                                        ed.WriteMessage($"\nDeleted: {cp.PointNumber}");
                                        cp.Erase();
                                        break;
                                    }
                                }
                            }
                        }
                        catch (System.Exception ex) { ed.WriteMessage("\n[ERROR] " + ex.Message); }
                    }
                    // The grid row is removed even when finding or erasing the point threw and was
                    // only reported.
                    dataGridView2.Rows.RemoveAt(index);
                }
                // A single commit applies all the erasures together.
                tr.Commit();
            }
            ed.WriteMessage($"\nSilinen satır sayısı: {selectedRowIndices.Count}");
            this.statusCheck();
        }

        #endregion

        #region DATABASE SAVE/LOAD METHODS

        private void SaveTableColumnsToDrawing()
        {
            List<double> offsetValues = new List<double>();
            List<string> kesitValues = new List<string>();

            // Both lists gain one entry for each column whose offset parses, so they always have
            // the same length.
            for (int col = 1; col < dataGridView1.Columns.Count; col++)
            {
                if (simpleTableMode)
                {
                    // Basit moda: ofset header'dado (column name)
                    if (double.TryParse(dataGridView1.Columns[col].HeaderText, out double offset))
                    {
                        offsetValues.Add(offset);
                        // Simple mode has no section row, so an empty string keeps the section
                        // list parallel to the offsets.
                        kesitValues.Add("");
                    }
                }
                else
                {
                    // Normal modda: ofset = row 0, kesit = row 1
                    if (double.TryParse(dataGridView1[col, 0].Value?.ToString(), out double offset))
                    {
                        offsetValues.Add(offset);
                        // In normal mode, row 1 holds a combo box with the section name. Any other
                        // kind of cell is saved as an empty name.
                        var cell = dataGridView1[col, 1] as DataGridViewComboBoxCell;
                        if (cell != null)
                            kesitValues.Add(cell.Value?.ToString() ?? "");
                        else
                            kesitValues.Add("");
                    }
                }
            }
            using (AcadDoc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                DBDictionary namedObjDict = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
                // An older record is removed before SetAt, so only the latest layout is stored.
                if (namedObjDict.Contains("1E1_KESIT_TABLO_COLUMNS"))
                    namedObjDict.Remove("1E1_KESIT_TABLO_COLUMNS");

                Xrecord xrec = new Xrecord();
                // The record layout is: mode flag, count, then count reals, then count texts. For
                // example, normal mode with offsets -5 and 5 and sections A and B is stored as 0,
                // 2, -5.0, 5.0, "A", "B".
                List<TypedValue> values = new List<TypedValue>
        {
            new TypedValue((int)DxfCode.Int16, simpleTableMode ? 1 : 0), // basit modda 1
            new TypedValue((int)DxfCode.Int16, offsetValues.Count)
        };
                foreach (var ofs in offsetValues)
                    values.Add(new TypedValue((int)DxfCode.Real, ofs));
                foreach (var ksit in kesitValues)
                    values.Add(new TypedValue((int)DxfCode.Text, ksit));

                xrec.Data = new ResultBuffer(values.ToArray());
                namedObjDict.SetAt("1E1_KESIT_TABLO_COLUMNS", xrec);
                // The new Xrecord must be registered with the transaction before commit.
                tr.AddNewlyCreatedDBObject(xrec, true);
                tr.Commit();
            }
        }

        private void LoadTableColumnsFromDrawing()
        {
            using (AcadDoc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                DBDictionary namedObjDict = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                // With no saved record the method returns before commit and leaves the grid
                // untouched.
                if (!namedObjDict.Contains("1E1_KESIT_TABLO_COLUMNS")) return;

                Xrecord xrec = (Xrecord)tr.GetObject(namedObjDict.GetAt("1E1_KESIT_TABLO_COLUMNS"), OpenMode.ForRead);
                var tvs = xrec.Data.AsArray();
                int idx = 0;
                // The values are read in exactly the order SaveTableColumnsToDrawing writes them,
                // and the casts assume that layout.
                simpleTableMode = ((short)tvs[idx++].Value == 1);
                int count = (short)tvs[idx++].Value;
                List<double> offsets = new List<double>();
                List<string> kesits = new List<string>();
                for (int i = 0; i < count; i++) offsets.Add((double)tvs[idx++].Value);
                for (int i = 0; i < count; i++) kesits.Add(tvs[idx++].Value.ToString());
                tr.Commit();

                // The grid is rebuilt from scratch: a KM column, then one column per offset whose
                // header text is the offset value.
                dataGridView1.Columns.Clear();
                dataGridView1.Rows.Clear();

                dataGridView1.Columns.Add("KM", "KM");

                foreach (var offset in offsets)
                    dataGridView1.Columns.Add("OFS_" + offset.ToString(), offset.ToString());

                if (simpleTableMode)
                {
                    // Simple mode has no header rows, so usedRows is 0. Normal mode reserves two,
                    // for the offset row and the section row.
                    usedRows = 0;
                    dataGridView1.ColumnHeadersVisible = true; // Basit modda header görsün
                }
                else
                {
                    usedRows = 2;
                    EnsureNormalModeHeaderRows();
                    for (int col = 1; col < dataGridView1.Columns.Count; col++)
                    {
                        // The name list is offset by one because column 0 is KM. A name is
                        // assigned only where row 1 holds a combo box cell.
                        DataGridViewComboBoxCell cb = dataGridView1[col, 1] as DataGridViewComboBoxCell;
                        if (cb != null)
                            cb.Value = kesits[col - 1];
                    }
                    NormalizeGridStructure();
                }
            }
        }

        #endregion

        private void KesitRolevesindenNoktaUret_FormClosing(object sender, FormClosingEventArgs e)
        {
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            // Saving on close keeps the column layout in the drawing for the next load.
            SaveTableColumnsToDrawing();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // The designer components are disposed only on explicit disposal, not during
            // finalization.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
