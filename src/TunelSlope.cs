using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;

namespace _valmeTia
{
    /// <summary>
    /// Superelevation turn of the tunnel type section: with dvrVAR on, the type section is rotated by the
    /// alignment's cross slope (segment seCST) at the chainage; otherwise it stays level.
    /// </summary>
    internal class TunelSlope
    {
        public static bool dvrVAR;
        public static SuperelevationCrossSegmentType seCST = SuperelevationCrossSegmentType.RightInShoulderCrossSlope;

        /// <summary>Rotation in radians: the angle whose tangent is the cross slope (e.g. -2 % gives -0.02 rad).</summary>
        public static double rotation(ObjectId alignmentId, double km)
        {
            if (!dvrVAR || alignmentId.IsNull) return 0.0;
            using (Transaction tr = alignmentId.Database.TransactionManager.StartTransaction())
            {
                var alignment = (Alignment)tr.GetObject(alignmentId, OpenMode.ForRead);
                return Math.Atan(alignment.GetCrossSlopeAtStation(km, seCST, false));
            }
        }
    }
}
