/*
 * Builds the excavation for a culvert in three phases and then saves. First it checks the inputs
 * and the target TIN surface, and works out the lean-concrete underside footprint from the
 * section's outer loop. That footprint is merged with any inlet and outlet apron bottoms and
 * offset outward by the working space. All source feature lines, entity links and the model are
 * committed in one locked transaction. After that commit, one surface-criterion grading runs from
 * the working boundary, and one between-feature-lines grading runs per qualifying heel. The model
 * is then saved again so the result handles written after the first save are persisted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using _valmeTia.MenfezModulu.Core;
using _valmeTia.MenfezModulu.Geometry;
using _valmeTia.MenfezModulu.Persistence;

namespace _valmeTia.MenfezModulu.Services {
    public sealed partial class CulvertAssemblyBuildService {
        /// <summary>
        /// Gives the partial BuildExcavation hook its body by passing every argument unchanged to
        /// BuildExcavationGrading.
        /// </summary>
        partial void BuildExcavation(Document doc, CulvertAssemblyModel model, ICulvertAxisGeometry axis, ICulvertProfileGeometry invert,
            ICulvertProfileGeometry barrelTop, ICulvertProfileGeometry leanTop, double civilStartStation, CulvertBuildSummary summary)
            => BuildExcavationGrading(doc, model, axis, invert, barrelTop, leanTop, civilStartStation, summary);

        private static void BuildExcavationGrading(
            Document doc,
            CulvertAssemblyModel model,
            ICulvertAxisGeometry axis,
            ICulvertProfileGeometry invertProfile,
            ICulvertProfileGeometry barrelTopProfile,
            ICulvertProfileGeometry leanTopProfile,
            double civilStartStation,
            CulvertBuildSummary summary) {
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            // A missing model or a disabled excavation ends the method quietly with nothing
            // created. Every other missing input below throws, so a half-configured excavation
            // stops before any entity is written.
            if (model == null || model.Excavation == null || !model.Excavation.Enabled) return;
            if (axis == null || invertProfile == null) throw new InvalidOperationException("Kazı grading için menfez ekseni / akar profili çözümlenemedi.");
            if (model.SectionSnapshot == null || model.SectionSnapshot.OuterLoop == null) throw new InvalidOperationException("Kazı grading için menfez tip kesiti bulunamadı.");
            // The excavation floor is taken from the underside of the lean concrete, so lean
            // concrete must be enabled even when only the excavation is wanted.
            if (model.LeanConcrete == null || !model.LeanConcrete.Enabled) throw new InvalidOperationException("Kazı tabanı grobeton ALT yüzünden üretildiği için önce 'Grobeton oluştur' seçeneğini etkinleştirin.");
            if (model.LeanConcrete.GeometrySource != CulvertGeometrySource.BarrelDerived) throw new NotSupportedException("Kazı grading V1.5.0'da gövdeden türetilen grobeton footprint'i ile çalışır.");
            if (string.IsNullOrWhiteSpace(model.Excavation.SurfaceHandle)) throw new InvalidOperationException("Kazı / dolgu grading için hedef arazi TIN Surface seçilmedi.");

            // Computed once and passed to both apron bottom builders, so the inlet and outlet
            // roots are built the same way.
            bool mouthRootUsesProfileNormalSweep = UsesProfileNormalSweepMouthRoot(axis, invertProfile, barrelTopProfile);
            LogExcavation("CONFIG | SurfaceHandle=" + model.Excavation.SurfaceHandle
                + " | WorkingSpace=" + model.Excavation.WorkingSpace.ToString("0.###", CultureInfo.InvariantCulture)
                + " | CutH/V=" + model.Excavation.CutSlopeHorizontalPerVertical.ToString("0.###", CultureInfo.InvariantCulture)
                + " | FillH/V=" + model.Excavation.FillSlopeHorizontalPerVertical.ToString("0.###", CultureInfo.InvariantCulture)
                + " | MaxDaylight=" + model.Excavation.MaxDaylightDistance.ToString("0.###", CultureInfo.InvariantCulture)
                + " | CreateSurface=" + model.Excavation.CreateGradingSurface.ToString()
                + " | CreateHatching=" + model.Excavation.CreateSlopeHatching.ToString());
            double workingSpace = Math.Max(0.0, model.Excavation.WorkingSpace);
            // A cut slope at or below 1e-9 falls back to the shared SlopeHorizontalPerVertical,
            // floored at 0.01. For example, cut 0 with shared 1.5 gives 1.5, and shared 0 gives
            // 0.01. The floor keeps 1.0/cutH finite in the grading options, at no more than 100.
            double cutH = model.Excavation.CutSlopeHorizontalPerVertical > 0.000000001 ? model.Excavation.CutSlopeHorizontalPerVertical : Math.Max(0.01, model.Excavation.SlopeHorizontalPerVertical);
            double fillH = model.Excavation.FillSlopeHorizontalPerVertical > 0.000000001 ? model.Excavation.FillSlopeHorizontalPerVertical : Math.Max(0.01, model.Excavation.SlopeHorizontalPerVertical);
            double heelHperV = Math.Max(0.01, model.Excavation.HeelSlopeHorizontalPerVertical);
            // The daylight search distance is never below 1.0, even when configured as zero or
            // negative.
            double maxDaylight = Math.Max(1.0, model.Excavation.MaxDaylightDistance);
            ObjectId targetSurfaceId = ResolveHandle(doc.Database, model.Excavation.SurfaceHandle);
            if (targetSurfaceId.IsNull || !targetSurfaceId.IsValid) throw new InvalidOperationException("Seçilen arazi TIN Surface artık çizimde bulunamıyor.");
            // A read-only open-close transaction only confirms that the handle resolves to a
            // TinSurface. A wrong target therefore fails before the document is locked or anything
            // is created.
            using (Transaction trSurface = doc.Database.TransactionManager.StartOpenCloseTransaction()) {
                TinSurface targetSurfaceCheck = trSurface.GetObject(targetSurfaceId, OpenMode.ForRead) as TinSurface;
                if (targetSurfaceCheck == null) throw new InvalidOperationException("Seçilen grading hedefi TIN Surface değil.");
                LogExcavation("TARGET_SURFACE_OK | Name=" + targetSurfaceCheck.Name + " | Handle=" + targetSurfaceCheck.Handle.ToString());
                trSurface.Commit();
            }

            double localNegL = double.MaxValue;
            double localPosL = double.MinValue;
            double barrelBottomLocalZ = double.MaxValue;
            // Lateral limits are measured from the section axis. Vertices at L 2 and 6 with AxisL
            // 4 give localNegL -2 and localPosL 2. The lowest vertex Z marks the barrel bottom.
            foreach (CulvertSectionVertex v in model.SectionSnapshot.OuterLoop.Vertices) {
                double rel = v.L - model.SectionSnapshot.AxisL;
                localNegL = Math.Min(localNegL, rel);
                localPosL = Math.Max(localPosL, rel);
                barrelBottomLocalZ = Math.Min(barrelBottomLocalZ, v.Z);
            }
            // The sentinels survive only when the outer loop has no vertices, so an empty section
            // cannot yield an infinite footprint.
            if (localNegL == double.MaxValue || localPosL == double.MinValue || barrelBottomLocalZ == double.MaxValue) throw new InvalidOperationException("Grobeton alt footprint'i için tip kesit sınırları okunamadı.");
            // Overhangs only widen the footprint outward. Negative overhangs are clamped to zero,
            // so the lean footprint is never narrower than the section.
            double leanNeg = localNegL - Math.Max(0.0, model.LeanConcrete.LeftOverhang);
            double leanPos = localPosL + Math.Max(0.0, model.LeanConcrete.RightOverhang);
            // The lean top comes from leanTopProfile when present. Otherwise it is the invert
            // shifted by the gap between the lowest section vertex and InvertZ. For example,
            // invert 100.00, bottom -0.30 and InvertZ 0 give a top of 99.70. A thickness of 0.10
            // then gives a bottom of 99.60.
            Func<double, double> leanBottomElevation = station => {
                double topZ = leanTopProfile != null ? leanTopProfile.GetElevation(station) : invertProfile.GetElevation(station) + (barrelBottomLocalZ - model.SectionSnapshot.InvertZ);
                return topZ - Math.Max(0.0, model.LeanConcrete.Thickness);
            };
            bool hasInletApron = false;
            bool hasOutletApron = false;
            List<Point3d> inletApronBottom = BuildApronBottomBoundaryForExcavation(model.SectionSnapshot, axis, invertProfile, model.Inlet, model.LeanConcrete, mouthRootUsesProfileNormalSweep);
            hasInletApron = inletApronBottom != null && inletApronBottom.Count >= 3;
            List<Point3d> outletApronBottom = BuildApronBottomBoundaryForExcavation(model.SectionSnapshot, axis, invertProfile, model.Outlet, model.LeanConcrete, mouthRootUsesProfileNormalSweep);
            hasOutletApron = outletApronBottom != null && outletApronBottom.Count >= 3;
            // When an apron exists, the barrel strip starts 0.01 inside the axis end, or a quarter
            // of the length if the axis is shorter. A 20 m axis gives a strip from 0.01 to 19.99,
            // which matches the logged StepGap. The end is kept at least 0.0001 past the start.
            double barrelStationStart = hasInletApron ? Math.Min(0.01, axis.Length * 0.25) : 0.0;
            double barrelStationEnd = hasOutletApron ? Math.Max(barrelStationStart + 0.0001, axis.Length - Math.Min(0.01, axis.Length * 0.25)) : axis.Length;

            // This trimmed strip only becomes the separate TABAN_GOVDE feature line. The envelope
            // below uses the full-length footprint instead.
            List<Point3d> barrelBottomOuter = BuildCorridorBoundary(
                axis, barrelStationStart, barrelStationEnd,
                st => leanNeg, st => leanPos, leanBottomElevation,
                0.0, 0.0, 0.5);
            // Uses the same lateral limits and elevations as the trimmed strip but spans the whole
            // axis, so it overlaps any apron bottoms.
            List<Point3d> fullBarrelFootprintBottom = BuildCorridorBoundary(
                axis, 0.0, axis.Length,
                st => leanNeg, st => leanPos, leanBottomElevation,
                0.0, 0.0, 0.5);
            // The full barrel footprint is always the first envelope. Apron bottoms are appended
            // only when they have at least three points.
            List<List<Point3d>> excavationBottomEnvelopes = new List<List<Point3d>>();
            excavationBottomEnvelopes.Add(fullBarrelFootprintBottom);
            int apronEnvelopeCount = 0;
            if (hasInletApron) {
                excavationBottomEnvelopes.Add(inletApronBottom);
                apronEnvelopeCount++;
                LogExcavation("APRON_BOTTOM_INCLUDED | Side=INLET | Pts=" + inletApronBottom.Count.ToString());
            }
            if (hasOutletApron) {
                excavationBottomEnvelopes.Add(outletApronBottom);
                apronEnvelopeCount++;
                LogExcavation("APRON_BOTTOM_INCLUDED | Side=OUTLET | Pts=" + outletApronBottom.Count.ToString());
            }
            // With no apron, the barrel footprint is used directly and the composite builder is
            // skipped.
            List<Point3d> excavationBottomBoundary = apronEnvelopeCount > 0 ? BuildCompositeExcavationBottomBoundary(excavationBottomEnvelopes) : fullBarrelFootprintBottom;

            List<List<Point3d>> excavationWorkingEnvelopes = new List<List<Point3d>>();
            // Each envelope is offset by the working space on its own and merged afterwards.
            // Offsetting before the merge means every component gets its own clearance.
            foreach (List<Point3d> bottomEnvelope in excavationBottomEnvelopes) {
                List<Point3d> workingEnvelope = BuildOutwardWorkingBoundary(bottomEnvelope, workingSpace);
                excavationWorkingEnvelopes.Add(workingEnvelope);
            }
            // A single working envelope, which happens when there are no aprons, is used directly
            // without compositing.
            List<Point3d> excavationWorkingBoundary = excavationWorkingEnvelopes.Count > 1 ? BuildCompositeExcavationBottomBoundary(excavationWorkingEnvelopes) : excavationWorkingEnvelopes[0];
            LogExcavation("BOUNDARY_BUILT | TabanPts=" + excavationBottomBoundary.Count.ToString()
                + " | WorkingPts=" + excavationWorkingBoundary.Count.ToString()
                + " | ApronCount=" + apronEnvelopeCount.ToString());
            LogExcavation("BOUNDARY_ENVELOPES | BottomComponents=" + excavationBottomEnvelopes.Count.ToString()
                + " | WorkingComponents=" + excavationWorkingEnvelopes.Count.ToString()
                + " | Mode=LOWEST_COMPOSITE");
            // Both merged boundaries are checked before the document is locked and before any
            // feature line is written.
            EnsureSimpleBoundary(excavationBottomBoundary, "Çalışma zarfı kaynak footprint sınırı");
            LogExcavation("BOUNDARY_OK | Çalışma zarfı kaynak footprint sınırı");
            EnsureSimpleBoundary(excavationWorkingBoundary, "Çalışma payı sınırı");
            LogExcavation("BOUNDARY_OK | Çalışma payı sınırı");

            // These ids start as Null so the later IsNull checks show which apron lines were
            // created.
            ObjectId barrelBottomFlId = ObjectId.Null;
            ObjectId inletApronBottomFlId = ObjectId.Null;
            ObjectId outletApronBottomFlId = ObjectId.Null;
            ObjectId excavationBottomFlId = ObjectId.Null;
            ObjectId excavationWorkingFlId = ObjectId.Null;
            List<HeelExcavationSeed> heelSeeds = new List<HeelExcavationSeed>();
            // The layers are ensured first so that GetLayerId can find them. All source lines,
            // links, heel lines and the model save are then committed together in this
            // transaction.
            using (doc.LockDocument()) {
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction()) {
                    new CulvertLayerService().EnsureAll(doc.Database, tr);
                    ObjectId leanLayer = GetLayerId(tr, doc.Database, "1E1_MENFEZ_KAZI_GROBETON_ALT");
                    ObjectId excavationWorkingLayer = GetLayerId(tr, doc.Database, "1E1_MENFEZ_KAZI_CALISMA");
                    ObjectId heelExcavationBottomLayer = GetLayerId(tr, doc.Database, "1E1_MENFEZ_TOPUK_KAZI_ALT");
                    ObjectId heelExcavationTargetLayer = GetLayerId(tr, doc.Database, "1E1_MENFEZ_TOPUK_KAZI_UST");
                    // The run tag combines the model id and revision, so feature lines from
                    // different revisions get distinct names.
                    string runShort = ShortId(model.Id) + "_R" + model.Revision.ToString();
                    excavationBottomFlId = CreateFeatureLineFromPoints(tr, doc.Database, excavationBottomBoundary, true, leanLayer, "MFZ_" + runShort + "_TABAN_ALT_ZARF");
                    barrelBottomFlId = CreateFeatureLineFromPoints(tr, doc.Database, barrelBottomOuter, true, leanLayer, "MFZ_" + runShort + "_TABAN_GOVDE");
                    if (hasInletApron) { inletApronBottomFlId = CreateFeatureLineFromPoints(tr, doc.Database, inletApronBottom, true, leanLayer, "MFZ_" + runShort + "_TABAN_GIRIS"); }
                    if (hasOutletApron) { outletApronBottomFlId = CreateFeatureLineFromPoints(tr, doc.Database, outletApronBottom, true, leanLayer, "MFZ_" + runShort + "_TABAN_CIKIS"); }
                    excavationWorkingFlId = CreateFeatureLineFromPoints(tr, doc.Database, excavationWorkingBoundary, true, excavationWorkingLayer, "MFZ_" + runShort + "_CALISMA");
                    // All four lean-bottom lines share one role and are told apart by index: 0 for
                    // the envelope, 10 for the barrel, 1 for the inlet and 2 for the outlet.
                    LinkEntity(tr, excavationBottomFlId, model.Id, model.LeanConcrete.Id, CulvertComponentRole.ExcavationLeanBottom, 0);
                    LinkEntity(tr, barrelBottomFlId, model.Id, model.LeanConcrete.Id, CulvertComponentRole.ExcavationLeanBottom, 10);
                    if (!inletApronBottomFlId.IsNull) LinkEntity(tr, inletApronBottomFlId, model.Id, model.LeanConcrete.Id, CulvertComponentRole.ExcavationLeanBottom, 1);
                    if (!outletApronBottomFlId.IsNull) LinkEntity(tr, outletApronBottomFlId, model.Id, model.LeanConcrete.Id, CulvertComponentRole.ExcavationLeanBottom, 2);
                    LinkEntity(tr, excavationWorkingFlId, model.Id, model.Id, CulvertComponentRole.ExcavationWorkingBoundary, 0);
                    // Three lines always exist (envelope, barrel, working), plus one per apron, so
                    // the count here is three to five. Each heel adds two more further down.
                    summary.ExcavationFeatureLines += 3 + (inletApronBottomFlId.IsNull ? 0 : 1) + (outletApronBottomFlId.IsNull ? 0 : 1);
                    // These handles are set on the model before the save inside this transaction,
                    // so they are persisted even if a grading run later fails.
                    model.Excavation.LeanBottomFeatureLineHandle = excavationBottomFlId.Handle.ToString();
                    model.Excavation.WorkingFeatureLineHandle = excavationWorkingFlId.Handle.ToString();
                    LogExcavation("SOURCE_FEATURELINES_CREATED | BottomEnvelope=" + excavationBottomFlId.Handle.ToString()
                        + " | Govde=" + barrelBottomFlId.Handle.ToString()
                        + " | Giris=" + (inletApronBottomFlId.IsNull ? "-" : inletApronBottomFlId.Handle.ToString())
                        + " | Cikis=" + (outletApronBottomFlId.IsNull ? "-" : outletApronBottomFlId.Handle.ToString())
                        + " | Working=" + excavationWorkingFlId.Handle.ToString()
                        + " | StepGap=" + 0.01.ToString("0.###", CultureInfo.InvariantCulture));

                    if (model.Excavation.HeelExcavationEnabled && model.Heels != null) {
                        int heelIndex = 0;
                        foreach (CulvertHeelDefinition heel in model.Heels) {
                            // The index is incremented before any skip, so heel numbers in names,
                            // links and warnings follow list position, including null or disabled
                            // entries.
                            heelIndex++;
                            if (heel == null || !heel.Enabled) continue;
                            if (heel.WidthMode != CulvertHeelWidthMode.FullBarrelWidth) {
                                summary.Warnings.Add("Topuk " + heelIndex.ToString() + ": özel footprint/genişlik için ikinci kademe grading şimdilik atlandı.");
                                continue;
                            }
                            // Stations are clamped to the axis and swapped if reversed. For
                            // example, start 25, end 18 and length 20 become a=18 and b=20. Spans
                            // of 1e-5 or less are dropped.
                            double a = Math.Max(0.0, Math.Min(axis.Length, heel.StartStation));
                            double b = Math.Max(0.0, Math.Min(axis.Length, heel.EndStation));
                            if (b < a) { double tmp = a; a = b; b = tmp; }
                            if (b - a <= 0.00001) continue;

                            ICulvertProfileGeometry heelBottomProfile = null;
                            // Only a civil-profile bottom target needs a resolved profile. Other
                            // targets leave heelBottomProfile null, and ResolveHeelBottomElevation
                            // works with the shifted barrel invert instead.
                            if (heel.BottomTarget != null && heel.BottomTarget.Source == CulvertVerticalTargetSource.CivilProfile) {
                                EnsureAlignmentForCivilTarget(model, "Topuk altı");
                                heelBottomProfile = ResolveCivilProfileGeometry(doc.Database, heel.BottomTarget.ProfileHandle, civilStartStation, axis.Length, model.Placement.AxisHandle);
                            }
                            // Heel lateral limits add the heel's own overhangs and the working
                            // space to the section extents, not to the lean overhangs.
                            double currentNegL = localNegL - Math.Max(0.0, heel.LeftOverhang) - workingSpace;
                            double currentPosL = localPosL + Math.Max(0.0, heel.RightOverhang) + workingSpace;
                            Func<double, double> heelBottomElevation = st => {
                                double barrelInvert = invertProfile.GetElevation(st) + (barrelBottomLocalZ - model.SectionSnapshot.InvertZ);
                                return ResolveHeelBottomElevation(heel, heelBottomProfile, st, barrelInvert);
                            };
                            // Depth from the lean bottom down to the heel bottom, clamped at zero.
                            // A heel that is higher than the lean bottom gives depth 0.
                            Func<double, double> heelDepthToLeanBottom = st => Math.Max(0.0, leanBottomElevation(st) - heelBottomElevation(st));
                            // Depth is sampled only at the two span ends a and b. The heel is
                            // skipped only when neither end is deeper than 1e-5.
                            double bottomOuterLean = heelDepthToLeanBottom(a);
                            double bottomOuterHeel = heelDepthToLeanBottom(b);
                            if (Math.Max(bottomOuterLean, bottomOuterHeel) <= 0.00001) {
                                summary.Warnings.Add("Topuk " + heelIndex.ToString() + ": topuk altı grobeton altından daha derin olmadığı için ikinci grading üretilmedi.");
                                continue;
                            }
                            List<Point3d> heelBottomBoundary = BuildCorridorBoundary(
                                axis, a, b, st => currentNegL, st => currentPosL, heelBottomElevation,
                                workingSpace, workingSpace, 0.25);
                            // The upper boundary sits at the lean-bottom elevation and is widened
                            // by depth times heelHperV at each station. A depth of 0.8 at 1.5 H/V
                            // adds 1.2 on each side. The two end arguments apply the same widening
                            // using the end depths.
                            List<Point3d> heelTargetBoundary = BuildCorridorBoundary(
                                axis, a, b,
                                st => currentNegL - heelDepthToLeanBottom(st) * heelHperV,
                                st => currentPosL + heelDepthToLeanBottom(st) * heelHperV,
                                leanBottomElevation,
                                workingSpace + bottomOuterLean * heelHperV, workingSpace + bottomOuterHeel * heelHperV, 0.25);
                            // Self-intersection is tested before EnsureSimpleBoundary. A crossing
                            // boundary therefore skips only this heel with a warning, and the main
                            // and apron grading continues.
                            if (HasSelfIntersection2d(heelBottomBoundary)) {
                                string skipMsg = "Topuk " + heelIndex.ToString() + " alt kazı sınırı kendi kendini kestiği için yalnız bu topuğun ikinci kademe grading'i atlandı. Ana gövde + apron kazı grading'i devam edecek.";
                                summary.Warnings.Add(skipMsg);
                                LogExcavation("HEEL_GRADING_SKIPPED | Index=" + heelIndex.ToString() + " | Reason=SELF_INTERSECTION_BOTTOM | BottomPts=" + heelBottomBoundary.Count.ToString());
                                continue;
                            }
                            if (HasSelfIntersection2d(heelTargetBoundary)) {
                                string skipMsg = "Topuk " + heelIndex.ToString() + " üst grading sınırı kendi kendini kestiği için yalnız bu topuğun ikinci kademe grading'i atlandı. Ana gövde + apron kazı grading'i devam edecek.";
                                summary.Warnings.Add(skipMsg);
                                LogExcavation("HEEL_GRADING_SKIPPED | Index=" + heelIndex.ToString() + " | Reason=SELF_INTERSECTION_TARGET | TargetPts=" + heelTargetBoundary.Count.ToString());
                                continue;
                            }
                            EnsureSimpleBoundary(heelBottomBoundary, "Topuk " + heelIndex.ToString() + " alt kazı sınırı");
                            EnsureSimpleBoundary(heelTargetBoundary, "Topuk " + heelIndex.ToString() + " üst grading sınırı");
                            ObjectId heelBottomFlId = CreateFeatureLineFromPoints(tr, doc.Database, heelBottomBoundary, true, heelExcavationBottomLayer, "MFZ_" + runShort + "_TOPUK" + heelIndex.ToString() + "_ALT");
                            ObjectId heelTargetFlId = CreateFeatureLineFromPoints(tr, doc.Database, heelTargetBoundary, true, heelExcavationTargetLayer, "MFZ_" + runShort + "_TOPUK" + heelIndex.ToString() + "_UST");
                            LinkEntity(tr, heelBottomFlId, model.Id, heel.Id, CulvertComponentRole.HeelExcavationBottom, heelIndex);
                            LinkEntity(tr, heelTargetFlId, model.Id, heel.Id, CulvertComponentRole.HeelExcavationTarget, heelIndex);
                            summary.ExcavationFeatureLines += 2;
                            // Seeds are only collected here. Their gradings run after this
                            // transaction commits, because the grading needs the committed feature
                            // lines.
                            heelSeeds.Add(new HeelExcavationSeed { Heel = heel, Index = heelIndex, BottomFeatureLineId = heelBottomFlId, TargetFeatureLineId = heelTargetFlId });
                        }
                    }
                    new CulvertRepository().Save(doc.Database, tr, model);
                    tr.Commit();
                }
            }
            LogExcavation("SOURCE_FEATURELINES_COMMITTED");

            // A fresh GUID step id per run lets the step association be found and removed from the
            // working line after the run.
            string mainStepId = "MFZ_MAIN_" + Guid.NewGuid().ToString("N");
            // Slopes are passed both as horizontal/vertical pairs and as vertical/horizontal
            // ratios. For example, cutH 1.5 gives CutSlope 0.667. The surface grows outward from
            // the working boundary until it meets the target TIN, within maxDaylight.
            KoseliGradingOptions gradingOptions = new KoseliGradingOptions {
                StepId = mainStepId,
                Criterion = GradingCriterion.Surface,
                SourceFeatureLineId = excavationWorkingFlId,
                TargetSurfaceId = targetSurfaceId,
                CutHorizontal = cutH,
                CutVertical = 1.0,
                FillHorizontal = fillH,
                FillVertical = 1.0,
                CutSlope = 1.0 / cutH,
                FillSlope = 1.0 / fillH,
                MaxSearchDistance = maxDaylight,
                CreateCornerFeatureLines = true,
                CreateGradingSurface = false,
                CreateTotalGradingSurface = false,
                GradingSurfaceName = "1E1_MENFEZ_KAZI_" + SafeCadName(model.Name),
                GeneratedFeatureLineName = "MFZ_" + ShortId(model.Id) + "_DAYLIGHT",
                CreateSlopeHatching = model.Excavation.CreateSlopeHatching,
                HatchSpacing = 2.0,
                CutGradingLayerName = "1E1_MENFEZ_GRADING_KAZI",
                FillGradingLayerName = "1E1_MENFEZ_GRADING_DOLGU",
                BetweenLayerName = "1E1_MENFEZ_GRADING_TOPUK",
                MaxSourceStep = 1.0,
                DaylightTolerance = 0.020,
                MaxSubdivisionDepth = 12
            };
            LogExcavation("MAIN_GRADING_RUN | Source=" + excavationWorkingFlId.Handle.ToString() + " | TargetSurface=" + targetSurfaceId.Handle.ToString());
            // The main run sits outside any try block, so its exceptions propagate after the
            // source lines are already committed.
            KoseliGradingResult main = KoseliGradingEngine.Run(doc, gradingOptions);
            LogExcavation("MAIN_GRADING_RESULT | Daylight=" + (main.DaylightFeatureLineId.IsNull ? "-" : main.DaylightFeatureLineId.Handle.ToString())
                + " | Surface=" + (main.GradingSurfaceId.IsNull ? "-" : main.GradingSurfaceId.Handle.ToString())
                + " | DaylightPts=" + main.DaylightPointCount.ToString()
                + " | CornerFL=" + main.CornerFeatureLineIds.Count.ToString());
            // Removes the association between the grading step and the working feature line, using
            // the step id created above.
            DeleteGradingStepAssociationSafe(doc, excavationWorkingFlId, mainStepId, "MAIN");
            LinkGradingResult(doc, model, main, model.Id, CulvertComponentRole.ExcavationDaylight, CulvertComponentRole.ExcavationSurface, 0, summary);
            // Absent results are stored as null rather than as a null handle string.
            model.Excavation.DaylightFeatureLineHandle = main.DaylightFeatureLineId.IsNull ? null : main.DaylightFeatureLineId.Handle.ToString();
            model.Excavation.GradingSurfaceHandle = main.GradingSurfaceId.IsNull ? null : main.GradingSurfaceId.Handle.ToString();
            model.Excavation.GradingSurfaceName = main.GradingSurfaceName;
            if (!main.GradingSurfaceId.IsNull) summary.ExcavationSurfaces++;
            // Engine warnings are prefixed so that main-grading messages can be told apart from
            // heel messages in the summary.
            if (main.Warnings != null) foreach (string w in main.Warnings) if (!string.IsNullOrWhiteSpace(w)) summary.Warnings.Add("Ana grading: " + w);

            foreach (HeelExcavationSeed seed in heelSeeds) {
                string heelStepId = "MFZ_HEEL_" + seed.Index.ToString() + "_" + Guid.NewGuid().ToString("N");
                // Heel grading runs between the heel's bottom line and its widened target line,
                // with no target surface. It uses a finer source step, tolerance and hatch spacing
                // than the main run.
                KoseliGradingOptions heelOptions = new KoseliGradingOptions {
                    StepId = heelStepId,
                    Criterion = GradingCriterion.BetweenFeatureLines,
                    SourceFeatureLineId = seed.BottomFeatureLineId,
                    TargetFeatureLineId = seed.TargetFeatureLineId,
                    CreateCornerFeatureLines = true,
                    CreateGradingSurface = false,
                    CreateTotalGradingSurface = false,
                    GradingSurfaceName = "1E1_MENFEZ_TOPUK_KAZI_" + SafeCadName(model.Name) + "_" + seed.Index.ToString(),
                    GeneratedFeatureLineName = "MFZ_" + ShortId(model.Id) + "_TOPUK" + seed.Index.ToString() + "_TARGET",
                    CreateSlopeHatching = model.Excavation.CreateSlopeHatching,
                    HatchSpacing = 1.0,
                    CutGradingLayerName = "1E1_MENFEZ_GRADING_KAZI",
                    FillGradingLayerName = "1E1_MENFEZ_GRADING_DOLGU",
                    BetweenLayerName = "1E1_MENFEZ_GRADING_TOPUK",
                    MaxSourceStep = 0.50,
                    DaylightTolerance = 0.010,
                    MaxSubdivisionDepth = 10
                };
                // Each heel run is isolated. A failure becomes a summary warning, and the
                // remaining heels still run.
                try {
                    KoseliGradingResult heel = KoseliGradingEngine.Run(doc, heelOptions);
                    DeleteGradingStepAssociationSafe(doc, seed.BottomFeatureLineId, heelStepId, "HEEL_" + seed.Index.ToString());
                    LinkGradingResult(doc, model, heel, seed.Heel.Id, CulvertComponentRole.HeelExcavationTarget, CulvertComponentRole.HeelExcavationSurface, seed.Index, summary);
                    if (!heel.GradingSurfaceId.IsNull) summary.HeelExcavationSurfaces++;
                    if (heel.Warnings != null) foreach (string w in heel.Warnings) if (!string.IsNullOrWhiteSpace(w)) summary.Warnings.Add("Topuk " + seed.Index.ToString() + " grading: " + w);
                } catch (Exception ex) {
                    summary.Warnings.Add("Topuk " + seed.Index.ToString() + " grading oluşturulamadı: " + ex.Message);
                }
            }

            // This second save persists the daylight and surface handles set after the first
            // commit. The schema version is raised to at least 6 and never lowered.
            using (doc.LockDocument()) {
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction()) {
                    model.SchemaVersion = Math.Max(model.SchemaVersion, 6);
                    model.ModifiedUtc = DateTime.UtcNow;
                    new CulvertRepository().Save(doc.Database, tr, model);
                    tr.Commit();
                }
            }
        }
    }
}
