/*
 * Lists the named block definitions in a drawing with their plan footprint, and measures one
 * block's X length after matching its name regardless of case. GetBlocks and GetBlockLength both
 * measure through GetBlockDimensions, which joins the bounding boxes of every entity inside a
 * definition into one box. GetBlockLength first passes the requested name through
 * ResolveBlockName, so callers need not match the stored casing. Every object is opened for read
 * only, in a local transaction or in the caller's transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace _valmeTia.TBMProgressModulu
{
    /// <summary>
    /// Reads selectable component block definitions from the live drawing.
    /// It does not create or modify block definitions.
    /// </summary>
    public static class TbmBlockCatalogService
    {
        public static List<TbmBlockInfo> GetBlocks(Database db, string filter)
        {
            // A null filter becomes empty, and an empty or whitespace-only filter turns name
            // filtering off below.
            string needle = (filter ?? string.Empty).Trim();
            var result = new List<TbmBlockInfo>();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = tr.GetObject(
                    db.BlockTableId, OpenMode.ForRead) as BlockTable;
                // Returns an empty list rather than null when the block table cannot be opened.
                if (bt == null) return result;

                foreach (ObjectId id in bt)
                {
                    BlockTableRecord btr = tr.GetObject(
                        id, OpenMode.ForRead) as BlockTableRecord;
                    if (btr == null) continue;
                    string name = btr.Name ?? string.Empty;
                    // Skips layout records, definitions from external references and any name
                    // beginning with '*'.
                    if (btr.IsLayout ||
                        btr.IsFromExternalReference ||
                        name.StartsWith("*", StringComparison.Ordinal))
                        continue;
                    // The filter is a case-insensitive substring test, so "seg" keeps both
                    // "Segment_A" and "TBM_SEG".
                    if (!string.IsNullOrWhiteSpace(needle) &&
                        name.IndexOf(needle, StringComparison.OrdinalIgnoreCase) < 0)
                        continue;

                    double lx, wy;
                    GetBlockDimensions(tr, btr, out lx, out wy);
                    result.Add(new TbmBlockInfo
                    {
                        Name = name,
                        LengthX = lx,
                        WidthY = wy
                    });
                }
                tr.Commit();
            }
            // Sorting ignores case, and OrderBy is stable, so names that differ only in case keep
            // their block-table order.
            return result.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        public static string ResolveBlockName(
            Transaction tr, BlockTable bt, string requestedName)
        {
            // A missing table or a blank name returns null instead of throwing, and callers treat
            // null as not found.
            if (bt == null || string.IsNullOrWhiteSpace(requestedName)) return null;
            if (bt.Has(requestedName)) return requestedName;

            // Falls back to a linear case-insensitive scan and returns the stored spelling, so a
            // later bt[...] lookup uses the definition's own name.
            foreach (ObjectId id in bt)
            {
                BlockTableRecord btr = tr.GetObject(id, OpenMode.ForRead) as BlockTableRecord;
                if (btr != null &&
                    string.Equals(btr.Name, requestedName, StringComparison.OrdinalIgnoreCase))
                    return btr.Name;
            }
            return null;
        }

        public static double GetBlockLength(Transaction tr, BlockTable bt, string blockName)
        {
            string resolved = ResolveBlockName(tr, bt, blockName);
            // An unknown name gives length 0, which ResolveLength in TbmChainCalculator treats as
            // having no block length.
            if (resolved == null) return 0;
            BlockTableRecord btr = tr.GetObject(
                bt[resolved], OpenMode.ForRead) as BlockTableRecord;
            if (btr == null) return 0;
            double lx, wy;
            GetBlockDimensions(tr, btr, out lx, out wy);
            return lx;
        }

        private static void GetBlockDimensions(
            Transaction tr,
            BlockTableRecord btr,
            out double lengthX,
            out double widthY)
        {
            // Stays null until an entity reports extents, and remains null for a definition with
            // no measurable entity.
            Extents3d? extents = null;
            foreach (ObjectId id in btr)
            {
                Entity entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (entity == null) continue;
                // Reading GeometricExtents can throw. The empty catch skips such an entity so that
                // one bad entity does not zero the whole block.
                try
                {
                    Extents3d current = entity.GeometricExtents;
                    if (!extents.HasValue)
                    {
                        extents = current;
                        continue;
                    }
                    // Grows the box axis by axis: (0,0)-(2,1) merged with (1,-1)-(5,0.5) gives
                    // (0,-1)-(5,1), which is length 5 and width 2.
                    Extents3d combined = extents.Value;
                    extents = new Extents3d(
                        new Point3d(
                            Math.Min(combined.MinPoint.X, current.MinPoint.X),
                            Math.Min(combined.MinPoint.Y, current.MinPoint.Y),
                            Math.Min(combined.MinPoint.Z, current.MinPoint.Z)),
                        new Point3d(
                            Math.Max(combined.MaxPoint.X, current.MaxPoint.X),
                            Math.Max(combined.MaxPoint.Y, current.MaxPoint.Y),
                            Math.Max(combined.MaxPoint.Z, current.MaxPoint.Z)));
                }
                catch { }
            }

            // With no measurable entity, the block reports a 0 by 0 footprint.
            if (!extents.HasValue)
            {
                lengthX = 0;
                widthY = 0;
                return;
            }

            // Only the X and Y spans are reported; the Z span is gathered but not used.
            lengthX = Math.Abs(extents.Value.MaxPoint.X - extents.Value.MinPoint.X);
            widthY = Math.Abs(extents.Value.MaxPoint.Y - extents.Value.MinPoint.Y);
        }
    }
}
