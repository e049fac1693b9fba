/*
 * Builds a ProfileData for one Polyline3d hat. It reads the hat's vertices and their cumulative
 * plan chainages, finds the hat's row in the Hatlar table, and turns each linked baca into a
 * ProfileNode, with cover level, invert and taban kot fark read from MText entities and the
 * Bacalar table. It then scans the Borular table for pipes tied to the same hat handle, projects
 * each pipe polyline's end points onto the hat to get chainages, and orients every pipe so its
 * start lies at the lower chainage. Missing node inverts are filled from pipe end inverts, and
 * nodes and pipes are sorted by chainage. Taban kot fark is also stored in the last Bacalar column
 * as ';'-separated fields, value first and a USER or TYPE source tag second, which the helpers at
 * the end resolve and rewrite.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace _valmeTia
{
    public static class ProfileBuilder
    {
        /// <summary>
        /// Largest plan (XY) distance, in drawing units, between a baca block's insertion point and
        /// the hat's first or last vertex for RecoverMissingEndpointManholes to attach that baca to
        /// the end vertex.
        /// </summary>
        private const double EndpointManholeRecoveryTolerance = 0.05;
        /// <summary>
        /// Source tag kept in field 1 of the last Bacalar column. A TYPE value is replaced by the
        /// assembly type's offset whenever that offset can be read. A USER value is always returned
        /// as stored.
        /// </summary>
        internal const string TabanKotFarkSourceType = "TYPE";
        internal const string TabanKotFarkSourceUser = "USER";
        /// <summary>
        /// Stored values above this are treated as USER when the source field is blank, so a tiny
        /// parse residue never counts as a user entry.
        /// </summary>
        private const double TabanKotFarkTolerance = 1e-9;

        /// <summary>
        /// Asks for a single Polyline3d. Because exactMatch is true, subclasses are rejected.
        /// Returns null when the prompt is cancelled or no relational table manager exists for the
        /// drawing. Otherwise it locks the document, runs BuildProfileData inside its own
        /// transaction and commits it.
        /// </summary>
        public static ProfileData BuildProfileDataFromUserSelection(Database db)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            PromptEntityOptions peo = new PromptEntityOptions("\nProfil çizilecek hattı seçin (Polyline3d): ");
            peo.SetRejectMessage("\nPolyline3d seçmelisiniz.");
            peo.AddAllowedClass(typeof(Polyline3d), exactMatch: true);

            PromptEntityResult per = ed.GetEntity(peo);
            if (per.Status != PromptStatus.OK)
                return null;

            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                RelationalTableManager mgr = RelationalTableManager.InitForCurrentDrawing();
                // The transaction is committed on this early exit as well, so it is closed the
                // same way as on the normal path.
                if (mgr == null) { tr.Commit(); return null; }

                ObjectId hatPolylineId = per.ObjectId;
                string hatHandle = DbHandleUtils.ToHandleString(hatPolylineId);

                ProfileData data = BuildProfileData(db, tr, mgr, hatPolylineId, hatHandle);
                tr.Commit();
                return data;
            }
        }
        /// <summary>
        /// Expects a transaction the caller has opened and still owns. Never returns null. When
        /// inputs are missing, the hat has fewer than two readable vertices, or the hat has no
        /// Hatlar row, the result carries only HatId and HatHandle, with whatever empty Nodes and
        /// Pipes ProfileData starts with.
        /// </summary>
        public static ProfileData BuildProfileData(
        Database db,
        Transaction tr,
        RelationalTableManager mgr,
        ObjectId hatPolylineId,
        string hatHandle)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            var data = new ProfileData { HatId = hatPolylineId, HatHandle = hatHandle };

            if (hatPolylineId.IsNull || string.IsNullOrWhiteSpace(hatHandle) || mgr == null)
                return data;

            if (!TryGetHatVerticesAndChainage(tr, hatPolylineId, out var vertices, out var chainages))
                return data;

            HatRecord hatRec = FindHatRecord(db, tr, mgr, hatHandle);
            if (hatRec == null)
                return data;

            // Drops null ids and vertex indices outside the hat's vertex range, which keeps the
            // later chainages[vIndex] lookup in bounds. The remaining pairs are ordered by vertex
            // index.
            var orderedBacas = hatRec.Bacalar
                .Where(x => !x.Item1.IsNull && x.Item2 >= 0 && x.Item2 < vertices.Count)
                .OrderBy(x => x.Item2)
                .ToList();
            // May append bacas found near the hat's first or last vertex and re-sort the list in
            // place. Any baca it adds is built into a node below.
            RecoverMissingEndpointManholes(db, tr, mgr, hatHandle, vertices, orderedBacas);

            foreach (var (bacaId, vIndex) in orderedBacas)
            {
                BacaRecord bacaRec = BacaTable.GetRecordByBacaId(db, tr, mgr, bacaId);
                // A baca id with no Bacalar record produces no node, so Nodes can be shorter than
                // orderedBacas.
                if (bacaRec == null) continue;

                string bacaAdi = ReadMTextContentsSafe(db, tr, bacaRec.BacaAdiMtextHandle);

                double coverZ = double.NaN;
                // On failure coverZ remains NaN, because TryReadCoverZFromKapakMText resets it to
                // NaN before any check.
                TryReadCoverZFromKapakMText(db, tr, bacaRec.KapakMtextHandle, out coverZ);

                // Passing NaN as the default leaves invertZ NaN when the baca has no invert.
                // RepairMissingNodeInvertsFromPipes may fill it later.
                double invertZ = NetworkBuilder.GetMinInvertFromBaca(db, tr, mgr, bacaId, double.NaN);
                double tabanKotFark = ReadTabanKotFarkiFromBacaTable(db, tr, mgr, bacaId);

                string kapakText = ReadMTextContentsSafe(db, tr, bacaRec.KapakMtextHandle);

                string tabanText = ReadMTextContentsSafe(db, tr, bacaRec.BacaAdiMtextHandle);

                // Chainage is the hat's cumulative plan distance at the baca's vertex. Name falls
                // back to "(?)" when the baca adi MText is blank or unreadable.
                var node = new ProfileNode
                {
                    BacaId = bacaId,
                    Name = string.IsNullOrWhiteSpace(bacaAdi) ? "(?)" : bacaAdi,
                    VertexIndex = vIndex,
                    Chainage = chainages[vIndex],
                    CoverZ = coverZ,
                    InvertZ = invertZ,
                    TabanKotFark = tabanKotFark
                };

                data.Nodes.Add(node);
            }

            Table borularTbl = mgr.GetBorularTable(tr);
            if (borularTbl != null)
            {
                // Row 0 is never read; pipe records start at row 1.
                for (int r = 1; r < borularTbl.Rows.Count; r++)
                {
                    var boruRec = BoruTable.GetRecordAtRow(db, tr, mgr, r);
                    if (boruRec == null) continue;

                    // Only pipes whose topo hat handle equals this hat's handle, compared
                    // case-insensitively, are used.
                    if (!string.Equals(boruRec.TopoHatHandle, hatHandle, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // The topo vertex indices give TopoStart/EndChainage, which is the chainage of
                    // the hat vertices. StartChainage and EndChainage come separately from
                    // projecting the pipe's own end points. A pipe with either index out of range
                    // is skipped.
                    int v1 = boruRec.TopoStartVertex;
                    int v2 = boruRec.TopoEndVertex;
                    if (v1 < 0 || v2 < 0 || v1 >= vertices.Count || v2 >= vertices.Count)
                        continue;

                    double topoStartChainage = chainages[v1];
                    double topoEndChainage = chainages[v2];

                    // Each invert is the first number in its MText, or NaN when the handle, entity
                    // or number is missing. The pipe is still kept in that case.
                    double startInv = ReadNumberFromMTextSafe(db, tr, boruRec.StartHandle);
                    double endInv = ReadNumberFromMTextSafe(db, tr, boruRec.EndHandle);

                    Point2d pStart, pEnd;
                    if (!TryGetPipeEndpoints2D(db, tr, boruRec.PolyHandle, out pStart, out pEnd))
                        continue;

                    // Both pipe end points must lie within 1e-3 of the hat in plan, or the whole
                    // pipe is left out of the profile.
                    if (!TryProjectPointToHat2D(pStart, vertices, chainages, out double startChainage))
                        continue;
                    if (!TryProjectPointToHat2D(pEnd, vertices, chainages, out double endChainage))
                        continue;

                    double dia = boruRec.Diameter;
                    // Used when the table diameter is zero, negative or below 1e-6. The result can
                    // be NaN if the MText holds no number.
                    if (dia <= 1e-6)
                        dia = ReadDiameterFromMTextSafe(db, tr, boruRec.DiameterMtextHandle);

                    string pipeTypeStr = boruRec.PipeType ?? "";
                    // Example: hat handle "2A", vertices 3 and 4 give "2A;3;4". The orientation
                    // swap below does not change this string or PipeHandle.
                    string topoStr = $"{boruRec.TopoHatHandle};{v1};{v2}";

                    var pipe = new ProfilePipe
                    {
                        PipeHandle = boruRec.PolyHandle,
                        TopoStr = topoStr,
                        StartVertexIndex = v1,
                        EndVertexIndex = v2,
                        StartChainage = startChainage,
                        EndChainage = endChainage,
                        TopoStartChainage = topoStartChainage,
                        TopoEndChainage = topoEndChainage,
                        StartInvertZ = startInv,
                        EndInvertZ = endInv,
                        Diameter = dia,
                        PipeTypeStr = pipeTypeStr,
                        PStart = pStart,
                        PEnd = pEnd
                    };

                    // Swaps every start/end pair together so chainage, invert, plan point, vertex
                    // index and topo chainage stay matched. Example: a pipe projected from 45.2 to
                    // 12.0 with inverts 100.1 and 100.6 becomes 12.0 to 45.2 with inverts 100.6
                    // and 100.1.
                    if (pipe.EndChainage < pipe.StartChainage)
                    {
                        Swap(ref pipe.StartChainage, ref pipe.EndChainage);
                        Swap(ref pipe.StartInvertZ, ref pipe.EndInvertZ);
                        Swap(ref pipe.PStart, ref pipe.PEnd);
                        Swap(ref pipe.StartVertexIndex, ref pipe.EndVertexIndex);
                        Swap(ref pipe.TopoStartChainage, ref pipe.TopoEndChainage);
                    }

                    data.Pipes.Add(pipe);
                }
            }

            // Runs after all pipes have been collected, because it takes node inverts from pipe
            // end inverts matched by vertex index.
            RepairMissingNodeInvertsFromPipes(data);

            // List.Sort is not stable, so items with equal chainage may appear in any order.
            data.Nodes.Sort((a, b) => a.Chainage.CompareTo(b.Chainage));
            data.Pipes.Sort((a, b) => a.StartChainage.CompareTo(b.StartChainage));

            return data;
        }

        /// <summary>
        /// Fills a gap when no listed baca sits at the hat's first or last vertex. It scans Bacalar
        /// rows for baca block references that list this hat in their linked-hat handles, are not
        /// already in orderedBacas, and whose insertion point lies within
        /// EndpointManholeRecoveryTolerance of that end vertex in plan. The nearest one is added
        /// with the end vertex's index, and the list is re-sorted. Read failures on the table, a
        /// row or a block are swallowed: that row is skipped, or, if the table itself fails, the
        /// list is left unchanged.
        /// </summary>
        private static void RecoverMissingEndpointManholes(
            Database db,
            Transaction tr,
            RelationalTableManager mgr,
            string hatHandle,
            IList<Point3d> vertices,
            List<(ObjectId bacaId, int vertexIndex)> orderedBacas)
        {
            if (db == null || tr == null || mgr == null ||
                string.IsNullOrWhiteSpace(hatHandle) || vertices == null ||
                vertices.Count < 2 || orderedBacas == null)
                return;

            int lastVertexIndex = vertices.Count - 1;
            // Example: five vertices with bacas listed at indices 0 and 2 gives needsFirstVertex
            // false and needsLastVertex true (index 4).
            bool needsFirstVertex = !orderedBacas.Any(x => x.vertexIndex == 0);
            bool needsLastVertex = !orderedBacas.Any(x => x.vertexIndex == lastVertexIndex);
            if (!needsFirstVertex && !needsLastVertex)
                return;

            Table bacalarTbl = null;
            try { bacalarTbl = mgr.GetBacalarTable(tr, OpenMode.ForRead); }
            catch { bacalarTbl = null; }

            if (bacalarTbl == null)
                return;

            ObjectId firstCandidate = ObjectId.Null;
            ObjectId lastCandidate = ObjectId.Null;
            double firstBestDist = double.MaxValue;
            double lastBestDist = double.MaxValue;

            for (int r = 1; r < bacalarTbl.Rows.Count; r++)
            {
                BacaRecord rec;
                try { rec = BacaTable.GetBacaRecordAtRow(db, tr, mgr, r); }
                catch { rec = null; }

                if (rec == null || rec.BacaBlockId.IsNull)
                    continue;

                bool linkedToHat = DbHandleUtils.Split(rec.BagliHatlarHandleList)
                    .Any(h => string.Equals(h, hatHandle, StringComparison.OrdinalIgnoreCase));
                if (!linkedToHat)
                    continue;

                // A baca already attached at an inner vertex is not moved to an end.
                if (orderedBacas.Any(x => x.bacaId == rec.BacaBlockId))
                    continue;

                BlockReference bref = null;
                try { bref = tr.GetObject(rec.BacaBlockId, OpenMode.ForRead, false) as BlockReference; }
                catch { bref = null; }

                if (bref == null)
                    continue;

                Point3d pos = bref.Position;

                if (needsFirstVertex)
                {
                    double d0 = Distance2D(pos, vertices[0]);
                    // The comparison is strict, so on equal distances the earlier table row wins.
                    if (d0 <= EndpointManholeRecoveryTolerance && d0 < firstBestDist)
                    {
                        firstBestDist = d0;
                        firstCandidate = rec.BacaBlockId;
                    }
                }

                if (needsLastVertex)
                {
                    double d1 = Distance2D(pos, vertices[lastVertexIndex]);
                    if (d1 <= EndpointManholeRecoveryTolerance && d1 < lastBestDist)
                    {
                        lastBestDist = d1;
                        lastCandidate = rec.BacaBlockId;
                    }
                }
            }

            if (needsFirstVertex && !firstCandidate.IsNull)
                orderedBacas.Add((firstCandidate, 0));

            // vertices has at least two entries here, so lastVertexIndex is never 0. The last
            // candidate is therefore added unless it is the same block just added for vertex 0.
            if (needsLastVertex && !lastCandidate.IsNull &&
                (firstCandidate.IsNull || lastCandidate != firstCandidate || lastVertexIndex != 0))
            {
                orderedBacas.Add((lastCandidate, lastVertexIndex));
            }

            // Restores ordering by vertex index after the appends, since the caller builds nodes
            // in list order.
            orderedBacas.Sort((a, b) => a.vertexIndex.CompareTo(b.vertexIndex));
        }
        /// <summary>
        /// For each node whose InvertZ is NaN or infinite, takes the lowest finite invert among
        /// pipe ends attached at the node's vertex index. Start ends are matched through
        /// StartVertexIndex and end ends through EndVertexIndex. Example: node at vertex 3, pipe A
        /// ending at 3 with end invert 101.20 and pipe B starting at 3 with start invert 101.05
        /// gives 101.05. A node with no such pipe end keeps its missing invert.
        /// </summary>
        private static void RepairMissingNodeInvertsFromPipes(ProfileData data)
        {
            if (data == null || data.Nodes == null || data.Pipes == null)
                return;

            foreach (var node in data.Nodes)
            {
                if (node == null)
                    continue;

                if (!double.IsNaN(node.InvertZ) && !double.IsInfinity(node.InvertZ))
                    continue;

                double candidate = double.NaN;
                foreach (var pipe in data.Pipes)
                {
                    if (pipe == null)
                        continue;

                    if (pipe.StartVertexIndex == node.VertexIndex &&
                        !double.IsNaN(pipe.StartInvertZ) &&
                        !double.IsInfinity(pipe.StartInvertZ))
                    {
                        if (double.IsNaN(candidate) || pipe.StartInvertZ < candidate)
                            candidate = pipe.StartInvertZ;
                    }

                    if (pipe.EndVertexIndex == node.VertexIndex &&
                        !double.IsNaN(pipe.EndInvertZ) &&
                        !double.IsInfinity(pipe.EndInvertZ))
                    {
                        if (double.IsNaN(candidate) || pipe.EndInvertZ < candidate)
                            candidate = pipe.EndInvertZ;
                    }
                }

                if (!double.IsNaN(candidate))
                    node.InvertZ = candidate;
            }
        }

        /// <summary>
        /// Scans the Hatlar table linearly. Column 0 holds the hat handle, compared
        /// case-insensitively, and column 1 holds the raw association text handed to
        /// HatRecord.FromTableRow. The first matching row wins. Returns null when the table or the
        /// row is missing.
        /// </summary>
        private static HatRecord FindHatRecord(Database db, Transaction tr, RelationalTableManager mgr, string hatHandle)
        {
            Table hatTbl = mgr.GetHatlarTable(tr);
            if (hatTbl == null) return null;

            for (int r = 1; r < hatTbl.Rows.Count; r++)
            {
                string hHandle = hatTbl.Cells[r, 0].TextString;
                if (string.Equals(hHandle, hatHandle, StringComparison.OrdinalIgnoreCase))
                {
                    string assocRaw = hatTbl.Cells[r, 1].TextString ?? "";
                    return HatRecord.FromTableRow(db, hatHandle, assocRaw);
                }
            }

            return null;
        }

        /// <summary>
        /// Collects readable vertex positions in polyline order. chainages[i] is the running plan
        /// length up to vertex i, and Z is ignored. Example: (0,0,10), (3,4,12), (3,10,9) gives 0,
        /// 5, 11. Returns false with null chainages when fewer than two vertices are read.
        /// </summary>
        private static bool TryGetHatVerticesAndChainage(
            Transaction tr,
            ObjectId hatPolylineId,
            out List<Point3d> vertices,
            out double[] chainages)
        {
            vertices = new List<Point3d>();
            chainages = null;

            Polyline3d pl = tr.GetObject(hatPolylineId, OpenMode.ForRead) as Polyline3d;
            if (pl == null) return false;

            foreach (ObjectId vId in pl)
            {
                PolylineVertex3d v = tr.GetObject(vId, OpenMode.ForRead) as PolylineVertex3d;
                if (v != null) vertices.Add(v.Position);
            }

            if (vertices.Count < 2) return false;

            chainages = new double[vertices.Count];
            chainages[0] = 0.0;
            for (int i = 1; i < vertices.Count; i++)
                chainages[i] = chainages[i - 1] + Distance2D(vertices[i - 1], vertices[i]);

            return true;
        }

        /// <summary>
        /// Plan distance only; the Z difference never adds to chainage or tolerance checks.
        /// </summary>
        private static double Distance2D(Point3d a, Point3d b)
        {
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Resolves the pipe handle to a Polyline3d and returns its first and last readable
        /// vertices dropped to XY. A polyline with one readable vertex gives the same point for
        /// both ends.
        /// </summary>
        private static bool TryGetPipeEndpoints2D(
            Database db,
            Transaction tr,
            string pipePolyHandle,
            out Point2d pStart,
            out Point2d pEnd)
        {
            pStart = default(Point2d);
            pEnd = default(Point2d);

            if (string.IsNullOrWhiteSpace(pipePolyHandle))
                return false;

            ObjectId plId = DbHandleUtils.FromHandleString(db, pipePolyHandle);
            if (plId.IsNull)
                return false;

            Polyline3d pl = tr.GetObject(plId, OpenMode.ForRead) as Polyline3d;
            if (pl == null)
                return false;

            Point3d? first = null;
            Point3d? last = null;
            foreach (ObjectId vId in pl)
            {
                PolylineVertex3d v = tr.GetObject(vId, OpenMode.ForRead) as PolylineVertex3d;
                if (v == null) continue;

                if (first == null) first = v.Position;
                last = v.Position;
            }

            if (first == null || last == null)
                return false;

            pStart = new Point2d(first.Value.X, first.Value.Y);
            pEnd = new Point2d(last.Value.X, last.Value.Y);
            return true;
        }

        /// <summary>
        /// Walks the hat's segments in order and returns at the first segment whose clamped
        /// projection lies within 1e-3 of p. Chainage is the segment's start chainage plus t times
        /// its plan length. Example: a segment starting at chainage 5 with length 6 and t = 0.5
        /// gives 8. Returns false with chainage 0 when no segment is close enough.
        /// </summary>
        private static bool TryProjectPointToHat2D(
            Point2d p,
            List<Point3d> vertices,
            double[] chainages,
            out double chainage)
        {
            chainage = 0.0;

            for (int i = 1; i < vertices.Count; i++)
            {
                var A = new Point2d(vertices[i - 1].X, vertices[i - 1].Y);
                var B = new Point2d(vertices[i].X, vertices[i].Y);

                if (TryProjectPointToSegment2D(A, B, p, out double t, out double dist))
                {
                    if (dist < 1e-3)
                    {
                        chainage = chainages[i - 1] + t * A.GetDistanceTo(B);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// t = (ap·ab)/|ab|², clamped to [0,1], so a point past either end is measured to that end
        /// point. Example: a=(0,0), b=(10,0), p=(12,1) gives t=1.2, clamped to 1, and dist=√5≈2.24.
        /// Segments with squared length below 1e-12 return false and are skipped by the caller.
        /// </summary>
        private static bool TryProjectPointToSegment2D(Point2d a, Point2d b, Point2d p, out double t, out double dist)
        {
            t = 0.0;
            dist = double.MaxValue;

            var ab = b - a;
            double ab2 = ab.DotProduct(ab);
            if (ab2 < 1e-12) return false;

            var ap = p - a;
            t = ap.DotProduct(ab) / ab2;

            if (t < 0.0) t = 0.0;
            if (t > 1.0) t = 1.0;

            var proj = a + ab * t;
            dist = proj.GetDistanceTo(p);
            return true;
        }

        /// <summary>
        /// Returns the trimmed raw MText contents, formatting codes included. Gives "" for a blank
        /// handle, a handle that resolves to nothing, or an object that is not MText.
        /// </summary>
        private static string ReadMTextContentsSafe(Database db, Transaction tr, string handleStr)
        {
            if (string.IsNullOrWhiteSpace(handleStr))
                return "";

            ObjectId mId = DbHandleUtils.FromHandleString(db, handleStr);
            if (mId.IsNull)
                return "";

            MText mt = tr.GetObject(mId, OpenMode.ForRead) as MText;
            if (mt == null)
                return "";

            return (mt.Contents ?? "").Trim();
        }

        private static double ReadNumberFromMTextSafe(Database db, Transaction tr, string handleStr)
        {
            string txt = ReadMTextContentsSafe(db, tr, handleStr);
            return ExtractFirstNumber(txt);
        }

        private static double ReadDiameterFromMTextSafe(Database db, Transaction tr, string handleStr)
        {
            string txt = ReadMTextContentsSafe(db, tr, handleStr);
            return ExtractFirstNumber(txt);
        }

        /// <summary>
        /// Tries NetworkBuilder.TryParseKapakTabanText first and ignores any exception it throws.
        /// Otherwise it falls back to the first number in the text and assigns it to both coverZ
        /// and tabanZ.
        /// </summary>
        private static bool TryReadKapakTabanFromKapakMText(Database db, Transaction tr, string kapakMtextHandle, out double coverZ, out double tabanZ)
        {
            coverZ = 0.0;
            tabanZ = 0.0;

            string body = ReadMTextContentsSafe(db, tr, kapakMtextHandle);
            if (string.IsNullOrWhiteSpace(body)) return false;

            try
            {
                if (NetworkBuilder.TryParseKapakTabanText(body, out coverZ, out tabanZ))
                    return true;
            }
            catch
            {
            }

            double v = ExtractFirstNumber(body);
            if (!double.IsNaN(v))
            {
                coverZ = v;
                tabanZ = v;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Matches an optional sign, digits and at most one '.' or ',' decimal part, then parses it
        /// with invariant culture after turning ',' into '.'. Exponents are not matched. Example:
        /// "Ø200 mm" gives 200 and "K 123,45" gives 123.45. Returns NaN for blank text or text with
        /// no digits.
        /// </summary>
        private static double ExtractFirstNumber(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return double.NaN;

            var m = Regex.Match(s, @"[-+]?\d+(?:[.,]\d+)?");
            if (!m.Success) return double.NaN;

            string v = m.Value.Replace(',', '.');
            if (double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                return d;

            return double.NaN;
        }

        /// <summary>
        /// Unlike ReadMTextContentsSafe, this strips inline MText formatting before parsing, so
        /// only the leading value is used.
        /// </summary>
        internal static bool TryReadCoverZFromKapakMText(Database db, Transaction tr, string kapakMtextHandle, out double coverZ)
        {
            coverZ = double.NaN;
            if (string.IsNullOrWhiteSpace(kapakMtextHandle)) return false;

            ObjectId kId = DbHandleUtils.FromHandleString(db, kapakMtextHandle);
            if (kId.IsNull) return false;

            MText kapakMText = tr.GetObject(kId, OpenMode.ForRead) as MText;
            if (kapakMText == null) return false;

            string contents = kapakMText.Contents ?? "";
            string clean = contents;

            // Keeps only the text after the last ';', which drops formatting prefixes that end in
            // ';'. Example: "{\H0.25x;123.45/121.80}" becomes "123.45/121.80}".
            int colon = clean.LastIndexOf(';');
            if (colon >= 0) clean = clean.Substring(colon + 1);

            clean = clean
                .Replace("{", "")
                .Replace("}", "")
                .Replace("\\P", "/")
                .Trim();

            string firstVal = clean;
            int slashIndex = clean.IndexOf('/');
            // The cover level is the part before the first '/' or line break. Example: "123.45/121.80" or
            // "123.45\P121.80" (NetworkBuilder.FormatKapakTabanText) gives 123.45. A '/' at position 0 leaves
            // the whole string, which then fails to parse.
            if (slashIndex > 0)
                firstVal = clean.Substring(0, slashIndex);

            double z;
            // The whole first part must parse, so trailing letters or units make this fail.
            // ExtractFirstNumber would instead skip past them.
            if (double.TryParse(firstVal.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out z))
            {
                coverZ = z;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Takes the first number anywhere in the raw trimmed contents, without removing formatting
        /// codes or cutting at ';'. Returns false when there is no number.
        /// </summary>
        private static bool TryReadCoverZFromKapakMTextESKISI(
    Database db,
    Transaction tr,
    string kapakMtextHandle,
    out double coverZ)
        {
            coverZ = double.NaN;

            string txt = ReadMTextContentsSafe(db, tr, kapakMtextHandle);
            if (string.IsNullOrWhiteSpace(txt))
                return false;

            double v = ExtractFirstNumber(txt);
            if (double.IsNaN(v) || double.IsInfinity(v))
                return false;

            coverZ = v;
            return true;
        }

        /// <summary>
        /// Resolves the taban kot fark for one baca from fields 0 (value) and 1 (source) of the
        /// last Bacalar column. A USER source returns the stored value. A blank source with a
        /// stored value above TabanKotFarkTolerance is also returned as USER. Otherwise the
        /// assembly type's offset is used when it can be read, and HasAssemblyType is set. Failing
        /// that, the stored value is kept only if the source is TYPE, else 0. Examples: "0.35;USER"
        /// gives 0.35/USER; "0.35;" gives 0.35/USER; "0.2;TYPE" with no readable type gives
        /// 0.2/TYPE; "0.2;X" with no readable type gives 0/TYPE.
        /// </summary>
        internal static TabanKotFarkResolution ReadTabanKotFarkiResolutionFromBacaTable(
            Database db,
            Transaction tr,
            RelationalTableManager mgr,
            ObjectId bacaId)
        {
            // These defaults are returned unchanged when inputs are missing or the baca row or
            // table cannot be found.
            var resolution = new TabanKotFarkResolution
            {
                Value = 0.0,
                Source = TabanKotFarkSourceType,
                HasAssemblyType = false
            };

            if (db == null || tr == null || mgr == null || bacaId.IsNull)
                return resolution;

            string bacaHandle = DbHandleUtils.ToHandleString(bacaId);

            int row = BacaTable.FindRowByBacaHandleString(db, tr, mgr, bacaHandle);
            if (row < 0)
                return resolution;

            Table bacalarTbl = mgr.GetBacalarTable(tr);
            if (bacalarTbl == null)
                return resolution;

            string taskLine = bacalarTbl.Cells[row, bacalarTbl.Columns.Count - 1].TextString ?? string.Empty;
            var parts = taskLine.Split(';');

            double tabanAyarliKotFar = 0.0;
            if (parts.Length > 0 && !string.IsNullOrWhiteSpace(parts[0]))
            {
                // A value that fails to parse leaves tabanAyarliKotFar at 0, so it falls through
                // to the assembly type lookup.
                double.TryParse(
                    parts[0].Replace(',', '.'),
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out tabanAyarliKotFar);
            }

            if (tabanAyarliKotFar < 0.0)
                tabanAyarliKotFar = 0.0;

            string source = parts.Length > 1
                ? (parts[1] ?? string.Empty).Trim().ToUpperInvariant()
                : string.Empty;

            // USER her zaman kazanır.
            if (string.Equals(source, TabanKotFarkSourceUser, StringComparison.OrdinalIgnoreCase))
            {
                resolution.Value = tabanAyarliKotFar;
                resolution.Source = TabanKotFarkSourceUser;
                return resolution;
            }

            // Boş source + positive persisted value:
            // güvenli tarafta USER kabul ederek korunur.
            if (string.IsNullOrWhiteSpace(source) && tabanAyarliKotFar > TabanKotFarkTolerance)
            {
                resolution.Value = tabanAyarliKotFar;
                resolution.Source = TabanKotFarkSourceUser;
                return resolution;
            }

            // TYPE / boş / 0.0 durumları için tip datasını yeniden oku
            if (TryReadAssemblyTypeTabanPayi(db, tr, bacaId, out double resolvedTypeTabanPayi))
            {
                resolution.Value = Math.Max(0.0, resolvedTypeTabanPayi);
                resolution.Source = TabanKotFarkSourceType;
                resolution.HasAssemblyType = true;
                return resolution;
            }

            // Tip tablosu çözülemezse en azından TYPE source’u bozma
            resolution.Value = string.Equals(source, TabanKotFarkSourceType, StringComparison.OrdinalIgnoreCase)
                ? tabanAyarliKotFar
                : 0.0;
            resolution.Source = TabanKotFarkSourceType;
            resolution.HasAssemblyType = false;

            return resolution;
        }

        /// <summary>
        /// Gets the baca's effective block name from ManholeBlockGeometryReader. If that throws, it
        /// falls back to the BlockReference's Name. It then looks up the assembly type record by
        /// that name. Fails when no name or record is found, or when InvertToBottomOffset is
        /// negative, NaN or infinite.
        /// </summary>
        private static bool TryReadAssemblyTypeTabanPayi(
            Database db,
            Transaction tr,
            ObjectId bacaId,
            out double tabanPayi)
        {
            tabanPayi = 0.0;

            if (db == null || tr == null || bacaId.IsNull)
                return false;

            string effectiveBlockName = string.Empty;
            try
            {
                effectiveBlockName = _valmeTia.SubStructureModulu.Manholes.Civil3D.ManholeBlockGeometryReader
                    .ReadEffectiveBlockName(tr, bacaId);
            }
            catch
            {
                var bref = tr.GetObject(bacaId, OpenMode.ForRead, false) as BlockReference;
                effectiveBlockName = bref == null ? string.Empty : (bref.Name ?? string.Empty);
            }

            if (string.IsNullOrWhiteSpace(effectiveBlockName))
                return false;

            var tipKaydi = _valmeTia.SubStructureModulu.Experimental.ExperimentalManholeAssemblyTypeRepository
                .FindByBlockName(db, tr, effectiveBlockName);

            if (tipKaydi == null ||
                tipKaydi.InvertToBottomOffset < 0.0 ||
                double.IsNaN(tipKaydi.InvertToBottomOffset) ||
                double.IsInfinity(tipKaydi.InvertToBottomOffset))
            {
                return false;
            }

            tabanPayi = tipKaydi.InvertToBottomOffset;
            return true;
        }

        /// <summary>
        /// Returns the resolved value only, dropping its source and type flag.
        /// </summary>
        internal static double ReadTabanKotFarkiFromBacaTable(
            Database db,
            Transaction tr,
            RelationalTableManager mgr,
            ObjectId bacaId)
        {
            return ReadTabanKotFarkiResolutionFromBacaTable(db, tr, mgr, bacaId).Value;
        }

        /// <summary>
        /// Reads the value held on the in-memory record without consulting the table or the
        /// assembly type. Returns 0 for a null record.
        /// </summary>
        internal static double ReadTabanKotFarkiFromBacaRec(BacaRecord bacaRec)
        {
            return bacaRec?.TabanKotFark ?? 0.0;
        }

        /// <summary>
        /// Writes with source USER, so a later read returns this value as stored rather than
        /// replacing it with the type offset.
        /// </summary>
        internal static void WriteTabanKotFarkiToBacaRec(
            Database db,
            Transaction tr,
            RelationalTableManager mgr,
            ObjectId bacaId,
            double newTabanKotFark)
        {
            WriteTabanKotFarkiToBacaRec(db, tr, mgr, bacaId, newTabanKotFark, TabanKotFarkSourceUser);
        }

        /// <summary>
        /// Clamps negative values to 0 and maps any source other than USER, including null, to
        /// TYPE. It updates the record's TabanKotFark and rewrites the last Bacalar column as
        /// exactly four ';' fields. Example: "0.5;TYPE;abc" with 0.12345 and USER becomes
        /// "0.123;USER;abc;null". Returns without writing when mgr, the id, the row, the table or
        /// the record is missing.
        /// </summary>
        internal static void WriteTabanKotFarkiToBacaRec(
            Database db,
            Transaction tr,
            RelationalTableManager mgr,
            ObjectId bacaId,
            double newTabanKotFark,
            string source)
        {
            if (mgr == null || bacaId.IsNull)
                return;

            string bacaHandle = DbHandleUtils.ToHandleString(bacaId);

            int row = BacaTable.FindRowByBacaHandleString(db, tr, mgr, bacaHandle);
            if (row < 0)
                return;

            Table bacalarTbl = mgr.GetBacalarTable(tr);
            if (bacalarTbl == null)
                return;

            BacaRecord artisBacaRec = BacaTable.GetBacaRecordAtRow(db, tr, mgr, row);
            if (artisBacaRec == null)
                return;

            newTabanKotFark = Math.Max(0.0, newTabanKotFark);

            source = string.Equals(source, TabanKotFarkSourceUser, StringComparison.OrdinalIgnoreCase)
                ? TabanKotFarkSourceUser
                : TabanKotFarkSourceType;

            artisBacaRec.TabanKotFark = newTabanKotFark;

            string taskLine = bacalarTbl.Cells[row, bacalarTbl.Columns.Count - 1].TextString ?? string.Empty;
            string[] parts = taskLine.Split(';');

            string raw0 = "0";
            string raw1 = "null";
            string raw2 = "null";
            string raw3 = "null";

            // Only fields 2 and 3 keep the values copied here, because fields 0 and 1 are
            // overwritten just after. Blank or absent fields become "null", and fields past index
            // 3 are dropped.
            for (int i = 0; i < parts.Length && i < 4; i++)
            {
                if (!string.IsNullOrWhiteSpace(parts[i]))
                {
                    if (i == 0) raw0 = parts[i];
                    else if (i == 1) raw1 = parts[i];
                    else if (i == 2) raw2 = parts[i];
                    else raw3 = parts[i];
                }
            }

            // "0.###" keeps at most three decimals with invariant culture. Example: 0.12345 gives
            // "0.123" and 2 gives "2".
            raw0 = newTabanKotFark.ToString("0.###", CultureInfo.InvariantCulture);
            raw1 = source;

            bacalarTbl.Cells[row, bacalarTbl.Columns.Count - 1].TextString =
                string.Join(";", raw0, raw1, raw2, raw3);
        }

        private static void Swap<T>(ref T a, ref T b)
        {
            T t = a;
            a = b;
            b = t;
        }

        /// <summary>
        /// Value is the taban kot fark to apply. Source is always one of the two tag constants.
        /// HasAssemblyType is true only when the value came from the assembly type lookup.
        /// </summary>
        internal sealed class TabanKotFarkResolution
        {
            public double Value { get; set; }
            public string Source { get; set; }
            public bool HasAssemblyType { get; set; }
        }
    }
}
