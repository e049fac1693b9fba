// Stand-in for AutoCAD's multiline text. Text gives Contents without formatting codes.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class MText : Entity
    {
        public string Contents { get; set; } = "";
        public string Text => Regex.Replace(Regex.Replace(Contents ?? "", @"\\P", "\n"), @"\\[A-Za-z][^;\\]*;|[{}]", "");
        public Point3d Location { get; set; }
        public double TextHeight { get; set; } = 2.5;
        public double Height => TextHeight * (Text.Split('\n').Length);
        public double Width { get; set; }
        public double Rotation { get; set; }
        public AttachmentPoint Attachment { get; set; } = AttachmentPoint.TopLeft;
        public ObjectId TextStyleId { get; set; }
        public double ActualWidth
        {
            get { double w = 0; foreach (var line in Text.Split('\n')) w = System.Math.Max(w, line.Length * TextHeight * 0.8); return Width > 0 ? System.Math.Min(w, Width) : w; }
        }
        public double ActualHeight => Height;
        protected override IEnumerable<Point3d> ExtentPoints()
        {
            yield return Location;
            yield return Location + new Vector3d(ActualWidth, -ActualHeight, 0);
        }
        /// <summary>Changes the attachment point and moves Location so that the text stays where it is.</summary>
        public void SetAttachmentMovingLocation(AttachmentPoint attachment)
        {
            Location = Location - Offset(Attachment) + Offset(attachment);
            Attachment = attachment;
        }

        /// <summary>The attachment point's place relative to the top-left corner (before rotation).</summary>
        private Vector3d Offset(AttachmentPoint a)
        {
            int n = (int)a;
            if (n < 1 || n > 9) return new Vector3d(0, 0, 0);
            double fx = ((n - 1) % 3) / 2.0, fy = ((n - 1) / 3) / 2.0;
            var v = new Vector3d(fx * ActualWidth, -fy * ActualHeight, 0);
            return v.RotateBy(Rotation, Vector3d.ZAxis);
        }

        public override void TransformBy(Matrix3d m) { Location = m.Transform(Location); }
    }
}
