/*
 * Turns picked screen segments into a Civil 3D layout profile, exports the profile grid to a text
 * file, and starts the profile-merge workflow. Screen point pairs become ProfilePrimitive records
 * through AddPrimitiveFromScreenPoints. SortAndValidateProfilePrimitives then orders them and
 * checks that they form one tangent–curve–tangent chain. CreateCivilProfileFromPrimitives adds
 * fixed tangents first and then fits parabolas between them, storing tangent entity ids on the
 * primitives. It can also widen the profile view's station and elevation ranges. Each database
 * step opens its own document lock and transaction.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using System.Linq;
using System.Text;
using System.Globalization;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
namespace _valmeTia
{
    public partial class ProfilEditoru : System.Windows.Forms.Form
    {
    private void AddPrimitiveFromScreenPoints(ProfileViewExtrapolator converter,Point2d screenStart,Point2d screenEnd,bool isCurve,List<ProfilePrimitive> target)
        {
        // Convert fills these by ref, so they start at zero only to satisfy definite assignment.
        double startStation = 0.0, startElevation = 0.0, endStation = 0.0;
        double endElevation = 0.0;

        converter.Convert(screenStart, ref startStation, ref startElevation);
        converter.Convert(screenEnd, ref endStation, ref endElevation);

        // A segment whose two ends share a station has no grade and cannot become a tangent or
        // curve. The test uses a 1e-6 station tolerance after conversion, not screen distance.
        if (Math.Abs(endStation - startStation) < 0.000001)
            {
            throw new InvalidOperationException(
                "Düşey/aynı kilometrede kalan çizgi profil geometrisi olarak kullanılamaz.");
            }

        ProfilePrimitive p = new ProfilePrimitive();
        p.IsCurve = isCurve;
        p.ScreenStart = screenStart;
        p.ScreenEnd = screenEnd;
        p.StartStation = startStation;
        p.StartElevation = startElevation;
        p.EndStation = endStation;
        p.EndElevation = endElevation;
        // The curve length is taken after NormalizeByStation, so it is read from the primitive's
        // stored start and end stations rather than from the raw converted values.
        p.NormalizeByStation();
        if (p.IsCurve)
            {
            // This station span becomes the parabola length passed to
            // AddFreeSymmetricParabolaByLength when curves are created.
            p.CurveStationLength = p.EndStation - p.StartStation;
            }

        target.Add(p);
        }

    /// <summary>
    /// Sorts in place and throws InvalidOperationException on the first rule broken. Callers rely
    /// on the resulting order, because curve creation reads each curve's neighbours by index.
    /// </summary>
    private void SortAndValidateProfilePrimitives(List<ProfilePrimitive> primitives)
        {
        // Orders by start station, and by end station for ties, so primitives picked in any order
        // line up along the alignment.
        primitives.Sort(delegate (ProfilePrimitive a, ProfilePrimitive b)
        {
            int c = a.StartStation.CompareTo(b.StartStation);
            if (c != 0) return c;
            return a.EndStation.CompareTo(b.EndStation);
        });

        if (primitives.Count == 0) return;

        for (int i = 0; i < primitives.Count - 1; i++)
            {
            ProfilePrimitive a = primitives[i];
            ProfilePrimitive b = primitives[i + 1];
            double dStation = Math.Abs(a.EndStation - b.StartStation);
            double dElev = Math.Abs(a.EndElevation - b.StartElevation);
            // Neighbours must meet within 0.05 in both station and elevation. For example, a.End =
            // (120.00, 45.30) and b.Start = (120.03, 45.40) gives ΔKot = 0.1 and fails. The
            // message reports the 1-based positions of the pair.
            if (dStation > 0.05 || dElev > 0.05)
                {
                throw new InvalidOperationException(
                    "Seçilen profil geometrileri sürekli bir zincir oluşturmuyor." + Environment.NewLine +
                    "Kopukluk " + (i + 1).ToString(CultureInfo.InvariantCulture) + ". ve " + (i + 2).ToString(CultureInfo.InvariantCulture) +
                    ". eleman arasında." + Environment.NewLine +
                    "ΔKM=" + dStation.ToString("0.###", CultureInfo.InvariantCulture) + ", ΔKot=" + dElev.ToString("0.###", CultureInfo.InvariantCulture));
                }
            }

        // This check guarantees that the loop below never reads past either end of the list when
        // it looks at i+1 for a curve.
        if (primitives[0].IsCurve || primitives[primitives.Count - 1].IsCurve)
            {
            throw new InvalidOperationException(
                "Otomatik vertical curve üretimi için geometri zinciri tangent LINE ile başlayıp LINE ile bitmelidir.");
            }

        for (int i = 0; i < primitives.Count; i++)
            {
            if (!primitives[i].IsCurve) continue;
            // A curve is accepted only when it is interior and both of its neighbours are lines.
            // Two adjacent curves are therefore rejected here.
            bool prevOk = i != 0 && i != primitives.Count - 1 && !primitives[i - 1].IsCurve;
            bool nextOk = !primitives[i + 1].IsCurve;
            if (!prevOk || !nextOk)
                {
                throw new InvalidOperationException("Curve segmenti iki tangent LINE arasında olmalıdır.");
                }
            }
        }

    /// <summary>
    /// Collects the names of every profile on the view's alignment, compared case-insensitively in
    /// the current culture, and appends _1, _2 and so on until it finds a free name. If "Profil"
    /// and "Profil_1" exist, it returns "Profil_2". If the view or alignment cannot be opened, the
    /// set stays empty and baseName is returned unchanged.
    /// </summary>
    private string BuildUniqueProfileName(Document doc, ObjectId profileViewId, string baseName)
        {
        HashSet<string> names = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);

        using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                ProfileView view = tr.GetObject(profileViewId, OpenMode.ForRead, false) as ProfileView;

                Alignment alignment = view == null ? null : tr.GetObject(view.AlignmentId, OpenMode.ForRead, false) as Alignment;

                if (alignment != null)
                    {
                    foreach (ObjectId id in alignment.GetProfileIds())
                            {
                        Autodesk.Civil.DatabaseServices.Profile p = tr.GetObject(
                            id, OpenMode.ForRead, false) as Autodesk.Civil.DatabaseServices.Profile;
                        if (p != null)
                            {
                            names.Add(p.Name);
                            }
                        }
                    }

                // Committing a read-only transaction simply ends it, because nothing was modified.
                tr.Commit();
            }

        if (!names.Contains(baseName))
            return baseName;

        int n = 1;
        while (names.Contains(baseName + "_" + n.ToString(CultureInfo.InvariantCulture)))
            n++;
        return baseName + "_" + n.ToString(CultureInfo.InvariantCulture);
        }

    /// <summary>
    /// Lists every profile style in the drawing as an id/name pair for the style picker. Ids that
    /// do not open as ProfileStyle are skipped. An empty result throws, so callers never receive an
    /// empty list.
    /// </summary>
    private List<ProfileChoiceItem> ReadProfileStylesForNewGeometry(Document doc)
        {
        CivilDocument civilDocument = CivilApplication.ActiveDocument;
        if (doc == null || civilDocument == null)
            throw new InvalidOperationException("Profil stilleri okunamadı: aktif DWG/CivilDocument bulunamadı.");

        List<ProfileChoiceItem> result=new List<ProfileChoiceItem>();
        using(doc.LockDocument()) using(Transaction tr=doc.Database.TransactionManager.StartTransaction())
        {
            foreach(ObjectId styleId in civilDocument.Styles.ProfileStyles)
            {
                ProfileStyle style=tr.GetObject(styleId,OpenMode.ForRead,false) as ProfileStyle;
                if(style==null)continue;
                result.Add(new ProfileChoiceItem(){Id=styleId,Name=style.Name});
            }
            tr.Commit();
        }
        if(result.Count==0)throw new InvalidOperationException("Bu çizimde Civil 3D profil stili bulunamadı.");
        return result;
        }

    /// <summary>
    /// Returns ObjectId.Null instead of throwing when no CivilDocument or style exists, so callers
    /// must test IsNull.
    /// </summary>
    private ObjectId FirstProfileStyleId(CivilDocument civilDocument)
        {
        if (civilDocument == null || civilDocument.Styles.ProfileStyles.Count == 0)
            return ObjectId.Null;
        return civilDocument.Styles.ProfileStyles[0];
        }

    /// <summary>
    /// CreateCivilProfileFromPrimitives uses the first label set in the collection for every new
    /// profile and treats Null as fatal.
    /// </summary>
    private ObjectId FirstProfileLabelSetId(CivilDocument civilDocument)
        {
        if (civilDocument == null || civilDocument.Styles.LabelSetStyles.ProfileLabelSetStyles.Count == 0)
            return ObjectId.Null;
        return civilDocument.Styles.LabelSetStyles.ProfileLabelSetStyles[0];
        }

    /// <summary>
    /// Runs inside the caller's transaction with the view open for read. It does nothing when the
    /// frame, captured earlier, already covers every primitive. Otherwise it widens the station
    /// range within the alignment limits and the elevation range, then moves the view location so
    /// the old origin keeps its drawing position.
    /// </summary>
    private static void ExpandProfileViewForNewGeometry(ProfileView view,Alignment alignment,List<ProfilePrimitive> primitives,ProfileGeometryViewFrame frame)
        {
        if(primitives==null||primitives.Count==0||frame==null)return;
        if(view.SplitProfileView)throw new InvalidOperationException("Split Profile View grafik sinirlari otomatik genisletilemez.");

        double requestedStationStart=double.MaxValue,requestedStationEnd=double.MinValue;
        double requestedElevationMin=double.MaxValue,requestedElevationMax=double.MinValue;
        foreach(ProfilePrimitive p in primitives)
        {
            requestedStationStart=Math.Min(requestedStationStart,p.StartStation);
            requestedStationEnd=Math.Max(requestedStationEnd,p.EndStation);
            requestedElevationMin=Math.Min(requestedElevationMin,Math.Min(p.StartElevation,p.EndElevation));
            requestedElevationMax=Math.Max(requestedElevationMax,Math.Max(p.StartElevation,p.EndElevation));
        }

        // The frame counts as covering only if it was not degenerate, its base equals its original
        // minimum elevation, and the geometry's station and elevation extents lie inside it within
        // 1e-7.
        bool frameCoversGeometry=!frame.WasDegenerate
            && Math.Abs(frame.BaseElevation-frame.OriginalElevationMin)<=0.00000001
            && requestedStationStart>=frame.StationStart-0.0000001
            && requestedStationEnd<=frame.StationEnd+0.0000001
            && requestedElevationMin>=frame.BaseElevation-0.0000001
            && requestedElevationMax<=frame.BaseElevation+frame.PreviousElevationSpan+0.0000001;
        if(frameCoversGeometry)return;

        view.UpgradeOpen();
        double alignmentStart=alignment.StartingStation,alignmentEnd=alignment.EndingStation;
        double newStationStart=Math.Min(frame.StationStart,requestedStationStart);
        double newStationEnd=Math.Max(frame.StationEnd,requestedStationEnd);
        // Stations are clamped to the alignment, so the view never extends past the alignment's
        // start or end station.
        newStationStart=Math.Max(alignmentStart,newStationStart);
        newStationEnd=Math.Min(alignmentEnd,newStationEnd);

        double previousSpan=frame.PreviousElevationSpan;
        // Padding is at least 2 elevation units or 5% of the geometry's height. For elevations 100
        // to 160, the height is 60, 5% is 3, and the padding is 3.
        double padding=Math.Max(2.0,(requestedElevationMax-requestedElevationMin)*0.05);
        double baseElevation=frame.BaseElevation;
        // The bottom drops only when the geometry goes below the current base. For example, base
        // 95 with a geometry minimum of 80 and padding 2 gives 78; otherwise the base stays.
        double newElevationMin=requestedElevationMin<baseElevation?requestedElevationMin-padding:baseElevation;
        // The top is at least the old span above the base (or 10 when the span is about zero),
        // raised further if the padded geometry maximum is higher.
        double newElevationMax=Math.Max(baseElevation+(previousSpan>0.00000001?previousSpan:10.0),requestedElevationMax+padding);
        if(newStationEnd<=newStationStart||newElevationMax<=newElevationMin)
            throw new InvalidOperationException("Yeni Profile View araligi hesaplanamadi.");

        Point3d localOrigin=frame.ViewLocation;
        double deltaStation=newStationStart-frame.StationStart;
        double deltaElevation=newElevationMin-frame.BaseElevation;
        // The station and elevation shifts are converted to drawing X/Y through the frame's
        // per-unit axis vectors. Moving the location by this amount keeps the grid's previous
        // origin where it was drawn.
        Point3d newLocation=new Point3d(
            localOrigin.X+deltaStation*frame.StationX+deltaElevation*frame.ElevationX,
            localOrigin.Y+deltaStation*frame.StationY+deltaElevation*frame.ElevationY,
            localOrigin.Z);
        bool stationsAlreadyMatch=view.StationRangeMode==StationRangeType.UserSpecified
            && Math.Abs(view.StationStart-newStationStart)<=0.00000001
            && Math.Abs(view.StationEnd-newStationEnd)<=0.00000001;
        // The range setters run only when the view is not already user-specified with these exact
        // values, which avoids rewriting an unchanged view.
        if(!stationsAlreadyMatch)
            SetProfileViewStations(view,newStationStart,newStationEnd);
        bool elevationsAlreadyMatch=view.ElevationRangeMode==ElevationRangeType.UserSpecified
            && Math.Abs(view.ElevationMin-newElevationMin)<=0.00000001
            && Math.Abs(view.ElevationMax-newElevationMax)<=0.00000001;
        if(!elevationsAlreadyMatch)
            SetProfileViewElevations(view,newElevationMin,newElevationMax);
        view.Location=newLocation;
        }

    /// <summary>
    /// Builds one Civil profile in a single transaction and returns its id, with a summary of
    /// tangents created and curves skipped in report. It expects primitives already sorted and
    /// validated. Any exception before Commit aborts the transaction, so no partial profile is
    /// kept.
    /// </summary>
    private ObjectId CreateCivilProfileFromPrimitives(Document doc,ObjectId profileViewId,List<ProfilePrimitive> primitives,string profileName,ObjectId selectedProfileStyleId,bool autoCreateVerticalCurves,bool expandProfileView,ProfileGeometryViewFrame frame,out string report)
        {
        report = "";
        if(string.IsNullOrWhiteSpace(profileName))
            throw new ArgumentException("Profil adı boş olamaz.");

        CivilDocument civilDocument=CivilApplication.ActiveDocument;
        if(civilDocument==null)
            throw new InvalidOperationException("Aktif CivilDocument bulunamadı.");

        ObjectId newProfileId=ObjectId.Null;
        int tangentCount=0,curveCount=0,curveFailed=0;

        using(doc.LockDocument())
        using(Transaction tr=doc.Database.TransactionManager.StartTransaction())
        {
            ProfileView view=tr.GetObject(profileViewId,OpenMode.ForRead,false) as ProfileView;
            if(view==null)
                throw new InvalidOperationException("Profile View açılamadı.");

            Alignment alignment=tr.GetObject(view.AlignmentId,OpenMode.ForRead,false) as Alignment;
            if(alignment==null)
                throw new InvalidOperationException("Profile View'in güzergahı açılamadı.");

            foreach(ProfilePrimitive primitive in primitives)
                {
                // Each primitive must fall within the alignment's own station range, allowing a
                // 0.001 tolerance. The view's drawn extent is not the limit here.
                if(primitive.StartStation<alignment.StartingStation-0.001
                || primitive.EndStation>alignment.EndingStation+0.001)
                    {
                    throw new InvalidOperationException(
                        "Secilen cizginin KM araligi gercek guzergah sinirini asiyor. Guzergah KM: "
                        +alignment.StartingStation.ToString("0.###",CultureInfo.InvariantCulture)+" - "
                        +alignment.EndingStation.ToString("0.###",CultureInfo.InvariantCulture)
                        +". Bu, Profile View'un cizim siniri degildir.");
                    }
                }

            // Rejects a style id from another drawing before it is passed to CreateByLayout.
            if(selectedProfileStyleId.IsNull || selectedProfileStyleId.Database!=doc.Database)
                throw new InvalidOperationException("Seçilen profil stili aktif çizime ait değil. Profil oluşturma penceresinden geçerli bir stil seçin.");
            ProfileStyle style=tr.GetObject(selectedProfileStyleId,OpenMode.ForRead,false) as ProfileStyle;
            if(style==null)throw new InvalidOperationException("Seçilen stil geçerli bir Civil 3D Profile Style değil.");
            ObjectId labelSetId=FirstProfileLabelSetId(civilDocument);
            if(labelSetId.IsNull)throw new InvalidOperationException("DWG içinde en az bir Profile Label Set bulunmalıdır.");
            newProfileId=Autodesk.Civil.DatabaseServices.Profile.CreateByLayout(
                profileName.Trim(),
                alignment.ObjectId,
                alignment.LayerId,
                selectedProfileStyleId,
                labelSetId);

            Autodesk.Civil.DatabaseServices.Profile profile=tr.GetObject(newProfileId,
                OpenMode.ForWrite,false) as Autodesk.Civil.DatabaseServices.Profile;
            if(profile==null)
                throw new InvalidOperationException("Yeni Civil 3D profile oluşturulamadı.");

            // All tangents are added before any curve, because each parabola is attached to the
            // entity ids of the two tangents around it.
            for(int i=0;i<primitives.Count;i++)
                {
                ProfilePrimitive primitive=primitives[i];
                if(primitive.IsCurve)continue;
                ProfileTangent tangent=profile.Entities.AddFixedTangent(
                    primitive.StationElevationStart,
                    primitive.StationElevationEnd);
                primitive.CreatedTangentEntityId=tangent.EntityId;
                tangentCount++;
                }

            if(autoCreateVerticalCurves)
                {
                for(int i=1;i<primitives.Count-1;i++)
                    {
                    ProfilePrimitive curve=primitives[i];
                    if(!curve.IsCurve)continue;
                    ProfilePrimitive prev=primitives[i-1];
                    ProfilePrimitive next=primitives[i+1];
                    // A zero entity id means that no tangent was recorded for that neighbour. Such
                    // a curve is counted as skipped rather than thrown.
                    if(prev.IsCurve||next.IsCurve||prev.CreatedTangentEntityId==0
                    || next.CreatedTangentEntityId==0)
                        {
                        curveFailed++;
                        continue;
                        }

                    // Grades are rise over station run. For example, prev 100→110 over 0→100 gives
                    // 0.1, and next 0.02 is smaller than that, so the curve is a crest; a rising
                    // grade change gives a sag.
                    double gradePrev=(prev.EndElevation-prev.StartElevation)
                        /(prev.EndStation-prev.StartStation);
                    double gradeNext=(next.EndElevation-next.StartElevation)
                        /(next.EndStation-next.StartStation);
                    VerticalCurveType type=gradeNext>=gradePrev
                        ?VerticalCurveType.Parabola|VerticalCurveType.Sag
                        :VerticalCurveType.Parabola|VerticalCurveType.Crest;

                    try
                        {
                        // The parabola length comes from the curve's station span. Any failure
                        // from Civil, such as a length that does not fit between the tangents, is
                        // caught and counted, so the remaining curves are still attempted.
                        profile.Entities.AddFreeSymmetricParabolaByLength(
                            prev.CreatedTangentEntityId,
                            next.CreatedTangentEntityId,
                            type,
                            curve.CurveStationLength,
                            true);
                        curveCount++;
                        }
                    catch
                        {
                        curveFailed++;
                        }
                    }
                }
            else
                {
                // With automatic curves off, every curve primitive is reported as skipped, and the
                // tangents are left to meet at their shared point.
                for(int i=0;i<primitives.Count;i++)
                    if(primitives[i].IsCurve)curveFailed++;
                }

            // The view is widened in the same transaction, so the new profile and the view change
            // are committed together.
            if(expandProfileView)
                ExpandProfileViewForNewGeometry(view,alignment,primitives,frame);
            tr.Commit();
            }

        // Regenerates the drawing after the commit so the new profile and any changed view show at
        // once.
        doc.Editor.Regen();
        report=tangentCount.ToString(CultureInfo.InvariantCulture)+" tangent oluşturuldu."+Environment.NewLine
            +curveCount.ToString(CultureInfo.InvariantCulture)+" vertical curve otomatik oluşturuldu."
            +(curveFailed>0?Environment.NewLine+curveFailed.ToString(CultureInfo.InvariantCulture)+" curve Civil geometrik koşulları nedeniyle atlandı.":"");
        return newProfileId;
        }

    /// <summary>
    /// Writes the visible grid columns, in Columns collection order, and every non-new row to a
    /// file. A .csv name selects semicolon separators with quoting; any other extension gives
    /// tab-separated text.
    /// </summary>
    private void btnProfileTableExport_Click(object sender, EventArgs e)
    {
        if (profilGridView1 == null || profilGridView1.Columns.Count == 0)
        {
            MessageBox.Show("Dışarı aktarılacak profil tablosu bulunamadı.",
                "Profil Tablosu Export", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using (SaveFileDialog dlg = new SaveFileDialog())
        {
            dlg.Title = "Profil Tablosunu Dışarı Aktar";
            dlg.Filter = "Tab ayrımlı metin (*.txt)|*.txt|CSV (*.csv)|*.csv|Tüm dosyalar (*.*)|*.*";
            dlg.DefaultExt = "txt";
            dlg.AddExtension = true;
            dlg.FileName = "ProfilTablosu.txt";

            if (dlg.ShowDialog(this) != DialogResult.OK)
                return;

            bool csv = string.Equals(Path.GetExtension(dlg.FileName), ".csv", StringComparison.OrdinalIgnoreCase);
            string separator = csv ? ";" : "\t";
            List<string> lines = new List<string>();
            List<string> header = new List<string>();

            foreach (DataGridViewColumn col in profilGridView1.Columns)
            {
                if (!col.Visible)
                    continue;
                header.Add(EscapeExportValue(col.HeaderText, csv));
            }
            lines.Add(string.Join(separator, header.ToArray()));

            foreach (DataGridViewRow row in profilGridView1.Rows)
            {
                if (row.IsNewRow)
                    continue;

                List<string> values = new List<string>();
                foreach (DataGridViewColumn col in profilGridView1.Columns)
                {
                    if (!col.Visible)
                        continue;

                    object value = row.Cells[col.Index].Value;
                    // Cell values are formatted with the current culture, so decimal separators
                    // match what the grid shows.
                    values.Add(EscapeExportValue(value == null ? "" : Convert.ToString(value, CultureInfo.CurrentCulture), csv));
                }
                lines.Add(string.Join(separator, values.ToArray()));
            }

            try
            {
                // UTF8Encoding(true) writes a byte-order mark, which lets spreadsheet programs
                // detect UTF-8 for the Turkish characters. Write errors are reported in a message
                // box instead of being thrown.
                File.WriteAllLines(dlg.FileName, lines.ToArray(), new UTF8Encoding(true));
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Profil tablosu dışarı aktarılamadı." + Environment.NewLine + Environment.NewLine + ex.Message,
                    "Profil Tablosu Export", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            MessageBox.Show("Profil tablosu dışarı aktarıldı." + Environment.NewLine + dlg.FileName,
                "Profil Tablosu Export", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    /// <summary>
    /// In tab mode, tabs and line breaks become spaces so each row stays on one line. In CSV mode,
    /// a value containing ';', a quote or a line break is wrapped in quotes with inner quotes
    /// doubled, so a"b becomes "a""b". Null is written as an empty string.
    /// </summary>
    private string EscapeExportValue(string value, bool csv)
    {
        string result = value ?? "";
        if (!csv)
            return result.Replace("\t", " ").Replace("\r", " ").Replace("\n", " ");

        if (result.IndexOf(';') >= 0 || result.IndexOf('"') >= 0 || result.IndexOf('\r') >= 0 || result.IndexOf('\n') >= 0)
            return "\"" + result.Replace("\"", "\"\"") + "\"";
        return result;
    }

    /// <summary>
    /// Hides the editor while the user chooses the selection method, the profiles and the merge
    /// options. It then runs the merge and refreshes the target list. The finally block restores
    /// the window and its TopMost setting on every exit path, including cancels and errors.
    /// </summary>
    private void btnMergeSelectedProfiles_Click(object sender, EventArgs e)
        {
        bool previousTopMost=TopMost;
        try
            {
            // TopMost is cleared before hiding so that the AutoCAD prompts and dialogs opened next
            // are not covered by this form.
            TopMost=false;
            Hide();

            ProfileMergeSelectionSource source=ProfileMergeSelectionSourceSor();
            if(source==ProfileMergeSelectionSource.Cancel)
                {
                return;
                }

            List<SelectedProfileMergeItem> selected;
            if(source==ProfileMergeSelectionSource.Screen)
                {
                selected=ProfileMergeEkrandanSec();
                }
            else
                {
                List<SelectedProfileMergeItem> candidates=ProfileMergeTumProfilleriOku();
                selected=ProfileMergeListedenSec(candidates);
                }

            // A null selection means the user cancelled, so no message is shown. A list with fewer
            // than two profiles gets an explanation instead.
            if(selected==null || selected.Count<2)
                {
                if(selected!=null)
                    {
                    MessageBox.Show(
                        "Birleştirme için en az iki profil seçilmelidir.",
                        "Profilleri Birleştir",MessageBoxButtons.OK,MessageBoxIcon.Information);
                    }
                return;
                }

            SelectedProfileMergeOptions options;
            if(!SelectedProfileMergeOptionsSor(selected,out options))
                {
                return;
                }

            string result=SelectedProfilesMergeExecute(selected,options);
            MessageBox.Show(result,"Profilleri Birleştir",
                MessageBoxButtons.OK,MessageBoxIcon.Information);
            ProfileMergeHedefListeyiYenile(selected,options.TargetProfileId);
            }
        catch(System.Exception ex)
            {
            MessageBox.Show("Profiller birleştirilemedi."+Environment.NewLine+Environment.NewLine+ex.Message,
                "Profilleri Birleştir",MessageBoxButtons.OK,MessageBoxIcon.Error);
            }
        finally
            {
            // Restoring the window is wrapped in its own try so a failure here cannot replace the
            // result or error already reported.
            try
                {
                if(!this.IsDisposed)
                    {
                    TopMost=false;
                    Show();
                    TopMost=previousTopMost;
                    Activate();
                    BringToFront();
                    }
                }
            catch
                {
                }
            }
        }
    /// <summary>
    /// Shows a small modal dialog with list, screen and cancel buttons, and returns the chosen
    /// source. Closing the dialog any other way returns Cancel.
    /// </summary>
    private ProfileMergeSelectionSource ProfileMergeSelectionSourceSor()
        {
        // The button handlers write this captured local before closing the form; its value is used
        // only when the dialog result is OK.
        ProfileMergeSelectionSource accepted=ProfileMergeSelectionSource.Cancel;
        using(Form form=new Form())
            {
            form.Text="Profil Seçim Yöntemi";
            form.StartPosition=FormStartPosition.CenterScreen;
            form.FormBorderStyle=FormBorderStyle.FixedDialog;
            form.MaximizeBox=false;
            form.MinimizeBox=false;
            form.ShowInTaskbar=false;
            form.ClientSize=new Size(610,230);
            form.Font=SystemFonts.MessageBoxFont;

            System.Windows.Forms.Label lbl=new System.Windows.Forms.Label();
            lbl.Location=new Point(18,16);
            lbl.Size=new Size(574,54);
            lbl.Text="Birleştirilecek profilleri nasıl seçmek istiyorsunuz?"+Environment.NewLine
                +"Farklı güzergâhlardaki profiller de birlikte seçilebilir.";

            Button btnList=new Button();
            btnList.Location=new Point(18,86);
            btnList.Size=new Size(276,70);
            btnList.Text="LİSTEDEN SEÇ";

            Button btnScreen=new Button();
            btnScreen.Location=new Point(316,86);
            btnScreen.Size=new Size(276,70);
            btnScreen.Text="EKRANDAN SEÇ";

            Button btnCancel=new Button();
            btnCancel.Location=new Point(466,176);
            btnCancel.Size=new Size(126,36);
            btnCancel.Text="İptal";
            btnCancel.DialogResult=DialogResult.Cancel;

            btnList.Click+=delegate
                {
                accepted=ProfileMergeSelectionSource.List;
                form.DialogResult=DialogResult.OK;
                form.Close();
                };

            btnScreen.Click+=delegate
                {
                accepted=ProfileMergeSelectionSource.Screen;
                form.DialogResult=DialogResult.OK;
                form.Close();
                };

            form.Controls.Add(lbl);
            form.Controls.Add(btnList);
            form.Controls.Add(btnScreen);
            form.Controls.Add(btnCancel);
            form.CancelButton=btnCancel;

            // The dialog is shown through AutoCAD's ShowModalDialog, which makes it modal to the
            // AutoCAD main window.
            DialogResult result=Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(form);
            if(result!=DialogResult.OK)
                {
                return ProfileMergeSelectionSource.Cancel;
                }
            }

        return accepted;
        }

    }
}
