/*
 * Holds the solids built for a culvert barrel, with volume and build-method text, and owns them
 * until DetachSolids hands them off or Dispose frees them.
 */
using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.Collections.Generic;

namespace _valmeTia.MenfezModulu.Geometry
{
    /// <summary>
    /// Menfez bareli için birleşik solid sonucu.
    /// Geriye dönük uyumluluk için tek Solid alanı ile birden fazla solidi birlikte taşır.
    /// </summary>
    public sealed class CulvertBarrelBuildResult : IDisposable
    {
        private readonly List<Solid3d> _solids = new List<Solid3d>();

        public Solid3d Solid
        {
            // Returns null when zero or several solids are held, so multi-solid results must be
            // read through Solids.
            get => _solids.Count == 1 ? _solids[0] : null;
            set
            {
                _solids.Clear();
                if (value != null) _solids.Add(value);
            }
        }

        public IList<Solid3d> Solids => _solids.AsReadOnly();

        public double Volume { get; set; }
        public string BuildMethod { get; set; }

        public void AddSolid(Solid3d solid)
        {
            if (solid != null) _solids.Add(solid);
        }

        public List<Solid3d> DetachSolids()
        {
            var detached = new List<Solid3d>(_solids);
            // Clearing the list hands ownership to the caller, so a later Dispose leaves these
            // solids alone.
            _solids.Clear();
            return detached;
        }

        public void Dispose()
        {
            foreach (var solid in _solids)
            {
                // A null ObjectId means the solid was never added to a database, so only those are
                // disposed here.
                if (solid != null && solid.ObjectId.IsNull) solid.Dispose();
            }
            _solids.Clear();
        }
    }
}
