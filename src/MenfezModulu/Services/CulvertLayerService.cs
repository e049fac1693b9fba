/*
 * Defines the layer names used for culvert geometry and creates any missing ones in a drawing.
 * EnsureAll checks each of the 17 names in turn and adds a layer only when the layer table lacks
 * it. The work is done in the caller's transaction, so the new layers exist only after the caller
 * commits.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace _valmeTia.MenfezModulu.Services
{
    public sealed class CulvertLayerService
    {
        public const string Barrel = "PELNEVIO_MENFEZ_GOVDE";
        public const string SteelBarrel = "PELNEVIO_MENFEZ_CELIK_GOVDE";
        public const string LeanConcrete = "PELNEVIO_MENFEZ_GROBETON";
        public const string Foundation = "PELNEVIO_MENFEZ_TEMEL";
        public const string Heel = "PELNEVIO_MENFEZ_TOPUK";
        public const string Wing = "PELNEVIO_MENFEZ_KANAT";
        public const string Apron = "PELNEVIO_MENFEZ_APRON";
        public const string Accessory = "PELNEVIO_MENFEZ_AKSESUAR";
        public const string Excavation = "PELNEVIO_MENFEZ_KAZI";
        public const string ExcavationLeanBottom = "PELNEVIO_MENFEZ_KAZI_GROBETON_ALT";
        public const string ExcavationWorking = "PELNEVIO_MENFEZ_KAZI_CALISMA";
        public const string ExcavationDaylight = "PELNEVIO_MENFEZ_KAZI_DAYLIGHT";
        public const string ExcavationHeelBottom = "PELNEVIO_MENFEZ_TOPUK_KAZI_ALT";
        public const string ExcavationHeelTarget = "PELNEVIO_MENFEZ_TOPUK_KAZI_UST";
        public const string ExcavationCut = "PELNEVIO_MENFEZ_GRADING_KAZI";
        public const string ExcavationFill = "PELNEVIO_MENFEZ_GRADING_DOLGU";
        public const string ExcavationBetween = "PELNEVIO_MENFEZ_GRADING_TOPUK";

        /// <summary>
        /// Safe to call repeatedly, because existing layers are left untouched, including any
        /// colour or linetype they already have.
        /// </summary>
        public void EnsureAll(Database db, Transaction tr)
        {
            Ensure(db, tr, Barrel);
            Ensure(db, tr, SteelBarrel);
            Ensure(db, tr, LeanConcrete);
            Ensure(db, tr, Foundation);
            Ensure(db, tr, Heel);
            Ensure(db, tr, Wing);
            Ensure(db, tr, Apron);
            Ensure(db, tr, Accessory);
            Ensure(db, tr, Excavation);
            Ensure(db, tr, ExcavationLeanBottom);
            Ensure(db, tr, ExcavationWorking);
            Ensure(db, tr, ExcavationDaylight);
            Ensure(db, tr, ExcavationHeelBottom);
            Ensure(db, tr, ExcavationHeelTarget);
            Ensure(db, tr, ExcavationCut);
            Ensure(db, tr, ExcavationFill);
            Ensure(db, tr, ExcavationBetween);
        }

        private static void Ensure(Database db, Transaction tr, string name)
        {
            // The layer table is fetched again for each name. Within one transaction this returns
            // the same table object.
            LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (lt.Has(name)) return;
            // UpgradeOpen is skipped when the table is already writable, which happens once an
            // earlier name in the same transaction added a layer.
            if (!lt.IsWriteEnabled) lt.UpgradeOpen();
            // Only the name is set, so each new layer takes the default layer properties.
            LayerTableRecord ltr = new LayerTableRecord { Name = name };
            lt.Add(ltr);
            // Without this registration, the new layer would not be added to the database on
            // commit.
            tr.AddNewlyCreatedDBObject(ltr, true);
        }
    }
}
