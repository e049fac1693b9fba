/*
 * Helpers for the excavation grading step, used to name, create and link the grading objects.
 * Feature lines are made by way of temporary 3D polylines. Failures in deleting step associations
 * are logged and do not end the build. Grading results are linked to the culvert in their own
 * locked transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using _valmeTia.MenfezModulu.Core;
using FeatureLine = Autodesk.Civil.DatabaseServices.FeatureLine;

namespace _valmeTia.MenfezModulu.Services
{
    /// <summary>The helpers of the excavation grading step (CulvertAssemblyBuildService.ExcavationGrading.cs).</summary>
    public sealed partial class CulvertAssemblyBuildService
    {
        /// <summary>
        /// The grading start of one heel: the heel, its index, and its bottom and target feature
        /// lines.
        /// </summary>
        private sealed class HeelExcavationSeed
        {
            public CulvertHeelDefinition Heel;
            public int Index;
            public ObjectId BottomFeatureLineId;
            public ObjectId TargetFeatureLineId;
        }

        /// <summary>The first eight hex digits of the id, for short object names.</summary>
        private static string ShortId(Guid id) => id.ToString("N").Substring(0, 8).ToUpperInvariant();

        /// <summary>The name with the characters that CAD object names refuse replaced by '_'.</summary>
        private static string SafeCadName(string name)
        {
            // Blank input gets a fixed name; other names are trimmed, and each listed character or
            // control character becomes '_', e.g. "A/B" → "A_B".
            if (string.IsNullOrWhiteSpace(name)) return "MENFEZ";
            var chars = name.Trim().Select(c => "<>/\\\":;?*|,=`".IndexOf(c) >= 0 || char.IsControl(c) ? '_' : c).ToArray();
            return new string(chars);
        }

        /// <summary>A feature line through the points, made from a 3D polyline that is erased afterwards.</summary>
        private static ObjectId CreateFeatureLineFromPoints(Transaction tr, Database db, List<Point3d> points, bool closed, ObjectId layerId, string name)
        {
            var pts = RemoveNearDuplicatePoints(points);
            // The check runs after merging near-duplicate plan points, so two points that differ
            // only in Z count as one.
            if (pts.Count < 2) throw new InvalidOperationException(name + " için en az iki farklı nokta gerekir.");
            var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
            // The polyline exists only because FeatureLine.Create takes an entity id; it is erased
            // once the feature line exists.
            var poly = new Polyline3d(Poly3dType.SimplePoly, new Point3dCollection(pts.ToArray()), closed);
            poly.SetDatabaseDefaults(db);
            poly.LayerId = layerId;
            ObjectId polyId = space.AppendEntity(poly);
            tr.AddNewlyCreatedDBObject(poly, true);
            ObjectId featureLineId = FeatureLine.Create(name, polyId);
            var featureLine = (FeatureLine)tr.GetObject(featureLineId, OpenMode.ForWrite);
            featureLine.LayerId = layerId;
            poly.Erase();
            return featureLineId;
        }

        private static void DeleteGradingStepAssociationSafe(Document doc, ObjectId sourceFeatureLineId, string stepId, string tag)
        {
            try
            {
                // On failure only a log line remains, and the build continues.
                KoseliGradingEngine.DeleteStepAssociation(doc.Database, sourceFeatureLineId, stepId);
            }
            catch (System.Exception ex)
            {
                LogExcavation("STEP_ASSOCIATION_DELETE_FAILED | " + tag + " | " + ex.Message);
            }
        }

        /// <summary>Links the grading's daylight and corner feature lines and its surface to the culvert.</summary>
        private static void LinkGradingResult(Document doc, CulvertAssemblyModel model, KoseliGradingResult result, Guid componentId,
            CulvertComponentRole daylightRole, CulvertComponentRole surfaceRole, int index, CulvertBuildSummary summary)
        {
            if (result == null) return;
            var lines = new List<ObjectId>();
            if (!result.DaylightFeatureLineId.IsNull) lines.Add(result.DaylightFeatureLineId);
            if (result.CornerFeatureLineIds != null) lines.AddRange(result.CornerFeatureLineIds.Where(id => !id.IsNull));
            // The document is locked here because this runs outside the build's own lock and
            // transactions.
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (var id in lines) LinkEntity(tr, id, model.Id, componentId, daylightRole, index);
                if (!result.GradingSurfaceId.IsNull) LinkEntity(tr, result.GradingSurfaceId, model.Id, componentId, surfaceRole, index);
                tr.Commit();
            }
            // Only the daylight and corner lines are counted; the surface is linked but not
            // counted.
            summary.ExcavationFeatureLines += lines.Count;
        }
    }
}
