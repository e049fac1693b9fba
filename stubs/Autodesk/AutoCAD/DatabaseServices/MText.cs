// Stand-in for AutoCAD's multiline text: contents (with format codes), location, height, rotation and attachment.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class MText : Entity
    {
        public string Contents { get; set; } = "";
        /// <summary>The contents without format codes such as {\fArial|b1;...} or \P.</summary>
        public string Text
        {
            get
            {
                string s = Regex.Replace(Contents ?? "", @"\\P", "\n");
                s = Regex.Replace(s, @"\\[A-Za-z][^;\\{}]*;", "");
                return s.Replace("{", "").Replace("}", "");
            }
        }
        public Point3d Location { get; set; }
        public double TextHeight { get; set; } = 2.5;
        public double Height => TextHeight;
        public double Width { get; set; }
        public double Rotation { get; set; }
        public ObjectId TextStyleId { get; set; }
        public AttachmentPoint Attachment { get; set; } = AttachmentPoint.TopLeft;
        public Vector3d Direction => new Vector3d(System.Math.Cos(Rotation), System.Math.Sin(Rotation), 0);
        public double ActualWidth
        {
            get { double w = 0; foreach (var line in Text.Split('\n')) w = System.Math.Max(w, line.Length * TextHeight * 0.8); return Width > 0 ? System.Math.Min(w, Width) : w; }
        }
        public double ActualHeight => TextHeight * Text.Split('\n').Length;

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
            return new Vector3d(fx * ActualWidth, -fy * ActualHeight, 0).RotateBy(Rotation, Vector3d.ZAxis);
        }

        protected override IEnumerable<Point3d> ExtentPoints()
        {
            yield return Location;
            yield return Location + Direction * TextHeight * 0.8 * Text.Length;
        }
        public override void TransformBy(Matrix3d m)
        {
            var d = m.Transform(Location + Direction) - m.Transform(Location);
            Location = m.Transform(Location);
            Rotation = System.Math.Atan2(d.Y, d.X);
        }
    }
}
