// Stand-in for Civil 3D's AlignmentEntity: one piece of an alignment's horizontal geometry.
namespace Autodesk.Civil.DatabaseServices
{
    public abstract class AlignmentEntity
    {
        public double StartStation { get; internal set; }
        public double EndStation { get; internal set; }
        public double Length => EndStation - StartStation;
        public int SubEntityCount => 0;
    }
}
