/*
 * Dense solvers and quadratic forms for the network adjustment, plus chi-square quantiles for its
 * global test. Coz and Ters copy their input into an augmented matrix and share one Gauss-Jordan
 * routine, Eliminate, so the caller's arrays are left unchanged. KktMatrisi and KktSagTaraf border
 * a normal matrix with constraint columns and pad its right side with zeros, which gives a system
 * the same solver can take.
 */
using System;

namespace _valmeTia.RasatModulu.AgDengeleme.Core
{
    /// <summary>
    /// Dense linear algebra for the adjustment: solve, inverse, the bordered KKT system of a free
    /// network and the quadratic forms used by the statistics.
    /// </summary>
    internal static class AgLineerCebir
    {
        /// <summary>
        /// Relative pivot tolerance: when entries of the coefficient block reach 1e6, any pivot of
        /// 1e-8 or less is treated as zero.
        /// </summary>
        private const double SingularLimit = 1e-14;

        /// <summary>Solves A·x = b by Gaussian elimination with partial pivoting.</summary>
        public static double[] Coz(double[,] a, double[] b)
        {
            // n comes from b, so a must be at least n×n. An empty b returns an empty array without
            // an exception.
            int n = b.Length;
            double[,] m = new double[n, n + 1];
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < n; j++) m[i, j] = a[i, j];
                m[i, n] = b[i];
            }
            Eliminate(m, n, n + 1);
            double[] x = new double[n];
            for (int i = 0; i < n; i++) x[i] = m[i, n];
            return x;
        }

        /// <summary>Inverse by Gauss-Jordan elimination; a singular matrix throws.</summary>
        public static double[,] Ters(double[,] a)
        {
            int n = a.GetLength(0);
            // Augmenting with the identity means that once the left half has been reduced to the
            // identity, the right half holds the inverse.
            double[,] m = new double[n, 2 * n];
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < n; j++) m[i, j] = a[i, j];
                m[i, n + i] = 1.0;
            }
            Eliminate(m, n, 2 * n);
            double[,] inverse = new double[n, n];
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++) inverse[i, j] = m[i, n + j];
            return inverse;
        }

        /// <summary>Gauss-Jordan on the first n columns of an augmented matrix.</summary>
        private static void Eliminate(double[,] m, int n, int columns)
        {
            // Largest absolute entry, used to scale the singularity test; an all-zero block throws
            // at once, while n = 0 passes through untouched.
            double scale = 0.0;
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++) scale = Math.Max(scale, Math.Abs(m[i, j]));
            if (scale == 0.0 && n > 0) throw new InvalidOperationException("Normal denklem matrisi tekildir.");

            for (int col = 0; col < n; col++)
            {
                int pivot = col;
                for (int r = col + 1; r < n; r++)
                    if (Math.Abs(m[r, col]) > Math.Abs(m[pivot, col])) pivot = r;
                // The test is relative, so it rejects near-dependent columns rather than matrices
                // that merely use small units.
                if (Math.Abs(m[pivot, col]) <= SingularLimit * scale)
                    throw new InvalidOperationException("Normal denklem matrisi tekildir; ağın datumu veya geometrisi yetersiz.");
                if (pivot != col)
                {
                    for (int j = 0; j < columns; j++)
                    {
                        double t = m[col, j]; m[col, j] = m[pivot, j]; m[pivot, j] = t;
                    }
                }
                double p = m[col, col];
                for (int j = 0; j < columns; j++) m[col, j] /= p;
                // Rows above as well as below the pivot are cleared, which leaves the identity on
                // the left and the result in the augmented columns with no back substitution; rows
                // already zero in this column are skipped.
                for (int r = 0; r < n; r++)
                {
                    if (r == col) continue;
                    double f = m[r, col];
                    if (f == 0.0) continue;
                    for (int j = 0; j < columns; j++) m[r, j] -= f * m[col, j];
                }
            }
        }

        /// <summary>[N G; Gᵀ 0] for N (u×u) and the inner-constraint matrix G (u×d).</summary>
        public static double[,] KktMatrisi(double[,] n, double[,] g)
        {
            int u = n.GetLength(0);
            int d = g.GetLength(1);
            // A new array is zero-filled, so the lower-right d×d block needs no loop; u = 6 and d
            // = 3 give a 9×9 matrix with G in columns 6 to 8 and Gᵀ in rows 6 to 8.
            double[,] k = new double[u + d, u + d];
            for (int i = 0; i < u; i++)
            {
                for (int j = 0; j < u; j++) k[i, j] = n[i, j];
                for (int j = 0; j < d; j++)
                {
                    k[i, u + j] = g[i, j];
                    k[u + j, i] = g[i, j];
                }
            }
            return k;
        }

        /// <summary>The right side n followed by d zeros.</summary>
        public static double[] KktSagTaraf(double[] n, int defect)
        {
            double[] result = new double[n.Length + defect];
            Array.Copy(n, result, n.Length);
            return result;
        }

        public static double[,] SolUstBlok(double[,] m, int size)
        {
            double[,] result = new double[size, size];
            for (int i = 0; i < size; i++)
                for (int j = 0; j < size; j++) result[i, j] = m[i, j];
            return result;
        }

        /// <summary>vᵀPv with P given as its diagonal.</summary>
        public static double KareselForm(double[] v, double[] pDiagonal)
        {
            // Example: v = {2, 1} with P = {1, 4} gives 4 + 4 = 8; pDiagonal must be at least as
            // long as v.
            double sum = 0.0;
            for (int i = 0; i < v.Length; i++) sum += v[i] * pDiagonal[i] * v[i];
            return sum;
        }

        /// <summary>a·Q·aᵀ for row a of A.</summary>
        public static double SatirKareselForm(double[,] a, int row, double[,] q)
        {
            // The width comes from q. Zero entries of the row are skipped in both loops, which
            // saves work on sparse rows without changing the sum.
            int u = q.GetLength(0);
            double sum = 0.0;
            for (int i = 0; i < u; i++)
            {
                double ai = a[row, i];
                if (ai == 0.0) continue;
                for (int j = 0; j < u; j++)
                {
                    double aj = a[row, j];
                    if (aj != 0.0) sum += ai * q[i, j] * aj;
                }
            }
            return sum;
        }
    }

    /// <summary>Chi-square quantiles for the global model test.</summary>
    internal static class AgIstatistik
    {
        /// <summary>The x with P(χ²(dof) ≤ x) = p, by bisection on the regularised gamma function.</summary>
        public static double KiKareQuantile(double p, int dof)
        {
            // Degenerate inputs return at once: no degrees of freedom or p ≤ 0 give 0, and p ≥ 1
            // gives +∞.
            if (dof <= 0 || p <= 0.0) return 0.0;
            if (p >= 1.0) return double.PositiveInfinity;
            double low = 0.0;
            // The upper bracket starts at max(1, dof) and doubles until its distribution value
            // reaches p. Example: dof = 2 has F(x) = 1 − e^(−x/2); for p = 0.95, F(2) ≈ 0.632 and
            // F(4) ≈ 0.865 are too small, F(8) ≈ 0.982 ends the doubling, and bisection then
            // closes on about 5.99.
            double high = Math.Max(1.0, dof);
            while (KiKareDagilim(high, dof) < p) high *= 2.0;
            // Bisection keeps F(low) < p ≤ F(high). It stops after 200 halvings or once the
            // interval is within 1e-12 of max(1, high), and then returns the midpoint.
            for (int i = 0; i < 200; i++)
            {
                double mid = 0.5 * (low + high);
                if (KiKareDagilim(mid, dof) < p) low = mid; else high = mid;
                if (high - low <= 1e-12 * Math.Max(1.0, high)) break;
            }
            return 0.5 * (low + high);
        }

        private static double KiKareDagilim(double x, int dof)
        {
            return AltGamma(dof / 2.0, x / 2.0);
        }

        /// <summary>Regularised lower incomplete gamma P(a, x) (series, or continued fraction for large x).</summary>
        private static double AltGamma(double a, double x)
        {
            // Non-positive x gives 0. The shared prefix xᵃe⁻ˣ/Γ(a) is kept as a logarithm so that
            // large a or x cannot overflow before it is applied.
            if (x <= 0.0) return 0.0;
            double lnPrefix = a * Math.Log(x) - x - LnGamma(a);
            // Below a + 1 the power series is used: each term is the previous one times x/(a + n),
            // and the loop ends once a term falls below 1e-16 of the sum.
            if (x < a + 1.0)
            {
                double term = 1.0 / a, sum = term;
                for (int n = 1; n < 1000; n++)
                {
                    term *= x / (a + n);
                    sum += term;
                    if (Math.Abs(term) < Math.Abs(sum) * 1e-16) break;
                }
                return sum * Math.Exp(lnPrefix);
            }
            // Otherwise the upper gamma Q comes from a continued fraction and 1 − Q is returned.
            // Whenever d or c would become zero, they are replaced by 1e-300 so the next division
            // stays finite.
            double b = x + 1.0 - a, c = 1.0 / 1e-300, d = 1.0 / b, h = d;
            for (int i = 1; i < 1000; i++)
            {
                double an = -i * (i - a);
                b += 2.0;
                d = an * d + b; if (Math.Abs(d) < 1e-300) d = 1e-300;
                c = b + an / c; if (Math.Abs(c) < 1e-300) c = 1e-300;
                d = 1.0 / d;
                double delta = d * c;
                h *= delta;
                if (Math.Abs(delta - 1.0) < 1e-16) break;
            }
            return 1.0 - Math.Exp(lnPrefix) * h;
        }

        private static double LnGamma(double x)
        {
            double[] g = { 76.18009172947146, -86.50532032941677, 24.01409824083091, -1.231739572450155, 0.1208650973866179e-2, -0.5395239384953e-5 };
            double y = x, tmp = x + 5.5;
            tmp -= (x + 0.5) * Math.Log(tmp);
            double ser = 1.000000000190015;
            for (int j = 0; j < 6; j++) ser += g[j] / ++y;
            return -tmp + Math.Log(2.5066282746310005 * ser / x);
        }
    }
}
