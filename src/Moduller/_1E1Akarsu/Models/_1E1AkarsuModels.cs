/*
 * Holds one drawing's Akarsu working state: the stored project, the settings used when sections
 * are cut and drawn, the previewed sections and the session's selected surface and axis. Each
 * previewed section keeps both detected and hand-set thalweg and bank offsets, and its Etkin
 * properties choose between them, so readers such as the drawing service always get the value in
 * effect. The working state keeps the active reach's preview in a list and parks other reaches'
 * previews in a cache keyed by reach id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using _valmeTia.Moduller._1E1Akarsu.Domain.Geometry;
using _valmeTia.Moduller._1E1Akarsu.Domain.Project;

// The Akarsu working state of one drawing: the stored project plus what lives only in the session (selected
// surface and axis, the section preview, pending requests).
namespace _valmeTia.Moduller._1E1Akarsu.Models
{
    /// <summary>
    /// Per-project settings. In the shown code, SolGenislik and SagGenislik set how far each sample
    /// line reaches left and right of the axis, and CivilKesitKaynaklariniEtkinlestir decides
    /// whether the surface is added as a section source.
    /// </summary>
    public sealed class _1E1AkarsuAyarlar
    {
        public double TemelKesitAraligi { get; set; } = 25.0;
        public double MinimumKesitAraligi { get; set; } = 5.0;
        public double SolGenislik { get; set; } = 50.0;
        public double SagGenislik { get; set; } = 50.0;
        public double YuzeyOrnekAraligi { get; set; } = 1.0;
        public bool AdaptifKesit { get; set; } = true;
        public bool CivilKesitKaynaklariniEtkinlestir { get; set; } = true;
    }

    public sealed class _1E1AkarsuKesitNoktasi
    {
        public double Offset { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        /// <summary>
        /// NaN stays as the marker for "no ground level". EtkinTalvegKotu skips a point whose level
        /// is NaN, and it also skips any point not flagged Yuzeyde.
        /// </summary>
        public double Kot { get; set; } = double.NaN;
        public bool Yuzeyde { get; set; }
    }

    /// <summary>A previewed cross-section: sampled ground points, detected thalweg and banks, and the user's overrides.</summary>
    public sealed class _1E1AkarsuKesiti
    {
        public Guid KesitId { get; set; } = Guid.NewGuid();
        public double Km { get; set; }
        public double RiverStation { get; set; }
        public string Aciklama { get; set; } = string.Empty;
        public List<_1E1AkarsuKesitNoktasi> Noktalar { get; set; } = new List<_1E1AkarsuKesitNoktasi>();
        public bool Gecerli { get; set; }
        public string Uyari { get; set; } = string.Empty;
        public double TalvegOffset { get; set; }
        public double TalvegKotu { get; set; } = double.NaN;
        public double SolKiyiOffset { get; set; }
        public double SagKiyiOffset { get; set; }
        public _1E1AkarsuReachUzunluklari SonrakiKesiteUzunluklar { get; set; } = new _1E1AkarsuReachUzunluklari();
        public bool ManuelSolKiyi { get; set; }
        public bool ManuelTalveg { get; set; }
        public bool ManuelSagKiyi { get; set; }
        public double ManuelSolKiyiOffset { get; set; }
        public double ManuelTalvegOffset { get; set; }
        public double ManuelSagKiyiOffset { get; set; }

        /// <summary>
        /// A manual flag makes the hand-set offset win over the detected one. Clearing the flag
        /// brings back the detected value without losing the manual number.
        /// </summary>
        public double EtkinSolKiyiOffset => ManuelSolKiyi ? ManuelSolKiyiOffset : SolKiyiOffset;
        public double EtkinTalvegOffset => ManuelTalveg ? ManuelTalvegOffset : TalvegOffset;
        public double EtkinSagKiyiOffset => ManuelSagKiyi ? ManuelSagKiyiOffset : SagKiyiOffset;

        /// <summary>The ground level at the effective thalweg (interpolated between samples where it was moved by hand).</summary>
        public double EtkinTalvegKotu
        {
            get
            {
                if (!ManuelTalveg) return TalvegKotu;
                // Only points that are on the surface and have a level are used, sorted by offset,
                // so the interpolation below walks the points in ascending order.
                var pts = Noktalar.Where(n => n.Yuzeyde && !double.IsNaN(n.Kot)).OrderBy(n => n.Offset).ToList();
                if (pts.Count == 0) return TalvegKotu;
                double o = ManuelTalvegOffset;
                // An offset left of the first sample takes the first sample's level. The fallback
                // to the detected TalvegKotu happens only when no usable point exists.
                if (o <= pts[0].Offset) return pts[0].Kot;
                for (int i = 1; i < pts.Count; i++)
                    if (o <= pts[i].Offset)
                    {
                        double d = pts[i].Offset - pts[i - 1].Offset;
                        // Linear interpolation between the neighbouring samples. For example,
                        // samples at offset 10 (level 100) and 20 (level 104) with a manual offset
                        // of 12.5 give 100 + 4 × 2.5 / 10 = 101. Two samples at the same offset
                        // would make the divisor zero, so the right sample's level is used
                        // instead.
                        return d < 1e-12 ? pts[i].Kot : pts[i - 1].Kot + (pts[i].Kot - pts[i - 1].Kot) * (o - pts[i - 1].Offset) / d;
                    }
                // An offset right of the last sample takes the last sample's level.
                return pts[pts.Count - 1].Kot;
            }
        }
    }

    /// <summary>
    /// One per drawing. The Proje part is what gets saved. The ObjectIds, the preview and the
    /// pending fields live only in the session and are rebuilt from the project's handles on load.
    /// </summary>
    public sealed class _1E1AkarsuCalismaDurumu
    {
        public _1E1AkarsuProjesi Proje { get; set; } = new _1E1AkarsuProjesi();
        public string ProjeAdi { get; set; } = "Akarsu-1";
        public _1E1AkarsuAyarlar Ayarlar { get; set; } = new _1E1AkarsuAyarlar();
        public List<_1E1AkarsuKesiti> OnizlemeKesitleri { get; set; } = new List<_1E1AkarsuKesiti>();
        /// <summary>The preview of each reach, kept while another reach is active.</summary>
        public Dictionary<Guid, List<_1E1AkarsuKesiti>> ReachKesitCache { get; } = new Dictionary<Guid, List<_1E1AkarsuKesiti>>();
        /// <summary>
        /// Both ids start as Null, and the drawing service refuses to run until both are set.
        /// </summary>
        public ObjectId YuzeyId { get; set; } = ObjectId.Null;
        public ObjectId EksenId { get; set; } = ObjectId.Null;
        public string YuzeyAdi { get; set; } = string.Empty;
        public string EksenAdi { get; set; } = string.Empty;
        public bool AkisEkseneGoreTers { get; set; }
        public bool AkisKullaniciTarafindanBelirlendi { get; set; }
        public string AkisYonAciklamasi { get; set; } = string.Empty;
        public double EksenBaslangicKotu { get; set; } = double.NaN;
        public double EksenBitisKotu { get; set; } = double.NaN;
        /// <summary>
        /// Set true by the drawing service after a successful commit. Set false when the preview is
        /// invalidated or the active reach changes.
        /// </summary>
        public bool ModelGuncel { get; set; }
        public Guid BekleyenYenidenKesKesitId { get; set; }
        public double BekleyenYenidenKesKm { get; set; } = double.NaN;
        public bool BekleyenYenidenKesManuelleriKoru { get; set; } = true;

        /// <summary>
        /// A fresh list is assigned instead of clearing the old one. A list parked in
        /// ReachKesitCache is the same instance, so clearing it would also empty the cached preview
        /// of that reach.
        /// </summary>
        public void OnizlemeyiGecersizKil()
        {
            OnizlemeKesitleri = new List<_1E1AkarsuKesiti>();
            ModelGuncel = false;
        }
    }
}
