/*
 * Drives the infrastructure palette and its child windows through the shared host session and
 * checks what they leave in the drawing: relational tables, manholes and pipes on a line,
 * profiles, solids, excavation surfaces and catchment analyses. Most tests build a small
 * three-manhole network with BuildNetwork at their own X offset so the networks stay apart in the
 * shared drawing. They open the palette with OpenPalette, script clicks, picks and grid edits with
 * HostSession.Type, then read results back through fresh transactions. Windows are closed in
 * finally blocks, and static settings such as the naming prefix, slope mode and thread culture are
 * put back because later tests run in the same session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using _valmeTia;
using Xunit;

namespace valmeTia.Tests
{
    [Collection("host")]
    public class InfraTests
    {
        /// <summary>
        /// Evaluated on every access, so once a test opens its own drawing the helpers read that
        /// drawing and not the one before it.
        /// </summary>
        private static Database Db => Application.DocumentManager.MdiActiveDocument.Database;

        /// <summary>
        /// The caller owns the returned form and closes it in its finally block.
        /// </summary>
        private static SubStructures OpenPalette()
        {
            var form = new SubStructures();
            StandIn.FormDriver.ShowModeless(form);
            return form;
        }

        [Fact]
        public void RibbonCommandStaysBehindTheLicenceGate()
        {
            // The command must be known to the host, yet no palette may become the current form.
            string output = HostSession.Type("1E1_ALTYAPI_ARACLARI");
            Assert.DoesNotContain("Unknown command", output);
            Assert.Null(SubStructures.CurrentForm);
        }

        [Fact]
        public void PaletteLoadCreatesTheRelationalTablesAndListsBlocks()
        {
            var form = OpenPalette();
            try
            {
                Assert.Same(form, SubStructures.CurrentForm);
                using (var tr = Db.TransactionManager.StartTransaction())
                {
                    // InitForCurrentDrawing is expected to create the tables when the palette
                    // loads; here the test only reads them back and checks their header text,
                    // column counts (9 for manholes, 4 for pipes) and layer.
                    var mgr = RelationalTableManager.InitForCurrentDrawing(Db, tr);
                    Table baca = mgr.GetBacalarTable(tr, OpenMode.ForRead);
                    Assert.Equal("Baca", baca.Cells[0, 0].TextString);
                    Assert.Equal(9, baca.Columns.Count);
                    Assert.Equal(4, mgr.GetBorularTable(tr).Columns.Count);
                    Assert.Equal("1E1_DATA_TABLES", baca.Layer);
                    var bt = (BlockTable)tr.GetObject(Db.BlockTableId, OpenMode.ForRead);
                    Assert.True(bt.Has(DefaultSectionBlockBuilder.StandardTrenchBlock));
                }
                // Column 1 of dataGridView1 holds block names, and the standard trench block must
                // appear there after loading.
                var blocks = StandIn.FormDriver.AllControls(form).OfType<DataGridView>().First(g => g.Name == "dataGridView1");
                Assert.Contains(blocks.Rows.Cast<DataGridViewRow>(), r => (string)r.Cells[1].Value == DefaultSectionBlockBuilder.StandardTrenchBlock);
            }
            finally { form.Close(); }
        }
    
        /// <summary>A valley: the ground falls 0.1 per metre towards x = 50 and 0.05 per metre towards y = 0.</summary>
        private static string[] ValleyTin(string name)
        {
            // 11 x 11 points on a 10 m grid. For example (50,0) is 100, the lowest point, and
            // (0,100) is 100 + 5 + 5 = 110. Invariant culture keeps a decimal point in the
            // elevation whatever the thread culture is.
            var lines = new List<string> { "TINSURFACE", name };
            for (int x = 0; x <= 100; x += 10)
                for (int y = 0; y <= 100; y += 10)
                    lines.Add(x + "," + y + "," + (100 + 0.05 * y + 0.1 * Math.Abs(x - 50)).ToString(System.Globalization.CultureInfo.InvariantCulture));
            lines.Add("");
            return lines.ToArray();
        }

        private static HavzaAnaliziForm OpenCatchmentWindow(SubStructures palette)
        {
            // Any window left open from an earlier test is closed first, so Single finds exactly
            // the one that button9 opens.
            foreach (var f in System.Windows.Forms.Application.OpenForms.OfType<HavzaAnaliziForm>().ToList()) f.Close();
            HostSession.Type("click button9");
            return System.Windows.Forms.Application.OpenForms.OfType<HavzaAnaliziForm>().Single();
        }

        [Fact]
        public void FullSurfaceDrainageFindsTheValleyStreamAndListsTheAnalysis()
        {
            HostSession.Type(ValleyTin("Vadi"));
            var palette = OpenPalette();
            try
            {
                var window = OpenCatchmentWindow(palette);
                var surfaces = StandIn.FormDriver.AllControls(window).OfType<ComboBox>().First();
                int index = surfaces.Items.Cast<object>().ToList().FindIndex(i => i.ToString() == "Vadi");
                // The surface is chosen by its index in the first combo box, and the trailing
                // "controls" makes the output include the window's control text, where the
                // coverage line is read.
                string output = HostSession.Type("select ComboBox#0 " + index, "OK", "click TÜM YÜZEYİ ANALİZ ET", "controls");
                Assert.Contains("TIN kapsaması %100.00", output);
                using (var tr = Db.TransactionManager.StartTransaction())
                {
                    var ms = (BlockTableRecord)tr.GetObject(Db.CurrentSpaceId, OpenMode.ForRead);
                    // Stream entities are those on a layer ending in SUYOLU that carry
                    // 1E1_HYDROLOGY xdata, which keeps other entities in the shared drawing out of
                    // the check.
                    var streams = ms.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead) as Entity)
                        .Where(e => e != null && e.Layer.EndsWith("SUYOLU") && e.GetXDataForApplication("1E1_HYDROLOGY") != null).ToList();
                    Assert.NotEmpty(streams);
                    // The largest stream runs down the valley floor (x = 50) to the low edge (y = 0).
                    var main = streams.OfType<Curve>().OrderByDescending(c => c.GetDistanceAtParameter(c.EndParam)).First();
                    Assert.InRange(main.EndPoint.X, 45, 55);
                    Assert.InRange(main.EndPoint.Y, 0, 2);
                }
                var tree = StandIn.FormDriver.AllControls(window).OfType<TreeView>().Single();
                // The manager lists the analyses read back from the drawing, each with its object types.
                Assert.Contains(tree.Nodes.Cast<TreeNode>(), n => n.Nodes.Cast<TreeNode>().Any(c => c.Text.StartsWith("STREAM (")));
            }
            finally { foreach (var f in System.Windows.Forms.Application.OpenForms.OfType<HavzaAnaliziForm>().ToList()) f.Close(); palette.Close(); }
        }
    
        // ---------------- a small network: one line, three manholes, two pipes ----------------

        private const string ManholeBlock = "PARTE_BACA";

        /// <summary>
        /// The same handle text that prompts accept when a test picks an object.
        /// </summary>
        private static string H(ObjectId id) => DbHandleUtils.ToHandleString(id);

        private static ObjectId Drawn(string output)
        {
            // The last "handle=" in the output is the entity most recently reported, so multi-step
            // commands still yield the object they finished with. With no match, m.Count - 1 is -1
            // and the indexer throws.
            var m = System.Text.RegularExpressions.Regex.Matches(output, @"handle=([0-9A-F]+)");
            return DbHandleUtils.FromHandleString(Db, m[m.Count - 1].Groups[1].Value);
        }

        /// <summary>
        /// Hat is the 3D line, and Bacalar holds the manholes indexed by the line vertex they sit
        /// on.
        /// </summary>
        private sealed class Network { public ObjectId Hat; public ObjectId[] Bacalar; }

        /// <summary>
        /// The line (x0,0,100)-(x0+50,0,99)-(x0+100,0,98) drawn with 3DPOLY, a manhole type made from a square outline by the type tool,
        /// a manhole on each vertex and the two pipes between them (inverts 99.0, 98.0, 97.0) as the network editor makes them.
        /// </summary>
        private static Network BuildNetwork(double x0)
        {
            using (var tr = Db.TransactionManager.StartTransaction())
            {
                // This transaction only reads whether the manhole block exists; it is committed
                // before any drawing commands run.
                bool has = ((BlockTable)tr.GetObject(Db.BlockTableId, OpenMode.ForRead)).Has(ManholeBlock);
                tr.Commit();
                // The 1.2 x 1.2 square is drawn far from every test offset, and the block is made
                // only once per drawing. Tests that open a new drawing get it made again there.
                if (!has) CircleToPipeBlock.CreateManholeType(Drawn(HostSession.Type("PLINE", "-500.6,-500.6", "-499.4,-500.6", "-499.4,-499.4", "-500.6,-499.4", "C")), ManholeBlock);
            }
            // The empty last answer ends 3DPOLY after the three vertices.
            var net = new Network { Hat = Drawn(HostSession.Type("3DPOLY", x0 + ",0,100", (x0 + 50) + ",0,99", (x0 + 100) + ",0,98", "")) };
            using (var tr = Db.TransactionManager.StartTransaction())
            {
                var mgr = RelationalTableManager.InitForCurrentDrawing(Db, tr);
                HatTable.InsertHatRecord(Db, tr, mgr, new HatRecord { HatPolylineId = net.Hat });
                net.Bacalar = new ObjectId[3];
                for (int i = 0; i < 3; i++)
                {
                    // Each manhole goes on vertex i at (x0 + 50i, 0) and is then registered on the
                    // line with the same index, so the vertex index and the array index agree.
                    net.Bacalar[i] = NetworkEditor.CreateBacaAtPoint(new Point3d(x0 + 50 * i, 0, 101 - i), ManholeBlock, net.Hat, i, tr, Db, mgr);
                    HatTable.AddBacaToHat(Db, tr, mgr, net.Hat, net.Bacalar[i], i);
                }
                // Afterwards the line has pipes 0→1 and 1→2, which Pipes reads back with inverts
                // 99.0→98.0 and 98.0→97.0.
                NetworkBuilder.CreateNewPipesAfterSplit(Db, tr, mgr, net.Hat, 0, 2, 1, net.Bacalar[0], net.Bacalar[1], net.Bacalar[2], 100, 99.0, 97.0);
                tr.Commit();
            }
            return net;
        }

        /// <summary>Start and end invert of each pipe of the line, in vertex order.</summary>
        private static List<(int From, int To, double StartZ, double EndZ)> Pipes(ObjectId hat)
        {
            var list = new List<(int, int, double, double)>();
            using (var tr = Db.TransactionManager.StartTransaction())
            {
                var mgr = RelationalTableManager.InitForCurrentDrawing(Db, tr);
                // Every pair v < w below 10 is tried, 45 lookups. Because the loops run v then w,
                // the list comes out ordered by start vertex, and a pair without a pipe is simply
                // skipped.
                for (int v = 0; v < 10; v++)
                    for (int w = v + 1; w < 10; w++)
                        if (PipeUtils.TryGetPipeAndInvertDataByTopology(Db, tr, mgr, hat, v, w, out _, out _, out _, out double a, out double b))
                            list.Add((v, w, a, b));
            }
            return list;
        }

        private static string MText(ObjectId id)
        {
            // The transaction is disposed without a commit; these helpers only read.
            using (var tr = Db.TransactionManager.StartTransaction())
                return ((Autodesk.AutoCAD.DatabaseServices.MText)tr.GetObject(id, OpenMode.ForRead)).Text;
        }

        private static BacaRecord Record(ObjectId baca)
        {
            using (var tr = Db.TransactionManager.StartTransaction())
                return BacaTable.GetRecordByBacaId(Db, tr, RelationalTableManager.InitForCurrentDrawing(Db, tr), baca);
        }

        private static void SelectBlockRow(SubStructures palette, string block)
        {
            // Row lookup by block name in column 1, because the row order of the block grid is not
            // fixed by the test.
            var grid = StandIn.FormDriver.AllControls(palette).OfType<DataGridView>().First(g => g.Name == "dataGridView1");
            int row = grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells[1].Value == block).Index;
            HostSession.Type("select dataGridView1 " + row);
        }

        [Fact]
        public void InsertingAManholeSplitsThePipeWithTheInvertAlongItsSlope()
        {
            var net = BuildNetwork(1000);
            var palette = OpenPalette();
            try
            {
                SelectBlockRow(palette, ManholeBlock);
                // 1025,0 lies 25 m along the 1000–1050 first pipe, so its invert is 99.0 − 25/50 ×
                // 1.0 = 98.5. The new manhole becomes vertex 1 and shifts the later vertex numbers
                // up by one.
                string output = HostSession.Type("click btnBacaEkle", H(net.Hat), "1025,0");
                Assert.Contains("Baca eklendi", output);
                var pipes = Pipes(net.Hat);
                Assert.Equal(new[] { (0, 1), (1, 2), (2, 3) }, pipes.Select(p => (p.From, p.To)));
                Assert.Equal(99.0, pipes[0].StartZ, 3);
                Assert.Equal(98.5, pipes[0].EndZ, 3);   // a quarter of the way down the 99.0 -> 98.0 pipe
                Assert.Equal(98.5, pipes[1].StartZ, 3);
                Assert.Equal(97.0, pipes[2].EndZ, 3);
            }
            finally { palette.Close(); }
        }

        [Fact]
        public void DeletingAMiddleManholeJoinsItsTwoPipes()
        {
            var net = BuildNetwork(2000);
            var palette = OpenPalette();
            try
            {
                // Removing vertex 1 leaves one pipe from the old first manhole (99.0) to the old
                // last one (97.0), renumbered 0→1.
                string output = HostSession.Type("click btnBacaSil", H(net.Bacalar[1]));
                Assert.Contains("Baca silindi", output);
                var pipes = Pipes(net.Hat);
                Assert.Single(pipes);
                Assert.Equal((0, 1, 99.0, 97.0), (pipes[0].From, pipes[0].To, Math.Round(pipes[0].StartZ, 3), Math.Round(pipes[0].EndZ, 3)));
                Assert.True(net.Bacalar[1].IsErased);
            }
            finally { palette.Close(); }
        }

        [Fact]
        public void InfraTableSavesTheEditedNamesAndCoverLevels()
        {
            var net = BuildNetwork(3000);
            var palette = OpenPalette();
            try
            {
                // button8 opens the infrastructure table window; it is closed inside the try
                // because the finally closes only the palette.
                HostSession.Type("click button8");
                var table = System.Windows.Forms.Application.OpenForms.OfType<AltyapiTabloFormu>().Single();
                HostSession.Type("click btnHatSec", H(net.Hat));
                var grid = StandIn.FormDriver.AllControls(table).OfType<DataGridView>().Single();
                Assert.Equal(3, grid.Rows.Count);
                // Row 1 is the middle manhole, whose incoming invert is the 98.0 end of the first
                // pipe, shown with three decimals.
                Assert.Equal("98.000", grid.Rows[1].Cells["GirisAkar"].Value);
                // Each "cell" answer is grid, row, column and value: column 1 is the name and
                // column 5 the cover; btnKaydet writes both back to the manhole's texts.
                HostSession.Type("cell gridBacalar 1 1 K2", "cell gridBacalar 1 5 103.25", "click btnKaydet");
                Assert.Equal("K2", MText(Record(net.Bacalar[1]).BacaAdiMtextId).Trim());
                Assert.Contains("103.25", MText(Record(net.Bacalar[1]).KapakMtextId));
                table.Close();
            }
            finally { palette.Close(); }
        }

        [Fact]
        public void ManholeEditRenamesAndSetsTheCoverAndFloor()
        {
            var net = BuildNetwork(4000);
            var palette = OpenPalette();
            try
            {
                // The floor is typed as 96.80, yet the cover text is expected to show 97.00 from
                // the pipes instead.
                string output = HostSession.Type("click button10", H(net.Bacalar[2]), "set txtName B-SON", "set txtKapak 100.50", "set txtTaban 96.80", "click btnOk");
                Assert.Contains("B-SON", MText(Record(net.Bacalar[2]).BacaAdiMtextId));
                string cover = MText(Record(net.Bacalar[2]).KapakMtextId);
                Assert.Contains("100.50", cover);
                Assert.Contains("97.00", cover);   // the floor text follows the lowest pipe invert at this manhole
            }
            finally { palette.Close(); }
        }

        [Fact]
        public void ManholeNameDecisionSkipsNamesInUse()
        {
            var net = BuildNetwork(5000);
            using (var tr = Db.TransactionManager.StartTransaction())
            {
                // Naming manhole 0 "ZZ1" makes that name taken, so a request for prefix ZZ must
                // move on to ZZ2.
                var rec = BacaTable.GetRecordByBacaId(Db, tr, RelationalTableManager.InitForCurrentDrawing(Db, tr), net.Bacalar[0]);
                ((Autodesk.AutoCAD.DatabaseServices.MText)tr.GetObject(rec.BacaAdiMtextId, OpenMode.ForWrite)).Contents = "ZZ1";
                tr.Commit();
            }
            var palette = OpenPalette();
            try
            {
                // CurrentPrefix is static and shared, so the finally sets it back to "MH" for
                // later tests.
                SubStructures.CurrentPrefix = "ZZ";
                string output = HostSession.Type("TEST_BACA_ADI");
                Assert.Contains("Requested=ZZ", output);
                Assert.Contains("Final=ZZ2", output);
            }
            finally { SubStructures.CurrentPrefix = "MH"; palette.Close(); }
        }

        [Fact]
        public void LineSolidsUpdateSweepsEachPipe()
        {
            var net = BuildNetwork(6000);
            using (var tr = Db.TransactionManager.StartTransaction())
            {
                var mgr = RelationalTableManager.InitForCurrentDrawing(Db, tr);
                for (int v = 0; v < 2; v++)
                {
                    // Each pipe gets a 400 diameter and a new diameter text whose handle is saved
                    // on the record, the data the solid update reads for the sweep radius.
                    BoruRecord rec = BoruTable.GetRecordAtRow(Db, tr, mgr, BoruTable.FindRowByTopology(Db, tr, mgr, net.Hat, v, v + 1));
                    rec.Diameter = 400;
                    var mt = new Autodesk.AutoCAD.DatabaseServices.MText { Contents = "Ø400" };
                    ((BlockTableRecord)tr.GetObject(Db.CurrentSpaceId, OpenMode.ForWrite)).AppendEntity(mt);
                    tr.AddNewlyCreatedDBObject(mt, true);
                    rec.DiameterMtextHandle = H(mt.ObjectId);
                    BoruTable.UpdateBoruRecord(Db, tr, mgr, rec);
                }
                tr.Commit();
            }
            var palette = OpenPalette();
            try
            {
                string output = HostSession.Type("click button21", H(net.Hat));
                Assert.Contains("2 boru", output);
                using (var tr = Db.TransactionManager.StartTransaction())
                {
                    var ms = (BlockTableRecord)tr.GetObject(Db.CurrentSpaceId, OpenMode.ForRead);
                    var solids = ms.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<Solid3d>()
                        .Where(sd => sd.Layer == "1E1_INFRA_SOLID_PIPE" && sd.GeometricExtents.MinPoint.X >= 5999).ToList();
                    Assert.Equal(2, solids.Count);
                    // A 0.4 m pipe swept over 50 m: pi * 0.2^2 * 50
                    Assert.InRange(solids[0].MassProperties.Volume, 6.2, 6.4);
                }
                // "Solidleri Sil" with "Tüm" removes every infrastructure solid and hides their layers.
                HostSession.Type("click button16", "Tüm", "Evet");
                // Checks on the OnLayers result: no entity left on a layer starting with
                // 1E1_INFRA_SOLID may still be live.
                Assert.DoesNotContain(OnLayers("1E1_INFRA_SOLID"), e => !e.IsErased);
            }
            finally { palette.Close(); }
        }
    
        /// <summary>The top of the first manhole's wall in the drawn dynamic profile (its lines at x = 12000).</summary>
        private static double FirstWallTop()
        {
            using (var tr = Db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(Db.CurrentSpaceId, OpenMode.ForRead);
                // Profile lines are told apart by their 1E1_DYNPROFILE xdata; the first wall is
                // the vertical line at the X of the picked insertion point 12000.
                return ms.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<Line>()
                    .Where(l => l.GetXDataForApplication("1E1_DYNPROFILE") != null && Math.Abs(l.StartPoint.X - 12000) < 1e-6).Max(l => l.EndPoint.Y);
            }
        }

        [Fact]
        public void DrawnProfileIsRedrawnWithTheNewCoverLevel()
        {
            var net = BuildNetwork(12000);
            var palette = OpenPalette();
            try
            {
                Assert.Contains("Profil çizildi", HostSession.Type("click PROFİL ÇİZDİR", H(net.Hat), "12000,100"));
                // Elevations from the lowest invert (97) up, exaggerated 10 times: the cover 101 at 100 + 4 x 10.
                Assert.Equal(140.0, FirstWallTop(), 6);
                // The first manhole's cover is raised from 101 to 102.5 by the edit dialog; the
                // drawn profile does not follow until it is updated.
                HostSession.Type("click button10", H(net.Bacalar[0]), "set txtKapak 102.50", "click btnOk");
                ObjectId drawn;
                using (var tr = Db.TransactionManager.StartTransaction())
                    drawn = ((BlockTableRecord)tr.GetObject(Db.CurrentSpaceId, OpenMode.ForRead)).Cast<ObjectId>()
                        .Last(id => tr.GetObject(id, OpenMode.ForRead) is Line l && l.GetXDataForApplication("1E1_DYNPROFILE") != null);
                Assert.Contains("Profil güncellendi", HostSession.Type("click button17", H(drawn)));
                // The update erases the old profile and draws a new one, so the held id is erased
                // and FirstWallTop reads the new lines.
                Assert.True(drawn.IsErased);
                Assert.Equal(155.0, FirstWallTop(), 6);   // 100 + (102.5 - 97) x 10
            }
            finally { palette.Close(); }
        }

        [Fact]
        public void RotatingAManholeTurnsItsBlockToThePickedDirection()
        {
            var net = BuildNetwork(7000);
            var palette = OpenPalette();
            try
            {
                // Manhole 1 sits at (7050,0); the picked 7050,10 lies straight up in +Y, an angle
                // of π/2 from the X axis.
                HostSession.Type("click button18", H(net.Bacalar[1]), "7050,10");
                using (var tr = Db.TransactionManager.StartTransaction())
                    Assert.Equal(Math.PI / 2, ((BlockReference)tr.GetObject(net.Bacalar[1], OpenMode.ForRead)).Rotation, 6);
            }
            finally { palette.Close(); }
        }

        [Fact]
        public void FlippingAnInfoSetMirrorsItsCircleAcrossTheLine()
        {
            var net = BuildNetwork(8000);
            Point3d before;
            using (var tr = Db.TransactionManager.StartTransaction())
                before = ((Circle)tr.GetObject(Record(net.Bacalar[1]).CemberId, OpenMode.ForRead)).Center;
            var palette = OpenPalette();
            try
            {
                // "*cancel*" ends the prompt after the one manhole is flipped.
                HostSession.Type("click button19", "BacaSec", H(net.Bacalar[1]), "*cancel*");
                using (var tr = Db.TransactionManager.StartTransaction())
                {
                    Point3d after = ((Circle)tr.GetObject(Record(net.Bacalar[1]).CemberId, OpenMode.ForRead)).Center;
                    // The info set goes to the opposite side of the manhole (8050,0).
                    Assert.Equal(2 * 8050 - before.X, after.X, 3);
                    // A point reflection through (8050,0): X becomes 2 × 8050 − X and Y changes
                    // sign. A centre at (8052,3), for example, would go to (8048,−3).
                    Assert.Equal(-before.Y, after.Y, 3);
                }
            }
            finally { palette.Close(); }
        }

        [Fact]
        public void NetworkCatchmentAddsUpstreamAreasToTheOutlet()
        {
            var net = BuildNetwork(9000);
            // Two 20 x 10 catchments, one around each upstream manhole.
            var a = Drawn(HostSession.Type("PLINE", "8990,-5", "9010,-5", "9010,5", "8990,5", "C"));
            var b = Drawn(HostSession.Type("PLINE", "9040,-5", "9060,-5", "9060,5", "9040,5", "C"));
            var palette = OpenPalette();
            try
            {
                var window = OpenCatchmentWindow(palette);
                HostSession.Type("click Çıkış Bacasını Seç", H(net.Bacalar[2]), "click Havza Sınırlarını Seç", H(a) + " " + H(b), "click ANALİZ ET");
                var nodes = StandIn.FormDriver.AllControls(window).OfType<DataGridView>().First();
                var outlet = nodes.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["NodeHandle"].Value == H(net.Bacalar[2]));
                // The grid value is parsed with the current culture and any number style because
                // it is display text.
                Assert.Equal(400.0, double.Parse(Convert.ToString(outlet.Cells["CumulativeArea"].Value), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture), 3);
            }
            finally { foreach (var f in System.Windows.Forms.Application.OpenForms.OfType<HavzaAnaliziForm>().ToList()) f.Close(); palette.Close(); }
        }
    
        [Fact]
        public void ExcavationFollowsTheDrawnTrenchBottomAndBackfillLeavesOutPipesAndManholes()
        {
            // Its own drawing: the excavation is built for every network in the drawing.
            StandIn.Host.OpenDrawing();
            var lines = new List<string> { "TINSURFACE", "Zemin" };
            // A flat ground at 101: x 9980 to 10120 and y −40 to 40 on a 20 m grid, 40 points,
            // wide enough for the slopes at both ends.
            for (int x = 9980; x <= 10120; x += 20)
                for (int y = -40; y <= 40; y += 20) lines.Add(x + "," + y + ",101");
            lines.Add("");
            HostSession.Type(lines.ToArray());
            var net = BuildNetwork(10000);
            // A 0.15 radius circle makes the 300 PVC SN8 pipe type assigned below.
            CircleToPipeBlock.CreatePipeType(Drawn(HostSession.Type("CIRCLE", "9990,-30", "0.15")), 300, "PVC", "SN8");
            // A trench section block as the drawing holds it: the bottom, 1 m wide, drawn 0.75 m under the block origin (the invert).
            ObjectId section;
            using (var tr = Db.TransactionManager.StartTransaction())
            {
                var btr = new BlockTableRecord { Name = "PARTE_KESIT" };
                ((BlockTable)tr.GetObject(Db.BlockTableId, OpenMode.ForWrite)).Add(btr);
                tr.AddNewlyCreatedDBObject(btr, true);
                var bottom = new Polyline();
                bottom.AddVertexAt(0, new Point2d(-0.3, -0.75), 0, 0, 0);
                bottom.AddVertexAt(1, new Point2d(0.7, -0.75), 0, 0, 0);
                btr.AppendEntity(bottom);
                tr.AddNewlyCreatedDBObject(bottom, true);
                // The section reference stands at (10000,60), clear of the trench, and is picked
                // by its id later.
                var br = new BlockReference(new Point3d(10000, 60, 0), btr.ObjectId);
                ((BlockTableRecord)tr.GetObject(Db.CurrentSpaceId, OpenMode.ForWrite)).AppendEntity(br);
                tr.AddNewlyCreatedDBObject(br, true);
                section = br.ObjectId;
                tr.Commit();
            }
            var palette = OpenPalette();
            try
            {
                var surfaces = StandIn.FormDriver.AllControls(palette).OfType<ListBox>().First(l => l.Name == "listBox1");
                int index = surfaces.Items.Cast<object>().ToList().FindIndex(i => i.ToString() == "Zemin");
                // The infrastructure table: the covers at the ground (101) and both pipes of the new type.
                HostSession.Type("click button8", "click btnHatSec", H(net.Hat), "cell gridBacalar 0 5 101", "cell gridBacalar 1 5 101", "cell gridBacalar 2 5 101",
                    "cell gridBacalar 0 8 Boru-300-PVC-SN8", "cell gridBacalar 1 8 Boru-300-PVC-SN8", "click btnKaydet");
                System.Windows.Forms.Application.OpenForms.OfType<AltyapiTabloFormu>().Single().Close();
                // Column 3 of the section definition grid names the role of the block's polyline,
                // here the trench bottom that sets the excavation depth.
                HostSession.Type("click btnTipKesit", "click TIPKESİT BLOCK SEÇ", H(section), "cell DataGridView#0 0 3 Kazı Tabanı", "click TANIMI KAYDET");
                string output = HostSession.Type("select listBox1 " + index, "click btnKaziUret", "click btnHacim", "10000,100");
                // Group 1 is the cut volume and group 2 the backfill; the fill figure between them
                // is not read.
                var volumes = System.Text.RegularExpressions.Regex.Match(output, @"Kazı: ([0-9.]+) m³, dolgu: [0-9.]+ m³, geri dolgu: ([0-9.]+) m³");
                double cut = double.Parse(volumes.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                // By hand: ground 101, bottom 0.75 m under the inverts 99 -> 97, so the depth h runs from 2.75 to 4.75 over 100 m; cut slopes 1:1.
                // Along the trench the section is 1 h + h²: 100 (3.75 + (4.75³ - 2.75³) / 6) = 1814.58; each end adds its slope face h²/2 and
                // two corners h³/6: 15.06 + 42.66. Total 1872.3 (with the bottom at the invert it would be 1267.3).
                Assert.InRange(cut, 1872.3 * 0.99, 1872.3 * 1.01);
                // Backfill: the cut less two 0.3 m pipes 50.01 m long (7.070) and three 1.2 x 1.2 manholes from the covers (101) to their floors
                // 99, 98, 97 (1.44 x 9 = 12.960).
                Assert.Equal(cut - 20.03, double.Parse(volumes.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture), 2);
                // The bottom runs from 0.3 m left (+Y) to 0.7 m right (-Y) of the pipe: at Y = 0.5 the 1:1 slope has risen 0.2 m.
                using (var tr = Db.TransactionManager.StartTransaction())
                {
                    var kazi = ((BlockTableRecord)tr.GetObject(Db.CurrentSpaceId, OpenMode.ForRead)).Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead))
                        .OfType<Autodesk.Civil.DatabaseServices.TinSurface>().Single(t => t.Name.StartsWith("1E1_KAZI"));
                    // At Y = −0.5 the point still lies on the 0.7 m right half of the bottom, so
                    // the difference is only the 0.2 m rise on the left slope.
                    Assert.Equal(0.2, kazi.FindElevationAtXY(10050, 0.5) - kazi.FindElevationAtXY(10050, -0.5), 3);
                }
            }
            finally { palette.Close(); }
        }
    
        [Fact]
        public void WaterDropPathRunsDownToTheValleyFloor()
        {
            HostSession.Type(ValleyTin("Vadi"));
            var palette = OpenPalette();
            try
            {
                var window = OpenCatchmentWindow(palette);
                var surfaces = StandIn.FormDriver.AllControls(window).OfType<ComboBox>().First();
                int index = surfaces.Items.Cast<object>().ToList().FindIndex(i => i.ToString() == "Vadi");
                // Picking 20,80 starts the drop at 100 + 4 + 3 = 107 on the valley TIN.
                HostSession.Type("select ComboBox#0 " + index, "OK", "click Noktasal Çıkış Seç", "20,80", "click Su Akış Yolunu Çiz");
                using (var tr = Db.TransactionManager.StartTransaction())
                {
                    var ms = (BlockTableRecord)tr.GetObject(Db.CurrentSpaceId, OpenMode.ForRead);
                    var path = ms.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<Polyline3d>()
                        .Last(p => Math.Abs(p.StartPoint.X - 20) < 1e-6 && Math.Abs(p.StartPoint.Y - 80) < 1e-6);
                    // Steepest descent goes across the valley side to the floor (x = 50) and down it.
                    Assert.InRange(path.EndPoint.X, 47, 53);
                    Assert.True(path.EndPoint.Z < path.StartPoint.Z - 3);
                }
                // Picked under a UCS moved 10 m east: the outlet is the same world point.
                var ed = Application.DocumentManager.MdiActiveDocument.Editor;
                // With the UCS shifted 10 m east, the typed 10,80 is the world point (20,80), and
                // the window must report world coordinates. The UCS is reset in the finally so
                // later picks are not shifted.
                ed.CurrentUserCoordinateSystem = Matrix3d.Displacement(new Vector3d(10, 0, 0));
                try { Assert.Contains("X=20  Y=80", HostSession.Type("click Noktasal Çıkış Seç", "10,80", "controls")); }
                finally { ed.CurrentUserCoordinateSystem = Matrix3d.Identity; }
            }
            finally { foreach (var f in System.Windows.Forms.Application.OpenForms.OfType<HavzaAnaliziForm>().ToList()) f.Close(); palette.Close(); }
        }

        [Fact]
        public void DepressionsFillToTheirSpillLevelOrStaySinks()
        {
            // A 40 x 40 plane falling 0.1 per metre to the west with a 1 m deep cone-shaped pit at (20,20).
            Func<double, double, double?> ground = (x, y) =>
            {
                // r is the distance from the pit centre; inside r < 5 the cone lowers the plane by
                // up to 1 m at the centre.
                double r = Math.Sqrt((x - 20) * (x - 20) + (y - 20) * (y - 20));
                // Along any ray the ground is 101 + r(0.2 − 0.1 cos θ), lowest at the west rim:
                // (15,20) gives 101.5 against 101 at (20,20), so the pit spills at about 101.5
                // with a depth near 0.5.
                return 100 + 0.1 * x - (r < 5 ? 1.0 * (1 - r / 5) : 0);
            };
            var options = new GridHydrologyOptions
            {
                MinX = 0, MinY = 0, MaxX = 40, MaxY = 40, CellSize = 1, FillDepressions = true, DetectPonding = true,
                MinimumPondingDepth = 0.05, MinimumPondingArea = 1, UseFullPondingExtent = true,
                StreamThresholdArea = 50, BasinThresholdArea = 200, MainBasinThresholdArea = 800,
            };
            // The third argument is passed as null; the model comes from the ground function
            // sampled on the 1 m grid.
            GridHydrologyModel filled = GridHydrologyEngine.Analyze(options, ground, null);
            var pit = Assert.Single(filled.Depressions);
            Assert.InRange(pit.LowPoint.X, 19, 21);
            Assert.True(pit.MaximumDepth > 0.2 && pit.MaximumDepth < 1.0);
            Assert.True(pit.SpillElevation > pit.MinimumElevation);
            // Every valid cell must be either covered by the drainage or counted as unassigned
            // after repair.
            Assert.Equal(filled.ValidCellCount, filled.CoveredCellCount + filled.UnassignedCellCountAfterRepair);

            // The same options object is reused with only the filling switched off, so the two
            // runs differ in that setting alone.
            options.FillDepressions = false;
            GridHydrologyModel sinks = GridHydrologyEngine.Analyze(options, ground, null);
            // Without filling, the pit keeps the water that reaches it: fewer cells reach the west edge.
            Assert.True(sinks.CoveredCellCount < filled.CoveredCellCount);
        }

        [Fact]
        public void StyleGridEditChangesTheCurrentStyleAndKeepsItInTheDrawing()
        {
            var palette = OpenPalette();
            try
            {
                var grid = StandIn.FormDriver.AllControls(palette).OfType<DataGridView>().First(g => g.Name == "dataGridView3");
                // The row of the current style is edited, so the change must reach
                // InfraStyleManager.Current.
                int row = InfraStyleManager.CurrentIndex;
                int col = grid.Columns["BacaAdi_Height"].Index;
                HostSession.Type("cell dataGridView3 " + row + " " + col + " 0.75");
                Assert.Equal(0.75, InfraStyleManager.Current.BacaAdi.Height, 6);
                // Overwriting the value in memory and loading it back shows that 0.75 was stored
                // in the drawing, not only in the current style.
                InfraStyleManager.Current.BacaAdi.Height = 0.25;
                Assert.True(InfraStyleRegistry.LoadFromDrawing(Db));
                Assert.Equal(0.75, InfraStyleManager.Current.BacaAdi.Height, 6);
                // Saved on a Turkish system (decimal comma), read back on an English one.
                var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
                // The edit is written under tr-TR, where the decimal separator is a comma.
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("tr-TR");
                try { HostSession.Type("cell dataGridView3 " + row + " " + col + " 0.5"); }
                finally { System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US"); }
                Assert.True(InfraStyleRegistry.LoadFromDrawing(Db));
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
                Assert.Equal(0.5, InfraStyleManager.Current.BacaAdi.Height, 6);
            }
            finally { palette.Close(); }
        }

        [Fact]
        public void SlopeCaptionsShowHowTheSlopeIsPrinted()
        {
            // Checking a radio button changes the shared slope mode, so the finally restores the
            // saved one.
            var mode = InfraStyleManager.Current.PipeSlopeMode;
            var palette = OpenPalette();
            try
            {
                foreach (string radio in new[] { "radioButton6", "radioButton9" })
                {
                    HostSession.Type("check " + radio);
                    // A 1/200 slope (0.005), printed in the chosen notation, is the caption with n = 200.
                    Assert.Equal(StandIn.FormDriver.AllControls(palette).Single(c => c.Name == radio).Text, "Eğim " + PipeUtils.FormatPipeSlope(0.005).Replace("200", "n"));
                }
            }
            finally { InfraStyleManager.Current.PipeSlopeMode = mode; palette.Close(); }
        }

        [Fact]
        public void PipeTypesFromBlockNamesAreRegisteredAndFiltered()
        {
            // A 0.2 m square, registered as type 200 PVC SN8 under the block name
            // Boru-200-PVC-SN8.
            CircleToPipeBlock.CreatePipeType(Drawn(HostSession.Type("PLINE", "-600,-600", "-599.8,-600", "-599.8,-599.8", "-600,-599.8", "C")), 200, "PVC", "SN8");
            var palette = OpenPalette();
            try
            {
                // textBox2 is the material filter and button5 applies it; the HDPE filter
                // afterwards must hide the PVC row.
                HostSession.Type("set textBox2 PVC", "click button5");
                var grid = StandIn.FormDriver.AllControls(palette).OfType<DataGridView>().First(g => g.Name == "dataGridView2");
                var row = grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["colBlockName"].Value == "Boru-200-PVC-SN8");
                Assert.Equal("200", row.Cells["colDiameter"].Value);
                Assert.Equal("PVC", row.Cells["colMaterial"].Value);
                HostSession.Type("set textBox2 HDPE", "click button5");
                Assert.DoesNotContain(grid.Rows.Cast<DataGridViewRow>(), r => (string)r.Cells["colBlockName"].Value == "Boru-200-PVC-SN8");
            }
            finally { palette.Close(); }
        }

        [Fact]
        public void ClashCheckTakesEachPipeTypesDiameterInMillimetres()
        {
            StandIn.Host.OpenDrawing();
            var lines = new[] { BuildNetwork(0), BuildNetwork(101) };
            // A 1.25 radius circle gives the 2500 mm concrete type; as the method name says, the
            // clash check must read its diameter as 2500 mm, i.e. 2.5 m.
            CircleToPipeBlock.CreatePipeType(Drawn(HostSession.Type("CIRCLE", "-10,-30", "1.25")), 2500, "BETON", "C30");
            var palette = OpenPalette();
            try
            {
                HostSession.Type("click button8");
                foreach (var line in lines)
                    HostSession.Type("click btnHatSec", H(line.Hat), "cell gridBacalar 0 8 Boru-2500-BETON-C30", "cell gridBacalar 1 8 Boru-2500-BETON-C30", "click btnKaydet");
                System.Windows.Forms.Application.OpenForms.OfType<AltyapiTabloFormu>().Single().Close();
                // 2.5 m pipes clash where each line's two pipes meet and across the 2.24 m from the first line's end (100,0,97) to the second's start (101,0,99).
                Assert.Contains("Pair sayısı: 3 |", HostSession.Type("click btnCakisma"));
            }
            finally { palette.Close(); }
        }

        [Fact]
        public void AnErasedRelationalTableIsMadeAgain()
        {
            using (var tr = Db.TransactionManager.StartTransaction())
            {
                var mgr = RelationalTableManager.InitForCurrentDrawing(Db, tr);
                // The table is erased and committed in one transaction; the next initialization
                // must notice the erasure.
                mgr.GetHatlarTable(tr).Erase();
                tr.Commit();
            }
            using (var tr = Db.TransactionManager.StartTransaction())
            {
                var mgr = RelationalTableManager.InitForCurrentDrawing(Db, tr);
                Table hat = mgr.GetHatlarTable(tr, OpenMode.ForRead);
                Assert.False(hat.IsErased);
                // The new table holds only its header row, with "Bacalar" in column 1.
                Assert.Equal(1, hat.Rows.Count);
                Assert.Equal("Bacalar", hat.Cells[0, 1].TextString);
            }
        }
    
        [Fact]
        public void PhaseOneWritesTheTrenchBottomAsAFeatureLineUnderEachTypedPipeAndGradesTheExcavation()
        {
            // Its own drawing, the ground's points on both sides of the origin.
            StandIn.Host.OpenDrawing();
            var lines = new List<string> { "TINSURFACE", "Faz1" };
            for (int x = -30; x <= 130; x += 20)
                for (int y = -30; y <= 30; y += 20) lines.Add(x + "," + y + ",101");
            lines.Add("");
            HostSession.Type(lines.ToArray());
            var net = BuildNetwork(0);
            using (var tr = Db.TransactionManager.StartTransaction())
            {
                var mgr = RelationalTableManager.InitForCurrentDrawing(Db, tr);
                for (int v = 0; v < 2; v++)
                {
                    BoruRecord rec = BoruTable.GetRecordAtRow(Db, tr, mgr, BoruTable.FindRowByTopology(Db, tr, mgr, net.Hat, v, v + 1));
                    // PARTE_KANAL links both pipes to the excavation type added below.
                    rec.PipeType = "PARTE_KANAL";
                    BoruTable.UpdateBoruRecord(Db, tr, mgr, rec);
                }
                tr.Commit();
            }
            // The types are loaded, extended and saved back to the drawing before the palette
            // opens.
            var store = _valmeTia.SubStructureModulu.Persistence.ExcavationFormationTypeRepository.Load(Db);
            store.PipeTypes.Add(new _valmeTia.SubStructureModulu.Domain.PipeExcavationTypeDefinition
            {
                Name = "Kanal", PipeType = "PARTE_KANAL", BottomWidth = 1.0, InvertToLeanConcreteTop = 0.1, LeanConcreteThickness = 0.1, WorkingClearance = 0.5
            });
            store.ManholeTypes.Add(new _valmeTia.SubStructureModulu.Domain.ManholeExcavationTypeDefinition
            {
                Name = "Baca", ManholeBlockName = ManholeBlock, LeanConcreteThickness = 0.1, WorkingClearance = 0.5
            });
            _valmeTia.SubStructureModulu.Persistence.ExcavationFormationTypeRepository.Save(Db, store);
            var palette = OpenPalette();
            try
            {
                HostSession.Type("click btnKaziFaz1", "click KAZI TABANLARINI ÜRET / GÜNCELLE");
                var window = System.Windows.Forms.Application.OpenForms.OfType<_valmeTia.SubStructureModulu.UI.ExcavationFormationPhase1Form>().Single();
                using (var tr = Db.TransactionManager.StartTransaction())
                {
                    var ms = (BlockTableRecord)tr.GetObject(Db.CurrentSpaceId, OpenMode.ForRead);
                    var bottoms = ms.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<Autodesk.Civil.DatabaseServices.FeatureLine>()
                        .Where(f => f.Layer == "PELNEVIO_KAZI_BORU_TABAN").ToList();
                    Assert.Equal(2, bottoms.Count);
                    var first = bottoms.OrderBy(f => f.GeometricExtents.MinPoint.X).First().GeometricExtents;
                    // 1 m wide under the first pipe (inverts 99.0 -> 98.0), 0.2 m below the invert.
                    Assert.Equal(-0.5, first.MinPoint.Y, 3);
                    Assert.Equal(0.5, first.MaxPoint.Y, 3);
                    // The first pipe's low invert 98.0, less 0.1 to the lean concrete top and 0.1
                    // of concrete thickness, gives 97.8.
                    Assert.Equal(97.8, first.MinPoint.Z, 3);
                }
                var combos = StandIn.FormDriver.AllControls(window).OfType<ComboBox>().ToList();
                // The combo that lists the surface is found by its items, and the surface is then
                // selected by its index in that combo.
                int k = combos.FindIndex(c => c.Items.Cast<object>().Any(i => i.ToString() == "Faz1"));
                HostSession.Type("select ComboBox#" + k + " " + combos[k].Items.Cast<object>().ToList().FindIndex(i => i.ToString() == "Faz1"), "click ŞEVLİ KAZI YÜZEYİNİ ÜRET / GÜNCELLE");
                using (var tr = Db.TransactionManager.StartTransaction())
                {
                    var ms = (BlockTableRecord)tr.GetObject(Db.CurrentSpaceId, OpenMode.ForRead);
                    var graded = ms.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<Autodesk.Civil.DatabaseServices.TinSurface>()
                        .Single(t => t.Name == "PELNEVIO_ALTYAPI_KAZI").Vertices.Cast<Autodesk.Civil.DatabaseServices.TinSurfaceVertex>().Select(v => v.Location).ToList();
                    // The pipes' working bottom runs 0.5 m past the pipe ends at 98.8 and 96.8 (0.2 m under the inverts 99 and 97), the
                    // manholes' 1.1 m round their centres at 98.9 and 96.9 (0.1 m under the floors 99 and 97); from there 1:1 slopes rise to
                    // the ground (101): 2.1 m before x = -1.1, 4.1 m past x = 101.1 and 1 + 4.2 m beside the deep end.
                    Assert.Equal(-3.2, graded.Min(p => p.X), 3);
                    // The manhole allowance 1.1 is half of the 1.2 m square plus the 0.5 working
                    // clearance.
                    Assert.Equal(105.2, graded.Max(p => p.X), 3);
                    Assert.Equal(5.2, graded.Max(p => p.Y), 1);
                    Assert.Equal(96.8, graded.Min(p => p.Z), 3);
                    Assert.Equal(101.0, graded.Max(p => p.Z), 3);
                }
                window.Close();
            }
            finally { palette.Close(); }
        }
    
        /// <summary>Opens the catchment window from the palette and runs the full-surface drainage on the valley TIN.</summary>
        private static HavzaAnaliziForm AnalyseValley()
        {
            HostSession.Type(ValleyTin("Vadi"));
            // Only the host session opens the window, so no palette instance is passed.
            var window = OpenCatchmentWindow(null);
            var surfaces = StandIn.FormDriver.AllControls(window).OfType<ComboBox>().First();
            int index = surfaces.Items.Cast<object>().ToList().FindIndex(i => i.ToString() == "Vadi");
            // The window is returned open; callers close every catchment window in their finally.
            HostSession.Type("select ComboBox#0 " + index, "OK", "click TÜM YÜZEYİ ANALİZ ET");
            return window;
        }

        private static List<Entity> OnLayers(string prefix)
        {
            using (var tr = Db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(Db.CurrentSpaceId, OpenMode.ForRead);
                // The transaction is disposed before the list is used, so callers read only
                // properties already held by the entities.
                return ms.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead) as Entity).Where(e => e != null && e.Layer.StartsWith(prefix)).ToList();
            }
        }

        [Fact]
        public void RouteSuggestionFollowsTheDrainageNetwork()
        {
            var palette = OpenPalette();
            try
            {
                var window = AnalyseValley();
                // Entities already on the layer are counted and skipped, since the shared drawing
                // keeps suggestions from earlier runs and new ones are appended after them.
                int before = OnLayers("1E1_ALTYAPI_ONERI").Count;
                HostSession.Type("click ALTYAPI GÜZERGÂHI ÖNER");
                var lines = OnLayers("1E1_ALTYAPI_ONERI").Skip(before).OfType<Curve>().ToList();
                Assert.NotEmpty(lines);
                // The main line runs down the valley floor to the low edge.
                var main = lines.OrderByDescending(c => c.GetDistanceAtParameter(c.EndParam)).First();
                Assert.InRange(main.EndPoint.X, 45, 55);
                Assert.InRange(main.EndPoint.Y, 0, 2);
            }
            finally { foreach (var f in System.Windows.Forms.Application.OpenForms.OfType<HavzaAnaliziForm>().ToList()) f.Close(); palette.Close(); }
        }

        [Fact]
        public void RoadCrossingTheValleyStreamGetsAnIntersectionMarker()
        {
            var palette = OpenPalette();
            try
            {
                var window = AnalyseValley();
                // The road is the line y = 40 from X 0 to 100, crossing the valley floor at
                // (50,40).
                var road = Drawn(HostSession.Type("LINE", "0,40", "100,40"));
                HostSession.Type("click Yol / Objeleri Seç", H(road), "click KESİŞİMLERİ BUL");
                var markers = OnLayers("1E1_SUYOLU_KESISIM").Where(e => e.GetXDataForApplication("1E1_HYDROLOGY") != null).ToList();
                Assert.NotEmpty(markers);
                // The valley stream crosses the road near x = 50.
                Assert.Contains(markers, m => Math.Abs(m.GeometricExtents.MinPoint.X - 50) < 3 && Math.Abs(m.GeometricExtents.MinPoint.Y - 40) < 3);
            }
            finally { foreach (var f in System.Windows.Forms.Application.OpenForms.OfType<HavzaAnaliziForm>().ToList()) f.Close(); palette.Close(); }
        }
    
        [Fact]
        public void TypeToolMakesAPipeTypeFromACircleAndRegistersIt()
        {
            // A 0.125 radius circle, so the type tool reads 250 mm.
            var circle = Drawn(HostSession.Type("CIRCLE", "-700,-700", "0.125"));
            var palette = OpenPalette();
            try
            {
                // TextBox#1 takes the class SN4; the material PVC seen in the type name and record
                // is not typed here, and the final "OK" answers the window's closing prompt.
                string output = HostSession.Type("click btnTipOlustur", "click ÇEMBER / POLYLINE SEÇ", H(circle), "set TextBox#1 SN4", "click BORU TİPİNİ OLUŞTUR", "OK");
                Assert.Contains("Oluşturulan tip: Boru-250-PVC-SN4", output);
                using (var tr = Db.TransactionManager.StartTransaction())
                {
                    PipeTypeRecord rec = PipeTypeBuilder.GetPipeTypeByBlockName(Db, tr, RelationalTableManager.InitForCurrentDrawing(Db, tr), "Boru-250-PVC-SN4");
                    Assert.NotNull(rec);
                    Assert.Equal(250, rec.Diameter);   // read from the circle (r = 0.125 m)
                    Assert.Equal("PVC", rec.Material);
                }
                // The circle's block has no preview icon: the pipe grid still lists it, also under the "PVC" filter.
                HostSession.Type("set textBox2 PVC", "click button5");
                var grid = StandIn.FormDriver.AllControls(palette).OfType<DataGridView>().First(g => g.Name == "dataGridView2");
                Assert.Equal("250", grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["colBlockName"].Value == "Boru-250-PVC-SN4").Cells["colDiameter"].Value);
            }
            finally { palette.Close(); }
        }
    }
}
