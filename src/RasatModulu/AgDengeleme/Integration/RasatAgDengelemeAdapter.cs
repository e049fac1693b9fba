/*
 * Turns stored Rasat summaries into a network adjustment project. RasatAgAktarimAyarlari supplies
 * the a-priori standard deviations. ProjeOlustur walks the chosen sets, adds a direction and a
 * distance observation for each usable summary through NewObservation, and collects the station
 * and target names it meets. It then creates one point per name, taking coordinates from the
 * active control points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using _valmeTia.RasatModulu.AgDengeleme.Core;
using _valmeTia.RasatModulu.Models;

namespace _valmeTia.RasatModulu.AgDengeleme.Integration
{
    /// <summary>Weights of the observations taken over from Rasat summaries.</summary>
    public sealed class RasatAgAktarimAyarlari
    {
        public double DogrultuStandartSapmaGrad { get; set; }
        public double MesafeSabitHataMm { get; set; }
        public double MesafePpm { get; set; }
        public bool YalnizUygunOzetleriKullan { get; set; }

        /// <summary>
        /// Defaults are 0.0003 grad for directions and 1 mm plus 1.5 ppm for distances;
        /// YalnizUygunOzetleriKullan stays false, so every summary is used unless it is switched
        /// on.
        /// </summary>
        public RasatAgAktarimAyarlari()
        {
            DogrultuStandartSapmaGrad = 0.0003;
            MesafeSabitHataMm = 1.0;
            MesafePpm = 1.5;
        }
    }

    /// <summary>
    /// Builds a network from Rasat data: each summary of the chosen sets gives a direction
    /// (mean YA, grad) and a horizontal distance (final mean YM) from DN to BN; points take their
    /// coordinates from the control-point list (control = fixed, approximate = free). Points
    /// without coordinates get NaN for the approximate-coordinate service to fill.
    /// </summary>
    public sealed class RasatAgDengelemeAdapter
    {
        public AgDengelemeProjesi ProjeOlustur(RasatDatabase database, IList<int> setIds, RasatAgAktarimAyarlari ayarlar)
        {
            // A null database throws, while null settings fall back to the defaults.
            if (database == null) throw new ArgumentNullException(nameof(database));
            if (ayarlar == null) ayarlar = new RasatAgAktarimAyarlari();
            var project = new AgDengelemeProjesi { Ad = "Rasat Ağı", AciBirimi = AgAciBirimi.Grad };
            var names = new List<string>();

            // Duplicate set ids are processed once, and ids with no matching set are skipped.
            // Within a set, summaries are taken in PointId order.
            foreach (int setId in (setIds ?? new List<int>()).Distinct())
            {
                RasatSet set = (database.Sets ?? new List<RasatSet>()).FirstOrDefault(x => x != null && x.Id == setId);
                if (set == null) continue;
                IEnumerable<RasatSummary> summaries = (database.Summaries ?? new List<RasatSummary>())
                    .Where(x => x != null && x.SetId == setId && !string.IsNullOrWhiteSpace(x.DN) && !string.IsNullOrWhiteSpace(x.BN))
                    .OrderBy(x => x.PointId);
                foreach (RasatSummary summary in summaries)
                {
                    if (ayarlar.YalnizUygunOzetleriKullan && summary.Status != RasatStatus.Uygun) continue;
                    string station = summary.DN.Trim();
                    string target = summary.BN.Trim();
                    // The final mean distance is preferred, with the plain mean as the fallback.
                    double? distance = summary.NihaiOrtalamaYM ?? summary.OrtalamaYM;
                    if (summary.OrtalamaYA.HasValue)
                        project.Olculer.Add(NewObservation("D", AgOlcuTuru.Dogrultu, set, summary, station, target,
                            summary.OrtalamaYA.Value, ayarlar.DogrultuStandartSapmaGrad));
                    // Sigma = (constant mm + ppm·d/1000)/1000. If d is in metres, d = 500 gives (1
                    // + 0.75)/1000 = 0.00175, that is 1.75 mm. A zero or negative distance adds no
                    // observation.
                    if (distance.HasValue && distance.Value > 0)
                        project.Olculer.Add(NewObservation("M", AgOlcuTuru.YatayMesafe, set, summary, station, target,
                            distance.Value, (ayarlar.MesafeSabitHataMm + ayarlar.MesafePpm * distance.Value / 1000.0) / 1000.0));
                    // Each name is added once, ignoring case, so the spelling met first is the one
                    // kept.
                    if (summary.OrtalamaYA.HasValue || distance.HasValue)
                    {
                        if (!names.Contains(station, StringComparer.OrdinalIgnoreCase)) names.Add(station);
                        if (!names.Contains(target, StringComparer.OrdinalIgnoreCase)) names.Add(target);
                    }
                }
            }

            foreach (string name in names)
            {
                // The first active control point with the same trimmed name, ignoring case,
                // supplies X, Y and Z. Without one, X and Y stay NaN for the
                // approximate-coordinate service.
                RasatControlPoint control = (database.ControlPoints ?? new List<RasatControlPoint>())
                    .FirstOrDefault(x => x != null && x.IsActive && string.Equals((x.Name ?? "").Trim(), name, StringComparison.OrdinalIgnoreCase));
                var point = new AgNoktasi { Ad = name, X = double.NaN, Y = double.NaN, Kaynak = "Koordinatsız" };
                if (control != null)
                {
                    point.X = control.X;
                    point.Y = control.Y;
                    point.Z = control.Z;
                    // Approximate points stay free in the adjustment; any other kind is held fixed
                    // in X and Y.
                    bool approximate = control.PointKind == RasatCoordinatePointKind.Approximate;
                    point.Durum = approximate ? AgNoktaDurumu.Serbest : AgNoktaDurumu.XYSabit;
                    point.Kaynak = approximate ? "Yaklaşık Koordinat" : "Sabit Nokta";
                }
                project.Noktalar.Add(point);
            }
            return project;
        }

        private static AgOlcusu NewObservation(string prefix, AgOlcuTuru type, RasatSet set, RasatSummary summary,
            string station, string target, double value, double sigma)
        {
            // Ids join the prefix, the set id and the point id, so set 12, point 7 gives D12_7 for
            // the direction and M12_7 for the distance.
            return new AgOlcusu
            {
                Id = prefix + set.Id + "_" + summary.PointId,
                Tur = type,
                Durulan = station,
                Bakilan = target,
                Deger = value,
                StandartSapma = sigma,
                KaynakSetId = set.Id,
                KaynakPointId = summary.PointId,
                Kaynak = set.DisplayName,
                Not = summary.Status.ToString()
            };
        }
    }
}
