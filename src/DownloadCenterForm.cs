/*
 * Lists downloadable catalog items from a server in a filterable grid and installs or downloads
 * the one the user picks. Control starts when the form is shown. If a live license session exists,
 * RefreshCatalogAsync loads the catalog into _allItems, works out each item's local install state
 * and binds a filtered copy to the grid. If no session exists, a timer polls for one and stops
 * after a fixed number of tries. Protected items go through an entitlement, ticket,
 * encrypted-download, decrypt and install sequence. Plain files are copied to a Downloads
 * subfolder, from a local cache when possible. The flags _isBusy and _bulkUpdating are shared by
 * every action, and SetBusy, UpdateSelection and the Update*Button methods must run after any
 * state change so the buttons match that state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using _valmeTia.LicenseV2;
using System.Globalization;
using LicenseSessionState = _valmeTia.Class6;

namespace _valmeTia
{
    /// <summary>
    /// Holds one private list of catalog items and rebuilds the grid from it on every filter
    /// change, so grid rows are always references into _allItems and never separate copies.
    /// </summary>
    internal sealed class DownloadCenterForm : Form
    {
        private readonly TextBox _search;
        private readonly ComboBox _category;
        private readonly Label _licenseLabel;
        private readonly Label _status;
        private readonly Label _description;
        private readonly DataGridView _grid;
        private readonly TableLayoutPanel _filtersPanel;
        private readonly FlowLayoutPanel _bulkInstallPanel;
        private readonly Button _legacyCivilButton;
        private readonly Button _refreshButton;
        private readonly Button _installSelectedButton;
        private readonly Button _installMissingButton;
        private readonly Button _updateAllButton;
        private readonly Button _downloadButton;
        private readonly Button _folderButton;
        private readonly ProgressBar _progress;
        private readonly Panel _giftBanner;
        private readonly Label _giftBannerLabel;
        private readonly Button _giftFilterButton;
        /// <summary>
        /// Bold font shared by the status cells of highlighted rows and rows that need an update;
        /// it and _updateIndicatorImage are disposed together in the FormClosed handler.
        /// </summary>
        private readonly Font _giftRowFont;
        private readonly Bitmap _updateIndicatorImage;
        /// <summary>
        /// Polls every 1250 ms for a live license session while a retry cycle is running; started
        /// by EnsureLicenseAndRefreshAsync or BeginLicenseRetryAfterCatalogFailure and stopped on
        /// success, on timeout or when a license notice is pending.
        /// </summary>
        private readonly Timer _licenseRetryTimer;
        /// <summary>
        /// Tick counter and start time of the current retry cycle; both are reset whenever a cycle
        /// starts, and they drive the 36-tick cap and the elapsed-seconds text in the status line.
        /// </summary>
        private int _licenseRetryCount;
        private DateTime _licenseRetryStartedUtc;
        /// <summary>
        /// True while a retry cycle is active; a non-forced EnsureLicenseAndRefreshAsync call
        /// returns early instead of restarting the cycle.
        /// </summary>
        private bool _licenseRefreshRunning;
        /// <summary>
        /// Makes the first legacy runtime probe in this form's lifetime pass true and every later
        /// probe pass false.
        /// </summary>
        private bool _legacyRuntimeCheckedOnce;
        /// <summary>
        /// When true, ApplyFilter keeps only items with IsLegacyCivilPackage set; the legacy toggle
        /// button flips it.
        /// </summary>
        private bool _legacyCivilOnly;
        /// <summary>
        /// _bulkUpdating is set only for the length of a batch install or update loop, while
        /// _isBusy mirrors the last SetBusy call; most buttons stay disabled if either one is true.
        /// </summary>
        private bool _bulkUpdating;
        private bool _isBusy;
        /// <summary>
        /// The full catalog from the last successful load; client-state flags are written into
        /// these objects and read back by the filters, the formatting handler and the button logic.
        /// </summary>
        private readonly List<DownloadCenterItem> _allItems = new List<DownloadCenterItem>();

        internal DownloadCenterForm()
        {
            Text = "zennorel.NET İndirme Merkezi";
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(1240, 650);
            Size = new Size(1380, 760);
            Font = new Font("Segoe UI", 9F);
            AutoScaleMode = AutoScaleMode.Dpi;
            _giftRowFont = new Font("Segoe UI", 9F, FontStyle.Bold);
            _updateIndicatorImage = CreateUpdateIndicatorIcon();
            // A host Civil year from 1 to 2023 starts the form in legacy-only mode, so those hosts
            // first see only legacy packages; a year of 0 or below counts as unknown and leaves
            // the filter off.
            _legacyCivilOnly = CommercialClientPolicy.CurrentCivilYear > 0
                && CommercialClientPolicy.CurrentCivilYear <= 2023;

            // ------------------------------------------------------------
            // Ust baslik ve lisans ozeti
            // ------------------------------------------------------------
            var headerPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 118,
                Padding = new Padding(16, 10, 16, 8),
                ColumnCount = 1,
                RowCount = 2,
                BackColor = SystemColors.Control
            };
            headerPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // Fixed row heights keep the header at a stable size whatever the label text is; the
            // panel's 118 px height is enough for both rows plus padding.
            headerPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));  // baslik
            headerPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));  // lisans

            var titleLabel = new Label
            {
                Text = "İndirme Merkezi",
                Font = new Font("Segoe UI", 16F, FontStyle.Bold),
                AutoSize = true,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(0)
            };

            _licenseLabel = new Label
            {
                Text = "Lisans: kontrol ediliyor...",
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(0),
                Padding = new Padding(0, 3, 0, 0),
                Font = new Font("Segoe UI", 9.5F, FontStyle.Regular)
            };

            headerPanel.Controls.Add(titleLabel, 0, 0);
            headerPanel.Controls.Add(_licenseLabel, 0, 1);

            // Starts hidden; UpdateGiftBanner shows it only when the loaded catalog contains at
            // least one gift item, locked or not.
            _giftBanner = new Panel
            {
                Dock = DockStyle.Top,
                Height = 58,
                Padding = new Padding(14, 8, 12, 8),
                BackColor = Color.FromArgb(255, 248, 225),
                BorderStyle = BorderStyle.FixedSingle,
                Visible = false
            };

            _giftBannerLabel = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
                AutoEllipsis = true,
                Text = "Süresiz lisans hediyeniz hazır."
            };

            _giftFilterButton = new Button
            {
                Dock = DockStyle.Right,
                Width = 175,
                Text = "Hediyeleri Göster",
                Margin = new Padding(8, 0, 0, 0)
            };
            // Shows every gift item directly and bypasses the search, category and legacy filters;
            // see ShowGiftItems.
            _giftFilterButton.Click += (_, __) => ShowGiftItems();

            // A Panel docks its children in reverse order of addition, so the right-docked button,
            // added last, is placed first and the fill-docked label takes the space that is left.
            _giftBanner.Controls.Add(_giftBannerLabel);
            _giftBanner.Controls.Add(_giftFilterButton);

            // ------------------------------------------------------------
            // Ust filtre panel
            // ------------------------------------------------------------
            _filtersPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 62,
                Padding = new Padding(12, 10, 12, 10),
                ColumnCount = 5,
                RowCount = 2,
                BackColor = SystemColors.Control
            };
            // The two percentage columns share whatever width remains after the three fixed
            // columns (172 + 124 + 214 = 510 px), split 54 to 46 between search and category.
            _filtersPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 54F)); // arama
            _filtersPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 46F)); // kategori
            _filtersPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 172F)); // 2023 ve öncesi
            _filtersPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 124F)); // yenile
            _filtersPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 214F)); // toplu güncelle
            _filtersPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            // A zero-height second row keeps the bulk-install panel out of sight;
            // UpdateBulkInstallButtons switches it to 42 px and grows the panel from 62 to 104 px
            // (62 + 42) when PKT rows are visible.
            _filtersPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 0F));

            _search = new TextBox { Dock = DockStyle.Fill, Margin = new Padding(0, 3, 10, 3) };
            // Every keystroke rebuilds and rebinds the filtered list, which also resets the grid
            // selection.
            _search.TextChanged += (_, __) => ApplyFilter();

            _category = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, Margin = new Padding(0, 2, 10, 3) };
            _category.SelectedIndexChanged += (_, __) => ApplyFilter();

            // Visible only on hosts whose Civil year is from 1 to 2023, which is the same test
            // that sets the initial _legacyCivilOnly; the label names the view that the next click
            // switches to.
            _legacyCivilButton = new Button
            {
                Text = _legacyCivilOnly ? "Tüm İçerikler" : "2023 ve Öncesi",
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 8, 0),
                MinimumSize = new Size(156, 36),
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = _legacyCivilOnly ? Color.FromArgb(225, 238, 255) : SystemColors.Control,
                Visible = CommercialClientPolicy.CurrentCivilYear > 0
                    && CommercialClientPolicy.CurrentCivilYear <= 2023
            };
            // Flips the legacy-only filter, restyles the button to match and rebinds the grid
            // through ApplyFilter.
            _legacyCivilButton.Click += (_, __) =>
            {
                _legacyCivilOnly = !_legacyCivilOnly;
                _legacyCivilButton.Text = _legacyCivilOnly ? "Tüm İçerikler" : "2023 ve Öncesi";
                _legacyCivilButton.BackColor = _legacyCivilOnly ? Color.FromArgb(225, 238, 255) : SystemColors.Control;
                ApplyFilter();
            };

            _refreshButton = new Button
            {
                Text = "Yenile",
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 8, 0),
                MinimumSize = new Size(108, 36),
                TextAlign = ContentAlignment.MiddleCenter
            };
            // A forced attempt restarts the retry cycle even if one is already running, and opens
            // the pending license notice if there is one.
            _refreshButton.Click += async (_, __) => await EnsureLicenseAndRefreshAsync(forceNewAttempt: true);

            _updateAllButton = new Button
            {
                Text = "Tümünü Güncelle",
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
                MinimumSize = new Size(198, 36),
                TextAlign = ContentAlignment.MiddleCenter,
                Enabled = false
            };
            // Starts disabled; UpdateUpdateAllButton enables it once GetProtectedUpdates finds at
            // least one item.
            _updateAllButton.Click += async (_, __) => await UpdateAllProtectedAsync();

            _filtersPanel.Controls.Add(_search, 0, 0);
            _filtersPanel.Controls.Add(_category, 1, 0);
            _filtersPanel.Controls.Add(_legacyCivilButton, 2, 0);
            _filtersPanel.Controls.Add(_refreshButton, 3, 0);
            _filtersPanel.Controls.Add(_updateAllButton, 4, 0);
            // Right-to-left flow with no wrapping places the first-added button (install missing)
            // at the right edge and the selected-install button to its left.
            _bulkInstallPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Margin = new Padding(0, 4, 0, 0),
                Padding = new Padding(0),
                Visible = false
            };

            _installMissingButton = new Button
            {
                Text = "Yüklü Olmayanları Kur",
                Width = 230,
                Height = 34,
                Margin = new Padding(8, 0, 0, 0),
                Enabled = false
            };
            // Installs or repairs every visible protected PKT row that is not installed or needs
            // repair; see GetVisibleUninstalledProtectedPkts.
            _installMissingButton.Click += async (_, __) => await InstallAllMissingProtectedAsync();

            _installSelectedButton = new Button
            {
                Text = "Seçilileri Yükle",
                Width = 195,
                Height = 34,
                Margin = new Padding(8, 0, 0, 0),
                Enabled = false
            };
            // Installs the selected PKT rows that are not yet current, in on-screen order; see
            // GetSelectedInstallCandidates.
            _installSelectedButton.Click += async (_, __) => await InstallSelectedProtectedAsync();

            _bulkInstallPanel.Controls.Add(_installMissingButton);
            _bulkInstallPanel.Controls.Add(_installSelectedButton);
            _filtersPanel.Controls.Add(_bulkInstallPanel, 0, 1);
            // The panel spans all five columns of the hidden second row, so its right-to-left
            // buttons line up under the right-hand filter buttons.
            _filtersPanel.SetColumnSpan(_bulkInstallPanel, 5);

            // ------------------------------------------------------------
            // Orta liste
            // ------------------------------------------------------------
            _grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                MultiSelect = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoGenerateColumns = false,
                RowHeadersVisible = false,
                BackgroundColor = SystemColors.Window,
                BorderStyle = BorderStyle.FixedSingle
            };
            // Columns are declared by hand with DataPropertyName bindings to DownloadCenterItem
            // properties because AutoGenerateColumns is off.
            _grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            _grid.RowTemplate.Height = 27;
            _grid.DefaultCellStyle.Padding = new Padding(3, 2, 3, 2);

            // This image column has no data binding; CellFormatting supplies the image for each
            // row. Its NullValue of null keeps empty cells blank instead of showing the grid's
            // default missing-image glyph.
            _grid.Columns.Add(new DataGridViewImageColumn
            {
                Name = "UpdateIndicator",
                HeaderText = "",
                Width = 34,
                MinimumWidth = 34,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
                ImageLayout = DataGridViewImageCellLayout.Zoom,
                DefaultCellStyle = new DataGridViewCellStyle
                {
                    Alignment = DataGridViewContentAlignment.MiddleCenter,
                    NullValue = null,
                    Padding = new Padding(5)
                }
            });

            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "CategoryColumn",
                HeaderText = "Kategori",
                DataPropertyName = "Category",
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                FillWeight = 32F,
                MinimumWidth = 190
            });

            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "TitleColumn",
                HeaderText = "Dosya / İçerik",
                DataPropertyName = "Title",
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                FillWeight = 68F,
                MinimumWidth = 270
            });

            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "StatusColumn",
                HeaderText = "Durum",
                DataPropertyName = "BadgeText",
                Width = 150,
                MinimumWidth = 140,
                DefaultCellStyle = new DataGridViewCellStyle
                {
                    Alignment = DataGridViewContentAlignment.MiddleCenter
                }
            });

            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Sürüm",
                DataPropertyName = "Version",
                Width = 110,
                MinimumWidth = 95
            });

            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Boyut",
                DataPropertyName = "SizeText",
                Width = 105,
                MinimumWidth = 95
            });

            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Güncelleme",
                DataPropertyName = "Updated",
                Width = 125,
                MinimumWidth = 115
            });

            // Every selection change recomputes the description, the download button label and the
            // bulk-install counts, because the selected-install count depends on which rows are
            // selected.
            _grid.SelectionChanged += (_, __) =>
            {
                UpdateSelection();
                UpdateBulkInstallButtons();
            };
            // Ignores header double-clicks (RowIndex -1) and clicks made while a single action or
            // a batch is running, so two downloads cannot overlap.
            _grid.CellDoubleClick += async (sender, e) => { if (e.RowIndex >= 0 && !_isBusy && !_bulkUpdating) await DownloadSelectedAsync(); };
            // Styles rows from the bound item's client state; only the first matching branch sets
            // the background, in this priority order: runtime blocked, repair required, gift, then
            // uninstalled protected PKT.
            _grid.CellFormatting += (sender, e) =>
            {
                // Guards against formatting calls for header cells or rows that were removed while
                // the grid was being rebound.
                if (e.RowIndex < 0 || e.RowIndex >= _grid.Rows.Count) return;
                var row = _grid.Rows[e.RowIndex];
                var item = row.DataBoundItem as DownloadCenterItem;
                if (item == null) return;

                // The column lookup by name works because the indicator column was given the Name
                // "UpdateIndicator" when it was added.
                if (e.ColumnIndex == _grid.Columns["UpdateIndicator"].Index)
                {
                    e.Value = NeedsProtectedUpdate(item) ? _updateIndicatorImage : null;
                    e.FormattingApplied = true;
                }

                // Computed before the branches because it only decides the background when none of
                // the earlier states match.
                bool uninstalledProtectedPkt = IsUninstalledProtectedPkt(item);

                // Runtime-blocked items get the strongest colour and take priority even when the
                // item is also a gift or an uninstalled PKT.
                if (item.ClientRuntimeBlocked)
                {
                    e.CellStyle.BackColor = Color.FromArgb(255, 244, 214);
                    e.CellStyle.SelectionBackColor = Color.FromArgb(195, 126, 35);
                    e.CellStyle.SelectionForeColor = Color.White;
                    if (e.ColumnIndex == _grid.Columns["StatusColumn"].Index)
                    {
                        e.CellStyle.Font = _giftRowFont;
                    }
                }
                else if (item.ClientRepairRequired)
                {
                    e.CellStyle.BackColor = Color.FromArgb(255, 239, 220);
                    e.CellStyle.SelectionBackColor = Color.FromArgb(191, 111, 45);
                    e.CellStyle.SelectionForeColor = Color.White;
                    if (e.ColumnIndex == _grid.Columns["StatusColumn"].Index)
                    {
                        e.CellStyle.Font = _giftRowFont;
                    }
                }
                else if (item.IsGift)
                {
                    e.CellStyle.BackColor = Color.FromArgb(255, 250, 232);
                    e.CellStyle.SelectionBackColor = Color.FromArgb(222, 179, 59);
                    e.CellStyle.SelectionForeColor = Color.Black;
                    if (e.ColumnIndex == _grid.Columns["StatusColumn"].Index)
                    {
                        e.CellStyle.Font = _giftRowFont;
                    }
                }
                else if (uninstalledProtectedPkt)
                {
                    e.CellStyle.BackColor = Color.FromArgb(232, 247, 238);
                    e.CellStyle.SelectionBackColor = Color.FromArgb(74, 145, 104);
                    e.CellStyle.SelectionForeColor = Color.White;
                    if (e.ColumnIndex == _grid.Columns["StatusColumn"].Index)
                    {
                        e.CellStyle.Font = _giftRowFont;
                    }
                }

                // Runs after the background branches, so an item that is both repair-required and
                // installed gets the orange background and the red bold status text together.
                if (e.ColumnIndex == _grid.Columns["StatusColumn"].Index
                    && NeedsProtectedUpdate(item))
                {
                    e.CellStyle.ForeColor = Color.FromArgb(190, 35, 35);
                    e.CellStyle.SelectionForeColor = Color.FromArgb(150, 0, 0);
                    e.CellStyle.Font = _giftRowFont;
                }
            };
            // Gives a tooltip only on the indicator cell of rows that need an update; the text
            // tells repair apart from a plain revision update.
            _grid.CellToolTipTextNeeded += (sender, e) =>
            {
                if (e.RowIndex < 0 || e.RowIndex >= _grid.Rows.Count) return;
                var item = _grid.Rows[e.RowIndex].DataBoundItem as DownloadCenterItem;
                if (item == null || !NeedsProtectedUpdate(item)) return;
                if (e.ColumnIndex == _grid.Columns["UpdateIndicator"].Index)
                {
                    e.ToolTipText = item.ClientRepairRequired
                        ? "Bu içerik için runtime onarımı gerekli."
                        : "Bu içerik için güncelleme mevcut.";
                }
            };

            // ------------------------------------------------------------
            // Alt aciklama + indir paneli
            // Yukseklik yazı/buton sayisina gore sabit; ust paneldeki bosluk grid'de kalir.
            // ------------------------------------------------------------
            var bottomPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 152,
                Padding = new Padding(12, 10, 12, 10),
                ColumnCount = 2,
                RowCount = 1,
                BackColor = SystemColors.Control
            };
            bottomPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            bottomPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 245F));
            bottomPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            var leftBottom = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Margin = new Padding(0, 0, 10, 0),
                Padding = new Padding(0)
            };
            leftBottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            leftBottom.RowStyles.Add(new RowStyle(SizeType.Absolute, 55F)); // aciklama
            leftBottom.RowStyles.Add(new RowStyle(SizeType.Absolute, 25F)); // progress
            leftBottom.RowStyles.Add(new RowStyle(SizeType.Percent, 100F)); // durum

            _description = new Label
            {
                AutoEllipsis = true,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(0)
            };

            _progress = new ProgressBar
            {
                Dock = DockStyle.Fill,
                Height = 18,
                Margin = new Padding(0, 4, 0, 3)
            };

            _status = new Label
            {
                Text = "Hazır",
                AutoEllipsis = true,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(0, 3, 0, 0)
            };

            leftBottom.Controls.Add(_description, 0, 0);
            leftBottom.Controls.Add(_progress, 0, 1);
            leftBottom.Controls.Add(_status, 0, 2);

            var rightButtonPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            rightButtonPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            rightButtonPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 45F));
            rightButtonPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 45F));
            rightButtonPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            _downloadButton = new Button
            {
                Text = "İndir",
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, 7),
                MinimumSize = new Size(120, 36)
            };
            _downloadButton.Click += async (_, __) => await DownloadSelectedAsync();

            _folderButton = new Button
            {
                Text = "Klasörü Aç",
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, 7),
                MinimumSize = new Size(120, 36)
            };
            _folderButton.Click += (_, __) => OpenDownloadFolder();

            rightButtonPanel.Controls.Add(_downloadButton, 0, 0);
            rightButtonPanel.Controls.Add(_folderButton, 0, 1);

            bottomPanel.Controls.Add(leftBottom, 0, 0);
            bottomPanel.Controls.Add(rightButtonPanel, 1, 0);

            // DockStyle cakismasini onle. Sira onemli.
            Controls.Add(_grid);
            // WinForms docks controls in reverse order of addition. The header, added last, takes
            // the top edge first, followed by the gift banner and the filters below it; the bottom
            // panel takes the bottom edge; the grid, added first, fills what remains.
            Controls.Add(bottomPanel);
            Controls.Add(_filtersPanel);
            Controls.Add(_giftBanner);
            Controls.Add(headerPanel);

            // At 1250 ms per tick, the 36-tick cap in the Tick handler gives a session about 45
            // seconds (36 × 1250 ms) to appear.
            _licenseRetryTimer = new Timer { Interval = 1250 };
            // Each tick checks, in order, for a live session (then loads the catalog), for a
            // pending license notice (then stops), for the tick cap (then gives up), and otherwise
            // updates the waiting text.
            _licenseRetryTimer.Tick += async (_, __) =>
            {
                _licenseRetryCount++;
                string activationId;
                string sessionId;
                // Once the session identifiers are available, polling stops and the catalog load
                // continues on the UI thread from within this tick.
                if (LicenseV2.LicenseV2Runtime.TryGetLiveSessionIdentifiers(out activationId, out sessionId))
                {
                    _licenseRetryTimer.Stop();
                    _licenseRefreshRunning = false;
                    _refreshButton.Text = "Yenile";
                    try
                    {
                        // Logging is wrapped in an empty catch so a logging failure can never stop
                        // the catalog load that follows.
                        LicenseV2.LicenseV2Client.DebugLog("DOWNLOAD CENTER LIVE SESSION READY | retry=" + _licenseRetryCount.ToString(CultureInfo.InvariantCulture)
                            + " | elapsedSec=" + Math.Max(0.0, (DateTime.UtcNow - _licenseRetryStartedUtc).TotalSeconds).ToString("0.0", CultureInfo.InvariantCulture));
                    }
                    catch { }
                    await RefreshCatalogAsync();
                    return;
                }

                // ShowMissingLicenseNoticeAction stops the timer itself when it returns true, so
                // the tick only needs to leave.
                if (ShowMissingLicenseNoticeAction(false))
                {
                    return;
                }

                // Timeout after 36 ticks: the form leaves the busy state with a DC-02 message and
                // the refresh button returns to its normal label so the user can try again.
                if (_licenseRetryCount >= 36)
                {
                    _licenseRetryTimer.Stop();
                    _licenseRefreshRunning = false;
                    _refreshButton.Text = "Yenile";
                    SetBusy(false, "İndirme Merkezi lisans doğrulaması tamamlanmadı (DC-02). Lisans aktivasyonu bekleniyor olabilir. Yenile'yi deneyin veya destek alın.");
                    try
                    {
                        LicenseV2.LicenseV2Client.DebugLog("DOWNLOAD CENTER LIVE SESSION TIMEOUT | retry=" + _licenseRetryCount.ToString(CultureInfo.InvariantCulture));
                    }
                    catch { }
                    return;
                }

                // Shows whole seconds since the cycle started, never below 1; for example, 0.3 s
                // elapsed shows 1 and 2.6 s shows 3.
                _status.Text = "Lisans oturumu yenileniyor... " + Math.Max(1, (int)Math.Round((DateTime.UtcNow - _licenseRetryStartedUtc).TotalSeconds)).ToString(CultureInfo.InvariantCulture) + " sn";
            };

            // Releases the shared bold font and the generated indicator bitmap; each dispose sits
            // in its own try so one failure does not skip the other.
            FormClosed += (_, __) =>
            {
                try { if (_giftRowFont != null) _giftRowFont.Dispose(); } catch { }
                try { if (_updateIndicatorImage != null) _updateIndicatorImage.Dispose(); } catch { }
            };

            // Runs after the form is visible, so the license check and catalog load can show
            // progress in the status line instead of delaying the first paint.
            Shown += async (_, __) =>
            {
                TryRepairPaletteProfileIntegrationBestEffort();
                await EnsureLicenseAndRefreshAsync(forceNewAttempt: false);
            };
        }

        /// <summary>
        /// Draws a 20×20 transparent bitmap with an anti-aliased red circle and a centred white
        /// "!"; the text rectangle starts at y = -1 to lift the glyph by one pixel. The caller owns
        /// the bitmap.
        /// </summary>
        private static Bitmap CreateUpdateIndicatorIcon()
        {
            var bitmap = new Bitmap(20, 20);
            using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.Transparent);
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (var brush = new SolidBrush(Color.FromArgb(210, 38, 38)))
                {
                    graphics.FillEllipse(brush, 1, 1, 18, 18);
                }
                using (var font = new Font("Segoe UI", 11F, FontStyle.Bold, GraphicsUnit.Pixel))
                using (var brush = new SolidBrush(Color.White))
                using (var format = new System.Drawing.StringFormat
                {
                    Alignment = System.Drawing.StringAlignment.Center,
                    LineAlignment = System.Drawing.StringAlignment.Center
                })
                {
                    graphics.DrawString("!", font, brush, new RectangleF(0F, -1F, 20F, 20F), format);
                }
            }
            return bitmap;
        }

        /// <summary>
        /// An item needs an update only if it is protected, unlocked, not runtime-blocked and
        /// installed, and is either on a different revision or flagged for repair. Uninstalled
        /// items never count, so "Update all" only touches content already on this machine.
        /// </summary>
        private static bool NeedsProtectedUpdate(DownloadCenterItem item)
        {
            return item != null
                && !item.IsLocked
                && !item.ClientRuntimeBlocked
                && item.IsProtected
                && item.ClientInstalled
                && (!item.ClientCurrent || item.ClientRepairRequired);
        }

        /// <summary>
        /// Works out local install state from the content store. It clears all four flags first so
        /// no earlier state survives, then sets ClientInstalled when a stored record exists,
        /// ClientCurrent when the revisions match (and, for secure-pkt items, the runtime is
        /// healthy), or ClientRepairRequired when a secure-pkt runtime check fails.
        /// ClientRuntimeBlocked is left alone; RefreshClientStates sets it.
        /// </summary>
        private static void RefreshClientState(DownloadCenterItem item)
        {
            if (item == null) return;
            item.ClientInstalled = false;
            item.ClientCurrent = false;
            item.ClientRepairRequired = false;
            item.ClientRepairMessage = string.Empty;
            // Unprotected items, or items with no feature id, keep every flag false, so they are
            // never shown as installed or current.
            if (!item.IsProtected || string.IsNullOrWhiteSpace(item.FeatureId)) return;

            InstalledProtectedContent installed;
            string message;
            // A failed load or a null record both count as not installed; the store's message is
            // not shown.
            if (!ProtectedContentStore.TryLoad(item.FeatureId, out installed, out message) || installed == null)
            {
                return;
            }

            item.ClientInstalled = true;
            // Revisions are compared trimmed and case-insensitively, so "R12 " matches "r12". A
            // blank revision on either side never matches, which leaves the item installed but not
            // current and therefore marked for an update.
            bool sameRevision = !string.IsNullOrWhiteSpace(item.ContentRevision)
                && !string.IsNullOrWhiteSpace(installed.ContentRevision)
                && string.Equals(installed.ContentRevision.Trim(), item.ContentRevision.Trim(), StringComparison.OrdinalIgnoreCase);
            if (!sameRevision)
            {
                return;
            }

            // Items that are not installed with the secure-pkt mode become current as soon as the
            // revisions match, with no runtime check.
            if (!string.Equals(item.InstallMode, "secure-pkt", StringComparison.OrdinalIgnoreCase))
            {
                item.ClientCurrent = true;
                return;
            }

            string runtimeMessage;
            // A matching revision is not enough for secure-pkt items: if the installed runtime
            // files fail the health check, the item is marked for repair and stays not current.
            bool runtimeHealthy = ProtectedSubassemblyRuntime.TryGetInstalledRuntimeHealth(item.FeatureId, out runtimeMessage);
            if (!runtimeHealthy)
            {
                item.ClientRepairRequired = true;
                item.ClientRepairMessage = string.IsNullOrWhiteSpace(runtimeMessage)
                    ? "Kurulum kaydı mevcut ancak çalışma dosyaları eksik. Onar / Kur ile yeniden hazırlayın."
                    : runtimeMessage;
                return;
            }

            item.ClientCurrent = true;
        }

        /// <summary>
        /// Recomputes client state for every catalog item. On hosts with a Civil year from 1 to
        /// 2023 it probes the legacy runtime once per call, and a failed probe blocks every
        /// protected legacy package and attaches the probe's message to it.
        /// </summary>
        private void RefreshClientStates()
        {
            bool legacyRuntimeHealthy = true;
            string runtimeMessage = string.Empty;
            if (CommercialClientPolicy.CurrentCivilYear > 0 && CommercialClientPolicy.CurrentCivilYear <= 2023)
            {
                // The argument is true only on the first probe in this form's lifetime;
                // _legacyRuntimeCheckedOnce is set right after so later refreshes pass false.
                legacyRuntimeHealthy = ProtectedSubassemblyRuntime.TryLegacyRuntimeAvailability(!_legacyRuntimeCheckedOnce, out runtimeMessage);
                _legacyRuntimeCheckedOnce = true;
            }
            foreach (var item in _allItems)
            {
                RefreshClientState(item);
                // Set after RefreshClientState because that method does not reset this flag; on
                // newer hosts legacyRuntimeHealthy stays true, so nothing is blocked.
                item.ClientRuntimeBlocked = item.IsProtected && item.IsLegacyCivilPackage && !legacyRuntimeHealthy;
                item.ClientRuntimeMessage = item.ClientRuntimeBlocked ? runtimeMessage : string.Empty;
            }
        }

        /// <summary>
        /// Scans the whole catalog, not just the filtered rows, so "Update all" also includes items
        /// hidden by the current search or category.
        /// </summary>
        private List<DownloadCenterItem> GetProtectedUpdates()
        {
            return _allItems.Where(x => NeedsProtectedUpdate(x)).ToList();
        }

        /// <summary>
        /// Compares canonical category names case-insensitively, so different spellings that
        /// Canonicalize maps to the same name all count as the PKT category.
        /// </summary>
        private static bool IsTipKesitPktItem(DownloadCenterItem item)
        {
            return item != null && string.Equals(
                DownloadCenterCategoryCatalog.Canonicalize(item.Category),
                "Tip Kesit / PKT",
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Matches the candidates for the "install missing / repair" button: unlocked, not blocked,
        /// protected PKT items that are either not installed or installed but flagged for repair.
        /// </summary>
        private static bool IsUninstalledProtectedPkt(DownloadCenterItem item)
        {
            return item != null
                && IsTipKesitPktItem(item)
                && item.IsProtected
                && !item.IsLocked
                && !item.ClientRuntimeBlocked
                && (!item.ClientInstalled || item.ClientRepairRequired);
        }

        private bool IsPktFilterSelected()
        {
            if (_category == null || _category.SelectedItem == null) return false;
            return string.Equals(
                DownloadCenterCategoryCatalog.Canonicalize(_category.SelectedItem.ToString()),
                "Tip Kesit / PKT",
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checks only the rows currently bound to the grid, so the bulk-install panel appears only
        /// when the active filter leaves at least one PKT row.
        /// </summary>
        private bool HasVisibleTipKesitPktItems()
        {
            if (_grid == null) return false;
            foreach (DataGridViewRow row in _grid.Rows)
            {
                var item = row == null ? null : row.DataBoundItem as DownloadCenterItem;
                if (IsTipKesitPktItem(item)) return true;
            }
            return false;
        }

        /// <summary>
        /// Collects the matching visible rows in grid order, skipping repeats so the same item is
        /// never installed twice in one batch.
        /// </summary>
        private List<DownloadCenterItem> GetVisibleUninstalledProtectedPkts()
        {
            var items = new List<DownloadCenterItem>();
            if (_grid == null) return items;
            foreach (DataGridViewRow row in _grid.Rows)
            {
                var item = row == null ? null : row.DataBoundItem as DownloadCenterItem;
                if (IsUninstalledProtectedPkt(item) && !items.Contains(item)) items.Add(item);
            }
            return items;
        }

        /// <summary>
        /// DataGridView.SelectedRows does not follow screen order, so rows are sorted by index to
        /// install in the order shown. Installed items that are only outdated or need repair still
        /// count; items that are current are skipped.
        /// </summary>
        private List<DownloadCenterItem> GetSelectedInstallCandidates()
        {
            var items = new List<DownloadCenterItem>();
            if (_grid == null) return items;
            foreach (var row in _grid.SelectedRows.Cast<DataGridViewRow>().OrderBy(x => x.Index))
            {
                var item = row == null ? null : row.DataBoundItem as DownloadCenterItem;
                if (item == null || !IsTipKesitPktItem(item) || item.IsLocked || item.ClientRuntimeBlocked || !item.IsProtected) continue;
                if (item.ClientCurrent) continue;
                if (!items.Contains(item)) items.Add(item);
            }
            return items;
        }

        /// <summary>
        /// Shows or hides the bulk-install row and sets both button labels and enabled states from
        /// the current counts. Both buttons stay disabled while any single action or batch is
        /// running.
        /// </summary>
        private void UpdateBulkInstallButtons()
        {
            if (_bulkInstallPanel == null || _filtersPanel == null || _installSelectedButton == null || _installMissingButton == null) return;

            bool visible = HasVisibleTipKesitPktItems();
            _bulkInstallPanel.Visible = visible;
            // Changing the row height alone would leave the docked panel at its old size, so the
            // panel height is switched together with it (62 px without the row, 104 px with it).
            _filtersPanel.RowStyles[1].Height = visible ? 42F : 0F;
            _filtersPanel.Height = visible ? 104 : 62;

            // Counts are not computed while the panel is hidden, which saves two full row scans on
            // every selection change.
            int selectedCount = visible ? GetSelectedInstallCandidates().Count : 0;
            int uninstalledCount = visible ? GetVisibleUninstalledProtectedPkts().Count : 0;

            _installSelectedButton.Text = selectedCount > 0
                ? "Seçilileri Yükle (" + selectedCount.ToString() + ")"
                : "Seçilileri Yükle";
            _installSelectedButton.Enabled = visible
                && !_bulkUpdating
                && !_isBusy
                && selectedCount > 0;

            _installMissingButton.Text = uninstalledCount > 0
                ? "Eksik / Onarım Kur (" + uninstalledCount.ToString() + ")"
                : "Eksik / Onarım Kur";
            _installMissingButton.Enabled = visible
                && !_bulkUpdating
                && !_isBusy
                && uninstalledCount > 0;
        }

        /// <summary>
        /// Counts updates across the whole catalog; with none, the button reads "Güncelleme Yok"
        /// and is disabled.
        /// </summary>
        private void UpdateUpdateAllButton()
        {
            if (_updateAllButton == null) return;
            int count = GetProtectedUpdates().Count;
            _updateAllButton.Text = count > 0 ? "Tümünü Güncelle (" + count.ToString() + ")" : "Güncelleme Yok";
            _updateAllButton.Enabled = !_bulkUpdating && !_isBusy && count > 0;
        }

        /// <summary>
        /// Makes sure each current, installed protected tool has its palette visual, and returns
        /// how many visuals actually changed. RefreshCatalogAsync uses a non-zero result to trigger
        /// a palette reload.
        /// </summary>
        private async Task<int> EnsureCurrentProtectedPaletteVisualsAsync()
        {
            var candidates = _allItems
                .Where(x => x != null && x.IsProtected && !x.IsLocked && IsProtectedItemCurrent(x) && !string.IsNullOrWhiteSpace(x.FeatureId))
                .ToList();
            if (candidates.Count == 0) return 0;

            // Candidates are collected on the UI thread before the background task starts, so the
            // worker never reads _allItems while it may be replaced. An exception for one item is
            // swallowed and does not stop the rest.
            return await Task.Run<int>(() =>
            {
                int applied = 0;
                foreach (var item in candidates)
                {
                    try
                    {
                        bool changed;
                        string message;
                        if (OneE1PaletteManager.TryEnsureInstalledProtectedToolVisual(item.FeatureId, item.Title, out changed, out message) && changed)
                        {
                            applied++;
                        }
                    }
                    catch
                    {
                    }
                }
                return applied;
            });
        }

        /// <summary>
        /// Builds the candidate list once and passes the same list to the batch, so the count in
        /// the confirmation message matches what gets installed.
        /// </summary>
        private async Task InstallSelectedProtectedAsync()
        {
            var items = GetSelectedInstallCandidates();
            await InstallProtectedBatchAsync(
                items,
                "Seçili yükleme",
                items.Count.ToString() + " seçili PKT kurulacak veya güncellenecek. Devam edilsin mi?");
        }

        /// <summary>
        /// Uses only the rows visible under the current filter, not the whole catalog.
        /// </summary>
        private async Task InstallAllMissingProtectedAsync()
        {
            var items = GetVisibleUninstalledProtectedPkts();
            await InstallProtectedBatchAsync(
                items,
                "Eksik PKT kurulumu",
                items.Count.ToString() + " yüklü olmayan PKT kurulacak. Devam edilsin mi?");
        }

        /// <summary>
        /// Runs an install batch: confirm, lock the UI, install the items one at a time, then
        /// reload the palette once. An empty list only refreshes the buttons, and declining the
        /// prompt changes nothing.
        /// </summary>
        private async Task InstallProtectedBatchAsync(List<DownloadCenterItem> items, string operationName, string confirmMessage)
        {
            if (items == null || items.Count == 0)
            {
                UpdateBulkInstallButtons();
                return;
            }

            var answer = MessageBox.Show(
                confirmMessage,
                "zennorel.NET İndirme Merkezi",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            if (answer != DialogResult.Yes) return;

            // The grid is disabled as well as the buttons, so the selection and the bound list
            // cannot change under the running loop.
            _bulkUpdating = true;
            _grid.Enabled = false;
            UpdateUpdateAllButton();
            UpdateBulkInstallButtons();
            _grid.Invalidate();

            int completed = 0;
            try
            {
                // Items are installed one after another with showSuccessMessage set to false, so
                // there is no message box per item and no palette reload per item; the loop stops
                // at the first failure, whose error DownloadProtectedSelectedAsync has already
                // shown.
                foreach (var item in items)
                {
                    _status.Text = operationName + ": " + (completed + 1).ToString() + "/" + items.Count.ToString() + " • " + item.Title;
                    bool ok = await DownloadProtectedSelectedAsync(item, showSuccessMessage: false);
                    // For example, with 5 items where the third fails, completed stays at 2, and
                    // the summary below reports 2 and uses the warning icon.
                    if (!ok) break;
                    completed++;
                    _grid.Invalidate();
                }
            }
            finally
            {
                // The finally block restores the UI even if an install throws outside its own
                // catch, so the form is never left stuck in bulk mode.
                _bulkUpdating = false;
                _grid.Enabled = true;
                UpdateUpdateAllButton();
                UpdateBulkInstallButtons();
                UpdateSelection();
                _grid.Invalidate();
            }

            // The palette reload is skipped when nothing was installed, so cancelling on the first
            // failure leaves the palette untouched.
            if (completed > 0)
            {
                SetBusy(true, "1E1 araç paleti canlı yenileniyor...");
                // Yielding lets the busy text paint before TryReload runs synchronously on the UI
                // thread.
                await Task.Yield();
                string paletteReloadMessage;
                bool paletteHotReloaded = OneE1PaletteManager.TryReload(out paletteReloadMessage);
                if (paletteHotReloaded)
                {
                    CommercialClientPolicy.QueueToolPaletteWindowRefresh();
                }
                SetBusy(
                    false,
                    paletteHotReloaded
                        ? operationName + " tamamlandı; 1E1 paleti canlı yenilendi."
                        : operationName + " tamamlandı; palette değişiklikleri yeniden açılışta kesinleşecek.");
                string resultMessage = completed.ToString() + " içerik kuruldu/güncellendi.";
                // A full batch reports the palette result; a partial one asks the user to retry
                // the failed item on its own.
                if (completed == items.Count)
                {
                    resultMessage += paletteHotReloaded
                        ? "\r\n\r\n1E1 araç paleti güncellendi."
                        : "\r\n\r\n1E1 araç paleti canlı yenilenemedi. Değişikliklerin görünmesi için Civil 3D'yi kapatıp yeniden açmak gerekebilir.";
                }
                else
                {
                    resultMessage += "\r\n\r\nToplu işlem tamamlanmadan durdu. Başarısız olan içeriği tek başına yeniden deneyin.";
                }
                MessageBox.Show(resultMessage, "zennorel.NET", MessageBoxButtons.OK,
                    completed == items.Count ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Updates every item that GetProtectedUpdates finds across the whole catalog, using the
        /// same sequential, stop-on-first-failure loop and single palette reload as
        /// InstallProtectedBatchAsync. The grid itself stays enabled during this loop.
        /// </summary>
        private async Task UpdateAllProtectedAsync()
        {
            var updates = GetProtectedUpdates();
            if (updates.Count == 0)
            {
                UpdateUpdateAllButton();
                return;
            }

            var answer = MessageBox.Show(
                updates.Count.ToString() + " içerik güncellenecek. Devam edilsin mi?",
                "zennorel.NET İndirme Merkezi",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            if (answer != DialogResult.Yes) return;

            // Only the flag and the update button are refreshed here; other buttons read
            // _bulkUpdating when they are next re-evaluated.
            _bulkUpdating = true;
            UpdateUpdateAllButton();
            _grid.Invalidate();

            int completed = 0;
            try
            {
                // Each item is installed quietly with showSuccessMessage set to false; a false
                // result ends the loop and leaves completed at the number already done.
                foreach (var item in updates)
                {
                    _status.Text = "Toplu güncelleme: " + (completed + 1).ToString() + "/" + updates.Count.ToString() + " • " + item.Title;
                    bool ok = await DownloadProtectedSelectedAsync(item, showSuccessMessage: false);
                    if (!ok) break;
                    completed++;
                    _grid.Invalidate();
                }
            }
            finally
            {
                _bulkUpdating = false;
                UpdateUpdateAllButton();
                UpdateSelection();
                _grid.Invalidate();
            }

            // As with the install batch, one palette reload covers all successful updates, and the
            // summary's icon depends on whether every item finished.
            if (completed > 0)
            {
                SetBusy(true, "1E1 araç paleti canlı yenileniyor...");
                await Task.Yield();
                string paletteReloadMessage;
                bool paletteHotReloaded = OneE1PaletteManager.TryReload(out paletteReloadMessage);
                SetBusy(
                    false,
                    paletteHotReloaded
                        ? "Toplu güncelleme tamamlandı; 1E1 paleti canlı yenilendi."
                        : "Toplu güncelleme tamamlandı; palette değişiklikleri yeniden açılışta kesinleşecek.");
                string resultMessage = completed.ToString() + " içerik güncellendi.";
                if (completed == updates.Count)
                {
                    resultMessage += paletteHotReloaded
                        ? "\r\n\r\n1E1 araç paleti güncellendi."
                        : "\r\n\r\n1E1 araç paleti canlı yenilenemedi. Değişikliklerin görünmesi için Civil 3D'yi kapatıp yeniden açmak gerekebilir.";
                }
                else
                {
                    resultMessage += "\r\n\r\nToplu işlem tamamlanmadan durdu. Başarısız olan içeriği tek başına yeniden deneyin.";
                    if (paletteHotReloaded)
                    {
                        resultMessage += " Başarıyla güncellenen araçlar palette canlı olarak yenilendi.";
                    }
                }
                MessageBox.Show(resultMessage, "zennorel.NET", MessageBoxButtons.OK,
                    completed == updates.Count ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
        }


        /// <summary>
        /// Repairs the palette group registration if the policy asks for it, queues a later pass,
        /// and queues a palette window refresh only when the immediate attempt both succeeded and
        /// changed something. Every exception is logged and never reaches the caller, so this can
        /// run on each show and each refresh.
        /// </summary>
        private void TryRepairPaletteProfileIntegrationBestEffort()
        {
            try
            {
                if (!CommercialClientPolicy.ShouldEnsureCivilMetricPaletteIntegration()) return;

                bool changed;
                string message;
                bool ok = CommercialClientPolicy.TryEnsureCivilMetricPaletteIntegrationNow(out changed, out message);
                // The deferred integration is queued even after a successful immediate attempt.
                CommercialClientPolicy.QueueCivilMetricPaletteIntegration();
                if (ok && changed) CommercialClientPolicy.QueueToolPaletteWindowRefresh();
                try { LicenseV2.LicenseV2Client.DebugLog("DOWNLOAD CENTER PROFILE SELF-HEAL | ok=" + ok.ToString() + " | changed=" + changed.ToString() + " | message=" + (message ?? string.Empty)); } catch { }
            }
            catch (Exception ex)
            {
                try { LicenseV2.LicenseV2Client.DebugLog("DOWNLOAD CENTER PROFILE SELF-HEAL FAIL | " + ex); } catch { }
            }
        }

        /// <summary>
        /// Returns true, and takes over the refresh button, only when the session is valid but the
        /// license notice is still pending. Any active retry cycle stops, and the button is
        /// relabelled so the user's next click, which is a forced attempt, comes back here with
        /// userRequested set.
        /// </summary>
        private bool ShowMissingLicenseNoticeAction(bool userRequested)
        {
            if (!LicenseSessionState.SessionOk || !LicenseV2.LicenseV2Runtime.IsDownloadCenterNoticePending())
                return false;

            // Polling stops because a session cannot become ready until the user completes the
            // notice.
            _licenseRetryTimer.Stop();
            _licenseRefreshRunning = false;
            _refreshButton.Text = "Lisans Onayı";
            SetBusy(false, "İndirme Merkezi için lisans bilgilendirmesini tamamlayın. Lisans Onayı'na basın.");

            // The notice is only opened on an explicit user request; automatic callers such as the
            // timer and the Shown handler only update the status line.
            if (userRequested)
            {
                bool noticeShown = LicenseV2.LicenseV2Runtime.TryRequestDownloadCenterNotice();
                if (noticeShown)
                {
                    _refreshButton.Text = "Yenile";
                    _status.Text = "Lisans bilgilendirmesi açılıyor. Tamamlayıp Yenile'ye basın.";
                }
                else
                {
                    _status.Text = "Bilgilendirme açılamadı (DC-01). Lütfen destek alın.";
                }
            }

            return true;
        }

        /// <summary>
        /// Entry point for both the first load and the Refresh button. It shows the locally derived
        /// edition, tries the palette repair, and loads the catalog directly if a live session
        /// exists. Otherwise it handles a pending notice, or starts (or, when forced, restarts) the
        /// polling cycle.
        /// </summary>
        private async Task EnsureLicenseAndRefreshAsync(bool forceNewAttempt)
        {
            _licenseLabel.Text = "Lisans: " + ResolveLocalEditionText() + BuildCivilYearLabel();
            TryRepairPaletteProfileIntegrationBestEffort();

            string activationId;
            string sessionId;
            // A live session skips polling completely and cancels any cycle that is still running.
            if (LicenseV2.LicenseV2Runtime.TryGetLiveSessionIdentifiers(out activationId, out sessionId))
            {
                _licenseRetryTimer.Stop();
                _licenseRefreshRunning = false;
                _refreshButton.Text = "Yenile";
                await RefreshCatalogAsync();
                return;
            }

            // A forced attempt passes userRequested as true, so clicking the relabelled button
            // opens the notice instead of starting to poll.
            if (ShowMissingLicenseNoticeAction(userRequested: forceNewAttempt)) return;

            // Without this check, every automatic call would reset the tick count and the
            // 45-second timeout would never be reached.
            if (_licenseRefreshRunning && !forceNewAttempt) return;

            _licenseRetryTimer.Stop();
            _licenseRefreshRunning = true;
            _licenseRetryCount = 0;
            _licenseRetryStartedUtc = DateTime.UtcNow;
            SetBusy(true, "Lisans oturumu yenileniyor...");
            _refreshButton.Text = "Lisansı Yenile";
            _refreshButton.Enabled = true;

            try
            {
                LicenseV2.LicenseV2Client.DebugLog("DOWNLOAD CENTER LIVE SESSION REFRESH START | force=" + forceNewAttempt.ToString());
            }
            catch { }

            // An exception from LicenseSessionState.bardak is only logged; the timer still starts,
            // so polling goes ahead.
            try { LicenseSessionState.bardak(); }
            catch (Exception ex)
            {
                try { LicenseV2.LicenseV2Client.DebugLog("DOWNLOAD CENTER LICENSE REFRESH TRIGGER FAIL | " + ex); } catch { }
            }

            // The timer is started last, after the counters and start time are reset, so the first
            // tick sees a fresh cycle.
            _licenseRetryTimer.Start();
            await Task.Yield();
        }
        /// <summary>
        /// Tells session-expiry failures apart from other catalog errors by a case-insensitive
        /// phrase search in the exception message; any message containing "canlı lisans" matches.
        /// </summary>
        private static bool IsLiveSessionError(Exception ex)
        {
            var message = ex?.Message ?? string.Empty;
            return message.IndexOf("Canlı lisans oturumu", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("canlı lisans", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Starts a fresh polling cycle after the catalog call reported a live-session error. It
        /// sets up the same state as a forced EnsureLicenseAndRefreshAsync but does not check for a
        /// pending notice, and exceptions from bardak are swallowed without logging.
        /// </summary>
        private void BeginLicenseRetryAfterCatalogFailure()
        {
            _licenseRetryTimer.Stop();
            _licenseRefreshRunning = true;
            _licenseRetryCount = 0;
            _licenseRetryStartedUtc = DateTime.UtcNow;
            SetBusy(true, "Canlı lisans oturumu yenileniyor...");
            _refreshButton.Text = "Lisansı Yenile";
            _refreshButton.Enabled = true;

            try { LicenseSessionState.bardak(); }
            catch { }

            _licenseRetryTimer.Start();
        }
        /// <summary>
        /// Loads the catalog on a worker thread and then, on the UI thread, rebuilds client state,
        /// the license label, the category list, the gift banner and the grid. It then syncs the
        /// palette with the catalog and reports everything in a single status message.
        /// </summary>
        private async Task RefreshCatalogAsync()
        {
            SetBusy(true, "İndirme listesi sunucudan alınıyor...");
            try
            {
                // These locals are captured by the lambda and filled through out arguments inside
                // it, so C# needs them to have values first; the -1 counts also make
                // BuildEmptyCatalogMessage fall through to its generic text if they are never set.
                string edition = string.Empty;
                bool isLifetime = false;
                int catalogCount = -1;
                int eligibleCount = -1;
                int availableCount = -1;
                int lockedGiftCount = 0;
                int missingFileCount = 0;
                // If LoadCatalog throws, _allItems has not been cleared yet, so the previous list
                // stays in place for the catch block to keep.
                var items = await Task.Run(() => DownloadCenterApiClient.LoadCatalog(out edition, out isLifetime, out catalogCount, out eligibleCount, out availableCount, out lockedGiftCount, out missingFileCount));
                _allItems.Clear();
                _allItems.AddRange(items);
                RefreshClientStates();

                string localEdition = ResolveLocalEditionText();
                // A blank or "Bilinmiyor" edition from the server falls back to the edition
                // derived from local rights.
                string resolvedEdition = string.IsNullOrWhiteSpace(edition) || string.Equals(edition, "Bilinmiyor", StringComparison.OrdinalIgnoreCase)
                    ? localEdition
                    : edition;
                _licenseLabel.Text = "Lisans: " + resolvedEdition + (isLifetime ? " • Süresiz" : " • Süreli") + BuildCivilYearLabel();

                // BeginUpdate stops the combo from repainting once per added category.
                _category.BeginUpdate();
                try
                {
                    _category.Items.Clear();
                    _category.Items.Add("Tüm kategoriler");
                    foreach (var cat in DownloadCenterCategoryCatalog.BuildClientList(_allItems.Select(x => x == null ? string.Empty : x.Category)))
                    {
                        _category.Items.Add(cat);
                    }
                    // Resetting to "Tüm kategoriler" fires SelectedIndexChanged and therefore
                    // ApplyFilter, so any previous category choice is dropped on each refresh.
                    _category.SelectedIndex = 0;
                }
                finally
                {
                    _category.EndUpdate();
                }

                UpdateGiftBanner();
                ApplyFilter();
                UpdateUpdateAllButton();
                // Removes palette tools whose feature ids no longer appear among the catalog's
                // protected items; it reports the number removed and whether a reload was queued.
                int paletteRemovedCount = 0;
                bool palettePruneQueued = false;
                string palettePruneMessage = string.Empty;
                bool palettePruneOk = OneE1PaletteManager.TryPruneMissingCatalogTools(
                    _allItems.Where(x => x != null && x.IsProtected && !string.IsNullOrWhiteSpace(x.FeatureId)).Select(x => x.FeatureId),
                    out paletteRemovedCount,
                    out palettePruneQueued,
                    out palettePruneMessage);
                // Awaited after pruning so that the visual checks and the reload decision below
                // see the pruned palette.
                int paletteVisualUpdateCount = await EnsureCurrentProtectedPaletteVisualsAsync();
                bool profileGroupOk = true;
                bool profileGroupChanged = false;
                string profileGroupMessage = string.Empty;
                bool shouldRepairProfile = CommercialClientPolicy.ShouldEnsureCivilMetricPaletteIntegration();
                if (shouldRepairProfile)
                {
                    profileGroupOk = CommercialClientPolicy.TryEnsureCivilMetricPaletteIntegrationNow(out profileGroupChanged, out profileGroupMessage);
                    CommercialClientPolicy.QueueCivilMetricPaletteIntegration();
                    if (profileGroupChanged)
                    {
                        CommercialClientPolicy.QueueToolPaletteWindowRefresh();
                    }
                }
                bool paletteHotReloaded = false;
                string paletteReloadMessage = string.Empty;
                // The palette is reloaded only when pruning queued a change or at least one visual
                // changed, so a plain refresh does not reload it.
                if (palettePruneQueued || paletteVisualUpdateCount > 0)
                {
                    SetBusy(true, "1E1 araç paleti güncelleniyor...");
                    await Task.Yield();
                    paletteHotReloaded = OneE1PaletteManager.TryReload(out paletteReloadMessage);
                }

                // Counts cover the whole catalog rather than the filtered view; for example, 12
                // unlocked items with 2 unlocked gifts start the message with 12 and add a
                // two-gift note.
                int readyGiftCount = _allItems.Count(x => x != null && x.IsGift && !x.IsLocked);
                int teaserGiftCount = _allItems.Count(x => x != null && x.IsGift && x.IsLocked);
                int readyItemCount = _allItems.Count(x => x != null && !x.IsLocked);
                string readyMessage = readyItemCount.ToString() + " dosya/içerik kullanılabilir.";
                if (readyGiftCount > 0) readyMessage += "  " + readyGiftCount.ToString() + " Premium Süresiz hediyesi hazır.";
                if (teaserGiftCount > 0) readyMessage += "  " + teaserGiftCount.ToString() + " Premium Süresiz hediyesi kilitli.";
                if (missingFileCount > 0) readyMessage += "  Sunucuda " + missingFileCount.ToString() + " içerik dosyası eksik.";
                if (!palettePruneOk) readyMessage += "  Palette katalog eşitlemesi tamamlanamadı.";
                if (!profileGroupOk && shouldRepairProfile) readyMessage += "  1E1 palette grup kaydı onarılamadı.";
                if (profileGroupChanged) readyMessage += "  1E1 paleti Civil Metric Subassemblies grubuna bağlandı; Tool Palettes penceresi yenileniyor.";
                if (paletteRemovedCount > 0)
                {
                    readyMessage += paletteHotReloaded
                        ? "  " + paletteRemovedCount.ToString() + " kaldırılmış araç 1E1 paletinden temizlendi."
                        : "  " + paletteRemovedCount.ToString() + " kaldırılmış araç için palette temizliği hazırlandı; görünmesi için Civil 3D'yi kapatıp yeniden açmak gerekebilir.";
                }
                if (paletteVisualUpdateCount > 0)
                {
                    readyMessage += paletteHotReloaded
                        ? "  " + paletteVisualUpdateCount.ToString() + " palette görseli güncellendi."
                        : "  " + paletteVisualUpdateCount.ToString() + " palette görseli hazırlandı; görünmesi için Civil 3D'yi kapatıp yeniden açmak gerekebilir.";
                }

                // An empty catalog gets a diagnostic from the server's counts instead of the
                // summary message.
                SetBusy(false, _allItems.Count == 0
                    ? BuildEmptyCatalogMessage(catalogCount, eligibleCount, availableCount)
                    : readyMessage);
            }
            catch (Exception ex)
            {
                // Session-expiry errors switch to polling and return without touching the grid or
                // banner, so the previous list stays on screen; other errors hide the banner and
                // show the message.
                if (IsLiveSessionError(ex))
                {
                    BeginLicenseRetryAfterCatalogFailure();
                    return;
                }

                _giftBanner.Visible = false;
                SetBusy(false, ex.Message);
                // The grid is cleared only when there is nothing left to show, so a failure after
                // a good load keeps the old rows.
                if (_allItems.Count == 0) _grid.DataSource = null;
            }
        }

        /// <summary>
        /// Counts gift items across the whole catalog. The banner is hidden when there are none;
        /// otherwise it reports the ready gifts (for example, "3 ... hazır. 1 tanesi yeni." for 3
        /// unlocked gifts of which 1 is new) or, if every gift is locked, how many are locked.
        /// </summary>
        private void UpdateGiftBanner()
        {
            int readyGiftCount = _allItems.Count(x => x != null && x.IsGift && !x.IsLocked);
            int lockedGiftCount = _allItems.Count(x => x != null && x.IsGift && x.IsLocked);
            int totalGiftCount = readyGiftCount + lockedGiftCount;
            if (totalGiftCount <= 0)
            {
                _giftBanner.Visible = false;
                return;
            }

            // Unlocked gifts take precedence, so locked gifts are mentioned only when no gift is
            // usable.
            if (readyGiftCount > 0)
            {
                int newGiftCount = _allItems.Count(x => x != null && x.IsGift && !x.IsLocked && x.IsNew);
                _giftBannerLabel.Text = newGiftCount > 0
                    ? "Premium Süresiz lisansınıza özel " + readyGiftCount.ToString() + " hediye hazır.  " + newGiftCount.ToString() + " tanesi yeni."
                    : "Premium Süresiz lisansınıza özel " + readyGiftCount.ToString() + " hediye hazır.";
            }
            else
            {
                _giftBannerLabel.Text = "Premium Süresiz lisansla açılan " + lockedGiftCount.ToString() + " hediye içerik var.";
            }
            _giftBanner.Visible = true;
        }

        /// <summary>
        /// Binds every gift item straight to the grid, ignoring the category and legacy filters.
        /// </summary>
        private void ShowGiftItems()
        {
            // Clearing the search fires TextChanged and therefore ApplyFilter; the next line then
            // replaces that filtered result with the gift-only list.
            _search.Text = string.Empty;
            _grid.DataSource = _allItems.Where(x => x != null && x.IsGift).ToList();
            UpdateSelection();
            UpdateUpdateAllButton();
            UpdateBulkInstallButtons();
            _grid.Invalidate();
        }

        private static string BuildCivilYearLabel()
        {
            int civilYear = CommercialClientPolicy.CurrentCivilYear;
            return civilYear > 0 ? " • Civil 3D " + civilYear.ToString(CultureInfo.InvariantCulture) : string.Empty;
        }

        /// <summary>
        /// Derives an edition label from the comma-separated rights string by reading fields 0 to 9
        /// as bits, where a bit is 1 only when the trimmed field is exactly "1". Three exact
        /// patterns map straight to a label; otherwise the base fields 0–4, 6 and 8 must all be 1,
        /// field 7 means Full, fields 5 and 9 together mean Premium, and anything else is Standart.
        /// Any exception returns "Bilinmiyor".
        /// </summary>
        private static string ResolveLocalEditionText()
        {
            try
            {
                var rights = LicenseV2.LicenseV2Runtime.GetCurrentEffectiveRights();
                var parts = (rights ?? string.Empty).Split(',');
                // A null or short rights string splits into fewer than ten fields and returns
                // "Bilinmiyor".
                if (parts.Length < 10)
                {
                    return "Bilinmiyor";
                }

                // The bounds check is kept in the lambda although the length was already checked,
                // so one(i) works for any index.
                Func<int, bool> one = index => index >= 0 && index < parts.Length && parts[index].Trim() == "1";
                string pattern = string.Empty;
                for (int i = 0; i < 10; i++) pattern += one(i) ? "1" : "0";

                // Example: "1,1,1,1,1,0,1,0,1,0" becomes the pattern 1111101010 and maps straight
                // to Standart.
                if (pattern == "1111101010") return "Standart (S)";
                if (pattern == "1111111011") return "Premium (P)";
                if (pattern == "1111111111") return "Full (F)";

                // Example: the pattern 1111111010 matches none of the exact patterns, passes the
                // base check, has 0 at field 7 and 0 at field 9, and so is labelled Standart.
                bool standardBase = one(0) && one(1) && one(2) && one(3) && one(4)
                    && one(6) && one(8);
                if (!standardBase)
                {
                    return "Bilinmiyor";
                }
                if (one(7)) return "Full (F)";
                if (one(5) && one(9)) return "Premium (P)";
                return "Standart (S)";
            }
            catch
            {
                return "Bilinmiyor";
            }
        }

        /// <summary>
        /// Picks the first reason that fits, in order: nothing published, nothing allowed for this
        /// license, or no file behind the allowed entries. For example, counts 5, 3, 0 give the
        /// file-mismatch text; counts left at -1 fall through to the generic message.
        /// </summary>
        private static string BuildEmptyCatalogMessage(int catalogCount, int eligibleCount, int availableCount)
        {
            if (catalogCount == 0)
                return "Sunucuda henüz yayınlanmış dosya bulunmuyor.";
            if (catalogCount > 0 && eligibleCount == 0)
                return "Sunucuda dosya var ancak mevcut lisans paketi için indirme hakkı tanımlanmamış.";
            if (eligibleCount > 0 && availableCount == 0)
                return "İndirme kaydı ve lisans hakkı var; ancak sunucudaki fiziksel dosya katalog kaydıyla eşleşmiyor. Yönetim panelinde dosyayı yeniden yükleyin.";
            return "Bu lisans için yayınlanmış indirilebilir dosya bulunmuyor.";
        }

        /// <summary>
        /// Builds the grid source from _allItems by chaining the legacy, category and search
        /// filters, which run only when ToList materialises the result. Rebinding resets the
        /// selection, so the selection, update and bulk-install states are recomputed right after.
        /// </summary>
        private void ApplyFilter()
        {
            string q = (_search.Text ?? string.Empty).Trim();
            string category = _category.SelectedItem == null ? string.Empty : DownloadCenterCategoryCatalog.Canonicalize(_category.SelectedItem.ToString());

            IEnumerable<DownloadCenterItem> filtered = _allItems;
            // The legacy filter applies on top of the category and search filters, not instead of
            // them.
            if (_legacyCivilOnly)
                filtered = filtered.Where(x => x != null && x.IsLegacyCivilPackage);
            // "Tüm kategoriler" is the combo's first entry and means no category filter; any other
            // entry is compared as a canonical name, just like the items' categories.
            if (!string.IsNullOrWhiteSpace(category) && category != "Tüm kategoriler")
            {
                filtered = filtered.Where(x =>
                    string.Equals(
                        DownloadCenterCategoryCatalog.Canonicalize(x == null ? string.Empty : x.Category),
                        category,
                        StringComparison.OrdinalIgnoreCase));
            }
            // The search matches title, description, file name or category as a culture-aware,
            // case-insensitive substring of the trimmed query.
            if (!string.IsNullOrWhiteSpace(q))
            {
                filtered = filtered.Where(x =>
                    Contains(x.Title, q) ||
                    Contains(x.Description, q) ||
                    Contains(x.FileName, q) ||
                    Contains(x.Category, q));
            }

            // A new list is bound each time so the grid never shares a live enumerable with
            // _allItems.
            _grid.DataSource = filtered.ToList();
            UpdateSelection();
            UpdateUpdateAllButton();
            UpdateBulkInstallButtons();
            _grid.Invalidate();
        }

        /// <summary>
        /// Null-safe on both sides; an empty search term matches every string because IndexOf of an
        /// empty string returns 0.
        /// </summary>
        private static bool Contains(string source, string search)
        {
            return (source ?? string.Empty).IndexOf(search ?? string.Empty, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns the item in the grid's current (focused) row, not the multi-row selection, so
        /// single-item actions always act on one row even when several are selected.
        /// </summary>
        private DownloadCenterItem SelectedItem
        {
            get
            {
                if (_grid.CurrentRow == null) return null;
                return _grid.CurrentRow.DataBoundItem as DownloadCenterItem;
            }
        }

        private static bool IsProtectedItemCurrent(DownloadCenterItem item)
        {
            return item != null
                && item.IsProtected
                && item.ClientInstalled
                && item.ClientCurrent;
        }

        /// <summary>
        /// Rebuilds the description and sets the download button's label and enabled state. The
        /// branches run in priority order: locked, runtime-blocked, protected (repair, current,
        /// installed, not installed), then plain files, whose label also depends on whether a local
        /// cache copy exists.
        /// </summary>
        private void UpdateSelection()
        {
            UpdateBulkInstallButtons();
            var item = SelectedItem;
            if (item == null)
            {
                _description.Text = "Bir dosya seçin.";
                _downloadButton.Text = "İndir";
                _downloadButton.Enabled = false;
                _folderButton.Visible = false;
                _folderButton.Enabled = false;
                return;
            }

            // The folder button applies only to plain downloads, which go to the Downloads folder;
            // protected content is installed elsewhere.
            _folderButton.Visible = !item.IsProtected && !item.IsLocked;
            _folderButton.Enabled = !item.IsProtected && !item.IsLocked && !_bulkUpdating && !_isBusy;

            string giftPrefix = item.IsGift
                ? (item.IsLocked ? "PREMİUM SÜRESİZ LİSANSA ÖZEL HEDİYE" : "PREMİUM SÜRESİZ LİSANS HEDİYESİ") + (item.IsNew ? " • YENİ" : string.Empty) + "\r\n"
                : string.Empty;

            // For protected items, adds a note on which package variant the host's Civil year
            // uses; the 2024 current-package case is checked before the legacy cases.
            string packageContext = string.Empty;
            if (item.IsProtected)
            {
                if (CommercialClientPolicy.CurrentCivilYear == 2024
                    && string.Equals(item.PackageKind, "current-pkt", StringComparison.OrdinalIgnoreCase))
                {
                    packageContext = "\r\nCivil 3D 2024, 2025+ ile ortak güncel XAML paketini Matterhorn/2024 uyumlu runtime olarak dönüştürür.";
                }
                else if (item.IsLegacyCivilPackage && CommercialClientPolicy.CurrentCivilYear == 2024)
                {
                    packageContext = "\r\nCivil 3D 2024 için legacy payload XAML uyumluluk yolu (geri dönüş) kullanılır.";
                }
                else if (item.IsLegacyCivilPackage)
                {
                    packageContext = "\r\nBu Civil sürümü için 2023 ve Öncesi legacy DLL paketi seçildi.";
                }
                else if (string.Equals(item.PackageKind, "current-pkt", StringComparison.OrdinalIgnoreCase))
                {
                    packageContext = "\r\nBu Civil sürümü için güncel paket seçildi.";
                }
            }

            // Optional parts are added only when they are not blank, each on a new line, so an
            // item with no messages shows just its description and its file name.
            _description.Text = giftPrefix
                + (item.Description ?? string.Empty)
                + packageContext
                + (string.IsNullOrWhiteSpace(item.AccessMessage) ? string.Empty : "\r\n" + item.AccessMessage)
                + (string.IsNullOrWhiteSpace(item.ClientRuntimeMessage) ? string.Empty : "\r\n" + item.ClientRuntimeMessage)
                + (string.IsNullOrWhiteSpace(item.ClientRepairMessage) ? string.Empty : "\r\n" + item.ClientRepairMessage)
                + (!item.IsLocked && !item.IsProtected && !string.IsNullOrWhiteSpace(item.FileName) ? "\r\nDosya: " + item.FileName : string.Empty);

            // Locked items can never be downloaded from here; the "client-update-required" access
            // state only changes the label, asking for a plugin update instead of a license.
            if (item.IsLocked)
            {
                _downloadButton.Text = string.Equals(item.AccessState, "client-update-required", StringComparison.OrdinalIgnoreCase)
                    ? "Eklentiyi Güncelle"
                    : "Lisans Gerekli";
                _downloadButton.Enabled = false;
            }
            else if (item.ClientRuntimeBlocked)
            {
                _downloadButton.Text = "Runtime Gerekli";
                _downloadButton.Enabled = false;
            }
            else if (item.IsProtected)
            {
                bool installed = item.ClientInstalled;
                bool current = item.ClientCurrent;
                if (item.ClientRepairRequired)
                {
                    _downloadButton.Text = "Onar / Kur";
                    _downloadButton.Enabled = !_bulkUpdating && !_isBusy;
                }
                else if (current)
                {
                    _downloadButton.Text = "Güncel";
                    _downloadButton.Enabled = false;
                }
                else if (installed)
                {
                    _downloadButton.Text = item.IsGift ? "Hediyeyi Güncelle" : "Güncelle";
                    _downloadButton.Enabled = !_bulkUpdating && !_isBusy;
                }
                else
                {
                    _downloadButton.Text = item.IsGift ? "Hediyeyi Kur" : "Kur";
                    _downloadButton.Enabled = !_bulkUpdating && !_isBusy;
                }
            }
            else
            {
                // The cache lookup runs on every selection change, so the label offers a local
                // copy whenever the cached file exists for the same id, file name and revision.
                string cachedDownloadPath;
                bool cacheAvailable = CommercialClientPolicy.TryGetNormalDownloadCache(item.Id, item.FileName, item.ContentRevision, out cachedDownloadPath);
                _downloadButton.Text = cacheAvailable ? "Yerelden Kopyala" : (item.IsGift ? "Hediyeyi İndir" : "İndir");
                _downloadButton.Enabled = !_bulkUpdating && !_isBusy;
            }
        }

        /// <summary>
        /// Handles one item. Locked and blocked items only get an explanation, protected items go
        /// to DownloadProtectedSelectedAsync, and plain files are written to the Downloads
        /// subfolder, first from the local cache and, if that copy fails, from the server.
        /// </summary>
        private async Task DownloadSelectedAsync()
        {
            var item = SelectedItem;
            if (item == null) return;
            if (item.IsLocked)
            {
                MessageBox.Show(string.IsNullOrWhiteSpace(item.AccessMessage) ? "Bu içerik mevcut lisansınızla kullanılamaz." : item.AccessMessage,
                    "Lisans Gerekli", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (item.ClientRuntimeBlocked)
            {
                MessageBox.Show(string.IsNullOrWhiteSpace(item.ClientRuntimeMessage)
                    ? "Bu Civil sürümü için gerekli legacy SAC runtime bileşeni bulunamadı."
                    : item.ClientRuntimeMessage,
                    "Legacy SAC Runtime Gerekli", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (item.IsProtected)
            {
                if (IsProtectedItemCurrent(item))
                {
                    SetBusy(false, "İçerik güncel.");
                    UpdateSelection();
                    return;
                }
                await DownloadProtectedSelectedAsync(item, showSuccessMessage: true);
                return;
            }

            // The destination name is the sanitised file name, or the title when no file name is
            // set, inside GetDownloadFolder.
            string folder = GetDownloadFolder();
            string fileName = MakeSafeFileName(string.IsNullOrWhiteSpace(item.FileName) ? item.Title : item.FileName);
            string destination = System.IO.Path.Combine(folder, fileName);

            // The overwrite prompt comes before the cache check, so both the cache copy and the
            // network download respect the user's answer.
            if (System.IO.File.Exists(destination))
            {
                var answer = MessageBox.Show(
                    "Dosya zaten var:\r\n" + destination + "\r\n\r\nÜzerine yazılsın mı?",
                    "zennorel.NET İndirme Merkezi", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (answer != DialogResult.Yes) return;
            }

            // The cache is looked up under the sanitised name that StoreNormalDownloadCache later
            // saves under, so the store and the lookup use the same key.
            string cachedDownloadPath;
            if (CommercialClientPolicy.TryGetNormalDownloadCache(item.Id, fileName, item.ContentRevision, out cachedDownloadPath))
            {
                try
                {
                    SetBusy(true, "Yerel önbellekten hazırlanıyor: " + item.Title);
                    System.IO.Directory.CreateDirectory(folder);
                    System.IO.File.Copy(cachedDownloadPath, destination, true);
                    _progress.Value = 100;
                    SetBusy(false, "Yerel önbellekten hazırlandı: " + fileName);

                    var cachedOpen = MessageBox.Show(
                        "Dosya tekrar indirilmeden yerel önbellekten hazırlandı.\r\n\r\n" + destination + "\r\n\r\nKlasörü açmak ister misiniz?",
                        "zennorel.NET İndirme Merkezi", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                    if (cachedOpen == DialogResult.Yes) OpenDownloadFolder();
                    UpdateSelection();
                    return;
                }
                catch
                {
                    // A failed cache copy invalidates that cache entry and falls through to a
                    // normal download, so a bad cache file never blocks the download.
                    CommercialClientPolicy.InvalidateNormalDownloadCache(item.Id);
                }
            }

            // Progress is reset before the background download starts so a value left from an
            // earlier transfer does not show.
            SetBusy(true, "İndiriliyor: " + item.Title);
            _progress.Value = 0;
            try
            {
                // The download runs on the thread pool; its progress callback runs there too and
                // must be passed back to the UI thread.
                await Task.Run(() =>
                {
                    DownloadCenterApiClient.DownloadFile(item, destination, pct =>
                    {
                        try
                        {
                            if (!IsDisposed)
                            {
                                // BeginInvoke posts the update to the UI thread without waiting,
                                // and the value is clamped to 0–100 because ProgressBar throws
                                // outside its range; the empty catch covers the form being closed
                                // between the IsDisposed check and the call.
                                BeginInvoke((MethodInvoker)(() => { _progress.Value = Math.Max(0, Math.Min(100, pct)); }));
                            }
                        }
                        catch { }
                    });
                });

                // The cache entry is stored only after a successful download, keyed on id, name
                // and revision so a new revision misses the cache.
                CommercialClientPolicy.StoreNormalDownloadCache(item.Id, fileName, item.ContentRevision, destination);
                SetBusy(false, "İndirildi: " + destination);
                var open = MessageBox.Show(
                    "İndirme tamamlandı.\r\n\r\n" + destination + "\r\n\r\nKlasörü açmak ister misiniz?",
                    "zennorel.NET İndirme Merkezi", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                if (open == DialogResult.Yes) OpenDownloadFolder();
                UpdateSelection();
            }
            catch (Exception ex)
            {
                SetBusy(false, "İndirme başarısız: " + ex.Message);
                MessageBox.Show(ex.Message, "İndirme başarısız", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Installs one protected item. If it is already current, it returns true at once.
        /// Otherwise it obtains an entitlement proof and a client key, requests a ticket, downloads
        /// the encrypted package, decrypts it to a temporary runtime PKT, checks and registers
        /// secure-pkt content, installs into the content store, and prepares the runtime. It
        /// returns false after showing any error, and the temporary files are deleted on every
        /// path.
        /// </summary>
        private async Task<bool> DownloadProtectedSelectedAsync(DownloadCenterItem item, bool showSuccessMessage)
        {
            if (item == null) return false;
            // Refreshes the same controls as a successful install, so batch callers see a
            // consistent state even when an item is skipped.
            if (IsProtectedItemCurrent(item))
            {
                SetBusy(false, "İçerik güncel.");
                UpdateSelection();
                UpdateUpdateAllButton();
                UpdateBulkInstallButtons();
                _grid.Invalidate();
                return true;
            }

            SetBusy(true, "Lisans doğrulanıyor: " + item.Title);
            _progress.Value = 0;
            string encryptedPath = null;
            string runtimePkt = null;
            try
            {
                // Without a feature id there is nothing to check the entitlement or store record
                // against, so the install stops before any network call.
                if (string.IsNullOrWhiteSpace(item.FeatureId))
                    throw new InvalidOperationException("Korumalı içerik kimliği bulunamadı. Sunucu katalog kaydını kontrol edin.");

                // Each step runs on the thread pool and is awaited in turn because the ticket
                // request needs both the entitlement proof and the key information.
                SecureEntitlementProof entitlementProof = await Task.Run(() =>
                    SecureEntitlementService.Demand(item.FeatureId, true));

                SecureContentPublicKeyInfo keyInfo = await Task.Run(() =>
                    SecureContentKeyService.GetOrCreate());

                // The ticket is reused for the payload download, the decryption and the store
                // install, so all three use the same server authorisation.
                SecureDownloadTicket ticket = await Task.Run(() =>
                    DownloadCenterApiClient.GetSecureTicket(item, keyInfo, entitlementProof));

                string secureFolder = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "zennorel.NET", "SecureDownloads");
                System.IO.Directory.CreateDirectory(secureFolder);
                // A random name (32 hex digits from Guid "N") keeps concurrent or leftover
                // packages in the secure folder from colliding.
                encryptedPath = System.IO.Path.Combine(secureFolder, Guid.NewGuid().ToString("N") + ".1e1pkg");

                SetBusy(true, "İçerik indiriliyor: " + item.Title);
                await Task.Run(() =>
                {
                    DownloadCenterApiClient.DownloadSecurePayload(item, ticket, encryptedPath, pct =>
                    {
                        try
                        {
                            if (!IsDisposed)
                                BeginInvoke((MethodInvoker)(() => { _progress.Value = Math.Max(0, Math.Min(100, pct)); }));
                        }
                        catch { }
                    });
                });

                SetBusy(true, "Araç hazırlanıyor...");
                // The decrypted runtime PKT is held only in runtimePkt until the install finishes;
                // the finally block deletes it if anything fails.
                runtimePkt = await Task.Run(() => ProtectedPktPackage.DecryptToRuntimePkt(
                    encryptedPath,
                    ticket,
                    ticket.FileName,
                    item.FeatureId,
                    entitlementProof));

                bool securePkt = string.Equals(item.InstallMode, "secure-pkt", StringComparison.OrdinalIgnoreCase);
                // The legacy preflight runs only for secure-pkt legacy packages on hosts whose
                // Civil year is 2023 or lower; a failed check becomes an exception carrying the
                // preflight message, which ends the install before anything is written to the
                // store.
                if (securePkt && item.IsLegacyCivilPackage && CommercialClientPolicy.CurrentCivilYear <= 2023)
                {
                    SetBusy(true, "Legacy SAC çalışma ortamı kontrol ediliyor...");
                    string legacyPreflightMessage = string.Empty;
                    bool legacyPreflightOk = await Task.Run(() => ProtectedSubassemblyRuntime.TryLegacyInstallPreflight(runtimePkt, out legacyPreflightMessage));
                    if (!legacyPreflightOk) throw new InvalidOperationException(legacyPreflightMessage);
                }
                else if (securePkt && item.IsLegacyCivilPackage && CommercialClientPolicy.CurrentCivilYear == 2024)
                {
                    SetBusy(true, "Civil 3D 2024 XAML çalışma paketi hazırlanıyor...");
                }

                // Unprotected-mode items skip the shell build and go straight to the store
                // install.
                if (securePkt)
                {
                    await Task.Run(() => ProtectedSubassemblyShellPackage.BuildProtectedShell(runtimePkt, item.FeatureId, string.IsNullOrWhiteSpace(item.Title) ? "1E1 Korumalı Subassembly" : item.Title));
                    // BuildProtectedShell reports palette success through a static property that
                    // is read right after the call; a failure stops the install before the content
                    // store is written.
                    if (!ProtectedSubassemblyShellPackage.LastPaletteSucceeded)
                    {
                        throw new InvalidOperationException("1E1 Tool Palette kaydı hazırlanamadı. Tanılama günlüğünü kontrol edin.");
                    }
                }

                // The store receives the encrypted package together with the ticket, not the
                // decrypted runtime PKT.
                await Task.Run(() => ProtectedContentStore.Install(
                    encryptedPath,
                    ticket,
                    item.FeatureId,
                    item.Id,
                    item.Title,
                    item.Version,
                    ticket.FileName,
                    item.ContentRevision));
                // Recomputed at once so the grid, the buttons and NeedsProtectedUpdate see the new
                // revision; ClientRuntimeBlocked is not changed by this call.
                RefreshClientState(item);

                string runtimePrepareMessage = string.Empty;
                bool runtimePrepared = true;
                bool paletteGroupLiveApplied = true;
                bool paletteGroupChanged = false;
                string paletteGroupMessage = string.Empty;
                // A failed runtime preparation does not undo the install; it only adds a warning
                // to the result message and switches the icon.
                if (securePkt)
                {
                    runtimePrepared = await Task.Run(() =>
                    {
                        string message;
                        bool ok = ProtectedSubassemblyRuntime.TryPrepareFeatureNow(item.FeatureId, out message);
                        runtimePrepareMessage = message;
                        return ok;
                    });

                    paletteGroupLiveApplied = CommercialClientPolicy.TryEnsureCivilMetricPaletteIntegrationNow(out paletteGroupChanged, out paletteGroupMessage);
                    CommercialClientPolicy.QueueCivilMetricPaletteIntegration();
                }

                // Geçici runtime PKT sadece kurulum tamamlanana kadar kullanılır.
                try { if (System.IO.File.Exists(runtimePkt)) System.IO.File.Delete(runtimePkt); } catch { }
                // Clearing the path tells the finally block that this file has already been
                // handled.
                runtimePkt = null;
                try { if (System.IO.File.Exists(encryptedPath)) System.IO.File.Delete(encryptedPath); } catch { }
                encryptedPath = null;

                _progress.Value = 100;
                bool paletteHotReloaded = false;
                string paletteReloadMessage = string.Empty;
                // Only a single interactive install reloads the palette here; batch callers pass
                // false and reload once after their loop.
                if (securePkt && showSuccessMessage)
                {
                    SetBusy(true, "1E1 araç paleti canlı yenileniyor...");
                    await Task.Yield();
                    paletteHotReloaded = OneE1PaletteManager.TryReload(out paletteReloadMessage);
                    if (paletteHotReloaded && paletteGroupChanged)
                    {
                        CommercialClientPolicy.QueueToolPaletteWindowRefresh();
                    }
                }
                // The status line has three outcomes for secure-pkt items (reloaded, reload
                // pending, batch pending) and one plain message for other protected items.
                SetBusy(
                    false,
                    securePkt
                        ? (showSuccessMessage
                            ? (paletteHotReloaded ? "Kurulum tamamlandı. 1E1 paleti canlı yenilendi." : "Kurulum tamamlandı. Palette değişikliği yeniden açılışta kesinleşecek.")
                            : "Kurulum tamamlandı. 1E1 palette toplu yenilemesi bekleniyor.")
                        : "İçerik kuruldu.");
                string info = "İçerik başarıyla kuruldu.";
                if (securePkt)
                {
                    if (CommercialClientPolicy.CurrentCivilYear == 2024
                        && string.Equals(item.PackageKind, "current-pkt", StringComparison.OrdinalIgnoreCase))
                    {
                        info += "\r\nCivil 3D 2024 ortak güncel XAML paketini Matterhorn/2024 uyumlu runtime olarak dönüştürdü; DLL/ProxyDllTemplate.tpl gerekli değildir.";
                    }
                    else if (item.IsLegacyCivilPackage && CommercialClientPolicy.CurrentCivilYear == 2024)
                    {
                        info += "\r\nCivil 3D 2024 XAML uyumluluk geri dönüş yolu kullanıldı; ProxyDllTemplate.tpl gerekli değildir.";
                    }
                    else if (item.IsLegacyCivilPackage)
                    {
                        info += "\r\n2023 ve Öncesi legacy DLL paketi kullanıldı.";
                    }
                    else if (string.Equals(item.PackageKind, "current-pkt", StringComparison.OrdinalIgnoreCase))
                    {
                        info += "\r\nBu Civil sürümü için güncel paket kullanıldı.";
                    }
                }
                if (securePkt && showSuccessMessage)
                {
                    info += paletteHotReloaded
                        ? "\r\n\r\n1E1 araç paleti güncellendi."
                        : "\r\n\r\n1E1 araç paleti canlı yenilenemedi. Değişikliklerin görünmesi için Civil 3D'yi kapatıp yeniden açmak gerekebilir.";
                }
                // Added even when no message box will appear; in batch mode the text is built but
                // not shown.
                if (!runtimePrepared)
                {
                    info += "\r\n\r\nÇalışma ön kontrolü tamamlanamadı. Civil 3D'yi yeniden başlatın; sorun sürerse tanılama günlüğünü kontrol edin.";
                }
                if (showSuccessMessage)
                {
                    MessageBox.Show(info,
                        "zennorel.NET", MessageBoxButtons.OK,
                        runtimePrepared ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                }

                // Logging failures are ignored, so a successful install always returns true after
                // the final UI refresh.
                try
                {
                    LicenseV2.LicenseV2Client.DebugLog("SECURE CONTENT INSTALLED | item=" + (item.Id ?? string.Empty)
                        + " | feature=" + item.FeatureId
                        + " | revision=" + (item.ContentRevision ?? string.Empty)
                        + " | civilYear=" + CommercialClientPolicy.CurrentCivilYear.ToString(CultureInfo.InvariantCulture)
                        + " | packageKind=" + (item.PackageKind ?? string.Empty)
                        + " | runtimePrepared=" + runtimePrepared.ToString()
                        + " | paletteGroupLiveApplied=" + paletteGroupLiveApplied.ToString()
                        + " | paletteGroupChanged=" + paletteGroupChanged.ToString()
                        + " | paletteGroupMessage=" + (paletteGroupMessage ?? string.Empty)
                        + " | paletteHotReloaded=" + paletteHotReloaded.ToString()
                    );
                }
                catch { }
                UpdateSelection();
                UpdateUpdateAllButton();
                UpdateBulkInstallButtons();
                _grid.Invalidate();
                return true;
            }
            catch (Exception ex)
            {
                SetBusy(false, "İndirme başarısız: " + ex.Message);
                MessageBox.Show(ex.Message, "İndirme başarısız", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            finally
            {
                // Geçici runtime PKT hiçbir durumda diskte kalmasın.
                try { if (!string.IsNullOrWhiteSpace(runtimePkt) && System.IO.File.Exists(runtimePkt)) System.IO.File.Delete(runtimePkt); } catch { }
                try { if (!string.IsNullOrWhiteSpace(encryptedPath) && System.IO.File.Exists(encryptedPath)) System.IO.File.Delete(encryptedPath); } catch { }
            }
        }

        /// <summary>
        /// Central switch for the busy state. It stores the flag, re-enables actions only when
        /// neither a single action nor a batch is running, sets the status text and cursor, and
        /// recomputes both bulk button groups, so callers must not re-enable controls themselves.
        /// </summary>
        private void SetBusy(bool busy, string message)
        {
            _isBusy = busy;
            // Batches call SetBusy between items; allowActions stays false because _bulkUpdating
            // is still set, so the controls remain locked until the batch's finally block.
            bool allowActions = !busy && !_bulkUpdating;
            _refreshButton.Enabled = allowActions;
            var selected = SelectedItem;
            var selectedLocked = selected != null && selected.IsLocked;
            var selectedCurrentProtected = selected != null && !selectedLocked && IsProtectedItemCurrent(selected);
            // Disabled for locked items and for protected items that are already current, matching
            // the "Güncel" state from UpdateSelection.
            _downloadButton.Enabled = allowActions && selected != null && !selectedLocked && !selectedCurrentProtected;
            _folderButton.Enabled = allowActions && selected != null && !selected.IsProtected && !selected.IsLocked;
            _search.Enabled = allowActions;
            _category.Enabled = allowActions;
            _status.Text = message ?? string.Empty;
            // The wait cursor also stays during a batch, even between the per-item SetBusy(false)
            // calls.
            Cursor = busy || _bulkUpdating ? Cursors.WaitCursor : Cursors.Default;
            UpdateUpdateAllButton();
            UpdateBulkInstallButtons();
        }

        /// <summary>
        /// Resolves the plain-download folder under the user profile's Downloads directory, falling
        /// back to the Personal folder when the profile path is blank; the folder itself is created
        /// by the callers.
        /// </summary>
        private static string GetDownloadFolder()
        {
            var folder = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (string.IsNullOrWhiteSpace(folder))
                folder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            return System.IO.Path.Combine(folder, "Downloads", "zennorel.NET");
        }

        /// <summary>
        /// Replaces every character that Windows does not allow in file names with "_"; for example
        /// "a:b?.dwg" becomes "a_b_.dwg", and a blank name becomes "download.bin".
        /// </summary>
        private static string MakeSafeFileName(string name)
        {
            string safe = string.IsNullOrWhiteSpace(name) ? "download.bin" : name.Trim();
            foreach (char ch in System.IO.Path.GetInvalidFileNameChars())
                safe = safe.Replace(ch, '_');
            return safe;
        }

        /// <summary>
        /// Creates the folder before opening it so Explorer always receives an existing path.
        /// </summary>
        private static void OpenDownloadFolder()
        {
            string folder = GetDownloadFolder();
            System.IO.Directory.CreateDirectory(folder);
            try
            {
                // The path is wrapped in quotes so folders with spaces reach Explorer as a single
                // argument.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = "\"" + folder + "\"",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Klasör açılamadı: " + ex.Message);
            }
        }
    }
}
