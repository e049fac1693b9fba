using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Form = System.Windows.Forms.Form;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using _valmeTia.MenfezModulu.Core;
using _valmeTia.MenfezModulu.Geometry;
using _valmeTia.MenfezModulu.Persistence;
using _valmeTia.MenfezModulu.Integration;
using _valmeTia.MenfezModulu.Services;
using _valmeTia.MenfezModulu.UI;
using Xunit;

namespace valmeTia.Tests
{
    [Collection("host")]
    public class CulvertTests
    {
        private static Polyline Box(double x0, double y0, double x1, double y1)
        {
            var pl = new Polyline { Closed = true };
            pl.AddVertexAt(0, new Point2d(x0, y0), 0, 0, 0);
            pl.AddVertexAt(1, new Point2d(x1, y0), 0, 0, 0);
            pl.AddVertexAt(2, new Point2d(x1, y1), 0, 0, 0);
            pl.AddVertexAt(3, new Point2d(x0, y1), 0, 0, 0);
            return pl;
        }

        /// <summary>A 3 x 2.5 box culvert with one 2 x 1.5 cell, drawn as the type form reads it.</summary>
        private static CulvertSectionDefinition BoxSection()
        {
            var analysis = new CulvertSectionTopologyAnalyzer().Analyze(new[] { Box(0, 0, 3, 2.5), Box(0.5, 0.5, 2.5, 2.0) });
            Assert.True(analysis.IsValid);
            return new CulvertSectionDefinitionFactory().Create("Kutu 2x1.5", analysis, new Point2d(1.5, 0.5), 1.5);
        }

        private static Database Db => Application.DocumentManager.MdiActiveDocument.Database;

        private static List<Entity> Linked(Guid rootId)
        {
            var result = new List<Entity>();
            using (var tr = Db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(Db.CurrentSpaceId, OpenMode.ForRead);
                foreach (ObjectId id in ms)
                {
                    var e = (Entity)tr.GetObject(id, OpenMode.ForRead);
                    if (e.ExtensionDictionary.IsNull) continue;
                    var link = new CulvertEntityLinkService().Read(e, tr);
                    if (link != null && link.RootId == rootId) result.Add(e);
                }
            }
            return result;
        }

        [Fact]
        public void BuildAndCommitPutsLinkedSolidsOnCulvertLayersAndReplacesThemOnRebuild()
        {
            var model = new CulvertAssemblyModel { Name = "M1", SectionSnapshot = BoxSection() };
            model.Placement.AxisStartX = 100; model.Placement.AxisStartY = 200;
            model.Placement.AxisEndX = 101; model.Placement.AxisEndY = 200;   // point 2 gives only the direction
            model.Placement.RightLength.SetManual(20);
            model.Placement.ReferenceElevation = 50; model.Placement.SlopePercent = -1;
            model.LeanConcrete.Enabled = true; model.LeanConcrete.Thickness = 0.1;
            model.LeanConcrete.LeftOverhang = 0.2; model.LeanConcrete.RightOverhang = 0.2;

            var summary = new CulvertAssemblyBuildService().BuildAndCommit(model, 5.0);

            Assert.Equal(4, summary.BarrelAnos);
            var linked = Linked(model.Id);
            var barrel = linked.OfType<Solid3d>().Where(s => s.Layer == "1E1_MENFEZ_GOVDE").ToList();
            Assert.NotEmpty(barrel);
            Assert.Contains(linked, e => e.Layer == "1E1_MENFEZ_GROBETON");
            var ext = barrel[0].GeometricExtents;
            Assert.InRange(ext.MaxPoint.X, 119.9, 120.1);   // 20 m along +X from the start point
            Assert.True(barrel.Sum(s => s.MassProperties.Volume) > 0);

            new CulvertAssemblyBuildService().BuildAndCommit(model, 5.0);
            Assert.Equal(linked.Count, Linked(model.Id).Count);
            using (var tr = Db.TransactionManager.StartTransaction())
            {
                var saved = new CulvertRepository().Get(Db, tr, model.Id);
                Assert.Equal(2, saved.Revision);
                Assert.Equal("Kutu 2x1.5", saved.SectionSnapshot.Name);
            }
        }

        private static string Handle(string output) => Regex.Match(output, @"handle=(\w+)").Groups[1].Value;

