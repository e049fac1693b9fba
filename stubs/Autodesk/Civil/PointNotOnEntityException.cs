// Stand-in for Civil 3D's PointNotOnEntityException: a point lies off the entity (e.g. outside a surface).
namespace Autodesk.Civil
{
    public class PointNotOnEntityException : System.ArgumentException
    {
        public PointNotOnEntityException(string message) : base(message) { }
    }
}
