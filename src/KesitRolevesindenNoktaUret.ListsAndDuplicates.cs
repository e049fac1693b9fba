/*
 * Builds a station-by-offset design table for a chosen alignment, fills a second grid with
 * imported points, and flags duplicate or nearby points. button5_ClickESKISI samples stations at a
 * fixed step between the typed start and end stations. For each station it reads a profile
 * elevation and a cross slope, either from superelevation or from the typed right/left slopes. It
 * then writes a design row, a "Mevcut:" row and a "Fark:" row into dataGridView1 for that station.
 * Offsets typed in row 0 are cached in doubleOfsetler by dataGridView1_CellEndEdit, and the design
 * step reads them by column. Shared fields such as egimStyle, sourceMode, kmlerAll and noktaDef
 * carry state between the handlers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using Autodesk.Civil.Settings;
using Autodesk.Civil;

namespace _valmeTia
{
    public partial class KesitRolevesindenNoktaUret : Form
    {
        /// <summary>
        /// Rebuilds the design rows of dataGridView1. It keeps only the first two rows, because row
        /// 0 holds the offsets that dataGridView1_CellEndEdit copies into doubleOfsetler. It fills
        /// four parallel lists in which index i always describes the same station. A second
        /// transaction then writes the grid.
        /// </summary>
        private void button5_ClickESKISI(object sender, EventArgs e)
        {
            while (dataGridView1.Rows.Count > 2)
            {
                dataGridView1.Rows.RemoveAt(dataGridView1.Rows.Count - 1);
            }
            List<double> kmler = new List<double>();
            List<double> yukseklikler = new List<double>();
            List<double> KazikRum = new List<double>();
            List<double> DarmadDlg = new List<double>();
            // egimStyle must be refreshed from the radio buttons here, because the station loop
            // below branches on it.
            hangiEgimTipi();
            // These typed slopes are only used when egimStyle is 0. They are then applied
            // unchanged to every station.
            string sagEgim = removeNonDigits(textBox6.Text);
            string solEgim = removeNonDigits(textBox5.Text);
            double sag = Convert.ToDouble(sagEgim);
            double sol = Convert.ToDouble(solEgim);
            TinSurface surf = null;
            // Stations are computed only when listBox3 has items; otherwise kmler stays empty and
            // the grid-writing block below adds no rows.
            if (listBox3.Items.Count > 0)
            {
                using (AcadDoc.LockDocument())
                using (strCOGO = AcadDoc.Database.TransactionManager.StartTransaction())
                {
                    ObjectId guzergahId = getGuzergahId();
                    Alignment alReadster = strCOGO.GetObject(guzergahId, OpenMode.ForWrite) as Alignment;
                    // The profile comes from ProfileList at the listBox2 selection; its elevations
                    // are only read when sourceMode is 1.
                    oProfileId = ProfileList[listBox2.SelectedIndex].ObjectId;
                    Profile o_profile = strCOGO.GetObject(oProfileId, OpenMode.ForRead) as Profile;
                    if (sourceMode == 2)
                    {
                        // In sourceMode 2 the surface is picked by the listBox1 index among the
                        // document's surface ids, and its elevations are read later per offset,
                        // not per station.
                        ObjectsID = CivDoc.GetSurfaceIds()[listBox1.SelectedIndex];
                        surf = strCOGO.GetObject(ObjectsID, OpenMode.ForWrite) as TinSurface;
                    }
                    double solegim = Convert.ToDouble(solEgim);
                    double sagegim = Convert.ToDouble(sagEgim);
                    double ilbosgzrL = alReadster.Length;
                    double ilbosgzrS = alReadster.StartingStation;

                    // The typed start and end stations replace the alignment's own starting
                    // station and length, which are read just above and then overwritten.
                    startKM = Convert.ToDouble(removeNonDigits(textBox7.Text));
                    endKM = Convert.ToDouble(removeNonDigits(textBox8.Text));
                    ilbosgzrS = startKM;
                    ilbosgzrL = endKM;
                    // The end test runs before the next station is computed, so the last sample
                    // can pass endKM. With start 100, end 125 and step 10, stations 100, 110, 120
                    // and 130 are added and the loop stops at i=4. If start is not below end, it
                    // breaks at once with nothing added. The 1000000 cap bounds the loop, for
                    // example when the step is zero.
                    for (int i = 0; i < 1000000; i++)
                    {
                        if (ilbosgzrS >= endKM) break;
                        ilbosgzrS = startKM + i * Convert.ToDouble(textBox4.Text);
                        kmler.Add(ilbosgzrS);
                        // Only sourceMode 1 stores a real elevation, rounded to 3 decimals; the
                        // other modes store 0 so that yukseklikler stays as long as kmler.
                        if (sourceMode == 1) 
                        {
                            yukseklikler.Add(Math.Round(o_profile.ElevationAt(ilbosgzrS), 3));
                        }
                        else if (sourceMode == 2) 
                        {
                            yukseklikler.Add(Math.Round(0.0, 3)); 
                        }
                        else 
                        {
                            yukseklikler.Add(Math.Round(0.0, 3));
                        }
                        // egimStyle 1 takes shoulder cross slopes from the alignment's
                        // superelevation at this station; egimStyle 0 uses the typed slopes.
                        if (egimStyle == 1)
                        {
                            // A station without superelevation writes a message and takes a zero
                            // slope, so KazikRum and DarmadDlg stay as long as kmler.
                            try
                            {
                                KazikRum.Add(Math.Round(alReadster.GetCrossSlopeAtStation(ilbosgzrS, SuperelevationCrossSegmentType.RightShoulder, false), 3));
                                DarmadDlg.Add(Math.Round(alReadster.GetCrossSlopeAtStation(ilbosgzrS, SuperelevationCrossSegmentType.LeftShoulder, false), 3));
                            }
                            catch (InvalidOperationException)
                            {
                                ed.WriteMessage("\nGüzergahta Dever tanımı yapılmalı \n");
                                KazikRum.Add(0.0);
                                DarmadDlg.Add(0.0);
                            }
                        }
                        else if (egimStyle == 0)
                        {
                            // Right slope goes to KazikRum and left slope to DarmadDlg, matching
                            // the RightShoulder/LeftShoulder order in the superelevation branch.
                            KazikRum.Add(Math.Round(sag, 3));
                            DarmadDlg.Add(Math.Round(sol, 3));
                        }
                    }
                    //ESKİSİ
                    if (kmler.Count > 0 && kmler[kmler.Count - 1] != endKM)
                    {
                        if (kmler[kmler.Count - 1] < endKM)
                        {
                            kmler.Add(Math.Round(endKM, 3));
                            yukseklikler.Add(Math.Round(sourceMode == 1 ? o_profile.ElevationAt(endKM) : 0.0, prz));
                            if (egimStyle == 1)
                            {
                                try
                                {
                                    KazikRum.Add(Math.Round(alReadster.GetCrossSlopeAtStation(endKM, SuperelevationCrossSegmentType.RightShoulder, false), 3));
                                    DarmadDlg.Add(Math.Round(alReadster.GetCrossSlopeAtStation(endKM, SuperelevationCrossSegmentType.LeftShoulder, false), 3));
                                }
                                catch (InvalidOperationException)
                                {
                                    ed.WriteMessage("\nGüzergahta Dever tanımı yapılmalı \n");
                                    KazikRum.Add(0.0);
                                    DarmadDlg.Add(0.0);
                                }
                            }
                            else if (egimStyle == 0)
                            {
                                KazikRum.Add(Math.Round(sag, 3));
                                DarmadDlg.Add(Math.Round(sol, 3));
                            }

                        }
                        else if (kmler[kmler.Count - 1] > endKM)
                        {
                            // The last entry is removed from all four lists together so that index
                            // i still refers to one station across them.
                            kmler.RemoveAt(kmler.Count - 1);
                            yukseklikler.RemoveAt(yukseklikler.Count - 1);
                            KazikRum.RemoveAt(KazikRum.Count - 1);
                            DarmadDlg.RemoveAt(DarmadDlg.Count - 1);
                            kmler.Add(Math.Round(endKM, 3));
                            yukseklikler.Add(Math.Round(sourceMode == 1 ? o_profile.ElevationAt(endKM) : 0.0, prz));
                            if (egimStyle == 1)
                            {
                                try
                                {
                                    KazikRum.Add(Math.Round(alReadster.GetCrossSlopeAtStation(endKM, SuperelevationCrossSegmentType.RightShoulder, false), 3));
                                    DarmadDlg.Add(Math.Round(alReadster.GetCrossSlopeAtStation(endKM, SuperelevationCrossSegmentType.LeftShoulder, false), 3));
                                }
                                catch (InvalidOperationException)
                                {
                                    ed.WriteMessage("\nGüzergahta Dever tanımı yapılmalı \n");
                                    KazikRum.Add(0.0);
                                    DarmadDlg.Add(0.0);
                                }
                            }
                            else if (egimStyle == 0)
                            {
                                KazikRum.Add(Math.Round(sag, 3));
                                DarmadDlg.Add(Math.Round(sol, 3));
                            }
                        }
                    }
                    //ESKİSİ
                    kmlerAll.Clear();
                    for (int i = 0; i < kmler.Count; i++)
                    {
                        kmlerAll.Add(0 + kmler[i]);
                    }
                    strCOGO.Commit();
                }
            }

            // A pending edit on the new row is ended before rows are added.
            if (dataGridView1.CurrentRow != null && dataGridView1.CurrentRow.IsNewRow)
            {
                dataGridView1.EndEdit();
            }

            // This block runs even when listBox3 is empty; kmler is then empty and only the lock
            // and an empty transaction happen.
            using (AcadDoc.LockDocument())
            using (strCOGO = AcadDoc.Database.TransactionManager.StartTransaction())
            {
                // PointLocation overwrites these through ref; NaN marks them as not yet set.
                double xxx = double.NaN;
                double yyy = double.NaN;
                ObjectId guzergahId = getGuzergahId();
                Alignment alReadster = strCOGO.GetObject(guzergahId, OpenMode.ForWrite) as Alignment;
                // The surface opened above closed with its transaction, so it is opened again here.
                if (sourceMode == 2) surf = strCOGO.GetObject(ObjectsID, OpenMode.ForRead) as TinSurface;
                // Each station adds three rows in order: design, "Mevcut:" and "Fark:".
                // dataGridView1_CellEndEdit relies on this triple to compute Fark from the other
                // two.
                for (int i = 0; i < kmler.Count; i++)
                {
                    dataGridView1.Rows.Add();
                    // The station label is built by kmName from the station's current-culture
                    // text, which kmName parses back with the same culture.
                    dataGridView1[0, dataGridView1.Rows.Count - 1].Value = kmName(kmler[i].ToString(), prz) + " Dizayn:";
                    // Column j+1 pairs with doubleOfsetler[j]; the first column holds the row
                    // label.
                    for (int j = 0; j < dataGridView1.Columns.Count - 1; j++)
                    {
                        if (sourceMode == 1)
                        {
                            // The sign of the row-0 offset picks the side. A non-negative offset
                            // uses the right slope; a negative one uses the left slope with the
                            // offset's absolute value. Slopes are in percent, hence 0.01. For
                            // elevation 100, offset 4 and slope -2.5, the value is 100 +
                            // 4*(-2.5)*0.01 = 99.9.
                            if (Convert.ToDouble(dataGridView1[j + 1, 0].Value.ToString()) >= 0)
                            {
                                dataGridView1[j + 1, dataGridView1.Rows.Count - 1].Value = (yukseklikler[i] + Math.Round(doubleOfsetler[j] * KazikRum[i] * 0.01, 3)).ToString();
                            }
                            else
                            {
                                dataGridView1[j + 1, dataGridView1.Rows.Count - 1].Value = (yukseklikler[i] + Math.Round(Math.Abs(doubleOfsetler[j]) * DarmadDlg[i] * 0.01, 3)).ToString();
                            }
                        }
                        else if (sourceMode == 2) 
                        {
                            try
                            {
                                // Station and signed offset are turned into XY on the alignment,
                                // and the surface elevation there becomes the cell value. A point
                                // off the alignment writes "0".
                                alReadster.PointLocation(kmler[i], doubleOfsetler[j], ref xxx, ref yyy);
                                double kot = surf.FindElevationAtXY(xxx, yyy);
                                dataGridView1[j + 1, dataGridView1.Rows.Count - 1].Value = Math.Round(kot, 3).ToString();
                            }
                            catch (PointNotOnEntityException)
                            {
                                dataGridView1[j + 1, dataGridView1.Rows.Count - 1].Value = "0";
                            }
                        }

                    }
                    dataGridView1.Rows.Add();
                    dataGridView1[0, dataGridView1.Rows.Count - 1].Value = "Mevcut:";
                    dataGridView1.Rows.Add();
                    dataGridView1[0, dataGridView1.Rows.Count - 1].Value = "Fark:";
                }
                strCOGO.Commit();
            }
            // Only kmler and yukseklikler are cleared; the slope lists are local and are rebuilt
            // on the next call.
            kmler.Clear();
            yukseklikler.Clear();
            statusCheck();
        }
        private void kmMatcher()
        {
            List<double> plyEast = new List<double>();
            List<double> plyNorth = new List<double>();
            List<double> plyElev = new List<double>();
            List<double> km = new List<double>();
            List<double> LineofsetVAL = new List<double>();
            List<double> ofsetDegerleri = new List<double>();
            for (int i = 0; i < dataGridView2.Rows.Count; i++)
            {
                plyEast.Add(Convert.ToDouble(dataGridView2[1, i].Value));
                plyNorth.Add(Convert.ToDouble(dataGridView2[2, i].Value));
                plyElev.Add(Convert.ToDouble(dataGridView2[3, i].Value));
            }
            LineofsetVAL.Add(Convert.ToDouble(dataGridView2[1, 0].Value));
            LineofsetVAL.Add(Convert.ToDouble(dataGridView2[2, 0].Value));
            LineofsetVAL.Add(Convert.ToDouble(dataGridView2[3, 0].Value));
            LineofsetVAL.Add(Convert.ToDouble(dataGridView2[4, 0].Value));
            LineofsetVAL.Add(Convert.ToDouble(dataGridView2[5, 0].Value));
            for (int i = 3; i < (dataGridView1.Rows.Count - 2) / 3; i = i + 3)
            {
                // Only the text before the first space of the row label is parsed as the station.
                string text = dataGridView2[0, i].Value.ToString().Split(' ')[0];
                km.Add(Convert.ToDouble(text));
                ofsetDegerleri.Add(Convert.ToDouble(dataGridView2[1, i].Value));
                ofsetDegerleri.Add(Convert.ToDouble(dataGridView2[2, i].Value));
                ofsetDegerleri.Add(Convert.ToDouble(dataGridView2[3, i].Value));
                ofsetDegerleri.Add(Convert.ToDouble(dataGridView2[4, i].Value));
                ofsetDegerleri.Add(Convert.ToDouble(dataGridView2[5, i].Value));
            }
        }
        #region ActionEvents
        /// <summary>
        /// Choosing an alignment clears the active profile, the profile list and the point grid. It
        /// then lists that alignment's profiles and sets the station range from it. An
        /// ArgumentOutOfRangeException from a -1 selection index is swallowed.
        /// </summary>
        private void listBox3_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                ActiveProfile = null;
                listBox2.ClearSelected();
                dataGridView2.Rows.Clear();
                ProfileList.Clear();
                ActiveAlignment.Clear();
                // ActiveAlignment is cleared first so it holds only the alignment chosen now.
                ActiveAlignment.Add(Tum_Alignment_list[listBox3.SelectedIndex]);
                profilLister(Tum_Alignment_list[listBox3.SelectedIndex]);
            
                if (listBox3.SelectedItems.Count > 0)
                {
                    // The chosen alignment stays selected (resetting to the first item here made
                    // every choice fall back to the first alignment).
                    var guz = getGuzergahId();
                    setRange(guz);
                }
                statusCheck();
            }
            catch (ArgumentOutOfRangeException)
            {
            }
        }
        /// <summary>
        /// Groups every COGO point into square cells of size tol by truncating easting/northing
        /// divided by tol. The first point seen in a cell is kept, and each later point in the same
        /// cell is marked in the grid. With tol 0.5, eastings 100.2 and 100.4 both fall in cell 200
        /// and match. Eastings 100.49 and 100.51 fall in cells 200 and 201 and are not paired.
        /// </summary>
        private void DetectDuplicateCogoPoints(double tol)
        {
            var dict = new Dictionary<string, CogoPoint>();

            using (AcadDoc.LockDocument())
            using (Transaction st = db.TransactionManager.StartTransaction())
            {
                CogoPointCollection pts = CivDoc.CogoPoints;

                foreach (ObjectId id in pts)
                {
                    CogoPoint pt = st.GetObject(id, OpenMode.ForRead) as CogoPoint;
                    if (pt == null) continue;

                    int Ebucket = (int)(pt.Easting / tol);
                    int Nbucket = (int)(pt.Northing / tol);

                    string key = Ebucket + "_" + Nbucket;
                    if (!dict.ContainsKey(key))
                    {
                        dict.Add(key, pt);
                    }
                    else
                    {
                        MarkDuplicateInGrid(pt);
                    }
                }

                st.Commit();
            }
        }
        /// <summary>
        /// Compares column 0 text with the point number and colors every row that matches, so
        /// repeated numbers in the grid are all marked.
        /// </summary>
        private void MarkDuplicateInGrid(CogoPoint pt)
        {
            for (int i = 0; i < dataGridView2.Rows.Count; i++)
            {
                object val = dataGridView2[0, i].Value; // PointNumber column index = 0
                if (val != null && val.ToString() == pt.PointNumber.ToString())
                {
                    dataGridView2.Rows[i].DefaultCellStyle.BackColor = Color.Magenta;
                    dataGridView2.Rows[i].DefaultCellStyle.ForeColor = Color.White;
                }
            }
        }
        /// <summary>
        /// Compares each row only with the one directly above it. The later row is marked when both
        /// east and north differ by less than tol; for example, with tol 0.01, rows at (500.000,
        /// 200.000) and (500.005, 200.008) match. Rows whose cells fail to parse in the current
        /// culture are skipped.
        /// </summary>
        private void MarkClosePointsInGrid(double tol)
        {
            if (dataGridView2.Rows.Count < 2) return;

            for (int i = 1; i < dataGridView2.Rows.Count; i++)
            {
                DataGridViewRow prev = dataGridView2.Rows[i - 1];
                DataGridViewRow curr = dataGridView2.Rows[i];

                if (prev.IsNewRow || curr.IsNewRow) continue;

                // Column indexes: PointNo=0, East=1, North=2
                if (!double.TryParse(prev.Cells[1].Value?.ToString(), out double prevE)) continue;
                if (!double.TryParse(prev.Cells[2].Value?.ToString(), out double prevN)) continue;
                if (!double.TryParse(curr.Cells[1].Value?.ToString(), out double currE)) continue;
                if (!double.TryParse(curr.Cells[2].Value?.ToString(), out double currN)) continue;

                if (Math.Abs(currE - prevE) < tol && Math.Abs(currN - prevN) < tol)
                {
                    curr.DefaultCellStyle.BackColor = Color.Magenta;
                    curr.DefaultCellStyle.ForeColor = Color.White;
                    curr.Tag = "DUP";
                }
            }
        }

        /// <summary>
        /// The prof argument is not read; ActiveProfile is taken from the listBox2 selection.
        /// </summary>
        public void readPVIs(Profile prof)
        {
            ActiveProfile = ProfileList[listBox2.SelectedIndex];
        }

        /// <summary>
        /// Choosing a profile clears any surface selection in listBox1 and sets designSourceMode to
        /// 1, so profile and surface are never selected together. Exceptions while reading the
        /// profile are swallowed.
        /// </summary>
        private void listBox2_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (listBox2.SelectedIndex < 0) return; // ← TAK GEÇ (SelectionChanged tetiklendiğinde SelectedIndex geçici -1 olabiliyor)
            if (listBox1.SelectedIndex < 0) { }
            else listBox1.ClearSelected();

            designSourceMode = 1;
            statusCheck();
            try
            {
                ActiveProfile = null;
                readPVIs(ProfileList[listBox2.SelectedIndex]);
            }
            catch (System.Exception) { /* sessiz yut */ }
        }
        #endregion ActionEvents
        /// <summary>
        /// Formats a station as "thousands+rest". The hundreds, tens and units are found by
        /// stripping remainders and concatenated without a separator. For "1230.25": thousands 1,
        /// hundreds 2, tens 3, units 0.25, giving "1+230.25". For 1205, tens is 0, giving "1+205".
        /// A negative station uses the absolute value and gains a leading '-'.
        /// </summary>
        public string kmName(String km, int prezisyon)
        {
            double thousands = ((Math.Abs(Convert.ToDouble(km)) - (Math.Abs(Convert.ToDouble(km)) % 1000)) / 1000);
            double hundreds = ((Math.Abs(Convert.ToDouble(km) % 1000) - (Math.Abs(Convert.ToDouble(km)) % 1000 % 100)) / 100);
            double tens = ((Math.Abs(Convert.ToDouble(km)) - (thousands * 1000) - (hundreds * 100) - ((Math.Abs(Convert.ToDouble(km)) - (thousands * 1000) - (hundreds * 100)) % 10)) / 10);
            double units = Math.Round((Math.Abs(Convert.ToDouble(km)) - thousands * 1000 - hundreds * 100 - tens * 10), prezisyon);

            String yeniKM;
            if (Convert.ToDouble(km) >= 0)
               yeniKM = String.Concat(thousands.ToString(), "+", hundreds.ToString(), tens.ToString(), units.ToString());
            else
                yeniKM = String.Concat('-', thousands.ToString(), "+", hundreds.ToString(), tens.ToString(), units.ToString());
            return yeniKM;
        }

        /// <summary>
        /// Opens the alignment and records its length. If it has no superelevation curves, a
        /// user-defined curve is added from the line at the starting station to the line at the
        /// ending station. It then classifies the first critical station as automatic when both
        /// shoulder slopes are non-zero, otherwise manual. Only the manual case appends the
        /// start-station shoulder slopes to deverlerSOL and deverlerSAG.
        /// </summary>
        public void readONEDever(ObjectId aligmentID)
        {
            try
            {
                alRead = null;

                using (AcadDoc.LockDocument())
                using (str = AcadDoc.Database.TransactionManager.StartTransaction())
                {
                    int codedType = 0;
                    alRead = str.GetObject(aligmentID, OpenMode.ForRead) as Alignment;
                    AlignmentLength = alRead.Length;
                    critikStationNumber = 0;
                    // gzrghNo counts how many times this method has run.
                    gzrghNo = gzrghNo + 1;
                    if (alRead.SuperelevationCurves.Count == 0)
                    {
                        AlignmentEntityCollection aec = alRead.Entities;
                        AlignmentLine aeCritical = aec.EntityAtStation(alRead.StartingStation) as AlignmentLine;
                        AlignmentSubEntityLine seSubCritical = aeCritical[0] as AlignmentSubEntityLine;
                        AlignmentLine aeSubCritical = aec.EntityAtStation(alRead.EndingStation) as AlignmentLine;
                        AlignmentSubEntityLine seSubEndCritical = aeSubCritical[0] as AlignmentSubEntityLine;
                        alRead.SuperelevationCurves.AddUserDefinedCurve((AlignmentSubEntity)seSubCritical, (AlignmentSubEntity)seSubEndCritical);
                    }
                    int kritikIstasyonSayisi = 0;
                    foreach (var critStat in alRead.SuperelevationCriticalStations)
                    {
                        kritikIstasyonSayisi++;
                    }

                    // After this loop codedType holds the last value of the enum; it is not read
                    // later in this method.
                    foreach (int slopeType in Enum.GetValues(typeof(SuperelevationCrossSegmentType)))
                    {
                        codedType = slopeType;
                    }
                    string otoManEger = "";
                    if (alRead.SuperelevationCriticalStations[0].GetSlope(SuperelevationCrossSegmentType.LeftShoulder) != 0 && alRead.SuperelevationCriticalStations[0].GetSlope(SuperelevationCrossSegmentType.RightShoulder) != 0)
                    {
                        otoManEger = "Otomatik";
                    }
                    else
                    {
                        otoManEger = "Manuel";
                    }
                    if (otoManEger == "Manuel")
                    {
                        if (alRead.SuperelevationCriticalStations != null)
                        {
                            double curezymSOL = alRead.GetCrossSlopeAtStation(alRead.StartingStation, SuperelevationCrossSegmentType.LeftShoulder, false);
                            double curezymSAG = alRead.GetCrossSlopeAtStation(alRead.StartingStation, SuperelevationCrossSegmentType.RightShoulder, false);
                            deverlerSOL.Add(curezymSOL);
                            deverlerSAG.Add(curezymSAG);
                        }
                    }
                    else
                    {
                    }
                    str.Commit();

                }
            }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Superelevation mode also runs deverCheck, which disables button5 when the alignment has
        /// no superelevation.
        /// </summary>
        private void radioButton1_CheckedChanged(object sender, EventArgs e)
        {
            hangiEgimTipi();
            deverCheck();
        }

        /// <summary>
        /// Typed-slope mode needs no superelevation, so button5 is always enabled.
        /// </summary>
        private void radioButton2_CheckedChanged(object sender, EventArgs e)
        {
            hangiEgimTipi();
            button5.Enabled = true;
        }
        private void hangiEgimTipi()
        {
            if(radioButton1.Checked == true)
            {
                egimStyle = 1;
            }
            else
            {
                egimStyle = 0;
            }
        }
        /// <summary>
        /// Probes the alignment's cross slope at its starting station; the values are discarded,
        /// and only whether the call throws matters. A NullReferenceException, such as no alignment
        /// being found, is swallowed and leaves button5 enabled.
        /// </summary>
        private void deverCheck()
        {
            try
            {
                button5.Enabled = true;
                using (AcadDoc.LockDocument())
                using (strCOGO = AcadDoc.Database.TransactionManager.StartTransaction())
                {
                    ObjectId guzergahId = getGuzergahId();
                    Alignment Devrd_alignment = strCOGO.GetObject(guzergahId, OpenMode.ForWrite) as Alignment;
                    try
                    {
                        double ddrgn = Math.Round(Devrd_alignment.GetCrossSlopeAtStation(Devrd_alignment.StartingStation, SuperelevationCrossSegmentType.RightShoulder, false), 3);
                        double ddlfg = Math.Round(Devrd_alignment.GetCrossSlopeAtStation(Devrd_alignment.StartingStation, SuperelevationCrossSegmentType.LeftShoulder, false), 3);

                    }
                    catch (InvalidOperationException)
                    {
                        ed.WriteMessage("\nGüzergahta Dever tanımı yapılmalı \n");
                        button5.Enabled = false;
                    }
                    strCOGO.Commit();

                }
            }
            catch (NullReferenceException)
            { }
        }
        /// <summary>
        /// Editing row 0 rebuilds doubleOfsetler from every column after the first. In rows above 2
        /// whose index divides by 3 (3, 6, 9…), the edited cell is treated as Mevcut. The row above
        /// is the design row, and the row below receives design minus Mevcut rounded to 3 decimals:
        /// 100.25 and 100.10 give 0.15. The Fark cell is only written when both cells have text.
        /// </summary>
        private void dataGridView1_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            if (simpleTableMode) return;
            if (e.RowIndex == 0)
            {
                doubleOfsetler.Clear();
                for (int i = 0; i < dataGridView1.Columns.Count - 1; i++)
                {
                    doubleOfsetler.Add(Convert.ToDouble(dataGridView1[i + 1, 0].Value.ToString()));
                }

            }
            if (e.RowIndex > 2)
            {
                if (e.RowIndex % 3 == 0)
                {
                    var val1 = dataGridView1[e.ColumnIndex, e.RowIndex - 1].Value;
                    var val2 = dataGridView1[e.ColumnIndex, e.RowIndex].Value;
                    if (val1 != null && !string.IsNullOrEmpty(val1.ToString()))
                    {
                        if (val2 != null && !string.IsNullOrEmpty(val2.ToString()))
                        {
                            dataGridView1[e.ColumnIndex, e.RowIndex + 1].Value = Math.Round(Convert.ToDouble(dataGridView1[e.ColumnIndex, e.RowIndex - 1].Value) - Convert.ToDouble(dataGridView1[e.ColumnIndex, e.RowIndex].Value), 3);
                        }
                    }
                }
            }
        }
        private void BT_FileImport_Click(object sender, EventArgs e)
        {
            // The form drops TopMost and hides while the import dialog is open, then comes back on
            // top after it closes.
            TopMost = false;
            this.Hide();
            FileImport filformm = new FileImport();
            filformm.numericUpDown1.Value = 4;
            filformm.radyo1 = true;
            filformm.ShowDialog();
            // filEC is read after ShowDialog returns; DeverListeDoldur lays this flat array out
            // into dataGridView2.
            noktaDef = filformm.filEC;
            Show();
            TopMost = true;
            DeverListeDoldur(0, "D");
            // fileStatus is set after DeverListeDoldur because that method resets it to false.
            fileStatus = true;
            // The import fills dataGridView2; the points are matched once button5 has rebuilt the design rows.
            button5.PerformClick();
            tablodanTabloya();
            statusCheck();
        }
        /// <summary>
        /// Clears dataGridView2 and, only for "D", fills it from noktaDef in row-major order, kolon
        /// values per row. With kolon 4 and 12 values, it adds 3 rows and cell (j, i) =
        /// noktaDef[i*4 + j]. Integer division drops a trailing partial row.
        /// </summary>
        public void DeverListeDoldur(int b, string c) //Tablodan tabloya atıyor..
        {
            dataGridView2.Rows.Clear();

            if (c == "D") //Deverli tablo oluşacaksa..
            {

                if (noktaDef != null)
                {
                    for (int i = 0; i < noktaDef.Length / kolon; i++)
                    {


                        dataGridView2.Rows.Add(new object[] { ""});
                        for (int j = 0; j < kolon; j++)
                        {
                            dataGridView2[j, i].Value = noktaDef[i * kolon + j];
                        }
                    }
                }
            }

            fileStatus = false;
        }
        /// <summary>
        /// Does nothing when the drawing has no COGO points. Otherwise it opens the first point
        /// group inside a transaction and runs noktaListeci there.
        /// </summary>
        public void NoktaListeleyici()
        {
            PointGroupCollection pgc = CivDoc.PointGroups;
            CogoPointCollection cogoPointColl = CivilApplication.ActiveDocument.CogoPoints;
            if (cogoPointColl.Count != default(uint))
            {
                ObjectId pgObj = pgc[0];

                using (AcadDoc.LockDocument())
                using (strCOGO = AcadDoc.Database.TransactionManager.StartTransaction())
                {
                    PointGroup pg;
                    pg = pgObj.GetObject(OpenMode.ForRead) as PointGroup;
                    noktaListeci();
                    strCOGO.Commit();
                }
            }
        }
        /// <summary>
        /// Reorders only the on-screen order of offset columns by ascending offset; column indexes
        /// stay the same, so the pairing of column j+1 with doubleOfsetler[j] is kept. Offsets come
        /// from the header text in simpleTableMode and from the row-0 cell otherwise. Offsets 5, -3
        /// and 0 end up shown as -3, 0, 5 at display positions 1 to 3. OrderBy keeps equal offsets
        /// in their column order.
        /// </summary>
        private void SortOffsetColumns()
        {
            if (dataGridView1.Columns.Count <= 1) return;

            List<(double val, DataGridViewColumn col)> cols = new List<(double, DataGridViewColumn)>();

            for (int c = 1; c < dataGridView1.Columns.Count; c++)
            {
                var col = dataGridView1.Columns[c];

                // Try parse from header first
                double parsed;
                if (simpleTableMode)
                {
                    if (!double.TryParse(col.HeaderText, out parsed)) continue;
                }
                else
                {
                    // If your header is text, use the row-0 cell value instead
                    object v = dataGridView1[c, 0].Value;
                    if (v == null || !double.TryParse(v.ToString(), out parsed)) continue;
                }

                cols.Add((parsed, col));
            }

            if (cols.Count == 0) return; // Hiçbiri offset değilse (ör. KM / Uyarı kolonları)

            cols = cols.OrderBy(x => x.val).ToList();

            // DisplayIndex 1'den başlayarak ata
            for (int k = 0; k < cols.Count; k++)
                cols[k].col.DisplayIndex = k + 1;
        }
        /// <summary>
        /// Flags rows in dataGridView2 whose station and X are both within the textBox12 tolerance
        /// (0.02 when empty or unparsable) of an earlier row. The first row is never flagged and
        /// the last row is not checked. With tolerance 0.02, a row at station 100.01, X 5.015 after
        /// a row at 100.00, X 5.000 is marked, and each flagged row counts once.
        /// </summary>
        private void DetectDuplicateByKmOffset()
        {
            // ===== KULLANICI MESAFELERİ =====
            double tolKm = ParseDoubleSafe(textBox12.Text, 0.02);   // KM farkı eşik
            double tolX = tolKm;                                    // X farkı eşik
            double tolY = tolKm;                                    // Y farkı eşik
                                                                    // ==============================

            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;

            if (dataGridView2.Rows.Count <= 1)
                return;

            KmFormatRemover kmCleaner = new KmFormatRemover();
            int duplicateCount = 0;

            for (int i = 1; i < dataGridView2.Rows.Count - 1; i++)
            {
                DataGridViewRow currentRow = dataGridView2.Rows[i];

                object currKmObj = currentRow.Cells[1].Value;
                object currXObj = currentRow.Cells[2].Value;

                if (currKmObj == null || currXObj == null)
                    continue;

                // Station text goes through KMformatRemover before parsing; rows whose station or
                // X cannot be parsed are skipped.
                double currKm = ParseDoubleSafe(kmCleaner.KMformatRemover(currKmObj.ToString()), double.NaN);
                double currX = ParseDoubleSafe(currXObj.ToString(), double.NaN);

                if (double.IsNaN(currKm) || double.IsNaN(currX))
                    continue;

                // The backward scan stops at the first earlier row whose station differs by more
                // than tolKm, so matches are found only when rows are ordered by station.
                for (int j = i - 1; j >= 0; j--)
                {
                    DataGridViewRow prevRow = dataGridView2.Rows[j];

                    object prevKmObj = prevRow.Cells[1].Value;
                    object prevXObj = prevRow.Cells[2].Value;

                    if (prevKmObj == null || prevXObj == null)
                        continue;

                    double prevKm = ParseDoubleSafe(kmCleaner.KMformatRemover(prevKmObj.ToString()), double.NaN);
                    double prevX = ParseDoubleSafe(prevXObj.ToString(), double.NaN);

                    if (double.IsNaN(prevKm) || double.IsNaN(prevX))
                        continue;

                    double kmDiff = Math.Abs(currKm - prevKm);

                    if (kmDiff > tolKm)
                        break;

                    double xDiff = Math.Abs(currX - prevX);

                    // Kullanıcının verdiği X eşiğine göre
                    if (xDiff <= tolX)
                    {
                        currentRow.DefaultCellStyle.BackColor = Color.Magenta;
                        currentRow.Tag = "DUP";

                        duplicateCount++;
                        break;
                    }
                }
            }

            ed.WriteMessage($"\nToplam duplicate: {duplicateCount}");
        }
        /// <summary>
        /// Tries three parses in order and returns fallback for blank input or when all fail. First
        /// is invariant culture with NumberStyles.Float, which takes "1.234" as 1.234 and rejects
        /// "18,02437" because thousands separators are not allowed. Second is Turkish culture,
        /// which reads "18,02437" as 18.02437. Last, commas are replaced with dots and the
        /// invariant parse is tried again.
        /// </summary>
        private double ParseDoubleSafe(string s, double fallback)
        {
            if (string.IsNullOrWhiteSpace(s)) return fallback;

            // invariant
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                return d;

            // Türkçe (18,02437)
            if (double.TryParse(s, NumberStyles.Any, new CultureInfo("tr-TR"), out d))
                return d;

            // virgülü noktaya çevir
            s = s.Replace(',', '.');
            if (double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out d))
                return d;

            return fallback;
        }


    }
}
