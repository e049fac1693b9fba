/*
 * Writes a solid mesh model into a ZIP package holding a JSON manifest, a binary vertex table and
 * a binary triangle table. It then reopens the file to confirm that all three entries exist and
 * that the binary entries have the expected byte lengths. The ZIP types are reached through the
 * nested ZipReflection helper, which loads System.IO.Compression by name and calls ZipArchive
 * members by reflection. Reflected calls wrap their exceptions in TargetInvocationException, so
 * both writing and validation unwrap them and rethrow them as InvalidDataException. The manifest
 * text is assembled by hand with a fixed key order and culture-invariant numbers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using Autodesk.AutoCAD.Geometry;

namespace _valmeTia.MobileSolidExport
{
    internal static class OneE1SolidPackageWriter
    {
        /// <summary>
        /// Fixed entry names; Write creates entries and ValidatePackage looks them up under exactly
        /// these names.
        /// </summary>
        private const string ManifestName = "manifest.json";
        private const string VerticesName = "vertices.bin";
        private const string TrianglesName = "triangles.bin";
        /// <summary>
        /// Full assembly name passed to Assembly.Load in ZipReflection.Open.
        /// </summary>
        private const string CompressionAssemblyName = "System.IO.Compression, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089";

        /// <summary>
        /// Rejects a null model, a blank path, or a model with fewer than three vertices or no
        /// triangles before touching the file system. Any existing file at the path is deleted so
        /// the package is always written fresh. Validation runs only after the archive and file
        /// stream have been closed.
        /// </summary>
        public static void Write(string path, OneE1SolidModel model)
        {
            if (model == null) throw new ArgumentNullException("model");
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Çıktı yolu boş.", "path");
            if (model.Vertices.Count < 3 || model.Triangles.Count < 1) throw new InvalidOperationException("1E1SOLID için yeterli geometri yok.");

            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
            // Deleting first lets FileMode.CreateNew succeed below; CreateNew still throws if the
            // file reappears in between.
            if (File.Exists(path)) File.Delete(path);

            // Blank or null metadata gets defaults: name Solid, units meter, winding OUTWARD, and
            // empty strings for Epsg, Wkt and Source. Components and face groups are copied into
            // new lists.
            OneE1SolidManifest manifest = new OneE1SolidManifest
            {
                Name = string.IsNullOrWhiteSpace(model.Name) ? "Solid" : model.Name,
                Units = model.Units ?? "meter",
                Epsg = model.Epsg ?? string.Empty,
                Wkt = model.Wkt ?? string.Empty,
                Source = model.Source ?? string.Empty,
                Winding = string.IsNullOrWhiteSpace(model.Winding) ? "OUTWARD" : model.Winding,
                VertexCount = model.Vertices.Count,
                TriangleCount = model.Triangles.Count,
                Components = new List<OneE1SolidComponent>(model.Components),
                FaceGroups = new List<OneE1SolidFaceGroup>(model.FaceGroups)
            };

            try
            {
                using (FileStream output = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                {
                    // The archive is opened in Create mode with leaveOpen false, so disposing it
                    // also closes the file stream. That disposal writes the ZIP directory, which
                    // must happen before ValidatePackage reads the file.
                    ZipReflection archive = ZipReflection.Open(output, "Create");
                    using (archive.Archive as IDisposable)
                    {
                        // The manifest uses Optimal compression and the binary tables use Fastest.
                        // Each entry stream is closed by its using block before the next entry is
                        // created, because ZipArchive in Create mode allows only one open entry
                        // stream at a time.
                        object manifestEntry = archive.CreateEntry(ManifestName, "Optimal");
                        // The manifest text is written as UTF-8 without a byte order mark.
                        using (Stream manifestStream = archive.OpenEntry(manifestEntry))
                        using (StreamWriter writer = new StreamWriter(manifestStream, new UTF8Encoding(false)))
                            writer.Write(BuildManifestJson(manifest));

                        object verticesEntry = archive.CreateEntry(VerticesName, "Fastest");
                        using (Stream verticesStream = archive.OpenEntry(verticesEntry))
                        using (BinaryWriter writer = new BinaryWriter(verticesStream))
                            for (int i = 0; i < model.Vertices.Count; i++)
                            {
                                // Each vertex is the doubles X, Y and Z, written little-endian by
                                // BinaryWriter in list order, for 24 bytes per vertex.
                                Point3d v = model.Vertices[i];
                                writer.Write(v.X);
                                writer.Write(v.Y);
                                writer.Write(v.Z);
                            }

                        object trianglesEntry = archive.CreateEntry(TrianglesName, "Fastest");
                        using (Stream trianglesStream = archive.OpenEntry(trianglesEntry))
                        using (BinaryWriter writer = new BinaryWriter(trianglesStream))
                            for (int i = 0; i < model.Triangles.Count; i++)
                            {
                                // Each triangle record is A, B, C, ComponentId and FaceGroupId in
                                // that order; ValidatePackage expects each record to total 20
                                // bytes.
                                OneE1SolidTriangle t = model.Triangles[i];
                                writer.Write(t.A);
                                writer.Write(t.B);
                                writer.Write(t.C);
                                writer.Write(t.ComponentId);
                                writer.Write(t.FaceGroupId);
                            }
                    }
                }
            }
            catch (TargetInvocationException ex)
            {
                // Only exceptions wrapped by reflected calls are caught here; the inner
                // exception's message is kept, and the exception itself is attached as the cause.
                Exception inner = ex.InnerException ?? ex;
                throw new InvalidDataException("1E1SOLID ZIP paketi oluşturulamadı: " + inner.Message, inner);
            }

            ValidatePackage(path, model.Vertices.Count, model.Triangles.Count);
        }

        /// <summary>
        /// Emits the manifest as indented JSON with keys in a fixed order. Every scalar field line
        /// ends with a comma because the Components and FaceGroups arrays follow.
        /// </summary>
        private static string BuildManifestJson(OneE1SolidManifest manifest)
        {
            StringBuilder sb = new StringBuilder(1024);
            sb.AppendLine("{");
            AppendJsonString(sb, "Format", manifest.Format, true, 2);
            AppendJsonNumber(sb, "Version", manifest.Version, true, 2);
            AppendJsonString(sb, "Name", manifest.Name, true, 2);
            AppendJsonString(sb, "Units", manifest.Units, true, 2);
            AppendJsonString(sb, "Epsg", manifest.Epsg, true, 2);
            AppendJsonString(sb, "Wkt", manifest.Wkt, true, 2);
            AppendJsonString(sb, "Source", manifest.Source, true, 2);
            AppendJsonString(sb, "Winding", manifest.Winding, true, 2);
            AppendJsonNumber(sb, "VertexCount", manifest.VertexCount, true, 2);
            AppendJsonNumber(sb, "TriangleCount", manifest.TriangleCount, true, 2);

            sb.Append("  ").Append('"').Append("Components").Append('"').Append(": [").AppendLine();
            // A null list is written as an empty array.
            List<OneE1SolidComponent> components = manifest.Components ?? new List<OneE1SolidComponent>();
            for (int i = 0; i < components.Count; i++)
            {
                OneE1SolidComponent c = components[i];
                sb.Append("    { ").Append('"').Append("Id").Append('"').Append(": ").Append(c.Id.ToString(CultureInfo.InvariantCulture));
                sb.Append(", ").Append('"').Append("Name").Append('"').Append(": ").Append('"').Append(EscapeJson(c.Name ?? string.Empty)).Append('"').Append(" }");
                // A comma follows every element except the last; with two components, only the
                // first gets one.
                if (i < components.Count - 1) sb.Append(',');
                sb.AppendLine();
            }
            // The Components array closes with a comma because FaceGroups follows; FaceGroups is
            // the last key and closes without one.
            sb.Append("  ],").AppendLine();

            sb.Append("  ").Append('"').Append("FaceGroups").Append('"').Append(": [").AppendLine();
            List<OneE1SolidFaceGroup> groups = manifest.FaceGroups ?? new List<OneE1SolidFaceGroup>();
            for (int i = 0; i < groups.Count; i++)
            {
                OneE1SolidFaceGroup g = groups[i];
                sb.Append("    { ").Append('"').Append("Id").Append('"').Append(": ").Append(g.Id.ToString(CultureInfo.InvariantCulture));
                sb.Append(", ").Append('"').Append("ComponentId").Append('"').Append(": ").Append(g.ComponentId.ToString(CultureInfo.InvariantCulture));
                sb.Append(", ").Append('"').Append("Name").Append('"').Append(": ").Append('"').Append(EscapeJson(g.Name ?? string.Empty)).Append('"').Append(" }");
                if (i < groups.Count - 1) sb.Append(',');
                sb.AppendLine();
            }
            sb.Append("  ]").AppendLine();
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// Writes one quoted name and quoted value pair at the given indent, escaping the value and
        /// treating null as empty.
        /// </summary>
        private static void AppendJsonString(StringBuilder sb, string name, string value, bool comma, int indent)
        {
            sb.Append(' ', indent).Append('"').Append(name).Append('"').Append(": ").Append('"').Append(EscapeJson(value ?? string.Empty)).Append('"');
            if (comma) sb.Append(',');
            sb.AppendLine();
        }

        /// <summary>
        /// Numbers are formatted with the invariant culture, so the text does not change with the
        /// machine's regional settings.
        /// </summary>
        private static void AppendJsonNumber(StringBuilder sb, string name, int value, bool comma, int indent)
        {
            sb.Append(' ', indent).Append('"').Append(name).Append('"').Append(": ").Append(value.ToString(CultureInfo.InvariantCulture));
            if (comma) sb.Append(',');
            sb.AppendLine();
        }

        private static string EscapeJson(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            StringBuilder sb = new StringBuilder(value.Length + 16);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '"': sb.Append("\\\""); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reopens the written file read-only and checks that all three entries exist and that the
        /// uncompressed sizes match the counts: 24 bytes per vertex and 20 per triangle. For
        /// example, 100 vertices and 50 triangles expect 2400 and 1000 bytes.
        /// </summary>
        private static void ValidatePackage(string path, int vertexCount, int triangleCount)
        {
            try
            {
                using (FileStream input = File.OpenRead(path))
                {
                    ZipReflection archive = ZipReflection.Open(input, "Read");
                    using (archive.Archive as IDisposable)
                    {
                        object manifestEntry = archive.GetEntry(ManifestName);
                        object verticesEntry = archive.GetEntry(VerticesName);
                        object trianglesEntry = archive.GetEntry(TrianglesName);
                        if (manifestEntry == null || verticesEntry == null || trianglesEntry == null) throw new InvalidDataException("1E1SOLID paket doğrulaması başarısız: zorunlu entry eksik.");
                        // Long multiplication keeps large counts from overflowing int.
                        long expectedVertices = vertexCount * 24L;
                        long expectedTriangles = triangleCount * 20L;
                        if (archive.GetEntryLength(verticesEntry) != expectedVertices) throw new InvalidDataException("vertices.bin boyutu beklenen değerle uyuşmuyor.");
                        if (archive.GetEntryLength(trianglesEntry) != expectedTriangles) throw new InvalidDataException("triangles.bin boyutu beklenen değerle uyuşmuyor.");
                    }
                }
            }
            catch (TargetInvocationException ex)
            {
                Exception inner = ex.InnerException ?? ex;
                throw new InvalidDataException("1E1SOLID ZIP paketi doğrulanamadı: " + inner.Message, inner);
            }
        }

        /// <summary>
        /// Wraps a ZipArchive instance together with its reflected CreateEntry(string,
        /// CompressionLevel) and GetEntry(string) methods. Callers can then work with entries
        /// without a compile-time reference to System.IO.Compression.
        /// </summary>
        private sealed class ZipReflection
        {
            private readonly Type _archiveType;
            private readonly Type _compressionLevelType;
            private readonly MethodInfo _createEntryWithLevel;
            private readonly MethodInfo _getEntry;
            public object Archive { get; private set; }

            private ZipReflection(object archive, Type archiveType, Type compressionLevelType, MethodInfo createEntryWithLevel, MethodInfo getEntry)
            {
                Archive = archive;
                _archiveType = archiveType;
                _compressionLevelType = compressionLevelType;
                _createEntryWithLevel = createEntryWithLevel;
                _getEntry = getEntry;
            }

            /// <summary>
            /// Loads the compression assembly and resolves the archive, mode and compression level
            /// types; GetType with true throws if a type cannot be resolved. It then constructs the
            /// archive over the stream with leaveOpen false and the mode named by modeName, such as
            /// Create or Read.
            /// </summary>
            public static ZipReflection Open(Stream stream, string modeName)
            {
                Assembly asm = Assembly.Load(CompressionAssemblyName);
                Type archiveType = asm.GetType("System.IO.Compression.ZipArchive", true);
                Type modeType = asm.GetType("System.IO.Compression.ZipArchiveMode", true);
                Type compressionLevelType = asm.GetType("System.IO.Compression.CompressionLevel", true);
                ConstructorInfo ctor = archiveType.GetConstructor(new Type[] { typeof(Stream), modeType, typeof(bool) });
                if (ctor == null) throw new InvalidDataException("ZIP arşiv yapıcısı bulunamadı.");
                object mode = Enum.Parse(modeType, modeName);
                object archive = ctor.Invoke(new object[] { stream, mode, false });
                MethodInfo createEntry = archiveType.GetMethod("CreateEntry", new Type[] { typeof(string), compressionLevelType });
                MethodInfo getEntry = archiveType.GetMethod("GetEntry", new Type[] { typeof(string) });
                // If either method cannot be found, the archive already constructed is disposed
                // before throwing, so the caller never receives a half-usable wrapper.
                if (createEntry == null || getEntry == null)
                {
                    (archive as IDisposable)?.Dispose();
                    throw new InvalidDataException("ZIP entry API'si bulunamadı.");
                }
                return new ZipReflection(archive, archiveType, compressionLevelType, createEntry, getEntry);
            }

            /// <summary>
            /// The level name is parsed against CompressionLevel, so Enum.Parse throws for any name
            /// that enum does not define.
            /// </summary>
            public object CreateEntry(string name, string compressionLevelName)
            {
                object level = Enum.Parse(_compressionLevelType, compressionLevelName);
                return _createEntryWithLevel.Invoke(Archive, new object[] { name, level });
            }

            /// <summary>
            /// Returns null when no entry has that name, which ValidatePackage checks for.
            /// </summary>
            public object GetEntry(string name)
            {
                return _getEntry.Invoke(Archive, new object[] { name });
            }

            /// <summary>
            /// Open is looked up on the entry's runtime type on every call, since entries are
            /// handled as plain objects.
            /// </summary>
            public Stream OpenEntry(object entry)
            {
                if (entry == null) throw new ArgumentNullException("entry");
                MethodInfo openMethod = entry.GetType().GetMethod("Open", Type.EmptyTypes);
                if (openMethod == null) throw new InvalidDataException("ZIP entry açılamadı.");
                return (Stream)openMethod.Invoke(entry, null);
            }

            /// <summary>
            /// Length is the entry's uncompressed size, read by reflection and converted to long.
            /// </summary>
            public long GetEntryLength(object entry)
            {
                if (entry == null) throw new ArgumentNullException("entry");
                PropertyInfo lengthProperty = entry.GetType().GetProperty("Length");
                if (lengthProperty == null) throw new InvalidDataException("ZIP entry uzunluğu okunamadı.");
                return Convert.ToInt64(lengthProperty.GetValue(entry, null));
            }
        }
    }
}
