using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;

namespace _valmeTia
{
    /// <summary>Edits one manhole: its name, cover and floor levels, and the invert level / diameter of each connected pipe end.</summary>
    public class ManholeEditForm : Form
    {
        private readonly TextBox txtName = new TextBox { Name = "txtName", Width = 120 };
        private readonly TextBox txtKapak = new TextBox { Name = "txtKapak", Width = 80 };
        private readonly TextBox txtTaban = new TextBox { Name = "txtTaban", Width = 80 };
        private readonly TextBox txtFark = new TextBox { Name = "txtFark", Width = 80, ReadOnly = true };
        private readonly DataGridView gridPipes = new DataGridView { Name = "gridPipes", Width = 360, Height = 140, AllowUserToAddRows = false, RowHeadersVisible = false };
        private double _initialTaban;

        public string EditedBacaName { get; private set; } = "";
        public double KapakZ { get; private set; }
        public double TabanZ { get; private set; }
        public bool TabanPayiEditedByUser { get; private set; }
        public Dictionary<string, double> PipeAkarKotuMap { get; } = new Dictionary<string, double>();
        public Dictionary<string, double> PipeDiameterMap { get; } = new Dictionary<string, double>();

        public ManholeEditForm(double kapakZ, int akarCount)
        {
            Text = "Baca Düzenle";
            Name = "ManholeEditForm";
            KapakZ = kapakZ;
            gridPipes.Columns.Add("Handle", "Akar Metni");
            gridPipes.Columns.Add("Akar", "Akar Kotu");
            gridPipes.Columns.Add("Cap", "Çap (mm)");
            gridPipes.Columns[0].ReadOnly = true;
            var ok = new Button { Name = "btnOk", Text = "Tamam", DialogResult = DialogResult.OK };
            var cancel = new Button { Name = "btnCancel", Text = "İptal", DialogResult = DialogResult.Cancel };
            ok.Click += (s, e) => { if (!Collect()) DialogResult = DialogResult.None; };
            txtKapak.TextChanged += (s, e) => UpdateDepth();
            txtTaban.TextChanged += (s, e) => UpdateDepth();
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown };
            panel.Controls.Add(new Label { Text = "Baca adı / Kapak / Taban / Derinlik", AutoSize = true });
            var row = new FlowLayoutPanel { AutoSize = true };
            row.Controls.AddRange(new Control[] { txtName, txtKapak, txtTaban, txtFark });
            panel.Controls.Add(row);
            panel.Controls.Add(new Label { Text = "Bağlı borular (" + akarCount + ")", AutoSize = true });
            panel.Controls.Add(gridPipes);
            var buttons = new FlowLayoutPanel { AutoSize = true };
            buttons.Controls.AddRange(new Control[] { ok, cancel });
            panel.Controls.Add(buttons);
            Controls.Add(panel);
            AcceptButton = ok;
            CancelButton = cancel;
            ClientSize = new System.Drawing.Size(400, 320);
        }

        private static string F(double v) => double.IsNaN(v) ? "" : v.ToString("0.000", CultureInfo.InvariantCulture);

        private static bool TryRead(string text, out double v)
            => double.TryParse((text ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v);

        public void SetBacaName(string name) => txtName.Text = name ?? "";

        public void SetInitialValues(double kapakZ, double tabanZ, double fark)
        {
            _initialTaban = tabanZ;
            txtKapak.Text = F(kapakZ);
            txtTaban.Text = F(tabanZ);
            txtFark.Text = F(fark);
        }

        public void LoadPipeList(Dictionary<string, double> akarByInvertHandle)
        {
            gridPipes.Rows.Clear();
            foreach (var kv in akarByInvertHandle ?? new Dictionary<string, double>())
                gridPipes.Rows.Add(kv.Key, F(kv.Value), "");
        }

        private void UpdateDepth()
        {
            if (TryRead(txtKapak.Text, out double k) && TryRead(txtTaban.Text, out double t)) txtFark.Text = F(k - t);
        }

        /// <summary>Reads the boxes; a level that is not a number keeps the dialog open.</summary>
        private bool Collect()
        {
            if (!TryRead(txtKapak.Text, out double k) || !TryRead(txtTaban.Text, out double t))
            {
                MessageBox.Show("Kapak ve taban kotu sayı olmalıdır.", Text);
                return false;
            }
            EditedBacaName = txtName.Text.Trim();
            KapakZ = k;
            TabanZ = t;
            TabanPayiEditedByUser = Math.Abs(t - _initialTaban) > 1e-9;
            PipeAkarKotuMap.Clear();
            PipeDiameterMap.Clear();
            foreach (DataGridViewRow r in gridPipes.Rows)
            {
                string handle = Convert.ToString(r.Cells[0].Value);
                if (TryRead(Convert.ToString(r.Cells[1].Value), out double z)) PipeAkarKotuMap[handle] = z;
                if (TryRead(Convert.ToString(r.Cells[2].Value), out double d) && d > 0) PipeDiameterMap[handle] = d;
            }
            return true;
        }

        /// <summary>Replaces the name text but keeps its format codes ({\fArial|b1;OLD} becomes {\fArial|b1;NEW}).</summary>
        public static void UpdateBacaNamePreserveStyle(Database db, Transaction tr, ObjectId mtextId, string newName)
        {
            if (!(tr.GetObject(mtextId, OpenMode.ForWrite) is MText mt)) return;
            string old = mt.Text;
            int at = string.IsNullOrEmpty(old) ? -1 : mt.Contents.LastIndexOf(old, StringComparison.Ordinal);
            mt.Contents = at < 0 ? newName : mt.Contents.Substring(0, at) + newName + mt.Contents.Substring(at + old.Length);
        }
    }
}
