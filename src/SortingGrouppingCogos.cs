/*
 * Projects a set of COGO points onto an alignment, sorts them by station and splits them into
 * groups of near neighbours along it. One read transaction opens the alignment and each point to
 * compute its station, orders the station and id pairs, then walks them once and starts a new
 * group whenever the station gap exceeds the tolerance. Each group's ids and average station are
 * appended in matching order, so index i of both returned lists describes the same group. Averages
 * go into the AverageGroupStations property, which must already hold a list before the call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;

namespace _valmeTia
{
    class SortingGrouppingCogos
    {
        /// <summary>
        /// The document, editor and database are read once when the object is constructed, so an
        /// instance keeps working against the drawing that was active then.
        /// </summary>
        CivilDocument CivDoc = Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument;
        Document AcadDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
        Database db = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase;
            public Transaction str;
            public double grouppingToleranceDistance { get; set; }
            public ObjectIdCollection oidCol { get; set; }
            public ObjectId alignmentID { get; set; }
            public List<double> AverageGroupStations { get; set; }

            /// <summary>
            /// The parameters shadow the properties of the same names, and only
            /// AverageGroupStations is taken from the object, so repeated calls on one instance
            /// keep appending to it.
            /// </summary>
            public (List<double>, List<List<ObjectId>>) sortAndGroupCogos(double grouppingToleranceDistance, ObjectIdCollection oidCol, ObjectId alignmentID)
            {
                List<List<ObjectId>> listOfListOfCogos = new List<List<ObjectId>>();

                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    try
                    {
                        Alignment align = tr.GetObject(alignmentID, OpenMode.ForRead) as Alignment;

                        if (align == null)
                        {
                            ed.WriteMessage("Alignment not found.\n");
                            // The transaction is disposed without a commit, which changes nothing
                            // because nothing was opened for write.
                            return (null,null);
                        }

                        var sortedByStationList = new List<(double station, ObjectId oid)>(); //Planned to hold {Station, ObjectId} combinations to be sorted

                        // These sit outside the loop because StationOffset fills them by
                        // reference, so each point overwrites the previous values.
                        double station = double.NaN;
                        double offset = double.NaN;

                        foreach (ObjectId objID in oidCol)
                        {
                            // Ids that are not COGO points are skipped without a message.
                            if (tr.GetObject(objID, OpenMode.ForRead) is CogoPoint cp)
                            {
                                //Find the station and offset based on coordinates
                                align.StationOffset(cp.Location.X, cp.Location.Y, ref station, ref offset);

                                //Add to the list
                                sortedByStationList.Add((station, objID));
                        }
                        }

                        // Sort the list by station
                        sortedByStationList = sortedByStationList.OrderBy(s => s.station).ToList();

                        // Start grouping the data
                        List<(double, ObjectId)> group = new List<(double, ObjectId)> { sortedByStationList[0] };

                        for (int i = 1; i < sortedByStationList.Count; i++)
                        {
                            // The gap is measured from the group's last member, not its first, so
                            // a chain of close points can form a group longer than the tolerance.
                            // With tolerance 3 and stations 10, 12, 15 and 30, the first three
                            // form one group averaging 12.333, and 30 starts another.
                            if (sortedByStationList[i].station - group.Last().Item1 <= grouppingToleranceDistance)
                            {
                                group.Add(sortedByStationList[i]);
                            }
                            else
                            {
                                listOfListOfCogos.Add(group.Select(g => g.Item2).ToList());
                                AverageGroupStations.Add(group.Select(g => g.Item1).Average());
                                group = new List<(double, ObjectId)> { sortedByStationList[i] };
                            }
                        }

                        // Add the last group if non-empty
                        if (group.Any())
                        {
                            listOfListOfCogos.Add(group.Select(g => g.Item2).ToList());
                            AverageGroupStations.Add(group.Select(g => g.Item1).Average());
                        }

                        tr.Commit();

                    }
                    catch (System.Exception e)
                    {
                        // Errors are written to the command line rather than rethrown, and the
                        // method still returns whatever groups were built before the failure.
                        ed.WriteMessage($"Error: {e.Message}\n");
                        tr.Abort();
                    }
                }

                // Return the result
                return (AverageGroupStations, listOfListOfCogos);
            }

        }
}
