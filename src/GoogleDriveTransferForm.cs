/*
 * Lists the active drawing's TIN surfaces, point groups and alignments in a grid, and on send
 * writes the checked ones into a new timestamped zip inside a local Drive folder. Each surface
 * becomes LandXML points and faces, each alignment LandXML line segments (curves as short chords),
 * and each point group comma-separated text. The grid rows and the private item list are filled
 * side by side in LoadItems, and SendSelected matches them by row index before reopening each
 * object in a read transaction. Nothing is uploaded directly; the file only lands in the folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Microsoft.Win32;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace _valmeTia
{
    /// <summary>
    /// Google Drive transfer (1E1GDRIVE / GDRIVEEXPORT): lists the drawing's TIN surfaces, point groups and
    /// alignments; the checked ones are packed into one zip (LandXML 1.2 for surfaces and alignments, PNEZD text for
    /// point groups) written into the Google Drive for desktop folder, which that client syncs to the user's Drive.
    /// Signing in to Google stays with the Drive client: this form makes no Drive API call.
    /// </summary>
    internal sealed class GoogleDriveTransferForm : Form
    {
        /// <summary>
        /// Every element is created in this namespace, so the written files carry LandXML 1.2 as
        /// their default namespace.
        /// </summary>
        private static readonly XNamespace Lx = "http://www.landxml.org/schema/LandXML-1.2";
        /// <summary>
        /// Kept in the same order as the grid rows: SendSelected copies row i's checkbox into
        /// _items[i], so both are cleared and added together.
        /// </summary>
        private readonly List<GoogleDriveTransferItem> _items = new List<GoogleDriveTransferItem>();
        private readonly DataGridView _grid;
        private readonly TextBox _folderBox;
        private readonly Label _status;

        internal GoogleDriveTransferForm()
        {
            Text = "zennorel.NET - Google Drive Aktarımı";
            Size = new Size(760, 480);
            StartPosition = FormStartPosition.CenterScreen;

            _grid = new DataGridView
            {
                Name = "itemsGrid", Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Sec", HeaderText = "Seç", FillWeight = 12 });
            // Headers are derived from the column names: "Tur" is shown as "Tür" and "Bilgi1" as
            // "Bilgi 1".
            foreach (string c in new[] { "Tur", "Ad", "Bilgi1", "Bilgi2" })
                _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = c, HeaderText = c == "Tur" ? "Tür" : c.Replace("Bilgi", "Bilgi "), ReadOnly = true });

            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 70, Padding = new Padding(6) };
            // Filled once when the form opens; the user may edit it, and SendSelected reads
            // whatever it holds at send time.
            _folderBox = new TextBox { Name = "folderBox", Width = 420, Text = FindDriveFolder() };
            var refresh = new Button { Name = "refreshButton", Text = "Yenile", AutoSize = true };
            refresh.Click += (s, e) => LoadItems();
            var selectAll = new Button { Name = "selectAllButton", Text = "Tümünü Seç", AutoSize = true };
            // Only the grid cells are set here; the item list picks up the checks when
            // SendSelected runs.
            selectAll.Click += (s, e) => { foreach (DataGridViewRow r in _grid.Rows) r.Cells["Sec"].Value = true; };
            var send = new Button { Name = "sendButton", Text = "Drive'a Gönder", AutoSize = true };
            send.Click += (s, e) => SendSelected();
            _status = new Label { Name = "statusLabel", AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
            bottom.Controls.AddRange(new Control[] { new Label { Text = "Drive klasörü:", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, _folderBox, refresh, selectAll, send, _status });

            Controls.Add(_grid);
            Controls.Add(bottom);
            // The list is built at construction from whichever drawing is active then; the Yenile
            // button rebuilds it.
            LoadItems();
        }

        /// <summary>The Drive for desktop folder (its registry mount point), else the classic %UserProfile%\Google Drive.</summary>
        private static string FindDriveFolder()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Google\DriveFS"))
                {
                    string mount = key == null ? null : key.GetValue("MountPointPath") as string;
                    // A one-character mount value is taken as a drive letter: "G" becomes "G:\My
                    // Drive"; longer values are used as given after trimming.
                    if (!string.IsNullOrWhiteSpace(mount))
                        return mount.Trim().Length == 1 ? mount.Trim() + @":\My Drive" : mount.Trim();
                }
            }
            catch { }
            // Reached on a missing key, an empty value or any registry error; whether this folder
            // exists is checked only at send time.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Google Drive");
        }

        private void LoadItems()
        {
            _items.Clear();
            _grid.Rows.Clear();
            var doc = AcApp.DocumentManager.MdiActiveDocument;
            // With no active drawing the grid stays empty and the status text is left as it was.
            if (doc == null) return;
            CivilDocument civil = CivilApplication.ActiveDocument;
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in civil.GetSurfaceIds())
                {
                    // The as-cast skips surfaces that are not TIN surfaces, so only TINs are
                    // listed.
                    var tin = tr.GetObject(id, OpenMode.ForRead) as TinSurface;
                    if (tin != null)
                        Add(GoogleDriveTransferKind.Surface, id, tin.Name, tin.Vertices.Count + " nokta", tin.GetTriangles(false).Count + " üçgen");
                }
                foreach (ObjectId id in civil.PointGroups)
                {
                    var group = (PointGroup)tr.GetObject(id, OpenMode.ForRead);
                    Add(GoogleDriveTransferKind.PointGroup, id, group.Name, group.PointsCount + " nokta", group.Description);
                }
                foreach (ObjectId id in civil.GetAlignmentIds())
                {
                    var al = (Alignment)tr.GetObject(id, OpenMode.ForRead);
                    // Length and stations use three decimals in the invariant culture, so the
                    // decimal separator is a dot whatever the system locale.
                    Add(GoogleDriveTransferKind.Alignment, id, al.Name, "L=" + al.Length.ToString("0.000", CultureInfo.InvariantCulture),
                        "Km " + al.StartingStation.ToString("0.000", CultureInfo.InvariantCulture) + " - " + al.EndingStation.ToString("0.000", CultureInfo.InvariantCulture));
                }
                // Nothing was changed; committing just ends the read transaction normally.
                tr.Commit();
            }
            _status.Text = _items.Count + " öğe listelendi.";
        }

        private void Add(GoogleDriveTransferKind kind, ObjectId id, string name, string info1, string info2)
        {
            var item = new GoogleDriveTransferItem { Kind = kind, ObjectId = id, Name = name ?? string.Empty, Info1 = info1 ?? string.Empty, Info2 = info2 ?? string.Empty };
            _items.Add(item);
            // The first cell false leaves the row unchecked; any kind other than surface or point
            // group is labelled as an alignment.
            _grid.Rows.Add(false, kind == GoogleDriveTransferKind.Surface ? "Yüzey" : kind == GoogleDriveTransferKind.PointGroup ? "Nokta Grubu" : "Güzergah",
                item.Name, item.Info1, item.Info2);
        }

        /// <summary>Packs the checked items into the Drive folder; returns the package path, or null when nothing was sent.</summary>
        internal string SendSelected()
        {
            // Commits a checkbox edit still open in the current cell, otherwise the last click
            // would not be in the cell value read below.
            _grid.EndEdit();
            // Convert.ToBoolean returns false for a null cell value, so rows never touched count
            // as unchecked.
            for (int i = 0; i < _items.Count; i++) _items[i].Selected = Convert.ToBoolean(_grid.Rows[i].Cells["Sec"].Value);
            var selected = _items.Where(x => x.Selected).ToList();
            if (selected.Count == 0)
            {
                _status.Text = "Aktarılacak öğe seçilmedi.";
                return null;
            }
            string folder = _folderBox.Text.Trim();
            // An empty or missing folder stops here with a status message; no zip file is created.
            if (folder.Length == 0 || !Directory.Exists(folder))
            {
                _status.Text = "Google Drive klasörü bulunamadı: " + folder;
                return null;
            }

            var doc = AcApp.DocumentManager.MdiActiveDocument;
            // Only the drawing's file name without extension is kept from the document name.
            string drawing = Path.GetFileNameWithoutExtension(doc.Name ?? "Cizim");
            // The name joins the cleaned drawing name and a local timestamp in yyyyMMdd_HHmmss
            // form, to the second.
            string package = Path.Combine(folder, "zennorel_" + Safe(drawing) + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".zip");
            // The zip is disposed before the transaction, and its disposal writes the archive's
            // central directory.
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            using (ZipArchive zip = ZipFile.Open(package, ZipArchiveMode.Create))
            {
                foreach (GoogleDriveTransferItem item in selected)
                {
                    DBObject obj = tr.GetObject(item.ObjectId, OpenMode.ForRead);
                    // Entries are grouped into folders by kind, each named after its cleaned
                    // object name.
                    if (item.Kind == GoogleDriveTransferKind.Surface) Write(zip, "Yuzeyler/" + Safe(item.Name) + ".xml", SurfaceXml((TinSurface)obj));
                    else if (item.Kind == GoogleDriveTransferKind.PointGroup) Write(zip, "NoktaGruplari/" + Safe(item.Name) + ".txt", PointGroupText((PointGroup)obj, tr));
                    else Write(zip, "Guzergahlar/" + Safe(item.Name) + ".xml", AlignmentXml((Alignment)obj));
                }
                // Objects were only read; the commit closes the transaction.
                tr.Commit();
            }
            _status.Text = selected.Count + " öğe gönderildi: " + package;
            return package;
        }

        /// <summary>
        /// Walks every triangle, numbering each distinct vertex location the first time it is met
        /// and writing each face as its three point numbers. Two triangles sharing an edge give
        /// four P elements and two F elements, the second face reusing two numbers.
        /// </summary>
        private static string SurfaceXml(TinSurface tin)
        {
            var index = new Dictionary<Autodesk.AutoCAD.Geometry.Point3d, int>();
            var pnts = new XElement(Lx + "Pnts");
            var faces = new XElement(Lx + "Faces");
            foreach (TinSurfaceTriangle t in tin.GetTriangles(false))
            {
                var ids = new List<int>();
                foreach (TinSurfaceVertex v in new[] { t.Vertex1, t.Vertex2, t.Vertex3 })
                {
                    int n;
                    if (!index.TryGetValue(v.Location, out n))
                    {
                        // The number is taken before insertion as Count + 1, so points are
                        // numbered 1, 2, 3 in the order first seen; coordinates go out as Y X Z,
                        // northing before easting as LandXML expects.
                        index[v.Location] = n = index.Count + 1;
                        pnts.Add(new XElement(Lx + "P", new XAttribute("id", n), Num(v.Location.Y) + " " + Num(v.Location.X) + " " + Num(v.Location.Z)));
                    }
                    ids.Add(n);
                }
                // A face is the three point numbers joined by spaces, such as "1 2 3".
                faces.Add(new XElement(Lx + "F", string.Join(" ", ids)));
            }
            return LandXml(new XElement(Lx + "Surfaces", new XElement(Lx + "Surface", new XAttribute("name", tin.Name),
                new XElement(Lx + "Definition", new XAttribute("surfType", "TIN"), pnts, faces))));
        }

        /// <summary>Alignment geometry as LandXML lines (arcs and spirals by 1 m chords).</summary>
        private static string AlignmentXml(Alignment al)
        {
            var geom = new XElement(Lx + "CoordGeom");
            foreach (AlignmentEntity e in al.Entities)
            {
                if (e.EntityType == AlignmentEntityType.Line)
                {
                    // Straight entities are written directly from their end points.
                    geom.Add(Line(e.StartPoint.X, e.StartPoint.Y, e.EndPoint.X, e.EndPoint.Y));
                    continue;
                }
                // Every other entity (arcs, spirals) is split into n equal chords, n being its
                // length rounded up and at least 1: an entity 12.3 units long gives 13 chords of
                // about 0.946 each.
                int n = Math.Max(1, (int)Math.Ceiling(e.Length));
                double x0 = 0, y0 = 0;
                // Offset 0 places the point on the centreline at the given station.
                al.PointLocation(e.StartStation, 0, ref x0, ref y0);
                for (int i = 1; i <= n; i++)
                {
                    double x1 = 0, y1 = 0;
                    al.PointLocation(e.StartStation + e.Length * i / n, 0, ref x1, ref y1);
                    geom.Add(Line(x0, y0, x1, y1));
                    // Each chord starts where the previous one ended, so the chords form a
                    // connected run along the entity.
                    x0 = x1; y0 = y1;
                }
            }
            return LandXml(new XElement(Lx + "Alignments", new XElement(Lx + "Alignment", new XAttribute("name", al.Name),
                new XAttribute("length", Num(al.Length)), new XAttribute("staStart", Num(al.StartingStation)), geom)));
        }

        private static XElement Line(double x0, double y0, double x1, double y1)
        {
            // Start and End hold "northing easting", so Y is written before X.
            return new XElement(Lx + "Line", new XElement(Lx + "Start", Num(y0) + " " + Num(x0)), new XElement(Lx + "End", Num(y1) + " " + Num(x1)));
        }

        /// <summary>PNEZD: number, northing, easting, elevation, description; one point a line.</summary>
        private static string PointGroupText(PointGroup group, Transaction tr)
        {
            // The group's point numbers go into a set, then every COGO point in the drawing is
            // checked against it, so lines follow the drawing's point order rather than the
            // group's.
            var numbers = new HashSet<uint>(group.GetPointNumbers());
            var sb = new StringBuilder();
            foreach (ObjectId id in CivilApplication.ActiveDocument.CogoPoints)
            {
                var p = (CogoPoint)tr.GetObject(id, OpenMode.ForRead);
                // One line per point, for example "101,4500.25,3200.5,12.75,KOSE" followed by
                // CRLF; the description is the raw one.
                if (numbers.Contains(p.PointNumber))
                    sb.Append(p.PointNumber).Append(',').Append(Num(p.Northing)).Append(',').Append(Num(p.Easting)).Append(',')
                      .Append(Num(p.Elevation)).Append(',').Append(p.RawDescription).Append("\r\n");
            }
            return sb.ToString();
        }

        private static string LandXml(XElement body)
        {
            // The LandXML root with version "1.2" wraps the body; XDocument.ToString gives
            // indented XML without an XML declaration.
            return new XDocument(new XElement(Lx + "LandXML", new XAttribute("version", "1.2"), body)).ToString();
        }

        private static void Write(ZipArchive zip, string name, string text)
        {
            // UTF-8 without a byte order mark; disposing the writer also closes the entry's
            // stream.
            using (var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false))) w.Write(text);
        }

        /// <summary>
        /// "R" gives a string that parses back to the same double, with a dot as the decimal
        /// separator.
        /// </summary>
        private static string Num(double v) => v.ToString("R", CultureInfo.InvariantCulture);

        private static string Safe(string s)
        {
            // Each character Windows forbids in file names becomes '_', so "A/B:C" is stored as
            // "A_B_C".
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return s;
        }
    }
}
