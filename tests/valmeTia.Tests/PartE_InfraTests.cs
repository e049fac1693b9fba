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
    }
}
