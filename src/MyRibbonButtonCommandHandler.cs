using System;
using System.Windows.Input;

namespace _valmeTia
{
    /// <summary>A ribbon button's click: its CommandParameter is typed at the active drawing's command line.</summary>
    public class MyRibbonButtonCommandHandler : ICommand
    {
        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            var button = parameter as Autodesk.Windows.RibbonButton;
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (button == null || doc == null) return;
            doc.SendStringToExecute((string)button.CommandParameter, true, false, true);
        }
    }
}
