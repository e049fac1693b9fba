/*
 * Builds a one-sheet SpreadsheetML workbook with a header row of nine labels followed by one row
 * per non-null output row, with its nine values in the header's column order. Write opens the
 * XmlWriter, writes the envelope (processing instruction, Workbook, Worksheet, Table) and passes
 * every row, header included, to WriteRow. WriteRow decides for each cell whether it holds a
 * number or text. Elements are closed in the reverse order of opening.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml;

namespace _valmeTia
{
    /// <summary>
    /// Writes the levelling forward/return rows as an Excel 2003 XML (SpreadsheetML) workbook, the
    /// format the "Output (Excel)" button saves (*.xml).
    /// </summary>
    internal static class SimpleNivelmanExcelWriter
    {
        /// <summary>
        /// Every element and attribute is written in this namespace; Workbook also declares it
        /// under the prefix "ss", so attributes such as Name and Type come out as ss:Name and
        /// ss:Type.
        /// </summary>
        private const string Ss = "urn:schemas-microsoft-com:office:spreadsheet";

        internal static void Write(string path, List<NivelmanOutputRow> rows)
        {
            // UTF8Encoding(false) leaves out the byte order mark.
            var settings = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) };
            using (XmlWriter w = XmlWriter.Create(path, settings))
            {
                w.WriteStartDocument();
                w.WriteProcessingInstruction("mso-application", "progid=\"Excel.Sheet\"");
                w.WriteStartElement("Workbook", Ss);
                w.WriteAttributeString("xmlns", "ss", null, Ss);
                w.WriteStartElement("Worksheet", Ss);
                w.WriteAttributeString("Name", Ss, "Nivelman");
                w.WriteStartElement("Table", Ss);
                WriteRow(w, new object[] { "İlk Nokta", "İkinci Nokta", "dH (gidiş)", "S (gidiş)", "dH (dönüş)", "S (dönüş)", "Dağıtılan Hata (m)", "Dengeli dH (m)", "Dengeli Kot (m)" });
                // A null list writes only the header row.
                foreach (NivelmanOutputRow row in rows ?? new List<NivelmanOutputRow>())
                {
                    if (row == null) continue;
                    WriteRow(w, new object[] { row.FirstPoint, row.SecondPoint, row.ForwardDeltaHeight, row.ForwardDistance, row.ReturnDeltaHeight,
                        row.ReturnDistance, row.DistributedCorrection, row.BalancedDeltaHeight, row.BalancedEndElevation });
                }
                // These three calls close Table, Worksheet and Workbook, in that order.
                w.WriteEndElement();
                w.WriteEndElement();
                w.WriteEndElement();
                w.WriteEndDocument();
            }
        }

        private static void WriteRow(XmlWriter w, object[] values)
        {
            w.WriteStartElement("Row", Ss);
            foreach (object value in values)
            {
                w.WriteStartElement("Cell", Ss);
                // Only a boxed double counts as a number here; any other type, including integers,
                // falls through to the String branch and is written with ToString().
                double? number = value as double?;
                // A null value still gets an empty Cell element, so the later values in the row
                // stay under their own header columns.
                if (value == null)
                {
                    w.WriteEndElement();
                    continue;
                }
                w.WriteStartElement("Data", Ss);
                w.WriteAttributeString("Type", Ss, number.HasValue ? "Number" : "String");
                // "R" with the invariant culture round-trips the double and always uses a dot, so
                // 1.5 is written as "1.5" even under a culture that uses a decimal comma.
                w.WriteString(number.HasValue ? number.Value.ToString("R", CultureInfo.InvariantCulture) : value.ToString());
                w.WriteEndElement();
                w.WriteEndElement();
            }
            w.WriteEndElement();
        }
    }
}
