/*
 * Plain data classes for the Rasat store and for bringing rows into it. They cover the store
 * itself and its metadata, control points, poligon chains, TrigNivelman elevations, import audits
 * with their rows, and the input, options and result of an import. Constructors set string members
 * to empty and list members to new lists, so a new object has no null strings or lists. Date
 * stamps either start at DateTime.Now in local time or stay at DateTime.MinValue. The only
 * behaviour beyond storage is RasatImportOptions.CreateDefault.
 */
using System;
using System.Collections.Generic;

namespace _valmeTia.RasatModulu.Models
{
    /// <summary>
    /// The whole Rasat store: sets, periods, measurements and what is derived from them. It is
    /// saved as one XmlSerializer payload (RasatPayloadSerializer), so every member is a public
    /// get/set property and every list starts empty.
    /// </summary>
    public class RasatDatabase
    {
        /// <summary>
        /// Meta starts as a new RasatDatabaseMeta, so a new database has schema version 1.
        /// </summary>
        public RasatDatabaseMeta Meta { get; set; }
        /// <summary>
        /// The network adapter finds sets here by Id and matches summaries to them through SetId.
        /// </summary>
        public List<RasatSet> Sets { get; set; }
        public List<RasatPeriod> Periods { get; set; }
        public List<RasatMeasurement> Measurements { get; set; }
        public List<RasatOverride> Overrides { get; set; }
        public List<RasatSummary> Summaries { get; set; }
        /// <summary>
        /// When a network is built, control points are matched to point names after trimming and
        /// ignoring case, and only active ones count.
        /// </summary>
        public List<RasatControlPoint> ControlPoints { get; set; }
        public List<RasatPoligonChainDefinition> PoligonChains { get; set; }
        public List<RasatTrigNivelmanElevation> TrigNivelmanElevations { get; set; }
        public List<RasatImportAudit> ImportAudits { get; set; }

        public RasatDatabase()
        {
            Meta = new RasatDatabaseMeta();
            Sets = new List<RasatSet>();
            Periods = new List<RasatPeriod>();
            Measurements = new List<RasatMeasurement>();
            Overrides = new List<RasatOverride>();
            Summaries = new List<RasatSummary>();
            ControlPoints = new List<RasatControlPoint>();
            PoligonChains = new List<RasatPoligonChainDefinition>();
            TrigNivelmanElevations = new List<RasatTrigNivelmanElevation>();
            ImportAudits = new List<RasatImportAudit>();
        }
    }

    /// <summary>
    /// Bookkeeping for the store as a whole: identity, schema version, revision and the last save.
    /// </summary>
    public class RasatDatabaseMeta
    {
        public string DatabaseGuid { get; set; }
        public int SchemaVersion { get; set; }
        public long Revision { get; set; }
        /// <summary>
        /// Left unset, LastSavedAt holds DateTime.MinValue, the default value of the struct.
        /// </summary>
        public DateTime LastSavedAt { get; set; }
        public string LastSavedBy { get; set; }
        public string LastChecksum { get; set; }

        public RasatDatabaseMeta()
        {
            // A new meta starts at schema version 1 and revision 0, with empty text fields.
            DatabaseGuid = "";
            SchemaVersion = 1;
            LastSavedBy = "";
            LastChecksum = "";
        }
    }

    /// <summary>A fixed or approximate coordinate; X is the northing, Y the easting.</summary>
    public class RasatControlPoint
    {
        public int Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// The network adapter copies X, Y and Z unchanged into the matching network point.
        /// </summary>
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        /// <summary>
        /// In the network, Approximate points become free; every other kind becomes fixed in X and
        /// Y.
        /// </summary>
        public RasatCoordinatePointKind PointKind { get; set; }
        public bool IsActive { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }

        public RasatControlPoint()
        {
            Name = "";
            // Points start active; an inactive point is ignored when the network is built.
            IsActive = true;
            CreatedAt = DateTime.Now;
            UpdatedAt = DateTime.Now;
        }
    }

