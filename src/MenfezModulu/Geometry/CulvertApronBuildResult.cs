using System;
using AcDb = Autodesk.AutoCAD.DatabaseServices;

namespace _valmeTia.MenfezModulu.Geometry
{
    /// <summary>
    /// Menfez temeli için üretilen Solid gövdeyi, hacmini ve üretim yöntemini taşır.
    /// Veritabanına eklenmemiş Solid, Dispose ile serbest bırakılır.
    /// </summary>
    public sealed class CulvertApronBuildResult : IDisposable
    {
        public AcDb.Solid3d Solid { get; set; }
        public double Volume { get; set; }
        public string BuildMethod { get; set; }

        public void Dispose()
        {
            // Only a solid not added to the database (null ObjectId) is disposed here; once added,
            // it is handled through the database.
            if (Solid != null && Solid.ObjectId.IsNull) Solid.Dispose();
        }
    }
}
