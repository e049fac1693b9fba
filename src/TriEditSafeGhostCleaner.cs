using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices;

using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;
using Exception = System.Exception;
using Label = System.Windows.Forms.Label;

namespace _valmeTia
{
    /// <summary>
    /// PELNEVIO_GHOST
    /// Görsel TIN border/trim topolojisine göre gizli noktaları bulur ve geri alınabilir
    /// transaction içinde temizler.
    /// </summary>
    internal static class TriEditSafeGhostCleaner
    {
        // Surface border tarihi ile aday TIN noktasını karşılaştırırken, görsel ekranla
        // aynı quantize/key mantığını koruyoruz.
        private const double KEY_SCALE = 1_000_000.0;

        // Delikli veya iç boşluklu poligonlarda border/trim boundary üzerindeki noktaları
        // containment tarafından yanlışlıkla ghost sanmamak için küçük bir tolerans kullanırız.
        private const double POINT_ON_EDGE_TOL = 1e-6;

        // Live Deep taraması kullanıcıyı dondurmasın diye uzun silme zincirleri önce bu sınıra kadar
        // işlenir; kalan adaylar bir sonraki pass'e bırakılır.
        private const int DEEP_TIME_LIMIT_SECONDS = 55;

        /// <summary>
        /// Execute creates this session at the start of a run and disposes it at the end, and
        /// ReportProgress reads it from every stage. Outside a run the field is null, so progress
        /// calls then do nothing.
        /// </summary>
        private static GhostProgressSession _progressSession;

        // PELNEVIO_GHOST temiz sonuç ver; gerekirse ileride debug için tek tuşla açılabilir.
        private const bool VERBOSE_DIAGNOSTICS = false;

        private static void Trace(Editor ed, string message)
        {
            if (!VERBOSE_DIAGNOSTICS)
                return;
        }

        private static void ReportProgress(int percent, string stage, string detail = null)
        {
            // The field is read once, so the null check and the call act on the same instance.
            GhostProgressSession session = _progressSession;
            if (session != null)
                session.Report(percent, stage, detail);
        }

        /// <summary>
        /// Drives one run through a fixed order: prompts, scan, then at most one of three branches,
        /// each ending with one summary message. The branches are source-operation cleanup, the
        /// probe whose transaction is always aborted, and direct vertex deletion.
        /// </summary>
        public static void Execute()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            // With no active drawing there is nothing to scan, and no progress session is created.
            if (doc == null)
                return;

            Database db = doc.Database;
            Editor ed = doc.Editor;

            RunOptions options = PromptRunOptions(ed, db);
            // A cancelled prompt returns null, and a null surface id also ends the run before any
            // progress window exists.
            if (options == null || options.SurfaceId.IsNull)
                return;

            // A session left from an earlier run is closed first, so the static field does not end
            // up holding two dialogs.
            if (_progressSession != null)
            {
                try { _progressSession.Dispose(); } catch { }
                _progressSession = null;
            }
            _progressSession = new GhostProgressSession();

            try
            {
                ReportProgress(2, "Gizli nokta temizliği", "TIN Surface hazırlanıyor...");

            GhostScanSnapshot snapshot;
            // Only the scan is wrapped here: its failure becomes a message and an early return.
            // The cleanup methods below catch their own errors except TryDeleteBatch, whose
            // exceptions leave Execute through the finally block.
            try
            {
                snapshot = BuildSnapshot(doc, db, options.SurfaceId,
                                         options.ScopePolygon, options.Scope,
                                         ed);
            }
            catch (Exception ex)
            {
                ReportProgress(100, "İşlem durduruldu", "Tarama yapılamadı.");
                ed.WriteMessage("\n[PELNEVIO][GHOST] Hata: " + ex.Message);
                return;
            }

            // BuildSnapshot returns null when the selected object does not open as a TinSurface.
            if (snapshot == null)
                return;

            ReportProgress(50, "Tarama tamamlandı", "Kaynak ve TIN verileri değerlendiriliyor...");
            WriteScanSummary(ed, snapshot, options.Mode, options.Scope);

            // Source points take priority. When any operation point lies in a hidden region, this
            // run changes only the operation history and returns, and the vertex candidates are
            // left untouched.
            if (snapshot.SourceOperationPlans != null && snapshot.SourceOperationPlans.Count > 0)
            {
                Trace(ed, "\n[PELNEVIO][GHOST] Operation history içinde gizli kaynak noktaları bulundu.");
                ReportProgress(55, "Gizli kaynak noktaları bulundu",
                               snapshot.DirectSourceGhostCount + " kaynak nokta güvenli olarak temizleniyor...");

                SourceDeleteSummary sourceResult;
                // Deep first checks that an unchanged rewrite keeps the topology, then tries one
                // bulk removal with edge restore, then per-operation bisection. The direct path
                // removes every planned point in one transaction or none of them.
                if (options.Mode == ScanMode.Deep)
                    sourceResult = RunDeepSourceCleanup(doc, db, options.SurfaceId, snapshot, ed);
                else
                    sourceResult = RunDirectSourceCleanup(doc, db, options.SurfaceId, snapshot, ed);

                // The heading depends only on TopologyPassed, and a null result gives no detail
                // line.
                ReportProgress(100, sourceResult != null && sourceResult.TopologyPassed
                                 ? "Temizlik tamamlandı" : "Temizlik güvenlik kontrolünde durduruldu",
                                sourceResult == null ? null : sourceResult.Deleted + " gizli kaynak nokta temizlendi.");

                WriteSourceDeleteSummary(ed, sourceResult);
                if (sourceResult != null && sourceResult.TopologyPassed)
                    ed.WriteMessage("\n[PELNEVIO][GHOST] Temizlenen gizli nokta: " + sourceResult.Deleted + ".");
                else
                    ed.WriteMessage("\n[PELNEVIO][GHOST] Temizlik uygulanmadı; TIN topolojisi güvenlik kontrolünde korunarak işlem geri alındı.");
                return;
            }

            // There are no source plans and no vertex candidates. The probe below works inside a
            // transaction that it aborts, so the reported count is zero.
            if (snapshot.Candidates.Count == 0)
            {
                Trace(ed, "\n[PELNEVIO][GHOST] Görünür TIN ve doğrudan kaynak operasyonlarında temizlenecek gizli nokta bulunamadı.");
                Trace(ed, "\n[PELNEVIO][GHOST] Diğer kaynak türleri için güvenli probe başlatılıyor...");
                ReportProgress(60, "Ek kaynak kontrolü", "Latent/dormant veri güvenli probe ile inceleniyor...");

                DormantProbeResult probe = RunDormantProbe(doc, db, options.SurfaceId);

                ReportProgress(96, "Ek kaynak kontrolü", "Probe sonuçları doğrulanıyor...");
                WriteDormantProbeSummary(ed, probe);

                Trace(ed, "\n[PELNEVIO][GHOST] Probe işlemleri transaction ABORT ile geri alındı; çizim değiştirilmedi.");
                ReportProgress(100, "Tarama tamamlandı", "Temizlenecek gizli nokta bulunamadı.");
                ed.WriteMessage("\n[PELNEVIO][GHOST] Temizlenen gizli nokta: 0.");
                return;
            }

            ReportProgress(60, "TIN vertex temizliği",
                           snapshot.Candidates.Count + " aday değerlendiriliyor...");
            DeleteSummary result;
            // Fast tries every candidate in one verified transaction. Deep splits a failing batch
            // in halves until single keys are isolated.
            if (options.Mode == ScanMode.Fast)
                result = RunFast(doc, db, options.SurfaceId, snapshot, ed);
            else
                result = RunDeep(doc, db, options.SurfaceId, snapshot, ed);

            ReportProgress(100, "Temizlik tamamlandı", result == null ? null : result.Deleted + " vertex temizlendi.");
            WriteDeleteSummary(ed, snapshot, result, options.Mode);
            if (result != null && result.TopologyPassed)
                ed.WriteMessage("\n[PELNEVIO][GHOST] Temizlenen gizli nokta: " + result.Deleted + ".");
            else
                ed.WriteMessage("\n[PELNEVIO][GHOST] Temizlik uygulanmadı; TIN topolojisi güvenlik kontrolünde korunarak işlem geri alındı.");
        }
            finally
            {
                // This runs on every exit from the try, including the early returns, so the dialog
                // closes even when the scan fails.
                if (_progressSession != null)
                {
                    try { _progressSession.Dispose(); } catch { }
                    _progressSession = null;
                }
            }
        }

        /// <summary>
        /// Carries the prompt answers into Execute. ScopePolygon is null for EntireSurface and has
        /// at least three points for the other scopes.
        /// </summary>
        private sealed class RunOptions
        {
            public ObjectId SurfaceId;
            public ScopeMode Scope;
            public List<Point2d> ScopePolygon;
            public ScanMode Mode;
        }

        #region Terminal Flow

        /// <summary>
        /// Picking a surface at the first prompt scans the whole surface. Typing a keyword collects
        /// the scope polygon first and then asks for the surface with a second prompt. Both paths
        /// return Deep mode, and any cancel or empty polygon returns null.
        /// </summary>
        private static RunOptions PromptRunOptions(Editor ed, Database db)
        {
            PromptEntityOptions peo = new PromptEntityOptions(
                "\nTIN Surface seç veya [Ciz/Polyline/Window] (C/P/W):");
            peo.SetRejectMessage("\nTIN Surface seçmelisiniz.");
            // The second argument asks for an exact class match, so only TinSurface entities are
            // accepted.
            peo.AddAllowedClass(typeof(TinSurface), true);
            peo.Keywords.Add("Ciz", "C", "Ciz");
            peo.Keywords.Add("Polyline", "P", "Polyline");
            peo.Keywords.Add("Window", "W", "Window");
            // The prompt text already spells out the keywords, so they are not appended a second
            // time.
            peo.AppendKeywordsToMessage = false;

            PromptEntityResult per = ed.GetEntity(peo);

            if (per.Status == PromptStatus.OK)
            {
                return new RunOptions
                {
                    SurfaceId = per.ObjectId,
                    Scope = ScopeMode.EntireSurface,
                    ScopePolygon = null,
                    Mode = ScanMode.Deep
                };
            }

            // Any status other than a keyword, such as Cancel, ends the run with no options.
            if (per.Status != PromptStatus.Keyword)
                return null;

            string keyword = per.StringResult;
            ScopeMode scope;
            List<Point2d> poly;

            if (string.Equals(keyword, "Ciz", StringComparison.OrdinalIgnoreCase))
            {
                scope = ScopeMode.DrawPolygon;
                poly = PromptPolygonPoints(ed);
            }
            else if (string.Equals(keyword, "Polyline", StringComparison.OrdinalIgnoreCase))
            {
                scope = ScopeMode.SelectPolyline;
                poly = PromptPolylinePoints(ed, db);
            }
            else if (string.Equals(keyword, "Window", StringComparison.OrdinalIgnoreCase))
            {
                scope = ScopeMode.Window;
                poly = PromptWindowPoints(ed);
            }
            else
            {
                return null;
            }

            // Each scope prompt returns null on cancel or when fewer than three usable points were
            // given.
            if (poly == null)
                return null;

            ObjectId surfaceId = PromptTinSurface(ed);
            if (surfaceId.IsNull)
                return null;

            return new RunOptions
            {
                SurfaceId = surfaceId,
                Scope = scope,
                ScopePolygon = poly,
                Mode = ScanMode.Deep
            };
        }

        /// <summary>
        /// Second prompt of the keyword path. ObjectId.Null tells the caller that the user
        /// cancelled or picked nothing.
        /// </summary>
        private static ObjectId PromptTinSurface(Editor ed)
        {
            PromptEntityOptions peo = new PromptEntityOptions(
                "\nGizli nokta temizlenecek TIN Surface seç:");
            peo.SetRejectMessage("\nTIN Surface seçmelisiniz.");
            peo.AddAllowedClass(typeof(TinSurface), true);

            PromptEntityResult per = ed.GetEntity(peo);
            return per.Status == PromptStatus.OK ? per.ObjectId : ObjectId.Null;
        }

        /// <summary>
        /// Enter (status None) is read as Tum, and then the method returns null with mode
        /// EntireSurface. For Ciz, Polyline and Window, mode is set before the point prompts run,
        /// so it keeps that value even if those prompts return null.
        /// </summary>
        private static List<Point2d> PromptScope(Editor ed, Database db, out ScopeMode mode)
        {
            mode = ScopeMode.EntireSurface;

            PromptKeywordOptions pko = new PromptKeywordOptions(
                "\nTarama alanı [Tum/Ciz/Polyline/Window] <Tum> (T/C/P/W):");
            pko.Keywords.Add("Tum", "T", "Tum");
            pko.Keywords.Add("Ciz", "C", "Ciz");
            pko.Keywords.Add("Polyline", "P", "Polyline");
            pko.Keywords.Add("Window", "W", "Window");
            pko.Keywords.Default = "Tum";
            pko.AllowNone = true;
            pko.AppendKeywordsToMessage = false;

            PromptResult pr = ed.GetKeywords(pko);

            if (pr.Status == PromptStatus.Cancel)
                return null;

            string keyword = pr.Status == PromptStatus.None ? "Tum" : pr.StringResult;

            if (string.Equals(keyword, "Ciz", StringComparison.OrdinalIgnoreCase))
            {
                mode = ScopeMode.DrawPolygon;
                return PromptPolygonPoints(ed);
            }

            if (string.Equals(keyword, "Polyline", StringComparison.OrdinalIgnoreCase))
            {
                mode = ScopeMode.SelectPolyline;
                return PromptPolylinePoints(ed, db);
            }

            if (string.Equals(keyword, "Window", StringComparison.OrdinalIgnoreCase))
            {
                mode = ScopeMode.Window;
                return PromptWindowPoints(ed);
            }

            mode = ScopeMode.EntireSurface;
            return null;
        }

        /// <summary>
        /// Collects polygon corners with a rubber band drawn from the last picked point. AllowNone
        /// becomes true only from the third point on, so Enter finishes the polygon only once it
        /// can enclose an area.
        /// </summary>
        private static List<Point2d> PromptPolygonPoints(Editor ed)
        {
            List<Point2d> pts = new List<Point2d>();

            PromptPointResult p0 = ed.GetPoint("\nPolygon ilk nokta:");
            if (p0.Status != PromptStatus.OK)
                return null;

            pts.Add(new Point2d(p0.Value.X, p0.Value.Y));
            Point3d last = p0.Value;

            while (true)
            {
                string msg = pts.Count >= 3
                    ? "\nSonraki nokta <Bitir>:"
                    : "\nSonraki nokta:";

                PromptPointOptions ppo = new PromptPointOptions(msg);
                ppo.UseBasePoint = true;
                ppo.BasePoint = last;
                ppo.UseDashedLine = true;
                ppo.AllowNone = pts.Count >= 3;

                PromptPointResult pr = ed.GetPoint(ppo);

                // Enter finishes the polygon only after the third point, while Cancel discards
                // every pick.
                if (pr.Status == PromptStatus.None && pts.Count >= 3)
                    break;

                if (pr.Status == PromptStatus.Cancel)
                    return null;

                // Any other status prompts again without adding a point.
                if (pr.Status != PromptStatus.OK)
                    continue;

                Point2d p2 = new Point2d(pr.Value.X, pr.Value.Y);
                // A click within 1e-6 of the previous point would make a zero-length edge, so it
                // is not added; the rubber band still moves to it.
                if (pts.Count == 0 || !AreSame2d(pts[pts.Count - 1], p2))
                    pts.Add(p2);

                last = pr.Value;
            }

            if (pts.Count < 3)
            {
                Trace(ed, "\n[PELNEVIO][GHOST] Polygon için en az 3 nokta gerekir.");
                return null;
            }

            return pts;
        }

        /// <summary>
        /// Two clicks define an axis-aligned rectangle, and its corners are normalized to the order
        /// (minX,minY), (maxX,minY), (maxX,maxY), (minX,maxY) whichever corners were picked.
        /// Example: clicks at (10,5) and (2,8) give (2,5), (10,5), (10,8), (2,8).
        /// </summary>
        private static List<Point2d> PromptWindowPoints(Editor ed)
        {
            PromptPointResult p0 = ed.GetPoint("\nWindow 1. köşe (mouse ile tıkla):");
            if (p0.Status != PromptStatus.OK)
                return null;

            PromptCornerOptions pco = new PromptCornerOptions(
                "\nWindow karşı köşe (mouse ile tıkla):",
                p0.Value);

            PromptPointResult p1 = ed.GetCorner(pco);
            if (p1.Status != PromptStatus.OK)
                return null;

            double minX = Math.Min(p0.Value.X, p1.Value.X);
            double maxX = Math.Max(p0.Value.X, p1.Value.X);
            double minY = Math.Min(p0.Value.Y, p1.Value.Y);
            double maxY = Math.Max(p0.Value.Y, p1.Value.Y);

            return new List<Point2d>
            {
                new Point2d(minX, minY),
                new Point2d(maxX, minY),
                new Point2d(maxX, maxY),
                new Point2d(minX, maxY)
            };
        }

