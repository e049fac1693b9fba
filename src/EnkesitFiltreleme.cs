/*
 * Drives a form that lists the Civil 3D alignments in the active drawing, shows the sample line
 * groups of the chosen alignment, and then either builds a new group holding only the sample lines
 * whose stations fall on a start-plus-multiple-of-interval grid or erases the off-grid lines from
 * the chosen group. Alignment names and ids are cached in two parallel lists on load, and a
 * listBox2 selection reloads listBox3 through a transaction kept in a field. Each button validates
 * the text boxes, opens a document lock and a transaction, resolves the selected names back to
 * ids, and passes them to the filtering or deleting routine. All messages go to the AutoCAD
 * command line through yaz.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using System;
using System.Collections.Generic;
using System.Linq;

namespace _valmeTia
{
    public partial class EnkesitFiltreleme
    {
        /// <summary>
        /// These readonly references are taken once, when the form object is built, so every later
        /// event works on the document and database that were active at that moment.
        /// </summary>
        private readonly CivilDocument _civDoc = CivilApplication.ActiveDocument;
        private readonly Document _acadDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        private readonly Editor _ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
        private readonly Database _db = HostApplicationServices.WorkingDatabase;
        /// <summary>
        /// Shared transaction read by LoadAlignments and LoadSampleLineGroups; it is valid only
        /// between StartTransaction and Dispose in the two load paths, so those methods must not be
        /// called without opening it first.
        /// </summary>
        private Transaction _transaction;
        /// <summary>
        /// Parallel lists: index k of _alignmentIds belongs to the name at index k of
        /// _alignmentNames, which is also the k-th item of listBox2, because LoadAlignments adds to
        /// all three together.
        /// </summary>
        private readonly List<ObjectId> _alignmentIds = new List<ObjectId>();
        private readonly List<string> _alignmentNames = new List<string>();

        #region Form Events

        private void EnkesitFiltreleme_Load(object sender, EventArgs e)
        {
            try
            {
                // The document lock lets this form event read the database; the transaction goes
                // into the field because LoadAlignments reads objects through _transaction, and
                // any exception is reported instead of leaving the Load event.
                using (_acadDoc.LockDocument())
                {
                    _transaction = _db.TransactionManager.StartTransaction();
                    try
                    {
                        LoadAlignments();
                        // Commit ends the read-only transaction; the finally block disposes it
                        // whether or not LoadAlignments threw.
                        _transaction.Commit();
                    }
                    finally { _transaction?.Dispose(); }
                }
            }
            catch (Exception ex)
            {
                yaz($"Form yüklenirken hata oluştu: {ex.Message}");
            }
        }

        /// <summary>
        /// Rebuilds listBox2 and both caches from scratch, so running it again never leaves entries
        /// from an earlier run.
        /// </summary>
        private void LoadAlignments()
        {
            listBox2.Items.Clear();
            _alignmentIds.Clear();
            _alignmentNames.Clear();

            var alignmentIds = _civDoc.GetAlignmentIds();

            foreach (ObjectId alignmentId in alignmentIds)
            {
                // Ids that do not open as an Alignment are skipped in all three collections at
                // once, which keeps their indices aligned.
                Alignment alignment = _transaction.GetObject(alignmentId, OpenMode.ForRead) as Alignment;
                if (alignment != null)
                {
                    listBox2.Items.Add(alignment.Name);
                    _alignmentIds.Add(alignmentId);
                    _alignmentNames.Add(alignment.Name);
                }
            }

            if (listBox2.Items.Count == 0)
            {
                yaz("Yüklenebilecek herhangi bir alignment bulunamadı.");
            }
        }

        /// <summary>
        /// Runs on each listBox2 selection change; with nothing selected it returns at once and
        /// listBox3 keeps what it showed before. Only the first selected item is used.
        /// </summary>
        private void LoadSampleLineGroupsForSelectedAlignment()
        {
            if (listBox2.SelectedItems.Count == 0) return;

            try
            {
                using (_acadDoc.LockDocument())
                {
                    _transaction = _db.TransactionManager.StartTransaction();
                    try
                    {
                        string selectedAlignmentName = listBox2.SelectedItems[0].ToString();
                        // A name missing from the cache yields ObjectId.Null, and then listBox3 is
                        // left untouched.
                        ObjectId alignmentId = GetAlignmentIdByName(selectedAlignmentName);

                        if (!alignmentId.IsNull)
                        {
                            LoadSampleLineGroups(alignmentId);
                        }
                        _transaction.Commit();
                    }
                    finally { _transaction?.Dispose(); }
                }
            }
            catch (Exception ex)
            {
                yaz($"Sample line grupları yüklenirken hata oluştu: {ex.Message}");
            }
        }

        /// <summary>
        /// Linear lookup in the name cache; when two alignments share a name IndexOf returns the
        /// first, e.g. names ["A","B","A"] always give the id at index 0 for "A".
        /// </summary>
        private ObjectId GetAlignmentIdByName(string alignmentName)
        {
            int index = _alignmentNames.IndexOf(alignmentName);
            return index >= 0 ? _alignmentIds[index] : ObjectId.Null;
        }

        /// <summary>
        /// Must be called while _transaction is open. Only group names are listed; the ids are
        /// looked up again by name later through GetSampleLineGroupId.
        /// </summary>
        private void LoadSampleLineGroups(ObjectId alignmentId)
        {
            // ListBox3'ü temizle
            listBox3.Items.Clear();

            Alignment alignment = _transaction.GetObject(alignmentId, OpenMode.ForRead) as Alignment;
            if (alignment == null) return;

            var sampleLineGroupIds = alignment.GetSampleLineGroupIds();
            foreach (ObjectId sampleLineGroupId in sampleLineGroupIds)
            {
                SampleLineGroup sampleLineGroup = _transaction.GetObject(sampleLineGroupId, OpenMode.ForRead) as SampleLineGroup;
                if (sampleLineGroup != null)
                {
                    listBox3.Items.Add(sampleLineGroup.Name);
                }
            }

            if (listBox3.Items.Count == 0)
            {
                yaz("Seçili alignment için sample line grubu bulunamadı.");
            }
        }
        #endregion

        #region Filtreleme İşlevleri

        /// <summary>
        /// Path for button1: check the interval text, require a selection in both lists, resolve
        /// both names to ids inside a transaction, then hand them to CreateFilteredSampleLineGroup.
        /// </summary>
        private void FilterSampleLinesByInterval()
        {
            if (!ValidateInput()) return;

            // int.Parse cannot throw here, because ValidateInput has just accepted the same text
            // as a positive integer.
            int interval = int.Parse(textBox1.Text);

            if (listBox2.SelectedItems.Count == 0 || listBox3.SelectedItems.Count == 0)
            {
                yaz("Lütfen bir alignment ve sample line grubu seçin.");
                return;
            }

            try
            {
                using (_acadDoc.LockDocument())
                {
                    // This transaction stays open while CreateFilteredSampleLineGroup starts its
                    // own, so that one is nested inside it and its changes become permanent only
                    // when this outer one commits.
                    using (Transaction tr = _db.TransactionManager.StartTransaction())
                    {
                        string selectedAlignmentName = listBox2.SelectedItems[0].ToString();
                        string selectedSampleLineGroupName = listBox3.SelectedItems[0].ToString();

                        ObjectId alignmentId = GetAlignmentIdByName(selectedAlignmentName);
                        ObjectId sampleLineGroupId = GetSampleLineGroupId(alignmentId, selectedSampleLineGroupName, tr);

                        if (!sampleLineGroupId.IsNull)
                        {
                            // Filtrelenmiş yeni sample line group oluştur
                            CreateFilteredSampleLineGroup( alignmentId, sampleLineGroupId, interval );
                            tr.Commit();
                            // The reported name is built the same way as the new group's name:
                            // alignment "A" with interval 20 gives "A_Filtered_20m".
                            yaz($"Filtrelenmiş sample line group başarıyla oluşturuldu: {selectedAlignmentName}_Filtered_{interval}m");
                        }
                        else
                        {
                            yaz("Sample line grubu bulunamadı.");
                            tr.Abort();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                yaz($"Filtreleme işlemi sırasında hata oluştu: {ex.Message}");
            }
        }

        public void CopySampleLineGroupFull(Alignment alignment, SampleLineGroup sourceGroup)
        {
        }

        /// <summary>
        /// Accepts only text that parses as an int above zero; "0", "-5", "12.5" and an empty box
        /// are all rejected. textBox2 is not checked here; the start station is parsed later by
        /// CreateFilteredSampleLineGroup.
        /// </summary>
        private bool ValidateInput()
        {
            if (!int.TryParse(textBox1.Text, out int interval) || interval <= 0)
            {
                yaz("Lütfen geçerli bir pozitif sayı girin!");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the alignment and each of its groups through the caller's transaction and returns
        /// the id of the first group whose name matches exactly; an id that is not an alignment, or
        /// no match, returns ObjectId.Null.
        /// </summary>
        private ObjectId GetSampleLineGroupId(ObjectId alignmentId, string groupName, Transaction tr)
        {
            var alignment = tr.GetObject(alignmentId, OpenMode.ForRead) as Alignment;
            if (alignment == null) return ObjectId.Null;

            foreach (ObjectId groupId in alignment.GetSampleLineGroupIds())
            {
                var sampleLineGroup = tr.GetObject(groupId, OpenMode.ForRead) as SampleLineGroup;
                if (sampleLineGroup != null && sampleLineGroup.Name == groupName)
                {
                    return groupId;
                }
            }

            return ObjectId.Null;
        }

        /// <summary>
        /// Creates a group on the same alignment, copies section source styles from the source
        /// group, then adds one new sample line for each source line whose station lies on startSta
        /// + n × interval. Each new line runs from the first to the third vertex of its source line
        /// and takes the source line's style.
        /// </summary>
        private void CreateFilteredSampleLineGroup(ObjectId alignmentId, ObjectId sourceGroupId, int interval)
        {
            using (_acadDoc.LockDocument())
            using (Transaction tr = _db.TransactionManager.StartTransaction())
            {
                var alignment = tr.GetObject(alignmentId, OpenMode.ForRead) as Alignment;
                var sourceGroup = tr.GetObject(sourceGroupId, OpenMode.ForRead) as SampleLineGroup;

                if (alignment == null || sourceGroup == null) return;

                // Yeni sample line group oluştur
                string newGroupName = $"{alignment.Name}_Filtered_{interval}m";
                // The group is added to the drawing before AddSourcesToSampleLineGroup, which
                // opens its own transaction to set the new group's section sources.
                ObjectId newGroupId = SampleLineGroup.Create(newGroupName, alignmentId);
                var newGroup = tr.GetObject(newGroupId, OpenMode.ForWrite) as SampleLineGroup;
                AddSourcesToSampleLineGroup(newGroupId,sourceGroup.ObjectId);
                if (newGroup == null) return;

                // Filtrelenmiş sample line'ları ekle
                double interval1 = interval;
                int i = 0;
                Point2dCollection points = new Point2dCollection();

                // Başlangıç istasyonu değerlerini de kontrol edelim
                double startSta;
                // The start station is read from textBox2 as typed; if it does not parse, the
                // method returns without committing this transaction.
                if (!double.TryParse(textBox2.Text, out startSta))
                {
                yaz("Geçersiz başlangıç station değeri!");
                    return;
                }

                // This tolerance is in station units, whereas the one passed to
                // IsStationInInterval is a fraction of one interval.
                double tolerance = 0.0001;

                foreach (var slId in sourceGroup.GetSampleLineIds())
                {
                    var sourceSl = tr.GetObject(slId, OpenMode.ForRead) as SampleLine;
                    if (sourceSl == null) continue;

                    // İstasyon kontrolünü daha esnek yap
                    if (IsStationInInterval(sourceSl.Station, startSta, interval1, 0.001))
                    {
                        // Bu noktanın gerçekten interval'e uygun olduğunu kontrol et
                        double remainder = (sourceSl.Station - startSta) % interval1;
                        // Two tests in a row: IsStationInInterval allows the interval count n to
                        // be off by 0.001 (0.02 stations at interval 20), then the remainder must
                        // be within 0.0001 of 0 or of a full interval. The second form catches
                        // stations just below a grid point: start 0, interval 20, station
                        // 139.99995 gives remainder 19.99995, which is 0.00005 from 20.
                        bool isValidInterval = Math.Abs(remainder) < tolerance ||
                                             Math.Abs(remainder - interval1) < tolerance;

                        if (isValidInterval)
                        {
                            // points is reused for every line, so it is cleared before the two new
                            // vertices are added.
                            points.Clear();

                            // The new line needs vertex index 2, so lines with fewer than three
                            // vertices are reported and skipped.
                            if (sourceSl.Vertices.Count < 3)
                            {
                                yaz($"SampleLine {i} yetersiz vertex: {sourceSl.Vertices.Count}");
                                continue;
                            }

                            try
                            {
                                // Vertex 0 and vertex 2 become the two ends of the new line; only
                                // their X and Y are kept.
                                var pt = new Point2d(sourceSl.Vertices[0].Location.X, sourceSl.Vertices[0].Location.Y);
                                points.Add(pt);

                                var pt3 = new Point2d(sourceSl.Vertices[2].Location.X, sourceSl.Vertices[2].Location.Y);
                                points.Add(pt3);

                                // SampleLine oluşturmayı dene
                                ObjectId ss = SampleLine.Create($"SampleLine_{i}", newGroupId, points);
                                // The name uses the success counter, so names run SampleLine_0,
                                // SampleLine_1 and so on without gaps.
                                var ssl = tr.GetObject(ss, OpenMode.ForWrite) as SampleLine;

                                if (ssl != null)
                                {
                                    ssl.StyleId = sourceSl.StyleId;
                                    yaz($"Oluşturulan SampleLine {i}: Station = {sourceSl.Station}");
                                    i++; // Sadece başarılı oluşturulanlar için
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failure on one line is reported and the loop goes on; i is not
                                // increased, so the next line created reuses the same number.
                                yaz($"SampleLine {i} oluşturulurken hata: {ex.Message}");
                            }
                        }
                    }
                }
                yaz($"Toplam {i} adet filtrelenmiş sample line oluşturuldu.");
                // This nested commit is still undone if the caller's outer transaction does not
                // commit.
                tr.Commit();
            }
        }

        /// <summary>
        /// Belirtilen istasyonun verilen aralıkta olup olmadığını kontrol eder.
        /// currentStation, startStation + n * interval formülüne uymalıdır (n bir tam sayı).
        /// </summary>
        /// <param name="currentStation">Kontrol edilen istasyon değeri</param>
        /// <param name="startStation">Başlangıç istasyonu</param>
        /// <param name="interval">Aralık değeri (örn: 20)</param>
        /// <param name="tolerance">Yuvarlama toleransı</param>
        /// <returns>true ise currentStation doğru aralıkta</returns>
        private bool IsStationInInterval(double currentStation, double startStation, double interval, double tolerance = 0.001)
        {
            // currentStation, startStation'dan küçükse geç
            if (currentStation < startStation - tolerance)
                return false;

            // Stations more than tolerance below the start were rejected above; the rest are
            // turned into a count of intervals. Example: start 100, interval 20, station 160 gives
            // n = 3.0 and passes; station 170 gives 3.5, off by 0.5, and fails.
            double delta = currentStation - startStation;
            double nDouble = delta / interval;  // beklenen artış katsayıları
            double nRound = Math.Round(nDouble);

            // nDouble, tam sayıya çok yakın ise (tolerance kadar fark varsa), geçerli kabul et
            return Math.Abs(nDouble - nRound) < tolerance;
        }


        /// <summary>
        /// Variant that keeps only stations whose offset from the textBox2 start is an exact
        /// floating-point multiple of the interval, with no tolerance, and prints the source line's
        /// style name and description before copying the style. Group naming and section source
        /// copying follow CreateFilteredSampleLineGroup.
        /// </summary>
        private void CreateFilteredSampleLineGroupExactStations(ObjectId alignmentId, ObjectId sourceGroupId, int interval)
        {
            using (_acadDoc.LockDocument())
            using (Transaction tr = _db.TransactionManager.StartTransaction())
            {
                var alignment = tr.GetObject(alignmentId, OpenMode.ForRead) as Alignment;
                var sourceGroup = tr.GetObject(sourceGroupId, OpenMode.ForRead) as SampleLineGroup;

                if (alignment == null || sourceGroup == null) return;

                string newGroupName = $"{alignment.Name}_Filtered_{interval}m";
                ObjectId newGroupId = SampleLineGroup.Create(newGroupName, alignmentId);
                var newGroup = tr.GetObject(newGroupId, OpenMode.ForWrite) as SampleLineGroup;
                AddSourcesToSampleLineGroup(newGroupId, sourceGroup.ObjectId);
                if (newGroup == null) return;

                double interval1 = interval;

                int i = 0;

                Point2dCollection points = new Point2dCollection();
                // Scans the source lines for the first one with at least one section and records
                // that section's style id, stopping at the first hit; it stays ObjectId.Null if no
                // line has a section.
                ObjectId firstSectionStyleId = ObjectId.Null;

                foreach (ObjectId id in sourceGroup.GetSampleLineIds())
                {
                    var sl = tr.GetObject(id, OpenMode.ForRead) as SampleLine;
                    if (sl != null && sl.GetSectionIds().Count > 0)
                    {
                        ObjectId sectionId = sl.GetSectionIds()[0];
                        var section = tr.GetObject(sectionId, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Section;
                        if (section != null)
                        {
                            firstSectionStyleId = section.StyleId;
                            break;
                        }
                    }
                }

                foreach (var slId in sourceGroup.GetSampleLineIds())
                {
                    var sourceSl = tr.GetObject(slId, OpenMode.ForRead) as SampleLine;

                    // Example: start 0, interval 20 gives 140 % 20 == 0, so station 140 is kept,
                    // while 139.9999 leaves about 19.9999 and is skipped. textBox2 is converted
                    // again for every line.
                    if (sourceSl != null && (sourceSl.Station - Convert.ToDouble(textBox2.Text)) % interval1 == 0)
                    {
                        points.Clear();

                        // As in CreateFilteredSampleLineGroup, vertices 0 and 2 become the two
                        // ends of the new line.
                        Point2d pt = new Point2d(sourceSl.Vertices[0].Location.X, sourceSl.Vertices[0].Location.Y);
                        points.Add(pt);
                        Point2d pt3 = new Point2d(sourceSl.Vertices[2].Location.X, sourceSl.Vertices[2].Location.Y);
                        points.Add(pt3);

                        ObjectId ss = SampleLine.Create($"SampleLine_{i}", newGroupId, points);
                        var ssl = tr.GetObject(ss, OpenMode.ForWrite) as SampleLine;

                        Matrix3d move = Matrix3d.Displacement(new Vector3d(0, 0, 0));

                        if (ssl != null)
                        {
                            var sourceStyleId = sourceSl.StyleId;

                            // The new line's style is set only when the source style opens as a
                            // SampleLineStyle; otherwise the line keeps whatever style it was
                            // created with.
                            var sourceStyle = tr.GetObject(sourceStyleId, OpenMode.ForRead) as SampleLineStyle;

                            if (sourceStyle != null)
                            {
                                var styleName = sourceStyle.Name;
                                var styleDescription = sourceStyle.Description;

                                yaz("sourceStyle.Name: " + sourceStyle.Name);
                                yaz("sourceStyle.Description: " + sourceStyle.Description);

                                ssl.StyleId = sourceSl.StyleId;
                            }

                            // i counts created lines and numbers the next line's name.
                            i++;
                        }


                    }

                }

                tr.Commit();
            }
        }

        /// <summary>
        /// Pairs the section sources of the two groups by position: the i-th source of the new
        /// group is marked as sampled and gets the style of the i-th source of the old group. Runs
        /// in its own transaction; on any exception it reports and aborts, so the new group's
        /// sources stay as created.
        /// </summary>
        private void AddSourcesToSampleLineGroup( ObjectId NEWsampleLineGroupId, ObjectId OLDsampleLineGroupId )
        {
            // Yeni grubun section source'larını eski grubun stilleriyle ayarla
            using (_acadDoc.LockDocument())
            using (Transaction tr = _db.TransactionManager.StartTransaction())
            {
                try
                {
                    SampleLineGroup NEWsampleLineGroup = (SampleLineGroup)tr.GetObject(NEWsampleLineGroupId, OpenMode.ForWrite);
                    SampleLineGroup OLDsampleLineGroup = (SampleLineGroup)tr.GetObject(OLDsampleLineGroupId, OpenMode.ForWrite);

                    if (NEWsampleLineGroup == null) return;

                    // SectionSources'u ayarla
                    var secSources = NEWsampleLineGroup.GetSectionSources();
                    var secSources2 = OLDsampleLineGroup.GetSectionSources();
                    int i = 0;

                    // Both branches set IsSampled to true, so every source of the new group is
                    // sampled whatever its type.
                    foreach (SectionSource ss in secSources)
                    {
                        if (ss.SourceType.ToString() == "TinSurface")
                        {

                            ss.IsSampled = true;
                        }
                        else
                        {
                            ss.IsSampled = true;
                        }

                        // StyleId ataması
                        ss.StyleId = secSources2[i].StyleId;
                        i++;
                    }

                    tr.Commit();
                }

                catch (System.Exception err)
                {
                    yaz("Source ekleme hatası: " + err.Message);
                    tr.Abort();
                }
            }
        }

        private void AddCorridorsToSectionSources(ObjectId alignmentId, SampleLineGroup targetGroup, Transaction tr)
        {
        }

        #endregion

        #region Helper Methods
        /// <summary>
        /// Writes one message to the editor captured at construction, with a newline before and
        /// after so it stands on its own line.
        /// </summary>
        private void yaz(string s)
        {
            _ed.WriteMessage($"\n{s}\n");
        }

        #endregion

        #region Button Events

        private void button1_Click(object sender, EventArgs e)
        {
            // The whole filter run, including validation and its messages, happens in
            // FilterSampleLinesByInterval.
            FilterSampleLinesByInterval();
        }

        private void listBox2_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Selecting an alignment refreshes the group list in listBox3.
            LoadSampleLineGroupsForSelectedAlignment();
        }

        private void listBox3_SelectedIndexChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Path for button2: validate interval, start station and selections, resolve the names to
        /// ids in one transaction, and let DeleteUnfilteredSampleLines erase the off-grid lines;
        /// the erasures become permanent only at the commit below, which runs only when the group
        /// is found.
        /// </summary>
        private void button2_Click(object sender, EventArgs e)
        {
            if (!ValidateInputForDeletion()) return;

            // int.Parse cannot throw here, because ValidateInputForDeletion has already accepted
            // this text as a positive int.
            int interval = int.Parse(textBox1.Text);

            if (listBox2.SelectedItems.Count == 0 || listBox3.SelectedItems.Count == 0)
            {
                yaz("Lütfen bir alignment ve sample line grubu seçin.");
                return;
            }

            try
            {
                using (_acadDoc.LockDocument())
                {
                    using (Transaction tr = _db.TransactionManager.StartTransaction())
                    {
                        string selectedAlignmentName = listBox2.SelectedItems[0].ToString();
                        string selectedSampleLineGroupName = listBox3.SelectedItems[0].ToString();

                        ObjectId alignmentId = GetAlignmentIdByName(selectedAlignmentName);
                        ObjectId sampleLineGroupId = GetSampleLineGroupId(alignmentId, selectedSampleLineGroupName, tr);

                        if (!sampleLineGroupId.IsNull)
                        {
                            // Filtrelenmemiş sample line'ları sil
                            DeleteUnfilteredSampleLines(alignmentId, sampleLineGroupId, interval, tr);
                            tr.Commit();
                            yaz("Filtrelenmemiş sample line'lar başarıyla silindi.");
                        }
                        else
                        {
                            yaz("Sample line grubu bulunamadı.");
                            tr.Abort();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                yaz($"Silme işlemi sırasında hata oluştu: {ex.Message}");
            }
        }

        /// <summary>
        /// Silme işlemi için girdileri doğrular
        /// </summary>
        private bool ValidateInputForDeletion()
        {
            // Interval değerini doğrula
            if (!int.TryParse(textBox1.Text, out int interval) || interval <= 0)
            {
                yaz("Lütfen geçerli bir pozitif interval değeri girin!");
                return false;
            }

            // Başlangıç station değerini doğrula
            if (!double.TryParse(textBox2.Text, out double startStation) || startStation < 0)
            {
                yaz("Lütfen geçerli bir başlangıç station değeri girin!");
                return false;
            }

            // Seçimleri kontrol et
            if (listBox2.SelectedItems.Count == 0 || listBox3.SelectedItems.Count == 0)
            {
                yaz("Lütfen bir alignment ve sample line grubu seçin.");
                return false;
            }

            // Reaching here means the interval is a positive int, the start station is a double of
            // zero or more (so "-10" is refused) and both lists have a selection.
            return true;
        }

        /// <summary>
        /// Belirtilen aralık dışındaki sample line'ları siler
        /// </summary>
        private void DeleteUnfilteredSampleLines(ObjectId alignmentId, ObjectId sampleLineGroupId, int interval, Transaction tr)
        {
            // The group is opened through the caller's transaction; nothing is committed here,
            // button2_Click commits after this returns.
            var sampleLineGroup = tr.GetObject(sampleLineGroupId, OpenMode.ForWrite) as SampleLineGroup;
            if (sampleLineGroup == null) return;

            // Aralık hesaplama için parametreler
            double interval1 = interval;
            double startStation;
            if (!double.TryParse(textBox2.Text, out startStation))
            {
                yaz("Geçersiz başlangıç station değeri!");
                return;
            }

            // Station-unit tolerance used both for the below-start test and for the grid test.
            double tolerance = 0.001;

            int deletedCount = 0;
            int keptCount = 0;

            // Sample line ID'lerini list olarak al
            var allSampleLineIds = sampleLineGroup.GetSampleLineIds();
            // Ids to erase are collected in a first pass and erased in a second, so the group's id
            // collection is not read while its lines are being erased.
            var sampleLinesToDelete = new List<ObjectId>();

            // Önce hangi sample line'ların silinmesi gerektiğini belirle
            foreach (ObjectId sampleLineId in allSampleLineIds)
            {
                var sampleLine = tr.GetObject(sampleLineId, OpenMode.ForRead) as SampleLine;
                if (sampleLine == null) continue;

                // Başlangıç istasyonundan önce kalanları sil
                if (sampleLine.Station < startStation - tolerance)
                {
                    sampleLinesToDelete.Add(sampleLineId);
                    continue;
                }

                // Interval hesaplaması - Tam sayı kontrolü daha esnek
                double remainder = (sampleLine.Station - startStation) % interval1;
                // Example with start 100, interval 20: 90 is erased as below the start, 100 and
                // 120 give remainder 0 and are kept, 110 gives 10 and is erased, and 139.9995
                // gives 19.9995, within 0.001 of 20, so it is kept.
                bool isIntervalValid = Math.Abs(remainder) < tolerance ||
                                       Math.Abs(remainder - interval1) < tolerance;

                if (!isIntervalValid)
                {
                    sampleLinesToDelete.Add(sampleLineId);
                }
                else
                {
                    // keptCount covers only lines that passed both tests; ids that did not open as
                    // a SampleLine are in neither count.
                    keptCount++;
                }
            }

            // Belirlenen sample line'ları sil
            foreach (ObjectId id in sampleLinesToDelete)
            {
                try
                {
                    // Sections of the line are erased before the line itself; an exception on one
                    // line is reported and the rest still run, but that line is not counted as
                    // deleted.
                    var sl = tr.GetObject(id, OpenMode.ForWrite) as SampleLine;
                    if (sl != null)
                    {
                        // Sample line'ı ve ilişkili section'ları sil
                        foreach (ObjectId sectionId in sl.GetSectionIds())
                        {
                            var section = tr.GetObject(sectionId, OpenMode.ForWrite) as Autodesk.Civil.DatabaseServices.Section;
                            if (section != null)
                            {
                                section.Erase();
                            }
                        }

                        // Sample line'ı sil
                        sl.Erase();
                        deletedCount++;
                    }
                }
                catch (Exception ex)
                {
                    yaz($"SampleLine silinirken hata: {ex.Message}");
                    continue;
                }
            }
            // Both counts are printed even when the list to erase was empty, e.g. "0 ... silindi,
            // 12 ... korundu".
            yaz($"Silme işlemi tamamlandı: {deletedCount} sample line silindi, {keptCount} sample line korundu.");
        }

        /// <summary>
        /// Belirtilen istasyon aralığı dışındaki sample line'ları siler
        /// </summary>
        private void DeleteSampleLinesOutsideRange(ObjectId sampleLineGroupId, double startStation, double endStation, Transaction tr)
        {
            // Erases every line whose station lies outside start..end widened by 0.001 at each
            // end, e.g. with 0..500, 500.0005 is kept and 500.002 is erased; unlike
            // DeleteUnfilteredSampleLines it erases only the sample lines, not their sections, and
            // commits nothing itself.
            var sampleLineGroup = tr.GetObject(sampleLineGroupId, OpenMode.ForWrite) as SampleLineGroup;
            if (sampleLineGroup == null) return;

            double tolerance = 0.001;
            int deletedCount = 0;

            // Sample line ID'lerini list olarak al
            var allSampleLineIds = sampleLineGroup.GetSampleLineIds();
            // As in DeleteUnfilteredSampleLines, lines are chosen in one pass and erased in a
            // second.
            var sampleLinesToDelete = new List<ObjectId>();

            foreach (ObjectId sampleLineId in allSampleLineIds)
            {
                var sampleLine = tr.GetObject(sampleLineId, OpenMode.ForRead) as SampleLine;
                if (sampleLine == null) continue;

                if (sampleLine.Station < startStation - tolerance || sampleLine.Station > endStation + tolerance)
                {
                    sampleLinesToDelete.Add(sampleLineId);
                }
            }

            // Belirlenen sample line'ları sil
            foreach (ObjectId id in sampleLinesToDelete)
            {
                try
                {
                    var sl = tr.GetObject(id, OpenMode.ForWrite) as SampleLine;
                    if (sl != null)
                    {
                        sl.Erase();
                        deletedCount++;
                    }
                }
                catch (Exception ex)
                {
                    // One failed erase is reported and the loop moves on; that line is left out of
                    // deletedCount.
                    yaz($"SampleLine silinirken hata: {ex.Message}");
                    continue;
                }
            }

            yaz($"Aralık dışı {deletedCount} sample line silindi.");
        }

        #endregion
    }
}
