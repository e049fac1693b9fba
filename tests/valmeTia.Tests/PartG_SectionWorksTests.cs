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
    public class PartG_SectionWorksTests
    {
        private static Database Db => Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;

        /// <summary>
        /// An alignment along +X at (x0, y0), 100 m; a flat ground TIN at 97 (offsets -15..15) and a road TIN at 100
        /// (offsets -5..5), sampled in that order by a group with sample lines at 20, 40 and 60 (offsets -20..20).
        /// </summary>
        private static string MakeSections(string name, double x0, double y0)
        {
            string a = HostSession.Type("ALIGNMENT", name, "0", x0 + "," + y0, (x0 + 100) + "," + y0, "");
            var alignmentId = Db.GetObjectId(false, new Handle(System.Convert.ToInt64(Regex.Match(a, @"Alignment handle=(\w+)").Groups[1].Value, 16)), 0);
            HostSession.Type("TINSURFACE", name + "-EG", x0 + "," + (y0 - 15) + ",97", (x0 + 100) + "," + (y0 - 15) + ",97", (x0 + 100) + "," + (y0 + 15) + ",97", x0 + "," + (y0 + 15) + ",97", "");
            HostSession.Type("TINSURFACE", name + "-YOL", x0 + "," + (y0 - 5) + ",100", (x0 + 100) + "," + (y0 - 5) + ",100", (x0 + 100) + "," + (y0 + 5) + ",100", x0 + "," + (y0 + 5) + ",100", "");
            using (var tr = Db.TransactionManager.StartTransaction())
            {
                var groupId = SampleLineGroup.Create(name + "-SLG", alignmentId);
                foreach (int st in new[] { 20, 40, 60 })
                    SampleLine.Create("SL" + st, groupId, new Autodesk.AutoCAD.Geometry.Point2dCollection { new Autodesk.AutoCAD.Geometry.Point2d(x0 + st, y0 + 20), new Autodesk.AutoCAD.Geometry.Point2d(x0 + st, y0), new Autodesk.AutoCAD.Geometry.Point2d(x0 + st, y0 - 20) });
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
                var form = OpenAndLoad(editor, MakeSections("SLN-A", 81000, 81000));
                Assert.Equal(new[] { "SLN-A-EG", "SLN-A-YOL" }, ((ListBox)form.Controls.Find("listBox1", true)[0]).Items.Cast<object>().Select(o => o.ToString()));
                Assert.Equal(3, ((ListBox)form.Controls.Find("listBox5", true)[0]).Items.Count);
                // The road is the line to extend, the ground the line to reach; both ends fall 1:2 (set by hand) until they meet it.
                HostSession.Type("select listBox1 1", "click Ekle", "select listBox1 0", "click Ekle", "select listBox5 1",
                    "check radioButton3", "set textBox23 -0.5", "check radioButton24", "set textBox20 -0.5", "check radioButton4", "check radioButton20", "click Uygula");
                // Y is drawn as the station's lowest elevation (97) minus the elevation.
                Assert.Matches("^-11/97 -5/100 [^ ]+ 5/100 11/97$", Profile(Section(form, 1, 1), 97));
                Assert.Matches("^-5/100 [^ ]+ 5/100$", Profile(Section(form, 1, 0), 97)); // stations not selected stay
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
                var form = OpenAndLoad(editor, MakeSections("SLN-B", 82000, 82000));
                HostSession.Type("select listBox1 1", "click Ekle", "select listBox1 0", "click Ekle", "select listBox5 0");
                // A new section: 8 m platforms at 2 % either side of a fixed 101 at the axis.
                HostSession.Type("set textBox13 -2%@O8", "set textBox14 -2%@O8", "set _ruleCreateNameTextBoxV2 PLATFORM",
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
    }
}
