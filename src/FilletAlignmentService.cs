/*
 * Turns open polylines on a required layer into Civil 3D alignments, one per polyline, inside one
 * document lock and one transaction. CreateFromUserSelection prompts for lightweight polylines and
 * passes their ids to CreateFromObjectIds. CreateFromObjectIds first indexes the fillet alignments
 * already in the drawing by their XData, so targets converted in an earlier run are counted as
 * existing rather than converted again. A clockwise polyline is reversed and the start and end
 * fields of its target XData are swapped before conversion. Each new alignment gets key=value
 * XData under its own registered application, and every outcome is tallied in a
 * FilletAlignmentCreationResult.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

using AcadDocument = Autodesk.AutoCAD.ApplicationServices.Document;
using AcadPolyline = Autodesk.AutoCAD.DatabaseServices.Polyline;
using CivilAlignment = Autodesk.Civil.DatabaseServices.Alignment;
using CivilDocument = Autodesk.Civil.ApplicationServices.CivilDocument;
using CivilPolylineOptions = Autodesk.Civil.DatabaseServices.PolylineOptions;

namespace _valmeTia
{
    /// <summary>
    /// 1E1_KAVSAK_TARGET polyline'larından Civil 3D Alignment objesi üretir.
    /// </summary>
    internal sealed class FilletAlignmentService
    {
        /// <summary>
        /// Registered application name under which alignment XData is written and read back.
        /// EnsureRegApp adds it to the drawing before any XData is assigned.
        /// </summary>
        private const string RegAppName = "1E1_KAVSAK_FILLET";
        /// <summary>
        /// ROLE value that marks an alignment as created here. ReadExistingFilletAlignments leaves
        /// alignments without it out of its duplicate indexes.
        /// </summary>
        private const string RoleAlignment = "FILLET_ALIGNMENT";
        private const string RoleSource = "FILLET_TARGET_SOURCE";

        /// <summary>
        /// Polylines whose measured length is below this are skipped silently. For example, a
        /// polyline 0.03 long is never converted.
        /// </summary>
        private const double MinimumCurveLength = 0.05;

        /// <summary>
        /// The document, database, editor and Civil document are captured once, so every call works
        /// on the same drawing.
        /// </summary>
        private readonly AcadDocument _document;
        private readonly Database _database;
        private readonly Editor _editor;
        private readonly CivilDocument _civilDocument;

        /// <summary>
        /// Both documents are required. A null argument throws before any field is set.
        /// </summary>
        public FilletAlignmentService(AcadDocument document, CivilDocument civilDocument)
        {
            if (document == null)
                throw new ArgumentNullException("document");
            if (civilDocument == null)
                throw new ArgumentNullException("civilDocument");

            _document = document;
            _database = document.Database;
            _editor = document.Editor;
            _civilDocument = civilDocument;
        }

        /// <summary>
        /// Options are validated before the prompt, so bad settings throw without asking the user
        /// anything. A cancelled or failed prompt returns a result with only Cancelled set and
        /// every count at zero.
        /// </summary>
        public FilletAlignmentCreationResult CreateFromUserSelection(FilletAlignmentOptions options)
        {
            ValidateOptions(options);

            PromptSelectionOptions selectionOptions = new PromptSelectionOptions();
            selectionOptions.MessageForAdding = "\nGüzergaha dönüştürülecek 1E1_KAVSAK_TARGET polylinelerini seçiniz: ";
            selectionOptions.AllowDuplicates = false;
            selectionOptions.SingleOnly = false;

            // This DXF start filter limits picking to lightweight polylines. The layer and closed
            // checks run later, for each object, so picks on the wrong layer still reach the loop
            // and get a warning.
            SelectionFilter filter = new SelectionFilter(new TypedValue[]
            {
                new TypedValue((int)DxfCode.Start, "LWPOLYLINE")
            });

            PromptSelectionResult selectionResult = _editor.GetSelection(selectionOptions, filter);
            if (selectionResult.Status != PromptStatus.OK)
            {
                return new FilletAlignmentCreationResult
                {
                    Cancelled = true
                };
            }

            return CreateFromObjectIds(new List<ObjectId>(selectionResult.Value.GetObjectIds()), options);
        }

        /// <summary>
        /// A null id list returns an empty result without locking the document. Otherwise
        /// SelectedCount records the size of the input, including ids that are later skipped or
        /// fail.
        /// </summary>
        public FilletAlignmentCreationResult CreateFromObjectIds(IList<ObjectId> sourceIds, FilletAlignmentOptions options)
        {
            ValidateOptions(options);

            FilletAlignmentCreationResult result = new FilletAlignmentCreationResult();
            if (sourceIds == null)
                return result;

            result.SelectedCount = sourceIds.Count;

            // All reads and writes share one lock and one transaction, which is committed once
            // after the loop. Items that succeed are therefore kept even when other items fail.
            using (_document.LockDocument())
            {
                using (Transaction tr = _database.TransactionManager.StartTransaction())
                {
                    // The registered application and the alignment layer are created before any
                    // alignment or XData, because both are referenced by name below.
                    EnsureRegApp(tr);
                    EnsureLayer(tr, options.AlignmentLayerName, 6);

                    // All three collections ignore case. They are filled from the drawing and then
                    // updated as alignments are created in this loop. A repeated id, or a second
                    // polyline with the same corner key in the same call, is therefore counted as
                    // existing.
                    HashSet<string> existingNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    Dictionary<string, ObjectId> existingSourceHandles = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
                    Dictionary<string, ObjectId> existingCornerKeys = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);

                    ReadExistingFilletAlignments(tr, existingNames, existingSourceHandles, existingCornerKeys, result);

                    foreach (ObjectId sourceId in sourceIds)
                    {
                        // An exception adds its message as a failure and the loop moves on.
                        // Changes already made to that polyline, such as a reversal, stay in the
                        // transaction and are committed.
                        try
                        {
                            // The polyline is opened for write because it may be reversed and its
                            // XData rewritten. A non-polyline id or a closed polyline is skipped
                            // without a warning.
                            AcadPolyline source = tr.GetObject(sourceId, OpenMode.ForWrite, false) as AcadPolyline;
                            if (source == null || source.Closed)
                            {
                                result.SkippedCount++;
                                continue;
                            }

                            if (!string.Equals(source.Layer, options.RequiredSourceLayerName, StringComparison.OrdinalIgnoreCase))
                            {
                                result.SkippedCount++;
                                result.AddWarning("Yol kenarı doğrudan güzergaha çevrilmedi. Önce hedef polyline üretiniz. Handle: " + source.Handle.ToString());
                                continue;
                            }

                            double length = GetCurveLength(source);
                            if (length < MinimumCurveLength)
                            {
                                result.SkippedCount++;
                                continue;
                            }

                            string sourceHandle = source.Handle.ToString();
                            Dictionary<string, string> targetValues = AutomaticIntersectionFilletService.ReadTargetXData(source);
                            string cornerKey;
                            // cornerKey stays null when the target XData has no CORNER_KEY entry,
                            // which turns off the corner-key duplicate check for this polyline.
                            targetValues.TryGetValue("CORNER_KEY", out cornerKey);

                            ObjectId existingId;
                            // The corner key is checked before the handle. A different polyline
                            // for a corner that was already converted still counts as existing.
                            if (!string.IsNullOrWhiteSpace(cornerKey) && existingCornerKeys.TryGetValue(cornerKey, out existingId))
                            {
                                result.ExistingCount++;
                                continue;
                            }
                            if (existingSourceHandles.TryGetValue(sourceHandle, out existingId))
                            {
                                result.ExistingCount++;
                                continue;
                            }

                            // A polyline whose turning measure is negative is reversed in place
                            // before conversion, so the alignment follows the non-clockwise
                            // direction.
                            if (NormalizeTargetCounterClockwise(source, targetValues))
                            {
                                result.CounterClockwiseNormalizedCount++;
                                targetValues = AutomaticIntersectionFilletService.ReadTargetXData(source);
                            }

                            // The name is the prefix plus the source handle. For example, prefix
                            // FA_ and handle 2B4 give FA_2B4, or FA_2B4_2 if any alignment in the
                            // drawing already has that name.
                            string requestedName = options.AlignmentNamePrefix + sourceHandle;
                            string alignmentName = GetUniqueName(requestedName, existingNames);

                            CivilPolylineOptions civilPolylineOptions = new CivilPolylineOptions();
                            civilPolylineOptions.PlineId = sourceId;
                            // When PreserveSourcePolyline is false, the conversion is asked to
                            // erase the polyline.
                            civilPolylineOptions.EraseExistingEntities = !options.PreserveSourcePolyline;

                            ObjectId alignmentId = CivilAlignment.Create(
                                _civilDocument,
                                civilPolylineOptions,
                                alignmentName,
                                string.Empty,
                                options.AlignmentLayerName,
                                options.AlignmentStyleName,
                                options.AlignmentLabelSetName);

                            // A null id, or an object that is not an alignment, is reported as a
                            // failure with the target handle and is not counted as created.
                            if (alignmentId.IsNull)
                            {
                                result.AddFailure("Güzergah oluşturulamadı. Hedef Handle: " + sourceHandle);
                                continue;
                            }

                            CivilAlignment alignment = tr.GetObject(alignmentId, OpenMode.ForWrite, false) as CivilAlignment;
                            if (alignment == null)
                            {
                                result.AddFailure("Oluşturulan güzergah okunamadı. Hedef Handle: " + sourceHandle);
                                continue;
                            }

                            // The endpoints are read after any reversal, so the stored START and
                            // END coordinates follow the direction of the alignment.
                            Point3d start = source.StartPoint;
                            Point3d end = source.EndPoint;
                            WriteAlignmentXData(alignment, source, cornerKey, start, end, length);

                            // The indexes are updated only after a success, so a polyline that
                            // failed is not treated as existing later in the same call.
                            existingNames.Add(alignmentName);
                            existingSourceHandles[sourceHandle] = alignmentId;
                            if (!string.IsNullOrWhiteSpace(cornerKey))
                                existingCornerKeys[cornerKey] = alignmentId;

                            result.CreatedCount++;
                            result.AddCreatedMapping(sourceHandle, alignmentName);
                        }
                        catch (Exception ex)
                        {
                            result.AddFailure(ex.Message);
                        }
                    }

                    tr.Commit();
                }
            }

            // The regen runs after the transaction is committed and the lock is released.
            _editor.Regen();
            return result;
        }

        /// <summary>
        /// Returns true only when it reversed the polyline. With fewer than two vertices, or a
        /// measure at or above -1e-8, the polyline is left alone, so straight polylines and
        /// polylines with no net turning keep their direction.
        /// </summary>
        private static bool NormalizeTargetCounterClockwise(AcadPolyline source, Dictionary<string, string> targetValues)
        {
            if (source == null || source.NumberOfVertices < 2)
                return false;

            double direction = GetSignedDirectionMeasure(source);
            if (direction >= -0.00000001)
                return false;

            source.ReverseCurve();
            RewriteTargetXDataAfterReverse(source, targetValues);
            return true;
        }

        /// <summary>
        /// Sums the signed turning in radians, positive for left turns. Each arc segment adds its
        /// included angle, 4·atan(bulge): bulge 1 gives π and bulge -1 gives -π. Straight-segment
        /// turns are used only when the arcs sum to about zero, so a polyline with arcs is judged
        /// by its arcs alone.
        /// </summary>
        private static double GetSignedDirectionMeasure(AcadPolyline polyline)
        {
            double total = 0.0;
            for (int i = 0; i < polyline.NumberOfVertices - 1; i++)
            {
                double bulge = polyline.GetBulgeAt(i);
                if (Math.Abs(bulge) > 0.00000001)
                    total += 4.0 * Math.Atan(bulge);
            }
            if (Math.Abs(total) > 0.00000001)
                return total;

            // Each interior vertex adds the signed angle between its incoming and outgoing unit
            // vectors. For the points (0,0), (1,0), (1,1), cross is 1 and dot is 0, giving
            // atan2(1,0) = π/2. Zero-length segments are skipped, and dot is clamped to [-1,1] to
            // guard against rounding.
            for (int i = 1; i < polyline.NumberOfVertices - 1; i++)
            {
                Point2d p0 = polyline.GetPoint2dAt(i - 1);
                Point2d p1 = polyline.GetPoint2dAt(i);
                Point2d p2 = polyline.GetPoint2dAt(i + 1);
                Vector2d v1 = p1 - p0;
                Vector2d v2 = p2 - p1;
                if (v1.Length <= 0.00000001 || v2.Length <= 0.00000001)
                    continue;
                v1 = v1.GetNormal();
                v2 = v2.GetNormal();
                double cross = v1.X * v2.Y - v1.Y * v2.X;
                double dot = Math.Max(-1.0, Math.Min(1.0, v1.DotProduct(v2)));
                total += Math.Atan2(cross, dot);
            }
            return total;
        }

        /// <summary>
        /// After a reversal the old end is the new start, so the start and end edge handles, and
        /// their opposite-edge handles, are passed in swapped order. The corner key, radius, angle,
        /// extension and target type are written back unchanged. An empty dictionary makes no write
        /// at all.
        /// </summary>
        private static void RewriteTargetXDataAfterReverse(AcadPolyline source, Dictionary<string, string> values)
        {
            if (source == null || values == null || values.Count == 0)
                return;

            string key = GetText(values, "CORNER_KEY");
            string startEdge = GetText(values, "START_EDGE_HANDLE");
            string endEdge = GetText(values, "END_EDGE_HANDLE");
            string startOpposite = GetText(values, "START_OPPOSITE_EDGE_HANDLE");
            string endOpposite = GetText(values, "END_OPPOSITE_EDGE_HANDLE");
            string targetType = GetText(values, "TARGET_TYPE");
            double radius = GetDouble(values, "RADIUS");
            double angle = GetDouble(values, "CORNER_ANGLE");
            double extension = GetDouble(values, "EXTENSION_LENGTH");

            AutomaticIntersectionFilletService.WriteTargetXData(
                source,
                key,
                endEdge,
                startEdge,
                endOpposite,
                startOpposite,
                radius,
                angle,
                extension,
                targetType);
        }

        /// <summary>
        /// A missing key or a null dictionary gives an empty string rather than null.
        /// </summary>
        private static string GetText(Dictionary<string, string> values, string key)
        {
            string value;
            return values != null && values.TryGetValue(key, out value) ? value : string.Empty;
        }

        /// <summary>
        /// Parses with the invariant culture to match FormatDouble. Missing or unparseable text
        /// becomes 0.0, so a missing RADIUS entry is written back as 0.
        /// </summary>
        private static double GetDouble(Dictionary<string, string> values, string key)
        {
            string text = GetText(values, key);
            double value;
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                ? value
                : 0.0;
        }

        /// <summary>
        /// Each named setting must be non-blank. A blank one throws ArgumentException with a
        /// message for the user, before the document is touched.
        /// </summary>
        private static void ValidateOptions(FilletAlignmentOptions options)
        {
            if (options == null)
                throw new ArgumentNullException("options");
            if (string.IsNullOrWhiteSpace(options.AlignmentStyleName))
                throw new ArgumentException("Güzergah stili seçilmedi.");
            if (string.IsNullOrWhiteSpace(options.AlignmentLabelSetName))
                throw new ArgumentException("Güzergah label seti seçilmedi.");
            if (string.IsNullOrWhiteSpace(options.AlignmentLayerName))
                throw new ArgumentException("Güzergah katmanı boş olamaz.");
            if (string.IsNullOrWhiteSpace(options.AlignmentNamePrefix))
                throw new ArgumentException("Güzergah ad öneki boş olamaz.");
            if (string.IsNullOrWhiteSpace(options.RequiredSourceLayerName))
                throw new ArgumentException("Hedef polyline katmanı boş olamaz.");
        }

        /// <summary>
        /// Every alignment name in the drawing goes into existingNames, whatever its role, so
        /// generated names avoid all of them. Only alignments whose ROLE is FILLET_ALIGNMENT are
        /// indexed by source handle and corner key. When two share a key, the first one enumerated
        /// keeps it.
        /// </summary>
        private void ReadExistingFilletAlignments(
            Transaction tr,
            HashSet<string> existingNames,
            Dictionary<string, ObjectId> bySourceHandle,
            Dictionary<string, ObjectId> byCornerKey,
            FilletAlignmentCreationResult result)
        {
            foreach (ObjectId id in _civilDocument.GetAlignmentIds())
            {
                CivilAlignment alignment = tr.GetObject(id, OpenMode.ForRead, false) as CivilAlignment;
                if (alignment == null)
                    continue;

                existingNames.Add(alignment.Name);
                Dictionary<string, string> values = ReadAlignmentXData(alignment);
                string role;
                if (!values.TryGetValue("ROLE", out role) || !string.Equals(role, RoleAlignment, StringComparison.OrdinalIgnoreCase))
                    continue;

                string sourceHandle;
                if (values.TryGetValue("SOURCE_HANDLE", out sourceHandle) && !string.IsNullOrWhiteSpace(sourceHandle))
                {
                    if (!bySourceHandle.ContainsKey(sourceHandle))
                        bySourceHandle.Add(sourceHandle, id);
                }

                string cornerKey;
                if (values.TryGetValue("CORNER_KEY", out cornerKey) && !string.IsNullOrWhiteSpace(cornerKey))
                {
                    if (!byCornerKey.ContainsKey(cornerKey))
                        byCornerKey.Add(cornerKey, id);
                }
                else
                {
                    // A fillet alignment with no corner key counts as legacy only when its
                    // recorded source layer exists and differs from the target layer name.
                    string layer;
                    if (values.TryGetValue("SOURCE_LAYER", out layer) &&
                        !string.Equals(layer, "1E1_KAVSAK_TARGET", StringComparison.OrdinalIgnoreCase))
                    {
                        result.LegacyAlignmentCount++;
                    }
                }
            }
        }

        /// <summary>
        /// Adds the registered application only when it is missing. AutoCAD accepts XData only for
        /// a registered application name.
        /// </summary>
        private void EnsureRegApp(Transaction tr)
        {
            RegAppTable regAppTable = tr.GetObject(_database.RegAppTableId, OpenMode.ForRead) as RegAppTable;
            if (regAppTable == null || regAppTable.Has(RegAppName))
                return;

            regAppTable.UpgradeOpen();
            RegAppTableRecord record = new RegAppTableRecord();
            record.Name = RegAppName;
            regAppTable.Add(record);
            tr.AddNewlyCreatedDBObject(record, true);
        }

        /// <summary>
        /// Creates the layer with ACI color colorIndex only when it is missing. An existing layer
        /// keeps its own color.
        /// </summary>
        private void EnsureLayer(Transaction tr, string layerName, short colorIndex)
        {
            LayerTable layerTable = tr.GetObject(_database.LayerTableId, OpenMode.ForRead) as LayerTable;
            if (layerTable == null || layerTable.Has(layerName))
                return;

            layerTable.UpgradeOpen();
            LayerTableRecord record = new LayerTableRecord();
            record.Name = layerName;
            record.Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex);
            layerTable.Add(record);
            tr.AddNewlyCreatedDBObject(record, true);
        }

        /// <summary>
        /// The distance at the end parameter is the full length along the curve. If that call
        /// throws, the straight distance between the endpoints is used instead, which is shorter
        /// for a curved polyline.
        /// </summary>
        private static double GetCurveLength(Curve curve)
        {
            try
            {
                return curve.GetDistanceAtParameter(curve.EndParam);
            }
            catch
            {
                return curve.StartPoint.DistanceTo(curve.EndPoint);
            }
        }

        /// <summary>
        /// Suffixes start at _2 and go up until a name is free. The result is not added to the set
        /// here; the caller adds it after the alignment is created.
        /// </summary>
        private static string GetUniqueName(string requestedName, HashSet<string> existingNames)
        {
            if (!existingNames.Contains(requestedName))
                return requestedName;

            int i = 2;
            string candidate;
            do
            {
                candidate = requestedName + "_" + i.ToString();
                i++;
            }
            while (existingNames.Contains(candidate));

            return candidate;
        }

        /// <summary>
        /// Replaces the alignment's XData with one key=value string per field, led by the
        /// application name. The road alignment handles are written as empty values.
        /// </summary>
        private static void WriteAlignmentXData(
            CivilAlignment alignment,
            Entity source,
            string cornerKey,
            Point3d startPoint,
            Point3d endPoint,
            double length)
        {
            using (ResultBuffer rb = new ResultBuffer(
                new TypedValue((int)DxfCode.ExtendedDataRegAppName, RegAppName),
                TextValue("ROLE", RoleAlignment),
                TextValue("SOURCE_HANDLE", source.Handle.ToString()),
                TextValue("SOURCE_LAYER", source.Layer),
                TextValue("CORNER_KEY", cornerKey),
                TextValue("PROFILE_MODE", "LINEAR_EDGE_TO_EDGE"),
                TextValue("START_ROAD_ALIGNMENT_HANDLE", string.Empty),
                TextValue("END_ROAD_ALIGNMENT_HANDLE", string.Empty),
                TextValue("START_X", FormatDouble(startPoint.X)),
                TextValue("START_Y", FormatDouble(startPoint.Y)),
                TextValue("START_Z", FormatDouble(startPoint.Z)),
                TextValue("END_X", FormatDouble(endPoint.X)),
                TextValue("END_Y", FormatDouble(endPoint.Y)),
                TextValue("END_Z", FormatDouble(endPoint.Z)),
                TextValue("SOURCE_LENGTH", FormatDouble(length))))
            {
                alignment.XData = rb;
            }
        }

        private static void WriteSourceXData(
            Entity source,
            CivilAlignment alignment,
            string cornerKey,
            Point3d startPoint,
            Point3d endPoint,
            double length)
        {
            using (ResultBuffer rb = new ResultBuffer(
                new TypedValue((int)DxfCode.ExtendedDataRegAppName, RegAppName),
                TextValue("ROLE", RoleSource),
                TextValue("ALIGNMENT_HANDLE", alignment.Handle.ToString()),
                TextValue("ALIGNMENT_NAME", alignment.Name),
                TextValue("CORNER_KEY", cornerKey),
                TextValue("PROFILE_MODE", "LINEAR_EDGE_TO_EDGE"),
                TextValue("START_X", FormatDouble(startPoint.X)),
                TextValue("START_Y", FormatDouble(startPoint.Y)),
                TextValue("START_Z", FormatDouble(startPoint.Z)),
                TextValue("END_X", FormatDouble(endPoint.X)),
                TextValue("END_Y", FormatDouble(endPoint.Y)),
                TextValue("END_Z", FormatDouble(endPoint.Z)),
                TextValue("SOURCE_LENGTH", FormatDouble(length))))
            {
                source.XData = rb;
            }
        }

        /// <summary>
        /// Reads only ASCII string entries of the form key=value and splits each at its first '=',
        /// so a value may itself contain '='. Entries with no '=' or an empty key are skipped, and
        /// a repeated key keeps its last value. With no XData, the dictionary is empty.
        /// </summary>
        private static Dictionary<string, string> ReadAlignmentXData(CivilAlignment alignment)
        {
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            ResultBuffer rb = alignment.GetXDataForApplication(RegAppName);
            if (rb == null)
                return values;

            using (rb)
            {
                ResultBufferEnumerator iterator = rb.GetEnumerator();
                while (iterator.MoveNext())
                {
                    TypedValue tv = iterator.Current;
                    if (tv.TypeCode != (int)DxfCode.ExtendedDataAsciiString)
                        continue;

                    string item = tv.Value as string;
                    if (string.IsNullOrWhiteSpace(item))
                        continue;

                    int eq = item.IndexOf('=');
                    if (eq <= 0)
                        continue;

                    values[item.Substring(0, eq)] = item.Substring(eq + 1);
                }
            }
            return values;
        }

        /// <summary>
        /// A null value is written as an empty one, for example CORNER_KEY= when there is no corner
        /// key. Reading it back gives an empty string, which the duplicate checks ignore.
        /// </summary>
        private static TypedValue TextValue(string key, string value)
        {
            return new TypedValue((int)DxfCode.ExtendedDataAsciiString, key + "=" + (value ?? string.Empty));
        }

        /// <summary>
        /// The round-trip format with the invariant culture keeps the full double value and a dot
        /// decimal separator, so GetDouble recovers the same number.
        /// </summary>
        private static string FormatDouble(double value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }
    }
}
