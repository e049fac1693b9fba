/*
 * Builds alignments, profiles, assemblies, corridors, polylines and a TIN surface through host
 * commands, and reads back the handle each command prints. It then runs the KoridorMenu tools
 * through HostSession.Behind scripts and checks three things: the LandXML they write, the target
 * polylines they draw on layer 1E1_KAVSAK_TARGET, and the Civil objects they change. All tests
 * share one drawing in the "host" collection and run one at a time. Each junction test therefore
 * draws at its own X offset (1000, 2000, 3000, 5000), and Targets reads only polylines whose first
 * vertex lies in that band. NewCorridor erases every corridor before making its own, and each file
 * export writes into a fresh NewDir folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Xunit;

namespace valmeTia.Tests
{
    [Collection("host")]
    public class CorridorTests
    {
        /// <summary>
        /// Reads the handle from the last "&lt;kind&gt; handle=" text in a command's output. Adding
        /// 8 to kind's length skips " handle=", and the handle runs to the next space or line
        /// break, so "Alignment handle=2F name=Tek" gives "2F". Taking the last occurrence picks
        /// the newest object when an output holds several.
        /// </summary>
        private static string Handle(string output, string kind)
        {
            int i = output.LastIndexOf(kind + " handle=");
            return output.Substring(i + kind.Length + 8).Split(' ', '\n', '\r')[0];
        }

        private static string NewDir()
        {
            // Makes one new folder under the temp path per call, named with a dash-free GUID, so
            // files from other tests or earlier runs do not collide.
            string dir = Path.Combine(Path.GetTempPath(), "partI3_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static System.Collections.Generic.List<Polyline> Targets(double minX, double maxX)
        {
            var db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
            // Keeps polylines in model space that lie on the target layer and whose first vertex X
            // is strictly between minX and maxX. Each test passes a band around its own junction,
            // so targets that other tests drew in the shared drawing stay out.
            var ms = (BlockTableRecord)((BlockTable)db.BlockTableId.GetObject(OpenMode.ForRead))[BlockTableRecord.ModelSpace].GetObject(OpenMode.ForRead);
            return ms.Cast<ObjectId>().Select(id => id.GetObject(OpenMode.ForRead)).OfType<Polyline>()
                .Where(p => p.Layer == "1E1_KAVSAK_TARGET" && p.GetPoint2dAt(0).X > minX && p.GetPoint2dAt(0).X < maxX).ToList();
        }

        /// <summary>
        /// Round-trip ("R") invariant text, so a computed coordinate typed into a command parses
        /// back to the same double, with a dot separator in any culture.
        /// </summary>
        private static string F(double v) => v.ToString("R", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Turns a printed hexadecimal handle back into an ObjectId. The false argument asks
        /// GetObjectId not to create an id when the handle is unknown.
        /// </summary>
        private static ObjectId Id(string handle) => Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database
            .GetObjectId(false, new Handle(Convert.ToInt64(handle, 16)), 0);

        /// <summary>Alignment 0,0 → 100,0 → 200,50, profile 0/100 → 100/102 → 223.6/104, a 2 × (3.5 m lane, 1.5 m shoulder) assembly.</summary>
        private static string NewCorridor(string name)
        {
            // Erases every existing corridor first, so the only corridor left in the drawing is
            // the one made here.
            foreach (ObjectId id in CivilApplication.ActiveDocument.CorridorCollection.ToList()) id.GetObject(OpenMode.ForWrite).Erase();
            // The answers are the name, the starting station, the vertices and an empty answer to
            // finish; the alignment-only test below shows the station answer shifting staStart.
            string a = Handle(HostSession.Type("ALIGNMENT", name, "0", "0,0", "100,0", "200,50", ""), "Alignment");
            // Station,elevation pairs; the first leg rises 2 m over 100 m, a +2 % grade that the
            // station-10 check below depends on.
            string p = Handle(HostSession.Type("PROFILE", a, name + " Profil", "0,100", "100,102", "223.6,104", ""), "Profile");
            // The right and left halves mirror each other: Crown at offset 0, ETW 3.5 m out and 7
            // cm down, EPS 5 m out and 15 cm down.
            string asm = Handle(HostSession.Type("ASSEMBLY", "Tip " + name,
                "LaneR Top 0,0=Crown 3.5,-0.07=ETW", "ShoulderR Top 3.5,-0.07=ETW 5,-0.15=EPS",
                "LaneL Top 0,0=Crown -3.5,-0.07=ETW", "ShoulderL Top -3.5,-0.07=ETW -5,-0.15=EPS", ""), "Assembly");
            HostSession.Type("CORRIDOR", name, a, p, asm, "", "");
            return a;
        }

        [Fact]
        public void CorridorExportsLeicaLandXmlSectionsOnTheProfileWithCodelist()
        {
            NewCorridor("K1");
            string path = Path.Combine(NewDir(), "k1.xml");
            string output = HostSession.Behind(new _valmeTia.KoridorMenu(), "click btnLeica", "check CheckBox#5", "click XML Üret",
                "set ComboBox#1 " + path, "click Save", "OK", "close", "close");
            Assert.Contains("Yol XML: " + path, output);

            XNamespace ns = "http://www.landxml.org/schema/LandXML-1.0";
            var doc = XDocument.Load(path);
            var sections = doc.Descendants(ns + "CrossSect").ToList();
            Assert.Equal(22, sections.Count);
            // Station 10 on a +2 % grade: crown 100.2, edges 7 and 15 cm lower.
            var at10 = sections.Single(s => (string)s.Attribute("sta") == "10.000");
            // Offsets run from the left edge (−5) to the right edge (+5), each written as offset
            // then elevation with six decimals.
            Assert.Equal("-5.000000 100.050000 -3.500000 100.130000 0.000000 100.200000 3.500000 100.130000 5.000000 100.050000",
                at10.Descendants(ns + "PntList2D").Single().Value);
            // Edge codes get a side-and-number suffix (_L01, _R01), while Crown on the centre line
            // is written as it stands.
            Assert.Equal("EPS_L01,ETW_L01,Crown,ETW_R01,EPS_R01", at10.Descendants(ns + "Feature").First(f => (string)f.Attribute("code") == "RR Vertex Name").Value);
            // Two Line elements: the alignment's two tangents, 0,0 → 100,0 and 100,0 → 200,50.
            Assert.Equal(2, doc.Descendants(ns + "CoordGeom").Single().Elements(ns + "Line").Count());

            // The code list is written beside the XML under the XML's name with _CODELIST
            // appended, and it must hold the suffixed codes.
            string codelist = File.ReadAllText(Path.Combine(Path.GetDirectoryName(path), "k1_CODELIST.xml"));
            Assert.Contains("codeName=\"ETW_R01\"", codelist);
        }

        [Fact]
        public void AlignmentAloneExportsItsHorizontalGeometry()
        {
            // Starting station 1000. The tangents are 50 m long (a 30-40-50 triangle) and 100 m
            // long.
            string alignment = Handle(HostSession.Type("ALIGNMENT", "Tek", "1000", "0,0", "30,40", "130,40", ""), "Alignment");
            string path = Path.Combine(NewDir(), "tek.xml");
            HostSession.Behind(new _valmeTia.KoridorMenu(), "click btnGuzergahXml", alignment, "set ComboBox#1 " + path, "click Save", "close");

            XNamespace ns = "http://www.landxml.org/schema/LandXML-1.0";
            var doc = XDocument.Load(path);
            var lines = doc.Descendants(ns + "Line").ToList();
            Assert.Equal(new[] { "50.00000000", "100.00000000" }, lines.Select(l => (string)l.Attribute("length")));
            // The second tangent starts at 1000 + 50 = 1050.
            Assert.Equal("1050.000", (string)lines[1].Attribute("staStart"));
            // End is written northing first: y 40, then x 130.
            Assert.Equal("40.0000 130.0000", lines[1].Element(ns + "End").Value);
            // With no corridor involved, no cross-section block is written.
            Assert.Empty(doc.Descendants(ns + "CrossSects"));
        }

        [Fact]
        public void KtbAndKspExportThroughThePreview()
        {
            string dir = NewDir();
            File.WriteAllText(Path.Combine(dir, "R1.ktb"), "$ELEMENTS\nLN 100 100 0 200 0\nLN 0 0 0 100 0\n$SON\n");
            // Two section blocks, each a header line followed by three points. So the preview must
            // report 2 sections and 6 points, and the XML must hold two CrossSect elements.
            File.WriteAllText(Path.Combine(dir, "R1.ksp"), "1 x 0\n0 -5 10 SOL\n0 0 10.2 EKSEN\n0 5 10 SAG\n1 x 200\n0 -5 12 SOL\n0 0 12.2 EKSEN\n0 5 12 SAG\n");
            string path = Path.Combine(dir, "out.xml");
            string output = HostSession.Behind(new _valmeTia.KoridorMenu(), "click btnLeica", "click KTB + KSP/KSE → XML",
                "set ComboBox#1 " + Path.Combine(dir, "R1.ktb"), "click Open", "set ComboBox#1 " + Path.Combine(dir, "R1.ksp"), "click Open",
                "click XML VERİSİNİ ÜRET", "set ComboBox#1 " + path, "click Save", "OK", "close", "close");
            Assert.Contains("2 kesit ve 6 kırık noktası", output);
            Assert.Equal(2, XDocument.Load(path).Descendants().Count(e => e.Name.LocalName == "CrossSect"));
        }

        /// <summary>A + junction of two 10 m roads: four L-shaped edge polylines.</summary>
        private static string[] DrawJunction(double x0)
        {
            // Corner points relative to the junction centre, in the order NE, NW, SW, SE. Each L
            // runs 45 m along one road's edge to its corner at ±5,±5, then 45 m out along the
            // crossing road's edge, so both roads are 10 m wide.
            string[][] corners =
            {
                new[] { "50,5", "5,5", "5,50" }, new[] { "-5,50", "-5,5", "-50,5" },
                new[] { "-50,-5", "-5,-5", "-5,-50" }, new[] { "5,-50", "5,-5", "50,-5" }
            };
            // Only X is shifted by x0 and Y is typed as given, so the junction centre sits at (x0,
            // 0). The handles come back in the NE, NW, SW, SE order, which makes edges[0] the
            // north-east edge.
            return corners.Select(c => Handle(HostSession.Type(new[] { "PLINE" }.Concat(c.Select(p =>
            {
                var xy = p.Split(',');
                return F(double.Parse(xy[0], System.Globalization.CultureInfo.InvariantCulture) + x0) + "," + xy[1];
            })).Concat(new[] { "" }).ToArray()), "Polyline")).ToArray();
        }

        [Fact]
        public void MissingFilletTargetsBecomeFilletAlignments()
        {
            string[] edges = DrawJunction(1000);
            string output = HostSession.Behind(new _valmeTia.KoridorMenu(), "click btnKavsakFillet", "click Tamam", string.Join(" ", edges), "OK", "close");
            Assert.Contains("Eşleştirilen lokal karşı-kenar çifti: 4", output);
            Assert.Contains("Oluşturulan eksik fillet hedefi: 4", output);

            var targets = Targets(900, 1100);
            Assert.Equal(4, targets.Count);
            // North-east corner (1005,5): 90° → R 8, tangent points 8 m from the corner, 2 m extensions, turning left.
            var ne = targets.Single(t => t.GetPoint2dAt(1).X > 1000 && t.GetPoint2dAt(1).Y > 0);
            Assert.Equal(new[] { "1005,15", "1005,13", "1013,5", "1015,5" }, Enumerable.Range(0, 4).Select(i => ne.GetPoint2dAt(i).X.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "," + ne.GetPoint2dAt(i).Y.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)));
            // A polyline bulge is tan(included angle / 4): a 90° arc gives tan(π/8) ≈ 0.414, and a
            // positive bulge means counter-clockwise.
            Assert.Equal(Math.Tan(Math.PI / 8), ne.GetBulgeAt(1), 9);
            var data = _valmeTia.AutomaticIntersectionFilletService.ReadTargetXData(ne);
            Assert.Equal("8", data["radius"]);
            Assert.Equal("AUTOMATIC_FILLET", data["TARGET_TYPE"]);

            // Run again: the same corners are found, not drawn twice.
            Assert.Contains("Önceden bulunan hedef: 4", HostSession.Behind(new _valmeTia.KoridorMenu(), "click btnKavsakFillet", "click Tamam", string.Join(" ", edges), "OK", "close"));

            // edges[0] is a drawn road edge, not a target. The run still makes the four alignments
            // and names that handle in its message.
            string made = HostSession.Behind(new _valmeTia.KoridorMenu(), "click btnFilletGuzergah",
                string.Join(" ", targets.Select(t => t.Handle.ToString()).Concat(new[] { edges[0] })), "OK", "close");
            Assert.Contains("Oluşturulan fillet güzergahı: 4", made);
            Assert.Contains("Önce hedef polyline üretiniz. Handle: " + edges[0], made);
            var alignment = (Alignment)CivilApplication.ActiveDocument.GetAlignmentIds().Cast<ObjectId>()
                .Select(id => id.GetObject(OpenMode.ForRead)).Single(a => ((Alignment)a).Name == "KVS_FILLET_" + ne.Handle);
            // 2 + 4π + 2 ≈ 16.57 m: the two 2 m extensions plus a quarter circle of radius 8
            // (8·π/2).
            Assert.Equal(2 + 8 * Math.PI / 2 + 2, alignment.Length, 6);
        }

        [Fact]
        public void JunctionChainFromFilletProfilesToTheIntersectionCorridor()
        {
            // Road A eastwards (+2 %), road B northwards (level 101), both 2 × 5 m lanes falling 10 cm to the edges.
            string a = Handle(HostSession.Type("ALIGNMENT", "Yol A5", "0", "4950,0", "5050,0", ""), "Alignment");
            // Road B's station 0 is at y = −50, so station 65 falls at y = 15.
            string b = Handle(HostSession.Type("ALIGNMENT", "Yol B5", "0", "5000,-50", "5000,50", ""), "Alignment");
            string pa = Handle(HostSession.Type("PROFILE", a, "PA", "0,100", "100,102", ""), "Profile");
            string pb = Handle(HostSession.Type("PROFILE", b, "PB", "0,101", "100,101", ""), "Profile");
            // Crown at offset 0, lane edges 5 m out and 10 cm down.
            string asm = Handle(HostSession.Type("ASSEMBLY", "Tip5", "LaneR Top 0,0=Crown 5,-0.1=ETW", "LaneL Top 0,0=Crown -5,-0.1=ETW", ""), "Assembly");
            string ca = Handle(HostSession.Type("CORRIDOR", "Koridor A5", a, pa, asm, "", ""), "Corridor");
            HostSession.Type("CORRIDOR", "Koridor B5", b, pb, asm, "", "");
            string[] edges = DrawJunction(5000);
            HostSession.Behind(new _valmeTia.KoridorMenu(), "click btnKavsakFillet", "click Tamam", string.Join(" ", edges), "OK", "close");
            // Targets come from the junction drawn at 5000, and fillet alignments are made for
            // every target in the 4900–5100 band; the profile and region steps below use them.
            var targets = Targets(4900, 5100);
            HostSession.Behind(new _valmeTia.KoridorMenu(), "click btnFilletGuzergah", string.Join(" ", targets.Select(t => t.Handle.ToString())), "OK", "close");

            var ne = targets.Single(t => t.GetPoint2dAt(1).X > 5000 && t.GetPoint2dAt(1).Y > 0);
            // Surface points nearer than a 3 m minimum are merged into the tangents around them: the south-west profile spans its whole fillet.
            var civil = CivilApplication.ActiveDocument;
            var options = new _valmeTia.FilletLinearProfileOptions { ProfileStyleId = civil.Styles.ProfileStyles[0], ProfileLabelSetId = civil.Styles.LabelSetStyles.ProfileLabelSetStyles[0], MinimumProfileSegmentLength = 3 };
            var sw = (Alignment)civil.GetAlignmentIds().Cast<ObjectId>().Select(id => id.GetObject(OpenMode.ForRead)).Single(x => ((Alignment)x).Name == "KVS_FILLET_" + targets.Single(t => t.GetPoint2dAt(1).X < 5000 && t.GetPoint2dAt(1).Y < 0).Handle);
            new _valmeTia.FilletLinearProfileService(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument, civil).CreateOrUpdateProfiles(new System.Collections.Generic.HashSet<string> { sw.Name }, options);
            var swProfile = (Profile)sw.GetProfileIds()[0].GetObject(OpenMode.ForRead);
            Assert.Equal(sw.StartingStation, swProfile.StartingStation, 6);
            Assert.Equal(sw.EndingStation, swProfile.EndingStation, 6);
            string profiles = HostSession.Behind(new _valmeTia.KoridorMenu(), "click btnFilletProfil", "OK", "close");
            // North-east: from road B's edge at station 65 (101 - 0.1) to road A's edge at station 65 (101.3 - 0.1).
            Assert.Contains("KVS_FILLET_" + ne.Handle + " → KVS_FILLET_PROFIL_" + ne.Handle + " | Koridor B5/Koridor B5 - Top (100.900) → Koridor A5/Koridor A5 - Top (101.200)", profiles);
            var fillet = (Alignment)CivilApplication.ActiveDocument.GetAlignmentIds().Cast<ObjectId>().Select(id => id.GetObject(OpenMode.ForRead)).Single(x => ((Alignment)x).Name == "KVS_FILLET_" + ne.Handle);
            var profile = (Profile)fillet.GetProfileIds()[0].GetObject(OpenMode.ForRead);
            // The NE corner (5005,5) with an 8 m tangent and a 2 m extension gives the ends
            // 5005,15 and 5015,5. On B that is station 65 at level 101 − 0.1 = 100.9. On A it is
            // station 65 from x = 4950, at 100 + 0.02·65 − 0.1 = 101.2.
            Assert.Equal(100.9, profile.ElevationAt(fillet.StartingStation), 6);
            Assert.Equal(101.2, profile.ElevationAt(fillet.EndingStation), 6);
            // A 20 m minimum segment (over the fillets' length) leaves a rebuild no tangent: it fails and the profile keeps its own.
            options.MinimumProfileSegmentLength = 20;
            // null is passed as the name set and the run must report four failures: each fillet is
            // about 16.57 m long, under the 20 m minimum.
            Assert.Equal(4, new _valmeTia.FilletLinearProfileService(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument, civil).CreateOrUpdateProfiles(null, options).FailedCount);
            Assert.Equal(100.9, profile.ElevationAt(fillet.StartingStation), 6);

            string regions = HostSession.Behind(new _valmeTia.KoridorMenu(), "click btnYolBolge", "OK", "close");
            Assert.Contains("Oluşturulan yeni region sınırı: 4", regions);
            var corridor = (Corridor)Id(ca).GetObject(OpenMode.ForRead);
            // Road A's regions split at the fillets' tangent points, not at their extended ends.
            // Station 0 is at x = 4950, the west tangents are at x = 4987 (station 37) and the
            // east ones at x = 5013 (station 63).
            Assert.Equal(new[] { 0.0, 37, 63 }, corridor.Baselines[0].BaselineRegions.Select(r => Math.Round(r.StartStation, 3)));

            // Half-road and fillet assemblies with their target slots; the mapping is saved as it stands.
            string right = Handle(HostSession.Type("ASSEMBLY", "Yarim Sag5", "LaneR Top 0,0=Crown 5,-0.1=ETW", "@Offset Width_Target", "@Elevation Outside_Elevation", ""), "Assembly");
            string left = Handle(HostSession.Type("ASSEMBLY", "Yarim Sol5", "LaneL Top 0,0=Crown -5,-0.1=ETW", "@Offset Width_Target", "@Elevation Outside_Elevation", ""), "Assembly");
            string filletAsm = Handle(HostSession.Type("ASSEMBLY", "Fillet Tip5", "LaneF Top 0,0=EDGE 5,0.1=IN", "@Offset Edge_Offset", "@Elevation Edge_Elevation", ""), "Assembly");
            // The answers give the right-half, left-half and fillet assembly handles in that
            // order.
            string made = HostSession.Behind(new _valmeTia.KoridorMenu(), "click btnKavsakKoridor", right, left, filletAsm, "click Kaydet ve Kullan", "OK", "OK", "close");
            // The road regions under two fillets (the junction's centre) are removed: the fillet corridor takes it.
            Assert.Equal(new[] { 0.0, 63 }, corridor.Baselines[0].BaselineRegions.Select(r => Math.Round(r.StartStation, 3)));
            Assert.Contains("KVS_KAVSAK_001_Yol_A5_Yol_B5 | Yol A5 + Yol B5 | Baseline: 4", made);
            var junction = CivilApplication.ActiveDocument.CorridorCollection.Select(id => (Corridor)id.GetObject(OpenMode.ForRead)).Single(c => c.Name == "KVS_KAVSAK_001_Yol_A5_Yol_B5");
            var filletBaseline = junction.Baselines.Single(bl => bl.AlignmentId == fillet.ObjectId);
            // The fillet's baseline uses the profile built above for that same fillet alignment.
            Assert.Equal(profile.ObjectId, filletBaseline.ProfileId);
            // Its offset target: the two roads' centrelines.
            var target = filletBaseline.BaselineRegions[0].GetTargets().Single(t => t.TargetType == SubassemblyLogicalNameType.OffsetTarget);
            // Both sides are sorted by handle value, so the order in which the targets were stored
            // does not matter.
            Assert.Equal(new[] { Id(a), Id(b) }.OrderBy(x => x.Handle.Value), target.TargetIds.Cast<ObjectId>().OrderBy(x => x.Handle.Value));

            // Road B erased since: the region split reports its fillets instead of failing.
            Id(b).GetObject(OpenMode.ForWrite).Erase();
            Assert.Contains("Bağlanan yol güzergahı Handle bilgisi geçersiz.", HostSession.Behind(new _valmeTia.KoridorMenu(), "click btnYolBolge", "OK", "close"));
        }

        [Fact]
        public void WideCornerRadiusShrinksToFitOnlyWhenAllowed()
        {
            // A 120° corner (wide: R 15, tangent 8.66 m) whose second road's edges are only 5 m long.
            double c = Math.Cos(Math.PI / 3), s = Math.Sin(Math.PI / 3);
            // The first road's edges run along y = 0 and y = −10 from x 2000 to 2100. The second
            // road's two edges are 5 m long and leave at 60°: one from (2100, 0), the other from
            // the point 10 m across from it.
            string[] edges =
            {
                Handle(HostSession.Type("PLINE", "2000,0", "2100,0", ""), "Polyline"),
                Handle(HostSession.Type("PLINE", "2000,-10", "2100,-10", ""), "Polyline"),
                Handle(HostSession.Type("PLINE", "2100,0", F(2100 + 5 * c) + "," + F(5 * s), ""), "Polyline"),
                Handle(HostSession.Type("PLINE", F(2100 + 10 * s) + "," + F(-10 * c), F(2100 + 10 * s + 5 * c) + "," + F(-10 * c + 5 * s), ""), "Polyline")
            };
            // With CheckBox#0 cleared, the 120° corner would need an 8.66 m tangent on 5 m edges,
            // so it is skipped and no target is drawn.
            string strict = HostSession.Behind(new _valmeTia.KoridorMenu(), "click btnKavsakFillet", "uncheck CheckBox#0", "click Tamam", string.Join(" ", edges), "OK", "close");
            Assert.Contains("Atlanan köşe: 1", strict);
            Assert.Empty(Targets(1900, 2200));

            string output = HostSession.Behind(new _valmeTia.KoridorMenu(), "click btnKavsakFillet", "click Tamam", string.Join(" ", edges), "OK", "close");
            Assert.Contains("Sığması için yarıçapı küçültülen: 1", output);
            var data = _valmeTia.AutomaticIntersectionFilletService.ReadTargetXData(Targets(1900, 2200).Single());
            Assert.Equal(120.0, double.Parse(data["CORNER_ANGLE"], System.Globalization.CultureInfo.InvariantCulture), 6);
            // For a 120° corner the tangent is R·tan(30°): R 15 needs 8.66 m, so fitting 5 m gives
            // R = 5 / tan(30°) = 5·tan(60°) ≈ 8.66.
            Assert.Equal(5 * Math.Tan(Math.PI / 3), double.Parse(data["RADIUS"], System.Globalization.CultureInfo.InvariantCulture), 6);
        }

        [Fact]
        public void ExistingJunctionCurveIsExtendedAlongBothEdgesIntoATarget()
        {
            // Edges of two roads ending 8 m from their corner (3005,5), joined by a quarter circle (centre 3013,13) drawn clockwise.
            string a = Handle(HostSession.Type("PLINE", "3060,5", "3013,5", ""), "Polyline");
            string b = Handle(HostSession.Type("PLINE", "3005,13", "3005,60", ""), "Polyline");
            // Angles −90° to −180° in 22.5° steps about (3013, 13) at radius 8 give five points,
            // from (3013, 5), the end of edge a, to (3005, 13), the start of edge b.
            var arc = new[] { -90, -112.5, -135, -157.5, -180 }.Select(d => F(3013 + 8 * Math.Cos(d * Math.PI / 180)) + "," + F(13 + 8 * Math.Sin(d * Math.PI / 180)));
            string curve = Handle(HostSession.Type(new[] { "PLINE" }.Concat(arc).Concat(new[] { "" }).ToArray()), "Polyline");
            string output = HostSession.Behind(new _valmeTia.KoridorMenu(), "click btnKavsakUzat", string.Join(" ", a, b, curve), "OK", "close");
            Assert.Contains("Mevcut dönüşlerden oluşturulan hedef: 1", output);

            var target = Targets(2900, 3100).Single();
            // Counter-clockwise: from 2 m up edge b, along the curve, to 2 m along edge a.
            Assert.Equal(7, target.NumberOfVertices);
            Assert.Equal(new Autodesk.AutoCAD.Geometry.Point2d(3005, 15), target.GetPoint2dAt(0));
            Assert.Equal(new Autodesk.AutoCAD.Geometry.Point2d(3015, 5), target.GetPoint2dAt(6));
            var data = _valmeTia.AutomaticIntersectionFilletService.ReadTargetXData(target);
            Assert.Equal("EXISTING_FILLET_EXTENDED", data["TARGET_TYPE"]);
            // The corner key is the two edge handles, ordered case-insensitively and joined by
            // "|", so it is the same whichever edge was picked first.
            Assert.Equal(string.Compare(a, b, StringComparison.OrdinalIgnoreCase) <= 0 ? a + "|" + b : b + "|" + a, data["CORNER_KEY"]);
        }

        [Fact]
        public void SurfaceRoundTripReplacesTheSurfaceByItsCleanLandXml()
        {
            // The corners of a 100 m square plus a centre point 20 m high, so the surface is four
            // triangles meeting at (50, 50).
            string surface = Handle(HostSession.Type("TINSURFACE", "Gidis", "0,0,10", "100,0,12", "100,100,15", "0,100,11", "50,50,20", ""), "TinSurface");
            string output = HostSession.Type("ExportXmlFinal", surface);
            Assert.Contains("[XML CLEAN] SourceData silindi", output);
            // The export erases the surface it started from, and a new surface named Gidis, read
            // back from the LandXML, takes its place.
            Assert.True(Id(surface).IsErased);
            var again = CivilApplication.ActiveDocument.GetSurfaceIds().Cast<ObjectId>().Select(id => (TinSurface)id.GetObject(OpenMode.ForRead)).Single(t => t.Name == "Gidis");
            Assert.Equal(4, again.GetTriangles(false).Count);
            Assert.Equal(20.0, again.FindElevationAtXY(50, 50), 6);

            // A settings folder with a space (a two-word user name): the quoted paths stay whole.
            string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            // XDG_CONFIG_HOME points at a folder whose name contains a space. The finally block
            // restores it even when the command throws.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(NewDir(), "user name"));
            try { HostSession.Type("ExportXmlFinal", again.Handle.ToString()); }
            finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config); }
            // Single throws if the second export left two surfaces named Gidis, and the rebuilt
            // surface must still have four triangles.
            Assert.Equal(4, CivilApplication.ActiveDocument.GetSurfaceIds().Cast<ObjectId>().Select(id => (TinSurface)id.GetObject(OpenMode.ForRead)).Single(t => t.Name == "Gidis").GetTriangles(false).Count);
        }
    }
}
