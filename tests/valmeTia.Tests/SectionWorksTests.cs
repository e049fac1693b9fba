using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using _valmeTia;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using Xunit;

namespace valmeTia.Tests
{
    /// <summary>The section works form (SectionsLengthen), opened from the section editor's "Kesit İşlemleri" button.</summary>
    [Collection("host")]
    public class SectionWorksTests
    {
        private static Database Db => Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;

        /// <summary>
        /// An alignment along +X at (x0, y0), 100 m; a ground TIN through the given (offset, elevation) rows and a flat
        /// road TIN at 100 (offsets ±roadHalf), sampled in that order by a group with sample lines at 20, 40 and 60
        /// (offsets ±25; right offsets lie at -Y).
        /// </summary>
        private static string MakeSections(string name, double x0, double y0, double roadHalf, params double[] ground)
        {
            string a = HostSession.Type("ALIGNMENT", name, "0", x0 + "," + y0, (x0 + 100) + "," + y0, "");
            var alignmentId = Db.GetObjectId(false, new Handle(System.Convert.ToInt64(Regex.Match(a, @"Alignment handle=(\w+)").Groups[1].Value, 16)), 0);
            var eg = new List<string> { "TINSURFACE", name + "-EG" };
            for (int i = 0; i < ground.Length; i += 2)
                eg.AddRange(new[] { x0 + "," + (y0 - ground[i]) + "," + ground[i + 1], (x0 + 100) + "," + (y0 - ground[i]) + "," + ground[i + 1] });
            HostSession.Type(eg.Concat(new[] { "" }).ToArray());
            HostSession.Type("TINSURFACE", name + "-YOL", x0 + "," + (y0 - roadHalf) + ",100", (x0 + 100) + "," + (y0 - roadHalf) + ",100", (x0 + 100) + "," + (y0 + roadHalf) + ",100", x0 + "," + (y0 + roadHalf) + ",100", "");
            using (var tr = Db.TransactionManager.StartTransaction())
            {
                var groupId = SampleLineGroup.Create(name + "-SLG", alignmentId);
                foreach (int st in new[] { 20, 40, 60 })
                    SampleLine.Create("SL" + st, groupId, new Autodesk.AutoCAD.Geometry.Point2dCollection { new Autodesk.AutoCAD.Geometry.Point2d(x0 + st, y0 + 25), new Autodesk.AutoCAD.Geometry.Point2d(x0 + st, y0), new Autodesk.AutoCAD.Geometry.Point2d(x0 + st, y0 - 25) });
                var group = (SampleLineGroup)tr.GetObject(groupId, OpenMode.ForWrite);
                foreach (string surface in new[] { name + "-EG", name + "-YOL" })
                    group.GetSectionSources().Single(s => ((Autodesk.Civil.DatabaseServices.Entity)tr.GetObject(s.SourceId, OpenMode.ForRead)).Name == surface).IsSampled = true;
                tr.Commit();
            }
            return name;
        }

        /// <summary>Opens the form from the section editor (behind the licence gate) and loads the alignment's group.</summary>
        private static SectionsLengthen OpenAndLoad(KesitRolevesindenNoktaUret editor, string alignment)
        {
            HostSession.Behind(editor, "click Kesit İşlemleri");
            var form = Application.OpenForms.OfType<SectionsLengthen>().Last();
            int k = ((ListBox)form.Controls.Find("listBox3", true)[0]).Items.IndexOf(alignment);
            HostSession.Type("select listBox3 " + k, "select listBox4 0");
            return form;
        }

