// Stand-in for AEC's Entity, the base of the Civil 3D entities: it keeps the style.
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Aec.DatabaseServices
{
    public abstract class Entity : Autodesk.AutoCAD.DatabaseServices.Entity
    {
        public ObjectId StyleId { get; set; }
    }
}
