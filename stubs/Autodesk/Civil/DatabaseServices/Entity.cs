// Stand-in for Civil 3D's Entity: a named, described Civil object.
namespace Autodesk.Civil.DatabaseServices
{
    public abstract class Entity : Autodesk.Aec.DatabaseServices.Entity
    {
        public virtual string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public bool IsReferenceObject => false;
    }
}
