/*
 * Provides elevation along a culvert as a function of distance from its start, in three ways: a
 * constant-grade line, a sampled Civil 3D profile with linear interpolation between samples, and a
 * wrapper that adds a fixed vertical offset to another source. CivilProfileGeometry samples and
 * searches the same way as CivilAlignmentAxisGeometry, so the same distances can be used for plan
 * and elevation.
 */
using System;
using System.Collections.Generic;
using Civil = Autodesk.Civil.DatabaseServices;

namespace _valmeTia.MenfezModulu.Geometry
{
    public sealed class SlopeProfileGeometry : ICulvertProfileGeometry
    {
        private readonly double _startElevation;
        private readonly double _slope;

        public SlopeProfileGeometry(double startElevation, double slopePercent)
        {
            _startElevation = startElevation;
            // The grade is given in percent; for example, 2 becomes 0.02, which is a rise of 0.2
            // over 10 units.
            _slope = slopePercent / 100.0;
        }

        /// <summary>
        /// No clamping is done, so distances below 0 or past the culvert length extrapolate the
        /// same grade.
        /// </summary>
        public double GetElevation(double distanceFromStart)
        {
            return _startElevation + (distanceFromStart * _slope);
        }
    }
    public sealed class CivilProfileGeometry : ICulvertProfileGeometry, ICulvertStationVaryingProfile
    {
        public double Length { get; private set; }
        public double AlignmentStartStation { get; private set; }
        private readonly List<double> _distances = new List<double>();
        private readonly List<double> _elevations = new List<double>();

        public CivilProfileGeometry(Civil.Profile profile, double alignmentStartStation, double length, double sampleStep = 0.25)
        {
            if (profile == null) throw new ArgumentNullException("profile");
            if (length <= 1e-9) throw new ArgumentException("Profil örnekleme boyu sıfırdan büyük olmalıdır.");
            // The profile must cover the whole station range, up to a 1e-7 tolerance; a partly
            // covered range is rejected instead of being clamped.
            if (alignmentStartStation < profile.StartingStation - 1e-7 || alignmentStartStation + length > profile.EndingStation + 1e-7)
            {
                throw new ArgumentException("Seçilen Civil Profile, menfezin başlangıç-bitiş kilometre aralığının tamamını kapsamıyor.");
            }
            AlignmentStartStation = alignmentStartStation;
            Length = length;
            double step = Math.Max(0.05, Math.Min(2.0, sampleStep));
            int count = Math.Max(1, (int)Math.Ceiling(length / step));
            for (int i = 0; i <= count; i++)
            {
                // As with the alignment samples, the last distance is forced to exactly the length
                // so that Ceiling cannot push past it.
                double d = i == count ? length : Math.Min(length, i * step);
                _distances.Add(d);
                // The profile is queried at the absolute alignment station, while the sample is
                // stored by distance relative to the culvert start.
                _elevations.Add(profile.ElevationAt(alignmentStartStation + d));
            }
        }

        public double GetElevation(double distanceFromStart)
        {
            double d = Math.Max(0.0, Math.Min(Length, distanceFromStart));
            int i = FindSegment(d);
            if (i >= _distances.Count - 1) return _elevations[_elevations.Count - 1];
            double d1 = _distances[i]; double d2 = _distances[i + 1];
            if (d2 - d1 <= 1e-12) return _elevations[i];
            // For example, elevations 100.0 and 100.5 at 1.0 and 1.25 give 100.2 at d = 1.1.
            double oran = (d - d1) / (d2 - d1);
            return _elevations[i] + (_elevations[i + 1] - _elevations[i]) * oran;
        }

        private int FindSegment(double d)
        {
            int lo = 0; int hi = _distances.Count - 1;
            // Returns the last sample index at or below d, within [0, Count-2].
            while (lo + 1 < hi) { int m = (lo + hi) / 2; if (_distances[m] <= d) lo = m; else hi = m; }
            return lo;
        }
    }

    public sealed class OffsetProfileGeometry : ICulvertProfileGeometry, ICulvertStationVaryingProfile
    {
        private readonly ICulvertProfileGeometry _source;
        private readonly double _offset;

        public OffsetProfileGeometry(ICulvertProfileGeometry source, double offset)
        {
            _source = source ?? throw new ArgumentNullException("source");
            _offset = offset;
        }

        public double GetElevation(double distanceFromStart)
        {
            // The same offset applies at every distance; for example, -0.3 lowers the whole source
            // line by 0.3.
            return _source.GetElevation(distanceFromStart) + _offset;
        }
    }
}
