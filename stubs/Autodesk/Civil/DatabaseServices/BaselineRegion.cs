// Stand-in for Civil 3D's BaselineRegion: a station range of a baseline where one assembly is applied. Its
// stations are the range ends, every FrequencyInterval and the stations added; Rebuild places the assembly's
// subassembly links at each of them (Civil's subassembly programs and targets are not run: the links keep
// their typed shape).
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    public class BaselineRegion
    {
        /// <summary>
        /// The spacing is fixed at this value for every region here. In Civil 3D, each region's
        /// frequency comes from its applied-assembly settings and can be changed.
        /// </summary>
        internal const double FrequencyInterval = 10.0;
        internal readonly Baseline Baseline;
        private readonly SortedDictionary<double, string> _addedStations = new SortedDictionary<double, string>();
        private List<SubassemblyTargetInfo> _targets;

        internal BaselineRegion(Baseline baseline, string name, ObjectId assemblyId, double start, double end)
        {
            Baseline = baseline; Name = name; AssemblyId = assemblyId; StartStation = start; EndStation = end;
        }

        public string Name { get; set; }
        public ObjectId AssemblyId { get; set; }
        public double StartStation { get; set; }
        public double EndStation { get; set; }
        public bool NeedsProcessing { get; set; } = true;
        public List<AppliedAssembly> AppliedAssemblies { get; } = new List<AppliedAssembly>();

        public double[] SortedStations()
        {
            var stations = new SortedSet<double> { StartStation, EndStation };
            for (double s = StartStation + FrequencyInterval; s < EndStation - 1e-6; s += FrequencyInterval) stations.Add(Math.Round(s, 6));
            foreach (double s in _addedStations.Keys) if (s >= StartStation && s <= EndStation) stations.Add(s);
            return stations.ToArray();
        }

        public void AddStation(double station, string description)
        {
            if (station < StartStation - 1e-6 || station > EndStation + 1e-6) throw new ArgumentException("eOutOfRange: station outside the region");
            _addedStations[Math.Round(station, 6)] = description ?? "";
            NeedsProcessing = true;
        }

        /// <summary>Splits the region at a station: this region ends there, a copy starts there.</summary>
        public void Split(double station)
        {
            if (station <= StartStation + 1e-6 || station >= EndStation - 1e-6) throw new ArgumentException("eInvalidInput: split station outside the region");
            var second = new BaselineRegion(Baseline, Name + " (2)", AssemblyId, station, EndStation) { _targets = GetTargets().Items };
            foreach (var added in _addedStations) if (added.Key > station) second._addedStations[added.Key] = added.Value;
            EndStation = station;
            Baseline.BaselineRegions.Insert(Baseline.BaselineRegions.IndexOf(this) + 1, second);
            NeedsProcessing = true;
        }

        /// <summary>A copy of the target slots of the region's subassemblies with their current targets.</summary>
        public SubassemblyTargetInfoCollection GetTargets()
        {
            if (_targets == null)
            {
                _targets = new List<SubassemblyTargetInfo>();
                foreach (Subassembly sub in Subassemblies()) _targets.AddRange(sub.Targets.Select(t => t.Copy()));
            }
            var copy = new SubassemblyTargetInfoCollection();
            copy.Items.AddRange(_targets.Select(t => t.Copy()));
            return copy;
        }

        public void SetTargets(SubassemblyTargetInfoCollection targets)
        {
            _targets = targets.Items.Select(t => t.Copy()).ToList();
            NeedsProcessing = true;
        }

        private IEnumerable<Subassembly> Subassemblies()
        {
            if (AssemblyId.IsNull || !(AssemblyId.GetObject(OpenMode.ForRead) is Assembly assembly)) yield break;
            foreach (AssemblyGroup group in assembly.Groups)
                foreach (ObjectId id in group.SubassemblyIds)
                    if (id.GetObject(OpenMode.ForRead) is Subassembly sub) yield return sub;
        }

        /// <summary>Places the assembly's links at each station of the region.</summary>
        internal void Rebuild()
        {
            AppliedAssemblies.Clear();
            var subs = Subassemblies().ToList();
            foreach (double station in SortedStations())
            {
                var applied = new AppliedAssembly(station);
                var byPosition = new Dictionary<Point2d, CalculatedPoint>();
                foreach (Subassembly sub in subs)
                    foreach (var link in sub.Links)
                    {
                        var points = new List<CalculatedPoint>();
                        for (int i = 0; i < link.Points.Count; i++)
                        {
                            var p = link.Points[i];
                            if (!byPosition.TryGetValue(p, out CalculatedPoint point))
                            {
                                var codes = string.IsNullOrEmpty(link.PointCodes[i]) ? new string[0] : new[] { link.PointCodes[i] };
                                byPosition[p] = point = new CalculatedPoint(new Point3d(station, p.X, p.Y), new CorridorCodeCollection(codes));
                                applied.Points.Add(point);
                            }
                            points.Add(point);
                        }
                        applied.Links.Add(new CalculatedLink(points, new CorridorCodeCollection(new[] { link.Code })));
                    }
                AppliedAssemblies.Add(applied);
            }
            NeedsProcessing = false;
        }
    }
}
