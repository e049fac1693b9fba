/*
 * Turns monitoring samples into report output: a wide three-row comparison table, a per-sample
 * detail table, a plain-text statistics summary and a semicolon-separated CSV writer for either
 * table. Each table builder has overloads that fill in the default coordinate precision. The
 * overload taking a region alarm profile first checks that profile against the samples, then
 * passes its snapshot on so alarm columns are added. Samples are grouped into sessions through
 * SessionKey and into targets by series id, and sorting fixes the order of columns and rows.
 * WriteTable writes through a temporary file, so a failed export leaves any previous file in
 * place.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using _valmeTia.MonitoringModulu.Analysis;
using _valmeTia.MonitoringModulu.Domain;
namespace _valmeTia.MonitoringModulu.Reporting {
    /// <summary>Saf rapor ve istatistik üretimi.</summary>
    internal static class MonitoringReportBuilder {
        /// <summary>
        /// Uses the shared default coordinate decimals and no profile, so no region or alarm
        /// columns appear.
        /// </summary>
        internal static DataTable ThreeRows(IList<ReportSample> samples, Components components, TimeZoneInfo zone) { return ThreeRows(samples, components, zone, MonitoringDisplayPrecision.CoordinateDecimals); }
        internal static DataTable ThreeRows(IList<ReportSample> samples, Components components, TimeZoneInfo zone, int coordinateDecimals) { return ThreeRowsCore(samples, components, zone, coordinateDecimals, null); }
        /// <summary>
        /// Validation runs on the caller's profile before Snapshot is taken; the alarm columns are
        /// then filled from what Snapshot returns.
        /// </summary>
        internal static DataTable ThreeRows(IList<ReportSample> samples,Components components,TimeZoneInfo zone,int coordinateDecimals,RegionAlarmProfile profile){ValidateProfile(samples,profile);return ThreeRowsCore(samples,components,zone,coordinateDecimals,profile.Snapshot());}
        private static DataTable ThreeRowsCore(IList<ReportSample> samples,Components components,TimeZoneInfo zone,int coordinateDecimals,RegionAlarmProfile profile){
            // Keeps only the flagged axes, in X, Y, Z order; for example, X|Z gives [X, Z]. With
            // no flag set, axes is empty and no value columns are added.
            var axes=new[]{Components.X,Components.Y,Components.Z}.Where(a=>(components&a)!=0).ToArray();
            // One column per session key, taking time, revision and id from the group's first
            // sample; sorting by time, then revision, then id fixes the left-to-right order.
            var cols = samples.GroupBy(SessionKey,StringComparer.OrdinalIgnoreCase)
                .Select(group=>{var first=group.First();return new ReportColumn{Key=group.Key,Time=first.Time,Revision=first.SessionRevision,SessionId=first.SessionId};})
                .OrderBy(column=>column.Time).ThenBy(column=>column.Revision).ThenBy(column=>column.SessionId??"",StringComparer.OrdinalIgnoreCase).ToArray();
            // Labels are rendered to the second in the requested zone, so two sessions within the
            // same second get the same label.
            foreach(var column in cols) { column.DisplayLabel = TimeZoneInfo.ConvertTime(column.Time,zone).ToString("dd.MM.yyyy HH:mm:ss zzz"); }
            // DataTable rejects duplicate column names, so colliding labels get ordinals 1, 2, 3
            // in column order, while a unique label keeps 0 and gets no suffix.
            foreach(var duplicated in cols.GroupBy(column=>column.DisplayLabel,StringComparer.OrdinalIgnoreCase)) {
                var ordered = duplicated.ToArray();
                for(int index=0; index<ordered.Length; index++) ordered[index].DisplayOrdinal = ordered.Length>1 ? index+1 : 0;
            }
            // Each target is one series id, ordered by its first sample's name, then target
            // version, then series id; every target yields three rows.
            var targets = samples.GroupBy(s=>s.SeriesId).OrderBy(g=>g.First().Name).ThenBy(g=>g.First().TargetVersion).ThenBy(g=>g.Key,StringComparer.OrdinalIgnoreCase).ToArray();
            // Size guard before any table is built; the long cast keeps the product from
            // overflowing. For example, 201 sessions × 3 axes = 603 columns fails the second
            // check.
            if((long)cols.Length*axes.Length*targets.Length*3>500000||cols.Length*axes.Length>600) throw new InvalidOperationException("Üç satırlı tablo çok geniş. Tarih aralığını veya nokta sayısını daraltın; ayrıntılı CSV daha geniş veri için kullanılabilir.");
            // Column order is target, row kind, optional profile columns, then one column per
            // session and axis; the row fill below must follow the same order.
            var result = new DataTable(); result.Columns.Add("Nokta / hedef"); result.Columns.Add("Satır");
            if(profile!=null){result.Columns.Add("Bölge");result.Columns.Add("Alarm profili");result.Columns.Add("X alarm aralığı (mm)");result.Columns.Add("Y alarm aralığı (mm)");result.Columns.Add("Z alarm aralığı (mm)");result.Columns.Add("3D alarm aralığı (mm)");}
            foreach(var c in cols) foreach(var axis in axes) result.Columns.Add(ColumnName(c) + " / "+axis);
            foreach(var target in targets) {
                // ToDictionary throws if one series holds two samples with the same session key.
                var lookup = target.ToDictionary(SessionKey,StringComparer.OrdinalIgnoreCase); var any=target.First();
                for(int row=0;row<3;row++) {
                    // Row 0 holds zero coordinates and row 1 readings, both in metres; row 2 holds
                    // differences in millimetres.
                    var r = result.NewRow(); r[0]=any.Name+" / "+any.StationName+" / Hedef "+any.TargetVersion; r[1]=new[]{"Sıfır (m)","Okuma (m)","Fark (mm)"}[row];
                    int i=2;
                    // The profile cells repeat on every row, so each row carries its own alarm
                    // context.
                    if(profile!=null){r[i++]=profile.RegionId;r[i++]=ProfileName(profile);r[i++]=Range(profile.XMin,profile.XMax);r[i++]=Range(profile.YMin,profile.YMax);r[i++]=Range(profile.ZMin,profile.ZMax);r[i++]=Range(profile.D3Min,profile.D3Max);}
                    foreach(var c in cols) foreach(var axis in axes) {
                        // A session with no sample for this target gives null, shown as a dash;
                        // differences use three decimals, coordinates use the caller's precision.
                        Coordinates value = lookup.TryGetValue(c.Key,out var sample) ? (row==0?sample.Zero:row==1?sample.Reading:sample.Difference) : null;
                        r[i++] = value==null ? "—" : row==2 ? Component(value,axis).ToString("0.000",CultureInfo.CurrentCulture) : MonitoringDisplayPrecision.FormatCoordinate(Component(value,axis),coordinateDecimals);
                    }
                    result.Rows.Add(r);
                }
            }
            return result;
        }
        // Each exported session owns its three-row block; labels may repeat in a time range.
        private static string SessionKey(ReportSample sample) {
            // Sessions with an id are keyed by it; otherwise UTC ticks plus revision form the key,
            // as in "Time:<ticks>:Revision:2". The prefixes keep an id from matching a time key.
            return string.IsNullOrWhiteSpace(sample.SessionId)
                ? "Time:" + sample.Time.UtcDateTime.Ticks.ToString(CultureInfo.InvariantCulture) + ":Revision:" + sample.SessionRevision.ToString(CultureInfo.InvariantCulture)
                : "Session:" + sample.SessionId;
        }
        /// <summary>
        /// Appends " #n" only to labels shared by several columns.
        /// </summary>
        private static string ColumnName(ReportColumn column) {
            return column.DisplayLabel + (column.DisplayOrdinal>0?" #"+column.DisplayOrdinal.ToString(CultureInfo.InvariantCulture):string.Empty);
        }
        /// <summary>
        /// Any axis other than X or Y, including combined flags, yields Z.
        /// </summary>
        internal static double Component(Coordinates value, Components axis) { return axis==Components.X?value.X:axis==Components.Y?value.Y:value.Z; }
        /// <summary>
        /// Without an explicit profile, a default is built for the first non-blank region in the
        /// samples, so validation rejects samples that carry a second region.
        /// </summary>
        internal static string BuildStatistics(IReadOnlyList<ReportSample> samples,Components components) { return BuildStatistics(samples,components,CompatibilityProfile(samples)); }
        internal static string BuildStatistics(IReadOnlyList<ReportSample> samples,Components components,RegionAlarmProfile profile) {
            if(samples == null) throw new ArgumentNullException("samples");
            ValidateProfile(samples,profile);
            var axes = new[]{Components.X,Components.Y,Components.Z}.Where(a=>(components&a)!=0).ToArray();
            // Only post-baseline samples that have a difference enter the evaluated count and the
            // per-series statistics.
            var post = samples.Where(sample=>sample!=null&&sample.Difference!=null&&sample.BaselineRelation==BaselineRelation.PostBaseline).ToArray();
            // Alarm assessment runs on every non-null sample, and the not-evaluated count looks at
            // the X state.
            var assessments=samples.Where(sample=>sample!=null).Select(sample=>MonitoringAlarmEvaluator.Assess(sample,profile)).ToArray();
            int alarmCount=assessments.Count(item=>item.IsAnyAlarm),notEvaluatedCount=assessments.Count(item=>item.XState==AlarmState.NotEvaluated);
            var lines=new List<string>{"Bölge: "+profile.RegionId,"Alarm profili: "+ProfileDescription(profile),"Değerlendirilen monitoring="+post.Length+" | Alarm="+alarmCount+" | Normal="+(post.Length-alarmCount)+" | Değerlendirilemedi="+notEvaluatedCount};
            // Grouping by series, baseline and target version means a new baseline starts a
            // separate statistics block; keys are sorted case-insensitively.
            foreach(var g in post.GroupBy(sample=> (sample.SeriesId??string.Empty)+"/"+(sample.BaselineId??string.Empty)+"/H"+sample.TargetVersion,StringComparer.OrdinalIgnoreCase).OrderBy(item=>item.Key,StringComparer.OrdinalIgnoreCase)) {
                // The earliest sample supplies the label and baseline id for the whole group.
                var first=g.OrderBy(sample=>sample.Time).ThenBy(sample=>sample.SessionRevision).ThenBy(sample=>sample.SessionId??string.Empty,StringComparer.OrdinalIgnoreCase).First();
                foreach(var axis in axes) {
                    var stat=MonitoringMath.Statistics(g.Select(sample=>Component(sample.Difference,axis)));
                    string label=first.Name+" / "+first.StationName+" / H"+first.TargetVersion+" Δ"+axis;
                    // With one value the sample standard deviation is undefined, so only the value
                    // is printed; with two or more, SampleDeviation is read as present.
                    if(stat.Count==1) {
                        lines.Add(label+" | n=1 · yalnız bir geçerli dönem · standart sapma hesaplanamaz | değer="+stat.Mean.ToString("0.000")+" mm | sıfır="+first.BaselineId);
                    } else {
                        lines.Add(label+" | n="+stat.Count+" | min="+stat.Minimum.ToString("0.000")+" max="+stat.Maximum.ToString("0.000")+" ort="+stat.Mean.ToString("0.000")+" s="+stat.SampleDeviation.Value.ToString("0.000")+" mm | sıfır="+first.BaselineId);
                    }
                }
            }
            // An empty evaluated set adds an explicit note rather than leaving only zero counts.
            if(post.Length==0) { lines.Add("Sıfırı bulunan geçerli monitoring sonucu yok. Güvenlik değerlendirmesi yapılmadı."); }
            return string.Join(Environment.NewLine,lines);
        }
        internal static void WriteTable(DataTable table,string path) {
            // The temp file sits beside the target, so the move stays on the same volume.
            // An existing destination is replaced; otherwise the temp file is moved into place.
            var temp = path+".tmp-"+Guid.NewGuid().ToString("N"); // Failed export must not replace a valid CSV report.
            try {
                // The byte order mark lets spreadsheet programs detect UTF-8.
                using(var writer=new StreamWriter(temp,false,new UTF8Encoding(true))) {
                    // Excel's TR CSV profile uses semicolon; quoted cells preserve newlines.
                    writer.WriteLine(string.Join(";",table.Columns.Cast<DataColumn>().Select(c=>Cell(c.ColumnName))));
                    foreach(DataRow row in table.Rows) writer.WriteLine(string.Join(";",row.ItemArray.Select(v=>Cell(Convert.ToString(v)))));
                }
                // File.Replace requires an existing destination, hence the split. After either
                // call succeeds the temp path no longer exists, so the finally block only deletes
                // leftovers from a failure.
                if(File.Exists(path)) File.Replace(temp,path,null); else File.Move(temp,path);
            }
            finally { if(File.Exists(temp)) File.Delete(temp); }
        }
        internal static DataTable Details(IList<ReportSample> samples,Components components) { return Details(samples,components,MonitoringDisplayPrecision.CoordinateDecimals); }
        internal static DataTable Details(IList<ReportSample> samples, Components components, int coordinateDecimals) { return DetailsCore(samples, components, coordinateDecimals, null); }
        internal static DataTable Details(IList<ReportSample> samples,Components components,int coordinateDecimals,RegionAlarmProfile profile){ValidateProfile(samples,profile);return DetailsCore(samples,components,coordinateDecimals,profile.Snapshot());}
        private static DataTable DetailsCore(IList<ReportSample> samples,Components components,int coordinateDecimals,RegionAlarmProfile profile){
            // The coordinate format follows the requested decimals; differences stay at three
            // decimals.
            string format = MonitoringDisplayPrecision.CoordinateFormatFor(coordinateDecimals);
            var table = new DataTable();
            // Six fixed columns come first, then three per selected axis, then seven alarm columns
            // when a profile is given; the row fill uses the same order.
            foreach(string name in new[]{"Nokta","Hedef sürümü","Seri","Tarih UTC","Sıfır kimliği","Durum"}) table.Columns.Add(name);
            var axes = new[]{Components.X,Components.Y,Components.Z}.Where(a=>(components&a)!=0).ToArray();
            foreach(var axis in axes) { table.Columns.Add(axis+"0 (m)"); table.Columns.Add(axis+"n (m)"); table.Columns.Add("Δ"+axis+" (mm)"); }
            if(profile!=null){foreach(string name in new[]{"Bölge","Alarm profili","X durumu","Y durumu","Z durumu","3D (mm)","3D durumu"}) { table.Columns.Add(name); }}
            foreach(var s in samples) {
                // Time is written in UTC round-trip form, regardless of any display zone.
                var r=table.NewRow(); r[0]=s.Name+" / "+s.StationName;r[1]=s.TargetVersion;r[2]=s.SeriesId;r[3]=s.Time.ToUniversalTime().ToString("O");
                // A missing reading is reported before a missing zero; only when both are present
                // is the row marked as calculated.
                r[4]=s.BaselineId??"";r[5]=s.Reading==null?"Bu oturumda target ölçülmedi":s.Zero==null?"Sıfır bekleniyor":"Hesaplandı";int index=6;
                foreach(var axis in axes) { r[index++]=s.Zero==null?"":Component(s.Zero,axis).ToString(format,CultureInfo.CurrentCulture); r[index++]=s.Reading==null?"":Component(s.Reading,axis).ToString(format,CultureInfo.CurrentCulture); r[index++]=s.Difference==null?"":Component(s.Difference,axis).ToString("0.000",CultureInfo.CurrentCulture); }
                // The 3D cell is left blank when the assessment has no 3D value.
                if(profile!=null){var assessment=MonitoringAlarmEvaluator.Assess(s,profile);r[index++]=profile.RegionId;r[index++]=ProfileDescription(profile);r[index++]=AlarmStateText(assessment.XState);r[index++]=AlarmStateText(assessment.YState);r[index++]=AlarmStateText(assessment.ZState);r[index++]=assessment.D3Value.HasValue?assessment.D3Value.Value.ToString("0.000",CultureInfo.CurrentCulture):string.Empty;r[index++]=AlarmStateText(assessment.D3State);}
                table.Rows.Add(r);
            }
            return table;
        }
        private static RegionAlarmProfile CompatibilityProfile(IEnumerable<ReportSample> samples) {
            // Takes the first non-blank region id among non-null samples; null input falls back to
            // the compatibility region.
            string regionId = samples == null ? null : samples
                .Where(sample => sample != null).Select(sample => sample.RegionId).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
            return RegionAlarmProfile.CreateDefault(string.IsNullOrWhiteSpace(regionId) ? "compatibility" : regionId);
        }
        /// <summary>
        /// Samples without a region id pass. Any sample whose region differs from the profile's,
        /// ignoring case, rejects the whole report.
        /// </summary>
        private static void ValidateProfile(IEnumerable<ReportSample> samples, RegionAlarmProfile profile) {
            if(samples == null) throw new ArgumentNullException("samples");
            if(profile == null) throw new ArgumentNullException("profile");
            profile.Validate();
            if(samples.Any(sample=>sample!=null&&!string.IsNullOrWhiteSpace(sample.RegionId)&&!string.Equals(sample.RegionId,profile.RegionId,StringComparison.OrdinalIgnoreCase))) {
                throw new ArgumentException("Rapor örnekleri tek alarm profili bölgesine ait olmalı.");
            }
        }
        /// <summary>
        /// A profile that is not persisted is labelled as a default that has not yet been approved.
        /// </summary>
        private static string ProfileName(RegionAlarmProfile profile) { return profile.IsPersisted ? "Bölge profili" : "Varsayılan — henüz onaylanmadı"; }
        private static string ProfileDescription(RegionAlarmProfile profile) { return ProfileName(profile)+" | X "+Range(profile.XMin,profile.XMax)+" | Y "+Range(profile.YMin,profile.YMax)+" | Z "+Range(profile.ZMin,profile.ZMax)+" | 3D "+Range(profile.D3Min,profile.D3Max); }
        /// <summary>
        /// Both bounds use three decimals in the current culture; for example, -5 and 5 print as
        /// [-5.000, 5.000] where the decimal separator is a dot.
        /// </summary>
        private static string Range(double minimum,double maximum) { return "["+minimum.ToString("0.000",CultureInfo.CurrentCulture)+", "+maximum.ToString("0.000",CultureInfo.CurrentCulture)+"]"; }
        private static string AlarmStateText(AlarmState state) { return state==AlarmState.Alarm?"Alarm":state==AlarmState.Normal?"Normal":"Değerlendirilemedi"; }
        /// <summary>
        /// A leading "=", "+", "-" or "@" gets an apostrophe unless the text parses as a number in
        /// the current or invariant culture, so "-1.250" stays numeric while "=SUM(A1)" becomes
        /// text. Every cell is quoted, with inner quotes doubled.
        /// </summary>
        private static string Cell(string text) {
            double numeric;
            if(!string.IsNullOrEmpty(text)&&"=+-@".IndexOf(text[0])>=0&&!double.TryParse(text,NumberStyles.Float,CultureInfo.CurrentCulture,out numeric)&&!double.TryParse(text,NumberStyles.Float,CultureInfo.InvariantCulture,out numeric)) text="'"+text; // Formula injection guard
            return "\""+text.Replace("\"","\"\"")+"\"";
        }
        /// <summary>
        /// One session column: its grouping key, its sort fields, and the label and ordinal
        /// assigned after sorting.
        /// </summary>
        private sealed class ReportColumn {
            internal string Key { get; set; }
            internal DateTimeOffset Time { get; set; }
            internal int Revision { get; set; }
            internal string SessionId { get; set; }
            internal string DisplayLabel { get; set; }
            internal int DisplayOrdinal { get; set; }
        }
    }
}
