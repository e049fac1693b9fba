/*
 * Holds one pipe record's object handles and attributes as strings, and packs them into two joined
 * strings through DbHandleUtils. CombinedData carries seven handles in fixed positions, and
 * TopologyData carries a hat handle and two vertex indices. Writing and parsing CombinedData must
 * keep the same position order.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace _valmeTia
{
    /// <summary>
    /// PolyHandle, PipeType, Diameter and BlockName are in neither serialized string, so they must
    /// be stored or set elsewhere.
    /// </summary>
    public class BoruRecord
    {
        // Existing combined data handles
        public string PolyHandle { get; set; }
        public string StartHandle { get; set; }
        public string EndHandle { get; set; }
        public string DiameterMtextHandle { get; set; }
        public string L2DMtextHandle { get; set; }
        public string L3DMtextHandle { get; set; }
        public string SlopeMtextHandle { get; set; }
        public string ArrowHandle { get; set; }

        // Pipe type and other attributes
        public string PipeType { get; set; }
        public double Diameter { get; set; }
        public string BlockName { get; set; }

        // New topology data
        public string TopoHatHandle { get; set; }
        public int TopoStartVertex { get; set; }
        public int TopoEndVertex { get; set; }

        // Raw strings as loaded from attributes
        public string CombinedData { get; set; }
        public string TopologyData { get; set; }

        // Serialize this record to CombinedData format
        public string ToCombinedDataString()
        {
            // Each null handle becomes an empty string, so all seven slots still reach Join in
            // order; a record with only StartHandle still fills slot 0 and six empty slots.
            return DbHandleUtils.Join(new string[] {
                StartHandle ?? string.Empty,
                EndHandle ?? string.Empty,
                DiameterMtextHandle ?? string.Empty,
                L2DMtextHandle ?? string.Empty,
                L3DMtextHandle ?? string.Empty,
                SlopeMtextHandle ?? string.Empty,
                ArrowHandle ?? ""
            });
        }

        // Parse CombinedData into fields (tolerant to missing parts)
        public void ParseCombinedData(string combined)
        {
            // Null, empty or whitespace input returns early and leaves every field as it was,
            // without clearing anything.
            if (string.IsNullOrWhiteSpace(combined)) return;
            var parts = DbHandleUtils.Split(combined);
            // Indices match ToCombinedDataString's order. With fewer than seven parts only the
            // leading fields change, and any parts past the seventh are ignored.
            if (parts.Length > 0) StartHandle = parts[0];
            if (parts.Length > 1) EndHandle = parts[1];
            if (parts.Length > 2) DiameterMtextHandle = parts[2];
            if (parts.Length > 3) L2DMtextHandle = parts[3];
            if (parts.Length > 4) L3DMtextHandle = parts[4];
            if (parts.Length > 5) SlopeMtextHandle = parts[5];
            if (parts.Length > 6) ArrowHandle = parts[6];
        }

        // Serialize topology into TopologyData format
        public string ToTopologyDataString()
        {
            // Without a hat handle the result is empty, even when vertex numbers are set.
            if (string.IsNullOrWhiteSpace(TopoHatHandle)) return string.Empty;
            // For example, handle "A1" with vertices 0 and 3 joins the three parts "A1", "0" and
            // "3".
            return DbHandleUtils.Join(new string[] { TopoHatHandle, TopoStartVertex.ToString(), TopoEndVertex.ToString() });
        }
    }
}
