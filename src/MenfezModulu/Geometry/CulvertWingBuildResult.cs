/*
 * Holds the solid, volume and method tag for a wing build. Dispose frees the solid only while its
 * ObjectId is null, which is the case before it is added to a database.
 */
using System;

using Autodesk.AutoCAD.DatabaseServices;

namespace _valmeTia.MenfezModulu.Geometry
{
    public sealed class CulvertWingBuildResult : IDisposable
    {
        public Solid3d Solid { get; set; }
        public double Volume { get; set; }
        public string BuildMethod { get; set; }

        public void Dispose()
        {
            if (Solid != null && Solid.ObjectId.IsNull)
                Solid.Dispose();
        }
    }
}
