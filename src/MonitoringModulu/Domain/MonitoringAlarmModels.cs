/*
 * Holds per-region alarm limits and checks measured displacement against them. CreateDefault
 * builds a profile from the class constants, Validate enforces finite, ordered limits and bounded
 * line widths, and Snapshot returns a separate instance with the same values.
 * MonitoringAlarmEvaluator.Assess validates the profile, then compares a post-baseline sample's X,
 * Y and Z differences and its 3D length with the profile's limits. It returns one AlarmState per
 * quantity in an AlarmAssessment. The target group and catalog classes only carry data.
 */
using System;

namespace _valmeTia.MonitoringModulu.Domain
{
    internal sealed class RegionAlarmProfile
    {
        /// <summary>
        /// The signed defaults apply to X, Y and Z. The 3D defaults start at zero because Validate
        /// rejects a negative 3D minimum.
        /// </summary>
        internal const double DefaultSignedMinimum = -10.0;
        internal const double DefaultSignedMaximum = 10.0;
        internal const double DefaultD3Minimum = 0.0;
        internal const double DefaultD3Maximum = 10.0;
        internal const int DefaultAlarmColorArgb = unchecked((int)0xFFFF0000);
        internal const double DefaultAlarmLineWidth = 3.0;
        internal const int DefaultZeroLineColorArgb = unchecked((int)0xFF696969);
        internal const double DefaultZeroLineWidth = 2.0;

        internal string RegionId { get; set; }
        internal double XMin { get; set; }
        internal double XMax { get; set; }
        internal double YMin { get; set; }
        internal double YMax { get; set; }
        internal double ZMin { get; set; }
        internal double ZMax { get; set; }
        internal double D3Min { get; set; }
        internal double D3Max { get; set; }
        internal int MinimumColorArgb { get; set; }
        internal int MaximumColorArgb { get; set; }
        internal double AlarmLineWidth { get; set; }
        internal int ZeroLineColorArgb { get; set; }
        internal double ZeroLineWidth { get; set; }
        internal ChartLayerOrder ZeroLineOrder { get; set; }
        internal DateTimeOffset? UpdatedUtc { get; set; }
        internal string UpdatedBy { get; set; }
        internal bool IsPersisted { get; set; }

        /// <summary>
        /// UpdatedUtc is left null and IsPersisted false, so a fresh default profile is not marked
        /// as stored. A null, empty or whitespace region id throws before any object is built.
        /// </summary>
        internal static RegionAlarmProfile CreateDefault(string regionId)
        {
            if (string.IsNullOrWhiteSpace(regionId))
                throw new ArgumentException("Alarm profili için bölge gerekli.", "regionId");
            return new RegionAlarmProfile
            {
                RegionId = regionId,
                XMin = DefaultSignedMinimum,
                XMax = DefaultSignedMaximum,
                YMin = DefaultSignedMinimum,
                YMax = DefaultSignedMaximum,
                ZMin = DefaultSignedMinimum,
                ZMax = DefaultSignedMaximum,
                D3Min = DefaultD3Minimum,
                D3Max = DefaultD3Maximum,
                MinimumColorArgb = DefaultAlarmColorArgb,
                MaximumColorArgb = DefaultAlarmColorArgb,
                AlarmLineWidth = DefaultAlarmLineWidth,
                ZeroLineColorArgb = DefaultZeroLineColorArgb,
                ZeroLineWidth = DefaultZeroLineWidth,
                ZeroLineOrder = ChartLayerOrder.BelowMeasurements,
                UpdatedBy = string.Empty,
                IsPersisted = false
            };
        }

        /// <summary>
        /// Colors are not checked here. Each axis range must be finite with minimum strictly below
        /// maximum, and only the 3D range must also be non-negative.
        /// </summary>
        internal void Validate()
        {
            if (string.IsNullOrWhiteSpace(RegionId))
                throw new ArgumentException("Alarm profili için bölge gerekli.");
            ValidateRange("X", XMin, XMax, false);
            ValidateRange("Y", YMin, YMax, false);
            ValidateRange("Z", ZMin, ZMax, false);
            ValidateRange("3D", D3Min, D3Max, true);
            ValidateLineWidth("Alarm", AlarmLineWidth);
            ValidateLineWidth("Sıfır", ZeroLineWidth);
            // A cast integer can hold a value that no ChartLayerOrder member names, so the
            // property type alone does not guarantee a valid layer order.
            if (!Enum.IsDefined(typeof(ChartLayerOrder), ZeroLineOrder))
                throw new ArgumentException("Sıfır çizgisi katman sırası geçersiz.");
        }

        /// <summary>
        /// Every property is a value type or an immutable string, so later edits to either instance
        /// do not show in the other.
        /// </summary>
        internal RegionAlarmProfile Snapshot()
        {
            return new RegionAlarmProfile
            {
                RegionId = RegionId,
                XMin = XMin,
                XMax = XMax,
                YMin = YMin,
                YMax = YMax,
                ZMin = ZMin,
                ZMax = ZMax,
                D3Min = D3Min,
                D3Max = D3Max,
                MinimumColorArgb = MinimumColorArgb,
                MaximumColorArgb = MaximumColorArgb,
                AlarmLineWidth = AlarmLineWidth,
                ZeroLineColorArgb = ZeroLineColorArgb,
                ZeroLineWidth = ZeroLineWidth,
                ZeroLineOrder = ZeroLineOrder,
                UpdatedUtc = UpdatedUtc,
                UpdatedBy = UpdatedBy,
                IsPersisted = IsPersisted
            };
        }

