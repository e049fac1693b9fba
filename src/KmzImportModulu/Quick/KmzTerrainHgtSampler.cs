/*
 * Samples terrain height from SRTM .hgt tiles kept in one folder, which is fixed by whichever tile
 * file the constructor is given. Elevation turns a latitude and longitude into a tile name and
 * fractional grid coordinates, then lets that tile interpolate between its four surrounding posts.
 * Each tile is opened once, on first use, and cached by name, and a tile that is not found is
 * cached as null so the folder is searched only once. Dispose closes every open tile.
 */
using System;
using System.Globalization;
using System.IO;

namespace _valmeTia.KmzImportModulu.Quick
{
    internal sealed class KmzTerrainHgtSampler : IDisposable
    {
        /// <summary>
        /// Keyed by tile file name, compared without case; a null value means that tile was looked
        /// for and not found.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, Tile> tiles =
            new System.Collections.Generic.Dictionary<string, Tile>(StringComparer.OrdinalIgnoreCase);
        private readonly string folder;

        internal KmzTerrainHgtSampler(string anyTileFile)
        {
            if (string.IsNullOrWhiteSpace(anyTileFile) || !File.Exists(anyTileFile) ||
                !string.Equals(Path.GetExtension(anyTileFile), ".hgt", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Geçerli bir SRTM .HGT dosyası seçin.");
            // Only the folder is kept; other tiles are looked up beside the chosen file.
            folder = Path.GetDirectoryName(Path.GetFullPath(anyTileFile));
        }

        internal double? Elevation(double latitude, double longitude)
        {
            if (double.IsNaN(latitude) || double.IsNaN(longitude) ||
                Math.Abs(latitude) > 90 || Math.Abs(longitude) > 180) return null;
            // Tiles are named by their south-west corner, so floor is used: latitude 40.25 and
            // longitude 29.5 give N40E029.hgt, and latitude -12.3 floors to -13 and gives S13.
            int baseLat = (int)Math.Floor(latitude);
            int baseLon = (int)Math.Floor(longitude);
            string name = (baseLat >= 0 ? "N" : "S") +
                          Math.Abs(baseLat).ToString("00", CultureInfo.InvariantCulture) +
                          (baseLon >= 0 ? "E" : "W") +
                          Math.Abs(baseLon).ToString("000", CultureInfo.InvariantCulture) + ".hgt";

            Tile tile;
            if (!tiles.TryGetValue(name, out tile))
            {
                string path = Path.Combine(folder, name);
                if (!File.Exists(path))
                {
                    // Case-insensitive fallback for file systems where File.Exists would miss a
                    // file whose name differs only in case.
                    foreach (string candidate in Directory.GetFiles(folder, "*.hgt"))
                        if (string.Equals(Path.GetFileName(candidate), name, StringComparison.OrdinalIgnoreCase))
                        {
                            path = candidate;
                            break;
                        }
                }
                tile = File.Exists(path) ? new Tile(path) : null;
                tiles.Add(name, tile);
            }
            if (tile == null) return null;

            // Row 0 is the north edge, so y counts down from baseLat + 1. With a 1201 tile, 40.25
            // N 29.5 E gives x = 0.5 × 1200 = 600 and y = 0.75 × 1200 = 900.
            double x = (longitude - baseLon) * (tile.Dimension - 1);
            double y = (baseLat + 1 - latitude) * (tile.Dimension - 1);
            return tile.Bilinear(x, y);
        }

        public void Dispose()
        {
            foreach (Tile tile in tiles.Values)
                if (tile != null) tile.Dispose();
            tiles.Clear();
        }

        private sealed class Tile : IDisposable
        {
            private readonly FileStream stream;
            private readonly BinaryReader reader;
            internal int Dimension { get; private set; }

            internal Tile(string path)
            {
                long length = new FileInfo(path).Length;
                // Only the two square SRTM sizes of 16-bit posts are accepted: 1201 (3 arc-second)
                // and 3601 (1 arc-second).
                int dimension = length == 1201L * 1201L * 2 ? 1201 : length == 3601L * 3601L * 2 ? 3601 : 0;
                if (dimension == 0)
                    throw new InvalidDataException("Desteklenmeyen HGT boyutu: " + Path.GetFileName(path) +
                                                   ". 1201x1201 veya 3601x3601 gerekiyor.");
                Dimension = dimension;
                stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                reader = new BinaryReader(stream);
            }

            private short ReadCell(int row, int col)
            {
                // Posts are stored row by row at two bytes each, so the byte offset is 2 × (row ×
                // Dimension + col).
                stream.Seek(2L * ((long)row * Dimension + col), SeekOrigin.Begin);
                int high = reader.ReadByte(), low = reader.ReadByte();
                // HGT samples are big-endian and signed: the bytes 0xFF 0x38 give -200.
                return (short)((high << 8) | low);
            }

            internal double? Bilinear(double x, double y)
            {
                const double edgeTolerance = 1e-6;
                // Coordinates that are slightly outside the tile through rounding are clamped
                // below; anything further out gives null.
                if (x < -edgeTolerance || y < -edgeTolerance ||
                    x > Dimension - 1 + edgeTolerance || y > Dimension - 1 + edgeTolerance) return null;
                x = Math.Max(0, Math.Min(Dimension - 1, x));
                y = Math.Max(0, Math.Min(Dimension - 1, y));
                int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
                // On the last row or column x1 equals x0, and the fraction there is 0, so no post
                // past the edge is read.
                int x1 = Math.Min(Dimension - 1, x0 + 1), y1 = Math.Min(Dimension - 1, y0 + 1);
                double fx = x - x0, fy = y - y0;
                short z00 = ReadCell(y0, x0), z10 = ReadCell(y0, x1), z01 = ReadCell(y1, x0), z11 = ReadCell(y1, x1);
                // short.MinValue is the SRTM void marker; if any of the four posts is void, no
                // height is returned.
                if (z00 == short.MinValue || z10 == short.MinValue ||
                    z01 == short.MinValue || z11 == short.MinValue) return null;
                // Weights come from the fractions: at x = 600.25 and y = 900, fx = 0.25 and fy =
                // 0, so the result is 0.75 × z00 + 0.25 × z10.
                return (z00 * (1 - fx) * (1 - fy)) + (z10 * fx * (1 - fy)) + (z01 * (1 - fx) * fy) + (z11 * fx * fy);
            }

            public void Dispose()
            {
                reader.Dispose();
                stream.Dispose();
            }
        }
    }
}
