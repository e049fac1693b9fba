// Stand-in for Civil 3D's alignment superelevation: critical stations, each holding the cross slopes of the lanes
// and shoulders; slopes between critical stations are interpolated linearly.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Civil.DatabaseServices
{
    public enum SuperelevationCrossSegmentType
    {
        LeftOutShoulderCrossSlope = 0, LeftOutLaneCrossSlope = 1, RightInShoulderCrossSlope = 4, RightInLaneCrossSlope = 5, RightOutLaneCrossSlope = 6, LeftOutShoulder = 0, LeftOutLane = 1, LeftInLane = 2, LeftInShoulder = 3,
        RightInShoulder = 4, RightInLane = 5, RightOutLane = 6, RightOutShoulder = 7,
        LeftShoulder = LeftOutShoulder, RightShoulder = RightOutShoulder,
        LeftOutsideShoulder = LeftOutShoulder, RightOutsideShoulder = RightOutShoulder,
        Median = 8, RightShoulderMedian = 9
    }

    public class SuperelevationCriticalStation
    {
        private readonly Dictionary<SuperelevationCrossSegmentType, double> _slopes = new Dictionary<SuperelevationCrossSegmentType, double>();
        internal SuperelevationCriticalStation(double station) { Station = station; }
        public double Station { get; set; }
        public double GetSlope(SuperelevationCrossSegmentType segment) => _slopes.TryGetValue(segment, out var v) ? v : 0;
        public void SetSlope(SuperelevationCrossSegmentType segment, double slope) => _slopes[segment] = slope;
    }

    public class SuperelevationCriticalStationCollection : IEnumerable<SuperelevationCriticalStation>
    {
        private readonly List<SuperelevationCriticalStation> _items = new List<SuperelevationCriticalStation>();
        public int Count => _items.Count;
        public SuperelevationCriticalStation this[int index] => _items.OrderBy(s => s.Station).ElementAt(index);
        public SuperelevationCriticalStation Add(double station)
        {
            if (_items.Any(s => Math.Abs(s.Station - station) < 1e-6)) throw new ArgumentException("A critical station stands at " + station);
            var s = new SuperelevationCriticalStation(station);
            _items.Add(s);
            return s;
        }
        public void Remove(SuperelevationCriticalStation station) => _items.Remove(station);
        public void Clear() => _items.Clear();

        internal double SlopeAt(double station, SuperelevationCrossSegmentType segment)
        {
            var list = _items.OrderBy(s => s.Station).ToList();
            if (list.Count == 0) return 0;
            if (station <= list[0].Station) return list[0].GetSlope(segment);
            for (int i = 1; i < list.Count; i++)
                if (station <= list[i].Station)
                {
                    var a = list[i - 1]; var b = list[i];
                    double t = (station - a.Station) / (b.Station - a.Station);
                    return a.GetSlope(segment) + (b.GetSlope(segment) - a.GetSlope(segment)) * t;
                }
            return list[list.Count - 1].GetSlope(segment);
        }

        public IEnumerator<SuperelevationCriticalStation> GetEnumerator() => _items.OrderBy(s => s.Station).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
