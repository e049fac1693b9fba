/*
 * Converts AutoCAD ObjectIds to hexadecimal handle strings and back, so objects can be stored as
 * text and found again in a Database. Null, erased or unparsable input, and any exception raised
 * while inspecting an id, become an empty string or ObjectId.Null instead of propagating.
 * IsLiveObjectId is the shared liveness test for lookups.
 */
using System;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;

namespace _valmeTia
{
    public static class DbHandleUtils
    {
        public static string ToHandleString(ObjectId id)
        {
            if (id.IsNull)
                return string.Empty;

            try
            {
                if (id.IsErased)
                    return string.Empty;

                // Standart DWG handle: hexadecimal; cross-format işlerde bunu tek format olarak kullanalım
                return id.Handle.ToString();
            }
            catch
            {
                return string.Empty;
            }
        }

        public static ObjectId FromHandleString(Database db, string handleStr)
        {
            if (db == null || string.IsNullOrWhiteSpace(handleStr))
                return ObjectId.Null;

            // HexNumber matches the Handle.ToString format, so "1A3" parses to 419; a "0x" prefix
            // is rejected and gives ObjectId.Null.
            if (!long.TryParse(handleStr, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long hVal))
            {
                return ObjectId.Null;
            }

            try
            {
                // Passing false means no new id is created for an unknown handle; a found id is
                // still rejected if erased.
                ObjectId found = db.GetObjectId(false, new Handle(hVal), 0);
                return IsLiveObjectId(found) ? found : ObjectId.Null;
            }
            catch
            {
                return ObjectId.Null;
            }
        }

        public static bool TryGetObjectIdFromHandleString(Database db, string handleStr, out ObjectId id)
        {
            id = FromHandleString(db, handleStr);
            return IsLiveObjectId(id);
        }

        /// <summary>The id itself when it opens as a live object in this transaction, else ObjectId.Null.</summary>
        public static ObjectId CanonicalObjectId(Transaction tr, ObjectId id)
        {
            if (tr == null || !IsLiveObjectId(id)) return ObjectId.Null;
            // Opening with openErased false makes an erased object throw, which the catch turns
            // into ObjectId.Null.
            try { return tr.GetObject(id, OpenMode.ForRead, false).ObjectId; }
            catch { return ObjectId.Null; }
        }

        public static bool IsLiveObjectId(ObjectId id)
        {
            if (id.IsNull)
                return false;

            try
            {
                return !id.IsErased;
            }
            catch
            {
                return false;
            }
        }

        // Kolon içinde tek metin halinde birleştirmek için:
        public static string Join(params string[] parts)
        {
            // A null array gives an empty string; Join("1A", "2B") gives "1A;2B".
            return string.Join(";", parts ?? Array.Empty<string>());
        }

        public static string[] Split(string combined)
        {
            if (string.IsNullOrWhiteSpace(combined))
                return Array.Empty<string>();

            // Empty segments are dropped, so "1A;;2B" yields two parts and empty entries passed to
            // Join are lost on the way back.
            return combined.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
