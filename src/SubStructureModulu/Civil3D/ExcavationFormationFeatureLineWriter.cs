/*
 * Builds closed Civil 3D feature lines from point lists and manages their replacement and removal
 * through XData tags. Creating one means checking the points, making sure the layer exists, adding
 * a closed 3D polyline to model space, and making a FeatureLine from it with a unique name. The
 * FeatureLine is then placed on the layer and tagged through GeneratedObjectRegistry, and the
 * helper polyline is erased. Replacement creates the new line and erases older lines with the same
 * project, role and source in one transaction, so either both steps commit or neither does. The
 * removal methods find their targets only through those tags, so untagged entities are never
 * touched.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using _valmeTia.SubStructureModulu.Domain;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;

namespace _valmeTia.SubStructureModulu.Civil3D
{
    /// <summary>
    /// FeatureLine yaşam döngüsünü tek noktada yönetir.
    ///
    /// İş akışı:
    /// 1) yeni FeatureLine Transaction içinde doğrulanır ve etiketlenir,
    /// 2) aynı proje + rol + kaynak için eski FeatureLine'lar silinir,
    /// 3) ardından Commit yapılır.
    ///
    /// Böylece aynı pencere içinde ardışık ExtractPipeTab/ExtractManholeTab çağrılarında
    /// ilk FeatureLine sonraki commit'e kadar silinmez ve çift FeatureLine oluşmaz.
    /// </summary>
    public sealed class ExcavationFormationFeatureLineWriter
    {
        /// <summary>
        /// Layer names that callers pass as layerName. EnsureLayer creates any of them that the
        /// drawing lacks.
        /// </summary>
        public const string PipeBottomLayer = "PELNEVIO_KAZI_BORU_TABAN";
        public const string PipeWorkingLayer = "PELNEVIO_KAZI_BORU_CALISMA";
        public const string ManholeBottomLayer = "PELNEVIO_KAZI_BACA_TABAN";
        public const string ManholeWorkingLayer = "PELNEVIO_KAZI_BACA_CALISMA";
        public const string CorridorBoundaryLayer = "PELNEVIO_KAZI_HAT_KORIDOR";

        /// <summary>
        /// Creates the new line first and then erases its predecessors in the same transaction. If
        /// creation throws, the transaction is disposed without a commit and the old lines stay in
        /// place.
        /// </summary>
        public ObjectId ReplaceClosedFeatureLine(
            Database db,
            IList<InfraPoint3> points,
            string requestedName,
            string layerName,
            Guid projectId,
            GeneratedObjectRole role,
            int generation,
            string sourceKind,
            string sourceHandle,
            Guid? typeId)
        {
            if (db == null) throw new ArgumentNullException("db");
            // Checking here fails fast, before any transaction is opened.
            ValidatePoints(points);

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                ObjectId newId = CreateClosedFeatureLine(
                    tr,
                    db,
                    points,
                    requestedName,
                    layerName,
                    projectId,
                    role,
                    generation,
                    sourceKind,
                    sourceHandle,
                    typeId);

                // The new line already carries the same tag and would match the search, so its id
                // is passed as keepId to spare it.
                EraseExistingForSourceRole(tr, db, projectId, role, sourceKind, sourceHandle, newId);

                tr.Commit();
                return newId;
            }
        }

        /// <summary>
        /// Runs inside the caller's transaction and does not commit, so the caller's commit decides
        /// whether the line is kept. Points are checked again because the method can be called
        /// directly.
        /// </summary>
        public ObjectId CreateClosedFeatureLine(
            Transaction tr,
            Database db,
            IList<InfraPoint3> points,
            string requestedName,
            string layerName,
            Guid projectId,
            GeneratedObjectRole role,
            int generation,
            string sourceKind,
            string sourceHandle,
            Guid? typeId)
        {
            ValidatePoints(points);
            // The layer is created before the assignment to fl.Layer below, so that assignment
            // finds an existing layer.
            EnsureLayer(db, tr, layerName);

            Point3dCollection verts = new Point3dCollection();
            for (int i = 0; i < points.Count; i++)
                verts.Add(new Point3d(points[i].X, points[i].Y, points[i].Z));

            BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead, false) as BlockTable;
            BlockTableRecord btr = bt == null
                ? null
                : tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite, false) as BlockTableRecord;

            if (btr == null)
                throw new InvalidOperationException("ModelSpace açılamadı.");

            // The closed flag joins the last vertex back to the first, so three points give a
            // triangle.
            Polyline3d poly = new Polyline3d(Poly3dType.SimplePoly, verts, true);
            poly.SetDatabaseDefaults(db);

            // The polyline is appended and registered in the transaction before
            // FeatureLine.Create, which takes its ObjectId.
            ObjectId polyId = btr.AppendEntity(poly);
            tr.AddNewlyCreatedDBObject(poly, true);

            // The name is chosen against the FeatureLines already in model space.
            string fineName = GetUniqueFeatureLineName(tr, db, requestedName);

            ObjectId flId = FeatureLine.Create(fineName, polyId);
            FeatureLine fl = tr.GetObject(flId, OpenMode.ForWrite, false) as FeatureLine;
            if (fl == null)
                throw new InvalidOperationException("FeatureLine oluşturuldu ancak açılamadı.");

            fl.Layer = layerName;
            // The tag is written after the layer is set, with the same project, role and source
            // that EraseExistingForSourceRole later matches on.
            GeneratedObjectRegistry.Tag(db, tr, fl, projectId, role, generation, sourceKind, sourceHandle, typeId);

            // Kaynak 3D Polyline yalnızca FeatureLine oluşturmak için kullanılır.
            // Bu geçici polyline hiçbir zaman ayrı bir nesne olarak bırakılmaz.
            if (!poly.IsErased)
                poly.Erase();

            return flId;
        }

        /// <summary>
        /// Passes ObjectId.Null as keepId, so every matching tagged entity is erased, in a
        /// transaction of its own.
        /// </summary>
        public int RemoveForSourceRole(Database db, Guid projectId, GeneratedObjectRole role, string sourceKind, string sourceHandle)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                int removed = EraseExistingForSourceRole(tr, db, projectId, role, sourceKind, sourceHandle, ObjectId.Null);
                tr.Commit();
                return removed;
            }
        }

        /// <summary>
        /// Works in two passes: it collects matching ids while walking model space and erases them
        /// afterwards, each opened for write. Project and role must match exactly. Source kind and
        /// handle match ignoring case, with null treated as empty; for example, a tag handle "2A3"
        /// matches "2a3".
        /// </summary>
        private int EraseExistingForSourceRole(
            Transaction tr,
            Database db,
            Guid projectId,
            GeneratedObjectRole role,
            string sourceKind,
            string sourceHandle,
            ObjectId keepId)
        {
            int removed = 0;
            BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead, false) as BlockTable;
            BlockTableRecord btr = bt == null
                ? null
                : tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead, false) as BlockTableRecord;

            if (btr == null)
                return 0;

            List<ObjectId> ids = new List<ObjectId>();
            foreach (ObjectId id in btr)
            {
                if (!keepId.IsNull && id == keepId)
                    continue;

                // Erased objects are opened too (openErased is true) and then skipped.
                Entity e = tr.GetObject(id, OpenMode.ForRead, true) as Entity;
                if (e == null || e.IsErased)
                    continue;

                GeneratedObjectTagData tag;
                // Entities without a readable tag are ignored, so objects that were not made by
                // this code are never erased.
                if (!GeneratedObjectRegistry.TryReadTag(e, out tag))
                    continue;

                if (tag.ProjectId != projectId) continue;
                if (tag.Role != role) continue;
                if (!string.Equals(tag.SourceKind ?? string.Empty, sourceKind ?? string.Empty, StringComparison.OrdinalIgnoreCase)) continue;
                if (!string.Equals(tag.SourceHandle ?? string.Empty, sourceHandle ?? string.Empty, StringComparison.OrdinalIgnoreCase)) continue;

                ids.Add(id);
            }

            for (int i = 0; i < ids.Count; i++)
            {
                Entity e = tr.GetObject(ids[i], OpenMode.ForWrite, true) as Entity;
                if (e == null || e.IsErased)
                    continue;

                e.Erase();
                removed++;
            }

            return removed;
        }

        /// <summary>
        /// Ignores source kind and handle and erases every tagged model-space entity with this
        /// project and role. The transaction commits even when model space cannot be opened, and
        /// the method then returns 0.
        /// </summary>
        public int RemoveAllForRole(Database db, Guid projectId, GeneratedObjectRole role)
        {
            if (db == null) throw new ArgumentNullException("db");

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                int removed = 0;
                BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead, false) as BlockTable;
                BlockTableRecord btr = bt == null
                    ? null
                    : tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead, false) as BlockTableRecord;

                if (btr != null)
                {
                    List<ObjectId> ids = new List<ObjectId>();
                    foreach (ObjectId id in btr)
                    {
                        Entity e = tr.GetObject(id, OpenMode.ForRead, true) as Entity;
                        if (e == null || e.IsErased) continue;

                        GeneratedObjectTagData tag;
                        if (!GeneratedObjectRegistry.TryReadTag(e, out tag))
                            continue;

                        if (tag.ProjectId == projectId && tag.Role == role)
                            ids.Add(id);
                    }

                    foreach (ObjectId id in ids)
                    {
                        Entity e = tr.GetObject(id, OpenMode.ForWrite, true) as Entity;
                        if (e == null || e.IsErased) continue;

                        e.Erase();
                        removed++;
                    }
                }

                tr.Commit();
                return removed;
            }
        }

        /// <summary>
        /// A blank name throws. If the layer table cannot be opened, the method returns without
        /// creating anything. A new layer gets only its name and otherwise default properties.
        /// </summary>
        private static void EnsureLayer(Database db, Transaction tr, string layerName)
        {
            if (string.IsNullOrWhiteSpace(layerName))
                throw new InvalidOperationException("FeatureLine layer adı boş.");

            LayerTable lt = tr.GetObject(db.LayerTableId, OpenMode.ForRead, false) as LayerTable;
            if (lt == null || lt.Has(layerName))
                return;

            lt.UpgradeOpen();
            LayerTableRecord ltr = new LayerTableRecord { Name = layerName };
            lt.Add(ltr);
            tr.AddNewlyCreatedDBObject(ltr, true);
        }

        /// <summary>
        /// Collects existing FeatureLine names ignoring case and returns the trimmed request, or
        /// "PELNEVIO_KAZI_FL" when the request is blank, if that name is free. Otherwise it tries
        /// suffixes from _2 upward; for example, with "A" and "a_2" taken, it returns "A_3". After
        /// _99999 it falls back to the first 8 hex digits of a new Guid.
        /// </summary>
        private static string GetUniqueFeatureLineName(Transaction tr, Database db, string requestedName)
        {
            string baseName = string.IsNullOrWhiteSpace(requestedName) ? "PELNEVIO_KAZI_FL" : requestedName.Trim();
            HashSet<string> used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead, false) as BlockTable;
            BlockTableRecord btr = bt == null
                ? null
                : tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead, false) as BlockTableRecord;

            if (btr != null)
            {
                foreach (ObjectId id in btr)
                {
                    FeatureLine fl = tr.GetObject(id, OpenMode.ForRead, true) as FeatureLine;
                    if (fl == null || fl.IsErased)
                        continue;

                    if (!string.IsNullOrWhiteSpace(fl.Name))
                        used.Add(fl.Name);
                }
            }

            if (!used.Contains(baseName))
                return baseName;

            for (int i = 2; i < 100000; i++)
            {
                string candidate = baseName + "_" + i.ToString(CultureInfo.InvariantCulture);
                if (!used.Contains(candidate))
                    return candidate;
            }

            return baseName + "_" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        /// <summary>
        /// Requires at least three points, each with finite X, Y and Z; NaN or infinity anywhere
        /// throws.
        /// </summary>
        private static void ValidatePoints(IList<InfraPoint3> points)
        {
            if (points == null || points.Count < 3)
                throw new InvalidOperationException("Kapalı FeatureLine için en az 3 nokta gerekir.");

            for (int i = 0; i < points.Count; i++)
            {
                if (double.IsNaN(points[i].X) || double.IsNaN(points[i].Y) || double.IsNaN(points[i].Z) ||
                    double.IsInfinity(points[i].X) || double.IsInfinity(points[i].Y) || double.IsInfinity(points[i].Z))
                    throw new InvalidOperationException("FeatureLine noktalarında geçersiz koordinat var.");
            }
        }
    }
}
