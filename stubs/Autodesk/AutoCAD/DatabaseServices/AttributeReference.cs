// Stand-in for AutoCAD's AttributeReference: a block reference's copy of an attribute definition.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class AttributeReference : DBText
    {
        public string Tag { get; set; } = "";
        /// <summary>
        /// Height and rotation ignore blockTransform here, unlike AutoCAD.
        /// </summary>
        public void SetAttributeFromBlock(AttributeDefinition definition, Matrix3d blockTransform)
        {
            Tag = definition.Tag; TextString = definition.TextString; Height = definition.Height; Layer = definition.Layer;
            Position = blockTransform.Transform(definition.Position); AlignmentPoint = blockTransform.Transform(definition.AlignmentPoint);
        }
    }
}
