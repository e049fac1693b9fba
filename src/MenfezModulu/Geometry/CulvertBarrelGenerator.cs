/*
 * Builds AutoCAD Solid3d bodies for a culvert barrel by placing a 2D cross-section, given as L/Z
 * loops, along a plan axis and an elevation profile. The public entry points each pick a route: a
 * straight extrusion, one sweep along a sampled 3D polyline, separate sweeps for each steel pipe,
 * a loft guided by the invert path when a separate top profile changes the height, or a chain of
 * segment lofts and PI elbow solids for one ano. Every route turns loops into Regions through
 * CreateRegion in a station frame. Voids are then removed either by subtracting regions before
 * extruding or sweeping, or by subtracting void solids from the outer solid. Finished solids go
 * into a CulvertBarrelBuildResult with their summed volume and a BuildMethod tag, and intermediate
 * regions and solids that are not in a database are disposed. Diagnostic log paths are static, so
 * every instance shares them.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using _valmeTia.MenfezModulu.Core;

namespace _valmeTia.MenfezModulu.Geometry
{
    /// <summary>
    /// Kaplamasız menfez gövdesi için 3B solid üretimi.
    ///
    /// Önemli doğruluk prensibi:
    ///   1) Önce düz ve daraltma olmayan (taper=0) anolarda hızlı extrusion denenir.
    ///   2) Taperli / dirsekli / kaynaklı segmentlerde AutoCAD Loft kullanılır.
    ///   3) Eksen PI içerse segment, PI'ların tam içinden geçmeyecek şekilde bölünür.
    /// </summary>
    public sealed class CulvertBarrelGenerator
    {
        /// <summary>
        /// Length and station threshold (1e-7) used for zero-length checks, for pulling
        /// break-station queries just inside a range, and for merging near-duplicate stations; two
        /// stations 5e-8 apart collapse into one.
        /// </summary>
        private const double GeometryTolerance = 1e-7;
        /// <summary>
        /// Looser threshold (1e-6) for straightness tests (midpoint-to-chord distance), for
        /// matching a gap's ends to a PI joint zone, and for merging loft control stations in
        /// BuildVariableLoftStations.
        /// </summary>
        private const double StraightTolerance = 1e-6;
        /// <summary>
        /// Per-run log file whose name carries a millisecond timestamp; static, so every generator
        /// instance writes to the session set by the latest BeginDiagnostic call, and it is null
        /// when that call failed.
        /// </summary>
        private static string _diagnosticSessionPath;

        /// <summary>
        /// Fixed-name log that each BeginDiagnostic call truncates and rewrites, so it holds only
        /// the newest run's lines; null when the log folder or file could not be written, which
        /// turns LogDiagnostic into a no-op.
        /// </summary>
        public static string LastDiagnosticLogPath { get; private set; }

        /// <summary>
        /// Serialises the appends in LogDiagnostic so whole lines from concurrent calls don't
        /// interleave inside the two files; BeginDiagnostic does not take this lock.
        /// </summary>
        private static readonly object DiagnosticSync = new object();

        /// <summary>
        /// Starts a diagnostic session: it ensures the temp log folder exists, points the fixed log
        /// at a constant name and the session log at a timestamped name, and writes the same header
        /// to both. Any I/O failure is swallowed and both paths are cleared, so later LogDiagnostic
        /// calls write nothing instead of breaking modeling.
        /// </summary>
        private static void BeginDiagnostic(string title)
        {
            try
            {
                string root = Path.Combine(Path.GetTempPath(), "PELNEVIO_MenfezLogs");
                Directory.CreateDirectory(root);
                LastDiagnosticLogPath = Path.Combine(root, "Menfez3D_Last.log");
                // The timestamp goes down to milliseconds, so session files from separate runs
                // stay apart unless two runs start in the same millisecond.
                _diagnosticSessionPath = Path.Combine(
                    root,
                    "Menfez3D_"
                    + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture)
                    + ".log");

                string header = "PELNEVIO Menfez 3D Tanı Logu - V1.3.1"
                    + Environment.NewLine
                    + "Zaman: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                    + Environment.NewLine
                    + "İşlem: " + title
                    + Environment.NewLine
                    + new string('=', 88)
                    + Environment.NewLine;
                // WriteAllText replaces earlier content, so the fixed-name log never mixes the
                // headers of two runs.
                File.WriteAllText(LastDiagnosticLogPath, header, Encoding.UTF8);
                File.WriteAllText(_diagnosticSessionPath, header, Encoding.UTF8);
            }
            catch
            {
                LastDiagnosticLogPath = null;
                _diagnosticSessionPath = null;
            }
        }

        /// <summary>
        /// Appends one timestamped line to the fixed log. When the session log is a different file
        /// (paths compared case-insensitively), the line goes there too. Both paths are
        /// null-checked, so calls made before any BeginDiagnostic, or after a failed one, write
        /// nothing.
        /// </summary>
        private static void LogDiagnostic(string message)
        {
            try
            {
                string line = DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture)
                    + " | " + message + Environment.NewLine;
                lock (DiagnosticSync)
                {
                    if (!string.IsNullOrWhiteSpace(LastDiagnosticLogPath))
                        File.AppendAllText(LastDiagnosticLogPath, line, Encoding.UTF8);
                    if (!string.IsNullOrWhiteSpace(_diagnosticSessionPath)
                        && !string.Equals(
                            _diagnosticSessionPath,
                            LastDiagnosticLogPath,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        File.AppendAllText(_diagnosticSessionPath, line, Encoding.UTF8);
                    }
                }
            }
            catch
            {
                // Diagnostics are best-effort and must never break modeling.
            }
        }

        /// <summary>
        /// Formats numbers for the log in invariant culture with up to eight decimals and no
        /// trailing zeros: 1.5 prints as 1.5, 0.123456789 as 0.12345679, and the NaN values from
        /// GetVerticalMetrics print as NaN.
        /// </summary>
        private static string D(double value)
        {
            return value.ToString("0.########", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Finds the lowest and highest vertex Z of the outer loop and, separately, across all void
        /// loops; the results feed only log lines. Only vertex Z values count, and arcs between
        /// vertices are not sampled. A side with no vertices (null section, null outer loop or no
        /// voids) reports NaN.
        /// </summary>
        private static void GetVerticalMetrics(
            CulvertSectionDefinition section,
            out double outerMin,
            out double outerMax,
            out double voidMin,
            out double voidMax)
        {
            outerMin = double.MaxValue;
            outerMax = double.MinValue;
            voidMin = double.MaxValue;
            voidMax = double.MinValue;
            if (section != null && section.OuterLoop != null)
            {
                foreach (CulvertSectionVertex v in section.OuterLoop.Vertices)
                {
                    outerMin = Math.Min(outerMin, v.Z);
                    outerMax = Math.Max(outerMax, v.Z);
                }
            }
            if (section != null)
            {
                foreach (CulvertSectionLoop loop in section.VoidLoops)
                {
                    foreach (CulvertSectionVertex v in loop.Vertices)
                    {
                        voidMin = Math.Min(voidMin, v.Z);
                        voidMax = Math.Max(voidMax, v.Z);
                    }
                }
            }
            // Untouched MaxValue/MinValue seeds are replaced with NaN, so D does not print huge
            // sentinel numbers for an empty side.
            if (outerMin == double.MaxValue) outerMin = double.NaN;
            if (outerMax == double.MinValue) outerMax = double.NaN;
            if (voidMin == double.MaxValue) voidMin = double.NaN;
            if (voidMax == double.MinValue) voidMax = double.NaN;
        }

        /// <summary>
        /// Builds the solid for one ano from StartStation to EndStation. A straight run with no top
        /// profile and no station-varying profile becomes one extrusion. A top profile, a
        /// station-varying axis or a station-varying profile sends the ano to BuildSegmentedPath,
        /// and anything left is a two-section loft. AutoCAD errors are rethrown with their
        /// ErrorStatus and the ano range, and any other error is rewrapped with the ano range
        /// placed before its message.
        /// </summary>
        public CulvertBarrelBuildResult BuildAno(
            CulvertSectionDefinition section,
            ICulvertAxisGeometry axis,
            ICulvertProfileGeometry profile,
            CulvertAnoDefinition ano,
            ICulvertProfileGeometry barrelTopProfile = null)
        {
            if (section == null || section.OuterLoop == null)
                throw new ArgumentNullException(nameof(section));
            if (axis == null)
                throw new ArgumentNullException(nameof(axis));
            if (profile == null)
                throw new ArgumentNullException(nameof(profile));
            if (ano == null)
                throw new ArgumentNullException(nameof(ano));

            // Zero-length and reversed ranges are rejected before any frame is built; StartStation
            // 12.0 with EndStation 12.0 gives length 0 and throws.
            double anoLength = ano.EndStation - ano.StartStation;
            if (anoLength <= GeometryTolerance)
                throw new InvalidOperationException("Ano boyu sifira cok yakin.");

            // The end frames feed the straightness test and the extrusion or loft. They are built
            // outside the try block, so a frame failure is not rewrapped with the ano range.
            CulvertStationFrame startFrame = CulvertStationFrame.Create(axis, profile, ano.StartStation);
            CulvertStationFrame endFrame = CulvertStationFrame.Create(axis, profile, ano.EndStation);

            try
            {
                // Gövde üst profili ayrıca verilmediyse mevcut hızlı prizma yolu korunur.
                if (barrelTopProfile == null
                    && !(profile is ICulvertStationVaryingProfile)
                    && IsStraightAno(axis, ano, startFrame, endFrame))
                {
                    return BuildStraightPrism(section, startFrame, endFrame);
                }

                // Read as: take the segmented path when a top profile is given, or the axis is an
                // ICulvertStationVaryingAxis, or the profile is an ICulvertStationVaryingProfile.
                if (!(barrelTopProfile == null && !(axis is ICulvertStationVaryingAxis))
                    || profile is ICulvertStationVaryingProfile)
                {
                    return BuildSegmentedPath(section, axis, profile, ano, barrelTopProfile);
                }

                // Reached only for a non-straight ano on a fixed axis and profile with no top
                // profile, because every other case returned above.
                return BuildLoftFallback(section, startFrame, endFrame);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception exArx)
            {
                // Both catch blocks keep the original exception as InnerException. The AutoCAD
                // catch comes first because Autodesk.AutoCAD.Runtime.Exception also derives from
                // Exception.
                throw new InvalidOperationException(
                    "AutoCAD 3D modelleme motoru menfez anosunu uretemedi. "
                    + "ACIS durumu: " + exArx.ErrorStatus + ". "
                    + "Ano: " + ano.Index + " (" + ano.StartStation.ToString("0.###") + " - "
                    + ano.EndStation.ToString("0.###") + " m).",
                    exArx);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "Menfez anosu 3D olarak uretilemedi. Ano: " + ano.Index
                    + " (" + ano.StartStation.ToString("0.###") + " - " + ano.EndStation.ToString("0.###") + " m). "
                    + ex.Message,
                    ex);
            }
        }

        /// <summary>
        /// Sabit enkesiti eksenin tamamı boyunca tek sürekli sweep ile üretir.
        /// </summary>
        public CulvertBarrelBuildResult BuildContinuousFixedSection(
            CulvertSectionDefinition section,
            ICulvertAxisGeometry axis,
            ICulvertProfileGeometry profile)
        {
            if (section == null || section.OuterLoop == null)
                throw new ArgumentNullException(nameof(section));
            if (axis == null)
                throw new ArgumentNullException(nameof(axis));
            if (profile == null)
                throw new ArgumentNullException(nameof(profile));
            // An axis of 1e-7 or less is rejected here, so the ano created below never has zero
            // length.
            if (axis.Length <= GeometryTolerance)
                throw new InvalidOperationException("Menfez ekseni sıfıra çok yakın.");

            // A single ano from 0 to axis.Length lets the sweep helper build the whole body in one
            // piece, without splits at ano boundaries.
            CulvertAnoDefinition continuousAno = new CulvertAnoDefinition
            {
                Index = 1,
                StartStation = 0.0,
                EndStation = axis.Length,
            };
            // The inner BuildMethod (region sweep or outer/void boolean) is overwritten, so the
            // returned tag does not show which of the two sweeps ran.
            CulvertBarrelBuildResult result = BuildFixedSectionSweepPath(section, axis, profile, continuousAno);
            result.BuildMethod = "MASTER_SWEEP_UNSPLIT_CONTINUOUS";
            return result;
        }

        /// <summary>
        /// Sabit enkesiti tek sürekli sweep ile üretir; sweep taban noktası path
        /// başlangıcına kilitlenir.
        /// </summary>
        public CulvertBarrelBuildResult BuildContinuousFixedSectionLockedToAxis(
            CulvertSectionDefinition section,
            ICulvertAxisGeometry axis,
            ICulvertProfileGeometry profile)
        {
            if (section == null || section.OuterLoop == null)
                throw new ArgumentNullException(nameof(section));
            if (axis == null)
                throw new ArgumentNullException(nameof(axis));
            if (profile == null)
                throw new ArgumentNullException(nameof(profile));
            if (axis.Length <= GeometryTolerance)
                throw new InvalidOperationException("Menfez ekseni sıfıra çok yakın.");

            CulvertAnoDefinition continuousAno = new CulvertAnoDefinition
            {
                Index = 1,
                StartStation = 0.0,
                EndStation = axis.Length,
            };
            // Differs from BuildContinuousFixedSection only in passing lockSweepBasePoint as true,
            // which makes the first sweep attempt use the path start point as the sweep base
            // point.
            CulvertBarrelBuildResult result = BuildFixedSectionSweepPath(
                section,
                axis,
                profile,
                continuousAno,
                true);
            result.BuildMethod = "MASTER_SWEEP_AXIS_LOCKED_CONTINUOUS";
            return result;
        }

        /// <summary>
        /// Çelik dairesel boruları aynı sürekli sweep hattı boyunca ayrı solidler olarak
        /// üretir. Her boru için kendi CenterL ve CenterZ offseti korunur.
        /// </summary>
        public CulvertBarrelBuildResult BuildContinuousSteelCircularPipes(
            CulvertSectionDefinition section,
            ICulvertAxisGeometry axis,
            ICulvertProfileGeometry profile)
        {
            if (section == null)
                throw new ArgumentNullException(nameof(section));
            if (axis == null)
                throw new ArgumentNullException(nameof(axis));
            if (profile == null)
                throw new ArgumentNullException(nameof(profile));
            // Only the SteelCircularPipes kind is accepted. OuterLoop is not required here because
            // each pipe's loops are generated from CircularElements.
            if (section.SectionKind != CulvertSectionKind.SteelCircularPipes)
                throw new InvalidOperationException("Kesit tipi çelik dairesel boru değil.");
            if (section.CircularElements == null || section.CircularElements.Count == 0)
                throw new InvalidOperationException("Çelik dairesel menfezde en az bir boru tanımlanmalıdır.");
            if (axis.Length <= GeometryTolerance)
                throw new InvalidOperationException("Menfez ekseni sıfıra çok yakın.");

            Vector3d startPathTangent;
            // The path is built once and reused for every pipe and bore; the using block disposes
            // it after the loop.
            using (Polyline3d path = CreateSweepPath3d(axis, profile, 0.0, axis.Length, out startPathTangent))
            {
                // Regions are placed in the station-0 frame, and the sweep then aligns them to the
                // path start.
                CulvertStationFrame originFrame = CulvertStationFrame.Create(axis, profile, 0.0);
                CulvertBarrelBuildResult result = new CulvertBarrelBuildResult
                {
                    BuildMethod = "STEEL_CIRCULAR_MULTI_MASTER_SWEEP",
                };
                double totalVolume = 0.0;

                try
                {
                    foreach (CulvertCircularElementDefinition element in section.CircularElements)
                    {
                        // Null entries are skipped. If every entry is null, the empty-result check
                        // after the loop throws.
                        if (element == null) continue;
                        if (element.InnerDiameter <= GeometryTolerance)
                            throw new InvalidOperationException("Çelik boru iç çapı sıfırdan büyük olmalıdır.");
                        if (element.WallThickness <= GeometryTolerance)
                            throw new InvalidOperationException("Çelik boru et kalınlığı sıfırdan büyük olmalıdır.");

                        // Example: InnerDiameter 1.0 and WallThickness 0.012 give an inner radius
                        // of 0.5 and an outer radius of 0.512, so each pipe is a ring of that
                        // thickness around (CenterL, CenterZ).
                        double innerRadius = element.InnerDiameter * 0.5;
                        double outerRadius = innerRadius + element.WallThickness;
                        CulvertSectionLoop outerLoop = CreateCircularLoop(
                            element.CenterL,
                            element.CenterZ,
                            outerRadius,
                            CulvertLoopRole.Outer);
                        CulvertSectionLoop voidLoop = CreateCircularLoop(
                            element.CenterL,
                            element.CenterZ,
                            innerRadius,
                            CulvertLoopRole.Void);

                        Solid3d pipe = null;
                        Solid3d bore = null;
                        try
                        {
                            using (Region outerRegion = CreateRegion(outerLoop, section, originFrame))
                            using (Region voidRegion = CreateRegion(voidLoop, section, originFrame))
                            {
                                // Pipe and bore are swept separately with the base point locked to
                                // the path start, and the bore is subtracted afterwards. The two
                                // regions are disposed as soon as both sweeps exist.
                                pipe = CreateSweptSolidSafe(
                                    outerRegion,
                                    path,
                                    path.StartPoint,
                                    true);
                                bore = CreateSweptSolidSafe(
                                    voidRegion,
                                    path,
                                    path.StartPoint,
                                    true);
                            }

                            // After the subtraction, a bore that is not in a database is disposed
                            // and nulled here, so the finally block does not dispose it a second
                            // time.
                            pipe.BooleanOperation(BooleanOperationType.BoolSubtract, bore);
                            if (bore != null && bore.ObjectId.IsNull)
                            {
                                bore.Dispose();
                                bore = null;
                            }

                            // Volume is read before the pipe is handed to the result. Setting pipe
                            // to null afterwards makes the finally block leave the result-owned
                            // solid alone.
                            totalVolume += pipe.MassProperties.Volume;
                            result.AddSolid(pipe);
                            pipe = null;
                        }
                        finally
                        {
                            if (pipe != null && pipe.ObjectId.IsNull) pipe.Dispose();
                            if (bore != null && bore.ObjectId.IsNull) bore.Dispose();
                        }
                    }

                    if (result.Solids.Count == 0)
                        throw new InvalidOperationException("Çelik dairesel menfez için solid üretilemedi.");

                    result.Volume = totalVolume;
                    return result;
                }
                catch
                {
                    // On any failure the partly filled result disposes the pipes already added,
                    // and then the error propagates.
                    result.Dispose();
                    throw;
                }
            }
        }

        /// <summary>
        /// Gövde üst kotu ayrı bir üst profilden alınır. Alt ve üst profil arasındaki kot
        /// farkı sabitse uyarlanmış kesitle sürekli sweep, değişiyorsa path-loft kullanılır.
        /// </summary>
        public CulvertBarrelBuildResult BuildContinuousVariableTop(
            CulvertSectionDefinition section,
            ICulvertAxisGeometry axis,
            ICulvertProfileGeometry invertProfile,
            ICulvertProfileGeometry topProfile)
        {
            if (section == null || section.OuterLoop == null)
                throw new ArgumentNullException(nameof(section));
            if (axis == null)
                throw new ArgumentNullException(nameof(axis));
            if (invertProfile == null)
                throw new ArgumentNullException(nameof(invertProfile));
            if (topProfile == null)
                throw new ArgumentNullException(nameof(topProfile));
            if (axis.Length <= GeometryTolerance)
                throw new InvalidOperationException("Menfez ekseni sıfıra çok yakın.");

            // Opens a fresh diagnostic session. Each later step is logged, so a failed ACIS
            // operation can be traced in the file at LastDiagnosticLogPath.
            BeginDiagnostic("BuildContinuousVariableTop / MASTER_VARIABLE_TOP_PATH_LOFT_UNSPLIT");
            double nomOuterMin;
            double nomOuterMax;
            double nomVoidMin;
            double nomVoidMax;
            // The untouched section's metrics are logged for comparison with the adjusted values
            // at each station. Example: OuterMax 2.5, InvertZ 0 and VoidMax 2.2 log
            // NominalOuterHeight 2.5 and NominalTopSlab 0.3.
            GetVerticalMetrics(section, out nomOuterMin, out nomOuterMax, out nomVoidMin, out nomVoidMax);
            LogDiagnostic("AxisType=" + (axis == null ? "<null>" : axis.GetType().FullName)
                          + " | Length=" + D(axis.Length));
            LogDiagnostic("InvertProfileType=" + (invertProfile == null ? "<null>" : invertProfile.GetType().FullName));
            LogDiagnostic("TopProfileType=" + (topProfile == null ? "<null>" : topProfile.GetType().FullName));
            LogDiagnostic("Section=" + (section.Name ?? "<adsız>")
                          + " | Cells=" + section.VoidLoops.Count
                          + " | AxisL=" + D(section.AxisL)
                          + " | InvertL=" + D(section.InvertL)
                          + " | InvertZ=" + D(section.InvertZ));
            LogDiagnostic("NominalZ | OuterMin=" + D(nomOuterMin)
                          + " | OuterMax=" + D(nomOuterMax)
                          + " | VoidMin=" + D(nomVoidMin)
                          + " | VoidMax=" + D(nomVoidMax)
                          + " | NominalOuterHeight=" + D(nomOuterMax - section.InvertZ)
                          + " | NominalTopSlab=" + D(nomOuterMax - nomVoidMax));

            CulvertAnoDefinition continuousAno = new CulvertAnoDefinition
            {
                Index = 1,
                StartStation = 0.0,
                EndStation = axis.Length
            };

            try
            {
                double minGap;
                double maxGap;
                int sampleCount;
                // The gap (top minus invert) is sampled at the same control stations the path loft
                // would use, so the route is chosen from the stations that would actually be
                // lofted.
                ScanTargetTopGap(axis, invertProfile, topProfile, out minGap, out maxGap, out sampleCount);
                double gapRange = maxGap - minGap;
                LogDiagnostic("TARGET_TOP_GAP_SCAN | Samples=" + sampleCount
                              + " | Min=" + D(minGap)
                              + " | Max=" + D(maxGap)
                              + " | Range=" + D(gapRange));

                // Example: invert 100.00 and top 103.20 at every sample give a range of 0 and take
                // the sweep route. If the top rises to 103.35 at one station, the range is 0.15
                // and the path loft is used.
                if (gapRange <= 1e-4)
                {
                    // İki profil güzergâh boyunca aynı göreli gövde kalınlığını veriyorsa
                    // uyarlanmış kesitle sürekli sweep kullanılır. Path loft yalnızca
                    // profiller arasındaki fark gerçekten değişirse seçilir.
                    double invertZ = invertProfile.GetElevation(0.0);
                    double topZ = topProfile.GetElevation(0.0);
                    CulvertSectionDefinition targetSection = CreateSectionForTargetTop(section, invertZ, topZ);
                    double adjustedOuterMin;
                    double adjustedOuterMax;
                    double adjustedVoidMin;
                    double adjustedVoidMax;
                    GetVerticalMetrics(
                        targetSection,
                        out adjustedOuterMin,
                        out adjustedOuterMax,
                        out adjustedVoidMin,
                        out adjustedVoidMax);
                    LogDiagnostic(
                        "ROUTE=CONSTANT_PROFILE_GAP_MASTER_SWEEP"
                        + " | Gap=" + D(topZ - invertZ)
                        + " | AdjustedOuter=[" + D(adjustedOuterMin) + "," + D(adjustedOuterMax) + "]"
                        + " | AdjustedVoid=[" + D(adjustedVoidMin) + "," + D(adjustedVoidMax) + "]");
                    // The sweep follows invertProfile, so the adapted section's invert rides on
                    // the invert profile and its raised top matches the top profile.
                    CulvertBarrelBuildResult constantResult = BuildContinuousFixedSection(
                        targetSection,
                        axis,
                        invertProfile);
                    constantResult.BuildMethod = "MASTER_SWEEP_CONSTANT_PROFILE_GAP_UNSPLIT";
                    LogDiagnostic("SUCCESS CONSTANT_GAP_SWEEP | SolidCount=" + constantResult.Solids.Count
                                  + " | Volume=" + D(constantResult.Volume));
                    return constantResult;
                }

                LogDiagnostic("ROUTE=TRUE_VARIABLE_TOP_PATH_LOFT");
                // The ano covers 0 to axis.Length; the path loft uses it only for its station
                // range.
                CulvertBarrelBuildResult result = BuildVariableTopPathLoft(section, axis, invertProfile, topProfile, continuousAno);
                result.BuildMethod = "MASTER_VARIABLE_TOP_PATH_LOFT_UNSPLIT";
                LogDiagnostic("SUCCESS | SolidCount=" + result.Solids.Count + " | Volume=" + D(result.Volume));
                return result;
            }
            catch (Exception ex)
            {
                // Both the short form and the full ToString text (stack and inner exceptions) are
                // logged, then the exception is rethrown unchanged.
                LogDiagnostic("FAILED | " + ex.GetType().FullName + " | " + ex.Message);
                LogDiagnostic(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Geriye dönük imzayı korumak için kalır. Ano listesi kullanılmaz; tek sürekli
        /// sabit kesitli gövde üretilir.
        /// </summary>
        public CulvertBarrelBuildResult BuildContinuousFixedSectionByAnos(
            CulvertSectionDefinition section,
            ICulvertAxisGeometry axis,
            ICulvertProfileGeometry profile,
            IList<CulvertAnoDefinition> anos)
        {
            // Returns exactly what BuildContinuousFixedSection returns, including its
            // MASTER_SWEEP_UNSPLIT_CONTINUOUS tag.
            return BuildContinuousFixedSection(section, axis, profile);
        }

        /// <summary>
        /// Cuts one master solid into pieces at each interior ano EndStation. Each cutting plane
        /// passes through the axis point at profile elevation, with its normal along the horizontal
        /// plan tangent, so every cut is vertical. Slice with true returns the part on the plane's
        /// negative side, behind the boundary, while current keeps the rest. With anos in station
        /// order, the pieces are therefore added start to end and the remainder goes last.
        /// </summary>
        private static CulvertBarrelBuildResult SliceMasterSolidByAnos(
            Solid3d masterSolid,
            ICulvertAxisGeometry axis,
            ICulvertProfileGeometry profile,
            IList<CulvertAnoDefinition> anos)
        {
            if (masterSolid == null)
                throw new ArgumentNullException(nameof(masterSolid));

            CulvertBarrelBuildResult result = new CulvertBarrelBuildResult
            {
                BuildMethod = "MASTER_SWEEP_THEN_ANO_SLICE"
            };
            Solid3d current = masterSolid;
            try
            {
                // Only the first Count-1 EndStations are used as cut positions. One within
                // tolerance of either axis end is skipped, because nothing would lie on one side
                // of it.
                for (int i = 0; i < anos.Count - 1; i++)
                {
                    double boundary = anos[i].EndStation;
                    if (boundary <= GeometryTolerance || boundary >= axis.Length - GeometryTolerance)
                        continue;

                    Point2d p2 = axis.GetPoint(boundary);
                    Point3d p3 = new Point3d(p2.X, p2.Y, profile.GetElevation(boundary));
                    Vector2d t2 = axis.GetTangent(boundary);
                    if (t2.Length <= GeometryTolerance)
                        throw new InvalidOperationException(
                            "Ano kesme düzlemi tangent'i hesaplanamadı.");
                    Vector3d normal = new Vector3d(t2.X, t2.Y, 0.0).GetNormal();
                    using (Plane plane = new Plane(p3, normal))
                    {
                        Solid3d slice = current.Slice(plane, true);
                        if (slice == null)
                            throw new InvalidOperationException(
                                "Ano sınırında master solid dilimlenemedi.");
                        result.AddSolid(slice);
                        result.Volume += slice.MassProperties.Volume;
                    }
                }

                // The remainder is added last, and current is cleared so the catch block does not
                // dispose a solid the result now owns.
                result.AddSolid(current);
                result.Volume += current.MassProperties.Volume;
                current = null;
                return result;
            }
            catch
            {
                // On failure the result disposes the pieces already added, and the remainder is
                // disposed if it is not in a database. When no cut has succeeded, that remainder
                // is the master passed in, so the caller must not reuse the master after an
                // exception.
                result.Dispose();
                if (current != null && current.ObjectId.IsNull) current.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Treats an ano as straight when two tests pass. The end frames' Along vectors must have a
        /// dot product of at least 0.999999, which allows about 0.08 degrees. The plan point at
        /// mid-station must also lie within 1e-6 of the chord midpoint. The midpoint test catches a
        /// reverse curve whose end tangents are parallel.
        /// </summary>
        private static bool IsStraightAno(
            ICulvertAxisGeometry axis,
            CulvertAnoDefinition ano,
            CulvertStationFrame startFrame,
            CulvertStationFrame endFrame)
        {
            double tangentDot = startFrame.Along.DotProduct(endFrame.Along);
            if (tangentDot < 0.999999)
                return false;

            double mid = (ano.StartStation + ano.EndStation) * 0.5;
            Point2d pMid = axis.GetPoint(mid);
            Point2d pStart = axis.GetPoint(ano.StartStation);
            Point2d pEnd = axis.GetPoint(ano.EndStation);
            Point2d chordMid = new Point2d((pStart.X + pEnd.X) * 0.5, (pStart.Y + pEnd.Y) * 0.5);

            return pMid.GetDistanceTo(chordMid) <= StraightTolerance;
        }

        /// <summary>
        /// Extrudes the concrete region (outer minus voids), placed in the start frame, by the
        /// vector between the two frame origins. That vector carries any elevation difference, so a
        /// graded run becomes a prism whose sections stay in the start frame's plane. Any
        /// exception, not only an AutoCAD one, switches to the solid-boolean variant with the same
        /// vector.
        /// </summary>
        private static CulvertBarrelBuildResult BuildStraightPrism(
            CulvertSectionDefinition section,
            CulvertStationFrame startFrame,
            CulvertStationFrame endFrame)
        {
            // Example: origins (0,0,100) and (10,0,100.2) give v = (10,0,0.2), with a length of
            // about 10.002.
            Vector3d v = endFrame.Origin - startFrame.Origin;
            if (v.Length <= GeometryTolerance)
                throw new InvalidOperationException("Ano extrusion vektoru sifira cok yakin.");

            try
            {
                using (Region sectionRegion = CreateConcreteRegion(section, startFrame))
                {
                    Solid3d solid = new Solid3d();
                    try
                    {
                        solid.SetDatabaseDefaults();
                        solid.CreateExtrudedSolid(sectionRegion, v, new SweepOptions());
                        double volume = solid.MassProperties.Volume;
                        return new CulvertBarrelBuildResult
                        {
                            Solid = solid,
                            Volume = volume,
                            BuildMethod = "REGION_VECTOR_EXTRUSION"
                        };
                    }
                    catch
                    {
                        // The solid is disposed before the rethrow, so the outer catch starts the
                        // fallback without leaving this solid behind.
                        solid.Dispose();
                        throw;
                    }
                }
            }
            catch (Exception)
            {
                // Güvenli fallback her istisnada çalışır.
                return BuildStraightPrismBySolidBoolean(section, startFrame, v);
            }
        }

        /// <summary>
        /// Extrudes the outer loop and each void loop as separate solids along the same vector,
        /// then subtracts every void solid from the outer one. solid is nulled before the return so
        /// the result keeps it. The finally block disposes the outer region and any void solids
        /// that are not in a database.
        /// </summary>
        private static CulvertBarrelBuildResult BuildStraightPrismBySolidBoolean(
            CulvertSectionDefinition section,
            CulvertStationFrame startFrame,
            Vector3d extrusionVector)
        {
            Region outer = null;
            Solid3d solid = null;
            List<Solid3d> boreSolids = new List<Solid3d>();
            try
            {
                outer = CreateRegion(section.OuterLoop, section, startFrame);
                solid = new Solid3d();
                solid.SetDatabaseDefaults();
                solid.CreateExtrudedSolid(outer, extrusionVector, new SweepOptions());

                for (int i = 0; i < section.VoidLoops.Count; i++)
                {
                    using (Region inner = CreateRegion(section.VoidLoops[i], section, startFrame))
                    {
                        Solid3d bore = new Solid3d();
                        bore.SetDatabaseDefaults();
                        bore.CreateExtrudedSolid(inner, extrusionVector, new SweepOptions());
                        boreSolids.Add(bore);
                        solid.BooleanOperation(BooleanOperationType.BoolSubtract, bore);
                    }
                }

                double volume = solid.MassProperties.Volume;
                Solid3d result = solid;
                solid = null;
                return new CulvertBarrelBuildResult
                {
                    Solid = result,
                    Volume = volume,
                    BuildMethod = "SOLID_VECTOR_EXTRUSION_BOOLEAN"
                };
            }
            finally
            {
                if (outer != null) outer.Dispose();
                if (solid != null) solid.Dispose();
                foreach (Solid3d bore in boreSolids)
                    if (bore != null && bore.ObjectId.IsNull)
                        bore.Dispose();
            }
        }

        /// <summary>
        /// Builds one ano as consecutive pieces. Without a top profile the whole ano goes to the
        /// fixed-section sweep. With a top profile, a PI strictly inside the ano stops the build.
        /// Otherwise a station list is made from the ano ends, PI zone bounds and samples at most
        /// 0.5 m apart. Each gap between neighbouring stations becomes a PI elbow solid or an
        /// adaptive segment, all in one result that is disposed if any piece fails.
        /// </summary>
        private static CulvertBarrelBuildResult BuildSegmentedPath(
            CulvertSectionDefinition baseSection,
            ICulvertAxisGeometry axis,
            ICulvertProfileGeometry invertProfile,
            CulvertAnoDefinition ano,
            ICulvertProfileGeometry topProfile)
        {
            double anoLength = ano.EndStation - ano.StartStation;
            if (anoLength <= GeometryTolerance)
                throw new InvalidOperationException("Ano boyu sıfıra çok yakın.");

            // Returning here means everything below runs with a non-null topProfile.
            if (topProfile == null)
                return BuildFixedSectionSweepPath(baseSection, axis, invertProfile, ano);

            // Checks the same interior break range as the loop below. Any break strictly inside
            // stops the build instead of producing an elbow together with a varying top.
            if (HasHardBreak(axis, ano.StartStation, ano.EndStation))
            {
                throw new InvalidOperationException(
                    "Keskin güzergâh kırığı ile bağımsız Gövde Üst profili aynı anoda henüz güvenli biçimde birlikte üretilemiyor. "
                    + "Hatalı dirsek solidi oluşturmak yerine işlem durduruldu. PI'yı ayrı bir tip/transition bölgesi olarak çözmek gerekir.");
            }
            List<double> stations = new List<double>();
            stations.Add(ano.StartStation);
            stations.Add(ano.EndStation);

            List<PiJointDefinition> jointZones = new List<PiJointDefinition>();
            ICulvertAxisBreakProvider breakProvider = axis as ICulvertAxisBreakProvider;
            if (breakProvider != null)
            {
                // Break stations are requested slightly inside the ano and filtered again, so a
                // break sitting on either ano end is not treated as an elbow.
                IList<double> breakStations = new List<double>(breakProvider.GetBreakStations(
                    ano.StartStation + GeometryTolerance,
                    ano.EndStation - GeometryTolerance));

                foreach (double bs in breakStations)
                {
                    if (bs <= ano.StartStation + GeometryTolerance || bs >= ano.EndStation - GeometryTolerance)
                        continue;

                    CulvertBarrelGenerator.PiJointDefinition joint;
                    if (!TryCreatePiJoint(axis, baseSection, bs, out joint))
                    {
                        continue;
                    }

                    double beforeLength = bs - ano.StartStation;
                    double afterLength = ano.EndStation - bs;
                    // The zone half-length is at least 0.35 and at least ExtensionLength + 0.15,
                    // capped at 85% of the shorter side. Example: a PI at 10 in a 0–20 ano with
                    // ExtensionLength 0.4 requests 0.55 against a cap of 8.5, so the zone runs
                    // from 9.45 to 10.55.
                    double requestedExtension = Math.Max(0.35, joint.ExtensionLength + 0.15);
                    double clampedExtension = Math.Min(requestedExtension, Math.Min(beforeLength, afterLength) * 0.85);
                    // A zone half-length of 0.08 or less, from a PI very near an ano end, is
                    // dropped, and that stretch is built as ordinary segments.
                    if (clampedExtension <= 0.08)
                    {
                        continue;
                    }

                    // ExtensionLength is capped at the zone half-length minus 0.05, with a floor
                    // of 0.05. In the example it stays 0.4, because 0.55 - 0.05 = 0.5 is larger.
                    joint.ExtensionLength = Math.Min(
                        joint.ExtensionLength,
                        Math.Max(0.05, clampedExtension - 0.05));
                    joint.BeforeStation = bs - clampedExtension;
                    joint.AfterStation = bs + clampedExtension;

                    jointZones.Add(joint);
                    stations.Add(joint.BeforeStation);
                    stations.Add(joint.AfterStation);
                }
            }

            // With a top profile present this is true, so interior stations are always sampled
            // here. The other two conditions add sampling for a station-varying invert profile or
            // a curved plan.
            bool varyingRoute = topProfile != null
                || invertProfile is ICulvertStationVaryingProfile
                || !IsPlanChordStraight(axis, ano.StartStation, ano.EndStation);

            if (varyingRoute)
            {
                // Example: a 2.3 m ano gives ceil(4.6) = 5 segments and interior stations every
                // 0.46 m. Samples inside a PI zone are left out, so the zone stays one gap whose
                // ends match the joint's BeforeStation and AfterStation.
                int plannedSegments = Math.Max(1, (int)Math.Ceiling(anoLength / 0.5));
                for (int i = 1; i < plannedSegments; i++)
                {
                    double s = ano.StartStation + anoLength * i / plannedSegments;
                    if (!IsInsidePiBooleanZone(s, jointZones))
                        stations.Add(s);
                }
            }
            // Sorting and then dropping stations within GeometryTolerance of the previous one
            // keeps every gap positive, so no zero-length segment is built.
            stations.Sort();
            List<double> uniqueStations = new List<double>();
            foreach (double s in stations)
            {
                if (uniqueStations.Count == 0
                    || Math.Abs(s - uniqueStations[uniqueStations.Count - 1]) > GeometryTolerance)
                {
                    uniqueStations.Add(s);
                }
            }

            bool hasPiBooleanJoint = false;
            CulvertBarrelBuildResult result = new CulvertBarrelBuildResult();
            result.BuildMethod = topProfile == null
                ? "SEGMENTED_PATH_2SECTION_LOFT"
                : "SEGMENTED_PATH_VARIABLE_TOP";

            try
            {
                for (int i = 0; i < uniqueStations.Count - 1; i++)
                {
                    double s0 = uniqueStations[i];
                    double s1 = uniqueStations[i + 1];
                    // A gap whose ends equal a joint's zone bounds within 1e-6 is that joint's
                    // elbow; every other gap is built by BuildSegmentAdaptive.
                    CulvertBarrelGenerator.PiJointDefinition matchedJoint = FindPiJointForZone(jointZones, s0, s1);
                    if (matchedJoint != null)
                    {
                        // PI dirsek bölgesi ayrı bir boolean dirsek solidi olarak üretilir.
                        Solid3d joined = BuildPiBooleanJoint(
                            baseSection,
                            axis,
                            invertProfile,
                            topProfile,
                            matchedJoint);
                        result.Volume += joined.MassProperties.Volume;
                        result.AddSolid(joined);
                        hasPiBooleanJoint = true;
                        continue;
                    }

                    BuildSegmentAdaptive(baseSection, axis, invertProfile, topProfile, s0, s1, 0, result);
                }

                // The tag names the elbow variant only when at least one elbow solid was produced.
                if (hasPiBooleanJoint)
                    result.BuildMethod = topProfile == null
                        ? "SEGMENTED_PATH_PI_BOOLEAN_ELBOW"
                        : "SEGMENTED_PATH_PI_BOOLEAN_ELBOW_VARIABLE_TOP";

                return result;
            }
            catch
            {
                result.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Sweeps the concrete region (outer minus voids, placed at the ano start frame) along a 3D
        /// polyline that follows the axis and profile. If that sweep raises an AutoCAD error, the
        /// outer and void loops are swept separately and subtracted; other exception types
        /// propagate. The using block disposes the path after either route.
        /// </summary>
        private static CulvertBarrelBuildResult BuildFixedSectionSweepPath(
            CulvertSectionDefinition section,
            ICulvertAxisGeometry axis,
            ICulvertProfileGeometry profile,
            CulvertAnoDefinition ano,
            bool lockSweepBasePoint = false)
        {
            Vector3d pathStartTangent;
            using (Polyline3d path = CreateSweepPath3d(axis, profile, ano.StartStation, ano.EndStation, out pathStartTangent))
            {
                CulvertStationFrame startFrame = CulvertStationFrame.Create(axis, profile, ano.StartStation);

                try
                {
                    // Enkesiti değişmeyen menfezlerde AutoCAD'in sweep motoru kullanılır.
                    // Tek kesit alınıp path boyunca taranır.
                    using (Region sectionRegion = CreateConcreteRegion(section, startFrame))
                    {
                        // lockSweepBasePoint decides whether the first sweep attempt pins the base
                        // point at path.StartPoint. The retry inside CreateSweptSolidSafe always
                        // pins it.
                        Solid3d solid = CreateSweptSolidSafe(sectionRegion, path, path.StartPoint, lockSweepBasePoint);
                        try
                        {
                            double volume = solid.MassProperties.Volume;
                            return new CulvertBarrelBuildResult
                            {
                                Solid = solid,
                                Volume = volume,
                                BuildMethod = "AUTOCAD_SWEEP_REGION_PATH"
                            };
                        }
                        catch
                        {
                            solid.Dispose();
                            throw;
                        }
                    }
                }
                catch (Autodesk.AutoCAD.Runtime.Exception)
                {
                    // Region sweep başarısız olursa dış ve iç döngüler ayrı taranır,
                    // boşluklar boolean ile dış gövdeden çıkarılır.
                    return BuildFixedSectionSweepBySolidBoolean(section, startFrame, path, pathStartTangent, lockSweepBasePoint);
                }
            }
        }

        /// <summary>
        /// Used when the holed region will not sweep. It sweeps the outer loop's region, then
        /// sweeps each void region and subtracts it. All sweeps use the same path, base point and
        /// lock flag, so the void solids line up with the outer one. The finally block disposes
        /// void solids and an outer solid that was not returned, when they are not in a database.
        /// </summary>
        private static CulvertBarrelBuildResult BuildFixedSectionSweepBySolidBoolean(
            CulvertSectionDefinition section,
            CulvertStationFrame startFrame,
            Polyline3d path,
            Vector3d startPathTangent,
            bool lockSweepBasePoint)
        {
            Solid3d outer = null;
            List<Solid3d> boreSolids = new List<Solid3d>();
            try
            {
                using (Region outerRegion = CreateRegion(section.OuterLoop, section, startFrame))
                {
                    outer = CreateSweptSolidSafe(outerRegion, path, path.StartPoint, lockSweepBasePoint);
                }

                for (int i = 0; i < section.VoidLoops.Count; i++)
                {
                    using (Region voidRegion = CreateRegion(section.VoidLoops[i], section, startFrame))
                    {
                        Solid3d bore = CreateSweptSolidSafe(voidRegion, path, path.StartPoint, lockSweepBasePoint);
                        boreSolids.Add(bore);
                        outer.BooleanOperation(BooleanOperationType.BoolSubtract, bore);
                    }
                }

                double volume = outer.MassProperties.Volume;
                Solid3d result = outer;
                outer = null;
                return new CulvertBarrelBuildResult
                {
                    Solid = result,
                    Volume = volume,
                    BuildMethod = "AUTOCAD_SWEEP_OUTER_VOID_BOOLEAN"
                };
            }
            finally
            {
                if (outer != null && outer.ObjectId.IsNull) outer.Dispose();
                foreach (Solid3d bore in boreSolids)
                    if (bore != null && bore.ObjectId.IsNull)
                        bore.Dispose();
            }
        }

        /// <summary>
        /// Samples the axis and profile into an open 3D polyline between two stations. Stations are
        /// the two ends, every interior axis break, and uniform samples at most 0.25 m apart. After
        /// sorting and merging near-duplicates, each station becomes (plan X, plan Y, profile
        /// elevation), and collinear runs are collapsed. startTangent is the unit direction of the
        /// first path segment, and the caller must dispose the polyline.
        /// </summary>
        private static Polyline3d CreateSweepPath3d(
            ICulvertAxisGeometry axis,
            ICulvertProfileGeometry profile,
            double startStation,
            double endStation,
            out Vector3d startTangent)
        {
            double length = endStation - startStation;
            if (length <= GeometryTolerance)
                throw new InvalidOperationException("SWEEP path boyu sıfıra çok yakın.");

            List<double> stations = new List<double>();
            stations.Add(startStation);
            stations.Add(endStation);

            ICulvertAxisBreakProvider breakProvider = axis as ICulvertAxisBreakProvider;
            if (breakProvider != null)
            {
                foreach (double bs in breakProvider.GetBreakStations(startStation + GeometryTolerance, endStation - GeometryTolerance))
                    if (bs > startStation + GeometryTolerance && bs < endStation - GeometryTolerance)
                        stations.Add(bs);
            }

            // Example: a 1.0 m run gives 4 segments and adds 0.25, 0.5 and 0.75. On a straight run
            // with constant grade, AddSweepPointSimplified then leaves only the two end points.
            int sampleSegments = Math.Max(1, (int)Math.Ceiling(length / 0.25));
            for (int i = 1; i < sampleSegments; i++)
                stations.Add(startStation + length * i / sampleSegments);

            stations.Sort();
            List<double> uniqueStations = new List<double>();
            foreach (double s in stations)
            {
                if (uniqueStations.Count == 0
                    || Math.Abs(s - uniqueStations[uniqueStations.Count - 1]) > GeometryTolerance)
                    uniqueStations.Add(s);
            }

            List<Point3d> points = new List<Point3d>();
            foreach (double s in uniqueStations)
            {
                Point2d p2 = axis.GetPoint(s);
                Point3d p3 = new Point3d(p2.X, p2.Y, profile.GetElevation(s));
                AddSweepPointSimplified(points, p3);
            }

            // A polyline and a start tangent need at least two points; this check fails when every
            // sample lands within 1e-8 of the first.
            if (points.Count < 2)
                throw new InvalidOperationException("SWEEP için en az iki farklı 3B eksen noktası gerekir.");

            Vector3d first = points[1] - points[0];
            if (first.Length <= GeometryTolerance)
                throw new InvalidOperationException("SWEEP başlangıç tangent'i hesaplanamadı.");
            startTangent = first.GetNormal();

            Point3dCollection col = new Point3dCollection();
            foreach (Point3d p in points)
                col.Add(p);

            // SimplePoly joins the sampled points with straight segments, and the path is left
            // open.
            Polyline3d path = new Polyline3d(Poly3dType.SimplePoly, col, false);
            path.SetDatabaseDefaults();
            return path;
        }

        /// <summary>
        /// Appends a path point and drops points that add no change of direction. A candidate
        /// within 1e-8 of the last point is ignored. Otherwise, while the last point lies on a
        /// straight line running the same way from its predecessor to the candidate, that last
        /// point is removed; a bend or a reversal ends the loop. Example: with A(0,0,0), B(1,0,0)
        /// and candidate C(2,0,0), B is removed and the list becomes A, C.
        /// </summary>
        private static void AddSweepPointSimplified(List<Point3d> points, Point3d candidate)
        {
            if (points.Count == 0)
            {
                points.Add(candidate);
                return;
            }

            // Aynı noktayı iki kez ekleme.
            if (candidate.DistanceTo(points[points.Count - 1]) <= 1e-8)
                return;

            // Aynı doğru üzerinde kalan ara noktalar atılır.
            while (points.Count >= 2)
            {
                Point3d previous = points[points.Count - 2];
                Point3d last = points[points.Count - 1];
                Vector3d incoming = last - previous;
                Vector3d outgoing = candidate - last;
                // A leg of 1e-10 or less has no direction, so its end point is removed and the
                // test repeats with the earlier pair.
                if (incoming.Length <= 1e-10 || outgoing.Length <= 1e-10)
                {
                    points.RemoveAt(points.Count - 1);
                    continue;
                }

                double dot = incoming.GetNormal().DotProduct(outgoing.GetNormal());
                // Both tests must pass. The sine bound of 1e-8 is far tighter than the dot bound,
                // which alone would accept angles up to about 4.5e-5 radians.
                double sine = incoming.CrossProduct(outgoing).Length
                    / Math.Max(1e-12, incoming.Length * outgoing.Length);
                if (dot > 0.999999999 && sine < 1e-8)
                    points.RemoveAt(points.Count - 1);
                else
                    break;
            }

            points.Add(candidate);
        }

        /// <summary>
        /// Moves a region from its section frame to the path start and turns Along onto the path
        /// tangent. The new lateral axis is Z cross the tangent, flipped if needed to face the same
        /// way as the source lateral. The new vertical is Along cross lateral, and if it points
        /// down both axes are flipped so the section stays upright. Degenerate cases fall back to
        /// the source axes, so a zero tangent keeps the source Along.
        /// </summary>
        private static void AlignRegionToSweepPath(Region region, CulvertStationFrame sourceFrame, Point3d pathStart, Vector3d pathTangent)
        {
            if (region == null)
                throw new ArgumentNullException(nameof(region));

            Vector3d targetAlong = pathTangent.Length <= GeometryTolerance
                ? sourceFrame.Along
                : pathTangent.GetNormal();

            // For a vertical tangent, Z cross the tangent is zero, so the source lateral is used
            // instead.
            Vector3d targetLateral = Vector3d.ZAxis.CrossProduct(targetAlong);
            if (targetLateral.Length <= GeometryTolerance)
                targetLateral = sourceFrame.Lateral;
            else
                targetLateral = targetLateral.GetNormal();

            // Sağ/sol yönünü değiştirmemek için kesit frame'inin
            // yanal yönüyle aynı tarafa bakmasını sağla.
            if (targetLateral.DotProduct(sourceFrame.Lateral) < 0.0)
                targetLateral = -targetLateral;

            Vector3d targetVertical = targetAlong.CrossProduct(targetLateral);
            if (targetVertical.Length <= GeometryTolerance)
                targetVertical = sourceFrame.Vertical;
            else
                targetVertical = targetVertical.GetNormal();

            if (targetVertical.DotProduct(Vector3d.ZAxis) < 0.0)
            {
                targetLateral = -targetLateral;
                targetVertical = -targetVertical;
            }

            // Maps the source (Lateral, Vertical, Along) onto the target (Lateral, Vertical,
            // Along). This is the axis order CreateRegion uses, so local X stays lateral and local
            // Y stays vertical.
            Matrix3d xform = Matrix3d.AlignCoordinateSystem(
                sourceFrame.Origin,
                sourceFrame.Lateral,
                sourceFrame.Vertical,
                sourceFrame.Along,
                pathStart,
                targetLateral,
                targetVertical,
                targetAlong);

            region.TransformBy(xform);
        }

        /// <summary>
        /// Sweeps a region along a path with the region aligned to the path at its start, and tries
        /// twice. The first try sets the base point only when lockBasePoint is true; the second
        /// always sets it, so with lockBasePoint true both tries use the same options. Only an
        /// AutoCAD error from the first try leads to the retry, and if the retry also fails, the
        /// first AutoCAD error is rethrown. The caller owns the returned solid.
        /// </summary>
        private static Solid3d CreateSweptSolidSafe(
            Region sweepRegion,
            Curve path,
            Point3d basePoint,
            bool lockBasePoint = false)
        {
            Exception acadErr = null;

            Solid3d attempt1 = new Solid3d();
            try
            {
                attempt1.SetDatabaseDefaults();
                SweepOptionsBuilder sob = new SweepOptionsBuilder();
                sob.Align = SweepOptionsAlignOption.AlignSweepEntityToPath;
                sob.AlignStart = true;
                // İstenirse sweep taban noktası path başlangıcına kilitlenir.
                if (lockBasePoint)
                    sob.BasePoint = basePoint;
                using (SweepOptions opts = sob.ToSweepOptions())
                {
                    attempt1.CreateSweptSolid(sweepRegion, path, opts);
                }
                return attempt1;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex1)
            {
                acadErr = ex1;
                // The failed solid is disposed before the retry, so the second attempt starts from
                // a new Solid3d.
                attempt1.Dispose();
            }

            Solid3d attempt2 = new Solid3d();
            try
            {
                attempt2.SetDatabaseDefaults();
                SweepOptionsBuilder sob2 = new SweepOptionsBuilder();
                sob2.Align = SweepOptionsAlignOption.AlignSweepEntityToPath;
                sob2.AlignStart = true;
                sob2.BasePoint = basePoint;
                using (SweepOptions opts2 = sob2.ToSweepOptions())
                {
                    attempt2.CreateSweptSolid(sweepRegion, path, opts2);
                }
                return attempt2;
            }
            catch
            {
                attempt2.Dispose();
                if (acadErr != null) throw acadErr;
                throw;
            }
        }

        /// <summary>
        /// True when the axis exposes break stations and at least one lies inside the range by more
        /// than GeometryTolerance. An axis without ICulvertAxisBreakProvider never reports a break.
        /// </summary>
        private static bool HasHardBreak(ICulvertAxisGeometry axis, double startStation, double endStation)
        {
            ICulvertAxisBreakProvider breakProvider = axis as ICulvertAxisBreakProvider;
            if (breakProvider == null) return false;
            IList<double> breakStations = new List<double>(breakProvider.GetBreakStations(
                startStation + GeometryTolerance,
                endStation - GeometryTolerance));
            foreach (double bs in breakStations)
            {
                if (bs > startStation + GeometryTolerance && bs < endStation - GeometryTolerance)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Builds one gap from s0 to s1 and adds its solid and volume to result. With no top
        /// profile on a straight stretch it extrudes through BuildStraightPrism; otherwise it lofts
        /// between the two end sections, adapted to the top profile when one is given. On an
        /// AutoCAD error it splits the gap in half and recurses, and it stops once depth reaches 6
        /// or the gap is 0.05 or shorter.
        /// </summary>
        private static void BuildSegmentAdaptive(
            CulvertSectionDefinition baseSection,
            ICulvertAxisGeometry axis,
            ICulvertProfileGeometry invertProfile,
            ICulvertProfileGeometry topProfile,
            double s0,
            double s1,
            int depth,
            CulvertBarrelBuildResult result)
        {
            // A gap of GeometryTolerance or less adds nothing, which also ends recursion on
            // degenerate halves.
            if (s1 - s0 <= GeometryTolerance)
                return;

            try
            {
                CulvertStationFrame f0 = CulvertStationFrame.Create(axis, invertProfile, s0);
                CulvertStationFrame f1 = CulvertStationFrame.Create(axis, invertProfile, s1);
                CulvertSectionDefinition sec0 = CreateSectionAtStation(baseSection, invertProfile, topProfile, s0);
                CulvertSectionDefinition sec1 = CreateSectionAtStation(baseSection, invertProfile, topProfile, s1);

                Solid3d solid;
                if (topProfile == null && IsStraightSegment(axis, s0, s1, f0, f1))
                {
                    using (CulvertBarrelBuildResult straightResult = BuildStraightPrism(baseSection, f0, f1))
                    {
                        // The single solid is taken out with DetachSolids before the using block
                        // disposes straightResult; a count other than one is an error.
                        List<Solid3d> ownedSolids = straightResult.DetachSolids();
                        if (ownedSolids.Count != 1) throw new InvalidOperationException("Düz segment motoru tek solid üretmedi.");
                        solid = ownedSolids[0];
                    }
                }
                else
                {
                    solid = BuildLoftBetweenSections(sec0, sec1, f0, f1);
                }

                result.Volume += solid.MassProperties.Volume;
                result.AddSolid(solid);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                // Sınır/normal çakışması veya ACIS loft başarısızlığı:
                // segmenti ikiye bölüp aynı kuralla devam et.
                if (depth >= 6 || s1 - s0 <= 0.05)
                    throw;

                double mid = (s0 + s1) * 0.5;
                BuildSegmentAdaptive(baseSection, axis, invertProfile, topProfile, s0, mid, depth + 1, result);
                BuildSegmentAdaptive(baseSection, axis, invertProfile, topProfile, mid, s1, depth + 1, result);
            }
        }

        /// <summary>
        /// Without a top profile the base section object itself is returned, not a copy, so callers
        /// must not change it. With a top profile, a new section is fitted to the invert and top
        /// elevations at that station.
        /// </summary>
        private static CulvertSectionDefinition CreateSectionAtStation(
            CulvertSectionDefinition baseSection,
            ICulvertProfileGeometry invertProfile,
            ICulvertProfileGeometry topProfile,
            double station)
        {
            if (topProfile == null)
                return baseSection;

            return CreateSectionForTargetTop(
                baseSection,
                invertProfile.GetElevation(station),
                topProfile.GetElevation(station));
        }

        /// <summary>
        /// Builds the elbow solid for one PI and retries with each leg's reach past the PI scaled
        /// by 1.00, 1.12 and 1.25; ExtensionLength 0.4 tries 0.4, 0.448 and 0.5. Only AutoCAD
        /// errors trigger the next try, and any other exception leaves at once. After three AutoCAD
        /// failures the last one is wrapped with the PI station.
        /// </summary>
        private static Solid3d BuildPiBooleanJoint(
            CulvertSectionDefinition baseSection,
            ICulvertAxisGeometry axis,
            ICulvertProfileGeometry invertProfile,
            ICulvertProfileGeometry topProfile,
            PiJointDefinition joint)
        {
            double[] lengthMultipliers = new double[] { 1.00, 1.12, 1.25 };
            Exception lastArxError = null;

            foreach (double multiplier in lengthMultipliers)
            {
                try
                {
                    return BuildPiBooleanJointOnce(
                        baseSection,
                        axis,
                        invertProfile,
                        topProfile,
                        joint,
                        joint.ExtensionLength * multiplier);
                }
                catch (Autodesk.AutoCAD.Runtime.Exception ex)
                {
                    lastArxError = ex;
                }
            }

            if (lastArxError != null)
                throw new InvalidOperationException(
                    "Dirsek bölgesinde dış gövde/boşluk boolean birleşimi oluşturulamadı. "
                    + "PI station: " + joint.Station.ToString("0.###") + " m.",
                    lastArxError);

            throw new InvalidOperationException(
                "Dirsek bölgesi üretilemedi. PI station: "
                + joint.Station.ToString("0.###") + " m.");
        }

        /// <summary>
        /// Builds the elbow from two straight legs with upright section frames. The incoming leg
        /// runs from BeforeStation past the PI by extension. The outgoing leg starts extension
        /// before the PI and ends at AfterStation. The two outer legs overlap around the PI and are
        /// united so the outside corner is filled, then each leg's void solids are subtracted from
        /// the union. The caller owns the returned solid.
        /// </summary>
        private static Solid3d BuildPiBooleanJointOnce(
            CulvertSectionDefinition baseSection,
            ICulvertAxisGeometry axis,
            ICulvertProfileGeometry invertProfile,
            ICulvertProfileGeometry topProfile,
            PiJointDefinition joint,
            double extension)
        {
            double preLen = joint.Station - joint.BeforeStation;
            double postLen = joint.AfterStation - joint.Station;

            if (preLen <= GeometryTolerance || postLen <= GeometryTolerance)
                throw new InvalidOperationException("Dirsek shoulder aralığı geçersiz.");

            Point2d beforePoint = axis.GetPoint(joint.BeforeStation);
            Point2d piPoint = axis.GetPoint(joint.Station);
            Point2d afterPoint = axis.GetPoint(joint.AfterStation);

            // The incoming leg runs past the PI (plus) and the outgoing leg starts before it
            // (minus), so the two legs cross at the PI and overlap by extension on each side.
            Point2d incomingEndPoint = piPoint + (joint.Incoming * extension);
            Point2d outgoingStartPoint = piPoint - (joint.Outgoing * extension);

            double beforeInvertElevation = invertProfile.GetElevation(joint.BeforeStation);
            double piInvertElevation = invertProfile.GetElevation(joint.Station);
            double afterInvertElevation = invertProfile.GetElevation(joint.AfterStation);

            // Each leg keeps its own grade, extrapolated through the PI. Example: invert 99.90 at
            // a BeforeStation 0.5 m before the PI and 100.00 at the PI give a gradient of 0.2, so
            // with extension 0.4 the incoming leg ends at 100.08.
            double incomingGradient = (piInvertElevation - beforeInvertElevation) / preLen;
            double outgoingGradient = (afterInvertElevation - piInvertElevation) / postLen;
            double incomingInvertEnd = piInvertElevation + incomingGradient * extension;
            double outgoingInvertStart = piInvertElevation - outgoingGradient * extension;

            double beforeTopElevation = 0.0;
            double piTopElevation = 0.0;
            double afterTopElevation = 0.0;
            double incomingTopEnd = 0.0;
            double outgoingTopStart = 0.0;

            // Top elevations are extrapolated with per-leg grades in the same way, so the sections
            // at the leg ends follow the top profile's slope on each side of the PI.
            if (topProfile != null)
            {
                beforeTopElevation = topProfile.GetElevation(joint.BeforeStation);
                piTopElevation = topProfile.GetElevation(joint.Station);
                afterTopElevation = topProfile.GetElevation(joint.AfterStation);

                double incomingTopGradient = (piTopElevation - beforeTopElevation) / preLen;
                double outgoingTopGradient = (afterTopElevation - piTopElevation) / postLen;

                incomingTopEnd = piTopElevation + incomingTopGradient * extension;
                outgoingTopStart = piTopElevation - outgoingTopGradient * extension;
            }

            // CreateFrame keeps Vertical as world Z and Along horizontal, so the leg sections
            // stand upright instead of tilting with the grade.
            CulvertStationFrame beforeFrame = CreateFrame(beforePoint, beforeInvertElevation, joint.Incoming);
            CulvertStationFrame incomingEndFrame = CreateFrame(incomingEndPoint, incomingInvertEnd, joint.Incoming);
            CulvertStationFrame outgoingStartFrame = CreateFrame(outgoingStartPoint, outgoingInvertStart, joint.Outgoing);
            CulvertStationFrame afterFrame = CreateFrame(afterPoint, afterInvertElevation, joint.Outgoing);

            // The incoming leg uses sections at BeforeStation and at its extended end; the
            // outgoing leg uses sections at its extended start and at AfterStation. Without a top
            // profile all four are the same base section, so AreLoopsEquivalent matches by
            // reference and each leg becomes an extrusion.
            CulvertSectionDefinition sectionIncoming = (topProfile == null)
                ? baseSection
                : CreateSectionForTargetTop(baseSection, beforeInvertElevation, beforeTopElevation);

            CulvertSectionDefinition sectionMiddle = (topProfile == null)
                ? baseSection
                : CreateSectionForTargetTop(baseSection, incomingInvertEnd, incomingTopEnd);

            CulvertSectionDefinition sectionOutgoingStart = (topProfile == null)
                ? baseSection
                : CreateSectionForTargetTop(baseSection, outgoingInvertStart, outgoingTopStart);

            CulvertSectionDefinition sectionAfter = (topProfile == null)
                ? baseSection
                : CreateSectionForTargetTop(baseSection, afterInvertElevation, afterTopElevation);

            Solid3d firstOuterSolid = null;
            Solid3d secondOuterSolid = null;
            List<Solid3d> voidSolids = new List<Solid3d>();

            try
            {
                firstOuterSolid = BuildLoopBetweenFrames(
                    sectionIncoming.OuterLoop,
                    sectionIncoming,
                    beforeFrame,
                    sectionMiddle.OuterLoop,
                    sectionMiddle,
                    incomingEndFrame);

                secondOuterSolid = BuildLoopBetweenFrames(
                    sectionOutgoingStart.OuterLoop,
                    sectionOutgoingStart,
                    outgoingStartFrame,
                    sectionAfter.OuterLoop,
                    sectionAfter,
                    afterFrame);

                // The second outer leg is united into the first. If it is not in a database
                // afterwards, it is disposed at once and nulled so the finally block skips it.
                firstOuterSolid.BooleanOperation(BooleanOperationType.BoolUnite, secondOuterSolid);
                if (secondOuterSolid != null && secondOuterSolid.ObjectId.IsNull)
                {
                    secondOuterSolid.Dispose();
                    secondOuterSolid = null;
                }

                // Voids are paired by index across the four sections, so different void counts at
                // the zone ends stop the build.
                if (sectionIncoming.VoidLoops.Count != sectionAfter.VoidLoops.Count)
                    throw new InvalidOperationException("Dirsek başlangıç/bitiş kesitlerinin göz sayıları farklı.");

                for (int i = 0; i < sectionIncoming.VoidLoops.Count; i++)
                {
                    Solid3d firstVoid = BuildLoopBetweenFrames(
                        sectionIncoming.VoidLoops[i],
                        sectionIncoming,
                        beforeFrame,
                        sectionMiddle.VoidLoops[i],
                        sectionMiddle,
                        incomingEndFrame);
                    voidSolids.Add(firstVoid);

                    Solid3d secondVoid = BuildLoopBetweenFrames(
                        sectionOutgoingStart.VoidLoops[i],
                        sectionOutgoingStart,
                        outgoingStartFrame,
                        sectionAfter.VoidLoops[i],
                        sectionAfter,
                        afterFrame);
                    voidSolids.Add(secondVoid);

                    // Both legs' voids are cut from the united outer solid, so the opening runs
                    // through both legs of the elbow.
                    firstOuterSolid.BooleanOperation(BooleanOperationType.BoolSubtract, firstVoid);
                    firstOuterSolid.BooleanOperation(BooleanOperationType.BoolSubtract, secondVoid);
                }

                Solid3d joinedSolid = firstOuterSolid;
                firstOuterSolid = null;
                return joinedSolid;
            }
            finally
            {
                if (firstOuterSolid != null && firstOuterSolid.ObjectId.IsNull) firstOuterSolid.Dispose();
                if (secondOuterSolid != null && secondOuterSolid.ObjectId.IsNull) secondOuterSolid.Dispose();
                foreach (Solid3d solid in voidSolids)
                    if (solid != null && solid.ObjectId.IsNull)
                        solid.Dispose();
            }
        }

        /// <summary>
        /// Makes the solid for one loop between two frames. When the loop shape is the same at both
        /// ends it extrudes along the vector between the frame origins; otherwise it lofts between
        /// the two regions. Regions are disposed in finally, and the caller owns the returned
        /// solid.
        /// </summary>
        private static Solid3d BuildLoopBetweenFrames(
            CulvertSectionLoop startLoop,
            CulvertSectionDefinition startSection,
            CulvertStationFrame startFrame,
            CulvertSectionLoop endLoop,
            CulvertSectionDefinition endSection,
            CulvertStationFrame endFrame)
        {
            Region start = null;
            Region end = null;
            Solid3d loftedSolid = null;

            try
            {
                start = CreateRegion(startLoop, startSection, startFrame);

                // Döngüler eşdeğerse kesit değişmediğinden başlangıç kesiti iki frame
                // arasındaki vektörle extrude edilir; aksi halde iki kesit arasında loft yapılır.
                if (AreLoopsEquivalent(startLoop, endLoop))
                {
                    // The vector carries the height difference between the two origins, so the
                    // extrusion follows the leg's grade while its section stays in the start
                    // plane.
                    Vector3d along = endFrame.Origin - startFrame.Origin;
                    if (along.Length <= GeometryTolerance)
                        throw new InvalidOperationException("Dirsek segment extrusion vektörü sıfıra çok yakın.");

                    loftedSolid = new Solid3d();
                    loftedSolid.SetDatabaseDefaults();
                    loftedSolid.CreateExtrudedSolid(start, along, new SweepOptions());
                    Solid3d result = loftedSolid;
                    loftedSolid = null;
                    return result;
                }

                end = CreateRegion(endLoop, endSection, endFrame);
                return Loft(start, end);
            }
            finally
            {
                if (loftedSolid != null) loftedSolid.Dispose();
                if (start != null) start.Dispose();
                if (end != null) end.Dispose();
            }
        }

        /// <summary>
        /// Loops match when they are the same object, or when they have the same vertex count with
        /// each vertex's L and Z within 1e-8 and bulge within 1e-10, compared in order. A loop
        /// whose start vertex is rotated counts as different.
        /// </summary>
        private static bool AreLoopsEquivalent(CulvertSectionLoop a, CulvertSectionLoop b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a == null || b == null || a.Vertices.Count != b.Vertices.Count) return false;

            for (int i = 0; i < a.Vertices.Count; i++)
            {
                CulvertSectionVertex va = a.Vertices[i];
                CulvertSectionVertex vb = b.Vertices[i];
                if (Math.Abs(va.L - vb.L) > 0.00000001
                    || Math.Abs(va.Z - vb.Z) > 0.00000001
                    || Math.Abs(va.Bulge - vb.Bulge) > 0.0000000001)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Builds a frame for a plan point and elevation. Along is the horizontal unit tangent,
        /// Lateral is that tangent turned 90 degrees to the left, and Vertical is world Z. Example:
        /// tangent (0,2) gives Along (0,1,0) and Lateral (-1,0,0). A zero tangent falls back to the
        /// X axis.
        /// </summary>
        private static CulvertStationFrame CreateFrame(Point2d point, double elevation, Vector2d tangent)
        {
            Vector2d t = tangent.Length <= GeometryTolerance ? Vector2d.XAxis : tangent.GetNormal();
            return new CulvertStationFrame
            {
                Origin = new Point3d(point.X, point.Y, elevation),
                Along = new Vector3d(t.X, t.Y, 0.0),
                Lateral = new Vector3d(-t.Y, t.X, 0.0),
                Vertical = Vector3d.ZAxis
            };
        }

        /// <summary>
        /// Returns the largest horizontal distance from AxisL to any outer vertex, with a floor of
        /// 0.05, or 0 for a missing section or outer loop. Example: outer vertices at L = -2.1 and
        /// 1.9 with AxisL 0 give 2.1.
        /// </summary>
        private static double GetMaximumHalfWidth(CulvertSectionDefinition section)
        {
            double max = 0.0;
            if (section == null || section.OuterLoop == null)
                return max;
            foreach (CulvertSectionVertex v in section.OuterLoop.Vertices)
                max = Math.Max(max, Math.Abs(v.L - section.AxisL));
            return Math.Max(max, 0.05);
        }

        /// <summary>
        /// Measures the plan deflection at a break station from two short chords and sizes the
        /// elbow. It returns false when the sampling offset would leave the axis or either chord
        /// has no length, and throws for a turn of about 170 degrees or sharper. ExtensionLength is
        /// the largest half-width times the tangent of half the deflection, plus 0.05, with a
        /// minimum of 0.1. BeforeStation and AfterStation are left for the caller to set.
        /// </summary>
        private static bool TryCreatePiJoint(
            ICulvertAxisGeometry axis,
            CulvertSectionDefinition section,
            double station,
            out PiJointDefinition joint)
        {
            joint = null;

            double beforeAll = Math.Max(0.0, station);
            double afterAll = Math.Max(0.0, axis.Length - station);
            // The offset is 0.05, or a quarter of the distance to the nearer axis end if that is
            // smaller, with a floor of 0.0001. Example: a break at 0.1 on a 20 m axis uses 0.025.
            double offset = Math.Min(0.05, Math.Min(beforeAll, afterAll) * 0.25);
            offset = Math.Max(0.0001, offset);

            // This is reached when the break lies within about 0.0001 of an axis end, where the
            // floored offset would step off the axis.
            if (station - offset < -GeometryTolerance || station + offset > axis.Length + GeometryTolerance)
            {
                return false;
            }

            Point2d pBefore = axis.GetPoint(Math.Max(0.0, station - offset));
            Point2d pPi = axis.GetPoint(station);
            Point2d pAfter = axis.GetPoint(Math.Min(axis.Length, station + offset));

            Vector2d before = pPi - pBefore;
            Vector2d after = pAfter - pPi;

            if (before.Length <= GeometryTolerance || after.Length <= GeometryTolerance)
            {
                return false;
            }

            before = before.GetNormal();
            after = after.GetNormal();

            double dot = before.DotProduct(after);
            double dotClamped = Math.Max(-1.0, Math.Min(1.0, dot));
            // cos2 is the squared cosine of half the angle between the chords, and cos2Safe is
            // that cosine. The cos(85°) threshold rejects half-angles of 85 degrees or more, which
            // means deflections of at least 170 degrees.
            double cos2 = (1.0 + dotClamped) * 0.5;
            double cos2Safe = Math.Sqrt(Math.Max(0.0, cos2));

            if (cos2Safe <= Math.Cos(85.0 * Math.PI / 180.0))
            {
                throw new InvalidOperationException(
                    "Menfez güzergâhındaki dirsek yaklaşık 170° veya daha keskin bir geri dönüş içeriyor; "
                    + "bu geometri güvenli dirsek solidi olarak üretilemez.");
            }

            double sin2 = Math.Sqrt(Math.Max(0.0, (1.0 - dotClamped) * 0.5));
            // Example: a 30-degree deflection gives dot 0.866, a half-angle cosine of 0.9659 and a
            // sine of 0.2588, so tanHalf is 0.2679. With a half-width of 2.0 the extension is
            // 0.536 and ExtensionLength is 0.586.
            double tanHalf = sin2 / cos2Safe;

            // Dirsek uzatması, kesitin en büyük yarı genişliği ile yarım kırılma
            // açısının tanjantından hesaplanır.
            double maxHalfWidth = GetMaximumHalfWidth(section);
            double extension = maxHalfWidth * tanHalf;

            joint = new PiJointDefinition
            {
                Station = station,
                Incoming = before,
                Outgoing = after,
                ExtensionLength = Math.Max(0.1, extension + 0.05)
            };
            return true;
        }

        /// <summary>
        /// Returns the first joint whose BeforeStation and AfterStation both equal the gap ends
        /// within 1e-6, or null. A gap that covers only part of a zone does not match.
        /// </summary>
        private static PiJointDefinition FindPiJointForZone(List<PiJointDefinition> joints, double s0, double s1)
        {
            if (joints == null) return null;
            foreach (PiJointDefinition joint in joints)
            {
                if (Math.Abs(joint.BeforeStation - s0) <= StraightTolerance
                    && Math.Abs(joint.AfterStation - s1) <= StraightTolerance)
                {
                    return joint;
                }
            }

            return null;
        }

        /// <summary>
        /// True when the station lies inside some joint zone by more than 1e-6. Stations on the
        /// zone bounds count as outside, so the bounds themselves stay in the station list.
        /// </summary>
        private static bool IsInsidePiBooleanZone(double station, List<PiJointDefinition> joints)
        {
            if (joints == null) return false;
            foreach (PiJointDefinition joint in joints)
            {
                if (station > joint.BeforeStation + StraightTolerance
                    && station < joint.AfterStation - StraightTolerance)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Compares the plan points at 25, 50 and 75 percent of the station range with the same
        /// fractions along the straight chord. All three must lie within 1e-6.
        /// </summary>
        private static bool IsPlanChordStraight(ICulvertAxisGeometry axis, double s0, double s1)
        {
            Point2d A = axis.GetPoint(s0);
            Point2d B = axis.GetPoint(s1);
            double[] fracs = new double[] { 0.25, 0.5, 0.75 };
            foreach (double frac in fracs)
            {
                double s = s0 + (s1 - s0) * frac;
                Point2d P = axis.GetPoint(s);
                Point2d linePoint = new Point2d(A.X + (B.X - A.X) * frac, A.Y + (B.Y - A.Y) * frac);
                if (P.GetDistanceTo(linePoint) > StraightTolerance)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Applies the IsStraightAno test to any station pair: the end Along vectors must have a
        /// dot product of at least 0.999999, and the mid-station plan point must lie within 1e-6 of
        /// the chord midpoint.
        /// </summary>
        private static bool IsStraightSegment(
            ICulvertAxisGeometry axis,
            double s0,
            double s1,
            CulvertStationFrame f0,
            CulvertStationFrame f1)
        {
            double tangentDot = f0.Along.DotProduct(f1.Along);
            if (tangentDot < 0.999999)
                return false;

            double mid = (s0 + s1) * 0.5;
            Point2d P0 = axis.GetPoint(s0);
            Point2d P1 = axis.GetPoint(s1);
            Point2d Pmid = axis.GetPoint(mid);
            Point2d chordMid = new Point2d((P0.X + P1.X) * 0.5, (P0.Y + P1.Y) * 0.5);

            return Pmid.GetDistanceTo(chordMid) <= StraightTolerance;
        }

        /// <summary>
        /// Lofts the outer loop between the two sections at their frames, then lofts each void pair
        /// by index and subtracts it. The sections may differ in shape, for example when adapted to
        /// a top profile, but must have the same number of voids. All regions, and void solids not
        /// in a database, are disposed in finally; the caller owns the returned solid.
        /// </summary>
        private static Solid3d BuildLoftBetweenSections(
            CulvertSectionDefinition startSection,
            CulvertSectionDefinition endSection,
            CulvertStationFrame startFrame,
            CulvertStationFrame endFrame)
        {
            if (startSection.VoidLoops.Count != endSection.VoidLoops.Count)
                throw new InvalidOperationException("Segment başlangıç/bitiş kesitlerinin göz sayıları farklı.");

            Region outerStart = null;
            Region outerEnd = null;
            Solid3d result = null;
            List<Region> voidRegions = new List<Region>();
            List<Solid3d> voidSolids = new List<Solid3d>();

            try
            {
                outerStart = CreateRegion(startSection.OuterLoop, startSection, startFrame);
                outerEnd = CreateRegion(endSection.OuterLoop, endSection, endFrame);
                result = Loft(outerStart, outerEnd);

                for (int i = 0; i < startSection.VoidLoops.Count; i++)
                {
                    Region inStart = CreateRegion(startSection.VoidLoops[i], startSection, startFrame);
                    Region inEnd = CreateRegion(endSection.VoidLoops[i], endSection, endFrame);
                    voidRegions.Add(inStart);
                    voidRegions.Add(inEnd);
                    Solid3d voidSolid = Loft(inStart, inEnd);
                    voidSolids.Add(voidSolid);
                    result.BooleanOperation(BooleanOperationType.BoolSubtract, voidSolid);
                }

                Solid3d temp = result;
                result = null;
                return temp;
            }
            finally
            {
                if (result != null) result.Dispose();
                if (outerStart != null) outerStart.Dispose();
                if (outerEnd != null) outerEnd.Dispose();
                foreach (Region r in voidRegions)
                    if (r != null) r.Dispose();
                foreach (Solid3d s in voidSolids)
                    if (s != null && s.ObjectId.IsNull)
                        s.Dispose();
            }
        }

        /// <summary>
        /// Places the unchanged section at evenly spaced stations, at most 0.5 m apart, and lofts
        /// through them without a guide path; the voids are lofted the same way and subtracted.
        /// Example: a 3.2 m ano uses 7 segments and 8 section regions.
        /// </summary>
        private static CulvertBarrelBuildResult BuildPathFollowingLoft(
            CulvertSectionDefinition section,
            ICulvertAxisGeometry axis,
            ICulvertProfileGeometry profile,
            CulvertAnoDefinition ano)
        {
            double anoLength = ano.EndStation - ano.StartStation;
            int sectionSegments = Math.Max(1, (int)Math.Ceiling(anoLength / 0.5));
            List<Region> outerSections = new List<Region>();
            List<List<Region>> voidSections = new List<List<Region>>();
            for (int i = 0; i < section.VoidLoops.Count; i++)
                voidSections.Add(new List<Region>());

            Solid3d result = null;
            List<Solid3d> voidSolids = new List<Solid3d>();

            try
            {
                for (int i = 0; i <= sectionSegments; i++)
                {
                    double ratio = (double)i / sectionSegments;
                    double station = ano.StartStation + anoLength * ratio;
                    CulvertStationFrame frame = CulvertStationFrame.Create(axis, profile, station);

                    outerSections.Add(CreateRegion(section.OuterLoop, section, frame));

                    for (int j = 0; j < section.VoidLoops.Count; j++)
                        voidSections[j].Add(CreateRegion(section.VoidLoops[j], section, frame));
                }

                result = LoftMany(outerSections);

                for (int j = 0; j < voidSections.Count; j++)
                {
                    Solid3d voidSolid = LoftMany(voidSections[j]);
                    voidSolids.Add(voidSolid);
                    result.BooleanOperation(BooleanOperationType.BoolSubtract, voidSolid);
                }

                double vol = result.MassProperties.Volume;
                Solid3d temp = result;
                result = null;
                return new CulvertBarrelBuildResult
                {
                    Solid = temp,
                    Volume = vol,
                    BuildMethod = "ALIGNMENT_PROFILE_STATION_LOFT"
                };
            }
            finally
            {
                if (result != null) result.Dispose();
                foreach (Solid3d s in voidSolids)
                    if (s != null && s.ObjectId.IsNull)
                        s.Dispose();
                foreach (Region r in outerSections)
                    if (r != null) r.Dispose();
                foreach (List<Region> list in voidSections)
                {
                    foreach (Region r in list)
                        if (r != null) r.Dispose();
                }
            }
        }

        /// <summary>
        /// Computes top minus invert elevation at the variable-loft control stations over the whole
        /// axis and reports the smallest value, the largest value and the number of samples. A NaN
        /// or infinite difference throws with its station.
        /// </summary>
        private static void ScanTargetTopGap(
            ICulvertAxisGeometry axis,
            ICulvertProfileGeometry invertProfile,
            ICulvertProfileGeometry topProfile,
            out double minGap,
            out double maxGap,
            out int sampleCount)
        {
            if (axis == null)
                throw new ArgumentNullException(nameof(axis));
            if (invertProfile == null)
                throw new ArgumentNullException(nameof(invertProfile));
            if (topProfile == null)
                throw new ArgumentNullException(nameof(topProfile));

            // Station 0 is used if the list comes back empty, so there is always at least one
            // sample.
            List<double> stations = BuildVariableLoftStations(axis, 0.0, axis.Length);
            if (stations.Count == 0)
                stations.Add(0.0);

            minGap = double.MaxValue;
            maxGap = double.MinValue;
            sampleCount = 0;

            foreach (double station in stations)
            {
                double gap = topProfile.GetElevation(station) - invertProfile.GetElevation(station);
                if (double.IsNaN(gap) || double.IsInfinity(gap))
                    throw new InvalidOperationException(
                        "Profil hedefleri arasında geçersiz kot farkı hesaplandı. Station: "
                        + station.ToString("0.###", CultureInfo.InvariantCulture));
                minGap = Math.Min(minGap, gap);
                maxGap = Math.Max(maxGap, gap);
                ++sampleCount;
            }

            if (sampleCount == 0)
                throw new InvalidOperationException(
                    "Profil hedef kot farkı kontrolü için station üretilemedi.");
        }

        /// <summary>
        /// Builds the whole variable-height body as one loft guided by the 3D invert path. At each
        /// control station the base section is refitted to that station's invert and top elevations
        /// and turned into regions in the station frame. The outer regions are lofted along the
        /// path, then each void's regions are lofted along the same path and subtracted. stage and
        /// currentVoid record the current step for the failure log, and AutoCAD errors are
        /// rewrapped with that stage.
        /// </summary>
        private static CulvertBarrelBuildResult BuildVariableTopPathLoft(
            CulvertSectionDefinition baseSection,
            ICulvertAxisGeometry axis,
            ICulvertProfileGeometry invertProfile,
            ICulvertProfileGeometry topProfile,
            CulvertAnoDefinition ano)
        {
            double anoLength = ano.EndStation - ano.StartStation;
            if (anoLength <= GeometryTolerance)
                throw new InvalidOperationException("Değişken kesit loft boyu sıfıra çok yakın.");

            List<double> stations = BuildVariableLoftStations(axis, ano.StartStation, ano.EndStation);
            LogDiagnostic("ControlStations=" + stations.Count + " | Start=" + D(ano.StartStation)
                          + " | End=" + D(ano.EndStation));
            // The list always holds both range ends, so this fails only when they lie within 1e-6
            // of each other.
            if (stations.Count < 2)
                throw new InvalidOperationException("Değişken kesit gövde için yeterli kontrol station'ı üretilemedi.");

            List<Region> outerSections = new List<Region>();
            List<List<Region>> voidSections = new List<List<Region>>();
            for (int i = 0; i < baseSection.VoidLoops.Count; i++)
                voidSections.Add(new List<Region>());

            Solid3d result = null;
            List<Solid3d> voidSolids = new List<Solid3d>();
            string stage = "SECTION_PREP";
            int currentVoid = -1;

            try
            {
                foreach (double station in stations)
                {
                    CulvertStationFrame frame = CulvertStationFrame.Create(axis, invertProfile, station);
                    double invertZ = invertProfile.GetElevation(station);
                    double topZ = topProfile.GetElevation(station);
                    Point2d p2 = axis.GetPoint(station);
                    Vector2d tan2 = axis.GetTangent(station);
                    CulvertSectionDefinition adjustedSection =
                        CreateSectionForTargetTop(baseSection, invertZ, topZ);

                    double localOuterMin;
                    double localOuterMax;
                    double localVoidMin;
                    double localVoidMax;
                    GetVerticalMetrics(
                        adjustedSection,
                        out localOuterMin,
                        out localOuterMax,
                        out localVoidMin,
                        out localVoidMax);
                    LogDiagnostic("ST=" + D(station)
                                  + " | XY=(" + D(p2.X) + "," + D(p2.Y) + ")"
                                  + " | Tan=(" + D(tan2.X) + "," + D(tan2.Y) + ")"
                                  + " | InvertZ=" + D(invertZ)
                                  + " | TopZ=" + D(topZ)
                                  + " | H=" + D(topZ - invertZ)
                                  + " | LocalOuter=[" + D(localOuterMin) + "," + D(localOuterMax) + "]"
                                  + " | LocalVoid=[" + D(localVoidMin) + "," + D(localVoidMax) + "]");

                    outerSections.Add(CreateRegion(adjustedSection.OuterLoop, adjustedSection, frame));

                    // voidSections was sized from baseSection, and each adjusted section is a
                    // clone with the same void count, so index j lines up.
                    for (int j = 0; j < adjustedSection.VoidLoops.Count; j++)
                        voidSections[j].Add(CreateRegion(adjustedSection.VoidLoops[j], adjustedSection, frame));
                }
                LogDiagnostic("REGIONS_READY | Outer=" + outerSections.Count
                              + " | VoidSets=" + voidSections.Count);

                stage = "PATH_CREATE";
                Vector3d pathStartTangent;
                using (Polyline3d masterPath = CreateSweepPath3d(
                    axis,
                    invertProfile,
                    ano.StartStation,
                    ano.EndStation,
                    out pathStartTangent))
                {
                    LogDiagnostic("PATH_READY | StartTangent=("
                                  + D(pathStartTangent.X) + ","
                                  + D(pathStartTangent.Y) + ","
                                  + D(pathStartTangent.Z) + ")");
                    stage = "OUTER_PATH_LOFT";
                    LogDiagnostic("BEGIN " + stage + " | Sections=" + outerSections.Count);
                    // The outer and void lofts use the same path object and the same stations, so
                    // matching sections sit in the same frames.
                    result = LoftManyWithPath(outerSections, masterPath);
                    LogDiagnostic("OK " + stage + " | Volume=" + D(result.MassProperties.Volume));

                    for (int j = 0; j < voidSections.Count; j++)
                    {
                        currentVoid = j;
                        stage = "VOID_PATH_LOFT_" + (j + 1);
                        LogDiagnostic("BEGIN " + stage + " | Sections=" + voidSections[j].Count);
                        Solid3d voidSolid = LoftManyWithPath(voidSections[j], masterPath);
                        LogDiagnostic("OK " + stage + " | Volume=" + D(voidSolid.MassProperties.Volume));
                        voidSolids.Add(voidSolid);
                        stage = "BOOLEAN_SUBTRACT_VOID_" + (j + 1);
                        LogDiagnostic("BEGIN " + stage);
                        result.BooleanOperation(BooleanOperationType.BoolSubtract, voidSolid);
                        LogDiagnostic("OK " + stage + " | RemainingVolume="
                                      + D(result.MassProperties.Volume));
                    }
                    // Reset after the loop, so a later failure is not logged against the last
                    // void.
                    currentVoid = -1;
                }

                double vol = result.MassProperties.Volume;
                Solid3d temp = result;
                result = null;
                return new CulvertBarrelBuildResult
                {
                    Solid = temp,
                    Volume = vol,
                    BuildMethod = "MASTER_VARIABLE_TOP_PATH_LOFT_UNSPLIT"
                };
            }
            catch (Autodesk.AutoCAD.Runtime.Exception arxEx)
            {
                LogDiagnostic("ACIS_FAIL | Stage=" + stage
                              + " | VoidIndex=" + currentVoid
                              + " | ErrorStatus=" + arxEx.ErrorStatus
                              + " | Message=" + arxEx.Message);
                throw new InvalidOperationException(
                    "Değişken gövde üst profili, tek sürekli path-loft ile üretilemedi. ACIS durumu: "
                    + arxEx.ErrorStatus + ". Aşama: " + stage + ".",
                    arxEx);
            }
            catch (Exception ex)
            {
                LogDiagnostic("FAIL | Stage=" + stage
                              + " | VoidIndex=" + currentVoid
                              + " | " + ex.GetType().FullName + " | " + ex.Message);
                throw;
            }
            finally
            {
                // result is null after a successful return, so only a failed body is disposed
                // here. Regions are always disposed, and void solids are disposed when they are
                // not in a database.
                if (result != null && result.ObjectId.IsNull) result.Dispose();
                foreach (Region r in outerSections)
                    if (r != null) r.Dispose();
                foreach (List<Region> list in voidSections)
                {
                    foreach (Region r in list)
                        if (r != null) r.Dispose();
                }
                foreach (Solid3d s in voidSolids)
                    if (s != null && s.ObjectId.IsNull)
                        s.Dispose();
            }
        }

        /// <summary>
        /// Builds the loft control stations for a range: both ends, samples at most 0.5 m apart
        /// except those within 0.075 of a break, and a flank station on each side of every interior
        /// break. The break station itself is not added. The result is sorted and merged within
        /// 1e-6.
        /// </summary>
        private static List<double> BuildVariableLoftStations(
            ICulvertAxisGeometry axis,
            double startStation,
            double endStation)
        {
            double anoLength = endStation - startStation;
            List<double> stations = new List<double>();

            ICulvertAxisBreakProvider breakProvider = axis as ICulvertAxisBreakProvider;
            if (breakProvider != null)
            {
                IList<double> breakStations = new List<double>(breakProvider.GetBreakStations(
                    startStation + GeometryTolerance,
                    endStation - GeometryTolerance));
                foreach (double bs in breakStations)
                {
                    if (bs > startStation + GeometryTolerance && bs < endStation - GeometryTolerance)
                        stations.Add(bs);
                }
            }
            stations.Sort();

            List<double> uniqueStations = new List<double>{ startStation, endStation };

            int plannedSegments = Math.Max(1, (int)Math.Ceiling(anoLength / 0.5));

            for (int i = 1; i < plannedSegments; i++)
            {
                double s = startStation + anoLength * i / plannedSegments;
                bool nearBreak = false;
                foreach (double bs in stations)
                {
                    if (Math.Abs(s - bs) < 0.075)
                    {
                        nearBreak = true;
                        break;
                    }
                }

                if (!nearBreak)
                    uniqueStations.Add(s);
            }

            // Aks kırıklarının iki yanına ayrı kontrol station'ları eklenir.
            for (int i = 0; i < stations.Count; i++)
            {
                double bs = stations[i];
                double prev = i == 0 ? startStation : stations[i - 1];
                double next = i == stations.Count - 1 ? endStation : stations[i + 1];
                double left = Math.Min(bs - prev, next - bs);
                // The flank offset is 20% of the distance to the nearer neighbour (another break
                // or a range end), clamped to 0.03–0.15. Example: a range of 0–10 with one break
                // at 4 gives min(0.15, 0.8) = 0.15, so 3.85 and 4.15 are added, while the sample
                // at 4.0 was already skipped.
                double offset = Math.Min(0.15, Math.Max(0.03, left * 0.20));
                double bsBefore = bs - offset;
                double bsAfter = bs + offset;
                if (bsBefore > startStation + GeometryTolerance) uniqueStations.Add(bsBefore);
                if (bsAfter < endStation - GeometryTolerance) uniqueStations.Add(bsAfter);
            }
            uniqueStations.Sort();

            List<double> uniq = new List<double>();
            foreach (double s in uniqueStations)
                if (uniq.Count == 0 || Math.Abs(s - uniq[uniq.Count - 1]) > StraightTolerance)
                    uniq.Add(s);
            return uniq;
        }

        /// <summary>
        /// Lofts through the regions in list order with no guide curves, using the curve as the
        /// loft path and default LoftOptions. At least two regions are needed. The regions stay
        /// owned by the caller, who also owns the returned solid.
        /// </summary>
        private static Solid3d LoftManyWithPath(List<Region> sections, Curve path)
        {
            if (sections == null || sections.Count < 2)
                throw new InvalidOperationException("Path loft için en az iki station kesiti gerekir.");
            if (path == null)
                throw new ArgumentNullException(nameof(path));

            Solid3d solid = new Solid3d();
            try
            {
                solid.SetDatabaseDefaults();
                Entity[] profiles = new Entity[sections.Count];
                for (int i = 0; i < sections.Count; i++)
                    profiles[i] = sections[i];

                LoftOptions opts = new LoftOptions();
                solid.CreateLoftedSolid(
                    profiles,
                    new Entity[0],
                    path,
                    opts);
                return solid;
            }
            catch
            {
                solid.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Her station için alt ve üst profil kotlarına göre uyarlanmış kesitler
        /// oluşturulur ve tek loft ile gövde üretilir; boşluklar ayrı loft'larla çıkarılır.
        /// </summary>
        private static CulvertBarrelBuildResult BuildVariableTopLoft(
            CulvertSectionDefinition baseSection,
            ICulvertAxisGeometry axis,
            ICulvertProfileGeometry invertProfile,
            ICulvertProfileGeometry topProfile,
            CulvertAnoDefinition ano)
        {
            double anoLength = ano.EndStation - ano.StartStation;
            // Example: a 3.2 m ano gives ceil(3.2) = 4 segments, so five sections are placed 0.8 m
            // apart. This loft has no guide path, unlike BuildVariableTopPathLoft.
            int loftSegments = (int)Math.Ceiling(anoLength / 1.0);
            if (loftSegments < 1) loftSegments = 1;

            List<Region> outerSections = new List<Region>();
            List<List<Region>> voidSections = new List<List<Region>>();
            for (int i = 0; i < baseSection.VoidLoops.Count; i++)
                voidSections.Add(new List<Region>());

            Solid3d result = null;
            List<Solid3d> voidSolids = new List<Solid3d>();

            try
            {
                for (int i = 0; i <= loftSegments; i++)
                {
                    double ratio = (double)i / loftSegments;
                    double station = ano.StartStation + anoLength * ratio;

                    CulvertStationFrame frame = CulvertStationFrame.Create(axis, invertProfile, station);
                    double invertZ = invertProfile.GetElevation(station);
                    double topZ = topProfile.GetElevation(station);

                    CulvertSectionDefinition adjustedSection =
                        CreateSectionForTargetTop(baseSection, invertZ, topZ);

                    outerSections.Add(CreateRegion(adjustedSection.OuterLoop, adjustedSection, frame));

                    for (int j = 0; j < adjustedSection.VoidLoops.Count; j++)
                        voidSections[j].Add(CreateRegion(adjustedSection.VoidLoops[j], adjustedSection, frame));
                }

                result = LoftMany(outerSections);

                for (int j = 0; j < voidSections.Count; j++)
                {
                    Solid3d voidSolid = LoftMany(voidSections[j]);
                    voidSolids.Add(voidSolid);
                    result.BooleanOperation(BooleanOperationType.BoolSubtract, voidSolid);
                }

                double vol = result.MassProperties.Volume;
                Solid3d temp = result;
                result = null;
                return new CulvertBarrelBuildResult
                {
                    Solid = temp,
                    Volume = vol,
                    BuildMethod = "PROFILE_TARGET_VARIABLE_TOP_LOFT"
                };
            }
            finally
            {
                if (result != null) result.Dispose();
                foreach (Region r in outerSections)
                    if (r != null) r.Dispose();
                foreach (List<Region> list in voidSections)
                {
                    foreach (Region r in list)
                        if (r != null) r.Dispose();
                }
                foreach (Solid3d s in voidSolids)
                    if (s != null && s.ObjectId.IsNull)
                        s.Dispose();
            }
        }

        /// <summary>
        /// Returns a copy of the section reshaped so its outer top sits desiredTopElevation -
        /// invertElevation above the invert. The top slab stays rigid: vertices at or above the
        /// highest void vertex move by the full height change, vertices at or below InvertZ stay
        /// put, and wall vertices between them stretch in proportion. Example: InvertZ 0, outer top
        /// 2.5, void top 2.2 and target height 3.0 give delta 0.5; the top moves to 3.0, the void
        /// roof to 2.7 and a wall vertex at 1.1 to 1.35.
        /// </summary>
        private static CulvertSectionDefinition CreateSectionForTargetTop(
            CulvertSectionDefinition source,
            double invertElevation,
            double desiredTopElevation)
        {
            double baseOuterTop = double.MinValue;
            double baseVoidTop = double.MinValue;

            foreach (CulvertSectionVertex v in source.OuterLoop.Vertices)
                baseOuterTop = Math.Max(baseOuterTop, v.Z);
            foreach (CulvertSectionLoop loop in source.VoidLoops)
                foreach (CulvertSectionVertex v in loop.Vertices)
                    baseVoidTop = Math.Max(baseVoidTop, v.Z);

            if (baseOuterTop == double.MinValue)
                throw new InvalidOperationException("Gövde üst kot hedefi için dış kesit okunamadı.");
            // A section with no voids uses InvertZ as its void top, so the rigid anchor falls to
            // just above the invert and almost every vertex takes the full shift.
            if (baseVoidTop == double.MinValue)
                baseVoidTop = source.InvertZ;

            double baseH = baseOuterTop - source.InvertZ;
            double targetH = desiredTopElevation - invertElevation;
            double delta = targetH - baseH;
            double maxVoidRise = Math.Max(0.0, baseOuterTop - baseVoidTop);
            // The target height must exceed the top slab thickness plus 0.05, and must also be at
            // least 0.1; in the example a 0.3 slab needs more than 0.35.
            double minTargetH = Math.Max(maxVoidRise + 0.05, 0.1);

            if (targetH <= minTargetH)
                throw new InvalidOperationException(
                    "Seçilen gövde üst profili akar profilinin çok yakınında/altında. "
                    + "Station kesitinde yeterli gövde yüksekliği kalmıyor.");

            // A height change of 1e-8 or less returns an unchanged copy, so the result is always a
            // new object that the caller can change.
            if (Math.Abs(delta) <= 1e-8)
                return CloneSection(source);

            CulvertSectionDefinition target = CloneSection(source);
            double invertZ = source.InvertZ;
            // The anchor stays at least 1e-6 above the invert, so the stretch factor in
            // AdjustLoopForTargetTop never divides by zero.
            double rigidTopAnchor = Math.Max(invertZ + StraightTolerance, baseVoidTop);

            AdjustLoopForTargetTop(target.OuterLoop, invertZ, rigidTopAnchor, delta);
            foreach (CulvertSectionLoop loop in target.VoidLoops)
                AdjustLoopForTargetTop(loop, invertZ, rigidTopAnchor, delta);

            return target;
        }

        /// <summary>
        /// Changes vertex Z values in place. Vertices at or below the lower anchor stay, those at
        /// or above the upper anchor shift by delta, and those between shift by delta times their
        /// fractional height between the anchors. The 1e-9 margins send a vertex lying exactly on
        /// an anchor to the fixed branch or the full-shift branch. upperAnchor must be above
        /// lowerAnchor.
        /// </summary>
        private static void AdjustLoopForTargetTop(
            CulvertSectionLoop loop,
            double lowerAnchor,
            double upperAnchor,
            double delta)
        {
            foreach (CulvertSectionVertex v in loop.Vertices)
            {
                if (v.Z <= lowerAnchor + 1e-9)
                {
                    // Alt döşeme sabit kalsın.
                    continue;
                }

                if (v.Z >= upperAnchor - 1e-9)
                {
                    v.Z += delta;
                    continue;
                }

                // Arada kalan duvar vertexleri alt ve üst referanslar arasında
                // doğrusal olarak ölçeklenir.
                double factor = (v.Z - lowerAnchor) / (upperAnchor - lowerAnchor);
                v.Z += delta * factor;
            }
        }

        /// <summary>
        /// Deep copy of the section: scalar fields, circular parameters, circular elements and all
        /// loops are copied into new objects, so moving the copy's vertices leaves the source
        /// unchanged.
        /// </summary>
        private static CulvertSectionDefinition CloneSection(CulvertSectionDefinition source)
        {
            CulvertSectionDefinition target = new CulvertSectionDefinition
            {
                Id = source.Id,
                Name = source.Name,
                SectionKind = source.SectionKind,
                Source = source.Source,
                StandardId = source.StandardId,
                GeometryFingerprint = source.GeometryFingerprint,
                CircularParameters = source.CircularParameters == null
                    ? null
                    : new CulvertCircularSectionParameters
                    {
                        Count = source.CircularParameters.Count,
                        InnerDiameter = source.CircularParameters.InnerDiameter,
                        ClearSpacing = source.CircularParameters.ClearSpacing,
                        JacketSideThickness = source.CircularParameters.JacketSideThickness,
                        JacketTopThickness = source.CircularParameters.JacketTopThickness,
                        JacketBottomThickness = source.CircularParameters.JacketBottomThickness,
                        SteelWallThickness = source.CircularParameters.SteelWallThickness,
                    },
                AxisL = source.AxisL,
                InvertL = source.InvertL,
                InvertZ = source.InvertZ,
                OuterLoop = CloneLoop(source.OuterLoop)
            };

            if (source.CircularElements != null)
            {
                foreach (CulvertCircularElementDefinition element in source.CircularElements)
                {
                    target.CircularElements.Add(new CulvertCircularElementDefinition
                    {
                        Id = element.Id,
                        CenterL = element.CenterL,
                        CenterZ = element.CenterZ,
                        InnerDiameter = element.InnerDiameter,
                        WallThickness = element.WallThickness,
                    });
                }
            }

            if (source.VoidLoops != null)
            {
                foreach (CulvertSectionLoop loop in source.VoidLoops)
                    target.VoidLoops.Add(CloneLoop(loop));
            }

            return target;
        }

        /// <summary>
        /// Returns a new loop with the role, a copied SignedArea and new vertex objects. SignedArea
        /// is copied, not recomputed from the vertices.
        /// </summary>
        private static CulvertSectionLoop CloneLoop(CulvertSectionLoop source)
        {
            CulvertSectionLoop target = new CulvertSectionLoop
            {
                Role = source.Role,
                SignedArea = source.SignedArea
            };

            foreach (CulvertSectionVertex v in source.Vertices)
                target.Vertices.Add(new CulvertSectionVertex { L = v.L, Z = v.Z, Bulge = v.Bulge });

            return target;
        }

        /// <summary>
        /// Does the same loft as LoftManyWithPath but without a path, so only the sections shape
        /// the surface between them.
        /// </summary>
        private static Solid3d LoftMany(List<Region> sections)
        {
            if (sections == null || sections.Count < 2)
                throw new InvalidOperationException("Loft için en az iki station kesiti gerekir.");

            Solid3d solid = new Solid3d();
            try
            {
                solid.SetDatabaseDefaults();
                Entity[] profiles = new Entity[sections.Count];
                for (int i = 0; i < sections.Count; i++)
                    profiles[i] = sections[i];

                solid.CreateLoftedSolid(
                    profiles,
                    new Entity[0],
                    null,
                    new LoftOptions());
                return solid;
            }
            catch
            {
                solid.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Region created in local section coordinates:
        /// X = station-normal offset L relative to axis.
        /// Y = vertical coordinate relative to invert.
        /// It is transformed into the selected axis + profile frame; voids are subtracted.
        /// </summary>
        private static Region CreateConcreteRegion(CulvertSectionDefinition section, CulvertStationFrame frame)
        {
            // Subtracts each void region from the outer region, giving one region with holes in
            // the given frame. Each void region is disposed right after its subtraction, and the
            // outer region is disposed on failure.
            Region outer = CreateRegion(section.OuterLoop, section, frame);
            try
            {
                for (int i = 0; i < section.VoidLoops.Count; i++)
                {
                    using (Region inner = CreateRegion(section.VoidLoops[i], section, frame))
                    {
                        outer.BooleanOperation(BooleanOperationType.BoolSubtract, inner);
                    }
                }

                return outer;
            }
            catch
            {
                outer.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Lofts the same section between the two end frames, outer first and then each void, and
        /// subtracts the voids. BuildAno uses it for a non-straight ano on a fixed axis and
        /// profile. Only the two end sections shape the body.
        /// </summary>
        private static CulvertBarrelBuildResult BuildLoftFallback(
            CulvertSectionDefinition section,
            CulvertStationFrame startFrame,
            CulvertStationFrame endFrame)
        {
            Region outerStart = null;
            Region outerEnd = null;
            Solid3d result = null;
            List<Region> voidRegions = new List<Region>();
            List<Region> voidRegionsEnd = new List<Region>();
            List<Solid3d> solids = new List<Solid3d>();

            try
            {
                outerStart = CreateRegion(section.OuterLoop, section, startFrame);
                outerEnd = CreateRegion(section.OuterLoop, section, endFrame);
                result = Loft(outerStart, outerEnd);

                for (int i = 0; i < section.VoidLoops.Count; i++)
                {
                    Region inStart = CreateRegion(section.VoidLoops[i], section, startFrame);
                    Region inEnd = CreateRegion(section.VoidLoops[i], section, endFrame);
                    voidRegions.Add(inStart);
                    voidRegionsEnd.Add(inEnd);
                    Solid3d voidSolid = Loft(inStart, inEnd);
                    solids.Add(voidSolid);
                    result.BooleanOperation(BooleanOperationType.BoolSubtract, voidSolid);
                }

                double vol = result.MassProperties.Volume;
                Solid3d temp = result;
                result = null;
                return new CulvertBarrelBuildResult { Solid = temp, Volume = vol, BuildMethod = "LOFT_FALLBACK" };
            }
            finally
            {
                if (result != null) result.Dispose();
                if (outerStart != null) outerStart.Dispose();
                if (outerEnd != null) outerEnd.Dispose();
                // The void region lists hold only regions that were actually created, so they are
                // disposed without null checks.
                foreach (Region r in voidRegions) r.Dispose();
                foreach (Region r in voidRegionsEnd) r.Dispose();
                foreach (Solid3d s in solids)
                    if (s != null && s.ObjectId.IsNull)
                        s.Dispose();
            }
        }

        /// <summary>
        /// Two-section loft with default options and no guides or path; the new solid is disposed
        /// if CreateLoftedSolid throws.
        /// </summary>
        private static Solid3d Loft(Region start, Region end)
        {
            Solid3d solid = new Solid3d();
            try
            {
                solid.SetDatabaseDefaults();
                solid.CreateLoftedSolid(
                    new Entity[] { start, end },
                    new Entity[0],
                    null,
                    new LoftOptions());
                return solid;
            }
            catch
            {
                solid.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Turns a section loop into a Region in a station frame. The local polyline (X = L -
        /// AxisL, Y = Z - InvertZ) is mapped so local X goes to frame.Lateral, Y to frame.Vertical
        /// and the polyline normal to frame.Along, with the local origin at frame.Origin. Example:
        /// a vertex at L = AxisL + 1, Z = InvertZ + 2 lands at Origin + 1·Lateral + 2·Vertical.
        /// Exactly one region must result, and the caller owns it.
        /// </summary>
        private static Region CreateRegion(CulvertSectionLoop loop, CulvertSectionDefinition section, CulvertStationFrame frame)
        {
            using (Polyline pl = CreateLocalPolyline(loop, section))
            {
                // From local section coordinates into current alignment frame:
                // local X = station-normal offset L, local Y = vertical from invert.
                Matrix3d xform = Matrix3d.AlignCoordinateSystem(
                    Point3d.Origin,
                    Vector3d.XAxis,
                    Vector3d.YAxis,
                    Vector3d.ZAxis,
                    frame.Origin,
                    frame.Lateral,
                    frame.Vertical,
                    frame.Along);

                pl.TransformBy(xform);

                DBObjectCollection curves = new DBObjectCollection();
                // A clone of the transformed polyline goes to CreateFromCurves and is disposed
                // right after; the using block disposes the original.
                DBObject clone = pl.Clone() as DBObject;
                if (clone == null)
                    throw new InvalidOperationException("Kesit polyline'i klonlanamadi.");

                curves.Add(clone);
                DBObjectCollection regions = null;
                try
                {
                    regions = Region.CreateFromCurves(curves);
                }
                finally
                {
                    foreach (DBObject o in curves) o.Dispose();
                }

                // Zero regions and several regions both fail here, and any returned regions are
                // disposed first.
                if (regions == null || regions.Count != 1)
                {
                    if (regions != null)
                        foreach (DBObject o in regions) o.Dispose();

                    throw new InvalidOperationException("Menfez kesitinden tek bir kapali Region uretilemedi.");
                }

                Region r = regions[0] as Region;
                for (int i = 1; i < regions.Count; i++) regions[i].Dispose();
                if (r == null) throw new InvalidOperationException("Menfez kesit Region'u olusturulamadi.");
                return r;
            }
        }

        /// <summary>
        /// Builds a circle from four vertices at the right, top, left and bottom, running
        /// counter-clockwise. Each has bulge tan(π/8) ≈ 0.4142, the bulge of a 90-degree arc.
        /// SignedArea is set positive to πr², for example 1.131 for r = 0.6.
        /// </summary>
        private static CulvertSectionLoop CreateCircularLoop(
            double centerL,
            double centerZ,
            double radius,
            CulvertLoopRole role)
        {
            if (radius <= GeometryTolerance)
                throw new InvalidOperationException("Dairesel kesit yarıçapı sıfırdan büyük olmalıdır.");

            // Four 90-degree bulge arcs form a full circle.
            double bulge = Math.Tan(Math.PI / 8.0);
            CulvertSectionLoop loop = new CulvertSectionLoop
            {
                Role = role,
                SignedArea = Math.PI * radius * radius,
            };
            loop.Vertices.Add(new CulvertSectionVertex { L = centerL + radius, Z = centerZ, Bulge = bulge });
            loop.Vertices.Add(new CulvertSectionVertex { L = centerL, Z = centerZ + radius, Bulge = bulge });
            loop.Vertices.Add(new CulvertSectionVertex { L = centerL - radius, Z = centerZ, Bulge = bulge });
            loop.Vertices.Add(new CulvertSectionVertex { L = centerL, Z = centerZ - radius, Bulge = bulge });
            return loop;
        }

        /// <summary>
        /// Builds a closed lightweight polyline with one vertex per loop vertex; each bulge applies
        /// to the segment starting at that vertex, and widths are zero. At least three vertices are
        /// required. Example: L = 3.0 and Z = 101.5 with AxisL 2.0 and InvertZ 100.0 give the local
        /// point (1.0, 1.5).
        /// </summary>
        private static Polyline CreateLocalPolyline(CulvertSectionLoop loop, CulvertSectionDefinition section)
        {
            if (loop == null || loop.Vertices == null || loop.Vertices.Count < 3)
                throw new InvalidOperationException("Menfez kesit dongusunde yeterli vertex yok.");

            // Local coordinates:
            // X = L - AxisL.
            // Y = Z - InvertZ.
            Polyline pl = new Polyline(loop.Vertices.Count);
            for (int i = 0; i < loop.Vertices.Count; i++)
            {
                CulvertSectionVertex v = loop.Vertices[i];
                pl.AddVertexAt(
                    i,
                    new Point2d(v.L - section.AxisL, v.Z - section.InvertZ),
                    v.Bulge,
                    0.0,
                    0.0);
            }

            pl.Closed = true;
            return pl;
        }

        /// <summary>
        /// Mutable data for one PI elbow. TryCreatePiJoint fills Station, the unit directions and
        /// ExtensionLength; BuildSegmentedPath then clamps ExtensionLength and sets the zone
        /// bounds.
        /// </summary>
        private sealed class PiJointDefinition
        {
            /// <summary>
            /// Axis station of the break.
            /// </summary>
            public double Station;
            /// <summary>
            /// Unit plan direction of the chord arriving at the PI.
            /// </summary>
            public Vector2d Incoming;
            /// <summary>
            /// Unit plan direction of the chord leaving the PI.
            /// </summary>
            public Vector2d Outgoing;
            /// <summary>
            /// Zone start, where the incoming leg and its section begin.
            /// </summary>
            public double BeforeStation;
            /// <summary>
            /// Zone end, where the outgoing leg finishes.
            /// </summary>
            public double AfterStation;
            /// <summary>
            /// How far each leg reaches past the PI before any retry multiplier is applied.
            /// </summary>
            public double ExtensionLength;
        }
    }
}
