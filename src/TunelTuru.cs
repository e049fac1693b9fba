/*
 * Sets up a Civil 3D tunnel dialog: it holds the dialog's working lists and settings, and fills
 * its controls when the form loads. On load, the form takes one entry of the language table and
 * copies its strings into control captions and txt fields, reads the decimal precisions from text
 * boxes, and builds the dataGridView2 columns from those strings. It then hands listBox1 to the
 * DeverEditoru helper to load alignments, reads per-drawing settings and wires the auto-save
 * handlers. The text setup must run before the grid is built, because the column headers come from
 * txt58–txt60. MakeListClear empties most working lists so a new run starts fresh.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.BoundaryRepresentation;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.AutoCAD.Windows;
using System.Data.OleDb;
using System.Security.Principal;
using Microsoft.Win32;
using System.IO.Ports;
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices.Styles;
using Rectangle = System.Drawing.Rectangle;
using ImageFormat = System.Drawing.Imaging.ImageFormat;
using Point = System.Drawing.Point;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;
using Font = System.Drawing.Font;



namespace _valmeTia
{
    public partial class TunelTuru : System.Windows.Forms.Form
    {


        /// <summary>
        /// Field initializers run when the form is constructed, so CivDoc, AcadDoc, ed and db refer
        /// to the drawing that was active at that moment. Switching drawings later does not update
        /// them.
        /// </summary>
        private Autodesk.Civil.ApplicationServices.CivilDocument CivDoc = CivilApplication.ActiveDocument;
        private Document AcadDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        private Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
        private Database db = HostApplicationServices.WorkingDatabase;

        /// <summary>
        /// These style lists are cleared by MakeListClear. Nothing shown here fills them.
        /// </summary>
        List<AlignmentStyle> AlignmentStyleList = new List<AlignmentStyle>();
        List<AlignmentLabelSetStyle> AlignmentLabelSetList = new List<AlignmentLabelSetStyle>();

        /// <summary>
        /// Point and alignment collections for the drawing, each attribute kept in its own list.
        /// They are public, so other code can read or fill them directly.
        /// </summary>
        public List<ObjectId> Tum_CogoNoktaID_list = new List<ObjectId>();
        public List<string> Tum_CogoNoktaName_list = new List<string>();
        public List<object> Tum_CogoNoktaObject_list = new List<object>();
        public List<string> Tum_CogoNoktaType_list = new List<string>();
        public List<CogoPoint> Tum_CogoNokta_list = new List<CogoPoint>();
        public List<Point3d> aks = new List<Point3d>();
        public List<ObjectId> someCollPointID = new List<ObjectId>();
        public List<string> someCollPointName_list = new List<string>();
        public List<object> someCollPointObject_list = new List<object>();
        public List<string> someCollPointType_list = new List<string>();
        public List<CogoPoint> someCollPoint_list = new List<CogoPoint>();

        /// <summary>
        /// After loadDefaults runs, this field is reassigned to whatever list deverEditoru exposes,
        /// so the list created here is only used until the form loads.
        /// </summary>
        public List<ObjectId> Tum_AlignmentID_list = new List<ObjectId>();
        public List<string> Tum_AlignmentName_list = new List<string>();
        public List<object> Tum_AlignmentObject_list = new List<object>();
        public List<string> Tum_AlignmentType_list = new List<string>();
        public List<Alignment> Tum_Alignment_list = new List<Alignment>();

        public List<AlignmentStyle> Tum_AlignmentStyle_list = new List<AlignmentStyle>();
        public List<ObjectId> Tum_AlignmentStyleID_list = new List<ObjectId>();

        public List<AlignmentLabelSetStyle> Tum_AlignmentLabelSet_list = new List<AlignmentLabelSetStyle>();
        public List<Alignment> ActiveAlignment = new List<Alignment>();



        List<Profile> ProfileList = new List<Profile>();
        List<string> definedRows = new List<string>();

        List<ObjectId> MarkerIds = new List<ObjectId>();
        List<string> MarkerNames = new List<string>();

        /// <summary>
        /// The geometry, area, loft and row lists from here down are working state. MakeListClear
        /// empties most of them, but not all: for example loftSec, loftWidth, loftHeight, dbOCOL,
        /// Polylines, polyAll, blocksOnTable, TableRecord and the cogo and surface lists further
        /// down keep their contents.
        /// </summary>
        List<Point3d> waitingPoints = new List<Point3d>();
        List<ObjectId> boid = new List<ObjectId>();
        List<Point3d> boidLoc = new List<Point3d>();
        List<ObjectId> boidSanal = new List<ObjectId>();
        List<int> ester = new List<int>();
        List<Point3d> tempP1A = new List<Point3d>();
        List<Point3d> tempP2A = new List<Point3d>();
        List<Point3d> tempP3A = new List<Point3d>();

        List<Point3d> tempP1B = new List<Point3d>();
        List<Point3d> tempP2B = new List<Point3d>();
        List<Point3d> tempP3B = new List<Point3d>();

        List<Point3d> AntetP = new List<Point3d>();
        List<Point3d> AntetP2 = new List<Point3d>();
        List<Point3d> AntetP3 = new List<Point3d>();

        List<double> srt1 = new List<double>();
        List<double> hght = new List<double>();
        List<double> Hght = new List<double>();

        public List<ObjectId> UCogos = new List<ObjectId>();
        public List<double> UDist = new List<double>();
        public List<double> UOff = new List<double>();
        public List<long> UNumber = new List<long>();
        public List<string> UNum = new List<string>();

        List<double> ortKMs = new List<double>();
        List<double> intrVal = new List<double>();
        List<double> ortLoft = new List<double>();
        List<double> ortZs = new List<double>();

        /// <summary>
        /// Flags and counters for the dialog state. None of them are changed by the code shown
        /// here.
        /// </summary>
        string blckName = "";
        bool gridRun = false;

        bool vertical = false;
        Point3d verticalOrjin = new Point3d(0, 0, 0);

        /// <summary>
        /// Helper objects are created together with the form. loadDefaults connects deverEditoru to
        /// listBox1 and uses it to load alignments.
        /// </summary>
        private DeverEditoru deverEditoru = new DeverEditoru();
        private TunelSlope TunelSlope = new TunelSlope();
        ObjectId algnmentID = new ObjectId();

        bool saveLoad = false;
        List<string> COGO = new List<string>();
        string alignmentName = "";
        string km = "";
        double eksenX = 0;
        double eksenY = 0;
        double eksenZ = 0;
        bool ignore = false;
        int runerButton = 0;
        int dgw3SelectCount = 0;
        int dgw3SelectMode = 0;
        int firstDGVW = 0;
        int secondDGVW = 0;
        int kolon = 3;
        bool fileStatus = false;
        bool tunelImportFromFile = false;
        /// <summary>
        /// _loadingTunnelDwgSettings is true only while TunelTuru_Load runs loadDefaults and
        /// AnotherDefaults. The finally block there sets it back to false.
        /// </summary>
        private bool _tunnelSettingsEventsWired = false;
        private bool _regionInvalidInputDetected = false;
        private string _regionInvalidInputContext = string.Empty;
        private bool _loadingTunnelDwgSettings = false;
        /// <summary>
        /// Because the field is readonly, the list reference never changes. Its contents can still
        /// be added or removed.
        /// </summary>
        private readonly List<SectionPreviewData> _sectionPreviewCache = new List<SectionPreviewData>();

        /// <summary>
        /// Lists of per-item numeric rows (lists of lists), all emptied by MakeListClear.
        /// </summary>
        List<List<double>> fenike = new List<List<double>>();
        List<List<double>> teneke = new List<List<double>>();
        List<List<double>> emenike = new List<List<double>>();
        List<List<double>> atkinson = new List<List<double>>();
        List<List<double>> farkOrj = new List<List<double>>();

        List<List<double>> Ller = new List<List<double>>();
        List<List<double>> Baslar = new List<List<double>>();
        List<List<double>> Yonler = new List<List<double>>();

        List<double> douXL = new List<double>();
        List<double> douXR = new List<double>();
        List<double> douYU = new List<double>();
        List<double> douYD = new List<double>();

        PolylineWinding gileDir = new PolylineWinding();

        private List<double> ortSAPup = new List<double>();
        private List<double> ortSAPdown = new List<double>();
        List<Point3d> orijins = new List<Point3d>();
        List<Point3d> tempPrevR = new List<Point3d>();
        List<Point3d> tempPrevL = new List<Point3d>();

        List<ObjectId> cerceve3d1 = new List<ObjectId>();
        List<ObjectId> cerceve3d2 = new List<ObjectId>();

        List<DBText> dBTexts = new List<DBText>();
        List<Polyline> pls = new List<Polyline>();
        List<Polyline> plAlim = new List<Polyline>();
        List<ObjectId> slpA = new List<ObjectId>();
        List<ObjectId> slpB = new List<ObjectId>();
        List<ObjectId> blocksOnTable = new List<ObjectId>();
        List<Polyline> slpC = new List<Polyline>();
        List<Polyline> slpP = new List<Polyline>();
        List<Polyline> Polylines = new List<Polyline>();
        List<Polyline> EcPolCol1 = new List<Polyline>();
        List<Polyline> EcPolCol2 = new List<Polyline>();
        List<Polyline> polyAll = new List<Polyline>();
        BlockKontrolEdit blckEdit = new BlockKontrolEdit();
        getPOLYfromBLOCK getPolis = new getPOLYfromBLOCK();
        List<DBObjectCollection> dbOCOL = new List<DBObjectCollection>();
        List<ObjectIdCollection> dbOCOLid = new List<ObjectIdCollection>();
        List<Point3d> LoUP = new List<Point3d>();
        List<Point3d> LoDOWN = new List<Point3d>();
        List<int> dbOCOLnum = new List<int>();
        List<double> loftSec = new List<double>();
        List<ObjectId> loftSecid = new List<ObjectId>();
        List<ObjectId> loftDelId = new List<ObjectId>();
        List<double> loftWidth = new List<double>();
        List<double> loftHeight = new List<double>();

        List<BlockTableRecord> TableRecord = new List<BlockTableRecord>();

        bool chck = false;

        string errorTXT = String.Empty;


        bool button14Counter;
        bool button18Counter;

        List<ObjectId> objectCogopIds = new List<ObjectId>();
        List<ObjectId> objectSurfaceIds = new List<ObjectId>();
        List<Point3d> point3DList = new List<Point3d>();
        List<uint> objectCogoNumbers = new List<uint>();

        List<List<Point3d>> pt3dVertexesOnSurfaceSectionLine = new List<List<Point3d>>();

        SuperelevationCrossSegmentType seCST = new SuperelevationCrossSegmentType();

        List<Entity> actualReg = new List<Entity>();
        List<Entity> dsgnReg = new List<Entity>();

        List<double> ActA = new List<double>();
        List<double> desA = new List<double>();
        List<double> inA = new List<double>();
        List<double> outA = new List<double>();
        List<double> actA = new List<double>();
        /// <summary>
        /// Being readonly prevents reassignment but not Clear, which is why MakeListClear can still
        /// empty these two lists.
        /// </summary>
        readonly List<ObjectId> outsideAreaRegionIds = new List<ObjectId>();
        readonly List<ObjectId> insideAreaRegionIds = new List<ObjectId>();
        List<string> loftedNameA = new List<string>();
        List<string> loftedNameB = new List<string>();

        List<double> AllList = new List<double>();
        List<string> tipList = new List<string>();

        List<double> retList0 = new List<double>();
        List<double> retList1 = new List<double>();
        List<string> retList2 = new List<string>();
        List<int> retList3 = new List<int>();
        List<int> retList4 = new List<int>();

        List<int> rowA = new List<int>();
        List<int> rowB = new List<int>();
        List<int> sira = new List<int>();

        /// <summary>
        /// Decimal precision settings. setPrezisyons overwrites kotPrz, kmPrz, arPrz and hcmPrz
        /// from text boxes, so their defaults of 3 only last until the form loads. prz is not read
        /// from a text box here and stays 4.
        /// </summary>
        int prz = 4; int kotPrz = 3; int kmPrz = 3;
        int hcmPrz = 3; int arPrz = 3;
        /// <summary>
        /// Localized message strings. setTexts fills txt35–txt62 from F1 entries 35–62 and
        /// txt63–txt65 from entries 68–70. Entries 63–67 go to controls in between.
        /// </summary>
        string txt35 = ""; string txt36 = ""; string txt37 = ""; string txt38 = "";
        string txt39 = ""; string txt40 = ""; string txt41 = ""; string txt42 = "";
        string txt43 = ""; string txt44 = ""; string txt45 = ""; string txt46 = "";
        string txt47 = ""; string txt48 = ""; string txt49 = ""; string txt50 = "";
        string txt51 = ""; string txt52 = ""; string txt53 = ""; string txt54 = "";
        string txt55 = ""; string txt56 = ""; string txt57 = ""; string txt58 = "";
        string txt59 = ""; string txt60 = ""; string txt61 = ""; string txt62 = "";
        string txt63 = ""; string txt64 = ""; string txt65 = "";

        /// <summary>
        /// Designer-owned container for components. It is null unless designer code assigns it.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Only the controls are built here. Captions, precisions, grid columns and settings are
        /// applied later in the Load handler, once the controls exist.
        /// </summary>
        public TunelTuru()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The order matters here. setTexts fills txt58–txt60 before gridDefiner uses them as
        /// column headers. setPrezisyons reads the text box values set by the designer.
        /// </summary>
        private void loadDefaults()
        {
            setTexts();
            setPrezisyons();
            enteredCheck();
            // Startup values for the option controls. They are set before LoadTunnelDwgSettings
            // runs in the Load handler, which can then replace them with stored per-drawing
            // values.
            TunnelExist = 1;
            radioButton1.Checked = true;
            checkBox1.Checked = false;
            checkBox6.Checked = true;
            panel8.Enabled = false;

            gridDefiner();

            // DeverEditoru gets the list box to fill and the txt48 message before Guzergahloader
            // runs. Guzergahloader is given the same list box that was just assigned.
            deverEditoru.listBoxGeneral = listBox1;
            deverEditoru.NoAlignment = txt48;
            // Tum_Alignment_list is pointed at the helper's list before the loader runs, so this
            // form and the helper work with whatever list the helper exposes.
            Tum_Alignment_list = deverEditoru.Tum_Alignment_list;
            deverEditoru.Guzergahloader(deverEditoru.listBoxGeneral);
        }

        /// <summary>
        /// Empty hook. TunelTuru_Load calls it right after loadDefaults, while the loading flag is
        /// still set.
        /// </summary>
        private void AnotherDefaults()
        {
        }

        /// <summary>
        /// Resets working state between runs by emptying lists in place. The list objects stay the
        /// same, so references held elsewhere see them become empty.
        /// </summary>
        private void MakeListClear()
        {

            AlignmentStyleList.Clear();
            AlignmentLabelSetList.Clear();
            Tum_CogoNoktaID_list.Clear();
            Tum_CogoNoktaName_list.Clear();
            Tum_CogoNoktaObject_list.Clear();
            Tum_CogoNoktaType_list.Clear();
            Tum_CogoNokta_list.Clear();
            aks.Clear();
            someCollPointID.Clear();
            someCollPointName_list.Clear();
            someCollPointObject_list.Clear();
            someCollPointType_list.Clear();
            someCollPoint_list.Clear();
            Tum_AlignmentID_list.Clear();
            Tum_AlignmentName_list.Clear();
            Tum_AlignmentObject_list.Clear();
            Tum_AlignmentType_list.Clear();
            // After loadDefaults, this field holds the list obtained from deverEditoru. Clearing
            // it therefore empties that list, not the one created by the field initializer.
            Tum_Alignment_list.Clear();
            Tum_AlignmentStyle_list.Clear();
            Tum_AlignmentStyleID_list.Clear();
            Tum_AlignmentLabelSet_list.Clear();
            ActiveAlignment.Clear();
            ProfileList.Clear();
            definedRows.Clear();
            MarkerIds.Clear();
            MarkerNames.Clear();
            waitingPoints.Clear();
            boid.Clear();
            boidLoc.Clear();
            ester.Clear();
            tempP1A.Clear();
            tempP2A.Clear();
            tempP3A.Clear();
            tempP1B.Clear();
            tempP2B.Clear();
            tempP3B.Clear();
            AntetP.Clear();
            AntetP2.Clear();
            AntetP3.Clear();
            srt1.Clear();
            hght.Clear();
            Hght.Clear();
            UCogos.Clear();
            UDist.Clear();
            UOff.Clear();
            UNumber.Clear();
            UNum.Clear();
            ortKMs.Clear();
            intrVal.Clear();
            ortLoft.Clear();
            ortZs.Clear();
            // F1 is the localized string table that setFs loads. Clearing it empties the captions
            // source until setFs runs again.
            F1.Clear();
            fenike.Clear();
            teneke.Clear();
            emenike.Clear();
            atkinson.Clear();
            farkOrj.Clear();
            Ller.Clear();
            Baslar.Clear();
            Yonler.Clear();
            douXL.Clear();
            douXR.Clear();
            douYU.Clear();
            douYD.Clear();
            ortSAPup.Clear();
            ortSAPdown.Clear();
            orijins.Clear();
            tempPrevR.Clear();
            tempPrevL.Clear();
            cerceve3d1.Clear();
            cerceve3d2.Clear();
            dBTexts.Clear();
            pls.Clear();
            plAlim.Clear();
            slpA.Clear();
            slpB.Clear();
            slpC.Clear();
            slpP.Clear();
            actualReg.Clear();
            dsgnReg.Clear();
            ActA.Clear();
            desA.Clear();
            inA.Clear();
            outA.Clear();
            actA.Clear();
            outsideAreaRegionIds.Clear();
            insideAreaRegionIds.Clear();
            loftedNameA.Clear();
            loftedNameB.Clear();
            rowA.Clear();
            rowB.Clear();
            sira.Clear();
            AllList.Clear();
            tipList.Clear();
            retList0.Clear();
            retList1.Clear();
            retList2.Clear();
            retList3.Clear();
            retList4.Clear();
            EcPolCol1.Clear();
            EcPolCol2.Clear();
            boidSanal.Clear();
            ester.Clear();
            pls.Clear();
        }


        /// <summary>
        /// Loads the language settings and keeps table 12 of the loaded language data as F1, the
        /// source of every caption and message on this form. It returns true whenever it completes.
        /// If something fails, it throws instead of returning false.
        /// </summary>
        bool setFs()
        {
            Dil dil = new Dil();
            dil.getSettings();
            F1 = dil.loadLanguage()[12];
            // Drops the local reference once F1 has been taken. F1 keeps only the selected table.
            dil = null;
            return true;
        }

        /// <summary>
        /// Copies localized strings from F1 into captions by fixed position. For example, F1[0]
        /// becomes the window title and F1[66] becomes button18's text. A reordered language table
        /// would put the wrong text on the wrong controls.
        /// </summary>
        private void setTexts()
        {
            // Reloads F1 each time, so the captions follow the current language setting.
            setFs();
            try
            {
                this.Text = F1[0];
                textBox9.Text = F1[1];
                button4.Text = F1[2];
                button3.Text = F1[3];
                button1.Text = F1[4];
                button2.Text = F1[5];
                label1.Text = F1[6];
                label9.Text = F1[7];
                label10.Text = F1[8];
                label14.Text = F1[9];
                label17.Text = F1[10];
                label15.Text = F1[11];
                label16.Text = F1[12];
                label8.Text = F1[13];
                label18.Text = F1[14];
                label2.Text = F1[15];
                label3.Text = F1[16];
                label4.Text = F1[17];
                label6.Text = F1[18];
                label5.Text = F1[19];
                label11.Text = F1[20];
                label12.Text = F1[21];
                label19.Text = F1[22];
                label26.Text = F1[23];
                label27.Text = F1[24];
                label20.Text = F1[25];
                label28.Text = F1[26];
                label29.Text = F1[27];
                label30.Text = F1[28];
                checkBox1.Text = F1[29];
                label21.Text = F1[30];
                radioButton1.Text = F1[31];
                radioButton2.Text = F1[32];
                button6.Text = F1[33];
                button5.Text = F1[34];
                // Entries 35–62 are kept in fields instead of controls. They are used later as
                // messages and as grid headers, for example txt58–txt60 in gridDefiner and txt48
                // in loadDefaults.
                txt35 = F1[35];
                txt36 = F1[36];
                txt37 = F1[37];
                txt38 = F1[38];
                txt39 = F1[39];
                txt40 = F1[40];
                txt41 = F1[41];
                txt42 = F1[42];
                txt43 = F1[43];
                txt44 = F1[44];
                txt45 = F1[45];
                txt46 = F1[46];
                txt47 = F1[47];
                txt48 = F1[48];
                txt49 = F1[49];
                txt50 = F1[50];
                txt51 = F1[51];
                txt52 = F1[52];
                txt53 = F1[53];
                txt54 = F1[54];
                txt55 = F1[55];
                txt56 = F1[56];
                txt57 = F1[57];
                txt58 = F1[58];
                txt59 = F1[59];
                txt60 = F1[60];
                txt61 = F1[61];
                txt62 = F1[62];
                label22.Text = F1[63];
                textBox17.Text = F1[64];
                checkBox3.Text = F1[65];
                button18.Text = F1[66];
                button14.Text = F1[67];
                // From here the field number is 5 less than the table index, for example txt63
                // takes F1[68]. Entries 63–67 went to label22, textBox17, checkBox3, button18 and
                // button14.
                txt63 = F1[68];
                txt64 = F1[69];
                txt65 = F1[70];

            }
            catch (NullReferenceException)
            {
            }
        }

        /// <summary>
        /// Reads the four precisions from text boxes. Text like "3" gives 3. Empty or non-numeric
        /// text makes Convert.ToInt32 throw a FormatException, which stops loadDefaults before
        /// enteredCheck and the lines after it.
        /// </summary>
        private void setPrezisyons()
        {
            kotPrz = Convert.ToInt32(textBox8.Text);
            kmPrz = Convert.ToInt32(textBox15.Text);
            arPrz = Convert.ToInt32(textBox7.Text);
            hcmPrz = Convert.ToInt32(textBox16.Text);
        }

        /// <summary>
        /// Turns each colour-picker button's background into an AutoCAD true colour from its red,
        /// green and blue parts. Transparency is dropped. A button background of 255,0,0 gives an
        /// AutoCAD colour of 255,0,0.
        /// </summary>
        private void setColors()
        {
            cerceveRenk = Autodesk.AutoCAD.Colors.Color.FromRgb(button7.BackColor.R, button7.BackColor.G, button7.BackColor.B);
            anaGridRenk = Autodesk.AutoCAD.Colors.Color.FromRgb(button8.BackColor.R, button8.BackColor.G, button8.BackColor.B);
            digerGridRenk = Autodesk.AutoCAD.Colors.Color.FromRgb(button9.BackColor.R, button9.BackColor.G, button9.BackColor.B);
            bilgiRenk = Autodesk.AutoCAD.Colors.Color.FromRgb(button10.BackColor.R, button10.BackColor.G, button10.BackColor.B);
            outARenk = Autodesk.AutoCAD.Colors.Color.FromRgb(button11.BackColor.R, button11.BackColor.G, button11.BackColor.B);
            inARenk = Autodesk.AutoCAD.Colors.Color.FromRgb(button12.BackColor.R, button12.BackColor.G, button12.BackColor.B);
            farkRenk = Autodesk.AutoCAD.Colors.Color.FromRgb(button13.BackColor.R, button13.BackColor.G, button13.BackColor.B);

        }

        /// <summary>
        /// Builds the dataGridView2 columns: start chainage, end chainage and type. It must run
        /// after setTexts, because txt58–txt60 supply the visible headers.
        /// </summary>
        private void gridDefiner()
        {
            DataGridViewImageColumn imgc1 = new DataGridViewImageColumn();

            //dataGrid2
            dataGridView2.Columns.Add("KM Baş", txt58);
            dataGridView2.Columns.Add("KM Son", txt59);
            dataGridView2.Columns.Add("Tip", txt60);


            dataGridView1.RowHeadersVisible = false;
            dataGridView2.RowHeadersVisible = false;
            // The grid itself can be edited, but the type column (index 2) is made read-only, so
            // users can change only the two chainage columns.
            dataGridView2.ReadOnly = false;
            dataGridView2.Columns[2].ReadOnly = true;
        }

        /// <summary>
        /// Adds the given number of empty rows to dataGridView2. A count of zero or less adds
        /// nothing, because the loop does not run.
        /// </summary>
        private void rowAddDefiner(int row)
        {
            for (int a = 0; a < row; a++)
            {
                dataGridView2.Rows.Add();
            }
        }

        /// <summary>
        /// Load order: defaults run first, then stored per-drawing settings replace them, and only
        /// after that are the auto-save handlers wired. Because of this order, values set during
        /// setup happen before those handlers are attached.
        /// </summary>
        private void TunelTuru_Load(object sender, EventArgs e)
        {
            // The loading flag is set only around the default setup. The finally block clears it
            // even if loadDefaults throws. In that case the exception still leaves this method,
            // and the settings load and handler wiring never happen.
            _loadingTunnelDwgSettings = true;
            try
            {
                loadDefaults();
                AnotherDefaults();
            }
            finally
            {
                _loadingTunnelDwgSettings = false;
            }
            LoadTunnelDwgSettings();
            WireTunnelSettingsAutoSaveEvents();
            // This replaces the localized title that setTexts set from F1[0].
            this.Text = "TunelTuru [TOL-TIPGEN-BLOKLIST-V3.14.14-260812]";
            // The command-line notice is best-effort. Any failure writing to the editor is
            // ignored, so it cannot stop the form from opening.
            try { ed.WriteMessage("\nTünel Turu: TOL-TIPGEN-BLOKLIST-V3.14.14-260812 aktif. Tolerans ön kontrolü ve DWG ayar hafızası yüklendi.\n"); } catch { }
        }
    }
}
