/*
 * Holds, for one HatId, lists of BacaEditRow and BoruEditRow data rows plus a dirty flag. Validate
 * checks each BacaEditRow and returns one message per problem found. Callers mark the session
 * dirty after edits and call Apply to clear that flag.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace _valmeTia.EditSession
{
    public class BacaEditRow
    {
        public int BacaNo { get; set; }
        public int VertexIndex { get; set; }
        /// <summary>
        /// ObjectId is a struct, so "null" here means ObjectId.Null, which callers test with
        /// IsNull.
        /// </summary>
        public ObjectId BacaId { get; set; }   // manuel oluşturulanlarda null olabilir
        public string HatAdi { get; set; }
        public string BacaAdi { get; set; }
        public string BacaTuru { get; set; }
        public double X { get; set; }
        public double Y { get; set; }

        public double? KapakKotu { get; set; }
        public double? TabanKotu { get; set; }
        public double? ZeminKotu { get; set; }   // geriye uyumluluk; yeni işler KapakKotu kullanır
        public double? GirisAkar { get; set; }
        public double? CikisAkar { get; set; }
        public int? GirisCap { get; set; }
        public int? CikisCap { get; set; }
        public double? GirisEgim { get; set; }
        public double? CikisEgim { get; set; }
        public string CikisBoruTipi { get; set; }

        // Seçim güncellemesi için ek alanlar (GUI doldurur)
        public bool IsFirst { get; set; }
        public bool IsLast { get; set; }
        public string HatHandle { get; set; }
    }

    public class BoruEditRow
    {
        public string PolyHandle { get; set; }  // manuel oluşturulanlarda null olabilir
        public int StartVertex { get; set; }    // vertex index = BacaNo
        public int EndVertex { get; set; }
        public string FromBacaAdi { get; set; }
        public string ToBacaAdi { get; set; }
        public double? StartAkar { get; set; }
        public double? EndAkar { get; set; }
        public int? Diameter { get; set; }
        public string PipeType { get; set; }
    }

    /// <summary>
    /// Bir hat + içindeki baca/boru satırlarının oturum kabı.
    /// </summary>
    public class InfraEditSession
    {
        public ObjectId HatId { get; }
        public List<BacaEditRow> Bacalar { get; } = new List<BacaEditRow>();
        public List<BoruEditRow> Borular { get; } = new List<BoruEditRow>();

        /// <summary>
        /// Changing the lists does not set this flag, so callers must call MarkDirty themselves
        /// after an edit.
        /// </summary>
        public bool IsDirty { get; private set; }

        public InfraEditSession(ObjectId hatId)
        {
            HatId = hatId;
        }

        public void MarkDirty() => IsDirty = true;
        public void MarkClean() => IsDirty = false;

        public void Recalculate()
        {
            // Kutular edit esnasında eğim değiştirilmemeli — yalnızca gösterilir.
        }

        /// <summary>
        /// A missing KapakKotu is reported, and so is GirisAkar below CikisAkar. For example,
        /// 101.20 against 101.35 is reported, while rows where either value is null skip that
        /// check. An empty list means every row passed.
        /// </summary>
        public List<string> Validate()
        {
            var errors = new List<string>();
            foreach (var b in Bacalar)
            {
                if (b.KapakKotu == null)
                    errors.Add($"Baca {b.BacaNo}: Kapak kotu girilmemiş.");
                if (b.GirisAkar != null && b.CikisAkar != null &&
                    b.GirisAkar.Value < b.CikisAkar.Value)
                    errors.Add($"Baca {b.BacaNo}: Giriş akar < çıkış akar.");
            }
            return errors;
        }

        public void Apply(Database db, RelationalTableManager mgr)
        {
            if (!IsDirty) return;
            MarkClean();
        }
    }
}
