/*
 * Builds a small tunnel job and checks what the section preview does with it: PDF export, grid
 * labels and title-block settings. Preview sets up a fresh alignment, profile, type section and
 * two surveyed rings at a new place on each call, draws them with the tunnel form and opens the
 * preview. Each test then drives the preview through HostSession and closes every preview, AnaForm
 * and tunnel form in finally. The PDF check parses the written file itself: its page tree, its
 * cross-reference offsets, and the pixels of each page image, after inflating the stream and
 * undoing the PNG row filters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Form = System.Windows.Forms.Form;
using _valmeTia;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;

namespace valmeTia.Tests
{
    /// <summary>
    /// The shared "host" collection keeps xUnit from running these tests in parallel with the
    /// others that use the one drawing session.
    /// </summary>
    [Collection("host")]
    public class TunnelPreviewTests
    {
        /// <summary>
        /// Counts Preview calls across this class's tests; each call uses the count to pick its own
        /// place and names.
        /// </summary>
        private static int _runs;

        /// <summary>Two surveyed rings on a tunnel axis, drawn as two section sheets by the tunnel form (button1) and opened in the preview (button22); each call in its own place.</summary>
        private static TunelTuru Preview(params string[] settings)
        {
            var inv = CultureInfo.InvariantCulture;
            // Call 0 builds at 40000, call 1 at 60000, and so on 20000 apart, so the alignments,
            // rings and sheets of different calls don't overlap; the names follow the incremented
            // count, TUN-PV1, TUN-PV2, ….
            int x = 40000 + 20000 * _runs++;
            string name = "TUN-PV" + _runs;
            // The alignment runs east from x,x and starts at station 1000.
            string a = Regex.Match(HostSession.Type("ALIGNMENT", name, "1000", x + "," + x, (x + 100) + "," + x, ""), @"Alignment handle=(\w+)").Groups[1].Value;
            HostSession.Type("PROFILE", a, name + "-P", "1000,100", "1100,100", "");
            // The radius 3 circle, 5000 off to the north-east, becomes the type section.
            string circle = Regex.Match(HostSession.Type("CIRCLE", (x + 5000) + "," + (x + 5000), "3"), @"handle=(\w+)").Groups[1].Value;
            var lines = new List<string> { "COGOPOINT" };
            // The rings lie at stations 1010 and 1020.
            foreach (int st in new[] { 10, 20 })
                for (int k = 0; k < 8; k++)
                {
                    double th = (15 + k * 45) * Math.PI / 180;
                    // Each point is 0.01 further along than the last, so a ring spans
                    // 1010.00–1010.07 (mean 1010.035); its radius of 3.05 sits just outside the 3
                    // m circle.
                    lines.Add((x + st + 0.01 * k).ToString(inv) + "," + (x - 3.05 * Math.Cos(th)).ToString(inv) + "," + (100 + 3.05 * Math.Sin(th)).ToString(inv));
                    lines.Add("R" + k);
                }
            // The empty entry ends the point input.
            lines.Add("");
            string points = string.Join(" ", Regex.Matches(HostSession.Type(lines.ToArray()), @"CogoPoint \d+ handle=(\w+)").Cast<Match>().Select(m => m.Groups[1].Value));
            var form = new TunelTuru();
            // Makes the type-section block from the circle with its centre as base point, under
            // the alignment's own name, so each call's table row points at its own block.
            HostSession.Behind(form, "set textBox20 " + name, "click button23", circle, (x + 5000) + "," + (x + 5000), "", "OK");
            var lb1 = (ListBox)form.Controls.Find("listBox1", true)[0];
            // The alignment's index in listBox1 is found by name, because earlier runs leave other
            // alignments listed.
            int ai = lb1.Items.Cast<object>().ToList().FindIndex(i => i.ToString() == name);
            ((DataGridView)form.Controls.Find("dataGridView2", true)[0]).Rows.Clear();
            // The caller's settings are typed before the run, so they apply to the sheets it
            // draws, e.g. "set textBox13 2".
            HostSession.Type(settings);
            // One row from 1000 to 1100 covers both rings; button1 takes the ring points and
            // places the sheets at x+10000.
            HostSession.Type("select listBox1 " + ai, "click listBox1", "select listBox2 0", "click listBox2",
                "cell dataGridView2 0 0 1000", "cell dataGridView2 0 1 1100", "cell dataGridView2 0 2 " + name,
                "click button1", points, (x + 10000) + "," + (x + 10000), "", "");
            // The form is shown so its preview button can be clicked, and exactly one preview may
            // be open afterwards.
            form.Show();
            HostSession.Type("click button22");
            Assert.Single(Application.OpenForms.OfType<TunelKesitPreviewForm>());
            return form;
        }

        private static void Close(Form form)
        {
            // ToList copies the matching forms first, since closing a form changes OpenForms while
            // it is being enumerated.
            foreach (var f in Application.OpenForms.OfType<Form>().Where(f => f is TunelKesitPreviewForm || f is AnaForm || f == form).ToList()) f.Close();
        }

        [Fact]
        public void PreviewExportsOnePdfPagePerDrawnSection()
        {
            // A unique temporary folder keeps a PDF left by an earlier run from ending the wait
            // below.
            string pdf = Path.Combine(Path.GetTempPath(), "partG_pv_" + Guid.NewGuid().ToString("N"), "kesit.pdf");
            Directory.CreateDirectory(Path.GetDirectoryName(pdf));
            var form = Preview();
            try
            {
                // The pages are drawn on the export's own thread; libgdiplus is not safe across threads, so the window's
                // messages (painting) and the finalizers wait until the file is complete, then the result is shown.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                // Clicks the preview's single-PDF button, types the path into the save dialog's
                // file box and saves.
                HostSession.Type("click Tek PDF Oluştur", "set ComboBox#1 " + pdf, "click Save");
                // Polls up to 600 × 100 ms = 60 s until the file ends with the PDF end marker;
                // Text returns "" while the file is missing or locked, so polling simply goes on.
                for (int t = 0; t < 600 && !Text(pdf).EndsWith("%%EOF\n"); t++) System.Threading.Thread.Sleep(100);
                // OK dismisses the completion message, and the echoed text must name the file.
                Assert.Contains("Tünel PDF tamamlandı: " + pdf, HostSession.Type("wait 500", "OK"));
                byte[] bytes = File.ReadAllBytes(pdf);
                // ASCII decoding turns each byte into one char, so string indexes equal the byte
                // offsets used by the xref table and the stream lengths.
                string text = System.Text.Encoding.ASCII.GetString(bytes);
                Assert.StartsWith("%PDF-1.4", text);
                // The pages are objects 3 and 6: after the catalog (1) and the page tree (2), each
                // page takes three numbers for its page, content and image.
                Assert.Contains("/Type /Pages /Count 2 /Kids [3 0 R 6 0 R ]", text);
                // The cross-reference table points at each of the 8 objects (catalog, pages, 2 x page/content/image).
                string[] xref = text.Substring(int.Parse(Regex.Match(text, @"startxref\n(\d+)").Groups[1].Value)).Split('\n');
                for (int k = 1; k <= 8; k++) Assert.StartsWith(k + " 0 obj", text.Substring(int.Parse(xref[2 + k].Substring(0, 10))));
                // Each page is an A4 landscape page holding one 600 dpi image of its section sheet, drawn on white.
                Assert.Equal(2, Regex.Matches(text, @"/MediaBox \[0 0 841.89 595.276\]").Count);
                // At 600 dpi, 297 mm / 25.4 × 600 = 7015.7 rounds to 7016 px and 210 mm gives
                // 4960.6, so 4961; the lazy match stops at the first Length, so the stream data
                // starts right after the match.
                var images = Regex.Matches(text, @"/Width 7016 /Height 4961 .*?/Length (\d+) >>\nstream\n").Cast<Match>().ToList();
                Assert.Equal(2, images.Count);
                foreach (Match m in images)
                {
                    int dark = DarkPixels(bytes, m.Index + m.Length, int.Parse(m.Groups[1].Value), 7016, 4961);
                    // Between 0.1 % and 10 % of the 34,806,376 pixels (34,806 to 3,480,637) must
                    // be dark: the sheet is drawn, yet it is not a dark fill.
                    Assert.InRange(dark, 7016 * 4961 / 1000, 7016 * 4961 / 10);
                }
            }
            finally
            {
                Close(form);
                // The export's page images are freed here, not while a later test draws.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }

        /// <summary>
        /// FileShare.ReadWrite lets the read go ahead while the export still holds the file open
        /// for writing; any IOException, file-not-found included, counts as empty text.
        /// </summary>
        private static string Text(string path)
        {
            try { using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) return new StreamReader(s, System.Text.Encoding.ASCII).ReadToEnd(); }
            catch (IOException) { return ""; }
        }

        /// <summary>The page image's dark pixels: its Flate stream inflated (past the zlib header) and the PNG row filters (Predictor 15) undone.</summary>
        private static int DarkPixels(byte[] pdf, int start, int length, int w, int h)
        {
            var raw = new MemoryStream();
            // DeflateStream reads raw deflate data, so the two zlib header bytes are skipped
            // before the stream starts.
            using (var z = new DeflateStream(new MemoryStream(pdf, start + 2, length - 2), CompressionMode.Decompress)) z.CopyTo(raw);
            byte[] d = raw.ToArray();
            // Each row is one filter byte plus w RGB triples: 4961 × (7016·3 + 1) = 4961 × 21049
            // bytes.
            Assert.Equal(h * (w * 3 + 1), d.Length);
            // prev starts out zeroed, because the filters treat the row above the first row as all
            // zeros.
            byte[] prev = new byte[w * 3], row = new byte[w * 3];
            int dark = 0;
            for (int y = 0, o = 0; y < h; y++, o += w * 3 + 1)
            {
                for (int i = 0; i < w * 3; i++)
                {
                    // a is the same channel one pixel to the left (3 bytes back), b the byte above
                    // and c the byte above-left; neighbours past the left edge count as 0.
                    int a = i >= 3 ? row[i - 3] : 0, b = prev[i], c = i >= 3 ? prev[i - 3] : 0, p = a + b - c;
                    // The Paeth predictor takes whichever of a, b and c is nearest p = a + b − c,
                    // with ties going to a, then b.
                    int paeth = Math.Abs(p - a) <= Math.Abs(p - b) && Math.Abs(p - a) <= Math.Abs(p - c) ? a : Math.Abs(p - b) <= Math.Abs(p - c) ? b : c;
                    // The filter byte (0–4) picks None, Sub, Up, Average or Paeth; the byte cast
                    // wraps the sum, e.g. a stored 10 under Up with 250 above gives 260, which
                    // becomes 4.
                    row[i] = (byte)(d[o + 1 + i] + new[] { 0, a, b, (a + b) / 2, paeth }[d[o]]);
                    // Once the third channel is decoded, the pixel counts as dark if R+G+B is
                    // below 384; a mid grey of 128,128,128 sums to 384 and does not count.
                    if (i % 3 == 2 && row[i] + row[i - 1] + row[i - 2] < 384) dark++;
                }
                // Swapping reuses the old row buffer; every one of its bytes is rewritten on the
                // next row before it is read.
                var t = prev; prev = row; row = t;
            }
            return dark;
        }

        private static List<DBText> Texts()
        {
            var db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
            // Collects every DBText in the current space, sheets from all runs included.
            return ((BlockTableRecord)db.CurrentSpaceId.GetObject(OpenMode.ForRead)).Cast<ObjectId>().Select(id => id.GetObject(OpenMode.ForRead)).OfType<DBText>().ToList();
        }

        [Fact]
        public void HorizontalGridLinesAreLabelledInTheVerticalStep()
        {
            // Texts that existed before this test are left out, so labels from earlier sheets
            // can't match.
            var before = new HashSet<ObjectId>(Texts().Select(t => t.ObjectId));
            // The vertical grid step is 2, which is what the labels below are expected to count
            // in.
            var form = Preview("set textBox13 2");
            try
            {
                // The horizontal lines' labels (unrotated) read their distance from the axis ("0"): 2, 4, - 2, - 4.
                var labels = Texts().Where(t => !before.Contains(t.ObjectId) && t.Rotation == 0 && Regex.IsMatch(t.TextString, @"^(- )?\d+$")).ToList();
                // The axis label "0" gives the reference height that the other labels are measured
                // from.
                double y0 = labels.First(t => t.TextString == "0").Position.Y;
                // A "- 4" label shows lines drawn two steps below the axis.
                Assert.Contains(labels, t => t.TextString == "- 4");
                // Each label's number must equal its height above or below the "0" label, e.g. "-
                // 4" sits 4 units below; the "- " prefix is dropped before comparing.
                Assert.All(labels, t => Assert.Equal(Math.Round(Math.Abs(t.Position.Y - y0), 6).ToString(), t.TextString.Replace("- ", "")));
            }
            finally
            {
                form.Controls.Find("textBox13", true)[0].Text = "10"; // the form's default, saved for the next forms
                Close(form);
            }
        }

        [Fact]
        public void TitleBlockSettingsAreAppliedToTheDrawnSheetsAndSavedInTheDrawing()
        {
            // The blank 200×100 px logo fixes the 2:1 aspect ratio that the placed image must
            // keep.
            string logo = Path.Combine(Path.GetTempPath(), "partG_logo_" + Guid.NewGuid().ToString("N") + ".png");
            using (var bmp = new System.Drawing.Bitmap(200, 100)) bmp.Save(logo, System.Drawing.Imaging.ImageFormat.Png);
            var form = Preview();
            try
            {
                // The settings window (OK applies and saves), then the preview's own "DWG'ye Uygula" once more.
                string output = HostSession.Type("click Antet Ayarları", "set grid Enabled True", "set grid CompanyName ACME Tünel",
                    "click Logo Seç", "set ComboBox#1 " + logo, "click Open", "click Tamam", "click DWG'ye Uygula");
                // Applying to the drawing must report both drawn sections as updated.
                Assert.Contains("antet/renk ayarları DWG'ye uygulandı: 2 kesit güncellendi", output);
                var db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
                // The settings are read back from the drawing, which shows that OK and Apply
                // stored them there.
                var saved = TunelAntetSettingsStore.LoadFromDwg(db);
                Assert.True(saved.Enabled && saved.ShowLogo);
                Assert.Equal("ACME Tünel", saved.CompanyName);
                Assert.Equal(File.ReadAllBytes(logo), saved.LogoBytes);
                // The latest recorded drawing run holds the two sections drawn by Preview.
                var run = TunelKesitCizimKaydi.LoadLatest(db);
                Assert.Equal(2, run.Sections.Count);
                // A read-only transaction that is never committed.
                using (var tr = db.TransactionManager.StartTransaction())
                    foreach (var sec in run.Sections)
                    {
                        // The run stores its entities as handle strings, which are resolved to ids
                        // in this drawing.
                        Func<string, DBObject> open = h => tr.GetObject(TunelKesitCizimKaydi.ResolveHandle(db, h), OpenMode.ForRead);
                        // The extents of the secondary frame give the corner that the title-block
                        // items are placed from.
                        var frame = ((Entity)open(sec.SecondaryFrameHandle)).GeometricExtents;
                        // Sizes in mm on the info panel's scale (info text 0.15 x 2 = 2.5 mm): 16 pt company name 4 mm in and 3 mm down, a 24 mm logo at the top right.
                        var company = (DBText)open(Assert.Single(sec.Entities, e => e.Role == "AntetCompanyText").Handle);
                        Assert.Equal("ACME Tünel", company.TextString);
                        // 16 pt = 16/72 in = 5.644 mm, and at 0.12 units per mm that gives 0.6773
                        // units.
                        Assert.Equal(16 / 72.0 * 25.4 * 0.12, company.Height, 6);
                        // 4 mm × 0.12 = 0.48 units in from the frame's left edge.
                        Assert.Equal(frame.MinPoint.X + 0.48, company.Position.X, 6);
                        // 3 mm × 0.12 = 0.36 units below the frame's top; the text's height is
                        // subtracted, so its top edge sits 0.36 down.
                        Assert.Equal(frame.MaxPoint.Y - 0.36 - company.Height, company.Position.Y, 6);
                        var image = (RasterImage)open(Assert.Single(sec.Entities, e => e.Role == "AntetLogo").Handle);
                        // 24 mm × 0.12 = 2.88 units wide, and 1.44 high keeps the bitmap's 200:100
                        // ratio.
                        Assert.Equal(2.88, image.Orientation.Xaxis.Length, 6);
                        Assert.Equal(1.44, image.Orientation.Yaxis.Length, 6);
                        // The image's top edge sits 0.36 units below the frame's top, level with
                        // the top of the company name.
                        Assert.Equal(frame.MaxPoint.Y - 0.36 - 1.44, image.Orientation.Origin.Y, 6);
                        // The image definition keeps the bitmap's 200 px width, so it is the logo
                        // file that was chosen.
                        Assert.Equal(200, ((RasterImageDef)tr.GetObject(image.ImageDefId, OpenMode.ForRead)).Size.X);
                    }
            }
            finally { Close(form); }
        }
    }
}
