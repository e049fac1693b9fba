/*
 * Records groups of tunnel cross-section drawings ("runs") inside the drawing database and later
 * edits those drawings through the handles it stored. Capture splits the frame lists into runs,
 * assigns every current-space entity to the nearest section box, gives each one a role, and writes
 * a tab-separated, Base64-chunked payload into an Xrecord under a sub-dictionary of the named
 * objects dictionary; a LATEST record names the newest run. Every later operation starts from
 * LoadLatest or LoadRun and resolves the handles back to live entities. It then changes text
 * heights, colours, antet objects or grid placement, and calls RewriteRun so the stored roles,
 * scales and bounds stay in step with the drawing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using AcColors = Autodesk.AutoCAD.Colors;
using Region = Autodesk.AutoCAD.DatabaseServices.Region;

// Kesit alan modalından gönderilen kesit setlerini DWG içindeki NamedObjectsDictionary altında
// XRECORD olarak kaydeder.
//
// Handle'lar onaltılık string olarak saklanır ve Database.GetObjectId(...) ile geri çözülür.
namespace _valmeTia
{
    /// <summary>
    /// The class holds only constants and static methods, so all persistent state lives in the DWG
    /// itself. Each public operation opens its own transaction, so no state is shared between calls
    /// except through the stored Xrecords.
    /// </summary>
    internal static class TunelKesitCizimKaydi
    {
        /// <summary>
        /// Key of the sub-dictionary placed in the named objects dictionary. It holds one Xrecord
        /// per run id plus the LATEST pointer record. Run ids always begin with "R" and carry a
        /// timestamp, so they cannot collide with LatestKey.
        /// </summary>
        internal const string RegistryKey = "PELNEVIO_TUNEL_SECTION_DRAW_REGISTRY_V1";
        private const string LatestKey = "LATEST";
        /// <summary>
        /// Written as the first type-1 value of every run Xrecord. ReadEncodedPayload skips any
        /// value equal to it, so it marks the format and is never part of the Base64 text. Base64
        /// output contains no underscore, so a payload chunk can never be mistaken for it.
        /// </summary>
        private const string PayloadVersion = "SECTION_DRAW_RUN_V1";
        /// <summary>
        /// The Base64 payload is cut into pieces of at most this many characters, each stored as
        /// its own type-1 value. For example, a 45000-character payload becomes the marker followed
        /// by chunks of 20000, 20000 and 5000 characters.
        /// </summary>
        private const int XrecordTextChunk = 20000;
        /// <summary>
        /// Registered application name for the XData that MarkAntetEntity writes and
        /// IsMarkedAntetEntity tests. EnsureAntetRegApp adds it to the RegApp table before any
        /// XData is set, because XData under an unregistered application name is rejected.
        /// </summary>
        private const string AntetXDataApp = "PELNEVIO_TUNEL_ANTET_OBJ_V1";

        /// <summary>
        /// Totals returned by a capture call. SectionCount and EntityCount sum over all recorded
        /// runs, and RunIds lists the new run ids in creation order.
        /// </summary>
        internal sealed class CaptureResult
        {
            public int RunCount { get; set; }
            public int SectionCount { get; set; }
            public int EntityCount { get; set; }
            public List<string> RunIds { get; } = new List<string>();
        }

        /// <summary>
        /// Outcome of a grid layout. Columns and Rows are the clamped values actually used, and
        /// MovedEntityCount counts each transformed handle once.
        /// </summary>
        internal sealed class LayoutResult
        {
            public int SectionCount { get; set; }
            public int Columns { get; set; }
            public int Rows { get; set; }
            public int MovedEntityCount { get; set; }
        }

        /// <summary>
        /// In-memory form of one run's payload. The scalar fields map one-to-one, in order, to the
        /// fields of the RUN line that SerializeRun writes.
        /// </summary>
        internal sealed class StoredRun
        {
            public string RunId { get; set; }
            public DateTime CreatedUtc { get; set; }
            public string AlignmentName { get; set; }
            public string ProfileName { get; set; }
            public int LayoutColumns { get; set; }
            public int LayoutRows { get; set; }
            public double LayoutGap { get; set; }
            public double ScaleBase { get; set; }
            /// <summary>
            /// Logical heights are text heights before multiplication by a section's
            /// AnnotationScale. InferAnnotationScale divides live text heights by these values to
            /// recover that scale.
            /// </summary>
            public double LogicalDifferenceHeight { get; set; }
            public double LogicalInfoHeight { get; set; }
            public double LogicalGridValueHeight { get; set; }
            public List<StoredSection> Sections { get; } = new List<StoredSection>();
        }

        /// <summary>
        /// One section box of a run. Frame handles are uppercase hex strings produced by HandleOf.
        /// The Min/Max values are the XY bounds of the expanded box, and ApplyGridLayoutCore
        /// rewrites them after moving the section.
        /// </summary>
        internal sealed class StoredSection
        {
            public int Index { get; set; }
            public double Station { get; set; }
            public string TypeName { get; set; }
            public string PrimaryFrameHandle { get; set; }
            public string SecondaryFrameHandle { get; set; }
            public double MinX { get; set; }
            public double MinY { get; set; }
            public double MaxX { get; set; }
            public double MaxY { get; set; }
            /// <summary>
            /// Deserialization leaves this at 0 when the SEC line has no usable value. Readers
            /// treat any value of 0 or less as a signal to infer the scale from live text heights.
            /// </summary>
            public double AnnotationScale { get; set; }
            /// <summary>
            /// Vertical distance by which the info texts currently sit below their captured place
            /// because of antet objects. ApplyAntetToLatestWithinCurrentLock moves the texts only
            /// by the difference between this value and the new offset, then stores the new offset
            /// here.
            /// </summary>
            public double AntetInfoShiftY { get; set; }

            // Kaydedilmiş kesit analiz sonuçları; eski DWG kayıtlarında bu alanlar NaN kalır.
            public string AnalysisKind { get; set; }
            /// <summary>
            /// CaptureCurrentDrawingSets never sets these analysis values. They only round-trip
            /// through the payload: SerializeRun writes NaN with the "R" format, and invariant
            /// parsing reads "NaN" back as NaN.
            /// </summary>
            public double AxisWorldX { get; set; } = double.NaN;
            public double AxisWorldY { get; set; } = double.NaN;
            public double AxisWorldZ { get; set; } = double.NaN;
            public double CenterOffsetX { get; set; } = double.NaN;
            public double CenterOffsetY { get; set; } = double.NaN;
            public double CenterWorldX { get; set; } = double.NaN;
            public double CenterWorldY { get; set; } = double.NaN;
            public double CenterWorldZ { get; set; } = double.NaN;
            public double FitRadius { get; set; } = double.NaN;
            public double FitRms { get; set; } = double.NaN;
            public double ProjectDiameter { get; set; } = double.NaN;
            public double DMax { get; set; } = double.NaN;
            public double DMin { get; set; } = double.NaN;
            public double Ovalization { get; set; } = double.NaN;
            public double OvalizationPercent { get; set; } = double.NaN;
            public List<StoredEntity> Entities { get; } = new List<StoredEntity>();
        }

        /// <summary>
        /// One captured entity of a section. Role is the value that later operations switch on, and
        /// several of them rewrite it when the live entity shows a different role.
        /// </summary>
        internal sealed class StoredEntity
        {
            public string Handle { get; set; }
            public string DxfName { get; set; }
            public string Layer { get; set; }
            public string Role { get; set; }
        }

        /// <summary>
        /// Snapshot of one current-space entity, taken once per capture before any run is processed
        /// and reused when every run assigns entities to its boxes.
        /// </summary>
        private sealed class EntityInfo
        {
            public ObjectId Id;
            public Extents3d Extents;
            public Point3d Center;
            public string DxfName;
            public string Layer;
            public int ColorIndex;
            public int Argb;
            public string TextValue;
        }

        /// <summary>
        /// Working box for one station of a run during capture. Extents is the padded union of both
        /// frames, and Center is the centre used for nearest-box assignment.
        /// </summary>
        private sealed class SectionBox
        {
            public int Index;
            public double Station;
            public string TypeName;
            public ObjectId Frame1;
            public ObjectId Frame2;
            public Extents3d Frame1Extents;
            public Extents3d Frame2Extents;
            /// <summary>
            /// Frame2Extents holds a default value when this flag is false, so ClassifyRole checks
            /// the flag before testing whether a point lies in the secondary frame.
            /// </summary>
            public bool HasFrame2Extents;
            public Extents3d Extents;
            public Point3d Center;
        }

        /// <summary>
        /// Info text collected for reflow. Y starts at the text's anchor and is overwritten with
        /// the new position as ReflowInfoTexts moves each line.
        /// </summary>
        private sealed class InfoTextItem
        {
            public Entity Entity;
            public double X;
            public double Y;
            public string Text;
        }

        /// <summary>
        /// Convenience overload. It records with a scale base of 40, logical heights of 0.25, 0.15
        /// and 0.25, one layout column, rows 0 (computed later), a gap of 10 and no selected area
        /// regions.
        /// </summary>
        internal static CaptureResult CaptureCurrentDrawingSets(
            Document doc,
            IList<double> stations,
            IList<ObjectId> primaryFrames,
            IList<ObjectId> secondaryFrames,
            IList<string> typeNames,
            string alignmentName,
            string profileName,
            Editor ed)
        {
            return CaptureCurrentDrawingSets(doc, stations, primaryFrames, secondaryFrames, typeNames,
                alignmentName, profileName, 40.0, 0.25, 0.15, 0.25, 1, 0, 10.0,
                null, null, ed);
        }

        /// <summary>
        /// primaryFrames holds runCount consecutive blocks, each stations.Count long, so the frame
        /// at r*N+i is station i of run r; secondaryFrames uses the same indexing. Frames beyond
        /// the last full block are ignored. Every run is stored as its own Xrecord, and LATEST ends
        /// up naming the last run that was written.
        /// </summary>
        internal static CaptureResult CaptureCurrentDrawingSets(
            Document doc,
            IList<double> stations,
            IList<ObjectId> primaryFrames,
            IList<ObjectId> secondaryFrames,
            IList<string> typeNames,
            string alignmentName,
            string profileName,
            double scaleBase,
            double logicalDifferenceHeight,
            double logicalInfoHeight,
            double logicalGridValueHeight,
            int layoutColumns,
            int layoutRows,
            double layoutGap,
            ICollection<ObjectId> outsideAreaRegionIds,
            ICollection<ObjectId> insideAreaRegionIds,
            Editor ed)
        {
            CaptureResult result = new CaptureResult();
            // Without a document, stations or primary frames, nothing is recorded and an empty
            // result with all counts at zero is returned.
            if (doc == null || doc.Database == null || stations == null || stations.Count == 0 || primaryFrames == null || primaryFrames.Count == 0)
                return result;

            int boxesPerRun = stations.Count;
            // Integer division drops incomplete blocks. For example, 3 stations and 7 primary
            // frames give 2 runs, and the seventh frame is ignored; 3 stations and 2 frames give 0
            // runs and an immediate return.
            int runCount = primaryFrames.Count / boxesPerRun;
            if (runCount <= 0)
                return result;

            Database db = doc.Database;
            // Proje dışı/içi alan region'ları kesit kutularından bağımsız seçilir ve her kesitte rol olarak uygulanır.
            HashSet<ObjectId> outside = outsideAreaRegionIds == null ? new HashSet<ObjectId>() : new HashSet<ObjectId>(outsideAreaRegionIds.Where(x => !x.IsNull));
            HashSet<ObjectId> inside = insideAreaRegionIds == null ? new HashSet<ObjectId>() : new HashSet<ObjectId>(insideAreaRegionIds.Where(x => !x.IsNull));
            // Secondary frames are used only when the list covers every primary frame. A shorter
            // list disables them for all boxes rather than pairing frames with the wrong stations.
            bool hasSecondaryFrames = secondaryFrames != null && secondaryFrames.Count >= runCount * boxesPerRun;

            // All runs share one transaction, so they are committed together. An exception before
            // Commit discards every run written in this call.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
                // The current space is read once. Every run assigns entities from the same
                // snapshot, so an entity lying inside boxes of two different runs is recorded in
                // both runs.
                var all = ReadEntityExtents(ms, tr);

                for (int r = 0; r < runCount; r++)
                {
                    var boxes = new List<SectionBox>();
                    bool valid = true;

                    for (int i = 0; i < boxesPerRun; i++)
                    {
                        int idx = r * boxesPerRun + i;
                        ObjectId p = primaryFrames[idx];
                        ObjectId s = hasSecondaryFrames ? secondaryFrames[idx] : ObjectId.Null;

                        // A primary frame that is missing, erased or has no extents makes the
                        // whole run invalid. The loop stops at that point, and the run is skipped
                        // below.
                        if (!TryGetEntityExtents(tr, p, out Extents3d ep)) { valid = false; break; }

                        Extents3d combined = ep;
                        Extents3d es = new Extents3d();
                        bool hasSec = false;
                        // A secondary frame that cannot be measured is dropped for this box only.
                        // The box then covers the primary frame alone and HasFrame2Extents stays
                        // false.
                        if (!s.IsNull && TryGetEntityExtents(tr, s, out es))
                        {
                            hasSec = true;
                            combined.AddExtents(es);
                        }

                        // Margin is 1% of the larger span of the combined box, but at least 0.02.
                        // For example, a 100 by 50 box grows by 1.0 on every side, while a 1 by 1
                        // box grows by 0.02. Spans are floored at 0.001, so a degenerate box still
                        // gets a margin.
                        double spanX = System.Math.Max(0.001, combined.MaxPoint.X - combined.MinPoint.X);
                        double spanY = System.Math.Max(0.001, combined.MaxPoint.Y - combined.MinPoint.Y);
                        double expand = System.Math.Max(0.02, System.Math.Max(spanX, spanY) * 0.01);
                        combined = Expand(combined, expand);
                        // The primary and secondary extents grow by the same margin as the
                        // combined box. Later containment tests against the secondary frame
                        // therefore use the same padding.
                        ep = Expand(ep, expand);
                        if (hasSec) es = Expand(es, expand);

                        string t = string.Empty;
                        // Type names are picked by position within the run, so every run reuses
                        // the same names for its i-th station. A missing or null entry becomes an
                        // empty string.
                        if (typeNames != null && i < typeNames.Count && typeNames[i] != null) t = typeNames[i];

                        boxes.Add(new SectionBox
                        {
                            Index = i,
                            Station = stations[i],
                            TypeName = t,
                            Frame1 = p,
                            Frame2 = s,
                            Frame1Extents = ep,
                            Frame2Extents = es,
                            HasFrame2Extents = hasSec,
                            Extents = combined,
                            Center = CenterOf(combined)
                        });
                    }

                    // A run that is invalid or incomplete is skipped entirely. Nothing is written
                    // for it, and later runs are still processed.
                    if (!valid || boxes.Count != boxesPerRun)
                        continue;

                    // The run id is "R", the UTC time to the millisecond, an underscore and 8
                    // uppercase hex characters from a new Guid. Runs created in the same
                    // millisecond therefore still get distinct dictionary keys.
                    string runId = "R" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture) + "_" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
                    var run = new StoredRun();
                    run.RunId = runId;
                    run.CreatedUtc = DateTime.UtcNow;
                    run.AlignmentName = alignmentName ?? string.Empty;
                    run.ProfileName = profileName ?? string.Empty;
                    // These clamps and defaults match the ones DeserializeRun applies, so a stored
                    // run reads back with the same values.
                    run.LayoutColumns = Math.Max(1, layoutColumns);
                    run.LayoutRows = Math.Max(0, layoutRows);
                    run.LayoutGap = Math.Max(0.0, layoutGap);
                    run.ScaleBase = scaleBase > 0.0 ? scaleBase : 40.0;
                    run.LogicalDifferenceHeight = logicalDifferenceHeight > 0.0 ? logicalDifferenceHeight : 0.25;
                    run.LogicalInfoHeight = logicalInfoHeight > 0.0 ? logicalInfoHeight : 0.15;
                    run.LogicalGridValueHeight = logicalGridValueHeight > 0.0 ? logicalGridValueHeight : 0.25;

                    var assigned = new List<List<EntityInfo>>();
                    for (int i = 0; i < boxesPerRun; i++) assigned.Add(new List<EntityInfo>());

                    // Each entity goes to at most one box of this run. The centre of its extents
                    // must lie inside the padded box, and among all boxes that contain it the one
                    // with the nearest centre wins. Equal distances keep the earlier box because
                    // the comparison is strict. Entities outside every box are not recorded. For
                    // example, with box centres at X 0 and 10, a centre at X 6 inside both boxes
                    // goes to the second box.
                    foreach (var info in all)
                    {
                        int bestBox = -1;
                        double best = double.MaxValue;
                        for (int i = 0; i < boxes.Count; i++)
                        {
                            SectionBox b = boxes[i];
                            if (!Contains2d(b.Extents, info.Center)) continue;
                            double dx = info.Center.X - b.Center.X;
                            double dy = info.Center.Y - b.Center.Y;
                            double d2 = dx * dx + dy * dy;
                            if (d2 < best) { best = d2; bestBox = i; }
                        }
                        if (bestBox >= 0) assigned[bestBox].Add(info);
                    }

                    for (int i = 0; i < boxes.Count; i++)
                    {
                        SectionBox b = boxes[i];
                        StoredSection ss = new StoredSection();
                        ss.Index = i;
                        ss.Station = b.Station;
                        ss.TypeName = b.TypeName;
                        ss.PrimaryFrameHandle = HandleOf(b.Frame1);
                        ss.SecondaryFrameHandle = b.Frame2.IsNull ? string.Empty : HandleOf(b.Frame2);
                        ss.MinX = b.Extents.MinPoint.X;
                        ss.MinY = b.Extents.MinPoint.Y;
                        ss.MaxX = b.Extents.MaxPoint.X;
                        ss.MaxY = b.Extents.MaxPoint.Y;

                        // Only the first snapshot entry per ObjectId is kept, so a duplicate id
                        // cannot produce two stored entities with the same handle.
                        foreach (EntityInfo info in assigned[i].GroupBy(x => x.Id).Select(g => g.First()))
                        {
                            string role = ClassifyRole(info, b, outside, inside);
                            ss.Entities.Add(new StoredEntity
                            {
                                Handle = HandleOf(info.Id),
                                DxfName = info.DxfName ?? string.Empty,
                                Layer = info.Layer ?? string.Empty,
                                Role = role
                            });
                        }

                        // Frames are added after the assigned entities and only when their handle
                        // is not already listed. Each section therefore always records its own
                        // frames, even when a frame's centre fell outside the box or into another
                        // box.
                        EnsureEntity(ss, b.Frame1, "FramePrimary", tr);
                        if (!b.Frame2.IsNull) EnsureEntity(ss, b.Frame2, "FrameSecondary", tr);
                        // Scale is the median ratio of live text height to the logical height of
                        // its role. A result that is zero, negative, NaN or infinite is replaced
                        // by 1 before the section is stored.
                        ss.AnnotationScale = InferAnnotationScale(ss, tr, db, run.LogicalDifferenceHeight, run.LogicalInfoHeight, run.LogicalGridValueHeight);
                        if (ss.AnnotationScale <= 0 || double.IsNaN(ss.AnnotationScale) || double.IsInfinity(ss.AnnotationScale)) ss.AnnotationScale = 1.0;
                        run.Sections.Add(ss);
                        result.SectionCount++;
                        result.EntityCount += ss.Entities.Count;
                    }

                    // Each run writes its own Xrecord and moves LATEST to itself. After the loop,
                    // LATEST names the last valid run of this call.
                    WriteRun(tr, db, run);
                    WriteLatest(tr, db, runId);
                    result.RunCount++;
                    result.RunIds.Add(runId);
                }

                tr.Commit();
            }

            // The message is written only when at least one run was recorded, and a failure while
            // writing it is swallowed so it cannot undo the committed capture.
            if (result.RunCount > 0 && ed != null)
            {
                try { ed.WriteMessage("\nTünel kesit çizim kaydı: " + result.RunCount + " çizim seti, " + result.SectionCount + " kesit, " + result.EntityCount + " obje handle'ı DWG'ye kaydedildi.\n"); }
                catch { }
            }

            return result;
        }

        /// <summary>
        /// Reads the run id from the LATEST Xrecord and then that run's Xrecord. It returns null
        /// when the registry, the pointer or the named run is missing, or when the payload is empty
        /// or not valid Base64. The transaction only reads. The returned object is detached from
        /// the database, so changes to it persist only through RewriteRun.
        /// </summary>
        internal static StoredRun LoadLatest(Database db)
        {
            if (db == null) return null;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                DBDictionary root = GetRootDictionary(tr, db, false);
                if (root == null || !root.Contains(LatestKey)) return null;
                var latest = tr.GetObject(root.GetAt(LatestKey), OpenMode.ForRead) as Xrecord;
                string runId = ReadPlainText(latest);
                if (string.IsNullOrWhiteSpace(runId) || !root.Contains(runId)) return null;
                var xr = tr.GetObject(root.GetAt(runId), OpenMode.ForRead) as Xrecord;
                string payload = ReadEncodedPayload(xr);
                StoredRun run = DeserializeRun(payload);
                tr.Commit();
                return run;
            }
        }

        /// <summary>
        /// Parses the hex string into a long and asks the database for the matching ObjectId
        /// without creating one. Bad hex or any exception yields ObjectId.Null. Callers still check
        /// IsValid and IsErased. For example, "1A3F" parses to 6719.
        /// </summary>
        internal static ObjectId ResolveHandle(Database db, string handleHex)
        {
            if (db == null || string.IsNullOrWhiteSpace(handleHex)) return ObjectId.Null;
            try
            {
                long v;
                if (!long.TryParse(handleHex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v)) return ObjectId.Null;
                Handle h = new Handle(v);
                return db.GetObjectId(false, h, 0);
            }
            catch { return ObjectId.Null; }
        }

        /// <summary>
        /// Builds one preview per stored section of the latest run, in Index order, from the live
        /// entities rather than from a saved snapshot. Antet objects are left out, frames are added
        /// if the entity loop missed them, and sections with nothing drawable are dropped. A read
        /// failure of the registry is reported and returns an empty list.
        /// </summary>
        internal static List<SectionPreviewData> BuildPreviewDataFromLatest(Document doc, Editor ed)
        {
            var outList = new List<SectionPreviewData>();
            if (doc == null || doc.Database == null) return outList;
            Database db = doc.Database;
            StoredRun run = null;
            try { run = LoadLatest(db); }
            catch (Exception ex) { try { if (ed != null) ed.WriteMessage("\nKesit önizleme kayıt defteri okunamadı: " + ex.Message + "\n"); } catch { } return outList; }
            if (run == null || run.Sections.Count == 0) return outList;

            TunelAntetSettings storedAntet = null;
            // Stored antet settings are used only to recognise company texts that carry no XData
            // marker. If loading fails the value stays null, and IsLegacyCompanyText then returns
            // false for every entity.
            try { storedAntet = TunelAntetSettingsStore.LoadFromDwg(db); } catch { }

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (var sec in run.Sections.OrderBy(x => x.Index))
                {
                    SectionPreviewData d = new SectionPreviewData();
                    d.Station = sec.Station;
                    d.TypeName = sec.TypeName ?? string.Empty;
                    double savedScale = sec.AnnotationScale;
                    // A saved scale of 0 means the payload had no usable value. It is inferred
                    // here for the preview only and is not written back.
                    if (savedScale <= 0.0)
                    {
                        savedScale = InferAnnotationScale(sec, tr, db, run.LogicalDifferenceHeight, run.LogicalInfoHeight, run.LogicalGridValueHeight);
                        if (savedScale <= 0.0) savedScale = 1.0;
                    }
                    d.AnnotationScale = savedScale;
                    // A negative stored shift is shown as 0.
                    d.AntetAppliedShiftY = Math.Max(0.0, sec.AntetInfoShiftY);
                    d.LayoutColumns = run.LayoutColumns;
                    d.LayoutRows = run.LayoutRows;
                    d.LayoutGap = run.LayoutGap;
                    // Example: Index 4 at station 12345.678 gives "005   KM 12+345.678", a
                    // one-based, zero-padded number followed by the formatted station.
                    d.DisplayName = (sec.Index + 1).ToString("000", CultureInfo.InvariantCulture) + "   KM " + FormatStation(sec.Station);

                    HashSet<string> usedHandles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // Secondary frame extents are read live, so a frame moved by
                    // ApplyGridLayoutCore still classifies the texts that moved with it.
                    Extents3d? secondaryFrameExtents = GetHandleExtents(db, tr, sec.SecondaryFrameHandle);

                    foreach (var ent in sec.Entities)
                    {
                        if (ent == null || string.IsNullOrWhiteSpace(ent.Handle)) continue;
                        if (IsAntetRole(ent.Role)) continue;
                        // Handles are compared without regard to case. A handle listed twice is
                        // drawn only once, using the first stored role.
                        if (!usedHandles.Add(ent.Handle)) continue;

                        ObjectId id = ResolveHandle(db, ent.Handle);
                        if (id.IsNull || !id.IsValid || id.IsErased) continue;

                        try
                        {
                            Entity entity = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
                            if (entity == null || entity.IsErased) continue;

                            if (IsMarkedAntetEntity(entity))
                                continue;
                            // Company texts written by an antet pass without an XData marker are
                            // recognised by content and position and kept out of the preview.
                            if (IsLegacyCompanyText(entity, storedAntet, secondaryFrameExtents))
                                continue;

                            // The preview role comes from the live entity, so text colour or
                            // position changed since capture can move a text between the info,
                            // difference and grid roles.
                            AddEntityToPreview(entity, d, ResolveLiveTextRole(entity, ent.Role, secondaryFrameExtents), 0);
                        }
                        catch { }
                    }

                    // Frames are added after the loop only when the loop did not already draw
                    // their handle, so each live frame appears exactly once with a frame role.
                    AddHandleToPreviewIfMissing(db, tr, sec.PrimaryFrameHandle, "FramePrimary", d, usedHandles);
                    AddHandleToPreviewIfMissing(db, tr, sec.SecondaryFrameHandle, "FrameSecondary", d, usedHandles);

                    // Kilometre text height is normalised after all texts are collected, because
                    // both the reference and the kilometre lines must already be in the list.
                    NormalizePreviewKilometreHeight(d);

                    // Sections with no paths and no texts are omitted, so the list can be shorter
                    // than the run's section list.
                    if (d.DrawingPaths.Count > 0 || d.DrawingTexts.Count > 0)
                        outList.Add(d);
                }
                tr.Commit();
            }

            try { if (ed != null) ed.WriteMessage("\nKesit \u00f6nizleme: \u00e7izim kay\u0131t defterinden " + outList.Count + " kesit canl\u0131 olarak okundu. Run: " + run.RunId + "\n"); }
            catch { }

            return outList;
        }

        /// <summary>
        /// Finds the first reference-profile text and the first kilometre text. The kilometre text
        /// takes the reference text's height, or the reference's vertical extent span when that
        /// span is larger but under three times the height, and its role becomes InfoTextRight. For
        /// example, height 0.3 and span 0.42 give 0.42; span 1.0 is not under 0.9, so 0.3 is used.
        /// </summary>
        private static void NormalizePreviewKilometreHeight(SectionPreviewData preview)
        {
            if (preview == null || preview.DrawingTexts == null || preview.DrawingTexts.Count == 0)
                return;

            SectionPreviewText refText = null;
            SectionPreviewText kmText = null;
            foreach (var t in preview.DrawingTexts)
            {
                if (t == null || string.IsNullOrWhiteSpace(t.Text))
                    continue;
                string value = t.Text.TrimStart();
                if (refText == null && (value.StartsWith("Referans Profili:", StringComparison.OrdinalIgnoreCase)
                    || value.StartsWith("Reference Profile:", StringComparison.OrdinalIgnoreCase)
                    || value.StartsWith("Related Profile:", StringComparison.OrdinalIgnoreCase)))
                    refText = t;
                else if (kmText == null && (value.StartsWith("Kilometre:", StringComparison.OrdinalIgnoreCase)
                    || value.StartsWith("Kilometer:", StringComparison.OrdinalIgnoreCase)
                    || value.StartsWith("Chainage:", StringComparison.OrdinalIgnoreCase)))
                    kmText = t;
            }
            if (refText == null || kmText == null)
                return;

            double h = Math.Max(0.000001, refText.Height);
            if (refText.HasExtents && refText.MaxY > refText.MinY)
            {
                double span = refText.MaxY - refText.MinY;
                if (span > 0.000001 && span < h * 3.0) h = Math.Max(h, span);
            }
            kmText.Height = h;
            kmText.Role = "InfoTextRight";
        }

        /// <summary>
        /// Returns the live extents of the entity behind a stored handle. It returns null for a
        /// blank or unresolvable handle, an erased or non-entity object, or an entity whose extents
        /// cannot be computed.
        /// </summary>
        private static Extents3d? GetHandleExtents(
            Database db,
            Transaction tr,
            string handle)
        {
            if (string.IsNullOrWhiteSpace(handle)) return null;

            ObjectId id = ResolveHandle(db, handle);
            if (id.IsNull || !id.IsValid || id.IsErased) return null;

            try
            {
                Entity ent = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
                if (ent == null || ((DBObject)ent).IsErased) return null;
                return ent.GeometricExtents;
            }
            catch { return null; }
        }

        /// <summary>
        /// Chooses the role of a text from the live entity. Non-text entities keep their stored
        /// role. Antet texts and the three explicit text roles stay as stored. Otherwise a text
        /// centred inside the secondary frame becomes InfoTextRight, a red or green one
        /// DifferenceText, a numeric one GridValueText; anything else keeps its stored role, or
        /// TextOrAnnotation when none was stored.
        /// </summary>
        private static string ResolveLiveTextRole(
            Entity ent,
            string storedRole,
            Extents3d? secondaryFrameExtents)
        {
            if (!(ent is DBText) && !(ent is MText)) return storedRole ?? string.Empty;
            if (IsAntetRole(storedRole) || IsMarkedAntetEntity(ent)) return storedRole ?? "AntetText";

            if (string.Equals(storedRole, "InfoTextRight", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(storedRole, "DifferenceText", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(storedRole, "GridValueText", StringComparison.OrdinalIgnoreCase))
                return storedRole;

            // İkinci kare içinde kalan yazı, rengine bakılmadan bilgi yazısı sayılır.
            try
            {
                Point3d c = CenterOf(ent.GeometricExtents);
                // The frame is padded by 0.01 so text centred exactly on its border still counts
                // as inside.
                if (secondaryFrameExtents.HasValue && Contains2d(Expand(secondaryFrameExtents.Value, 0.01), c))
                    return "InfoTextRight";
            }
            catch { }

            try
            {
                // Colour index 1 and 3 are red and green in the AutoCAD colour index. A ByColor
                // true colour within 3 per channel of pure red or lime also qualifies. The later
                // colour tests are reached only when the position test did not match.
                if (ent.ColorIndex == 1 || ent.ColorIndex == 3) return "DifferenceText";
                int argb = ResolvePreviewArgb(ent, string.Empty);
                if (ColorsNear(argb, Color.Red.ToArgb()) || ColorsNear(argb, Color.Lime.ToArgb()))
                    return "DifferenceText";
            }
            catch { }

            // Numeric-looking texts such as "12,50" or "1 250.5" are treated as grid values, but
            // only after the frame and colour tests have failed.
            if (LooksLikeGridValueText(GetEntityTextValue(ent))) return "GridValueText";
            return storedRole ?? "TextOrAnnotation";
        }

        /// <summary>
        /// Adds one entity by handle unless that handle was already drawn. The handle is recorded
        /// as used only after the entity opened successfully, so a failed open leaves it free for
        /// another attempt.
        /// </summary>
        private static void AddHandleToPreviewIfMissing(
            Database db,
            Transaction tr,
            string handle,
            string role,
            SectionPreviewData preview,
            HashSet<string> usedHandles)
        {
            if (string.IsNullOrWhiteSpace(handle) || usedHandles.Contains(handle)) return;

            ObjectId id = ResolveHandle(db, handle);
            if (id.IsNull || !id.IsValid || id.IsErased) return;

            try
            {
                Entity ent = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
                if (ent == null || ((DBObject)ent).IsErased) return;
                usedHandles.Add(handle);
                AddEntityToPreview(ent, preview, role, 0);
            }
            catch { }
        }


        /// <summary>
        /// Height-only variant. A grid height of 0 leaves grid value texts unchanged, and a spacing
        /// factor of 0 keeps the current info-line spacing.
        /// </summary>
        internal static int UpdateTextHeights(
            Document doc,
            int? sectionIndex,
            double differenceHeight,
            double infoHeight,
            Editor ed)
        {
            return UpdateTextLayout(doc, sectionIndex, differenceHeight, infoHeight, 0.0, ed);
        }

        /// <summary>
        /// Variant without a grid height. Passing 0 for the grid height leaves grid value texts
        /// untouched and keeps the stored logical grid height.
        /// </summary>
        internal static int UpdateTextLayout(
            Document doc,
            int? sectionIndex,
            double differenceHeight,
            double infoHeight,
            double infoLineSpacingFactor,
            Editor ed)
        {
            return UpdateTextLayout(doc, sectionIndex, differenceHeight, infoHeight, 0.0, infoLineSpacingFactor, ed);
        }

        /// <summary>
        /// Heights are logical values, and each section multiplies them by its own annotation
        /// scale. For example, info height 0.15 at scale 40 becomes 6.0 drawing units. When
        /// sectionIndex has a value, only the section with that stored Index is processed. The
        /// document is locked here, and the method returns how many texts were changed.
        /// </summary>
        internal static int UpdateTextLayout(
            Document doc,
            int? sectionIndex,
            double differenceHeight,
            double infoHeight,
            double gridValueHeight,
            double infoLineSpacingFactor,
            Editor ed)
        {
            if (doc == null || doc.Database == null) return 0;
            // A non-positive difference or info height, or a negative grid height, changes nothing
            // and returns 0.
            if (differenceHeight <= 0.0 || infoHeight <= 0.0 || gridValueHeight < 0.0) return 0;
            Database db = doc.Database;
            // The run is loaded in its own read transaction before the document lock is taken. The
            // copy changed below is written back through RewriteRun.
            StoredRun run = LoadLatest(db);
            if (run == null) return 0;
            int changed = 0;

            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (var sec in run.Sections)
                {
                    if (sectionIndex.HasValue && sec.Index != sectionIndex.Value) continue;
                    Extents3d? secondaryFrameExtents = GetHandleExtents(db, tr, sec.SecondaryFrameHandle);
                    double ssx = sec.AnnotationScale;
                    if (ssx <= 0.0)
                    {
                        ssx = InferAnnotationScale(sec, tr, db, run.LogicalDifferenceHeight, run.LogicalInfoHeight, run.LogicalGridValueHeight);
                        if (ssx <= 0.0) ssx = 1.0;
                        // The inferred scale is stored on the section so that RewriteRun persists
                        // it, and later calls then skip the inference.
                        sec.AnnotationScale = ssx;
                    }
                    double targetDiffByTable = differenceHeight * ssx;
                    double targetInfoByTable = infoHeight * ssx;
                    double targetGridByTable = gridValueHeight > 0.0 ? gridValueHeight * ssx : 0.0;
                    List<InfoTextItem> infoTexts = new List<InfoTextItem>();
                    foreach (var ent in sec.Entities)
                    {
                        ObjectId id = ResolveHandle(db, ent.Handle);
                        if (id.IsNull || !id.IsValid || id.IsErased) continue;
                        Entity obj = null;
                        // Entities are opened for write because their heights and positions may
                        // change. An open failure leaves obj null, and the entity is skipped.
                        try { obj = tr.GetObject(id, OpenMode.ForWrite, false) as Entity; }
                        catch { }

                        if (obj == null || obj.IsErased) continue;
                        // Antet objects are skipped whether they are identified by stored role or
                        // by their XData marker.
                        if (IsAntetRole(ent.Role) || IsMarkedAntetEntity(obj)) continue;
                        string textRole = ResolveLiveTextRole(obj, ent.Role, secondaryFrameExtents);

                        if (string.Equals(textRole, "DifferenceText", StringComparison.OrdinalIgnoreCase))
                        {
                            if (SetEntityTextHeight(obj, targetDiffByTable))
                            {
                                // The live role is written back only when the height was actually
                                // set, so the stored role reflects the last successful
                                // classification.
                                ent.Role = textRole;
                                changed++;
                            }
                        }
                        else if (string.Equals(textRole, "GridValueText", StringComparison.OrdinalIgnoreCase))
                        {
                            // A grid target of 0 means no grid height was requested, and grid
                            // texts keep their current height.
                            if (targetGridByTable > 0.0 && SetEntityTextHeight(obj, targetGridByTable))
                            {
                                ent.Role = textRole;
                                changed++;
                            }
                        }
                        else if (string.Equals(textRole, "InfoTextRight", StringComparison.OrdinalIgnoreCase))
                        {
                            double x, y;
                            // A non-text entity can carry a stored InfoTextRight role. It has no
                            // text anchor, so it is skipped here and takes no part in the reflow.
                            if (!TryGetTextAnchor(obj, out x, out y)) continue;
                            string itemText = GetEntityTextValue(obj);
                            bool isOvalization = !string.IsNullOrWhiteSpace(itemText) &&
                                itemText.TrimStart().StartsWith("Ovalleşme:", StringComparison.OrdinalIgnoreCase);
                            // Lines starting with "Ovalleşme:" get 85% of the info height. For
                            // example, a 6.0 target gives 5.1 for that line.
                            SetEntityTextHeight(obj, isOvalization ? targetInfoByTable * 0.85 : targetInfoByTable);
                            ent.Role = textRole;
                            infoTexts.Add(new InfoTextItem { Entity = obj, X = x, Y = y, Text = itemText ?? string.Empty });
                            changed++;
                        }
                    }

                    if (infoTexts.Count > 0)
                    {
                        // Reflow runs per section after every height is set, because the new line
                        // pitch depends on the target height.
                        ReflowInfoTexts(infoTexts, targetInfoByTable, infoLineSpacingFactor);
                    }
                }

                // The new logical heights are stored on the run. The grid height is stored only
                // when a positive one was requested.
                run.LogicalDifferenceHeight = differenceHeight;
                run.LogicalInfoHeight = infoHeight;
                if (gridValueHeight > 0.0) run.LogicalGridValueHeight = gridValueHeight;
                // The run is rewritten even when no text changed, which persists updated roles and
                // any scale inferred above.
                RewriteRun(tr, db, run);
                tr.Commit();
            }

            try { if (ed != null) ed.WriteMessage("\nKesit yazı düzeni güncellendi: " + changed + " yazı. Grid değer yazısı: " + (gridValueHeight > 0.0 ? gridValueHeight.ToString("0.###", CultureInfo.InvariantCulture) : "mevcut") + ", Bilgi satır aralığı: " + (infoLineSpacingFactor > 0.0 ? infoLineSpacingFactor.ToString("0.##", CultureInfo.InvariantCulture) + "x" : "mevcut") + "\n"); }
            catch { }
            return changed;
        }

        /// <summary>
        /// Sets DBText.Height or MText.TextHeight. Other entity types, or a non-positive target,
        /// return false and leave the entity unchanged.
        /// </summary>
        private static bool SetEntityTextHeight(Entity ent, double target)
        {
            if (ent == null || target <= 0.0) return false;
            DBText dbText = ent as DBText;
            if (dbText != null)
            {
                dbText.Height = target;
                return true;
            }
            MText mText = ent as MText;
            if (mText != null)
            {
                mText.TextHeight = target;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The anchor is the DBText Position or the MText Location, the same points that
        /// ReflowInfoTexts compares and moves.
        /// </summary>
        private static bool TryGetTextAnchor(Entity ent, out double x, out double y)
        {
            x = 0;
            y = 0;
            DBText dbText = ent as DBText;
            if (dbText != null)
            {
                x = dbText.Position.X;
                y = dbText.Position.Y;
                return true;
            }
            MText mText = ent as MText;
            if (mText != null)
            {
                x = mText.Location.X;
                y = mText.Location.Y;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Displacements smaller than 1e-9 are skipped. A transform that throws leaves the entity
        /// where it was, without reporting the failure.
        /// </summary>
        private static void MoveTextVertically(Entity ent, double deltaY)
        {
            if (ent == null || Math.Abs(deltaY) < 1e-9) return;
            try { ent.TransformBy(Matrix3d.Displacement(new Vector3d(0.0, deltaY, 0.0))); } catch { }
        }

        /// <summary>
        /// Sorts the lines top to bottom, then left to right, and takes the median positive
        /// vertical gap as the current line pitch. The top line stays in place. Each following line
        /// is placed a whole number of target gaps below the previously placed line, so lines are
        /// re-spaced from the top down. Fewer than two lines, or a non-positive height, leave
        /// everything unchanged.
        /// </summary>
        private static void ReflowInfoTexts(List<InfoTextItem> items, double targetHeight, double requestedSpacingFactor)
        {
            if (items == null || items.Count < 2 || targetHeight <= 0.0) return;
            // The sort produces a new list, but it holds the same InfoTextItem objects, so their
            // updated Y values are the ones moved.
            items = items.OrderByDescending(x => x.Y).ThenBy(x => x.X).ToList();

            List<double> positiveGaps = new List<double>();
            for (int i = 1; i < items.Count; i++)
            {
                double gap = items[i - 1].Y - items[i].Y;
                // Lines on the same baseline give a gap of about zero, and those gaps are not
                // allowed to pull the median down.
                if (gap > 1e-7) positiveGaps.Add(gap);
            }

            double currentGap = MedianPositive(positiveGaps);
            double spacingFactor = requestedSpacingFactor;
            if (spacingFactor <= 0.0)
            {
                // Without a requested factor, the current proportion is kept. For example, a
                // median gap of 9 with a target height of 6 gives 1.5. With no positive gap at all
                // the factor is 3. Either way the factor is then clamped to the range 1 to 12.
                spacingFactor = currentGap > 0.0 ? currentGap / targetHeight : 3.0;
            }
            spacingFactor = Math.Max(1.0, Math.Min(12.0, spacingFactor));
            double targetGap = targetHeight * spacingFactor;
            double nextY = items[0].Y;

            for (int i = 1; i < items.Count; i++)
            {
                double oldGap = items[i - 1].Y - items[i].Y;
                int extraLines = 1;

                bool previousWasReferenceProfile = IsReferenceProfileText(items[i - 1].Text);
                bool currentIsKilometer = IsKilometreText(items[i].Text);
                bool isReferenceKilometerPair =
                    previousWasReferenceProfile && currentIsKilometer;

                // Referans profili ile hemen altındaki kilometre satırı arasına ek boşluk verilmez.
                if (!isReferenceKilometerPair &&
                    currentGap > 1e-7 && oldGap > currentGap * 1.45)
                {
                    // A gap more than 1.45 times the median counts as blank lines and is kept
                    // proportionally, clamped to 2 to 4 steps. For example, Y values 100, 92, 84
                    // and 60 give gaps 8, 8 and 24 with a median of 8. With a target gap of 9 the
                    // lines move to 100, 91, 82 and 55, because 24/8 gives 3 steps for the last
                    // line.
                    extraLines = (int)Math.Round(oldGap / currentGap);
                    extraLines = Math.Max(2, Math.Min(4, extraLines));
                }

                // Positions chain from the previously placed line rather than from its original Y,
                // so each line's step adds to the ones above it.
                double desiredY = nextY - (targetGap * extraLines);
                double dy = desiredY - items[i].Y;
                MoveTextVertically(items[i].Entity, dy);
                items[i].Y = desiredY;
                nextY = desiredY;
            }
        }

        /// <summary>
        /// Prefix test for the reference-profile line in Turkish or English. Leading whitespace is
        /// ignored and case does not matter.
        /// </summary>
        private static bool IsReferenceProfileText(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            string t = value.TrimStart();
            return t.StartsWith("Referans Profili:", StringComparison.OrdinalIgnoreCase) ||
                   t.StartsWith("Reference Profile:", StringComparison.OrdinalIgnoreCase) ||
                   t.StartsWith("Related Profile:", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Prefix test for the kilometre line, with the same rules as IsReferenceProfileText.
        /// </summary>
        private static bool IsKilometreText(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            string t = value.TrimStart();
            return t.StartsWith("Kilometre:", StringComparison.OrdinalIgnoreCase) ||
                   t.StartsWith("Kilometer:", StringComparison.OrdinalIgnoreCase) ||
                   t.StartsWith("Chainage:", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Values at or below 1e-7 are dropped before the median is taken. An even count averages
        /// the two middle values, and an empty input returns 0. For example, [8, 24, 8] gives 8,
        /// and [4, 10] gives 7.
        /// </summary>
        private static double MedianPositive(List<double> values)
        {
            if (values == null || values.Count == 0) return 0.0;
            List<double> clean = values.Where(x => x > 1e-7).OrderBy(x => x).ToList();
            if (clean.Count == 0) return 0.0;
            int mid = clean.Count / 2;
            return (clean.Count % 2 == 1) ? clean[mid] : ((clean[mid - 1] + clean[mid]) * 0.5);
        }

        /// <summary>
        /// For each stored text whose role has a logical height, it divides the live height by that
        /// logical height and returns the median ratio, or 1 when there is none. For example, info
        /// texts 6.0 high at logical 0.15 and difference texts 10 high at logical 0.25 both give
        /// 40. Stored roles decide the logical height here, not live roles.
        /// </summary>
        private static double InferAnnotationScale(StoredSection section, Transaction tr, Database db, double logicalDifferenceHeight, double logicalInfoHeight, double logicalGridValueHeight = 0.25)
        {
            if (section == null || tr == null) return 1.0;
            List<double> ratios = new List<double>();
            foreach (var ent in section.Entities)
            {
                if (ent == null || string.IsNullOrWhiteSpace(ent.Handle)) continue;
                double logical = 0.0;
                if (string.Equals(ent.Role, "InfoTextRight", StringComparison.OrdinalIgnoreCase)) logical = logicalInfoHeight;
                else if (string.Equals(ent.Role, "DifferenceText", StringComparison.OrdinalIgnoreCase)) logical = logicalDifferenceHeight;
                else if (string.Equals(ent.Role, "GridValueText", StringComparison.OrdinalIgnoreCase)) logical = logicalGridValueHeight;
                if (logical <= 0.0) continue;
                try
                {
                    ObjectId id = ResolveHandle(db, ent.Handle);
                    if (id.IsNull || !id.IsValid || id.IsErased) continue;
                    // The object is first cast to DBText and then, if that fails, opened again and
                    // cast to MText. Any other type adds no ratio.
                    DBText t = tr.GetObject(id, OpenMode.ForRead, false) as DBText;
                    if (t != null && t.Height > 0.0) { ratios.Add(t.Height / logical); continue; }
                    MText mt = tr.GetObject(id, OpenMode.ForRead, false) as MText;
                    if (mt != null && mt.TextHeight > 0.0) ratios.Add(mt.TextHeight / logical);
                }
                catch { }
            }
            if (ratios.Count == 0) return 1.0;
            ratios.Sort();
            int mid = ratios.Count / 2;
            return ratios.Count % 2 == 1 ? ratios[mid] : (ratios[mid - 1] + ratios[mid]) * 0.5;
        }

        /// <summary>
        /// Places or updates a company text and a logo inside each section's secondary frame, and
        /// pushes that section's info texts down to make room. It does not lock the document, so
        /// the caller must already hold the lock. It returns the number of sections whose live
        /// secondary frame was found. Existing antet objects are reused where possible, and extras
        /// are kept on a hidden layer rather than erased.
        /// </summary>
        internal static int ApplyAntetToLatestWithinCurrentLock(
            Document doc,
            TunelAntetSettings settings,
            TunelAntetSettings previousSettings,
            Editor ed)
        {
            if (doc == null || doc.Database == null) return 0;
            Database db = doc.Database;
            StoredRun run = LoadLatest(db);
            if (run == null || run.Sections == null || run.Sections.Count == 0) return 0;
            if (settings == null) settings = new TunelAntetSettings();
            if (previousSettings == null) previousSettings = new TunelAntetSettings();

            string logoPath = string.Empty;
            double logoAspect = 1.0;
            // A logo is prepared only when it is enabled and shown and image bytes exist. The
            // aspect is height over width, so a 200 by 100 pixel image gives 0.5. Any failure
            // while measuring leaves the aspect at 1.
            if (settings.Enabled && settings.ShowLogo && settings.LogoBytes != null && settings.LogoBytes.Length > 0)
            {
                logoPath = TunelAntetSettingsStore.EnsureLogoCacheFile(settings);
                try
                {
                    using (var logo = TunelAntetSettingsStore.CreateLogoImage(settings))
                    {
                        if (logo != null && logo.Width > 0) logoAspect = logo.Height / (double)logo.Width;
                    }
                }
                catch { logoAspect = 1.0; }
            }

            int updated = 0;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                RasterImageDef copiedDef = null;
                ObjectId copiedDefId = ObjectId.Null;
                if (!string.IsNullOrWhiteSpace(logoPath))
                {
                    // If the image definition cannot be created, copiedDefId stays Null, and logo
                    // placement is skipped for every section.
                    TryGetOrCreateLogoDefinition(db, tr, logoPath, settings.LogoBytes, out copiedDefId, out copiedDef);
                }
                // The hidden layer is created, or found and switched off, once per call. Layer "0"
                // is returned if that fails.
                string hiddenLayer = EnsureHiddenAntetLayer(db, tr);
                foreach (var sec in run.Sections)
                {
                    if (sec == null) continue;
                    Extents3d? frameExtents = GetHandleExtents(db, tr, sec.SecondaryFrameHandle);
                    // Sections without a live secondary frame are skipped entirely. They get no
                    // antet objects and are not counted.
                    if (frameExtents == null) continue;

                    Extents3d ext = frameExtents.Value;
                    ObjectId secondaryFrameId = ResolveHandle(db, sec.SecondaryFrameHandle);
                    if (secondaryFrameId.IsNull || !secondaryFrameId.IsValid || secondaryFrameId.IsErased) continue;
                    Entity secondaryFrame = tr.GetObject(secondaryFrameId, OpenMode.ForRead, false) as Entity;
                    if (secondaryFrame == null) continue;
                    // New antet objects are appended to the block table record that owns the
                    // secondary frame, so they land in the same space as the section.
                    BlockTableRecord btr = tr.GetObject(secondaryFrame.OwnerId, OpenMode.ForWrite, false) as BlockTableRecord;
                    if (btr == null) continue;

                    List<DBText> existingCompanyTexts = new List<DBText>();
                    List<RasterImage> existingLogos = new List<RasterImage>();

                    // Every existing antet object is moved to the hidden layer first. The first
                    // one of each kind is later reused and moved back to the info layer, so only
                    // one logo and one company text remain visible per section.
                    foreach (var saved in sec.Entities.ToList())
                    {
                        if (saved == null || string.IsNullOrWhiteSpace(saved.Handle)) continue;
                        ObjectId id = ResolveHandle(db, saved.Handle);
                        if (id.IsNull || !id.IsValid || id.IsErased) continue;
                        try
                        {
                            Entity entity = tr.GetObject(id, OpenMode.ForWrite, false) as Entity;
                            if (entity == null || entity.IsErased) continue;
                            bool markedAntet = IsMarkedAntetEntity(entity);
                            RasterImage raster = entity as RasterImage;
                            DBText text = entity as DBText;
                            if (raster != null && (string.Equals(saved.Role, "AntetLogo", StringComparison.OrdinalIgnoreCase) || markedAntet))
                            {
                                saved.Role = "AntetLogo";
                                try { raster.Layer = hiddenLayer; } catch { }
                                existingLogos.Add(raster);
                                continue;
                            }
                            // A text is matched against both the new and the previous company
                            // name, so the old text is still found after the name changes.
                            bool legacyCompanyByContentAndPosition = IsLegacyCompanyText(entity, settings, ext)
                                || IsLegacyCompanyText(entity, previousSettings, ext);
                            if (text != null && (string.Equals(saved.Role, "AntetCompanyText", StringComparison.OrdinalIgnoreCase) || markedAntet || legacyCompanyByContentAndPosition))
                            {
                                saved.Role = "AntetCompanyText";
                                try { text.Layer = hiddenLayer; } catch { }
                                existingCompanyTexts.Add(text);
                            }
                        }
                        catch { }
                    }

                    double secScale = sec.AnnotationScale;
                    if (secScale <= 0.0)
                    {
                        secScale = InferAnnotationScale(sec, tr, db, run.LogicalDifferenceHeight, run.LogicalInfoHeight, run.LogicalGridValueHeight);
                        if (secScale <= 0.0) secScale = 1.0;
                        sec.AnnotationScale = secScale;
                    }
                    // Antet ölçüleri mm cinsindendir; bilgi yazısı yüksekliğinin 1/2.5'i bir mm sayılır.
                    double infoTextHeight = Math.Max(0.0001, run.LogicalInfoHeight * secScale);
                    // Example: logical info height 0.15 at section scale 40 gives an info height
                    // of 6.0, so one millimetre of antet size is 2.4 drawing units.
                    double actualMToDwgUnit = infoTextHeight / 2.5;
                    double companyHeight = 0.0;
                    double logoW = 0.0;
                    double logoH = 0.0;
                    double requiredTopOffset = 0.0;

                    if (settings.Enabled && settings.ShowCompanyName && !string.IsNullOrWhiteSpace(settings.CompanyName))
                    {
                        // The point size is converted to millimetres (points/72 × 25.4) and then
                        // to drawing units, but the result is never smaller than the info text
                        // height. For example, 12 pt is 4.233 mm, which is 10.16 units at 2.4
                        // units per mm.
                        companyHeight = Math.Max(infoTextHeight, settings.CompanyFontPt / 72.0 * 25.4 * actualMToDwgUnit);
                        // The room needed at the top is the Y offset plus the company height plus
                        // a 1.5 mm margin. For example, a 2 mm offset gives 4.8 + 10.16 + 3.6 =
                        // 18.56 units.
                        requiredTopOffset = Math.Max(requiredTopOffset,
                            Math.Max(0.0, settings.CompanyOffsetYmm) * actualMToDwgUnit + companyHeight + 1.5 * actualMToDwgUnit);
                    }
                    if (settings.Enabled && settings.ShowLogo &&
                        !copiedDefId.IsNull && settings.LogoWidthMm > 0)
                    {
                        // Logo width is converted from millimetres, and height follows the image
                        // aspect, which is floored at 0.01. The larger of the company and logo
                        // requirements becomes the top offset.
                        logoW = settings.LogoWidthMm * actualMToDwgUnit;
                        logoH = logoW * Math.Max(0.01, logoAspect);
                        requiredTopOffset = Math.Max(requiredTopOffset,
                            Math.Max(0.0, settings.LogoOffsetYmm) * actualMToDwgUnit + logoH + 1.5 * actualMToDwgUnit);
                    }

                    // Only the difference from the shift already applied is moved, so repeating
                    // the call with the same settings moves nothing. Turning antet off gives an
                    // offset of 0. A previous shift of 18.56 then yields -18.56, which moves the
                    // info texts back up by 18.56.
                    double targetInfoDown = requiredTopOffset - Math.Max(0.0, sec.AntetInfoShiftY);
                    if (Math.Abs(targetInfoDown) > 1e-9)
                    {
                        foreach (var saved in sec.Entities)
                        {
                            if (saved == null || string.IsNullOrWhiteSpace(saved.Handle)) continue;
                            if (IsAntetRole(saved.Role)) continue;
                            ObjectId id = ResolveHandle(db, saved.Handle);
                            if (id.IsNull || !id.IsValid || id.IsErased) continue;
                            try
                            {
                                Entity ent = tr.GetObject(id, OpenMode.ForWrite, false) as Entity;
                                if (ent == null || ent.IsErased || IsMarkedAntetEntity(ent)) continue;
                                string liveRole = ResolveLiveTextRole(ent, saved.Role, frameExtents);
                                if (string.Equals(liveRole, "InfoTextRight", StringComparison.OrdinalIgnoreCase))
                                    MoveTextVertically(ent, -targetInfoDown);
                            }
                            catch { }
                        }
                    }
                    // The new offset is stored so that the next call can compute its difference
                    // from it.
                    sec.AntetInfoShiftY = requiredTopOffset;

                    // Antet objects use the layer of the first live info text, so they follow that
                    // layer's visibility. Layer "0" is used when no info text is found.
                    string infoLayer = FindInfoTextLayer(sec, tr, db, ext);
                    if (string.IsNullOrWhiteSpace(infoLayer)) infoLayer = "0";

                    // When the company name is disabled or empty, the texts hidden above simply
                    // stay on the hidden layer. Nothing is erased.
                    if (settings.Enabled && settings.ShowCompanyName && !string.IsNullOrWhiteSpace(settings.CompanyName))
                    {
                        DBText text = existingCompanyTexts.FirstOrDefault();
                        // A newly created text is marked with XData and added to the section's
                        // entity list, so the next call finds it by role instead of creating
                        // another.
                        if (text == null)
                        {
                            text = new DBText();
                            ObjectId objectId = btr.AppendEntity(text);
                            tr.AddNewlyCreatedDBObject(text, true);
                            MarkAntetEntity(text, "AntetCompanyText", run.RunId, sec.Index, db, tr);
                            EnsureEntity(sec, objectId, "AntetCompanyText", tr);
                            existingCompanyTexts.Add(text);
                        }
                        // X is the frame's left edge plus the X offset. The text Position is
                        // placed one text height below the line that lies the Y offset under the
                        // frame top.
                        double x = ext.MinPoint.X + settings.CompanyOffsetXmm * actualMToDwgUnit;
                        double topY = ext.MaxPoint.Y - settings.CompanyOffsetYmm * actualMToDwgUnit;
                        text.TextString = settings.CompanyName;
                        text.Height = companyHeight;
                        text.Position = new Point3d(x, topY - companyHeight, ext.MinPoint.Z);
                        text.Layer = infoLayer;
                        text.ColorIndex = 7;
                        try { text.TextStyleId = db.Textstyle; } catch { }
                        MarkAntetEntity(text, "AntetCompanyText", run.RunId, sec.Index, db, tr);
                        // Any further company texts stay on the hidden layer, so only the reused
                        // first text is shown.
                        for (int k = 1; k < existingCompanyTexts.Count; k++)
                        {
                            try { existingCompanyTexts[k].Layer = hiddenLayer; } catch { }
                        }
                    }

                    if (settings.Enabled && settings.ShowLogo && !copiedDefId.IsNull && copiedDef != null && logoW > 0.0)
                    {
                        RasterImage raster = existingLogos.FirstOrDefault();
                        if (raster == null)
                        {
                            raster = new RasterImage();
                            ObjectId objectId = btr.AppendEntity(raster);
                            tr.AddNewlyCreatedDBObject(raster, true);
                            MarkAntetEntity(raster, "AntetLogo", run.RunId, sec.Index, db, tr);
                            EnsureEntity(sec, objectId, "AntetLogo", tr);
                            existingLogos.Add(raster);
                        }

                        double logoLeft;
                        // LeftTop aligns to the frame's left edge and CenterTop centres the logo.
                        // Any other value, including an empty one, aligns it to the right edge.
                        // For example, a frame 100 wide with a 20-wide logo at CenterTop starts 40
                        // from the left edge.
                        if (string.Equals(settings.LogoPosition, "LeftTop", StringComparison.OrdinalIgnoreCase)) logoLeft = ext.MinPoint.X;
                        else if (string.Equals(settings.LogoPosition, "CenterTop", StringComparison.OrdinalIgnoreCase)) logoLeft = ext.MinPoint.X + ((ext.MaxPoint.X - ext.MinPoint.X) - logoW) * 0.5;
                        else logoLeft = ext.MaxPoint.X - logoW;
                        double logoX = logoLeft + settings.LogoOffsetXmm * actualMToDwgUnit;
                        double logoTopY = ext.MaxPoint.Y - settings.LogoOffsetYmm * actualMToDwgUnit;
                        Point3d insertion = new Point3d(logoX, logoTopY - logoH, ext.MinPoint.Z);
                        raster.ImageDefId = copiedDefId;
                        // The orientation places the image origin at the insertion point with U
                        // and V vectors of logo width and height, so the image spans exactly logoW
                        // by logoH.
                        raster.Orientation = new CoordinateSystem3d(insertion, new Vector3d(logoW, 0.0, 0.0), new Vector3d(0.0, logoH, 0.0));
                        raster.Layer = infoLayer;
                        try
                        {
                            // Reactors are enabled and the definition is associated so the image
                            // keeps tracking it. A failure here still leaves the ImageDefId
                            // assigned above.
                            RasterImage.EnableReactors(true);
                            raster.AssociateRasterDef(copiedDef);
                        }
                        catch { }
                        MarkAntetEntity(raster, "AntetLogo", run.RunId, sec.Index, db, tr);
                        for (int k = 1; k < existingLogos.Count; k++)
                        {
                            try { existingLogos[k].Layer = hiddenLayer; } catch { }
                        }
                    }
                    // Every section that reached this point is counted, even when neither a
                    // company name nor a logo was placed.
                    updated++;
                }

                // RewriteRun persists the updated roles, new antet handles, shift values and
                // inferred scales.
                RewriteRun(tr, db, run);
                tr.Commit();
            }
            try { doc.Editor.Regen(); }
            catch { }
            try { if (ed != null) ed.WriteMessage("\nAntet DWG'ye uygulandı: " + updated + " kesit güncellendi.\n"); }
            catch { }
            return updated;
        }


        /// <summary>
        /// Recolours the latest run's stored entities by mapping colours from the previous settings
        /// to the next ones according to role. It does not lock the document. The handle set spans
        /// all sections, so an entity listed in several sections is recoloured only once. Antet
        /// objects and DifferenceText entries are skipped. The return value counts recoloured
        /// entities.
        /// </summary>
        internal static int ApplySectionColorsToLatestWithinCurrentLock(
            Document doc,
            TunelAntetSettings next,
            TunelAntetSettings previous,
            Editor ed)
        {
            if (doc == null || doc.Database == null || next == null) return 0;
            if (previous == null) previous = new TunelAntetSettings();
            Database db = doc.Database;
            StoredRun run = LoadLatest(db);
            if (run == null || run.Sections == null || run.Sections.Count == 0) return 0;

            int changed = 0;
            HashSet<string> processed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (var sec in run.Sections)
                {
                    if (sec == null) continue;
                    foreach (var saved in sec.Entities)
                    {
                        if (saved == null || string.IsNullOrWhiteSpace(saved.Handle)) continue;
                        if (IsAntetRole(saved.Role)) continue;
                        if (!processed.Add(saved.Handle)) continue;

                        ObjectId id = ResolveHandle(db, saved.Handle);
                        if (id.IsNull || !id.IsValid || id.IsErased) continue;

                        try
                        {
                            Entity ent = tr.GetObject(id, OpenMode.ForWrite, false) as Entity;
                            if (ent == null || ent.IsErased || IsMarkedAntetEntity(ent)) continue;
                            string role = saved.Role ?? string.Empty;
                            if (string.Equals(role, "DifferenceText", StringComparison.OrdinalIgnoreCase)) continue; // fark yazılarının rengine dokunulmaz
                            string migratedRole = role;
                            // A null target means the entity keeps its colour. migratedRole
                            // differs from role only when an old "Region" role was reassigned by
                            // colour.
                            int? target = ResolveTargetColorArgb(ent, role, previous, next, out migratedRole);
                            if (!target.HasValue) continue;
                            Color c = Color.FromArgb(target.Value);
                            // The colour is applied as a true RGB colour, and alpha is dropped.
                            ent.Color = AcColors.Color.FromRgb(c.R, c.G, c.B);
                            // A migrated role is written to the stored entity, and RewriteRun
                            // below persists it.
                            if (!string.Equals(migratedRole, role, StringComparison.OrdinalIgnoreCase)) saved.Role = migratedRole;
                            changed++;
                        }
                        catch { }
                    }
                }
                RewriteRun(tr, db, run);
                tr.Commit();
            }
            try { doc.Editor.Regen(); } catch { }
            try { if (ed != null) ed.WriteMessage("\nKesit renkleri güncellendi: " + changed + " obje.\n"); }
            catch { }
            return changed;
        }

        /// <summary>
        /// Picks the new colour for one entity from its stored role. Frames and the two area roles
        /// take their colours directly. Info texts take the area colour named by their caption, or
        /// white. Grid, geometry and region entities change only when their current colour matches
        /// a previous setting. Roles not handled here return null and keep their colour.
        /// </summary>
        private static int? ResolveTargetColorArgb(Entity ent, string role, TunelAntetSettings previous, TunelAntetSettings next, out string migratedRole)
        {
            migratedRole = role ?? string.Empty;
            string r = (role ?? string.Empty).ToUpperInvariant();
            if (r == "FRAMEPRIMARY" || r == "FRAMESECONDARY") return next.FrameColorArgb;
            if (r == "INFOTEXTRIGHT")
            {
                int panelArgb;
                if (TryResolveInfoPanelTextColor(ent, next, out panelArgb))
                    return panelArgb;
                // Alan başlığı olmayan bilgi yazıları beyaz olur.
                return Color.White.ToArgb();
            }
            if (r == "OUTSIDEAREA") return next.OutsideAreaColorArgb;
            if (r == "INSIDEAREA") return next.InsideAreaColorArgb;

            // The current colour is a ByColor true colour or a mapped index colour. For ByLayer
            // entities, the role's fallback colour from ResolvePreviewArgb is compared instead.
            int argb = ResolvePreviewArgb(ent, role);
            if (r == "REGION")
            {
                // Eski kayıtlarda rol REGION kalabiliyordu; renge göre dış/iç alana taşınır.
                if (ColorsNear(argb, previous.OutsideAreaColorArgb)) { migratedRole = "OutsideArea"; return next.OutsideAreaColorArgb; }
                if (ColorsNear(argb, previous.InsideAreaColorArgb)) { migratedRole = "InsideArea"; return next.InsideAreaColorArgb; }
                if (ColorsNear(argb, Color.Red.ToArgb())) { migratedRole = "OutsideArea"; return next.OutsideAreaColorArgb; }
                if (ColorsNear(argb, Color.Lime.ToArgb())) { migratedRole = "InsideArea"; return next.InsideAreaColorArgb; }
                return null;
            }
            if (r == "POLYLINEORGRID" || r == "GEOMETRY")
            {
                // Main grid, other grid and difference line are tested in that order. The first
                // match wins, so when two previous colours lie within 3 of each other, the main
                // grid colour is chosen.
                if (ColorsNear(argb, previous.MainGridColorArgb)) return next.MainGridColorArgb;
                if (ColorsNear(argb, previous.OtherGridColorArgb)) return next.OtherGridColorArgb;
                if (ColorsNear(argb, previous.DifferenceLineColorArgb)) return next.DifferenceLineColorArgb;
            }
            if (r == "TEXTORANNOTATION")
            {
                // Rolü TextOrAnnotation kalmış alan başlıkları da panel rengini alır.
                int panelArgb;
                if (TryResolveInfoPanelTextColor(ent, next, out panelArgb))
                    return panelArgb;

                // Eski bilgi yazısı rengindeki metinler beyaza çekilir; diğerlerinin rengi korunur.
                if (ColorsNear(argb, previous.InfoTextColorArgb)) return Color.White.ToArgb();
            }
            return null;
        }

        /// <summary>
        /// Reads the text, normalises it, and checks it for an outside-area or inside-area caption
        /// prefix. A match returns that area colour from the given settings. Otherwise it returns
        /// false with argb left as white.
        /// </summary>
        private static bool TryResolveInfoPanelTextColor(Entity ent, TunelAntetSettings settings, out int argb)
        {
            argb = Color.White.ToArgb();
            if (ent == null || settings == null) return false;
            string value = string.Empty;
            try
            {
                DBText dbText = ent as DBText;
                if (dbText != null) value = dbText.TextString ?? string.Empty;
                else
                {
                    MText mText = ent as MText;
                    if (mText != null) value = CleanMText(mText.Contents ?? string.Empty);
                }
            }
            catch { return false; }
            value = NormalizeInfoCaption(value);
            if (string.IsNullOrWhiteSpace(value)) return false;
            // Captions are compared in accent-free uppercase, so "Proje dışında alan" becomes
            // "PROJE DISINDA ALAN" and matches.
            if (value.StartsWith("PROJE DISINDA ALAN", StringComparison.OrdinalIgnoreCase) || value.StartsWith("PROJE DISINDAKI ALAN", StringComparison.OrdinalIgnoreCase))
            {
                argb = settings.OutsideAreaColorArgb;
                return true;
            }
            if (value.StartsWith("PROJE ICINDEKI ALAN", StringComparison.OrdinalIgnoreCase) || value.StartsWith("PROJE ICINDE ALAN", StringComparison.OrdinalIgnoreCase))
            {
                argb = settings.InsideAreaColorArgb;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Turkish letters are replaced before ToUpperInvariant. Uppercasing first would turn ş
        /// into Ş and miss the ASCII prefixes. The MText paragraph code and braces are removed
        /// again because DBText input has not passed through CleanMText.
        /// </summary>
        private static string NormalizeInfoCaption(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            string v = value.Trim();
            v = v.Replace('ç', 'c').Replace('Ç', 'C').Replace('ğ', 'g').Replace('Ğ', 'G')
                 .Replace('ı', 'i').Replace('İ', 'I').Replace('ö', 'o').Replace('Ö', 'O')
                 .Replace('ş', 's').Replace('Ş', 'S').Replace('ü', 'u').Replace('Ü', 'U');
            v = v.ToUpperInvariant();
            v = v.Replace("\\P", " ").Replace("{", string.Empty).Replace("}", string.Empty);
            return v.Trim();
        }

        /// <summary>
        /// Colours are near when each of R, G and B differs by at most 3; alpha is ignored. For
        /// example, the preview colour for index 1, which is (255, 64, 64), is not near Color.Red,
        /// which is why the callers also test ColorIndex directly.
        /// </summary>
        private static bool ColorsNear(int a, int b)
        {
            Color ca = Color.FromArgb(a);
            Color cb = Color.FromArgb(b);
            return Math.Abs(ca.R - cb.R) <= 3 && Math.Abs(ca.G - cb.G) <= 3 && Math.Abs(ca.B - cb.B) <= 3;
        }

        /// <summary>
        /// Returns the name of a layer that is switched off, creating it if needed. An existing
        /// layer is forced off again on each call. Layer "0" is returned when the layer table
        /// cannot be read or changed.
        /// </summary>
        private static string EnsureHiddenAntetLayer(Database db, Transaction tr)
        {
            try
            {
                LayerTable lt = tr.GetObject(db.LayerTableId, OpenMode.ForRead, false) as LayerTable;
                if (lt == null) return "0";
                if (lt.Has("PELNEVIO_TUNEL_ANTET_HIDDEN"))
                {
                    LayerTableRecord existing = tr.GetObject(lt["PELNEVIO_TUNEL_ANTET_HIDDEN"], OpenMode.ForWrite, false) as LayerTableRecord;
                    if (existing != null) existing.IsOff = true;
                    return "PELNEVIO_TUNEL_ANTET_HIDDEN";
                }
                lt.UpgradeOpen();
                LayerTableRecord ltr = new LayerTableRecord();
                ltr.Name = "PELNEVIO_TUNEL_ANTET_HIDDEN";
                ltr.IsOff = true;
                lt.Add(ltr);
                tr.AddNewlyCreatedDBObject(ltr, true);
                return "PELNEVIO_TUNEL_ANTET_HIDDEN";
            }
            catch { return "0"; }
        }

        /// <summary>
        /// Adds AntetXDataApp to the RegApp table when it is missing. Setting XData under an
        /// unregistered name is rejected, so MarkAntetEntity calls this first.
        /// </summary>
        private static void EnsureAntetRegApp(Database db, Transaction tr)
        {
            try
            {
                RegAppTable rat = tr.GetObject(db.RegAppTableId, OpenMode.ForRead, false) as RegAppTable;
                if (rat == null || rat.Has(AntetXDataApp)) return;
                rat.UpgradeOpen();
                RegAppTableRecord rec = new RegAppTableRecord();
                rec.Name = AntetXDataApp;
                rat.Add(rec);
                tr.AddNewlyCreatedDBObject(rec, true);
            }
            catch { }
        }

        /// <summary>
        /// XData layout: a 1001 group with the application name, two 1000 strings holding the role
        /// and the run id, and a 1071 group holding the 32-bit section index. Setting XData for
        /// this application replaces that application's earlier values on the entity.
        /// </summary>
        private static void MarkAntetEntity(Entity ent, string role, string runId, int sectionIndex, Database db, Transaction tr)
        {
            if (ent == null || db == null || tr == null) return;
            try
            {
                EnsureAntetRegApp(db, tr);
                ResultBuffer rb = new ResultBuffer(
                    new TypedValue(1001, AntetXDataApp),
                    new TypedValue(1000, role ?? string.Empty),
                    new TypedValue(1000, runId ?? string.Empty),
                    new TypedValue(1071, sectionIndex));
                ((DBObject)ent).XData = rb;
            }
            catch { }
        }

        /// <summary>
        /// Any XData under AntetXDataApp counts as a mark, whatever its contents. Failures read as
        /// unmarked.
        /// </summary>
        private static bool IsMarkedAntetEntity(Entity ent)
        {
            if (ent == null) return false;
            try
            {
                using (ResultBuffer tagged = ((DBObject)ent).GetXDataForApplication(AntetXDataApp))
                    return tagged != null && tagged.AsArray().Length > 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Recognises an unmarked company text. Its trimmed text must equal the trimmed company
        /// name, ignoring case. Without frame extents a name match is enough. Otherwise the text's
        /// centre must lie inside the frame padded by 0.02 and in its top 40%. For example, a frame
        /// spanning Y 0 to 100 gives a threshold of 100.02 - 0.4 × 100.04 = 60.004. A failure to
        /// read the extents counts as a match.
        /// </summary>
        private static bool IsLegacyCompanyText(Entity ent, TunelAntetSettings antet, Extents3d? infoExt)
        {
            if (ent == null || antet == null || string.IsNullOrWhiteSpace(antet.CompanyName)) return false;
            string textValue = null;
            DBText dbText = ent as DBText;
            if (dbText != null) textValue = dbText.TextString;
            MText mText = ent as MText;
            if (mText != null) textValue = CleanMText(mText.Contents);
            if (!string.Equals((textValue ?? string.Empty).Trim(), antet.CompanyName.Trim(), StringComparison.OrdinalIgnoreCase)) return false;
            if (!infoExt.HasValue) return true;
            try
            {
                Point3d c = CenterOf(ent.GeometricExtents);
                Extents3d e = Expand(infoExt.Value, 0.02);
                if (!Contains2d(e, c)) return false;
                double h = Math.Max(0.0001, e.MaxPoint.Y - e.MinPoint.Y);
                return c.Y >= e.MaxPoint.Y - h * 0.4;
            }
            catch { return true; }
        }

        /// <summary>
        /// The two roles used for antet objects. Most edit paths skip entities carrying them.
        /// </summary>
        private static bool IsAntetRole(string role)
        {
            return string.Equals(role, "AntetCompanyText", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(role, "AntetLogo", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the layer of the first stored entity, in list order, whose live role is
        /// InfoTextRight. A non-text entity with a stored InfoTextRight role also qualifies,
        /// because ResolveLiveTextRole returns its stored role unchanged. Layer "0" is returned
        /// when nothing matches.
        /// </summary>
        private static string FindInfoTextLayer(StoredSection section, Transaction tr, Database db, Extents3d infoExt)
        {
            foreach (StoredEntity saved in section.Entities)
            {
                if (saved == null || string.IsNullOrWhiteSpace(saved.Handle) || IsAntetRole(saved.Role)) continue;
                ObjectId id = ResolveHandle(db, saved.Handle);
                if (id.IsNull || !id.IsValid || id.IsErased) continue;
                try
                {
                    Entity ent = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
                    if (ent == null || ent.IsErased) continue;
                    string liveRole = ResolveLiveTextRole(ent, saved.Role, infoExt);
                    if (string.Equals(liveRole, "InfoTextRight", StringComparison.OrdinalIgnoreCase)) return ent.Layer;
                }
                catch { }
            }
            return "0";
        }

        /// <summary>
        /// Finds or creates a raster image definition keyed by a hash of the logo bytes, so
        /// identical bytes share one definition across calls. An existing definition is pointed at
        /// the cache path when that path differs and is then reloaded. A new definition is loaded
        /// before it is added, so a file that fails to load adds nothing and returns false.
        /// </summary>
        private static bool TryGetOrCreateLogoDefinition(
            Database db,
            Transaction tr,
            string logoPath,
            byte[] logoBytes,
            out ObjectId defId,
            out RasterImageDef def)
        {
            defId = ObjectId.Null; def = null;
            if (db == null || tr == null || string.IsNullOrWhiteSpace(logoPath)) return false;
            try
            {
                string byteHash = "LOGO";
                if (logoBytes != null && logoBytes.Length > 0)
                {
                    int h = 17;
                    // The hash samples about 64 bytes spread evenly through the image. For
                    // example, 10000 bytes give a step of 156 and sample indices 0, 156, 312 and
                    // so on.
                    int step = Math.Max(1, logoBytes.Length / 64);
                    for (int i = 0; i < logoBytes.Length; i += step) h = unchecked(h * 31 + logoBytes[i]);
                    byteHash = Math.Abs(h).ToString("X8", CultureInfo.InvariantCulture);
                }
                string key = "PELNEVIO_TUNEL_ANTET_" + byteHash;
                ObjectId dictId = RasterImageDef.GetImageDictionary(db);
                if (dictId.IsNull) dictId = RasterImageDef.CreateImageDictionary(db);
                var dict = tr.GetObject(dictId, OpenMode.ForWrite) as DBDictionary;
                if (dict == null) return false;
                if (dict.Contains(key))
                {
                    defId = dict.GetAt(key);
                    def = tr.GetObject(defId, OpenMode.ForWrite, false) as RasterImageDef;
                    if (def == null) return false;
                    if (!string.Equals(def.SourceFileName, logoPath, StringComparison.OrdinalIgnoreCase)) def.SourceFileName = logoPath;
                    try { def.Load(); }
                    catch { }
                    return true;
                }
                def = new RasterImageDef();
                def.SourceFileName = logoPath;
                def.Load();
                defId = dict.SetAt(key, def);
                tr.AddNewlyCreatedDBObject(def, true);
                return true;
            }
            catch { defId = ObjectId.Null; def = null; return false; }
        }

        /// <summary>
        /// Same read path as LoadLatest but for a named run. It returns null for a blank id, a
        /// missing registry or run, or an unreadable payload.
        /// </summary>
        internal static StoredRun LoadRun(Database db, string runId)
        {
            if (db == null || string.IsNullOrWhiteSpace(runId)) return null;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                DBDictionary root = GetRootDictionary(tr, db, false);
                if (root == null || !root.Contains(runId)) return null;
                var xr = tr.GetObject(root.GetAt(runId), OpenMode.ForRead) as Xrecord;
                StoredRun run = DeserializeRun(ReadEncodedPayload(xr));
                tr.Commit();
                return run;
            }
        }

        /// <summary>
        /// Locks the document and lays out the run that LATEST names. It returns an empty result
        /// when no latest run exists.
        /// </summary>
        internal static LayoutResult ApplyGridLayoutLatest(Document doc, int requestedColumns, int requestedRows, double gap, Editor ed)
        {
            if (doc == null || doc.Database == null) return new LayoutResult();
            StoredRun run = LoadLatest(doc.Database);
            if (run == null) return new LayoutResult();
            return ApplyGridLayoutCore(doc, run.RunId, requestedColumns, requestedRows, gap, ed, true);
        }

        /// <summary>
        /// Locks the document and lays out the named run.
        /// </summary>
        internal static LayoutResult ApplyGridLayout(Document doc, string runId, int requestedColumns, int requestedRows, double gap, Editor ed)
        {
            return ApplyGridLayoutCore(doc, runId, requestedColumns, requestedRows, gap, ed, true);
        }

        internal static LayoutResult ApplyGridLayoutWithinCurrentLock(Document doc, string runId, int requestedColumns, int requestedRows, double gap, Editor ed)
        {
            // Doküman kilidini zaten tutan akışlar için; kilit yeniden alınmaz.
            return ApplyGridLayoutCore(doc, runId, requestedColumns, requestedRows, gap, ed, false);
        }

        /// <summary>
        /// Moves every section of a run into a row-major grid of equal cells, sized to the largest
        /// section, and anchored at the first section's top-left corner. Columns are clamped to
        /// between 1 and the section count. Rows are at least the number needed, but only the
        /// column count affects placement. For example, 7 sections with 3 columns need 3 rows, and
        /// requesting 2 rows still yields 3.
        /// </summary>
        private static LayoutResult ApplyGridLayoutCore(Document doc, string runId, int requestedColumns, int requestedRows, double gap, Editor ed, bool acquireDocumentLock)
        {
            LayoutResult result = new LayoutResult();
            if (doc == null || doc.Database == null || string.IsNullOrWhiteSpace(runId)) return result;
            Database db = doc.Database;
            StoredRun run = LoadRun(db, runId);
            if (run == null || run.Sections.Count == 0) return result;
            List<StoredSection> sections = run.Sections.OrderBy(x => x.Index).ToList();
            int n = sections.Count;
            int columns = Math.Max(1, Math.Min(Math.Max(1, requestedColumns), n));
            int neededRows = (int)Math.Ceiling(n / (double)columns);
            int rows = requestedRows > 0 ? Math.Max(requestedRows, neededRows) : neededRows;
            gap = Math.Max(0.0, gap);
            result.SectionCount = n;
            result.Columns = columns;
            result.Rows = rows;

            DocumentLock lockObj = null;
            try
            {
                // The lock is taken only when the caller does not already hold one. The finally
                // block releases it even if the transaction throws.
                if (acquireDocumentLock) lockObj = doc.LockDocument();

                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    List<Extents3d> ext = new List<Extents3d>();
                    // All extents are measured before anything moves, so each displacement is
                    // computed from the section's position at the start of the call.
                    foreach (var s in sections) ext.Add(GetLiveSectionExtents(db, tr, s));

                    // Width and height are floored at 0.001 so empty sections still have a
                    // positive cell size. Every cell steps by the largest width or height plus the
                    // gap.
                    double maxWidth = ext.Max(x => Math.Max(0.001, x.MaxPoint.X - x.MinPoint.X));
                    double maxHeight = ext.Max(x => Math.Max(0.001, x.MaxPoint.Y - x.MinPoint.Y));
                    double stepX = maxWidth + gap;
                    double stepY = maxHeight + gap;
                    double startX = ext[0].MinPoint.X;
                    double startTop = ext[0].MaxPoint.Y;

                    HashSet<string> moved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    for (int k = 0; k < sections.Count; k++)
                    {
                        StoredSection s = sections[k];
                        Extents3d currentExt = ext[k];
                        // Sections fill rows left to right. For example, k = 4 with 3 columns
                        // lands at column 1, row 1: one step right and one step down from the
                        // first section.
                        int col = k % columns;
                        int row = k / columns;
                        double desiredMinX = startX + col * stepX;
                        double desiredTop = startTop - row * stepY;
                        double dx = desiredMinX - currentExt.MinPoint.X;
                        double dy = desiredTop - currentExt.MaxPoint.Y;
                        Matrix3d trns = Matrix3d.Displacement(new Vector3d(dx, dy, 0.0));

                        foreach (var ent in s.Entities)
                        {
                            if (ent == null || string.IsNullOrWhiteSpace(ent.Handle)) continue;
                            // The moved set spans all sections, so an entity listed in two
                            // sections moves only with the first section and is never displaced
                            // twice.
                            if (!moved.Add(ent.Handle)) continue;
                            ObjectId id = ResolveHandle(db, ent.Handle);
                            if (id.IsNull || !id.IsValid || id.IsErased) continue;
                            try
                            {
                                Entity obj = tr.GetObject(id, OpenMode.ForWrite, false) as Entity;
                                if (obj == null || obj.IsErased) continue;
                                obj.TransformBy(trns);
                                result.MovedEntityCount++;
                            }
                            catch { }
                        }

                        // Çerçeveler entity listesinde taşınmadıysa ayrıca taşınır.
                        string[] frames = new string[] { s.PrimaryFrameHandle, s.SecondaryFrameHandle };
                        foreach (string fh in frames)
                        {
                            if (string.IsNullOrWhiteSpace(fh) || !moved.Add(fh)) continue;
                            ObjectId idF = ResolveHandle(db, fh);
                            if (idF.IsNull || !idF.IsValid || idF.IsErased) continue;
                            try
                            {
                                Entity obj = tr.GetObject(idF, OpenMode.ForWrite, false) as Entity;
                                if (obj == null || obj.IsErased) continue;
                                obj.TransformBy(trns);
                                result.MovedEntityCount++;
                            }
                            catch { }
                        }

                        // Kaydedilmiş sınırları güncelle.
                        s.MinX = currentExt.MinPoint.X + dx;
                        s.MinY = currentExt.MinPoint.Y + dy;
                        s.MaxX = currentExt.MaxPoint.X + dx;
                        s.MaxY = currentExt.MaxPoint.Y + dy;
                    }

                    // The clamped layout values are stored with the run and persisted together
                    // with the updated bounds.
                    run.LayoutColumns = columns;
                    run.LayoutRows = rows;
                    run.LayoutGap = gap;
                    RewriteRun(tr, db, run);
                    tr.Commit();
                }
            }
            finally
            {
                if (lockObj != null) lockObj.Dispose();
            }

            try { if (ed != null) ed.WriteMessage("\nTünel kesit yerleşimi: " + n + " kesit, " + columns + " sütun x " + rows + " satır; " + result.MovedEntityCount + " obje yeni karelaja taşındı.\n"); }
            catch { }
            return result;
        }

        /// <summary>
        /// Returns the union of the live extents of the section's stored entities, skipping
        /// duplicates and anything erased or unreadable. When none can be measured, it falls back
        /// to the stored bounds at Z 0.
        /// </summary>
        private static Extents3d GetLiveSectionExtents(Database db, Transaction tr, StoredSection section)
        {
            bool has = false;
            Extents3d ext = new Extents3d();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var saved in section.Entities)
            {
                if (saved == null || string.IsNullOrWhiteSpace(saved.Handle) || !seen.Add(saved.Handle)) continue;
                ObjectId id = ResolveHandle(db, saved.Handle);
                if (id.IsNull || !id.IsValid || id.IsErased) continue;
                try
                {
                    Entity obj = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
                    if (obj == null || obj.IsErased) continue;
                    Extents3d oe = obj.GeometricExtents;
                    if (!has) { ext = oe; has = true; }
                    else ext.AddExtents(oe);
                }
                catch { }
            }
            if (has) return ext;
            return new Extents3d(new Point3d(section.MinX, section.MinY, 0), new Point3d(section.MaxX, section.MaxY, 0));
        }

        /// <summary>
        /// Replaces the whole payload of a run's Xrecord, creating the registry and the record if
        /// needed. A blank run id does nothing. It leaves LATEST unchanged and needs a transaction
        /// that is allowed to write.
        /// </summary>
        internal static void RewriteRun(Transaction tr, Database db, StoredRun run)
        {
            if (tr == null || db == null || run == null || string.IsNullOrWhiteSpace(run.RunId)) return;

            DBDictionary root = GetRootDictionary(tr, db, true);
            Xrecord xr;
            if (root.Contains(run.RunId))
                xr = (Xrecord)tr.GetObject(root.GetAt(run.RunId), OpenMode.ForWrite);
            else
            {
                xr = new Xrecord();
                root.SetAt(run.RunId, xr);
                tr.AddNewlyCreatedDBObject(xr, true);
            }
            xr.Data = BuildEncodedBuffer(SerializeRun(run));
        }

        /// <summary>
        /// Formats a chainage as kilometres, a plus sign, and metres padded to three digits with up
        /// to three decimals. For example, 12345.678 gives "12+345.678", 1000 gives "1+000", and
        /// -250.5 gives "-0+250.5".
        /// </summary>
        private static string FormatStation(double station)
        {
            double abs = Math.Abs(station);
            int km = (int)Math.Floor(abs / 1000.0);
            double rem = abs - km * 1000.0;
            string neg = station < 0 ? "-" : string.Empty;
            return neg + km.ToString(CultureInfo.InvariantCulture) + "+" + rem.ToString("000.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Converts one entity into preview geometry. Texts become preview texts with extents,
        /// while block references and regions are exploded and recursed into, up to depth 6.
        /// Polylines, lines and other curves are sampled into paths. Polyline and Line are tested
        /// before Curve so they get their own handling. Entity types not handled here add nothing.
        /// </summary>
        private static void AddEntityToPreview(Entity ent, SectionPreviewData preview, string role, int depth)
        {
            if (ent == null || preview == null || depth > 6) return;

            DBText t = ent as DBText;
            if (t != null)
            {
                AddTextPreview(preview, t.TextString, t.Position, t.Height, t.Rotation, ResolvePreviewArgb(ent, role), role, TryGetExtents(ent));
                return;
            }
            MText mt = ent as MText;
            if (mt != null)
            {
                AddTextPreview(preview, CleanMText(mt.Contents), mt.Location, mt.TextHeight, mt.Rotation, ResolvePreviewArgb(ent, role), role, TryGetExtents(ent));
                return;
            }
            BlockReference blk = ent as BlockReference;
            if (blk != null)
            {
                DBObjectCollection c = new DBObjectCollection();
                try
                {
                    // Exploded objects are new objects that are not in the database. The finally
                    // block disposes them after they have been converted.
                    blk.Explode(c);
                    foreach (DBObject o in c)
                    {
                        Entity oe = o as Entity;
                        // Block contents get the TypeSectionBlock role, while region pieces keep
                        // the caller's role.
                        if (oe != null) AddEntityToPreview(oe, preview, "TypeSectionBlock", depth + 1);
                    }
                }
                catch { }
                finally { foreach (DBObject o in c) { try { o.Dispose(); } catch { } } }
                return;
            }
            Region rg = ent as Region;
            if (rg != null)
            {
                DBObjectCollection c = new DBObjectCollection();
                try
                {
                    rg.Explode(c);
                    foreach (DBObject o in c)
                    {
                        Entity oe = o as Entity;
                        if (oe != null) AddEntityToPreview(oe, preview, role, depth + 1);
                    }
                }
                catch { }
                finally { foreach (DBObject o in c) { try { o.Dispose(); } catch { } } }
                return;
            }
            Polyline pl = ent as Polyline;
            if (pl != null)
            {
                var path = NewPreviewPath(ent, role);
                try { SampleCurve(pl, path.Points); path.Closed = pl.Closed; } catch { }
                if (path.Points.Count >= 2) preview.DrawingPaths.Add(path);
                return;
            }
            Line ln = ent as Line;
            if (ln != null)
            {
                var path = NewPreviewPath(ent, role);
                path.Points.Add(new SectionPreviewPoint(ln.StartPoint.X, ln.StartPoint.Y));
                path.Points.Add(new SectionPreviewPoint(ln.EndPoint.X, ln.EndPoint.Y));
                preview.DrawingPaths.Add(path);
                return;
            }
            Curve cr = ent as Curve;
            if (cr != null)
            {
                var path = NewPreviewPath(ent, role);
                SampleCurve(cr, path.Points);
                if (cr is Circle) path.Closed = true;
                if (path.Points.Count >= 2) preview.DrawingPaths.Add(path);
            }
        }

        /// <summary>
        /// Frames are drawn with width 1.8 and everything else with 1.2. Colour and lineweight come
        /// from the entity, falling back to the role.
        /// </summary>
        private static SectionPreviewPath NewPreviewPath(Entity ent, string role)
        {
            var p = new SectionPreviewPath();
            p.Argb = ResolvePreviewArgb(ent, role);
            p.Role = role ?? string.Empty;
            p.LineWeightMm = ResolveLineWeightMm(ent, role);
            p.Width = string.Equals(role, "FramePrimary", StringComparison.OrdinalIgnoreCase) || string.Equals(role, "FrameSecondary", StringComparison.OrdinalIgnoreCase)
                ? 1.8f
                : 1.2f;
            return p;
        }

        /// <summary>
        /// Samples at evenly spaced parameters: 48 steps, or 72 for arcs, circles and ellipses,
        /// which gives 49 or 73 candidate points. Points within 1e-6 of the previous point are
        /// skipped. A zero parameter range uses one step. Non-finite parameters or any failure fall
        /// back to adding the start and end points.
        /// </summary>
        private static void SampleCurve(Curve curve, List<SectionPreviewPoint> points)
        {
            if (curve == null || points == null) return;
            try
            {
                double a = curve.StartParam;
                double b = curve.EndParam;
                if (double.IsNaN(a) || double.IsNaN(b) || double.IsInfinity(a) || double.IsInfinity(b)) throw new InvalidOperationException();
                int steps = 48;
                if (curve is Arc || curve is Circle || curve is Ellipse) steps = 72;
                if (Math.Abs(b - a) < 1e-7) steps = 1;
                for (int i = 0; i <= steps; i++)
                {
                    double p = a + (b - a) * i / Math.Max(1, steps);
                    Point3d pt = curve.GetPointAtParameter(p);
                    if (points.Count == 0 || Math.Abs(points[points.Count - 1].X - pt.X) > 1e-6 || Math.Abs(points[points.Count - 1].Y - pt.Y) > 1e-6)
                        points.Add(new SectionPreviewPoint(pt.X, pt.Y));
                }
            }
            catch
            {
                try
                {
                    Point3d s = curve.StartPoint;
                    Point3d e = curve.EndPoint;
                    points.Add(new SectionPreviewPoint(s.X, s.Y));
                    points.Add(new SectionPreviewPoint(e.X, e.Y));
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns null when the entity has no computable extents. Preview texts then carry no box.
        /// </summary>
        private static Extents3d? TryGetExtents(Entity ent)
        {
            if (ent == null) return null;
            try { return ent.GeometricExtents; }
            catch { return null; }
        }

        /// <summary>
        /// Blank text is not added. A height at or below 1e-6 is replaced by 0.15 so the text still
        /// draws at a visible size.
        /// </summary>
        private static void AddTextPreview(SectionPreviewData preview, string text, Point3d position, double height, double rotation, int argb, string role, Extents3d? extents)
        {
            if (preview == null || string.IsNullOrWhiteSpace(text)) return;
            SectionPreviewText drawText = new SectionPreviewText
            {
                Text = text,
                X = position.X,
                Y = position.Y,
                Height = height > 0.000001 ? height : 0.15,
                Rotation = rotation,
                Argb = argb,
                Role = role ?? string.Empty
            };
            if (extents.HasValue)
            {
                Extents3d e = extents.Value;
                drawText.HasExtents = true;
                drawText.MinX = e.MinPoint.X;
                drawText.MinY = e.MinPoint.Y;
                drawText.MaxX = e.MaxPoint.X;
                drawText.MaxY = e.MaxPoint.Y;
            }
            preview.DrawingTexts.Add(drawText);
        }

        /// <summary>
        /// Turns paragraph codes into spaces and removes braces, then deletes up to 20 format
        /// codes, each running from a backslash to the next semicolon. For example,
        /// "{\fArial|b0;ABC}\PDEF" becomes "ABC DEF". The loop stops at a backslash that has no
        /// semicolon after it, or at a trailing backslash.
        /// </summary>
        private static string CleanMText(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            string s = text.Replace("\\P", " ").Replace("{", string.Empty).Replace("}", string.Empty);
            int guard = 0;
            while (guard++ < 20)
            {
                int p = s.IndexOf('\\');
                if (p < 0 || p >= s.Length - 1) break;
                int q = s.IndexOf(';', p);
                if (q < 0) break;
                s = s.Remove(p, q - p + 1);
            }
            return s;
        }

        /// <summary>
        /// A ByColor true colour is returned with full alpha. Otherwise colour indexes 1 to 9 map
        /// to lighter preview colours. Anything else, such as ByLayer, uses the role's fallback
        /// colour, or light grey when the role is unknown.
        /// </summary>
        private static int ResolvePreviewArgb(Entity ent, string role)
        {
            try
            {
                AcColors.Color col = ent == null ? null : ent.Color;
                if (col != null && col.ColorMethod == AcColors.ColorMethod.ByColor)
                {
                    Color c = col.ColorValue;
                    Color alpha = Color.FromArgb(255, c.R, c.G, c.B);
                    return alpha.ToArgb();
                }
            }
            catch { }

            try
            {
                int idx = ent.ColorIndex;
                switch (idx)
                {
                    case 1: return Color.FromArgb(255, 64, 64).ToArgb();
                    case 2: return Color.FromArgb(255, 255, 64).ToArgb();
                    case 3: return Color.FromArgb(64, 255, 64).ToArgb();
                    case 4: return Color.FromArgb(64, 255, 255).ToArgb();
                    case 5: return Color.FromArgb(96, 144, 255).ToArgb();
                    case 6: return Color.FromArgb(255, 64, 255).ToArgb();
                    case 7: return Color.FromArgb(242, 242, 242).ToArgb();
                    case 8: return Color.FromArgb(176, 176, 176).ToArgb();
                    case 9: return Color.FromArgb(208, 208, 208).ToArgb();
                }
            }
            catch { }

            string r = (role ?? string.Empty).ToUpperInvariant();
            if (r == "FRAMEPRIMARY" || r == "FRAMESECONDARY") return Color.FromArgb(64, 255, 255).ToArgb();
            if (r == "TEXTORANNOTATION") return Color.FromArgb(242, 242, 242).ToArgb();
            if (r == "TYPESECTIONBLOCK") return Color.FromArgb(242, 242, 242).ToArgb();
            if (r == "OUTSIDEAREA") return Color.Red.ToArgb();
            if (r == "INSIDEAREA") return Color.Lime.ToArgb();
            if (r == "REGION") return Color.FromArgb(255, 64, 255).ToArgb();
            if (r == "POLYLINEORGRID") return Color.FromArgb(141, 150, 158).ToArgb();
            return Color.FromArgb(216, 216, 216).ToArgb();
        }

        /// <summary>
        /// LineWeight enum values are hundredths of a millimetre, so 35 becomes 0.35 mm. ByLayer,
        /// ByBlock and default weights are negative and fall through to the role default.
        /// </summary>
        private static float ResolveLineWeightMm(Entity ent, string role)
        {
            try
            {
                int lw = (int)ent.LineWeight;
                if (lw > 0 && lw <= 211) return lw / 100f;
            }
            catch { }

            string r = (role ?? string.Empty).ToUpperInvariant();
            if (r == "FRAMEPRIMARY" || r == "FRAMESECONDARY") return 0.25f;
            if (r == "POLYLINEORGRID") return 0.13f;
            if (r == "REGION" || r == "OUTSIDEAREA" || r == "INSIDEAREA") return 0.18f;
            return 0.18f;
        }

        /// <summary>
        /// Returns the plain text of a DBText, or the cleaned contents of an MText. Any other type,
        /// or a read failure, gives an empty string.
        /// </summary>
        private static string GetEntityTextValue(Entity ent)
        {
            if (ent == null) return string.Empty;
            try
            {
                DBText t = ent as DBText;
                if (t != null) return t.TextString ?? string.Empty;
                MText mt = ent as MText;
                if (mt != null) return CleanMText(mt.Contents);
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// Spaces are removed and commas turned into dots before an invariant float parse. "1
        /// 250,5" therefore passes, while "12.5 m" becomes "12.5m" and fails.
        /// </summary>
        private static bool LooksLikeGridValueText(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            string v = text.Trim().Replace(" ", string.Empty).Replace(',', '.');
            double tmp;
            return double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out tmp);
        }

        /// <summary>
        /// Snapshots every entity of the given space. An entity whose extents throw is skipped
        /// silently, so it can never be assigned to a section. The DXF name comes from the runtime
        /// class when available, otherwise from the .NET type name.
        /// </summary>
        private static List<EntityInfo> ReadEntityExtents(BlockTableRecord currentSpace, Transaction tr)
        {
            var list = new List<EntityInfo>();
            foreach (ObjectId id in currentSpace)
            {
                try
                {
                    Entity ent = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
                    if (ent == null || ent.IsErased) continue;
                    Extents3d ext = ent.GeometricExtents;
                    list.Add(new EntityInfo
                    {
                        Id = id,
                        Extents = ext,
                        Center = CenterOf(ext),
                        DxfName = id.ObjectClass != null ? id.ObjectClass.DxfName : ent.GetType().Name,
                        Layer = ent.Layer,
                        ColorIndex = ent.ColorIndex,
                        Argb = ResolvePreviewArgb(ent, string.Empty),
                        TextValue = GetEntityTextValue(ent)
                    });
                }
                catch { }
            }
            return list;
        }

        /// <summary>
        /// Returns false for a null, invalid or erased id, a non-entity, or extents that cannot be
        /// computed. Capture uses this to reject frames.
        /// </summary>
        private static bool TryGetEntityExtents(Transaction tr, ObjectId id, out Extents3d ext)
        {
            ext = new Extents3d();
            if (id.IsNull || !id.IsValid || id.IsErased) return false;
            try
            {
                Entity ent = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
                if (ent == null) return false;
                ext = ent.GeometricExtents;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Pads all three axes by the same amount. A negative amount shrinks the box.
        /// </summary>
        private static Extents3d Expand(Extents3d ext, double m)
        {
            return new Extents3d(
                new Point3d(ext.MinPoint.X - m, ext.MinPoint.Y - m, ext.MinPoint.Z - m),
                new Point3d(ext.MaxPoint.X + m, ext.MaxPoint.Y + m, ext.MaxPoint.Z + m));
        }

        private static Point3d CenterOf(Extents3d ext)
        {
            return new Point3d((ext.MinPoint.X + ext.MaxPoint.X) * 0.5, (ext.MinPoint.Y + ext.MaxPoint.Y) * 0.5, (ext.MinPoint.Z + ext.MaxPoint.Z) * 0.5);
        }

        /// <summary>
        /// Inclusive XY test; Z is ignored, so boxes on different elevations still match.
        /// </summary>
        private static bool Contains2d(Extents3d ext, Point3d p)
        {
            return p.X >= ext.MinPoint.X && p.X <= ext.MaxPoint.X && p.Y >= ext.MinPoint.Y && p.Y <= ext.MaxPoint.Y;
        }

        /// <summary>
        /// Frames are identified by id first, then the user-selected area regions, then the DXF
        /// name. Text-like entities become info text inside the secondary frame, difference text
        /// when red or green, grid text when numeric, and otherwise TextOrAnnotation. Any DXF name
        /// containing POLYLINE matches, and colour index 6 marks it as the actual section polyline.
        /// </summary>
        private static string ClassifyRole(EntityInfo info, SectionBox box, HashSet<ObjectId> outsideAreaIds, HashSet<ObjectId> insideAreaIds)
        {
            if (info.Id == box.Frame1) return "FramePrimary";
            if (!box.Frame2.IsNull && info.Id == box.Frame2) return "FrameSecondary";
            if (outsideAreaIds != null && outsideAreaIds.Contains(info.Id)) return "OutsideArea";
            if (insideAreaIds != null && insideAreaIds.Contains(info.Id)) return "InsideArea";

            string dxf = (info.DxfName ?? string.Empty).ToUpperInvariant();
            if (dxf == "TEXT" || dxf == "MTEXT" || dxf == "MULTILEADER" || dxf == "DIMENSION")
            {
                if (box.HasFrame2Extents && Contains2d(box.Frame2Extents, info.Center))
                    return "InfoTextRight";
                if (info.ColorIndex == 1 || info.ColorIndex == 3 || ColorsNear(info.Argb, Color.Red.ToArgb()) || ColorsNear(info.Argb, Color.Lime.ToArgb()))
                    return "DifferenceText";
                if (LooksLikeGridValueText(info.TextValue))
                    return "GridValueText";
                return "TextOrAnnotation";
            }
            if (dxf == "INSERT") return "TypeSectionBlock";
            if (dxf == "REGION") return "Region";
            if (dxf.Contains("POLYLINE") && info.ColorIndex == 6) return "ActualSectionPolyline";
            if (dxf.Contains("POLYLINE")) return "PolylineOrGrid";
            if (dxf == "LINE" || dxf == "ARC" || dxf == "CIRCLE" || dxf == "SPLINE") return "Geometry";
            if (dxf == "HATCH") return "Hatch";
            if (dxf == "ACAD_TABLE") return "Table";
            return "Other";
        }

        /// <summary>
        /// Adds a stored entity unless its handle is already listed, comparing without regard to
        /// case. If the object cannot be opened, the handle and role are still recorded, without
        /// DXF or layer names.
        /// </summary>
        private static void EnsureEntity(StoredSection section, ObjectId id, string role, Transaction tr)
        {
            if (id.IsNull) return;
            string h = HandleOf(id);
            if (section.Entities.Any(x => string.Equals(x.Handle, h, StringComparison.OrdinalIgnoreCase))) return;
            try
            {
                Entity ent = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
                section.Entities.Add(new StoredEntity
                {
                    Handle = h,
                    DxfName = id.ObjectClass != null ? id.ObjectClass.DxfName : string.Empty,
                    Layer = ent != null ? ent.Layer : string.Empty,
                    Role = role
                });
            }
            catch { section.Entities.Add(new StoredEntity { Handle = h, Role = role }); }
        }

        /// <summary>
        /// Uppercase hex without leading zeros, for example 6719 becomes "1A3F", which
        /// ResolveHandle parses back. A failure returns an empty string.
        /// </summary>
        private static string HandleOf(ObjectId id)
        {
            try { return id.Handle.Value.ToString("X", CultureInfo.InvariantCulture); }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Always creates a new Xrecord under the run id. Capture generates a fresh id for every
        /// run, so each call adds a record.
        /// </summary>
        private static void WriteRun(Transaction rootTransaction, Database db, StoredRun run)
        {
            DBDictionary root = GetRootDictionary(rootTransaction, db, true);
            string payload = SerializeRun(run);
            Xrecord xr = new Xrecord();
            root.SetAt(run.RunId, xr);
            rootTransaction.AddNewlyCreatedDBObject(xr, true);
            xr.Data = BuildEncodedBuffer(payload);
        }

        /// <summary>
        /// LATEST holds a single type-1 string, which ReadPlainText returns as the first type-1
        /// value. The record is reused when it exists.
        /// </summary>
        private static void WriteLatest(Transaction rootTransaction, Database db, string runId)
        {
            DBDictionary root = GetRootDictionary(rootTransaction, db, true);
            Xrecord xr;
            if (root.Contains(LatestKey))
                xr = (Xrecord)rootTransaction.GetObject(root.GetAt(LatestKey), OpenMode.ForWrite);
            else
            {
                xr = new Xrecord();
                root.SetAt(LatestKey, xr);
                rootTransaction.AddNewlyCreatedDBObject(xr, true);
            }
            xr.Data = new ResultBuffer(new TypedValue(1, runId ?? string.Empty));
        }

        /// <summary>
        /// With create false, the method opens for read and returns null when the registry is
        /// missing. With create true, it opens the named objects dictionary for write and adds the
        /// registry when needed.
        /// </summary>
        private static DBDictionary GetRootDictionary(Transaction tr, Database db, bool create)
        {
            DBDictionary nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, create ? OpenMode.ForWrite : OpenMode.ForRead);
            if (nod.Contains(RegistryKey)) return tr.GetObject(nod.GetAt(RegistryKey), create ? OpenMode.ForWrite : OpenMode.ForRead) as DBDictionary;
            if (!create) return null;
            DBDictionary root = new DBDictionary();
            nod.SetAt(RegistryKey, root);
            tr.AddNewlyCreatedDBObject(root, true);
            return root;
        }

        /// <summary>
        /// Encodes the payload as UTF-8 and then Base64, and emits the version marker followed by
        /// the chunks. An empty payload produces only the marker, which ReadEncodedPayload reads
        /// back as null.
        /// </summary>
        private static ResultBuffer BuildEncodedBuffer(string payload)
        {
            string b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload ?? string.Empty));
            var values = new List<TypedValue>();
            values.Add(new TypedValue(1, PayloadVersion));
            for (int i = 0; i < b64.Length; i += XrecordTextChunk)
            {
                int len = Math.Min(XrecordTextChunk, b64.Length - i);
                values.Add(new TypedValue(1, b64.Substring(i, len)));
            }
            return new ResultBuffer(values.ToArray());
        }

        /// <summary>
        /// Concatenates every type-1 value except the marker, in stored order, and decodes the
        /// result. Invalid Base64 returns null.
        /// </summary>
        private static string ReadEncodedPayload(Xrecord xr)
        {
            if (xr == null || xr.Data == null) return null;
            var values = xr.Data.AsArray();
            StringBuilder sb = new StringBuilder();
            foreach (var v in values)
            {
                if (v.TypeCode != 1 || v.Value == null) continue;
                string s = v.Value.ToString();
                if (s == PayloadVersion) continue;
                sb.Append(s);
            }
            if (sb.Length == 0) return null;
            try { return Encoding.UTF8.GetString(Convert.FromBase64String(sb.ToString())); }
            catch { return null; }
        }

        private static string ReadPlainText(Xrecord xr)
        {
            if (xr == null || xr.Data == null) return null;
            foreach (var v in xr.Data.AsArray()) if (v.TypeCode == 1 && v.Value != null) return v.Value.ToString();
            return null;
        }

        /// <summary>
        /// Free-text fields are Base64-encoded so that tabs or line breaks inside names cannot
        /// split a field or a line. Null encodes as an empty string.
        /// </summary>
        private static string B64(string s)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(s ?? string.Empty));
        }

        /// <summary>
        /// Inverse of B64. An empty or invalid input decodes to an empty string rather than
        /// throwing.
        /// </summary>
        private static string U64(string s)
        {
            try { return Encoding.UTF8.GetString(Convert.FromBase64String(s ?? string.Empty)); }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Writes one RUN line of 12 fields, then for each section a SEC line of 28 fields, its OBJ
        /// lines of 5 fields and ENDSEC, followed by ENDRUN. Doubles use the "R" format so they
        /// read back exactly. Handles are written raw because hex text contains no tabs.
        /// </summary>
        private static string SerializeRun(StoredRun run)
        {
            CultureInfo ci = CultureInfo.InvariantCulture;
            StringBuilder sb = new StringBuilder();
            sb.Append("RUN\t")
              .Append(run.RunId).Append('\t')
              .Append(run.CreatedUtc.Ticks.ToString(ci)).Append('\t')
              .Append(B64(run.AlignmentName)).Append('\t')
              .Append(B64(run.ProfileName)).Append('\t')
              .Append(run.LayoutColumns.ToString(ci)).Append('\t')
              .Append(run.LayoutRows.ToString(ci)).Append('\t')
              .Append(run.LayoutGap.ToString("R", ci)).Append('\t')
              .Append(run.ScaleBase.ToString("R", ci)).Append('\t')
              .Append(run.LogicalDifferenceHeight.ToString("R", ci)).Append('\t')
              .Append(run.LogicalInfoHeight.ToString("R", ci)).Append('\t')
              .Append(run.LogicalGridValueHeight.ToString("R", ci))
              .AppendLine();

            foreach (StoredSection s in run.Sections)
            {
                sb.Append("SEC\t")
                  .Append(s.Index.ToString(ci)).Append('\t')
                  .Append(s.Station.ToString("R", ci)).Append('\t')
                  .Append(B64(s.TypeName)).Append('\t')
                  .Append(s.PrimaryFrameHandle ?? string.Empty).Append('\t')
                  .Append(s.SecondaryFrameHandle ?? string.Empty).Append('\t')
                  .Append(s.MinX.ToString("R", ci)).Append('\t')
                  .Append(s.MinY.ToString("R", ci)).Append('\t')
                  .Append(s.MaxX.ToString("R", ci)).Append('\t')
                  .Append(s.MaxY.ToString("R", ci)).Append('\t')
                  .Append(s.AnnotationScale.ToString("R", ci)).Append('\t')
                  .Append(s.AntetInfoShiftY.ToString("R", ci)).Append('\t')
                  .Append(B64(s.AnalysisKind)).Append('\t')
                  .Append(s.AxisWorldX.ToString("R", ci)).Append('\t')
                  .Append(s.AxisWorldY.ToString("R", ci)).Append('\t')
                  .Append(s.AxisWorldZ.ToString("R", ci)).Append('\t')
                  .Append(s.CenterOffsetX.ToString("R", ci)).Append('\t')
                  .Append(s.CenterOffsetY.ToString("R", ci)).Append('\t')
                  .Append(s.CenterWorldX.ToString("R", ci)).Append('\t')
                  .Append(s.CenterWorldY.ToString("R", ci)).Append('\t')
                  .Append(s.CenterWorldZ.ToString("R", ci)).Append('\t')
                  .Append(s.FitRadius.ToString("R", ci)).Append('\t')
                  .Append(s.FitRms.ToString("R", ci)).Append('\t')
                  .Append(s.DMax.ToString("R", ci)).Append('\t')
                  .Append(s.DMin.ToString("R", ci)).Append('\t')
                  .Append(s.Ovalization.ToString("R", ci)).Append('\t')
                  .Append(s.OvalizationPercent.ToString("R", ci)).Append('\t')
                  .Append(s.ProjectDiameter.ToString("R", ci))
                  .AppendLine();
                foreach (StoredEntity e in s.Entities)
                {
                    sb.Append("OBJ\t")
                      .Append(e.Handle ?? string.Empty).Append('\t')
                      .Append(B64(e.DxfName)).Append('\t')
                      .Append(B64(e.Layer)).Append('\t')
                      .Append(B64(e.Role))
                      .AppendLine();
                }
                sb.AppendLine("ENDSEC");
            }
            sb.AppendLine("ENDRUN");
            return sb.ToString();
        }

        /// <summary>
        /// Parses the payload line by line. A RUN line creates the run with defaults, and optional
        /// trailing fields override them only when present and valid. SEC needs a preceding RUN and
        /// at least 10 fields. OBJ lines attach to the current section until ENDSEC clears it, and
        /// unknown lines are ignored.
        /// </summary>
        private static StoredRun DeserializeRun(string payload)
        {
            if (string.IsNullOrWhiteSpace(payload)) return null;
            CultureInfo ci = CultureInfo.InvariantCulture;
            StoredRun run = null;
            StoredSection sec = null;
            string[] lines = payload.Replace("\r", string.Empty).Split('\n');
            foreach (string raw in lines)
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                string[] f = raw.Split('\t');
                if (f[0] == "RUN" && f.Length >= 5)
                {
                    long ticks;
                    // An unparsable or zero tick count leaves CreatedUtc at DateTime.MinValue.
                    long.TryParse(f[2], NumberStyles.Integer, ci, out ticks);
                    run = new StoredRun { RunId = f[1], CreatedUtc = ticks > 0 ? new DateTime(ticks, DateTimeKind.Utc) : DateTime.MinValue, AlignmentName = U64(f[3]), ProfileName = U64(f[4]), LayoutColumns = 1, LayoutRows = 0, LayoutGap = 10.0, ScaleBase = 40.0, LogicalDifferenceHeight = 0.25, LogicalInfoHeight = 0.15, LogicalGridValueHeight = 0.25 };
                    if (f.Length >= 11)
                    {
                        int cols;
                        if (int.TryParse(f[5], NumberStyles.Integer, ci, out cols)) run.LayoutColumns = Math.Max(1, cols);
                        int rows;
                        if (int.TryParse(f[6], NumberStyles.Integer, ci, out rows)) run.LayoutRows = Math.Max(0, rows);
                        double gap;
                        if (double.TryParse(f[7], NumberStyles.Float, ci, out gap)) run.LayoutGap = Math.Max(0.0, gap);
                        double sb;
                        if (double.TryParse(f[8], NumberStyles.Float, ci, out sb) && sb > 0.0) run.ScaleBase = sb;
                        double dh;
                        if (double.TryParse(f[9], NumberStyles.Float, ci, out dh) && dh > 0.0) run.LogicalDifferenceHeight = dh;
                        double ih;
                        if (double.TryParse(f[10], NumberStyles.Float, ci, out ih) && ih > 0.0) run.LogicalInfoHeight = ih;
                        double gth;
                        if (f.Length >= 12 && double.TryParse(f[11], NumberStyles.Float, ci, out gth) && gth > 0.0) run.LogicalGridValueHeight = gth;
                    }
                }
                else if (f[0] == "SEC" && f.Length >= 10 && run != null)
                {
                    // Failed parses leave a value at 0.
                    int idx; int.TryParse(f[1], NumberStyles.Integer, ci, out idx);
                    double st; double.TryParse(f[2], NumberStyles.Float, ci, out st);
                    double minx; double.TryParse(f[6], NumberStyles.Float, ci, out minx);
                    double miny; double.TryParse(f[7], NumberStyles.Float, ci, out miny);
                    double maxx; double.TryParse(f[8], NumberStyles.Float, ci, out maxx);
                    double maxy; double.TryParse(f[9], NumberStyles.Float, ci, out maxy);
                    sec = new StoredSection
                    {
                        Index = idx,
                        Station = st,
                        TypeName = U64(f[3]),
                        PrimaryFrameHandle = f[4],
                        SecondaryFrameHandle = f[5],
                        MinX = minx,
                        MinY = miny,
                        MaxX = maxx,
                        MaxY = maxy,
                        AnnotationScale = 0.0,
                        AntetInfoShiftY = 0.0,
                        AnalysisKind = string.Empty,
                        AxisWorldX = double.NaN,
                        AxisWorldY = double.NaN,
                        AxisWorldZ = double.NaN,
                        CenterOffsetX = double.NaN,
                        CenterOffsetY = double.NaN,
                        CenterWorldX = double.NaN,
                        CenterWorldY = double.NaN,
                        CenterWorldZ = double.NaN,
                        FitRadius = double.NaN,
                        FitRms = double.NaN,
                        ProjectDiameter = double.NaN,
                        DMax = double.NaN,
                        DMin = double.NaN,
                        Ovalization = double.NaN,
                        OvalizationPercent = double.NaN
                    };
                    if (f.Length >= 11)
                    {
                        double antetScale;
                        // A non-positive scale leaves AnnotationScale at 0, so readers infer it
                        // from live heights.
                        if (double.TryParse(f[10], NumberStyles.Float, ci, out antetScale) && antetScale > 0.0)
                            sec.AnnotationScale = antetScale;
                    }
                    if (f.Length >= 12)
                    {
                        double antetShift;
                        // A negative stored shift is ignored, and the shift stays 0.
                        if (double.TryParse(f[11], NumberStyles.Float, ci, out antetShift) && antetShift >= 0.0)
                            sec.AntetInfoShiftY = antetShift;
                    }
                    // Analysis values are read only when all 27 fields are present. Project
                    // diameter, the 28th field, is optional even then, and any unparsable value
                    // stays NaN.
                    if (f.Length >= 27)
                    {
                        sec.AnalysisKind = U64(f[12]);
                        double n;
                        if (double.TryParse(f[13], NumberStyles.Float, ci, out n)) sec.AxisWorldX = n;
                        if (double.TryParse(f[14], NumberStyles.Float, ci, out n)) sec.AxisWorldY = n;
                        if (double.TryParse(f[15], NumberStyles.Float, ci, out n)) sec.AxisWorldZ = n;
                        if (double.TryParse(f[16], NumberStyles.Float, ci, out n)) sec.CenterOffsetX = n;
                        if (double.TryParse(f[17], NumberStyles.Float, ci, out n)) sec.CenterOffsetY = n;
                        if (double.TryParse(f[18], NumberStyles.Float, ci, out n)) sec.CenterWorldX = n;
                        if (double.TryParse(f[19], NumberStyles.Float, ci, out n)) sec.CenterWorldY = n;
                        if (double.TryParse(f[20], NumberStyles.Float, ci, out n)) sec.CenterWorldZ = n;
                        if (double.TryParse(f[21], NumberStyles.Float, ci, out n)) sec.FitRadius = n;
                        if (double.TryParse(f[22], NumberStyles.Float, ci, out n)) sec.FitRms = n;
                        if (double.TryParse(f[23], NumberStyles.Float, ci, out n)) sec.DMax = n;
                        if (double.TryParse(f[24], NumberStyles.Float, ci, out n)) sec.DMin = n;
                        if (double.TryParse(f[25], NumberStyles.Float, ci, out n)) sec.Ovalization = n;
                        if (double.TryParse(f[26], NumberStyles.Float, ci, out n)) sec.OvalizationPercent = n;
                        if (f.Length >= 28 && double.TryParse(f[27], NumberStyles.Float, ci, out n)) sec.ProjectDiameter = n;
                    }
                    run.Sections.Add(sec);
                }
                else if (f[0] == "OBJ" && f.Length >= 5 && sec != null)
                {
                    sec.Entities.Add(new StoredEntity { Handle = f[1], DxfName = U64(f[2]), Layer = U64(f[3]), Role = U64(f[4]) });
                }
                else if (f[0] == "ENDSEC") sec = null;
            }
            return run;
        }
    }
}
