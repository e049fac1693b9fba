/*
 * Action handlers of the advanced viewer for a staged correction workflow. Jalon Z corrections are
 * previewed first and every section is refitted; radial corrections come after. Each handler
 * checks and enforces that order before it stages, undoes or saves. The three apply handlers only
 * confirm, set a request flag and close the form, and they write nothing to the drawing. ExportCsv
 * writes every section point with its source values and its staging state to a semicolon-separated
 * file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Acad = Autodesk.AutoCAD.ApplicationServices.Application;
using Geo = Autodesk.AutoCAD.Geometry;

namespace CaldaDex.Civil3D.Tunnel
{
    public sealed partial class RingIciKesitGelismis
    {
        private sealed partial class AdvancedViewer : Form
        {
            /// <summary>
            /// Saving needs at least one radial-staged point and no jalon-staged point, because
            /// radial points saved alone would rest on Z values that the drawing does not have.
            /// </summary>
            private void ApplyRadialOnly()
            {
                int changed = m.AllPoints.Count(x => x.RadialStaged);
                if (changed == 0) { MessageBox.Show(this, "Once 'Toplu Radyal Duzelt' ile onizleme olusturun.", "Radyal COGO kaydet", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                int jaloned = m.AllPoints.Count(x => x.JalonStaged);
                if (jaloned > 0)
                {
                    MessageBox.Show(this, jaloned + " jalon kot duzeltmesi hala onizlemede. Radyal COGO'lari bu geometriyle tek basina kaydetmek tutarsiz olabilir. Ya 'DWG'YE UYGULA' ile ikisini birden kaydedin ya da once 'Jalon Onizlemesini Geri Al' islemini kullanin.", "Radyal / jalon geometri tutarliligi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (MessageBox.Show(this, changed + " yeni COGO noktasi olusturulup 'Radyal tolerans düzeltilen noktalar' Point Group'una alinacak.\nKaynak COGO koordinatlari/ kotlari degismeyecek.\nTIN, Sample Line, Kesim Hatti veya jalon kot duzeltmesi YAPILMAYACAK.\n\nOnayliyor musun?", "Radyal COGO kaydet", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                // Only the request is recorded; the form closes without touching the DWG.
                RadialOnlyRequested = true; Close();
            }
            /// <summary>
            /// Copies the two numeric inputs into the shared m.Settings. Detection reads these
            /// values, so this runs first.
            /// </summary>
            private void UpdateJalonSettings() {
                m.Settings.JalonLength=(double)jalonLength.Value; m.Settings.JalonTolerance=(double)jalonTolerance.Value;
            }
            private void FindJalonAll()
            {
                UpdateJalonSettings();
                // Detection runs on every point of every section. A point listed in several
                // sections is evaluated once for each section that holds it.
                foreach(RingSection s in m.Sections) foreach(RingPoint p in s.Points)DetectJalonCandidate(p,s,m.Settings);
                // The totals are summed from the per-section counters that detection leaves
                // behind. No Z value is changed here.
                int c=m.Sections.Sum(s=>s.JalonCandidates), ambiguous=m.Sections.Sum(s=>s.JalonAmbiguousCount);
                status.Text="Radyal jalon adayları: "+c+" (yönü belirsiz: "+ambiguous+"). Kaynak DWG henüz değiştirilmedi.";
                RefreshUi();
                MessageBox.Show(this,"Jalon uzunluğu: "+N(m.Settings.JalonLength,3)+" m; radial tolerans: "+N(m.Settings.JalonTolerance,3)+" m.\nRadyal yakınlık sağlayan: "+c+"\nBunların +/- kot denemesinde belirsiz olanları: "+ambiguous+"\nYalnızca tek yönde toleransa girenler toplu düzeltilebilir.","Jalon radyal tespit",MessageBoxButtons.OK,MessageBoxIcon.Information);
            }
            private void StageJalonAll()
            {
                // Jalon staging is refused while any radial preview exists, because radial results
                // depend on the circles fitted after the jalon step.
                if(m.AllPoints.Any(x=>x.RadialStaged)){MessageBox.Show(this,"Radyal duzeltme onizlemesi var. Jalon asamasi HER ZAMAN once gelmelidir. Once 'Radyal Onizlemeyi Geri Al' secin.","Jalon -> EKK -> Radyal",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;}
                UpdateJalonSettings();
                // Candidates are detected again, so staging uses the current length and tolerance.
                foreach(RingSection s in m.Sections)foreach(RingPoint p in s.Points)DetectJalonCandidate(p,s,m.Settings);
                // Distinct stops a point that is shared by sections from being shifted twice.
                // Ambiguous, already staged, radial-staged and averaged points are excluded, as
                // are deltas within 1e-12 of zero.
                var targets=m.Sections.SelectMany(s=>s.Points).Distinct().Where(p=>p.JalonCandidate&&!p.JalonAmbiguous&&!p.JalonStaged&&!p.RadialStaged&&!p.IsAverage&&Math.Abs(p.JalonDelta)>1e-12).ToList();
                // With no targets the phase still counts as reviewed and all sections are
                // refitted, which opens the radial step.
                if(targets.Count==0){jalonPhaseReviewed=true; foreach(RingSection s in m.Sections)FitSection(s,m.Settings); RefreshUi(); MessageBox.Show(this,"Bu turda tek yonlu jalon adayi yok. Jalon kontrolu tamamlandi; EKK yenilendi.\nSimdi 2. asamadaki kucuk radyal sapmalari inceleyebilirsiniz.","1. Asama: Jalon / EKK",MessageBoxButtons.OK,MessageBoxIcon.Information);return;}
                // Points with a positive delta move up and the rest move down. For example, 5
                // targets with 3 positive deltas give up=3 and down=2.
                int up=targets.Count(p=>p.JalonDelta>0),down=targets.Count-up;
                var targetSet=new HashSet<RingPoint>(targets);
                // The RMS threshold is max(0.1, 2×tolerance). A tolerance of 0.03 gives 0.1 and a
                // tolerance of 0.08 gives 0.16. Only valid fits that contain a target are counted.
                int suspicious=m.Sections.Count(sec=>sec.FitValid&&sec.Rms>Math.Max(.1,2*m.Settings.JalonTolerance)&&sec.Points.Any(p=>targetSet.Contains(p)));
                if(suspicious>0 && MessageBox.Show(this,suspicious+" kesitte EKK RMS değeri yüksek. Ortalama çember jalon hatalarından etkilenmiş olabilir. Bu kesitlerde yanlış kot düzeltmesi riski var. Önce kesitleri gözle kontrol etmen önerilir. Buna rağmen devam edilsin mi?","EKK güvenilirliği uyarısı",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)return;
                if(MessageBox.Show(this,"Düzeltilecek COGO noktası: "+targets.Count+"\nZ +"+N(m.Settings.JalonLength,3)+" m: "+up+"\nZ -"+N(m.Settings.JalonLength,3)+" m: "+down+"\n\nŞimdilik yalnızca kesit önizlemesinde uygulanır. DWG'YE UYGULA seçilince orijinal COGO kotları güncellenir ve planda 0,10 m işaret çemberleri çizilir. Devam?","Toplu jalon Z düzeltmesi",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)return;
                // The prior Included value is saved so that undo can restore it. The point is
                // forced into the fit and shifted by its delta.
                foreach(RingPoint p in targets){p.JalonPreviouslyIncluded=p.Included;p.Included=true;p.Z+=p.JalonDelta;p.JalonStaged=true;}
                // Every section is refitted because the shifted Z values change the fitted
                // circles.
                foreach(RingSection s in m.Sections)FitSection(s,m.Settings);
                jalonPhaseReviewed=true;
                status.Text=targets.Count+" jalon kotu onizlemede; YENI EKK hesaplandi. Simdi 2. adim: Kucuk Radyal.";
                RefreshUi();
            }
            private void UndoJalonAll()
            {
                // The undo order mirrors the staging order: the radial preview must be removed
                // first.
                if(m.AllPoints.Any(x=>x.RadialStaged)){MessageBox.Show(this,"Jalon kotunu geri almak icin ONCE radyal onizlemeyi geri alin. Aksi halde turetilen noktalar yanlis referans cemberde kalir.","Geri alma sirasi",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;}
                var xs=m.AllPoints.Where(x=>x.JalonStaged).ToList();
                // Z is restored from OriginalZ, inclusion from the saved value, and all jalon
                // flags and the delta are cleared.
                foreach(RingPoint p in xs){p.Z=p.OriginalZ;p.Included=p.JalonPreviouslyIncluded;p.JalonStaged=false;p.JalonCandidate=false;p.JalonAmbiguous=false;p.JalonDelta=0;}
                foreach(RingSection s in m.Sections)FitSection(s,m.Settings);
                // Clearing the reviewed flag closes the radial step again until jalon staging is
                // repeated.
                jalonPhaseReviewed=false;
                RefreshUi(); status.Text=xs.Count+" jalon kot onizlemesi geri alindi; radyal 2. asama kapatildi.";
            }
            private void ApplyJalonOnly()
            {
                if(m.AllPoints.Any(x=>x.RadialStaged)){MessageBox.Show(this,"Radyal izdusu de onizlemede. Iki asamali sonuclarin tutarli kaydi icin 'DWG'YE UYGULA' butonunu secin. Sadece jalonu kaydetmeyin.","Sirali islemleri birlikte kaydet",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;}
                UpdateJalonSettings();
                // Candidates include staged points, since both get plan circles. Staged points
                // alone change Z.
                int staged=m.AllPoints.Count(x=>x.JalonStaged), candidates=m.AllPoints.Count(x=>x.JalonCandidate||x.JalonStaged);
                // Saving is allowed with unstaged candidates only, which then yields circles with
                // no Z change.
                if(staged==0 && candidates==0){MessageBox.Show(this,"Önce 'Tüm kesitlerde jalon ara' veya 'Toplu Jalon Kotunu Düzelt' seçin.","Jalon kaydet",MessageBoxButtons.OK,MessageBoxIcon.Information);return;}
                if(MessageBox.Show(this,staged+" COGO noktasının kotu değişecek ve "+candidates+" kaynak noktaya 0,10 m yarıçaplı plan çemberi çizilecek.\nTIN yüzey, Sample Line, yeni kesit çizgisi OLUŞTURULMAYACAK.\nKaydetmeyi onaylıyor musun?","Jalon değişikliğini kaydet",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)return;
                JalonOnlyRequested=true; Close();
            }
            private void ExportCsv()
            {
                // The default name carries a timestamp formatted with CI.
                using (SaveFileDialog d = new SaveFileDialog()) { d.Title = "Kesit analiz raporu"; d.Filter = "CSV (*.csv)|*.csv"; d.FileName = "RingIci_AkilliKesit_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CI) + ".csv";
                    if (d.ShowDialog(this) != DialogResult.OK) return;
                    // UTF8Encoding(true) writes a byte-order mark. The header columns follow the
                    // order of the values on each row.
                    try { using (StreamWriter w = new StreamWriter(d.FileName, false, new UTF8Encoding(true))) { w.WriteLine("KESIT_NO;ORT_KM;KM_YAYILIM_M;NOKTA_NO;AKTIF;KAYNAK_KM;KAYNAK_OFSET;KAYNAK_KOT;EKK_MERKEZ_OFSET;EKK_MERKEZ_KOT;RMS;RADYAL_FARK;TURETILEN_OFSET;TURETILEN_KOT;SUPHELI_YAYILIM;SUPHELI_CIFT;KESIM_KOT;ORTALAMA_NOKTA;KAYNAK_COGO_NUMARALARI;JALON_ADAY;JALON_BELIRSIZ;JALON_ONIZLEME;Z_ORIJINAL;JALON_DZ;JALON_RADYAL_ILK_M;RADYAL_ONIZLEME;RADYAL_KAYNAK_OFSET;RADYAL_KAYNAK_Z;RADYAL_KAYNAK_DR_M");
                // A point writes one row for each section that holds it. For radial-staged points
                // the source columns report the values before the radial move. JALON_DZ is Z minus
                // OriginalZ. Averaged points list both source COGO numbers joined by '+'.
                foreach (RingSection s in m.Sections) foreach (RingPoint p in s.Points) w.WriteLine(s.Number+";"+N(s.MeanKm,6)+";"+N(s.Span,6)+";"+p.PointLabel+";"+(p.Included?"1":"0")+";"+N(p.Station,6)+";"+N(p.RadialStaged?p.RadialBeforeOffset:p.Offset,6)+";"+N(p.RadialStaged?p.RadialBeforeZ:p.Z,6)+";"+N(s.FitOffset,6)+";"+N(s.FitZ,6)+";"+N(s.Rms,6)+";"+N(p.Radial,6)+";"+N(p.ProjectionOffset,6)+";"+N(p.ProjectionZ,6)+";"+s.SpreadWarning+";"+s.PairsWarning+";"+N(s.CutZ(m.Settings),6)+";"+p.IsAverage+";"+(p.IsAverage?p.SourceA.Number.ToString(CI)+"+"+p.SourceB.Number.ToString(CI):"")+";"+p.JalonCandidate+";"+p.JalonAmbiguous+";"+p.JalonStaged+";"+N(p.OriginalZ,6)+";"+N(p.Z-p.OriginalZ,6)+";"+N(p.JalonRadialAtDetection,6)+";"+p.RadialStaged+";"+N(p.RadialStaged?p.RadialBeforeOffset:p.Offset,6)+";"+N(p.RadialStaged?p.RadialBeforeZ:p.Z,6)+";"+N(p.RadialBeforeError,6)); }
                // A failure shows its message and leaves the status text unchanged.
                status.Text = "CSV kaydedildi: " + d.FileName; } catch (Exception ex) { MessageBox.Show(this, ex.Message, "CSV hatası"); } } }
            private void Apply()
            {
                // The cut, overhang and tolerance inputs are pushed into settings before any
                // check, so the checks use them.
                m.Settings.CutAboveAxis = (double)cutDelta.Value; m.Settings.SampleLineOverhang=(double)sampleOverhang.Value; m.Settings.RadialTolerance=(double)radialTol.Value;
                int valid = m.Sections.Count(x => x.FitValid); int intersectionFail = 0; bool geometryWarning=false;
                // A geometry warning is raised when the cut Z differs from the fit centre Z by
                // more than 5 mm. For example, FitZ 10.000 with CutZ 10.004 passes, while 10.010
                // warns.
                foreach (RingSection s in m.Sections.Where(x=>x.FitValid)) { double ignored,ignored2; if(!s.CutOffsets(m.Settings,out ignored,out ignored2))intersectionFail++; else if(Math.Abs(s.CutZ(m.Settings)-s.FitZ)>0.005)geometryWarning=true; }
                if (valid == 0) { MessageBox.Show(this, "Başarılı çember hesabı yok."); return; }
                // Sections whose cut line misses the circle only trigger a warning here, and
                // publishing can still go on.
                if (intersectionFail>0) MessageBox.Show(this, intersectionFail+" kesitte Kesim Hattı, çemberi kesmediği için bu kesitler yayınlanmayacak.", "Kesişim uyarısı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                if (m.Sections.Any(s=>s.SpreadWarning || s.PairsWarning)) {
                    DialogResult ignored=MessageBox.Show(this, "Listede hâlâ şüpheli kesit grupları var. Yayınlamak yanlış eşleşen kesitler için yüzey hatası üretebilir. Devam edilsin mi?", "Şüpheli gruplar", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                    if (ignored != DialogResult.Yes) return;
                }
                if(geometryWarning){DialogResult geom=MessageBox.Show(this,"TIN yüzeyler 2.5B (tek XY için tek kot) yapıdadır. Kesim seviyesi çember merkezinden farklıysa üst/alt kesit parçası yer yer katlanabilir. TIN üçgenlerini mutlaka kontrol edin. Devam?","TIN geometrisi",MessageBoxButtons.YesNo,MessageBoxIcon.Warning);if(geom!=DialogResult.Yes)return;}
                // The confirmation reports how many jalon-staged points will change Z and how many
                // radial points will be derived.
                DialogResult r = MessageBox.Show(this, "DWG'ye kesit çizgileri, KS numaraları, EKK çemberleri, yeni COGO noktaları, Kesim Hattı, Tünel alt/üst nokta grupları, iki TIN yüzey ve ortalama KM'lerde +"+N(m.Settings.SampleLineOverhang,2)+" m uç taşmalı Civil 3D Sample Line grubu oluşturulacak.\n\nOrijinal COGO noktaları silinmez. Jalon onizlemesi onaylanmis "+m.AllPoints.Count(x=>x.JalonStaged)+" COGO noktasinin KOTUNU DEGISTIRECEK. "+m.AllPoints.Count(x=>x.RadialStaged)+" yeni radyal COGO turetilecek (kaynak degismez). Islem onaylansin mi?", "Civil 3D yayınlama", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                // Only PublishRequested is set before closing, and the drawing is not touched
                // here.
                if (r != DialogResult.Yes) return; PublishRequested = true; Close();
            }
        }
    }
}
