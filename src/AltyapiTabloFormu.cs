/*
 * Shows one 3D polyline line's manholes in an editable grid and writes the edits back to the
 * drawing. PickLine lets the user select the line. LoadLine reads the line's table row, each
 * manhole's record, block and label texts, and the pipe inverts between neighbouring manholes, and
 * fills a new InfraEditSession and the grid in the same order. Save copies the grid back into the
 * session rows by index, runs the session's validation, then calls the PipeUtils writers in one
 * locked transaction. Grid row i and _session.Bacalar[i] must always describe the same manhole,
 * because nothing else links them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using _valmeTia.EditSession;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace _valmeTia
{
    /// <summary>
    /// The infrastructure table of one line: a row per manhole (name, type, position, cover level, inlet/outlet inverts).
    /// "Hat Seç" loads a line into an edit session; "Kaydet" writes the edited names, types, cover levels and pipe inverts
    /// back to the drawing through the session writers.
    /// </summary>
    public class AltyapiTabloFormu : Form
    {
        private readonly Database _db;
        private readonly RelationalTableManager _mgr;
        private readonly string _defaultBlock;
        /// <summary>
        /// Users cannot add rows, so the grid holds exactly the rows LoadLine added and Save can
        /// index it by session row position.
        /// </summary>
        private readonly DataGridView gridBacalar = new DataGridView { Name = "gridBacalar", Dock = DockStyle.Fill, AllowUserToAddRows = false, RowHeadersVisible = false };
        private readonly Label lblStatus = new Label { Name = "lblStatus", AutoSize = true };
        /// <summary>
        /// Null until the first LoadLine, and replaced on every load, even one that finds no line
        /// record.
        /// </summary>
        private InfraEditSession _session;

        public AltyapiTabloFormu(Database db, RelationalTableManager mgr, List<string> bacaNames, List<string> pipeTypes, string defaultBlock)
        {
            _db = db;
            _mgr = mgr;
            _defaultBlock = defaultBlock;
            Name = "AltyapiTabloFormu";
            Text = "Altyapı Tablosu";
            gridBacalar.Columns.Add("BacaNo", "No");
            gridBacalar.Columns.Add("BacaAdi", "Baca Adı");
            var tur = new DataGridViewComboBoxColumn { Name = "BacaTuru", HeaderText = "Baca Türü" };
            // A null list gives an empty column and duplicates are dropped; values found in the
            // drawing are added later by LoadLine.
            tur.Items.AddRange((bacaNames ?? new List<string>()).Distinct().ToArray());
            gridBacalar.Columns.Add(tur);
            gridBacalar.Columns.Add("X", "X");
            gridBacalar.Columns.Add("Y", "Y");
            gridBacalar.Columns.Add("KapakKotu", "Kapak Kotu");
            gridBacalar.Columns.Add("GirisAkar", "Giriş Akar");
            gridBacalar.Columns.Add("CikisAkar", "Çıkış Akar");
            var boru = new DataGridViewComboBoxColumn { Name = "CikisBoruTipi", HeaderText = "Çıkış Boru Tipi" };
            boru.Items.AddRange((pipeTypes ?? new List<string>()).Distinct().ToArray());
            gridBacalar.Columns.Add(boru);
            // These cells are for display only; Save never reads No, X or Y back.
            foreach (string c in new[] { "BacaNo", "X", "Y" }) gridBacalar.Columns[c].ReadOnly = true;
            // Grid data errors, such as a combo cell value that is not among its column's items,
            // are swallowed instead of thrown.
            gridBacalar.DataError += (s, e) => e.ThrowException = false;

            var btnPick = new Button { Name = "btnHatSec", Text = "Hat Seç", AutoSize = true };
            var btnSave = new Button { Name = "btnKaydet", Text = "Kaydet", AutoSize = true };
            btnPick.Click += (s, e) => PickLine();
            btnSave.Click += (s, e) => Save();
            var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            top.Controls.AddRange(new Control[] { btnPick, btnSave, lblStatus });
            Controls.Add(gridBacalar);
            Controls.Add(top);
            ClientSize = new System.Drawing.Size(820, 360);
        }

        /// <summary>
        /// Formats with three decimals and a dot separator whatever the system culture: 12.3456
        /// gives "12.346", and a missing value gives an empty cell.
        /// </summary>
        private static string F(double? v) => v.HasValue ? v.Value.ToString("0.000", CultureInfo.InvariantCulture) : "";

        private void PickLine()
        {
            var doc = AcAp.DocumentManager.MdiActiveDocument;
            var peo = new PromptEntityOptions("\nTablosu açılacak hattı seçin: ");
            peo.SetRejectMessage("\nSadece hat (Polyline3d) seçin.");
            // The true argument asks for an exact class match, so only Polyline3d entities
            // themselves are accepted.
            peo.AddAllowedClass(typeof(Polyline3d), true);
            PromptEntityResult per = doc.Editor.GetEntity(peo);
            // A cancelled or failed pick keeps the current grid and session.
            if (per.Status != PromptStatus.OK) return;
            LoadLine(per.ObjectId);
        }

        /// <summary>Reads the line's manholes (in vertex order) and the inverts of the pipes on both sides of each.</summary>
        public void LoadLine(ObjectId hatId)
        {
            // The session is replaced and the grid cleared before the line is looked up, so a line
            // without a record leaves an empty table.
            _session = new InfraEditSession(hatId);
            gridBacalar.Rows.Clear();
            using (var tr = _db.TransactionManager.StartTransaction())
            {
                // Only a positive row is used; on the early return below the transaction is
                // disposed without a commit.
                int row = HatTable.FindRowByHatHandle(_db, tr, _mgr, hatId);
                HatRecord hat = row > 0 ? HatTable.GetHatRecordAtRow(_db, tr, _mgr, row) : null;
                if (hat == null) { lblStatus.Text = "Hat kaydı bulunamadı."; return; }
                // Sorting by vertex index puts the manholes in the order they lie along the line,
                // which the inlet and outlet lookups below rely on.
                var bacalar = hat.Bacalar.OrderBy(b => b.VertexIndex).ToList();
                for (int i = 0; i < bacalar.Count; i++)
                {
                    var (bacaId, vertex) = bacalar[i];
                    BacaRecord rec = BacaTable.GetRecordByBacaId(_db, tr, _mgr, bacaId);
                    var br = tr.GetObject(bacaId, OpenMode.ForRead) as BlockReference;
                    // A manhole without a table record, or whose object is not a block reference,
                    // is skipped, but i still counts it, so BacaNo and the first/last flags keep
                    // their place in the sorted list.
                    if (rec == null || br == null) continue;
                    var r = new BacaEditRow
                    {
                        BacaNo = i + 1, VertexIndex = vertex, BacaId = bacaId, BacaTuru = br.Name, X = br.Position.X, Y = br.Position.Y,
                        BacaAdi = rec.BacaAdiMtextId.IsNull ? "" : ((MText)tr.GetObject(rec.BacaAdiMtextId, OpenMode.ForRead)).Text,
                        HatHandle = DbHandleUtils.ToHandleString(hatId), IsFirst = i == 0, IsLast = i == bacalar.Count - 1,
                    };
                    // The cover label is parsed first with NetworkBuilder.TryParseKapakTabanText
                    // and then with PipeUtils.TryParseInvText; if neither succeeds, KapakKotu
                    // stays null.
                    if (!rec.KapakMtextId.IsNull && NetworkBuilder.TryParseKapakTabanText(((MText)tr.GetObject(rec.KapakMtextId, OpenMode.ForRead)).Contents, out double k, out _))
                        r.KapakKotu = k;
                    else if (!rec.KapakMtextId.IsNull && PipeUtils.TryParseInvText(((MText)tr.GetObject(rec.KapakMtextId, OpenMode.ForRead)).Contents, out double k1))
                        r.KapakKotu = k1;
                    // The inlet invert comes from the pipe between the previous manhole's vertex
                    // and this one, taken from the last out value; the first manhole has no inlet.
                    if (i > 0 && PipeUtils.TryGetPipeAndInvertDataByTopology(_db, tr, _mgr, hatId, bacalar[i - 1].VertexIndex, vertex, out _, out _, out _, out _, out double inZ))
                        r.GirisAkar = inZ;
                    // The pipe to the next manhole gives the outlet invert (fourth out value) and
                    // its id, which is used to look up the pipe type; the last manhole gets
                    // neither.
                    if (i < bacalar.Count - 1 && PipeUtils.TryGetPipeAndInvertDataByTopology(_db, tr, _mgr, hatId, vertex, bacalar[i + 1].VertexIndex, out ObjectId pipeId, out _, out _, out double outZ, out _))
                    {
                        r.CikisAkar = outZ;
                        int pipeRow = BoruTable.FindRowByBoruHandle(_db, tr, _mgr, pipeId);
                        // A pipe missing from the pipe table, or a null record, leaves the type
                        // null.
                        r.CikisBoruTipi = pipeRow > 0 ? BoruTable.GetRecordAtRow(_db, tr, _mgr, pipeRow)?.PipeType : null;
                    }
                    _session.Bacalar.Add(r);
                    var tur = (DataGridViewComboBoxColumn)gridBacalar.Columns["BacaTuru"];
                    // Drawing values that the combo lists lack are added before the row is added,
                    // so the cell can show them.
                    if (!tur.Items.Contains(r.BacaTuru)) tur.Items.Add(r.BacaTuru);
                    var boru = (DataGridViewComboBoxColumn)gridBacalar.Columns["CikisBoruTipi"];
                    if (!string.IsNullOrEmpty(r.CikisBoruTipi) && !boru.Items.Contains(r.CikisBoruTipi)) boru.Items.Add(r.CikisBoruTipi);
                    // This value order must match the column order built in the constructor.
                    gridBacalar.Rows.Add(r.BacaNo, r.BacaAdi, r.BacaTuru, F(r.X), F(r.Y), F(r.KapakKotu), F(r.GirisAkar), F(r.CikisAkar), r.CikisBoruTipi);
                }
                tr.Commit();
            }
            lblStatus.Text = _session.Bacalar.Count + " baca yüklendi.";
        }

        /// <summary>Takes the grid into the session, checks it and writes it to the drawing in one transaction.</summary>
        public bool Save()
        {
            // Without a loaded line, there is no session to map the grid onto.
            if (_session == null) { lblStatus.Text = "Önce hat seçin."; return false; }
            for (int i = 0; i < _session.Bacalar.Count; i++)
            {
                DataGridViewRow g = gridBacalar.Rows[i];
                BacaEditRow r = _session.Bacalar[i];
                // Cells are read by column name; Convert.ToString turns a null cell into an empty
                // string, and the name is trimmed.
                r.BacaAdi = Convert.ToString(g.Cells["BacaAdi"].Value)?.Trim();
                string tur = Convert.ToString(g.Cells["BacaTuru"].Value);
                // A cleared type falls back to the block name given to the constructor.
                r.BacaTuru = string.IsNullOrWhiteSpace(tur) ? _defaultBlock : tur;
                r.KapakKotu = InfraTableRules.ParseNullableDouble(g.Cells["KapakKotu"].Value);
                r.GirisAkar = InfraTableRules.ParseNullableDouble(g.Cells["GirisAkar"].Value);
                r.CikisAkar = InfraTableRules.ParseNullableDouble(g.Cells["CikisAkar"].Value);
                r.CikisBoruTipi = Convert.ToString(g.Cells["CikisBoruTipi"].Value);
            }
            List<string> errors = _session.Validate();
            // Any validation error stops the save before the drawing is touched, and all messages
            // go into the status label.
            if (errors.Count > 0) { lblStatus.Text = string.Join(" ", errors); return false; }

            var doc = AcAp.DocumentManager.MdiActiveDocument;
            // The document lock and a single transaction cover every write, so an exception before
            // Commit leaves the drawing unchanged and skips MarkClean.
            using (doc.LockDocument())
            using (var tr = _db.TransactionManager.StartTransaction())
            {
                foreach (BacaEditRow r in _session.Bacalar)
                {
                    PipeUtils.OverwriteBacaAdiFromSession(_db, tr, _mgr, _session, r.BacaId);
                    PipeUtils.OverwriteBacaKapakFromSession(_db, tr, _mgr, _session, r.BacaId);
                }
                // Each consecutive pair of manholes bounds one pipe: four manholes give three pipe
                // writes, 0→1, 1→2 and 2→3.
                for (int i = 0; i + 1 < _session.Bacalar.Count; i++)
                {
                    PipeUtils.OverwritePipeInfosetFromSession(_db, tr, _mgr, _session.HatId, _session.Bacalar[i], _session.Bacalar[i + 1]);
                    // A blank outlet type leaves that pipe's current type unchanged.
                    if (!string.IsNullOrWhiteSpace(_session.Bacalar[i].CikisBoruTipi))
                        PipeUtils.OverwritePipeTypeFromSession(_db, tr, _mgr, _session.HatId, _session.Bacalar[i], _session.Bacalar[i + 1]);
                }
                // Types are written after names, covers and pipes. The loop walks a copy of the
                // list, so changes to _session.Bacalar during the loop do not disturb it.
                foreach (BacaEditRow r in _session.Bacalar.ToList())
                    PipeUtils.OverwriteBacaTuruFromSession(_db, tr, _mgr, _session, r);
                tr.Commit();
            }
            _session.MarkClean();
            lblStatus.Text = "Kaydedildi.";
            return true;
        }
    }
}
