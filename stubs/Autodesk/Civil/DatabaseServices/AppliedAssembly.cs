// Stand-in for Civil 3D's AppliedAssembly: an assembly placed at one station of a baseline region: its links
// and its points (each point once, in link order).
using System.Collections.Generic;

namespace Autodesk.Civil.DatabaseServices
{
    public class AppliedAssembly
    {
        internal AppliedAssembly(double station) { Station = station; }
        internal double Station { get; }
        public List<CalculatedLink> Links { get; } = new List<CalculatedLink>();
        public List<CalculatedPoint> Points { get; } = new List<CalculatedPoint>();
    }
}
