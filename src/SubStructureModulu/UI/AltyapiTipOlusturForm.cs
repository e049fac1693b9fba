/*
 * A Windows Forms dialog, run inside AutoCAD, turns a Circle or Polyline picked in the drawing
 * into a pipe type or a manhole type through CircleToPipeBlock. Each tab has a pick button whose
 * handler stores the picked ObjectId in a field and shows what was read, plus a create button that
 * checks that field and the text inputs before calling CircleToPipeBlock. So a pick must come
 * before a create. A successful create stores the returned name in CreatedBlockName and closes
 * with DialogResult.OK, while any failure is shown in a message box and leaves the form open for
 * another try.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace _valmeTia.SubStructureModulu.UI
{
    public sealed class AltyapiTipOlusturForm : Form
    {
        /// <summary>
        /// Stays null until a create call returns and is set just before the form closes with OK,
        /// so callers should read it only when DialogResult is OK.
        /// </summary>
        public string CreatedBlockName { get; private set; }

        /// <summary>
        /// ObjectId.Null means nothing has been picked yet, and the matching create handler refuses
        /// to run while it is null. Only SelectGeometry changes these fields, passed by ref, and
        /// only after the entity was read successfully.
        /// </summary>
        private ObjectId _pipeSourceId = ObjectId.Null;
        private ObjectId _manholeSourceId = ObjectId.Null;

        private readonly TabControl _tabs = new TabControl();
        private readonly Label _pipeStatus = StatusLabel();
        private readonly Label _manholeStatus = StatusLabel();

        /// <summary>
        /// Whole millimetres from 1 to 100000, starting at 200; with 0 decimals the helper gives an
        /// increment of 1.
        /// </summary>
        private readonly NumericUpDown _pipeDiameter = Number(200m, 1m, 100000m, 0);
        private readonly TextBox _pipeMaterial = new TextBox { Text = "PVC" };
        private readonly TextBox _pipeType = new TextBox { Text = "P" };
        private readonly TextBox _manholeName = new TextBox();

        public AltyapiTipOlusturForm()
        {
            Text = "Altyapı Tip Oluştur - Boru / Baca";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(820, 560);
            MinimumSize = new Size(760, 520);
            AutoScaleMode = AutoScaleMode.Dpi;
            // AutoScroll keeps the fixed-height rows reachable when the window is scaled up by DPI
            // or resized down to MinimumSize.
            AutoScroll = true;
            BuildUi();
        }

        private void BuildUi()
        {
            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(12),
                ColumnCount = 1,
                RowCount = 3
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Header and footer rows have fixed heights (72 and 56), and the tab area in the
            // middle takes all remaining height.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));

            Label header = new Label
            {
                Dock = DockStyle.Fill,
                AutoSize = false,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Text = "Önce BORU veya BACA sekmesini seçin. Geometri seçimleri bu pencerenin içindeki butonlardan yapılır.\r\nBu güvenli sürüm mevcut çalışan block/solid üretim mantığını değiştirmez; çok parçalı baca assembly üretimi şimdilik production solid akışına bağlı değildir."
            };
            root.Controls.Add(header, 0, 0);

            _tabs.Dock = DockStyle.Fill;
            _tabs.TabPages.Add(BuildPipeTab());
            _tabs.TabPages.Add(BuildManholeTab());
            root.Controls.Add(_tabs, 0, 1);

            // RightToLeft flow puts the single cancel button at the right edge of the footer.
            FlowLayoutPanel footer = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Padding = new Padding(0, 8, 0, 0)
            };
            Button cancel = new Button { Text = "İPTAL", Width = 120, Height = 38 };
            cancel.Click += delegate
            {
                // DialogResult is set explicitly so that a caller showing the form modally gets
                // Cancel whichever way it was opened.
                DialogResult = DialogResult.Cancel;
                Close();
            };
            footer.Controls.Add(cancel);
            root.Controls.Add(footer, 0, 2);

            Controls.Add(root);
        }

        private TabPage BuildPipeTab()
        {
            TabPage page = new TabPage("BORU TİPİ");
            TableLayoutPanel grid = CreateGrid(6);

            grid.Controls.Add(CellLabel("Boru kesit geometrisi"), 0, 0);
            grid.Controls.Add(_pipeStatus, 1, 0);
            Button pick = SelectButton("ÇEMBER / POLYLINE SEÇ");
            // The pipe pick passes true, so a successful read also overwrites the diameter box
            // with the measured size.
            pick.Click += delegate { SelectGeometry(ref _pipeSourceId, _pipeStatus, "Boru tipi için Circle veya kapalı Polyline seçin", true); };
            grid.Controls.Add(pick, 2, 0);

            grid.Controls.Add(CellLabel("Boru çapı (mm)"), 0, 1);
            _pipeDiameter.Dock = DockStyle.Left;
            grid.Controls.Add(_pipeDiameter, 1, 1);

            grid.Controls.Add(CellLabel("Materyal"), 0, 2);
            _pipeMaterial.Dock = DockStyle.Fill;
            grid.Controls.Add(_pipeMaterial, 1, 2);

            grid.Controls.Add(CellLabel("Tip / sınıf"), 0, 3);
            _pipeType.Dock = DockStyle.Fill;
            grid.Controls.Add(_pipeType, 1, 3);

            Label info = new Label
            {
                Dock = DockStyle.Fill,
                AutoSize = false,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Text = "Boru blocku mevcut çalışan CircleToPipeBlock geometrisiyle oluşturulur. Ana formdaki PIPE_TYPES_TABLE taraması aynı şekilde devam eder."
            };
            grid.Controls.Add(info, 0, 4);
            grid.SetColumnSpan(info, 3);

            // Left anchor keeps the fixed-width button at its own size instead of stretching
            // across the percent column.
            Button create = new Button { Text = "BORU TİPİNİ OLUŞTUR", Width = 260, Height = 42, Anchor = AnchorStyles.Left };
            create.Click += CreatePipe;
            grid.Controls.Add(create, 1, 5);

            page.Controls.Add(grid);
            return page;
        }

        private TabPage BuildManholeTab()
        {
            TabPage page = new TabPage("BACA TİPİ");
            TableLayoutPanel grid = CreateGrid(5);

            grid.Controls.Add(CellLabel("Baca tipi adı"), 0, 0);
            _manholeName.Dock = DockStyle.Fill;
            grid.Controls.Add(_manholeName, 1, 0);
            grid.SetColumnSpan(_manholeName, 2);

            grid.Controls.Add(CellLabel("Baca ana kesiti"), 0, 1);
            grid.Controls.Add(_manholeStatus, 1, 1);
            Button pick = SelectButton("ANA KESİTİ SEÇ");
            // The manhole pick passes false, so it never touches the pipe diameter box.
            pick.Click += delegate { SelectGeometry(ref _manholeSourceId, _manholeStatus, "Baca ana kesiti için Circle veya kapalı Polyline seçin", false); };
            grid.Controls.Add(pick, 2, 1);

            Label info = new Label
            {
                Dock = DockStyle.Fill,
                AutoSize = false,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Text = "Bu ana kesit, solid üretiminin çalıştığı mevcut baca block geometrisini oluşturur. Alt Parça / Gövde / Kapak assembly motoru mevcut solid üretiminden izole tutulmaktadır."
            };
            grid.Controls.Add(info, 0, 2);
            grid.SetColumnSpan(info, 3);

            Button create = new Button { Text = "BACA TİPİNİ OLUŞTUR", Width = 260, Height = 42, Anchor = AnchorStyles.Left };
            create.Click += CreateManhole;
            grid.Controls.Add(create, 1, 3);

            Label note = new Label
            {
                Dock = DockStyle.Fill,
                AutoSize = false,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Text = "Not: Bu aşamada amaç yeni kullanıcı akışını geri getirirken çalışan baca solidlerini korumaktır. Çok parçalı baca assembly önizlemesi ayrı deneysel motorda geliştirilecektir."
            };
            grid.Controls.Add(note, 0, 4);
            grid.SetColumnSpan(note, 3);

            page.Controls.Add(grid);
            return page;
        }

        private static TableLayoutPanel CreateGrid(int rows)
        {
            TableLayoutPanel grid = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                Padding = new Padding(14),
                ColumnCount = 3,
                RowCount = rows
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 210));
            // Every row is 54 px except the last, which is 62 px for the taller create or note
            // row; for rows = 6 that gives five rows of 54 and one of 62.
            for (int i = 0; i < rows; i++) grid.RowStyles.Add(new RowStyle(SizeType.Absolute, i == rows - 1 ? 62 : 54));
            return grid;
        }

        /// <summary>
        /// Lets the user pick an entity in the drawing while the form is open and updates one
        /// source field and its status label. A cancelled prompt, a failed read or an exception
        /// leaves target unchanged, so any earlier pick still counts.
        /// </summary>
        private void SelectGeometry(ref ObjectId target, Label status, string prompt, bool updateDiameter)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            EditorUserInteraction interaction = null;
            try
            {
                // A modal form cannot be hidden while the editor takes input, so
                // StartUserInteraction hands focus to the editor instead; a modeless form is
                // simply hidden. The finally block undoes whichever branch ran.
                if (Modal) interaction = doc.Editor.StartUserInteraction(this);
                else Hide();
                PromptEntityOptions options = new PromptEntityOptions("\n" + prompt + ": ");
                options.SetRejectMessage("\nCircle veya kapalı Polyline seçmelisiniz.");
                // With exactMatch true only these exact classes pass, so Polyline2d, Polyline3d
                // and derived types are rejected by the prompt. Whether the polyline is closed is
                // left to TryReadSourceInfo.
                options.AddAllowedClass(typeof(Circle), true);
                options.AddAllowedClass(typeof(Polyline), true);
                PromptEntityResult result = doc.Editor.GetEntity(options);
                // Escape or an empty pick returns here, and the finally block still restores the
                // form.
                if (result.Status != PromptStatus.OK) return;

                CircleToPipeBlock.SourceGeometryInfo info;
                string error;
                if (!CircleToPipeBlock.TryReadSourceInfo(result.ObjectId, out info, out error))
                {
                    MessageBox.Show(error, "Tip Oluştur", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // The field is assigned only after TryReadSourceInfo succeeds, so an unreadable
                // entity is never kept as the source.
                target = result.ObjectId;
                // The "0.#" format keeps at most one decimal, so a measured 199.63 shows as
                // "~199.6 mm".
                status.Text = info.EntityType + " | Layer: " + (info.LayerName ?? string.Empty) + " | ~" + info.ApproximateDiameterMm.ToString("0.#") + " mm";
                if (updateDiameter && info.ApproximateDiameterMm > 0)
                {
                    // Rounds and then clamps to the box range, because assigning Value outside
                    // Minimum and Maximum throws. For example 199.6 becomes 200, and 0.4 rounds to
                    // 0 and is raised to 1.
                    decimal v = (decimal)Math.Round(info.ApproximateDiameterMm);
                    if (v < _pipeDiameter.Minimum) v = _pipeDiameter.Minimum;
                    if (v > _pipeDiameter.Maximum) v = _pipeDiameter.Maximum;
                    _pipeDiameter.Value = v;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Tip Oluştur", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Disposing the interaction returns control to the modal form; otherwise the
                // hidden modeless form is shown again. Both paths then bring the form to the
                // front.
                if (interaction != null) interaction.Dispose();
                else Show();
                BringToFront();
                Activate();
            }
        }

        private void CreatePipe(object sender, EventArgs e)
        {
            // Checks run before any drawing work, and each failed check only warns and returns,
            // leaving the form open.
            if (_pipeSourceId.IsNull)
            {
                MessageBox.Show(this, "Önce boru kesit geometrisini seçin.", "Boru Tipi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (string.IsNullOrWhiteSpace(_pipeMaterial.Text) || string.IsNullOrWhiteSpace(_pipeType.Text))
            {
                MessageBox.Show(this, "Materyal ve tip alanları boş olamaz.", "Boru Tipi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                // The box has no decimals, so Convert.ToInt32 receives a whole number. If
                // CreatePipeType throws, the assignment does not happen and CreatedBlockName keeps
                // its previous value.
                CreatedBlockName = CircleToPipeBlock.CreatePipeType(_pipeSourceId, Convert.ToInt32(_pipeDiameter.Value), _pipeMaterial.Text.Trim(), _pipeType.Text.Trim());
                MessageBox.Show(this, "Boru tipi oluşturuldu:\n" + CreatedBlockName, "Tip Oluştur", MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Boru Tipi Oluşturulamadı", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void CreateManhole(object sender, EventArgs e)
        {
            if (_manholeSourceId.IsNull)
            {
                MessageBox.Show(this, "Önce baca ana kesit geometrisini seçin.", "Baca Tipi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (string.IsNullOrWhiteSpace(_manholeName.Text))
            {
                MessageBox.Show(this, "Baca tipi adını girin.", "Baca Tipi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                // Works like CreatePipe but takes only the trimmed name, with no diameter,
                // material or type.
                CreatedBlockName = CircleToPipeBlock.CreateManholeType(_manholeSourceId, _manholeName.Text.Trim());
                MessageBox.Show(this, "Baca tipi oluşturuldu:\n" + CreatedBlockName, "Tip Oluştur", MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Baca Tipi Oluşturulamadı", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private static Button SelectButton(string text)
        {
            // Fills its 210 px column so both pick buttons share the same width; compatible text
            // rendering is switched on for the button caption.
            return new Button
            {
                Text = text,
                Height = 40,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                UseCompatibleTextRendering = true
            };
        }

        private static Label StatusLabel()
        {
            // Shows the placeholder text until a pick succeeds; AutoEllipsis cuts off long entity
            // and layer text at the label edge instead of wrapping.
            return new Label
            {
                Text = "Seçilmedi",
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true,
                Padding = new Padding(4, 0, 4, 0)
            };
        }

        private static Label CellLabel(string text)
        {
            return new Label
            {
                Text = text,
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(4, 0, 4, 0)
            };
        }

        private static NumericUpDown Number(decimal value, decimal min, decimal max, int decimals)
        {
            NumericUpDown n = new NumericUpDown();
            n.Minimum = min;
            n.Maximum = max;
            n.DecimalPlaces = decimals;
            // Fractional steps of 0.01 are used only from 3 decimals upward; any smaller count,
            // including the 0 used here, steps by 1.
            n.Increment = decimals >= 3 ? 0.01m : 1m;
            n.Width = 125;
            // Value is assigned after Minimum and Maximum, because the default range of 0 to 100
            // would reject a start value such as 200.
            n.Value = value;
            return n;
        }
    }
}
