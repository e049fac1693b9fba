/*
 * A Windows Forms dialog running inside Civil 3D that ties alignments, surfaces and COGO points
 * together. On load it fills listBox3 with alignments through DeverEditoru and listBox1 with
 * surfaces, and reads three tolerances from text boxes. It also sets up dataGridView1 as a grid of
 * station rows and offset columns, and dataGridView2 as a point table. FillDesignFromSurface
 * samples the chosen surface along the chosen alignment at each grid station and column offset.
 * NoktaGurupla turns every COGO point into a station, offset and elevation against the same
 * alignment, and sur clusters those results by station. The selection in listBox3 feeds
 * getGuzergahId for every alignment lookup, and usedRows tells the grid code how many header rows
 * sit above the data rows.
 */
using Autodesk.Civil;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.Settings;
using System.Windows.Forms;
using Autodesk.AutoCAD.Runtime;

using Autodesk.AutoCAD.ApplicationServices;
namespace _valmeTia
{
    public partial class KesitRolevesindenNoktaUret : Form
    {
        /// <summary>
        /// Alignment ids, objects and style ids; on load these are replaced by the lists built by
        /// DeverEditoru.Guzergahloader.
        /// </summary>
        public List<ObjectId> Tum_AlignmentID_list = new List<ObjectId>();
        public List<Alignment> Tum_Alignment_list = new List<Alignment>();
        public List<ObjectId> Tum_AlignmentStyleID_list = new List<ObjectId>();
        public List<Alignment> ActiveAlignment = new List<Alignment>();
        public List<string> Tum_AlignmentName_list = new List<string>();
        public List<object> Tum_AlignmentObject_list = new List<object>();
        public List<string> Tum_AlignmentType_list = new List<string>();
        public List<AlignmentStyle> Tum_AlignmentStyle_list = new List<AlignmentStyle>();
        public List<AlignmentLabelSetStyle> Tum_AlignmentLabelSet_list = new List<AlignmentLabelSetStyle>();
        /// <summary>
        /// str and strCOGO are assigned inside using statements in getGuzergahId and NoktaGurupla,
        /// so after those calls they refer to transactions that have already been disposed.
        /// </summary>
        public Transaction str;
        public Transaction strCOGO;
        List<Profile> ProfileList = new List<Profile>();
        private Profile ActiveProfile;
        private ObjectId oProfileId;
        List<ProfileTangent> Tangents = new List<ProfileTangent>();
        List<ProfileStyle> ProfileStyleList = new List<ProfileStyle>();
        List<ProfileLabelSetStyle> ProfileLabelSetList = new List<ProfileLabelSetStyle>();
        public string traveller7 { get; set; } = null;
        public string travelleR1 { get; set; } = null;
        public string travelleR2 { get; set; } = null;
        public string travelleR3 { get; set; } = null;
        public string travelleR4 { get; set; } = null;
        List<string> F1 { get; set; }

        public string[] noktaDef;
        public bool fileStatus = false;
        /// <summary>
        /// The four method labels added on load; every combo cell in row 1 of dataGridView1 uses
        /// this list as its DataSource, with index 0 as the default value.
        /// </summary>
        private List<string> StringList = new List<string>();
        /// <summary>
        /// Seeded on load with a single zero offset, kept as both a string and a double.
        /// </summary>
        private List<string> StringOfsetler = new List<string>();
        private List<double> doubleOfsetler = new List<double>();

        /// <summary>
        /// FillDesignFromSurface reads ofsetlerAll[col - 1] for each offset column, so it needs at
        /// least as many entries as dataGridView1 has offset columns.
        /// </summary>
        private List<double> kmlerAll = new List<double>();
        private List<double> ofsetlerAll = new List<double>();
        private bool simpleTableMode = false;

        private List<int> kmRaporTabloIndexs = new List<int>();
        private List<int> kmIndexs = new List<int>();

