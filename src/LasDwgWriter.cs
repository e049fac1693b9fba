/*
 * Streams triangles from LasTriangulator for a gridded LAS model into a new side database as
 * 3DFACE entities on one layer, adds a summary Xrecord, and saves to a temporary DWG before moving
 * it onto the requested output path. Write is the entry point: it validates and normalizes the
 * options, ensures the layer, commits faces in batches of DwgWriteBatchSize per transaction, and
 * reports progress in the 70–100 percent band. Any exception, cancellation included, deletes the
 * temporary file. An existing output is replaced only after the new drawing has been fully saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace _valmeTia
{
    public static class LasDwgWriter
    {
        public static LasDwgWriteResult Write(
            LasGridModel model,
            Action<LasProgressInfo> progress,
            CancellationToken cancellationToken)
        {
            if (model == null) throw new ArgumentNullException("model");

            LasGridOptions options = model.Options;
            // Runs before any file work. Besides throwing on bad paths, it writes defaults back
            // into the caller's options object: the layer name and a batch size of at least 1000.
            ValidateOutput(options);

            string directory = Path.GetDirectoryName(options.OutputDwgPath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // The drawing is saved to this GUID-named file in the output folder first, so a
            // half-written DWG never sits at the output path.
            string temporaryPath = BuildTemporaryPath(options.OutputDwgPath);
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }

            long triangleCount = 0;

            try
            {
                // Side database with default drawing contents and no editor document, so it is
                // filled and saved without touching the drawing open in AutoCAD.
                using (Database database = new Database(true, true))
                {
                    database.Insunits = UnitsValue.Meters;
                    EnsureLayer(database, options.LayerName);

                    // The enumerator is driven by hand so that one sequence can be split across
                    // many transactions. The using disposes it on every exit path, including the
                    // limit and cancellation exceptions.
                    using (IEnumerator<LasTriangle> triangles = LasTriangulator.Enumerate(model, cancellationToken).GetEnumerator())
                    {
                        bool hasMoreTriangles = true;

                        // Each pass opens one transaction and writes up to DwgWriteBatchSize
                        // faces. hasMoreTriangles turns false inside the inner loop when the
                        // sequence ends, which ends this loop once that batch is committed. If the
                        // last batch filled exactly, one more pass runs, commits an empty
                        // transaction and reports progress again.
                        while (hasMoreTriangles)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            int writtenInBatch = 0;

                            using (Transaction transaction = database.TransactionManager.StartTransaction())
                            {
                                BlockTable blockTable = (BlockTable)transaction.GetObject(
                                    database.BlockTableId,
                                    OpenMode.ForRead);

                                BlockTableRecord modelSpace = (BlockTableRecord)transaction.GetObject(
                                    blockTable[BlockTableRecord.ModelSpace],
                                    OpenMode.ForWrite);

                                while (writtenInBatch < options.DwgWriteBatchSize)
                                {
                                    cancellationToken.ThrowIfCancellationRequested();
                                    hasMoreTriangles = triangles.MoveNext();
                                    if (!hasMoreTriangles)
                                    {
                                        break;
                                    }

                                    LasTriangle triangle = triangles.Current;
                                    // A 3DFACE takes four corners, so the third vertex is repeated
                                    // as the fourth to form a triangle. The flags make the first
                                    // three edges visible and the closing edge between the two
                                    // equal corners invisible.
                                    Face face = new Face(
                                        ToPoint3d(triangle.A),
                                        ToPoint3d(triangle.B),
                                        ToPoint3d(triangle.C),
                                        ToPoint3d(triangle.C),
                                        true,
                                        true,
                                        true,
                                        false);

                                    face.SetDatabaseDefaults(database);
                                    face.Layer = options.LayerName;
                                    modelSpace.AppendEntity(face);
                                    transaction.AddNewlyCreatedDBObject(face, true);

                                    writtenInBatch++;
                                    triangleCount++;
                                    // Checked after the face is appended, so the limit is passed
                                    // by one before the throw. Nothing partial survives, because
                                    // the database is never saved and the catch removes the
                                    // temporary file.
                                    if (triangleCount > options.MaximumTriangleCount)
                                    {
                                        throw new InvalidOperationException(
                                            "Üçgen limiti aşıldı (" +
                                            options.MaximumTriangleCount.ToString("N0") +
                                            "). Karelaj aralığını büyütün.");
                                    }
                                }

                                // One commit per batch keeps each transaction bounded: with a
                                // batch of 1000 and 2500 triangles, there are commits of 1000,
                                // 1000 and 500.
                                transaction.Commit();
                            }

                            if (progress != null)
                            {
                                // Percent is an estimate against twice the node count, while Total
                                // reports the hard triangle limit, so Current/Total is not the
                                // same ratio as Percent.
                                int triangleWritePercent = EstimateTriangleWritePercent(model.Nodes.Count, triangleCount);
                                progress(new LasProgressInfo
                                {
                                    Stage = "DWG_YAZMA",
                                    Message = "3DFACE üçgenleri DWG'ye yazılıyor... " + triangleCount.ToString("N0"),
                                    Current = (ulong)Math.Max(0, triangleCount),
                                    Total = (ulong)Math.Max(1, options.MaximumTriangleCount),
                                    Percent = triangleWritePercent
                                });
                            }
                        }
                    }

                    // Covers a sequence that yielded no triangles at all. The throw still passes
                    // through the catch, so the temporary file is cleaned up.
                    if (triangleCount == 0)
                    {
                        throw new InvalidOperationException(
                            "Seçilen eşiklerle geçerli üçgen üretilemedi. Maksimum kenar/kot farkı ayarlarını kontrol edin.");
                    }

                    WriteMetadata(database, model, triangleCount);
                    if (progress != null)
                    {
                        progress(new LasProgressInfo
                        {
                            Stage = "DWG_KAYIT",
                            Message = "DWG dosyası kaydediliyor...",
                            Percent = 99
                        });
                    }

                    database.SaveAs(temporaryPath, DwgVersion.Current);
                }

                // A cancellation after saving still aborts here, before the output path is
                // touched, and the catch deletes the saved temporary DWG.
                cancellationToken.ThrowIfCancellationRequested();
                ReplaceOutput(temporaryPath, options.OutputDwgPath, options.OverwriteOutput);

                if (progress != null)
                {
                    progress(new LasProgressInfo
                    {
                            Stage = "TAMAMLANDI",
                            Message = "DWG oluşturuldu.",
                            Percent = 100,
                            Current = (ulong)Math.Max(0, triangleCount),
                            Total = (ulong)Math.Max(0, triangleCount)
                    });
                }

                return new LasDwgWriteResult
                {
                    OutputPath = options.OutputDwgPath,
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

        private static Point3d ToPoint3d(LasGridNode node)
        {
            return new Point3d(node.X, node.Y, node.Z);
        }

        /// <summary>
        /// Creates the layer with default properties only when it is missing; an existing layer of
        /// that name is reused unchanged. The table is upgraded to write only on the create path.
        /// </summary>
        private static void EnsureLayer(Database database, string layerName)
        {
            using (Transaction transaction = database.TransactionManager.StartTransaction())
            {
                LayerTable layerTable = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
                if (!layerTable.Has(layerName))
                {
                    layerTable.UpgradeOpen();
                    LayerTableRecord record = new LayerTableRecord();
                    record.Name = layerName;
                    layerTable.Add(record);
                    transaction.AddNewlyCreatedDBObject(record, true);
                }
                transaction.Commit();
            }
        }

        /// <summary>
        /// Replaces the 1E1_LAS_MODEL_INFO entry in the named objects dictionary with a fresh
        /// Xrecord, erasing the old object rather than just unlinking it. The values carry no
        /// labels, so their order is the only key: source path, version text, point data record
        /// format, grid size X and Y, node count, triangle count, local time. The triangle count
        /// goes in as text so the full long value is kept, since the integer codes used here hold
        /// at most 32 bits.
        /// </summary>
        private static void WriteMetadata(Database database, LasGridModel model, long triangleCount)
        {
            using (Transaction transaction = database.TransactionManager.StartTransaction())
            {
                DBDictionary namedObjects = (DBDictionary)transaction.GetObject(
                    database.NamedObjectsDictionaryId,
                    OpenMode.ForWrite);

                if (namedObjects.Contains("1E1_LAS_MODEL_INFO"))
                {
                    ObjectId old = namedObjects.Remove("1E1_LAS_MODEL_INFO");
                    if (!old.IsNull)
                    {
                        DBObject oldObject = transaction.GetObject(old, OpenMode.ForWrite, false);
                        if (oldObject != null && !oldObject.IsErased)
                            oldObject.Erase();
                    }
                }

                Xrecord metadata = new Xrecord();
                metadata.Data = new ResultBuffer(
                    new TypedValue((int)DxfCode.Text, model.Header.FilePath),
                    new TypedValue((int)DxfCode.Text, model.Header.VersionText),
                    new TypedValue((int)DxfCode.Int16, (short)model.Header.PointDataRecordFormat),
                    new TypedValue((int)DxfCode.Real, model.Options.GridSizeX),
                    new TypedValue((int)DxfCode.Real, model.Options.GridSizeY),
                    new TypedValue((int)DxfCode.Int32, model.Nodes.Count),
                    new TypedValue((int)DxfCode.Text, triangleCount.ToString()),
                    new TypedValue((int)DxfCode.Text, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))
                );

                namedObjects.SetAt("1E1_LAS_MODEL_INFO", metadata);
                transaction.AddNewlyCreatedDBObject(metadata, true);
                transaction.Commit();
            }
        }

        /// <summary>
        /// Throws ArgumentNullException for null options and ArgumentException for a blank path or
        /// an extension other than .dwg (compared case-insensitively). It throws IOException when
        /// the output exists and OverwriteOutput is off. A blank layer name becomes
        /// 1E1_LAS_UCGEN_MODEL. Any batch size below 1000, zero or negative included, is raised to
        /// 1000, so each inner write loop can take at least one triangle.
        /// </summary>
        private static void ValidateOutput(LasGridOptions options)
        {
            if (options == null) throw new ArgumentNullException("options");
            if (string.IsNullOrWhiteSpace(options.OutputDwgPath))
                throw new ArgumentException("Çıktı DWG yolu boş olamaz.");
            if (!string.Equals(Path.GetExtension(options.OutputDwgPath), ".dwg", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Çıktı dosyasının uzantısı .dwg olmalıdır.");
            }
            if (File.Exists(options.OutputDwgPath) && !options.OverwriteOutput)
            {
                throw new IOException("Çıktı DWG zaten mevcut. Üzerine yaz seçeneğini etkinleştirin veya farklı ad seçin.");
            }
            if (string.IsNullOrWhiteSpace(options.LayerName)) options.LayerName = "1E1_LAS_UCGEN_MODEL";
            if (options.DwgWriteBatchSize < 1000) options.DwgWriteBatchSize = 1000;
        }

        /// <summary>
        /// For example, out/site.dwg gives out/site.1e1_tmp_&lt;32 hex digits&gt;.dwg. A bare file
        /// name yields a bare temporary name, which resolves against the current directory.
        /// </summary>
        private static string BuildTemporaryPath(string outputPath)
        {
            string directory = Path.GetDirectoryName(outputPath);
            string baseName = Path.GetFileNameWithoutExtension(outputPath);
            string tempName = baseName + ".1e1_tmp_" + Guid.NewGuid().ToString("N") + ".dwg";
            return string.IsNullOrWhiteSpace(directory) ? tempName : Path.Combine(directory, tempName);
        }

        /// <summary>
        /// If no output exists, the temporary file is simply moved into place. Otherwise the output
        /// is renamed to a GUID-named backup, the temporary file is moved in, and the backup is
        /// deleted. If that move fails and the output is absent, the backup is moved back before
        /// rethrowing. The existence check repeats here, so a file that appeared after
        /// ValidateOutput still honours the overwrite flag.
        /// </summary>
        private static void ReplaceOutput(string tempPath, string outputPath, bool overwrite)
        {
            if (!File.Exists(outputPath))
            {
                File.Move(tempPath, outputPath);
                return;
            }

            if (!overwrite) throw new IOException("Çıktı dosyası zaten mevcut: " + outputPath);
            string backupPath = outputPath + ".1e1_backup_" + Guid.NewGuid().ToString("N") + ".dwg";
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
        /// Best-effort delete for cleanup paths: a blank path or missing file does nothing, and
        /// every exception is swallowed so it cannot mask the one being rethrown.
        /// </summary>
        private static void TryDelete(string path)
        {
            try { if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) File.Delete(path); }
            catch { }
        }

        /// <summary>
        /// Maps triangles written to 70–98 percent against a nominal total of two triangles per
        /// node. For example, 10,000 nodes give a nominal 20,000; after 5,000 triangles the
        /// fraction is 0.25, giving 70 + 7 = 77. Counts past the nominal total clamp at 98, leaving
        /// 99 and 100 for saving and completion. Zero or negative node counts return 70.
        /// </summary>
        private static int EstimateTriangleWritePercent(int nodeCount, long triangleCount)
        {
            if (nodeCount <= 0) return 70;
            double nominalTriangleTotal = Math.Max(1.0, nodeCount * 2.0);
            double fraction = Math.Min(1.0, triangleCount / nominalTriangleTotal);
            int value = 70 + (int)Math.Round(fraction * 28.0);
            if (value < 70) return 70;
            if (value > 98) return 98;
            return value;
        }
    }
}
