using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace _valmeTia
{
    /// <summary>Opens the LAS triangle form behind the surface licence (slot 0), one window at a time.</summary>
    public static class LasModuleLauncher
    {
        public static void OpenLicensed()
        {
            Class6.OpenIfLicensed(0, () => new LasToTriangleForm());
        }
    }

    /// <summary>The LAS 1.0–1.4 public header block.</summary>
    public sealed class LasHeader
    {
        public string FilePath { get; set; }
        public string VersionText { get; set; }
        public byte PointDataRecordFormat { get; set; }
        public ushort PointDataRecordLength { get; set; }
        public uint OffsetToPointData { get; set; }
        public ulong PointCount { get; set; }
        public bool IsCompressed { get; set; }
        public double ScaleX { get; set; }
        public double ScaleY { get; set; }
        public double ScaleZ { get; set; }
        public double OffsetX { get; set; }
        public double OffsetY { get; set; }
        public double OffsetZ { get; set; }
        public double MinX { get; set; }
        public double MaxX { get; set; }
        public double MinY { get; set; }
        public double MaxY { get; set; }
        public double MinZ { get; set; }
        public double MaxZ { get; set; }
    }

    public static class LasHeaderReader
    {
        public static LasHeader Read(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) throw new FileNotFoundException("LAS dosyası bulunamadı.", path);
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                if (reader.BaseStream.Length < 227 || Encoding.ASCII.GetString(reader.ReadBytes(4)) != "LASF")
                    throw new InvalidDataException("Geçerli bir LAS dosyası değil: " + path);
                reader.BaseStream.Position = 24;
                byte major = reader.ReadByte(), minor = reader.ReadByte();
                if (major != 1 || minor > 4) throw new InvalidDataException("Desteklenmeyen LAS sürümü: " + major + "." + minor);
                reader.BaseStream.Position = 96;
                var header = new LasHeader { FilePath = path, VersionText = major + "." + minor };
                header.OffsetToPointData = reader.ReadUInt32();
                reader.ReadUInt32();
                byte format = reader.ReadByte();
                // LAZ files mark the point format with the high bits.
                header.IsCompressed = (format & 0xC0) != 0;
                header.PointDataRecordFormat = (byte)(format & 0x3F);
                header.PointDataRecordLength = reader.ReadUInt16();
                header.PointCount = reader.ReadUInt32();
                reader.BaseStream.Position = 131;
                header.ScaleX = reader.ReadDouble(); header.ScaleY = reader.ReadDouble(); header.ScaleZ = reader.ReadDouble();
                header.OffsetX = reader.ReadDouble(); header.OffsetY = reader.ReadDouble(); header.OffsetZ = reader.ReadDouble();
                header.MaxX = reader.ReadDouble(); header.MinX = reader.ReadDouble();
                header.MaxY = reader.ReadDouble(); header.MinY = reader.ReadDouble();
                header.MaxZ = reader.ReadDouble(); header.MinZ = reader.ReadDouble();
                if (minor >= 4 && reader.BaseStream.Length >= 255)
                {
                    reader.BaseStream.Position = 247;
                    ulong count = reader.ReadUInt64();
                    if (count > 0) header.PointCount = count;
                }
                if (header.PointDataRecordFormat > 10 || header.PointDataRecordLength < 20)
                    throw new InvalidDataException("Geçersiz LAS nokta kaydı: format " + header.PointDataRecordFormat + ", uzunluk " + header.PointDataRecordLength);
                return header;
            }
        }
    }

    public sealed class LasGridOptions
    {
        public string InputLasPath { get; set; }
        public string OutputDwgPath { get; set; }
        public string LayerName { get; set; }
        public double GridSizeX { get; set; }
        public double GridSizeY { get; set; }
        public bool RoundOriginToGrid { get; set; }
        public bool GroundClassOnly { get; set; }
        public LasCellElevationMode ElevationMode { get; set; }
        public int MinimumPointsPerCell { get; set; }
        public double MaximumPlanarTriangleEdge { get; set; }
        public double MaximumElevationDifference { get; set; }
        public bool AllowSingleTriangleCells { get; set; }
        public int MaximumGridCellCount { get; set; }
        public long MaximumTriangleCount { get; set; }
        public int DwgWriteBatchSize { get; set; }
        public bool OverwriteOutput { get; set; }
    }

    public sealed class LasProgressInfo
    {
        public string Stage { get; set; }
        public string Message { get; set; }
        public int Percent { get; set; }
        public ulong Current { get; set; }
        public ulong Total { get; set; }
    }

    /// <summary>The points binned to one grid node while the file is read.</summary>
    internal sealed class LasCellAccumulator
    {
        internal LasGridNode Node;
        internal int Count;
        internal double Sum, Min = double.MaxValue, Max = double.MinValue, NearestDistance = double.MaxValue, NearestZ;
    }

    public sealed class LasGridModel
    {
        public LasGridOptions Options { get; set; }
        public LasHeader Header { get; set; }
        public Dictionary<long, LasGridNode> Nodes { get; set; }
        public ulong AcceptedPointCount { get; set; }
        internal static long Key(int ix, int iy) => ((long)ix << 32) | (uint)iy;
    }

    public sealed class LasDwgWriteResult
    {
        public string OutputPath { get; set; }
        public long TriangleCount { get; set; }
        public int GridNodeCount { get; set; }
        public ulong AcceptedPointCount { get; set; }
    }

    /// <summary>Reads the point records and bins them to the nodes of a regular grid.</summary>
    public static class LasGridProcessor
    {
        public static LasGridModel Process(LasHeader header, LasGridOptions options, Action<LasProgressInfo> progress, CancellationToken cancellationToken)
        {
            if (header.IsCompressed) throw new NotSupportedException("Sıkıştırılmış LAZ dosyası desteklenmiyor; önce LAS'a açın.");
            if (options.GridSizeX <= 0 || options.GridSizeY <= 0) throw new ArgumentException("Karelaj aralığı sıfırdan büyük olmalıdır.");
            double originX = options.RoundOriginToGrid ? Math.Floor(header.MinX / options.GridSizeX) * options.GridSizeX : header.MinX;
            double originY = options.RoundOriginToGrid ? Math.Floor(header.MinY / options.GridSizeY) * options.GridSizeY : header.MinY;
            var nodes = new Dictionary<long, LasCellAccumulator>();
            ulong accepted = 0;
            int classOffset = header.PointDataRecordFormat >= 6 ? 16 : 15;
            using (var reader = new BinaryReader(File.OpenRead(header.FilePath)))
            {
                var record = new byte[header.PointDataRecordLength];
                reader.BaseStream.Position = header.OffsetToPointData;
                for (ulong i = 0; i < header.PointCount; i++)
                {
                    if ((i & 0xFFFF) == 0)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        progress?.Invoke(new LasProgressInfo { Stage = "LAS_OKUMA", Message = "LAS noktaları okunuyor... " + i.ToString("N0"), Current = i, Total = header.PointCount, Percent = (int)(i * 100 / Math.Max(1UL, header.PointCount)) });
                    }
                    if (reader.Read(record, 0, record.Length) < record.Length) break;
                    int classification = header.PointDataRecordFormat >= 6 ? record[classOffset] : record[classOffset] & 0x1F;
                    if (options.GroundClassOnly && classification != 2) continue;
                    double x = BitConverter.ToInt32(record, 0) * header.ScaleX + header.OffsetX;
                    double y = BitConverter.ToInt32(record, 4) * header.ScaleY + header.OffsetY;
                    double z = BitConverter.ToInt32(record, 8) * header.ScaleZ + header.OffsetZ;
                    int ix = (int)Math.Round((x - originX) / options.GridSizeX), iy = (int)Math.Round((y - originY) / options.GridSizeY);
                    long key = LasGridModel.Key(ix, iy);
                    LasCellAccumulator node;
                    if (!nodes.TryGetValue(key, out node))
                    {
                        if (options.MaximumGridCellCount > 0 && nodes.Count >= options.MaximumGridCellCount)
                            throw new InvalidOperationException("Grid düğümü limiti aşıldı (" + options.MaximumGridCellCount.ToString("N0") + "). Karelaj aralığını büyütün.");
                        node = new LasCellAccumulator { Node = new LasGridNode { IndexX = ix, IndexY = iy, X = originX + ix * options.GridSizeX, Y = originY + iy * options.GridSizeY } };
                        nodes.Add(key, node);
                    }
                    double d = (x - node.Node.X) * (x - node.Node.X) + (y - node.Node.Y) * (y - node.Node.Y);
                    node.Count++; node.Sum += z; node.Min = Math.Min(node.Min, z); node.Max = Math.Max(node.Max, z);
                    if (d < node.NearestDistance) { node.NearestDistance = d; node.NearestZ = z; }
                    accepted++;
                }
            }
            progress?.Invoke(new LasProgressInfo { Stage = "GRID", Message = "Grid düğümleri hesaplanıyor...", Percent = 100 });
            var result = new Dictionary<long, LasGridNode>();
            foreach (var pair in nodes)
            {
                var n = pair.Value;
                if (n.Count < Math.Max(1, options.MinimumPointsPerCell)) continue;
                n.Node.SourcePointCount = n.Count;
                n.Node.Z = options.ElevationMode == LasCellElevationMode.Minimum ? n.Min
                    : options.ElevationMode == LasCellElevationMode.Maximum ? n.Max
                    : options.ElevationMode == LasCellElevationMode.Average ? n.Sum / n.Count
                    : n.NearestZ;
                result.Add(pair.Key, n.Node);
            }
            return new LasGridModel { Options = options, Header = header, Nodes = result, AcceptedPointCount = accepted };
        }
    }

    /// <summary>Two triangles per full grid cell (one where a corner is missing, when allowed), within the edge and height limits.</summary>
    public static class LasTriangulator
    {
        public static IEnumerable<LasTriangle> Enumerate(LasGridModel model, CancellationToken cancellationToken)
        {
            var keys = new List<long>(model.Nodes.Keys);
            keys.Sort();
            int n = 0;
            foreach (long key in keys)
            {
                if ((++n & 0xFFF) == 0) cancellationToken.ThrowIfCancellationRequested();
                var a = model.Nodes[key];
                LasGridNode b, c, d;
                var corners = new List<LasGridNode> { a };
                if (model.Nodes.TryGetValue(LasGridModel.Key(a.IndexX + 1, a.IndexY), out b)) corners.Add(b);
                if (model.Nodes.TryGetValue(LasGridModel.Key(a.IndexX + 1, a.IndexY + 1), out c)) corners.Add(c);
                if (model.Nodes.TryGetValue(LasGridModel.Key(a.IndexX, a.IndexY + 1), out d)) corners.Add(d);
                if (corners.Count == 4)
                {
                    if (Accept(model.Options, a, b, c)) yield return new LasTriangle { A = a, B = b, C = c };
                    if (Accept(model.Options, a, c, d)) yield return new LasTriangle { A = a, B = c, C = d };
                }
                else if (corners.Count == 3 && model.Options.AllowSingleTriangleCells && Accept(model.Options, corners[0], corners[1], corners[2]))
                    yield return new LasTriangle { A = corners[0], B = corners[1], C = corners[2] };
            }
        }

        private static bool Accept(LasGridOptions o, LasGridNode a, LasGridNode b, LasGridNode c)
        {
            if (o.MaximumPlanarTriangleEdge > 0)
                foreach (var e in new[] { new[] { a, b }, new[] { b, c }, new[] { c, a } })
                    if (Math.Sqrt((e[0].X - e[1].X) * (e[0].X - e[1].X) + (e[0].Y - e[1].Y) * (e[0].Y - e[1].Y)) > o.MaximumPlanarTriangleEdge) return false;
            if (o.MaximumElevationDifference > 0 && Math.Max(a.Z, Math.Max(b.Z, c.Z)) - Math.Min(a.Z, Math.Min(b.Z, c.Z)) > o.MaximumElevationDifference) return false;
            return true;
        }
    }
}
