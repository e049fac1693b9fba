// Stand-in for AutoCAD's runtime class descriptor: one per .NET type, with AutoCAD's class and DXF names.
using System;
using System.Collections.Concurrent;

namespace Autodesk.AutoCAD.Runtime
{
    public class RXClass
    {
        private static readonly ConcurrentDictionary<Type, RXClass> Cache = new ConcurrentDictionary<Type, RXClass>();
        private RXClass(Type type) { Type = type; }
        public Type Type { get; }
        public string Name
        {
            get
            {
                switch (Type.Name)
                {
                    case "DBText": return "AcDbText";
                    case "DBPoint": return "AcDbPoint";
                    case "Polyline3d": return "AcDb3dPolyline";
                    case "Polyline2d": return "AcDb2dPolyline";
                    case "DBDictionary": return "AcDbDictionary";
                    default: return (Type.Namespace != null && Type.Namespace.StartsWith("Autodesk.Civil") ? "AeccDb" : "AcDb") + Type.Name;
                }
            }
        }
        /// <summary>
        /// Types not in the list get their upper-cased .NET name, which can differ from AutoCAD's
        /// registered DXF name: a RotatedDimension gets ROTATEDDIMENSION here but DIMENSION in
        /// AutoCAD.
        /// </summary>
        public string DxfName
        {
            get
            {
                switch (Type.Name)
                {
                    case "Polyline": return "LWPOLYLINE";
                    case "Polyline3d": return "POLYLINE";
                    case "Polyline2d": return "POLYLINE";
                    case "DBText": return "TEXT";
                    case "DBPoint": return "POINT";
                    case "BlockReference": return "INSERT";
                    case "MText": return "MTEXT";
                    case "Table": return "ACAD_TABLE";
                    case "Face": return "3DFACE";
                    case "TinSurface": return "AECC_TIN_SURFACE";
                    case "TinVolumeSurface": return "AECC_TIN_VOLUME_SURFACE";
                    case "CogoPoint": return "AECC_COGO_POINT";
                    default: return Type.Name.ToUpperInvariant();
                }
            }
        }
        public RXClass MyParent => Type.BaseType == null ? null : GetClass(Type.BaseType);
        public bool IsDerivedFrom(RXClass other) => other != null && other.Type.IsAssignableFrom(Type);
        public static RXClass GetClass(Type type) => Cache.GetOrAdd(type, t => new RXClass(t));
        public override string ToString() => Name;
    }
}
