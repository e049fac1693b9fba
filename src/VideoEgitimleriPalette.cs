using System.Drawing;

namespace _valmeTia
{
    /// <summary>The palette that hosts the video trainings (VideoEgitimleriControl).</summary>
    public static class VideoEgitimleriPalette
    {
        /// <summary>The ribbon icon: blank placeholder art.</summary>
        public static Image CreateRibbonIconBitmap()
        {
            return new Bitmap(76, 76, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        }
    }
}
