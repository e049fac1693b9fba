// Stand-in for Civil 3D's BaselineRegionCollection: the regions of a baseline, by station.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices
{
    public class BaselineRegionCollection : List<BaselineRegion>
    {
        private readonly Baseline _baseline;
        internal BaselineRegionCollection(Baseline baseline) { _baseline = baseline; }

        public BaselineRegion Add(string name, ObjectId assemblyId, double startStation, double endStation)
        {
            if (endStation <= startStation) throw new ArgumentException("eInvalidInput: region end before start");
            var region = new BaselineRegion(_baseline, name, assemblyId, startStation, endStation);
            Add(region);
            Sort((a, b) => a.StartStation.CompareTo(b.StartStation));
            return region;
        }

        public void Remove(string name)
        {
            int index = FindIndex(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
            if (index < 0) throw new ArgumentException("eKeyNotFound: " + name);
            RemoveAt(index);
        }
    }
}
