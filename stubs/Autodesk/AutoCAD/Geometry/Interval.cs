// Stand-in for AutoCAD's Interval: a curve's parameter range.
namespace Autodesk.AutoCAD.Geometry
{
    public class Interval
    {
        public Interval(double lowerBound, double upperBound) { LowerBound = lowerBound; UpperBound = upperBound; }
        public double LowerBound { get; }
        public double UpperBound { get; }
    }
}
