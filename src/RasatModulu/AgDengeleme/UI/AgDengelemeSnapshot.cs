/*
 * Turns network-adjustment results and their mathematical model into plain snapshot objects and
 * back, and computes a fingerprint of a project. The FromResult, FromModel and FromMatrix methods
 * build snapshots from live objects, and ToResult, ToModel and ToMatrix rebuild them, with each
 * level calling the next one down. Null collections become empty ones in both directions. Numeric
 * vectors and matrices are copied element by element, but lists of points, observations and
 * messages are passed along as the same list objects. Two-dimensional matrices are stored
 * flattened in row-major order with their row and column counts. ProjectHash joins a project's
 * fields in sorted order into delimited text and returns its SHA-256 digest as hex.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using _valmeTia.RasatModulu.AgDengeleme.Core;

namespace _valmeTia.RasatModulu.AgDengeleme.UI
{
    /// <summary>
    /// Holds a saved calculation: the selected sets, the weighting and triangle-check settings it
    /// ran with, the project, and the result snapshot.
    /// </summary>
    public sealed class AgDengelemeSonHesapSnapshot
    {
        public int SchemaVersion { get; set; }
        public DateTime SavedAt { get; set; }
        public List<int> SelectedSetIds { get; set; }
        public double DirectionSigmaCc { get; set; }
        public double DistanceConstantMm { get; set; }
        public double DistancePpm { get; set; }
        public bool OnlySuitable { get; set; }
        public AgDengelemeModu Mode { get; set; }
        public AgHesapSenaryosu CalculationScenario { get; set; }
        public double TriangleAngularReviewSigma { get; set; }
        public double TriangleAngularToleranceSigma { get; set; }
        public double TriangleDistanceReviewSigma { get; set; }
        public double TriangleDistanceToleranceSigma { get; set; }
        public string SourceFingerprint { get; set; }
        public AgDengelemeProjesi Project { get; set; }
        public AgDengelemeSonucuSnapshot Result { get; set; }

        /// <summary>
        /// Leaves no reference member null, so a fresh snapshot already has an empty project and
        /// result. SchemaVersion starts at 1, and SavedAt starts at DateTime.MinValue until a
        /// caller sets it.
        /// </summary>
        public AgDengelemeSonHesapSnapshot()
        {
            SchemaVersion = 1;
            SavedAt = DateTime.MinValue;
            SelectedSetIds = new List<int>();
            SourceFingerprint = "";
            Project = new AgDengelemeProjesi();
            Result = new AgDengelemeSonucuSnapshot();
        }
    }

    /// <summary>
    /// Mirrors AgDengelemeSonucu field by field so a result can be stored and later rebuilt by
    /// ToResult.
    /// </summary>
    public sealed class AgDengelemeSonucuSnapshot
    {
        public bool Basarili { get; set; }
        public string HataMesaji { get; set; }
        public AgDengelemeModu UygulananMod { get; set; }
        public AgHesapSenaryosu HesapSenaryosu { get; set; }
        public int IterasyonSayisi { get; set; }
        public int BilinmeyenSayisi { get; set; }
        public int AktifOlcuSayisi { get; set; }
        public int SerbestlikDerecesi { get; set; }
        public int DatumDefekti { get; set; }
        public double VaryansFaktoru { get; set; }
        public double BirimAgirlikliStandartSapma { get; set; }
        public double MaksimumKoordinatDuzeltmesi { get; set; }
        public AgGlobalTestSonucu GlobalTest { get; set; }
        public List<AgNoktaSonucu> Noktalar { get; set; }
        public List<AgOlcuSonucu> Olculer { get; set; }
        public List<AgDogrulamaMesaji> Mesajlar { get; set; }
        /// <summary>
        /// Filled only by FromResult when includeNested is true, and only one level deep.
        /// </summary>
        public AgDengelemeSonucuSnapshot SerbestOnKontrolSonucu { get; set; }
        public List<AgUcgenKapanmaSonucu> UcgenKapanmalari { get; set; }
        public List<AgUcgenKapanmaSonucu> SenaryoSonrasiUcgenKapanmalari { get; set; }
        public List<AgOnDuzeltmeKaydi> OnDuzeltmeler { get; set; }
        public int AcisiDuzeltilenUcgenSayisi { get; set; }
        public int KenariDuzeltilenUcgenSayisi { get; set; }
        public int CiftUyusmazlikNedeniyleAtlananUcgenSayisi { get; set; }
        public AgMatematikselModelSnapshot MatematikselModel { get; set; }

        public AgDengelemeSonucuSnapshot()
        {
            HataMesaji = "";
            GlobalTest = new AgGlobalTestSonucu();
            Noktalar = new List<AgNoktaSonucu>();
            Olculer = new List<AgOlcuSonucu>();
            Mesajlar = new List<AgDogrulamaMesaji>();
            UcgenKapanmalari = new List<AgUcgenKapanmaSonucu>();
            SenaryoSonrasiUcgenKapanmalari = new List<AgUcgenKapanmaSonucu>();
            OnDuzeltmeler = new List<AgOnDuzeltmeKaydi>();
            MatematikselModel = new AgMatematikselModelSnapshot();
        }

        /// <summary>
        /// Returns null for a null source, unlike FromModel, which returns an empty snapshot.
        /// Scalars are copied. Each list is the source's own list object, or a new empty list when
        /// the source's list is null, so changing a list in the result later also changes this
        /// snapshot.
        /// </summary>
        public static AgDengelemeSonucuSnapshot FromResult(AgDengelemeSonucu source, bool includeNested)
        {
            if (source == null) return null;
            var result = new AgDengelemeSonucuSnapshot();
            result.Basarili = source.Basarili;
            result.HataMesaji = source.HataMesaji ?? "";
            result.UygulananMod = source.UygulananMod;
            result.HesapSenaryosu = source.HesapSenaryosu;
            result.IterasyonSayisi = source.IterasyonSayisi;
            result.BilinmeyenSayisi = source.BilinmeyenSayisi;
            result.AktifOlcuSayisi = source.AktifOlcuSayisi;
            result.SerbestlikDerecesi = source.SerbestlikDerecesi;
            result.DatumDefekti = source.DatumDefekti;
            result.VaryansFaktoru = source.VaryansFaktoru;
            result.BirimAgirlikliStandartSapma = source.BirimAgirlikliStandartSapma;
            result.MaksimumKoordinatDuzeltmesi = source.MaksimumKoordinatDuzeltmesi;
            result.GlobalTest = source.GlobalTest ?? new AgGlobalTestSonucu();
            result.Noktalar = source.Noktalar ?? new List<AgNoktaSonucu>();
            result.Olculer = source.Olculer ?? new List<AgOlcuSonucu>();
            result.Mesajlar = source.Mesajlar ?? new List<AgDogrulamaMesaji>();
            result.UcgenKapanmalari = source.UcgenKapanmalari ?? new List<AgUcgenKapanmaSonucu>();
            result.SenaryoSonrasiUcgenKapanmalari = source.SenaryoSonrasiUcgenKapanmalari ?? new List<AgUcgenKapanmaSonucu>();
            result.OnDuzeltmeler = source.OnDuzeltmeler ?? new List<AgOnDuzeltmeKaydi>();
            result.AcisiDuzeltilenUcgenSayisi = source.AcisiDuzeltilenUcgenSayisi;
            result.KenariDuzeltilenUcgenSayisi = source.KenariDuzeltilenUcgenSayisi;
            result.CiftUyusmazlikNedeniyleAtlananUcgenSayisi = source.CiftUyusmazlikNedeniyleAtlananUcgenSayisi;
            // FromModel never returns null, so MatematikselModel always holds an object here, even
            // when the source has no model.
            result.MatematikselModel = AgMatematikselModelSnapshot.FromModel(source.MatematikselModel);
            // The recursive call passes false, so a nested pre-check result's own pre-check is
            // dropped. For example, with result R whose pre-check is P, and P's pre-check is Q,
            // the snapshot keeps R and P but not Q.
            if (includeNested && source.SerbestOnKontrolSonucu != null)
            {
                result.SerbestOnKontrolSonucu = FromResult(source.SerbestOnKontrolSonucu, false);
            }
            return result;
        }

        /// <summary>
        /// Rebuilds a result from the snapshot. Any null list or object becomes an empty one, so
        /// callers can iterate the collections without null checks. Lists are handed over as the
        /// same objects, while model vectors and matrices are copied again.
        /// </summary>
        public AgDengelemeSonucu ToResult()
        {
            var result = new AgDengelemeSonucu();
            result.Basarili = Basarili;
            result.HataMesaji = HataMesaji ?? "";
            result.UygulananMod = UygulananMod;
            result.HesapSenaryosu = HesapSenaryosu;
            result.IterasyonSayisi = IterasyonSayisi;
            result.BilinmeyenSayisi = BilinmeyenSayisi;
            result.AktifOlcuSayisi = AktifOlcuSayisi;
            result.SerbestlikDerecesi = SerbestlikDerecesi;
            result.DatumDefekti = DatumDefekti;
            result.VaryansFaktoru = VaryansFaktoru;
            result.BirimAgirlikliStandartSapma = BirimAgirlikliStandartSapma;
            result.MaksimumKoordinatDuzeltmesi = MaksimumKoordinatDuzeltmesi;
            result.GlobalTest = GlobalTest ?? new AgGlobalTestSonucu();
            result.Noktalar = Noktalar ?? new List<AgNoktaSonucu>();
            result.Olculer = Olculer ?? new List<AgOlcuSonucu>();
            result.Mesajlar = Mesajlar ?? new List<AgDogrulamaMesaji>();
            result.UcgenKapanmalari = UcgenKapanmalari ?? new List<AgUcgenKapanmaSonucu>();
            result.SenaryoSonrasiUcgenKapanmalari = SenaryoSonrasiUcgenKapanmalari ?? new List<AgUcgenKapanmaSonucu>();
            result.OnDuzeltmeler = OnDuzeltmeler ?? new List<AgOnDuzeltmeKaydi>();
            result.AcisiDuzeltilenUcgenSayisi = AcisiDuzeltilenUcgenSayisi;
            result.KenariDuzeltilenUcgenSayisi = KenariDuzeltilenUcgenSayisi;
            result.CiftUyusmazlikNedeniyleAtlananUcgenSayisi = CiftUyusmazlikNedeniyleAtlananUcgenSayisi;
            // A null model snapshot yields an empty model instead of calling ToModel.
            result.MatematikselModel = MatematikselModel == null
                ? new AgMatematikselModelSonucu()
                : MatematikselModel.ToModel();
            // Recurses with no depth flag, so the depth equals whatever the snapshot holds;
            // snapshots built by FromResult are at most two results deep.
            if (SerbestOnKontrolSonucu != null)
            {
                result.SerbestOnKontrolSonucu = SerbestOnKontrolSonucu.ToResult();
            }
            return result;
        }
    }

    /// <summary>
    /// Snapshot of the solver's mathematical model. Its matrices are kept as flattened
    /// AgDoubleMatrixSnapshot objects, so the snapshot holds only one-dimensional arrays.
    /// </summary>
    public sealed class AgMatematikselModelSnapshot
    {
        public string CozumYontemi { get; set; }
        public int DatumDefekti { get; set; }
        public List<string> BilinmeyenAdlari { get; set; }
        public List<string> OlcuSatirAdlari { get; set; }
        public List<AgIterasyonModelSnapshot> Iterasyonlar { get; set; }
        public AgDoubleMatrixSnapshot TasarimMatrisiA { get; set; }
        public double[] KapanmaVektoruW { get; set; }
        public double[] AgirlikKosegeniP { get; set; }
        public double[] HesaplananOlculer { get; set; }
        public double[] ArtikVektoruV { get; set; }
        public AgDoubleMatrixSnapshot NormalMatrisN { get; set; }
        public double[] NormalSagTarafN { get; set; }
        public AgDoubleMatrixSnapshot IcKisitMatrisiG { get; set; }
        public AgDoubleMatrixSnapshot KktMatrisi { get; set; }
        public AgDoubleMatrixSnapshot BilinmeyenKofaktorMatrisiQxx { get; set; }

        /// <summary>
        /// Every array and matrix starts at length zero rather than null, which keeps ToModel and
        /// CloneVector free of null paths for fresh objects.
        /// </summary>
        public AgMatematikselModelSnapshot()
        {
            CozumYontemi = "";
            BilinmeyenAdlari = new List<string>();
            OlcuSatirAdlari = new List<string>();
            Iterasyonlar = new List<AgIterasyonModelSnapshot>();
            TasarimMatrisiA = new AgDoubleMatrixSnapshot();
            KapanmaVektoruW = new double[0];
            AgirlikKosegeniP = new double[0];
            HesaplananOlculer = new double[0];
            ArtikVektoruV = new double[0];
            NormalMatrisN = new AgDoubleMatrixSnapshot();
            NormalSagTarafN = new double[0];
            IcKisitMatrisiG = new AgDoubleMatrixSnapshot();
            KktMatrisi = new AgDoubleMatrixSnapshot();
            BilinmeyenKofaktorMatrisiQxx = new AgDoubleMatrixSnapshot();
        }

        /// <summary>
        /// A null source gives a default empty snapshot. The vectors are cloned, while the two name
        /// lists are the source's own lists.
        /// </summary>
        public static AgMatematikselModelSnapshot FromModel(AgMatematikselModelSonucu source)
        {
            var result = new AgMatematikselModelSnapshot();
            if (source == null) return result;
            result.CozumYontemi = source.CozumYontemi ?? "";
            result.DatumDefekti = source.DatumDefekti;
            result.BilinmeyenAdlari = source.BilinmeyenAdlari ?? new List<string>();
            result.OlcuSatirAdlari = source.OlcuSatirAdlari ?? new List<string>();
            result.KapanmaVektoruW = CloneVector(source.KapanmaVektoruW);
            result.AgirlikKosegeniP = CloneVector(source.AgirlikKosegeniP);
            result.HesaplananOlculer = CloneVector(source.HesaplananOlculer);
            result.ArtikVektoruV = CloneVector(source.ArtikVektoruV);
            result.NormalSagTarafN = CloneVector(source.NormalSagTarafN);
            result.TasarimMatrisiA = AgDoubleMatrixSnapshot.FromMatrix(source.TasarimMatrisiA);
            result.NormalMatrisN = AgDoubleMatrixSnapshot.FromMatrix(source.NormalMatrisN);
            result.IcKisitMatrisiG = AgDoubleMatrixSnapshot.FromMatrix(source.IcKisitMatrisiG);
            result.KktMatrisi = AgDoubleMatrixSnapshot.FromMatrix(source.KktMatrisi);
            result.BilinmeyenKofaktorMatrisiQxx = AgDoubleMatrixSnapshot.FromMatrix(source.BilinmeyenKofaktorMatrisiQxx);
            // A null entry in the source list still adds an entry, because FromModel(null) returns
            // a default snapshot with IterasyonNo 0. ToModel, by contrast, skips null entries.
            if (source.Iterasyonlar != null)
            {
                foreach (var item in source.Iterasyonlar)
                {
                    result.Iterasyonlar.Add(AgIterasyonModelSnapshot.FromModel(item));
                }
            }
            return result;
        }

        /// <summary>
        /// Any matrix snapshot that is null, or that ToMatrix finds malformed, comes back as a 0×0
        /// array. No output matrix is null.
        /// </summary>
        public AgMatematikselModelSonucu ToModel()
        {
            var result = new AgMatematikselModelSonucu();
            result.CozumYontemi = CozumYontemi ?? "";
            result.DatumDefekti = DatumDefekti;
            result.BilinmeyenAdlari = BilinmeyenAdlari ?? new List<string>();
            result.OlcuSatirAdlari = OlcuSatirAdlari ?? new List<string>();
            result.KapanmaVektoruW = CloneVector(KapanmaVektoruW);
            result.AgirlikKosegeniP = CloneVector(AgirlikKosegeniP);
            result.HesaplananOlculer = CloneVector(HesaplananOlculer);
            result.ArtikVektoruV = CloneVector(ArtikVektoruV);
            result.NormalSagTarafN = CloneVector(NormalSagTarafN);
            result.TasarimMatrisiA = TasarimMatrisiA == null ? new double[0, 0] : TasarimMatrisiA.ToMatrix();
            result.NormalMatrisN = NormalMatrisN == null ? new double[0, 0] : NormalMatrisN.ToMatrix();
            result.IcKisitMatrisiG = IcKisitMatrisiG == null ? new double[0, 0] : IcKisitMatrisiG.ToMatrix();
            result.KktMatrisi = KktMatrisi == null ? new double[0, 0] : KktMatrisi.ToMatrix();
            result.BilinmeyenKofaktorMatrisiQxx = BilinmeyenKofaktorMatrisiQxx == null ? new double[0, 0] : BilinmeyenKofaktorMatrisiQxx.ToMatrix();
            // A new list is always assigned, so the model's iteration list is empty rather than
            // null when Iterasyonlar is null.
            result.Iterasyonlar = new List<AgIterasyonModelKaydi>();
            if (Iterasyonlar != null)
            {
                foreach (var item in Iterasyonlar)
                {
                    if (item != null) result.Iterasyonlar.Add(item.ToModel());
                }
            }
            return result;
        }

        /// <summary>
        /// Null and empty inputs both return a new zero-length array. Otherwise the elements are
        /// copied into a new array, so later writes to the source do not reach the snapshot, and
        /// writes to the snapshot do not reach the source.
        /// </summary>
        private static double[] CloneVector(double[] source)
        {
            if (source == null || source.Length == 0) return new double[0];
            var result = new double[source.Length];
            Array.Copy(source, result, source.Length);
            return result;
        }
    }

    /// <summary>
    /// Stores one iteration's correction and misclosure vectors and its normal equations, using the
    /// same copy rules as the model snapshot.
    /// </summary>
    public sealed class AgIterasyonModelSnapshot
    {
        public int IterasyonNo { get; set; }
        public double MaksimumKoordinatDuzeltmesi { get; set; }
        public double MaksimumYoneltmeDuzeltmesiRadyan { get; set; }
        public double[] DuzeltmeVektoru { get; set; }
        public double[] KapanmaVektoru { get; set; }
        public AgDoubleMatrixSnapshot NormalMatris { get; set; }
        public double[] NormalSagTaraf { get; set; }

        public AgIterasyonModelSnapshot()
        {
            DuzeltmeVektoru = new double[0];
            KapanmaVektoru = new double[0];
            NormalMatris = new AgDoubleMatrixSnapshot();
            NormalSagTaraf = new double[0];
        }

        /// <summary>
        /// A null source gives a default snapshot with zero counters and empty arrays.
        /// </summary>
        public static AgIterasyonModelSnapshot FromModel(AgIterasyonModelKaydi source)
        {
            var result = new AgIterasyonModelSnapshot();
            if (source == null) return result;
            result.IterasyonNo = source.IterasyonNo;
            result.MaksimumKoordinatDuzeltmesi = source.MaksimumKoordinatDuzeltmesi;
            result.MaksimumYoneltmeDuzeltmesiRadyan = source.MaksimumYoneltmeDuzeltmesiRadyan;
            result.DuzeltmeVektoru = CloneVector(source.DuzeltmeVektoru);
            result.KapanmaVektoru = CloneVector(source.KapanmaVektoru);
            result.NormalMatris = AgDoubleMatrixSnapshot.FromMatrix(source.NormalMatris);
            result.NormalSagTaraf = CloneVector(source.NormalSagTaraf);
            return result;
        }

        /// <summary>
        /// A null NormalMatris becomes a 0×0 array. The vectors are copied so the rebuilt record
        /// does not share arrays with this snapshot.
        /// </summary>
        public AgIterasyonModelKaydi ToModel()
        {
            var result = new AgIterasyonModelKaydi();
            result.IterasyonNo = IterasyonNo;
            result.MaksimumKoordinatDuzeltmesi = MaksimumKoordinatDuzeltmesi;
            result.MaksimumYoneltmeDuzeltmesiRadyan = MaksimumYoneltmeDuzeltmesiRadyan;
            result.DuzeltmeVektoru = CloneVector(DuzeltmeVektoru);
            result.KapanmaVektoru = CloneVector(KapanmaVektoru);
            result.NormalMatris = NormalMatris == null ? new double[0, 0] : NormalMatris.ToMatrix();
            result.NormalSagTaraf = CloneVector(NormalSagTaraf);
            return result;
        }

        /// <summary>
        /// Same rule as the model's CloneVector: null or empty returns a zero-length array, and
        /// otherwise each element is copied.
        /// </summary>
        private static double[] CloneVector(double[] source)
        {
            if (source == null || source.Length == 0) return new double[0];
            var result = new double[source.Length];
            Array.Copy(source, result, source.Length);
            return result;
        }
    }

    /// <summary>
    /// Stores a rectangular matrix as a row count, a column count and a row-major value array.
    /// </summary>
    public sealed class AgDoubleMatrixSnapshot
    {
        public int Rows { get; set; }
        public int Columns { get; set; }
        public double[] Values { get; set; }

        public AgDoubleMatrixSnapshot()
        {
            Values = new double[0];
        }

        /// <summary>
        /// Writes the rows one after another. For example, [[1,2,3],[4,5,6]] gives Rows 2, Columns
        /// 3 and Values [1,2,3,4,5,6]. A null matrix leaves Rows and Columns at 0 and Values empty.
        /// </summary>
        public static AgDoubleMatrixSnapshot FromMatrix(double[,] matrix)
        {
            var result = new AgDoubleMatrixSnapshot();
            if (matrix == null) return result;
            result.Rows = matrix.GetLength(0);
            result.Columns = matrix.GetLength(1);
            result.Values = new double[result.Rows * result.Columns];
            int index = 0;
            for (int r = 0; r < result.Rows; r++)
            {
                for (int c = 0; c < result.Columns; c++)
                {
                    result.Values[index++] = matrix[r, c];
                }
            }
            return result;
        }

        /// <summary>
        /// Rebuilds the matrix by reading Values in the same row-major order FromMatrix wrote it.
        /// </summary>
        public double[,] ToMatrix()
        {
            // Too few values returns 0×0 rather than reading past the array, while extra values
            // are ignored. With Rows 2 and Columns 3, five values give 0×0 and seven values use
            // the first six. A 0×3 matrix also comes back as 0×0, because the check requires both
            // counts to be positive.
            if (Rows <= 0 || Columns <= 0 || Values == null || Values.Length < Rows * Columns)
            {
                return new double[0, 0];
            }
            var result = new double[Rows, Columns];
            int index = 0;
            for (int r = 0; r < Rows; r++)
            {
                for (int c = 0; c < Columns; c++)
                {
                    result[r, c] = Values[index++];
                }
            }
            return result;
        }
    }

    /// <summary>
    /// Builds a text fingerprint of a project's inputs, so that two projects with equal content
    /// hash alike.
    /// </summary>
    internal static class AgDengelemeSnapshotHash
    {
        /// <summary>
        /// A null project returns an empty string. Otherwise the project settings come first, then
        /// the points sorted by name, then the observations sorted by Id, with null entries
        /// skipped. Reordering the lists leaves the hash unchanged, but editing any listed field
        /// changes it. Enums are written as their integer values.
        /// </summary>
        internal static string ProjectHash(AgDengelemeProjesi project)
        {
            if (project == null) return "";
            var text = new System.Text.StringBuilder();
            Append(text, project.Ad);
            Append(text, ((int)project.Mod).ToString());
            Append(text, ((int)project.HesapSenaryosu).ToString());
            Append(text, ((int)project.AciBirimi).ToString());
            // OrderBy is stable and case-insensitive here. Two points named "a" and "A" keep their
            // list order, so swapping just those two changes the hash.
            foreach (var point in (project.Noktalar ?? new List<AgNoktasi>()).Where(p => p != null).OrderBy(p => p.Ad, StringComparer.OrdinalIgnoreCase))
            {
                Append(text, point.Ad);
                Append(text, DoubleText(point.X));
                Append(text, DoubleText(point.Y));
                Append(text, DoubleText(point.Z));
                Append(text, ((int)point.Durum).ToString());
                Append(text, DoubleText(point.SigmaXMetre));
                Append(text, DoubleText(point.SigmaYMetre));
                Append(text, point.Aktif ? "1" : "0");
                Append(text, point.DatumNoktasi ? "1" : "0");
            }
            // Observation Ids are compared ordinally, so case matters in their order, unlike point
            // names.
            foreach (var obs in (project.Olculer ?? new List<AgOlcusu>()).Where(o => o != null).OrderBy(o => o.Id, StringComparer.Ordinal))
            {
                Append(text, obs.Id);
                Append(text, ((int)obs.Tur).ToString());
                Append(text, obs.Durulan);
                Append(text, obs.Bakilan);
                Append(text, obs.GeriBakilan);
                Append(text, obs.IleriBakilan);
                Append(text, DoubleText(obs.Deger));
                Append(text, DoubleText(obs.StandartSapma));
                Append(text, obs.Aktif ? "1" : "0");
                Append(text, obs.KaynakSetId.ToString());
                Append(text, obs.KaynakPointId.ToString());
            }
            // The joined text is encoded as UTF-8 before hashing, so non-ASCII names give the same
            // bytes on every machine.
            var bytes = System.Text.Encoding.UTF8.GetBytes(text.ToString());
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                var hash = sha.ComputeHash(bytes);
                var hex = new System.Text.StringBuilder(hash.Length * 2);
                // Each of the 32 digest bytes becomes two uppercase hex digits, giving a
                // 64-character string.
                for (int i = 0; i < hash.Length; i++) hex.Append(hash[i].ToString("X2"));
                return hex.ToString();
            }
        }

        /// <summary>
        /// Every value is followed by the U+001F unit separator, so field boundaries count.
        /// "ab","c" and "a","bc" produce different text. A null value is written as empty, so null
        /// and "" hash alike.
        /// </summary>
        private static void Append(System.Text.StringBuilder text, string value)
        {
            text.Append(value ?? "");
            text.Append('\u001F');
        }

        /// <summary>
        /// The "R" round-trip format with the invariant culture always uses '.' as the decimal
        /// separator. Each distinct double gets its own text, so the hash does not depend on
        /// machine culture, and tiny coordinate changes still alter it.
        /// </summary>
        private static string DoubleText(double value)
        {
            return value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
