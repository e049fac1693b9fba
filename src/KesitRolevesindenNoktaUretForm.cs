/*
 * Fills, compares and exports a grid of elevations by station and offset, built against the first
 * selected alignment. In the classic layout, row 0 of dataGridView1 holds the offsets in columns 1
 * onward. From row usedRows on, each station takes three rows: design, existing and difference.
 * Surface sampling writes the existing row, and RecalculateAllDifferences fills the third. In the
 * simple layout, offsets sit in the column headers and each row is one station, with its exact
 * value kept in the row Tag. Either layout can be turned into Civil 3D COGO points through the
 * alignment's station-offset to XY conversion, and the offset helpers add, remove and reorder
 * columns, calling RebuildOffsetList and statusCheck after each change.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ExceptionDispatchInfo = System.Runtime.ExceptionServices.ExceptionDispatchInfo;
using acad = Autodesk.AutoCAD.ApplicationServices.Application;
using civ = Autodesk.Civil.ApplicationServices.CivilApplication;
using coPoint = Autodesk.Civil.DatabaseServices.CogoPoint;
using ToolTip = System.Windows.Forms.ToolTip;

namespace _valmeTia
{

    public partial class KesitRolevesindenNoktaUret : Form
    {
        /// <summary>
        /// Samples the selected surface at every station and offset of the classic grid and writes
        /// each result into that station's existing-elevation row, then refreshes the difference
        /// rows. The selected surface id is also stored in existingSurfaceId.
        /// </summary>
        private void button14_Click(object sender, EventArgs e)
        {
            
            // Only the first alignment in ActiveAlignment is used below, so an empty list stops
            // here before any lock or transaction is taken.
            if (ActiveAlignment == null || ActiveAlignment.Count == 0)
            {
                ed.WriteMessage("\n[MEVCUT] Alignment seçili değil.\n");
                return;
            }

            

            ObjectId surfaceId = GetSelectedSurfaceId();
            if (surfaceId == ObjectId.Null)
            {
                ed.WriteMessage("\n[MEVCUT] Yüzey seçiniz.\n");
                return;
            }

            existingSurfaceId = surfaceId;
            // The lock and transaction cover the surface reads only; results go into grid cells,
            // so nothing is written to the drawing.
            using (AcadDoc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                Autodesk.Civil.DatabaseServices.Surface surf = tr.GetObject(surfaceId, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Surface;
                // A non-surface object yields null from the as cast; returning here leaves both
                // using blocks, so the lock and transaction are released.
                if (surf == null)
                {
                    ed.WriteMessage("\n[MEVCUT] Seçilen obje yüzey değil.\n");
                    return;
                }

                Alignment aln = ActiveAlignment[0];

                // r walks the existing rows. With usedRows = 1 the triplets start at row 1, so r
                // visits 2, 5, 8 and so on, and reads its station from the design row just above
                // it (r - 1).
                for (int r = usedRows + 1; r < dataGridView1.Rows.Count; r += 3)
                {
                    // A design row without a label leaves its existing row untouched, and a
                    // station that fails to parse skips the whole triplet the same way.
                    if (dataGridView1[0, r - 1].Value == null) continue;

                    double station;
                    try
                    {
                        station = ParseStationFromRow(r - 1);
                    }
                    catch
                    {
                        continue;
                    }

                    // Offsets are read from row 0 by column index rather than display order,
                    // because each result is written back into the same column.
                    for (int c = 1; c < dataGridView1.Columns.Count; c++)
                    {
                        var cellVal = dataGridView1[c, 0].Value;
                        if (cellVal == null) continue;

                        double offset;
                        if (!double.TryParse(cellVal.ToString(), out offset))
                            continue;

                        try
                        {
                            double ex = 0.0, ey = 0.0;
                            // Converts the station and signed offset to plan X and Y on the
                            // alignment; the values come back through the ref arguments.
                            aln.PointLocation(station, offset, ref ex, ref ey);

                            double newH = surf.FindElevationAtXY(ex, ey);

                            // A NaN elevation, or any exception from the alignment or surface
                            // call, blanks the cell instead of keeping an older value, so that
                            // column's difference cell is cleared by the recalculation below.
                            if (double.IsNaN(newH))
                                dataGridView1[c, r].Value = "";
                            else
                                dataGridView1[c, r].Value = Math.Round(newH, 3);
                        }
                        catch
                        {
                            dataGridView1[c, r].Value = "";
                        }
                    }
                }

                tr.Commit();
            }

            // Runs after the transaction has closed, since it only reads and writes grid cells.
            RecalculateAllDifferences();
            ed.WriteMessage("\n[MEVCUT] Yüzeyden güncelleme tamamlandı.\n");
        }
        /// <summary>
        /// Reads a cell as a number; null, blank or non-numeric text all give 0.0, so COGO points
        /// made from such cells are placed at elevation zero rather than skipped.
        /// </summary>
        private double GetCellElevation(int row, int col)
        {
            object v = dataGridView1[col, row].Value;
            if (v != null && !string.IsNullOrWhiteSpace(v.ToString()))
            {
                double h;
                if (double.TryParse(v.ToString(), out h))
                    return h;
            }
            return 0.0;
        }


        /// <summary>
        /// Creates one COGO point at the given station and offset on the first alignment, using the
        /// elevation as Z. Any exception is reported on the command line, and the transaction is
        /// then disposed without Commit.
        /// </summary>
        private void CreateCogoPointFromStationOffset(
    double station, double offset, double elevation)
        {
            if (ActiveAlignment == null || ActiveAlignment.Count == 0)
            {
                ed.WriteMessage("\n[COGO] Alignment yok.\n");
                return;
            }

            using (AcadDoc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    Alignment aln = ActiveAlignment[0];

                    double ex = 0.0, ey = 0.0;
                    aln.PointLocation(station, offset, ref ex, ref ey);

                    Point3d pt3 = new Point3d(ex, ey, elevation);

                    CogoPointCollection cpc = CivDoc.CogoPoints;
                    ObjectId pid = cpc.Add(pt3, true);

                    CogoPoint pnt =
                        tr.GetObject(pid, OpenMode.ForWrite) as CogoPoint;

                    if (pnt != null)
                    {
                        // The station keeps up to three decimals and the offset up to two: station
                        // 1250.5 with offset 3.456 gives "KM:1250.5 OF:3.46".
                        pnt.RawDescription =
                            string.Format("KM:{0:0.###} OF:{1:0.##}",
                                          station, offset);
                    }

                    tr.Commit();
                }
                catch (Exception ex)
                {
                    ed.WriteMessage(
                        "\n[COGO-ERROR] " + ex.Message + "\n");
                }
            }
        }


        private double ParseStationFromRow(int rowIndex)
        {
            // Önce Row.Tag'e bak (en güvenli)
            var tagObj = dataGridView1.Rows[rowIndex].Tag;
            if (tagObj is double) return (double)tagObj;

            // Eski: 0. sütun hücresinden parse
            var v = dataGridView1[0, rowIndex].Value;
            if (v == null) return 0;

            string s = v.ToString();
            s = s.Replace(" Dizayn:", "").Replace(" Mevcut:", "").Replace(" Fark:", "").Trim();

            KmFormatRemover km = new KmFormatRemover();
            km.Km = s;
            return Convert.ToDouble(km.KMformatRemover(s));
        }
        /// <summary>
        /// Variant of the station parse with no Tag lookup. It strips only the design and existing
        /// markers, and a null label throws instead of returning 0.
        /// </summary>
        private double ParseStationFromRow_ESKISI(int rowIndex)
        {
            string s = dataGridView1[0, rowIndex].Value.ToString();
            s = s.Replace(" Dizayn:", "").Replace(" Mevcut:", "").Trim();
            KmFormatRemover km = new KmFormatRemover();
            km.Km = s;
            return Convert.ToDouble(km.KMformatRemover(s));
        }
        /// <summary>
        /// Fills every difference row as design minus existing, rounded to three decimals, and
        /// colours it against kotTolerance. For example, design 102.456 and existing 102.100 give
        /// 0.356, which with a tolerance of 0.05 shows white on red. A difference within tolerance
        /// keeps the default background with red text. If either value is missing or non-numeric,
        /// the cell is cleared and its text reset to black.
        /// </summary>
        private void RecalculateAllDifferences()
        {
            if (dataGridView1.Rows.Count == 0)
                return;

            // The baseRow + 2 bound stops at the last complete triplet, so a trailing row without
            // its existing and difference rows is left alone.
            for (int baseRow = usedRows; baseRow + 2 < dataGridView1.Rows.Count; baseRow += 3)
            {
                int designRow = baseRow;
                int existingRow = baseRow + 1;
                int diffRow = baseRow + 2;

                for (int c = 1; c < dataGridView1.Columns.Count; c++)
                {
                    var vDesign = dataGridView1[c, designRow].Value;
                    var vExisting = dataGridView1[c, existingRow].Value;

                    double d;
                    double e;

                    if (vDesign != null && vExisting != null &&
                        double.TryParse(vDesign.ToString(), out d) &&
                        double.TryParse(vExisting.ToString(), out e))
                    {
                        double diff = Math.Round(d - e, 3);
                        dataGridView1[c, diffRow].Value = diff;

                        if (Math.Abs(diff) > kotTolerance)
                        {
                            dataGridView1[c, diffRow].Style.BackColor = Color.Red;
                            dataGridView1[c, diffRow].Style.ForeColor = Color.White;
                        }
                        else
                        {
                            dataGridView1[c, diffRow].Style.BackColor = Color.Empty;
                            dataGridView1[c, diffRow].Style.ForeColor = Color.Red;
                        }
                    }
                    else
                    {
                        dataGridView1[c, diffRow].Value = "";
                        dataGridView1[c, diffRow].Style.BackColor = Color.Empty;
                        dataGridView1[c, diffRow].Style.ForeColor = Color.Black;
                    }
                }
            }
        }


        /// <summary>
        /// Turns the design rows of the classic grid into COGO points, one per station and numeric
        /// offset, or hands off to CreateCogoFromSimpleTable when the simple layout is active. All
        /// points are added in one transaction. An exception is reported and returns before Commit
        /// and before the count message.
        /// </summary>
        private void button15_Click(object sender, EventArgs e)
        {
            if (simpleTableMode)
            {
                CreateCogoFromSimpleTable();
                return;
            }

            if (ActiveAlignment == null || ActiveAlignment.Count == 0)
            {
                ed.WriteMessage("\n[COGO] Alignment seçili değil.\n");
                return;
            }

            Alignment aln = ActiveAlignment[0];

            int createdCount = 0;

            // Offsets are read once, before the lock, in on-screen column order, so the points for
            // each station are created left to right as the columns are displayed.
            var offsets = GetOffsetsInVisualOrder();

            using (AcadDoc.LockDocument())
            using (Transaction tr = AcadDoc.Database.TransactionManager.StartTransaction())
            {
                try
                {
                    CogoPointCollection cpc = CivDoc.CogoPoints;

                    // r steps over design rows only; existing and difference rows never become
                    // points.
                    for (int r = usedRows; r < dataGridView1.Rows.Count; r += 3)
                    {
                        if (dataGridView1[0, r].Value == null) continue;

                        double station;
                        try
                        {
                            station = ParseStationFromRow(r);
                        }
                        catch
                        {
                            continue;
                        }

                        
                        foreach (var kv in offsets)
                        {
                            int colIndex = kv.Item1;
                            double offset = kv.Item2;

                            // An empty design cell still produces a point, at elevation 0 through
                            // GetCellElevation.
                            double elevation = GetCellElevation(r, colIndex);

                            double ex = 0.0, ey = 0.0;
                            aln.PointLocation(station, offset, ref ex, ref ey);

                            Point3d pt3 = new Point3d(ex, ey, elevation);

                            ObjectId pid = cpc.Add(pt3, true);

                            CogoPoint pnt =
                                tr.GetObject(pid, OpenMode.ForWrite)
                                as CogoPoint;

                            if (pnt != null)
                                pnt.RawDescription =
                                    string.Format("KM:{0:0.###} OF:{1:0.##}",
                                    station, offset);

                            createdCount++;
                        }
                    }

                    tr.Commit();
                }
                catch (Exception ex)
                {
                    ed.WriteMessage("\n[COGO-ERROR] " + ex.Message + "\n");
                    return;
                }
            }

            ed.WriteMessage("\n[COGO] " + createdCount + " adet nokta üretildi.\n");
        }

        /// <summary>
        /// Exports the simple layout: each labelled row is a station, and each column whose header
        /// parses as a number is an offset. The station comes from the row Tag when it holds a
        /// double, so the value stored by GenerateKmRowsForSimpleMode is used unrounded. Otherwise
        /// the label text must parse directly, with no km-format handling. Columns are visited in
        /// index order, not display order.
        /// </summary>
        private void CreateCogoFromSimpleTable()
        {
            if (ActiveAlignment == null || ActiveAlignment.Count == 0)
            {
                ed.WriteMessage("\n[COGO] Alignment seçili değil.\n");
                return;
            }

            Alignment aln = ActiveAlignment[0];
            int createdCount = 0;

            using (AcadDoc.LockDocument())
            using (Transaction tr = AcadDoc.Database.TransactionManager.StartTransaction())
            {
                try
                {
                    CogoPointCollection cpc = CivDoc.CogoPoints;

                    // satır = station
                    for (int r = 0; r < dataGridView1.Rows.Count; r++)
                    {
                        if (dataGridView1[0, r].Value == null) continue;

                        double station;

                        // Tag'den (double) station al
                        var rowTag = dataGridView1.Rows[r].Tag;
                        if (rowTag is double)
                        {
                            station = (double)rowTag;
                        }
                        else
                        {
                            // fallback: eski parse
                            if (!double.TryParse(dataGridView1[0, r].Value.ToString(), out station))
                                continue;
                        }

                        // kolon header = offset
                        for (int c = 1; c < dataGridView1.Columns.Count; c++)
                        {
                            double offset;
                            if (!double.TryParse(dataGridView1.Columns[c].HeaderText, out offset))
                                continue;

                            // A blank cell, or one that fails to parse, leaves elevation at 0
                            // (TryParse sets its out value to 0 on failure), so every station and
                            // offset pair still yields a point.
                            double elevation = 0.0;
                            var cellVal = dataGridView1[c, r].Value;

                            if (cellVal != null &&
                                !string.IsNullOrWhiteSpace(cellVal.ToString()))
                            {
                                double.TryParse(
                                    cellVal.ToString(),
                                    out elevation
                                );
                            }

                            double ex = 0.0, ey = 0.0;
                            aln.PointLocation(station, offset, ref ex, ref ey);
                            Point3d pt3 = new Point3d(ex, ey, elevation);

                            ObjectId pid = cpc.Add(pt3, true);

                            CogoPoint pnt =
                                tr.GetObject(pid, OpenMode.ForWrite) as CogoPoint;

                            if (pnt != null)
                            {
                                pnt.RawDescription =
                                    string.Format(
                                    "KM:{0:0.###} OF:{1:0.##}",
                                    station, offset);
                            }

                            createdCount++;
                        }
                    }

                    tr.Commit();
                }
                catch (Exception ex)
                {
                    ed.WriteMessage("\n[COGO-ERROR] " + ex.Message + "\n");
                    return;
                }
            }

            ed.WriteMessage(string.Format("\n{0} adet nokta üretildi.\n", createdCount));
        }

        /// <summary>
        /// Lists (column index, offset) pairs for the offset columns in on-screen order. For
        /// example, columns 1, 2 and 3 holding offsets 5, -5 and 0 and displayed as -5, 0, 5 give
        /// (2, -5), (3, 0), (1, 5).
        /// </summary>
        private List<Tuple<int, double>> GetOffsetsInVisualOrder()
        {
            var cols =
                dataGridView1.Columns
                    .Cast<DataGridViewColumn>()
                    .Where(c => c.Index > 0)
                    .OrderBy(c => c.DisplayIndex)
                    .ToList();

            var res = new List<Tuple<int, double>>();

            foreach (var c in cols)
            {
                // Offsets come from row 0, the offset row of the classic layout; columns whose
                // row-0 value is missing or non-numeric are left out.
                var v = dataGridView1[c.Index, 0].Value;
                if (v == null) continue;

                double ofs;
                if (double.TryParse(v.ToString(), out ofs))
                    res.Add(Tuple.Create(c.Index, ofs));
            }

            return res;
        }








        private void button16_Click(object sender, EventArgs e)
        {

        }
        /// <summary>
        /// Reacts only to an actual selection, since index -1 means the selection was cleared.
        /// Clearing listBox2 keeps a single source selected before designSourceMode is set to 2 and
        /// the status is refreshed.
        /// </summary>
        private void listBox1_SelectedIndexChanged(
    object sender,
    EventArgs e)
        {
            if (listBox1.SelectedIndex < 0)
                return;

            if (listBox2.SelectedIndex >= 0)
                listBox2.ClearSelected();

            designSourceMode = 2;
            statusCheck();
        }



        /// <summary>
        /// Switches the grid to the simple layout. simpleTableMode must be set first because
        /// ConvertGridToSimpleMode does nothing otherwise. The conversion must also run before row
        /// generation, because it copies the offsets out of row 0 before the rows are cleared.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            DebugGridState("BUTTON1 START");

            simpleTableMode = true;

            // 1) kolonları OF_x -> "0.00" yap
            ConvertGridToSimpleMode();

            // 2) satırları MAIN'deki Kilometre aralığından üret
            GenerateKmRowsForSimpleMode();

            DebugGridState("BUTTON1 END");
        }
        /// <summary>
        /// Moves each offset from row 0 into its column header, then drops all rows and resets
        /// usedRows to 0, because the simple layout has no leading rows. Headers are made visible
        /// even when the method returns early.
        /// </summary>
        private void ConvertGridToSimpleMode()
        {
            dataGridView1.ColumnHeadersVisible = true;

            if (!simpleTableMode)
                return;

            for (int c = 1; c < dataGridView1.Columns.Count; c++)
            {
                var v = dataGridView1[c, 0].Value;
                if (v != null)
                    dataGridView1.Columns[c].HeaderText = v.ToString();
            }

            dataGridView1.Rows.Clear();
            usedRows = 0;
        }




        /// <summary>
        /// Rebuilds the rows as stations from textBox7 to textBox8 at the textBox4 interval, always
        /// ending exactly on the end station. With start 0, end 50 and step 20, the loop gives 0,
        /// 20 and 40, and the check after it appends 50. The 0.000001 slack keeps an end reached
        /// through rounding, such as 1.0 after adding 0.1 ten times, from being dropped or added
        /// twice. The same list replaces the contents of kmlerAll.
        /// </summary>
        private void GenerateKmRowsForSimpleMode()
        {
            // Start and end stations have their non-digit characters stripped before conversion;
            // text that is still empty or invalid makes no rows.
            bool parsed = double.TryParse(removeNonDigits(textBox7.Text), out double startKm)
                & double.TryParse(removeNonDigits(textBox8.Text), out double endKm)
                & double.TryParse(textBox4.Text, out double step);

            // The non-short-circuit & runs all three TryParse calls, so startKm, endKm and step
            // are all assigned before this check. A zero or negative step would never reach the
            // end, and a reversed range would leave the list empty.
            if (!parsed || step <= 0 || endKm < startKm)
                return;

            dataGridView1.Rows.Clear();

            var kmList = new List<double>();

            double k = startKm;
            while (k <= endKm + 0.000001)
            {
                kmList.Add(k);
                k += step;
            }

            // Because endKm >= startKm, the list holds at least the start station here, so its
            // last element exists.
            if (Math.Abs(kmList[kmList.Count - 1] - endKm) > 0.000001)
                kmList.Add(endKm);

            if (kmlerAll == null)
                kmlerAll = new List<double>();

            kmlerAll.Clear();
            kmlerAll.AddRange(kmList);

            foreach (var km in kmList)
            {
                int idx = dataGridView1.Rows.Add();
                // The cell shows the station rounded to three decimals, while the Tag keeps the
                // full value for later station lookups.
                dataGridView1[0, idx].Value = Math.Round(km, 3);
                dataGridView1.Rows[idx].Tag = km;   // <-- ÖNEMLİ
            }
        }



        /// <summary>
        /// Orders simple-layout columns on screen by the numeric value of their headers; headers 5,
        /// -2.5 and 0 get display positions 3, 1 and 2. Position 0 stays with the station column,
        /// and columns with non-numeric headers get no new position. Columns are addressed by Name.
        /// </summary>
        private void SortSimpleColumns()
        {
            var cols = new List<Tuple<double, string>>();

            for (int c = 1; c < dataGridView1.Columns.Count; c++)
            {
                double v;
                if (double.TryParse(dataGridView1.Columns[c].HeaderText, out v))
                {
                    cols.Add(Tuple.Create(v, dataGridView1.Columns[c].Name));
                }
            }

            cols = cols.OrderBy(x => x.Item1).ToList();

            foreach (var col in cols)
            {
                dataGridView1.Columns[col.Item2].DisplayIndex = cols.IndexOf(col) + 1;
            }
        }



        /// <summary>
        /// Handles a right-click on row 0 of an offset column; in both layouts only row 0 reacts.
        /// With several offset columns selected it offers a bulk delete, otherwise a menu to add an
        /// offset or delete the clicked column.
        /// </summary>
        private void dataGridView1_CellMouseClick(
            object sender,
            DataGridViewCellMouseEventArgs e)
        {
            if (e.Button != MouseButtons.Right) return;
            if (e.ColumnIndex <= 0) return;
            if (simpleTableMode)
            {
                if (e.RowIndex != 0) return;   // SADECE ilk satır
            }
            else
            {
                if (e.RowIndex != 0) return;   // offset başlığı sadece 0. satır
            }

            // ✅ Selection algılama: seçili kolon indexleri
            var selectedCols = dataGridView1.SelectedCells
                .Cast<DataGridViewCell>()
                .Select(c => c.ColumnIndex)
                .Where(i => i > 0)
                .Distinct()
                .ToList();

            // =========================
            // 🔹 TOPLU SİL (çoklu seçim)
            // =========================
            if (selectedCols.Count > 1)
            {
                // Columns are removed from the highest index down, so earlier removals do not
                // shift the indices still waiting; with columns 2, 5 and 3 selected the order is
                // 5, 3, 2. The selection need not include the clicked column.
                selectedCols.Sort();
                selectedCols.Reverse(); // en sağdan sil

                var dr = MessageBox.Show(
                    $"{selectedCols.Count} kolon silinsin mi?",
                    "Toplu Ofset Sil",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning
                );
                if (dr != DialogResult.Yes) return;

                foreach (int ci in selectedCols)
                {
                    dataGridView1.Columns.RemoveAt(ci);
                }

                // After a bulk removal only the offset list and status are rebuilt; display order
                // is not re-sorted here as it is in RemoveOffsetColumn.
                RebuildOffsetList();
                statusCheck();
                return;
            }

            // =========================
            // 🔹 TEK KOLON (SAĞ TIK MENÜ)
            // logic tekrar etmesin diye aynı fonksiyonları çağırıyor
            // =========================
            double ofs;
            // The menu appears only over a column whose offset can be read. The item handlers
            // capture e.ColumnIndex, so they act on the column clicked when the menu opened.
            if (!TryGetOffsetFromColumn(e.ColumnIndex, out ofs))
                return;

            var menu = new ContextMenuStrip();

            var miAdd = new ToolStripMenuItem("Ofset ekle…");
            miAdd.Click += (s, ev) =>
            {
                double newOfs;
                if (!TryPromptOffset(out newOfs)) return;

                // InsertOffsetColumn appends on the right and then orders all columns by offset,
                // so the new column lands in sorted position wherever the click was.
                InsertOffsetColumn(e.ColumnIndex, newOfs);
            };

            var miDelOne = new ToolStripMenuItem("Ofseti sil");
            miDelOne.Click += (s, ev) =>
            {
                RemoveOffsetColumn(e.ColumnIndex);
            };

            menu.Items.Add(miAdd);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(miDelOne);

            menu.Show(Cursor.Position);
        }
        /// <summary>
        /// Same menu as dataGridView1_CellMouseClick without the bulk delete. In the simple layout
        /// it reacts to a right-click on the column header (row index -1) instead of row 0.
        /// </summary>
        private void dataGridView1_CellMouseClick_ESKISI(
    object sender,
    DataGridViewCellMouseEventArgs e)
        {
            if (e.Button != MouseButtons.Right) return;
            if (e.ColumnIndex <= 0) return;
            if (simpleTableMode)
            {
                if (e.RowIndex != -1)
                    return;
            }
            else
            {
                if (e.RowIndex != 0) return;   // offset başlığı sadece 0. satır
            }

            double ofs;
            if (!TryGetOffsetFromColumn(e.ColumnIndex, out ofs))
                return;

            var menu = new ContextMenuStrip();

            var miAdd = new ToolStripMenuItem("Ofset ekle…");
            miAdd.Click += (s, ev) =>
            {
                double newOfs;
                if (!TryPromptOffset(out newOfs)) return;

                InsertOffsetColumn(e.ColumnIndex, newOfs);
            };

            var miDelOne = new ToolStripMenuItem("Ofseti sil");
            miDelOne.Click += (s, ev) =>
            {
                RemoveOffsetColumn(e.ColumnIndex);
            };

            menu.Items.Add(miAdd);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(miDelOne);
            menu.Show(Cursor.Position);
        }

        /// <summary>
        /// Reads a column's offset from where the current layout keeps it: the row 0 cell in the
        /// classic layout, or the header text in the simple one. Column 0 and non-numeric values
        /// return false with ofs left at 0.
        /// </summary>
        private bool TryGetOffsetFromColumn(int colIndex, out double ofs)
        {
            ofs = 0;
            if (colIndex <= 0) return false;

            // Klasik tablo
            if (!simpleTableMode)
            {
                var v = dataGridView1[colIndex, 0].Value;
                return v != null && double.TryParse(v.ToString(), out ofs);
            }

            // Simple tablo
            string h = dataGridView1.Columns[colIndex].HeaderText;
            return double.TryParse(h, out ofs);
        }
        /// <summary>
        /// Shows a small modal dialog asking for one offset value. Only the button, or Enter
        /// through AcceptButton, sets DialogResult.OK. Closing the window any other way returns
        /// false, and so does text that does not parse as a double.
        /// </summary>
        private bool TryPromptOffset(out double result)
        {
            result = 0;

            using (Form prompt = new Form())
            {
                prompt.Width = 300;
                prompt.Height = 150;
                prompt.Text = "Ofset Ekle";
                prompt.FormBorderStyle = FormBorderStyle.FixedDialog;
                prompt.StartPosition = FormStartPosition.CenterParent;

                Label lbl = new Label()
                {
                    Left = 20,
                    Top = 20,
                    Text = "Ofset değeri:"
                };

                TextBox tb = new TextBox()
                {
                    Left = 20,
                    Top = 45,
                    Width = 240
                };

                Button ok = new Button()
                {
                    Text = "Tamam",
                    Left = 160,
                    Width = 100,
                    Top = 75
                };

                ok.Click += (s, e) =>
                {
                    prompt.DialogResult = DialogResult.OK;
                    prompt.Close();
                };

                prompt.Controls.Add(lbl);
                prompt.Controls.Add(tb);
                prompt.Controls.Add(ok);
                prompt.AcceptButton = ok;

                if (prompt.ShowDialog() == DialogResult.OK)
                {
                    return double.TryParse(tb.Text, out result);
                }
            }

            return false;
        }
        /// <summary>
        /// Performs the same prompt-then-insert step the context menu runs inline; a cancelled or
        /// invalid entry adds nothing.
        /// </summary>
        private void InsertOffsetColumnDialog(int insertAtColIndex)
        {
            double newOfs;

            if (!TryPromptOffset(out newOfs))
                return;

            InsertOffsetColumn(insertAtColIndex, newOfs);
        }
        /// <summary>
        /// Puts the offset columns on screen in ascending offset order, reading each offset from
        /// row 0 or the header text according to the layout. An unreadable offset sorts as 0, and
        /// because OrderBy is stable, ties keep their column index order. Display positions start
        /// at 1, so the station column stays first.
        /// </summary>
        private void SortOffsetColumnsByValue()
        {
            var cols = dataGridView1.Columns
                .Cast<DataGridViewColumn>()
                .Where(c => c.Index > 0)
                .Select(c =>
                {
                    double ofs = 0;

                    if (!simpleTableMode)
                    {
                        var v = dataGridView1[c.Index, 0].Value;
                        double.TryParse(v?.ToString(), out ofs);
                    }
                    else
                    {
                        double.TryParse(c.HeaderText, out ofs);
                    }

                    return new { Col = c, Ofs = ofs };
                })
                .OrderBy(x => x.Ofs)
                .ToList();

            int di = 1;
            foreach (var x in cols)
                x.Col.DisplayIndex = di++;
        }
        /// <summary>
        /// Removes the rows selected in dataGridView2. When option 1 is chosen, it also erases the
        /// COGO point whose number is in the row's first cell. Option 3, or closing the dialog,
        /// changes nothing.
        /// </summary>
        private void DeleteSelectedRows(object sender, EventArgs e)
        {
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;

            if (dataGridView2.SelectedRows.Count == 0)
                return;

            int action = ShowDeleteOptionsDialog(dataGridView2.SelectedRows.Count);

            if (action == 3) // cancel
                return;

            bool deleteFromPlan = (action == 1);

            // index listesi hazırlayalım
            List<int> idxs = new List<int>();

            // The new-row placeholder is skipped. Indices are then handled from the bottom up, so
            // each RemoveAt leaves the remaining indices valid.
            foreach (DataGridViewRow row in dataGridView2.SelectedRows)
            {
                if (row.IsNewRow) continue;
                idxs.Add(row.Index);
            }

            idxs.Sort();
            idxs.Reverse(); // aşağıdan sil

            using (AcadDoc.LockDocument())
            using (Transaction tr =
                AcadDoc.Database.TransactionManager.StartTransaction())
            {
                foreach (int rindexF in idxs)
                {
                    var rowF = dataGridView2.Rows[rindexF];

                    // 1) noktayı sil (sadece istenirse)
                    if (deleteFromPlan)
                    {
                        try
                        {
                            if (rowF.Cells[0].Value != null)
                            {
                                // The point is found by scanning every COGO point in the drawing
                                // and erasing the first one with that number. A value that fails
                                // Convert.ToUInt32, or any other error, is reported, and the row
                                // is still removed from the grid below.
                                uint pno = Convert.ToUInt32(rowF.Cells[0].Value);

                                CogoPointCollection cpc =
                                    Autodesk.Civil.ApplicationServices.CivilApplication
                                    .ActiveDocument.CogoPoints;

                                foreach (ObjectId pid in cpc)
                                {
                                    var p = tr.GetObject(pid, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as CogoPoint;
                                    if (p != null && p.PointNumber == pno)
                                    {
                                        // Points are opened for read during the scan, and only the
                                        // matching one is upgraded to write.
                                        p.UpgradeOpen();
                                        ed.WriteMessage($"\nDeleted: {p.PointNumber}");
                                        p.Erase();
                                        break;
                                    }
                                }
                            }
                        }
                        catch (System.Exception ex)
                        {
                            ed.WriteMessage("\n[ERROR] " + ex.Message);
                        }
                    }

                    // 2) grid'den sil (her zaman)
                    dataGridView2.Rows.RemoveAt(rindexF);
                }

                tr.Commit();
            }

            // The count is of grid rows removed, whether or not a drawing point was found for
            // each.
            ed.WriteMessage($"\n[DELETE] Silinen satır sayısı: {idxs.Count}");
            statusCheck();
        }








        /// <summary>
        /// Modal three-button chooser that returns 1 (grid and plan), 2 (grid only) or 3 (cancel).
        /// Each button stores its number in the form Tag before closing. A window closed any other
        /// way has a null Tag and yields 3.
        /// </summary>
        private int ShowDeleteOptionsDialog(int count)
        {
            using (Form f = new Form())
            {
                f.Text = "Toplu Sil";
                f.Width = 400;
                f.Height = 220;
                f.StartPosition = FormStartPosition.CenterParent;

                Label lbl = new Label();
                lbl.Text = $"Seçili {count} satır için işlem seçiniz:";
                lbl.Dock = DockStyle.Top;
                lbl.Height = 50;
                lbl.TextAlign = ContentAlignment.MiddleCenter;

                Button btn1 = new Button();
                btn1.Text = "1 - Grid + Plan";
                btn1.Dock = DockStyle.Top;
                btn1.Height = 40;
                btn1.Click += (s, e) => { f.Tag = 1; f.Close(); };

                Button btn2 = new Button();
                btn2.Text = "2 - Sadece Grid";
                btn2.Dock = DockStyle.Top;
                btn2.Height = 40;
                btn2.Click += (s, e) => { f.Tag = 2; f.Close(); };

                Button btn3 = new Button();
                btn3.Text = "3 - Vazgeç";
                btn3.Dock = DockStyle.Top;
                btn3.Height = 40;
                btn3.Click += (s, e) => { f.Tag = 3; f.Close(); };

                // Top-docked controls are laid out from the last added to the first, so adding
                // them in reverse puts the label at the top with buttons 1, 2 and 3 below it in
                // order.
                f.Controls.Add(btn3);
                f.Controls.Add(btn2);
                f.Controls.Add(btn1);
                f.Controls.Add(lbl);

                f.ShowDialog();

                return (int)(f.Tag ?? 3);
            }
        }























        /// <summary>
        /// Adds one offset column unless an equal offset, within 1e-9, already exists; a column
        /// whose offset cannot be read counts as 0 in that check. The value goes into row 0 in the
        /// classic layout, adding that row if the grid is empty, or into the header text in the
        /// simple layout. It is formatted to at most three decimals, so 1.23456 becomes "1.235".
        /// </summary>
        private void InsertOffsetColumn(int dummyIndex, double newOffset)
        {
            // 1) Duplicate kontrolü (OF değeri aynı ise yeni ekleme)
            for (int c = 1; c < dataGridView1.Columns.Count; c++)
            {
                double ofs = 0;

                if (!simpleTableMode)
                {
                    var v = dataGridView1[c, 0].Value;
                    double.TryParse(v?.ToString(), out ofs);
                }
                else
                {
                    double.TryParse(dataGridView1.Columns[c].HeaderText, out ofs);
                }

                if (Math.Abs(ofs - newOffset) < 1e-9)
                    return; // aynı ofset -> ekleme
            }

            // 2) En sağa ekle
            var col = new DataGridViewTextBoxColumn();
            // A GUID suffix keeps the column name unique; SortSimpleColumns addresses columns by
            // Name.
            col.Name = "OF_" + Guid.NewGuid().ToString();
            col.Width = 60;

            dataGridView1.Columns.Add(col);
            int newColIndex = col.Index;

            // 3) Header/başlık yaz
            if (!simpleTableMode)
            {
                if (dataGridView1.Rows.Count == 0)
                    dataGridView1.Rows.Add();

                dataGridView1[newColIndex, 0].Value =
                    newOffset.ToString("0.###");
            }
            else
            {
                col.HeaderText = newOffset.ToString("0.###");
            }

            // 4) SIRALA (L/C/R mantığı)
            SortOffsetColumnsByValue();

            // 5) offsetList güncelle
            RebuildOffsetList();

            statusCheck();
        }
        /// <summary>
        /// Deletes one offset column by index and refuses column 0. It then rebuilds the offset
        /// list, re-sorts the remaining columns by offset and refreshes the status. From the
        /// context menu, the index is the one captured when the menu opened.
        /// </summary>
        private void RemoveOffsetColumn(int colIndex)
        {
            if (colIndex <= 0)
                return;

            // fiziksel kolon
            dataGridView1.Columns.RemoveAt(colIndex);

            // offsetList güncelle
            RebuildOffsetList();

            SortOffsetColumnsByValue();
            statusCheck();
        }




















    }
}
