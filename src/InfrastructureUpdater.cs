/*
 * Builds an InfrastructureData value while the active document and its editor are fetched. It
 * fills a layer name, a reference point at (100, 200, 0) and two attribute entries, one holding
 * today's short date in the current culture.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using System;

namespace _valmeTia
{
    internal class InfrastructureUpdater
    {


        // AutoCAD tarafı
        public void TestSaveLoad()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;

            // The nested Attributes initializer calls the indexer on the collection the object
            // already holds rather than assigning a new one.
            var data = new InfrastructureData
            {
                LayerName = "MyLayer",
                ReferencePoint = new Point3d(100, 200, 0),
                Attributes =
                {
                    ["Author"] = "Jordan Sample",
                    ["Date"] = DateTime.Now.ToShortDateString()
                }
            };



        }


    }
}
