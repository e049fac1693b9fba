/*
 * Checks every unordered triple of active, distinctly named points for angle closure and for a
 * side-versus-angle closure. Repeated observations are first merged into inverse-variance weighted
 * means. Angles come from horizontal angle observations, or else from pairs of averaged directions
 * within one station setup. Distances come from horizontal distance observations. Each triple with
 * three angles or three distances becomes a row, graded against review and tolerance sigma
 * multiples from the project settings, and the rows are returned worst first. No adjustment is
 * solved; only the observations are graded.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace _valmeTia.RasatModulu.AgDengeleme.Core
{
    /// <summary>
    /// Yatay açı ölçüsü olan noktalar için üçgen açı kapanma kontrolü sonucu.
    /// </summary>
    public sealed class AgUcgenKapanmaSonucu
    {
        public string Ucgen { get; set; }
        public string NoktaA { get; set; }
        public string NoktaB { get; set; }
        public string NoktaC { get; set; }
        /// <summary>
        /// Interior angle at each vertex in gon, folded into 0..200 gon; these stay null unless all
        /// three angles exist.
        /// </summary>
        public double? AciA_Gon { get; set; }
        public double? AciB_Gon { get; set; }
        public double? AciC_Gon { get; set; }
        public double? AciToplami_Gon { get; set; }

        /// <summary>Açı kapanması; santisaniye (cc).</summary>
        public double? AcisalKapanma_Cc { get; set; }

        /// <summary>
        /// Tolerance limit, equal to the tolerance sigma multiple times the propagated sigma of the
        /// angle sum, in cc.
        /// </summary>
        public double? AcisalSinir_Cc { get; set; }
        /// <summary>
        /// Absolute angular closure divided by its propagated sigma, i.e. how many sigmas the
        /// closure is.
        /// </summary>
        public double? AcisalStandartDeger { get; set; }
        /// <summary>
        /// Measured opposite side minus the side predicted by the law of cosines, in mm, for the
        /// worst vertex.
        /// </summary>
        public double? MesafeKapanma_Mm { get; set; }
        public double? MesafeSinir_Mm { get; set; }
        public double? MesafeStandartDeger { get; set; }
        /// <summary>
        /// "-" unless all three sides have distances; otherwise "Uygun" or "Sağlanmıyor".
        /// </summary>
        public string UcgenEsitsizligi { get; set; }
        /// <summary>
        /// One of "Uygun Değil", "Şüpheli", "Uygun" or "Kısmi Kontrol"; StatusOrder ranks rows by
        /// these exact strings.
        /// </summary>
        public string Durum { get; set; }
        public string Aciklama { get; set; }

        /// <summary>
        /// String members start empty so that callers never see null text.
        /// </summary>
        public AgUcgenKapanmaSonucu()
        {
            Ucgen = "";
            NoktaA = "";
            NoktaB = "";
            NoktaC = "";
            UcgenEsitsizligi = "-";
            Durum = "";
            Aciklama = "";
        }
    }

    /// <summary>
    /// Mevcut yatay açı ve yatay mesafe ölçülerinden üçgen açı kapanma kontrolü üretir.
    /// Bu sınıf dengelemeyi çözmez; sadece ölçü sonucu uygunluğunu gösterir.
    /// Açı değerleri gon, açı kapanma değerleri santisaniye (cc) cinsindendir.
    /// </summary>
    public sealed class AgUcgenKapanmaServisi
    {
        /// <summary>
        /// Sigmas and weight sums at or below this threshold are treated as zero and skipped, which
        /// avoids infinite weights and division by zero.
        /// </summary>
        private const double Tiny = 1e-14;
        /// <summary>
        /// Fallback sigma multiples, used when settings are absent or when a setting is not a
        /// positive finite number.
        /// </summary>
        private const double DefaultReviewSigma = 2.0;
        private const double DefaultToleranceSigma = 3.0;

        public List<AgUcgenKapanmaSonucu> KontrolEt(AgDengelemeProjesi project)
        {
            var result = new List<AgUcgenKapanmaSonucu>();
            // Settings are read before the null check; GetPositiveSetting falls back to the
            // defaults when project is null.
            var reviewSigma = GetPositiveSetting(project?.Ayarlar, true, false);
            var toleranceSigma = GetPositiveSetting(project?.Ayarlar, true, true);
            var distanceReviewSigma = GetPositiveSetting(project?.Ayarlar, false, false);
            var distanceToleranceSigma = GetPositiveSetting(project?.Ayarlar, false, true);

            if (project == null || project.Noktalar == null || project.Olculer == null)
                return result;

            // Names are trimmed and de-duplicated case-insensitively, then sorted, so that the
            // i<j<k loops visit each unordered triple exactly once.
            var points = project.Noktalar
                .Where(x => x != null && x.Aktif && !string.IsNullOrWhiteSpace(x.Ad))
                .Select(x => x.Ad.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            var observations = project.Olculer
                .Where(x => x != null && x.Aktif)
                .ToList();

            var angles = BuildAngleMap(project, observations);
            var distances = BuildDistanceMap(observations);

            // With n points there are n(n-1)(n-2)/6 triples (5 points give 10), and fewer than
            // three points give none.
            for (int i = 0; i < points.Count - 2; i++)
            {
                for (int j = i + 1; j < points.Count - 1; j++)
                {
                    for (int k = j + 1; k < points.Count; k++)
                    {
                        var a = points[i];
                        var b = points[j];
                        var c = points[k];

                        AngleValue A;
                        AngleValue B;
                        AngleValue C;
                        // Each angle is looked up at its vertex, between the other two points;
                        // AngleKey sorts the two targets, so order does not matter.
                        bool hasA = angles.TryGetValue(AngleKey(a, b, c), out A);
                        bool hasB = angles.TryGetValue(AngleKey(b, a, c), out B);
                        bool hasC = angles.TryGetValue(AngleKey(c, a, b), out C);
                        bool hasAllAngles = hasA && hasB && hasC;

                        DistanceValue ab;
                        DistanceValue ac;
                        DistanceValue bc;
                        bool hasAB = distances.TryGetValue(PairKey(a, b), out ab);
                        bool hasAC = distances.TryGetValue(PairKey(a, c), out ac);
                        bool hasBC = distances.TryGetValue(PairKey(b, c), out bc);
                        bool hasAllDistances = hasAB && hasAC && hasBC;

                        // A triple needs a complete angle set or a complete distance set;
                        // otherwise nothing can be checked and it is skipped.
                        if (!hasAllAngles && !hasAllDistances)
                            continue;

                        var row = new AgUcgenKapanmaSonucu();
                        row.NoktaA = a;
                        row.NoktaB = b;
                        row.NoktaC = c;
                        row.Ucgen = a + " - " + b + " - " + c;

                        double angularStandard = 0;
                        bool angleReview = false;
                        bool angleOutsideTolerance = false;

                        if (hasAllAngles)
                        {
                            row.AciA_Gon = ToGon(A.Radians);
                            row.AciB_Gon = ToGon(B.Radians);
                            row.AciC_Gon = ToGon(C.Radians);
                            double sum = row.AciA_Gon.Value + row.AciB_Gon.Value + row.AciC_Gon.Value;
                            row.AciToplami_Gon = sum;

                            // cc
                            row.AcisalKapanma_Cc = (sum - 200.0) * 10000.0;

                            // Independent errors are added in quadrature; three angles of 3 cc
                            // each give sqrt(27) ≈ 5.2 cc.
                            double sigmaRad = Math.Sqrt((A.SigmaRadians * A.SigmaRadians) + (B.SigmaRadians * B.SigmaRadians) + (C.SigmaRadians * C.SigmaRadians));
                            double sigmaCc = ToGon(sigmaRad) * 10000.0;
                            row.AcisalSinir_Cc = toleranceSigma * sigmaCc;

                            // A zero sigma leaves the standardized value at 0, so the angle check
                            // never flags that row.
                            if (sigmaCc > Tiny)
                            {
                                angularStandard = Math.Abs(row.AcisalKapanma_Cc.Value) / sigmaCc;
                                row.AcisalStandartDeger = angularStandard;
                            }

                            // Comparisons are strict, so a value exactly at the multiple is not
                            // flagged.
                            angleReview = angularStandard > reviewSigma;
                            angleOutsideTolerance = angularStandard > toleranceSigma;
                        }

                        bool triangleOk = true;
                        double distanceStandard = 0;
                        bool distanceReview = false;
                        bool distanceOutsideTolerance = false;

                        if (hasAllDistances)
                        {
                            triangleOk = IsTriangleInequalityValid(ab.Value, ac.Value, bc.Value);
                            row.UcgenEsitsizligi = triangleOk ? "Uygun" : "Sağlanmıyor";

                            // At each vertex with a known angle, the opposite side is predicted
                            // from the two adjacent sides. The argument order is the two adjacent
                            // sides, then the opposite side (for A: ab, ac, then bc).
                            var candidates = new List<DistanceClosureCandidate>();
                            if (hasA) AddDistanceClosureCandidate(candidates, "A=" + a, ab, ac, bc, A);
                            if (hasB) AddDistanceClosureCandidate(candidates, "B=" + b, ab, bc, ac, B);
                            if (hasC) AddDistanceClosureCandidate(candidates, "C=" + c, ac, bc, ab, C);

                            // The vertex with the largest standardized closure is reported, with
                            // ties going to the larger absolute closure. The result is null when
                            // no vertex has an angle.
                            var selected = candidates.OrderByDescending(x => x.StandardizedValue).ThenByDescending(x => Math.Abs(x.ClosureMetre)).FirstOrDefault();
                            if (selected != null)
                            {
                                row.MesafeKapanma_Mm = selected.ClosureMetre * 1000.0;
                                row.MesafeSinir_Mm = distanceToleranceSigma * selected.SigmaMetre * 1000.0;

                                if (selected.SigmaMetre > Tiny)
                                {
                                    distanceStandard = selected.StandardizedValue;
                                    row.MesafeStandartDeger = distanceStandard;
                                }

                                distanceReview = distanceStandard > distanceReviewSigma;
                                distanceOutsideTolerance = distanceStandard > distanceToleranceSigma;
                            }
                        }
                        else
                        {
                            row.UcgenEsitsizligi = "-";
                        }

                        // Precedence: a failed triangle inequality or any tolerance breach wins,
                        // then any review breach. A distance-only row that passes is only "Kısmi
                        // Kontrol", because "Uygun" requires all angles.
                        if (!triangleOk || angleOutsideTolerance || distanceOutsideTolerance)
                            row.Durum = "Uygun Değil";
                        else if (angleReview || distanceReview)
                            row.Durum = "Şüpheli";
                        else if (hasAllAngles)
                            row.Durum = "Uygun";
                        else
                            row.Durum = "Kısmi Kontrol";

                        row.Aciklama = BuildDescription(hasAllAngles, hasAllDistances, triangleOk, angularStandard, angleReview, angleOutsideTolerance, distanceStandard, distanceReview, distanceOutsideTolerance);
                        result.Add(row);
                    }
                }
            }

            // Sorting is by status severity, then by the larger of the angular and distance
            // standardized values (null counts as 0) in descending order, then by triangle name.
            return result
                .OrderBy(x => StatusOrder(x.Durum))
                .ThenByDescending(x => Math.Max(x.AcisalStandartDeger.GetValueOrDefault(), x.MesafeStandartDeger.GetValueOrDefault()))
                .ThenBy(x => x.Ucgen, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// angular selects the angle or distance settings, and tolerance selects the tolerance or
        /// review multiple. A setting of 0, NaN or infinity falls back, for example to 3.0 for a
        /// tolerance.
        /// </summary>
        private static double GetPositiveSetting(AgDengelemeAyarlari settings, bool angular, bool tolerance)
        {
            double value;
            if (settings == null)
                value = tolerance ? DefaultToleranceSigma : DefaultReviewSigma;
            else if (angular)
                value = tolerance ? settings.UcgenAcisalToleransSigma : settings.UcgenAcisalIncelemeSigma;
            else
                value = tolerance ? settings.UcgenMesafeToleransSigma : settings.UcgenMesafeIncelemeSigma;

            if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0.0)
                return tolerance ? DefaultToleranceSigma : DefaultReviewSigma;

            return value;
        }

        /// <summary>
        /// Builds one weighted mean interior angle per vertex and target pair. Direction-derived
        /// angles are used only for keys that no horizontal angle observation covers. Values from
        /// different sets at the same station share a key and are averaged together.
        /// </summary>
        private static Dictionary<string, AngleValue> BuildAngleMap(AgDengelemeProjesi project, IList<AgOlcusu> observations)
        {
            var horizontalGroups = new Dictionary<string, List<AngleValue>>(StringComparer.OrdinalIgnoreCase);

            foreach (var o in observations.Where(x => x.Tur == AgOlcuTuru.YatayAci && !string.IsNullOrWhiteSpace(x.Durulan) && !string.IsNullOrWhiteSpace(x.GeriBakilan) && !string.IsNullOrWhiteSpace(x.IleriBakilan)))
            {
                // The observation is converted from the project's angle unit, and then folded so
                // that the left and right measuring senses agree.
                double angleRad = AgAci.RadyanaCevir(o.Deger, project.AciBirimi);
                double interior = InteriorAngle(angleRad);
                double sigmaRad = Math.Abs(AgAci.RadyanaCevir(o.StandartSapma, project.AciBirimi));
                AddAngleValue(horizontalGroups, AngleKey(o.Durulan, o.GeriBakilan, o.IleriBakilan), interior, sigmaRad);
            }

            var directionSetups = new Dictionary<string, List<AngleValue>>(StringComparer.OrdinalIgnoreCase);
            var directions = observations.Where(x => x.Tur == AgOlcuTuru.Dogrultu && !string.IsNullOrWhiteSpace(x.Durulan) && !string.IsNullOrWhiteSpace(x.Bakilan));
            // Grouping by station and source set keeps directions from differently oriented setups
            // from being differenced with each other.
            foreach (var setupGroup in directions.GroupBy(x => DirectionSetupKey(x.Durulan, x.KaynakSetId), StringComparer.OrdinalIgnoreCase))
            {
                var means = setupGroup
                    .GroupBy(x => x.Bakilan.Trim(), StringComparer.OrdinalIgnoreCase)
                    .Select(x => BuildDirectionMean(x.Key, x.ToList(), project.AciBirimi))
                    .Where(x => x != null)
                    .OrderBy(x => x.Target, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();

                // Every member of a group shares the normalized station, so the first observation
                // supplies the name.
                string station = setupGroup.First().Durulan.Trim();
                for (int i = 0; i < means.Count - 1; i++)
                {
                    for (int j = i + 1; j < means.Count; j++)
                    {
                        var first = means[i];
                        var second = means[j];
                        // Target order follows name sort and not the measuring sense; the fold
                        // then maps, for example, a normalized 340 gon to 60 gon.
                        double radians = AgAci.PozitifNormalize(second.Radians - first.Radians);
                        double interior = InteriorAngle(radians);
                        // A difference of two independent directions has sigma equal to the root
                        // of the sum of their variances.
                        double sigma = Math.Sqrt((first.SigmaRadians * first.SigmaRadians) + (second.SigmaRadians * second.SigmaRadians));
                        AddAngleValue(directionSetups, AngleKey(station, first.Target, second.Target), interior, sigma);
                    }
                }
            }

            var result = new Dictionary<string, AngleValue>(StringComparer.OrdinalIgnoreCase);
            var keys = new HashSet<string>(horizontalGroups.Keys, StringComparer.OrdinalIgnoreCase);
            keys.UnionWith(directionSetups.Keys);
            foreach (var key in keys)
            {
                var values = horizontalGroups.ContainsKey(key) ? horizontalGroups[key] : directionSetups[key];
                // A null mean, when no value has a usable sigma, leaves the key out of the map.
                var mean = WeightedAngleMean(values);
                if (mean != null) result[key] = mean;
            }
            return result;
        }

        /// <summary>
        /// Only positive distances with both endpoints are used. PairKey is unordered, so A→B and
        /// B→A measurements are averaged together.
        /// </summary>
        private static Dictionary<string, DistanceValue> BuildDistanceMap(IList<AgOlcusu> observations)
        {
            var groups = new Dictionary<string, List<DistanceValue>>(StringComparer.OrdinalIgnoreCase);
            foreach (var o in observations.Where(x => x.Tur == AgOlcuTuru.YatayMesafe && !string.IsNullOrWhiteSpace(x.Durulan) && !string.IsNullOrWhiteSpace(x.Bakilan) && x.Deger > 0))
            {
                string key = PairKey(o.Durulan, o.Bakilan);
                if (!groups.ContainsKey(key)) groups[key] = new List<DistanceValue>();
                groups[key].Add(new DistanceValue { Value = o.Deger, Sigma = Math.Abs(o.StandartSapma) });
            }

            var result = new Dictionary<string, DistanceValue>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in groups)
            {
                var mean = WeightedDistanceMean(item.Value);
                if (mean != null) result[item.Key] = mean;
            }
            return result;
        }

        /// <summary>
        /// Averages with weighted sine and cosine sums, so values on both sides of zero do not
        /// cancel: 399.9 gon and 0.1 gon of equal weight give 0 gon, not 200. The resulting sigma
        /// is sqrt(1/Σw). It returns null if no observation has a usable sigma.
        /// </summary>
        private static DirectionMean BuildDirectionMean(string target, IList<AgOlcusu> observations, AgAciBirimi angleUnit)
        {
            double y = 0;
            double x = 0;
            double weightSum = 0;
            foreach (var o in observations)
            {
                double sigmaRad = Math.Abs(AgAci.RadyanaCevir(o.StandartSapma, angleUnit));
                if (sigmaRad <= Tiny) continue;
                double valueRad = AgAci.RadyanaCevir(o.Deger, angleUnit);
                double weight = 1.0 / (sigmaRad * sigmaRad);
                y += weight * Math.Sin(valueRad);
                x += weight * Math.Cos(valueRad);
                weightSum += weight;
            }
            if (weightSum <= Tiny) return null;
            return new DirectionMean { Target = target, Radians = AgAci.PozitifNormalize(Math.Atan2(y, x)), SigmaRadians = Math.Sqrt(1.0 / weightSum) };
        }

        /// <summary>
        /// A plain weighted mean is enough here because interior angles lie in 0..π and cannot
        /// wrap. Values 1.0 and 0.0 with sigmas 1 and 2 get weights 1 and 0.25, giving a mean of
        /// 0.8 and a sigma of sqrt(1/1.25) ≈ 0.894.
        /// </summary>
        private static AngleValue WeightedAngleMean(IList<AngleValue> values)
        {
            if (values == null || values.Count == 0) return null;
            double sum = 0;
            double weightSum = 0;
            foreach (var v in values)
            {
                if (v == null || v.SigmaRadians <= Tiny) continue;
                double weight = 1.0 / (v.SigmaRadians * v.SigmaRadians);
                sum += weight * v.Radians;
                weightSum += weight;
            }
            if (weightSum <= Tiny) return null;
            return new AngleValue { Radians = sum / weightSum, SigmaRadians = Math.Sqrt(1.0 / weightSum) };
        }

        /// <summary>
        /// Same inverse-variance mean as for angles: 100.000 m and 100.010 m with equal sigmas
        /// average to 100.005 m, with the sigma shrunk by √2.
        /// </summary>
        private static DistanceValue WeightedDistanceMean(IList<DistanceValue> values)
        {
            if (values == null || values.Count == 0) return null;
            double sum = 0;
            double weightSum = 0;
            foreach (var v in values)
            {
                if (v == null || v.Sigma <= Tiny) continue;
                double weight = 1.0 / (v.Sigma * v.Sigma);
                sum += weight * v.Value;
                weightSum += weight;
            }
            if (weightSum <= Tiny) return null;
            return new DistanceValue { Value = sum / weightSum, Sigma = Math.Sqrt(1.0 / weightSum) };
        }

        /// <summary>
        /// Predicts the opposite side as sqrt(a²+b²−2ab·cosθ) and propagates all four sigmas
        /// through the partial derivatives. The closure is the measured opposite side minus the
        /// prediction. For a=b=100 m and θ=100 gon, the prediction is 141.421 m, dE/da is 0.707,
        /// and a measured 141.430 m gives +9 mm.
        /// </summary>
        private static void AddDistanceClosureCandidate(IList<DistanceClosureCandidate> candidates, string vertexName, DistanceValue adjacentFirst, DistanceValue adjacentSecond, DistanceValue opposite, AngleValue angle)
        {
            if (adjacentFirst == null || adjacentSecond == null || opposite == null || angle == null)
                return;

            double a = adjacentFirst.Value;
            double b = adjacentSecond.Value;
            double theta = angle.Radians;
            double expectedSquared = (a * a) + (b * b) - (2.0 * a * b * Math.Cos(theta));
            // A degenerate prediction near zero length would divide by zero in the derivatives, so
            // that vertex gives no candidate.
            if (expectedSquared <= Tiny) return;
            double expected = Math.Sqrt(expectedSquared);
            double dExpectedDa = (a - (b * Math.Cos(theta))) / expected;
            double dExpectedDb = (b - (a * Math.Cos(theta))) / expected;
            double dExpectedDTheta = (a * b * Math.Sin(theta)) / expected;
            double sigmaSquared = (opposite.Sigma * opposite.Sigma)
                + (dExpectedDa * dExpectedDa * adjacentFirst.Sigma * adjacentFirst.Sigma)
                + (dExpectedDb * dExpectedDb * adjacentSecond.Sigma * adjacentSecond.Sigma)
                + (dExpectedDTheta * dExpectedDTheta * angle.SigmaRadians * angle.SigmaRadians);
            // The variance is floored at Tiny, so the sigma is at least 1e-7 and the division
            // below is always defined.
            double sigma = Math.Sqrt(Math.Max(Tiny, sigmaSquared));
            double closure = opposite.Value - expected;
            candidates.Add(new DistanceClosureCandidate { VertexName = vertexName, ClosureMetre = closure, SigmaMetre = sigma, StandardizedValue = Math.Abs(closure) / sigma });
        }

        private static void AddAngleValue(IDictionary<string, List<AngleValue>> groups, string key, double radians, double sigmaRadians)
        {
            // A zero-sigma value would get infinite weight in the means, so it is dropped here.
            if (sigmaRadians <= Tiny) return;
            if (!groups.ContainsKey(key)) groups[key] = new List<AngleValue>();
            groups[key].Add(new AngleValue { Radians = radians, SigmaRadians = sigmaRadians });
        }

        /// <summary>
        /// Folds any angle into 0..π: 300 gon becomes 100 gon, and 150 gon stays 150 gon.
        /// </summary>
        private static double InteriorAngle(double radians)
        {
            double normalized = AgAci.PozitifNormalize(radians);
            return normalized <= Math.PI ? normalized : (2.0 * Math.PI) - normalized;
        }

        /// <summary>
        /// Each pair of sides must exceed the third by more than 1e-9, so collinear or degenerate
        /// triangles fail.
        /// </summary>
        private static bool IsTriangleInequalityValid(double ab, double ac, double bc)
        {
            return ab + ac > bc + 1e-9 && ab + bc > ac + 1e-9 && ac + bc > ab + 1e-9;
        }

        /// <summary>
        /// Joins an angle part, a triangle-inequality part and a distance part with "; ". A
        /// distance standard of 0 is reported as "no distance-angle check could be produced".
        /// </summary>
        private static string BuildDescription(bool hasAllAngles, bool hasAllDistances, bool triangleInequalityOk, double angleStandard, bool angleReview, bool angleOutsideTolerance, double distanceStandard, bool distanceReview, bool distanceOutsideTolerance)
        {
            var parts = new List<string>();
            if (hasAllAngles)
            {
                string angleText = angleOutsideTolerance ? "açı tolerans dışı" : (angleReview ? "açı şüpheli" : "açı uygun");
                // Formats with the current culture, so the decimal separator follows the machine
                // locale.
                parts.Add(angleText + ": " + angleStandard.ToString("0.00") + "σ");
            }
            else
            {
                parts.Add("açı kontrolü eksik");
            }

            if (!triangleInequalityOk)
            {
                parts.Add("üçgen eşitsizliği sağlanmıyor");
            }
            else if (hasAllDistances)
            {
                parts.Add("üçgen eşitsizliği uygun");
            }

            if (hasAllDistances)
            {
                if (distanceStandard > 0)
                {
                    string distanceText = distanceOutsideTolerance ? "mesafe tolerans dışı" : (distanceReview ? "mesafe şüpheli" : "mesafe uygun");
                    parts.Add(distanceText + ": " + distanceStandard.ToString("0.00") + "σ");
                }
                else
                {
                    parts.Add("mesafe-açı kontrolü üretilemedi");
                }
            }
            else
            {
                parts.Add("üç kenarın tamamında mesafe yok");
            }

            return string.Join("; ", parts.ToArray());
        }

        /// <summary>
        /// Any status outside the three listed, "Uygun" included, ranks last at 3.
        /// </summary>
        private static int StatusOrder(string status)
        {
            if (string.Equals(status, "Uygun Değil", StringComparison.OrdinalIgnoreCase)) return 0;
            if (string.Equals(status, "Şüpheli", StringComparison.OrdinalIgnoreCase)) return 1;
            if (string.Equals(status, "Kısmi Kontrol", StringComparison.OrdinalIgnoreCase)) return 2;
            return 3;
        }

        private static string DirectionSetupKey(string station, int sourceSetId)
        {
            return Normalize(station) + "|SET=" + sourceSetId.ToString();
        }

        /// <summary>
        /// Station first, then the two targets in ordinal case-insensitive order, so
        /// ("P1","P3","P2") and ("P1","P2","P3") both give "P1|P2|P3".
        /// </summary>
        private static string AngleKey(string station, string firstTarget, string secondTarget)
        {
            string a = Normalize(firstTarget);
            string b = Normalize(secondTarget);
            // Yatay açı ölçüsü bakış yönüne/sıraya bağlı olsa da üçgen kapanma kontrolünde
            // ölçülen açıyı iç üçgen açıya çevirdiğimiz için ABC ile ACB aynı üçgen açı varlığı sayılır.
            if (string.Compare(a, b, StringComparison.OrdinalIgnoreCase) > 0)
            {
                string t = a; a = b; b = t;
            }
            return Normalize(station) + "|" + a + "|" + b;
        }

        /// <summary>
        /// Endpoint order is ignored: ("B","A") and ("A","B") both give "A|B".
        /// </summary>
        private static string PairKey(string firstPoint, string secondPoint)
        {
            string a = Normalize(firstPoint);
            string b = Normalize(secondPoint);
            if (string.Compare(a, b, StringComparison.OrdinalIgnoreCase) > 0)
            {
                string t = a; a = b; b = t;
            }
            return a + "|" + b;
        }

        /// <summary>
        /// Null or blank names become "", so keys never contain null.
        /// </summary>
        private static string Normalize(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "" : value.Trim();
        }

        /// <summary>
        /// π radians is 200 gon.
        /// </summary>
        private static double ToGon(double radians)
        {
            return radians * 200.0 / Math.PI;
        }

        /// <summary>
        /// Holds both single values and weighted means; SigmaRadians is the standard deviation in
        /// radians.
        /// </summary>
        private sealed class AngleValue
        {
            public double Radians { get; set; }
            public double SigmaRadians { get; set; }
        }

        private sealed class DirectionMean
        {
            public string Target { get; set; }
            public double Radians { get; set; }
            public double SigmaRadians { get; set; }

            public DirectionMean()
            {
                Target = "";
            }
        }

        private sealed class DistanceValue
        {
            public double Value { get; set; }
            public double Sigma { get; set; }
        }

        /// <summary>
        /// StandardizedValue is |ClosureMetre| / SigmaMetre, the key used to choose the reported
        /// vertex.
        /// </summary>
        private sealed class DistanceClosureCandidate
        {
            public string VertexName { get; set; }
            public double ClosureMetre { get; set; }
            public double SigmaMetre { get; set; }
            public double StandardizedValue { get; set; }

            public DistanceClosureCandidate()
            {
                VertexName = "";
            }
        }
    }
}
