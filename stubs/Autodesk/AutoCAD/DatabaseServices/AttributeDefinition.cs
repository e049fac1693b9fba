// Stand-in for AutoCAD's AttributeDefinition: a tagged text of a block definition.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public class AttributeDefinition : DBText
    {
        public string Tag { get; set; } = "";
        public bool Constant { get; set; }
    }
}