        private List<double> kmNoktaTablosuAlimdan = new List<double>();
        private List<double> ofsetNoktaTablosuAlimdan = new List<double>();
        private List<double> kotNoktaTablosuAlimdan = new List<double>();
        private List<double> kmNoktaTablosuTAMKM = new List<double>();

        private List<int> ofsetIndexs = new List<int>();
        /// <summary>
        /// Number of header rows above the first data row in dataGridView1: 2 in normal mode
        /// (offset row, then method row) and 0 in simple mode.
        /// </summary>
        private int usedRows = 2;
        private int columnIndexForProjectValues = 1;
        private int columnIndexForTargetValue = 3;
        private int sourceMode = 1; //NOKTA TABLOSU
        /// <summary>
        /// Parsed from textBox9, textBox10 and textBox1 when the form loads.
        /// </summary>
        private double kmTolerance = 0;
        private double ofsetTolerance = 0;
        private double kotTolerance = 0;
        private double startKilometre = 0;
        private double endKilometre = 0;
        /// <summary>
        /// Start and end stations of the alignment most recently passed to setRange.
        /// </summary>
        private double secilenGZstartKm = 0;
        private double secilenGZendKm = 0;

        private int designSourceMode = 0; //MEVCUTZEMİN
        private List<ObjectId> surfaceIds = new List<ObjectId>();
        private ObjectId designSurfaceId = ObjectId.Null;
        private ObjectId existingSurfaceId = ObjectId.Null;
        private bool runGO = false;
        private bool interpolButonu = false;
        private Alignment ActiveGuzergah = null;
        ObjectId ObjectsID;
        TinSurface surface;
        TinVolumeSurface volumeSurface;
        uint[] pointNumbers;
        public List<ObjectId> Tum_SurfaceID_list = new List<ObjectId>();
        public List<string> Tum_SurfaceName_list = new List<string>();
        public List<object> Tum_SurfaceObject_list = new List<object>();
        public List<string> Tum_SurfaceType_list = new List<string>();
        public List<TinVolumeSurface> Tum_TinVolumeSurface_list = new List<TinVolumeSurface>();
        public List<TinSurface> Tum_TinSurface_list = new List<TinSurface>();
        /// <summary>
        /// Number of decimal places used to round elevations sampled from a surface.
        /// </summary>
        public int prz = 5;
        Alignment alRead;
        double startKM = 0;
        double endKM = 0;
        private double AlignmentLength;

        private string contentTextBox7 = "";
        private string contentTextBox8 = "";

        /// <summary>
        /// These are captured when the form is constructed, so they stay bound to the document and
        /// database that were active at that moment.
        /// </summary>
        Autodesk.Civil.ApplicationServices.CivilDocument CivDoc = CivilApplication.ActiveDocument;
        Autodesk.AutoCAD.ApplicationServices.Document AcadDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        Autodesk.AutoCAD.EditorInput.Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
        Autodesk.AutoCAD.DatabaseServices.Database db = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase;

        /// <summary>
        /// Parallel lists filled by NoktaGurupla, holding one entry per COGO point at the same
        /// index; each call clears them first.
        /// </summary>
        private List<ObjectId> listCogoId = new List<ObjectId>();
        private List<double> listKm = new List<double>();
        private List<double> listOfset = new List<double>();
        private List<double> listKot = new List<double>();
        private List<uint> listNumber = new List<uint>();

        private int columAdd = 0;

        private double egim = 0;
        private int egimStyle = 0;

        private int critikStationNumber = 0;
        private int gzrghNo = 0;
        private List<double> deverlerSAG = new List<double>();
        private List<double> deverlerSOL = new List<double>();

        private int kolon = 4;

