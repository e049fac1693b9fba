/*
 * Exports a list of tunnel cross-sections as a single landscape PDF with one raster page per
 * section. TryChooseOutputPath asks for the target path with a save dialog.
 * ExportLandscapePdfAsync then snapshots the sections and title-block settings and runs
 * ExportDirectPdfWorker on a dedicated background thread. For each section the worker draws a 600
 * dpi bitmap, encodes it as PNG in memory, extracts the compressed image data and hands it to
 * DirectPdfWriter, which writes the PDF objects and cross-reference table straight into the output
 * stream. Progress goes through IProgress, and cancellation is polled between steps; cancelled
 * runs, and failures after the file is opened, delete the partial file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Text;

namespace _valmeTia
{
    /// <summary>
    /// Tünel kesit PDF dışa aktarımı sırasında bildirilen ilerleme bilgisi.
    /// </summary>
    internal sealed class TunelPdfExportProgress
    {
        /// <summary>
        /// Pages finished so far: the worker reports the current index before a page is drawn and
        /// index + 1 after it is written, so the value runs from 0 up to TotalPages.
        /// </summary>
        public int CompletedPages { get; set; }
        public int TotalPages { get; set; }
        public string Message { get; set; }

        public TunelPdfExportProgress()
        {
        }
    }

    /// <summary>
    /// Outcome of one export: Success is set only when the finished file exists and is at least
    /// 1024 bytes, Cancelled marks a user cancellation whose file has been deleted, and Error holds
    /// either a fixed message or the full exception text.
    /// </summary>
    internal sealed class TunelPdfExportResult
    {
        public bool Success { get; set; }
        public bool Cancelled { get; set; }
        public string OutputPath { get; set; }
        public string Error { get; set; }

        public TunelPdfExportResult()
        {
        }
    }

    internal static class TunelKesitPdfExporter
    {
        /// <summary>
        /// Rendering resolution in dots per inch; page pixel sizes are the point sizes times PdfDpi
        /// / 72.
        /// </summary>
        private const int PdfDpi = 600;
        /// <summary>
        /// Page size in PDF points (1/72 inch), 297 × 210 mm, i.e. A4 landscape, since 297 / 25.4 ×
        /// 72 = 841.8898.
        /// </summary>
        private const double PageWidthPt = 841.8898;
        private const double PageHeightPt = 595.2756;

        /// <summary>
        /// Shows a save dialog seeded with a sanitized base name plus "_Kesitler.pdf"; returns
        /// false with outputPath left empty when the user does not confirm with OK.
        /// </summary>
        internal static bool TryChooseOutputPath(IWin32Window owner, string defaultBaseName, out string outputPath)
        {
            outputPath = string.Empty;

            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.Title = "Tünel Kesitlerini Tek PDF Olarak Kaydet";
                sfd.Filter = "PDF dosyası|*.pdf";
                sfd.DefaultExt = "pdf";
                sfd.AddExtension = true;

                // A blank name falls back to the default base; characters not allowed in file
                // names become '_', e.g. "T1: Giriş" becomes "T1_ Giriş".
                string name = MakeSafeFileName(string.IsNullOrWhiteSpace(defaultBaseName) ? "Tunel_Kesitleri" : defaultBaseName);
                sfd.FileName = name + "_Kesitler.pdf";

                if (sfd.ShowDialog(owner) != DialogResult.OK)
                    return false;

                outputPath = sfd.FileName;
                return true;
            }
        }

        /// <summary>
        /// Starts the export and returns at once; exceptions caught on the worker arrive as a
        /// result with Error set rather than as a faulted task, and the token is only polled
        /// between steps, so a cancel request takes effect within one page.
        /// </summary>
        internal static Task<TunelPdfExportResult> ExportLandscapePdfAsync(
            IList<SectionPreviewData> sections,
            TunelAntetSettings antet,
            string outputPath,
            IProgress<TunelPdfExportProgress> progress,
            CancellationToken cancellationToken)
        {
            // The list and settings reference are captured on the calling thread; only the list
            // itself is copied here, and the section objects are cloned later on the worker.
            List<SectionPreviewData> sourceRefs = sections == null
                ? new List<SectionPreviewData>()
                : new List<SectionPreviewData>(sections);
            TunelAntetSettings antetRef = antet;
            string path = outputPath ?? string.Empty;
            TaskCompletionSource<TunelPdfExportResult> tcs = new TaskCompletionSource<TunelPdfExportResult>();

            // A dedicated thread runs the export, and whatever happens inside it is turned into a
            // result object that is handed to TrySetResult.
            Thread worker = new Thread(delegate()
            {
                TunelPdfExportResult result;
                try
                {
                    Report(progress, 0, sourceRefs.Count, "Kesit verileri hazırlanıyor...");
                    // Cloning stops early on cancellation and skips null entries, so the cloned
                    // list may be shorter than sourceRefs; the check below turns an early stop
                    // into a cancel result.
                    List<SectionPreviewData> clonedSections = CloneSections(sourceRefs, cancellationToken);
                    // A null settings object is replaced by a default-constructed one; otherwise
                    // the copy returned by Clone is used.
                    TunelAntetSettings antetCopy = antetRef == null ? new TunelAntetSettings() : antetRef.Clone();
                    if (cancellationToken.IsCancellationRequested)
                        result = CancelResult(path);
                    else
                        result = ExportDirectPdfWorker(clonedSections, antetCopy, path, progress, cancellationToken);
                }
                catch (Exception ex)
                {
                    // An exception from cloning or exporting is classified by the token: if
                    // cancellation was requested it becomes a cancellation with the fixed message,
                    // otherwise Error holds the full exception text.
                    result = new TunelPdfExportResult
                    {
                        Success = false,
                        Cancelled = cancellationToken.IsCancellationRequested,
                        OutputPath = path,
                        Error = cancellationToken.IsCancellationRequested ? "PDF oluşturma kullanıcı tarafından iptal edildi." : ex.ToString()
                    };
                    if (result.Cancelled) TryDelete(path);
                }
                tcs.TrySetResult(result);
            });

            // A background thread does not keep the process alive when the application exits.
            worker.IsBackground = true;
            worker.Name = "valmeTia-TunelDirectPdf";
            // Apartment state can only be set before Start; a failure here is ignored and the
            // thread runs with its default apartment.
            try { worker.SetApartmentState(ApartmentState.STA); } catch { }
            worker.Start();

            return tcs.Task;
        }

        /// <summary>
        /// Doğrudan PDF üretici.
        /// Ghostscript, Av.GhostscriptWrapper ve PDF indirme aracı kullanmaz.
        /// Her kesit sayfası bellekte PNG olarak çizilir; PDF içine aynı PNG'nin IDAT akışı
        /// gömülür. Geçici JPG/PNG dosyası kullanılmaz.
        /// </summary>
        private static TunelPdfExportResult ExportDirectPdfWorker(
            IList<SectionPreviewData> sections,
            TunelAntetSettings antet,
            string outputPath,
            IProgress<TunelPdfExportProgress> progress,
            CancellationToken cancellationToken)
        {
            // Starts out as a failure; every early return below keeps Success false, and only the
            // final path sets it.
            TunelPdfExportResult result = new TunelPdfExportResult
            {
                OutputPath = outputPath ?? string.Empty,
                Success = false,
                Cancelled = false,
                Error = string.Empty
            };

            // Validation failures return before any file is touched, so an existing file at
            // outputPath is left in place.
            if (sections == null || sections.Count == 0)
            {
                result.Error = "PDF oluşturulacak kesit bulunamadı.";
                return result;
            }
            if (string.IsNullOrWhiteSpace(outputPath))
            {
                result.Error = "PDF çıktı yolu belirlenmedi.";
                return result;
            }

            // Creates missing parent folders; a bare file name has an empty directory part and is
            // written relative to the current directory.
            string outDir = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrWhiteSpace(outDir) && !Directory.Exists(outDir))
                Directory.CreateDirectory(outDir);

            // Removes any previous file at the path before the new stream is opened.
            TryDelete(outputPath);

            try
            {
                Report(progress, 0, sections.Count, "PDF hazırlanıyor...");

                // FileMode.Create truncates the file, and FileShare.Read lets other processes read
                // it while pages are being appended; FileShare.Delete lets a cancelled export
                // remove it while the stream is still open.
                using (FileStream pfs = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.Read | FileShare.Delete))
                using (BinaryWriter pbw = new BinaryWriter(pfs, Encoding.ASCII, true))
                {
                    // The writer needs the page count up front, because object ids and the page
                    // tree's Kids array are fixed before any page is written.
                    DirectPdfWriter writer = new DirectPdfWriter(pbw, sections.Count);
                    writer.BeginDocument();

                    for (int si = 0; si < sections.Count; si++)
                    {
                        // Cancellation is checked before rendering, again after rendering and once
                        // more before the index tables, so a request is honoured within one page.
                        if (cancellationToken.IsCancellationRequested)
                        {
                            result = CancelResult(outputPath);
                            return result;
                        }

                        Report(progress, si, sections.Count, "Sayfa " + (si + 1).ToString() + " / " + sections.Count.ToString() + " hazırlanıyor...");

                        byte[] flateRgb;
                        int pixelWidth;
                        int pixelHeight;
                        // Each page is rendered and written before the next one begins, so only
                        // one page bitmap and its compressed bytes are in use at a time.
                        RenderPageToLosslessPngStream(sections[si], antet, si, sections.Count, out flateRgb, out pixelWidth, out pixelHeight);

                        if (cancellationToken.IsCancellationRequested)
                        {
                            result = CancelResult(outputPath);
                            return result;
                        }

                        // Page si gets PDF objects 3 + 3·si through 5 + 3·si.
                        writer.WritePage(si, flateRgb, pixelWidth, pixelHeight);
                        // After the last page the message says the index tables are being written,
                        // because EndDocument still has to run.
                        Report(progress, si + 1, sections.Count,
                            (si + 1 >= sections.Count
                                ? "PDF indeksleri yazılıyor..."
                                : "Sayfa " + (si + 1).ToString() + " / " + sections.Count.ToString() + " tamamlandı"));
                    }

                    if (cancellationToken.IsCancellationRequested)
                    {
                        result = CancelResult(outputPath);
                        return result;
                    }

                    // EndDocument writes the xref table and trailer; Flush(true) asks the OS to
                    // write the data through to disk before the size check below.
                    writer.EndDocument();
                    pbw.Flush();
                    pfs.Flush(true);
                }

                // Sanity check on the closed file: anything missing or under 1024 bytes is treated
                // as broken and deleted.
                if (!File.Exists(outputPath) || new FileInfo(outputPath).Length < 1024)
                {
                    result.Error = "PDF dosyası oluşturuldu ancak dosya beklenenden küçük veya geçersiz görünüyor.";
                    TryDelete(outputPath);
                    return result;
                }

                result.Success = true;
                Report(progress, sections.Count, sections.Count, "Tamamlandı");
                return result;
            }
            catch (Exception ex)
            {
                // An exception seen after a cancel request is reported as a cancellation rather
                // than an error, and CancelResult also deletes the file.
                if (cancellationToken.IsCancellationRequested)
                {
                    result = CancelResult(outputPath);
                    return result;
                }
                TryDelete(outputPath);
                result.Error = ex.ToString();
                return result;
            }
        }

        /// <summary>
        /// Bir kesit sayfasını tamamen bellekte çizer ve tek sayfa PDF içine gömmeye hazır
        /// PNG IDAT (Flate) akışını döndürür. Geçici JPG/PNG dosyası oluşturulmaz.
        /// </summary>
        private static void RenderPageToLosslessPngStream(
            SectionPreviewData data,
            TunelAntetSettings antet,
            int pageIndex,
            int totalPages,
            out byte[] flateRgb,
            out int pixelWidth,
            out int pixelHeight)
        {
            // At 600 dpi the page becomes 841.8898 / 72 × 600 ≈ 7015.75 → 7016 px wide and
            // 595.2756 / 72 × 600 ≈ 4960.63 → 4961 px high, about 104 MB of 24-bit pixel data per
            // page.
            pixelWidth = Math.Max(1, (int)Math.Round(PageWidthPt / 72.0 * PdfDpi));
            pixelHeight = Math.Max(1, (int)Math.Round(PageHeightPt / 72.0 * PdfDpi));

            // 24bpp without alpha, so the PNG encoder is expected to produce 8-bit RGB, the only
            // layout ExtractPngIdatForPdf accepts and the one the PDF image dictionary declares.
            using (Bitmap bmp = new Bitmap(pixelWidth, pixelHeight, PixelFormat.Format24bppRgb))
            {
                // Setting the resolution makes point-sized fonts drawn below scale to 600 dpi; a
                // failure is ignored.
                try { bmp.SetResolution(PdfDpi, PdfDpi); }
                catch { }

                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.White);
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

                    // A 5 mm margin at 600 dpi is 5 / 25.4 × 600 ≈ 118.1 px on each side, leaving
                    // a drawing area of about 6780 × 4725 px.
                    float marginPx = (float)(5.0 / 25.4 * PdfDpi);
                    RectangleF drawRect = new RectangleF(
                        marginPx,
                        marginPx,
                        Math.Max(1f, pixelWidth - marginPx * 2f),
                        Math.Max(1f, pixelHeight - marginPx * 2f));

                    // Draws the section and its title block into the inner rectangle using the
                    // cloned settings.
                    TunelKesitRenderEngine.Render(g, drawRect, data, 1.0, 0f, 0f, antet, PdfDpi, false, true);

                    // With the resolution set above, 7.5 pt comes out about 62.5 px tall (7.5 / 72
                    // × 600).
                    using (Font pageFont = new Font(SystemFonts.MessageBoxFont.FontFamily, 7.5f, FontStyle.Regular, GraphicsUnit.Point))
                    using (Brush pageBrush = new SolidBrush(Color.Gray))
                    {
                        string pageText = (pageIndex + 1).ToString() + " / " + totalPages.ToString();
                        SizeF pageTextSize = g.MeasureString(pageText, pageFont);
                        // The measured size anchors the page label, e.g. "3 / 12", to the
                        // bottom-right corner just inside the margin.
                        g.DrawString(pageText, pageFont, pageBrush, pixelWidth - marginPx - pageTextSize.Width, pixelHeight - marginPx - pageTextSize.Height);
                    }
                }

                using (MemoryStream pngMs = new MemoryStream())
                {
                    // Encodes the finished bitmap as PNG in memory; only its compressed image data
                    // is kept for the PDF.
                    bmp.Save(pngMs, ImageFormat.Png);
                    flateRgb = ExtractPngIdatForPdf(pngMs.ToArray(), pixelWidth, pixelHeight);
                }
            }
        }

        /// <summary>
        /// PNG dosyasını parse ederek IDAT parçalarını birleştirir ve PDF FlateDecode akışı olarak döndürür.
        /// PNG satır filtreleri PDF'in Predictor=15 ayarıyla uyumlu olduğundan veri yeniden sıkıştırılmaz.
        /// PLTE/paletli PNG bu bölümde desteklenmez; çizim 24-bit RGB olarak üretilir.
        /// </summary>
        private static byte[] ExtractPngIdatForPdf(byte[] pngBytes, int expectedWidth, int expectedHeight)
        {
            // 33 bytes is the smallest input that can hold the 8-byte signature plus a complete
            // IHDR chunk (4 length + 4 type + 13 data + 4 CRC).
            if (pngBytes == null || pngBytes.Length < 33)
                throw new InvalidDataException("PNG sayfası oluşturulamadı.");

            byte[] sig = new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 };
            for (int i = 0; i < sig.Length; i++)
                if (pngBytes[i] != sig[i])
                    throw new InvalidDataException("PNG imzası geçersiz.");

            // Chunks follow the signature, each as a big-endian length, a 4-byte type, the data
            // and a 4-byte CRC; p points at the length field of the current chunk.
            int p = 8;
            int width = 0, height = 0, bitDepth = 0, colorType = -1;

            using (MemoryStream idatRaw = new MemoryStream())
            {
                while (p + 12 <= pngBytes.Length)
                {
                    int len = ReadBigEndianInt32(pngBytes, p); p += 4;
                    // After the length is read, p points at the type, so the chunk needs 4 type
                    // bytes, len data bytes and 4 CRC bytes to fit; a negative len comes from a
                    // length field with its top bit set.
                    if (len < 0 || p + 4 + len + 4 > pngBytes.Length)
                        throw new InvalidDataException("PNG chunk uzunluğu geçersiz.");

                    string type = Encoding.ASCII.GetString(pngBytes, p, 4); p += 4;

                    // IHDR holds width and height as big-endian ints at data offsets 0 and 4, then
                    // bit depth at offset 8 and colour type at offset 9.
                    if (type == "IHDR")
                    {
                        if (len < 13)
                            throw new InvalidDataException("PNG IHDR geçersiz.");
                        width = ReadBigEndianInt32(pngBytes, p);
                        height = ReadBigEndianInt32(pngBytes, p + 4);
                        bitDepth = pngBytes[p + 8];
                        colorType = pngBytes[p + 9];
                    }
                    else if (type == "IDAT")
                    {
                        // IDAT chunks are concatenated in file order; together they form one zlib
                        // stream, which is the format PDF's FlateDecode filter reads.
                        idatRaw.Write(pngBytes, p, len);
                    }

                    // Skips the data and the CRC; CRC values are not compared.
                    p += len + 4;
                    if (type == "IEND")
                        break;
                }

                // Colour type 2 with bit depth 8 is truecolour RGB at three bytes per pixel,
                // matching /Colors 3 and /BitsPerComponent 8; a size mismatch would make /Width
                // and /Columns disagree with the data.
                if (width != expectedWidth || height != expectedHeight || bitDepth != 8 || colorType != 2)
                    throw new InvalidDataException("PDF için beklenen 24-bit RGB PNG formatı oluşmadı.");
                if (idatRaw.Length == 0)
                    throw new InvalidDataException("PNG IDAT verisi bulunamadı.");

                // Once decompressed, each row still begins with one filter byte (7016 × 3 + 1 =
                // 21049 bytes per row here), which is why the image dictionary carries predictor
                // parameters.
                return idatRaw.ToArray();
            }
        }

        /// <summary>
        /// Reads four bytes most-significant first, e.g. 00 00 1B 68 gives 7016; a first byte above
        /// 0x7F yields a negative int.
        /// </summary>
        private static int ReadBigEndianInt32(byte[] buffer, int offset)
        {
            return (buffer[offset] << 24) | (buffer[offset + 1] << 16) | (buffer[offset + 2] << 8) | buffer[offset + 3];
        }

        /// <summary>
        /// Does nothing without a progress sink; each call builds a fresh progress object that is
        /// not modified after it is reported.
        /// </summary>
        private static void Report(IProgress<TunelPdfExportProgress> progress, int completed, int total, string message)
        {
            if (progress == null)
                return;

            try
            {
                progress.Report(new TunelPdfExportProgress
                {
                    CompletedPages = completed,
                    TotalPages = total,
                    Message = message ?? string.Empty
                });
            }
            catch
            {
                // UI progress hatası PDF oluşturmayı durdurmamalı.
            }
        }

        /// <summary>
        /// Copies the sections: scalar fields are copied, null strings become empty, and every
        /// path, point list and text gets a new container, so later edits to the caller's lists or
        /// objects do not reach the render. Points are structs, so copying a list copies their
        /// coordinates.
        /// </summary>
        private static List<SectionPreviewData> CloneSections(IList<SectionPreviewData> sections, CancellationToken cancellationToken)
        {
            List<SectionPreviewData> result = new List<SectionPreviewData>();
            if (sections == null)
                return result;

            foreach (SectionPreviewData src in sections)
            {
                if (cancellationToken.IsCancellationRequested)
                    break;

                if (src == null)
                    continue;

                SectionPreviewData dst = new SectionPreviewData
                {
                    Station          = src.Station,
                    DisplayName      = src.DisplayName ?? string.Empty,
                    TypeName         = src.TypeName ?? string.Empty,
                    DesignArea       = src.DesignArea,
                    ActualArea       = src.ActualArea,
                    AnnotationScale  = src.AnnotationScale,
                    AntetAppliedShiftY = src.AntetAppliedShiftY,
                    LayoutColumns    = src.LayoutColumns,
                    LayoutRows       = src.LayoutRows,
                    LayoutGap        = src.LayoutGap
                };

                // A null design or actual path becomes an empty list rather than being dropped, so
                // the path counts stay the same.
                foreach (List<SectionPreviewPoint> path in src.DesignPaths)
                    dst.DesignPaths.Add(path == null ? new List<SectionPreviewPoint>() : new List<SectionPreviewPoint>(path));
                foreach (List<SectionPreviewPoint> path in src.ActualPaths)
                    dst.ActualPaths.Add(path == null ? new List<SectionPreviewPoint>() : new List<SectionPreviewPoint>(path));
                // Null drawing paths and texts are dropped, unlike the design and actual paths
                // above.
                foreach (SectionPreviewPath path in src.DrawingPaths)
                {
                    if (path == null)
                        continue;

                    SectionPreviewPath p = new SectionPreviewPath
                    {
                        Argb = path.Argb,
                        Width = path.Width,
                        LineWeightMm = path.LineWeightMm,
                        Closed = path.Closed,
                        Role = path.Role ?? string.Empty
                    };

                    // The constructor always creates p.Points, so only the source side can be null
                    // here.
                    if (path.Points != null)
                        p.Points.AddRange(path.Points);
                    dst.DrawingPaths.Add(p);
                }
                foreach (SectionPreviewText txt in src.DrawingTexts)
                {
                    if (txt == null)
                        continue;

                    dst.DrawingTexts.Add(new SectionPreviewText
                    {
                        Text = txt.Text ?? string.Empty,
                        X = txt.X,
                        Y = txt.Y,
                        Height = txt.Height,
                        Rotation = txt.Rotation,
                        Argb = txt.Argb,
                        Role = txt.Role ?? string.Empty,
                        HasExtents = txt.HasExtents,
                        MinX = txt.MinX,
                        MinY = txt.MinY,
                        MaxX = txt.MaxX,
                        MaxY = txt.MaxY
                    });
                }

                result.Add(dst);
            }

            return result;
        }

        /// <summary>
        /// Deletes the partial output and builds the cancelled result; callers return it directly.
        /// </summary>
        private static TunelPdfExportResult CancelResult(string path)
        {
            TryDelete(path);
            return new TunelPdfExportResult
            {
                Success = false,
                Cancelled = true,
                OutputPath = path ?? string.Empty,
                Error = "PDF oluşturma kullanıcı tarafından iptal edildi."
            };
        }



        /// <summary>
        /// Replaces each character the OS disallows in file names with '_' and trims surrounding
        /// whitespace; a null name becomes "Tunel".
        /// </summary>
        private static string MakeSafeFileName(string name)
        {
            string temp = name ?? "Tunel";
            char[] bad = Path.GetInvalidFileNameChars();
            for (int i = 0; i < bad.Length; i++)
                temp = temp.Replace(bad[i], '_');
            return temp.Trim();
        }

        /// <summary>
        /// Deletes the file if it exists and swallows any error, so cleanup paths can call it
        /// without replacing the outcome they are reporting.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
                // Dosya silme hatası PDF exportunu ikinci kez bozmasın.
            }
        }

        /// <summary>
        /// Writes a PDF with a fixed layout: object 1 is the catalog, 2 the page tree, and each
        /// page owns three consecutive objects (page, content stream, image). Byte offsets are
        /// recorded as objects start so EndDocument can emit the cross-reference table. Calls go
        /// BeginDocument, then WritePage once for each index from 0 to pageCount − 1, then
        /// EndDocument, because the table lists an offset for every id.
        /// </summary>
        private sealed class DirectPdfWriter
        {
            private readonly BinaryWriter _bw;
            private readonly int _pageCount;
            private readonly long[] _offsets;
            private readonly int _objectCount;

            internal DirectPdfWriter(BinaryWriter bw, int pageCount)
            {
                _bw = bw;
                _pageCount = Math.Max(0, pageCount);
                // Two fixed objects plus three per page, e.g. 2 + 3 × 4 = 14 for four pages;
                // _offsets has one extra slot because ids start at 1, and slot 0 stands for the
                // free xref entry.
                _objectCount = 2 + _pageCount * 3;
                _offsets = new long[_objectCount + 1];
            }

            internal void BeginDocument()
            {
                WriteAscii("%PDF-1.4\n");
                _bw.Write(new byte[] { 0x25, 0xE2, 0xE3, 0xCF, 0xD3, 0x0A });

                BeginObject(1);
                WriteAscii("<< /Type /Catalog /Pages 2 0 R >>\n");
                EndObject();

                BeginObject(2);
                // Kids lists page ids in advance (3, 6, 9, …) even though those objects are
                // written later; PDF references are resolved through the xref table, so forward
                // references are allowed.
                WriteAscii("<< /Type /Pages /Count " + _pageCount.ToString() + " /Kids [");
                for (int i = 0; i < _pageCount; i++)
                    WriteAscii(PageObjectId(i).ToString() + " 0 R ");
                WriteAscii("] >>\n");
                EndObject();
            }

            internal void WritePage(int pageIndex, byte[] flateRgbBytes, int pixelWidth, int pixelHeight)
            {
                int pageObj = PageObjectId(pageIndex);
                int contentObj = ContentObjectId(pageIndex);
                int imageObj = ImageObjectId(pageIndex);

                BeginObject(pageObj);
                WriteAscii("<< /Type /Page /Parent 2 0 R ");
                // MediaBox uses the same point size the bitmap was derived from, so one image
                // pixel maps to 1/600 inch.
                WriteAscii("/MediaBox [0 0 " + PdfNumber(PageWidthPt) + " " + PdfNumber(PageHeightPt) + "] ");
                WriteAscii("/Resources << /XObject << /Im0 " + imageObj.ToString() + " 0 R >> >> ");
                WriteAscii("/Contents " + contentObj.ToString() + " 0 R >>\n");
                EndObject();

                // An image XObject is painted into the unit square, so the cm matrix stretches it
                // over the whole page, 841.89 × 595.276 pt from the bottom-left origin.
                string content = "q\n" + PdfNumber(PageWidthPt) + " 0 0 " + PdfNumber(PageHeightPt) + " 0 0 cm\n/Im0 Do\nQ\n";
                byte[] contentBytes = Encoding.ASCII.GetBytes(content);
                BeginObject(contentObj);
                // /Length counts only the content bytes; the content already ends with a newline,
                // so endstream follows directly.
                WriteAscii("<< /Length " + contentBytes.Length.ToString() + " >>\nstream\n");
                _bw.Write(contentBytes);
                WriteAscii("endstream\n");
                EndObject();

                // Null image data is written as an empty stream with /Length 0.
                if (flateRgbBytes == null)
                    flateRgbBytes = new byte[0];

                BeginObject(imageObj);
                WriteAscii("<< /Type /XObject /Subtype /Image ");
                WriteAscii("/Width " + Math.Max(1, pixelWidth).ToString() + " ");
                WriteAscii("/Height " + Math.Max(1, pixelHeight).ToString() + " ");
                WriteAscii("/ColorSpace /DeviceRGB /BitsPerComponent 8 ");
                WriteAscii("/Filter /FlateDecode ");
                // Predictor 15 tells the reader that rows carry PNG filter bytes; Columns must
                // equal the pixel width or the reader would split rows at the wrong boundaries.
                WriteAscii("/DecodeParms << /Predictor 15 /Colors 3 /BitsPerComponent 8 /Columns " + Math.Max(1, pixelWidth).ToString() + " >> ");
                WriteAscii("/Length " + flateRgbBytes.Length.ToString() + " >>\nstream\n");
                _bw.Write(flateRgbBytes);
                // The newline before endstream lies outside the counted /Length.
                WriteAscii("\nendstream\n");
                EndObject();
            }

            internal void EndDocument()
            {
                // The table's position is recorded before writing it, so startxref can point to
                // it.
                long xrefPos = _bw.BaseStream.Position;
                WriteAscii("xref\n");
                WriteAscii("0 " + (_objectCount + 1).ToString() + "\n");
                // Entry 0 is the head of the free list; every entry is exactly 20 bytes: a
                // 10-digit offset, a 5-digit generation, the type letter, and a space plus
                // newline.
                WriteAscii("0000000000 65535 f \n");
                for (int i = 1; i <= _objectCount; i++)
                {
                    // Offsets are zero-padded to ten digits, e.g. 15 becomes 0000000015.
                    string off = _offsets[i].ToString().PadLeft(10, '0');
                    WriteAscii(off + " 00000 n \n");
                }

                // /Size counts entry 0 as well, hence objectCount + 1.
                WriteAscii("trailer\n<< /Size " + (_objectCount + 1).ToString() + " /Root 1 0 R >>\n");
                WriteAscii("startxref\n" + xrefPos.ToString() + "\n%%EOF\n");
            }

            private void BeginObject(int id)
            {
                // Records where the object header starts; the xref table needs that exact byte
                // position.
                _offsets[id] = _bw.BaseStream.Position;
                WriteAscii(id.ToString() + " 0 obj\n");
            }

            private void EndObject()
            {
                WriteAscii("endobj\n");
            }

            /// <summary>
            /// Page i uses ids 3i + 3, 3i + 4 and 3i + 5, e.g. 6, 7 and 8 for i = 1.
            /// </summary>
            private int PageObjectId(int pageIndex)
            {
                return 3 + pageIndex * 3;
            }

            private int ContentObjectId(int pageIndex)
            {
                return 4 + pageIndex * 3;
            }

            private int ImageObjectId(int pageIndex)
            {
                return 5 + pageIndex * 3;
            }

            /// <summary>
            /// Text goes out as raw ASCII bytes, because BinaryWriter.Write(string) would add a
            /// length prefix that does not belong in PDF syntax.
            /// </summary>
            private void WriteAscii(string text)
            {
                if (string.IsNullOrEmpty(text))
                    return;
                _bw.Write(Encoding.ASCII.GetBytes(text));
            }

            /// <summary>
            /// Invariant culture keeps '.' as the decimal separator under locales such as Turkish
            /// that use a comma; "0.###" rounds to three decimals, so 595.2756 becomes 595.276 and
            /// 841.8898 becomes 841.89.
            /// </summary>
            private static string PdfNumber(double value)
            {
                return value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
            }
        }
    }
}
