/*
 * Writes headers and object rows as a one-sheet Excel XML Spreadsheet 2003 text file, not a zipped
 * package. Yaz checks its arguments, creates the folder, and writes the fixed workbook and style
 * preamble. It then writes a styled header row and one row per entry. HucreYaz picks a number,
 * date or text cell for each value, header and text cells both go through MetinHucreYaz, and
 * XmlGuvenli escapes every written value. The header count fixes the column count of every row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security;
using System.Text;

namespace _valmeTia
{
    internal static class BasitXlsxYazici
    {
        public static void Yaz(
            string dosyaYolu,
            IList<string> basliklar,
            IList<object[]> satirlar)
        {
            if (string.IsNullOrWhiteSpace(dosyaYolu))
                throw new ArgumentException("Dosya yolu boş olamaz.", nameof(dosyaYolu));

            if (basliklar == null)
                throw new ArgumentNullException(nameof(basliklar));

            if (satirlar == null)
                throw new ArgumentNullException(nameof(satirlar));

            // GetDirectoryName gives an empty string for a bare file name, so folder creation is
            // skipped and the file is written relative to the current directory.
            var klasor = Path.GetDirectoryName(dosyaYolu);

            if (!string.IsNullOrEmpty(klasor) && !Directory.Exists(klasor))
                Directory.CreateDirectory(klasor);

            // Append is false, so an existing file is overwritten; the UTF-8 encoder with a byte
            // order mark matches the utf-8 declaration on the first line.
            using (var writer = new StreamWriter(
                dosyaYolu,
                false,
                new UTF8Encoding(true)))
            {
                writer.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                writer.WriteLine("<?mso-application progid=\"Excel.Sheet\"?>");
                writer.WriteLine(
                    "<Workbook xmlns=\"urn:schemas-microsoft-com:office:spreadsheet\" xmlns:o=\"urn:schemas-microsoft-com:office:office\" xmlns:x=\"urn:schemas-microsoft-com:office:excel\" xmlns:ss=\"urn:schemas-microsoft-com:office:spreadsheet\" xmlns:html=\"http://www.w3.org/TR/REC-html40\">");

                // Three styles are referenced by ID below: Header for the first row, Number for
                // numeric cells (format 0.0000, so 2.5 shows as 2.5000), and Default for
                // everything else.
                writer.WriteLine("<Styles>");
                writer.WriteLine(
                    "<Style ss:ID=\"Default\" ss:Name=\"Normal\"><Alignment ss:Vertical=\"Bottom\"/><Borders/><Font ss:FontName=\"Calibri\" ss:Size=\"10\"/><Interior/><NumberFormat/><Protection/></Style>");
                writer.WriteLine(
                    "<Style ss:ID=\"Header\"><Font ss:FontName=\"Calibri\" ss:Size=\"10\" ss:Bold=\"1\"/><Interior ss:Color=\"#D9EAF7\" ss:Pattern=\"Solid\"/><Borders><Border ss:Position=\"Bottom\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\"/></Borders></Style>");
                writer.WriteLine(
                    "<Style ss:ID=\"Number\"><NumberFormat ss:Format=\"0.0000\"/></Style>");
                writer.WriteLine("</Styles>");

                writer.WriteLine("<Worksheet ss:Name=\"Noktalar\">");
                writer.WriteLine("<Table>");

                writer.WriteLine("<Row>");

                for (var kolon = 0; kolon < basliklar.Count; kolon++)
                {
                    MetinHucreYaz(
                        writer,
                        basliklar[kolon],
                        "Header");
                }

                writer.WriteLine("</Row>");

                for (var satirIndex = 0; satirIndex < satirlar.Count; satirIndex++)
                {
                    writer.WriteLine("<Row>");

                    // A null row becomes an empty array, so it is written as a full row of empty
                    // text cells instead of failing.
                    var satir = satirlar[satirIndex] ?? new object[0];

                    // The header count decides how many cells each row gets: extra values are
                    // dropped and missing ones become empty cells, so with three headers the row
                    // {1, "a"} gives Number 1, String a and an empty String.
                    for (var kolon = 0; kolon < basliklar.Count; kolon++)
                    {
                        var deger = kolon < satir.Length
                            ? satir[kolon]
                            : null;

                        HucreYaz(writer, deger);
                    }

                    writer.WriteLine("</Row>");
                }

                writer.WriteLine("</Table>");
                // Freezes the header row: the horizontal split sits below row one and the lower
                // pane is active, so the headers stay in view while scrolling.
                writer.WriteLine(
                    "<WorksheetOptions xmlns=\"urn:schemas-microsoft-com:office:excel\"><FreezePanes/><FrozenNoSplit/><SplitHorizontal>1</SplitHorizontal><TopRowBottomPane>1</TopRowBottomPane><ActivePane>2</ActivePane></WorksheetOptions>");
                writer.WriteLine("</Worksheet>");
                writer.WriteLine("</Workbook>");
            }
        }

        private static void HucreYaz(
            StreamWriter writer,
            object deger)
        {
            // Null and DBNull both give an unstyled empty text cell, which keeps later values in
            // their columns.
            if (deger == null || deger == DBNull.Value)
            {
                MetinHucreYaz(writer, string.Empty, null);
                return;
            }

            if (SayisalMi(deger))
            {
                // The invariant culture always prints a dot as the decimal separator, so 3.5 is
                // written as 3.5 even when the current culture would print 3,5.
                var metin = Convert.ToString(
                    deger,
                    CultureInfo.InvariantCulture);

                writer.Write("<Cell ss:StyleID=\"Number\"><Data ss:Type=\"Number\">");
                writer.Write(XmlGuvenli(metin));
                writer.WriteLine("</Data></Cell>");
                return;
            }

            if (deger is DateTime tarih)
            {
                writer.Write("<Cell><Data ss:Type=\"DateTime\">");
                writer.Write(tarih.ToString(
                    "yyyy-MM-ddTHH:mm:ss.fff",
                    CultureInfo.InvariantCulture));
                writer.WriteLine("</Data></Cell>");
                return;
            }

            // Any other type, such as bool or string, is written as text using the current
            // culture's formatting.
            MetinHucreYaz(
                writer,
                Convert.ToString(
                    deger,
                    CultureInfo.CurrentCulture),
                null);
        }

        private static void MetinHucreYaz(
            StreamWriter writer,
            string deger,
            string stil)
        {
            writer.Write("<Cell");

            if (!string.IsNullOrEmpty(stil))
            {
                writer.Write(" ss:StyleID=\"");
                writer.Write(stil);
                writer.Write("\"");
            }

            writer.Write("><Data ss:Type=\"String\">");
            writer.Write(XmlGuvenli(deger));
            writer.WriteLine("</Data></Cell>");
        }

        /// <summary>
        /// Only the built-in integral types, float, double and decimal count as numbers; a string
        /// of digits or any other type falls through to a text cell.
        /// </summary>
        private static bool SayisalMi(object deger)
        {
            return deger is byte ||
                   deger is sbyte ||
                   deger is short ||
                   deger is ushort ||
                   deger is int ||
                   deger is uint ||
                   deger is long ||
                   deger is ulong ||
                   deger is float ||
                   deger is double ||
                   deger is decimal;
        }

        /// <summary>
        /// SecurityElement.Escape replaces &lt;, &gt;, &amp;, quote and apostrophe with XML
        /// entities; a null input or a null result both become an empty string.
        /// </summary>
        private static string XmlGuvenli(string deger)
        {
            return SecurityElement.Escape(deger ?? string.Empty) ?? string.Empty;
        }
    }
}
