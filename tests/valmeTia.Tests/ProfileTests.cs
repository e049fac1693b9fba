/*
 * Tests that drive the plug-in's forms and commands through HostSession inside a running Civil
 * host, then read the resulting alignments, profiles, views, labels and feature lines back from
 * the active drawing to check them. Most tests first call NewAlignmentWithProfile, which clears
 * all alignments and builds one known alignment and profile, so the numbers asserted later follow
 * from that fixed geometry. HostSession.Type answers command prompts and returns their output
 * text, from which handles are cut after "handle=". HostSession.Behind opens a form, plays its
 * scripted steps (select, set, cell, click, point picks, message-box answers) and returns the
 * output text.
 */
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using Xunit;

namespace valmeTia.Tests
{
    /// <summary>
    /// Classes in the same xUnit collection do not run in parallel, which matters because every
    /// test reads and changes the single active drawing.
    /// </summary>
    [Collection("host")]
    public class ProfileTests
    {
        /// <summary>A new drawing's alignment A (0..1000) with profile P: 0/100, 500/110, 1000/105.</summary>
        private static Alignment NewAlignmentWithProfile(string name, params string[] pvis)
        {
            // Erasing every alignment first makes the new one the only alignment, so index 0 on
            // the last line is it; ToList copies the ids before the collection is changed by
            // erasing.
            foreach (ObjectId id in CivilApplication.ActiveDocument.GetAlignmentIds().Cast<ObjectId>().ToList()) id.GetObject(OpenMode.ForWrite).Erase();
            // Prompts in order: name, "0", start point, end point, then a blank to finish, which
            // gives a 1000 m alignment along +X.
            string a = HostSession.Type("ALIGNMENT", name, "0", "0,0", "1000,0", "");
            string handle = a.Substring(a.IndexOf("handle=") + 7).Trim();
            // Each PVI is "station,elevation"; the default set gives a +2 % grade (100 to 110 over
            // 500 m) then -1 % (110 to 105 over 500 m), and the trailing blank ends input.
            HostSession.Type(new[] { "PROFILE", handle, "P" }.Concat(pvis.Length > 0 ? pvis : new[] { "0,100", "500,110", "1000,105" }).Concat(new[] { "" }).ToArray());
            return (Alignment)CivilApplication.ActiveDocument.GetAlignmentIds()[0].GetObject(OpenMode.ForRead);
        }

        /// <summary>
        /// Single throws if the alignment has no profile or several profiles with that name, so a
        /// misnamed result fails here.
        /// </summary>
        private static Profile ProfileNamed(Alignment a, string name)
            => a.GetProfileIds().Cast<ObjectId>().Select(id => (Profile)id.GetObject(OpenMode.ForRead)).Single(p => p.Name == name);

        [Fact]
        public void ProfileEditorPutsAVerticalCurveFromTheTableOnUpdate()
        {
            var a = NewAlignmentWithProfile("A-upd");
            // Row 1 column 2 is given 200, and the assertions below read it as the vertical curve
            // length at the 500 PVI.
            HostSession.Behind(new _valmeTia.ProfilEditoru(), "select listBox1 0", "select listBox2 0", "dblclick listBox2",
                "cell profilGridView1 1 2 200", "click GÜNCELLE", "close");
            var p = ProfileNamed(a, "P");
            // g1 = +2 %, g2 = -1 %, L = 200: the curve's middle lies 0.75 m below the PVI.
            Assert.Equal(109.25, p.ElevationAt(500), 6);
            // Station 300 lies before the curve start at 400 (500 minus half of 200), so it is
            // still on the +2 % tangent: 100 + 0.02 × 300 = 106.
            Assert.Equal(106.0, p.ElevationAt(300), 6);
        }

