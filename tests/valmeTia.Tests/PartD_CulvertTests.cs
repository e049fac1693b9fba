using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using _valmeTia.MenfezModulu.Core;
using _valmeTia.MenfezModulu.Geometry;
using _valmeTia.MenfezModulu.Persistence;
using _valmeTia.MenfezModulu.Services;
using Xunit;

namespace valmeTia.Tests
{
    [Collection("host")]
    public class PartD_CulvertTests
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
    }
}
