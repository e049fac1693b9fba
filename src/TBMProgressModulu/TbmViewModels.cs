/*
 * Enums for TBM progress: advance direction, plan or profile view, machine component roles, and
 * the action chosen on a Km conflict.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace _valmeTia.TBMProgressModulu
{
    public enum TbmAdvanceDirection
    {
        /// <summary>
        /// Values are +1 and -1, so a direction can serve as a sign multiplier.
        /// </summary>
        Forward = 1,
        Reverse = -1
    }

    public enum TbmViewType
    {
        Plan = 0,
        Profile = 1
    }

    public enum TbmComponentRole
    {
        Cutter = 0,
        Machine = 1,
        Bridge = 2,
        Gantry = 3,
        Other = 4
    }

    internal enum KmConflictAction
    {
        Cancel = 0,
        CorrectToLastRing = 1,
        ContinueEnteredKm = 2
    }
}
