/*
 * Reads COGO points picked by the user and groups them into tunnel ring sections along a chosen
 * alignment and profile. Each point is turned into a station and offset, points are grouped by
 * station, and each section gets a least-squares fit of a circle with the ring radius in the
 * offset/elevation plane. A shared Session carries the points, sections and settings through
 * grouping, refitting, splitting and publishing. Any change to which points belong to which
 * section has to be followed by RefreshAll, which re-sorts, renumbers and refits the sections.
 * After a modal preview, one of three publish routines writes to the drawing in a single
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Civil.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using ApplicationServices = Autodesk.AutoCAD.ApplicationServices;

namespace CaldaDex.Civil3D.Tunnel
{
    public sealed partial class RingIciKesitGelismis
    {
        /// <summary>
        /// Runs the whole command. Every return before the publish transaction leaves the drawing
        /// untouched, and any exception is reported by the outer catch instead of being rethrown.
        /// </summary>
        [CommandMethod("E1_RINGICI_KESIT", CommandFlags.Modal)]
        public void ShowAdvancedSections()
        {
            var doc=ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            if (doc==null) return;
            var ed=doc.Editor;
            try
            {
                ed.WriteMessage("\n[PELNEVIO] AKILLI-KESIT-20261107-TUM-KESIT-ELE-EKK / GRUPTEK-TIN / JALON");
                var opts=new PromptEntityOptions("\nProfil tanimli tunel Alignment secin: ");
                opts.SetRejectMessage("\nCivil 3D Alignment secilmeli."); opts.AddAllowedClass(typeof(Alignment),true);
                var selected=ed.GetEntity(opts);
                if (selected.Status!=PromptStatus.OK) return;
                var m=new Session{AlignmentId=selected.ObjectId};
                var profiles=new List<KeyValuePair<ObjectId,string>>();
                using (var tr=doc.TransactionManager.StartTransaction())
                {
                    // Only ids and names leave this read-only transaction, so no object opened
                    // here is used after it ends.
                    var align=(Alignment)tr.GetObject(selected.ObjectId,OpenMode.ForRead); m.AlignmentName=align.Name;
                    foreach (ObjectId id in align.GetProfileIds()) { var p=tr.GetObject(id,OpenMode.ForRead) as Profile; if (p!=null) profiles.Add(new KeyValuePair<ObjectId,string>(id,p.Name)); }
                }
                if (profiles.Count==0) { ed.WriteMessage("\n[PELNEVIO] Alignment uzerinde profil yok."); return; }
                // With a single profile, index 0 is used without asking. With several, the list is
                // shown 1-based: Enter picks 1 and Escape aborts. For example, typing 3 gives idx
                // 2.
                int idx=0; if (profiles.Count>1) { for (int i=0;i<profiles.Count;i++) ed.WriteMessage("\n "+(i+1)+": "+profiles[i].Value);
                    var pi=new PromptIntegerOptions("\nProfil sira no <1>: ")
                    { AllowNone=true, UseDefaultValue=true, DefaultValue=1, LowerLimit=1, UpperLimit=profiles.Count }; var pr=ed.GetInteger(pi); if (pr.Status!=PromptStatus.OK && pr.Status!=PromptStatus.None) return; idx=(pr.Status==PromptStatus.None?1:pr.Value)-1; }
                m.ProfileId=profiles[idx].Key; m.ProfileName=profiles[idx].Value;
                // The prompts write into m.Settings in place, so later grouping and fitting use
                // the values just entered. Cancelling any prompt ends the command before points
                // are selected.
                if (!PromptParameters(ed,m.Settings)) return;
                var sel=new PromptSelectionOptions(); sel.MessageForAdding="\nKesit COGO noktalarini secin (pencere/supurme), Enter: ";
                var sr=ed.GetSelection(sel); if (sr.Status!=PromptStatus.OK) return;
                int skipped=0; using (var tr=doc.TransactionManager.StartTransaction())
                {
                    var align=(Alignment)tr.GetObject(m.AlignmentId,OpenMode.ForRead);
                    var profile=(Profile)tr.GetObject(m.ProfileId,OpenMode.ForRead);
                    // Guards against an id appearing twice in the selection, so each point is
                    // loaded once. Non-COGO entities are skipped and not counted as out of range.
                    var loaded=new HashSet<ObjectId>();
                    foreach (ObjectId id in sr.Value.GetObjectIds()) if (loaded.Add(id))
                    {
                        var cp=tr.GetObject(id,OpenMode.ForRead) as CogoPoint; if (cp==null) continue;
                        var p=new RingPoint{Id=id,Number=cp.PointNumber,X=cp.Easting,Y=cp.Northing,Z=cp.Elevation,OriginalZ=cp.Elevation};
                        // Any exception from the station/offset projection or the profile lookup,
                        // and any non-finite result, sends the point to the catch, where it is
                        // counted in skipped instead of added.
                        try { double km=0,off=0; align.StationOffset(p.X,p.Y,ref km,ref off); double yol=profile.ElevationAt(km);
                            if (!Finite(km)||!Finite(off)||!Finite(yol)) throw new InvalidOperationException("gecersiz km/ofset/kot");
                            p.Station=km; p.Offset=off; m.AllPoints.Add(p); } catch (System.Exception) { skipped++; }
                    }
                    // Runs while the transaction is still open, because RefreshAll reads profile
                    // elevations from the open Profile.
                    Recluster(m,profile);
                }
                if (m.AllPoints.Count==0) { ed.WriteMessage("\n[PELNEVIO] Analiz edilebilir COGO noktasi yok."); return; }
                ed.WriteMessage("\n[PELNEVIO] "+m.AllPoints.Count+" nokta; "+m.Sections.Count+" kesit; kapsam disi: "+skipped);
                bool publish=false, jalonOnly=false, radialOnly=false;
                // The flags are read after the dialog closes. In the dispatch below, jalon-only
                // takes precedence over radial-only, which takes precedence over the full publish.
                using (var viewer=new AdvancedViewer(m)) { ApplicationServices.Application.ShowModalDialog(viewer); publish=viewer.PublishRequested; jalonOnly=viewer.JalonOnlyRequested; radialOnly=viewer.RadialOnlyRequested; }
                if (!publish && !jalonOnly && !radialOnly) { ed.WriteMessage("\n[PELNEVIO] Onizleme kapandi; DWG degismedi."); return; }
                // The commit is reached only if the chosen publish routine returns normally. An
                // exception skips it, the transaction is disposed uncommitted, and the outer catch
                // reports it.
                using (var tr=doc.TransactionManager.StartTransaction()){ if(jalonOnly) PublishJalonOnly(doc,tr,m); else if(radialOnly) PublishRadialOnly(doc,tr,m); else Publish(doc,tr,m); tr.Commit(); }
                doc.Editor.Regen(); ed.WriteMessage(jalonOnly?"\n[PELNEVIO] Yalnizca jalon kotlari ve 0.10 m plan isaretleri kaydedildi. TIN/Kesit olusturulmadi.":radialOnly?"\n[PELNEVIO] Radyal izdum COGO'lari ve Point Group kaydedildi; kaynak COGO'lar korundu.":"\n[PELNEVIO] Jalon, radyal turetim, kesit cizgileri, Point Group'lar ve TIN tamamlandi.");
            }
            catch (System.Exception ex) { ed.WriteMessage("\n[PELNEVIO] Islem geri alindi / hata: "+ex.Message+"  ("+ex.GetType().Name+")"); }
        }
        static string RadiusPreferencePath()
        {
            return Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),
                "valmeTia","RingIci","son_yaricap_m.txt");
        }
        /// <summary>
        /// Accepts the stored value only if it parses with the invariant culture, is finite and
        /// lies in (0, 1000]. Otherwise, or on any I/O error, the fallback is returned. For
        /// example, "3.15" loads, but "3,15" fails to parse.
        /// </summary>
        static double LoadLastRadius(double fallback)
        {
            try { string p=RadiusPreferencePath();
                if (File.Exists(p)) { double v; if (double.TryParse(File.ReadAllText(p).Trim(),NumberStyles.Float,CultureInfo.InvariantCulture,out v) && !double.IsInfinity(v) && !double.IsNaN(v) && v>0 && v<=1000) return v; }
            } catch (System.Exception) {}
            return fallback;
        }
        /// <summary>
        /// Uses the same range as the loader. The "R" format round-trips the double exactly, and
        /// write failures are ignored.
        /// </summary>
        static void SaveLastRadius(double radius)
        {
            if (double.IsNaN(radius)||double.IsInfinity(radius)||radius<=0||radius>1000) return;
            try { string p=RadiusPreferencePath(); Directory.CreateDirectory(Path.GetDirectoryName(p));
                File.WriteAllText(p,radius.ToString("R",CultureInfo.InvariantCulture)); } catch (System.Exception) {}
        }
        static bool PromptParameters(Editor ed,Parameters p)
        {
            // The default shown comes from the saved file when it is valid. The radius is saved
            // right away, so it persists even if a later prompt is cancelled.
            var r=AskDouble(ed,"Ring ic yaricapi (m)",LoadLastRadius(p.Radius),true); if(r==null)return false; p.Radius=r.Value; SaveLastRadius(p.Radius);
            var gr=AskDouble(ed,"Ilk KM gruplama araligi (m)",p.GroupRange,true); if(gr==null)return false; p.GroupRange=gr.Value;
            var sp=AskDouble(ed,"Supheli grubun maksimum KM yayilimi (m)",p.SuspiciousSpan,true); if(sp==null)return false; p.SuspiciousSpan=sp.Value;
            var pt=AskDouble(ed,"Cift nokta ofset/kot yakinligi (m)",p.PairTolerance,true); if(pt==null)return false; p.PairTolerance=pt.Value;
            var tol=AskDouble(ed,"Cember eleme radyal toleransi (m)",p.RadialTolerance,true); if(tol==null)return false; p.RadialTolerance=tol.Value;
            // The two offsets may be zero or negative, unlike the tolerances above.
            var center=AskDouble(ed,"Profil kotuna gore tunel eksen merkez farki (m)",p.CenterAboveProfile,false); if(center==null)return false; p.CenterAboveProfile=center.Value;
            var cut=AskDouble(ed,"Kesim Hatti kotu - tunel ekseni (m, +/-)",p.CutAboveAxis,false); if(cut==null)return false; p.CutAboveAxis=cut.Value;
            return true;
        }
        /// <summary>
        /// Returns null on cancel or on a value that fails the check. Enter takes def, so a
        /// non-positive default with positive=true also yields null and aborts the caller.
        /// </summary>
        static double? AskDouble(Editor ed,string label,double def,bool positive)
        {
            var o=new PromptDoubleOptions("\n"+label+" <"+def.ToString("0.###",CI)+">: ")
            { AllowNone=true, AllowZero=!positive, AllowNegative=!positive, UseDefaultValue=true, DefaultValue=def };
            var r=ed.GetDouble(o); if(r.Status!=PromptStatus.OK && r.Status!=PromptStatus.None) return null;
            double v=r.Status==PromptStatus.None?def:r.Value; return Finite(v)&&(!positive||v>0)?v:(double?)null;
        }
        /// <summary>
        /// Km splits a rounded station into kilometres and metres. For example, 12345.6789 rounds
        /// to 12345.679, giving k=12 and 345.679. Because Math.Floor is used, -0.5 gives k=-1 and
        /// 999.5. N formats with the Turkish culture and shows a dash for non-finite values.
        /// </summary>
        static bool Finite(double x){return !double.IsNaN(x)&&!double.IsInfinity(x);} static string Km(double v){if(!Finite(v))return "—"; double r=Math.Round(v,3,MidpointRounding.AwayFromZero); long k=(long)Math.Floor(r/1000); return k.ToString(CI)+"+"+(r-k*1000).ToString("000.000",CI);} static string N(double x,int decimals=3){return Finite(x)?x.ToString("F"+decimals,CultureInfo.GetCultureInfo("tr-TR")):"—";}
        /// <summary>
        /// Groups by distance from each group's first station, not from the previous point. With
        /// GroupRange 0.5, stations 10.0, 10.4 and 10.6 make two sections, because 10.6 is 0.6 past
        /// 10.0. The 1e-9 margin keeps a point exactly at the range in the group, and sorting by
        /// Number makes ties deterministic.
        /// </summary>
        static void Recluster(Session m,Profile profile)
        {
            var ss=new List<RingSection>();
            foreach(var p in m.AllPoints.OrderBy(x=>x.Station).ThenBy(x=>x.Number))
            {
                var s=ss.Count==0?null:ss[ss.Count-1];
                if(s==null || p.Station-s.MinKm>m.Settings.GroupRange+1e-9) { s=new RingSection{MinKm=p.Station}; ss.Add(s); }
                s.Points.Add(p);
            }
            m.Sections=ss; RefreshAll(m,profile);
        }
        /// <summary>
        /// Needs every section to hold at least one point, since Min and Average throw on an empty
        /// list. Recluster and Split never create empty sections. Numbers restart from 1 in station
        /// order.
        /// </summary>
        static void RefreshAll(Session m,Profile profile)
        {
            m.Sections=m.Sections.OrderBy(x=>x.Points.Min(p=>p.Station)).ToList();
            int n=0; foreach(var s in m.Sections)
            {
                // The profile elevation is taken at the mean station and later seeds the circle
                // center.
                s.Number=++n; s.MinKm=s.Points.Min(x=>x.Station); s.MaxKm=s.Points.Max(x=>x.Station); s.MeanKm=s.Points.Average(x=>x.Station);
                s.ProfileZ=profile.ElevationAt(s.MeanKm); RefreshSection(s,m.Settings);
            }
        }
        static void RefreshSection(RingSection s,Parameters param)
        {
            s.SpreadWarning = s.Span > param.SuspiciousSpan + 1e-9;
            s.PairCount = CountPairs(s.Points,param.PairTolerance);
            // The share of points that belong to a pair. For example, 3 pairs among 8 points give
            // 0.75.
            s.PairedShare = s.Points.Count==0?0:2.0*s.PairCount/s.Points.Count;
            s.PairsWarning = s.Points.Count>=4 && s.PairedShare >= param.PairMajority;
            FitSection(s,param);
        }
        /// <summary>
        /// Matches points that lie close in offset and elevation, ignoring station. Only included,
        /// non-average points are considered. Squared distances are compared to avoid roots.
        /// </summary>
        static List<Tuple<RingPoint,RingPoint,double>> FindPairs(IList<RingPoint> pts,double tol)
        {
            var all=new List<Tuple<int,int,double>>();
            pts=pts.Where(x=>x.Included && !x.IsAverage).ToList(); double tol2=tol*tol;
            for(int a=0;a<pts.Count;a++) for(int b=a+1;b<pts.Count;b++)
            { double dz=pts[a].Offset-pts[b].Offset, dy=pts[a].Z-pts[b].Z, d2=dz*dz+dy*dy;
              if(d2<=tol2) all.Add(Tuple.Create(a,b,d2)); }
            var res=new List<Tuple<RingPoint,RingPoint,double>>(); var used=new bool[pts.Count];
            // En yakın eşleşmeler greedy ve deterministik seçilir.
            foreach(var c in all.OrderBy(p=>p.Item3).ThenBy(p=>p.Item1).ThenBy(p=>p.Item2))
            { if(used[c.Item1]||used[c.Item2])continue; used[c.Item1]=used[c.Item2]=true; res.Add(Tuple.Create(pts[c.Item1],pts[c.Item2],Math.Sqrt(c.Item3))); }
            return res;
        }
        static int CountPairs(IList<RingPoint> pts,double tol) { return FindPairs(pts,tol).Count; }
        /// <summary>
        /// Tries to split one section into two rings by using matched pairs. It needs at least 6
        /// points, at least 3 pairs and a paired share of at least PairMajority. For example, 8
        /// points with 4 pairs give 1.0.
        /// </summary>
        static bool TrySplitByPairs(RingSection section,Parameters param,double minimumStationGap,out List<RingPoint> lower,out List<RingPoint> upper,out string reason)
        {
            lower=new List<RingPoint>(); upper=new List<RingPoint>(); reason="";
            var pairs=FindPairs(section.Points,param.PairTolerance);
            double match=section.Points.Count==0?0:2.0*pairs.Count/section.Points.Count;
            if(section.Points.Count<6 || pairs.Count<3 || match+1e-10<param.PairMajority)
            { reason="Yeterli cift eslesmesi yok (en az 3 cift, eslesme orani >= %"+N(param.PairMajority*100,0)+" gerekli)."; return false; }
            // The minimum gap never drops below 1 mm.
            double gap=Math.Max(0.001,minimumStationGap); var assigned=new HashSet<RingPoint>();
            foreach(var pr in pairs)
            {
                var p1=pr.Item1; var p2=pr.Item2;
                // Pairs closer in station than the gap are dropped. In each remaining pair, the
                // lower station goes to lower.
                if(Math.Abs(p1.Station-p2.Station)<gap) continue;
                if(p1.Station<=p2.Station){lower.Add(p1);upper.Add(p2);}else{lower.Add(p2);upper.Add(p1);}
                assigned.Add(p1);assigned.Add(p2);
            }
            if(lower.Count<3||upper.Count<3) { reason="Eslerin KM farki, minimum ayirma boslugunun uzerinde olan 3 cift yok."; return false; }
            double lowerCenter=lower.Average(p=>p.Station),upperCenter=upper.Average(p=>p.Station),centerGap=upperCenter-lowerCenter;
            // The two station centers must differ by more than both the gap and SuspiciousSpan.
            if(centerGap<=Math.Max(gap,param.SuspiciousSpan))
            { reason="Eslesmeler var ama iki kesitin KM merkezleri guvenle ayrisamiyor ("+N(centerGap*1000,2)+" mm)."; return false; }
            foreach(var p in section.Points.Where(x=>!assigned.Contains(x)))
            {
                double a=Math.Abs(p.Station-lowerCenter),b=Math.Abs(p.Station-upperCenter);
                // Unpaired points join the nearer center. An exact tie goes to the smaller list,
                // so lower wins when the lists are the same size.
                if(a<b||(Math.Abs(a-b)<1e-10&&lower.Count<=upper.Count))lower.Add(p);else upper.Add(p);
            }
            if(lower.Count<3||upper.Count<3||lower.Count+upper.Count!=section.Points.Count) { reason="Ayirma sonrasi yeterli nokta yok veya atanmamis nokta var."; return false; }
            if(Math.Abs(lower.Average(p=>p.Station)-upper.Average(p=>p.Station))<=gap) { reason="Iki kesitin ortalama KM farki minimum bosluktan kucuk."; return false; }
            reason=pairs.Count.ToString(CI)+" cift eslesmesi, "+lower.Count.ToString(CI)+"+"+upper.Count.ToString(CI)+" nokta; ilk merkez farki "+N(centerGap*1000,1)+" mm.";
            return true;
        }
        /// <summary>
        /// Points at or before cutKm go to the first part and the rest to the second. The target is
        /// found by reference, and the two new sections take its place before RefreshAll renumbers
        /// and refits everything.
        /// </summary>
        static bool Split(Session m,RingSection target,double cutKm,Profile profile,out string error)
        {
            error=""; var lower=target.Points.Where(x=>x.Station<=cutKm).ToList(); var upper=target.Points.Where(x=>x.Station>cutKm).ToList();
            if(lower.Count==0||upper.Count==0) { error="Bu KM'de grup iki dolu parcaya ayrılamiyor."; return false; }
            int i=m.Sections.IndexOf(target); if(i<0) { error="Kesit bulunamadi."; return false; }
            m.Sections.RemoveAt(i);
            m.Sections.Insert(i,new RingSection{Points=lower}); m.Sections.Insert(i+1,new RingSection{Points=upper});
            RefreshAll(m,profile); return true;
        }
        static void FitSection(RingSection section,Parameters p)
        {
            // Outputs are reset first, so a failed fit leaves NaN values instead of stale results.
            section.FitValid=false; section.FitOffset=section.FitZ=section.Rms=section.MaxRadial=double.NaN; section.FitMessage="";
            // Jalon fields are cleared only for points that are not staged, so staged jalon data
            // survives a refit.
            foreach(var q in section.Points) { q.Radial=q.ProjectionOffset=q.ProjectionZ=double.NaN; if(!q.JalonStaged) { q.JalonCandidate=false; q.JalonAmbiguous=false; q.JalonDelta=0; } }
            var pts=section.Points.Where(x=>x.Included).ToList(); if(pts.Count<3)
            { section.FitMessage="3'ten az aktif nokta"; return; }
            // Seeds the center elevation. For example, a profile elevation of 100.00 with
            // CenterAboveProfile 2.75 starts at 102.75.
            CenterResult fit; double initial=section.ProfileZ+p.CenterAboveProfile;
            if(!CircleFit(pts,p.Radius,initial,out fit)) { section.FitMessage="Degenere nokta geometrisi / EKK yakınsamadı"; return; }
            section.FitOffset=fit.A; section.FitZ=fit.B; section.Rms=Math.Sqrt(fit.Cost/pts.Count); section.MaxRadial=0;
            foreach(var q in section.Points)
            {
                // Radial and projection are computed for every point, excluded ones too, but
                // MaxRadial counts only included points. For example, with center (0, 100), R=3
                // and a point at (0, 104): r=4, Radial=+1 and the projection is (0, 103). A point
                // at the center keeps a NaN projection.
                double dx=q.Offset-fit.A,dz=q.Z-fit.B,r=Math.Sqrt(dx*dx+dz*dz);q.Radial=r-p.Radius;
                if(q.Included) section.MaxRadial=Math.Max(section.MaxRadial,Math.Abs(q.Radial));
                if(r>1e-9) { q.ProjectionOffset=fit.A+p.Radius*dx/r; q.ProjectionZ=fit.B+p.Radius*dz/r; }
            }
            section.FitValid=true;
            foreach(var q in section.Points) DetectJalonCandidate(q,section,p);
        }
    }
}