        /// <summary>
        /// Accepts only lightweight Polyline entities. A closed one with three or more vertices is
        /// flattened to XY, and its arc segments are tessellated.
        /// </summary>
        private static List<Point2d> PromptPolylinePoints(Editor ed, Database db)
        {
            PromptEntityOptions peo = new PromptEntityOptions("\nKapalı polyline seç:");
            peo.SetRejectMessage("\nKapalı 2D polyline seçmelisiniz.");
            peo.AddAllowedClass(typeof(Polyline), true);

            PromptEntityResult per = ed.GetEntity(peo);
            if (per.Status != PromptStatus.OK)
                return null;

            // The transaction is only read and is disposed without Commit.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                Polyline pl = tr.GetObject(per.ObjectId, OpenMode.ForRead) as Polyline;
                if (pl == null || !pl.Closed || pl.NumberOfVertices < 3)
                {
                    Trace(ed, "\n[PELNEVIO][GHOST] Seçilen polyline kapalı değil.");
                    return null;
                }

                List<Point2d> pts = TessellatePolyline(pl);
                return pts.Count >= 3 ? pts : null;
            }
        }

        /// <summary>
        /// Walks the vertices in order. After each vertex with a nonzero bulge it inserts 23
        /// interior arc points at parameters i + s/24. Example: a bulge on vertex 2 adds points at
        /// parameters 2.0417 through 2.9583, and the next iteration then adds vertex 3. On a closed
        /// polyline the parameter range continues past the last vertex, so the closing arc is
        /// handled the same way.
        /// </summary>
        private static List<Point2d> TessellatePolyline(Polyline pl)
        {
            List<Point2d> pts = new List<Point2d>();
            int n = pl.NumberOfVertices;

            for (int i = 0; i < n; i++)
            {
                Point3d p3 = pl.GetPoint3dAt(i);
                Point2d p2 = new Point2d(p3.X, p3.Y);

                if (pts.Count == 0 || !AreSame2d(pts[pts.Count - 1], p2))
                    pts.Add(p2);

                // Bulges below 1e-12 in magnitude are straight segments and need no extra points.
                double bulge = pl.GetBulgeAt(i);
                if (Math.Abs(bulge) < 1e-12)
                    continue;

                const int ARC_SUBDIVISION = 24;
                for (int s = 1; s < ARC_SUBDIVISION; s++)
                {
                    double p = i + (double)s / ARC_SUBDIVISION;
                    // If a parameter falls outside the curve, GetPointAtParameter throws, and the
                    // rest of that arc is skipped.
                    try
                    {
                        Point3d q3 = pl.GetPointAtParameter(p);
                        Point2d q2 = new Point2d(q3.X, q3.Y);
                        if (!AreSame2d(pts[pts.Count - 1], q2))
                            pts.Add(q2);
                    }
                    catch { break; }
                }
            }

            return pts;
        }

        #endregion
        #region Snapshot And Candidate Detection

        /// <summary>
        /// Reads everything that later steps compare against, inside one transaction. Border loops
        /// are extracted and given depths, source operations are scanned, each vertex is classified
        /// against the loops and by elevation lookup, and every visible triangle goes into the
        /// topology fingerprint. The two fingerprints returned here are the baseline that every
        /// write path must reproduce exactly.
        /// </summary>
        private static GhostScanSnapshot BuildSnapshot(Document doc,
                                                       Database db,
                                                       ObjectId surfaceId,
                                                       List<Point2d> scopePolygon,
                                                       ScopeMode scopeMode,
                                                       Editor ed)
        {
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                TinSurface surf = tr.GetObject(surfaceId, OpenMode.ForRead) as TinSurface;
                ReportProgress(5, "Yüzey okunuyor", "TIN Surface ve görünür sınırlar hazırlanıyor...");
                if (surf == null)
                {
                    Trace(ed, "\n[PELNEVIO][GHOST] TIN Surface açılamadı.");
                    return null;
                }

                List<BorderLoop> borderLoops = ExtractBorderLoops(surf, tr);
                ReportProgress(12, "Sınırlar okunuyor", borderLoops.Count + " surface border bulundu.");
                // Depths must be set before any containment test, because hidden and visible
                // decisions use depth parity.
                AnalyzeBorderLoops(borderLoops, null);

                ReportProgress(18, "Kaynaklar taranıyor", "Surface operation history inceleniyor...");
                int operationCount;
                int directSourcePointCount;
                int directSourceGhostCount;
                List<string> sourceDiagnostics;
                List<SourceOperationPlan> sourceOperationPlans = BuildDirectSourcePlans(surf, borderLoops, scopePolygon,
                                                                                        scopeMode, out operationCount,
                                                                                        out directSourcePointCount,
                                                                                        out directSourceGhostCount,
                                                                                        out sourceDiagnostics);
                ReportProgress(25, "Kaynaklar tarandı",
                               directSourcePointCount + " kaynak nokta, " + directSourceGhostCount + " gizli nokta adayı.");

                // The border fingerprint is built from the same loops used for classification, so
                // a later extraction of an unchanged border gives the same edges.
                BorderFingerprint borderFingerprint = BuildBorderFingerprint(borderLoops);

                List<VertexSample> vertexSamples = new List<VertexSample>();
                int surfaceVertexTotal = 0;
                int borderInvisibleCount = 0;
                int noVisibleCount = 0;

                ReportProgress(28, "TIN vertexleri analiz ediliyor", "Görünür vertexler sınıflandırılıyor...");
                foreach (TinSurfaceVertex surfaceVertex in surf.Vertices)
                {
                    surfaceVertexTotal++;

                    // Progress is reported every 500 vertices, which keeps the dialog moving
                    // without one report per vertex.
                    if (surfaceVertexTotal % 500 == 0)
                    {
                        ReportProgress(32, "TIN vertexleri analiz ediliyor",
                                       surfaceVertexTotal + " vertex incelendi...");
                    }
                    Point3d p3 = surfaceVertex.Location;
                    VertexKey key = VertexKey.From(p3);
                    Point2d p2 = new Point2d(p3.X, p3.Y);

                    // Vertices on a border line are never hidden: IsPointStrictlyInHiddenRegion
                    // rejects them before testing containment.
                    bool onBorder = IsPointOnAnyBorder(p2, borderLoops);
                    bool hiddenByBorder = IsPointStrictlyInHiddenRegion(p2, borderLoops);
                    bool visibleByBorder = !hiddenByBorder;
                    // The elevation lookup runs for every vertex, because its count is reported
                    // and the no-border ghost rule below depends on it.
                    bool visibleAtXY = HasVisibleSurfaceAtXY(surf, p3.X, p3.Y);

                    if (!visibleAtXY)
                        noVisibleCount++;
                    if (hiddenByBorder)
                        borderInvisibleCount++;

                    vertexSamples.Add(new VertexSample
                    {
                        Key = key,
                        Point = p3,
                        VisibleAtXY = visibleAtXY,
                        VisibleByBorder = visibleByBorder,
                        HiddenByBorder = hiddenByBorder,
                        OnBorder = onBorder
                    });
                }

                ReportProgress(36, "TIN vertexleri analiz edildi", surfaceVertexTotal + " görünür vertex incelendi.");
                // This second pass, with samples, fills the per-loop inside and on-border counts,
                // which feed only the border diagnostics.
                AnalyzeBorderLoops(borderLoops, vertexSamples);

                HashSet<VertexKey> usedByVisibleTin = new HashSet<VertexKey>();
                TopologyFingerprint topology = new TopologyFingerprint();
                int rawTriangles = 0;
                int visibleTriangles = 0;
                int hiddenTriangles = 0;

                ReportProgress(38, "TIN üçgenleri analiz ediliyor", "Görünür topoloji fingerprint'i hazırlanıyor...");
                foreach (TinSurfaceTriangle tri in surf.GetTriangles(false))
                {
                    rawTriangles++;
                    if (rawTriangles % 1000 == 0)
                    {
                        ReportProgress(42, "TIN üçgenleri analiz ediliyor", rawTriangles + " üçgen incelendi...");
                    }

                    Point3d a = tri.Vertex1.Location;
                    Point3d b = tri.Vertex2.Location;
                    Point3d c = tri.Vertex3.Location;

                    VertexKey ka = VertexKey.From(a);
                    VertexKey kb = VertexKey.From(b);
                    VertexKey kc = VertexKey.From(c);

                    // A triangle is visible when its centroid lies on a border or inside a loop
                    // whose deepest container has even depth. Without any loops that test always
                    // passes, so the elevation fallback replaces it. BuildTopologyFingerprint must
                    // keep the same rule, or an untouched surface would already fail the later
                    // comparison.
                    bool visible = IsTriangleVisibleByBorders(a, b, c, borderLoops);
                    if (borderLoops.Count == 0)
                    {
                        visible = IsTriangleActuallyVisibleFallback(surf, a, b, c);
                    }

                    if (!visible)
                    {
                        hiddenTriangles++;
                        continue;
                    }

                    visibleTriangles++;
                    // Only vertices of visible triangles are marked as used; the set drives the
                    // no-border ghost rule and the used-vertex count.
                    usedByVisibleTin.Add(ka);
                    usedByVisibleTin.Add(kb);
                    usedByVisibleTin.Add(kc);

                    topology.AddTriangle(ka, kb, kc);
                }

                ReportProgress(46, "TIN topolojisi analiz edildi", visibleTriangles + " görünür üçgen doğrulandı.");

                HashSet<VertexKey> candidates = new HashSet<VertexKey>();
                int allGhostCount = 0;
                int notUsedCount = 0;

                foreach (VertexSample sample in vertexSamples)
                {
                    bool notUsedByVisibleTin = !usedByVisibleTin.Contains(sample.Key);
                    bool noVisibleElevation = !sample.VisibleAtXY;
                    // With border loops, a vertex is a ghost only when it lies strictly inside an
                    // odd-depth region. Without loops, it is a ghost when its XY has no elevation
                    // or no visible triangle uses it. Example: a vertex inside a single hole loop
                    // has maximum containing depth 1 and is a ghost, while one on the hole's edge
                    // is not.
                    bool hiddenByBorder = borderLoops.Count > 0
                                          ? sample.HiddenByBorder
                                          : (noVisibleElevation || notUsedByVisibleTin);

                    if (notUsedByVisibleTin) notUsedCount++;

                    bool isGhost = borderLoops.Count > 0
                                   ? hiddenByBorder
                                   : (noVisibleElevation || notUsedByVisibleTin);

                    if (!isGhost)
                        continue;

                    allGhostCount++;

                    // Scope filtering happens after counting, so AllGhostCount covers the whole
                    // surface while Candidates covers only the scope.
                    if (scopeMode != ScopeMode.EntireSurface)
                    {
                        if (!IsPointInsideOrOnPolygon(new Point2d(sample.Point.X, sample.Point.Y), scopePolygon))
                            continue;
                    }

                    // The HashSet merges vertices that quantize to the same key, so each key is
                    // tried only once during deletion.
                    candidates.Add(sample.Key);
                }

                ReportProgress(49, "Gizli nokta adayları belirlendi", (directSourceGhostCount + candidates.Count) + " olası gizli kaynak/vertex bulundu.");

                string name = surf.Name;
                // Committing keeps the erasure of the temporary border entities created by
                // ExtractBorderLoops. The surface itself was opened only for read.
                tr.Commit();

                return new GhostScanSnapshot
                {
                    SurfaceName = name,
                    SurfaceVertexCount = surfaceVertexTotal,
                    RawTriangleCount = rawTriangles,
                    VisibleTriangleCount = visibleTriangles,
                    HiddenTriangleCount = hiddenTriangles,
                    UsedVertexCount = usedByVisibleTin.Count,
                    NoVisibleElevationCount = noVisibleCount,
                    NotUsedByVisibleTinCount = notUsedCount,
                    BorderLoopCount = borderLoops.Count,
                    BorderDiagnostics = BuildBorderDiagnostics(borderLoops),
                    BorderInvisibleVertexCount = borderInvisibleCount,
                    AllGhostCount = allGhostCount,
                    SurfaceOperationCount = operationCount,
                    DirectSourcePointCount = directSourcePointCount,
                    DirectSourceGhostCount = directSourceGhostCount,
                    SourceOperationDiagnostics = sourceDiagnostics,
                    SourceOperationPlans = sourceOperationPlans,
                    Topology = topology,
                    Border = borderFingerprint,
                    Candidates = new List<VertexKey>(candidates)
                };
            }
        }

        /// <summary>
        /// Maps hidden points back to the operations that added them. Each enabled AddTinVertex or
        /// AddTinMultipleVertices operation with points strictly inside a hidden region and inside
        /// the scope yields one plan, holding its index and the keys to remove. Disabled ones are
        /// listed with zero points, and other operation types are only counted by name for
        /// diagnostics.
        /// </summary>
        private static List<SourceOperationPlan> BuildDirectSourcePlans(
            TinSurface surf,
            List<BorderLoop> borderLoops,
            List<Point2d> scopePolygon,
            ScopeMode scopeMode,
            out int operationCount,
            out int directSourcePointCount,
            out int directSourceGhostCount,
            out List<string> diagnostics)
        {
            List<SourceOperationPlan> plans = new List<SourceOperationPlan>();
            diagnostics = new List<string>();
            operationCount = 0;
            directSourcePointCount = 0;
            directSourceGhostCount = 0;

            // An empty plan list sends Execute on to the vertex candidates.
            if (surf == null)
                return plans;

            SurfaceOperationCollection ops = surf.Operations;
            if (ops == null)
                return plans;

            operationCount = ops.Count;
            Dictionary<string, int> otherTypeCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < ops.Count; i++)
            {
                SurfaceOperation op = null;
                // An operation that cannot be read is skipped, but the loop index still advances,
                // so plan indexes keep matching positions in the collection.
                try { op = ops[i]; } catch { }
                if (op == null)
                    continue;

                string typeName = op.GetType().Name;
                // If Enabled cannot be read, the operation is treated as enabled.
                bool enabled = true;
                try { enabled = op.Enabled; } catch { }

                SurfaceOperationAddTinVertex aov = op as SurfaceOperationAddTinVertex;
                if (aov != null)
                {
                    int points = 0;
                    int hidden = 0;
                    HashSet<VertexKey> singleKeys = new HashSet<VertexKey>();

                    if (enabled)
                    {
                        Point3d p = aov.Location;
                        points = 1;
                        directSourcePointCount++;

                        if (IsDirectSourceGhostPoint(p, borderLoops, scopePolygon, scopeMode))
                        {
                            VertexKey key = VertexKey.From(p);
                            singleKeys.Add(key);
                            hidden = 1;
                            directSourceGhostCount++;
                        }
                    }

                    diagnostics.Add("#" + i + " " + typeName + " Enabled=" + enabled + " Points=" + points + " HiddenInScope=" + hidden);

                    if (singleKeys.Count > 0)
                    {
                        plans.Add(new SourceOperationPlan
                        {
                            OperationIndex = i,
                            OperationType = typeName,
                            IsMultiple = false,
                            OriginalPointCount = 1,
                            RemoveKeys = singleKeys
                        });
                    }
                    // continue skips the type counting at the end of the loop, which records only
                    // operations of neither kind.
                    continue;
                }

                SurfaceOperationAddTinMultipleVertices am = op as SurfaceOperationAddTinMultipleVertices;
                if (am != null)
                {
                    int points = 0;
                    int hidden = 0;
                    HashSet<VertexKey> multipleKeys = new HashSet<VertexKey>();

                    if (enabled)
                    {
                        Point3dCollection pts = am.Locations;
                        if (pts != null)
                        {
                            points = pts.Count;
                            directSourcePointCount += pts.Count;

                            int p = 0;
                            foreach (Point3d point in pts)
                            {
                                p++;
                                // Reports at every 500th point and at the last one, moving from 18
                                // to 25 across this operation's points. Example: point 1000 of
                                // 2000 gives 18 + round(3.5) = 22.
                                if (p % 500 == 0 || p == pts.Count)
                                {
                                    int scanPercent = 18;
                                    if (pts.Count > 0)
                                        scanPercent += (int)Math.Round(7.0 * p / pts.Count);
                                    ReportProgress(Math.Max(18, Math.Min(25, scanPercent)),
                                                   "Kaynak noktalar taranıyor",
                                                   p + " / " + pts.Count + " kaynak nokta incelendi.");
                                }

                                if (!IsDirectSourceGhostPoint(point, borderLoops, scopePolygon, scopeMode))
                                    continue;

                                // Points of one operation that share a key count once, so
                                // HiddenInScope can be lower than the number of hidden points.
                                if (multipleKeys.Add(VertexKey.From(point)))
                                    hidden++;
                            }

                            directSourceGhostCount += hidden;
                        }
                    }

                    diagnostics.Add("#" + i + " " + typeName + " Enabled=" + enabled + " Points=" + points + " HiddenInScope=" + hidden);

                    if (multipleKeys.Count > 0)
                    {
                        plans.Add(new SourceOperationPlan
                        {
                            OperationIndex = i,
                            OperationType = typeName,
                            IsMultiple = true,
                            OriginalPointCount = points,
                            RemoveKeys = multipleKeys
                        });
                    }
                    continue;
                }

                int typeCount;
                if (!otherTypeCounts.TryGetValue(typeName, out typeCount))
                    typeCount = 0;
                otherTypeCounts[typeName] = typeCount + 1;
            }

            foreach (KeyValuePair<string, int> kv in otherTypeCounts)
                diagnostics.Add("OTHER " + kv.Key + " x" + kv.Value);

            return plans;
        }

        /// <summary>
        /// Source points are judged by XY alone, against the same border loops as vertices. A point
        /// on a border or outside every loop is kept, and with no loops at all nothing is hidden.
        /// In a scoped run a point outside the polygon is kept, and a scope polygon with fewer than
        /// three points keeps every point.
        /// </summary>
        private static bool IsDirectSourceGhostPoint(Point3d p,
                                                     List<BorderLoop> borderLoops,
                                                     List<Point2d> scopePolygon,
                                                     ScopeMode scopeMode)
        {
            Point2d p2 = new Point2d(p.X, p.Y);

            if (!IsPointStrictlyInHiddenRegion(p2, borderLoops))
                return false;

            if (scopeMode != ScopeMode.EntireSurface)
            {
                if (scopePolygon == null || scopePolygon.Count < 3)
                    return false;
                if (!IsPointInsideOrOnPolygon(p2, scopePolygon))
                    return false;
            }

            return true;
        }

        #endregion
        #region Delete Operations

        /// <summary>
        /// Rewrites all planned operations in one transaction, all or nothing. For a multi-vertex
        /// operation the hidden points are dropped; the operation is removed and, if points remain,
        /// re-added with the same Enabled flag and moved back to its old index. A single-vertex
        /// operation is simply removed. After one Rebuild, both fingerprints must equal the scan
        /// baseline or the transaction is aborted.
        /// </summary>
        private static SourceDeleteSummary RunDirectSourceCleanup(Document doc,
                                                                  Database db,
                                                                  ObjectId surfaceId,
                                                                  GhostScanSnapshot snapshot,
                                                                  Editor ed)
        {
            SourceDeleteSummary summary = new SourceDeleteSummary();
            Stopwatch sw = Stopwatch.StartNew();

            try
            {
                using (doc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    TinSurface surf = tr.GetObject(surfaceId, OpenMode.ForWrite) as TinSurface;
                    if (surf == null)
                    {
                        summary.Error = "TIN Surface açılamadı.";
                        tr.Abort();
                        return summary;
                    }

                    SurfaceOperationCollection ops = surf.Operations;
                    if (ops == null)
                    {
                        summary.Error = "Surface operation listesine erişilemedi.";
                        tr.Abort();
                        return summary;
                    }

                    var plans = new List<SourceOperationPlan>(snapshot.SourceOperationPlans);
                    // Descending order matters when whole operations are removed. With plans at
                    // indexes 2 and 5, removing 5 first leaves index 2 where it was, while
                    // removing 2 first would shift the old 5 to 4.
                    plans.Sort((a, b) => b.OperationIndex.CompareTo(a.OperationIndex));

                    int attempted = 0;
                    int rewritten = 0;
                    int removedOps = 0;

                    foreach (SourceOperationPlan plan in plans)
                    {
                        // Any mismatch between a plan and the live collection throws. The catch
                        // below records it, and the transaction, disposed without Commit, is
                        // rolled back.
                        if (plan.OperationIndex < 0 || plan.OperationIndex >= ops.Count)
                            throw new InvalidOperationException("Surface operation sırası değişti; güvenli temizlik durduruldu.");

                        SurfaceOperation current = ops[plan.OperationIndex];
                        if (current == null)
                            throw new InvalidOperationException("Surface operation okunamadı.");

                        if (plan.IsMultiple)
                        {
                            SurfaceOperationAddTinMultipleVertices am = current as SurfaceOperationAddTinMultipleVertices;
                            if (am == null)
                                throw new InvalidOperationException("Beklenen AddTinMultipleVertices operasyonu yerinde değil.");

                            bool wasEnabled = am.Enabled;
                            Point3dCollection oldPts = am.Locations;
                            Point3dCollection remaining = new Point3dCollection();
                            int matchedInOperation = 0;

                            if (oldPts != null)
                            {
                                foreach (Point3d p in oldPts)
                                {
                                    if (plan.RemoveKeys.Contains(VertexKey.From(p)))
                                    {
                                        matchedInOperation++;
                                        continue;
                                    }
                                    remaining.Add(p);
                                }
                            }

                            // No point of this operation matches any more, so the operation is
                            // left as it is.
                            if (matchedInOperation == 0)
                            {
                                continue;
                            }

                            ops.RemoveAt(plan.OperationIndex);
                            attempted += matchedInOperation;

                            if (remaining.Count > 0)
                            {
                                // AddVertices appends a new operation at the end of the list, and
                                // MoveOperationToIndex puts it in the removed one's place.
                                SurfaceOperationAddTinMultipleVertices replacement = surf.AddVertices(remaining);
                                // Enabled is carried over, so a disabled operation stays disabled
                                // after the rewrite.
                                replacement.Enabled = wasEnabled;
                                MoveOperationToIndex(replacement, plan.OperationIndex);
                                rewritten++;
                            }
                            else
                            {
                                removedOps++;
                            }
                        }
                        else
                        {
                            SurfaceOperationAddTinVertex aov = current as SurfaceOperationAddTinVertex;
                            if (aov == null)
                                throw new InvalidOperationException("Beklenen AddTinVertex operasyonu yerinde değil.");

                            VertexKey key = VertexKey.From(aov.Location);
                            if (!plan.RemoveKeys.Contains(key))
                            {
                                continue;
                            }

                            ops.RemoveAt(plan.OperationIndex);
                            attempted++;
                            removedOps++;
                        }
                    }

                    // Nothing matched, so no change was made and there is nothing to verify.
                    if (attempted == 0)
                    {
                        summary.TopologyPassed = true;
                        tr.Commit();
                        sw.Stop();
                        summary.Elapsed = sw.Elapsed;
                        return summary;
                    }

                    // Rebuild must run before the border extraction and the fingerprints, which
                    // read the rebuilt triangulation.
                    surf.Rebuild();

                    List<BorderLoop> afterLoops = ExtractBorderLoops(surf, tr);
                    AnalyzeBorderLoops(afterLoops, null);
                    BorderFingerprint afterBorder = BuildBorderFingerprint(afterLoops);
                    TopologyFingerprint afterTopology = BuildTopologyFingerprint(surf, afterLoops);

                    // Either fingerprint differing, whether a border edge or a visible triangle,
                    // rolls back every planned removal together.
                    if (!snapshot.Border.Equals(afterBorder) ||
                        !snapshot.Topology.Equals(afterTopology))
                    {
                        summary.TopologyPassed = false;
                        summary.RolledBack = true;
                        summary.Attempted = attempted;
                        summary.RewrittenOperations = rewritten;
                        summary.RemovedOperations = removedOps;
                        tr.Abort();
                        sw.Stop();
                        summary.Elapsed = sw.Elapsed;
                        Trace(ed, "\n[PELNEVIO][GHOST][LOCK] Kaynak noktaları temizlenince görünür TIN/border değişecekti. İşlem tamamen geri alındı.");
                        Trace(ed, "\n[PELNEVIO][GHOST] Güvenli restore zinciri adayları küçük gruplara/tek tek ayırarak deneyebilir.");
                        return summary;
                    }

                    summary.TopologyPassed = true;
                    summary.Deleted = attempted;
                    summary.Attempted = attempted;
                    summary.RewrittenOperations = rewritten;
                    summary.RemovedOperations = removedOps;
                    tr.Commit();
                }
            }
            catch (Exception ex)
            {
                // Exceptions, including the plan-mismatch throws, are turned into a rolled-back
                // summary instead of reaching Execute.
                summary.Error = ex.GetType().Name + ": " + ex.Message;
                summary.TopologyPassed = false;
                summary.RolledBack = true;
            }

            sw.Stop();
            summary.Elapsed = sw.Elapsed;
            return summary;
        }

        /// <summary>
        /// Works in three stages. A probe first rewrites every planned operation unchanged and
        /// aborts; if even that changes the fingerprints, nothing more is tried. Next, all hidden
        /// source points are removed at once and the triangulation is edited back toward its
        /// earlier edges, and this is kept if it verifies. Otherwise each plan is tried on its own,
        /// splitting failing key sets in halves.
        /// </summary>
        private static SourceDeleteSummary RunDeepSourceCleanup(Document doc,
                                                                Database db,
                                                                ObjectId surfaceId,
                                                                GhostScanSnapshot snapshot,
                                                                Editor ed)
        {
            SourceDeleteSummary summary = new SourceDeleteSummary();
            Stopwatch sw = Stopwatch.StartNew();
            summary.DeepMode = true;
            // The summary starts as passed, so an empty plan list reports success with zero
            // deletions.
            summary.TopologyPassed = true;

            if (snapshot == null || snapshot.SourceOperationPlans == null || snapshot.SourceOperationPlans.Count == 0)
            {
                sw.Stop();
                summary.Elapsed = sw.Elapsed;
                return summary;
            }

            int total = 0;
            // Attempted counts planned keys, not operations, and is also the denominator for the
            // fallback progress.
            foreach (SourceOperationPlan plan in snapshot.SourceOperationPlans)
                if (plan != null && plan.RemoveKeys != null)
                    total += plan.RemoveKeys.Count;
            summary.Attempted = total;

            ReportProgress(58, "Güvenlik testi", "Source operation no-op rewrite kontrol ediliyor...");
            SourceRewriteProbe probe = ProbeSourceRewriteNoOp(doc, db, surfaceId, snapshot);
            ReportProgress(64, "Güvenlik testi tamamlandı", probe.Safe ? "No-op rewrite: PASS" : "No-op rewrite: FAIL");
            summary.NoOpRewriteChecked = true;
            summary.NoOpRewriteSafe = probe.Safe;
            summary.NoOpTriangleBefore = probe.TriangleBefore;
            summary.NoOpTriangleAfter = probe.TriangleAfter;
            summary.NoOpBorderBefore = probe.BorderBefore;
            summary.NoOpBorderAfter = probe.BorderAfter;

            // If an unchanged rewrite already alters the fingerprints, the comparison cannot tell
            // the effect of removing points from the effect of rewriting, so the history is left
            // untouched.
            if (!probe.Safe)
            {
                summary.TopologyPassed = false;
                summary.RolledBack = true;
                summary.Error = !string.IsNullOrWhiteSpace(probe.Error)
                    ? probe.Error
                    : "Aynı source operation hiç nokta silmeden yeniden yazıldığında bile görünür TIN/border değişiyor. Source rewrite bu yüzey için güvenli değil.";
                sw.Stop();
                summary.Elapsed = sw.Elapsed;
                Trace(ed, "\n[PELNEVIO][GHOST][LOCK] No-op source rewrite dahi topolojiyi değiştirdi. Güvenli temizlik kaynak operation'a dokunmadan durduruldu.");
                return summary;
            }

            ReportProgress(68, "Gizli kaynaklar temizleniyor",
                           total + " kaynak nokta için güvenli topology restore hazırlanıyor...");
            // Runs in its own transaction and commits only when border and topology match the scan
            // baseline. On any failure it has aborted, so the fallback starts from the unchanged
            // surface.
            SourceTopologyRestoreAttempt topologyRestore =
                TryRemoveAllSourceGhostsWithTopologyRestore(doc, db, surfaceId, snapshot, DEEP_TIME_LIMIT_SECONDS);

            summary.RestoreAttempted = true;
            summary.RestorePassed = topologyRestore.Safe;
            summary.RestoreMatched = topologyRestore.Matched;
            summary.RestoreMissingEdgesBefore = topologyRestore.MissingEdgesBefore;
            summary.RestoreExtraEdgesBefore = topologyRestore.ExtraEdgesBefore;
            summary.RestoreDeletedLines = topologyRestore.DeletedLines;
            summary.RestoreDeleteLineFailures = topologyRestore.DeleteLineFailures;
            summary.RestoreAddedLines = topologyRestore.AddedLines;
            summary.RestoreAddLineFailures = topologyRestore.AddLineFailures;
            summary.RestoreEndpointMissing = topologyRestore.EndpointMissing;
            summary.RestoreMissingEdgesAfter = topologyRestore.MissingEdgesAfter;
            summary.RestoreExtraEdgesAfter = topologyRestore.ExtraEdgesAfter;
            summary.RestoreTriangleAfter = topologyRestore.TriangleAfter;
            summary.RestoreBorderAfter = topologyRestore.BorderAfter;
            summary.RestoreError = topologyRestore.Error;

            if (topologyRestore.Safe)
            {
                ReportProgress(98, "Topoloji doğrulandı", topologyRestore.Deleted + " kaynak nokta güvenli olarak temizlendi.");
                summary.Deleted = topologyRestore.Deleted;
                summary.RewrittenOperations = topologyRestore.RewrittenOperations;
                summary.RemovedOperations = topologyRestore.RemovedOperations;
                summary.UnsafeSkipped = 0;
                summary.TopologyPassed = true;
                sw.Stop();
                summary.Elapsed = sw.Elapsed;
                return summary;
            }

            ReportProgress(93, "Alternatif güvenli temizlik", "Toplu restore uygun olmadı; adaylar küçük gruplar halinde deneniyor...");
            // Plans run from the highest index down, so removing an operation never shifts the
            // index of a plan not yet processed.
            var fallbackPlans = new List<SourceOperationPlan>(snapshot.SourceOperationPlans);
            // Null plans sort as index -1, after every real plan, and the loop skips them.
            fallbackPlans.Sort((a, b) => (b == null ? -1 : b.OperationIndex).CompareTo(a == null ? -1 : a.OperationIndex));
            foreach (SourceOperationPlan plan in fallbackPlans)
            {
                if (plan == null || plan.RemoveKeys == null || plan.RemoveKeys.Count == 0)
                    continue;

                // The check uses this method's stopwatch, so the probe and the bulk restore count
                // toward the 55 seconds. Every plan reached after the limit adds its keys to
                // NotProcessed instead of running.
                if (sw.Elapsed.TotalSeconds >= DEEP_TIME_LIMIT_SECONDS)
                {
                    summary.TimeLimitReached = true;
                    summary.NotProcessed += plan.RemoveKeys.Count;
                    continue;
                }

                List<VertexKey> keys = new List<VertexKey>(plan.RemoveKeys);
                ProcessDeepSourceBatch(doc, db, surfaceId, snapshot.Topology, snapshot.Border,
                                       plan.OperationIndex, plan.IsMultiple,
                                       keys, sw, summary);
            }

            sw.Stop();
            summary.Elapsed = sw.Elapsed;
            // Each fallback batch commits only after its own fingerprint check and aborts
            // otherwise, so what was kept already matched the baseline.
            summary.TopologyPassed = true;
            return summary;
        }

        /// <summary>
        /// Removes every planned source point in one transaction and then edits the triangulation
        /// back toward its earlier state. Edges that appeared are deleted with DeleteLines, and
        /// edges that vanished are added back one at a time with AddLine, with a Rebuild after each
        /// change. The result is committed only when the visible-triangle and border fingerprints
        /// equal the scan's again.
        /// </summary>
        private static SourceTopologyRestoreAttempt TryRemoveAllSourceGhostsWithTopologyRestore(
            Document doc,
            Database db,
            ObjectId surfaceId,
            GhostScanSnapshot scanSnapshot,
            int timeLimitSeconds)
        {
            SourceTopologyRestoreAttempt result = new SourceTopologyRestoreAttempt();
            Stopwatch sw = Stopwatch.StartNew();

            try
            {
                using (doc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    TinSurface surf = tr.GetObject(surfaceId, OpenMode.ForWrite) as TinSurface;
                    if (surf == null)
                    {
                        result.Error = "TIN Surface açılamadı.";
                        tr.Abort();
                        return result;
                    }

                    ReportProgress(69, "Topoloji kilidi", "Mevcut görünür TIN hafızaya alınıyor...");
                    // The baseline is captured on the opened surface before any operation changes,
                    // so its edges describe the triangulation the restore aims for.
                    TinSurfaceTopologySnapshot baseline = TinSurfaceTopologyReader.Capture(surf);
                    var baselineEdges = BuildRestoreEdgeSet(baseline);

                    SurfaceOperationCollection ops = surf.Operations;
                    if (ops == null)
                    {
                        result.Error = "Surface operation listesine erişilemedi.";
                        tr.Abort();
                        return result;
                    }

                    var plans = new List<SourceOperationPlan>(scanSnapshot.SourceOperationPlans);
                    plans.Sort((a, b) => b.OperationIndex.CompareTo(a.OperationIndex));

                    ReportProgress(72, "Kaynak operation temizliği", "Gizli kaynak noktalar operation history'den çıkarılıyor...");
                    foreach (SourceOperationPlan plan in plans)
                    {
                        if (plan == null || plan.RemoveKeys == null || plan.RemoveKeys.Count == 0)
                            continue;
                        if (plan.OperationIndex < 0 || plan.OperationIndex >= ops.Count)
                            throw new InvalidOperationException("Topology restore sırasında surface operation sırası değişti.");

                        SurfaceOperation current = ops[plan.OperationIndex];
                        if (current == null)
                            throw new InvalidOperationException("Topology restore source operation okuyamadı.");

                        if (plan.IsMultiple)
                        {
                            SurfaceOperationAddTinMultipleVertices am = current as SurfaceOperationAddTinMultipleVertices;
                            if (am == null)
                                throw new InvalidOperationException("Topology restore AddTinMultipleVertices bekliyordu.");

                            bool wasEnabled = am.Enabled;
                            Point3dCollection oldPts = am.Locations;
                            Point3dCollection remaining = new Point3dCollection();
                            int matchedInOperation = 0;

                            if (oldPts != null)
                            {
                                foreach (Point3d p in oldPts)
                                {
                                    if (plan.RemoveKeys.Contains(VertexKey.From(p)))
                                    {
                                        matchedInOperation++;
                                        continue;
                                    }
                                    remaining.Add(p);
                                }
                            }

                            // Matched counts points, not operations; Deleted is set from it only
                            // when the restore passes.
                            result.Matched += matchedInOperation;
                            if (matchedInOperation == 0)
                                continue;

                            ops.RemoveAt(plan.OperationIndex);
                            if (remaining.Count > 0)
                            {
                                SurfaceOperationAddTinMultipleVertices replacement = surf.AddVertices(remaining);
                                replacement.Enabled = wasEnabled;
                                MoveOperationToIndex(replacement, plan.OperationIndex);
                                result.RewrittenOperations++;
                            }
                            else
                            {
                                result.RemovedOperations++;
                            }
                        }
                        else
                        {
                            SurfaceOperationAddTinVertex aov = current as SurfaceOperationAddTinVertex;
                            if (aov == null)
                                throw new InvalidOperationException("Topology restore AddTinVertex bekliyordu.");

                            VertexKey key = VertexKey.From(aov.Location);
                            if (!plan.RemoveKeys.Contains(key))
                                continue;

                            ops.RemoveAt(plan.OperationIndex);
                            result.Matched++;
                            result.RemovedOperations++;
                        }
                    }

                    // If nothing matched, no change was made, and the caller goes on to the
                    // per-plan fallback.
                    if (result.Matched == 0)
                    {
                        result.Error = "Topology restore için eşleşen source ghost bulunamadı.";
                        tr.Abort();
                        return result;
                    }

                    ReportProgress(76, "Yüzey yeniden oluşturuluyor", result.Matched + " kaynak nokta çıkarıldı; TIN rebuild ediliyor...");
                    surf.Rebuild();

                    // Edges are compared by quantized endpoint keys, so a vertex that comes back
                    // at the same coordinates after Rebuild still matches its baseline edge.
                    HashSet<RestoreEdgeKey> currentEdges = BuildCurrentRestoreEdgeSet(surf);
                    List<RestoreEdgeKey> missing = GetMissingRestoreEdges(baselineEdges, currentEdges);
                    List<RestoreEdgeKey> extra = GetExtraRestoreEdges(currentEdges, baselineEdges);

                    result.MissingEdgesBefore = missing.Count;
                    result.ExtraEdgesBefore = extra.Count;
                    ReportProgress(80, "TIN farkları karşılaştırılıyor",
                                   extra.Count + " fazla, " + missing.Count + " eksik TIN kenarı bulundu.");

                    // Extra edges are deleted before any missing edge is added. The time check
                    // uses Max(5, limit - 3), which is 52 seconds for the 55-second limit.
                    if (extra.Count > 0)
                    {
                        if (sw.Elapsed.TotalSeconds >= Math.Max(5, timeLimitSeconds - 3))
                        {
                            result.Error = "Topology restore süre sınırına ulaştı (extra edge silme öncesi).";
                        }
                        else
                        {
                            Dictionary<RestoreEdgeKey, TinSurfaceEdge> edgeMap = BuildCurrentSurfaceEdgeMap(surf);
                            List<TinSurfaceEdge> extraEdges = new List<TinSurfaceEdge>();
                            foreach (RestoreEdgeKey key in extra)
                            {
                                TinSurfaceEdge edge;
                                // Keys without a live, valid edge count as delete failures and are
                                // not passed to DeleteLines.
                                if (edgeMap.TryGetValue(key, out edge) && edge != null && edge.IsValid)
                                    extraEdges.Add(edge);
                                else
                                    result.DeleteLineFailures++;
                            }

                            if (extraEdges.Count > 0)
                            {
                                ReportProgress(84, "Fazla TIN kenarları temizleniyor", extraEdges.Count + " yeni TIN kenarı kaldırılıyor...");
                                try
                                {
                                    // All extra edges go into one DeleteLines call. If it throws,
                                    // all of them count as failures, and only the first error
                                    // message is kept.
                                    surf.DeleteLines(extraEdges);
                                    result.DeletedLines += extraEdges.Count;
                                    surf.Rebuild();
                                }
                                catch (Exception ex)
                                {
                                    result.DeleteLineFailures += extraEdges.Count;
                                    if (string.IsNullOrWhiteSpace(result.Error))
                                        result.Error = "Extra TIN kenarları DeleteLines ile kaldırılamadı: " + ex.GetType().Name + ": " + ex.Message;
                                }
                            }
                        }
                    }

                    ReportProgress(86, "TIN restore kontrolü", "Eksik baseline kenarları kontrol ediliyor...");
                    // Recomputed because deleting lines and rebuilding change which baseline edges
                    // are present.
                    currentEdges = BuildCurrentRestoreEdgeSet(surf);
                    missing = GetMissingRestoreEdges(baselineEdges, currentEdges);

                    HashSet<RestoreEdgeKey> failedMissing = new HashSet<RestoreEdgeKey>();
                    int addAttempts = 0;
                    // Büyük TIN'lerde kenar onarımı baseline boyutuyla sınırlandırılmalı; aksi halde
                    // restore döngüsü tam yüzey boyunca adım adım tekrar etmeye başlıyordu.
                    int maxAddAttempts = Math.Max(64, Math.Min(2048, baselineEdges.Count));

                    // The attempt cap is the baseline edge count clamped to 64..2048: 10 edges
                    // allow 64 attempts, 500 allow 500, 10,000 allow 2048. The loop also stops at
                    // the time check, or when every remaining missing edge has already failed
                    // once.
                    while (missing.Count > 0 && addAttempts < maxAddAttempts)
                    {
                        if (sw.Elapsed.TotalSeconds >= Math.Max(5, timeLimitSeconds - 3))
                        {
                            result.Error = "Topology restore süre sınırına ulaştı.";
                            break;
                        }

                        RestoreEdgeKey missingKey = new RestoreEdgeKey();
                        bool foundTarget = false;
                        // Takes the first missing edge not yet marked failed, in the order the
                        // list has after the last recomputation.
                        for (int i = 0; i < missing.Count; i++)
                        {
                            if (!failedMissing.Contains(missing[i]))
                            {
                                missingKey = missing[i];
                                foundTarget = true;
                                break;
                            }
                        }

                        if (!foundTarget)
                        {
                            break;
                        }

                        addAttempts++;
                        // Progress moves from 86 to at most 90 over the attempts. Example: attempt
                        // 512 of 2048 gives 86 + round(1.0) = 87.
                        int restoreAddPercent = 86;
                        if (maxAddAttempts > 0)
                            restoreAddPercent += (int)Math.Min(4, Math.Round(4.0 * addAttempts / maxAddAttempts));
                        ReportProgress(restoreAddPercent, "Eksik TIN kenarları restore ediliyor",
                                       addAttempts + " deneme işlendi; " + missing.Count + " kenar kaldı.");

                        // The vertex map is built again each round because the previous AddLine
                        // and Rebuild changed the surface. An edge whose endpoint key no longer
                        // matches a vertex is marked failed and never retried.
                        Dictionary<VertexKey, TinSurfaceVertex> vertexMap = BuildCurrentSurfaceVertexMap(surf);
                        TinSurfaceVertex a;
                        TinSurfaceVertex b;
                        if (!vertexMap.TryGetValue(missingKey.A, out a) ||
                            !vertexMap.TryGetValue(missingKey.B, out b))
                        {
                            result.EndpointMissing++;
                            failedMissing.Add(missingKey);
                            continue;
                        }

                        try
                        {
                            // Each added line is followed by Rebuild. The missing list is then
                            // recomputed, because the rebuilt triangulation decides which baseline
                            // edges are now present.
                            surf.AddLine(a, b);
                            result.AddedLines++;
                            surf.Rebuild();
                        }
                        catch
                        {
                            result.AddLineFailures++;
                            failedMissing.Add(missingKey);
                        }

                        currentEdges = BuildCurrentRestoreEdgeSet(surf);
                        missing = GetMissingRestoreEdges(baselineEdges, currentEdges);
                    }

                    currentEdges = BuildCurrentRestoreEdgeSet(surf);
                    missing = GetMissingRestoreEdges(baselineEdges, currentEdges);

                    result.MissingEdgesAfter = missing.Count;
                    // These after-counts are only reported; the commit decision rests on the
                    // fingerprint comparison below.
                    result.ExtraEdgesAfter = CountExtraRestoreEdges(currentEdges, baselineEdges);
                    ReportProgress(92, "Nihai topoloji doğrulaması", "Üçgen ve border fingerprint birebir karşılaştırılıyor...");

                    List<BorderLoop> afterLoops = ExtractBorderLoops(surf, tr);
                    AnalyzeBorderLoops(afterLoops, null);
                    BorderFingerprint afterBorder = BuildBorderFingerprint(afterLoops);
                    TopologyFingerprint afterTopology = BuildTopologyFingerprint(surf, afterLoops);

                    result.TriangleAfter = afterTopology.TriangleCount;
                    result.BorderAfter = afterBorder.EdgeCount;

                    // The edge sets cover all triangles, but this final check uses the
                    // visible-only fingerprint and the 2D border, the same test every other write
                    // path uses.
                    if (!scanSnapshot.Border.Equals(afterBorder) ||
                        !scanSnapshot.Topology.Equals(afterTopology))
                    {
                        if (string.IsNullOrWhiteSpace(result.Error))
                        {
                            result.Error = "Extra/missing TIN kenarları restore edildi ancak görünür üçgen/border fingerprint'i birebir eşleşmedi.";
                        }
                        result.Safe = false;
                        tr.Abort();
                        return result;
                    }

                    result.Safe = true;
                    result.Deleted = result.Matched;
                    ReportProgress(98, "Topoloji kilidi PASS", result.Deleted + " gizli kaynak nokta temizlendi; görünür TIN korundu.");
                    tr.Commit();
                    return result;
                }
            }
            catch (Exception ex)
            {
                // An exception leaves through the disposed, uncommitted transaction, so the
                // surface keeps its state from before this method.
                result.Safe = false;
                result.Error = ex.GetType().Name + ": " + ex.Message;
                return result;
            }
            finally
            {
                sw.Stop();
            }
        }

        /// <summary>
        /// Turns the captured snapshot's index pairs into endpoint-key edges. Pairs with an index
        /// outside the vertex list are dropped.
        /// </summary>
        private static HashSet<RestoreEdgeKey> BuildRestoreEdgeSet(TinSurfaceTopologySnapshot snapshot)
        {
            HashSet<RestoreEdgeKey> result = new HashSet<RestoreEdgeKey>();
            if (snapshot == null)
                return result;

            foreach (TinEdgeIndex ei in snapshot.Edges)
            {
                if (ei.A < 0 || ei.B < 0 || ei.A >= snapshot.Vertices.Count || ei.B >= snapshot.Vertices.Count)
                    continue;
                result.Add(new RestoreEdgeKey(
                    VertexKey.From(snapshot.Vertices[ei.A]),
                    VertexKey.From(snapshot.Vertices[ei.B])));
            }
            return result;
        }

        /// <summary>
        /// Collects the three edges of every triangle. An edge shared by two triangles collapses to
        /// one entry, because RestoreEdgeKey ignores direction.
        /// </summary>
        private static HashSet<RestoreEdgeKey> BuildCurrentRestoreEdgeSet(TinSurface surf)
        {
            HashSet<RestoreEdgeKey> result = new HashSet<RestoreEdgeKey>();
            if (surf == null)
                return result;

            TinSurfaceTriangleCollection tris = surf.GetTriangles(false);
            if (tris == null)
                return result;

            foreach (TinSurfaceTriangle tri in tris)
            {
                VertexKey a = VertexKey.From(tri.Vertex1.Location);
                VertexKey b = VertexKey.From(tri.Vertex2.Location);
                VertexKey c = VertexKey.From(tri.Vertex3.Location);
                result.Add(new RestoreEdgeKey(a, b));
                result.Add(new RestoreEdgeKey(b, c));
                result.Add(new RestoreEdgeKey(c, a));
            }
            return result;
        }

        /// <summary>
        /// Maps each edge key to the first valid TinSurfaceEdge seen for it, so DeleteLines
        /// receives edge objects of the current triangulation.
        /// </summary>
        private static Dictionary<RestoreEdgeKey, TinSurfaceEdge> BuildCurrentSurfaceEdgeMap(TinSurface surf)
        {
            Dictionary<RestoreEdgeKey, TinSurfaceEdge> result = new Dictionary<RestoreEdgeKey, TinSurfaceEdge>();
            if (surf == null)
                return result;

            TinSurfaceTriangleCollection tris = surf.GetTriangles(false);
            if (tris == null)
                return result;

            foreach (TinSurfaceTriangle tri in tris)
            {
                AddEdgeToMap(result, tri.Edge1);
                AddEdgeToMap(result, tri.Edge2);
                AddEdgeToMap(result, tri.Edge3);
            }
            return result;
        }

        private static void AddEdgeToMap(Dictionary<RestoreEdgeKey, TinSurfaceEdge> map, TinSurfaceEdge edge)
        {
            if (map == null || edge == null || !edge.IsValid)
                return;
            RestoreEdgeKey key = new RestoreEdgeKey(
                VertexKey.From(edge.Vertex1.Location),
                VertexKey.From(edge.Vertex2.Location));
            if (!map.ContainsKey(key))
                map.Add(key, edge);
        }

        /// <summary>
        /// When several vertices quantize to the same key, only the first one found is kept.
        /// </summary>
        private static Dictionary<VertexKey, TinSurfaceVertex> BuildCurrentSurfaceVertexMap(TinSurface surf)
        {
            Dictionary<VertexKey, TinSurfaceVertex> result = new Dictionary<VertexKey, TinSurfaceVertex>();
            if (surf == null)
                return result;

            foreach (TinSurfaceVertex v in surf.Vertices)
            {
                VertexKey key = VertexKey.From(v.Location);
                if (!result.ContainsKey(key))
                    result.Add(key, v);
            }
            return result;
        }

        /// <summary>
        /// Returns the set difference desired minus current, as a list so the restore loop can
        /// index it.
        /// </summary>
        private static List<RestoreEdgeKey> GetMissingRestoreEdges(HashSet<RestoreEdgeKey> desired, HashSet<RestoreEdgeKey> current)
        {
            List<RestoreEdgeKey> result = new List<RestoreEdgeKey>();
            foreach (RestoreEdgeKey e in desired)
                if (!current.Contains(e))
                    result.Add(e);
            return result;
        }

        private static List<RestoreEdgeKey> GetExtraRestoreEdges(HashSet<RestoreEdgeKey> current,
                                                                 HashSet<RestoreEdgeKey> desired)
        {
            List<RestoreEdgeKey> result = new List<RestoreEdgeKey>();
            foreach (RestoreEdgeKey e in current)
                if (!desired.Contains(e))
                    result.Add(e);
            return result;
        }

        private static int CountExtraRestoreEdges(HashSet<RestoreEdgeKey> current, HashSet<RestoreEdgeKey> desired)
        {
            return GetExtraRestoreEdges(current, desired).Count;
        }

        /// <summary>
        /// Bisects one operation's keys. It tries to remove the whole set; on failure it splits the
        /// set in half and recurses, and single keys that still fail count as UnsafeSkipped.
        /// Example: 8 failing keys become two sets of 4, a failing 4 becomes 2 and 2, and a failing
        /// 2 becomes two single keys. Each attempt is its own transaction against the same
        /// baseline, so a half that succeeds is kept even when its sibling fails.
        /// </summary>
        private static void ProcessDeepSourceBatch(Document doc,
                                                   Database db,
                                                   ObjectId surfaceId,
                                                   TopologyFingerprint baseline,
                                                   BorderFingerprint baselineBorder,
                                                   int operationIndex,
                                                   bool isMultiple,
                                                   List<VertexKey> keys,
                                                   Stopwatch sw,
                                                   SourceDeleteSummary summary)
        {
            if (keys == null || keys.Count == 0 || summary == null || summary.TimeLimitReached)
                return;

            if (sw.Elapsed.TotalSeconds >= DEEP_TIME_LIMIT_SECONDS)
            {
                summary.TimeLimitReached = true;
                summary.NotProcessed += keys.Count;
                return;
            }

            SourceDeleteAttempt attempt = TryRemoveSourceKeys(doc, db, surfaceId,
                                                              baseline, baselineBorder,
                                                              operationIndex, isMultiple, keys);

            if (attempt.TopologySafe)
            {
                summary.Deleted += attempt.Deleted;
                // Keys no longer found in the operation are counted as already gone; Max keeps the
                // count from going negative.
                summary.AlreadyGone += Math.Max(0, keys.Count - attempt.Matched);
                summary.RewrittenOperations += attempt.RewrittenOperations;
                summary.RemovedOperations += attempt.RemovedOperations;
                ReportDeepFallbackProgress(summary);
                return;
            }

            if (keys.Count == 1)
            {
                summary.UnsafeSkipped++;
                ReportDeepFallbackProgress(summary);
                return;
            }

            // For an odd count the right half takes the extra key, so 5 splits into 2 and 3.
            int mid = keys.Count / 2;
            List<VertexKey> leftKeys = keys.GetRange(0, mid);
            List<VertexKey> rightKeys = keys.GetRange(mid, keys.Count - mid);

            ProcessDeepSourceBatch(doc, db, surfaceId, baseline, baselineBorder,
                                   operationIndex, isMultiple, leftKeys, sw, summary);
            ProcessDeepSourceBatch(doc, db, surfaceId, baseline, baselineBorder,
                                   operationIndex, isMultiple, rightKeys, sw, summary);
        }

        /// <summary>
        /// Maps progress over all planned keys onto 93..98. Example: 6 of 10 processed gives 93 +
        /// round(3.0) = 96.
        /// </summary>
        private static void ReportDeepFallbackProgress(SourceDeleteSummary summary)
        {
            if (summary == null || summary.Attempted <= 0)
                return;

            int processed = summary.Deleted + summary.UnsafeSkipped + summary.AlreadyGone + summary.NotProcessed;
            processed = Math.Max(0, Math.Min(summary.Attempted, processed));
            int percent = 93 + (int)Math.Round(5.0 * processed / summary.Attempted);
            percent = Math.Max(93, Math.Min(98, percent));
            ReportProgress(percent, "Adaylar güvenli gruplar halinde deneniyor",
                           processed + " / " + summary.Attempted + " aday işlendi.");
        }

        /// <summary>
        /// Removes the selected keys from the operation at operationIndex in one transaction,
        /// rewriting it when points remain, then rebuilds and compares with the baseline. A missing
        /// surface, an index out of range or an operation of the wrong type aborts with
        /// TopologySafe false, which the caller handles like an unsafe batch.
        /// </summary>
        private static SourceDeleteAttempt TryRemoveSourceKeys(Document doc,
                                                               Database db,
                                                               ObjectId surfaceId,
                                                               TopologyFingerprint baseline,
                                                               BorderFingerprint baselineBorder,
                                                               int operationIndex,
                                                               bool isMultiple,
                                                               List<VertexKey> keys)
        {
            SourceDeleteAttempt attempt = new SourceDeleteAttempt();
            if (keys == null || keys.Count == 0)
            {
                attempt.TopologySafe = true;
                return attempt;
            }

            HashSet<VertexKey> selected = new HashSet<VertexKey>(keys);

            try
            {
                using (doc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    TinSurface surf = tr.GetObject(surfaceId, OpenMode.ForWrite) as TinSurface;
                    if (surf == null)
                    {
                        tr.Abort();
                        return attempt;
                    }

                    SurfaceOperationCollection ops = surf.Operations;
                    if (ops == null || operationIndex < 0 || operationIndex >= ops.Count)
                    {
                        tr.Abort();
                        return attempt;
                    }

                    SurfaceOperation current = ops[operationIndex];
                    if (current == null)
                    {
                        tr.Abort();
                        return attempt;
                    }

                    if (isMultiple)
                    {
                        SurfaceOperationAddTinMultipleVertices am = current as SurfaceOperationAddTinMultipleVertices;
                        if (am == null)
                        {
                            tr.Abort();
                            return attempt;
                        }

                        bool wasEnabled = am.Enabled;
                        Point3dCollection oldPts = am.Locations;
                        Point3dCollection remaining = new Point3dCollection();
                        int matchedInOperation = 0;

                        if (oldPts != null)
                        {
                            foreach (Point3d p in oldPts)
                            {
                                if (selected.Contains(VertexKey.From(p)))
                                {
                                    matchedInOperation++;
                                    continue;
                                }
                                remaining.Add(p);
                            }
                        }

                        attempt.Matched = matchedInOperation;
                        // No selected key is in this operation, so nothing changes. TopologySafe
                        // is set with Matched 0, and the caller counts every key as already gone.
                        if (matchedInOperation == 0)
                        {
                            attempt.TopologySafe = true;
                            tr.Commit();
                            return attempt;
                        }

                        // Removing and re-adding appends a new operation, which
                        // MoveOperationToIndex returns to operationIndex. Later attempts on the
                        // same plan look it up at that index.
                        ops.RemoveAt(operationIndex);
                        if (remaining.Count > 0)
                        {
                            SurfaceOperationAddTinMultipleVertices replacement = surf.AddVertices(remaining);
                            replacement.Enabled = wasEnabled;
                            MoveOperationToIndex(replacement, operationIndex);
                            attempt.RewrittenOperations = 1;
                        }
                        else
                        {
                            attempt.RemovedOperations = 1;
                        }

                        attempt.Deleted = matchedInOperation;
                    }
                    else
                    {
                        SurfaceOperationAddTinVertex aov = current as SurfaceOperationAddTinVertex;
                        if (aov == null)
                        {
                            tr.Abort();
                            return attempt;
                        }

                        VertexKey key = VertexKey.From(aov.Location);
                        if (!selected.Contains(key))
                        {
                            attempt.TopologySafe = true;
                            tr.Commit();
                            return attempt;
                        }

                        attempt.Matched = 1;
                        attempt.Deleted = 1;
                        attempt.RemovedOperations = 1;
                        ops.RemoveAt(operationIndex);
                    }

                    surf.Rebuild();
                    List<BorderLoop> afterLoops = ExtractBorderLoops(surf, tr);
                    AnalyzeBorderLoops(afterLoops, null);
                    BorderFingerprint afterBorder = BuildBorderFingerprint(afterLoops);
                    TopologyFingerprint afterTopology = BuildTopologyFingerprint(surf, afterLoops);

                    // On a mismatch the counters are reset, so the caller adds nothing for this
                    // attempt.
                    if (!baselineBorder.Equals(afterBorder) ||
                        !baseline.Equals(afterTopology))
                    {
                        attempt.TopologySafe = false;
                        attempt.Deleted = 0;
                        attempt.RewrittenOperations = 0;
                        attempt.RemovedOperations = 0;
                        tr.Abort();
                        return attempt;
                    }

                    attempt.TopologySafe = true;
                    tr.Commit();
                    return attempt;
                }
            }
            catch (Exception ex)
            {
                attempt.Error = ex.GetType().Name + ": " + ex.Message;
                attempt.TopologySafe = false;
                return attempt;
            }
        }

        /// <summary>
        /// Rewrites every planned operation with exactly the points it already has: remove it,
        /// re-add it with the same Enabled flag, and move it back to the same index. Then it
        /// rebuilds and compares both fingerprints with the scan. The transaction is aborted
        /// whatever the outcome, so the history is never changed by this probe.
        /// </summary>
        private static SourceRewriteProbe ProbeSourceRewriteNoOp(Document doc,
                                                                 Database db,
                                                                 ObjectId surfaceId,
                                                                 GhostScanSnapshot snapshot)
        {
            SourceRewriteProbe probe = new SourceRewriteProbe();
            probe.TriangleBefore = snapshot.Topology.TriangleCount;
            probe.BorderBefore = snapshot.Border.EdgeCount;

            try
            {
                using (doc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    TinSurface surf = tr.GetObject(surfaceId, OpenMode.ForWrite) as TinSurface;
                    if (surf == null)
                    {
                        probe.Error = "TIN Surface açılamadı.";
                        tr.Abort();
                        return probe;
                    }

                    SurfaceOperationCollection ops = surf.Operations;
                    if (ops == null)
                    {
                        probe.Error = "Surface operation listesine erişilemedi.";
                        tr.Abort();
                        return probe;
                    }

                    var plans = new List<SourceOperationPlan>(snapshot.SourceOperationPlans);
                    plans.Sort((a, b) => b.OperationIndex.CompareTo(a.OperationIndex));

                    foreach (SourceOperationPlan plan in plans)
                    {
                        if (plan.OperationIndex < 0 || plan.OperationIndex >= ops.Count)
                            throw new InvalidOperationException("No-op probe sırasında operation sırası değişti.");

                        SurfaceOperation current = ops[plan.OperationIndex];
                        if (current == null)
                            throw new InvalidOperationException("No-op probe operation okuyamadı.");

                        if (plan.IsMultiple)
                        {
                            SurfaceOperationAddTinMultipleVertices am = current as SurfaceOperationAddTinMultipleVertices;
                            if (am == null)
                                throw new InvalidOperationException("No-op probe AddTinMultipleVertices bekliyordu.");

                            bool wasEnabled = am.Enabled;
                            Point3dCollection oldPts = am.Locations;
                            // The points go into a fresh collection, which is what AddVertices
                            // receives once the original operation is gone.
                            Point3dCollection copy = new Point3dCollection();

                            if (oldPts != null)
                            {
                                foreach (Point3d p in oldPts)
                                    copy.Add(p);
                            }

                            ops.RemoveAt(plan.OperationIndex);
                            SurfaceOperationAddTinMultipleVertices replacement = surf.AddVertices(copy);
                            replacement.Enabled = wasEnabled;
                            MoveOperationToIndex(replacement, plan.OperationIndex);
                        }
                        else
                        {
                            SurfaceOperationAddTinVertex aov = current as SurfaceOperationAddTinVertex;
                            if (aov == null)
                                throw new InvalidOperationException("No-op probe AddTinVertex bekliyordu.");

                            bool wasEnabled = aov.Enabled;
                            Point3d p = aov.Location;

                            ops.RemoveAt(plan.OperationIndex);
                            SurfaceOperationAddTinVertex replacement = surf.AddVertex(p);
                            replacement.Enabled = wasEnabled;
                            MoveOperationToIndex(replacement, plan.OperationIndex);
                        }
                    }

                    // Rebuild makes the comparison reflect the rewritten history rather than the
                    // old triangulation.
                    surf.Rebuild();
                    List<BorderLoop> afterLoops = ExtractBorderLoops(surf, tr);
                    AnalyzeBorderLoops(afterLoops, null);
                    BorderFingerprint afterBorder = BuildBorderFingerprint(afterLoops);
                    TopologyFingerprint afterTopology = BuildTopologyFingerprint(surf, afterLoops);

                    probe.TriangleAfter = afterTopology.TriangleCount;
                    probe.BorderAfter = afterBorder.EdgeCount;
                    probe.Safe = snapshot.Border.Equals(afterBorder) &&
                                 snapshot.Topology.Equals(afterTopology);

                    tr.Abort();
                }
            }
            catch (Exception ex)
            {
                probe.Safe = false;
                probe.Error = ex.GetType().Name + ": " + ex.Message;
            }

            return probe;
        }

        /// <summary>
        /// Example: with target 3, MoveToTop puts the operation at position 0, and three MoveDown
        /// calls bring it to position 3, the slot the removed operation held.
        /// </summary>
        private static void MoveOperationToIndex(SurfaceOperation operation, int targetIndex)
        {
            if (operation == null)
                return;

            // MoveToTop() en sona ekleneni ilk sıraya alır; aşağı indirilince kaynağın
            // özgün operation sırası aynı indeksten devam eder.
            operation.MoveToTop();
            for (int i = 0; i < targetIndex; i++)
                operation.MoveDown();
        }

        /// <summary>
        /// Writes the source cleanup counters through Trace. Deep-only counters appear only for
        /// DeepMode, and the no-op and restore blocks only when those steps ran.
        /// </summary>
        private static void WriteSourceDeleteSummary(Editor ed, SourceDeleteSummary result)
        {
            Trace(ed, "\n[PELNEVIO][GHOST][SOURCE] ----------------------------------------");
            if (result == null)
            {
                Trace(ed, "\n[PELNEVIO][GHOST][SOURCE] Sonuç alınamadı.");
                return;
            }

            Trace(ed, "\n[PELNEVIO][GHOST][SOURCE] Attempted          : " + result.Attempted);
            Trace(ed, "\n[PELNEVIO][GHOST][SOURCE] Deleted            : " + result.Deleted);
            if (result.DeepMode)
            {
                Trace(ed, "\n[PELNEVIO][GHOST][SOURCE] Unsafe Skipped     : " + result.UnsafeSkipped);
                if (result.NotProcessed > 0)
                    Trace(ed, "\n[PELNEVIO][GHOST][SOURCE] Not Processed      : " + result.NotProcessed);
                if (result.AlreadyGone > 0)
                    Trace(ed, "\n[PELNEVIO][GHOST][SOURCE] Already Gone       : " + result.AlreadyGone);
            }
            Trace(ed, "\n[PELNEVIO][GHOST][SOURCE] Rewritten Ops      : " + result.RewrittenOperations);
            Trace(ed, "\n[PELNEVIO][GHOST][SOURCE] Removed Ops        : " + result.RemovedOperations);
            if (result.NoOpRewriteChecked)
            {
                Trace(ed, "\n[PELNEVIO][GHOST][SOURCE] NoOp Rewrite Check : " + (result.NoOpRewriteSafe ? "PASS" : "FAIL"));
                Trace(ed, "\n[PELNEVIO][GHOST][SOURCE] NoOp Triangles     : " + result.NoOpTriangleBefore + " -> " + result.NoOpTriangleAfter);
                Trace(ed, "\n[PELNEVIO][GHOST][SOURCE] NoOp Border Edges  : " + result.NoOpBorderBefore + " -> " + result.NoOpBorderAfter);
            }
            if (result.RestoreAttempted)
            {
                Trace(ed, "\n[PELNEVIO][GHOST][RESTORE] Attempted          : YES");
                Trace(ed, "\n[PELNEVIO][GHOST][RESTORE] Result             : " + (result.RestorePassed ? "PASS" : "ROLLBACK"));
                Trace(ed, "\n[PELNEVIO][GHOST][RESTORE] Source Matched     : " + result.RestoreMatched);
                Trace(ed, "\n[PELNEVIO][GHOST][RESTORE] Missing Edges      : " + result.RestoreMissingEdgesBefore + " -> " + result.RestoreMissingEdgesAfter);
                Trace(ed, "\n[PELNEVIO][GHOST][RESTORE] Extra Edges        : " + result.RestoreExtraEdgesBefore + " -> " + result.RestoreExtraEdgesAfter);
                Trace(ed, "\n[PELNEVIO][GHOST][RESTORE] Deleted TIN Lines  : " + result.RestoreDeletedLines);
                if (result.RestoreDeleteLineFailures > 0)
                    Trace(ed, "\n[PELNEVIO][GHOST][RESTORE] DeleteLine Failures: " + result.RestoreDeleteLineFailures);
                Trace(ed, "\n[PELNEVIO][GHOST][RESTORE] Added TIN Lines    : " + result.RestoreAddedLines);
                if (result.RestoreAddLineFailures > 0)
                    Trace(ed, "\n[PELNEVIO][GHOST][RESTORE] AddLine Failures   : " + result.RestoreAddLineFailures);
                if (result.RestoreEndpointMissing > 0)
                    Trace(ed, "\n[PELNEVIO][GHOST][RESTORE] Missing Endpoints  : " + result.RestoreEndpointMissing);
                Trace(ed, "\n[PELNEVIO][GHOST][RESTORE] Triangles After    : " + result.RestoreTriangleAfter);
                Trace(ed, "\n[PELNEVIO][GHOST][RESTORE] Border Edges After : " + result.RestoreBorderAfter);
                if (!string.IsNullOrWhiteSpace(result.RestoreError))
                    Trace(ed, "\n[PELNEVIO][GHOST][RESTORE][INFO] " + result.RestoreError);
            }
            Trace(ed, "\n[PELNEVIO][GHOST][SOURCE] Topology Check     : " + (result.TopologyPassed ? "PASS" : "ROLLBACK"));
            Trace(ed, "\n[PELNEVIO][GHOST][SOURCE] Elapsed            : " + result.Elapsed.TotalSeconds.ToString("0.0") + " sn");

            if (result.TimeLimitReached)
                Trace(ed, "\n[PELNEVIO][GHOST][SOURCE] Güvenli source temizliği 55 sn güvenlik sınırında durdu.");
            if (!string.IsNullOrWhiteSpace(result.Error))
                Trace(ed, "\n[PELNEVIO][GHOST][SOURCE][ERROR] " + result.Error);
            Trace(ed, "\n[PELNEVIO][GHOST][SOURCE] ----------------------------------------");
        }

        /// <summary>
        /// Makes a single attempt with all candidates. On failure nothing is deleted, and every
        /// candidate counts as unsafe.
        /// </summary>
        private static DeleteSummary RunFast(Document doc,
                                             Database db,
                                             ObjectId surfaceId,
                                             GhostScanSnapshot snapshot,
                                             Editor ed)
        {
            Stopwatch sw = Stopwatch.StartNew();
            DeleteAttempt attempt = TryDeleteBatch(doc, db, surfaceId,
                                                   snapshot.Candidates,
                                                   snapshot.Topology,
                                                   snapshot.Border);
            sw.Stop();

            DeleteSummary result = new DeleteSummary();
            result.Elapsed = sw.Elapsed;

            if (attempt.TopologySafe)
            {
                result.Deleted = attempt.Deleted;
                result.TopologyPassed = true;
            }
            else
            {
                result.Deleted = 0;
                result.UnsafeSkipped = snapshot.Candidates.Count;
                result.TopologyPassed = false;
                result.RolledBack = true;
                Trace(ed, "\n[PELNEVIO][GHOST][LOCK] Görünür TIN topolojisi değişecekti. İşlem tamamen geri alındı.");
                Trace(ed, "\n[PELNEVIO][GHOST] Güvenli otomatik restore zinciri adayları ayrı ayrı izole edebilir.");
            }

            return result;
        }

        /// <summary>
        /// The summary starts as passed because ProcessDeepBatch commits only verified batches,
        /// even when some keys are skipped.
        /// </summary>
        private static DeleteSummary RunDeep(Document doc,
                                             Database db,
                                             ObjectId surfaceId,
                                             GhostScanSnapshot snapshot,
                                             Editor ed)
        {
            Stopwatch sw = Stopwatch.StartNew();
            DeleteSummary result = new DeleteSummary();
            result.TopologyPassed = true;

            ProcessDeepBatch(doc, db, surfaceId,
                             snapshot.Topology,
                             snapshot.Border,
                             snapshot.Candidates,
                             sw,
                             result);

            sw.Stop();
            result.Elapsed = sw.Elapsed;

            if (result.TimeLimitReached)
            {
                Trace(ed, "\n[PELNEVIO][GHOST] Güvenli tarama süre sınırında durduruldu; tamamlanan güvenli silmeler korunmuştur.");
            }

            return result;
        }

        /// <summary>
        /// Same bisection as ProcessDeepSourceBatch, but on surface vertices matched by key across
        /// the whole candidate list, with no operation index involved.
        /// </summary>
        private static void ProcessDeepBatch(Document doc,
                                             Database db,
                                             ObjectId surfaceId,
                                             TopologyFingerprint baseline,
                                             BorderFingerprint baselineBorder,
                                             List<VertexKey> keys,
                                             Stopwatch sw,
                                             DeleteSummary summary)
        {
            // Once the limit flag is set, the remaining recursive calls return at once.
            if (keys == null || keys.Count == 0 || summary.TimeLimitReached)
                return;

            // The first batch to start after the limit adds its keys to NotProcessed and sets the
            // flag.
            if (sw.Elapsed.TotalSeconds >= DEEP_TIME_LIMIT_SECONDS)
            {
                summary.TimeLimitReached = true;
                summary.NotProcessed += keys.Count;
                return;
            }

            DeleteAttempt attempt = TryDeleteBatch(doc, db, surfaceId,
                                                   keys, baseline, baselineBorder);

            if (attempt.TopologySafe)
            {
                summary.Deleted += attempt.Deleted;
                // Matched can exceed keys.Count when several vertices share a key, hence the Max.
                summary.AlreadyGone += Math.Max(0, keys.Count - attempt.Matched);
                return;
            }

            if (keys.Count == 1)
            {
                summary.UnsafeSkipped++;
                return;
            }

            int mid = keys.Count / 2;
            List<VertexKey> leftKeys = keys.GetRange(0, mid);
            List<VertexKey> rightKeys = keys.GetRange(mid, keys.Count - mid);

            ProcessDeepBatch(doc, db, surfaceId, baseline, baselineBorder,
                             leftKeys, sw, summary);
            ProcessDeepBatch(doc, db, surfaceId, baseline, baselineBorder,
                             rightKeys, sw, summary);
        }

        /// <summary>
        /// Collects live vertices whose keys are selected, deletes them, rebuilds, and commits only
        /// if both fingerprints equal the baseline. Exceptions are not caught here; the transaction
        /// is then disposed without Commit.
        /// </summary>
        private static DeleteAttempt TryDeleteBatch(Document doc,
                                                    Database db,
                                                    ObjectId surfaceId,
                                                    List<VertexKey> keys,
                                                    TopologyFingerprint baseline,
                                                    BorderFingerprint baselineBorder)
        {
            DeleteAttempt attempt = new DeleteAttempt();

            if (keys == null || keys.Count == 0)
            {
                attempt.TopologySafe = true;
                return attempt;
            }

            HashSet<VertexKey> selected = new HashSet<VertexKey>(keys);

            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                TinSurface surf = tr.GetObject(surfaceId, OpenMode.ForWrite) as TinSurface;
                if (surf == null)
                {
                    tr.Abort();
                    return attempt;
                }

                List<TinSurfaceVertex> matched = new List<TinSurfaceVertex>();

                foreach (TinSurfaceVertex v in surf.Vertices)
                {
                    if (selected.Contains(VertexKey.From(v.Location)))
                        matched.Add(v);
                }

                attempt.Matched = matched.Count;

                // No vertex matched, so the transaction commits with no changes and TopologySafe
                // is set.
                if (matched.Count == 0)
                {
                    attempt.TopologySafe = true;
                    tr.Commit();
                    return attempt;
                }

                surf.DeleteVertices(matched);
                surf.Rebuild();

                List<BorderLoop> afterLoops = ExtractBorderLoops(surf, tr);
                AnalyzeBorderLoops(afterLoops, null);
                BorderFingerprint afterBorder = BuildBorderFingerprint(afterLoops);
                TopologyFingerprint afterTopology = BuildTopologyFingerprint(surf, afterLoops);

                if (!baselineBorder.Equals(afterBorder) ||
                    !baseline.Equals(afterTopology))
                {
                    attempt.TopologySafe = false;
                    tr.Abort();
                    return attempt;
                }

                attempt.TopologySafe = true;
                attempt.Deleted = matched.Count;
                tr.Commit();
                return attempt;
            }
        }

        #endregion
        #region Topology Analysis

        /// <summary>
        /// Recomputes the visible-triangle fingerprint after a change, with the same visibility
        /// rule as BuildSnapshot: the border-loop test when loops exist and the elevation fallback
        /// otherwise.
        /// </summary>
        private static TopologyFingerprint BuildTopologyFingerprint(TinSurface surf,
                                                                   List<BorderLoop> borderLoops)
        {
            TopologyFingerprint fp = new TopologyFingerprint();

            foreach (TinSurfaceTriangle tri in surf.GetTriangles(false))
            {
                Point3d a = tri.Vertex1.Location;
                Point3d b = tri.Vertex2.Location;
                Point3d c = tri.Vertex3.Location;

                bool visible = (borderLoops != null && borderLoops.Count > 0)
                               ? IsTriangleVisibleByBorders(a, b, c, borderLoops)
                               : IsTriangleActuallyVisibleFallback(surf, a, b, c);

                if (!visible)
                    continue;

                fp.AddTriangle(VertexKey.From(a),
                               VertexKey.From(b),
                               VertexKey.From(c));
            }

            return fp;
        }

        /// <summary>
        /// Asks the surface for border entities, trying Model extraction first and Plan only if
        /// that gives nothing, and reads each entity into a normalized XY loop. Every extracted
        /// entity is erased in finally, so the drawing keeps none of them. Entities that fail to
        /// read or have fewer than three distinct points are skipped, and a failure of the
        /// extraction itself yields an empty list, which callers treat as no border.
        /// </summary>
        private static List<BorderLoop> ExtractBorderLoops(TinSurface surf, Transaction tr)
        {
            List<BorderLoop> loops = new List<BorderLoop>();
            ObjectIdCollection tempIds = null;

            try
            {
                tempIds = surf.ExtractBorder(SurfaceExtractionSettingsType.Model);
                if (tempIds == null || tempIds.Count == 0)
                    tempIds = surf.ExtractBorder(SurfaceExtractionSettingsType.Plan);

                if (tempIds == null)
                    return loops;

                foreach (ObjectId id in tempIds)
                {
                    try
                    {
                        // The false argument leaves erased objects unopened.
                        Entity ent = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
                        List<Point2d> pts = ReadBorderPoints(ent, tr);
                        NormalizeLoop(pts);

                        if (pts == null || pts.Count < 3)
                            continue;

                        BorderLoop loop = new BorderLoop();
                        loop.Points = pts;
                        loop.EntityType = (ent != null) ? ent.GetType().Name : "?";
                        loop.Closed = IsEntityClosed(ent);
                        // Area is stored here and recomputed by AnalyzeBorderLoops, which also
                        // sets Depth.
                        loop.Area = Math.Abs(PolygonSignedArea(pts));
                        loops.Add(loop);
                    }
                    catch { }
                }
            }
            catch { }
            finally
            {
                // This runs even after a failure, so the temporary border entities do not stay in
                // the drawing. Each erase is guarded on its own, so one failure does not stop the
                // rest.
                if (tempIds != null)
                    foreach (ObjectId id in tempIds)
                        try
                        {
                            if (!id.IsValid || id.IsErased) continue;
                            Entity ent = tr.GetObject(id, OpenMode.ForWrite, false) as Entity;
                            if (ent != null && !ent.IsErased)
                                ent.Erase();
                        }
                        catch { }
            }

            return loops;
        }

        /// <summary>
        /// Flattens Polyline, Polyline3d and Polyline2d vertices to XY lists. Polyline bulges are
        /// ignored here, and any other entity type gives an empty list.
        /// </summary>
        private static List<Point2d> ReadBorderPoints(Entity ent, Transaction tr)
        {
            List<Point2d> pts = new List<Point2d>();
            if (ent == null)
                return pts;

            Polyline pl = ent as Polyline;
            if (pl != null)
            {
                for (int i = 0; i < pl.NumberOfVertices; i++)
                {
                    Point3d p = pl.GetPoint3dAt(i);
                    pts.Add(new Point2d(p.X, p.Y));
                }
                return pts;
            }

            Polyline3d pl3 = ent as Polyline3d;
            if (pl3 != null)
            {
                foreach (ObjectId vid in pl3)
                {
                    PolylineVertex3d v = tr.GetObject(vid, OpenMode.ForRead, false) as PolylineVertex3d;
                    if (v != null)
                        pts.Add(new Point2d(v.Position.X, v.Position.Y));
                }
                return pts;
            }

            Polyline2d pl2 = ent as Polyline2d;
            if (pl2 != null)
            {
                foreach (ObjectId vid in pl2)
                {
                    Vertex2d v = tr.GetObject(vid, OpenMode.ForRead, false) as Vertex2d;
                    if (v != null)
                    {
                        Point3d p = pl2.VertexPosition(v);
                        pts.Add(new Point2d(p.X, p.Y));
                    }
                }
                return pts;
            }

            return pts;
        }

        /// <summary>
        /// Entities that are not one of the three polyline kinds, or that fail to report Closed,
        /// count as closed. The flag appears only in the border diagnostics.
        /// </summary>
        private static bool IsEntityClosed(Entity ent)
        {
            try
            {
                Polyline pl = ent as Polyline;
                if (pl != null) return pl.Closed;

                Polyline3d pl3 = ent as Polyline3d;
                if (pl3 != null) return pl3.Closed;

                Polyline2d pl2 = ent as Polyline2d;
                if (pl2 != null) return pl2.Closed;
            }
            catch { }

            return true;
        }

        /// <summary>
        /// Shoelace formula: positive for counterclockwise order. Example: the square (0,0), (2,0),
        /// (2,2), (0,2) sums 0 + 4 + 4 + 0 = 8, so the area is 4.
        /// </summary>
        private static double PolygonSignedArea(List<Point2d> pts)
        {
            if (pts == null || pts.Count < 3)
                return 0.0;

            double sum = 0.0;
            for (int i = 0; i < pts.Count; i++)
            {
                Point2d a = pts[i];
                Point2d b = pts[(i + 1) % pts.Count];
                sum += a.X * b.Y - b.X * a.Y;
            }
            return sum * 0.5;
        }

        /// <summary>
        /// Gives each loop a Depth equal to the number of other loops, at least as large, whose
        /// interior holds a probe point of it. Example: an outer border gets 0, a hole in it 1, and
        /// an island in the hole 2; even depths are shown and odd ones hidden. When surfaceVertices
        /// is given, it also counts vertices inside and on each loop for diagnostics.
        /// </summary>
        private static void AnalyzeBorderLoops(List<BorderLoop> loops,
                                               List<VertexSample> surfaceVertices)
        {
            if (loops == null)
                return;

            for (int i = 0; i < loops.Count; i++)
            {
                BorderLoop a = loops[i];
                if (a == null || a.Points == null || a.Points.Count < 3)
                    continue;

                a.Area = Math.Abs(PolygonSignedArea(a.Points));
                a.Depth = 0;

                Point2d probe = FindLoopProbePoint(a.Points);
                for (int j = 0; j < loops.Count; j++)
                {
                    if (i == j)
                        continue;

                    BorderLoop b = loops[j];
                    if (b == null || b.Points == null || b.Points.Count < 3)
                        continue;

                    // A smaller loop cannot contain this one, so it is skipped; the 1e-9 slack
                    // still tests loops of equal area.
                    if (b.Area + 1e-9 < a.Area)
                        continue;

                    // A loop nested in a hole lies inside both the hole and the outer border, so
                    // its depth counts both.
                    if (IsPointStrictlyInsidePolygon(probe, b.Points))
                        a.Depth++;
                }

                int inside = 0;
                int onBorder = 0;

                if (surfaceVertices != null)
                {
                    foreach (VertexSample vs in surfaceVertices)
                    {
                        Point2d pxy = new Point2d(vs.Point.X, vs.Point.Y);

                        if (IsPointOnPolygonBorder(pxy, a.Points))
                        {
                            onBorder++;
                            continue;
                        }

                        if (IsPointStrictlyInsidePolygon(pxy, a.Points))
                            inside++;
                    }
                }

                a.SurfaceVerticesInside = inside;
                a.SurfaceVerticesOnBorder = onBorder;
            }
        }

        /// <summary>
        /// Finds a point strictly inside the loop to stand for it in containment tests. It tries
        /// the average of the vertices first, which can fall outside a concave loop.
        /// </summary>
        private static Point2d FindLoopProbePoint(List<Point2d> pts)
        {
            double sx = 0.0;
            double sy = 0.0;
            for (int i = 0; i < pts.Count; i++)
            {
                sx += pts[i].X;
                sy += pts[i].Y;
            }

            Point2d center = new Point2d(sx / pts.Count, sy / pts.Count);
            if (IsPointStrictlyInsidePolygon(center, pts))
                return center;

            for (int i = 0; i < pts.Count; i++)
            {
                Point2d a = pts[i];
                Point2d b = pts[(i + 1) % pts.Count];
                Point2d mid = new Point2d((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5);

                // Steps 0.1% to 1% of the way from an edge midpoint toward the vertex average,
                // staying near the edge so a thin or concave part of the loop is still hit.
                for (int t = 1; t <= 10; t++)
                {
                    double f = t / 1000.0;
                    Point2d candidate = new Point2d(mid.X + (center.X - mid.X) * f,
                                                    mid.Y + (center.Y - mid.Y) * f);

                    if (IsPointStrictlyInsidePolygon(candidate, pts))
                        return candidate;
                }
            }

            // If no candidate tests inside, the first vertex is returned, which lies on the loop
            // itself.
            return pts[0];
        }

        /// <summary>
        /// Removes consecutive duplicate points and a closing point that repeats the first.
        /// Example: A, B, B, C, A becomes A, B, C, A and then A, B, C.
        /// </summary>
        private static void NormalizeLoop(List<Point2d> pts)
        {
            if (pts == null || pts.Count == 0)
                return;

            // Walking backwards keeps the lower indexes valid while items are removed.
            for (int i = pts.Count - 1; i > 0; i--)
            {
                if (AreSame2d(pts[i], pts[i - 1]))
                    pts.RemoveAt(i);
            }

            if (pts.Count > 2 && AreSame2d(pts[0], pts[pts.Count - 1]))
                pts.RemoveAt(pts.Count - 1);
        }

        private static bool IsPointOnAnyBorder(Point2d p, List<BorderLoop> loops)
        {
            if (loops == null)
                return false;

            foreach (BorderLoop b in loops)
            {
                if (b == null || b.Points == null || b.Points.Count < 2)
                    continue;

                if (IsPointOnPolygonBorder(p, b.Points))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The deepest loop that strictly contains the point decides, and an odd depth means
        /// hidden. Points on any border, or outside every loop, are not hidden, and with no loops
        /// nothing is.
        /// </summary>
        private static bool IsPointStrictlyInHiddenRegion(Point2d p, List<BorderLoop> loops)
        {
            if (loops == null || loops.Count == 0)
                return false;

            if (IsPointOnAnyBorder(p, loops))
                return false;

            bool foundContainingLoop = false;
            // The starting value is never read when no loop contains the point, because
            // foundContainingLoop then stays false.
            int maxDepth = Int32.MinValue;

            foreach (BorderLoop b in loops)
            {
                if (b == null || b.Points == null || b.Points.Count < 3)
                    continue;

                if (!IsPointStrictlyInsidePolygon(p, b.Points))
                    continue;

                foundContainingLoop = true;
                if (b.Depth > maxDepth)
                    maxDepth = b.Depth;
            }

            // Example: a point inside an outer border (depth 0) and a hole (depth 1) has maximum
            // depth 1 and is hidden, while a point in an island inside that hole reaches depth 2
            // and is shown.
            return foundContainingLoop && (maxDepth % 2 == 1);
        }

        /// <summary>
        /// Counterpart used for triangle centroids. A point on the border of any loop with three or
        /// more points is visible, a point whose deepest containing loop has even depth is visible,
        /// and a point outside every loop is not. With no loops everything is visible.
        /// </summary>
        private static bool IsPointInVisibleBorderRegion(Point2d p, List<BorderLoop> loops, out bool onBorder)
        {
            onBorder = false;

            if (loops == null || loops.Count == 0)
                return true;

            bool foundContainingLoop = false;
            int maxDepth = Int32.MinValue;

            foreach (BorderLoop b in loops)
            {
                if (b == null || b.Points == null || b.Points.Count < 3)
                    continue;

                if (IsPointOnPolygonBorder(p, b.Points))
                {
                    onBorder = true;
                    return true;
                }

                if (!IsPointStrictlyInsidePolygon(p, b.Points))
                    continue;

                foundContainingLoop = true;

                if (b.Depth > maxDepth)
                    maxDepth = b.Depth;
            }

            if (!foundContainingLoop)
                return false;

            return (maxDepth % 2 == 0);
        }

        /// <summary>
        /// A triangle is judged by its centroid alone. Example: the triangle (0,0), (3,0), (0,3) is
        /// tested at (1,1).
        /// </summary>
        private static bool IsTriangleVisibleByBorders(Point3d a,
                                                       Point3d b,
                                                       Point3d c,
                                                       List<BorderLoop> loops)
        {
            if (loops == null || loops.Count == 0)
                return true;

            Point2d pc = new Point2d((a.X + b.X + c.X) / 3.0,
                                     (a.Y + b.Y + c.Y) / 3.0);

            bool onBorder;
            return IsPointInVisibleBorderRegion(pc, loops, out onBorder);
        }

        /// <summary>
        /// The polygon is treated as closed, so the edge from the last point back to the first is
        /// tested too.
        /// </summary>
        private static bool IsPointOnPolygonBorder(Point2d p, List<Point2d> poly)
        {
            if (poly == null || poly.Count < 2)
                return false;

            for (int i = 0; i < poly.Count; i++)
            {
                Point2d a = poly[i];
                Point2d b = poly[(i + 1) % poly.Count];

                if (IsPointOnSegment(p, a, b, POINT_ON_EDGE_TOL))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Even-odd ray casting toward +X. A point exactly on an edge may land either way, so
        /// callers that care test IsPointOnPolygonBorder first. The crossing condition excludes
        /// horizontal edges, so the division never has a zero denominator.
        /// </summary>
        private static bool IsPointStrictlyInsidePolygon(Point2d p, List<Point2d> poly)
        {
            if (poly == null || poly.Count < 3)
                return false;

            bool r = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                Point2d pi = poly[i];
                Point2d pj = poly[j];

                bool online = (pi.Y > p.Y) != (pj.Y > p.Y);
                if (online)
                {
                    double xCross = ((pj.X - pi.X) * (p.Y - pi.Y)) / (pj.Y - pi.Y) + pi.X;
                    if (p.X < xCross)
                        r = !r;
                }
            }

            return r;
        }

        /// <summary>
        /// Builds one text line per loop. The role follows depth parity: even depth is an outer,
        /// shown region and odd depth a hole.
        /// </summary>
        private static List<string> BuildBorderDiagnostics(List<BorderLoop> loops)
        {
            List<string> lines = new List<string>();
            if (loops == null)
                return lines;

            for (int i = 0; i < loops.Count; i++)
            {
                BorderLoop l = loops[i];
                if (l == null)
                    continue;

                int depth = l.Depth;
                string role = (depth % 2 == 0) ? "OUTER/SHOW" : "HOLE";

                lines.Add("#" + (i + 1) +
                          " Type=" + l.EntityType +
                          " V=" + (l.Points == null ? 0 : l.Points.Count) +
                          " Closed=" + l.Closed +
                          " Area=" + l.Area.ToString("0.###") +
                          " Depth=" + depth +
                          " Role=" + role +
                          " StrictInside=" + l.SurfaceVerticesInside +
                          " OnBorder=" + l.SurfaceVerticesOnBorder);
            }

            return lines;
        }

        /// <summary>
        /// Adds every loop edge, including the closing one, to an order-independent fingerprint.
        /// The same loops found in another order, from another start vertex or in the other
        /// direction give an equal result.
        /// </summary>
        private static BorderFingerprint BuildBorderFingerprint(List<BorderLoop> loops)
        {
            BorderFingerprint fp = new BorderFingerprint();
            if (loops == null)
                return fp;

            foreach (BorderLoop l in loops)
            {
                if (l == null || l.Points == null || l.Points.Count < 2)
                    continue;

                for (int i = 0; i < l.Points.Count; i++)
                {
                    Point2d p1 = l.Points[i];
                    Point2d p2 = l.Points[(i + 1) % l.Points.Count];
                    fp.AddEdge(p1, p2);
                }
            }

            return fp;
        }

        /// <summary>
        /// Used only without border loops: a triangle is visible if any corner or its centroid has
        /// an elevation on the surface.
        /// </summary>
        private static bool IsTriangleActuallyVisibleFallback(TinSurface surf,
                                                              Point3d pa,
                                                              Point3d pb,
                                                              Point3d pc)
        {
            bool aOk = HasVisibleSurfaceAtXY(surf, pa.X, pa.Y);
            bool bOk = HasVisibleSurfaceAtXY(surf, pb.X, pb.Y);
            bool cOk = HasVisibleSurfaceAtXY(surf, pc.X, pc.Y);

            if (aOk || bOk || cOk)
                return true;

            double xm = (pa.X + pb.X + pc.X) / 3.0;
            double ym = (pa.Y + pb.Y + pc.Y) / 3.0;

            return HasVisibleSurfaceAtXY(surf, xm, ym);
        }

        /// <summary>
        /// A throw from FindElevationAtXY, or a NaN or infinite elevation, counts as no surface at
        /// that XY.
        /// </summary>
        private static bool HasVisibleSurfaceAtXY(TinSurface surf, double x, double y)
        {
            try
            {
                double z = surf.FindElevationAtXY(x, y);
                return !(Double.IsNaN(z) || Double.IsInfinity(z));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Like IsPointStrictlyInsidePolygon, but returns true at once when the point is within
        /// tolerance of any edge, so a scope polygon includes its own boundary.
        /// </summary>
        private static bool IsPointInsideOrOnPolygon(Point2d p, List<Point2d> poly)
        {
            if (poly == null || poly.Count < 3)
                return false;

            bool r = false;
            int n = poly.Count;

            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                Point2d pi = poly[j];
                Point2d pj = poly[i];

                if (IsPointOnSegment(p, pi, pj, POINT_ON_EDGE_TOL))
                    return true;

                bool online = (pi.Y > p.Y) != (pj.Y > p.Y);
                if (!online)
                    continue;

                double xCross = ((pj.X - pi.X) * (p.Y - pi.Y)) / (pj.Y - pi.Y) + pi.X;
                if (p.X < xCross)
                    r = !r;
            }

            return r;
        }

        /// <summary>
        /// Projects p onto the segment and checks the distance to the foot point. Example: for
        /// a=(0,0), b=(10,0), the point p=(5,0.0000005) gives t=0.5 and distance 5e-7, so it is on
        /// the segment; p=(10.5,0) gives t=1.05 and is rejected.
        /// </summary>
        private static bool IsPointOnSegment(Point2d p, Point2d a, Point2d b, double tol)
        {
            double vx = b.X - a.X;
            double vy = b.Y - a.Y;
            double len2 = vx * vx + vy * vy;

            // A segment shorter than the tolerance is treated as a single point.
            if (len2 <= tol * tol)
                return AreSame2d(p, a);

            double t = ((p.X - a.X) * vx + (p.Y - a.Y) * vy) / len2;
            if (t < 0.0 || t > 1.0)
                return false;

            double px = a.X + t * vx;
            double py = a.Y + t * vy;

            double dx = p.X - px;
            double dy = p.Y - py;

            return (dx * dx + dy * dy) <= tol * tol;
        }

        private static bool AreSame2d(Point2d a, Point2d b)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            // 1e-12 is the square of 1e-6, so points within one millionth of a unit count as the
            // same.
            return (dx * dx + dy * dy) <= 1e-12;
        }

        #endregion
        #region Dormant Probe

        /// <summary>
        /// Holds counts from RunDormantProbe for three states: before any change, after a bare
        /// Rebuild, and after adding one probe vertex. Strict-Hole counts test against the border
        /// loops taken before the changes, and Added counts exclude keys that existed before.
        /// </summary>
        private sealed class DormantProbeResult
        {
            public bool RebuildProbeSucceeded;
            public int BeforeVertices;
            public int BeforeStrictHoleVertices;
            public int RebuildVertices;
            public int RebuildAddedVertices;
            public int RebuildStrictHoleVertices;
            public int RebuildAddedStrictHoleVertices;
            public bool DirtyProbeAttempted;
            public bool DirtyProbeSucceeded;
            public int DirtyVertices;
            public int DirtyAddedVertices;
            public int DirtyStrictHoleVertices;
            public int DirtyAddedStrictHoleVertices;
            public string Error;
        }

        /// <summary>
        /// Checks whether hidden vertices appear without any source operation. It counts vertices,
        /// rebuilds and counts new ones in hidden regions; if none appeared, it adds one vertex at
        /// a visible triangle centroid, rebuilds and counts again. The transaction is aborted or
        /// disposed uncommitted on every path, so the drawing is left unchanged.
        /// </summary>
        private static DormantProbeResult RunDormantProbe(Document doc,
                                                          Database db,
                                                          ObjectId surfaceId)
        {
            DormantProbeResult result = new DormantProbeResult();

            try
            {
                using (doc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    TinSurface surf = tr.GetObject(surfaceId, OpenMode.ForWrite) as TinSurface;
                    if (surf == null)
                    {
                        result.Error = "TIN Surface açılamadı.";
                        tr.Abort();
                        return result;
                    }

                    List<BorderLoop> baselineLoops = ExtractBorderLoops(surf, tr);
                    AnalyzeBorderLoops(baselineLoops, null);

                    HashSet<VertexKey> beforeKeys = CollectVertexKeys(surf);
                    result.BeforeVertices = beforeKeys.Count;
                    result.BeforeStrictHoleVertices = CountStrictHiddenVertices(surf, baselineLoops, null);

                    surf.Rebuild();

                    HashSet<VertexKey> afterKeys = CollectVertexKeys(surf);
                    result.RebuildVertices = afterKeys.Count;
                    result.RebuildAddedVertices = CountAddedKeys(afterKeys, beforeKeys, null);
                    result.RebuildStrictHoleVertices = CountStrictHiddenVertices(surf, baselineLoops, null);
                    // Passing beforeKeys skips existing vertices, so only hidden vertices created
                    // by the rebuild itself are counted.
                    result.RebuildAddedStrictHoleVertices = CountStrictHiddenVertices(surf, baselineLoops, beforeKeys);
                    result.RebuildProbeSucceeded = true;

                    // The vertex probe runs only when a rebuild alone added no hidden vertex.
                    if (result.RebuildAddedStrictHoleVertices == 0)
                    {
                        Point3d probePoint;
                        if (TryFindSafeProbePoint(surf, baselineLoops, out probePoint))
                        {
                            result.DirtyProbeAttempted = true;

                            if (TryAddTinVertex(surf, probePoint))
                            {
                                surf.Rebuild();

                                VertexKey probeKey = VertexKey.From(probePoint);

                                HashSet<VertexKey> dirtyKeys = CollectVertexKeys(surf);
                                result.DirtyVertices = dirtyKeys.Count;
                                // The probe vertex's own key is ignored, so only other new
                                // vertices are counted.
                                result.DirtyAddedVertices = CountAddedKeys(dirtyKeys, beforeKeys, probeKey);

                                result.DirtyStrictHoleVertices = CountStrictHiddenVertices(surf, baselineLoops, null);
                                result.DirtyAddedStrictHoleVertices = CountStrictHiddenVertices(surf, baselineLoops, beforeKeys);
                                result.DirtyProbeSucceeded = true;
                            }
                        }
                    }

                    tr.Abort();
                }
            }
            catch (Exception ex)
            {
                result.Error = ex.GetType().Name + ": " + ex.Message;
            }

            return result;
        }

        private static HashSet<VertexKey> CollectVertexKeys(TinSurface surf)
        {
            HashSet<VertexKey> set = new HashSet<VertexKey>();

            foreach (TinSurfaceVertex v in surf.Vertices)
                set.Add(VertexKey.From(v.Location));

            return set;
        }

        /// <summary>
        /// Counts vertices strictly inside hidden regions of the given loops. With
        /// excludeExistingKeys, vertices whose keys are in that set are skipped.
        /// </summary>
        private static int CountStrictHiddenVertices(TinSurface surf,
                                                     List<BorderLoop> baselineLoops,
                                                     HashSet<VertexKey> excludeExistingKeys)
        {
            int count = 0;

            foreach (TinSurfaceVertex v in surf.Vertices)
            {
                VertexKey key = VertexKey.From(v.Location);

                if (excludeExistingKeys != null && excludeExistingKeys.Contains(key))
                    continue;

                Point3d p3 = v.Location;
                Point2d p2 = new Point2d(p3.X, p3.Y);

                if (IsPointStrictlyInHiddenRegion(p2, baselineLoops))
                    count++;
            }

            return count;
        }

        /// <summary>
        /// Counts keys in current that are absent from baseline, optionally skipping one key.
        /// </summary>
        private static int CountAddedKeys(HashSet<VertexKey> current,
                                          HashSet<VertexKey> baseline,
                                          VertexKey? ignoreKey)
        {
            int count = 0;

            foreach (VertexKey key in current)
            {
                if (baseline.Contains(key))
                    continue;

                if (ignoreKey.HasValue && key.Equals(ignoreKey.Value))
                    continue;

                count++;
            }

            return count;
        }

        /// <summary>
        /// Returns the 3D centroid of the first triangle whose centroid is neither hidden nor on a
        /// border; with no loops the first triangle always qualifies. Example: (0,0,10), (3,0,10),
        /// (0,3,13) gives (1,1,11).
        /// </summary>
        private static bool TryFindSafeProbePoint(TinSurface surf,
                                                  List<BorderLoop> baselineLoops,
                                                  out Point3d probePoint)
        {
            probePoint = new Point3d();

            foreach (TinSurfaceTriangle tri in surf.GetTriangles(false))
            {
                Point3d p1 = tri.Vertex1.Location;
                Point3d p2 = tri.Vertex2.Location;
                Point3d p3 = tri.Vertex3.Location;

                Point3d centroid = new Point3d(
                    (p1.X + p2.X + p3.X) / 3.0,
                    (p1.Y + p2.Y + p3.Y) / 3.0,
                    (p1.Z + p2.Z + p3.Z) / 3.0);

                Point2d c2 = new Point2d(centroid.X, centroid.Y);

                if (IsPointStrictlyInHiddenRegion(c2, baselineLoops))
                    continue;

                if (IsPointOnAnyBorder(c2, baselineLoops))
                    continue;

                probePoint = centroid;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Calls AddVertex(Point3d) through reflection, or AddVertices(Point3dCollection) with one
        /// point when the first is not found. Returns false when neither method exists or the call
        /// throws.
        /// </summary>
        private static bool TryAddTinVertex(TinSurface surf, Point3d point)
        {
            try
            {
                MethodInfo mi = surf.GetType().GetMethod(
                    "AddVertex",
                    new Type[] { typeof(Point3d) });

                if (mi != null)
                {
                    mi.Invoke(surf, new object[] { point });
                    return true;
                }

                MethodInfo m2 = surf.GetType().GetMethod(
                    "AddVertices",
                    new Type[] { typeof(Point3dCollection) });

                if (m2 != null)
                {
                    Point3dCollection coll = new Point3dCollection();
                    coll.Add(point);
                    m2.Invoke(surf, new object[] { coll });
                    return true;
                }
            }
            catch
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Writes the probe counters through Trace; the dirty block appears only when a probe
        /// vertex was attempted.
        /// </summary>
        private static void WriteDormantProbeSummary(Editor ed, DormantProbeResult p)
        {
            Trace(ed, "\n[PELNEVIO][GHOST][PROBE] ----------------------------------------");

            if (p == null)
            {
                Trace(ed, "\n[PELNEVIO][GHOST][PROBE] Probe sonucu alınamadı.");
                return;
            }

            Trace(ed, "\n[PELNEVIO][GHOST][PROBE] Before Vertices          : " + p.BeforeVertices);
            Trace(ed, "\n[PELNEVIO][GHOST][PROBE] Before Strict-Hole Vtx   : " + p.BeforeStrictHoleVertices);
            Trace(ed, "\n[PELNEVIO][GHOST][PROBE] Rebuild Vertices         : " + p.RebuildVertices);
            Trace(ed, "\n[PELNEVIO][GHOST][PROBE] Rebuild Added Vtx        : " + p.RebuildAddedVertices);
            Trace(ed, "\n[PELNEVIO][GHOST][PROBE] Rebuild Strict-Hole Vtx  : " + p.RebuildStrictHoleVertices);
            Trace(ed, "\n[PELNEVIO][GHOST][PROBE] Rebuild Added In Hole    : " + p.RebuildAddedStrictHoleVertices);
            Trace(ed, "\n[PELNEVIO][GHOST][PROBE] Dirty Probe Attempted    : " + (p.DirtyProbeAttempted ? "YES" : "NO"));

            if (p.DirtyProbeAttempted)
            {
                Trace(ed, "\n[PELNEVIO][GHOST][PROBE] Dirty Probe Succeeded    : " + (p.DirtyProbeSucceeded ? "YES" : "NO"));
                Trace(ed, "\n[PELNEVIO][GHOST][PROBE] Dirty Vertices           : " + p.DirtyVertices);
                Trace(ed, "\n[PELNEVIO][GHOST][PROBE] Dirty Added Vtx          : " + p.DirtyAddedVertices);
                Trace(ed, "\n[PELNEVIO][GHOST][PROBE] Dirty Strict-Hole Vtx    : " + p.DirtyStrictHoleVertices);
                Trace(ed, "\n[PELNEVIO][GHOST][PROBE] Dirty Added In Hole      : " + p.DirtyAddedStrictHoleVertices);
            }

            if (!string.IsNullOrWhiteSpace(p.Error))
                Trace(ed, "\n[PELNEVIO][GHOST][PROBE][ERROR] " + p.Error);

            Trace(ed, "\n[PELNEVIO][GHOST][PROBE] ----------------------------------------");
        }

        #endregion
        #region Output

        /// <summary>
        /// Writes the scan counters, the border and operation diagnostic lines, the scope label and
        /// the mode label through Trace.
        /// </summary>
        private static void WriteScanSummary(Editor ed,
                                             GhostScanSnapshot snapshot,
                                             ScanMode scanMode,
                                             ScopeMode scopeMode)
        {
            Trace(ed, "\n[PELNEVIO][GHOST] Surface              : " + snapshot.SurfaceName);
            Trace(ed, "\n[PELNEVIO][GHOST] Raw Triangles        : " + snapshot.RawTriangleCount);
            Trace(ed, "\n[PELNEVIO][GHOST] Visible Triangles    : " + snapshot.VisibleTriangleCount);
            Trace(ed, "\n[PELNEVIO][GHOST] Hidden Triangles     : " + snapshot.HiddenTriangleCount);
            Trace(ed, "\n[PELNEVIO][GHOST] Surface Vertices     : " + snapshot.SurfaceVertexCount);
            Trace(ed, "\n[PELNEVIO][GHOST] Extracted Borders    : " + snapshot.BorderLoopCount);

            if (snapshot.BorderDiagnostics != null)
            {
                for (int i = 0; i < snapshot.BorderDiagnostics.Count; i++)
                    Trace(ed, "\n[PELNEVIO][GHOST][BORDER] " + snapshot.BorderDiagnostics[i]);
            }

            Trace(ed, "\n[PELNEVIO][GHOST] Border-Invisible Vtx : " + snapshot.BorderInvisibleVertexCount);
            Trace(ed, "\n[PELNEVIO][GHOST] Visible-used Vertices: " + snapshot.UsedVertexCount);
            Trace(ed, "\n[PELNEVIO][GHOST] No Visible Elevation : " + snapshot.NoVisibleElevationCount);
            Trace(ed, "\n[PELNEVIO][GHOST] Not Used By Visible  : " + snapshot.NotUsedByVisibleTinCount);
            Trace(ed, "\n[PELNEVIO][GHOST] Ghost Candidates     : " + snapshot.AllGhostCount);
            Trace(ed, "\n[PELNEVIO][GHOST] Surface Operations   : " + snapshot.SurfaceOperationCount);
            Trace(ed, "\n[PELNEVIO][GHOST] Direct Source Points : " + snapshot.DirectSourcePointCount);
            Trace(ed, "\n[PELNEVIO][GHOST] Source Ghosts        : " + snapshot.DirectSourceGhostCount);

            if (snapshot.SourceOperationDiagnostics != null)
            {
                for (int i = 0; i < snapshot.SourceOperationDiagnostics.Count; i++)
                    Trace(ed, "\n[PELNEVIO][GHOST][OP] " + snapshot.SourceOperationDiagnostics[i]);
            }
            Trace(ed, "\n[PELNEVIO][GHOST] Scope             : " + ScopeText(scopeMode));
            Trace(ed, "\n[PELNEVIO][GHOST] Inside Scope      : " + snapshot.Candidates.Count);
            Trace(ed, "\n[PELNEVIO][GHOST] Mode              : " + (scanMode == ScanMode.Fast
                                                                    ? "Hizli (dahili)"
                                                                    : "Otomatik Guvenli"));
        }

        /// <summary>
        /// Writes the vertex deletion summary through Trace; skipped and unprocessed counts appear
        /// only for Deep.
        /// </summary>
        private static void WriteDeleteSummary(Editor ed,
                                               GhostScanSnapshot snapshot,
                                               DeleteSummary result,
                                               ScanMode scanMode)
        {
            Trace(ed, "\n[PELNEVIO][GHOST] ----------------------------------------");
            Trace(ed, "\n[PELNEVIO][GHOST] Deleted           : " + result.Deleted);

            if (scanMode == ScanMode.Deep)
            {
                Trace(ed, "\n[PELNEVIO][GHOST] Unsafe Skipped    : " + result.UnsafeSkipped);
                if (result.NotProcessed > 0)
                    Trace(ed, "\n[PELNEVIO][GHOST] Not Processed     : " + result.NotProcessed);
            }

            Trace(ed, "\n[PELNEVIO][GHOST] Topology Check    : " + (result.TopologyPassed ? "PASS" : "ROLLBACK"));
            Trace(ed, "\n[PELNEVIO][GHOST] Elapsed           : " + result.Elapsed.TotalSeconds.ToString("0.0") + " sn");
            Trace(ed, "\n[PELNEVIO][GHOST] ----------------------------------------");
        }

        #endregion
        #region Helpers

        /// <summary>
        /// Any value not listed, including EntireSurface, maps to the whole-surface label.
        /// </summary>
        private static string ScopeText(ScopeMode mode)
        {
            switch (mode)
            {
                case ScopeMode.DrawPolygon: return "Cizilen Polygon";
                case ScopeMode.SelectPolyline: return "Secilen Polyline";
                case ScopeMode.Window: return "Window";
                default: return "Tum Yuzey";
            }
        }

        #endregion

        /// <summary>
        /// Chooses between RunFast and RunDeep, and between the direct and deep source cleanups, in
        /// Execute.
        /// </summary>
        private enum ScanMode
        {
            // Varsayılan uzun akış Live Deep; bu iç mod hızlı debug turları için korunur.
            Fast = 0,
            Deep = 1
        }

        /// <summary>
        /// Any value other than EntireSurface makes BuildSnapshot and BuildDirectSourcePlans filter
        /// by the scope polygon.
        /// </summary>
        private enum ScopeMode
        {
            EntireSurface = 0,
            DrawPolygon = 1,
            SelectPolyline = 2,
            Window = 3
        }

        /// <summary>
        /// Holds one vertex's classification from BuildSnapshot. VisibleByBorder is the negation of
        /// HiddenByBorder.
        /// </summary>
        private sealed class VertexSample
        {
            public VertexKey Key;
            public Point3d Point;
            public bool VisibleAtXY;
            public bool VisibleByBorder;
            public bool HiddenByBorder;
            public bool OnBorder;
        }

        /// <summary>
        /// Result of one scan. Topology and Border are the baselines every later write is compared
        /// with, and Candidates holds distinct vertex keys inside the scope. SourceOperationPlans
        /// holds indexes into the operation list as it was during the scan.
        /// </summary>
        private sealed class GhostScanSnapshot
        {
            public string SurfaceName;
            public int SurfaceVertexCount;
            public int RawTriangleCount;
            public int VisibleTriangleCount;
            public int HiddenTriangleCount;
            public int UsedVertexCount;
            public int NoVisibleElevationCount;
            public int NotUsedByVisibleTinCount;
            public int BorderLoopCount;
            public List<string> BorderDiagnostics;
            public int BorderInvisibleVertexCount;
            public int AllGhostCount;
            public int SurfaceOperationCount;
            public int DirectSourcePointCount;
            public int DirectSourceGhostCount;
            public List<string> SourceOperationDiagnostics;
            public List<SourceOperationPlan> SourceOperationPlans;
            public TopologyFingerprint Topology;
            public BorderFingerprint Border;
            public List<VertexKey> Candidates;
        }

        /// <summary>
        /// One operation's removal plan. OperationIndex is its position in surf.Operations,
        /// IsMultiple selects AddTinMultipleVertices over AddTinVertex, and RemoveKeys holds the
        /// quantized hidden points.
        /// </summary>
        private sealed class SourceOperationPlan
        {
            public int OperationIndex;
            public string OperationType;
            public bool IsMultiple;
            public int OriginalPointCount;
            public HashSet<VertexKey> RemoveKeys;
        }

        /// <summary>
        /// Counters for the source cleanup. Deleted counts removed points, while
        /// RewrittenOperations and RemovedOperations count operations re-added with fewer points or
        /// dropped. NoOp fields come from the rewrite probe, and Restore fields from the bulk edge
        /// restore.
        /// </summary>
        private sealed class SourceDeleteSummary
        {
            public int Attempted;
            public int Deleted;
            public int RewrittenOperations;
            public int RemovedOperations;
            public int UnsafeSkipped;
            public int NotProcessed;
            public int AlreadyGone;
            public bool DeepMode;
            public bool TimeLimitReached;
            public bool NoOpRewriteChecked;
            public bool NoOpRewriteSafe;
            public long NoOpTriangleBefore;
            public long NoOpTriangleAfter;
            public long NoOpBorderBefore;
            public long NoOpBorderAfter;
            public bool RestoreAttempted;
            public bool RestorePassed;
            public int RestoreMatched;
            public int RestoreMissingEdgesBefore;
            public int RestoreExtraEdgesBefore;
            public int RestoreDeletedLines;
            public int RestoreDeleteLineFailures;
            public int RestoreAddedLines;
            public int RestoreAddLineFailures;
            public int RestoreEndpointMissing;
            public int RestoreMissingEdgesAfter;
            public int RestoreExtraEdgesAfter;
            public long RestoreTriangleAfter;
            public long RestoreBorderAfter;
            public string RestoreError;
            public bool TopologyPassed;
            public bool RolledBack;
            public TimeSpan Elapsed;
            public string Error;
        }

        /// <summary>
        /// Result of the bulk removal with edge restore. Before and After edge counts bracket the
        /// DeleteLines and AddLine work, and Safe is true only when the final fingerprints matched.
        /// </summary>
        private sealed class SourceTopologyRestoreAttempt
        {
            public bool Safe;
            public int Matched;
            public int Deleted;
            public int RewrittenOperations;
            public int RemovedOperations;
            public int MissingEdgesBefore;
            public int ExtraEdgesBefore;
            public int DeletedLines;
            public int DeleteLineFailures;
            public int AddedLines;
            public int AddLineFailures;
            public int EndpointMissing;
            public int MissingEdgesAfter;
            public int ExtraEdgesAfter;
            public long TriangleAfter;
            public long BorderAfter;
            public string Error;
        }

        /// <summary>
        /// Undirected edge key: the constructor orders the endpoints with VertexKey.CompareTo, so
        /// (p,q) and (q,p) are equal and hash alike.
        /// </summary>
        private struct RestoreEdgeKey : IEquatable<RestoreEdgeKey>
        {
            public VertexKey A;
            public VertexKey B;

            public RestoreEdgeKey(VertexKey a, VertexKey b)
            {
                if (a.CompareTo(b) <= 0)
                {
                    A = a;
                    B = b;
                }
                else
                {
                    A = b;
                    B = a;
                }
            }

            public bool Equals(RestoreEdgeKey other)
            {
                return A.Equals(other.A) && B.Equals(other.B);
            }

            public override bool Equals(object obj)
            {
                return obj is RestoreEdgeKey && Equals((RestoreEdgeKey)obj);
            }

            public override int GetHashCode()
            {
                // Combines the two endpoint hashes by multiply and XOR. Since the endpoints are
                // already ordered, swapping them cannot change the result.
                return A.GetHashCode() * 397 ^ B.GetHashCode();
            }
        }

        /// <summary>
        /// Result of one per-operation attempt. Counters are zeroed when the fingerprint check
        /// fails.
        /// </summary>
        private sealed class SourceDeleteAttempt
        {
            public int Matched;
            public int Deleted;
            public int RewrittenOperations;
            public int RemovedOperations;
            public bool TopologySafe;
            public string Error;
        }

        /// <summary>
        /// Result of the unchanged-rewrite probe: triangle and border edge counts before and after,
        /// and whether both fingerprints matched.
        /// </summary>
        private sealed class SourceRewriteProbe
        {
            public bool Safe;
            public long TriangleBefore;
            public long TriangleAfter;
            public long BorderBefore;
            public long BorderAfter;
            public string Error;
        }

        /// <summary>
        /// NotProcessed counts keys left after the time limit, and AlreadyGone counts keys that
        /// matched no vertex when their batch committed.
        /// </summary>
        private sealed class DeleteSummary
        {
            public int Deleted;
            public int UnsafeSkipped;
            public int NotProcessed;
            public int AlreadyGone;
            public bool TopologyPassed;
            public bool RolledBack;
            public bool TimeLimitReached;
            public TimeSpan Elapsed;
        }

        /// <summary>
        /// Matched counts live vertices found for the keys; Deleted is set only when the attempt
        /// commits.
        /// </summary>
        private sealed class DeleteAttempt
        {
            public int Matched;
            public int Deleted;
            public bool TopologySafe;
        }

        /// <summary>
        /// Depth is set by AnalyzeBorderLoops, and its parity drives every hidden or visible
        /// decision. The vertex counts are for diagnostics only.
        /// </summary>
        private sealed class BorderLoop
        {
            public List<Point2d> Points;
            public string EntityType;
            public bool Closed;
            public double Area;
            public int Depth;

            public int SurfaceVerticesInside;
            public int SurfaceVerticesOnBorder;
        }

        /// <summary>
        /// Keeps the latest progress and opens a modeless dialog only after 700 ms, so short runs
        /// never show a window.
        /// </summary>
        private sealed class GhostProgressSession : IDisposable
        {
            private const int ShowDelayMilliseconds = 700;
            private readonly Stopwatch _watch = Stopwatch.StartNew();
            private GhostProgressForm _form;
            private bool _disposed;
            private int _lastPercent;
            private string _lastStage;
            private string _lastDetail;

            public void Report(int percent, string stage, string detail)
            {
                if (_disposed)
                    return;

                // Values are stored even before the form exists, so the dialog opens showing the
                // latest stage.
                _lastPercent = Math.Max(0, Math.Min(100, percent));
                _lastStage = string.IsNullOrWhiteSpace(stage) ? "Gizli nokta temizliği" : stage;
                _lastDetail = detail ?? string.Empty;

                // The form is created at the first report after the delay. If showing it throws,
                // the session goes on without a window.
                if (_form == null && _watch.ElapsedMilliseconds >= ShowDelayMilliseconds)
                {
                    try
                    {
                        _form = new GhostProgressForm();
                        Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(
                            null, _form, false);
                    }
                    catch
                    {
                        try { if (_form != null) _form.Dispose(); } catch { }
                        _form = null;
                    }
                }

                if (_form != null && !_form.IsDisposed)
                {
                    try { _form.SetProgress(_lastPercent, _lastStage, _lastDetail); }
                    catch { }
                }
            }

            /// <summary>
            /// A second call does nothing because of the _disposed flag, and Report calls after
            /// disposal also do nothing.
            /// </summary>
            public void Dispose()
            {
                if (_disposed)
                    return;
                _disposed = true;

                if (_form != null)
                {
                    try { if (!_form.IsDisposed) _form.Close(); }
                    catch { }
                    try { _form.Dispose(); }
                    catch { }
                    _form = null;
                }

                _watch.Stop();
            }
        }

        /// <summary>
        /// A fixed-size tool window with no title-bar buttons, closed through the session's
        /// Dispose.
        /// </summary>
        private sealed class GhostProgressForm : Form
        {
            private readonly ProgressBar _bar;
            private readonly Label _stage;
            private readonly Label _detail;
            private readonly Label _percent;

            public GhostProgressForm()
            {
                Text = "PELNEVIO - Gizli Nokta Temizliği";
                Width = 470;
                Height = 145;
                FormBorderStyle = FormBorderStyle.FixedToolWindow;
                StartPosition = FormStartPosition.CenterScreen;
                ShowInTaskbar = false;
                MaximizeBox = false;
                MinimizeBox = false;
                ControlBox = false;

                _stage = new Label { Left = 14, Top = 12, Width = 430, Height = 20,
                    AutoEllipsis = true, Font = new Font(SystemFonts.MessageBoxFont, FontStyle.Bold) };
                _detail = new Label { Left = 14, Top = 35, Width = 430, Height = 20,
                    AutoEllipsis = true };
                _bar = new ProgressBar { Left = 14, Top = 65, Width = 382, Height = 22,
                    Minimum = 0, Maximum = 100, Style = ProgressBarStyle.Continuous };
                _percent = new Label { Left = 402, Top = 66, Width = 45, Height = 20,
                    TextAlign = ContentAlignment.MiddleRight };

                Controls.Add(_stage);
                Controls.Add(_detail);
                Controls.Add(_bar);
                Controls.Add(_percent);
            }

            /// <summary>
            /// Repaints each control and the form immediately, so new values appear while the
            /// calling code keeps working on the same thread.
            /// </summary>
            public void SetProgress(int percent, string stage, string detail)
            {
                int clamped = Math.Max(_bar.Minimum, Math.Min(_bar.Maximum, percent));
                _bar.Value = clamped;
                _stage.Text = stage ?? string.Empty;
                _detail.Text = detail ?? string.Empty;
                _percent.Text = clamped + "%";
                _stage.Refresh();
                _detail.Refresh();
                _bar.Refresh();
                _percent.Refresh();
                Refresh();
                Update();
            }
        }

        /// <summary>
        /// Order-independent summary of a set of 2D edges. Each edge is hashed twice, with
        /// different seeds and multipliers, and folded in by XOR and by sum, next to a count. Two
        /// fingerprints are equal when all five numbers match; the edges themselves are not stored.
        /// </summary>
        private struct BorderFingerprint : IEquatable<BorderFingerprint>
        {
            public long EdgeCount;
            public ulong Xor1;
            public ulong Sum1;
            public ulong Xor2;
            public ulong Sum2;

            public void AddEdge(Point2d p1, Point2d p2)
            {
                long x1 = Quantize2d(p1.X);
                long y1 = Quantize2d(p1.Y);
                long x2 = Quantize2d(p2.X);
                long y2 = Quantize2d(p2.Y);

                // Endpoints are ordered by quantized X, then Y, so an edge walked in either
                // direction hashes the same. Example: (5,1)-(2,7) is hashed as (2,7)-(5,1).
                if (x1 > x2 || (x1 == x2 && y1 > y2))
                {
                    long tx = x1; x1 = x2; x2 = tx;
                    long ty = y1; y1 = y2; y2 = ty;
                }

                ulong h1 = 1469598103934665603UL;
                ulong h2 = 7809847782465536322UL;

                h1 = Mix(h1, x1, 1099511628211UL);
                h1 = Mix(h1, y1, 1099511628211UL);
                h1 = Mix(h1, x2, 1099511628211UL);
                h1 = Mix(h1, y2, 1099511628211UL);

                h2 = Mix(h2, x1, 14029467366897019727UL);
                h2 = Mix(h2, y1, 14029467366897019727UL);
                h2 = Mix(h2, x2, 14029467366897019727UL);
                h2 = Mix(h2, y2, 14029467366897019727UL);

                // XOR alone would cancel an edge added twice, but the sums and the count still
                // change.
                EdgeCount++;
                Xor1 ^= h1;
                Sum1 += h1;
                Xor2 ^= h2;
                Sum2 += h2;
            }

            public bool Equals(BorderFingerprint other)
            {
                return EdgeCount == other.EdgeCount &&
                       Xor1 == other.Xor1 &&
                       Sum1 == other.Sum1 &&
                       Xor2 == other.Xor2 &&
                       Sum2 == other.Sum2;
            }

            public override bool Equals(object obj)
            {
                return obj is BorderFingerprint && Equals((BorderFingerprint)obj);
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    int hash = EdgeCount.GetHashCode();
                    hash = (hash * 31) + Xor1.GetHashCode();
                    hash = (hash * 31) + Sum1.GetHashCode();
                    hash = (hash * 31) + Xor2.GetHashCode();
                    hash = (hash * 31) + Sum2.GetHashCode();
                    return hash;
                }
            }

            /// <summary>
            /// Because of checked, a scaled value beyond the long range throws OverflowException
            /// instead of producing a wrapped key.
            /// </summary>
            private static long Quantize2d(double value)
            {
                checked
                {
                    return (long)Math.Round(value * KEY_SCALE, MidpointRounding.AwayFromZero);
                }
            }

            /// <summary>
            /// Folds one coordinate into the running hash: XOR its bits in, then multiply by the
            /// given factor.
            /// </summary>
            private static ulong Mix(ulong hash, long value, ulong prime)
            {
                hash ^= unchecked((ulong)value);
                hash *= prime;
                return hash;
            }
        }

        /// <summary>
        /// Exact-match key built from coordinates scaled by KEY_SCALE and rounded away from zero. Z
        /// is part of the key, so two vertices at the same XY with different elevations are
        /// different keys.
        /// </summary>
        private struct VertexKey : IEquatable<VertexKey>, IComparable<VertexKey>
        {
            public long X;
            public long Y;
            public long Z;

            public static VertexKey From(Point3d p)
            {
                return new VertexKey
                {
                    X = Quantize(p.X),
                    Y = Quantize(p.Y),
                    Z = Quantize(p.Z)
                };
            }

            private static long Quantize(double value)
            {
                checked
                {
                    return (long)Math.Round(value * KEY_SCALE, MidpointRounding.AwayFromZero);
                }
            }

            public bool Equals(VertexKey other)
            {
                return X == other.X && Y == other.Y && Z == other.Z;
            }

            public override bool Equals(object obj)
            {
                return obj is VertexKey && Equals((VertexKey)obj);
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    int hash = 17;
                    hash = (hash * 31) + X.GetHashCode();
                    hash = (hash * 31) + Y.GetHashCode();
                    hash = (hash * 31) + Z.GetHashCode();
                    return hash;
                }
            }

            /// <summary>
            /// Orders keys by X, then Y, then Z; triangle corners and edge endpoints are sorted
            /// with it.
            /// </summary>
            public int CompareTo(VertexKey other)
            {
                int cmp = X.CompareTo(other.X);
                if (cmp != 0) return cmp;

                cmp = Y.CompareTo(other.Y);
                if (cmp != 0) return cmp;

                return Z.CompareTo(other.Z);
            }
        }

        /// <summary>
        /// Uses the same XOR-and-sum scheme as BorderFingerprint, applied to triangles of three 3D
        /// keys. Corners are sorted first, so (a,b,c) and (c,a,b) contribute the same hash.
        /// </summary>
        private struct TopologyFingerprint : IEquatable<TopologyFingerprint>
        {
            public long TriangleCount;
            public ulong Xor1;
            public ulong Sum1;
            public ulong Xor2;
            public ulong Sum2;

            public void AddTriangle(VertexKey a, VertexKey b, VertexKey c)
            {
                Sort3(ref a, ref b, ref c);

                ulong h1 = 1469598103934665603UL;
                h1 = MixVertex(h1, a, 1099511628211UL);
                h1 = MixVertex(h1, b, 1099511628211UL);
                h1 = MixVertex(h1, c, 1099511628211UL);

                ulong h2 = 7809847782465536322UL;
                h2 = MixVertex(h2, a, 14029467366897019727UL);
                h2 = MixVertex(h2, b, 14029467366897019727UL);
                h2 = MixVertex(h2, c, 14029467366897019727UL);

                TriangleCount++;
                Xor1 ^= h1;
                Sum1 += h1;
                Xor2 ^= h2;
                Sum2 += h2;
            }

            public bool Equals(TopologyFingerprint other)
            {
                return TriangleCount == other.TriangleCount &&
                       Xor1 == other.Xor1 &&
                       Sum1 == other.Sum1 &&
                       Xor2 == other.Xor2 &&
                       Sum2 == other.Sum2;
            }

            public override bool Equals(object obj)
            {
                return obj is TopologyFingerprint && Equals((TopologyFingerprint)obj);
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    int hash = TriangleCount.GetHashCode();
                    hash = (hash * 31) + Xor1.GetHashCode();
                    hash = (hash * 31) + Sum1.GetHashCode();
                    hash = (hash * 31) + Xor2.GetHashCode();
                    hash = (hash * 31) + Sum2.GetHashCode();
                    return hash;
                }
            }

            /// <summary>
            /// Three compare-and-swap steps sort any three keys ascending. Example: 3,1,2 becomes
            /// 1,3,2, then 1,2,3, and the last step leaves it unchanged.
            /// </summary>
            private static void Sort3(ref VertexKey a, ref VertexKey b, ref VertexKey c)
            {
                if (a.CompareTo(b) > 0) Swap(ref a, ref b);
                if (b.CompareTo(c) > 0) Swap(ref b, ref c);
                if (a.CompareTo(b) > 0) Swap(ref a, ref b);
            }

            private static void Swap(ref VertexKey a, ref VertexKey b)
            {
                VertexKey t = a;
                a = b;
                b = t;
            }

            /// <summary>
            /// Folds X, Y and Z in turn, each by XOR followed by a multiply, so the same
            /// coordinates in a different order hash differently.
            /// </summary>
            private static ulong MixVertex(ulong hash, VertexKey v, ulong prime)
            {
                hash ^= unchecked((ulong)v.X);
                hash *= prime;
                hash ^= unchecked((ulong)v.Y);
                hash *= prime;
                hash ^= unchecked((ulong)v.Z);
                hash *= prime;
                return hash;
            }
        }
    }
}
