/*
 * Computes a scale factor from an easting and a height, and defines a holder that carries a YM
 * scaling decision with its counts, policy and status texts.
 */
using System;
using _valmeTia.RasatModulu.Models;

namespace _valmeTia.RasatModulu.Services
{
    public static class RasatScaleFactorService
    {
        public const double FalseEasting = 500000.0;
        public const double EarthRadius = 6370000.0;

        /// <summary>
        /// Adds the squared offset from FalseEasting divided by a fixed constant, then subtracts z
        /// over EarthRadius. y 500000 and z 637 give 1 + 0 − 0.0001 = 0.9999.
        /// </summary>
        public static double Calculate(double y, double z)
        {
            double relativeY = y - FalseEasting;

            return 1.0
                + ((relativeY * relativeY) / 81153800000000.0)
                - (z / EarthRadius);
        }
    }

    public sealed class RasatYmScaleDecision
    {
        public double CalculatedScaleFactor { get; set; }
        public Nullable<double> FinalAverageYm { get; set; }
        public int ActiveCount { get; set; }
        public int UnscaledCount { get; set; }
        public int AlreadyScaledCount { get; set; }
        public int UnknownCount { get; set; }
        public RasatYmScalePolicy Policy { get; set; }
        public double ManualScaleFactor { get; set; }
        public string StatusText { get; set; }
        public string DetailText { get; set; }

        /// <summary>
        /// Both factors start at 1.0, so an unset decision leaves distances unchanged, and the
        /// texts start empty instead of null.
        /// </summary>
        public RasatYmScaleDecision()
        {
            CalculatedScaleFactor = 1.0;
            ManualScaleFactor = 1.0;
            Policy = RasatYmScalePolicy.SourceState;
            StatusText = "";
            DetailText = "";
        }
    }
}
