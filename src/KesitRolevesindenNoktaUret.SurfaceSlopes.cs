/*
 * Moves each point from the lists kmNoktaTablosuAlimdan, ofsetNoktaTablosuAlimdan and
 * kotNoktaTablosuAlimdan onto the nearest station row and offset column of dataGridView1. Each
 * elevation is corrected with longitudinal and cross slopes sampled from a Civil 3D TIN surface,
 * and the result is written into the table along with A-B differences coloured against
 * kotTolerance. The slope helpers turn station/offset into XY through the alignment and read
 * surface elevations, using one-sided differences and shorter steps near surface edges. button11
 * fills blank B cells by linear interpolation across offsets, and textBox1_Leave recolours A-B
 * rows. The grid layout is shared state: row 0 holds offsets, row 1 a type name per column, and
 * from usedRows on each station owns three rows (A, B, A-B), with grid column c matching list
 * index c-1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;

namespace _valmeTia
{
    public partial class KesitRolevesindenNoktaUret : Form
    {
        private void Button6_SurfaceMode_ESKISI()
        {
            // All progress and skip reasons go to the AutoCAD command line, so a run that writes
            // nothing can be traced from these messages.
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            ed.WriteMessage("\n================ SURFACE MODE START ================\n");

            // Each guard returns before the document is locked or the grid touched. The three
            // point lists are later read at the same index r, so the ofset and kot lists must be
            // at least as long as the km list.
            if (listBox1.SelectedIndex < 0) { ed.WriteMessage("\n[SURFACE] listBox1 surface seçili değil."); return; }
            if (kmlerAll == null || kmlerAll.Count == 0) { ed.WriteMessage("\n[SURFACE] kmlerAll boş. (Design tablo km listesi yok)"); return; }
            if (kmNoktaTablosuAlimdan == null || kmNoktaTablosuAlimdan.Count == 0 ||
                ofsetNoktaTablosuAlimdan == null || ofsetNoktaTablosuAlimdan.Count == 0 ||
                kotNoktaTablosuAlimdan == null || kotNoktaTablosuAlimdan.Count == 0)
            { ed.WriteMessage("\n[SURFACE] Alım listesi boş. (runButton2 çalışmış olmalı)"); return; }

            string surfaceName = listBox1.SelectedItem.ToString();

            // These overwrite the tolerance fields that the Leave handlers also set, so this run
            // always uses the text boxes as they stand now.
            kmTolerance = Convert.ToDouble(removeNonDigits(textBox9.Text));
            ofsetTolerance = Convert.ToDouble(removeNonDigits(textBox10.Text));
            kotTolerance = Convert.ToDouble(removeNonDigits(textBox1.Text));
            ed.WriteMessage($"\n[SURFACE] kmTol={kmTolerance} ofsTol={ofsetTolerance} kotTol={kotTolerance}");

            // ---------------- Tablo ofsetleri (Ofset satırı) ----------------
            // Bu liste kolon -> tablo ofset eşlemesi için lazım
            ofsetlerAll.Clear();
            // Column 0 is skipped, so ofsetlerAll[i] belongs to grid column i+1. A blank or
            // unparseable header still adds 0.0 so that the index mapping never shifts.
            for (int col = 1; col < dataGridView1.Columns.Count; col++)
            {
                object ov = dataGridView1[col, 0].Value; // Ofset satırı burada SABİT
                if (ov == null) { ofsetlerAll.Add(0.0); continue; }

                double ofVal;
                if (double.TryParse(ov.ToString(), out ofVal)) ofsetlerAll.Add(ofVal);
                else ofsetlerAll.Add(0.0);
            }

            // ofsetlerAll gets one entry per column after the first, so this only triggers when
            // the grid has at most one column.
            if (ofsetlerAll == null || ofsetlerAll.Count == 0) { ed.WriteMessage("\n[SURFACE] ofsetlerAll boş (tablo başlığında ofset yok)."); return; }

            // ---------------- Profil tipi memory ----------------
            List<int> profilTipi = new List<int>();
            // profilTipi[i] is the position of the row-1 text of column i+1 in StringList under an
            // exact ordinal match. A blank cell or an unknown name gives 0, which later means "no
            // slope correction".
            for (int col = 1; col < dataGridView1.Columns.Count; col++)
            {
                int idx = 0;
                object tv = dataGridView1[col, 1].Value;
                if (tv != null)
                {
                    string tip = tv.ToString();
                    for (int t = 0; t < StringList.Count; t++)
                    {
                        if (string.Equals(tip, StringList[t], StringComparison.Ordinal)) { idx = t; break; }
                    }
                }
                profilTipi.Add(idx);
            }

            // Sampling distances are floored at 0.1 so that a zero or tiny tolerance still gives a
            // usable finite-difference step.
            double sampleStationDist = Math.Max(kmTolerance, 0.1);
            double sampleOffsetDist = Math.Max(ofsetTolerance, 0.1);
            ed.WriteMessage($"\n[SURFACE] sampleStationDist={sampleStationDist:0.###} sampleOffsetDist={sampleOffsetDist:0.###}");

            // The document lock and read-only transaction are held for the whole point loop
            // because every slope sample opens the alignment and surface through them. An early
            // return disposes the transaction without committing it.
            using (AcadDoc.LockDocument())
            using (Transaction tr = AcadDoc.Database.TransactionManager.StartTransaction())
            {
                ObjectId alId = getGuzergahId();
                Alignment guzergah = tr.GetObject(alId, OpenMode.ForRead) as Alignment;
                if (guzergah == null) { ed.WriteMessage("\n[SURFACE] Alignment null."); return; }

                CivilDocument civilDoc = CivilApplication.ActiveDocument;
                ObjectId surfaceId = ObjectId.Null;

                // Only TinSurface objects are considered. The name match ignores case and the
                // first match wins.
                foreach (ObjectId sId in civilDoc.GetSurfaceIds())
                {
                    TinSurface s = tr.GetObject(sId, OpenMode.ForRead) as TinSurface;
                    if (s == null) continue;
                    if (string.Equals(s.Name, surfaceName, StringComparison.OrdinalIgnoreCase))
                    {
                        surfaceId = sId;
                        break;
                    }
                }

                if (surfaceId == ObjectId.Null) { ed.WriteMessage("\n[SURFACE] TinSurface bulunamadı: " + surfaceName); return; }

                TinSurface tinSurface = tr.GetObject(surfaceId, OpenMode.ForRead) as TinSurface;
                if (tinSurface == null) { ed.WriteMessage("\n[SURFACE] TinSurface null."); return; }

                // Each point is handled on its own. A point that matches no station or offset is
                // skipped silently, leaving its table cell as it was.
                for (int r = 0; r < kmNoktaTablosuAlimdan.Count; r++)
                {
                    double km = kmNoktaTablosuAlimdan[r];
                    double ofs = ofsetNoktaTablosuAlimdan[r];
                    double surfaceAsbuiltKot = kotNoktaTablosuAlimdan[r];

                    int kmIndex = -1;
                    double bestKmDiff = double.MaxValue;
                    // The scan stops at the first table km within kmTolerance, which is not always
                    // the closest one. With no such km it ends with the nearest one, and the check
                    // below then rejects it.
                    for (int idx = 0; idx < kmlerAll.Count; idx++)
                    {
                        double d = Math.Abs(kmlerAll[idx] - km);
                        if (d < bestKmDiff) { bestKmDiff = d; kmIndex = idx; }
                        if (d <= kmTolerance) { kmIndex = idx; break; }
                    }
                    if (bestKmDiff > kmTolerance || kmIndex < 0) continue;

                    double profilKm = kmlerAll[kmIndex];

                    int ofsIndex = -1;
                    double bestOfsDiff = double.MaxValue;
                    // Same search over offset columns, but a miss here is not final. The radio
                    // buttons below decide what happens to a point whose nearest column is farther
                    // than ofsetTolerance.
                    for (int idx = 0; idx < ofsetlerAll.Count; idx++)
                    {
                        double d = Math.Abs(ofsetlerAll[idx] - ofs);
                        if (d < bestOfsDiff) { bestOfsDiff = d; ofsIndex = idx; }
                        if (d <= ofsetTolerance) { ofsIndex = idx; break; }
                    }

                    bool ofsNotFound = (bestOfsDiff > ofsetTolerance);
                    if (ofsNotFound)
                    {
                        // radioButton4 drops such points. radioButton5 keeps the nearest column
                        // found above, which exists whenever ofsetlerAll is non-empty.
                        // radioButton3 targets a column at the value enyakinTamsayi returns and
                        // creates it if needed. With none of them checked, the nearest column is
                        // also used.
                        if (radioButton4.Checked) continue;

                        if (radioButton5.Checked)
                        {
                            if (ofsIndex < 0) continue;
                        }
                        else if (radioButton3.Checked)
                        {
                            double nearestInt = enyakinTamsayi(ofs);

                            bool exists = false;
                            for (int j = 0; j < ofsetlerAll.Count; j++)
                            {
                                // The 1e-9 comparison treats a header equal to nearestInt as the
                                // same column, so a second column with that offset is not added.
                                if (Math.Abs(ofsetlerAll[j] - nearestInt) <= 1e-9) { exists = true; break; }
                            }
                            if (!exists) stunEkle(nearestInt);

                            // Both ofsetlerAll and profilTipi are re-read from the grid after
                            // stunEkle, so the ofsIndex search and later type lookups use the
                            // columns as they stand now, not the snapshot taken before the loop.
                            ofsetlerAll.Clear();
                            for (int col = 1; col < dataGridView1.Columns.Count; col++)
                            {
                                object ov2 = dataGridView1[col, 0].Value;
                                if (ov2 == null) { ofsetlerAll.Add(0.0); continue; }
                                double ofVal2;
                                if (double.TryParse(ov2.ToString(), out ofVal2)) ofsetlerAll.Add(ofVal2);
                                else ofsetlerAll.Add(0.0);
                            }

                            profilTipi.Clear();
                            for (int col = 1; col < dataGridView1.Columns.Count; col++)
                            {
                                int idx = 0;
                                object tv = dataGridView1[col, 1].Value;
                                if (tv != null)
                                {
                                    string tipAdi = tv.ToString();
                                    for (int t = 0; t < StringList.Count; t++)
                                    {
                                        if (string.Equals(tipAdi, StringList[t], StringComparison.Ordinal)) { idx = t; break; }
                                    }
                                }
                                profilTipi.Add(idx);
                            }

                            // The column is looked up by exact value rather than by the earlier
                            // nearest index, because the column order may have changed.
                            ofsIndex = -1;
                            for (int oi = 0; oi < ofsetlerAll.Count; oi++)
                            {
                                if (Math.Abs(ofsetlerAll[oi] - nearestInt) <= 1e-9) { ofsIndex = oi; break; }
                            }

                            if (ofsIndex < 0) continue;
                        }
                    }

                    if (ofsIndex < 0) continue;

                    int tip = 0;
                    // The range check protects against profilTipi being shorter than ofsetlerAll.
                    // When it fails, type 0 (no correction) is used.
                    if (ofsIndex >= 0 && ofsIndex < profilTipi.Count) tip = profilTipi[ofsIndex];

                    // Slopes are sampled at the table station profilKm but at the point's own
                    // offset ofs. Either slope stays 0 if the surface has no elevation around that
                    // spot.
                    SurfaceSlopeResult surfaceSlope = GetSurfaceSlopesAtPoint(
                        guzergah,
                        tinSurface,
                        profilKm,
                        ofs,
                        sampleStationDist,
                        sampleOffsetDist,
                        ed
                    );

                    double dKmMesafe = 0.0;
                    double slopeSec = 0.0;
                    double dOfsetMesafe = 0.0;

                    // Surface modunda BOYLAMA: boylama egim.btn eskiyle AYNI kalsın (surface'tan)
                    dKmMesafe = surfaceSlope.Longitudinal;

                    // Types 1 and 3 carry the point across to the column offset. The vertical
                    // change is the offset difference times the cross slope. For example, ofs 3.4
                    // and column 3.5 give dOfs 0.1, and with cross -0.02 that makes dZsec -0.002.
                    if (tip == 1 || tip == 3)
                    {
                        double targetOfs = ofsetlerAll[ofsIndex];
                        double dOfs = targetOfs - ofs;

                        slopeSec = surfaceSlope.Cross;

                        // dikey düzeltme = ofset farkı * enine eğim
                        dOfsetMesafe = dOfs * slopeSec;

                        ed.WriteMessage($"\n[SURFACE-YSLOPE] KM={km:0.###} " +
                                        $"AlimOfs={ofs:0.###} " +
                                        $"TargetOfs={targetOfs:0.###} " +
                                        $"dOfs={dOfs:0.###} " +
                                        $"Cross={slopeSec:0.#####} " +
                                        $"dZsec={dOfsetMesafe:0.#####}");
                    }
                    if (tip == 2)
                    {
                        slopeSec = 0.0;
                        dOfsetMesafe = 0.0;
                    }
                    if (tip == 3)
                    {
                        dKmMesafe = 0.0;
                    }

                    // farkKm is the station distance from the point to its table row. Multiplied
                    // by the longitudinal slope it gives the along-road elevation change.
                    double farkKm = profilKm - km;
                    double farksecim = ofsetlerAll[ofsIndex] - ofs;

                    // Per type: 0 keeps the measured elevation unchanged; 2 applies only the
                    // longitudinal term; 3 applies only the cross term; 1 applies both.
                    if (tip == 0) { farkKm = 0; farksecim = 0; dKmMesafe = 0; slopeSec = 0; dOfsetMesafe = 0; }
                    else if (tip == 2) { farksecim = 0; slopeSec = 0; dOfsetMesafe = 0; }
                    else if (tip == 3)
                    {
                        farkKm = 0;
                        dKmMesafe = 0;

                        ed.WriteMessage($"\n[TYPE3-CHECK][SURF] " +
                            $"dOfs={farksecim:0.###} " +
                            $"cross={slopeSec:0.#####} " +
                            $"dZsec={dOfsetMesafe:0.#####}");
                    }

                    double kesitRolevesindenGelenKot;
                    // Worked type 1 case: point km 100.00 at elevation 50.000, table km 100.05,
                    // longitudinal 0.02, dZsec -0.002. That gives 50.000 + 0.05*0.02 - 0.002 =
                    // 49.999.
                    kesitRolevesindenGelenKot = surfaceAsbuiltKot + farkKm * dKmMesafe + dOfsetMesafe;
                    kesitRolevesindenGelenKot = Math.Round(kesitRolevesindenGelenKot, 3);
                    // After rounding to three decimals, any magnitude below 0.0005 is a zero that
                    // may carry a minus sign. Setting 0.0 makes the cell show 0.000.
                    if (Math.Abs(kesitRolevesindenGelenKot) < 0.0005) kesitRolevesindenGelenKot = 0.0;

                    // Station blocks start at usedRows and take three rows each. For example, with
                    // usedRows 2 and kmIndex 4, row 14 is A, row 15 receives this value and row 16
                    // gets A-B.
                    int rowBase = kmIndex * 3 + usedRows;
                    int targetCol = ofsIndex + 1;

                    // Positions outside the grid are skipped without a message other than the
                    // absence of a SURF-WRITE line.
                    if (rowBase + 2 < dataGridView1.Rows.Count && targetCol < dataGridView1.Columns.Count)
                    {
                        dataGridView1[targetCol, rowBase + 1].Value = kesitRolevesindenGelenKot.ToString("0.000");

                        // A-B is written only when the A cell parses as a number. Otherwise the
                        // old difference cell is left as it was.
                        object aVal = dataGridView1[targetCol, rowBase].Value;
                        double dVal;
                        if (aVal != null && double.TryParse(aVal.ToString(), out dVal))
                        {
                            double dkot = Math.Round(dVal - kesitRolevesindenGelenKot, 3);
                            if (Math.Abs(dkot) < 0.0005) dkot = 0.0;

                            DataGridViewCell cell = dataGridView1[targetCol, rowBase + 2];
                            cell.Value = dkot.ToString("0.000");
                            cell.Style.ForeColor = Color.Red;

                            // The colouring here matches textBox1_Leave: a difference of exactly
                            // kotTolerance stays unhighlighted, and only a larger one gets a red
                            // background.
                            if (Math.Abs(dkot) > kotTolerance)
                            {
                                cell.Style.BackColor = Color.Red;
                                cell.Style.ForeColor = Color.White;
                            }
                            else
                            {
                                cell.Style.BackColor = Color.Empty;
                                cell.Style.ForeColor = Color.Red;
                            }
                        }

                        ed.WriteMessage($"\n[SURF-WRITE] kmIndex={kmIndex} ofsIndex={ofsIndex} rowBase={rowBase} col={targetCol} mevcut={kesitRolevesindenGelenKot:0.000}");
                    }
                }

                tr.Commit();
            }

            // statusCheck resets button11. It is then turned back on whenever button6 is enabled,
            // independent of the profile checks in statusCheck.
            statusCheck();
            interpolButonu = true;
            if (button6.Enabled && interpolButonu) button11.Enabled = true; else interpolButonu = false;
            ed.WriteMessage("\n================ SURFACE MODE END ==================\n");
        }
        /// <summary>
        /// Returns the longitudinal and cross slopes as rise per unit distance. A slope that cannot
        /// be measured stays 0.0, so callers cannot tell "flat" from "no data".
        /// </summary>
        private SurfaceSlopeResult GetSurfaceSlopesAtPoint(
            Alignment guzergah,
            TinSurface surface,
            double station,
            double offset,
            double sampleStationDist,
            double sampleOffsetDist,
            Editor ed)
        {
            SurfaceSlopeResult result = new SurfaceSlopeResult
            {
                Longitudinal = 0.0,
                Cross = 0.0
            };

            // Boylama için adaptif adım dizisi: önce hedef, sonra küçülebiliriz
            double[] longFactors = { 1.0, 0.5, 0.1 };

            foreach (double factor in longFactors)
            {
                double dist = sampleStationDist * factor;
                if (dist <= 0.0) continue;

                double slopeLong;
                bool okLong = TryEstimateLongitudinalSlope(
                    guzergah,
                    surface,
                    station,
                    offset,
                    dist,
                    out slopeLong);

                // The first factor that gives any estimate wins, so smaller factors are tried only
                // when the larger ones find no surface data at all.
                if (okLong)
                {
                    result.Longitudinal = slopeLong;
                    break;
                }
            }

            // Enine için adaptif adım dizisi
            double[] crossFactors = { 1.0, 0.5, 0.1 };

            // With the 0.1 floor on sampleOffsetDist, factor 0.1 gives a start of 0.01. That is
            // already below the helper's 0.05 cutoff, so only one sample pair is taken at it.
            foreach (double factor in crossFactors)
            {
                double dist = sampleOffsetDist * factor;
                if (dist <= 0.0) continue;

                double slopeCross;
                bool okCross = TryEstimateCrossSlope(
                    guzergah,
                    surface,
                    station,
                    offset,
                    dist,
                    out slopeCross);

                if (okCross)
                {
                    result.Cross = slopeCross;
                    break;
                }
            }

            return result;
        }
        /// <summary>
        /// Gives the profile slope mProf and cross slope mSec at a station/offset. Without surface
        /// mode they come from a design profile and from superelevation or typed percentages; with
        /// surface mode they come from central differences on the surface. Every branch catches its
        /// own exceptions and falls back to 0.
        /// </summary>
        private void GetSlopesAtPoint(
            bool useSurfaceMode,
            Profile profile,
            Alignment alignment,
            Autodesk.Civil.DatabaseServices.Surface surface,
            double station,
            double offset,
            double kmTol,
            double ofsTol,
            out double mProf,
            out double mSec)
        {
            mProf = 0.0;
            mSec = 0.0;

            if (!useSurfaceMode)
            {
                // Memory design/proposed tablolarında ikisi de memory'den
                try
                {
                    double loc = station;
                    double epsS = 0.01;
                    // Forward difference over 0.01 along the profile. ElevationAt past the profile
                    // end throws, which the catch turns into a slope of 0.
                    double kot1 = profile.ElevationAt(loc);
                    double kot2 = profile.ElevationAt(loc + epsS);
                    if (Math.Abs(epsS) > 1e-9) mProf = (kot2 - kot1) / epsS;
                }
                catch { mProf = 0.0; }

                try
                {
                    // When egimStyle is 1, the alignment's superelevation gives the cross slope:
                    // the right shoulder-median segment for positive offsets, the median segment
                    // otherwise. Other styles read textBox6 for the right side and textBox5 for
                    // the left. Both are percentages, so 2 becomes 0.02, and an offset of exactly
                    // 0 uses the left value.
                    if (egimStyle == 1)
                    {
                        if (offset > 0.0)
                            mSec = alignment.GetCrossSlopeAtStation(station, SuperelevationCrossSegmentType.RightShoulderMedian, false);
                        else
                            mSec = alignment.GetCrossSlopeAtStation(station, SuperelevationCrossSegmentType.Median, false);
                    }
                    else
                    {
                        double sag = Convert.ToDouble(removeNonDigits(textBox6.Text)) * 0.01;
                        double sol = Convert.ToDouble(removeNonDigits(textBox5.Text)) * 0.01;
                        mSec = (offset > 0.0) ? sag : sol;
                    }
                }
                catch { mSec = 0.0; }
                return;
            }
            else
            {
                // Boylama:
                try
                {
                    // The half-step is at least 0.01. The slope is (elevation ahead - elevation
                    // behind) / (2 * step), taken at the same offset.
                    double stepKm = Math.Max(kmTol, 0.01);

                    double xa = 0.0, ya = 0.0, xb = 0.0, yb = 0.0;
                    alignment.PointLocation(station - stepKm, offset, ref xa, ref ya);
                    alignment.PointLocation(station + stepKm, offset, ref xb, ref yb);

                    double elevA = surface.FindElevationAtXY(xa, ya);
                    double elevB = surface.FindElevationAtXY(xb, yb);

                    mProf = (elevB - elevA) / (2.0 * stepKm);
                }
                catch { mProf = 0.0; }

                // IP1 -> enine:
                try
                {
                    // Same central difference across the road at a fixed station. A point off the
                    // surface makes FindElevationAtXY fail and the slope falls to 0 rather than
                    // trying a shorter step.
                    double step = Math.Max(ofsTol, 0.01);

                    double x1 = 0.0, y1 = 0.0, x2 = 0.0, y2 = 0.0;
                    alignment.PointLocation(station, offset - step, ref x1, ref y1);
                    alignment.PointLocation(station, offset + step, ref x2, ref y2);

                    double elev1 = surface.FindElevationAtXY(x1, y1);
                    double elev2 = surface.FindElevationAtXY(x2, y2);

                    mSec = (elev2 - elev1) / (2.0 * step);
                }
                catch { mSec = 0.0; }
            }
        }
        /// <summary>
        /// Estimates the cross slope at a fixed station, first with a central difference at offset
        /// ± dist. Near a surface edge it falls back to a one-sided difference against the centre
        /// point, and if that also fails it halves dist. It gives up once dist would drop below
        /// 0.05 or after six attempts.
        /// </summary>
        private bool TryEstimateCrossSlope(
            Alignment align,
            TinSurface surface,
            double station,
            double offset,
            double initialStep,
            out double slope)
        {
            slope = 0.0;
            double dist = initialStep;

            for (int it = 0; it < 6; it++)
            {
                double zMinus;
                bool okMinus = TryGetSurfaceElevationAtStationOffset(
                    align, surface, station, offset - dist, out zMinus);

                double zPlus;
                bool okPlus = TryGetSurfaceElevationAtStationOffset(
                    align, surface, station, offset + dist, out zPlus);

                // Klasik simetrik
                if (okMinus && okPlus)
                {
                    // With both samples, the slope is (zPlus - zMinus) / (2 * dist). For example,
                    // 10.20 and 10.10 at dist 0.5 give 0.1.
                    slope = (zPlus - zMinus) / (2.0 * dist);
                    return true;
                }

                // Sadece sağ var -> (uzak nokta - merkez) / ofset
                if (!okMinus && okPlus)
                {
                    double zCenter;
                    if (TryGetSurfaceElevationAtStationOffset(
                        align, surface, station, offset, out zCenter))
                    {
                        slope = (zPlus - zCenter) / dist;
                        return true;
                    }
                }

                if (okMinus && !okPlus)
                {
                    double zCenter2;
                    if (TryGetSurfaceElevationAtStationOffset(
                        align, surface, station, offset, out zCenter2))
                    {
                        slope = (zCenter2 - zMinus) / dist;
                        return true;
                    }
                }

                // Halving runs before the cutoff test. A start of 0.1 is tried at 0.1 and 0.05,
                // then stops at 0.025.
                dist *= 0.5;
                if (dist < 0.05) break;
            }

            return false;
        }
        /// <summary>
        /// Longitudinal counterpart of TryEstimateCrossSlope: samples at station ± dist with the
        /// offset held fixed, using the same one-sided fallbacks, halving and 0.05 cutoff.
        /// </summary>
        private bool TryEstimateLongitudinalSlope(
            Alignment align,
            TinSurface surface,
            double station,
            double offset,
            double initialStep,
            out double slope)
        {
            slope = 0.0;
            double dist = initialStep;

            for (int it = 0; it < 6; it++)
            {
                double zMinus;
                bool okMinus = TryGetSurfaceElevationAtStationOffset(
                    align, surface, station - dist, offset, out zMinus);

                double zPlus;
                bool okPlus = TryGetSurfaceElevationAtStationOffset(
                    align, surface, station + dist, offset, out zPlus);

                // Klasik simetrik
                if (okMinus && okPlus)
                {
                    slope = (zPlus - zMinus) / (2.0 * dist);
                    return true;
                }

                // Tek taraf varsa: merkez noktadan uzağa
                if (!okMinus && okPlus)
                {
                    double zCenter;
                    if (TryGetSurfaceElevationAtStationOffset(align, surface, station, offset, out zCenter))
                    {
                        slope = (zPlus - zCenter) / dist;
                        return true;
                    }
                }

                if (okMinus && !okPlus)
                {
                    double zCenter2;
                    if (TryGetSurfaceElevationAtStationOffset(align, surface, station, offset, out zCenter2))
                    {
                        slope = (zCenter2 - zMinus) / dist;
                        return true;
                    }
                }

                dist *= 0.5;
                if (dist < 0.05) break;
            }

            return false;
        }
        /// <summary>
        /// Converts station/offset to world XY through the alignment and reads the surface
        /// elevation there. Any exception, including a point outside the alignment's station range
        /// or outside the surface, and any NaN or infinite result, is reported as false with
        /// elevation 0.
        /// </summary>
        private bool TryGetSurfaceElevationAtStationOffset(
    Alignment align,
    TinSurface surface,
    double station,
    double offset,
    out double elevation)
        {
            elevation = 0.0;

            try
            {
                double x = 0.0, y = 0.0;
                align.PointLocation(station, offset, ref x, ref y);

                elevation = surface.FindElevationAtXY(x, y);

                if (double.IsNaN(elevation) || double.IsInfinity(elevation))
                    return false;

                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Returns the grade of the first profile entity whose station range includes the station,
        /// so at a shared boundary the earlier entity wins. Tangents report their stored grade.
        /// Other entities use a forward difference over 0.001. A station outside every entity gives
        /// 0.
        /// </summary>
        private double GetProfileSlopeAtStation(Profile profile, double station)
        {
            foreach (ProfileEntity pe in profile.Entities)
            {
                double start = pe.StartStation;
                double end = pe.EndStation;

                if (station >= start && station <= end)
                {
                    ProfileTangent pt = pe as ProfileTangent;
                    if (pt != null)
                        return pt.Grade;

                    double k1 = profile.ElevationAt(station);
                    double k2 = profile.ElevationAt(station + 0.001);
                    return (k2 - k1) / 0.001;
                }
            }

            return 0.0;
        }
        private void checkBox1_CheckedChanged(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Re-reads all three tolerances whenever either tolerance box loses focus. Text that fails
        /// TryParse sets that tolerance to 0, unlike the surface run, which passes the text through
        /// removeNonDigits.
        /// </summary>
        private void textBox10_Leave(object sender, EventArgs e)
        {
            if (!double.TryParse(textBox9.Text, out kmTolerance)) kmTolerance = 0.0;
            if (!double.TryParse(textBox10.Text, out ofsetTolerance)) ofsetTolerance = 0.0;
            if (!double.TryParse(textBox1.Text, out kotTolerance)) kotTolerance = 0.0;
        }

        private void textBox9_Leave(object sender, EventArgs e)
        {
            if (!double.TryParse(textBox9.Text, out kmTolerance)) kmTolerance = 0.0;
            if (!double.TryParse(textBox10.Text, out ofsetTolerance)) ofsetTolerance = 0.0;
            if (!double.TryParse(textBox1.Text, out kotTolerance)) kotTolerance = 0.0;
        }

        private void dataGridView2_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            // Only column 0 is reformatted, and only when the text has no '+' yet, so a value
            // already in km form is not reformatted again.
            if (e.ColumnIndex == 0)
            {
                if (dataGridView2[e.ColumnIndex, e.RowIndex].Value != null && !(dataGridView2[e.ColumnIndex, e.RowIndex].Value.ToString().Contains('+')))
                {
                    dataGridView2[e.ColumnIndex, e.RowIndex].Value = kmName(dataGridView2[e.ColumnIndex, e.RowIndex].Value.ToString(), 3);
                }
            }
        }

        // Linear interpolation function
        private void button11_Click(object sender, EventArgs e)
        {
            // En az 2 sütun olsun
            if (dataGridView1.Columns.Count < 2) return;
            // Nothing to do until at least one three-row station block exists below the header
            // rows.
            if (dataGridView1.Rows.Count <= usedRows) return; // hiç profil yazılmamış

            // Ofsetler sabit: sütun sırası (1..Count-1) ile
            List<double> ofset_seti = new List<double>();
            // The offset of each column is its x-coordinate for interpolation. A blank or
            // unparseable header counts as 0.0, so it is not skipped.
            for (int col = 1; col < dataGridView1.Columns.Count; col++)
            {
                object ovv = dataGridView1[col, 0].Value;
                double ofv;
                if (ovv != null && double.TryParse(ovv.ToString(), out ofv))
                    ofset_seti.Add(ofv);
                else
                    ofset_seti.Add(0.0);
            }

            // Tablo satırları: her km için 3 satır → A / B / A-B
            List<List<double>> gercek_kotlar = new List<List<double>>();

            // Only B rows (block start + 1) are read. Blank or non-numeric cells become NaN and
            // are the gaps to fill. The loop stops one short of the last grid row.
            for (int row = usedRows; row < dataGridView1.Rows.Count - 1; row += 3)
            {
                if (row + 1 >= dataGridView1.Rows.Count) break;

                List<double> satirKotlari = new List<double>();
                for (int col = 1; col < dataGridView1.Columns.Count; col++)
                {
                    object vv = dataGridView1[col, row + 1].Value;
                    double v;
                    if (vv != null && double.TryParse(vv.ToString(), out v))
                        satirKotlari.Add(v);
                    else
                        satirKotlari.Add(double.NaN);
                }
                gercek_kotlar.Add(satirKotlari);
            }

            if (gercek_kotlar.Count == 0) return;

            // NaN hücreleri interpolasyonla doldur
            List<List<double>> dolu_kot_tablosu = new List<List<double>>();

            for (int i = 0; i < gercek_kotlar.Count; i++)
            {
                // Every list passed here has one entry per column, the same count as ofset_seti,
                // so LineerInterpolasyon never takes its mismatch exit from this call.
                var result = LineerInterpolasyon(ofset_seti, gercek_kotlar[i]);
                dolu_kot_tablosu.Add(result.Item1);
            }

            // Boş B hücrelerini yaz, ardından A-B doldur
            // A satır indeksleri: usedRows + (0,3,6,...)
            for (int row = usedRows, satirIdx = 0; row < dataGridView1.Rows.Count - 1; row += 3, satirIdx++)
            {
                if (satirIdx >= dolu_kot_tablosu.Count) break;

                for (int col = 1, kolIdx = 0; col < dataGridView1.Columns.Count; col++, kolIdx++)
                {
                    if (kolIdx >= dolu_kot_tablosu[satirIdx].Count) continue;

                    // B satır = row+1
                    if (dataGridView1[col, row + 1].Value == null ||
                        string.IsNullOrWhiteSpace(dataGridView1[col, row + 1].Value.ToString()))
                    {
                        double kot = Math.Round(dolu_kot_tablosu[satirIdx][kolIdx], 3);
                        dataGridView1[col, row + 1].Value = kot.ToString("0.000");

                        // A-B
                        object vA = dataGridView1[col, row].Value;
                        double dA;
                        // The A-B cell is left unchanged when A is not a number. This path writes
                        // no colours, unlike the surface run.
                        if (vA != null && double.TryParse(vA.ToString(), out dA))
                        {
                            double delta = Math.Round(dA - kot, 3);
                            dataGridView1[col, row + 2].Value = delta.ToString("0.000");
                        }
                    }
                }
            }
            statusCheck();
        }
        /// <summary>
        /// Fills NaN entries of the second list using the first as x-positions. A gap between two
        /// valid values is linearly interpolated and rounded to 3 decimals; leading gaps copy the
        /// next valid value and trailing ones the previous. A single valid value fills the whole
        /// list, and none yields zeros. Null lists or different lengths return an empty list. The
        /// second tuple item is always empty.
        /// </summary>
        private (List<double> dolu_kot_tablosu, List<string> vs) LineerInterpolasyon(
    List<double> XMesafeleri, List<double> OfsetMesafeleri)
        {
            List<double> dolu_kot_tablosu = new List<double>();
            List<int> InterpolateFlag = new List<int>();
            List<string> vs = new List<string>();

            // Güvenlik kontrolleri
            if (XMesafeleri == null || OfsetMesafeleri == null) return (dolu_kot_tablosu, vs);
            if (XMesafeleri.Count != OfsetMesafeleri.Count) return (dolu_kot_tablosu, vs);

            int nonNanCount = 0;
            for (int i = 0; i < OfsetMesafeleri.Count; i++)
            {
                if (double.IsNaN(OfsetMesafeleri[i]))
                {
                    InterpolateFlag.Add(0);
                }
                else
                {
                    InterpolateFlag.Add(1);
                    nonNanCount++;
                }
            }

            // Eğer en az iki geçerli nokta varsa interpolasyon yap
            if (nonNanCount > 1)
            {
                int index = 0;
                while (index < InterpolateFlag.Count)
                {
                    if (InterpolateFlag[index] == 1)
                    {
                        // Valid entries pass through unchanged and unrounded. Only interpolated
                        // values are rounded.
                        dolu_kot_tablosu.Add(OfsetMesafeleri[index]);
                        index++;
                        continue;
                    }

                    // Önceki geçerli noktayı bul
                    int prevIndex = -1;
                    for (int i = index - 1; i >= 0; i--)
                    {
                        if (InterpolateFlag[i] == 1)
                        {
                            prevIndex = i;
                            break;
                        }
                    }

                    // Sonraki geçerli noktayı bul
                    int nextIndex = -1;
                    for (int i = index + 1; i < InterpolateFlag.Count; i++)
                    {
                        if (InterpolateFlag[i] == 1)
                        {
                            nextIndex = i;
                            break;
                        }
                    }

                    // This branch is only reachable for lists with no valid entry, which the
                    // nonNanCount test has already excluded.
                    if (prevIndex == -1 && nextIndex == -1)
                    {
                        dolu_kot_tablosu.Add(0.0);
                    }
                    else if (prevIndex == -1 && nextIndex != -1)
                    {
                        // Boşta kalması durumunda değeri sonraki dolu hücre değeri olarak al
                        dolu_kot_tablosu.Add(OfsetMesafeleri[nextIndex]);
                    }
                    else if (nextIndex == -1 && prevIndex != -1)
                    {
                        // Değeri önceki geçerli hücreden al
                        dolu_kot_tablosu.Add(OfsetMesafeleri[prevIndex]);
                    }
                    else
                    {
                        // Lineer interpolasyon yap
                        double xVal = XMesafeleri[index];
                        double x1 = XMesafeleri[prevIndex];
                        double x2 = XMesafeleri[nextIndex];
                        double y1 = OfsetMesafeleri[prevIndex];
                        double y2 = OfsetMesafeleri[nextIndex];

                        // Sıfıra bölme / aşırı küçük farkları engelle
                        if (Math.Abs(x2 - x1) < 1e-7)
                        {
                            dolu_kot_tablosu.Add(y1);
                        }
                        else
                        {
                            // Worked example: x = [-5, 0, 5] and y = [10, NaN, 11] give prev 0 and
                            // next 2, so ((0 - -5) * (11 - 10) / 10) + 10 = 10.5.
                            double interpolatedVal = Math.Round(((xVal - x1) * (y2 - y1) / (x2 - x1)) + y1, 3);
                            dolu_kot_tablosu.Add(interpolatedVal);
                        }
                    }
                    index++;
                }
            }
            else if (nonNanCount == 1)
            {
                // Eğer sadece 1 geçerli nokta varsa onun değerini tüm hücrelere yay
                double singleVal = 0.0;
                for (int i = 0; i < InterpolateFlag.Count; i++)
                {
                    if (InterpolateFlag[i] == 1)
                    {
                        singleVal = OfsetMesafeleri[i];
                        break;
                    }
                }
                for (int i = 0; i < InterpolateFlag.Count; i++)
                {
                    dolu_kot_tablosu.Add(InterpolateFlag[i] == 1 ? OfsetMesafeleri[i] : singleVal);
                }
            }
            else
            {
                // Hiç geçerli nokta yoksa 0 ile doldur
                for (int i = 0; i < InterpolateFlag.Count; i++) dolu_kot_tablosu.Add(0.0);
            }

            return (dolu_kot_tablosu, vs);
        }
        /// <summary>
        /// Writes every value of the nested list to a user-chosen file, one number per line, inner
        /// lists one after another with nothing marking where a row ends. Numbers use the current
        /// culture's format. A NullReferenceException stops writing with no message, and what was
        /// already written is kept.
        /// </summary>
        private void outerListDouble2D(List<List<double>> S1)
        {
            SaveFileDialog saveFileDialog1 = new SaveFileDialog();
            saveFileDialog1.Filter = "txt files (*.txt)|*.txt|All files (*.*)|*.*";
            DataGridView noktaTablosu = new DataGridView();
            DataGridView tableTablosu = new DataGridView();

            if (saveFileDialog1.ShowDialog() == DialogResult.OK)
            {
                using (StreamWriter writer = new StreamWriter(saveFileDialog1.OpenFile()))
                {
                    try
                    {
                        for (int i = 0; i < S1.Count; i++)
                        {
                            for (int j = 0; j < S1[i].Count; j++)
                            {
                                writer.WriteLine(S1[i][j].ToString());
                            }
                        }
                    }
                    catch (NullReferenceException)
                    {

                    }
                }
            }
        }
        // Method to interpolate missing values in the DataGridView
        private void InterpolateMissingValues(List<List<double>> dgw)
        {
            // List indices are used directly as grid column and row, with no offset for header
            // rows or column 0, and every NaN cell gets the text "Hesapla".
            for (int row = 0; row < dgw.Count; row++)
            {
                for (int col = 0; col < dgw[row].Count; col++)
                {
                    if (double.IsNaN(dgw[row][col]))
                    {
                        dataGridView1[col, row].Value = "Hesapla";
                    }
                }
            }
        }
        private void InterpolateMissingValues2()
        {
        }

        private void textBox1_Leave(object sender, EventArgs e)
        {
            // Tolerance'ları güvenli oku
            if (!double.TryParse(textBox9.Text, out kmTolerance)) kmTolerance = 0.0;
            if (!double.TryParse(textBox10.Text, out ofsetTolerance)) ofsetTolerance = 0.0;
            if (!double.TryParse(textBox1.Text, out kotTolerance)) kotTolerance = 0.0;

            // Sadece "A-B" satırlarını boya
            for (int r = usedRows; r + 2 < dataGridView1.Rows.Count; r += 3)
            {
                int abRow = r + 2; // A-B satırı

                for (int col = 1; col < dataGridView1.Columns.Count; col++)
                {
                    object val = dataGridView1[col, abRow].Value;

                    double d;
                    if (val != null && double.TryParse(val.ToString(), out d))
                    {
                        // |A-B| <= tolerance ise beyaz, değilse kırmızı
                        if (Math.Abs(d) <= kotTolerance)
                        {
                            dataGridView1[col, abRow].Style.BackColor = Color.Empty;
                            dataGridView1[col, abRow].Style.ForeColor = Color.Red;

                        }
                        else
                        {
                            dataGridView1[col, abRow].Style.BackColor = Color.Red;
                            dataGridView1[col, abRow].Style.ForeColor = Color.White;
                        }
                    }
                    else
                    {
                        // sayı değilse temiz bırak
                        dataGridView1[col, abRow].Style.BackColor = Color.Empty;
                        dataGridView1[col, abRow].Style.ForeColor = Color.Black;
                    }
                }
            }
        }

        /// <summary>
        /// Disables only buttons 2, 5 and 6. The others keep their current state.
        /// </summary>
        private void objectFreezer()
        {
            button2.Enabled = false;
            button5.Enabled = false;
            button6.Enabled = false;
        }

        /// <summary>
        /// Enables every control that objectFreezer or statusCheck can turn off, without checking
        /// selections or table contents.
        /// </summary>
        private void objectSolver()
        {
            button2.Enabled = true;
            button5.Enabled = true;
            button6.Enabled = true;
            button11.Enabled = true;
            button10.Enabled = true;
            textBox7.Enabled = true;
            textBox8.Enabled = true;
        }
        // Checks the use of button
        private void statusCheck()
        {
            // Default states
            button2.Enabled = false;
            button5.Enabled = false;
            button6.Enabled = false;
            button11.Enabled = false;

            bool profileSelected = listBox3.SelectedItems.Count == 1;
            bool alignmentSelected = listBox2.SelectedItems.Count == 1;
            // Table data means at least one row beyond the usedRows header rows.
            bool tableHasData = dataGridView1.Rows.Count > usedRows;

            if (profileSelected)
            {
                button5.Enabled = true;
            }

            if (profileSelected && alignmentSelected)
            {
                button10.Enabled = true;
                textBox7.Enabled = true;
                textBox8.Enabled = true;
            }

            if (profileSelected && tableHasData)
            {
                button2.Enabled = true;
                button11.Enabled = true;
            }

            // button6: dataGridView2'de dolu hücre var mı?
            if (dataGridView2.Rows.Count > 0)
            {
                bool anyCellFilled = false;
                for (int r = 0; r < dataGridView2.Rows.Count; r++)
                {
                    for (int c = 0; c < dataGridView2.Columns.Count; c++)
                    {
                        var v = dataGridView2[c, r].Value;
                        if (v != null && !string.IsNullOrWhiteSpace(v.ToString()))
                        {
                            anyCellFilled = true;
                            break;
                        }
                    }
                    if (anyCellFilled) break;
                }
                button6.Enabled = anyCellFilled;
            }
        }

        // Event handler for when the Enabled state of button6 changes
        private void button6_EnabledChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Sets sourceMode to 1 and lists profiles for the alignment picked in listBox3. If an item
        /// is selected, the selection is moved to the first entry and the station range is set from
        /// the alignment id. An ArgumentOutOfRangeException from any step is swallowed and skips
        /// statusCheck, so button states stay as they were.
        /// </summary>
        private void button8_Click(object sender, EventArgs e)
        {
            sourceMode = 1;
            label1.Text = "Profil Seç";

            try
            {
                listBox2.Items.Clear();
                profilLister(Tum_Alignment_list[listBox3.SelectedIndex]);

                if (listBox3.SelectedItems.Count > 0)
                {
                    listBox3.SelectedIndex = 0;
                    ObjectId AlignmentId = getGuzergahId();
                    setRange(AlignmentId);
                }

                statusCheck();
            }
            catch (ArgumentOutOfRangeException) { }
        }
    }
}
