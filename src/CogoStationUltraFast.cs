/*
 * Keeps a user-defined property on a chosen set of COGO points filled with each point's alignment
 * name, station and offset, and refreshes it when those points are edited. Start records the
 * alignment and resolves the target property through CogoUdpResolver. It stores the handles of the
 * given points, subscribes to the database's ObjectModified event, and writes every tracked point
 * once through UpdateAll. OnModified only queues the ids of tracked points and schedules OnIdle,
 * which locks the document and rewrites each queued point through UpdateSingle. The static fields
 * are shared by all of these calls, and _updating stops the property writes from being queued
 * again as new edits.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;
using Exception = System.Exception;

namespace _valmeTia
{
    public static class CogoStationUltraFast
    {
        /// <summary>
        /// Alignment used for every station/offset lookup; replaced on each Start.
        /// </summary>
        static ObjectId _alignId = ObjectId.Null;
        static UDPEnumeration _udp = null;
        /// <summary>
        /// Handles of the points to watch; both the event handler and UpdateAll test membership
        /// against this set.
        /// </summary>
        static HashSet<Handle> _tracked = new HashSet<Handle>();
        /// <summary>
        /// Prefixed to every written value; if the id given to Start does not open as an Alignment,
        /// the name from an earlier Start (or empty) stays.
        /// </summary>
        static string _alignName = "";
        /// <summary>
        /// Ids edited since the last idle; a set, so a point modified several times before idle is
        /// rewritten once.
        /// </summary>
        static HashSet<ObjectId> _pending = new HashSet<ObjectId>();
        /// <summary>
        /// True while OnIdle writes values, because SetUDPValue itself modifies the point and would
        /// otherwise raise ObjectModified and queue it again.
        /// </summary>
        static bool _updating = false;

        /// <summary>
        /// Calling Start again replaces the alignment and the tracked set; ids that do not open as
        /// CogoPoint are skipped without error.
        /// </summary>
        public static void Start(ObjectId alignmentId, List<ObjectId> cogoIds)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

            _alignId = alignmentId;
            _udp = CogoUdpResolver.GetUdpEnum();
            _tracked.Clear();

            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                Alignment al = tr.GetObject(_alignId, OpenMode.ForRead) as Alignment;
                if (al != null)
                    _alignName = al.Name;

                foreach (ObjectId id in cogoIds)
                {
                    CogoPoint p = tr.GetObject(id, OpenMode.ForRead) as CogoPoint;
                    if (p != null)
                        _tracked.Add(p.Handle);
                }

                tr.Commit();
            }

            // Removing before adding leaves exactly one subscription even when Start runs
            // repeatedly, so each modification is handled once.
            doc.Database.ObjectModified -= OnModified;
            doc.Database.ObjectModified += OnModified;

            UpdateAll();
        }



        /// <summary>
        /// Only records the id and defers the write to the Idle event, after the edit that raised
        /// this event has finished.
        /// </summary>
        static void OnModified(object sender, ObjectEventArgs e)
        {
            CogoPoint cogo = e.DBObject as CogoPoint;
            if (cogo == null) return;

            if (_updating) return;
            if (!_tracked.Contains(cogo.Handle)) return;

            _pending.Add(cogo.ObjectId);
            // Remove-then-add means any number of modifications before the next idle produce a
            // single OnIdle call.
            Autodesk.AutoCAD.ApplicationServices.Application.Idle -= OnIdle;
            Autodesk.AutoCAD.ApplicationServices.Application.Idle += OnIdle;
        }

        static void OnIdle(object sender, EventArgs e)
        {
            // Unsubscribes first so this runs once per batch; later edits subscribe it again
            // through OnModified.
            Autodesk.AutoCAD.ApplicationServices.Application.Idle -= OnIdle;
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // Snapshot and clear the queue before writing; with no active document the queued ids
            // are discarded, not kept.
            List<ObjectId> ids = new List<ObjectId>(_pending);
            _pending.Clear();
            if (doc == null) return;
            _updating = true;
            try
            {
                // Idle runs outside any command, so the document must be locked before objects are
                // opened for write.
                using (doc.LockDocument())
                {
                    foreach (ObjectId id in ids)
                        UpdateSingle(id);
                }
            }
            finally
            {
                // Reset in finally so a throwing update does not leave the flag set and silence
                // all later modifications.
                _updating = false;
            }
        }
        static void UpdateSingle(ObjectId id)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                CogoPoint p = tr.GetObject(id, OpenMode.ForWrite) as CogoPoint;
                Alignment al = tr.GetObject(_alignId, OpenMode.ForRead) as Alignment;

                if (p == null || al == null)
                    return;

                double st = 0;
                double off = 0;

                // If StationOffset throws (for example for a point the alignment cannot project),
                // the point keeps its previous value.
                try
                {
                    al.StationOffset(
                        p.Location.X,
                        p.Location.Y,
                        ref st,
                        ref off);
                }
                catch
                {
                    return;
                }

                // Example: alignment "A1", station 125.456, offset -3.2 gives "A1|125.46|-3.20";
                // F2 uses the current culture's decimal separator.
                string val = _alignName + "|" +
                             st.ToString("F2") + "|" +
                             off.ToString("F2");

                p.SetUDPValue(_udp, val);

                tr.Commit();
            }
        }


        /// <summary>
        /// Walks every COGO point in the drawing, writes only tracked ones, and commits all of them
        /// in one transaction.
        /// </summary>
        static void UpdateAll()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                Alignment al =
                    tr.GetObject(_alignId, OpenMode.ForRead) as Alignment;

                foreach (ObjectId id in
                         Autodesk.Civil.ApplicationServices.CivilApplication
                             .ActiveDocument.CogoPoints)
                {
                    CogoPoint p =
                        tr.GetObject(id, OpenMode.ForWrite) as CogoPoint;

                    if (p == null) continue;
                    if (!_tracked.Contains(p.Handle)) continue;

                    double st = 0;
                    double off = 0;

                    try
                    {
                        al.StationOffset(
                            p.Location.X,
                            p.Location.Y,
                            ref st,
                            ref off);
                    }
                    catch
                    {
                        continue;
                    }

                    string val = _alignName + "|" +
                                 st.ToString("F2") + "|" +
                                 off.ToString("F2");

                    p.SetUDPValue(_udp, val);
                }

                tr.Commit();
            }
        }
    }
}
