/*
 * Draws an adjustment result into the active drawing's model space: observation lines, point
 * circles, name labels, scaled correction arrows and error ellipses, each controlled by an option.
 * Ciz validates its inputs, locks the document and does all the work in one transaction. Inside
 * it, Ciz registers the XData application, erases the previous drawing when asked, and creates the
 * layers before any entity is added. Every entity goes through AppendTaggedEntity, which tags it
 * with the application name, a fixed marker and a per-call run id; ErasePreviousDrawing later uses
 * that tag to find what to remove. All coordinates pass through ToAcadPoint, which swaps northing
 * and easting.
 */
#nullable disable
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using _valmeTia.RasatModulu.AgDengeleme.Core;

namespace _valmeTia.RasatModulu.AgDengeleme.Civil3D
{
    /// <summary>
    /// AutoCAD/Civil 3D Model Space üzerine dengeli nokta işaretlerini ve ilk-son koordinat
    /// düzeltme vektörlerini çizer. XData ile işaretlenen önceki çizimler yeni çizimden önce
    /// temizlenebilir.
    /// </summary>
    public sealed class AgDengelemeCizimServisi
    {
        /// <summary>
        /// These layers hold the drawn entities. Ciz creates the six current layers, while the two
        /// legacy names below are only used to find leftovers to erase.
        /// </summary>
        private const string LayerPoint = "1E1_AG_DENGELI_NOKTA";
        private const string LayerText = "1E1_AG_NOKTA_ADI";
        private const string LayerVector = "1E1_AG_DUZELTME";
        private const string LayerEllipse = "1E1_AG_HATA_ELIPSI";
        private const string LayerObservation = "1E1_AG_OLCU";
        private const string LayerSuspicious = "1E1_AG_SUPHELI_OLCU";
        private const string LayerApproximateLegacy = "1E1_AG_YAKLASIK_NOKTA";
        private const string LayerVectorTextLegacy = "1E1_AG_DUZELTME_YAZI";
        /// <summary>
        /// Entities are found again by this application name alone; the marker string and the run
        /// id are written into the XData, but nothing in this class reads them back.
        /// </summary>
        private const string RegAppName = "1E1_AG_KANAVA";
        private const string XDataMarker = "1E1_AG_DENGELEME_CIZIMI";

        /// <summary>
        /// Dengeleme sonucundaki dengeli koordinatları CAD çalışma düzlemine aktarır.
        /// Dengeleme koordinatları X=Kuzey, Y=Doğu kabulündedir; CAD'de X=Doğu, Y=Kuzey olarak çizilir.
        /// </summary>
        public void Ciz(AgDengelemeSonucu result, AgDengelemeCizimSecenekleri options)
        {
            // Rejects a missing or unsuccessful result before anything in the drawing is touched.
            if (result == null || !result.Basarili)
                throw new ArgumentException("Geçerli dengeleme sonucu bulunamadı.", nameof(result));
            if (options == null) throw new ArgumentNullException(nameof(options));

            Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null)
                throw new InvalidOperationException("Aktif AutoCAD çizimi bulunamadı.");

            Database database = document.Database;
            int erasedVectorCount = 0;
            // A new 32-digit hex id is generated on each call and stored on every entity drawn in
            // this run, so all entities from one run share the same tag value.
            string runId = Guid.NewGuid().ToString("N");

