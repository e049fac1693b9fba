using System;
using System.Windows.Forms;

namespace _valmeTia
{
    /// <summary>
    /// AutoCAD ana penceresini tutan HWND sarmalayıcısı.
    /// WinForms form'unu AutoCAD'e "sahip" olarak bağlar.
    /// </summary>
    internal sealed class WallModelessWindowOwner : IWin32Window
    {
        public IntPtr Handle
        {
            get
            {
                // Any failure reading the AutoCAD main window yields IntPtr.Zero, so a form shown
                // with this owner ends up with no owner instead of throwing.
                try
                {
                    return Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle;
                }
                catch
                {
                    return IntPtr.Zero;
                }
            }
        }
    }
}
