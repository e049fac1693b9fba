/*
 * Registers a PRODUCELOFTS command that opens a ProduceLoftFromDataGridView form as a modeless
 * dialog.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;

namespace _valmeTia
{
    public class ProduceLoftCommands
    {
        [CommandMethod("PRODUCELOFTS")]
        public void ProduceLofts()
        {
            ProduceLoftFromDataGridView produceLoftFromDataGridView = new ProduceLoftFromDataGridView();
            Application.ShowModelessDialog(produceLoftFromDataGridView);
        }
    }
}
