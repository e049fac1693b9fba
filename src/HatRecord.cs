/*
 * Holds a polyline id and its Bacalar entries and converts them to and from handle strings for
 * table storage. ToBacalarListString writes each entry as handle|index joined by ';'. FromTableRow
 * rebuilds the ids through DbHandleUtils against a given database.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;

using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace _valmeTia
{
    public class HatRecord
    {
        public ObjectId HatPolylineId { get; set; }
        public string ToHatPolylineHandleString() => DbHandleUtils.ToHandleString(HatPolylineId);
        /// <summary>
        /// Each entry pairs a manhole with the vertex index of the line it sits on.
        /// </summary>
        public List<(ObjectId BacaId, int VertexIndex)> Bacalar { get; set; } = new List<(ObjectId BacaId, int VertexIndex)>();

        /// <summary>
        /// Veritabanına yazarken kullanılacak format
        /// "handle1|1;handle2|0"
        /// </summary>
        public string ToBacalarListString()
        {
            // Entries with a null id are dropped, so they do not survive a round trip. Entries
            // (h1, 1) and (h2, 0) give "h1|1;h2|0".
            var parts = Bacalar
                .Where(b => !b.BacaId.IsNull)
                .Select(b => $"{DbHandleUtils.ToHandleString(b.BacaId)}|{b.VertexIndex}");
            return string.Join(";", parts);
        }

        /// <summary>
        /// DB'den okuduğun string'leri kullanılabilir forma çevirir.
        /// Biçimi bozuk Bacalar entry'leri atlanır.
        /// </summary>
        public static HatRecord FromTableRow(Database db,
                                             string hatHandleStr,
                                             string bacalarCombined)
        {
            var hr = new HatRecord
            {
                HatPolylineId = DbHandleUtils.FromHandleString(db, hatHandleStr)
            };
            // Splitting the combined string into entries is left to DbHandleUtils.Split.
            var combinedStrings = DbHandleUtils.Split(bacalarCombined);
            foreach (var pair in combinedStrings)
            {
                var kv = pair.Split(new char[] { '|' });
                // An entry without exactly one '|' is skipped, as is one whose index is not an
                // integer.
                if (kv.Length != 2) continue;
                var id = DbHandleUtils.FromHandleString(db, kv[0]);
                int flip;
                if (!int.TryParse(kv[1], out flip)) continue;
                hr.Bacalar.Add((id, flip));
            }
            return hr;
        }
    }
}
