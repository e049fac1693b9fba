using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;

namespace _valmeTia
{
	/// <summary>
	/// Describes one export run: the corridor baseline and station range to sample at the given
	/// interval, plus the codes and options that shape the output file.
	/// </summary>
	internal sealed class CorridorLeicaLandXmlExportRequest
	{
		public ObjectId CorridorId;
		public int BaselineIndex;
		public double StartStation;
		public double EndStation;
		public double Interval;
		public string SurfaceName;
		public List<string> LinkCodes;
		public Dictionary<string, string> PointCodeMap;
		public bool WriteGlobalCodelistFile;
		public string CodelistName;
		public bool IncludeCriticalStations;
		public bool IncludeAllExistingStations;
		public bool WriteRoadRunnerInterpolation;
		/// <summary>
		/// These three options default to on, so callers must switch them off explicitly.
		/// </summary>
		public bool UseFeatureLineVertexNames = true;
		public bool WritePointCodes = true;
		public bool WriteOneE1LinkLayerGeometry = true;
		public string OutputPath;
	}

	/// <summary>
	/// Counts reported after an export. Skipped stations are those that were requested but produced
	/// no section.
	/// </summary>
	internal sealed class CorridorLeicaLandXmlExportResult
	{
		public int RequestedStationCount;
		public int SectionCount;
		public int SkippedStationCount;
		public int FeatureLineTrackCount;
		public int CodelistCodeCount;
		public string CodelistPath;
	}
}
