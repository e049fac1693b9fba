/*
 * Splits list B into consecutive slices, where each index at which A holds 1 starts a slice that
 * runs up to the next such index or to the end of A. A and B are read in parallel by index, and
 * the slices are returned as a list of lists.
 */
using Acad = Autodesk.AutoCAD;
using AcW = Autodesk.AutoCAD.Windows;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using AcCom = Autodesk.AutoCAD.Runtime;
using AcDb = Autodesk.AutoCAD.DatabaseServices;
using AcDbBRep = Autodesk.AutoCAD.DatabaseServices;
using AcGe = Autodesk.AutoCAD.Geometry;
using AcWnd = Autodesk.AutoCAD.Windows;
using Civ = Autodesk.Civil;
using ApCiv = Autodesk.Civil.ApplicationServices;
using DynamicBlockReferencePropertyUnion = System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, object>>;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Security.Principal;
using System.Windows.Forms;


namespace _valmeTia {
    class Lists_A_triggerAdding_B_to_C {
        public List<int> A { get; set; }
        public List<double> B { get; set; }
        public List<List<double>> C { get; set; }
        ApCiv.CivilDocument CivDoc = ApCiv.CivilApplication.ActiveDocument;
        Acad.ApplicationServices.Document AcadDoc = AcApp.DocumentManager.MdiActiveDocument;
        Acad.EditorInput.Editor ed = AcApp.DocumentManager.MdiActiveDocument.Editor;
        AcDb.Database db = AcDb.HostApplicationServices.WorkingDatabase;


        /// <summary>
        /// For example, A = [0,1,0,1,0,0] and B = [a,b,c,d,e,f] give starts 1,3 and ends 3,6, so C
        /// = [[b,c],[d,e,f]]. Items before the first 1 are dropped, and an A with no 1 or no items
        /// yields an empty C.
        /// </summary>
        public List<List<double>> A_triggerAdding_B_to_C(List<int> A, List<double> B) {
            List<List<double>> C = new List<List<double>>();

            List<int> TriggerLocInList = new List<int>();
            List<int> EndLocInList = new List<int>();

            // An index where A holds 1 starts a group and also closes the previous group, and
            // the last index closes the final group at A.Count.
            for (int i = 0; i < A.Count; i++) {
                if (A[i] == 1) {
                    TriggerLocInList.Add(i);
                    if (TriggerLocInList.Count > 1) {
                        EndLocInList.Add(i);
                    }
                }
                if (i == A.Count - 1) {
                    EndLocInList.Add(A.Count);
                }
            }
            // Start i pairs with end i because an end is recorded only from the second start on,
            // plus the final A.Count.
            try {
                for (int i = 0; i < TriggerLocInList.Count; i++) {
                    List<double> ListFromB = B.GetRange(TriggerLocInList[i], ( EndLocInList[i] - TriggerLocInList[i] ));
                    C.Add(ListFromB);
                }
            }
            catch (ArgumentOutOfRangeException) { }
            return C;
        }
    }
}
