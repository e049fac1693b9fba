/*
 * Covers the tunnel boring machine progress form's chain handling: binding a machine to a profile
 * and profile view, checking and repairing the drawn chain, and deleting sample lines by a station
 * interval. Each test first writes a machine definition and instance, with a cutter block 10 long,
 * through TbmModuleRepository inside a committed transaction, then drives the form with typed
 * scripts and reads the resulting block references or repository snapshot back. Placement is
 * checked with worked numbers derived from the alignment and profile coordinates typed at the
 * start.
 */
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using _valmeTia.TBMProgressModulu;
using Xunit;

namespace valmeTia.Tests
{
    [Collection("host")]
    public class TbmMoreTests
    {
        [Fact]
        public void ProfileBindingIsSavedAndTheMachineLandsInTheProfileView()
        {
            // The regex keeps the word characters after "Alignment handle=".
            string a = Regex.Match(HostSession.Type("ALIGNMENT", "TBM-P1", "0", "0,0", "200,0", ""), @"Alignment handle=(\w+)").Groups[1].Value;
            // Profile from elevation 100 at station 0 to 80 at station 200, falling 0.1 per unit
            // of station.
            string p = Regex.Match(HostSession.Type("PROFILE", a, "TBM-P1 Tünel", "0,100", "200,80", ""), @"Profile handle=(\w+)").Groups[1].Value;
            var db = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Database;
            string view;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // A profile view of the route at 1000,500 and a TBM whose cutter block (10 long) is shown in plan and profile.
                view = ProfileView.Create(TbmProfilePlacementService.ResolveHandle(db, a), new Point3d(1000, 500, 0), "PV-TBMP", ObjectId.Null, ObjectId.Null).Handle.ToString();
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
                var btr = new BlockTableRecord { Name = "TBMP_CUT" };
                bt.Add(btr); tr.AddNewlyCreatedDBObject(btr, true);
                var line = new Line(Point3d.Origin, new Point3d(10, 0, 0));
                btr.AppendEntity(line); tr.AddNewlyCreatedDBObject(line, true);
                // The cutter appears in plan and profile and reuses its plan block in the profile.
                var def = new TbmMachineDefinition { Id = System.Guid.NewGuid(), Name = "P", Components = { new TbmComponentDefinition { Role = TbmComponentRole.Cutter, DisplayName = "Cutter", PlanBlockName = "TBMP_CUT", AutoLength = true, ShowInPlan = true, ShowInProfile = true, UsePlanBlockForProfile = true } } };
                TbmModuleRepository.SaveDefinition(tr, db, def);
                // The instance links to the definition by its Id; both are saved before the form
                // reads them.
                TbmModuleRepository.SaveInstance(tr, db, new TbmMachineInstance { Id = System.Guid.NewGuid(), Name = "TBMP", DefinitionId = def.Id, Enabled = true });
                tr.Commit();
            }
            var form = new TbmIlerlemeForm();
            Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(null, form, false);
            try
            {
                // The binding dialog's alignment combo is filled from GetAlignments, so its index
                // comes from the same list.
                int index = TbmCivilCatalogService.GetAlignments(db).FindIndex(i => i.Name == "TBM-P1");
                // Opens the binding dialog, picks the alignment in its second combo, saves and
                // closes it.
                HostSession.Type("set txtTbm TBMP", "click btnProfilBaglanti", "select ComboBox#1 " + index, "click Kaydet", "close");
                var snap = TbmModuleRepository.Load(db);
                // The binding is looked up by instance Id and alignment handle, so it belongs to
                // TBMP on TBM-P1 only.
                var binding = TbmModuleRepository.FindBinding(snap, TbmModuleRepository.FindInstanceByName(snap, "TBMP").Id, a);
                Assert.Equal(new[] { p, "TBM-P1 Tünel", view, "PV-TBMP" }, new[] { binding.ProfileHandle, binding.ProfileName, binding.ProfileViewHandle, binding.ProfileViewName });
                Assert.True(binding.ProfileEnabled);
                // Reopened, the form shows the saved binding.
                var again = new TbmProfilBaglantiForm("TBMP");
                HostSession.Behind(again);
                // Combos in order: machine, alignment, profile, profile view.
                Assert.Equal(new[] { "TBMP", "TBM-P1", "TBM-P1 Tünel", "PV-TBMP" }, again.Controls.OfType<ComboBox>().Select(c => c.Text));
                HostSession.Type("close");

                // Progress to 30: the cutter's profile block sits at station 30, elevation 97 (view x = 1000 + 30, y = 500 + (97 - 80) * 10).
                string output = HostSession.Type("select cmbAlignment " + form.Controls.OfType<ComboBox>().Single().Items.Cast<object>().ToList().FindIndex(i => i.ToString() == "TBM-P1"), "set txtStartKm 0", "set txtEndKm 30", "click btnSave");
                Assert.Contains("Profil TBM zinciri güncellendi: 1 component.", output);
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                    var br = ms.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<BlockReference>().Single(b => b.Layer == "TBMP_TBM_PROFILE");
                    // Profile at 30 is 100 - 0.1 × 30 = 97, giving y = 500 + (97 - 80) × 10 = 670
                    // with the view's base at 80.
                    Assert.Equal(new Point3d(1030, 670, 0), br.Position);
                    // The vertical scale of 10 matches the tenfold exaggeration in the y position.
                    Assert.Equal(new Scale3d(1, 10, 1), br.ScaleFactors);
                    // 0.75π equals atan2(0.1 × 10, -1): pointing back toward lower stations, where
                    // the profile rises by 0.1 per unit, shown ten times steeper.
                    Assert.Equal(0.75 * System.Math.PI, br.Rotation, 6);
                }
                // Progress past the alignment's end (200): the direction is sampled behind the cutter, the block still points the same way.
                HostSession.Type("set txtStartKm 30", "set txtEndKm 201", "click btnSave");
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                    Assert.Equal(0.75 * System.Math.PI, ms.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<BlockReference>().Single(b => b.Layer == "TBMP_TBM_PROFILE").Rotation, 6);
                    // In plan the alignment runs along +x, so pointing back toward station 0 gives
                    // π.
                    Assert.Equal(System.Math.PI, ms.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<BlockReference>().Single(b => b.Layer == "TBMP_TBM_PLAN").Rotation, 6);
                }
            }
            finally { form.Close(); }
        }

        [Fact]
        public void ChainCheckReportsAHealthyChainAndRepairsAnErasedCutter()
        {
            HostSession.Type("ALIGNMENT", "TBM-Z1", "0", "0,-3000", "200,-3000", "");
            var db = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // A TBM whose cutter block (10 long) is shown in plan only.
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
                var btr = new BlockTableRecord { Name = "TBMZ_CUT" };
                bt.Add(btr); tr.AddNewlyCreatedDBObject(btr, true);
                var line = new Line(Point3d.Origin, new Point3d(10, 0, 0));
                btr.AppendEntity(line); tr.AddNewlyCreatedDBObject(line, true);
                // Shown in plan only, so the chain check later counts no profile blocks.
                var def = new TbmMachineDefinition { Id = System.Guid.NewGuid(), Name = "Z", Components = { new TbmComponentDefinition { Role = TbmComponentRole.Cutter, DisplayName = "Cutter", PlanBlockName = "TBMZ_CUT", AutoLength = true, ShowInPlan = true } } };
                TbmModuleRepository.SaveDefinition(tr, db, def);
                TbmModuleRepository.SaveInstance(tr, db, new TbmMachineInstance { Id = System.Guid.NewGuid(), Name = "TBMZ", DefinitionId = def.Id, Enabled = true });
                tr.Commit();
            }
            var form = new TbmIlerlemeForm();
            // Returns the single TBMZ_CUT reference in model space, or null once it is erased.
            System.Func<BlockReference> cutter = () => ((BlockTableRecord)SymbolUtilityServices.GetBlockModelSpaceId(db).GetObject(OpenMode.ForRead)).Cast<ObjectId>()
                .Select(id => id.GetObject(OpenMode.ForRead)).OfType<BlockReference>().SingleOrDefault(b => b.Name == "TBMZ_CUT");
            try
            {
                HostSession.Behind(form);
                // Steps from 0 to 30 place the cutter so the check has a complete chain to
                // inspect.
                HostSession.Type("select cmbAlignment " + form.Controls.OfType<ComboBox>().Single().Items.Cast<object>().ToList().FindIndex(i => i.ToString() == "TBM-Z1"),
                    "set txtTbm TBMZ", "set txtStartKm 0", "set txtEndKm 30", "click btnSave");
                // Each check ends in a message box that the "OK" answer closes.
                Assert.Contains("TBMZ: zincir sağlam\nPlan: 1/1  Profil: 0/0\nTekrarlanan: 0  Eski: 0", HostSession.Type("click Zincir Kontrol", "OK"));
                // The cutter erased: the check finds it missing and, on a Yes, puts it back at station 30.
                cutter().ObjectId.GetObject(OpenMode.ForWrite).Erase();
                // "Yes" accepts the repair; the second check runs for an unknown machine name YOK.
                string output = HostSession.Type("click Zincir Kontrol", "Yes", "OK", "set txtTbm YOK", "click Zincir Kontrol", "OK");
                Assert.Contains("TBMZ: zincir eksik/bozuk\nPlan: 0/1", output);
                Assert.Contains("TBMZ: zincir sağlam\nPlan: 1/1", output);
                Assert.Contains("TBM bulunamadı: YOK", output);
                // Station 30 on the alignment that starts at 0,-3000 and runs along +x.
                Assert.Equal(new Point3d(30, -3000, 0), cutter().Position);
            }
            finally { form.Close(); }
        }

        [Fact]
        public void SectionFilterDeleteButtonKeepsOnlyTheLinesOnTheIntervalFromTheStart()
        {
            string a = Regex.Match(HostSession.Type("ALIGNMENT", "FLT-D", "0", "52000,52000", "52100,52000", ""), @"Alignment handle=(\w+)").Groups[1].Value;
            var db = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Database;
            var aId = TbmProfilePlacementService.ResolveHandle(db, a);
            ObjectId g;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // A sample line every 10 m from 0 to 100.
                g = SampleLineGroup.Create("FLT-D-SLG", aId);
                // Eleven sample lines at stations 0, 10, … 100, each crossing the alignment from
                // 10 below to 10 above it.
                for (int st = 0; st <= 100; st += 10)
                    SampleLine.Create("SL" + st, g, new Point2dCollection { new Point2d(52000 + st, 51990), new Point2d(52000 + st, 52010) });
                tr.Commit();
            }
            var editor = new _valmeTia.KesitRolevesindenNoktaUret();
            try
            {
                HostSession.Behind(editor, "click Enkesit Filtreleme");
                var filter = Application.OpenForms.OfType<_valmeTia.EnkesitFiltreleme>().Single();
                // The alignment is found by name in the filter's list rather than by a fixed
                // index.
                int k = ((ListBox)filter.Controls.Find("listBox2", true)[0]).Items.IndexOf("FLT-D");
                // Every 20 m from 10: the lines before 10 and between the steps go.
                string o = HostSession.Type("select listBox2 " + k, "select listBox3 0", "set textBox1 20", "set textBox2 10", "click button2", "close");
                Assert.Contains("6 sample line silindi, 5 sample line korundu", o);
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // Stations are rounded to three decimals before the exact comparison.
                    var left = ((SampleLineGroup)tr.GetObject(g, OpenMode.ForRead)).GetSampleLineIds().Cast<ObjectId>().Select(id => System.Math.Round(((SampleLine)tr.GetObject(id, OpenMode.ForRead)).Station, 3));
                    Assert.Equal(new[] { 10.0, 30, 50, 70, 90 }, left);
                    tr.GetObject(aId, OpenMode.ForWrite).Erase(); tr.Commit(); // the other section-editor test takes the first alignment
                }
            }
            finally { editor.Dispose(); } // not Close: closing saves its table columns into the drawing
        }
    }
}
