/*
 * Plain data holders: one pairs an AutoCAD ObjectId with a name, the other holds solid and
 * 3D-polyline counts.
 */
using System.Windows;
using Autodesk.AutoCAD.DatabaseServices;

namespace _valmeTia
{
    internal sealed class DuvarCadObjectItem
    {
        public ObjectId Id;
        public string Name;

        public override string ToString()
        {
            // A null Name gives an empty string instead of null.
            return Name ?? "";
        }
    }

internal sealed class Duvar3DCizimSonucu
{
    public int SolidSayisi;
    public int Polyline3dSayisi;
}
}
