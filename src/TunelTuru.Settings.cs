/*
 * Saves and restores the tunnel form's control values for each drawing, and also holds the
 * grouping-tolerance dialog and the handlers that fill the alignment and profile lists. Every
 * control value is stored as a "key=Base64" text entry in two places. One is an Xrecord in the
 * drawing's named objects dictionary. The other is a file under the user's application data
 * folder, named by a SHA-256 hash of the drawing path. On loading, the Xrecord is read first and
 * the file's entries then overwrite matching keys. Control changes restart a 600 ms timer so a
 * burst of edits causes one save, and the _loadingTunnelDwgSettings flag stops restored values
 * from triggering saves.
 */
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using System.Windows.Forms;
using System.Drawing;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using AcCol = Autodesk.AutoCAD.Colors;
using AcDb = Autodesk.AutoCAD.DatabaseServices;
using _valmeTia;
using System.IO;
using System.Globalization;

namespace _valmeTia
{
    public partial class TunelTuru : Form
    {
        /// <summary>
        /// Shows a modal dialog listing the problem groups and returns the user's choice.
        /// selectedThreshold receives the suggested or typed value when one of those buttons is
        /// used. Otherwise it receives currentThreshold, which covers both Redistribute and Cancel.
        /// Closing the window from its title bar leaves the result at Cancel.
        /// </summary>
        private GroupingResolution ShowGroupingToleranceDialog(
            double currentThreshold,
            double suggestedThreshold,
            List<GroupingIssueInfo> issues,
            out double selectedThreshold)
        {
            // The button handlers below are anonymous methods, and these cannot touch an out
            // parameter, so they write this local and it is copied to selectedThreshold after the
            // dialog closes.
            double chosenThreshold = currentThreshold;
            // An out parameter must be assigned on every path, so it gets a value here before any
            // code can return.
            selectedThreshold = currentThreshold;
            GroupingResolution result = GroupingResolution.Cancel;

            // Each control is disposed when the block ends, which is after ShowDialog has returned
            // and the handlers have set result and chosenThreshold.
            using (var frm = new Form())
            using (var lblInfo = new Label())
            using (var txtIssues = new TextBox())
            using (var lblCustom = new Label())
            using (var txtCustom = new TextBox())
            using (var btnRedistribute = new Button())
            using (var btnSuggested = new Button())
            using (var btnCustom = new Button())
            using (var btnCancel = new Button())
            {
                frm.Text = "Nokta Gruplama Toleransı Uygun Değil";
                frm.StartPosition = FormStartPosition.CenterScreen;
                frm.FormBorderStyle = FormBorderStyle.FixedDialog;
                frm.MinimizeBox = false;
                frm.MaximizeBox = false;
                frm.ShowInTaskbar = false;
                frm.ClientSize = new Size(650, 430);

                lblInfo.SetBounds(12, 12, 626, 64);
                // The "0.###" format uses the current culture and trims trailing zeros, so 0.250
                // shows as "0.25" or "0,25" depending on the culture's decimal separator.
                lblInfo.Text =
                    "Mevcut " + currentThreshold.ToString("0.###") +
                    " m gruplama toleransı bazı noktaları 1-2 noktalı ayrı gruplara ayırıyor. " +
                    "Bu gruplar kapalı kesit alanı oluşturamadığı için Region hesabı yapılamaz.\r\n" +
                    "Programın önerdiği güvenli değer: " + suggestedThreshold.ToString("0.###") + " m";

                txtIssues.SetBounds(12, 82, 626, 170);
                txtIssues.Multiline = true;
                txtIssues.ReadOnly = true;
                txtIssues.ScrollBars = ScrollBars.Vertical;

                var sb = new System.Text.StringBuilder();
                // Writes one line per issue. The station is rounded to kmPrz decimals, so
                // 1234.56789 with kmPrz 3 shows as 1234.568. A gap equal to double.MaxValue is
                // shown as "-", meaning there is no group on that side.
                foreach (var issue in issues)
                {
                    sb.Append("KM ")
                      .Append(Math.Round(issue.Station, kmPrz))
                      .Append("  |  Nokta: ")
                      .Append(issue.PointCount)
                      .Append("  |  Önceki gruba açıklık: ")
                      .Append(issue.GapPrevious == double.MaxValue ? "-" : issue.GapPrevious.ToString("0.###") + " m")
                      .Append("  |  Sonraki gruba açıklık: ")
                      .Append(issue.GapNext == double.MaxValue ? "-" : issue.GapNext.ToString("0.###") + " m")
                      .AppendLine();
                }
                txtIssues.Text = sb.ToString();

                lblCustom.SetBounds(12, 266, 190, 22);
                lblCustom.Text = "Başka bir tolerans kullan:";

                txtCustom.SetBounds(205, 263, 90, 24);
                // This is prefilled with culture-formatted text, which may contain a comma. The
                // custom button's parser turns that comma into a dot.
                txtCustom.Text = suggestedThreshold.ToString("0.###");

                btnRedistribute.SetBounds(12, 307, 200, 48);
                btnRedistribute.Text = "Uygunsuz Noktaları\nKomşu Gruplara Dağıt";
                // Redistribute leaves chosenThreshold unchanged, so the caller gets back
                // currentThreshold together with this result.
                btnRedistribute.Click += delegate
                {
                    result = GroupingResolution.Redistribute;
                    frm.DialogResult = DialogResult.OK;
                    frm.Close();
                };

                btnSuggested.SetBounds(220, 307, 200, 48);
                btnSuggested.Text = "Önerilen " + suggestedThreshold.ToString("0.###") + " m\nile Devam Et";
                btnSuggested.Click += delegate
                {
                    chosenThreshold = suggestedThreshold;
                    result = GroupingResolution.UseSuggested;
                    frm.DialogResult = DialogResult.OK;
                    frm.Close();
                };

                btnCustom.SetBounds(428, 307, 210, 48);
                btnCustom.Text = "Girilen Değerle Devam Et";
                // The comma is replaced by a dot, then the text is parsed with the invariant
                // culture, so "0,75" becomes 0.75. Text that does not parse, or a value of zero or
                // less, shows a warning and returns without closing the dialog, so the user can
                // correct it.
                btnCustom.Click += delegate
                {
                    double custom;
                    string txt = txtCustom.Text.Replace(',', '.');
                    if (!double.TryParse(txt, NumberStyles.Float, CultureInfo.InvariantCulture, out custom) || custom <= 0)
                    {
                        MessageBox.Show("Geçerli ve sıfırdan büyük bir tolerans giriniz.",
                            "Tünel Kontrolü", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    chosenThreshold = custom;
                    result = GroupingResolution.UseCustom;
                    frm.DialogResult = DialogResult.OK;
                    frm.Close();
                };

                btnCancel.SetBounds(428, 370, 210, 35);
                btnCancel.Text = "İptal";
                btnCancel.Click += delegate
                {
                    result = GroupingResolution.Cancel;
                    frm.DialogResult = DialogResult.Cancel;
                    frm.Close();
                };

                frm.Controls.Add(lblInfo);
                frm.Controls.Add(txtIssues);
                frm.Controls.Add(lblCustom);
                frm.Controls.Add(txtCustom);
                frm.Controls.Add(btnRedistribute);
                frm.Controls.Add(btnSuggested);
                frm.Controls.Add(btnCustom);
                frm.Controls.Add(btnCancel);

                // Enter triggers the suggested-value button and Escape triggers the cancel button,
                // so keyboard use follows the same handlers as mouse clicks.
                frm.AcceptButton = btnSuggested;
                frm.CancelButton = btnCancel;
                frm.ShowDialog();
            }

            // The value is copied only now, after ShowDialog has returned and the handlers can no
            // longer change chosenThreshold.
            selectedThreshold = chosenThreshold;
            return result;
        }

        /// <summary>
        /// Attaches the save triggers once. The _tunnelSettingsEventsWired guard turns repeated
        /// calls into no-ops, so handlers are not attached twice and each change queues only one
        /// save.
        /// </summary>
        private void WireTunnelSettingsAutoSaveEvents()
        {
            if (_tunnelSettingsEventsWired)
                return;
            _tunnelSettingsEventsWired = true;

            // A WinForms timer raises Tick on the UI thread, so SaveTunnelDwgSettings reads the
            // controls on the thread that owns them.
            _tunnelSettingsSaveTimer = new System.Windows.Forms.Timer();
            _tunnelSettingsSaveTimer.Interval = 600;
            // Tick stops the timer before saving, so each burst of queued changes produces a
            // single save instead of one every 600 ms.
            _tunnelSettingsSaveTimer.Tick += (a, b) =>
            {
                _tunnelSettingsSaveTimer.Stop();
                SaveTunnelDwgSettings();
            };

            // All these events use plain EventHandler signatures and can share one handler. Clicks
            // on button7 to button13 queue a save because their BackColor values are among the
            // stored settings.
            EventHandler autoSaveHandler = (a, b) => QueueTunnelSettingsSave();
            textBox1.TextChanged += autoSaveHandler;
            textBox2.TextChanged += autoSaveHandler;
            textBox3.TextChanged += autoSaveHandler;
            textBox4.TextChanged += autoSaveHandler;
            textBox5.TextChanged += autoSaveHandler;
            textBox6.TextChanged += autoSaveHandler;
            textBox7.TextChanged += autoSaveHandler;
            textBox8.TextChanged += autoSaveHandler;
            textBox9.TextChanged += autoSaveHandler;
            textBox10.TextChanged += autoSaveHandler;
            textBox11.TextChanged += autoSaveHandler;
            textBox12.TextChanged += autoSaveHandler;
            textBox13.TextChanged += autoSaveHandler;
            textBox14.TextChanged += autoSaveHandler;
            textBox15.TextChanged += autoSaveHandler;
            textBox16.TextChanged += autoSaveHandler;
            textBox17.TextChanged += autoSaveHandler;
            textBox18.TextChanged += autoSaveHandler;
            textBox19.TextChanged += autoSaveHandler;
            textBox20.TextChanged += autoSaveHandler;
            checkBox1.CheckedChanged += autoSaveHandler;
            checkBox2.CheckedChanged += autoSaveHandler;
            checkBox3.CheckedChanged += autoSaveHandler;
            checkBox4.CheckedChanged += autoSaveHandler;
            checkBox5.CheckedChanged += autoSaveHandler;
            checkBox6.CheckedChanged += autoSaveHandler;
            numericUpDownColumns.ValueChanged += autoSaveHandler;
            numericUpDownRows.ValueChanged += autoSaveHandler;
            radioButton1.CheckedChanged += autoSaveHandler;
            radioButton2.CheckedChanged += autoSaveHandler;
            listBox1.SelectedIndexChanged += autoSaveHandler;
            listBox2.SelectedIndexChanged += autoSaveHandler;
            dataGridView1.SelectionChanged += autoSaveHandler;
            button7.Click += autoSaveHandler;
            button8.Click += autoSaveHandler;
            button9.Click += autoSaveHandler;
            button10.Click += autoSaveHandler;
            button11.Click += autoSaveHandler;
            button12.Click += autoSaveHandler;
            button13.Click += autoSaveHandler;
            // dataGridView2's events have their own delegate types with different event-args
            // classes, so each one needs its own lambda instead of autoSaveHandler.
            dataGridView2.CellValueChanged += (a, b) => QueueTunnelSettingsSave();
            dataGridView2.RowsAdded += (a, b) => QueueTunnelSettingsSave();
            dataGridView2.RowsRemoved += (a, b) => QueueTunnelSettingsSave();

            // Leaving the form, hiding it or closing it saves right away instead of waiting for
            // the timer, so a pending change is not lost when the form goes away.
            Deactivate += (a, b) => SaveTunnelDwgSettings();
            VisibleChanged += (a, b) =>
            {
                if (!Visible && !_loadingTunnelDwgSettings)
                    SaveTunnelDwgSettings();
            };
            FormClosing += (a, b) => SaveTunnelDwgSettings();
        }

        /// <summary>
        /// Restarting the timer means only the last change in a burst counts. Five keystrokes 200
        /// ms apart give one save 600 ms after the final key. Nothing is queued while settings are
        /// being loaded or before the timer exists.
        /// </summary>
        private void QueueTunnelSettingsSave()
        {
            if (_loadingTunnelDwgSettings || _tunnelSettingsSaveTimer == null)
                return;
            _tunnelSettingsSaveTimer.Stop();
            _tunnelSettingsSaveTimer.Start();
        }

        /// <summary>
        /// Flattens the form's state into text TypedValues, one "key=Base64" entry per control. The
        /// keys used here are the same names LoadTunnelDwgSettings looks up, so renaming one on
        /// either side breaks restoring that control.
        /// </summary>
        private List<TypedValue> BuildTunnelSettingsValues()
        {
            var values = new List<TypedValue>();

            AddTunnelSetting(values, "buildTag", TunnelBuildTag);
            AddTunnelSetting(values, "textBox1", textBox1.Text);
            AddTunnelSetting(values, "textBox2", textBox2.Text);
            AddTunnelSetting(values, "textBox3", textBox3.Text);
            AddTunnelSetting(values, "textBox4", textBox4.Text);
            AddTunnelSetting(values, "textBox5", textBox5.Text);
            AddTunnelSetting(values, "textBox6", textBox6.Text);
            AddTunnelSetting(values, "textBox7", textBox7.Text);
            AddTunnelSetting(values, "textBox8", textBox8.Text);
            AddTunnelSetting(values, "textBox9", textBox9.Text);
            AddTunnelSetting(values, "textBox10", textBox10.Text);
            AddTunnelSetting(values, "textBox11", textBox11.Text);
            AddTunnelSetting(values, "textBox12", textBox12.Text);
            AddTunnelSetting(values, "textBox13", textBox13.Text);
            AddTunnelSetting(values, "textBox14", textBox14.Text);
            AddTunnelSetting(values, "textBox15", textBox15.Text);
            AddTunnelSetting(values, "textBox16", textBox16.Text);
            AddTunnelSetting(values, "textBox17", textBox17.Text);
            AddTunnelSetting(values, "textBox18", textBox18.Text);
            AddTunnelSetting(values, "textBox19", textBox19.Text);
            AddTunnelSetting(values, "textBox20", textBox20.Text);
            // bool.ToString gives "True" or "False", which bool.TryParse accepts when the settings
            // are loaded again.
            AddTunnelSetting(values, "checkBox1", checkBox1.Checked.ToString());
            AddTunnelSetting(values, "checkBox2", checkBox2.Checked.ToString());
            AddTunnelSetting(values, "checkBox3", checkBox3.Checked.ToString());
            AddTunnelSetting(values, "checkBox4", checkBox4.Checked.ToString());
            AddTunnelSetting(values, "checkBox5", checkBox5.Checked.ToString());
            AddTunnelSetting(values, "checkBox6", checkBox6.Checked.ToString());
            // Written in the invariant culture, so the loader can parse it with the invariant
            // culture no matter what the user's regional settings are.
            AddTunnelSetting(values, "layoutColumns", numericUpDownColumns.Value.ToString(CultureInfo.InvariantCulture));
            AddTunnelSetting(values, "layoutRows", numericUpDownRows.Value.ToString(CultureInfo.InvariantCulture));
            AddTunnelSetting(values, "radioButton1", radioButton1.Checked.ToString());
            AddTunnelSetting(values, "radioButton2", radioButton2.Checked.ToString());
            // Colors are stored as their 32-bit ARGB integer, which Color.FromArgb turns back into
            // the same color on loading.
            AddTunnelSetting(values, "button7Color", button7.BackColor.ToArgb().ToString());
            AddTunnelSetting(values, "button8Color", button8.BackColor.ToArgb().ToString());
            AddTunnelSetting(values, "button9Color", button9.BackColor.ToArgb().ToString());
            AddTunnelSetting(values, "button10Color", button10.BackColor.ToArgb().ToString());
            AddTunnelSetting(values, "button11Color", button11.BackColor.ToArgb().ToString());
            AddTunnelSetting(values, "button12Color", button12.BackColor.ToArgb().ToString());
            AddTunnelSetting(values, "button13Color", button13.BackColor.ToArgb().ToString());
            AddTunnelSetting(values, "blckName", blckName ?? string.Empty);
            // A missing selection is stored as an empty string, and the loader ignores empty
            // names.
            AddTunnelSetting(values, "alignmentName", listBox1.SelectedItem == null ? string.Empty : listBox1.SelectedItem.ToString());
            AddTunnelSetting(values, "profileName", listBox2.SelectedItem == null ? string.Empty : listBox2.SelectedItem.ToString());

            int gridRows = 0;
            // The grid's blank new-row placeholder is skipped, so only real rows get stored. They
            // are numbered gridRow0, gridRow1 and so on.
            foreach (DataGridViewRow row in dataGridView2.Rows)
            {
                if (row.IsNewRow)
                    continue;
                // The cell count is checked before each cell is read, and a missing cell or a null
                // value becomes an empty string.
                string c0 = row.Cells.Count > 0 && row.Cells[0].Value != null ? row.Cells[0].Value.ToString() : string.Empty;
                string c1 = row.Cells.Count > 1 && row.Cells[1].Value != null ? row.Cells[1].Value.ToString() : string.Empty;
                string c2 = row.Cells.Count > 2 && row.Cells[2].Value != null ? row.Cells[2].Value.ToString() : string.Empty;
                // The three cells are joined with the 0x1F unit-separator character. For example,
                // "0+000", "1+250" and null give "0+000\x1F1+250\x1F", which splits back into
                // three fields with the last one empty.
                AddTunnelSetting(values, "gridRow" + gridRows, c0 + "\x1F" + c1 + "\x1F" + c2);
                gridRows++;
            }
            // The row count is stored so the loader knows how many gridRow keys to look for.
            AddTunnelSetting(values, "gridRowCount", gridRows.ToString());
            return values;
        }

        /// <summary>
        /// Base64 over UTF-8 makes sure no value contains line breaks or separator characters of
        /// its own. Any '=' in the result comes after the key's '=', and the readers split at the
        /// first '=', so the encoding survives both the line-based file and the key/value split.
        /// </summary>
        private string EncodeTunnelSetting(string value)
        {
            return System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(value ?? string.Empty));
        }

        /// <summary>
        /// Malformed Base64 returns an empty string instead of throwing. A text box whose stored
        /// value is damaged is therefore restored as empty.
        /// </summary>
        private string DecodeTunnelSetting(string value)
        {
            try
            {
                return System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(value ?? string.Empty));
            }
            catch
            {
                return string.Empty;
            }
        }

