/*
 * Lets the user select Civil 3D COGO points together with lightweight, 2D and 3D polylines, and
 * collects their ids and coordinates. Every picked object's id is recorded. COGO points also add
 * their number and object id. Polylines add each vertex position to the same point list as the
 * COGO locations. The collections are created with the instance, so repeated calls on one instance
 * append to what earlier calls gathered.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using System.Collections.Generic;

namespace _valmeTia
{
    class SelectPolylinesAndCogos
    {
        /// <summary>
        /// This list receives every selected id, polylines included, not just COGO points.
        /// </summary>
        public List<ObjectId> selectedCOGOids { get; set; } = new List<ObjectId>();
        public List<uint> selectedCOGOnumber { get; set; } = new List<uint>();
        public List<Point3d> selectedToListPoint3d { get; set; } = new List<Point3d>();
        public ObjectIdCollection objectIdCollectionPoint3d { get; set; } = new ObjectIdCollection();

        public (List<ObjectId> selectedCOGOids, List<uint> selectedCOGOnumber, List<Point3d> selectedToListPoint3d, ObjectIdCollection objectIdCollectionPoint3d) GetSelectedEntities()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;

            PromptSelectionOptions pso = new PromptSelectionOptions
            {
                MessageForAdding = "COGO noktaları veya polyline'ları seçiniz:"
            };
            // A comma-separated name list in one DXF start value matches any of the three names.
            // POLYLINE covers both old-style 2D and 3D polylines, which the branches below tell
            // apart by their .NET type.
            SelectionFilter filter = new SelectionFilter(new TypedValue[]
            {
            new TypedValue((int)DxfCode.Start, "AECC_COGO_POINT,LWPOLYLINE,POLYLINE")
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
                            selectedCOGOids.Add(so.ObjectId);

                            Autodesk.AutoCAD.DatabaseServices.Entity entity = tr.GetObject(so.ObjectId, OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Entity;

                            // Other entities matched by POLYLINE, such as polyface meshes, fall
                            // through every branch and leave only their id.
                            if (entity is CogoPoint cogoPoint)
                            {
                                CogoPoint cogoPoints = tr.GetObject(so.ObjectId, OpenMode.ForRead) as CogoPoint;

                                // Only COGO points add a number, so once polylines are selected
                                // the lists no longer line up by index. For example, one COGO
                                // point plus a three-vertex polyline gives 2 ids, 1 number, 4
                                // points and 1 object id.
                                try
                                {
                                    selectedCOGOnumber.Add(cogoPoints.PointNumber);
                                }
                                catch { }

                                try
                                {
                                    selectedToListPoint3d.Add(cogoPoints.Location);
                                }
                                catch { }

                                try
                                {
                                    objectIdCollectionPoint3d.Add(cogoPoints.ObjectId);
                                }
                                catch { }
                            }
                            else if (entity is Polyline polyline)
                            {
                                Polyline polylines = tr.GetObject(so.ObjectId, OpenMode.ForRead) as Polyline;

                                // GetPoint3dAt returns each vertex in world coordinates, including
                                // the polyline's elevation.
                                for (int i = 0; i < polylines.NumberOfVertices; i++)
                                {
                                    Point3d point = polyline.GetPoint3dAt(i);
                                    selectedToListPoint3d.Add(point);
                                }
                            }
                            else if (entity is Polyline3d polyline3d)
                            {
                                Polyline3d polylines3d = tr.GetObject(so.ObjectId, OpenMode.ForRead) as Polyline3d;

                                // Iterating a Polyline3d yields the ObjectIds of its vertices, and
                                // each one is opened separately to read its position.
                                foreach (ObjectId vertexId in polylines3d)
                                {
                                    PolylineVertex3d vertex = tr.GetObject(vertexId, OpenMode.ForRead) as PolylineVertex3d;
                                    if (vertex != null)
                                    {
                                        Point3d position = vertex.Position;
                                        selectedToListPoint3d.Add(position);
                                    }
                                }
                            }
                            else if (entity is Polyline2d polyline2d)
                            {
                                foreach (ObjectId vertexId in polyline2d)
                                {
                                    Vertex2d vertex2d = tr.GetObject(vertexId, OpenMode.ForRead) as Vertex2d;
                                    // Spline control vertices are skipped, so a spline-fit
                                    // polyline contributes only its fit points. VertexPosition
                                    // gives the vertex in world coordinates.
                                    if (vertex2d != null && vertex2d.VertexType != Vertex2dType.SplineControlVertex)
                                    {
                                        selectedToListPoint3d.Add(polyline2d.VertexPosition(vertex2d));
                                    }
                                }
                            }
                        }
                    }
                    tr.Commit();
                }
            }
            else
            {
                // This message is written for any status other than OK, including cancel. The
                // collections keep their earlier contents.
                ed.WriteMessage("\nHiçbir COGO noktası seçilmedi.");
            }

            return (selectedCOGOids, selectedCOGOnumber, selectedToListPoint3d, objectIdCollectionPoint3d);
        }

    }
}
