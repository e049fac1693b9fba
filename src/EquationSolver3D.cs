/*
 * Solves three linear equations in three unknowns, A·x + B·y + C·z = D, E·x + F·y + G·z = H and
 * K·x + L·y + M·z = N, using closed-form expressions, and returns the solution as a tuple. The
 * method works from its parameters only, and these hide the properties of the same names.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil;
using Autodesk.AutoCAD.Runtime;
using System.Windows.Forms;

namespace _valmeTia
{
    class EquationSolver3D
    {
        public double A { get; set; }
        public double B { get; set; }
        public double C { get; set; }
        public double D { get; set; }
        public double E { get; set; }
        public double F { get; set; }
        public double G { get; set; }
        public double H { get; set; }
        public double K { get; set; }
        public double L { get; set; }
        public double M { get; set; }
        public double N { get; set; }
        public (double X, double Y, double Z) Equation3DSolver(double A, double B, double C, double D, double E, double F, double G, double H, double K, double L, double M, double N)
        {
            // Each unknown comes from eliminating one variable between pairs of rows and then
            // solving the remaining 2×2 system by Cramer's rule. X's numerator and denominator
            // both carry a factor C, so a zero C makes X NaN. Those of Y and Z carry a factor A,
            // so a zero A makes them NaN, even when the system has a unique solution. A singular
            // system also gives NaN or infinity, not an exception.
            double X = ((B * M - L * C) * (D * G - H * C) - (D * M - N * C) * (B * G - F * C)) / ((A * G - E * C) * (B * M - C * L) - (B * G - F * C) * (M * A - K * C));
            double Y = ((C * K - M * A) * (D * E - A * H) - (C * E - A * G) * (D * K - N * A)) / ((B * E - A * F) * (C * K - M * A) - (C * E - A * G) * (B * K - L * A));
            double Z = ((B * E - A * F) * (D * K - N * A) - (B * K - L * A) * (D * E - A * H)) / ((B * E - A * F) * (C * K - M * A) - (B * K - L * A) * (C * E - A * G));
            return (X, Y, Z);
        }
    }
}
