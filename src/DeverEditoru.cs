/*
 * A superelevation editor form that other code also uses as a helper. When loaded, it builds its
 * controls and fills the list with the drawing's alignments, keeping three parallel lists whose
 * positions match the list box items. Double-clicking a name loads that alignment's critical
 * stations into a nine-column table: the station plus eight lane and shoulder slopes in Segments
 * order. The user edits the rows or seeds station rows from the alignment geometry, then either
 * writes them back, replacing every critical station, or clears them. Each write runs in a
 * locked-document transaction and reloads the table afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;

namespace _valmeTia
{
    /// <summary>
    /// The superelevation editor (ribbon "Dever Editörü", Dil L4): a double-clicked alignment's critical stations
    /// in a table (Kilometre and the lane and shoulder cross slopes), written back with "OLUŞTUR / GÜNCELLE" and
    /// removed with "SİL". Other forms use it as a helper too: Guzergahloader fills a list with the drawing's
    /// alignments and kmName writes a station as "1+234.5"; the constructor builds no controls.
    /// </summary>
    public class DeverEditoru : Form
    {
        /// <summary>
        /// Gives the order of table slope columns 1 to 8. Both reading and writing index by this
        /// array, so reordering it moves values between columns.
        /// </summary>
        private static readonly SuperelevationCrossSegmentType[] Segments =
        {
            SuperelevationCrossSegmentType.LeftOutLane, SuperelevationCrossSegmentType.RightOutLane,
            SuperelevationCrossSegmentType.LeftInLane, SuperelevationCrossSegmentType.RightInLane,
            SuperelevationCrossSegmentType.LeftOutShoulder, SuperelevationCrossSegmentType.RightOutShoulder,
            SuperelevationCrossSegmentType.LeftInShoulder, SuperelevationCrossSegmentType.RightInShoulder
        };

        /// <summary>
        /// List text used when the drawing has no alignments; it is set from the language list on
        /// load.
        /// </summary>
        public string NoAlignment { get; set; } = "";
        public ListBox listBoxGeneral { get; set; }
        public List<Alignment> Tum_Alignment_list = new List<Alignment>();
        public List<ObjectId> Tum_AlignmentID_list = new List<ObjectId>();
        public List<ObjectId> Tum_AlignmentStyleID_list = new List<ObjectId>();

        private List<string> F1;
        private DataGridView _tablo;
        /// <summary>
        /// Index into the parallel lists of the alignment shown in the table. It is -1 until an
        /// alignment is picked, and the table actions do nothing while it is -1.
        /// </summary>
        private int _seciliGuzergah = -1;

        public DeverEditoru()
        {
            // Controls are built on Load rather than here, so using Guzergahloader and kmName as
            // helpers needs no shown form.
            Load += DeverEditoru_Load;
        }

        /// <summary>Fills the box with the alignment names in GetAlignmentIds order, or NoAlignment when there are none.</summary>
        public void Guzergahloader(ListBox box)
        {
            // All three lists are cleared together with the box, so their positions stay matched
            // to the list items.
            box.Items.Clear();
            Tum_Alignment_list.Clear();
            Tum_AlignmentID_list.Clear();
            Tum_AlignmentStyleID_list.Clear();
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var civil = Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument;
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in civil.GetAlignmentIds())
                {
                    Alignment alignment = (Alignment)tr.GetObject(id, OpenMode.ForRead);
                    Tum_Alignment_list.Add(alignment);
                    Tum_AlignmentID_list.Add(id);
                    Tum_AlignmentStyleID_list.Add(alignment.StyleId);
                    box.Items.Add(alignment.Name);
                }
                tr.Commit();
            }
            // The placeholder has no entries in the lists, so picking it fails the range check in
            // GuzergahSec.
            if (box.Items.Count == 0) box.Items.Add(NoAlignment);
        }

        /// <summary>A station as "thousands+rest", e.g. 1234.5 gives "1+234.5"; the units are rounded to the precision.</summary>
        public string kmName(string km, int prezisyon)
        {
            // Parsed with the current culture, which matches the plain ToString calls of the
            // callers.
            double value = Convert.ToDouble(km);
            double abs = Math.Abs(value);
            // Worked example: 1234.5 gives thousands 1, hundreds 2, tens 3 and units 4.5, joined
            // as 1+234.5. 1005 gives 1+005, because zero digits are still written.
            double thousands = (abs - abs % 1000) / 1000;
            double hundreds = (abs % 1000 - abs % 1000 % 100) / 100;
            double tens = (abs - thousands * 1000 - hundreds * 100 - (abs - thousands * 1000 - hundreds * 100) % 10) / 10;
            double units = Math.Round(abs - thousands * 1000 - hundreds * 100 - tens * 10, prezisyon);
            string text = string.Concat(thousands.ToString(), "+", hundreds.ToString(), tens.ToString(), units.ToString());
            // The sign is removed before splitting and put back in front, so -1234.5 gives
            // -1+234.5.
            return value >= 0 ? text : "-" + text;
        }

        private void DeverEditoru_Load(object sender, EventArgs e)
        {
            Dil dil = new Dil();
            dil.getSettings();
            // Language list index 3 holds the title at 0, the list caption at 1, button captions
            // at 5 to 7, the placeholder at 9, column headers at 10 to 18, and messages at 21 and
            // 24 to 29.
            F1 = dil.loadLanguage()[3];
            Text = F1[0];
            NoAlignment = F1[9];
            ClientSize = new Size(900, 430);
            StartPosition = FormStartPosition.CenterScreen;

            Controls.Add(new Label { Text = F1[1], Location = new Point(10, 10), AutoSize = true });
            listBoxGeneral = new ListBox { Name = "listBoxGeneral", Location = new Point(10, 32), Size = new Size(180, 350) };
            listBoxGeneral.DoubleClick += (s, a) => GuzergahSec(listBoxGeneral.SelectedIndex);
            Controls.Add(listBoxGeneral);

            _tablo = new DataGridView { Name = "deverTablo", Location = new Point(200, 32), Size = new Size(690, 350) };
            // Nine columns: the station first, then the eight slopes.
            for (int i = 10; i <= 18; i++) _tablo.Columns.Add(F1[i], F1[i]);
            Controls.Add(_tablo);

            AddButton("btnOzelKm", F1[5], new Point(200, 392), OzelKmleriOlustur);
            AddButton("btnOlustur", F1[6], new Point(420, 392), OlusturGuncelle);
            AddButton("btnSil", F1[7], new Point(640, 392), Sil);
            Guzergahloader(listBoxGeneral);
        }

        private void AddButton(string name, string text, Point location, Action action)
        {
            var button = new Button { Name = name, Text = text, Location = location, Size = new Size(210, 28) };
            button.Click += (s, e) => action();
            Controls.Add(button);
        }

        /// <summary>The alignment's critical stations into the table.</summary>
        private void GuzergahSec(int index)
        {
            if (index < 0 || index >= Tum_AlignmentID_list.Count) return;
            _seciliGuzergah = index;
            _tablo.Rows.Clear();
            foreach (SuperelevationCriticalStation cs in Tum_Alignment_list[index].SuperelevationCriticalStations)
            {
                // The station is shown with three decimals, and each slope is written with the
                // invariant culture so that OlusturGuncelle can parse it back.
                var cells = new List<object> { kmName(cs.Station.ToString(), 3) };
                foreach (var segment in Segments) cells.Add(cs.GetSlope(segment).ToString(CultureInfo.InvariantCulture));
                _tablo.Rows.Add(cells.ToArray());
            }
        }

        /// <summary>The stations where the alignment's legs start and end go into the Kilometre column.</summary>
        private void OzelKmleriOlustur()
        {
            if (_seciliGuzergah < 0) return;
            _tablo.Rows.Clear();
            Alignment alignment = Tum_Alignment_list[_seciliGuzergah];
            _tablo.Rows.Add(kmName(alignment.StartingStation.ToString(), 3));
            // The start station comes first, then the end station of each entity's first
            // sub-entity. The slope cells are left empty for the user.
            foreach (AlignmentEntity entity in alignment.Entities)
                _tablo.Rows.Add(kmName(entity[0].EndStation.ToString(), 3));
        }

        /// <summary>
        /// Reads the table: Km, SolaDeverDış and SağaDeverDış are required, Km must grow row by row, empty
        /// slope cells count as 0. The rows replace the alignment's critical stations.
        /// </summary>
        private void OlusturGuncelle()
        {
            if (_seciliGuzergah < 0) return;
            var rows = new List<double[]>();
            double onceki = double.MinValue;
            for (int r = 0; r < _tablo.Rows.Count; r++)
            {
                DataGridViewRow row = _tablo.Rows[r];
                if (row.IsNewRow) continue;
                string km = Convert.ToString(row.Cells[0].Value)?.Trim() ?? "";
                // A row whose station and two outer lane slopes are all empty counts as blank and
                // is skipped.
                if (km.Length == 0 && Convert.ToString(row.Cells[1].Value) == "" && Convert.ToString(row.Cells[2].Value) == "") continue;
                // Each of these messages starts with the 1-based row number.
                if (km.Length == 0) { MessageBox.Show((r + 1) + F1[25]); return; }
                if (string.IsNullOrWhiteSpace(Convert.ToString(row.Cells[1].Value))) { MessageBox.Show((r + 1) + F1[26]); return; }
                if (string.IsNullOrWhiteSpace(Convert.ToString(row.Cells[2].Value))) { MessageBox.Show((r + 1) + F1[27]); return; }
                var values = new double[9];
                for (int c = 0; c < 9; c++)
                {
                    // The plus sign is removed from the station, so 1+234.5 reads as 1234.5. Empty
                    // slope cells leave their value at 0.
                    string cell = c == 0 ? km.Replace("+", "") : Convert.ToString(row.Cells[c].Value)?.Trim() ?? "";
                    if (cell.Length == 0) continue;
                    if (!double.TryParse(cell, NumberStyles.Float, CultureInfo.InvariantCulture, out values[c])) { MessageBox.Show(F1[24]); return; }
                }
                // Stations must strictly increase, so an equal station is also rejected. onceki
                // starts at double.MinValue, so the first row always passes.
                if (values[0] <= onceki) { MessageBox.Show(F1[28] + " " + kmName(onceki.ToString(), 3) + " " + kmName(values[0].ToString(), 3) + " " + F1[29]); return; }
                onceki = values[0];
                rows.Add(values);
            }
            if (rows.Count == 0) { MessageBox.Show(F1[21]); return; }

            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                Alignment alignment = (Alignment)tr.GetObject(Tum_AlignmentID_list[_seciliGuzergah], OpenMode.ForWrite);
                // The old stations are cleared and all rows are added in the same transaction, so
                // an exception before Commit leaves the alignment as it was.
                alignment.SuperelevationCriticalStations.Clear();
                foreach (double[] v in rows)
                {
                    SuperelevationCriticalStation cs = alignment.SuperelevationCriticalStations.Add(v[0]);
                    // The slopes are at v[i + 1] because v[0] holds the station; they follow in
                    // Segments order.
                    for (int i = 0; i < Segments.Length; i++) cs.SetSlope(Segments[i], v[i + 1]);
                }
                tr.Commit();
            }
            // Reloads from the alignment, so the table shows what was actually stored.
            GuzergahSec(_seciliGuzergah);
        }

        /// <summary>
        /// Removes every critical station of the picked alignment without asking for confirmation,
        /// then reloads the now empty table.
        /// </summary>
        private void Sil()
        {
            if (_seciliGuzergah < 0) return;
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                ((Alignment)tr.GetObject(Tum_AlignmentID_list[_seciliGuzergah], OpenMode.ForWrite)).SuperelevationCriticalStations.Clear();
                tr.Commit();
            }
            GuzergahSec(_seciliGuzergah);
        }
    }

    public class DeverEditoruKomut
    {
        /// <summary>
        /// The command hands a factory for the editor to Class6.OpenIfLicensed together with 2; the
        /// form is built only if that call invokes the factory.
        /// </summary>
        [Autodesk.AutoCAD.Runtime.CommandMethod("1E1_DEVER_EDITORU")]
        public void DeverEditoruAc()
        {
            Class6.OpenIfLicensed(2, () => new DeverEditoru());
        }
    }
}
