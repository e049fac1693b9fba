/*
 * Builds a culvert in the active drawing from its stored model and replaces whatever an earlier
 * build of that culvert left there. The axis and the invert, barrel-top and lean-concrete-top
 * profiles are resolved first, and the barrel length is split into anos. Barrel, lean concrete,
 * heel, wing and apron solids are then collected as pending solids, with no database ownership
 * yet. A single transaction erases the old linked entities, appends and links the new solids, and
 * saves the model. Excavation runs last. Its log helper writes into the summary of the running
 * build through a thread-static field.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using _valmeTia.MenfezModulu.Core;
using _valmeTia.MenfezModulu.Geometry;
using _valmeTia.MenfezModulu.Persistence;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace _valmeTia.MenfezModulu.Services
{
    /// <summary>
    /// The main build: resolves the axis and the vertical targets, splits the barrel into anos, builds the
    /// barrel, lean concrete, heels, wings and aprons, replaces the previous build's entities in the drawing,
    /// links each entity to the model and saves the model.
    /// </summary>
    public sealed partial class CulvertAssemblyBuildService
    {
        /// <summary>
        /// A generated solid with the link data and layer it gets on commit; until it is appended
        /// to the database, the build owns it and must dispose it.
        /// </summary>
        private sealed class PendingSolid
        {
            public Solid3d Solid;
            public Guid ComponentId;
            public CulvertComponentRole Role;
            public int AnoIndex;
            public string Layer;
        }

        /// <summary>
        /// The inner and outer ends of one wing's outer edge, with its direction and its outward
        /// width vector, as used for the automatic mouth lean concrete.
        /// </summary>
        private sealed class InlineApronWingOuterEdge
        {
            public Point3d StartInner;
            public Point3d EndInner;
            public Point3d StartOuter;
            public Point3d EndOuter;
            public Vector3d WingDirection;
            public Vector3d OutsideWidth;
        }

        /// <summary>
        /// Keeps the path of the last excavation log after the build returns, even when no summary
        /// was running.
        /// </summary>
        public static string LastExcavationDiagnosticLogPath { get; private set; }

        /// <summary>
        /// Returns a summary of counts; the model's revision, modified time and status change only
        /// when the commit transaction succeeds.
        /// </summary>
        public CulvertBuildSummary BuildAndCommit(CulvertAssemblyModel model, double maxAnoLength)
        {
            if (model == null) throw new ArgumentNullException(nameof(model));
            if (model.SectionSnapshot == null || model.SectionSnapshot.OuterLoop == null)
                throw new InvalidOperationException("Menfez tip kesiti seçilmedi.");
            double length = model.TotalLength;
            if (length <= 1e-6) throw new InvalidOperationException("Menfez toplam boyu sıfırdan büyük olmalıdır.");
            if (maxAnoLength <= 0) throw new ArgumentOutOfRangeException(nameof(maxAnoLength));

            // Uses the active document, so the caller must run in a context where one exists.
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            var summary = new CulvertBuildSummary();
            var pending = new List<PendingSolid>();
            double civilStartStation = model.Placement.AlignmentStartStation;
            try
            {
                using (doc.LockDocument())
                {
                    // The axis is resolved in its own short transaction and then used outside it
                    // by every generator below.
                    ICulvertAxisGeometry axis;
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        axis = ResolveAxis(tr, db, model, length);
                        tr.Commit();
                    }
                    var targets = model.VerticalTargets ?? new CulvertVerticalTargetSet();
                    var placement = model.Placement;
                    // In axis-reference mode the stored elevation belongs to the axis point, so
                    // the start lies LeftLength back along the slope; e.g. reference 100.00, left
                    // length 5 and 2 % give 100 - 5 × 2 / 100 = 99.90. A negative left length
                    // counts as 0.
                    double startElevation = placement.ElevationReferenceMode == CulvertElevationReferenceMode.AxisReference
                        ? placement.ReferenceElevation - Math.Max(0, placement.LeftLength.Value) * placement.SlopePercent / 100.0
                        : placement.StartElevation;
                    // When no invert target profile is resolved, the invert falls back to a
                    // straight slope from the start elevation.
                    ICulvertProfileGeometry invert = ResolveOptionalVerticalTargetProfile(db, model, targets.Invert, civilStartStation, axis.Length, "Akar")
                        ?? new SlopeProfileGeometry(startElevation, placement.SlopePercent);
                    ICulvertProfileGeometry barrelTop = ResolveOptionalVerticalTargetProfile(db, model, targets.BarrelTop, civilStartStation, axis.Length, "Gövde üst");
                    ICulvertProfileGeometry leanTop = ResolveOptionalVerticalTargetProfile(db, model, targets.LeanConcreteTop, civilStartStation, axis.Length, "Grobeton üst");

                    EnsureDefaultSectionAssignment(model, axis.Length);
                    // The first section assignment wins over the model's own snapshot when it
                    // carries a snapshot.
                    var section = model.SectionAssignments.Count > 0 && model.SectionAssignments[0].SectionSnapshot != null
                        ? model.SectionAssignments[0].SectionSnapshot
                        : model.SectionSnapshot;
                    // Break stations of the axis are hard ano boundaries; extra anchors then keep
                    // the barrel joints protected around those breaks.
                    var hardBreaks = axis is ICulvertAxisBreakProvider provider
                        ? provider.GetBreakStations(0.0, axis.Length).ToList()
                        : new List<double>();
                    var anos = new CulvertAnoService().BuildAutomatic(axis.Length, maxAnoLength,
                        hardBreaks.Concat(BuildPiProtectedAnoAnchors(axis, section, hardBreaks, maxAnoLength)));

                    bool steel = section.SectionKind == CulvertSectionKind.SteelCircularPipes;
                    var barrelGenerator = new CulvertBarrelGenerator();
                    // Steel pipes take priority; otherwise a barrel-top profile gives a
                    // variable-top barrel, and only without one is the fixed section cut by anos.
                    using (var barrel = steel ? barrelGenerator.BuildContinuousSteelCircularPipes(section, axis, invert)
                        : barrelTop != null ? barrelGenerator.BuildContinuousVariableTop(section, axis, invert, barrelTop)
                        : barrelGenerator.BuildContinuousFixedSectionByAnos(section, axis, invert, anos))
                    {
                        // Solid numbering starts at 1, so AnoIndex is 1-based and the final i
                        // equals the solid count.
                        int i = 0;
                        foreach (var solid in barrel.DetachSolids())
                            pending.Add(new PendingSolid
                            {
                                Solid = solid, ComponentId = model.Id, AnoIndex = ++i,
                                Role = steel ? CulvertComponentRole.SteelBarrel : CulvertComponentRole.Barrel,
                                Layer = steel ? "1E1_MENFEZ_CELIK_GOVDE" : "1E1_MENFEZ_GOVDE"
                            });
                        summary.BarrelAnos = anos.Count;
                        summary.BarrelSolids = i;
                    }

                    // Lean concrete runs only when it exists and is enabled; it reuses the
                    // barrel's anos and the optional lean-top profile.
                    if (model.LeanConcrete != null && model.LeanConcrete.Enabled)
                    {
                        using (var lean = new CulvertLeanConcreteGenerator().BuildContinuousByAnos(section, model.LeanConcrete, axis, invert, anos, leanTop))
                        {
                            int i = 0;
                            foreach (var solid in lean.DetachSolids())
                                pending.Add(new PendingSolid
                                {
                                    Solid = solid, ComponentId = model.LeanConcrete.Id, AnoIndex = ++i,
                                    Role = CulvertComponentRole.LeanConcrete, Layer = "1E1_MENFEZ_GROBETON"
                                });
                            summary.LeanConcreteAnos = anos.Count;
                            summary.LeanConcreteSolids = i;
                        }
                    }

                    // Heels, wings and aprons are given the same pending list and summary as the
                    // barrel.
                    BuildHeels(model, axis, invert, db, civilStartStation, pending, summary);
                    BuildWings(model, axis, invert, barrelTop, pending, summary);
                    BuildAprons(model, axis, invert, barrelTop, pending, summary);

                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        // Old entities are erased in the same transaction that adds the new ones,
                        // so a failed commit leaves the previous build in place.
                        EraseLinkedEntities(tr, db, model.Id);
                        var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                        foreach (var p in pending)
                        {
                            // GetLayerId creates a missing layer, so every layer named in the
                            // pending list exists after this.
                            p.Solid.LayerId = GetLayerId(tr, db, p.Layer);
                            ObjectId id = space.AppendEntity(p.Solid);
                            tr.AddNewlyCreatedDBObject(p.Solid, true);
                            LinkEntity(tr, id, model.Id, p.ComponentId, p.Role, p.AnoIndex);
                        }
                        // Once appended, the solids belong to the database; clearing the list
                        // keeps the finally block from disposing them.
                        pending.Clear();
                        model.Revision++;
                        model.ModifiedUtc = DateTime.UtcNow;
                        model.LastStatus = "OK R" + model.Revision.ToString(CultureInfo.InvariantCulture);
                        // The saved model carries the already incremented revision, e.g. revision
                        // 3 becomes 4 and the status becomes "OK R4".
                        new CulvertRepository().Save(db, tr, model);
                        tr.Commit();
                    }
                    // Set just before excavation so that LogExcavation can write the log path into
                    // this build's summary.
                    _currentSummary = summary;
                    BuildExcavation(doc, model, axis, invert, barrelTop, leanTop, civilStartStation, summary);
                }
            }
            finally
            {
                // Only solids never appended remain here, i.e. after an exception before or during
                // the commit.
                foreach (var p in pending) p.Solid?.Dispose();
                _currentSummary = null;
            }
            return summary;
        }

        /// <summary>The excavation grading step (CulvertAssemblyBuildService.ExcavationGrading.cs) when it is in the build.</summary>
        partial void BuildExcavation(Document doc, CulvertAssemblyModel model, ICulvertAxisGeometry axis, ICulvertProfileGeometry invert,
            ICulvertProfileGeometry barrelTop, ICulvertProfileGeometry leanTop, double civilStartStation, CulvertBuildSummary summary);

        /// <summary>
        /// Thread-static so that concurrent builds on different threads do not share a summary; it
        /// is null outside BuildAndCommit.
        /// </summary>
        [ThreadStatic] private static CulvertBuildSummary _currentSummary;

        /// <summary>
        /// Two points: point 2 gives only the direction, the length is the model's total length. A polyline
        /// or an alignment is followed from the start offset / start station for that length.
        /// </summary>
        private static ICulvertAxisGeometry ResolveAxis(Transaction tr, Database db, CulvertAssemblyModel model, double length)
        {
            // Every source except TwoPoints is looked up by handle; anything that is not a
            // polyline is treated as a Civil 3D alignment.
            var placement = model.Placement;
            if (placement.AxisSource == CulvertAxisSource.TwoPoints)
            {
                var start = new Point2d(placement.AxisStartX, placement.AxisStartY);
                var direction = new Point2d(placement.AxisEndX, placement.AxisEndY) - start;
                if (direction.Length <= 1e-9) throw new InvalidOperationException("Menfez ekseninin iki noktası çakışıyor.");
                // Only the direction of the second point is used; e.g. start (0,0), end (3,4) and
                // length 10 give an axis ending at (6,8).
                return new StraightCulvertAxisGeometry(start, start + direction.GetNormal() * length);
            }
            var entity = tr.GetObject(ResolveHandle(db, placement.AxisHandle), OpenMode.ForRead);
            if (placement.AxisSource == CulvertAxisSource.Polyline)
            {
                var polyline = entity as Polyline ?? throw new InvalidOperationException("Menfez ekseni polyline değil.");
                return new PolylineCulvertAxisGeometry(polyline, placement.AxisStartOffset, length);
            }
            var alignment = entity as Autodesk.Civil.DatabaseServices.Alignment ?? throw new InvalidOperationException("Menfez ekseni Civil 3D Alignment değil.");
            return new CivilAlignmentAxisGeometry(alignment, placement.AlignmentStartStation, length);
        }

        /// <summary>Erases the entities that an earlier build of this culvert left in the drawing.</summary>
        private static void EraseLinkedEntities(Transaction tr, Database db, Guid rootId)
        {
            // Only the current space is scanned, so linked entities in other spaces are not
            // erased.
            var links = new CulvertEntityLinkService();
            var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
            foreach (ObjectId id in space)
            {
                var entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                // Entities without an extension dictionary cannot carry a link and are skipped
                // without reading.
                var link = entity == null || entity.ExtensionDictionary.IsNull ? null : links.Read(entity, tr);
                if (link == null || link.RootId != rootId) continue;
                entity.UpgradeOpen();
                entity.Erase();
            }
        }

        private static void LinkEntity(Transaction tr, ObjectId id, Guid rootId, Guid componentId, CulvertComponentRole role, int anoIndex)
        {
            // A null id gives no entity to link and is ignored.
            if (id.IsNull) return;
            var entity = (Entity)tr.GetObject(id, OpenMode.ForWrite);
            new CulvertEntityLinkService().Write(entity, tr, new CulvertEntityLink { RootId = rootId, ComponentId = componentId, Role = role, AnoIndex = anoIndex });
        }

        private static ObjectId ResolveHandle(Database db, string handleText)
        {
            // Handles are stored as hex text; e.g. "2A3" parses to 675. Empty text, bad hex or an
            // unknown handle all give ObjectId.Null.
            long raw;
            if (db == null || string.IsNullOrWhiteSpace(handleText)
                || !long.TryParse(handleText.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out raw)) return ObjectId.Null;
            try { return db.GetObjectId(false, new Handle(raw), 0); } catch { return ObjectId.Null; }
        }

        /// <summary>The layer of that name, created with default properties when the drawing lacks it.</summary>
        private static ObjectId GetLayerId(Transaction tr, Database db, string name)
        {
            var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (layers.Has(name)) return layers[name];
            // A repeated call in the same transaction gets the table already open for write, and
            // upgrading it again would fail, hence the check.
            if (!layers.IsWriteEnabled) layers.UpgradeOpen();
            var layer = new LayerTableRecord { Name = name };
            ObjectId id = layers.Add(layer);
            tr.AddNewlyCreatedDBObject(layer, true);
            return id;
        }

        private static void LogExcavation(string message)
        {
            try
            {
                // The log goes to a fixed file in the temp folder and is appended to, with one
                // millisecond-stamped line per message.
                string root = Path.Combine(Path.GetTempPath(), "PELNEVIO_MenfezLogs");
                Directory.CreateDirectory(root);
                LastExcavationDiagnosticLogPath = Path.Combine(root, "MenfezKazi_Last.log");
                if (_currentSummary != null) _currentSummary.ExcavationDiagnosticLogPath = LastExcavationDiagnosticLogPath;
                File.AppendAllText(LastExcavationDiagnosticLogPath,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " | " + message + Environment.NewLine);
            }
            catch
            {
                // The log is a diagnostic aid only; a build never fails because it cannot be written.
            }
        }

        /// <summary>
        /// One plan edge, from A to B.
        /// </summary>
        private sealed class ExcavationPlanEdge
        {
            public Point2d A;
            public Point2d B;
        }

        /// <summary>
        /// Rejects boundaries with fewer than three points or a plan self-crossing, naming the
        /// boundary by label in the message.
        /// </summary>
        private static void EnsureSimpleBoundary(List<Point3d> boundary, string label)
        {
            if (boundary == null || boundary.Count < 3)
                throw new InvalidOperationException(label + " en az üç noktadan oluşmalıdır.");
            if (HasSelfIntersection2d(boundary))
                throw new InvalidOperationException(label + " kendini kesiyor.");
        }

        /// <summary>True when two non-adjacent edges of the closed plan loop cross.</summary>
        private static bool HasSelfIntersection2d(List<Point3d> loop)
        {
            // j starts at i + 2 to skip neighbouring edges; the first and last edges also meet at
            // the closing vertex and are skipped. With n = 4 only the pairs (0,2) and (1,3) are
            // tested.
            int n = loop.Count;
            for (int i = 0; i < n; i++)
                for (int j = i + 2; j < n; j++)
                {
                    if (i == 0 && j == n - 1) continue;
                    if (TryProperSegmentIntersection2d(loop[i], loop[(i + 1) % n], loop[j], loop[(j + 1) % n], out _)) return true;
                }
            return false;
        }

        /// <summary>A crossing strictly inside both plan segments; touching ends do not count.</summary>
        private static bool TryProperSegmentIntersection2d(Point3d a, Point3d b, Point3d c, Point3d d, out Point3d intersection)
        {
            intersection = Point3d.Origin;
            double rx = b.X - a.X, ry = b.Y - a.Y, sx = d.X - c.X, sy = d.Y - c.Y;
            // The cross product of the two directions; near zero means parallel, and then even
            // overlapping collinear segments are not reported.
            double den = rx * sy - ry * sx;
            if (Math.Abs(den) <= 1e-12) return false;
            // t and u are the crossing's fractions along the first and the second segment.
            double t = ((c.X - a.X) * sy - (c.Y - a.Y) * sx) / den;
            double u = ((c.X - a.X) * ry - (c.Y - a.Y) * rx) / den;
            const double eps = 1e-9;
            // Ends are excluded by eps, so segments that only touch at a vertex do not count as
            // crossing.
            if (t <= eps || t >= 1 - eps || u <= eps || u >= 1 - eps) return false;
            // Z is interpolated along the first segment only.
            intersection = new Point3d(a.X + rx * t, a.Y + ry * t, a.Z + (b.Z - a.Z) * t);
            return true;
        }

        /// <summary>Drops points within 1e-6 (plan) of the previous one, and a last point that repeats the first.</summary>
        private static List<Point3d> RemoveNearDuplicatePoints(List<Point3d> points)
        {
            // Distances are measured in plan; points that differ only in Z are merged.
            var result = new List<Point3d>(points.Count);
            foreach (var p in points)
                if (result.Count == 0 || new Point2d(p.X, p.Y).GetDistanceTo(new Point2d(result[result.Count - 1].X, result[result.Count - 1].Y)) > 1e-6)
                    result.Add(p);
            // Removing a closing duplicate repeats while the tail matches the first point, but
            // always leaves at least one point.
            while (result.Count > 1 && new Point2d(result[0].X, result[0].Y).GetDistanceTo(new Point2d(result[result.Count - 1].X, result[result.Count - 1].Y)) <= 1e-6)
                result.RemoveAt(result.Count - 1);
            return result;
        }

        /// <summary>
        /// The point at the station, offset to the left of travel (negative: right). At a break station the
        /// offset follows the bisector of the legs on either side, so both legs keep their offset.
        /// </summary>
        private static Point3d BuildOffsetPoint(ICulvertAxisGeometry axis, double station, double offset, double z, List<double> breakStations, double lo, double hi)
        {
            // The offset is measured along the left normal (-ty, tx) of the unit tangent.
            Point2d p = axis.GetPoint(station);
            Vector2d t = axis.GetTangent(station).GetNormal();
            Vector2d left = new Vector2d(-t.Y, t.X);
            if (breakStations != null && breakStations.Any(b => Math.Abs(b - station) <= 1e-6))
            {
                // The tangent probe distance is 1 % of the range, kept between 1e-5 and 0.01 and
                // clamped to [lo, hi].
                double h = Math.Min(0.01, Math.Max(1e-5, (hi - lo) * 0.01));
                Vector2d t1 = axis.GetTangent(Math.Max(lo, station - h)).GetNormal();
                Vector2d t2 = axis.GetTangent(Math.Min(hi, station + h)).GetNormal();
                Vector2d n1 = new Vector2d(-t1.Y, t1.X), n2 = new Vector2d(-t2.Y, t2.X);
                Vector2d bisector = n1 + n2;
                // Half the length of the sum of two unit normals is the cosine of half the turn
                // angle. Dividing by it stretches the miter so the point is offset from each leg;
                // a 90° turn gives cos ≈ 0.707 and a factor ≈ 1.414.
                double cos = bisector.Length / 2.0;
                // At turns sharper than cos 0.1 (about 168°) the miter would grow too long, so the
                // plain normal is kept.
                if (cos > 0.1) left = bisector.GetNormal() / cos;
            }
            return new Point3d(p.X + left.X * offset, p.Y + left.Y * offset, z);
        }

        private static string FormatStations(IEnumerable<double> stations)
        {
            // Formats up to three decimals with a dot, e.g. "[0, 12.5, 30.125]", for log messages.
            return "[" + string.Join(", ", stations.Select(s => s.ToString("0.###", CultureInfo.InvariantCulture))) + "]";
        }

        /// <summary>Stations from lo to hi at most step apart, with every break station among them.</summary>
        private static List<double> BuildStations(double lo, double hi, double step, List<double> breakStations)
        {
            // e.g. lo 0, hi 10, step 4 and a break at 5 give 0, 4, 5, 8, 10. The loop stops 1e-6
            // short of hi so that hi is not doubled. A step of zero gives only the ends and the
            // breaks.
            var stations = new List<double> { lo, hi };
            if (step > 1e-9)
                for (double s = lo + step; s < hi - 1e-6; s += step) stations.Add(s);
            if (breakStations != null) stations.AddRange(breakStations.Where(b => b > lo && b < hi));
            stations.Sort();
            var unique = new List<double>();
            foreach (var s in stations)
                if (unique.Count == 0 || s - unique[unique.Count - 1] > 1e-6) unique.Add(s);
            return unique;
        }

        /// <summary>Break stations strictly inside (lo, hi), ordered, with near-equal ones merged.</summary>
        private static List<double> NormalizeGradingBreakStations(ICulvertAxisGeometry axis, List<double> rawBreakStations, double lo, double hi)
        {
            var result = new List<double>();
            // NaN values, stations within 1e-6 of either end and stations beyond the axis length
            // are dropped; within 1e-4 the first station is kept.
            foreach (var s in rawBreakStations.Where(b => !double.IsNaN(b) && b > lo + 1e-6 && b < hi - 1e-6 && b <= axis.Length).OrderBy(b => b))
                if (result.Count == 0 || s - result[result.Count - 1] > 1e-4) result.Add(s);
            return result;
        }

        /// <summary>
        /// The lean concrete top under an automatic apron with its wings: the outer wing edges from root to tip,
        /// widened by the lean overhang, on the apron's sloped support plane, one apron thickness down.
        /// </summary>
        private static List<Point3d> BuildAutoMouthLeanTopBoundary(InlineApronWingOuterEdge left, InlineApronWingOuterEdge right,
            Vector3d toward, double outwardSlope, double apronThickness, double leanOverhang)
        {
            // The lean top lies one apron thickness below the shifted support-plane points.
            Vector3d down = Vector3d.ZAxis * apronThickness;
            // The order is left root, left tip, right tip, right root, so the four points run
            // round the mouth as one loop. At the tips the overhang also extends along the wing
            // direction.
            var points = new List<Point3d>
            {
                ShiftPointOnSupportPlane(left.StartOuter, left.OutsideWidth * leanOverhang, toward, outwardSlope) - down,
                ShiftPointOnSupportPlane(left.EndOuter, (left.OutsideWidth + left.WingDirection) * leanOverhang, toward, outwardSlope) - down,
                ShiftPointOnSupportPlane(right.EndOuter, (right.OutsideWidth + right.WingDirection) * leanOverhang, toward, outwardSlope) - down,
                ShiftPointOnSupportPlane(right.StartOuter, right.OutsideWidth * leanOverhang, toward, outwardSlope) - down
            };
            return RemoveNearDuplicatePoints(points);
        }
    }
}
