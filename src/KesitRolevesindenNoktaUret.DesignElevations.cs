/*
 * Reprojects surveyed points onto a station-by-offset grid in dataGridView1 and reports how far
 * each projected elevation lies from the value already in the grid. Each point comes from the
 * parallel lists kmNoktaTablosuAlimdan, ofsetNoktaTablosuAlimdan and kotNoktaTablosuAlimdan. It is
 * matched to a grid station in kmlerAll and an offset column header, then its elevation is carried
 * across the gap using a grade and a cross slope taken from a Civil 3D profile or TIN surface.
 * button6_Click picks the profile path or hands off to Button6_SurfaceMode. Every path rereads
 * tolerances, offset headers and per-column styles from the form before its loop.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.ApplicationServices;


namespace _valmeTia
{
    public partial class KesitRolevesindenNoktaUret : Form
    {
        #region Eleventh Page (Profile/Surface secildi fakat Listbox2'den profil yada listbox1 seçilmediği zamanlar!!!!)

        /// <summary>
        /// Chooses the computation from the list box selections. With neither selected it only
        /// prints a message. With only listBox1 selected it runs the surface path. Whenever
        /// listBox2 has a selection it runs the profile path below, even if listBox1 is also
        /// selected.
        /// </summary>
        private void button6_Click(object sender, EventArgs e)
        {
            // 1) Active Editor
            Editor acDocEd = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;

            bool profilSecili  = (listBox2.SelectedIndex >= 0);
            bool surfaceSecili = (listBox1.SelectedIndex >= 0);

            // 1) Hiçbiri seçili değilse: sadece mesaj, hiçbir şey hesaplamıyor
            if (!profilSecili && !surfaceSecili)
            {
                acDocEd.WriteMessage("\n[MODE] Profil veya Surface seçilmemiş.");
                return;
            }

            // 2) Profil seçili değilse 
            if (!profilSecili && surfaceSecili)
            {
                // Surface mode is reached only when no profile is selected, so a selected profile
                // always takes precedence over a selected surface.
                acDocEd.WriteMessage("\nSURFACE MODE");
                Button6_SurfaceMode();
                return;
            }


            // 3) Profil seçili ise: eski akışın aynısı
            acDocEd.WriteMessage("\nPROFILE MODE");

            // UI toleransları
            double kazi_Egim = Convert.ToDouble(removeNonDigits(textBox6.Text)) * 0.01;
            // Both slopes are typed as percentages and scaled by 0.01, so an entry of 2 becomes a
            // slope of 0.02. kazi_Egim is later used on the positive-offset side and dolu_Egim on
            // the other side.
            double dolu_Egim = Convert.ToDouble(removeNonDigits(textBox5.Text)) * 0.01;

            // Tolerances go into form fields, not locals, and the matching loop reads them from
            // there. These conversions are not wrapped, so an exception from them leaves the
            // handler before any grid cell is changed.
            kmTolerance    = Convert.ToDouble(removeNonDigits(textBox9.Text));
            ofsetTolerance = Convert.ToDouble(removeNonDigits(textBox10.Text));
            kotTolerance   = Convert.ToDouble(removeNonDigits(textBox1.Text));

            // Tablo ofset başlıkları
            ofsetlerAll.Clear();
            // Column 0 holds no offset, so headers are read from column 1 onward and
            // ofsetlerAll[k] corresponds to grid column k+1. An empty or non-numeric header
            // becomes offset 0.0 instead of being dropped, which keeps that alignment intact.
            for (int j = 1; j < dataGridView1.Columns.Count; j++)
            {
                if (double.TryParse(dataGridView1[j, 0].Value?.ToString(), out double ofsetValue))
                    ofsetlerAll.Add(ofsetValue);
                else
                    ofsetlerAll.Add(0.0);
            }

            // SINIF / KOT / IKSMSFA seçimlerini oku
            List<int> StyleList = new List<int>();
            // StyleList is built over the same columns as ofsetlerAll, so both share an index.
            // Each entry is the position of the row-1 text in StringList under an exact,
            // case-sensitive match. A blank cell, unmatched text and the first StringList entry
            // all yield 0.
            for (int j = 1; j < dataGridView1.Columns.Count; j++)
            {
                int idx = 0;
                string val = dataGridView1[j, 1].Value?.ToString();
                if (!string.IsNullOrEmpty(val))
                {
                    for (int k = 0; k < StringList.Count; k++)
                    {
                        if (string.Equals(val, StringList[k], StringComparison.Ordinal))
                        {
                            idx = k;
                            break;
                        }
                    }
                }
                StyleList.Add(idx);
            }

            // Sonuç doldurma
            if (kmlerAll == null || kmNoktaTablosuAlimdan == null)
                return;

            // The document stays locked while the transaction is open, and the alignment and
            // profile are opened for read only. The early returns below dispose the transaction
            // without committing, and nothing has been written at that point.
            using (AcadDoc.LockDocument())
            using (Transaction acTransaction = AcadDoc.Database.TransactionManager.StartTransaction())
            {
                // If getGuzergahId does not lead to an Alignment, the handler returns silently and
                // leaves the grid untouched.
                Alignment guzergah = acTransaction.GetObject(getGuzergahId(), OpenMode.ForRead) as Alignment;
                if (guzergah == null) return;

                // ProfileList is indexed by listBox2's selected index, so the list and the list
                // box must stay in the same order.
                Profile acProf = acTransaction.GetObject(ProfileList[listBox2.SelectedIndex].ObjectId, OpenMode.ForRead) as Profile;
                if (acProf == null) return;

                // Min and Max let the clamp below work whichever of the profile's start and end
                // stations is larger.
                double minStation = Math.Min(acProf.StartingStation, acProf.EndingStation);
                double maxStation = Math.Max(acProf.StartingStation, acProf.EndingStation);

                // 1) O(n^2) Eşleştir
                for (int i = 0; i < kmNoktaTablosuAlimdan.Count; i++)
                {
                    // The three survey lists are read with the same index, so the offset and
                    // elevation lists must be at least as long as kmNoktaTablosuAlimdan.
                    double kmNoktasi    = kmNoktaTablosuAlimdan[i];
                    double ofsetNoktasi = ofsetNoktaTablosuAlimdan[i];
                    double kotNoktasi   = kotNoktaTablosuAlimdan[i];

                    // En yakın km
                    int kmIndex = -1;
                    double kmMinDist = double.MaxValue;

                    // Scans the grid stations while tracking the closest one, but stops at the
                    // first station within kmTolerance. The match is therefore the first
                    // acceptable station in list order, not necessarily the nearest. Example:
                    // stations 100 and 120, point at 110.5 and tolerance 15 stop at 100 (distance
                    // 10.5), although 120 is nearer (9.5).
                    for (int j = 0; j < kmlerAll.Count; j++)
                    {
                        double dist = Math.Abs(kmlerAll[j] - kmNoktasi);
                        if (dist < kmMinDist)
                        {
                            kmMinDist = dist;
                            kmIndex = j;
                        }
                        if (dist <= kmTolerance) break;
                    }

                    // Points with no station inside kmTolerance are skipped. kmIndex stays
                    // negative only when kmlerAll is empty.
                    if (kmMinDist > kmTolerance || kmIndex < 0)
                        continue;

                    double taranan_kmNoktasi = kmlerAll[kmIndex];

                    // En yakın ofset
                    int ofsetIndex = -1;
                    double ofsetMinDist = double.MaxValue;

                    // Uses the same first-within-tolerance search over the offset headers. It
                    // yields some index whenever ofsetlerAll has entries, even when none of them
                    // is within ofsetTolerance.
                    for (int j = 0; j < ofsetlerAll.Count; j++)
                    {
                        double dist = Math.Abs(ofsetlerAll[j] - ofsetNoktasi);
                        if (dist < ofsetMinDist)
                        {
                            ofsetMinDist = dist;
                            ofsetIndex = j;
                        }
                        if (dist <= ofsetTolerance) break;
                    }

                    // radioButton4 kuralını KORU
                    if (ofsetMinDist > ofsetTolerance && (radioButton4.Checked || ofsetIndex < 0))
                        continue;

                    if (ofsetIndex < 0)
                        continue;

                    // StyleList and ofsetlerAll have the same length, so ofsetIndex is a valid
                    // index here. If the nearest offset lies outside ofsetTolerance and
                    // radioButton4 is unchecked, the point still reaches this line and is written
                    // into that nearest column.
                    int selectedStyle = StyleList[ofsetIndex];

                    // gövde clamp
                    double govde_kmNoktasi = kmNoktasi;
                    // The station used for profile lookups is clamped into the profile's range, so
                    // ElevationAt is only asked for stations the profile covers. The station shift
                    // further down still uses the unclamped kmNoktasi.
                    if (govde_kmNoktasi < minStation) govde_kmNoktasi = minStation;
                    if (govde_kmNoktasi > maxStation) govde_kmNoktasi = maxStation;

                    // The grade is a forward difference over 0.01 station units. At the profile
                    // end both stations equal maxStation, the guard below sees a zero step, and
                    // the grade stays 0.
                    double govde_kmNoktasi2 = govde_kmNoktasi + 0.01;
                    if (govde_kmNoktasi2 > maxStation) govde_kmNoktasi2 = maxStation;

                    // eğimler
                    double govde_kotEgimi = 0.0;
                    double govde_ofsetEgimi = 0.0;
                    double govde_ofsetKot = 0.0;

                    // Styles 1 and 2 take the longitudinal grade from the profile; any other style
                    // leaves it at 0. Example: elevations 100.000 and 100.002 over the 0.01 step
                    // give a grade of 0.2.
                    if (selectedStyle == 1 || selectedStyle == 2)
                    {
                        double govde_kot1 = acProf.ElevationAt(govde_kmNoktasi);
                        double govde_kot2 = acProf.ElevationAt(govde_kmNoktasi2);

                        if (Math.Abs(govde_kmNoktasi2 - govde_kmNoktasi) > 1e-6)
                            govde_kotEgimi = (govde_kot2 - govde_kot1) / (govde_kmNoktasi2 - govde_kmNoktasi);
                    }

                    // Styles 1 and 3 add a cross-slope correction; every other style leaves
                    // govde_ofsetKot at 0.
                    if (selectedStyle == 1 || selectedStyle == 3)
                    {
                        double govde_ofsetBelirle = ofsetlerAll[ofsetIndex];
                        // A surveyed offset within 1e-9 of zero has no side, so the column offset
                        // decides it. A positive value selects the right outside shoulder
                        // (egimStyle 1) or kazi_Egim (otherwise). Zero or negative selects the
                        // left outside shoulder or dolu_Egim.
                        double article_ofsetEgimi = Math.Abs(ofsetNoktasi) < 1e-9 ? govde_ofsetBelirle : ofsetNoktasi;

                        // --- EĞİM STİLİ (0 yerli / 1 c3d) ---
                        if (egimStyle == 1)
                        {
                            // C3D kütüphanesi çapraz eğim
                            if (article_ofsetEgimi > 0)
                                govde_ofsetEgimi = guzergah.GetCrossSlopeAtStation(
                                    govde_kmNoktasi,
                                    SuperelevationCrossSegmentType.RightOutsideShoulder,
                                    false);
                            else
                                govde_ofsetEgimi = guzergah.GetCrossSlopeAtStation(
                                    govde_kmNoktasi,
                                    SuperelevationCrossSegmentType.LeftOutsideShoulder,
                                    false);
                        }
                        else
                        {
                            // Yerli (kazi_Egim / dolu_Egim ile hesap)
                            govde_ofsetEgimi = (article_ofsetEgimi > 0) ? kazi_Egim : dolu_Egim;
                        }

                        // The correction uses distances from the centreline, not signed offsets.
                        // Example: column offset -5, surveyed -4.8 and slope 0.02 give (5 - 4.8) *
                        // 0.02 = 0.004; column 5 and surveyed 4.8 give the same 0.004.
                        double govde_ofsetOfset = Math.Abs(govde_ofsetBelirle) - Math.Abs(ofsetNoktasi);
                        govde_ofsetKot = govde_ofsetOfset * govde_ofsetEgimi;
                    }

                    // The station shift carries the point from its surveyed station to the matched
                    // grid station. Example: grid 1000 and point 999.9 give 0.1, which with a
                    // grade of 0.02 adds 0.002. Adding the 0.004 above to an elevation of 100.000
                    // yields 100.006.
                    double govde_kmFark  = taranan_kmNoktasi - kmNoktasi;

                    double yeni_Deger =
                        kotNoktasi + (govde_kmFark * govde_kotEgimi) + govde_ofsetKot;

                    // Rounding to three decimals makes the stored text and the difference below
                    // agree with the 0.000 display format.
                    yeni_Deger = Math.Round(yeni_Deger, 3);

                    // yaz
                    int cellX = (kmIndex * 3) + usedRows;
                    // Each grid station owns three rows after the first usedRows rows. Row cellX
                    // holds the value compared against, cellX+1 receives the computed elevation
                    // and cellX+2 the difference. The column is shifted by one because column 0
                    // carries no offset. Example: usedRows 2 and kmIndex 3 give rows 11, 12 and
                    // 13.
                    int cellY = ofsetIndex + 1;

                    // Stations whose three-row block would run past the end of the grid are
                    // skipped, so matches to stations beyond the grid write nothing.
                    if (cellX + 2 >= dataGridView1.Rows.Count) continue;

                    dataGridView1[cellY, cellX + 1].Value = yeni_Deger.ToString("0.000");

                    // The difference is written only when row cellX parses as a number. Otherwise
                    // the difference cell keeps whatever value and colour it had.
                    if (double.TryParse(dataGridView1[cellY, cellX].Value?.ToString(), out double mevcutDeger))
                    {
                        // A positive difference means the existing value is higher than the
                        // computed one. Example: 100.010 against 100.006 gives 0.004.
                        double fark = Math.Round(mevcutDeger - yeni_Deger, 3);

                        var hedefCell = dataGridView1[cellY, cellX + 2];
                        hedefCell.Value = fark.ToString("0.000");

                        // Cells beyond kotTolerance turn white on red. The else branch resets the
                        // background, so a cell flagged on an earlier run clears once it is back
                        // inside tolerance.
                        if (Math.Abs(fark) > kotTolerance)
                        {
                            hedefCell.Style.BackColor = System.Drawing.Color.Red;
                            hedefCell.Style.ForeColor = System.Drawing.Color.White;
                        }
                        else
                        {
                            hedefCell.Style.BackColor = System.Drawing.Color.Empty;
                            hedefCell.Style.ForeColor = System.Drawing.Color.Red;
                        }
                    }
                }

                // Commit only closes the read-only transaction; the grid edits are form changes
                // and do not go through it.
                acTransaction.Commit();
            }

            // button11 copies button6's enabled state as it stands after statusCheck.
            statusCheck();
            button11.Enabled = button6.Enabled;
        }

        /// <summary>
        /// Same dispatch and profile computation as button6_Click, with further differences. Empty
        /// survey, station and header lists also end the run. A radioButton3 rule adds a column for
        /// an uncaptured offset. Each style explicitly zeroes its terms, and a negative zero is
        /// turned into zero before formatting.
        /// </summary>
        private void button6_Click_ESKISI(object sender, EventArgs e)
        {
            // 1) Active Editor
            Editor acDocEd = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;

            bool profilSecili  = (listBox2.SelectedIndex >= 0);
            bool surfaceSecili = (listBox1.SelectedIndex >= 0);

            // 1) Hiçbiri seçili değilse: sadece mesaj, hiçbir şey hesaplamıyor
            if (!profilSecili && !surfaceSecili)
            {
                acDocEd.WriteMessage("\n[MODE] Profil (listBox2) veya Surface (listBox1) seçilmemiş.");
                return;
            }

            // 2) Profil seçili değilse ama surface seçiliyse -> Surface mode çalışsın
            if (!profilSecili && surfaceSecili)
            {
                acDocEd.WriteMessage("\nSURFACE MODE (profil seçili değil)");
                Button6_SurfaceMode();
                return;
            }


            // UI toleransları
            double kazi_Egim = Convert.ToDouble(removeNonDigits(textBox6.Text)) * 0.01;
            double dolu_Egim = Convert.ToDouble(removeNonDigits(textBox5.Text)) * 0.01;

            kmTolerance    = Convert.ToDouble(removeNonDigits(textBox9.Text));
            ofsetTolerance = Convert.ToDouble(removeNonDigits(textBox10.Text));
            kotTolerance   = Convert.ToDouble(removeNonDigits(textBox1.Text));

            // Tablo ofset başlıkları
            ofsetlerAll.Clear();
            for (int j = 1; j < dataGridView1.Columns.Count; j++)
            {
                object ofsetCellObj = dataGridView1[j, 0].Value;

                if (ofsetCellObj == null)
                {
                    ofsetlerAll.Add(0.0);
                    continue;
                }

                double ofsetValue;
                if (double.TryParse(ofsetCellObj.ToString(), out ofsetValue))
                    ofsetlerAll.Add(ofsetValue);
                else
                    ofsetlerAll.Add(0.0);
            }

            // Sniflama artık SÖZLÜK İÇİN: SINIF/KOT/IKSMSFA (null-safe)
            List<int> StyleList = new List<int>();
            // StyleList must stay the same length as ofsetlerAll, because the radioButton3 branch
            // rebuilds both together from the grid.
            for (int j = 1; j < dataGridView1.Columns.Count; j++)
            {
                int sniflama = 0;

                object styleCellObj = dataGridView1[j, 1].Value;
                if (styleCellObj != null)
                {
                    string styleString = styleCellObj.ToString();

                    for (int k = 0; k < StringList.Count; k++)
                    {
                        if (string.Equals(styleString, StringList[k], StringComparison.Ordinal))
                        {
                            sniflama = k;
                            break;
                        }
                    }
                }

                StyleList.Add(sniflama);
            }

            // Sonuç doldurma
            if (kmlerAll == null || kmlerAll.Count == 0)
                return;

            if (kmNoktaTablosuAlimdan == null || kmNoktaTablosuAlimdan.Count == 0)
                return;

            // A non-empty ofsetlerAll guarantees that the offset search below always sets
            // ofsetIndex.
            if (ofsetlerAll == null || ofsetlerAll.Count == 0)
                return;

            using (AcadDoc.LockDocument())
            using (Transaction acTransaction = AcadDoc.Database.TransactionManager.StartTransaction())
            {
                ObjectId found_guzergahId = getGuzergahId();
                Alignment guzergah = acTransaction.GetObject(found_guzergahId, OpenMode.ForRead) as Alignment;
                if (guzergah == null)
                    return;

                if (listBox2.SelectedIndex < 0)
                    return;

                // Besides opening the profile, this stores the selected profile's id in the
                // oProfileId field.
                oProfileId = ProfileList[listBox2.SelectedIndex].ObjectId;
                Profile acProf = acTransaction.GetObject(oProfileId, OpenMode.ForRead) as Profile;
                if (acProf == null)
                    return;

                kazi_Egim = Convert.ToDouble(removeNonDigits(textBox6.Text)) * 0.01;
                dolu_Egim = Convert.ToDouble(removeNonDigits(textBox5.Text)) * 0.01;

                double minStation = Math.Min(acProf.StartingStation, acProf.EndingStation);
                double maxStation = Math.Max(acProf.StartingStation, acProf.EndingStation);

                for (int i = 0; i < kmNoktaTablosuAlimdan.Count; i++)
                {
                    double kmNoktasi    = kmNoktaTablosuAlimdan[i];
                    double ofsetNoktasi = ofsetNoktaTablosuAlimdan[i];
                    double kotNoktasi   = kotNoktaTablosuAlimdan[i];

                    // Mevcut km'ler içinden en yakını aranıyor (clamp değil)
                    int kmIndex = -1;
                    double kmMinDist = double.MaxValue;

                    // Uses the same first-within-tolerance search as button6_Click. The assignment
                    // on break repeats the index just recorded as the minimum, because every
                    // earlier station was outside tolerance.
                    for (int j = 0; j < kmlerAll.Count; j++)
                    {
                        double dist = Math.Abs(kmlerAll[j] - kmNoktasi);

                        if (dist < kmMinDist)
                        {
                            kmMinDist = dist;
                            kmIndex = j;
                        }

                        // Zaten toleransa girdiyse daha fazlasını aramaya gerek yok (hızlandırma)
                        if (dist <= kmTolerance)
                        {
                            kmIndex = j;
                            break;
                        }
                    }

                    if (kmMinDist > kmTolerance || kmIndex < 0)
                        continue;

                    double taranan_kmNoktasi = kmlerAll[kmIndex];

                    // En yakın ofset (kesite göre kilitli)
                    int ofsetIndex = -1;
                    double ofsetMinDist = double.MaxValue;

                    for (int j = 0; j < ofsetlerAll.Count; j++)
                    {
                        double dist = Math.Abs(ofsetlerAll[j] - ofsetNoktasi);

                        if (dist < ofsetMinDist)
                        {
                            ofsetMinDist = dist;
                            ofsetIndex = j;
                        }

                        if (dist <= ofsetTolerance)
                        {
                            ofsetIndex = j;
                            break;
                        }
                    }

                    // Ofset toleransı aşılmışsa (eksik/yakalanamayan ofset)
                    if (ofsetMinDist > ofsetTolerance)
                    {
                        // - radioButton4 => skip (continue)
                        // - radioButton5 => en yakın ofset yoksa skip
                        // - radioButton3 => en yakın tamsayı ofsete yaz (yoksa kolon ekle)
                        if (radioButton4.Checked)
                        {
                            // radioButton4 keeps only offsets already in the table, so a point
                            // outside ofsetTolerance is dropped.
                            continue; // tablodan gelen ofsetler handle edilmeli
                        }
                        else if (radioButton5.Checked)
                        {
                            // With radioButton5 the point falls back to the nearest column even
                            // outside ofsetTolerance. With none of the three radio buttons
                            // checked, the same fallback happens because no branch skips the
                            // point.
                            if (ofsetIndex < 0)
                                continue;
                        }
                        else if (radioButton3.Checked)
                        {
                            // OFSET YOKSA: yakalanabilir en yakın ofsete otomatik ekle
                            double target_ofset = enyakinTamsayi(ofsetNoktasi);

                            // Var mı? (toleranslı)
                            bool existsInCurrentList = false;

                            // The value returned by enyakinTamsayi is looked up with a 1e-9 match.
                            // A header differing by more than that counts as missing, and stunEkle
                            // is called to add a column for it.
                            for (int z = 0; z < ofsetlerAll.Count; z++)
                            {
                                if (Math.Abs(ofsetlerAll[z] - target_ofset) <= 1e-9)
                                {
                                    existsInCurrentList = true;
                                    break;
                                }
                            }

                            // Yoksa tabloya ekle
                            if (!existsInCurrentList)
                                stunEkle(target_ofset); // sizin mevcut kolon ekleme fonksiyonunuz

                            // sadece kesitteki ofset şeridini ve stil şeridini tabloyla senkron tut
                            ofsetlerAll.Clear();
                            // stunEkle may change the columns, so ofsetlerAll and StyleList are
                            // rebuilt from the grid to keep their indices aligned with columns 1
                            // onward. Later points in the same loop then match against the
                            // enlarged header set.
                            for (int j = 1; j < dataGridView1.Columns.Count; j++)
                            {
                                object ofsetCellObj = dataGridView1[j, 0].Value;
                                if (ofsetCellObj == null) { ofsetlerAll.Add(0.0); continue; }

                                double ofsetValue;
                                if (double.TryParse(ofsetCellObj.ToString(), out ofsetValue))
                                    ofsetlerAll.Add(ofsetValue);
                                else
                                    ofsetlerAll.Add(0.0);
                            }

                            StyleList.Clear();
                            for (int j = 1; j < dataGridView1.Columns.Count; j++)
                            {
                                int sniflama = 0;
                                object styleCellObj = dataGridView1[j, 1].Value;
                                if (styleCellObj != null)
                                {
                                    string styleString = styleCellObj.ToString();
                                    for (int k = 0; k < StringList.Count; k++)
                                    {
                                        if (string.Equals(styleString, StringList[k], StringComparison.Ordinal))
                                        {
                                            sniflama = k;
                                            break;
                                        }
                                    }
                                }
                                StyleList.Add(sniflama);
                            }

                            // Şimdi chosen ofset indexi
                            ofsetIndex = -1;
                            // The new column's position is found by value rather than assumed, so
                            // the lookup works wherever the column was placed. If no header
                            // matches within 1e-9, the point is skipped.
                            for (int z = 0; z < ofsetlerAll.Count; z++)
                            {
                                if (Math.Abs(ofsetlerAll[z] - target_ofset) <= 1e-9)
                                {
                                    ofsetIndex = z;
                                    break;
                                }
                            }

                            if (ofsetIndex < 0)
                                continue;
                        }
                    }

                    if (ofsetIndex < 0) continue;

                    // +++++++++++++++++++++++++++++++++++++++
                    // ++STYLE OKU (Ham kolon değil!) : selected index ofsetlerAll ile EŞ boyutlu
                    // +++++++++++++++++++++++++++++++++++++++
                    int selectedStyle = 0;
                    // The bounds check falls back to style 0 if StyleList were shorter than
                    // ofsetlerAll.
                    if (ofsetIndex >= 0 && ofsetIndex < StyleList.Count)
                        selectedStyle = StyleList[ofsetIndex];

                    // Centerline hedefleri (profil boyunda aralık)
                    double govde_kmNoktasi = kmNoktasi;
                    // Uses the same clamping into the profile range and the same 0.01-step
                    // forward-difference grade as button6_Click.
                    if (govde_kmNoktasi < minStation) govde_kmNoktasi = minStation;
                    if (govde_kmNoktasi > maxStation) govde_kmNoktasi = maxStation;

                    double govde_kmNoktasi2 = govde_kmNoktasi + 0.01;
                    if (govde_kmNoktasi2 > maxStation) govde_kmNoktasi2 = maxStation;

                    // Kot egim (centerline alignment'ye dikey)
                    double govde_kotEgimi = 0.0;
                    double govde_ofsetEgimi = 0.0;
                    double govde_ofsetKot = 0.0;

                    // Stil 1 & 2 : centerline alignment'ye dikey eğim
                    if (selectedStyle == 1 || selectedStyle == 2)
                    {
                        double govde_kot1 = acProf.ElevationAt(govde_kmNoktasi);
                        double govde_kot2 = acProf.ElevationAt(govde_kmNoktasi2);

                        if (Math.Abs(govde_kmNoktasi2 - govde_kmNoktasi) > 1e-6)
                            govde_kotEgimi = (govde_kot2 - govde_kot1) / (govde_kmNoktasi2 - govde_kmNoktasi);
                    }

                    // Stil 1 & 3 : ofseten gelen noktanin dikey eğimi
                    if (selectedStyle == 1 || selectedStyle == 3)
                    {
                        double govde_ofsetBelirle = ofsetlerAll[ofsetIndex];
                        double article_ofsetEgimi = Math.Abs(ofsetNoktasi) < 1e-9 ? govde_ofsetBelirle : ofsetNoktasi;

                        // --- EĞİM STİLİ (0 yerli / 1 c3d) ---
                        if (egimStyle == 1)
                        {
                            // C3D kütüphanesi çapraz eğim
                            if (article_ofsetEgimi > 0)
                                govde_ofsetEgimi = guzergah.GetCrossSlopeAtStation(
                                    govde_kmNoktasi,
                                    SuperelevationCrossSegmentType.RightOutsideShoulder,
                                    false);
                            else
                                govde_ofsetEgimi = guzergah.GetCrossSlopeAtStation(
                                    govde_kmNoktasi,
                                    SuperelevationCrossSegmentType.LeftOutsideShoulder,
                                    false);
                        }
                        else
                        {
                            // Yerli (kazi_Egim / dolu_Egim ile hesap)
                            govde_ofsetEgimi = (article_ofsetEgimi > 0) ? kazi_Egim : dolu_Egim;
                        }

                        // Uses the same centreline-distance cross correction as button6_Click:
                        // (|column offset| - |surveyed offset|) times the chosen slope.
                        double govde_ofsetOfset = Math.Abs(govde_ofsetBelirle) - Math.Abs(ofsetNoktasi);
                        govde_ofsetKot = govde_ofsetOfset * govde_ofsetEgimi;
                    }

                    // Farklar / grade değerleri temizleme
                    double govde_kmFark  = taranan_kmNoktasi - kmNoktasi;
                    double govde_ofsetFark = ofsetlerAll[ofsetIndex] - ofsetNoktasi;

                    // UI selectedStyle üzerinden temizleme
                    if (selectedStyle == 0) { govde_kmFark = 0; govde_ofsetFark = 0; govde_ofsetEgimi = 0; govde_kotEgimi = 0; govde_ofsetKot = 0; }
                    // Style 0 keeps the surveyed elevation unchanged, style 2 drops the
                    // cross-slope part and style 3 drops the station-shift part. For styles 2 and
                    // 3 this restates what the blocks above already leave at zero.
                    if (selectedStyle == 2) { govde_ofsetFark = 0; govde_ofsetEgimi = 0; govde_ofsetKot = 0; }
                    if (selectedStyle == 3) { govde_kmFark = 0; govde_kotEgimi = 0; }

                    double yeni_Deger =
                        kotNoktasi + (govde_kmFark * govde_kotEgimi) + govde_ofsetKot;

                    yeni_Deger = Math.Round(yeni_Deger, 3);

                    // After rounding, only 0.0 and -0.0 are below 0.0005, so this turns a negative
                    // zero into a positive zero before formatting.
                    if (Math.Abs(yeni_Deger) < 0.0005) yeni_Deger = 0.0;

                    // Yaz
                    int cellX = (kmIndex * 3) + usedRows;
                    int cellY = ofsetIndex + 1;

                    if (cellX + 2 >= dataGridView1.Rows.Count)
                        continue;

                    if (cellY < dataGridView1.Columns.Count)
                    {
                        dataGridView1[cellY, cellX + 1].Value = yeni_Deger.ToString("0.000");

                        object existingVal = dataGridView1[cellY, cellX].Value;
                        if (existingVal != null && double.TryParse(existingVal.ToString(), out double mevcutDeger))
                        {
                            double fark = Math.Round(mevcutDeger - yeni_Deger, 3);
                            // Applies the same negative-zero normalisation to the difference.
                            if (Math.Abs(fark) < 0.0005) fark = 0.0;

                            var hedefCell = dataGridView1[cellY, cellX + 2];
                            hedefCell.Value = fark.ToString("0.000");

                            hedefCell.Style.ForeColor = System.Drawing.Color.Red;

                            // Fark toleransı aşıyorsa kırmızı yap
                            if (Math.Abs(fark) > kotTolerance)
                            {
                                hedefCell.Style.BackColor = System.Drawing.Color.Red;
                                hedefCell.Style.ForeColor = System.Drawing.Color.White;
                            }
                            else
                            {
                                hedefCell.Style.BackColor = System.Drawing.Color.Empty;
                                hedefCell.Style.ForeColor = System.Drawing.Color.Red;
                            }

                        }
                    }
                }

                acTransaction.Commit();
            }

            statusCheck();
            // interpolButonu is set true just before the test, so the outcome depends only on
            // button6.Enabled. If it is enabled, button11 is enabled. Otherwise interpolButonu
            // goes back to false and button11 is left as it was.
            interpolButonu = true;
            if (button6.Enabled && interpolButonu != false)
                button11.Enabled = true;
            else
                interpolButonu = false;
        }



        /// <summary>
        /// Runs the same matching and grid writing as the profile path, but takes the grade and
        /// cross slope from GetSurfaceSlopesAtPoint on a TIN surface named by the listBox1
        /// selection. Most missing inputs end the run with a message on the editor command line.
        /// </summary>
        private void Button6_SurfaceMode()
        {
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;

            if (listBox1.SelectedIndex < 0)
            {
                ed.WriteMessage("\nlistBox1 surface seçili değil.");
                return;
            }

            if (kmlerAll == null || kmlerAll.Count == 0)
            {
                ed.WriteMessage("\nkmlerAll boş. (Design tablo km listesi yok)");
                return;
            }

            // All three survey lists must be non-empty. They are still read with one index, so the
            // offset and elevation lists must be at least as long as the station list.
            if (kmNoktaTablosuAlimdan == null || kmNoktaTablosuAlimdan.Count == 0 ||
                ofsetNoktaTablosuAlimdan == null || ofsetNoktaTablosuAlimdan.Count == 0 ||
                kotNoktaTablosuAlimdan == null || kotNoktaTablosuAlimdan.Count == 0)
            {
                ed.WriteMessage("\nAlım listesi boş. (runButton2 çalışmış olmalı)");
                return;
            }

            // The surface is identified by the list item's text, which is compared with surface
            // names inside the transaction.
            string surfaceName = listBox1.SelectedItem?.ToString();
            if (string.IsNullOrWhiteSpace(surfaceName))
            {
                ed.WriteMessage("\nSurface adı boş.");
                return;
            }

            // tolerans
            try
            {
                // Here a failing tolerance conversion is caught and reported instead of escaping
                // the method. kmTolerance may already hold its new value when a later conversion
                // fails.
                kmTolerance = Convert.ToDouble(removeNonDigits(textBox9.Text));
                ofsetTolerance = Convert.ToDouble(removeNonDigits(textBox10.Text));
                kotTolerance = Convert.ToDouble(removeNonDigits(textBox1.Text));
            }
            catch
            {
                ed.WriteMessage("\nTolerans parse hatası.");
                return;
            }

            // Tablo ofset başlıkları
            ofsetlerAll.Clear();
            for (int j = 1; j < dataGridView1.Columns.Count; j++)
            {
                object ofsetCellObj = dataGridView1[j, 0].Value;
                double ofsetValue;
                if (ofsetCellObj != null && double.TryParse(ofsetCellObj.ToString(), out ofsetValue))
                    ofsetlerAll.Add(ofsetValue);
                else
                    ofsetlerAll.Add(0.0);
            }

            // Every column from 1 onward adds an entry, so this list is empty only when the grid
            // has no offset columns.
            if (ofsetlerAll.Count == 0)
            {
                ed.WriteMessage("\nofsetlerAll boş (tablo başlığında ofset yok).");
                return;
            }

            // Sniflama: SÖZLÜK (SINIF/KOT/IKSMSFA)
            List<int> StyleList = new List<int>();
            for (int j = 1; j < dataGridView1.Columns.Count; j++)
            {
                int sniflama = 0;
                object styleCellObj = dataGridView1[j, 1].Value;
                if (styleCellObj != null)
                {
                    string styleString = styleCellObj.ToString();
                    for (int k = 0; k < StringList.Count; k++)
                    {
                        if (string.Equals(styleString, StringList[k], StringComparison.Ordinal))
                        {
                            sniflama = k;
                            break;
                        }
                    }
                }
                StyleList.Add(sniflama);
            }

            // Surface eğimi için step
            double kmStep = Math.Max(kmTolerance, 0.1);
            // The sampling steps passed to GetSurfaceSlopesAtPoint follow the tolerances but never
            // drop below 0.1. A tolerance of 0.05 gives a step of 0.1; a tolerance of 0.5 gives
            // 0.5.
            double ofsetStep = Math.Max(ofsetTolerance, 0.1);

            using (AcadDoc.LockDocument())
            using (Transaction acTransaction = AcadDoc.Database.TransactionManager.StartTransaction())
            {
                // Alignment’i tek sefer al
                ObjectId alignId = getGuzergahId();
                Alignment guzergah = acTransaction.GetObject(alignId, OpenMode.ForRead) as Alignment;
                if (guzergah == null)
                {
                    // A missing alignment ends the run without a message and without touching the
                    // grid.
                    return;
                }

                CivilDocument civilDoc = CivilApplication.ActiveDocument;

                // Surface seçilmiş olmalı; bulmak için transaction içindeki civilDoc üzerinden ara
                ObjectId surfaceId = ObjectId.Null;

                // Only TinSurface objects are considered. The first one whose name equals the
                // selected text, ignoring case, is used, so surfaces differing only in case
                // resolve to whichever GetSurfaceIds lists first.
                foreach (ObjectId idSurf in civilDoc.GetSurfaceIds())
                {
                    Autodesk.Civil.DatabaseServices.TinSurface tin =
                        acTransaction.GetObject(idSurf, OpenMode.ForRead)
                        as Autodesk.Civil.DatabaseServices.TinSurface;
                    if (tin == null) continue;

                    if (string.Equals(tin.Name, surfaceName, StringComparison.OrdinalIgnoreCase))
                    {
                        surfaceId = idSurf;
                        break;
                    }
                }

                if (surfaceId == ObjectId.Null)
                {
                    ed.WriteMessage("\n[SURFACE] TinSurface bulunamadı: " + surfaceName);
                    return;
                }

                // The surface is opened again by id within the same transaction and is used for
                // the whole loop.
                TinSurface tinSurf = acTransaction.GetObject(surfaceId, OpenMode.ForRead) as TinSurface;
                if (tinSurf == null)
                {
                    ed.WriteMessage("\n[SURFACE] TinSurface null.");
                    return;
                }

                for (int i = 0; i < kmNoktaTablosuAlimdan.Count; i++)
                {
                    double kmNoktasi    = kmNoktaTablosuAlimdan[i];
                    double ofsetNoktasi = ofsetNoktaTablosuAlimdan[i];
                    double kotNoktasi   = kotNoktaTablosuAlimdan[i];

                    // ========== KM EN YAKIN ==========
                    int kmIndex = -1;
                    double kmMinDist = double.MaxValue;

                    // Station and offset matching use the same first-within-tolerance searches as
                    // the profile path.
                    for (int j = 0; j < kmlerAll.Count; j++)
                    {
                        double dist = Math.Abs(kmlerAll[j] - kmNoktasi);
                        if (dist < kmMinDist)
                        {
                            kmMinDist = dist;
                            kmIndex = j;
                        }
                        if (dist <= kmTolerance)
                        {
                            kmIndex = j;
                            break;
                        }
                    }

                    if (kmMinDist > kmTolerance || kmIndex < 0)
                        continue;

                    double taranan_kmNoktasi = kmlerAll[kmIndex];

                    // ========== OFSET EN YAKIN ==========
                    int ofsetIndex = -1;
                    double ofsetMinDist = double.MaxValue;

                    for (int j = 0; j < ofsetlerAll.Count; j++)
                    {
                        double dist = Math.Abs(ofsetlerAll[j] - ofsetNoktasi);
                        if (dist < ofsetMinDist)
                        {
                            ofsetMinDist = dist;
                            ofsetIndex = j;
                        }
                        if (dist <= ofsetTolerance)
                        {
                            ofsetIndex = j;
                            break;
                        }
                    }

                    // ofset yakalanamadıysa UI seçimine göre karar ver
                    if (ofsetMinDist > ofsetTolerance)
                    {
                        // Outside ofsetTolerance, radioButton4 drops the point and radioButton5
                        // falls back to the nearest column. Any other choice, including
                        // radioButton3, also drops the point, since no column is added on this
                        // path.
                        if (radioButton4.Checked)
                        {
                            continue; // sadece tablodaki ofset
                        }
                        else if (radioButton5.Checked)
                        {
                            if (ofsetIndex < 0) continue;
                        }
                        else
                        {
                            continue;
                        }
                    }

                    if (ofsetIndex < 0)
                        continue;

                    // style (ofsetlerAll ile aynı index hizalı)
                    int selectedStyle = (ofsetIndex >= 0 && ofsetIndex < StyleList.Count) ? StyleList[ofsetIndex] : 0;

                    // Slopes are sampled at the surveyed station and offset themselves, without
                    // clamping, using the steps computed above. The result supplies both the
                    // longitudinal grade and the cross slope.
                    SurfaceSlopeResult slopes = GetSurfaceSlopesAtPoint(guzergah, tinSurf, kmNoktasi, ofsetNoktasi, kmStep, ofsetStep, ed);

                    // Kot egim (centerline alignment'ye dikey)
                    double govde_kotEgimi = slopes.Longitudinal;
                    double govde_ofsetEgimi = 0.0; // cross
                    double govde_ofsetKot = 0.0;

                    // Stil 1 & 3 : ofseten gelen noktanin dikey eğimi
                    if (selectedStyle == 1 || selectedStyle == 3)
                    {
                        double govde_ofsetBelirle = ofsetlerAll[ofsetIndex];

                        govde_ofsetEgimi = slopes.Cross;

                        // Unlike the profile path, the cross correction uses the signed offset
                        // gap. Example: column 5, surveyed 4.8 and cross slope -0.02 give 0.2 *
                        // -0.02 = -0.004. Column -5 and surveyed -4.8 give -0.2 times the slope.
                        double ofsetFarki = govde_ofsetBelirle - ofsetNoktasi;
                        govde_ofsetKot = ofsetFarki * govde_ofsetEgimi;
                    }

                    // Style 2 keeps the surface grade but no cross correction; style 3 keeps the
                    // cross correction but no grade. The chain below repeats these rules and also
                    // zeroes the station shift for style 3.
                    if (selectedStyle == 2)
                    {
                        govde_ofsetEgimi = 0.0;
                        govde_ofsetKot = 0.0;
                    }

                    if (selectedStyle == 3)
                    {
                        govde_kotEgimi = 0.0;
                    }

                    // Profilde: || Surface da selectedStyle ile birlite temizleme yap

                    // Farklar
                    double govde_kmFark = taranan_kmNoktasi - kmNoktasi;

                    // --- Kural zinciri ---
                    if (selectedStyle == 0)
                    {
                        // Style 0 returns the surveyed elevation unchanged. A style index above 3
                        // matches none of these branches and still gets the station shift times
                        // the surface grade, because the grade was taken for every style.
                        govde_kmFark = 0.0;
                        govde_ofsetKot = 0.0;
                        govde_ofsetEgimi = 0.0;
                        govde_kotEgimi = 0.0;
                    }
                    else if (selectedStyle == 2)
                    {
                        govde_ofsetKot = 0.0;
                        govde_ofsetEgimi = 0.0;
                    }
                    else if (selectedStyle == 3)
                    {
                        govde_kmFark = 0.0;
                        govde_kotEgimi = 0.0;
                    }


                    // Kot
                    double yeni_Deger = kotNoktasi + (govde_kmFark * govde_kotEgimi) + govde_ofsetKot;
                    // Uses the same three-decimal rounding and negative-zero normalisation as the
                    // profile path, so values and differences format consistently.
                    yeni_Deger = Math.Round(yeni_Deger, 3);

                    if (Math.Abs(yeni_Deger) < 0.0005) yeni_Deger = 0.0;

                    // ========== YAZ ==========
                    int cellX = (kmIndex * 3) + usedRows;
                    // Uses the same three-row block per station. Both the row block and the column
                    // are bounds-checked before anything is written.
                    int cellY = ofsetIndex + 1;

                    if (cellX + 2 >= dataGridView1.Rows.Count) continue;
                    if (cellY >= dataGridView1.Columns.Count) continue;

                    dataGridView1[cellY, cellX + 1].Value = yeni_Deger.ToString("0.000");

                    object existingVal = dataGridView1[cellY, cellX].Value;
                    if (existingVal != null && double.TryParse(existingVal.ToString(), out double mevcutDeger))
                    {
                        // The difference is existing minus computed, shown white on red beyond
                        // kotTolerance and reset otherwise. An unparseable existing cell leaves
                        // the difference cell untouched.
                        double fark = Math.Round(mevcutDeger - yeni_Deger, 3);
                        if (Math.Abs(fark) < 0.0005) fark = 0.0;

                        var hedefCell = dataGridView1[cellY, cellX + 2];
                        hedefCell.Value = fark.ToString("0.000");
                        hedefCell.Style.ForeColor = System.Drawing.Color.Red;

                        if (Math.Abs(fark) > kotTolerance)
                        {
                            hedefCell.Style.BackColor = System.Drawing.Color.Red;
                            hedefCell.Style.ForeColor = System.Drawing.Color.White;
                        }
                        else
                        {
                            hedefCell.Style.BackColor = System.Drawing.Color.Empty;
                            hedefCell.Style.ForeColor = System.Drawing.Color.Red;
                        }
                    }
                }

                // Commit closes the read-only transaction; early returns inside the block dispose
                // it without committing.
                acTransaction.Commit();
            }

            statusCheck();
            // Follows the same button11 rule as the profile variant: button11 is enabled when
            // button6 is still enabled after statusCheck.
            interpolButonu = true;
            if (button6.Enabled && interpolButonu != false)
                button11.Enabled = true;
            else
                interpolButonu = false;
        }
        #endregion
    }
}
