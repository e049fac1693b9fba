/*
 * Fits a circle of known radius to ring survey points in a station section and flags points whose
 * radial error matches the configured jalon length, giving a signed vertical correction where only
 * one direction fits. It also writes results into the drawing inside the caller's open
 * transaction: layers, COGO points, range-compressed point groups, 3D polyline breaklines, sample
 * lines and marker circles. DetectJalonCandidate reads the section's stored fit centre (FitOffset,
 * FitZ), while CircleFit returns its centre as A (offset) and B (Z). SaveJalonChangesAndMarkers
 * then writes staged elevations back and draws markers from the flags set during detection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using ColorMethod = Autodesk.AutoCAD.Colors.ColorMethod;
using DBObject = Autodesk.AutoCAD.DatabaseServices.DBObject;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;
using Surface = Autodesk.Civil.DatabaseServices.Surface;
using Exception = System.Exception;

namespace CaldaDex.Civil3D.Tunnel {
 public sealed partial class RingIciKesitGelismis {

  /// <summary>
  /// Staged points keep their flags untouched, and radially staged points keep their earlier
  /// JalonRadialAtDetection. A point counts as a candidate when its distance from the fit circle is
  /// within tolerance of the jalon length; averages, points without an object id and invalid fits
  /// are skipped.
  /// </summary>
  static void DetectJalonCandidate(RingPoint point,RingSection section,Parameters cfg) {
   if(point.JalonStaged) return;
   point.JalonAmbiguous=false;point.JalonCandidate=false;point.JalonDelta=0;
   if(point.RadialStaged) return;point.JalonRadialAtDetection=double.NaN;
   if(!section.FitValid||point.IsAverage||point.Id.IsNull) return;
   double dx=point.Offset-section.FitOffset,dz=point.Z-section.FitZ;
   double measured=Math.Sqrt(dx*dx+dz*dz)-cfg.Radius;
   if(!Finite(measured)) return;
   point.JalonRadialAtDetection=measured;
   double expected=cfg.JalonLength,tolerance=cfg.JalonTolerance;
   if(expected<=0||tolerance<=0||!Finite(expected)||!Finite(tolerance)||Math.Abs(Math.Abs(measured)-expected)>tolerance+1e-9) return;
   point.JalonCandidate=true;
   // The point is shifted vertically by the jalon length in each direction and rechecked against
   // the circle. Example: radius 3, jalon 0.5, tolerance 0.02, dx=0, dz=-3.49 gives measured 0.49,
   // so it is a candidate; up gives |2.99-3|=0.01, which fits, and down gives 0.99, which does
   // not, so JalonDelta=+0.5. When both or neither fit, the point is marked ambiguous with zero
   // delta.
   double up=Math.Abs(Math.Sqrt(dx*dx+(dz+expected)*(dz+expected))-cfg.Radius);
   double down=Math.Abs(Math.Sqrt(dx*dx+(dz-expected)*(dz-expected))-cfg.Radius);
   bool upOk=up<=tolerance+1e-9,downOk=down<=tolerance+1e-9;
   if(upOk&&!downOk) point.JalonDelta=expected;
   else if(downOk&&!upOk) point.JalonDelta=-expected;
   else { point.JalonAmbiguous=true;point.JalonDelta=0; }
  }

  /// <summary>
  /// Returns false when the point scatter is degenerate: the smaller eigenvalue of the centred
  /// covariance is under 1e-8 of the larger, as with nearly collinear or coincident points.
  /// Otherwise it runs a damped Gauss-Newton (Levenberg-Marquardt) search from several starting
  /// centres and keeps the lowest cost.
  /// </summary>
  static bool CircleFit(IList<RingPoint> points,double radius,double hintZ,out CenterResult result) {
   result=null;double x0=points.Average(p=>p.Offset),z0=points.Average(p=>p.Z);
   double xx=0,xz=0,zz=0,xr=0,zr=0;
   foreach(var p in points){double x=p.Offset-x0,z=p.Z-z0,r2=x*x+z*z;xx+=x*x;xz+=x*z;zz+=z*z;xr+=x*r2;zr+=z*r2;}
   double den=xx*zz-xz*xz,trace=xx+zz,diff=Math.Sqrt(Math.Max(0,(xx-zz)*(xx-zz)+4*xz*xz));
   double l1=(trace+diff)*.5,l2=(trace-diff)*.5;
   if(l1<1e-12||l2/l1<1e-8||!Finite(den)) return false;
   var starts=new List<Tuple<double,double>>{Tuple.Create(0.0,hintZ),Tuple.Create(x0,z0),Tuple.Create(x0,hintZ),Tuple.Create(x0,z0+radius),Tuple.Create(x0,z0-radius),Tuple.Create(x0+radius,z0),Tuple.Create(x0-radius,z0)};
   // Adds the algebraic least-squares centre, solved in coordinates centred on the mean, as an
   // extra start, but only when its 2x2 system is not singular.
   if(Math.Abs(den)>1e-15) starts.Add(Tuple.Create(x0+(xr*zz-zr*xz)/(2*den),z0+(zr*xx-xr*xz)/(2*den)));
   foreach(var start in starts){
    double a=start.Item1,b=start.Item2,lambda=.001,best=Cost(points,radius,a,b);
    if(!Finite(best))continue;
    // Each iteration builds JᵀJ and Jᵀr from unit vectors running from the points to the centre.
    // It stops when the gradient norm falls below 1e-11 or no damped step lowers the cost.
    for(int it=0;it<150;it++){
     double m11=0,m12=0,m22=0,rx=0,rz=0;
     foreach(var p in points){double dx=a-p.Offset,dz=b-p.Z,d=Math.Max(1e-12,Math.Sqrt(dx*dx+dz*dz)),res=d-radius,ux=dx/d,uz=dz/d;m11+=ux*ux;m12+=ux*uz;m22+=uz*uz;rx+=res*ux;rz+=res*uz;}
     if(Math.Sqrt(rx*rx+rz*rz)<1e-11)break;bool moved=false;
     // Up to 24 damping levels are tried: a step that lowers the cost is accepted and lambda is
     // divided by 3; otherwise lambda is multiplied by 5, capped at 1e16.
     for(int tries=0;tries<24;tries++){double l11=m11+lambda,l22=m22+lambda,det=l11*l22-m12*m12;if(det<=1e-30||!Finite(det))break;double da=(-l22*rx+m12*rz)/det,db=(m12*rx-l11*rz)/det,candidate=Cost(points,radius,a+da,b+db);
      if(Finite(candidate)&&candidate<best){a+=da;b+=db;best=candidate;lambda=Math.Max(1e-12,lambda/3);moved=true;break;}
      lambda=Math.Min(1e16,lambda*5);}
     if(!moved)break;
    }
    if(result==null||best<result.Cost) result=new CenterResult{A=a,B=b,Cost=best};
   }
   return result!=null;
  }
  /// <summary>
  /// Sum of squared differences between each point's distance to (cx, cz) and the fixed radius.
  /// </summary>
  static double Cost(IList<RingPoint> points,double radius,double cx,double cz) {
   double total=0;foreach(var p in points){double d=p.Offset-cx,k=p.Z-cz,r=Math.Sqrt(d*d+k*k)-radius;total+=r*r;}return total;
  }
  /// <summary>
  /// Creates the layer with the given ACI colour only if it is missing. The colour of an existing
  /// layer is left unchanged.
  /// </summary>
  static string Layer(Transaction tr,Database db,string name,short aci) {
   var lt=(LayerTable)tr.GetObject(db.LayerTableId,OpenMode.ForRead);
   if(!lt.Has(name)){lt.UpgradeOpen();var ltr=new LayerTableRecord{Name=name};ltr.Color=Autodesk.AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByAci,aci);lt.Add(ltr);tr.AddNewlyCreatedDBObject(ltr,true);}return name;
  }
  static string UniqueGroupName(CivilDocument civil,string name) {
   // Appends _2, _3 and so on until the name is unused among point groups.
   string r=name;int i=2;while(civil.PointGroups.Contains(r))r=name+"_"+(i++).ToString(CI);return r;
  }
  static string UniqueSurfaceName(CivilDocument civil,Transaction tr,string name) {
   // Surface names are compared case-insensitively, so "Tin" and "TIN" collide.
   var used=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
   foreach(ObjectId id in civil.GetSurfaceIds()){var s=tr.GetObject(id,OpenMode.ForRead) as Surface;if(s!=null)used.Add(s.Name);}
   string result=name;int i=2;while(used.Contains(result))result=name+"_"+(i++).ToString(CI);return result;
  }
  static ObjectId CreateGroup(Transaction tr,CivilDocument civil,string name,IEnumerable<uint> numbers) {
   // Numbers are deduplicated and sorted; an empty set throws before any group is added.
   var values=numbers.Distinct().OrderBy(x=>x).ToArray();if(values.Length==0)throw new InvalidOperationException("Bos point group: "+name);
   var id=civil.PointGroups.Add(UniqueGroupName(civil,name));var group=(PointGroup)tr.GetObject(id,OpenMode.ForWrite);
   var ranges=new List<string>();int i=0;
   // Consecutive numbers collapse into ranges. For example, 5,6,7,9 becomes ((PointNumber>=5 AND
   // PointNumber<=7) OR (PointNumber=9)).
   while(i<values.Length){
    uint startValue=values[i],endValue=startValue;i++;
    // The uint.MaxValue check keeps endValue+1 from wrapping to zero.
    while(i<values.Length&&endValue<uint.MaxValue&&values[i]==endValue+1){endValue=values[i];i++;}
    if(startValue==endValue) ranges.Add("(PointNumber="+startValue.ToString(CI)+")");
    else ranges.Add("(PointNumber>="+startValue.ToString(CI)+" AND PointNumber<="+endValue.ToString(CI)+")");
   }
   var query=new CustomPointGroupQuery{QueryString="("+String.Join(" OR ",ranges)+")"};
   try{
    // The updated group's members must equal the requested numbers exactly. Any mismatch, or any
    // query error, is rethrown with the group name.
    group.SetQuery(query);group.Update();var actual=group.GetPointNumbers();
    if(actual==null||!values.SequenceEqual(actual.OrderBy(x=>x)))throw new InvalidOperationException("Point group kontrolu: "+values.Length+" beklendi, "+(actual==null?0:actual.Length)+" geldi.");
   }catch(Exception ex){throw new InvalidOperationException("Point Group '"+group.Name+"' sorgu hatasi: "+ex.Message,ex);}
   return id;
  }
  static void AddEntity(Transaction tr,BlockTableRecord model,Entity ent,string layer) {
   ent.Layer=layer;model.AppendEntity(ent);tr.AddNewlyCreatedDBObject(ent,true);
  }
  /// <summary>
  /// Converts alignment station and offset to plan XY and attaches the given elevation.
  /// </summary>
  static Point3d At(Alignment al,double station,double offset,double z) {
   double x=0,y=0;al.PointLocation(station,offset,ref x,ref y);return new Point3d(x,y,z);
  }
  static uint NewCogo(CivilDocument civil,Transaction tr,Point3d xyz,string description) {
   var id=civil.CogoPoints.Add(xyz,description,true);var cogo=(CogoPoint)tr.GetObject(id,OpenMode.ForRead);return cogo.PointNumber;
  }

  /// <summary>
  /// Maps an angle into [0, 2π). For example, -π/2 becomes 3π/2.
  /// </summary>
  static double PositiveAngle(double a){double t=2*Math.PI;a%=t;return a<0?a+t:a;}
  /// <summary>
  /// Counterclockwise sweep from origin to angle, in [0, 2π).
  /// </summary>
  static double ArcAdvance(double angle,double origin){
   return PositiveAngle(angle-origin);
  }
  /// <summary>
  /// Points closer than 1e-5 drawing units are treated as the same vertex.
  /// </summary>
  static bool Same3d(Point3d a,Point3d b){return a.DistanceTo(b)<1e-5;}
  /// <summary>
  /// Angles are measured around the section's fit centre in the offset/Z plane. Nodes on the
  /// requested side of cutZ are sorted by their counterclockwise advance from start and placed
  /// between the start and end anchors. The result is empty if fewer than two distinct vertices
  /// remain.
  /// </summary>
  static List<Point3d> OrderedSectionArc(RingSection section,List<SurfaceArcNode> nodes,double startOffset,Point3d start,double endOffset,Point3d end,double cutZ,bool upper) {
   double startAngle=PositiveAngle(Math.Atan2(start.Z-section.FitZ,startOffset-section.FitOffset));
   double endAngle=PositiveAngle(Math.Atan2(end.Z-section.FitZ,endOffset-section.FitOffset));
   double endAdvance=ArcAdvance(endAngle,startAngle);
   const double tolerance=1e-8;
   var intermediate=new List<Tuple<double,Point3d>>();
   foreach(SurfaceArcNode node in nodes){
    bool sideOk=upper?node.Position.Z>=cutZ-tolerance:node.Position.Z<=cutZ+tolerance;
    if(!sideOk)continue;
    double angle=PositiveAngle(Math.Atan2(node.Position.Z-section.FitZ,node.Offset-section.FitOffset));
    double advance=ArcAdvance(angle,startAngle);
    // The arc is on a circle: 0.1 m before 2pi is equivalent to 0.1 m past 0.
    // Normalize that circular wrap so a node at the exact start station
    // cannot move a full circle away from the start anchor.
    if(advance>endAdvance){
     // A node past the end snaps to whichever anchor is angularly nearer. For example, with
     // endAdvance=1.0, advance 6.2 snaps to 0 (start), and advance 1.3 snaps to 1.0 (end).
     double wrapped=2.0*Math.PI-advance;
     double exceededLength=advance-endAdvance;
     advance=wrapped<exceededLength?0.0:endAdvance;
    }
    intermediate.Add(Tuple.Create(advance,node.Position));
   }
   var ordered=new List<Point3d>{start};
   // The tie-break on X, Y and Z keeps the order deterministic for nodes with equal advance.
   foreach(var item in intermediate.OrderBy(x=>x.Item1).ThenBy(x=>x.Item2.X).ThenBy(x=>x.Item2.Y).ThenBy(x=>x.Item2.Z)){
    if(!Same3d(ordered[ordered.Count-1],item.Item2))ordered.Add(item.Item2);
   }
   if(!Same3d(ordered[ordered.Count-1],end))ordered.Add(end);
   return ordered.Count>=2?ordered:new List<Point3d>();
  }
  static ObjectId Append3dBreakline(Transaction tr,BlockTableRecord model,IEnumerable<Point3d> vertices,string layer) {
   var points=new Point3dCollection();
   // Consecutive duplicate vertices are dropped. Fewer than two remaining vertices returns
   // ObjectId.Null and adds nothing.
   foreach(var vertex in vertices)if(points.Count==0||!Same3d(points[points.Count-1],vertex))points.Add(vertex);
   if(points.Count<2)return ObjectId.Null;
   var line=new Polyline3d(Poly3dType.SimplePoly,points,false);AddEntity(tr,model,line,layer);return line.ObjectId;
  }
  /// <summary>
  /// Boundaries are sorted by Item1. Two passes draw polylines through Item2 and then through
  /// Item3. Each created id goes into both the top and bottom collections, and the count of
  /// polylines is returned.
  /// </summary>
  static int AppendLongitudinalCutBreaklines(Transaction tr,BlockTableRecord model,
    List<Tuple<double,Point3d,Point3d>> boundaries,double maximumGap,string layer,
    ObjectIdCollection top,ObjectIdCollection bottom){
   int added=0;var samples=boundaries.OrderBy(x=>x.Item1).ToList();
   for(int edge=1;edge<=2;edge++){
    var run=new List<Point3d>();double previous=double.NaN;
    Action flush=()=>{
     ObjectId id=Append3dBreakline(tr,model,run,layer);
     if(!id.IsNull){top.Add(id);bottom.Add(id);added++;}
     run.Clear();
    };
    foreach(var sample in samples){
     // A run is broken when the next sample repeats a position within 0.001 or jumps by more than
     // maximumGap. For example, with positions 0,1,2,10 and maximumGap 5, the run 0–2 is drawn and
     // a single leftover 10 is discarded.
     if(run.Count>0&&(sample.Item1-previous<=0.001||sample.Item1-previous>maximumGap))flush();
     run.Add(edge==1?sample.Item2:sample.Item3);previous=sample.Item1;
    }
    if(run.Count>=2)flush();
   }
   return added;
  }
  // Section width covered by the points, their sources and the cut offsets,
  // widened on both sides by the configured sample line overhang.
  static void SectionCoverageOffsets(RingSection section,Parameters cfg,out double left,out double right){
   // Because the range starts at zero, the alignment centreline is always inside the covered
   // width. Non-finite offsets are ignored.
   double minOffset=0,maxOffset=0;
   Action<double> include=off=>{
    if(!Finite(off))return;
    minOffset=Math.Min(minOffset,off);maxOffset=Math.Max(maxOffset,off);
   };
   foreach(RingPoint p in section.Points){
    include(p.Offset);
    if(p.IsAverage){
     if(p.SourceA!=null)include(p.SourceA.Offset);
     if(p.SourceB!=null)include(p.SourceB.Offset);
    }
    // Excluded points also contribute the offset they were projected to.
    if(!p.Included)include(p.ProjectionOffset);
   }
   double cutLeft,cutRight;
   if(section.CutOffsets(cfg,out cutLeft,out cutRight)){
    include(cutLeft);include(cutRight);
   }
   double sampleOverhang=cfg.SampleLineOverhang;
   if(!Finite(sampleOverhang)||sampleOverhang<=0)
    throw new InvalidOperationException("Sample Line taşma mesafesi sıfırdan büyük olmalıdır.");
   left=minOffset-sampleOverhang;right=maxOffset+sampleOverhang;
  }
  static string UniqueSampleLineGroupName(Alignment alignment,Transaction tr){
   var used=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
   foreach(ObjectId id in alignment.GetSampleLineGroupIds()){
    var group=tr.GetObject(id,OpenMode.ForRead) as SampleLineGroup;
    if(group!=null)used.Add(group.Name);
   }
   const string baseName="PELNEVIO_RINGICI_KESITLER";
   if(!used.Contains(baseName))return baseName;
   // Suffixes start at _002. Past 999, D3 simply yields more digits.
   for(int index=2;index<100000;index++){
    string candidate=baseName+"_"+index.ToString("D3",CI);
    if(!used.Contains(candidate))return candidate;
   }
   throw new InvalidOperationException("Boş Sample Line grup adı bulunamadı.");
  }
  /// <summary>
  /// Creates one straight sample line per section at its mean station, from left to right coverage
  /// offsets. Afterwards, only the section sources matching the two given surface ids are set to
  /// sampled.
  /// </summary>
  static int CreateSectionSampleLines(Document doc,Transaction tr,Session session,
    Alignment alignment,ObjectId upperId,ObjectId lowerId,out int sampledSurfaces){
   string groupName=UniqueSampleLineGroupName(alignment,tr);
   ObjectId groupId=SampleLineGroup.Create(groupName,session.AlignmentId);
   int created=0;
   foreach(RingSection section in session.Sections){
    double left,right;SectionCoverageOffsets(section,session.Settings,out left,out right);
    double xs=0,ys=0,xe=0,ye=0;
    alignment.PointLocation(section.MeanKm,left,ref xs,ref ys);
    alignment.PointLocation(section.MeanKm,right,ref xe,ref ye);
    var vertices=new Point2dCollection();
    vertices.Add(new Point2d(xs,ys));vertices.Add(new Point2d(xe,ye));
    string lineName="KS-"+section.Number.ToString("D4",CI)+" KM "+Km(section.MeanKm);
    // Failures are rethrown with the line name and both offsets.
    try{SampleLine.Create(lineName,groupId,vertices);}
    catch(Exception ex){throw new InvalidOperationException("Sample Line oluşturulamadı: "+lineName+
     " ("+N(left,3)+" / +"+N(right,3)+" m) - "+ex.Message,ex);}
    created++;
   }
   var group=(SampleLineGroup)tr.GetObject(groupId,OpenMode.ForWrite);
   sampledSurfaces=0;
   foreach(SectionSource source in group.GetSectionSources()){
    if(source.SourceId==upperId||source.SourceId==lowerId){source.IsSampled=true;sampledSurfaces++;}
   }
   // A missing surface is only reported, not thrown, so the created lines remain.
   if(sampledSurfaces!=2)doc.Editor.WriteMessage(
    "\n[PELNEVIO] UYARI: İki TIN yüzeyin tamamı Sample Line kaynak listesinde bulunamadı ("+
    sampledSurfaces.ToString()+"/2). Kesit çizgileri oluşturuldu; örnekleme durumu kontrol edilmeli.");
   return created;
  }
  /// <summary>
  /// Returns (elevations written, markers drawn).
  /// </summary>
  static Tuple<int,int> SaveJalonChangesAndMarkers(Document doc,Transaction tr,Session session) {
   Database db=doc.Database;Parameters cfg=session.Settings;
   var bt=(BlockTable)tr.GetObject(db.BlockTableId,OpenMode.ForRead);
   var model=(BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace],OpenMode.ForWrite);
   string layPossible=Layer(tr,db,"_RI_JALON_ADAY_R010",2);
   string layAccepted=Layer(tr,db,"_RI_JALON_DUZELTME_R010",3);
   string layAmbiguous=Layer(tr,db,"_RI_JALON_BELIRSIZ_R010",6);
   // Only non-average staged points have a COGO point to update.
   var staged=session.AllPoints.Where(x=>x.JalonStaged&&!x.IsAverage).ToList();
   foreach(RingPoint p in staged){
    var cogo=tr.GetObject(p.Id,OpenMode.ForWrite) as CogoPoint;if(cogo==null)throw new InvalidOperationException("Jalon COGO bulunamadi: "+p.Number.ToString());
    // The drawing elevation must still match the analysed original within 1 mm; otherwise the save
    // stops and asks for reanalysis.
    if(!Finite(p.OriginalZ)||Math.Abs(cogo.Elevation-p.OriginalZ)>.001)throw new InvalidOperationException("Jalon kaynagi DWG'de degismis, yeniden analiz gerekli: "+p.Number.ToString());
    cogo.Elevation=p.Z;
   }
   int markers=0;
   foreach(RingPoint p in session.AllPoints){
    if(!p.JalonCandidate&&!p.JalonStaged)continue;
    // Layer precedence is staged, then ambiguous, then possible. Markers are placed at Z=0 with
    // the configured radius.
    string layer=p.JalonStaged?layAccepted:(p.JalonAmbiguous?layAmbiguous:layPossible);
    var circle=new Circle(new Point3d(p.X,p.Y,0),Vector3d.ZAxis,cfg.JalonMarkerRadius);
    AddEntity(tr,model,circle,layer);markers++;
   }
   return Tuple.Create(staged.Count,markers);
  }
 }
}
