using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace _valmeTia
{
    /// <summary>
    /// Turns a text into outline geometry in the given Windows font: each closed figure of the glyph outlines
    /// becomes a closed polyline (or a region when asRegion is set) in model space. The cap height is the text
    /// height; the base line starts at the position and turns by the rotation. The work is done in the constructor.
    /// </summary>
    public class txtConverterECedit
    {
        public List<ObjectId> CreatedIds { get; } = new List<ObjectId>();

        public txtConverterECedit(string text, Font font, double height, bool asRegion, Point3d position, double rotation, Autodesk.AutoCAD.Colors.Color color)
        {
            if (string.IsNullOrEmpty(text) || font == null || height <= 0) return;

            const float emSize = 100f;
            FontFamily family = font.FontFamily;
            FontStyle style = font.Style;
            if (!family.IsStyleAvailable(style)) style = FontStyle.Regular;
            double ascent = emSize * family.GetCellAscent(style) / family.GetEmHeight(style);
            double scale = height / (emSize * 0.7);

            List<List<Point2d>> figures = new List<List<Point2d>>();
            using (GraphicsPath path = new GraphicsPath())
            {
                path.AddString(text, family, (int)style, emSize, new PointF(0, 0), StringFormat.GenericTypographic);
                path.Flatten(new Matrix(), 0.25f);
                if (path.PointCount == 0) return;
                PointF[] pts = path.PathPoints;
                byte[] types = path.PathTypes;
                List<Point2d> current = null;
                for (int i = 0; i < pts.Length; i++)
                {
                    int kind = types[i] & (int)PathPointType.PathTypeMask;
                    if (kind == (int)PathPointType.Start || current == null)
                    {
                        current = new List<Point2d>();
                        figures.Add(current);
                    }
                    // GDI+ measures y downwards from the top of the line; the drawing's y goes up from the base line.
                    current.Add(new Point2d(pts[i].X * scale, (ascent - pts[i].Y) * scale));
                }
            }

            Matrix3d place = Matrix3d.Displacement(position.GetAsVector()) * Matrix3d.Rotation(rotation, Vector3d.ZAxis, Point3d.Origin);
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                DBObjectCollection curves = new DBObjectCollection();
                foreach (List<Point2d> figure in figures)
                {
                    if (figure.Count < 3) continue;
                    Polyline pl = new Polyline();
                    foreach (Point2d p in figure) pl.AddVertexAt(pl.NumberOfVertices, p, 0, 0, 0);
                    pl.Closed = true;
                    pl.TransformBy(place);
                    pl.Color = color;
                    curves.Add(pl);
                }
                foreach (DBObject o in curves)
                {
                    Entity ent = (Entity)o;
                    CreatedIds.Add(space.AppendEntity(ent));
                    tr.AddNewlyCreatedDBObject(ent, true);
                }
                tr.Commit();
            }
        }
    }
}
