// Stand-in for AutoCAD's file-open dialog: the host asks for the file name on its input (empty or Esc = cancel).
using System;
using System.Windows.Forms;

namespace Autodesk.AutoCAD.Windows
{
    public class OpenFileDialog
    {
        [Flags]
        public enum OpenFileDialogFlags { None = 0, DefaultIsFolder = 8, ForceDefaultFolder = 16, NoUrls = 256, AllowMultiple = 1024 }

        private readonly string _title;

        public OpenFileDialog(string title, string defaultName, string extension, string dialogName, OpenFileDialogFlags flags)
        {
            _title = title;
            Filename = defaultName ?? string.Empty;
        }

        public string Filename { get; private set; }

        public DialogResult ShowDialog()
        {
            string line = StandIn.Host.ReadInput((_title ?? "Open") + " (file):");
            if (string.IsNullOrWhiteSpace(line) || line.Trim() == "*cancel*") return DialogResult.Cancel;
            Filename = line.Trim();
            return DialogResult.OK;
        }
    }
}
