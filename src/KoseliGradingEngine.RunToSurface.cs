/*
 * Grades from a feature line out to a TIN surface and records the inputs and outputs on the source
 * object. Run fills in a step id and dispatches on the criterion; RunToSurface does the surface
 * case inside one document lock and one transaction. It finds daylight points along each segment
 * and at each corner, then builds the daylight feature line and, if asked, helper corner lines,
 * hatching and tie lines. It then clips and cleans the boundary, rebuilds the daylight line if the
 * path changed, and can build a grading TIN bounded by the result. SaveAssociation writes
 * everything as KEY=value text into the source's extension dictionary before the commit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices;
using Acad = Autodesk.AutoCAD.ApplicationServices.Application;
using DBPoint = Autodesk.AutoCAD.DatabaseServices.DBPoint;

namespace _valmeTia
{
    internal static partial class KoseliGradingEngine
    {
        /// <summary>
        /// Stores the options and result as text entries of the form KEY=value in one Xrecord under
        /// AssociationDictionaryKey, then copies the same list into a per-step record. Keys for id
        /// lists such as CORNER or HATCHLINE repeat once per id, so a reader must expect duplicate
        /// keys. Their order follows the lists in the result.
        /// </summary>
        private static void SaveAssociation(Transaction tr,
            FeatureLine source,
            KoseliGradingOptions options,
            KoseliGradingResult result)
        {
            // A null argument makes this return silently, so nothing is recorded and the caller is
            // not told.
            if (tr == null || source == null || options == null || result == null) return;
            // RunToSurface opens the source ForRead, so it must be upgraded to write before an
            // extension dictionary can be created on it.
            if (source.ExtensionDictionary.IsNull)
            {
                source.UpgradeOpen();
                source.CreateExtensionDictionary();
            }

            DBDictionary dict = tr.GetObject(source.ExtensionDictionary, OpenMode.ForWrite) as DBDictionary;
            if (dict == null) return;

            Xrecord xr;
            // An existing record is reused and overwritten, so running again replaces the stored
            // data instead of adding a second record.
            if (dict.Contains(AssociationDictionaryKey))
            {
                xr = tr.GetObject(dict.GetAt(AssociationDictionaryKey), OpenMode.ForWrite) as Xrecord;
            }
            else
            {
                xr = new Xrecord();
                dict.SetAt(AssociationDictionaryKey, xr);
                // A new object has to be added to the transaction so that it is committed or
                // rolled back with the other edits.
                tr.AddNewlyCreatedDBObject(xr, true);
            }
            // The as-cast gives null when the key holds something other than an Xrecord, and in
            // that case nothing is written.
            if (xr == null) return;

            List<TypedValue> values = new List<TypedValue>();
            // Each entry is one DxfCode.Text value; a null value is stored as an empty string
            // after the "=", so "GROUPID=" means no group id.
            Action<string, string> add = delegate(string key, string value)
            {
                values.Add(new TypedValue((int)DxfCode.Text, key + "=" + (value ?? string.Empty)));
            };

            add("VERSION", "6");
            add("STEPID", options.StepId);
            add("STEPORDER", options.StepOrder.ToString(CultureInfo.InvariantCulture));
            add("GROUPID", options.GroupId);
            add("GROUPNAME", options.GroupName);
            add("CRITERION", ((int)options.Criterion).ToString(CultureInfo.InvariantCulture));
            add("TARGET", HandleText(options.TargetSurfaceId));
            add("TARGETFL", HandleText(options.TargetFeatureLineId));
            add("USERANGE", options.UseSourceRange ? "1" : "0");
            add("RANGESTART", Inv(options.SourceRangeStart2D));
            add("RANGEEND", Inv(options.SourceRangeEnd2D));
            add("RANGETOTAL", Inv(options.SourceRangeTotal2D));
            add("SINGLEH", Inv(options.SingleHorizontal));
            add("SINGLEV", Inv(options.SingleVertical));
            add("SINGLESLOPE", Inv(options.SingleSlope));
            add("HORIZONTALDIST", Inv(options.HorizontalDistance));
            add("TARGETELEV", Inv(options.TargetElevation));
            add("VERTSIGN", options.VerticalDirectionSign.ToString(CultureInfo.InvariantCulture));
            add("CUTH", Inv(options.CutHorizontal));
            add("CUTV", Inv(options.CutVertical));
            add("FILLH", Inv(options.FillHorizontal));
            add("FILLV", Inv(options.FillVertical));
            add("CUTSLOPE", Inv(options.CutSlope));
            add("FILLSLOPE", Inv(options.FillSlope));
            add("MAXDIST", Inv(options.MaxSearchDistance));
            add("CORNERS", options.CreateCornerFeatureLines ? "1" : "0");
            add("CREATESURFACE", options.CreateGradingSurface ? "1" : "0");
            add("CREATETOTALSURFACE", options.CreateTotalGradingSurface ? "1" : "0");
            add("SURFACENAME", options.GradingSurfaceName);
            add("GENERATEDFLNAME", options.GeneratedFeatureLineName);
            add("HATCH", options.CreateSlopeHatching ? "1" : "0");
            add("SPACING", Inv(options.HatchSpacing));
            add("CUTLAYER", options.CutGradingLayerName);
            add("FILLLAYER", options.FillGradingLayerName);
            add("BETWEENLAYER", options.BetweenLayerName);
            // OPEN appears only when a side point was given, which open source lines require and
            // closed ones do not, so readers must treat it as optional.
            if (options.OpenSidePoint != null)
            {
                Point3d p = options.OpenSidePoint.Value;
                add("OPEN", Inv(p.X) + "|" + Inv(p.Y) + "|" + Inv(p.Z));
            }
            add("DAYLIGHT", HandleText(result.DaylightFeatureLineId));
            add("GRADINGSURFACE", HandleText(result.GradingSurfaceId));
            add("RESULTSURFACENAME", result.GradingSurfaceName);
            add("DAYPOINTS", result.DaylightPointCount.ToString(CultureInfo.InvariantCulture));
            // One entry per id keeps the list length unbounded; an empty list writes no entries
            // for that key.
            foreach (ObjectId id in result.CornerFeatureLineIds) add("CORNER", HandleText(id));
            foreach (ObjectId id in result.HatchLineIds) add("HATCHLINE", HandleText(id));
            foreach (ObjectId id in result.SurfaceTieLineIds) add("TIELINE", HandleText(id));
            foreach (ObjectId id in result.SurfaceEdgeLineIds) add("SURFACEEDGELINE", HandleText(id));
            foreach (ObjectId id in result.IntersectionLineIds) add("INTERSECTIONLINE", HandleText(id));
            // Assigning Data replaces all earlier content, so ids from a previous run that are no
            // longer in the result disappear from this record.
            xr.Data = new ResultBuffer(values.ToArray());
            // The same value list is also kept per step, so several steps on one source line each
            // keep their own copy while the main record holds the latest run.
            SaveStepAssociationRecord(tr, source, options.StepId, values);
        }

        /// <summary>
        /// Keeps a nested dictionary under StepsDictionaryKey on the source, holding one Xrecord
        /// per step keyed "STEP_" plus the step id. A step id seen before overwrites its own record
        /// and leaves the others alone.
        /// </summary>
        private static void SaveStepAssociationRecord(Transaction tr,
            FeatureLine source,
            string stepId,
            List<TypedValue> values)
        {
            if (tr == null || source == null || values == null) return;
            // A blank id gets a fresh 32-character GUID in "N" format, so each such call makes a
            // new record instead of overwriting one.
            if (string.IsNullOrWhiteSpace(stepId)) stepId = Guid.NewGuid().ToString("N");
            if (source.ExtensionDictionary.IsNull)
            {
                source.UpgradeOpen();
                source.CreateExtensionDictionary();
            }

            DBDictionary root = tr.GetObject(source.ExtensionDictionary, OpenMode.ForWrite) as DBDictionary;
            if (root == null) return;

            DBDictionary steps;
            if (root.Contains(StepsDictionaryKey))
            {
                steps = tr.GetObject(root.GetAt(StepsDictionaryKey), OpenMode.ForWrite) as DBDictionary;
            }
            else
            {
                steps = new DBDictionary();
                root.SetAt(StepsDictionaryKey, steps);
                tr.AddNewlyCreatedDBObject(steps, true);
            }
            if (steps == null) return;

            // For example, step id "a1" gives the key "STEP_a1".
            string xrecordKey = "STEP_" + stepId;
            Xrecord xr;
            if (steps.Contains(xrecordKey))
            {
                xr = tr.GetObject(steps.GetAt(xrecordKey), OpenMode.ForWrite) as Xrecord;
            }
            else
            {
                xr = new Xrecord();
                steps.SetAt(xrecordKey, xr);
                tr.AddNewlyCreatedDBObject(xr, true);
            }
            // Data is replaced as a whole, as with the main record.
            if (xr != null) xr.Data = new ResultBuffer(values.ToArray());
        }

        /// <summary>
        /// Public entry point. Criteria other than Distance, Elevation and BetweenFeatureLines,
        /// including the surface criterion, go to RunToSurface.
        /// </summary>
        public static KoseliGradingResult Run(Document doc,
            KoseliGradingOptions options)
        {
            if (doc == null) throw new ArgumentNullException("doc");
            if (options == null) throw new ArgumentNullException("options");
            // The id is written back into options before dispatch, so the caller and the stored
            // association both see the same generated id.
            if (string.IsNullOrWhiteSpace(options.StepId))
                options.StepId = Guid.NewGuid().ToString("N");

            switch (options.Criterion)
            {
                case GradingCriterion.Distance:
                    return RunToDistance(doc, options);
                case GradingCriterion.Elevation:
                    return RunToElevation(doc, options);
                case GradingCriterion.BetweenFeatureLines:
                    return RunBetweenFeatureLines(doc, options);
                default:
                    return RunToSurface(doc, options);
            }
        }

        /// <summary>
        /// Grades the source feature line to a target TIN surface with sharp daylight corners.
        /// Every edit happens in one transaction; if anything throws before Commit, the disposed
        /// transaction rolls back all the objects created so far.
        /// </summary>
        private static KoseliGradingResult RunToSurface(Document doc,
            KoseliGradingOptions options)
        {
            if (doc == null) throw new ArgumentNullException("doc");
            if (options == null) throw new ArgumentNullException("options");
            // Slopes and search distance are checked before the document is locked; zero or
            // negative values throw at once.
            if (options.CutSlope <= 0 || options.FillSlope <= 0)
                throw new ArgumentException("Yarma ve dolgu eğimleri sıfırdan büyük olmalıdır.");
            if (options.MaxSearchDistance <= 0)
                throw new ArgumentException("Maksimum arama mesafesi sıfırdan büyük olmalıdır.");

            Database db = doc.Database;
            KoseliGradingResult result = new KoseliGradingResult();

            // The lock and the transaction cover every database change below; the result message
            // is built only after the commit.
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // The false argument refuses erased objects, and the as-casts turn a wrong object
                // type into null, which the checks below report.
                FeatureLine source = tr.GetObject(options.SourceFeatureLineId,
                    OpenMode.ForRead, false) as FeatureLine;
                TinSurface target = tr.GetObject(options.TargetSurfaceId,
                    OpenMode.ForRead, false) as TinSurface;

                if (source == null)
                    throw new InvalidOperationException("Kaynak FeatureLine okunamadı.");
                if (target == null)
                    throw new InvalidOperationException("Hedef nesne TIN yüzeyi değil.");

                bool sourceClosed;
                bool capsuleLoop;
                List<Point3d> effectiveClosedPath;
                // Returns the vertices to grade, which may be trimmed by the source range options,
                // and sets the closed flag, the capsule-loop flag and the closed path used for
                // orientation.
                List<Point3d> sourcePoints = GetEffectiveSourceVertices(source,
                    options, out sourceClosed, out capsuleLoop, out effectiveClosedPath);
                // At least two vertices are needed to form one segment.
                if (sourcePoints.Count < 2)
                    throw new InvalidOperationException("Seçilen grading başlangıç/bitiş aralığı yeterli FeatureLine geometrisi içermiyor.");

                // openSign chooses which side of the line the slope goes to and is passed into
                // segment building and later topology cleanup.
                double openSign;
                if (sourceClosed)
                {
                    // The winding of a closed path fixes the side: positive signed area gives -1
                    // and negative area gives +1. An area under 1e-8 has no reliable orientation
                    // and is rejected.
                    double area = SignedArea(effectiveClosedPath);
                    if (Math.Abs(area) < 1e-8)
                        throw new InvalidOperationException("Kapalı FeatureLine alanı hesaplanamadı.");
                    openSign = area > 0 ? -1.0 : 1.0;
                }
                else if (options.OpenSidePoint != null)
                {
                    // An open line has no winding, so the side comes from the user-picked point;
                    // without one the run stops.
                    openSign = DetermineOpenSide(sourcePoints,
                        options.OpenSidePoint.Value);
                }
                else
                {
                    throw new InvalidOperationException(
                        "Açık FeatureLine için şev tarafı seçilmedi.");
                }
                List<GradeSegment> segments = BuildSegments(sourcePoints,
                    capsuleLoop, openSign);
                if (segments.Count == 0)
                    throw new InvalidOperationException(
                        "Geçerli FeatureLine segmenti bulunamadı.");

                List<Point3d> boundary = new List<Point3d>();
                List<CornerPair> cornerPairs = new List<CornerPair>();
                List<ObjectId> cornerObjectIds = new List<ObjectId>();
                List<ObjectId> hatchObjectIds = new List<ObjectId>();

                // Looped path: every vertex is a corner between the previous and current segment,
                // with wrap-around. For 4 segments, i = 0 gives previousIndex (0 - 1 + 4) % 4 = 3,
                // so the first corner joins the last and first segments.
                if (capsuleLoop)
                {
                    int total = segments.Count;
                    for (int i = 0; i < total; i++)
                    {
                        int previousIndex = (i - 1 + total) % total;
                        GradeSegment previous = segments[previousIndex];
                        GradeSegment current = segments[i];
                        Point3d sourceCorner = current.Start;

                        Point3d sharp;
                        // The plane-to-plane corner solve is tried first; if it fails, an averaged
                        // ray from the corner is used and a warning is recorded; if both fail the
                        // whole run throws.
                        bool ok = TrySolveSharpCorner(target,
                            sourceCorner,
                            previous,
                            current,
                            options, out sharp);
                        if (!ok)
                        {
                            DayPoint avgPoint;
                            if (!TryAverageCornerRay(target, sourceCorner,
                                previous, current, options, out avgPoint))
                            {
                                throw new InvalidOperationException(
                                    "Köşe noktasında hedef yüzeyle şev kesişimi bulunamadı. Kaynak nokta: " +
                                    FormatPoint(sourceCorner));
                            }
                            sharp = avgPoint.Point;
                            result.Warnings.Add(
                                "Bir köşede düzlem-düzlem çözümü yerine güvenli yedek köşe ışını kullanıldı: " +
                                FormatPoint(sourceCorner));
                        }

                        AddUnique(boundary, sharp);
                        // Mode counts a daylight point at the same height as the source as cut,
                        // because the test is >=.
                        cornerPairs.Add(new CornerPair()
                        {
                            Source = sourceCorner,
                            Daylight = sharp,
                            Meaningful = IsMeaningfulBreak(previous, current),
                            Mode = sharp.Z >= sourceCorner.Z ? SlopeMode.Cut : SlopeMode.Fill
                        });

                        // Only interior samples are added, because the segment ends are already
                        // covered by the corner daylight points. With 5 samples, indices 1 to 3
                        // are added; with 2 or fewer, none are.
                        List<DayPoint> samples = SampleSegment(target, current, options);
                        for (int j = 1; j < samples.Count - 1; j++)
                            AddUnique(boundary, samples[j].Point);
                    }
                }
                else
                {
                    // Open path: the boundary goes start daylight, then interior samples and
                    // corners in segment order, then end daylight. Corners are only made between
                    // consecutive segments, so n segments give n - 1 corner pairs.
                    DayPoint first;
                    if (!TryDaylightPoint(target, segments[0].Start, segments[0], options,
                        out first))
                        throw new InvalidOperationException(
                            "FeatureLine başlangıcında hedef yüzeyle şev kesişimi bulunamadı.");
                    AddUnique(boundary, first.Point);

                    for (int i = 0; i < segments.Count; i++)
                    {
                        GradeSegment segment = segments[i];
                        List<DayPoint> segmentPoints = SampleSegment(target, segment, options);
                        for (int j = 1; j < segmentPoints.Count - 1; j++)
                            AddUnique(boundary, segmentPoints[j].Point);
                        if (i < segments.Count - 1)
                        {
                            GradeSegment next = segments[i + 1];

                            Point3d angleCorner = segment.End;
                            Point3d sharp;
                            bool ok = TrySolveSharpCorner(target,
                                angleCorner,
                                segment,
                                next,
                                options, out sharp);
                            if (!ok)
                            {
                                DayPoint avgPoint;
                                if (!TryAverageCornerRay(target, angleCorner,
                                    segment, next, options, out avgPoint))
                                {
                                    throw new InvalidOperationException(
                                        "Kırık noktada hedef yüzeyle şev kesişimi bulunamadı. Kaynak nokta: " +
                                        FormatPoint(angleCorner));
                                }
                                sharp = avgPoint.Point;
                                result.Warnings.Add(
                                    "Bir kırık noktada düzlem-düzlem çözümü yerine güvenli yedek köşe ışını kullanıldı: " +
                                    FormatPoint(angleCorner));
                            }

                            AddUnique(boundary, sharp);
                            cornerPairs.Add(new CornerPair()
                            {
                                Source = angleCorner,
                                Daylight = sharp,
                                Meaningful = IsMeaningfulBreak(segment, next),
                                Mode = sharp.Z >= angleCorner.Z ? SlopeMode.Cut : SlopeMode.Fill
                            });
                        }
                    }
                    DayPoint last;
                    if (!TryDaylightPoint(target, segments[segments.Count - 1].End,
                        segments[segments.Count - 1], options, out last))
                        throw new InvalidOperationException(
                            "FeatureLine bitişinde hedef yüzeyle şev kesişimi bulunamadı.");
                    AddUnique(boundary, last.Point);
                }

                // A loop needs at least 3 boundary points to enclose an area; an open daylight
                // line needs at least 2.
                if (boundary.Count < (capsuleLoop ? 3 : 2))
                    throw new InvalidOperationException(
                        "Daylight FeatureLine üretmek için yeterli kesişim noktası bulunamadı.");

                // The first daylight line takes the source's layer and style; it may be erased and
                // rebuilt below once clipping and cleanup are done.
                ObjectId dayId = CreateFeatureLineFromPoints(tr, db, boundary,
                    capsuleLoop, source.LayerId, source.StyleId, options.GeneratedFeatureLineName);
                CaptureGeneratedFeatureLineName(tr, dayId, options);
                result.DaylightFeatureLineId = dayId;
                result.DaylightPointCount = boundary.Count;

                if (options.CreateCornerFeatureLines)
                {
                    foreach (CornerPair pair in cornerPairs)
                    {
                        if (!pair.Meaningful) continue; // tangent/collinear
                        // Chords shorter than 0.0001 horizontally are skipped, since source and
                        // daylight points almost coincide there.
                        if (HorizontalDistance(pair.Source, pair.Daylight) < 0.0001) continue;
                        List<Point3d> chord = new List<Point3d>();
                        chord.Add(pair.Source);
                        chord.Add(pair.Daylight);
                        ObjectId helperId = CreateFeatureLineFromPoints(tr, db, chord,
                            false, source.LayerId, source.StyleId, null);
                        cornerObjectIds.Add(helperId);
                        result.CornerFeatureLineIds.Add(helperId);
                        result.CornerFeatureLineCount += 1;
                    }
                }

                ObjectId cutLayerId = ObjectId.Null;
                ObjectId fillLayerId = ObjectId.Null;
                // Blank layer names from the options fall back to fixed default names for cut and
                // fill.
                if (options.CreateSlopeHatching)
                {
                    cutLayerId = EnsureGradingLayer(tr, db,
                        string.IsNullOrWhiteSpace(options.CutGradingLayerName) ? "PELNEVIO_GRADING_KAZI" : options.CutGradingLayerName,
                        1);
                    fillLayerId = EnsureGradingLayer(tr, db,
                        string.IsNullOrWhiteSpace(options.FillGradingLayerName) ? "PELNEVIO_GRADING_DOLGU" : options.FillGradingLayerName,
                        3);
                    hatchObjectIds = CreateSlopeHatches(tr, db, target,
                        segments, cornerPairs, capsuleLoop, options,
                        cutLayerId, fillLayerId);
                    result.HatchLineIds.AddRange(hatchObjectIds);
                    result.HatchLineCount = hatchObjectIds.Count;
                }

                // Tie lines are made whenever a surface or hatching is requested, not only for
                // surfaces.
                bool needsInternalTie = options.CreateGradingSurface
                    || options.CreateTotalGradingSurface
                    || options.CreateSlopeHatching;

                if (needsInternalTie)
                    CreateSurfaceCriterionTieLines(tr, db, target, segments,
                        cornerPairs, capsuleLoop, options, result);

                // This may fill the result's endpoint clip map and corner clip points, which the
                // next steps apply to the boundary.
                ResolveOverlappingGradingFaces(tr, db, sourcePoints, capsuleLoop, result);

                if (result.EndpointClipMap.Count > 0)
                    ApplyEndpointClipMap(boundary, result.EndpointClipMap);
                if (result.CornerClipPoints.Count > 0)
                    ApplySurfaceCornerClips(boundary, cornerPairs, sourcePoints,
                        result.CornerClipPoints);

                // Snapshot taken before cleanup so the cleaned path can be compared with it.
                List<Point3d> finalTargetPoints = new List<Point3d>(boundary);

                int removedGeneratedVertices;
                boundary = CleanGeneratedTargetTopology(boundary, capsuleLoop,
                    sourcePoints, openSign, result.Warnings, out removedGeneratedVertices);

                bool finalEquivalent = PathsEquivalent(finalTargetPoints, boundary);
                // The daylight line is erased and rebuilt when any clip was applied or cleanup
                // changed the path; otherwise the first one stays. The id and point count in the
                // result are refreshed to match.
                if ((result.CornerClipPoints.Count > 0
                    || result.EndpointClipMap.Count > 0) || !finalEquivalent)
                {
                    EraseIfValid(tr, dayId);
                    dayId = CreateFeatureLineFromPoints(tr, db, boundary,
                        capsuleLoop, source.LayerId, source.StyleId, options.GeneratedFeatureLineName);
                    CaptureGeneratedFeatureLineName(tr, dayId, options);
                    result.DaylightFeatureLineId = dayId;
                    result.DaylightPointCount = boundary.Count;
                }

                // Helper corner lines, tie lines and edge lines are then brought into line with
                // the final boundary, so they still meet the rebuilt daylight line.
                if (options.CreateCornerFeatureLines && result.CornerFeatureLineIds.Count > 0)
                    RepairCornerFeatureLinesToFinalTarget(tr, db, result, boundary, capsuleLoop);

                RepairSurfaceTieLinesToFinalTarget(tr, result, boundary, capsuleLoop);
                PruneSurfaceEdgeLinesToFinalTarget(tr, result, boundary, capsuleLoop);

                if (options.CreateGradingSurface || options.CreateTotalGradingSurface)
                {
                    // A blank name falls back to a fixed default; GetUniqueSurfaceName keeps the
                    // new surface from clashing with an existing name.
                    string requestedSurfaceName = string.IsNullOrWhiteSpace(options.GradingSurfaceName)
                        ? "PELNEVIO_GRADING_SURFACE" : options.GradingSurfaceName.Trim();
                    string surfaceName = GetUniqueSurfaceName(tr, requestedSurfaceName);
                    ObjectId surfaceId = TinSurface.Create(db, surfaceName);
                    TinSurface created = tr.GetObject(surfaceId, OpenMode.ForWrite, false)
                        as TinSurface;
                    if (created == null)
                        throw new InvalidOperationException(
                            "Grading Surface oluşturuldu ancak nesne açılamadı.");

                    ObjectIdCollection edgeSources = new ObjectIdCollection();

                    // With a source range, a 3D polyline through the trimmed vertices stands in
                    // for the full source line as a breakline. It is added to SurfaceTieLineIds,
                    // so it is also saved in the association. Without a range, the source feature
                    // line itself is used.
                    if (options.UseSourceRange)
                    {
                        ObjectId tiesLayerId = EnsureInternalBreaklineLayer(tr, db);
                        ObjectId tiesPolyId = Append3DPolyline(tr, db, sourcePoints,
                            false, tiesLayerId);
                        if (!tiesPolyId.IsNull)
                            result.SurfaceTieLineIds.Add(tiesPolyId);
                    }
                    else
                    {
                        edgeSources.Add(options.SourceFeatureLineId);
                    }
                    edgeSources.Add(dayId);
                    foreach (ObjectId id in result.SurfaceTieLineIds)
                        if (!id.IsNull) edgeSources.Add(id);
                    foreach (ObjectId id in result.SurfaceEdgeLineIds)
                        if (!id.IsNull) edgeSources.Add(id);
                    foreach (ObjectId id in result.IntersectionLineIds)
                        if (!id.IsNull) edgeSources.Add(id);

                    // The source edge, daylight line, tie, edge and intersection lines are all
                    // added as standard breaklines, so the surface follows the graded faces.
                    created.BreaklinesDefinition.AddStandardBreaklines(
                        edgeSources, 0.1, 0.0, 0.0, 0.0);

                    try
                    {
                        // Loop: the daylight boundary is the outer limit and the source loop is a
                        // hide boundary, leaving a ring of graded surface around the source.
                        if (capsuleLoop)
                        {
                            Point3dCollection outer = new Point3dCollection();
                            foreach (Point3d p in boundary) outer.Add(p);
                            created.BoundariesDefinition.AddBoundaries(outer,
                                0.1, SurfaceBoundaryType.Outer, true);

                            Point3dCollection inner = new Point3dCollection();
                            foreach (Point3d p in sourcePoints) inner.Add(p);
                            created.BoundariesDefinition.AddBoundaries(inner,
                                0.1, SurfaceBoundaryType.Hide, true);
                        }
                        else
                        {
                            // Open path: the source points forward, followed by the daylight
                            // points in reverse, close a strip polygon. For source A, B, C and
                            // daylight D, E, F the outer ring is A, B, C, F, E, D.
                            Point3dCollection outer = new Point3dCollection();
                            foreach (Point3d p in sourcePoints) outer.Add(p);
                            for (int i = boundary.Count - 1; i >= 0; i--)
                                outer.Add(boundary[i]);
                            created.BoundariesDefinition.AddBoundaries(outer,
                                0.1, SurfaceBoundaryType.Outer, true);
                        }
                    }
                    catch (System.Exception exBoundary)
                    {
                        result.Warnings.Add(
                            "Grading Surface sınır kırpması uygulanamadı: " + exBoundary.Message);
                    }
                    // Rebuild applies the breaklines and boundaries added above.
                    created.Rebuild();

                    result.GradingSurfaceId = surfaceId;
                    result.GradingSurfaceName = surfaceName;
                }

                // Saved inside the same transaction so the association commits or rolls back
                // together with the objects it refers to.
                SaveAssociation(tr, source, options, result);
                tr.Commit();
            }

            // The summary is built after the transaction ends and names the surface only when one
            // was created.
            result.Message = "Araziye keskin köşeli grading oluşturuldu. Daylight noktası: " +
                result.DaylightPointCount +
                ", yardımcı köşe FeatureLine: " + result.CornerFeatureLineCount +
                ", 3B şev taraması: " + result.HatchLineCount +
                ", kesişim hattı: " + result.IntersectionLineIds.Count +
                (result.GradingSurfaceId.IsNull
                    ? "."
                    : ", Surface: " + result.GradingSurfaceName + ".");
            return result;
        }
    }
}