        [Fact]
        public void NewProfileFromTheTableAndItsTableRules()
        {
            var a = NewAlignmentWithProfile("A-new");
            // Three attempts: a curve on row 0 is rejected, then with that cell cleared a row 2 at
            // 0+600 after 0+800 is rejected, and only after row 2 becomes 1+000 is P2 created;
            // "OK" answers each message box.
            string output = HostSession.Behind(new _valmeTia.ProfilEditoru(), "select listBox1 0", "set textBox1 P2",
                "cell profilGridView1 0 0 0+000", "cell profilGridView1 0 1 50", "cell profilGridView1 0 2 40",
                "cell profilGridView1 1 0 0+800", "cell profilGridView1 1 1 60", "click TABLODAN YENİ PROFİL OLUŞTUR", "OK",
                "cell profilGridView1 0 2 ", "cell profilGridView1 2 0 0+600", "cell profilGridView1 2 1 55", "click TABLODAN YENİ PROFİL OLUŞTUR", "OK",
                "cell profilGridView1 2 0 1+000", "click TABLODAN YENİ PROFİL OLUŞTUR", "close");
            Assert.Contains("İlk Somede Kurp Olamaz", output);
            Assert.Contains("değerinden küçük girilmeli", output);
            var p2 = ProfileNamed(a, "P2");
            // Only the last attempt creates P2, from the rows 0/50, 800/60 and 1000/55.
            Assert.Equal(new[] { 0.0, 800.0, 1000.0 }, p2.PVIs.Select(v => v.Station).ToArray());
            // No curve was typed at 800, so 900 sits on the straight grade from 60 to 55: 60 - 0.5
            // × 5 = 57.5.
            Assert.Equal(57.5, p2.ElevationAt(900), 6);
        }

        [Fact]
        public void LocalMinMaxLabelsTheProfilesCrestAndSagInThePickedView()
        {
            // PVIs 0/100, 300/110, 600/100 and 1000/110 give one crest at 300 and one sag at 600.
            NewAlignmentWithProfile("A-lokal", "0,100", "300,110", "600,100", "1000,110");
            var ms = (BlockTableRecord)Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database.CurrentSpaceId.GetObject(OpenMode.ForRead);
            // The new profile view is found as the entities past this count in current space.
            int before = ms.Cast<ObjectId>().Count();
            HostSession.Behind(new _valmeTia.KoridorMenu(), "click Toplu Profil Görünüşü", "click ÇİZİMDE YER SEÇ", "0,-900", "close");
            var view = ms.Cast<ObjectId>().Skip(before).Select(id => id.GetObject(OpenMode.ForRead)).OfType<ProfileView>().Single();
            // The view's handle is typed where the command asks for a view.
            string output = HostSession.Behind(new _valmeTia.ProfilEditoru(), "click Lokal Min/Max", view.Handle.ToString(), "click UYGULA", "close");
            // The count in the output reports two new labels and none already present.
            Assert.Contains("2 oluşturuldu, 0 zaten vardı", output);
            var labels = view.GetProfileViewLabelIds().Cast<ObjectId>().Select(id => (StationElevationLabel)id.GetObject(OpenMode.ForRead)).OrderBy(l => l.Station).ToList();
            // Rounding to 6 places keeps small floating-point differences in the label stations
            // from failing the check.
            Assert.Equal(new[] { 300.0, 600.0 }, labels.Select(l => System.Math.Round(l.Station, 6)).ToArray());
            Assert.Equal(new[] { 110.0, 100.0 }, labels.Select(l => System.Math.Round(l.Elevation, 6)).ToArray());
        }

        [Fact]
        public void FixPutsTheAlignmentsEndKmIntoTheLastTypedRow()
        {
            var a = NewAlignmentWithProfile("A-fix");
            // button6 is clicked after only two rows (0+000 and 0+550) are typed.
            HostSession.Behind(new _valmeTia.ProfilEditoru(), "select listBox1 0", "set textBox1 P3",
                "cell profilGridView1 0 0 0+000", "cell profilGridView1 0 1 100", "cell profilGridView1 1 0 0+550", "cell profilGridView1 1 1 110",
                "click button6", "click TABLODAN YENİ PROFİL OLUŞTUR", "close");
            // The last typed row's 550 became the alignment's end station, 1000.
            Assert.Equal(new[] { 0.0, 1000.0 }, ProfileNamed(a, "P3").PVIs.Select(v => v.Station).ToArray());
        }

