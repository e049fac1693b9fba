/*
 * Matches each chainage in a list against the start–end ranges typed into a grid, and reports
 * either the range that contains it or the transition between two neighbouring ranges. The grid is
 * first flattened into a list of bounds. For every chainage, the first bound not below it decides
 * the case by the parity of its index. Results come back as seven parallel lists. These are the
 * instance's own list properties, so a later call clears what an earlier caller received.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil;
using Autodesk.AutoCAD.Runtime;
using System.Windows.Forms;
using System.Collections.Generic;

namespace _valmeTia
{
    class fillListForSlice
    {
        Autodesk.Civil.ApplicationServices.CivilDocument CivDoc = Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument;
        Autodesk.AutoCAD.ApplicationServices.Document AcadDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        Autodesk.AutoCAD.EditorInput.Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
        Autodesk.AutoCAD.DatabaseServices.Database db = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase;
        public List<double> ortKM { get; set; }
        public List<double> AllList { get; set; }
        public List<string> tipList { get; set; }
        public List<double> retList0 { get; set; }
        public List<double> retList1 { get; set; }
        public List<string> retList2 { get; set; }
        public List<int> retList3 { get; set; }
        public List<int> retList4 { get; set; }
        public List<int> rowA { get; set; }
        public List<int> rowB { get; set; }
        public DataGridView dtgv { get; set; }
        /// <summary>
        /// Grid columns 0 and 1 hold the start and end chainage of each range and column 2 holds
        /// the tunnel type. The last grid row is skipped as the new-row line. AllList holds the
        /// bounds flattened, so an even index j is a range start and j + 1 is its end. All the list
        /// properties must be set before the call, and each call first clears the lists it fills.
        /// </summary>
        public (List<double> firstKM, List<double> secondKM, List<string> betweenType, List<int> rowAA, List<int> rowBB, List<int> gridCellA, List<int> gridCellB) FillListForSlice(List<double> ortKM, DataGridView dtgv)
        {
            _valmeTia.TunelTuru TntKM = new _valmeTia.TunelTuru();
            AllList.Clear();
            tipList.Clear();
            retList0.Clear();
            retList1.Clear();
            retList2.Clear();
            retList3.Clear();
            retList4.Clear();
            rowA.Clear();
            rowB.Clear();
            for (int i = 0; i < dtgv.RowCount - 1; i++)
            {
                // An empty cell in the first three columns has a null Value, which makes ToString
                // throw.
                AllList.Add(Convert.ToDouble(TunelTuru.KMformatRemover(dtgv[0, i].Value.ToString())));
                AllList.Add(Convert.ToDouble(TunelTuru.KMformatRemover(dtgv[1, i].Value.ToString())));
                tipList.Add(dtgv[2, i].Value.ToString());
            }
            for (int i = 0; i < ortKM.Count; i++)
            {
                for (int j = 0; j < AllList.Count; j++)
                {
                    // The scan stops at the first bound at or above the chainage, which gives the
                    // enclosing pair only when the grid's bounds ascend. A chainage above every
                    // bound adds nothing.
                    if (ortKM[i] <= AllList[j])
                    {
                        // A value equal to the first start matches at j = 0, which has no previous
                        // bound. The same branch uses j / 2 as the grid row.
                        if (j == 0 && ortKM[i] == AllList[j])
                        {
                            retList0.Add(AllList[j]);
                            retList1.Add(AllList[j + 1]);
                            retList2.Add(dtgv[2, j / 2].Value.ToString());
                            retList3.Add(j);
                            retList4.Add(j + 1);
                            rowA.Add((j + 2) / 2);
                            rowB.Add((j + 2) / 2);
                            break;
                        }
                        else if (j == (dtgv.Rows.Count - 1) * 2 - 2 && ortKM[i] == AllList[j])
                        {
                            retList0.Add(AllList[j]);
                            retList1.Add(AllList[j + 1]);
                            retList2.Add(dtgv[2, j / 2].Value.ToString());
                            retList3.Add(j);
                            retList4.Add(j + 1);
                            rowA.Add((j + 2) / 2);
                            rowB.Add((j + 2) / 2);
                            break;
                        }
                        else if (j == 0)
                        {
                            // A chainage below the first start adds nothing, so the returned lists
                            // can be shorter than ortKM and their positions need not line up with
                            // it.
                            break;
                        }
                        else
                        {
                            retList0.Add(AllList[j - 1]);
                            retList1.Add(AllList[j]);
                            // An odd j puts the chainage inside range (j - 1) / 2, above its start
                            // and up to its end. For example, with bounds 100, 200, 300, 400, the
                            // chainage 150 stops at j = 1 and gives 100, 200, the row 0 type,
                            // indices 0 and 1, and rows 1 and 1.
                            if (j % 2 != 0)
                            {
                                retList2.Add(dtgv[2, Convert.ToInt32((j - 1) * 0.5)].Value.ToString());
                                retList3.Add(j - 1);
                                retList4.Add(j);
                                rowA.Add((j + 1) / 2);
                                rowB.Add((j + 1) / 2);
                            }
                            else
                            {
                                // An even j above zero places the chainage between the previous
                                // range's end and the next range's start, and an exact hit on an
                                // inner start also lands here. With the bounds above, 250 stops at
                                // j = 2 and gives 200, 300, indices -1 and -2, and rows 1 and 2.
                                // Because j is at least 2 here, both indices are negative and
                                // never collide with range indices.
                                retList2.Add("Geçiş ");
                                retList3.Add(-(j - 1));
                                retList4.Add(-(j));
                                rowA.Add((j + 1) / 2);
                                rowB.Add((j + 1) / 2 + 1);
                            }
                            break;
                        }
                    }
                }
            }
            return (retList0, retList1, retList2, retList3, retList4, rowA, rowB);
        }
    }
}