            // The document lock and the single transaction make the erase and all new entities one
            // unit: if anything throws before Commit, disposing the transaction discards every
            // change, including the erase.
            using (document.LockDocument())
            {
                using (Transaction transaction = database.TransactionManager.StartTransaction())
                {
                    // Must run before any entity is appended, because AppendTaggedEntity writes
                    // XData under this application name and the name has to be registered in the
                    // drawing first.
                    EnsureRegApp(database, transaction);
                    BlockTable blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
                    BlockTableRecord modelSpace = (BlockTableRecord)transaction.GetObject(
                        blockTable[BlockTableRecord.ModelSpace],
                        OpenMode.ForWrite);

                    // XData ile işaretli önceki çizimler varsa onlar, yoksa ürün katmanlarındaki
                    // kalıntılar katman adlarına göre temizlenir.
                    if (options.EskiKanavayiTemizle)
                    {
                        erasedVectorCount = ErasePreviousDrawing(transaction, modelSpace);
                    }

                    // Layers are created only if they are missing, using AutoCAD color indices 3,
                    // 7, 2, 4, 8 and 1; existing layers keep whatever color they already have.
                    EnsureLayer(database, transaction, LayerPoint, 3);
                    EnsureLayer(database, transaction, LayerText, 7);
                    EnsureLayer(database, transaction, LayerVector, 2);
                    EnsureLayer(database, transaction, LayerEllipse, 4);
                    EnsureLayer(database, transaction, LayerObservation, 8);
                    EnsureLayer(database, transaction, LayerSuspicious, 1);

                    // Builds a lookup of observation endpoints by point name, ignoring case.
                    // ToDictionary throws if two points have names that differ only in case, so
                    // names must be unique in that sense.
                    Dictionary<string, AgNoktaSonucu> pointMap = result.Noktalar.ToDictionary(
                        x => x.Ad,
                        x => x,
                        StringComparer.OrdinalIgnoreCase);

                    // Observation lines are appended before the point entities of the same run.
                    if (options.AgBaglantilariniCiz)
                    {
                        DrawObservations(transaction, modelSpace, pointMap, result.Olculer, options, runId);
                    }

                    foreach (AgNoktaSonucu point in result.Noktalar)
                    {
                        Point3d cadPoint = ToAcadPoint(point.DengeliX, point.DengeliY);

                        if (options.DengeliNoktalariCiz)
                        {
                            DrawPointMarker(transaction, modelSpace, cadPoint, options.NoktaIsaretYaricapi, LayerPoint, runId);
                        }

                        if (options.NoktaAdlariniYaz)
                        {
                            // The label sits diagonally up and to the right of the point, offset
                            // by 1.5 marker radii on each axis; with the default radius of 0.05
                            // the offset is (0.075, 0.075).
                            DrawText(
                                transaction,
                                modelSpace,
                                point.Ad,
                                cadPoint + new Vector3d(options.NoktaIsaretYaricapi * 1.5, options.NoktaIsaretYaricapi * 1.5, 0),
                                options.YaziYuksekligi,
                                LayerText,
                                runId);
                        }

                        if (options.DuzeltmeVektorleriniCiz)
                        {
                            DrawCorrectionVector(transaction, modelSpace, point, options, runId);
                        }

                        if (options.HataElipsleriniCiz)
                        {
                            DrawErrorEllipse(transaction, modelSpace, point, options.ElipsOlcegi, runId);
                        }
                    }

                    // Nothing is written to the drawing unless this line is reached.
                    transaction.Commit();
                }
            }

            // Regen runs after the commit so the display shows the new entities. The message
            // reports the number of points in the result and, if erasing was requested, the number
            // of erased entities of any kind.
            document.Editor.Regen();
            document.Editor.WriteMessage(
                $"\nAğ dengeleme çizimi tamamlandı. {result.Noktalar.Count} nokta işlendi." +
                (options.EskiKanavayiTemizle ? $" Önceki kanavadan {erasedVectorCount} obje temizlendi." : ""));
        }

        /// <summary>
        /// Scans model space only and sorts candidates into two groups: entities carrying XData
        /// under RegAppName, and untagged entities on a product layer, including the legacy layers.
        /// If any tagged entity exists, only the tagged ones are erased and untagged leftovers on
        /// product layers stay. Otherwise every entity on a product layer is erased. The return
        /// value is the size of the erased group.
        /// </summary>
        private static int ErasePreviousDrawing(Transaction transaction, BlockTableRecord modelSpace)
        {
            HashSet<string> productLayerNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                LayerPoint,
                LayerText,
                LayerVector,
                LayerEllipse,
                LayerObservation,
                LayerSuspicious,
                LayerApproximateLegacy,
                LayerVectorTextLegacy,
            };

            List<Entity> taggedEntities = new List<Entity>();
            List<Entity> namedLayerEntities = new List<Entity>();

            foreach (ObjectId objectId in modelSpace)
            {
                // Opened for read without erased objects; entries that are not entities, or are
                // already erased, are skipped.
                Entity entity = transaction.GetObject(objectId, OpenMode.ForRead, false) as Entity;
                if (entity == null || entity.IsErased) continue;

                bool hasOurXData = false;
                // GetXDataForApplication returns null when the entity has no XData for this
                // application, so a non-null buffer marks an entity drawn by this service.
                using (ResultBuffer xdata = entity.GetXDataForApplication(RegAppName))
                    hasOurXData = xdata != null;

                if (hasOurXData)
                {
                    taggedEntities.Add(entity);
                }
                else if (!string.IsNullOrWhiteSpace(entity.Layer) && productLayerNames.Contains(entity.Layer))
                {
                    namedLayerEntities.Add(entity);
                }
            }

