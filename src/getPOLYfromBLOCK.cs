/*
 * Builds copies of every lightweight polyline in the definition of each block named in column 2 of
 * a DataGridView. A BlockReference at the origin is created per row but not added to the drawing,
 * and its definition record is scanned. Each LWPOLYLINE is copied with a zero displacement, so
 * copies keep definition coordinates and live outside the database. dtg, PolyLines and
 * blocksOnTable must be set by the caller; the lists are cleared each call and returned as a
 * tuple.
 */
using System;
using System.Collections.Generic;

using Autodesk.AutoCAD.Runtime;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;

using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.ApplicationServices;

using System.Windows.Forms;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;

namespace _valmeTia
{
    // bu datagridden alınan block reference da polyline entity bulunuyor mu kontrol edilecek
    // boyle bir sey varsa kopyası alınıyor
    // boyleece bir data structure list olarak save edilmiş olacak kullanılmak için

    class getPOLYfromBLOCK
    {
        Autodesk.Civil.ApplicationServices.CivilDocument CivDoc =
           Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument;
        Document AcadDoc = Application.DocumentManager.MdiActiveDocument;
        Editor ed =
            Autodesk.AutoCAD.ApplicationServices.Core.Application
            .DocumentManager.MdiActiveDocument.Editor;
        Database db = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase;
        public DataGridView dtg { get; set; }
        Transaction st;

        public List<Polyline> PolyLines { get; set; }
        public List<ObjectId> blocksOnTable { get; set; }

        public (List<Polyline> PolyLines, List<ObjectId> blocksOnTable) addPolysFromTable()
        {
            List<BlockReference> blockList = new List<BlockReference>();
            List<BlockTableRecord> recordList = new List<BlockTableRecord>();
            PolyLines.Clear();
            blocksOnTable.Clear();
            using (AcadDoc.LockDocument())
                using (st = AcadDoc.Database.TransactionManager.StartTransaction()) // KİLİTLEME İŞLEMLERİ BAŞLANGICI
                {
                    Vector3d vcRep = new Vector3d(0.0, 0.0, 0.0);
                    BlockTable bt = (BlockTable)st.GetObject(db.BlockTableId, OpenMode.ForRead);
                    BlockTableRecord space = (BlockTableRecord)st.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                    // The last grid row is not read; with 4 rows only indexes 0 to 2 are used.
                    for (int i = 0; i < dtg.RowCount - 1; i++)
                    {
                        // A missing block name makes the bt indexer throw. Nothing here catches
                        // it, so the transaction is disposed without commit.
                        string blockName = dtg[2, i].Value.ToString(); // sınıftaki = burada bloğun ismini veriyor
                        blockList.Add(new BlockReference(new Point3d(0.0, 0.0, 0.0), bt[blockName]));
                        // blockList and recordList grow by one per row, so index i addresses the
                        // current row's entries.
                        recordList.Add((BlockTableRecord)st.GetObject(blockList[i].BlockTableRecord, OpenMode.ForWrite));
                        blocksOnTable.Add(blockList[i].Id);
                        foreach (ObjectId id in recordList[i]) // düzlemsel ya da tin üzerinde en az 1 tane polyline olmalı normalde
                        {
                            // Checking the DXF name on the id avoids opening other entity types.
                            // Old-style 2D and 3D polylines are not matched.
                            if (id.ObjectClass.DxfName == "LWPOLYLINE")
                            {
                                Polyline plo = (Polyline)st.GetObject(id, OpenMode.ForWrite);

                                Polyline perMov = (Polyline)plo.GetTransformedCopy(Matrix3d.Displacement(vcRep));

                                PolyLines.Add(perMov);
                            }



                        }
                    }


                    st.Commit(); // KİLİT KULLANIM BİTİŞ

                }

            return (PolyLines, blocksOnTable);
        }

    }
}
