/*
 * Prepares the active drawing and fills the SubStructures form when it loads, and keeps the
 * drawing and the form in step afterwards. The load handler builds the grids and style rows first.
 * It then makes sure the relational tables, layers and default section blocks exist and registers
 * pipe types, each step in its own locked transaction. Last, it fills the block, pipe-type and
 * surface lists and the mode radio buttons. Two CommandEnded subscriptions on the document follow:
 * one clears the static handle caches after commands that can add, remove or restore objects, and
 * a one-shot handler rebuilds the manhole prefix counters from the manhole table. The pipe-length
 * mode is read from the drawing, mirrored to radio buttons under a sync flag, and written back
 * with a label refresh when the user changes it. Helper methods scale block geometry or icons into
 * small square bitmaps for the block grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

using System.Drawing;
using Autodesk.AutoCAD.Colors;
using System.Numerics;



using Point3d = Autodesk.AutoCAD.Geometry.Point3d;
using Point2d = Autodesk.AutoCAD.Geometry.Point2d;
using Table = Autodesk.AutoCAD.DatabaseServices.Table;
using static _valmeTia.PipeUtils;
using Exception = System.Exception;
using DataTable = System.Data.DataTable;
using DataRow = System.Data.DataRow;
using FileStream = System.IO.FileStream;
using Path = System.IO.Path;

namespace _valmeTia
{
    public partial class SubStructures : Form
    {
        /// <summary>
        /// Order matters here: grids and style columns are built before any rows are added, and the
        /// drawing setup blocks run in sequence so each one sees what the previous one committed.
        /// </summary>
        private void SubStructures_Load(object sender, EventArgs e)
        {
            if (dataGridView1 != null)
                dataGridView1.RowHeadersVisible = false;
            if (dataGridView2 != null)
                dataGridView2.RowHeadersVisible = false;
            InitializeDataGridView2();
            if (radioButton2 != null)
                radioButton2.Checked = true;

            // The current style set's slope mode selects exactly one of the three slope radios
            // (percent, ratio or fraction).
            InfraStyleManager.PipeSlopeDisplayMode pipeSlopeMode = InfraStyleManager.Current.PipeSlopeMode;
            if (radioButton5 != null && radioButton6 != null)
            {
                radioButton5.Checked = pipeSlopeMode == InfraStyleManager.PipeSlopeDisplayMode.Percent;
                radioButton6.Checked = pipeSlopeMode == InfraStyleManager.PipeSlopeDisplayMode.Ratio;
                radioButton9.Checked = pipeSlopeMode == InfraStyleManager.PipeSlopeDisplayMode.Fraction;
            }

            #region Sutil-Stil

            if (dataGridView3 != null)
            {
                // Columns and the font, line-weight and line-type combo lists are created before
                // PopulateStyleRows, so the combo cells already have items when rows are filled.
                BuildStyleGridColumns(dataGridView3);
                PopulateFontColumns(dataGridView3);
                PopulateLineWeightColumns(dataGridView3);
                PopulateLineTypeColumns(dataGridView3);
                PopulateStyleRows(dataGridView3);

                dataGridView3.CellValueChanged += dataGridView3_CellValueChanged;
                dataGridView3.CurrentCellDirtyStateChanged += dataGridView3_CurrentCellDirtyStateChanged;
                dataGridView3.DataError += dataGridView3_DataError;
                dataGridView3.CellFormatting += dataGridView3_CellFormatting;

                dataGridView3.ReadOnly = false;
                dataGridView3.RowHeadersVisible = false;
                dataGridView3.AllowUserToResizeRows = false;
                dataGridView3.AllowUserToResizeColumns = true;
            }

            // DoubleBuffered is not public on DataGridView, so it is switched on through
            // reflection with the NonPublic and SetProperty binding flags.
            typeof(DataGridView).InvokeMember("DoubleBuffered",
                System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.SetProperty,
                null, dataGridView3, new object[] { true });

            // Rows are filled from InfraStyleManager.Styles after the columns and combo lists
            // above exist.
            LoadStylesToGrid();
            dataGridView3.CellContentClick += dataGridView3_CellContentClick;

            dataGridView3.EditMode = DataGridViewEditMode.EditOnEnter;

            #endregion

            // 1) Sadece bloları yükle
            blokLister();

            // 2) MdiActiveDocument ilk kez geldiğinde event'e abone ol
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            // Starts the cache-invalidation watch on this document;
            // AttachInfrastructureCommandWatch ignores a repeat call for the same document.
            AttachInfrastructureCommandWatch(doc);
            BindOptionalSolidUpdateButton();

            List<SurfaceInfo> OkunanSurfaceler;
            InfraPipeOffsetStyle pipeOffset;

            // The registry and tables are created and committed first, so the later
            // LoadExistingTables call can read them.
            using (doc.LockDocument())
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var relationalManager = new RelationalTableManager();
                    relationalManager.EnsureRegistryAndTables(db, tr);

                    tr.Commit();


                }
            }

            // All project layers are ensured in a separate committed transaction before section
            // blocks and pipe types are processed.
            using (doc.LockDocument())
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    InfraLayerManager.EnsureAllLayers(db, tr);

                    tr.Commit();
                }
            }

            // Default section blocks are committed here, before blokLister runs a second time
            // below.
            using (doc.LockDocument())
            {

                using (var tr = db.TransactionManager.StartTransaction())
                {
                    DefaultSectionBlockBuilder.EnsureDefaultSectionBlocksExist(db, tr);

                    tr.Commit();
                }
            }

            // Loads the tables into the relational manager, then scans the drawing for pipe types
            // and registers them through that same manager inside one transaction.
            using (doc.LockDocument())
            {
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var relationalManager = new RelationalTableManager();
                    relationalManager.LoadExistingTables(db, tr);

                    // ✅ AutoCAD’de varsa pipeType’ları yükle/oluştur
                    PipeTypeBuilder.ScanAndRegisterPipeTypes(db, tr, relationalManager);

                    tr.Commit();
                }
            }
            // Runs after the scan so the pipe grid shows the types just registered.
            LoadPipeTypesToGrid(); // DataTable dolu → tamponlarda artık kayıtlı tipler var

            // Rebuilds the block grid so blocks created by EnsureDefaultSectionBlocksExist above
            // also appear.
            blokLister();

            // One-shot subscription; the handler removes itself when the first command ends.
            doc.CommandEnded += OnFirstAutoCADCommandEnded;

            // başlangıçta listeyi temizle
            listBox1.Items.Clear();
            listBox2.Items.Clear();
            // Each TIN surface found is added to listBox1 as an object, after both list boxes are
            // cleared.
            OkunanSurfaceler = GetAllTinSurfaces();

            foreach (var surf in OkunanSurfaceler)
                listBox1.Items.Add(surf);

            // ✅ CheckBox'ın durumunu AutoCAD'e sorarak ayarla
            loadCheckBox6Status();

            // Turns off the data-table layer if it exists.
            tablesOffer();

            pipeOffset = InfraStyleManager.Current.PipeOffset;
            // The "0.###" format shows up to three decimals with no trailing zeros, e.g. 1.25
            // shows as "1.25" and 2.0 as "2".
            textBox16.Text = pipeOffset.InvertAlong.ToString("0.###");
            textBox17.Text = pipeOffset.ArrowAlong.ToString("0.###");

            domainUpDown1.Items.Clear();
            domainUpDown1.Items.Add("2");
            domainUpDown1.Items.Add("3");
            // Only "2" and "3" are offered; Text is then set to the current elevation digit count.
            domainUpDown1.Text = InfraNumberFormat.ElevationDigits.ToString();

            pipeSlopeMode = InfraStyleManager.Current.PipeSlopeMode;

            // Kesit çizim tipi (standart / illerbankası)
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                // A missing stored value (null) or any style other than IllerBankasi selects
                // radioButton7.
                InfraDrawStyle? shape = SubStructureModeStore.Read(doc.Database, tr);
                tr.Commit();
                if (shape == InfraDrawStyle.IllerBankasi)
                    radioButton8.Checked = true;
                else
                    radioButton7.Checked = true;
            }

            // The stored mode is loaded into InfraStyleManager before the radios are synced, so
            // they show the drawing's value.
            LoadPipeLengthModeFromDrawing(doc.Database);
            InitializePipeLengthModeControls();
        }

        /// <summary>
        /// Falls back to ManholeWallToWall when the drawing has no stored pipe-length mode.
        /// </summary>
        private void LoadPipeLengthModeFromDrawing(Database database)
        {
            InfraStyleManager.PipeLengthDisplayMode mode = InfraStyleManager.PipeLengthDisplayMode.ManholeWallToWall;
            using (var tr = database.TransactionManager.StartTransaction())
            {
                InfraStyleManager.PipeLengthDisplayMode? stored = SubStructureModeStore.ReadPipeLengthMode(database, tr);
                if (stored.HasValue) mode = stored.Value;
                tr.Commit();
            }
            InfraStyleManager.PipeLengthMode = mode;
        }

        /// <summary>
        /// Removing each handler before adding it keeps exactly one subscription even if this runs
        /// more than once.
        /// </summary>
        private void InitializePipeLengthModeControls()
        {
            if (radioButton11 == null || radioButton12 == null) return;

            radioButton11.CheckedChanged -= PipeLengthWallToWallRadio_CheckedChanged;
            radioButton12.CheckedChanged -= PipeLengthCenterToCenterRadio_CheckedChanged;
            radioButton11.CheckedChanged += PipeLengthWallToWallRadio_CheckedChanged;
            radioButton12.CheckedChanged += PipeLengthCenterToCenterRadio_CheckedChanged;

            // Sets the radios from InfraStyleManager.PipeLengthMode without triggering a write
            // back to the drawing.
            SyncPipeLengthModeControls();
        }

        private void SyncPipeLengthModeControls()
        {
            if (radioButton11 == null || radioButton12 == null) return;

            // While this flag is set, the CheckedChanged handlers return early, so changing
            // Checked in code does not persist a mode or regenerate labels; finally clears the
            // flag even if an assignment throws.
            _syncingPipeLengthModeUi = true;
            try
            {
                radioButton11.Checked = InfraStyleManager.PipeLengthMode
                    == InfraStyleManager.PipeLengthDisplayMode.ManholeWallToWall;
                radioButton12.Checked = InfraStyleManager.PipeLengthMode
                    == InfraStyleManager.PipeLengthDisplayMode.CenterToCenter;
            }
            finally
            {
                _syncingPipeLengthModeUi = false;
            }
        }

        /// <summary>
        /// Unchecking the other radio also raises CheckedChanged; only the radio that becomes
        /// checked applies its mode.
        /// </summary>
        private void PipeLengthWallToWallRadio_CheckedChanged(object sender, EventArgs e)
        {
            if (_syncingPipeLengthModeUi || radioButton11 == null || !radioButton11.Checked)
                return;

            ApplyPipeLengthDisplayMode(
                InfraStyleManager.PipeLengthDisplayMode.ManholeWallToWall);
        }

        private void PipeLengthCenterToCenterRadio_CheckedChanged(object sender, EventArgs e)
        {
            if (_syncingPipeLengthModeUi || radioButton12 == null || !radioButton12.Checked)
                return;

            ApplyPipeLengthDisplayMode(
                InfraStyleManager.PipeLengthDisplayMode.CenterToCenter);
        }

        /// <summary>
        /// The in-memory mode is set first, so it changes even with no active document. The mode is
        /// then stored in the drawing and every 2D pipe-length label is refreshed in one
        /// transaction, followed by a Regen to redraw them.
        /// </summary>
        private void ApplyPipeLengthDisplayMode(InfraStyleManager.PipeLengthDisplayMode mode)
        {
            InfraStyleManager.PipeLengthMode = mode;

            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            using (doc.LockDocument())
            {
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    SubStructureModeStore.WritePipeLengthMode(doc.Database, tr, mode);

                    RelationalTableManager relationalManager =
                        RelationalTableManager.InitForCurrentDrawing(doc.Database, tr);
                    PipeUtils.UpdateAllPipeLength2DLabels(doc.Database, tr, relationalManager);

                    tr.Commit();
                }
            }

            doc.Editor.Regen();
        }

        /// <summary>
        /// Reads solid visibility from the drawing and shows it on checkBox6.
        /// </summary>
        private void loadCheckBox6Status()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            Database db = doc.Database;

            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                bool visible = AreInfraSolidsVisible(db);
                // The handler is detached while Checked is set so that loading the state does not
                // run the toggle logic; it is reattached right after.
                checkBox6.CheckedChanged -= checkBox6_CheckedChanged;
                checkBox6.Checked = visible;
                checkBox6.CheckedChanged += checkBox6_CheckedChanged;
                checkBox6.Text = "3D Solidleri Göster";
                tr.Commit();
            }
        }


        /// <summary>
        /// Turns off the 1E1_DATA_TABLES layer when it exists; nothing happens if there is no
        /// active document or no such layer.
        /// </summary>
        private void tablesOffer()
        {
            // Aktif belge
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Database db = doc.Database;

            // Katman/blok işlemleri doküman kilidiyle yapılmalı
            using (doc.LockDocument())
            {
                // Tek bir okuma transaction'ı
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    LayerTable lt = tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;

                    // Katman var mı?
                    if (lt.Has("1E1_DATA_TABLES"))
                    {
                        // Kapat (boşa AutoCAD 'Layer(s) are off, frozen' demesin)
                        LayerTableRecord ltr = tr.GetObject(lt["1E1_DATA_TABLES"], OpenMode.ForWrite) as LayerTableRecord;
                        // Writes only when the layer is still on, so a layer that is already off
                        // is left unchanged.
                        if (!ltr.IsOff) ltr.IsOff = true;
                    }

                    tr.Commit();
                }
            }
        }
        private void LoadPipeTypesToGrid()
        {
            // An empty filter lists every pipe type.
            RefreshPipeGridFromTable(""); // filtresiz (hepsi)
        }
        /// <summary>
        /// button21 is searched for recursively by name; if it is missing or not a Button, nothing
        /// is bound. Removing the handler before adding it keeps one Click subscription.
        /// </summary>
        private void BindOptionalSolidUpdateButton()
        {
            Control[] found = Controls.Find("button21", true);
            if (found == null || found.Length == 0) return;

            Button button = found[0] as Button;
            if (button == null) return;

            button.Text = "Seçili Hat Solidlerini Güncelle";
            button.Enabled = true;
            button.Click -= button21_Click;
            button.Click += button21_Click;
        }

        /// <summary>
        /// Does nothing for a null document or the document already watched; otherwise it moves the
        /// single subscription from the old document to the new one.
        /// </summary>
        private void AttachInfrastructureCommandWatch(Document doc)
        {
            if (doc == null || ReferenceEquals(_infrastructureWatchDocument, doc))
                return;

            DetachInfrastructureCommandWatch();
            _infrastructureWatchDocument = doc;
            _infrastructureWatchDocument.CommandEnded += OnInfrastructureMutationCommandEnded;
        }

        /// <summary>
        /// Any exception from removing the handler is ignored, and the stored document reference is
        /// cleared either way.
        /// </summary>
        private void DetachInfrastructureCommandWatch()
        {
            if (_infrastructureWatchDocument == null)
                return;

            try
            {
                _infrastructureWatchDocument.CommandEnded -= OnInfrastructureMutationCommandEnded;
            }
            catch
            {
            }

            _infrastructureWatchDocument = null;
        }

        private void OnInfrastructureMutationCommandEnded(object sender, CommandEventArgs e)
        {
            // Normalizes the command name by trimming whitespace and leading '_' and '.'
            // characters, e.g. "_.ERASE" becomes "ERASE"; a leading '-' is kept, which is why
            // "-INSERT" has its own case below.
            string command = (e?.GlobalCommandName ?? string.Empty)
                .Trim()
                .TrimStart('_', '.');

            // Commands that are not listed leave the caches as they are.
            if (!IsInfrastructureCacheInvalidatingCommand(command))
                return;

            Database database = _infrastructureWatchDocument?.Database;
            if (database == null)
                return;

            InvalidateInfrastructureHandleCaches(database);
        }

        /// <summary>
        /// The comparison is case-insensitive through ToUpperInvariant, and null is treated as an
        /// empty string, which returns false.
        /// </summary>
        private static bool IsInfrastructureCacheInvalidatingCommand(string command)
        {
            switch ((command ?? string.Empty).ToUpperInvariant())
            {
                case "ERASE":
                case "UNDO":
                case "U":
                case "REDO":
                case "MREDO":
                case "OOPS":
                case "PASTECLIP":
                case "PASTEORIG":
                case "COPYCLIP":
                case "COPYBASE":
                case "CUTCLIP":
                case "INSERT":
                case "-INSERT":
                case "WBLOCK":
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Clears every static handle and runtime cache together, including the manhole prefix
        /// counters and the relational manager cache for this database.
        /// </summary>
        private static void InvalidateInfrastructureHandleCaches(Database database)
        {
            BacaTable.InvalidateCaches();
            BoruTable.InvalidateCaches();
            HatTable.InvalidateCaches();
            NetworkEditor.InvalidateRuntimeCaches();
            NetworkBuilder.InvalidateExternalHandleCaches();
            GlobalManholePrefixCounters.Clear();
            RelationalTableManager.InvalidateCache(database);
        }


        /// <summary>
        /// The handler unsubscribes before doing any work, so it runs once even if loading the
        /// names throws; any exception is caught and dropped.
        /// </summary>
        private void OnFirstAutoCADCommandEnded(Object sender, CommandEventArgs e)
        {
            // Bu metod AutoCAD'de ilk komut bittikten sonra hangi belge aktif olursa olsun,
            // o anda active belgedeki Manhole prefix'lerini toplayacak.
            Document doc = Application.DocumentManager.MdiActiveDocument;

            // Tekrar tetiklenmesin
            doc.CommandEnded -= OnFirstAutoCADCommandEnded;

            try
            {
                // Önceki prefix cache'leri **sıfırla**
                LoadAllExistingManholeNames();

                Editor ed = doc.Editor;
            }
            catch (Exception)
            {
                Editor ed = doc.Editor;
            }
        }

        /// <summary>
        /// Rebuilds GlobalManholePrefixCounters as the highest number per letter prefix, taken from
        /// the manhole labels listed in the manhole table. The counters are cleared first, so if no
        /// manager or table is found they stay empty.
        /// </summary>
        public void LoadAllExistingManholeNames()
        {
            GlobalManholePrefixCounters.Clear();

            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;

            using (var tr = db.TransactionManager.StartTransaction())
            {
                RelationalTableManager relManager = RelationalTableManager.InitForCurrentDrawing();
                // Returning here lets the using block dispose the uncommitted transaction; nothing
                // has been written at this point.
                if (relManager == null)
                    return;

                Table bacaTable = relManager.GetBacalarTable(tr);
                if (bacaTable == null) return;

                // Row 0 is skipped. Column index 2 holds a handle string that is resolved to an
                // MText label.
                for (int row = 1; row < bacaTable.Rows.Count; row++)
                {
                    string bacaSutun3data = bacaTable.Cells[row, 2].TextString.Trim();
                    if (string.IsNullOrEmpty(bacaSutun3data)) continue;

                    ObjectId id;
                    if (!DbHandleUtils.TryGetObjectIdFromHandleString(db, bacaSutun3data, out id))
                        continue;

                    var mText = tr.GetObject(id, OpenMode.ForRead) as MText;
                    if (mText == null) continue;

                    var contents = mText.Contents.Trim();
                    if (contents.Length < 2) continue;

                    // The label is split into its leading letters and the rest, e.g. "mh07" gives
                    // prefix "mh" and number 7. A label that starts with a digit has an empty
                    // prefix and is skipped, and a rest that is not an integer is also skipped.
                    var prefix = new string(contents.TakeWhile(char.IsLetter).ToArray());
                    var numPart = new string(contents.SkipWhile(char.IsLetter).ToArray());
                    if (string.IsNullOrEmpty(prefix)) continue;

                    if (!int.TryParse(numPart, out var number)) continue;

                    // Prefixes are stored in upper case, and only the largest number per prefix is
                    // kept, e.g. "MH3" and "mh12" leave MH at 12.
                    prefix = prefix.ToUpper();
                    if (!GlobalManholePrefixCounters.ContainsKey(prefix))
                        GlobalManholePrefixCounters[prefix] = number;
                    else
                        if (number > GlobalManholePrefixCounters[prefix])
                        GlobalManholePrefixCounters[prefix] = number;
                }

                int start = GetManholeStartIndexFromUI(); // textBox1.Text (örn "01")
                foreach (var p in GlobalManholePrefixCounters.Keys.ToList())
                {
                }

                // Eğer bu prefix hiç yoksa, ilk başlangıç değeri textBox1
                var currentPrefix = CurrentPrefix.ToUpper();
                if (!GlobalManholePrefixCounters.ContainsKey(currentPrefix))
                {
                    // A prefix with no existing labels is seeded one below the UI start index,
                    // e.g. textBox1 "01" gives start 1 and a stored value of 0.
                    GlobalManholePrefixCounters[currentPrefix] = start - 1;
                }

                tr.Commit();
            }
        }


        /// <summary>
        /// Rebuilds dataGridView2 as an 80 px image column plus name, inner diameter, thickness and
        /// material text columns.
        /// </summary>
        void InitializeDataGridView2()
        {
            if (dataGridView2 == null) return;
            dataGridView2.Columns.Clear();

            // 1. resim sütunu
            var imgCol = new DataGridViewImageColumn
            {
                HeaderText = "Görsel",
                Name = "img",
                Width = 80
            };
            dataGridView2.Columns.Add(imgCol);

            // diğer sütunlar
            dataGridView2.Columns.Add("BlokAdı", "Blok Adı");
            dataGridView2.Columns.Add("IcCap", "İç Çap (mm)");
            dataGridView2.Columns.Add("Kalinlik", "Kalınlık (mm)");
            dataGridView2.Columns.Add("Malzeme", "Malzeme");

            // genişlik ayarları isteğe bağlı
            dataGridView2.Columns["BlokAdı"].Width = 120;
            dataGridView2.Columns["IcCap"].Width = 80;
            dataGridView2.Columns["Kalinlik"].Width = 80;
            dataGridView2.Columns["Malzeme"].Width = 80;
        }


        /// <summary>
        /// Bitmap'i maximumWidth × maximumHeight'e kadar ölçekler (oran korunur).
        /// </summary>
        private Bitmap ResizePreview(Bitmap src, int maxW, int maxH)
        {
            // Returns null for null input and returns the original bitmap when it already fits.
            // Otherwise it scales by the smaller of the two ratios, e.g. 200×100 into 64×64 gives
            // ratio min(0.32, 0.64) = 0.32 and a 64×32 thumbnail.
            if (src == null) return null;

            // Orijinal boyutlar
            int ow = src.Width, oh = src.Height;
            if (ow <= maxW && oh <= maxH) return src;
            // Küçülme oranı
            double ratio = Math.Min(
                (double)maxW / ow,
                (double)maxH / oh
            );
            int nw = (int)(ow * ratio), nh = (int)(oh * ratio);
            // Very thin images can round to zero, e.g. 1000×1 into 64×64 gives a height of 0, so
            // the original is returned instead.
            if (nw < 1 || nh < 1) return src; // çok küçükse orijinali döndür

            Bitmap thumb = new Bitmap(nw, nh);
            using (Graphics g = Graphics.FromImage(thumb))
            {
                // Yüksek kaliteli ölçekleme ayarları
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(src, 0, 0, nw, nh);
            }
            return thumb;
        }

        /// <summary>
        /// Clears the style grid and adds one row per style set.
        /// </summary>
        private void LoadStylesToGrid()
        {
            if (dataGridView3 == null) return;
            dataGridView3.Rows.Clear();

            IReadOnlyList<InfraStyleSet> styles = InfraStyleManager.Styles;
            InfraStyleSet current = InfraStyleManager.Current;

            for (int i = 0; i < styles.Count; i++)
            {
                InfraStyleSet style = styles[i];
                int rowIndex = dataGridView3.Rows.Add();
                DataGridViewRow row = dataGridView3.Rows[rowIndex];

                row.Cells["StyleName"].Value = style.Name;
                // The active row is found by reference identity with InfraStyleManager.Current,
                // not by name.
                row.Cells["IsActive"].Value = ReferenceEquals(style, current);

                FillLabel(row, "BacaAdi", style.BacaAdi);
                FillLabel(row, "BacaKapak", style.BacaKapakKotu);
                FillCircle(row, "BacaCember", style.BacaCember);
                FillLine(row, "BacaLine", style.BacaLine);
                FillLabel(row, "PipeInvert", style.PipeInvert);
                FillLabel(row, "PipeDiameter", style.PipeDiameter);
                FillLabel(row, "PipeL2D", style.PipeLength2D);
                FillLabel(row, "PipeL3D", style.PipeLength3D);
                FillLabel(row, "PipeSlope", style.PipeSlope);
                FillLine(row, "PipeArrow", style.PipeArrow);
                FillPipeGeometry(row, "PipeGeom", style.PipeGeometry);

                // The row Tag keeps the style's index in InfraStyleManager.Styles, so a row can be
                // mapped back to its style.
                row.Tag = i;
            }
        }

        private void FillLabel(DataGridViewRow row, string key, InfraLabelStyle s)
        {
            // Cells are found by the key plus a suffix such as "_Color"; combo cells go through
            // SetComboCellValueSafe.
            row.Cells[key + "_Color"].Value = s.ColorIndex;
            SetComboCellValueSafe(row, key + "_Font", s.FontName);
            row.Cells[key + "_Bold"].Value = s.Bold;
            row.Cells[key + "_Height"].Value = s.Height;
        }

        private void FillLine(DataGridViewRow row, string key, InfraLineStyle s)
        {
            row.Cells[key + "_Color"].Value = s.ColorIndex;
            // The line weight is converted to a string to match the text items in the combo
            // column.
            SetComboCellValueSafe(row, key + "_LineWeight", s.LineWeight.ToString());
            SetComboCellValueSafe(row, key + "_LineType", s.LineType);
        }

        private void FillCircle(DataGridViewRow row, string key, InfraCircleStyle s)
        {
            row.Cells[key + "_Color"].Value = s.ColorIndex;
            SetComboCellValueSafe(row, key + "_LineWeight", s.LineWeight.ToString());
            SetComboCellValueSafe(row, key + "_LineType", s.LineType);
        }

        /* boru geometri rengi ve çizgi türü/kalınlığı */
        private void FillPipeGeometry(
            DataGridViewRow row,
            string colPrefix,
            InfraPipeGeometryStyle s)
        {
            // A null geometry style leaves the row's geometry cells unset.
            if (s == null) return;
            SetComboCellValueSafe(row, colPrefix + "_LineWeight",
                               s.LineWeight.ToString());
            SetComboCellValueSafe(row, colPrefix + "_LineType",
                               s.LineType);
            row.Cells[colPrefix + "_Color"].Value =
                                   s.ColorIndex;
        }

        /// <summary>Polyline'ı bitmap'e çizer.</summary>
        private static Bitmap CreatePolylinePreview(
            Autodesk.AutoCAD.DatabaseServices.Polyline pl,
            int size, int margin)
        {
            // Draws the polyline in black on a white square bitmap, scaled to fit inside the
            // margin and centered.
            var bmp = new Bitmap(size, size);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(System.Drawing.Color.White);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                // geometri aralığını al
                var ext = pl.GeometricExtents;
                double w = ext.MaxPoint.X - ext.MinPoint.X;
                double h = ext.MaxPoint.Y - ext.MinPoint.Y;
                // Zero width or height, such as a purely horizontal polyline, returns a blank
                // white bitmap.
                if (w <= 0 || h <= 0) return bmp;

                // The larger extent is fitted to size − 2·margin. For example, with size 64 and
                // margin 6 the box is 52 px; a 10×5 polyline gets scale 5.2, a 52×26 drawing and
                // offsets 6 and 19.
                double scale = Math.Min((size - 2 * margin) / w,
                                              (size - 2 * margin) / h);
                double offX = (size - w * scale) / 2;
                double offY = (size - h * scale) / 2;

                using (var pen = new System.Drawing.Pen(System.Drawing.Color.Black, 2))
                {
                    int n = pl.NumberOfVertices;
                    // Each vertex connects to the next, and j wraps to 0 for the closing segment,
                    // which open polylines skip. Bulge values are not read, so every segment is
                    // drawn as a straight line.
                    for (int i = 0; i < n; i++)
                    {
                        int j = (i + 1) % n;
                        if (!pl.Closed && j == 0)
                            break;                 // kapalı değilse son→ilk çizgisi yok

                        Point2d p1 = pl.GetPoint2dAt(i);
                        Point2d p2 = pl.GetPoint2dAt(j);

                        float x1 = (float)((p1.X - ext.MinPoint.X) * scale + offX);
                        // Y is measured down from MaxPoint.Y because bitmap Y grows downward while
                        // drawing Y grows upward.
                        float y1 = (float)((ext.MaxPoint.Y - p1.Y) * scale + offY);
                        float x2 = (float)((p2.X - ext.MinPoint.X) * scale + offX);
                        float y2 = (float)((ext.MaxPoint.Y - p2.Y) * scale + offY);

                        g.DrawLine(pen, x1, y1, x2, y2);
                    }
                }
            }
            return bmp;
        }
        /// <summary>Circle'ı bitmap'e çizer.</summary>
        private static Bitmap CreateCirclePreview(
            Autodesk.AutoCAD.DatabaseServices.Circle c,
            int size, int margin)
        {
            // Draws the circle so that its diameter spans size − 2·margin, centered in the bitmap
            // whatever its drawing center is; a zero or negative radius returns a blank white
            // bitmap.
            var bmp = new Bitmap(size, size);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(System.Drawing.Color.White);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                double diameter = c.Radius * 2.0;
                if (diameter <= 0) return bmp;

                // ölçek ve offset
                double scale = (size - 2 * margin) / diameter;
                float r = (float)(c.Radius * scale);
                float cx = size / 2f;
                float cy = size / 2f;

                using (var pen = new System.Drawing.Pen(System.Drawing.Color.Black, 2))
                {
                    g.DrawEllipse(pen, cx - r, cy - r, r * 2, r * 2);
                }
            }
            return bmp;
        }

        private static Bitmap CreateFallbackPreview(int size)
        {


            // Light grey square with a black circle inset 10 px on each side.
            var bmp = new Bitmap(size, size);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(System.Drawing.Color.LightGray);
                using (var pen = new System.Drawing.Pen(System.Drawing.Color.Black, 2))
                {
                    g.DrawEllipse(pen, 10, 10, size - 20, size - 20);
                }
            }
            return bmp;
        }

        /// <summary>
        /// Text height for pipe labels from textBox3, or 0.3 when the text does not parse; parsing
        /// uses the current culture.
        /// </summary>
        private double BoruBilgisiYaziBoyutuAl()
        {
            if (double.TryParse(textBox3.Text, out double deger))
            {
                return deger;
            }
            else
            {
                return 0.3; // varsayılan değer
            }
        }
        /// <summary>
        /// Text height for manhole labels from textBox4, or 0.5 when the text does not parse.
        /// </summary>
        private double MenholYaziBoyutuAl()
        {
            if (double.TryParse(textBox4.Text, out double deger))
            {
                return deger;
            }
            else
            {
                return 0.5; // varsayılan değer
            }
        }
        /// <summary>
        /// Line length from textBox5, or 2.0 when the text does not parse.
        /// </summary>
        private double CizgiBoyuAl()
        {
            if (double.TryParse(textBox5.Text, out double deger))
            {
                return deger;
            }
            else
            {
                return 2.0; // varsayılan değer
            }
        }

        private void button5_Click(object sender, EventArgs e)
        {
            // Refreshes the pipe grid using the filter text in textBox2.
            RefreshPipeGridFromTable(textBox2.Text);
        }

        private void dataGridView2_CellClick(object sender, DataGridViewCellEventArgs e)
        {
        }

        private void radioButton1_CheckedChanged(object sender, EventArgs e)
        {
            // Only the radio that becomes checked writes its measurement type to the command line.
            if (radioButton1.Checked)
            {
                ed.WriteMessage("\nÖlçüm tipi: Boru üstü");
            }
        }

        private void radioButton2_CheckedChanged(object sender, EventArgs e)
        {
            if (radioButton2.Checked)
            {
                ed.WriteMessage("\nÖlçüm tipi: Boru akarı");
            }
        }

        private void radioButton3_CheckedChanged(object sender, EventArgs e)
        {
            if (radioButton3.Checked)
            {
                ed.WriteMessage("\nÖlçüm tipi: Boru altı");
            }
        }

        private void radioButton4_CheckedChanged(object sender, EventArgs e)
        {
            if (radioButton4.Checked)
            {
                ed.WriteMessage("\nÖlçüm tipi: Boru ekseni");
            }
        }

        /// <summary>
        /// Rebuilds the block grid from the block table, keeping named, non-layout blocks whose
        /// name contains textBox9's text, case-insensitively. Each row holds a preview image and
        /// the name, and its Tag holds the block's ObjectId; gridRun is set once the transaction
        /// commits.
        /// </summary>
        private void blokLister()
        {
            if (dataGridView1 == null) return;

            dataGridView1.Rows.Clear();
            dataGridView1.Columns.Clear();

            using (AcadDoc.LockDocument())
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);

                    var imgCol = new DataGridViewImageColumn
                    {
                        HeaderText = "Kesit",
                        Name = "img",
                        ImageLayout = DataGridViewImageCellLayout.Zoom
                    };
                    dataGridView1.Columns.Add(imgCol);
                    dataGridView1.Columns.Add("BlokAdı", "Block Adı");

                    string searchText = textBox9.Text ?? "";  // TextBox boşsa "" olsun

                    foreach (ObjectId objId in bt)
                    {
                        BlockTableRecord btr = tr.GetObject(objId, OpenMode.ForRead) as BlockTableRecord;
                        if (btr == null)
                            continue;

                        if (btr.IsLayout || string.IsNullOrWhiteSpace(btr.Name))
                        {
                            continue; // Layout bloklarını veya isimsiz blokları atla
                        }

                        // Eğer TextBox boşsa (searchText == ""), Contains("") her zaman true
                        if (btr.Name.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            continue;
                        }

                        // 6) Preview ikonunu almayı dene:
                        Bitmap previewBmp = null;
                        try
                        {
                            // A failure while reading the preview icon is treated the same as
                            // having no icon.
                            previewBmp = btr.PreviewIcon; // AutoCAD .PreviewIcon (Bitmap)
                        }
                        catch
                        {
                            // previewBmp null kalacak
                        }

                        // Without an icon, the first closed polyline in the block definition is
                        // drawn as the preview.
                        if (previewBmp == null)
                        {
                            // — Önizleme yoksa, ilk Polyline'ı bul, oradan Bitmap üreteceğiz —
                            Polyline firstPoly = null;
                            foreach (ObjectId entId in btr)
                            {
                                var ent = tr.GetObject(entId, OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Polyline;
                                if (ent != null && ent.Closed)
                                {
                                    firstPoly = ent;
                                    break;
                                }
                            }
                            // Blocks with neither an icon nor a closed polyline are left out of
                            // the grid.
                            if (firstPoly == null)
                            {
                                continue;
                            }

                            // Bu Polyline'dan 64×64 px Bitmap oluştur
                            previewBmp = CreatePolylinePreview(firstPoly, 64, 6);
                        }

                        // 7) Grid'e ekle
                        int row = dataGridView1.Rows.Add(new object[] { previewBmp });
                        dataGridView1[1, row].Value = btr.Name;
                        dataGridView1.Rows[row].Tag = objId;
                    }

                    tr.Commit();
                    gridRun = true;
                }
            }
        }
    }
}
