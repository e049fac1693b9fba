/*
 * Writes a list of Rasat point inputs into the active Civil 3D drawing under one document lock and
 * one transaction. It first indexes every non-erased COGO point by its trimmed RawDescription and
 * counts descriptions already held by several points. It then walks the inputs in order, skipping
 * invalid ones and repeats. For each remaining input it adds a point, restyles or moves the first
 * matching point, or records a conflict. Every count and description list goes into one result
 * object, which is returned after the commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;

namespace _valmeTia.RasatModulu.Services
{
    /// <summary>
    /// Adds Rasat points to the drawing as COGO points, matched by RawDescription: a new
    /// description is added, one within the tolerance is left as it is, one beyond it is moved
    /// (when updating is allowed) or reported as a conflict. X is the northing, Y the easting.
    /// </summary>
    public sealed class RasatCogoPointService
    {
        /// <summary>
        /// These are the two point label styles LabelStyle chooses between; a style missing from
        /// the drawing is created under one of these names.
        /// </summary>
        public const string FixedLabelStyleName = "1E1_Nokta_Adı";
        public const string AdjustedLabelStyleName = "1E1_Nokta_Adı_Adjusted";

        /// <summary>
        /// Null options fall back to defaults and null inputs act as an empty list. It throws
        /// InvalidOperationException when there is no active drawing or Civil document, before
        /// anything is locked or opened.
        /// </summary>
        public RasatCogoPointAddResult AddOrUpdate(List<RasatCogoPointInput> inputs, RasatCogoPointAddOptions options)
        {
            var result = new RasatCogoPointAddResult();
            if (options == null) options = new RasatCogoPointAddOptions();
            Document document = Application.DocumentManager.MdiActiveDocument;
            CivilDocument civil = CivilApplication.ActiveDocument;
            if (document == null || civil == null) throw new InvalidOperationException("Aktif Civil 3D çizimi bulunamadı.");

            // The lock is held for the whole transaction, and changes become permanent only at
            // Commit. An exception part way through disposes the transaction uncommitted, so none
            // of its changes are kept.
            using (document.LockDocument())
            using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
            {
                // Keys are trimmed and compared case-insensitively, so "P1 " and "p1" land on one
                // key. A point with a null description goes under the empty key, which no input
                // can reach because blank inputs are rejected.
                var existing = new Dictionary<string, List<CogoPoint>>(StringComparer.OrdinalIgnoreCase);
                foreach (ObjectId id in civil.CogoPoints)
                {
                    var point = transaction.GetObject(id, OpenMode.ForRead) as CogoPoint;
                    if (point == null || point.IsErased) continue;
                    string key = (point.RawDescription ?? "").Trim();
                    if (!existing.ContainsKey(key)) existing[key] = new List<CogoPoint>();
                    existing[key].Add(point);
                }
                // A description held by three points adds 2 to ExistingDuplicateEntityCount; only
                // the first of them, matches[0], is later compared or moved.
                foreach (var pair in existing.Where(x => x.Value.Count > 1))
                {
                    result.ExistingDuplicateEntityCount += pair.Value.Count - 1;
                    result.ExistingDuplicateDescriptions.Add(pair.Key);
                }

                // Only the first input with a given description is processed; later ones are
                // counted as duplicates even when their coordinates differ.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (RasatCogoPointInput input in inputs ?? new List<RasatCogoPointInput>())
                {
                    string description = input == null ? "" : (input.RawDescription ?? "").Trim();
                    // A null input, a blank description, NaN in any coordinate or an infinite X or
                    // Y counts as invalid and changes nothing.
                    if (input == null || description.Length == 0 || double.IsNaN(input.X) || double.IsNaN(input.Y) || double.IsNaN(input.Z)
                        || double.IsInfinity(input.X) || double.IsInfinity(input.Y))
                    {
                        result.InvalidCount++;
                        continue;
                    }
                    if (!seen.Add(description))
                    {
                        result.DuplicateInputCount++;
                        result.DuplicateInputDescriptions.Add(description);
                        continue;
                    }

                    // The style is resolved before matching, so every branch that writes a style
                    // uses the same id for this input.
                    ObjectId styleId = LabelStyle(civil, input.LabelKind, result);
                    // Input X is the northing and Y the easting, so they are swapped into
                    // Point3d(easting, northing, elevation). For example, X=4500000, Y=500000,
                    // Z=12 becomes (500000, 4500000, 12).
                    var location = new Point3d(input.Y, input.X, input.Z);
                    List<CogoPoint> matches;
                    if (existing.TryGetValue(description, out matches))
                    {
                        CogoPoint point = matches[0];
                        // The distance is 3D and includes elevation. With a tolerance of 0.01, a
                        // point 0.001 off in plan but 0.5 off in height counts as beyond
                        // tolerance.
                        if (point.Location.DistanceTo(location) <= options.CoordinateToleranceMetre)
                        {
                            result.ExistingCount++;
                            if (point.LabelStyleId != styleId)
                            {
                                // The point was opened ForRead while indexing; UpgradeOpen is
                                // needed before any property is written.
                                point.UpgradeOpen();
                                point.LabelStyleId = styleId;
                                result.StyledExistingCount++;
                            }
                        }
                        else if (options.UpdateExistingCoordinates)
                        {
                            point.UpgradeOpen();
                            point.SetLocation(location);
                            point.LabelStyleId = styleId;
                            result.UpdatedCount++;
                        }
                        else
                        {
                            // The point is neither moved nor restyled; its description is listed
                            // so the caller can report the conflict.
                            result.ConflictCount++;
                            result.ConflictDescriptions.Add(description);
                        }
                        continue;
                    }

                    ObjectId newId = civil.CogoPoints.Add(location, description, true);
                    var added = (CogoPoint)transaction.GetObject(newId, OpenMode.ForWrite);
                    // PointName comes from the input name, while the description passed to Add
                    // stays the matching key.
                    added.PointName = (input.Name ?? "").Trim();
                    added.LabelStyleId = styleId;
                    result.AddedCount++;
                }
                transaction.Commit();
            }
            return result;
        }

        /// <summary>
        /// Picks the Adjusted or Fixed name by kind. It returns the existing style's id, or adds a
        /// style under that name and sets LabelStyleCreated on the result.
        /// </summary>
        private static ObjectId LabelStyle(CivilDocument civil, RasatCogoLabelKind kind, RasatCogoPointAddResult result)
        {
            string name = kind == RasatCogoLabelKind.Adjusted ? AdjustedLabelStyleName : FixedLabelStyleName;
            var styles = civil.Styles.LabelStyles.PointLabelStyles.LabelStyles;
            if (styles.Contains(name)) return styles[name];
            result.LabelStyleCreated = true;
            return styles.Add(name);
        }
    }
}
