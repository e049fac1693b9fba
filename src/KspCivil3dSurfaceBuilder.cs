/*
 * Builds a Civil 3D TIN surface from a KSP cross-section model placed along a KTB alignment.
 * Create checks its inputs and gets plan-space sections, either from a precomputed topology or
 * from the geometry engine. Then, under one document lock and one transaction, it creates the
 * surface and adds either raw vertices or cross-section breaklines (one call per section, or one
 * batch call fed by hidden 3D polylines). It can also add longitudinal breaklines chained by point
 * code and occurrence, and outer and hide boundaries taken from the topology. The surface is
 * rebuilt once, sampled elevations are compared with the source points, and the counts and
 * warnings are returned in one result object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;

namespace _valmeTia
{
    /// <summary>
    /// Holds no fields, so every helper works only on the transaction, surface, sections or options
    /// passed in, and calls share no state between builds.
    /// </summary>
    internal static class KspCivil3dSurfaceBuilder
    {
        /// <summary>
        /// Throws before touching the drawing when the document, the Civil document or either model
        /// is missing or empty, or when the alignment fails validation. After that, every drawing
        /// change happens inside the single transaction, which is committed only after the rebuild
        /// and the elevation check succeed.
        /// </summary>
        public static KspCivilSurfaceBuildResult Create(
            Autodesk.AutoCAD.ApplicationServices.Document doc,
            CivilDocument civilDoc,
            KtbCivilModel alignmentModel,
            KspCivilModel model,
            KspCivilSurfaceBuildOptions options)
        {
            if (doc == null) throw new ArgumentNullException("doc");
            if (civilDoc == null) throw new ArgumentNullException("civilDoc");
            if (alignmentModel == null || alignmentModel.Elements.Count == 0)
                throw new InvalidOperationException("KTB güzergâh modeli boş.");
            if (model == null || model.Sections.Count == 0)
                throw new InvalidOperationException("KSP/KSE modeli boş.");
            // A null options object falls back to the defaults instead of failing, so every later
            // options read is non-null.
            if (options == null) options = new KspCivilSurfaceBuildOptions();
            // Only an explicit invalid report stops the build; a null report is treated as
            // passing.
            KtbValidationReport validation = KtbKspCivilParser.Validate(alignmentModel);
            if (validation != null && !validation.IsValid)
                throw new InvalidOperationException("KTB geometrisi hatalı olduğu için KSP yüzeyi oluşturulmadı.");

            Report(options, 2, "KSP plan geometrisi hazırlanıyor...");
            // Reusing the topology's PlanSections means the surface points and the boundary loops
            // added later come from the same analysis.
            KspSurfaceTopologyResult precomputedTopology = options.PrecomputedTopology;
            List<KspPlanSection> planSections = precomputedTopology != null && precomputedTopology.PlanSections != null
                ? precomputedTopology.PlanSections
                : KtbGeometryEngine.TransformSections(alignmentModel, model, options.IncludedCodes);
            // A single section cannot span an area, so fewer than two usable sections is rejected
            // before any drawing object is created.
            if (planSections.Count < 2)
                throw new InvalidOperationException("Yüzey için en az iki kullanılabilir KSP kesiti gerekir.");

            if (options.AddTopologicalBoundary)
            {
                // Topology is analysed here only when boundaries are wanted and the caller
                // supplied none; a supplied but invalid topology still throws below, with its own
                // ErrorMessage appended.
                if (precomputedTopology == null)
                {
                    Report(options, 4, "Topolojik sınır hazırlanıyor...");
                    precomputedTopology = KspSurfaceTopologyEngine.Analyze(alignmentModel, model, options.IncludedCodes, new KspSurfaceTopologyOptions());
                }
                if (precomputedTopology == null || !precomputedTopology.IsValid)
                {
                    throw new InvalidOperationException(
                        "KSP topolojik dış sınırı doğrulanamadı. " +
                        (precomputedTopology == null ? string.Empty : precomputedTopology.ErrorMessage));
                }
            }

            Database db = doc.Database;
            KspCivilSurfaceBuildResult result = new KspCivilSurfaceBuildResult();
            // Stored even when boundaries were not requested, so callers get back whatever
            // topology was supplied, or null.
            result.Topology = precomputedTopology;

            // The lock and the single transaction make all objects created below (surface, layer,
            // breakline polylines) part of one unit that is committed together at the end.
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // An explicit style id wins; otherwise the drawing's first surface style is used.
                ObjectId styleId = ResolveSurfaceStyleId(civilDoc, options.StyleId);
                // A blank name becomes the default base name and any other name is trimmed, then
                // both are made unique against existing surface names.
                string surfaceName = MakeUniqueSurfaceName(civilDoc, tr,
                    string.IsNullOrWhiteSpace(options.Name) ? "KSP_YUZEY" : options.Name.Trim());

                Report(options, 8, "TIN Surface oluşturuluyor...");
                ObjectId surfaceId = TinSurface.Create(surfaceName, styleId);
                TinSurface surface = tr.GetObject(surfaceId, OpenMode.ForWrite) as TinSurface;
                if (surface == null) throw new InvalidOperationException("Civil 3D TIN Surface oluşturulamadı.");

                // Counts every point of every section; for example, 3 sections of 12 points gives
                // 36, and fewer than 3 in total cannot form a triangle.
                int vertexCount = planSections.Sum(x => x.Points.Count);
                if (vertexCount < 3) throw new InvalidOperationException("Yüzey oluşturmak için en az 3 KSP noktası gerekir.");
                result.VertexCount = vertexCount;
                // Sections the transform dropped; for example, 120 model sections yielding 117
                // plan sections reports 3 skipped.
                result.SkippedStationCount = model.Sections.Count - planSections.Count;

                // Raw vertices are added only when cross-section breaklines are off, because those
                // breaklines already carry the section points into the TIN. A section with fewer
                // than two points then adds nothing.
                if (!options.AddCrossSectionBreaklines)
                {
                    Report(options, 12, "KSP noktaları yüzeye ekleniyor...");
                    Point3dCollection vertices = new Point3dCollection();
                    foreach (KspPlanSection section in planSections)
                        foreach (KspPlanPoint point in section.Points)
                            vertices.Add(ToPoint3d(point));
                    surface.AddVertices(vertices);
                }

                if (options.AddCrossSectionBreaklines)
                {
                    int sectionCount = planSections.Count;
                    // The threshold is raised to at least 10. With a threshold of 5, 8 sections
                    // use the per-section path and 12 sections use the batch path.
                    bool useBatchBreaklines =
                        options.UseBatchCrossSectionBreaklines &&
                        sectionCount >= Math.Max(10, options.BatchCrossSectionThreshold);

                    if (useBatchBreaklines)
                    {
                        // A blank layer name falls back to the default source layer name; any
                        // other name is trimmed.
                        string breaklineSourceLayer = string.IsNullOrWhiteSpace(options.BreaklineSourceLayerName)
                            ? "1E1_KSP_BREAKLINE_SRC"
                            : options.BreaklineSourceLayerName.Trim();
                        // The batch path needs real drawing entities as breakline sources, so they
                        // are placed on a layer that is kept off and non-plottable.
                        ObjectId breaklineSourceLayerId = EnsureHiddenBreaklineLayer(tr, db, breaklineSourceLayer);
                        ObjectIdCollection breaklineSources = new ObjectIdCollection();
                        BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                        BlockTableRecord modelSpace = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;

                        for (int i = 0; i < sectionCount; i++)
                        {
                            KspPlanSection section = planSections[i];
                            Point3dCollection orderedPoints = ToOrderedSectionPoints(section);
                            if (orderedPoints.Count >= 2)
                            {
                                ObjectId sourceId = CreateBreaklinePolyline3d(tr, modelSpace, breaklineSourceLayerId, orderedPoints);
                                if (!sourceId.IsNull)
                                {
                                    breaklineSources.Add(sourceId);
                                    result.CrossSectionBreaklineCount++;
                                }
                            }
                            // Reports on every 64th section and on the last one, mapping progress
                            // into 14 to 42; for example, i = 64 of 128 gives 14 + round(28 × 65 /
                            // 128) = 28.
                            if ((i % 64) == 0 || i == sectionCount - 1)
                            {
                                int progress = 14 + (int)Math.Round(28.0 * (i + 1) / Math.Max(1, sectionCount));
                                Report(options, progress, "Hızlı breakline kaynakları: " + (i + 1).ToString() + " / " + sectionCount.ToString());
                            }
                        }

                        // All source polylines go to the surface in one AddStandardBreaklines
                        // call, instead of one call per section.
                        if (breaklineSources.Count > 0)
                        {
                            Report(options, 46, breaklineSources.Count.ToString() + " enkesit breakline tek operasyonda ekleniyor...");
                            surface.BreaklinesDefinition.AddStandardBreaklines(
                                breaklineSources,
                                SafeMidOrdinate(options.MidOrdinateDistance),
                                Math.Max(0, options.MaximumDistance),
                                Math.Max(0, options.WeedingDistance),
                                Math.Max(0, options.WeedingAngle));
                            // Records how many hidden polylines stay in the drawing and on which
                            // layer, so callers can find them.
                            result.HiddenBreaklineSourceCount = breaklineSources.Count;
                            result.BreaklineSourceLayerName = breaklineSourceLayer;
                        }
                    }
                    else
                    {
                        // This path adds each section's points directly, without creating drawing
                        // entities.
                        for (int i = 0; i < sectionCount; i++)
                        {
                            KspPlanSection section = planSections[i];
                            Point3dCollection orderedPoints = ToOrderedSectionPoints(section);
                            if (orderedPoints.Count >= 2)
                            {
                                surface.BreaklinesDefinition.AddStandardBreaklines(
                                    orderedPoints,
                                    SafeMidOrdinate(options.MidOrdinateDistance),
                                    Math.Max(0, options.MaximumDistance),
                                    Math.Max(0, options.WeedingDistance),
                                    Math.Max(0, options.WeedingAngle));
                                result.CrossSectionBreaklineCount++;
                            }
                            // Reports on every 32nd section and on the last one, over 14 to 62;
                            // for example, i = 32 of 64 gives 14 + round(48 × 33 / 64) = 39.
                            if ((i % 32) == 0 || i == sectionCount - 1)
                            {
                                int progress = 14 + (int)Math.Round(48.0 * (i + 1) / Math.Max(1, sectionCount));
                                Report(options, progress, "Enkesit breakline: " + (i + 1).ToString() + " / " + sectionCount.ToString());
                            }
                        }
                    }
                }

                if (options.AddLongitudinalBreaklines)
                {
                    Report(options, 64, "Boyuna breakline zincirleri hazırlanıyor...");
                    result.LongitudinalBreaklineCount = AddLongitudinalBreaklines(surface, planSections, options, result.Warnings);
                }

                // Each loop is closed before being added; a loop that yields fewer than 4 points
                // (3 corners plus the closing point) is skipped. Outer loops are added first, then
                // the hide loops for holes.
                if (options.AddTopologicalBoundary && precomputedTopology != null)
                {
                    foreach (KspBoundaryLoop loop in precomputedTopology.OuterLoops)
                    {
                        Point3dCollection polygon = ToClosedBoundary(loop.Points);
                        if (polygon.Count < 4) continue;
                        surface.BoundariesDefinition.AddBoundaries(polygon, SafeMidOrdinate(options.MidOrdinateDistance), Autodesk.Civil.SurfaceBoundaryType.Outer, true);
                        result.OuterBoundaryCount++;
                        // Counts the loop's own points, not the closing point added by
                        // ToClosedBoundary.
                        result.BoundaryVertexCount += loop.Points.Count;
                    }
                    foreach (KspBoundaryLoop loop in precomputedTopology.HoleLoops)
                    {
                        Point3dCollection polygon = ToClosedBoundary(loop.Points);
                        if (polygon.Count < 4) continue;
                        surface.BoundariesDefinition.AddBoundaries(polygon, SafeMidOrdinate(options.MidOrdinateDistance), Autodesk.Civil.SurfaceBoundaryType.Hide, true);
                        result.HideBoundaryCount++;
                        result.BoundaryVertexCount += loop.Points.Count;
                    }
                    result.BoundaryIntersectionVertexCount = precomputedTopology.BoundaryIntersectionVertexCount;
                    // Topology warnings are passed through into the result's warnings.
                    foreach (string warning in precomputedTopology.Warnings) result.Warnings.Add(warning);
                }

                // A single Rebuild after all vertices, breaklines and boundaries are defined, so
                // the triangulation is computed once.
                Report(options, 82, "TIN üçgenleri kuruluyor (tek rebuild)...");
                surface.Rebuild();
                Report(options, 93, "Yüzey kotları örneklenerek doğrulanıyor...");
                // Runs after the rebuild, since elevation lookups need the final triangles.
                result.MaximumElevationDifference = ValidateSurface(surface, planSections, result.Warnings,
                    options.ValidationSampleLimit, out int checkedCount);
                result.ValidationPointCount = checkedCount;
                result.SurfaceId = surfaceId;
                result.SurfaceName = surfaceName;
                tr.Commit();
                Report(options, 100, "TIN Surface tamamlandı.");
            }

            return result;
        }

        /// <summary>
        /// Sorts by offset so the breakline runs across the section from one side to the other;
        /// SourceOrder breaks ties between equal offsets. A null section or point list gives an
        /// empty collection, which callers skip.
        /// </summary>
        private static Point3dCollection ToOrderedSectionPoints(KspPlanSection section)
        {
            Point3dCollection points = new Point3dCollection();
            if (section == null || section.Points == null) return points;
            foreach (KspPlanPoint point in section.Points
                .OrderBy(x => x.Offset)
                .ThenBy(x => x.SourceOrder))
            {
                points.Add(ToPoint3d(point));
            }
            return points;
        }

        /// <summary>
        /// Returns the layer's id either way. An existing layer is also switched off and made
        /// non-plottable, and any failure while setting those flags is ignored so it cannot stop
        /// the build.
        /// </summary>
        private static ObjectId EnsureHiddenBreaklineLayer(Transaction tr, Database db, string layerName)
        {
            LayerTable lt = tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
            if (lt.Has(layerName))
            {
                LayerTableRecord existing = tr.GetObject(lt[layerName], OpenMode.ForWrite) as LayerTableRecord;
                if (existing != null)
                {
                    try { existing.IsOff = true; } catch { }
                    try { existing.IsPlottable = false; } catch { }
                }
                return lt[layerName];
            }

            // The table was opened for read, so it must be upgraded before a new record can be
            // added.
            lt.UpgradeOpen();
            LayerTableRecord layer = new LayerTableRecord();
            layer.Name = layerName;
            layer.IsOff = true;
            layer.IsPlottable = false;
            ObjectId id = lt.Add(layer);
            tr.AddNewlyCreatedDBObject(layer, true);
            return id;
        }

        /// <summary>
        /// Returns ObjectId.Null for fewer than two points, which the batch loop treats as not
        /// added. Otherwise it appends an open simple 3D polyline to model space on the given
        /// layer.
        /// </summary>
        private static ObjectId CreateBreaklinePolyline3d(
            Transaction tr,
            BlockTableRecord modelSpace,
            ObjectId layerId,
            Point3dCollection points)
        {
            if (points == null || points.Count < 2) return ObjectId.Null;
            Polyline3d poly = new Polyline3d(Poly3dType.SimplePoly, points, false);
            poly.LayerId = layerId;
            ObjectId id = modelSpace.AppendEntity(poly);
            tr.AddNewlyCreatedDBObject(poly, true);
            return id;
        }

        /// <summary>
        /// Groups points by code and occurrence, case-insensitively, so for example every "EP#2"
        /// point along the road forms one chain. Each chain is sorted by station and split where it
        /// breaks continuity, and each piece of two or more points is added as a breakline. Returns
        /// the number of breaklines added.
        /// </summary>
        private static int AddLongitudinalBreaklines(
            TinSurface surface,
            List<KspPlanSection> sections,
            KspCivilSurfaceBuildOptions options,
            List<string> warnings)
        {
            Dictionary<string, List<KspPlanPoint>> groups =
                new Dictionary<string, List<KspPlanPoint>>(StringComparer.OrdinalIgnoreCase);
            foreach (KspPlanSection section in sections)
            {
                foreach (KspPlanPoint point in section.Points)
                {
                    // A null code still gets a key, for example "#2", so those points chain
                    // together.
                    string key = (point.Code ?? string.Empty) + "#" + point.Occurrence.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    List<KspPlanPoint> list;
                    if (!groups.TryGetValue(key, out list))
                    {
                        list = new List<KspPlanPoint>();
                        groups[key] = list;
                    }
                    list.Add(point);
                }
            }

            double maxGap = options.LongitudinalMaxStationGap;
            // A non-positive option means derive the gap from the data. For distinct stations 0,
            // 20, 40, 60 and 100, the spacings are 20, 20, 20 and 40, their median is 20, and
            // maxGap is 70. With no positive spacing the gap is unlimited.
            if (maxGap <= 0)
            {
                List<double> validDeltas = new List<double>();
                List<double> definedStations = sections.Select(x => x.Station).Distinct().OrderBy(x => x).ToList();
                for (int i = 1; i < definedStations.Count; i++)
                {
                    double delta = definedStations[i] - definedStations[i - 1];
                    if (delta > 1e-6) validDeltas.Add(delta);
                }
                double median = Median(validDeltas);
                maxGap = median > 0 ? median * 3.5 : double.PositiveInfinity;
            }

            int added = 0;
            int processed = 0;
            int total = groups.Count;
            foreach (KeyValuePair<string, List<KspPlanPoint>> group in groups)
            {
                processed++;
                List<KspPlanPoint> ordered = group.Value
                    .OrderBy(x => x.Station)
                    .ThenBy(x => x.SourceOrder)
                    .ToList();
                if (ordered.Count < 2) continue;

                List<KspPlanPoint> run = new List<KspPlanPoint>();
                foreach (KspPlanPoint point in ordered)
                {
                    if (run.Count > 0)
                    {
                        KspPlanPoint previous = run[run.Count - 1];
                        double delta = point.Station - previous.Station;
                        double planJump = previous.PlanPoint.DistanceTo(point.PlanPoint);
                        // The allowed plan jump grows with station distance: a delta of 20 allows
                        // max(50, 120) = 120 m, while a delta of 5 allows max(50, 45) = 50 m.
                        double maxReasonableJump = Math.Max(50.0, Math.Abs(delta) * 5.0 + 20.0);
                        // A repeated station (delta near zero) also ends the run, but without a
                        // warning. The gap check comes before the jump check, so a run broken by
                        // both gets only the gap warning.
                        if (delta <= 1e-8 || delta > maxGap || planJump > maxReasonableJump)
                        {
                            // The run collected so far is flushed before the current point starts
                            // a new one; a one-point run is dropped by AddRun.
                            added += AddRun(surface, run, options);
                            if (delta > maxGap)
                                warnings.Add(group.Key + " boyuna zincirinde " + delta.ToString("0.###") + " m KM boşluğu nedeniyle bağlantı bölündü.");
                            else if (planJump > maxReasonableJump)
                                warnings.Add(group.Key + " boyuna zincirinde aşırı plan sıçraması nedeniyle bağlantı bölündü.");
                            run.Clear();
                        }
                    }

                    run.Add(point);
                }

                added += AddRun(surface, run, options);
                // Reports on every 8th group and on the last one, over 64 to 74.
                if ((processed % 8) == 0 || processed == total)
                {
                    int progress = 64 + (int)Math.Round(10.0 * processed / Math.Max(1, total));
                    Report(options, progress, "Boyuna breakline: " + processed.ToString() + " / " + total.ToString());
                }
            }
            return added;
        }

        /// <summary>
        /// Returns 1 when a breakline was added and 0 for a null run or one with fewer than two
        /// points, so callers can sum the results.
        /// </summary>
        private static int AddRun(TinSurface surface, List<KspPlanPoint> run, KspCivilSurfaceBuildOptions options)
        {
            if (run == null || run.Count < 2) return 0;
            Point3dCollection line = new Point3dCollection();
            foreach (KspPlanPoint point in run) line.Add(ToPoint3d(point));
            surface.BreaklinesDefinition.AddStandardBreaklines(
                line,
                SafeMidOrdinate(options.MidOrdinateDistance),
                Math.Max(0, options.MaximumDistance),
                Math.Max(0, options.WeedingDistance),
                Math.Max(0, options.WeedingAngle));
            return 1;
        }

        /// <summary>
        /// Returns 0 for no values, which makes the caller treat the gap as unlimited. For example,
        /// 20, 40, 20 sorts to 20, 20, 40 and gives 20, while 10 and 30 average to 20.
        /// </summary>
        private static double Median(List<double> values)
        {
            if (values == null || values.Count == 0) return 0;
            List<double> sorted = values.OrderBy(x => x).ToList();
            int mid = sorted.Count / 2;
            if ((sorted.Count & 1) == 1) return sorted[mid];
            return (sorted[mid - 1] + sorted[mid]) * 0.5;
        }

        /// <summary>
        /// Plan X and Y with the point's elevation as Z.
        /// </summary>
        private static Point3d ToPoint3d(KspPlanPoint p)
        {
            return new Point3d(p.PlanPoint.X, p.PlanPoint.Y, p.Elevation);
        }

        /// <summary>
        /// Fewer than 3 points gives an empty collection. Otherwise a copy of the first point is
        /// appended when the first and last points are more than 1e-7 apart, so three open corners
        /// become 4 points. Z is 0 for every point.
        /// </summary>
        private static Point3dCollection ToClosedBoundary(List<KtbPoint2> points)
        {
            Point3dCollection polygon = new Point3dCollection();
            if (points == null || points.Count < 3) return polygon;
            foreach (KtbPoint2 point in points) polygon.Add(new Point3d(point.X, point.Y, 0));
            KtbPoint2 first = points[0];
            KtbPoint2 last = points[points.Count - 1];
            if (first.DistanceTo(last) > 1e-7) polygon.Add(new Point3d(first.X, first.Y, 0));
            return polygon;
        }

        /// <summary>
        /// Sampling keeps the check bounded. For 10,000 points and a limit of 2,500, the stride is
        /// 4, so indexes 0, 4 … 9996 are checked, plus the last index 9999 because 9999 % 4 is 3,
        /// giving 2,501 checks. A limit of zero or less checks every point. A point whose lookup
        /// throws is skipped and not counted.
        /// </summary>
        private static double ValidateSurface(TinSurface surface, IEnumerable<KspPlanSection> sections, List<string> warnings, int sampleLimit, out int checkedCount)
        {
            List<KspPlanPoint> allPoints = sections.SelectMany(x => x.Points).ToList();
            checkedCount = 0;
            if (allPoints.Count == 0)
            {
                warnings.Add("TIN kot kontrolü yapılamadı; yüzey yine de oluşturuldu.");
                return 0;
            }

            int stride = 1;
            if (sampleLimit > 0 && allPoints.Count > sampleLimit)
                stride = Math.Max(1, (int)Math.Ceiling(allPoints.Count / (double)sampleLimit));

            double maxDiff = 0;
            for (int i = 0; i < allPoints.Count; i += stride)
            {
                KspPlanPoint point = allPoints[i];
                try
                {
                    double z = surface.FindElevationAtXY(point.PlanPoint.X, point.PlanPoint.Y);
                    double diff = Math.Abs(z - point.Elevation);
                    maxDiff = Math.Max(maxDiff, diff);
                    checkedCount++;
                }
                catch { }
            }
            // Adds the final point when the stride stepped past it, so the end of the data is
            // always checked when there is more than one point.
            if (allPoints.Count > 1 && ((allPoints.Count - 1) % stride) != 0)
            {
                KspPlanPoint last = allPoints[allPoints.Count - 1];
                try
                {
                    double z = surface.FindElevationAtXY(last.PlanPoint.X, last.PlanPoint.Y);
                    double diff = Math.Abs(z - last.Elevation);
                    maxDiff = Math.Max(maxDiff, diff);
                    checkedCount++;
                }
                catch { }
            }
            // At most one coverage warning is added: either that nothing could be checked, or that
            // only a sample was checked. A separate warning is added when the largest difference
            // exceeds 0.02 m.
            if (checkedCount == 0)
                warnings.Add("TIN kot kontrolü yapılamadı; yüzey yine de oluşturuldu.");
            else if (sampleLimit > 0 && allPoints.Count > checkedCount)
                warnings.Add("TIN kot kontrolü performans için " + checkedCount.ToString() + " / " + allPoints.Count.ToString() + " noktada örneklenerek yapıldı.");
            if (checkedCount > 0 && maxDiff > 0.02)
                warnings.Add("Yüzey kot kontrolünde maksimum fark " + maxDiff.ToString("0.0000") + " m.");
            return maxDiff;
        }

        /// <summary>
        /// The percentage is clamped to 0 to 100, and exceptions from the callback are swallowed so
        /// that a failing progress handler cannot abort the build.
        /// </summary>
        private static void Report(KspCivilSurfaceBuildOptions options, int percent, string message)
        {
            if (options == null || options.Progress == null) return;
            try { options.Progress(Math.Max(0, Math.Min(100, percent)), message ?? string.Empty); } catch { }
        }


        /// <summary>
        /// Mid-ordinate values of 0.0001 or less, including zero and negatives, are replaced by
        /// 0.5.
        /// </summary>
        private static double SafeMidOrdinate(double value)
        {
            return value > 0.0001 ? value : 0.5;
        }

        /// <summary>
        /// Throws only when no style was requested and the drawing has no surface styles at all.
        /// </summary>
        private static ObjectId ResolveSurfaceStyleId(CivilDocument civilDoc, ObjectId requested)
        {
            if (!requested.IsNull) return requested;
            if (civilDoc.Styles.SurfaceStyles.Count == 0)
                throw new InvalidOperationException("Çizimde Surface stili bulunamadı.");
            return civilDoc.Styles.SurfaceStyles[0];
        }

        /// <summary>
        /// Gathers the names of existing surfaces case-insensitively within the caller's
        /// transaction, then passes them to the shared naming helper along with the base name.
        /// </summary>
        private static string MakeUniqueSurfaceName(CivilDocument civilDoc, Transaction tr, string baseName)
        {
            HashSet<string> existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ObjectId id in civilDoc.GetSurfaceIds())
            {
                Autodesk.Civil.DatabaseServices.Surface s = tr.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Surface;
                if (s != null) existing.Add(s.Name);
            }
            return KtbCivil3dAlignmentBuilder.MakeUniqueName(baseName, existing);
        }
    }
}
