/*
 * Drives the progress form to turn typed station intervals into rings and progress steps, and to
 * place a machine defined from the form at a step's end. Rings, steps and routes are read back
 * through XRecordEngine, while machine definitions, instances and state come from
 * TbmModuleRepository. Steps that overlap stored rings open a dialog whose buttons either move the
 * step past the last ring or cancel it.
 */
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System.Windows.Forms;
using _valmeTia.TBMProgressModulu;
using Xunit;

namespace valmeTia.Tests
{
    [Collection("host")]
    public class TbmTests
    {
        [Fact]
        public void ProgressStepsBecomeRingsAndOverlapsSnapToTheLastRing()
        {
            // Start station 1000, 500 long along +x.
            HostSession.Type("ALIGNMENT", "TBM-R1", "1000", "0,0", "500,0", "");
            var form = new TbmIlerlemeForm();
            Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(null, form, false);
            try
            {
                var combo = (ComboBox)form.Controls.Find("cmbAlignment", true)[0];
                int index = combo.Items.Cast<object>().ToList().FindIndex(i => i.ToString() == "TBM-R1");
                // "1+000" is station 1000; 15 over rings of 1.5 gives 10 rings.
                HostSession.Type("select cmbAlignment " + index, "set txtTbm TBMG", "set txtStartKm 1+000", "set txtEndKm 1015", "set txtRingLength 1.5", "click btnSave");
                var engine = new XRecordEngine();
                var rings = engine.GetRings("TBMG");
                Assert.Equal(10, rings.Count);
                // Ring km is the ring's start: 1000 + 9 × 1.5 = 1013.5.
                Assert.Equal(1013.5, rings.Single(r => r.ringNo == 10).km, 6);

                // 1012-1018 overlaps rings 9 and 10: the dialog's "snap" moves the step to 1015-1021.
                string output = HostSession.Type("set txtStartKm 1012", "set txtEndKm 1018", "click btnSave", "click Son Ring KM'sine Düzelt");
                rings = engine.GetRings("TBMG");
                // The moved 6-unit step adds 6 / 1.5 = 4 rings, 10 + 4 = 14.
                Assert.Equal(14, rings.Count);
                Assert.Equal(1015.0, rings.Single(r => r.ringNo == 11).km, 6);
                var steps = engine.GetProgressSteps().Where(s => s.Tbm == "TBMG").OrderBy(s => s.FirstRingNo).ToList();
                // Each step records its first ring, 1 for the first and 11 for the moved one.
                Assert.Equal(new[] { 1, 11 }, steps.Select(s => s.FirstRingNo));
                Assert.Equal(1021.0, steps[1].EndKm, 6);
                // Every stored ring route names the alignment the rings were made on.
                Assert.All(engine.GetRingRoutes("TBMG").Values, r => Assert.Equal("TBM-R1", r.AlignmentName));

                // Cancelling the dialog stores nothing.
                HostSession.Type("set txtStartKm 1000", "set txtEndKm 1003", "click btnSave", "click İptal");
                Assert.Equal(14, engine.GetRings("TBMG").Count);
            }
            finally { form.Close(); }
        }

        [Fact]
        public void MachineDefinedFromTheProgressFormIsPlacedAtTheStepsEnd()
        {
            HostSession.Type("ALIGNMENT", "TBM-M1", "0", "0,0", "200,0", "");
            var db = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // The drawing holds the old cutter block (10 long), as a TBM drawing does.
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
                // A cutter block under this name is what the suggestion button finds.
                var btr = new BlockTableRecord { Name = "TBM_CUTTER_HEADER_LEFT" };
                bt.Add(btr); tr.AddNewlyCreatedDBObject(btr, true);
                var line = new Line(Point3d.Origin, new Point3d(10, 0, 0));
                btr.AppendEntity(line); tr.AddNewlyCreatedDBObject(line, true);
                tr.Commit();
            }
            var form = new TbmIlerlemeForm();
            Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(null, form, false);
            try
            {
                // Opens the machine definition dialog, fills it from existing blocks, names the
                // machine TBMM and saves it.
                HostSession.Type("set txtTbm TBMM", "click btnMakineTanim", "click Eski Bloklardan Öner", "set TextBox#0 TBMM", "click Kaydet", "close");
                var snap = TbmModuleRepository.Load(db);
                var machine = TbmModuleRepository.FindInstanceByName(snap, "TBMM");
                var def = TbmModuleRepository.FindDefinition(snap, machine.DefinitionId);
                // The only block in the drawing yields a single Cutter component.
                Assert.Equal(TbmComponentRole.Cutter, def.Components.Single().Role);

                var combo = (ComboBox)form.Controls.Find("cmbAlignment", true)[0];
                int index = combo.Items.Cast<object>().ToList().FindIndex(i => i.ToString() == "TBM-M1");
                string output = HostSession.Type("select cmbAlignment " + index, "set txtStartKm 0", "set txtEndKm 30", "click btnSave");
                Assert.Contains("Plan TBM zinciri güncellendi: 1 component.", output);
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                    var br = ms.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<BlockReference>().Single(b => b.Name == "TBM_CUTTER_HEADER_LEFT");
                    Assert.Equal(30.0, br.Position.X, 6);
                    // On an alignment along +x the cutter points back toward station 0.
                    Assert.Equal(System.Math.PI, br.Rotation, 6);
                }
                // The stored machine state keeps the cutter's station alongside the drawn block.
                Assert.Equal(30.0, TbmModuleRepository.FindState(TbmModuleRepository.Load(db), machine.Id).CutterStation, 6);
            }
            finally { form.Close(); }
        }
    }
}