        public KesitRolevesindenNoktaUret()
        {
            InitializeComponent();
        }
        /// <summary>
        /// The first block runs before Guzergahloader fills listBox3, so it only has an effect if
        /// listBox3 already holds a selection at that point.
        /// </summary>
        private void KesitRolevesindenNoktaUret_Load(object sender, EventArgs e)
        {
            setTexts();

            if (listBox3.SelectedItems.Count > 0)
            {
                listBox3.SelectedIndex = 0;
                ObjectId gzId = getGuzergahId();
                setRange(gzId);
            }

            DeverEditoru currentNesneGuzergah = new DeverEditoru();
            currentNesneGuzergah.NoAlignment = "NoAlignment";
            currentNesneGuzergah.listBoxGeneral = listBox3;
            currentNesneGuzergah.Guzergahloader(currentNesneGuzergah.listBoxGeneral);
            Tum_Alignment_list = currentNesneGuzergah.Tum_Alignment_list;
            Tum_AlignmentStyleID_list = currentNesneGuzergah.Tum_AlignmentStyleID_list;
            Tum_AlignmentID_list = currentNesneGuzergah.Tum_AlignmentID_list;

            kmTolerance = Convert.ToDouble(textBox9.Text);
            ofsetTolerance = Convert.ToDouble(textBox10.Text);
            kotTolerance = Convert.ToDouble(textBox1.Text);
            radioButton2.Checked = true;

            hangiEgimTipi();

            // One zero offset is seeded here, so addComboBoxToDGV receives one offset and a count
            // of 1.
            StringOfsetler.Add("0.00");
            doubleOfsetler.Add(0);

            StringList.Add("Kot Değiştirmeden Ötele");
            StringList.Add("Boyuna & Enine Eğimle Ötele");
            StringList.Add("Sadece Boyuna Eğimle Ötele");
            StringList.Add("Sadece Enine Eğimle Ötele");

            dataGridView1.Columns.Add("KM", "KM");
            addComboBoxToDGV(dataGridView1, StringList, StringOfsetler, StringOfsetler.Count);

            // comboBox2 shows the same four labels as the grid combo cells and starts on the first
            // one.
            for (int i = 0; i < StringList.Count; i++)
            {
                comboBox2.Items.Add(StringList[i]);
            }
            comboBox2.SelectedIndex = 0;

            // Full-row, multi-row selection lets the context menu entry hand whole rows to
            // DeleteSelectedRows.
            dataGridView2.RowHeadersVisible = false;
            dataGridView2.MultiSelect = true;
            dataGridView2.SelectionMode = DataGridViewSelectionMode.FullRowSelect;

            ContextMenuStrip contextMenu = new ContextMenuStrip();
            contextMenu.Items.Add("Seçili Satırları Sil", null, DeleteSelectedRows);
            dataGridView2.ContextMenuStrip = contextMenu;

            // dataGridView2 gets four text columns for point number, station, offset and
            // elevation.
            dataGridView2.Columns.Add("NN", "NN");
            dataGridView2.Columns.Add("Km", "Km");
            dataGridView2.Columns.Add("Ofset", "Ofset");
            dataGridView2.Columns.Add("Kot", "Kot");

            statusCheck();
            LoadSurfacesToListBox1();

            LoadTableColumnsFromDrawing();
        }

        /// <summary>
        /// Wipes every row and column and leaves only the KM column plus one offset column whose
        /// header text is "0". In this mode each offset lives only in its column header, and
        /// usedRows = 0 means data starts at row 0.
        /// </summary>
        private void InitSimpleGrid()
        {
            dataGridView1.Rows.Clear();
            dataGridView1.Columns.Clear();

            dataGridView1.AllowUserToAddRows = false;
            dataGridView1.ColumnHeadersVisible = true;
            dataGridView1.RowHeadersVisible = false;

            dataGridView1.Columns.Add("KM", "KM");
            dataGridView1.Columns.Add("OFS_0", "0");

            usedRows = 0;
        }