    /// <summary>An ordered chain of station-target legs, possibly from several sets.</summary>
    public class RasatPoligonChainDefinition
    {
        public int Id { get; set; }
        public int SetId { get; set; }
        public int PoligonAktarTipi { get; set; }
        public string Name { get; set; }
        public bool IsDefault { get; set; }
        /// <summary>
        /// Each item carries its own OrderNo and SourceSetId, so legs can come from sets other than
        /// SetId.
        /// </summary>
        public List<RasatPoligonChainItem> Items { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }

        public RasatPoligonChainDefinition()
        {
            Name = "";
            Items = new List<RasatPoligonChainItem>();
            CreatedAt = DateTime.Now;
            UpdatedAt = DateTime.Now;
        }
    }

    /// <summary>
    /// One leg of a poligon chain, named by its SN, DN and BN values.
    /// </summary>
    public class RasatPoligonChainItem
    {
        /// <summary>
        /// The leg's position within the chain.
        /// </summary>
        public int OrderNo { get; set; }
        public int SourceSetId { get; set; }
        public int PointId { get; set; }
        public string SN { get; set; }
        public string DN { get; set; }
        public string BN { get; set; }

        public RasatPoligonChainItem()
        {
            SN = "";
            DN = "";
            BN = "";
        }
    }

    /// <summary>
    /// An elevation stored for one point of a poligon chain, together with the control-point names
    /// and direction of that chain.
    /// </summary>
    public class RasatTrigNivelmanElevation
    {
        public int Id { get; set; }
        public int SetId { get; set; }
        public int PoligonChainId { get; set; }
        public string PoligonChainName { get; set; }
        public string PointName { get; set; }
        /// <summary>
        /// Elevation always has a value (0 when unset), while CalculatedElevation and
        /// AdjustedElevation start as null until they are set.
        /// </summary>
        public double Elevation { get; set; }
        public double? CalculatedElevation { get; set; }
        public double? AdjustedElevation { get; set; }
        public RasatTrigNivelmanElevationKind ElevationKind { get; set; }
        public string StartControlPointName { get; set; }
        public string EndControlPointName { get; set; }
        public bool ChainReversed { get; set; }
        public DateTime SavedAt { get; set; }

        public RasatTrigNivelmanElevation()
        {
            PoligonChainName = "";
            PointName = "";
            StartControlPointName = "";
            EndControlPointName = "";
            SavedAt = DateTime.Now;
        }
    }

    /// <summary>The rows of one imported observation file as they were read, kept for the vertical (trig) work.</summary>
    public class RasatImportAudit
    {
        public int Id { get; set; }
        public int SetId { get; set; }
        public int PeriodId { get; set; }
        public string FileName { get; set; }
        public string FormatName { get; set; }
        public string PreviewKind { get; set; }
        public DateTime ImportedAt { get; set; }
        public List<RasatImportAuditRow> Rows { get; set; }
        public List<RasatTrimbleStationSetup> TrimbleStationSetups { get; set; }
        public List<RasatTrimbleTargetHeight> TrimbleTargetHeights { get; set; }

        public RasatImportAudit()
        {
            FileName = "";
            FormatName = "";
            PreviewKind = "";
            ImportedAt = DateTime.Now;
            // All three lists start empty.
            Rows = new List<RasatImportAuditRow>();
            TrimbleStationSetups = new List<RasatTrimbleStationSetup>();
            TrimbleTargetHeights = new List<RasatTrimbleTargetHeight>();
        }
    }

