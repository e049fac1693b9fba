// Part of the Civil 3D surface stand-in (not a Civil type): the state while a surface replays its operations.
// Point operations change the point set; triangle edits (boundaries, lines) are kept in order and applied after
// each triangulation; a snapshot replaces everything before it.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    internal sealed class SurfaceRebuild
    {
        internal readonly List<Point3d> Points = new List<Point3d>();
        internal readonly List<Action<TinModel>> Edits = new List<Action<TinModel>>();
        internal readonly List<IList<Point2d>> Clips = new List<IList<Point2d>>();
        private TinModel _base;
        private bool _changedSinceBase;

        internal void AddPoints(IEnumerable<Point3d> pts)
        {
            foreach (var p in pts)
                if (Clips.TrueForAll(c => TinModel.Inside(c, p.X, p.Y))) { Points.Add(p); _changedSinceBase = true; }
        }

        internal void RemovePoints(Predicate<Point3d> match)
        {
            if (Points.RemoveAll(match) > 0) _changedSinceBase = true;
        }

        internal void Freeze(TinModel frozen)
        {
            Points.Clear();
            Edits.Clear();
            _base = frozen;
            Points.AddRange(frozen.Points);
            _changedSinceBase = false;
        }

        internal TinModel Finish()
        {
            TinModel m;
            if (_base != null && !_changedSinceBase) m = _base.Copy();
            else
            {
                m = TinModel.Triangulate(Points);
                if (_base != null) KeepStates(m);
            }
            foreach (var e in Edits) e(m);
            return m;
        }

        /// <summary>Triangles that stand unchanged since the snapshot keep its visibility.</summary>
        private void KeepStates(TinModel m)
        {
            var states = new Dictionary<string, byte>();
            for (int t = 0; t < _base.Triangles.Count; t++) states[Key(_base, t)] = _base.States[t];
            for (int t = 0; t < m.Triangles.Count; t++) { byte s; if (states.TryGetValue(Key(m, t), out s)) m.States[t] = s; }
        }

        private static string Key(TinModel m, int t)
        {
            var keys = new List<(long, long)>();
            foreach (int v in m.Triangles[t]) keys.Add(TinModel.XyKey(m.Points[v].X, m.Points[v].Y));
            keys.Sort();
            return string.Join(",", keys);
        }
    }
}
