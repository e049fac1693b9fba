/*
 * Copies the UI values into the current style and sets NetworkBuilder's surface elevation resolver
 * from the first listBox2 item, all under a document lock. It then shows the single
 * AltyapiTabloFormu, building it first when none is open, and keeps this form hidden until that
 * one closes.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Windows.Forms;
using _valmeTia.SubStructureModulu.Manholes.Integration;

namespace _valmeTia
{
    public partial class SubStructures : Form
    {
        private void button8_Click(object sender, EventArgs e)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
                return;

            Database db = doc.Database;

            using (doc.LockDocument())
              {
                  ApplyUiValuesToCurrentInfraStyle();

                // The resolver is cleared on every click, so without a surface item NetworkBuilder
                // has no resolver rather than one left from an earlier click.
                NetworkBuilder.ResolveSurfaceZAtPoint = null;

                // Only the first listBox2 item is checked, and it must be a SurfaceInfo with a
                // non-null SurfaceId.
                dynamic sInfo = listBox2.Items.Count > 0 ? listBox2.Items[0] : null;
                if (sInfo is SurfaceInfo)
                {
                    if (((SurfaceInfo)sInfo).SurfaceId != ObjectId.Null)
                    {
                        NetworkBuilder.ResolveSurfaceZAtPoint = (Point3d p) => ffl(p);
                    }
                }
            }

            // An open form is reused as it is; only the style and resolver above are refreshed.
            if (_altyapiForm != null && !_altyapiForm.IsDisposed)
            {
                this.Hide();
                _altyapiForm.Show();
                _altyapiForm.BringToFront();
                _altyapiForm.Activate();
                return;
            }

            var rtm = RelationalTableManager.InitForCurrentDrawing();
            if (rtm == null)
                return;

            var availableBacaNames = GetBacaNamesFromSubStructures(db);
            var availablePipeTypes = GetPipeTypesFromSubStructures(db);

            string defaultBlockName = listBox2.Items.Count > 0
                ? listBox2.Items[0].ToString()
                : null;

            _altyapiForm = new AltyapiTabloFormu(
                db,
                rtm,
                availableBacaNames,
                availablePipeTypes,
                defaultBlockName);

            // Clearing the field on close makes the next click build a new form, and this form
            // reappears.
            _altyapiForm.FormClosed += (s, args) => { _altyapiForm = null; this.Show(); };

            this.Hide();
            Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(_altyapiForm);
            _altyapiForm.BringToFront();
            _altyapiForm.Activate();
        }
    }
}
