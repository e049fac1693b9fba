/*
 * Opens a full color dialog and returns the chosen RGB as a Color, also storing it as "R,G,B" text
 * in renkDialogResultTXT. On cancel the text becomes null, but the returned color is still the
 * dialog's current one, meaning the last pick or its default.
 */
using System.Windows.Forms;
using System.Drawing;
namespace _valmeTia
{
    class ColorPicker
    {
        private ColorDialog RenkDialog = new ColorDialog();

        public string renkDialogResultTXT = "";
        public Color PickColor()
        {
             RenkDialog.AllowFullOpen = true;
            RenkDialog.ShowHelp = true;
            if (RenkDialog.ShowDialog()==DialogResult.OK)
            {
                renkDialogResultTXT = RenkDialog.Color.R.ToString() + "," + RenkDialog.Color.G.ToString() + "," + RenkDialog.Color.B.ToString();
            }
            else { renkDialogResultTXT = null; }
          // FromArgb with three components always yields an opaque color.
          return System.Drawing.Color.FromArgb(RenkDialog.Color.R, RenkDialog.Color.G, RenkDialog.Color.B);
        }

    }
}
