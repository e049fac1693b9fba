using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using _valmeTia.SubStructureModulu.Domain;
using _valmeTia.SubStructureModulu.Manholes;

namespace _valmeTia.SubStructureModulu.Civil3D
{
    /// <summary>
    /// Boru ve bacaların kapladığı hacimler ile hesapta solid kullanılıp kullanılmadığı bilgisi.
    /// </summary>
    public sealed class InfrastructureOccupiedVolumeResult
    {
        /// <summary>
        /// These volumes are in cubic metres. The solid flags tell whether the pipe and manhole
        /// volumes came from solids or from analytic shapes.
        /// </summary>
        public double PipeVolumeM3 { get; set; }
        public double ManholeVolumeM3 { get; set; }
        public bool PipeSolidUsed { get; set; }
        public bool ManholeSolidUsed { get; set; }
    }
}
