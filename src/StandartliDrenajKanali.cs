/*
 * Declares enums, a string-callback delegate, and value structs for LAS point data. LasPoint holds
 * coordinates and a classification byte, and LasGridNode holds grid indices, a position and its
 * source point count.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace _valmeTia
{
    public enum KotEditField { None, AkarGiris, AkarCikis, Shut }
    internal enum GoogleDriveTransferKind { Surface = 1, PointGroup = 2, Alignment = 3 }
    public enum NoktaImportKolonTuru { NoktaNo, Aciklama, X, Y, Z, Boylam, Enlem, Atla }
    public enum NoktaDosyaAyirici { Tab, Bosluk, Virgul }
    public delegate void PassValueHandler(string strValue);
    public enum EdgeDisplayMode { On, Off };
    public enum InfraDrawStyle { Standard, IllerBankasi };
    /// <summary>
    /// Explicit int values let stored integers cast straight back, for example 2 becomes Average.
    /// </summary>
    public enum LasCellElevationMode : int { NearestPointToCellCenter = 0, Minimum = 1, Average = 2, Maximum = 3 }

    public struct LasPoint { public double X; public double Y; public double Z; public byte Classification; }
    public struct LasGridNode { public int IndexX; public int IndexY; public double X; public double Y; public double Z; public int SourcePointCount; }
    /// <summary>
    /// Nodes are held by value, so changing a triangle's node does not change the node elsewhere.
    /// </summary>
    public struct LasTriangle { public LasGridNode A; public LasGridNode B; public LasGridNode C; }
    internal enum RegionSplitStatus { SplitCreated, AlreadyBoundary, TooCloseToBoundary, NotInsideAnyRegion, Error }
    internal enum ChutePriority { InvertIn, InvertOut, Chute }

    internal enum AlansalHacimCalculationMethod
    {
        SquareCornerAverage = 0,
        CivilTinExact = 1
    }

    internal enum GelismisRenkFiltreModu
    {
        DahilEt = 0,
        HaricTut = 1
    }

    internal enum GelismisKapaliFiltre
    {
        Farketmez = 0,
        /// <summary>
        /// Hepsi is an alias of Farketmez. Both equal 0, so at run time they compare equal and
        /// cannot be told apart.
        /// </summary>
        Hepsi = Farketmez,
        Kapali = 1,
        Acik = 2
    }

    internal enum GelismisTaramaAlanModu
    {
        TumCizim = 0,
        PencereIci = 1,
        PencereKesisen = 2
    }
}
