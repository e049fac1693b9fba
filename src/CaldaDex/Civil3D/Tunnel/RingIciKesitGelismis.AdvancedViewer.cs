/*
 * Builds and runs the advanced section viewer window nested in RingIciKesitGelismis. The
 * constructor stores the shared Session, builds the controls, then fills the section list. BuildUi
 * creates a header, a footer of action buttons, and a split view. The left side lists sections and
 * the right side holds a tool panel, a summary, an info strip, a drawing canvas and a point grid.
 * Numeric inputs start from m.Settings or from fixed defaults, and buttons only forward to
 * analysis and apply methods of the class. The owner-drawn list colours each section by its
 * warning and staging state, and a new selection refreshes the rest of the view.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Civil3DApps =
Autodesk.Civil.ApplicationServices;
using Civil3DData =
Autodesk.Civil.DatabaseServices;


namespace CaldaDex.Civil3D.Tunnel
{
public sealed partial class RingIciKesitGelismis
{
    sealed partial class AdvancedViewer : Form
    {
        /// <summary>
        /// Order matters here: m must be set before BuildUi, which reads m.AlignmentName,
        /// m.ProfileName and m.Settings, and BuildUi must run before FillList, which fills the list
        /// box that BuildUi creates.
        /// </summary>
        public AdvancedViewer(Session session)
        {
            m = session;
            BuildUi();
            FillList(null);
        }

        /// <summary>
        /// Creates a NumericUpDown on parent and returns it. The start value is clamped into
        /// [minimum, maximum] because NumericUpDown throws when Value is outside its range. Minimum
        /// and Maximum are assigned before Value in the initializer for the same reason, since the
        /// control's default maximum is 100. Example: a stored GroupRange of 0 shows as 0.00001,
        /// and 1500 in a field capped at 1000 shows as 1000. The clamped value is not written back
        /// to the setting.
        /// </summary>
        NumericUpDown Number(double value, double minimum,
            double maximum, int decimals,
            double increment, int x, int y, int width,
            Control parent)
        {
            var n = new NumericUpDown
            {
                Left = x, Top = y, Width = width,
                DecimalPlaces = decimals,
                Minimum = (decimal)minimum,
                Maximum = (decimal)maximum,
                Increment = (decimal)increment,
                Value = (decimal)Math.Max(
                    minimum, Math.Min(maximum, value)),
                ThousandsSeparator = false
            };

            parent.Controls.Add(n);
            return n;
        }

        /// <summary>
        /// Adds a 21-pixel-high, left-middle aligned label to parent and returns it, so callers can
        /// resize it afterwards as the status label is.
        /// </summary>
        static Label L(string text, int x, int y,
            int width, Control parent)
        {
            var l = new Label
            {
                Text = text,
                Left = x,
                Top = y,
                Width = width,
                Height = 21,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.FromArgb(56, 75, 96)
            };

            parent.Controls.Add(l);
            return l;
        }

        /// <summary>
        /// Adds a flat, 32-pixel-high button with bold white text on the given colour; callers set
        /// its anchor and Click handler.
        /// </summary>
        Button B(string text, int x, int y, int width,
            Control parent, Color color)
        {
            var b = new Button
            {
                Text = text,
                Left = x,
                Top = y,
                Width = width,
                Height = 32,
                FlatStyle = FlatStyle.Flat,
                BackColor = color,
                ForeColor = Color.White,
                Cursor = Cursors.Hand,
                Font = new Font("Segoe UI", 9F,
                    FontStyle.Bold)
            };

            parent.Controls.Add(b);
            return b;
        }

        void BuildUi()
        {
            Text = "zennorel.NET | AKILLI KESIT 2026.11.07 | SIRALI-V3 | TUM KESIT ELE + EKK";
            Width = 1570;
            Height = 980;
            MinimumSize = new Size(1240, 780);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 9F);
            BackColor = Color.FromArgb(239, 243, 248);

            // Header band docked to the top, showing a title and the alignment and profile names
            // from the session.
            var header = new Panel
            {
                Dock = DockStyle.Top,
                Height = 66,
                BackColor = Color.FromArgb(34, 64, 94)
            };
            Controls.Add(header);

            header.Controls.Add(new Label
            {
                Text = "RİNG İÇİ AKILLI KESİT GÖRÜNTÜLEYİCİ",
                Left = 18,
                Top = 6,
                Width = 1050,
                Height = 31,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 14F,
                    FontStyle.Bold)
            });

            header.Controls.Add(new Label
            {
                Text = m.AlignmentName + "  |  " + m.ProfileName +
                    "  |  KM: Alignment istasyonu  |  " +
                    "Kaynak noktalar korunur",
                Left = 20,
                Top = 38,
                Width = 1350,
                Height = 22,
                ForeColor = Color.FromArgb(200, 218, 235)
            });

            // Footer band docked to the bottom, holding the status text and the five right-aligned
            // action buttons.
            var footer = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 54,
                BackColor = Color.FromArgb(226, 233, 241)
            };

            Controls.Add(footer);

            // Kept in the status field and given 44 pixels of height so two lines fit inside the
            // 54-pixel footer.
            status = L("Henüz DWG değiştirilmedi. Çemberler ve türetilen noktalar önizlemedir.",
                14, 7, 940, footer);
            status.Height = 44;

            // Math.Max(2, ...) keeps each button at x ≥ 2 if the footer is still narrower than the
            // offset when it is built; the Resize handler below sets the real positions.
            var preview = B(
                "CSV Raporu",
                Math.Max(2, footer.Width - 847),
                10, 118, footer,
                Color.FromArgb(85, 99, 117));
            preview.Anchor = AnchorStyles.Top |
                AnchorStyles.Right;

            var radialSave = B(
                "RADYAL COGO KAYDET",
                Math.Max(2, footer.Width - 717),
                10, 190, footer,
                Color.FromArgb(74, 95, 158));
            radialSave.Anchor = AnchorStyles.Top |
                AnchorStyles.Right;

            var jalonSave = B(
                "JALON KOTUNU KAYDET",
                Math.Max(2, footer.Width - 515),
                10, 198, footer,
                Color.FromArgb(30, 130, 110));
            jalonSave.Anchor = AnchorStyles.Top |
                AnchorStyles.Right;

            var save = B(
                "DWG'YE UYGULA",
                Math.Max(2, footer.Width - 305),
                10, 168, footer,
                Color.FromArgb(24, 123, 89));
            save.Anchor = AnchorStyles.Top |
                AnchorStyles.Right;

            var cancel = B(
                "Kapat",
                Math.Max(2, footer.Width - 113),
                10, 90, footer,
                Color.FromArgb(116, 125, 139));
            cancel.Anchor = AnchorStyles.Top |
                AnchorStyles.Right;

            // Each button keeps a fixed offset from the footer's right edge. Example: a footer
            // width of 1554 puts the CSV button at 707, the COGO button at 837, the jalon button
            // at 1039, the apply button at 1249 and Close at 1441. The status label then gets
            // max(160, 699) = 699 pixels.
            footer.Resize += (s, e) =>
            {
                preview.Left = footer.Width - 847;
                radialSave.Left = footer.Width - 717;
                jalonSave.Left = footer.Width - 515;
                save.Left = footer.Width - 305;
                cancel.Left = footer.Width - 113;
                status.Width = Math.Max(160,
                    footer.Width - 855);
            };

            preview.Click += (s, e) => ExportCsv();
            radialSave.Click += (s, e) => ApplyRadialOnly();
            jalonSave.Click += (s, e) => ApplyJalonOnly();
            save.Click += (s, e) => Apply();
            cancel.Click += (s, e) => Close();

            // Fills the space between header and footer; Panel1 holds the section list and Panel2
            // holds the tools, canvas and grid.
            var split = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Vertical,
                BackColor = Color.FromArgb(221, 229, 236),
                SplitterWidth = 6
            };

            Controls.Add(split);
            // Brought to the front so it is docked after the header and footer and takes only the
            // area left between them.
            split.BringToFront();

            // The minimum sizes and splitter distance are set once the form is shown, so they
            // apply against the container's real width. Example: a split width of 1554 gives
            // min(336, 829) = 336. The form's minimum width of 1240 keeps split.Width − 725 above
            // Panel1MinSize.
            Shown += delegate
            {
                split.Panel1MinSize = 255;
                split.Panel2MinSize = 720;
                split.SplitterDistance = Math.Min(336,
                    split.Width - 725);
            };

            var left = split.Panel1;
            left.BackColor = Color.FromArgb(250, 251, 253);

            // Three rows: a 38-pixel title, the section list taking all remaining height, and a
            // 75-pixel colour legend.
            var leftLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3
            };

            leftLayout.RowStyles.Add(
                new RowStyle(SizeType.Absolute, 38));
            leftLayout.RowStyles.Add(
                new RowStyle(SizeType.Percent, 100));
            leftLayout.RowStyles.Add(
                new RowStyle(SizeType.Absolute, 75));

            left.Controls.Add(leftLayout);

            var sectionTitle = new Label
            {
                Text = "KESİT LİSTESİ (renkli tespit)",
                Dock = DockStyle.Fill,
                Height = 38,
                Padding = new Padding(8, 9, 0, 0),
                Font = new Font("Segoe UI", 10F,
                    FontStyle.Bold)
            };

            leftLayout.Controls.Add(sectionTitle, 0, 0);

            var helpLabel = new Label
            {
                Text = "Kırmızı: KM yayılımı + çift okuma uyarısı\n" +
                       "Turuncu: sadece bir uyarı  |  " +
                       "Mavi: eleme\n" +
                       "Yeşil: belirgin uyarı yok",
                Dock = DockStyle.Bottom,
                Height = 75,
                Padding = new Padding(8, 7, 0, 0),
                ForeColor = Color.FromArgb(62, 78, 96)
            };

            leftLayout.Controls.Add(helpLabel, 0, 2);

            // Owner-drawn with a fixed 31-pixel row so DrawListItem can paint each row's colour.
            // IntegralHeight is off so the list fills its docked row exactly instead of snapping
            // to whole items.
            list = new ListBox
            {
                Dock = DockStyle.Fill,
                DrawMode = DrawMode.OwnerDrawFixed,
                ItemHeight = 31,
                IntegralHeight = false,
                Font = new Font("Consolas", 9.5F)
            };

            leftLayout.Controls.Add(list, 0, 1);
            list.DrawItem += DrawListItem;
            // Any change of selected section refreshes the whole right-hand view.
            list.SelectedIndexChanged += delegate
            {
                RefreshUi();
            };

            var right = split.Panel2;
            right.BackColor = Color.White;

            // Five rows: 309 tool panel, 100 summary, a percent row for the canvas, 27 info strip,
            // 230 point grid. The fixed rows take 666 pixels and the canvas gets whatever height
            // remains.
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 5
            };

            layout.RowStyles.Add(
                new RowStyle(SizeType.Absolute, 309));
            layout.RowStyles.Add(
                new RowStyle(SizeType.Absolute, 100));
            layout.RowStyles.Add(
                new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(
                new RowStyle(SizeType.Absolute, 27));
            layout.RowStyles.Add(
                new RowStyle(SizeType.Absolute, 230));

            right.Controls.Add(layout);

            // AutoScroll matters because the tool rows reach past x = 1380 (the sequential button
            // spans 1140–1384, the order label 1220–1580), so a narrower window scrolls instead of
            // clipping.
            var controls = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(237, 243, 248),
                AutoScroll = true
            };

            layout.Controls.Add(controls, 0, 0);

            // First tool row: grouping range, suspicious KM span and pair tolerance, each seeded
            // from m.Settings. Regrouping and refreshing warnings are separate buttons.
            L("Grup aralığı (m)", 8, 5, 110, controls);
            clusterSize = Number(
                m.Settings.GroupRange,
                0.00001, 1000, 5, 0.01,
                120, 4, 110, controls);

            var regroup = B(
                "Yeniden Grupla",
                240, 2, 125, controls,
                Color.FromArgb(63, 104, 151));
            regroup.Click += delegate
            {
                ChangeGroups();
            };

            L("Şüpheli KM yayılımı (m)", 380, 5, 164, controls);
            spanLimit = Number(
                m.Settings.SuspiciousSpan,
                0.00001, 1000, 3, 0.01,
                551, 4, 112, controls);

            L("Çift (m)", 675, 5, 55, controls);
            pairLimit = Number(
                m.Settings.PairTolerance,
                0.00001, 5, 3, 0.01,
                733, 4, 98, controls);

            var updateWarn = B(
                "Tespitleri Yenile",
                842, 2, 145, controls,
                Color.FromArgb(111, 83, 152));
            updateWarn.Click += delegate
            {
                UpdateWarnings();
            };

            L("Ayrım için min. KM boşluğu (m)",
                8, 43, 204, controls);
            // Unlike the settings-backed fields, gapLimit starts at a fixed 0.001, so each new
            // viewer resets it; splitAt, cutStep and mergeKmCap do the same.
            gapLimit = Number(0.001,
                0.00001, 100, 5, 0.001,
                213, 43, 105, controls);

            var splitGap = B(
                "En büyük boşlukta ayır",
                330, 40, 176, controls,
                Color.FromArgb(151, 97, 49));
            splitGap.Click += delegate
            {
                SplitAtLargestGap();
            };

            // The two pair-split buttons share x = 994 on stacked rows; the bool argument chooses
            // the selected section only (false) or every section (true).
            var splitPair = B(
                "Seçili çifti otomatik ayır",
                994, 2, 234, controls,
                Color.FromArgb(172, 82, 61));
            splitPair.Click += delegate
            {
                AutoSplitPairedSections(false);
            };

            var splitPairs = B(
                "Tüm çiftleri otomatik ayır",
                994, 40, 234, controls,
                Color.FromArgb(137, 69, 120));
            splitPairs.Click += delegate
            {
                AutoSplitPairedSections(true);
            };

            L("Kesim KM", 515, 43, 80, controls);
            // Accepts a station from 0 to 10,000,000 with six decimals, starting at 0.
            splitAt = Number(0, 0, 10000000,
                6, 0.001, 596, 43, 152,
                controls);

            var splitKm = B(
                "Belirtilen KM'de ayır",
                758, 40, 201, controls,
                Color.FromArgb(155, 98, 53));
            splitKm.Click += delegate
            {
                SplitAtEnteredKm();
            };

            L("Radyal tol. (m)", 8, 85, 115,
                controls);
            // Third row: radial tolerance seeded from m.Settings, plus buttons to eliminate
            // out-of-tolerance points, recalculate the circle, or re-include points.
            radialTol = Number(
                m.Settings.RadialTolerance,
                0.0001, 10, 4, 0.005,
                123, 83, 95, controls);

            var eliminate = B(
                "Tol. Dışını Ele",
                229, 82, 153, controls,
                Color.FromArgb(175, 88, 49));

            var recalc = B(
                "Çemberi Güncelle / Türet",
                392, 82, 222, controls,
                Color.FromArgb(24, 130, 106));

            var include = B(
                "Seçilenleri Geri Al",
                624, 82, 180, controls,
                Color.FromArgb(93, 111, 135));

            eliminate.Click += delegate
            {
                EliminateOutliers();
            };

            recalc.Click += delegate
            {
                RecalculateSection();
            };

            // Re-including and the grid's "Seçiliyi Ele" button both call SetSelected, with true
            // and false respectively, so one method handles both directions for the selected grid
            // rows.
            include.Click += delegate
            {
                SetSelected(true);
            };

            var eliminateAll = B(
                "TÜM KESİTLERE UYGULA (ELE + EKK)",
                816, 82, 306, controls,
                Color.FromArgb(49, 111, 160));
            eliminateAll.Click += delegate
            {
                EliminateAndRefitAll();
            };

            L("Kesim Hattı ΔZ (m)", 8, 126, 150,
                controls);
            // Cut line offset, limited to −100…100 with three decimals and seeded from
            // m.Settings.CutAboveAxis.
            cutDelta = Number(
                m.Settings.CutAboveAxis,
                -100, 100, 3, 0.01,
                161, 125, 110, controls);

            var cutMinus = B(
                "−",
                279, 122, 37, controls,
                Color.FromArgb(155, 91, 73));

            var cutPlus = B(
                "+",
                321, 122, 37, controls,
                Color.FromArgb(43, 125, 91));

            L("Adım", 365, 126, 37, controls);
            cutStep = Number(
                0.01,
                0.001, 5, 3, 0.01,
                403, 125, 70, controls);

            var applyCut = B(
                "Kesim kotunu uygula",
                480, 122, 161, controls,
                Color.FromArgb(101, 80, 155));

            // Every change of the offset is written to m.Settings at once and redrawn. The
            // applyCut handler below repeats the same two steps, re-applying the current value.
            cutDelta.ValueChanged += delegate
            {
                m.Settings.CutAboveAxis =
                    (double)cutDelta.Value;
                RefreshUi();
            };

            // The minus and plus buttons pass cutStep's decimal value with its sign, so no
            // conversion is needed before MoveCutBy.
            cutMinus.Click += delegate
            {
                MoveCutBy(-cutStep.Value);
            };

            cutPlus.Click += delegate
            {
                MoveCutBy(cutStep.Value);
            };

            applyCut.Click += delegate
            {
                m.Settings.CutAboveAxis =
                    (double)cutDelta.Value;
                RefreshUi();
            };

            // Both checkboxes start checked to match the canvas's initial ShowDerived and
            // ShowLabels. Their handlers are attached only after the canvas exists, near the end
            // of BuildUi.
            showProjections = new CheckBox
            {
                Text = "Elenenlerin çember izdüşümü",
                Left = 654,
                Top = 129,
                Width = 213,
                Checked = true,
                AutoSize = false
            };

            showLabels = new CheckBox
            {
                Text = "COGO numaraları",
                Left = 872,
                Top = 129,
                Width = 149,
                Checked = true,
                AutoSize = false
            };

            L("Taşma (m)", 1021, 126, 76,
                controls);
            sampleOverhang = Number(
                m.Settings.SampleLineOverhang,
                0.01, 100, 2, 0.25,
                1100, 125, 85, controls);

            // Only this input and the cut offset push their value into m.Settings as soon as it
            // changes; this one does not trigger a refresh.
            sampleOverhang.ValueChanged +=
                delegate
            {
                m.Settings.SampleLineOverhang =
                    (double)sampleOverhang.Value;
            };

            controls.Controls.Add(showProjections);
            controls.Controls.Add(showLabels);

            L(
                "Birleştirme azami KM farkı (m)",
                8, 170, 255, controls);
            // Merge cap starts at a fixed 0.02 m. The two merge buttons call MergeClosePairs with
            // false for the selected section and true for all.
            mergeKmCap = Number(
                0.02,
                0.00001, 100, 5, 0.005,
                263, 169, 105, controls);

            var mergeSelected = B(
                "Seçili kesitte çiftleri ortala",
                379, 166, 234, controls,
                Color.FromArgb(112, 80, 159));

            var mergeAll = B(
                "Tüm kesitlerde çiftleri ortala",
                622, 166, 245, controls,
                Color.FromArgb(83, 90, 150));

            var mergeUndo = B(
                "Ortalamayı geri al",
                877, 166, 168, controls,
                Color.FromArgb(100, 110, 127));

            mergeSelected.Click += delegate
            {
                MergeClosePairs(false);
            };

            mergeAll.Click += delegate
            {
                MergeClosePairs(true);
            };

            mergeUndo.Click += delegate
            {
                UndoAverages();
            };

            L("Jalon boyu (m)", 8, 214, 112,
                controls);
            // Jalon length and tolerance are seeded from m.Settings. Searching, staging and
            // undoing the jalon preview are three separate buttons.
            jalonLength = Number(
                m.Settings.JalonLength,
                0.01, 20, 3, 0.05,
                119, 213, 92, controls);

            L("Tolerans (m)", 222, 214, 98,
                controls);
            jalonTolerance = Number(
                m.Settings.JalonTolerance,
                0.0001, 1, 4, 0.005,
                322, 213, 94, controls);

            var findJalon = B(
                "Tüm kesitlerde jalon ara",
                431, 210, 198, controls,
                Color.FromArgb(168, 116, 30));

            var stageJalon = B(
                "1 - Jalon Kotunu Düzelt / EKK",
                641, 210, 228, controls,
                Color.FromArgb(30, 130, 110));

            var undoJalon = B(
                "Jalon Önizlemesini Geri Al",
                881, 210, 244, controls,
                Color.FromArgb(111, 111, 137));

            findJalon.Click += delegate
            {
                FindJalonAll();
            };

            stageJalon.Click += delegate
            {
                StageJalonAll();
            };

            undoJalon.Click += delegate
            {
                UndoJalonAll();
            };

            // One button that runs the jalon and radial corrections in sequence, matching the
            // order stated in the label on the radial row.
            var runSequential = B(
                "1→2 SIRALI DUZELT",
                1140, 210, 244, controls,
                Color.FromArgb(56, 96, 145));

            runSequential.Click += delegate
            {
                RunSequentialCorrection();
            };

            L(
                "Radyal tolerans: iç/dış ayrı renk",
                8, 260, 237, controls);

            // Radial row: search, stage small corrections, or undo the radial preview across all
            // sections.
            var findRadial = B(
                "Tüm Kesitlerde Radyal Ara",
                249, 257, 212, controls,
                Color.FromArgb(152, 92, 57));

            var stageRadial = B(
                "2 - Küçük Radyal Düzelt",
                472, 257, 193, controls,
                Color.FromArgb(43, 119, 151));

            var undoRadial = B(
                "Radyal Önizlemeyi Geri Al",
                676, 257, 248, controls,
                Color.FromArgb(108, 99, 131));

            findRadial.Click += delegate
            {
                FindRadialAll();
            };

            stageRadial.Click += delegate
            {
                StageRadialAll();
            };

            undoRadial.Click += delegate
            {
                UndoRadialAll();
            };

            L("Azami kucuk sapma (m)",
                937, 260, 175, controls);
            // Largest radial correction allowed, seeded from m.Settings.RadialMaxCorrection and
            // limited to 0.001–2 m.
            radialMax = Number(
                m.Settings.RadialMaxCorrection,
                0.001, 2, 3, 0.01,
                1114, 256, 94, controls);

            L(
                "Sirasi: 1 Jalon -> YENI EKK -> 2 Kucuk radyal",
                1220, 260, 360, controls);

            var summaryPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 100,
                BackColor = Color.White
            };

            layout.Controls.Add(summaryPanel, 0, 1);

            // The summary and info labels are kept in fields so other members of the class can
            // rewrite them. Info uses AutoEllipsis so long text is cut with an ellipsis in its
            // 27-pixel strip.
            summary = new Label
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(12, 8, 8, 3),
                Font = new Font("Segoe UI", 10F,
                    FontStyle.Regular),
                ForeColor = Color.FromArgb(41, 62, 80)
            };

            summaryPanel.Controls.Add(summary);

            info = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 27,
                BackColor = Color.FromArgb(246, 239, 226),
                ForeColor = Color.FromArgb(132, 78, 36),
                Padding = new Padding(12, 5, 0, 0),
                AutoEllipsis = true
            };

            layout.Controls.Add(info, 0, 3);

            var gridPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 230
            };

            layout.Controls.Add(gridPanel, 0, 4);

            // Read-only grid with multi-row full-row selection, so Ctrl-clicking several points
            // gives SetSelected a set of rows to act on.
            table = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                ReadOnly = true,
                MultiSelect = true,
                SelectionMode =
                    DataGridViewSelectionMode.FullRowSelect,
                RowHeadersVisible = false,
                AutoSizeColumnsMode =
                    DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = Color.White
            };

            gridPanel.Controls.Add(table);

            var gridHead = new Panel
            {
                Dock = DockStyle.Top,
                Height = 31,
                BackColor =
                    Color.FromArgb(227, 234, 240)
            };

            gridPanel.Controls.Add(gridHead);
            gridHead.BringToFront();

            L("NOKTA DETAYLARI   |"
                + "   Ctrl+seçim: çoklu nokta seç   | "
                + "  Noktalar yalnızca analizden elenir, "
                + "kaynak COGO korunur",
                9, 5, 1100, gridHead);

            var disableSelected = B(
                "Seçiliyi Ele",
                800, 1, 130, gridHead,
                Color.FromArgb(171, 85, 66));
            disableSelected.Anchor =
                AnchorStyles.Top | AnchorStyles.Right;
            disableSelected.BringToFront();

            // Keeps the button 139 pixels from the header's right edge; a grid header 900 wide
            // puts it at x = 761.
            gridHead.Resize += delegate
            {
                disableSelected.Left =
                    gridHead.Width - 139;
            };

            disableSelected.Click += delegate
            {
                SetSelected(false);
            };

            // Created last and placed in the percent-height row. ShowDerived and ShowLabels start
            // true to agree with the two checkboxes.
            canvas = new SectionCanvas
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                ShowDerived = true,
                ShowLabels = true
            };

            layout.Controls.Add(canvas, 0, 2);

            // Each toggle copies its state to the canvas and calls Invalidate so the canvas
            // repaints with the new flag.
            showProjections.CheckedChanged +=
                delegate
            {
                canvas.ShowDerived =
                    showProjections.Checked;
                canvas.Invalidate();
            };

            showLabels.CheckedChanged +=
                delegate
            {
                canvas.ShowLabels =
                    showLabels.Checked;
                canvas.Invalidate();
            };
        }

        /// <summary>
        /// Paints one section row. The first matching case sets the colour: both warnings give red,
        /// one warning orange, any excluded point blue, staged jalon points green, jalon candidates
        /// yellow, and otherwise green. A section with a warning and excluded points therefore
        /// shows the warning colour.
        /// </summary>
        void DrawListItem(object sender,
            DrawItemEventArgs e)
        {
            // DrawItem can be raised with an index outside the items, such as −1 for an empty
            // list, so such calls draw nothing.
            if (e.Index < 0 || e.Index >= list.Items.Count)
                return;

            // Items that are not RingSection are skipped without drawing, which leaves their row blank
            // rather than throwing.
            var item = list.Items[e.Index] as RingSection;
            if (item == null)
                return;

            Color background;

            if (item.SpreadWarning && item.PairsWarning)
                background = Color.FromArgb(
                    248, 204, 207);
            else if (item.SpreadWarning ||
                item.PairsWarning)
                background = Color.FromArgb(
                    255, 232, 193);
            else if (item.Points.Any(
                delegate(RingPoint point)
                {
                    return !point.Included;
                }))
                background = Color.FromArgb(
                    207, 228, 248);
            else if (item.JalonStagedCount > 0)
                background = Color.FromArgb(
                    207, 242, 216);
            else if (item.JalonCandidates > 0)
                background = Color.FromArgb(
                    255, 247, 193);
            else
                background = Color.FromArgb(
                    217, 242, 224);

            // A selected row ignores its status colour and uses a fixed blue background with white
            // text.
            var selected =
                (e.State & DrawItemState.Selected) ==
                DrawItemState.Selected;

            // Brushes are created per draw and disposed by using, so repeated repaints do not hold
            // GDI handles.
            using (var backgroundBrush =
                new SolidBrush(
                    selected
                        ? Color.FromArgb(66, 103, 149)
                        : background))
            {
                e.Graphics.FillRectangle(
                    backgroundBrush,
                    e.Bounds);
            }

            using (var textBrush =
                new SolidBrush(
                    selected
                        ? Color.White
                        : Color.FromArgb(35, 53, 71)))
            {
                e.Graphics.DrawString(
                    item.Heading,
                    list.Font,
                    textBrush,
                    e.Bounds.Left + 6,
                    e.Bounds.Top + 6);
            }

            // Draws the focus cue when the row has keyboard focus.
            e.DrawFocusRectangle();
        }

        /// <summary>
        /// Rebuilds the list from m.Sections and reselects a row by treating prefer.Number as a
        /// one-based position. Example: prefer.Number 5 with 3 items selects index min(2, 4) = 2; a
        /// null prefer or a Number of 0 selects index 0.
        /// </summary>
        void FillList(RingSection prefer)
        {
            var oldNumber = prefer == null
                ? -1
                : prefer.Number;

            // BeginUpdate/EndUpdate suppresses repaints while every item is cleared and re-added.
            list.BeginUpdate();
            list.Items.Clear();

            foreach (var item in m.Sections)
                list.Items.Add(item);

            list.EndUpdate();

            // After Clear the selection is −1, so this assignment raises SelectedIndexChanged,
            // which already refreshes the view.
            if (list.Items.Count > 0)
                list.SelectedIndex = Math.Max(
                    0,
                    Math.Min(
                        list.Items.Count - 1,
                        oldNumber > 0
                            ? oldNumber - 1
                            : 0));

            // Called explicitly so the view also refreshes when the list is empty and no selection
            // event fires.
            RefreshUi();
        }
    }
}
}
