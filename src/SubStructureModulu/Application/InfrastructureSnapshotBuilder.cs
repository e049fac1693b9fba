/*
 * Reads the line network and its pipes from the drawing's relational tables inside one transaction
 * and copies them into a snapshot made of plain points, nodes and pipes that holds no AutoCAD
 * objects. Build starts the transaction, gets the table manager, and then runs ReadHats before
 * ReadPipes; both append to the same result object. Each hat polyline becomes a vertex list plus
 * one node per vertex. Manhole nodes are filled in from the block reference, the manhole table and
 * the MText labels. Rows that throw, or that point at missing or wrong-type entities, are skipped
 * and do not stop the build.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using _valmeTia.SubStructureModulu.Contracts;
using _valmeTia.SubStructureModulu.Domain;

namespace _valmeTia.SubStructureModulu.Application
{
    /// <summary>
    /// AutoCAD relational tablolarından altyapı şebeke anlık görüntüsü üretir.
    /// Domain katmanı hiçbir zaman doğrudan AutoCAD nesne modeline bağlanmaz.
    /// </summary>
    public sealed class InfrastructureSnapshotBuilder : IInfrastructureSnapshotProvider
    {
        public InfrastructureNetworkSnapshot Build(Database database)
        {
            // A null database throws before any transaction is started.
            if (database == null) throw new ArgumentNullException(nameof(database));

            var result = new InfrastructureNetworkSnapshot
            {
                DrawingFingerprint = SafeFingerprint(database),
            };

            // Both readers open every object through this one transaction, which is committed only
            // after pipes have also been read.
            using (var tr = database.TransactionManager.StartTransaction())
            {
                var mgr = RelationalTableManager.InitForCurrentDrawing(database, tr);

                ReadHats(database, tr, mgr, result);
                ReadPipes(database, tr, mgr, result);

                tr.Commit();
            }

            return result;
        }

        private static void ReadHats(Database db, Transaction tr, RelationalTableManager mgr, InfrastructureNetworkSnapshot result)
        {
            var hats = mgr.GetHatlarTable(tr, OpenMode.ForRead);
            if (hats == null) return;

            // Reading starts at row 1, so the table's first row is never treated as a record.
            for (int row = 1; row < hats.Rows.Count; row++)
            {
                HatRecord rec;
                // A row that throws while being read is dropped on its own; the loop moves on to
                // the next row.
                try { rec = HatTable.GetHatRecordAtRow(db, tr, mgr, row); }
                catch { continue; }

                if (rec == null || rec.HatPolylineId.IsNull) continue;

                // Erased objects are not opened, and anything that is not a Polyline3d is skipped.
                var pl3d = tr.GetObject(rec.HatPolylineId, OpenMode.ForRead, false) as Polyline3d;
                if (pl3d == null) continue;

                var hatSnap = new InfrastructureHatSnapshot
                {
                    HatHandle = DbHandleUtils.ToHandleString(rec.HatPolylineId),
                };

                foreach (ObjectId vid in pl3d)
                {
                    var v = tr.GetObject(vid, OpenMode.ForRead, false) as PolylineVertex3d;
                    if (v != null) hatSnap.Vertices.Add(ToValue(v.Position));
                }

                // Maps a vertex index to its manhole id. Entries with a null id are ignored, and a
                // later item with the same index overwrites an earlier one.
                var bacaByIndex = new Dictionary<int, ObjectId>();
                foreach (var item in rec.Bacalar)
                {
                    if (!item.BacaId.IsNull) bacaByIndex[item.VertexIndex] = item.BacaId;
                }

                for (int i = 0; i < hatSnap.Vertices.Count; i++)
                {
                    bool hasBaca = bacaByIndex.TryGetValue(i, out ObjectId bacaId) && !bacaId.IsNull;
                    InfrastructureNodeType nodeType;

                    // A manhole outranks Start and End. For example, four vertices with a manhole
                    // at index 0 give Manhole, Bend, Bend, End. A single vertex becomes Start,
                    // because the i == 0 check comes first.
                    if (hasBaca) nodeType = InfrastructureNodeType.Manhole;
                    else if (i == 0) nodeType = InfrastructureNodeType.Start;
                    else if (i == hatSnap.Vertices.Count - 1) nodeType = InfrastructureNodeType.End;
                    else nodeType = InfrastructureNodeType.Bend;

                    // The node's Point starts as the polyline vertex. FillManholeData may replace
                    // it with the block insertion point, so a manhole node can sit off the hat
                    // line.
                    var nodeSnap = new InfrastructureNodeSnapshot
                    {
                        HatHandle = hatSnap.HatHandle,
                        VertexIndex = i,
                        NodeType = nodeType,
                        ElevationMode = hasBaca ? NodeElevationMode.Existing : NodeElevationMode.Derived,
                        Point = hatSnap.Vertices[i],
                    };

                    if (hasBaca)
                    {
                        FillManholeData(db, tr, mgr, bacaId, nodeSnap);
                    }

                    hatSnap.Nodes.Add(nodeSnap);
                }

                result.Hats.Add(hatSnap);
            }
        }

        /// <summary>
        /// The handle is set before the try block, so it is present even when any later read
        /// throws. The empty catch keeps whatever fields were filled before the exception.
        /// </summary>
        private static void FillManholeData(
            Database db,
            Transaction tr,
            RelationalTableManager mgr,
            ObjectId bacaId,
            InfrastructureNodeSnapshot node)
        {
            node.ManholeHandle = DbHandleUtils.ToHandleString(bacaId);

            try
            {
                var blockRef = tr.GetObject(bacaId, OpenMode.ForRead, false) as BlockReference;
                if (blockRef != null)
                {
                    node.ManholeBlockName = blockRef.Name;
                    node.Point = ToValue(blockRef.Position);
                }

                var bacaRec = BacaTable.GetRecordByBacaId(db, tr, mgr, bacaId);
                if (bacaRec == null) return;

                // The cover elevation comes from the ProfileBuilder parser if it succeeds.
                // Otherwise it comes from the looser MText fallback below, which may leave it
                // null.
                if (ProfileBuilder.TryReadCoverZFromKapakMText(db, tr, bacaRec.KapakMtextHandle, out double coverZ))
                {
                    node.CoverElevation = coverZ;
                }
                else
                {
                    node.CoverElevation = ReadElevationFromMText(db, tr, bacaRec.KapakMtextHandle);
                }

                // This table value is kept only when no invert label parses; otherwise it is
                // replaced below.
                node.InnerBottomElevation = bacaRec.BacaIcTabanZ;

                var inverts = new List<double>();
                foreach (var mtId in bacaRec.AkarKotMtextIds)
                {
                    var mt = tr.GetObject(mtId, OpenMode.ForRead, false) as MText;
                    if (mt == null) continue;
                    if (PipeUtils.TryParseInvText(mt.Contents, out double invZ)) inverts.Add(invZ);
                }

                if (inverts.Count > 0)
                {
                    // Incoming is the first parsed label and outgoing is the last, in
                    // AkarKotMtextIds order, so a single label sets both to the same value.
                    node.IncomingInvert = inverts[0];
                    node.OutgoingInvert = inverts[inverts.Count - 1];
                    double tabanKotFarki = ProfileBuilder.ReadTabanKotFarkiFromBacaTable(db, tr, mgr, bacaId);
                    double minInvert = inverts[0];
                    for (int i = 1; i < inverts.Count; i++) if (inverts[i] < minInvert) minInvert = inverts[i];
                    // Inner bottom is the lowest invert minus the table offset, with a negative
                    // offset treated as zero. For example, inverts 102.40 and 102.10 with an
                    // offset of 0.05 give 102.05; an offset of -0.2 gives 102.10.
                    node.InnerBottomElevation = minInvert - Math.Max(0.0, tabanKotFarki);
                }
            }
            catch { }
        }

        private static void ReadPipes(Database db, Transaction tr, RelationalTableManager mgr, InfrastructureNetworkSnapshot result)
        {
            var boru = mgr.GetBorularTable(tr, OpenMode.ForRead);
            if (boru == null) return;

            for (int row = 1; row < boru.Rows.Count; row++)
            {
                BoruRecord rec;
                try { rec = BoruTable.GetRecordAtRow(db, tr, mgr, row); }
                catch { continue; }

                if (rec == null || string.IsNullOrWhiteSpace(rec.PolyHandle)) continue;

                var pipeId = DbHandleUtils.FromHandleString(db, rec.PolyHandle);
                if (pipeId.IsNull) continue;

                var pl = tr.GetObject(pipeId, OpenMode.ForRead, false) as Polyline3d;
                if (pl == null) continue;
                // Skips pipes with no readable vertex or whose first and last vertices lie within
                // 1e-9 of each other.
                if (!TryGetFirstLast(tr, pl, out Point3d start, out Point3d end)) continue;

                double diameter = rec.Diameter;
                // The pipe type is consulted only when the stored diameter is not positive. The
                // value the lookup writes to diameter is kept, and a throw resets it to 0.
                if (diameter <= 0 && !string.IsNullOrWhiteSpace(rec.PipeType))
                {
                    try { PipeUtils_DiameterExt.TryGetDiameterFromPipeType(mgr, tr, rec.PipeType, out diameter); }
                    catch { diameter = 0.0; }
                }

                // The hat handle and vertex indices are copied as stored in the topology columns
                // and are not checked against the hats read earlier.
                result.Pipes.Add(new InfrastructurePipeSnapshot
                {
                    PipeHandle = rec.PolyHandle,
                    HatHandle = rec.TopoHatHandle,
                    StartVertexIndex = rec.TopoStartVertex,
                    EndVertexIndex = rec.TopoEndVertex,
                    PhysicalStart = ToValue(start),
                    PhysicalEnd = ToValue(end),
                    PipeType = rec.PipeType,
                    BlockName = rec.BlockName,
                    Diameter = diameter,
                });
            }
        }

        /// <summary>
        /// Start is the first readable vertex and end is the last. The method returns false for an
        /// empty polyline or when both coincide, such as a loop whose last vertex repeats its
        /// first.
        /// </summary>
        private static bool TryGetFirstLast(Transaction tr, Polyline3d pl, out Point3d start, out Point3d end)
        {
            start = Point3d.Origin;
            end = Point3d.Origin;
            bool found = false;

            foreach (ObjectId vid in pl)
            {
                var v = tr.GetObject(vid, OpenMode.ForRead, false) as PolylineVertex3d;
                if (v == null) continue;
                if (!found)
                {
                    start = v.Position;
                    found = true;
                }
                end = v.Position;
            }

            return found && start.DistanceTo(end) > 1e-9;
        }

        /// <summary>
        /// Tries the exact invert parser first. Otherwise it takes the first signed number from the
        /// text with formatting stripped and accepts a comma as the decimal mark. If nothing
        /// matches, the empty string fails to parse and the result is null.
        /// </summary>
        private static double? ReadElevationFromMText(Database db, Transaction tr, string handle)
        {
            if (string.IsNullOrWhiteSpace(handle)) return null;

            var id = DbHandleUtils.FromHandleString(db, handle);
            if (id.IsNull) return null;

            var mt = tr.GetObject(id, OpenMode.ForRead, false) as MText;
            if (mt == null) return null;

            if (PipeUtils.TryParseInvText(mt.Contents, out double exact)) return exact;

            string clean = PipeUtils.StripMtextFormatting(mt.Contents);
            string m = Regex.Match(clean ?? string.Empty, @"[-+]?\d+(?:[\.,]\d+)?").Value;
            m = m.Replace(',', '.');
            // Invariant culture ensures the dot-normalised number parses the same way regardless
            // of machine locale.
            if (double.TryParse(m, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed)) return parsed;
            return null;
        }

        private static InfraPoint3 ToValue(Point3d p)
        {
            return new InfraPoint3(p.X, p.Y, p.Z);
        }

        /// <summary>
        /// Any exception while reading the fingerprint yields an empty string instead of failing
        /// the build.
        /// </summary>
        private static string SafeFingerprint(Database db)
        {
            try { return db.FingerprintGuid ?? string.Empty; }
            catch { return string.Empty; }
        }
    }
}
