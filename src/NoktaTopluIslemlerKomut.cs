/*
 * Provides a modeless, spreadsheet-like editor for Civil 3D COGO points, opened from two AutoCAD
 * commands. The service reads every point into editable rows and snapshots each row's starting
 * values so edits can be detected later. It also lists point groups and the point numbers inside a
 * chosen group. On apply, the rows are validated and all deletions, additions, edits and
 * renumberings are written in one transaction. Points are first moved to spare high numbers so
 * that swapped or shifted numbers never collide midway.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace _valmeTia
{
    /// <summary>
    /// Excel benzeri toplu nokta düzenleme ekranı.
    /// </summary>
    public sealed class NoktaTopluIslemlerKomut
    {
        /// <summary>
        /// Holds the single open editor form so a repeated command reuses it; it is set back to
        /// null when the form closes.
        /// </summary>
        private static NoktaTopluIslemlerForm _form;

        /// <summary>
        /// The Session flag lets the command run in the application context.
        /// </summary>
        /// <summary>The ribbon's point editor: the bulk point list, behind the points right (4).</summary>
        [CommandMethod("1E1_NOKTA_EDITORU", CommandFlags.Session)]
        public void NoktaEditoruAc()
        {
            // The list opens only when CanOpen returns true; otherwise the command does nothing.
            if (Class6.CanOpen(4)) NoktaListesiniAc();
        }

        [CommandMethod("1E1_NOKTA_LISTESI", CommandFlags.Session)]
        public void NoktaListesiniAc()
        {
            // Both the AutoCAD document and the Civil document are needed: one supplies locking
            // and transactions, the other supplies the point and group collections.
            Document doc = Application.DocumentManager.MdiActiveDocument;
            CivilDocument civilDoc = CivilApplication.ActiveDocument;

            if (doc == null || civilDoc == null)
            {
                MessageBox.Show(
                    "Aktif Civil 3D çizimi bulunamadı.",
                    "Nokta Listesi",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);

                return;
            }

            // A form that is still alive is brought forward and activated instead of being opened
            // a second time.
            if (_form != null && !_form.IsDisposed)
            {
                _form.BringToFront();
                _form.Activate();
                return;
            }

            _form = new NoktaTopluIslemlerForm(doc, civilDoc);
            // Clearing the field on close lets the next command build a fresh form instead of
            // trying to reach a disposed one.
            _form.FormClosed += (a, b) => _form = null;
            // Shown modeless, so the command returns right away and the user can keep working in
            // the drawing while the editor stays open.
            Application.ShowModelessDialog(null, _form, false);
        }
    }

    /// <summary>
    /// One editable row for a COGO point, holding the current values next to the values read from
    /// the drawing (the Ilk fields), plus flags for new and pending-delete rows.
    /// </summary>
    internal sealed class NoktaTopluIslemSatiri
    {
        public ObjectId ObjectId { get; set; }
        public bool YeniNokta { get; set; }
        public bool Silinecek { get; set; }
        public int CiftGrupNo { get; set; }

        public uint NoktaNo { get; set; }
        public string NoktaAdi { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public string RawDescription { get; set; }
        public string FullDescription { get; set; }
        public double? Enlem { get; set; }
        public double? Boylam { get; set; }

        public uint IlkNoktaNo { get; set; }
        public string IlkNoktaAdi { get; set; }
        public double IlkX { get; set; }
        public double IlkY { get; set; }
        public double IlkZ { get; set; }
        public string IlkRawDescription { get; set; }

        /// <summary>
        /// ObjectId stays Null for rows that have no point in the drawing yet, and the strings
        /// start empty so comparisons never see null.
        /// </summary>
        public NoktaTopluIslemSatiri()
        {
            ObjectId = ObjectId.Null;
            NoktaAdi = string.Empty;
            RawDescription = string.Empty;
            FullDescription = string.Empty;
            IlkNoktaAdi = string.Empty;
            IlkRawDescription = string.Empty;
        }

        /// <summary>
        /// Reports whether the row differs from its snapshot; new and pending-delete rows always
        /// count as changed.
        /// </summary>
        public bool Degisti
        {
            get
            {
                if (YeniNokta || Silinecek)
                    return true;

                if (NoktaNo != IlkNoktaNo)
                    return true;

                // Names and raw descriptions are compared ordinally with null treated as empty, so
                // a case-only edit such as "a1" to "A1" counts as a change.
                if (!string.Equals(NoktaAdi ?? string.Empty, IlkNoktaAdi ?? string.Empty, StringComparison.Ordinal))
                    return true;

                // Coordinates use a 1e-9 tolerance: X going from 100.0 to 100.0000000005 is not a
                // change, while going to 100.000000002 is.
                if (Math.Abs(X - IlkX) > 0.000000001)
                    return true;

                if (Math.Abs(Y - IlkY) > 0.000000001)
                    return true;

                if (Math.Abs(Z - IlkZ) > 0.000000001)
                    return true;

                if (!string.Equals(RawDescription ?? string.Empty, IlkRawDescription ?? string.Empty, StringComparison.Ordinal))
                    return true;

                return false;
            }
        }

        /// <summary>
        /// Takes the current values as the new baseline, so Degisti returns false until the next
        /// edit, and clears both the new and delete flags.
        /// </summary>
        public void IlkDegerleriGuncelle()
        {
            IlkNoktaNo = NoktaNo;
            IlkNoktaAdi = NoktaAdi ?? string.Empty;
            IlkX = X;
            IlkY = Y;
            IlkZ = Z;
            IlkRawDescription = RawDescription ?? string.Empty;
            YeniNokta = false;
            Silinecek = false;
        }
    }

    /// <summary>
    /// Counts and the summary message returned by an apply run.
    /// </summary>
    internal sealed class NoktaUygulamaSonucu
    {
        public int Degistirilen { get; set; }
        public int Eklenen { get; set; }
        public int Silinen { get; set; }
        public string Mesaj { get; set; }

        public NoktaUygulamaSonucu()
        {
            Mesaj = string.Empty;
        }
    }

    /// <summary>
    /// Reads drawing data into rows and writes edited rows back into the drawing.
    /// </summary>
    internal static class NoktaTopluIslemlerService
    {
        /// <summary>
        /// Returns one row per readable COGO point, ordered by point number, with each row's
        /// baseline already taken.
        /// </summary>
        public static List<NoktaTopluIslemSatiri> TumNoktalariOku(Document doc, CivilDocument civilDoc)
        {
            List<NoktaTopluIslemSatiri> liste = new List<NoktaTopluIslemSatiri>();

            // The document lock is needed because the command runs in session context; the
            // transaction only reads, so committing it changes nothing.
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in CogoNoktaKimlikleriniGuvenliTopla(doc, civilDoc, tr))
                {
                    if (id.IsNull)
                        continue;

                    CogoPoint nokta = null;
                    try
                    {
                        // A point that cannot be opened is skipped, and so is any id that does not
                        // open as a CogoPoint.
                        nokta = tr.GetObject(id, OpenMode.ForRead, false) as CogoPoint;
                    }
                    catch
                    {
                        continue;
                    }

                    if (nokta == null)
                        continue;

                    NoktaTopluIslemSatiri satir = new NoktaTopluIslemSatiri();
                    satir.ObjectId = id;

                    // Number and coordinates are required: if any of them fails to read, the point
                    // is left out of the list entirely.
                    try
                    {
                        satir.NoktaNo = nokta.PointNumber;
                        satir.X = nokta.Easting;
                        satir.Y = nokta.Northing;
                        satir.Z = nokta.Elevation;
                    }
                    catch
                    {
                        continue;
                    }

                    try
                    {
                        // Name and descriptions are optional; a failed read becomes an empty
                        // string, and a failed full description falls back to the raw one.
                        satir.NoktaAdi = nokta.PointName ?? string.Empty;
                    }
                    catch
                    {
                        satir.NoktaAdi = string.Empty;
                    }

                    try
                    {
                        satir.RawDescription = nokta.RawDescription ?? string.Empty;
                    }
                    catch
                    {
                        satir.RawDescription = string.Empty;
                    }

                    try
                    {
                        satir.FullDescription = nokta.FullDescription ?? string.Empty;
                    }
                    catch
                    {
                        satir.FullDescription = satir.RawDescription;
                    }

                    // Latitude and longitude are stored only when both are finite numbers;
                    // otherwise both stay null.
                    try
                    {
                        double enlem = nokta.Latitude;
                        double boylam = nokta.Longitude;

                        if (!double.IsNaN(enlem)
                            && !double.IsInfinity(enlem)
                            && !double.IsNaN(boylam)
                            && !double.IsInfinity(boylam))
                        {
                            satir.Enlem = enlem;
                            satir.Boylam = boylam;
                        }
                    }
                    catch
                    {
                        satir.Enlem = null;
                        satir.Boylam = null;
                    }

                    // Taking the baseline right after reading makes every freshly loaded row
                    // report no change.
                    satir.IlkDegerleriGuncelle();
                    liste.Add(satir);
                }

                tr.Commit();
            }

            return liste
                .OrderBy(p => p.NoktaNo)
                .ToList();
        }

        /// <summary>
        /// Collects point ids from the Civil point collection and also from a model-space scan; the
        /// HashSet merges the two sources, so a point found by both appears once.
        /// </summary>
        private static List<ObjectId> CogoNoktaKimlikleriniGuvenliTopla(Document doc, CivilDocument civilDoc, Transaction tr)
        {
            HashSet<ObjectId> ids = new HashSet<ObjectId>();

            try
            {
                foreach (ObjectId id in civilDoc.CogoPoints)
                {
                    if (!id.IsNull)
                        ids.Add(id);
                }
            }
            catch
            {
                // CivilDocument.CogoPoints okunamazsa modelspace taraması kullanılır.
            }

            // Each model-space entity is opened to test whether it is a CogoPoint, and entities
            // that fail to open are skipped one by one.
            try
            {
                BlockTable blockTable = tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead, false) as BlockTable;
                if (blockTable != null)
                {
                    BlockTableRecord modelSpace = tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead, false) as BlockTableRecord;
                    if (modelSpace != null)
                    {
                        foreach (ObjectId id in modelSpace)
                        {
                            if (id.IsNull)
                                continue;

                            try
                            {
                                CogoPoint nokta = tr.GetObject(id, OpenMode.ForRead, false) as CogoPoint;
                                if (nokta != null)
                                    ids.Add(id);
                            }
                            catch
                            {
                                // Açılamayan objeler atlanır.
                            }
                        }
                    }
                }
            }
            catch
            {
                // Bu ikinci tarama başarısız olursa Civil collection sonucu kullanılır.
            }

            return ids.ToList();
        }

        /// <summary>
        /// Returns the point group names that are not blank, after a first "Tüm Noktalar" entry
        /// that stands for every point and is not a real group.
        /// </summary>
        public static List<string> NoktaGruplariniOku(Document doc, CivilDocument civilDoc)
        {
            List<string> liste = new List<string>();
            liste.Add("Tüm Noktalar");

            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in civilDoc.PointGroups)
                {
                    if (id.IsNull)
                        continue;

                    try
                    {
                        PointGroup grup = tr.GetObject(id, OpenMode.ForRead, false) as PointGroup;
                        if (grup != null && !string.IsNullOrWhiteSpace(grup.Name))
                            liste.Add(grup.Name);
                    }
                    catch
                    {
                        // Sorunlu grup adı listeyi bozmasın.
                    }
                }

                tr.Commit();
            }

            return liste;
        }

        /// <summary>
        /// Returns the point numbers of the first group whose name matches, ignoring case. A blank
        /// name or the "Tüm Noktalar" entry gives an empty set without opening a transaction.
        /// </summary>
        public static HashSet<uint> GrupNoktaNumaralariniOku(Document doc, CivilDocument civilDoc, string grupAdi)
        {
            HashSet<uint> numaralar = new HashSet<uint>();

            if (string.IsNullOrWhiteSpace(grupAdi) || string.Equals(grupAdi, "Tüm Noktalar", StringComparison.Ordinal))
                return numaralar;

            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in civilDoc.PointGroups)
                {
                    if (id.IsNull)
                        continue;

                    try
                    {
                        PointGroup grup = tr.GetObject(id, OpenMode.ForRead, false) as PointGroup;
                        // If a group throws while being read, the loop goes on to the next group
                        // rather than stopping.
                        if (grup == null || !string.Equals(grup.Name, grupAdi, StringComparison.OrdinalIgnoreCase))
                            continue;

                        uint[] nums = grup.GetPointNumbers();
                        if (nums != null)
                        {
                            for (int i = 0; i < nums.Length; i++)
                                numaralar.Add(nums[i]);
                        }

                        // Stops at the first matching group, so a later group with the same name
                        // is never read.
                        break;
                    }
                    catch
                    {
                        // Grup okunamıyorsa numara seçimi atlanır.
                    }
                }

                tr.Commit();
            }

            return numaralar;
        }

        /// <summary>
        /// Throws InvalidOperationException on the first rule broken by rows that are not marked
        /// for deletion, so rows being deleted never block a save.
        /// </summary>
        public static void DegerleriDogrula(IEnumerable<NoktaTopluIslemSatiri> tumNoktalar)
        {
            List<NoktaTopluIslemSatiri> aktifler = tumNoktalar
                .Where(p => !p.Silinecek)
                .ToList();

            // Zero is rejected as a point number.
            NoktaTopluIslemSatiri sifir = aktifler.FirstOrDefault(p => p.NoktaNo == 0);
            if (sifir != null)
                throw new InvalidOperationException("Nokta numarası 0 olamaz.");

            // Two remaining rows that share a number are rejected, for example a renumber to 5
            // while another row keeps 5.
            uint? tekrarEdenNo = aktifler
                .GroupBy(p => p.NoktaNo)
                .Where(g => g.Count() > 1)
                .Select(g => (uint?)g.Key)
                .FirstOrDefault();

            if (tekrarEdenNo.HasValue)
                throw new InvalidOperationException("Tekrarlanan nokta numarası var: " + tekrarEdenNo.Value.ToString());

            // Names are compared trimmed and ignoring case, so "A1" and " a1" count as duplicates;
            // blank names are exempt.
            string tekrarEdenAd = aktifler
                .Where(p => !string.IsNullOrWhiteSpace(p.NoktaAdi))
                .GroupBy(p => p.NoktaAdi.Trim(), StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1)
                .Select(g => g.Key)
                .FirstOrDefault();

            if (!string.IsNullOrEmpty(tekrarEdenAd))
                throw new InvalidOperationException("Tekrarlanan nokta adı var: " + tekrarEdenAd);

            foreach (NoktaTopluIslemSatiri satir in aktifler)
            {
                if (double.IsNaN(satir.X) || double.IsInfinity(satir.X)
                    || double.IsNaN(satir.Y) || double.IsInfinity(satir.Y)
                    || double.IsNaN(satir.Z) || double.IsInfinity(satir.Z))
                {
                    throw new InvalidOperationException("Geçersiz koordinat bulunan nokta var: " + satir.NoktaNo.ToString());
                }

                // A name holding any of + * & ^ is rejected.
                if (!string.IsNullOrEmpty(satir.NoktaAdi)
                    && (satir.NoktaAdi.IndexOf('+') >= 0
                        || satir.NoktaAdi.IndexOf('*') >= 0
                        || satir.NoktaAdi.IndexOf('&') >= 0
                        || satir.NoktaAdi.IndexOf('^') >= 0))
                {
                    throw new InvalidOperationException("Nokta adında geçersiz karakter var: " + satir.NoktaAdi);
                }
            }
        }

        /// <summary>
        /// Validates the rows, then writes every pending change in one transaction and returns the
        /// counts. Any failure is rethrown before Commit is reached, so nothing is saved.
        /// </summary>
        public static NoktaUygulamaSonucu DegisiklikleriUygula(
            Document doc,
            CivilDocument civilDoc,
            IList<NoktaTopluIslemSatiri> tumNoktalar)
        {
            DegerleriDogrula(tumNoktalar);

            NoktaUygulamaSonucu sonuc = new NoktaUygulamaSonucu();

            // The three lists split rows by their flags. A row that is both new and marked for
            // deletion falls into none of them and is never written.
            List<NoktaTopluIslemSatiri> degistirilecekler = tumNoktalar
                .Where(p => !p.YeniNokta && !p.Silinecek && p.Degisti)
                .ToList();

            List<NoktaTopluIslemSatiri> silinecekler = tumNoktalar
                .Where(p => !p.YeniNokta && p.Silinecek)
                .ToList();

            List<NoktaTopluIslemSatiri> eklenecekler = tumNoktalar
                .Where(p => p.YeniNokta && !p.Silinecek)
                .ToList();

            // When nothing differs from the baseline, no lock or transaction is opened.
            if (degistirilecekler.Count == 0 && silinecekler.Count == 0 && eklenecekler.Count == 0)
            {
                sonuc.Mesaj = "Uygulanacak değişiklik bulunamadı.";
                return sonuc;
            }

            try
            {
                using (doc.LockDocument())
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    CogoPointCollection pointCollection = civilDoc.CogoPoints;

                    // Önce çakışma olmasın diye mevcut noktaları geçici yüksek numaralara alıyoruz.
                    List<NoktaTopluIslemSatiri> geciciNumaraAlacaklar = tumNoktalar
                        .Where(p => !p.YeniNokta && (p.Silinecek || p.NoktaNo != p.IlkNoktaNo))
                        .ToList();

                    // Holds every number that is reserved: original numbers of existing rows and
                    // target numbers of rows being kept. Parking numbers are chosen outside this
                    // set, so they can never clash with a final number.
                    HashSet<uint> kullanilanNumaralar = new HashSet<uint>();
                    foreach (NoktaTopluIslemSatiri satir in tumNoktalar)
                    {
                        if (!satir.YeniNokta)
                            kullanilanNumaralar.Add(satir.IlkNoktaNo);

                        if (!satir.Silinecek)
                            kullanilanNumaralar.Add(satir.NoktaNo);
                    }

                    // Parking numbers are handed out downward from 4294967294. If that value is
                    // already reserved it is skipped, so the first row gets 4294967293 instead.
                    Dictionary<NoktaTopluIslemSatiri, uint> gecici = new Dictionary<NoktaTopluIslemSatiri, uint>();
                    uint geciciAday = 4294967294U; // uint tavanına yakın alan

                    // Existing rows that are deleted or renumbered get a parking number. When
                    // points 1 and 2 swap, 1 goes to 4294967294 and 2 to 4294967293, and the later
                    // final pass can set 2 and 1 without either number being taken.
                    foreach (NoktaTopluIslemSatiri satir in geciciNumaraAlacaklar)
                    {
                        while (geciciAday > 0 && kullanilanNumaralar.Contains(geciciAday))
                            geciciAday--;

                        // Reaching zero means the downward search found no free number.
                        if (geciciAday == 0)
                            throw new InvalidOperationException("Geçici nokta numarası üretilemedi.");

                        gecici[satir] = geciciAday;
                        kullanilanNumaralar.Add(geciciAday);
                        geciciAday--;
                    }

                    // All parking numbers are written before any final number, which frees every
                    // original number that will be reused.
                    foreach (KeyValuePair<NoktaTopluIslemSatiri, uint> kayit in gecici)
                    {
                        CogoPoint nokta = tr.GetObject(kayit.Key.ObjectId, OpenMode.ForWrite, false) as CogoPoint;
                        if (nokta == null)
                            throw new InvalidOperationException("Nokta açılamadı: " + kayit.Key.IlkNoktaNo.ToString());

                        nokta.PointNumber = kayit.Value;
                    }

                    // A deletion needs a real object id; the count goes up only after Remove
                    // returns.
                    foreach (NoktaTopluIslemSatiri satir in silinecekler)
                    {
                        if (satir.ObjectId.IsNull)
                            throw new InvalidOperationException("Silinecek noktanın kimliği geçersiz: " + satir.IlkNoktaNo.ToString());

                        pointCollection.Remove(satir.ObjectId);
                        sonuc.Silinen++;
                    }

                    // New points are kept by row so that later loops can set their fields and
                    // final numbers without opening them again.
                    Dictionary<NoktaTopluIslemSatiri, CogoPoint> yeniNoktalar = new Dictionary<NoktaTopluIslemSatiri, CogoPoint>();

                    // Each new point is added at its coordinates with its raw description, and
                    // whatever number it receives is then replaced with a parking number.
                    foreach (NoktaTopluIslemSatiri satir in eklenecekler)
                    {
                        ObjectId id = pointCollection.Add(
                            new Point3d(satir.X, satir.Y, satir.Z),
                            satir.RawDescription ?? string.Empty,
                            true);

                        CogoPoint nokta = tr.GetObject(id, OpenMode.ForWrite, false) as CogoPoint;
                        if (nokta == null)
                            throw new InvalidOperationException("Yeni COGO noktası oluşturulamadı.");

                        // The number the point got on creation is reserved, so no later parking
                        // number reuses it.
                        kullanilanNumaralar.Add(nokta.PointNumber);

                        while (geciciAday > 0 && kullanilanNumaralar.Contains(geciciAday))
                            geciciAday--;

                        if (geciciAday == 0)
                            throw new InvalidOperationException("Yeni nokta için geçici numara üretilemedi.");

                        nokta.PointNumber = geciciAday;
                        kullanilanNumaralar.Add(geciciAday);
                        geciciAday--;

                        satir.ObjectId = id;
                        yeniNoktalar[satir] = nokta;
                        sonuc.Eklenen++;
                    }

                    // Coordinates and description are written here while points still carry
                    // parking numbers, and changed names are cleared first and written in a second
                    // loop. Point numbers are written last, in their own loop.
                    foreach (NoktaTopluIslemSatiri satir in degistirilecekler)
                    {
                        // Every row that differs from its baseline is written here, including rows
                        // whose only change is their number.
                        CogoPoint nokta = tr.GetObject(satir.ObjectId, OpenMode.ForWrite, false) as CogoPoint;
                        if (nokta == null)
                            throw new InvalidOperationException("Değiştirilecek nokta açılamadı: " + satir.IlkNoktaNo.ToString());

                        nokta.Easting = satir.X;
                        nokta.Northing = satir.Y;
                        nokta.Elevation = satir.Z;
                        // A changed name is cleared first, so a name that moves from one point to
                        // another is free before the second loop writes it; swapping "A" and "B"
                        // works this way.
                        if (!string.Equals(satir.NoktaAdi ?? string.Empty, satir.IlkNoktaAdi ?? string.Empty, StringComparison.Ordinal))
                            nokta.PointName = string.Empty;
                        nokta.RawDescription = satir.RawDescription ?? string.Empty;
                        sonuc.Degistirilen++;
                    }

                    // Writes the names only after every changed name has been cleared in the loop
                    // above.
                    foreach (NoktaTopluIslemSatiri satir in degistirilecekler)
                    {
                        CogoPoint nokta = tr.GetObject(satir.ObjectId, OpenMode.ForWrite, false) as CogoPoint;
                        if (nokta == null)
                            throw new InvalidOperationException("Değiştirilecek nokta açılamadı: " + satir.IlkNoktaNo.ToString());

                        nokta.PointName = satir.NoktaAdi ?? string.Empty;
                    }

                    // The new points receive their coordinates, name and description after
                    // existing names are settled, so a name freed by an existing point can be
                    // reused.
                    foreach (NoktaTopluIslemSatiri satir in eklenecekler)
                    {
                        CogoPoint nokta = yeniNoktalar[satir];
                        nokta.Easting = satir.X;
                        nokta.Northing = satir.Y;
                        nokta.Elevation = satir.Z;
                        nokta.PointName = satir.NoktaAdi ?? string.Empty;
                        nokta.RawDescription = satir.RawDescription ?? string.Empty;
                    }

                    // Final numbers go only to rows being kept that are new or renumbered, after
                    // all parking, deletions and name changes are done.
                    foreach (NoktaTopluIslemSatiri satir in tumNoktalar.Where(p => !p.Silinecek && (p.YeniNokta || p.NoktaNo != p.IlkNoktaNo)))
                    {
                        CogoPoint nokta;

                        if (satir.YeniNokta)
                            nokta = yeniNoktalar[satir];
                        else
                            nokta = tr.GetObject(satir.ObjectId, OpenMode.ForWrite, false) as CogoPoint;

                        if (nokta == null)
                            throw new InvalidOperationException("Nokta numarası uygulanamadı: " + satir.NoktaNo.ToString());

                        nokta.PointNumber = satir.NoktaNo;
                    }

                    // Commit is reached only when every step above has succeeded.
                    tr.Commit();
                }

                sonuc.Mesaj = string.Format(
                    "{0} nokta değiştirildi, {1} nokta eklendi, {2} nokta silindi.",
                    sonuc.Degistirilen,
                    sonuc.Eklenen,
                    sonuc.Silinen);

                return sonuc;
            }
            catch (System.Exception ex)
            {
                // Any failure is wrapped with a message saying that nothing was saved, and the
                // original exception is kept as the inner exception.
                throw new InvalidOperationException(
                    "Toplu nokta işlemi uygulanamadı. Hiçbir değişiklik kaydedilmedi.\r\n\r\n" + ex.Message,
                    ex);
            }
        }
    }
}
