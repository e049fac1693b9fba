/*
 * Plain data classes for a survey-observation module. A set owns point definitions and YM scale
 * settings, and periods, measurements and overrides refer to it by id. Raw observation rows go
 * into a reduction that is controlled by RasatReductionOptions and collected in
 * RasatReductionResult; each reduced row then becomes a RasatImportRow that carries the caller's
 * site and set names. The Trimble classes hold values for station setups, target heights and
 * coordinate snapshots. Constructors set every string to "" and every list to a new instance, and
 * XmlIgnore keeps the computed properties out of XML serialization.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace _valmeTia.RasatModulu.Models
{
    /// <summary>
    /// Groups point definitions under one site and name, and carries the settings for scaling YM
    /// values. The constructor creates an empty Points list, so a new set never has a null list.
    /// </summary>
    public class RasatSet
    {
            public int Id { get; set; }
            public string SiteName { get; set; }
            public string Name { get; set; }
            public string Description { get; set; }
            public DateTime CreatedAt { get; set; }
            public bool IsActive { get; set; }
            public List<RasatPointDefinition> Points { get; set; }

            /// <summary>
            /// Holds three states: null (the constructor default), true or false. Code that reads
            /// it has to handle null separately from false.
            /// </summary>
            public bool? UseGlobalScaleForUnresolvedRows { get; set; }
            public string GlobalScaleReferencePointName { get; set; }
            public string GlobalScaleCoordinateSignature { get; set; }
            public string GlobalScalePathSignature { get; set; }
            /// <summary>
            /// YmScalePolicy starts as SourceState and ManualYmScaleFactor starts at 1.0; the two
            /// fields are set independently of each other.
            /// </summary>
            public RasatYmScalePolicy YmScalePolicy { get; set; }
            public double ManualYmScaleFactor { get; set; }

            public RasatSet()
            {
                SiteName = "";
                Name = "";
                Description = "";
                // DateTime.Now gives local time, not UTC, so CreatedAt depends on the clock and
                // time zone of the machine that built the object.
                CreatedAt = DateTime.Now;
                IsActive = true;
                UseGlobalScaleForUnresolvedRows = null;
                GlobalScaleReferencePointName = "";
                GlobalScaleCoordinateSignature = "";
                GlobalScalePathSignature = "";
                YmScalePolicy = RasatYmScalePolicy.SourceState;
                ManualYmScaleFactor = 1.0;
                Points = new List<RasatPointDefinition>();
            }

            /// <summary>
            /// Computed each time it is read and not stored. For SiteName "A" and Name "B" it
            /// returns "A / B"; a null, empty or whitespace SiteName returns Name alone.
            /// </summary>
            [XmlIgnore]
            public string DisplayName
            {
                get
                {
                    if (string.IsNullOrWhiteSpace(SiteName)) return Name;
                    return SiteName + " / " + Name;
                }
            }
        }

    /// <summary>
    /// Links a point to its set through SetId, with OrderNo giving its position. SN, DN and BN
    /// start as "" rather than null.
    /// </summary>
    public class RasatPointDefinition
    {
            public int Id { get; set; }
            public int SetId { get; set; }
            public int OrderNo { get; set; }
            public string SN { get; set; }
            public string DN { get; set; }
            public string BN { get; set; }
            public bool IsActive { get; set; }

            public RasatPointDefinition()
            {
                SN = "";
                DN = "";
                BN = "";
                IsActive = true;
            }
        }

    public class RasatPeriod
    {
            public int Id { get; set; }
            public int SetId { get; set; }
            public DateTime Date { get; set; }
            public string Note { get; set; }

            public RasatPeriod()
            {
                Note = "";
            }

            /// <summary>
            /// Computed and left out of XML. The format gives a two-digit year and a 24-hour clock,
            /// and because no culture is passed, the ':' becomes the current culture's time
            /// separator.
            /// </summary>
            [XmlIgnore]
            public string DisplayName
            {
                get { return Date.ToString("dd.MM.yy HH:mm"); }
            }
        }

    /// <summary>
    /// One reading, keyed by SetId, PointId and PeriodId. YA and YM are nullable, so a missing
    /// value is null and not 0. DistanceScaleState starts as Unknown.
    /// </summary>
    public class RasatMeasurement
    {
            public int SetId { get; set; }
            public int PointId { get; set; }
            public int PeriodId { get; set; }
            public double? YA { get; set; }
            public double? YM { get; set; }
            public string Source { get; set; }
            public RasatDistanceScaleState DistanceScaleState { get; set; }

            public RasatMeasurement()
            {
                Source = "";
                DistanceScaleState = RasatDistanceScaleState.Unknown;
            }
        }

    /// <summary>
    /// A manual change to one value. The repository identifies it by SetId, PointId, PeriodId and
    /// ValueKind together and keeps it current by updating a match in place.
    /// </summary>
    public class RasatOverride
    {
            public int SetId { get; set; }
            public int PointId { get; set; }
            public int PeriodId { get; set; }
            public RasatValueKind ValueKind { get; set; }
            public bool Ignore { get; set; }
            public bool ManualEdit { get; set; }
            public double? ManualValue { get; set; }
            public string Note { get; set; }
            public DateTime UpdatedAt { get; set; }

            public RasatOverride()
            {
                Note = "";
                // Local time from DateTime.Now. When AddOrUpdateOverride finds a match, it copies
                // this value onto the stored override.
                UpdatedAt = DateTime.Now;
            }
        }

    /// <summary>
    /// Holds per-point statistics. The counts start at 0, the nullable statistics and dates start
    /// as null, and Status starts as EksikVeri until something sets it.
    /// </summary>
    public class RasatSummary
    {
            public int SetId { get; set; }
            public int PointId { get; set; }
            public string SN { get; set; }
            public string DN { get; set; }
            public string BN { get; set; }
            public double? OrtalamaYA { get; set; }
            public double? OrtalamaYM { get; set; }
            public double? CalculatedScaleFactor { get; set; }
            public double? NihaiOrtalamaYM { get; set; }
            public string YmScaleStatus { get; set; }
            public int CountYA { get; set; }
            public int CountYM { get; set; }
            public int IgnoreYA { get; set; }
            public int IgnoreYM { get; set; }
            public double? MinYA { get; set; }
            public double? MaxYA { get; set; }
            public double? FarkYA { get; set; }
            public double? MinYM { get; set; }
            public double? MaxYM { get; set; }
            public double? FarkYM { get; set; }
            public DateTime? FirstReadingDate { get; set; }
            public DateTime? LastReadingDate { get; set; }
            public RasatStatus Status { get; set; }

            public RasatSummary()
            {
                SN = "";
                DN = "";
                BN = "";
                YmScaleStatus = "";
                Status = RasatStatus.EksikVeri;
            }
        }

    /// <summary>
    /// One input line of a reduction. Date cannot be null, so it starts at DateTime.MinValue; every
    /// measured value is nullable and starts as null.
    /// </summary>
    public class RasatRawObservationRow
    {
            public int LineNumber { get; set; }
            public int SetupNo { get; set; }
            public string StationId { get; set; }
            public string PointId { get; set; }
            public DateTime Date { get; set; }

            public double? HzAngleGon { get; set; }
            public double? VAngleGon { get; set; }
            public double? SlopeDistance { get; set; }
            public double? HorizontalDistance { get; set; }
            public bool IsStationRow { get; set; }
            public double? HeightDifference { get; set; }
            public double? PrismHeight { get; set; }

            public string Source { get; set; }
            public string Note { get; set; }

            public RasatRawObservationRow()
            {
                LineNumber = 0;
                SetupNo = 0;
                StationId = "";
                PointId = "";
                Date = DateTime.MinValue;

                HzAngleGon = null;
                VAngleGon = null;
                SlopeDistance = null;
                HorizontalDistance = null;
                IsStationRow = false;
                HeightDifference = null;
                PrismHeight = null;

                Source = "";
                Note = "";
            }
        }

    /// <summary>
    /// Result of reducing raw rows. RawObservationCount and FirstLineNumber start at 0, and the
    /// measured and averaged values start as null.
    /// </summary>
    public class RasatReducedObservationRow
    {
            public int SetupNo { get; set; }
            public string SN { get; set; }
            public string DN { get; set; }
            public string BN { get; set; }
            public DateTime Date { get; set; }

            public double? YA { get; set; }
            public double? VA { get; set; }
            public double? YM { get; set; }

            public double? OrtalamaEgikMesafe { get; set; }
            public double? OrtalamaKotFarki { get; set; }
            public double? OrtalamaPrizmaYuksekligi { get; set; }
            public int RawObservationCount { get; set; }
            public int FirstLineNumber { get; set; }

            public string Source { get; set; }
            public string Note { get; set; }

            public RasatReducedObservationRow()
            {
                SetupNo = 0;
                SN = "";
                DN = "";
                BN = "";
                Date = DateTime.MinValue;

                YA = null;
                VA = null;
                YM = null;

                OrtalamaEgikMesafe = null;
                OrtalamaKotFarki = null;
                OrtalamaPrizmaYuksekligi = null;
                RawObservationCount = 0;
                FirstLineNumber = 0;

                Source = "";
                Note = "";
                Source = "";
                Note = "";
            }

            /// <summary>
            /// Copies SN, DN, BN, Date, YA, YM, Source and Note only; VA, SetupNo, the averages and
            /// the counts are not carried over. A null siteName or setName becomes "".
            /// </summary>
            public RasatImportRow ToImportRow(string siteName, string setName)
            {
                RasatImportRow row = new RasatImportRow();

                row.SiteName = siteName ?? "";
                row.SetName = setName ?? "";
                row.SN = this.SN;
                row.DN = this.DN;
                row.BN = this.BN;
                row.Date = this.Date;
                row.YA = this.YA;
                row.YM = this.YM;
                row.Source = this.Source;
                row.Note = this.Note;

                return row;
            }
        }

    /// <summary>
    /// Settings for the reduction. Each default is set on its own, so changing FullCircleGon does
    /// not change HalfCircleGon or FaceToleranceGon.
    /// </summary>
    public class RasatReductionOptions
    {
            public double FullCircleGon { get; set; }
            public double HalfCircleGon { get; set; }
            public double FaceToleranceGon { get; set; }

            public int AnglePrecision { get; set; }
            public int VerticalAnglePrecision { get; set; }
            public int DistancePrecision { get; set; }

            public bool UseInputHorizontalDistanceIfAvailable { get; set; }
            public bool CalculateHorizontalDistanceFromSlopeAndVertical { get; set; }

            public bool KeepPointIdAsIs { get; set; }
            public bool StripPointSuffixAfterUnderscore { get; set; }

            public bool CompareDateOnly { get; set; }

            public RasatReductionOptions()
            {
                FullCircleGon = 400.0;
                HalfCircleGon = 200.0;
                FaceToleranceGon = 0.0099;

                AnglePrecision = 4;
                VerticalAnglePrecision = 4;
                DistancePrecision = 3;

                UseInputHorizontalDistanceIfAvailable = true;
                CalculateHorizontalDistanceFromSlopeAndVertical = true;

                KeepPointIdAsIs = true;
                StripPointSuffixAfterUnderscore = false;

                CompareDateOnly = true;
            }

            /// <summary>
            /// Returns a new instance with the constructor defaults on every call, so changing one
            /// returned object never affects another.
            /// </summary>
            public static RasatReductionOptions CreateDefault()
            {
                return new RasatReductionOptions();
            }
        }

    /// <summary>
    /// Collects reduced rows together with warning and error messages. All three lists start empty.
    /// </summary>
    public class RasatReductionResult
    {
            public List<RasatReducedObservationRow> Rows { get; set; }
            public List<string> Warnings { get; set; }
            public List<string> Errors { get; set; }

            public RasatReductionResult()
            {
                Rows = new List<RasatReducedObservationRow>();
                Warnings = new List<string>();
                Errors = new List<string>();
            }

            /// <summary>
            /// True only when Errors is non-null and holds at least one entry; warnings never make
            /// it true.
            /// </summary>
            [XmlIgnore]
            public bool HasError
            {
                get { return Errors != null && Errors.Count > 0; }
            }

            /// <summary>
            /// A null list counts as 0. For example, 12 rows, no errors and 2 warnings give
            /// "İndirgenmiş satır: 12, Hata: 0, Uyarı: 2".
            /// </summary>
            public string GetSummaryText()
            {
                return "İndirgenmiş satır: " + (Rows == null ? 0 : Rows.Count) +
                       ", Hata: " + (Errors == null ? 0 : Errors.Count) +
                       ", Uyarı: " + (Warnings == null ? 0 : Warnings.Count);
            }

            /// <summary>
            /// Null Rows returns an empty list, and null entries are skipped. Order is kept, and
            /// every row gets the same site and set names through ToImportRow.
            /// </summary>
            public List<RasatImportRow> ToImportRows(string siteName, string setName)
            {
                List<RasatImportRow> list = new List<RasatImportRow>();

                if (Rows == null) return list;

                foreach (RasatReducedObservationRow row in Rows)
                {
                    if (row == null) continue;
                    list.Add(row.ToImportRow(siteName, setName));
                }

                return list;
            }
        }

    /// <summary>
    /// Values for one station setup. The string fields start as "", and the numeric fields are
    /// nullable and start as null.
    /// </summary>
    public class RasatTrimbleStationSetup
    {
            public int OrderNo { get; set; }
            public string StationName { get; set; }
            public double? InstrumentHeight { get; set; }
            public string BacksightPointName { get; set; }
            public double? Temperature { get; set; }
            public double? Pressure { get; set; }
            public string SourceFileName { get; set; }

            public RasatTrimbleStationSetup()
            {
                StationName = "";
                BacksightPointName = "";
                SourceFileName = "";
            }
        }

    /// <summary>
    /// Target height statistics for one station and target; ObservationCount and SetupNo start at
    /// 0.
    /// </summary>
    public class RasatTrimbleTargetHeight
    {
            public int OrderNo { get; set; }
            public int SetupNo { get; set; }
            public string StationName { get; set; }
            public string TargetName { get; set; }
            public double? AverageTargetHeight { get; set; }
            public double? MinimumTargetHeight { get; set; }
            public double? MaximumTargetHeight { get; set; }
            public int ObservationCount { get; set; }

            public RasatTrimbleTargetHeight()
            {
                SetupNo = 0;
                StationName = "";
                TargetName = "";
            }
        }

    /// <summary>
    /// A point's coordinates and elevation. AxisSwapSuggested starts as false, and the strings
    /// start as "".
    /// </summary>
    public class RasatTrimbleCoordinateSnapshot
    {
            public int OrderNo { get; set; }
            public string PointName { get; set; }
            public double? ReportedEasting { get; set; }
            public double? ReportedNorthing { get; set; }
            public double? Elevation { get; set; }
            public string SourceKind { get; set; }
            public string StationName { get; set; }
            public bool AxisSwapSuggested { get; set; }

            public RasatTrimbleCoordinateSnapshot()
            {
                PointName = "";
                SourceKind = "";
                StationName = "";
                AxisSwapSuggested = false;
            }
        }
}
