/*
 * Performs a weighted least-squares adjustment of a plane survey network made of points,
 * directions, horizontal angles, distances and weighted control coordinates. Dengele first
 * validates the project and runs the pre-correction scenario. It then solves either the requested
 * mode or, in Akilli mode, an optional all-free pre-scan followed by a constrained or free
 * solution. DengeleIc iterates in Gauss-Newton style: it maps unknowns to columns, builds the
 * linearised model A, W, P and forms normal equations, solved directly or through a bordered KKT
 * system when the datum is free, then moves the working points and station orientations until both
 * correction maxima fall below the settings' limits. A final linearisation then yields residuals,
 * variance factor, a chi-square global test, error ellipses and per-observation reliability
 * figures.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace _valmeTia.RasatModulu.AgDengeleme.Core
{
    public sealed class AgDengelemeMotoru
    {
        /// <summary>
        /// Checks the project before any solving; its messages and triangle closures are copied
        /// into every result, whether the solve succeeds or fails.
        /// </summary>
        private readonly AgDogrulamaServisi _validator;

        public AgDengelemeMotoru()
        {
            _validator = new AgDogrulamaServisi();
        }

        /// <summary>
        /// Solver failures do not propagate: validation errors and any exception raised inside the
        /// try block come back as a result with Basarili false, carrying the validation messages
        /// and closures. For a null project the reported scenario falls back to MevcutOlculerle.
        /// </summary>
        public AgDengelemeSonucu Dengele(AgDengelemeProjesi proje)
        {
            AgDogrulamaSonucu validation = _validator.KontrolEt(proje);
            if (validation.HataVar)
            {
                return new AgDengelemeSonucu
                {
                    Basarili = false,
                    HataMesaji = "Ağ dengeleme öncesi kontrollerde hata bulundu.",
                    Mesajlar = validation.Mesajlar,
                    UcgenKapanmalari = new List<AgUcgenKapanmaSonucu>(validation.UcgenKapanmalari),
                    HesapSenaryosu = proje == null ? AgHesapSenaryosu.MevcutOlculerle : proje.HesapSenaryosu
                };
            }

            try
            {
                // The preparation step yields the project that is actually solved, SenaryoProjesi,
                // together with the corrections it applied; after this point proje itself is not
                // passed to the solver.
                AgOnDuzeltmeSonucu preparation = new AgOnDuzeltmeServisi().Hazirla(proje);
                AgDengelemeProjesi solvedProject = preparation.SenaryoProjesi;

                // Any mode other than Akilli is solved exactly as requested, with no free
                // pre-scan and no control-point comparison.
                if (solvedProject.Mod != AgDengelemeModu.Akilli)
                {
                    AgDengelemeSonucu fixedResult = DengeleIc(solvedProject, solvedProject.Mod);
                    FinalizeScenarioResult(fixedResult, validation, preparation);
                    return fixedResult;
                }

                // A project counts as constrained when any active point has a status other than
                // Serbest, e.g. a single XYSabit point among free ones selects Zorlamali below.
                bool hasConstrained = solvedProject.Noktalar.Any(x => x != null && x.Aktif && x.Durum != AgNoktaDurumu.Serbest);
                AgDengelemeSonucu freePreScan = null;
                // A null settings object is treated as having the free pre-scan enabled. The
                // pre-scan solves a copy in which every point's status is set to Serbest, showing
                // where the network settles without control.
                if (solvedProject.Ayarlar == null || solvedProject.Ayarlar.AkilliModdaSerbestOnKontrolYap)
                {
                    AgDengelemeProjesi freeProject = solvedProject.Kopyala();
                    freeProject.Mod = AgDengelemeModu.SerbestTumIzMinimum;
                    foreach (AgNoktasi p in freeProject.Noktalar.Where(x => x != null))
                    {
                        p.Durum = AgNoktaDurumu.Serbest;
                    }

                    // A failing pre-scan is dropped so the main solution still runs; the
                    // control-point comparison further down is then skipped.
                    try
                    {
                        freePreScan = DengeleIc(freeProject, AgDengelemeModu.SerbestTumIzMinimum);
                    }
                    catch (Exception)
                    {
                        freePreScan = null;
                    }
                }

                AgDengelemeModu selected = hasConstrained
                    ? AgDengelemeModu.Zorlamali
                    : AgDengelemeModu.SerbestTumIzMinimum;

                // The main solution uses solvedProject with the chosen mode; the pre-scan result
                // is attached to it for inspection.
                AgDengelemeSonucu result = DengeleIc(solvedProject, selected);
                result.SerbestOnKontrolSonucu = freePreScan;
                FinalizeScenarioResult(result, validation, preparation);

                // Control-point strain is only checked when both runs succeeded and the main run
                // was constrained; a free main run has no control to compare.
                if (result.Basarili && freePreScan != null && freePreScan.Basarili &&
                    selected == AgDengelemeModu.Zorlamali)
                {
                    SerbestZorlamaliKarsilastir(solvedProject, freePreScan, result);
                }

                return result;
            }
            catch (Exception ex)
            {
                // Exceptions from preparation or solving, such as non-convergence or zero
                // redundancy, end here as a failed result whose message is the exception text.
                return new AgDengelemeSonucu
                {
                    Basarili = false,
                    HataMesaji = ex.Message,
                    Mesajlar = validation.Mesajlar,
                    UcgenKapanmalari = new List<AgUcgenKapanmaSonucu>(validation.UcgenKapanmalari),
                    HesapSenaryosu = proje == null ? AgHesapSenaryosu.MevcutOlculerle : proje.HesapSenaryosu
                };
            }
        }

        /// <summary>
        /// Merges validation and preparation data into a solver result. Validation messages are
        /// inserted at position 0 so they precede the solver's own warnings, and closures before
        /// and after the scenario are kept as separate lists.
        /// </summary>
        private static void FinalizeScenarioResult(
            AgDengelemeSonucu result,
            AgDogrulamaSonucu validation,
            AgOnDuzeltmeSonucu preparation)
        {
            result.Mesajlar.InsertRange(0, validation.Mesajlar);
            result.UcgenKapanmalari = new List<AgUcgenKapanmaSonucu>(validation.UcgenKapanmalari);
            result.HesapSenaryosu = preparation.Senaryo;
            result.OnDuzeltmeler = new List<AgOnDuzeltmeKaydi>(preparation.Duzeltmeler);
            result.SenaryoSonrasiUcgenKapanmalari = new List<AgUcgenKapanmaSonucu>(preparation.SonrakiUcgenKapanmalari);
            result.AcisiDuzeltilenUcgenSayisi = preparation.AcisiDuzeltilenUcgenSayisi;
            result.KenariDuzeltilenUcgenSayisi = preparation.KenariDuzeltilenUcgenSayisi;
            result.CiftUyusmazlikNedeniyleAtlananUcgenSayisi = preparation.CiftUyusmazlikNedeniyleAtlananUcgenSayisi;
        }

        /// <summary>
        /// Solves one mode and throws InvalidOperationException on structural problems: no
        /// unknowns, coincident points, too few datum points, non-convergence or no redundancy.
        /// Dengele catches these. originalProject is read again at the end to report initial
        /// coordinates beside the adjusted ones.
        /// </summary>
        private static AgDengelemeSonucu DengeleIc(AgDengelemeProjesi originalProject, AgDengelemeModu mode)
        {
            AgDengelemeProjesi project = originalProject.Kopyala();
            project.Mod = mode;
            if (project.Ayarlar == null) project.Ayarlar = new AgDengelemeAyarlari();

            // Only active points take part. adjustedPoints holds the coordinates each iteration
            // moves, while referenceCoordinates freezes the starting X and Y so weighted control
            // points are pulled toward their input values rather than the previous iterate. Two
            // names equal after trimming, ignoring case, make ToDictionary throw.
            List<AgNoktasi> points = project.Noktalar.Where(x => x != null && x.Aktif).ToList();
            Dictionary<string, AgNoktasi> adjustedPoints = points.ToDictionary(
                x => x.Ad.Trim(), x => x, StringComparer.OrdinalIgnoreCase);
            Dictionary<string, double[]> referenceCoordinates = points.ToDictionary(
                x => x.Ad.Trim(), x => new[] { x.X, x.Y }, StringComparer.OrdinalIgnoreCase);

            // The unknown layout stays fixed for the whole run; every matrix built later uses its
            // column order.
            AgBilinmeyenHaritasi unknownMap = BilinmeyenHaritasiOlustur(project, mode);
            if (unknownMap.Boyut == 0)
                throw new InvalidOperationException("Ağda çözülecek bilinmeyen bulunmuyor.");

            // Starting orientation per direction station in radians, updated in place by every
            // correction step.
            Dictionary<string, double> orientations = IlkYoneltmeleriHesapla(project, adjustedPoints);
            int iteration = 0;
            double maximumCoordinateCorrection = double.MaxValue;
            double maximumOrientationCorrection = double.MaxValue;
            AgLineerModel model = null;
            double[,] qxxFull = null;
            // The defect is 0 in constrained modes and 3 or 4 in free modes; a positive value
            // switches the solve to the inner-constraint KKT path.
            int defect = DatumDefekti(project, mode);
            AgMatematikselModelSonucu mathModel = new AgMatematikselModelSonucu();
            mathModel.DatumDefekti = defect;
            mathModel.CozumYontemi = defect > 0
                ? "Ağırlıklı En Küçük Kareler - iç kısıtlı KKT çözümü"
                : "Ağırlıklı En Küçük Kareler - normal denklem çözümü";
            mathModel.BilinmeyenAdlari = BilinmeyenAdlariniOlustur(unknownMap);

            // Each pass linearises about the current coordinates and orientations. If
            // MaksimumIterasyon is zero or negative the loop never runs, both maxima stay at
            // double.MaxValue, and the check after the loop throws.
            for (int iter = 1; iter <= project.Ayarlar.MaksimumIterasyon; iter++)
            {
                iteration = iter;
                model = LineerModelOlustur(project, mode, adjustedPoints,
                    referenceCoordinates, orientations, unknownMap);

                double[,] normal;
                double[] rightSide;
                NormalDenklemOlustur(model, unknownMap.Boyut, out normal, out rightSide);

                double[] correction;
                // With a free datum N is singular, so it is bordered by the constraint matrix G;
                // only the first Boyut entries of the KKT solution are coordinate and orientation
                // corrections, the rest belong to the constraints.
                if (defect > 0)
                {
                    double[,] constraintG = IcKisitMatrisiOlustur(project, mode, adjustedPoints,
                        unknownMap, defect);
                    double[,] kkt = AgLineerCebir.KktMatrisi(normal, constraintG);
                    double[] kktRightSide = AgLineerCebir.KktSagTaraf(rightSide, defect);
                    double[] solution = AgLineerCebir.Coz(kkt, kktRightSide);
                    correction = new double[unknownMap.Boyut];
                    Array.Copy(solution, correction, unknownMap.Boyut);

                    // The top-left Boyut by Boyut block of the inverted KKT matrix serves as the
                    // cofactor matrix of the unknowns.
                    double[,] inverseKkt = AgLineerCebir.Ters(kkt);
                    qxxFull = AgLineerCebir.SolUstBlok(inverseKkt, unknownMap.Boyut);
                }
                else
                {
                    correction = AgLineerCebir.Coz(normal, rightSide);
                    qxxFull = AgLineerCebir.Ters(normal);
                }

                // Moves the working points and orientations by the solved correction and reports
                // the largest point shift and largest orientation change, which drive the
                // convergence test.
                DuzeltmeleriUygula(adjustedPoints, orientations, unknownMap,
                    correction, out maximumCoordinateCorrection, out maximumOrientationCorrection);
                // Copies are stored because model, normal and rightSide are rebuilt on the next
                // pass; the history would otherwise only hold references to replaced arrays.
                mathModel.Iterasyonlar.Add(new AgIterasyonModelKaydi
                {
                    IterasyonNo = iter,
                    MaksimumKoordinatDuzeltmesi = maximumCoordinateCorrection,
                    MaksimumYoneltmeDuzeltmesiRadyan = maximumOrientationCorrection,
                    DuzeltmeVektoru = VektorKopyala(correction),
                    KapanmaVektoru = VektorKopyala(model.W),
                    NormalMatris = MatrisKopyala(normal),
                    NormalSagTaraf = VektorKopyala(rightSide)
                });

                // Both limits must hold at once: a 0.0005 m largest shift passes a 0.001 m limit,
                // but the loop still continues while any orientation changes by more than
                // AciYakinsamaRadyan.
                if (maximumCoordinateCorrection <= project.Ayarlar.KoordinatYakinsamaMetre &&
                    maximumOrientationCorrection <= project.Ayarlar.AciYakinsamaRadyan)
                {
                    break;
                }
            }

            // Reaching here with either maximum above its limit means the loop ran out of
            // iterations without meeting both conditions.
            if (maximumCoordinateCorrection > project.Ayarlar.KoordinatYakinsamaMetre ||
                maximumOrientationCorrection > project.Ayarlar.AciYakinsamaRadyan)
            {
                throw new InvalidOperationException("Ağ " + project.Ayarlar.MaksimumIterasyon +
                    " iterasyonda yakınsamadı. Yaklaşık koordinatları ve açı birimini kontrol edin.");
            }

            // One more linearisation at the converged values, whose solution is not applied, so
            // that W, A, P and the cofactor matrix describe the final state rather than the start
            // of the last iteration.
            model = LineerModelOlustur(project, mode, adjustedPoints,
                referenceCoordinates, orientations, unknownMap);
            double[,] finalNormal;
            double[] finalRightSide;
            NormalDenklemOlustur(model, unknownMap.Boyut, out finalNormal, out finalRightSide);

            double[,] finalG = new double[0, 0];
            double[,] finalKkt = new double[0, 0];
            if (defect > 0)
            {
                finalG = IcKisitMatrisiOlustur(project, mode, adjustedPoints, unknownMap, defect);
                finalKkt = AgLineerCebir.KktMatrisi(finalNormal, finalG);
                double[,] inverseKkt = AgLineerCebir.Ters(finalKkt);
                qxxFull = AgLineerCebir.SolUstBlok(inverseKkt, unknownMap.Boyut);
            }
            else
            {
                qxxFull = AgLineerCebir.Ters(finalNormal);
            }

            double[] residuals = new double[model.W.Length];
            // After convergence the correction is negligible, so v = A·dx − w reduces to −w,
            // giving computed minus observed. E.g. an observed distance of 100.020 m against an
            // adjusted 100.012 m gives W = 0.008 and v = −0.008.
            for (int i = 0; i < residuals.Length; i++) residuals[i] = -model.W[i];

            // Unknowns minus defect is the rank of the normal matrix, and redundancy is
            // observations minus that rank. E.g. 14 rows, 12 unknowns and defect 3 give 14 − 9 =
            // 5.
            int degreesOfFreedom = unknownMap.Boyut - defect;
            int redundancy = model.W.Length - degreesOfFreedom;
            if (redundancy <= 0)
                throw new InvalidOperationException("Serbestlik derecesi sıfır veya negatiftir.");

            // omega is vᵀPv with the diagonal weights; the variance factor is omega over
            // redundancy, clamped at zero before the square root.
            double omega = AgLineerCebir.KareselForm(residuals, model.P);
            double varianceFactor = omega / redundancy;
            double sigmaZero = Math.Sqrt(Math.Max(0.0, varianceFactor));

            AgDengelemeSonucu result = new AgDengelemeSonucu();
            result.Basarili = true;
            result.UygulananMod = mode;
            result.IterasyonSayisi = iteration;
            result.BilinmeyenSayisi = unknownMap.Boyut;
            result.AktifOlcuSayisi = model.W.Length;
            result.SerbestlikDerecesi = redundancy;
            result.DatumDefekti = defect;
            result.VaryansFaktoru = varianceFactor;
            result.BirimAgirlikliStandartSapma = sigmaZero;
            result.MaksimumKoordinatDuzeltmesi = maximumCoordinateCorrection;
            // The global test is applied to omega itself, not to the variance factor.
            result.GlobalTest = GlobalTestHesapla(omega, redundancy, project.Ayarlar.GlobalTestAlfa);

            // The model record keeps separate copies of all final arrays; for a constrained solve
            // the 0x0 G and KKT matrices are stored as empty matrices.
            mathModel.OlcuSatirAdlari = model.AktifOlculer.Select(OlcuSatirAdi).ToList();
            mathModel.TasarimMatrisiA = MatrisKopyala(model.A);
            mathModel.KapanmaVektoruW = VektorKopyala(model.W);
            mathModel.AgirlikKosegeniP = VektorKopyala(model.P);
            mathModel.HesaplananOlculer = VektorKopyala(model.Hesaplanan);
            mathModel.ArtikVektoruV = VektorKopyala(residuals);
            mathModel.NormalMatrisN = MatrisKopyala(finalNormal);
            mathModel.NormalSagTarafN = VektorKopyala(finalRightSide);
            mathModel.IcKisitMatrisiG = MatrisKopyala(finalG);
            mathModel.KktMatrisi = MatrisKopyala(finalKkt);
            mathModel.BilinmeyenKofaktorMatrisiQxx = MatrisKopyala(qxxFull);
            result.MatematikselModel = mathModel;

            // Point results pair the original coordinates with the adjusted working points and
            // take precisions from qxx scaled by the variance factor.
            NoktaSonuclariniOlustur(originalProject, adjustedPoints, unknownMap,
                qxxFull, varianceFactor, result);
            OlcuSonuclariniOlustur(project, model, residuals, qxxFull, varianceFactor, result);

            if (!result.GlobalTest.Gecti)
            {
                result.Mesajlar.Add(new AgDogrulamaMesaji
                {
                    Seviye = AgMesajSeviyesi.Uyari,
                    Kod = "GLOBAL_TEST_KALDI",
                    Mesaj = result.GlobalTest.Aciklama
                });
            }

            // Suspect observations are only flagged; they stay in the adjustment, and the warning
            // text says so.
            int suspiciousCount = result.Olculer.Count(x => x.Aktif && x.Supheli);
            if (suspiciousCount > 0)
            {
                result.Mesajlar.Add(new AgDogrulamaMesaji
                {
                    Seviye = AgMesajSeviyesi.Uyari,
                    Kod = "SUPHELI_OLCU",
                    Mesaj = suspiciousCount +
                        " ölçü standartlaştırılmış artık eşiğini aştı. Ölçüler otomatik olarak silinmedi."
                });
            }

            return result;
        }

        /// <summary>
        /// Builds one label per column of the unknown vector in index order; any index with no
        /// entry falls back to x1, x2 and so on.
        /// </summary>
        private static List<string> BilinmeyenAdlariniOlustur(AgBilinmeyenHaritasi map)
        {
            string[] names = new string[map.Boyut];
            foreach (KeyValuePair<string, int> item in map.XIndex) names[item.Value] = "dX(" + item.Key + ") [m]";
            foreach (KeyValuePair<string, int> item in map.YIndex) names[item.Value] = "dY(" + item.Key + ") [m]";
            foreach (KeyValuePair<string, int> item in map.YoneltmeIndex) names[item.Value] = "dω(" + item.Key + ") [rad]";
            for (int i = 0; i < names.Length; i++)
            {
                if (string.IsNullOrWhiteSpace(names[i])) names[i] = "x" + (i + 1);
            }
            return names.ToList();
        }

        /// <summary>
        /// Label for each design-matrix row; a null observation yields an empty label.
        /// </summary>
        private static string OlcuSatirAdi(AgOlcusu observation)
        {
            if (observation == null) return "";
            if (observation.Tur == AgOlcuTuru.YatayAci)
                return "Yatay açı " + observation.GeriBakilan + "-" + observation.Durulan + "-" + observation.IleriBakilan;
            if (observation.Tur == AgOlcuTuru.Dogrultu) return "Doğrultu " + observation.Durulan + "→" + observation.Bakilan;
            if (observation.Tur == AgOlcuTuru.YatayMesafe) return "Mesafe " + observation.Durulan + "→" + observation.Bakilan;
            if (observation.Tur == AgOlcuTuru.KoordinatX) return "Koordinat X " + observation.Durulan;
            if (observation.Tur == AgOlcuTuru.KoordinatY) return "Koordinat Y " + observation.Durulan;
            return observation.Tur.ToString();
        }

        /// <summary>
        /// Null becomes an empty array, so the stored model never holds null vectors.
        /// </summary>
        private static double[] VektorKopyala(double[] source)
        {
            if (source == null) return new double[0];
            double[] target = new double[source.Length];
            Array.Copy(source, target, source.Length);
            return target;
        }

        /// <summary>
        /// Copies a rectangular matrix element by element; null becomes a 0x0 matrix.
        /// </summary>
        private static double[,] MatrisKopyala(double[,] source)
        {
            if (source == null) return new double[0, 0];
            int rows = source.GetLength(0);
            int cols = source.GetLength(1);
            double[,] target = new double[rows, cols];
            for (int i = 0; i < rows; i++)
            {
                for (int j = 0; j < cols; j++) target[i, j] = source[i, j];
            }
            return target;
        }

        /// <summary>
        /// Assigns columns: X then Y for each active point in case-insensitive name order, then one
        /// orientation per distinct direction station. In free modes every point gets both;
        /// otherwise XYSabit gets none, XSabit only Y, YSabit only X, any other status both. E.g. A
        /// XYSabit, B Serbest, C YSabit, directions from A: B→0,1; C→2; A's orientation→3; Boyut 4.
        /// </summary>
        private static AgBilinmeyenHaritasi BilinmeyenHaritasiOlustur(AgDengelemeProjesi project, AgDengelemeModu mode)
        {
            AgBilinmeyenHaritasi map = new AgBilinmeyenHaritasi();
            int index = 0;
            bool free = SerbestModMu(mode);

            foreach (AgNoktasi p in project.Noktalar
                .Where(x => x != null && x.Aktif)
                .OrderBy(x => x.Ad, StringComparer.OrdinalIgnoreCase))
            {
                bool solveX = free || (p.Durum != AgNoktaDurumu.XYSabit && p.Durum != AgNoktaDurumu.XSabit);
                bool solveY = free || (p.Durum != AgNoktaDurumu.XYSabit && p.Durum != AgNoktaDurumu.YSabit);
                if (solveX) map.XIndex[p.Ad] = index++;
                if (solveY) map.YIndex[p.Ad] = index++;
            }

            // Station names are trimmed and deduplicated ignoring case, so "P1" and "p1 " share
            // one orientation unknown.
            foreach (string orientation in project.Olculer
                .Where(x => x != null && x.Aktif && x.Tur == AgOlcuTuru.Dogrultu && !string.IsNullOrWhiteSpace(x.Durulan))
                .Select(x => x.Durulan.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                map.YoneltmeIndex[orientation] = index++;
            }

            map.Boyut = index;
            return map;
        }

        /// <summary>
        /// Estimates each direction station's orientation as the circular mean of azimuth minus
        /// observed direction over its targets, using the current coordinates.
        /// </summary>
        private static Dictionary<string, double> IlkYoneltmeleriHesapla(
            AgDengelemeProjesi project,
            IDictionary<string, AgNoktasi> pointMap)
        {
            Dictionary<string, double> result = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (IGrouping<string, AgOlcusu> group in project.Olculer
                .Where(x => x != null && x.Aktif && x.Tur == AgOlcuTuru.Dogrultu && !string.IsNullOrWhiteSpace(x.Durulan))
                .GroupBy(x => x.Durulan.Trim(), StringComparer.OrdinalIgnoreCase))
            {
                double sumSin = 0.0;
                double sumCos = 0.0;
                int count = 0;
                foreach (AgOlcusu o in group)
                {
                    AgNoktasi from;
                    AgNoktasi to;
                    // Directions whose station or target is not an active point are skipped; a
                    // station with no usable direction gets orientation 0.
                    if (!pointMap.TryGetValue(o.Durulan, out from) ||
                        !pointMap.TryGetValue(o.Bakilan, out to)) continue;

                    double observed = AgAci.RadyanaCevir(o.Deger, project.AciBirimi);
                    double adjusted = AgAci.FarkNormalize(
                        AgAci.Azimut(from.X, from.Y, to.X, to.Y) - observed);
                    // Summing sine and cosine avoids the wrap at ±π: offsets of 359° and 1°
                    // average to 0°, not 180°, and two offsets of 30° give 30°.
                    sumSin += Math.Sin(adjusted);
                    sumCos += Math.Cos(adjusted);
                    count++;
                }
                result[group.Key] = count == 0 ? 0.0 : AgAci.FarkNormalize(Math.Atan2(sumSin, sumCos));
            }
            return result;
        }

        /// <summary>
        /// Builds one row per active project observation, followed in constrained modes by two
        /// pseudo-observations per active weighted point. Rows match model.AktifOlculer by index,
        /// which the result code later relies on.
        /// </summary>
        private static AgLineerModel LineerModelOlustur(
            AgDengelemeProjesi project,
            AgDengelemeModu mode,
            IDictionary<string, AgNoktasi> pointMap,
            IDictionary<string, double[]> referenceCoordinates,
            IDictionary<string, double> orientations,
            AgBilinmeyenHaritasi unknownMap)
        {
            List<AgOlcusu> observations = project.Olculer.Where(x => x != null && x.Aktif).ToList();
            bool free = SerbestModMu(mode);
            // Coordinate pseudo-observations are added only outside the free modes; in a free
            // adjustment weighted points behave like any other point.
            if (!free) AgirlikliKoordinatOlculeriniEkle(project, referenceCoordinates, observations);

            int rows = observations.Count;
            int cols = unknownMap.Boyut;
            AgLineerModel model = new AgLineerModel();
            model.A = new double[rows, cols];
            model.W = new double[rows];
            model.P = new double[rows];
            model.Hesaplanan = new double[rows];
            model.AktifOlculer = observations;

            for (int row = 0; row < rows; row++)
            {
                AgOlcusu o = observations[row];
                if (o.Tur == AgOlcuTuru.Dogrultu)
                {
                    DogrultuSatiriOlustur(project, o, row, pointMap, orientations, unknownMap, model);
                }
                else if (o.Tur == AgOlcuTuru.YatayAci)
                {
                    YatayAciSatiriOlustur(project, o, row, pointMap, unknownMap, model);
                }
                else if (o.Tur == AgOlcuTuru.YatayMesafe)
                {
                    MesafeSatiriOlustur(o, row, pointMap, unknownMap, model);
                }
                else if (o.Tur == AgOlcuTuru.KoordinatX || o.Tur == AgOlcuTuru.KoordinatY)
                {
                    KoordinatSatiriOlustur(o, row, pointMap, unknownMap, model);
                }
                else
                {
                    // Only the four handled kinds are accepted; any other type stops the whole
                    // solve.
                    throw new InvalidOperationException("Desteklenmeyen ölçü türü: " + o.Tur);
                }
            }
            return model;
        }

        /// <summary>
        /// Adds an X and a Y coordinate observation for each active Agirlikli point, valued at its
        /// starting coordinates and weighted by its own sigmas, so the point may move but is pulled
        /// back toward its input.
        /// </summary>
        private static void AgirlikliKoordinatOlculeriniEkle(
            AgDengelemeProjesi project,
            IDictionary<string, double[]> referenceCoordinates,
            IList<AgOlcusu> target)
        {
            foreach (AgNoktasi p in project.Noktalar.Where(x =>
                x != null && x.Aktif && x.Durum == AgNoktaDurumu.Agirlikli))
            {
                double[] coordinate = referenceCoordinates[p.Ad];
                target.Add(new AgOlcusu
                {
                    Id = "COORD_X_" + p.Ad,
                    Tur = AgOlcuTuru.KoordinatX,
                    Durulan = p.Ad,
                    Deger = coordinate[0],
                    StandartSapma = p.SigmaXMetre,
                    Aktif = true,
                    Kaynak = "Ağırlıklı Kontrol Noktası"
                });
                target.Add(new AgOlcusu
                {
                    Id = "COORD_Y_" + p.Ad,
                    Tur = AgOlcuTuru.KoordinatY,
                    Durulan = p.Ad,
                    Deger = coordinate[1],
                    StandartSapma = p.SigmaYMetre,
                    Aktif = true,
                    Kaynak = "Ağırlıklı Kontrol Noktası"
                });
            }
        }

        /// <summary>
        /// Linearises a direction: the computed value is the station-to-target azimuth minus the
        /// station orientation, normalised to a positive angle. The misclosure is normalised as a
        /// signed difference, so values near 0 and a full turn do not jump by 2π.
        /// </summary>
        private static void DogrultuSatiriOlustur(
            AgDengelemeProjesi project,
            AgOlcusu observation,
            int row,
            IDictionary<string, AgNoktasi> pointMap,
            IDictionary<string, double> orientations,
            AgBilinmeyenHaritasi unknownMap,
            AgLineerModel model)
        {
            AgNoktasi from = pointMap[observation.Durulan];
            AgNoktasi to = pointMap[observation.Bakilan];
            double dx = to.X - from.X;
            double dy = to.Y - from.Y;
            double distanceSquared = dx * dx + dy * dy;
            // A squared distance at or below 1e-20 would make the 1/d² derivative terms divide by
            // zero.
            if (distanceSquared <= 1e-20)
                throw new InvalidOperationException("Çakışık noktalarda doğrultu hesaplanamaz.");

            double orientation = orientations.ContainsKey(observation.Durulan) ? orientations[observation.Durulan] : 0.0;
            double geometricAzimuth = AgAci.PozitifNormalize(
                AgAci.Azimut(from.X, from.Y, to.X, to.Y) - orientation);
            double observedRad = AgAci.RadyanaCevir(observation.Deger, project.AciBirimi);
            double sdRad = AgAci.RadyanaCevir(observation.StandartSapma, project.AciBirimi);

            model.W[row] = AgAci.FarkNormalize(observedRad - geometricAzimuth);
            // Both the value and its standard deviation are converted from the project's
            // AciBirimi, so the weight is in 1/rad².
            model.P[row] = 1.0 / (sdRad * sdRad);
            model.Hesaplanan[row] = geometricAzimuth;

            // Partial derivatives of the azimuth with respect to both end points, scaled by 1/d²;
            // coefficients for coordinates without a column are dropped by TurevEkle. The
            // orientation column gets −1 because the computed direction subtracts the orientation.
            TurevEkle(model.A, row, unknownMap.XIndex, from.Ad, dy / distanceSquared);
            TurevEkle(model.A, row, unknownMap.YIndex, from.Ad, -dx / distanceSquared);
            TurevEkle(model.A, row, unknownMap.XIndex, to.Ad, -dy / distanceSquared);
            TurevEkle(model.A, row, unknownMap.YIndex, to.Ad, dx / distanceSquared);
            TurevEkle(model.A, row, unknownMap.YoneltmeIndex, from.Ad, -1.0);
        }

        /// <summary>
        /// Linearises an angle at the station from the back-sight to the fore-sight: forward
        /// azimuth minus back azimuth, normalised to a positive angle. The coefficients are the
        /// forward azimuth's minus the back azimuth's, and no orientation unknown is involved.
        /// </summary>
        private static void YatayAciSatiriOlustur(
            AgDengelemeProjesi project,
            AgOlcusu observation,
            int row,
            IDictionary<string, AgNoktasi> pointMap,
            AgBilinmeyenHaritasi unknownMap,
            AgLineerModel model)
        {
            AgNoktasi station = pointMap[observation.Durulan];
            AgNoktasi back = pointMap[observation.GeriBakilan];
            AgNoktasi forward = pointMap[observation.IleriBakilan];

            double computed = AgAci.PozitifNormalize(
                AgAci.Azimut(station.X, station.Y, forward.X, forward.Y) -
                AgAci.Azimut(station.X, station.Y, back.X, back.Y));
            double observedRad = AgAci.RadyanaCevir(observation.Deger, project.AciBirimi);
            double sdRad = AgAci.RadyanaCevir(observation.StandartSapma, project.AciBirimi);

            model.W[row] = AgAci.FarkNormalize(observedRad - computed);
            model.P[row] = 1.0 / (sdRad * sdRad);
            model.Hesaplanan[row] = computed;

            AzimutTurevleriniEkle(model.A, row, station, forward, 1.0, unknownMap);
            AzimutTurevleriniEkle(model.A, row, station, back, -1.0, unknownMap);
        }

        /// <summary>
        /// Linearises a horizontal distance. E.g. from (0,0) to (3,4): distance 5, the target gets
        /// 0.6 and 0.8, the station −0.6 and −0.8, and an observed 5.02 gives W = 0.02.
        /// </summary>
        private static void MesafeSatiriOlustur(
            AgOlcusu observation,
            int row,
            IDictionary<string, AgNoktasi> pointMap,
            AgBilinmeyenHaritasi unknownMap,
            AgLineerModel model)
        {
            AgNoktasi from = pointMap[observation.Durulan];
            AgNoktasi to = pointMap[observation.Bakilan];
            double dx = to.X - from.X;
            double dy = to.Y - from.Y;
            double distance = Math.Sqrt(dx * dx + dy * dy);
            if (distance <= 1e-12)
                throw new InvalidOperationException("Çakışık noktalarda mesafe dengelemesi yapılamaz.");

            model.W[row] = observation.Deger - distance;
            model.P[row] = 1.0 / (observation.StandartSapma * observation.StandartSapma);
            model.Hesaplanan[row] = distance;
            TurevEkle(model.A, row, unknownMap.XIndex, from.Ad, -dx / distance);
            TurevEkle(model.A, row, unknownMap.YIndex, from.Ad, -dy / distance);
            TurevEkle(model.A, row, unknownMap.XIndex, to.Ad, dx / distance);
            TurevEkle(model.A, row, unknownMap.YIndex, to.Ad, dy / distance);
        }

        /// <summary>
        /// Row for a coordinate pseudo-observation: coefficient 1 on the matching unknown, with
        /// misclosure observed minus current coordinate. If that coordinate has no column the row
        /// keeps only its misclosure and weight.
        /// </summary>
        private static void KoordinatSatiriOlustur(
            AgOlcusu observation,
            int row,
            IDictionary<string, AgNoktasi> pointMap,
            AgBilinmeyenHaritasi unknownMap,
            AgLineerModel model)
        {
            AgNoktasi point = pointMap[observation.Durulan];
            bool x = observation.Tur == AgOlcuTuru.KoordinatX;
            double computed = x ? point.X : point.Y;
            model.W[row] = observation.Deger - computed;
            model.P[row] = 1.0 / (observation.StandartSapma * observation.StandartSapma);
            model.Hesaplanan[row] = computed;
            if (x) TurevEkle(model.A, row, unknownMap.XIndex, point.Ad, 1.0);
            else TurevEkle(model.A, row, unknownMap.YIndex, point.Ad, 1.0);
        }

        /// <summary>
        /// Adds factor times the azimuth derivatives for station and target; the angle row passes
        /// +1 for the fore-sight and −1 for the back-sight.
        /// </summary>
        private static void AzimutTurevleriniEkle(
            double[,] a,
            int row,
            AgNoktasi station,
            AgNoktasi target,
            double factor,
            AgBilinmeyenHaritasi unknownMap)
        {
            double dx = target.X - station.X;
            double dy = target.Y - station.Y;
            double distanceSquared = dx * dx + dy * dy;
            if (distanceSquared <= 1e-20)
                throw new InvalidOperationException("Çakışık noktalarda açı hesaplanamaz.");

            TurevEkle(a, row, unknownMap.XIndex, station.Ad, factor * dy / distanceSquared);
            TurevEkle(a, row, unknownMap.YIndex, station.Ad, factor * (-dx) / distanceSquared);
            TurevEkle(a, row, unknownMap.XIndex, target.Ad, factor * (-dy) / distanceSquared);
            TurevEkle(a, row, unknownMap.YIndex, target.Ad, factor * dx / distanceSquared);
        }

        /// <summary>
        /// Adds to the design matrix only when the key has a column, which keeps fixed coordinates
        /// out of the solution; += lets several terms for the same column accumulate.
        /// </summary>
        private static void TurevEkle(double[,] a, int row,
            IDictionary<string, int> indexMap, string key, double value)
        {
            int index;
            if (indexMap.TryGetValue(key, out index)) a[row, index] += value;
        }

        /// <summary>
        /// Forms N = AᵀPA and n = AᵀPw with diagonal P. Only the upper triangle is accumulated,
        /// skipping zero coefficients of the sparse rows, and it is mirrored afterwards.
        /// </summary>
        private static void NormalDenklemOlustur(AgLineerModel model, int unknownCount,
            out double[,] normal, out double[] rightSide)
        {
            normal = new double[unknownCount, unknownCount];
            rightSide = new double[unknownCount];

            for (int obs = 0; obs < model.W.Length; obs++)
            {
                double weight = model.P[obs];
                for (int i = 0; i < unknownCount; i++)
                {
                    double ai = model.A[obs, i];
                    if (ai == 0.0) continue;
                    rightSide[i] += ai * weight * model.W[obs];
                    for (int j = i; j < unknownCount; j++)
                    {
                        double aj = model.A[obs, j];
                        if (aj == 0.0) continue;
                        normal[i, j] += ai * weight * aj;
                    }
                }
            }

            for (int i = 0; i < unknownCount; i++)
                for (int j = i + 1; j < unknownCount; j++) normal[j, i] = normal[i, j];
        }

        /// <summary>
        /// A free datum always lacks two translations and a rotation; without any active distance
        /// the scale is also undetermined, so a direction-only free network gets 4.
        /// </summary>
        private static int DatumDefekti(AgDengelemeProjesi project, AgDengelemeModu mode)
        {
            if (!SerbestModMu(mode)) return 0;
            bool hasDistance = project.Olculer.Any(x => x != null && x.Aktif && x.Tur == AgOlcuTuru.YatayMesafe);
            return hasDistance ? 3 : 4;
        }

        /// <summary>
        /// Builds the inner-constraint matrix G with one column per datum parameter: X shift, Y
        /// shift, rotation and, for defect 4, scale, centred on the mean of the datum points.
        /// SerbestKismiIzMinimum restricts it to the named datum points; the other free mode uses
        /// every active point.
        /// </summary>
        private static double[,] IcKisitMatrisiOlustur(
            AgDengelemeProjesi project,
            AgDengelemeModu mode,
            IDictionary<string, AgNoktasi> pointMap,
            AgBilinmeyenHaritasi unknownMap,
            int defect)
        {
            List<AgNoktasi> datumPoints;
            if (mode == AgDengelemeModu.SerbestKismiIzMinimum)
            {
                HashSet<string> datumNames = new HashSet<string>(
                    project.DatumNoktaAdlari ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
                // Names come both from the project's list and from points flagged DatumNoktasi,
                // matched ignoring case.
                foreach (AgNoktasi p in project.Noktalar.Where(x => x != null && x.DatumNoktasi))
                    datumNames.Add(p.Ad);
                datumPoints = pointMap.Values.Where(x => datumNames.Contains(x.Ad)).ToList();
            }
            else
            {
                datumPoints = pointMap.Values.ToList();
            }

            // With fewer than two datum points the solve stops here.
            if (datumPoints.Count < 2)
                throw new InvalidOperationException("İç kısıt için yeterli datum noktası yok.");

            // These are means, not sums; the rotation and scale entries are coordinates reduced to
            // that centroid.
            double sumX = datumPoints.Average(x => x.X);
            double sumY = datumPoints.Average(x => x.Y);
            double[,] g = new double[unknownMap.Boyut, defect];

            foreach (AgNoktasi p in datumPoints)
            {
                int ix;
                if (unknownMap.XIndex.TryGetValue(p.Ad, out ix))
                {
                    g[ix, 0] = 1.0;
                    g[ix, 2] = -(p.Y - sumY);
                    if (defect == 4) g[ix, 3] = p.X - sumX;
                }
                int iy;
                if (unknownMap.YIndex.TryGetValue(p.Ad, out iy))
                {
                    g[iy, 1] = 1.0;
                    g[iy, 2] = p.X - sumX;
                    if (defect == 4) g[iy, 3] = p.Y - sumY;
                }
            }

            // Columns are scaled to unit length; an all-zero column, e.g. when no datum point has
            // an unknown, throws.
            SutunlariNormalizeEt(g);
            return g;
        }

        private static void SutunlariNormalizeEt(double[,] matrix)
        {
            int rows = matrix.GetLength(0);
            int cols = matrix.GetLength(1);
            for (int j = 0; j < cols; j++)
            {
                double sum = 0.0;
                for (int i = 0; i < rows; i++) sum += matrix[i, j] * matrix[i, j];
                sum = Math.Sqrt(sum);
                if (sum <= 1e-20) throw new InvalidOperationException("Datum kısıt matrisi yetersizdir.");
                for (int i = 0; i < rows; i++) matrix[i, j] /= sum;
            }
        }

        /// <summary>
        /// Applies corrections in place. The coordinate maximum is the per-point shift length, e.g.
        /// dx 0.003 and dy 0.004 give 0.005 m; the orientation maximum is the largest absolute
        /// change in radians.
        /// </summary>
        private static void DuzeltmeleriUygula(
            IDictionary<string, AgNoktasi> pointMap,
            IDictionary<string, double> orientations,
            AgBilinmeyenHaritasi unknownMap,
            double[] correction,
            out double maximumCoordinateCorrection,
            out double maximumOrientationCorrection)
        {
            maximumCoordinateCorrection = 0.0;
            maximumOrientationCorrection = 0.0;

            foreach (AgNoktasi p in pointMap.Values)
            {
                double dx = 0.0;
                double dy = 0.0;
                int ix;
                if (unknownMap.XIndex.TryGetValue(p.Ad, out ix)) dx = correction[ix];
                int iy;
                if (unknownMap.YIndex.TryGetValue(p.Ad, out iy)) dy = correction[iy];
                p.X += dx;
                p.Y += dy;
                maximumCoordinateCorrection = Math.Max(maximumCoordinateCorrection,
                    Math.Sqrt(dx * dx + dy * dy));
            }

            foreach (KeyValuePair<string, int> item in unknownMap.YoneltmeIndex)
            {
                double value = correction[item.Value];
                // Each orientation is kept as a signed normalised angle after the step.
                orientations[item.Key] = AgAci.FarkNormalize(orientations[item.Key] + value);
                maximumOrientationCorrection = Math.Max(maximumOrientationCorrection, Math.Abs(value));
            }
        }

        /// <summary>
        /// Two-sided chi-square test: omega passes when it lies between the alpha/2 and 1 − alpha/2
        /// quantiles for the given freedom, both bounds inclusive; for alpha 0.05 these are the
        /// 2.5% and 97.5% quantiles. Non-positive freedom or alpha outside (0,1) marks the test as
        /// neither applied nor passed.
        /// </summary>
        private static AgGlobalTestSonucu GlobalTestHesapla(double testValue, int freedom, double alpha)
        {
            AgGlobalTestSonucu result = new AgGlobalTestSonucu();
            result.Alfa = alpha;
            result.SerbestlikDerecesi = freedom;
            result.TestDegeri = testValue;

            if (freedom <= 0 || alpha <= 0.0 || alpha >= 1.0)
            {
                result.Uygulanabildi = false;
                result.Gecti = false;
                result.Aciklama = "Global model testi uygulanamadı.";
                return result;
            }

            result.Uygulanabildi = true;
            result.AltSinir = AgIstatistik.KiKareQuantile(alpha / 2.0, freedom);
            result.UstSinir = AgIstatistik.KiKareQuantile(1.0 - alpha / 2.0, freedom);
            result.Gecti = testValue >= result.AltSinir && testValue <= result.UstSinir;
            result.Aciklama = result.Gecti
                ? "Global model testi geçti."
                : "Global model testi geçmedi. Ölçü ağırlıkları, yaklaşık koordinatlar ve şüpheli ölçüler incelenmelidir.";
            return result;
        }

        /// <summary>
        /// For each active original point, reads variances and covariance from qxx scaled by the
        /// variance factor, with zero for coordinates without unknowns. Ellipse axes are the square
        /// roots of the 2x2 covariance's eigenvalues, and the angle is half of atan2(2qxy, qx −
        /// qy). E.g. qx 4, qy 1, qxy 0 give root 3, axes 2 and 1, angle 0.
        /// </summary>
        private static void NoktaSonuclariniOlustur(
            AgDengelemeProjesi originalProject,
            IDictionary<string, AgNoktasi> adjustedPointMap,
            AgBilinmeyenHaritasi unknownMap,
            double[,] qxx,
            double varianceFactor,
            AgDengelemeSonucu result)
        {
            foreach (AgNoktasi original in originalProject.Noktalar
                .Where(x => x != null && x.Aktif)
                .OrderBy(x => x.Ad, StringComparer.OrdinalIgnoreCase))
            {
                AgNoktasi adjusted = adjustedPointMap[original.Ad];
                double qx = 0.0;
                double qy = 0.0;
                double qxy = 0.0;
                int ix;
                int iy;
                bool hasX = unknownMap.XIndex.TryGetValue(original.Ad, out ix);
                bool hasY = unknownMap.YIndex.TryGetValue(original.Ad, out iy);
                if (hasX) qx = Math.Max(0.0, qxx[ix, ix] * varianceFactor);
                if (hasY) qy = Math.Max(0.0, qxx[iy, iy] * varianceFactor);
                if (hasX && hasY) qxy = qxx[ix, iy] * varianceFactor;

                double sum = qx + qy;
                double root = Math.Sqrt(Math.Max(0.0, (qx - qy) * (qx - qy) + 4.0 * qxy * qxy));
                double major2 = Math.Max(0.0, (sum + root) / 2.0);
                double minor2 = Math.Max(0.0, (sum - root) / 2.0);
                double angle = 0.5 * Math.Atan2(2.0 * qxy, qx - qy);

                result.Noktalar.Add(new AgNoktaSonucu
                {
                    Ad = original.Ad,
                    IlkX = original.X,
                    IlkY = original.Y,
                    DengeliX = adjusted.X,
                    DengeliY = adjusted.Y,
                    DuzeltmeX = adjusted.X - original.X,
                    DuzeltmeY = adjusted.Y - original.Y,
                    SigmaX = Math.Sqrt(qx),
                    SigmaY = Math.Sqrt(qy),
                    KovaryansXY = qxy,
                    ElipsBuyukYariEksen = Math.Sqrt(major2),
                    ElipsKucukYariEksen = Math.Sqrt(minor2),
                    ElipsYonRadyan = angle,
                    Durum = original.Durum
                });
            }
        }

        /// <summary>
        /// Per active row, the value from SatirKareselForm for this row and qxx is subtracted from
        /// the a-priori cofactor 1/P to give the residual cofactor; P times that is the redundancy
        /// number, clipped to [0,1]. The standardised residual divides v by σ0 times the root of
        /// the residual cofactor and stays 0 if either is zero.
        /// </summary>
        private static void OlcuSonuclariniOlustur(
            AgDengelemeProjesi project,
            AgLineerModel model,
            double[] residuals,
            double[,] qxx,
            double varianceFactor,
            AgDengelemeSonucu result)
        {
            double sigmaZero = Math.Sqrt(Math.Max(varianceFactor, 0.0));
            // The same threshold decides Supheli and serves as the multiplier for the minimum
            // detectable error.
            double firstEstimate = project.Ayarlar.UyusumsuzOlcuEsigi;

            for (int row = 0; row < model.AktifOlculer.Count; row++)
            {
                AgOlcusu o = model.AktifOlculer[row];
                double variance = 1.0 / model.P[row];
                double qvv = AgLineerCebir.SatirKareselForm(model.A, row, qxx);
                double residualVariance = Math.Max(0.0, variance - qvv);
                double redundancy = Math.Max(0.0, Math.Min(1.0, model.P[row] * residualVariance));

                double standardized = 0.0;
                if (sigmaZero > 0.0 && residualVariance > 1e-24)
                    standardized = residuals[row] / (sigmaZero * Math.Sqrt(residualVariance));

                // Angular values are converted back to the project's angle unit for display, while
                // Artik itself stays in radians.
                bool angular = o.Tur == AgOlcuTuru.Dogrultu || o.Tur == AgOlcuTuru.YatayAci;
                double computed = angular
                    ? AgAci.RadyandanCevir(model.Hesaplanan[row], project.AciBirimi)
                    : model.Hesaplanan[row];
                double residualDisplay = angular
                    ? AgAci.RadyandanCevir(residuals[row], project.AciBirimi)
                    : residuals[row];
                double adjustedRad = angular
                    ? AgAci.PozitifNormalize(
                        AgAci.RadyanaCevir(o.Deger, project.AciBirimi) + residuals[row])
                    : o.Deger + residuals[row];
                double adjusted = angular
                    ? AgAci.RadyandanCevir(adjustedRad, project.AciBirimi)
                    : adjustedRad;

                // E.g. threshold 3, sigma 0.002 and redundancy 0.25 give 3·0.002/0.5 = 0.012, in
                // the observation's own unit. Redundancy at or below 1e-12 is reported as
                // infinity.
                double minimumDetectable = redundancy > 1e-12
                    ? firstEstimate * o.StandartSapma / Math.Sqrt(redundancy)
                    : double.PositiveInfinity;

                result.Olculer.Add(new AgOlcuSonucu
                {
                    Id = o.Id,
                    Tur = o.Tur,
                    Durulan = o.Durulan,
                    Bakilan = o.Bakilan,
                    GeriBakilan = o.GeriBakilan,
                    IleriBakilan = o.IleriBakilan,
                    OlculenDeger = o.Deger,
                    HesaplananDeger = computed,
                    DengeliDeger = adjusted,
                    Artik = residuals[row],
                    ArtikGosterimDegeri = residualDisplay,
                    StandartlastirilmisArtik = standardized,
                    Redundanz = redundancy,
                    MinimumBelirlenebilirHata = minimumDetectable,
                    Supheli = Math.Abs(standardized) >= firstEstimate,
                    DusukRedundanz = redundancy < project.Ayarlar.MinimumRedundanz,
                    Aktif = true,
                    Kaynak = o.Kaynak,
                    Not = o.Not
                });
            }

            // Inactive observations are listed only for reference, without computed, adjusted or
            // statistical values.
            if (project.Ayarlar.PasifOlculeriSonuctaGoster)
            {
                foreach (AgOlcusu o in project.Olculer.Where(x => x != null && !x.Aktif))
                {
                    result.Olculer.Add(new AgOlcuSonucu
                    {
                        Id = o.Id,
                        Tur = o.Tur,
                        Durulan = o.Durulan,
                        Bakilan = o.Bakilan,
                        GeriBakilan = o.GeriBakilan,
                        IleriBakilan = o.IleriBakilan,
                        OlculenDeger = o.Deger,
                        Aktif = false,
                        Kaynak = o.Kaynak,
                        Not = o.Not
                    });
                }
            }
        }

        /// <summary>
        /// Compares each active non-free point's coordinates in project with its free pre-scan
        /// position and warns above 0.01 m; for weighted points the limit rises to three times the
        /// combined sigma when that is larger, e.g. sigmas 0.01 and 0.01 give 0.042 m.
        /// </summary>
        private static void SerbestZorlamaliKarsilastir(
            AgDengelemeProjesi project,
            AgDengelemeSonucu freeResult,
            AgDengelemeSonucu constrainedResult)
        {
            Dictionary<string, AgNoktaSonucu> freePoints = freeResult.Noktalar.ToDictionary(
                x => x.Ad, x => x, StringComparer.OrdinalIgnoreCase);
            foreach (AgNoktasi p in project.Noktalar.Where(x =>
                x != null && x.Aktif && x.Durum != AgNoktaDurumu.Serbest))
            {
                AgNoktaSonucu free;
                if (!freePoints.TryGetValue(p.Ad, out free)) continue;
                double dx = p.X - free.DengeliX;
                double dy = p.Y - free.DengeliY;
                double difference = Math.Sqrt(dx * dx + dy * dy);
                double tolerance = 0.01;
                if (p.Durum == AgNoktaDurumu.Agirlikli)
                {
                    tolerance = Math.Max(tolerance,
                        3.0 * Math.Sqrt(p.SigmaXMetre * p.SigmaXMetre + p.SigmaYMetre * p.SigmaYMetre));
                }
                if (difference > tolerance)
                {
                    constrainedResult.Mesajlar.Add(new AgDogrulamaMesaji
                    {
                        Seviye = AgMesajSeviyesi.Uyari,
                        Kod = "KONTROL_NOKTASI_GERILMESI",
                        IlgiliNokta = p.Ad,
                        Mesaj = p.Ad + " kontrol noktası serbest çözümden " +
                            difference.ToString("0.000") + " m farklıdır. Sabitlik durumu ve koordinat kaynağı incelenmelidir."
                    });
                }
            }
        }

        /// <summary>
        /// Both free modes take the free-datum path: every point solved, no coordinate
        /// pseudo-observations and a positive defect.
        /// </summary>
        private static bool SerbestModMu(AgDengelemeModu mode)
        {
            return mode == AgDengelemeModu.SerbestTumIzMinimum ||
                mode == AgDengelemeModu.SerbestKismiIzMinimum;
        }
    }
}
