/*
 * Lets the user manage polygon chains for one owner set. Each chain is an ordered list of DN-BN
 * rows picked from the summarised points of one or more sets. The form lists the chains stored in
 * the shared `RasatDatabase.PoligonChains` that belong to `_ownerSetId`. New, edit, rename,
 * default and delete actions change those chain objects in place and then persist the whole
 * database through `SaveDatabase`. Creating or editing opens a modal builder in which rows are
 * copied from a source grid into a working list that must stay continuous (each BN equals the next
 * DN). `ResolveChainRows` maps stored chain items back to source rows so an existing chain can be
 * edited. `SelectedChainId` carries the chosen chain back to the caller when the form closes with
 * OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using _valmeTia.RasatModulu.Models;
using _valmeTia.RasatModulu.Storage;

namespace _valmeTia.RasatModulu.TrigNivelman
{
    /// <summary>
    /// Rasat seti altında birden fazla Path (Poligon sonucu) içinden
    /// istenen noktaları seçip kesintisiz bir poligon zinciri oluşturur.
    /// Oluşturulan zincir RasatDatabase.PoligonChains içinde ortak olarak saklanır.
    /// </summary>
    public sealed class RasatPoligonChainManagerDialog : Form
    {
        /// <summary>
        /// Falls back to an empty `RasatDatabase` when none is passed. All lists are read and
        /// changed in place, so the caller's database object sees every edit.
        /// </summary>
        readonly RasatDatabase _database;
        /// <summary>
        /// May be null. `SaveDatabase` then builds a repository from the current storage settings
        /// on every save.
        /// </summary>
        readonly IRasatRepository _repository;
        /// <summary>
        /// Only chains whose `SetId` equals this value are listed, and new chains are stamped with
        /// it.
        /// </summary>
        readonly int _ownerSetId;
        readonly int _initialChainId;

        DataGridView dgvChains;
        Button btnNew, btnEdit, btnRename, btnDefault, btnDelete, btnUse, btnClose;
        Label lblInfo;

        /// <summary>
        /// Starts at the initial id, but `ReloadChains`, new, edit and delete overwrite it with
        /// whatever row ends up selected. It can therefore differ from the initial id even when the
        /// form closes with Cancel.
        /// </summary>
        public int SelectedChainId { get; private set; }

        /// <summary>
        /// The order matters. Lists must be non-null before `GetChains` runs, and `BuildForm` must
        /// create `dgvChains` before `ReloadChains` fills it.
        /// </summary>
        public RasatPoligonChainManagerDialog(RasatDatabase database, IRasatRepository repository, int ownerSetId, int initialChainId)
        {
            _database = database ?? new RasatDatabase();
            _repository = repository;
            _ownerSetId = ownerSetId;
            _initialChainId = initialChainId;
            SelectedChainId = initialChainId;

            EnsureDatabaseLists();
            BuildForm();
            ReloadChains(initialChainId);
        }

        /// <summary>
        /// Lays out a fixed-position UI: an info label on top, the chain grid on the left, and a
        /// button column on the right. The action buttons sit at the top right and the use/close
        /// pair is anchored bottom right.
        /// </summary>
        void BuildForm()
        {
            this.Text = "Poligon Zincir Yönetimi";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            MaximizeBox = true;
            ShowInTaskbar = false;
            ClientSize = new Size(880, 485);
            MinimumSize = new Size(780, 430);

            lblInfo = new Label();
            lblInfo.Left = 12;
            lblInfo.Top = 10;
            lblInfo.Width = 850;
            lblInfo.Height = 34;
            lblInfo.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            lblInfo.Text = "Bu ekran ortak PoligonChains listesini kullanır. Oluşturulan zincir hem Poligon Zincir Yönetiminde hem Trigonometrik Nivelmanda görünür.";

            dgvChains = new DataGridView();
            dgvChains.Left = 12;
            dgvChains.Top = 48;
            dgvChains.Width = 700;
            dgvChains.Height = 365;
            dgvChains.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            dgvChains.AllowUserToAddRows = false;
            dgvChains.AllowUserToDeleteRows = false;
            dgvChains.ReadOnly = true;
            dgvChains.RowHeadersVisible = false;
            dgvChains.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dgvChains.MultiSelect = false;
            dgvChains.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            // Installed before any column is added, so the `ColumnAdded` handler reapplies the
            // header style after each `AddTextColumn` call.
            InstallTwoLineHeaderBehavior(dgvChains);
            // Double-clicking a row has the same effect as the use button and closes the form with
            // OK.
            dgvChains.CellDoubleClick += (a, b) => UseSelectedChain();
            dgvChains.SelectionChanged += (a, b) => UpdateActionButtons();
            AddTextColumn(dgvChains, "Name", "Zincir Adı", 225);
            AddTextColumn(dgvChains, "Count", "Satır", 60);
            AddTextColumn(dgvChains, "Sources", "Kaynak", 80);
            // The embedded newline puts this header on two lines, which the fixed 54-pixel header
            // height leaves room for.
            AddTextColumn(dgvChains, "Type", "Hesap\nTürü", 95);
            AddTextColumn(dgvChains, "Default", "Varsayılan", 85);
            AddTextColumn(dgvChains, "Updated", "Güncelleme", 125);
            ForceTwoLineColumnHeaders(dgvChains);

            // The button column starts just right of the grid, which ends at 12 + 700 = 712.
            int x = 730;
            btnNew = CreateButton("Yeni Zincir", x, 48);
            btnEdit = CreateButton("Düzenle", x, 84);
            btnRename = CreateButton("Adlandır", x, 120);
            btnDefault = CreateButton("Varsayılan Yap", x, 156);
            btnDelete = CreateButton("Sil", x, 192);
            // The use and close buttons are anchored to the bottom right so they follow the window
            // edge when resized, while the other buttons stay at the top.
            btnUse = CreateButton("Seçili Zinciri Kullan", x, 338);
            btnUse.Width = 135;
            btnUse.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnClose = CreateButton("Kapat", x, 376);
            btnClose.Width = 135;
            btnClose.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;

            btnNew.Click += btnNew_Click;
            btnEdit.Click += btnEdit_Click;
            btnRename.Click += btnRename_Click;
            btnDefault.Click += btnDefault_Click;
            btnDelete.Click += btnDelete_Click;
            btnUse.Click += (a, b) => UseSelectedChain();
            // Closing by this button always reports Cancel, regardless of the current selection.
            btnClose.Click += (a, b) =>
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };

            Controls.Add(lblInfo);
            Controls.Add(dgvChains);
            Controls.Add(btnNew);
            Controls.Add(btnEdit);
            Controls.Add(btnRename);
            Controls.Add(btnDefault);
            Controls.Add(btnDelete);
            Controls.Add(btnUse);
            Controls.Add(btnClose);
            // Escape triggers `btnClose`, giving the same Cancel result.
            CancelButton = btnClose;
            // No rows exist yet at this point, so every selection-dependent button starts disabled
            // until `ReloadChains` runs.
            UpdateActionButtons();
            // Reapplies the header layout once more after the form is first shown. `BeginInvoke`
            // defers it until the pending layout messages have been processed.
            Shown += (a, b) =>
            {
                if (dgvChains == null || dgvChains.IsDisposed) return;
                BeginInvoke(new MethodInvoker(() => ForceTwoLineColumnHeaders(dgvChains)));
            };
        }

        /// <summary>
        /// All main-form buttons share the 135 x 29 size and a top-right anchor. `BuildForm`
        /// changes the anchor afterwards for the bottom pair.
        /// </summary>
        Button CreateButton(string text, int left, int top)
        {
            Button b = new Button();
            b.Text = text;
            b.Left = left;
            b.Top = top;
            b.Width = 135;
            b.Height = 29;
            b.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            return b;
        }

        /// <summary>
        /// Replaces any null list on the database with an empty one. It runs in the constructor and
        /// again before list mutations, so later code can call `Where`/`RemoveAll` without null
        /// checks.
        /// </summary>
        void EnsureDatabaseLists()
        {
            if (_database.Sets == null) _database.Sets = new List<RasatSet>();
            if (_database.Summaries == null) _database.Summaries = new List<RasatSummary>();
            if (_database.PoligonChains == null) _database.PoligonChains = new List<RasatPoligonChainDefinition>();
            if (_database.TrigNivelmanElevations == null)
            {
                _database.TrigNivelmanElevations = new List<RasatTrigNivelmanElevation>();
            }
        }

        /// <summary>
        /// Ids of zero or below are ignored. Otherwise every stored trigonometric levelling
        /// elevation tied to this chain id is removed. This runs when a chain is deleted and when
        /// an existing chain's items are rebuilt.
        /// </summary>
        void ClearTrigNivelmanElevationsForChain(int chainId)
        {
            if (chainId <= 0) return;

            EnsureDatabaseLists();
            _database.TrigNivelmanElevations.RemoveAll(x =>
                x != null && x.PoligonChainId == chainId);
        }

        /// <summary>
        /// Returns null when the owner set id is not present in `Sets`; both the new and edit
        /// actions warn and stop in that case.
        /// </summary>
        RasatSet GetOwnerSet()
        {
            return _database.Sets.FirstOrDefault(x => x != null && x.Id == _ownerSetId);
        }

        /// <summary>
        /// Returns a fresh list, but it holds the same chain objects as the database, so setting
        /// `IsDefault` or `Name` on its items changes the stored chains. The default chain sorts
        /// first, then the rest by name.
        /// </summary>
        List<RasatPoligonChainDefinition> GetChains()
        {
            EnsureDatabaseLists();
            return _database.PoligonChains
                .Where(x => x != null && x.SetId == _ownerSetId)
                .OrderByDescending(x => x.IsDefault)
                .ThenBy(x => x.Name)
                .ToList();
        }

        /// <summary>
        /// Rebuilds the grid from `GetChains`, storing each chain object in the row's `Tag`. It
        /// selects the row whose chain id equals `preferredChainId`, or the first row if none
        /// matches, and syncs `SelectedChainId` to that row.
        /// </summary>
        void ReloadChains(int preferredChainId)
        {
            dgvChains.Rows.Clear();

            List<RasatPoligonChainDefinition> chains = GetChains();
            DataGridViewRow selected = null;

            foreach (RasatPoligonChainDefinition chain in chains)
            {
                int index = dgvChains.Rows.Add();
                DataGridViewRow row = dgvChains.Rows[index];
                row.Tag = chain;
                // A blank name is shown as "Poligon Zinciri", the same fallback `SaveChain`
                // stores.
                row.Cells["Name"].Value = string.IsNullOrWhiteSpace(chain.Name) ? "Poligon Zinciri" : chain.Name;
                row.Cells["Count"].Value = chain.Items == null ? 0 : chain.Items.Count;
                // Counts distinct source sets, where an item with `SourceSetId` of zero or below
                // counts as the chain's own set. For example, items with source ids 0, 0 and 5 on
                // a chain with SetId 3 give {3, 5}, shown as "2 Path". A chain with no items gives
                // 0 and is still shown as "1 Path".
                int sourceSetCount = chain.Items == null ? 0 :
                    chain.Items.Where(x => x != null)
                        .Select(x => x.SourceSetId > 0 ? x.SourceSetId : chain.SetId)
                        .Distinct()
                        .Count();
                row.Cells["Sources"].Value = sourceSetCount <= 1
                    ? "1 Path"
                    : sourceSetCount.ToString(CultureInfo.CurrentCulture) + " Path";
                row.Cells["Type"].Value = GetChainTypeText(chain.PoligonAktarTipi);
                row.Cells["Default"].Value = chain.IsDefault ? "Evet" : "";
                // `DateTime.MinValue` is treated as "never updated" and shown as blank.
                row.Cells["Updated"].Value = chain.UpdatedAt == DateTime.MinValue
                    ? ""
                    : chain.UpdatedAt.ToString("dd.MM.yy HH:mm", CultureInfo.CurrentCulture);

                if (chain.Id == preferredChainId) selected = row;
            }

            // Falls back to the first row when the preferred id is 0, deleted, or belongs to
            // another set.
            if (selected == null && dgvChains.Rows.Count > 0)
            {
                selected = dgvChains.Rows[0];
            }

            // `CurrentCell` is set as well as `Selected` because `GetSelectedChain` reads
            // `CurrentRow`, not `SelectedRows`.
            if (selected != null)
            {
                dgvChains.ClearSelection();
                selected.Selected = true;
                dgvChains.CurrentCell = selected.Cells["Name"];
                RasatPoligonChainDefinition chain = selected.Tag as RasatPoligonChainDefinition;
                // The id changes here even without a user click, so a reload alone can change what
                // the caller receives.
                if (chain != null) SelectedChainId = chain.Id;
            }

            UpdateActionButtons();
        }

        /// <summary>
        /// Maps the stored type code to a label: 2 and 3 get their own names, and every other
        /// value, including the 1 given to new chains, shows as "Dayalı".
        /// </summary>
        string GetChainTypeText(int type)
        {
            if (type == 2) return "Kapalı";
            if (type == 3) return "Açık";
            return "Dayalı";
        }

        /// <summary>
        /// Reads the row holding keyboard focus, which `ReloadChains` keeps in step with the
        /// highlighted row. It returns null when the grid is empty.
        /// </summary>
        RasatPoligonChainDefinition GetSelectedChain()
        {
            if (dgvChains.CurrentRow == null) return null;
            return dgvChains.CurrentRow.Tag as RasatPoligonChainDefinition;
        }

        /// <summary>
        /// Enables edit, rename, default, delete and use only while a chain row is current. The new
        /// button is never disabled here.
        /// </summary>
        void UpdateActionButtons()
        {
            bool any = GetSelectedChain() != null;
            btnEdit.Enabled = any;
            btnRename.Enabled = any;
            btnDefault.Enabled = any;
            btnDelete.Enabled = any;
            btnUse.Enabled = any;
        }

        /// <summary>
        /// Does nothing when no chain is current. Otherwise it records the id and closes the form
        /// with OK.
        /// </summary>
        void UseSelectedChain()
        {
            RasatPoligonChainDefinition chain = GetSelectedChain();
            if (chain == null) return;

            SelectedChainId = chain.Id;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// New-chain flow: check the owner set, let the user build rows, ask for a name, then save.
        /// Cancelling either dialog, or a failed save (null result), leaves the list unchanged.
        /// </summary>
        void btnNew_Click(object sender, EventArgs e)
        {
            RasatSet ownerSet = GetOwnerSet();
            if (ownerSet == null)
            {
                ShowWarning("Seçili Rasat Seti bulunamadı.");
                return;
            }

            List<SourceRow> rows;
            if (!ShowBuilderDialog(ownerSet, "Yeni zinciri bir veya birden fazla Path içinden oluşturun.", null, out rows)) return;

            string name;
            if (!ShowNameDialog("", out name)) return;

            // Measured before saving, so the first chain created for this set automatically
            // becomes its default.
            bool isFirstSavedChain = GetChains().Count == 0;
            RasatPoligonChainDefinition saved = SaveChain(null, name, isFirstSavedChain, rows);
            if (saved != null)
            {
                SelectedChainId = saved.Id;
                ReloadChains(saved.Id);
            }
        }

        /// <summary>
        /// Edit flow: the stored items are resolved back into source rows, shown in the builder,
        /// and saved over the same chain object. The name and default flag are kept as they were.
        /// </summary>
        void btnEdit_Click(object sender, EventArgs e)
        {
            RasatPoligonChainDefinition chain = GetSelectedChain();
            if (chain == null) return;

            RasatSet ownerSet = GetOwnerSet();
            if (ownerSet == null)
            {
                ShowWarning("Zincirin ana Rasat Seti bulunamadı.");
                return;
            }

            List<SourceRow> initialRows = ResolveChainRows(chain);
            List<SourceRow> rows;
            if (!ShowBuilderDialog(ownerSet, "Zinciri düzenleyin. Kaynak Path seçerek başa, araya veya sona satır ekleyebilirsiniz.", initialRows, out rows)) return;

            // The returned chain is not checked. The builder only returns true for a non-empty,
            // continuous list, so `SaveChain`'s own checks normally pass.
            SaveChain(chain, chain.Name, chain.IsDefault, rows);
            SelectedChainId = chain.Id;
            ReloadChains(chain.Id);
        }

        /// <summary>
        /// Renaming bypasses `SaveChain`, so the items and the linked elevations stay untouched;
        /// only the name and timestamp change.
        /// </summary>
        void btnRename_Click(object sender, EventArgs e)
        {
            RasatPoligonChainDefinition chain = GetSelectedChain();
            if (chain == null) return;

            string name;
            if (!ShowNameDialog(chain.Name, out name)) return;

            chain.Name = name;
            chain.UpdatedAt = DateTime.Now;
            SaveDatabase();
            ReloadChains(chain.Id);
        }

        /// <summary>
        /// Makes the selected chain the only default among this set's chains. Every chain of the
        /// set gets a new `UpdatedAt`, not just the two whose flag changed.
        /// </summary>
        void btnDefault_Click(object sender, EventArgs e)
        {
            RasatPoligonChainDefinition chain = GetSelectedChain();
            if (chain == null) return;

            foreach (RasatPoligonChainDefinition item in GetChains())
            {
                item.IsDefault = item.Id == chain.Id;
                item.UpdatedAt = DateTime.Now;
            }

            SaveDatabase();
            ReloadChains(chain.Id);
        }

        /// <summary>
        /// Deletion asks for confirmation, removes the chain and its elevations, and promotes
        /// another chain to default when needed. It then saves and selects the first remaining row.
        /// </summary>
        void btnDelete_Click(object sender, EventArgs e)
        {
            RasatPoligonChainDefinition chain = GetSelectedChain();
            if (chain == null) return;

            DialogResult result = MessageBox.Show(
                this,
                "Seçili poligon zinciri silinsin mi?" + Environment.NewLine + Environment.NewLine + chain.Name,
                "Poligon Zinciri",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);

            if (result != DialogResult.Yes) return;

            EnsureDatabaseLists();
            // Removes by id from the whole list, not just this set's chains.
            _database.PoligonChains.RemoveAll(x => x != null && x.Id == chain.Id);

            // Zincire bağlı trigonometrik nivelman kotlarını yetim bırakma.
            ClearTrigNivelmanElevationsForChain(chain.Id);

            // `remaining` is ordered default-first then by name. So when the deleted chain was the
            // default and no default is left, the alphabetically first chain is promoted.
            List<RasatPoligonChainDefinition> remaining = GetChains();
            if (chain.IsDefault && remaining.Count > 0 && !remaining.Any(x => x.IsDefault))
            {
                remaining[0].IsDefault = true;
                remaining[0].UpdatedAt = DateTime.Now;
            }

            SaveDatabase();
            // An empty list yields id 0, which `ReloadChains` matches to nothing, leaving no row
            // selected.
            SelectedChainId = remaining.Count == 0 ? 0 : remaining[0].Id;
            ReloadChains(SelectedChainId);
        }

        /// <summary>
        /// Writes `rows` into a chain, creating one when `existing` is null. It returns null
        /// without touching anything when `rows` is empty or not continuous, and shows the
        /// continuity error in that case. Otherwise it saves the database and returns the chain.
        /// </summary>
        RasatPoligonChainDefinition SaveChain(RasatPoligonChainDefinition existing, string name, bool isDefault, List<SourceRow> rows)
        {
            if (rows == null || rows.Count == 0) return null;

            string error;
            if (!ValidateContinuity(rows, out error))
            {
                ShowWarning(error);
                return null;
            }

            EnsureDatabaseLists();

            RasatPoligonChainDefinition chain = existing;
            if (chain == null)
            {
                chain = new RasatPoligonChainDefinition();
                // The new id is one above the highest id across all sets' chains; for example ids
                // 1, 4 and 7 give 8. `DefaultIfEmpty` yields 1 when the list holds only null
                // entries.
                chain.Id = _database.PoligonChains.Count == 0 ? 1 : _database.PoligonChains.Where(x => x != null).Select(x => x.Id).DefaultIfEmpty(0).Max() + 1;
                chain.SetId = _ownerSetId;
                chain.CreatedAt = DateTime.Now;
                // New chains start with type code 1; an edited chain keeps whatever type it had.
                chain.PoligonAktarTipi = 1;
                _database.PoligonChains.Add(chain);
            }

            chain.Name = string.IsNullOrWhiteSpace(name) ? "Poligon Zinciri" : name.Trim();
            chain.IsDefault = isDefault;
            chain.UpdatedAt = DateTime.Now;

            // Only an edited chain has elevations stored under its id, and those were computed for
            // the item list that is about to be replaced.
            if (existing != null)
            {
                ClearTrigNivelmanElevationsForChain(chain.Id);
            }

            // Items are replaced wholesale. `OrderNo` is renumbered 1..n from the row order in the
            // builder, not copied from the source point's own `OrderNo`.
            if (chain.Items == null) chain.Items = new List<RasatPoligonChainItem>();
            chain.Items.Clear();

            for (int i = 0; i < rows.Count; i++)
            {
                SourceRow row = rows[i];
                chain.Items.Add(new RasatPoligonChainItem
                {
                    OrderNo = i + 1,
                    SourceSetId = row.SetId,
                    PointId = row.PointId,
                    SN = row.SN,
                    DN = row.DN,
                    BN = row.BN
                });
            }

            // Enforces at most one default among this set's chains whenever the saved chain is the
            // default.
            if (chain.IsDefault)
            {
                foreach (RasatPoligonChainDefinition other in GetChains())
                {
                    if (other.Id != chain.Id) other.IsDefault = false;
                }
            }

            // Save errors are shown inside `SaveDatabase` and not rethrown, so the chain is
            // returned and stays in memory even if persisting failed.
            SaveDatabase();
            return chain;
        }

        /// <summary>
        /// Persists the entire database, not just the changed chain. A null `_repository` leads to
        /// a new `HybridRasatRepository` built from `RasatStorageSettingsProvider.Current` on each
        /// call. Any exception is reported in a message box and swallowed.
        /// </summary>
        void SaveDatabase()
        {
            try
            {
                if (_repository != null)
                {
                    _repository.Save(_database);
                }
                else
                {
                    IRasatRepository repository = new HybridRasatRepository(RasatStorageSettingsProvider.Current);
                    repository.Save(_database);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    this,
                    "Poligon zinciri kaydedilemedi:" + Environment.NewLine + ex.Message,
                    "Poligon Zinciri",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Builds the selectable rows for one set from its active points in `OrderNo` order. Points
        /// without a summary, or whose summary lacks `OrtalamaYA` or `OrtalamaYM`, are skipped. An
        /// unknown set id or a null `Points` list gives an empty list.
        /// </summary>
        List<SourceRow> BuildSourceRows(int setId)
        {
            List<SourceRow> rows = new List<SourceRow>();
            RasatSet set = _database.Sets.FirstOrDefault(x => x != null && x.Id == setId);
            if (set == null || set.Points == null) return rows;

            foreach (RasatPointDefinition point in set.Points.Where(x => x != null && x.IsActive).OrderBy(x => x.OrderNo))
            {
                // Takes the first summary matching both set id and point id; any later duplicates
                // are ignored.
                RasatSummary summary = _database.Summaries.FirstOrDefault(x => x != null && x.SetId == set.Id && x.PointId == point.Id);
                if (summary == null || summary.OrtalamaYA == null || summary.OrtalamaYM == null) continue;

                // SN, DN and BN are trimmed and null becomes "", so the grids and `SamePoint`
                // always get strings. YM prefers `NihaiOrtalamaYM` and falls back to `OrtalamaYM`.
                rows.Add(new SourceRow
                {
                    SetId = set.Id,
                    PointId = point.Id,
                    OrderNo = point.OrderNo,
                    SourcePathName = set.DisplayName,
                    SN = point.SN == null ? "" : point.SN.Trim(),
                    DN = point.DN == null ? "" : point.DN.Trim(),
                    BN = point.BN == null ? "" : point.BN.Trim(),
                    YA = summary.OrtalamaYA,
                    YM = summary.NihaiOrtalamaYM ?? summary.OrtalamaYM
                });
            }

            return rows;
        }

        /// <summary>
        /// Kaynak Path içindeki mevcut PointId kullanılır; yoksa SN/DN/BN ile yedek aranır.
        /// </summary>
        List<SourceRow> ResolveChainRows(RasatPoligonChainDefinition chain)
        {
            // Turns stored items, in `OrderNo` order, back into builder rows. Each item is first
            // matched by `PointId` within its source set's current rows. If that fails, it is
            // matched by names. If both fail, a placeholder row is built from the item so the
            // chain keeps its length.
            List<SourceRow> rows = new List<SourceRow>();
            if (chain == null || chain.Items == null) return rows;

            // Caches rows per source set so `BuildSourceRows` runs once per distinct set rather
            // than once per item.
            Dictionary<int, List<SourceRow>> sourceCache = new Dictionary<int, List<SourceRow>>();

            foreach (RasatPoligonChainItem item in chain.Items.Where(x => x != null).OrderBy(x => x.OrderNo))
            {
                // An item with no source set id (zero or below) belongs to the chain's own set.
                int sourceSetId = item.SourceSetId > 0 ? item.SourceSetId : chain.SetId;
                List<SourceRow> sourceRows;

                if (!sourceCache.TryGetValue(sourceSetId, out sourceRows))
                {
                    sourceRows = BuildSourceRows(sourceSetId);
                    sourceCache.Add(sourceSetId, sourceRows);
                }

                SourceRow row = sourceRows.FirstOrDefault(x => x.PointId == item.PointId);

                // Eski/karışık veri kaynaklarında PointId beklenen Path içindeki sırayla
                // eşleşmeyebilir. SN yoksa aynı DN-BN farkı teknik eşleştirme olarak kullanılır.
                if (row == null)
                {
                    // With an SN present, all three names must match after normalisation, and the
                    // first such row wins.
                    if (!string.IsNullOrWhiteSpace(item.SN))
                    {
                        row = sourceRows.FirstOrDefault(x =>
                            SamePoint(x.SN, item.SN) &&
                            SamePoint(x.DN, item.DN) &&
                            SamePoint(x.BN, item.BN));
                    }
                    else
                    {
                        // Without an SN, a DN-BN pair is accepted only when it is unique in the
                        // set. If two rows share the same DN and BN, the match is ambiguous and
                        // the item falls through to a placeholder.
                        List<SourceRow> deltaMatches = sourceRows
                            .Where(x => SamePoint(x.DN, item.DN) && SamePoint(x.BN, item.BN))
                            .ToList();

                        if (deltaMatches.Count == 1) row = deltaMatches[0];
                    }
                }

                if (row != null)
                {
                    // Cloned so later changes in the builder cannot alter the cached row that
                    // another item might also match.
                    rows.Add(row.Clone());
                }
                else
                {
                    // Kaynak Path artık aktif değilse/hesabı eksikse aktarım yine de tanıyabilsin.
                    RasatSet sourceSet = _database.Sets.FirstOrDefault(x => x != null && x.Id == sourceSetId);
                    // The placeholder has no YA/YM, so the builder shows blank averages. The path
                    // label falls back to "SetId N" when the set itself no longer exists.
                    rows.Add(new SourceRow
                    {
                        SetId = sourceSetId,
                        PointId = item.PointId,
                        OrderNo = item.OrderNo,
                        SourcePathName = sourceSet == null ? "SetId " + sourceSetId.ToString(CultureInfo.CurrentCulture) : sourceSet.DisplayName,
                        SN = item.SN == null ? "" : item.SN,
                        DN = item.DN == null ? "" : item.DN,
                        BN = item.BN == null ? "" : item.BN
                    });
                }
            }

            return rows;
        }

        /// <summary>
        /// Runs the modal builder. The right-hand grid always mirrors the working list
        /// `currentChain`, and every edit goes to that list and then through `refreshChain`. It
        /// returns true with cloned rows only when Save is accepted, which requires a non-empty,
        /// continuous chain; `chainRows` is an empty list otherwise.
        /// </summary>
        bool ShowBuilderDialog(RasatSet ownerSet, string reason, List<SourceRow> initialRows, out List<SourceRow> chainRows)
        {
            chainRows = new List<SourceRow>();

            // Only active sets with at least one active point are offered. A set can still show
            // zero rows if none of its points has both YA and YM summaries.
            List<RasatSet> sourceSets = _database.Sets
                .Where(x => x != null && x.IsActive && x.Points != null && x.Points.Any(p => p != null && p.IsActive))
                .OrderBy(x => x.DisplayName)
                .ToList();

            if (sourceSets.Count == 0)
            {
                ShowWarning("Zincir kaynağı olarak kullanılabilecek aktif Path bulunamadı.");
                return false;
            }

            Form form = new Form();
            form.Text = "Poligon Zinciri Oluştur / Düzenle";
            form.StartPosition = FormStartPosition.CenterParent;
            form.MinimizeBox = false;
            form.MaximizeBox = true;
            form.ShowInTaskbar = false;
            form.ClientSize = new Size(1460, 800);
            form.MinimumSize = new Size(1200, 660);

            Label lblReason = new Label();
            lblReason.Left = 10;
            lblReason.Top = 8;
            lblReason.Width = 1430;
            lblReason.Height = 34;
            lblReason.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // The second line reminds the user that only active DN-BN rows with both YA and YM
            // summaries are listed.
            lblReason.Text = reason + Environment.NewLine + "Yalnız YA ve YM özeti bulunan aktif DN-BN satırları listelenir.";

            Label lblSourceLabel = new Label();
            lblSourceLabel.Left = 10;
            lblSourceLabel.Top = 48;
            lblSourceLabel.AutoSize = true;
            lblSourceLabel.Height = 24;
            lblSourceLabel.Text = "Kaynak Path:";

            ComboBox cmbSourceSet = new ComboBox();
            cmbSourceSet.Left = 120;
            cmbSourceSet.Top = 46;
            cmbSourceSet.Width = 460;
            cmbSourceSet.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbSourceSet.DisplayMember = "DisplayName";
            // `DisplayMember` makes the combo show each set's `DisplayName` while `SelectedItem`
            // stays the `RasatSet` itself.
            foreach (RasatSet item in sourceSets) cmbSourceSet.Items.Add(item);

            Label lblSourceCount = new Label();
            lblSourceCount.Left = 590;
            lblSourceCount.Top = 49;
            lblSourceCount.Width = 850;
            lblSourceCount.Height = 23;

            Label lblSource = new Label();
            lblSource.Left = 10;
            lblSource.Top = 90;
            lblSource.Width = 440;
            lblSource.Height = 23;
            lblSource.Text = "Kaynak Path satırları";

            Label lblChain = new Label();
            lblChain.Left = 740;
            lblChain.Top = 90;
            lblChain.Width = 440;
            lblChain.Height = 23;
            lblChain.Text = "Oluşturulan zincir";

            CheckBox chkShowSourceSn = new CheckBox();
            chkShowSourceSn.Text = "SN göster";
            chkShowSourceSn.Checked = true;
            chkShowSourceSn.AutoSize = true;
            chkShowSourceSn.Left = 620;
            chkShowSourceSn.Top = 88;

            CheckBox chkShowChainSn = new CheckBox();
            chkShowChainSn.Text = "SN göster";
            chkShowChainSn.Checked = true;
            chkShowChainSn.AutoSize = true;
            chkShowChainSn.Left = 1340;
            chkShowChainSn.Top = 88;
            chkShowChainSn.Anchor = AnchorStyles.Top | AnchorStyles.Right;

            DataGridView dgvSource = CreateBuilderGrid();
            dgvSource.Left = 10;
            dgvSource.Top = 118;
            dgvSource.Width = 700;
            dgvSource.Height = 540;
            dgvSource.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            // Multi-select lets several source rows be inserted at once and several chain rows be
            // removed or moved together.
            dgvSource.MultiSelect = true;

            DataGridView dgvChain = CreateBuilderGrid();
            dgvChain.Left = 740;
            dgvChain.Top = 118;
            dgvChain.Width = 710;
            dgvChain.Height = 540;
            dgvChain.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            dgvChain.MultiSelect = true;

            AddBuilderColumns(dgvSource);
            AddBuilderColumns(dgvChain);

            // These toggle only the SN column's visibility; the data and the matching logic are
            // unaffected.
            Action applySourceSnVisibility = () =>
            {
                if (dgvSource.Columns.Contains("SN"))
                {
                    dgvSource.Columns["SN"].Visible = chkShowSourceSn.Checked;
                }
            };

            Action applyChainSnVisibility = () =>
            {
                if (dgvChain.Columns.Contains("SN"))
                {
                    dgvChain.Columns["SN"].Visible = chkShowChainSn.Checked;
                }
            };

            chkShowSourceSn.CheckedChanged += (a, b) => applySourceSnVisibility();
            chkShowChainSn.CheckedChanged += (a, b) => applyChainSnVisibility();
            applySourceSnVisibility();
            applyChainSnVisibility();

            Label lblStatus = new Label();
            lblStatus.Left = 740;
            lblStatus.Top = 664;
            lblStatus.Width = 710;
            lblStatus.Height = 35;
            lblStatus.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

            Button btnAddStart = CreateBuilderButton("Başa Ekle", 10, 665, 105);
            Button btnAddBefore = CreateBuilderButton("Seçilinin Önüne", 120, 665, 135);
            Button btnAddAfter = CreateBuilderButton("Seçilinin Sonrasına", 260, 665, 150);
            Button btnAddEnd = CreateBuilderButton("Sona Ekle", 415, 665, 105);
            Button btnRemove = CreateBuilderButton("Zincirden Çıkar", 740, 706, 125);
            Button btnUp = CreateBuilderButton("Yukarı", 870, 706, 85);
            Button btnDown = CreateBuilderButton("Aşağı", 960, 706, 85);
            Button btnClear = CreateBuilderButton("Temizle", 1050, 706, 85);
            // The button carries `DialogResult.OK`, which closes the form by default. Its click
            // handler below resets the result to None when the chain is empty or broken, keeping
            // the form open.
            Button btnSaveChain = CreateBuilderButton("Zinciri Kaydet", 1240, 760, 115);
            btnSaveChain.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnSaveChain.DialogResult = DialogResult.OK;
            Button btnCancel = CreateBuilderButton("Vazgeç", 1360, 760, 90);
            btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnCancel.DialogResult = DialogResult.Cancel;

            // The working list, seeded with clones of the initial rows so cancelling leaves the
            // caller's list unchanged.
            List<SourceRow> currentChain = initialRows == null
                ? new List<SourceRow>()
                : initialRows.Where(x => x != null).Select(x => x.Clone()).ToList();

            // Redraws the chain grid from `currentChain`, numbering from 1, and shows the
            // continuity state in green or red. An empty list counts as valid here but is refused
            // by Save.
            Action refreshChain = () =>
            {
                dgvChain.Rows.Clear();
                for (int i = 0; i < currentChain.Count; i++)
                {
                    AddBuilderRow(dgvChain, currentChain[i], i + 1);
                }

                string error;
                if (ValidateContinuity(currentChain, out error))
                {
                    lblStatus.ForeColor = Color.DarkGreen;
                    lblStatus.Text = currentChain.Count == 0 ? "Zincir henüz boş." : "Zincir kesintisiz ve kayda hazır.";
                }
                else
                {
                    lblStatus.ForeColor = Color.DarkRed;
                    lblStatus.Text = error;
                }
            };

            // Fills the source grid from the combo's current set. With nothing selected, it clears
            // the grid and the count label.
            Action loadSourceSet = () =>
            {
                dgvSource.Rows.Clear();
                RasatSet selected = cmbSourceSet.SelectedItem as RasatSet;
                if (selected == null)
                {
                    lblSourceCount.Text = "";
                    return;
                }

                List<SourceRow> rows = BuildSourceRows(selected.Id);
                for (int i = 0; i < rows.Count; i++)
                {
                    AddBuilderRow(dgvSource, rows[i], i + 1);
                }

                lblSourceCount.Text = rows.Count.ToString(CultureInfo.CurrentCulture) + " adet kullanılabilir DN-BN satırı";
            };

            // Returns clones of the selected source rows in grid order, not click order, so a
            // multi-row pick keeps its source sequence. With nothing selected, it falls back to
            // the current row.
            Func<List<SourceRow>> getSelectedSourceRows = () =>
            {
                List<SourceRow> rows = dgvSource.SelectedRows
                    .Cast<DataGridViewRow>()
                    .OrderBy(x => x.Index)
                    .Select(x => x.Tag as SourceRow)
                    .Where(x => x != null)
                    .Select(x => x.Clone())
                    .ToList();

                if (rows.Count == 0 && dgvSource.CurrentRow != null)
                {
                    SourceRow current = dgvSource.CurrentRow.Tag as SourceRow;
                    if (current != null) rows.Add(current.Clone());
                }

                return rows;
            };

            // Inserts rows at `index`, clamped to 0..Count; for example, index 10 on a 3-row chain
            // becomes 3. Rows whose (SetId, PointId) is already in the chain are dropped silently.
            // A break in continuity is not blocked; it only shows in the status label.
            Action<List<SourceRow>, int> insertRows = (rows, index) =>
            {
                if (rows == null || rows.Count == 0) return;
                if (index < 0) index = 0;
                if (index > currentChain.Count) index = currentChain.Count;

                List<SourceRow> accepted = new List<SourceRow>();
                foreach (SourceRow row in rows)
                {
                    bool exists = currentChain.Any(x => x.SetId == row.SetId && x.PointId == row.PointId);
                    if (!exists) accepted.Add(row);
                }

                currentChain.InsertRange(index, accepted);
                refreshChain();
            };

            // Returns the lowest selected chain index, so rows go in front of the whole selection.
            // With no selection, rows are appended.
            Func<int> getBeforeIndex = () =>
            {
                if (dgvChain.SelectedRows.Count == 0) return currentChain.Count;
                return dgvChain.SelectedRows.Cast<DataGridViewRow>().Min(x => x.Index);
            };

            // Returns one past the highest selected index; for example, selected rows 2 and 4 give
            // 5. With no selection, rows are appended.
            Func<int> getAfterIndex = () =>
            {
                if (dgvChain.SelectedRows.Count == 0) return currentChain.Count;
                return dgvChain.SelectedRows.Cast<DataGridViewRow>().Max(x => x.Index) + 1;
            };

            // Indexes are removed from highest to lowest so earlier removals do not shift later
            // ones. For example, removing 1 and 3 deletes 3 first, then 1.
            Action removeSelected = () =>
            {
                List<int> indexes = dgvChain.SelectedRows.Cast<DataGridViewRow>().Select(x => x.Index).OrderByDescending(x => x).ToList();
                if (indexes.Count == 0 && dgvChain.CurrentRow != null) indexes.Add(dgvChain.CurrentRow.Index);
                foreach (int index in indexes)
                {
                    if (index >= 0 && index < currentChain.Count) currentChain.RemoveAt(index);
                }
                refreshChain();
            };

            // Moves the selected rows one step as a block. A selected row swaps only with an
            // unselected neighbour, so rows at the edge, or pressed against another selected row
            // that cannot move, stay put. Moving down scans from the bottom: with {1, 2} selected
            // in 4 rows, row 2 swaps to 3 and then row 1 to 2, giving {2, 3}.
            Action<bool> moveSelected = (down) =>
            {
                List<int> selected = dgvChain.SelectedRows.Cast<DataGridViewRow>().Select(x => x.Index).OrderBy(x => x).ToList();
                if (selected.Count == 0 && dgvChain.CurrentRow != null) selected.Add(dgvChain.CurrentRow.Index);
                if (selected.Count == 0) return;

                HashSet<int> selectedSet = new HashSet<int>(selected);
                if (down)
                {
                    for (int i = currentChain.Count - 2; i >= 0; i--)
                    {
                        if (!selectedSet.Contains(i) || selectedSet.Contains(i + 1)) continue;
                        SourceRow temp = currentChain[i + 1];
                        currentChain[i + 1] = currentChain[i];
                        currentChain[i] = temp;
                        selectedSet.Remove(i);
                        selectedSet.Add(i + 1);
                    }
                }
                else
                {
                    for (int i = 1; i < currentChain.Count; i++)
                    {
                        if (!selectedSet.Contains(i) || selectedSet.Contains(i - 1)) continue;
                        SourceRow temp = currentChain[i - 1];
                        currentChain[i - 1] = currentChain[i];
                        currentChain[i] = temp;
                        selectedSet.Remove(i);
                        selectedSet.Add(i - 1);
                    }
                }

                // `refreshChain` rebuilds the grid rows, so the moved indexes are selected again
                // afterwards and repeated clicks keep moving the same block.
                refreshChain();
                foreach (int index in selectedSet.OrderBy(x => x))
                {
                    if (index >= 0 && index < dgvChain.Rows.Count) dgvChain.Rows[index].Selected = true;
                }
            };

            // The four insert buttons differ only in the target index: start, before the
            // selection, after the selection, or end.
            btnAddStart.Click += (a, b) => insertRows(getSelectedSourceRows(), 0);
            btnAddBefore.Click += (a, b) => insertRows(getSelectedSourceRows(), getBeforeIndex());
            btnAddAfter.Click += (a, b) => insertRows(getSelectedSourceRows(), getAfterIndex());
            btnAddEnd.Click += (a, b) => insertRows(getSelectedSourceRows(), currentChain.Count);
            // Double-clicking a source row appends just that row. A row index below 0 means the
            // header was clicked and is ignored.
            dgvSource.CellDoubleClick += (sender, e) =>
            {
                if (e.RowIndex < 0) return;
                SourceRow row = dgvSource.Rows[e.RowIndex].Tag as SourceRow;
                if (row != null) insertRows(new List<SourceRow> { row.Clone() }, currentChain.Count);
            };
            btnRemove.Click += (a, b) => removeSelected();
            btnUp.Click += (a, b) => moveSelected(false);
            btnDown.Click += (a, b) => moveSelected(true);
            btnClear.Click += (a, b) =>
            {
                currentChain.Clear();
                refreshChain();
            };
            // Delete in the chain grid removes the selected rows. `Handled` is set so the
            // read-only grid takes no further action on the key.
            dgvChain.KeyDown += (sender, e) =>
            {
                if (e.KeyCode == Keys.Delete)
                {
                    removeSelected();
                    e.Handled = true;
                }
            };

            // Runs before the form closes. Resetting `DialogResult` to None cancels the OK close,
            // so the user stays in the builder to fix an empty or broken chain.
            btnSaveChain.Click += (a, b) =>
            {
                if (currentChain.Count == 0)
                {
                    ShowWarning(form, "Poligon zinciri oluşturulmadı.");
                    form.DialogResult = DialogResult.None;
                    return;
                }

                string error;
                if (!ValidateContinuity(currentChain, out error))
                {
                    ShowWarning(form, error);
                    form.DialogResult = DialogResult.None;
                }
            };

            form.Controls.Add(lblReason);
            form.Controls.Add(lblSourceLabel);
            form.Controls.Add(cmbSourceSet);
            form.Controls.Add(lblSourceCount);
            form.Controls.Add(lblSource);
            form.Controls.Add(lblChain);
            form.Controls.Add(chkShowSourceSn);
            form.Controls.Add(chkShowChainSn);
            // Raises the two checkboxes in the z-order so the labels and grids around them do not
            // cover them. This is repeated after the remaining controls are added.
            chkShowSourceSn.BringToFront();
            chkShowChainSn.BringToFront();
            form.Controls.Add(dgvSource);
            form.Controls.Add(dgvChain);
            form.Controls.Add(lblStatus);
            form.Controls.Add(btnAddStart);
            form.Controls.Add(btnAddBefore);
            form.Controls.Add(btnAddAfter);
            form.Controls.Add(btnAddEnd);
            form.Controls.Add(btnRemove);
            form.Controls.Add(btnUp);
            form.Controls.Add(btnDown);
            form.Controls.Add(btnClear);
            form.Controls.Add(btnSaveChain);
            form.Controls.Add(btnCancel);
            chkShowSourceSn.BringToFront();
            chkShowChainSn.BringToFront();
            form.AcceptButton = btnSaveChain;
            form.CancelButton = btnCancel;

            // Preselects the owner set if it is among the sources, otherwise the first set. This
            // happens before `SelectedIndexChanged` is hooked, so `loadSourceSet` is called
            // explicitly just below.
            RasatSet select = sourceSets.FirstOrDefault(x => x.Id == ownerSet.Id);
            if (select != null) cmbSourceSet.SelectedItem = select;
            else if (cmbSourceSet.Items.Count > 0) cmbSourceSet.SelectedIndex = 0;

            cmbSourceSet.SelectedIndexChanged += (a, b) => loadSourceSet();
            refreshChain();
            loadSourceSet();

            DialogResult result = form.ShowDialog(this);
            if (result != DialogResult.OK) return false;

            // Clones again so the caller's list is independent of the builder's working list.
            chainRows = currentChain.Select(x => x.Clone()).ToList();
            return true;
        }

        /// <summary>
        /// Shared read-only, full-row-select grid setup; callers set position, size, anchor and
        /// `MultiSelect`.
        /// </summary>
        DataGridView CreateBuilderGrid()
        {
            DataGridView grid = new DataGridView();
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.ReadOnly = true;
            grid.RowHeadersVisible = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            InstallTwoLineHeaderBehavior(grid);
            return grid;
        }

        Button CreateBuilderButton(string text, int left, int top, int width)
        {
            Button b = new Button();
            b.Text = text;
            b.Left = left;
            b.Top = top;
            b.Width = width;
            b.Height = 29;
            b.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            return b;
        }

        /// <summary>
        /// The column names are the keys `AddBuilderRow` and the SN toggles use; both builder grids
        /// get the same set.
        /// </summary>
        void AddBuilderColumns(DataGridView grid)
        {
            AddTextColumn(grid, "No", "No", 45);
            AddTextColumn(grid, "SourcePath", "Kaynak Path", 170);
            AddTextColumn(grid, "SN", "SN", 90);
            AddTextColumn(grid, "DN", "DN", 95);
            AddTextColumn(grid, "BN", "BN", 95);
            AddTextColumn(grid, "YA", "YA Ort.", 90);
            AddTextColumn(grid, "YM", "YM Ort.", 95);
        }

        /// <summary>
        /// `Tag` keeps the `SourceRow` so selections map back to data. `no` is the display
        /// position, not the point's `OrderNo`. Averages show four decimals in the current culture
        /// and are blank when null, as on placeholder rows.
        /// </summary>
        void AddBuilderRow(DataGridView grid, SourceRow item, int no)
        {
            int index = grid.Rows.Add();
            DataGridViewRow row = grid.Rows[index];
            row.Tag = item;
            row.Cells["No"].Value = no;
            row.Cells["SourcePath"].Value = item.SourcePathName;
            row.Cells["SN"].Value = item.SN;
            row.Cells["DN"].Value = item.DN;
            row.Cells["BN"].Value = item.BN;
            row.Cells["YA"].Value = item.YA.HasValue ? item.YA.Value.ToString("0.0000", CultureInfo.CurrentCulture) : "";
            row.Cells["YM"].Value = item.YM.HasValue ? item.YM.Value.ToString("0.0000", CultureInfo.CurrentCulture) : "";
        }

        /// <summary>
        /// Asks for a chain name prefilled with the trimmed old name. It returns false on cancel or
        /// on a blank name, warning in the blank case. In the new-chain flow, that means the rows
        /// just built are not saved.
        /// </summary>
        bool ShowNameDialog(string oldName, out string name)
        {
            name = oldName == null ? "" : oldName.Trim();

            Form form = new Form();
            form.Text = "Poligon Zinciri Adı";
            form.StartPosition = FormStartPosition.CenterParent;
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.MinimizeBox = false;
            form.MaximizeBox = false;
            form.ShowInTaskbar = false;
            form.ClientSize = new Size(440, 135);

            Label lbl = new Label();
            lbl.Text = "Zincir Adı:";
            lbl.Left = 15;
            lbl.Top = 20;
            lbl.Width = 90;
            lbl.Height = 24;

            TextBox txt = new TextBox();
            txt.Left = 105;
            txt.Top = 20;
            txt.Width = 300;
            txt.Text = name;

            Button ok = new Button();
            ok.Text = "Tamam";
            ok.Left = 215;
            ok.Top = 75;
            ok.Width = 90;
            ok.Height = 28;
            ok.DialogResult = DialogResult.OK;

            Button cancel = new Button();
            cancel.Text = "Vazgeç";
            cancel.Left = 315;
            cancel.Top = 75;
            cancel.Width = 90;
            cancel.Height = 28;
            cancel.DialogResult = DialogResult.Cancel;

            form.Controls.Add(lbl);
            form.Controls.Add(txt);
            form.Controls.Add(ok);
            form.Controls.Add(cancel);
            form.AcceptButton = ok;
            form.CancelButton = cancel;

            DialogResult result = form.ShowDialog(this);
            if (result != DialogResult.OK) return false;

            name = txt.Text.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                ShowWarning("Zincir adı boş olamaz.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks that each row's BN equals the next row's DN after normalisation. For example, A→B
        /// then B→C passes, while A→B then C→D fails. Empty and single-row lists always pass. Only
        /// the first break is reported. A blank BN followed by a blank DN counts as matching, since
        /// both normalise to "".
        /// </summary>
        bool ValidateContinuity(IList<SourceRow> rows, out string error)
        {
            error = "";
            if (rows == null || rows.Count == 0) return true;

            for (int i = 1; i < rows.Count; i++)
            {
                if (!SamePoint(rows[i - 1].BN, rows[i].DN))
                {
                    error = "Zincir kesintili: " + rows[i - 1].DN + " → " + rows[i - 1].BN +
                            " satırından sonra " + rows[i].DN + " → " + rows[i].BN + " geliyor.";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Compares names case-insensitively after `NormalizePoint`, so " p 12" and "P12" are the
        /// same point.
        /// </summary>
        static bool SamePoint(string first, string second)
        {
            return string.Equals(NormalizePoint(first), NormalizePoint(second), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Null or whitespace becomes "". Otherwise it trims, removes every space character (other
        /// whitespace inside stays) and upper-cases with the invariant culture.
        /// </summary>
        static string NormalizePoint(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            return value.Trim().Replace(" ", "").ToUpperInvariant();
        }

        /// <summary>
        /// Keeps headers wrapped and fixed at two lines. The style is applied now, then again after
        /// the window handle exists (deferred with `BeginInvoke`), after data binding, and after
        /// every column is added. None of these handlers is ever removed.
        /// </summary>
        static void InstallTwoLineHeaderBehavior(DataGridView grid)
        {
            if (grid == null) return;

            ForceTwoLineColumnHeaders(grid);

            EventHandler reflowAfterHandleCreated = delegate(object sender, EventArgs e)
            {
                if (grid.IsDisposed) return;
                grid.BeginInvoke(new MethodInvoker(() => ForceTwoLineColumnHeaders(grid)));
            };
            grid.HandleCreated += reflowAfterHandleCreated;
            grid.DataBindingComplete += (a2, b2) => ForceTwoLineColumnHeaders(grid);
            grid.ColumnAdded += (a2, b2) => ForceTwoLineColumnHeaders(grid);
        }

        /// <summary>
        /// Sets centred, wrapping header styles at both grid and column level. The height mode is
        /// switched to `EnableResizing` so the fixed 54-pixel height can be assigned, then set to
        /// `DisableResizing` so users cannot drag the header height.
        /// </summary>
        static void ForceTwoLineColumnHeaders(DataGridView grid)
        {
            if (grid == null || grid.IsDisposed) return;

            grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;

            foreach (DataGridViewColumn column in grid.Columns)
            {
                if (column == null) continue;
                column.HeaderCell.Style.WrapMode = DataGridViewTriState.True;
                column.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
            }

            // Başlık yüksekliği iki satıra sığacak sabit değere ayarlanır.
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.EnableResizing;
            grid.ColumnHeadersHeight = 54;
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        }

        /// <summary>
        /// `name` is the key used later in `Cells[name]`. Sorting is disabled so a header click can
        /// never reorder rows away from chain order, which row indexes and continuity depend on.
        /// </summary>
        void AddTextColumn(DataGridView grid, string name, string header, int width)
        {
            DataGridViewTextBoxColumn column = new DataGridViewTextBoxColumn();
            column.Name = name;
            column.HeaderText = header;
            column.Width = width;
            column.SortMode = DataGridViewColumnSortMode.NotSortable;
            column.HeaderCell.Style.WrapMode = DataGridViewTriState.True;
            column.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
            grid.Columns.Add(column);
        }

        /// <summary>
        /// Warnings from the main form are owned by this form; the builder passes its own form so
        /// the message box stays on top of it.
        /// </summary>
        void ShowWarning(string message)
        {
            ShowWarning(this, message);
        }

        void ShowWarning(IWin32Window owner, string message)
        {
            MessageBox.Show(owner, message, "Poligon Zinciri", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// A snapshot of one DN-BN row with its averages. Within a chain it is identified by
        /// (SetId, PointId). `Clone` copies every property, and because strings are immutable, a
        /// clone can be edited without affecting the original.
        /// </summary>
        sealed class SourceRow
        {
            public int SetId { get; set; }
            public int PointId { get; set; }
            public int OrderNo { get; set; }
            public string SourcePathName { get; set; }
            public string SN { get; set; }
            public string DN { get; set; }
            public string BN { get; set; }
            public double? YA { get; set; }
            public double? YM { get; set; }

            /// <summary>
            /// All text properties start as "" so grids and `NormalizePoint` never see null from a
            /// freshly created row.
            /// </summary>
            public SourceRow()
            {
                SourcePathName = "";
                SN = "";
                DN = "";
                BN = "";
            }

            public SourceRow Clone()
            {
                return new SourceRow
                {
                    SetId = SetId,
                    PointId = PointId,
                    OrderNo = OrderNo,
                    SourcePathName = SourcePathName,
                    SN = SN,
                    DN = DN,
                    BN = BN,
                    YA = YA,
                    YM = YM
                };
            }
        }
    }
}
