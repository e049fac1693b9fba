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
    public class PartE_InfraTests
    {
        private static Database Db => Application.DocumentManager.MdiActiveDocument.Database;

        private static SubStructures OpenPalette()
        {
            var form = new SubStructures();
            StandIn.FormDriver.ShowModeless(form);
            return form;
        }

        [Fact]
        public void RibbonCommandStaysBehindTheLicenceGate()
        {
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
                    var mgr = RelationalTableManager.InitForCurrentDrawing(Db, tr);
                    Table baca = mgr.GetBacalarTable(tr, OpenMode.ForRead);
                    Assert.Equal("Baca", baca.Cells[0, 0].TextString);
                    Assert.Equal(9, baca.Columns.Count);
                    Assert.Equal(4, mgr.GetBorularTable(tr).Columns.Count);
                    Assert.Equal("1E1_DATA_TABLES", baca.Layer);
                    var bt = (BlockTable)tr.GetObject(Db.BlockTableId, OpenMode.ForRead);
                    Assert.True(bt.Has(DefaultSectionBlockBuilder.StandardTrenchBlock));
                }
                var blocks = StandIn.FormDriver.AllControls(form).OfType<DataGridView>().First(g => g.Name == "dataGridView1");
                Assert.Contains(blocks.Rows.Cast<DataGridViewRow>(), r => (string)r.Cells[1].Value == DefaultSectionBlockBuilder.StandardTrenchBlock);
            }
            finally { form.Close(); }
        }
    
        /// <summary>A valley: the ground falls 0.1 per metre towards x = 50 and 0.05 per metre towards y = 0.</summary>
        private static string[] ValleyTin(string name)
        {
            var lines = new List<string> { "TINSURFACE", name };
            for (int x = 0; x <= 100; x += 10)
                for (int y = 0; y <= 100; y += 10)
                    lines.Add(x + "," + y + "," + (100 + 0.05 * y + 0.1 * Math.Abs(x - 50)).ToString(System.Globalization.CultureInfo.InvariantCulture));
            lines.Add("");
            return lines.ToArray();
        }

        private static HavzaAnaliziForm OpenCatchmentWindow(SubStructures palette)
        {
            HostSession.Type("click button9");
            return System.Windows.Forms.Application.OpenForms.OfType<HavzaAnaliziForm>().Single();
        }

        [Fact]
        public void FullSurfaceDrainageFindsTheValleyStreamAndListsTheAnalysis()
        {
            HostSession.Type(ValleyTin("PartE_Vadi"));
            var palette = OpenPalette();
            try
            {
                var window = OpenCatchmentWindow(palette);
                var surfaces = StandIn.FormDriver.AllControls(window).OfType<ComboBox>().First();
                int index = surfaces.Items.Cast<object>().ToList().FindIndex(i => i.ToString() == "PartE_Vadi");
                string output = HostSession.Type("select ComboBox#0 " + index, "OK", "click TÜM YÜZEYİ ANALİZ ET", "controls");
                Assert.Contains("TIN kapsaması %100.00", output);
                using (var tr = Db.TransactionManager.StartTransaction())
                {
                    var ms = (BlockTableRecord)tr.GetObject(Db.CurrentSpaceId, OpenMode.ForRead);
                    var streams = ms.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead) as Entity)
                        .Where(e => e != null && e.Layer.EndsWith("SUYOLU") && e.GetXDataForApplication("1E1_HYDROLOGY") != null).ToList();
                    Assert.NotEmpty(streams);
                    // The largest stream runs down the valley floor (x = 50) to the low edge (y = 0).
                    var main = streams.OfType<Curve>().OrderByDescending(c => c.GetDistanceAtParameter(c.EndParam)).First();
                    Assert.InRange(main.EndPoint.X, 45, 55);
                    Assert.InRange(main.EndPoint.Y, 0, 2);
                }
                var tree = StandIn.FormDriver.AllControls(window).OfType<TreeView>().Single();
                Assert.Single(tree.Nodes);
                window.Close();
            }
            finally { palette.Close(); }
        }
    }
}
