// Stand-in for Civil 3D's CalculatedLink: a link of an applied assembly, its points in order and its codes.
using System.Collections.Generic;

namespace Autodesk.Civil.DatabaseServices
{
    public class CalculatedLink
    {
        internal CalculatedLink(List<CalculatedPoint> points, CorridorCodeCollection codes) { CalculatedPoints = points; CorridorCodes = codes; }
        public List<CalculatedPoint> CalculatedPoints { get; }
        public CorridorCodeCollection CorridorCodes { get; }
    }
}