        /// <summary>Menfez Tipleri / Yeni Tip from a 3 x 2.5 body and a 2 x 1.5 cell drawn at x0; returns the type's place in the type lists.</summary>
        private static int CreateType(string name, double x0)
        {
            string outer = Handle(HostSession.Type("PLINE", x0 + ",0", (x0 + 3) + ",0", (x0 + 3) + ",2.5", x0 + ",2.5", "C"));
            string cell = Handle(HostSession.Type("PLINE", (x0 + 0.5) + ",0.5", (x0 + 2.5) + ",0.5", (x0 + 2.5) + ",2", (x0 + 0.5) + ",2", "C"));
            string type = HostSession.Type("click Menfez Tipleri", "click Yeni Tip", "set TextBox#0 " + name, "click Kesit Polyline'larını Seç",
                outer + " " + cell, "click Kaydet", "Yes", "OK", "close", "close");
            Assert.Contains("Menfez tipi kaydedildi.", type);
            using (var tr = Db.TransactionManager.StartTransaction())
                return new CulvertRepository().GetSectionTypes(Db, tr).FindIndex(t => t.Name == name);
        }

        /// <summary>
        /// The manager's jobs behind the licence gate, as a user runs them: a section type from two drawn closed
        /// polylines (Menfez Tipleri / Yeni Tip), a culvert from two picked points with wings and aprons (Yeni
        /// Menfez / Uygula), then the manager's list of the culverts stored in the drawing.
        /// </summary>
        [Fact]
        public void ManagerCreatesATypeThenBuildsACulvertWithWingsAndApronsAndListsIt()
        {
            var manager = new MenfezYonetimForm();
            CulvertFormHostService.ShowModeless(manager);
            try
            {
                int type = CreateType("Kutu Test", 500);
                // Editing it: a parametric kind picked and left again leaves no geometry to save, and the stored box stays.
                Assert.Contains("Önce geçerli bir kesit geometrisi seçilmelidir.", HostSession.Type("click Menfez Tipleri", "select DataGridView#0 " + type,
                    "click Düzenle", "select ComboBox#0 1", "select ComboBox#0 0", "click Güncelle", "OK", "close", "close"));
                string build = HostSession.Type("click Yeni Menfez", "set TextBox#0 Menfez-K1", "select ComboBox#5 " + type, "click Ekrandan Seç", "600,100", "600,130",
                    "set NumericUpDown#3 20", "set NumericUpDown#1 50", "check CheckBox#0",
                    "check CheckBox#1", "check CheckBox#2", "check CheckBox#3", "check CheckBox#4", "check CheckBox#5", "click Uygula", "OK", "close");
                Assert.Contains("Gövde: 2 ano / 1 solid parça, Grobeton: 2 ano / 1 solid parça, Topuk: 0 solid, Kanat: 4 solid, Apron/taban: 1 solid", build);

                string list = HostSession.Type("set TextBox#0 K1", "rows DataGridView#0");
                Assert.Contains("| Menfez-K1 | Kutu Test | 1 | 20.00 | 0 | 1 | OK R1", list);
            }
            finally { manager.Close(); }

            CulvertAssemblyModel model;
            using (var tr = Db.TransactionManager.StartTransaction())
                model = new CulvertRepository().GetAll(Db, tr).Single(m => m.Name == "Menfez-K1");
            var linked = Linked(model.Id);
            Assert.Equal(4, linked.Count(e => e.Layer == "1E1_MENFEZ_KANAT"));
            Assert.Equal(1, linked.Count(e => e.Layer == "1E1_MENFEZ_APRON"));
            // The editor's starting values: a 0.10 lean layer 0.15 past each side of the 3 m body, a 0.30 apron.
            var lean = linked.Single(e => e.Layer == "1E1_MENFEZ_GROBETON").GeometricExtents;
            Assert.Equal(0.10, lean.MaxPoint.Z - lean.MinPoint.Z, 6);
            Assert.Equal(3.30, lean.MaxPoint.X - lean.MinPoint.X, 6);
            var slab = linked.Single(e => e.Layer == "1E1_MENFEZ_APRON").GeometricExtents;
            Assert.Equal(0.30, slab.MaxPoint.Z - slab.MinPoint.Z, 6);
            // Point 2 gives the direction (+Y) only: the barrel runs 20 m from the inlet point.
            var barrel = linked.Single(e => e.Layer == "1E1_MENFEZ_GOVDE").GeometricExtents;
            Assert.InRange(barrel.MaxPoint.Y, 119.9, 120.1);
        }

