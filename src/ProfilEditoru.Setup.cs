/*
 * Builds a Civil 3D profile editing form and bulk-edits section band styles in the active drawing.
 * On load it fills the form's texts from a language table, loads alignments into listBox1 through
 * DeverEditoru, and lists the drawing's profile styles and profile label sets in two combo boxes.
 * EditPVI moves a PVI on the profile chosen by the two list boxes. The band methods convert
 * millimetre sizes to drawing units. They either apply one set of options to selected section band
 * styles, or copy band and text-component settings from a source Section View onto one picked view
 * or onto every other Section View in model space.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using Autodesk.Civil.DatabaseServices.Styles;
using Autodesk.Civil.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Windows;
using System.ComponentModel;
using System.Windows.Forms;

namespace _valmeTia
{
    public partial class ProfilEditoru : Form
    {
        /// <summary>
        /// Only InitializeComponent runs here; texts, lists and control defaults are filled later
        /// by the Load handler.
        /// </summary>
        public ProfilEditoru()
        {
            InitializeComponent();
        }

        #region

        public int prfTrigger { get; set; }

        /// <summary>
        /// Localized strings for this form, filled by setFs from the list at index 4 of the
        /// language loader's result; setTexts reads indexes 0 to 32.
        /// </summary>
        public List<string> F1 { get; set; }

        public int kolon = 0;
        public bool fileStatus = false;
        /// <summary>
        /// txt14 to txt32 keep the F1 strings at the same indexes for use after load: 14 to 16 are
        /// grid column headers, 17 is written when no profile is found, and 32 is handed to
        /// DeverEditoru as its NoAlignment text.
        /// </summary>
        private string txt14 = "";
        private string txt15 = "";
        private string txt16 = "";
        private string txt17 = "";
        private string txt18 = "";
        private string txt19 = "";
        private string txt20 = "";
        private string txt21 = "";
        private string txt22 = "";
        private string txt23 = "";
        private string txt24 = "";
        private string txt25 = "";
        private string txt26 = "";
        private string txt27 = "";
        private string txt28 = "";
        private string txt29 = "";
        private string txt30 = "";
        private string txt31 = "";
        private string txt32 = "";

        public string traveller4 { get; set; }
        public string travelleR1 { get; set; }
        public string travelleR2 { get; set; }
        public string travelleR3 { get; set; }
        public string travelleR4 { get; set; }

        /// <summary>
        /// CivDoc, AcadDoc, ed and db are field initializers, so they hold the document, editor and
        /// database that were active when the form was created, not at the time of each later call.
        /// </summary>
        private Autodesk.Civil.ApplicationServices.CivilDocument CivDoc = Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument;

        private Autodesk.AutoCAD.ApplicationServices.Document AcadDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

        private Autodesk.AutoCAD.EditorInput.Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;

        private Autodesk.AutoCAD.DatabaseServices.Database db = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase;

        /// <summary>
        /// The Tum_ lists below are replaced in loadDefaults by the lists that DeverEditoru built,
        /// so they hold whatever alignments that helper found.
        /// </summary>
        public List<Autodesk.Civil.DatabaseServices.Alignment> ActiveAlignment = new List<Autodesk.Civil.DatabaseServices.Alignment>();

        public List<ObjectId> Tum_AlignmentID_list = new List<ObjectId>();

        public List<string> Tum_AlignmentName_list = new List<string>();
        public List<object> Tum_AlignmentObject_list = new List<object>();
        public List<string> Tum_AlignmentType_list = new List<string>();

        public List<Autodesk.Civil.DatabaseServices.Alignment> Tum_Alignment_list = new List<Autodesk.Civil.DatabaseServices.Alignment>();

        public List<Autodesk.Civil.DatabaseServices.Styles.AlignmentStyle> Tum_AlignmentStyle_list = new List<Autodesk.Civil.DatabaseServices.Styles.AlignmentStyle>();
        public List<ObjectId> Tum_AlignmentStyleID_list = new List<ObjectId>();
        public List<Autodesk.Civil.DatabaseServices.Styles.AlignmentLabelSetStyle> Tum_AlignmentLabelSet_list = new List<Autodesk.Civil.DatabaseServices.Styles.AlignmentLabelSetStyle>();

        /// <summary>
        /// ProfileList is indexed by listBox2's selected index in clearProfile, so its order must
        /// follow listBox2.
        /// </summary>
        private List<Autodesk.Civil.DatabaseServices.Profile> ProfileList = new List<Autodesk.Civil.DatabaseServices.Profile>();
        private List<Autodesk.Civil.DatabaseServices.ProfileTangent> Tangents = new List<Autodesk.Civil.DatabaseServices.ProfileTangent>();

        /// <summary>
        /// ProfileStyleList holds the style objects in the same order as the names in comboBox1, so
        /// a comboBox1 index selects the matching style here.
        /// </summary>
        private List<Autodesk.Civil.DatabaseServices.Styles.ProfileStyle> ProfileStyleList = new List<Autodesk.Civil.DatabaseServices.Styles.ProfileStyle>();

        /// <summary>
        /// ProfileLabelSetList is parallel to comboBox2 in the same way that ProfileStyleList is
        /// parallel to comboBox1.
        /// </summary>
        private List<Autodesk.Civil.DatabaseServices.Styles.ProfileLabelSetStyle> ProfileLabelSetList = new List<Autodesk.Civil.DatabaseServices.Styles.ProfileLabelSetStyle>();

        private List<string> PRF = new List<string>();

        private bool profImportFromFile = false;
        private string errorMessage = "";
        private bool chck = false;
        private string errorTXT = string.Empty;

        private string KMtext = "";
        private string ElevationText = "";

        public int prz = 5;

        private System.ComponentModel.IContainer components = null;

        #endregion
        /// <summary>
        /// setTexts must run first because loadDefaults passes txt32 to DeverEditoru.
        /// SetControlDefaults comes last and sets up the grid, combo boxes and buttons.
        /// </summary>
        private void ProfilEditoru_Load(object sender, EventArgs e)
        {
            setTexts();
            loadDefaults();
            SetControlDefaults();
        }

        #region #############   ÇOKLU DİL AYARLAMA İŞLEMLERİ ##############

        /// <summary>
        /// Creates a Dil, loads its settings, then takes the fifth list from loadLanguage as F1;
        /// the result is always true.
        /// </summary>
        private bool setFs()
        {
            Dil tr = new Dil();
            tr.getSettings();
            F1 = tr.loadLanguage()[4];
            tr = null;

            return true;
        }

        private void setTexts()
        {

            setFs();
            // If F1 is null, the NullReferenceException is caught and every control keeps its
            // designer text. Assignments run in order, so the first ones stay applied even if a
            // later one throws that exception.
            try
            {
                this.Text = F1[0];
                this.label2.Text = F1[1];
                this.textBox1.Text = F1[2];
                this.label1.Text = F1[3];
                this.label3.Text = F1[4];
                this.radioButton1.Text = F1[5];
                this.radioButton2.Text = F1[6];
                this.label6.Text = F1[7];
                this.label4.Text = F1[8];
                this.label5.Text = F1[9];
                this.button2.Text = F1[10];
                this.button1.Text = F1[11];
                this.button6.Text = F1[12];
                this.button5.Text = F1[13];
                txt14 = F1[14];
                txt15 = F1[15];
                txt16 = F1[16];
                txt17 = F1[17];
                txt18 = F1[18];
                txt19 = F1[19];
                txt20 = F1[20];
                txt21 = F1[21];
                txt22 = F1[22];
                txt23 = F1[23];
                txt24 = F1[24];
                txt25 = F1[25];
                txt26 = F1[26];
                txt27 = F1[27];
                txt28 = F1[28];
                txt29 = F1[29];
                txt30 = F1[30];
                txt31 = F1[31];
                txt32 = F1[32];

            }
            catch (System.NullReferenceException) { ;; }
        }

        #endregion

        /// <summary>
        /// A DeverEditoru instance fills listBox1 with the drawing's alignments. The form's three
        /// alignment lists are then pointed at that instance's lists, so both share the same list
        /// objects rather than copies.
        /// </summary>
        private void loadDefaults()
        {
            DeverEditoru dever = new DeverEditoru();
            dever.NoAlignment = txt32;
            dever.listBoxGeneral = listBox1;
            dever.Guzergahloader(dever.listBoxGeneral);
            Tum_Alignment_list = dever.Tum_Alignment_list;
            Tum_AlignmentStyleID_list = dever.Tum_AlignmentStyleID_list;
            Tum_AlignmentID_list = dever.Tum_AlignmentID_list;
        }

        /// <summary>
        /// Puts 20 empty rows in profilGridView1 and fills both combo boxes. comboBox1 selects
        /// index 2 when it has more than two items and otherwise index 0: five styles select the
        /// third, two styles select the first. comboBox2 selects index 1 when it has more than one
        /// item. The three buttons start disabled. DgColumnWidth reads columns 0 to 2, so the grid
        /// must already have three columns at this point.
        /// </summary>
        public void SetControlDefaults()
        {
            radioButton1.Checked = true;
            radioButton2.Checked = false;
            tabloyaRowEkle(profilGridView1, 20);
            profileStyleComboBox();
            profileLabelSetComboBox();

            if (comboBox1.Items.Count > 0)
                comboBox1.SelectedIndex = comboBox1.Items.Count > 2 ? 2 : 0;

            if (comboBox2.Items.Count > 0)
                comboBox2.SelectedIndex = comboBox2.Items.Count > 1 ? 1 : 0;

            button2.Enabled = false;
            button1.Enabled = false;
            button4.Enabled = false;
            DgColumnWidth();
        }

        /// <summary>
        /// With sutun equal to 3, it adds the Km, Kot and Kurp Boyu columns. Any other value adds
        /// only Km and Kot. Headers come from txt14 to txt16, so it must run after setTexts.
        /// </summary>
        public void profilTabloSutunAyar(DataGridView dg, int sutun)
        {
            if (sutun == 3)
            {
                dg.Columns.Add("Km", txt14);
                dg.Columns.Add("Kot", txt15);
                dg.Columns.Add("Kurp Boyu", txt16);
            }
            else
            {
                dg.Columns.Add("Km", txt14);
                dg.Columns.Add("Kot", txt15);
            }
        }

        /// <summary>
        /// Adds satir rows, each built from a one-cell array holding an empty string; zero or a
        /// negative count adds nothing.
        /// </summary>
        public void tabloyaRowEkle(DataGridView tablo, int satir)
        {
            for (int i = 0; i < satir; i++)
            {
                tablo.Rows.Add(new object[] { "" });
            }
        }

        /// <summary>
        /// Gives the first three grid columns a fixed width of 90; it throws if the grid has fewer
        /// than three columns.
        /// </summary>
        private void DgColumnWidth()
        {
            DataGridViewColumn kmColumn = profilGridView1.Columns[0];
            DataGridViewColumn kotColumn = profilGridView1.Columns[1];
            DataGridViewColumn kurpColumn = profilGridView1.Columns[2];
            int width = 90;
            kmColumn.Width = width;
            kotColumn.Width = width;
            kurpColumn.Width = width;
        }

        /// <summary>
        /// Rebuilds comboBox1 and ProfileStyleList together from the drawing's profile styles,
        /// inside a document lock and a transaction. Each style is added to both only if it opens
        /// as a ProfileStyle, so the two stay index-aligned.
        /// </summary>
        private void profileStyleComboBox()
        {
            comboBox1.Items.Clear();
            ProfileStyleList.Clear();

            try
            {
                using (this.AcadDoc.LockDocument())
                {
                    // The transaction is held both in tr, which disposes it, and in this.str,
                    // through which it is committed.
                    using (Autodesk.AutoCAD.DatabaseServices.Transaction tr = this.str = this.AcadDoc.Database.TransactionManager.StartTransaction())
                    {
                        Autodesk.Civil.DatabaseServices.Styles.ProfileStyleCollection styles = CivDoc.Styles.ProfileStyles;

                        foreach (ObjectId styleId in styles)
                        {
                            Autodesk.Civil.DatabaseServices.Styles.ProfileStyle style = styleId.GetObject(OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Styles.ProfileStyle;

                            if (style != null)
                            {
                                comboBox1.Items.Add(style.Name);
                                ProfileStyleList.Add(style);
                            }
                        }

                        this.str.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                // On any failure both the combo box and the list are emptied, so a half-filled
                // pair never stays out of step, and the error is written to the command line.
                comboBox1.Items.Clear();
                ProfileStyleList.Clear();
                ed.WriteMessage("\nProfil stilleri okunamadı: " + ex.Message + "\n");
            }
        }

        /// <summary>
        /// Does the same as profileStyleComboBox, but for profile label set styles, filling
        /// comboBox2 and ProfileLabelSetList in matching order.
        /// </summary>
        private void profileLabelSetComboBox()
        {
            comboBox2.Items.Clear();
            ProfileLabelSetList.Clear();

            try
            {
                using (this.AcadDoc.LockDocument())
                {
                    using (Autodesk.AutoCAD.DatabaseServices.Transaction tr = this.str = this.AcadDoc.Database.TransactionManager.StartTransaction())
                    {
                        Autodesk.Civil.DatabaseServices.Styles.ProfileLabelSetStyleCollection labelSets = CivDoc.Styles.LabelSetStyles.ProfileLabelSetStyles;

                        foreach (ObjectId labelSetId in labelSets)
                        {
                            Autodesk.Civil.DatabaseServices.Styles.ProfileLabelSetStyle labelSet = labelSetId.GetObject(OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Styles.ProfileLabelSetStyle;

                            if (labelSet != null)
                            {
                                comboBox2.Items.Add(labelSet.Name);
                                ProfileLabelSetList.Add(labelSet);
                            }
                        }

                        this.str.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                comboBox2.Items.Clear();
                ProfileLabelSetList.Clear();
                ed.WriteMessage("\nProfil etiket setleri okunamadı: " + ex.Message + "\n");
            }
        }

        #region profildenEditle


        /// <summary>
        /// Removes the ProfileList entry at listBox2's current selection. With no selection the
        /// index is -1 and RemoveAt throws.
        /// </summary>
        public void clearProfile(Autodesk.Civil.DatabaseServices.Profile profile)
        {
            this.ProfileList.RemoveAt(listBox2.SelectedIndex);
        }

        /// <summary>
        /// Finds the alignment by using listBox1's index into CivDoc.GetAlignmentIds(), and the
        /// profile by using listBox2's index into that alignment's profile ids. Both list boxes
        /// must therefore be in the same order as those id collections. The PVI nearest to (KmOld,
        /// elevationOld) gets the new station and elevation. Then, depending on lengthNew and the
        /// grid row, it is replaced or kept. The transaction is committed only at the end, so the
        /// early return leaves it uncommitted.
        /// </summary>
        public void EditPVI(double KmOld, double elevationOld, double KmNew, double elevationNew, double lengthNew, int row)
        {
            using (this.AcadDoc.LockDocument())
            {
                using (Autodesk.AutoCAD.DatabaseServices.Transaction tr = this.str = this.AcadDoc.Database.TransactionManager.StartTransaction())
                {
                    this.ed.WriteMessage("\n SelIndex: " + listBox2.SelectedIndex.ToString() + " \n");
                    Autodesk.AutoCAD.DatabaseServices.ObjectId allgnId = CivDoc.GetAlignmentIds()[listBox1.SelectedIndex];
                    this.ed.WriteMessage("\n AlignId: " + allgnId.ToString() + " \n");

                    Autodesk.Civil.DatabaseServices.Alignment a = tr.GetObject(allgnId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Alignment;

                    this.ed.WriteMessage("\n Aligment: " + allgnId.ToString() + " \n");
                    Autodesk.Civil.DatabaseServices.Profile profile = tr.GetObject(a.GetProfileIds()[listBox2.SelectedIndex], Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite) as Autodesk.Civil.DatabaseServices.Profile;

                    Autodesk.Civil.DatabaseServices.ProfileEntityCollection profileEntities = profile.Entities;
                    if (profile == null)
                    {
                        ed.WriteMessage(txt17);
                        return;
                    }

                    // GetPVIAt looks up the existing PVI from the old station and elevation as
                    // shown in the grid row before the edit.
                    Autodesk.Civil.DatabaseServices.ProfilePVI oldPvi = profile.PVIs.GetPVIAt(KmOld, elevationOld); ;


                    oldPvi.Station = KmNew;
                    oldPvi.Elevation = elevationNew;



                    // A non-zero lengthNew replaces the PVI with one that carries a symmetric
                    // parabolic vertical curve of that length at the new station and elevation.
                    if (lengthNew != 0)
                    {
                        profile.PVIs.Remove(oldPvi);
                        profile.PVIs.AddPVISymParabola(KmNew, elevationNew, lengthNew);
                    }
                    else
                    {
                        // With lengthNew at 0, rows 0 and RowCount - 2 keep their existing PVI
                        // object and only get the new position; any other row is removed and
                        // re-added as a plain PVI. With RowCount 21, rows 0 and 19 are moved in
                        // place, while row 5 is replaced.
                        if (row != 0 && row != profilGridView1.RowCount - 2)
                        {
                            profile.PVIs.Remove(oldPvi);
                            profile.PVIs.AddPVI(KmNew, elevationNew);
                        }
                        else
                        {
                            oldPvi.Station = KmNew;
                            oldPvi.Elevation = elevationNew;

                        }
                    }

                    tr.Commit();

                }
            }
        }

        #endregion

        #region ############################################### Toplu Band Stilleri ###############################################

        /// <summary>
        /// Applies one set of options to every selected band style that is a SectionDataBandStyle
        /// or a SectionSegmentBandStyle, all in one transaction. Ids that are null or invalid, not
        /// band styles, or of another band type are skipped without being counted. Any exception
        /// before Commit leaves the whole batch uncommitted. The result counts the band styles
        /// changed, the distinct label styles processed and the text components changed.
        /// </summary>
        private ApplyBandResult SectionDataBandStillerineTopluAyarUygula(Document doc, ProfileBandBulkOptions options)
        {
            ApplyBandResult result = new ApplyBandResult();
            // Label styles can be shared between band styles. This set makes each shared label
            // style get processed and counted once: if two bands use the same major station label
            // style, LabelStyleCount rises by 1, not 2.
            HashSet<ObjectId> processedLabelStyleIds = new HashSet<ObjectId>();

            using (doc.LockDocument())
            using (Transaction acTrans = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId branId in options.SelectedBandStyleIds)
                {
                    if (branId.IsNull || !branId.IsValid)
                        continue;

                    BandStyle bandStyle = acTrans.GetObject(branId, OpenMode.ForWrite) as BandStyle;
                    if (bandStyle == null)
                        continue;

                    if (!(bandStyle is SectionDataBandStyle) && !(bandStyle is SectionSegmentBandStyle))
                        continue;

                    // Band/yazı değerleri mm cinsinden alınır,
                    // Civil 3D API'sine çizim birimi olarak verilir.
                    bandStyle.BandHeight = MillimeterToDrawingUnit(
                        doc.Database, options.BandHeight);

                    // Each option value is in millimetres and is converted for this database; the
                    // band's TextHeight takes the title text height option.
                    bandStyle.TextBoxWidth = MillimeterToDrawingUnit(
                        doc.Database, options.TextBoxWidth);

                    bandStyle.OffsetFromBand = MillimeterToDrawingUnit(
                        doc.Database, options.OffsetFromBand);

                    bandStyle.TextHeight = MillimeterToDrawingUnit(
                        doc.Database, options.TitleTextHeight);

                    // The title label style gets the title text height as well, and the number of
                    // text components it changed is added to the total.
                    int styleTextCount = BandBaslikEtiketStilineYaziBoyuUygula(
                        acTrans,
                        bandStyle.TitleTextLabelStyleId,
                        options.TitleTextHeight,
                        doc.Database);

                    result.TextComponentCount += styleTextCount;
                    // BandStyleCount rises for every band style that passed the type check,
                    // whether or not any label style is added below.
                    result.BandStyleCount++;

                    List<ObjectId> criticalLabelStyleIds = new List<ObjectId>();

                    // Each option flag adds one label style id from a section data band:
                    // MajorStation adds the major increment style, MinorStation the minor
                    // increment style, HorizontalGeometryPoint the centerline style,
                    // VerticalGeometryPoint the grade breaks style, StationEquation the sample
                    // line vertices style, and IncrementalDistance the incremental distance style.
                    SectionDataBandStyle sectionDataBandStyle = bandStyle as SectionDataBandStyle;
                    if (sectionDataBandStyle != null)
                    {
                        if (options.MajorStation)
                            criticalLabelStyleIds.Add(sectionDataBandStyle.MajorIncrementLabelStyleId);

                        if (options.MinorStation)
                            criticalLabelStyleIds.Add(sectionDataBandStyle.MinorIncrementLabelStyleId);

                        if (options.HorizontalGeometryPoint)
                            criticalLabelStyleIds.Add(sectionDataBandStyle.CenterlineLabelStyleId);

                        if (options.VerticalGeometryPoint)
                            criticalLabelStyleIds.Add(sectionDataBandStyle.GradeBreaksLabelStyleId);

                        if (options.StationEquation)
                            criticalLabelStyleIds.Add(sectionDataBandStyle.SampleLineVerticesLabelStyleId);

                        if (options.IncrementalDistance)
                            criticalLabelStyleIds.Add(sectionDataBandStyle.IncrementalDistanceLabelStyleId);
                    }

                    SectionSegmentBandStyle sectionSegmentBandStyle = bandStyle as SectionSegmentBandStyle;
                    if (sectionSegmentBandStyle != null)
                    {
                        // SectionSegmentBandStyle için tek kritik label alanı vardır: SegmentsLabelStyleId.
                        // Bu alan seçeneklerden bağımsız her zaman eklenir.
                        criticalLabelStyleIds.Add(sectionSegmentBandStyle.SegmentsLabelStyleId);
                    }

                    // Label style ids that are null, invalid or already handled by an earlier band
                    // are skipped. Only newly processed styles are added to processedLabelStyleIds
                    // and counted.
                    foreach (ObjectId labelStyleId in criticalLabelStyleIds)
                    {
                        if (labelStyleId.IsNull || !labelStyleId.IsValid)
                            continue;

                        if (processedLabelStyleIds.Contains(labelStyleId))
                            continue;

                        int styleTextComponentCount = KritikEtiketStilineAyarUygula(
                            acTrans,
                            labelStyleId,
                            options,
                            doc.Database);

                        processedLabelStyleIds.Add(labelStyleId);
                        result.LabelStyleCount++;
                        result.TextComponentCount += styleTextComponentCount;
                    }
                }

                // Component contents, colours and width factors are applied once for the whole
                // batch, after the band loop and inside the same transaction.
                result.TextComponentCount += ComponentIcerikleriniUygula(
                    acTrans,
                    options.ComponentContents,
                    options.ComponentColors, options.ComponentWidthFactors);

                acTrans.Commit();
            }

            return result;
        }

        #endregion

        #region ############################################### Toplu Section Band Aktarımı ###############################################

        /// <summary>
        /// Returns the ids of every SectionView in model space, in model space order. Entities in
        /// other layouts are not included. A null document gives an empty list, and so does a
        /// missing block table or model space record.
        /// </summary>
        private List<ObjectId> TumSectionViewIdleriniAl(Document doc)
        {
            List<ObjectId> ids = new List<ObjectId>();

            if (doc == null)
                return ids;

            using (doc.LockDocument())
            using (Transaction acTrans = doc.Database.TransactionManager.StartTransaction())
            {
                BlockTable bt = acTrans.GetObject(doc.Database.BlockTableId, OpenMode.ForRead) as BlockTable;

                if (bt == null)
                    return ids;

                BlockTableRecord btr = acTrans.GetObject(
                    bt[BlockTableRecord.ModelSpace],
                    OpenMode.ForRead) as BlockTableRecord;

                if (btr == null)
                    return ids;

                foreach (ObjectId objectId in btr)
                {
                    // Every model space entity is opened just to test its type, so the cost grows
                    // with the size of model space.
                    SectionView sectionView = acTrans.GetObject(objectId, OpenMode.ForRead) as SectionView;

                    if (sectionView != null)
                    {
                        ids.Add(objectId);
                    }
                }

                acTrans.Commit();
            }

            return ids;
        }

        /// <summary>
        /// Copies one Section View's band settings onto the bands of one target Section View. The
        /// target's bands are read before this method's transaction starts. Each source band is
        /// paired with a target band by AktarimIcinEslesenBandBul, which gets usedTargetIndexes, a
        /// set shared by all source bands in this call. A source band is counted as skipped when it
        /// has no match, when the match has an unusable id, or when the match is not a section data
        /// or section segment band.
        /// </summary>
        private void TekSectionVieweBandOzellikleriniAktar(
            Document doc,
            List<ProfileDataBandStyleInfo> sourceBands,
            ObjectId targetSectionViewId,
            out int matchedBandCount,
            out int skippedBandCount)
        {
            matchedBandCount = 0;
            skippedBandCount = 0;

            List<ProfileDataBandStyleInfo> targetBands = SectionViewBandStilleriniOku(doc, targetSectionViewId);
            HashSet<int> usedTargetIndexes = new HashSet<int>();

            using (doc.LockDocument())
            using (Transaction acTrans = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (ProfileDataBandStyleInfo sourceBand in sourceBands)
                {
                    ProfileDataBandStyleInfo targetBand = AktarimIcinEslesenBandBul(targetBands, sourceBand, usedTargetIndexes);

                    if (targetBand == null || targetBand.Id.IsNull || !targetBand.Id.IsValid)
                    {
                        skippedBandCount++;
                        continue;
                    }

                    BandStyle bandStyle = acTrans.GetObject(targetBand.Id, OpenMode.ForWrite) as BandStyle;

                    if (bandStyle == null || (!(bandStyle is SectionDataBandStyle) && !(bandStyle is SectionSegmentBandStyle)))
                    {
                        skippedBandCount++;
                        continue;
                    }

                    // The source values are in millimetres and are converted to this drawing's
                    // units, as in the bulk apply.
                    bandStyle.BandHeight = MillimeterToDrawingUnit(doc.Database, sourceBand.BandHeight);
                    bandStyle.TextBoxWidth = MillimeterToDrawingUnit(doc.Database, sourceBand.TextBoxWidth);
                    bandStyle.OffsetFromBand = MillimeterToDrawingUnit(doc.Database, sourceBand.OffsetFromBand);
                    bandStyle.TextHeight = MillimeterToDrawingUnit(doc.Database, sourceBand.TitleTextHeight);

                    // Core/Objects panelindeki Component Sequences içindeki gerçek component text değerleri hedef band stiline yazılır.
                    Dictionary<string, int> targetGroupIndex = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);

                    // Target components are paired with source components per group name, ignoring
                    // case, and a null group counts as an empty name. The nth target component in
                    // a group asks for the source match at position n: two target components in
                    // the same group look up positions 0 and 1. The counter advances even when no
                    // source match is found.
                    foreach (BandComponentContentInfo targetComponent in targetBand.Components)
                    {
                        if (targetComponent == null || targetComponent.ComponentId.IsNull || !targetComponent.ComponentId.IsValid)
                            continue;

                        int idx = 0;
                        string safeGroup = targetComponent.GroupName ?? "";
                        if (targetGroupIndex.ContainsKey(safeGroup))
                            idx = targetGroupIndex[safeGroup];

                        BandComponentContentInfo sourceComponent = AktarimIcinEslesenComponentBul(sourceBand.Components, targetComponent, idx);
                        targetGroupIndex[safeGroup] = idx + 1;

                        if (sourceComponent == null)
                            continue;

                        LabelStyleTextComponent textComponent = acTrans.GetObject(targetComponent.ComponentId, OpenMode.ForWrite) as LabelStyleTextComponent;
                        if (textComponent == null)
                            continue;

                        // Contents, height and colour are each set in their own try block, so a
                        // component that lacks one property still gets the others. A missing
                        // source text becomes an empty string.
                        try
                        {
                            textComponent.Text.Contents.Value = sourceComponent.Contents ?? "";
                        }
                        catch
                        {
                        }

                        try
                        {
                            // A height is copied only when it is above 1e-9, so a zero or unset
                            // source height leaves the target height unchanged.
                            if (sourceComponent.TextHeightDrawing > 0.000000001)
                                textComponent.Text.Height.Value = sourceComponent.TextHeightDrawing;
                        }
                        catch
                        {
                            // Component tipine göre Text.Height tanımlı olmayabilir.
                        }

                        try
                        {
                            // Only the red, green and blue parts are copied into an AutoCAD true
                            // colour; the alpha channel is dropped.
                            System.Drawing.Color c = sourceComponent.ComponentColor;
                            textComponent.Text.Color.Value = Autodesk.AutoCAD.Colors.Color.FromRgb(c.R, c.G, c.B);
                        }
                        catch
                        {
                            // Bazı composite componentlerde Text.Color tanımlı olmayabilir.
                        }
                    }

                    // The band counts as matched once its sizes are written, even if none of its
                    // components found a source match.
                    matchedBandCount++;
                }

                acTrans.Commit();
            }
        }

        /// <summary>
        /// Returns a Turkish status text, with errors starting "HATA:". The source bands are read
        /// first, and the work stops if there are none. The targets are then every other Section
        /// View in model space, or one view the user picks. Each target is processed on its own, so
        /// a failure is written to the command line and the loop moves on. A regen follows the
        /// loop.
        /// </summary>
        private string SectionBandOzellikleriniAktar(Document doc, ObjectId sourceSectionViewId, bool allSectionViews)
        {
            if (doc == null || sourceSectionViewId.IsNull || !sourceSectionViewId.IsValid)
                return "HATA: Kaynak Section View bulunamadı.";

            List<ProfileDataBandStyleInfo> sourceBands;

            try
            {
                sourceBands = SectionViewBandStilleriniOku(doc, sourceSectionViewId);
            }
            catch (Exception ex)
            {
                return "HATA: Kaynak Section View okunamadı. " + ex.Message;
            }

            if (sourceBands.Count == 0)
                return "HATA: Kaynak Section View içinde aktarılacak band bulunamadı.";

            List<ObjectId> targetIds = new List<ObjectId>();

            // When allSectionViews is set, the source view is taken out of the list so it is never
            // written onto itself.
            if (allSectionViews)
            {
                foreach (ObjectId id in TumSectionViewIdleriniAl(doc))
                {
                    if (id != sourceSectionViewId)
                        targetIds.Add(id);
                }
            }
            else
            {
                try
                {
                    // Focus moves to the drawing window so the pick prompt can take input while
                    // the form is open. The second argument of AddAllowedClass asks for an exact
                    // SectionView class match.
                    Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView();

                    PromptEntityOptions peo = new PromptEntityOptions(
                        "\nBand özelliklerinin aktarılacağı hedef Section View / enkesiti seçin: ");

                    peo.SetRejectMessage("\nSeçilen nesne bir Civil 3D Section View değil.");
                    peo.AddAllowedClass(typeof(SectionView), true);

                    PromptEntityResult per = doc.Editor.GetEntity(peo);

                    if (per.Status != PromptStatus.OK)
                        return "Aktarım iptal edildi.";

                    if (per.ObjectId == sourceSectionViewId)
                        return "HATA: Kaynak Section View hedef olarak seçilemez.";

                    targetIds.Add(per.ObjectId);
                }
                catch (Exception ex)
                {
                    return "HATA: Hedef Section View seçilemedi. " + ex.Message;
                }
            }

            // This happens when model space holds no Section View other than the source.
            if (targetIds.Count == 0)
                return "Aktarılacak başka Section View bulunamadı.";

            int okView = 0;
            int okBand = 0;
            int noMatch = 0;

            foreach (ObjectId targetId in targetIds)
            {
                try
                {
                    int matched;
                    int skipped;

                    // okView counts only targets that finished without an exception, so their band
                    // counts are added, and a failed target adds nothing.
                    TekSectionVieweBandOzellikleriniAktar(doc, sourceBands, targetId, out matched, out skipped);

                    okView++;
                    okBand += matched;
                    noMatch += skipped;
                }
                catch (Exception ex)
                {
                    doc.Editor.WriteMessage("\n[ENKESITBAND AKTAR] Hedef Section View: " + targetId.ToString() + " | " + ex.Message + "\n");
                }
            }

            doc.Editor.Regen();

            // Counts are formatted with the invariant culture. With 3 views, 10 matched bands and
            // 2 unmatched bands, the text reads "3 Section View / enkesite aktarıldı. 10 band
            // eşleşti, 2 band eşleşmedi."; with no unmatched bands it ends after "eşleşti.".
            return okView.ToString(System.Globalization.CultureInfo.InvariantCulture) + " Section View / enkesite aktarıldı. " + okBand.ToString(System.Globalization.CultureInfo.InvariantCulture) + " band eşleşti" + (noMatch > 0 ? ", " + noMatch.ToString(System.Globalization.CultureInfo.InvariantCulture) + " band eşleşmedi." : ".");
        }

        #endregion
    }
}
