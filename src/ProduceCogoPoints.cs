/*
 * Turns a list of 3D locations into Civil COGO points gathered in a new point group. Each public
 * method creates a time-stamped point group and calls ProduceCogoPointStyle to make a style pair
 * for it. If the group's query string is empty, it then adds one point per location and joins
 * their point numbers with commas to form the group's include list. The methods differ in what
 * each point gets: the new styles only, the new styles plus elevations and numeric descriptions,
 * or elevations and text descriptions with cleared point styles. Each call does its work in one
 * document lock and one transaction, which the style creation nests inside and which commits once
 * at the end.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;


namespace _valmeTia
{
    /// <summary>
    /// The fields capture the active Civil document, AutoCAD document, editor and working database
    /// when an instance is constructed. Each method works through these fields, except for its
    /// first CogoPoints lookup, which reads the active document at call time.
    /// </summary>
    class ProduceCogoPoints
    {
        Autodesk.Civil.ApplicationServices.CivilDocument CivDoc = CivilApplication.ActiveDocument;
        Autodesk.AutoCAD.ApplicationServices.Document AcadDoc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
        Editor ed = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor;
        Autodesk.AutoCAD.DatabaseServices.Database db = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase;

        public Transaction str;
        public List<Point3d> point3dList { get; set; }
        public List<double> point3dElevationList { get; set; }
        public List<double> point3dDoubleDescriptionList { get; set; }
        public List<string> point3dStringDescriptionList { get; set; }


        /// <summary>
        /// point3dList must hold at least one location. The other two lists apply only when their
        /// length equals the point count. For example, three points with elevations {5.0, NaN, 7.2}
        /// get elevations on the first and third points only, while three points with just two
        /// elevations get none.
        /// </summary>
        public void produceCogosFromPoint3dListFactoryDoubleDescription(List<Autodesk.AutoCAD.Geometry.Point3d> point3dList, List<double> point3dElevationList, List<double> point3dDoubleDescriptionList)
        {
            CogoPointCollection cogoPoints = CivilApplication.ActiveDocument.CogoPoints;
            PointStyleCollection pointStyles = CivDoc.Styles.PointStyles;
            LabelStyleCollection pointLabelStyles = CivDoc.Styles.LabelStyles.PointLabelStyles.LabelStyles;
            ObjectId pointGroupID = ObjectId.Null;

            using (AcadDoc.LockDocument())
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {

                    StandardPointGroupQuery spgq = new StandardPointGroupQuery();
                    PointGroupCollection pg = CivDoc.PointGroups;
                    // The group name uses the culture's default date-time text, which goes down to
                    // the second. The style name uses HH:mm:ss.fff, so two calls within the same
                    // second give equal group names but different style names.
                    var now = DateTime.Now;
                    string nowTime = now.ToString("HH:mm:ss.fff");
                    string pointGroupName = "ProjectedCOGOs-" + now.ToString();
                    string pointGroupNewPointStyleName = "ProjectedCOGOsNew" + nowTime;

                    //Create new PointGroup
                    pointGroupID = pg.Add(pointGroupName);

                    // The style helper has already assigned its new styles to the group by the
                    // time it returns. styles.Item1 is the point style and styles.Item2 is the
                    // label style.
                    ProduceCogoPointStyle produceCogoPointStyle = new ProduceCogoPointStyle();
                    produceCogoPointStyle.pointGroupID = pointGroupID;
                    produceCogoPointStyle.newPointStyleName = pointGroupNewPointStyleName;
                    var styles = produceCogoPointStyle.CreatePointStyleForPointGroup(pointGroupID, pointGroupNewPointStyleName);

                    // The group is opened through the outer transaction to read its current query.
                    // Points are created only when that query string is empty.
                    PointGroup point3dGroup = (PointGroup)tr.GetObject(pointGroupID, OpenMode.ForWrite);
                    PointGroupQuery pgq = point3dGroup.GetQuery();
                    string query = pgq.QueryString;
                    // Create COGO point object collection object

                    // Create COGO point at given coordinates using the ObjectID
                    // from CogoPointCollection for new COGO point

                    // Create new COGO point from Civil COGO point collection

                    CogoPointCollection cogoPointCollection = CivDoc.CogoPoints;
                    // A throwaway point is added at the origin with true as the second argument
                    // and its point number is read into pointNumberCounter. It is removed again
                    // before any real point is added, so it leaves no point in the drawing.
                    ObjectId newCogoPrototypeId = cogoPoints.Add(new Point3d(0.0, 0.0, 0.0), true);
                    CogoPoint newCogoPrototype = ((CogoPoint)newCogoPrototypeId.GetObject(OpenMode.ForWrite));
                    int pointNumberCounter = Convert.ToInt32(newCogoPrototype.PointNumber);
                    CivDoc.CogoPoints.Remove(newCogoPrototypeId);

                    // When the query is not empty, the else branch does nothing. The group and its
                    // styles are still committed below, but the group gets no points.
                    if (query == "")
                    {

                        // An empty point3dList makes point3dList[0] throw
                        // ArgumentOutOfRangeException, which the catch swallows. The group then
                        // keeps its empty query, and the transaction still commits.
                        try
                        {
                            newCogoPrototypeId = cogoPoints.Add(point3dList[0], false);
                            newCogoPrototype = ((CogoPoint)newCogoPrototypeId.GetObject(OpenMode.ForWrite));
                            newCogoPrototype.StyleId = styles.Item1;
                            newCogoPrototype.LabelStyleId = styles.Item2;

                            // query starts empty, so after this line it holds only the first point
                            // number, for example "101".
                            query = query + newCogoPrototype.PointNumber.ToString();

                            // Index 0 reuses the point added above, and only indexes above 0 add a
                            // new point. Each location therefore gets exactly one point, while
                            // elevation and description are still applied at every index.
                            for (int i = 0; i < point3dList.Count; i++)
                            {
                                if (i > 0) newCogoPrototypeId = cogoPoints.Add(point3dList[i], false);
                                newCogoPrototype = ((CogoPoint)newCogoPrototypeId.GetObject(OpenMode.ForWrite));
                                newCogoPrototype.StyleId = styles.Item1;
                                newCogoPrototype.LabelStyleId = styles.Item2;

                                if (point3dElevationList.Count == point3dList.Count && !double.IsNaN(point3dElevationList[i]))
                                {
                                    newCogoPrototype.Elevation = point3dElevationList[i];
                                }

                                // A NaN entry leaves the description unchanged and double.MinValue
                                // writes an empty description. Any other value is written as its
                                // ToString text; for example, 12.5 becomes "12.5" under a culture
                                // that uses a dot as the decimal separator.
                                if (point3dDoubleDescriptionList.Count == point3dList.Count && !double.IsNaN(point3dDoubleDescriptionList[i]))
                                {
                                    if (!(point3dDoubleDescriptionList[i] == double.MinValue))
                                    {
                                        newCogoPrototype.RawDescription = point3dDoubleDescriptionList[i].ToString();
                                    } else
                                    {
                                        newCogoPrototype.RawDescription =  "";
                                    }

                                }

                                // Numbers are appended after commas, so points 101, 102 and 103
                                // give "101,102,103".
                                if (i > 0) query = query + "," + newCogoPrototype.PointNumber.ToString();

                            }

                            //Exclude _All PointGroup
                            if (point3dGroup.Name != "_All Points")
                            {
                                // A standard query listing exactly these numbers replaces the
                                // group's query, and Update applies it to the group. A group named
                                // "_All Points" is left untouched.
                                spgq.IncludeNumbers = query;
                                point3dGroup.SetQuery(spgq);
                                point3dGroup.Update();
                            }

                        }
                        catch (ArgumentOutOfRangeException ex)
                        {
                        }






                    }
                    else
                    {
                    }

                    // A fixed message goes to the command line before the commit. The commit also
                    // makes the nested style transaction's changes permanent.
                    ed.WriteMessage("\n" + "Bitti" + "\n");
                    tr.Commit();
                }


            }

        }

        /// <summary>
        /// Follows the numeric version, with two differences. Descriptions come as strings, and a
        /// null entry leaves that point's description unchanged. The style name is "PointSyle-"
        /// followed by the group name.
        /// </summary>
        public void produceCogosFromPoint3dListFactoryStringDescription(List<Autodesk.AutoCAD.Geometry.Point3d> point3dList, List<double> point3dElevationList, List<string> point3dStringDescriptionList)
        {
            CogoPointCollection cogoPoints = CivilApplication.ActiveDocument.CogoPoints;
            PointStyleCollection pointStyles = CivDoc.Styles.PointStyles;
            LabelStyleCollection pointLabelStyles = CivDoc.Styles.LabelStyles.PointLabelStyles.LabelStyles;
            ObjectId pointGroupID = ObjectId.Null;

            using (AcadDoc.LockDocument())
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {

                    StandardPointGroupQuery spgq = new StandardPointGroupQuery();
                    PointGroupCollection pg = CivDoc.PointGroups;
                    var now = DateTime.Now;
                    string pointGroupName = "ProjectedCOGOs-" + now.ToString();
                    string pointGroupNewPointStyleName = "PointSyle-" + pointGroupName;

                    //Create new PointGroup
                    pointGroupID = pg.Add(pointGroupName);

                    ProduceCogoPointStyle produceCogoPointStyle = new ProduceCogoPointStyle();
                    produceCogoPointStyle.pointGroupID = pointGroupID;
                    produceCogoPointStyle.newPointStyleName = pointGroupNewPointStyleName;
                    var styles = produceCogoPointStyle.CreatePointStyleForPointGroup(pointGroupID, pointGroupNewPointStyleName);

                    PointGroup point3dGroup = (PointGroup)tr.GetObject(pointGroupID, OpenMode.ForWrite);
                    // These two lines replace the styles that CreatePointStyleForPointGroup just
                    // put on the group with the first entries of the label style and point style
                    // collections. The new styles still exist in the drawing, but this group does
                    // not use them.
                    point3dGroup.PointLabelStyleId = pointLabelStyles[0];
                    point3dGroup.PointStyleId = pointStyles[0];
                    PointGroupQuery pgq = point3dGroup.GetQuery();
                    string query = pgq.QueryString;
                    // Create COGO point object collection object

                    // Create COGO point at given coordinates using the ObjectID
                    // from CogoPointCollection for new COGO point

                    // Create new COGO point from Civil COGO point collection

                    CogoPointCollection cogoPointCollection = CivDoc.CogoPoints;
                    ObjectId newCogoPrototypeId = cogoPoints.Add(new Point3d(0.0, 0.0, 0.0), true);
                    CogoPoint newCogoPrototype = ((CogoPoint)newCogoPrototypeId.GetObject(OpenMode.ForWrite));
                    int pointNumberCounter = Convert.ToInt32(newCogoPrototype.PointNumber);
                    CivDoc.CogoPoints.Remove(newCogoPrototypeId);

                    if (query == "")
                    {

                        try
                        {
                            newCogoPrototypeId = cogoPoints.Add(point3dList[0], false);
                            newCogoPrototype = ((CogoPoint)newCogoPrototypeId.GetObject(OpenMode.ForWrite));
                            // Only the first point has its own style IDs set to ObjectId.Null.
                            // Points added in the loop keep whatever styles they are created with.
                            newCogoPrototype.StyleId = ObjectId.Null;
                            newCogoPrototype.LabelStyleId = ObjectId.Null;

                            query = query + newCogoPrototype.PointNumber.ToString();

                            // The point at index 0 was already added just above, so the loop adds
                            // only the later ones but gives every point its elevation and description.
                            for (int i = 0; i < point3dList.Count; i++)
                            {
                                if (i > 0) newCogoPrototypeId = cogoPoints.Add(point3dList[i], false);
                                newCogoPrototype = ((CogoPoint)newCogoPrototypeId.GetObject(OpenMode.ForWrite));

                                if (point3dElevationList.Count == point3dList.Count && !double.IsNaN(point3dElevationList[i]))
                                {
                                    newCogoPrototype.Elevation = point3dElevationList[i];
                                }

                                // A description is written only when the list length matches the
                                // point count and the entry is not null. An empty string is still
                                // written.
                                if (point3dStringDescriptionList.Count == point3dList.Count && !(point3dStringDescriptionList[i] == null))
                                {
                                    newCogoPrototype.RawDescription = point3dStringDescriptionList[i];

                                }

                                // The include list is built the same way as in the numeric
                                // version; for example, three points give "101,102,103".
                                if (i > 0) query = query + "," + newCogoPrototype.PointNumber.ToString();

                            }

                            //Exclude _All PointGroup
                            if (point3dGroup.Name != "_All Points")
                            {
                                spgq.IncludeNumbers = query;
                                point3dGroup.SetQuery(spgq);
                                point3dGroup.Update();
                            }

                        }
                        catch (ArgumentOutOfRangeException ex)
                        {
                        }






                    }
                    else
                    {
                    }

                    ed.WriteMessage("\n" + "Bitti" + "\n");
                    tr.Commit();
                }


            }

        }

        /// <summary>
        /// Creates one point per location with the new style pair and nothing else. The first
        /// location is added before the loop, which starts at index 1, so a one-element list gives
        /// one point and a query holding a single number.
        /// </summary>
        public void produceCogosFromPoint3dList(List<Autodesk.AutoCAD.Geometry.Point3d> point3dList)
        {
            CogoPointCollection cogoPoints = CivilApplication.ActiveDocument.CogoPoints;
            PointStyleCollection pointStyles = CivDoc.Styles.PointStyles;
            LabelStyleCollection pointLabelStyles = CivDoc.Styles.LabelStyles.PointLabelStyles.LabelStyles;
            ObjectId pointGroupID = ObjectId.Null;

            using (AcadDoc.LockDocument())
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {

                    StandardPointGroupQuery spgq = new StandardPointGroupQuery();
                    PointGroupCollection pg = CivDoc.PointGroups;
                    var now = DateTime.Now;
                    string nowTime = now.ToString("HH:mm:ss.fff");
                    string pointGroupName = "ProjectedCOGOs-" + now.ToString();
                    string pointGroupNewPointStyleName = "ProjectedCOGOsNew" + nowTime;

                    //Create new PointGroup
                    pointGroupID = pg.Add(pointGroupName);

                    ProduceCogoPointStyle produceCogoPointStyle = new ProduceCogoPointStyle();
                    produceCogoPointStyle.pointGroupID = pointGroupID;
                    produceCogoPointStyle.newPointStyleName = pointGroupNewPointStyleName;
                    var styles = produceCogoPointStyle.CreatePointStyleForPointGroup(pointGroupID, pointGroupNewPointStyleName);

                    PointGroup point3dGroup = (PointGroup)tr.GetObject(pointGroupID, OpenMode.ForWrite);
                    PointGroupQuery pgq = point3dGroup.GetQuery();
                    string query = pgq.QueryString;
                    // Create COGO point object collection object

                    // Create COGO point at given coordinates using the ObjectID
                    // from CogoPointCollection for new COGO point

                    // Create new COGO point from Civil COGO point collection

                    CogoPointCollection cogoPointCollection = CivDoc.CogoPoints;
                    ObjectId newCogoPrototypeId = cogoPoints.Add(new Point3d(0.0, 0.0, 0.0), true);
                    CogoPoint newCogoPrototype = ((CogoPoint)newCogoPrototypeId.GetObject(OpenMode.ForWrite));
                    int pointNumberCounter = Convert.ToInt32(newCogoPrototype.PointNumber);
                    CivDoc.CogoPoints.Remove(newCogoPrototypeId);

                    if (query == "")
                    {

                        try
                        {
                            newCogoPrototypeId = cogoPoints.Add(point3dList[0], false);
                            newCogoPrototype = ((CogoPoint)newCogoPrototypeId.GetObject(OpenMode.ForWrite));
                            newCogoPrototype.StyleId = styles.Item1;
                            newCogoPrototype.LabelStyleId = styles.Item2;

                            query = query + newCogoPrototype.PointNumber.ToString();

                            for (int i = 1; i < point3dList.Count; i++)
                            {
                                newCogoPrototypeId = cogoPoints.Add(point3dList[i], false);
                                newCogoPrototype = ((CogoPoint)newCogoPrototypeId.GetObject(OpenMode.ForWrite));
                                newCogoPrototype.StyleId = styles.Item1;
                                newCogoPrototype.LabelStyleId = styles.Item2;


                                // Each later point number is appended after a comma, so the
                                // finished string lists every created point in order.
                                query = query + "," + newCogoPrototype.PointNumber.ToString();

                            }

                            //Exclude _All PointGroup
                            if (point3dGroup.Name != "_All Points")
                            {
                                spgq.IncludeNumbers = query;
                                point3dGroup.SetQuery(spgq);
                                point3dGroup.Update();
                            }

                        }
                        catch (ArgumentOutOfRangeException ex)
                        {
                        }






                    }
                    else
                    {
                    }

                    ed.WriteMessage("\n" + "Bitti" + "\n");
                    // Commits the group, the styles from the nested transaction and the points
                    // together.
                    tr.Commit();
                }


            }

        }
    }
}
