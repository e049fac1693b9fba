/*
 * A record that ties a block to its related text, circle and line entities through handle strings,
 * with ObjectId fields cached from those handles. FromTableRow takes eight handle strings in a
 * fixed order, stores them, and resolves them into ObjectIds through DbHandleUtils, splitting h4
 * into several ids. The To...String methods hand the stored handles back for writing, with null
 * turned into an empty string. The elevation values and BoruAkarKotlari are plain properties that
 * FromTableRow leaves at their defaults.
 */
using System;
using System.Collections.Generic;

using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Runtime;

using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace _valmeTia
{
    // Baca block + bağlı text kayit tablosu.
    public class BacaRecord
    {
        // Block handle
        public string BacaBlockHandle { get; set; }

        // Bağlı hatların handle listesi
        public string BagliHatlarHandleList { get; set; }

        // Text / MText handle'lari
        public string BacaAdiMtextHandle { get; set; }
        public string KapakMtextHandle { get; set; }
        /// <summary>
        /// Holds several handles in one string; FromTableRow splits it with DbHandleUtils.Split to
        /// fill AkarKotMtextIds.
        /// </summary>
        public string AkarMtextHandleList { get; set; }

        // Circle / Line handle'lari
        public string CemberHandle { get; set; }
        public string CemberLineHandle { get; set; }

        /// <summary>
        /// Nullable, so an unset value can be told apart from a real zero difference.
        /// </summary>
        public double? TabanKotFark { get; set; }

        // Akar kotu summary MText handle
        public string AkarKotSummaryMtextHandle { get; set; }
        /// <summary>
        /// Not nullable, so an unset value reads as 0 and cannot be told apart from a real zero.
        /// </summary>
        public double KapakKotZ { get; set; }
        public double? BacaIcTabanZ { get; set; }
        public double? BacaYukseklik { get; set; }

        // ---------------- Runtime cache'ler (ObjectId) ----------------
        // DB handle string'lerinden her seferinde ObjectId cekmek yerine,
        // ilk olusturmada doldurup sonrasinda bu alanlari kullanin.

        public ObjectId BacaBlockId { get; set; } = ObjectId.Null;
        public ObjectId BacaAdiMtextId { get; set; } = ObjectId.Null;
        public ObjectId KapakMtextId { get; set; } = ObjectId.Null;
        /// <summary>
        /// Starts as an empty list so callers can add to it without a null check; FromTableRow
        /// replaces it with a new list.
        /// </summary>
        public List<ObjectId> AkarKotMtextIds { get; set; } = new List<ObjectId>();
        public ObjectId CemberId { get; set; } = ObjectId.Null;
        public ObjectId CemberLineId { get; set; } = ObjectId.Null;
        public ObjectId AkarKotSummaryMtextId { get; set; } = ObjectId.Null;

        /// <summary>
        /// FromTableRow never fills this; it stays empty unless set elsewhere.
        /// </summary>
        public List<double> BoruAkarKotlari { get; set; } = new List<double>();


        // ---------------- Serizalizasyon / Deserizalizasyon ----------------

        // DB'ye yazarken string olarak:
        public string ToBacaBlockHandleString() => BacaBlockHandle ?? "";

        /// <summary>
        /// Null becomes an empty string, so the written value is never null.
        /// </summary>
        public string ToBagliHatlarString() => BagliHatlarHandleList ?? "";

        public string ToBacaAdiMtextHandleString() => BacaAdiMtextHandle ?? "";

        public string ToKapakMtextHandleString() => KapakMtextHandle ?? "";

        public string ToAkarKotMtextListString() => AkarMtextHandleList ?? "";

        public string ToCemberHandleString() => CemberHandle ?? "";

        public string ToCemberLineHandleString() => CemberLineHandle ?? "";

        // DB'den okurken:
        public static BacaRecord FromTableRow(
            Database db,
            string h0, string h1, string h2, string h3,
            string h4, string h5, string h6, string h7)
        {
            // Parameter order matters: h0 to h7 must arrive in this sequence, and h1 is stored
            // only as a string with no ObjectId cache.
            var rec = new BacaRecord
            {
                BacaBlockHandle = h0,
                BagliHatlarHandleList = h1,
                BacaAdiMtextHandle = h2,
                KapakMtextHandle = h3,
                AkarMtextHandleList = h4,
                CemberHandle = h5,
                CemberLineHandle = h6,
                AkarKotSummaryMtextHandle = h7,
            };

            // ObjectId cache'lerini handle'lardan doldur
            rec.BacaBlockId = DbHandleUtils.FromHandleString(db, h0);
            // Single ids are stored exactly as DbHandleUtils returns them, null ids included,
            // unlike the list below.
            rec.BacaAdiMtextId = DbHandleUtils.FromHandleString(db, h2);
            rec.KapakMtextId = DbHandleUtils.FromHandleString(db, h3);
            rec.CemberId = DbHandleUtils.FromHandleString(db, h5);
            rec.CemberLineId = DbHandleUtils.FromHandleString(db, h6);
            rec.AkarKotSummaryMtextId = DbHandleUtils.FromHandleString(db, h7);

            // A new list replaces the one from the initializer, so repeated calls never reuse ids.
            rec.AkarKotMtextIds = new List<ObjectId>();
            foreach (string handle in DbHandleUtils.Split(h4))
            {
                ObjectId id = DbHandleUtils.FromHandleString(db, handle);
                // Null ids are skipped, so this list can be shorter than the number of handles in
                // h4, and its positions need not match theirs.
                if (!id.IsNull)
                    rec.AkarKotMtextIds.Add(id);
            }

            return rec;
        }
    }
}
