using System;
using System.Drawing;
using Autodesk.AutoCAD.Windows;

namespace _valmeTia
{
    /// <summary>The palette that hosts the video trainings (VideoEgitimleriControl).</summary>
    public static class VideoEgitimleriPalette
    {
        private static PaletteSet _paletteSet;
        private static VideoEgitimleriControl _control;

        /// <summary>True while the palette is shown; the control stops its media when it is hidden.</summary>
        public static bool IsPaletteVisible => _paletteSet != null && _paletteSet.Visible;

        /// <summary>Creates the palette once (one control for the session), then shows it.</summary>
        public static void Show()
        {
            if (_paletteSet == null)
            {
                _control = new VideoEgitimleriControl();
                _paletteSet = new PaletteSet("zennorel.NET Video Eğitimleri", new Guid("6C0F3A52-3D2B-4C55-9C3E-1E1A1DE0E001"))
                {
                    MinimumSize = new Size(640, 360),
                    Size = new Size(1100, 620)
                };
                _paletteSet.Add("Video Eğitimleri", _control);
                _paletteSet.StateChanged += (s, e) =>
                {
                    if (e.NewState == StateEventIndex.Hide) _control.OnPaletteHiddenByUser();
                };
            }
            _paletteSet.Visible = true;
            _control.EnsureInitialized();
            _control.OnPaletteShown();
        }

        /// <summary>The ribbon icon: blank placeholder art.</summary>
        public static Image CreateRibbonIconBitmap()
        {
            return new Bitmap(76, 76, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        }
    }
}
