// Stand-in for AutoCAD's FaceRecord: a face of a poly face mesh as 1-based vertex indices (negative: hidden edge,
// 0: no fourth corner).
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class FaceRecord : Entity
    {
        private readonly short[] _v = new short[4];
        public FaceRecord() { }
        public FaceRecord(short vertexIndex1, short vertexIndex2, short vertexIndex3, short vertexIndex4)
        {
            _v[0] = vertexIndex1; _v[1] = vertexIndex2; _v[2] = vertexIndex3; _v[3] = vertexIndex4;
        }
        public short GetVertexAt(short index) { if (index < 0 || index > 3) throw new Runtime.Exception(ErrorStatus.InvalidIndex); return _v[index]; }
        public void SetVertexAt(short index, short value) { if (index < 0 || index > 3) throw new Runtime.Exception(ErrorStatus.InvalidIndex); _v[index] = value; }
    }
}
