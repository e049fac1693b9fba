/*
 * For each sample line in a group, turns the points of its first section into plan points keeping
 * the section elevation. It keeps only points that lie over the group's first section source
 * surface and returns one list per sample line. Each line's vertices with offset index 0 and 1
 * give its endpoints. A section point's X is treated as a distance from the index-0 vertex along
 * that segment, and its Y becomes Z. Lists are appended to pt3dVertexesOnSurfaceSectionLine, which
 * the caller must assign beforehand; repeated calls keep adding to it.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using System.Windows.Forms;


using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Runtime;

using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Section = Autodesk.Civil.DatabaseServices.Section;

namespace _valmeTia
{
    class coordinatesFromSections
    {
        private CivilDocument CivDoc = CivilApplication.ActiveDocument;
        private Document AcadDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        private Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
        private Database db = HostApplicationServices.WorkingDatabase;
        private Transaction str;
        /// <summary>
        /// The method works from its parameters of the same names, not from these properties.
        /// </summary>
        public ObjectId sampleLineGroupId { get; set; }
        public ObjectId alignmentId { get; set; }
        public List<List<Point3d>> pt3dVertexesOnSurfaceSectionLine { get; set; }

        public List<List<Point3d>> sectionBreakPointsFromSections(ObjectId sampleLineGroupId, ObjectId alignmentId)
        {
            using (AcadDoc.LockDocument())
            {
                str = AcadDoc.Database.TransactionManager.StartTransaction();
                using (str)
                {
                    SampleLineGroup sampleLineGrp = str.GetObject(sampleLineGroupId, OpenMode.ForWrite) as SampleLineGroup;
                    Alignment align = str.GetObject(alignmentId, OpenMode.ForWrite) as Alignment;

                    Section sectionObject = null;

                    List<Section> SectionObjectsCollection = new List<Section>(); //her bir kesit için
                    List<SampleLine> SampleObjectsCollection = new List<SampleLine>(); // Kesen sey

                    Point3d pt11 = new Point3d();

                    Point3d pt22 = new Point3d();

                    double offSet = 0;
                    double FirstElev = 0;
                    double FirstNorth = 0;

                    Point3dCollection pt3dColl = new Point3dCollection();
                    Point3dCollection pt11Coll = new Point3dCollection();
                    // Exactly one entry per sample line goes into SectionObjectsCollection before
                    // it is read, so index i there matches sample line i.
                    for (int i = 0; i < sampleLineGrp.GetSampleLineIds().Count; i++)
                    {
                        SampleLine sampleObject = str.GetObject(sampleLineGrp.GetSampleLineIds()[i], OpenMode.ForRead) as SampleLine;

                        if (sampleObject != null)
                        {
                            try
                            {
                                // A sample line without sections gets a null placeholder to keep
                                // indices aligned and adds no list to the output, so the result
                                // can be shorter than the number of sample lines.
                                if (sampleObject.GetSectionIds().Count == 0)
                                {
                                    SectionObjectsCollection.Add(null);
                                    SampleObjectsCollection.Add(sampleObject);
                                    continue;
                                }
                                // Only the first section of each sample line is converted; which
                                // source that is depends on the order GetSectionIds returns.
                                sectionObject = str.GetObject(sampleObject.GetSectionIds()[0], OpenMode.ForRead) as Section;
                                bool noSection = false; // null kontrol
                                try
                                {
                                    noSection = false;
                                    SectionObjectsCollection.Add(sectionObject);

                                    SampleObjectsCollection.Add(sampleObject);//esas section koleksiyonu
                                }
                                catch (System.InvalidOperationException)
                                {
                                    noSection = true;
                                    SectionObjectsCollection.Add(null);
                                    SampleObjectsCollection.Add(sampleObject);
                                }

                                // The clipping surface is always the group's first section source,
                                // read as a TinSurface.
                                TinSurface sampleSurface = str.GetObject(sampleLineGrp.GetSectionSources()[0].SourceId, OpenMode.ForRead) as TinSurface; ;

                                #region Merkez nokta
                                

                                // Stores the values of the section point whose X is exactly 0; if
                                // several match, the last one wins.
                                foreach (SectionPoint item in sectionObject.SectionPoints)
                                {
                                    if (item.Location.X == 0)
                                    {
                                        FirstNorth = item.Location.X;
                                        FirstElev = item.Location.Z;
                                        offSet = item.Location.Y;
                                    }
                                }
                                #endregion
                                #region Section uzunluğu

                                // The vertex with offset index 0 becomes the origin, and the one
                                // with index 1 becomes the far end of the segment.
                                foreach (SampleLineVertex vertex in sampleObject.Vertices)
                                {
                                    if(vertex.OffsetIndex == 0)
                                    {
                                        pt11 = vertex.Location;
                                        pt11Coll.Add(pt11);
                                    }

                                    if (vertex.OffsetIndex == 1)
                                    {
                                        pt22 = vertex.Location;
                                    }
                                }
                                // Planar length between the two endpoints; for example (0,0) to
                                // (30,40) gives 50.
                                double sectionLenght = Math.Sqrt(Math.Pow(pt11.X - pt22.X, 2) + Math.Pow(pt11.Y - pt22.Y, 2));
                                #endregion

                                List<Point3d> pt3d= new List<Point3d>();
                                foreach (SectionPoint item in SectionObjectsCollection[i].SectionPoints)
                                {
                                    try
                                    {
                                        double xxGlobBreakpoints = Math.Round(item.Location.X, 5);
                                        double yyGlobBreakpoints = Math.Round(item.Location.Y, 5);

                                        if (SectionObjectsCollection[i] != null)
                                        {
                                            // Example: pt11 (100,200), pt22 (130,240), length 50,
                                            // section point X 25 and Y 12.5 gives (100 + 30/50*25,
                                            // 200 + 40/50*25, 12.5) = (115, 220, 12.5).
                                            Point3d ptBreakPoints = new Point3d((pt11.X + ((pt22.X - pt11.X) / sectionLenght * item.Location.X)), (pt11.Y + ((pt22.Y - pt11.Y) / sectionLenght * item.Location.X)), item.Location.Y);

                                            try
                                            {

                                                // Acts as a filter: where the surface has no
                                                // elevation, PointNotOnEntityException skips the
                                                // point. The Z written is the section's own
                                                // elevation, not this value.
                                                double elevValue = sampleSurface.FindElevationAtXY(ptBreakPoints.X, ptBreakPoints.Y);
                                                pt3dColl.Add(ptBreakPoints);
                                                pt3d.Add(ptBreakPoints);
                                            }
                                            catch (Autodesk.Civil.PointNotOnEntityException)
                                            {

                                            }
                                        }
                                    }
                                    catch (System.InvalidOperationException Inv)
                                    {
                                        // An InvalidOperationException skips only the current
                                        // section point.
                                        ed.WriteMessage("\nHataYYY: " + Inv.Message.ToString() + "\n");
                                        continue;
                                    }


                                }
                                // Added even when empty, so each sample line that has a section
                                // contributes one list.
                                this.pt3dVertexesOnSurfaceSectionLine.Add(pt3d);

                            }
                            catch (System.NullReferenceException Inv)
                            {
                                ed.WriteMessage("\nHata_: " + Inv.Message.ToString() + "\n");
                            }

                        }

                    }
                    
                    str.Commit();
                }
            }
            // Returns the same list object held by the property, not a copy.
            return this.pt3dVertexesOnSurfaceSectionLine;
        }

    }
}
