using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace _valmeTia
{
    /// <summary>One line (hat) of the network laid out along its chainage: its manholes, pipes and the surfaces drawn under it.</summary>
    public class ProfileData
    {
        public ObjectId HatId { get; set; }
        public string HatHandle { get; set; }
        public List<ProfileNode> Nodes { get; set; } = new List<ProfileNode>();
        public List<ProfilePipe> Pipes { get; set; } = new List<ProfilePipe>();
        public List<SurfaceInfo> Surfaces { get; set; } = new List<SurfaceInfo>();
    }

    public class ProfileNode
    {
        public ObjectId BacaId { get; set; }
        public string Name { get; set; }
        public int VertexIndex { get; set; }
        public double Chainage { get; set; }
        public double CoverZ { get; set; }
        public double InvertZ { get; set; }
        public double TabanKotFark { get; set; }
    }

    /// <summary>Fields, not properties: ProfileBuilder swaps the start/end pairs by ref.</summary>
    public class ProfilePipe
    {
        public string PipeHandle;
        public string TopoStr;
        public int StartVertexIndex;
        public int EndVertexIndex;
        public double StartChainage;
        public double EndChainage;
        public double TopoStartChainage;
        public double TopoEndChainage;
        public double StartInvertZ;
        public double EndInvertZ;
        public double Diameter;
        public string PipeTypeStr;
        public Point2d PStart;
        public Point2d PEnd;
    }
}
