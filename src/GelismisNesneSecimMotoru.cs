/*
 * Reads an AutoCAD document's model space to list the entity type keys and layer names it holds.
 * It then checks entities against a set of filter criteria and can erase the matches or hand them
 * to the editor's selection. Scanning and erasing are split into two phases: a create call
 * snapshots the object ids into a session object, and repeated step calls each work through the
 * next batch of those ids. Each step takes its own document lock and transaction. Progress, the
 * cancel flag, results and counters all live on the session, so a caller keeps calling the step
 * until the session reports Tamamlandi.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System.Drawing;

namespace _valmeTia
{
    /// <summary>
    /// Declares no fields; every bit of progress is carried by the session objects passed in, so
    /// this class keeps nothing between calls.
    /// </summary>
    internal static class GelismisNesneSecimMotoru
    {
        /// <summary>
        /// Çizimi salt okunur olarak tarar. Hiçbir nesneyi değiştirmez ve silmez.
        /// </summary>
        public static List<GelismisNesneTurBilgisi> MevcutTurleriGetir(Document doc)
        {
            var sonuc = new List<GelismisNesneTurBilgisi>();
            // A null document gives an empty list instead of an exception; the scan and erase
            // steps handle null the same way.
            if (doc == null) return sonuc;

            // Case-insensitive, so two keys that differ only in letter case give one entry, and
            // the first id met with that key supplies the display text.
            var gorulen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Database db = doc.Database;

            // The lock is taken before the transaction and released after it, because nested using
            // blocks dispose in reverse order.
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                // Returning here disposes the transaction without committing it, which aborts it;
                // nothing is lost because everything was opened for read.
                if (bt == null) return sonuc;

                BlockTableRecord ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
                if (ms == null) return sonuc;

                foreach (ObjectId id in ms)
                {
                    string anahtar = TipAnahtariniAl(id);
                    if (string.IsNullOrWhiteSpace(anahtar)) continue;
                    // HashSet.Add returns false for a key already seen, which skips it.
                    if (!gorulen.Add(anahtar)) continue;

                    string sinif = id.ObjectClass != null ? id.ObjectClass.Name : string.Empty;
                    // Example: key "LWPOLYLINE" with class "AcDbPolyline" is shown as "LWPOLYLINE
                    // (AcDbPolyline)". If the class name is blank or matches the key, the key is
                    // shown alone.
                    string gorunen = string.IsNullOrWhiteSpace(sinif) || string.Equals(sinif, anahtar, StringComparison.OrdinalIgnoreCase)
                        ? anahtar
                        : anahtar + "   (" + sinif + ")";

                    sonuc.Add(new GelismisNesneTurBilgisi
                    {
                        Anahtar = anahtar,
                        GorunenAd = gorunen
                    });
                }

                tr.Commit();
            }
            // The sort is by the display text in the current culture, ignoring case, so the order
            // the user sees can differ from the order of the keys.
            return sonuc.OrderBy(x => x.GorunenAd, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// Returns the name of every record in the layer table, sorted in the current culture
        /// ignoring case; a null document gives an empty list.
        /// </summary>
        public static List<string> KatmanlariGetir(Document doc)
        {
            var sonuc = new List<string>();
            if (doc == null) return sonuc;

            Database db = doc.Database;
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                LayerTable lt = tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
                if (lt == null) return sonuc;

                foreach (ObjectId id in lt)
                {
                    LayerTableRecord ltr = tr.GetObject(id, OpenMode.ForRead) as LayerTableRecord;
                    if (ltr != null) sonuc.Add(ltr.Name);
                }
                tr.Commit();
            }
            return sonuc.OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// Unlike the read-only listing methods, this throws on any null argument. The id list is a
        /// snapshot taken now: entities added later are never scanned, and entities erased in the
        /// meantime are dropped during evaluation.
        /// </summary>
        public static GelismisTaramaOturumu TaramaOturumuOlustur(Document doc, GelismisTaramaAlani alan, GelismisNesneFiltreKriterleri kriter)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            if (alan == null) throw new ArgumentNullException(nameof(alan));
            if (kriter == null) throw new ArgumentNullException(nameof(kriter));

            var ids = new List<ObjectId>();
            Database db = doc.Database;

            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                if (bt != null)
                {
                    BlockTableRecord ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
                    if (ms != null)
                    {
                        // Only ids are copied here; no entity is opened until a step evaluates it.
                        foreach (ObjectId id in ms) ids.Add(id);
                    }
                }
                tr.Commit();
            }

            return new GelismisTaramaOturumu(ids, alan, kriter);
        }

        /// <summary>
        /// Evaluates up to batchSize ids, starting at session.Index, and appends each match to
        /// session.Sonuclar. Example: Index 200, batchSize 100 and 250 ids set the end to 250, so
        /// ids 200 to 249 are checked.
        /// </summary>
        public static void TaramaAdimi(Document doc, GelismisTaramaOturumu session, int batchSize)
        {
            if (doc == null || session == null || session.Tamamlandi) return;
            // A zero or negative batch size becomes 1, so every call still moves forward while ids
            // remain.
            batchSize = Math.Max(1, batchSize);

            int baslangic = session.Index;
            int bitis = Math.Min(session.ObjectIds.Count, baslangic + batchSize);

            Database db = doc.Database;
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                for (int i = baslangic; i < bitis; i++)
                {
                    // Cancellation is checked before each id. Index has not yet passed the id that
                    // was stopped on, so a later step would start with it.
                    if (session.IptalEdildi) break;
                    ObjectId id = session.ObjectIds[i];
                    // Index moves past the id before it is evaluated, so an id whose evaluation
                    // fails or throws is not tried again.
                    session.Index = i + 1;
                    GelismisNesneTaramaSonucu sonuc;
                    if (TryEvaluateObject(id, tr, session.Alan, session.Kriter, out sonuc))
                    {
                        session.Sonuclar.Add(sonuc);
                    }
                }
                tr.Commit();
            }
        }

        /// <summary>
        /// The erase session is built straight from the scan results; this method adds nothing of
        /// its own.
        /// </summary>
        public static GelismisSilmeOturumu SilmeOturumuOlustur(IEnumerable<GelismisNesneTaramaSonucu> matches)
        {
            return new GelismisSilmeOturumu(matches);
        }

        /// <summary>
        /// Same batching pattern as TaramaAdimi, but entities are opened for write and erased.
        /// Silinen counts erasures and Basarisiz counts exceptions.
        /// </summary>
        public static void SilmeAdimi(Document doc, GelismisSilmeOturumu session, int batchSize)
        {
            if (doc == null || session == null || session.Tamamlandi) return;
            batchSize = Math.Max(1, batchSize);

            int baslangic = session.Index;
            int bitis = Math.Min(session.ObjectIds.Count, baslangic + batchSize);

            Database db = doc.Database;
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                for (int i = baslangic; i < bitis; i++)
                {
                    if (session.IptalEdildi) break;
                    ObjectId id = session.ObjectIds[i];
                    session.Index = i + 1;
                    // Null ids still use up their place in Index but change neither counter.
                    if (id.IsNull) continue;

                    try
                    {
                        Entity ent = tr.GetObject(id, OpenMode.ForWrite) as Entity;
                        // Objects that are not entities, or that are already erased, are skipped
                        // without counting.
                        if (ent == null || ent.IsErased) continue;
                        ent.Erase();
                        session.Silinen++;
                    }
                    catch
                    {
                        // Any exception while opening or erasing one entity is counted, and the
                        // loop goes on with the rest of the batch.
                        session.Basarisiz++;
                    }
                }
                // Committing makes this batch's erasures part of the drawing; each batch is
                // committed on its own.
                tr.Commit();
            }
        }

        /// <summary>
        /// Replaces the editor's implied (pickfirst) selection with the ids of the given matches.
        /// Null entries and null ids are dropped first.
        /// </summary>
        public static void AutoCadSecimineAktar(Document doc, IEnumerable<GelismisNesneTaramaSonucu> matches)
        {
            if (doc == null || matches == null) return;
            ObjectId[] ids = matches.Where(x => x != null && !x.ObjectId.IsNull).Select(x => x.ObjectId).ToArray();
            doc.Editor.SetImpliedSelection(ids);
        }

        /// <summary>
        /// Runs the filters in a fixed order and returns false at the first one that fails. The
        /// type check is done before the entity is opened, because it needs only the ObjectId. A
        /// result is built only when every criterion passes. It carries the color and vertex count
        /// even when those filters are off.
        /// </summary>
        private static bool TryEvaluateObject(ObjectId id, Transaction tr, GelismisTaramaAlani alan, GelismisNesneFiltreKriterleri kriter, out GelismisNesneTaramaSonucu result)
        {
            result = null;
            if (id.IsNull) return false;

            // Silinmiş nesneler ObjectClass ve Handle bakımından erişilemez olabilir; önce tipi alma işlemi yapılmaz.
            try { if (id.IsErased) return false; } catch { return false; }

            string tip = TipAnahtariniAl(id);
            // A null or empty type list means no type filter. Whether the match is case-sensitive
            // depends on how the caller built the collection.
            if (kriter.TurAnahtarlari != null && kriter.TurAnahtarlari.Count > 0 && !kriter.TurAnahtarlari.Contains(tip))
            {
                return false;
            }

            Entity ent;
            // Passing false for openErased makes an erased object throw, and the catch turns that
            // into no match.
            try { ent = tr.GetObject(id, OpenMode.ForRead, false) as Entity; }
            catch { return false; }
            if (ent == null || ent.IsErased) return false;

            if (!AlanUygun(ent, alan)) return false;
            // A blank layer filter passes everything; otherwise the exact-name test and the
            // contains test must both hold.
            if (!MetinEsit(ent.Layer, kriter.KatmanTamAdi)) return false;
            if (!MetinIcerir(ent.Layer, kriter.KatmanIcerir)) return false;

            string handle = string.Empty;
            // Handle.ToString gives the hexadecimal handle. If reading it throws, the handle stays
            // empty, and only a blank handle filter can still pass.
            try { handle = ent.Handle.ToString(); } catch { }
            if (!MetinEsit(handle, kriter.HandleTam)) return false;

            string cizgiTipi = string.Empty;
            try { cizgiTipi = ent.Linetype ?? string.Empty; } catch { }
            if (!MetinIcerir(cizgiTipi, kriter.CizgiTipiIcerir)) return false;

            Color etkinRenk;
            string renkAciklamasi;
            // The color is read even when the color filter is off, because the description and
            // packed value go into the result.
            bool renkOkundu = TryGetEffectiveColor(ent, tr, kriter.ByLayerRenginiCoz, out etkinRenk, out renkAciklamasi);
            if (kriter.RenkFiltresiAktif)
            {
                // With the filter on, an unreadable color rejects the entity in both include and
                // exclude mode.
                if (!renkOkundu) return false;
                // Example: R=255, G=128, B=0 packs to 16711680 + 32768 + 0 = 16744448 (0xFF8000),
                // the form the list is compared in.
                int rgb = PackRgb(etkinRenk);
                bool listededir = kriter.RenkRgbListesi != null && kriter.RenkRgbListesi.Contains(rgb);
                if (kriter.RenkFiltreModu == GelismisRenkFiltreModu.DahilEt)
                {
                    if (!listededir) return false;
                }
                else
                {
                    if (listededir) return false;
                }
            }

            // Only Hepsi skips this test; in the other modes, any type TryGetClosed does not
            // recognise fails.
            if (kriter.KapaliFiltre != GelismisKapaliFiltre.Hepsi)
            {
                bool kapali;
                if (!TryGetClosed(ent, out kapali)) return false;
                if (kriter.KapaliFiltre == GelismisKapaliFiltre.Kapali && !kapali) return false;
                if (kriter.KapaliFiltre == GelismisKapaliFiltre.Acik && kapali) return false;
            }

            int? kirikNoktasi = null;
            int kirikSayisi;
            // Counting old-style 2D and 3D polyline vertices means enumerating their vertex ids,
            // so it happens only when a vertex criterion needs it. Lightweight polylines are
            // always counted for the result.
            bool kirikKriteriVar = kriter.MinKirikAktif || kriter.MaxKirikAktif;
            if (TryGetVertexCount(ent, kirikKriteriVar, out kirikSayisi))
            {
                kirikNoktasi = kirikSayisi;
            }

            if (kriter.MinKirikAktif || kriter.MaxKirikAktif)
            {
                // When a vertex bound is active, an entity whose vertices cannot be counted (for
                // example a circle) fails.
                if (!kirikNoktasi.HasValue) return false;
                if (kriter.MinKirikAktif && kirikNoktasi.Value < kriter.MinKirik) return false;
                if (kriter.MaxKirikAktif && kirikNoktasi.Value > kriter.MaxKirik) return false;
            }

            if (kriter.MinUzunlukAktif || kriter.MaxUzunlukAktif)
            {
                double uzunluk;
                // Non-curves and curves whose length cannot be measured fail whenever a length
                // bound is active.
                if (!TryGetLength(ent, out uzunluk)) return false;
                if (kriter.MinUzunlukAktif && uzunluk < kriter.MinUzunluk) return false;
                if (kriter.MaxUzunlukAktif && uzunluk > kriter.MaxUzunluk) return false;
            }

            if (kriter.MinAlanAktif || kriter.MaxAlanAktif)
            {
                double alanDegeri;
                // Only a closed lightweight polyline, a circle or a region can give an area;
                // anything else fails an area bound.
                if (!TryGetArea(ent, out alanDegeri)) return false;
                if (kriter.MinAlanAktif && alanDegeri < kriter.MinAlan) return false;
                if (kriter.MaxAlanAktif && alanDegeri > kriter.MaxAlan) return false;
            }

            if (!string.IsNullOrWhiteSpace(kriter.MetinIcerir))
            {
                string metin;
                // Unlike MetinIcerir, this filter value is not trimmed, so leading or trailing
                // spaces must match too.
                if (!TryGetText(ent, out metin) || metin.IndexOf(kriter.MetinIcerir, StringComparison.CurrentCultureIgnoreCase) < 0)
                {
                    return false;
                }
            }

            if (!string.IsNullOrWhiteSpace(kriter.BlokAdiIcerir))
            {
                string bloksAdi;
                // Entities other than block references fail whenever a block-name filter is given.
                if (!TryGetBlockName(ent, tr, out bloksAdi) || bloksAdi.IndexOf(kriter.BlokAdiIcerir, StringComparison.CurrentCultureIgnoreCase) < 0)
                {
                    return false;
                }
            }

            if (!renkOkundu)
                renkAciklamasi = "ByBlock / Tanımsız";

            result = new GelismisNesneTaramaSonucu
            {
                ObjectId = id,
                Handle = handle,
                Tur = tip,
                Katman = ent.Layer,
                Renk = renkAciklamasi,
                RenkRgb = renkOkundu ? PackRgb(etkinRenk) : -1,
                KirikNoktasi = kirikNoktasi
            };
            return true;
        }

        /// <summary>
        /// Gets the type key from the ObjectId's class metadata without opening the object. It
        /// prefers the trimmed DXF name, falls back to the class name, and gives an empty string
        /// when there is no class.
        /// </summary>
        private static string TipAnahtariniAl(ObjectId id)
        {
            if (id.ObjectClass == null) return string.Empty;
            string dxfName = id.ObjectClass.DxfName;
            if (!string.IsNullOrWhiteSpace(dxfName)) return dxfName.Trim();
            return (id.ObjectClass.Name ?? string.Empty).Trim();
        }

        /// <summary>
        /// A null area or TumCizim passes everything. PencereIci requires the bounding box to lie
        /// fully inside the window; any other mode only needs the boxes to overlap. Only X and Y
        /// are compared. Example: window X 0 to 10 and entity X 8 to 12 fails PencereIci but passes
        /// the overlap test.
        /// </summary>
        private static bool AlanUygun(Entity ent, GelismisTaramaAlani alan)
        {
            if (alan == null || alan.Mod == GelismisTaramaAlanModu.TumCizim)
            {
                return true;
            }

            Extents3d ext;
            // An entity with no readable extents fails every area mode except the whole-drawing
            // one.
            if (!TryGetExtents(ent, out ext)) return false;

            double minX = ext.MinPoint.X, minY = ext.MinPoint.Y, maxX = ext.MaxPoint.X, maxY = ext.MaxPoint.Y;
            
            if (alan.Mod == GelismisTaramaAlanModu.PencereIci)
            {
                return minX >= alan.MinX && maxX <= alan.MaxX && minY >= alan.MinY && maxY <= alan.MaxY;
            }

            // The strict comparisons mean a box that only touches the window edge still counts as
            // overlapping.
            return !(maxX < alan.MinX || minX > alan.MaxX || maxY < alan.MinY || minY > alan.MaxY);
        }

        private static bool TryGetExtents(Entity ent, out Extents3d ext)
        {
            ext = new Extents3d();
            try
            {
                // Bounds is null for entities without extents; GeometricExtents is tried next
                // because it throws instead.
                var b = ent.Bounds;
                if (b.HasValue)
                {
                    ext = b.Value;
                    return true;
                }
            }
            catch { }

            try
            {
                ext = ent.GeometricExtents;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Nesne kendi üzerinde RGB rengi döndürmezse ACI/ByLayer bilgisi katman üzerinden çözülür.
        /// RGB bilgisi olmayan veya burada çözülemeyen nesneler ByBlock / Tanımsız olarak geçilerek filtreleme devam eder.
        /// </summary>
        private static bool TryGetEffectiveColor(Entity ent, Transaction tr, bool resolveByLayer, out Color color, out string description)
        {
            // Color index 256 means ByLayer and 0 means ByBlock. ByLayer is resolved to the
            // layer's color only when resolveByLayer is set. ByBlock always returns false.
            // Example: a ByLayer entity on a layer with index 1 is described as "ByLayer ACI 1
            // #FF0000".
            color = Color.Empty;
            description = string.Empty;
            try
            {
                Autodesk.AutoCAD.Colors.Color cizimRengi = ent.Color;
                int aci = ent.ColorIndex;
                string onEk = string.Empty;

                if (aci == 256)
                {
                    if (!resolveByLayer) return false;
                    LayerTableRecord ltr = tr.GetObject(ent.LayerId, OpenMode.ForRead, false) as LayerTableRecord;
                    if (ltr == null) return false;
                    cizimRengi = ltr.Color;
                    aci = cizimRengi.ColorIndex;
                    onEk = "ByLayer ";
                }
                else if (aci == 0)
                {
                    // ByBlock rengi gerçek referans/blok bağlamı dışında başlı başına çözümlenemez.
                    return false;
                }

                var rgb = cizimRengi.ColorValue;
                // Rebuilding from R, G and B gives an opaque color that can be compared and packed
                // consistently.
                color = Color.FromArgb(rgb.R, rgb.G, rgb.B);
                string hex = string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}", color.R, color.G, color.B);
                // Index 1 to 255 gets an "ACI n" label before the hex code; any other index gets
                // only the hex code with the optional ByLayer prefix.
                if (aci >= 1 && aci <= 255)
                {
                    description = onEk + "ACI " + aci.ToString(CultureInfo.InvariantCulture) + "  " + hex;
                }
                else
                {
                    description = onEk + hex;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Alpha is dropped, so values run from 0 to 0xFFFFFF and never collide with the -1 used
        /// for an unread color.
        /// </summary>
        private static int PackRgb(Color color)
        {
            return (color.R << 16) | (color.G << 8) | color.B;
        }

        /// <summary>
        /// Lightweight polylines give NumberOfVertices directly. Polyline2d and Polyline3d are
        /// counted only when allowLegacyEnumeration is true, by enumerating their vertex ids. Other
        /// types return false.
        /// </summary>
        private static bool TryGetVertexCount(Entity ent, bool allowLegacyEnumeration, out int count)
        {
            count = 0;
            Polyline pl = ent as Polyline;
            if (pl != null)
            {
                try { count = pl.NumberOfVertices; return true; }
                catch { return false; }
            }

            if (!allowLegacyEnumeration) return false;

            Polyline2d p2d = ent as Polyline2d;
            if (p2d != null)
            {
                try
                {
                    int c = 0;
                    foreach (ObjectId vid in p2d)
                    {
                        c++;
                        if (c == int.MaxValue) break; // Savunmacı taşma koruması
                    }
                    count = c;
                    return true;
                }
                catch { return false; }
            }

            Polyline3d p3d = ent as Polyline3d;
            if (p3d != null)
            {
                try
                {
                    int c = 0;
                    foreach (ObjectId vid in p3d)
                    {
                        c++;
                        if (c == int.MaxValue) break;
                    }
                    count = c;
                    return true;
                }
                catch { return false; }
            }

            return false;
        }

        /// <summary>
        /// Circles and regions count as closed, and lines and arcs as open; polylines report their
        /// own Closed flag. Any other type returns false, meaning unknown.
        /// </summary>
        private static bool TryGetClosed(Entity ent, out bool closed)
        {
            closed = false;
            Polyline pl = ent as Polyline;
            if (pl != null) { closed = pl.Closed; return true; }
            Polyline2d p2d = ent as Polyline2d;
            if (p2d != null) { closed = p2d.Closed; return true; }
            Polyline3d p3d = ent as Polyline3d;
            if (p3d != null) { closed = p3d.Closed; return true; }
            if (ent is Circle || ent is Autodesk.AutoCAD.DatabaseServices.Region) { closed = true; return true; }
            if (ent is Line || ent is Arc) { closed = false; return true; }
            return false;
        }

        /// <summary>
        /// Takes the distance along the curve at the end parameter minus that at the start.
        /// Example: a line from (0,0) to (3,4) gives 5. NaN or infinite results count as failure.
        /// </summary>
        private static bool TryGetLength(Entity ent, out double length)
        {
            length = 0;
            Curve crv = ent as Curve;
            if (crv == null) return false;
            try
            {
                double d1 = crv.GetDistanceAtParameter(crv.StartParam);
                double d2 = crv.GetDistanceAtParameter(crv.EndParam);
                length = Math.Abs(d2 - d1);
                return !double.IsNaN(length) && !double.IsInfinity(length);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// An open lightweight polyline gives no area. A circle's area comes from its radius:
        /// radius 2 gives about 12.566. Absolute values guard against signed areas.
        /// </summary>
        private static bool TryGetArea(Entity ent, out double area)
        {
            area = 0;
            try
            {
                Polyline pl = ent as Polyline;
                if (pl != null && pl.Closed)
                {
                    area = Math.Abs(pl.Area);
                    return true;
                }
                Circle c = ent as Circle;
                if (c != null)
                {
                    area = Math.PI * c.Radius * c.Radius;
                    return true;
                }
                Autodesk.AutoCAD.DatabaseServices.Region rg = ent as Autodesk.AutoCAD.DatabaseServices.Region;
                if (rg != null)
                {
                    area = Math.Abs(rg.Area);
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// DBText gives its TextString. MText gives its Text property, which is the plain text
        /// without formatting codes. Any other entity returns false.
        /// </summary>
        private static bool TryGetText(Entity ent, out string text)
        {
            text = string.Empty;
            DBText dbText = ent as DBText;
            if (dbText != null) { text = dbText.TextString ?? string.Empty; return true; }
            MText mText = ent as MText;
            if (mText != null) { text = mText.Text ?? string.Empty; return true; }
            return false;
        }

        private static bool TryGetBlockName(Entity ent, Transaction tr, out string name)
        {
            name = string.Empty;
            BlockReference br = ent as BlockReference;
            if (br == null) return false;
            try
            {
                // For a dynamic block the definition's name is used instead of the anonymous block
                // behind the reference, so the filter matches the name the user knows.
                ObjectId blockId = br.IsDynamicBlock && !br.DynamicBlockTableRecord.IsNull
                    ? br.DynamicBlockTableRecord
                    : br.BlockTableRecord;
                BlockTableRecord btr = tr.GetObject(blockId, OpenMode.ForRead, false) as BlockTableRecord;
                if (btr == null) return false;
                name = btr.Name ?? string.Empty;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A blank filter matches everything. The filter is trimmed but the actual value is not; a
        /// null actual is treated as empty, and the comparison ignores case in the current culture.
        /// </summary>
        private static bool MetinEsit(string actual, string filter)
        {
            if (string.IsNullOrWhiteSpace(filter)) return true;
            return string.Equals(actual ?? string.Empty, filter.Trim(), StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Same blank-filter and trimming rules as MetinEsit, but it only needs the filter to
        /// appear somewhere in the value.
        /// </summary>
        private static bool MetinIcerir(string actual, string filter)
        {
            if (string.IsNullOrWhiteSpace(filter)) return true;
            return (actual ?? string.Empty).IndexOf(filter.Trim(), StringComparison.CurrentCultureIgnoreCase) >= 0;
        }
    }
}
