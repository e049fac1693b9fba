// Stand-in for AutoCAD's SurfaceSliceResults: the two surfaces a slice gives (each keeps the cut outline as its edges).
namespace Autodesk.AutoCAD.DatabaseServices
{
    public class SurfaceSliceResults
    {
        internal SurfaceSliceResults(Surface negativeHalf, Surface newSurface) { NegativeHalfSurface = negativeHalf; NewSurface = newSurface; }
        public Surface NegativeHalfSurface { get; }
        public Surface NewSurface { get; }
    }
}
