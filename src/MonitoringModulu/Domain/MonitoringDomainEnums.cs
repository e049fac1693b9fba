/*
 * Declares the monitoring domain enums. Three are [Flags] types whose members combine bitwise; the
 * rest number their members from 0 in declaration order, so each one's first member is the
 * default.
 */
using System;

namespace _valmeTia.MonitoringModulu.Domain
{
    internal enum AlarmState
    {
        Normal,
        Alarm,
        NotEvaluated
    }

    internal enum BaselineArchiveState
    {
        Pending,
        Archived
    }

    public enum ChartKind
    {
        TimeLines,
        ComponentPanels,
        PointPanels,
        Columns,
        XYPath
    }

    internal enum ChartLayerOrder
    {
        BelowMeasurements,
        AboveMeasurements
    }

    [Flags]
    public enum Components
    {
        X = 1,
        Y = 2,
        Z = 4,
        /// <summary>
        /// 7 equals 1 | 2 | 4, the union of the three single-bit members. The enum has no zero
        /// member, so default(Components) is unnamed.
        /// </summary>
        All = 7
    }

    internal enum CoverageCode
    {
        Complete,
        Partial,
        Single,
        Unavailable
    }

    internal enum DetectionConfidence
    {
        Low,
        Medium,
        High
    }

    internal enum FaceDetectionMode
    {
        Automatic,
        None,
        Manual
    }

    internal enum FaceSeparator
    {
        None,
        Dot,
        Underscore,
        Hyphen
    }

    internal enum MonitoringChartMetric
    {
        X,
        Y,
        Z,
        D3
    }

    internal enum MonitoringDelimiter
    {
        Tab,
        Semicolon,
        Comma,
        Whitespace
    }

    internal enum ObservationDecisionKind
    {
        Use,
        Ignore
    }

    [Flags]
    internal enum ObservationQualityIssue
    {
        /// <summary>
        /// Zero means no issue, and each other value is one bit, so UnmatchedTarget |
        /// HorizontalTolerance is 1 | 64 = 65. HasFlag(None) is true for every value.
        /// </summary>
        None = 0,
        UnmatchedTarget = 1,
        InvalidCoordinate = 2,
        NoUsedObservation = 4,
        MinimumObservationCount = 8,
        MissingFacePair = 16,
        FacePairTolerance = 32,
        HorizontalTolerance = 64,
        VerticalTolerance = 128,
        SpatialTolerance = 256
    }

    internal enum QualityState
    {
        Good,
        Warning,
        Blocking
    }

    internal enum SelectedTimeSource
    {
        FileMetadata,
        FileName,
        User
    }

    [Flags]
    internal enum SessionChronologyIssue
    {
        /// <summary>
        /// Bits combine like the quality flags: DuplicateContent | SameTimestamp is 3.
        /// </summary>
        None = 0,
        DuplicateContent = 1,
        SameTimestamp = 2,
        BeforeActiveBaseline = 4,
        AtActiveBaseline = 8
    }

    internal enum SessionConflictResolution
    {
        None,
        Separate,
        ChangeTime,
        Revision
    }

    /// <summary>
    /// Has a single member, Accepted, which is also its default.
    /// </summary>
    internal enum SessionStatus
    {
        Accepted
    }
}
