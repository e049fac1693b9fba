// Stand-in for Civil 3D's snapshot operation: the surface as it stood, frozen; operations before it no longer count.
namespace Autodesk.Civil.DatabaseServices
{
    public class SurfaceOperationCreateSnapshot : SurfaceOperation
    {
        internal TinModel Frozen;
        internal SurfaceOperationCreateSnapshot(TinModel frozen) { Frozen = frozen; }
        internal override void Apply(SurfaceRebuild r) => r.Freeze(Frozen);
    }
}
