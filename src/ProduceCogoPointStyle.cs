/*
 * Creates a point style and a point label style with the same name and makes them the display
 * styles of a given point group. It does all of this inside one document lock and one transaction.
 * First it adds the point style, with no custom marker and a marker size of 1.0. Next it adds the
 * label style and deletes every component of six component types from it. Finally it writes both
 * style IDs onto the point group and commits. The two new style IDs come back as a tuple, point
 * style first, and the methods in ProduceCogoPoints read them as Item1 and Item2.
 */
using System;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices.Styles;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using System.Windows.Forms;

namespace _valmeTia
{
    /// <summary>
    /// Callers fill in both properties before calling the method. The method body reads only its
    /// own parameters of the same names, which hide these properties inside it.
    /// </summary>
    class ProduceCogoPointStyle
    {

        public  string newPointStyleName { get; set; }
        public ObjectId pointGroupID { get; set; }

        /// <summary>
        /// The ID must refer to a PointGroup, because it is cast to one before the commit. The name
        /// is used unchanged for both the new point style and the new label style.
        /// </summary>
        [CommandMethod("CreatePointStyleForPointGroup")]
        public (ObjectId, ObjectId) CreatePointStyleForPointGroup(ObjectId pointGroupID, string newPointStyleName)
            {
                // The active Civil and AutoCAD documents and the working database are looked up on
                // every call, so the styles go into whichever drawing is current at that moment.
                CivilDocument CivDoc = CivilApplication.ActiveDocument;
                Document AcadDoc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
                Editor ed = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor;
                Database db = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase;

                // Construct a new PointStyle in the PointStyles collections
                PointStyle newPointStyle_ = null;
                // Both style references are declared outside the lock and transaction because the
                // return statement after those blocks reads their ObjectIds.
                LabelStyle newPointLabelStyle_ = null;

                // Writing to the drawing needs the document lock when this runs outside a command
                // context, for example from a modeless dialog.
                using (AcadDoc.LockDocument())
                {

                    // When the caller already has a transaction open, as every method in
                    // ProduceCogoPoints does, this transaction is nested inside it. Its committed
                    // changes become permanent only once the outer transaction commits.
                    using (Transaction str = db.TransactionManager.StartTransaction())
                    {
                        PointStyleCollection pointStyles = CivDoc.Styles.PointStyles;
                        LabelStyleCollection pointLabelStyles = CivDoc.Styles.LabelStyles.PointLabelStyles.LabelStyles;
                        LabelStyleCollection protocolLabelStyles = CivDoc.Styles.LabelStyles.ProjectionLabelStyles.SectionViewProjectionLabelStyles;

                        for (int i = 0; i < protocolLabelStyles.Count; i++)
                        {
                            Autodesk.Civil.DatabaseServices.Styles.LabelStyle lb_ = (Autodesk.Civil.DatabaseServices.Styles.LabelStyle)str.GetObject(protocolLabelStyles[i], OpenMode.ForWrite);
                        }

                        // Adding by name only returns the new style's ID. The style then has to be
                        // opened for write before its marker settings can be changed.
                        ObjectId newPointStyleId = pointStyles.Add(newPointStyleName);
                        newPointStyle_ = (PointStyle)str.GetObject(newPointStyleId, OpenMode.ForWrite);

                        // Modify the settings of the new PointStyle
                        newPointStyle_.CustomMarkerStyle = CustomMarkerType.CustomMarkerNone;
                        // With CustomMarkerNone and a size of 1.0, the new style has fixed marker
                        // settings whatever the drawing's defaults are.
                        newPointStyle_.MarkerSize = 1.0;

                        // Construct a new PointLabelStyle in the PointLabelStyles collections
                        ObjectId newPointLabelStyleId = pointLabelStyles.Add(newPointStyleName);
                        // Because the label style gets the same name as the point style, one name
                        // identifies the pair in the drawing's style lists.
                        newPointLabelStyle_ = (LabelStyle)str.GetObject(newPointLabelStyleId, OpenMode.ForWrite);
                        // Each of the six blocks below fetches all components of one type and
                        // removes them by name. Each block has its own try, so an
                        // ArgumentException for one type skips only that type and the other types
                        // are still cleared.
                        if (newPointLabelStyle_ != null)
                        {
                            try
                            {
                                // The ID collection is taken before anything is removed, so the
                                // loop walks a fixed list while components are deleted from the
                                // style.
                                ObjectIdCollection tempLabelComponentIdCollection =
                                newPointLabelStyle_.GetComponents(LabelStyleComponentType.Text);
                                if (tempLabelComponentIdCollection != null)
                                {
                                    foreach (ObjectId tempLabelComponentId in tempLabelComponentIdCollection)
                                    {
                                        LabelStyleComponent tempLabelComponent =
                                            str.GetObject(tempLabelComponentId, OpenMode.ForWrite) as
                                            LabelStyleComponent;
                                        // Components are removed by name, so each one is opened
                                        // first to read its Name.
                                        string name = tempLabelComponent.Name;
                                        newPointLabelStyle_.RemoveComponent(name);
                                    }
                                }

                            }
                            catch (ArgumentException)
                            {
                                // This component doesn't exist.
                            }

                            try
                            {
                                // Direction arrow components are removed the same way as the text
                                // components above.
                                ObjectIdCollection tempLabelComponentIdCollection =
                                newPointLabelStyle_.GetComponents(LabelStyleComponentType.DirectionArrow);
                                if (tempLabelComponentIdCollection != null)
                                {
                                    foreach (ObjectId tempLabelComponentId in tempLabelComponentIdCollection)
                                    {
                                        LabelStyleComponent tempLabelComponent =
                                            str.GetObject(tempLabelComponentId, OpenMode.ForWrite) as
                                            LabelStyleComponent;
                                        string name = tempLabelComponent.Name;
                                        newPointLabelStyle_.RemoveComponent(name);
                                    }
                                }

                            }
                            catch (ArgumentException)
                            {
                                // This component doesn't exist.
                            }

                            try
                            {
                                // Text-for-each components are cleared with the same pattern.
                                ObjectIdCollection tempLabelComponentIdCollection =
                                newPointLabelStyle_.GetComponents(LabelStyleComponentType.TextForEach);
                                if (tempLabelComponentIdCollection != null)
                                {
                                    foreach (ObjectId tempLabelComponentId in tempLabelComponentIdCollection)
                                    {
                                        LabelStyleComponent tempLabelComponent =
                                            str.GetObject(tempLabelComponentId, OpenMode.ForWrite) as
                                            LabelStyleComponent;
                                        string name = tempLabelComponent.Name;
                                        newPointLabelStyle_.RemoveComponent(name);
                                    }
                                }

                            }
                            catch (ArgumentException)
                            {
                                // This component doesn't exist.
                            }
                            try
                            {
                                // Line components are cleared with the same pattern.
                                ObjectIdCollection tempLabelComponentIdCollection =
                                newPointLabelStyle_.GetComponents(LabelStyleComponentType.Line);
                                if (tempLabelComponentIdCollection != null)
                                {
                                    foreach (ObjectId tempLabelComponentId in tempLabelComponentIdCollection)
                                    {
                                        LabelStyleComponent tempLabelComponent =
                                            str.GetObject(tempLabelComponentId, OpenMode.ForWrite) as
                                            LabelStyleComponent;
                                        string name = tempLabelComponent.Name;
                                        newPointLabelStyle_.RemoveComponent(name);
                                    }
                                }

                            }
                            catch (ArgumentException)
                            {
                                // This component doesn't exist.
                            }

                            try
                            {
                                // Tick components are cleared with the same pattern.
                                ObjectIdCollection tempLabelComponentIdCollection =
                                newPointLabelStyle_.GetComponents(LabelStyleComponentType.Tick);
                                if (tempLabelComponentIdCollection != null)
                                {
                                    foreach (ObjectId tempLabelComponentId in tempLabelComponentIdCollection)
                                    {
                                        LabelStyleComponent tempLabelComponent =
                                            str.GetObject(tempLabelComponentId, OpenMode.ForWrite) as
                                            LabelStyleComponent;
                                        string name = tempLabelComponent.Name;
                                        newPointLabelStyle_.RemoveComponent(name);
                                    }
                                }

                            }
                            catch (ArgumentException)
                            {
                                // This component doesn't exist.
                            }

                            try
                            {
                                // Reference text components are the last type cleared. Any other
                                // component types in the new label style are left in place.
                                ObjectIdCollection tempLabelComponentIdCollection =
                                newPointLabelStyle_.GetComponents(LabelStyleComponentType.ReferenceText);
                                if (tempLabelComponentIdCollection != null)
                                {
                                    foreach (ObjectId tempLabelComponentId in tempLabelComponentIdCollection)
                                    {
                                        LabelStyleComponent tempLabelComponent =
                                            str.GetObject(tempLabelComponentId, OpenMode.ForWrite) as
                                            LabelStyleComponent;
                                        string name = tempLabelComponent.Name;
                                        newPointLabelStyle_.RemoveComponent(name);
                                    }
                                }

                            }
                            catch (ArgumentException)
                            {
                                // This component doesn't exist.
                            }
                        }

                        // Assign the new styles to the PointGroup object
                        PointGroup pointGroup = (PointGroup)str.GetObject(pointGroupID, OpenMode.ForWrite);
                        // From here the group uses the new pair of styles. A caller that wants
                        // other group styles has to overwrite them afterwards, as the
                        // string-description method in ProduceCogoPoints does.
                        pointGroup.PointStyleId = newPointStyle_.ObjectId;
                        pointGroup.PointLabelStyleId = newPointLabelStyle_.ObjectId;
                        // When this transaction is nested in a caller's transaction, the commit
                        // hands its changes to the outer transaction instead of saving them on its
                        // own.
                        str.Commit();
                    }
                }

                // The tuple order is point style ID as Item1 and label style ID as Item2. Callers
                // copy these onto points by position, so the order must not change.
                return (newPointStyle_.ObjectId, newPointLabelStyle_.ObjectId);

            }
    }
}
