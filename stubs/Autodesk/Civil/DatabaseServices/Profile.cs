// Stand-in for Civil 3D's Profile: elevations at stations of its alignment, linear between the given points.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.Civil.DatabaseServices
{
    public class Profile : Entity
    {
        private readonly List<KeyValuePair<double, double>> _points = new List<KeyValuePair<double, double>>();

        public Profile() { }
        public Profile(string name, ObjectId alignmentId, IEnumerable<KeyValuePair<double, double>> stationElevations)
        {
            Name = name; AlignmentId = alignmentId;
            _points.AddRange(stationElevations.OrderBy(p => p.Key));
        }

        public string Name { get; set; }
        public ObjectId AlignmentId { get; private set; }
        public double StartingStation => _points[0].Key;
        public double EndingStation => _points[_points.Count - 1].Key;

        public double ElevationAt(double station)
        {
            if (_points.Count == 0 || station < StartingStation - 1e-6 || station > EndingStation + 1e-6)
                throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidInput, "eInvalidInput: station out of profile range");
            for (int i = 1; i < _points.Count; i++)
                if (station <= _points[i].Key || i == _points.Count - 1)
                {
                    var a = _points[i - 1]; var b = _points[i];
                    double span = b.Key - a.Key;
                    return span <= 0 ? b.Value : a.Value + (b.Value - a.Value) * (station - a.Key) / span;
                }
            return _points[0].Value;
        }
    }
}
