using System;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using _valmeTia.SubStructureModulu.Manholes.Civil3D;
using _valmeTia.SubStructureModulu.Manholes.Domain;
using _valmeTia.SubStructureModulu.Persistence;

namespace _valmeTia
{
    public partial class SubStructures
    {
        /// <summary>
        /// Rebuilds the 3D solids of one picked line: the old solids tagged with this line go, each pipe becomes a swept
        /// solid of its diameter, and each manhole whose block has a manhole type becomes its assembly solids. Every new
        /// solid is tagged with the line's handle.
        /// </summary>
        private void button21_Click(object sender, EventArgs e)
        {
            // Dropping TopMost and hiding the form lets the user pick in the drawing; the finally
            // block restores the form on every path, including the early return on a cancelled
            // pick.
            TopMost = false;
            Hide();
            try
            {
                var peo = new PromptEntityOptions("\nSolidleri güncellenecek hattı seçin: ");
                peo.SetRejectMessage("\nSadece hat (Polyline3d) seçin.");
                peo.AddAllowedClass(typeof(Polyline3d), true);
                PromptEntityResult per = ed.GetEntity(peo);
                if (per.Status != PromptStatus.OK) return;
                int pipes = 0, manholes = 0, removed;
                using (AcadDoc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    var mgr = RelationalTableManager.InitForCurrentDrawing(db, tr);
                    string hatHandle = DbHandleUtils.ToHandleString(per.ObjectId);
                    ProfileData data = ProfileBuilder.BuildProfileData(db, tr, mgr, per.ObjectId, hatHandle);
                    // Old solids for this line are removed in the same transaction, so reruns
                    // don't pile up duplicates, and an exception before Commit leaves the old
                    // solids in place.
                    removed = DeleteTaggedInfrastructureSolidsForHat(db, tr, hatHandle);
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                    // The layer has to exist before a new solid is assigned to it.
                    InfraLayerManager.EnsureLayer(db, tr, InfraSolidLayers[0]);

                    foreach (ProfilePipe pipe in data.Pipes)
                    {
                        // Pipes whose handle doesn't resolve, whose path isn't a Polyline3d, or
                        // whose diameter is zero or negative are skipped and not counted.
                        if (!TryResolveHandle(db, pipe.PipeHandle, out ObjectId pipeId) || !(tr.GetObject(pipeId, OpenMode.ForRead) is Polyline3d path) || pipe.Diameter <= 0) continue;
                        Point3d a = path.StartPoint, b = path.EndPoint;
                        // Example: a diameter of 400 gives a radius of 0.2.
                        double r = pipe.Diameter / 2000.0;
                        var axis = (b - a).GetNormal();
                        var circle = new Circle(a + Vector3d.ZAxis * r, axis, r);
                        var solid = new Solid3d();
                        solid.CreateSweptSolid(circle, path, new SweepOptionsBuilder { Align = SweepOptionsAlignOption.TranslateSweepEntityToPath }.ToSweepOptions());
                        ms.AppendEntity(solid);
                        tr.AddNewlyCreatedDBObject(solid, true);
                        solid.Layer = InfraSolidLayers[0];
                        TagInfrastructureSolid(tr, solid, hatHandle);
                        pipes++;
                    }

                    var model = new SubStructureProjectRepository().Load(db, tr);
                    var types = model.Projects.SelectMany(p => p.ManholeTypes).ToList();
                    foreach (ProfileNode node in data.Nodes)
                    {
                        if (!(tr.GetObject(node.BacaId, OpenMode.ForRead) is BlockReference br)) continue;
                        // The first type whose block name matches, ignoring case, wins across all
                        // projects.
                        ManholeTypeDefinition type = types.FirstOrDefault(t => string.Equals(t.BlockName, br.Name, StringComparison.OrdinalIgnoreCase));
                        if (type == null || double.IsNaN(node.InvertZ) || double.IsNaN(node.CoverZ)) continue;
                        // The bottom level is the invert lowered by TabanKotFark.
                        var made = ManholeAssemblySolidWriter.Create(db, tr, node.BacaId, type, node.InvertZ - node.TabanKotFark, node.CoverZ);
                        // Only the parts the writer actually created get tagged.
                        foreach (ObjectId id in new[] { made.BodyId, made.FoundationId, made.CoverId, made.LeanConcreteId }.Where(i => !i.IsNull))
                            TagInfrastructureSolid(tr, (Entity)tr.GetObject(id, OpenMode.ForWrite), hatHandle);
                        manholes++;
                    }
                    tr.Commit();
                }
                ed.WriteMessage($"\nHat solidleri güncellendi: {pipes} boru, {manholes} baca ({removed} eski solid silindi).");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Solid güncelleme sırasında hata: " + ex.Message, "Solid Güncelle");
            }
            finally
            {
                RestoreFormState();
            }
        }

        /// <summary>Marks a solid as made for the line: extension-dictionary record [kind, line handle].</summary>
        private static void TagInfrastructureSolid(Transaction tr, Entity solid, string hatHandle)
        {
            if (solid.ExtensionDictionary.IsNull) solid.CreateExtensionDictionary();
            var dict = (DBDictionary)tr.GetObject(solid.ExtensionDictionary, OpenMode.ForWrite);
            var xr = new Xrecord { Data = new ResultBuffer(new TypedValue((int)DxfCode.Text, "HAT"), new TypedValue((int)DxfCode.Text, hatHandle)) };
            // SetAt replaces any record already stored under this key.
            dict.SetAt(InfraSolidSourceRecordKey, xr);
            tr.AddNewlyCreatedDBObject(xr, true);
        }
    }
}
