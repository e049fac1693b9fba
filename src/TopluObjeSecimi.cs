/*
 * Moves a user selection of drawing objects by one fixed transform. objectSelection builds a
 * selection filter that ORs eight DXF entity names and prompts for objects inside a document lock
 * and a transaction. Each selected object is opened for write according to its runtime class name,
 * then transformed by a matrix that halves its size about the origin and shifts it by (30, 40, 0).
 * The transaction is held in the public strX field and is committed only when the selection prompt
 * returns OK. Otherwise it is disposed without a commit, which discards it.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.AutoCAD.Internal;
using WinForms = System.Windows.Forms;
using Autodesk.AutoCAD.Geometry;

namespace _valmeTia {
    class TopluObjeSecimi {
        /// <summary>
        /// Holds the transaction started in objectSelection; the switch opens and commits objects
        /// through this field rather than through the local variable.
        /// </summary>
        public Transaction strX;
        /// <summary>
        /// One entry per type flag: a non-null entry at an index switches that entity type on in
        /// the filter.
        /// </summary>
        private List<string> checkedTypesForPoint = new List<string>();
        Autodesk.Civil.ApplicationServices.CivilDocument CivDoc = Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument;
        /// <summary>
        /// Document, editor and database are captured when the instance is constructed, so they
        /// refer to whatever was active at that moment, not at call time.
        /// </summary>
        Autodesk.AutoCAD.ApplicationServices.Document AcadDoc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
        Autodesk.AutoCAD.EditorInput.Editor ed = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor;
        Autodesk.AutoCAD.DatabaseServices.Database db = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase;


        public void objectSelection() {
            // The list is refilled with twenty non-null entries on every call, so all eight type
            // tests below pass and every filter slot gets written.
            checkedTypesForPoint.Clear();
            for (int i = 0; i < 20; i++) {
                checkedTypesForPoint.Add("1");
            }

            // define type array and specify array size
            int typeArrayDim = 8, t = 0;
            TypedValue[] typeArray;
            // Ten slots: eight entity names plus the opening and closing OR operators.
            typeArray = new TypedValue[typeArrayDim + 2];

            Matrix3d trMatrix = new Matrix3d();
            // Matrix products apply right to left, so a point is scaled by 0.5 about the origin
            // first and then displaced. For example, (10, 20, 0) becomes (5, 10, 0) and then (35,
            // 50, 0).
            trMatrix = Matrix3d.Displacement(new Vector3d(30, 40, 0)) * Matrix3d.Scaling(0.5, Point3d.Origin);

            // Kare köşe noktaları
            List<Point3d> vPoints = new List<Point3d>();
            List<Point3d> vPoints2 = new List<Point3d>();

            vPoints.Add(new Point3d(0, 0, 0));  // V0
            vPoints.Add(new Point3d(1, 0, 0));   // V1
            vPoints.Add(new Point3d(1, 1, 0));  // V2
            vPoints.Add(new Point3d(0, 1, 0));   // V3

            vPoints2.Add(new Point3d(0, 0, 1));  // V0
            vPoints2.Add(new Point3d(2, 0, 1));   // V1
            vPoints2.Add(new Point3d(2, 2, 1));  // V2
            vPoints2.Add(new Point3d(0, 2, 1));

            using (AcadDoc.LockDocument()) {
                Transaction tr = strX = AcadDoc.Database.TransactionManager.StartTransaction();
                using (tr) {
                    using (AcadDoc.LockDocument()) {
                        // Moves input focus to the drawing window before the selection prompt.
                        Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView();

                        FilteringObjects filteringObjects = new FilteringObjects();

                        // The group -4 operators bracket the type entries, so an object passes if
                        // its DXF name matches any one of them.
                        typeArray.SetValue(new TypedValue((int)DxfCode.Operator, "<OR"), t); t++; // open filter group
                        if (checkedTypesForPoint[0] != null) {
                            typeArray.SetValue(new TypedValue((int)DxfCode.Start, "AECC_COGO_POINT"), t); t++; //CIVIL COGO
                        }
                        if (checkedTypesForPoint[1] != null) {
                            typeArray.SetValue(new TypedValue((int)DxfCode.Start, "LINE"), t); t++; // entity type = line
                        }
                        if (checkedTypesForPoint[2] != null) {
                            // Lightweight polylines selected here reach the switch under the class
                            // name AcDbPolyline.
                            typeArray.SetValue(new TypedValue((int)DxfCode.Start, "LWPOLYLINE"), t); t++; // entity type = LWPOLYLINE
                        }
                        if (checkedTypesForPoint[3] != null) {
                            // The POLYLINE DXF name covers both 2D and 3D polylines, which are
                            // handled by the AcDb2dPolyline and AcDb3dPolyline cases.
                            typeArray.SetValue(new TypedValue((int)DxfCode.Start, "POLYLINE"), t); t++; // entity type = POLYLINE
                        }
                        if (checkedTypesForPoint[4] != null) {
                            typeArray.SetValue(new TypedValue((int)DxfCode.Start, "AECC_TIN_SURFACE"), t); t++; // entity type = TIN surface
                        }
                        if (checkedTypesForPoint[5] != null) {
                            typeArray.SetValue(new TypedValue((int)DxfCode.Start, "TEXT"), t); t++; // entity type = TEXT
                        }
                        // Index 5 gates TEXT, MTEXT and CIRCLE together.
                        if (checkedTypesForPoint[5] != null) {
                            typeArray.SetValue(new TypedValue((int)DxfCode.Start, "MTEXT"), t); t++; // entity type = MTEXT
                        }
                        if (checkedTypesForPoint[5] != null) {
                            typeArray.SetValue(new TypedValue((int)DxfCode.Start, "CIRCLE"), t); t++; // entity type = CIRCLE
                        }

                        // t is 9 here, the last slot, since the opening operator and eight names
                        // took slots 0 to 8.
                        typeArray.SetValue(new TypedValue((int)DxfCode.Operator, "OR>"), t);

                        SelectionFilter filter = new SelectionFilter(typeArray);
                        PromptSelectionOptions opts = new PromptSelectionOptions();
                        opts.MessageForAdding = "\nSeçimi yap";
                        // The prompt applies the filter itself, so only the listed entity types
                        // can be picked.
                        PromptSelectionResult selRes = ed.GetSelection(opts, filter);
                        Point3dCollection p3c = new Point3dCollection();
                        Autodesk.AutoCAD.DatabaseServices.Polyline polyline;
                        Autodesk.AutoCAD.DatabaseServices.Polyline3d polyline3d;
                        TinSurface TS, NTS;
                        TS = null;
                        NTS = null;

                        // The commit sits inside this branch, so on cancel or error nothing is
                        // opened for write and the transaction is discarded when its using block
                        // ends.
                        if (selRes.Status == PromptStatus.OK) {
                            SelectionSet selectionSet = selRes.Value;
                            foreach (SelectedObject item in selectionSet) {
                                if (item != null) {



                                    // Dispatch uses the runtime class name, not the DXF name. An
                                    // object whose class matches no case is left as it is, and the
                                    // commit still runs.
                                    switch (item.ObjectId.ObjectClass.Name) {
                                        case "AeccDbCogoPoint":
                                            CogoPoint cogoPoint = strX.GetObject(item.ObjectId, OpenMode.ForWrite) as CogoPoint;
                                            cogoPoint.TransformBy(trMatrix);
                                            break;

                                        case "AcDbPolyline":
                                            polyline = strX.GetObject(item.ObjectId, OpenMode.ForWrite) as Autodesk.AutoCAD.DatabaseServices.Polyline;
                                            polyline.TransformBy(trMatrix);
                                            break;

                                        // TS ends up holding the last TIN surface in the
                                        // selection.
                                        case "AeccDbSurfaceTin":
                                            TS = strX.GetObject(item.ObjectId, OpenMode.ForWrite) as TinSurface;
                                            TS.TransformBy(trMatrix);
                                            break;
                                        case "AcDbText":
                                            DBText text = strX.GetObject(item.ObjectId, OpenMode.ForWrite) as DBText;
                                            text.TransformBy(trMatrix);
                                            break;

                                        case "AcDb3dPolyline":
                                            polyline3d = strX.GetObject(item.ObjectId, OpenMode.ForWrite) as Autodesk.AutoCAD.DatabaseServices.Polyline3d;
                                            polyline3d.TransformBy(trMatrix);
                                            break;
                                        case "AcDb2dPolyline":
                                            Polyline2d polyline2d = strX.GetObject(item.ObjectId, OpenMode.ForWrite) as Polyline2d;
                                            polyline2d.TransformBy(trMatrix);
                                            break;
                                        case "AcDbLine":
                                            Line line = strX.GetObject(item.ObjectId, OpenMode.ForWrite) as Line;
                                            line.TransformBy(trMatrix);
                                            break;

                                        case "AcDbMText":
                                            MText mtext = strX.GetObject(item.ObjectId, OpenMode.ForWrite) as MText;
                                            mtext.TransformBy(trMatrix);
                                            break;
                                        case "AcDbCircle":
                                            Circle circle = strX.GetObject(item.ObjectId, OpenMode.ForWrite) as Circle;
                                            circle.TransformBy(trMatrix);
                                            break;
                                    }
                                }
                            }
                            // A single commit writes all the transforms after every selected
                            // object has been visited.
                            strX.Commit();
                        }

                    }
                }

            }

        }
    }
}
