/*
 * Lets the user pick a TM3 central meridian by province, number field or map click, lists the Map
 * library's coordinate systems and assigns one to the active drawing. numMeridian is the shared
 * state: the province list and the map both set it, and its ValueChanged handler keeps the code
 * box, description and map highlight in step. Creating a zone builds its definition, adds it to
 * the library under the 1E1 category, reloads the list and assigns it; every assignment goes
 * through Assign, which sets the active Map project's projection and refreshes the status line.
 * Other buttons open the KMZ import, transformation editor and text-explode tools.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Autodesk.Gis.Map;
using Autodesk.Map.IM.CoordinateSystem.Factory;
using _valmeTia.KmzImportModulu.Quick;

namespace _valmeTia
{
    /// <summary>
    /// The 1E1 coordinate-system manager (command 1E1CS): assigns a coordinate system of the Map library to the
    /// active drawing, or builds a 1E1_ TM3 zone (OneE1CoordinateSystemBuilder) from a province or a click on the
    /// meridian map, adds it to the library and assigns it. It also starts the tools that need the drawing's
    /// coordinate system: KMZ import, the transformation editor and the text-explode tool.
    /// </summary>
    public class FrmCoordinateSystem1E1 : Form
    {
        private readonly ComboBox cmbProvince = new ComboBox { Name = "cmbProvince", DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
        /// <summary>
        /// Meridians in steps of 3 from 27 to 45; the value also feeds the code "1E1_TM" +
        /// meridian.
        /// </summary>
        private readonly NumericUpDown numMeridian = new NumericUpDown { Name = "numMeridian", Minimum = 27, Maximum = 45, Increment = 3, Value = 33, Width = 70 };
        private readonly TextBox txtCode = new TextBox { Name = "txtCode", Width = 220 };
        private readonly TextBox txtDescription = new TextBox { Name = "txtDescription", Width = 300 };
        private readonly ListBox lstLibrary = new ListBox { Name = "lstLibrary", Width = 330, Height = 300 };
        /// <summary>
        /// Shows the drawing's current system, red when none is set.
        /// </summary>
        private readonly Label lblCurrent = new Label { Name = "lblCurrent", AutoSize = false, Width = 700, Height = 24 };
        private readonly Label lblItem = new Label { Name = "lblItem", AutoSize = false, Width = 330, Height = 40 };
        private TurkiyeMeridianMapPanel map;

        public FrmCoordinateSystem1E1()
        {
            Text = "1E1 Koordinat Sistemi";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1060, 560);
            Font = new Font("Segoe UI", 9f);

            var flow = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 110, Padding = new Padding(8) };
            flow.Controls.Add(lblCurrent);
            flow.SetFlowBreak(lblCurrent, true);
            flow.Controls.Add(new Label { Text = "İl:", AutoSize = true });
            flow.Controls.Add(cmbProvince);
            flow.Controls.Add(new Label { Text = "DOM (°):", AutoSize = true });
            flow.Controls.Add(numMeridian);
            flow.Controls.Add(new Label { Text = "Kod:", AutoSize = true });
            flow.Controls.Add(txtCode);
            flow.Controls.Add(new Label { Text = "Açıklama:", AutoSize = true });
            flow.Controls.Add(txtDescription);
            flow.SetFlowBreak(txtDescription, true);
            flow.Controls.Add(Button("btnCreate", "1E1 Dilimini Oluştur ve Ata", (s, e) => CreateAndAssign()));
            flow.Controls.Add(Button("btnAssign", "Seçili Sistemi Ata", (s, e) => AssignSelected()));
            // Opened modeless, so the drawing and this form stay usable while it is open.
            var btnKmz = Button("btnKmz", "KMZ / KML İçe Aktar", (s, e) => Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(null, new KmzQuickImportForm(), false));
            // The icon is drawn at 48 pixels and scaled to 20 × 20 for the button.
            btnKmz.Image = new Bitmap(KmzQuickButtonIcon.Create(48), 20, 20);
            btnKmz.TextImageRelation = TextImageRelation.ImageBeforeText;
            flow.Controls.Add(btnKmz);
            flow.Controls.Add(Button("btnTransform", "Dönüşüm Modülü", (s, e) => Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(null, new DonusumModulu.UI.DonusumEditoruForm(), false)));
            flow.Controls.Add(Button("btnTextExplode", "Yazı Patlat", (s, e) => CoordinateSystem1E1Commands.OpenTextExplodeTool(this)));

            var right = new Panel { Dock = DockStyle.Right, Width = 350, Padding = new Padding(8) };
            lstLibrary.Dock = DockStyle.Fill;
            lblItem.Dock = DockStyle.Bottom;
            right.Controls.Add(lstLibrary);
            right.Controls.Add(lblItem);
            right.Controls.Add(new Label { Text = "Kütüphane", Dock = DockStyle.Top, Height = 20 });

            // The Fill map is added before the right panel and the top strip, so docking leaves it
            // only the space they do not take.
            map = new TurkiyeMeridianMapPanel(LoadMapImage()) { Name = "mapMeridian", Dock = DockStyle.Fill };
            // A map click only sets numMeridian; the ValueChanged handler below does the rest.
            map.CentralMeridianSelected += cm => numMeridian.Value = cm;
            Controls.Add(map);
            Controls.Add(right);
            Controls.Add(flow);

            cmbProvince.Items.AddRange(ProvinceMeridianInfo.CreateDefaultList().ToArray());
            // Setting numMeridian runs ValueChanged first, which writes code and description; this
            // handler then writes the description with the province name, even when the meridian
            // was already set and ValueChanged did not fire.
            cmbProvince.SelectedIndexChanged += (s, e) =>
            {
                var p = cmbProvince.SelectedItem as ProvinceMeridianInfo;
                if (p == null) return;
                numMeridian.Value = p.CentralMeridian;
                txtDescription.Text = p.Name + " TM3 DOM " + p.CentralMeridian;
            };
            numMeridian.ValueChanged += (s, e) =>
            {
                int cm = (int)numMeridian.Value;
                map.SelectedCentralMeridian = cm;
                txtCode.Text = "1E1_TM" + cm;
                var p = cmbProvince.SelectedItem as ProvinceMeridianInfo;
                // The province name is kept only while the chosen province has this meridian; e.g.
                // moving to 36 under a 33 province gives "TM3 DOM 36".
                txtDescription.Text = (p != null && p.CentralMeridian == cm ? p.Name + " " : "") + "TM3 DOM " + cm;
            };
            lstLibrary.SelectedIndexChanged += (s, e) => ShowItem(lstLibrary.SelectedItem as CoordinateSystemLibraryItem);
            // The initial Value raises no ValueChanged, so the code and map highlight are set here
            // by hand.
            txtCode.Text = "1E1_TM" + (int)numMeridian.Value;
            map.SelectedCentralMeridian = (int)numMeridian.Value;
            LoadLibrary();
            RefreshCurrent();
        }

        private static Button Button(string name, string text, EventHandler click)
        {
            var b = new Button { Name = name, Text = text, AutoSize = true, Height = 30 };
            b.Click += click;
            return b;
        }

        /// <summary>The blank-able map art, from the plug-in's embedded resources (same lookup as the transformation editor).</summary>
        private static Image LoadMapImage()
        {
            var assembly = typeof(FrmCoordinateSystem1E1).Assembly;
            string name = assembly.GetManifestResourceNames().FirstOrDefault(x => x.EndsWith("Turkiye_dilim_haritasi.png", StringComparison.OrdinalIgnoreCase));
            if (name == null) throw new Exception("Türkiye dilim haritası Embedded Resource olarak bulunamadı.");
            // Copied into a new Bitmap so the image does not depend on the stream disposed here; a
            // missing resource makes the form's constructor throw.
            using (var stream = assembly.GetManifestResourceStream(name))
            using (var image = Image.FromStream(stream))
                return new Bitmap(image);
        }

        /// <summary>The library's systems, with their origin and unit read from the WKT.</summary>
        private void LoadLibrary()
        {
            lstLibrary.Items.Clear();
            // One entry per library system; origin and unit come from the WKT text and stay null
            // where it lacks them.
            foreach (var cs in new CoordinateSystemFactory().CoordinateSystems())
                lstLibrary.Items.Add(new CoordinateSystemLibraryItem
                {
                    Name = cs.Name,
                    CategoryName = cs.CategoryName,
                    Description = cs.Description,
                    Wkt = cs.WKT,
                    OriginLongitude = WktParameter(cs.WKT, "central_meridian"),
                    OriginLatitude = WktParameter(cs.WKT, "latitude_of_origin"),
                    UnitName = Regex.Matches(cs.WKT ?? "", "UNIT\\[\"([^\"]+)\"").Cast<Match>().Select(m => m.Groups[1].Value).LastOrDefault()
                });
        }

        internal static double? WktParameter(string wkt, string name)
        {
            // Matches e.g. PARAMETER["central_meridian",33] and returns 33, ignoring case; no
            // match gives null.
            var m = Regex.Match(wkt ?? "", "PARAMETER\\[\"" + name + "\",\\s*([-+0-9.eE]+)\\]", RegexOptions.IgnoreCase);
            return m.Success ? double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : (double?)null;
        }

        private void ShowItem(CoordinateSystemLibraryItem item)
        {
            if (item == null) { lblItem.Text = ""; return; }
            // Missing origin values show as "-".
            lblItem.Text = item.Description + "\nDOM: " + (item.OriginLongitude.HasValue ? item.OriginLongitude.Value.ToString(CultureInfo.InvariantCulture) : "-")
                + "  Enlem: " + (item.OriginLatitude.HasValue ? item.OriginLatitude.Value.ToString(CultureInfo.InvariantCulture) : "-") + "  Birim: " + item.UnitName;
        }

        private void RefreshCurrent()
        {
            string code = KmzQuickCadImporter.GetActiveCoordinateSystemCode();
            lblCurrent.Text = "Çizimin koordinat sistemi: " + (string.IsNullOrWhiteSpace(code) ? "TANIMLI DEĞİL" : code);
            lblCurrent.ForeColor = string.IsNullOrWhiteSpace(code) ? Color.Firebrick : Color.DarkGreen;
        }

        /// <summary>Builds the 1E1_ TM3 zone, puts it in the library and assigns it to the drawing.</summary>
        private void CreateAndAssign()
        {
            try
            {
                // Build turns the code, description and meridian into a definition whose WKT is
                // added to the library; any exception lands in the message box below.
                OneE1CoordinateSystemDef def = OneE1CoordinateSystemBuilder.Build(txtCode.Text, txtDescription.Text, (double)numMeridian.Value);
                CoordinateSystemFactory.Add(def.Code, "1E1", def.Description, def.Wkt);
                // Reloaded so the new system is in the list before it is assigned.
                LoadLibrary();
                Assign(def.Code);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "1E1 Koordinat Sistemi", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        private void AssignSelected()
        {
            var item = lstLibrary.SelectedItem as CoordinateSystemLibraryItem;
            if (item == null) { MessageBox.Show("Kütüphaneden bir koordinat sistemi seçin.", "1E1 Koordinat Sistemi"); return; }
            try { Assign(item.Name); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "1E1 Koordinat Sistemi", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        private void Assign(string code)
        {
            var project = HostMapApplicationServices.Application.ActiveProject;
            // Assign throws rather than showing a message; both callers catch and show it.
            if (project == null) throw new Exception("Aktif çizim bulunamadı.");
            project.Projection = code;
            RefreshCurrent();
            // Echoes the change on the command line when a document is active.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\n[1E1CS] Çizimin koordinat sistemi: " + code);
        }
    }
}
