using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;

namespace _valmeTia
{
    /// <summary>
    /// Profile plotting (Dil L20): profile views of an alignment placed side by side from a picked point, for the
    /// whole alignment, for equal Km intervals, for equal parts or for the Km ranges typed in a table. Neighbouring
    /// parts overlap by the overlap amount and stand the given distance apart.
    /// </summary>
    public class MultipleProfil : Form
    {
        public string traveller4 { get; set; }

        private List<string> F1;
        private readonly List<ObjectId> _alignmentIds = new List<ObjectId>();
        private readonly List<ObjectId> _viewStyleIds = new List<ObjectId>();
        private readonly List<ObjectId> _bandSetIds = new List<ObjectId>();
        private ComboBox _cmbGuzergah, _cmbStil, _cmbBand;
        private RadioButton _rbTamami, _rbEsitKm, _rbEsParca, _rbTablo;
        private TextBox _txtEsitKm, _txtParca, _txtMesafe, _txtBindirme, _txtAd;
        private DataGridView _tablo;

        public MultipleProfil()
        {
            Dil dil = new Dil();
            dil.getSettings();
            F1 = dil.loadLanguage()[19];
            Text = F1[0];
            ClientSize = new Size(520, 470);
            StartPosition = FormStartPosition.CenterScreen;

            var civil = Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument;
            _cmbGuzergah = Combo(F1[1], 10);
            foreach (ObjectId id in civil.GetAlignmentIds()) { _alignmentIds.Add(id); _cmbGuzergah.Items.Add(((Alignment)id.GetObject(OpenMode.ForRead)).Name); }
            _cmbStil = Combo(F1[2], 40);
            foreach (ObjectId id in civil.Styles.ProfileViewStyles) { _viewStyleIds.Add(id); _cmbStil.Items.Add(((Autodesk.Civil.DatabaseServices.Styles.StyleBase)id.GetObject(OpenMode.ForRead)).Name); }
            _cmbBand = Combo(F1[3], 70);
            foreach (ObjectId id in civil.Styles.ProfileViewBandSetStyles) { _bandSetIds.Add(id); _cmbBand.Items.Add(((Autodesk.Civil.DatabaseServices.Styles.StyleBase)id.GetObject(OpenMode.ForRead)).Name); }
            foreach (var c in new[] { _cmbGuzergah, _cmbStil, _cmbBand }) if (c.Items.Count > 0) c.SelectedIndex = 0;

            var grup = new GroupBox { Text = F1[4], Location = new Point(10, 100), Size = new Size(500, 320) };
            Controls.Add(grup);
            _rbTamami = Radio(grup, F1[5], 20, true);
            _rbEsitKm = Radio(grup, F1[6], 44, false);
            _rbEsParca = Radio(grup, F1[7], 68, false);
            _rbTablo = Radio(grup, F1[8], 92, false);
            _txtEsitKm = Field(grup, F1[9], 120, "500");
            _txtParca = Field(grup, F1[10], 146, "2");
            _txtMesafe = Field(grup, F1[11], 172, "20");
            _txtBindirme = Field(grup, F1[12], 198, "0");
            _txtAd = Field(grup, F1[13], 224, F1[14]);
            _tablo = new DataGridView { Name = "kmTablosu", Location = new Point(260, 20), Size = new Size(230, 200) };
            _tablo.Columns.Add("Baslangic", F1[16]);
            _tablo.Columns.Add("Bitis", F1[17]);
            grup.Controls.Add(_tablo);

            var ciz = new Button { Name = "btnCiz", Text = F1[4], Location = new Point(10, 430), Size = new Size(500, 30) };
            ciz.Click += (s, e) => Ciz();
            Controls.Add(ciz);
        }

        private ComboBox Combo(string label, int top)
        {
            Controls.Add(new Label { Text = label, Location = new Point(10, top + 3), Size = new Size(200, 20) });
            var combo = new ComboBox { Location = new Point(220, top), Width = 290, DropDownStyle = ComboBoxStyle.DropDownList };
            Controls.Add(combo);
            return combo;
        }

