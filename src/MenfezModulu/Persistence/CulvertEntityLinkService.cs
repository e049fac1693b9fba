/*
 * Stores and reads back a small link record on an AutoCAD entity, in the entity's extension
 * dictionary. Write saves two Guids, a role and an index as one Xrecord under a fixed key, and
 * Read parses those four values back by position. Both work inside a transaction the caller owns
 * and commits.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using _valmeTia.MenfezModulu.Core;

namespace _valmeTia.MenfezModulu.Persistence
{
    public sealed class CulvertEntityLink
    {
        public Guid RootId { get; set; }
        public Guid ComponentId { get; set; }
        public CulvertComponentRole Role { get; set; }
        public int AnoIndex { get; set; }
    }

    public sealed class CulvertEntityLinkService
    {
        /// <summary>
        /// Write and Read must use the same key, or Read returns null for every entity.
        /// </summary>
        private const string LinkKey = "PELNEVIO_CULVERT_LINK";

        public void Write(Entity entity, Transaction tr, CulvertEntityLink link)
        {
            if (entity == null) throw new ArgumentNullException("entity");
            // Creating the extension dictionary needs the entity open for write, so Write expects
            // a caller that opened it that way.
            if (entity.ExtensionDictionary.IsNull)
                entity.CreateExtensionDictionary();
            DBDictionary extensionDictionary = (DBDictionary)tr.GetObject(entity.ExtensionDictionary, OpenMode.ForWrite);
            Xrecord xrecord;
            // An existing record is reused and its data replaced, so repeated writes keep a single
            // Xrecord per entity.
            if (extensionDictionary.Contains(LinkKey))
            {
                xrecord = (Xrecord)tr.GetObject(extensionDictionary.GetAt(LinkKey), OpenMode.ForWrite);
            }
            else
            {
                xrecord = new Xrecord();
                extensionDictionary.SetAt(LinkKey, xrecord);
                // A new Xrecord must be registered with the transaction, or it is not added to the
                // database when the caller commits.
                tr.AddNewlyCreatedDBObject(xrecord, true);
            }
            // Read takes these values by position (0 to 3), so this order must not change. Format
            // "N" writes each Guid as 32 hex digits without hyphens, which Guid.TryParse accepts.
            xrecord.Data = new ResultBuffer(
                new TypedValue((int)DxfCode.Text, link.RootId.ToString("N")),
                new TypedValue((int)DxfCode.Text, link.ComponentId.ToString("N")),
                new TypedValue((int)DxfCode.Int32, (int)link.Role),
                new TypedValue((int)DxfCode.Int32, link.AnoIndex));
        }

        public CulvertEntityLink Read(Entity entity, Transaction tr)
        {
            // Missing or malformed data gives null instead of an exception, so callers can treat
            // "no link" and "bad link" alike.
            if (entity == null || entity.ExtensionDictionary.IsNull) return null;
            DBDictionary extensionDictionary = tr.GetObject(entity.ExtensionDictionary, OpenMode.ForRead) as DBDictionary;
            if (extensionDictionary == null || !extensionDictionary.Contains(LinkKey)) return null;
            Xrecord xrecord = tr.GetObject(extensionDictionary.GetAt(LinkKey), OpenMode.ForRead) as Xrecord;
            if (xrecord == null || xrecord.Data == null) return null;
            TypedValue[] v = xrecord.Data.AsArray();
            // Fewer than four values gives null, and any values after the fourth are ignored.
            if (v.Length < 4) return null;
            Guid rootId;
            Guid compId;
            if (!Guid.TryParse(Convert.ToString(v[0].Value), out rootId)) return null;
            if (!Guid.TryParse(Convert.ToString(v[1].Value), out compId)) return null;
            return new CulvertEntityLink
            {
                RootId = rootId,
                ComponentId = compId,
                Role = (CulvertComponentRole)Convert.ToInt32(v[2].Value),
                AnoIndex = Convert.ToInt32(v[3].Value)
            };
        }
    }
}
