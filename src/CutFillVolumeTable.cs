/*
 * Builds a table of per-station values and running trapezoidal totals from parallel lists, asks
 * the user for an insertion point, then adds the table and four text labels per station to the
 * drawing. CreateTable first takes fifteen strings from entry 8 of the collection returned by
 * loadLanguage (via setTexts). It then fills eight string columns, one row per station,
 * accumulating three quantities as average-of-ends times station interval. Only after the point
 * prompt succeeds are the Table and labels written, all in one transaction. Rounding digits and
 * label colours come from the public properties, which must be set before CreateTable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil;
using Autodesk.Civil.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using System.Windows.Forms;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Colors;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;


namespace _valmeTia
{
    class CutFillVolumeTable
    {
        /// <summary>
        /// Filled by setTexts from F1[0]..F1[14]: txt1 titles the table, txt2–txt9 head its eight
        /// columns, txt11 is the point prompt and txt12–txt15 prefix the four labels per station;
        /// they stay empty when F1 is null.
        /// </summary>
        private string txt1 = "";
        private string txt2 = "";
        private string txt3 = "";
        private string txt4 = "";
        private string txt5 = "";
        private string txt6 = "";
        private string txt7 = "";
        private string txt8 = "";
        private string txt9 = "";
        private string txt10 = "";
        private string txt11 = "";
        private string txt12 = "";
        private string txt13 = "";
        private string txt14 = "";
        private string txt15 = "";

        /// <summary>
        /// Captured when the instance is constructed, so a drawing must be active then, and the
        /// instance keeps pointing at that drawing afterwards.
        /// </summary>
        CivilDocument CivDoc = CivilApplication.ActiveDocument;
        Document AcadDoc = AcadApp.DocumentManager.MdiActiveDocument;
        Editor ed = AcadApp.DocumentManager.MdiActiveDocument.Editor;
        Database db = HostApplicationServices.WorkingDatabase;

        public Transaction strx;
        /// <summary>
        /// km, aln and hcm are digit counts for Math.Round: km for station text and intervals, aln
        /// for LAc and LDs, hcm for the running totals; left at 0 they give whole numbers, and
        /// values outside 0..15 make Math.Round throw.
        /// </summary>
        public int km { get; set; }
        public int aln { get; set; }
        public int kot { get; set; }
        public int hcm { get; set; }
        /// <summary>
        /// bilgiRenk colours the first two labels of each station, outARenk the third and inARenk
        /// the fourth.
        /// </summary>
        public Color bilgiRenk { get; set; }
        public Color outARenk { get; set; }
        public Color inARenk { get; set; }
        public List<string> F1 { get; set; }
        /// <summary>
        /// Calls getSettings before loadLanguage and keeps list index 8 of the result in F1; the
        /// true it returns is ignored by setTexts.
        /// </summary>
        private bool setFs()
        {
            Dil d = new Dil();
            d.getSettings();
            F1 = d.loadLanguage()[8];
            d = null;
            return true;
        }
        private void setTexts()
        {
            setFs();
            // Only a null F1 is absorbed here, leaving the txt fields empty; F1 must otherwise
            // hold at least fifteen strings or indexing throws out of CreateTable.
            try
            {
                txt1 = F1[0];
                txt2 = F1[1];
                txt3 = F1[2];
                txt4 = F1[3];
                txt5 = F1[4];
                txt6 = F1[5];
                txt7 = F1[6];
                txt8 = F1[7];
                txt9 = F1[8];
                txt10 = F1[9];
                txt11 = F1[10];
                txt12 = F1[11];
                txt13 = F1[12];
                txt14 = F1[13];
                txt15 = F1[14];
            }
            catch (NullReferenceException)
            {
            }
        }
        /// <summary>
        /// LAc, outA, inA and LDs are read in the first loop and Locatn, Locatn2, Locatn3 and Hght
        /// in the label loop, all at the same index as Lkm, so each needs at least Lkm.Count items.
        /// Stations are taken in list order; a decreasing pair gives a negative interval and a
        /// negative contribution.
        /// </summary>
        public void CreateTable(List<double> Lkm, List<double> LAc, List<double> outA, List<double> inA, List<Point3d> Locatn, List<Point3d> Locatn2, List<Point3d> Locatn3, List<double> Hght, List<double> LDs)
        {
            setTexts();
            List<string> sxt1 = new List<string>();
            List<string> sxt2 = new List<string>();
            List<string> sxt3 = new List<string>();
            List<string> sxt4 = new List<string>();
            List<string> sxt5 = new List<string>();
            List<string> sxt6 = new List<string>();
            List<string> sxt7 = new List<string>();
            List<string> sxt8 = new List<string>();
            List<string> sxt9 = new List<string>();
            List<List<string>> txtData = new List<List<string>>();
            DeverEditoru dv = new DeverEditoru();
            // Rows 0 and 1 of every column are headers (title only in the first column, then
            // headings), so station k lands at row k+2, which is why the label loop reads index
            // k+2.
            sxt1.Add(txt1); sxt2.Add(""); sxt3.Add(""); sxt4.Add(""); sxt5.Add(""); sxt6.Add(""); sxt7.Add(""); sxt8.Add(""); sxt9.Add("");
            sxt1.Add(txt2); sxt2.Add(txt3); sxt3.Add(txt4); sxt4.Add(txt5); sxt5.Add(txt6); sxt6.Add(txt7); sxt7.Add(txt8); sxt8.Add(txt9); sxt9.Add(txt10);
            double summ=0;
            double summ2 = 0;
            double summ3 = 0;

            // Example with km=hcm=aln=0, Lkm={0,20}, LAc={10,14}: at k=0 the interval and total
            // show 0; at k=1 the interval is 20 and the total is 0 + (10+14)*0.5*20 = 240, which
            // is then added to summ.
            for (int k = 0; k < Lkm.Count; k++)
            {
                sxt1.Add(dv.kmName(Lkm[k].ToString(), km));
                if (k == 0)
                {
                    sxt2.Add((Math.Round(0.0, km)).ToString());
                    sxt6.Add((Math.Round(0.0, hcm)).ToString());
                    sxt7.Add((Math.Round(0.0, hcm)).ToString());
                    sxt8.Add((Math.Round(0.0, hcm)).ToString());
                }
                else
                {
                    sxt2.Add((Math.Round((Lkm[k] - Lkm[k - 1]), km)).ToString());
                    // The shown total is round(summ + this segment), computed before summ is
                    // advanced below, whereas summ adds the rounded segment, so the two can differ
                    // in the last digit.
                    sxt6.Add((Math.Round((summ + ((LAc[k] + LAc[k - 1]) * 0.5) * (Lkm[k] - Lkm[k - 1])), hcm)).ToString());
                    sxt7.Add((Math.Round((summ2 + ((outA[k] + outA[k - 1]) * 0.5) * (Lkm[k] - Lkm[k - 1])), hcm)).ToString());
                    sxt8.Add((Math.Round((summ3 + ((inA[k] + inA[k - 1]) * 0.5) * (Lkm[k] - Lkm[k - 1])), hcm)).ToString());
                }
                if (k!=0)
                { 
                // Advancing after the display lines makes row k show the total through station k;
                // k=0 is skipped since there is no previous station.
                summ = summ + Math.Round(((LAc[k] + LAc[k - 1]) * 0.5) * (Lkm[k] - Lkm[k - 1]), hcm);
                summ2 = summ2 + Math.Round(((outA[k] + outA[k - 1]) * 0.5) * (Lkm[k] - Lkm[k - 1]), hcm) ;
                summ3 = summ3 + Math.Round(((inA[k] + inA[k - 1]) * 0.5) * (Lkm[k] - Lkm[k - 1]), hcm) ;

                }

                sxt3.Add((Math.Round(LAc[k], aln)).ToString());
                // outA and inA are written with plain ToString, without the aln rounding used for
                // LAc and LDs.
                sxt4.Add((outA[k]).ToString());
                sxt5.Add((inA[k]).ToString());
                sxt9.Add((Math.Round(LDs[k],aln)).ToString());
            }
            // Only sxt1–sxt8 become table columns; sxt9 feeds the first label of each station.
            txtData.Add(sxt1);
            txtData.Add(sxt2);
            txtData.Add(sxt3);
            txtData.Add(sxt4);
            txtData.Add(sxt5);
            txtData.Add(sxt6);
            txtData.Add(sxt7);
            txtData.Add(sxt8);
            // Cancelling the prompt leaves the drawing untouched and discards the computed text.
            PromptPointResult ppr = ed.GetPoint("\n"+txt11+"\n");
            if (ppr.Status == PromptStatus.OK)
            {
                // The Table is set up in memory with the database's current table style, colour
                // index 7 and zero line weight; it joins the database only inside the transaction
                // below.
                Table tb = new Table();
                tb.TableStyle = db.Tablestyle;
                tb.Color = Color.FromColorIndex(ColorMethod.ByColor, 7);
                tb.LineWeight = LineWeight.LineWeight000;

                // Rows = Lkm.Count + 2 and columns = 8; three stations give a 5 × 8 table with
                // 15-unit columns.
                tb.SetSize(sxt1.Count, txtData.Count());
                tb.SetRowHeight(3);
                tb.SetColumnWidth(15);
                tb.Position = ppr.Value;


                for (int x = 0; x < sxt1.Count; x++)
                {
                    for (int y = 0; y < txtData.Count(); y++)
                    {
                        // Cells are addressed [row, column] while txtData is [column][row], hence
                        // the swapped indices; every cell text gets a trailing space.
                        tb.Cells[x, y].TextString = txtData[y][x].ToString()+" ";
                        // The title row gets height 6 with text height 2, the heading row 3.5 with
                        // 1, both centred; each row height is reassigned once per column with the
                        // same value.
                        if (x == 0 || x == 1)
                        {
                            if(x==0)
                            {
                                tb.Rows[x].Height = 6;
                                tb.Cells[x, y].TextHeight = 2;
                            }
                            else
                            {
                                tb.Rows[x].Height = 3.5;
                                tb.Cells[x, y].TextHeight = 1;

                            }
                            tb.Cells[x, y].Alignment = CellAlignment.MiddleCenter;

                        }
                        else
                        {
                            tb.Rows[x].Height = 3;
                            tb.Cells[x, y].TextHeight = 1;
                            // Data rows colour column 3 (outA) with index 1 and column 4 (inA)
                            // with index 3; in the last row only, the running-total columns 6 and
                            // 7 get the same pair so the final sums stand out.
                            if (y == 3)
                            {
                                tb.Cells[x, y].ContentColor = Color.FromColorIndex(ColorMethod.ByColor, 1);
                            }
                            if (y == 4)
                            {
                                tb.Cells[x, y].ContentColor = Color.FromColorIndex(ColorMethod.ByColor, 3);
                            }
                            if (y == 6  && x==(sxt1.Count-1))
                            {
                                tb.Cells[x, y].ContentColor = Color.FromColorIndex(ColorMethod.ByColor, 1);
                            }
                            if (y == 7 && x == (sxt1.Count - 1))
                            {
                                tb.Cells[x, y].ContentColor = Color.FromColorIndex(ColorMethod.ByColor, 3);
                            }
                            tb.Cells[x, y].Alignment = CellAlignment.MiddleRight;

                        }

                    }
                }

                // Called after all contents and sizes are set so the table geometry reflects them
                // before it is added.
                tb.GenerateLayout();


                // The lock wraps the writes; if anything throws before Commit, disposing the
                // transaction discards the table and every label together.
                using (DocumentLock docLock = AcadDoc.LockDocument())
                {
                    using (Transaction tr = AcadDoc.Database.TransactionManager.StartTransaction())
                    {

                        BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                        // The table goes to model space, found through the working database's
                        // block table.
                        BlockTableRecord btr = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;


                        btr.AppendEntity(tb);
                        tr.AddNewlyCreatedDBObject(tb, true);
                        // Labels go to the current space, which can be a layout while the table
                        // sits in model space.
                        BlockTableRecord btr1 = tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;
                        // sxt1.Count - 2 equals Lkm.Count, so this makes one group of four labels
                        // per station.
                        for (int k = 0; k < sxt1.Count - 2; k++)

                        {

                            DBText bi = new DBText();

                            bi.SetDatabaseDefaults();
                            bi.Height = Hght[k];
                            bi.Color = bilgiRenk;
                            // Prefix, a space, then the station's rounded LDs value from sxt9 at
                            // the header offset.
                            bi.TextString = txt12 + " " +sxt9[k+2];
                            bi.Position = Locatn[k];
                            btr1.AppendEntity(bi);
                            tr.AddNewlyCreatedDBObject(bi, true);

                            DBText dık = new DBText();

                            dık.SetDatabaseDefaults();
                            dık.Height = Hght[k];
                            dık.Color = bilgiRenk;
                            // txtData[2] is sxt3, so this shows the rounded LAc value.
                            dık.TextString = txt13 + " "+ txtData[2][k+2];
                            dık.Position = Locatn2[k];
                            btr1.AppendEntity(dık);
                            tr.AddNewlyCreatedDBObject(dık, true);


                            DBText dışh = new DBText();

                            dışh.SetDatabaseDefaults();
                            dışh.Height = Hght[k];
                            dışh.Color = outARenk;

                            dışh.TextString = txt14 + " " + sxt4[k + 2];
                            dışh.Position = Locatn3[k];
                            btr1.AppendEntity(dışh);
                            tr.AddNewlyCreatedDBObject(dışh, true);
            

                            DBText içh = new DBText();

                            içh.SetDatabaseDefaults();
                            içh.Height = Hght[k];
                            içh.Color = inARenk;
                            içh.TextString = txt15 + " " + sxt5[k + 2];
                            // Placed below Locatn3 by the vertical gap between Locatn2 and
                            // Locatn3, at Z = 0: Locatn2.Y = 100 and Locatn3.Y = 95 give Y = 90.
                            içh.Position = new Point3d(Locatn3[k].X,Locatn3[k].Y-Math.Abs(Locatn2[k].Y- Locatn3[k].Y),0);
                            btr1.AppendEntity(içh);
                            tr.AddNewlyCreatedDBObject(içh, true);



                        }
                        // Commit makes the table and all labels permanent in one step.
                        tr.Commit();
                    }
                }
            }
        }
    }
  
}
