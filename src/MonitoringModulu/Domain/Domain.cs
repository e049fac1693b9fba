/*
 * Defines the domain types of a monitoring module: plain data carriers for imports, matrix pages
 * and baseline (zero) previews, plus a few types with behaviour. A baseline preview holds one item
 * per series. Each item keeps its candidate measurements sorted by time and session. Every include
 * or exclude call on an item re-averages the included positions into a zero point, reclassifies
 * coverage, rebuilds the warning and clears any earlier single-session approval. The fingerprint
 * hashes the selection and aggregate ids without regard to their order, so it changes whenever any
 * of those ids changes. MatrixPage indexes its cells by series and session, so a lookup by series
 * id or by a unique target name returns either the stored cell or an empty one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace _valmeTia.MonitoringModulu.Domain
{
    /// <summary>
    /// The station and the session and series ids a baseline preview is built from; all three feed
    /// the fingerprint.
    /// </summary>
    internal sealed class BaselineSelection
    {
        internal string StationId { get; set; }
        internal IReadOnlyList<string> SessionIds { get; set; }
        internal IReadOnlyList<string> SeriesIds { get; set; }
    }

    /// <summary>
    /// One series' baseline candidate: its member measurements, which of them are included, and the
    /// zero, coverage and warning derived from the included ones.
    /// </summary>
    internal sealed class BaselinePreviewItem
    {
        private readonly List<BaselinePreviewMember> members;

        internal BaselinePreviewItem(
            string seriesId,
            string targetName,
            int targetVersion,
            int selectedSessionCount,
            IEnumerable<BaselinePreviewMember> sourceMembers)
        {
            SeriesId = seriesId;
            TargetName = targetName;
            TargetVersion = targetVersion;
            SelectedSessionCount = selectedSessionCount;
            // A null source becomes an empty list; sorting by measured time, then by session id
            // ignoring case, fixes the order that Members and AggregateIds expose.
            members = (sourceMembers ?? Enumerable.Empty<BaselinePreviewMember>())
                .OrderBy(item => item.MeasuredTime)
                .ThenBy(item => item.SessionId, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // An item with no members starts excluded; Recalculate would also force Include to
            // false in that case.
            Include = members.Count > 0;
            // Runs once here so that Zero, Coverage and Warning are valid before any caller reads
            // them.
            Recalculate();
        }

        internal string SeriesId { get; private set; }
        internal string TargetName { get; private set; }
        internal int TargetVersion { get; private set; }
        /// <summary>
        /// Per-axis mean of the included members' positions, or null when none are included.
        /// </summary>
        internal Coordinates Zero { get; private set; }
        /// <summary>
        /// Counts the members currently included, not every member the item holds.
        /// </summary>
        internal int AvailableSessionCount { get; private set; }
        /// <summary>
        /// Fixed at construction and used as the denominator for coverage and warning text; for
        /// example, 3 included of 4 selected gives Partial.
        /// </summary>
        internal int SelectedSessionCount { get; private set; }
        internal CoverageCode Coverage { get; private set; }
        internal IReadOnlyList<BaselinePreviewMember> Members { get { return members.AsReadOnly(); } }
        internal IReadOnlyList<string> AggregateIds
        {
            get
            {
                // Lists only included members, in member order, and builds a new array on each
                // read.
                return members.Where(item => item.Included).Select(item => item.AggregateId).ToArray();
            }
        }
        internal string Warning { get; private set; }

        /// <summary>
        /// Whether this series takes part in the baseline. Callers may set it freely, but
        /// Recalculate forces it to false when nothing is included, and re-including a member sets
        /// it back to true.
        /// </summary>
        internal bool Include { get; set; }
        /// <summary>
        /// Explicit approval for an item with Single coverage; every Recalculate resets it to
        /// false, so any membership change has to be approved again.
        /// </summary>
        internal bool SingleApproved { get; set; }

        internal void SetMemberIncluded(string aggregateId, bool included)
        {
            // SingleOrDefault throws if two members share the id ignoring case; an unknown id
            // raises ArgumentException rather than being ignored.
            BaselinePreviewMember member = members.SingleOrDefault(item => string.Equals(item.AggregateId, aggregateId, StringComparison.OrdinalIgnoreCase));
            if (member == null)
                throw new ArgumentException("Sıfır adayı ölçümü bulunamadı: " + aggregateId);
            member.Included = included;
            // Including a member re-enables the whole series, so an item that was excluded after
            // dropping to zero members comes back.
            if (included)
                Include = true;
            Recalculate();
        }

        internal void SetSessionIncluded(string sessionId, bool included)
        {
            // Unlike SetMemberIncluded, a session with no member in this series is silently
            // ignored; two members with the same session id still make SingleOrDefault throw.
            BaselinePreviewMember member = members.SingleOrDefault(item => string.Equals(item.SessionId, sessionId, StringComparison.OrdinalIgnoreCase));
            if (member == null)
                return;
            member.Included = included;
            if (included)
                Include = true;
            Recalculate();
        }

        /// <summary>
        /// Re-includes every member and restores Include to its construction value; Recalculate
        /// then clears SingleApproved.
        /// </summary>
        internal void RestoreMembers()
        {
            foreach (BaselinePreviewMember member in members)
                member.Included = true;
            Include = members.Count > 0;
            Recalculate();
        }

        /// <summary>
        /// Derives all computed state from the included members. Every membership change calls it,
        /// so Zero, AvailableSessionCount, Coverage and Warning always match the current inclusion
        /// flags.
        /// </summary>
        private void Recalculate()
        {
            BaselinePreviewMember[] available = members.Where(item => item.Included).ToArray();
            AvailableSessionCount = available.Length;
            // Averages each axis on its own: members at X 10.000 and 10.004 give a zero X of
            // 10.002.
            Zero = available.Length == 0
                ? null
                : new Coordinates(
                    available.Average(item => item.Position.X),
                    available.Average(item => item.Position.Y),
                    available.Average(item => item.Position.Z));
            Coverage = CoverageFor(available.Length, SelectedSessionCount);
            Warning = WarningFor(Coverage, available.Length, SelectedSessionCount);
            // Having zero members forces exclusion, but the reverse is not done: a caller-set
            // Include of false survives recalculation while members remain included.
            if (available.Length == 0)
                Include = false;
            SingleApproved = false;
        }

        /// <summary>
        /// The checks run in a fixed order, so a single included member is Single even when only
        /// one session was selected; 1 of 1 never counts as Complete.
        /// </summary>
        private static CoverageCode CoverageFor(int available, int selected)
        {
            if (available == 0) return CoverageCode.Unavailable;
            if (available == 1) return CoverageCode.Single;
            if (available == selected) return CoverageCode.Complete;
            return CoverageCode.Partial;
        }

        /// <summary>
        /// Complete gives an empty string; the other codes give user text containing the included
        /// and selected counts, for example "2/3" for Partial with 2 of 3.
        /// </summary>
        private static string WarningFor(CoverageCode coverage, int available, int selected)
        {
            if (coverage == CoverageCode.Complete)
                return string.Empty;
            if (coverage == CoverageCode.Partial)
                return available + "/" + selected + " oturum kullanılacak; eksikler/dışlananlar ortalamaya katılmayacak.";
            if (coverage == CoverageCode.Single)
                return "1/" + selected + " oturum kullanılacak; kayıt için açık onay gerekli.";
            return "0/" + selected + " oturum; bu hedef için sıfır üretilemez.";
        }
    }

    internal sealed class BaselinePreviewMember
    {
        internal string AggregateId { get; set; }
        internal string SessionId { get; set; }
        internal DateTimeOffset MeasuredTime { get; set; }
        internal Coordinates Position { get; set; }
        internal bool Included { get; set; }

        /// <summary>
        /// Returns the member's offset from the zero multiplied by 1000, so an X difference of
        /// 0.003 becomes 3.0. Returns null when the member is excluded or either position is
        /// missing.
        /// </summary>
        internal Coordinates DifferenceFrom(Coordinates zero)
        {
            if (!Included || zero == null || Position == null)
                return null;
            return new Coordinates(
                (Position.X - zero.X) * 1000.0,
                (Position.Y - zero.Y) * 1000.0,
                (Position.Z - zero.Z) * 1000.0);
        }
    }

    /// <summary>
    /// A prepared baseline: the selection, its sessions, one item per series, and the fingerprint
    /// taken when the preview was built.
    /// </summary>
    internal sealed class BaselinePreview
    {
        /// <summary>
        /// Fallback effective time, returned only when no included member of an included item
        /// remains.
        /// </summary>
        private readonly DateTimeOffset sourceEffectiveTime;

        internal BaselinePreview(
            BaselineSelection selection,
            IReadOnlyList<BaselineSessionSource> sessions,
            IReadOnlyList<BaselinePreviewItem> items,
            DateTimeOffset effectiveTime,
            string fingerprint)
        {
            Selection = selection;
            Sessions = sessions;
            Items = items;
            sourceEffectiveTime = effectiveTime;
            Fingerprint = fingerprint;
        }

        internal BaselineSelection Selection { get; private set; }
        internal IReadOnlyList<BaselineSessionSource> Sessions { get; private set; }
        internal IReadOnlyList<BaselinePreviewItem> Items { get; private set; }
        internal DateTimeOffset EffectiveTime
        {
            get
            {
                // Takes the latest measured time among included members of included items; members
                // at 10:00 and 12:00 give 12:00. Excluding the later member moves the result
                // earlier.
                DateTimeOffset[] included = Items
                    .Where(item => item.Include)
                    .SelectMany(item => item.Members.Where(member => member.Included))
                    .Select(member => member.MeasuredTime)
                    .ToArray();
                return included.Length == 0 ? sourceEffectiveTime : included.Max();
            }
        }
        internal string Fingerprint { get; private set; }
        /// <summary>
        /// These counts group items by coverage only and ignore each item's Include flag.
        /// </summary>
        internal int CompleteCount { get { return Items.Count(item => item.Coverage == CoverageCode.Complete); } }
        internal int PartialCount { get { return Items.Count(item => item.Coverage == CoverageCode.Partial); } }
        internal int SingleCount { get { return Items.Count(item => item.Coverage == CoverageCode.Single); } }
        internal int UnavailableCount { get { return Items.Count(item => item.Coverage == CoverageCode.Unavailable); } }

        /// <summary>
        /// Tries the series id first. A target name is used only when exactly one series id does
        /// not match, and that name must then match exactly one item.
        /// </summary>
        internal BaselinePreviewItem Item(string seriesIdOrTargetName)
        {
            BaselinePreviewItem[] bySeries = Items
                .Where(item => string.Equals(item.SeriesId, seriesIdOrTargetName, StringComparison.OrdinalIgnoreCase))
                .ToArray();
            if (bySeries.Length == 1)
                return bySeries[0];
            BaselinePreviewItem[] byName = Items
                .Where(item => string.Equals(item.TargetName, seriesIdOrTargetName, StringComparison.OrdinalIgnoreCase))
                .ToArray();
            // A name matching several items is rejected with a message asking for the series id,
            // rather than picking one of them.
            if (byName.Length != 1)
            {
                throw new ArgumentException(byName.Length == 0
                    ? "Sıfır önizlemesinde hedef bulunamadı: " + seriesIdOrTargetName
                    : "Hedef adı birden çok fiziksel kurulumla eşleşiyor; seri kimliğini kullanın.");
            }
            return byName[0];
        }
    }

    /// <summary>
    /// Outcome of committing a preview: the committed and skipped target counts and the archive
    /// outcome.
    /// </summary>
    internal sealed class BaselineCommitResult
    {
        internal string BaselineSetId { get; set; }
        internal DateTimeOffset EffectiveTime { get; set; }
        internal int TargetCount { get; set; }
        internal int SkippedCount { get; set; }
        internal BaselineArchiveState ArchiveState { get; set; }
        internal string ArchivePath { get; set; }
        internal string ArchiveMessage { get; set; }
    }

    /// <summary>
    /// Carries a fixed user message saying the selected sessions changed after the preview and
    /// asking for the preview to be refreshed.
    /// </summary>
    internal sealed class StaleBaselinePreviewException : InvalidOperationException
    {
        internal StaleBaselinePreviewException()
            : base("Seçili oturumlar önizlemeden sonra değişti; sıfır önizlemesini yenileyin.")
        {
        }
    }

    internal sealed class BaselineSessionSource
    {
        internal string SessionId { get; set; }
        internal DateTimeOffset MeasuredTime { get; set; }
        internal string OriginalFileName { get; set; }
    }

    internal sealed class BaselineSeriesSource
    {
        internal string SeriesId { get; set; }
        internal string TargetName { get; set; }
        internal int TargetVersion { get; set; }
    }

    internal sealed class BaselineAggregateSource
    {
        internal string AggregateId { get; set; }
        internal string SessionId { get; set; }
        internal string SeriesId { get; set; }
        internal Coordinates Position { get; set; }
    }

    internal sealed class BaselineSourceSnapshot
    {
        internal string ProjectId { get; set; }
        internal string StationId { get; set; }
        internal IReadOnlyList<BaselineSessionSource> Sessions { get; set; }
        internal IReadOnlyList<BaselineSeriesSource> Series { get; set; }
        internal IReadOnlyList<BaselineAggregateSource> Aggregates { get; set; }
    }

    /// <summary>
    /// Reduces the baseline inputs to one hash, so two previews with the same selection and
    /// aggregates produce equal strings.
    /// </summary>
    internal static class MonitoringBaselineFingerprint
    {
        /// <summary>
        /// Each section is sorted on its own, so input order does not affect the result. The output
        /// is the SHA-256 digest as 64 uppercase hex characters once BitConverter's dashes are
        /// removed.
        /// </summary>
        internal static string Calculate(BaselineSelection selection, IEnumerable<string> aggregateIds)
        {
            var builder = new StringBuilder();
            Append(builder, "station", new[] { selection.StationId });
            Append(builder, "sessions", selection.SessionIds);
            Append(builder, "series", selection.SeriesIds);
            Append(builder, "aggregates", aggregateIds);
            using (var algorithm = SHA256.Create())
            {
                return BitConverter.ToString(algorithm.ComputeHash(Encoding.UTF8.GetBytes(builder.ToString()))).Replace("-", string.Empty);
            }
        }

        /// <summary>
        /// Writes "label:", then each value as length#value;, then a newline. Null values are
        /// hashed as empty strings. The length prefix keeps values apart: "ab","c" gives 2#ab;1#c;
        /// while "a","bc" gives 1#a;2#bc;.
        /// </summary>
        private static void Append(StringBuilder target, string label, IEnumerable<string> values)
        {
            target.Append(label).Append(':');
            foreach (string value in values.Select(item => item ?? string.Empty).OrderBy(item => item, StringComparer.OrdinalIgnoreCase))
                target.Append(value.Length).Append('#').Append(value).Append(';');
            target.AppendLine();
        }
    }

    internal sealed class BaselineReference
    {
        internal string BaselineSetId { get; set; }
        internal string BaselineTargetValueId { get; set; }
        internal DateTimeOffset EffectiveTime { get; set; }
        internal Coordinates Zero { get; set; }
        internal CoverageCode Coverage { get; set; }
    }

    internal sealed class BaselineResolution
    {
        internal BaselineRelation Relation { get; set; }
        internal BaselineReference Baseline { get; set; }
        internal Coordinates Difference { get; set; }
    }

    internal sealed class TextImportOptions
    {
        internal MonitoringDelimiter Delimiter { get; set; }
        internal CultureInfo Culture { get; set; }
        internal bool HasHeader { get; set; }
        internal bool SwapXY { get; set; }
        internal int NameColumn { get; set; }
        internal int XColumn { get; set; }
        internal int YColumn { get; set; }
        internal int ZColumn { get; set; }
        internal int DescriptionColumn { get; set; }
        internal FaceDetectionMode FaceMode { get; set; }
        internal FaceSeparator ManualFaceSeparator { get; set; }
        internal double FacePairToleranceMeters { get; set; }

        /// <summary>
        /// Builds a new instance on each read, so callers can change it without affecting others.
        /// Defaults: tab delimiter, invariant culture, name/X/Y/Z/description in columns 0 to 4,
        /// automatic face detection, a 0.02 pair tolerance, and HasHeader and SwapXY left false.
        /// </summary>
        internal static TextImportOptions Default
        {
            get
            {
                return new TextImportOptions
                {
                    Delimiter = MonitoringDelimiter.Tab,
                    Culture = CultureInfo.InvariantCulture,
                    NameColumn = 0,
                    XColumn = 1,
                    YColumn = 2,
                    ZColumn = 3,
                    DescriptionColumn = 4,
                    FaceMode = FaceDetectionMode.Automatic,
                    ManualFaceSeparator = FaceSeparator.Dot,
                    FacePairToleranceMeters = 0.02
                };
            }
        }
    }

    /// <summary>
    /// Builds placeholder series ids of the form prefix plus key; for example, key P1 gives
    /// "pending-target:P1".
    /// </summary>
    internal static class MonitoringProvisionalTarget
    {
        internal const string Prefix = "pending-target:";

        internal static string ForKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
                throw new ArgumentException("Hedef anahtarı boş olamaz.");
            return Prefix + key;
        }

        /// <summary>
        /// A blank id returns false before the key is looked at. With a non-blank id, a blank key
        /// makes ForKey throw. The comparison ignores case.
        /// </summary>
        internal static bool Matches(string provisionalSeriesId, string key)
        {
            return !string.IsNullOrWhiteSpace(provisionalSeriesId) &&
                   string.Equals(provisionalSeriesId, ForKey(key), StringComparison.OrdinalIgnoreCase);
        }
    }

    internal sealed class PointCatalogRow
    {
        internal string Name { get; set; }
        internal string Key { get; set; }
        internal Coordinates Position { get; set; }
        internal string Description { get; set; }
        internal int SourceLineNumber { get; set; }
    }

    internal sealed class PointCatalogPreview
    {
        internal PointCatalogPreview(IReadOnlyList<PointCatalogRow> rows)
        {
            Rows = rows;
        }

        internal IReadOnlyList<PointCatalogRow> Rows { get; private set; }
    }

    internal sealed class MeasurementImportRow
    {
        internal int SourceLineNumber { get; set; }
        internal string OriginalName { get; set; }
        internal string BaseName { get; set; }
        internal string Key { get; set; }
        internal string SeriesId { get; set; }
        internal int Face { get; set; }
        internal int RepeatIndex { get; set; }
        internal bool SuffixRemoved { get; set; }
        internal FaceSeparator DetectedSeparator { get; set; }
        internal DetectionConfidence FaceConfidence { get; set; }
        internal Coordinates Position { get; set; }
        internal string Description { get; set; }

        internal MeasurementImportRow Clone()
        {
            // MemberwiseClone makes a shallow copy: value fields are copied, but Position and the
            // strings are shared with the original.
            return (MeasurementImportRow)MemberwiseClone();
        }
    }

    internal sealed class MeasurementImportPreview
    {
        /// <summary>
        /// Time detection is optional and stays null when not supplied.
        /// </summary>
        internal MeasurementImportPreview(IReadOnlyList<MeasurementImportRow> rows, FaceDetectionResult faceDetection, MeasurementTimeDetection timeDetection = null)
        {
            Rows = rows;
            FaceDetection = faceDetection;
            TimeDetection = timeDetection;
        }

        internal IReadOnlyList<MeasurementImportRow> Rows { get; private set; }
        internal FaceDetectionResult FaceDetection { get; private set; }
        internal MeasurementTimeDetection TimeDetection { get; private set; }
    }

    internal sealed class FaceDetectionModeDescriptor
    {
        internal FaceDetectionModeDescriptor(FaceDetectionMode mode, string displayName)
        {
            Mode = mode;
            DisplayName = displayName;
        }

        internal FaceDetectionMode Mode { get; private set; }
        internal string DisplayName { get; private set; }
        /// <summary>
        /// Returns the display name wherever the descriptor is turned into text.
        /// </summary>
        public override string ToString() { return DisplayName; }
    }

    internal sealed class FaceDetectionResult
    {
        internal FaceDetectionResult(
            IReadOnlyList<MeasurementImportRow> rows,
            DetectionConfidence confidence,
            FaceSeparator appliedSeparator,
            bool requiresUserConfirmation,
            string message)
        {
            Rows = rows;
            Confidence = confidence;
            AppliedSeparator = appliedSeparator;
            RequiresUserConfirmation = requiresUserConfirmation;
            Message = message;
        }

        internal IReadOnlyList<MeasurementImportRow> Rows { get; private set; }
        internal DetectionConfidence Confidence { get; private set; }
        internal FaceSeparator AppliedSeparator { get; private set; }
        internal bool RequiresUserConfirmation { get; private set; }
        internal string Message { get; private set; }
    }

    internal sealed class ImportFileMetadata
    {
        internal ImportFileMetadata(string fileName, DateTimeOffset fileLastWriteTime)
        {
            FileName = fileName;
            FileLastWriteTime = fileLastWriteTime;
        }

        internal string FileName { get; private set; }
        internal DateTimeOffset FileLastWriteTime { get; private set; }
        internal DateTimeOffset? UserSelectedTime { get; set; }
    }

    internal sealed class MeasurementTimeDetection
    {
        internal DateTimeOffset SelectedTime { get; set; }
        internal SelectedTimeSource SelectedSource { get; set; }
        internal DateTimeOffset FileMetadataCandidate { get; set; }
        internal DateTimeOffset? FilenameCandidate { get; set; }
        internal bool HasConflict { get; set; }
        internal bool SourceSelectionConfirmed { get; set; }
        internal DetectionConfidence Confidence { get; set; }
        internal string Warning { get; set; }
    }

    internal sealed class MatrixQuery
    {
        internal string StationId { get; set; }
        internal int TargetOffset { get; set; }
        internal int TargetLimit { get; set; }
        internal int SessionOffset { get; set; }
        internal int SessionLimit { get; set; }
        internal bool IncludeHistory { get; set; }
        internal string SearchText { get; set; }
    }

    internal sealed class MatrixTargetRow
    {
        internal string SeriesId { get; set; }
        internal string TargetName { get; set; }
        internal int TargetVersion { get; set; }
        internal string Description { get; set; }
        internal bool IsActive { get; set; }
        internal string ActiveBaselineTargetValueId { get; set; }
        internal string ActiveBaselineSetId { get; set; }
        internal Coordinates ActiveZero { get; set; }
        internal CoverageCode? ActiveBaselineCoverage { get; set; }
    }

    internal sealed class MatrixSessionColumn
    {
        internal string SessionId { get; set; }
        internal DateTimeOffset MeasuredTime { get; set; }
        internal string SourceKind { get; set; }
        internal int Revision { get; set; }
        internal string OriginalFileName { get; set; }
    }

    internal sealed class MatrixCell
    {
        internal string SeriesId { get; set; }
        internal string SessionId { get; set; }
        internal string AggregateId { get; set; }
        internal Coordinates Position { get; set; }
        internal string QualityCode { get; set; }
        internal int UsedCount { get; set; }
        internal int TotalCount { get; set; }
        internal string BaselineSetId { get; set; }
        internal Coordinates Zero { get; set; }
        internal CoverageCode? BaselineCoverage { get; set; }
        internal Coordinates Difference { get; set; }
        internal string ActiveBaselineSetId { get; set; }
        internal Coordinates ActiveZero { get; set; }
        internal CoverageCode? ActiveBaselineCoverage { get; set; }
        internal bool IsActiveBaselineMember { get; set; }
        internal Coordinates ActiveDifference { get; set; }
        internal BaselineResolution Resolution { get; set; }
    }

    /// <summary>
    /// One page of the target-by-session matrix; cells are stored sparsely and indexed by the pair
    /// of series and session.
    /// </summary>
    internal sealed class MatrixPage
    {
        private readonly IReadOnlyDictionary<string, MatrixCell> cells;

        internal MatrixPage(
            IReadOnlyList<MatrixTargetRow> targets,
            IReadOnlyList<MatrixSessionColumn> sessions,
            IReadOnlyList<MatrixCell> cellValues,
            int targetOffset,
            int sessionOffset,
            bool hasMoreTargets,
            bool hasMoreSessions)
        {
            Targets = targets;
            Sessions = sessions;
            Cells = cellValues;
            TargetOffset = targetOffset;
            SessionOffset = sessionOffset;
            HasMoreTargets = hasMoreTargets;
            HasMoreSessions = hasMoreSessions;
            // ToDictionary throws when two cells share series and session ids ignoring case, so
            // each pair may appear at most once per page.
            cells = cellValues.ToDictionary(cell => Key(cell.SeriesId, cell.SessionId), StringComparer.OrdinalIgnoreCase);
        }

        internal IReadOnlyList<MatrixTargetRow> Targets { get; private set; }
        internal IReadOnlyList<MatrixSessionColumn> Sessions { get; private set; }
        internal IReadOnlyList<MatrixCell> Cells { get; private set; }
        internal int TargetOffset { get; private set; }
        internal int SessionOffset { get; private set; }
        internal bool HasMoreTargets { get; private set; }
        internal bool HasMoreSessions { get; private set; }

        /// <summary>
        /// Resolves the target by series id first, otherwise by a unique target name, then checks
        /// that the session is on this page. Returns the stored cell, or a new empty cell for that
        /// pair, so a missing cell means no data rather than an error.
        /// </summary>
        internal MatrixCell Cell(string seriesIdOrTargetName, string sessionId)
        {
            MatrixTargetRow target = Targets.FirstOrDefault(item => string.Equals(item.SeriesId, seriesIdOrTargetName, StringComparison.OrdinalIgnoreCase));
            if (target == null)
            {
                MatrixTargetRow[] byName = Targets.Where(item => string.Equals(item.TargetName, seriesIdOrTargetName, StringComparison.OrdinalIgnoreCase)).ToArray();
                if (byName.Length != 1)
                    throw new ArgumentException("Matris hedefi bulunamadı veya ad birden çok sürümle eşleşti.");
                target = byName[0];
            }
            if (!Sessions.Any(item => string.Equals(item.SessionId, sessionId, StringComparison.OrdinalIgnoreCase)))
            {
                throw new ArgumentException("Matris oturumu bu sayfada bulunamadı.");
            }
            MatrixCell cell;
            if (cells.TryGetValue(Key(target.SeriesId, sessionId), out cell))
                return cell;
            return new MatrixCell { SeriesId = target.SeriesId, SessionId = sessionId };
        }

        private static string Key(string seriesId, string sessionId)
        {
            // Joins the two ids with the ASCII unit separator control character, so ids containing
            // ordinary punctuation cannot form the same key for different pairs.
            return seriesId + "\u001F" + sessionId;
        }
    }

    internal sealed class ObservationDecisionView
    {
        internal string DecisionId { get; set; }
        internal ObservationDecisionKind Decision { get; set; }
        internal string Actor { get; set; }
        internal DateTimeOffset DecidedTime { get; set; }
        internal string Reason { get; set; }
    }

    internal sealed class ObservationDetailRow
    {
        internal string RawObservationId { get; set; }
        internal int SourceLineNumber { get; set; }
        internal string OriginalName { get; set; }
        internal string BaseName { get; set; }
        internal int Face { get; set; }
        internal int RepeatNumber { get; set; }
        internal Coordinates Position { get; set; }
        internal ObservationResidual Residual { get; set; }
        internal string QualityCode { get; set; }
        internal bool IsUsed { get; set; }
        internal IReadOnlyList<ObservationDecisionView> DecisionHistory { get; set; }
    }
}
