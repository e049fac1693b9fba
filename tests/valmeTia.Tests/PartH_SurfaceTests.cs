using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using _valmeTia;
using Xunit;

namespace valmeTia.Tests
{
    /// <summary>
    /// Part H: TIN surfaces. The surface (0) and TriEdit (9) licence slots stay closed with the refusing
    /// licence stand-in, so the jobs are run on the forms and tools the gates guard.
    /// </summary>
    [Collection("host")]
    public class PartH_SurfaceTests
    {
        private static string TempDir()
        {
            string path = Path.Combine(Path.GetTempPath(), "partH_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>A LAS 1.2 file, point format 0 (20-byte records), scale 0.01.</summary>
        private static string WriteLas(string dir, IList<double[]> points, Func<int, byte> classOf)
        {
            string path = Path.Combine(dir, "site.las");
            using (var w = new BinaryWriter(File.Create(path)))
            {
                var h = new byte[227];
                System.Text.Encoding.ASCII.GetBytes("LASF").CopyTo(h, 0);
                h[24] = 1; h[25] = 2;
                BitConverter.GetBytes((ushort)227).CopyTo(h, 94);
                BitConverter.GetBytes(227u).CopyTo(h, 96);
                h[104] = 0;
                BitConverter.GetBytes((ushort)20).CopyTo(h, 105);
                BitConverter.GetBytes((uint)points.Count).CopyTo(h, 107);
                for (int i = 0; i < 3; i++) BitConverter.GetBytes(0.01).CopyTo(h, 131 + 8 * i);
                double[] max = new double[3], min = new double[3];
                for (int k = 0; k < 3; k++) { max[k] = points.Max(p => p[k]); min[k] = points.Min(p => p[k]); }
                for (int k = 0; k < 3; k++) { BitConverter.GetBytes(max[k]).CopyTo(h, 179 + 16 * k); BitConverter.GetBytes(min[k]).CopyTo(h, 187 + 16 * k); }
                w.Write(h);
                for (int i = 0; i < points.Count; i++)
                {
                    foreach (var v in points[i]) w.Write((int)Math.Round(v / 0.01));
                    w.Write((ushort)0); w.Write((byte)0); w.Write(classOf(i)); w.Write((byte)0); w.Write((byte)0); w.Write((ushort)0);
                }
            }
            return path;
        }

        private static void SetField(object o, string name, Action<object> set) => set(o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o));

        [Fact]
        public void LasGroundPointsBecomeAGridTinInLandXml()
        {
            string dir = TempDir();
            // 3 x 3 nodes at 10 m, 2 ground points per node (z = x/10 + y/10); one non-ground spike.
            var pts = new List<double[]>();
            for (int i = 0; i <= 2; i++) for (int j = 0; j <= 2; j++)
                { pts.Add(new[] { 1000 + i * 10.0 + 0.5, 2000 + j * 10.0, 100 + i + j }); pts.Add(new[] { 1000 + i * 10.0 - 0.5, 2000 + j * 10.0, 100 + i + j }); }
            pts.Add(new[] { 1010.0, 2010.0, 500.0 });
            string las = WriteLas(dir, pts, i => (byte)(i == pts.Count - 1 ? 5 : 2));

            HostSession.Type("1E1_LAS_UCGEN");
            Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f is LasToTriangleForm);

            var form = new LasToTriangleForm();
            StandIn.FormDriver.ShowModeless(form);
            try
            {
                SetField(form, "txtLasPath", c => ((TextBox)c).Text = las);
                SetField(form, "nudGridX", c => ((NumericUpDown)c).Value = 10);
                SetField(form, "nudGridY", c => ((NumericUpDown)c).Value = 10);
                SetField(form, "nudMinimumPoints", c => ((NumericUpDown)c).Value = 1);
                string output = HostSession.Type("click Bilgi Oku", "click Yüzey XML Oluştur", "OK");
                Assert.Contains("LandXML TIN", output);

                var xml = XDocument.Load(Path.Combine(dir, "site_KARELAJ_YUZEY.xml"));
                XNamespace ns = "http://www.landxml.org/schema/LandXML-1.2";
                var p = xml.Descendants(ns + "P").ToList();
                Assert.Equal(9, p.Count);
                Assert.Equal(8, xml.Descendants(ns + "F").Count());
                // Nodes keep the ground elevation (the class-5 spike is left out); LandXML writes N E Z.
                Assert.All(p, e =>
                {
                    var v = e.Value.Split(' ').Select(double.Parse).ToArray();
                    Assert.Equal(100 + (v[1] - 1000) / 10 + (v[0] - 2000) / 10, v[2], 6);
                });

                SetField(form, "txtOutputPath", c => ((TextBox)c).Text = Path.Combine(dir, "grid.dwg"));
                output = HostSession.Type("click Üçgen DWG Oluştur", "OK");
                Assert.Equal(8, File.ReadAllLines(Path.Combine(dir, "grid.dwg")).Count(l => l.Contains(" Face layer=1E1_LAS_UCGEN_MODEL")));
            }
            finally { form.Close(); }
        }

