/*
 * Converts angles between grad, degree and radian, wraps them into a full-turn or signed half-turn
 * range, and computes the direction from one point to another.
 */
using System;

namespace _valmeTia.RasatModulu.AgDengeleme.Core
{
    internal static class AgAci
    {
        public const double IkiPi = Math.PI * 2d;

        public static double RadyanaCevir(double value, AgAciBirimi unit)
        {
            // A full turn is 400 grad or 360 degrees, so 100 grad gives π/2; any other unit value
            // passes through unchanged.
            if (unit == AgAciBirimi.Grad) return value * Math.PI / 200d;
            if (unit == AgAciBirimi.Derece) return value * Math.PI / 180d;
            return value;
        }

        public static double RadyandanCevir(double radians, AgAciBirimi unit)
        {
            if (unit == AgAciBirimi.Grad) return radians * 200d / Math.PI;
            if (unit == AgAciBirimi.Derece) return radians * 180d / Math.PI;
            return radians;
        }

        public static double PozitifNormalize(double radians)
        {
            while (radians < 0d) radians += IkiPi;
            while (radians >= IkiPi) radians -= IkiPi;
            return radians;
        }

        /// <summary>
        /// Wraps a difference into (-π, π]: for example 3π/2 becomes -π/2, and -π becomes π.
        /// </summary>
        public static double FarkNormalize(double radians)
        {
            while (radians <= -Math.PI) radians += IkiPi;
            while (radians > Math.PI) radians -= IkiPi;
            return radians;
        }

        public static double Azimut(double x1, double y1, double x2, double y2)
        {
            double dx = x2 - x1;
            double dy = y2 - y1;
            // The angle runs from +X toward +Y and is wrapped into [0, 2π), so (0,0) to (0,-1)
            // gives Atan2(-1,0) = -π/2, returned as 3π/2.
            return PozitifNormalize(Math.Atan2(dy, dx));
        }
    }
}
