using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.ApplicationServices;

namespace _valmeTia
{
    public sealed class GeometriToolKomutlari
    {
        /// <summary>
        /// Static fields keep one window per command across all documents.
        /// </summary>
        private static GeometriTools _geometriFormu;
        private static TemelKoseCogoForm _cornerPointFormu;

        /// <summary>
        /// Session flag runs the command in application context, so the modeless window is created
        /// outside any one document's command and can outlive a document switch.
        /// </summary>
        [CommandMethod("GEOMETRYTOOL", CommandFlags.Session)]
        public void GeometryToolAc()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            if (_geometriFormu != null && !_geometriFormu.IsDisposed)
            {
                _geometriFormu.BringToFront();
                _geometriFormu.Activate();
            }
            else
            {
                _geometriFormu = new GeometriTools();
                // Clearing the field on close makes the next command build a new window instead of
                // reaching a closed one.
                _geometriFormu.FormClosed += (s, args) => { _geometriFormu = null; };
                Application.ShowModelessDialog(null, _geometriFormu, false);
            }
        }

        [CommandMethod("CORNERPOINT", CommandFlags.Session)]
        public void CornerPointAc()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            CivilDocument civilDoc = CivilApplication.ActiveDocument;

            if (doc == null || civilDoc == null) return;

            if (_cornerPointFormu != null && !_cornerPointFormu.IsDisposed)
            {
                _cornerPointFormu.BringToFront();
                _cornerPointFormu.Activate();
            }
            else
            {
                // The window is given the document that was active when it opened; a later call
                // only refocuses it and does not pass a newer document.
                _cornerPointFormu = new TemelKoseCogoForm(doc, civilDoc);
                _cornerPointFormu.FormClosed += (s, args) => { _cornerPointFormu = null; };
                Application.ShowModelessDialog(null, _cornerPointFormu, false);
            }
        }
    }
}
