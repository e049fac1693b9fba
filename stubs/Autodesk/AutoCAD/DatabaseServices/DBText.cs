// Stand-in for AutoCAD's single-line text.
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class DBText : Entity
    {
        public string TextString { get; set; } = "";
        public Point3d Position { get; set; }
        public Point3d AlignmentPoint { get; set; }
        public double Height { get; set; } = 2.5;
        public double Rotation { get; set; }
        public double WidthFactor { get; set; } = 1;
        public double Oblique { get; set; }
        public ObjectId TextStyleId { get; set; }
        public TextHorizontalMode HorizontalMode { get; set; }
        public TextVerticalMode VerticalMode { get; set; }
        public AttachmentPoint Justify { get; set; }
        public bool IsDefaultAlignment => HorizontalMode == TextHorizontalMode.TextLeft && VerticalMode == TextVerticalMode.TextBase;
        /// <summary>
        /// Does nothing in this stub, so Position is not recomputed from AlignmentPoint; in AutoCAD
        /// this call updates the text's position for its justification.
        /// </summary>
        public void AdjustAlignment(Database db) { }
        protected override IEnumerable<Point3d> ExtentPoints()
        {
            yield return Position;
            yield return Position + new Vector3d(System.Math.Cos(Rotation), System.Math.Sin(Rotation), 0) * Height * WidthFactor * (TextString ?? "").Length + new Vector3d(-System.Math.Sin(Rotation), System.Math.Cos(Rotation), 0) * Height;
        }
        public override void TransformBy(Matrix3d m) { Position = m.Transform(Position); AlignmentPoint = m.Transform(AlignmentPoint); }
    }

    public enum TextHorizontalMode { TextLeft = 0, TextCenter = 1, TextRight = 2, TextAlign = 3, TextMid = 4, TextFit = 5 }
    public enum TextVerticalMode { TextBase = 0, TextBottom = 1, TextVerticalMid = 2, TextTop = 3 }
    public enum AttachmentPoint
    {
        TopLeft = 1, TopCenter = 2, TopRight = 3, MiddleLeft = 4, MiddleCenter = 5, MiddleRight = 6, BottomLeft = 7,
        BottomCenter = 8, BottomRight = 9, BaseLeft = 10, BaseCenter = 11, BaseRight = 12, BaseAlign = 13, BottomAlign = 14,
        MiddleAlign = 15, TopAlign = 16, BaseFit = 17, BottomFit = 18, MiddleFit = 19, TopFit = 20, BaseMid = 21, BottomMid = 22, MiddleMid = 23, TopMid = 24
    }
}
