/*
 * Declares internal enums for point display state, wall route kinds, horizontal target kinds and
 * the reference used for the wall's top elevation.
 */
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using _valmeTia;

namespace _valmeTia
{
    internal enum PointDisplayMode { On, Off };

    internal enum DuvarGuzergahTipi { Yok, Alignment, Polyline }
    internal enum DuvarYatayHedefTipi { Yok, Alignment, Polyline, Polyline3d }
    internal enum DuvarUstKotReferansi { Arazi, ReferansYuzeyi, YuksekOlan, DusukOlan }
};
