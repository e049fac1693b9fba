/*
 * Fills in missing plane coordinates of network points, writing them into the project's own point
 * objects. Tamamla scans the points that still lack X/Y. For each one it needs three things: a
 * direction to it from a station that already has coordinates, an orientation for that station
 * from Orientation, and a horizontal distance between the two measured either way. It stops after
 * a pass that solves nothing and reports the remaining points as unsolved.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace _valmeTia.RasatModulu.AgDengeleme.Core
{
    /// <summary>
    /// Fills the X/Y of points that have none (NaN) by polar stake-out: from a station with
    /// coordinates whose orientation is known from a direction to another known point, the
    /// direction and the distance to the unknown point give its coordinates. Repeats until no
    /// further point can be solved.
    /// </summary>
    public sealed class AgYaklasikKoordinatServisi
    {
        public AgYaklasikKoordinatSonucu Tamamla(AgDengelemeProjesi project)
        {
            var result = new AgYaklasikKoordinatSonucu();
            if (project == null) return result;
            List<AgNoktasi> points = (project.Noktalar ?? new List<AgNoktasi>()).Where(x => x != null && !string.IsNullOrWhiteSpace(x.Ad)).ToList();
            List<AgOlcusu> observations = (project.Olculer ?? new List<AgOlcusu>()).Where(x => x != null && x.Aktif).ToList();
            // A coordinate counts as known only when both X and Y are finite; NaN marks a point
            // still to be filled.
            Func<AgNoktasi, bool> known = p => !double.IsNaN(p.X) && !double.IsNaN(p.Y) && !double.IsInfinity(p.X) && !double.IsInfinity(p.Y);
            Func<string, AgNoktasi> find = name => points.FirstOrDefault(p => Same(p.Ad, name));

            result.BaslangictaKoordinatsizNoktaSayisi = points.Count(p => !known(p));
            // Each productive pass solves at least one point, so there is at most one pass more
            // than the starting number of unknown points. The filter is lazy, so a point solved
            // early in a pass can already act as a station later in the same pass.
            bool progress = true;
            while (progress)
            {
                progress = false;
                foreach (AgNoktasi unknown in points.Where(p => !known(p)))
                {
                    foreach (AgOlcusu direction in observations.Where(o => o.Tur == AgOlcuTuru.Dogrultu && Same(o.Bakilan, unknown.Ad)))
                    {
                        AgNoktasi station = find(direction.Durulan);
                        if (station == null || !known(station)) continue;
                        double? orientation = Orientation(project, observations, station, find, known);
                        AgOlcusu distance = observations.FirstOrDefault(o => o.Tur == AgOlcuTuru.YatayMesafe &&
                            ((Same(o.Durulan, station.Ad) && Same(o.Bakilan, unknown.Ad)) || (Same(o.Durulan, unknown.Ad) && Same(o.Bakilan, station.Ad))));
                        // The first direction whose station has an orientation and a positive
                        // distance wins, and the break moves on to the next unknown point.
                        if (!orientation.HasValue || distance == null || distance.Deger <= 0) continue;
                        double azimuth = orientation.Value + AgAci.RadyanaCevir(direction.Deger, project.AciBirimi);
                        // X pairs with the cosine and Y with the sine of the azimuth: azimuth 0
                        // with distance 100 raises X by 100 and leaves Y unchanged.
                        unknown.X = station.X + distance.Deger * Math.Cos(azimuth);
                        unknown.Y = station.Y + distance.Deger * Math.Sin(azimuth);
                        result.HesaplananNoktaSayisi++;
                        result.Mesajlar.Add(unknown.Ad + ": " + station.Ad + " noktasından doğrultu ve mesafe ile hesaplandı.");
                        progress = true;
                        break;
                    }
                }
            }

            foreach (AgNoktasi p in points.Where(p => !known(p)))
            {
                result.CozulemeyenNoktalar.Add(p.Ad);
                result.Mesajlar.Add(p.Ad + ": bilinen bir istasyondan doğrultu ve mesafe bulunamadı.");
            }
            // Reached only when no point was computed and none is left unsolved.
            if (result.Mesajlar.Count == 0) result.Mesajlar.Add("Tüm noktaların koordinatı var.");
            return result;
        }

        /// <summary>Mean orientation of a station from its directions to points with coordinates.</summary>
        private static double? Orientation(AgDengelemeProjesi project, List<AgOlcusu> observations, AgNoktasi station,
            Func<string, AgNoktasi> find, Func<AgNoktasi, bool> known)
        {
            // Offsets are averaged as unit vectors rather than as numbers, so angles on both sides
            // of the wrap-around average correctly: offsets just below 2π and just above 0 give
            // about 0, not π.
            double sumSin = 0, sumCos = 0;
            int count = 0;
            foreach (AgOlcusu o in observations.Where(o => o.Tur == AgOlcuTuru.Dogrultu && Same(o.Durulan, station.Ad)))
            {
                AgNoktasi target = find(o.Bakilan);
                if (target == null || !known(target) || target == station) continue;
                double offset = AgAci.Azimut(station.X, station.Y, target.X, target.Y) - AgAci.RadyanaCevir(o.Deger, project.AciBirimi);
                sumSin += Math.Sin(offset);
                sumCos += Math.Cos(offset);
                count++;
            }
            // There is no orientation when none of the station's directions reaches another point
            // with coordinates.
            if (count == 0) return null;
            return Math.Atan2(sumSin, sumCos);
        }

        private static bool Same(string a, string b)
        {
            // Names match after trimming and ignoring case, with null treated as empty.
            return string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
