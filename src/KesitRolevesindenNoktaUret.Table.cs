/*
 * Builds a station-by-offset design grid and checks a list of points against it. button5_Click
 * fills dataGridView1 with three rows per station: a "Dizayn" row holding an elevation for each
 * offset column, then "Mevcut" and "Fark" rows. The elevation comes from a selected profile plus a
 * cross slope, or from a TIN surface, and the stations are stored in kmlerAll. runButton2 (points
 * from NoktaGurupla) and tablodanTabloya (points read back from dataGridView2) colour a point's
 * station cell red when no kmlerAll entry lies within kmTolerance, and its offset cell yellow when
 * no offset column lies within ofsetTolerance. Each station-matched point is copied into the
 * kmNoktaTablosu lists together with its grid station. In normal mode, row 0 of dataGridView1
 * holds each column's numeric offset and row 1 a combo box; after columns are added, the offsets
 * are sorted on screen and doubleOfsetler/ofsetlerAll are refilled from row 0.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.Settings;
using Autodesk.Civil.DatabaseServices.Styles;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Application = System.Windows.Forms.Application;
using Color = System.Drawing.Color;
using Exception = System.Exception;
using Form = System.Windows.Forms.Form;
using ListBox = System.Windows.Forms.ListBox;
using Point3d = Autodesk.AutoCAD.Geometry.Point3d;

namespace _valmeTia
{
    public partial class KesitRolevesindenNoktaUret
    {
        /// <summary>
        /// Zips the five parallel lists returned by NoktaGurupla (station, offset, elevation,
        /// number, point id) by index, writes them to dataGridView2 sorted by station and then
        /// offset, and matches every row against kmlerAll and ofsetlerAll.
        /// </summary>
        private void runButton2()
        {   
            kmNoktaTablosuAlimdan.Clear();
            ofsetNoktaTablosuAlimdan.Clear();
            kotNoktaTablosuAlimdan.Clear();
            kmNoktaTablosuTAMKM.Clear();
            kmTolerance = Convert.ToDouble(removeNonDigits(textBox9.Text));
            ofsetTolerance = Convert.ToDouble(removeNonDigits(textBox10.Text));
            kotTolerance = Convert.ToDouble(removeNonDigits(textBox1.Text));
            dataGridView2.Rows.Clear();
            var items = NoktaGurupla();
            ofsetlerAll.Clear();
            for (int j = 0; j < dataGridView1.Columns.Count - 1; j++)
            {
                double sayi = Convert.ToDouble(dataGridView1[j + 1, 0].Value);
                ofsetlerAll.Add(sayi);
            }
            // Item2 to Item5 are indexed by Item1's positions, so they must be at least as long as
            // Item1. Example: points (km 10, ofs 5), (10, -3), (5, 0) sort to (5, 0), (10, -3),
            // (10, 5).
            var sortedItems = items.Item1
                .Select((km, idx) => new { Km = km, Ofset = items.Item2[idx], Kot = items.Item3[idx], Number = items.Item4[idx], PointId = items.Item5[idx] })
                .OrderBy(x => x.Km).ThenBy(x => x.Ofset).ToList();
            dataGridView2.Rows.Clear();
            for (int j = 0; j < sortedItems.Count; j++)
            {
                dataGridView2.Rows.Add();
                dataGridView2[0, j].Value = sortedItems[j].Number.ToString();
                // The station is rounded to 3 decimals and formatted by kmName; offset and
                // elevation are rounded to 3 decimals as plain text. The row Tag keeps the point
                // id, so a row can still be traced to its drawing point after sorting.
                dataGridView2[1, j].Value = kmName(Math.Round(sortedItems[j].Km, 3).ToString(), 3);
                dataGridView2[2, j].Value = Math.Round(sortedItems[j].Ofset, 3).ToString();
                dataGridView2[3, j].Value = Math.Round(sortedItems[j].Kot, 3).ToString();
                dataGridView2.Rows[j].Tag = sortedItems[j].PointId;
            }
            kmRaporTabloIndexs.Clear();
            kmIndexs.Clear();
            // Grid row i is sorted item i, because the rows were written in that order. The first
            // kmlerAll entry within tolerance wins, not the nearest one. Example: kmlerAll {100,
            // 120}, tolerance 15, point 112 matches 100 (|112-100| = 12), although 120 is only 8
            // away.
            for (var i = 0; i < sortedItems.Count; i++)
            {
                double valueX = sortedItems[i].Km;
                double valueY = sortedItems[i].Ofset;
                bool kmFoundX = false;
                for (var j = 0; j < kmlerAll.Count; j++)
                {
                    double enyakinkmAll = Math.Abs(valueX - kmlerAll[j]);
                    if (enyakinkmAll <= kmTolerance)
                    {
                        kmFoundX = true;
                        // A pair is added only on a match, so kmRaporTabloIndexs[k] and
                        // kmIndexs[k] always describe the same match: the sorted row and the
                        // kmlerAll position.
                        kmRaporTabloIndexs.Add(i);
                        kmIndexs.Add(j);
                        break;
                    }
                }
                if (kmFoundX == false)
                {
                    dataGridView2[1, i].Style.BackColor = System.Drawing.Color.Red;
                }
                valueY = sortedItems[i].Ofset;
                bool ofsetFoundX = false;
                // The offset check only colours the cell. A point with an unmatched offset is
                // still collected below if its station matched.
                for (var j = 0; j < ofsetlerAll.Count; j++)
                {
                    double enyakinkmAll = Math.Abs(valueY - ofsetlerAll[j]);
                    if (enyakinkmAll <= ofsetTolerance)
                    {
                        ofsetFoundX = true;
                        break;
                    }
                }
                if (ofsetFoundX == false)
                {
                    dataGridView2[2, i].Style.BackColor = System.Drawing.Color.Yellow;
                    double enyakinTamSayiii = enyakinTamsayi(valueY);
                }
            }
            // Builds four parallel lists from the matched pairs. The Alimdan lists hold the
            // point's own station, offset and elevation, and kmNoktaTablosuTAMKM holds the grid
            // station it matched.
            for (int i = 0; i < kmIndexs.Count; i++)
            {
                var kmEntry = kmRaporTabloIndexs[i];
                kmNoktaTablosuAlimdan.Add(sortedItems[kmEntry].Km);
                ofsetNoktaTablosuAlimdan.Add(sortedItems[kmEntry].Ofset);
                kotNoktaTablosuAlimdan.Add(sortedItems[kmEntry].Kot);
                kmNoktaTablosuTAMKM.Add(kmlerAll[kmIndexs[i]]);
            }
            // Re-sorts the offset columns and refills ofsetlerAll from row 0.
            NormalizeGridStructure();
        }
        /// <summary>
        /// Runs the same station/offset matching as runButton2, but the points come from the rows
        /// already in dataGridView2, including any the user edited. The last grid row is not read.
        /// </summary>
        private void tablodanTabloya()
        {
            // ParseDoubleSafe falls back to the current value, so unparsable text keeps the
            // previous tolerance instead of throwing.
            kmTolerance = ParseDoubleSafe(removeNonDigits(textBox9.Text), kmTolerance);
            ofsetTolerance = ParseDoubleSafe(removeNonDigits(textBox10.Text), ofsetTolerance);
            kotTolerance = ParseDoubleSafe(removeNonDigits(textBox1.Text), kotTolerance);
            KmFormatRemover kmsrm = new KmFormatRemover();
            listKm.Clear();
            listOfset.Clear();
            listKot.Clear();
            kmRaporTabloIndexs.Clear();
            kmIndexs.Clear();
            kmNoktaTablosuAlimdan.Clear();
            ofsetNoktaTablosuAlimdan.Clear();
            kotNoktaTablosuAlimdan.Clear();
            kmNoktaTablosuTAMKM.Clear();
            // Rows with an empty or unparsable cell are skipped, so list positions and grid rows
            // can differ. Example: if only grid rows 0 and 2 parse, gridRows is {0, 2} and
            // listKm[1] belongs to grid row 2.
            List<int> gridRows = new List<int>();
            for (int i = 0; i < dataGridView2.Rows.Count - 1; i++)
            {
                var hcell = dataGridView2[1, i].Value;
                var vcell = dataGridView2[2, i].Value;
                var kcell = dataGridView2[3, i].Value;
                if (hcell != null && vcell != null && kcell != null)
                {
                    var hValStr = hcell.ToString();
                    var vValStr = vcell.ToString();
                    var kValStr = kcell.ToString();
                    // The station text is stripped of its station format by KmFormatRemover before
                    // parsing. A NaN fallback marks a failed parse, and any NaN drops the whole
                    // row.
                    var hVal = ParseDoubleSafe(kmsrm.KMformatRemover(hValStr), double.NaN);
                    var vVal = ParseDoubleSafe(vValStr, double.NaN);
                    var kVal = ParseDoubleSafe(kValStr, double.NaN);
                    if (!double.IsNaN(hVal) && !double.IsNaN(vVal) && !double.IsNaN(kVal))
                    {
                        listKm.Add(hVal);
                        listOfset.Add(vVal);
                        listKot.Add(kVal);
                        gridRows.Add(i);
                        // Colours are reset to white only on rows that parse, so old red and
                        // yellow marks are cleared before the recheck. Rows that do not parse keep
                        // their previous colours.
                        dataGridView2[1, i].Style.BackColor = System.Drawing.Color.White;
                        dataGridView2[2, i].Style.BackColor = System.Drawing.Color.White;
                    }
                }
            }
            ofsetlerAll.Clear();
            // Unlike runButton2, null cells are skipped here, and text that does not parse becomes
            // offset 0.0.
            for (int j = 0; j < dataGridView1.Columns.Count - 1; j++)
            {
                var scell = dataGridView1[j + 1, 0].Value;
                if (scell == null) continue;
                ofsetlerAll.Add(ParseDoubleSafe(scell.ToString(), 0.0));
            }
            // simplifyKM is fixed to true, so both sides are rounded to 3 decimals before
            // comparing. Example: 100.0004 and 99.9996 both become 100.000, a difference of 0.
            bool simplifyKM = true;
            for (int i = 0; i < listKm.Count; i++)
            {
                double valueX = listKm[i];
                bool kmFoundX = false;
                double checkX = simplifyKM ? Math.Round(valueX, 3) : valueX;
                for (int j = 0; j < kmlerAll.Count; j++)
                {
                    double checkAll = simplifyKM ? Math.Round(kmlerAll[j], 3) : kmlerAll[j];
                    double diffKm = Math.Abs(checkX - checkAll);
                    if (diffKm <= kmTolerance)
                    {
                        kmFoundX = true;
                        kmRaporTabloIndexs.Add(i);
                        kmIndexs.Add(j);
                        break;
                    }
                }
                if (!kmFoundX)
                {
                    // gridRows maps i from the parsed lists to its grid row; the bound only keeps
                    // the colour write inside the grid.
                    if (i < dataGridView2.Rows.Count - 1)
                        dataGridView2[1, gridRows[i]].Style.BackColor = System.Drawing.Color.Red;
                }
                double valueY = listOfset[i];
                bool ofsX = false;
                for (int j = 0; j < ofsetlerAll.Count; j++)
                {
                    if (Math.Abs(valueY - ofsetlerAll[j]) <= ofsetTolerance)
                    {
                        ofsX = true;
                        break;
                    }
                }
                if (!ofsX)
                {
                    if (i < dataGridView2.Rows.Count - 1)
                        dataGridView2[2, gridRows[i]].Style.BackColor = System.Drawing.Color.Yellow;
                    double ignore = enyakinTamsayi(valueY);
                }
            }
            // Same collection as in runButton2, but the values are read from the parsed lists
            // instead of sortedItems.
            for (int i = 0; i < kmIndexs.Count; i++)
            {
                var kmEntry = kmRaporTabloIndexs[i];
                var kmAll = kmIndexs[i];
                kmNoktaTablosuAlimdan.Add(listKm[kmEntry]);
                ofsetNoktaTablosuAlimdan.Add(listOfset[kmEntry]);
                kotNoktaTablosuAlimdan.Add(listKot[kmEntry]);
                kmNoktaTablosuTAMKM.Add(kmlerAll[kmAll]);
            }
        }
        /// <summary>
        /// Adds an offset column only when sutunValue is greater than the row-0 value of the
        /// physically last column, which is not necessarily the largest on screen. Example: last
        /// column 10 with sutunValue 15 adds a column; with 5 nothing is added, but the columns are
        /// still re-sorted.
        /// </summary>
        private void stunEkle(double sutunValue)
        {
            double sonEklenenSutunDegeri = Convert.ToDouble(dataGridView1[dataGridView1.Columns.Count - 1, 0].Value);
            if (sutunValue > sonEklenenSutunDegeri)
            {
                // Yeni sütun oluştur
                dataGridView1.Columns.Add("New" + columAdd.ToString(), "");
                int yeniStunIndex = dataGridView1.Columns.Count - 1;
                dataGridView1[yeniStunIndex, 0].Value = sutunValue;
                doubleOfsetler.Add(sutunValue);

                // Per-cell combobox kullan
                var comboCell = new DataGridViewComboBoxCell();
                // StringList must have at least one entry, because its first item becomes the
                // initial selection.
                comboCell.DataSource = StringList;
                comboCell.Value = StringList[0];
                dataGridView1[yeniStunIndex, 1] = comboCell;
            }

            // Sütunları sırala
            RebuildAndSortOffsetColumns();
            // RebuildAndSortOffsetColumns and NormalizeGridStructure perform the same steps, so
            // the second call repeats the sort and refill on the same grid.
            NormalizeGridStructure();
        }

        private void NormalizeGridStructure()
        {
            // Kolon yoksa veya 1'den azsa çık
            if (dataGridView1.Columns.Count <= 1) return;

            // 1. ADIM: Sadece sayısal offset kolonlarını topla (0. kolon hariç)
            //    Başlık ne olursa olsun (OFS_01, OFS_05, Column7 vs.) önemli değil.
            //    Değer sayıysa alıyoruz...
            var colValues = new List<(double value, int colIndex)>();

            // Column 0 holds labels such as "Dizayn:", so only columns from 1 onward can carry an
            // offset.
            for (int c = 1; c < dataGridView1.Columns.Count; c++)
            {
                // 0. satırdaki değeri al (offset)
                if (dataGridView1[c, 0].Value == null) continue;

                // Double'a çevirmeyi dene
                if (double.TryParse(dataGridView1[c, 0].Value.ToString(), out double val))
                {
                    // colIndex is the physical column index that dataGridView1[c, r] uses. It
                    // stays valid because only DisplayIndex changes below.
                    colValues.Add((val, c));
                }
            }

            // Sıralanacak en az iki sayısal sütun yoksa devam etmeye gerek yok
            if (colValues.Count <= 1) return;

            // 2. ADIM: Sayısal olanları küçükten büyüğe sırala
            colValues = colValues.OrderBy(x => x.value).ToList();

            // 3. ADIM: Ekranda fiziksel konumlarını zorla değiştir (DisplayIndex)
            //    Kolonu silip başa yaratmaya gerek kalmıyor; sadece ekranda yer değiştiriyoruz.
            for (int i = 0; i < colValues.Count; i++)
            {
                // hedef konum: 
                //  - 0 = "X Values" kolonu
                //  - 1 = ilk offset
                //  - 2 = ikinci ...
                int targetVisualPos = i + 1;

                // Değerini i. sırada bulunan sütunun konumunu güncelle
                dataGridView1.Columns[colValues[i].colIndex].DisplayIndex = targetVisualPos;
            }

            // 4. ADIM: doubleOfsetler ve ofsetlerAll listelerini yeniden doldur.
            doubleOfsetler.Clear();
            // The refill walks physical column order, not the sorted display order. Example:
            // columns 1 to 3 with values 10, -5, 0 display as -5, 0, 10, but ofsetlerAll becomes
            // {10, -5, 0}.
            ofsetlerAll.Clear();

            // 0. sütun isim kolonu olduğu için hariç, 1'den itibaren alıyoruz
            for (int c = 1; c < dataGridView1.Columns.Count; c++)
            {
                // Değere bakıyoruz, sayıysa listeye ekliyoruz
                if (dataGridView1[c, 0].Value != null &&
                    double.TryParse(dataGridView1[c, 0].Value.ToString(), out double val))
                {
                    doubleOfsetler.Add(val);
                    ofsetlerAll.Add(val);
                }
            }
        }

        /// <summary>
        /// Performs the same steps as NormalizeGridStructure. It collects the numeric row-0 values
        /// of columns 1 onward, sets their DisplayIndex to 1..n in ascending value order, and
        /// refills doubleOfsetler and ofsetlerAll in physical column order. It returns early with
        /// fewer than two numeric columns, and then the lists are left untouched.
        /// </summary>
        private void RebuildAndSortOffsetColumns()
        {
            if (dataGridView1.Columns.Count <= 1) return;
            var colValues = new List<(double value, int colIndex)>();
            for (int c = 1; c < dataGridView1.Columns.Count; c++)
            {
                if (dataGridView1[c, 0].Value == null) continue;
                if (double.TryParse(dataGridView1[c, 0].Value.ToString(), out double val))
                {
                    colValues.Add((val, c));
                }
            }
            if (colValues.Count <= 1) return;
            colValues = colValues.OrderBy(x => x.value).ToList();
            for (int i = 0; i < colValues.Count; i++)
            {
                int targetIndex = i + 1;
                int sourceIndex = colValues[i].colIndex;
                dataGridView1.Columns[sourceIndex].DisplayIndex = targetIndex;
            }
            doubleOfsetler.Clear();
            ofsetlerAll.Clear();
            for (int c = 1; c < dataGridView1.Columns.Count; c++)
            {
                if (dataGridView1[c, 0].Value != null &&
                    double.TryParse(dataGridView1[c, 0].Value.ToString(), out double val))
                {
                    doubleOfsetler.Add(val);
                    ofsetlerAll.Add(val);
                }
            }
        }
        /// <summary>
        /// The result is the rounded income plus or minus the textBox10 value, whichever is nearer
        /// to income. textBox10 is read like the other tolerance readers; text that does not parse
        /// falls back to ofsetTolerance.
        /// </summary>
        private double enyakinTamsayi(double income)
        {
            double faceValue = ParseDoubleSafe(removeNonDigits(textBox10.Text), ofsetTolerance);
            double upper = Math.Round(income + faceValue);
            double lower = Math.Round(income - faceValue);
            // Example: textBox10 "0.3" and income 4.6 give upper Math.Round(4.9) = 5 and lower
            // Math.Round(4.3) = 4. Since |4.6-5| = 0.4 < 0.6, the result is 5. A tie picks lower.
            // Math.Round rounds .5 to the even neighbour, so 2.5 becomes 2.
            double closest = Math.Abs(income - upper) < Math.Abs(income - lower) ? upper : lower;
            return closest;
        }
        /// <summary>
        /// The result depends only on the constants; sayi is overwritten on every branch. Tracing:
        /// ust1 = Round(7.4) = 7, alt1 = Round(7.2) = 7, ust2 = 7.3 + 0.25 = 7.55 and alt2 = 7 -
        /// 0.25 = 6.75. farkUst 0.25 &lt; farkAlt 0.55, so it returns 7.55 and writes a line to
        /// Console.
        /// </summary>
        private double enyakinDoubleSayi(double sayi)
        {
            double hedefSayi = 7.3;
            double aralik1 = 0.1;
            double aralik2 = 0.25;
            double ustSinirAralik1 = Math.Round(hedefSayi + aralik1);
            double altSinirAralik1 = Math.Round(hedefSayi - aralik1);
            double ustSinirAralik2 = Math.Max(ustSinirAralik1, hedefSayi) + aralik2;
            double altSinirAralik2 = Math.Min(altSinirAralik1, hedefSayi) - aralik2;
            double farkUst = Math.Abs(hedefSayi - ustSinirAralik2);
            double farkAlt = Math.Abs(hedefSayi - altSinirAralik2);
            double target = sayi;
            if (farkUst < farkAlt)
            {
                target = ustSinirAralik2;
                Console.WriteLine($"valueX, {ustSinirAralik2} sayısına daha yakın.");
            }
            else if (farkAlt < farkUst)
            {
                target = altSinirAralik2;
                Console.WriteLine($"valueX, {altSinirAralik2} sayısına daha yakın.");
            }
            else
            {
                target = ustSinirAralik2;
                Console.WriteLine($"valueX, {ustSinirAralik2} ve {altSinirAralik2} sayılarına eşit uzaklıkta.");
            }
            return target;
        }
        /// <summary>
        /// Asks for a file and writes each value on its own line using the current culture's number
        /// format. Cancelling writes nothing. The using block closes the stream. If S1 is null, the
        /// exception from S1.Count is caught and the file is left empty.
        /// </summary>
        private void outerDouble(List<double> S1)
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = "txt files (*.txt)|*.txt|All files (*.*)|*.*";
            DataGridView dataGridNonTAM = new DataGridView();
            DataGridView dataGridTAM = new DataGridView();
            if (saveFileDialog.ShowDialog() == DialogResult.OK)
                using (StreamWriter writer = new StreamWriter(saveFileDialog.OpenFile()))
                {
                    try
                    {
                        for (int i = 0; i < S1.Count; i++)
                        {
                            writer.WriteLine((S1[i]).ToString() ?? "");
                        }
                    }
                    catch (NullReferenceException)
                    {
                    }
                }
        }
        /// <summary>
        /// Same as outerDouble for strings. A null entry is written as an empty line, so the line
        /// count always equals S1.Count.
        /// </summary>
        private void outerString(List<string> S1)
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = "txt files (*.txt)|*.txt|All files (*.*)|*.*";
            DataGridView dataGridNonTAM = new DataGridView();
            DataGridView dataGridTAM = new DataGridView();
            if (saveFileDialog.ShowDialog() == DialogResult.OK)
                using (StreamWriter writer = new StreamWriter(saveFileDialog.OpenFile()))
                {
                    try
                    {
                        for (int i = 0; i < S1.Count; i++)
                        {
                            writer.WriteLine(S1[i] ?? "");
                        }
                    }
                    catch (NullReferenceException)
                    {
                    }
                }
        }
        /// <summary>
        /// Adds one offset column a textBox3 step beyond the current extremes. Example: offsets
        /// {-5, 0, 10} with step 2.5 give 12.5; with -2.5 they give -7.5. Non-numeric text or a
        /// step under 0.0001 in magnitude does nothing.
        /// </summary>
        private void button3_Click(object sender, EventArgs e)
        {
            if (dataGridView1.Columns.Count < 1) return;
            if (!double.TryParse(textBox3.Text, out double offsetPlus)) return;
            if (Math.Abs(offsetPlus) < 0.0001) return;
            List<double> offsets = new List<double>();
            // In simple mode the offsets live in the header text; in normal mode they live in row
            // 0.
            if (simpleTableMode)
            {
                for (int c = 1; c < dataGridView1.Columns.Count; c++)
                {
                    if (double.TryParse(dataGridView1.Columns[c].HeaderText, out double headerVal))
                        offsets.Add(headerVal);
                }
            }
            else
            {
                for (int j = 1; j < dataGridView1.Columns.Count; j++)
                {
                    var cell = dataGridView1[j, 0].Value;
                    if (cell != null && double.TryParse(cell.ToString(), out var val))
                        offsets.Add(val);
                }
            }
            double newOffset;
            // With no offsets the new column is placed at 0, and the columAdd counter restarts so
            // the column is named OFS_0.
            if (offsets.Count == 0)
            {
                columAdd=0;
                newOffset = 0.0;
            }
            else
            {
                offsets.Sort();
                if (offsetPlus > 0.0)
                    newOffset = offsets.Max() + offsetPlus;
                else
                    newOffset = offsets.Min() + offsetPlus;
            }
            // A value already present within 1e-9 adds nothing, so repeated clicks never create
            // duplicate offsets.
            if (offsets.Any(o => Math.Abs(o - newOffset) < 1e-9))
                return;
            string colName = "OFS_" + (columAdd++).ToString();
            // The header shows up to two decimals: 12.5 shows "12.5" and 3.14159 shows "3.14". Row
            // 0 keeps the full value.
            int idx = dataGridView1.Columns.Add(colName, newOffset.ToString("0.##"));
            if (!simpleTableMode)
            {
                // Normal mode needs row 0 for the value and row 1 for the combo box, so a grid
                // with fewer rows gets two rows added.
                if (dataGridView1.Rows.Count < 2)
                {
                    dataGridView1.Rows.Add();
                    dataGridView1.Rows.Add();
                }
                dataGridView1[idx, 0].Value = newOffset;
                var combo = new DataGridViewComboBoxCell
                {
                    DataSource = StringList,
                    Value = StringList[0]
                };
                dataGridView1[idx, 1] = combo;
                doubleOfsetler.Add(newOffset);
                // ofsetlerAll becomes a copy of doubleOfsetler, so later changes to one list do
                // not affect the other.
                ofsetlerAll = doubleOfsetler.ToList();
            }
            SortOffsetColumns();
        }
        /// <summary>
        /// Hides the headers, makes sure two rows exist and appends addingColumnsCount columns.
        /// Writing header i into column i + 1 of row 0 puts it in the new column only when DGV
        /// starts with one column. ComboOptions needs at least one entry.
        /// </summary>
        private void addComboBoxToDGV(
        DataGridView DGV,
        List<string> ComboOptions,
        List<string> ColumnHeaders,
        int addingColumnsCount)
        {
            DGV.AllowUserToAddRows = false;
            DGV.ColumnHeadersVisible = false;
            DGV.RowHeadersVisible = false;
            if (DGV.Rows.Count == 0)
            {
                DGV.Rows.Add();
                DGV.Rows.Add();
            }
            for (int i = 0; i < addingColumnsCount; i++)
            {
                if (i < ColumnHeaders.Count)
                {
                    DGV.Columns.Add(ColumnHeaders[i] + i.ToString(), ColumnHeaders[i]);
                    DGV[i + 1, 0].Value = ColumnHeaders[i];
                }
                else
                {
                    DGV.Columns.Add("NewColumn" + i.ToString(), "NewColumn" + i.ToString());
                }
            }
            for (int j = 0; j < addingColumnsCount; j++)
            {
                DataGridViewComboBoxCell comboCell = new DataGridViewComboBoxCell();
                comboCell.DataSource = ComboOptions;
                comboCell.Value = ComboOptions[0];
                // The target index uses dataGridView1's column count, so the combo cells land in
                // the newly added columns only when DGV is dataGridView1.
                DGV.Rows[1].Cells[dataGridView1.Columns.Count - addingColumnsCount + j] = comboCell;
            }
        }
        /// <summary>
        /// Fills listBox2 and ProfileList in the same order, so a listBox2 index selects the
        /// matching Profile in button5_Click. That method uses only the stored ObjectId, reopening
        /// the profile in its own transaction. The start and end stations from textBox7/textBox8
        /// are also parsed into startKM/endKM.
        /// </summary>
        public void profilLister(Alignment align)
        {
            listBox2.Items.Clear();
            ProfileList.Clear();
            using (var doc = AcadDoc.LockDocument())
            {
                using (str = AcadDoc.Database.TransactionManager.StartTransaction())
                {
                    KmFormatRemover kmsrm = new KmFormatRemover();
                    kmsrm.Km = textBox7.Text;
                    startKM = Convert.ToDouble(kmsrm.KMformatRemover(kmsrm.Km));
                    kmsrm.Km = textBox8.Text;
                    endKM = Convert.ToDouble(kmsrm.KMformatRemover(kmsrm.Km));
                    foreach (ObjectId pId in align.GetProfileIds())
                    {
                        var prof = str.GetObject(pId, OpenMode.ForRead) as Profile;
                        listBox2.Items.Add(prof.Name);
                        ProfileList.Add(prof);
                    }
                    str.Commit();
                }
            }
        }
        /// <summary>
        /// Removes "%", splits on '.', and keeps only digits and minus signs in the integer part
        /// and the first fractional part. Text after a second '.' is dropped. Examples: "-2.0%"
        /// gives "-2.0", "1+250.5" gives "1250.5", "1.2.3" gives "1.2", and "12,5" gives "125".
        /// </summary>
        private string removeNonDigits(string value)
        {
            string valueUpper = Regex.Replace(value, "%", "") ?? "";
            string valuelower = Regex.Replace(value, "%", "") ?? "";
            string[] parts = valueUpper.Split('.');
            if (parts.Length > 1)
            {
                valueUpper = Regex.Replace(parts[0], @"[^0-9-]", "");
                valuelower = Regex.Replace(parts[1], @"[^0-9-]", "");
                valueUpper = valueUpper + "." + valuelower;
            }
            else
            {
                valueUpper = Regex.Replace(parts[0], @"[^0-9-]", "");
            }
            return valueUpper;
        }
        private void EnsureNormalModeHeaderRows()
        {
            // A combo box at [1, 1] means the two header rows already exist, so nothing is
            // rebuilt.
            if (dataGridView1.Rows.Count >= 2 &&
        dataGridView1[1, 1] is DataGridViewComboBoxCell)
            {
                usedRows = 2;
                return;
            }
            if (dataGridView1.Rows.Count == 0)
            {
                dataGridView1.Rows.Add();
                dataGridView1.Rows.Add();
            }
            else
            {
                // Inserts two rows at the top, so existing rows move down and keep their contents
                // below the header rows.
                dataGridView1.Rows.Insert(0, 2);
            }
            for (int c = 1; c < dataGridView1.Columns.Count; c++)
            {
                // Row 0 gets the value only when the header text is a number. Other columns get a
                // combo box but no offset, and later offset reads skip them.
                if (double.TryParse(dataGridView1.Columns[c].HeaderText, out double val))
                    dataGridView1[c, 0].Value = val;
                // Per-cell combobox ataması
                var combo = new DataGridViewComboBoxCell();
                combo.DataSource = StringList;
                combo.Value = StringList[0];
                dataGridView1[c, 1] = combo;
            }
            // usedRows tells button5_Click how many top rows to keep when it clears the station
            // rows.
            usedRows = 2;
            dataGridView1.ColumnHeadersVisible = false;
        }
        /// <summary>
        /// Has an empty body, so the call at the end of button5_Click has no effect.
        /// </summary>
        private void DebugGridState(string tag)
        {
        }
        /// <summary>
        /// Unlike EnsureNormalModeHeaderRows, it treats the grid as ready only when [1, 0] parses
        /// as a number and [1, 1] is a combo box. Otherwise it clears every row and rebuilds just
        /// the two header rows, so existing station rows are lost.
        /// </summary>
        private void EnsureNormalModeHeaderRowsESKISI()
        {
            if (dataGridView1.Rows.Count >= 2)
            {
                bool hasIntake =
                    dataGridView1[1, 0].Value != null &&
                    double.TryParse(dataGridView1[1, 0].Value.ToString(), out _);
                bool hasCombo =
                    dataGridView1[1, 1] is DataGridViewComboBoxCell;
                if (hasIntake && hasCombo)
                    return; // normal moda geçmiş sayılır, dokunma
            }
            dataGridView1.Rows.Clear();
            dataGridView1.Rows.Add();  // 0
            dataGridView1.Rows.Add();  // 1
            for (int c = 1; c < dataGridView1.Columns.Count; c++)
            {
                if (double.TryParse(dataGridView1.Columns[c].HeaderText, out double val))
                {
                    dataGridView1[c, 0].Value = val; // 0. satır: değer
                }
                // Per-cell combobox
                var combo = new DataGridViewComboBoxCell();
                combo.DataSource = StringList;   // aynı liste
                combo.Value = StringList[0];
                dataGridView1[c, 1] = combo;     // 1. satır: combobox
            }
            usedRows = 2;
        }
        private void button5_Click(object sender, EventArgs e)
        {
            dataGridView1.ColumnHeadersVisible = false;
            // When coming from simple mode every row is dropped; otherwise only the rows below
            // usedRows go, keeping the offset and combo rows.
            bool wasSimpleMode = simpleTableMode;
            simpleTableMode = false;
            if (wasSimpleMode)
            {
                dataGridView1.Rows.Clear();
            }
            else
            {
                for (int r = dataGridView1.Rows.Count - 1; r >= usedRows; r--)
                    dataGridView1.Rows.RemoveAt(r);
            }
            EnsureNormalModeHeaderRows();
            if (ActiveAlignment == null || ActiveAlignment.Count == 0)
            {
                ed.WriteMessage("\nAlignment seçili değil.\n");
                return;
            }
            bool hasProfileSelection = listBox2.SelectedIndex >= 0;
            bool hasSurfaceSelection = listBox1.SelectedIndex >= 0;
            // When both a profile and a surface are selected, the profile branch below is used.
            if (!hasProfileSelection && !hasSurfaceSelection)
            {
                ed.WriteMessage("\nProfil veya Yüzey seçiniz.\n");
                return;
            }
            Alignment align = null;
            Profile profile = null;
            TinSurface tinSurface = null;
            hangiEgimTipi();
            double interval = Convert.ToDouble(textBox4.Text);
            // Station text goes through removeNonDigits, so "1+250.5" is read as 1250.5. The
            // interval is parsed as typed, and a non-positive value stops before the document is
            // locked.
            double startCalcKm = Convert.ToDouble(removeNonDigits(textBox7.Text));
            double endCalcKm = Convert.ToDouble(removeNonDigits(textBox8.Text));
            if (interval <= 0.0)
            {
                ed.WriteMessage("\nInterval sıfırdan büyük olmalı.\n");
                return;
            }
            using (var doc = AcadDoc.LockDocument())
            {
                using (var tr = AcadDoc.Database.TransactionManager.StartTransaction())
                {
                    ObjectId aliId = getGuzergahId();
                    align = tr.GetObject(aliId, OpenMode.ForRead) as Alignment;
                    if (hasProfileSelection)
                    {
                        profile = tr.GetObject(ProfileList[listBox2.SelectedIndex].ObjectId, OpenMode.ForRead) as Profile;
                    }
                    else if (hasSurfaceSelection)
                    {
                        ObjectId surfId = GetSelectedSurfaceId();
                        tinSurface = tr.GetObject(surfId, OpenMode.ForRead) as TinSurface;
                    }
                    List<double> kms = new List<double>();
                    // Steps from the start by the interval, with 1e-6 slack for accumulated error,
                    // and appends the end station when the last step misses it. Example: 0 to 50
                    // by 20 gives 0, 20, 40, 50. A start after the end gives no stations.
                    for (double cur = startCalcKm; cur <= endCalcKm + 1e-6; cur += interval)
                        kms.Add(cur);
                    if (kms.Count > 0 && Math.Abs(kms[kms.Count - 1] - endCalcKm) > 1e-6)
                        kms.Add(endCalcKm);
                    if (kmlerAll == null) kmlerAll = new List<double>();
                    kmlerAll.Clear();
                    // kmlerAll is replaced by these stations, which is the list runButton2 and
                    // tablodanTabloya match points against.
                    kmlerAll.AddRange(kms);
                    foreach (double currentKm in kms)
                    {
                        dataGridView1.Rows.Add();
                        int rowIdx = dataGridView1.Rows.Count - 1;
                        dataGridView1[0, rowIdx].Value = kmName(Math.Round(currentKm, 3).ToString(), prz) + " Dizayn:";
                        // The Tag keeps the unrounded station. The Mevcut and Fark rows below get
                        // the same Tag, so all three rows of a station can be found by it.
                        dataGridView1.Rows[rowIdx].Tag = currentKm;
                        for (int j = 1; j < dataGridView1.Columns.Count; j++)
                        {
                            // Columns whose row 0 is empty or not numeric get no elevation;
                            // TryParse returns false for null.
                            if (!double.TryParse(dataGridView1[j, 0].Value?.ToString(), out double offset))
                                continue;
                            double elevation = 0.0;
                            if (profile != null)
                            {
                                // Clamps the station to the profile's range so ElevationAt is
                                // never asked for a station outside it. Example: a profile from 0
                                // to 500 evaluates station 520 at 500.
                                double profileKm = currentKm;
                                double minS = Math.Min(profile.StartingStation, profile.EndingStation);
                                double maxS = Math.Max(profile.StartingStation, profile.EndingStation);
                                if (profileKm < minS) profileKm = minS;
                                if (profileKm > maxS) profileKm = maxS;
                                double centerZ = Math.Round(profile.ElevationAt(profileKm), 3);
                                if (offset == 0.0)
                                {
                                    elevation = centerZ;
                                }
                                else
                                {
                                    double slopeSample = 0.0;
                                    // egimStyle 1 reads cross slope from the alignment's
                                    // superelevation. Positive offsets use the right outside-lane
                                    // slope and negative ones the left outside-lane slope, negated:
                                    // Civil gives rise per outward metre, and the left's outward is
                                    // toward negative offsets.
                                    if (egimStyle == 1)
                                    {
                                        try
                                        {
                                            if (offset > 0.0)
                                            {
                                                slopeSample = align.GetCrossSlopeAtStation(profileKm, SuperelevationCrossSegmentType.RightOutLaneCrossSlope, false);
                                            }
                                            else
                                            {
                                                slopeSample = -align.GetCrossSlopeAtStation(profileKm, SuperelevationCrossSegmentType.LeftOutLaneCrossSlope, false);
                                            }
                                        }
                                        catch
                                        {
                                            slopeSample = 0.0;
                                        }
                                    }
                                    else
                                    {
                                        // The textBox percentages are scaled by 0.01, and the left
                                        // value is used as typed, not negated. Example: right "-2"
                                        // at offset 3.5 gives centerZ - 0.07; left "-2" at offset
                                        // -3.5 gives centerZ + 0.07.
                                        double rightPct = Convert.ToDouble(removeNonDigits(textBox6.Text)) * 0.01;
                                        double leftPct = Convert.ToDouble(removeNonDigits(textBox5.Text)) * 0.01;
                                        slopeSample = (offset > 0.0) ? rightPct : leftPct;
                                    }
                                    elevation = centerZ + offset * slopeSample;
                                }
                            }
                            else if (tinSurface != null)
                            {
                                try
                                {
                                    double northing = 0.0, easting = 0.0;
                                    // PointLocation turns the station and offset into plan
                                    // coordinates for the surface lookup. Any failure, such as a
                                    // point off the surface, records 0.
                                    align.PointLocation(currentKm, offset, ref easting, ref northing);
                                    elevation = tinSurface.FindElevationAtXY(easting, northing);
                                }
                                catch
                                {
                                    elevation = 0.0;
                                }
                            }
                            // When neither a profile nor a TinSurface was opened, every cell is
                            // set to 0.
                            dataGridView1[j, rowIdx].Value = Math.Round(elevation, 3);
                        }
                        // Every station occupies three rows in the order Dizayn, Mevcut, Fark.
                        // Only the Dizayn row is filled; the other two get just their label and
                        // Tag.
                        dataGridView1.Rows.Add();
                        var addRowId = dataGridView1.Rows.Count - 1;
                        dataGridView1[0, dataGridView1.Rows.Count - 1].Value = "Mevcut:";
                        dataGridView1.Rows[addRowId].Tag = currentKm;
                        dataGridView1.Rows.Add();
                        var subRowId = dataGridView1.Rows.Count - 1;
                        dataGridView1[0, dataGridView1.Rows.Count - 1].Value = "Fark:";
                        dataGridView1.Rows[subRowId].Tag = currentKm;
                    }
                    tr.Commit();
                }
            }
            statusCheck();
            // Re-sorts the offset columns and refills ofsetlerAll so later point matching uses the
            // current offsets.
            NormalizeGridStructure();
            DebugGridState("BUTTON5 END");
        }
    }
}