        private void AddTunnelSetting(List<TypedValue> values, string key, string value)
        {
            values.Add(new TypedValue((int)DxfCode.Text, key + "=" + EncodeTunnelSetting(value)));
        }

        /// <summary>
        /// Builds the path of the external copy for the current drawing. The drawing path is
        /// trimmed and lowercased before hashing, so "C:\A.dwg" and "c:\a.dwg " share one file
        /// whose name is 64 hex characters. It returns null when there is no database or no
        /// filename, or when any step throws, and callers then skip the external copy.
        /// </summary>
        private string GetTunnelExternalSettingsPath()
        {
            try
            {
                string dwgPath = db == null ? string.Empty : db.Filename;
                if (string.IsNullOrWhiteSpace(dwgPath))
                    return null;

                byte[] pathBytes = System.Text.Encoding.UTF8.GetBytes(dwgPath.Trim().ToLowerInvariant());
                string pathKey;
                using (var sha = System.Security.Cryptography.SHA256.Create())
                {
                    pathKey = BitConverter.ToString(sha.ComputeHash(pathBytes)).Replace("-", string.Empty);
                }

                string dir = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "valmeTia",
                    "TunnelDwgSettings");
                // CreateDirectory does nothing if the folder already exists, so calling it on
                // every save is harmless.
                System.IO.Directory.CreateDirectory(dir);
                return System.IO.Path.Combine(dir, pathKey + ".dat");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Writes each text entry as one line of "key=Base64" text and replaces the whole file on
        /// every call.
        /// </summary>
        private void SaveTunnelExternalSettings(List<TypedValue> values)
        {
            try
            {
                string path = GetTunnelExternalSettingsPath();
                if (string.IsNullOrEmpty(path))
                    return;

                var lines = new List<string>();
                foreach (TypedValue tv in values)
                {
                    if (tv.TypeCode == (int)DxfCode.Text && tv.Value != null)
                        lines.Add(tv.Value.ToString());
                }
                System.IO.File.WriteAllLines(path, lines, System.Text.Encoding.UTF8);
            }
            catch
            {
                // Harici yedek başarısız olursa DWG Xrecord sessizce zaten denenir.
            }
        }

        /// <summary>
        /// Merges the external file into settings. Each line is split at its first '=', and lines
        /// with no '=' or with an empty key are skipped. The file's values overwrite keys already
        /// read from the Xrecord, so the file takes precedence when both stores exist.
        /// </summary>
        private void LoadTunnelExternalSettings(Dictionary<string, string> settings)
        {
            try
            {
                string path = GetTunnelExternalSettingsPath();
                if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
                    return;

                string[] lines = System.IO.File.ReadAllLines(path, System.Text.Encoding.UTF8);
                foreach (string line in lines)
                {
                    int split = line.IndexOf('=');
                    // A split at index 0 would give an empty key, so it is treated the same as a
                    // line with no '='.
                    if (split <= 0)
                        continue;

                    string key = line.Substring(0, split);
                    string encoded = line.Substring(split + 1);
                    settings[key] = DecodeTunnelSetting(encoded);
                }
            }
            catch
            {
                // Bozuk harici kayıt formu açılışını engellemesin.
            }
        }

        /// <summary>
        /// Saves immediately. Nothing happens while a load is in progress or when there is no
        /// document or database. If reading the controls throws, neither store is written.
        /// </summary>
        private void SaveTunnelDwgSettings()
        {
            if (_loadingTunnelDwgSettings || AcadDoc == null || db == null)
                return;

            List<TypedValue> values;
            try
            {
                values = BuildTunnelSettingsValues();
            }
            catch
            {
                return;
            }

            // DWG Xrecord asıl çözüm; harici kopyası ise verisi yazılamayan durumlar için emniyet ağıdır.
            SaveTunnelExternalSettings(values);

            try
            {
                using (AcadDoc.LockDocument())
                {
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        DBDictionary folder = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
                        Xrecord record;
                        // The Xrecord stays under the single TunnelDwgSettingsKey entry. It is
                        // reused when present and created only on the first save.
                        if (folder.Contains(TunnelDwgSettingsKey))
                        {
                            record = (Xrecord)tr.GetObject(folder.GetAt(TunnelDwgSettingsKey), OpenMode.ForWrite);
                        }
                        else
                        {
                            record = new Xrecord();
                            folder.SetAt(TunnelDwgSettingsKey, record);
                            // The record is added to the dictionary first and then registered with
                            // the transaction, so it is committed together with the dictionary
                            // change.
                            tr.AddNewlyCreatedDBObject(record, true);
                        }

                        // All of the record's data is replaced with the new values, so grid rows
                        // that were deleted since the last save do not remain in the drawing.
                        record.Data = new ResultBuffer(values.ToArray());
                        tr.Commit();
                    }
                }
            }
            catch (System.Exception ex)
            {
                try { ed.WriteMessage("\nTünel formu DWG Xrecord ayarı yazılamadı; harici DWG-yol yedeği kullanıldı: " + ex.Message + "\n"); } catch { }
            }
        }