        /// <summary>Makes a TIN with the host command and returns its handle.</summary>
        internal static string Tin(string name, params string[] points)
        {
            var lines = new List<string> { "TINSURFACE", name };
            lines.AddRange(points);
            lines.Add("");
            string output = HostSession.Type(lines.ToArray());
            return System.Text.RegularExpressions.Regex.Match(output, @"TinSurface handle=(\w+) name=" + name + " ").Groups[1].Value;
        }

        private static T Get<T>(string handle) where T : class
        {
            var db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
            return db.GetObjectId(false, new Autodesk.AutoCAD.DatabaseServices.Handle(Convert.ToInt64(handle, 16)), 0).GetObject(Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as T;
        }

        private static List<T> ModelSpace<T>() where T : class
        {
            var db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
            var ms = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)db.CurrentSpaceId.GetObject(Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
            return ms.Select(id => id.GetObject(Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as T).Where(x => x != null).ToList();
        }

        [Fact]
        public void SurfaceAnalysisBuildsTheVolumeSurfaceItsVolumesAndBands()
        {
            HostSession.Type("1E1_YUZEY_ANALIZI");
            Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f is YuzeyAnaliz);

            Tin("YA_ONCE", "0,0,100", "10,0,100", "10,10,100", "0,10,100");
            Tin("YA_SONRA", "0,0,99", "10,0,101", "10,10,101", "0,10,99");
            var form = new YuzeyAnaliz();
            StandIn.FormDriver.ShowModeless(form);
            try
            {
                var list = (ListBox)form.Controls["lstSurfaces"];
                string output = HostSession.Type("select lstSurfaces " + list.Items.IndexOf("YA_ONCE"), "dblclick lstSurfaces",
                    "select lstSurfaces " + list.Items.IndexOf("YA_SONRA"), "dblclick lstSurfaces", "set txtName YA_KUBAJ", "click btnCreate");
                Assert.Equal("YA_ONCE", form.Controls["txtBefore"].Text);
                // After minus before runs from -1 to +1 across x: 25 m3 cut on the left half, 25 m3 fill on the right.
                Assert.Equal("Kazı Hacmi: 25.000", form.Controls["lblCut"].Text);
                Assert.Equal("Dolgu Hacmi: 25.000", form.Controls["lblFill"].Text);
                Assert.Equal("Net: 0.000", form.Controls["lblNet"].Text);

                HostSession.Type("click btnBands", "click btnApply");
                var volume = ModelSpace<Autodesk.Civil.DatabaseServices.TinVolumeSurface>().Single(v => v.Name == "YA_KUBAJ");
                var bands = volume.Analysis.GetElevationData();
                Assert.Equal(6, bands.Length);
                Assert.Equal(-1, bands[0].MinimumElevation, 6);
                Assert.Equal(0, bands[2].MaximumElevation, 6);
                Assert.Equal(1, bands[5].MaximumElevation, 6);

                HostSession.Type("click btnPrint", "50,50");
                Assert.Contains(ModelSpace<Autodesk.AutoCAD.DatabaseServices.DBText>(), t => t.TextString == "Kazı Hacmi: 25.000" && t.Position.Y < 50);
            }
            finally { form.Close(); }
        }
    }
}
