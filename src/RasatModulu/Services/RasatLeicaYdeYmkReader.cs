/*
 * Parses whitespace-separated Leica YDE and YMK observation files into RasatRawObservationRow
 * items. ReadFile settles the format from the argument or the file extension, takes the date from
 * the file name, reads every line and walks them while tracking the current station. A line whose
 * three measured values are all zero opens a new setup and names that station, and each later line
 * becomes an observation from it. YDE lines give a vertical angle in gon and a slope distance,
 * from which horizontal distance and height difference are derived. YMK lines carry those two
 * directly. Bad lines become warnings, not exceptions.
 */
using _valmeTia.RasatModulu.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace _valmeTia.RasatModulu.Services
{
    public class RasatLeicaYdeYmkReadResult
    {
        public List<RasatRawObservationRow> Rows { get; set; }

        /// <summary>
        /// Dosya içindeki durulan istasyon isimleri.
        /// Örnek: 98, 97
        /// </summary>
        public List<string> StationNames { get; set; }

        public List<string> Warnings { get; set; }

        public List<string> Errors { get; set; }

        public RasatObservationFileFormat Format { get; set; }

        public string FormatName { get; set; }

        /// <summary>
        /// Dosya adından okunan tarih.
        /// Örnek: Leica_06.04.2026.ymk → 06.04.2026
        /// </summary>
        public DateTime Date { get; set; }

        /// <summary>
        /// Unknown format, an empty name and MinValue mean "not determined yet". GetSummaryText
        /// prints "-" for the MinValue date.
        /// </summary>
        public RasatLeicaYdeYmkReadResult()
        {
            Rows = new List<RasatRawObservationRow>();
            StationNames = new List<string>();
            Warnings = new List<string>();
            Errors = new List<string>();

            Format = RasatObservationFileFormat.Unknown;
            FormatName = "";
            Date = DateTime.MinValue;
        }

        /// <summary>
        /// Only Errors count, so a read that produced warnings alone still reports no error.
        /// </summary>
        public bool HasError
        {
            get
            {
                return Errors != null && Errors.Count > 0;
            }
        }

        /// <summary>
        /// Every count is null-guarded, so the summary can be built even if a caller nulled a list.
        /// </summary>
        public string GetSummaryText()
        {
            return
                "Format: " + FormatName + Environment.NewLine +
                "Tarih: " + (Date == DateTime.MinValue ? "-" : Date.ToString("dd.MM.yyyy")) + Environment.NewLine +
                "Durulan istasyon sayısı: " + (StationNames == null ? 0 : StationNames.Count) + Environment.NewLine +
                "Okunan ölçü satırı: " + (Rows == null ? 0 : Rows.Count) + Environment.NewLine +
                "Hata: " + (Errors == null ? 0 : Errors.Count) + Environment.NewLine +
                "Uyarı: " + (Warnings == null ? 0 : Warnings.Count);
        }
    }

    public class RasatLeicaYdeYmkReader
    {
        /// <summary>
        /// Absolute values below 1e-7 count as zero in station-row detection, which absorbs values
        /// such as 0.0000 written with rounding.
        /// </summary>
        private const double ZeroTolerance = 0.0000001d;

        /// <summary>
        /// Leica YDE veya Leica YMK dosyasını okur.
        ///
        /// Leica YDE:
        /// Yatay açı, düşey açı, eğik uzaklık, dikmek, hedef
        ///
        /// Leica YMK:
        /// Yatay açı, yatay uzaklık, yükseklik farkı, dikmek, hedef
        /// </summary>
        public RasatLeicaYdeYmkReadResult ReadFile(string filePath, RasatObservationFileFormat format)
        {
            RasatLeicaYdeYmkReadResult result = new RasatLeicaYdeYmkReadResult();

            if (string.IsNullOrWhiteSpace(filePath))
            {
                result.Errors.Add("Dosya yolu boş.");
                return result;
            }

            if (!File.Exists(filePath))
            {
                result.Errors.Add("Dosya bulunamadı: " + filePath);
                return result;
            }

            // An explicit YDE or YMK argument wins. The extension is consulted only for other
            // formats.
            format = NormalizeFormatFromExtension(filePath, format);

            result.Format = format;
            result.FormatName = GetFormatName(format);

            if (format != RasatObservationFileFormat.LeicaYde &&
                format != RasatObservationFileFormat.LeicaYmk)
            {
                result.Errors.Add("Bu reader sadece Leica YDE/YMK dosyalarını okur.");
                return result;
            }

            DateTime fileDate;
            // If no date is found, today's date is used and a warning is logged. Every row then
            // carries that date.
            if (TryParseDateFromFileName(filePath, out fileDate))
            {
                result.Date = fileDate;
            }
            else
            {
                result.Date = DateTime.Today;
                result.Warnings.Add("Dosya adından tarih okunamadı. Geçici olarak bugünün tarihi kullanıldı: " + result.Date.ToString("dd.MM.yyyy"));
            }

            string[] lines;

            try
            {
                // Lines are decoded with Encoding.Default, the platform's default encoding.
                lines = File.ReadAllLines(filePath, System.Text.Encoding.Default);
            }
            catch (Exception ex)
            {
                result.Errors.Add("Dosya okunamadı: " + ex.Message);
                return result;
            }

            // Both values carry across lines. setupNo counts every station line, while
            // StationNames drops repeats: stations 98, 97, 98 give setupNo 3 but StationNames [98,
            // 97].
            string currentStationName = "";
            int setupNo = 0;

            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                int lineNumber = i + 1;

                if (string.IsNullOrWhiteSpace(line))
                    continue;

                string[] parts = SplitLine(line);

                // At least five columns are needed: target name, three values and prism height.
                // Extra columns are ignored.
                if (parts.Length < 5)
                {
                    result.Warnings.Add("Satır " + lineNumber.ToString() + ": Kolon sayısı yetersiz olduğu için atlandı.");
                    continue;
                }

                string targetName = parts[0];

                double value1;
                double value2;
                double value3;
                double prismHeight;

                if (!TryParseDouble(parts[1], out value1) ||
                    !TryParseDouble(parts[2], out value2) ||
                    !TryParseDouble(parts[3], out value3) ||
                    !TryParseDouble(parts[4], out prismHeight))
                {
                    result.Warnings.Add("Satır " + lineNumber.ToString() + ": Sayısal değer okunamadığı için atlandı.");
                    continue;
                }

                // Only the first three numbers are tested. The fifth column does not affect
                // station detection.
                bool isStationRow = IsZeroStationRow(value1, value2, value3);

                if (isStationRow)
                {
                    setupNo++;
                    currentStationName = targetName;
                    AddStationName(result, currentStationName);
                    continue;
                }

                // Observations that appear before any station line are skipped with a warning.
                if (string.IsNullOrWhiteSpace(currentStationName))
                {
                    result.Warnings.Add("Satır " + lineNumber.ToString() + ": Durulan istasyon bulunamadığı için atlandı. Nokta=" + targetName);
                    continue;
                }

                RasatRawObservationRow row = new RasatRawObservationRow();
                row.LineNumber = lineNumber;
                row.SetupNo = setupNo;
                row.StationId = currentStationName;
                row.PointId = targetName;
                row.Date = result.Date;
                row.HzAngleGon = value1;
                row.PrismHeight = prismHeight;
                row.IsStationRow = false;

                if (format == RasatObservationFileFormat.LeicaYde)
                {
                    double verticalAngleGon = value2;
                    double slopeDistance = value3;

                    row.VAngleGon = verticalAngleGon;
                    row.SlopeDistance = slopeDistance;

                    // Both values are derived from the zenith-style vertical angle. See the two
                    // calculation helpers for worked numbers.
                    row.HorizontalDistance = CalculateHorizontalDistanceFromSlopeAndVertical(slopeDistance, verticalAngleGon);
                    row.HeightDifference = CalculateHeightDifferenceFromSlopeAndVertical(slopeDistance, verticalAngleGon);

                    row.Source = "Leica YDE";
                }
                else if (format == RasatObservationFileFormat.LeicaYmk)
                {
                    double horizontalDistance = value2;
                    double heightDifference = value3;

                    row.HorizontalDistance = horizontalDistance;
                    row.HeightDifference = heightDifference;

                    // Yatay ve yüksekten eğik uzaklık geri hesaplanmaz.
                    // Bu bilgi YMK dosyasında yok.
                    row.SlopeDistance = null;
                    row.VAngleGon = null;

                    row.Source = "Leica YMK";
                }

                result.Rows.Add(row);
            }

            // An empty read is only a warning, so HasError stays false unless an earlier error was
            // recorded.
            if (result.Rows.Count == 0)
            {
                result.Warnings.Add("Dosyadan ölçü satırı okunamadı.");
            }

            return result;
        }

        private RasatObservationFileFormat NormalizeFormatFromExtension(string filePath, RasatObservationFileFormat format)
        {
            if (format == RasatObservationFileFormat.LeicaYde ||
                format == RasatObservationFileFormat.LeicaYmk)
            {
                return format;
            }

            // The extension compare is case-insensitive, so ".YDE" also selects YDE.
            string extension = Path.GetExtension(filePath);

            extension = extension == null ? "" : extension.ToLowerInvariant();

            if (extension == ".yde")
                return RasatObservationFileFormat.LeicaYde;

            if (extension == ".ymk")
                return RasatObservationFileFormat.LeicaYmk;

            return format;
        }

        private string GetFormatName(RasatObservationFileFormat format)
        {
            if (format == RasatObservationFileFormat.LeicaYde)
                return "Leica YDE";

            if (format == RasatObservationFileFormat.LeicaYmk)
                return "Leica YMK";

            return "Bilinmeyen";
        }

        private string[] SplitLine(string line)
        {
            if (line == null)
                return new string[0];

            line = line.Trim();

            if (line.Length == 0)
                return new string[0];

            // Splitting on runs of whitespace stops repeated spaces or tabs from producing empty
            // columns. A target name therefore cannot contain spaces.
            return Regex.Split(line, @"\s+");
        }

        private bool IsZeroStationRow(double value1, double value2, double value3)
        {
            return
                Math.Abs(value1) < ZeroTolerance &&
                Math.Abs(value2) < ZeroTolerance &&
                Math.Abs(value3) < ZeroTolerance;
        }

        /// <summary>
        /// Names are deduplicated case-insensitively, keeping the first spelling seen and
        /// first-seen order.
        /// </summary>
        private void AddStationName(RasatLeicaYdeYmkReadResult result, string stationName)
        {
            if (result == null || result.StationNames == null)
                return;

            if (string.IsNullOrWhiteSpace(stationName))
                return;

            foreach (string item in result.StationNames)
            {
                if (string.Equals(item, stationName, StringComparison.OrdinalIgnoreCase))
                    return;
            }

            result.StationNames.Add(stationName);
        }

        /// <summary>
        /// HD = |S · sin(V)|, with gon converted to radians by π/200. For S = 50 and V = 100 gon
        /// (level sight), HD is 50. For V = 50 gon, HD is 50 · 0.7071 ≈ 35.355.
        /// </summary>
        private double CalculateHorizontalDistanceFromSlopeAndVertical(double slopeDistance, double verticalAngleGon)
        {
            return Math.Abs(slopeDistance * Math.Sin(verticalAngleGon * Math.PI / 200.0));
        }

        /// <summary>
        /// dh = S · cos(V), with its sign kept: positive below 100 gon and negative above. For S =
        /// 50, V = 50 gon gives about +35.355, and V = 100 gon gives about 0.
        /// </summary>
        private double CalculateHeightDifferenceFromSlopeAndVertical(double slopeDistance, double verticalAngleGon)
        {
            return slopeDistance * Math.Cos(verticalAngleGon * Math.PI / 200.0);
        }

        /// <summary>
        /// Takes the first day.month.year pattern anywhere in the name, day first. A two-digit year
        /// yy becomes 20yy. Impossible values such as day 31 in month 2 make the DateTime
        /// constructor throw, and that is caught and reported as false.
        /// </summary>
        private bool TryParseDateFromFileName(string filePath, out DateTime date)
        {
            date = DateTime.MinValue;

            string fileName = Path.GetFileNameWithoutExtension(filePath);

            if (string.IsNullOrWhiteSpace(fileName))
                return false;

            Match match = Regex.Match(fileName, @"(?<d>\d{1,2})\.(?<m>\d{1,2})\.(?<y>\d{2,4})");

            if (!match.Success)
                return false;

            int day;
            int month;
            int year;

            if (!int.TryParse(match.Groups["d"].Value, out day))
                return false;

            if (!int.TryParse(match.Groups["m"].Value, out month))
                return false;

            if (!int.TryParse(match.Groups["y"].Value, out year))
                return false;

            if (year < 100)
                year = 2000 + year;

            try
            {
                date = new DateTime(year, month, day);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Tries invariant format first (dot decimal, exponent allowed), then tr-TR with
        /// NumberStyles.Any (comma decimal, dot grouping), then commas replaced by dots. So "1.5"
        /// and "1,5" both give 1.5, and "1.234,5" gives 1234.5 through the tr-TR step.
        /// </summary>
        private bool TryParseDouble(string text, out double value)
        {
            value = 0;

            if (string.IsNullOrWhiteSpace(text))
                return false;

            text = text.Trim();

            CultureInfo invariant = CultureInfo.InvariantCulture;
            CultureInfo trCulture = new CultureInfo("tr-TR");

            if (double.TryParse(text, NumberStyles.Float, invariant, out value))
                return true;

            if (double.TryParse(text, NumberStyles.Any, trCulture, out value))
                return true;

            string normalized = text.Replace(",", ".");

            if (double.TryParse(normalized, NumberStyles.Float, invariant, out value))
                return true;

            return false;
        }
    }
}