        [Fact]
        public void FindGhostFeatureLinesListsTheZeroLengthOnes()
        {
            // Siteless feature lines left by earlier runs are erased so the count in the output
            // covers only the three made here.
            foreach (ObjectId id in CivilApplication.ActiveDocument.GetSitelessFeatureLineIds()) id.GetObject(OpenMode.ForWrite).Erase();
            string FeatureLine(params string[] points)
            {
                // A polyline is drawn through the points, then FEATURELINE turns it into a feature
                // line named "F" by its handle.
                string pl = HostSession.Type(new[] { "PLINE" }.Concat(points).Concat(new[] { "" }).ToArray());
                string fl = HostSession.Type("FEATURELINE", pl.Substring(pl.IndexOf("handle=") + 7).Trim(), "F");
                return fl.Substring(fl.IndexOf("handle=") + 7).Trim();
            }
            // One real 50 m line and two zero-length lines, one with two coincident points and one
            // with three.
            string real = FeatureLine("0,0", "50,0"), two = FeatureLine("10,10", "10,10"), three = FeatureLine("20,20", "20,20", "20,20");
            string output = HostSession.Type("FindGhostFeatureLines");
            Assert.Contains("Hayalet FeatureLine: " + two, output);
            Assert.Contains("Hayalet FeatureLine: " + three, output);
            // Adding "\n" to the output lets the real line's handle match even when it is last,
            // and the trailing newline stops a longer handle sharing that prefix from matching.
            Assert.DoesNotContain(": " + real + "\n", output + "\n");
            Assert.Contains("\n2 hayalet FeatureLine bulundu.", output);
        }

        [Fact]
        public void ProfilePlottingSplitsTheAlignmentIntoEqualPartsSideBySide()
        {
            var a = NewAlignmentWithProfile("A-plot");
            var ms = (BlockTableRecord)Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database.CurrentSpaceId.GetObject(OpenMode.ForRead);
            int before = ms.Cast<ObjectId>().Count();
            // After the split option, 20 is typed into TextBox#2 and 100,100 is picked as the
            // insertion point.
            HostSession.Behind(new _valmeTia.ProfilEditoru(), "click Profil Çiz", "click Profili Eş Parçalara Bölerek Çizdir", "set TextBox#2 20", "click btnCiz", "100,100", "close", "close");
            var views = ms.Cast<ObjectId>().Skip(before).Select(id => id.GetObject(OpenMode.ForRead)).OfType<ProfileView>().ToList();
            Assert.Equal(2, views.Count);
            Assert.Equal(new[] { 0.0, 500.0 }, views.Select(v => v.StationStart).ToArray());
            Assert.Equal(new[] { 500.0, 1000.0 }, views.Select(v => v.StationEnd).ToArray());
            // The second view's X of 620 equals the picked 100 plus the first view's 500 m span
            // plus the 20 typed in TextBox#2.
            Assert.Equal(620.0, views[1].Location.X, 6);
        }

