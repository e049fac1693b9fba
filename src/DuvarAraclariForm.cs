/*
 * Runs a multi-tab WinForms window inside AutoCAD/Civil 3D that gathers retaining-wall inputs,
 * passes them to DuvarCivil3dService, DuvarTasarimMotoru and DuvarKaziGradingService, and shows
 * what comes back. The usual path is: pick a route and two surfaces, save type sections as blocks,
 * enter design criteria and H-range rows per type, then HesaplaVeGoster builds _sonuc and lists
 * its anos in an editable grid. Profile drawing, 3D creation and excavation each first push grid
 * edits back into _sonuc through GriddekiManuelDegisiklikleriUygula. The excavation result
 * _kaziSonuc feeds the quantity table and CSV export, and each new design calculation discards it.
 * Drawing-area picks run through CadEkraninda, which hides the form while the user works in the
 * drawing, and handlers route exceptions to Hata.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Internal;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace _valmeTia
{
    /// <summary>
    /// All state lives in private fields on the form, and the whole control tree is built in code
    /// by InitializeComponent and the Build*Tab helpers rather than by a designer file.
    /// </summary>
    internal sealed class DuvarAraclariForm : Form
    {
        /// <summary>
        /// Stays null until a route is picked. HesaplaVeGoster refuses to run while it is null or
        /// its Gecerli flag is false.
        /// </summary>
        private DuvarGuzergahTanimi? _guzergah;
        /// <summary>
        /// These four ids hold the closed polylines picked for the type-section block. They are
        /// reset to ObjectId.Null only after TipKesitBloguOlustur returns successfully.
        /// </summary>
        private ObjectId _perdeId = ObjectId.Null;
        private ObjectId _temelId = ObjectId.Null;
        private ObjectId _topukId = ObjectId.Null;
        private ObjectId _grobetonId = ObjectId.Null;
        /// <summary>
        /// Base point for the type-section block. Saving throws while this has no value, and a
        /// successful save clears it.
        /// </summary>
        private Point3d? _tipReferansNoktasi;
        /// <summary>
        /// Optional left and right targets passed to YatayHedefleriUygula. The clear buttons set
        /// them back to null, and they are copied onto _sonuc after each calculation.
        /// </summary>
        private DuvarYatayHedefTanimi? _solTemelHedef;
        private DuvarYatayHedefTanimi? _sagTemelHedef;
        /// <summary>
        /// Set by HesaplaVeGoster and then changed in place by GriddekiManuelDegisiklikleriUygula.
        /// SonucHazirMi requires it to exist and to hold at least one ano before profile, 3D or
        /// excavation work can start.
        /// </summary>
        private DuvarTasarimSonucu? _sonuc;
        /// <summary>
        /// Set to null at the start of every design calculation so that the quantity table and CSV
        /// cannot use volumes from an older design.
        /// </summary>
        private DuvarKaziSonucu? _kaziSonuc;

        /// <summary>
        /// Every control field is initialised with null! and assigned during InitializeComponent,
        /// so handlers can use them directly once the constructor has run.
        /// </summary>
        private TabControl tabMain = null!;
        private TabPage tabGuzergah = null!, tabTipKesit = null!, tabKriterler = null!, tabTipSecimi = null!, tabKazi = null!, tabSonuc = null!;

        private TextBox txtDuvarAdi = null!, txtTipAdi = null!, txtBaslangicKm = null!, txtBitisKm = null!, txtOrneklemeAraligi = null!;
        private Label lblGuzergah = null!, lblSolTemelHedef = null!, lblSagTemelHedef = null!, lblPerdeSecim = null!, lblTemelSecim = null!, lblTopukSecim = null!, lblGrobetonSecim = null!, lblTipReferans = null!;
        private Button btnGuzergahSec = null!, btnHesapla = null!;
        private ComboBox cmbAraziYuzeyi = null!, cmbReferansYuzeyi = null!, cmbUstKotReferansi = null!;
        private Button btnAraziEkrandanSec = null!, btnReferansEkrandanSec = null!, btnYuzeyleriYenile = null!;
        private Button btnSolTemelHedefSec = null!, btnSagTemelHedefSec = null!, btnSolTemelHedefTemizle = null!, btnSagTemelHedefTemizle = null!;
        private Button btnPerdeSec = null!, btnTemelSec = null!, btnTopukSec = null!, btnGrobetonSec = null!, btnTipReferansNoktasiSec = null!, btnTipKesitKaydet = null!, btnTipleriYenile = null!;
        private CheckBox chkKaynaklariSil = null!;
        private ListBox lstTipKesitler = null!;

        private TextBox txtMinPerdeYuzeyUstu = null!, txtMinPerdeKademe = null!, txtMaxPerdeKademe = null!, txtMinPerdeEgitim = null!, txtMaxPerdeEgitim = null!;
        private TextBox txtMinTemelOrtu = null!, txtMinTemelKademe = null!, txtMaxTemelKademe = null!;
        private TextBox txtMinAno = null!, txtTercihAno = null!, txtMaxAno = null!;
        private CheckBox chkKoseMiter = null!;

        /// <summary>
        /// Rows here become DuvarTipKriteri objects through TipKriterleriniOku. The type column's
        /// dropdown items come from DuvarTipleriniYenile.
        /// </summary>
        private DataGridView gridTipKriterleri = null!;
        private ComboBox cmbTipHizliEkle = null!;
        private Button btnTipKriterEkle = null!, btnTipKriterSil = null!, btnOrnekTipKriterleri = null!;

        private CheckBox chkKaziGrading = null!, chkKaziYuzeyi = null!, chkKubaj = null!;
        private TextBox txtCalismaPayi = null!, txtSevYatay = null!, txtSevDusey = null!, txtKaziOrnekleme = null!, txtMaxGradingMesafesi = null!, txtKaziYuzeyAdi = null!;
        private Button btnKaziOlustur = null!, btnKubajTablosuCiz = null!, btnKubajCsv = null!;
        private Label lblKaziSonuc = null!;

        /// <summary>
        /// Row i of this grid corresponds to _sonuc.Anolar[i]. SonucuGriddeGoster writes the rows
        /// in that order and GriddekiManuelDegisiklikleriUygula reads them back by the same index.
        /// </summary>
        private DataGridView gridSonuc = null!;
        private TextBox txtYatayCarpan = null!, txtDuseyCarpan = null!;
        private Button btnProfilCiz = null!, btn3DDuvarOlustur = null!, btnYenidenHesapla = null!;
        private CheckBox chkSolidOlustur = null!, chk3DPolylineOlustur = null!;
        private Button btnPerdeRenk = null!, btnTemelRenk = null!, btnTopukRenk = null!, btnGrobetonRenk = null!;
        private Label lblDurum = null!;

        /// <summary>
        /// Only builds the controls. Reading surfaces and block types from the drawing waits until
        /// the Load event.
        /// </summary>
        public DuvarAraclariForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns null when no drawing is active. The two list-refresh methods return early on
        /// null, while the other calls pass the value to the service unchanged.
        /// </summary>
        private Document? ActiveDocument => Application.DocumentManager.MdiActiveDocument;

        #region Events

        /// <summary>
        /// Runs once when the form first loads, after every control exists, so filling combos and
        /// grid columns here is safe.
        /// </summary>
        private void DuvarAraclariForm_Load(object? sender, EventArgs e)
        {
            // Index 2 selects the third entry added in BuildGuzergahTab. KriterleriOku casts the
            // index to DuvarUstKotReferansi, so the item order must follow that enum's numeric
            // values.
            cmbUstKotReferansi.SelectedIndex = 2;
            YuzeyleriYenile();
            DuvarTipleriniYenile();
            Durum("Hazır. Önce güzergah ve yüzeyleri seçebilirsiniz.");
        }

        private void btnGuzergahSec_Click(object? sender, EventArgs e)
        {
            try
            {
                // The route pick runs with the form hidden. A null result returns before the label
                // and km boxes are touched.
                _guzergah = CadEkraninda(() => DuvarCivil3dService.EkrandanGuzergahSec(ActiveDocument));
                if (_guzergah is null) return;
                lblGuzergah.Text = _guzergah.Ad + "  [" + _guzergah.Tip + "]";
                // The km boxes are filled with the route's full extent in current-culture format,
                // and HesaplaVeGoster later parses them back as the calculation range.
                txtBaslangicKm.Text = FormatDouble(_guzergah.BaslangicKm);
                txtBitisKm.Text = FormatDouble(_guzergah.BitisKm);
                Durum("Duvar güzergahı seçildi: " + _guzergah.Ad);
            }
            catch (Exception ex) { Hata(ex); }
        }

        private void btnSolTemelHedefSec_Click(object? sender, EventArgs e)
        {
            try
            {
                // A cancelled or empty pick stores null, and the label then falls back to
                // "Seçilmedi".
                _solTemelHedef = CadEkraninda(() => DuvarCivil3dService.EkrandanYatayHedefSec(ActiveDocument, "Duvarın SOL tarafındaki temel yatay hedefini seçin (Alignment / Polyline / 3D Polyline): "));
                lblSolTemelHedef.Text = _solTemelHedef?.ToString() ?? "Seçilmedi";
                Durum("Sol temel yatay hedefi seçildi.");
            }
            catch (Exception ex) { Hata(ex); }
        }

        private void btnSagTemelHedefSec_Click(object? sender, EventArgs e)
        {
            try
            {
                _sagTemelHedef = CadEkraninda(() => DuvarCivil3dService.EkrandanYatayHedefSec(ActiveDocument, "Duvarın SAĞ tarafındaki temel yatay hedefini seçin (Alignment / Polyline / 3D Polyline): "));
                lblSagTemelHedef.Text = _sagTemelHedef?.ToString() ?? "Seçilmedi";
                Durum("Sağ temel yatay hedefi seçildi.");
            }
            catch (Exception ex) { Hata(ex); }
        }

        private void btnSolTemelHedefTemizle_Click(object? sender, EventArgs e)
        {
            // A null target is what YatayHedefleriUygula receives for this side on the next
            // calculation.
            _solTemelHedef = null;
            lblSolTemelHedef.Text = "Seçilmedi";
            Durum("Sol temel hedefi temizlendi; tipkesit genişliği kullanılacak.");
        }

        private void btnSagTemelHedefTemizle_Click(object? sender, EventArgs e)
        {
            _sagTemelHedef = null;
            lblSagTemelHedef.Text = "Seçilmedi";
            Durum("Sağ temel hedefi temizlendi; tipkesit genişliği kullanılacak.");
        }

        private void btnYuzeyleriYenile_Click(object? sender, EventArgs e)
        {
            try { YuzeyleriYenile(); Durum("Civil 3D yüzey listesi yenilendi."); }
            catch (Exception ex) { Hata(ex); }
        }

        private void btnAraziEkrandanSec_Click(object? sender, EventArgs e)
        {
            try
            {
                // ComboObjectIdSec ignores null or invalid ids, so a cancelled pick leaves the
                // current combo selection as it was.
                var id = CadEkraninda(() => DuvarCivil3dService.EkrandanYuzeySec(ActiveDocument, "Arazi yüzeyini seçin: "));
                ComboObjectIdSec(cmbAraziYuzeyi, id);
            }
            catch (Exception ex) { Hata(ex); }
        }

        private void btnReferansEkrandanSec_Click(object? sender, EventArgs e)
        {
            try
            {
                var id = CadEkraninda(() => DuvarCivil3dService.EkrandanYuzeySec(ActiveDocument, "Referans / proje yüzeyini seçin: "));
                ComboObjectIdSec(cmbReferansYuzeyi, id);
            }
            catch (Exception ex) { Hata(ex); }
        }

        private void btnPerdeSec_Click(object? sender, EventArgs e) => SecTipBileseni("PERDE");
        private void btnTemelSec_Click(object? sender, EventArgs e) => SecTipBileseni("TEMEL");
        private void btnTopukSec_Click(object? sender, EventArgs e) => SecTipBileseni("TOPUK");
        private void btnGrobetonSec_Click(object? sender, EventArgs e) => SecTipBileseni("GROBETON");

        /// <summary>
        /// The role string picks the field to fill and also forms the prompt text. Any role other
        /// than PERDE, TEMEL or TOPUK lands in the grobeton branch.
        /// </summary>
        private void SecTipBileseni(string role)
        {
            try
            {
                var id = CadEkraninda(() => DuvarCivil3dService.EkrandanKapaliPolylineSec(ActiveDocument, role + " için kapalı Polyline seçin: "));
                // A cancelled pick returns here and keeps whatever polyline was stored for this
                // role before.
                if (id.IsNull) return;
                if (role == "PERDE") { _perdeId = id; lblPerdeSecim.Text = SecimEtiketi(id); }
                else if (role == "TEMEL") { _temelId = id; lblTemelSecim.Text = SecimEtiketi(id); }
                else if (role == "TOPUK") { _topukId = id; lblTopukSecim.Text = SecimEtiketi(id); }
                else { _grobetonId = id; lblGrobetonSecim.Text = SecimEtiketi(id); }
                Durum(role + " geometrisi seçildi.");
            }
            catch (Exception ex) { Hata(ex); }
        }

        private void btnTipReferansNoktasiSec_Click(object? sender, EventArgs e)
        {
            try
            {
                // The nullable result is stored directly. The label and status line change only
                // when a point came back.
                _tipReferansNoktasi = CadEkraninda(() => DuvarCivil3dService.EkrandanNoktaSec(ActiveDocument, "Tipkesitte DUVAR EKSENİ / TEMEL ÜST KOTU referans noktasını seçin: "));
                if (_tipReferansNoktasi.HasValue)
                {
                    lblTipReferans.Text = "X=" + FormatDouble(_tipReferansNoktasi.Value.X) + "  Y=" + FormatDouble(_tipReferansNoktasi.Value.Y);
                    Durum("Tipkesit referans noktası seçildi.");
                }
            }
            catch (Exception ex) { Hata(ex); }
        }

        /// <summary>
        /// Builds a block from the stored polylines and base point, then resets every selection so
        /// the next type starts from scratch.
        /// </summary>
        private void btnTipKesitKaydet_Click(object? sender, EventArgs e)
        {
            try
            {
                if (!_tipReferansNoktasi.HasValue) throw new InvalidOperationException("Önce tipkesit referans noktası seçilmelidir.");
                // Topuk and grobeton ids may still be ObjectId.Null here, and chkKaynaklariSil is
                // passed to the service as its delete-sources choice.
                var tip = DuvarCivil3dService.TipKesitBloguOlustur(ActiveDocument, txtTipAdi.Text, _perdeId, _temelId, _topukId, _grobetonId, _tipReferansNoktasi.Value, chkKaynaklariSil.Checked);
                // This reset only happens after the service returns. If it throws, the selections
                // stay in place for another try.
                _perdeId = ObjectId.Null; _temelId = ObjectId.Null; _topukId = ObjectId.Null; _grobetonId = ObjectId.Null;
                _tipReferansNoktasi = null;
                lblPerdeSecim.Text = "Seçilmedi"; lblTemelSecim.Text = "Seçilmedi"; lblTopukSecim.Text = "Seçilmedi"; lblGrobetonSecim.Text = "Seçilmedi"; lblTipReferans.Text = "Seçilmedi";
                txtTipAdi.Clear();
                // Refreshing puts the new block name into the list, the quick-add combo and both
                // grid type columns.
                DuvarTipleriniYenile();
                Durum("Duvar tipkesiti block olarak kaydedildi: " + tip.BlockName);
            }
            catch (Exception ex) { Hata(ex); }
        }

        private void btnTipleriYenile_Click(object? sender, EventArgs e)
        {
            try { DuvarTipleriniYenile(); Durum("Duvar tipkesitleri yenilendi."); }
            catch (Exception ex) { Hata(ex); }
        }

        private void btnTipKriterEkle_Click(object? sender, EventArgs e)
        {
            // Rows.Add returns the index of the new row, and that index is used to fill its cells.
            int row = gridTipKriterleri.Rows.Add();
            var r = gridTipKriterleri.Rows[row];
            r.Cells["colAktif"].Value = true;
            // Uses the quick-add combo's selection, or its first item when nothing is selected.
            // When the combo is empty the type cell stays blank and TipKriterleriniOku skips the
            // row.
            if (cmbTipHizliEkle.Items.Count > 0) r.Cells["colTipAdi"].Value = cmbTipHizliEkle.SelectedItem is null ? Convert.ToString(cmbTipHizliEkle.Items[0]) : Convert.ToString(cmbTipHizliEkle.SelectedItem);
            r.Cells["colMinH"].Value = "0.00";
            r.Cells["colMaxH"].Value = "2.00";
            // Priority is the row count after adding, so the third row added to an empty grid gets
            // 3.
            r.Cells["colOncelik"].Value = gridTipKriterleri.Rows.Count;
        }

        private void btnTipKriterSil_Click(object? sender, EventArgs e)
        {
            // Because AllowUserToAddRows is false the new-row placeholder does not appear, but the
            // IsNewRow check still guards the removal.
            if (gridTipKriterleri.SelectedRows.Count == 0) return;
            foreach (DataGridViewRow row in gridTipKriterleri.SelectedRows)
                if (!row.IsNewRow) gridTipKriterleri.Rows.Remove(row);
        }

        /// <summary>
        /// Replaces every criterion row with one row per known type, using consecutive 2 m bands of
        /// H.
        /// </summary>
        private void btnOrnekTipKriterleri_Click(object? sender, EventArgs e)
        {
            gridTipKriterleri.Rows.Clear();
            // Types are read from the quick-add combo, and blank names are dropped. With no types
            // the grid is simply left empty.
            var tipler = cmbTipHizliEkle.Items.Cast<object>().Select(x => Convert.ToString(x) ?? "").Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
            double min = 0;
            for (int i = 0; i < tipler.Count; i++)
            {
                int row = gridTipKriterleri.Rows.Add();
                var r = gridTipKriterleri.Rows[row];
                r.Cells["colAktif"].Value = true;
                r.Cells["colTipAdi"].Value = tipler[i];
                // With three types this produces 0–2, 2–4 and 4–9999, and priorities 1, 2 and 3.
                r.Cells["colMinH"].Value = FormatDouble(min);
                // Örnek aralıkları; kullanıcı düzenleyebilir.
                min += 2.0;
                // The last row's upper bound is set to 9999 so that every H above the last band
                // still matches a type.
                r.Cells["colMaxH"].Value = FormatDouble(i == tipler.Count - 1 ? 9999 : min);
                r.Cells["colOncelik"].Value = i + 1;
            }
            Durum("Mevcut tipkesitlerden örnek H aralıkları oluşturuldu; H sınırlarını projeye göre düzenleyin.");
        }

        private void btnHesapla_Click(object? sender, EventArgs e) => HesaplaVeGoster();
        private void btnYenidenHesapla_Click(object? sender, EventArgs e) => HesaplaVeGoster();

        /// <summary>
        /// Checks the inputs, samples both surfaces along the route, applies the side targets, runs
        /// the design engine, then attaches the inputs to the result and shows it. Every failure
        /// goes to Hata.
        /// </summary>
        private void HesaplaVeGoster()
        {
            try
            {
                // Both conditions are tested because a route object can exist while its Gecerli
                // flag is false.
                if (_guzergah is null || !_guzergah.Gecerli) throw new InvalidOperationException("Önce duvar güzergahı seçilmelidir.");
                var araziId = ComboObjectId(cmbAraziYuzeyi);
                var refId = ComboObjectId(cmbReferansYuzeyi);
                if (araziId.IsNull || refId.IsNull) throw new InvalidOperationException("Arazi ve referans yüzeyleri seçilmelidir.");
                // Reading the criteria can throw on the first text box that does not parse. The
                // message names the field through ParseDouble.
                var kriterler = KriterleriOku();
                var tipKriterleri = TipKriterleriniOku();
                if (tipKriterleri.Count == 0) throw new InvalidOperationException("En az bir aktif duvar tip kriteri tanımlanmalıdır.");
                // The km range is parsed here and handed to the sampler without further checks in
                // this method.
                double baslangic = ParseDouble(txtBaslangicKm.Text, "Başlangıç km");
                double bitis = ParseDouble(txtBitisKm.Text, "Bitiş km");

                // The sampling step comes from kriterler after its Normalize call, not straight
                // from the text box.
                var ornekler = DuvarCivil3dService.YuzeyOrnekleriniOku(ActiveDocument, _guzergah, araziId, refId, baslangic, bitis, kriterler.OrneklemeAraligi);
                // Gets the same sample list before the engine runs. Any entries it returns are
                // added to the design warnings below.
                var hedefiUygulananTaraflar = DuvarCivil3dService.YatayHedefleriUygula(ActiveDocument, _guzergah, ornekler, _solTemelHedef, _sagTemelHedef);
                _sonuc = DuvarTasarimMotoru.Hesapla(ornekler, kriterler, tipKriterleri);
                // The engine result is created before this merge, so target messages appear in the
                // same Uyarilar list as the engine's own warnings.
                if (hedefiUygulananTaraflar is not null && hedefiUygulananTaraflar.Count > 0)
                    _sonuc.Uyarilar.AddRange(hedefiUygulananTaraflar);
                // A new design makes any earlier excavation volumes stale, so they are dropped and
                // the label tells the user to recalculate.
                _kaziSonuc = null;
                if (lblKaziSonuc is not null) lblKaziSonuc.Text = "Duvar tasarımı değişti; kazı/kübaj yeniden hesaplanmalıdır.";
                // A blank name becomes "DUVAR-01". Any other name is trimmed.
                _sonuc.DuvarAdi = string.IsNullOrWhiteSpace(txtDuvarAdi.Text) ? "DUVAR-01" : txtDuvarAdi.Text.Trim();
                // Storing the route, targets and surface ids on the result lets later drawing and
                // excavation calls take only _sonuc.
                _sonuc.Guzergah = _guzergah;
                _sonuc.SolTemelHedef = _solTemelHedef;
                _sonuc.SagTemelHedef = _sagTemelHedef;
                _sonuc.AraziSurfaceId = araziId;
                _sonuc.ReferansSurfaceId = refId;
                SonucuGriddeGoster();
                // Switches to the result tab so the new ano grid is visible at once.
                tabMain.SelectedTab = tabSonuc;
                string ozet = _sonuc.Anolar.Count.ToString() + " ano hesaplandı.";
                // The warning count is added to the status line only when there is at least one
                // warning.
                if (_sonuc.Uyarilar.Count > 0) ozet += "  Uyarı: " + _sonuc.Uyarilar.Count.ToString();
                Durum(ozet);
            }
            catch (Exception ex) { Hata(ex); }
        }

        /// <summary>
        /// The order matters. The result is checked first, grid edits are applied and recomputed,
        /// then the user picks a location, and only after that are the scale factors parsed. Bad
        /// factor text therefore fails after the pick.
        /// </summary>
        private void btnProfilCiz_Click(object? sender, EventArgs e)
        {
            try
            {
                SonucHazirMi();
                GriddekiManuelDegisiklikleriUygula();
                var p = CadEkraninda(() => DuvarCivil3dService.ProfilYeriSec(ActiveDocument));
                double yatay = ParseDouble(txtYatayCarpan.Text, "Yatay çarpan");
                double dusey = ParseDouble(txtDuseyCarpan.Text, "Düşey çarpan");
                // The factors are passed without range checks. The text boxes default to 1.00
                // horizontal and 5.00 vertical.
                DuvarCivil3dService.DuvarProfiliniCiz(ActiveDocument, _sonuc!, p, yatay, dusey);
                Durum("Duvar boy profili çizildi.");
            }
            catch (Exception ex) { Hata(ex); }
        }

        /// <summary>
        /// Builds 3D geometry from the current design once grid edits have been applied, using the
        /// colours held on the four colour buttons.
        /// </summary>
        private void btn3DDuvarOlustur_Click(object? sender, EventArgs e)
        {
            try
            {
                SonucHazirMi();
                GriddekiManuelDegisiklikleriUygula();
                bool solid = chkSolidOlustur is not null && chkSolidOlustur.Checked;
                bool poly3d = chk3DPolylineOlustur is not null && chk3DPolylineOlustur.Checked;
                // At least one output type must be ticked; otherwise the service is not called.
                if (!solid && !poly3d) throw new InvalidOperationException("Solid veya 3D Polyline seçeneklerinden en az biri seçilmelidir.");
                // Colours are read from each button's BackColor, which RenkSec updates when the
                // user picks a new colour.
                Duvar3DCizimSonucu sonuc = DuvarCivil3dService.UcBoyutluDuvarOlustur(ActiveDocument, _sonuc!, solid, poly3d,
                    btnPerdeRenk.BackColor, btnTemelRenk.BackColor, btnTopukRenk.BackColor, btnGrobetonRenk.BackColor);
                Durum(sonuc.SolidSayisi.ToString(CultureInfo.InvariantCulture) + " Solid, " + sonuc.Polyline3dSayisi.ToString(CultureInfo.InvariantCulture) + " adet 3D Polyline oluşturuldu.");
            }
            catch (Exception ex) { Hata(ex); }
        }

        private void btnPerdeRenk_Click(object? sender, EventArgs e) => RenkSec(btnPerdeRenk);
        private void btnTemelRenk_Click(object? sender, EventArgs e) => RenkSec(btnTemelRenk);
        private void btnTopukRenk_Click(object? sender, EventArgs e) => RenkSec(btnTopukRenk);
        private void btnGrobetonRenk_Click(object? sender, EventArgs e) => RenkSec(btnGrobetonRenk);

        /// <summary>
        /// Lets the user change a component colour and picks black or white text so the button
        /// caption stays readable.
        /// </summary>
        private void RenkSec(Button? button)
        {
            if (button is null) return;
            using var dlg = new ColorDialog();
            dlg.Color = button.BackColor;
            dlg.FullOpen = true;
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            button.BackColor = dlg.Color;
            // Weighted brightness on a 0–255 scale. For red (255,0,0): 76245/1000 = 76, which is
            // below 135, so the text turns white. For yellow (255,255,0): (76245+149685)/1000 =
            // 225, so the text turns black.
            int yog = (dlg.Color.R * 299 + dlg.Color.G * 587 + dlg.Color.B * 114) / 1000;
            button.ForeColor = yog < 135 ? Color.White : Color.Black;
        }

        /// <summary>
        /// Excavation needs a computed design. Grid edits are applied first so that excavation uses
        /// the same ano limits the user sees.
        /// </summary>
        private void btnKaziOlustur_Click(object? sender, EventArgs e)
        {
            try
            {
                SonucHazirMi();
                GriddekiManuelDegisiklikleriUygula();
                var kriter = KaziKriterleriniOku();
                _kaziSonuc = DuvarKaziGradingService.KaziGradingVeKubajOlustur(ActiveDocument, _sonuc!, kriter);
                // The label reports whether a surface id came back, plus total cut, fill and net
                // volumes formatted with FormatDouble.
                lblKaziSonuc.Text = "Kazı yüzeyi: " + (_kaziSonuc.KaziSurfaceId.IsNull ? "oluşturulmadı" : "oluşturuldu") +
                                    "   Kazı=" + FormatDouble(_kaziSonuc.ToplamKazi) + " m³" +
                                    "   Dolgu=" + FormatDouble(_kaziSonuc.ToplamDolgu) + " m³" +
                                    "   Net=" + FormatDouble(_kaziSonuc.ToplamNet) + " m³";
                Durum("Kazı gradingi / yüzeyi tamamlandı. Uyarı: " + _kaziSonuc.Uyarilar.Count.ToString());
            }
            catch (Exception ex) { Hata(ex); }
        }

        private void btnKubajTablosuCiz_Click(object? sender, EventArgs e)
        {
            try
            {
                // Both a missing result and an empty quantity list block the table. This can
                // happen if quantities were not requested or produced no rows.
                if (_kaziSonuc is null || _kaziSonuc.Kubaj.Count == 0) throw new InvalidOperationException("Önce kazı gradingi ve kübaj hesabı yapılmalıdır.");
                // The throw inside the lambda still runs CadEkraninda's finally block, so the form
                // is shown again before the outer catch reports "Tablo yeri seçilmedi".
                Point3d p = CadEkraninda(() => { var pp = DuvarCivil3dService.EkrandanNoktaSec(ActiveDocument, "Kübaj tablosu yerini seçin: "); if (pp is null) throw new InvalidOperationException("Tablo yeri seçilmedi."); return pp.Value; });
                DuvarKaziGradingService.KubajTablosuCiz(ActiveDocument, _sonuc!, _kaziSonuc, p);
                Durum("Kazı/dolgu kübaj tablosu çizildi.");
            }
            catch (Exception ex) { Hata(ex); }
        }

        private void btnKubajCsv_Click(object? sender, EventArgs e)
        {
            try
            {
                if (_kaziSonuc is null || _kaziSonuc.Kubaj.Count == 0) throw new InvalidOperationException("Önce kazı gradingi ve kübaj hesabı yapılmalıdır.");
                using var sfd = new SaveFileDialog();
                sfd.Filter = "CSV (*.csv)|*.csv|Tüm dosyalar (*.*)|*.*";
                // The suggested file name uses the wall name, or "DUVAR" when no design exists.
                sfd.FileName = (_sonuc is null ? "DUVAR" : _sonuc.DuvarAdi) + "_KAZI_KUBAJ.csv";
                // Cancelling the dialog returns quietly without a status message.
                if (sfd.ShowDialog(this) != DialogResult.OK) return;
                DuvarKaziGradingService.KubajiCsvAktar(_sonuc!, _kaziSonuc!, sfd.FileName);
                Durum("Kübaj CSV aktarıldı: " + sfd.FileName);
            }
            catch (Exception ex) { Hata(ex); }
        }

        /// <summary>
        /// Collects the excavation options. Each number goes through ParseDouble, so the first
        /// invalid box throws with its field name.
        /// </summary>
        private DuvarKaziKriterleri KaziKriterleriniOku()
        {
            var k = new DuvarKaziKriterleri();
            // A null checkbox is treated as ticked. The boxes are created in BuildKaziTab, so in
            // practice the Checked state decides.
            k.GradingOlustur = chkKaziGrading == null || chkKaziGrading.Checked;
            k.KaziYuzeyiOlustur = chkKaziYuzeyi == null || chkKaziYuzeyi.Checked;
            k.KubajHesapla = chkKubaj == null || chkKubaj.Checked;
            k.CalismaPayi = ParseDouble(txtCalismaPayi.Text, "Çalışma payı");
            k.SevYatay = ParseDouble(txtSevYatay.Text, "Kazı şevi yatay");
            k.SevDusey = ParseDouble(txtSevDusey.Text, "Kazı şevi düşey");
            k.OrneklemeAraligi = ParseDouble(txtKaziOrnekleme.Text, "Kazı grading örnekleme aralığı");
            k.MaksimumGradingMesafesi = ParseDouble(txtMaxGradingMesafesi.Text, "Maksimum grading mesafesi");
            k.KaziYuzeyAdi = txtKaziYuzeyAdi.Text;
            // Normalize runs on the filled object before it is returned, so callers only ever see
            // the normalised values.
            k.Normalize();
            return k;
        }

        #endregion

        #region Data read/write

        /// <summary>
        /// Rebuilds both surface combos from the drawing's current surface list while keeping the
        /// user's earlier choices where they still exist.
        /// </summary>
        private void YuzeyleriYenile()
        {
            var doc = ActiveDocument;
            if (doc is null) return;
            // Previous selections are captured by ObjectId before the combos are cleared, because
            // clearing drops the selection.
            var araziEski = ComboObjectId(cmbAraziYuzeyi);
            var refEski = ComboObjectId(cmbReferansYuzeyi);
            var liste = DuvarCivil3dService.YuzeyleriListele(doc);
            cmbAraziYuzeyi.Items.Clear();
            cmbReferansYuzeyi.Items.Clear();
            foreach (var x in liste)
            {
                // Each combo gets its own item instance for the same surface.
                cmbAraziYuzeyi.Items.Add(new DuvarCadObjectItem { Id = x.Id, Name = x.Name });
                cmbReferansYuzeyi.Items.Add(new DuvarCadObjectItem { Id = x.Id, Name = x.Name });
            }
            // ComboObjectIdSec looks for the old id among the new items. If the surface has gone,
            // it is also absent from a fresh listing, so the combo stays unselected and falls back
            // to index 0 below.
            if (!araziEski.IsNull) ComboObjectIdSec(cmbAraziYuzeyi, araziEski);
            if (!refEski.IsNull) ComboObjectIdSec(cmbReferansYuzeyi, refEski);
            if (cmbAraziYuzeyi.SelectedIndex < 0 && cmbAraziYuzeyi.Items.Count > 0) cmbAraziYuzeyi.SelectedIndex = 0;
            if (cmbReferansYuzeyi.SelectedIndex < 0 && cmbReferansYuzeyi.Items.Count > 0) cmbReferansYuzeyi.SelectedIndex = 0;
        }

        /// <summary>
        /// Pushes the drawing's type-section block names into four places: the list box, the
        /// quick-add combo and the type columns of both grids.
        /// </summary>
        private void DuvarTipleriniYenile()
        {
            var doc = ActiveDocument;
            if (doc is null) return;
            var tipler = DuvarCivil3dService.DuvarTipleriniListele(doc);
            lstTipKesitler.Items.Clear();
            cmbTipHizliEkle.Items.Clear();
            foreach (var tip in tipler)
            {
                lstTipKesitler.Items.Add(tip.BlockName);
                cmbTipHizliEkle.Items.Add(tip.BlockName);
            }
            if (cmbTipHizliEkle.Items.Count > 0) cmbTipHizliEkle.SelectedIndex = 0;
            // Pattern matching with "is" skips the update if the column is missing or is not a
            // combo column.
            if (gridTipKriterleri.Columns["colTipAdi"] is DataGridViewComboBoxColumn combo)
            {
                combo.Items.Clear();
                foreach (var tip in tipler) combo.Items.Add(tip.BlockName);
            }
            if (gridSonuc.Columns["colSonucTip"] is DataGridViewComboBoxColumn sonucCombo)
            {
                sonucCombo.Items.Clear();
                foreach (var tip in tipler) sonucCombo.Items.Add(tip.BlockName);
                // The result grid's type column also offers "TİP YOK", which the type criteria
                // column does not.
                sonucCombo.Items.Add("TİP YOK");
            }
        }

        /// <summary>
        /// Turns the criteria boxes into a DuvarKriterleri object and calls Normalize before
        /// returning it.
        /// </summary>
        private DuvarKriterleri KriterleriOku()
        {
            var k = new DuvarKriterleri();
            // Math.Max maps a missing selection (-1) to 0, which is the first entry, "Arazi".
            k.UstKotReferansi = (DuvarUstKotReferansi)Math.Max(0, cmbUstKotReferansi.SelectedIndex);
            k.MinPerdeYuzeyUstu = ParseDouble(txtMinPerdeYuzeyUstu.Text, "Minimum perde üst yüksekliği");
            k.MinPerdeKademe = ParseDouble(txtMinPerdeKademe.Text, "Minimum perde kademesi");
            k.MaxPerdeKademe = ParseDouble(txtMaxPerdeKademe.Text, "Maksimum perde kademesi");
            k.MinPerdeEgitimYuzde = ParseDouble(txtMinPerdeEgitim.Text, "Minimum perde eğimi");
            k.MaxPerdeEgitimYuzde = ParseDouble(txtMaxPerdeEgitim.Text, "Maksimum perde eğimi");
            k.MinTemelOrtu = ParseDouble(txtMinTemelOrtu.Text, "Minimum temel örtüsü");
            k.MinTemelKademe = ParseDouble(txtMinTemelKademe.Text, "Minimum temel kademesi");
            k.MaxTemelKademe = ParseDouble(txtMaxTemelKademe.Text, "Maksimum temel kademesi");
            k.MinAnoGenisligi = ParseDouble(txtMinAno.Text, "Minimum ano genişliği");
            k.TercihAnoGenisligi = ParseDouble(txtTercihAno.Text, "Tercih edilen ano genişliği");
            k.MaxAnoGenisligi = ParseDouble(txtMaxAno.Text, "Maksimum ano genişliği");
            k.OrneklemeAraligi = ParseDouble(txtOrneklemeAraligi.Text, "Örnekleme aralığı");
            // A null checkbox counts as enabled, matching the checked default set in
            // BuildKriterlerTab.
            k.KoseMiterAktif = chkKoseMiter is null || chkKoseMiter.Checked;
            k.Normalize();
            return k;
        }

        /// <summary>
        /// Builds type criteria only from rows that are ticked active and have a non-blank type
        /// name.
        /// </summary>
        private List<DuvarTipKriteri> TipKriterleriniOku()
        {
            var liste = new List<DuvarTipKriteri>();
            foreach (DataGridViewRow row in gridTipKriterleri.Rows)
            {
                if (row.IsNewRow) continue;
                // An unset checkbox cell holds null, which is treated as false, so that row is
                // skipped.
                bool aktif = Convert.ToBoolean(row.Cells["colAktif"].Value ?? false);
                string tip = Convert.ToString(row.Cells["colTipAdi"].Value) ?? "";
                if (!aktif || string.IsNullOrWhiteSpace(tip)) continue;
                var k = new DuvarTipKriteri();
                k.Aktif = aktif;
                k.TipAdi = tip;
                // H bounds must parse. The error names only "Min H" or "Max H", not the row.
                k.MinH = ParseDouble(Convert.ToString(row.Cells["colMinH"].Value), "Min H");
                k.MaxH = ParseDouble(Convert.ToString(row.Cells["colMaxH"].Value), "Max H");
                int onc;
                // A blank or non-integer priority becomes the row's position among the accepted
                // rows so far. For example, the third accepted row gets 3.
                if (!int.TryParse(Convert.ToString(row.Cells["colOncelik"].Value), out onc)) onc = liste.Count + 1;
                k.Oncelik = onc;
                liste.Add(k);
            }
            return liste;
        }

        /// <summary>
        /// Rewrites the result grid from _sonuc, one row per ano in list order.
        /// </summary>
        private void SonucuGriddeGoster()
        {
            gridSonuc.Rows.Clear();
            if (_sonuc is null) return;
            foreach (var an in _sonuc.Anolar)
            {
                int row = gridSonuc.Rows.Add();
                var r = gridSonuc.Rows[row];
                r.Cells["colAnoNo"].Value = an.No;
                r.Cells["colBasKm"].Value = FormatDouble(an.BaslangicKm);
                r.Cells["colBitKm"].Value = FormatDouble(an.BitisKm);
                // The type name is placed into a combo cell as it is. The column's items come from
                // DuvarTipleriniYenile.
                r.Cells["colSonucTip"].Value = an.TipAdi;
                r.Cells["colHMin"].Value = FormatDouble(an.HMin);
                r.Cells["colHMax"].Value = FormatDouble(an.HMax);
                r.Cells["colPerdeUst"].Value = FormatDouble(an.PerdeUstKotu);
                r.Cells["colTemelUst"].Value = FormatDouble(an.TemelUstKotu);
                // The source column shows whether the ano's Manuel flag is set.
                r.Cells["colKaynak"].Value = an.Manuel ? "Manuel" : "Otomatik";
            }
        }

        /// <summary>
        /// Copies edited km limits and types from the grid back into _sonuc, recomputes with those
        /// limits, and redraws the grid.
        /// </summary>
        private void GriddekiManuelDegisiklikleriUygula()
        {
            if (_sonuc is null) return;
            // Only indices present in both the ano list and the grid are processed, so extra
            // entries on either side are ignored.
            int count = Math.Min(_sonuc.Anolar.Count, gridSonuc.Rows.Count);
            for (int i = 0; i < count; i++)
            {
                var row = gridSonuc.Rows[i];
                if (row.IsNewRow) continue;
                var an = _sonuc.Anolar[i];
                double bas = ParseDouble(Convert.ToString(row.Cells["colBasKm"].Value), "Başlangıç km");
                double bit = ParseDouble(Convert.ToString(row.Cells["colBitKm"].Value), "Bitiş km");
                // An empty type cell keeps the ano's current type.
                string tip = Convert.ToString(row.Cells["colSonucTip"].Value) ?? an.TipAdi;
                // A km change larger than 1e-8 or a different type name sets Manuel. Nothing here
                // sets it back to false.
                if (Math.Abs(an.BaslangicKm - bas) > 1e-8 || Math.Abs(an.BitisKm - bit) > 1e-8 || !string.Equals(an.TipAdi, tip, StringComparison.CurrentCulture))
                    an.Manuel = true;
                // Limits must increase; equal start and end also fail. Rows before the failing one
                // have already been written into _sonuc when this throws.
                if (bit <= bas) throw new InvalidOperationException("Ano " + an.No.ToString() + " için bitiş km başlangıç km'den büyük olmalıdır.");
                an.BaslangicKm = bas;
                an.BitisKm = bit;
                an.TipAdi = tip;
                row.Cells["colKaynak"].Value = an.Manuel ? "Manuel" : "Otomatik";
            }
            // Type criteria are read again from the grid, so criterion edits made since the last
            // calculation also apply to the recompute.
            DuvarTasarimMotoru.MevcutAnoSinirlariylaYenidenHesapla(_sonuc, TipKriterleriniOku());
            SonucuGriddeGoster();
        }

        private void SonucHazirMi()
        {
            // Throws rather than returning a flag, so callers can rely on the shared catch block
            // in their handler.
            if (_sonuc is null || _sonuc.Anolar.Count == 0) throw new InvalidOperationException("Önce duvar tasarımı hesaplanmalıdır.");
        }

        private ObjectId ComboObjectId(ComboBox combo)
        {
            // Returns ObjectId.Null when nothing is selected or the item is not a
            // DuvarCadObjectItem.
            return combo.SelectedItem is DuvarCadObjectItem item ? item.Id : ObjectId.Null;
        }

        /// <summary>
        /// Selects the combo entry for an id, or appends it as a new entry if it is a surface the
        /// combo does not yet list.
        /// </summary>
        private void ComboObjectIdSec(ComboBox combo, ObjectId id)
        {
            // Null or invalid ids leave the combo untouched. Cancelled picks rely on this.
            if (id.IsNull || !id.IsValid) return;
            for (int i = 0; i < combo.Items.Count; i++)
            {
                if (combo.Items[i] is DuvarCadObjectItem item && item.Id == id)
                {
                    combo.SelectedIndex = i;
                    return;
                }
            }
            // The name comes from a fresh surface listing. An id that is not in that listing
            // returns an empty name, and nothing is added.
            string name = DuvarCivil3dService.YuzeyleriListele(ActiveDocument).Where(x => x.Id == id).Select(x => x.Name).FirstOrDefault() ?? "";
            if (!string.IsNullOrWhiteSpace(name))
            {
                combo.Items.Add(new DuvarCadObjectItem { Id = id, Name = name });
                combo.SelectedIndex = combo.Items.Count - 1;
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Hides the form, gives focus to the drawing view, runs the pick, and restores the form in
        /// finally, so it comes back even when the action throws.
        /// </summary>
        private T CadEkraninda<T>(Func<T> action)
        {
            // Visibility is recorded first so a form that was already hidden is not shown again.
            // The IsDisposed check avoids showing a closed form.
            bool wasVisible = Visible;
            try
            {
                Hide();
                // Moves keyboard focus from the now-hidden form to the drawing view before the
                // prompt starts.
                Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView();
                return action();
            }
            finally
            {
                if (wasVisible && !IsDisposed)
                {
                    Show();
                    BringToFront();
                    Activate();
                }
            }
        }

        /// <summary>
        /// Shows the entity handle after the word "Seçildi". If reading the handle throws, the
        /// label falls back to the plain word.
        /// </summary>
        private string SecimEtiketi(ObjectId id)
        {
            try { return "Seçildi / " + id.Handle.ToString(); }
            catch { return "Seçildi"; }
        }

        /// <summary>
        /// Parses with the current culture first, then retries with commas turned into dots under
        /// the invariant culture. Under tr-TR, "2.5" fails the first try and gives 2.5 on the
        /// second. Under en-US, "2,5" is rescued the same way.
        /// </summary>
        private double ParseDouble(string? text, string alanAdi)
        {
            double d;
            string raw = (text ?? "").Trim();
            // NumberStyles.Float has no thousands separators, so a group separator makes the first
            // attempt fail instead of being read as grouping.
            if (double.TryParse(raw, NumberStyles.Float, CultureInfo.CurrentCulture, out d)) return d;
            if (double.TryParse(raw.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
            // Null or blank input also ends here, with the field name and the trimmed raw text in
            // the message.
            throw new InvalidOperationException(alanAdi + " için geçerli bir sayısal değer girilmelidir: " + raw);
        }

        /// <summary>
        /// Shows up to three decimals in current-culture format: 12.3456 becomes "12.346" and 2.0
        /// becomes "2". Grid cells therefore hold rounded text, which is what ParseDouble reads
        /// back.
        /// </summary>
        private string FormatDouble(double value) => value.ToString("0.###", CultureInfo.CurrentCulture);
        private void Durum(string? text) => lblDurum.Text = text ?? "";
        /// <summary>
        /// Puts the message in the status bar and also shows it in a modal error box.
        /// </summary>
        private void Hata(Exception ex)
        {
            Durum("HATA: " + ex.Message);
            MessageBox.Show(ex.Message, "Duvar Araçları", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        #endregion

        #region Form UI

        /// <summary>
        /// Builds the six tabs in the order the workflow runs, then the status bar. Load is
        /// subscribed last so that list filling starts only after the whole control tree exists.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();
            Text = "Duvar Araçları - Tasarım / Profil / 3D / Kazı";
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1240, 840);
            MinimumSize = new Size(1080, 720);
            AutoScaleMode = AutoScaleMode.Dpi;
            FormBorderStyle = FormBorderStyle.Sizable;

            tabMain = new TabControl();
            tabMain.Dock = DockStyle.Fill;
            tabMain.Padding = new Point(16, 5);
            tabGuzergah = new TabPage("1 - Güzergah / Yüzeyler / Hedefler");
            tabTipKesit = new TabPage("2 - Tipkesitler");
            tabKriterler = new TabPage("3 - Tasarım Kriterleri");
            tabTipSecimi = new TabPage("4 - Tip Seçim Kriterleri");
            tabKazi = new TabPage("5 - Kazı / Grading / Kübaj");
            tabSonuc = new TabPage("6 - Sonuç / Profil / 3D");
            tabMain.TabPages.AddRange(new[] { tabGuzergah, tabTipKesit, tabKriterler, tabTipSecimi, tabKazi, tabSonuc });

            BuildGuzergahTab();
            BuildTipKesitTab();
            BuildKriterlerTab();
            BuildTipSecimiTab();
            BuildKaziTab();
            BuildSonucTab();

            Panel bottom = new Panel();
            bottom.Dock = DockStyle.Bottom;
            bottom.Height = 34;
            bottom.Padding = new Padding(8, 6, 8, 4);
            lblDurum = new Label();
            lblDurum.Dock = DockStyle.Fill;
            lblDurum.TextAlign = ContentAlignment.MiddleLeft;
            lblDurum.AutoEllipsis = true;
            bottom.Controls.Add(lblDurum);

            Controls.Add(tabMain);
            Controls.Add(bottom);
            Load += DuvarAraclariForm_Load;
            ResumeLayout(false);
        }

        /// <summary>
        /// A four-column layout: labels in column 0, a wide value column, then up to two button
        /// columns filled through AddRow.
        /// </summary>
        private void BuildGuzergahTab()
        {
            var p = NewTable(4);
            p.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220));
            p.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            p.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 175));
            p.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));

            txtDuvarAdi = NewText("DUVAR-01");
            AddRow(p, "Duvar adı", txtDuvarAdi, null, null);

            btnGuzergahSec = NewButton("GÜZERGAH SEÇ", btnGuzergahSec_Click);
            lblGuzergah = NewValueLabel("Seçilmedi");
            AddRow(p, "Duvar güzergahı", lblGuzergah, btnGuzergahSec, null);

            // The km defaults are placeholders that a route pick overwrites.
            txtBaslangicKm = NewText("0.00");
            txtBitisKm = NewText("100.00");
            AddRow(p, "Başlangıç km", txtBaslangicKm, NewLabel("Bitiş km"), txtBitisKm);

            cmbAraziYuzeyi = NewCombo();
            btnAraziEkrandanSec = NewButton("EKRANDAN SEÇ", btnAraziEkrandanSec_Click);
            AddRow(p, "Arazi yüzeyi", cmbAraziYuzeyi, btnAraziEkrandanSec, null);

            cmbReferansYuzeyi = NewCombo();
            btnReferansEkrandanSec = NewButton("EKRANDAN SEÇ", btnReferansEkrandanSec_Click);
            AddRow(p, "Referans / proje yüzeyi", cmbReferansYuzeyi, btnReferansEkrandanSec, null);

            btnYuzeyleriYenile = NewButton("YÜZEY LİSTESİNİ YENİLE", btnYuzeyleriYenile_Click);
            AddRow(p, "", btnYuzeyleriYenile, null, null);

            cmbUstKotReferansi = NewCombo();
            // The item order must match the DuvarUstKotReferansi values, because KriterleriOku
            // converts the selected index directly.
            cmbUstKotReferansi.Items.AddRange(new object[] { "Arazi", "Referans yüzeyi", "İki yüzeyden yüksek olan", "İki yüzeyden düşük olan" });
            AddRow(p, "Perde üst kotu referansı", cmbUstKotReferansi, null, null);

            lblSolTemelHedef = NewValueLabel("Seçilmedi - tipkesit genişliği kullanılır");
            btnSolTemelHedefSec = NewButton("SOL HEDEF SEÇ", btnSolTemelHedefSec_Click);
            btnSolTemelHedefTemizle = NewButton("TEMİZLE", btnSolTemelHedefTemizle_Click);
            AddRow(p, "Sol temel yatay hedefi", lblSolTemelHedef, btnSolTemelHedefSec, btnSolTemelHedefTemizle);

            lblSagTemelHedef = NewValueLabel("Seçilmedi - tipkesit genişliği kullanılır");
            btnSagTemelHedefSec = NewButton("SAĞ HEDEF SEÇ", btnSagTemelHedefSec_Click);
            btnSagTemelHedefTemizle = NewButton("TEMİZLE", btnSagTemelHedefTemizle_Click);
            AddRow(p, "Sağ temel yatay hedefi", lblSagTemelHedef, btnSagTemelHedefSec, btnSagTemelHedefTemizle);
            var hedefNot = NewValueLabel("Hedef Alignment / Polyline / 3D Polyline olabilir. Yalnız tanımlanan taraftaki temel pabuç genişliği ezilir; diğer taraf tipkesit geometrisinden kalır.");
            hedefNot.ForeColor = Color.DarkSlateGray;
            AddRow(p, "", hedefNot, null, null);

            // Default sampling step in metres, parsed in KriterleriOku.
            txtOrneklemeAraligi = NewText("0.50");
            AddRow(p, "Hesap örnekleme aralığı (m)", txtOrneklemeAraligi, null, null);

            btnHesapla = NewButton("OTOMATİK DUVAR TASARIMINI HESAPLA", btnHesapla_Click);
            btnHesapla.Height = 42;
            AddRow(p, "", btnHesapla, null, null);
            tabGuzergah.Controls.Add(p);
        }

        /// <summary>
        /// The left panel collects polylines and a base point for a new type block. The right panel
        /// lists the type blocks already in the drawing.
        /// </summary>
        private void BuildTipKesitTab()
        {
            var split = new SplitContainer();
            split.Dock = DockStyle.Fill;
            // The container is sized to the form's client area before SplitterDistance is set, so
            // the 760-pixel distance fits. FixedPanel.Panel2 keeps the list's width fixed when the
            // form is resized.
            split.Size = ClientSize;
            split.SplitterDistance = 760;
            split.FixedPanel = FixedPanel.Panel2;

            var left = NewTable(3);
            left.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220));
            left.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            left.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));

            txtTipAdi = NewText("");
            AddRow3(left, "Tipkesit adı", txtTipAdi, null);

            btnPerdeSec = NewButton("PERDE POLYLINE SEÇ", btnPerdeSec_Click);
            lblPerdeSecim = NewValueLabel("Seçilmedi");
            AddRow3(left, "Perde geometrisi", lblPerdeSecim, btnPerdeSec);

            btnTemelSec = NewButton("TEMEL POLYLINE SEÇ", btnTemelSec_Click);
            lblTemelSecim = NewValueLabel("Seçilmedi");
            AddRow3(left, "Temel geometrisi", lblTemelSecim, btnTemelSec);

            btnTopukSec = NewButton("TOPUK BETONU SEÇ", btnTopukSec_Click);
            lblTopukSecim = NewValueLabel("Seçilmedi (opsiyonel)");
            AddRow3(left, "Topuk betonu geometrisi", lblTopukSecim, btnTopukSec);

            btnGrobetonSec = NewButton("GROBETON POLYLINE SEÇ", btnGrobetonSec_Click);
            lblGrobetonSecim = NewValueLabel("Seçilmedi (opsiyonel)");
            AddRow3(left, "Grobeton geometrisi", lblGrobetonSecim, btnGrobetonSec);

            btnTipReferansNoktasiSec = NewButton("REFERANS NOKTASI SEÇ", btnTipReferansNoktasiSec_Click);
            lblTipReferans = NewValueLabel("Seçilmedi");
            AddRow3(left, "Duvar ekseni / temel üst kotu", lblTipReferans, btnTipReferansNoktasiSec);

            chkKaynaklariSil = new CheckBox();
            chkKaynaklariSil.Text = "Kaynak polylineleri block oluşturulduktan sonra sil";
            // The delete-sources option starts ticked, and its value is passed to
            // TipKesitBloguOlustur.
            chkKaynaklariSil.Checked = true;
            chkKaynaklariSil.AutoSize = true;
            chkKaynaklariSil.Anchor = AnchorStyles.Left;
            AddRow3(left, "", chkKaynaklariSil, null);

            var not = NewValueLabel("PERDE ve TEMEL zorunlu; TOPUK BETONU ve GROBETON opsiyoneldir. Temel/topuk/grobeton gerçek kapalı polyline geometrisi korunur. Perde yüksekliği tasarımdaki H'ye göre parametriktir.");
            not.ForeColor = Color.DarkSlateGray;
            AddRow3(left, "", not, null);

            btnTipKesitKaydet = NewButton("DUVAR TİPKESİTİ BLOCK OLARAK KAYDET", btnTipKesitKaydet_Click);
            btnTipKesitKaydet.Height = 44;
            AddRow3(left, "", btnTipKesitKaydet, null);
            split.Panel1.Controls.Add(left);

            var right = new Panel();
            right.Dock = DockStyle.Fill;
            right.Padding = new Padding(8);
            var lbl = NewLabel("DWG'deki Duvar Tipkesitleri");
            lbl.Dock = DockStyle.Top;
            lbl.Height = 28;
            lstTipKesitler = new ListBox();
            lstTipKesitler.Dock = DockStyle.Fill;
            btnTipleriYenile = NewButton("YENİLE", btnTipleriYenile_Click);
            btnTipleriYenile.Dock = DockStyle.Bottom;
            btnTipleriYenile.Height = 36;
            // Docked controls are laid out from the last added to the first, so the label takes
            // the top, the button takes the bottom, and the list fills what remains.
            right.Controls.Add(lstTipKesitler);
            right.Controls.Add(btnTipleriYenile);
            right.Controls.Add(lbl);
            split.Panel2.Controls.Add(right);

            tabTipKesit.Controls.Add(split);
        }

        /// <summary>
        /// Three equal group boxes side by side hold the wall-top, footing and ano criteria. Their
        /// default texts are parsed in KriterleriOku.
        /// </summary>
        private void BuildKriterlerTab()
        {
            var outer = new TableLayoutPanel();
            outer.Dock = DockStyle.Fill;
            outer.Padding = new Padding(12);
            outer.ColumnCount = 3;
            outer.RowCount = 1;
            outer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            outer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            outer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.34f));

            var gbPerde = NewGroup("Perde Üstü Kriterleri");
            var pPerde = NewCriteriaTable();
            txtMinPerdeYuzeyUstu = AddCriteria(pPerde, "Min. yüzey üstü yükseklik (m)", "0.30");
            txtMinPerdeKademe = AddCriteria(pPerde, "Min. perde kademesi (m)", "0.20");
            txtMaxPerdeKademe = AddCriteria(pPerde, "Max. perde kademesi (m)", "1.00");
            txtMinPerdeEgitim = AddCriteria(pPerde, "Min. perde üst eğimi (%)", "0.00");
            txtMaxPerdeEgitim = AddCriteria(pPerde, "Max. perde üst eğimi (%)", "5.00");
            gbPerde.Controls.Add(pPerde);

            var gbTemel = NewGroup("Temel Yerleşim / Kademe / Köşe");
            var pTemel = NewCriteriaTable();
            txtMinTemelOrtu = AddCriteria(pTemel, "Min. temel örtüsü (m)", "0.50");
            txtMinTemelKademe = AddCriteria(pTemel, "Min. temel kademesi (m)", "0.20");
            txtMaxTemelKademe = AddCriteria(pTemel, "Max. temel kademesi (m)", "1.00");
            chkKoseMiter = new CheckBox();
            chkKoseMiter.Text = "Keskin dönüşlerde anoları açıortay kesit düzleminde birleştir (çakışmayı önle)";
            chkKoseMiter.Checked = true;
            chkKoseMiter.AutoSize = true;
            // RowCount++ returns the old count, which becomes the new row's index. The extra row
            // holds the checkbox across both columns.
            int r = pTemel.RowCount++;
            pTemel.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
            pTemel.Controls.Add(chkKoseMiter, 0, r);
            pTemel.SetColumnSpan(chkKoseMiter, 2);
            gbTemel.Controls.Add(pTemel);

            var gbAno = NewGroup("Ano Kriterleri");
            var pAno = NewCriteriaTable();
            txtMinAno = AddCriteria(pAno, "Min. ano genişliği (m)", "5.00");
            txtTercihAno = AddCriteria(pAno, "Tercih ano genişliği (m)", "10.00");
            txtMaxAno = AddCriteria(pAno, "Max. ano genişliği (m)", "15.00");
            var anoNot = NewValueLabel("Perde ano sınırları ile temel kademe sınırları bağımsızdır. Keskin plân köşeleri 3D modelde miter/loft kesitleriyle çözülür.");
            anoNot.Height = 82;
            // The same pattern appends a tall row for the note, spanning both columns.
            int r2 = pAno.RowCount++;
            pAno.RowStyles.Add(new RowStyle(SizeType.Absolute, 90));
            pAno.Controls.Add(anoNot, 0, r2);
            pAno.SetColumnSpan(anoNot, 2);
            gbAno.Controls.Add(pAno);

            outer.Controls.Add(gbPerde, 0, 0);
            outer.Controls.Add(gbTemel, 1, 0);
            outer.Controls.Add(gbAno, 2, 0);
            tabKriterler.Controls.Add(outer);
        }

        /// <summary>
        /// A toolbar above the criteria grid, with a note docked below it.
        /// </summary>
        private void BuildTipSecimiTab()
        {
            var top = new Panel();
            top.Dock = DockStyle.Top;
            top.Height = 48;
            top.Padding = new Padding(8);
            cmbTipHizliEkle = NewCombo();
            cmbTipHizliEkle.Width = 220;
            cmbTipHizliEkle.Dock = DockStyle.Left;
            btnTipKriterEkle = NewButton("SATIR EKLE", btnTipKriterEkle_Click);
            btnTipKriterEkle.Dock = DockStyle.Left;
            btnTipKriterEkle.Width = 130;
            btnTipKriterSil = NewButton("SEÇİLİ SATIRI SİL", btnTipKriterSil_Click);
            btnTipKriterSil.Dock = DockStyle.Left;
            btnTipKriterSil.Width = 170;
            btnOrnekTipKriterleri = NewButton("MEVCUT TİPLERDEN ÖRNEK ARALIKLAR", btnOrnekTipKriterleri_Click);
            btnOrnekTipKriterleri.Dock = DockStyle.Right;
            btnOrnekTipKriterleri.Width = 300;
            // Left-docked controls stack so that the one added last sits furthest left. The result
            // from left to right is combo, add, delete, with the example button docked right.
            top.Controls.Add(btnOrnekTipKriterleri);
            top.Controls.Add(btnTipKriterSil);
            top.Controls.Add(btnTipKriterEkle);
            top.Controls.Add(cmbTipHizliEkle);

            gridTipKriterleri = new DataGridView();
            gridTipKriterleri.Dock = DockStyle.Fill;
            // Users cannot add rows from the grid itself. New rows come only from the add and
            // example buttons.
            gridTipKriterleri.AllowUserToAddRows = false;
            gridTipKriterleri.AllowUserToDeleteRows = true;
            gridTipKriterleri.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            gridTipKriterleri.RowHeadersVisible = false;
            gridTipKriterleri.SelectionMode = DataGridViewSelectionMode.FullRowSelect;

            var colAktif = new DataGridViewCheckBoxColumn();
            colAktif.Name = "colAktif"; colAktif.HeaderText = "Aktif"; colAktif.FillWeight = 45;
            gridTipKriterleri.Columns.Add(colAktif);

            // The dropdown starts empty and is filled by DuvarTipleriniYenile on load and after
            // each block save.
            var colTip = new DataGridViewComboBoxColumn();
            colTip.Name = "colTipAdi"; colTip.HeaderText = "Duvar Tipi"; colTip.FillWeight = 160; colTip.FlatStyle = FlatStyle.Flat;
            gridTipKriterleri.Columns.Add(colTip);

            var colMin = new DataGridViewTextBoxColumn();
            colMin.Name = "colMinH"; colMin.HeaderText = "Min H (m)"; colMin.FillWeight = 80;
            gridTipKriterleri.Columns.Add(colMin);

            var colMax = new DataGridViewTextBoxColumn();
            colMax.Name = "colMaxH"; colMax.HeaderText = "Max H (m)"; colMax.FillWeight = 80;
            gridTipKriterleri.Columns.Add(colMax);

            var colPri = new DataGridViewTextBoxColumn();
            colPri.Name = "colOncelik"; colPri.HeaderText = "Öncelik"; colPri.FillWeight = 65;
            gridTipKriterleri.Columns.Add(colPri);

            var not = NewValueLabel("Temel yatay hedefi, tip seçiminden sonra yalnız temel geometrisinin ilgili tarafını değiştirir; H kriteri ve perde tipi seçimi değişmez.");
            not.Dock = DockStyle.Bottom;
            not.Height = 42;
            // The grid is added before the two docked panels, so the top bar and bottom note claim
            // their strips first and the grid fills the space between them.
            tabTipSecimi.Controls.Add(gridTipKriterleri);
            tabTipSecimi.Controls.Add(not);
            tabTipSecimi.Controls.Add(top);
        }

        private void BuildKaziTab()
        {
            var p = NewTable(4);
            p.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 240));
            p.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            p.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180));
            p.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180));

            chkKaziGrading = new CheckBox() { Text = "Kazı grading geometrisini oluştur", Checked = true, AutoSize = true, Anchor = AnchorStyles.Left };
            chkKaziYuzeyi = new CheckBox() { Text = "Kazı TIN yüzeyi oluştur", Checked = true, AutoSize = true, Anchor = AnchorStyles.Left };
            chkKubaj = new CheckBox() { Text = "Kazı / dolgu kübajını hesapla", Checked = true, AutoSize = true, Anchor = AnchorStyles.Left };
            AddRow(p, "Üretim seçenekleri", chkKaziGrading, chkKaziYuzeyi, chkKubaj);

            txtCalismaPayi = NewText("0.50");
            AddRow(p, "Grobeton/temel dışı çalışma payı (m)", txtCalismaPayi, null, null);

            txtSevYatay = NewText("1.00");
            txtSevDusey = NewText("1.00");
            AddRow(p, "Kazı şevi Yatay : Düşey", txtSevYatay, NewLabel(":"), txtSevDusey);

            txtKaziOrnekleme = NewText("1.00");
            AddRow(p, "Grading örnekleme aralığı (m)", txtKaziOrnekleme, null, null);

            txtMaxGradingMesafesi = NewText("100.00");
            AddRow(p, "Maksimum arazi arama mesafesi (m)", txtMaxGradingMesafesi, null, null);

            txtKaziYuzeyAdi = NewText("DUVAR_KAZI");
            AddRow(p, "Kazı yüzeyi adı", txtKaziYuzeyAdi, null, null);

            var not = NewValueLabel("Kazı tabanı, grobeton dış sınırını; grobeton yoksa temel/topuk dış sınırını ve varsa temel yatay hedefini kapsayacak şekilde çalışma payı kadar genişletilir. Çalışma payı duvar başlangıç/bitiş uçlarına da uygulanır. Daylight noktaları verilen şevle araziye çözülür; keskin köşeler yuvarlanmaz. Kazı yüzeyi veya kübaj seçilirse grading otomatik etkinleşir.");
            not.ForeColor = Color.DarkSlateGray;
            AddRow(p, "", not, null, null);

            btnKaziOlustur = NewButton("KAZI GRADING / YÜZEY / KÜBAJ OLUŞTUR", btnKaziOlustur_Click);
            btnKubajTablosuCiz = NewButton("KÜBAJ TABLOSU ÇİZ", btnKubajTablosuCiz_Click);
            btnKubajCsv = NewButton("KÜBAJI CSV AKTAR", btnKubajCsv_Click);
            AddRow(p, "", btnKaziOlustur, btnKubajTablosuCiz, btnKubajCsv);

            lblKaziSonuc = NewValueLabel("Henüz kazı hesabı yapılmadı.");
            AddRow(p, "Sonuç", lblKaziSonuc, null, null);
            tabKazi.Controls.Add(p);
        }

        /// <summary>
        /// The result grid fills the tab. Below it are two rows: output options with colour
        /// buttons, and the recalculate, scale and draw actions.
        /// </summary>
        private void BuildSonucTab()
        {
            var bottom = new TableLayoutPanel();
            bottom.Dock = DockStyle.Bottom;
            bottom.Height = 122;
            bottom.Padding = new Padding(8, 6, 8, 6);
            bottom.ColumnCount = 1;
            bottom.RowCount = 2;
            bottom.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            bottom.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            var makeRow = new TableLayoutPanel();
            makeRow.Dock = DockStyle.Fill;
            makeRow.ColumnCount = 10;
            makeRow.RowCount = 1;
            makeRow.Margin = new Padding(0);
            makeRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 125));
            makeRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            makeRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 68));
            makeRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 95));
            makeRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 68));
            makeRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 95));
            makeRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 68));
            makeRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 95));
            makeRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 78));
            makeRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            chkSolidOlustur = new CheckBox() { Text = "Solid oluştur", Checked = true, AutoSize = true, Anchor = AnchorStyles.Left };
            chk3DPolylineOlustur = new CheckBox() { Text = "3D Polyline oluştur", Checked = true, AutoSize = true, Anchor = AnchorStyles.Left };
            // Each default text colour matches the brightness rule in RenkSec. For example,
            // magenta (255,0,255) gives 105, below 135, so the text is white.
            btnPerdeRenk = ColorButton("PERDE", Color.Red, Color.White, btnPerdeRenk_Click);
            btnTemelRenk = ColorButton("TEMEL", Color.Yellow, Color.Black, btnTemelRenk_Click);
            btnTopukRenk = ColorButton("TOPUK", Color.Orange, Color.Black, btnTopukRenk_Click);
            btnGrobetonRenk = ColorButton("GROBETON", Color.Magenta, Color.White, btnGrobetonRenk_Click);
            makeRow.Controls.Add(chkSolidOlustur, 0, 0);
            makeRow.Controls.Add(chk3DPolylineOlustur, 1, 0);
            makeRow.Controls.Add(NewLabel("Perde"), 2, 0);
            makeRow.Controls.Add(btnPerdeRenk, 3, 0);
            makeRow.Controls.Add(NewLabel("Temel"), 4, 0);
            makeRow.Controls.Add(btnTemelRenk, 5, 0);
            makeRow.Controls.Add(NewLabel("Topuk"), 6, 0);
            makeRow.Controls.Add(btnTopukRenk, 7, 0);
            makeRow.Controls.Add(NewLabel("Grobeton"), 8, 0);
            makeRow.Controls.Add(btnGrobetonRenk, 9, 0);
            bottom.Controls.Add(makeRow, 0, 0);

            var row = new TableLayoutPanel();
            row.Dock = DockStyle.Fill;
            row.ColumnCount = 7;
            row.RowCount = 1;
            row.Margin = new Padding(0);
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 230));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 95));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 95));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            btnYenidenHesapla = NewButton("YENİDEN HESAPLA / GÜNCELLE", btnYenidenHesapla_Click);
            var lbl1 = NewLabel("Yatay çarpan");
            txtYatayCarpan = NewText("1.00");
            var lbl2 = NewLabel("Düşey çarpan");
            txtDuseyCarpan = NewText("5.00");
            btnProfilCiz = NewButton("DUVAR PROFİLİNİ ÇİZ", btnProfilCiz_Click);
            btn3DDuvarOlustur = NewButton("3D DUVAR OLUŞTUR", btn3DDuvarOlustur_Click);
            row.Controls.Add(btnYenidenHesapla, 0, 0);
            row.Controls.Add(lbl1, 1, 0);
            row.Controls.Add(txtYatayCarpan, 2, 0);
            row.Controls.Add(lbl2, 3, 0);
            row.Controls.Add(txtDuseyCarpan, 4, 0);
            row.Controls.Add(btnProfilCiz, 5, 0);
            row.Controls.Add(btn3DDuvarOlustur, 6, 0);
            bottom.Controls.Add(row, 0, 1);

            gridSonuc = new DataGridView();
            gridSonuc.Dock = DockStyle.Fill;
            gridSonuc.AllowUserToAddRows = false;
            gridSonuc.RowHeadersVisible = false;
            gridSonuc.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            gridSonuc.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            // Only the km and type columns are editable. These are the cells
            // GriddekiManuelDegisiklikleriUygula reads back, while the H, level and source columns
            // are recalculated.
            gridSonuc.Columns.Add(new DataGridViewTextBoxColumn() { Name = "colAnoNo", HeaderText = "Ano", ReadOnly = true, FillWeight = 45 });
            gridSonuc.Columns.Add(new DataGridViewTextBoxColumn() { Name = "colBasKm", HeaderText = "Başlangıç Km", FillWeight = 90 });
            gridSonuc.Columns.Add(new DataGridViewTextBoxColumn() { Name = "colBitKm", HeaderText = "Bitiş Km", FillWeight = 90 });
            var sonucCombo = new DataGridViewComboBoxColumn();
            sonucCombo.Name = "colSonucTip"; sonucCombo.HeaderText = "Tip"; sonucCombo.FillWeight = 100; sonucCombo.FlatStyle = FlatStyle.Flat;
            gridSonuc.Columns.Add(sonucCombo);
            gridSonuc.Columns.Add(new DataGridViewTextBoxColumn() { Name = "colHMin", HeaderText = "H Min", ReadOnly = true, FillWeight = 65 });
            gridSonuc.Columns.Add(new DataGridViewTextBoxColumn() { Name = "colHMax", HeaderText = "H Max", ReadOnly = true, FillWeight = 65 });
            gridSonuc.Columns.Add(new DataGridViewTextBoxColumn() { Name = "colPerdeUst", HeaderText = "Perde Üst", ReadOnly = true, FillWeight = 75 });
            gridSonuc.Columns.Add(new DataGridViewTextBoxColumn() { Name = "colTemelUst", HeaderText = "Temel Üst", ReadOnly = true, FillWeight = 75 });
            gridSonuc.Columns.Add(new DataGridViewTextBoxColumn() { Name = "colKaynak", HeaderText = "Kaynak", ReadOnly = true, FillWeight = 70 });
            tabSonuc.Controls.Add(gridSonuc);
            // The grid is added before the bottom panel, so the panel's docked strip is laid out
            // first and the grid does not run under it.
            tabSonuc.Controls.Add(bottom);
        }


        /// <summary>
        /// UseVisualStyleBackColor is turned off so the chosen BackColor actually shows on the
        /// button.
        /// </summary>
        private Button ColorButton(string text, Color back, Color fore, EventHandler click)
        {
            var b = NewButton(text, click);
            b.BackColor = back;
            b.ForeColor = fore;
            b.UseVisualStyleBackColor = false;
            b.Dock = DockStyle.Fill;
            return b;
        }

        /// <summary>
        /// Starts with zero rows. AddRow and AddRow3 grow RowCount one fixed-height row at a time,
        /// and AutoScroll lets long forms scroll.
        /// </summary>
        private TableLayoutPanel NewTable(int columns)
        {
            var p = new TableLayoutPanel();
            p.Dock = DockStyle.Fill;
            p.Padding = new Padding(18);
            p.AutoScroll = true;
            p.ColumnCount = columns;
            p.RowCount = 0;
            return p;
        }

        private TableLayoutPanel NewCriteriaTable()
        {
            var p = new TableLayoutPanel();
            p.Dock = DockStyle.Fill;
            p.Padding = new Padding(8);
            p.ColumnCount = 2;
            p.RowCount = 0;
            p.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 68));
            p.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32));
            return p;
        }

        private GroupBox NewGroup(string text)
        {
            var gb = new GroupBox();
            gb.Text = text;
            gb.Dock = DockStyle.Fill;
            gb.Padding = new Padding(8);
            return gb;
        }

        /// <summary>
        /// Adds a 40-pixel label-and-textbox row and returns the textbox so the caller can store it
        /// in its field.
        /// </summary>
        private TextBox AddCriteria(TableLayoutPanel p, string label, string value)
        {
            int row = p.RowCount++;
            p.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            var l = NewLabel(label);
            var t = NewText(value);
            p.Controls.Add(l, 0, row);
            p.Controls.Add(t, 1, row);
            return t;
        }

        /// <summary>
        /// Each control is docked to fill its cell, which replaces any Anchor set by NewText or
        /// NewCombo. Null slots simply leave that column empty in the row.
        /// </summary>
        private void AddRow(TableLayoutPanel p, string label, Control? c1, Control? c2, Control? c3)
        {
            int row = p.RowCount++;
            p.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
            p.Controls.Add(NewLabel(label), 0, row);
            if (c1 != null) { c1.Dock = DockStyle.Fill; p.Controls.Add(c1, 1, row); }
            if (c2 != null) { c2.Dock = DockStyle.Fill; p.Controls.Add(c2, 2, row); }
            if (c3 != null) { c3.Dock = DockStyle.Fill; p.Controls.Add(c3, 3, row); }
        }

        /// <summary>
        /// The same as AddRow but for three-column tables, with at most two controls after the
        /// label.
        /// </summary>
        private void AddRow3(TableLayoutPanel p, string label, Control? c1, Control? c2)
        {
            int row = p.RowCount++;
            p.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
            p.Controls.Add(NewLabel(label), 0, row);
            if (c1 != null) { c1.Dock = DockStyle.Fill; p.Controls.Add(c1, 1, row); }
            if (c2 != null) { c2.Dock = DockStyle.Fill; p.Controls.Add(c2, 2, row); }
        }

        private Label NewLabel(string text)
        {
            var l = new Label();
            l.Text = text;
            l.TextAlign = ContentAlignment.MiddleLeft;
            l.AutoEllipsis = true;
            l.Dock = DockStyle.Fill;
            l.Padding = new Padding(4);
            return l;
        }

        /// <summary>
        /// A framed label on a window-coloured background, used for read-only values and notes.
        /// </summary>
        private Label NewValueLabel(string text)
        {
            var l = NewLabel(text);
            l.BorderStyle = BorderStyle.FixedSingle;
            l.BackColor = SystemColors.Window;
            return l;
        }

        private TextBox NewText(string text)
        {
            var t = new TextBox();
            t.Text = text;
            t.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            return t;
        }

        /// <summary>
        /// DropDownList means the user can only choose existing items, so SelectedItem is either
        /// null or one of the added objects.
        /// </summary>
        private ComboBox NewCombo()
        {
            var c = new ComboBox();
            c.DropDownStyle = ComboBoxStyle.DropDownList;
            c.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            return c;
        }

        /// <summary>
        /// Wires the click handler at creation, so no handler is subscribed anywhere else.
        /// </summary>
        private Button NewButton(string text, EventHandler click)
        {
            var b = new Button();
            b.Text = text;
            b.UseVisualStyleBackColor = true;
            b.Click += click;
            return b;
        }


        #endregion
    }
}
