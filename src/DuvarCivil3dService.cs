/*
 * Carries the wall tools' picks from the drawing into design inputs and draws the design results.
 * Picking methods return descriptors or ObjectIds, or null / ObjectId.Null on cancel. Sampling
 * walks the route by Km through GuzergahNoktasi and reads both surfaces at each point.
 * YatayHedefleriUygula then writes side widths into those same sample objects. A saved type
 * section is found again by its name, which is both a key in the named-objects dictionary entry
 * and a block name. UcBoyutluDuvarOlustur sweeps those blocks' parts along the route. Each method
 * that writes to the drawing locks the document and commits one transaction at its end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using AcColor = Autodesk.AutoCAD.Colors.Color;
using CivilSurface = Autodesk.Civil.DatabaseServices.Surface;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;

namespace _valmeTia
{
    /// <summary>
    /// The wall tools' drawing work: picking the route, side targets, surfaces and type-section polylines;
    /// sampling the surfaces along the route; saving a type section as a block; drawing the wall's long profile
    /// and its 3D model. A type-section block holds its parts on the layers DUVAR_PERDE, DUVAR_TEMEL,
    /// DUVAR_TOPUK and DUVAR_GROBETON, drawn about the wall axis / foundation-top reference point.
    /// </summary>
    internal static class DuvarCivil3dService
    {
        /// <summary>
        /// Key of the named-objects dictionary entry that lists saved type sections; each of its
        /// keys is a block name.
        /// </summary>
        internal const string TipSozlugu = "1E1_DUVAR_TIPLERI";
        /// <summary>
        /// The order matters: index i gives the layer suffix of the i-th polyline in
        /// TipKesitBloguOlustur and the colour index in UcBoyutluDuvarOlustur.
        /// </summary>
        internal static readonly string[] Roller = { "PERDE", "TEMEL", "TOPUK", "GROBETON" };

        #region Ekrandan seçim

        /// <summary>
        /// Returns null on cancel; otherwise a route descriptor whose Km range depends on the
        /// picked type.
        /// </summary>
        internal static DuvarGuzergahTanimi EkrandanGuzergahSec(Document doc)
        {
            var opt = new PromptEntityOptions("\nDuvar güzergahını seçin (Alignment / Polyline): ");
            opt.SetRejectMessage("\nAlignment veya Polyline seçilmelidir.");
            // The true flag asks for an exact class match, so only lightweight polylines pass; 3D
            // polylines are not accepted as a route.
            opt.AddAllowedClass(typeof(Alignment), true);
            opt.AddAllowedClass(typeof(Polyline), true);
            PromptEntityResult r = doc.Editor.GetEntity(opt);
            if (r.Status != PromptStatus.OK) return null;
            var o = r.ObjectId.GetObject(OpenMode.ForRead);
            if (o is Alignment al)
                return new DuvarGuzergahTanimi { Id = r.ObjectId, Ad = al.Name, Tip = DuvarGuzergahTipi.Alignment, BaslangicKm = al.StartingStation, BitisKm = al.EndingStation };
            var pl = (Polyline)o;
            // A polyline's Km runs from 0 to its length, measured along it from its start.
            return new DuvarGuzergahTanimi { Id = r.ObjectId, Ad = "Polyline " + pl.Handle, Tip = DuvarGuzergahTipi.Polyline, BaslangicKm = 0, BitisKm = pl.Length };
        }

        /// <summary>
        /// Picks a side target for the foundation width; null means the user cancelled.
        /// </summary>
        internal static DuvarYatayHedefTanimi EkrandanYatayHedefSec(Document doc, string mesaj)
        {
            var opt = new PromptEntityOptions("\n" + mesaj);
            opt.SetRejectMessage("\nAlignment, Polyline veya 3D Polyline seçilmelidir.");
            opt.AddAllowedClass(typeof(Alignment), true);
            opt.AddAllowedClass(typeof(Polyline), true);
            opt.AddAllowedClass(typeof(Polyline3d), true);
            PromptEntityResult r = doc.Editor.GetEntity(opt);
            if (r.Status != PromptStatus.OK) return null;
            var o = r.ObjectId.GetObject(OpenMode.ForRead);
            if (o is Alignment al) return new DuvarYatayHedefTanimi { Id = r.ObjectId, Ad = al.Name, Tip = DuvarYatayHedefTipi.Alignment };
            // Non-alignment targets are named by their handle; the type records whether it was a
            // 2D or a 3D polyline.
            return new DuvarYatayHedefTanimi { Id = r.ObjectId, Ad = ((Entity)o).Handle.ToString(), Tip = o is Polyline3d ? DuvarYatayHedefTipi.Polyline3d : DuvarYatayHedefTipi.Polyline };
        }

        internal static ObjectId EkrandanYuzeySec(Document doc, string mesaj)
        {
            var opt = new PromptEntityOptions("\n" + mesaj);
            opt.SetRejectMessage("\nBir yüzey seçilmelidir.");
            // The false flag lets any class derived from Surface be picked.
            opt.AddAllowedClass(typeof(CivilSurface), false);
            PromptEntityResult r = doc.Editor.GetEntity(opt);
            return r.Status == PromptStatus.OK ? r.ObjectId : ObjectId.Null;
        }

        internal static ObjectId EkrandanKapaliPolylineSec(Document doc, string mesaj)
        {
            var opt = new PromptEntityOptions("\n" + mesaj);
            opt.SetRejectMessage("\nPolyline seçilmelidir.");
            opt.AddAllowedClass(typeof(Polyline), true);
            PromptEntityResult r = doc.Editor.GetEntity(opt);
            if (r.Status != PromptStatus.OK) return ObjectId.Null;
            // A cancel returns ObjectId.Null, but a picked open polyline throws, so callers must
            // handle both outcomes.
            if (!((Polyline)r.ObjectId.GetObject(OpenMode.ForRead)).Closed) throw new InvalidOperationException("Seçilen Polyline kapalı olmalıdır.");
            return r.ObjectId;
        }

        internal static Point3d? EkrandanNoktaSec(Document doc, string mesaj)
        {
            PromptPointResult r = doc.Editor.GetPoint("\n" + mesaj);
            return r.Status == PromptStatus.OK ? r.Value : (Point3d?)null;
        }

        internal static Point3d ProfilYeriSec(Document doc)
        {
            // Unlike the other pickers, a cancel here throws, because the profile cannot be drawn
            // without a base point.
            Point3d? p = EkrandanNoktaSec(doc, "Duvar boy profilinin sol alt köşesini seçin: ");
            if (p == null) throw new InvalidOperationException("Profil yeri seçilmedi.");
            return p.Value;
        }

        #endregion

        #region Listeler

        internal static List<DuvarCadObjectItem> YuzeyleriListele(Document doc)
        {
            var list = new List<DuvarCadObjectItem>();
            // The surface list comes from CivilApplication.ActiveDocument.
            foreach (ObjectId id in CivilApplication.ActiveDocument.GetSurfaceIds())
                list.Add(new DuvarCadObjectItem { Id = id, Name = ((CivilSurface)id.GetObject(OpenMode.ForRead)).Name });
            return list;
        }

        /// <summary>The type sections saved with TipKesitBloguOlustur whose blocks still exist.</summary>
        internal static List<DuvarTipKesitBilgisi> DuvarTipleriniListele(Document doc)
        {
            var list = new List<DuvarTipKesitBilgisi>();
            Database db = doc.Database;
            var nod = (DBDictionary)db.NamedObjectsDictionaryId.GetObject(OpenMode.ForRead);
            // No dictionary means no type has been saved yet.
            if (!nod.Contains(TipSozlugu)) return list;
            var bt = (BlockTable)db.BlockTableId.GetObject(OpenMode.ForRead);
            foreach (DBDictionaryEntry e in (DBDictionary)nod.GetAt(TipSozlugu).GetObject(OpenMode.ForRead))
                if (bt.Has(e.Key)) list.Add(new DuvarTipKesitBilgisi { BlockName = e.Key });
            return list;
        }

        #endregion

        /// <summary>
        /// Saves the four closed polylines as a block (their copies moved so that the reference point is the
        /// block's origin, each on its role's layer) and records it as a wall type.
        /// </summary>
        internal static DuvarTipKesitBilgisi TipKesitBloguOlustur(Document doc, string ad, ObjectId perdeId, ObjectId temelId, ObjectId topukId, ObjectId grobetonId, Point3d referans, bool kaynaklariSil)
        {
            // Null and whitespace-only names become empty and are rejected.
            ad = (ad ?? "").Trim();
            if (ad.Length == 0) throw new InvalidOperationException("Tip adı boş olamaz.");
            ObjectId[] parcalar = { perdeId, temelId, topukId, grobetonId };
            // All four roles are required, since the 3D solids depend on each part's layer.
            if (parcalar.Any(x => x.IsNull)) throw new InvalidOperationException("Perde, temel, topuk ve grobeton polylineları seçilmelidir.");
            Database db = doc.Database;
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
                // Throwing here, before commit, discards everything done in the transaction.
                if (bt.Has(ad)) throw new InvalidOperationException("Bu adla bir blok zaten var: " + ad);
                var btr = new BlockTableRecord { Name = ad };
                bt.Add(btr);
                tr.AddNewlyCreatedDBObject(btr, true);
                // Moves the copies so that the chosen reference point lands on the block origin;
                // the section is later placed by that point.
                Matrix3d tasima = Matrix3d.Displacement(Point3d.Origin - referans);
                for (int i = 0; i < parcalar.Length; i++)
                {
                    // Opened for write because the source may be erased below; a non-polyline id
                    // fails the cast and aborts the whole save.
                    var kaynak = (Polyline)tr.GetObject(parcalar[i], OpenMode.ForWrite);
                    var kopya = (Polyline)kaynak.GetTransformedCopy(tasima);
                    // Array position gives the role: perdeId goes to DUVAR_PERDE and grobetonId to
                    // DUVAR_GROBETON.
                    kopya.Layer = KatmanHazirla(tr, db, "DUVAR_" + Roller[i]);
                    btr.AppendEntity(kopya);
                    tr.AddNewlyCreatedDBObject(kopya, true);
                    // The erase happens in the same transaction, so a later failure leaves the
                    // source polylines in place.
                    if (kaynaklariSil) kaynak.Erase();
                }
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
                // Creates the type dictionary on first use.
                if (!nod.Contains(TipSozlugu)) nod.SetAt(TipSozlugu, new DBDictionary());
                var tipler = (DBDictionary)tr.GetObject(nod.GetAt(TipSozlugu), OpenMode.ForWrite);
                // The record stores the type name as text under its own key; SetAt replaces any
                // earlier record of that name.
                tipler.SetAt(ad, new Xrecord { Data = new ResultBuffer(new TypedValue((int)DxfCode.Text, ad)) });
                tr.Commit();
            }
            return new DuvarTipKesitBilgisi { BlockName = ad };
        }

        /// <summary>
        /// Creates the layer with default properties if it is missing, opening the table for write
        /// only then. It returns the name, so callers can assign it inline, and it needs the
        /// caller's open transaction.
        /// </summary>
        internal static string KatmanHazirla(Transaction tr, Database db, string ad)
        {
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (!lt.Has(ad))
            {
                lt.UpgradeOpen();
                var rec = new LayerTableRecord { Name = ad };
                lt.Add(rec);
                tr.AddNewlyCreatedDBObject(rec, true);
            }
            return ad;
        }

        /// <summary>The route's plan point and unit direction at a Km.</summary>
        internal static Point2d GuzergahNoktasi(DuvarGuzergahTanimi g, double km, out Vector2d yon)
        {
            // Alignments and polylines take separate paths; any other object type fails the
            // polyline cast.
            var o = g.Id.GetObject(OpenMode.ForRead);
            if (o is Alignment al)
            {
                double x = 0, y = 0, b = 0;
                // Offset 0 puts the point on the alignment itself with a tolerance of 0.001. The
                // returned angle b becomes the direction vector through cos and sin, i.e. it is
                // measured from the X axis.
                al.PointLocation(km, 0, 0.001, ref x, ref y, ref b);
                yon = new Vector2d(Math.Cos(b), Math.Sin(b));
                return new Point2d(x, y);
            }
            var pl = (Polyline)o;
            // The Km is clamped to the polyline: −5 becomes 0, and a value past the end becomes
            // the length; alignment stations are not clamped.
            double d = Math.Max(0, Math.Min(pl.Length, km));
            double param = pl.GetParameterAtDistance(d);
            var p = pl.GetPointAtParameter(param);
            var v = pl.GetFirstDerivative(param);
            // The tangent is the first derivative, flattened to plan and normalised.
            yon = new Vector2d(v.X, v.Y).GetNormal();
            return new Point2d(p.X, p.Y);
        }

        /// <summary>Terrain and reference elevations every step from the start Km to the end Km (the end included); points off either surface are left out.</summary>
        internal static List<DuvarHamOrnek> YuzeyOrnekleriniOku(Document doc, DuvarGuzergahTanimi g, ObjectId araziId, ObjectId referansId, double baslangicKm, double bitisKm, double adim)
        {
            // Gecerli is the route's own validity flag; a null route also fails here.
            if (g == null || !g.Gecerli) throw new InvalidOperationException("Geçerli bir duvar güzergahı yok.");
            if (bitisKm <= baslangicKm) throw new InvalidOperationException("Bitiş km başlangıç km'den büyük olmalıdır.");
            // A step of zero or less falls back to 1.
            if (adim <= 0) adim = 1;
            var arazi = (CivilSurface)araziId.GetObject(OpenMode.ForRead);
            var referans = (CivilSurface)referansId.GetObject(OpenMode.ForRead);
            var list = new List<DuvarHamOrnek>();
            var kmler = new List<double>();
            // The 1e-9 margin stops a duplicate end point. Example: 0 to 10 by 3 gives 0, 3, 6, 9,
            // then 10; 0 to 9 by 3 gives 0, 3, 6, then 9 once.
            for (double km = baslangicKm; km < bitisKm - 1e-9; km += adim) kmler.Add(km);
            // The end Km is always sampled, even when the step does not reach it exactly.
            kmler.Add(bitisKm);
            foreach (double km in kmler)
            {
                Vector2d yon;
                Point2d p = GuzergahNoktasi(g, km, out yon);
                double za, zr;
                try { za = arazi.FindElevationAtXY(p.X, p.Y); zr = referans.FindElevationAtXY(p.X, p.Y); }
                catch { continue; }
                list.Add(new DuvarHamOrnek { Km = km, X = p.X, Y = p.Y, AraziKotu = za, ReferansKotu = zr });
            }
            return list;
        }

        /// <summary>
        /// The plan distance from each sample, across the route, to the left and right targets becomes the sample's
        /// foundation target width on that side. Returns a line for each side that got a target.
        /// </summary>
        internal static List<string> YatayHedefleriUygula(Document doc, DuvarGuzergahTanimi g, List<DuvarHamOrnek> ornekler, DuvarYatayHedefTanimi sol, DuvarYatayHedefTanimi sag)
        {
            var mesajlar = new List<string>();
            // Both sides run the same code; the Sol flag only chooses which sample field gets the
            // distance.
            foreach (var taraf in new[] { new { Hedef = sol, Sol = true }, new { Hedef = sag, Sol = false } })
            {
                // A side with no target, or marked Yok, is skipped and gets no message.
                if (taraf.Hedef == null || taraf.Hedef.Tip == DuvarYatayHedefTipi.Yok) continue;
                var hedef = (Curve)taraf.Hedef.Id.GetObject(OpenMode.ForRead, false) as Curve;
                // When the target is an alignment, its offset is used instead of the closest-point
                // search.
                var hedefAlignment = taraf.Hedef.Id.GetObject(OpenMode.ForRead) as Alignment;
                int sayi = 0;
                foreach (DuvarHamOrnek o in ornekler)
                {
                    double mesafe;
                    if (hedefAlignment != null)
                    {
                        double st = 0, off = 0;
                        hedefAlignment.StationOffset(o.X, o.Y, ref st, ref off);
                        // The offset's sign gives the side; the absolute value keeps the width
                        // positive.
                        mesafe = Math.Abs(off);
                    }
                    else
                    {
                        // Projecting along Z makes a 3D polyline's elevations irrelevant; false
                        // means the curve is not extended past its ends.
                        Point3d q = hedef.GetClosestPointTo(new Point3d(o.X, o.Y, 0), Vector3d.ZAxis, false);
                        // The distance is measured in plan, with Z ignored on both points.
                        mesafe = new Point2d(q.X, q.Y).DistanceTo(new Point2d(o.X, o.Y));
                    }
                    // The width is written into the caller's sample objects, replacing any earlier
                    // value for that side.
                    if (taraf.Sol) o.SolTemelHedefGenisligi = mesafe; else o.SagTemelHedefGenisligi = mesafe;
                    sayi++;
                }
                mesajlar.Add((taraf.Sol ? "Sol" : "Sağ") + " temel yatay hedefi " + sayi + " örneğe uygulandı.");
            }
            return mesajlar;
        }

        /// <summary>
        /// The long profile from the base point: Km to the right at the horizontal scale, elevations up at the
        /// vertical scale from the lowest foundation top: terrain, reference surface, wall top and foundation top
        /// (stepped), each panel's limits and number.
        /// </summary>
        internal static void DuvarProfiliniCiz(Document doc, DuvarTasarimSonucu sonuc, Point3d taban, double yatayCarpan, double duseyCarpan)
        {
            // At least two samples are needed to draw a line.
            if (sonuc == null || sonuc.Ornekler.Count < 2) throw new InvalidOperationException("Çizilecek duvar sonucu yok.");
            double km0 = sonuc.Ornekler[0].Km;
            // z0 is the lowest terrain, reference or foundation-top elevation, so the lowest point
            // sits on the base point's Y; with no foundation pieces, double.MaxValue keeps them
            // out of the minimum.
            double z0 = Math.Min(sonuc.Ornekler.Min(x => Math.Min(x.AraziKotu, x.ReferansKotu)), sonuc.TemelUstParcalari.Count == 0 ? double.MaxValue : sonuc.TemelUstParcalari.Min(x => x.Kot));
            // Example: base (100, 200), km0 = 0, scales 1 and 10; Km 50 at z0 + 3 maps to (150,
            // 230).
            Func<double, double, Point2d> P = (km, z) => new Point2d(taban.X + (km - km0) * yatayCarpan, taban.Y + (z - z0) * duseyCarpan);
            Database db = doc.Database;
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                // Draws one open polyline with zero widths through the given points on the named
                // layer.
                Action<IEnumerable<Point2d>, string> ciz = (noktalar, katman) =>
                {
                    var pl = new Polyline();
                    foreach (var n in noktalar) pl.AddVertexAt(pl.NumberOfVertices, n, 0, 0, 0);
                    pl.Layer = KatmanHazirla(tr, db, katman);
                    ms.AppendEntity(pl);
                    tr.AddNewlyCreatedDBObject(pl, true);
                };
                // Terrain and reference follow every sample, so dropped samples simply join their
                // neighbours.
                ciz(sonuc.Ornekler.Select(o => P(o.Km, o.AraziKotu)), "DUVAR_PROFIL_ARAZI");
                ciz(sonuc.Ornekler.Select(o => P(o.Km, o.ReferansKotu)), "DUVAR_PROFIL_REFERANS");
                ciz(Basamaklar(sonuc.PerdeUstParcalari, P), "DUVAR_PROFIL_PERDE");
                ciz(Basamaklar(sonuc.TemelUstParcalari, P), "DUVAR_PROFIL_TEMEL");
                // Labels sit 0.5 above the highest wall top of all panels, or above z0 when there
                // are none.
                double zUst = sonuc.Anolar.Count == 0 ? z0 : sonuc.Anolar.Max(a => a.PerdeUstKotu);
                foreach (DuvarAno ano in sonuc.Anolar)
                {
                    // A vertical mark at each panel's start runs from its foundation top to its
                    // wall top.
                    ciz(new[] { P(ano.BaslangicKm, ano.TemelUstKotu), P(ano.BaslangicKm, ano.PerdeUstKotu) }, "DUVAR_PROFIL_ANO");
                    // Text height grows with the vertical scale but never falls below 0.25.
                    var t = new DBText { TextString = ano.No + (string.IsNullOrEmpty(ano.TipAdi) ? "" : " " + ano.TipAdi), Height = 0.25 * Math.Max(1, duseyCarpan), Layer = KatmanHazirla(tr, db, "DUVAR_PROFIL_ANO") };
                    // The label is centred on the panel's Km range.
                    var tp = P((ano.BaslangicKm + ano.BitisKm) / 2, zUst + 0.5);
                    t.Position = new Point3d(tp.X, tp.Y, 0);
                    ms.AppendEntity(t);
                    tr.AddNewlyCreatedDBObject(t, true);
                }
                tr.Commit();
            }
        }

        /// <summary>
        /// Example: pieces [0, 10] at 5 and [10, 20] at 6 give (0,5), (10,5), (10,6), (20,6): a
        /// vertical step at Km 10. Unsorted input is ordered by start Km first.
        /// </summary>
        private static IEnumerable<Point2d> Basamaklar(List<DuvarKotParcasi> parcalar, Func<double, double, Point2d> P)
        {
            foreach (var p in parcalar.OrderBy(x => x.BaslangicKm))
            {
                yield return P(p.BaslangicKm, p.Kot);
                yield return P(p.BitisKm, p.Kot);
            }
        }

        /// <summary>
        /// The 3D wall: 3D polylines of the wall top and the foundation top along the route and/or, for each panel,
        /// solids swept along the route from its type section's parts (placed at the panel's foundation top), in
        /// the parts' colours.
        /// </summary>
        internal static Duvar3DCizimSonucu UcBoyutluDuvarOlustur(Document doc, DuvarTasarimSonucu sonuc, bool solid, bool poly3d,
            System.Drawing.Color perdeRenk, System.Drawing.Color temelRenk, System.Drawing.Color topukRenk, System.Drawing.Color grobetonRenk)
        {
            // Needs a computed design with its route, which the solids use to place each panel.
            if (sonuc == null || sonuc.Guzergah == null) throw new InvalidOperationException("Önce duvar hesaplanmalıdır.");
            var cikti = new Duvar3DCizimSonucu();
            // Colour order follows Roller, so a role index picks its colour.
            var renkler = new[] { perdeRenk, temelRenk, topukRenk, grobetonRenk };
            Database db = doc.Database;
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                if (poly3d)
                {
                    // Two series, the wall top in the wall colour and the foundation top in the
                    // foundation colour.
                    foreach (var seri in new[] { new { Kot = (Func<DuvarTasarimOrnegi, double>)(o => o.PerdeUstKotu), Renk = perdeRenk }, new { Kot = (Func<DuvarTasarimOrnegi, double>)(o => o.TemelUstKotu), Renk = temelRenk } })
                    {
                        // Each vertex is a sample's plan point raised to that series' elevation.
                        var noktalar = new Point3dCollection(sonuc.Ornekler.Select(o => new Point3d(o.X, o.Y, seri.Kot(o))).ToArray());
                        // The false flag leaves the polyline open.
                        var p3 = new Polyline3d(Poly3dType.SimplePoly, noktalar, false) { Color = AcColor.FromColor(seri.Renk) };
                        ms.AppendEntity(p3);
                        tr.AddNewlyCreatedDBObject(p3, true);
                        cikti.Polyline3dSayisi++;
                    }
                }
                if (solid)
                {
                    foreach (DuvarAno ano in sonuc.Anolar)
                    {
                        // Panels with no type, or whose block no longer exists, are skipped
                        // without a message, so SolidSayisi counts only solids actually drawn.
                        if (string.IsNullOrEmpty(ano.TipAdi) || !bt.Has(ano.TipAdi)) continue;
                        Vector2d yon;
                        Point2d p = GuzergahNoktasi(sonuc.Guzergah, ano.BaslangicKm, out yon);
                        // The left normal is the route direction turned 90° counter-clockwise.
                        var sol = new Vector3d(-yon.Y, yon.X, 0);
                        // Maps the block's X to the left normal, Y to vertical and Z to the route
                        // direction, with the origin at the panel start and foundation-top
                        // elevation. A section drawn in plan with X across and Y up thus stands
                        // upright across the route.
                        Matrix3d yerlestir = Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis,
                            new Point3d(p.X, p.Y, ano.TemelUstKotu), sol, Vector3d.ZAxis, new Vector3d(yon.X, yon.Y, 0));
                        // The sweep path is a straight segment as long as the panel's Km range, in
                        // the direction found at its start Km.
                        var yol = new Polyline3d(Poly3dType.SimplePoly, new Point3dCollection(new[] { Point3d.Origin, new Point3d((ano.BitisKm - ano.BaslangicKm) * yon.X, (ano.BitisKm - ano.BaslangicKm) * yon.Y, 0) }), false);
                        // The path is built at the origin and then moved to the panel start at
                        // foundation-top elevation, the same point the profiles are placed at.
                        yol.TransformBy(Matrix3d.Displacement(new Vector3d(p.X, p.Y, ano.TemelUstKotu)));
                        // Only polylines in the block are swept; other entities are skipped.
                        foreach (ObjectId id in (BlockTableRecord)tr.GetObject(bt[ano.TipAdi], OpenMode.ForRead))
                        {
                            var parca = tr.GetObject(id, OpenMode.ForRead) as Polyline;
                            if (parca == null) continue;
                            // The role comes from the layer name with "DUVAR_" removed; a layer
                            // outside the four roles gives −1.
                            int rol = Array.IndexOf(Roller, parca.Layer.Replace("DUVAR_", ""));
                            // The placed profile is a copy used only for the sweep and is not
                            // added to the drawing.
                            var profil = (Polyline)parca.GetTransformedCopy(yerlestir);
                            var s = new Solid3d();
                            s.CreateSweptSolid(profil, yol, new SweepOptions());
                            // A role of −1 falls back to index 0, the wall colour.
                            s.Color = AcColor.FromColor(renkler[Math.Max(0, rol)]);
                            ms.AppendEntity(s);
                            tr.AddNewlyCreatedDBObject(s, true);
                            cikti.SolidSayisi++;
                        }
                    }
                }
                // Polylines and solids are committed together, so a failing sweep leaves none of
                // this call's objects in the drawing.
                tr.Commit();
            }
            return cikti;
        }
    }
}
