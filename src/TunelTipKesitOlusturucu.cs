/*
 * Turns a user-selected closed outline into a named AutoCAD block whose single closed polyline is
 * expressed relative to a picked axis origin. Run drives the whole flow: it prompts for curves, an
 * origin, a redefinition choice and a replace choice, then builds a list of bulge segments,
 * normalizes it and writes it into the block table inside one transaction. A lone circle is split
 * by CreateCircleSegments and marked TBM. Any other selection goes through
 * BuildBoundaryFromSelection, which uses AddSegmentsFromObject and StitchLoops, and is marked
 * NATM. NormalizeBoundary then makes the outline counterclockwise and starts it at the upper-right
 * point relative to the origin, before CreateLocalPolyline emits the vertices. Failures caught by
 * Run are returned as text in the result's Error rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace _valmeTia
{
    internal static class TunelTipKesitOlusturucu
    {
        /// <summary>
        /// Success is set only after the write transaction commits, so any early return leaves it
        /// false with a message in Error. The prompts run in a fixed order: selection, origin, the
        /// redefinition question when the block exists, then the replace question. Cancelling any
        /// of them stops before anything is written.
        /// </summary>
        internal static TunelTipKesitCreateResult Run(Document doc, Editor ed, string requestedName)
        {
            // The result is filled before any check, so every early return still carries the
            // trimmed name and the Unknown kind.
            var result = new TunelTipKesitCreateResult
            {
                BlockName = (requestedName ?? string.Empty).Trim(),
                Kind = TunelTipKesitKind.Unknown,
                Error = string.Empty
            };

            if (doc == null || doc.Database == null || ed == null)
            {
                result.Error = "Aktif AutoCAD dokümanı bulunamadı.";
                return result;
            }

            if (string.IsNullOrWhiteSpace(result.BlockName))
            {
                result.Error = "Tipkesit adı boş olamaz.";
                return result;
            }

            try
            {
                // An invalid name makes this call throw; its message is passed into Error instead
                // of aborting the command.
                SymbolUtilityServices.ValidateSymbolName(result.BlockName, false);
            }
            catch (System.Exception ex)
            {
                result.Error = "Geçersiz blok adı: " + ex.Message;
                return result;
            }

            var selectionOptions = new PromptSelectionOptions();
            selectionOptions.MessageForAdding = "\nTipkesit kapalı sınırını oluşturan Circle/Arc/Line/Polyline objelerini seçin: ";
            var selection = ed.GetSelection(selectionOptions);
            if (selection.Status != PromptStatus.OK || selection.Value == null || selection.Value.Count == 0)
            {
                result.Error = "Obje seçimi iptal edildi.";
                return result;
            }

            // The original ids are kept so that, when replacement is chosen, the sources can be
            // erased later by id.
            var sourceIds = selection.Value.GetObjectIds();
            result.SourceEntityCount = sourceIds.Length;

            var originOptions = new PromptPointOptions("\nTünel ekseni / tipkesit blok orjin noktasını seçin: ");
            var originResult = ed.GetPoint(originOptions);
            if (originResult.Status != PromptStatus.OK)
            {
                result.Error = "Blok orjin noktası seçimi iptal edildi.";
                return result;
            }

            var axisOrigin = originResult.Value;
            // A short read-only transaction only checks whether the name exists, so the user can
            // be asked before any write. The table is checked again inside the write transaction
            // further down.
            bool blockAlreadyExists = false;
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
                blockAlreadyExists = bt.Has(result.BlockName);
                tr.Commit();
            }

            if (blockAlreadyExists)
            {
                var redefine = new PromptKeywordOptions("\n'" + result.BlockName + "' bloğu zaten var. İçeriği yeniden tanımlansın mı? [Evet/Hayır] <Hayır>: ");
                redefine.AllowNone = true;
                redefine.Keywords.Add("Evet");
                redefine.Keywords.Add("Hayır");
                var redefineResult = ed.GetKeywords(redefine);
                // An empty answer (None) counts as No, matching the <Hayır> default, so
                // redefinition needs an explicit Evet.
                if (redefineResult.Status == PromptStatus.Cancel ||
                    redefineResult.Status == PromptStatus.None ||
                    !string.Equals(redefineResult.StringResult, "Evet", StringComparison.OrdinalIgnoreCase))
                {
                    result.Error = "Mevcut blok değiştirilmedi.";
                    return result;
                }
            }

            var replaceKeyword = new PromptKeywordOptions("\nKaynak objeler oluşturulan blok referansı ile değiştirilsin mi? [Evet/Hayır] <Evet>: ");
            replaceKeyword.AllowNone = true;
            replaceKeyword.Keywords.Add("Evet");
            replaceKeyword.Keywords.Add("Hayır");
            var replaceResult = ed.GetKeywords(replaceKeyword);
            if (replaceResult.Status == PromptStatus.Cancel)
            {
                result.Error = "İşlem iptal edildi.";
                return result;
            }
            // Here an empty answer counts as Yes, matching the <Evet> default; only an explicit
            // Hayır keeps the sources.
            bool replaceSources = replaceResult.Status == PromptStatus.None ||
                                  string.Equals(replaceResult.StringResult, "Evet", StringComparison.OrdinalIgnoreCase);

            try
            {
                // All changes share one locked transaction that commits only at the end. Every
                // early return inside this block disposes the transaction without committing, so
                // the drawing is left unchanged.
                using (doc.LockDocument())
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var sourceEntities = new List<Entity>();
                    Autodesk.AutoCAD.Colors.Color sourceColor = null;
                    foreach (ObjectId id in sourceIds)
                    {
                        // Erased objects and ids that are not entities are skipped silently. A
                        // single entity that is neither a Curve nor a Region aborts the whole
                        // command.
                        var ent = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
                        if (ent == null || ent.IsErased) continue;
                        if (!(ent is Curve) && !(ent is Region))
                        {
                            result.Error = "Seçimde desteklenmeyen obje var: " + (id.ObjectClass != null ? id.ObjectClass.DxfName : id.ToString()) + ". Yalnız Circle/Arc/Line/Polyline ve bunlardan oluşan Region seçin.";
                            return result;
                        }
                        sourceEntities.Add(ent);
                        // Only the first valid entity's color is kept; it is copied to the new
                        // polyline later.
                        if (sourceColor == null)
                        {
                            try { sourceColor = ent.Color; } catch { }
                        }
                    }

                    if (sourceEntities.Count == 0)
                    {
                        result.Error = "Geçerli eğri bulunamadı.";
                        return result;
                    }

                    // Only a selection of exactly one circle takes the TBM path. A circle selected
                    // together with other curves goes through the region path and yields NATM.
                    bool singleCircle = sourceEntities.Count == 1 && sourceEntities[0] is Circle;
                    List<BoundarySegment> boundary;
                    if (singleCircle)
                    {
                        boundary = CreateCircleSegments((Circle)sourceEntities[0]);
                        result.Kind = TunelTipKesitKind.TBM;
                    }
                    else
                    {
                        string regionError;
                        boundary = BuildBoundaryFromSelection(sourceEntities, axisOrigin, out regionError);
                        // A boundary of fewer than two segments cannot form a closed area, so it
                        // is treated as a failure. The helper's own message is preferred when it
                        // gave one.
                        if (boundary == null || boundary.Count < 2)
                        {
                            result.Error = regionError ?? "Kapalı sınır oluşturulamadı.";
                            return result;
                        }
                        result.Kind = TunelTipKesitKind.NATM;
                    }

                    bool foundUpperRight;
                    // The boundary list is reordered in place. foundUpperRight is false only when
                    // no sampled point lies strictly right of and above the origin; the closest
                    // candidate is still used as the start.
                    NormalizeBoundary(boundary, new Autodesk.AutoCAD.Geometry.Point2d(axisOrigin.X, axisOrigin.Y), out foundUpperRight);
                    if (!foundUpperRight)
                    {
                        ed.WriteMessage("\nUYARI: Kapalı sınırda eksene göre tam sağ-üst birleşim vertex'i bulunamadı; en yakın üst-sağ vertex başlangıç yapıldı.\n");
                    }

                    // Vertices are shifted by the picked origin, so the block's base point (0,0)
                    // is the axis origin. A reference inserted at axisOrigin then lands exactly on
                    // the source geometry.
                    var poly = CreateLocalPolyline(boundary, axisOrigin);
                    poly.SetDatabaseDefaults();
                    if (sourceColor != null)
                    {
                        try { poly.Color = sourceColor; } catch { }
                    }
                    poly.Closed = true;

                    // As a check, a clone of the polyline is turned into a Region, so the real
                    // polyline is not consumed. Every temporary region and the clone are disposed.
                    // On failure the unsaved polyline is disposed before returning, because it was
                    // never added to the database.
                    using (var loops = new DBObjectCollection())
                    {
                        loops.Add((Polyline)((RXObject)poly).Clone());
                        using (var regions = Region.CreateFromCurves(loops))
                        {
                            if (regions == null || regions.Count == 0)
                            {
                                result.Error = "Üretilen polyline kapalı Region oluşturamadı. Seçilen eğrilerin uç noktalarını kontrol edin.";
                                poly.Dispose();
                                return result;
                            }
                            foreach (DBObject obj in regions) obj.Dispose();
                        }
                        foreach (DBObject obj in loops) obj.Dispose();
                    }

                    var bt = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
                    ObjectId blockId;
                    BlockTableRecord block;
                    // On redefinition, every existing entity of the block is erased first, and
                    // errors on single entities are ignored. Existing references of the block then
                    // show the new polyline.
                    if (bt.Has(result.BlockName))
                    {
                        blockId = bt[result.BlockName];
                        block = (BlockTableRecord)tr.GetObject(blockId, OpenMode.ForWrite);
                        var oldIds = new List<ObjectId>();
                        foreach (ObjectId oldId in block) oldIds.Add(oldId);
                        foreach (ObjectId oldId in oldIds)
                        {
                            try
                            {
                                DBObject old = tr.GetObject(oldId, OpenMode.ForWrite, false);
                                if (old != null && !old.IsErased) old.Erase();
                            }
                            catch { }
                        }
                    }
                    else
                    {
                        bt.UpgradeOpen();
                        block = new BlockTableRecord();
                        block.Name = result.BlockName;
                        blockId = bt.Add(block);
                        tr.AddNewlyCreatedDBObject(block, true);
                    }

                    // The polyline is appended only after the Region check passed; from here on
                    // the transaction owns it.
                    block.AppendEntity(poly);
                    tr.AddNewlyCreatedDBObject(poly, true);
                    // The kind is saved keyed by block name, passing the same transaction, so it
                    // is written together with the block content.
                    TunelTipKesitMetaStore.SaveKind(doc.Database, tr, result.BlockName, result.Kind);

                    if (replaceSources)
                    {
                        // The reference goes into the current space at the picked origin, with
                        // database defaults and no rotation or scaling set.
                        var space = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite);
                        var br = new BlockReference(axisOrigin, blockId);
                        br.SetDatabaseDefaults();
                        space.AppendEntity(br);
                        tr.AddNewlyCreatedDBObject(br, true);

                        // Sources are erased using the original selection ids, so this also covers
                        // ids that were skipped while reading. Failures on single ids are ignored.
                        foreach (ObjectId id in sourceIds)
                        {
                            try
                            {
                                DBObject ent = tr.GetObject(id, OpenMode.ForWrite, false);
                                if (ent != null && !ent.IsErased) ent.Erase();
                            }
                            catch { }
                        }
                        result.ReplacedSourceObjects = true;
                    }

                    tr.Commit();
                }

                result.Success = true;
                ed.WriteMessage("\nTipkesit bloğu oluşturuldu: " + result.BlockName + " | Tür: " + result.Kind.ToString() + " | Orjin = tünel ekseni | Polyline başlangıcı = sağ üst.\n");
                return result;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                result.Error = "AutoCAD: " + ex.ErrorStatus.ToString() + " - " + ex.Message;
                return result;
            }
            catch (System.Exception ex)
            {
                result.Error = ex.ToString();
                return result;
            }
        }

        /// <summary>
        /// Splits a circle into four counterclockwise quarter arcs that begin at 45°, so the first
        /// vertex is already upper-right of the center. Each bulge is tan(π/8) ≈ 0.4142. For center
        /// (0,0) and radius 10, the first segment runs from (7.071, 7.071) to (−7.071, 7.071). The
        /// circle's normal is not read, and Z is dropped.
        /// </summary>
        private static List<BoundarySegment> CreateCircleSegments(Circle circle)
        {
            var segments = new List<BoundarySegment>();
            Point3d c = circle.Center;
            double r = Math.Abs(circle.Radius);
            const double start = Math.PI / 4.0;
            const double step = Math.PI / 2.0;
            double bulge = Math.Tan(step / 4.0);
            for (int i = 0; i < 4; i++)
            {
                double a0 = start + i * step;
                double a1 = start + (i + 1) * step;
                var p0 = new Autodesk.AutoCAD.Geometry.Point2d(
                    c.X + r * Math.Cos(a0),
                    c.Y + r * Math.Sin(a0));
                var p1 = new Autodesk.AutoCAD.Geometry.Point2d(
                    c.X + r * Math.Cos(a1),
                    c.Y + r * Math.Sin(a1));
                segments.Add(new BoundarySegment(p0, p1, bulge));
            }

            return segments;
        }

        /// <summary>
        /// Copies the curves, explodes regions into their edge curves, and lets
        /// Region.CreateFromCurves find closed areas. It keeps the largest region, explodes that
        /// back into segments, stitches them into loops and returns the loop with the largest
        /// absolute area. It returns null with a message on any failure, and the finally block
        /// disposes every temporary collection and object.
        /// </summary>
        private static List<BoundarySegment> BuildBoundaryFromSelection(IList<Entity> sourceEntities, Point3d axisOrigin, out string error)
        {
            error = string.Empty;
            var curves = new DBObjectCollection();
            DBObjectCollection regions = null;
            try
            {
                foreach (Entity ent in sourceEntities)
                {
                    var region = ent as Region;
                    if (region != null)
                    {
                        var regionParts = new DBObjectCollection();
                        ent.Explode(regionParts);
                        foreach (DBObject db in regionParts)
                        {
                            var c = db as Curve;
                            if (c != null) curves.Add(c); else db.Dispose();
                        }
                        continue;
                    }

                    var curve = ent as Curve;
                    if (curve == null) continue;
                    // Cloning lets the region builder work on copies, while the source entities
                    // stay open read-only and untouched.
                    var cloned = ((RXObject)curve).Clone() as Curve;
                    if (cloned != null) curves.Add(cloned);
                }

                if (curves.Count == 0)
                {
                    error = "Region oluşturacak eğri bulunamadı.";
                    return null;
                }

                regions = Region.CreateFromCurves(curves);
                if (regions == null || regions.Count == 0)
                {
                    error = "Seçilen objeler kapalı alan oluşturmuyor. Yay/çizgi uçlarının çakıştığını kontrol edin.";
                    return null;
                }

                Region outer = null;
                // A region whose area throws counts as area 0. The first region is still taken, so
                // outer is null only when no Region came back.
                double maxArea = double.MinValue;
                foreach (DBObject db in regions)
                {
                    var region = db as Region;
                    if (region == null) continue;
                    double area = 0.0;
                    try { area = Math.Abs(region.Area); } catch { }
                    if (outer == null || area > maxArea)
                    {
                        outer = region;
                        maxArea = area;
                    }
                }

                if (outer == null)
                {
                    error = "Kapalı Region üretildi ancak geçerli dış sınır bulunamadı.";
                    return null;
                }

                var exploded = new DBObjectCollection();
                // The order and direction of the exploded edge curves are not relied on;
                // StitchLoops chains them afterwards.
                outer.Explode(exploded);
                var boundary = new List<BoundarySegment>();
                foreach (DBObject db in exploded)
                {
                    AddSegmentsFromObject(db, boundary);
                    // Only the 2D coordinates and bulge are copied into BoundarySegment, so each
                    // exploded part is disposed right away.
                    db.Dispose();
                }
                if (boundary.Count < 2)
                {
                    error = "Region sınırı Polyline segmentlerine dönüştürülemedi.";
                    return null;
                }

                var loops = StitchLoops(boundary);
                if (loops.Count == 0)
                {
                    error = "Seçilen sınır eğrilerinin uçları bir kapalı zincir oluşturmadı.";
                    return null;
                }

                // When stitching yields several loops, for example an outer edge plus holes, the
                // one with the largest absolute area is taken as the outline.
                return loops.OrderByDescending(x => Math.Abs(SignedArea(x))).First();
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                error = "Region oluşturma hatası: " + ex.ErrorStatus.ToString() + " - " + ex.Message;
                return null;
            }
            catch (System.Exception ex)
            {
                error = "Tipkesit sınırı oluşturulamadı: " + ex.Message;
                return null;
            }
            finally
            {
                if (regions != null)
                {
                    foreach (DBObject obj in regions) { try { obj.Dispose(); } catch { } }
                    regions.Dispose();
                }
                foreach (DBObject obj in curves) { try { obj.Dispose(); } catch { } }
                curves.Dispose();
            }
        }

        /// <summary>
        /// Appends flat segments for lines, arcs, circles and lightweight polylines, dropping Z.
        /// Any other entity is exploded and its parts are handled recursively. Types that explode
        /// to nothing, or throw, add nothing.
        /// </summary>
        private static void AddSegmentsFromObject(DBObject dbo, List<BoundarySegment> segments)
        {
            if (dbo == null || segments == null) return;

            var line = dbo as Line;
            if (line != null)
            {
                segments.Add(new BoundarySegment(To2d(line.StartPoint), To2d(line.EndPoint), 0.0));
                return;
            }

            var arc = dbo as Arc;
            if (arc != null)
            {
                // The sweep is brought into the range (0, 2π]. For example, start 350° and end 10°
                // give −340°, plus 360° is 20°, so the bulge is tan(5°) ≈ 0.0875.
                double sweep = arc.EndAngle - arc.StartAngle;
                while (sweep <= 0) sweep += Math.PI * 2.0;
                while (sweep > Math.PI * 2.0) sweep -= Math.PI * 2.0;
                double bulge = Math.Tan(sweep / 4.0);
                // With a negative normal the arc runs clockwise when seen from +Z, so the bulge
                // sign flips to keep the 2D direction right.
                if (arc.Normal.Z < 0) bulge = -bulge;
                segments.Add(new BoundarySegment(To2d(arc.StartPoint), To2d(arc.EndPoint), bulge));
                return;
            }

            var circle = dbo as Circle;
            if (circle != null)
            {
                segments.AddRange(CreateCircleSegments(circle));
                return;
            }

            var poly = dbo as Polyline;
            if (poly != null)
            {
                int count = poly.NumberOfVertices;
                // An open polyline with n vertices gives n−1 segments; a closed one adds the
                // wrap-around segment through the modulo. With zero vertices, desired is 0, so the
                // modulo never runs.
                int desired = poly.Closed ? count : Math.Max(0, count - 1);
                for (int i = 0; i < desired; i++)
                {
                    int j = (i + 1) % count;
                    var p1 = poly.GetPoint2dAt(i);
                    var p2 = poly.GetPoint2dAt(j);
                    segments.Add(new BoundarySegment(p1, p2, poly.GetBulgeAt(i)));
                }
                return;
            }

            var entity = dbo as Entity;
            if (entity != null)
            {
                var exploded = new DBObjectCollection();
                try
                {
                    entity.Explode(exploded);
                    if (exploded.Count > 0)
                    {
                        foreach (DBObject child in exploded)
                        {
                            AddSegmentsFromObject(child, segments);
                            child.Dispose();
                        }
                    }
                }
                catch { }
                finally
                {
                    if (exploded != null) exploded.Dispose();
                }
            }
        }

        /// <summary>
        /// Greedily chains segments into closed loops, reversing a segment when its end, not its
        /// start, touches the chain. Segments are copied so the caller's list is unchanged. The
        /// tolerance scales with the bounding-box diagonal: a diagonal of 10000 gives max(1e-5,
        /// 0.01) = 0.01.
        /// </summary>
        private static List<List<BoundarySegment>> StitchLoops(List<BoundarySegment> source)
        {
            var remaining = source.Select(x => new BoundarySegment(x.Start, x.End, x.Bulge)).ToList();
            var loops = new List<List<BoundarySegment>>();
            if (remaining.Count == 0) return loops;

            double minX = remaining.Min(x => Math.Min(x.Start.X, x.End.X));
            double maxX = remaining.Max(x => Math.Max(x.Start.X, x.End.X));
            double minY = remaining.Min(x => Math.Min(x.Start.Y, x.End.Y));
            double maxY = remaining.Max(x => Math.Max(x.Start.Y, x.End.Y));
            double diag = Math.Sqrt((maxX - minX) * (maxX - minX) + (maxY - minY) * (maxY - minY));
            double tol = Math.Max(1e-5, diag * 1e-6);

            while (remaining.Count > 0)
            {
                var loop = new List<BoundarySegment>();
                var first = remaining[0];
                remaining.RemoveAt(0);
                loop.Add(first);
                var start = first.Start;
                var current = first.End;
                // The guard caps the steps per loop, so a chain of points that stay within
                // tolerance cannot spin forever.
                int guard = source.Count + 5;
                while (guard-- > 0 && Distance(current, start) > tol)
                {
                    int bestIndex = -1;
                    bool bestReverse = false;
                    double bestDistance = double.MaxValue;
                    // The nearest endpoint within tolerance wins. On an exact tie the start is
                    // kept, because the end check needs a strictly smaller distance.
                    for (int i = 0; i < remaining.Count; i++)
                    {
                        double ds = Distance(current, remaining[i].Start);
                        if (ds < bestDistance && ds <= tol)
                        {
                            bestDistance = ds;
                            bestIndex = i;
                            bestReverse = false;
                        }
                        double de = Distance(current, remaining[i].End);
                        if (de < bestDistance && de <= tol)
                        {
                            bestDistance = de;
                            bestIndex = i;
                            bestReverse = true;
                        }
                    }

                    // With no continuation the chain stays open. Its segments are already removed,
                    // so they are dropped and never retried in another loop.
                    if (bestIndex < 0)
                    {
                        break;
                    }

                    var next = remaining[bestIndex];
                    remaining.RemoveAt(bestIndex);
                    if (bestReverse) next = next.Reverse();
                    loop.Add(next);
                    current = next.End;
                }

                // Only chains of at least two segments whose last end meets the first start within
                // tolerance count as loops.
                if (loop.Count >= 2 && Distance(loop[loop.Count - 1].End, loop[0].Start) <= tol)
                    loops.Add(loop);
            }

            return loops;
        }

        /// <summary>
        /// Makes the outline counterclockwise by reversing both the order and each segment when the
        /// signed area is negative. It then picks the sampled point with the highest upper-right
        /// score and makes the list start there. Each axis offset is divided by the largest
        /// absolute offset seen, using 9 samples per segment, so x and y fall within [−1, 1]. The
        /// score is x + y + 0.35·min(x, y), plus 1000 when both are positive. For example, (1, 0.5)
        /// scores 1.5 + 0.175 + 1000.
        /// </summary>
        private static void NormalizeBoundary(List<BoundarySegment> segments, Autodesk.AutoCAD.Geometry.Point2d origin, out bool foundUpperRight)
        {
            foundUpperRight = false;
            if (segments == null || segments.Count == 0) return;
            if (SignedArea(segments) < 0.0)
            {
                var reversed = new List<BoundarySegment>();
                for (int i = segments.Count - 1; i >= 0; i--) reversed.Add(segments[i].Reverse());
                segments.Clear();
                segments.AddRange(reversed);
            }

            double scaleX = 1e-9;
            double scaleY = 1e-9;
            foreach (var s in segments)
            {
                for (int k = 0; k <= 8; k++)
                {
                    var p = PointOnBulge(s, k / 8.0);
                    scaleX = Math.Max(scaleX, Math.Abs(p.X - origin.X));
                    scaleY = Math.Max(scaleY, Math.Abs(p.Y - origin.Y));
                }
            }

            int bestSegment = 0;
            double bestFraction = 0.0;
            double best = double.MinValue;
            bool found = false;
            for (int i = 0; i < segments.Count; i++)
            {
                // Each segment is sampled at fractions 0 to 23/24. Its own end point is covered as
                // fraction 0 of the next segment. On equal scores the earlier sample is kept.
                for (int k = 0; k < 24; k++)
                {
                    double fraction = k / 24.0;
                    var p = PointOnBulge(segments[i], fraction);
                    double x = (p.X - origin.X) / scaleX;
                    double y = (p.Y - origin.Y) / scaleY;
                    bool upperRight = x > 1e-8 && y > 1e-8;
                    double score = x + y + Math.Min(x, y) * 0.35;
                    if (upperRight) score += 1000.0;
                    if (score > best)
                    {
                        best = score;
                        bestSegment = i;
                        bestFraction = fraction;
                        found = upperRight;
                    }
                }
            }

            foundUpperRight = found;
            // When the best point is a segment's start, rotating the list is enough and no segment
            // needs splitting.
            if (bestFraction <= 1e-9)
            {
                if (bestSegment > 0)
                {
                    var rotated = new List<BoundarySegment>();
                    for (int i = 0; i < segments.Count; i++) rotated.Add(segments[(bestSegment + i) % segments.Count]);
                    segments.Clear();
                    segments.AddRange(rotated);
                }
                return;
            }

            var split = segments[bestSegment];
            var mid = PointOnBulge(split, bestFraction);
            // Splitting an arc at a fraction f gives sub-arcs with bulges tan(sweep·f/4) and
            // tan(sweep·(1−f)/4). A half circle (bulge 1, sweep π) split at 0.5 gives two bulges
            // of tan(π/8) ≈ 0.414.
            double sweep = 4.0 * Math.Atan(split.Bulge);
            double bulge1 = Math.Abs(split.Bulge) < 1e-14 ? 0.0 : Math.Tan(sweep * bestFraction / 4.0);
            double bulge2 = Math.Abs(split.Bulge) < 1e-14 ? 0.0 : Math.Tan(sweep * (1.0 - bestFraction) / 4.0);
            var first = new BoundarySegment(split.Start, mid, bulge1);
            var second = new BoundarySegment(mid, split.End, bulge2);

            // The second half leads and the first half closes the list, so the chosen point
            // becomes both the first vertex and the loop's end.
            var rotatedSegments = new List<BoundarySegment>();
            rotatedSegments.Add(second);
            for (int i = bestSegment + 1; i < segments.Count; i++) rotatedSegments.Add(segments[i]);
            for (int i = 0; i < bestSegment; i++) rotatedSegments.Add(segments[i]);
            rotatedSegments.Add(first);
            segments.Clear();
            segments.AddRange(rotatedSegments);
        }

        /// <summary>
        /// Emits one vertex per segment, at that segment's start and with its bulge. Each end is
        /// implied by the next vertex, and Closed supplies the last one. This relies on the list
        /// being stitched end to start.
        /// </summary>
        private static Polyline CreateLocalPolyline(IList<BoundarySegment> segments, Point3d origin)
        {
            var poly = new Polyline();
            poly.SetDatabaseDefaults();
            for (int i = 0; i < segments.Count; i++)
            {
                var p = segments[i].Start;
                poly.AddVertexAt(
                    i,
                    new Autodesk.AutoCAD.Geometry.Point2d(p.X - origin.X, p.Y - origin.Y),
                    segments[i].Bulge,
                    0.0,
                    0.0);
            }
            poly.Elevation = 0.0;
            poly.Closed = true;
            return poly;
        }

        /// <summary>
        /// Shoelace area over segment starts, plus the midpoint of each arc, is an approximation
        /// that is good enough to tell direction: positive means counterclockwise. The square
        /// (0,0), (1,0), (1,1), (0,1) sums to 2, so the result is 1.
        /// </summary>
        private static double SignedArea(IList<BoundarySegment> segments)
        {
            if (segments == null || segments.Count < 2) return 0.0;
            var sample = new List<Autodesk.AutoCAD.Geometry.Point2d>();
            foreach (var s in segments)
            {
                sample.Add(s.Start);
                if (Math.Abs(s.Bulge) > 1e-12) sample.Add(PointOnBulge(s, 0.5));
            }

            double a = 0.0;
            for (int i = 0; i < sample.Count; i++)
            {
                var p0 = sample[i];
                var p1 = sample[(i + 1) % sample.Count];
                a += p0.X * p1.Y - p1.X * p0.Y;
            }
            return a * 0.5;
        }

        /// <summary>
        /// Finds the point at a fraction of the arc's sweep, not its chord. The sweep is
        /// 4·atan(bulge), and the signed radius offsets the center along the chord's left normal.
        /// The real radius is then measured from the start point. For (0,0)→(2,0) with bulge 1:
        /// sweep π, center (1,0), start angle π, so fraction 0.5 gives (1, −1).
        /// </summary>
        private static Autodesk.AutoCAD.Geometry.Point2d PointOnBulge(BoundarySegment s, double fraction)
        {
            fraction = Math.Max(0.0, Math.Min(1.0, fraction));
            if (Math.Abs(s.Bulge) < 1e-12)
                return new Autodesk.AutoCAD.Geometry.Point2d(
                    s.Start.X + (s.End.X - s.Start.X) * fraction,
                    s.Start.Y + (s.End.Y - s.Start.Y) * fraction);

            double dx = s.End.X - s.Start.X;
            double dy = s.End.Y - s.Start.Y;
            double chord = Math.Sqrt(dx * dx + dy * dy);
            // A zero-length chord has no defined center, so the start point is returned.
            if (chord < 1e-12) return s.Start;

            double sweep = 4.0 * Math.Atan(s.Bulge);
            double radius = chord / (2.0 * Math.Tan(sweep / 2.0));
            double mx = (s.Start.X + s.End.X) * 0.5;
            double my = (s.Start.Y + s.End.Y) * 0.5;
            double nx = -dy / chord;
            double ny = dx / chord;
            double centerX = mx + nx * radius;
            double centerY = my + ny * radius;
            double startAngle = Math.Atan2(s.Start.Y - centerY, s.Start.X - centerX);
            double arcRadius = Math.Sqrt((s.Start.X - centerX) * (s.Start.X - centerX) + (s.Start.Y - centerY) * (s.Start.Y - centerY));
            double angle = startAngle + sweep * fraction;
            return new Autodesk.AutoCAD.Geometry.Point2d(
                centerX + arcRadius * Math.Cos(angle),
                centerY + arcRadius * Math.Sin(angle));
        }

        private static Autodesk.AutoCAD.Geometry.Point2d To2d(Point3d p)
        {
            return new Autodesk.AutoCAD.Geometry.Point2d(p.X, p.Y);
        }

        private static double Distance(Autodesk.AutoCAD.Geometry.Point2d a, Autodesk.AutoCAD.Geometry.Point2d b)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Holds one polyline-style piece: a bulge of 0 is straight, and otherwise the bulge is
        /// tan(sweep/4), positive for counterclockwise. Reverse swaps the ends and negates the
        /// bulge, so it traces the same arc backwards.
        /// </summary>
        private sealed class BoundarySegment
        {
            internal Autodesk.AutoCAD.Geometry.Point2d Start;
            internal Autodesk.AutoCAD.Geometry.Point2d End;
            internal double Bulge;

            internal BoundarySegment(Autodesk.AutoCAD.Geometry.Point2d start, Autodesk.AutoCAD.Geometry.Point2d end, double bulge)
            {
                Start = start;
                End = end;
                Bulge = bulge;
            }

            internal BoundarySegment Reverse()
            {
                return new BoundarySegment(End, Start, -Bulge);
            }
        }
    }
}
