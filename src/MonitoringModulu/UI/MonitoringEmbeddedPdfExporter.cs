/*
 * Renders a monitoring report as full-page raster images and wraps them in a minimal PDF written
 * by hand. Export filters and sorts the post-baseline samples, then gives WritePdf a callback that
 * builds page 0 as a cover with the chart and each later page as a table of up to 21 rows. Each
 * bitmap is JPEG-encoded by Encode and embedded as a DCT image stretched over the page's MediaBox.
 * WritePdf gives each page three object numbers and records every object's byte offset so the
 * cross-reference table can be written at the end.
 */
using System; using System.Collections.Generic; using System.Drawing; using System.Drawing.Imaging; using System.Globalization; using System.IO; using System.Linq; using System.Text; using _valmeTia.MonitoringModulu.Domain;
namespace _valmeTia.MonitoringModulu.UI {
 internal static class MonitoringEmbeddedPdfExporter {
  /// <summary>
  /// Pixel size of each rendered page against its PDF size in points: 1684 px across 841.89 pt
  /// (11.69 in) is about 144 dpi, and both pairs keep the same landscape ratio.
  /// </summary>
  private const int PageWidth = 1684, PageHeight = 1190; private const float PdfWidth = 841.89f, PdfHeight = 595.28f;
  internal static void Export(string path, IReadOnlyList<ReportSample> samples, string projectName, TimeZoneInfo zone, System.Drawing.Bitmap chart, string logoPath, IReadOnlyDictionary<string, RegionAlarmProfile> alarms) {
   if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("PDF dosya yolu gerekli."); if (chart == null) throw new ArgumentNullException("chart"); if (samples == null) throw new ArgumentNullException("samples");
   // The page count is the cover plus the row count divided by 21, rounded up: 0 rows gives 1
   // page, 21 rows gives 2, and 22 rows gives 3. Data pages are labelled index+1, so the first
   // table reads "Sayfa 2". The logo stays alive until WritePdf returns, because the callback
   // draws with it.
   using (Image logo = LoadLogo(logoPath)) { var rows = samples.Where(s=>s!=null && s.Difference!=null && s.BaselineRelation==BaselineRelation.PostBaseline).OrderBy(s=>s.Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(s=>s.Time).ToList(); int pages=1+(rows.Count+20)/21; WritePdf(path, pages, index => index==0 ? Encode(CreateCover(chart, logo, projectName, samples, zone)) : Encode(CreateDataPage(rows.Skip((index-1)*21).Take(21).ToList(), index+1, projectName, zone, logo, alarms))); }
  }
  /// <summary>
  /// The loaded image is copied into a new Bitmap and the original is disposed, so the logo file is
  /// not held open while the report is written.
  /// </summary>
  private static Image LoadLogo(string path) { if(string.IsNullOrWhiteSpace(path)) return null; if(!File.Exists(path)) throw new FileNotFoundException("Rapor logosu bulunamadı", path); using(Image image=Image.FromFile(path)) return new Bitmap(image); }
  private static void DrawHeader(Graphics g, Image logo, string projectName, string subtitle) {
   using(Brush b=new SolidBrush(Color.FromArgb(238,246,252))) g.FillRectangle(b,0,0,PageWidth,160);
   // Scales the logo to fit a 240×110 box while keeping its aspect ratio. For example, a 480×110
   // logo gives min(0.5, 1) = 0.5 and is drawn at 240×55.
   if(logo!=null){float scale=Math.Min(240f/logo.Width,110f/logo.Height); float width=logo.Width*scale,height=logo.Height*scale; g.DrawImage(logo,new RectangleF(65,22,width,height));}
   // The title moves right to x=340 only when a logo takes the left of the band. The subtitle
   // always starts at x=72, below the 160 px band.
   float titleX=logo==null?72:340; using(Font title=new Font("Segoe UI",29,FontStyle.Bold)) using(Font small=new Font("Segoe UI",15)) using(Brush ink=new SolidBrush(Ink)) { g.DrawString("PELNEVIO MONITORING", title, ink, titleX, 25); g.DrawString(projectName ?? "Monitoring", small, ink, titleX+2, 84); g.DrawString(subtitle, small, ink, 72, 167); }
   using(Pen p=new Pen(Accent,4)) g.DrawLine(p,72,218,1612,218);
  }
  /// <summary>
  /// The chart is stretched to the fixed 1540×750 frame without keeping its aspect ratio. The valid
  /// count uses the same filter as Export's table rows. The report date uses the local clock, not
  /// the zone argument.
  /// </summary>
  private static Bitmap CreateCover(Bitmap chart, Image logo, string projectName, IReadOnlyList<ReportSample> samples, TimeZoneInfo zone) { var page=new Bitmap(PageWidth,PageHeight,PixelFormat.Format24bppRgb); using(var g=Graphics.FromImage(page)) { SetupGraphics(g); int valid=samples.Count(s=>s!=null && s.Difference!=null && s.BaselineRelation==BaselineRelation.PostBaseline); DrawHeader(g,logo,projectName,"Hedef bazlı deformasyon analiz raporu"); RectangleF area=new RectangleF(72,250,1540,750); g.DrawImage(chart,area); using(Pen p=new Pen(Color.FromArgb(197,210,224),2)) g.DrawRectangle(p,area.X,area.Y,area.Width,area.Height); using(Font f=new Font("Segoe UI",15)) using(Brush b=new SolidBrush(Ink)) { g.DrawString("Hedef/seri: "+samples.Select(s=>s.SeriesId).Distinct().Count()+"   Geçerli gözlem: "+valid, f, b, 78,1030); g.DrawString("Koordinatlar m, deformasyonlar mm. Δ = Okuma − Sıfır.", f,b,78,1065); g.DrawString("Rapor tarihi: "+DateTime.Now.ToString("dd.MM.yyyy HH:mm", CultureInfo.CurrentCulture), f,b,78,1100); } }
   return page; }
  private static Bitmap CreateDataPage(IReadOnlyList<ReportSample> rows, int pageNo, string projectName, TimeZoneInfo zone, Image logo, IReadOnlyDictionary<string, RegionAlarmProfile> alarms) { var page=new Bitmap(PageWidth,PageHeight,PixelFormat.Format24bppRgb); using(var g=Graphics.FromImage(page)) { SetupGraphics(g); DrawHeader(g,logo,projectName,"Koordinat farkları ve alarm değerlendirmesi — Sayfa "+pageNo);
   // The column widths add up to 1540, so the table spans x=72 to 1612, the same span as the
   // header rule and the chart frame.
   string[] headers={"Hedef","İstasyon","Tarih / saat","ΔX (mm)","ΔY (mm)","ΔZ (mm)","3B (mm)","Kalite","Alarm"}; int[] widths={255,150,280,150,150,150,145,135,125}; float left=72,top=265,x=left;
   using(Font header=new Font("Segoe UI",12,FontStyle.Bold)) using(Font cell=new Font("Segoe UI",11.5f)) using(Brush ink=new SolidBrush(Ink)) using(Brush bad=new SolidBrush(Color.Firebrick)) using(Brush fill=new SolidBrush(Color.FromArgb(230,240,250))) using(Pen pen=new Pen(Color.FromArgb(195,209,222),1)) {
    for(int i=0;i<headers.Length;i++){ g.FillRectangle(fill,x,top,widths[i],46); g.DrawRectangle(pen,x,top,widths[i],46); g.DrawString(headers[i],header,ink,new RectangleF(x+5,top+9,widths[i]-10,32)); x+=widths[i]; }
    // A row can read ALARM only when its region, with a null RegionId treated as an empty key,
    // maps to a non-null persisted profile. Without such a profile the alarm column shows a dash
    // instead of Normal.
    for (int r=0;r<rows.Count;r++){ var row = rows[r]; RegionAlarmProfile profile = null; bool hasProfile = alarms != null && alarms.TryGetValue(row.RegionId ?? string.Empty, out profile) && profile != null && profile.IsPersisted; bool alarm = hasProfile && MonitoringAlarmEvaluator.Assess(row, profile).IsAnyAlarm;
      // Signed one-decimal format, for example 2.34 → "+2.3". A value that rounds to zero falls to
      // the third section and shows "0.0" with no sign.
      string[] values={row.Name,row.StationName,TimeZoneInfo.ConvertTime(row.Time,zone).ToString("dd.MM.yyyy HH:mm",CultureInfo.CurrentCulture),row.Difference.X.ToString("+0.0;-0.0;0.0",CultureInfo.CurrentCulture),row.Difference.Y.ToString("+0.0;-0.0;0.0",CultureInfo.CurrentCulture),row.Difference.Z.ToString("+0.0;-0.0;0.0",CultureInfo.CurrentCulture),row.Difference.Length3D.ToString("0.0",CultureInfo.CurrentCulture),row.QualityCode??"",alarm?"ALARM":hasProfile?"Normal":"—"};
      // Rows are 36 px high under a 46 px header. A full page of 21 rows ends at 265+46+21·36 =
      // 1067, above the footer note at 1110.
      float y=top+46+r*36;x=left; for(int i=0;i<values.Length;i++){ if(r%2==1) using(Brush stripe=new SolidBrush(Color.FromArgb(247,250,253))) g.FillRectangle(stripe,x,y,widths[i],36); g.DrawRectangle(pen,x,y,widths[i],36); g.DrawString(values[i]??"",cell,i==8 && alarm?bad:ink,new RectangleF(x+5,y+7,widths[i]-10,26)); x+=widths[i]; }
     }
    g.DrawString("Değerler mm. Alarm sınırları proje bölge profilinden değerlendirilir.",cell,ink,left,1110);
   }
  } return page; }
  private static void SetupGraphics(Graphics g){ g.Clear(Color.White); g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias; g.InterpolationMode=System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic; g.TextRenderingHint=System.Drawing.Text.TextRenderingHint.ClearTypeGridFit; }
  /// <summary>
  /// Disposes the bitmap it is given, so each page is freed as soon as it is encoded and must not
  /// be used afterwards. JPEG quality is fixed at 87.
  /// </summary>
  private static byte[] Encode(Bitmap page){ using(page) using(MemoryStream ms=new MemoryStream()){ var codec=ImageCodecInfo.GetImageEncoders().First(c=>c.MimeType=="image/jpeg"); using(var parameters=new EncoderParameters(1)){ parameters.Param[0]=new EncoderParameter(System.Drawing.Imaging.Encoder.Quality,87L); page.Save(ms, codec, parameters); } return ms.ToArray(); } }
  /// <summary>
  /// Object 1 is the catalog and object 2 the page tree. Page p uses 3+3p for the image, 4+3p for
  /// the content and 5+3p for the page itself, so Kids lists 5, 8, 11 and so on.
  /// </summary>
  private static void WritePdf(string path,int pageCount,Func<int,byte[]> createPage){ using(var stream=new FileStream(path,FileMode.Create,FileAccess.Write)){ var positions=new Dictionary<int,long>(); WriteText(stream,"%PDF-1.4\n%PELNEVIO Monitoring\n"); WriteObject(stream,positions,1,"<< /Type /Catalog /Pages 2 0 R >>"); string kids=string.Join(" ",Enumerable.Range(0,pageCount).Select(i=>(5+i*3).ToString(CultureInfo.InvariantCulture)+" 0 R")); WriteObject(stream,positions,2,"<< /Type /Pages /Kids [ "+kids+" ] /Count "+pageCount.ToString(CultureInfo.InvariantCulture)+" >>");
   // createPage runs just before its objects are written, so only one page image is built at a
   // time. The cm operator scales the image's unit square to the full page size.
   for(int p=0;p<pageCount;p++){ int image=3+p*3,content=image+1,page=image+2; byte[] payload=createPage(p); WriteStream(stream,positions,image,"<< /Type /XObject /Subtype /Image /Width "+PageWidth+" /Height "+PageHeight+" /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length "+payload.Length+" >>",payload); byte[] ops=Encoding.ASCII.GetBytes("q "+PdfWidth.ToString("0.00",CultureInfo.InvariantCulture)+" 0 0 "+PdfHeight.ToString("0.00",CultureInfo.InvariantCulture)+" 0 0 cm /Im0 Do Q\n"); WriteStream(stream,positions,content,"<< /Length "+ops.Length+" >>",ops); WriteObject(stream,positions,page,"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 "+PdfWidth.ToString("0.00",CultureInfo.InvariantCulture)+" "+PdfHeight.ToString("0.00",CultureInfo.InvariantCulture)+"] /Resources << /XObject << /Im0 "+image+" 0 R >> >> /Contents "+content+" 0 R >>"); }
   // The xref starts at object 0, the fixed free entry, so it holds count+1 lines. Every object
   // from 1 to count must have a recorded offset, written as ten digits.
   long xref=stream.Position; int count=2+pageCount*3; WriteText(stream,"xref\n0 "+(count+1)+"\n0000000000 65535 f \n"); for(int i=1;i<=count;i++) WriteText(stream,positions[i].ToString("D10",CultureInfo.InvariantCulture)+" 00000 n \n"); WriteText(stream,"trailer\n<< /Size "+(count+1)+" /Root 1 0 R >>\nstartxref\n"+xref.ToString(CultureInfo.InvariantCulture)+"\n%%EOF\n"); }
  }
  /// <summary>
  /// The offset is recorded before the "obj" header is written, because that is where the xref
  /// entry must point. A repeated id makes Add throw.
  /// </summary>
  private static void WriteObject(Stream s,IDictionary<int,long> positions,int id,string body){ positions.Add(id,s.Position); WriteText(s,id.ToString(CultureInfo.InvariantCulture)+" 0 obj\n"+body+"\nendobj\n"); }
  /// <summary>
  /// The /Length given in the dictionary must equal content.Length, since the raw bytes are written
  /// between the stream markers unchanged.
  /// </summary>
  private static void WriteStream(Stream s,IDictionary<int,long> positions,int id,string dictionary,byte[] content){ positions.Add(id,s.Position); WriteText(s,id.ToString(CultureInfo.InvariantCulture)+" 0 obj\n"+dictionary+"\nstream\n"); s.Write(content,0,content.Length); WriteText(s,"\nendstream\nendobj\n"); }
  /// <summary>
  /// ASCII encoding suits the PDF syntax here, which holds only ASCII characters.
  /// </summary>
  private static void WriteText(Stream stream,string text){ var bytes=Encoding.ASCII.GetBytes(text); stream.Write(bytes,0,bytes.Length); }
  private static readonly Color Ink=Color.FromArgb(33,54,77), Accent=Color.FromArgb(24,107,172);
 }
}
