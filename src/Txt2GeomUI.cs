/*
 * Hosts a Windows Forms dialog inside AutoCAD where the user picks a Windows font family, bold and
 * italic styles and a region flag, then selects TEXT and MTEXT entities in the drawing. The font
 * controls feed one shared state: the name, style and size fields are rebuilt into m_font by
 * CompileFont, and a failed build disables the convert button. Pressing that button hides the
 * form, locks the document, opens a transaction and runs a filtered selection. Each picked
 * entity's string, height, position, rotation and colour are then passed with m_font and the
 * region flag to txtConverterECedit. Two other selection routines zoom to each single-line text
 * and queue the TXTEXP command on it instead.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

using DialogResult = System.Windows.Forms.DialogResult;

using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Colors;

using Autodesk.Civil.ApplicationServices;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Color = Autodesk.AutoCAD.Colors.Color;

namespace _valmeTia
{
    public class Txt2GeomUI : Form
    {
        /// <summary>
        /// Font family, style and size that CompileFont combines into m_font; they start from the
        /// preview text box's designer font.
        /// </summary>
        private FontFamily m_drawingFontFam;
        private FontStyle m_drawingFontStyle;
        private float m_sz;
        private Font m_font;
        private bool m_bold = false;
        private bool m_italisized = false;
        /// <summary>
        /// Set only by the region check box and forwarded unchanged to every txtConverterECedit
        /// call.
        /// </summary>
        private bool m_asRegion = false;
        /// <summary>
        /// Stays null until the preview text box first loses focus.
        /// </summary>
        private string m_textString;
        private string m_fontName;
        /// <summary>
        /// No code in this class assigns anything but 1, so TextHeight always reports 1.
        /// </summary>
        private double m_height = 1;
        private bool m_isValid;
        private int counter = 0;
        /// <summary>
        /// Four slots, exactly the number of filter entries each selection routine writes (indices
        /// 0 to 3). The same array is overwritten on every selection.
        /// </summary>
        private TypedValue[] acadFilterValues = new TypedValue[4];
        /// <summary>
        /// Public transaction fields assigned by using statements, so once each routine returns
        /// they refer to a disposed transaction.
        /// </summary>
        public Transaction str;
        public Transaction strX;
        private System.Windows.Forms.Button btnPlaceGeom;
        private System.Windows.Forms.CheckBox chkBxAsReg;
        private System.Windows.Forms.GroupBox grpBoxFont;
        private System.Windows.Forms.CheckBox chkBxItalic;
        private System.Windows.Forms.CheckBox chkBxBold;
        private System.Windows.Forms.ComboBox ComboFontCollection;
        private System.Windows.Forms.Label lblFontName;
        private System.Windows.Forms.TextBox txtBxText;
        private System.Windows.Forms.Label lblTxt2Convert;
        private System.Windows.Forms.Button button1;
        /// <summary>
        /// These are captured once when the form is constructed, so they stay bound to the document
        /// that was active at that moment even if the user switches drawings.
        /// </summary>
        private CivilDocument CivDoc = CivilApplication.ActiveDocument;
        private Autodesk.AutoCAD.ApplicationServices.Document AcadDoc = AcadApp.DocumentManager.MdiActiveDocument;
        private Editor ed = AcadApp.DocumentManager.MdiActiveDocument.Editor;
        private Autodesk.AutoCAD.DatabaseServices.Database db = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase;
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Seeds the font state from the preview box's font (Arial, 20.25) so that the first
        /// CompileFont has a valid size and style to reuse.
        /// </summary>
        public Txt2GeomUI()
        {
            InitializeComponent();
            m_font = txtBxText.Font;
            m_fontName = m_font.Name;
            m_drawingFontStyle = m_font.Style;
            m_sz = m_font.Size;
            m_height = 1;
            m_drawingFontFam = m_font.FontFamily;
            // populate the list box on the UI with a list of the available fonts
            PopulateListBoxWithFonts();
        }
        //
        // properties that provide other classes with the values selected in this UI
        public string TextString
        {
            // Holds the text box contents captured at its last Leave event, not its live text.
            get
            {
                return m_textString;
            }
        }
        public double TextHeight
        {
            get
            {
                return m_height;
            }
        }
        public Font TextFont
        {
            get
            {
                return m_font;
            }
        }
        //
        // now onto UI programming, controls event handling and such
        private void PopulateListBoxWithFonts()
        {
            // add all the fonts as strings in the list box
            foreach (FontFamily ff in FontFamily.Families)
            {
                // Both collections are filled because the combo's AutoCompleteSource is
                // CustomSource, so typed suggestions come only from AutoCompleteCustomSource.
                ComboFontCollection.Items.Add(ff.Name);
                ComboFontCollection.AutoCompleteCustomSource.Add(ff.Name); /* completes the sentence where user typed*/
            }

        }

        /// <summary>
        /// Keeps the current size and style and swaps only the family name. Success previews the
        /// font and enables conversion; failure disables the convert button.
        /// </summary>
        private void ComboFontCollection_SelectedValueChanged(object sender, EventArgs e)
        {
            m_fontName = ComboFontCollection.SelectedItem.ToString();
            m_isValid = CompileFont();
            if (!m_isValid)
            {
                ShowWarning();
            }
            else
            {
                UpdateSampleFont();
            }
        }

        /// <summary>
        /// Cancels any character that ValidateKeyPress rejects by marking the event handled before
        /// the text box sees it.
        /// </summary>
        private void txtBoxHeight_KeyPress(object sender, KeyPressEventArgs e)
        {
            // use this simple routine to limit data entering to numbers, period && backspace
            if (ValidateKeyPress((int)e.KeyChar))
            {
                e.Handled = true;
            }
        }
        private void KeyPressDelegate(object sender, KeyPressEventArgs e)
        {
            if (ValidateKeyPress((int)e.KeyChar))
            {
                e.Handled = true;
            }
        }
        /// <summary>
        /// Returns false (allow) for codes 8, 34, 39 and 43 through 57. Every other code, including
        /// the listed 35 to 38 and 40 to 42 cases that merely break, reaches the final return true
        /// (block). For example, code 50 returns false and is typed, while code 65 falls through
        /// and is blocked.
        /// </summary>
        private bool ValidateKeyPress(int TestSubject)
        {
            switch (TestSubject)
            {
                case 8: { return false; }
                case 34: { return false; }
                case 39: { return false; }
                case 43: { return false; }
                case 44: { return false; }
                case 45: { return false; }
                case 46: { return false; }
                case 47: { return false; }
                case 48: { return false; }
                case 49: { return false; }
                case 50: { return false; }
                case 51: { return false; }
                case 52: { return false; }
                case 53: { return false; }
                case 54: { return false; }
                case 55: { return false; }
                case 56: { return false; }
                case 57: { return false; }
                case 35: {	break;}
                case 36: {	break;}
                case 37: {	break;}
                case 38: {	break;}
                case 40: {	break;}
                case 41: {	break;}
                case 42: {	break;}
            }
            // return false to allow, true to stop keypress
            return true;
        }


        /// <summary>
        /// Clears whichever TextBox raised the event.
        /// </summary>
        private void dblClickDelegate(object sender, EventArgs e)
        {
            TextBox txtBx = sender as TextBox;
            txtBx.Text = "";
        }

        /// <summary>
        /// Turning Return into a Tab keystroke moves focus to the next control in tab order.
        /// </summary>
        private void KeyDownDelegate(object sender, KeyEventArgs e)
        {
            // use the return key to jump to next tab's value
            if (e.KeyCode == Keys.Return)
            {
                SendKeys.Send("{TAB}");
            }
        }

        private void txtBoxHeight_TextChanged(object sender, EventArgs e)
        {
        }
        /// <summary>
        /// Captures the typed text only on focus loss, which is where TextString gets its value.
        /// </summary>
        private void txtBxText_Leave(object sender, EventArgs e)
        {
            m_textString = (sender as TextBox).Text;
        }

        private void btnPlaceGeom_MouseClick(object sender, MouseEventArgs e)
        {
        }

        /// <summary>
        /// new FontFamily throws when no installed family has that name, and new Font throws when
        /// the family lacks the requested style. Either failure returns false. If only the second
        /// call fails, m_drawingFontFam has already changed while m_font keeps the previous font.
        /// </summary>
        private bool CompileFont()
        {
            try
            {
                m_drawingFontFam = new FontFamily(m_fontName);
                m_font = new Font(m_drawingFontFam, m_sz, m_drawingFontStyle);
                return true;
            }
            catch
            {
                return false;
            }

        }

        /// <summary>
        /// Applying m_font to the preview box shows the user the chosen face before conversion.
        /// </summary>
        private void UpdateSampleFont()
        {
            btnPlaceGeom.Enabled = true;
            txtBxText.Font = m_font;
        }
        private void ShowWarning()
        {
            btnPlaceGeom.Enabled = false;
        }



        /// <summary>
        /// UpdatedFontStyle must run before CompileFont, because CompileFont reads
        /// m_drawingFontStyle.
        /// </summary>
        private void chkBxBold_CheckedChanged(object sender, EventArgs e)
        {
            m_bold = (sender as CheckBox).Checked;
           
            UpdatedFontStyle();
            m_isValid = CompileFont();
            if (!m_isValid)
            {
                ShowWarning();
            }
            else
            {
                UpdateSampleFont();
            }
        }

        private void chkBxItalic_CheckedChanged(object sender, EventArgs e)
        {
            m_italisized = (sender as CheckBox).Checked;
            UpdatedFontStyle();
            m_isValid = CompileFont();
            if (!m_isValid)
            {
                ShowWarning();
            }
            else
            {
                UpdateSampleFont();
            }
        }

        /// <summary>
        /// Unlike the style boxes this does not rebuild the font; the flag is only read when
        /// entities are converted.
        /// </summary>
        private void chkBxAsReg_CheckedChanged(object sender, EventArgs e)
        {
            m_asRegion = (sender as CheckBox).Checked;
        }

        /// <summary>
        /// Checks run in order and later ones overwrite earlier ones. With bold and italic both
        /// set, the style becomes Bold, then Italic, then finally Bold | Italic.
        /// </summary>
        private void UpdatedFontStyle()
        {
            // regular as default, see if user requests bolding or italic styles
            m_drawingFontStyle = FontStyle.Regular;
            if (m_bold)
                m_drawingFontStyle = FontStyle.Bold;
            if (m_italisized)
                m_drawingFontStyle = FontStyle.Italic;
            if (m_bold && m_italisized)
            {
                m_drawingFontStyle = FontStyle.Bold | FontStyle.Italic;
            }
        }

        private void button1_Click(object sender, EventArgs e)
        {
            textSelect();
        }
        /// <summary>
        /// The filter "&lt;OR", TEXT, MTEXT, "OR&gt;" restricts the pick to single-line or
        /// multiline text. Only AcDbText entries are acted on: the view is zoomed to each one, it
        /// is made the implied selection, and TXTEXP followed by a space is queued to the command
        /// line. AcDbMText entries are only opened.
        /// </summary>
        private void textSelect()
        {
            using (AcadDoc.LockDocument())
            {
                using (this.strX = AcadDoc.Database.TransactionManager.StartTransaction())
                {
                    using (AcadDoc.LockDocument())
                    {
                        Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView();
                        FilteringObjects filt = new FilteringObjects();
                        counter = 0;

                        // counter walks the array indices 0 to 3. The opening and closing operator
                        // entries must bracket the two type entries or the filter is malformed.
                        acadFilterValues.SetValue(new TypedValue((int)DxfCode.Operator, "<OR"), counter);   // start of "or"
                        counter++;

                        acadFilterValues.SetValue(new TypedValue((int)DxfCode.Start, "TEXT"), counter);
                        counter++;
                        acadFilterValues.SetValue(new TypedValue((int)DxfCode.Start, "MTEXT"), counter);
                        counter++;
                        acadFilterValues.SetValue(new TypedValue((int)DxfCode.Operator, "OR>"), counter);
                        SelectionFilter filter = new SelectionFilter(acadFilterValues);

                      
                        PromptSelectionOptions multipleResults= new PromptSelectionOptions();
                        multipleResults.MessageForAdding = "\nSelect Objects";
                        PromptSelectionResult resFilteredSelection = ed.GetSelection(multipleResults, filter);
                        if (resFilteredSelection.Status == PromptStatus.OK)
                        {
                            // The form is shown again and kept on top only when the selection
                            // succeeds.
                            base.Show();
                            TopMost = true;
                            SelectionSet set1 = resFilteredSelection.Value;
                            Extents3d rcBound;

                            foreach (var o in set1)
                            {
                                if (o != null)
                                {
                                    switch (o.ObjectId.ObjectClass.Name)
                                    {
                                        //detail for Text**************************************************************
                                        case "AcDbText":
                                            DBText txtObj = strX.GetObject(o.ObjectId, OpenMode.ForRead) as DBText;

                                            rcBound = txtObj.GeometricExtents;
                                            // GeometricExtents is in world coordinates;
                                            // multiplying by the inverse of the current UCS matrix
                                            // expresses the box in the user's coordinate system
                                            // before zooming.
                                            rcBound.TransformBy(ed.CurrentUserCoordinateSystem.Inverse());
                                            // ZoomWin to the height of the highlighted text, looks best that way
                                            ZoomWin(ed, rcBound.MinPoint, rcBound.MaxPoint);


                                            ObjectId[] objectIds = { txtObj.ObjectId };
                                            // Set the implied selection to the object
                                            ed.SetImpliedSelection(objectIds);
                                            // execute the explode command
                                            AcadDoc.SendStringToExecute("TXTEXP", false, false, false);
                                            // SendStringToExecute only queues input, so the
                                            // command runs after this handler returns rather than
                                            // inside the open transaction. The lone space answers
                                            // the command's next prompt.
                                            AcadDoc.SendStringToExecute(" ", false, false, false);
                                            break;
                                        //***************************************************************************

                                        //detail for MText**************************************************************                        
                                        case "AcDbMText":
                                            MText mtextObj = strX.GetObject(o.ObjectId, OpenMode.ForRead) as MText;

                                            break;
                                        //***************************************************************************
                                    }
                                }
                            }
                        }
                    }
                    strX.Commit();
                }
            }
        }

        /// <summary>
        /// Same selection, zoom and TXTEXP queuing as textSelect, but under a single document lock
        /// and using the str transaction field.
        /// </summary>
        private void textSelectExplode()
        {
            using (AcadDoc.LockDocument())
            {
                using (str = AcadDoc.Database.TransactionManager.StartTransaction())
                {
                    Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView();
                    FilteringObjects filt = new FilteringObjects();
                    counter = 0;

                    acadFilterValues.SetValue(new TypedValue((int)DxfCode.Operator, "<OR"), counter);   // start of "or"
                    counter++;

                    acadFilterValues.SetValue(new TypedValue((int)DxfCode.Start, "TEXT"), counter);
                    counter++;
                    acadFilterValues.SetValue(new TypedValue((int)DxfCode.Start, "MTEXT"), counter);
                    counter++;
                    acadFilterValues.SetValue(new TypedValue((int)DxfCode.Operator, "OR>"), counter);
                    SelectionFilter filter = new SelectionFilter(acadFilterValues);




                    PromptSelectionOptions multipleResults = new PromptSelectionOptions();
                    multipleResults.MessageForAdding = "\nSelect Objects";
                    PromptSelectionResult resFilteredSelection = ed.GetSelection(multipleResults, filter);
                    if (resFilteredSelection.Status == PromptStatus.OK)
                    {
                        base.Show();
                        TopMost = true;
                        SelectionSet set1 = resFilteredSelection.Value;
                        Extents3d rcBound;

                        foreach (var o in set1)
                        {
                            if (o != null)
                            {
                                switch (o.ObjectId.ObjectClass.Name)
                                {
                                    //detail for Text**************************************************************
                                    case "AcDbText":
                                        DBText txtObj = str.GetObject(o.ObjectId, OpenMode.ForRead) as DBText;

                                        rcBound = txtObj.GeometricExtents;

                                        rcBound.TransformBy(ed.CurrentUserCoordinateSystem.Inverse());
                                        // ZoomWin to the height of the highlighted text, looks best that way
                                        ZoomWin(ed, rcBound.MinPoint, rcBound.MaxPoint);


                                        ObjectId[] objectIds = { txtObj.ObjectId };
                                        // Set the implied selection to the object
                                        ed.SetImpliedSelection(objectIds);

                                        // execute the explode command

                                        AcadDoc.SendStringToExecute("TXTEXP", false, false, false);
                                        AcadDoc.SendStringToExecute(" ", false, false, false);
                                        break;
                                    //***************************************************************************

                                    //detail for MText**************************************************************                        
                                    case "AcDbMText":
                                        MText mtextObj = str.GetObject(o.ObjectId, OpenMode.ForRead) as MText;

                                        break;
                                    //***************************************************************************
                                }
                            }
                        }

                    }
                   
                    str.Commit();
                }
            }
        }

        /// <summary>
        /// Queues TXTEXP against whatever is currently selected and reports true without checking
        /// the outcome.
        /// </summary>
        private Boolean selectedTextExplode()
        {
            AcadDoc.SendStringToExecute("TXTEXP", false, false, false);
            AcadDoc.SendStringToExecute(" ", false, false, false);
            return true;
        }
        /// <summary>
        /// Builds a view from the X and Y of the two corners and ignores Z. For min (2,3) and max
        /// (10,7), the centre is (6,5), the height 4 and the width 8. It always returns true.
        /// </summary>
        private Boolean ZoomWin(Editor ed, Point3d min, Point3d max)
        {
            // calculate the bottom left and top right points we want to zoom the view to
            Point2d llPoint = new Point2d(min.X, min.Y);
            Point2d urPoint = new Point2d(max.X, max.Y);

            ViewTableRecord view = new ViewTableRecord();

            // set the center of the zoom to the mid point of the two points
            view.CenterPoint = llPoint + ((urPoint - llPoint) / 2.0);

            // set the height of the view to the difference in y
            view.Height = urPoint.Y - llPoint.Y;
            view.Width = urPoint.X - llPoint.X;

            // update our current view
            ed.SetCurrentView(view);

            return true;
        }

        /// <summary>
        /// Wraps the message in newlines so it sits on its own command-line row.
        /// </summary>
        void yaz(string s)
        {
            ed.WriteMessage("\n" + s + "\n");
        }

        /// <summary>
        /// Hiding first lets the user pick in the drawing. If the selection is cancelled the form
        /// stays hidden, because Show is only reached on PromptStatus.OK.
        /// </summary>
        private void btnPlaceGeom_Click(object sender, EventArgs e)
        {
            // hide this UI form
            Hide();
            // this is where the creation takes place
            using (AcadDoc.LockDocument())
            {
                using (this.str = AcadDoc.Database.TransactionManager.StartTransaction())
                {
                    Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView();
                    FilteringObjects filt = new FilteringObjects();
                    counter = 0;

                    acadFilterValues.SetValue(new TypedValue((int)DxfCode.Operator, "<OR"), counter);   // start of "or"
                    counter++;

                    acadFilterValues.SetValue(new TypedValue((int)DxfCode.Start, "TEXT"), counter);
                    counter++;
                    acadFilterValues.SetValue(new TypedValue((int)DxfCode.Start, "MTEXT"), counter);
                    counter++;
                    acadFilterValues.SetValue(new TypedValue((int)DxfCode.Operator, "OR>"), counter);
                    SelectionFilter filter = new SelectionFilter(acadFilterValues);

                    PromptSelectionOptions multipleResults = new PromptSelectionOptions();
                    multipleResults.MessageForAdding = "\nSelect Objects";
                    PromptSelectionResult resFilteredSelection = ed.GetSelection(multipleResults, filter);
                    if (resFilteredSelection.Status == PromptStatus.OK)
                    {
                        base.Show();
                        TopMost = true;
                        SelectionSet set1 = resFilteredSelection.Value;
                        // ACI 1 is only the starting value; each branch overwrites it with the
                        // entity's own colour before the converter call.
                        Color aColor = Color.FromColorIndex(ColorMethod.ByAci, Convert.ToInt16(1));

                        foreach (var o in set1)
                        {
                            if (o != null)
                            {
                                switch (o.ObjectId.ObjectClass.Name)
                                {
                                    //detail for Text**************************************************************
                                    case "AcDbText":
                                        DBText txtObj = str.GetObject(o.ObjectId, OpenMode.ForRead) as DBText;

                                        aColor = txtObj.Color;

                                        
                                        #region Convert2Geom
                                        // The entity's own height, position and rotation are
                                        // paired with the dialog's font and region flag, so the
                                        // chosen font replaces the entity's text style.
                                        txtConverterECedit converso = new txtConverterECedit(txtObj.TextString, m_font, txtObj.Height, m_asRegion, txtObj.Position, txtObj.Rotation, aColor);
                                        #endregion

                                        break;
                                    //***************************************************************************

                                    //detail for MText**************************************************************                        
                                    case "AcDbMText":
                                        // Opened for write because SetAttachmentMovingLocation
                                        // changes the entity, switching its attachment to
                                        // bottom-left and moving Location so the text itself does
                                        // not shift.
                                        MText mtextObj = str.GetObject(o.ObjectId, OpenMode.ForWrite) as MText;


                                        mtextObj.SetAttachmentMovingLocation(AttachmentPoint.BottomLeft);
                                        Point3d position = mtextObj.Location;
                                        AttachmentPoint attachmentPoint = mtextObj.Attachment;


                                        // This DBText is never added to the database; it only
                                        // carries the MText's plain Text, colour, location, height
                                        // and rotation into the converter in the same shape as the
                                        // single-line case.
                                        DBText txtObj2 = new DBText();
                                        txtObj2.TextString = mtextObj.Text;

                                        txtObj2.Color = ((Autodesk.AutoCAD.DatabaseServices.Entity)mtextObj).Color;
                                        txtObj2.Position = mtextObj.Location;
                                        txtObj2.Height = mtextObj.TextHeight;
                                        txtObj2.Rotation = mtextObj.Rotation;

                                        double textWidth = mtextObj.ActualWidth;
                                        double textHeight = mtextObj.TextHeight;

                                        double insertionPointX = mtextObj.Location.X;
                                        double insertionPointY = mtextObj.Location.Y;
                                        double insertionPointZ = mtextObj.Location.Z;


                                        // the next sub performs the creation
                                        #region Convert2Geom
                                        aColor = txtObj2.Color;
                                        txtConverterECedit converto = new txtConverterECedit(txtObj2.TextString, m_font, txtObj2.Height, m_asRegion, txtObj2.Position, txtObj2.Rotation, aColor);
                                        #endregion

                                        break;
                                    //***************************************************************************
                                }
                            }
                        }
                    }
                    // The transaction is committed, which also keeps the attachment change made to
                    // each picked MText.
                    str.Commit();
                }
            }
        }

        /// <summary>
        /// Returns the vector from an attachment point to the bottom-left corner of a width by
        /// height box. For MiddleCenter with width 10 and height 4 the result is (-5, -2, 0);
        /// BottomLeft and unknown values give zero.
        /// </summary>
        private Vector3d CalculateOffset(double width, double height, AttachmentPoint attachmentPoint)
        {
            switch (attachmentPoint)
            {
                case AttachmentPoint.TopLeft: return new Vector3d(0, -height, 0);
                case AttachmentPoint.TopCenter: return new Vector3d(-width / 2, -height, 0);
                case AttachmentPoint.TopRight: return new Vector3d(-width, -height, 0);
                case AttachmentPoint.MiddleLeft: return new Vector3d(0, -height / 2, 0);
                case AttachmentPoint.MiddleCenter: return new Vector3d(-width / 2, -height / 2, 0);
                case AttachmentPoint.MiddleRight: return new Vector3d(-width, -height / 2, 0);
                case AttachmentPoint.BottomLeft: return new Vector3d(0, 0, 0);
                case AttachmentPoint.BottomCenter: return new Vector3d(-width / 2, 0, 0);
                case AttachmentPoint.BottomRight: return new Vector3d(-width, 0, 0);
                default: return new Vector3d(0, 0, 0);
            }
        }



        /// <summary>
        /// Disposes designer components only when called from Dispose(), not from the finalizer,
        /// then lets Form release the rest.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Builds and lays out the controls and wires their events. btnPlaceGeom's Click starts the
        /// conversion, and button1 is created with Visible set to false.
        /// </summary>
        private void InitializeComponent()
        {
            this.btnPlaceGeom = new System.Windows.Forms.Button();
            this.chkBxAsReg = new System.Windows.Forms.CheckBox();
            this.grpBoxFont = new System.Windows.Forms.GroupBox();
            this.chkBxItalic = new System.Windows.Forms.CheckBox();
            this.chkBxBold = new System.Windows.Forms.CheckBox();
            this.ComboFontCollection = new System.Windows.Forms.ComboBox();
            this.lblFontName = new System.Windows.Forms.Label();
            this.txtBxText = new System.Windows.Forms.TextBox();
            this.lblTxt2Convert = new System.Windows.Forms.Label();
            this.button1 = new System.Windows.Forms.Button();
            this.grpBoxFont.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnPlaceGeom
            // 
            this.btnPlaceGeom.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(162)));
            this.btnPlaceGeom.Location = new System.Drawing.Point(17, 253);
            this.btnPlaceGeom.Margin = new System.Windows.Forms.Padding(4);
            this.btnPlaceGeom.Name = "btnPlaceGeom";
            this.btnPlaceGeom.Size = new System.Drawing.Size(353, 68);
            this.btnPlaceGeom.TabIndex = 7;
            this.btnPlaceGeom.Text = "Textleri Seçiniz";
            this.btnPlaceGeom.UseVisualStyleBackColor = true;
            this.btnPlaceGeom.Click += new System.EventHandler(this.btnPlaceGeom_Click);
            this.btnPlaceGeom.MouseClick += new System.Windows.Forms.MouseEventHandler(this.btnPlaceGeom_MouseClick);
            // 
            // chkBxAsReg
            // 
            this.chkBxAsReg.AutoSize = true;
            this.chkBxAsReg.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.chkBxAsReg.Location = new System.Drawing.Point(73, 108);
            this.chkBxAsReg.Margin = new System.Windows.Forms.Padding(4);
            this.chkBxAsReg.Name = "chkBxAsReg";
            this.chkBxAsReg.Size = new System.Drawing.Size(214, 21);
            this.chkBxAsReg.TabIndex = 2;
            this.chkBxAsReg.Text = "As Region (Use with Caution)";
            this.chkBxAsReg.UseVisualStyleBackColor = true;
            this.chkBxAsReg.CheckedChanged += new System.EventHandler(this.chkBxAsReg_CheckedChanged);
            // 
            // grpBoxFont
            // 
            this.grpBoxFont.Controls.Add(this.chkBxAsReg);
            this.grpBoxFont.Controls.Add(this.chkBxItalic);
            this.grpBoxFont.Controls.Add(this.chkBxBold);
            this.grpBoxFont.Controls.Add(this.ComboFontCollection);
            this.grpBoxFont.Controls.Add(this.lblFontName);
            this.grpBoxFont.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.grpBoxFont.Location = new System.Drawing.Point(17, 108);
            this.grpBoxFont.Margin = new System.Windows.Forms.Padding(4);
            this.grpBoxFont.Name = "grpBoxFont";
            this.grpBoxFont.Padding = new System.Windows.Forms.Padding(4);
            this.grpBoxFont.Size = new System.Drawing.Size(353, 137);
            this.grpBoxFont.TabIndex = 8;
            this.grpBoxFont.TabStop = false;
            this.grpBoxFont.Text = "Font";
            // 
            // chkBxItalic
            // 
            this.chkBxItalic.AutoSize = true;
            this.chkBxItalic.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.chkBxItalic.Location = new System.Drawing.Point(265, 78);
            this.chkBxItalic.Margin = new System.Windows.Forms.Padding(4);
            this.chkBxItalic.Name = "chkBxItalic";
            this.chkBxItalic.Size = new System.Drawing.Size(66, 24);
            this.chkBxItalic.TabIndex = 3;
            this.chkBxItalic.Text = "Italic";
            this.chkBxItalic.UseVisualStyleBackColor = true;
            this.chkBxItalic.CheckedChanged += new System.EventHandler(this.chkBxItalic_CheckedChanged);
            // 
            // chkBxBold
            // 
            this.chkBxBold.AutoSize = true;
            this.chkBxBold.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.chkBxBold.Location = new System.Drawing.Point(73, 78);
            this.chkBxBold.Margin = new System.Windows.Forms.Padding(4);
            this.chkBxBold.Name = "chkBxBold";
            this.chkBxBold.Size = new System.Drawing.Size(69, 24);
            this.chkBxBold.TabIndex = 2;
            this.chkBxBold.Text = "Bold";
            this.chkBxBold.UseVisualStyleBackColor = true;
            this.chkBxBold.CheckedChanged += new System.EventHandler(this.chkBxBold_CheckedChanged);
            // 
            // ComboFontCollection
            // 
            this.ComboFontCollection.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.SuggestAppend;
            this.ComboFontCollection.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.CustomSource;
            this.ComboFontCollection.Font = new System.Drawing.Font("Arial", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ComboFontCollection.FormattingEnabled = true;
            this.ComboFontCollection.Location = new System.Drawing.Point(73, 27);
            this.ComboFontCollection.Margin = new System.Windows.Forms.Padding(4);
            this.ComboFontCollection.Name = "ComboFontCollection";
            this.ComboFontCollection.Size = new System.Drawing.Size(264, 27);
            this.ComboFontCollection.TabIndex = 1;
            this.ComboFontCollection.Text = "Arial";
            this.ComboFontCollection.SelectedValueChanged += new System.EventHandler(this.ComboFontCollection_SelectedValueChanged);
            // 
            // lblFontName
            // 
            this.lblFontName.AutoSize = true;
            this.lblFontName.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblFontName.Location = new System.Drawing.Point(9, 28);
            this.lblFontName.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lblFontName.Name = "lblFontName";
            this.lblFontName.Size = new System.Drawing.Size(48, 18);
            this.lblFontName.TabIndex = 0;
            this.lblFontName.Text = "Name";
            // 
            // txtBxText
            // 
            this.txtBxText.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.SuggestAppend;
            this.txtBxText.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.CustomSource;
            this.txtBxText.Font = new System.Drawing.Font("Arial", 20.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtBxText.Location = new System.Drawing.Point(17, 45);
            this.txtBxText.Margin = new System.Windows.Forms.Padding(4);
            this.txtBxText.Name = "txtBxText";
            this.txtBxText.Size = new System.Drawing.Size(352, 46);
            this.txtBxText.TabIndex = 6;
            this.txtBxText.Text = "Text";
            this.txtBxText.Leave += new System.EventHandler(this.txtBxText_Leave);
            // 
            // lblTxt2Convert
            // 
            this.lblTxt2Convert.AutoSize = true;
            this.lblTxt2Convert.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblTxt2Convert.Location = new System.Drawing.Point(13, 19);
            this.lblTxt2Convert.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lblTxt2Convert.Name = "lblTxt2Convert";
            this.lblTxt2Convert.Size = new System.Drawing.Size(230, 20);
            this.lblTxt2Convert.TabIndex = 5;
            this.lblTxt2Convert.Text = "Textler için Seçimleri Yapınız:";
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(17, 440);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(353, 46);
            this.button1.TabIndex = 10;
            this.button1.Text = "Textleri Seçiniz";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Visible = false;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // Txt2GeomUI
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(387, 328);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.btnPlaceGeom);
            this.Controls.Add(this.grpBoxFont);
            this.Controls.Add(this.txtBxText);
            this.Controls.Add(this.lblTxt2Convert);
            this.Name = "Txt2GeomUI";
            this.Text = "Txt2GeomUI";
            this.grpBoxFont.ResumeLayout(false);
            this.grpBoxFont.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