        /// <summary>The start: the SubStructures form's Menfez Modülü button, behind the refused licence (slot 5).</summary>
        [Fact]
        public void TheRefusedLicenceKeepsTheManagerClosed()
        {
            var sub = new _valmeTia.SubStructures();
            CulvertFormHostService.ShowModeless(sub);
            try
            {
                Assert.DoesNotContain("Unknown command", HostSession.Type("click btnMenfezModulu"));
                Assert.DoesNotContain(System.Windows.Forms.Application.OpenForms.Cast<Form>(), f => f is MenfezYonetimForm);
                Assert.True(sub.Visible);
            }
            finally { sub.Close(); }
        }

        [Fact]
        public void SectionLoopsMustBeClosedAndCellsInsideTheBody()
        {
            var analyzer = new CulvertSectionTopologyAnalyzer();
            var open = Box(0, 0, 3, 3); open.Closed = false;
            Assert.Contains(analyzer.Analyze(new[] { open }).Validation.Issues, i => i.Code == "OPEN_LOOP");
            var outside = analyzer.Analyze(new[] { Box(0, 0, 3, 3), Box(2, 1, 4, 2) });
            Assert.False(outside.IsValid);
            Assert.True(outside.Validation.HasErrors);
        }

        /// <summary>
        /// An alignment axis with its profiles (Ekrandan Seç, profiles loaded into the target lists), a heel row
        /// (Topuk Ekle), then the last diagnostic log; the type in use cannot be deleted from the type library.
        /// </summary>
        [Fact]
        public void AlignmentAxisFollowsItsProfilesWithAHeelAndAnInUseTypeIsKept()
        {
            string road = Handle(HostSession.Type("ALIGNMENT", "Yol", "0", "0,300", "50,300", "100,350", ""));
            HostSession.Type("PROFILE", road, "Akar", "0,100", "120,88", "");
            HostSession.Type("PROFILE", road, "Ust", "0,103", "120,91", "");
            var manager = new MenfezYonetimForm();
            CulvertFormHostService.ShowModeless(manager);
            try
            {
                int type = CreateType("Kutu Yol", 700);
                string build = HostSession.Type("click Yeni Menfez", "set TextBox#0 Menfez-Yol", "select ComboBox#5 " + type, "select ComboBox#0 2", "click Ekrandan Seç", road,
                    "set NumericUpDown#0 40", "select ComboBox#1 1", "select ComboBox#2 2", "click Topuk Ekle", "click Uygula", "OK", "click Son Tanı Logu", "OK", "close");
                // The 20 m culvert from station 40 crosses the bend at 50: anos break around it.
                Assert.Contains("Gövde: 4 ano / 1 solid parça", build);
                Assert.Contains("Topuk: 1 solid", build);
                Assert.Contains("Menfez3D_Last.log", build);

                string refused = HostSession.Type("click Menfez Tipleri", "select DataGridView#0 " + type, "click Sil", "OK", "close");
                Assert.Contains("Bu tip 1 menfez tarafından kullanılıyor ve silinemez.", refused);
            }
            finally { manager.Close(); }

            CulvertAssemblyModel model;
            using (var tr = Db.TransactionManager.StartTransaction())
                model = new CulvertRepository().GetAll(Db, tr).Single(m => m.Name == "Menfez-Yol");
            var linked = Linked(model.Id);
            var barrel = linked.Single(e => e.Layer == "1E1_MENFEZ_GOVDE").GeometricExtents;
            // Invert 100 - 12/120 per m: 96.0 at station 40 and 94.0 at station 60; the top follows the upper profile.
            Assert.InRange(barrel.MinPoint.Z, 93.0, 94.0);
            Assert.InRange(barrel.MaxPoint.Z, 98.5, 99.5);
            Assert.Single(linked, e => e.Layer == "1E1_MENFEZ_TOPUK");
            // Station 60 lies 10 m past the bend at (50,300), on the 45° leg: (57.07, 307.07).
            Assert.InRange(barrel.MaxPoint.Y, 306.5, 309.0);
        }

