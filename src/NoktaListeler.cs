/*
 * Reads the point numbers of a Civil 3D point group and turns them into parallel lists for a
 * table: number, X, Y, Z, raw description and name. NoktaListeleOrdered must run first, because it
 * stores the group's numbers in pointNumbers. ListelerForTablo then sorts those numbers in place
 * and walks them, opening each COGO point inside a document lock and a transaction kept in str.
 * The document, editor and database are captured when the object is created, so an instance works
 * on the drawing that was active at that moment.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;

namespace _valmeTia
{
    class NoktaListeler
    {
        /// <summary>
        /// Holds whichever transaction is open at the moment; each method replaces it, so it means
        /// something only inside the using block that started it.
        /// </summary>
        public Autodesk.AutoCAD.DatabaseServices.Transaction str;
        /// <summary>
        /// Prints a message on the command line with a line break before and after it.
        /// </summary>
        private void yaz(string s)
        {
            ed.WriteMessage("\n" + s + "\n");
        }
        public Autodesk.AutoCAD.DatabaseServices.ObjectId pointGroupId { get; set; }
        public uint[] pointNumbers { get; set; }
        /// <summary>
        /// Decimal places used when rounding X, Y and Z; ListelerForTablo resets all three to 3
        /// before use.
        /// </summary>
        public int przX { get; set; }
        public int przY { get; set; }
        public int przZ { get; set; }
        public int comboBox1Value { get; set; }

        public List<uint> ListePointNumbers { get; set; }
        public List<double> ListePointX { get; set; }
        public List<double> ListePointY { get; set; }
        public List<double> ListePointZ { get; set; }
        public List<string> ListePointDesc { get; set; }
        public List<string> ListePointRawDesc { get; set; }
        
        public List<string> ListePointName { get; set; }
        double[] ptKor = new double[4];
        string[] ptDes = new string[2];


        /// <summary>
        /// These initialisers read the active document once, when the object is constructed.
        /// </summary>
        Autodesk.Civil.ApplicationServices.CivilDocument CivDoc = Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument;

        Autodesk.AutoCAD.ApplicationServices.Document AcadDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        Autodesk.AutoCAD.EditorInput.Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
        Autodesk.AutoCAD.DatabaseServices.Database db = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase;






        /// <summary>
        /// The parameter hides the pointGroupId property, which stays unchanged. When the drawing
        /// has no COGO points, the group is not read and the method returns whatever pointNumbers
        /// already held, which is null on a fresh instance.
        /// </summary>
        public uint[] NoktaListeleOrdered(Autodesk.AutoCAD.DatabaseServices.ObjectId pointGroupId)
        {
            Autodesk.Civil.DatabaseServices.CogoPointCollection allPointsInDrawing = Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument.CogoPoints;

            if (allPointsInDrawing.Count != 0)
            {
                using (AcadDoc.LockDocument())
                {
                    using (str = AcadDoc.Database.TransactionManager.StartTransaction())
                    {
                        // GetObject without an explicit transaction uses the top transaction,
                        // which is the one just started.
                        Autodesk.Civil.DatabaseServices.PointGroup zPointGroup = pointGroupId.GetObject(Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.PointGroup;
                        pointNumbers = zPointGroup.GetPointNumbers();
                        str.Commit();
                    }
                }
            }


            return pointNumbers;
        }



        public (List<uint> ListePointNumbers, List<double> ListePointX, List<double> ListePointY, List<double> ListePointZ, List <string> ListePointRawDesc, List<string> ListePointName)

        ListelerForTablo(List<double> ListePointX, List<double> ListePointY, List<double> ListePointZ, List<string> ListePointRawDesc, List<string> ListePointName)
        {
            przX = 3;
            przY = 3;
            przZ = 3;





            using (AcadDoc.LockDocument())
            {
                using (str = AcadDoc.Database.TransactionManager.StartTransaction())
                {
                    // Sorts the shared array in place, so the array returned earlier by
                    // NoktaListeleOrdered is reordered too, and rows come out in ascending point
                    // number.
                    Array.Sort(pointNumbers);

                    Autodesk.Civil.DatabaseServices.CogoPointCollection cogoPoints = Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument.CogoPoints;

                    // The caller's lists are emptied and refilled, so their previous contents are
                    // lost; ListePointNumbers here is the property, not a parameter.
                    ListePointX.Clear();
                    ListePointY.Clear();
                    ListePointZ.Clear();
                    ListePointRawDesc.Clear();
                    ListePointName.Clear();
                    ListePointNumbers?.Clear();


                    // The loop overwrites this first lookup; an empty group leaves every list
                    // empty.
                    ObjectId objectId = pointNumbers.Length > 0 ? cogoPoints.GetPointByPointNumber(System.Convert.ToUInt32(pointNumbers[0])) : ObjectId.Null;

                    for (int j = 0; j < pointNumbers.Length; j++)
                    {
                        objectId = cogoPoints.GetPointByPointNumber(System.Convert.ToUInt32(pointNumbers[j]));

                        Autodesk.Civil.DatabaseServices.CogoPoint cogoPoint = str.GetObject(objectId, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.CogoPoint;


                        ListePointNumbers.Add(pointNumbers[j]);

                        // Rounds to przX places, so 1234.56789 becomes 1234.568.
                        ListePointX.Add(Math.Round(cogoPoint.Location.X, przX));
                        ListePointY.Add(Math.Round(cogoPoint.Location.Y, przY));
                        ListePointZ.Add(Math.Round(cogoPoint.Location.Z, przZ));
                        ListePointRawDesc.Add(cogoPoint.RawDescription);
                        ListePointName.Add(cogoPoint.PointName);




                    }

                    str.Commit();
                }
            }

            // Returns the same list objects the caller passed in, plus the ListePointNumbers
            // property, each holding one entry per point at matching indices.
            return (ListePointNumbers, ListePointX, ListePointY, ListePointZ, ListePointRawDesc, ListePointName);
        }





    }
}
