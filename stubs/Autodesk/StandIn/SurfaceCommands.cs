// Host commands that make Civil 3D surfaces, as a user would in Civil 3D, so that jobs have surfaces to select.
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace StandIn
{
    public static class SurfaceCommands
    {
        /// <summary>TINSURFACE: a name, then x,y,z points until an empty line; prints the handle and the triangle count.</summary>
        [CommandMethod("TINSURFACE")]
        public static void TinSurfaceFromPoints()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var name = doc.Editor.GetString(new PromptStringOptions("Surface name:") { AllowSpaces = true });
            if (name.Status != PromptStatus.OK) return;
            var pts = new Point3dCollection();
            while (true)
            {
                var o = new PromptPointOptions("Point x,y,z (Enter to finish):") { AllowNone = true };
                var r = doc.Editor.GetPoint(o);
                if (r.Status != PromptStatus.OK) break;
                pts.Add(r.Value);
            }
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var id = TinSurface.Create(doc.Database, name.StringResult);
                var tin = (TinSurface)tr.GetObject(id, OpenMode.ForWrite);
                if (pts.Count > 0) tin.AddVertices(pts);
                tr.Commit();
                Host.Print("\nTinSurface handle=" + id.Handle + " name=" + tin.Name + " triangles=" + tin.GetTriangles(false).Count);
            }
        }

        /// <summary>The imported TIN data of a surface: its points and faces, kept like drawing-object data (not an edit that can be removed).</summary>
        private sealed class LandXmlTinData : SurfaceOperationAddDrawingObject
        {
            public LandXmlTinData(List<Point3d> points, string description) : base(points, description) { }
        }

        /// <summary>Civil's LandXML import without dialog: a file path; each TIN surface in it (points and faces) becomes a
        /// TinSurface with exactly those triangles.</summary>
        [CommandMethod("AECCLANDXMLINNODIALOG")]
        public static void LandXmlIn()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var path = doc.Editor.GetString(new PromptStringOptions("LandXML file:") { AllowSpaces = true });
            if (path.Status != PromptStatus.OK) return;
            var xml = XDocument.Load(path.StringResult.Trim().Trim('"'));
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (var surface in xml.Descendants().Where(e => e.Name.LocalName == "Surface"))
                {
                    var pts = new Dictionary<string, Point3d>();
                    foreach (var p in surface.Descendants().Where(e => e.Name.LocalName == "P"))
                    {
                        var v = p.Value.Split(new[] { ' ', '\t', '\n', '\r' }, System.StringSplitOptions.RemoveEmptyEntries).Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                        pts[(string)p.Attribute("id")] = new Point3d(v[1], v[0], v.Length > 2 ? v[2] : 0);
                    }
                    var order = pts.Keys.ToList();
                    var index = order.Select((k, i) => new { k, i }).ToDictionary(x => x.k, x => x.i);
                    var edges = new List<KeyValuePair<int, int>>();
                    foreach (var f in surface.Descendants().Where(e => e.Name.LocalName == "F" && (string)e.Attribute("i") != "1"))
                    {
                        var ids = f.Value.Split(new[] { ' ', '\t', '\n', '\r' }, System.StringSplitOptions.RemoveEmptyEntries);
                        for (int k = 0; k < ids.Length; k++) edges.Add(new KeyValuePair<int, int>(index[ids[k]], index[ids[(k + 1) % ids.Length]]));
                    }
                    // The import keeps a name that a surface already has (Civil's import numbers it; the plug-in's jobs rename it).
                    var id = Autodesk.Civil.DatabaseServices.Surface.AddNew(doc.Database, new TinSurface(), (string)surface.Attribute("name") ?? "LandXML", ObjectId.Null);
                    var tin = (TinSurface)tr.GetObject(id, OpenMode.ForWrite);
                    tin.Description = (string)surface.Attribute("desc") ?? "";
                    var data = order.Select(k => pts[k]).ToList();
                    tin.Append(new LandXmlTinData(data, "LandXML") { Edges = edges.Select(e => new[] { data[e.Key], data[e.Value] }).ToList() });
                    tin.Rebuild();
                    Host.Print("\nTinSurface handle=" + id.Handle + " name=" + tin.Name + " triangles=" + tin.GetTriangles(false).Count);
                }
                tr.Commit();
            }
        }

        /// <summary>Civil's LandXML export without dialog: [version] file path; writes every TIN surface's visible triangles.</summary>
        [CommandMethod("AECCLANDXMLOUTNODIALOG")]
        public static void LandXmlOut()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var o = new PromptStringOptions("LandXML version or file:") { AllowSpaces = true };
            var first = doc.Editor.GetString(o);
            if (first.Status != PromptStatus.OK) return;
            string path = first.StringResult.Trim();
            if (path == "1.0" || path == "1.1" || path == "1.2")
            {
                var second = doc.Editor.GetString(new PromptStringOptions("LandXML file:") { AllowSpaces = true });
                if (second.Status != PromptStatus.OK) return;
                path = second.StringResult.Trim();
            }
            // Whatever version was answered, the file is written with the LandXML 1.2 namespace
            // and version attribute, whereas Civil's export writes the version asked for.
            XNamespace ns = "http://www.landxml.org/schema/LandXML-1.2";
            var surfaces = new XElement(ns + "Surfaces");
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in CivilApplication.GetCivilDocument(doc.Database).GetSurfaceIds())
                {
                    var tin = tr.GetObject(id, OpenMode.ForRead) as TinSurface;
                    if (tin == null) continue;
                    var index = new Dictionary<Point3d, int>();
                    var pnts = new XElement(ns + "Pnts");
                    var faces = new XElement(ns + "Faces");
                    foreach (var t in tin.GetTriangles(false))
                    {
                        var ids = new List<int>();
                        foreach (var v in new[] { t.Vertex1, t.Vertex2, t.Vertex3 })
                        {
                            int n;
                            if (!index.TryGetValue(v.Location, out n))
                            {
                                index[v.Location] = n = index.Count + 1;
                                pnts.Add(new XElement(ns + "P", new XAttribute("id", n), string.Join(" ", new[] { v.Location.Y, v.Location.X, v.Location.Z }.Select(x => x.ToString("R", CultureInfo.InvariantCulture)))));
                            }
                            ids.Add(n);
                        }
                        faces.Add(new XElement(ns + "F", string.Join(" ", ids)));
                    }
                    surfaces.Add(new XElement(ns + "Surface", new XAttribute("name", tin.Name), new XAttribute("desc", tin.Description ?? ""),
                        new XElement(ns + "Definition", new XAttribute("surfType", "TIN"), pnts, faces)));
                }
                tr.Commit();
            }
            new XDocument(new XElement(ns + "LandXML", new XAttribute("version", "1.2"), surfaces)).Save(path);
            Host.Print("\nLandXML written: " + path);
        }
    }
}
