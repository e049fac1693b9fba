/*
 * Stores a manhole component role as a text code in an Xrecord under a fixed key in an entity's
 * extension dictionary, and reads it back. WriteRole stores the ToCode string, and ReadRole parses
 * it with TryParse, which also accepts FOUNDATION and CAP, so written codes round-trip.
 * ManholeBlockGeometryReader calls ReadRole so that a tag overrides layer-based detection.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using _valmeTia.SubStructureModulu.Manholes.Domain;

namespace _valmeTia.SubStructureModulu.Manholes.Civil3D
{
    // BODY/BASE/COVER rolü entity ExtensionDictionary içindeki Xrecord üzerine yazılır.
    public static class ManholeBlockRoleTagger
    {
        private const string RoleRecordName = "PELNEVIO_MANHOLE_COMPONENT_ROLE";

        /// <summary>
        /// Foundation maps to BASE and Cover to COVER. Body and any other enum value are stored as
        /// BODY.
        /// </summary>
        public static string ToCode(ManholeComponentRole role)
        {
            switch (role)
            {
                case ManholeComponentRole.Foundation: return "BASE";
                case ManholeComponentRole.Cover: return "COVER";
                default: return "BODY";
            }
        }

        /// <summary>
        /// Matching is case-insensitive. On a false return, role is left as Body, so callers must
        /// check the result rather than the out value.
        /// </summary>
        public static bool TryParse(string text, out ManholeComponentRole role)
        {
            role = ManholeComponentRole.Body;

            if (string.Equals(text, "BODY", StringComparison.OrdinalIgnoreCase))
            {
                role = ManholeComponentRole.Body;
                return true;
            }

            if (string.Equals(text, "BASE", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(text, "FOUNDATION", StringComparison.OrdinalIgnoreCase))
            {
                role = ManholeComponentRole.Foundation;
                return true;
            }

            if (string.Equals(text, "COVER", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(text, "CAP", StringComparison.OrdinalIgnoreCase))
            {
                role = ManholeComponentRole.Cover;
                return true;
            }

            return false;
        }

        public static ManholeComponentRole? ReadRole(Transaction tr, DBObject obj)
        {
            // An entity without an extension dictionary is untagged and returns null without
            // opening anything.
            if (tr == null || obj == null || obj.ExtensionDictionary.IsNull)
                return null;

            // Any exception while opening the dictionary or record is swallowed and reported as
            // null, the same as untagged.
            try
            {
                var extDict = tr.GetObject(obj.ExtensionDictionary, OpenMode.ForRead, false) as DBDictionary;
                if (extDict == null || !extDict.Contains(RoleRecordName))
                    return null;

                var xrec = tr.GetObject(extDict.GetAt(RoleRecordName), OpenMode.ForRead, false) as Xrecord;
                if (xrec == null || xrec.Data == null)
                    return null;

                // Values are scanned in order and the first one whose text parses wins. Null or
                // unparseable values are passed over rather than ending the scan.
                var it = xrec.Data.GetEnumerator();
                while (it.MoveNext())
                {
                    var tv = it.Current;
                    if (tv.Value == null)
                        continue;

                    ManholeComponentRole parsed;
                    if (TryParse(Convert.ToString(tv.Value), out parsed))
                        return parsed;
                }
            }
            catch
            {
            }

            return null;
        }

        public static void WriteRole(Transaction tr, Entity entity, ManholeComponentRole role)
        {
            if (tr == null || entity == null)
                return;

            // The entity must already be open in tr; a read-only entity is upgraded to write,
            // which creating the dictionary and replacing data require.
            if (!entity.IsWriteEnabled)
                entity.UpgradeOpen();

            if (entity.ExtensionDictionary.IsNull)
                entity.CreateExtensionDictionary();

            var extDict = tr.GetObject(entity.ExtensionDictionary, OpenMode.ForWrite, false) as DBDictionary;
            if (extDict == null)
                return;

            Xrecord xrec;
            // Reusing the existing record makes repeated writes replace the role instead of adding
            // records.
            if (extDict.Contains(RoleRecordName))
            {
                xrec = tr.GetObject(extDict.GetAt(RoleRecordName), OpenMode.ForWrite, false) as Xrecord;
            }
            else
            {
                xrec = new Xrecord();
                extDict.SetAt(RoleRecordName, xrec);
                // The new Xrecord is registered with the transaction after SetAt, so it is
                // committed or discarded together with the rest of the transaction.
                tr.AddNewlyCreatedDBObject(xrec, true);
            }

            // Data is replaced wholesale with a single DXF group code 1 text value, dropping
            // anything stored earlier.
            if (xrec != null)
                xrec.Data = new ResultBuffer(new TypedValue(1, ToCode(role)));
        }
    }
}