        /// <summary>
        /// Hides the headers, so offsets have to move out of the header text into row 0 of each
        /// column. Column 0 (KM) is never touched; if no columns exist, KM and a single "0.00"
        /// offset column are created first.
        /// </summary>
        private void InitNormalGrid()
        {
            dataGridView1.ColumnHeadersVisible = false;
            dataGridView1.RowHeadersVisible = false;
            dataGridView1.AllowUserToAddRows = false;

            if (dataGridView1.Columns.Count == 0)
            {
                dataGridView1.Columns.Add("KM", "KM");
                dataGridView1.Columns.Add("OFS_0", "0.00");
            }

            // With fewer than two rows, any single existing row is discarded before the two header
            // rows are added.
            if (dataGridView1.Rows.Count < 2)
            {
                dataGridView1.Rows.Clear();
                dataGridView1.Rows.Add();
                dataGridView1.Rows.Add();
            }

            // For example, a header of "2.5" puts 2.5 into row 0 of that column; a header that
            // does not parse leaves row 0 as it was, while row 1 still gets a fresh combo cell.
            for (int col = 1; col < dataGridView1.Columns.Count; col++)
            {
                if (double.TryParse(dataGridView1.Columns[col].HeaderText, out double ofs))
                {
                    dataGridView1[col, 0].Value = ofs; // 1. satır OFSET
                }

                DataGridViewComboBoxCell combo = new DataGridViewComboBoxCell();
                combo.DataSource = StringList;
                combo.Value = StringList[0];
                dataGridView1[col, 1] = combo;   // 2. satır Kot değiştirme yöntemi
            }

            usedRows = 2;
        }

        /// <summary>
        /// Moves offsets from the column headers into row 0 and puts a method combo cell in row 1
        /// of every offset column.
        /// </summary>
        private void ConvertGridToNormalMode()
        {
            dataGridView1.ColumnHeadersVisible = false;

            // In simple mode two rows are inserted at the top so existing data rows move down;
            // otherwise rows are added only when fewer than two exist. Unlike InitNormalGrid,
            // this keeps existing data rows.
            if (usedRows == 0)
            {
                dataGridView1.Rows.Insert(0, 2);
            }
            else if (dataGridView1.Rows.Count < 2)
            {
                dataGridView1.Rows.Add();
                dataGridView1.Rows.Add();
            }

            for (int col = 1; col < dataGridView1.Columns.Count; col++)
            {
                if (double.TryParse(dataGridView1.Columns[col].HeaderText, out double ofs))
                {
                    dataGridView1[col, 0].Value = ofs;
                }

                // The new combo cell replaces whatever cell was in row 1 before, so any method
                // chosen earlier resets to StringList[0].
                DataGridViewComboBoxCell combo = new DataGridViewComboBoxCell();
                combo.DataSource = StringList;
                combo.Value = StringList[0];
                dataGridView1[col, 1] = combo;
            }

            usedRows = 2;
        }

        (double startKm, double endKm) setRange(ObjectId gzId)
        {
            // Reads the alignment's start and end stations, shows them in textBox7 and textBox8
            // through kmName with 4 decimals, stores them in secilenGZstartKm and secilenGZendKm,
            // and returns them. The locals startKM and endKM hide the fields of the same names, so
            // those fields are not updated here.
            using (AcadDoc.LockDocument())
            {



                using (Transaction tr = AcadDoc.Database.TransactionManager.StartTransaction())
                {


                    // If the id is not an alignment, the as cast gives null and the next line
                    // throws NullReferenceException.
                    Alignment gz = tr.GetObject(gzId, OpenMode.ForRead) as Alignment;



                    double startKM = gz.StartingStation;    // m cinsinden
                    double endKM = gz.EndingStation;        // m cinsinden

                    // For example, a start station of 1234.56789 is rounded to 1234.5679, turned
                    // into a string, and then passed to kmName.
                    textBox7.Text = kmName(Math.Round(startKM, 4).ToString(), 4);
                    textBox8.Text = kmName(Math.Round(endKM, 4).ToString(), 4);
                    secilenGZstartKm = startKM;
                    secilenGZendKm = endKM;
                    tr.Commit();
                    return (startKM, endKM);
                }
            }
        }
        /// <summary>
        /// Loads the language settings and keeps entry 11 of the loaded table as F1. It always
        /// returns true.
        /// </summary>
        private bool setFs()
        {
            Dil language = new Dil();
            language.getSettings();
            F1 = language.loadLanguage()[11];
            language = null;
            return true;
        }
        /// <summary>
        /// Sets the form caption from F1[0]. A null F1 is caught and the caption is left unchanged,
        /// but an empty F1 raises ArgumentOutOfRangeException, which this handler does not catch.
        /// </summary>
        private void setTexts()
        {
            setFs();
            try
            {

                this.Text = F1[0];

            }
            catch (NullReferenceException)
            {
                return;
            }
        }

