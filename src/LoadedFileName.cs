/*
 * Shows an AutoCAD file-open dialog whose title, message text and filter description come from a
 * loaded language table, and returns the path the user picked.
 */
using Exception = System.Exception;
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcRx = Autodesk.AutoCAD.Runtime;
using ApRx = Autodesk.AutoCAD.Runtime;
using System.Collections.Generic;
using System.Windows.Forms;

namespace _valmeTia {
    class LoadedFileName {
        public List<string> F1 { get; set; }


        /// <summary>
        /// Returns the dialog's Filename whatever the result, and on any result other than OK it
        /// first writes txt1 and that filename to the command line.
        /// </summary>
        public string SelectSpreadsheet() {
            setTexts();

            Document Acaddoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Database Acaddb = Acaddoc.Database;
            Editor AcaDed = Acaddoc.Editor;

            Autodesk.AutoCAD.Windows.OpenFileDialog opnFiDial =
                new Autodesk.AutoCAD.Windows.OpenFileDialog(txt2, null, "txt; txt", txt3, Autodesk.AutoCAD.Windows.OpenFileDialog.OpenFileDialogFlags.NoUrls);
            DialogResult dsRslt = opnFiDial.ShowDialog();
            if (dsRslt != System.Windows.Forms.DialogResult.OK)
                AcaDed.WriteMessage("\n " + txt1 + " \"{0}\".", opnFiDial.Filename);
            string fName = opnFiDial.Filename;
            return fName;
        }


        /// <summary>
        /// Fills F1 with the list at index 7 of what d.loadLanguage() returns.
        /// </summary>
        bool setFs() {
            Dil d = new Dil();
            this.F1 = d.loadLanguage()[7];
            d = null;
            return true;
        }
        string txt1 = "";
        string txt2 = "";
        string txt3 = "";
        /// <summary>
        /// The three texts come from the first three entries of F1, in order. A null F1 leaves them
        /// at their empty defaults.
        /// </summary>
        void setTexts() {
            setFs();
            try {
                txt1 = F1[0];
                txt2 = F1[1];
                txt3 = F1[2];
            }
            catch (NullReferenceException) { }
        }
    }
}
