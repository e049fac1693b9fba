/*
 * Holds the appearance options for the target monitoring chart, builds five numbered presets, and
 * keeps the options in a key=value text file. Load and Save use a fixed file in the user's local
 * application data folder, while Import and Export take any path. Load and Import share LoadFile,
 * which starts from the defaults and overwrites only the keys whose values parse. Export writes a
 * marker line before the options, and Import rejects files without that line, so whatever Export
 * writes can be imported again.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
namespace _valmeTia.MonitoringModulu.UI
{
    internal sealed class TargetChartVisualSettings
    {
        internal TargetGraphStyle Style=TargetGraphStyle.LineWithPoints;
        internal TargetZeroMode ZeroMode=TargetZeroMode.PerTarget;
        internal Color ZeroColor=Color.FromArgb(120,132,147);
        internal DashStyle ZeroDash=DashStyle.Dash;
        internal float ZeroWidth=1.5f;
        internal float LineWidth=2.1f;
        /// <summary>
        /// Palette index in the range 0 to 4, the range LoadFile clamps to and the presets use.
        /// </summary>
        internal int PaletteStyle=3;
        internal bool Grid=true;
        internal bool Legend=true;
        internal bool PointMarkers=true;
        internal bool ShowAlarms=true;
        /// <summary>
        /// Every field is a value type (enums, Color, float, int, bool), so the member-wise copy
        /// shares no state with the original.
        /// </summary>
        internal TargetChartVisualSettings Copy()=>(TargetChartVisualSettings)MemberwiseClone();
        private static string FilePath{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"valmeTia","MonitoringChartView.cfg");}}
        /// <summary>
        /// Each preset starts from the field defaults and changes only some of them, so preset 0
        /// keeps LineWithPoints and PerTarget. Any index outside 0 to 4 throws.
        /// </summary>
        internal static TargetChartVisualSettings Preset(int index)
        {
            var s=new TargetChartVisualSettings();
            switch(index)
            {
                case 0: s.PaletteStyle=0;s.LineWidth=1.9f;break;
                case 1: s.PaletteStyle=1;s.Style=TargetGraphStyle.Line;s.LineWidth=1.7f;s.Grid=false;s.ZeroMode=TargetZeroMode.Common;s.Legend=true;break;
                case 2: s.PaletteStyle=2;s.Style=TargetGraphStyle.LineWithPoints;s.LineWidth=2.2f;s.Grid=true;s.ZeroMode=TargetZeroMode.PerTarget;break;
                case 3: s.PaletteStyle=3;s.Style=TargetGraphStyle.LineWithPoints;s.LineWidth=2.7f;s.Grid=true;s.ZeroMode=TargetZeroMode.BaselineDates;break;
                case 4: s.PaletteStyle=4;s.Style=TargetGraphStyle.LineWithPoints;s.LineWidth=3.2f;s.Grid=true;s.ZeroColor=Color.FromArgb(45,45,45);s.ZeroWidth=2.0f;s.ZeroDash=DashStyle.DashDot;break;
                default: throw new ArgumentOutOfRangeException("index");
            }
            return s;
        }
        internal static TargetChartVisualSettings Load()
        {
            return LoadFile(FilePath,false);
        }
        internal static TargetChartVisualSettings Import(string path)
        {
            return LoadFile(path,true);
        }
        /// <summary>
        /// In non-strict mode, a missing file gives the defaults, and IO, access and argument
        /// errors are swallowed, returning whatever was parsed before the error. In strict mode,
        /// every error reaches the caller.
        /// </summary>
        private static TargetChartVisualSettings LoadFile(string path,bool strict)
        {
            var s=new TargetChartVisualSettings();
            try
            {
                if(!File.Exists(path))
                {
                    if(strict)throw new FileNotFoundException("Grafik ayar dosyası bulunamadı.",path);
                    return s;
                }
                var lines=File.ReadAllLines(path);
                // Only Import requires the marker line, so Load also accepts a file without it.
                if(strict&&!lines.Any(s2=>s2.Trim()=="1E1MonitoringGraphicSettings=1"))throw new InvalidDataException("Bu dosya bir 1E1 Monitoring grafik ayarı değil.");
                foreach(var line in lines)
                {
                    // The split is at the first '=', so the value may itself contain '='. Lines
                    // with no '=' are skipped, and a repeated key overrides the earlier one.
                    var sep=line.IndexOf('=');
                    if(sep<0)continue;
                    var key=line.Substring(0,sep).Trim();
                    var value=line.Substring(sep+1).Trim();
                    // Enum.IsDefined with a string matches member names only and is
                    // case-sensitive, so a numeric value such as "1" or a wrongly cased name
                    // leaves the default in place.
                    if(key=="Style"&&Enum.IsDefined(typeof(TargetGraphStyle),value))s.Style=(TargetGraphStyle)Enum.Parse(typeof(TargetGraphStyle),value);
                    else if(key=="ZeroMode"&&Enum.IsDefined(typeof(TargetZeroMode),value))s.ZeroMode=(TargetZeroMode)Enum.Parse(typeof(TargetZeroMode),value);
                    else if(key=="ZeroColor"){int argb;if(int.TryParse(value,System.Globalization.NumberStyles.Integer,CultureInfo.InvariantCulture,out argb))s.ZeroColor=Color.FromArgb(argb);}
                    else if(key=="ZeroDash"&&Enum.IsDefined(typeof(DashStyle),value))s.ZeroDash=(DashStyle)Enum.Parse(typeof(DashStyle),value);
                    else if(key=="ZeroWidth"){float n;if(float.TryParse(value,System.Globalization.NumberStyles.Float,CultureInfo.InvariantCulture,out n))s.ZeroWidth=Math.Max(.5f,Math.Min(5,n));}
                    else if(key=="LineWidth"){float n;if(float.TryParse(value,System.Globalization.NumberStyles.Float,CultureInfo.InvariantCulture,out n))s.LineWidth=Math.Max(.5f,Math.Min(5,n));}
                    else if(key=="PaletteStyle"){int n;if(int.TryParse(value,System.Globalization.NumberStyles.Integer,CultureInfo.InvariantCulture,out n))s.PaletteStyle=Math.Max(0,Math.Min(4,n));}
                    else if(key=="Grid"){bool b;if(bool.TryParse(value,out b))s.Grid=b;}
                    else if(key=="Legend"){bool b;if(bool.TryParse(value,out b))s.Legend=b;}
                    else if(key=="PointMarkers"){bool b;if(bool.TryParse(value,out b))s.PointMarkers=b;}
                    else if(key=="ShowAlarms"){bool b;if(bool.TryParse(value,out b))s.ShowAlarms=b;}
                }
            }
            catch (IOException) when (!strict) { }
            catch (UnauthorizedAccessException) when (!strict) { }
            catch (ArgumentException) when (!strict) { }
            // Reached after a swallowed error too, in which case keys before the failure are
            // already applied.
            return s;
        }
        internal void Save()
        {
            Export(FilePath);
        }
        /// <summary>
        /// Enum and bool fields are written with ToString, which gives the names that LoadFile's
        /// IsDefined and bool.TryParse checks accept. Numbers use the invariant culture, so a width
        /// of 2.1 is written as "2.1" on every system. The colour is written as a signed ARGB
        /// integer, so the default opaque grey becomes -8878957, which NumberStyles.Integer reads
        /// back.
        /// </summary>
        internal void Export(string path)
        {
            // Creates the parent folder so that the first Save works before the application data
            // subfolder exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var lines=new[]{"1E1MonitoringGraphicSettings=1","Style="+Style,"ZeroMode="+ZeroMode,"ZeroColor="+ZeroColor.ToArgb().ToString(CultureInfo.InvariantCulture),"ZeroDash="+ZeroDash,"ZeroWidth="+ZeroWidth.ToString(CultureInfo.InvariantCulture),"LineWidth="+LineWidth.ToString(CultureInfo.InvariantCulture),"PaletteStyle="+PaletteStyle.ToString(CultureInfo.InvariantCulture),"Grid="+Grid,"Legend="+Legend,"PointMarkers="+PointMarkers,"ShowAlarms="+ShowAlarms};
            // Replaces the whole file, so keys from older content are lost.
            File.WriteAllLines(path,lines);
        }
    }
}