        /// <summary>
        /// The editor's picks on a two-point culvert: the inlet apron's outline from a drawn closed polyline (Dış Sınırı
        /// Seç, kept in mouth-local coordinates), the excavation's target TIN (Kazı / Ekrandan Seç) graded to on Uygula,
        /// a heel added and removed again (Topuk Ekle / Seçileni Sil).
        /// </summary>
        [Fact]
        public void EditorPicksACustomApronOutlineAndTheExcavationSurface()
        {
            var manager = new MenfezYonetimForm();
            CulvertFormHostService.ShowModeless(manager);
            try
            {
                int type = CreateType("Kutu Apron", 900);
                string apron = Handle(HostSession.Type("PLINE", "897,100", "905,100", "905,94", "897,94", "C"));
                string tin = Handle(HostSession.Type("TINSURFACE", "Arazi", "880,80,60", "930,80,60", "930,150,61", "880,150,61", ""));
                string build = HostSession.Type("click Yeni Menfez", "set TextBox#0 Menfez-Apron", "select ComboBox#5 " + type, "click Ekrandan Seç", "901,100", "901,140",
                    "set NumericUpDown#1 50", "check CheckBox#0", "set NumericUpDown#5 0.1", "click Topuk Ekle", "select DataGridView#0 0", "click Seçileni Sil",
                    "check CheckBox#3", "select ComboBox#8 1", "set NumericUpDown#21 0.3", "click Button#5", apron,
                    "check CheckBox#7", "click Button#7", tin, "set NumericUpDown#37 0.5", "set NumericUpDown#40 30", "click Uygula", "OK", "close");
                Assert.Contains("Topuk: 0 solid, Kanat: 0 solid, Apron/taban: 1 solid, Kazı/Grading: ", build);
            }
            finally { manager.Close(); }

            CulvertAssemblyModel model;
            using (var tr = Db.TransactionManager.StartTransaction())
                model = new CulvertRepository().GetAll(Db, tr).Single(m => m.Name == "Menfez-Apron");
            Assert.Equal(CulvertApronFootprintSource.CustomPlanPolyline, model.Inlet.ApronFootprintSource);
            Assert.Equal(CulvertFootprintCoordinateMode.MouthLocal, model.Inlet.ApronCustomFootprint.CoordinateMode);
            Assert.Equal(4, model.Inlet.ApronCustomFootprint.Vertices.Count);
            Assert.True(model.Excavation.Enabled);
            Assert.False(string.IsNullOrEmpty(model.Excavation.SurfaceHandle));
            // The grading from the working boundary to the TIN left its daylight line, linked to the culvert.
            Assert.False(string.IsNullOrEmpty(model.Excavation.DaylightFeatureLineHandle));
            Assert.Contains(Linked(model.Id), e => e.Handle.ToString() == model.Excavation.DaylightFeatureLineHandle);
            Assert.Empty(model.Heels);
            var slab = Linked(model.Id).Single(e => e.Layer == "1E1_MENFEZ_APRON").GeometricExtents;
            // The slab covers the drawn outline: x 897..905, y 94..100.
            Assert.InRange(slab.MinPoint.X, 896.9, 897.1);
            Assert.InRange(slab.MinPoint.Y, 93.9, 94.1);
        }

        /// <summary>A parametric type of two steel pipes (Yeni Tip / Kesit türü): the culvert gets one swept pipe solid per pipe.</summary>
        [Fact]
        public void SteelPipeTypeGivesOnePipeSolidEach()
        {
            var manager = new MenfezYonetimForm();
            CulvertFormHostService.ShowModeless(manager);
            try
            {
                string type = HostSession.Type("click Menfez Tipleri", "click Yeni Tip", "set TextBox#0 Celik 2xD1", "select ComboBox#0 2",
                    "set NumericUpDown#0 2", "set NumericUpDown#1 1.0", "click Kaydet", "OK", "close", "close");
                Assert.Contains("Menfez tipi kaydedildi.", type);
                int index;
                using (var tr = Db.TransactionManager.StartTransaction())
                    index = new CulvertRepository().GetSectionTypes(Db, tr).FindIndex(t => t.Name == "Celik 2xD1");
                string build = HostSession.Type("click Yeni Menfez", "set TextBox#0 Menfez-Celik", "select ComboBox#5 " + index, "click Ekrandan Seç", "1100,0", "1110,0",
                    "set NumericUpDown#3 12", "click 3D Önizle", "OK", "click Uygula", "OK", "close");
                Assert.Contains("3D transient önizleme ikinci adımda", build);
                Assert.Contains("Gövde: 2 ano / 2 solid parça", build);
            }
            finally { manager.Close(); }

            CulvertAssemblyModel model;
            using (var tr = Db.TransactionManager.StartTransaction())
                model = new CulvertRepository().GetAll(Db, tr).Single(m => m.Name == "Menfez-Celik");
            Assert.Equal(2, model.SectionSnapshot.CellCount);
            Assert.Equal(2, Linked(model.Id).Count(e => e.Layer == "1E1_MENFEZ_CELIK_GOVDE"));
        }
    }
}
