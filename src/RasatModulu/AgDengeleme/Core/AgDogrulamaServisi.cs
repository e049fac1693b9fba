/*
 * Checks an adjustment project before a network adjustment and collects errors, warnings and info
 * messages into one AgDogrulamaSonucu. KontrolEt stops early on a missing project, missing points
 * or missing observations. Otherwise it keeps only non-null active items and builds a trimmed,
 * case-insensitive name-to-point map that the later checks share for lookups. The checks then run
 * in a fixed order on the shared result: names and coordinates, observation fields, connectivity,
 * direction set-ups, coincident approximate coordinates, datum and redundancy, and triangle
 * closures from AgUcgenKapanmaServisi. The checks add messages and none of them stops the others,
 * so one call reports every problem found.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace _valmeTia.RasatModulu.AgDengeleme.Core
{
    public sealed class AgDogrulamaServisi
    {
        public AgDogrulamaSonucu KontrolEt(AgDengelemeProjesi proje)
        {
            var sonuc = new AgDogrulamaSonucu();

            if (proje == null) {
                sonuc.Ekle(AgMesajSeviyesi.Hata, "PROJE_YOK", "Dengelenecek ağ projesi bulunamadı.");
                return sonuc;
            }

            if (proje.Noktalar == null || proje.Noktalar.Count == 0) {
                sonuc.Ekle(AgMesajSeviyesi.Hata, "NOKTA_YOK", "Ağda hiç nokta bulunmuyor.");
                return sonuc;
            }

            if (proje.Olculer == null || proje.Olculer.Count == 0) {
                sonuc.Ekle(AgMesajSeviyesi.Hata, "OLCU_YOK", "Ağda hiç ölçü bulunmuyor.");
                return sonuc;
            }

            // Null and inactive items are dropped here, so every later check sees only active
            // data; an observation that names an inactive point is then reported as referring to a
            // missing point.
            var noktalar = proje.Noktalar.Where(x => x != null && x.Aktif).ToList();
            var olculer = proje.Olculer.Where(x => x != null && x.Aktif).ToList();

            KontrolNoktaAdlari(noktalar, sonuc);
            // When names repeat, the map keeps the first point of each trimmed, case-insensitive
            // group; KontrolNoktaAdlari reports the duplicate itself.
            var noktaMap = noktalar
                .Where(x => !string.IsNullOrWhiteSpace(x.Ad))
                .GroupBy(x => x.Ad.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(x => x.Key, x => x.First(), StringComparer.OrdinalIgnoreCase);

            KontrolOlculer(proje, olculer, noktaMap, sonuc);
            KontrolBaglanti(noktalar, olculer, noktaMap, sonuc);
            KontrolDogrultuKurulumlari(olculer, sonuc);
            KontrolYaklasikKoordinatlar(noktalar, olculer, noktaMap, sonuc);
            KontrolDatumVeFazlaOlcu(proje, noktalar, olculer, sonuc);
            KontrolUcgenKapanmalari(proje, sonuc);

            // The closing info message is added only when the result reports neither an error nor
            // a warning, so info messages from earlier checks do not block it.
            if (!sonuc.HataVar && !sonuc.UyariVar)
                sonuc.Ekle(AgMesajSeviyesi.Bilgi, "AG_UYGUN", "Ağ yapısı dengeleme için temel kontrollerden geçti.");

            return sonuc;
        }

        private static void KontrolUcgenKapanmalari(AgDengelemeProjesi project, AgDogrulamaSonucu result)
        {
            var checks = new AgUcgenKapanmaServisi().KontrolEt(project);
            result.UcgenKapanmalari.AddRange(checks);

            if (checks.Count == 0) {
                result.Ekle(AgMesajSeviyesi.Bilgi, "UCGEN_KAPANMA_YOK",
                    "Tam açısal kapanma veya üç kenarlı temel kontrol yapılabilecek üçgen bulunamadı.");
                return;
            }

            // Statuses are matched as exact text, ignoring case; any other status falls into kismi
            // as the remainder. Example: 5 checks with 1 "Uygun Değil", 1 "Şüpheli" and 2 "Uygun"
            // give kismi = 1 and the not-suitable warning.
            int uygunDegil = checks.Count(x => string.Equals(x.Durum, "Uygun Değil", StringComparison.OrdinalIgnoreCase));
            int supheli = checks.Count(x => string.Equals(x.Durum, "Şüpheli", StringComparison.OrdinalIgnoreCase));
            int uygun = checks.Count(x => string.Equals(x.Durum, "Uygun", StringComparison.OrdinalIgnoreCase));
            int kismi = checks.Count - uygunDegil - supheli - uygun;

            // Closure results become at most warnings, never errors, so this check alone cannot
            // put an error into the result.
            if (uygunDegil > 0) {
                result.Ekle(AgMesajSeviyesi.Uyari, "UCGEN_KAPANMA_UYGUN_DEGIL",
                    checks.Count.ToString() + " üçgen kontrol edildi; " + uygunDegil.ToString()
                    + " üçgen uygun değil, " + supheli.ToString()
                    + " üçgen şüpheli. Üçgen kapanmaları dengelemeyi otomatik olarak durdurmaz.");
            } else if (supheli > 0) {
                result.Ekle(AgMesajSeviyesi.Uyari, "UCGEN_KAPANMA_SUPHELI",
                    checks.Count.ToString() + " üçgen kontrol edildi; " + supheli.ToString()
                    + " üçgen inceleme eşiğini aşmış ancak tolerans içindedir.");
            } else {
                result.Ekle(AgMesajSeviyesi.Bilgi, "UCGEN_KAPANMA_UYGUN",
                    checks.Count.ToString() + " üçgen kontrol edildi; " + uygun.ToString()
                    + " tam kontrol uygun, " + kismi.ToString() + " kısmi kontrol.");
            }
        }

        /// <summary>
        /// Besides names, this rejects NaN or infinite approximate X and Y values and requires
        /// positive σX and σY for weighted points; a single point can collect several errors here.
        /// </summary>
        private static void KontrolNoktaAdlari(IList<AgNoktasi> points, AgDogrulamaSonucu result)
        {
            foreach (var point in points) {
                if (double.IsNaN(point.X) || double.IsInfinity(point.X) || double.IsNaN(point.Y) || double.IsInfinity(point.Y))
                    result.Ekle(AgMesajSeviyesi.Hata, "YAKLASIK_KOORDINAT_YOK", (string.IsNullOrWhiteSpace(point.Ad) ? "Adsız nokta" : point.Ad) + " için geçerli yaklaşık X-Y koordinatı bulunmuyor.", point.Ad);
                if (string.IsNullOrWhiteSpace(point.Ad))
                    result.Ekle(AgMesajSeviyesi.Hata, "BOS_NOKTA_ADI", "Nokta tablosunda adı boş bir satır var.");

                if (point.Durum == AgNoktaDurumu.Agirlikli) {
                    if (point.SigmaXMetre <= 0d || point.SigmaYMetre <= 0d)
                        result.Ekle(AgMesajSeviyesi.Hata, "AGIRLIKLI_NOKTA_SIGMA", point.Ad + " ağırlıklı kontrol noktasıdır; σX ve σY sıfırdan büyük olmalıdır.", point.Ad);
                }
            }

            // Duplicates are found after trimming and ignoring case, so "P1" and " p1 " clash;
            // each duplicated name gives one error, not one per copy.
            var groups = points
                .Where(x => !string.IsNullOrWhiteSpace(x.Ad))
                .GroupBy(x => x.Ad.Trim(), StringComparer.OrdinalIgnoreCase);

            foreach (var group in groups) {
                if (group.Count() > 1)
                    result.Ekle(AgMesajSeviyesi.Hata, "TEKRARLI_NOKTA", "Aynı nokta adı birden fazla kez kullanılmış: " + group.Key, group.Key);
            }
        }

        /// <summary>
        /// Checks each observation on its own: the id is present and unique, the standard deviation
        /// is positive and finite, the value is finite, and the point references match the type.
        /// Types other than Dogrultu, YatayMesafe and YatayAci get only the id, sigma and value
        /// checks.
        /// </summary>
        private static void KontrolOlculer(AgDengelemeProjesi project,
            IList<AgOlcusu> observations,
            IDictionary<string, AgNoktasi> pointMap,
            AgDogrulamaSonucu result)
        {
            var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var observation in observations) {
                // A blank id is only a warning. Ids are compared case-insensitively but untrimmed,
                // and every repeat after the first raises an error.
                if (string.IsNullOrWhiteSpace(observation.Id))
                    result.Ekle(AgMesajSeviyesi.Uyari, "OLCU_ID_YOK", "Bir ölçünün kimliği boş. Sonuç eşleştirmesinde yeni kimlik üretilecektir.", "", "");
                else if (!seenIds.Add(observation.Id))
                    result.Ekle(AgMesajSeviyesi.Hata, "TEKRARLI_OLCU_ID", "Aynı ölçü kimliği birden fazla kez kullanılmış: " + observation.Id, "", observation.Id);

                // A NaN fails the <= 0 test, so the explicit NaN and infinity tests are what
                // reject those values.
                if (observation.StandartSapma <= 0d || double.IsNaN(observation.StandartSapma) || double.IsInfinity(observation.StandartSapma))
                    result.Ekle(AgMesajSeviyesi.Hata, "OLCU_SIGMA", "Ölçü standart sapması sıfırdan büyük ve sonlu olmalıdır.", "", observation.Id);

                if (double.IsNaN(observation.Deger) || double.IsInfinity(observation.Deger))
                    result.Ekle(AgMesajSeviyesi.Hata, "OLCU_DEGERI", "Ölçü değeri sayısal ve sonlu olmalıdır.", "", observation.Id);

                // Directions and distances need a station and one target, and a distance must also
                // be positive; the same-point test compares raw names, ignoring case.
                if (observation.Tur == AgOlcuTuru.Dogrultu || observation.Tur == AgOlcuTuru.YatayMesafe) {
                    NoktaVarliginiKontrolEt(observation.Durulan, "Durulan", observation, pointMap, result);
                    NoktaVarliginiKontrolEt(observation.Bakilan, "Bakılan", observation, pointMap, result);
                    if (string.Equals(observation.Durulan, observation.Bakilan, StringComparison.OrdinalIgnoreCase))
                        result.Ekle(AgMesajSeviyesi.Hata, "AYNI_NOKTAYA_OLCU", "Durulan ve bakılan nokta aynı olamaz.", observation.Durulan, observation.Id);
                    if (observation.Tur == AgOlcuTuru.YatayMesafe && observation.Deger <= 0d)
                        result.Ekle(AgMesajSeviyesi.Hata, "MESAFE_POZITIF_DEGIL", "Yatay mesafe sıfırdan büyük olmalıdır.", observation.Durulan, observation.Id);
                } else if (observation.Tur == AgOlcuTuru.YatayAci) {
                    // An angle refers to a station plus back and fore targets, so all three must
                    // resolve and the two targets must differ.
                    NoktaVarliginiKontrolEt(observation.Durulan, "Durulan", observation, pointMap, result);
                    NoktaVarliginiKontrolEt(observation.GeriBakilan, "Geri bakılan", observation, pointMap, result);
                    NoktaVarliginiKontrolEt(observation.IleriBakilan, "İleri bakılan", observation, pointMap, result);
                    if (string.Equals(observation.GeriBakilan, observation.IleriBakilan, StringComparison.OrdinalIgnoreCase))
                        result.Ekle(AgMesajSeviyesi.Hata, "ACI_HEDEFLERI_AYNI", "Yatay açının geri ve ileri bakılan noktaları aynı olamaz.", observation.Durulan, observation.Id);
                }
            }
        }

        /// <summary>
        /// Separates a blank reference from one absent from the map; the lookup trims the name, and
        /// the map's case-insensitive comparer lets "a1" match a point named "A1".
        /// </summary>
        private static void NoktaVarliginiKontrolEt(string pointName, string role, AgOlcusu observation,
            IDictionary<string, AgNoktasi> pointMap, AgDogrulamaSonucu result)
        {
            if (string.IsNullOrWhiteSpace(pointName)) {
                result.Ekle(AgMesajSeviyesi.Hata, "OLCU_NOKTASI_BOS", role + " nokta adı boş.", "", observation.Id);
            } else if (!pointMap.ContainsKey(pointName.Trim())) {
                result.Ekle(AgMesajSeviyesi.Hata, "OLCU_NOKTASI_YOK", role + " nokta ağ tablosunda bulunamadı: " + pointName, pointName, observation.Id);
            }
        }

        /// <summary>
        /// Builds an undirected graph whose nodes are the trimmed names of active points and whose
        /// edges come from observations, then finds the connected parts with a breadth-first
        /// search. More than one part is an error that lists every part; a node with no neighbour
        /// is an error, and a node with one neighbour is a warning. An isolated point also forms
        /// its own part, so it raises both the split-network error and the no-connection error.
        /// </summary>
        private static void KontrolBaglanti(IList<AgNoktasi> points,
            IList<AgOlcusu> observations,
            IDictionary<string, AgNoktasi> pointMap,
            AgDogrulamaSonucu result)
        {
            var adjacency = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var point in points) {
                if (string.IsNullOrWhiteSpace(point.Ad)) continue;
                // Points that share a trimmed name collapse into one node, because the later entry
                // overwrites the earlier one.
                adjacency[point.Ad.Trim()] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }

            foreach (var observation in observations) {
                if (observation.Tur == AgOlcuTuru.Dogrultu || observation.Tur == AgOlcuTuru.YatayMesafe) {
                    KenarEkle(adjacency, observation.Durulan, observation.Bakilan);
                } else if (observation.Tur == AgOlcuTuru.YatayAci) {
                    KenarEkle(adjacency, observation.Durulan, observation.GeriBakilan);
                    KenarEkle(adjacency, observation.Durulan, observation.IleriBakilan);
                }
            }

            var components = new List<List<string>>();
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var start in adjacency.Keys) {
                if (visited.Contains(start)) continue;
                var component = new List<string>();
                var queue = new Queue<string>();
                queue.Enqueue(start);
                // Nodes are marked visited when enqueued rather than when dequeued, so each name
                // enters the queue once and lands in exactly one part.
                visited.Add(start);
                while (queue.Count > 0) {
                    var current = queue.Dequeue();
                    component.Add(current);
                    foreach (var next in adjacency[current]) {
                        if (visited.Add(next)) queue.Enqueue(next);
                    }
                }
                components.Add(component);
            }

            if (components.Count > 1) {
                var text = string.Join(" | ", components.Select(x => string.Join(", ", x.ToArray())).ToArray());
                result.Ekle(AgMesajSeviyesi.Hata, "BAGLANTISIZ_ALT_AG", "Ağ birbiriyle bağlantısız " + components.Count.ToString() + " parçadan oluşuyor: " + text);
            }

            // The count is of distinct neighbours, so ten observations between the same two points
            // still leave each point with one neighbour.
            foreach (var item in adjacency) {
                if (item.Value.Count == 0)
                    result.Ekle(AgMesajSeviyesi.Hata, "BAGLANTISIZ_NOKTA", item.Key + " noktasına bağlı aktif ölçü bulunmuyor.", item.Key);
                else if (item.Value.Count == 1)
                    result.Ekle(AgMesajSeviyesi.Uyari, "TEK_BAGLANTILI_NOKTA", item.Key + " yalnızca bir komşu noktaya bağlı. Nokta geometrisi zayıf olabilir.", item.Key);
            }
        }

        /// <summary>
        /// An edge is skipped if either end is blank or not in the graph, since KontrolOlculer
        /// already reports such references. Because neighbours are kept in sets, a repeated edge
        /// changes nothing.
        /// </summary>
        private static void KenarEkle(IDictionary<string, HashSet<string>> adjacency, string first, string second)
        {
            if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second)) return;
            first = first.Trim();
            second = second.Trim();
            if (!adjacency.ContainsKey(first) || !adjacency.ContainsKey(second)) return;
            adjacency[first].Add(second);
            adjacency[second].Add(first);
        }

        /// <summary>
        /// Groups direction observations by trimmed station name and counts the distinct trimmed
        /// targets at each station. Fewer than two targets gives a warning tied to the station's
        /// first observation, because that station's orientation unknown absorbs a single
        /// direction.
        /// </summary>
        private static void KontrolDogrultuKurulumlari(IList<AgOlcusu> observations, AgDogrulamaSonucu result)
        {
            var directionByStation = observations
                .Where(x => x.Tur == AgOlcuTuru.Dogrultu && !string.IsNullOrWhiteSpace(x.Durulan))
                .GroupBy(x => x.Durulan.Trim(), StringComparer.OrdinalIgnoreCase);

            foreach (var group in directionByStation) {
                int targetCount = group
                    .Where(x => !string.IsNullOrWhiteSpace(x.Bakilan))
                    .Select(x => x.Bakilan.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Count();

                if (targetCount < 2)
                    result.Ekle(AgMesajSeviyesi.Uyari, "TEK_DOGRULTULU_KURULUM", group.Key + " kurulumunda yalnız bir doğrultu var. Yöneltme bilinmeyeni bu ölçünün ağa açısal katkısını büyük ölçüde ortadan kaldırır.", group.Key, group.First().Id);
            }
        }

        /// <summary>
        /// Flags direction or distance observations whose two resolved points lie within 1e-6 of
        /// each other in approximate coordinates; unresolved references are skipped because
        /// KontrolOlculer reports them. A NaN coordinate makes the distance NaN, which fails the
        /// comparison, so such points are left to KontrolNoktaAdlari.
        /// </summary>
        private static void KontrolYaklasikKoordinatlar(IList<AgNoktasi> points, IList<AgOlcusu> observations,
            IDictionary<string, AgNoktasi> pointMap, AgDogrulamaSonucu result)
        {
            foreach (var observation in observations) {
                if (observation.Tur != AgOlcuTuru.Dogrultu && observation.Tur != AgOlcuTuru.YatayMesafe) continue;
                if (string.IsNullOrWhiteSpace(observation.Durulan) || string.IsNullOrWhiteSpace(observation.Bakilan)) continue;
                AgNoktasi a, b;
                if (!pointMap.TryGetValue(observation.Durulan.Trim(), out a) || !pointMap.TryGetValue(observation.Bakilan.Trim(), out b)) continue;
                double dx = b.X - a.X;
                double dy = b.Y - a.Y;
                double distance = Math.Sqrt(dx * dx + dy * dy);
                if (distance < 1e-6)
                    result.Ekle(AgMesajSeviyesi.Hata, "CAKISIK_YAKLASIK_KOORDINAT", a.Ad + " ve " + b.Ad + " yaklaşık koordinatları çakışıyor. Lineerleştirme yapılamaz.", a.Ad, observation.Id);
            }
        }

        /// <summary>
        /// Resolves the datum mode and checks that the chosen datum can be defined. It then
        /// estimates the degrees of freedom as equations minus unknown columns plus the
        /// free-network datum defect.
        /// </summary>
        private static void KontrolDatumVeFazlaOlcu(AgDengelemeProjesi project,
            IList<AgNoktasi> points,
            IList<AgOlcusu> observations,
            AgDogrulamaSonucu result)
        {
            var datumKind = project.Mod;
            // Smart mode becomes constrained if any point is not Serbest, otherwise free network
            // with full trace minimum.
            if (datumKind == AgDengelemeModu.Akilli)
                datumKind = points.Any(x => x.Durum != AgNoktaDurumu.Serbest)
                            ? AgDengelemeModu.Zorlamali
                            : AgDengelemeModu.SerbestTumIzMinimum;

            if (datumKind == AgDengelemeModu.Zorlamali) {
                var controls = points.Where(x => x.Durum != AgNoktaDurumu.Serbest).ToList();
                if (controls.Count == 0) {
                    result.Ekle(AgMesajSeviyesi.Hata, "ZORLAMALI_DATUM_YOK", "Zorlamalı çözüm seçildi ancak sabit veya ağırlıklı kontrol noktası yok.");
                } else {
                    // With no distance the scale is also free, so four datum parameters (two
                    // shifts, rotation and scale) must be fixed; once any distance is present,
                    // three remain.
                    int required = observations.Any(x => x.Tur == AgOlcuTuru.YatayMesafe) ? 3 : 4;
                    int rank = DatumKisitRutubesi(controls, required);
                    if (rank < required) {
                        result.Ekle(AgMesajSeviyesi.Hata, "ZORLAMALI_DATUM_YETERSIZ",
                            "Kontrol noktaları ağ datumunu tam tanımlamıyor. Mevcut datum rütbesi " + rank.ToString()
                            + ", gerekli rütbe " + required.ToString()
                            + ". Farklı konumda en az iki uygun sabit/ağırlıklı nokta kullanın.");
                    }
                }
            }

            if (datumKind == AgDengelemeModu.SerbestKismiIzMinimum) {
                int datumCount = points.Count(x => x.DatumNoktasi) + (project.DatumNoktaAdlari == null ? 0 : project.DatumNoktaAdlari.Count);
                if (datumCount < 2)
                    result.Ekle(AgMesajSeviyesi.Hata, "KISMI_DATUM_AZ", "Kısmi iz minimum çözümünde en az iki datum noktası seçilmelidir.");
            }

            bool minimalFreeNetwork = datumKind == AgDengelemeModu.SerbestTumIzMinimum || datumKind == AgDengelemeModu.SerbestKismiIzMinimum;
            int constrainedColumns = 0;

            // In the free modes every point adds two unknown columns. Otherwise each coordinate
            // not fixed by XYSabit, XSabit or YSabit adds one, so weighted and free points keep
            // both columns.
            foreach (var point in points) {
                if (minimalFreeNetwork) {
                    constrainedColumns += 2;
                } else {
                    if (point.Durum != AgNoktaDurumu.XYSabit && point.Durum != AgNoktaDurumu.XSabit) constrainedColumns++;
                    if (point.Durum != AgNoktaDurumu.XYSabit && point.Durum != AgNoktaDurumu.YSabit) constrainedColumns++;
                }
            }

            int orientationCount = observations
                .Where(x => x.Tur == AgOlcuTuru.Dogrultu && !string.IsNullOrWhiteSpace(x.Durulan))
                .Select(x => x.Durulan.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();
            // Each distinct station with direction observations adds one orientation unknown.
            constrainedColumns += orientationCount;

            int observationEquations = observations.Count;
            // A weighted point adds two pseudo-observations, one for X and one for Y, to match its
            // two unknown columns.
            observationEquations += points.Count(x => x.Durum == AgNoktaDurumu.Agirlikli) * 2;
            int freeNetworkDatum = 0;
            if (datumKind == AgDengelemeModu.SerbestTumIzMinimum || datumKind == AgDengelemeModu.SerbestKismiIzMinimum)
                freeNetworkDatum = observations.Any(x => x.Tur == AgOlcuTuru.YatayMesafe) ? 3 : 4;
            // Example: a free full-trace network with 4 points and 2 direction stations, observing
            // 6 directions and 4 distances, has 10 equations, 8 + 2 = 10 columns and a datum
            // defect of 3, so redundancy is 3 and no message is added. With two fewer directions
            // at the same stations, redundancy is 1 and a warning is added.
            int redundancy = observationEquations - constrainedColumns + freeNetworkDatum;

            if (redundancy <= 0)
                result.Ekle(AgMesajSeviyesi.Hata, "FAZLA_OLCU_YOK", "Ağda istatistiksel dengeleme için yeterli fazla ölçü yok. Tahmini serbestlik derecesi: " + redundancy.ToString());
            else if (redundancy < 3)
                result.Ekle(AgMesajSeviyesi.Uyari, "FAZLA_OLCU_AZ", "Ağın serbestlik derecesi çok düşük: " + redundancy.ToString() + ". Uyuşumsuz ölçü araştırması zayıf kalabilir.");
        }

        /// <summary>
        /// Measures how many datum parameters the control points fix, as the rank of a matrix with
        /// one row per fixed coordinate. The columns are X shift, Y shift, rotation and, when
        /// columnCount is 4, scale; coordinates are first reduced to the control centroid. Weighted
        /// points fix both coordinates. Example: XYSabit points at (0,0) and (10,0) give centroid
        /// (5,0) and rows [1,0,0,-5], [0,1,-5,0], [1,0,0,5] and [0,1,5,0], which have rank 4, while
        /// a single XYSabit point gives rank 2.
        /// </summary>
        private static int DatumKisitRutubesi(IList<AgNoktasi> controlPoints, int columnCount)
        {
            if (controlPoints == null || controlPoints.Count == 0) return 0;
            double centroidX = controlPoints.Average(x => x.X);
            double centroidY = controlPoints.Average(x => x.Y);
            var rows = new List<double[]>();
            foreach (var point in controlPoints) {
                double dx = point.X - centroidX;
                double dy = point.Y - centroidY;
                bool fixX = point.Durum == AgNoktaDurumu.XYSabit || point.Durum == AgNoktaDurumu.XSabit || point.Durum == AgNoktaDurumu.Agirlikli;
                bool fixY = point.Durum == AgNoktaDurumu.XYSabit || point.Durum == AgNoktaDurumu.YSabit || point.Durum == AgNoktaDurumu.Agirlikli;
                if (fixX) {
                    var row = new double[columnCount];
                    row[0] = 1d;
                    row[2] = -dy;
                    if (columnCount > 3) row[3] = dx;
                    rows.Add(row);
                }
                if (fixY) {
                    var row = new double[columnCount];
                    row[1] = 1d;
                    row[2] = dx;
                    if (columnCount > 3) row[3] = dy;
                    rows.Add(row);
                }
            }

            return MatrisRutubesi(rows, columnCount);
        }

        /// <summary>
        /// Finds the rank by Gaussian elimination with partial pivoting on a copy, so the input
        /// rows are not modified; each row must hold at least columnCount values.
        /// </summary>
        private static int MatrisRutubesi(IList<double[]> sourceRows, int columnCount)
        {
            if (sourceRows == null || sourceRows.Count == 0) return 0;
            var matrix = new double[sourceRows.Count, columnCount];
            double maxAbs = 0d;
            for (int i = 0; i < sourceRows.Count; i++) {
                for (int j = 0; j < columnCount; j++) {
                    matrix[i, j] = sourceRows[i][j];
                    maxAbs = Math.Max(maxAbs, Math.Abs(matrix[i, j]));
                }
            }
            // Values at or below this tolerance, scaled to the largest entry, count as zero, so
            // rows made nearly dependent by rounding do not raise the rank; the 1e-12 floor keeps
            // the threshold from shrinking with a tiny matrix.
            double tolerance = Math.Max(1e-12, maxAbs * 1e-10);
            int rank = 0;
            int row = 0;
            for (int col = 0; col < columnCount && row < sourceRows.Count; col++) {
                int pivot = row;
                double best = Math.Abs(matrix[row, col]);
                for (int r = row + 1; r < sourceRows.Count; r++) {
                    double value = Math.Abs(matrix[r, col]);
                    if (value > best) { best = value; pivot = r; }
                }
                // A column with no usable pivot is skipped without advancing the row, so the rank
                // equals the number of pivots found and never exceeds the smaller of the row and
                // column counts.
                if (best <= tolerance) continue;
                if (pivot != row) {
                    for (int c = col; c < columnCount; c++) {
                        double tmp = matrix[row, c];
                        matrix[row, c] = matrix[pivot, c];
                        matrix[pivot, c] = tmp;
                    }
                }
                double pivotValue = matrix[row, col];
                for (int r = row + 1; r < sourceRows.Count; r++) {
                    double factor = matrix[r, col] / pivotValue;
                    for (int c = col; c < columnCount; c++) matrix[r, c] -= factor * matrix[row, c];
                }
                rank++;
                row++;
            }
            return rank;
        }
    }
}
