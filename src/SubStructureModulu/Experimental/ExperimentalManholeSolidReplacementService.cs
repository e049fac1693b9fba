/*
 * Replaces one standard component solid of a manhole block reference with copies of the Solid3d
 * entities in a template block definition, found by key through
 * ExperimentalManholeSolidTemplateRepository.TryGetTemplateBtr. Each template solid is cloned and
 * mapped from the template's local frame (reference point at the XY origin, base at Z=0, as
 * Capture stores them) to the block's XY position at the given base Z, turned by the block
 * rotation and scaled by its uniform XY scale. The standard solid is erased only after at least
 * one clone has been appended. An exception inside the main block erases the clones already added
 * and returns a failed result carrying the exception message. All changes go through the caller's
 * transaction, which the caller must commit or abort.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace _valmeTia.SubStructureModulu.Experimental
{
    /// <summary>
    /// Seçilen component için özel solid template'ten gerçek solid üretimi.
    /// </summary>
    public static class ExperimentalManholeSolidReplacementService
    {
        /// <summary>
        /// Relative tolerance: the two XY factors count as equal when they differ by at most this
        /// fraction of the larger one, e.g. sx=2 and sy=2.0000015 differ by 1.5e-6, below 2e-6, so
        /// they are accepted.
        /// </summary>
        private const double ScaleTolerance = 0.000001;

        /// <summary>
        /// Reports failure through the result instead of throwing; Replaced is true only when
        /// clones were added and the standard solid was erased, and ReplacementIds then lists the
        /// new model-space solids.
        /// </summary>
        public static ReplacementResult TryReplaceComponent(
            Database db,
            Transaction tr,
            BlockReference manhole,
            string templateKey,
            double baseZ,
            ObjectId standardSolidId,
            string componentName)
        {
            // Every early return before the try block leaves the drawing untouched, with Replaced
            // false and a message saying which input was missing.
            var result = new ReplacementResult { Replaced = false, Message = string.Empty };

            if (db == null || tr == null || manhole == null)
            {
                result.Message = "Database/transaction/baca bilgisi eksik.";
                return result;
            }

            if (standardSolidId.IsNull)
            {
                result.Message = "Standart component solid bulunamadı.";
                return result;
            }

            if (string.IsNullOrWhiteSpace(templateKey))
            {
                result.Message = "Özel solid template anahtarı boş.";
                return result;
            }

            ObjectId btrId;
            // Succeeds only when a block named by the key exists and holds at least one Solid3d.
            if (!ExperimentalManholeSolidTemplateRepository.TryGetTemplateBtr(db, tr, templateKey, out btrId))
            {
                result.Message = "Özel solid template bulunamadı veya Solid3d içermiyor.";
                return result;
            }

            // Only magnitudes are used, so the sign of a scale factor never reaches the transform.
            double sx = Math.Abs(manhole.ScaleFactors.X);
            double sy = Math.Abs(manhole.ScaleFactors.Y);
            // A zero or near-zero factor would collapse the clones, so such blocks are refused.
            if (sx <= 1e-12 || sy <= 1e-12)
            {
                result.Message = "Baca XY ölçeği geçersiz.";
                return result;
            }

            double max = Math.Max(sx, sy);
            // Non-uniform XY scale is refused here, so the standard solid is left in place.
            if (Math.Abs(sx - sy) > ScaleTolerance * max)
            {
                result.Message = "Custom solid replacement non-uniform XY scale desteklemiyor; standart solid korundu.";
                return result;
            }

            // Z takes the same factor as XY, because a Solid3d only accepts uniform scaling;
            // template heights are therefore scaled with the block.
            double xyScale = (sx + sy) * 0.5;
            // Axes are turned about world Z by the block rotation, then scaled; with rotation π/2
            // and scale 2, X becomes (0,2,0), Y (-2,0,0), Z (0,0,2), so a template point (1,0,h)
            // lands at targetOrigin+(0,2,2h).
            Vector3d zAxis = Vector3d.ZAxis.MultiplyBy(xyScale);
            Vector3d xAxis = Vector3d.XAxis.RotateBy(manhole.Rotation, Vector3d.ZAxis).MultiplyBy(xyScale);
            Vector3d yAxis = Vector3d.YAxis.RotateBy(manhole.Rotation, Vector3d.ZAxis).MultiplyBy(xyScale);
            // Z comes from baseZ, not from the block position, so the template base at local Z=0
            // sits at baseZ.
            var targetOrigin = new Point3d(manhole.Position.X, manhole.Position.Y, baseZ);
            var transform = Matrix3d.AlignCoordinateSystem(
                Point3d.Origin,
                Vector3d.XAxis,
                Vector3d.YAxis,
                Vector3d.ZAxis,
                targetOrigin,
                xAxis,
                yAxis,
                zAxis);

            // Records each appended clone so the catch block can erase them if a later step fails.
            var createdIds = new List<ObjectId>();
            try
            {
                var btr = tr.GetObject(btrId, OpenMode.ForRead, false) as BlockTableRecord;
                if (btr == null)
                {
                    result.Message = "Özel solid template BlockTableRecord açılamadı.";
                    return result;
                }

                var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead, false) as BlockTable;
                // Clones always go to model space, opened for write here.
                var ms = bt == null ? null : tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite, false) as BlockTableRecord;
                if (ms == null)
                {
                    result.Message = "ModelSpace açılamadı.";
                    return result;
                }

                // Clones take the standard solid's layer; if it cannot be read, the fixed layer
                // name below is used instead.
                ObjectId layerId = ObjectId.Null;
                try
                {
                    var standard = tr.GetObject(standardSolidId, OpenMode.ForRead, false) as Entity;
                    if (standard != null) layerId = standard.LayerId;
                }
                catch { layerId = ObjectId.Null; }

                // Entities in the template that are not Solid3d are skipped.
                foreach (ObjectId id in btr)
                {
                    var solid = tr.GetObject(id, OpenMode.ForRead, false) as Solid3d;
                    if (solid == null) continue;

                    // Cloning leaves the template's own solids unchanged; the clone is not yet in
                    // the database.
                    var clone = solid.Clone() as Solid3d;
                    if (clone == null)
                        throw new InvalidOperationException("Template Solid3d klonlanamadı.");

                    try
                    {
                        clone.TransformBy(transform);
                        // Database defaults are applied first so that the layer set next overrides
                        // the default one.
                        clone.SetDatabaseDefaults(db);
                        if (!layerId.IsNull)
                            clone.LayerId = layerId;
                        else
                            clone.Layer = "1E1_INFRA_SOLID_MANHOLE";

                        ObjectId newId = ms.AppendEntity(clone);
                        tr.AddNewlyCreatedDBObject(clone, true);
                        createdIds.Add(newId);
                    }
                    catch
                    {
                        // A clone that failed before being added is not owned by the database, so
                        // it is disposed here; the rethrow reaches the outer catch, which erases
                        // earlier clones.
                        try { clone.Dispose(); } catch { }
                        throw;
                    }
                }

                // Thrown rather than returned so the outer catch builds the failure result.
                if (createdIds.Count == 0)
                    throw new InvalidOperationException("Template içinde üretilebilir Solid3d bulunamadı.");

                // Erasing the standard solid comes last, so a failure while copying never leaves
                // the component without any solid.
                var standardEntity = tr.GetObject(standardSolidId, OpenMode.ForWrite, false) as Entity;
                if (standardEntity == null)
                    throw new InvalidOperationException("Standart component solid açılamadı.");
                standardEntity.Erase(true);

                result.Replaced = true;
                result.ReplacementIds.AddRange(createdIds);
                result.Message = (componentName ?? "Component") + " özel solid ile değiştirildi.";
                return result;
            }
            catch (Exception ex)
            {
                // Undo of this call's additions: each appended clone is erased, and errors are
                // swallowed so the result keeps the original exception message.
                foreach (var id in createdIds)
                {
                    try
                    {
                        var e = tr.GetObject(id, OpenMode.ForWrite, false) as Entity;
                        if (e != null && !e.IsErased) e.Erase(true);
                    }
                    catch { }
                }

                result.Replaced = false;
                result.ReplacementIds.Clear();
                result.Message = ex.Message;
                return result;
            }
        }
    }
}
