/*
 * Plain data models for the advanced object selection: the filter criteria, the area searched, one
 * record per matching object, and two batch sessions (scan and erase) that each walk a list of
 * object ids by index until the end or a cancel. The models hold no logic beyond constructors and
 * completion flags. Whatever runs a session must advance Index, set IptalEdildi and fill Sonuclar
 * or the Silinen/Basarisiz counters.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace _valmeTia
{
    /// <summary>An object type present in the drawing: its key (DXF name) and display name.</summary>
    internal sealed class GelismisNesneTurBilgisi
    {
        public string Anahtar { get; set; }
        public string GorunenAd { get; set; }
        /// <summary>
        /// Shown text is GorunenAd, falling back to Anahtar only when GorunenAd is null; an empty
        /// GorunenAd is still returned as is.
        /// </summary>
        public override string ToString() => GorunenAd ?? Anahtar;
    }

    /// <summary>The advanced selection's filters; an unset filter does not restrict.</summary>
    internal sealed class GelismisNesneFiltreKriterleri
    {
        /// <summary>
        /// Both sets start empty rather than null, so code that fills them can call Add at once.
        /// </summary>
        public HashSet<string> TurAnahtarlari { get; set; } = new HashSet<string>();
        public string KatmanTamAdi { get; set; }
        public string KatmanIcerir { get; set; }
        public string HandleTam { get; set; }
        public string CizgiTipiIcerir { get; set; }
        /// <summary>
        /// The only scalar filter with a non-default starting value: true unless a caller clears
        /// it.
        /// </summary>
        public bool ByLayerRenginiCoz { get; set; } = true;
        public bool RenkFiltresiAktif { get; set; }
        public HashSet<int> RenkRgbListesi { get; set; } = new HashSet<int>();
        public GelismisRenkFiltreModu RenkFiltreModu { get; set; }
        public GelismisKapaliFiltre KapaliFiltre { get; set; }
        /// <summary>
        /// Each Min/Max bound below comes in a pair with an Aktif flag; the bound value only means
        /// something when its flag is set.
        /// </summary>
        public bool MinKirikAktif { get; set; }
        public int MinKirik { get; set; }
        public bool MaxKirikAktif { get; set; }
        public int MaxKirik { get; set; }
        public bool MinUzunlukAktif { get; set; }
        public double MinUzunluk { get; set; }
        public bool MaxUzunlukAktif { get; set; }
        public double MaxUzunluk { get; set; }
        public bool MinAlanAktif { get; set; }
        public double MinAlan { get; set; }
        public bool MaxAlanAktif { get; set; }
        public double MaxAlan { get; set; }
        public string MetinIcerir { get; set; }
        public string BlokAdiIcerir { get; set; }
    }

    /// <summary>One object that passed the filters.</summary>
    internal sealed class GelismisNesneTaramaSonucu
    {
        public ObjectId ObjectId { get; set; }
        public string Handle { get; set; }
        public string Tur { get; set; }
        public string Katman { get; set; }
        public string Renk { get; set; }
        public int RenkRgb { get; set; }
        /// <summary>
        /// Nullable, so a result can carry no count at all rather than a zero.
        /// </summary>
        public int? KirikNoktasi { get; set; }
    }

    /// <summary>The area searched: the whole drawing or a window (inside or crossing).</summary>
    internal sealed class GelismisTaramaAlani
    {
        public GelismisTaramaAlanModu Mod { get; set; }
        public double MinX { get; set; }
        public double MinY { get; set; }
        public double MaxX { get; set; }
        public double MaxY { get; set; }
    }

    /// <summary>A scan run in batches over the objects, collecting the matches.</summary>
    internal sealed class GelismisTaramaOturumu
    {
        public GelismisTaramaOturumu(List<ObjectId> ids, GelismisTaramaAlani alan, GelismisNesneFiltreKriterleri kriter)
        {
            // A null id list becomes an empty list, which makes Tamamlandi true at once (Index 0
            // >= Count 0); Alan and Kriter are kept as given and may be null.
            ObjectIds = ids ?? new List<ObjectId>(); Alan = alan; Kriter = kriter;
        }
        public List<ObjectId> ObjectIds { get; }
        public int Index { get; set; }
        /// <summary>
        /// Done on cancel or when Index reaches the count: with 250 ids, the session ends once the
        /// runner has advanced Index to 250.
        /// </summary>
        public bool Tamamlandi => IptalEdildi || Index >= ObjectIds.Count;
        public bool IptalEdildi { get; set; }
        public GelismisTaramaAlani Alan { get; }
        public GelismisNesneFiltreKriterleri Kriter { get; }
        public List<GelismisNesneTaramaSonucu> Sonuclar { get; } = new List<GelismisNesneTaramaSonucu>();
    }

    /// <summary>An erase run in batches over the matches.</summary>
    internal sealed class GelismisSilmeOturumu
    {
        public GelismisSilmeOturumu(IEnumerable<GelismisNesneTaramaSonucu> matches)
        {
            // Null matches and null entries are dropped, and ToList builds a new list, so later
            // changes to the source sequence do not alter the ids this session erases.
            ObjectIds = (matches ?? Enumerable.Empty<GelismisNesneTaramaSonucu>()).Where(m => m != null).Select(m => m.ObjectId).ToList();
        }
        public List<ObjectId> ObjectIds { get; }
        public int Index { get; set; }
        public bool Tamamlandi => IptalEdildi || Index >= ObjectIds.Count;
        public bool IptalEdildi { get; set; }
        /// <summary>
        /// Both counters start at 0 and are only changed by the code that runs the erase batches.
        /// </summary>
        public int Silinen { get; set; }
        public int Basarisiz { get; set; }
    }
}
