/*
 * Edits Civil 3D surface styles inside a transaction that the caller supplies and must commit. The
 * two setters open the surface's current style for write and toggle points or triangles in both
 * plan and model display. Every surface sharing that style therefore changes too. The clone helper
 * finds or creates a named copy of the style with point visibility set by mode. It returns the
 * copy's id without assigning it to the surface.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using Autodesk.Civil.ApplicationServices;

namespace _valmeTia
{
    internal static class TriEditStyleUtils
    {
        internal static void SetSurfacePointsVisible(Transaction tr, TinSurface surf, bool visible)
        {
            SurfaceStyle style = tr.GetObject(surf.StyleId, OpenMode.ForWrite) as SurfaceStyle;
            // A StyleId that is not a SurfaceStyle leaves things unchanged instead of throwing.
            if (style == null) return;

            style.GetDisplayStylePlan(SurfaceDisplayStyleType.Points).Visible = visible;
            style.GetDisplayStyleModel(SurfaceDisplayStyleType.Points).Visible = visible;
        }
        // Surface style kopyası ve nokta görünürlüğünü set eder
        internal static Autodesk.AutoCAD.DatabaseServices.ObjectId CreatePointStyleClone(
            Transaction tr, Database db, TinSurface surf, PointDisplayMode mode)
        {
            CivilDocument civilDoc = CivilApplication.ActiveDocument;
            SurfaceStyleCollection styles = civilDoc.Styles.SurfaceStyles;
            SurfaceStyle baseStyle = tr.GetObject(surf.StyleId, OpenMode.ForRead) as SurfaceStyle;

            // For example, a base style named Standard with mode Off becomes Standard_1E1_NO, and
            // any other mode gives Standard_1E1_NOF.
            string suffix = mode == PointDisplayMode.Off ? "_1E1_NO" : "_1E1_NOF";
            string cloneName = baseStyle.Name + suffix;

            // Mevcut stil var mı?
            foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in styles)
            {
                SurfaceStyle s = tr.GetObject(id, OpenMode.ForRead) as SurfaceStyle;
                // An existing clone is returned as it stands, so its point visibility is not set
                // again.
                if (s.Name == cloneName) return id;
            }

            // Yoksa kopyala
            Autodesk.AutoCAD.DatabaseServices.ObjectId newId = styles.Add(cloneName);
            SurfaceStyle newStyle = tr.GetObject(newId, OpenMode.ForWrite) as SurfaceStyle;
            // Copying first, then setting visibility, keeps the toggles below from being
            // overwritten.
            newStyle.CopyFrom(baseStyle);

            // Only mode On shows points; Off and any other value hide them.
            bool visible = (mode == PointDisplayMode.On);
            newStyle.GetDisplayStylePlan(SurfaceDisplayStyleType.Points).Visible = visible;
            newStyle.GetDisplayStyleModel(SurfaceDisplayStyleType.Points).Visible = visible;

            return newId;
        }
        public static void SetTriangleEdgesVisible(
            Transaction tr, TinSurface surface, bool visible)
        {
            SurfaceStyle style = tr.GetObject(surface.StyleId, OpenMode.ForWrite) as SurfaceStyle;
            if (style == null) return;

            style.GetDisplayStylePlan(SurfaceDisplayStyleType.Triangles).Visible = visible;
            style.GetDisplayStyleModel(SurfaceDisplayStyleType.Triangles).Visible = visible;
        }
    }
}