        private static RadioButton Radio(Control parent, string text, int top, bool on)
        {
            var rb = new RadioButton { Text = text, Location = new Point(10, top), Size = new Size(245, 22), Checked = on };
            parent.Controls.Add(rb);
            return rb;
        }

        private static TextBox Field(Control parent, string label, int top, string value)
        {
            parent.Controls.Add(new Label { Text = label, Location = new Point(10, top + 3), Size = new Size(150, 20) });
            var box = new TextBox { Text = value, Location = new Point(160, top), Width = 90 };
            parent.Controls.Add(box);
            return box;
        }

        private static double Sayi(TextBox box) => double.Parse(box.Text.Trim().Replace(',', '.'), CultureInfo.InvariantCulture);

        /// <summary>The Km ranges to draw, each [start, end], or null after a message.</summary>
        internal List<double[]> Araliklar(double baslangic, double bitis)
        {
            var list = new List<double[]>();
            double bindirme = Sayi(_txtBindirme);
            if (_rbTamami.Checked) list.Add(new[] { baslangic, bitis });
            else if (_rbEsitKm.Checked || _rbEsParca.Checked)
            {
                double adim = _rbEsitKm.Checked ? Sayi(_txtEsitKm) : (bitis - baslangic) / Math.Max(1, (int)Sayi(_txtParca));
                if (adim <= bindirme) { MessageBox.Show(F1[9] + " > " + F1[12] + F1[23]); return null; }
                for (double s = baslangic; s < bitis - 1e-6; s += adim - bindirme)
                {
                    list.Add(new[] { s, Math.Min(bitis, s + adim) });
                    if (s + adim >= bitis - 1e-6) break;
                }
            }
            else
            {
                double onceki = double.MinValue;
                foreach (DataGridViewRow row in _tablo.Rows)
                {
                    if (row.IsNewRow) continue;
                    string a = Convert.ToString(row.Cells[0].Value)?.Trim() ?? "", b = Convert.ToString(row.Cells[1].Value)?.Trim() ?? "";
                    if (a.Length == 0 || b.Length == 0) { MessageBox.Show(F1[21]); return null; }
                    double s = double.Parse(a.Replace("+", ""), CultureInfo.InvariantCulture), e = double.Parse(b.Replace("+", ""), CultureInfo.InvariantCulture);
                    if (e <= s) { MessageBox.Show(F1[18]); return null; }
                    if (s < onceki) { MessageBox.Show(F1[19]); return null; }
                    onceki = s;
                    list.Add(new[] { Math.Max(baslangic, s), Math.Min(bitis, e) });
                }
            }
            return list;
        }

        private void Ciz()
        {
            if (_cmbGuzergah.SelectedIndex < 0 || _cmbStil.SelectedIndex < 0 || _cmbBand.SelectedIndex < 0) return;
            ObjectId alignmentId = _alignmentIds[_cmbGuzergah.SelectedIndex];
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var alignment = (Alignment)alignmentId.GetObject(OpenMode.ForRead);
            List<double[]> araliklar = Araliklar(alignment.StartingStation, alignment.EndingStation);
            if (araliklar == null || araliklar.Count == 0) return;
            PromptPointResult konum = doc.Editor.GetPoint(F1[20]);
            if (konum.Status != PromptStatus.OK) return;
            double mesafe = Sayi(_txtMesafe);
            double x = konum.Value.X;
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                for (int i = 0; i < araliklar.Count; i++)
                {
                    ObjectId viewId = ProfileView.Create(alignmentId, new Point3d(x, konum.Value.Y, 0), _txtAd.Text + "-" + (i + 1), _bandSetIds[_cmbBand.SelectedIndex], _viewStyleIds[_cmbStil.SelectedIndex]);
                    var view = (ProfileView)tr.GetObject(viewId, OpenMode.ForWrite);
                    view.StationRangeMode = StationRangeType.UserSpecified;
                    view.StationStart = araliklar[i][0];
                    view.StationEnd = araliklar[i][1];
                    x += araliklar[i][1] - araliklar[i][0] + mesafe;
                }
                tr.Commit();
            }
            doc.Editor.WriteMessage("\n" + araliklar.Count + " " + F1[14]);
        }
    }
}
