/*
 * Builds new target polylines from open LWPOLYLINE junction curves that the user picks. Each curve
 * is copied, its two ends are snapped onto neighbouring road-edge curves, and a piece of each edge
 * ExtensionLength long is joined on. CreateFromUserSelection runs everything under one document
 * lock and one transaction. It registers the xdata application name, prepares the output layer,
 * collects candidate edges from model space, sorts each picked polyline into skipped, straight
 * edge or junction curve, and builds a target for each junction curve. FindBestEdgeMatch scores
 * nearby edges at an endpoint by distance and tangent alignment, and both the sorting step and the
 * building step use it. Each finished target is turned counter-clockwise and tagged with xdata,
 * and failures are collected per source rather than aborting the transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace _valmeTia
{
    internal sealed class IntersectionTargetPolylineService
    {
        /// <summary>
        /// Shared tolerance for lengths, derivative magnitudes, bulges and angle sums; the
        /// elevation check and the split-part endpoint match use their own fixed tolerances
        /// instead.
        /// </summary>
        private const double GeometryTolerance = 1e-05;
        private readonly Document _document;
        private readonly Database _database;
        private readonly Editor _editor;
        /// <summary>
        /// Takes the database and editor from the document once; all later calls go through these
        /// cached references.
        /// </summary>
        public IntersectionTargetPolylineService(Document document)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));

            _document = document;
            _database = document.Database;
            _editor = document.Editor;
        }
        public IntersectionTargetCreationResult CreateFromUserSelection(
            IntersectionTargetOptions options)
        {
            // Options are checked before the prompt, so a bad options object throws without any
            // user interaction.
            ValidateOptions(options);

            var result = new IntersectionTargetCreationResult();
            var selectionOptions = new PromptSelectionOptions
            {
                MessageForAdding =
                    "\nKavşaktaki yol sınırı LWPOLYLINE objelerini birlikte " +
                    "seçiniz: ",
                AllowDuplicates = false,
                SingleOnly = false
            };
            // The DXF start-name filter lets the prompt accept only lightweight polylines.
            var selectionFilter = new SelectionFilter(
                new[]
                {
                    new TypedValue((int)DxfCode.Start, "LWPOLYLINE")
                });
            PromptSelectionResult selection =
                _editor.GetSelection(selectionOptions, selectionFilter);
            // Any status other than OK returns with Cancelled set, and nothing in the drawing is
            // touched.
            if (selection.Status != PromptStatus.OK)
            {
                result.Cancelled = true;
                return result;
            }

            ObjectId[] selectedIds = selection.Value.GetObjectIds();
            // Every selected id later lands in exactly one bucket: skipped, straight edge, or
            // junction curve (created or failed).
            result.SelectedCount = selectedIds.Length;
            // All writes share this lock and transaction, so the layer, the application
            // registration and every created target are committed together; an exception escaping
            // this block leaves the transaction uncommitted.
            using (_document.LockDocument())
            using (Transaction tr =
                _database.TransactionManager.StartTransaction())
            {
                EnsureTargetRegApp(tr);
                ObjectId outputLayerId = EnsureOutputLayer(
                    tr, options);
                BlockTableRecord modelSpace = GetModelSpace(
                    tr, OpenMode.ForWrite);

                // Candidates come from all of model space, not just the selection, so the fallback
                // search in TryCreateTargetPolyline can reach edges the user did not pick.
                List<ObjectId> allCandidateEdgeIds = 
                    CollectCandidateEdgeIds(tr, modelSpace, options.OutputLayerName);

                // Keeps only selected objects that also qualify as edges, in selection order; for
                // example a picked closed polyline is dropped here. List.Contains makes this a
                // linear scan per id.
                var selectedCandidateEdgeIds = new List<ObjectId>();
                foreach (ObjectId candidateId in selectedIds)
                {
                    if (allCandidateEdgeIds.Contains(candidateId))
                        selectedCandidateEdgeIds.Add(candidateId);
                }

                foreach (ObjectId sourceId in selectedIds)
                {
                    var source = tr.GetObject(sourceId, OpenMode.ForRead, false) as Polyline;
                    // Skips anything that is not a lightweight polyline, is closed, has fewer than
                    // two vertices, has no length, or already sits on the output layer, which
                    // keeps earlier targets from being processed again.
                    if (source == null || source.Closed || source.NumberOfVertices < 2 || GetCurveLength(source) <= GeometryTolerance 
                        || string.Equals(source.Layer, options.OutputLayerName, StringComparison.OrdinalIgnoreCase))
                    {
                        result.SkippedCount++;
                        continue;
                    }

                    // The && short-circuits, so the edge search runs only for polylines that
                    // actually turn. Only selected edges count here and the all-edges fallback is
                    // not used, so a curve whose neighbouring edges were not picked is reported as
                    // a straight edge.
                    bool isJunctionCurve = HasMeaningfulDirectionChange(source, options.MinimumSourceDeflectionDegrees) && 
                        IsStandaloneJunctionCurveCandidate(tr, sourceId, source, selectedCandidateEdgeIds, options);

                    if (!isJunctionCurve)
                    {
                        result.AddStraightEdgeId(sourceId);
                        continue;
                    }

                    // Counted before the attempt, so JunctionCurveCount equals CreatedCount plus
                    // the number of recorded failures.
                    result.JunctionCurveCount++;
                    string failure;
                    ObjectId targetId;
                    if (TryCreateTargetPolyline(
                        tr,
                        modelSpace,
                        sourceId,
                        selectedCandidateEdgeIds,
                        allCandidateEdgeIds,
                        outputLayerId,
                        options,
                        out targetId,
                        out failure))
                    {
                        result.CreatedCount++;
                        result.AddTargetId(targetId);
                    }
                    else
                    {
                        result.AddFailure(failure);
                    }
                }

                // Commits even when some targets failed; a failed attempt leaves no entity behind
                // because TryCreateTargetPolyline erases any target it already appended.
                tr.Commit();
            }

            // Redraws the view after the commit so the new targets show up.
            _editor.Regen();
            return result;
        }

        /// <summary>
        /// Enforces the ranges the geometry relies on: SearchTolerance is a divisor in match
        /// scoring, and MaxTangentAngleDegrees must stay strictly between 0 and 90 so its cosine
        /// lies in (0, 1). MinimumSourceDeflectionDegrees and OutputLayerColorIndex are not checked
        /// here.
        /// </summary>
        private static void ValidateOptions(IntersectionTargetOptions options)
        {
            if (options == null)
            {
                throw new ArgumentNullException(nameof(options));
            }

            if (options.ExtensionLength <= 0)
            {
                throw new ArgumentOutOfRangeException("ExtensionLength");
            }

            if (options.SearchTolerance <= 0)
            {
                throw new ArgumentOutOfRangeException("SearchTolerance");
            }

            if (options.MaxTangentAngleDegrees <= 0 ||
                options.MaxTangentAngleDegrees >= 90)
            {
                throw new ArgumentOutOfRangeException("MaxTangentAngleDegrees");
            }

            if (string.IsNullOrWhiteSpace(options.OutputLayerName))
            {
                throw new ArgumentException(
                    "Çıktı katmanı boş olamaz.");
            }
        }

        /// <summary>
        /// A curve counts as a standalone junction curve only if both end tangents can be computed
        /// and each end finds a best match among the selected edges, and the two matches are
        /// different edges. A curve whose ends both land on the same edge is rejected.
        /// </summary>
        private bool IsStandaloneJunctionCurveCandidate(
            Transaction tr,
            ObjectId sourceId,
            Polyline source,
            IList<ObjectId> selectedCandidateEdgeIds,
            IntersectionTargetOptions options)
        {
            if (tr == null || source == null)
            {
                return false;
            }

            Vector3d outwardStart;
            Vector3d outwardEnd;
            if (!TryGetOutwardDirection(source, true, out outwardStart) ||
                !TryGetOutwardDirection(source, false, out outwardEnd))
            {
                return false;
            }

            EdgeMatch startMatch = FindBestEdgeMatch(
                tr,
                selectedCandidateEdgeIds,
                sourceId,
                source.StartPoint,
                outwardStart,
                options);
            EdgeMatch endMatch = FindBestEdgeMatch(
                tr,
                selectedCandidateEdgeIds,
                sourceId,
                source.EndPoint,
                outwardEnd,
                options);

            if (startMatch == null || endMatch == null)
            {
                return false;
            }

            if (startMatch.EdgeId == endMatch.EdgeId)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Rebuilds both endpoint matches and falls back to every candidate edge when the selected
        /// edges give none. It then cuts an extension piece from each matched edge, clones the
        /// source, moves its end vertices onto the attach points, and joins the pieces. Every
        /// failure path sets a message that names the source handle and returns false with targetId
        /// left null.
        /// </summary>
        private bool TryCreateTargetPolyline(
            Transaction tr,
            BlockTableRecord modelSpace,
            ObjectId sourceId,
            IList<ObjectId> selectedCandidateEdgeIds,
            IList<ObjectId> allCandidateEdgeIds,
            ObjectId outputLayerId,
            IntersectionTargetOptions options,
            out ObjectId targetId,
            out string failure)
        {
            targetId = ObjectId.Null;
            failure = string.Empty;

            var source = tr.GetObject(
                sourceId,
                OpenMode.ForRead) as Polyline;
            if (source == null)
            {
                failure = "Seçilen obje LWPOLYLINE olarak okunamadı.";
                return false;
            }

            Vector3d outwardStart;
            Vector3d outwardEnd;
            if (!TryGetOutwardDirection(source, true, out outwardStart) ||
                !TryGetOutwardDirection(source, false, out outwardEnd))
            {
                failure = "Uç teğetleri hesaplanamadı (Handle: " +
                    source.Handle.ToString() + ").";
                return false;
            }

            EdgeMatch startMatch = FindBestEdgeMatch(
                tr,
                selectedCandidateEdgeIds,
                sourceId,
                source.StartPoint,
                outwardStart,
                options);
            EdgeMatch endMatch = FindBestEdgeMatch(
                tr,
                selectedCandidateEdgeIds,
                sourceId,
                source.EndPoint,
                outwardEnd,
                options);

            // Fallback to all candidate edges if not found in selection
            if (startMatch == null)
            {
                startMatch = FindBestEdgeMatch(
                    tr,
                    allCandidateEdgeIds,
                    sourceId,
                    source.StartPoint,
                    outwardStart,
                    options);
            }
            if (endMatch == null)
            {
                endMatch = FindBestEdgeMatch(
                    tr,
                    allCandidateEdgeIds,
                    sourceId,
                    source.EndPoint,
                    outwardEnd,
                    options);
            }

            if (startMatch == null)
            {
                failure = "Başlangıç ucunda uygun yol kenarı bulunamadı " +
                    "(Handle: " + source.Handle.ToString() + ").";
                return false;
            }

            if (endMatch == null)
            {
                failure = "Bitiş ucunda uygun yol kenarı bulunamadı " +
                    "(Handle: " + source.Handle.ToString() + ").";
                return false;
            }

            if (source.StartPoint.DistanceTo(startMatch.AttachPoint) >
                options.SearchTolerance ||
                source.EndPoint.DistanceTo(endMatch.AttachPoint) >
                options.SearchTolerance)
            {
                failure = "Polyline ucu yol kenarı yakalama toleransının " +
                    "dışında (Handle: " + source.Handle.ToString() + ").";
                return false;
            }

            // SetPointAt below writes only X and Y, so each attach point must sit at the source's
            // height; this check uses a fixed 0.01 instead of GeometryTolerance.
            if (Math.Abs(source.StartPoint.Z - startMatch.AttachPoint.Z) > 0.01 ||
                Math.Abs(source.EndPoint.Z - endMatch.AttachPoint.Z) > 0.01)
            {
                failure = "Polyline ve yol kenarı aynı düzlemde değil " +
                    "(Handle: " + source.Handle.ToString() + ").";
                return false;
            }

            // Declared outside the try so that finally can dispose the sections and catch can
            // erase a target that was already appended.
            Curve startSection = null;
            Curve endSection = null;
            Polyline target = null;
            try
            {
                var startEdge = tr.GetObject(startMatch.EdgeId, OpenMode.ForRead) as Curve;
                var endEdge = tr.GetObject(endMatch.EdgeId, OpenMode.ForRead) as Curve;
                if (startEdge == null || endEdge == null)
                {
                    failure = "Eşleşen yol kenarı okunamadı (Handle: " +
                        source.Handle.ToString() + ").";
                    return false;
                }

                // Each section runs ExtensionLength along the edge from the attach point in the
                // match direction; for example, attach distance 12, direction -1 and extension 5
                // give the span from 7 to 12 along that edge.
                startSection = ExtractCurveSection(
                    startEdge,
                    startMatch.AttachDistance,
                    startMatch.Direction,
                    options.ExtensionLength);
                endSection = ExtractCurveSection(
                    endEdge,
                    endMatch.AttachDistance,
                    endMatch.Direction,
                    options.ExtensionLength);
                if (startSection == null || endSection == null)
                {
                    failure = "Yol kenarındaki uzatma parçaları üretilemedi " +
                        "(Handle: " + source.Handle.ToString() + ").";
                    return false;
                }

                // The clone carries the source's vertices and bulges; the source polyline itself
                // stays unchanged.
                target = source.Clone() as Polyline;
                if (target == null)
                {
                    failure = "Kaynak polyline kopyalanamadı " +
                        "(Handle: " + source.Handle.ToString() + ").";
                    return false;
                }

                target.Closed = false;
                // Moving the first and last vertices onto the attach points makes the ends meet
                // the sections exactly; SetPointAt leaves the bulges as they are, so any end arcs
                // keep their bulge values over the shifted chords.
                target.SetPointAt(
                    0,
                    new Point2d(
                        startMatch.AttachPoint.X,
                        startMatch.AttachPoint.Y));
                target.SetPointAt(
                    target.NumberOfVertices - 1,
                    new Point2d(
                        endMatch.AttachPoint.X,
                        endMatch.AttachPoint.Y));
                target.LayerId = outputLayerId;
                // Colour index 256 is ByLayer, so the target takes the output layer's colour.
                target.ColorIndex = 256;
                // The target is in the database before joining; the sections never enter it and
                // are disposed in finally once their geometry has been joined.
                modelSpace.AppendEntity(target);
                tr.AddNewlyCreatedDBObject(target, true);
                // Each join merges the section geometry into the target; if a join throws, the
                // catch erases the target and reports the exception message.
                target.JoinEntity(startSection);
                target.JoinEntity(endSection);

                // Reversing the target swaps its start and end, so the edge handles are swapped
                // too, keeping the first handle tied to the new start.
                bool directionChanged =
                    NormalizeCounterClockwiseDirection(target);

                string firstCornerHandle =
                    startEdge == null ? string.Empty :
                    startEdge.Handle.ToString();
                string secondCornerHandle =
                    endEdge == null ? string.Empty :
                    endEdge.Handle.ToString();
                if (directionChanged)
                {
                    string swap = firstCornerHandle;
                    firstCornerHandle = secondCornerHandle;
                    secondCornerHandle = swap;
                }

                // The key orders the two handles, so the same pair of edges gives the same key
                // whichever end each edge is on.
                string cornerKey = BuildTargetCornerKey(
                    firstCornerHandle,
                    secondCornerHandle,
                    source.Handle.ToString());
                // Passes the two edge handles, empty strings and zeros for the remaining slots,
                // the extension length, and the mode tag.
                AutomaticIntersectionFilletService.WriteTargetXData(
                    target,
                    cornerKey,
                    firstCornerHandle,
                    secondCornerHandle,
                    string.Empty,
                    string.Empty,
                    0.0,
                    0.0,
                    options.ExtensionLength,
                    "EXISTING_FILLET_EXTENDED");

                targetId = target.ObjectId;
                return true;
            }
            catch (Exception ex)
            {
                // Erases only a target that was appended, which is when it has a non-null
                // ObjectId. An erase error is swallowed so that the original exception message is
                // the one reported.
                if (target != null && target.ObjectId != ObjectId.Null &&
                    !target.IsErased)
                {
                    try
                    {
                        target.Erase();
                    }
                    catch
                    {
                    }
                }

                failure = "Birleştirme başarısız (Handle: " +
                    source.Handle.ToString() + "): " + ex.Message;
                return false;
            }
            finally
            {
                // The sections belong to this method, whether they came from a clone or from split
                // parts, so they are released on every path.
                if (startSection != null) startSection.Dispose();
                if (endSection != null) endSection.Dispose();
            }
        }

        /// <summary>
        /// Picks, among open candidate edges other than the source, the edge that best continues
        /// one source endpoint. The edge must lie within SearchTolerance and its tangent must be
        /// within MaxTangentAngleDegrees of the outward direction, either way round. It must also
        /// leave at least ExtensionLength of its length in the chosen direction. Ties keep the
        /// earlier edge because the comparison is strict.
        /// </summary>
        private EdgeMatch FindBestEdgeMatch(
            Transaction tr,
            IList<ObjectId> candidateEdgeIds,
            ObjectId sourceId,
            Point3d endpoint,
            Vector3d desiredOutwardDirection,
            IntersectionTargetOptions options)
        {
            EdgeMatch best = null;
            // For example, 30 degrees gives a minimum absolute dot of about 0.866.
            double minimumDot = Math.Cos(
                options.MaxTangentAngleDegrees * Math.PI / 180.0);

            foreach (ObjectId objectId in candidateEdgeIds)
            {
                if (objectId == sourceId)
                {
                    continue;
                }

                var edge = tr.GetObject(objectId, OpenMode.ForRead) as Curve;
                if (edge == null || edge.Closed)
                {
                    continue;
                }

                try
                {
                    // With extend set to false the point stays on the actual edge, so an endpoint
                    // beyond an edge's end snaps to that end.
                    Point3d attachPoint = edge.GetClosestPointTo(
                        endpoint,
                        false);
                    double distanceToAttach = attachPoint.DistanceTo(endpoint);
                    if (distanceToAttach > options.SearchTolerance)
                    {
                        continue;
                    }

                    Vector3d tangent = edge.GetFirstDerivative(attachPoint);
                    if (tangent.Length <= GeometryTolerance)
                    {
                        continue;
                    }

                    tangent = tangent.GetNormal();
                    // Using the absolute value accepts edges drawn in either direction; the sign
                    // of the dot then decides which way along the edge the extension runs.
                    double dot = tangent.DotProduct(desiredOutwardDirection);
                    double absDot = Math.Abs(dot);
                    if (absDot < minimumDot)
                    {
                        continue;
                    }

                    double edgeLength = GetCurveLength(edge);
                    double attachDistance = edge.GetDistAtPoint(attachPoint);
                    // A direction of +1 means the edge's own direction already points outward from
                    // the source, so the extension runs toward the edge's end and the remaining
                    // length is edgeLength - attachDistance; -1 measures back toward the edge's
                    // start.
                    int direction = dot >= 0.0 ? 1 : -1;
                    double remainingLength = direction > 0
                        ? edgeLength - attachDistance
                        : attachDistance;
                    if (remainingLength + GeometryTolerance <
                        options.ExtensionLength)
                    {
                        continue;
                    }

                    // Worked example: SearchTolerance 0.5 and distance 0.1 give a distanceScore of
                    // 0.8; absDot 0.95 with minimumDot 0.866 gives a tangentScore of 0.084 / 0.134
                    // ≈ 0.627; the score is 0.56 + 0.188 ≈ 0.748.
                    double distanceScore = 1.0 -
                        Math.Min(1.0, distanceToAttach /
                        options.SearchTolerance);
                    double tangentScore = (absDot - minimumDot) /
                        Math.Max(GeometryTolerance, 1.0 - minimumDot);
                    double score = distanceScore * 0.7 +
                        tangentScore * 0.3;
                    if (best == null || score > best.Score)
                    {
                        best = new EdgeMatch
                        {
                            EdgeId = objectId,
                            AttachPoint = attachPoint,
                            AttachDistance = attachDistance,
                            Direction = direction,
                            Score = score
                        };
                    }
                }
                catch
                {
                    // AutoCAD edge closest-point calculation can reject
                    // degenerate geometry. The caller reports when no
                    // valid match exists for an endpoint.
                }
            }

            return best;
        }

        /// <summary>
        /// Compares the unit tangents at the two ends; for example, a quarter turn gives 90
        /// degrees. Below the minimum, any non-zero bulge still counts as a direction change, so a
        /// straight-segment polyline that kinks and ends parallel returns false. Any geometry
        /// exception also returns false.
        /// </summary>
        private static bool HasMeaningfulDirectionChange(
            Polyline polyline,
            double minimumDegrees)
        {
            try
            {
                Vector3d first = polyline.GetFirstDerivative(
                    polyline.StartPoint);
                Vector3d last = polyline.GetFirstDerivative(
                    polyline.EndPoint);
                if (first.Length <= GeometryTolerance ||
                    last.Length <= GeometryTolerance)
                {
                    return false;
                }

                first = first.GetNormal();
                last = last.GetNormal();
                double dot = Math.Max(
                    -1.0,
                    Math.Min(1.0, first.DotProduct(last)));
                double angle = Math.Acos(dot) * 180.0 / Math.PI;
                if (angle >= minimumDegrees)
                {
                    return true;
                }

                int vertexCount = polyline.Closed
                    ? polyline.NumberOfVertices
                    : polyline.NumberOfVertices - 1;
                for (int i = 0; i < vertexCount; i++)
                {
                    if (Math.Abs(polyline.GetBulgeAt(i)) > 1e-8)
                    {
                        return true;
                    }
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Outward means pointing away from the curve body: at the start it is the reversed
        /// derivative and at the end the derivative itself. When the derivative vanishes, a short
        /// chord of epsilon = min(0.05, 10% of length) stands in; for example, a length of 0.3
        /// gives 0.03. The X-axis default matters only when the method returns false.
        /// </summary>
        private static bool TryGetOutwardDirection(
            Curve curve,
            bool atStart,
            out Vector3d outwardDirection)
        {
            outwardDirection = Vector3d.XAxis;
            try
            {
                Point3d point = atStart
                    ? curve.StartPoint
                    : curve.EndPoint;
                Vector3d derivative = curve.GetFirstDerivative(point);
                if (derivative.Length <= GeometryTolerance)
                {
                    double length = GetCurveLength(curve);
                    double epsilon = Math.Min(0.05, length * 0.1);
                    if (epsilon <= GeometryTolerance)
                    {
                        return false;
                    }

                    if (atStart)
                    {
                        Point3d next = curve.GetPointAtDist(epsilon);
                        derivative = next - curve.StartPoint;
                    }
                    else
                    {
                        Point3d previous = curve.GetPointAtDist(
                            length - epsilon);
                        derivative = curve.EndPoint - previous;
                    }
                }

                derivative = derivative.GetNormal();
                outwardDirection = atStart ? -derivative : derivative;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Cuts the stretch between the attach distance and the attach distance plus direction
        /// times extension, clamped to the edge. For example, length 20, attach 18, direction +1
        /// and extension 5 clamp to the span 18–20. Only interior cut points are used for
        /// splitting, and with none the whole edge is cloned. The caller owns the returned curve,
        /// and the result is null when the span is empty or no split part matches the cuts.
        /// </summary>
        private static Curve ExtractCurveSection(
            Curve edge,
            double attachDistance,
            int direction,
            double extensionLength)
        {
            double length = GetCurveLength(edge);
            double nextDistance = attachDistance +
                direction * extensionLength;
            nextDistance = Math.Max(
                0.0,
                Math.Min(length, nextDistance));
            double startDistance = Math.Min(attachDistance, nextDistance);
            double endDistance = Math.Max(attachDistance, nextDistance);
            if (endDistance - startDistance <= GeometryTolerance)
            {
                return null;
            }

            Point3d firstCut = edge.GetPointAtDist(startDistance);
            Point3d secondCut = edge.GetPointAtDist(endDistance);
            var splitPoints = new Point3dCollection();
            if (startDistance > GeometryTolerance)
            {
                splitPoints.Add(firstCut);
            }

            if (endDistance < length - GeometryTolerance)
            {
                splitPoints.Add(secondCut);
            }

            if (splitPoints.Count == 0)
            {
                return edge.Clone() as Curve;
            }

            DBObjectCollection parts =
                edge.GetSplitCurves(splitPoints);
            Curve selected = null;
            foreach (DBObject item in parts)
            {
                var curve = item as Curve;
                // Keeps the first split part whose ends match the cuts within 0.001 and disposes
                // every other part.
                if (selected == null && curve != null &&
                    HasMatchingEndpoints(
                        curve,
                        firstCut,
                        secondCut,
                        0.001))
                {
                    selected = curve;
                }
                else
                {
                    item.Dispose();
                }
            }

            return selected;
        }

        /// <summary>
        /// Accepts the curve in either orientation, because split parts keep the edge's direction
        /// while the cut points are ordered by distance.
        /// </summary>
        private static bool HasMatchingEndpoints(
            Curve curve,
            Point3d first,
            Point3d second,
            double tolerance)
        {
            bool directMatch =
                curve.StartPoint.DistanceTo(first) <= tolerance &&
                curve.EndPoint.DistanceTo(second) <= tolerance;
            bool reverseMatch =
                curve.StartPoint.DistanceTo(second) <= tolerance &&
                curve.EndPoint.DistanceTo(first) <= tolerance;
            return directMatch || reverseMatch;
        }

        /// <summary>
        /// Measures the length as the distance at the end parameter, which works the same way for
        /// lines, arcs and polylines.
        /// </summary>
        private static double GetCurveLength(Curve curve)
        {
            return curve.GetDistanceAtParameter(curve.EndParam);
        }

        /// <summary>
        /// Returns every open Polyline, Line or Arc in model space that is not on the output layer.
        /// The Polyline class here covers lightweight polylines only, and closed curves are
        /// excluded because they cannot be extended past an end.
        /// </summary>
        private static List<ObjectId> CollectCandidateEdgeIds(
            Transaction tr,
            BlockTableRecord modelSpace,
            string outputLayerName)
        {
            var result = new List<ObjectId>();
            foreach (ObjectId objectId in modelSpace)
            {
                var curve = tr.GetObject(objectId, OpenMode.ForRead) as Curve;
                if (curve == null || curve.Closed)
                {
                    continue;
                }

                if (!(curve is Polyline) && !(curve is Line) && !(curve is Arc))
                {
                    continue;
                }

                if (string.Equals(curve.Layer, outputLayerName,
                    StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                result.Add(objectId);
            }

            return result;
        }

        /// <summary>
        /// Reverses the polyline only when its signed measure is clearly negative, meaning
        /// clockwise, and reports whether it did; a measure near zero leaves the polyline as it is.
        /// </summary>
        private static bool NormalizeCounterClockwiseDirection(Polyline polyline)
        {
            if (polyline == null || polyline.NumberOfVertices < 2)
            {
                return false;
            }

            double signedMeasure = GetSignedDirectionMeasure(polyline);
            if (signedMeasure >= -GeometryTolerance)
            {
                return false;
            }

            polyline.ReverseCurve();
            return true;
        }

        /// <summary>
        /// Each arc contributes its signed sweep 4·atan(bulge); for example, a bulge of about
        /// 0.4142 adds π/2 and a bulge of 1 adds π. If there are no arcs or they cancel out, the
        /// method sums the signed turning angles at the interior vertices with atan2(cross, dot),
        /// where left turns are positive; zero-length segments are skipped.
        /// </summary>
        private static double GetSignedDirectionMeasure(
            Polyline polyline)
        {
            double bulgeMeasure = 0.0;
            for (int i = 0; i < polyline.NumberOfVertices - 1; i++)
            {
                double bulge = polyline.GetBulgeAt(i);
                if (Math.Abs(bulge) > GeometryTolerance)
                {
                    bulgeMeasure += 4.0 * Math.Atan(bulge);
                }
            }

            if (Math.Abs(bulgeMeasure) > GeometryTolerance)
            {
                return bulgeMeasure;
            }

            double result = 0.0;
            for (int index = 1;
                index < polyline.NumberOfVertices - 1;
                index++)
            {
                var before = polyline.GetPoint2dAt(index - 1);
                var current = polyline.GetPoint2dAt(index);
                var after = polyline.GetPoint2dAt(index + 1);
                var first = current - before;
                var second = after - current;
                if (first.Length <= GeometryTolerance ||
                    second.Length <= GeometryTolerance)
                {
                    continue;
                }

                first = first.GetNormal();
                second = second.GetNormal();
                double cross = first.X * second.Y - first.Y * second.X;
                double dot = Math.Max(
                    -1.0,
                    Math.Min(1.0, first.DotProduct(second)));
                result += Math.Atan2(cross, dot);
            }

            return result;
        }

        /// <summary>
        /// Orders the two handles ordinally, ignoring case; for example, "2A" and "1F" give
        /// "1F|2A". If either handle is blank, the key falls back to the source handle with a CURVE
        /// prefix.
        /// </summary>
        private static string BuildTargetCornerKey(
            string firstHandle,
            string secondHandle,
            string fallbackHandle)
        {
            if (!string.IsNullOrWhiteSpace(firstHandle) &&
                !string.IsNullOrWhiteSpace(secondHandle))
            {
                return string.Compare(
                    firstHandle,
                    secondHandle,
                    StringComparison.OrdinalIgnoreCase) <= 0
                    ? firstHandle + "|" + secondHandle
                    : secondHandle + "|" + firstHandle;
            }

            return "CURVE|" + (fallbackHandle ?? string.Empty);
        }

        /// <summary>
        /// The application name must be registered before xdata is written under it; the table is
        /// opened for write only when the name is missing.
        /// </summary>
        private void EnsureTargetRegApp(Transaction tr)
        {
            var regApps = tr.GetObject(
                _database.RegAppTableId,
                OpenMode.ForRead) as RegAppTable;
            if (regApps == null || regApps.Has("1E1_KAVSAK_TARGET"))
            {
                return;
            }

            regApps.UpgradeOpen();
            var record = new RegAppTableRecord
            {
                Name = "1E1_KAVSAK_TARGET"
            };
            regApps.Add(record);
            tr.AddNewlyCreatedDBObject(record, true);
        }

        /// <summary>
        /// An existing layer is unlocked, thawed and turned on so the new targets can be added and
        /// seen; a new layer gets the ACI colour from the options. Either way the layer's id is
        /// returned.
        /// </summary>
        private ObjectId EnsureOutputLayer(
            Transaction tr,
            IntersectionTargetOptions options)
        {
            var layers = tr.GetObject(
                _database.LayerTableId,
                OpenMode.ForRead) as LayerTable;
            if (layers.Has(options.OutputLayerName))
            {
                ObjectId existingId = layers[options.OutputLayerName];
                var existing = tr.GetObject(
                    existingId,
                    OpenMode.ForWrite) as LayerTableRecord;
                if (existing != null)
                {
                    existing.IsLocked = false;
                    existing.IsFrozen = false;
                    existing.IsOff = false;
                }

                return existingId;
            }

            layers.UpgradeOpen();
            var record = new LayerTableRecord
            {
                Name = options.OutputLayerName,
                Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(
                    Autodesk.AutoCAD.Colors.ColorMethod.ByAci,
                    options.OutputLayerColorIndex)
            };
            ObjectId id = layers.Add(record);
            tr.AddNewlyCreatedDBObject(record, true);
            return id;
        }

        /// <summary>
        /// Opens the block table for read only to look up the model-space record, which is then
        /// opened in the requested mode.
        /// </summary>
        private BlockTableRecord GetModelSpace(
            Transaction tr,
            OpenMode openMode)
        {
            var table = tr.GetObject(
                _database.BlockTableId,
                OpenMode.ForRead) as BlockTable;
            return tr.GetObject(
                table[BlockTableRecord.ModelSpace],
                openMode) as BlockTableRecord;
        }
        /// <summary>
        /// AttachDistance is measured along the edge from its start. Direction is +1 when the
        /// extension increases that distance and -1 when it decreases it. Score lies between 0 and
        /// 1.
        /// </summary>
        private sealed class EdgeMatch
        {
            public ObjectId EdgeId { get; set; }

            public Point3d AttachPoint { get; set; }

            public double AttachDistance { get; set; }

            public int Direction { get; set; }

            public double Score { get; set; }
        }
    }
}
