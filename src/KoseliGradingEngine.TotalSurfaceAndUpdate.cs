/*
 * Rebuilds one combined grading TIN surface from all stored grading step associations, keeps
 * per-FeatureLine association records in extension dictionaries, reads FeatureLine vertices and
 * erases objects a grading run produced. RebuildTotalGradingSurface first erases every surface
 * carrying the total-surface marker Xrecord, then builds a fresh one from breaklines gathered out
 * of the associations and marks it, so the next rebuild can find and replace it. Association data
 * lives in Xrecords as text entries of the form KEY=value. TryLoadAssociation parses those entries
 * through ApplyAssociationRecord, which reads handles as hexadecimal text and numbers in invariant
 * culture, matching HandleText and Inv. Update erases a previous result's objects before calling
 * Run again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using FeatureLinePointType = Autodesk.Civil.FeatureLinePointType;

namespace _valmeTia
{
    internal static partial class KoseliGradingEngine
    {
        /// <summary>
        /// Uses two separate locked transactions. The first commits the erasure of old marked total
        /// surfaces, and the second creates the new one, so the old surfaces are gone even if
        /// creation fails. Associations are loaded before either transaction starts.
        /// </summary>
        public static ObjectId RebuildTotalGradingSurface(Document doc, string requestedName)
        {
            if (doc == null) throw new ArgumentNullException("doc");
            Database db = doc.Database;
            List<KoseliGradingAssociation> associations = LoadAllStepAssociations(db);
            using (doc.LockDocument())
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // Surface ids are enumerated from the Civil active document.
                    CivilDocument civilDocument = CivilApplication.ActiveDocument;
                    foreach (ObjectId surfaceId in civilDocument.GetSurfaceIds())
                    {
                        // Opening with the erased flag set lets already-erased ids be read without
                        // an error, and the check below then skips them.
                        TinSurface candidate = tr.GetObject(surfaceId, OpenMode.ForRead, true) as TinSurface;
                        if (candidate == null || candidate.IsErased)
                            continue;
                        // Only surfaces whose extension dictionary holds the marker key are
                        // erased. Any other TinSurface in the drawing is left alone.
                        if (!IsMarkedTotalSurface(tr, candidate))
                            continue;
                        candidate.UpgradeOpen();
                        candidate.Erase();
                    }
                    tr.Commit();
                }
            }
            // With no associations the method returns Null after the old totals are erased, so the
            // drawing ends up with no total surface at all.
            if (associations.Count == 0)
                return ObjectId.Null;
            using (doc.LockDocument())
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // A blank or whitespace name falls back to the fixed default. Any other name
                    // is trimmed and passed through GetUniqueSurfaceName before the surface is
                    // created.
                    string requested = string.IsNullOrWhiteSpace(requestedName) ? "1E1_GRADING_TOPLAM" : requestedName.Trim();
                    string surfaceName = GetUniqueSurfaceName(tr, requested);
                    ObjectId surfaceId = TinSurface.Create(db, surfaceName);
                    TinSurface surface = tr.GetObject(surfaceId, OpenMode.ForWrite) as TinSurface;
                    if (surface == null) throw new InvalidOperationException("Toplam Grading Yüzeyi oluşturulamadı.");
                    HashSet<ObjectId> uniqueIds = new HashSet<ObjectId>();
                    // Adds an id only if it is non-null, valid, not already collected, resolves to
                    // an Entity and is not erased. Any exception while opening it is swallowed, so
                    // a stale handle is skipped instead of aborting the rebuild.
                    Action<ObjectId> includeId = delegate(ObjectId id)
                    {
                        if (id.IsNull || !id.IsValid || uniqueIds.Contains(id)) return;
                        try
                        {
                            DBObject obj = tr.GetObject(id, OpenMode.ForRead, true);
                            Autodesk.AutoCAD.DatabaseServices.Entity ent = obj as Autodesk.AutoCAD.DatabaseServices.Entity;
                            if (ent != null && !ent.IsErased) uniqueIds.Add(id);
                        }
                        catch { }
                    };
                    // For each association this takes the source FeatureLine and one partner. The
                    // partner is the target FeatureLine for BetweenFeatureLines and the daylight
                    // FeatureLine for every other criterion. It also takes all tie, edge and
                    // intersection lines. Corner FeatureLines and hatch lines are never added as
                    // breaklines.
                    foreach (KoseliGradingAssociation association in associations)
                    {
                        includeId(association.Options.SourceFeatureLineId);
                        if (association.Options.Criterion == GradingCriterion.BetweenFeatureLines)
                            includeId(association.Options.TargetFeatureLineId);
                        else
                            includeId(association.Result.DaylightFeatureLineId);
                        foreach (ObjectId oneId in association.Result.SurfaceTieLineIds) includeId(oneId);
                        foreach (ObjectId oneId in association.Result.SurfaceEdgeLineIds) includeId(oneId);
                        foreach (ObjectId oneId in association.Result.IntersectionLineIds) includeId(oneId);
                    }
                    // Fewer than two distinct live entities cannot make a useful surface. The
                    // just-created surface is erased and committed, and Null is returned. For
                    // example, one association whose daylight line was erased and which has no
                    // tie, edge or intersection lines yields only the source id, so the count is
                    // 1.
                    if (uniqueIds.Count < 2)
                    {
                        surface.Erase();
                        tr.Commit();
                        return ObjectId.Null;
                    }
                    ObjectIdCollection breaklines = new ObjectIdCollection();
                    foreach (ObjectId id in uniqueIds) breaklines.Add(id);
                    surface.BreaklinesDefinition.AddStandardBreaklines(breaklines, 0.1, 0.0, 0.0, 0.0);
                    // The marker is written in the same transaction as creation, so the next call
                    // to this method recognises and replaces this surface.
                    MarkTotalSurface(tr, surface);
                    surface.Rebuild();
                    tr.Commit();
                    return surfaceId;
                }
            }
        }
        /// <summary>
        /// Only the presence of the marker key matters; the Xrecord contents are not inspected. A
        /// missing dictionary or any read error counts as unmarked.
        /// </summary>
        private static bool IsMarkedTotalSurface(Transaction tr, TinSurface surface)
        {
            if (tr == null || surface == null || surface.ExtensionDictionary.IsNull) return false;
            try
            {
                DBDictionary dictionary = tr.GetObject(surface.ExtensionDictionary, OpenMode.ForRead) as DBDictionary;
                return dictionary != null && dictionary.Contains(TotalSurfaceMarkerKey);
            }
            catch { return false; }
        }
        /// <summary>
        /// Passes an empty group id, so the marker Xrecord gets no GROUPID entry.
        /// </summary>
        private static void MarkTotalSurface(Transaction tr, TinSurface surface)
        {
            MarkTotalSurface(tr, surface, string.Empty);
        }

        /// <summary>
        /// Creates the extension dictionary if needed, which requires the surface to be open for
        /// write. If a marker Xrecord already exists it is reused and its Data replaced, so
        /// repeated marking never piles up entries. The Data always starts with the fixed marker
        /// text. A non-blank groupId such as "G7" adds a second text value "GROUPID=G7".
        /// </summary>
        private static void MarkTotalSurface(Transaction tr, TinSurface surface, string groupId)
        {
            if (tr == null || surface == null)
                return;
            if (surface.ExtensionDictionary.IsNull) surface.CreateExtensionDictionary();
            DBDictionary dictionary = tr.GetObject(surface.ExtensionDictionary, OpenMode.ForWrite) as DBDictionary;
            if (dictionary == null) return;
            Xrecord record;
            if (dictionary.Contains(TotalSurfaceMarkerKey))
                record = tr.GetObject(dictionary.GetAt(TotalSurfaceMarkerKey), OpenMode.ForWrite) as Xrecord;
            else
            {
                record = new Xrecord();
                dictionary.SetAt(TotalSurfaceMarkerKey, record);
                // The new Xrecord is added to the dictionary first and then registered with the
                // transaction, so the transaction owns it and commits or discards it together with
                // the dictionary change.
                tr.AddNewlyCreatedDBObject(record, true);
            }
            if (record != null)
            {
                List<TypedValue> values = new List<TypedValue>();
                values.Add(new TypedValue((int)DxfCode.Text, "1E1_TOTAL_GRADING_SURFACE=1"));
                if (!string.IsNullOrWhiteSpace(groupId))
                    values.Add(new TypedValue((int)DxfCode.Text, "GROUPID=" + groupId));
                record.Data = new ResultBuffer(values.ToArray());
            }
        }
        // Bir sonraki grading adımı bu FeatureLine'a eklendiğinde alacağı sıra numarası.
        public static int GetNextStepOrder(Database db, ObjectId sourceFeatureLineId)
        {
            // Takes the highest StepOrder among the FeatureLine's stored steps and adds one. With
            // no steps the result is 1, and orders 1, 4 and 2 give 5. Gaps are never refilled.
            // Because max starts at 0, zero or negative orders do not lower the result.
            int max = 0;
            List<KoseliGradingAssociation> existing = LoadStepAssociations(db, sourceFeatureLineId);
            foreach (KoseliGradingAssociation a in existing)
                if (a.Options.StepOrder > max) max = a.Options.StepOrder;
            return max + 1;
        }

        /// <summary>
        /// Handles two storage layouts. An id starting with LEGACY_ (any case) removes the single
        /// record under AssociationDictionaryKey. Any other id removes the STEP_-prefixed entry
        /// inside the steps subdictionary. Every early return leaves the transaction uncommitted,
        /// so nothing changes on disk.
        /// </summary>
        public static void DeleteStepAssociation(Database db, ObjectId sourceFeatureLineId, string stepId)
        {
            if (db == null || sourceFeatureLineId.IsNull || string.IsNullOrWhiteSpace(stepId)) return;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                FeatureLine sourceFeatureLine = tr.GetObject(sourceFeatureLineId, OpenMode.ForRead, true) as FeatureLine;
                if (sourceFeatureLine == null || sourceFeatureLine.ExtensionDictionary.IsNull) return;
                DBDictionary extensionDictionary = tr.GetObject(sourceFeatureLine.ExtensionDictionary, OpenMode.ForWrite) as DBDictionary;
                if (extensionDictionary == null) return;
                // Any id with this prefix deletes the whole legacy record, whatever follows the
                // prefix.
                if (stepId.StartsWith("LEGACY_", StringComparison.OrdinalIgnoreCase))
                {
                    if (extensionDictionary.Contains(AssociationDictionaryKey))
                    {
                        // The entry is removed from the dictionary before the record is erased.
                        // The record is reopened with the erased flag so an already-erased record
                        // is tolerated.
                        ObjectId recordId = extensionDictionary.GetAt(AssociationDictionaryKey);
                        extensionDictionary.Remove(AssociationDictionaryKey);
                        DBObject recordObj = tr.GetObject(recordId, OpenMode.ForWrite, true);
                        if (recordObj != null && !recordObj.IsErased) recordObj.Erase();
                    }
                    tr.Commit();
                    return;
                }
                if (!extensionDictionary.Contains(StepsDictionaryKey)) return;
                DBDictionary stepsDictionary = tr.GetObject(extensionDictionary.GetAt(StepsDictionaryKey), OpenMode.ForWrite) as DBDictionary;
                if (stepsDictionary == null) return;
                // The key is formed by prefixing the id, so stepId "abc" maps to the entry
                // "STEP_abc".
                string stepKey = "STEP_" + stepId;
                if (stepsDictionary.Contains(stepKey))
                {
                    ObjectId recordId = stepsDictionary.GetAt(stepKey);
                    stepsDictionary.Remove(stepKey);
                    DBObject recordObj = tr.GetObject(recordId, OpenMode.ForWrite, true);
                    if (recordObj != null && !recordObj.IsErased) recordObj.Erase();
                }
                tr.Commit();
            }
        }

        /// <summary>
        /// Sets up the cut and fill layers with color indices 1 and 3, plus the zero-slope layer,
        /// in one transaction. Any exception is swallowed. If it happens before the commit, none of
        /// the three layer changes are kept.
        /// </summary>
        public static void EnsureDefaultGradingLayerColors(Document doc)
        {
            if (doc == null) return;
            try
            {
                using (doc.LockDocument())
                {
                    using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        EnsureGradingLayer(tr, doc.Database, "1E1_GRADING_KAZI", 1);
                        EnsureGradingLayer(tr, doc.Database, "1E1_GRADING_DOLGU", 3);
                        EnsureZeroSlopeGradingLayer(tr, doc.Database);
                        tr.Commit();
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// Throws when the id does not resolve to a FeatureLine. Closedness comes from DetectClosed
        /// over all point types of the line.
        /// </summary>
        public static bool IsFeatureLineClosed(Database db, ObjectId featureLineId)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                FeatureLine featureLine = tr.GetObject(featureLineId, OpenMode.ForRead) as FeatureLine;
                if (featureLine == null)
                    throw new InvalidOperationException("Seçilen nesne FeatureLine değil.");
                Point3dCollection featurePoints = featureLine.GetPoints(FeatureLinePointType.AllPoints);
                bool closed = DetectClosed(featureLine, featurePoints);
                tr.Commit();
                return closed;
            }
        }

        /// <summary>
        /// Any exception, including a non-FeatureLine id or a null database, is reported as false.
        /// Callers cannot tell "open" apart from "could not be read".
        /// </summary>
        public static bool IsFeatureLineClosedSafe(Database db, ObjectId featureLineId)
        {
            try { return IsFeatureLineClosed(db, featureLineId); }
            catch { return false; }
        }

        // FeatureLine'ın veri noktalarını (tepe noktaları) ve kapalılık bilgisini okur.
        public static bool GetFeatureLineLinearPathSnapshot(Database db, ObjectId featureLineId, out List<Point3d> vertices, out bool closed)
        {
            // Both out values are set before any check, so callers always get an empty list and
            // false on early exits.
            vertices = new List<Point3d>();
            closed = false;
            if (db == null || featureLineId.IsNull || !featureLineId.IsValid) return false;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                FeatureLine featureLine = tr.GetObject(featureLineId, OpenMode.ForRead, true) as FeatureLine;
                if (featureLine == null) return false;
                Point3dCollection featurePoints = featureLine.GetPoints(FeatureLinePointType.AllPoints);
                closed = DetectClosed(featureLine, featurePoints);
                // The straight-segment check runs against all points of the line. The returned
                // vertices are then taken from elevation points only and normalised with the
                // closed flag.
                EnsureStraightSegmentsOnly(featureLine, featurePoints, closed);
                vertices = NormalizeVertices(featureLine.GetPoints(FeatureLinePointType.ElevationPoint), closed);
                tr.Commit();
            }
            // Returns true only when there are enough vertices to form a path: at least 3 for a
            // closed line and 2 for an open one. The out values are filled even when the result is
            // false.
            return vertices.Count >= (closed ? 3 : 2);
        }

        /// <summary>
        /// Erasing commits on its own before Run starts. If Run then throws, the previous result's
        /// objects are already gone.
        /// </summary>
        public static KoseliGradingResult Update(Document doc, KoseliGradingOptions options, KoseliGradingResult previousResult)
        {
            if (previousResult != null)
                EraseGeneratedObjects(doc, previousResult);
            return Run(doc, options);
        }

        /// <summary>
        /// Erases the grading surface, corner FeatureLines, hatch, tie, edge and intersection
        /// lines, and the daylight FeatureLine, all in one transaction. The source and target
        /// FeatureLines stored in the options are not touched.
        /// </summary>
        public static void EraseGeneratedObjects(Document doc, KoseliGradingResult result)
        {
            if (doc == null || result == null) return;
            using (doc.LockDocument())
            {
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    EraseIfValid(tr, result.GradingSurfaceId);
                    foreach (ObjectId id in result.CornerFeatureLineIds)
                        EraseIfValid(tr, id);
                    foreach (ObjectId id in result.HatchLineIds)
                        EraseIfValid(tr, id);
                    foreach (ObjectId id in result.SurfaceTieLineIds)
                        EraseIfValid(tr, id);
                    foreach (ObjectId id in result.SurfaceEdgeLineIds)
                        EraseIfValid(tr, id);
                    foreach (ObjectId id in result.IntersectionLineIds)
                        EraseIfValid(tr, id);
                    EraseIfValid(tr, result.DaylightFeatureLineId);
                    tr.Commit();
                }
            }
        }

        /// <summary>
        /// Ignores null or invalid ids and skips objects that are already erased. Failures for one
        /// id are swallowed, so the remaining ids in the caller's loop still get erased.
        /// </summary>
        private static void EraseIfValid(Transaction tr, ObjectId id)
        {
            if (id.IsNull || !id.IsValid) return;
            try
            {
                DBObject obj = tr.GetObject(id, OpenMode.ForWrite, true);
                if (obj != null && !obj.IsErased) obj.Erase();
            }
            catch { }
        }

        /// <summary>
        /// Reads only the legacy single-record layout under AssociationDictionaryKey. Each failed
        /// lookup returns false without committing. Entries whose value is not a non-blank string
        /// are skipped before parsing.
        /// </summary>
        public static bool TryLoadAssociation(Database db, ObjectId sourceFeatureLineId, out KoseliGradingAssociation association)
        {
            association = null;
            if (db == null || sourceFeatureLineId.IsNull || !sourceFeatureLineId.IsValid) return false;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                FeatureLine sourceFeatureLine = tr.GetObject(sourceFeatureLineId, OpenMode.ForRead) as FeatureLine;
                if (sourceFeatureLine == null || sourceFeatureLine.ExtensionDictionary.IsNull) return false;
                DBDictionary extensionDictionary = tr.GetObject(sourceFeatureLine.ExtensionDictionary, OpenMode.ForRead) as DBDictionary;
                if (extensionDictionary == null || !extensionDictionary.Contains(AssociationDictionaryKey)) return false;
                Xrecord record = tr.GetObject(extensionDictionary.GetAt(AssociationDictionaryKey), OpenMode.ForRead) as Xrecord;
                if (record == null || record.Data == null) return false;
                KoseliGradingAssociation loaded = new KoseliGradingAssociation();
                loaded.Options.SourceFeatureLineId = sourceFeatureLineId;
                ResultBufferEnumerator enumerator = record.Data.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    TypedValue value = enumerator.Current;
                    string text = value.Value as string;
                    if (string.IsNullOrWhiteSpace(text))
                        continue;
                    ApplyAssociationRecord(db, loaded, text);
                }
                // Corner and hatch counts are derived from the lists ApplyAssociationRecord
                // filled, not read from stored keys.
                loaded.Result.CornerFeatureLineCount = loaded.Result.CornerFeatureLineIds.Count;
                loaded.Result.HatchLineCount = loaded.Result.HatchLineIds.Count;
                association = loaded;
                tr.Commit();
                return true;
            }
        }

        /// <summary>
        /// Splits at the first '=' only, so a value may itself contain '='. An entry with no '=' or
        /// with an empty key is ignored, as are unknown keys. Scalar keys overwrite, so a repeated
        /// key keeps its last value, while list keys such as CORNER accumulate. A value that fails
        /// to parse leaves the existing option unchanged.
        /// </summary>
        private static void ApplyAssociationRecord(Database db, KoseliGradingAssociation loaded, string record)
        {
            int index = record.IndexOf('=');
            if (index <= 0) return;
            string key = record.Substring(0, index);
            string value = record.Substring(index + 1);
            switch (key)
            {
                case "STEPID":
                    loaded.Options.StepId = value;
                    break;
                case "STEPORDER":
                    int stepOrder;
                    if (int.TryParse(value, out stepOrder)) loaded.Options.StepOrder = stepOrder;
                    break;
                case "GROUPID":
                    loaded.Options.GroupId = value;
                    break;
                case "GROUPNAME":
                    loaded.Options.GroupName = value;
                    break;
                case "CRITERION":
                    int crit;
                    // Only values 1 to 4 are accepted. Anything else keeps whatever Criterion the
                    // new association already had.
                    if (int.TryParse(value, out crit) && crit >= 1 && crit <= 4)
                        loaded.Options.Criterion = (GradingCriterion)crit;
                    break;
                case "TARGET":
                    loaded.Options.TargetSurfaceId = ObjectIdFromHandle(db, value);
                    break;
                case "TARGETFL":
                    loaded.Options.TargetFeatureLineId = ObjectIdFromHandle(db, value);
                    break;
                case "USERANGE":
                    // Boolean flags are true only for the exact text "1", so "true" or "yes" read
                    // as false.
                    loaded.Options.UseSourceRange = value == "1";
                    break;
                case "RANGESTART":
                    { double d; if (TryInvariantDouble(value, out d)) loaded.Options.SourceRangeStart2D = d; break; }
                case "RANGEEND":
                    { double d; if (TryInvariantDouble(value, out d)) loaded.Options.SourceRangeEnd2D = d; break; }
                case "RANGETOTAL":
                    { double d; if (TryInvariantDouble(value, out d)) loaded.Options.SourceRangeTotal2D = d; break; }
                case "SINGLEH":
                    { double d; if (TryInvariantDouble(value, out d)) loaded.Options.SingleHorizontal = d; break; }
                case "SINGLEV":
                    { double d; if (TryInvariantDouble(value, out d)) loaded.Options.SingleVertical = d; break; }
                case "SINGLESLOPE":
                    { double d; if (TryInvariantDouble(value, out d)) loaded.Options.SingleSlope = d; break; }
                case "HORIZONTALDIST":
                    { double d; if (TryInvariantDouble(value, out d)) loaded.Options.HorizontalDistance = d; break; }
                case "TARGETELEV":
                    { double d; if (TryInvariantDouble(value, out d)) loaded.Options.TargetElevation = d; break; }
                case "VERTSIGN":
                    // Collapses any integer to a sign: "0" or "7" give 1, and "-5" gives -1.
                    int vs; if (int.TryParse(value, out vs)) loaded.Options.VerticalDirectionSign = vs >= 0 ? 1 : -1;
                    break;
                case "CUTH":
                    { double d; if (TryInvariantDouble(value, out d)) loaded.Options.CutHorizontal = d; break; }
                case "CUTV":
                    { double d; if (TryInvariantDouble(value, out d)) loaded.Options.CutVertical = d; break; }
                case "FILLH":
                    { double d; if (TryInvariantDouble(value, out d)) loaded.Options.FillHorizontal = d; break; }
                case "FILLV":
                    { double d; if (TryInvariantDouble(value, out d)) loaded.Options.FillVertical = d; break; }
                case "CUTSLOPE":
                    { double d; if (TryInvariantDouble(value, out d)) loaded.Options.CutSlope = d; break; }
                case "FILLSLOPE":
                    { double d; if (TryInvariantDouble(value, out d)) loaded.Options.FillSlope = d; break; }
                case "MAXDIST":
                    { double d; if (TryInvariantDouble(value, out d)) loaded.Options.MaxSearchDistance = d; break; }
                case "CORNERS":
                    loaded.Options.CreateCornerFeatureLines = value == "1";
                    break;
                case "CREATESURFACE":
                    loaded.Options.CreateGradingSurface = value == "1";
                    break;
                case "CREATETOTALSURFACE":
                    loaded.Options.CreateTotalGradingSurface = value == "1";
                    break;
                case "SURFACENAME":
                    loaded.Options.GradingSurfaceName = value;
                    break;
                case "GENERATEDFLNAME":
                    loaded.Options.GeneratedFeatureLineName = value;
                    break;
                case "HATCH":
                    loaded.Options.CreateSlopeHatching = value == "1";
                    break;
                case "SPACING":
                    { double d; if (TryInvariantDouble(value, out d)) loaded.Options.HatchSpacing = d; break; }
                case "CUTLAYER":
                    loaded.Options.CutGradingLayerName = value;
                    break;
                case "FILLLAYER":
                    loaded.Options.FillGradingLayerName = value;
                    break;
                case "BETWEENLAYER":
                    loaded.Options.BetweenLayerName = value;
                    break;
                case "OPEN":
                    // Expects three invariant-culture numbers separated by '|', for example
                    // "10.5|20|0". A different part count or any unparsable part leaves
                    // OpenSidePoint unchanged.
                    string[] parts = value.Split('|');
                    double ox, oy, oz;
                    if (parts.Length == 3 && TryInvariantDouble(parts[0], out ox) && TryInvariantDouble(parts[1], out oy) && TryInvariantDouble(parts[2], out oz))
                        loaded.Options.OpenSidePoint = new Point3d(ox, oy, oz);
                    break;
                case "DAYLIGHT":
                    loaded.Result.DaylightFeatureLineId = ObjectIdFromHandle(db, value);
                    break;
                case "GRADINGSURFACE":
                    loaded.Result.GradingSurfaceId = ObjectIdFromHandle(db, value);
                    break;
                case "RESULTSURFACENAME":
                    loaded.Result.GradingSurfaceName = value;
                    break;
                // Handles that do not resolve come back as Null and are dropped rather than added
                // to the list.
                case "CORNER":
                    ObjectId corner = ObjectIdFromHandle(db, value);
                    if (!corner.IsNull) loaded.Result.CornerFeatureLineIds.Add(corner);
                    break;
                case "HATCHLINE":
                    ObjectId hatch = ObjectIdFromHandle(db, value);
                    if (!hatch.IsNull) loaded.Result.HatchLineIds.Add(hatch);
                    break;
                case "TIELINE":
                    ObjectId tie = ObjectIdFromHandle(db, value);
                    if (!tie.IsNull) loaded.Result.SurfaceTieLineIds.Add(tie);
                    break;
                case "SURFACEEDGELINE":
                    ObjectId edge = ObjectIdFromHandle(db, value);
                    if (!edge.IsNull) loaded.Result.SurfaceEdgeLineIds.Add(edge);
                    break;
                case "INTERSECTIONLINE":
                    ObjectId intersection = ObjectIdFromHandle(db, value);
                    if (!intersection.IsNull) loaded.Result.IntersectionLineIds.Add(intersection);
                    break;
                case "DAYPOINTS":
                    int p; if (int.TryParse(value, out p)) loaded.Result.DaylightPointCount = p;
                    break;
            }
        }

        /// <summary>
        /// Invariant culture makes "1.5" parse the same on every locale. NumberStyles.Float allows
        /// a sign, a decimal point, an exponent and surrounding whitespace, but not thousands
        /// separators.
        /// </summary>
        private static bool TryInvariantDouble(string value, out double d)
        {
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out d);
        }

        /// <summary>
        /// Parses the text as hexadecimal, the form HandleText writes, so "1A3" becomes handle 419.
        /// The lookup does not create missing ids, and any parse or lookup failure yields Null.
        /// </summary>
        private static ObjectId ObjectIdFromHandle(Database db, string handleText)
        {
            if (db == null || string.IsNullOrWhiteSpace(handleText)) return ObjectId.Null;
            try
            {
                long raw = Convert.ToInt64(handleText, 16);
                return db.GetObjectId(false, new Handle(raw), 0);
            }
            catch { return ObjectId.Null; }
        }

        /// <summary>
        /// Produces the hexadecimal handle text that ObjectIdFromHandle reads back. Null, invalid
        /// or failing ids give an empty string.
        /// </summary>
        private static string HandleText(ObjectId id)
        {
            if (id.IsNull || !id.IsValid) return string.Empty;
            try { return id.Handle.ToString(); }
            catch { return string.Empty; }
        }

        /// <summary>
        /// The "R" round-trip format in invariant culture writes the double so that
        /// TryInvariantDouble reads back the same value.
        /// </summary>
        private static string Inv(double value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }
    }
}
