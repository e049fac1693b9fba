/*
 * Builds 3D points over a closed 2D boundary: the boundary vertices plus a square grid clipped to
 * the polygon. Each point is lifted by a tilted plane, a sum of randomly placed landform shapes
 * and a value noise. SanalAraziSinir checks the polygon and precomputes its area and bounding box;
 * EtkinAralik uses these to pick the grid spacing, and Uret uses them to place features and grid
 * points. Uret draws every feature from one seeded Random before any elevation is computed, then
 * evaluates each point against every feature through Katki. Progress goes to an optional callback,
 * from 5 up to 100.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace _valmeTia
{
    /// <summary>The closed boundary a virtual terrain is generated in.</summary>
    internal sealed class SanalAraziSinir
    {
        public SanalAraziSinir(IList<Point2d> noktalar)
        {
            if (noktalar == null || noktalar.Count < 3) throw new ArgumentException("Sınır en az 3 noktadan oluşmalıdır.");
            Noktalar = new List<Point2d>(noktalar);
            // A closing point equal to the first is dropped so the last edge is not counted twice.
            // With exactly three points nothing is dropped, so A, B, A keeps zero area and throws
            // below.
            if (Noktalar.Count > 3 && Noktalar[0].IsEqualTo(Noktalar[Noktalar.Count - 1])) Noktalar.RemoveAt(Noktalar.Count - 1);
            double a = 0, minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            for (int i = 0; i < Noktalar.Count; i++)
            {
                Point2d p = Noktalar[i], q = Noktalar[(i + 1) % Noktalar.Count];
                // Shoelace sum. Taking the absolute value below makes the area independent of
                // winding direction.
                a += p.X * q.Y - q.X * p.Y;
                minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y); maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y);
            }
            Alan = Math.Abs(a / 2);
            MinX = minX; MinY = minY; Genislik = maxX - minX; Yukseklik = maxY - minY;
            if (Alan <= 0) throw new ArgumentException("Sınırın alanı sıfır.");
        }

        public List<Point2d> Noktalar { get; }
        public double Alan { get; }
        public double Genislik { get; }
        public double Yukseklik { get; }
        internal double MinX { get; }
        internal double MinY { get; }

        internal bool Icinde(double x, double y)
        {
            bool r = false;
            // Even-odd ray test: each edge whose endpoints lie on opposite sides of y and whose
            // crossing lies right of x flips the result. The straddle test guarantees the two Y
            // values differ, so the division is never by zero.
            for (int i = 0, j = Noktalar.Count - 1; i < Noktalar.Count; j = i++)
                if ((Noktalar[i].Y > y) != (Noktalar[j].Y > y) && x < (Noktalar[j].X - Noktalar[i].X) * (y - Noktalar[i].Y) / (Noktalar[j].Y - Noktalar[i].Y) + Noktalar[i].X) r = !r;
            return r;
        }
    }

    internal sealed class SanalAraziAyarlar
    {
        public SanalAraziTuru AraziTuru { get; set; }
        public double TabanKotu { get; set; }
        public double Rolyef { get; set; }
        /// <summary>
        /// Slopes are percentages: 2 means z rises 0.02 per drawing unit along X, measured from the
        /// left edge of the bounding box.
        /// </summary>
        public double XEgimiYuzde { get; set; }
        public double YEgimiYuzde { get; set; }
        public double PuruzlulukYuzde { get; set; }
        public int AnaSekilSayisi { get; set; }
        public double DereDerinligi { get; set; }
        public double DereGenisligi { get; set; }
        public double DuzlukYuzde { get; set; }
        public double TepelikYuzde { get; set; }
        public double CukurlukYuzde { get; set; }
        public double VadiYuzde { get; set; }
        public double PlatoYuzde { get; set; }
        public double DereYuzde { get; set; }
        public int Seed { get; set; }
        public double ReferansNoktaAraligi { get; set; }
        public double NoktaYogunluguYuzde { get; set; }
        /// <summary>
        /// Zero or less disables the point cap in EtkinAralik.
        /// </summary>
        public int AzamiNoktaSayisi { get; set; }
    }

    internal sealed class SanalAraziSonuc
    {
        public Point3dCollection Noktalar { get; } = new Point3dCollection();
        /// <summary>
        /// Uret starts these at double.MaxValue and double.MinValue; the boundary vertices are
        /// always evaluated, so real values replace them.
        /// </summary>
        public double MinKot { get; set; }
        public double MaxKot { get; set; }
        public double EtkinNoktaAraligi { get; set; }
    }

    /// <summary>
    /// Generates a terrain inside a boundary: a plane (base elevation and x/y slopes) plus landforms placed by the
    /// seed (hills, pits, valleys, plateaus, streams, in the composition's shares of the feature count, scaled by
    /// the relief) and a roughness noise. The same boundary, settings and seed give the same points.
    /// </summary>
    internal static class SanalAraziMotoru
    {
        private enum Sekil { Tepe, Cukur, Vadi, Plato, Dere }

        private sealed class Ozellik
        {
            public Sekil Tur;
            /// <summary>
            /// For hills, pits and plateaus, X and Y are the center. For valleys and streams, the
            /// segment from X, Y to X2, Y2 is the axis.
            /// </summary>
            public double X, Y, X2, Y2, Yaricap, Genlik;
        }

        /// <summary>The point spacing used: the reference spacing made denser or sparser by the density, widened when the
        /// point limit would be passed.</summary>
        private static double EtkinAralik(SanalAraziSinir sinir, SanalAraziAyarlar a)
        {
            // Point count grows with density, so the spacing shrinks by its square root: a
            // reference of 10 at 400 % gives 10 / 2 = 5. The reference is floored at 0.01 and the
            // density at 1 %.
            double s = Math.Max(0.01, a.ReferansNoktaAraligi) / Math.Sqrt(Math.Max(1, a.NoktaYogunluguYuzde) / 100.0);
            // If the cap would be passed, the spacing is widened to meet it exactly: area 10000
            // with s = 5 gives 400 points, and a cap of 100 makes s = 10.
            if (a.AzamiNoktaSayisi > 0 && sinir.Alan / (s * s) > a.AzamiNoktaSayisi) s = Math.Sqrt(sinir.Alan / a.AzamiNoktaSayisi);
            return s;
        }

        public static int TahminiNoktaSayisi(SanalAraziSinir sinir, SanalAraziAyarlar ayarlar)
        {
            if (sinir == null || ayarlar == null) return 0;
            double s = EtkinAralik(sinir, ayarlar);
            // Grid points expected inside the area, plus the boundary vertices that Uret always
            // keeps; the total is clamped to int.
            long n = (long)Math.Round(sinir.Alan / (s * s)) + sinir.Noktalar.Count;
            return (int)Math.Min(int.MaxValue, n);
        }

        public static SanalAraziSonuc Uret(SanalAraziSinir sinir, SanalAraziAyarlar a, Action<int, string> ilerleme)
        {
            if (sinir == null) throw new ArgumentNullException(nameof(sinir));
            if (a == null) throw new ArgumentNullException(nameof(a));
            var rnd = new Random(a.Seed);
            double s = EtkinAralik(sinir, a);
            double boyut = Math.Max(sinir.Genislik, sinir.Yukseklik);
            ilerleme?.Invoke(5, "Arazi şekilleri yerleştiriliyor...");

            var ozellikler = new List<Ozellik>();
            int toplam = Math.Max(0, a.AnaSekilSayisi);
            // Order must match the Sekil enum, since index k is cast to the shape.
            var paylar = new[] { a.TepelikYuzde, a.CukurlukYuzde, a.VadiYuzde, a.PlatoYuzde, a.DereYuzde };
            for (int k = 0; k < paylar.Length; k++)
            {
                // Each share is rounded on its own with round-half-to-even, so the total can
                // differ from AnaSekilSayisi. For example, 10 features at 25 % for four kinds
                // gives round(2.5) = 2 each, 8 in all.
                int adet = (int)Math.Round(toplam * Math.Max(0, paylar[k]) / 100.0);
                for (int i = 0; i < adet; i++)
                {
                    var o = new Ozellik { Tur = (Sekil)k };
                    o.X = sinir.MinX + rnd.NextDouble() * sinir.Genislik;
                    o.Y = sinir.MinY + rnd.NextDouble() * sinir.Yukseklik;
                    // The direction lies in 0..π, and the segment runs boyut each way from the
                    // drawn point, so valleys and streams span the whole bounding box.
                    double aci = rnd.NextDouble() * Math.PI;
                    o.X2 = o.X + Math.Cos(aci) * boyut; o.Y2 = o.Y + Math.Sin(aci) * boyut;
                    o.X -= Math.Cos(aci) * boyut; o.Y -= Math.Sin(aci) * boyut;
                    // Radius is between 8 % and 25 % of the larger box side; amplitude is between
                    // half and all of the relief.
                    o.Yaricap = boyut * (0.08 + 0.17 * rnd.NextDouble());
                    o.Genlik = a.Rolyef * (0.5 + 0.5 * rnd.NextDouble());
                    if (o.Tur == Sekil.Tepe || o.Tur == Sekil.Cukur || o.Tur == Sekil.Plato)
                    {
                        // Point shapes get a fresh center, independent of the segment. X2 and Y2
                        // stay set, but Katki does not read them for these kinds.
                        o.X = sinir.MinX + rnd.NextDouble() * sinir.Genislik;
                        o.Y = sinir.MinY + rnd.NextDouble() * sinir.Yukseklik;
                    }
                    ozellikler.Add(o);
                }
            }
            // The flat share damps every landform: 100 % flat leaves only the plane and the roughness.
            double sonum = 1.0 - Math.Max(0, Math.Min(100, a.DuzlukYuzde)) / 100.0 * 0.8;
            // Roughness amplitude is at most a tenth of the relief: relief 20 with 50 % roughness
            // gives ±1.
            double puruz = a.Rolyef * Math.Max(0, a.PuruzlulukYuzde) / 100.0 * 0.1;
            // Lattice values are shared by all points of this run, so each corner is hashed only
            // once.
            var gurultu = new Dictionary<long, double>();

            // Boundary vertices come first, so the result always contains the outline.
            var noktalar = new List<Point2d>(sinir.Noktalar);
            // The inclusive loops to nx and ny reach the far edge of the box, and Icinde drops
            // grid points outside the polygon.
            int nx = (int)Math.Ceiling(sinir.Genislik / s), ny = (int)Math.Ceiling(sinir.Yukseklik / s);
            for (int j = 0; j <= ny; j++)
                for (int i = 0; i <= nx; i++)
                {
                    double x = sinir.MinX + i * s, y = sinir.MinY + j * s;
                    if (sinir.Icinde(x, y)) noktalar.Add(new Point2d(x, y));
                }

            var sonuc = new SanalAraziSonuc { EtkinNoktaAraligi = s, MinKot = double.MaxValue, MaxKot = double.MinValue };
            for (int n = 0; n < noktalar.Count; n++)
            {
                // Reported every 2000 points and mapped to 10..95: point 5000 of 10000 gives 10 +
                // 42 = 52.
                if (n % 2000 == 0) ilerleme?.Invoke(10 + (int)(85L * n / Math.Max(1, noktalar.Count)), "Kotlar hesaplanıyor... " + n + "/" + noktalar.Count);
                Point2d p = noktalar[n];
                // The plane is measured from the lower-left box corner, so TabanKotu is the
                // plane's height there.
                double z = a.TabanKotu + (p.X - sinir.MinX) * a.XEgimiYuzde / 100.0 + (p.Y - sinir.MinY) * a.YEgimiYuzde / 100.0;
                // Every feature contributes at every point, so the cost grows with points times
                // features.
                foreach (var o in ozellikler) z += sonum * Katki(o, p, a);
                // Noise cells are three spacings wide; the 1e-6 floor avoids division by zero.
                z += puruz * Gurultu(gurultu, a.Seed, p.X / Math.Max(s * 3, 1e-6), p.Y / Math.Max(s * 3, 1e-6));
                sonuc.Noktalar.Add(new Point3d(p.X, p.Y, z));
                sonuc.MinKot = Math.Min(sonuc.MinKot, z);
                sonuc.MaxKot = Math.Max(sonuc.MaxKot, z);
            }
            ilerleme?.Invoke(100, "Sanal arazi noktaları hazır: " + noktalar.Count);
            return sonuc;
        }

        private static double Katki(Ozellik o, Point2d p, SanalAraziAyarlar a)
        {
            switch (o.Tur)
            {
                // Gaussian bump with the radius as standard deviation; a pit is the same bump
                // negated.
                case Sekil.Tepe: return o.Genlik * Math.Exp(-Kare(Uzaklik(o.X, o.Y, p)) / (2 * Kare(o.Yaricap)));
                case Sekil.Cukur: return -o.Genlik * Math.Exp(-Kare(Uzaklik(o.X, o.Y, p)) / (2 * Kare(o.Yaricap)));
                case Sekil.Plato:
                    // Scaling by 1.5 and capping at 1 gives a flat top where the Gaussian is at
                    // least 2/3, within about 0.9 of the radius from the center, with falloff
                    // outside.
                    double h = 1.5 * Math.Exp(-Kare(Uzaklik(o.X, o.Y, p)) / (2 * Kare(o.Yaricap)));
                    return o.Genlik * Math.Min(1.0, h);
                case Sekil.Vadi: return -o.Genlik * Math.Exp(-Kare(HatUzakligi(o, p)) / (2 * Kare(o.Yaricap)));
                // Streams ignore Genlik and the relief. Depth comes from DereDerinligi, and the
                // Gaussian width is half of DereGenisligi, which is floored at 0.1.
                default:
                    double w = Math.Max(0.1, a.DereGenisligi);
                    return -Math.Max(0, a.DereDerinligi) * Math.Exp(-Kare(HatUzakligi(o, p)) / (2 * Kare(w / 2)));
            }
        }

        private static double Kare(double v) => v * v;
        private static double Uzaklik(double x, double y, Point2d p) => Math.Sqrt(Kare(p.X - x) + Kare(p.Y - y));

        private static double HatUzakligi(Ozellik o, Point2d p)
        {
            double dx = o.X2 - o.X, dy = o.Y2 - o.Y, l2 = dx * dx + dy * dy;
            // The projection onto the segment is clamped to 0..1, so points past an end measure to
            // that end; a zero-length segment uses its start.
            double t = l2 <= 0 ? 0 : Math.Max(0, Math.Min(1, ((p.X - o.X) * dx + (p.Y - o.Y) * dy) / l2));
            return Uzaklik(o.X + dx * t, o.Y + dy * t, p);
        }

        /// <summary>Smooth value noise in -1..1 from hashed lattice values (bilinear, smoothstep).</summary>
        private static double Gurultu(Dictionary<long, double> cache, int seed, double x, double y)
        {
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            double fx = x - x0, fy = y - y0;
            // Smoothstep on the cell fractions makes the slope zero on lattice lines.
            fx = fx * fx * (3 - 2 * fx); fy = fy * fy * (3 - 2 * fy);
            double v00 = Kafes(cache, seed, x0, y0), v10 = Kafes(cache, seed, x0 + 1, y0), v01 = Kafes(cache, seed, x0, y0 + 1), v11 = Kafes(cache, seed, x0 + 1, y0 + 1);
            // Bilinear blend of the four corners. With corner values in -1..1 and weights summing
            // to 1, the result stays in that range.
            return (v00 * (1 - fx) + v10 * fx) * (1 - fy) + (v01 * (1 - fx) + v11 * fx) * fy;
        }

        private static double Kafes(Dictionary<long, double> cache, int seed, int x, int y)
        {
            // Puts x in the high 32 bits and y as unsigned in the low 32 bits, so each (x, y)
            // pair, negatives included, gets its own key.
            long key = ((long)x << 32) ^ (uint)y;
            double v;
            if (cache.TryGetValue(key, out v)) return v;
            unchecked
            {
                // Integer hash of the seed and coordinates with wraparound arithmetic; the same
                // inputs always give the same value.
                uint h = (uint)seed * 374761393u + (uint)x * 668265263u + (uint)y * 2246822519u;
                h = (h ^ (h >> 13)) * 1274126177u;
                h ^= h >> 16;
                // Maps 0..uint.MaxValue linearly onto -1..1.
                v = h / (double)uint.MaxValue * 2 - 1;
            }
            cache[key] = v;
            return v;
        }
    }
}
