/*
 * Builds tunnel cross-section geometry and drives point grouping for a Windows Form hosted in
 * AutoCAD Civil 3D. lofter places two section polylines at one plan base point and turns each to
 * the value TunelSlope.rotation gives for algid at its station, unless vertical mode is on. It
 * lifts them to station-minus-reference elevations, blends a surface between them and slices it at
 * Z=0. The cut edges become a Region whose curves, ids, sizes and bounds are appended to shared
 * form lists. The button handlers collect grid rows, pick the vertical origin and pass COGO point
 * ids to NoktaListeleyici, while the grouping helpers split sorted distances into station
 * clusters, report clusters of fewer than three points, suggest a wider threshold and merge small
 * clusters into neighbours.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;
namespace _valmeTia
{
    /// <summary>
    /// Tünel tasarım ve blok etüd formunu temsil eden Windows Form sınıfı.
    /// </summary>
    public partial class TunelTuru : Form
    {
        /// <summary>
        /// İki kesit polyline'ı arasında karışım yüzeyi oluşturur, yüzeyi Z=0 düzleminde keser
        /// ve kesit eğrilerinden bir Region üretir.
        /// </summary>
        /// <param name="blkNo1">Polyline listesindeki ilk polyline'ın indeksi.</param>
        /// <param name="blkNo2">Polyline listesindeki ikinci polyline'ın indeksi.</param>
        /// <param name="km1">İlk kesitin istasyon değeri.</param>
        /// <param name="km2">İkinci kesitin istasyon değeri.</param>
        /// <param name="kmRef">Kesit yüksekliklerinden düşülen referans değer.</param>
        /// <param name="inTER">loftSec listesine eklenen aralık değeri.</param>
        /// <param name="r">Sıralı blok indeksi.</param>
        /// <param name="blkNO1">İlk kesit için kullanılan polyline indeksi.</param>
        /// <param name="blkNO2">Polyline indeksi.</param>
        /// <param name="algid">Dönüş açısını hesaplamak için kullanılan Alignment ID'si.</param>
        private void lofter(int blkNo1, int blkNo2, double km1, double km2, double kmRef, double inTER, int r, int blkNO1, int blkNO2, ObjectId algid)
        {
            // Both rotations stay zero in vertical mode. Otherwise each section is turned by the
            // value TunelSlope.rotation returns for algid at that section's own station, so the
            // two profiles can differ in angle.
            double rotation1 = 0.0;
            double rotation2 = 0.0;

            if (!vertical)
            {
                rotation1 = TunelSlope.rotation(algid, km1);
                rotation2 = TunelSlope.rotation(algid, km2);
            }
            else
            {
                rotation1 = 0.0;
                rotation2 = 0.0;
            }

            ObjectIdCollection surfaceProfCol = new ObjectIdCollection();
            Vector3d mvVector = new Vector3d(boidLoc[Math.Abs(sira[r])].X, boidLoc[Math.Abs(sira[r])].Y, 0.0);

            // The document lock is held for the whole transaction. tr is a form field, so the
            // finally block disposes it even when the region step returns early.
            using (AcadDoc.LockDocument())
            {
                tr = AcadDoc.Database.TransactionManager.StartTransaction();
                try
                {
                    Point3dCollection i3dc = new Point3dCollection();
                    Point3dCollection i3dc2 = new Point3dCollection();
                    Polyline tfcLongPolyline = null;
                    Polyline tfcLongPolyline2 = null;

                    Polyline transferPolyline = null;
                    Polyline transferPolyline2 = null;

                    ObjectId rgID = ObjectId.Null;
                    ObjectId srfID = ObjectId.Null;

                    // Both sections are moved by the same base point, boidLoc[sira[r]], so they
                    // share one plan position. Only their rotations and elevations differ. This
                    // line indexes with the absolute value of sira[r], as the rotation centre
                    // does.
                    var p10 = (Polyline)((Autodesk.AutoCAD.DatabaseServices.Entity)polyAll[blkNO1])
                        .GetTransformedCopy(Matrix3d.Displacement(boidLoc[Math.Abs(sira[r])].GetAsVector()));

                    // Rotation is applied after the displacement and about the same base point, so
                    // each profile turns in place around the section origin rather than around the
                    // drawing origin.
                    transferPolyline = (Polyline)((Autodesk.AutoCAD.DatabaseServices.Entity)p10)
                        .GetTransformedCopy(Matrix3d.Rotation(rotation1, Vector3d.ZAxis, boidLoc[Math.Abs(sira[r])]));

                    var p20 = (Polyline)((Autodesk.AutoCAD.DatabaseServices.Entity)polyAll[blkNo2])
                        .GetTransformedCopy(Matrix3d.Displacement(boidLoc[Math.Abs(sira[r])].GetAsVector()));

                    transferPolyline2 = (Polyline)((Autodesk.AutoCAD.DatabaseServices.Entity)p20)
                        .GetTransformedCopy(Matrix3d.Rotation(rotation2, Vector3d.ZAxis, boidLoc[Math.Abs(sira[r])]));

                    // Elevation stacks the profiles along Z by station relative to kmRef. For
                    // example, km1=1250, km2=1260 and kmRef=1250 put the profiles at Z=0 and Z=10,
                    // so the later slice at Z=0 lies on the first profile's level.
                    transferPolyline.Elevation = km1 - kmRef;
                    transferPolyline2.Elevation = km2 - kmRef;
                    transferPolyline.ColorIndex = 130;
                    transferPolyline2.ColorIndex = 150;
                    transferPolyline.LineWeight = LineWeight.LineWeight200;
                    transferPolyline2.LineWeight = LineWeight.LineWeight200;

                    // Both profiles are appended to the current space and registered with the
                    // transaction. They are erased again once the slice has produced its edges.
                    BlockTable blocktable1 = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                    BlockTableRecord btr1 = tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;

                    btr1.AppendEntity(transferPolyline);
                    btr1.AppendEntity(transferPolyline2);

                    tr.AddNewlyCreatedDBObject(transferPolyline, true);
                    tr.AddNewlyCreatedDBObject(transferPolyline2, true);

                    LoftedSurface loftSrf;

                    try
                    {
                        LoftProfile loftProf1 = new LoftProfile(transferPolyline);
                        LoftProfile loftProf2 = new LoftProfile(transferPolyline2);
                        
                        LoftProfile[] loftProfiles = new LoftProfile[] { loftProf1, loftProf2 };

                        // The blend surface joining the two profiles is opened for write because
                        // it is sliced and erased later. The as-cast yields null when the object
                        // is not a LoftedSurface.
                        ObjectId srfId = Autodesk.AutoCAD.DatabaseServices.Surface.CreateBlendSurface(
                            loftProf1, loftProf2,
                            new BlendOptions(),
                            true
                        );

                        loftSrf = tr.GetObject(srfId, OpenMode.ForWrite) as LoftedSurface;
                    }
                    catch (Exception)
                    {
                        
                        LoftProfile loftProf1 = new LoftProfile(transferPolyline);
                        LoftProfile loftProf2 = new LoftProfile(transferPolyline2);
                        
                        LoftProfile[] loftProfiles = new LoftProfile[] { loftProf1, loftProf2 };

                        ObjectId srfId = Autodesk.AutoCAD.DatabaseServices.Surface.CreateBlendSurface(
                            loftProf1, loftProf2,
                            new BlendOptions(),
                            true
                        );

                        loftSrf = tr.GetObject(srfId, OpenMode.ForWrite) as LoftedSurface;
                    }

                    Autodesk.AutoCAD.DatabaseServices.Region loftRegion = null;
                    ObjectIdCollection ProfCol = new ObjectIdCollection();
                    double elevation = 0.0;
                    // The cutting plane is horizontal at Z=elevation. Edges are later matched
                    // against this same value, so changing one without the other yields no curves.
                    Plane boundingPlane = new Plane(new Point3d(0.0, 0.0, elevation), Vector3d.ZAxis);

                    try
                    {
                        // SliceByPlane splits the surface in two. Only the negative half is read,
                        // through a Brep, and its edges lying in the plane form the section
                        // outline.
                        SurfaceSliceResults sliceResult = loftSrf.SliceByPlane(boundingPlane);
                        using (var sliceSurface = sliceResult.NegativeHalfSurface)
                        {
                            using (var sliceSurface2 = sliceResult.NewSurface)
                            {
                                using (var srfBrep = new Autodesk.AutoCAD.BoundaryRepresentation.Brep(sliceResult.NegativeHalfSurface))
                                {
                                    BlockTableRecord btr = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                                    // An edge is kept only when both of its end vertices are
                                    // within 1e-12 of the plane, so only edges lying on the cut
                                    // are taken. Each kept edge is converted from its native
                                    // geometry curve into a database Curve.
                                    var SurfaceCurves = srfBrep.Edges
                                                    .Where(e => Math.Abs(e.Vertex1.Point.Z - elevation) < 1e-12
                                                             && Math.Abs(e.Vertex2.Point.Z - elevation) < 1e-12)
                                                    .Select(e => Curve.CreateFromGeCurve(
                                                        ((Autodesk.AutoCAD.Geometry.ExternalCurve3d)e.Curve).NativeCurve));
                                    DBObjectCollection crvCol = new DBObjectCollection();
                                    ProfCol.Clear();
                                    // Each cut curve is coloured with index 1, added to the
                                    // current space, and collected both as an object in crvCol and
                                    // as an id in ProfCol. crvCol later feeds
                                    // Region.CreateFromCurves.
                                    foreach (var curve in SurfaceCurves)
                                    {
                                        curve.ColorIndex = 1;
                                        crvCol.Add(curve);
                                        btr.AppendEntity(curve);
                                        tr.AddNewlyCreatedDBObject(curve, true);
                                        ProfCol.Add(curve.Id);
                                        // Test: X ve Y 0'da iken Z'de hit noktasini hesapla
                                        // GetClosestPointTo(0,0,0) X=Y=0 noktasina en yakin hit point'i verir.
                                        Point3d _zTestPt = new Point3d(0.0, 0.0, 0.0);
                                        Point3d _zTestHit = curve.GetClosestPointTo(_zTestPt, false);
                                        double _zTestDist = _zTestHit.DistanceTo(_zTestPt);
                                    }

                                    // These four lists grow together by one entry per successful
                                    // slice, so one index refers to one section in dbOCOL,
                                    // dbOCOLid, loftSec and dbOCOLnum. The early returns below
                                    // happen after these appends but before loftSecid, LoUP and
                                    // LoDOWN are filled.
                                    dbOCOL.Add(crvCol);
                                    dbOCOLid.Add(ProfCol);
                                    loftSec.Add(inTER);
                                    dbOCOLnum.Add(r);

                                    // The blend surface and both profiles are erased once their
                                    // edges have been copied. The Brep is still used below for the
                                    // section size.
                                    loftSrf.Erase();
                                    transferPolyline.Erase();
                                    transferPolyline2.Erase();

                                    // Width and height are the X and Y spans of the Brep bounding
                                    // box of the negative half surface, not of the region built
                                    // afterwards.
                                    loftWidth.Add(srfBrep.BoundBlock.GetMaximumPoint().X -
                                                    srfBrep.BoundBlock.GetMinimumPoint().X);
                                    loftHeight.Add(srfBrep.BoundBlock.GetMaximumPoint().Y -
                                                    srfBrep.BoundBlock.GetMinimumPoint().Y);

                                    Point3d tp0111 = new Point3d(568811.9199, 4460524.0314, 0);
                                    Point3dCollection yeni = new Point3dCollection();
                                    System.IntPtr gg111 = IntPtr.Zero;
                                    System.IntPtr gg1222 = IntPtr.Zero;

                                    // CreateFromCurves builds regions from closed loops of the cut
                                    // curves. A runtime error or an empty result sets
                                    // _regionInvalidInputDetected and its context, then prints a
                                    // warning with the tolerance text from textBox1. The method
                                    // then returns without a commit, so disposing the transaction
                                    // discards this call's database changes.
                                    DBObjectCollection regCol = null;
                                    try 
                                    { 
                                        regCol = Autodesk.AutoCAD.DatabaseServices.Region.CreateFromCurves(crvCol); 
                                    }

                                    catch (Autodesk.AutoCAD.Runtime.Exception loftRgEx)
                                    {
                                        _regionInvalidInputDetected = true;
                                        _regionInvalidInputContext = $"Loft kesit Region: {loftRgEx.ErrorStatus}, tolerans={textBox1.Text} m";
                                        ed.WriteMessage($"\nUYARI: {_regionInvalidInputContext}\n");
                                        return;
                                    }

                                    if (regCol == null || regCol.Count == 0)
                                    {
                                        _regionInvalidInputDetected = true;
                                        _regionInvalidInputContext = "Loft kesit Region üretilemedi, tolerans=" + textBox1.Text + " m";
                                        ed.WriteMessage($"\nUYARI: {_regionInvalidInputContext}\n");
                                        return;
                                    }
                                    // Only the first region in regCol is added to the drawing. Its
                                    // id goes to loftSecid, and the max and min corners of its
                                    // bounds go to LoUP and LoDOWN.
                                    Autodesk.AutoCAD.DatabaseServices.Region curve111 = new Autodesk.AutoCAD.DatabaseServices.Region();
                                    curve111 = (Autodesk.AutoCAD.DatabaseServices.Region)regCol[0];
                                    BlockTable blocktable3 = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                                    BlockTableRecord btr11 = tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;
                                    btr11.AppendEntity(curve111);
                                    tr.AddNewlyCreatedDBObject(curve111, true);
                                    loftSecid.Add(curve111.Id);

                                    Extents3d? ex = curve111.Bounds;
                                    LoUP.Add(ex.Value.MaxPoint);
                                    LoDOWN.Add(ex.Value.MinPoint);
                                }
                            }
                        }
                        // The commit is reached only when every step of the slice path has
                        // succeeded.
                        tr.Commit();
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception eo) when (eo.ErrorStatus == (Autodesk.AutoCAD.Runtime.ErrorStatus)551)
                    {
                        ed.WriteMessage("\n" + txt47 + ", " + eo);
                    }
                    catch (Exception Eo)
                    {
                        ed.WriteMessage("\n" + Eo.Message + ", " + Eo);
                    }
                }
                finally
                {
                    tr.Dispose();
                }
            }
        }
        

        /// <summary>
        /// Verilen iki nokta arasındaki açıyı hesaplar (radyan cinsinden).
        /// </summary>
        /// <param name="a">İlk nokta.</param>
        /// <param name="b">İkinci nokta.</param>
        /// <returns>İki nokta arasındaki açı (radyan).</returns>
        private static double angler(Point3d a, Point3d b)
        {
            // The slope angle of the line from a to b comes from Math.Atan, so the result lies
            // between -π/2 and π/2 and the same angle is returned for opposite directions. For
            // example, b=(1,1) and b=(-1,-1) from a=(0,0) both give π/4. Equal X values return π
            // rounded to six places times 0.5, about 1.570796, instead of dividing by zero.
            double aX = a.X;
            double aY = a.Y;
            double bX = b.X;
            double bY = b.Y;
            double ang = 0;
            double negAng = 1;
            if ((bX - aX) == 0)
            {
                ang = Convert.ToDouble(Math.Round(Math.PI, 6)) * 0.5;
            }
            else
            {
                ang = Math.Atan((bY - aY) / (bX - aX));
            }

            return ang;
        }

        /// <summary>
        /// Verilen iki nokta arasındaki açının hangi çeyrekte olduğunu belirler ve metin hizalama noktasını döndürür.
        /// </summary>
        /// <param name="a">İlk nokta (başlangıç).</param>
        /// <param name="b">İkinci nokta (bitiş).</param>
        /// <returns>Metin hizalama noktası (MiddleLeft veya MiddleRight).</returns>
        private static AttachmentPoint direc(Point3d a, Point3d b)
        {
            // The first matching branch wins. b to the right of a gives MiddleRight, and b to the
            // left gives MiddleLeft. With equal X, b above or at a gives MiddleRight and b below
            // gives MiddleLeft. For example, a=(0,0) and b=(3,-2) fall to the last branch and give
            // MiddleRight.
            double aX = a.X;
            double aY = a.Y;
            double bX = b.X;
            double bY = b.Y;
            double negAng = 1;

            AttachmentPoint retAttPnt = default(AttachmentPoint);

            if ((bX - aX) >= 0 && (bY - aY) >= 0)
            {
                retAttPnt = AttachmentPoint.MiddleRight;
            }
            else if ((bX - aX) <= 0 && (bY - aY) >= 0)
            {
                retAttPnt = AttachmentPoint.MiddleLeft;
            }
            else if ((bX - aX) <= 0 && (bY - aY) <= 0)
            {
                retAttPnt = AttachmentPoint.MiddleLeft;
            }
            else if ((bX - aX) >= 0 && (bY - aY) <= 0)
            {
                retAttPnt = AttachmentPoint.MiddleRight;
            }
            return retAttPnt;
        }

        /// <summary>
        /// Tümünü Üret veya modelleme butonuna tıklandığında bu metot tetiklenir. Kesit modelleme işlemini başlatır.
        /// </summary>
        private void button2_Click(object sender, EventArgs e)
        {
            // Settings are saved and runerButton is set to 2 first. definedRows is then rebuilt,
            // so it holds only this run's rows.
            SaveTunnelDwgSettings();
            runerButton = 2;

            definedRows.Clear();

            // In vertical mode this prompts for the vertical origin before points are processed.
            // Otherwise it does nothing.
            dikeyYapiOrjiniClick();

            // The last grid row is skipped, since it is the new-row placeholder. An empty cell in
            // column 2 is added as an empty string.
            for (int o = 0; o < dataGridView2.Rows.Count - 1; o++)
            {
                definedRows.Add(Convert.ToString(dataGridView2[2, o].Value));
            }

            // Every COGO point id in the active Civil document is passed here, whereas
            // objectSelection passes only the picked points.
            NoktaListeleyici(Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument.GetAllPointIds());
        }

        /// <summary>
        /// Nesne seçimi yapar.
        /// </summary>
        private void objectSelection()
        {
            // The DxfCode.Start filter on AECC_COGO_POINT restricts the interactive pick to COGO
            // points.
            var pointFilter = new TypedValue[1]
{
                new TypedValue((int)DxfCode.Start, "AECC_COGO_POINT")
};
            SelectionFilter filter = new SelectionFilter(pointFilter);
            PromptSelectionResult selObjectIDs = ed.GetSelection(filter);
            if (selObjectIDs.Status == PromptStatus.OK)
            {
                using (AcadDoc.LockDocument())
                {
                    str = AcadDoc.Database.TransactionManager.StartTransaction();
                    try
                    {
                        ObjectId[] allPtIDs = selObjectIDs.Value.GetObjectIds();
                        ObjectIdCollection allPointIds = new ObjectIdCollection(allPtIDs);
                        // LoadPolysFromTable runs inside the str transaction. NoktaListeleyici is
                        // called after the commit but while the document is still locked.
                        LoadPolysFromTable(str);
                        str.Commit();
                        NoktaListeleyici(allPointIds);
                    }
                    finally
                    {
                        str.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// DİKEY YAPI ORJİNİ butonuna tıklanıldığında bu metot tetiklenir. Dikey hizalama orjinini belirler.
        /// </summary>
        private void dikeyYapiOrjiniClick()
        {
            // Only vertical mode prompts for the origin. Without it, verticalOrjin is left
            // unchanged.
            if (vertical)
            {
                try
                {
                    // Kullanıcıdan bir nokta seçmesini isteyen istem
                    PromptPointOptions pointOptions = new PromptPointOptions("\nEkranda bir noktaya tıklayın:");
                    PromptPointResult pointResult = ed.GetPoint(pointOptions);

                    // Eğer kullanıcı bir nokta seçtiyse, değer döndür
                    if (pointResult.Status == PromptStatus.OK)
                    {
                        Point3d selectedPoint = pointResult.Value; // Seçilen nokta
                        Alignment mainAlignment = null;
                        Autodesk.Civil.DatabaseServices.Profile mainProfile = null;
                        double profileElevation = selectedPoint.Z;

                        // With exactly one profile selected in listBox2, the picked X and Y are
                        // converted to a station on the alignment chosen in listBox1. The
                        // elevation there on the chosen profile, rounded to kotPrz decimals,
                        // replaces the pick's Z. If that lookup throws AccessViolationException,
                        // the pick's Z is kept.
                        if (listBox2.SelectedItems.Count == 1)
                        {
                            try
                            {
                                using (AcadDoc.LockDocument())
                                {
                                    strCOGO = AcadDoc.Database.TransactionManager.StartTransaction();
                                    try
                                    {
                                        mainAlignment = strCOGO.GetObject(CivDoc.GetAlignmentIds()[listBox1.SelectedIndex], OpenMode.ForWrite) as Alignment;
                                        mainProfile = strCOGO.GetObject(mainAlignment.GetProfileIds()[listBox2.SelectedIndex], OpenMode.ForWrite) as Autodesk.Civil.DatabaseServices.Profile;
                                        double stationValue = double.NaN;
                                        double offsetValue = double.NaN;
                                        mainAlignment.StationOffset(selectedPoint.X, selectedPoint.Y, ref stationValue, ref offsetValue);
                                        profileElevation = Math.Round(mainProfile.ElevationAt(stationValue), kotPrz);
                                        strCOGO.Commit();
                                    }
                                    finally
                                    {
                                        strCOGO.Dispose();
                                    }
                                }
                            }
                            catch (AccessViolationException) { }
                        }

                        // Kullanıcıdan onay iste
                        PromptKeywordOptions confirmationOptions = null;
                        if (listBox2.SelectedItems.Count == 1)
                        {
                            confirmationOptions = new PromptKeywordOptions($"\nSeçilen Profilden Belirlenen Kot Değeri: {profileElevation} Kabul ediyor musunuz? (Yes/No): " + "\n");
                        }
                        else
                        {
                            confirmationOptions = new PromptKeywordOptions($"\nSeçilen Noktada Kot Değeri: {selectedPoint.Z} Kabul ediyor musunuz? (Yes/No): " + "\n");
                        }
                        confirmationOptions.Keywords.Add("Y");
                        confirmationOptions.Keywords.Add("N");
                        // AllowNone lets the user press Enter. In that case newElevation stays at
                        // the picked Z, not at the profile elevation. With profile elevation
                        // 102.35 and pick Z 0, Enter gives 0, Y gives 102.35 and N gives the typed
                        // value.
                        confirmationOptions.AllowNone = true;

                        PromptResult confirmationResult = ed.GetKeywords(confirmationOptions);
                        double newElevation = selectedPoint.Z;

                        // Eğer kullanıcı "No" derse, yeni bir kot değeri iste
                        if (confirmationResult.Status == PromptStatus.OK && confirmationResult.StringResult == "N")
                        {
                            PromptDoubleOptions elevationOptions = new PromptDoubleOptions("\nYeni kot değerini girin:");
                            elevationOptions.AllowNegative = true;  // Negatif değerlere izin ver
                            elevationOptions.AllowZero = true;      // Sıfıra izin ver

                            PromptDoubleResult elevationResult = ed.GetDouble(elevationOptions);

                            if (elevationResult.Status == PromptStatus.OK)
                            {
                                newElevation = elevationResult.Value; // Kullanıcının girdiği yeni Z değeri
                            }
                            else
                            {
                                ed.WriteMessage("\nGeçersiz kot değeri girdiniz. İşlem iptal edildi.");
                                return;
                            }
                        }
                        else if (confirmationResult.Status == PromptStatus.OK && confirmationResult.StringResult == "Y")
                        {
                            newElevation = profileElevation; // Kullanıcı "Yes" derse mevcut Z değerini kullan
                        }

                        // Yeni nokta
                        Point3d newPoint = new Point3d(selectedPoint.X, selectedPoint.Y, newElevation);
                        // The origin keeps the picked X and Y and takes only the chosen elevation
                        // as Z.
                        verticalOrjin = newPoint;
                    }
                    else
                    {
                        // Kullanıcı nokta seçmediyse veya iptal ettiyse
                        ed.WriteMessage("\nNokta seçme işlemi iptal edildi.");
                    }
                }
                catch (Exception ex)
                {
                    // Hata varsa bir mesaj göster
                    ed.WriteMessage($"\nHata: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Kullanıcıdan bir nokta seçmesini ister ve verticalOrjin değerini günceller.
        /// </summary>
        private void noktaPressTake()
        {
            // Unlike dikeyYapiOrjiniClick, the picked point is stored as it is, Z included, with
            // no profile lookup or confirmation. The result is reported through yaz.
            if (vertical)
            {
                try
                {
                    // Kullanıcıdan bir nokta seçmesini isteyen istem
                    PromptPointOptions pointOptions = new PromptPointOptions("\nEkranda bir noktaya tıklayın:");
                    PromptPointResult pointResult = ed.GetPoint(pointOptions);

                    // Eğer kullanıcı bir nokta seçtiyse, değer döndür
                    if (pointResult.Status == PromptStatus.OK)
                    {
                        Point3d selectedPoint = pointResult.Value; // Seçilen nokta
                        verticalOrjin = pointResult.Value;

                        // Seçilen noktayı yazdır
                        yaz($"\nEksen Noktası: X={selectedPoint.X}, Y={selectedPoint.Y}, Z={selectedPoint.Z}");
                    }
                    else
                    {
                        // Kullanıcı nokta seçmediyse veya iptal ettiyse
                        yaz("\nNokta seçme işlemi iptal edildi.");
                    }
                }
                catch (Exception ex)
                {
                    // Hata varsa bir mesaj göster
                    yaz("\nHata: " + ex.Message);
                }
            }
        }

        private void button3_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Blok etüd etme butonu tıklandığında çalışır. dgvStart() metodunu çalıştırır.
        /// </summary>
        private void button4_Click(object sender, EventArgs e)
        {
            dgvStart();
        }


        private void dataGridView1_SelectionChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Tablodaki bir hücreye tıklandığında blok adını blckName değişkenine atar.
        /// </summary>
        private void dataGridView1_Click(object sender, EventArgs e)
        {
            // Nothing happens unless gridRun is set. enteredCheck runs before the name is read.
            if (gridRun)
            {
                enteredCheck();
                if (dataGridView1.SelectedCells.Count > 0)
                {
                    // blckName is read from column 1 of the row that holds the first selected
                    // cell, whichever column was clicked.
                    int selectedrowindex = dataGridView1.SelectedCells[0].RowIndex;
                    DataGridViewRow selectedRow = dataGridView1.Rows[selectedrowindex];
                    blckName = dataGridView1[1, selectedrowindex].Value.ToString();
                }
            }
        }


        /// <summary>
        /// Form kapandığında ayarları kaydeder ve kayıt zamanlayıcısını kapatır.
        /// </summary>
        private void TunelTuru_FormClosed(object sender, System.Windows.Forms.FormClosedEventArgs e)
        {
            // The timer is stopped before the final save, so it does not tick again during it. It
            // is then disposed and set to null, so later null checks see no timer.
            if (_tunnelSettingsSaveTimer != null)
                _tunnelSettingsSaveTimer.Stop();
            SaveTunnelDwgSettings();
            if (_tunnelSettingsSaveTimer != null)
            {
                _tunnelSettingsSaveTimer.Dispose();
                _tunnelSettingsSaveTimer = null;
            }
        }

        /// <summary>
        /// Sıralanmış mesafelerden stasyon kümelerini threshold ile üretir.
        /// </summary>
        private List<List<int>> BuildStationGroups(List<double> sortedDistances, double threshold)
        {
            // The sorted distances are walked in order, and a new group starts whenever the step
            // from the previous value exceeds threshold. Groups therefore chain, and their ends
            // may lie more than threshold apart. For example, [0, 0.3, 0.5, 5, 5.2] with threshold
            // 0.5 gives index groups {0,1,2} and {3,4}.
            List<List<int>> result = new List<List<int>>();
            if (sortedDistances == null || sortedDistances.Count == 0)
                return result;

            List<int> currentGroup = new List<int> { 0 };

            for (int i = 1; i < sortedDistances.Count; i++)
            {
                if (sortedDistances[i] - sortedDistances[i - 1] <= threshold)
                {
                    currentGroup.Add(i);
                }
                else
                {
                    result.Add(currentGroup);
                    currentGroup = new List<int> { i };
                }
            }
            // The last open group is added after the loop, so any non-empty input yields at least
            // one group.
            result.Add(currentGroup);
            return result;
        }

        /// <summary>
        /// 3'ten az noktalı grupları bulur ve komşu gruplara olan aralıklarını hesaplar.
        /// </summary>
        private List<GroupingIssueInfo> FindGroupingIssues(List<List<int>> groups, List<double> sortedDistances, double alignmentStartStationValue)
        {
            // Each group of one or two points is reported with its index and size. Its station is
            // the mean distance plus alignmentStartStationValue, and its gaps to neighbouring
            // groups are included. A missing neighbour leaves the gap at double.MaxValue.
            List<GroupingIssueInfo> issues = new List<GroupingIssueInfo>();

            for (int g = 0; g < groups.Count; g++)
            {
                if (groups[g].Count >= 3) continue;

                double groupSum = 0;
                foreach (int idx in groups[g]) groupSum += sortedDistances[idx];

                double gapPrevious = double.MaxValue;
                double gapNext = double.MaxValue;

                // For example, distances [0, 0.2, 0.4, 3, 6, 6.1, 6.2] grouped as {0,1,2}, {3},
                // {4,5,6} with start 100 report group 1 at station 103, with gapPrevious 2.6 and
                // gapNext 3.
                if (g > 0)
                {
                    int prevMax = groups[g - 1][groups[g - 1].Count - 1];
                    int currMin = groups[g][0];
                    gapPrevious = sortedDistances[currMin] - sortedDistances[prevMax];
                }

                if (g < groups.Count - 1)
                {
                    int currMax = groups[g][groups[g].Count - 1];
                    int nextMin = groups[g + 1][0];
                    gapNext = sortedDistances[nextMin] - sortedDistances[currMax];
                }

                issues.Add(new GroupingIssueInfo
                {
                    GroupIndex = g,
                    PointCount = groups[g].Count,
                    Station = alignmentStartStationValue + (groupSum / groups[g].Count),
                    GapPrevious = gapPrevious,
                    GapNext = gapNext
                });
            }

            return issues;
        }

        /// <summary>
        /// 3'ten küçük grupların en yakın komşuya olan mesafesini aşacak en küçük toleransı hesaplar.
        /// </summary>
        private double SuggestGroupingTolerance(double currentThreshold, List<GroupingIssueInfo> issues)
        {
            // The largest of the per-issue smaller gaps is taken. Issues with no neighbour on
            // either side contribute nothing, because their minimum stays double.MaxValue.
            double needed = currentThreshold;
            foreach (GroupingIssueInfo issue in issues)
            {
                double smallest = Math.Min(issue.GapPrevious, issue.GapNext);
                if (!double.IsInfinity(smallest) && smallest != double.MaxValue && smallest > needed)
                    needed = smallest;
            }
            // The tiny addition pushes a gap that is already on a tenth up to the next tenth. For
            // example, a needed value of 2.6 gives ceiling(26.000001)/10 = 2.7. If the result is
            // not above currentThreshold, one tenth is added to the threshold before rounding, so
            // the suggestion always grows.
            double suggested = Math.Ceiling((needed + 0.0000001) * 10.0) / 10.0;
            if (suggested <= currentThreshold)
                suggested = Math.Ceiling((currentThreshold + 0.1) * 10.0) / 10.0;
            return suggested;
        }

        /// <summary>
        /// 3'ten az noktalı grupları, aralığı daha küçük olan komşu gruba katar;
        /// değişiklik kalmayana kadar tekrarlar.
        /// </summary>
        private List<List<int>> RedistributeSmallGroups(List<List<int>> originalGroups, List<double> sortedDistances)
        {
            // The groups are deep-copied, so the caller's lists are not changed by the merges.
            List<List<int>> current = new List<List<int>>(originalGroups.Select(g => new List<int>(g)));

            bool changed;
            do
            {
                changed = false;

                // Each pass merges only the first group of fewer than three points and then
                // restarts the scan. Every merge removes one group, so the loop ends.
                for (int i = 0; i < current.Count; i++)
                {
                    if (current[i].Count >= 3) continue;

                    double gapPrev = double.MaxValue;
                    double gapNext = double.MaxValue;

                    if (i > 0)
                    {
                        int prevMax = current[i - 1][current[i - 1].Count - 1];
                        int currMin = current[i][0];
                        gapPrev = sortedDistances[currMin] - sortedDistances[prevMax];
                    }
                    if (i < current.Count - 1)
                    {
                        int currMax = current[i][current[i].Count - 1];
                        int nextMin = current[i + 1][0];
                        gapNext = sortedDistances[nextMin] - sortedDistances[currMax];
                    }

                    // A small group joins its previous neighbour when that gap is not larger, or
                    // when it is the last group. Otherwise it joins the next one. For example,
                    // {0,1,2}, {3}, {4,5,6} with gaps 2.6 and 3 becomes {0,1,2,3}, {4,5,6}.
                    if (i > 0 && (gapPrev <= gapNext || i == current.Count - 1))
                    {
                        current[i - 1].AddRange(current[i]);
                        // Sorting keeps each group's indices ascending, so its first and last
                        // entries stay its minimum and maximum for later gap checks.
                        current[i - 1].Sort();
                        current.RemoveAt(i);
                    }
                    else if (i < current.Count - 1)
                    {
                        current[i + 1].AddRange(current[i]);
                        current[i + 1].Sort();
                        current.RemoveAt(i);
                    }
                    else
                    {
                        // This is reached only when a single group remains and it has fewer than
                        // three points. changed stays false, so redistribution stops with that
                        // group kept.
                        break;
                    }

                    changed = true;
                    break;
                }

            } while (changed);

            return current;
        }
    }
}
