/*
 * Stores two strings in one Xrecord under a fixed key in the named objects dictionary: slot 0
 * holds the draw style's enum name and slot 1 the pipe length mode's name. Every read and write
 * goes through ReadAll, so writing one slot keeps the other slot's stored value. The caller
 * supplies the transaction and must commit it for a write to persist.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;

namespace _valmeTia
{
    /// <summary>Keeps the palette's draw style and pipe length mode in the drawing (NOD Xrecord 1E1_SUBSTRUCTURE_MODE: style name, length mode name).</summary>
    public static class SubStructureModeStore
    {
        private const string Key = "1E1_SUBSTRUCTURE_MODE";

        /// <summary>
        /// Returns null when the record is missing, the slot is empty or the stored text is not a
        /// name of the enum.
        /// </summary>
        public static InfraDrawStyle? Read(Database db, Transaction tr)
            => Enum.TryParse(ReadValue(db, tr, 0), out InfraDrawStyle style) ? style : (InfraDrawStyle?)null;

        public static void Write(Database db, Transaction tr, InfraDrawStyle style) => WriteValue(db, tr, 0, style.ToString());

        public static InfraStyleManager.PipeLengthDisplayMode? ReadPipeLengthMode(Database db, Transaction tr)
            => Enum.TryParse(ReadValue(db, tr, 1), out InfraStyleManager.PipeLengthDisplayMode mode) ? mode : (InfraStyleManager.PipeLengthDisplayMode?)null;

        public static void WritePipeLengthMode(Database db, Transaction tr, InfraStyleManager.PipeLengthDisplayMode mode) => WriteValue(db, tr, 1, mode.ToString());

        private static string[] ReadAll(Database db, Transaction tr)
        {
            // Both slots start as "", so a missing or short record reads as empty strings, which
            // the Read methods turn into null.
            var values = new[] { "", "" };
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            // A missing key, an object under the key that is not an Xrecord, or an Xrecord without
            // data all give the empty defaults.
            if (!nod.Contains(Key) || !(tr.GetObject(nod.GetAt(Key), OpenMode.ForRead) is Xrecord xr) || xr.Data == null) return values;
            int i = 0;
            foreach (TypedValue tv in xr.Data)
                if (i < values.Length) values[i++] = Convert.ToString(tv.Value);
            return values;
        }

        private static string ReadValue(Database db, Transaction tr, int index) => ReadAll(db, tr)[index];

        private static void WriteValue(Database db, Transaction tr, int index, string value)
        {
            // The current pair is read first so the untouched slot is written back as it was;
            // writing style "A" over a record holding ("", "B") stores ("A", "B").
            string[] values = ReadAll(db, tr);
            values[index] = value;
            var data = new ResultBuffer(new TypedValue((int)DxfCode.Text, values[0]), new TypedValue((int)DxfCode.Text, values[1]));
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
            if (nod.Contains(Key))
            {
                ((Xrecord)tr.GetObject(nod.GetAt(Key), OpenMode.ForWrite)).Data = data;
                return;
            }
            // When no record exists yet, a new one is added to the dictionary and registered with
            // the transaction; without AddNewlyCreatedDBObject the transaction would not take over
            // the new object.
            var xr = new Xrecord { Data = data };
            nod.SetAt(Key, xr);
            tr.AddNewlyCreatedDBObject(xr, true);
        }
    }
}
