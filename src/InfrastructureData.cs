using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace _valmeTia
{
    /// <summary>
    /// Altyapı verilerini tutan sınıf
    /// </summary>
    public class InfrastructureData
    {
        /// <summary>
        /// Referans noktası (origin)
        /// </summary>
        public Point3d ReferencePoint { get; set; }

        /// <summary>
        /// Layer adı
        /// </summary>
        public string LayerName { get; set; } = string.Empty;

        /// <summary>
        /// Çizgi ObjectID'leri
        /// </summary>
        public List<ObjectId> LineIds { get; set; } = new List<ObjectId>();

        /// <summary>
        /// Polyline ObjectID'leri
        /// </summary>
        public List<ObjectId> PolylineIds { get; set; } = new List<ObjectId>();

        /// <summary>
        /// Genel metadata
        /// </summary>
        public Dictionary<string, string> Attributes { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Versiyon bilgisi
        /// </summary>
        public string Version { get; set; } = "1.0.0";
    }
}
