/*
 * Lets the user select Civil 3D COGO points and gathers each point's id, number and location into
 * several collections. The id and number lists come from the caller and are filled in place. The
 * location list, the Point3dCollection and the ObjectIdCollection are this object's properties, so
 * the caller must set them beforehand. All five collections are handed back as a tuple.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using System.Collections.Generic;

namespace _valmeTia
{
    class SelectCOGOs
    {
        public List<ObjectId> selectedCOGOids { get; set; }
        public List<uint> selectedCOGOnumber { get; set; }
        public List<Point3d> selectedToListPoint3d { get; set; }
        public Point3dCollection collectionPoint3d { get; set; }
        public ObjectIdCollection objectIdCollectionPoint3d { get; set; }

        public (List<ObjectId> selectedCOGOids, List<uint> selectedCOGOnumber, List<Point3d> selectedToListPoint3d, Point3dCollection collectionPoint3d, ObjectIdCollection objectIdCollectionPoint3d) GetSelectedCogoPointIds(List<ObjectId> selectedCOGOids, List<uint> selectedCOGOnumber)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;

            PromptSelectionOptions pso = new PromptSelectionOptions
            {
                MessageForAdding = "Lütfen COGO noktalarını seçiniz:"
            };
            // The filter keeps only entities whose DXF start name is the COGO point type, so every
            // selected object should cast to CogoPoint.
            SelectionFilter filter = new SelectionFilter(new TypedValue[]
            {
                new TypedValue((int)DxfCode.Start, "AECC_COGO_POINT")
            });

            PromptSelectionResult psr = ed.GetSelection(pso, filter);

            if (psr.Status == PromptStatus.OK)
            {
                using (Transaction tr = doc.TransactionManager.StartTransaction())
                {
                    SelectionSet selectionSet = psr.Value;



                    foreach (SelectedObject so in selectionSet)
                    {
                        if (so != null)
                        {
                            // This Add is outside any try, so a null id list passed in makes the
                            // method throw instead of skipping.
                            selectedCOGOids.Add(so.ObjectId);
                            CogoPoint cogoPoints = tr.GetObject(so.ObjectId, OpenMode.ForRead) as CogoPoint;


                            // Each Add has its own try. If a property collection is null, or a
                            // failed cast leaves cogoPoints null, only that collection is skipped.
                            // The others still fill, so the collections can end up with different
                            // lengths.
                            try
                            {
                                selectedCOGOnumber.Add(cogoPoints.PointNumber);
                            }
                            catch (System.NullReferenceException) { }


                            try
                            {
                                selectedToListPoint3d.Add(cogoPoints.Location);

                            }
                            catch (System.NullReferenceException) { }



                            try
                            {
                                collectionPoint3d.Add(cogoPoints.Location);
                            }
                            catch (System.NullReferenceException) { }



                            try
                            {
                                objectIdCollectionPoint3d.Add(cogoPoints.ObjectId);
                            }
                            catch (System.NullReferenceException) { }
                        }
                    }
                    // Nothing is modified here; committing only ends the read transaction.
                    tr.Commit();
                }
            }
            else
            {
                // On cancel or an empty selection, the collections come back unchanged.
                ed.WriteMessage("\nHiçbir COGO noktası seçilmedi.");
            }

            return (selectedCOGOids, selectedCOGOnumber, selectedToListPoint3d, collectionPoint3d, objectIdCollectionPoint3d);
        }
    }
}
