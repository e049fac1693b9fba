/*
 * Draws fillet target polylines at corners where straight segments of the user's selected
 * lightweight polylines meet. Straight segments become EdgePiece objects, and PairOppositeEdges
 * gives each one its nearest parallel piece of another polyline. The main loop checks every pair
 * of pieces for a shared end point and skips nearly straight or overlapping corners and corners
 * lacking opposites. It reuses a target already recorded under the same corner key; otherwise it
 * sizes and draws the fillet. Targets are recognised only through their 1E1_KAVSAK_TARGET XData,
 * which ReadExistingTargets reads back so a rerun does not duplicate them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace _valmeTia
{
    /// <summary>
    /// Missing junction fillets: the selected road-edge polylines are cut into straight pieces, each piece is
    /// paired with its opposite edge (parallel, within the maximum road width), and where two pieces of
    /// different roads meet at a sharp corner a target polyline is drawn: the edge extension, the fillet arc
    /// (narrow radius up to the split angle, wide radius above it, shrunk to fit when allowed) and the other
    /// edge's extension, counter-clockwise, on the target layer with the 1E1_KAVSAK_TARGET XData.
    /// </summary>
    internal sealed class AutomaticIntersectionFilletService
    {
        private const string TargetRegAppName = "1E1_KAVSAK_TARGET";
        /// <summary>
        /// A distance in drawing units, used for corner matching, minimum piece length and minimum
        /// road width.
        /// </summary>
        private const double Tolerance = 0.01;
        private readonly Document _document;

        public AutomaticIntersectionFilletService(Document document)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
        }

        /// <summary>
        /// One straight segment of a selected polyline; Handle is the polyline's handle, so all
        /// pieces of one polyline share it.
        /// </summary>
        private sealed class EdgePiece
        {
            public string Handle;
            public Point2d Start, End;
            /// <summary>
            /// Set by PairOppositeEdges; stays null when no facing piece lies within the maximum
            /// road width.
            /// </summary>
            public EdgePiece Opposite;
            public Vector2d Direction => (End - Start).GetNormal();
            public double Length => Start.GetDistanceTo(End);
        }

        public AutomaticFilletCreationResult CreateFromUserSelection(AutomaticFilletOptions options)
        {
            var result = new AutomaticFilletCreationResult();
            var selectionOptions = new PromptSelectionOptions { MessageForAdding = "\nKavşaktaki yol sınırı polylinelerini seçiniz: ", AllowDuplicates = false };
            var filter = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "LWPOLYLINE") });
            PromptSelectionResult selection = _document.Editor.GetSelection(selectionOptions, filter);
            if (selection.Status != PromptStatus.OK) { result.AddMessage("Seçim iptal edildi."); return result; }

            Database db = _document.Database;
            using (_document.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var pieces = new List<EdgePiece>();
                foreach (ObjectId id in selection.Value.GetObjectIds())
                {
                    var pl = tr.GetObject(id, OpenMode.ForRead) as Polyline;
                    // Polylines already on the output layer are skipped, so earlier targets are
                    // not read as road edges.
                    if (pl == null || string.Equals(pl.Layer, options.OutputLayerName, StringComparison.OrdinalIgnoreCase)) continue;
                    // A closed polyline also has the segment from its last vertex back to the
                    // first, which the modulo on the end index reaches.
                    int segments = pl.Closed ? pl.NumberOfVertices : pl.NumberOfVertices - 1;
                    for (int i = 0; i < segments; i++)
                    {
                        // Arc segments are skipped; only straight segments form corners here.
                        if (Math.Abs(pl.GetBulgeAt(i)) > 1e-9) continue;
                        var piece = new EdgePiece { Handle = pl.Handle.ToString(), Start = pl.GetPoint2dAt(i), End = pl.GetPoint2dAt((i + 1) % pl.NumberOfVertices) };
                        // Pieces 0.01 long or shorter are dropped, since a near-zero segment has
                        // no usable direction.
                        if (piece.Length > Tolerance) pieces.Add(piece);
                    }
                }
                result.StraightEdgeCount = pieces.Count;
                PairOppositeEdges(pieces, options, result);

                Dictionary<string, ObjectId> existing = ReadExistingTargets(tr, db, options.OutputLayerName);
                ObjectId layerId = EnsureLayer(tr, db, options.OutputLayerName, options.OutputLayerColorIndex);
                var space = (BlockTableRecord)tr.GetObject(((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                // Converts degrees to radians: a 2° tolerance gives about 0.0349.
                double parallel = options.ParallelDirectionToleranceDegrees * Math.PI / 180.0;

                // Each unordered pair is tried once, so n pieces give n(n−1)/2 checks. Consecutive
                // pieces of one polyline are also paired, so its own vertices can be corners.
                for (int i = 0; i < pieces.Count; i++)
                    for (int j = i + 1; j < pieces.Count; j++)
                    {
                        EdgePiece a = pieces[i], b = pieces[j];
                        if (!TryGetCorner(a, b, out Point2d corner, out Vector2d u, out Vector2d v)) continue;
                        // theta is the angle between the two edges at the corner: 90° for a square
                        // corner and near 180° for a straight run.
                        double theta = u.GetAngleTo(v);
                        // Pieces lying on top of each other (theta near 0) or running straight on
                        // (theta near 180°) have no corner to fillet.
                        if (theta < parallel || Math.PI - theta < parallel) continue;
                        // Both edges need an opposite edge, and the first edge's opposite must not
                        // be the second edge.
                        if (a.Opposite == null || b.Opposite == null || a.Opposite == b)
                        {
                            result.SkippedCount++;
                            result.AddMessage("Karşı kenarı bulunamayan köşe: " + a.Handle + " / " + b.Handle);
                            continue;
                        }
                        // Counter-clockwise: the arc turns left from the start edge to the end edge.
                        if (u.X * v.Y - u.Y * v.X > 0)
                        {
                            var t = a; a = b; b = t;
                            var w = u; u = v; v = w;
                            result.CounterClockwiseNormalizedCount++;
                        }
                        // Sorting the two handles gives the same key whichever piece came first,
                        // and the corner is rounded to three decimals, e.g.
                        // "1A|2F|105.250,40.000".
                        string cornerKey = string.Compare(a.Handle, b.Handle, StringComparison.OrdinalIgnoreCase) <= 0
                            ? a.Handle + "|" + b.Handle + "|" + FormatPoint(corner) : b.Handle + "|" + a.Handle + "|" + FormatPoint(corner);
                        // A target with this key, already in the drawing or created earlier in
                        // this run, is reported instead of being drawn again.
                        if (existing.TryGetValue(cornerKey, out ObjectId existingId)) { result.ExistingCount++; result.AddTarget(existingId); continue; }

                        // The split is compared in degrees and is inclusive: with a 60° split, a
                        // 60° corner gets the narrow radius.
                        double radius = theta * 180.0 / Math.PI <= options.AngleSplitDegrees ? options.NarrowAngleRadius : options.WideAngleRadius;
                        // The distance from the corner to each tangent point: theta 90° and radius
                        // 10 give 10 / tan 45° = 10, and sharper corners need longer tangents.
                        double tangent = radius / Math.Tan(theta / 2.0);
                        // LengthFrom takes the farther end's distance, which is the piece length
                        // because one end is the corner.
                        double available = Math.Min(LengthFrom(a, corner), LengthFrom(b, corner));
                        if (tangent > available)
                        {
                            if (!options.ReduceRadiusToFit)
                            {
                                result.SkippedCount++;
                                result.AddMessage("Yarıçap sığmıyor: " + cornerKey);
                                continue;
                            }
                            // The tangent is clamped to the shorter piece and the radius derived
                            // back: 90°, radius 10 and 6 available give tangent 6 and radius 6.
                            tangent = available;
                            radius = tangent * Math.Tan(theta / 2.0);
                            result.ReducedRadiusCount++;
                        }

                        // A failure at one corner is counted and reported while the remaining
                        // corners are still processed.
                        try
                        {
                            Point2d startTangent = corner + u * tangent, endTangent = corner + v * tangent;
                            var target = new Polyline();
                            // The first vertex lies ExtensionLength beyond the tangent point along
                            // the first edge, so the polyline runs in toward the corner, arcs,
                            // then runs out along the second edge.
                            target.AddVertexAt(0, startTangent + u * options.ExtensionLength, 0, 0, 0);
                            // Bulge is the tangent of a quarter of the arc's sweep. The fillet
                            // sweeps 180° minus theta, so a 90° corner gives tan 22.5° ≈ 0.414,
                            // positive for a counter-clockwise arc.
                            target.AddVertexAt(1, startTangent, Math.Tan((Math.PI - theta) / 4.0), 0, 0);
                            target.AddVertexAt(2, endTangent, 0, 0, 0);
                            target.AddVertexAt(3, endTangent + v * options.ExtensionLength, 0, 0, 0);
                            target.LayerId = layerId;
                            ObjectId targetId = space.AppendEntity(target);
                            tr.AddNewlyCreatedDBObject(target, true);
                            // Called after AppendEntity because WriteTargetXData reads the
                            // target's Database, which is null until the entity is added.
                            WriteTargetXData(target, cornerKey, a.Handle, b.Handle, a.Opposite.Handle, b.Opposite.Handle, radius, theta * 180.0 / Math.PI, options.ExtensionLength, "AUTOMATIC_FILLET");
                            // Recording the new key stops another pair of pieces meeting at the
                            // same corner from drawing a duplicate.
                            existing[cornerKey] = targetId;
                            result.CreatedCount++;
                            result.AddTarget(targetId);
                        }
                        catch (System.Exception ex)
                        {
                            result.FailedCount++;
                            result.AddMessage(cornerKey + ": " + ex.Message);
                        }
                    }
                tr.Commit();
            }
            return result;
        }

        /// <summary>Each piece's opposite edge: the nearest parallel piece of another polyline that faces it within the road width.</summary>
        private static void PairOppositeEdges(List<EdgePiece> pieces, AutomaticFilletOptions options, AutomaticFilletCreationResult result)
        {
            double parallel = options.ParallelDirectionToleranceDegrees * Math.PI / 180.0;
            foreach (EdgePiece piece in pieces)
            {
                double best = double.MaxValue;
                foreach (EdgePiece other in pieces)
                {
                    // Pieces of the same polyline are never opposites.
                    if (other == piece || other.Handle == piece.Handle) continue;
                    double angle = piece.Direction.GetAngleTo(other.Direction);
                    // Only pieces parallel or anti-parallel within the tolerance are candidates.
                    if (angle > parallel && Math.PI - angle > parallel) continue;
                    Vector2d d = piece.Direction;
                    Point2d mid = other.Start + (other.End - other.Start) * 0.5;
                    double along = (mid - piece.Start).DotProduct(d);
                    // The other piece's midpoint is measured in this piece's frame: along is its
                    // distance along the direction from Start, and width is its perpendicular
                    // distance.
                    double width = Math.Abs((mid - piece.Start).DotProduct(new Vector2d(-d.Y, d.X)));
                    if (width < Tolerance || width > options.MaximumRoadWidth) continue;
                    double otherHalf = other.Length / 2.0;
                    // The other piece's span, its midpoint ± half its length, must overlap 0 to
                    // piece.Length. For a 50-long piece, a 30-long piece at along 60 spans 45 to
                    // 75 and is kept.
                    if (along + otherHalf < 0 || along - otherHalf > piece.Length) continue;
                    // The nearest candidate wins, and the pairing does not have to be mutual.
                    if (width < best) { best = width; piece.Opposite = other; }
                }
            }
            // Mutual pairs are counted once, from the piece whose handle sorts first.
            result.RoadPairCount = pieces.Count(p => p.Opposite != null && p.Opposite.Opposite == p && string.CompareOrdinal(p.Handle, p.Opposite.Handle) < 0);
        }

        /// <summary>Two pieces meet at a corner when an end of each lies on the same point.</summary>
        private static bool TryGetCorner(EdgePiece a, EdgePiece b, out Point2d corner, out Vector2d u, out Vector2d v)
        {
            // The first pair of ends within 0.01 of each other gives the corner, taken at a's end
            // point.
            foreach (Point2d pa in new[] { a.Start, a.End })
                foreach (Point2d pb in new[] { b.Start, b.End })
                    if (pa.GetDistanceTo(pb) <= Tolerance)
                    {
                        corner = pa;
                        // Each direction runs from the corner to the piece's other end, so u and v
                        // both point away from the corner.
                        u = ((pa == a.Start ? a.End : a.Start) - pa).GetNormal();
                        v = ((pb == b.Start ? b.End : b.Start) - pb).GetNormal();
                        return true;
                    }
            // No shared end: the outputs are zero values and the caller skips the pair.
            corner = Point2d.Origin; u = v = new Vector2d();
            return false;
        }

        private static double LengthFrom(EdgePiece piece, Point2d corner) => Math.Max(piece.Start.GetDistanceTo(corner), piece.End.GetDistanceTo(corner));

        /// <summary>
        /// Uses three decimals and a dot separator, so corner keys do not depend on the system
        /// culture.
        /// </summary>
        private static string FormatPoint(Point2d p) => p.X.ToString("F3", CultureInfo.InvariantCulture) + "," + p.Y.ToString("F3", CultureInfo.InvariantCulture);

        private static Dictionary<string, ObjectId> ReadExistingTargets(Transaction tr, Database db, string layerName)
        {
            var found = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
            var space = (BlockTableRecord)tr.GetObject(((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace], OpenMode.ForRead);
            foreach (ObjectId id in space)
            {
                if (!(tr.GetObject(id, OpenMode.ForRead) is Polyline pl) || !string.Equals(pl.Layer, layerName, StringComparison.OrdinalIgnoreCase)) continue;
                // Only polylines on the output layer with a non-blank CORNER_KEY count; if a key
                // repeats, the last polyline seen wins.
                if (ReadTargetXData(pl).TryGetValue("CORNER_KEY", out string key) && !string.IsNullOrWhiteSpace(key)) found[key] = id;
            }
            return found;
        }

        private static ObjectId EnsureLayer(Transaction tr, Database db, string name, short colorIndex)
        {
            var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            // An existing layer keeps its own colour; the colour index applies only to a newly
            // created layer.
            if (layers.Has(name)) return layers[name];
            layers.UpgradeOpen();
            var record = new LayerTableRecord { Name = name, Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, colorIndex) };
            ObjectId id = layers.Add(record);
            tr.AddNewlyCreatedDBObject(record, true);
            return id;
        }

        /// <summary>The KEY=value strings of a target polyline's 1E1_KAVSAK_TARGET XData; keys ignore case, empty when absent.</summary>
        public static Dictionary<string, string> ReadTargetXData(Polyline polyline)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            ResultBuffer rb = polyline?.GetXDataForApplication(TargetRegAppName);
            if (rb == null) return values;
            using (rb)
                foreach (TypedValue tv in rb)
                {
                    if (tv.TypeCode != (int)DxfCode.ExtendedDataAsciiString || !(tv.Value is string item)) continue;
                    int eq = item.IndexOf('=');
                    // Items with no '=' or starting with '=' are ignored. The value is everything
                    // after the first '=', so it may contain further '=' characters.
                    if (eq > 0) values[item.Substring(0, eq)] = item.Substring(eq + 1);
                }
            return values;
        }

        public static void WriteTargetXData(Polyline target, string cornerKey, string startEdgeHandle, string endEdgeHandle, string startOppositeEdgeHandle, string endOppositeEdgeHandle, double radius, double cornerAngle, double extensionLength, string targetType)
        {
            Database db = target.Database;
            var regApps = (RegAppTable)db.RegAppTableId.GetObject(OpenMode.ForRead);
            // The application name must be registered before XData can use it.
            if (!regApps.Has(TargetRegAppName))
            {
                regApps.UpgradeOpen();
                var record = new RegAppTableRecord { Name = TargetRegAppName };
                regApps.Add(record);
                db.TransactionManager.AddNewlyCreatedDBObject(record, true);
            }
            Func<string, string, TypedValue> text = (key, value) => new TypedValue((int)DxfCode.ExtendedDataAsciiString, key + "=" + (value ?? string.Empty));
            // The "R" format round-trips the double with a dot separator, so the stored number
            // reads back exactly.
            Func<double, string> number = value => value.ToString("R", CultureInfo.InvariantCulture);
            // The buffer starts with the application name, and each value is a KEY=value string in
            // the form ReadTargetXData parses.
            target.XData = new ResultBuffer(
                new TypedValue((int)DxfCode.ExtendedDataRegAppName, TargetRegAppName),
                text("CORNER_KEY", cornerKey),
                text("START_EDGE_HANDLE", startEdgeHandle),
                text("END_EDGE_HANDLE", endEdgeHandle),
                text("START_OPPOSITE_EDGE_HANDLE", startOppositeEdgeHandle),
                text("END_OPPOSITE_EDGE_HANDLE", endOppositeEdgeHandle),
                text("RADIUS", number(radius)),
                text("CORNER_ANGLE", number(cornerAngle)),
                text("EXTENSION_LENGTH", number(extensionLength)),
                text("TARGET_TYPE", targetType));
        }
    }
}
