/*
 * Data model for the video curriculum: a versioned, ordered list of categories. Each category
 * holds a playlist link, a name, a description, an active switch and watch permissions for the S,
 * P and F tiers, and all switches and permissions default to enabled.
 */
using System.Collections.Generic;

namespace _valmeTia
{
    internal sealed class VideoMufredatConfig
    {
        public int Surum { get; set; } = 1;
        public List<VideoMufredatKategori> Kategoriler { get; set; } = new List<VideoMufredatKategori>();
    }

    internal sealed class VideoMufredatKategori
    {
        public bool Aktif { get; set; } = true;
        public string Ad { get; set; } = string.Empty;
        public string PlaylistUrl { get; set; } = string.Empty;
        public string Aciklama { get; set; } = string.Empty;
        public bool IzinStandart { get; set; } = true;
        public bool IzinPremium { get; set; } = true;
        public bool IzinFull { get; set; } = true;
        public override string ToString()
        {
            // A blank or whitespace-only name shows a fixed placeholder label instead.
            return string.IsNullOrWhiteSpace(Ad) ? "Adsız Kategori" : Ad;
        }
    }
}
