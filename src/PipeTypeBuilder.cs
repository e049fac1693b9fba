using Autodesk.AutoCAD.DatabaseServices;
using System.Text.RegularExpressions;

namespace _valmeTia
{
    /// <summary>
    /// TBORU_TÜRLERİ tablosunu otomatik dolduran yardımcı sınıf.
    /// Örn: Boru-38-FMV-DREN2100MM
    /// </summary>
    public static class PipeTypeBuilder
    {
        // Regex: Boru-38-FMV-DREN2100MM
        //  Group1: Boru
        //  Group2: 38
        //  Group3: FMV
        //  Group4: DREN2100MM
        private static readonly Regex _pattern = new Regex(
            @"^(Boru|Pipe)-(\d+)-([A-Za-z0-9]+)-(.+)$",
            RegexOptions.IgnoreCase);

        /// <summary>
        /// Model veya blok adlarından TBORU_TÜRLERİ tablosunu doldurur.
        /// </summary>
        public static void ScanAndRegisterPipeTypes(
            Database db,
            Transaction tr,
            RelationalTableManager mgr)
        {
            // Tüm blokları tara (Pipe dinamik blok olabilir ama basit versiyon blok adlarına bakacak)
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);

            // Mevcut tabloyu yükle
            var tTypes = mgr.GetPipeTypesTable(tr);

            // Mevcut satırların en büyük sıra numarası
            int maxSiraNo = 0;

            // Tabloyu oku
            var dictExisting = new System.Collections.Generic.Dictionary<string, int>(); // blockName -> siraNo
            // Row 0 is the header row, so data rows start at 1. A row whose sequence number does
            // not parse is left out of the map and the max, so its block name can be added again
            // as a new row.
            for (int row = 1; row < tTypes.Rows.Count; row++)
            {
                string siraNoStr = tTypes.Cells[row, 0].TextString;
                string blockName = tTypes.Cells[row, 1].TextString;
                // The highest parsed sequence number seeds the numbering for new rows, so new
                // numbers continue after it even when there are gaps.
                if (int.TryParse(siraNoStr, out int sNo))
                {
                    // If a block name repeats, the last row read wins in the map.
                    dictExisting[blockName] = sNo;

                    if (sNo > maxSiraNo)
                        maxSiraNo = sNo;
                }
            }

            // Tüm blokları gez
            foreach (ObjectId btrId in bt)
            {
                var btr = tr.GetObject(btrId, OpenMode.ForRead) as BlockTableRecord;
                // Layout blocks (model and paper space) are skipped; only ordinary block
                // definitions are matched.
                if (btr == null || btr.IsLayout) continue;

                string blockName = btr.Name;
                if (string.IsNullOrWhiteSpace(blockName)) continue;

                // The match ignores case, so "pipe-38-x-y" is accepted. Group 2 is digits only,
                // and group 4 takes everything after the third dash, dashes included.
                var match = _pattern.Match(blockName);
                if (!match.Success) continue;

                // Gruplar
                string siniftipi = match.Groups[1].Value;   // Boru
                // Column 2 receives the raw digit text in millimetres, for example "38"; its
                // readers, the clash analyzer too, take it as millimetres.
                string capStr = match.Groups[2].Value; // 38
                string mazeme = match.Groups[3].Value; // FMV
                string sinif = match.Groups[4].Value;  // DREN2100MM

                // Zaten kayıt varsa atla:
                if (dictExisting.ContainsKey(blockName))
                    continue;

                // Yeni kayıt ekle
                maxSiraNo++;
                // The new name is recorded here so a later block with the same name in this scan
                // is not added twice. The existing-name check is case-sensitive, while lookups
                // ignore case.
                dictExisting[blockName] = maxSiraNo;

                // Yeni bir satır ekleyin
                int newRow = tTypes.Rows.Count;
                // height'ı da vermeyi unutmayın
                tTypes.InsertRows(newRow, tTypes.Rows[0].Height, 1);

                // The column order 0=SiraNo, 1=BlockName, 2=diameter, 3=material, 4=class must
                // match what the readers index.
                tTypes.Cells[newRow, 0].TextString = maxSiraNo.ToString(); // SiraNo
                tTypes.Cells[newRow, 1].TextString = blockName;
                tTypes.Cells[newRow, 2].TextString = capStr;
                tTypes.Cells[newRow, 3].TextString = mazeme;
                tTypes.Cells[newRow, 4].TextString = sinif;
            }
        }

        /// <summary>
        /// Bir blok adı için TBORU_TÜRLERİ tablosunda satır bulur, PipeTypeRecord döndürür.
        /// Örneğin blockName = "Boru-38-FMV-DREN2100MM" => SiraNo, BlockName, Diameter=38, Material=FMV, Description=DREN2100MM
        /// </summary>
        public static PipeTypeRecord GetPipeTypeByBlockName(
            Database db,
            Transaction tr,
            RelationalTableManager mgr,
            string blockName)
        {
            // Null or blank names return null before the table is touched.
            if (string.IsNullOrWhiteSpace(blockName))
                return null;

            var tTypes = mgr.GetPipeTypesTable(tr);
            for (int row = 1; row < tTypes.Rows.Count; row++)
            {
                // Despite the variable name, column 1 holds the block name. The first row that
                // matches, ignoring case, is returned.
                string sNoStr = tTypes.Cells[row, 1].TextString;
                if (sNoStr.Equals(blockName, System.StringComparison.OrdinalIgnoreCase))
                {
                    string siraNoStr = tTypes.Cells[row, 0].TextString;
                    string capStr = tTypes.Cells[row, 2].TextString;
                    string material = tTypes.Cells[row, 3].TextString;
                    string desc = tTypes.Cells[row, 4].TextString;

                    // Unparsable numbers become 0, not a failure. The diameter parse uses the
                    // current culture, unlike the clash loader.
                    int siraNo = int.TryParse(siraNoStr, out var s) ? s : 0;
                    double cap = double.TryParse(capStr, out var c) ? c : 0.0;

                    return new PipeTypeRecord
                    {
                        SiraNo = siraNo,
                        BlockName = sNoStr,
                        Diameter = cap,
                        Material = material,
                        Description = desc
                    };
                }
            }
            return null;
        }
    }
}
