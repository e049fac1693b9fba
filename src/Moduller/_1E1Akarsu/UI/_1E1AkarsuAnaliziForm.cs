/*
 * Keeps the form's controls in step with a working state object that belongs to the active
 * drawing's database and is fetched through Durum. Yenile copies state into the controls while
 * _arayuzGuncelleniyor is set, so change handlers do not write those values back.
 * AyarlariDurumaAktar and HidrolikAyarlariDurumaAktar copy control values into the state, compare
 * them with the stored values, and notify the dependency manager only when something really
 * differs. Work on the drawing is queued as command strings through KomutKuyrukla, and picking
 * from the screen hides the form and runs inside a command context. Modeless child editors share
 * the same state and call Yenile when they close.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using _valmeTia.Moduller._1E1Akarsu.Application;
using _valmeTia.Moduller._1E1Akarsu.Domain.Hydraulics;
using _valmeTia.Moduller._1E1Akarsu.Domain.Network;
using _valmeTia.Moduller._1E1Akarsu.Domain.Project;
using _valmeTia.Moduller._1E1Akarsu.Domain.Results;
using _valmeTia.Moduller._1E1Akarsu.Domain.State;
using _valmeTia.Moduller._1E1Akarsu.Domain.Structures;
using _valmeTia.Moduller._1E1Akarsu.Geometry;
using _valmeTia.Moduller._1E1Akarsu.Models;
using _valmeTia.Moduller._1E1Akarsu.Runtime;
using _valmeTia.Moduller._1E1Akarsu.Services;

namespace _valmeTia.Moduller._1E1Akarsu.UI
{
    /// <summary>
    /// AKARSU V02.3 ana form (production kalite yolu)
    /// </summary>
    public partial class _1E1AkarsuAnaliziForm : Form
    {
        /// <summary>
        /// True while controls are being filled from the state. Every handler that writes back
        /// returns early while it is set, so filling a combo or a NumericUpDown does not echo into
        /// the model or mark anything dirty.
        /// </summary>
        private bool _arayuzGuncelleniyor;

        /// <summary>
        /// Combo item that pairs a drawing ObjectId with a display name; a blank name shows as
        /// "(adsız)". FillCombo puts an ObjectId.Null item first as a placeholder, and the
        /// selection handlers treat Null as clearing the choice.
        /// </summary>
        private sealed class _Nesne
        {
            public ObjectId Id { get; }
            public string Ad { get; }
            public _Nesne(ObjectId id, string ad) { Id = id; Ad = string.IsNullOrWhiteSpace(ad) ? "(adsız)" : ad; }
            /// <summary>
            /// The ComboBox shows this text for the item.
            /// </summary>
            public override string ToString() => Ad;
        }

        /// <summary>
        /// Guid-keyed combo item for reaches and scenarios. Items are rebuilt on every refresh, so
        /// the selection is restored by comparing Id rather than the object reference.
        /// </summary>
        private sealed class _Secenek
        {
            public Guid Id { get; }
            public string Ad { get; }
            public _Secenek(Guid id, string ad) { Id = id; Ad = ad; }
            public override string ToString() => Ad;
        }

        /// <summary>
        /// Editable row bound to gridSenaryolar. Debi holds only the flow for the active reach,
        /// read through ReachDebisi. SenaryolariDurumaAktar matches rows back to scenarios by Id.
        /// </summary>
        private sealed class _SenaryoSatiri
        {
            public Guid Id { get; set; }
            public bool Aktif { get; set; }
            public string Ad { get; set; }
            public int Tekerrur { get; set; }
            public double Debi { get; set; }
            public string Kaynak { get; set; }
        }

        public _1E1AkarsuAnaliziForm()
        {
            InitializeComponent();
            // The selected index is cast to and from _1E1AkarsuAkisRejimi in HidrolikArayuz and
            // HidrolikAyarlariDurumaAktar, so this item order has to follow that type's numeric
            // values.
            cmbAkisRejimi.Items.AddRange(new object[] { "Subcritical", "Supercritical", "Mixed" });
            // As with the flow regime list, the index is cast to and from
            // _1E1AkarsuSinirKosuluTipi, so the order has to match that type's numeric values.
            cmbSinirKosulu.Items.AddRange(new object[] { "Normal Derinlik", "Kritik Derinlik", "Bilinen Su Kotu", "Q-H Eğrisi" });
            Yenile();
        }

        /// <summary>
        /// Full refresh of every tab from the active drawing's state. Modeless editors, the
        /// screen-pick flow and several handlers call it after they change the state.
        /// </summary>
        internal void Yenile()
        {
            if (IsDisposed) return;
            // When called from another thread, it reposts itself to the UI thread and returns.
            if (InvokeRequired) { BeginInvoke(new Action(Yenile)); return; }
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { DurumYaz("Aktif DWG bulunamadı."); return; }
            var d = _1E1AkarsuOturum.Getir(doc.Database);
            _1E1AkarsuProjeEslemeService.GarantiyeAl(d);
            // Guards all the assignments below against write-back through AyarDegisti and the
            // SelectedIndexChanged handlers. The finally block clears it even if a fill throws.
            _arayuzGuncelleniyor = true;
            try
            {
                txtProjeAdi.Text = d.ProjeAdi ?? "Akarsu-1";
                ReachArayuz(d);
                NesneListeleriniYenile(doc.Database, d);
                // Sinirla clamps stored doubles to the control's range, because setting Value
                // outside Minimum..Maximum throws. For example, a stored base spacing of 2000
                // shows as 1000.
                nudTemelAralik.Value = Sinirla(nudTemelAralik, d.Ayarlar.TemelKesitAraligi);
                nudMinAralik.Value = Sinirla(nudMinAralik, d.Ayarlar.MinimumKesitAraligi);
                nudSolGenislik.Value = Sinirla(nudSolGenislik, d.Ayarlar.SolGenislik);
                nudSagGenislik.Value = Sinirla(nudSagGenislik, d.Ayarlar.SagGenislik);
                nudOrnekAraligi.Value = Sinirla(nudOrnekAraligi, d.Ayarlar.YuzeyOrnekAraligi);
                chkAdaptif.Checked = d.Ayarlar.AdaptifKesit;
                chkCivilKesit.Checked = d.Ayarlar.CivilKesitKaynaklariniEtkinlestir;
                lblAkisYon.Text = d.AkisYonAciklamasi;
                // HidrolikArayuz restores the scenario combo before SonucGrid runs. SonucGrid
                // reads the selection through SeciliSenaryo, so this order keeps the results grid
                // on the selected scenario.
                KesitGrid(d); SenaryoGrid(d); HidrolikArayuz(d); SonucGrid(d); YapiGrid(d); ProjeAgaci(d);
                KontrolGridYenile(d);
                // For example, 12 sections with 10 valid give "12 kesit | 10 geçerli | 2 kontrol".
                // Creating Civil 3D objects is enabled only when at least one section is valid.
                var gecerli = d.OnizlemeKesitleri.Count(x => x.Gecerli);
                lblOzet.Text = d.OnizlemeKesitleri.Count == 0 ? "Henüz analiz yapılmadı." :
                    $"{d.OnizlemeKesitleri.Count} kesit | {gecerli} geçerli | {d.OnizlemeKesitleri.Count - gecerli} kontrol";
                btnOlustur.Enabled = gecerli > 0;
                lblModelDurumu.Text = d.ModelGuncel ? "● Geometri güncel" : "○ Geometri / sonuç güncelleme bekliyor";
            }
            finally { _arayuzGuncelleniyor = false; }
        }

        /// <summary>
        /// Rebuilds the tree from scratch. Under the project node are the network (reaches, with
        /// the active one marked "▶" and its alignment name in brackets, then junctions) and the
        /// scenarios with their flow for the active reach. BeginUpdate and EndUpdate hold off
        /// redraw during the rebuild.
        /// </summary>
        private void ProjeAgaci(_1E1AkarsuCalismaDurumu d)
        {
            treeProje.BeginUpdate(); treeProje.Nodes.Clear();
            var p = treeProje.Nodes.Add(d.Proje.Ad);
            var ag = p.Nodes.Add("Akarsu Ağı");
            foreach (var r in d.Proje.Ag.Reachler) ag.Nodes.Add((r.Id == d.Proje.AktifReachId ? "▶ " : "") + r.Ad + (string.IsNullOrWhiteSpace(r.AlignmentAdi) ? "" : "  [" + r.AlignmentAdi + "]"));
            foreach (var j in d.Proje.Ag.Junctionlar) ag.Nodes.Add(j.Ad);
            var sc = p.Nodes.Add("Debi Senaryoları");
            // The flow uses the "0.###" format, so 125.5 shows as "125.5 m³/s".
            foreach (var s in d.Proje.DebiSenaryolari) sc.Nodes.Add(s.Ad + "  (" + s.ReachDebisi(_1E1AkarsuProjeEslemeService.AktifReach(d).Id).ToString("0.###") + " m³/s)");
            p.Expand(); ag.Expand(); sc.Expand();
            treeProje.EndUpdate();
        }

        /// <summary>
        /// The anonymous projection's property names become the grid column names. Invalid sections
        /// show "-" for offsets and thalweg elevation and put their warning text in Durum, while
        /// lengths to the next section are always shown.
        /// </summary>
        private void KesitGrid(_1E1AkarsuCalismaDurumu d)
        {
            gridKesitler.DataSource = d.OnizlemeKesitleri.Select(k => new
            {
                RS = k.RiverStation.ToString("0.###"), Km = k.Km.ToString("0.000"), Aciklama = k.Aciklama,
                SolKiyi = k.Gecerli ? k.EtkinSolKiyiOffset.ToString("0.00") : "-", Talweg = k.Gecerli ? k.EtkinTalvegOffset.ToString("0.00") : "-",
                SagKiyi = k.Gecerli ? k.EtkinSagKiyiOffset.ToString("0.00") : "-", TalwegKotu = k.Gecerli ? k.EtkinTalvegKotu.ToString("0.000") : "-",
                LOB = k.SonrakiKesiteUzunluklar.SolOverbank.ToString("0.00"), Kanal = k.SonrakiKesiteUzunluklar.Kanal.ToString("0.00"), ROB = k.SonrakiKesiteUzunluklar.SagOverbank.ToString("0.00"),
                Durum = k.Gecerli ? "OK" : k.Uyari
            }).ToList();
        }

        /// <summary>
        /// Binds copies of the scenarios as _SenaryoSatiri rows. The Id column is hidden but still
        /// bound, because edits are matched back to scenarios through it.
        /// </summary>
        private void SenaryoGrid(_1E1AkarsuCalismaDurumu d)
        {
            var reach = _1E1AkarsuProjeEslemeService.AktifReach(d);
            gridSenaryolar.DataSource = d.Proje.DebiSenaryolari.Select(x => new _SenaryoSatiri { Id = x.Id, Aktif = x.Aktif, Ad = x.Ad, Tekerrur = x.TekerrurYili, Debi = x.ReachDebisi(reach.Id), Kaynak = x.Kaynak }).ToList();
            if (gridSenaryolar.Columns["Id"] != null) gridSenaryolar.Columns["Id"].Visible = false;
        }

        private void HidrolikArayuz(_1E1AkarsuCalismaDurumu d)
        {
            // The old selection's Id is read before Items.Clear so that it can be found again
            // among the rebuilt items. If it is gone, the first scenario is selected.
            Guid selectedScenario = Guid.Empty;
            if (cmbHidrolikSenaryo.SelectedItem is _Secenek old) selectedScenario = old.Id;
            cmbHidrolikSenaryo.Items.Clear();
            foreach (var s in d.Proje.DebiSenaryolari) cmbHidrolikSenaryo.Items.Add(new _Secenek(s.Id, s.Ad));
            int selected = 0;
            for (int i = 0; i < cmbHidrolikSenaryo.Items.Count; i++) if (((_Secenek)cmbHidrolikSenaryo.Items[i]).Id == selectedScenario) { selected = i; break; }
            if (cmbHidrolikSenaryo.Items.Count > 0) cmbHidrolikSenaryo.SelectedIndex = selected;

            // Only the first analysis plan is used. Roughness is taken from the reach's default
            // set if one is set and found, then from the plan's set, then from the first set. The
            // calculator and the hydraulic write-back use the same three steps, so they must stay
            // aligned.
            var plan = d.Proje.AnalizPlanlari[0];
            var analysisReach = _1E1AkarsuProjeEslemeService.AktifReach(d);
            var roughness = analysisReach.VarsayilanPuruzlulukSetiId != Guid.Empty
                ? d.Proje.PuruzlulukSetleri.FirstOrDefault(x => x.Id == analysisReach.VarsayilanPuruzlulukSetiId)
                : null;
            if (roughness == null)
                roughness = d.Proje.PuruzlulukSetleri.FirstOrDefault(x => x.Id == plan.PuruzlulukSetiId) ??
                            d.Proje.PuruzlulukSetleri[0];
            nudSolN.Value = Sinirla(nudSolN, roughness.SolN);
            nudKanalN.Value = Sinirla(nudKanalN, roughness.KanalN);
            nudSagN.Value = Sinirla(nudSagN, roughness.SagN);
            cmbAkisRejimi.SelectedIndex = (int)plan.AkisRejimi;
            var senaryo = SeciliSenaryo(d);
            // The boundary values come from the resolver for the selected scenario and the active
            // reach. When it returns null, the boundary controls keep whatever they showed before.
            var b = _1E1AkarsuSinirKosuluResolver.Coz(d.Proje, plan, senaryo, analysisReach.Id);
            if (b != null)
            {
                cmbSinirKosulu.SelectedIndex = (int)b.Tip;
                nudSinirDegeri.Value = Sinirla(nudSinirDegeri, b.Deger);
                nudEnerjiEgimi.Value = Sinirla(nudEnerjiEgimi, b.EnerjiEgimi);
            }
            lblHidrolikOzet.Text = senaryo == null ? "Senaryo seçin." : senaryo.Ad + " | Q=" + senaryo.ReachDebisi(analysisReach.Id).ToString("0.###") + " m³/s";
        }

        /// <summary>
        /// LastOrDefault takes the most recently added set for this scenario and reach. A null
        /// DataSource empties the grid when no scenario is selected or no result exists. Section
        /// warnings are joined with "; ".
        /// </summary>
        private void SonucGrid(_1E1AkarsuCalismaDurumu d)
        {
            var s = SeciliSenaryo(d);
            var reach = _1E1AkarsuProjeEslemeService.AktifReach(d);
            var set = s == null ? null : d.Proje.SonucSetleri.LastOrDefault(x => x.SenaryoId == s.Id && x.ReachId == reach.Id);
            gridSonuclar.DataSource = set == null ? null : set.KesitSonuclari.Select(x => new
            {
                Km = x.Km.ToString("0.000"), Q = x.Debi.ToString("0.###"), SuKotu = x.SuKotu.ToString("0.000"),
                Derinlik = x.Derinlik.ToString("0.000"), Hız = x.OrtalamaHiz.ToString("0.000"), Froude = x.Froude.ToString("0.000"),
                EnerjiKotu = x.EnerjiKotu.ToString("0.000"), Uyari = x.Uyarilar.Count == 0 ? "OK" : string.Join("; ", x.Uyarilar)
            }).ToList();
        }

        /// <summary>
        /// Selects the project's active reach by Id, or index 0 when it is not found among the
        /// reaches.
        /// </summary>
        private void ReachArayuz(_1E1AkarsuCalismaDurumu d)
        {
            var secili = d.Proje.AktifReachId;
            cmbAktifReach.Items.Clear();
            foreach (var r in d.Proje.Ag.Reachler) cmbAktifReach.Items.Add(new _Secenek(r.Id, r.Ad));
            int idx = 0;
            for (int i = 0; i < cmbAktifReach.Items.Count; i++) if (((_Secenek)cmbAktifReach.Items[i]).Id == secili) { idx = i; break; }
            if (cmbAktifReach.Items.Count > 0) cmbAktifReach.SelectedIndex = idx;
        }

        /// <summary>
        /// Lists only the active reach's structures. The Solver column follows
        /// SayisalCozumDogrulandi.
        /// </summary>
        private void YapiGrid(_1E1AkarsuCalismaDurumu d)
        {
            var reach = _1E1AkarsuProjeEslemeService.AktifReach(d);
            gridYapilar.DataSource = d.Proje.Yapilar.Where(x => x.ReachId == reach.Id).Select(x => new
            {
                Ad = x.Ad, Tip = x.Tip.ToString(), Km = x.Km.ToString("0.000"),
                Aktif = x.Aktif ? "Evet" : "Hayır", Solver = x.SayisalCozumDogrulandi ? "Doğrulandı" : "Tanım hazır / solver kilitli",
                Notlar = x.Notlar
            }).ToList();
        }

        /// <summary>
        /// Lists TIN surfaces and alignments of the active Civil 3D document inside a read-only
        /// open-close transaction. Surfaces that are not TinSurface are dropped by the "as" cast,
        /// and each object has its own try, so one that fails to open is skipped. If the whole read
        /// fails, the error goes to the status line and the combos are still refilled with only the
        /// placeholder.
        /// </summary>
        private void NesneListeleriniYenile(Database db, _1E1AkarsuCalismaDurumu d)
        {
            var surfaces = new List<_Nesne>();
            var alignments = new List<_Nesne>();
            try
            {
                var civil = Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument;
                if (civil != null)
                {
                    using (var tr = db.TransactionManager.StartOpenCloseTransaction())
                    {
                        foreach (ObjectId id in civil.GetSurfaceIds())
                        {
                            try
                            {
                                var s = tr.GetObject(id, OpenMode.ForRead, false) as Autodesk.Civil.DatabaseServices.TinSurface;
                                if (s != null) surfaces.Add(new _Nesne(id, s.Name));
                            }
                            catch { }
                        }
                        foreach (ObjectId id in civil.GetAlignmentIds())
                        {
                            try
                            {
                                var a = tr.GetObject(id, OpenMode.ForRead, false) as Autodesk.Civil.DatabaseServices.Alignment;
                                if (a != null) alignments.Add(new _Nesne(id, a.Name));
                            }
                            catch { }
                        }
                        // Ends the read transaction; nothing was opened for write.
                        tr.Commit();
                    }
                }
            }
            catch (System.Exception ex) { DurumYaz("Civil 3D listeleri okunamadı: " + ex.Message); }

            FillCombo(cmbYuzey, surfaces, d.YuzeyId, "(TIN Surface seçin)");
            FillCombo(cmbEksen, alignments, d.EksenId, "(Alignment seçin)");
        }

        /// <summary>
        /// Puts the placeholder first and the objects sorted by name after it. It selects the item
        /// whose ObjectId matches, or index 0 (the placeholder) when the stored Id is null or not
        /// in the list.
        /// </summary>
        private void FillCombo(ComboBox c, List<_Nesne> list, ObjectId selected, string first)
        {
            c.Items.Clear();
            c.Items.Add(new _Nesne(ObjectId.Null, first));
            foreach (var x in list.OrderBy(y => y.Ad)) c.Items.Add(x);
            int idx = 0;
            for (int i = 0; i < c.Items.Count; i++)
            {
                var n = c.Items[i] as _Nesne;
                if (n != null && !selected.IsNull && n.Id == selected) { idx = i; break; }
            }
            c.SelectedIndex = idx;
        }

        /// <summary>
        /// Stores the picked surface, with an empty name when the placeholder is chosen. It then
        /// drops the preview sections, tells the dependency manager the surface changed for the
        /// active reach and copies the state into the project. Only the status line is updated, not
        /// the whole form.
        /// </summary>
        private void cmbYuzey_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_arayuzGuncelleniyor) return;
            var n = cmbYuzey.SelectedItem as _Nesne; if (n == null) return;
            var d = Durum(); if (d == null) return;
            var reach = _1E1AkarsuProjeEslemeService.AktifReach(d);
            d.YuzeyId = n.Id;
            d.YuzeyAdi = n.Id.IsNull ? "" : n.Ad;
            d.OnizlemeyiGecersizKil();
            _1E1AkarsuBagimlilikYoneticisi.SurfaceDegisti(d.Proje, reach.Id);
            _1E1AkarsuProjeEslemeService.CalismaDurumundanProjeye(d);
            DurumYaz(n.Id.IsNull ? "Arazi seçimi temizlendi." : "Arazi seçildi: " + n.Ad);
        }

        private void cmbEksen_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_arayuzGuncelleniyor) return;
            var n = cmbEksen.SelectedItem as _Nesne; if (n == null) return;
            var d = Durum(); if (d == null) return;
            var reach = _1E1AkarsuProjeEslemeService.AktifReach(d);
            d.EksenId = n.Id;
            d.EksenAdi = n.Id.IsNull ? "" : n.Ad;
            // A flow direction set for the old alignment does not carry over, so the manual flag
            // and the reversed flag are cleared along with the description.
            d.AkisKullaniciTarafindanBelirlendi = false;
            d.AkisEkseneGoreTers = false;
            d.AkisYonAciklamasi = n.Id.IsNull ? "Henüz hesaplanmadı" : "Önizlemede yüzey kotlarından tahmin edilecek";
            d.OnizlemeyiGecersizKil();
            _1E1AkarsuBagimlilikYoneticisi.GeometriDegisti(d.Proje, reach.Id, "Aktif Reach Alignment değişti.");
            _1E1AkarsuProjeEslemeService.CalismaDurumundanProjeye(d);
            Yenile();
        }

        private void cmbYuzey_DropDown(object sender, EventArgs e) { }
        private void cmbEksen_DropDown(object sender, EventArgs e) { }

        /// <summary>
        /// Pending control edits are pushed first because the pick ends with Yenile, which reloads
        /// every control from the state and would otherwise overwrite them.
        /// </summary>
        private async void btnYuzeySec_Click(object sender, EventArgs e)
        {
            AyarlariDurumaAktar();
            await EkrandanSecimYapAsync(true);
        }

        private async void btnEksenSec_Click(object sender, EventArgs e)
        {
            AyarlariDurumaAktar();
            await EkrandanSecimYapAsync(false);
        }

        /// <summary>
        /// Switching goes through AktifReachDegistir with the drawing database. Yenile then reloads
        /// every per-reach view: sections, scenarios' flows, structures and results.
        /// </summary>
        private void cmbAktifReach_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_arayuzGuncelleniyor) return;
            var s = cmbAktifReach.SelectedItem as _Secenek;
            var d = Durum();
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (s == null || d == null || doc == null) return;
            _1E1AkarsuProjeEslemeService.AktifReachDegistir(doc.Database, d, s.Id);
            Yenile();
        }

        private void btnAgEditoru_Click(object sender, EventArgs e)
        {
            var d = Durum(); if (d == null) return;
            // The editor works on the same state. On close an active reach it changed is switched to
            // through AktifReachDegistir (each reach keeps its sections), the project is copied back
            // into the working state and the form is refreshed.
            var onceki = _1E1AkarsuProjeEslemeService.AktifReach(d).Id;
            // The editor edits the shared state directly and may change AktifReachId itself.
            var f = new Network._1E1AkarsuAgEditoruForm(d);
            f.FormClosed += (s, a) =>
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // The id from before the editor opened is put back, so AktifReachDegistir switches
                // from that reach to the new one. ProjedenCalismaDurumuna then copies the project
                // into the working state.
                if (doc != null) { var yeni = d.Proje.AktifReachId; d.Proje.AktifReachId = onceki; _1E1AkarsuProjeEslemeService.AktifReachDegistir(doc.Database, d, yeni); _1E1AkarsuProjeEslemeService.ProjedenCalismaDurumuna(doc.Database, d); }
                Yenile();
            };
            Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(f);
        }

        /// <summary>
        /// Both the geometry and the hydraulic settings are pushed first, so validation sees the
        /// values currently on screen.
        /// </summary>
        private void btnModelDogrula_Click(object sender, EventArgs e)
        {
            AyarlariDurumaAktar();
            HidrolikAyarlariDurumaAktar();
            var d = Durum(); if (d == null) return;
            var f = new UI.Validation._1E1AkarsuDogrulamaForm(_1E1AkarsuModelDogrulamaService.Dogrula(d));
            Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(f);
        }

        /// <summary>
        /// The preview runs as a queued drawing command. The status text is set before queuing, and
        /// the settings are pushed so the command reads the current spacing and widths.
        /// </summary>
        private void btnOnizle_Click(object sender, EventArgs e) { AyarlariDurumaAktar(); DurumYaz("Akarsu geometrisi analiz ediliyor..."); KomutKuyrukla("1E1_AKARSU_ONIZLE"); }
        private void btnOlustur_Click(object sender, EventArgs e) { AyarlariDurumaAktar(); KomutKuyrukla("1E1_AKARSU_OLUSTUR"); }
        /// <summary>
        /// Saving pushes the on-screen settings first so the saved state includes them.
        /// </summary>
        private void btnKaydet_Click(object sender, EventArgs e) { AyarlariDurumaAktar(); KomutKuyrukla("1E1_AKARSU_KAYDET"); }
        private void btnYukle_Click(object sender, EventArgs e) { KomutKuyrukla("1E1_AKARSU_YUKLE"); }

        /// <summary>
        /// Flips the direction relative to the alignment and marks it as set by hand. ModelGuncel
        /// is cleared and a geometry change is recorded for the active reach before the state is
        /// copied to the project.
        /// </summary>
        private void btnAkisTers_Click(object sender, EventArgs e)
        {
            var d = Durum(); if (d == null) return;
            d.AkisEkseneGoreTers = !d.AkisEkseneGoreTers;
            d.AkisKullaniciTarafindanBelirlendi = true;
            d.AkisYonAciklamasi = d.AkisEkseneGoreTers ? "Eksen yönüne ters (manuel)" : "Eksen yönünde (manuel)";
            d.ModelGuncel = false;
            var r = _1E1AkarsuProjeEslemeService.AktifReach(d);
            _1E1AkarsuBagimlilikYoneticisi.GeometriDegisti(d.Proje, r.Id, "Akış yönü değişti.");
            _1E1AkarsuProjeEslemeService.CalismaDurumundanProjeye(d);
            Yenile();
        }
        
        /// <summary>
        /// Re-cutting every section from the surface is the same as running the preview again.
        /// </summary>
        private void btnKesitYenidenKes_Click(object sender, EventArgs e) { btnOnizle_Click(sender, e); }

        private void btnKesitEditoru_Click(object sender, EventArgs e)
        {
            var d = Durum();
            if (d == null || d.OnizlemeKesitleri.Count == 0) { MessageBox.Show("Önce kesit analizi oluşturun."); return; }
            // The editor opens at the grid's current row, or at 0 when no row is current or the
            // index is outside the section list.
            int idx = gridKesitler.CurrentRow == null ? 0 : gridKesitler.CurrentRow.Index;
            if (idx < 0 || idx >= d.OnizlemeKesitleri.Count) idx = 0;
            var f = new _1E1AkarsuKesitEditoruForm(d, idx);
            // A re-cut request from the editor is stored as pending fields on the working state
            // (section id, km, whether to keep manual edits) before the re-cut command is queued.
            f.YenidenKesIstendi += (s, a) =>
            {
                d.BekleyenYenidenKesKesitId = a.KesitId;
                d.BekleyenYenidenKesKm = a.Km;
                d.BekleyenYenidenKesManuelleriKoru = a.ManuelleriKoru;
                DurumYaz(a.ManuelleriKoru ? "Seçili kesit yüzeyden yeniden kesiliyor; manuel değerler korunacak." : "Seçili kesit tamamen yeniden analiz ediliyor.");
                KomutKuyrukla("1E1_AKARSU_KESIT_YENIDEN_KES");
            };
            // After the editor closes, the reach lengths between sections are recomputed from the
            // edited section list, then the form is refreshed.
            f.FormClosed += (s, a) => { _1E1AkarsuReachUzunlukHesaplayici.Uygula(d.OnizlemeKesitleri); Yenile(); };
            Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(f);
        }

        private void btnSenaryoVarsayilan_Click(object sender, EventArgs e)
        {
            var d = Durum(); if (d == null) return;
            _1E1AkarsuProjeEslemeService.VarsayilanSenaryolariGarantiyeAl(d); Yenile();
        }

        private void btnSenaryoEkle_Click(object sender, EventArgs e)
        {
            var d = Durum(); if (d == null) return;
            var r = _1E1AkarsuProjeEslemeService.AktifReach(d);
            // New custom scenarios get a name from the current count plus one (with 3 scenarios,
            // "Özel-4") and a flow of 0 for the active reach.
            d.Proje.DebiSenaryolari.Add(_1E1AkarsuDebiSenaryosu.Tekerrur("Özel-" + (d.Proje.DebiSenaryolari.Count + 1), 0, r.Id));
            Yenile();
        }

        private void btnSenaryoSil_Click(object sender, EventArgs e)
        {
            var d = Durum(); if (d == null || gridSenaryolar.CurrentRow == null) return;
            var row = gridSenaryolar.CurrentRow.DataBoundItem as _SenaryoSatiri;
            if (row == null) return;
            // Result sets of the deleted scenario are removed with it, then default scenarios are
            // ensured again.
            d.Proje.DebiSenaryolari.RemoveAll(x => x.Id == row.Id);
            d.Proje.SonucSetleri.RemoveAll(x => x.SenaryoId == row.Id);
            _1E1AkarsuProjeEslemeService.VarsayilanSenaryolariGarantiyeAl(d);
            Yenile();
        }

        /// <summary>
        /// A DataGridView keeps a checkbox cell's value uncommitted until the cell is left.
        /// CommitEdit on the dirty event pushes the Aktif toggle at once. The write-back is posted
        /// with BeginInvoke so it runs after the grid has finished processing the commit, and it
        /// checks whether the form was disposed in the meantime.
        /// </summary>
        private void gridSenaryolar_CurrentCellDirtyStateChanged(object sender, EventArgs e)
        {
            if (_arayuzGuncelleniyor || !gridSenaryolar.IsCurrentCellDirty) return;
            gridSenaryolar.CommitEdit(DataGridViewDataErrorContexts.Commit);
            BeginInvoke(new Action(() =>
            {
                if (IsDisposed || Disposing) return;
                SenaryolariDurumaAktar();
                SenaryoBagimliArayuzuYenile();
            }));
        }

        /// <summary>
        /// Covers text cells such as name, return period, flow and source, which commit when
        /// editing ends.
        /// </summary>
        private void gridSenaryolar_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            SenaryolariDurumaAktar();
            SenaryoBagimliArayuzuYenile();
        }

        /// <summary>
        /// For each bound row, finds the scenario by Id and creates a flow assignment for the
        /// active reach if it has none. Values are normalised: a blank name becomes "Özel", a blank
        /// source becomes "Manuel", and a negative flow is clamped, so -5 becomes 0.
        /// </summary>
        private void SenaryolariDurumaAktar()
        {
            if (_arayuzGuncelleniyor) return;
            var d = Durum(); if (d == null) return;
            var r = _1E1AkarsuProjeEslemeService.AktifReach(d);
            foreach (DataGridViewRow row in gridSenaryolar.Rows)
            {
                var satir = row.DataBoundItem as _SenaryoSatiri; if (satir == null) continue;
                var kaynak = d.Proje.DebiSenaryolari.FirstOrDefault(x => x.Id == satir.Id); if (kaynak == null) continue;
                var atama = kaynak.Debiler.FirstOrDefault(x => x.ReachId == r.Id);
                if (atama == null) { atama = new _1E1AkarsuDebiAtamasi { ReachId = r.Id }; kaynak.Debiler.Add(atama); }
                string yeniAd = string.IsNullOrWhiteSpace(satir.Ad) ? "Özel" : satir.Ad.Trim();
                string yeniKaynak = string.IsNullOrWhiteSpace(satir.Kaynak) ? "Manuel" : satir.Kaynak.Trim();
                double yeniDebi = Math.Max(0, satir.Debi);
                // Compared before the assignments below, so the dependency manager is told only
                // about rows that really changed. Flows use a 1e-12 tolerance instead of exact
                // double equality.
                bool degisti =
                    kaynak.Aktif != satir.Aktif ||
                    kaynak.Ad != yeniAd ||
                    kaynak.TekerrurYili != satir.Tekerrur ||
                    kaynak.Kaynak != yeniKaynak ||
                    Math.Abs(atama.Debi - yeniDebi) > 1e-12;
                kaynak.Aktif = satir.Aktif;
                kaynak.Ad = yeniAd;
                kaynak.TekerrurYili = satir.Tekerrur;
                kaynak.Kaynak = yeniKaynak;
                atama.Debi = yeniDebi;
                // Temizlenmiş değerleri DataGridView'a geri yaz; UI her zaman çözümlenmiş modeli yansıtır.
                satir.Ad = yeniAd;
                satir.Kaynak = yeniKaynak;
                satir.Debi = yeniDebi;
                if (degisti) _1E1AkarsuBagimlilikYoneticisi.SenaryoDegisti(d.Proje, r.Id, kaynak.Id, "Senaryo tablosu değişti.");
            }
        }

        /// <summary>
        /// Partial refresh of the views that depend on scenarios: tree, hydraulic panel, control
        /// grid and model label. gridSenaryolar stays bound as it is, so the row being edited keeps
        /// its place.
        /// </summary>
        private void SenaryoBagimliArayuzuYenile()
        {
            if (IsDisposed || Disposing) return;
            var d = Durum();
            if (d == null) return;
            // The earlier flag value is restored instead of false, so a caller that already holds
            // the flag keeps it.
            bool eski = _arayuzGuncelleniyor;
            _arayuzGuncelleniyor = true;
            try
            {
                ProjeAgaci(d);
                HidrolikArayuz(d);
                KontrolGridYenile(d);
                lblModelDurumu.Text = d.ModelGuncel ? "● Geometri güncel" : "○ Geometri / sonuç güncelleme bekliyor";
            }
            finally { _arayuzGuncelleniyor = eski; }
        }

        private void cmbHidrolikSenaryo_SelectedIndexChanged(object sender, EventArgs e)
        {
            // A different scenario changes the hydraulic panel, its boundary values and the
            // results grid, so the whole form is refreshed.
            if (_arayuzGuncelleniyor) return;
            Yenile();
        }

        private void btnHidrolikHesapMakinesi_Click(object sender, EventArgs e)
        {
            HidrolikAyarlariDurumaAktar();
            var d = Durum(); var s = SeciliSenaryo(d);
            if (d == null || s == null || d.OnizlemeKesitleri.Count == 0) { MessageBox.Show("Önce kesit analizi ve debi senaryosu hazırlayın."); return; }
            var plan = d.Proje.AnalizPlanlari[0];
            var r = _1E1AkarsuProjeEslemeService.AktifReach(d);
            var roughness = r.VarsayilanPuruzlulukSetiId != Guid.Empty
                ? d.Proje.PuruzlulukSetleri.FirstOrDefault(x => x.Id == r.VarsayilanPuruzlulukSetiId)
                : null;
            if (roughness == null)
                roughness = d.Proje.PuruzlulukSetleri.FirstOrDefault(x => x.Id == plan.PuruzlulukSetiId) ??
                                 d.Proje.PuruzlulukSetleri.First();
            var rough = roughness;
            // Builds the hydraulic input from the working state with the resolved roughness set
            // and the first plan.
            var input = _1E1AkarsuHidrolikModelDonusturucu.Donustur(d, rough, plan);
            double q = s.ReachDebisi(r.Id);
            var bc = _1E1AkarsuSinirKosuluResolver.Coz(d.Proje, plan, s, r.Id);
            // The energy slope comes from the resolved boundary condition, or from the on-screen
            // value when none resolves.
            var f = new _1E1AkarsuHidrolikHesapForm(input, q, bc != null ? bc.EnerjiEgimi : (double)nudEnerjiEgimi.Value);
            Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(f);
        }

        private async void btnHidrolikAnaliz_Click(object sender, EventArgs e)
        {
            // The awaited method handles its own errors and cancellation and resets the buttons in
            // its finally block.
            await SeciliAnalizAsync();
        }

        private async void btnTumSenaryolariHesapla_Click(object sender, EventArgs e)
        {
            await TumAnalizAsync();
        }

        private void btnSonucTemizle_Click(object sender, EventArgs e)
        {
            var d = Durum(); if (d == null) return;
            var r = _1E1AkarsuProjeEslemeService.AktifReach(d);
            // Results of the active reach are cleared through the dependency manager, not by
            // removing them from the list here.
            _1E1AkarsuBagimlilikYoneticisi.SonuclariTemizle(d.Proje, r.Id);
            Yenile();
        }

        private void btnProfileView_Click(object sender, EventArgs e) { KomutKuyrukla("1E1_AKARSU_PROFILE_OLUSTUR"); }
        /// <summary>
        /// The selected scenario is recorded in the first plan before the flood surface command is
        /// queued.
        /// </summary>
        private void btnFloodMap_Click(object sender, EventArgs e) { SeciliSenaryoyuPlanaAta(); KomutKuyrukla("1E1_AKARSU_FLOOD_OLUSTUR"); }

        private void btnKarsilastir_Click(object sender, EventArgs e)
        {
            var d = Durum(); if (d == null) return;
            var r = _1E1AkarsuProjeEslemeService.AktifReach(d);
            // Comparison needs at least one successful result set for the active reach.
            if (!d.Proje.SonucSetleri.Any(x => x.ReachId == r.Id && x.Basarili)) { MessageBox.Show("Önce en az bir senaryo hesaplayın.", "1E1 Akarsu"); return; }
            var f = new UI.Results._1E1AkarsuSenaryoKarsilastirmaForm(d);
            Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(f);
        }

        private void btnCsv_Click(object sender, EventArgs e)
        {
            var d = Durum(); if (d == null) return;
            // The suggested file name contains the current local time in yyyyMMdd-HHmmss form. The
            // using block disposes the dialog.
            using (var dlg = new SaveFileDialog { Filter = "CSV dosyası (*.csv)|*.csv", FileName = "1E1_Akarsu_Sonuclar_" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".csv" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // Write errors are shown in a message box; the status line changes only on
                // success.
                try { _1E1AkarsuSonucCsvService.Yaz(dlg.FileName, d); DurumYaz("Sonuç CSV dosyası kaydedildi."); }
                catch (Exception ex) { MessageBox.Show(ex.Message, "1E1 Akarsu - CSV", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            }
        }

        private void btnYapiEditoru_Click(object sender, EventArgs e)
        {
            var d = Durum(); if (d == null) return;
            var f = new Structures._1E1AkarsuYapiEditoruForm(d);
            f.FormClosed += (s, a) => Yenile();
            Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(f);
        }

        /// <summary>
        /// Shared handler for the NumericUpDown controls, checkboxes and combos wired in the
        /// designer. The Manning, regime and boundary controls go to the hydraulic write-back, and
        /// everything else goes to the geometry settings write-back.
        /// </summary>
        private void AyarDegisti(object sender, EventArgs e)
        {
            if (_arayuzGuncelleniyor) return;
            bool hidrolikMi = sender == nudSolN || sender == nudKanalN || sender == nudSagN || sender == cmbAkisRejimi || sender == cmbSinirKosulu || sender == nudSinirDegeri || sender == nudEnerjiEgimi;
            if (hidrolikMi)
                HidrolikAyarlariDurumaAktar();
            else
                AyarlariDurumaAktar();
        }
        private void AyarlariDurumaAktar()
        {
            if (_arayuzGuncelleniyor) return;
            var d = Durum(); if (d == null) return;
            // A blank project name falls back to "Akarsu-1". The name is always written but is not
            // part of the change test.
            string projeAdi = string.IsNullOrWhiteSpace(txtProjeAdi.Text) ? "Akarsu-1" : txtProjeAdi.Text.Trim();
            bool degisti =
                Math.Abs(d.Ayarlar.TemelKesitAraligi - (double)nudTemelAralik.Value) > 1e-12 ||
                Math.Abs(d.Ayarlar.MinimumKesitAraligi - (double)nudMinAralik.Value) > 1e-12 ||
                Math.Abs(d.Ayarlar.SolGenislik - (double)nudSolGenislik.Value) > 1e-12 ||
                Math.Abs(d.Ayarlar.SagGenislik - (double)nudSagGenislik.Value) > 1e-12 ||
                Math.Abs(d.Ayarlar.YuzeyOrnekAraligi - (double)nudOrnekAraligi.Value) > 1e-12 ||
                d.Ayarlar.AdaptifKesit != chkAdaptif.Checked ||
                d.Ayarlar.CivilKesitKaynaklariniEtkinlestir != chkCivilKesit.Checked;
            d.ProjeAdi = projeAdi;
            d.Ayarlar.TemelKesitAraligi = (double)nudTemelAralik.Value;
            d.Ayarlar.MinimumKesitAraligi = (double)nudMinAralik.Value;
            d.Ayarlar.SolGenislik = (double)nudSolGenislik.Value;
            d.Ayarlar.SagGenislik = (double)nudSagGenislik.Value;
            d.Ayarlar.YuzeyOrnekAraligi = (double)nudOrnekAraligi.Value;
            d.Ayarlar.AdaptifKesit = chkAdaptif.Checked;
            d.Ayarlar.CivilKesitKaynaklariniEtkinlestir = chkCivilKesit.Checked;
            // Only a real change in spacing, widths, sample interval or the two checkboxes
            // invalidates geometry. The copy to the project at the end always runs.
            if (degisti)
            {
                d.ModelGuncel = false;
                var r = _1E1AkarsuProjeEslemeService.AktifReach(d);
                _1E1AkarsuBagimlilikYoneticisi.GeometriDegisti(d.Proje, r.Id, "Kesit üretim ayarları değişti.");
            }
            _1E1AkarsuProjeEslemeService.CalismaDurumundanProjeye(d);
        }

        private void HidrolikAyarlariDurumaAktar()
        {
            if (_arayuzGuncelleniyor) return;
            var d = Durum();
            if (d == null) return;
            // GarantiyeAl runs before the first plan and the roughness sets are indexed below.
            _1E1AkarsuProjeEslemeService.GarantiyeAl(d);
            var plan = d.Proje.AnalizPlanlari[0];
            var s = SeciliSenaryo(d);
            var r = _1E1AkarsuProjeEslemeService.AktifReach(d);
            var roughness = r.VarsayilanPuruzlulukSetiId != Guid.Empty
                ? d.Proje.PuruzlulukSetleri.FirstOrDefault(x => x.Id == r.VarsayilanPuruzlulukSetiId)
                : null;
            if (roughness == null)
                roughness = d.Proje.PuruzlulukSetleri.FirstOrDefault(x => x.Id == plan.PuruzlulukSetiId) ?? d.Proje.PuruzlulukSetleri[0];
            var rough = roughness;
            double nSol = (double)nudSolN.Value;
            double nKanal = (double)nudKanalN.Value;
            double nSag = (double)nudSagN.Value;
            var rejim = cmbAkisRejimi.SelectedIndex >= 0
                ? (_1E1AkarsuAkisRejimi)cmbAkisRejimi.SelectedIndex
                : plan.AkisRejimi;
            bool degisti =
                Math.Abs(rough.SolN - nSol) > 1e-12 ||
                Math.Abs(rough.KanalN - nKanal) > 1e-12 ||
                Math.Abs(rough.SagN - nSag) > 1e-12 ||
                plan.AkisRejimi != rejim;
            // The resolved set is edited in place and the plan is pointed at it, so other users of
            // that set see the new n values.
            rough.SolN = nSol;
            rough.KanalN = nKanal;
            rough.SagN = nSag;
            plan.PuruzlulukSetiId = rough.Id;
            var eskiRejim = plan.AkisRejimi;
            plan.AkisRejimi = rejim;

            if (s != null)
            {
                plan.SenaryoId = s.Id;
                // Supercritical flow takes its boundary at the upstream end. Subcritical and Mixed
                // take it at the downstream end.
                var requiredEnd = plan.AkisRejimi == _1E1AkarsuAkisRejimi.Supercritical
                    ? _1E1AkarsuReachUcu.Upstream
                    : _1E1AkarsuReachUcu.Downstream;
                // The boundary set is the plan's set, then the first set, and if the project has
                // none, a new "BC - Existing" set is added and linked to the plan.
                var bs = d.Proje.SinirKosuluSetleri.FirstOrDefault(x => x.Id == plan.SinirKosuluSetiId) ??
                         d.Proje.SinirKosuluSetleri.FirstOrDefault();
                if (bs == null)
                {
                    bs = new _1E1AkarsuSinirKosuluSeti { Ad = "BC - Existing" };
                    d.Proje.SinirKosuluSetleri.Add(bs);
                    plan.SinirKosuluSetiId = bs.Id;
                }
                var bc = bs.Kosullar.FirstOrDefault(x => x.ReachId == r.Id && x.Uc == requiredEnd);
                if (bc == null)
                {
                    // A missing condition for this reach and end is created as normal depth with
                    // slope 0.001, and that creation counts as a change.
                    bc = new _1E1AkarsuSinirKosulu
                    {
                        ReachId = r.Id,
                        Uc = requiredEnd,
                        Tip = _1E1AkarsuSinirKosuluTipi.NormalDepth,
                        EnerjiEgimi = 0.001
                    };
                    bs.Kosullar.Add(bc);
                    degisti = true;
                }
                // The boundary controls still show the previous end's values when the required end
                // changes, so they are reloaded instead of being written into the other end.
                bool ucDegisti = (eskiRejim == _1E1AkarsuAkisRejimi.Supercritical) != (plan.AkisRejimi == _1E1AkarsuAkisRejimi.Supercritical);
                if (ucDegisti)
                {
                    SenaryoBagimliArayuzuYenile();
                }
                else
                {
                    // The combo index is cast to the boundary type. With nothing selected, the
                    // condition keeps its current type.
                    var tipNew = cmbSinirKosulu.SelectedIndex >= 0
                        ? (_1E1AkarsuSinirKosuluTipi)cmbSinirKosulu.SelectedIndex
                        : bc.Tip;
                    double sinirNew = (double)nudSinirDegeri.Value;
                    double egimNew = (double)nudEnerjiEgimi.Value;
                    if (bc.Tip != tipNew ||
                        Math.Abs(bc.Deger - sinirNew) > 1e-12 ||
                        Math.Abs(bc.EnerjiEgimi - egimNew) > 1e-12)
                        degisti = true;
                    bc.Tip = tipNew;
                    bc.Deger = sinirNew;
                    bc.EnerjiEgimi = egimNew;
                }
            }

            // Any change raises both the Manning and the boundary notifications, with the scenario
            // Id null when no scenario is selected.
            if (degisti)
            {
                _1E1AkarsuBagimlilikYoneticisi.ManningDegisti(d.Proje, r.Id, "Manning / analiz ayarları değişti.");
                _1E1AkarsuBagimlilikYoneticisi.BoundaryDegisti(d.Proje, r.Id, s?.Id, "Sınır koşulu / analiz ayarları değişti.");
            }
        }

        private void SeciliSenaryoyuPlanaAta()
        {
            var d = Durum(); if (d == null || d.Proje.AnalizPlanlari.Count == 0) return;
            var s = SeciliSenaryo(d);
            if (s != null) d.Proje.AnalizPlanlari[0].SenaryoId = s.Id;
        }

        /// <summary>
        /// The combo selection wins; a selected Id that no longer exists gives null. With nothing
        /// selected, the first plan's scenario is used, then the first scenario. The result is null
        /// when there are no scenarios.
        /// </summary>
        private _1E1AkarsuDebiSenaryosu SeciliSenaryo(_1E1AkarsuCalismaDurumu d)
        {
            if (d == null) return null;
            var o = cmbHidrolikSenaryo.SelectedItem as _Secenek;
            if (o != null) return d.Proje.DebiSenaryolari.FirstOrDefault(x => x.Id == o.Id);
            var plan = d.Proje.AnalizPlanlari.FirstOrDefault();
            return plan == null
                ? d.Proje.DebiSenaryolari.FirstOrDefault()
                : d.Proje.DebiSenaryolari.FirstOrDefault(x => x.Id == plan.SenaryoId) ??
                    d.Proje.DebiSenaryolari.FirstOrDefault();
        }

        /// <summary>
        /// The state is looked up by the active document's database, so switching drawings switches
        /// the state. It returns null without an active document.
        /// </summary>
        private _1E1AkarsuCalismaDurumu Durum()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            return doc == null ? null : _1E1AkarsuOturum.Getir(doc.Database);
        }

        /// <summary>
        /// Posts itself to the UI thread when called from another thread; a null message shows as
        /// empty text.
        /// </summary>
        internal void DurumYaz(string m) { if (this.InvokeRequired) { BeginInvoke(new Action<string>(DurumYaz), m); return; } lblDurum.Text = m ?? ""; }
        /// <summary>
        /// Shows the form again after a selection made elsewhere, refreshes it and brings it to the
        /// front.
        /// </summary>
        internal void SecimSonrasiGoster()
        {
            if (IsDisposed) return;
            if (InvokeRequired) { BeginInvoke(new Action(SecimSonrasiGoster)); return; }
            try { if (!Visible) Show(); Yenile(); BringToFront(); Activate(); } catch { }
        }

        /// <summary>
        /// Hides the form so the user can pick in the drawing and moves focus to the document
        /// window. The picking commands run through ExecuteInCommandContextAsync. The finally block
        /// always shows the form again and calls Yenile, so the new surface or alignment appears in
        /// the combos.
        /// </summary>
        private async Task EkrandanSecimYapAsync(bool yuzey)
        {
            var docs = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
            var doc = docs.MdiActiveDocument;
            if (doc == null) return;

            DurumYaz(yuzey
                ? "Çizim ekranından TIN Surface seçin..."
                : "Çizim ekranından Alignment seçin...");

            try
            {
                Hide();
                try { doc.Window.Focus(); } catch { }
                await docs.ExecuteInCommandContextAsync(async _ =>
                {
                    try
                    {
                        // The active document is read again inside the callback, because it can
                        // differ from the one captured before.
                        var activeDoc = docs.MdiActiveDocument;
                        if (activeDoc != null)
                        {
                            if (yuzey)
                                _1E1AkarsuCommands.YuzeySecKomutBaglaminda(activeDoc);
                            else
                                _1E1AkarsuCommands.EksenSecKomutBaglaminda(activeDoc);
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // Errors from the picking command are reported here and do not reach the
                        // outer catch.
                        DurumYaz("Seçim hatası: " + ex.Message);
                    }
                    await Task.CompletedTask;
                }, null);
            }
            catch (System.Exception ex) { DurumYaz("Seçim başlatılamadı: " + ex.Message); }
            finally
            {
                if (!IsDisposed)
                {
                    try { if (!Visible) Show(); Yenile(); BringToFront(); Activate(); } catch { }
                }
            }
        }

        /// <summary>
        /// The trailing space works as Enter and submits the command. The arguments are activate
        /// true, wrapUpInactiveDoc false, echoCommand false. Nothing is queued without an active
        /// document.
        /// </summary>
        private void KomutKuyrukla(string k) { var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument; if (doc != null) doc.SendStringToExecute(k + " ", true, false, false); }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            // Aşağıdaki korumalı güncelleme listelerin seçim tamamlandığında açık formda görünmesini sağlar.
            if (!_arayuzGuncelleniyor)
            {
                try
                {
                    var d = Durum();
                    if (d != null)
                    {
                        // Only the surface and alignment combos are refreshed here. The flag keeps
                        // FillCombo's SelectedIndex changes from writing back into the state.
                        _arayuzGuncelleniyor = true;
                        NesneListeleriniYenile(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database, d);
                        _arayuzGuncelleniyor = false;
                    }
                }
                catch { _arayuzGuncelleniyor = false; }
            }
        }

        /// <summary>
        /// Converts the stored double to decimal and clamps it to the control's range. A value that
        /// cannot convert, such as NaN or infinity, becomes Minimum. With nudKanalN's range of
        /// 0.005 to 0.3, 0.5 gives 0.3 and 0.001 gives 0.005.
        /// </summary>
        private static decimal Sinirla(NumericUpDown n, double v)
        {
            decimal x;
            try { x = Convert.ToDecimal(v); } catch { x = n.Minimum; }
            if (x < n.Minimum) return n.Minimum;
            if (x > n.Maximum) return n.Maximum;
            return x;
        }
    }
}
