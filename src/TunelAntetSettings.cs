/*
 * Holds the display options for a title block: company name text, an optional logo with its
 * position, size and image bytes, and seven colors. The constructor supplies defaults, with the
 * block disabled and the logo hidden. Clone produces an independent copy that can be edited
 * without touching the source instance.
 */
using System.Drawing;

namespace _valmeTia
{
    public sealed class TunelAntetSettings
    {
        public bool Enabled { get; set; }

        public bool ShowCompanyName { get; set; }

        public string CompanyName { get; set; }

        public double CompanyFontPt { get; set; }

        public double CompanyOffsetXmm { get; set; }

        public double CompanyOffsetYmm { get; set; }

        public bool ShowLogo { get; set; }

        /// <summary>
        /// Stored as a free string; the constructor default is "RightTop", and Clone restores that
        /// default when the source value is null.
        /// </summary>
        public string LogoPosition { get; set; }

        public double LogoOffsetXmm { get; set; }

        public double LogoOffsetYmm { get; set; }

        public double LogoWidthMm { get; set; }

        public string LogoFileName { get; set; }

        /// <summary>
        /// Raw image content; the constructor starts it as an empty array, and Clone never leaves
        /// the copy with null.
        /// </summary>
        public byte[] LogoBytes { get; set; }

        /// <summary>
        /// Colors are stored as packed ARGB integers from System.Drawing.Color.ToArgb, so each can
        /// be turned back into a color with Color.FromArgb.
        /// </summary>
        public int FrameColorArgb { get; set; }
        public int MainGridColorArgb { get; set; }
        public int OtherGridColorArgb { get; set; }
        public int DifferenceLineColorArgb { get; set; }
        public int InfoTextColorArgb { get; set; }
        public int OutsideAreaColorArgb { get; set; }
        public int InsideAreaColorArgb { get; set; }

        public TunelAntetSettings()
        {
            Enabled = false;

            ShowCompanyName = true;
            CompanyName = string.Empty;
            CompanyFontPt = 16.0;
            CompanyOffsetXmm = 4.0;
            CompanyOffsetYmm = 3.0;

            ShowLogo = false;
            LogoPosition = "RightTop";
            LogoOffsetXmm = 3.0;
            LogoOffsetYmm = 3.0;
            LogoWidthMm = 24.0;
            LogoFileName = string.Empty;
            LogoBytes = new byte[0];

            FrameColorArgb = Color.Cyan.ToArgb();
            MainGridColorArgb = Color.Silver.ToArgb();
            OtherGridColorArgb = Color.Gray.ToArgb();
            // The three-argument FromArgb sets alpha to 255, so this stores 0xFFFF8000.
            DifferenceLineColorArgb = Color.FromArgb(255, 128, 0).ToArgb();
            InfoTextColorArgb = Color.White.ToArgb();
            OutsideAreaColorArgb = Color.Red.ToArgb();
            InsideAreaColorArgb = Color.Lime.ToArgb();
        }

        public TunelAntetSettings Clone()
        {
            TunelAntetSettings copy = new TunelAntetSettings();

            copy.Enabled = this.Enabled;

            copy.ShowCompanyName = this.ShowCompanyName;
            copy.CompanyName = this.CompanyName ?? string.Empty;
            copy.CompanyFontPt = this.CompanyFontPt;
            copy.CompanyOffsetXmm = this.CompanyOffsetXmm;
            copy.CompanyOffsetYmm = this.CompanyOffsetYmm;

            copy.ShowLogo = this.ShowLogo;
            copy.LogoPosition = this.LogoPosition ?? "RightTop";
            copy.LogoOffsetXmm = this.LogoOffsetXmm;
            copy.LogoOffsetYmm = this.LogoOffsetYmm;
            copy.LogoWidthMm = this.LogoWidthMm;
            copy.LogoFileName = this.LogoFileName ?? string.Empty;
            // The array is cloned so later edits to either object's logo bytes do not reach the
            // other. A null source array becomes an empty one, just as null strings above fall
            // back to the constructor's defaults.
            copy.LogoBytes = this.LogoBytes == null ? new byte[0] : (byte[])this.LogoBytes.Clone();

            copy.FrameColorArgb = this.FrameColorArgb;
            copy.MainGridColorArgb = this.MainGridColorArgb;
            copy.OtherGridColorArgb = this.OtherGridColorArgb;
            copy.DifferenceLineColorArgb = this.DifferenceLineColorArgb;
            copy.InfoTextColorArgb = this.InfoTextColorArgb;
            copy.OutsideAreaColorArgb = this.OutsideAreaColorArgb;
            copy.InsideAreaColorArgb = this.InsideAreaColorArgb;

            return copy;
        }
    }
}
