/*
 * Defines the data types and dialog used when entered TBM kilometre ranges overlap existing ring
 * records. KmConflictSummary carries the overlap counts that KmConflictDialog shows, and the
 * dialog reports one of three choices through SelectedAction. The remaining classes are plain data
 * holders for ring-to-route links, route assignment totals, recorded progress steps and named
 * alignment entries for list display.
 */
using System;
using Microsoft.Win32;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Colors;
using System.Linq;
using System.Text;
using System.Drawing;
using System.Windows.Forms;

namespace _valmeTia.TBMProgressModulu
{
    /// <summary>
    /// A conflict exists when either count is positive, so two zero counts mean the entered range
    /// can be used as is.
    /// </summary>
    internal sealed class KmConflictSummary { public int SameRouteConflictCount { get; set; } public int LegacyConflictCount { get; set; } public bool HasConflict => SameRouteConflictCount > 0 || LegacyConflictCount > 0; }
    /// <summary>
    /// SelectedAction starts as Cancel, so closing the window without a button still reports
    /// Cancel. The fix button is disabled when lastEndKm is NaN. The fix and continue buttons both
    /// return OK, so callers must read SelectedAction to tell them apart. Continue asks for a Yes
    /// confirmation first, and any other answer leaves the dialog open. The Escape key maps to the
    /// cancel button.
    /// </summary>
    internal sealed class KmConflictDialog : Form { public KmConflictAction SelectedAction { get; private set; } public KmConflictDialog(string tbm, string alignmentName, double startKm, double endKm, KmConflictSummary conflicts, double lastEndKm) { Text = "KM Çakışması"; StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; ShowIcon = false; Width = 680; Height = 370; SelectedAction = KmConflictAction.Cancel; Label title = new Label() { AutoSize = false, Left = 20, Top = 18, Width = 620, Height = 35, Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold), Text = "Girilen kilometre aralığı mevcut kayıtlarla çakışıyor." }; StringBuilder builder = new StringBuilder(); builder.AppendLine("TBM: " + tbm); builder.AppendLine("Seçilen güzergah: " + alignmentName); builder.AppendLine("Girilen aralık: " + startKm.ToString("F4") + " - " + endKm.ToString("F4")); builder.AppendLine(); builder.AppendLine("Aynı güzergaha ait çakışan ring: " + conflicts.SameRouteConflictCount); builder.AppendLine("Güzergahı tanımsız eski çakışan ring: " + conflicts.LegacyConflictCount); if (conflicts.LegacyConflictCount > 0) { builder.AppendLine(); builder.Append("Tanımsız eski kayıtlar varsa önce ana formdaki 'Eski Kayıtları Seçili Güzergaha Ata' düğmesiyle doğru güzergaha atanması önerilir."); } Label label = new Label() { AutoSize = false, Left = 20, Top = 58, Width = 620, Height = 175, Text = builder.ToString() }; Button btnFix = new Button() { Left = 20, Top = 255, Width = 195, Height = 45, Text = "Son Ring KM'sine Düzelt", Enabled = !double.IsNaN(lastEndKm) }; btnFix.Click += delegate { SelectedAction = KmConflictAction.CorrectToLastRing; DialogResult = DialogResult.OK; Close(); }; Button btnContinue = new Button() { Left = 225, Top = 255, Width = 215, Height = 45, Text = "Girilen KM ile Devam Et" }; btnContinue.Click += delegate { DialogResult confirm = MessageBox.Show(this, "Girilen kilometreler değiştirilmeden kullanılacaktır.\n\nBu ilerleme kaydı 'Zorla' olarak işaretlenecektir. Devam edilsin mi?", "Girilen KM ile Devam", MessageBoxButtons.YesNo, MessageBoxIcon.Warning); if (confirm != DialogResult.Yes) return; SelectedAction = KmConflictAction.ContinueEnteredKm; DialogResult = DialogResult.OK; Close(); }; Button btnCancel = new Button() { Left = 450, Top = 255, Width = 190, Height = 45, Text = "İptal" }; btnCancel.Click += delegate { SelectedAction = KmConflictAction.Cancel; DialogResult = DialogResult.Cancel; Close(); }; CancelButton = btnCancel; Controls.Add(title); Controls.Add(label); Controls.Add(btnFix); Controls.Add(btnContinue); Controls.Add(btnCancel); } }

/// <summary>
/// Links one ring of one TBM to an alignment by handle and by name.
/// </summary>
public sealed class TbmRingRouteInfo { public string Tbm { get; set; } public int RingNo { get; set; } public string AlignmentHandle { get; set; } public string AlignmentName { get; set; } }
/// <summary>
/// Holds how many rings and how many progress records one assignment run changed.
/// </summary>
public sealed class TbmRouteAssignmentResult { public int AssignedRingCount { get; set; } public int AssignedProgressCount { get; set; } }

/// <summary>
/// One recorded progress step covers a ring range and a kilometre range on one alignment. Nothing
/// in this class keeps FirstRingNo, LastRingNo and RingCount consistent with each other.
/// </summary>
public sealed class TbmProgressStep
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Tbm { get; set; }
    public int FirstRingNo { get; set; }
    public int LastRingNo { get; set; }
    public double StartKm { get; set; }
    public double EndKm { get; set; }
    public int RingCount { get; set; }
    public DateTime CreatedAt { get; set; }
    public string AlignmentHandle { get; set; }
    public string AlignmentName { get; set; }
    public bool ConflictOverride { get; set; }
}

/// <summary>
/// ToString returns Name so that list controls show the alignment name. A null Name makes ToString
/// return null.
/// </summary>
public class AlignItem{public string Name; public ObjectId Id; public override string ToString(){return Name;}}
}
