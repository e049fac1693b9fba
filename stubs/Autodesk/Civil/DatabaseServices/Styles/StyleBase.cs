// Stand-in for Civil 3D's style objects: a named object kept in the drawing.
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices.Styles
{
    public abstract class StyleBase : DBObject
    {
        public string Name { get; set; }
        public string Description { get; set; } = "";
        public bool IsUsed => false;
    }
}
