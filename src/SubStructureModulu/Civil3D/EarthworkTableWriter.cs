/*
 * Writes an earthwork volume summary into model space as a two-column AutoCAD table. Row 0 holds
 * the title and row 1 the headers. Rows 2 to 6 hold cut, fill, pipe, manhole and general backfill
 * volumes, followed by one row per material. The caller supplies an open transaction and must
 * commit it. The new table's ObjectId is returned, or ObjectId.Null when an argument is null or
 * model space cannot be opened.
 */
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using _valmeTia.SubStructureModulu.Contracts;
using _valmeTia.SubStructureModulu.Domain;
using _valmeTia.SubStructureModulu.Geometry;

namespace _valmeTia.SubStructureModulu.Civil3D
{
    public static class EarthworkTableWriter
    {
        public static ObjectId WriteSummary(Database db, Transaction tr, Point3d insert, EarthworkResult result)
        {
            if (db == null || tr == null || result == null) return ObjectId.Null;
            BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
            BlockTableRecord ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;
            if (ms == null) return ObjectId.Null;
            int materials = result.Materials == null ? 0 : result.Materials.Count;
            Table table = new Table();
            table.SetDatabaseDefaults();
            table.TableStyle = db.Tablestyle;
            table.Position = insert;
            // Seven fixed rows plus one per material; with 3 materials the table is 10 rows by 2
            // columns, and material rows fill rows 7 to 9.
            table.SetSize(7 + materials, 2);
            table.Cells[0, 0].TextString = "PELNEVIO ALTYAPI KAZI / GERİ DOLGU KÜBAJ";
            table.Cells[1, 0].TextString = "Kalem"; table.Cells[1, 1].TextString = "Hacim (m³)";
            SetRow(table, 2, "Kazı", result.CutVolumeM3);
            SetRow(table, 3, "Dolgu", result.FillVolumeM3);
            SetRow(table, 4, "Boru hacmi", result.PipeOccupiedVolumeM3);
            SetRow(table, 5, "Baca hacmi", result.ManholeOccupiedVolumeM3);
            SetRow(table, 6, "Genel geri dolgu", result.BackfillVolumeM3);
            int row = 7;
            // A material with no name is labelled with a fixed placeholder.
            if (result.Materials != null) foreach (MaterialVolumeResult m in result.Materials) SetRow(table, row++, m.MaterialName ?? "Malzeme", m.VolumeM3);
            table.GenerateLayout();
            ms.AppendEntity(table); tr.AddNewlyCreatedDBObject(table, true);
            return table.ObjectId;
        }
        /// <summary>
        /// Volumes are written with two decimals in the invariant culture, so 12.345 becomes
        /// "12.35" whatever the drawing's locale.
        /// </summary>
        private static void SetRow(Table table, int row, string name, double volume)
        { table.Cells[row, 0].TextString = name; table.Cells[row, 1].TextString = volume.ToString("0.00", CultureInfo.InvariantCulture); }
    }
}
