/*
 * Writes a gridded LAS model as a LandXML 1.2 TIN surface: one P element per grid node and one F
 * element per triangle from LasTriangulator, with point ids derived from each node's grid indices.
 * Write first scans all nodes into a GridIdLayout. This is needed because the elevation range goes
 * on the Definition element before any point is written, and points and faces must share one id
 * mapping. Output streams to a temporary file that replaces the target only once the document is
 * complete, and any exception deletes that file. Progress covers the 70–100 percent band.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;

namespace _valmeTia
{
    /// <summary>
    /// Summary returned by Write; the node and accepted point counts are copied from the model as
    /// they stand.
    /// </summary>
    public sealed class LasLandXmlWriteResult
    {
        public string OutputPath { get; set; }
        public string SurfaceName { get; set; }
        public long TriangleCount { get; set; }
        public int GridNodeCount { get; set; }
        public ulong AcceptedPointCount { get; set; }
    }

    public static class LasLandXmlWriter
    {
        private const string LandXmlNamespace = "http://www.landxml.org/schema/LandXML-1.2";

        public static LasLandXmlWriteResult Write(
            LasGridModel model,
            string outputXmlPath,
            string surfaceName,
            bool overwrite,
            Action<LasProgressInfo> progress,
            CancellationToken cancellationToken)
        {
            if (model == null) throw new ArgumentNullException("model");
            ValidateOutputPath(outputXmlPath, overwrite);
            // Requiring three nodes also keeps BuildGridIdLayout from seeing an empty set, where
            // its minima and maxima would stay at their start values.
            if (model.Nodes == null || model.Nodes.Count < 3)
                throw new InvalidOperationException("LandXML yüzeyi için yeterli grid düğümü bulunamadı.");
            // A blank name falls back to the output file name without extension, so site.xml gives
            // site.
            if (string.IsNullOrWhiteSpace(surfaceName)) surfaceName = Path.GetFileNameWithoutExtension(outputXmlPath);

            string directory = Path.GetDirectoryName(outputXmlPath);
            if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);

            string temporaryPath = BuildTemporaryPath(outputXmlPath);
            TryDelete(temporaryPath);
            // Built before the try and before XmlWriter.Create, so a failure or cancellation here
            // leaves no temporary file to clean up.
            GridIdLayout layout = BuildGridIdLayout(model, cancellationToken);
            long triangleCount = 0;

            try
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                // UTF-8 without a byte order mark, and no indentation, keep large point lists
                // compact.
                settings.Encoding = new UTF8Encoding(false);
                settings.Indent = false;
                settings.CloseOutput = true;
                settings.CheckCharacters = true;

                using (XmlWriter writer = XmlWriter.Create(temporaryPath, settings))
                {
                    writer.WriteStartDocument();
                    StartElement(writer, "LandXML");
                    writer.WriteAttributeString("version", "1.2");
                    // Local date and time, formatted with the invariant culture so digits and
                    // separators do not vary with machine settings.
                    writer.WriteAttributeString("date", DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("time", DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("language", "English");
                    writer.WriteAttributeString("readOnly", "false");

                    WriteUnits(writer);
                    WriteApplication(writer);

                    StartElement(writer, "Surfaces");
                    StartElement(writer, "Surface");
                    writer.WriteAttributeString("name", surfaceName);
                    writer.WriteAttributeString("desc", "zennorel.NET LAS karelajli TIN - " + Path.GetFileName(model.Header.FilePath));

                    StartElement(writer, "Definition");
                    writer.WriteAttributeString("surfType", "TIN");
                    writer.WriteAttributeString("elevMin", Format(layout.MinimumZ));
                    writer.WriteAttributeString("elevMax", Format(layout.MaximumZ));

                    WritePoints(writer, model, layout, progress, cancellationToken);
                    // The triangle sequence is enumerated once, here, after all points; its count
                    // decides whether the surface is kept.
                    triangleCount = WriteFaces(writer, model, layout, progress, cancellationToken);
                    if (triangleCount == 0)
                    {
                        // Thrown inside the writer's using; the catch below deletes the partial
                        // temporary file.
                        throw new InvalidOperationException(
                            "Seçilen eşiklerle LandXML'e yazılabilecek geçerli üçgen üretilemedi. Maksimum kenar/kot farkı ayarlarını kontrol edin.");
                    }

                    writer.WriteEndElement(); // Definition
                    writer.WriteEndElement(); // Surface
                    writer.WriteEndElement(); // Surfaces
                    writer.WriteEndElement(); // LandXML
                    writer.WriteEndDocument();
                }

                cancellationToken.ThrowIfCancellationRequested();
                ReplaceOutput(temporaryPath, outputXmlPath, overwrite);
                if (progress != null)
                {
                    progress(new LasProgressInfo
                    {
                        Stage = "TAMAMLANDI",
                        Message = "LandXML yüzeyi oluşturuldu.",
                        Percent = 100,
                        Current = (ulong)Math.Max(0, triangleCount),
                        Total = (ulong)Math.Max(0, triangleCount)
                    });
                }

                return new LasLandXmlWriteResult 
                { 
                    OutputPath = outputXmlPath, 
                    SurfaceName = surfaceName, 
                    TriangleCount = triangleCount, 
                    GridNodeCount = model.Nodes.Count, 
                    AcceptedPointCount = model.AcceptedPointCount 
                };
            }
            catch
            {
                TryDelete(temporaryPath);
                throw;
            }
        }

        /// <summary>
        /// Fixed metric unit block; coordinates are written without conversion, so they are
        /// declared as metres.
        /// </summary>
        private static void WriteUnits(XmlWriter writer)
        {
            StartElement(writer, "Units");
            StartElement(writer, "Metric");
            writer.WriteAttributeString("areaUnit", "squareMeter");
            writer.WriteAttributeString("linearUnit", "meter");
            writer.WriteAttributeString("volumeUnit", "cubicMeter");
            writer.WriteAttributeString("temperatureUnit", "celsius");
            writer.WriteAttributeString("pressureUnit", "milliBars");
            writer.WriteAttributeString("angularUnit", "decimal degrees");
            writer.WriteAttributeString("directionUnit", "decimal degrees");
            writer.WriteEndElement(); // Metric
            writer.WriteEndElement(); // Units
        }

        private static void WriteApplication(XmlWriter writer)
        {
            StartElement(writer, "Application");
            writer.WriteAttributeString("name", "zennorel.NET");
            writer.WriteAttributeString("manufacturer", "zennorel.NET");
            writer.WriteAttributeString("version", "LAS Surface Export");
            writer.WriteAttributeString("manufacturerURL", "https://zennorel.example");
            writer.WriteEndElement(); // Application
        }

        private static void WritePoints(
            XmlWriter writer,
            LasGridModel model,
            GridIdLayout layout,
            Action<LasProgressInfo> progress,
            CancellationToken cancellationToken)
        {
            StartElement(writer, "Pnts");
            int written = 0;
            int total = model.Nodes.Count;
            // Points follow the order of the model's node collection. Ids come from grid indices
            // rather than from position, so no sorting is needed.
            foreach (KeyValuePair<long, LasGridNode> pair in model.Nodes)
            {
                // The mask test checks cancellation at written 0, 4096, 8192 and so on, rather
                // than on every node.
                if ((written & 4095) == 0) cancellationToken.ThrowIfCancellationRequested();
                LasGridNode node = pair.Value;
                long pointId = GetPointId(node, layout);
                StartElement(writer, "P");
                writer.WriteAttributeString("id", pointId.ToString(CultureInfo.InvariantCulture));
                // Y before X, matching the LandXML northing, easting, elevation order for point
                // text.
                writer.WriteString(Format(node.Y) + " " + Format(node.X) + " " + Format(node.Z));
                writer.WriteEndElement();
                written++;
                // Reported every 25,000 nodes and once at the last node, filling 70–80 percent.
                // With 100,000 nodes, after 50,000 nodePercent is 50 and Percent is 70 + 5 = 75.
                if (progress != null && (written % 25000 == 0 || written == total))
                {
                    int nodePercent = total == 0 ? 100 : (int)Math.Min(100, Math.Round(written * 100.0 / total));
                    progress(new LasProgressInfo
                    {
                        Stage = "XML_NOKTA",
                        Message = "LandXML yüzey noktaları yazılıyor... " + written.ToString("N0"),
                        Current = (ulong)written,
                        Total = (ulong)Math.Max(1, total),
                        Percent = 70 + (int)Math.Round(nodePercent * 0.10)
                    });
                }
            }
            writer.WriteEndElement(); // Pnts
        }

        private static long WriteFaces(
            XmlWriter writer,
            LasGridModel model,
            GridIdLayout layout,
            Action<LasProgressInfo> progress,
            CancellationToken cancellationToken)
        {
            StartElement(writer, "Faces");
            long written = 0;
            // Nominal total of two triangles per node, used only for the progress figures.
            long estimatedTotal = Math.Max(1L, model.Nodes.Count * 2L);
            foreach (LasTriangle triangle in LasTriangulator.Enumerate(model, cancellationToken))
            {
                if ((written & 4095L) == 0L) cancellationToken.ThrowIfCancellationRequested();
                written++;
                // written already counts the current triangle, so exactly MaximumTriangleCount
                // faces are allowed and the throw comes before the next F is written.
                if (written > model.Options.MaximumTriangleCount)
                {
                    throw new InvalidOperationException(
                        "Üçgen limiti aşıldı (" + model.Options.MaximumTriangleCount.ToString("N0") + "). Karelaj aralığını büyütün.");
                }

                // Uses the same layout as WritePoints, so each F references the P ids of its
                // vertices, provided those vertices lie within the scanned index range.
                long id1 = GetPointId(triangle.A, layout);
                long id2 = GetPointId(triangle.B, layout);
                long id3 = GetPointId(triangle.C, layout);
                StartElement(writer, "F");
                writer.WriteString(
                    id1.ToString(CultureInfo.InvariantCulture) + " " +
                    id2.ToString(CultureInfo.InvariantCulture) + " " +
                    id3.ToString(CultureInfo.InvariantCulture));
                writer.WriteEndElement();

                // Faces report only on multiples of 25,000, filling 80–98 percent. With 40,000
                // nodes the nominal total is 80,000, so 25,000 faces give 80 + round(5.625) = 86.
                if (progress != null && (written % 25000L == 0L))
                {
                    double fraction = Math.Min(1.0, (double)written / (double)estimatedTotal);
                    progress(new LasProgressInfo
                    {
                        Stage = "XML_UCGEN",
                        Message = "LandXML TIN üçgenleri yazılıyor... " + written.ToString("N0"),
                        Current = (ulong)Math.Max(0L, written),
                        Total = (ulong)Math.Max(1L, estimatedTotal),
                        Percent = 80 + (int)Math.Round(fraction * 18.0)
                    });
                }
            }
            writer.WriteEndElement(); // Faces
            return written;
        }

        /// <summary>
        /// One pass finds the smallest and largest IndexX, IndexY and Z. Width and height are the
        /// inclusive index spans, so IndexX 10..12 gives width 3. Their product, the number of ids
        /// the layout can hand out, must fit in a long; a checked multiply turns overflow into
        /// InvalidOperationException. Height is used only for that check and is not stored.
        /// </summary>
        private static GridIdLayout BuildGridIdLayout(LasGridModel model, CancellationToken cancellationToken)
        {
            int minimumIndexX = int.MaxValue;
            int maximumIndexX = int.MinValue;
            int minimumIndexY = int.MaxValue;
            int maximumIndexY = int.MinValue;
            double minimumZ = double.MaxValue;
            double maximumZ = double.MinValue;
            int scanned = 0;

            foreach (KeyValuePair<long, LasGridNode> pair in model.Nodes)
            {
                if ((scanned & 4095) == 0) cancellationToken.ThrowIfCancellationRequested();
                LasGridNode node = pair.Value;
                if (node.IndexX < minimumIndexX) minimumIndexX = node.IndexX;
                if (node.IndexX > maximumIndexX) maximumIndexX = node.IndexX;
                if (node.IndexY < minimumIndexY) minimumIndexY = node.IndexY;
                if (node.IndexY > maximumIndexY) maximumIndexY = node.IndexY;
                if (node.Z < minimumZ) minimumZ = node.Z;
                if (node.Z > maximumZ) maximumZ = node.Z;
                scanned++;
            }

            long width = (long)maximumIndexX - (long)minimumIndexX + 1L;
            long height = (long)maximumIndexY - (long)minimumIndexY + 1L;
            if (width <= 0 || height <= 0)
                throw new InvalidOperationException("LandXML grid indis aralığı geçersiz.");
            try { if (checked(width * height) <= 0) throw new OverflowException(); }
            catch (OverflowException) { throw new InvalidOperationException("Grid indis aralığı LandXML nokta kimliği üretmek için çok büyük. Karelajı büyütün veya daha küçük bir alan kullanın."); }

            return new GridIdLayout
            {
                MinimumIndexX = minimumIndexX,
                MinimumIndexY = minimumIndexY,
                Width = width,
                MinimumZ = minimumZ,
                MaximumZ = maximumZ
            };
        }

        /// <summary>
        /// Row-major id starting at 1: (IndexY − MinimumIndexY) × Width + (IndexX − MinimumIndexX)
        /// + 1. With minima 10 and 5 and Width 3, node (11, 6) gives 1 × 3 + 1 + 1 = 5. Distinct
        /// index pairs get distinct ids, and overflow at any step becomes
        /// InvalidOperationException.
        /// </summary>
        private static long GetPointId(LasGridNode node, GridIdLayout layout)
        {
            try
            {
                long difference = checked((long)node.IndexY - (long)layout.MinimumIndexY);
                long shifted = checked((long)node.IndexX - (long)layout.MinimumIndexX);
                return checked(difference * layout.Width + shifted + 1L);
            }
            catch (OverflowException)
            {
                throw new InvalidOperationException("LandXML nokta kimliği Int64 sınırını aştı.");
            }
        }

        /// <summary>
        /// Every element uses the LandXML 1.2 namespace with no prefix. The writer declares it once
        /// as the default namespace on the root, and child elements inherit it.
        /// </summary>
        private static void StartElement(XmlWriter writer, string localName)
        {
            writer.WriteStartElement(null, localName, LandXmlNamespace);
        }

        /// <summary>
        /// Invariant culture, up to 15 decimals with trailing zeros dropped and no digit grouping:
        /// 12.5 gives "12.5" and 100.0 gives "100".
        /// </summary>
        private static string Format(double value)
        {
            return value.ToString("0.###############", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Requires a non-blank path with a .xml extension in any letter case, and no existing file
        /// unless overwrite is set.
        /// </summary>
        private static void ValidateOutputPath(string outputXmlPath, bool overwrite)
        {
            if (string.IsNullOrWhiteSpace(outputXmlPath)) throw new ArgumentException("Çıktı XML yolu boş olamaz.");
            if (!string.Equals(Path.GetExtension(outputXmlPath), ".xml", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("LandXML çıktı dosyasının uzantısı .xml olmalıdır.");
            if (File.Exists(outputXmlPath) && !overwrite)
            {
                throw new IOException("Çıktı XML zaten mevcut. Üzerine yaz seçeneğini etkinleştirin veya mevcut XML'i yeniden adlandırın.");
            }
        }

        /// <summary>
        /// A temporary name in the output folder: site.xml gives site.1e1_tmp_&lt;32 hex
        /// digits&gt;.xml.
        /// </summary>
        private static string BuildTemporaryPath(string outputPath)
        {
            string directory = Path.GetDirectoryName(outputPath);
            string baseName = Path.GetFileNameWithoutExtension(outputPath);
            string tempName = baseName + ".1e1_tmp_" + Guid.NewGuid().ToString("N") + ".xml";
            return string.IsNullOrWhiteSpace(directory) ? tempName : Path.Combine(directory, tempName);
        }

        /// <summary>
        /// An existing output is renamed to a GUID-named backup, the temporary file is moved in,
        /// and the backup is deleted. If that move fails and the output is gone, the backup is
        /// restored before rethrowing.
        /// </summary>
        private static void ReplaceOutput(string tempPath, string outputPath, bool overwrite)
        {
            if (!File.Exists(outputPath))
            {
                File.Move(tempPath, outputPath);
                return;
            }

            if (!overwrite) throw new IOException("Çıktı XML zaten mevcut: " + outputPath);
            string backupPath = outputPath + ".1e1_backup_" + Guid.NewGuid().ToString("N") + ".xml";
            File.Move(outputPath, backupPath);
            try
            {
                File.Move(tempPath, outputPath);
                TryDelete(backupPath);
            }
            catch
            {
                if (!File.Exists(outputPath) && File.Exists(backupPath)) File.Move(backupPath, outputPath);
                throw;
            }
        }

        /// <summary>
        /// A cleanup helper that never throws; a blank path or missing file does nothing.
        /// </summary>
        private static void TryDelete(string path)
        {
            try { if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) File.Delete(path); }
            catch { }
        }

        /// <summary>
        /// Filled by BuildGridIdLayout. The index minima and row width feed GetPointId, and the Z
        /// range fills elevMin and elevMax.
        /// </summary>
        private sealed class GridIdLayout
        {
            public int MinimumIndexX;
            public int MinimumIndexY;
            public long Width;
            public double MinimumZ;
            public double MaximumZ;
        }
    }
}
