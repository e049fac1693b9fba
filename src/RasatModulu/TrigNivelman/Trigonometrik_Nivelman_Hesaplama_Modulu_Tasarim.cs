/*
 * Computes a scale factor for each levelling leg, and holds the settings, session summaries, leg
 * definitions, grid rows and result types that trigonometric levelling uses. For each source set,
 * the service first builds a map of approximate points. Active control points seed the map. Points
 * without coordinates are then added one pass at a time from stations that are already known,
 * using each point summary's averaged YA direction and YM distance, with heights taken from
 * averaged session delta heights. Each leg's factor comes from the mean Y and Z of its two
 * endpoints. If that is not possible it falls back to one endpoint, then to an optional reference
 * point read by reflection, then to 1. Results are keyed so that a leg and its reverse share one
 * entry.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using acapp = Autodesk.AutoCAD.ApplicationServices.Application;
using System.Data.SQLite;
using _valmeTia.RasatModulu.Models;
using _valmeTia.RasatModulu.Services;
using _valmeTia.RasatModulu.TrigNivelman;

namespace _valmeTia.RasatModulu.TrigNivelman
{
    /// <summary>
    /// Thresholds for angle spread, distance spread, reciprocal difference and closure, plus the
    /// minimum reading count and the distribution method; units are given in the property suffixes.
    /// </summary>
    public sealed class TrigNivelmanToleranceSettings
    {
        public double MaxVerticalAngleSpreadGon { get; set; }
        public double MaxDistanceSpreadMeters { get; set; }
        public double ReciprocalConstantMeters { get; set; }
        public double ReciprocalPpm { get; set; }
        public double ClosureConstantMeters { get; set; }
        public double ClosureSqrtKmMeters { get; set; }
        public int MinimumActiveReadingCount { get; set; }
        public TrigNivelmanDistributionMethod DistributionMethod { get; set; }

        /// <summary>
        /// Defaults are 0.005 gon angle spread, 0.010 m distance spread, reciprocal 0.010 m and 20
        /// ppm, closure 0.010 m and 0.012 m per sqrt-km, at least one active reading, and
        /// distance-proportional distribution.
        /// </summary>
        public static TrigNivelmanToleranceSettings CreateDefault()
        {
            return new TrigNivelmanToleranceSettings
            {
                MaxVerticalAngleSpreadGon = 0.005d,
                MaxDistanceSpreadMeters = 0.010d,
                ReciprocalConstantMeters = 0.010d,
                ReciprocalPpm = 20d,
                ClosureConstantMeters = 0.010d,
                ClosureSqrtKmMeters = 0.012d,
                MinimumActiveReadingCount = 1,
                DistributionMethod = TrigNivelmanDistributionMethod.MesafeyeOrantili
            };
        }

        /// <summary>
        /// Every property is a double, an int or an enum, so the copy shares no state with the
        /// original and can be edited on its own.
        /// </summary>
        public TrigNivelmanToleranceSettings Clone()
        {
            return new TrigNivelmanToleranceSettings
            {
                MaxVerticalAngleSpreadGon = MaxVerticalAngleSpreadGon,
                MaxDistanceSpreadMeters = MaxDistanceSpreadMeters,
                ReciprocalConstantMeters = ReciprocalConstantMeters,
                ReciprocalPpm = ReciprocalPpm,
                ClosureConstantMeters = ClosureConstantMeters,
                ClosureSqrtKmMeters = ClosureSqrtKmMeters,
                MinimumActiveReadingCount = MinimumActiveReadingCount,
                DistributionMethod = DistributionMethod
            };
        }
    }

    /// <summary>
    /// Averaged vertical observations of one session from FromPoint to ToPoint. The scale factor
    /// service reads SetId, the point names, IsValid, ObservationType and the mean values.
    /// </summary>
    public sealed class RasatVerticalSessionSummary
    {
        public int AuditId { get; set; }
        public int SetId { get; set; }
        public int PeriodId { get; set; }
        public int SetupNo { get; set; }
        public DateTime Date { get; set; }
        public string FromPoint { get; set; }
        public string ToPoint { get; set; }
        public string SourceKind { get; set; }
        public string SourceFile { get; set; }
        public VerticalObservationType ObservationType { get; set; }
        public double? MeanZenithAngleGon { get; set; }
        public double? MeanHorizontalDistance { get; set; }
        public double? MeanSlopeDistance { get; set; }
        public double? MeanInstrumentHeight { get; set; }
        public double? MeanTargetHeight { get; set; }
        public double? MeanDirectHeightDifference { get; set; }
        public double? VerticalAngleSpreadGon { get; set; }
        public double? DistanceSpreadMeters { get; set; }
        public double? InstrumentHeightSpreadMeters { get; set; }
        public double? TargetHeightSpreadMeters { get; set; }
        public int ActiveReadingCount { get; set; }
        public int ActiveAngleCount { get; set; }
        public int ActiveDistanceCount { get; set; }
        public int ActiveHeightDifferenceCount { get; set; }
        public bool IsValid { get; set; }
        public string ValidationMessage { get; set; }

        /// <summary>
        /// Strings start empty so readers need no null checks. A new summary counts as valid until
        /// IsValid is cleared, and TryCalculateRawDeltaHeight only rejects it when the flag is
        /// false.
        /// </summary>
        public RasatVerticalSessionSummary()
        {
            FromPoint = "";
            ToPoint = "";
            SourceKind = "";
            SourceFile = "";
            ValidationMessage = "";
            Date = DateTime.MinValue;
            IsValid = true;
        }
    }

    /// <summary>
    /// One leg between points DN and BN of a source set; both factors start at 1, which leaves
    /// distances unscaled.
    /// </summary>
    public sealed class TrigNivelmanLegDefinition
    {
        public int OrderNo { get; set; }
        public int SourceSetId { get; set; }
        public int PointId { get; set; }
        public string DN { get; set; }
        public string BN { get; set; }
        public double OriginalScaleFactor { get; set; }
        public double ScaleFactor { get; set; }

        public TrigNivelmanLegDefinition()
        {
            DN = "";
            BN = "";
            OriginalScaleFactor = 1d;
            ScaleFactor = 1d;
        }
    }

    public sealed class TrigNivelmanGridRow
    {
        public int SequenceNo { get; set; }
        public int LegNo { get; set; }
        public TrigNivelmanRowType RowType { get; set; }
        public int SourceSetId { get; set; }
        public int PeriodId { get; set; }
        public int SetupNo { get; set; }
        public DateTime? SessionDate { get; set; }
        public string DN { get; set; }
        public string BN { get; set; }
        public string DirectionText { get; set; }
        public string SourcePathName { get; set; }
        public string SourceKind { get; set; }
        public string CalculationMethod { get; set; }
        public double? MeanVerticalAngleGon { get; set; }
        public double? VerticalAngleSpreadGon { get; set; }
        public double? MeanHorizontalDistance { get; set; }
        public double? OriginalScaleFactor { get; set; }
        public double? ScaleFactor { get; set; }
        public double? CalculationHorizontalDistance { get; set; }
        public double? DistanceSpreadMeters { get; set; }
        public double? InstrumentHeight { get; set; }
        public double? TargetHeight { get; set; }
        public double? DirectHeightDifference { get; set; }
        public double? RawDeltaHeight { get; set; }
        public double? ChainDirectionDeltaHeight { get; set; }
        public double? AcceptedLegDeltaHeight { get; set; }
        public double? ReciprocalDifference { get; set; }
        public double? AllowedTolerance { get; set; }
        public double? StartElevation { get; set; }
        public double? CalculatedElevation { get; set; }
        public double? Correction { get; set; }
        public double? AdjustedElevation { get; set; }
        public int ActiveReadingCount { get; set; }
        public bool IncludeInCalculation { get; set; }
        public string Status { get; set; }
        public string Description { get; set; }
        public string SessionKey { get; set; }
        public bool IsForwardDirection { get; set; }

        /// <summary>
        /// Turkish display label for each known row type; any other value falls back to the enum
        /// member name.
        /// </summary>
        public string RowTypeText
        {
            get
            {
                switch (RowType)
                {
                    case TrigNivelmanRowType.BaslangicNoktasi: return "Başlangıç";
                    case TrigNivelmanRowType.Oturum: return "Oturum";
                    case TrigNivelmanRowType.BagOzeti: return "Bağ Özeti";
                    case TrigNivelmanRowType.BitisKontrolu: return "Bitiş Kontrolü";
                    default: return RowType.ToString();
                }
            }
        }

        /// <summary>
        /// Rows are included in the calculation unless a caller clears IncludeInCalculation.
        /// </summary>
        public TrigNivelmanGridRow()
        {
            DN = "";
            BN = "";
            DirectionText = "";
            SourcePathName = "";
            SourceKind = "";
            CalculationMethod = "";
            Status = "";
            Description = "";
            SessionKey = "";
            IncludeInCalculation = true;
        }
    }

    /// <summary>
    /// Rows is created once in the constructor and has a private setter, so callers fill the same
    /// list instance.
    /// </summary>
    public sealed class TrigNivelmanCalculationResult
    {
        public List<TrigNivelmanGridRow> Rows { get; private set; }
        public double? CalculatedEndElevation { get; set; }
        public double? KnownEndElevation { get; set; }
        public double? ClosureError { get; set; }
        public double? ClosureTolerance { get; set; }
        public double TotalHorizontalDistance { get; set; }
        public bool ClosureWithinTolerance { get; set; }
        public bool AdjustmentApplied { get; set; }
        public string SummaryMessage { get; set; }

        public TrigNivelmanCalculationResult()
        {
            Rows = new List<TrigNivelmanGridRow>();
            SummaryMessage = "";
        }
    }

    /// <summary>
    /// Trigonometrik Nivelman modülü için yaklaşık nokta hesaplama ve ölçek faktörü servisidir.
    /// Seçili oturumun yaklaşık X, Y ve Z koordinatlarını üretip her bağ için ölçek faktörünü döndürür.
    /// </summary>
    public sealed class TrigNivelmanScaleFactorService
    {
        /// <summary>
        /// Returns an empty case-insensitive dictionary when database or legs is null. Each point
        /// map is built once per SourceSetId and reused for later legs of the same set. Legs that
        /// repeat a pair in either direction resolve to the same key, so the later one overwrites
        /// an equal value.
        /// </summary>
        public Dictionary<string, double> BuildOriginalScaleFactors(RasatDatabase database, IEnumerable<TrigNivelmanLegDefinition> legs, IList<RasatVerticalSessionSummary> sessionSummaries)
        {
            Dictionary<string, double> result = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            if (database == null || legs == null)
                return result;

            // Null legs are dropped; the input order is kept.
            List<TrigNivelmanLegDefinition> orderedLegs = legs.Where(x => x != null).ToList();
            Dictionary<int, Dictionary<string, ApproxPoint>> approxPointMaps = new Dictionary<int, Dictionary<string, ApproxPoint>>();

            foreach (TrigNivelmanLegDefinition leg in orderedLegs)
            {
                int setId = leg.SourceSetId;
                Dictionary<string, ApproxPoint> pointMap;
                if (!approxPointMaps.TryGetValue(setId, out pointMap))
                {
                    pointMap = BuildApproxPointMap(database, setId, sessionSummaries);
                    approxPointMaps[setId] = pointMap;
                }

                double scaleFactor = CalculateFactorForPair(database, setId, leg.DN, leg.BN, pointMap);
                result[MakeLegKey(setId, leg.DN, leg.BN)] = scaleFactor;
            }

            return result;
        }

        /// <summary>
        /// The two names are trimmed, upper-cased and put in ordinal order, so direction does not
        /// matter. Example: (7, " b1", "a2") gives a = "B1" and b = "A2"; the compare is positive,
        /// so they swap, yielding "7|A2|B1", the same key as (7, "A2", "B1").
        /// </summary>
        public static string MakeLegKey(int sourceSetId, string firstPoint, string secondPoint)
        {
            string a = NormalizePoint(firstPoint);
            string b = NormalizePoint(secondPoint);
            if (string.Compare(a, b, StringComparison.OrdinalIgnoreCase) > 0)
            {
                string temp = a;
                a = b;
                b = temp;
            }
            return sourceSetId.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + a + "|" + b;
        }

        /// <summary>
        /// Ölçek faktörü için yaklaşık nokta haritasını üretir.
        /// Koordinatlı noktalar olduğu gibi alınır; koordinatsız noktalar seçili
        /// oturumdaki açı, mesafe ve bilinen nokta koordinatlarından üretilir.
        /// </summary>
        private Dictionary<string, ApproxPoint> BuildApproxPointMap(RasatDatabase database, int setId, IList<RasatVerticalSessionSummary> sessionSummaries)
        {
            // Keys are normalized names, so lookups ignore case and surrounding spaces.
            Dictionary<string, ApproxPoint> points = new Dictionary<string, ApproxPoint>(StringComparer.OrdinalIgnoreCase);

            if (database.ControlPoints != null)
            {
                // Control points are seeded first and are never replaced later. If two control
                // points share a normalized name, the first one wins.
                foreach (RasatControlPoint cp in database.ControlPoints.Where(x => x != null && x.IsActive && !string.IsNullOrWhiteSpace(x.Name)))
                {
                    string key = NormalizePoint(cp.Name);
                    if (string.IsNullOrWhiteSpace(key) || points.ContainsKey(key))
                        continue;

                    points.Add(key, new ApproxPoint
                    {
                        Name = cp.Name.Trim(),
                        X = cp.X,
                        Y = cp.Y,
                        Z = cp.Z
                    });
                }
            }

            RasatSet selectedSet = database.Sets == null ? null : database.Sets.FirstOrDefault(x => x != null && x.Id == setId);
            // Without the set, its points or the summaries, only control point coordinates are
            // available.
            if (selectedSet == null || selectedSet.Points == null || database.Summaries == null)
                return points;

            Dictionary<string, double> averageDeltaByPair = BuildAverageDeltaHeightByPair(setId, sessionSummaries);
            List<ApproxObservation> observations = new List<ApproxObservation>();
            foreach (RasatPointDefinition point in selectedSet.Points.Where(x => x != null && x.IsActive).OrderBy(x => x.OrderNo))
            {
                // Only points whose summary has both an averaged YA and YM can be used to place a
                // target point.
                RasatSummary summary = database.Summaries.FirstOrDefault(x => x != null && x.SetId == selectedSet.Id && x.PointId == point.Id);
                if (summary == null || !summary.OrtalamaYA.HasValue || !summary.OrtalamaYM.HasValue)
                    continue;

                ApproxObservation observation = new ApproxObservation();
                observation.OrderNo = point.OrderNo;
                observation.DN = point.DN == null ? "" : point.DN.Trim();
                observation.BN = point.BN == null ? "" : point.BN.Trim();
                observation.YA = summary.OrtalamaYA.Value;
                observation.YM = summary.OrtalamaYM.Value;

                double deltaHeight;
                // DZ stays null when no delta height exists in either direction; the created point
                // then inherits the station's Z.
                if (TryGetDirectedValue(averageDeltaByPair, observation.DN, observation.BN, out deltaHeight))
                    observation.DZ = deltaHeight;

                observations.Add(observation);
            }

            if (observations.Count == 0)
                return points;

            // Each pass can only place targets whose station is already known, so chains need
            // several passes. The limit is at least 10, or three per observation; for example, 4
            // observations give max(10, 12) = 12 passes. The loop ends early once a pass adds
            // nothing.
            int maxPasses = Math.Max(10, observations.Count * 3);
            for (int pass = 0; pass < maxPasses; pass++)
            {
                bool addedAny = false;
                // Observations are grouped by station name; a group is skipped until its station
                // is in the map, which may happen in a later pass.
                List<IGrouping<string, ApproxObservation>> groups = observations
                    .GroupBy(x => NormalizePoint(x.DN))
                    .Where(x => !string.IsNullOrWhiteSpace(x.Key))
                    .ToList();

                foreach (IGrouping<string, ApproxObservation> group in groups)
                {
                    ApproxPoint fromPoint;
                    if (!points.TryGetValue(group.Key, out fromPoint))
                        continue;

                    ApproxObservation template = null;
                    ApproxPoint firstToPoint = null;
                    // The first observation in OrderNo whose target is already known serves as the
                    // orientation reference for the whole group.
                    foreach (ApproxObservation candidate in group.OrderBy(x => x.OrderNo))
                    {
                        ApproxPoint point;
                        if (!points.TryGetValue(NormalizePoint(candidate.BN), out point))
                            continue;

                        template = candidate;
                        firstToPoint = point;
                        break;
                    }

                    if (template == null || firstToPoint == null)
                        continue;

                    double azimuth = CalculateAzimuthGon(fromPoint.X, fromPoint.Y, firstToPoint.X, firstToPoint.Y);
                    // Orientation is the grid azimuth to the reference target minus its YA
                    // reading. Example: an azimuth of 50 gon and YA of 120 give NormalizeGon(-70)
                    // = 330 gon.
                    double constructionAzimuth = NormalizeGon(azimuth - template.YA);

                    foreach (ApproxObservation observation in group.OrderBy(x => x.OrderNo))
                    {
                        string toKey = NormalizePoint(observation.BN);
                        // Targets that are already known are never moved, so the first computed
                        // position stays. Non-positive distances are ignored.
                        if (string.IsNullOrWhiteSpace(toKey) || points.ContainsKey(toKey) || observation.YM <= 0d)
                            continue;

                        // Example: an orientation of 330 plus YA 80 gives 410, which normalizes to
                        // 10 gon.
                        double directedAzimuthGon = NormalizeGon(constructionAzimuth + observation.YA);
                        double directedAzimuthRad = directedAzimuthGon * Math.PI / 200d;

                        ApproxPoint created = new ApproxPoint();
                        created.Name = observation.BN;
                        // X uses cos and Y uses sin, matching CalculateAzimuthGon, which measures
                        // from the +X axis toward +Y.
                        created.X = fromPoint.X + observation.YM * Math.Cos(directedAzimuthRad);
                        created.Y = fromPoint.Y + observation.YM * Math.Sin(directedAzimuthRad);
                        created.Z = observation.DZ.HasValue ? fromPoint.Z + observation.DZ.Value : fromPoint.Z;
                        points.Add(toKey, created);
                        addedAny = true;
                    }
                }

                if (!addedAny)
                    break;
            }

            return points;
        }

        /// <summary>
        /// Averages raw delta heights per directed pair of the given set. A-&gt;B and B-&gt;A stay
        /// as separate entries, and TryGetDirectedValue reconciles them later. A null list gives an
        /// empty result.
        /// </summary>
        private Dictionary<string, double> BuildAverageDeltaHeightByPair(int setId, IList<RasatVerticalSessionSummary> sessionSummaries)
        {
            Dictionary<string, List<double>> deltaValues = new Dictionary<string, List<double>>(StringComparer.OrdinalIgnoreCase);
            if (sessionSummaries == null)
                return new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

            foreach (RasatVerticalSessionSummary summary in sessionSummaries.Where(x => x != null && x.SetId == setId))
            {
                double deltaHeight;
                if (!TryCalculateRawDeltaHeight(summary, out deltaHeight))
                    continue;

                string key = MakeDirectedPairKey(summary.FromPoint, summary.ToPoint);
                List<double> list;
                if (!deltaValues.TryGetValue(key, out list))
                {
                    list = new List<double>();
                    deltaValues.Add(key, list);
                }

                list.Add(deltaHeight);
            }

            Dictionary<string, double> averaged = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, List<double>> pair in deltaValues)
            {
                if (pair.Value.Count > 0)
                    averaged[pair.Key] = pair.Value.Average();
            }

            return averaged;
        }

        /// <summary>
        /// Direct observations return their mean height difference. Zenith observations use D /
        /// tan(z) + instrument height - target height. Example: z = 99 gon gives tan of about
        /// 63.66; with D = 100, i = 1.5 and t = 1.7 the result is about 1.571 + 1.5 - 1.7 = 1.371.
        /// </summary>
        private static bool TryCalculateRawDeltaHeight(RasatVerticalSessionSummary summary, out double deltaHeight)
        {
            deltaHeight = 0d;
            if (summary == null || !summary.IsValid)
                return false;

            if (summary.ObservationType == VerticalObservationType.DirectHeightDifference)
            {
                if (!summary.MeanDirectHeightDifference.HasValue)
                    return false;

                deltaHeight = summary.MeanDirectHeightDifference.Value;
                return true;
            }

            if (summary.ObservationType != VerticalObservationType.ZenithAngle
                || !summary.MeanZenithAngleGon.HasValue
                || !summary.MeanHorizontalDistance.HasValue
                || !summary.MeanInstrumentHeight.HasValue
                || !summary.MeanTargetHeight.HasValue)
            {
                return false;
            }

            double zenithRad = summary.MeanZenithAngleGon.Value * Math.PI / 200d;
            double tanZenith = Math.Tan(zenithRad);
            // Tangent near zero means a zenith close to 0 or 200 gon, where the division would
            // blow up, so the summary is rejected.
            if (Math.Abs(tanZenith) < 0.000000000001)
                return false;

            deltaHeight = summary.MeanHorizontalDistance.Value / tanZenith + summary.MeanInstrumentHeight.Value - summary.MeanTargetHeight.Value;
            return true;
        }

        /// <summary>
        /// The factor is taken at the leg midpoint when both endpoints are known. Example: Y of
        /// 500000 and 500200 with Z of 100 and 110 uses Y 500100 and Z 105. With one endpoint
        /// known, that point is used alone; otherwise the global reference is used, and 1 is the
        /// last fallback.
        /// </summary>
        private double CalculateFactorForPair(RasatDatabase database, int setId, string dn, string bn, Dictionary<string, ApproxPoint> pointMap)
        {
            ApproxPoint p1 = null;
            ApproxPoint p2 = null;

            if (pointMap != null)
            {
                pointMap.TryGetValue(NormalizePoint(dn), out p1);
                pointMap.TryGetValue(NormalizePoint(bn), out p2);
            }

            if (p1 != null && p2 != null)
            {
                double yAvg = (p1.Y + p2.Y) / 2d;
                double hAvg = (p1.Z + p2.Z) / 2d;
                return CalculateScaleFactor(yAvg, hAvg);
            }

            if (p1 != null)
                return CalculateScaleFactor(p1.Y, p1.Z);

            if (p2 != null)
                return CalculateScaleFactor(p2.Y, p2.Z);

            ApproxPoint globalReference = TryGetGlobalReferencePoint(database, setId, pointMap);
            if (globalReference != null)
                return CalculateScaleFactor(globalReference.Y, globalReference.Z);

            // Ölçek kestiriminin yapılamadığı nadir ve açık bir durum için formül bölen sıfır üretmesin.
            return 1d;
        }

        /// <summary>
        /// The two settings are looked up by name on the set's runtime type, and null is returned
        /// if either is absent. The flag counts only when its invariant text equals "True" ignoring
        /// case, so a bool true or the string "true" both pass. The named point is looked up in the
        /// approximate map first, then among active control points.
        /// </summary>
        private ApproxPoint TryGetGlobalReferencePoint(RasatDatabase database, int setId, Dictionary<string, ApproxPoint> pointMap)
        {
            RasatSet set = database.Sets == null ? null : database.Sets.FirstOrDefault(x => x != null && x.Id == setId);
            if (set == null)
                return null;

            // RasatSet modelinde seçilen oturuma ait bu ayarlar varsa
            // (UseGlobalScaleForUnresolvedRows / GlobalScaleReferencePointName)
            // global referans ölçek noktası kullanılır.
            System.Reflection.PropertyInfo useGlobalProp = set.GetType().GetProperty("UseGlobalScaleForUnresolvedRows");
            System.Reflection.PropertyInfo globalPointProp = set.GetType().GetProperty("GlobalScaleReferencePointName");
            if (useGlobalProp == null || globalPointProp == null)
                return null;

            object enabledObj = useGlobalProp.GetValue(set, null);
            if (enabledObj == null || !string.Equals(Convert.ToString(enabledObj, System.Globalization.CultureInfo.InvariantCulture), "True", StringComparison.OrdinalIgnoreCase))
                return null;

            string pointName = Convert.ToString(globalPointProp.GetValue(set, null), System.Globalization.CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(pointName))
                return null;

            ApproxPoint fromMap;
            if (pointMap != null && pointMap.TryGetValue(NormalizePoint(pointName), out fromMap))
                return fromMap;

            RasatControlPoint cp = database.ControlPoints == null ? null : database.ControlPoints.FirstOrDefault(x => x != null && x.IsActive && string.Equals(NormalizePoint(x.Name), NormalizePoint(pointName), StringComparison.OrdinalIgnoreCase));
            if (cp == null)
                return null;

            return new ApproxPoint { Name = cp.Name, X = cp.X, Y = cp.Y, Z = cp.Z };
        }

        /// <summary>
        /// Looks up A-&gt;B first; otherwise it negates B-&gt;A. Example: only B-&gt;A = 2.3 is
        /// stored, so A-&gt;B yields -2.3.
        /// </summary>
        private static bool TryGetDirectedValue(Dictionary<string, double> values, string dn, string bn, out double value)
        {
            value = 0d;
            if (values == null)
                return false;

            double direct;
            if (values.TryGetValue(MakeDirectedPairKey(dn, bn), out direct))
            {
                value = direct;
                return true;
            }

            double reverse;
            if (values.TryGetValue(MakeDirectedPairKey(bn, dn), out reverse))
            {
                value = -reverse;
                return true;
            }

            return false;
        }

        private static string MakeDirectedPairKey(string dn, string bn)
        {
            return NormalizePoint(dn) + "->" + NormalizePoint(bn);
        }

        /// <summary>
        /// Null becomes an empty string, so keys and comparisons never see null.
        /// </summary>
        private static string NormalizePoint(string value)
        {
            return value == null ? "" : value.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Returns the azimuth in gon from the +X axis. Example: dx = 0 and dy = 10 give Atan2 of
        /// pi/2, which is 100 gon.
        /// </summary>
        private static double CalculateAzimuthGon(double x1, double y1, double x2, double y2)
        {
            double azimuthRad = Math.Atan2(y2 - y1, x2 - x1);
            return NormalizeGon(azimuthRad * 200d / Math.PI);
        }

        /// <summary>
        /// Wraps any value into the range [0, 400); for example -70 becomes 330 and 410 becomes 10.
        /// </summary>
        private static double NormalizeGon(double value)
        {
            while (value < 0d)
                value += 400d;
            while (value >= 400d)
                value -= 400d;
            return value;
        }

        /// <summary>
        /// Both the midpoint and single-point cases pass through here to the shared scale factor
        /// calculation.
        /// </summary>
        private static double CalculateScaleFactor(double y, double z)
        {
            return _valmeTia.RasatModulu.Services.RasatScaleFactorService.Calculate(y, z);
        }

        private sealed class ApproxPoint
        {
            public string Name;
            public double X;
            public double Y;
            public double Z;

            public ApproxPoint()
            {
                Name = "";
            }
        }

        /// <summary>
        /// YA is used as a horizontal direction reading in gon and YM as a horizontal distance. DZ
        /// is the height difference from DN to BN when one is known.
        /// </summary>
        private sealed class ApproxObservation
        {
            public int OrderNo;
            public string DN;
            public string BN;
            public double YA;
            public double YM;
            public double? DZ;

            public ApproxObservation()
            {
                DN = "";
                BN = "";
            }
        }
    }
}