        /// <summary>
        /// Restores the controls from the saved entries. Reading the Xrecord and reading the file
        /// each fail on their own without stopping the other. When neither store gives any entry,
        /// the method returns and leaves the controls as they are.
        /// </summary>
        private void LoadTunnelDwgSettings()
        {
            if (AcadDoc == null || db == null)
                return;

            var settings = new Dictionary<string, string>();
            try
            {
                using (AcadDoc.LockDocument())
                {
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        DBDictionary folder = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                        if (folder.Contains(TunnelDwgSettingsKey))
                        {
                            Xrecord record = (Xrecord)tr.GetObject(folder.GetAt(TunnelDwgSettingsKey), OpenMode.ForRead);
                            if (record.Data != null)
                            {
                                TypedValue[] values = record.Data.AsArray();
                                foreach (TypedValue tv in values)
                                {
                                    // Entries that are not text, or that have no key before '=',
                                    // are skipped, matching what AddTunnelSetting writes.
                                    if (tv.TypeCode != (int)DxfCode.Text || tv.Value == null)
                                        continue;
                                    string text = tv.Value.ToString();
                                    int split = text.IndexOf('=');
                                    if (split <= 0)
                                        continue;
                                    string key = text.Substring(0, split);
                                    string encoded = text.Substring(split + 1);
                                    settings[key] = DecodeTunnelSetting(encoded);
                                }
                            }
                        }
                        tr.Commit();
                    }
                }
            }
            catch (System.Exception ex)
            {
                try { ed.WriteMessage("\nTünel DWG Xrecord ayarı okunamadı; yol-bazlı yedek denenecek: " + ex.Message + "\n"); } catch { }
            }
            // This runs after the Xrecord read even when that read failed, so the file can stand
            // in for the drawing's copy.
            LoadTunnelExternalSettings(settings);

