// Host commands that draw Civil 3D alignments and profiles, as a user would in Civil 3D, so that jobs have
// alignments and profiles to select; SECTIONVIEW places a sample line's section view, as Civil's command does.
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.DatabaseServices;

namespace StandIn
{
    public static class AlignmentCommands
    {
        /// <summary>ALIGNMENT: a name, the starting station, then x,y plan vertices until an empty line; prints the handle.</summary>
        [CommandMethod("ALIGNMENT")]
        public static void AlignmentFromPoints()
        {
            var ed = Application.DocumentManager.MdiActiveDocument.Editor;
            var name = ed.GetString(new PromptStringOptions("Alignment name:") { AllowSpaces = true });
            if (name.Status != PromptStatus.OK) return;
            var start = ed.GetDouble("Starting station:");
            if (start.Status != PromptStatus.OK) return;
            var pts = new List<Point2d>();
            while (true)
            {
                var r = ed.GetPoint(new PromptPointOptions("Vertex x,y (Enter to finish):") { AllowNone = true });
                if (r.Status != PromptStatus.OK) break;
                pts.Add(new Point2d(r.Value.X, r.Value.Y));
            }
            if (pts.Count < 2) { Host.Print("\nAn alignment needs two vertices."); return; }
            Add(new Alignment(name.StringResult, pts, start.Value), "Alignment");
        }

        /// <summary>PROFILE: the alignment (handle), a name, then station,elevation pairs until an empty line; prints the handle.</summary>
        [CommandMethod("PROFILE")]
        public static void ProfileFromPoints()
        {
            var ed = Application.DocumentManager.MdiActiveDocument.Editor;
            var al = ed.GetEntity("Alignment:");
            if (al.Status != PromptStatus.OK) return;
            var name = ed.GetString(new PromptStringOptions("Profile name:") { AllowSpaces = true });
            if (name.Status != PromptStatus.OK) return;
            var pts = new List<KeyValuePair<double, double>>();
            while (true)
            {
                var r = ed.GetPoint(new PromptPointOptions("Station,elevation (Enter to finish):") { AllowNone = true });
                if (r.Status != PromptStatus.OK) break;
                pts.Add(new KeyValuePair<double, double>(r.Value.X, r.Value.Y));
            }
            if (pts.Count < 2) { Host.Print("\nA profile needs two points."); return; }
            Add(new Profile(name.StringResult, al.ObjectId, pts), "Profile");
        }

        /// <summary>SECTIONVIEW: a sample line (handle), then the view's place; the view has the drawing's first section view style and the "Standard" band set's bands; prints the handle.</summary>
        [CommandMethod("SECTIONVIEW")]
        public static void SectionViewAtPoint()
        {
            var ed = Application.DocumentManager.MdiActiveDocument.Editor;
            var line = ed.GetEntity("Sample line:");
            if (line.Status != PromptStatus.OK) return;
            if (!(line.ObjectId.GetObject(OpenMode.ForRead) is SampleLine sample)) { Host.Print("\nNot a sample line."); return; }
            var at = ed.GetPoint("Section view location:");
            if (at.Status != PromptStatus.OK) return;
            var styles = new Autodesk.Civil.DatabaseServices.Styles.StylesRoot(sample.Database);
            var view = new SectionView { Name = sample.Name, SampleLineId = sample.ObjectId, Location = at.Value, StyleId = styles.SectionViewStyles[0] };
            var set = (Autodesk.Civil.DatabaseServices.Styles.SectionViewBandSetStyle)styles.SectionViewBandSetStyles["Standard"].GetObject(OpenMode.ForRead);
            foreach (var band in set.Top) view.Bands.GetTopBandItems().Add(band);
            foreach (var band in set.Bottom) view.Bands.GetBottomBandItems().Add(band);
            Add(view, "Section view");
        }

        private static void Add(Autodesk.Civil.DatabaseServices.Entity e, string kind)
        {
            var db = Application.DocumentManager.MdiActiveDocument.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                var id = ms.AppendEntity(e);
                tr.Commit();
                Host.Print("\n" + kind + " handle=" + id.Handle);
            }
        }
    }
}
