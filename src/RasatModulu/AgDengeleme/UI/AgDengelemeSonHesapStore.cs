/*
 * Keeps one snapshot object per drawing by storing it in an Xrecord under RootKey in the active
 * document's named objects dictionary. Save turns the snapshot into XML, gzips it, Base64-encodes
 * it, and writes it as a header text value followed by text chunks. Load reverses the same path:
 * ReadPayload joins the chunks after the header, Deserialize gunzips and parses the XML. Both
 * methods lock the document and use one transaction each. Load returns null in every failure case,
 * while Save throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Xml.Serialization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace _valmeTia.RasatModulu.AgDengeleme.UI
{
    internal static class AgDengelemeSonHesapStore
    {
        /// <summary>
        /// Dictionary key of the Xrecord; Load and Save must use the same key.
        /// </summary>
        private const string RootKey = "1E1_AG_LAST_RESULT_V1";
        /// <summary>
        /// Marker written as the first text value; ReadPayload ignores any text before it.
        /// </summary>
        private const string PayloadHeader = "1E1_AG_LAST_RESULT_GZIP_BASE64_V1";
        /// <summary>
        /// Largest number of Base64 characters stored in one text value.
        /// </summary>
        private const int TextChunkSize = 240;

        /// <summary>
        /// Returns null when there is no active document, no entry under RootKey, no Xrecord data,
        /// or no payload after the header. The catch also turns any exception into null, including
        /// bad Base64 or bad XML.
        /// </summary>
        internal static AgDengelemeSonHesapSnapshot Load()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return null;

            Database db = doc.Database;
            try
            {
                using (doc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    DBDictionary named = tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead) as DBDictionary;
                    if (named == null || !named.Contains(RootKey))
                    {
                        return null;
                    }

                    Xrecord xrecord = tr.GetObject(named.GetAt(RootKey), OpenMode.ForRead) as Xrecord;
                    if (xrecord == null || xrecord.Data == null)
                    {
                        return null;
                    }

                    byte[] payload = ReadPayload(xrecord);
                    // This return skips the commit, so the read-only transaction is disposed
                    // without being committed.
                    if (payload.Length == 0) return null;
                    AgDengelemeSonHesapSnapshot snapshot = Deserialize(payload);
                    tr.Commit();
                    return snapshot;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The snapshot is serialized before the document is locked, so a serialization error
        /// throws before the drawing is touched. If the transaction ends without Commit, nothing is
        /// written.
        /// </summary>
        internal static void Save(AgDengelemeSonHesapSnapshot snapshot)
        {
            if (snapshot == null) throw new ArgumentNullException("snapshot");

            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) throw new InvalidOperationException("Aktif DWG bulunamadı.");

            Database db = doc.Database;
            byte[] payload = Serialize(snapshot);
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                DBDictionary named = tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite) as DBDictionary;
                if (named == null) throw new InvalidOperationException("DWG NamedObjectsDictionary açılamadı.");

                Xrecord xrecord;
                if (named.Contains(RootKey))
                {
                    // If the key holds an object that is not an Xrecord, the cast gives null and
                    // the check below throws.
                    xrecord = tr.GetObject(named.GetAt(RootKey), OpenMode.ForWrite) as Xrecord;
                }
                else
                {
                    xrecord = new Xrecord();
                    // The new Xrecord must be added to the dictionary and registered with the
                    // transaction before Commit, or it will not be saved.
                    named.SetAt(RootKey, xrecord);
                    tr.AddNewlyCreatedDBObject(xrecord, true);
                }

                if (xrecord == null) throw new InvalidOperationException("Son hesap XRecord oluşturulamadı.");
                // Replaces all earlier data, so the Xrecord only ever holds the latest snapshot.
                xrecord.Data = CreateResultBuffer(payload);
                tr.Commit();
            }
        }

        private static byte[] Serialize(AgDengelemeSonHesapSnapshot snapshot)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(AgDengelemeSonHesapSnapshot));
            using (MemoryStream raw = new MemoryStream())
            {
                serializer.Serialize(raw, snapshot);
                byte[] rawBytes = raw.ToArray();

                using (MemoryStream compressed = new MemoryStream())
                {
                    // leaveOpen is true so the compressed stream can still be read after the gzip
                    // stream closes. Closing the gzip stream writes its final bytes, so ToArray
                    // must come after this block.
                    using (GZipStream gzip = new GZipStream(compressed, CompressionMode.Compress, true))
                    {
                        gzip.Write(rawBytes, 0, rawBytes.Length);
                    }
                    return compressed.ToArray();
                }
            }
        }

        private static AgDengelemeSonHesapSnapshot Deserialize(byte[] payload)
        {
            using (MemoryStream source = new MemoryStream(payload))
            using (GZipStream gzip = new GZipStream(source, CompressionMode.Decompress))
            using (MemoryStream raw = new MemoryStream())
            {
                byte[] buffer = new byte[8192];
                while (true)
                {
                    // Read may return fewer bytes than asked for, so the loop runs until it
                    // returns 0.
                    int read = gzip.Read(buffer, 0, buffer.Length);
                    if (read <= 0) break;
                    raw.Write(buffer, 0, read);
                }

                // Rewinds the stream, because the writes left its position at the end.
                raw.Position = 0;
                XmlSerializer serializer = new XmlSerializer(typeof(AgDengelemeSonHesapSnapshot));
                return serializer.Deserialize(raw) as AgDengelemeSonHesapSnapshot;
            }
        }

        private static ResultBuffer CreateResultBuffer(byte[] payload)
        {
            string text = Convert.ToBase64String(payload ?? new byte[0]);
            List<TypedValue> values = new List<TypedValue>();
            values.Add(new TypedValue((int)DxfCode.Text, PayloadHeader));

            // Example: a 500-byte payload gives 668 Base64 characters, stored as chunks of 240,
            // 240 and 188, after the header, four values in all.
            for (int offset = 0; offset < text.Length; offset += TextChunkSize)
            {
                int chunkLength = Math.Min(TextChunkSize, text.Length - offset);
                values.Add(new TypedValue((int)DxfCode.Text, text.Substring(offset, chunkLength)));
            }

            return new ResultBuffer(values.ToArray());
        }

        private static byte[] ReadPayload(Xrecord xrecord)
        {
            ResultBuffer buffer = xrecord == null ? null : xrecord.Data;
            if (buffer == null) return new byte[0];
            try
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                bool initialized = false;
                foreach (TypedValue value in buffer)
                {
                    // Values that are not text are skipped. Only text that comes after the header
                    // is added to the payload.
                    if (value.TypeCode != (int)DxfCode.Text) continue;
                    string text = value.Value == null ? "" : value.Value.ToString();
                    if (!initialized)
                    {
                        if (string.Equals(text, PayloadHeader, StringComparison.Ordinal))
                        {
                            initialized = true;
                        }
                        continue;
                    }

                    sb.Append(text);
                }

                // An Xrecord with no header, or with only the header, gives an empty array. Load
                // treats that as no result.
                if (!initialized || sb.Length == 0)
                {
                    return new byte[0];
                }

                return Convert.FromBase64String(sb.ToString());
            }
            finally
            {
                // The buffer from Data is disposed here whether decoding succeeds or throws.
                buffer.Dispose();
            }
        }
    }
}
