/*
 * Finds pipes whose 3D polylines come closer than their combined radii plus a tolerance, and
 * colours every such pipe red. Run opens one transaction and feeds it through three steps in
 * order: table rows become PipeInfo entries (polyline opened for read plus diameter in metres),
 * every pair is tested by minimum segment-to-segment distance, and both members of each clashing
 * pair are reopened for write and recoloured. All reads and writes happen inside that single
 * transaction, which is committed at the end, and a summary line goes to the editor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;

namespace _valmeTia
{
    /// <summary>
    /// Boru Clash (çakışma) analizi:
    /// - Boru tablosundan boru poly + boru_turu alır
    /// - Boru türleri tablosundan çap alır
    /// - Poly segmanları üzerinden minimum mesafe hesaplar
    /// - dist <= (r1+r2+tolerance) ise clash sayar
    /// - Çakışanları kırmızı yapar
    /// </summary>
    public static class PipeClashAnalyzer
    {
        /// <summary>
        /// The polyline is opened through Run's transaction, so a PipeInfo is only usable while
        /// that transaction is open.
        /// </summary>
        private class PipeInfo
        {
            public ObjectId Id;
            public Autodesk.AutoCAD.DatabaseServices.Polyline3d Poly;
            public double Diameter;     // m
            public string PipeType;
        }

        /// <summary>
        /// An unordered pair found once by DetectClashes; A always comes from the earlier list
        /// position.
        /// </summary>
        private struct ClashPair
        {
            public ObjectId A;
            public ObjectId B;
            public ClashPair(ObjectId a, ObjectId b) { A = a; B = b; }
        }

        private struct Seg
        {
            public Point3d A;
            public Point3d B;
            public Seg(Point3d a, Point3d b) { A = a; B = b; }
        }

        /// <summary>
        /// Tolerance is extra clearance in metres added to the two radii; IsClashing treats a
        /// negative value as zero.
        /// </summary>
        public static void Run(Database db, double tolerance = 0.03)
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null || db == null) return;

            Editor ed = doc.Editor;

            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // 1) Boru ve tür/çap verisini yükle
                List<PipeInfo> pipes = LoadPipeDataFromTables(db, tr);
                // A clash needs two pipes, so with zero or one loaded pipe only a message is
                // written, and the transaction is still committed before returning.
                if (pipes.Count < 2)
                {
                    ed.WriteMessage("\n[CLASH] Boru bulunamadı veya yetersiz (>=2).");
                    tr.Commit();
                    return;
                }

                // 2) Clash tespit
                List<ClashPair> clashes = DetectClashes(pipes, tolerance);

                // 3) Çakışanları kırmızı yap
                HighlightClashes(tr, clashes);

                // Benzersiz çakışan entity sayısı
                var set = new HashSet<ObjectId>();
                // Pair count and unique count differ: if pipe A clashes with B and with C, there
                // are 2 pairs but 3 unique pipes.
                foreach (var c in clashes)
                {
                    set.Add(c.A);
                    set.Add(c.B);
                }

                ed.WriteMessage($"\n[CLASH] Pair sayısı: {clashes.Count} | Çakışan benzersiz boru sayısı: {set.Count} | Tol: {tolerance:0.###} m");

                tr.Commit();
            }
        }

        // =========================================================
        // 1) VERİ YÜKLE
        // =========================================================
        private static List<PipeInfo> LoadPipeDataFromTables(Database db, Transaction tr)
        {
            var list = new List<PipeInfo>();

            var mgr = new RelationalTableManager();
            mgr.LoadExistingTables(db, tr);

            var tBoru = mgr.GetBorularTable(tr);
            // Row 0 is the header, so a table with at most one row has no pipe data.
            if (tBoru == null || tBoru.Rows.Count <= 1) return list;

            // TUR -> çap (m)
            var turMap = LoadPipeTypeDiameterMap(mgr, tr);

            for (int row = 1; row < tBoru.Rows.Count; row++)
            {
                BoruRecord rec = BoruTable.GetRecordAtRow(db, tr, mgr, row);
                if (rec == null) continue;

                // Poly handle -> ObjectId
                if (!DbHandleUtils.TryGetObjectIdFromHandleString(db, rec.PolyHandle, out ObjectId polyId))
                    continue;
                if (polyId.IsNull) continue;

                // Rows whose handle resolves to anything other than a 3D polyline are skipped.
                var poly = tr.GetObject(polyId, OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Polyline3d;
                if (poly == null) continue;

                // çap: TUR map
                string tur = (rec.PipeType ?? "").Trim();
                // With "12|Boru-38-FMV-X" only the text after the bar remains; without a bar
                // IndexOf gives -1, so Substring(0) keeps the whole string.
                tur = tur.Substring(tur.IndexOf('|') + 1).Trim(); // "SiraNo|BlockName" -> BlockName
                // Kept when neither the type name nor the record's block name is found in the
                // diameter map, including when the type is blank.
                double capM = 0.4; // fallback (400mm)
                if (!string.IsNullOrWhiteSpace(tur) && turMap.TryGetValue(tur, out var cap))
                    capM = cap;
                else
                {
                    // tür bulunamazsa blok adıyla dene
                    if (!string.IsNullOrWhiteSpace(rec.BlockName) && turMap.TryGetValue(rec.BlockName, out var cap2))
                        capM = cap2;
                }

                list.Add(new PipeInfo
                {
                    Id = polyId,
                    Poly = poly,
                    Diameter = capM,
                    PipeType = tur
                });
            }

            return list;
        }

        private static Dictionary<string, double> LoadPipeTypeDiameterMap(RelationalTableManager mgr, Transaction tr)
        {
            // Keys compare case-insensitively, so block names match regardless of letter case.
            var map = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

            var tTypes = mgr.GetPipeTypesTable(tr);
            if (tTypes == null || tTypes.Rows.Count <= 1) return map;

            // Columns: 0=SiraNo, 1=BlockName, 2=CapText, 3=Material, 4=Description
            for (int row = 1; row < tTypes.Rows.Count; row++)
            {
                string blockName = (tTypes.Cells[row, 1].TextString ?? "").Trim();
                string capText = (tTypes.Cells[row, 2].TextString ?? "").Trim();

                if (string.IsNullOrWhiteSpace(blockName)) continue;

                // "400" (mm) -> 0.400 m
                if (!double.TryParse(capText.Replace(',', '.'),
                                     NumberStyles.Float,
                                     CultureInfo.InvariantCulture,
                                     out double capM))
                    continue;

                if (capM <= 0) continue;

                // Cap text is millimetres: "400" gives 0.4 m and "12,5" becomes 12.5 then 0.0125
                // m; a later row with the same block name overwrites an earlier one, and zero,
                // negative or unparsable values leave the name out.
                map[blockName] = capM / 1000.0;
            }

            return map;
        }

        // =========================================================
        // 2) Clash Tespiti
        // =========================================================
        private static List<ClashPair> DetectClashes(List<PipeInfo> pipes, double tolerance)
        {
            var clashes = new List<ClashPair>();

            for (int i = 0; i < pipes.Count; i++)
            {
                // Starting j at i+1 tests each unordered pair once, n*(n-1)/2 tests in all, and
                // never tests a pipe against itself.
                for (int j = i + 1; j < pipes.Count; j++)
                {
                    if (IsClashing(pipes[i], pipes[j], tolerance))
                        clashes.Add(new ClashPair(pipes[i].Id, pipes[j].Id));
                }
            }

            return clashes;
        }

        private static bool IsClashing(PipeInfo p1, PipeInfo p2, double tolerance)
        {
            // Segments are rebuilt from the vertices on every pair test, so each pipe's vertices
            // are read once per other pipe.
            var segs1 = GetSegments(p1.Poly);
            var segs2 = GetSegments(p2.Poly);

            if (segs1.Count == 0 || segs2.Count == 0) return false;

            double r1 = Math.Max(0.0, p1.Diameter * 0.5);
            double r2 = Math.Max(0.0, p2.Diameter * 0.5);
            // Example: diameters 0.4 m and 0.2 m with tolerance 0.03 give allowed = 0.2 + 0.1 +
            // 0.03 = 0.33 m between centrelines.
            double allowed = r1 + r2 + Math.Max(0.0, tolerance);

            // Minimum mesafe bulunana kadar geç
            double best = double.MaxValue;
            foreach (var a in segs1)
            {
                foreach (var b in segs2)
                {
                    double d = SegmentSegmentDistance(a.A, a.B, b.A, b.B);
                    if (d < best) best = d;

                    // One segment pair within the allowed distance settles the clash, so the
                    // remaining segment pairs are skipped.
                    if (best <= allowed) return true; // erken çık
                }
            }

            return false;
        }

        private static List<Seg> GetSegments(Autodesk.AutoCAD.DatabaseServices.Polyline3d pl)
        {
            // Polyline3d vertex'lerini sırayla alıp segment üret
            var pts = new List<Point3d>();

            foreach (ObjectId vId in pl)
            {
                var v = vId.GetObject(OpenMode.ForRead) as PolylineVertex3d;
                if (v != null) pts.Add(v.Position);
            }

            var segs = new List<Seg>();
            // n vertices give n-1 consecutive segments; a polyline with one vertex gives none,
            // which IsClashing treats as no clash.
            for (int k = 0; k < pts.Count - 1; k++)
                segs.Add(new Seg(pts[k], pts[k + 1]));

            return segs;
        }

        /// <summary>
        /// 3D segment-segment minimum distance (klasik algoritma)
        /// </summary>
        private static double SegmentSegmentDistance(Point3d p1, Point3d q1, Point3d p2, Point3d q2)
        {
            // Segment1: P(s)=p1 + s(q1-p1), s∈[0,1]
            // Segment2: Q(t)=p2 + t(q2-p2), t∈[0,1]

            Vector3d u = q1 - p1;
            Vector3d v = q2 - p2;
            Vector3d w0 = p1 - p2;

            // a and b are squared segment lengths; below tiny a segment is treated as a single
            // point.
            double a = u.DotProduct(u);
            double b = v.DotProduct(v);
            double e = v.DotProduct(w0);

            // Segmentler nokta olabilir
            const double tiny = 1e-12;

            double sc, tc;

            if (a <= tiny && b <= tiny)
            {
                // iki segment de nokta
                return p1.DistanceTo(p2);
            }

            if (a <= tiny)
            {
                sc = 0.0;
                tc = Clamp(e / b, 0.0, 1.0);
            }
            else
            {
                double c = u.DotProduct(w0);
                if (b <= tiny)
                {
                    tc = 0.0;
                    sc = Clamp(-c / a, 0.0, 1.0);
                }
                else
                {
                    double d = u.DotProduct(v);
                    double denom = (a * b - d * d);

                    // Parallel segments make denom zero, so s starts at 0 and t becomes the
                    // projection of p1 onto segment 2. Example: u=(2,0,0) from the origin and
                    // v=(0,2,0) from (1,-1,1) give a=b=4, d=0, c=-2, e=2, so sc=0.5 and tc=0.5,
                    // with closest points (1,0,0) and (1,0,1) at distance 1.
                    if (denom != 0) sc = Clamp((d * e - c * b) / denom, 0.0, 1.0);
                    else sc = 0.0;

                    tc = (d * sc + e) / b;

                    // When t falls outside [0,1] it is pinned to the nearer end of segment 2, and
                    // s is recomputed as the closest parameter on segment 1 to that end point.
                    if (tc < 0.0)
                    {
                        tc = 0.0;
                        sc = Clamp(-c / a, 0.0, 1.0);
                    }
                    else if (tc > 1.0)
                    {
                        tc = 1.0;
                        sc = Clamp((d - c) / a, 0.0, 1.0);
                    }
                }
            }

            // Both points lie on their segments because sc and tc are within [0,1] on every branch
            // that reaches here.
            Point3d ps = p1 + u.MultiplyBy(sc);
            Point3d qt = p2 + v.MultiplyBy(tc);
            return ps.DistanceTo(qt);
        }

        private static double Clamp(double v, double min, double max)
        {
            if (v < min) return min;
            if (v > max) return max;
            return v;
        }

        // =========================================================
        // 3) Kırmızı boyama
        // =========================================================
        private static void HighlightClashes(Transaction tr, List<ClashPair> clashes)
        {
            // A pipe in several pairs is coloured each time; pipes in no pair keep their colour.
            foreach (var pair in clashes)
            {
                Colorize(tr, pair.A);
                Colorize(tr, pair.B);
            }
        }

        private static void Colorize(Transaction tr, ObjectId id)
        {
            // Opened for write with openErased false; anything that is not an Entity is left as
            // is.
            var ent = tr.GetObject(id, OpenMode.ForWrite, false) as Entity;
            if (ent == null) return;

            // Kırmızı
            ent.Color = Color.FromColorIndex(ColorMethod.ByAci, 1);
        }
    }
}
