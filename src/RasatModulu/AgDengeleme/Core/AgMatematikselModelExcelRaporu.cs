/*
 * Writes the model of a successful network adjustment into one SpreadsheetML (Excel XML) workbook
 * file, after checking the inputs in DosyayaYaz. DosyayaYaz opens a single XmlWriter and calls the
 * sheet writers in a fixed order, and that order is the order of the sheets in the workbook. Each
 * sheet writer opens a Worksheet and a Table, emits Row and Cell elements through shared helpers,
 * and closes them again, so each writer must leave the XML nesting balanced. Cells refer to the
 * style IDs declared once in WriteStyles. Matrices are split into sheets of at most 180 columns,
 * and missing names or vector entries fall back to generated labels or zero.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace _valmeTia.RasatModulu.AgDengeleme.Core
{
    /// <summary>
    /// Dengelemenin gerçek matematiksel modelini SpreadsheetML XML olarak dışa akıtır.
    /// Dosya Excel XML spreadsheet şeması ile uyumludur.
    /// </summary>
    public sealed class AgMatematikselModelExcelRaporu
    {
        /// <summary>
        /// The same URI serves as the default namespace of every element and as the namespace bound
        /// to the ss prefix, so ss:ID, ss:StyleID and similar attributes resolve to the spreadsheet
        /// schema.
        /// </summary>
        private const string SpreadsheetNamespace = "urn:schemas-microsoft-com:office:spreadsheet";
        /// <summary>
        /// Maximum number of matrix columns per sheet. For example, a matrix with 400 columns
        /// becomes three sheets covering columns 1–180, 181–360 and 361–400.
        /// </summary>
        private const int MatrixColumnBlockSize = 180;

        /// <summary>
        /// Checks the path, project and result, creates the target folder if needed, then streams
        /// the whole workbook in one pass. Nothing is buffered in memory beyond the writer.
        /// </summary>
        public void DosyayaYaz(
            string filePath,
            AgDengelemeProjesi project,
            AgDengelemeSonucu result)
        {
            // A null or whitespace path is rejected before anything touches the disk.
            if (string.IsNullOrWhiteSpace(filePath))
                throw new ArgumentException("Dosya yolu boş.", nameof(filePath));

            if (project == null) throw new ArgumentNullException(nameof(project));
            // A null result and an unsuccessful one are rejected the same way, so only results
            // flagged Basarili can be exported.
            if (result == null || !result.Basarili)
                throw new ArgumentException("Başarılı dengeleme sonucu bulunamadı.", nameof(result));

            var model = result.MatematikselModel;
            // BilinmeyenAdlari is indexed and counted directly by several sheet writers, so it
            // must be non-null. The other arrays and matrices of the model are read through
            // null-tolerant helpers.
            if (model == null || model.BilinmeyenAdlari == null)
            {
                throw new InvalidOperationException(
                    "Matematiksel model verileri sonuç içinde bulunamadı. " +
                    "Ağı güncel hesap motoruyla yeniden dengeleyin.");
            }

            // GetDirectoryName yields an empty or null folder for a bare file name. In that case
            // no directory is created and the file lands in the current directory.
            string folder = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrWhiteSpace(folder) && !Directory.Exists(folder))
                Directory.CreateDirectory(folder);

            // The UTF8Encoding(true) argument writes a byte order mark. UTF-8 carries the Turkish
            // characters used in sheet names, labels and names.
            var settings = new XmlWriterSettings
            {
                Encoding = new UTF8Encoding(true),
                Indent = true
            };

            // The using block disposes the writer, which flushes and closes the file, including
            // when a sheet writer throws part-way.
            using (XmlWriter writer = XmlWriter.Create(filePath, settings))
            {
                writer.WriteStartDocument();
                // Workbook is the single root. The xmlns attributes explicitly bind the o, x, ss
                // and html prefixes so that later ss attributes are written with the ss prefix
                // rather than a generated one.
                writer.WriteStartElement("Workbook", SpreadsheetNamespace);
                writer.WriteAttributeString("xmlns", "o", null, "urn:schemas-microsoft-com:office:office");
                writer.WriteAttributeString("xmlns", "x", null, "urn:schemas-microsoft-com:office:excel");
                writer.WriteAttributeString("xmlns", "ss", null, SpreadsheetNamespace);
                writer.WriteAttributeString("xmlns", "html", null, "http://www.w3.org/TR/REC-html40");

                // Styles must come before the first Worksheet. Every StyleID written by the cell
                // helpers refers to one of the IDs declared here.
                WriteStyles(writer);

                WriteOverviewSheet(writer, project, result, model);
                WriteEquationSheet(writer);
                WriteTriangleClosureSheet(writer, result);
                WritePreCorrectionSheet(writer, result);
                WriteScenarioTriangleSheet(writer, result);
                WriteUnknownSheet(writer, model);
                WriteObservationSheet(writer, project, model);
                WriteCorrectionEquationSheet(writer, model);
                WriteNormalEquationSheet(writer, model);
                WriteIterationSummarySheet(writer, model);
                WriteIterationCorrectionSheet(writer, model);
                WriteIterationClosureSheet(writer, model);
                WriteFinalVectorSheet(writer, model);
                // Final-iteration matrices. WriteMatrixSheets writes nothing for a null or empty
                // matrix, so a model without, for example, an inner-constraint matrix simply has
                // no Son_G sheet.
                WriteMatrixSheets(writer, "Son_A", model.TasarimMatrisiA, model.OlcuSatirAdlari, model.BilinmeyenAdlari);
                WriteMatrixSheets(writer, "Son_N", model.NormalMatrisN, model.BilinmeyenAdlari, model.BilinmeyenAdlari);
                WriteMatrixSheets(writer, "Son_Qxx", model.BilinmeyenKofaktorMatrisiQxx, model.BilinmeyenAdlari, model.BilinmeyenAdlari);
                // G columns have no names of their own, so they are labelled g1, g2, …. When G is
                // null, ColumnCount gives 0 and the name list is empty.
                WriteMatrixSheets(writer, "Son_G", model.IcKisitMatrisiG, model.BilinmeyenAdlari, BuildIndexedNames("g", ColumnCount(model.IcKisitMatrisiG)));
                // The KKT matrix gets generated labels on both axes from its own dimensions, for
                // example k1…k12 for a 12 × 12 matrix.
                WriteMatrixSheets(writer, "Son_KKT", model.KktMatrisi, BuildIndexedNames("k", RowCount(model.KktMatrisi)), BuildIndexedNames("k", ColumnCount(model.KktMatrisi)));

                // A null iteration list is treated as empty. Each iteration then adds its own N
                // sheet(s) and one vector sheet after the final-result sheets.
                foreach (var iteration in model.Iterasyonlar ?? new List<AgIterasyonModelKaydi>())
                {
                    // The number is padded to two digits: iteration 3 gives "It03_N" and
                    // "It03_Vektör", and 100 or more prints three digits. Two iterations with the
                    // same number would produce identical sheet names.
                    string name = "It" + iteration.IterasyonNo.ToString("00");
                    // An N wider than 180 columns is split with suffixes, for example It03_N_1 and
                    // It03_N_2.
                    WriteMatrixSheets(writer, name + "_N", iteration.NormalMatris, model.BilinmeyenAdlari, model.BilinmeyenAdlari);
                    WriteIterationVectorSheet(writer, name + "_Vektör", iteration, model);
                }

                // Closes the Workbook root opened above. All sheet writers must have closed their
                // own elements by this point.
                writer.WriteEndElement(); // Workbook
                writer.WriteEndDocument();
            }
        }

        // ------------------------------------------------------------------
        // Styles / Sheets
        // ------------------------------------------------------------------

        private static void WriteStyles(XmlWriter writer)
        {
            // Declares the six styles used anywhere in the workbook. Cells referencing any other
            // ID would point at an undefined style.
            writer.WriteStartElement("Styles", SpreadsheetNamespace);
            // Default has no options, so it is written as an empty Style element.
            WriteStyle(writer, "Default", false, false, null, null);
            WriteStyle(writer, "Title", true, false, "14", null);
            WriteStyle(writer, "Header", true, true, null, null);
            WriteStyle(writer, "Text", false, true, null, null);
            // Display format only: scientific notation with ten decimals. The stored cell value
            // keeps full precision because WriteNumberCell uses round-trip formatting.
            WriteStyle(writer, "Number", false, false, null, "0.0000000000E+00");
            WriteStyle(writer, "Integer", false, false, null, "0");
            writer.WriteEndElement();
        }

        /// <summary>
        /// Adds a Font, Alignment or NumberFormat child only for options that are set. A null or
        /// whitespace size or format is skipped, so unused options leave no empty child elements.
        /// </summary>
        private static void WriteStyle(
            XmlWriter writer,
            string id,
            bool bold,
            bool wrap,
            string size,
            string numberFormat)
        {
            writer.WriteStartElement("Style", SpreadsheetNamespace);
            writer.WriteAttributeString("ss", "ID", SpreadsheetNamespace, id);

            // One Font element carries both bold and size. Title is the only style here that sets
            // both.
            if (bold || !string.IsNullOrWhiteSpace(size))
            {
                writer.WriteStartElement("Font", SpreadsheetNamespace);
                if (bold) writer.WriteAttributeString("ss", "Bold", SpreadsheetNamespace, "1");
                if (!string.IsNullOrWhiteSpace(size)) writer.WriteAttributeString("ss", "Size", SpreadsheetNamespace, size);
                writer.WriteEndElement();
            }

            // Wrapping is paired with top vertical alignment. Header and Text use it, so long
            // labels and equations wrap inside their cells.
            if (wrap)
            {
                writer.WriteStartElement("Alignment", SpreadsheetNamespace);
                writer.WriteAttributeString("ss", "Vertical", SpreadsheetNamespace, "Top");
                writer.WriteAttributeString("ss", "WrapText", SpreadsheetNamespace, "1");
                writer.WriteEndElement();
            }

            if (!string.IsNullOrWhiteSpace(numberFormat))
            {
                writer.WriteStartElement("NumberFormat", SpreadsheetNamespace);
                writer.WriteAttributeString("ss", "Format", SpreadsheetNamespace, numberFormat);
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// A two-column key/value sheet. The WriteKeyValue overloads pick a Text, Integer or Number
        /// cell from the value's type.
        /// </summary>
        private static void WriteOverviewSheet(
            XmlWriter writer,
            AgDengelemeProjesi project,
            AgDengelemeSonucu result,
            AgMatematikselModelSonucu model)
        {
            StartWorksheet(writer, "Özet");
            StartTable(writer);
            WriteSingleTextRow(writer, "zennorel.NET - Ağ Dengeleme Matematiksel Modeli", "Title");
            WriteKeyValue(writer, "Proje", project.Ad);
            WriteKeyValue(writer, "İstenen mod", project.Mod.ToString());
            WriteKeyValue(writer, "Hesap senaryosu", result.HesapSenaryosu.ToString());
            WriteKeyValue(writer, "Uygulanan mod", result.UygulananMod.ToString());
            WriteKeyValue(writer, "Çözüm yöntemi", model.CozumYontemi);
            WriteKeyValue(writer, "Açı birimi", project.AciBirimi.ToString());
            WriteKeyValue(writer, "Aktif ölçü", result.AktifOlcuSayisi);
            WriteKeyValue(writer, "Bilinmeyen", result.BilinmeyenSayisi);
            WriteKeyValue(writer, "Datum defekti", result.DatumDefekti);
            WriteKeyValue(writer, "Serbestlik derecesi", result.SerbestlikDerecesi);
            WriteKeyValue(writer, "İterasyon", result.IterasyonSayisi);
            WriteKeyValue(writer, "Varyans faktörü", result.VaryansFaktoru);
            WriteKeyValue(writer, "Birim ağırlıklı standart sapma", result.BirimAgirlikliStandartSapma);
            // The pass/fail state is written as text rather than a boolean cell.
            WriteKeyValue(writer, "Global test", result.GlobalTest.Gecti ? "GEÇTİ" : "KALDI");
            // When Ayarlar is null the limit is written as 0, which cannot be told apart from a
            // real zero limit.
            WriteKeyValue(writer, "Yakınsama koordinat sınırı (m)", project.Ayarlar?.KoordinatYakinsamaMetre ?? 0d);
            WriteKeyValue(writer, "Yakınsama yöneltme sınırı (rad)", project.Ayarlar?.AciYakinsamaRadyan ?? 0d);
            // An empty Text row acts as a visual spacer before the explanatory note.
            WriteSingleTextRow(writer, "", "Text");
            WriteSingleTextRow(
                writer,
                "İterasyon bir üçgen adımı değildir. Her iterasyonda ağdaki bütün aktif ölçülerle A, w, P ve normal denklemler yeniden kurulur; bütün koordinat ve yöneltme bilinmeyenleri aynı anda düzeltilir.",
                "Text");
            EndTable(writer);
            EndWorksheet(writer);
        }

        /// <summary>
        /// Writes fixed reference text only; no model data is read. Formulas are plain Unicode
        /// strings, not spreadsheet formulas.
        /// </summary>
        private static void WriteEquationSheet(XmlWriter writer)
        {
            StartWorksheet(writer, "Denklemler");
            StartTable(writer);
            WriteSingleTextRow(writer, "Kullanılan Matematiksel Model", "Title");
            WriteEquationRow(writer, "Genel lineer model", "v = A·Δ - w");
            WriteEquationRow(writer, "Amaç fonksiyonu", "min Φ = vᵀ·P·v");
            WriteEquationRow(writer, "Normal matris", "N = Aᵀ·P·A");
            WriteEquationRow(writer, "Normal sağ taraf", "n = Aᵀ·P·w");
            WriteEquationRow(writer, "Zorlamalı çözüm", "N·Δ = n");
            WriteEquationRow(writer, "Kofaktör matrisi", "Qxx = N⁻¹ (datum defekti yoksa)");
            WriteEquationRow(writer, "Serbest ağ KKT", "[N  G; Gᵀ  0]·[Δ; k] = [n; 0]");
            WriteEquationRow(writer, "Birim ağırlık varyansı", "s₀² = vᵀ·P·v / f");
            WriteEquationRow(writer, "Doğrultu", "rᵢⱼ = azimut(i,j) - ωᵢ");
            WriteEquationRow(writer, "Yatay açı", "α = azimut(i,ileri) - azimut(i,geri)");
            WriteEquationRow(writer, "Yatay mesafe", "sᵢⱼ = √[(Xⱼ-Xᵢ)² + (Yⱼ-Yᵢ)²]");
            WriteEquationRow(writer, "Ağırlık", "pᵢ = 1 / σᵢ²");
            WriteEquationRow(writer, "Nokta düzeltmesi", "X̂ = X₀ + dX,  Ŷ = Y₀ + dY");
            WriteEquationRow(writer, "Hata elipsi", "Σxy = s₀²·Qxy; yarı eksenler özdeğerlerden hesaplanır");
            WriteSingleTextRow(writer, "", "Text");
            WriteSingleTextRow(
                writer,
                "Açı gözlemleri radyana çevrilerek hesaplanır. Dış raporlarda kullanıcı birimine geri dönüştürülen değerler ayrıca gösterilebilir.",
                "Text");
            EndTable(writer);
            EndWorksheet(writer);
        }

        /// <summary>
        /// One row per triangle check. The header has 14 columns and each data row writes exactly
        /// 14 cells, so a new field must be added to both lists in the same position.
        /// </summary>
        private static void WriteTriangleClosureSheet(XmlWriter writer, AgDengelemeSonucu result)
        {
            StartWorksheet(writer, "Ucgen_Kapanmalari");
            StartTable(writer);
            WriteSingleTextRow(
                writer,
                "Dengeleme öncesi bağımsız üçgen kapanma kontrolleri",
                "Title");

            WriteHeaderRow(
                writer,
                "Üçgen",
                "A (g)",
                "B (g)",
                "C (g)",
                "Toplam (g)",
                "Açısal kapanma (cc)",
                "Açısal tolerans (cc)",
                "Açısal |f|/σ",
                "Mesafe kapanma (mm)",
                "Mesafe tolerans (mm)",
                "Mesafe |f|/σ",
                "Üçgen eşitsizliği",
                "Durum",
                "Açıklama");

            // A null list gives a sheet with only the title and header rows.
            foreach (var item in result.UcgenKapanmalari ?? new List<AgUcgenKapanmaSonucu>())
            {
                StartRow(writer);
                WriteTextCell(writer, item.Ucgen, "Text");
                // Missing values become empty Text cells rather than skipped cells, which keeps
                // the following columns aligned under their headers.
                WriteNullableNumberCell(writer, item.AciA_Gon);
                WriteNullableNumberCell(writer, item.AciB_Gon);
                WriteNullableNumberCell(writer, item.AciC_Gon);
                WriteNullableNumberCell(writer, item.AciToplami_Gon);
                WriteNullableNumberCell(writer, item.AcisalKapanma_Cc);
                WriteNullableNumberCell(writer, item.AcisalSinir_Cc);
                WriteNullableNumberCell(writer, item.AcisalStandartDeger);
                WriteNullableNumberCell(writer, item.MesafeKapanma_Mm);
                WriteNullableNumberCell(writer, item.MesafeSinir_Mm);
                WriteNullableNumberCell(writer, item.MesafeStandartDeger);
                WriteTextCell(writer, item.UcgenEsitsizligi, "Text");
                WriteTextCell(writer, item.Durum, "Text");
                WriteTextCell(writer, item.Aciklama, "Text");
                EndRow(writer);
            }

            EndTable(writer);
            EndWorksheet(writer);
        }

        /// <summary>
        /// One row per pre-correction record. All numeric fields here are non-nullable and use the
        /// Number style, while identifiers and units are text.
        /// </summary>
        private static void WritePreCorrectionSheet(
            XmlWriter writer,
            AgDengelemeSonucu result)
        {
            StartWorksheet(writer, "On_Duzeltmeler");
            StartTable(writer);
            WriteSingleTextRow(
                writer,
                "Alternatif hesap senaryosu ön düzeltmeleri — ham Rasat değiştirilmemiştir",
                "Title");

            WriteHeaderRow(
                writer,
                "Ölçü ID",
                "İlgili üçgenler",
                "Tür",
                "Durulan",
                "Bakılan",
                "Geri bakılan",
                "İleri bakılan",
                "Ham değer",
                "Senaryo değeri",
                "Ön düzeltme",
                "Standart sapma",
                "|d|/σ",
                "Birim",
                "Gerekçe");

            foreach (var item in result.OnDuzeltmeler ?? new List<AgOnDuzeltmeKaydi>())
            {
                StartRow(writer);
                WriteTextCell(writer, item.OlcuId, "Text");
                WriteTextCell(writer, item.Ucgenler, "Text");
                // The enum's name is written as text, not its numeric value.
                WriteTextCell(writer, item.OlcuTuru.ToString(), "Text");
                WriteTextCell(writer, item.Durulan, "Text");
                WriteTextCell(writer, item.Bakilan, "Text");
                WriteTextCell(writer, item.GeriBakilan, "Text");
                WriteTextCell(writer, item.IleriBakilan, "Text");
                WriteNumberCell(writer, item.HamDeger, "Number");
                WriteNumberCell(writer, item.SenaryoDegeri, "Number");
                WriteNumberCell(writer, item.Duzeltme, "Number");
                WriteNumberCell(writer, item.StandartSapma, "Number");
                WriteNumberCell(writer, item.DuzeltmeSigma, "Number");
                WriteTextCell(writer, item.Birim, "Text");
                WriteTextCell(writer, item.Gerekce, "Text");
                EndRow(writer);
            }

            EndTable(writer);
            EndWorksheet(writer);
        }

        /// <summary>
        /// Same layout as the closure sheet but without the triangle-inequality column: 13 headers
        /// and 13 cells per row.
        /// </summary>
        private static void WriteScenarioTriangleSheet(
            XmlWriter writer,
            AgDengelemeSonucu result)
        {
            StartWorksheet(writer, "Senaryo_Ucgenleri");
            StartTable(writer);
            WriteSingleTextRow(
                writer,
                "Ön düzeltme sonrasında yeniden hesaplanan üçgen kapanmaları",
                "Title");

            WriteHeaderRow(
                writer,
                "Üçgen",
                "A (g)",
                "B (g)",
                "C (g)",
                "Toplam (g)",
                "Açısal kapanma (cc)",
                "Açısal tolerans (cc)",
                "Açısal |f|/σ",
                "Mesafe kapanma (mm)",
                "Mesafe tolerans (mm)",
                "Mesafe |f|/σ",
                "Durum",
                "Açıklama");

            foreach (var item in result.SenaryoSonrasiUcgenKapanmalari ?? new List<AgUcgenKapanmaSonucu>())
            {
                StartRow(writer);
                WriteTextCell(writer, item.Ucgen, "Text");
                WriteNullableNumberCell(writer, item.AciA_Gon);
                WriteNullableNumberCell(writer, item.AciB_Gon);
                WriteNullableNumberCell(writer, item.AciC_Gon);
                WriteNullableNumberCell(writer, item.AciToplami_Gon);
                WriteNullableNumberCell(writer, item.AcisalKapanma_Cc);
                WriteNullableNumberCell(writer, item.AcisalSinir_Cc);
                WriteNullableNumberCell(writer, item.AcisalStandartDeger);
                WriteNullableNumberCell(writer, item.MesafeKapanma_Mm);
                WriteNullableNumberCell(writer, item.MesafeSinir_Mm);
                WriteNullableNumberCell(writer, item.MesafeStandartDeger);
                WriteTextCell(writer, item.Durum, "Text");
                WriteTextCell(writer, item.Aciklama, "Text");
                EndRow(writer);
            }

            EndTable(writer);
            EndWorksheet(writer);
        }

        /// <summary>
        /// Lists each unknown with its 1-based position. Index i here is the same index used for
        /// the column labels of the A, N and Qxx sheets, so the number identifies a matrix column.
        /// </summary>
        private static void WriteUnknownSheet(
            XmlWriter writer,
            AgMatematikselModelSonucu model)
        {
            StartWorksheet(writer, "Bilinmeyenler");
            StartTable(writer);
            WriteHeaderRow(writer, "Kolon", "Bilinmeyen");
            for (int i = 0; i < model.BilinmeyenAdlari.Count; i++)
            {
                StartRow(writer);
                WriteNumberCell(writer, i + 1, "Integer");
                WriteTextCell(writer, model.BilinmeyenAdlari[i], "Text");
                EndRow(writer);
            }
            EndTable(writer);
            EndWorksheet(writer);
        }

        /// <summary>
        /// One row per observation-row name. w, p, computed value and v are read by position
        /// through ValueAt, so a shorter or null vector yields 0 instead of an exception.
        /// </summary>
        private static void WriteObservationSheet(
            XmlWriter writer,
            AgDengelemeProjesi project,
            AgMatematikselModelSonucu model)
        {
            StartWorksheet(writer, "Ölçü_Satırları");
            StartTable(writer);
            WriteHeaderRow(
                writer,
                "Satır",
                "Ölçü",
                "w",
                "p",
                "Hesaplanan",
                "v");
            // The row count follows the names list, not the vector lengths. A null list gives a
            // header-only sheet.
            int rowCount = model.OlcuSatirAdlari?.Count ?? 0;
            for (int i = 0; i < rowCount; i++)
            {
                StartRow(writer);
                WriteNumberCell(writer, i + 1, "Integer");
                WriteTextCell(writer, model.OlcuSatirAdlari[i], "Text");
                WriteNumberCell(writer, ValueAt(model.KapanmaVektoruW, i), "Number");
                WriteNumberCell(writer, ValueAt(model.AgirlikKosegeniP, i), "Number");
                WriteNumberCell(writer, ValueAt(model.HesaplananOlculer, i), "Number");
                WriteNumberCell(writer, ValueAt(model.ArtikVektoruV, i), "Number");
                EndRow(writer);
            }
            EndTable(writer);
            EndWorksheet(writer);
        }

        /// <summary>
        /// Renders each row of the final design matrix as readable text next to its w and v.
        /// </summary>
        private static void WriteCorrectionEquationSheet(
            XmlWriter writer,
            AgMatematikselModelSonucu model)
        {
            StartWorksheet(writer, "Duzeltme_Denklemleri");
            StartTable(writer);
            WriteSingleTextRow(
                writer,
                "Her satır son lineerleştirme noktasındaki açık düzeltme denklemidir: v = A·Δ - w",
                "Title");
            WriteHeaderRow(
                writer,
                "Satır",
                "Ölçü",
                "Açık düzeltme denklemi",
                "w",
                "v");
            // Rows follow A rather than the names. If the names list is shorter, NameAt supplies
            // labels such as "Ölçü7".
            int rowCount = RowCount(model.TasarimMatrisiA);
            for (int rowIndex = 0; rowIndex < rowCount; rowIndex++)
            {
                StartRow(writer);
                WriteNumberCell(writer, rowIndex + 1, "Integer");
                WriteTextCell(writer, NameAt(model.OlcuSatirAdlari, rowIndex, "Ölçü"), "Text");
                WriteTextCell(writer, BuildCorrectionEquation(model, rowIndex), "Text");
                WriteNumberCell(writer, ValueAt(model.KapanmaVektoruW, rowIndex), "Number");
                WriteNumberCell(writer, ValueAt(model.ArtikVektoruV, rowIndex), "Number");
                EndRow(writer);
            }
            EndTable(writer);
            EndWorksheet(writer);
        }

        /// <summary>
        /// One row per row of the final N, showing the expanded equation text and its
        /// right-hand-side value n.
        /// </summary>
        private static void WriteNormalEquationSheet(
            XmlWriter writer,
            AgMatematikselModelSonucu model)
        {
            StartWorksheet(writer, "Normal_Denklemler");
            StartTable(writer);
            WriteSingleTextRow(
                writer,
                "Son iterasyondaki açık normal denklemler: N·Δ = n",
                "Title");
            WriteHeaderRow(
                writer,
                "Denklem",
                "Bilinmeyen",
                "Açık normal denklem",
                "n");
            // N's row count drives the loop. For a null N, RowCount gives 0 and only the title and
            // header appear.
            int unknownCount = RowCount(model.NormalMatrisN);
            for (int unknownIndex = 0; unknownIndex < unknownCount; unknownIndex++)
            {
                StartRow(writer);
                WriteNumberCell(writer, unknownIndex + 1, "Integer");
                WriteTextCell(writer, NameAt(model.BilinmeyenAdlari, unknownIndex, "Δ"), "Text");
                WriteTextCell(writer, BuildNormalEquation(model, unknownIndex), "Text");
                WriteNumberCell(writer, ValueAt(model.NormalSagTarafN, unknownIndex), "Number");
                EndRow(writer);
            }
            EndTable(writer);
            EndWorksheet(writer);
        }

        /// <summary>
        /// Builds "vK = Σ a·Δ ∓ |w|" for one row of A. For example, row 0 with coefficients [0.5,
        /// 0, -2], names dX1, dY1, dX2 and w = 0.003 gives "v1 = 5.0000000000E-01·dX1 -
        /// 2.0000000000E+00·dX2 - 3.0000000000E-03". The caller must pass a row inside A.
        /// </summary>
        private static string BuildCorrectionEquation(
            AgMatematikselModelSonucu model,
            int row)
        {
            var builder = new StringBuilder();
            builder.Append("v");
            builder.Append(row + 1);
            builder.Append(" = ");

            bool hasPreviousTerm = false;
            // Columns come from A. Names are looked up by the same index, with "Δn" as fallback.
            int columnCount = ColumnCount(model.TasarimMatrisiA);
            for (int column = 0; column < columnCount; column++)
            {
                double coefficient = model.TasarimMatrisiA[row, column];
                // Coefficients with magnitude at most 1e-18, exact zeros included, are left out,
                // which keeps the text of sparse rows short.
                if (Math.Abs(coefficient) <= 1e-18) continue;

                AppendSignedTerm(
                    builder,
                    coefficient,
                    NameAt(model.BilinmeyenAdlari, column, "Δ"),
                    hasPreviousTerm);
                hasPreviousTerm = true;
            }

            // If every coefficient was left out, the sum is shown as "0" so the equation still has
            // a left term.
            if (!hasPreviousTerm) builder.Append("0");

            double misclosure = ValueAt(model.KapanmaVektoruW, row);
            // Because the model is v = A·Δ − w, a non-negative w is shown as " - |w|" and a
            // negative one as " + |w|". For example, w = -0.002 appends " + 2.0000000000E-03".
            builder.Append(misclosure >= 0d ? " - " : " + ");
            builder.Append(Math.Abs(misclosure).ToString(
                "0.0000000000E+00",
                CultureInfo.InvariantCulture));
            return builder.ToString();
        }

        /// <summary>
        /// Same term rendering as BuildCorrectionEquation, applied to one row of N. There is no
        /// left-hand label, and the text ends with " = " followed by n for that row, or 0 if n is
        /// missing.
        /// </summary>
        private static string BuildNormalEquation(
            AgMatematikselModelSonucu model,
            int row)
        {
            var builder = new StringBuilder();
            bool hasPreviousTerm = false;
            int columnCount = ColumnCount(model.NormalMatrisN);

            for (int column = 0; column < columnCount; column++)
            {
                double coefficient = model.NormalMatrisN[row, column];
                if (Math.Abs(coefficient) <= 1e-18) continue;

                AppendSignedTerm(
                    builder,
                    coefficient,
                    NameAt(model.BilinmeyenAdlari, column, "Δ"),
                    hasPreviousTerm);
                hasPreviousTerm = true;
            }

            if (!hasPreviousTerm) builder.Append("0");

            builder.Append(" = ");
            builder.Append(ValueAt(model.NormalSagTarafN, row).ToString(
                "0.0000000000E+00",
                CultureInfo.InvariantCulture));
            return builder.ToString();
        }

        /// <summary>
        /// The first term gets only a bare "-" when negative, and later terms get a " + " or " - "
        /// separator. The magnitude follows in fixed scientific format. For example, a first
        /// coefficient of -0.25 for dX1 gives "-2.5000000000E-01·dX1".
        /// </summary>
        private static void AppendSignedTerm(
            StringBuilder target,
            double coefficient,
            string variableName,
            bool hasPreviousTerm)
        {
            if (hasPreviousTerm)
            {
                target.Append(coefficient >= 0d ? " + " : " - ");
            }
            else if (coefficient < 0d)
            {
                target.Append("-");
            }

            target.Append(Math.Abs(coefficient).ToString(
                "0.0000000000E+00",
                CultureInfo.InvariantCulture));
            target.Append("·");
            target.Append(variableName);
        }

        /// <summary>
        /// One row per iteration record. The N size is written as text such as "24 x 24", with "0 x
        /// 0" for a null matrix, and a null w counts as length 0.
        /// </summary>
        private static void WriteIterationSummarySheet(XmlWriter writer, AgMatematikselModelSonucu model)
        {
            StartWorksheet(writer, "İterasyonlar");
            StartTable(writer);
            WriteHeaderRow(writer, "İterasyon", "Maks. koordinat düzeltmesi (m)", "Maks. yöneltme düzeltmesi (rad)", "N boyutu", "w boyutu");
            foreach (var item in model.Iterasyonlar ?? new List<AgIterasyonModelKaydi>())
            {
                StartRow(writer);
                WriteNumberCell(writer, item.IterasyonNo, "Integer");
                WriteNumberCell(writer, item.MaksimumKoordinatDuzeltmesi, "Number");
                WriteNumberCell(writer, item.MaksimumYoneltmeDuzeltmesiRadyan, "Number");
                WriteTextCell(writer, RowCount(item.NormalMatris) + " x " + ColumnCount(item.NormalMatris), "Text");
                WriteNumberCell(writer, item.KapanmaVektoru?.Length ?? 0, "Integer");
                EndRow(writer);
            }
            EndTable(writer);
            EndWorksheet(writer);
        }

        /// <summary>
        /// Unknowns run down the rows and iterations across the columns, with headers such as "It
        /// 1". Missing entries in an iteration's correction vector show as 0.
        /// </summary>
        private static void WriteIterationCorrectionSheet(XmlWriter writer, AgMatematikselModelSonucu model)
        {
            StartWorksheet(writer, "İterasyon_dX");
            StartTable(writer);
            var iterations = model.Iterasyonlar ?? new List<AgIterasyonModelKaydi>();
            var headers = new List<string> { "Bilinmeyen" };
            headers.AddRange(iterations.Select(x => "It " + x.IterasyonNo));
            WriteHeaderRow(writer, headers);

            for (int row = 0; row < model.BilinmeyenAdlari.Count; row++)
            {
                StartRow(writer);
                WriteTextCell(writer, model.BilinmeyenAdlari[row], "Text");
                foreach (var item in iterations)
                    WriteNumberCell(writer, ValueAt(item.DuzeltmeVektoru, row), "Number");
                EndRow(writer);
            }

            EndTable(writer);
            EndWorksheet(writer);
        }

        /// <summary>
        /// Same grid shape as the correction sheet, but with observation rows down the side and
        /// each iteration's misclosure vector across.
        /// </summary>
        private static void WriteIterationClosureSheet(XmlWriter writer, AgMatematikselModelSonucu model)
        {
            var iterations = model.Iterasyonlar ?? new List<AgIterasyonModelKaydi>();
            StartWorksheet(writer, "İterasyon_w");
            StartTable(writer);
            var headers = new List<string> { "Ölçü satırı" };
            headers.AddRange(iterations.Select(x => "It " + x.IterasyonNo));
            WriteHeaderRow(writer, headers);

            // A null names list makes the loop bound 0, so no data rows are written.
            for (int row = 0; row < (model.OlcuSatirAdlari?.Count ?? 0); row++)
            {
                StartRow(writer);
                WriteTextCell(writer, model.OlcuSatirAdlari[row], "Text");
                foreach (var item in iterations)
                    WriteNumberCell(writer, ValueAt(item.KapanmaVektoru, row), "Number");
                EndRow(writer);
            }

            EndTable(writer);
            EndWorksheet(writer);
        }

        /// <summary>
        /// Lists the right-hand side n of the final normal equations against each unknown name.
        /// </summary>
        private static void WriteFinalVectorSheet(XmlWriter writer, AgMatematikselModelSonucu model)
        {
            StartWorksheet(writer, "Son_Vektörler");
            StartTable(writer);
            WriteHeaderRow(writer, "Bilinmeyen", "n = AᵀPw");
            for (int i = 0; i < model.BilinmeyenAdlari.Count; i++)
            {
                StartRow(writer);
                WriteTextCell(writer, model.BilinmeyenAdlari[i], "Text");
                WriteNumberCell(writer, ValueAt(model.NormalSagTarafN, i), "Number");
                EndRow(writer);
            }
            EndTable(writer);
            EndWorksheet(writer);
        }

        /// <summary>
        /// Puts one iteration's n and Δ side by side per unknown. The name is sanitized here and
        /// again in StartWorksheet; because SafeSheetName gives the same result when applied twice,
        /// the name is unchanged.
        /// </summary>
        private static void WriteIterationVectorSheet(
            XmlWriter writer,
            string sheetName,
            AgIterasyonModelKaydi iteration,
            AgMatematikselModelSonucu model)
        {
            StartWorksheet(writer, SafeSheetName(sheetName));
            StartTable(writer);
            WriteHeaderRow(writer, "Bilinmeyen", "n", "Δ");
            for (int i = 0; i < model.BilinmeyenAdlari.Count; i++)
            {
                StartRow(writer);
                WriteTextCell(writer, model.BilinmeyenAdlari[i], "Text");
                WriteNumberCell(writer, ValueAt(iteration.NormalSagTaraf, i), "Number");
                WriteNumberCell(writer, ValueAt(iteration.DuzeltmeVektoru, i), "Number");
                EndRow(writer);
            }
            EndTable(writer);
            EndWorksheet(writer);
        }

        /// <summary>
        /// Writes a dense matrix with a header row of column labels and a first column of row
        /// labels, splitting wide matrices into several sheets.
        /// </summary>
        private static void WriteMatrixSheets(
            XmlWriter writer,
            string baseName,
            double[,] matrix,
            IList<string> rowNames,
            IList<string> columnNames)
        {
            int rowCount = RowCount(matrix);
            int columnCount = ColumnCount(matrix);
            // A null matrix or a zero dimension produces no sheet at all.
            if (rowCount == 0 || columnCount == 0) return;

            // Ceiling division: 180 columns give 1 block and 181 give 2.
            int blockCount = (columnCount + MatrixColumnBlockSize - 1) / MatrixColumnBlockSize;
            for (int block = 0; block < blockCount; block++)
            {
                int firstColumn = block * MatrixColumnBlockSize;
                int lastColumnExclusive = Math.Min(columnCount, firstColumn + MatrixColumnBlockSize);
                // Only split matrices get a 1-based suffix, so a single block keeps the plain base
                // name.
                string sheetName = blockCount == 1
                    ? baseName
                    : baseName + "_" + (block + 1);

                StartWorksheet(writer, SafeSheetName(sheetName));
                StartTable(writer);

                // The header row holds a corner label plus the labels of this block's columns
                // only. Fallback labels use the global index, for example C181 on the second
                // sheet.
                StartRow(writer);
                WriteTextCell(writer, "Satır / Kolon", "Header");
                for (int column = firstColumn; column < lastColumnExclusive; column++)
                    WriteTextCell(writer, NameAt(columnNames, column, "C"), "Header");
                EndRow(writer);

                // Every block repeats all rows with their row labels, so each sheet can be read on
                // its own.
                for (int row = 0; row < rowCount; row++)
                {
                    StartRow(writer);
                    WriteTextCell(writer, NameAt(rowNames, row, "R"), "Header");
                    for (int column = firstColumn; column < lastColumnExclusive; column++)
                        WriteNumberCell(writer, matrix[row, column], "Number");
                    EndRow(writer);
                }

                EndTable(writer);
                EndWorksheet(writer);
            }
        }

        // ------------------------------------------------------------------
        // Utilities
        // ------------------------------------------------------------------

        private static List<string> BuildIndexedNames(string prefix, int count)
        {
            // Labels are 1-based: prefix "g" with count 3 gives g1, g2, g3. A count of 0 gives an
            // empty list.
            var result = new List<string>();
            for (int i = 0; i < count; i++) result.Add(prefix + (i + 1));
            return result;
        }

        private static string NameAt(IList<string> names, int index, string fallbackPrefix)
        {
            // Falls back to prefix plus 1-based index when the list is null, the index is out of
            // range or the entry is blank. For example, ("R", 4) gives "R5".
            if (names != null && index >= 0 && index < names.Count && !string.IsNullOrWhiteSpace(names[index]))
                return names[index];
            return fallbackPrefix + (index + 1);
        }

        private static int RowCount(double[,] matrix)
        {
            // A null matrix counts as 0 rows, which callers use to skip sheets or rows.
            return matrix == null ? 0 : matrix.GetLength(0);
        }

        private static int ColumnCount(double[,] matrix)
        {
            // Same null handling as RowCount, for the second dimension.
            return matrix == null ? 0 : matrix.GetLength(1);
        }

        private static double ValueAt(double[] values, int index)
        {
            // A null vector or out-of-range index reads as 0, so such cells show 0 rather than
            // staying empty.
            return values != null && index >= 0 && index < values.Length ? values[index] : 0d;
        }

        /// <summary>
        /// Applies Excel's sheet-name rules. A blank name becomes "Sayfa", each of : \ / ? * [ ]
        /// becomes '_', and the result is cut to 31 characters. The operation gives the same result
        /// if applied twice.
        /// </summary>
        private static string SafeSheetName(string name)
        {
            string text = string.IsNullOrWhiteSpace(name) ? "Sayfa" : name;
            char[] invalid = { ':', '\\', '/', '?', '*', '[', ']' };
            foreach (char c in invalid) text = text.Replace(c, '_');
            return text.Length > 31 ? text.Substring(0, 31) : text;
        }

        /// <summary>
        /// Writes a label/formula pair: the label in Header style and the formula in Text style.
        /// </summary>
        private static void WriteEquationRow(XmlWriter writer, string title, string equation)
        {
            StartRow(writer);
            WriteTextCell(writer, title, "Header");
            WriteTextCell(writer, equation, "Text");
            EndRow(writer);
        }

        /// <summary>
        /// String overload: the value goes into a Text cell.
        /// </summary>
        private static void WriteKeyValue(XmlWriter writer, string key, string value)
        {
            StartRow(writer);
            WriteTextCell(writer, key, "Header");
            WriteTextCell(writer, value, "Text");
            EndRow(writer);
        }

        /// <summary>
        /// Integer overload: the value is written as a Number cell with the Integer style.
        /// </summary>
        private static void WriteKeyValue(XmlWriter writer, string key, int value)
        {
            StartRow(writer);
            WriteTextCell(writer, key, "Header");
            WriteNumberCell(writer, value, "Integer");
            EndRow(writer);
        }

        /// <summary>
        /// Double overload: the value is written with full precision and displayed in scientific
        /// format.
        /// </summary>
        private static void WriteKeyValue(XmlWriter writer, string key, double value)
        {
            StartRow(writer);
            WriteTextCell(writer, key, "Header");
            WriteNumberCell(writer, value, "Number");
            EndRow(writer);
        }

        /// <summary>
        /// Writes a single cell in its own row with the given style, used for titles, notes and
        /// blank spacers.
        /// </summary>
        private static void WriteSingleTextRow(XmlWriter writer, string text, string style)
        {
            StartRow(writer);
            WriteTextCell(writer, text, style);
            EndRow(writer);
        }

        /// <summary>
        /// Writes all values as Header cells in one row. The params form serves fixed headers.
        /// </summary>
        private static void WriteHeaderRow(XmlWriter writer, params string[] values)
        {
            StartRow(writer);
            foreach (string value in values) WriteTextCell(writer, value, "Header");
            EndRow(writer);
        }

        /// <summary>
        /// Same as the params form, for header lists built at run time from the iterations.
        /// </summary>
        private static void WriteHeaderRow(XmlWriter writer, IEnumerable<string> values)
        {
            StartRow(writer);
            foreach (string value in values) WriteTextCell(writer, value, "Header");
            EndRow(writer);
        }

        /// <summary>
        /// Leaves the Worksheet element open; the caller must add a Table and later call EndTable
        /// and then EndWorksheet, in that order.
        /// </summary>
        private static void StartWorksheet(XmlWriter writer, string name)
        {
            writer.WriteStartElement("Worksheet", SpreadsheetNamespace);
            writer.WriteAttributeString("ss", "Name", SpreadsheetNamespace, SafeSheetName(name));
        }

        /// <summary>
        /// The End helpers just close the innermost open element, so correct pairing depends
        /// entirely on call order.
        /// </summary>
        private static void EndWorksheet(XmlWriter writer) { writer.WriteEndElement(); }
        private static void StartTable(XmlWriter writer) { writer.WriteStartElement("Table", SpreadsheetNamespace); }

        private static void EndTable(XmlWriter writer) { writer.WriteEndElement(); }
        private static void StartRow(XmlWriter writer) { writer.WriteStartElement("Row", SpreadsheetNamespace); }

        private static void EndRow(XmlWriter writer) { writer.WriteEndElement(); }

        /// <summary>
        /// The StyleID attribute is omitted for a blank style, and a null value is written as an
        /// empty string. Data is always typed String here, so numeric-looking text stays text.
        /// </summary>
        private static void WriteTextCell(XmlWriter writer, string value, string style)
        {
            writer.WriteStartElement("Cell", SpreadsheetNamespace);
            if (!string.IsNullOrWhiteSpace(style)) writer.WriteAttributeString("ss", "StyleID", SpreadsheetNamespace, style);
            writer.WriteStartElement("Data", SpreadsheetNamespace);
            writer.WriteAttributeString("ss", "Type", SpreadsheetNamespace, "String");
            writer.WriteString(value ?? "");
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        /// <summary>
        /// A missing value still produces a cell, which keeps later columns in place.
        /// </summary>
        private static void WriteNullableNumberCell(XmlWriter writer, double? value)
        {
            if (value.HasValue) WriteNumberCell(writer, value.Value, "Number");
            else WriteTextCell(writer, "", "Text");
        }

        /// <summary>
        /// "R" with the invariant culture gives a round-trippable value with '.' as the decimal
        /// separator, whatever the current culture.
        /// </summary>
        private static void WriteNumberCell(XmlWriter writer, double value, string style)
        {
            writer.WriteStartElement("Cell", SpreadsheetNamespace);
            if (!string.IsNullOrWhiteSpace(style)) writer.WriteAttributeString("ss", "StyleID", SpreadsheetNamespace, style);
            writer.WriteStartElement("Data", SpreadsheetNamespace);
            writer.WriteAttributeString("ss", "Type", SpreadsheetNamespace, "Number");
            writer.WriteString(value.ToString("R", CultureInfo.InvariantCulture));
            writer.WriteEndElement();
            writer.WriteEndElement();
        }
    }
}