            if (settings.Count == 0)
                return;

            try
            {
                // With this flag set, every control change below skips QueueTunnelSettingsSave and
                // SaveTunnelDwgSettings, so restoring values does not write them straight back.
                // The finally block clears it again.
                _loadingTunnelDwgSettings = true;

                // A control is changed only when its key is present, so a key missing from older
                // data leaves that control's current value.
                Action<TextBox, string> setText = (box, key) =>
                {
                    if (settings.ContainsKey(key))
                        box.Text = settings[key];
                };

                // textBox9 is not restored in this block. It is set near the end, after blckName.
                setText(textBox1, "textBox1");
                setText(textBox2, "textBox2");
                setText(textBox3, "textBox3");
                setText(textBox4, "textBox4");
                setText(textBox5, "textBox5");
                setText(textBox6, "textBox6");
                setText(textBox7, "textBox7");
                setText(textBox8, "textBox8");
                setText(textBox10, "textBox10");
                setText(textBox11, "textBox11");
                setText(textBox12, "textBox12");
                setText(textBox13, "textBox13");
                setText(textBox14, "textBox14");
                setText(textBox15, "textBox15");
                setText(textBox16, "textBox16");
                setText(textBox17, "textBox17");
                setText(textBox18, "textBox18");
                setText(textBox19, "textBox19");
                setText(textBox20, "textBox20");

                // Values that are not valid booleans are ignored and leave the check box
                // unchanged.
                bool boolValue;
                if (settings.ContainsKey("checkBox1") && bool.TryParse(settings["checkBox1"], out boolValue)) checkBox1.Checked = boolValue;
                if (settings.ContainsKey("checkBox2") && bool.TryParse(settings["checkBox2"], out boolValue)) checkBox2.Checked = boolValue;
                if (settings.ContainsKey("checkBox3") && bool.TryParse(settings["checkBox3"], out boolValue)) checkBox3.Checked = boolValue;
                if (settings.ContainsKey("checkBox4") && bool.TryParse(settings["checkBox4"], out boolValue)) checkBox4.Checked = boolValue;
                if (settings.ContainsKey("checkBox5") && bool.TryParse(settings["checkBox5"], out boolValue)) checkBox5.Checked = boolValue;
                if (settings.ContainsKey("checkBox6") && bool.TryParse(settings["checkBox6"], out boolValue)) checkBox6.Checked = boolValue;

                decimal value;
                // The value is clamped into the control's Minimum to Maximum range, because
                // NumericUpDown.Value throws outside that range. With Maximum 10, a stored 12
                // becomes 10.
                if (settings.ContainsKey("layoutColumns") && decimal.TryParse(settings["layoutColumns"], NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    numericUpDownColumns.Value = Math.Max(numericUpDownColumns.Minimum, Math.Min(numericUpDownColumns.Maximum, value));
                if (settings.ContainsKey("layoutRows") && decimal.TryParse(settings["layoutRows"], NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    numericUpDownRows.Value = Math.Max(numericUpDownRows.Minimum, Math.Min(numericUpDownRows.Maximum, value));

                // Setting either radio button to true clears the other through WinForms
                // auto-check, so the state that is applied last decides which one stays checked.
                if (settings.ContainsKey("radioButton1") && bool.TryParse(settings["radioButton1"], out boolValue)) radioButton1.Checked = boolValue;
                if (settings.ContainsKey("radioButton2") && bool.TryParse(settings["radioButton2"], out boolValue)) radioButton2.Checked = boolValue;

                int colorValue;
                if (settings.ContainsKey("button7Color") && int.TryParse(settings["button7Color"], out colorValue)) button7.BackColor = Color.FromArgb(colorValue);
                if (settings.ContainsKey("button8Color") && int.TryParse(settings["button8Color"], out colorValue)) button8.BackColor = Color.FromArgb(colorValue);
                if (settings.ContainsKey("button9Color") && int.TryParse(settings["button9Color"], out colorValue)) button9.BackColor = Color.FromArgb(colorValue);
                if (settings.ContainsKey("button10Color") && int.TryParse(settings["button10Color"], out colorValue)) button10.BackColor = Color.FromArgb(colorValue);
                if (settings.ContainsKey("button11Color") && int.TryParse(settings["button11Color"], out colorValue)) button11.BackColor = Color.FromArgb(colorValue);
                if (settings.ContainsKey("button12Color") && int.TryParse(settings["button12Color"], out colorValue)) button12.BackColor = Color.FromArgb(colorValue);
                if (settings.ContainsKey("button13Color") && int.TryParse(settings["button13Color"], out colorValue)) button13.BackColor = Color.FromArgb(colorValue);

                // A name is selected only if it is still in the list. Selecting it fires
                // listBox1_SelectedIndexChanged, which rebuilds dataGridView2 and refills
                // listBox2. The profile lookup and the grid restore below depend on coming after
                // it.
                if (settings.ContainsKey("alignmentName") && !string.IsNullOrEmpty(settings["alignmentName"]))
                {
                    int idx = listBox1.Items.IndexOf(settings["alignmentName"]);
                    if (idx >= 0)
                        listBox1.SelectedIndex = idx;
                }
                if (settings.ContainsKey("profileName") && !string.IsNullOrEmpty(settings["profileName"]))
                {
                    int idx = listBox2.Items.IndexOf(settings["profileName"]);
                    if (idx >= 0)
                        listBox2.SelectedIndex = idx;
                }

                int gridRows = 0;
                // A missing or unparsable count leaves gridRows at 0, and the grid then keeps
                // whatever the alignment selection filled in.
                if (settings.ContainsKey("gridRowCount")) int.TryParse(settings["gridRowCount"], out gridRows);
                if (gridRows > 0)
                {
                    dataGridView2.Rows.Clear();
                    for (int r = 0; r < gridRows; r++)
                    {
                        string key = "gridRow" + r;
                        // Missing row keys are skipped, so the remaining rows are added in order
                        // with no gaps.
                        if (!settings.ContainsKey(key))
                            continue;
                        // StringSplitOptions.None keeps empty fields, so the three columns stay
                        // aligned even when some cells were empty.
                        string[] parts = settings[key].Split(new[] { '\x1F' }, StringSplitOptions.None);
                        // Rows.Add() returns the index of the new row, which is then used to
                        // address its cells.
                        int row = dataGridView2.Rows.Add();
                        if (parts.Length > 0) dataGridView2[0, row].Value = parts[0];
                        if (parts.Length > 1) dataGridView2[1, row].Value = parts[1];
                        if (parts.Length > 2) dataGridView2[2, row].Value = parts[2];
                    }
                }

                if (settings.ContainsKey("blckName")) blckName = settings["blckName"];
                setText(textBox9, "textBox9");
                // These follow-up calls run while the loading flag is still set, so any control
                // changes they make do not queue a save.
                setPrezisyons();
                setColors();
                enteredCheck();
            }
            catch (System.Exception ex)
            {
                try { ed.WriteMessage("\nTünel formu DWG ayarları yüklenemedi: " + ex.Message + "\n"); } catch { }
            }
            finally
            {
                // The flag is cleared even when restoring fails partway, so auto-saving works
                // again afterwards.
                _loadingTunnelDwgSettings = false;
            }
        }
        private void antetText()
        {
            var f = alignmentName;
        }

        private void listBox1_MouseDoubleClick(object sender, MouseEventArgs e)
        {

        }

        private void profileLoader()
        {

            listBox2.ClearSelected();
        }
      
        /// <summary>
        /// Fills the grid from the selected alignment and lists its profiles. The alignment is
        /// found by using the same index in CivDoc.GetAlignmentIds() as in listBox1, so both lists
        /// must be in the same order. This step is skipped when the first list item equals txt48.
        /// </summary>
        private void listBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
       
           
            enteredCheck();
            
            if (listBox1.Items[0].ToString() != txt48)
            {              
                using (AcadDoc.LockDocument())
                {
                    strCOGO = AcadDoc.Database.TransactionManager.StartTransaction();

                    try
                    {
                        if (listBox1.SelectedItems.Count >= 1)
                        {
                            ObjectId nO = CivDoc.GetAlignmentIds()[listBox1.SelectedIndex];
                            Alignment result = strCOGO.GetObject(nO, OpenMode.ForWrite) as Alignment;

                            alignmentName = result.Name;
                            dataGridView2.Rows.Clear();
                            rowAddDefiner(1);
                            // Row 0 gets the alignment's start station in column 0 and its end
                            // station in column 1, both formatted with deverEditoru.kmName at
                            // precision prz.
                            dataGridView2[0, 0].Value = deverEditoru.kmName(result.StartingStation.ToString(), prz);
                            dataGridView2[1, 0].Value = deverEditoru.kmName(result.EndingStation.ToString(), prz);



                            strCOGO.Commit();
                        }

                    }
                    catch (AccessViolationException)
                    { }


                    finally
                    {
                        // Disposing the transaction in finally releases it whether the commit ran
                        // or an exception was thrown. A transaction disposed without a commit is
                        // aborted.
                        if (strCOGO != null)
                            strCOGO.Dispose();
                    }
                }
            }


            // The profile refresh runs whether or not the branch above ran. ActiveAlignment is
            // left holding only the selected alignment. When SelectedIndex is out of range, for
            // example -1 after the selection is cleared, indexing Tum_Alignment_list throws
            // ArgumentOutOfRangeException, which is caught here.
            try
            {
                listBox2.ClearSelected();
                ProfileList.Clear();
                ActiveAlignment.Clear();
                ActiveAlignment.Add(Tum_Alignment_list[listBox1.SelectedIndex]);
                profilLister(Tum_Alignment_list[listBox1.SelectedIndex]);
            }
            catch(System.ArgumentOutOfRangeException)
            { }
        }
       
        /// <summary>
        /// Clears and then refills listBox2 with the names of the alignment's profiles and
        /// ProfileList with the matching objects, in the same order, so a listBox2 index picks out
        /// the same profile in ProfileList. If an exception occurs, it propagates after the
        /// transaction has been disposed.
        /// </summary>
        public void profilLister(Alignment align)
        {
            listBox2.Items.Clear();
            ProfileList.Clear();
            using (AcadDoc.LockDocument())
            {
                str = AcadDoc.Database.TransactionManager.StartTransaction();

                try
                {
                    ObjectIdCollection TumProIds = align.GetProfileIds();
                    foreach (ObjectId prof in TumProIds)
                    {
                        Profile aliProfile = str.GetObject(prof, OpenMode.ForRead) as Profile;
                        listBox2.Items.Add(aliProfile.Name);
                        ProfileList.Add(aliProfile);
                    }
                    str.Commit();

                }
                finally
                {
                    if (str != null)
                        str.Dispose();
                }

            }

        }

        /// <summary>
        /// Copies column 1 of dataGridView1's selected row into column 2 of dataGridView2's first
        /// selected row. It does nothing unless both grids have a selected row and the source cell
        /// is not null. When gridRun is true, blckName is also set from column 1 of the row holding
        /// the first selected cell.
        /// </summary>
        private void dataGridView1_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            if (dataGridView2.SelectedRows.Count < 1) return;
            if (dataGridView1.SelectedRows.Count < 1 || dataGridView1.SelectedRows[0].Cells[1].Value == null) return;
            int v = dataGridView2.SelectedRows[0].Index;
            dataGridView2[2, v].Value = dataGridView1.SelectedRows[0].Cells[1].Value.ToString();

            if (gridRun == true)
            {
                if (dataGridView1.SelectedCells.Count > 0)
                {
                    int selectedrowindex = dataGridView1.SelectedCells[0].RowIndex;

                    DataGridViewRow selectedRow = dataGridView1.Rows[selectedrowindex];


                    blckName = dataGridView1[1, selectedrowindex].Value.ToString();
                }
            }

        }
    }
}