        [Fact]
        public void BandBulkEditorAndComponentEditorChangeThePlottedViewsBand()
        {
            var a = NewAlignmentWithProfile("A-band");
            HostSession.Behind(new _valmeTia.ProfilEditoru(), "click Profil Çiz", "click btnCiz", "100,100", "close", "close");
            var view = (ProfileView)a.GetProfileViewIds()[0].GetObject(OpenMode.ForRead);
            HostSession.Behind(new _valmeTia.ProfilEditoru(), "click Profile View Band Toplu Ayar", view.Handle.ToString(),
                "click DataGridView#0 0 Components", "click TÜM COMPONENTLERİ SEÇ", "select ComboBox#0 0", "click SEÇİLİLERE EKLE", "click KAYDET",
                "set NumericUpDown#0 30", "click İŞARETLİLERE UYGULA",
                "click Renk Seç", "click SmallColorControl#20", "click OK", "select DataGridView#0 0", "cell DataGridView#0 0 WidthFactor 0.9", "close", "close");
            // The "Standard" band set's profile data band: 30 mm high (0.03 m), its title now the station formula.
            var band = (ProfileDataBandStyle)view.Bands.GetBottomBandItems().Single().BandStyleId.GetObject(OpenMode.ForRead);
            Assert.Equal(0.03, band.BandHeight, 9);
            var title = (LabelStyle)band.TitleTextLabelStyleId.GetObject(OpenMode.ForRead);
            var text = (LabelStyleTextComponent)title.GetComponents(LabelStyleComponentType.Text)[0].GetObject(OpenMode.ForRead);
            Assert.Equal("<[Station Value(Uft|FS|P2|RN|AP|Sn|TP|B2|EN|W0|OF)]>", text.Text.Contents.Value);
            // The picked colour (silver) stays on the major station labels after the row is reloaded and edited.
            var major = (LabelStyle)band.MajorIncrementLabelStyleId.GetObject(OpenMode.ForRead);
            Assert.Equal("192,192,192", ((LabelStyleTextComponent)major.GetComponents(LabelStyleComponentType.Text)[0].GetObject(OpenMode.ForRead)).Text.Color.Value.ToString());
        }

        [Fact]
        public void SectionBandBulkEditorChangesTheBandOfASectionView()
        {
            var a = NewAlignmentWithProfile("A-sv");
            ObjectId line;
            using (var tr = a.Database.TransactionManager.StartTransaction())
            {
                // A sample line at station 200 crossing the axis from -20 to 20; committing it
                // lets the SECTIONVIEW command find it by handle.
                line = SampleLine.Create("SL200", SampleLineGroup.Create("SLG", a.ObjectId), new Point2dCollection { new Point2d(200, -20), new Point2d(200, 20) });
                tr.Commit();
            }
            string sv = HostSession.Type("SECTIONVIEW", line.Handle.ToString(), "500,-300");
            string handle = sv.Substring(sv.IndexOf("handle=") + 7).Trim();
            HostSession.Behind(new _valmeTia.ProfilEditoru(), "click Section View Band Toplu Ayar", handle, "set NumericUpDown#0 30", "set NumericUpDown#1 50",
                "click İŞARETLİLERE UYGULA", "close", "close");
            // The handle text is hexadecimal, so it is parsed base 16 to look the view up.
            var view = (SectionView)a.Database.GetObjectId(false, new Handle(System.Convert.ToInt64(handle, 16)), 0).GetObject(OpenMode.ForRead);
            var band = (SectionDataBandStyle)view.Bands.GetBottomBandItems().Single().BandStyleId.GetObject(OpenMode.ForRead);
            // The 30 and 50 typed in the two NumericUpDowns show up as 0.03 and 0.05, the same
            // 1:1000 scale as the profile band height.
            Assert.Equal(0.03, band.BandHeight, 9);
            Assert.Equal(0.05, band.TextBoxWidth, 9);
        }

