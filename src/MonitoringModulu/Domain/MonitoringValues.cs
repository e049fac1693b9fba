using System;
using System.Collections.Generic;
using System.Linq;

namespace _valmeTia.MonitoringModulu.Domain
{
    /// <summary>
    /// A position or a displacement. Null stands for a missing value.
    /// </summary>
    public sealed class Coordinates
    {
        public Coordinates(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double Length3D => Math.Sqrt(X * X + Y * Y + Z * Z);
    }

    /// <summary>
    /// An observation's residual against its session mean, in millimetres.
    /// </summary>
    internal sealed class ObservationResidual
    {
        internal ObservationResidual(double x, double y, double z) { X = x; Y = y; Z = z; }
        internal double X { get; }
        internal double Y { get; }
        internal double Z { get; }
        internal double Horizontal => Math.Sqrt(X * X + Y * Y);
        internal double Spatial => Math.Sqrt(X * X + Y * Y + Z * Z);
        internal double MaximumAbsoluteComponent => Math.Max(Math.Abs(X), Math.Max(Math.Abs(Y), Math.Abs(Z)));
    }

    /// <summary>
    /// Id and display name of a region, station, target or series; bound by list controls.
    /// </summary>
    internal sealed class NamedItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public override string ToString() => Name;
    }

    /// <summary>
    /// A row of the legacy Reading table.
    /// </summary>
    public sealed class ReadingRecord
    {
        public ReadingRecord(string id, string seriesId, string epochId, DateTimeOffset time, Coordinates position, string baselineId)
        {
            Id = id; SeriesId = seriesId; EpochId = epochId; Time = time; Position = position; BaselineId = baselineId;
        }
        public string Id { get; }
        public string SeriesId { get; }
        public string EpochId { get; }
        public DateTimeOffset Time { get; }
        public Coordinates Position { get; }
        public string BaselineId { get; }
    }

    public sealed class StatisticsResult
    {
        public int Count { get; set; }
        public double Minimum { get; set; }
        public double Maximum { get; set; }
        public double Mean { get; set; }
        public double? SampleDeviation { get; set; }
    }

    /// <summary>
    /// Series and half-open time range [From, Until) of a report.
    /// </summary>
    public sealed class ReportRequest
    {
        public IReadOnlyList<string> SeriesIds { get; set; }
        public DateTimeOffset From { get; set; }
        public DateTimeOffset Until { get; set; }
        public Components Components { get; set; }
        public bool Include3D { get; set; }
        public ChartKind Chart { get; set; }
    }

    /// <summary>
    /// One session mean of a target with the zero it is measured from. Difference is in mm.
    /// </summary>
    public sealed class ReportSample
    {
        public string SeriesId { get; set; }
        public string Name { get; set; }
        public string StationName { get; set; }
        public string RegionId { get; set; }
        public string SessionId { get; set; }
        public int SessionRevision { get; set; }
        public string AggregateId { get; set; }
        public int TargetVersion { get; set; }
        public DateTimeOffset Time { get; set; }
        public Coordinates Reading { get; set; }
        public Coordinates Zero { get; set; }
        public Coordinates Difference { get; set; }
        public string BaselineId { get; set; }
        public DateTimeOffset? BaselineEffectiveTime { get; set; }
        internal BaselineRelation BaselineRelation { get; set; }
        public string QualityCode { get; set; }
    }

    public sealed class MeasurementJob
    {
    }

    public sealed class MeasurementEnvelope
    {
    }

    internal static class FaceReading
    {
        /// <summary>A single XYZ reading without a telescope face; faces are 1 and 2.</summary>
        internal const int NoFace = 0;
    }

    /// <summary>
    /// Places a session mean against the zero chosen for it.
    /// </summary>
    internal static class MonitoringBaselineResolver
    {
        internal static BaselineResolution Resolve(DateTimeOffset measured, Coordinates mean, BaselineReference zero, bool isSourceMember)
        {
            if (zero == null)
                return new BaselineResolution { Relation = BaselineRelation.NoBaseline };
            BaselineRelation relation = isSourceMember ? BaselineRelation.BaselineSource
                : measured < zero.EffectiveTime ? BaselineRelation.PreBaseline : BaselineRelation.PostBaseline;
            return new BaselineResolution
            {
                Relation = relation,
                Baseline = zero,
                Difference = relation == BaselineRelation.PreBaseline || mean == null ? null
                    : new Coordinates((mean.X - zero.Zero.X) * 1000.0, (mean.Y - zero.Zero.Y) * 1000.0, (mean.Z - zero.Zero.Z) * 1000.0)
            };
        }
    }
}