        private static PointF[] Section(SectionsLengthen form, int source, int station)
            => ((List<List<PointF[]>>)typeof(SectionsLengthen).GetField("pointFsAll", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(form))[source][station];

        private static string Profile(PointF[] section, double renderBase)
            => string.Join(" ", section.Select(p => System.Math.Round(p.X, 2) + "/" + System.Math.Round(renderBase - p.Y, 2)));

        [Fact]
        public void ApplyLengthensTheRoadSectionOnBothSidesDownToTheGround()
        {
            var editor = new KesitRolevesindenNoktaUret();
            try
            {
                string name = MakeSections("SLN-A", 81000, 81000, 5, -15, 97, 15, 97);
                using (var tr = Db.TransactionManager.StartTransaction())
                {
                    // The left outside lane falls 50 % (superelevation).
                    var alignment = (Alignment)tr.GetObject(Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument.GetAlignmentIds().Cast<ObjectId>()
                        .Single(id => ((Alignment)tr.GetObject(id, OpenMode.ForRead)).Name == name), OpenMode.ForWrite);
                    alignment.SuperelevationCriticalStations.Add(0).SetSlope(SuperelevationCrossSegmentType.LeftOutLane, -0.5);
                    tr.Commit();
                }
                var form = OpenAndLoad(editor, name);
                Assert.Equal(new[] { "SLN-A-EG", "SLN-A-YOL" }, ((ListBox)form.Controls.Find("listBox1", true)[0]).Items.Cast<object>().Select(o => o.ToString()));
                Assert.Equal(3, ((ListBox)form.Controls.Find("listBox5", true)[0]).Items.Count);
                // The road is the line to extend, the ground the line to reach; both ends fall 1:2 (the right set by hand, the
                // left by the superelevation) until they meet it.
                HostSession.Type("select listBox1 1", "click Ekle", "select listBox1 0", "click Ekle", "select listBox5 1",
                    "check radioButton3", "set textBox23 -0.5", "check radioButton22", "check radioButton4", "check radioButton20", "click Uygula");
                // Y is drawn as the station's lowest elevation (97) minus the elevation.
                Assert.Matches("^-11/97 -5/100 [^ ]+ 5/100 11/97$", Profile(Section(form, 1, 1), 97));
                Assert.Matches("^-5/100 [^ ]+ 5/100$", Profile(Section(form, 1, 0), 97)); // stations not selected stay
                form.Close();
            }
            finally { editor.Dispose(); }
        }

        [Fact]
        public void ApplyStopsTheSlopeWhereItFirstMeetsTheGround()
        {
            var editor = new KesitRolevesindenNoktaUret();
            try
            {
                // Right of the road the ground lies at 97 to offset 12, then falls to 85 at 25: the 1:2 slope meets it at 11 and again past 13.
                var form = OpenAndLoad(editor, MakeSections("SLN-F", 86000, 86000, 5, -15, 97, 12, 97, 25, 85));
                HostSession.Type("select listBox1 1", "click Ekle", "select listBox1 0", "click Ekle", "select listBox5 1",
                    "check radioButton3", "set textBox23 -0.5", "check radioButton4", "click Uygula");
                Assert.EndsWith(" 5/100 11/97", Profile(Section(form, 1, 1), 85));
                form.Close();
            }
            finally { editor.Dispose(); }
        }

        [Fact]
        public void FixedWidthOfZeroLeavesThatEndWhereItIs()
        {
            var editor = new KesitRolevesindenNoktaUret();
            try
            {
                // Right width 0, left width 2 falling 1:2: only the left end moves.
                var form = OpenAndLoad(editor, MakeSections("SLN-G", 87000, 87000, 5, -15, 97, 15, 97));
                HostSession.Type("select listBox1 1", "click Ekle", "select listBox1 0", "click Ekle", "select listBox5 1", "check radioButton3", "set textBox23 -0.5",
                    "check radioButton6", "set textBox25 0", "check radioButton24", "set textBox20 -0.5", "check radioButton21", "set textBox22 2", "click Uygula");
                Assert.Matches("^-7/99 -5/100 .* 5/100$", Profile(Section(form, 1, 1), 97));
                form.Close();
            }
            finally { editor.Dispose(); }
        }

        [Fact]
        public void RulePanelCreatesASectionFromTheRulesAndAppliesThemToTheProcessingSurface()
        {
            var editor = new KesitRolevesindenNoktaUret();
            try
            {
                var form = OpenAndLoad(editor, MakeSections("SLN-B", 82000, 82000, 5, -15, 97, 15, 97));
                HostSession.Type("select listBox1 1", "click Ekle", "select listBox1 0", "click Ekle", "select listBox5 0");
                // A new section from the "8 m platform %2" template: 8 m at 2 % either side of a fixed 101 at the axis.
                HostSession.Type("select _ruleTemplateComboV2 2", "click Şablonu Yükle");
                Assert.Equal("-2%@O8", form.Controls.Find("textBox14", true)[0].Text);
                HostSession.Type("set _ruleCreateNameTextBoxV2 PLATFORM",
                    "select _ruleStartModeComboV2 3", "set _ruleStartElevationTextBoxV2 101", "click Kesit Oluştur");
                Assert.Equal("PLATFORM", ((ListBox)form.Controls.Find("listBox1", true)[0]).Items[2]);
                Assert.Equal("-8/100.84 0/101 8/100.84", Profile(Section(form, 2, 0), 97));
                Assert.Equal("1 KM tamam", form.Controls.Find("_ruleActionStatusLabelV2", true)[0].Text);
                // The road (processing surface) with a 1:2 fill slope to any other surface (the ground at 97).
                HostSession.Type("set textBox13 -2/1@UT*", "set textBox14 -2/1@UT*", "click İşlem Kesitine Uygula");
                string road = Profile(Section(form, 1, 0), 97);
                Assert.Matches("^-11/97 -5/100 [^ ]+ 5/100 11/97$", road);
                // A target that is never reached leaves the section and reports the station.
                HostSession.Type("set textBox14 2%@UT3", "click İşlem Kesitine Uygula", "OK");
                Assert.Equal("0 OK / 1 hata", form.Controls.Find("_ruleActionStatusLabelV2", true)[0].Text);
                Assert.Equal(road, Profile(Section(form, 1, 0), 97));
                form.Close();
            }
            finally { editor.Dispose(); }
        }

        [Fact]
        public void TransitionTrimsTheSectionToWhereTheOtherSectionsEndsLieOnIt()
        {
            var editor = new KesitRolevesindenNoktaUret();
            try
            {
                // A 40 m road over a ditch 30 m wide whose edges (100) lie on it.
                var form = OpenAndLoad(editor, MakeSections("SLN-D", 84000, 84000, 20, -15, 100, 0, 95, 15, 100));
                HostSession.Type("select listBox1 1", "click Ekle", "select listBox1 0", "click Ekle", "select listBox5 0", "click Geçiş");
                Assert.Matches("^-15/100 [^ ]+ 15/100$", Profile(Section(form, 1, 0), 95)); // the lowest elevation at the station is the base
                form.Close();
            }
            finally { editor.Dispose(); }
        }

        [Fact]
        public void StripButtonStripsTheGroundUnderTheRoadFillAndBuildsItsSurfaceAlongTheAlignment()
        {
            var editor = new KesitRolevesindenNoktaUret();
            try
            {
                // Ground at 97 under a 10 m road at 100: 0.3 m is stripped only where the road is in fill (the ground below it).
                var form = OpenAndLoad(editor, MakeSections("SLN-E", 85000, 85000, 5, -15, 97, 15, 97));
                System.Func<int> polylines = () => Db.CurrentSpaceId.GetObject(OpenMode.ForRead) is BlockTableRecord space ? space.Cast<ObjectId>().Count(id => id.GetObject(OpenMode.ForRead) is Polyline3d) : 0;
                int before = polylines();
                HostSession.Type("select listBox1 1", "click Ekle", "select listBox1 0", "click Ekle", "click Sıralama Değiştir", "select listBox5 1", "select listBox5 2",
                    "set textBoxSiyirmaKalinligi 0.3", "check radioButtonSiyirma2", "check checkBoxSiyirma3d", "click Sıyırma Yüzeyini Oluştur");
                Assert.Equal(before + 2, polylines());
                using (var tr = Db.TransactionManager.StartTransaction())
                {
                    var strip = Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument.GetSurfaceIds().Cast<ObjectId>()
                        .Select(id => tr.GetObject(id, OpenMode.ForRead) as TinSurface).Last(t => t != null && t.Name.StartsWith("SIYIRMA-YÜZEYİ-"));
                    // Stations 40 and 60: 97 - 0.3 under the road (offset 0 at 50), the ground itself beyond it (offset 10 at 40).
                    Assert.Equal(96.7, strip.FindElevationAtXY(85050, 85000), 6);
                    Assert.Equal(97, strip.FindElevationAtXY(85040, 84990), 6);
                }
                form.Close();
            }
            finally { editor.Dispose(); }
        }

        [Fact]
        public void BenchSurfaceCutsStepsIntoTheSteepGroundUnderTheRoad()
        {
            var editor = new KesitRolevesindenNoktaUret();
            try
            {
                // Ground rising 0.8 per metre to the right (85 at -15, 109 at 15) under a 10 m road at 100; steps where steeper than 30 %.
                var form = OpenAndLoad(editor, MakeSections("SLN-C", 83000, 83000, 5, -15, 85, 15, 109));
                HostSession.Type("select listBox1 0", "click Ekle", "select listBox1 1", "click Ekle", "select listBox5 0", "set textBox3 30", "click Kademe Yüzeyi");
                using (var tr = Db.TransactionManager.StartTransaction())
                {
                    var steps = Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument.GetSurfaceIds().Cast<ObjectId>()
                        .Select(id => tr.GetObject(id, OpenMode.ForRead) as TinSurface).Last(t => t != null && t.Name.StartsWith("Steps"));
                    // 1 m treads level with each step's foot (ground 93.4 and 94.2 there), the ground itself beyond the road.
                    Assert.Equal(93, steps.FindElevationAtXY(83040, 83004.5), 6);
                    Assert.Equal(93.8, steps.FindElevationAtXY(83040, 83003.5), 6);
                    Assert.Equal(105, steps.FindElevationAtXY(83040, 82990), 6);
                }
                form.Close();
            }
            finally { editor.Dispose(); }
        }
    }
}