        [Fact]
        public void SuperelevationTableBecomesTheAlignmentsCriticalStations()
        {
            var a = NewAlignmentWithProfile("A-dever");
            // Two table rows: at 0+100 left -2 and right -2, at 0+300 left 4 and right -4.
            HostSession.Behind(new _valmeTia.DeverEditoru(), "select listBoxGeneral 0", "dblclick listBoxGeneral",
                "cell deverTablo 0 0 0+100", "cell deverTablo 0 1 -2", "cell deverTablo 0 2 -2",
                "cell deverTablo 1 0 0+300", "cell deverTablo 1 1 4", "cell deverTablo 1 2 -4",
                "click OLUŞTUR / GÜNCELLE", "close");
            Assert.Equal(2, a.SuperelevationCriticalStations.Count);
            // Station 200 is halfway between the two critical stations, so left is (-2 + 4) / 2 =
            // 1 and right is (-2 - 4) / 2 = -3.
            Assert.Equal(1.0, a.GetCrossSlopeAtStation(200, SuperelevationCrossSegmentType.LeftOutLane, false), 6);
            Assert.Equal(-3.0, a.GetCrossSlopeAtStation(200, SuperelevationCrossSegmentType.RightOutLane, false), 6);
        }
    
        [Fact]
        public void CorridorMenuPlacesOneProfileViewPerAlignmentWithTheSuggestedDatum()
        {
            var a = NewAlignmentWithProfile("A-batch");
            var ms = (BlockTableRecord)Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database.CurrentSpaceId.GetObject(OpenMode.ForRead);
            int before = ms.Cast<ObjectId>().Count();
            HostSession.Behind(new _valmeTia.KoridorMenu(), "click Toplu Profil Görünüşü", "click ÇİZİMDE YER SEÇ", "0,-500", "close");
            var view = ms.Cast<ObjectId>().Skip(before).Select(id => id.GetObject(OpenMode.ForRead)).OfType<ProfileView>().Single();
            Assert.Equal(a.ObjectId, view.AlignmentId);
            // The profile spans 100 to 110; the suggested datum puts the view 1 m outside that
            // range on each side.
            Assert.Equal(99.0, view.ElevationMin, 6);
            Assert.Equal(111.0, view.ElevationMax, 6);
            Assert.Equal(1000.0, view.StationEnd, 6);
        }
    
        [Fact]
        public void RouteEditorTurnsAPolylineIntoAnAlignmentAndFitsACurveAtAPI()
        {
            foreach (ObjectId id in CivilApplication.ActiveDocument.GetAlignmentIds().Cast<ObjectId>().ToList()) id.GetObject(OpenMode.ForWrite).Erase();
            string pl = HostSession.Type("PLINE", "0,0", "100,0", "100,100", "");
            string handle = pl.Substring(pl.IndexOf("handle=") + 7).Trim();
            // Row 1 is the PI at 100,0 and column 3 gets 20, the radius fitted there.
            HostSession.Behind(new _valmeTia.GuzergahEditoru(), "set txtAd G1", "click Polyline Objesinden Güzergah", handle, "select lstGuzergahlar 0",
                "cell someTablosu 1 3 20", "click Değişikliği UYGULA", "close");
            var a = (Alignment)CivilApplication.ActiveDocument.GetAlignmentIds()[0].GetObject(OpenMode.ForRead);
            Assert.Equal("G1", a.Name);
            // Tangents of 20 m each side of the 90° PI and a quarter circle of R 20 between them.
            Assert.Equal(160 + 10 * System.Math.PI, a.Length, 6);
            double x = 0, y = 0;
            // 80 + 5π is halfway along the arc, whose centre is (80, 20); the point at -45° from
            // the centre is (80 + 20√0.5, 20 - 20√0.5).
            a.PointLocation(80 + 5 * System.Math.PI, 0, ref x, ref y);
            Assert.Equal(80 + 20 * System.Math.Sqrt(0.5), x, 6);
            Assert.Equal(20 - 20 * System.Math.Sqrt(0.5), y, 6);
            double station = 0, offset = 0;
            a.StationOffset(110, 60, ref station, ref offset);
            // The second tangent runs up x = 100 from y = 20, where the station is 80 + 10π, so y
            // = 60 adds 40, and x = 110 is 10 to the right of travel.
            Assert.Equal(80 + 10 * System.Math.PI + 40, station, 6);
            Assert.Equal(10, offset, 6);
        }
    }
}
