// The stand-in host's hand on the plug-in's forms: a person would click and type; here input lines do it.
// While a modal dialog or message box runs, each input line is one action on it; a modeless form takes the same
// actions from the command line. Actions: controls | click NAME | click GRID ROW COL | dblclick NAME | set NAME TEXT (a property grid:
// set NAME PROPERTY TEXT) | check NAME | uncheck NAME | select NAME INDEX | cell NAME ROW COL TEXT | rows GRID | wait MS | close | a message box's button text (OK, Yes, No, Cancel ...).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace StandIn
{
    public static class FormDriver
    {
        private static Timer _timer;
        private static bool _busy;
        private static int _closingTicks;
        private static readonly HashSet<Form> Announced = new HashSet<Form>();
        private static readonly Dictionary<Form, DateTime> FirstSeen = new Dictionary<Form, DateTime>();

        /// <summary>Starts the timer that drives modal loops (created on the host's UI thread).</summary>
        public static void Ensure()
        {
            if (_timer != null) return;
            _timer = new Timer { Interval = 40 };
            _timer.Tick += OnTick;
            _timer.Start();
        }

        public static DialogResult ShowModal(Form form) { Ensure(); return form.ShowDialog(); }

        public static void ShowModeless(Form form)
        {
            Ensure();
            form.Show();
            Application.DoEvents();
            Announce(form);
        }

        private static Form Top()
        {
            Form top = null;
            foreach (Form f in Application.OpenForms) if (f.Visible && !f.IsDisposed) top = f;
            return top;
        }

        private static void OnTick(object sender, EventArgs e)
        {
            if (_busy) return;
            var top = Top();
            if (top == null || !top.Modal) return;
            // A dialog whose result is set is closing: the next line waits (up to a second) for the form that follows it.
            if (top.DialogResult != DialogResult.None && ++_closingTicks < 25) return;
            _closingTicks = 0;
            // A dialog gets a moment to finish opening (a file dialog fills its lists and name box) before the first action.
            DateTime seen;
            if (!FirstSeen.TryGetValue(top, out seen)) { FirstSeen[top] = DateTime.UtcNow; return; }
            if ((DateTime.UtcNow - seen).TotalMilliseconds < 250) return;
            _busy = true;
            try
            {
                Announce(top);
                string line = Host.ReadInput("[" + top.Text + "]>");
                if (line == null) { top.DialogResult = DialogResult.Cancel; top.Close(); _busy = false; return; }
                if (line.Trim().Length == 0) { _busy = false; return; }
                // The action runs after this tick returns, so a dialog that it opens gets ticks (the next lines) too.
                top.BeginInvoke(new Action(() =>
                {
                    _busy = false;
                    try { if (!Act(top, line.Trim())) Host.Print("\n[form] unknown action: " + line); }
                    catch (Exception ex) { Host.Print("\n[form] " + ex.GetBaseException().Message); }
                }));
            }
            catch (Exception ex) { Host.Print("\n[form] " + ex.GetBaseException().Message); _busy = false; }
        }

        private static void Announce(Form f)
        {
            if (!Announced.Add(f)) return;
            Host.Print("\n[form] " + f.GetType().Name + " \"" + f.Text + "\"");
            if (IsMessageBox(f)) Host.Print(" " + MessageText(f) + " " + string.Join("/", AllControls(f).OfType<Button>().Select(b => b.Text)));
        }

        private static bool IsMessageBox(Form f) => f.GetType().Name.IndexOf("MessageBox", StringComparison.OrdinalIgnoreCase) >= 0;

        private static string MessageText(Form f)
        {
            foreach (var fi in f.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic))
                if (fi.FieldType == typeof(string) && fi.Name.IndexOf("text", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    var v = fi.GetValue(f) as string;
                    if (!string.IsNullOrEmpty(v) && v != f.Text) return v;
                }
            return "";
        }

        /// <summary>A command-line action on the top modeless form.</summary>
        public static bool TryAct(string line)
        {
            var top = Top();
            if (top == null) return false;
            string verb = line.Split(' ')[0].ToLowerInvariant();
            if (!new[] { "controls", "click", "dblclick", "set", "check", "uncheck", "select", "cell", "close", "rows", "wait" }.Contains(verb)) return false;
            bool done = Act(top, line);
            Application.DoEvents();
            return done;
        }

        public static IEnumerable<Control> AllControls(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (var d in AllControls(c)) yield return d;
            }
        }

        /// <summary>A control's address: its Name, else its type and index among the form's controls of that type (DataGridView#0).</summary>
        private static string Key(Form f, Control c)
            => !string.IsNullOrEmpty(c.Name) ? c.Name : c.GetType().Name + "#" + AllControls(f).Where(x => x.GetType() == c.GetType()).ToList().IndexOf(c);

        private static object Find(Form f, string name)
        {
            var controls = AllControls(f).ToList();
            var byKey = controls.FirstOrDefault(c => string.IsNullOrEmpty(c.Name) && string.Equals(Key(f, c), name, StringComparison.OrdinalIgnoreCase));
            if (byKey != null) return byKey;
            object hit = controls.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
            if (hit != null) return hit;
            // Tool strips, and the shortcut menus attached to controls.
            foreach (var ts in controls.OfType<ToolStrip>().Concat(controls.Select(c => c.ContextMenuStrip).Where(m => m != null)))
                foreach (var item in Items(ts.Items))
                    if (string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase) || string.Equals(Clean(item.Text), name, StringComparison.OrdinalIgnoreCase)) return item;
            return controls.FirstOrDefault(c => (c is ButtonBase || c is TabPage || c is Label) && string.Equals(Clean(c.Text), name, StringComparison.OrdinalIgnoreCase));
        }

        private static IEnumerable<ToolStripItem> Items(ToolStripItemCollection items)
        {
            foreach (ToolStripItem i in items)
            {
                yield return i;
                if (i is ToolStripDropDownItem dd) foreach (var c in Items(dd.DropDownItems)) yield return c;
            }
        }

        private static string Clean(string s) => (s ?? "").Replace("&", "").Trim();

        private static bool Act(Form f, string line)
        {
            var parts = line.Split(new[] { ' ' }, 3);
            string verb = parts[0].ToLowerInvariant();
            string name = parts.Length > 1 ? parts[1] : null;
            // click, check and uncheck name their target with the rest of the line (a button's text may hold spaces).
            if ((verb == "click" || verb == "check" || verb == "uncheck") && parts.Length > 1) name = line.Substring(parts[0].Length + 1).Trim();
            string rest = parts.Length > 2 ? parts[2] : "";
            if (IsMessageBox(f) && parts.Length == 1)
            {
                var b = AllControls(f).OfType<Button>().FirstOrDefault(x => string.Equals(Clean(x.Text), line, StringComparison.OrdinalIgnoreCase));
                if (b != null) { b.PerformClick(); return true; }
            }
            switch (verb)
            {
                case "controls":
                    foreach (var c in AllControls(f))
                        Host.Print("\n  " + Key(f, c) + " : " + c.GetType().Name + (string.IsNullOrEmpty(c.Text) ? "" : " \"" + c.Text + "\"") + (c.Enabled ? "" : " (disabled)"));
                    foreach (var ts in AllControls(f).OfType<ToolStrip>())
                        foreach (var item in Items(ts.Items))
                            Host.Print("\n  " + (string.IsNullOrEmpty(item.Name) ? Clean(item.Text) : item.Name) + " : " + item.GetType().Name + " \"" + item.Text + "\"");
                    return true;
                case "wait":
                    // Lets background work finish: the form's messages (progress, await continuations) are pumped for N ms.
                    var until = DateTime.UtcNow.AddMilliseconds(int.Parse(name ?? "0", CultureInfo.InvariantCulture));
                    while (DateTime.UtcNow < until) { Application.DoEvents(); System.Threading.Thread.Sleep(10); }
                    return true;
                case "close":
                    f.Close();
                    return true;
            }
            var target = name == null ? null : Find(f, name);
            // A button is also found by its whole text, spaces and all (click Save As).
            if (target == null && verb == "click" && rest.Length > 0) target = Find(f, name + " " + rest);
            if (target == null && verb == "click" && rest.Length > 0 && Find(f, parts[1]) is DataGridView cellGrid) target = cellGrid;
            if (target == null) return false;
            // As a person would: bring the tab pages that hold the control to the front first.
            for (var c = target as Control; c != null; c = c.Parent)
                if (c is TabPage page && page.Parent is TabControl tabs) tabs.SelectedTab = page;
            switch (verb)
            {
                case "click":
                    if (target is DataGridView gv && rest.Length > 0)
                    {
                        // click GRID ROW COL: a click on a cell (its button, link or check box), as a user's.
                        var rc = rest.Split(' ');
                        var hit = gv.Rows[int.Parse(rc[0], CultureInfo.InvariantCulture)].Cells[int.TryParse(rc[1], out var k) ? k : gv.Columns[rc[1]].Index];
                        gv.CurrentCell = hit;
                        foreach (var m in new[] { "OnCellClick", "OnCellContentClick" })
                            typeof(DataGridView).GetMethod(m, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(gv, new object[] { new DataGridViewCellEventArgs(hit.ColumnIndex, hit.RowIndex) });
                    }
                    else if (target is Button btn) btn.PerformClick();
                    else if (target is ToolStripItem tsi) tsi.PerformClick();
                    else if (target is TabPage tp) ((TabControl)tp.Parent).SelectedTab = tp;
                    else if (target is RadioButton rb) rb.Checked = true;
                    else if (target is CheckBox cb) cb.Checked = !cb.Checked;
                    else ((Control)target).GetType().GetMethod("OnClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(target, new object[] { EventArgs.Empty });
                    return true;
                case "dblclick":
                    var control = (Control)target;
                    foreach (var m in new[] { "OnDoubleClick", "OnMouseDoubleClick" })
                    {
                        var mi = typeof(Control).GetMethod(m, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                        mi.Invoke(control, new object[] { m == "OnDoubleClick" ? EventArgs.Empty : new MouseEventArgs(MouseButtons.Left, 2, 0, 0, 0) });
                    }
                    return true;
                case "set":
                    if (target is NumericUpDown nud) nud.Value = decimal.Parse(rest, CultureInfo.InvariantCulture);
                    else if (target is DateTimePicker dtp) dtp.Value = DateTime.Parse(rest, CultureInfo.InvariantCulture);
                    else if (target is ToolStripItem ti) ti.Text = rest;
                    else if (target is PropertyGrid pg)
                    {
                        // set GRID PROPERTY TEXT: as a user types into the property's row, the text goes through the property's converter, then the grid reports the change.
                        var pv = rest.Split(new[] { ' ' }, 2);
                        var pd = System.ComponentModel.TypeDescriptor.GetProperties(pg.SelectedObject)[pv[0]];
                        object old = pd.GetValue(pg.SelectedObject);
                        pd.SetValue(pg.SelectedObject, pd.Converter.ConvertFromString(null, CultureInfo.InvariantCulture, pv.Length > 1 ? pv[1] : ""));
                        pg.Refresh();
                        typeof(PropertyGrid).GetMethod("OnPropertyValueChanged", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                            .Invoke(pg, new object[] { new PropertyValueChangedEventArgs(pg.SelectedGridItem, old) });
                    }
                    else ((Control)target).Text = rest;
                    return true;
                case "check":
                case "uncheck":
                    bool on = verb == "check";
                    if (target is CheckBox c1) c1.Checked = on;
                    else if (target is RadioButton r1) r1.Checked = on;
                    else if (target is ToolStripMenuItem m1) m1.Checked = on;
                    return true;
                case "select":
                    int index = int.Parse(rest, CultureInfo.InvariantCulture);
                    if (target is ListControl lc) lc.SelectedIndex = index;
                    else if (target is TabControl tc) tc.SelectedIndex = index;
                    else if (target is DataGridView dg) { dg.ClearSelection(); dg.Rows[index].Selected = true; dg.CurrentCell = dg.Rows[index].Cells.Cast<DataGridViewCell>().First(x => x.Visible); }
                    else if (target is ListView lv) { lv.SelectedIndices.Clear(); lv.Items[index].Selected = true; }
                    else if (target is ToolStripComboBox tcb) tcb.SelectedIndex = index;
                    return true;
                case "rows":
                    var view = (DataGridView)target;
                    Host.Print("\n  | " + string.Join(" | ", view.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).Select(c => c.HeaderText)));
                    foreach (DataGridViewRow r in view.Rows)
                        if (!r.IsNewRow) Host.Print("\n  | " + string.Join(" | ", r.Cells.Cast<DataGridViewCell>().Where(c => c.OwningColumn.Visible).Select(c => Convert.ToString(c.FormattedValue, CultureInfo.InvariantCulture))));
                    return true;
                case "cell":
                    var grid = (DataGridView)target;
                    var a = rest.Split(new[] { ' ' }, 3);
                    int row = int.Parse(a[0], CultureInfo.InvariantCulture);
                    int col = int.TryParse(a[1], out var ci) ? ci : grid.Columns[a[1]].Index;
                    while (grid.AllowUserToAddRows && row >= grid.Rows.Count - 1 && grid.DataSource == null) grid.Rows.Add();
                    // A bound grid gets new items from its list, as typing into its new row does.
                    // (Mono's grid mishandles a list growing under its new row: that row is hidden meanwhile.)
                    if (grid.DataSource is System.ComponentModel.IBindingList list && list.AllowNew && row >= list.Count)
                    {
                        bool newRow = grid.AllowUserToAddRows;
                        grid.AllowUserToAddRows = false;
                        while (row >= list.Count) list.AddNew();
                        grid.AllowUserToAddRows = newRow;
                    }
                    // As a user types: the text becomes the cell's value type, then the edit ends (CellEndEdit).
                    var cell = grid.Rows[row].Cells[col];
                    var bound = grid.Rows[row].DataBoundItem == null || string.IsNullOrEmpty(grid.Columns[col].DataPropertyName) ? null
                        : System.ComponentModel.TypeDescriptor.GetProperties(grid.Rows[row].DataBoundItem)[grid.Columns[col].DataPropertyName];
                    var raw = bound != null ? bound.PropertyType : cell.ValueType ?? typeof(string);
                    var type = Nullable.GetUnderlyingType(raw) ?? raw;
                    object value = a.Length > 2 ? (object)a[2] : null;
                    if (value != null && type != typeof(string) && type != typeof(object))
                        value = type.IsEnum ? Enum.Parse(type, a[2], true) : Convert.ChangeType(a[2], type, CultureInfo.InvariantCulture);
                    try { grid.CurrentCell = cell; } catch (InvalidOperationException) { }
                    cell.Value = value;
                    typeof(DataGridView).GetMethod("OnCellEndEdit", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                        .Invoke(grid, new object[] { new DataGridViewCellEventArgs(col, row) });
                    return true;
            }
            return false;
        }
    }
}
