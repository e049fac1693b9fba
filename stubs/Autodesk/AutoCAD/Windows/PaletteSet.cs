// Stand-in for AutoCAD's PaletteSet: a dockable tool window. Here it is a modeless form that holds the added
// controls (one tab each when there are several); Visible shows or hides it and StateChanged reports it.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Autodesk.AutoCAD.Windows
{
    public enum StateEventIndex { Show = 0, Hide = 1, ThemeChange = 3, ShowOnStartup = 4 }

    public class PaletteSetStateEventArgs : EventArgs
    {
        public PaletteSetStateEventArgs(StateEventIndex state) { NewState = state; }
        public StateEventIndex NewState { get; }
    }

    public delegate void PaletteSetStateEventHandler(object sender, PaletteSetStateEventArgs e);

    public class PaletteSet
    {
        private readonly Form _window;
        private readonly TabControl _tabs = new TabControl { Dock = DockStyle.Fill };
        private bool _visible;

        public PaletteSet(string name) : this(name, Guid.Empty) { }
        /// <summary>
        /// toolId is ignored here, unlike AutoCAD, which uses it to save and restore the palette
        /// set's size, position and docking between sessions.
        /// </summary>
        public PaletteSet(string name, Guid toolId)
        {
            Name = name;
            _window = new Form { Text = name, Size = new Size(900, 600), ShowInTaskbar = false };
            _window.FormClosing += (s, e) =>
            {
                if (e.CloseReason != CloseReason.UserClosing) return;
                e.Cancel = true;
                Visible = false;
            };
        }

        public string Name { get; set; }
        public Size Size { get => _window.Size; set => _window.Size = value; }
        public Size MinimumSize { get => _window.MinimumSize; set => _window.MinimumSize = value; }
        public int Count => _tabs.TabCount > 0 ? _tabs.TabCount : _window.Controls.Count;
        public event PaletteSetStateEventHandler StateChanged;

        public void Add(string name, Control control)
        {
            control.Dock = DockStyle.Fill;
            if (_window.Controls.Count == 0) { control.Name = string.IsNullOrEmpty(control.Name) ? name : control.Name; _window.Controls.Add(control); return; }
            if (!_window.Controls.Contains(_tabs))
            {
                Control first = _window.Controls[0];
                _window.Controls.Clear();
                var page0 = new TabPage(first.Name); page0.Controls.Add(first); _tabs.TabPages.Add(page0);
                _window.Controls.Add(_tabs);
            }
            var page = new TabPage(name); page.Controls.Add(control); _tabs.TabPages.Add(page);
        }

        public bool Visible
        {
            get => _visible;
            set
            {
                if (_visible == value) return;
                _visible = value;
                if (value) StandIn.FormDriver.ShowModeless(_window); else _window.Hide();
                StateChanged?.Invoke(this, new PaletteSetStateEventArgs(value ? StateEventIndex.Show : StateEventIndex.Hide));
            }
        }
    }
}