            List<Entity> toErase = taggedEntities.Count > 0 ? taggedEntities : namedLayerEntities;
            foreach (Entity entity in toErase)
            {
                // Entities were opened for read during the scan, so each must be upgraded before
                // Erase.
                if (!entity.IsWriteEnabled) entity.UpgradeOpen();
                entity.Erase(true);
            }

            return toErase.Count;
        }

        /// <summary>
        /// Draws one line per connected point pair for active observations. It skips coordinate
        /// observations and, when only suspicious links are wanted, every non-suspicious
        /// observation. A horizontal angle gives two lines, from the station to the backsight and
        /// from the station to the foresight; every other type gives one line from the station to
        /// the target. The shared drawn set keeps a pair from being drawn twice across all
        /// observations.
        /// </summary>
        private static void DrawObservations(
            Transaction transaction,
            BlockTableRecord modelSpace,
            IDictionary<string, AgNoktaSonucu> pointMap,
            IEnumerable<AgOlcuSonucu> observations,
            AgDengelemeCizimSecenekleri options,
            string runId)
        {
            HashSet<string> drawn = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (AgOlcuSonucu observation in observations.Where(x => x != null && x.Aktif))
            {
                if (observation.Tur == AgOlcuTuru.KoordinatX || observation.Tur == AgOlcuTuru.KoordinatY)
                    continue; // Koordinat ölçüleri bağlantı olarak çizilmez.
                if (options.YalnizSupheliBaglantilar && !observation.Supheli)
                    continue;

                if (observation.Tur == AgOlcuTuru.YatayAci)
                {
                    DrawObservationLine(transaction, modelSpace, pointMap, observation.Durulan, observation.GeriBakilan, observation.Supheli, drawn, runId);
                    DrawObservationLine(transaction, modelSpace, pointMap, observation.Durulan, observation.IleriBakilan, observation.Supheli, drawn, runId);
                }
                else
                {
                    DrawObservationLine(transaction, modelSpace, pointMap, observation.Durulan, observation.Bakilan, observation.Supheli, drawn, runId);
                }
            }
        }

        private static void DrawObservationLine(
            Transaction transaction,
            BlockTableRecord modelSpace,
            IDictionary<string, AgNoktaSonucu> pointMap,
            string firstName,
            string secondName,
            bool suspicious,
            ISet<string> drawn,
            string runId)
        {
            // A line whose names are blank, or are not found among the result points, is skipped
            // without notice.
            if (string.IsNullOrWhiteSpace(firstName) || string.IsNullOrWhiteSpace(secondName)) return;
            if (!pointMap.TryGetValue(firstName, out AgNoktaSonucu first) ||
                !pointMap.TryGetValue(secondName, out AgNoktaSonucu second))
                return;

            // The key orders the two names so that A-B and B-A match, and it includes the
            // suspicious flag. For example, a normal distance A-B and a suspicious direction B-A
            // give the keys A|B|False and A|B|True, so both lines are drawn, one on each layer.
            string key = string.Compare(firstName, secondName, StringComparison.OrdinalIgnoreCase) < 0
                ? $"{firstName}|{secondName}|{suspicious}"
                : $"{secondName}|{firstName}|{suspicious}";
            if (!drawn.Add(key)) return;

            Line line = new Line(ToAcadPoint(first.DengeliX, first.DengeliY), ToAcadPoint(second.DengeliX, second.DengeliY));
            line.Layer = suspicious ? LayerSuspicious : LayerObservation;
            AppendTaggedEntity(transaction, modelSpace, line, runId);
        }

        private static void DrawPointMarker(Transaction transaction, BlockTableRecord modelSpace, Point3d center, double radius, string layer, string runId)
        {
            // Keeps the circle radius positive even if the option is zero or negative.
            double markerRadius = Math.Max(radius, 0.0001);
            Circle circle = new Circle(center, Vector3d.ZAxis, markerRadius);
            circle.Layer = layer;
            AppendTaggedEntity(transaction, modelSpace, circle, runId);
        }

        private static void DrawText(
            Transaction transaction,
            BlockTableRecord modelSpace,
            string text,
            Point3d position,
            double height,
            string layer,
            string runId)
        {
            MText note = new MText();
            // A null name becomes empty text, and the height is kept positive. The bottom-left
            // attachment makes the text grow up and to the right from the given position.
            note.Contents = text ?? "";
            note.Location = position;
            note.TextHeight = Math.Max(height, 0.0001);
            note.Layer = layer;
            note.Attachment = AttachmentPoint.BottomLeft;
            AppendTaggedEntity(transaction, modelSpace, note, runId);
        }

        private static void DrawCorrectionVector(
            Transaction transaction,
            BlockTableRecord modelSpace,
            AgNoktaSonucu point,
            AgDengelemeCizimSecenekleri options,
            string runId)
        {
            // The correction runs from the initial coordinates to the adjusted ones; a point that
            // did not move gets no arrow.
            Point3d start = ToAcadPoint(point.IlkX, point.IlkY);
            Point3d end = ToAcadPoint(point.DengeliX, point.DengeliY);
            Vector3d rawVector = end - start;
            double rawLength = rawVector.Length;
            if (rawLength <= 1e-12) return;

            // Ok ucu dengeli noktadadır; kuyruk, vektör ölçeğiyle büyütülmüş düzeltme kadar geridedir.
            double scale = Math.Max(1e-6, options.VektorOlcegi);
            Point3d arrowHead = end;
            // The tail is pushed back by the correction times the scale, so the arrow ends on the
            // adjusted point and points the way the point moved; a 0.012 correction with scale 100
            // draws an arrow 1.2 long. The scale has a floor of 1e-6, and the length is tested
            // again because a tiny scale can still shrink it to nothing.
            Point3d arrowTail = arrowHead - rawVector * scale;
            double displayedLength = arrowTail.DistanceTo(arrowHead);
            if (displayedLength <= 1e-12) return;

            Line line = new Line(arrowTail, arrowHead);
            line.Layer = LayerVector;
            AppendTaggedEntity(transaction, modelSpace, line, runId);

            // Reached only after the line has been drawn, so a zero-length correction never gets a
            // head.
            if (options.DuzeltmeOkBasiCiz)
            {
                DrawArrowHeadAtAdjustedPoint(transaction, modelSpace, arrowHead, arrowTail, displayedLength, options, runId);
            }
        }

        private static void DrawArrowHeadAtAdjustedPoint(
            Transaction transaction,
            BlockTableRecord modelSpace,
            Point3d arrowHead,
            Point3d arrowTail,
            double displayedLength,
            AgDengelemeCizimSecenekleri options,
            string runId)
        {
            // Unit vector from the head back toward the tail; displayedLength was checked to be
            // positive before this call.
            double ux = (arrowTail.X - arrowHead.X) / displayedLength;
            double uy = (arrowTail.Y - arrowHead.Y) / displayedLength;

            // Ok başı boyu işaret yarıçapı ve yazı yüksekliğine göre seçilir; kısa vektörlerde
            // vektör uzunluğunun en fazla %35'ine iner.
            double headLength = Math.Max(options.NoktaIsaretYaricapi * 4.0, options.YaziYuksekligi * 0.8);
            // With the defaults, radius 0.05 and text height 0.2, the two candidates are 0.2 and
            // 0.16, so the head is 0.2 long. On a 1.2 arrow the cap is 0.42 and does not apply,
            // while on a 0.4 arrow it cuts the head to 0.14.
            headLength = Math.Min(headLength, displayedLength * 0.35);
            if (headLength <= 1e-12) return;
            // The base of the head is 0.84 times the head length wide.
            double halfWidth = headLength * 0.42;

            // Centre of the triangle's base, headLength back from the tip along the arrow.
            double memberX = arrowHead.X + ux * headLength;
            double memberY = arrowHead.Y + uy * headLength;

            Point2d tip = new Point2d(arrowHead.X, arrowHead.Y);
            // (-uy, ux) and (uy, -ux) are the two perpendiculars to the arrow direction, and they
            // place the base corners on either side of the centre line.
            Point2d left = new Point2d(memberX - uy * halfWidth, memberY + ux * halfWidth);
            Point2d right = new Point2d(memberX + uy * halfWidth, memberY - ux * halfWidth);

            // A closed three-vertex polyline with zero width, so the head is drawn as an outline
            // triangle on the vector layer.
            Polyline head = new Polyline(3);
            head.Layer = LayerVector;
            head.AddVertexAt(0, tip, 0, 0, 0);
            head.AddVertexAt(1, left, 0, 0, 0);
            head.AddVertexAt(2, right, 0, 0, 0);
            head.Closed = true;
            AppendTaggedEntity(transaction, modelSpace, head, runId);
        }

        private static void DrawErrorEllipse(
            Transaction transaction,
            BlockTableRecord modelSpace,
            AgNoktaSonucu point,
            double scale,
            string runId)
        {
            // Semi-axes are multiplied by the ellipse scale; with the default of 1000, a 0.005
            // semi-axis is drawn 5 units long. If either scaled axis is not positive, nothing is
            // drawn.
            double a = point.ElipsBuyukYariEksen * scale;
            double b = point.ElipsKucukYariEksen * scale;
            if (a <= 1e-12 || b <= 1e-12) return;

            // Eksen yönü saat yönünde Kuzey referanslı azimut olduğu için CAD'de önce
            // CAD açısına çevrilir: az = 90 - yonAcisi.
            double azimut = (Math.PI / 2.0) - point.ElipsYonRadyan;
            // For example, a direction of 0 (north) gives a CAD angle of 90 degrees, so the major
            // axis lies along CAD Y; a direction of 90 degrees (east) gives 0, so the major axis
            // lies along CAD X.
            double cosTheta = Math.Cos(azimut);
            double sinTheta = Math.Sin(azimut);

            // Elips merkezi dengeli noktadır.
            Point3d center = ToAcadPoint(point.DengeliX, point.DengeliY);
            Polyline ellipse = new Polyline();
            ellipse.Layer = LayerEllipse;
            // 72 vertices at 5-degree steps of the parametric angle approximate the curve. Each
            // point on the axis-aligned ellipse is rotated by the CAD angle and then moved to the
            // centre.
            for (int i = 0; i < 72; i++)
            {
                double angle = 2.0 * Math.PI * i / 72.0;
                double xAxis = a * Math.Cos(angle);
                double yAxis = b * Math.Sin(angle);
                double x = center.X + xAxis * cosTheta - yAxis * sinTheta;
                double y = center.Y + xAxis * sinTheta + yAxis * cosTheta;
                ellipse.AddVertexAt(i, new Point2d(x, y), 0, 0, 0);
            }
            ellipse.Closed = true;
            AppendTaggedEntity(transaction, modelSpace, ellipse, runId);
        }

        /// <summary>
        /// Appends the entity to model space and registers it with the transaction before setting
        /// XData. The XData's first value must be the registered application name; the buffer then
        /// holds the marker and the run id, which becomes empty if null.
        /// </summary>
        private static void AppendTaggedEntity(
            Transaction transaction,
            BlockTableRecord modelSpace,
            Entity entity,
            string runId)
        {
            modelSpace.AppendEntity(entity);
            transaction.AddNewlyCreatedDBObject(entity, true);
            entity.XData = new ResultBuffer(
                new TypedValue((int)DxfCode.ExtendedDataRegAppName, RegAppName),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, XDataMarker),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, runId ?? ""));
        }

        /// <summary>
        /// Dengeleme koordinatları X=Kuzey, Y=Doğu eksen eşlemesini kullanır; CAD'de ise
        /// X=Doğu, Y=Kuzey'dir. Bu dönüşüm eksenleri yer değiştirir.
        /// </summary>
        private static Point3d ToAcadPoint(double northingX, double eastingY)
        {
            // Z is always 0; for example, northing 4500 and easting 300 become the CAD point (300,
            // 4500, 0).
            return new Point3d(eastingY, northingX, 0.0);
        }

        /// <summary>
        /// Adds the application name only when it is missing, and upgrades the table for writing
        /// only in that case.
        /// </summary>
        private static void EnsureRegApp(Database database, Transaction transaction)
        {
            RegAppTable table = (RegAppTable)transaction.GetObject(database.RegAppTableId, OpenMode.ForRead);
            if (table.Has(RegAppName)) return;

            table.UpgradeOpen();
            RegAppTableRecord record = new RegAppTableRecord();
            record.Name = RegAppName;
            table.Add(record);
            transaction.AddNewlyCreatedDBObject(record, true);
        }

        /// <summary>
        /// The color is set only when a new layer is created.
        /// </summary>
        private static void EnsureLayer(Database database, Transaction transaction, string layerName, short colorIndex)
        {
            LayerTable table = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
            if (table.Has(layerName)) return;

            table.UpgradeOpen();
            LayerTableRecord record = new LayerTableRecord();
            record.Name = layerName;
            record.Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex);
            table.Add(record);
            transaction.AddNewlyCreatedDBObject(record, true);
        }
    }
}
