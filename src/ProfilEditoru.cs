/*
 * Finds local low and high points along a Civil 3D profile and labels them in a profile view, and
 * opens a modeless bulk editor for the band styles of a profile view. For labels, button3_Click
 * picks the view, styles, options and profile, then calls LokalEkstremBolgeleriniBul to sample the
 * grade and build low/high regions. LokalEtiketNoktalariniOlustur turns those regions into
 * station/elevation points, and LokalEtiketleriOlustur writes one StationElevationLabel per point
 * that the view does not already have. For bands, btnBandTopluAyar_Click and
 * ProfilBandKomutundanCalistir read the view's band style rows and hand the editor form two
 * callbacks that apply or copy settings later. The remaining helpers convert between drawing units
 * and millimetres and collect the text components of each band's label styles.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Linq;
using System.Reflection;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
namespace _valmeTia
{
    public partial class ProfilEditoru : Form
    {
        /// <summary>
        /// Samples the grade at evenly spaced stations and marks each sample as rising, falling or
        /// flat. A flat run that has a falling sample on one side and a rising sample on the other
        /// counts as a low, and the reverse counts as a high. A direct sign change between two
        /// neighbouring non-flat samples also counts. The options decide which of the two kinds are
        /// kept, and the result is sorted by StartStation.
        /// </summary>
        private List<LokalEkstremRegion> LokalEkstremBolgeleriniBul(Profile profile, LokalEkstremOptions options)
        {
            List<LokalEkstremRegion> result = new List<LokalEkstremRegion>();

            double start = profile.StartingStation;
            double end = profile.EndingStation;
            double length = end - start;
            // A profile of zero or negative length has nothing to sample, so an empty list is
            // returned.
            if (length <= 0.000001) return result;

            // The interval has a floor of 0.05. The tolerance percent becomes a grade fraction, so
            // 0.1 % gives 0.001. Its floor of 1e-10 keeps the flat band positive even when the
            // option is zero.
            double interval = Math.Max(0.05, options.SampleInterval);
            double tolerance = Math.Max(0.0000000001, options.FlatGradeTolerancePercent / 100.0);

            // Example: a length of 100 with an interval of 0.3 gives ceil(333.33) = 334 steps,
            // which is 335 samples. The clamp to 2..500000 guarantees at least three samples and
            // caps memory use on very long profiles.
            int sampleCount = (int)Math.Ceiling(length / interval);
            sampleCount = Math.Max(2, sampleCount);
            sampleCount = Math.Min(500000, sampleCount);

            List<LokalGradeSample> samples = new List<LokalGradeSample>(sampleCount + 1);

            for (int i = 0; i <= sampleCount; i++)
            {
                // Each station is computed from i rather than by adding the interval repeatedly,
                // so the last sample lands exactly on the end station and the real spacing,
                // length/sampleCount, is never larger than the interval.
                double sta = start + length * i / sampleCount;
                double grade = LokalGradeAtSafe(profile, sta);

                samples.Add(new LokalGradeSample
                {
                    Station = sta,
                    Grade = grade,
                    Sign = LokalGradeSign(grade, tolerance)
                });
            }

            int index = 0;
            while (index < samples.Count)
            {
                // A flat sample starts a run. The run is extended over every following flat sample
                // before its two non-flat neighbours are examined.
                if (samples[index].Sign == 0)
                {
                    int flatStart = index;
                    int flatEnd = index;

                    while (flatEnd + 1 < samples.Count && samples[flatEnd + 1].Sign == 0)
                        flatEnd++;

                    int leftIndex = flatStart - 1;
                    int rightIndex = flatEnd + 1;

                    // A flat run that touches the first or last sample has no neighbour on one
                    // side, so it is never labelled.
                    if (leftIndex >= 0 && rightIndex < samples.Count)
                    {
                        int leftSign = samples[leftIndex].Sign;
                        int rightSign = samples[rightIndex].Sign;

                        // If the grade has the same sign on both sides of the run, as in + 0 0 +,
                        // neither flag is set and nothing is added.
                        bool isMinimum = leftSign < 0 && rightSign > 0;
                        bool isMaximum = leftSign > 0 && rightSign < 0;

                        if ((isMinimum && options.LabelMinimums) || (isMaximum && options.LabelMaximums))
                        {
                            // Each edge is refined by bisecting between the flat sample and its
                            // non-flat neighbour, so the region edges lie where the grade leaves
                            // the tolerance band and not on the sample grid.
                            double regionStart = LokalFlatBoundaryRefine(profile, samples[flatStart].Station, samples[leftIndex].Station, tolerance);
                            double regionEnd = LokalFlatBoundaryRefine(profile, samples[flatEnd].Station, samples[rightIndex].Station, tolerance);

                            // The bisection can return points that cross over on a very short run,
                            // so the two ends are put back in order.
                            if (regionEnd < regionStart)
                            {
                                double tmp = regionStart;
                                regionStart = regionEnd;
                                regionEnd = tmp;
                            }

                            double regionLength = regionEnd - regionStart;
                            // A flat stretch at least as long as the minimum (and never shorter
                            // than 0.01) becomes a plateau region. A shorter one is reduced to a
                            // single point found by searching for zero grade between the two
                            // neighbours.
                            if (regionLength >= Math.Max(0.01, options.MinimumFlatLength))
                            {
                                LokalRegionEkle(result, new LokalEkstremRegion
                                {
                                    IsMinimum = isMinimum,
                                    IsPlateau = true,
                                    StartStation = regionStart,
                                    EndStation = regionEnd
                                });
                            }
                            else
                            {
                                double zeroNoktasi = LokalGradeZeroBul(profile, samples[leftIndex].Station, samples[rightIndex].Station, tolerance);
                                LokalRegionEkle(result, new LokalEkstremRegion
                                {
                                    IsMinimum = isMinimum,
                                    IsPlateau = false,
                                    StartStation = zeroNoktasi,
                                    EndStation = zeroNoktasi
                                });
                            }
                        }
                    }

                    // Jumps past the whole run. The continue keeps the sign-change check below
                    // from running on a flat sample.
                    index = flatEnd + 1;
                    continue;
                }

                // Handles a direct flip such as + then − with no flat sample between them. The
                // sample right after a flat run has a flat predecessor, so a low or high already
                // handled by the run is not counted a second time.
                if (index > 0 && samples[index - 1].Sign != 0 && samples[index].Sign != 0 && samples[index - 1].Sign != samples[index].Sign)
                {
                    bool isMinimum = samples[index - 1].Sign < 0 && samples[index].Sign > 0;
                    bool isMaximum = samples[index - 1].Sign > 0 && samples[index].Sign < 0;

                    if ((isMinimum && options.LabelMinimums) || (isMaximum && options.LabelMaximums))
                    {
                        // The zero point is searched only between the two samples where the sign
                        // flips, which keeps the search inside one sample step.
                        double zero = LokalGradeZeroBul(profile, samples[index - 1].Station, samples[index].Station, tolerance);
                        LokalRegionEkle(result, new LokalEkstremRegion
                        {
                            IsMinimum = isMinimum,
                            IsPlateau = false,
                            StartStation = zero,
                            EndStation = zero
                        });
                    }
                }

                index++;
            }

            // Flat runs and flips are found in scan order, but a refined point may sit slightly
            // left of an earlier one, so the list is sorted again here.
            return result.OrderBy(r => r.StartStation).ToList();
        }

        /// <summary>
        /// Three-way sign with a dead band. With a tolerance of 0.001, a grade of 0.0005 gives 0,
        /// 0.002 gives 1 and −0.002 gives −1.
        /// </summary>
        private int LokalGradeSign(double grade, double tolerance)
        {
            if (grade > tolerance) return 1;
            if (grade < -tolerance) return -1;
            return 0;
        }

        /// <summary>
        /// Keeps the grade query strictly inside the profile's ends. The offset is length × 1e-8,
        /// clamped to [1e-6, 0.001]; for a length of 1000 that is 1e-5. If the offset would pass
        /// the other end on a tiny profile, the midpoint is used instead. A degenerate profile
        /// returns a grade of 0.
        /// </summary>
        private double LokalGradeAtSafe(Profile profile, double station)
        {
            double start = profile.StartingStation;
            double end = profile.EndingStation;
            double length = end - start;
            if (length <= 0.000001) return 0.0;

            double edgeOffset = Math.Min(0.001, Math.Max(0.000001, length * 0.00000001));
            double safeStation = station;

            if (safeStation <= start) safeStation = start + edgeOffset;
            if (safeStation >= end) safeStation = end - edgeOffset;
            if (safeStation <= start || safeStation >= end) safeStation = start + length * 0.5;

            return profile.GradeAt(safeStation);
        }

        /// <summary>
        /// Bisects between a station known to be flat and one known not to be. The flat end moves
        /// whenever the midpoint is within tolerance, so the returned value always stays on the
        /// flat side. After 55 halvings the gap is the starting gap divided by 2^55. Because only
        /// the midpoint is used, either station may be the larger one.
        /// </summary>
        private double LokalFlatBoundaryRefine(Profile profile, double flatStation, double nonFlatStation, double gradeTolerance)
        {
            double flat = flatStation;
            double nonFlat = nonFlatStation;

            for (int i = 0; i < 55; i++)
            {
                double mid = (flat + nonFlat) * 0.5;
                double grade = LokalGradeAtSafe(profile, mid);

                if (Math.Abs(grade) <= gradeTolerance)
                    flat = mid;
                else
                    nonFlat = mid;
            }

            return flat;
        }

        /// <summary>
        /// Finds where the grade crosses zero between two stations. An end already within tolerance
        /// is returned directly. If both ends have the same sign there is no bracket, so the end
        /// with the smaller absolute grade is returned. Otherwise up to 60 bisection steps follow,
        /// stopping early once the grade is within 5 % of the tolerance.
        /// </summary>
        private double LokalGradeZeroBul(Profile profile, double stationA, double stationB, double gradeTolerance)
        {
            double a = Math.Min(stationA, stationB);
            double b = Math.Max(stationA, stationB);

            double fa = LokalGradeAtSafe(profile, a);
            double fb = LokalGradeAtSafe(profile, b);

            if (Math.Abs(fa) <= gradeTolerance) return a;
            if (Math.Abs(fb) <= gradeTolerance) return b;

            if (Math.Sign(fa) == Math.Sign(fb))
                return Math.Abs(fa) <= Math.Abs(fb) ? a : b;

            for (int i = 0; i < 60; i++)
            {
                double mid = (a + b) * 0.5;
                double fm = LokalGradeAtSafe(profile, mid);

                if (Math.Abs(fm) <= gradeTolerance * 0.05)
                    return mid;

                // fa is updated together with a, so the sign test always compares against the
                // current left end of the bracket.
                if (Math.Sign(fm) == Math.Sign(fa))
                {
                    a = mid;
                    fa = fm;
                }
                else
                {
                    b = mid;
                    fb = fm;
                }
            }

            // If the early exit never triggers, the midpoint of the final bracket is returned.
            return (a + b) * 0.5;
        }

        /// <summary>
        /// Drops a candidate when a region of the same kind (low or high) already has a
        /// CenterStation within 0.02 of it, so the first region found wins. A low and a high at the
        /// same place are both kept.
        /// </summary>
        private void LokalRegionEkle(List<LokalEkstremRegion> regions, LokalEkstremRegion candidate)
        {
            foreach (LokalEkstremRegion r in regions)
            {
                if (r.IsMinimum != candidate.IsMinimum) continue;
                if (Math.Abs(r.CenterStation - candidate.CenterStation) <= 0.02) return;
            }

            regions.Add(candidate);
        }

        /// <summary>
        /// Each plateau contributes points at its start, its CenterStation and its end, and each
        /// single-point region contributes its CenterStation. The points are returned sorted by
        /// station.
        /// </summary>
        private List<LokalEtiketPoint> LokalEtiketNoktalariniOlustur(Profile profile, List<LokalEkstremRegion> regions)
        {
            List<LokalEtiketPoint> points = new List<LokalEtiketPoint>();

            foreach (LokalEkstremRegion region in regions)
            {
                if (region.IsPlateau)
                {
                    LokalEtiketPointEkle(points, profile, region.IsMinimum, region.StartStation);
                    LokalEtiketPointEkle(points, profile, region.IsMinimum, region.CenterStation);
                    LokalEtiketPointEkle(points, profile, region.IsMinimum, region.EndStation);
                }
                else
                {
                    LokalEtiketPointEkle(points, profile, region.IsMinimum, region.CenterStation);
                }
            }

            List<LokalEtiketPoint> result = points.OrderBy(p => p.Station).ToList();
            return result;
        }

        /// <summary>
        /// Skips a station within 0.005 of any point already in the list, whether that point is a
        /// low or a high. This keeps a plateau edge from doubling an adjacent point. The elevation
        /// is read from the profile at that station.
        /// </summary>
        private void LokalEtiketPointEkle(List<LokalEtiketPoint> points, Profile profile, bool isMinimum, double station)
        {
            foreach (LokalEtiketPoint p in points)
            {
                if (Math.Abs(p.Station - station) <= 0.005) return;
            }

            double elevation = profile.ElevationAt(station);
            points.Add(new LokalEtiketPoint
            {
                IsMinimum = isMinimum,
                Station = station,
                Elevation = elevation
            });
        }

        /// <summary>
        /// Collects a key for each station/elevation label already in the view that belongs to this
        /// profile, then creates a label for every point whose key is new. All of this happens in
        /// one transaction that is committed at the end, and createdCount and duplicateCount report
        /// the outcome.
        /// </summary>
        private void LokalEtiketleriOlustur(Document doc, ObjectId profileViewId, ObjectId profileId, List<LokalEtiketPoint> points, LokalEkstremOptions options, out int createdCount, out int duplicateCount)
        {
            createdCount = 0;
            duplicateCount = 0;

            // The caller is a form event, so the document is locked explicitly before the database
            // is written.
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                ProfileView profileView = tr.GetObject(profileViewId, OpenMode.ForRead, false) as ProfileView;
                // Returns without committing when the id is not a profile view, so both counts
                // stay 0.
                if (profileView == null) return;

                HashSet<string> existingKeys = new HashSet<string>(StringComparer.Ordinal);

                // If enumerating the existing labels fails partway, the keys collected so far are
                // kept and label creation still goes ahead.
                try
                {
                    foreach (ObjectId id in profileView.GetProfileViewLabelIds())
                    {
                        StationElevationLabel label = tr.GetObject(id, OpenMode.ForRead, false) as StationElevationLabel;
                        if (label == null) continue;

                        // A label with no profile, or one whose profile id cannot be read, is
                        // treated as belonging to this profile. Its position then blocks a new
                        // label from being placed there.
                        bool sameProfile = true;
                        try
                        {
                            sameProfile = label.Profile1Id.IsNull || label.Profile1Id == profileId;
                        }
                        catch
                        {
                            sameProfile = true;
                        }

                        if (!sameProfile) continue;

                        existingKeys.Add(LokalEtiketKey(label.Station, label.Elevation));
                    }
                }
                catch
                {
                }

                foreach (LokalEtiketPoint p in points)
                {
                    string key = LokalEtiketKey(p.Station, p.Elevation);
                    if (existingKeys.Contains(key))
                    {
                        duplicateCount++;
                        continue;
                    }

                    // The label is created from the view id, the chosen styles and the point. It
                    // is then opened for write to bind it to the profile, and any failure in that
                    // binding step is ignored.
                    ObjectId labelId = StationElevationLabel.Create(profileViewId, options.LabelStyleId, options.MarkerStyleId, p.Station, p.Elevation);

                    try
                    {
                        StationElevationLabel createdLabel = tr.GetObject(labelId, OpenMode.ForWrite, false) as StationElevationLabel;
                        if (createdLabel != null)
                            createdLabel.Profile1Id = profileId;
                    }
                    catch
                    {
                    }

                    // The new key is recorded so that two points that round to the same key in
                    // this batch produce only one label.
                    existingKeys.Add(key);
                    createdCount++;
                }

                tr.Commit();
            }

            // The regen runs after the transaction has been disposed so the new labels are drawn.
            // Any error from it is swallowed.
            try
            {
                doc.Editor.Regen();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds the key from station and elevation rounded to three decimals with the invariant
        /// culture, so it never uses a comma separator. Example: 12.3456 and 101.2 give
        /// "12.346|101.200".
        /// </summary>
        private string LokalEtiketKey(double station, double elevation)
        {
            return Math.Round(station, 3).ToString("0.000", CultureInfo.InvariantCulture) + "|" +
                   Math.Round(elevation, 3).ToString("0.000", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// "Lokal Min/Max": picks the profile view, asks the options with the drawing's
        /// station/elevation label and marker styles, then labels the chosen profile's local lows
        /// and highs in the view and reports the counts.
        /// </summary>
        private void button3_Click(object sender, EventArgs e)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            ObjectId profileViewId = SelectProfileView(doc, "\nLokal dip/tepe etiketlenecek Profile View'i seçin: ");
            if (profileViewId.IsNull) return;
            // A profile counts as chosen in the table only when exactly one item in listBox2 is
            // selected. Its text is then shown in the options dialog as the table choice.
            bool tableProfile = listBox2.SelectedItems.Count == 1;
            List<LokalNamedObjectId> labelStyles, markerStyles;
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                // Resolves each style id to its name inside the open transaction, so the dialog
                // can list the styles by name along with their ids.
                Func<System.Collections.IEnumerable, List<LokalNamedObjectId>> named = ids => ids.Cast<ObjectId>().Select(id => new LokalNamedObjectId { Id = id, Name = ((StyleBase)tr.GetObject(id, OpenMode.ForRead)).Name }).ToList();
                StylesRoot styles = Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument.Styles;
                labelStyles = named(styles.LabelStyles.ProfileViewLabelStyles.StationElevationLabelStyles);
                markerStyles = named(styles.MarkerStyles);
            }
            using (ProfilLokalEkstremOptionsForm form = new ProfilLokalEkstremOptionsForm(labelStyles, markerStyles, tableProfile, tableProfile ? listBox2.SelectedItem.ToString() : ""))
            {
                if (form.ShowDialog(new LokalCadWindowOwner()) != DialogResult.OK) return;
                // With the table option, the profile comes from ProfileList at listBox2's selected
                // index. Otherwise the user picks a profile shown in the selected view.
                ObjectId profileId = form.Options.UseTableProfile ? ProfileList[listBox2.SelectedIndex].ObjectId : SelectProfileForView(doc, profileViewId);
                if (profileId.IsNull) return;
                List<LokalEtiketPoint> points;
                // The profile is only read here to compute the points. The labels are written
                // afterwards, in the separate transaction inside LokalEtiketleriOlustur.
                using (doc.LockDocument())
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    Profile profile = (Profile)tr.GetObject(profileId, OpenMode.ForRead);
                    points = LokalEtiketNoktalariniOlustur(profile, LokalEkstremBolgeleriniBul(profile, form.Options));
                    tr.Commit();
                }
                int createdCount, duplicateCount;
                LokalEtiketleriOlustur(doc, profileViewId, profileId, points, form.Options, out createdCount, out duplicateCount);
                doc.Editor.WriteMessage("\nLokal dip/tepe etiketleri: " + createdCount + " oluşturuldu, " + duplicateCount + " zaten vardı.\n");
            }
        }
        /// <summary>
        /// Hides this form while the user picks a profile view, reads the view's band style rows,
        /// then opens the bulk band editor as a modeless window. The handler returns as soon as the
        /// window is shown, and all later work runs through the two callbacks.
        /// </summary>
        private void btnBandTopluAyar_Click(object sender, EventArgs e)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            Editor ed = doc.Editor;

            ObjectId profileViewId = ObjectId.Null;

            // TopMost is saved so the finally block can restore it after the pick, whether it
            // succeeded or was cancelled.
            bool oldTopMost = TopMost;
            try
            {
                TopMost = false;
                Hide();
                // Focus is moved to the drawing so the entity prompt accepts clicks right away.
                Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView();

                PromptEntityOptions peo = new PromptEntityOptions(
                    "\nBand stilleri toplu düzenlenecek Profile View nesnesini seçin: ");
                peo.SetRejectMessage("\nSeçilen nesne bir Profile View değil.");
                peo.AddAllowedClass(typeof(ProfileView), true);

                PromptEntityResult per = ed.GetEntity(peo);
                if (per.Status != PromptStatus.OK)
                    return;

                profileViewId = per.ObjectId;
            }
            finally
            {
                // Show, TopMost and Activate run even after a cancelled pick. Any error they raise
                // is ignored so it cannot hide the result of the pick.
                try
                {
                    Show();
                    TopMost = oldTopMost;
                    Activate();
                }
                catch
                {
                }
            }

            if (profileViewId.IsNull || !profileViewId.IsValid)
                return;

            List<ProfileDataBandStyleInfo> infos;

            try
            {
                infos = ProfileViewDataBandStilleriniOku(doc, profileViewId);
            }
            catch (System.Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(
                    "Profile View band stilleri okunamadı." + System.Environment.NewLine +
                    System.Environment.NewLine +
                    ex.Message,
                    "Profil Bandlarını Toplu Ayarla",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
                return;
            }

            // An empty list means the view has no band style this code reads, and the editor is
            // not opened.
            if (infos.Count == 0)
            {
                System.Windows.Forms.MessageBox.Show(
                    "Seçilen Profile View içinde desteklenen band stili bulunamadı.",
                    "Profil Bandlarını Toplu Ayarla",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }

            // The installed font families are passed to the editor so its font choices can be
            // filled.
            List<string> fonts = WindowsFontAileleriniOku();

            // The editor calls this each time the user applies settings. Any error is turned into
            // a "HATA:" line, so the editor gets text to show instead of an exception. On success
            // the line carries the time and the counts of band styles, label styles and text
            // components that were changed.
            Func<ProfileBandBulkOptions, string> applyCallback = delegate(ProfileBandBulkOptions options)
            {
                if (options == null || options.SelectedBandStyleIds.Count == 0)
                    return "Uygulanacak en az bir band satırı seçilmelidir.";

                try
                {
                    ApplyBandResult result = ProfileDataBandStillerineTopluAyarUygula(doc, options);
                    ed.Regen();

                    return System.DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "  Uygulandı: " +
                        result.BandStyleCount.ToString(CultureInfo.InvariantCulture) + " band stili, " +
                        result.LabelStyleCount.ToString(CultureInfo.InvariantCulture) + " etiket stili, " +
                        result.TextComponentCount.ToString(CultureInfo.InvariantCulture) + " yazı bileşeni.";
                }
                catch (System.Exception ex)
                {
                    return "HATA: " + ex.Message;
                }
            };

            // The editor calls this to copy settings from the selected view. The bool says whether
            // every profile view is targeted instead of only this one.
            Func<bool, string> selectedOzellikleriAktarCallback = delegate(bool allProfileViews)
            {
                return ProfileBandOzellikleriniAktar(doc, profileViewId, allProfileViews);
            };

            ProfileBandBulkEditorForm form = new ProfileBandBulkEditorForm(infos, fonts, applyCallback, selectedOzellikleriAktarCallback);
            form.TopMost = false;
            // Modeless pencere görev çubuğunda ayrıca görünmesin.
            form.ShowInTaskbar = false;

            // The form is shown under a modeless owner window, then brought to the front and
            // activated so it does not open behind the drawing.
            AutoCadModelessWindowOwner owner = new AutoCadModelessWindowOwner();
            Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(owner, form);
            form.BringToFront();
            form.Activate();
        }

        /// <summary>
        /// Runs the same selection and editor flow as btnBandTopluAyar_Click, but does not hide or
        /// restore this form around the pick.
        /// </summary>
        internal void ProfilBandKomutundanCalistir()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            Editor ed = doc.Editor;

            // Seçimden önce focus AutoCAD grafik alanına verilir.
            Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView();

            PromptEntityOptions peo = new PromptEntityOptions(
                "\nBand stilleri toplu düzenlenecek Profile View nesnesini seçin: ");
            peo.SetRejectMessage("\nSeçilen nesne bir Profile View değil.");
            peo.AddAllowedClass(typeof(ProfileView), true);

            PromptEntityResult per = ed.GetEntity(peo);
            if (per.Status != PromptStatus.OK)
                return;

            ObjectId profileViewId = per.ObjectId;

            List<ProfileDataBandStyleInfo> infos;

            try
            {
                infos = ProfileViewDataBandStilleriniOku(doc, profileViewId);
            }
            catch (System.Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(
                    "Profile View band stilleri okunamadı." + System.Environment.NewLine +
                    System.Environment.NewLine +
                    ex.Message,
                    "Profil Bandlarını Toplu Ayarla",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
                return;
            }

            if (infos.Count == 0)
            {
                System.Windows.Forms.MessageBox.Show(
                    "Seçilen Profile View içinde desteklenen band stili bulunamadı.",
                    "Profil Bandlarını Toplu Ayarla",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }

            List<string> fonts = WindowsFontAileleriniOku();

            Func<ProfileBandBulkOptions, string> applyCallback = delegate(ProfileBandBulkOptions options)
            {
                if (options == null || options.SelectedBandStyleIds.Count == 0)
                    return "Uygulanacak en az bir band satırı seçilmelidir.";

                try
                {
                    ApplyBandResult result = ProfileDataBandStillerineTopluAyarUygula(doc, options);
                    ed.Regen();

                    return System.DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "  Uygulandı: " +
                        result.BandStyleCount.ToString(CultureInfo.InvariantCulture) + " band stili, " +
                        result.LabelStyleCount.ToString(CultureInfo.InvariantCulture) + " etiket stili, " +
                        result.TextComponentCount.ToString(CultureInfo.InvariantCulture) + " yazı bileşeni.";
                }
                catch (System.Exception ex)
                {
                    return "HATA: " + ex.Message;
                }
            };

            Func<bool, string> selectedOzellikleriAktarCallback = delegate(bool allProfileViews)
            {
                return ProfileBandOzellikleriniAktar(doc, profileViewId, allProfileViews);
            };

            ProfileBandBulkEditorForm form = new ProfileBandBulkEditorForm(infos, fonts, applyCallback, selectedOzellikleriAktarCallback);
            form.TopMost = false;
            // Modeless pencere görev çubuğunda ayrıca görünmesin.
            form.ShowInTaskbar = false;

            AutoCadModelessWindowOwner owner = new AutoCadModelessWindowOwner();
            Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(owner, form);
            form.BringToFront();
            form.Activate();
        }

        /// <summary>
        /// Returns how many millimetres one drawing unit equals, based on INSUNITS. For example,
        /// feet gives 304.8. A null database also gives 1000.
        /// </summary>
        private double DrawingUnitToMillimeterFactor(Database database)
        {
            if (database == null) return 1000.0;

            // The unit enum is turned into its lower-case name so that it matches the case labels
            // below.
            string unit = (Convert.ToString(database.Insunits) ?? "").Trim().ToLowerInvariant();

            switch (unit)
            {
                case "millimeters": return 1.0;
                case "centimeters": return 10.0;
                case "meters": return 1000.0;
                case "kilometers": return 1000000.0;
                case "inches": return 25.4;
                case "feet": return 304.8;
                case "yards": return 914.4;
                case "miles": return 1609344.0;
                // The US survey foot is 1200/3937 m, which is slightly longer than the
                // international foot of 304.8 mm.
                case "ussurveyfeet": return 304.8006096012192;
                default:
                    // Birimi net okunamazsa çizimin metre olduğu varsayılır.
                    return 1000.0;
            }
        }

        private double DrawingUnitToMillimeter(Database database, double drawingValue)
        {
            return drawingValue * DrawingUnitToMillimeterFactor(database);
        }

        /// <summary>
        /// Divides by the same factor. Example: 2.5 mm in a metre drawing becomes 0.0025 drawing
        /// units.
        /// </summary>
        private double MillimeterToDrawingUnit(Database database, double millimeterValue)
        {
            double factor = DrawingUnitToMillimeterFactor(database);
            if (factor <= 0.000000001) factor = 1000.0;
            return millimeterValue / factor;
        }

        /// <summary>
        /// Reads General.Name.Value from the component through reflection. If the component is
        /// null, the name is blank or the lookup fails, it falls back to a one-based "Text n" built
        /// from the index.
        /// </summary>
        private string LabelStyleComponentAdiniOku(LabelStyleTextComponent component, int index)
        {
            if (component == null) return "Text " + (index + 1).ToString(CultureInfo.InvariantCulture);

            try
            {
                object general = component.GetType().GetProperty("General")?.GetValue(component, null);
                if (general != null)
                {
                    object nameProp = general.GetType().GetProperty("Name")?.GetValue(general, null);
                    if (nameProp != null)
                    {
                        object value = nameProp.GetType().GetProperty("Value")?.GetValue(nameProp, null);
                        string name = Convert.ToString(value);
                        if (!string.IsNullOrWhiteSpace(name)) return name;
                    }
                }
            }
            catch
            {
            }

            return "Text " + (index + 1).ToString(CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Adds one row per text component of the label style to target, tagged with the group
        /// name. A null or invalid style id, or a failure to list the components, adds nothing.
        /// </summary>
        private void LabelStyleComponentleriniEkle(Transaction tr, ObjectId labelStyleId, string groupName, List<BandComponentContentInfo> target)
        {
            if (target == null || labelStyleId.IsNull || !labelStyleId.IsValid) return;

            LabelStyle style = tr.GetObject(labelStyleId, OpenMode.ForRead, false) as LabelStyle;
            if (style == null) return;

            ObjectIdCollection ids;
            try
            {
                ids = style.GetComponents(LabelStyleComponentType.Text);
            }
            catch
            {
                return;
            }

            if (ids == null) return;

            for (int i = 0; i < ids.Count; i++)
            {
                ObjectId id = ids[i];
                if (id.IsNull || !id.IsValid) continue;

                LabelStyleTextComponent comp = tr.GetObject(id, OpenMode.ForRead, false) as LabelStyleTextComponent;
                if (comp == null) continue;

                BandComponentContentInfo row = new BandComponentContentInfo();
                row.LabelStyleId = labelStyleId;
                row.ComponentId = id;
                row.GroupName = groupName ?? "";
                row.LabelStyleName = style.Name ?? "";
                row.ComponentName = LabelStyleComponentAdiniOku(comp, i);

                // Contents, height and colour are each read in their own try block, so one
                // property that cannot be read leaves a default ("", 0 or White) instead of
                // dropping the whole row.
                try
                {
                    row.Contents = Convert.ToString(comp.Text.Contents.Value) ?? "";
                }
                catch
                {
                    row.Contents = "";
                }

                try
                {
                    row.TextHeightDrawing = comp.Text.Height.Value;
                }
                catch
                {
                    row.TextHeightDrawing = 0.0;
                }

                try
                {
                    Autodesk.AutoCAD.Colors.Color textColor = comp.Text.Color.Value;
                    if (textColor != null)
                    {
                        row.ComponentColor = textColor.ColorValue;
                    }
                    else
                    {
                        row.ComponentColor = System.Drawing.Color.White;
                    }
                }
                catch
                {
                    row.ComponentColor = System.Drawing.Color.White;
                }

                // Rows start marked unchanged, so a later apply can tell which colours the user
                // has edited.
                row.ColorChanged = false;

                target.Add(row);
            }
        }

        /// <summary>
        /// Rebuilds the band's component list from scratch. The title style comes first, followed
        /// by the groups of whichever band subtype the style is. That order is the order the rows
        /// are listed in.
        /// </summary>
        private void BandinTumComponentleriniEkle(Transaction tr, BandStyle style, ProfileDataBandStyleInfo info)
        {
            if (style == null || info == null) return;

            info.Components.Clear();

            LabelStyleComponentleriniEkle(tr, style.TitleTextLabelStyleId, "Band Başlığı", info.Components);

            ProfileDataBandStyle profileDataBand = style as ProfileDataBandStyle;
            if (profileDataBand != null)
            {
                LabelStyleComponentleriniEkle(tr, profileDataBand.MajorIncrementLabelStyleId, "Major Station", info.Components);
                LabelStyleComponentleriniEkle(tr, profileDataBand.MinorIncrementLabelStyleId, "Minor Station", info.Components);
                LabelStyleComponentleriniEkle(tr, profileDataBand.HGPLabelStyleId, "Horizontal Geometry Point", info.Components);
                LabelStyleComponentleriniEkle(tr, profileDataBand.VGPLabelStyleId, "Vertical Geometry Point", info.Components);
                LabelStyleComponentleriniEkle(tr, profileDataBand.StationEquationLabelStyleId, "Station Equation", info.Components);
                LabelStyleComponentleriniEkle(tr, profileDataBand.IncrementalDistanceLabelStyleId, "Incremental Distance", info.Components);
            }

            HorizontalGeometryBandStyle hor = style as HorizontalGeometryBandStyle;
            if (hor != null)
            {
                LabelStyleComponentleriniEkle(tr, hor.TangentLabelStyleId, "Yatay Geometri - Tangent", info.Components);
                LabelStyleComponentleriniEkle(tr, hor.CurveLabelStyleId, "Yatay Geometri - Curve", info.Components);
                LabelStyleComponentleriniEkle(tr, hor.SpiralLabelStyleId, "Yatay Geometri - Spiral", info.Components);
                LabelStyleComponentleriniEkle(tr, hor.PointOfIntersectionLabelStyleId, "Yatay Geometri - PI", info.Components);
            }

            VerticalGeometryBandStyle ver = style as VerticalGeometryBandStyle;
            if (ver != null)
            {
                LabelStyleComponentleriniEkle(tr, ver.UphillTangentLabelStyleId, "Düşey Geometri - Uphill Tangent", info.Components);
                LabelStyleComponentleriniEkle(tr, ver.DownhillTangentLabelStyleId, "Düşey Geometri - Downhill Tangent", info.Components);
                LabelStyleComponentleriniEkle(tr, ver.CrestCurveLabelStyleId, "Düşey Geometri - Crest Curve", info.Components);
                LabelStyleComponentleriniEkle(tr, ver.SagCurveLabelStyleId, "Düşey Geometri - Sag Curve", info.Components);
            }

            // The title fields are cleared first, so a band whose title style has no text
            // component ends up with a null id and empty content.
            info.TitleTextComponentId = ObjectId.Null;
            info.TitleTextContent = "";

            // The first component in the title group supplies the title text id and content, and
            // any later ones are ignored.
            foreach (BandComponentContentInfo comp in info.Components)
            {
                if (string.Equals(comp.GroupName, "Band Başlığı", StringComparison.CurrentCultureIgnoreCase))
                {
                    info.TitleTextComponentId = comp.ComponentId;
                    info.TitleTextContent = comp.Contents ?? "";
                    break;
                }
            }
        }
    }
}