        /// <summary>
        /// Adds one SurfaceItem (name and id) for each surface id that opens as a Surface. Code
        /// that indexes GetSurfaceIds() with listBox1.SelectedIndex only finds the right surface
        /// when every id opened successfully, so the two lists line up.
        /// </summary>
        private void LoadSurfacesToListBox1()
        {
            listBox1.Items.Clear();
            listBox1.SelectionMode = SelectionMode.One;
            using (AcadDoc.LockDocument())
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId id in CivDoc.GetSurfaceIds())
                    {
                        Autodesk.Civil.DatabaseServices.Surface s = tr.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Surface;
                        if (s != null)
                        {
                            listBox1.Items.Add(new SurfaceItem
                            {
                                Name = s.Name,
                                Id = id
                            });
                        }
                    }
                    tr.Commit();
                }
            }
        }

        /// <summary>
        /// Returns ObjectId.Null when nothing is selected.
        /// </summary>
        private ObjectId GetSelectedSurfaceId()
        {
            var item = listBox1.SelectedItem as SurfaceItem;
            return item != null ? item.Id : ObjectId.Null;
        }

        /// <summary>
        /// Returns null when nothing is selected, or when the selected surface is not a TinSurface,
        /// for example a volume surface.
        /// </summary>
        private TinSurface GetSelectedSurface()
        {
            if (listBox1.SelectedIndex < 0)
                return null;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                ObjectId id = CivDoc.GetSurfaceIds()[listBox1.SelectedIndex];
                TinSurface surf = tr.GetObject(id, OpenMode.ForRead) as TinSurface;
                tr.Commit();
                return surf;
            }
        }

        /// <summary>
        /// Needs a selected surface and alignment, otherwise it returns without doing anything. For
        /// each data row it turns the KM cell into a station, finds the plan point at each column's
        /// offset with PointLocation, and writes the surface elevation rounded to prz decimals into
        /// that cell.
        /// </summary>
        private void FillDesignFromSurface()
        {
            if (listBox1.SelectedIndex < 0 || listBox3.SelectedItems.Count == 0)
                return;

            using (AcadDoc.LockDocument())
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    Alignment al = tr.GetObject(getGuzergahId(), OpenMode.ForRead) as Alignment;

                    ObjectId id = CivDoc.GetSurfaceIds()[listBox1.SelectedIndex];
                    Autodesk.Civil.DatabaseServices.Surface surf = tr.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Surface;

                    // Rows are visited in steps of 3 from usedRows, so in normal mode rows 2, 5, 8
                    // and so on are filled, and the rows between them are left untouched.
                    for (int row = usedRows; row < dataGridView1.Rows.Count; row += 3)
                    {
                        // 1) KM oku
                        string km = dataGridView1[0, row].Value.ToString();
                        double station = Convert.ToDouble(removeNonDigits(km));

                        // ----------------------------------------------------
                        //  2) NORMAL GRID OFSET TABANLI ÇALIŞIR
                        // ----------------------------------------------------
                        for (int col = 1; col < dataGridView1.Columns.Count; col++)
                        {
                            // For example, column 3 takes its offset from ofsetlerAll[2].
                            double ofset = ofsetlerAll[col - 1];   // sütun ofset

                            double X = 0, Y = 0;
                            al.PointLocation(station, ofset, ref X, ref Y);

                            double kot = surf.FindElevationAtXY(X, Y);
                            kot = Math.Round(kot, prz);

                            dataGridView1[col, row].Value = kot;
                        }
                    }

                    tr.Commit();
                }
            }
        }



        /// <summary>
        /// Adds a combo column named "abc" offering the three fixed choices "a", "b" and "c".
        /// </summary>
        void setColumnsOfDataGV()
        {
            var combo = new DataGridViewComboBoxColumn();

            combo.Name = "abc";
            combo.DataSource = new string[] { "a", "b", "c" };

            dataGridView1.Columns.Add(combo);
        }
        /// <summary>
        /// Maps listBox3.SelectedIndex straight onto CivDoc.GetAlignmentIds(), which assumes both
        /// lists share the same order. With nothing selected, currentAlignment stays null and
        /// reading its ObjectId throws NullReferenceException.
        /// </summary>
        Autodesk.AutoCAD.DatabaseServices.ObjectId getGuzergahId()
        {
            Alignment currentAlignment = null;


            using (AcadDoc.LockDocument())
            {
                using (Transaction tr = str = AcadDoc.Database.TransactionManager.StartTransaction())
                {
                    if (listBox3.SelectedItems.Count > 0)
                    {
                        currentAlignment = tr.GetObject(CivDoc.GetAlignmentIds()[listBox3.SelectedIndex], OpenMode.ForRead) as Alignment;
                    }

                    tr.Commit();
                }
            }

            return currentAlignment.ObjectId;
        }
        /// <summary>
        /// Clears the five field lists, then computes each COGO point's station and offset against
        /// the selected alignment, rounded to 5 decimals, and records its own elevation, number and
        /// id. It returns the field lists themselves, not copies. An alignment must be selected
        /// even when the drawing has no points, because getGuzergahId runs before the count check.
        /// </summary>
        public (List<double> listKm, List<double> listOfset, List<double> listKot, List<uint> listNumber, List<ObjectId> listCogoId) NoktaGurupla()
        {
            listCogoId.Clear();
            listKm.Clear();
            listOfset.Clear();
            listKot.Clear();
            listNumber.Clear();

            //Noktalar çekiliyor
            PointGroupCollection pGroups = CivDoc.PointGroups;
            CogoPointCollection oCogoPointsAll = CivilApplication.ActiveDocument.CogoPoints;
            ObjectId gzId = getGuzergahId();
            if (oCogoPointsAll.Count != 0)
            {
                // pGroups[0] is read once the drawing has at least one COGO point.
                ObjectId oGroupID = pGroups[0];
                using (AcadDoc.LockDocument())
                {
                    using (Transaction tr = strCOGO = AcadDoc.Database.TransactionManager.StartTransaction())
                    {
                        Alignment al = tr.GetObject(gzId, OpenMode.ForWrite) as Alignment;  //Güzergah objesi

                        PointGroup oGroup = oGroupID.GetObject(OpenMode.ForWrite) as PointGroup;

                        CogoPointCollection oCogoPoints = CivilApplication.ActiveDocument.CogoPoints;   //Dosyadaki tüm noktalar
                        foreach (ObjectId obj in oCogoPoints)
                        {
                            if (obj != ObjectId.Null)
                            {
                                CogoPoint pt = tr.GetObject(obj, OpenMode.ForWrite) as CogoPoint;

                                double listKmD = double.NaN;
                                double listOfsetD = double.NaN;
                                try
                                {
                                    // StationOffset throws PointNotOnEntityException for a point
                                    // outside the alignment's station range; such a point still
                                    // goes into the lists, with NaN station and offset, because
                                    // Math.Round keeps NaN as NaN.
                                    al.StationOffset(pt.Location.X, pt.Location.Y, ref listKmD, ref listOfsetD);
                                }
                                catch (Autodesk.Civil.PointNotOnEntityException)
                                {
                                    listKmD = double.NaN;
                                    listOfsetD = double.NaN;
                                }

                                Point3d pointOnAlignment = al.GetClosestPointTo(new Point3d(pt.Location.X, pt.Location.Y, 0), true);

                                // For example, 1250.1234567 rounds to 1250.12346.
                                double km = Math.Round(listKmD, 5);
                                double ofset = Math.Round(listOfsetD, 5);

                                listKm.Add(km);
                                listOfset.Add(ofset);
                                // The elevation comes from the COGO point itself, not from any
                                // surface.
                                listKot.Add(pt.Elevation);
                                listNumber.Add(pt.PointNumber);
                                listCogoId.Add(obj);
                            }
                        }
                        tr.Commit();
                    }
                }
            }

            return (listKm, listOfset, listKot, listNumber, listCogoId);
        }
        /// <summary>
        /// Groups points greedily by station. It takes the first remaining point, pulls in every
        /// other remaining point within 0.5 of that first point's station (distance from the first
        /// point only, not chained), and repeats. The input lists are consumed and are empty on
        /// return, so passing NoktaGurupla's field lists empties them too. For example, stations
        /// 10.0, 10.4, 10.8 and 11.3 give the groups {10.0, 10.4} and {10.8, 11.3}.
        /// </summary>
        private (List<List<double>> listKm, List<List<double>> listOfset, List<List<ObjectId>> objectIds) sur(List<double> listKm, List<double> listOfset, List<ObjectId> objectIds)
        {
            double tolerance = 0.5; // km'ler arasındaki fark en fazla 0.5

            List<List<double>> listkm = new List<List<double>>();
            List<List<double>> listofset = new List<List<double>>();
            List<List<ObjectId>> idler = new List<List<ObjectId>>();

            // The three input lists must have the same length, otherwise the indexing runs out of
            // range.
            while (listKm.Count > 0)
            {
                // Ana Km'yi al ve listeden çıkart
                double currentKm = listKm[0];
                double currentOfset = listOfset[0];

                // Yeni grup listeleri oluşturuluyor
                List<double> yeniListKm = new List<double> { currentKm };
                List<double> yeniListOfset = new List<double> { currentOfset };
                List<ObjectId> yeniIds = new List<ObjectId> { objectIds[0] };
                listKm.RemoveAt(0);
                listOfset.RemoveAt(0);
                objectIds.RemoveAt(0);

                // Diğer Km'lerle karşılaştır
                for (int i = listKm.Count - 1; i >= 0; i--)
                {
                    // A NaN station fails this comparison against everything, so each point with a
                    // NaN station ends up in a group of its own.
                    if (Math.Abs(currentKm - listKm[i]) <= tolerance)
                    {
                        yeniListKm.Add(listKm[i]);
                        yeniListOfset.Add(listOfset[i]);
                        yeniIds.Add(objectIds[i]);
                        listKm.RemoveAt(i);
                        listOfset.RemoveAt(i);
                        objectIds.RemoveAt(i);
                    }
                }

                // Yeni listeleri ana listelere ekle
                listkm.Add(yeniListKm);
                listofset.Add(yeniListOfset);
                idler.Add(yeniIds);
            }

            return (listkm, listofset, idler);
        }

        /// <summary>
        /// Writes "name: value" on its own line in the editor's command line.
        /// </summary>
        private void yaz(string name, double value)
        {
            ed.WriteMessage("\n" + name + ": " + value.ToString() + "\n");
        }
        /// <summary>
        /// Sorts pointNumbers in place; Array.Sort throws ArgumentNullException if pointNumbers has
        /// not been assigned.
        /// </summary>
        private void noktaListeci()
        {
            Array.Sort(pointNumbers);
        }


        private void KesitRolevesindenNoktaUret_FormClosed(object sender, FormClosedEventArgs e)
        {

        }

        /// <summary>
        /// runButton2 runs both before and after button5's Click handlers, and only then do
        /// statusCheck and DetectDuplicateByKmOffset run. PerformClick raises the click only when
        /// button5 can be selected, which means it is visible and enabled.
        /// </summary>
        private void button2_Click(object sender, EventArgs e)
        {
            runButton2();
            button5.PerformClick();
            runButton2();
            statusCheck();
            DetectDuplicateByKmOffset();
        }
    }
}
