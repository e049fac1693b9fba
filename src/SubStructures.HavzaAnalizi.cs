/*
 * Keeps at most one modeless HavzaAnaliziForm: a click reruns OpenTopographicAnalysis on the open
 * form or creates a new one, and FormClosed clears the field so the next click starts fresh.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using System;
using System.Windows.Forms;

namespace _valmeTia
{
    public partial class SubStructures : Form
    {
        private void button9_Click(object sender, EventArgs e)
        {
            if (_havzaAnaliziForm != null && !_havzaAnaliziForm.IsDisposed)
            {
                _havzaAnaliziForm.OpenTopographicAnalysis();
                _havzaAnaliziForm.Show();
                _havzaAnaliziForm.BringToFront();
                _havzaAnaliziForm.Activate();
                return;
            }

            _havzaAnaliziForm = new HavzaAnaliziForm();
            _havzaAnaliziForm.OpenTopographicAnalysis();
            _havzaAnaliziForm.FormClosed += (s, args) =>
            {
                _havzaAnaliziForm = null;
            };

            Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(_havzaAnaliziForm);
        }
    }
}
