/*
 * Fills the form's block grid from the active drawing's block table, with one lister per filter
 * mode: plain substring, wildcard, and a contains test that keeps only blocks with a stored
 * preview icon. Every lister clears the grid together with MarkerIds and MarkerNames, then appends
 * to all three in step, so a grid row index also indexes both lists. Each lister locks the
 * document, reads inside one transaction, and sets gridRun once the grid is filled. When a block
 * has no stored preview icon but a known tip kesit kind, its preview is drawn from its curves.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using System;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using _valmeTia;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Windows;


namespace _valmeTia
{
    public partial class TunelTuru : System.Windows.Forms.Form
    {
        /// <summary>
        /// Sets runerButton to 1 and hides the form before dikeyYapiOrjiniClick and objectSelection
        /// run, so the flag already holds 1 while those two calls execute.
        /// </summary>
        private void button1_Click(object sender, EventArgs e) //Kes
        {
            // Settings are saved first, so they are stored even if the later calls fail.
            SaveTunnelDwgSettings();
            this.runerButton = 1;
            this.Hide();
            this.dikeyYapiOrjiniClick();
            this.objectSelection();
        }
        /// <summary>
        /// Case-insensitive substring lister. An empty filter matches every name, because IndexOf
        /// returns 0 for an empty search string.
        /// </summary>
        private void blokLister()
        {
            this.dataGridView1.Rows.Clear();
            this.dataGridView1.Columns.Clear();
            // The marker lists are rebuilt from scratch so that row i always maps to MarkerIds[i]
            // and MarkerNames[i].
            this.MarkerIds.Clear();
            this.MarkerNames.Clear();
            // The document lock and the transaction cover the whole scan, because block records
            // and their child entities are opened while rows are being added.
            using (this.AcadDoc.LockDocument())
            {
                using (Autodesk.AutoCAD.DatabaseServices.Transaction transaction = this.db.TransactionManager.StartTransaction())
                {
                    Autodesk.AutoCAD.DatabaseServices.BlockTable blockTable = (Autodesk.AutoCAD.DatabaseServices.BlockTable)transaction.GetObject(this.db.BlockTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                    System.Windows.Forms.DataGridViewImageColumn img = new System.Windows.Forms.DataGridViewImageColumn()
                    {
                        HeaderText = "Image",
                        Name = "img",
                        ImageLayout = System.Windows.Forms.DataGridViewImageCellLayout.Zoom
                    };
                    this.dataGridView1.Columns.Add(img);
                    this.dataGridView1.Columns.Add("BlokAdı", "Block Name");
                    // The null check only guards against a null Text value and has no effect on
                    // matching.
                    string filter = this.textBox9.Text ?? string.Empty;

                    foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in blockTable)
                    {
                        Autodesk.AutoCAD.DatabaseServices.BlockTableRecord btr = transaction.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.BlockTableRecord;

                        if (btr == null || string.IsNullOrWhiteSpace(btr.Name)) continue;
                        if (btr.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            continue;
                        }

                        // The kind is looked up by block name and passed on, so the preview method
                        // can decide whether to draw a fallback image.
                        TunelTipKesitKind kind = TunelTipKesitMetaStore.GetKind(this.db, transaction, btr.Name);
                        System.Drawing.Bitmap img2 = GetTunnelBlockListPreview(btr, transaction, kind);

                        // Önizlemesi ve tip kesit türü olmayan blok listede gösterilmez
                        if (img2 == null && kind == TunelTipKesitKind.Unknown)
                        {
                            continue;
                        }

                        // The id and name are added before the row, in the same order, which keeps
                        // the lists aligned with the grid.
                        this.MarkerIds.Add(id);
                        this.MarkerNames.Add(btr.Name);
                        int rowIndex = this.dataGridView1.Rows.Add(new object[]
                        {
                    img2
                        });
                        // The name goes into column 1 of the row just added. Column 0 is the image
                        // column created above.
                        this.dataGridView1[1, rowIndex].Value = btr.Name;
                    }

                    // The commit only ends the read transaction, since nothing is changed here.
                    transaction.Commit();
                    gridRun = true;
                }
            }
        }

        /// <summary>
        /// Wildcard lister. It differs from blokLister only in how the name is matched.
        /// </summary>
        private void blokListerWilCard()
        {
            this.dataGridView1.Rows.Clear();
            this.dataGridView1.Columns.Clear();
            this.MarkerIds.Clear();
            this.MarkerNames.Clear();
            using (this.AcadDoc.LockDocument())
            {
                using (Autodesk.AutoCAD.DatabaseServices.Transaction transaction = this.db.TransactionManager.StartTransaction())
                {
                    Autodesk.AutoCAD.DatabaseServices.BlockTable blockTable = (Autodesk.AutoCAD.DatabaseServices.BlockTable)transaction.GetObject(this.db.BlockTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                    System.Windows.Forms.DataGridViewImageColumn img = new System.Windows.Forms.DataGridViewImageColumn()
                    {
                        HeaderText = "Image",
                        Name = "img",
                        ImageLayout = System.Windows.Forms.DataGridViewImageCellLayout.Zoom
                    };
                    this.dataGridView1.Columns.Add(img);
                    this.dataGridView1.Columns.Add("BlokAdı", "Block Name");
                    string pattern = this.textBox9.Text ?? string.Empty;
                    // The text is escaped first, then the escaped \* and \? are turned back into
                    // .* and . and the result is anchored at both ends. For example, T*-? becomes
                    // ^T.*-.$, which matches T1-A but not XT1-A. An empty pattern gives ^$, and
                    // blank names are skipped below, so an empty box lists no blocks in this mode.
                    string regexPattern = "^" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
                    System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(regexPattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                    foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in blockTable)
                    {
                        Autodesk.AutoCAD.DatabaseServices.BlockTableRecord btr = transaction.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.BlockTableRecord;

                        if (btr == null || string.IsNullOrWhiteSpace(btr.Name)) continue;
                        // The whole name must match because of the anchors. IgnoreCase makes
                        // matching case-insensitive.
                        if (!regex.IsMatch(btr.Name))
                        {
                            continue;
                        }

                        TunelTipKesitKind kind = TunelTipKesitMetaStore.GetKind(this.db, transaction, btr.Name);
                        System.Drawing.Bitmap img2 = GetTunnelBlockListPreview(btr, transaction, kind);

                        if (img2 == null && kind == TunelTipKesitKind.Unknown)
                        {
                            continue;
                        }

                        this.MarkerIds.Add(id);
                        this.MarkerNames.Add(btr.Name);
                        int rowIndex = this.dataGridView1.Rows.Add(new object[]
                        {
                    img2
                        });
                        this.dataGridView1[1, rowIndex].Value = btr.Name;
                    }

                    transaction.Commit();
                    gridRun = true;
                }
            }
        }


        /// <summary>Blok ön izlemesi boşsa yalnızca explode yapmadan çizgilerden çiz.</summary>
        private System.Drawing.Bitmap GetTunnelBlockListPreview(Autodesk.AutoCAD.DatabaseServices.BlockTableRecord btr, Autodesk.AutoCAD.DatabaseServices.Transaction trans, TunelTipKesitKind kind)
        {
            if (btr == null || trans == null) return null;
            try
            {
                // A stored preview icon wins. Reading it can throw, and any such error falls
                // through to the drawn fallback.
                System.Drawing.Bitmap pi = btr.PreviewIcon;
                if (pi != null) return pi;
            }
            catch { }
            // Only blocks with a recognised kind get a drawn image. Unknown blocks without an icon
            // return null and are then dropped by the listers.
            if (kind == TunelTipKesitKind.Unknown) return null;
            try
            {
                var polylines = new System.Collections.Generic.List<System.Collections.Generic.List<Autodesk.AutoCAD.Geometry.Point2d>>();
                // Only direct Curve children are sampled. Nested block references, text and other
                // non-curve entities contribute nothing.
                foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId childId in btr)
                {
                    var obj = trans.GetObject(childId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead, false);
                    var curve = obj as Autodesk.AutoCAD.DatabaseServices.Curve;
                    if (curve == null) continue;
                    var samples = this.SampleCurveForBlockListPreview(curve);
                    // Curves that yield fewer than two distinct points cannot be drawn as a line
                    // and are skipped.
                    if (samples.Count < 2) continue;
                    polylines.Add(samples);
                }
                // With no drawable curve there is nothing to scale, so null is returned rather
                // than a blank bitmap.
                if (polylines.Count == 0) return null;

                double minX = polylines.SelectMany(p => p).Min(p => p.X);
                double maxX = polylines.SelectMany(p => p).Max(p => p.X);
                double minY = polylines.SelectMany(p => p).Min(p => p.Y);
                double maxY = polylines.SelectMany(p => p).Max(p => p.Y);
                // The 1e-9 floor prevents division by zero for geometry that is perfectly flat in
                // one direction, such as a single horizontal line.
                double dx = Math.Max(1e-9, maxX - minX);
                double dy = Math.Max(1e-9, maxY - minY);

                // 180×110 is the fixed thumbnail size. The 164×94 fit area below leaves an 8-pixel
                // margin on each side.
                var bmp = new System.Drawing.Bitmap(180, 110);
                using (var g = System.Drawing.Graphics.FromImage(bmp))
                {
                    g.Clear(System.Drawing.Color.White);
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    // Uniform scaling keeps the aspect ratio. For a 20×10 extent, scale =
                    // min(164/20, 94/10) = 8.2, so usedW = 164 and usedH = 82. That gives left = 8
                    // and top = 14, which centres the drawing.
                    double scale = Math.Min(164.0 / dx, 94.0 / dy);
                    // This is a fallback to scale 1 if the computed scale is not a positive finite
                    // number.
                    if (!(scale > 0) || double.IsInfinity(scale) || double.IsNaN(scale)) scale = 1.0;
                    double usedW = dx * scale;
                    double usedH = dy * scale;
                    double left = (180.0 - usedW) * 0.5;
                    double top = (110.0 - usedH) * 0.5;
                    using (var pen = new System.Drawing.Pen(System.Drawing.Color.DimGray, 2f))
                    {
                        foreach (var path in polylines)
                        {
                            if (path == null || path.Count < 2) continue;
                            // X is shifted by minX. Y is measured down from top + usedH because
                            // bitmap Y grows downward while drawing Y grows upward.
                            var pts = path.Select(p => new System.Drawing.PointF(
                                (float)(left + (p.X - minX) * scale),
                                (float)(top + usedH - (p.Y - minY) * scale))).ToArray();
                            if (pts.Length < 2) continue;
                            g.DrawLines(pen, pts);
                        }
                    }
                }

                return bmp;
            }
            catch
            {
                // Any failure while sampling or drawing gives null. The listers then drop the
                // block, because its kind is known only when this path is reached.
                return null;
            }
        }

        /// <summary>Eğriyi ön izleme için 2B noktalara örnekler.</summary>
        private System.Collections.Generic.List<Autodesk.AutoCAD.Geometry.Point2d> SampleCurveForBlockListPreview(Autodesk.AutoCAD.DatabaseServices.Curve curve)
        {
            // An empty list is returned on a null curve, bad parameters or any exception. Points
            // gathered before an exception are still returned.
            var list = new System.Collections.Generic.List<Autodesk.AutoCAD.Geometry.Point2d>();
            if (curve == null) return list;
            try
            {
                double p0 = curve.StartParam;
                double p1 = curve.EndParam;
                if (double.IsNaN(p0) || double.IsNaN(p1) || double.IsInfinity(p0) || double.IsInfinity(p1)) return list;

                // The default of 48 steps applies to arcs, circles, splines and other curves.
                int segments = 48;
                var pl = curve as Autodesk.AutoCAD.DatabaseServices.Polyline;
                // Polylines get 16 steps per vertex, clamped to 32 to 256. For example, 5 vertices
                // give 80, 1 vertex gives 32, and 20 vertices give 320, which is capped at 256.
                if (pl != null) segments = Math.Max(32, Math.Min(256, Math.Max(1, pl.NumberOfVertices) * 16));
                else if (curve is Autodesk.AutoCAD.DatabaseServices.Line) segments = 1;

                for (int i = 0; i <= segments; i++)
                {
                    // Parameters are evenly spaced from StartParam to EndParam inclusive, so
                    // segments + 1 points are taken. A Line with one step yields just its two
                    // endpoints.
                    double t = segments == 0 ? p0 : p0 + (p1 - p0) * i / segments;
                    var p3 = curve.GetPointAtParameter(t);
                    var p2 = new Autodesk.AutoCAD.Geometry.Point2d(p3.X, p3.Y);
                    // Consecutive points closer than 1e-9 are dropped, so degenerate steps do not
                    // produce zero-length pieces.
                    if (list.Count == 0 || list[list.Count - 1].GetDistanceTo(p2) > 1e-9)
                    {
                        list.Add(p2);
                    }
                }
                bool closedLast = false;
                try
                {
                    var plClosed = curve as Autodesk.AutoCAD.DatabaseServices.Polyline;
                    closedLast = plClosed != null && plClosed.Closed;
                }
                catch { }
                // A closed polyline is explicitly joined back to its first point when the sampled
                // end differs from the start. This needs at least three points so a two-point list
                // is not turned into a loop.
                if (closedLast && list.Count >= 3 && list[list.Count - 1].GetDistanceTo(list[0]) > 1e-9)
                {
                    list.Add(list[0]);
                }
            }
            catch { }
            return list;
        }



        /// <summary>
        /// This lister keeps only blocks whose stored PreviewIcon is non-null, so it never uses the
        /// drawn fallback or the kind lookup. Column headers come from txt35 and txt36.
        /// </summary>
        private void blokLister2()
        {
            // MarkerIds and MarkerNames are cleared with the grid so they stay index-aligned
            // with the new rows.
            this.dataGridView1.Rows.Clear();
            this.dataGridView1.Columns.Clear();
            this.MarkerIds.Clear();
            this.MarkerNames.Clear();
            using (this.AcadDoc.LockDocument())
            {
                using (Autodesk.AutoCAD.DatabaseServices.Transaction transaction = this.db.TransactionManager.StartTransaction())
                {
                    // The block table is opened ForWrite, although the loop only reads it.
                    Autodesk.AutoCAD.DatabaseServices.BlockTable blockTable = (Autodesk.AutoCAD.DatabaseServices.BlockTable)transaction.GetObject(this.db.BlockTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite);
                    System.Windows.Forms.DataGridViewImageColumn img = new System.Windows.Forms.DataGridViewImageColumn();
                    this.dataGridView1.Columns.Add(img);
                    img.HeaderText = this.txt35;
                    img.Name = "img";
                    this.dataGridView1.Columns.Add("BlokAdı", this.txt36);
                    int num = 0;
                    foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in blockTable)
                    {
                        // id.GetObject opens the record through the top transaction started above,
                        // so the record is opened only while that transaction is active.
                        Autodesk.AutoCAD.DatabaseServices.BlockTableRecord blockTableRecord = id.GetObject(Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.BlockTableRecord;
                        System.Windows.Forms.PictureBox picturebox = new System.Windows.Forms.PictureBox();
                        System.Drawing.Bitmap previewIcon = blockTableRecord.PreviewIcon;
                        picturebox.Image = (System.Drawing.Image)previewIcon;
                        picturebox.Name = "img" + num.ToString();
                        // Splitting by the box text into two or more pieces means the name
                        // contains that text, and the test is case-sensitive.
                        if (picturebox.Image != null && blockTableRecord.Name != null && blockTableRecord.Name != DBNull.Value.ToString() && !string.IsNullOrEmpty(blockTableRecord.Name) && blockTableRecord.Name.Split(new string[] { this.textBox9.Text }, StringSplitOptions.None).Length >= 2)
                        {
                            this.MarkerIds.Add(id);
                            this.MarkerNames.Add(blockTableRecord.Name);
                            this.dataGridView1.Rows.Add(new object[]
                            {
                            picturebox.Image
                            });
                            // num counts only rows actually added, starting from an empty grid, so
                            // it equals the new row's index.
                            this.dataGridView1[1, num].Value = blockTableRecord.Name;
                            num++;
                        }
                    }
                    transaction.Commit();
                    gridRun = true;
                }
            }
        }

        /// <summary>
        /// Blank lines before and after keep each message on its own line in the command-line
        /// editor.
        /// </summary>
        private void yaz(string s)
        {
            this.ed.WriteMessage("\n" + s + "\n");
        }
    }
}
