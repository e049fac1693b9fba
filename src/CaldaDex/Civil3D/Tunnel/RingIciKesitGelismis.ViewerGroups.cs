/*
 * Shows one section group in the viewer and changes how points are grouped into sections in
 * memory. RefreshUi draws the current section on the canvas and rebuilds its point table and
 * summary. Regrouping, close-pair averaging, undoing averages and automatic splitting first copy
 * the threshold controls into m.Settings where needed and refresh the detection flags. They then
 * change m.Sections and m.AllPoints together, recompute through Recluster or RefreshAll inside a
 * read transaction on the profile, and refill the list. Regrouping and splitting are refused while
 * jalon or radial previews are staged, and averaging is refused while either preview exists.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;

namespace CaldaDex.Civil3D.Tunnel
{
    public sealed partial class RingIciKesitGelismis
    {
        private sealed partial class AdvancedViewer : Form
        {
            /// <summary>
            /// Rebuilds the canvas, table, summary and hint for Current. Other handlers call it
            /// after they change settings or points.
            /// </summary>
            private void RefreshUi()
            {
                // Does nothing while the changing flag is raised, so a programmatic control update
                // cannot trigger a rebuild halfway through.
                if (changing) return;
                var s = Current;
                var sectionChanged = canvas.Section != s;
                canvas.Section = s;
                canvas.Settings = m.Settings;
                // Refits the view only when a different section is shown, so zoom and pan survive
                // redraws of the same section.
                if (sectionChanged) canvas.Fit(); else canvas.Invalidate();
                // With no current section, the canvas receives null, the summary shows that there
                // is no group, and the table is emptied.
                if (s == null)
                {
                    summary.Text = "Grup yok.";
                    table.DataSource = null;
                    return;
                }
                var dt = new DataTable();
                dt.Columns.Add("COGO no", typeof(string));
                dt.Columns.Add("Aktif", typeof(string));
                dt.Columns.Add("Kaynak KM", typeof(string));
                dt.Columns.Add("Ofset m", typeof(string));
                dt.Columns.Add("Kot m", typeof(string));
                dt.Columns.Add("ΔR mm", typeof(string));
                dt.Columns.Add("İzdüşüm ofset", typeof(string));
                dt.Columns.Add("İzdüşüm kot", typeof(string));
                dt.Columns.Add("Jalon kontrol", typeof(string));
                dt.Columns.Add("Radyal kontrol", typeof(string));
                dt.Columns.Add("Kaynak ofset", typeof(string));
                dt.Columns.Add("Z önce", typeof(string));
                // Rows are ordered by station, then by point number. The same list is used below
                // to tag rows by index, so both loops must keep this order.
                var sourceOrder = s.Points.OrderBy(x => x.Station).ThenBy(x => x.Number).ToList();
                foreach (var p in sourceOrder)
                    dt.Rows.Add(p.PointLabel, p.Included ? "Evet" : "ELENDİ", Km(p.Station), N(p.Offset, 3), N(p.Z, 3), Finite(p.Radial) ? N(p.Radial * 1000.0, 1) : "—", N(p.ProjectionOffset, 3), N(p.ProjectionZ, 3), p.JalonStaged ? "ÖNİZLEME " + (p.Z - p.OriginalZ >= 0 ? "+" : "") + N(p.Z - p.OriginalZ, 3) : p.JalonAmbiguous ? "ŞÜPHELİ / YÖN BELİRSİZ" : p.JalonCandidate ? "ADAY ΔZ=" + (p.JalonDelta > 0 ? "+" : "") + N(p.JalonDelta, 3) : "—", p.RadialStaged ? "ONIZLEME | Kaynak " + N(p.RadialBeforeError * 1000.0, 1) + " mm" : !Finite(p.Radial) ? "—" : p.Radial < -m.Settings.RadialTolerance ? "ICERIDE " + N(p.Radial * 1000.0, 1) + " mm" : p.Radial > m.Settings.RadialTolerance ? "DISARIDA +" + N(p.Radial * 1000.0, 1) + " mm" : "UYGUN", p.RadialStaged ? N(p.RadialBeforeOffset, 3) : N(p.Offset, 3), Finite(p.OriginalZ) ? N(p.OriginalZ, 3) : "—");
                table.DataSource = dt;
                // Bounded by both counts in case the grid row count differs from the point list.
                for (int i = 0; i < table.Rows.Count && i < sourceOrder.Count; i++)
                {
                    var p = sourceOrder[i];
                    // The row keeps its RingPoint in Tag, so row-level handlers can reach the
                    // point without matching text.
                    table.Rows[i].Tag = p;
                    // Colours are assigned in sequence and the last match wins. Exclusion
                    // overrides everything, a staged radial derivation overrides the jalon tints,
                    // and a staged jalon overrides candidate, ambiguous and average.
                    if (p.IsAverage)
                        table.Rows[i].DefaultCellStyle.BackColor = Color.FromArgb(235, 223, 251);
                    if (p.JalonCandidate)
                        table.Rows[i].DefaultCellStyle.BackColor = Color.FromArgb(255, 247, 199);
                    if (p.JalonAmbiguous)
                        table.Rows[i].DefaultCellStyle.BackColor = Color.FromArgb(243, 220, 248);
                    if (p.JalonStaged)
                        table.Rows[i].DefaultCellStyle.BackColor = Color.FromArgb(210, 248, 219);
                    // The tolerance tint applies only to included points with a finite radial
                    // value and no jalon flag or radial staging, the same filter the summary uses
                    // for its inside and outside counts.
                    if (p.Included && Finite(p.Radial) && !p.RadialStaged && !p.JalonCandidate && !p.JalonAmbiguous && !p.JalonStaged)
                    {
                        if (p.Radial < -m.Settings.RadialTolerance) table.Rows[i].DefaultCellStyle.BackColor = Color.FromArgb(255, 230, 201);
                        else if (p.Radial > m.Settings.RadialTolerance) table.Rows[i].DefaultCellStyle.BackColor = Color.FromArgb(255, 212, 220);
                    }
                    if (p.RadialStaged)
                        table.Rows[i].DefaultCellStyle.BackColor = Color.FromArgb(207, 237, 252);
                    if (!p.Included)
                        table.Rows[i].DefaultCellStyle.BackColor = Color.FromArgb(253, 224, 224);
                }
                table.ClearSelection();
                // Seeds the split-station box with the section's mean station, clamped to the
                // range 0 to 1e7 before the decimal conversion.
                splitAt.Value = (decimal)Math.Max(0d, Math.Min(1e7, s.MeanKm));
                double a, z;
                // Only the returned flag is used here. It is reported as the Kesişim Var/YOK text,
                // and the two out offsets are discarded.
                bool cuts = s.CutOffsets(m.Settings, out a, out z);
                // KM spread is converted from metres to millimetres, PairedShare from a fraction
                // to a percentage and RMS to millimetres. For example, a span of 0.0123 is shown
                // as "12.3 mm".
                summary.Text = "KS-" + s.Number.ToString("D4", CI) + " | Ortalama KM " + Km(s.MeanKm) + " | Nokta " + s.Points.Count + " (Aktif " + s.Points.Count(p => p.Included) + ")" + " | Ortalamalar " + s.Points.Count(p => p.IsAverage) + " | Jalon aday " + s.JalonCandidates + " / belirsiz " + s.JalonAmbiguousCount + " / düzeltme " + s.JalonStagedCount + " | Radyal iç " + s.Points.Count(p => p.Included && !p.RadialStaged && Finite(p.Radial) && p.Radial < -m.Settings.RadialTolerance) + " / dış " + s.Points.Count(p => p.Included && !p.RadialStaged && Finite(p.Radial) && p.Radial > m.Settings.RadialTolerance) + " / türetim " + s.RadialStagedCount + " | R=" + N(m.Settings.Radius, 3) + " m | KM yayılımı " + N(s.Span * 1000.0, 1) + " mm" + "\n" + "Çift eşleşme: " + s.PairCount + " çift / " + N(s.PairedShare * 100.0, 0) + " %   |  " + (s.SpreadWarning ? "YAYILIM ŞÜPHELİ  " : "") + (s.PairsWarning ? "ÇİFT NOKTALAR ŞÜPHELİ" : "") + "\n" + "EKK merkez ofset: " + N(s.FitOffset, 3) + " m   Z: " + N(s.FitZ, 3) + " m   RMS: " + N(s.Rms * 1000.0, 1) + " mm   Kesim Z: " + N(s.CutZ(m.Settings), 3) + " m   Kesişim: " + (cuts ? "Var" : "YOK");
                info.Text = s.FitValid ? "Kırmızı noktalar elenmiştir; çemberi yeniden hesaplayıp izdüşümlerini gözlemleyebilirsiniz." : "Bu grup için çember hesabı yapılamadı: " + s.FitMessage;
                // Repaints the section list so that its drawing reflects the refreshed section.
                list.Invalidate();
            }
            /// <summary>
            /// Keeps the result inside the control's Minimum and Maximum, because NumericUpDown
            /// throws when Value is set outside them. Example: with Maximum 0.5, a value of 0.45
            /// and a step of 0.1 give 0.5.
            /// </summary>
            private void MoveCutBy(decimal step) { decimal v = cutDelta.Value + step; cutDelta.Value = Math.Max(cutDelta.Minimum, Math.Min(cutDelta.Maximum, v)); }
            private void UpdateWarnings()
            {
                // Copies the three detection thresholds and re-evaluates every section's flags
                // without regrouping any points.
                m.Settings.SuspiciousSpan = (double)spanLimit.Value; m.Settings.PairTolerance = (double)pairLimit.Value; m.Settings.RadialTolerance = (double)radialTol.Value;
                foreach (var s in m.Sections) RefreshSection(s, m.Settings);
                RefreshUi();
            }
            /// <summary>
            /// Opens a transaction on the active document, reads the profile by m.ProfileId and
            /// passes it to the action. No Commit is called, so the transaction is aborted when it
            /// is disposed, and the action is only expected to read.
            /// </summary>
            private void WithProfile(Action<Profile> action)
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                using (var tr = doc.TransactionManager.StartTransaction())
                {
                    var pr = (Profile)tr.GetObject(m.ProfileId, OpenMode.ForRead);
                    action(pr);
                }
            }
            /// <summary>
            /// Returns true only when no point has a staged jalon correction and no point has a
            /// staged radial derivation. Otherwise it shows the matching warning and returns false.
            /// The jalon check comes first, so when both are staged only the jalon message appears.
            /// </summary>
            private bool CanRegroupAfterRadial()
            {
                if (m.AllPoints.Any(x => x.JalonStaged))
                {
                    MessageBox.Show(this,
                        "Jalon kot duzeltmesi onizlemedeyken kesit KM'lerini degistirmek guvenli degil. Once jalon onizlemesini geri alin veya DWG'ye birlikte uygulayin.",
                        "Sirali duzeltme / kesit gruplari", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
                int staged = m.AllPoints.Count(x => x.RadialStaged);
                if (staged == 0) return true;
                MessageBox.Show(this,
                    staged + " radyal nokta turetimi onizlemede. Kesit KM'sini degistirmek turetilen noktalarin 3B konumunu da degistirir. Once 'Radyal Onizlemeyi Geri Al' veya 'Radyal COGO Kaydet' islemini yapin.",
                    "Radyal turetim / kesit gruplari", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            /// <summary>
            /// Guarded by CanRegroupAfterRadial and a Yes/No prompt, because reclustering by the
            /// group range discards manual splits.
            /// </summary>
            private void ChangeGroups()
            {
                if (!CanRegroupAfterRadial()) return;
                var r = MessageBox.Show(this, "Grup aralığına göre yeniden kümeleme, elle yapılan ayırmaları sıfırlar. Devam?", "Yeniden gruplandır", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (r != DialogResult.Yes) return;
                // The group range is copied here together with the three detection thresholds, so
                // Recluster works with the values currently shown in the controls.
                m.Settings.GroupRange = (double)clusterSize.Value; m.Settings.SuspiciousSpan = (double)spanLimit.Value; m.Settings.PairTolerance = (double)pairLimit.Value; m.Settings.RadialTolerance = (double)radialTol.Value;
                // New groups invalidate any earlier review of the jalon phase, so the flag is
                // cleared before reclustering.
                jalonPhaseReviewed = false;
                WithProfile(pr => Recluster(m, pr));
                // Refills the list with no preferred section, since the old sections no longer
                // exist after reclustering.
                FillList(null);
            }
            /// <summary>
            /// Replaces close point pairs with a single averaged analysis point, either in the
            /// current section only or, when all is true, in every section.
            /// </summary>
            private void MergeClosePairs(bool all)
            {
                if (m.AllPoints.Any(p => p.RadialStaged))
                {
                    MessageBox.Show(this, "Radyal turetim onizlemesi varken yakin ciftler ortalanamaz. Once radyal onizlemeyi geri alin veya kaydedin.", "Radyal / cift ortalama sirasi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (m.AllPoints.Any(p => p.JalonStaged))
                {
                    MessageBox.Show(this, "Önce jalon kot önizlemesini geri alın veya kaydedin. Jalon kotu değiştirilmiş kaynağı ortalama noktayla birleştirmek güvenli değildir.", "Jalon / yakın çift sırası", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                m.Settings.PairTolerance = (double)pairLimit.Value;
                m.Settings.SuspiciousSpan = (double)spanLimit.Value;
                // Bellek içi veriyi en güncel tespit kurallarına göre tazele.
                foreach (var s in m.Sections) RefreshSection(s, m.Settings);
                var current = Current;
                // With all false and no current section, the target list is empty, which leads to
                // the "nothing found" message below.
                var targets = all ? m.Sections.ToList() : (current == null ? new List<RingSection>() : new List<RingSection> { current });
                double kmLimit = (double)mergeKmCap.Value;
                var plans = new List<Tuple<RingSection, List<Tuple<RingPoint, RingPoint, double>>>>();
                int skippedFar = 0;
                foreach (var s in targets)
                {
                    var allPairs = FindPairs(s.Points, m.Settings.PairTolerance);
                    // Adds an epsilon so that a pair whose station difference equals the limit
                    // still passes despite floating-point rounding. Pairs beyond the limit are
                    // counted in skippedFar and reported.
                    var pairs = allPairs.Where(pair => Math.Abs(pair.Item1.Station - pair.Item2.Station) <= kmLimit + 1e-10).ToList();
                    skippedFar += allPairs.Count - pairs.Count;
                    if (pairs.Count > 0) plans.Add(Tuple.Create(s, pairs));
                }
                int count = plans.Sum(x => x.Item2.Count);
                if (count == 0)
                {
                    MessageBox.Show(this, "KM farkı en fazla " + N(kmLimit, 5) + " m ve ofset/kot yakınlığı en fazla " + N(m.Settings.PairTolerance, 5) + " m olan eşleşme bulunamadı. (KM sınırı nedeniyle dışlanan çift: " + skippedFar + ")" + "\n" + "İki farklı kesit okumasını birleştirmek istemiyorsan önce otomatik ayırmayı kullan.", "Yakın çiftleri ortalama", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // Counts planned sections that carry both the spread and the pair warning, a sign
                // that they may contain two separate surveys. Those sections switch the prompt to
                // a warning and add a suggestion to split instead.
                int spreadAmbiguous = plans.Count(x => x.Item1.SpreadWarning && x.Item1.PairsWarning);
                string confirm = count + " çift, " + plans.Count + " kesitte tek ortalama noktaya dönüştürülecek." + "\n" + "Her çift için KM, ofset ve kot aritmetik ortalaması kullanılacak." + "\n" + "Kaynak COGO'lar DWG içinde korunacak; yayınlamada yeni ortalama COGO oluşturulacak." + "\n" + "Fazla KM uzak olduğu için atlanan: " + skippedFar + " çift.";
                if (spreadAmbiguous > 0)
                    confirm += "\n" + "\n" + "DİKKAT: " + spreadAmbiguous + " kesitte hem çift hem KM yayılımı uyarısı var. Bu noktalar iki ayrı kesit alımına ait olabilir!" + "\n" + "Böyleyse ortalama alma, önce 'Tüm çiftleri otomatik ayır' işlemini kullan.";
                confirm += "\n" + "\n" + "Ortalamayı onaylıyor musun?";
                var r = MessageBox.Show(this, confirm, "Yakın çiftleri birleştirme", MessageBoxButtons.YesNo, spreadAmbiguous > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Question);
                if (r != DialogResult.Yes) return;
                foreach (var plan in plans)
                {
                    foreach (var pair in plan.Item2)
                    {
                        var a = pair.Item1; var b = pair.Item2;
                        // Skips a pair if either point has already been consumed by an earlier
                        // pair in this section, so a point that appears in two planned pairs is
                        // averaged only once.
                        if (!plan.Item1.Points.Contains(a) || !plan.Item1.Points.Contains(b)) continue;
                        // The average is the arithmetic midpoint of the two sources. For example,
                        // Z values of 10.000 and 10.004 give 10.002. Number 0 and a null Id mark
                        // it as not yet present in the drawing, and SourceA and SourceB keep the
                        // originals for UndoAverages.
                        var avg = new RingPoint
                        {
                            IsAverage = true,
                            SourceA = a,
                            SourceB = b,
                            Included = true,
                            Number = 0,
                            Id = ObjectId.Null,
                            X = (a.X + b.X) / 2.0,
                            Y = (a.Y + b.Y) / 2.0,
                            Z = (a.Z + b.Z) / 2.0,
                            Station = (a.Station + b.Station) / 2.0,
                            Offset = (a.Offset + b.Offset) / 2.0
                        };
                        // The section list and AllPoints are changed in the same step, so both
                        // collections keep the same set of points.
                        plan.Item1.Points.Remove(a); plan.Item1.Points.Remove(b); plan.Item1.Points.Add(avg);
                        m.AllPoints.Remove(a); m.AllPoints.Remove(b); m.AllPoints.Add(avg);
                    }
                }
                WithProfile(profile => RefreshAll(m, profile));
                // After a single-section merge the list is refilled around that section. After a
                // merge across all sections no section is preferred.
                FillList(all ? null : current);
                status.Text = count + " çift ortalandı. COGO kaynakları korunuyor, DWG henüz değiştirilmedi.";
                MessageBox.Show(this, count + " çiftin yerine " + count + " ortalama analiz noktası oluşturuldu. Kaynak COGO'lar değiştirilmedi." + "\n" + "DWG'YE UYGULA seçersen yeni COGO'lar 'Yakın çift ortalama noktalar' grubuna eklenecek.", "Ortalama tamam", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            /// <summary>
            /// Affects the current section only and asks for no confirmation. Each average is
            /// removed from both lists and its two original point objects are added back.
            /// </summary>
            private void UndoAverages()
            {
                var s = Current;
                if (s == null) return;
                // Only averages with both sources recorded can be undone. Any other point marked
                // IsAverage is left in place.
                var avg = s.Points.Where(x => x.IsAverage && x.SourceA != null && x.SourceB != null).ToList();
                if (avg.Count == 0) { MessageBox.Show(this, "Seçili kesitte geri alınacak ortalama nokta yok.", "Ortalamayı geri al", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                foreach (var p in avg)
                {
                    s.Points.Remove(p); m.AllPoints.Remove(p);
                    s.Points.Add(p.SourceA); s.Points.Add(p.SourceB);
                    m.AllPoints.Add(p.SourceA); m.AllPoints.Add(p.SourceB);
                }
                WithProfile(profile => RefreshAll(m, profile));
                FillList(s);
                status.Text = avg.Count + " çiftin ortalaması geri alındı. DWG henüz değiştirilmedi.";
            }
            /// <summary>
            /// Splits sections that carry the pair warning into two sections each. Only the
            /// grouping changes, and the points themselves are left untouched.
            /// </summary>
            private void AutoSplitPairedSections(bool all)
            {
                if (!CanRegroupAfterRadial()) return;
                m.Settings.SuspiciousSpan = (double)spanLimit.Value;
                m.Settings.PairTolerance = (double)pairLimit.Value;
                foreach (var s in m.Sections) RefreshSection(s, m.Settings);
                // Flags are refreshed just above, so the candidates reflect the current pair and
                // spread thresholds. A section without PairsWarning is never split here, even when
                // it is explicitly selected.
                var candidates = all ? m.Sections.Where(x => x.PairsWarning).ToList() : (Current == null || !Current.PairsWarning ? new List<RingSection>() : new List<RingSection> { Current });
                if (candidates.Count == 0)
                {
                    MessageBox.Show(this, "Bu seçimde çift okuma uyarısı yok. Sadece KM yayılımı şüpheliyse 'En büyük boşlukta ayır' veya 'Belirtilen KM'de ayır' kullanın." + "\n" + "Çift yakınlığı (m) değerini gerektiğinde değiştirip 'Tespitleri Yenile'ye basabilirsiniz.", "Otomatik çift ayırma", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                var plans = new List<Tuple<RingSection, List<RingPoint>, List<RingPoint>, string>>();
                var fallback = new List<string>();
                foreach (var s in candidates)
                {
                    List<RingPoint> firstPairs, secondPairs; string reason;
                    // TrySplitByPairs decides each split using the gap limit. Sections it rejects
                    // are not changed, and its reason is collected for the report.
                    if (TrySplitByPairs(s, m.Settings, (double)gapLimit.Value, out firstPairs, out secondPairs, out reason))
                        plans.Add(Tuple.Create(s, firstPairs, secondPairs, reason));
                    else
                        fallback.Add("KS-" + s.Number.ToString("D4", CI) + ": " + reason);
                }
                if (plans.Count == 0)
                {
                    // At most eight rejection reasons are listed, so that a long list does not
                    // overflow the message box.
                    MessageBox.Show(this, "Hiçbir aday güvenli biçimde ayrılamadı." + "\n" + string.Join("\n", fallback.Take(8)), "Otomatik çift ayırma", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                string q = plans.Count + " şüpheli grup ikiye bölünecek (" + (plans.Count * 2) + " kesit oluşacak)." + "\n" + "Yalnızca bellekteki kesit grupları değişir; COGO noktaları ve DWG değişmez." + "\n" + "İşlemi onaylıyor musun?";
                if (MessageBox.Show(this, q, "Otomatik çift ayırma", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                foreach (var plan in plans)
                {
                    // The two halves replace the original at its index in order, which keeps the
                    // section list ordered. A section that is no longer present is skipped.
                    int idx = m.Sections.IndexOf(plan.Item1);
                    if (idx < 0) continue;
                    m.Sections.RemoveAt(idx);
                    m.Sections.Insert(idx, new RingSection { Points = plan.Item2 });
                    m.Sections.Insert(idx + 1, new RingSection { Points = plan.Item3 });
                }
                WithProfile(profile => RefreshAll(m, profile));
                FillList(null);
                string done = plans.Count + " grup otomatik ayrıldı; " + fallback.Count + " grup güvenli bulunmadığı için değiştirilmedi." + "\n" + "Nokta ofsetleri, kotları ve kaynak COGO kayıtları korundu.";
                // The result message lists up to six sections that were not split. The full count
                // appears in the line above.
                if (fallback.Count > 0) done += "\n" + "\n" + "Ayırılmayanlardan örnekler:" + "\n" + string.Join("\n", fallback.Take(6));
                status.Text = plans.Count + " grup otomatik ayrıldı. DWG henüz değiştirilmedi.";
                MessageBox.Show(this, done, "Otomatik çift ayırma sonucu", MessageBoxButtons.OK, fallback.Count > 0 ? MessageBoxIcon.Information : MessageBoxIcon.None);
            }
        }
    }
}
