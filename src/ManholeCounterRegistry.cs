/*
 * Keeps a table of integer counters keyed by code inside the drawing, as text entries of the form
 * CODE=value in an Xrecord under a dictionary in the named objects dictionary. LoadGlobal reads
 * and parses those entries, and SaveGlobal creates any missing dictionary or Xrecord and replaces
 * the stored entries. Both work inside the caller's transaction, so saved values persist only once
 * that transaction commits.
 */
using System;
using System.Collections.Generic;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;
using AcadDoc = Autodesk.AutoCAD.ApplicationServices.Document;
using Autodesk.AutoCAD.DatabaseServices;

namespace _valmeTia
{
    public static class ManholeCounterRegistry
    {
        private const string ROOT_KEY = "1E1_MANHOLE_COUNTERS";
        private const string GLOBAL_KEY = "GLOBAL";

        /// <summary>
        /// Returns an empty, case-insensitive dictionary when the root dictionary, the Xrecord or
        /// its data is missing.
        /// </summary>
        public static Dictionary<string, int> LoadGlobal(Database db, Transaction tr)
        {
            var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);

            if (!nod.Contains(ROOT_KEY))
                return result;

            var root = (DBDictionary)tr.GetObject(nod.GetAt(ROOT_KEY), OpenMode.ForRead);

            if (!root.Contains(GLOBAL_KEY))
                return result;

            var xrec = (Xrecord)tr.GetObject(root.GetAt(GLOBAL_KEY), OpenMode.ForRead);

            if (xrec.Data == null)
                return result;

            foreach (TypedValue tv in xrec.Data.AsArray())
            {
                if (tv.TypeCode != (int)DxfCode.Text)
                    continue;

                string s = tv.Value as string;
                if (string.IsNullOrWhiteSpace(s))
                    continue;

                // An entry such as "A=B=C" splits into three parts and is skipped, as is one with
                // no '='.
                string[] parts = s.Split('=');

                if (parts.Length != 2)
                    continue;

                // For example, " mh = 12" becomes key "MH" with value 12, because int.TryParse
                // with default styles allows surrounding spaces. A non-numeric value skips the
                // entry, and a later duplicate code overwrites an earlier one.
                string code = parts[0].Trim().ToUpperInvariant();

                if (int.TryParse(parts[1], out int value))
                    result[code] = value;
            }

            return result;
        }

        /// <summary>
        /// The Xrecord's data is replaced as a whole, so codes not present in counters are no
        /// longer stored after the save.
        /// </summary>
        public static void SaveGlobal(Database db, Transaction tr, Dictionary<string, int> counters)
        {
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);

            DBDictionary root;

            if (!nod.Contains(ROOT_KEY))
            {
                // The named objects dictionary was opened for read, so it must be upgraded before
                // a new entry can be added.
                nod.UpgradeOpen();

                root = new DBDictionary();

                nod.SetAt(ROOT_KEY, root);

                // New objects are registered with the transaction so they are committed or rolled
                // back along with it.
                tr.AddNewlyCreatedDBObject(root, true);
            }
            else
            {
                root = (DBDictionary)
                    tr.GetObject(nod.GetAt(ROOT_KEY), OpenMode.ForWrite);
            }

            Xrecord xrec;

            if (!root.Contains(GLOBAL_KEY))
            {
                xrec = new Xrecord();

                root.SetAt(GLOBAL_KEY, xrec);

                tr.AddNewlyCreatedDBObject(xrec, true);
            }
            else
            {
                xrec = (Xrecord)
                    tr.GetObject(root.GetAt(GLOBAL_KEY), OpenMode.ForWrite);
            }

            var rb = new ResultBuffer();

            foreach (var kvp in counters)
            {
                // Blank keys are skipped, and every other key is stored trimmed and upper-cased so
                // that LoadGlobal reads it back under the same code.
                if (string.IsNullOrWhiteSpace(kvp.Key))
                    continue;

                rb.Add(
                    new TypedValue(
                        (int)DxfCode.Text,
                        $"{kvp.Key.Trim().ToUpperInvariant()}={kvp.Value}"
                    )
                );
            }

            xrec.Data = rb;
        }
    }
}
