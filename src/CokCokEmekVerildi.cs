/*
 * Turns a comma-separated flag string into the enabled state of ten buttons and can make all ten
 * visible. emekHak splits emek on commas and enables ButtonN only when field N is exactly "1"; any
 * other text disables it. visular only sets Visible, leaving Enabled unchanged. The document,
 * editor and database fields are read from the active document when an instance is created.
 */
using System;
using System.Windows.Forms;

namespace _valmeTia
{
    class CokCokEmekVerildi
    {
        private Autodesk.Civil.ApplicationServices.CivilDocument CivDoc = Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument;
        private Autodesk.AutoCAD.ApplicationServices.Document AcadDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        /// <summary>
        /// Reads the active document's editor at construction, so creating an instance needs an
        /// active document.
        /// </summary>
        private Autodesk.AutoCAD.EditorInput.Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
        private Autodesk.AutoCAD.DatabaseServices.Database db = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase;
        public string emek { get; set; }
        public string travellerEmek { get; set; }
        public Button Button1 { get; set; }

        public Button Button2 { get; set; }

        public Button Button3 { get; set; }

        public Button Button4 { get; set; }

        public Button Button5 { get; set; }

        public Button Button6 { get; set; }

        public Button Button7 { get; set; }

        public Button Button8 { get; set; }

        public Button Button9 { get; set; }

        public Button Button10 { get; set; }

        /// <summary>
        /// Example: "1,0,1,1,0,0,0,0,0,1" enables Buttons 1, 3, 4 and 10 and disables the rest. A
        /// string with fewer than ten fields, such as "1,0", sets Buttons 1 and 2, then throws
        /// IndexOutOfRangeException, which this catch does not handle. A null emek or button raises
        /// NullReferenceException, which is swallowed, and buttons not yet reached keep their
        /// state. On success the result is always an empty string.
        /// </summary>
        public string emekHak()
        {
            try
            {
                string[] emek = new string[] { "" };
                emek = this.emek.Split(new char[] { ',' });
                if (emek[0].ToString() == "1") { Button1.Enabled = true; }
                else { Button1.Enabled = false; }
                if (emek[1].ToString() == "1") { Button2.Enabled = true; }
                else { Button2.Enabled = false; }
                if (emek[2].ToString() == "1") { Button3.Enabled = true; }
                else { Button3.Enabled = false; }
                if (emek[3].ToString() == "1") { Button4.Enabled = true; }
                else { Button4.Enabled = false; }
                if (emek[4].ToString() == "1") { Button5.Enabled = true; }
                else { Button5.Enabled = false; }
                if (emek[5].ToString() == "1") { Button6.Enabled = true; }
                else { Button6.Enabled = false; }
                if (emek[6].ToString() == "1") { Button7.Enabled = true; }
                else { Button7.Enabled = false; }
                if (emek[7].ToString() == "1") { Button8.Enabled = true; }
                else { Button8.Enabled = false; }
                if (emek[8].ToString() == "1") { Button9.Enabled = true; }
                else { Button9.Enabled = false; }
                if (emek[9].ToString() == "1") { Button10.Enabled = true; }
                else { Button10.Enabled = false; }
            }
            catch (NullReferenceException)
            {
            }
            return "";
        }

        public void visular()
        {
            Button1.Visible = true;
            Button2.Visible = true;
            Button3.Visible = true;
            Button4.Visible = true;
            Button5.Visible = true;
            Button6.Visible = true;
            Button7.Visible = true;
            Button8.Visible = true;
            Button9.Visible = true;
            Button10.Visible = true;
        }
    }
}
