/*
 * Builds a corrected copy of a network project in which out-of-tolerance triangles get small
 * corrections to either their angles or their sides, never both. Hazirla copies the project, then
 * repeats a pass up to three times. Each pass checks the triangle closures, rebuilds each
 * triangle's weighted angle and side means from the active observations, collects proposals per
 * observation id in a ProposalCollection, and writes their weighted means into the copy.
 * Afterwards the copy is compared with the original to produce per-observation correction records,
 * triangle counts and fresh closures. reasonsByObservation carries triangle names from the
 * proposal step into the records.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace _valmeTia.RasatModulu.AgDengeleme.Core
{
    /// <summary>
    /// Uyuşumsuz üçgenler için ayrımlı ön denge taslağı üretir.
    ///
    /// Önemli prensip:
    /// Açı hatası kenar ölçülerine, kenar hatası açı ölçülerine yayılmaz.
    /// Yapılabilen durumlarda geometriye uygun küçük düzeltmeler ayrı ayrı önerilir.
    /// </summary>
    public sealed class AgOnDuzeltmeServisi
    {
        /// <summary>
        /// Threshold below which sigmas, weight sums and sines count as zero. It also stands in for
        /// a zero side length.
        /// </summary>
        private const double Tiny = 1E-14;
        /// <summary>
        /// Upper bound on correction passes. A pass can change observations shared by neighbouring
        /// triangles, so closures are checked again up to this many times.
        /// </summary>
        private const int MaximumPassCount = 3;

        /// <summary>
        /// Returns the scenario result. Every change is made on the copy stored in SenaryoProjesi,
        /// and records are derived by comparing it with originalProject.
        /// </summary>
        public AgOnDuzeltmeSonucu Hazirla(AgDengelemeProjesi originalProject)
        {
            if (originalProject == null) throw new ArgumentNullException(nameof(originalProject));

            // All passes mutate this object. originalProject is read only for reference values and
            // the scenario.
            var working = originalProject.Kopyala();
            var result = new AgOnDuzeltmeSonucu
            {
                Senaryo = originalProject.HesapSenaryosu,
                SenaryoProjesi = working
            };

            // The existing-measurements scenario makes no corrections. It only reports closures of
            // the copy, so all counts and Duzeltmeler keep their defaults.
            if (originalProject.HesapSenaryosu == AgHesapSenaryosu.MevcutOlculerle)
            {
                result.SonrakiUcgenKapanmalari = new AgUcgenKapanmaServisi().KontrolEt(working);
                return result;
            }

            // Raw values are keyed by id before any pass runs. For duplicate ids, which match
            // case-insensitively, the first observation wins, the same rule ApplyProposals uses.
            var originalById = (originalProject.Olculer ?? new List<AgOlcusu>())
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Id))
                .GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(x => x.Key, x => x.First(), StringComparer.OrdinalIgnoreCase);

            // These sets count distinct triangle names across all passes, so a triangle that
            // triggers in several passes is counted once.
            var angleTriangles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var distanceTriangles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var mutualDisagreementTriangles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Maps an observation id to the set of triangle-and-cause texts that moved it.
            // BuildCorrectionRecords later turns these into Gerekce and Ucgenler.
            var reasonsByObservation = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

            // Each pass sees the values written by the previous one, because closures and geometry
            // are always rebuilt from working.
            for (var pass = 0; pass < MaximumPassCount; pass++)
            {
                // A new proposal collection per pass, so proposals never carry over between
                // passes.
                var closures = new AgUcgenKapanmaServisi().KontrolEt(working);
                var proposals = new ProposalCollection();

                foreach (var closure in closures)
                {
                    if (closure == null) continue;
                    // Triangles without all three angles and all three sides in active
                    // observations are skipped silently and never counted.
                    if (!TryBuildTriangleGeometry(working, closure, out var geometry)) continue;

                    // Angle and distance closure statistics are compared with the configured sigma
                    // multiples, which default to 3.0. A missing AcisalStandartDeger counts as
                    // within tolerance.
                    var angleExceeds = closure.AcisalStandartDeger.HasValue && closure.AcisalStandartDeger.Value > GetAngularTolerance(working);
                    // A distance failure is either UcgenEsitsizligi equal to the literal failure
                    // text or MesafeStandartDeger above tolerance.
                    var distanceExceeds = string.Equals(closure.UcgenEsitsizligi, "Sağlanmıyor", StringComparison.OrdinalIgnoreCase)
                        || (closure.MesafeStandartDeger.HasValue && closure.MesafeStandartDeger.Value > GetDistanceTolerance(working));

                    if (angleExceeds && distanceExceeds)
                    {
                        // Bu durumda hangi tarafın gerçekten hatalı olduğu makine tarafından karar verilemez.
                        // Nihai hesaba sokmak, kenar hatasını açı ölçülerine veya tersini yansıtma riskidir.
                        mutualDisagreementTriangles.Add(closure.Ucgen);
                        // Counted in mutualDisagreementTriangles and given no proposals in this
                        // pass.
                        continue;
                    }

                    // Angle corrections need an angle-only failure and either the angle scenario
                    // or the hybrid scenario. Distance corrections mirror this, so in the hybrid
                    // scenario each triangle gets at most one kind.
                    var applyAngle = angleExceeds
                        && !distanceExceeds
                        && (working.HesapSenaryosu == AgHesapSenaryosu.AcilariDuzelterek
                            || working.HesapSenaryosu == AgHesapSenaryosu.HibritOnDuzeltmeli);
                    var applyDistance = distanceExceeds
                        && !angleExceeds
                        && (working.HesapSenaryosu == AgHesapSenaryosu.KenarlariDuzelterek
                            || working.HesapSenaryosu == AgHesapSenaryosu.HibritOnDuzeltmeli);

                    // The triangle is counted only when the geometry fits, for example when the
                    // mean sides satisfy the triangle inequality.
                    if (applyAngle && AddAngleCorrectionProposals(working, geometry, proposals, closure.Ucgen, reasonsByObservation))
                        angleTriangles.Add(closure.Ucgen);

                    if (applyDistance && AddDistanceCorrectionProposals(working, geometry, proposals, closure.Ucgen, reasonsByObservation))
                        distanceTriangles.Add(closure.Ucgen);
                }

                // Proposals from every triangle in the pass are applied together. An observation
                // shared by two triangles therefore gets the mean of both proposals and not the
                // last one.
                var maxAppliedDelta = ApplyProposals(working, proposals);
                // The returned maximum mixes radians for angles and metres for distances. The loop
                // stops early when nothing was proposed or when no value moved by more than 1e-12.
                if (proposals.Count == 0 || maxAppliedDelta <= 1.0E-12) break;
            }

            result.AcisiDuzeltilenUcgenSayisi = angleTriangles.Count;
            result.KenariDuzeltilenUcgenSayisi = distanceTriangles.Count;
            result.CiftUyusmazlikNedeniyleAtlananUcgenSayisi = mutualDisagreementTriangles.Count;
            // Records cover every observation whose value differs from the original, including
            // changes made by earlier passes.
            result.Duzeltmeler = BuildCorrectionRecords(originalProject, working, originalById, reasonsByObservation);
            // Direction and horizontal angle records both count as angle corrections.
            result.DuzeltilenAciOlcusuSayisi = result.Duzeltmeler.Count(x => x.OlcuTuru == AgOlcuTuru.Dogrultu || x.OlcuTuru == AgOlcuTuru.YatayAci);
            result.DuzeltilenMesafeOlcusuSayisi = result.Duzeltmeler.Count(x => x.OlcuTuru == AgOlcuTuru.YatayMesafe);
            // Closures are recomputed on the final copy so callers can see the state after
            // correction.
            result.SonrakiUcgenKapanmalari = new AgUcgenKapanmaServisi().KontrolEt(working);

            return result;
        }

        /// <summary>
        /// Computes target interior angles from the three mean sides by the law of cosines. It then
        /// pushes each vertex's observations toward its target. It returns false, adding nothing,
        /// when any element is missing or the mean sides cannot form a triangle.
        /// </summary>
        private static bool AddAngleCorrectionProposals(
            AgDengelemeProjesi project,
            TriangleGeometry geometry,
            ProposalCollection proposals,
            string triangleName,
            IDictionary<string, HashSet<string>> reasonsByObservation)
        {
            if (geometry == null
                || geometry.AngleA == null
                || geometry.AngleB == null
                || geometry.AngleC == null
                || geometry.AB == null
                || geometry.AC == null
                || geometry.BC == null)
                return false;

            if (!TryAnglesFromSides(geometry.AB.Mean, geometry.AC.Mean, geometry.BC.Mean,
                out var targetA, out var targetB, out var targetC))
                return false;

            AddAngleGeometryProposal(project, geometry.AngleA, targetA, proposals, triangleName, reasonsByObservation);
            AddAngleGeometryProposal(project, geometry.AngleB, targetB, proposals, triangleName, reasonsByObservation);
            AddAngleGeometryProposal(project, geometry.AngleC, targetC, proposals, triangleName, reasonsByObservation);
            return true;
        }

        /// <summary>
        /// Adds a delta proposal for every observation behind one vertex angle. A direct angle is
        /// moved as a whole. A pair of direction groups has the needed change split evenly between
        /// the two ends.
        /// </summary>
        private static void AddAngleGeometryProposal(
            AgDengelemeProjesi project,
            AngleGeometry angle,
            double targetInteriorRadians,
            ProposalCollection proposals,
            string triangleName,
            IDictionary<string, HashSet<string>> reasonsByObservation)
        {
            foreach (var source in angle.Sources)
            {
                if (source.DirectAngle != null)
                {
                    var observation = source.DirectAngle;
                    // The stored value may hold either the interior angle or its reflex
                    // complement. The target is mirrored to the same side so the observation keeps
                    // its orientation.
                    var current = AgAci.RadyanaCevir(observation.Deger, project.AciBirimi);
                    var normalizedCurrent = AgAci.PozitifNormalize(current);
                    // For example, a stored 200° with a target interior of 161° gives a positional
                    // target of 199° and a delta of −1°. A stored 158° would get 161° and +3°.
                    var targetPositional = normalizedCurrent <= Math.PI
                        ? targetInteriorRadians
                        : 2.0 * Math.PI - targetInteriorRadians;
                    var delta = AgAci.FarkNormalize(targetPositional - normalizedCurrent);
                    // The observation's own sigma becomes the proposal weight.
                    var sigma = Math.Abs(AgAci.RadyanaCevir(observation.StandartSapma, project.AciBirimi));
                    proposals.AddAngleDelta(observation, delta, sigma);
                    AddReason(reasonsByObservation, observation.Id, triangleName + " — açı tolerans dışı, kenarlar güvenilir");
                    continue;
                }

                // The same mirroring applies to the direction difference. For example, a directed
                // difference of 200° with a target interior of 158° gives 202°, so totalDelta is
                // +2°.
                var targetDirectedDifference = source.DirectedDifferenceRadians <= Math.PI
                    ? targetInteriorRadians
                    : 2.0 * Math.PI - targetInteriorRadians;
                var totalDelta = AgAci.FarkNormalize(targetDirectedDifference - source.DirectedDifferenceRadians);

                // Every first-target direction gets −totalDelta/2 and every second-target
                // direction gets +totalDelta/2. In the example above that is −1° and +1°, so
                // second minus first grows by the full 2°.
                foreach (var first in source.FirstDirections)
                {
                    var sigma = Math.Abs(AgAci.RadyanaCevir(first.StandartSapma, project.AciBirimi));
                    proposals.AddAngleDelta(first, -totalDelta / 2.0, sigma);
                    AddReason(reasonsByObservation, first.Id, triangleName + " — açı tolerans dışı, kenarlar güvenilir");
                }

                foreach (var second in source.SecondDirections)
                {
                    var sigma = Math.Abs(AgAci.RadyanaCevir(second.StandartSapma, project.AciBirimi));
                    proposals.AddAngleDelta(second, totalDelta / 2.0, sigma);
                    AddReason(reasonsByObservation, second.Id, triangleName + " — açı tolerans dışı, kenarlar güvenilir");
                }
            }
        }

        /// <summary>
        /// Fits all three sides to the law of sines using angles made to close. Only the distance
        /// observations receive proposals. Angle observations are read but never changed here. It
        /// returns false on a missing element or a near-zero sine.
        /// </summary>
        private static bool AddDistanceCorrectionProposals(
            AgDengelemeProjesi project,
            TriangleGeometry geometry,
            ProposalCollection proposals,
            string triangleName,
            IDictionary<string, HashSet<string>> reasonsByObservation)
        {
            if (geometry == null
                || geometry.AngleA == null
                || geometry.AngleB == null
                || geometry.AngleC == null
                || geometry.AB == null
                || geometry.AC == null
                || geometry.BC == null)
                return false;

            var a = geometry.AngleA.MeanInteriorRadians;
            var b = geometry.AngleB.MeanInteriorRadians;
            var c = geometry.AngleC.MeanInteriorRadians;

            // Kenarlar düzeltilirken açı ölçüleri değil, yalnız açısal kapanma farkı küçük payda olağan geometriye göre dağıtılır.
            var angularMisclosure = a + b + c - Math.PI;
            // The weights are variances, not inverse variances, so a less precise angle absorbs a
            // larger share of the misclosure.
            var wa = geometry.AngleA.SigmaRadians * geometry.AngleA.SigmaRadians;
            var wb = geometry.AngleB.SigmaRadians * geometry.AngleB.SigmaRadians;
            var wc = geometry.AngleC.SigmaRadians * geometry.AngleC.SigmaRadians;
            var weightSum = wa + wb + wc;
            // If every angle sigma is effectively zero, the misclosure is split into equal thirds.
            if (weightSum <= Tiny)
            {
                wa = wb = wc = 1.0;
                weightSum = 3.0;
            }

            // For example, with equal sigmas and a+b+c−π = 3e-5 rad, each angle drops by 1e-5 rad,
            // so the three angles sum exactly to π.
            a -= angularMisclosure * wa / weightSum;
            b -= angularMisclosure * wb / weightSum;
            c -= angularMisclosure * wc / weightSum;

            // Each side is paired with the sine of its opposite angle: sinA holds sin(C) for side
            // AB, sinB holds sin(B) for AC, and sinC holds sin(A) for BC.
            var sinA = Math.Sin(c);
            var sinB = Math.Sin(b);
            var sinC = Math.Sin(a);
            if (sinA <= Tiny || sinB <= Tiny || sinC <= Tiny)
                return false;

            // This is a weighted least-squares scale k that minimises Σw(k·sin − side)², giving k
            // = Σw·sin·side / Σw·sin². For example, with 60° angles and equal weights, sides
            // 100.00, 100.03 and 99.97 give k·sin = 100.00 for each, so every target is 100.00.
            var numerator = geometry.AB.Weight * sinA * geometry.AB.Mean
                + geometry.AC.Weight * sinB * geometry.AC.Mean
                + geometry.BC.Weight * sinC * geometry.BC.Mean;
            var denominator = geometry.AB.Weight * sinA * sinA
                + geometry.AC.Weight * sinB * sinB
                + geometry.BC.Weight * sinC * sinC;

            if (denominator <= Tiny) return false;
            var scale = numerator / denominator;
            // The targets are absolute lengths in metres, not deltas. ApplyProposals treats
            // distance proposals as values to replace with.
            var targetAB = scale * sinA;
            var targetAC = scale * sinB;
            var targetBC = scale * sinC;

            AddDistanceGeometryProposal(geometry.AB, targetAB, proposals, triangleName, reasonsByObservation);
            AddDistanceGeometryProposal(geometry.AC, targetAC, proposals, triangleName, reasonsByObservation);
            AddDistanceGeometryProposal(geometry.BC, targetBC, proposals, triangleName, reasonsByObservation);
            return true;
        }

        /// <summary>
        /// Every distance observation linked to the side, in either direction, gets the same
        /// absolute target. This includes observations whose zero sigma kept them out of the side
        /// mean.
        /// </summary>
        private static void AddDistanceGeometryProposal(
            DistanceGeometry distance,
            double target,
            ProposalCollection proposals,
            string triangleName,
            IDictionary<string, HashSet<string>> reasonsByObservation)
        {
            foreach (var observation in distance.Observations)
            {
                // Yalnız ilgili kenar ölçüleri düzeltilir; bu uyuşumsuz üçgende yer alan açı ölçüleri proposal üretmez.
                proposals.AddDistanceTarget(observation, target, Math.Abs(observation.StandartSapma));
                AddReason(reasonsByObservation, observation.Id, triangleName + " — mesafe tolerans dışı, açılar güvenilir");
            }
        }

        /// <summary>
        /// Resolves proposals by id against the project's current observations and writes new
        /// values in place. It returns the largest absolute change, measured in radians for angles
        /// and in metres for distances.
        /// </summary>
        private static double ApplyProposals(AgDengelemeProjesi project, ProposalCollection proposals)
        {
            var maxApplied = 0.0;
            // The first observation wins for duplicate ids. Other observations sharing that id are
            // never updated.
            var lookup = (project.Olculer ?? new List<AgOlcusu>())
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Id))
                .GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(x => x.Key, x => x.First(), StringComparer.OrdinalIgnoreCase);

            foreach (var proposal in proposals.Items)
            {
                if (!lookup.TryGetValue(proposal.Key, out var observation)) continue;
                var acc = proposal.Value;
                // Each proposal for one observation uses that observation's own sigma. The
                // weighted mean therefore reduces to the plain mean of its proposals from every
                // triangle.
                if (acc.WeightSum <= Tiny) continue;

                if (observation.Tur == AgOlcuTuru.Dogrultu || observation.Tur == AgOlcuTuru.YatayAci)
                {
                    // For angles the accumulator holds deltas. The mean delta is added and the
                    // result wrapped into the positive range before converting back to the project
                    // unit.
                    var deltaRad = acc.WeightedValueSum / acc.WeightSum;
                    var oldRad = AgAci.RadyanaCevir(observation.Deger, project.AciBirimi);
                    var newRad = AgAci.PozitifNormalize(oldRad + deltaRad);
                    var newValue = AgAci.RadyandanCevir(newRad, project.AciBirimi);
                    // The change is measured as a wrapped difference, so a wrap from 359.9° to
                    // 0.1° counts as 0.2° and not as a full circle.
                    maxApplied = Math.Max(maxApplied, Math.Abs(AgAci.FarkNormalize(newRad - oldRad)));
                    observation.Deger = newValue;
                }
                else if (observation.Tur == AgOlcuTuru.YatayMesafe)
                {
                    // For distances the accumulator holds target lengths, and their mean replaces
                    // the value outright.
                    var target = acc.WeightedValueSum / acc.WeightSum;
                    maxApplied = Math.Max(maxApplied, Math.Abs(target - observation.Deger));
                    observation.Deger = target;
                }
            }

            return maxApplied;
        }

        /// <summary>
        /// Builds one record per working observation whose value differs from the original with the
        /// same id. Angle changes are converted back to the project unit, and the ratio of
        /// correction to sigma is added. The list is sorted by type, then by station and target
        /// names.
        /// </summary>
        private static List<AgOnDuzeltmeKaydi> BuildCorrectionRecords(
            AgDengelemeProjesi originalProject,
            AgDengelemeProjesi workingProject,
            IDictionary<string, AgOlcusu> originalById,
            IDictionary<string, HashSet<string>> reasonsByObservation)
        {
            var records = new List<AgOnDuzeltmeKaydi>();
            foreach (var observation in workingProject.Olculer ?? new List<AgOlcusu>())
            {
                if (observation == null || string.IsNullOrWhiteSpace(observation.Id)) continue;
                // Observations with no original counterpart are not reported.
                if (!originalById.TryGetValue(observation.Id, out var original)) continue;

                double correction;
                double sigma;
                string unit;

                if (observation.Tur == AgOlcuTuru.Dogrultu || observation.Tur == AgOlcuTuru.YatayAci)
                {
                    var oldRad = AgAci.RadyanaCevir(original.Deger, originalProject.AciBirimi);
                    var newRad = AgAci.RadyanaCevir(observation.Deger, originalProject.AciBirimi);
                    // Wrapping keeps a change across zero small. For example, 359.999° to 0.001°
                    // gives +0.002° and not −359.998°.
                    var deltaRad = AgAci.FarkNormalize(newRad - oldRad);
                    correction = AgAci.RadyandanCevir(deltaRad, originalProject.AciBirimi);
                    sigma = original.StandartSapma;
                    unit = originalProject.AciBirimi.ToString();
                    // Angle changes up to 1e-13 rad, and distance changes up to 1e-10 m below,
                    // count as unchanged and are left out.
                    if (Math.Abs(deltaRad) <= 1.0E-13) continue;
                }
                else if (observation.Tur == AgOlcuTuru.YatayMesafe)
                {
                    correction = observation.Deger - original.Deger;
                    sigma = original.StandartSapma;
                    unit = "m";
                    if (Math.Abs(correction) <= 1.0E-10) continue;
                }
                else
                {
                    continue;
                }

                // Reasons are sorted and joined with "; ". A changed observation with no recorded
                // reason gets the fixed fallback text.
                var reasonText = reasonsByObservation.TryGetValue(observation.Id, out var reasons)
                    ? string.Join("; ", reasons.OrderBy(x => x).ToArray())
                    : "Alternatif hesap senaryosu";

                records.Add(new AgOnDuzeltmeKaydi
                {
                    OlcuId = observation.Id,
                    Ucgenler = BuildTriangleList(reasonText),
                    OlcuTuru = observation.Tur,
                    Durulan = observation.Durulan,
                    Bakilan = observation.Bakilan,
                    GeriBakilan = observation.GeriBakilan,
                    IleriBakilan = observation.IleriBakilan,
                    HamDeger = original.Deger,
                    SenaryoDegeri = observation.Deger,
                    Duzeltme = correction,
                    StandartSapma = sigma,
                    DuzeltmeSigma = Math.Abs(sigma) > Tiny ? Math.Abs(correction) / Math.Abs(sigma) : 0.0,
                    Birim = unit,
                    Gerekce = reasonText
                });
            }

            return records
                .OrderBy(x => x.OlcuTuru)
                .ThenBy(x => x.Durulan)
                .ThenBy(x => x.Bakilan)
                .ThenBy(x => x.GeriBakilan)
                .ThenBy(x => x.IleriBakilan)
                .ToList();
        }

        /// <summary>
        /// Takes the part of each "; "-separated reason before " — " as the triangle name and keeps
        /// each name once, case-insensitively. For example, "T1 — x; T1 — y; T2 — x" becomes "T1;
        /// T2".
        /// </summary>
        private static string BuildTriangleList(string reasons)
        {
            if (string.IsNullOrWhiteSpace(reasons)) return "";
            var names = new List<string>();
            foreach (var item in reasons.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var trimmed = item.Trim();
                var dashIndex = trimmed.IndexOf(" — ");
                var name = dashIndex >= 0 ? trimmed.Substring(0, dashIndex) : trimmed;
                if (!names.Contains(name, StringComparer.OrdinalIgnoreCase)) names.Add(name);
            }
            return string.Join("; ", names.ToArray());
        }

        /// <summary>
        /// Assembles a triangle's three vertex angles and three sides from active observations
        /// only. All six must be present, otherwise the triangle gets no geometry.
        /// </summary>
        private static bool TryBuildTriangleGeometry(AgDengelemeProjesi project, AgUcgenKapanmaSonucu closure, out TriangleGeometry geometry)
        {
            geometry = null;
            if (project == null || closure == null
                || string.IsNullOrWhiteSpace(closure.NoktaA)
                || string.IsNullOrWhiteSpace(closure.NoktaB)
                || string.IsNullOrWhiteSpace(closure.NoktaC))
                return false;

            var observations = (project.Olculer ?? new List<AgOlcusu>())
                .Where(x => x != null && x.Aktif)
                .ToList();

            // Each vertex angle is measured at its own point between the other two points. Side
            // lookups ignore the order of their end points.
            var angleA = BuildAngleGeometry(project, observations, closure.NoktaA, closure.NoktaB, closure.NoktaC);
            var angleB = BuildAngleGeometry(project, observations, closure.NoktaB, closure.NoktaA, closure.NoktaC);
            var angleC = BuildAngleGeometry(project, observations, closure.NoktaC, closure.NoktaA, closure.NoktaB);

            var ab = BuildDistanceGeometry(observations, closure.NoktaA, closure.NoktaB);
            var ac = BuildDistanceGeometry(observations, closure.NoktaA, closure.NoktaC);
            var bc = BuildDistanceGeometry(observations, closure.NoktaB, closure.NoktaC);

            if (angleA == null || angleB == null || angleC == null || ab == null || ac == null || bc == null)
                return false;

            geometry = new TriangleGeometry
            {
                Name = closure.Ucgen,
                AngleA = angleA,
                AngleB = angleB,
                AngleC = angleC,
                AB = ab,
                AC = ac,
                BC = bc
            };

            return true;
        }

        /// <summary>
        /// Returns the weighted interior angle at station between the two targets, or null if none
        /// can be formed. Direct horizontal angles take precedence. Directions are used only when
        /// no direct angle with a usable sigma exists.
        /// </summary>
        private static AngleGeometry BuildAngleGeometry(
            AgDengelemeProjesi project,
            IList<AgOlcusu> observations,
            string station,
            string firstTarget,
            string secondTarget)
        {
            var sources = new List<AngleSource>();

            // Direct angle observations at the station between the two targets; values above 180° are folded to the interior angle.
            foreach (var item in observations.Where(x => x.Tur == AgOlcuTuru.YatayAci
                                                         && Same(x.Durulan, station)
                                                         && PairMatches(x.GeriBakilan, x.IleriBakilan, firstTarget, secondTarget)))
            {
                var positional = AgAci.PozitifNormalize(AgAci.RadyanaCevir(item.Deger, project.AciBirimi));
                // Reflex values are folded. For example, 250° becomes an interior angle of 110°.
                var interior = positional <= Math.PI ? positional : 2.0 * Math.PI - positional;
                var sigma = Math.Abs(AgAci.RadyanaCevir(item.StandartSapma, project.AciBirimi));
                // A zero-sigma angle is left out entirely, so it never receives a proposal.
                if (sigma <= Tiny) continue;
                sources.Add(new AngleSource { DirectAngle = item, InteriorRadians = interior, SigmaRadians = sigma });
            }

            if (sources.Count > 0)
                return BuildAngleGeometryFromSources(sources);

            // Direction observations: angle is the directed difference of the two directions at the same station and set.
            var directionSources = new List<AngleSource>();
            // Grouping by KaynakSetId pairs only directions from the same set. A group needs at
            // least one direction to each target.
            foreach (var group in observations
                         .Where(x => x.Tur == AgOlcuTuru.Dogrultu
                                     && Same(x.Durulan, station)
                                     && (Same(x.Bakilan, firstTarget) || Same(x.Bakilan, secondTarget)))
                         .GroupBy(x => x.KaynakSetId))
            {
                var first = group.Where(x => Same(x.Bakilan, firstTarget)).ToList();
                var second = group.Where(x => Same(x.Bakilan, secondTarget)).ToList();
                if (first.Count == 0 || second.Count == 0) continue;

                var firstMean = BuildDirectionMean(project, first);
                var secondMean = BuildDirectionMean(project, second);
                if (firstMean == null || secondMean == null) continue;

                // The difference is directed from first to second and wrapped. For example, 350°
                // to 20° gives −330°, which becomes 30°. The directed value is kept so corrections
                // can be signed.
                var directedPositional = AgAci.PozitifNormalize(secondMean.Radians - firstMean.Radians);
                var interior = directedPositional <= Math.PI ? directedPositional : 2.0 * Math.PI - directedPositional;
                // Difference sigma is the root-sum-square of the two direction-mean sigmas.
                var sigma = Math.Sqrt(firstMean.SigmaRadians * firstMean.SigmaRadians + secondMean.SigmaRadians * secondMean.SigmaRadians);

                directionSources.Add(new AngleSource
                {
                    FirstDirections = first,
                    SecondDirections = second,
                    DirectedDifferenceRadians = directedPositional,
                    InteriorRadians = interior,
                    SigmaRadians = sigma
                });
            }

            return BuildAngleGeometryFromSources(directionSources);
        }

        /// <summary>
        /// Inverse-variance mean of the source interior angles, with sigma √(1/Σw). For example,
        /// sources with sigmas 1 and 2 weigh 4:1. It returns null when no source has a usable
        /// sigma.
        /// </summary>
        private static AngleGeometry BuildAngleGeometryFromSources(IList<AngleSource> sources)
        {
            if (sources == null || sources.Count == 0) return null;
            double sumW = 0.0, sumWX = 0.0;
            foreach (var source in sources)
            {
                if (source == null || source.SigmaRadians <= Tiny) continue;
                var w = 1.0 / (source.SigmaRadians * source.SigmaRadians);
                sumW += w;
                sumWX += w * source.InteriorRadians;
            }
            if (sumW <= Tiny) return null;
            return new AngleGeometry
            {
                MeanInteriorRadians = sumWX / sumW,
                SigmaRadians = Math.Sqrt(1.0 / sumW),
                Sources = sources.Where(x => x != null).ToList()
            };
        }

        /// <summary>
        /// Weighted circular mean of repeated directions to one target. Summing sines and cosines
        /// keeps 359° and 1° averaging to 0° rather than 180°. It returns null if every sigma is
        /// effectively zero.
        /// </summary>
        private static DirectionMean BuildDirectionMean(AgDengelemeProjesi project, IList<AgOlcusu> observations)
        {
            double sin = 0.0, cos = 0.0, sumW = 0.0;
            foreach (var observation in observations)
            {
                var sigma = Math.Abs(AgAci.RadyanaCevir(observation.StandartSapma, project.AciBirimi));
                if (sigma <= Tiny) continue;
                var radians = AgAci.RadyanaCevir(observation.Deger, project.AciBirimi);
                var w = 1.0 / (sigma * sigma);
                sin += w * Math.Sin(radians);
                cos += w * Math.Cos(radians);
                sumW += w;
            }

            if (sumW <= Tiny) return null;
            return new DirectionMean
            {
                Radians = AgAci.PozitifNormalize(Math.Atan2(sin, cos)),
                SigmaRadians = Math.Sqrt(1.0 / sumW)
            };
        }

        /// <summary>
        /// Inverse-variance mean of positive horizontal distances between two points in either
        /// direction. Weight stores Σw for use as this side's weight in the scale fit.
        /// </summary>
        private static DistanceGeometry BuildDistanceGeometry(IList<AgOlcusu> observations, string firstPoint, string secondPoint)
        {
            var linked = observations.Where(x => x.Tur == AgOlcuTuru.YatayMesafe
                                                && x.Deger > 0.0
                                                && PairMatches(x.Durulan, x.Bakilan, firstPoint, secondPoint)).ToList();
            if (linked.Count == 0) return null;
            double sumW = 0.0, sumWX = 0.0;
            foreach (var item in linked)
            {
                var sigma = Math.Abs(item.StandartSapma);
                if (sigma <= Tiny) continue;
                var w = 1.0 / (sigma * sigma);
                sumW += w;
                sumWX += w * item.Deger;
            }
            if (sumW <= Tiny) return null;
            return new DistanceGeometry
            {
                Mean = sumWX / sumW,
                Sigma = Math.Sqrt(1.0 / sumW),
                Weight = sumW,
                Observations = linked
            };
        }

        /// <summary>
        /// Law of cosines. For example, AB=3, AC=4 and BC=5 give A=90°, B≈53.13° and C≈36.87°. C is
        /// taken as the remainder so the three sum to π. Degenerate, zero-length or non-triangle
        /// sides return false.
        /// </summary>
        private static bool TryAnglesFromSides(double ab, double ac, double bc, out double angleA, out double angleB, out double angleC)
        {
            angleA = 0.0;
            angleB = 0.0;
            angleC = 0.0;
            if (ab <= Tiny || ac <= Tiny || bc <= Tiny) return false;
            if (ab + ac <= bc || ab + bc <= ac || ac + bc <= ab) return false;

            angleA = SafeAcos((ab * ab + ac * ac - bc * bc) / (2.0 * ab * ac));
            angleB = SafeAcos((ab * ab + bc * bc - ac * ac) / (2.0 * ab * bc));
            angleC = Math.PI - angleA - angleB;
            return angleA > Tiny && angleB > Tiny && angleC > Tiny;
        }

        /// <summary>
        /// Clamps rounding overshoot such as 1.0000000000000002 so Math.Acos does not return NaN.
        /// </summary>
        private static double SafeAcos(double value)
        {
            if (value < -1.0) value = -1.0;
            else if (value > 1.0) value = 1.0;
            return Math.Acos(value);
        }

        /// <summary>
        /// Falls back to 3.0 when settings are missing or the configured value is zero or negative.
        /// GetDistanceTolerance uses the same rule.
        /// </summary>
        private static double GetAngularTolerance(AgDengelemeProjesi project)
        {
            return project != null && project.Ayarlar != null && project.Ayarlar.UcgenAcisalToleransSigma > 0.0
                ? project.Ayarlar.UcgenAcisalToleransSigma
                : 3.0;
        }

        private static double GetDistanceTolerance(AgDengelemeProjesi project)
        {
            return project != null && project.Ayarlar != null && project.Ayarlar.UcgenMesafeToleransSigma > 0.0
                ? project.Ayarlar.UcgenMesafeToleransSigma
                : 3.0;
        }

        /// <summary>
        /// A reason is stored once per observation, and duplicates are found case-insensitively.
        /// </summary>
        private static void AddReason(IDictionary<string, HashSet<string>> reasons, string observationId, string reason)
        {
            if (string.IsNullOrWhiteSpace(observationId)) return;
            if (!reasons.TryGetValue(observationId, out var set))
            {
                set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                reasons[observationId] = set;
            }
            set.Add(reason);
        }

        /// <summary>
        /// Matches an unordered pair, so A–B and B–A are both accepted.
        /// </summary>
        private static bool PairMatches(string first, string second, string expectedFirst, string expectedSecond)
        {
            return Same(first, expectedFirst) && Same(second, expectedSecond)
                || Same(first, expectedSecond) && Same(second, expectedFirst);
        }

        /// <summary>
        /// Compares trimmed values case-insensitively. Null and whitespace both become empty, so
        /// two blank names count as equal.
        /// </summary>
        private static bool Same(string first, string second)
        {
            return string.Equals(Normalize(first), Normalize(second), StringComparison.OrdinalIgnoreCase);
        }

        private static string Normalize(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "" : value.Trim();
        }

        /// <summary>
        /// Vertex angles A, B and C with sides AB, AC and BC. Each side lies opposite the vertex
        /// not in its name.
        /// </summary>
        private sealed class TriangleGeometry
        {
            public string Name { get; set; } = "";
            public AngleGeometry AngleA { get; set; }
            public AngleGeometry AngleB { get; set; }
            public AngleGeometry AngleC { get; set; }
            public DistanceGeometry AB { get; set; }
            public DistanceGeometry AC { get; set; }
            public DistanceGeometry BC { get; set; }
        }

        /// <summary>
        /// Weighted interior angle at one vertex, plus the observations behind it that receive the
        /// proposals.
        /// </summary>
        private sealed class AngleGeometry
        {
            public double MeanInteriorRadians { get; set; }
            public double SigmaRadians { get; set; }
            public List<AngleSource> Sources { get; set; } = new List<AngleSource>();
        }

        /// <summary>
        /// Either DirectAngle is set, or the two direction lists are filled.
        /// AddAngleGeometryProposal takes the direction path only when DirectAngle is null.
        /// </summary>
        private sealed class AngleSource
        {
            public AgOlcusu DirectAngle { get; set; }
            public List<AgOlcusu> FirstDirections { get; set; } = new List<AgOlcusu>();
            public List<AgOlcusu> SecondDirections { get; set; } = new List<AgOlcusu>();
            /// <summary>
            /// Wrapped second-minus-first direction in [0, 2π). It is used instead of
            /// InteriorRadians to decide which way corrections go.
            /// </summary>
            public double DirectedDifferenceRadians { get; set; }
            public double InteriorRadians { get; set; }
            public double SigmaRadians { get; set; }
        }

        private sealed class DirectionMean
        {
            public double Radians { get; set; }
            public double SigmaRadians { get; set; }
        }

        private sealed class DistanceGeometry
        {
            public double Mean { get; set; }
            public double Sigma { get; set; }
            public double Weight { get; set; }
            public List<AgOlcusu> Observations { get; set; } = new List<AgOlcusu>();
        }

        /// <summary>
        /// Accumulates weighted proposals per observation id, matched case-insensitively. Angle
        /// entries hold radian deltas and distance entries hold metre targets, and ApplyProposals
        /// tells them apart by observation type.
        /// </summary>
        private sealed class ProposalCollection
        {
            public Dictionary<string, ProposalAccumulator> Items { get; private set; } = new Dictionary<string, ProposalAccumulator>(StringComparer.OrdinalIgnoreCase);
            public int Count => Items.Count;

            public void AddAngleDelta(AgOlcusu observation, double deltaRadians, double sigmaRadians)
            {
                Add(observation, deltaRadians, sigmaRadians);
            }

            public void AddDistanceTarget(AgOlcusu observation, double targetMetre, double sigmaMetre)
            {
                Add(observation, targetMetre, sigmaMetre);
            }

            private void Add(AgOlcusu observation, double value, double sigma)
            {
                if (observation == null || string.IsNullOrWhiteSpace(observation.Id)) return;
                // A zero sigma gets weight 1 instead of dividing by zero.
                if (sigma <= Tiny) sigma = 1.0;
                var weight = 1.0 / (sigma * sigma);

                if (!Items.TryGetValue(observation.Id, out var acc))
                {
                    acc = new ProposalAccumulator();
                    Items[observation.Id] = acc;
                }

                acc.WeightedValueSum += weight * value;
                acc.WeightSum += weight;
            }
        }

        /// <summary>
        /// Running Σw·value and Σw. Their ratio is the weighted mean proposal for one observation.
        /// </summary>
        private sealed class ProposalAccumulator
        {
            public double WeightedValueSum { get; set; }
            public double WeightSum { get; set; }
        }
    }
}
