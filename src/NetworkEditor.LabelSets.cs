/*
 * Positions and restyles the annotation entities tied to manhole block references and pipe
 * Polyline3d objects, all inside a transaction the caller supplies and commits. For a manhole, the
 * BacaTable row found by the block's handle string gives the circle, leader line and MText ids.
 * The repositioning methods move the circle out from the block, draw the leader from the circle
 * edge to the block, then hand text rotation and placement to helpers. For a pipe, the BoruRecord
 * handle strings locate the polyline and its labels, which are offset from the pipe ends and
 * midpoint by style values and turned to the pipe direction. When
 * InfraDrawStyleContext.IsIllerBankasi is set, the override methods run last and rewrite
 * positions, rotations and some contents, so they depend on the general placement having run
 * first.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using System.Linq;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;


namespace _valmeTia
{
    public static partial class NetworkEditor
    {
        /// <summary>
        /// Restyles an already placed manhole label set: the Kapak text sits above the circle, the
        /// name text is unrotated, and the AkarKotSummary text gets a surface elevation and sits
        /// below the circle. It returns silently at any missing link (row, record, circle), so it
        /// is safe to call for blocks with no table entry.
        /// </summary>
        private static void ApplyIllerBankasiBacaInfoOverride(Database db, Transaction tr, RelationalTableManager mgr, ObjectId bacaId, bool preserveTransform = false)
        {
            string bacaHandle = DbHandleUtils.ToHandleString(bacaId);
            int row = BacaTable.FindRowByBacaHandleString(db, tr, mgr, bacaHandle);
            // The row lookup reports a missing handle as a value of zero or less, so such a block
            // is left untouched.
            if (row <= 0) return;

            BacaRecord rec = BacaTable.GetRecord(db, tr, mgr, row);
            if (rec == null) return;
            // Every placement below is measured from the circle, so nothing can be done without
            // it.
            if (rec.CemberId.IsNull) return;

            Circle c = tr.GetObject(rec.CemberId, OpenMode.ForRead) as Circle;
            if (c == null) return;

            if (!rec.KapakMtextId.IsNull)
            {
                MText k = tr.GetObject(rec.KapakMtextId, OpenMode.ForWrite) as MText;
                if (k != null)
                {
                    // The gap scales with text height, e.g. height 2.0 gives 0.3, so the text's
                    // bottom middle sits at Center.Y + Radius + 0.3.
                    double h = k.TextHeight * 0.15;
                    Point3d p = c.Center + Vector3d.YAxis * (c.Radius + h);
                    k.Location = p;
                    k.Rotation = 0.0;
                    // BottomCenter makes Location the bottom middle of the text, so the text grows
                    // upward, away from the circle.
                    k.Attachment = AttachmentPoint.BottomCenter;
                }
            }

            if (!rec.BacaAdiMtextId.IsNull)
            {
                MText t = tr.GetObject(rec.BacaAdiMtextId, OpenMode.ForWrite) as MText;
                if (t != null)
                {
                    // Only the rotation is reset; the name text keeps whatever location it already
                    // has.
                    t.Rotation = 0.0;
                }
            }

            if (!rec.AkarKotSummaryMtextId.IsNull)
            {
                MText s = tr.GetObject(rec.AkarKotSummaryMtextId, OpenMode.ForWrite) as MText;
                if (s != null)
                {
                    BlockReference br = tr.GetObject(bacaId, OpenMode.ForRead) as BlockReference;
                    if (br != null)
                    {
                        Point3d bacaPos = br.Position;
                        // The null-conditional yields null when no form is current, and then this
                        // block changes neither the contents nor the position.
                        double? topZ = SubStructures.CurrentForm?.TryGetTopSurfaceZ(bacaPos);
                        if (topZ.HasValue)
                        {
                            // InfraNumberFormat.Elev writes the top surface Z at the block's
                            // position as the summary text.
                            s.Contents = InfraNumberFormat.Elev(topZ.Value);

                            double yOffset = s.TextHeight * 0.2;
                            Point3d p = c.Center - Vector3d.YAxis * (c.Radius + yOffset);
                            // With preserveTransform the contents are refreshed but the user's
                            // position, rotation and attachment are kept here.
                            if (!preserveTransform)
                            {
                                s.Location = p;
                                s.Rotation = 0.0;
                                s.Attachment = AttachmentPoint.TopCenter;
                            }
                        }
                    }
                }

                // This block runs whenever the id is set, whatever topZ or preserveTransform was,
                // so the location, rotation and attachment the summary text ends with come from
                // here: Radius + 0.15 × height below the center, hung from its top middle.
                if (!rec.AkarKotSummaryMtextId.IsNull)
                {
                    MText t = tr.GetObject(rec.AkarKotSummaryMtextId, OpenMode.ForWrite) as MText;
                    if (t != null)
                    {
                        double h = t.TextHeight * 0.15;
                        Point3d p = c.Center - Vector3d.YAxis * (c.Radius + h);
                        t.Location = p;
                        t.Rotation = 0.0;
                        // İller Bankası Akar kot: daire altında üst orta hizalı
                        t.Attachment = AttachmentPoint.TopCenter;
                    }
                }
            }
        }

        /// <summary>
        /// Applies the same above-circle Kapak placement as the override above, and also rewrites
        /// the Kapak contents from the record's KapakKotZ. The record is fetched by block id
        /// instead of by handle-string row.
        /// </summary>
        private static void ApplyIllerBankasi_BacaBilgiSeti(Database db, Transaction tr, RelationalTableManager mgr, ObjectId bacaId)
        {
            BacaRecord rec = BacaTable.GetRecordByBacaId(db, tr, mgr, bacaId);
            if (rec == null) return;
            if (rec.CemberId.IsNull) return;

            Circle c = tr.GetObject(rec.CemberId, OpenMode.ForRead) as Circle;
            if (c == null) return;

            if (!rec.KapakMtextId.IsNull)
            {
                MText k = tr.GetObject(rec.KapakMtextId, OpenMode.ForWrite) as MText;
                if (k != null)
                {
                    // With text height 2.0 the gap is 0.3, so the text's bottom middle sits 0.3
                    // above the top of the circle.
                    double h = k.TextHeight;
                    double yOffset = h * 0.15;
                    Point3d p = c.Center + Vector3d.YAxis * (c.Radius + yOffset);

                    // Kapak kotu ( -3.002 ) ve yaziyi iller bankasi stilinde hazirla
                    k.Contents = string.Format("({0:0.000})", rec.KapakKotZ);
                    // The format gives three decimals in parentheses, e.g. 12.3456 becomes
                    // "(12.346)"; string.Format uses the current culture, so the decimal separator
                    // follows it.
                    k.Location = p;
                    k.Rotation = 0.0;
                    k.Attachment = AttachmentPoint.BottomCenter;
                }
            }

            if (!rec.BacaAdiMtextId.IsNull)
            {
                MText t = tr.GetObject(rec.BacaAdiMtextId, OpenMode.ForWrite) as MText;
                if (t != null)
                {
                    t.Rotation = 0.0;
                }
            }
        }
        /// <summary>
        /// Moves the circle to the left side of the given segment, redraws the leader from the
        /// circle edge to the block, and re-places the name and Kapak texts. The segment only sets
        /// a direction; its position does not matter.
        /// </summary>
        public static void BacaBilgiSetiniYenidenKonumlandır(
    Database db,
    Transaction tr,
    RelationalTableManager mgr,
    ObjectId bacaId,
    Point3d segmentStart,
    Point3d segmentEnd)
        {
            Log(">>> BacaBilgiSetiniYenidenKonumlandır başladı", LogLevel.Trace);
            Log($"BacaID = {bacaId}, Handle = {bacaId.Handle}", LogLevel.Trace);

            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager
                        .MdiActiveDocument.Editor;

            // 1) Tabloda satır var mı?
            string bacaHandle = DbHandleUtils.ToHandleString(bacaId);
            // A handle with no table row ends the call before any entity is opened for write.
            int row = BacaTable.FindRowByBacaHandleString(db, tr, mgr, bacaHandle);
            if (row <= 0)
            {
                return;
            }

            BacaRecord rec = BacaTable.GetRecord(db, tr, mgr, row);
            if (rec == null)
            {
                return;
            }

            // 2) Grup elemanlarını al
            Circle c = null;
            Line lead = null;
            MText nameText = null;
            MText kapakText = null;

            if (!rec.CemberId.IsNull)
                c = tr.GetObject(rec.CemberId, OpenMode.ForWrite) as Circle;
            if (!rec.CemberLineId.IsNull)
                lead = tr.GetObject(rec.CemberLineId, OpenMode.ForWrite) as Line;
            if (!rec.BacaAdiMtextId.IsNull)
                nameText = tr.GetObject(rec.BacaAdiMtextId, OpenMode.ForWrite) as MText;
            if (!rec.KapakMtextId.IsNull)
                kapakText = tr.GetObject(rec.KapakMtextId, OpenMode.ForWrite) as MText;

            // The circle, leader and name text are all required; the Kapak text is optional and
            // skipped when absent.
            if (c == null || lead == null || nameText == null)
            {
                return;
            }

            // 3) Baca (blok referans) konumunu al
            BlockReference br = tr.GetObject(bacaId, OpenMode.ForRead) as BlockReference;
            if (br == null)
            {
                return;
            }

            Point3d bacaPos = br.Position;

            // 4) Segment yönü
            Vector3d segDirWorld = segmentEnd - segmentStart;
            // A zero-length segment has no direction, so the X axis is used instead of normalizing
            // a near-zero vector.
            if (segDirWorld.Length < 1e-6)
                segDirWorld = new Vector3d(1.0, 0.0, 0.0);   // fallback, X yönü

            Vector3d uSeg = segDirWorld.GetNormal();
            // nSeg is uSeg turned 90° counterclockwise in the XY plane, e.g. uSeg (1,0,0) gives
            // nSeg (0,1,0), so the circle goes to the segment's left.
            Vector3d nSeg = new Vector3d(-uSeg.Y, uSeg.X, 0.0).GetNormal();
            Log($"Segment yönü = {uSeg}", LogLevel.Trace);
            Log($"Dik yön      = {nSeg}", LogLevel.Trace);

            double R = c.Radius;

            // 5) Çember merkezini baca'dan dik ofset ile koy
            double offsetFromBaca = InfraStyleManager.Current.BacaLeaderLength + R;

            // The circle's near edge lands exactly one leader length from the block: leader length
            // 2 and R 0.5 give offset 2.5, so a block at (10,20) with uSeg along X puts the center
            // at (10,22.5). Z comes from the block.
            Point3d newCenter = new Point3d(
                bacaPos.X + nSeg.X * offsetFromBaca,
                bacaPos.Y + nSeg.Y * offsetFromBaca,
                bacaPos.Z);

            Log($"Yeni çember merkezi = {newCenter}", LogLevel.Trace);

            c.Center = newCenter;

            // 6) Lider çizgisi: Çemberin kenarından baca'ya

            // Çemberin merkezinden baca'ya doğru yönü hesapla
            Vector3d centerToBacaLeader = bacaPos - newCenter;
            // The vector is only near zero when the leader length and radius add up to about zero;
            // the fallback then keeps the leader direction defined.
            if (centerToBacaLeader.Length < 1e-6)
                centerToBacaLeader = new Vector3d(-nSeg.Y, nSeg.X, 0.0); // fallback

            Vector3d leaderDir = centerToBacaLeader.GetNormal();

            // Çemberin en baca yakın noktası (çemberin kenarında)
            Point3d circleEdgeToBaca = newCenter + leaderDir * R;
            // In the example the leader direction is (0,-1), so the line runs from (10,22) to
            // (10,20), one leader length long.
            lead.StartPoint = circleEdgeToBaca;
            lead.EndPoint = bacaPos;

            // Baca adı yazısını çember merkezine al ve lider çizgisine göre döndür
            nameText.Location = newCenter;
            // The leader is already updated when it is passed, so the rotation is taken from the
            // new geometry.
            RotateBacaNameToLeader(lead, bacaPos, nameText);

            // Kapak kotu metnini lider çizgisi boyunca yerleştir
            if (kapakText != null)
            {
                // The Kapak text is set to BottomCenter before PlaceKapakTextAlongLeader receives
                // it with the 0.25 value.
                kapakText.Attachment = AttachmentPoint.BottomCenter;
                PlaceKapakTextAlongLeader(lead, bacaPos, 0.25, kapakText);
            }
            Log("<<< BacaBilgiSetiniYenidenKonumlandır tamamlandı", LogLevel.Trace);

            // Reached only when every step above succeeded; each early return skips
            // FinalizeBacaAfterPositioning.
            FinalizeBacaAfterPositioning(db, tr, mgr, bacaId);
        }
        /// <summary>
        /// Like the segment-based version, but the caller gives the block position and a bisector
        /// direction directly. The circle keeps its own Z, finalizing can be skipped, and the
        /// IsIllerBankasi override runs at the end.
        /// </summary>
        public static void BacaBilgiSetiniYenidenKonumlandırAciOrtay(
            Database db,
            Transaction tr,
            RelationalTableManager mgr,
            ObjectId bacaId,
            Point3d bacaPos,
            Vector3d aciOrtayYon,
            bool updateSummary = true)
        {
            Log(">>> BacaBilgiSetiniYenidenKonumlandırAciOrtay başladı", LogLevel.Trace);
            Log($"BacaID = {bacaId}, Handle = {bacaId.Handle}", LogLevel.Trace);

            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager
                        .MdiActiveDocument.Editor;

            string bacaHandle = DbHandleUtils.ToHandleString(bacaId);
            int row = BacaTable.FindRowByBacaHandleString(db, tr, mgr, bacaHandle);
            if (row <= 0)
            {
                return;
            }

            BacaRecord rec = BacaTable.GetRecord(db, tr, mgr, row);
            if (rec == null)
            {
                return;
            }

            Circle c = null;
            Line lead = null;
            MText nameText = null;
            MText kapakText = null;

            if (!rec.CemberId.IsNull)
                c = tr.GetObject(rec.CemberId, OpenMode.ForWrite) as Circle;
            if (!rec.CemberLineId.IsNull)
                lead = tr.GetObject(rec.CemberLineId, OpenMode.ForWrite) as Line;
            if (!rec.BacaAdiMtextId.IsNull)
                nameText = tr.GetObject(rec.BacaAdiMtextId, OpenMode.ForWrite) as MText;
            if (!rec.KapakMtextId.IsNull)
                kapakText = tr.GetObject(rec.KapakMtextId, OpenMode.ForWrite) as MText;

            if (c == null || lead == null || nameText == null)
            {
                return;
            }

            // Leader ve çember parametreleri
            double leaderLen = InfraStyleManager.Current.BacaLeaderLength;
            double R = c.Radius;

            // Çember merkezi: açı ortayında bacadan uzaklaş
            double offsetFromBaca = leaderLen + R;

            // Only the XY part of the bisector is used; a zero direction falls back to the X axis
            // before normalizing.
            Vector3d dir = new Vector3d(aciOrtayYon.X, aciOrtayYon.Y, 0.0);
            if (dir.Length < 1e-6)
                dir = new Vector3d(1.0, 0.0, 0.0);
            dir = dir.GetNormal();

            // With dir normalized, the center is leaderLen + R from bacaPos along it, e.g. dir
            // (0.6,0.8), leaderLen 2, R 0.5 give an offset of (1.5,2.0).
            Point3d newCenter = new Point3d(
                bacaPos.X + dir.X * offsetFromBaca,
                bacaPos.Y + dir.Y * offsetFromBaca,
                c.Center.Z);

            c.Center = newCenter;

            // Lider: çemberin baca'ya bakan noktasından bacaya
            Vector3d centerToBaca = new Vector3d(
                bacaPos.X - newCenter.X,
                bacaPos.Y - newCenter.Y,
                0.0);

            // centerToBaca is -dir × offset, so the fallback applies only when that offset is
            // about zero.
            if (centerToBaca.Length < 1e-6)
                centerToBaca = new Vector3d(1.0, 0.0, 0.0);

            Vector3d leaderDir = centerToBaca.GetNormal();
            // In the example the leader starts 0.5 from the center toward the block and ends at
            // bacaPos, so its length equals leaderLen.
            Point3d circleEdgeToBaca = newCenter + leaderDir * R;

            lead.StartPoint = circleEdgeToBaca;
            lead.EndPoint = bacaPos;

            // Yazıları merkeze al
            nameText.Location = new Point3d(newCenter.X, newCenter.Y, nameText.Location.Z);
            RotateBacaNameToLeader(lead, bacaPos, nameText);

            if (kapakText != null)
            {
                // Unlike the segment-based method, the attachment is not set here, so the Kapak
                // text keeps whatever attachment it had.
                PlaceKapakTextAlongLeader(lead, bacaPos, 0.25, kapakText);
            }
            Log("<<< BacaBilgiSetiniYenidenKonumlandırAciOrtay tamamlandı", LogLevel.Trace);

            // Callers pass updateSummary false to skip FinalizeBacaAfterPositioning.
            if (updateSummary)
                FinalizeBacaAfterPositioning(db, tr, mgr, bacaId);
            
            if (InfraDrawStyleContext.IsIllerBankasi)
            {
                // Passed false for preserveTransform, the override resets the Kapak text above the
                // circle with zero rotation, replacing the leader-based placement just made.
                ApplyIllerBankasiBacaInfoOverride(
                    db,
                    tr,
                    mgr,
                    bacaId,
                    false);
            }
        }
        /// <summary>
        /// Lays out a pipe's text labels from the straight line between the Polyline3d's start and
        /// end points; inner vertices are not read. Each label is optional, and a missing or
        /// unresolved handle simply skips that label.
        /// </summary>
        public static void RepositionPipeLabelSetForRecord(Database db, Transaction tr, BoruRecord rec)
        {
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;

            ObjectId plId = DbHandleUtils.FromHandleString(db, rec.PolyHandle);
            if (plId.IsNull) return;

            Autodesk.AutoCAD.DatabaseServices.Polyline3d pl =
                tr.GetObject(plId, OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Polyline3d;
            if (pl == null) return;

            // Boru 3D poliline
            Point3d sp = pl.StartPoint;
            Point3d ep = pl.EndPoint;

            //  Polyline3d yönü
            Vector3d segDir = ep - sp;
            // A zero-length pipe has no direction, so nothing is moved.
            if (segDir.Length < 1e-6)
                return;

            // segDir keeps the pipe's Z slope, so the along-pipe offsets below also shift the
            // labels in Z.
            segDir = segDir.GetNormal();

            //  Dik (normal) = boru eksenine dik (ZAxis ile çarpılır)
            Vector3d nSeg = segDir.CrossProduct(Vector3d.ZAxis).GetNormal();

            //  Ters yöndeki normal
            Vector3d nSegInside = -nSeg;

            // Borunun plandaki uzunluğu
            double dx = ep.X - sp.X;
            double dy = ep.Y - sp.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            // The plan length is clamped away from zero, though a pipe shorter than 1e-6 in 3D has
            // already returned.
            if (len < 1e-6) len = 1e-6;

            ObjectId sId = DbHandleUtils.FromHandleString(db, rec.StartHandle);
            ObjectId eId = DbHandleUtils.FromHandleString(db, rec.EndHandle);
            ObjectId dId = DbHandleUtils.FromHandleString(db, rec.DiameterMtextHandle);
            ObjectId lId = DbHandleUtils.FromHandleString(db, rec.L2DMtextHandle);
            ObjectId l3Id = DbHandleUtils.FromHandleString(db, rec.L3DMtextHandle);
            ObjectId slId = DbHandleUtils.FromHandleString(db, rec.SlopeMtextHandle);
            ObjectId arrId = DbHandleUtils.FromHandleString(db, rec.ArrowHandle);

            InfraPipeOffsetStyle po = InfraStyleManager.Current.PipeOffset;
            double startOffset = po.StartOffset;
            double endOffset = po.EndOffset;
            double diameterOffset = po.DiameterOffset;
            double l2dOffset = po.L2DOffset;
            double l3dOffset = po.L3DOffset;
            double slopeOffset = po.SlopeOffset;
            double alongInvert = po.InvertAlong;
            double alongArrow = po.ArrowAlong;

            // The midpoint averages Z too, so the middle labels sit at the pipe's mean elevation.
            double midZ = (sp.Z + ep.Z) / 2.0;
            Point3d mid = new Point3d(
                (sp.X + ep.X) / 2.0,
                (sp.Y + ep.Y) / 2.0,
                midZ);

            // L2D / L3D yazılarının boru ortasından ne kadar kaydırılacağı için üst sınır.
            // Boru boyu uzun olduğunda ofsetlerin çok artmasını engeller. (Genel öneri: 2–4 m arası)
            double maxSpread = 3.0;
            // A positive style value replaces the 3.0 default; zero or negative keeps 3.0.
            if (InfraStyleManager.Current.PipeLabelMaxSpread > 0)
                maxSpread = InfraStyleManager.Current.PipeLabelMaxSpread;

            // For a 10-unit pipe, L2D sits 1.7 behind and L3D 1.6 ahead of the midpoint; for 30
            // units, -5.1 and 4.8 are clamped to -3 and 3.
            double l2dY = -0.17 * len; // L2D yazısı boru ortasının gerisinde
            double l3dY = 0.16 * len; // L3D yazısı boru ortasının ilerisinde
            l2dY = Math.Max(-maxSpread, Math.Min(maxSpread, l2dY));
            l3dY = Math.Max(-maxSpread, Math.Min(maxSpread, l3dY));

            Point3d l2dMid = mid + segDir * l2dY;
            Point3d l3dMid = mid + segDir * l3dY;

            // Başlangıç ve bitiş kot yazıları
            if (!sId.IsNull)
            {
                MText start = tr.GetObject(sId, OpenMode.ForWrite) as MText;
                if (start != null)
                {
                    // The start label is pulled inward along the pipe by InvertAlong, and
                    // BottomLeft makes the text run toward the pipe's middle; the end label
                    // mirrors this with BottomRight.
                    start.Location = sp + nSegInside * startOffset + segDir * alongInvert;
                    start.Attachment = AttachmentPoint.BottomLeft;
                }
            }

            if (!eId.IsNull)
            {
                MText end = tr.GetObject(eId, OpenMode.ForWrite) as MText;
                if (end != null)
                {
                    end.Location = ep + nSegInside * endOffset - segDir * alongInvert;
                    end.Attachment = AttachmentPoint.BottomRight;
                }
            }

            // Boru çapı, L ve eğim yazıları
            if (!dId.IsNull)
            {
                MText diam = tr.GetObject(dId, OpenMode.ForWrite) as MText;
                if (diam != null)
                {
                    diam.Location = mid + nSegInside * diameterOffset;
                    diam.Attachment = AttachmentPoint.BottomCenter;
                }
            }

            if (!lId.IsNull)
            {
                MText l2d = tr.GetObject(lId, OpenMode.ForWrite) as MText;
                if (l2d != null)
                {
                    l2d.Location = l2dMid + nSegInside * l2dOffset;
                    l2d.Attachment = AttachmentPoint.TopCenter;
                }
            }

            if (!l3Id.IsNull)
            {
                MText l3d = tr.GetObject(l3Id, OpenMode.ForWrite) as MText;
                if (l3d != null)
                {
                    l3d.Location = l3dMid + nSegInside * l3dOffset;
                    l3d.Attachment = AttachmentPoint.TopCenter;
                }
            }

            if (!slId.IsNull)
            {
                MText slopeT = tr.GetObject(slId, OpenMode.ForWrite) as MText;
                if (slopeT != null)
                {
                    slopeT.Location = mid + nSegInside * slopeOffset;
                    slopeT.Attachment = AttachmentPoint.TopCenter;
                }
            }

            // En son: tüm yazıları boru yönüne döndür
            double angle = Math.Atan2(segDir.Y, segDir.X);
            ObjectId[] all = new[] { sId, eId, dId, lId, l3Id, slId };
            foreach (ObjectId id in
                all)
            {
                if (id.IsNull) continue;
                MText t = tr.GetObject(id, OpenMode.ForWrite) as MText;
                if (t != null) t.Rotation = angle;
            }
            if (InfraDrawStyleContext.IsIllerBankasi)
            {
                // The override reads the slope text's rotation, so it must follow the rotation
                // loop above.
                ApplyIllerBankasiPipeLabelOverride(db, tr, rec);
            }
        }
        /// <summary>
        /// Relabels L2D text as L and restacks the L and slope texts next to the diameter text,
        /// spacing them by the diameter's text height. It needs the diameter, L2D and slope texts
        /// and returns otherwise.
        /// </summary>
        private static void ApplyIllerBankasiPipeLabelOverride(Database db, Transaction tr, BoruRecord rec)
        {
            ObjectId dId = DbHandleUtils.FromHandleString(db, rec.DiameterMtextHandle);
            ObjectId lId = DbHandleUtils.FromHandleString(db, rec.L2DMtextHandle);
            ObjectId l3Id = DbHandleUtils.FromHandleString(db, rec.L3DMtextHandle);
            ObjectId slId = DbHandleUtils.FromHandleString(db, rec.SlopeMtextHandle);

            if (dId.IsNull || lId.IsNull || slId.IsNull) return;

            MText diam = tr.GetObject(dId, OpenMode.ForRead) as MText;
            MText l2d = tr.GetObject(lId, OpenMode.ForWrite) as MText;
            MText slope = tr.GetObject(slId, OpenMode.ForWrite) as MText;

            if (diam == null || l2d == null || slope == null) return;

            // Override L2D to L
            if (!string.IsNullOrWhiteSpace(l2d.Contents))
            {
                l2d.Contents = l2d.Contents
                    .Replace("L2D=", "L=")
                    .Replace("L2d=", "L=")
                    .Replace("l2d=", "L=");
            }

            // The direction is rebuilt from the slope text's rotation; nSeg is it turned left, the
            // same side the general layout calls nSegInside.
            double angle = slope.Rotation;
            Vector3d segDir = new Vector3d(Math.Cos(angle), Math.Sin(angle), 0.0).GetNormal();
            Vector3d nSeg = new Vector3d(-segDir.Y, segDir.X, 0.0).GetNormal();

            double h = diam.TextHeight;
            Point3d dMid = diam.Location;

            // L is placed beside the diameter, opposite the normal
            Point3d lMid = dMid - (nSeg * (h * 1.6));
            
            // Slope goes one step further out from L to avoid overlapping
            Point3d sMid = lMid - (nSeg * (h * 1.2));

            l2d.Location = lMid;
            slope.Location = sMid;
        }
    }
}
