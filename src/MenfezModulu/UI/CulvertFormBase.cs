/*
 * Provides a base dialog form for the culvert module and static helpers that build a consistent
 * layout. The helpers make a scrolling single-column page, auto-sizing group boxes, three-column
 * label/editor/action grids filled row by row through AddField, and wrapping button bars. Derived
 * forms inherit DPI scaling, manual placement and a shared tooltip. Each time the form is shown,
 * it is resized and, when needed, recentered so it fits the working area of its current screen.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace _valmeTia.MenfezModulu.UI
{
    public class CulvertFormBase : Form
    {
        /// <summary>
        /// Single tooltip instance that derived forms can attach hints to their controls with.
        /// </summary>
        protected readonly ToolTip Tips = new ToolTip();

        protected CulvertFormBase()
        {
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, 162);
            // Manual placement means Windows does not position the form; OnShown corrects the
            // location through EnsureVisibleOnScreen.
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            ShowIcon = false;
            // Lets the form receive key presses before the focused control does.
            KeyPreview = true;
            FormBorderStyle = FormBorderStyle.Sizable;
            SizeGripStyle = SizeGripStyle.Show;
            MaximizeBox = true;
            MinimizeBox = true;
            // Default minimum; EnsureVisibleOnScreen replaces it with a value fitted to the screen
            // once the form is shown.
            MinimumSize = new Size(760, 520);
            AutoScroll = false;
        }

        /// <summary>
        /// Builds the outer page: one full-width column whose rows are appended as controls are
        /// added, scrolling when the content is taller than the form.
        /// </summary>
        public static TableLayoutPanel CreatePageLayout()
        {
            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                AutoSize = false,
                ColumnCount = 1,
                RowCount = 0,
                Padding = new Padding(14),
                GrowStyle = TableLayoutPanelGrowStyle.AddRows
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            return layout;
        }

        public static GroupBox CreateGroup(string title)
        {
            return new GroupBox
            {
                Text = title,
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(12),
                Margin = new Padding(3, 6, 3, 10)
            };
        }

        /// <summary>
        /// Builds a three-column grid: a fixed label column of labelWidth pixels, an editor column
        /// taking the remaining width, and an auto-sized column for an optional action control. It
        /// starts with no rows; AddField appends them.
        /// </summary>
        public static TableLayoutPanel CreateFieldGrid(int labelWidth = 190)
        {
            TableLayoutPanel grid = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 3,
                RowCount = 0,
                GrowStyle = TableLayoutPanelGrowStyle.AddRows,
                Padding = new Padding(2),
                Margin = new Padding(0)
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, labelWidth));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            return grid;
        }

        public static void AddField(TableLayoutPanel grid, string labelText, Control editor, Control action = null)
        {
            if (grid == null) throw new ArgumentNullException("grid");
            if (editor == null) throw new ArgumentNullException("editor");

            // Post-increment takes the current count as this field's row index and reserves the
            // next, so successive calls fill rows 0, 1, 2 in order.
            int row = grid.RowCount++;
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // Label wrap width comes from the first column when that column is absolute: the
            // default 190 gives 178, and anything at or below 92 falls back to 80. Grids without
            // an absolute first column use 180.
            int labelWidth = 180;
            if (grid.ColumnStyles.Count > 0 && grid.ColumnStyles[0].SizeType == SizeType.Absolute)
                labelWidth = Math.Max(80, (int)grid.ColumnStyles[0].Width - 12);

            // A fixed maximum width with a zero maximum height makes long labels wrap onto more
            // lines instead of widening the column.
            Label label = new Label
            {
                Text = labelText,
                AutoSize = true,
                MaximumSize = new Size(labelWidth, 0),
                Anchor = AnchorStyles.Left,
                Margin = new Padding(3, 8, 8, 8),
                TextAlign = ContentAlignment.MiddleLeft,
                UseMnemonic = false
            };

            editor.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            editor.Margin = new Padding(3, 4, 6, 4);
            // Only editors with no minimum width get one: 120 pixels wide and at least 24 high,
            // keeping their existing minimum height if that is larger.
            if (editor.MinimumSize.Width == 0) editor.MinimumSize = new Size(120, Math.Max(24, editor.MinimumSize.Height));

            grid.Controls.Add(label, 0, row);
            grid.Controls.Add(editor, 1, row);
            if (action != null)
            {
                action.AutoSize = true;
                // Only buttons get AutoSizeMode here; other action controls get AutoSize alone.
                if (action is Button) ((Button)action).AutoSizeMode = AutoSizeMode.GrowAndShrink;
                action.Margin = new Padding(3, 4, 3, 4);
                action.Anchor = AnchorStyles.Left;
                grid.Controls.Add(action, 2, row);
            }
        }

        /// <summary>
        /// Buttons grow with their text but never shrink below minWidth by 34 pixels.
        /// </summary>
        public static Button MakeButton(string text, int minWidth = 110)
        {
            return new Button
            {
                Text = text,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = new Size(minWidth, 34),
                Padding = new Padding(8, 2, 8, 2),
                Margin = new Padding(4),
                UseVisualStyleBackColor = true
            };
        }

        /// <summary>
        /// Flow panel that wraps buttons onto new lines when the form is too narrow to hold them in
        /// one row.
        /// </summary>
        public static FlowLayoutPanel MakeButtonBar(FlowDirection direction = FlowDirection.LeftToRight)
        {
            return new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true,
                FlowDirection = direction,
                Padding = new Padding(2),
                Margin = new Padding(0)
            };
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Runs after the form is shown, so Screen.FromControl sees the form's real location.
            EnsureVisibleOnScreen();
            BringToFront();
            Activate();
        }

        internal void EnsureVisibleOnScreen()
        {
            Screen screen = Screen.FromControl(this);
            Rectangle area = screen.WorkingArea;
            // The minimum size is fitted to the working area, never below 640 by 460 nor above 760
            // by 520. On a 1920 by 1040 area this gives 760 by 520.
            int minWidth = Math.Min(760, Math.Max(640, area.Width - 20));
            int minHeight = Math.Min(520, Math.Max(460, area.Height - 20));
            MinimumSize = new Size(minWidth, minHeight);

            // The current size is clamped between the minimum and 94% of the working area. On the
            // same 1920 by 1040 area the upper bound is 1804 by 977, so a 2000 by 1200 form
            // becomes 1804 by 977.
            int maxWidth = Math.Max(minWidth, (int)(area.Width * 0.94));
            int maxHeight = Math.Max(minHeight, (int)(area.Height * 0.94));
            int width = Math.Min(Math.Max(Width, minWidth), maxWidth);
            int height = Math.Min(Math.Max(Height, minHeight), maxHeight);
            Size = new Size(width, height);

            // The centered position is applied only when the form's current bounds are not wholly
            // inside the working area, so a position already on screen is kept.
            int left = area.Left + Math.Max(0, (area.Width - width) / 2);
            int top = area.Top + Math.Max(0, (area.Height - height) / 2);
            if (!area.Contains(new Rectangle(Location, Size))) Location = new Point(left, top);
        }
    }
}