    /// <summary>One reduced target row; the values stay text as shown, and are parsed where used.</summary>
    public class RasatImportAuditRow
    {
        public int OrderNo { get; set; }
        public int SetupNo { get; set; }
        public string Station { get; set; }
        public string Target { get; set; }
        public string VAMean { get; set; }
        public string VAAllSets { get; set; }
        public string VAFace1 { get; set; }
        public string VAFace2 { get; set; }
        public string DistanceMean { get; set; }
        public string DistanceFace1 { get; set; }
        public string DistanceFace2 { get; set; }
        public string LeicaP1 { get; set; }
        public string LeicaP2 { get; set; }
        public string LeicaP3 { get; set; }
        public string LeicaP4 { get; set; }
        public string LeicaP5 { get; set; }
        /// <summary>
        /// Every Use flag starts true and IsDeleted starts false, so a new row and all its faces
        /// and readings count until a flag is changed. LeicaP1 has no flag of its own.
        /// </summary>
        public bool UseRow { get; set; }
        public bool IsDeleted { get; set; }
        public bool UseVAFace1 { get; set; }
        public bool UseVAFace2 { get; set; }
        public bool UseDistanceFace1 { get; set; }
        public bool UseDistanceFace2 { get; set; }
        public bool UseLeicaP2 { get; set; }
        public bool UseLeicaP3 { get; set; }
        public bool UseLeicaP4 { get; set; }
        public bool UseLeicaP5 { get; set; }

        public RasatImportAuditRow()
        {
            // Each text field starts empty rather than null, so "no value" means an empty string.
            Station = "";
            Target = "";
            VAMean = "";
            VAAllSets = "";
            VAFace1 = "";
            VAFace2 = "";
            DistanceMean = "";
            DistanceFace1 = "";
            DistanceFace2 = "";
            LeicaP1 = "";
            LeicaP2 = "";
            LeicaP3 = "";
            LeicaP4 = "";
            LeicaP5 = "";
            UseRow = true;
            UseVAFace1 = true;
            UseVAFace2 = true;
            UseDistanceFace1 = true;
            UseDistanceFace2 = true;
            UseLeicaP2 = true;
            UseLeicaP3 = true;
            UseLeicaP4 = true;
            UseLeicaP5 = true;
        }
    }

    /// <summary>One row to import: set (by id or site/set name), SN/DN/BN, date, YA and YM.</summary>
    public class RasatImportRow
    {
        public int? SetId { get; set; }
        public string SiteName { get; set; }
        public string SetName { get; set; }
        public string SN { get; set; }
        public string DN { get; set; }
        public string BN { get; set; }
        /// <summary>
        /// Date is not nullable; left unset it is DateTime.MinValue.
        /// </summary>
        public DateTime Date { get; set; }
        /// <summary>
        /// YA and YM are nullable, so a row can carry a direction, a distance or both.
        /// </summary>
        public double? YA { get; set; }
        public double? YM { get; set; }
        public RasatDistanceScaleState DistanceScaleState { get; set; }
        public string Source { get; set; }
        public string Note { get; set; }

        public RasatImportRow()
        {
            SiteName = "";
            SetName = "";
            SN = "";
            DN = "";
            BN = "";
            Source = "";
            Note = "";
        }
    }

    /// <summary>
    /// Switches for what an import may create or overwrite.
    /// </summary>
    public class RasatImportOptions
    {
        public bool CreateMissingSet { get; set; }
        public bool CreateMissingPoint { get; set; }
        public bool CreateMissingPeriod { get; set; }
        public bool UpdateExistingMeasurement { get; set; }
        public bool CompareDateOnly { get; set; }

        public static RasatImportOptions CreateDefault()
        {
            // A plain constructor leaves every option false; CreateDefault switches all five on.
            return new RasatImportOptions
            {
                CreateMissingSet = true,
                CreateMissingPoint = true,
                CreateMissingPeriod = true,
                UpdateExistingMeasurement = true,
                CompareDateOnly = true
            };
        }
    }

    /// <summary>
    /// Counts and messages gathered while an import runs.
    /// </summary>
    public class RasatImportResult
    {
        public int AddedSetCount { get; set; }
        public int AddedPointCount { get; set; }
        public int AddedPeriodCount { get; set; }
        public int AddedMeasurementCount { get; set; }
        public int UpdatedMeasurementCount { get; set; }
        public int SkippedRowCount { get; set; }
        public List<string> Errors { get; set; }
        public List<string> Warnings { get; set; }

        public RasatImportResult()
        {
            // Counters start at zero and both message lists start empty, so entries can be added
            // directly.
            Errors = new List<string>();
            Warnings = new List<string>();
        }
    }
}
