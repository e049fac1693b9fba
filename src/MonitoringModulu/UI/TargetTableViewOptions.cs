/*
 * Holds display settings for a target table and turns its decimal counts into .NET numeric format
 * strings and its alignment into a left, right or center keyword.
 */
using System; using System.Collections.Generic;

namespace _valmeTia.MonitoringModulu.UI {
 internal sealed class TargetTableViewOptions {
  internal bool TargetsAsColumns;
  internal TargetTableAlignment Alignment = TargetTableAlignment.Center;
  internal int CoordinateDecimals = 4;
  internal int MillimetreDecimals = 1;
  internal int MetreDecimals = 4;
  internal bool ShowStation = true;
  internal bool ShowTitle;
  internal int ColumnWidth = 112;
  internal string Title = "DEFORMASYON İZLEME - SIFIR VE ÖLÇÜM TABLOSU";
  /// <summary>
  /// A shallow copy is enough because every field is a value type or a string.
  /// </summary>
  internal TargetTableViewOptions Copy(){ return (TargetTableViewOptions)MemberwiseClone(); }
  /// <summary>
  /// For example, 4 decimals gives "0.0000" and 0 gives "0".
  /// </summary>
  internal string CoordinateFormat { get { return "0" + (CoordinateDecimals == 0 ? "" : "." + new string('0', CoordinateDecimals)); } }
  /// <summary>
  /// With 1 decimal this gives "+0.0;-0.0;0.0", so positive values carry an explicit plus sign. Any
  /// unit other than Metre uses the millimetre count.
  /// </summary>
  internal string DifferenceFormat(TargetDifferenceUnit unit) { int d = unit == TargetDifferenceUnit.Metre ? MetreDecimals : MillimetreDecimals; string n="0" + (d == 0 ? "" : "." + new string('0', d)); return "+" + n + ";-" + n + ";" + n; }
  internal string ExcelAlignment { get { return Alignment == TargetTableAlignment.Left ? "left" : Alignment == TargetTableAlignment.Right ? "right" : "center"; } }
 }
}
