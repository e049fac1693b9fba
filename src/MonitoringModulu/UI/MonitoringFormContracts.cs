/*
 * Defines the backend and view contracts of the monitoring form, plus UI enums. Backend results
 * match view inputs by type: GetRegions feeds ReplaceRegions, GetMatrix feeds ShowMatrix,
 * ImportSession feeds ShowImportResult, and PreviewBaseline feeds ShowBaselinePreview.
 */
using System;
using System.Collections.Generic;
using _valmeTia.MonitoringModulu.Domain;

namespace _valmeTia.MonitoringModulu.UI
{
    internal interface IMonitoringFormBackend
    {
        IReadOnlyList<NamedItem> GetRegions();
        IReadOnlyList<NamedItem> GetStations(string regionId);
        NamedItem AddRegion(string name);
        NamedItem AddStation(string regionId, string name);
        MatrixPage GetMatrix(MatrixQuery query);
        /// <summary>
        /// Takes an id plus offset and limit integers, so details are requested one slice at a time
        /// rather than all at once.
        /// </summary>
        ObservationDetailPage GetObservationDetails(string aggregateId, int offset, int limit);
        MeasurementSessionResult ImportSession(MeasurementSessionCommit command);
        BaselinePreview PreviewBaseline(BaselineSelection selection);
        /// <summary>
        /// Takes the BaselinePreview type returned by PreviewBaseline, plus reason and actor
        /// strings.
        /// </summary>
        BaselineCommitResult CommitBaseline(BaselinePreview preview, string reason, string actor);
    }

    internal interface IMonitoringFormView
    {
        bool CanApplyResults { get; }
        /// <summary>
        /// Takes one of five MonitoringBusyArea values, so each area's busy state is set
        /// separately.
        /// </summary>
        void SetBusy(MonitoringBusyArea area, bool isBusy);
        void ReplaceRegions(IReadOnlyList<NamedItem> items);
        void ReplaceStations(IReadOnlyList<NamedItem> items);
        void AddRegion(NamedItem item);
        void AddStation(NamedItem item);
        void ShowMatrix(MatrixPage page);
        void ShowObservationDetails(ObservationDetailPage page);
        void ShowImportResult(MeasurementSessionResult result);
        void ShowBaselinePreview(BaselinePreview preview);
        void ShowBaselineResult(BaselineCommitResult result);
        /// <summary>
        /// Receives the exception itself, which leaves its display to the view.
        /// </summary>
        void ShowError(Exception exception);
    }

    internal enum MatrixPageDirection
    {
        PreviousTargets,
        NextTargets,
        PreviousSessions,
        NextSessions
    }

    internal enum MonitoringBusyArea
    {
        Catalog,
        Matrix,
        Detail,
        Import,
        Baseline
    }

    /// <summary>
    /// Fifteen modes numbered 0 to 14; the default is TimeX.
    /// </summary>
    internal enum TargetChartMode
    {
        TimeX,
        TimeY,
        TimeZ,
        Time3D,
        TimeXYZ,
        XYTrajectory,
        XZTrajectory,
        YZTrajectory,
        XYZProjected,
        ReverseXTime,
        ReverseYTime,
        ReverseZTime,
        TimeCoordX,
        TimeCoordY,
        TimeCoordZ
    }

    internal enum TargetDifferenceUnit
    {
        Millimetre,
        Metre
    }

    internal enum TargetGraphStyle
    {
        Line,
        LineWithPoints,
        Scatter,
        Step,
        Columns,
        Area,
        LabeledPoints
    }

    internal enum TargetTableAlignment
    {
        Left,
        Center,
        Right
    }

    internal enum TargetTableLayout
    {
        CoordinatesOnly,
        CoordinatesAndDifferences
    }

    /// <summary>
    /// Six modes; the default, 0, is Hidden.
    /// </summary>
    internal enum TargetZeroMode
    {
        Hidden,
        Common,
        PerSeries,
        PerTarget,
        ActiveSeries,
        BaselineDates
    }
}
