/*
 * Builds the section form's controls in code, loads the sections of a chosen sample line group,
 * previews them on a board, and runs the strip and rule operations on the selected stations.
 * Selection flows down a chain: Load lists the alignments, picking one lists its sample line
 * groups, and picking a group clears every per-source store, lists the sampled sources and loads
 * their sections. Loaded sections live in pointFsAll and its sibling lists, indexed by source in
 * listBox1 order and by station in listBox5 order. listBox2 holds the picked surfaces, its first
 * the processing surface and its second the reference. The strip button places stripped points
 * back along the alignment and builds one surface from all of them, while the rule buttons grow
 * profiles station by station and report a summary.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using Entity = Autodesk.Civil.DatabaseServices.Entity;
using _valmeTia.KesitDuzenleme.Civil3D;
using _valmeTia.KesitDuzenleme.Domain;
using _valmeTia.KesitDuzenleme.Geometry;
using _valmeTia.KesitDuzenleme.Rules;

namespace _valmeTia
{
    // The section works form's view and state (its designer half was not in the repository): the plainest layout
    // of the controls that SectionsLengthen's code uses, wired to its handlers, and the few helpers it calls.
    public partial class SectionsLengthen
    {
        private System.ComponentModel.IContainer components = null;
        private ListBox listBox1, listBox2, listBox3, listBox4, listBox5;
        private Button button1, button2, button3, button4, button5, button6, button7, buttonEkle;
        private Panel panel1, panel2, panel3, panel5, panel44;
        private RadioButton radioButton1, radioButton2, radioButton3, radioButton4, radioButton6, radioButton7, radioButton8, radioButton9, radioButton10,
            radioButton14, radioButton15, radioButton16, radioButton20, radioButton21, radioButton22, radioButton23, radioButton24, radioButton25;
        private TextBox textBox2, textBox3, textBox4, textBox6, textBox13, textBox14, textBox20, textBox21, textBox22, textBox23, textBox24,
            textBox25, textBox26, textBox27, textBox29, textBox30;
        private Label label2, label15, _selectionInfoLabelV2;
        private TextBox textBoxSiyirmaKalinligi, textBoxSiyirmaAdi;
        private CheckBox checkBoxSiyirma3d;
        /// <summary>
        /// Their index order is StripMode's order minus one; button3_Click casts the checked index
        /// plus one.
        /// </summary>
        private RadioButton[] siyirmaModlari;
        private DataGridView dataGridView1, dataGridView2;
        private PictureBox pictureBox2;
        private ColorDialog RenkDialog = new ColorDialog();

        // Rule panel (built by InitializeRulePanelV2) and the rule services it runs with.
        private Label _ruleTemplateLabelV2, _ruleSyntaxLabelV2, _ruleCreateNameLabelV2, _ruleStartLabelV2, _ruleStartElevationLabelV2, _ruleActionStatusLabelV2;
        private ComboBox _ruleTemplateComboV2, _ruleStartModeComboV2;
        private Button _applyRuleTemplateButtonV2, _applyRuleToExistingButtonV2, _createRuleSectionButtonV2;
        private TextBox _ruleCreateNameTextBoxV2, _ruleStartElevationTextBoxV2;
        private ToolTip _ruleToolTipV2;
        private KesitKuralParser _kesitKuralParserV2;
        private readonly KesitDurumCozucu _ruleCutFillResolverV2 = new KesitDurumCozucu();
        private readonly KesitKesisimServisi _ruleIntersectionV2 = new KesitKesisimServisi();
        private readonly KesitGeometriAyarlari _ruleGeometrySettingsV2 = new KesitGeometriAyarlari();
        private readonly KesitDeverSaglayici _ruleSuperelevationProviderV2 = new KesitDeverSaglayici();
        private readonly KesitEgimCozucu _ruleSlopeResolverV2 = new KesitEgimCozucu();
        private readonly KesitHedefAdimMotoru _ruleTargetEngineV2 = new KesitHedefAdimMotoru();
        private readonly List<double> _stationValuesV2 = new List<double>();
        private readonly Dictionary<string, int> _syntheticSourceIndicesV2 = new Dictionary<string, int>();

        // The drawing, and the loaded sections: per source (listBox1 order), per station (listBox5 order).
        private Document AcadDoc = Application.DocumentManager.MdiActiveDocument;
        private CivilDocument CivDoc = CivilApplication.ActiveDocument;
        private Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
        private Database db = Application.DocumentManager.MdiActiveDocument.Database;
        private Transaction str;
        /// <summary>
        /// Indexed [source][station]: the outer list follows listBox1's source order, each inner
        /// list follows listBox5's station order.
        /// </summary>
        private List<List<PointF[]>> pointFsAll = new List<List<PointF[]>>();
        /// <summary>
        /// One entry per source of pointFsAll, rebuilt on each RefreshSectionPreviewV2.
        /// </summary>
        private List<PointF[]> PanTempPointFsAll = new List<PointF[]>();
        private List<PointF[]> testF = new List<PointF[]>();
        private List<List<List<double>>> AllSectionVertexesX = new List<List<List<double>>>(), AllSectionVertexesKot = new List<List<List<double>>>(),
            AllSectionKm = new List<List<List<double>>>(), AllSectionMaxKot = new List<List<List<double>>>(), AllSectionMinKot = new List<List<List<double>>>(),
            AllSectionBaseKot = new List<List<List<double>>>();
        private List<List<List<Color>>> AllSectionColors = new List<List<List<Color>>>();
        private double[] miniks;
        private List<string> sectionNames = new List<string>();
        /// <summary>
        /// Two slots, processing then reference, filled by checkOrder; a slot is null when listBox2
        /// holds fewer picks.
        /// </summary>
        private string[] namesAll = new string[2];
        private List<int> sourceIndex = new List<int>();
        private bool bosKesitVar;
        private string txt16 = "Kesit okunamadı:", txt17 = "Kesit noktası okunamadı:";

        // Preview board: scale (textBox4), pan and the zoom direction of button6.
        private Color blackBoardColor = Color.Black;
        /// <summary>
        /// Pixels per drawing unit on the board; zoomFactorReset reloads it from textBox4 and falls
        /// back to 10.
        /// </summary>
        private double kat = 10;
        private int yon = 1;
        /// <summary>
        /// panX and panY hold the committed pan; dragX and dragY the offset of a drag in progress,
        /// added on top until konumKaydet folds it in.
        /// </summary>
        private float panX, panY, dragX, dragY;
        private bool isPanning;
        private System.Drawing.Point lastMousePosition, anlikMousePosition;

        // Stepped-surface pass (BuildSteppedSurface) state.
        private Point3d startYatay;
        private double ratioX, ratioY, difX, difY, yolBasiOfseti, yolSonuOfseti, digBasiOfseti, digSonuOfseti, sensorOfset, uygulananToplamMesafe;
        private double tolerance = 0.0001;
        private int kescrosCounter, segmentIndex;
        private Point3dCollection EGpointCollection = new Point3dCollection();
        private ObjectIdCollection coll3dPolylines = new ObjectIdCollection();
        private ObjectIdCollection brBound = new ObjectIdCollection();
        private string outputText = string.Empty;

        /// <summary>
        /// The controls must exist before the reflection loop runs, so both builders come first;
        /// the loop then names each control field that still has no Name after the field itself.
        /// </summary>
        public SectionsLengthen()
        {
            InitializeComponent();
            InitializeRulePanelV2();
            // Only instance non-public fields are scanned; fields holding null or a non-control
            // fail the pattern and are skipped.
            foreach (var field in typeof(SectionsLengthen).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic))
                if (field.GetValue(this) is Control control && string.IsNullOrEmpty(control.Name)) control.Name = field.Name;
        }

        /// <summary>
        /// Lays out the lists across the top, the mode panels down the left, the board and strip
        /// panel on the right and the rule grids at the bottom, then hooks every handler.
        /// </summary>
        private void InitializeComponent()
        {
            Text = "Kesit İşlemleri";
            ClientSize = new Size(1280, 860);
            listBox3 = AddList("listBox3", 10, 25, 180, 110, "Kesit Güzergahı");
            listBox4 = AddList("listBox4", 200, 25, 180, 110, "Kesit Grubu");
            listBox1 = AddList("listBox1", 390, 25, 180, 110, "Kesitler");
            listBox2 = AddList("listBox2", 580, 25, 180, 110, "İşlem / Referans Yüzeyi");
            listBox5 = AddList("listBox5", 1090, 25, 180, 470, "KM");
            listBox5.SelectionMode = SelectionMode.MultiExtended;
            buttonEkle = AddButton("buttonEkle", 390, 140, "Ekle");
            button1 = AddButton("button1", 580, 140, "Sıralama Değiştir");
            button3 = AddButton("button3", 680, 140, "Sıyırma Yüzeyini Oluştur");
            _selectionInfoLabelV2 = new Label { Name = "_selectionInfoLabelV2", Location = new System.Drawing.Point(1090, 500), Size = new Size(180, 18) };
            Controls.Add(_selectionInfoLabelV2);

            // Extending line (first of listBox2): right slope, right mode, left slope, left mode; target line: right and left slope.
            panel1 = AddRadioPanel("panel1", 10, 175, out radioButton1, "Dever", out radioButton2, "Son segment", out radioButton3, "Elle", textBox23 = new TextBox(), textBox24 = new TextBox());
            panel2 = AddRadioPanel("panel2", 10, 235, out radioButton4, "Hedefe uzat", out radioButton6, "Sabit genişlik", out radioButton7, "Genişlik eşle", textBox25 = new TextBox(), null);
            panel3 = AddRadioPanel("panel3", 10, 295, out radioButton22, "Dever", out radioButton25, "İlk segment", out radioButton24, "Elle", textBox20 = new TextBox(), textBox21 = new TextBox());
            Panel leftMode = AddRadioPanel("panelSolMod", 10, 355, out radioButton20, "Hedefe uzat", out radioButton21, "Sabit genişlik", out radioButton23, "Genişlik eşle", textBox22 = new TextBox(), null);
            Panel targetRight = AddRadioPanel("panelHedefSag", 10, 415, out radioButton8, "Dever", out radioButton9, "Son segment", out radioButton10, "Elle", textBox29 = new TextBox(), textBox30 = new TextBox());
            panel5 = AddRadioPanel("panel5", 10, 475, out radioButton14, "Dever", out radioButton15, "İlk segment", out radioButton16, "Elle", textBox26 = new TextBox(), textBox27 = new TextBox());
            foreach (Panel p in new[] { panel1, panel2, panel3, panel5 }) p.Enabled = false;
            textBox20.Text = textBox21.Text = textBox23.Text = textBox24.Text = textBox26.Text = textBox27.Text = textBox29.Text = textBox30.Text = "0.02";
            textBox22.Text = textBox25.Text = "1";

            button5 = AddButton("button5", 10, 540, "Uygula");
            button4 = AddButton("button4", 110, 540, "Geçiş");
            button2 = AddButton("button2", 210, 540, "Kademe Yüzeyi");
            button6 = AddButton("button6", 310, 540, "Zemin Rengi");
            button7 = AddButton("button7", 410, 540, "Görünümü Sıfırla");
            button2.Enabled = false;
            textBox2 = AddText("textBox2", 10, 580, "Min. aralık", "0.5");
            textBox3 = AddText("textBox3", 130, 580, "Maks. eğim %", "50");
            textBox6 = AddText("textBox6", 250, 580, "Toplam mesafe", "0");
            textBox4 = AddText("textBox4", 370, 580, "Ölçek", "10");

            pictureBox2 = new PictureBox { Name = "pictureBox2", Location = new System.Drawing.Point(560, 175), Size = new Size(520, 330), BackColor = Color.Black };
            Controls.Add(pictureBox2);
            panel44 = new Panel { Name = "panel44", Location = new System.Drawing.Point(10, 620), Size = new Size(1260, 230), BorderStyle = BorderStyle.FixedSingle };
            label15 = new Label { Name = "label15", Text = "SOL:" };
            label2 = new Label { Name = "label2", Text = "SAĞ:" };
            textBox13 = new TextBox { Name = "textBox13" };
            textBox14 = new TextBox { Name = "textBox14" };
            dataGridView1 = new DataGridView { Name = "dataGridView1" };
            dataGridView2 = new DataGridView { Name = "dataGridView2" };
            panel44.Controls.AddRange(new Control[] { label15, label2, textBox13, textBox14, dataGridView1, dataGridView2 });
            Controls.Add(panel44);

            // Strip (sıyırma) panel: listBox2's first surface is stripped (A), its second is the reference (R); the modes are StripMode's order.
            var panelSiyirma = new Panel { Name = "panelSiyirma", Location = new System.Drawing.Point(560, 515), Size = new Size(520, 100), BorderStyle = BorderStyle.FixedSingle };
            siyirmaModlari = new[] { "Kesitin Tamamında Sıyırma Uygula", "Sadece Dolguda Sıyırma Uygula", "Sadece Yarmada Sıyırma Uygula", "Referans Yüzeyi Sınırlarıyla Uygula" }
                .Select((t, i) => new RadioButton { Name = "radioButtonSiyirma" + (i + 1), Text = t, Checked = i == 0, Location = new System.Drawing.Point(4 + i % 2 * 255, 4 + i / 2 * 22), AutoSize = true }).ToArray();
            panelSiyirma.Controls.AddRange(siyirmaModlari);
            panelSiyirma.Controls.Add(new Label { Text = "Sıyırma Kalınlığı:", Location = new System.Drawing.Point(4, 52), AutoSize = true });
            panelSiyirma.Controls.Add(textBoxSiyirmaKalinligi = new TextBox { Name = "textBoxSiyirmaKalinligi", Location = new System.Drawing.Point(120, 49), Size = new Size(60, 20), Text = "0" });
            panelSiyirma.Controls.Add(new Label { Text = "Sıyırma Yüzeyi Adı:", Location = new System.Drawing.Point(200, 52), AutoSize = true });
            panelSiyirma.Controls.Add(textBoxSiyirmaAdi = new TextBox { Name = "textBoxSiyirmaAdi", Location = new System.Drawing.Point(330, 49), Size = new Size(180, 20), Text = "SIYIRMA-YÜZEYİ-" });
            panelSiyirma.Controls.Add(checkBoxSiyirma3d = new CheckBox { Name = "checkBoxSiyirma3d", Text = "Kesitten 3dPolyler Üretilsin", Location = new System.Drawing.Point(4, 74), AutoSize = true });
            Controls.Add(panelSiyirma);

            listBox3.SelectedIndexChanged += listBox3_SelectedIndexChanged;
            listBox4.SelectedIndexChanged += listBox4_SelectedIndexChanged;
            listBox5.SelectedIndexChanged += (s, e) => { UpdateSelectionInfoV2(); RefreshSectionPreviewV2(GetActiveSectionIndexV2()); };
            listBox1.MouseDoubleClick += listBox1_MouseDoubleClick;
            buttonEkle.Click += (s, e) => { if (listBox1.SelectedItem != null) { var content = new ContentContext { Content1 = new List<string>() }; ekleControl(ref content); } };
            button2.Click += (s, e) => BuildSteppedSurface();
            button1.Click += (s, e) => { if (listBox2.Items.Count == 2) { listBox2.Items.Add(listBox2.Items[0]); listBox2.Items.RemoveAt(0); checkOrder(); } };
            button3.Click += button3_Click;
            button4.Click += button4_Click;
            button5.Click += button5_Click;
            button6.Click += button6_Click;
            button7.Click += button7_Click;
            textBox4.TextChanged += textBox4_TextChanged;
            textBox20.Leave += textBox20_Leave;
            textBox23.Leave += textBox23_Leave;
            textBox26.Leave += textBox26_Leave;
            textBox27.Leave += textBox27_Leave;
            textBox29.Leave += textBox29_Leave;
            textBox30.Leave += textBox30_Leave;
            pictureBox2.MouseDown += pictureBox2_MouseDown;
            pictureBox2.MouseMove += pictureBox2_MouseMove;
            pictureBox2.MouseUp += pictureBox2_MouseUp;
            pictureBox2.MouseDoubleClick += pictureBox2_MouseDoubleClick;
            Load += SectionsLengthen_Load;
        }

        /// <summary>
        /// Strips A by the thickness where the mode says (against R) at the selected stations, puts the stripped points
        /// back at their stations and offsets along the alignment (3D polylines when asked) and builds the strip TIN.
        /// </summary>
        private void button3_Click(object sender, EventArgs e)
        {
            // a is the surface to strip and r the reference, both as source indices.
            int a = GetProcessingSourceIndexV2(), r = GetReferenceSourceIndexV2();
            // The checked radio's index plus one gives the StripMode value, so the first choice is
            // 1; with none checked FindIndex gives -1 and the cast 0.
            var mode = (StripMode)(Array.FindIndex(siyirmaModlari, m => m.Checked) + 1);
            double thickness = Convert.ToDouble(textBoxSiyirmaKalinligi.Text);
            // A time suffix such as 140509 keeps names from successive runs apart.
            string name = textBoxSiyirmaAdi.Text + DateTime.Now.ToString("HHmmss");
            // Collects the stripped points of every station for the single surface built at the
            // end.
            var all = new Point3dCollection();
            // The document is locked before the transaction so the drawing can be written from a
            // form event.
            using (AcadDoc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var alignment = (Alignment)tr.GetObject(getGuzergahId(), OpenMode.ForRead);
                var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                foreach (int section in GetOperationSectionIndicesV2(true))
                {
                    // Turns one source's section at this station into offset/elevation points; the
                    // null-conditional gives null when no profile can be built.
                    Func<int, List<Section2DPoint>> read = i => BuildProfileFromPointFsV2(i, section)?.Noktalar.Select(p => new Section2DPoint { Offset = p.Offset, Z = p.Elevation }).ToList();
                    var aPts = read(a);
                    var line = new Point3dCollection();
                    // Analyze finds the strip regions of A against R under the mode, and
                    // BuildStripPolyline turns A and those regions into the stripped line using
                    // the thickness.
                    foreach (var p in SectionStripEngine.BuildStripPolyline(aPts, SectionStripEngine.Analyze(aPts, read(r), mode).Regions, thickness, 0, 0).Points)
                    {
                        double x = 0, y = 0;
                        // PointLocation maps (station, offset) to plan X/Y on the alignment; the
                        // stripped elevation becomes Z.
                        alignment.PointLocation(GetStationValueV2(section), p.Offset, ref x, ref y);
                        line.Add(new Point3d(x, y, p.Z));
                        // Each point feeds both this station's line and the surface-wide
                        // collection.
                        all.Add(new Point3d(x, y, p.Z));
                    }
                    // A 3D polyline needs two vertices, so shorter lines, like every line when the
                    // box is unchecked, only feed the surface.
                    if (!checkBoxSiyirma3d.Checked || line.Count < 2) continue;
                    var polyline = new Polyline3d(Poly3dType.SimplePoly, line, false);
                    space.AppendEntity(polyline);
                    tr.AddNewlyCreatedDBObject(polyline, true);
                }
                // The message appears only for a non-null surface id; the transaction commits
                // either way, keeping any polylines added.
                if (!SectionStripEngine.CreateStripSurface(tr, CivDoc, db, name, all).IsNull) ed.WriteMessage("\nSıyırma Yüzeyi Oluşturuldu: " + name + "\n");
                tr.Commit();
            }
        }

        /// <summary>
        /// The caption goes 18 pixels above the list, so callers pass the list's own top; y 25 puts
        /// the caption at 7.
        /// </summary>
        private ListBox AddList(string name, int x, int y, int w, int h, string caption)
        {
            Controls.Add(new Label { Text = caption, Location = new System.Drawing.Point(x, y - 18), AutoSize = true });
            var box = new ListBox { Name = name, Location = new System.Drawing.Point(x, y), Size = new Size(w, h) };
            Controls.Add(box);
            return box;
        }

        private Button AddButton(string name, int x, int y, string text)
        {
            var button = new Button { Name = name, Location = new System.Drawing.Point(x, y), Size = new Size(95, 28), Text = text };
            Controls.Add(button);
            return button;
        }

        /// <summary>
        /// Caption at y, the box 16 pixels below it.
        /// </summary>
        private TextBox AddText(string name, int x, int y, string caption, string value)
        {
            Controls.Add(new Label { Text = caption, Location = new System.Drawing.Point(x, y), AutoSize = true });
            var box = new TextBox { Name = name, Location = new System.Drawing.Point(x, y + 16), Size = new Size(110, 20), Text = value };
            Controls.Add(box);
            return box;
        }

        /// <summary>One exclusive choice of three (the first checked), with up to two value boxes.</summary>
        private Panel AddRadioPanel(string name, int x, int y, out RadioButton a, string ta, out RadioButton b, string tb, out RadioButton c, string tc, TextBox v1, TextBox v2)
        {
            var panel = new Panel { Name = name, Location = new System.Drawing.Point(x, y), Size = new Size(540, 56), BorderStyle = BorderStyle.FixedSingle };
            // Only the first button starts checked; as siblings in one panel the three are
            // mutually exclusive.
            a = new RadioButton { Text = ta, Location = new System.Drawing.Point(4, 4), AutoSize = true, Checked = true };
            b = new RadioButton { Text = tb, Location = new System.Drawing.Point(130, 4), AutoSize = true };
            c = new RadioButton { Text = tc, Location = new System.Drawing.Point(260, 4), AutoSize = true };
            panel.Controls.AddRange(new Control[] { a, b, c });
            // Value boxes sit left to right 110 pixels apart from x 4; a null box takes no slot,
            // so a lone box lands at 4.
            int vx = 4;
            foreach (TextBox v in new[] { v1, v2 })
            {
                if (v == null) continue;
                v.Location = new System.Drawing.Point(vx, 28);
                v.Size = new Size(100, 20);
                panel.Controls.Add(v);
                vx += 110;
            }
            Controls.Add(panel);
            return panel;
        }

        /// <summary>
        /// Lists alignment names in GetAlignmentIds order, which getGuzergahId relies on when it
        /// indexes by listBox3's selection.
        /// </summary>
        private void SectionsLengthen_Load(object sender, EventArgs e)
        {
            listBox3.Items.Clear();
            using (AcadDoc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in CivDoc.GetAlignmentIds())
                    listBox3.Items.Add(((Alignment)tr.GetObject(id, OpenMode.ForRead)).Name);
                tr.Commit();
            }
            if (listBox3.Items.Count == 0) ed.WriteMessage("\nHiç Güzergah Bulunamadı\n");
        }

        private void listBox3_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Cleared before the guard, so losing the alignment selection leaves no stale groups.
            listBox4.Items.Clear();
            if (listBox3.SelectedIndex < 0) return;
            using (AcadDoc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var alignment = (Alignment)tr.GetObject(getGuzergahId(), OpenMode.ForRead);
                // Groups are listed in GetSampleLineGroupIds order; listBox4_SelectedIndexChanged
                // indexes that same collection with listBox4's selection.
                foreach (ObjectId id in alignment.GetSampleLineGroupIds())
                    listBox4.Items.Add(((SampleLineGroup)tr.GetObject(id, OpenMode.ForRead)).Name);
                tr.Commit();
            }
        }

        /// <summary>A sample line group chosen: its sampled surfaces become the section list and every section is loaded.</summary>
        private void listBox4_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (listBox4.SelectedIndex < 0) return;
            // Every per-source store is emptied before reloading, so source and station indices
            // start fresh for the new group.
            foreach (var list in new[] { AllSectionVertexesX, AllSectionVertexesKot, AllSectionKm, AllSectionMaxKot, AllSectionMinKot, AllSectionBaseKot }) list.Clear();
            AllSectionColors.Clear();
            pointFsAll.Clear();
            sectionNames.Clear();
            sourceIndex.Clear();
            listBox1.Items.Clear();
            listBox2.Items.Clear();
            listBox5.Items.Clear();
            listBox1.Enabled = true;
            ResetRuleExecutionStateV2();
            using (AcadDoc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var alignment = (Alignment)tr.GetObject(getGuzergahId(), OpenMode.ForRead);
                var group = (SampleLineGroup)tr.GetObject(alignment.GetSampleLineGroupIds()[listBox4.SelectedIndex], OpenMode.ForRead);
                // Only sampled sources are named, so sectionNames and listBox1 follow the order of
                // the group's sampled sources.
                foreach (SectionSource source in group.GetSectionSources())
                    if (source.IsSampled) sectionNames.Add(((Entity)tr.GetObject(source.SourceId, OpenMode.ForRead)).Name);
                tr.Commit();
            }
            listBox1.Items.AddRange(sectionNames.ToArray());
            // Sections load after the transaction commits and after listBox1 is filled.
            kesitleriYukle();
            RefreshSectionPreviewV2(GetActiveSectionIndexV2());
        }

        /// <summary>
        /// Needs a selection in listBox3, whose order mirrors GetAlignmentIds.
        /// </summary>
        private ObjectId getGuzergahId() => CivDoc.GetAlignmentIds()[listBox3.SelectedIndex];

        /// <summary>The stations (listBox5 indices) an operation works on: the selected ones.</summary>
        private List<int> GetOperationSectionIndicesV2(bool selectedOnly)
            => selectedOnly ? listBox5.SelectedIndices.Cast<int>().OrderBy(i => i).ToList() : Enumerable.Range(0, listBox5.Items.Count).ToList();

        /// <summary>The station shown on the board: the first selected one, else the first.</summary>
        private int GetActiveSectionIndexV2()
            => listBox5.SelectedIndices.Count > 0 ? listBox5.SelectedIndices.Cast<int>().Min() : (listBox5.Items.Count > 0 ? 0 : -1);

        /// <summary>
        /// Shows, for example, "3 / 40 KM seçili" when three of forty stations are selected.
        /// </summary>
        private void UpdateSelectionInfoV2()
        {
            _selectionInfoLabelV2.Text = listBox5.SelectedIndices.Count + " / " + listBox5.Items.Count + " KM seçili";
        }

        /// <summary>Draws every source's section at the station on the board (scaled by kat, panned) and keeps the drawn lines.</summary>
        private void RefreshSectionPreviewV2(int sectionIndex)
        {
            tahtayiSil();
            PanTempPointFsAll.Clear();
            if (sectionIndex < 0) return;
            // Origin at the board's horizontal centre and three quarters down, shifted by
            // committed and in-progress pan; on the 520×330 board with no pan that is (260,
            // 247.5).
            float ox = pictureBox2.Width / 2f + panX + dragX, oy = pictureBox2.Height * 0.75f + panY + dragY;
            for (int s = 0; s < pointFsAll.Count; s++)
            {
                // A source with fewer stations gets a single NaN point instead of an index error,
                // so the board still keeps one entry per source.
                PointF[] section = sectionIndex < pointFsAll[s].Count ? pointFsAll[s][sectionIndex] : new[] { new PointF(float.NaN, float.NaN) };
                // Each point is scaled by kat and moved to the origin; with kat 10 and no pan, (3,
                // -1.5) draws at (290, 232.5).
                PointF[] drawn = section.Select(p => new PointF(ox + p.X * (float)kat, oy + p.Y * (float)kat)).ToArray();
                PanTempPointFsAll.Add(drawn);
                // Uses the source's first stored colour, white when none is stored.
                DrawSampleContent(drawn, AllSectionColors.Count > s && AllSectionColors[s].Count > 0 && AllSectionColors[s][0].Count > 0 ? AllSectionColors[s][0][0] : Color.White);
            }
        }

        /// <summary>
        /// Sets rather than adds the drag offset, so repeated calls during one drag replace each
        /// other.
        /// </summary>
        private void rePan(int deltaX, int deltaY)
        {
            dragX = deltaX;
            dragY = deltaY;
            RefreshSectionPreviewV2(GetActiveSectionIndexV2());
        }

        /// <summary>
        /// Folds a finished drag into the committed pan and clears it; pan 10 plus a drag of 25
        /// leaves pan 35.
        /// </summary>
        private void konumKaydet(int deltaX, int deltaY)
        {
            panX += deltaX;
            panY += deltaY;
            dragX = dragY = 0;
            RefreshSectionPreviewV2(GetActiveSectionIndexV2());
        }

        /// <summary>
        /// Clears all pan, resets the zoom direction and re-reads the scale, taking 10 when the
        /// text doesn't parse; it doesn't redraw.
        /// </summary>
        private void zoomFactorReset()
        {
            panX = panY = dragX = dragY = 0;
            yon = 1;
            if (!double.TryParse(textBox4.Text, out kat)) kat = 10;
        }

        /// <summary>The alignment's outside lane cross slopes (left, right) at the station on the board, as rise per outward unit.</summary>
        private (double, double) deverCheck()
        {
            // Uses the board's station; with nothing loaded Max turns -1 into index 0.
            double station = GetStationValueV2(Math.Max(0, GetActiveSectionIndexV2()));
            // A missing superelevation value is read as 0; LLO fills the first item and RLO the
            // second.
            return (_ruleSuperelevationProviderV2.Resolve(getGuzergahId(), station, "LLO", false) ?? 0,
                    _ruleSuperelevationProviderV2.Resolve(getGuzergahId(), station, "RLO", false) ?? 0);
        }

        /// <summary>The listBox1 indices and names of the two picked surfaces (processing, reference).</summary>
        private List<(int Index, string Item)> checkOrder()
        {
            // Each pick maps to its listBox1 index by item equality; an item absent from listBox1
            // gives -1.
            var picked = listBox2.Items.Cast<object>().Select(o => (listBox1.Items.IndexOf(o), o.ToString())).ToList();
            // sourceIndex is replaced by a new list, so code holding the old list keeps the old
            // indices.
            sourceIndex = picked.Select(p => p.Item1).ToList();
            // Fills namesAll in pick order, setting unpicked slots to null; a third pick has no
            // slot.
            for (int i = 0; i < namesAll.Length; i++) namesAll[i] = i < picked.Count ? picked[i].Item2 : null;
            return picked;
        }

        /// <summary>
        /// Packs the right-side inputs into an IntersectionContext and returns
        /// FindRightIntersections' points and success flag.
        /// </summary>
        private (Point3dCollection result, bool successFlag) NoRightIntersection(Polyline3d plA, Polyline3d plB, Line uzatma, Point3d sagdaSonNoktaB,
            Point3d ePointB, Point3d uzatmaEnd, double tolerans, Line altCizgi, double toleransKat10)
        {
            var context = new IntersectionContext { plA = plA, plB = plB, UzatmaLineRightB = uzatma, SagdaSonNoktaB = sagdaSonNoktaB, EPointB = ePointB, tolerans = tolerans, toleransKat10 = toleransKat10 };
            return FindRightIntersections(ref context);
        }

        /// <summary>
        /// Left-side counterpart, returning FindLeftIntersections' points and success flag.
        /// </summary>
        private (Point3dCollection result, bool successFlag) NoLeftIntersection(Polyline3d plA, Polyline3d plB, Line uzatma, Point3d soldaSonNoktaB,
            Point3d basPointB, Point3d uzatmaStart, double tolerans, Line altCizgi, double toleransKat10)
        {
            var context = new IntersectionContext { plA = plA, plB = plB, UzatmaLineLeftB = uzatma, SoldaSonNoktaB = soldaSonNoktaB, BasPointB = basPointB, tolerans = tolerans, toleransKat10 = toleransKat10 };
            return FindLeftIntersections(ref context);
        }

        /// <summary>Extends section A along its end segments out to section B's first and last offsets (where B reaches further).</summary>
        private void LengthenWithFixedOffsets(int sourceIndexA, int sectionIndex, Point3dCollection dotsA, Polyline3d plA, Polyline3d plB, Point3d bsPointB, Point3d ePointB)
        {
            var points = dotsA.Cast<Point3d>().ToList();
            // An end segment needs two points; shorter sections are left as they are.
            if (points.Count < 2) return;
            // Extends the line through inner and end out to offset x; a vertical end segment keeps
            // end's elevation. Inner (1, 2), end (3, 3), x 7: slope 0.5, so y is 3 + 0.5·4 = 5.
            Func<Point3d, Point3d, double, Point3d> along = (inner, end, x) =>
                end.X == inner.X ? new Point3d(x, end.Y, 0) : new Point3d(x, end.Y + (end.Y - inner.Y) / (end.X - inner.X) * (x - end.X), 0);
            // A side grows only where B reaches further than A; an A already as wide is unchanged
            // there.
            if (bsPointB.X < points[0].X) points.Insert(0, along(points[1], points[0], bsPointB.X));
            if (ePointB.X > points[points.Count - 1].X) points.Add(along(points[points.Count - 2], points[points.Count - 1], ePointB.X));
            // Converted to PointF and passed through ChckRemoveSames before storing.
            PointF[] lengthened = ChckRemoveSames(points.Select(p => new PointF((float)p.X, (float)p.Y)).ToArray());
            // The stored section and this source's board entry get the same array.
            pointFsAll[sourceIndexA][sectionIndex] = lengthened;
            PanTempPointFsAll[sourceIndexA] = lengthened;
        }

        /// <summary>The tread of one step: level with the piece's start, out to one increment (difX, difY) short of its end.</summary>
        private List<Point3d> artir(Point3d start, double offsetFark)
        {
            var points = new List<Point3d>();
            // A tread is added only when the piece is longer than one increment; difX 0.3 and difY
            // 0.4 give 0.5, so offsetFark 0.5 or less adds nothing.
            if (offsetFark > Math.Sqrt(difX * difX + difY * difY))
                points.Add(new Point3d(start.X + ratioX * offsetFark - difX, start.Y + ratioY * offsetFark - difY, start.Z));
            return points;
        }

        private void outerString(string text)
        {
            // Writes only non-empty text, framed by new lines.
            if (!string.IsNullOrEmpty(text)) ed.WriteMessage("\n" + text + "\n");
        }

        private void applyRuleToExistingButtonV2_Click(object sender, EventArgs e)
        {
            // Rules here read and write the processing source's own sections; nothing runs without
            // a processing surface.
            int processing = GetProcessingSourceIndexV2();
            if (processing < 0)
            {
                SetRuleActionStatusV2("Önce işlem yüzeyini seçin.");
                return;
            }
            var summary = new RuleApplySummaryV2();
            // A profile is rebuilt from the stored points for each selected station.
            foreach (int section in GetOperationSectionIndicesV2(true))
                ApplyRulesToSectionV2(summary, processing, processing, section, BuildProfileFromPointFsV2(processing, section));
            RefreshSectionPreviewV2(GetActiveSectionIndexV2());
            ShowRuleApplySummaryV2("İşlem Kesitine Uygula", summary);
        }

        private void createRuleSectionButtonV2_Click(object sender, EventArgs e)
        {
            var summary = new RuleApplySummaryV2();
            try
            {
                // A failure to set up the target source ends the whole run as one error through
                // the outer InvalidOperationException catch.
                int target = EnsureSyntheticSourceV2(_ruleCreateNameTextBoxV2.Text);
                foreach (int section in GetOperationSectionIndicesV2(true))
                {
                    // Each station has its own try, so one failed station is logged and the rest
                    // still run.
                    try
                    {
                        double center = ResolveNewSectionCenterElevationV2(section, GetProcessingSourceIndexV2(), GetReferenceSourceIndexV2());
                        var profile = new KesitProfilModeli { Station = GetStationValueV2(section), SourceIndex = target, IsSynthetic = true };
                        // The new section starts as a single point at offset 0 and the resolved
                        // centre elevation, which the rules then grow outward.
                        profile.Noktalar.Add(new KesitNoktasi(0.0, center));
                        EnsureRenderBaseForStationV2(section, center);
                        ApplyRulesToSectionV2(summary, GetProcessingSourceIndexV2(), target, section, profile);
                    }
                    catch (Exception ex)
                    {
                        summary.ErrorCount++;
                        summary.Errors.Add(GetStationCaptionV2(section) + ": " + ex.Message);
                    }
                }
            }
            catch (InvalidOperationException ex)
            {
                summary.ErrorCount++;
                summary.Errors.Add(ex.Message);
            }
            RefreshSectionPreviewV2(GetActiveSectionIndexV2());
            ShowRuleApplySummaryV2("Kesit Oluştur", summary);
        }

        /// <summary>
        /// Runs the SOL (textBox13) and SAĞ (textBox14) rules on the profile, each step growing it outward from its end on
        /// that side, and writes it to the target source; a station with a failed step keeps its old section.
        /// </summary>
        private void ApplyRulesToSectionV2(RuleApplySummaryV2 summary, int processing, int target, int section, KesitProfilModeli profile)
        {
            string caption = GetStationCaptionV2(section);
            // A null or empty profile counts as one error and nothing is written.
            if (profile == null || profile.Noktalar.Count == 0)
            {
                summary.ErrorCount++;
                summary.Errors.Add(caption + ": kesit boş");
                return;
            }
            int reference = GetReferenceSourceIndexV2();
            double station = GetStationValueV2(section);
            var failures = new List<string>();
            try
            {
                // SOL runs before SAĞ; an empty rule box skips that side.
                foreach (var rule in new[] { (KesitTaraf.Sol, textBox13.Text), (KesitTaraf.Sag, textBox14.Text) })
                {
                    if (string.IsNullOrWhiteSpace(rule.Item2)) continue;
                    // The closures capture side, station and profile; profile is shared, so SAĞ
                    // steps see any points SOL added.
                    KesitTaraf side = rule.Item1;
                    var context = new KesitKuralCalismaBaglami
                    {
                        KosulBaglamiSaglayici = () => BuildConditionContextV2(profile, section, side, target, reference),
                        IslemCalistir = operation =>
                        {
                            // Slope tokens are resolved with superelevation lookups at this
                            // station where needed.
                            KesitEgimCozumu slope = _ruleSlopeResolverV2.Resolve(operation.Egim, token => ResolveSuperelevationNullableV2(station, token), _ruleGeometrySettingsV2.VerticalEpsilon);
                            // Each step starts from the profile's current outer point on that
                            // side: last for SAĞ, first for SOL.
                            KesitNoktasi end = side == KesitTaraf.Sag ? profile.Noktalar[profile.Noktalar.Count - 1] : profile.Noktalar[0];
                            KesitHedefCozumu hit = _ruleTargetEngineV2.Resolve(end, slope, operation.Hedef, BuildTargetContextV2(section, side, target, reference));
                            // A step with no target fails with the target's token and leaves the
                            // profile as it was.
                            if (hit == null) return new KesitKuralAdimSonucu { Basarili = false, Mesaj = "Hedef bulunamadı: " + operation.Hedef.Token };
                            // The hit goes on that side's end, so the next step starts from it.
                            if (side == KesitTaraf.Sag) profile.Noktalar.Add(hit.HedefNokta); else profile.Noktalar.Insert(0, hit.HedefNokta);
                            return new KesitKuralAdimSonucu { Mesaj = hit.Aciklama };
                        }
                    };
                    // Only failed step results are kept, each as its path plus message.
                    failures.AddRange(new KesitKuralCalistirici().Execute(_kesitKuralParserV2.Parse(rule.Item2), context)
                        .Where(r => !r.Basarili).Select(r => r.Yol + " " + r.Mesaj));
                }
            }
            catch (Exception ex)
            {
                // Any exception, from parsing or a step, becomes one failure for this station.
                failures.Add(ex.Message);
            }
            // Any failure skips the write, so the target keeps its previous section here; points
            // already added to profile are not written.
            if (failures.Count > 0)
            {
                summary.ErrorCount++;
                summary.Errors.Add(caption + ": " + string.Join("; ", failures));
                return;
            }
            // Only a fully successful station is written and counted.
            WriteProfileToSourceV2(target, section, profile);
            summary.SuccessCount++;
        }
    }
}
