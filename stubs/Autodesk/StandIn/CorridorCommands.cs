// Host commands that build Civil 3D assemblies and corridors, as a user would in Civil 3D, so that the corridor
// jobs have corridors to read. Civil's subassembly programs are not run: a subassembly is typed as its links.
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.DatabaseServices;

namespace StandIn
{
    public static class CorridorCommands
    {
        /// <summary>
        /// ASSEMBLY: a name, then one line a link until an empty line: `SUBASSEMBLY LINKCODE x,z[=POINTCODE] x,z ...`
        /// (offset, elevation relative to the baseline), or `@TYPE DISPLAYNAME` for a target slot of the last
        /// subassembly (TYPE: Offset, Elevation, Alignment, Profile, Width, Height). Prints the handle.
        /// </summary>
        [CommandMethod("ASSEMBLY")]
        public static void AssemblyFromLinks()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var name = doc.Editor.GetString(new PromptStringOptions("Assembly name:") { AllowSpaces = true });
            if (name.Status != PromptStatus.OK) return;
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite);
                var assembly = new Assembly { Name = name.StringResult };
                var group = new AssemblyGroup { Name = name.StringResult };
                assembly.Groups.Add(group);
                Subassembly last = null;
                while (true)
                {
                    var line = doc.Editor.GetString(new PromptStringOptions("Link (SUBASSEMBLY CODE x,z[=PC] ...), @TYPE NAME, Enter to finish:") { AllowSpaces = true });
                    if (line.Status != PromptStatus.OK || line.StringResult.Trim().Length == 0) break;
                    var parts = line.StringResult.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                    if (parts[0].StartsWith("@") && last != null)
                    {
                        var type = (SubassemblyLogicalNameType)System.Enum.Parse(typeof(SubassemblyLogicalNameType), parts[0].Substring(1), true);
                        string display = parts.Length > 1 ? parts[1] : parts[0].Substring(1);
                        last.Targets.Add(new SubassemblyTargetInfo { SubassemblyName = last.Name, LogicalName = display, DisplayName = display, AssemblyGroupName = group.Name, TargetType = type });
                        continue;
                    }
                    if (parts.Length < 4) { Host.Print("\nA link needs a subassembly, a code and two points."); continue; }
                    if (last == null || last.Name != parts[0])
                    {
                        last = new Subassembly { Name = parts[0] };
                        group.SubassemblyIds.Add(ms.AppendEntity(last));
                    }
                    var link = new Subassembly.TemplateLink { Code = parts[1] };
                    foreach (string token in parts.Skip(2))
                    {
                        var pc = token.Split('=');
                        var xz = pc[0].Split(',');
                        link.Points.Add(new Point2d(double.Parse(xz[0], CultureInfo.InvariantCulture), double.Parse(xz[1], CultureInfo.InvariantCulture)));
                        link.PointCodes.Add(pc.Length > 1 ? pc[1] : "");
                    }
                    last.Links.Add(link);
                }
                var id = ms.AppendEntity(assembly);
                tr.Commit();
                Host.Print("\nAssembly handle=" + id.Handle);
            }
        }

        /// <summary>
        /// CORRIDOR: a name, the baseline's alignment and profile, the assembly (handles), then the region's start and
        /// end stations (Enter: the alignment's). Makes one baseline, one region and a corridor surface `NAME - Top` of
        /// all its points, and rebuilds; prints the handle.
        /// </summary>
        [CommandMethod("CORRIDOR")]
        public static void CorridorFromBaseline()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;
            var name = ed.GetString(new PromptStringOptions("Corridor name:") { AllowSpaces = true });
            if (name.Status != PromptStatus.OK) return;
            var al = ed.GetEntity("Alignment:");
            if (al.Status != PromptStatus.OK) return;
            var pr = ed.GetEntity("Profile:");
            if (pr.Status != PromptStatus.OK) return;
            var asm = ed.GetEntity("Assembly:");
            if (asm.Status != PromptStatus.OK) return;
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var alignment = tr.GetObject(al.ObjectId, OpenMode.ForRead) as Alignment;
                if (alignment == null || !(tr.GetObject(pr.ObjectId, OpenMode.ForRead) is Profile) || !(tr.GetObject(asm.ObjectId, OpenMode.ForRead) is Assembly))
                {
                    Host.Print("\nAn alignment, a profile and an assembly are needed.");
                    return;
                }
                var start = ed.GetDouble(new PromptDoubleOptions("Region start station:") { AllowNone = true });
                if (start.Status == PromptStatus.Cancel) return;
                var end = ed.GetDouble(new PromptDoubleOptions("Region end station:") { AllowNone = true });
                if (end.Status == PromptStatus.Cancel) return;
                var civil = Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument;
                var id = civil.CorridorCollection.Add(name.StringResult);
                var corridor = (Corridor)tr.GetObject(id, OpenMode.ForWrite);
                var baseline = corridor.Baselines.Add("Baseline (1)", al.ObjectId, pr.ObjectId);
                baseline.BaselineRegions.Add("Region (1)", asm.ObjectId,
                    start.Status == PromptStatus.OK ? start.Value : alignment.StartingStation,
                    end.Status == PromptStatus.OK ? end.Value : alignment.EndingStation);
                var surfaceId = TinSurface.Create(doc.Database, name.StringResult + " - Top");
                corridor.CorridorSurfaces.Add(new CorridorSurface { Name = name.StringResult + " - Top", SurfaceId = surfaceId });
                corridor.Rebuild();
                tr.Commit();
                Host.Print("\nCorridor handle=" + id.Handle + " stations=" + baseline.SortedStations().Length);
            }
        }
    }
}
