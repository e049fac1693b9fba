/*
 * Holds one entity found in a manhole block as a geometry candidate, with its identity, layer,
 * optional tagged and detected component roles, area, plan extent and local points.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using _valmeTia.SubStructureModulu.Domain;
using _valmeTia.SubStructureModulu.Manholes.Domain;

namespace _valmeTia.SubStructureModulu.Manholes.Civil3D
{
    public sealed class ManholeBlockGeometryCandidate
    {
        public int Index { get; set; }
        public ObjectId EntityId { get; set; }
        public string EntityHandle { get; set; }
        public string LayerName { get; set; }
        /// <summary>
        /// Null means the entity carries no role tag.
        /// </summary>
        public ManholeComponentRole? TaggedRole { get; set; }
        /// <summary>
        /// Null means no role was detected.
        /// </summary>
        public ManholeComponentRole? DetectedRole { get; set; }
        public double Area { get; set; }
        public double MinX { get; set; }
        public double MaxX { get; set; }
        public double MinY { get; set; }
        public double MaxY { get; set; }
        public List<InfraPoint3> LocalPoints { get; set; } = new List<InfraPoint3>();
    }
}