        /// <summary>
        /// The bounds are strict. For example, a minimum of 5 with a maximum of 5 throws, and so
        /// does a 3D minimum of -0.1.
        /// </summary>
        private static void ValidateRange(string name, double minimum, double maximum, bool nonNegative)
        {
            if (double.IsNaN(minimum) || double.IsInfinity(minimum) ||
                double.IsNaN(maximum) || double.IsInfinity(maximum))
            {
                throw new ArgumentException(name + " alarm sınırları sonlu sayı olmalı.");
            }
            if (nonNegative && minimum < 0.0)
                throw new ArgumentException("3D minimum alarm sınırı negatif olamaz.");
            if (minimum >= maximum)
                throw new ArgumentException(name + " minimum sınırı maksimumdan küçük olmalı.");
        }

        /// <summary>
        /// The width limits are inclusive, so 1.0 and 10.0 both pass while 0.5 or 10.5 throw.
        /// </summary>
        private static void ValidateLineWidth(string name, double width)
        {
            if (double.IsNaN(width) || double.IsInfinity(width) ||
                width < 1.0 || width > 10.0)
            {
                throw new ArgumentException(
                    name + " çizgi kalınlığı 1 ile 10 piksel arasında olmalı.");
            }
        }
    }

    internal sealed class AlarmAssessment
    {
        internal AlarmState XState { get; set; }
        internal AlarmState YState { get; set; }
        internal AlarmState ZState { get; set; }
        internal double? D3Value { get; set; }
        internal AlarmState D3State { get; set; }
        /// <summary>
        /// NotEvaluated counts as no alarm, so a pre-baseline assessment always reports false.
        /// </summary>
        internal bool IsAnyAlarm
        {
            get
            {
                return XState == AlarmState.Alarm ||
                    YState == AlarmState.Alarm ||
                    ZState == AlarmState.Alarm ||
                    D3State == AlarmState.Alarm;
            }
        }
    }

    internal static class MonitoringAlarmEvaluator
    {
        /// <summary>
        /// The profile is validated before the sample is inspected, so an invalid profile throws
        /// even for samples that would not be evaluated.
        /// </summary>
        internal static AlarmAssessment Assess(ReportSample sample, RegionAlarmProfile profile)
        {
            if (sample == null) throw new ArgumentNullException("sample");
            if (profile == null) throw new ArgumentNullException("profile");
            profile.Validate();
            Coordinates difference = sample.Difference;
            // Only post-baseline samples with a difference are compared. All other samples get
            // NotEvaluated for every quantity and a null D3Value.
            if (sample.BaselineRelation != BaselineRelation.PostBaseline || difference == null)
            {
                return NotEvaluated();
            }
            // The 3D length is checked against its own range, separate from the per-axis limits,
            // so it can raise an alarm even when X, Y and Z each stay in range.
            double d3 = difference.Length3D;
            return new AlarmAssessment
            {
                XState = State(difference.X, profile.XMin, profile.XMax),
                YState = State(difference.Y, profile.YMin, profile.YMax),
                ZState = State(difference.Z, profile.ZMin, profile.ZMax),
                D3Value = d3,
                D3State = State(d3, profile.D3Min, profile.D3Max)
            };
        }

        private static AlarmAssessment NotEvaluated()
        {
            return new AlarmAssessment
            {
                XState = AlarmState.NotEvaluated,
                YState = AlarmState.NotEvaluated,
                ZState = AlarmState.NotEvaluated,
                D3State = AlarmState.NotEvaluated
            };
        }

        /// <summary>
        /// The bounds are inclusive. With -10 and 10, a value of 10 is Normal and 10.5 is Alarm. A
        /// NaN value fails both comparisons and comes out Normal.
        /// </summary>
        private static AlarmState State(double value, double minimum, double maximum)
        {
            return value < minimum || value > maximum
                ? AlarmState.Alarm
                : AlarmState.Normal;
        }
    }

    /// <summary>
    /// TargetCount is set by whoever fills the object and is not checked against anything here.
    /// </summary>
    internal sealed class MonitoringTargetGroup
    {
        internal string Id { get; set; }
        internal string Name { get; set; }
        internal int TargetCount { get; set; }
    }

    /// <summary>
    /// GroupNames is a single string while GroupIds is a list, and nothing here keeps the two
    /// consistent.
    /// </summary>
    internal sealed class MonitoringTargetCatalogItem
    {
        internal string TargetId { get; set; }
        internal string Name { get; set; }
        internal string RegionName { get; set; }
        internal string Description { get; set; }
        internal string Stations { get; set; }
        internal string GroupNames { get; set; }
        internal int ActiveSeriesCount { get; set; }
        internal int CurrentVersion { get; set; }
        internal System.Collections.Generic.IReadOnlyList<string> GroupIds { get; set; }
    }
}
