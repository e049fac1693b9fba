/*
 * Merges two or more selected Civil 3D profiles into a single layout profile that lies on the
 * target profile's alignment, and returns a summary text. SelectedProfilesMergeExecute checks the
 * input and opens every profile inside one transaction. It reduces each profile through
 * SelectedProfileMergeSnapshotla to sorted station/elevation points plus records of symmetric
 * parabolic curves. It then places the other parts in the target alignment's station range,
 * shifting parts from other alignments before or after the occupied span when that is allowed, and
 * checks for gaps. Finally it merges the points with an elevation-conflict check and writes them
 * as PVIs and curves, either into the cleared target profile or into a new profile. The point
 * helpers share one rule: station keys are rounded to seven decimals, so nearly equal stations
 * fall on the same key.
 */
#pragma warning disable CA1416 // Windows-only WinForms API kullanımı
#pragma warning disable CA1416
using System;
using System.Windows;
using System.Globalization;
using System.Windows.Forms;
using System.Collections.Generic;

using Autodesk.Civil;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;

using Autodesk.AutoCAD;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

using Microsoft.Win32;

using DBMText = Autodesk.AutoCAD.DatabaseServices.MText;
using DBTable = Autodesk.AutoCAD.DatabaseServices.Table;


namespace _valmeTia
{
    public partial class ProfilEditoru : System.Windows.Forms.Form
    {
        /// <summary>
        /// Pairs an ObjectId with a display name. ToString returns the name, or an empty string
        /// when the name is null, so instances can be placed directly in WinForms list controls and
        /// show readable text.
        /// </summary>
        private sealed class LokalNamedObjectId
        {
            public ObjectId Id;
            public string Name;

            public override string ToString()
            {
                return this.Name ?? "";
            }
        }

        /// <summary>
        /// Plain settings holder with public fields and no checks of its own; the options form
        /// below exposes an instance of it through its Options property.
        /// </summary>
        private sealed class LokalEkstremOptions
        {
            public bool UseTableProfile;
            public bool LabelMinimums;
            public bool LabelMaximums;
            public double SampleInterval;
            public double FlatGradeTolerancePercent;
            public double MinimumFlatLength;
            public ObjectId LabelStyleId;
            public ObjectId MarkerStyleId;
        }

        /// <summary>
        /// Plain record of a station, a grade value and an integer sign; it carries no logic.
        /// </summary>
        private sealed class LokalGradeSample
        {
            public double Station;
            public double Grade;
            public int Sign;
        }

        /// <summary>
        /// Station span with flags for its kind; only CenterStation is derived, and the other
        /// members are stored as given.
        /// </summary>
        private sealed class LokalEkstremRegion
        {
            public bool IsMinimum;
            public bool IsPlateau;
            public double StartStation;
            public double EndStation;

            /// <summary>
            /// Midpoint of the span: for StartStation 100 and EndStation 140 it returns 120. When
            /// start equals end it returns that station.
            /// </summary>
            public double CenterStation
            {
                get
                {
                    return (StartStation + EndStation) * 0.5;
                }
            }
        }

        /// <summary>
        /// Plain record of a station/elevation pair with a flag for its kind.
        /// </summary>
        private sealed class LokalEtiketPoint
        {
            public bool IsMinimum;
            public double Station;
            public double Elevation;
        }

        private sealed partial class ProfilLokalEkstremOptionsForm : Form
        {
            /// <summary>
            /// The form's controls are readonly fields, so they can be assigned only during
            /// construction.
            /// </summary>
            private readonly RadioButton rbTable;
            private readonly RadioButton rbScreen;

            private readonly CheckBox chkMin;
            private readonly CheckBox chkMax;

            private readonly ComboBox cmbLabelStyle;
            private readonly ComboBox cmbMarkerStyle;

            private readonly TextBox txtSample;
            private readonly TextBox txtGradeTolerance;
            private readonly TextBox txtMinFlatLength;

            private readonly Button btnOk;
            private readonly Button btnCancel;

            /// <summary>
            /// The setter is private, so only the form itself can publish the chosen settings;
            /// callers read Options afterwards.
            /// </summary>
            public LokalEkstremOptions Options { get; private set; }
        }

        /// <summary>
        /// Runs the whole merge and returns a multi-line summary. Every rejected case throws
        /// InvalidOperationException. Because all database work happens in one transaction, an
        /// exception thrown before Commit discards every change, including a newly created profile
        /// and the clearing of the target.
        /// </summary>
        private string SelectedProfilesMergeExecute(
    List<SelectedProfileMergeItem> selectedItems,
    SelectedProfileMergeOptions options)
        {
            // A merge needs at least two profiles; a null list is rejected with the same message.
            if (selectedItems == null || selectedItems.Count < 2)
            {
                throw new InvalidOperationException(
                    "Birleştirme için en az iki profil gereklidir.");
            }

            // The target must be chosen, and options must be non-null, before any document access
            // happens.
            if (options == null || options.TargetProfileId.IsNull)
            {
                throw new InvalidOperationException(
                    "Hedef profil seçilmedi.");
            }

            // Both the AutoCAD document and the Civil document are needed: the first for locking
            // and transactions, the second for style lookups.
            Document acDoc =
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

            CivilDocument civilDoc =
                CivilApplication.ActiveDocument;

            if (acDoc == null || civilDoc == null)
            {
                throw new InvalidOperationException(
                    "Aktif Civil 3D çizimi bulunamadı.");
            }

            // Hedef profil seçilmiş mi?
            SelectedProfileMergeItem targetItem = null;

            // The target is matched by ObjectId. If the id is not among the selected items, the
            // method throws before it opens anything.
            foreach (SelectedProfileMergeItem item in selectedItems)
            {
                if (item.Id == options.TargetProfileId)
                {
                    targetItem = item;
                    break;
                }
            }

            if (targetItem == null)
            {
                throw new InvalidOperationException(
                    "Hedef profil seçilen profiller arasında bulunamadı.");
            }

            // These are filled inside the transaction and used afterwards only to build the
            // summary text.
            string createdProfileName = "";
            int fittedCurveCount = 0;
            int exactCurveFallbackCount = 0;
            int connectedGapCount = 0;
            int crossAlignmentShiftCount = 0;

            #region PROFİLLERİ NOKTA LİSTESİNE DÖNÜŞTÜR VE BİRLEŞTİR

            // The document lock and a single transaction wrap all reads and writes. Disposing the
            // transaction without Commit rolls everything back.
            using (acDoc.LockDocument())
            using (Transaction tr =
                acDoc.Database.TransactionManager.StartTransaction())
            {
                Alignment targetAlignment =
                    tr.GetObject(
                        targetItem.AlignmentId,
                        OpenMode.ForRead,
                        false) as Alignment;

                if (targetAlignment == null)
                {
                    throw new InvalidOperationException(
                        "Hedef profilin güzergâhı açılamadı.");
                }

                // A reference alignment cannot take new or changed profile geometry, so the method
                // stops here.
                if (targetAlignment.IsReferenceObject)
                {
                    throw new InvalidOperationException(
                        "Hedef güzergâh referans/read-only olduğu için profil birleştirilemez.");
                }

                List<SelectedProfileMergeMappedPart> parts =
                    new List<SelectedProfileMergeMappedPart>();

                SelectedProfileMergeMappedPart targetPart = null;

                // Every selected profile is snapshotted. The target part is kept apart from the
                // rest, and the other parts are placed relative to it below.
                foreach (SelectedProfileMergeItem item in selectedItems)
                {
                    Profile profile =
                        tr.GetObject(
                            item.Id,
                            OpenMode.ForRead,
                            false) as Profile;

                    if (profile == null)
                    {
                        throw new InvalidOperationException(
                            "Profil açılamadı: " +
                            item.AlignmentName + " / " + item.Name);
                    }

                    // The snapshot holds the points and curve data, so after this step the merge
                    // no longer depends on the source profile's live geometry.
                    SelectedProfileMergeSnapshot snapshot =
                        SelectedProfileMergeSnapshotla(
                            profile,
                            options.SampleInterval);

                    // The alignment id comes from the selection item and replaces whatever the
                    // snapshot holds.
                    snapshot.AlignmentId = item.AlignmentId;

                    SelectedProfileMergeMappedPart part =
                        new SelectedProfileMergeMappedPart();

                    part.Item = item;
                    part.Snapshot = snapshot;
                    // Shift starts at zero; Start and End begin at the part's own stations and may
                    // be moved by the placement loop.
                    part.Shift = 0.0;
                    part.Start = snapshot.StartStation;
                    part.End = snapshot.EndStation;

                    if (item.Id == targetItem.Id)
                    {
                        targetPart = part;
                    }
                    else
                    {
                        parts.Add(part);
                    }
                }

                if (targetPart == null)
                {
                    throw new InvalidOperationException(
                        "Hedef profil okunamadı.");
                }

                // The target must span more than 1e-6 stations; its range is the anchor that every
                // other part is placed against.
                if (targetPart.End <= targetPart.Start + 0.000001)
                {
                    throw new InvalidOperationException(
                        "Hedef profil geçerli bir kilometre aralığına sahip değil.");
                }

                // Hedef profilin kendi km aralığı sabit kalır.
                // Aynı güzergâhtaki çakışık profiller geometrik olarak birleştirilemez.
                // Farklı güzergâhtaki profiller isteğe bağlı olarak hedef km aralığına öteleme ile yerleştirilir.
                parts.Sort(delegate(
                    SelectedProfileMergeMappedPart a,
                    SelectedProfileMergeMappedPart b)
                {
                    // Parts on the target alignment sort first. They are therefore placed at their
                    // own stations before any part from another alignment is considered for
                    // shifting, and shifted parts must avoid them. Ties are broken by start
                    // station and then by alignment name.
                    bool aTarget =
                        a.Item.AlignmentId == targetItem.AlignmentId;

                    bool bTarget =
                        b.Item.AlignmentId == targetItem.AlignmentId;

                    if (aTarget != bTarget)
                    {
                        return aTarget ? -1 : 1;
                    }

                    int result =
                        a.Start.CompareTo(b.Start);

                    if (result != 0)
                    {
                        return result;
                    }

                    return string.Compare(
                        a.Item.AlignmentName,
                        b.Item.AlignmentName,
                        StringComparison.CurrentCultureIgnoreCase);
                });

                // Seeded with the target's range. Each accepted part adds its own range, so later
                // parts are checked against all earlier placements.
                List<SelectedProfileMergeRange> occupiedRanges =
                    new List<SelectedProfileMergeRange>();

                SelectedProfileMergeRange targetRange =
                    new SelectedProfileMergeRange();

                targetRange.Start = targetPart.Start;
                targetRange.End = targetPart.End;
                targetRange.Text =
                    targetItem.AlignmentName + " / " + targetItem.Name;

                occupiedRanges.Add(targetRange);

                // Tracks the envelope of everything placed so far. Shifted parts are attached
                // directly after its end or directly before its start.
                double projectStart = targetPart.Start;
                double projectEnd = targetPart.End;

                foreach (SelectedProfileMergeMappedPart part in parts)
                {
                    // Length in the source's own stations; a shift keeps this length unchanged.
                    double sourceLength =
                        part.Snapshot.EndStation -
                        part.Snapshot.StartStation;

                    if (sourceLength <= 0.000001)
                    {
                        throw new InvalidOperationException(
                            "Kaynak profil geçerli bir uzunluğa sahip değil: " +
                            part.Item.AlignmentName + " / " +
                            part.Item.Name);
                    }

                    double start =
                        part.Snapshot.StartStation;

                    double end =
                        part.Snapshot.EndStation;

                    double appliedShift = 0.0;

                    bool sameTargetAlignment =
                        part.Item.AlignmentId == targetItem.AlignmentId;

                    // The part must lie inside the target alignment's station range, with a 0.001
                    // tolerance at each end.
                    bool fitsTargetNow =
                        start >= targetAlignment.StartingStation - 0.001 &&
                        end <= targetAlignment.EndingStation + 0.001;

                    // Ranges that only touch end to end do not count as overlapping, so parts can
                    // meet exactly at a shared station.
                    bool overlapsNow =
                        SelectedProfileMergeRangeOverlaps(
                            occupiedRanges,
                            start,
                            end,
                            0.001);

                    // A part from another alignment that already fits and does not overlap keeps
                    // its own stations with zero shift. Parts on the target alignment are never
                    // shifted; for them a misfit is an error.
                    if (!fitsTargetNow || overlapsNow)
                    {
                        if (sameTargetAlignment)
                        {
                            throw new InvalidOperationException(
                                "Aynı güzergâhtaki profil parçalarının kilometre aralıkları üst üste biniyor:" +
                                Environment.NewLine +
                                part.Item.AlignmentName + " / " + part.Item.Name +
                                Environment.NewLine +
                                "Aynı güzergâhta çakışan alternatif profiller otomatik ötelenmez.");
                        }

                        if (!options.AutoShiftDifferentAlignment)
                        {
                            throw new InvalidOperationException(
                                "Farklı güzergâhtaki kaynak profilin kilometreleri hedef profille çakışıyor veya hedef güzergâh aralığı dışında kalıyor:" +
                                Environment.NewLine +
                                part.Item.AlignmentName + " / " + part.Item.Name +
                                Environment.NewLine +
                                "'Farklı güzergâhtaki kaynak profil km'lerini öteler' seçeneğini açın.");
                        }

                        // Shifting tries the end of the current envelope first. Example: target
                        // 0–500 and a 150 m source at 200–350 on another alignment: the first try
                        // is 500–650, shift +300, which is accepted if the alignment reaches 650.
                        // Otherwise the second try is -150–0, which fails when the alignment
                        // starts at 0.
                        double desiredNewStart = projectEnd;
                        double desiredNewEnd = desiredNewStart + sourceLength;

                        bool fitsAfterTarget =
                            desiredNewStart >= targetAlignment.StartingStation - 0.001 &&
                            desiredNewEnd <= targetAlignment.EndingStation + 0.001 &&
                            !SelectedProfileMergeRangeOverlaps(
                                occupiedRanges,
                                desiredNewStart,
                                desiredNewEnd,
                                0.001);

                        double desiredPreviousStart =
                            projectStart - sourceLength;

                        double desiredPreviousEnd =
                            projectStart;

                        bool fitsBeforeTarget =
                            desiredPreviousStart >= targetAlignment.StartingStation - 0.001 &&
                            desiredPreviousEnd <= targetAlignment.EndingStation + 0.001 &&
                            !SelectedProfileMergeRangeOverlaps(
                                occupiedRanges,
                                desiredPreviousStart,
                                desiredPreviousEnd,
                                0.001);

                        // Placing after the envelope wins over placing before it. In both cases
                        // the shift is the new start minus the snapshot's start.
                        if (fitsAfterTarget)
                        {
                            start = desiredNewStart;
                            end = desiredNewEnd;
                            appliedShift = start - part.Snapshot.StartStation;
                        }
                        else if (fitsBeforeTarget)
                        {
                            start = desiredPreviousStart;
                            end = desiredPreviousEnd;
                            appliedShift = start - part.Snapshot.StartStation;
                        }
                        else
                        {
                            throw new InvalidOperationException(
                                "Kaynak profil hedef güzergâhın kilometre aralığına sığmıyor:" +
                                Environment.NewLine +
                                part.Item.AlignmentName + " / " + part.Item.Name +
                                Environment.NewLine +
                                "Kaynak profil uzunluğu: " +
                                sourceLength.ToString("0.###", CultureInfo.InvariantCulture) + " m" +
                                Environment.NewLine +
                                "Hedef güzergâh aralığı: " +
                                targetAlignment.StartingStation.ToString("0.###", CultureInfo.InvariantCulture) +
                                " - " +
                                targetAlignment.EndingStation.ToString("0.###", CultureInfo.InvariantCulture));
                        }
                    }

                    // The chosen shift is stored on the part. The point and curve copy below adds
                    // it to every station.
                    part.Shift = appliedShift;
                    part.Start = start;
                    part.End = end;

                    // Only parts moved by more than 0.001 are counted as shifted in the summary.
                    if (Math.Abs(appliedShift) > 0.001)
                    {
                        crossAlignmentShiftCount++;
                    }

                    SelectedProfileMergeRange range =
                        new SelectedProfileMergeRange();

                    range.Start = start;
                    range.End = end;
                    range.Text =
                        part.Item.AlignmentName + " / " + part.Item.Name;

                    occupiedRanges.Add(range);
                    // The envelope grows with each placement, so several shifted parts are chained
                    // one after another.
                    projectStart = Math.Min(projectStart, start);
                    projectEnd = Math.Max(projectEnd, end);
                }

                // Kilometre boşlukları doğru ile bağlanır.
                occupiedRanges.Sort(delegate(
                    SelectedProfileMergeRange a,
                    SelectedProfileMergeRange b)
                {
                    return a.Start.CompareTo(b.Start);
                });

                for (int i = 1; i < occupiedRanges.Count; i++)
                {
                    SelectedProfileMergeRange previous =
                        occupiedRanges[i - 1];

                    SelectedProfileMergeRange current =
                        occupiedRanges[i];

                    double gap =
                        current.Start - previous.End;

                    // Every gap over 0.001 is counted, and the merge is refused unless gap
                    // connection is enabled.
                    if (gap > 0.001)
                    {
                        connectedGapCount++;

                        if (!options.ConnectGapsWithTangents)
                        {
                            throw new InvalidOperationException(
                                "Profil parçaları arasında " +
                                gap.ToString("0.###", CultureInfo.InvariantCulture) +
                                " m kilometre boşluğu var:" +
                                Environment.NewLine +
                                previous.Text +
                                Environment.NewLine +
                                current.Text +
                                Environment.NewLine +
                                "'Boşluğu doğru ile bağla' seçeneğini açın.");
                        }
                    }
                }

                List<SelectedProfileMergeMappedPart> orderedParts =
                    new List<SelectedProfileMergeMappedPart>();

                // The target goes in first, so its elevations take priority; each later part is
                // checked against the values already stored.
                orderedParts.Add(targetPart);

                foreach (SelectedProfileMergeMappedPart part in parts)
                {
                    orderedParts.Add(part);
                }

                // The SortedDictionary keeps stations ascending, which is the order in which the
                // PVIs are added later.
                SortedDictionary<double, double> mergedPoints =
                    new SortedDictionary<double, double>();

                List<SelectedProfileMergeCurve> mergedCurves =
                    new List<SelectedProfileMergeCurve>();

                string conflictText = "";

                foreach (SelectedProfileMergeMappedPart part in orderedParts)
                {
                    foreach (KeyValuePair<double, double> p in part.Snapshot.Points)
                    {
                        // Only the station moves; the elevation is copied unchanged.
                        double shiftedStation = p.Key + part.Shift;

                        // A station already present passes when the elevations differ by 0.020 or
                        // less, and the first value stays. Example: 100.000 stored and 100.015
                        // arriving passes; 100.050 arriving stops the merge.
                        if (!SelectedProfileMergePointEkle(
                            mergedPoints,
                            shiftedStation,
                            p.Value,
                            0.020,
                            out conflictText))
                        {
                            throw new InvalidOperationException(
                                conflictText +
                                Environment.NewLine +
                                "Kaynak: " + part.Item.AlignmentName + " / " + part.Item.Name);
                        }
                    }

                    // Curve records and their fallback samples are shifted the same way as points.
                    // Fallback points are written with overwrite, because they belong to the curve
                    // alone.
                    foreach (SelectedProfileMergeCurve sourceCurve in part.Snapshot.ExactCurves)
                    {
                        SelectedProfileMergeCurve shifted =
                            new SelectedProfileMergeCurve();

                        shifted.Station = sourceCurve.Station + part.Shift;
                        shifted.Elevation = sourceCurve.Elevation;
                        shifted.Length = sourceCurve.Length;

                        foreach (KeyValuePair<double, double> fp in sourceCurve.FallbackPoints)
                        {
                            SelectedProfileMergePointEkleZorla(
                                shifted.FallbackPoints,
                                fp.Key + part.Shift,
                                fp.Value);
                        }

                        mergedCurves.Add(shifted);
                    }
                }

                // At least two distinct stations are needed to define any profile.
                if (mergedPoints.Count < 2)
                {
                    throw new InvalidOperationException(
                        "Birleşik profil oluşturmak için yeterli profil noktası bulunamadı.");
                }

                Profile mergedProfile = null;
                ObjectId createdProfileId = ObjectId.Null;

                // Append mode reuses the target profile itself as the output. Its snapshot is
                // already in mergedPoints, so clearing its entities and re-adding the PVIs
                // rebuilds its own shape together with the added parts.
                if (options.AppendToExistingProfile)
                {
                    createdProfileId = targetItem.Id;

                    mergedProfile =
                        tr.GetObject(
                            createdProfileId,
                            OpenMode.ForWrite,
                            false) as Profile;

                    if (mergedProfile == null ||
                        mergedProfile.IsReferenceObject)
                    {
                        throw new InvalidOperationException(
                            "Hedef profil düzenlenemiyor veya referans profildir.");
                    }

                    createdProfileName = mergedProfile.Name;

                    try
                    {
                        // Clearing fails for profiles whose geometry cannot be edited; the error
                        // text says a Layout Profile is required.
                        mergedProfile.Entities.Clear();
                    }
                    catch (System.Exception ex)
                    {
                        throw new InvalidOperationException(
                            "Hedef profilin geometrisi düzenlenemedi. Hedef profil bir Layout Profile olmalıdır." +
                            Environment.NewLine +
                            ex.Message);
                    }
                }
                else
                {
                    // The target's style is used when it has one. Otherwise the style comes from
                    // FirstProfileStyleId, and the label set always comes from
                    // FirstProfileLabelSetId.
                    ObjectId styleId =
                        targetPart.Snapshot.StyleId;

                    if (styleId.IsNull)
                    {
                        styleId =
                            FirstProfileStyleId(civilDoc);
                    }

                    ObjectId labelSetId =
                        FirstProfileLabelSetId(civilDoc);

                    if (styleId.IsNull || labelSetId.IsNull)
                    {
                        throw new InvalidOperationException(
                            "DWG içinde en az bir Profile Style ve bir Profile Label Set bulunmalıdır.");
                    }

                    // The requested name is made unique among the profiles of the target
                    // alignment.
                    createdProfileName =
                        SelectedProfileMergeUniqueName(
                            tr,
                            targetAlignment,
                            options.NewProfileName);

                    // The new profile goes on the target's layer, or on the alignment's layer when
                    // the snapshot has no layer.
                    createdProfileId =
                        Profile.CreateByLayout(
                            createdProfileName,
                            targetAlignment.ObjectId,
                            targetPart.Snapshot.LayerId.IsNull
                                ? targetAlignment.LayerId
                                : targetPart.Snapshot.LayerId,
                            styleId,
                            labelSetId);

                    mergedProfile =
                        tr.GetObject(
                            createdProfileId,
                            OpenMode.ForWrite,
                            false) as Profile;

                    if (mergedProfile == null)
                    {
                        throw new InvalidOperationException(
                            "Yeni birleşik Civil 3D profili oluşturulamadı.");
                    }
                }

                int createdPviCount = 0;

                // Points outside the target alignment are skipped. A PVI that AddPVI rejects is
                // skipped as well and is not counted.
                foreach (KeyValuePair<double, double> point in mergedPoints)
                {
                    if (point.Key < targetAlignment.StartingStation - 0.0001 ||
                        point.Key > targetAlignment.EndingStation + 0.0001)
                    {
                        // Hedef km aralığı dışına taşan nokta Civil 3D Profile geometrisine yazılamaz.
                        continue;
                    }

                    try
                    {
                        mergedProfile.PVIs.AddPVI(
                            point.Key,
                            point.Value);

                        createdPviCount++;
                    }
                    catch
                    {
                    }
                }

                // Fewer than two accepted PVIs throws, which rolls back the clear or the creation
                // done above.
                if (createdPviCount < 2)
                {
                    throw new InvalidOperationException(
                        "Birleşik profilde yeterli PVI oluşturulamadı.");
                }

                // Curves are applied in station order along the profile.
                mergedCurves.Sort(delegate(
                    SelectedProfileMergeCurve a,
                    SelectedProfileMergeCurve b)
                {
                    return a.Station.CompareTo(b.Station);
                });

                foreach (SelectedProfileMergeCurve curveInfo in mergedCurves)
                {
                    bool curveCreated = false;

                    try
                    {
                        // The snapshot also stored each symmetric-curve PVI as a plain point, so a
                        // PVI already sits at this station/elevation. It is removed and re-added
                        // as a symmetric parabola with the original length.
                        mergedProfile.PVIs.RemoveAt(
                            curveInfo.Station,
                            curveInfo.Elevation);

                        mergedProfile.PVIs.AddPVISymParabola(
                            curveInfo.Station,
                            curveInfo.Elevation,
                            curveInfo.Length);

                        curveCreated = true;
                        fittedCurveCount++;
                    }
                    catch
                    {
                        curveCreated = false;
                    }

                    // If the parabola cannot be created, the plain PVI is removed again, when it
                    // is still there, and the curve's sampled points take its place, so the shape
                    // is kept approximately.
                    if (!curveCreated)
                    {
                        exactCurveFallbackCount++;

                        try
                        {
                            mergedProfile.PVIs.RemoveAt(
                                curveInfo.Station,
                                curveInfo.Elevation);
                        }
                        catch
                        {
                        }

                        foreach (KeyValuePair<double, double> pt in curveInfo.FallbackPoints)
                        {
                            try
                            {
                                mergedProfile.PVIs.AddPVI(
                                    pt.Key,
                                    pt.Value);
                            }
                            catch
                            {
                            }
                        }
                    }
                }

                // In append mode the target is skipped because it is now the output. In
                // new-profile mode every selected profile, the target included, is erased.
                // Reference profiles are skipped, and failed erasures are ignored.
                if (!options.KeepSourceProfiles)
                {
                    foreach (SelectedProfileMergeItem item in selectedItems)
                    {
                        if (options.AppendToExistingProfile &&
                            item.Id == createdProfileId)
                        {
                            continue;
                        }

                        try
                        {
                            Profile sourceProfile =
                                tr.GetObject(
                                    item.Id,
                                    OpenMode.ForWrite,
                                    false) as Profile;

                            if (sourceProfile != null &&
                                !sourceProfile.IsReferenceObject)
                            {
                                sourceProfile.Erase(true);
                            }
                        }
                        catch
                        {
                        }
                    }
                }

                // Commit makes the clearing or creation, the PVIs, the curves and the erasures
                // permanent together.
                tr.Commit();
            }

            #endregion

            // The regen runs after the transaction is closed, so the display shows the committed
            // geometry.
            acDoc.Editor.Regen();

            // The fixed lines come first; the shift, gap and fallback lines are added only when
            // their counts are above zero.
            string result =
                (options.AppendToExistingProfile
                    ? "Hedef profile geometri eklendi: "
                    : "Yeni birleşik profil oluşturuldu: ") +
                createdProfileName +
                Environment.NewLine +
                "Hedef güzergâh: " + targetItem.AlignmentName +
                Environment.NewLine +
                "Birleştirilen profil: " + selectedItems.Count.ToString(CultureInfo.InvariantCulture) +
                Environment.NewLine +
                "Gerçek simetrik düşey kurp: " + fittedCurveCount.ToString(CultureInfo.InvariantCulture);

            if (crossAlignmentShiftCount > 0)
            {
                result += Environment.NewLine +
                    "Farklı güzergâhtan hedef km aralığına ötelenen profil: " +
                    crossAlignmentShiftCount.ToString(CultureInfo.InvariantCulture);
            }

            if (connectedGapCount > 0)
            {
                result += Environment.NewLine +
                    "Doğru ile bağlanan kilometre boşluğu: " +
                    connectedGapCount.ToString(CultureInfo.InvariantCulture);
            }

            if (exactCurveFallbackCount > 0)
            {
                result += Environment.NewLine +
                    "Sample ile korunan özel/desteklenmeyen kurp: " +
                    exactCurveFallbackCount.ToString(CultureInfo.InvariantCulture);
            }

            result += Environment.NewLine + (options.KeepSourceProfiles
                ? "Kaynak profiller korundu."
                : "Hedef dışındaki kaynak profiller silindi.");

            return result;
        }

        /// <summary>
        /// Open-interval test narrowed by the tolerance at both ends. Example: existing 0–500 and
        /// candidate 500–650: 500 &lt; 499.999 is false, so no overlap. Candidate 499.5–600
        /// overlaps. A null list means no overlap.
        /// </summary>
        private bool SelectedProfileMergeRangeOverlaps(
            List<SelectedProfileMergeRange> ranges,
            double start,
            double end,
            double tolerance)
        {
            if (ranges == null)
            {
                return false;
            }

            foreach (SelectedProfileMergeRange range in ranges)
            {
                if (start < range.End - tolerance &&
                    end > range.Start + tolerance)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Selects the list entry whose text equals the target's alignment name, ignoring case, and
        /// calls the selection handler directly so the rest of the form updates. An unknown target
        /// or no matching entry changes nothing; any exception is ignored.
        /// </summary>
        private void ProfileMergeHedefListeyiYenile(
    List<SelectedProfileMergeItem> selectedItems,
    ObjectId targetProfileId)
        {
            try
            {
                SelectedProfileMergeItem target = null;

                foreach (SelectedProfileMergeItem item in selectedItems)
                {
                    if (item.Id == targetProfileId)
                    {
                        target = item;
                        break;
                    }
                }

                if (target == null)
                {
                    return;
                }

                for (int i = 0; i < this.listBox1.Items.Count; i++)
                {
                    if (string.Equals(
                        Convert.ToString(this.listBox1.Items[i]),
                        target.AlignmentName,
                        StringComparison.CurrentCultureIgnoreCase))
                    {
                        this.listBox1.SelectedIndex = i;
                        listBox1_SelectedIndexChanged(
                            this.listBox1,
                            EventArgs.Empty);
                        break;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds the point/curve snapshot used by the merge. The interval is raised to at least
        /// 0.05. A profile with zero length gives a snapshot with no points. With fewer than two
        /// PVIs the whole range is sampled. Any exception during the PVI walk discards the partial
        /// result and falls back to sampling the whole range.
        /// </summary>
        private SelectedProfileMergeSnapshot SelectedProfileMergeSnapshotla(
            Profile profile,
            double sampleInterval)
        {
            if (profile == null)
            {
                throw new ArgumentNullException("profile");
            }

            sampleInterval =
                Math.Max(0.05, sampleInterval);

            SelectedProfileMergeSnapshot snapshot =
                new SelectedProfileMergeSnapshot();

            snapshot.Id = profile.ObjectId;
            snapshot.Name = profile.Name;
            snapshot.StartStation = profile.StartingStation;
            snapshot.EndStation = profile.EndingStation;
            snapshot.LayerId = profile.LayerId;
            snapshot.StyleId = profile.StyleId;

            double start =
                snapshot.StartStation;

            double end =
                snapshot.EndStation;

            if (end <= start + 0.000001)
            {
                return snapshot;
            }

            try
            {
                if (profile.PVIs == null ||
                    profile.PVIs.Count < 2)
                {
                    SelectedProfileMergeSampleAralik(
                        profile,
                        snapshot.Points,
                        start,
                        end,
                        sampleInterval);

                    return snapshot;
                }

                // The end stations are always written from ElevationAt, so interior PVIs are
                // handled only strictly between them.
                SelectedProfileMergePointEkleZorla(
                    snapshot.Points,
                    start,
                    profile.ElevationAt(start));

                SelectedProfileMergePointEkleZorla(
                    snapshot.Points,
                    end,
                    profile.ElevationAt(end));

                // PVI kotu, PVI tipi kesin bilindiği için ayrıca birebir yazılır.
                foreach (ProfilePVI pvi in profile.PVIs)
                {
                    // PVIs at or beyond the ends are skipped, because the end points above already
                    // cover them.
                    if (pvi.Station <= start + 0.000001 ||
                        pvi.Station >= end - 0.000001)
                    {
                        continue;
                    }

                    // PVIs without a curve keep their exact station and elevation instead of being
                    // sampled.
                    bool straight =
                        pvi.PVIType == ProfilePVIType.Point ||
                        pvi.PVIType == ProfilePVIType.Straight;

                    if (straight)
                    {
                        SelectedProfileMergePointEkleZorla(
                            snapshot.Points,
                            pvi.Station,
                            pvi.Elevation);

                        continue;
                    }

                    ProfileEntity ve =
                        pvi.VerticalCurve;

                    // A PVI of a curved type that has no curve object is still written as a plain
                    // point.
                    if (ve == null)
                    {
                        SelectedProfileMergePointEkleZorla(
                            snapshot.Points,
                            pvi.Station,
                            pvi.Elevation);

                        continue;
                    }

                    if (pvi.PVIType ==
                        ProfilePVIType.TangentAndParabolaPVI)
                    {
                        // Simetrik parabol:
                        // PVI birebir korunur, eğer desteklenirse SymParabola ile yeniden çizilir.
                        SelectedProfileMergePointEkleZorla(
                            snapshot.Points,
                            pvi.Station,
                            pvi.Elevation);

                        // The curve record keeps the PVI and the curve length for a later
                        // AddPVISymParabola. Its fallback samples, limited to the profile range,
                        // are used only if that call fails.
                        SelectedProfileMergeCurve curve =
                            new SelectedProfileMergeCurve();

                        curve.Station = pvi.Station;
                        curve.Elevation = pvi.Elevation;
                        curve.Length = ve.Length;

                        SelectedProfileMergeSampleAralik(
                            profile,
                            curve.FallbackPoints,
                            Math.Max(start, ve.StartStation),
                            Math.Min(end, ve.EndStation),
                            sampleInterval);

                        snapshot.ExactCurves.Add(curve);
                        continue;
                    }

                    // Asimetrik parabol / compound curve gibi özel hallerde
                    // lokal sample noktaları güvenli şekilde korunur.
                    SelectedProfileMergeSampleAralik(
                        profile,
                        snapshot.Points,
                        Math.Max(start, ve.StartStation),
                        Math.Min(end, ve.EndStation),
                        sampleInterval);
                }
            }
            catch
            {
                // Partial data is cleared first, so the fallback sampling starts from empty
                // collections.
                snapshot.Points.Clear();
                snapshot.ExactCurves.Clear();

                SelectedProfileMergeSampleAralik(
                    profile,
                    snapshot.Points,
                    start,
                    end,
                    sampleInterval);
            }

            return snapshot;
        }

        /// <summary>
        /// Writes a, then a + k·interval while the result stays below b, then b. Example: a = 0, b
        /// = 1, interval 0.3 gives 0, 0.3, 0.6, 0.9 and 1. A span of 1e-6 or less adds nothing.
        /// </summary>
        private void SelectedProfileMergeSampleAralik(
    Profile profile,
    SortedDictionary<double, double> points,
    double a,
    double b,
    double sampleInterval)
        {
            if (profile == null ||
                points == null ||
                b <= a + 0.000001)
            {
                return;
            }

            // The 0.05 floor stops a zero or negative interval from looping forever; the guard
            // also caps the samples at one million.
            sampleInterval =
                Math.Max(0.05, sampleInterval);

            SelectedProfileMergePointEkleZorla(
                points,
                a,
                profile.ElevationAt(a));

            double station =
                a + sampleInterval;

            int guard = 0;

            while (station < b - 0.0000001 &&
                   guard < 1000000)
            {
                SelectedProfileMergePointEkleZorla(
                    points,
                    station,
                    profile.ElevationAt(station));

                station += sampleInterval;
                guard++;
            }

            // b is always written, so the last step can be shorter than the interval, as with 0.9
            // to 1 above.
            SelectedProfileMergePointEkleZorla(
                points,
                b,
                profile.ElevationAt(b));
        }

        /// <summary>
        /// Stores with overwrite: the last value for a station wins. Rounding to seven decimals
        /// lets drift from repeated addition, such as 0.30000000000000004, land on the key 0.3.
        /// </summary>
        private void SelectedProfileMergePointEkleZorla(
            SortedDictionary<double, double> points,
            double station,
            double elevation)
        {
            if (points == null)
            {
                return;
            }

            double key =
                Math.Round(station, 7);

            points[key] = elevation;
        }

        /// <summary>
        /// Stores without overwrite: an existing key keeps its value when the new elevation is
        /// within the tolerance, and the method returns true. A larger difference returns false
        /// with the km and both elevations in conflictText. A null dictionary returns false with
        /// empty text.
        /// </summary>
        private bool SelectedProfileMergePointEkle(
            SortedDictionary<double, double> points,
            double station,
            double elevation,
            double elevationTolerance,
            out string conflictText)
        {
            conflictText = "";

            if (points == null)
            {
                return false;
            }

            // The same seven-decimal rounding as the overwrite helper, so keys from both helpers
            // match.
            double key =
                Math.Round(station, 7);

            double old;

            if (points.TryGetValue(key, out old))
            {
                if (Math.Abs(old - elevation) > elevationTolerance)
                {
                    conflictText =
                        "Aynı kilometrede farklı kotlar bulundu. Km: " +
                        station.ToString("0.###", CultureInfo.InvariantCulture) +
                        " | Kotlar: " +
                        old.ToString("0.###", CultureInfo.InvariantCulture) +
                        " / " +
                        elevation.ToString("0.###", CultureInfo.InvariantCulture);

                    return false;
                }

                return true;
            }

            points.Add(key, elevation);
            return true;
        }

        /// <summary>
        /// Builds a name that no profile on this alignment uses, compared ignoring case. A blank
        /// request uses a fixed default. Taken names get _1, _2 and so on: with "X" and "X_1"
        /// present, "X_2" is returned.
        /// </summary>
        private string SelectedProfileMergeUniqueName(
            Transaction tr,
            Alignment alignment,
            string wantedName)
        {
            string baseName =
                string.IsNullOrWhiteSpace(wantedName)
                    ? "BIRLESIK_PROFIL"
                    : wantedName.Trim();

            HashSet<string> names =
                new HashSet<string>(
                    StringComparer.CurrentCultureIgnoreCase);

            // Only profiles of the given alignment are collected, so names on other alignments do
            // not matter.
            foreach (ObjectId profileId in alignment.GetProfileIds())
            {
                Profile profile =
                    tr.GetObject(
                        profileId,
                        OpenMode.ForRead,
                        false) as Profile;

                if (profile != null)
                {
                    names.Add(profile.Name);
                }
            }

            if (!names.Contains(baseName))
            {
                return baseName;
            }

            int index = 1;

            while (index < 100000)
            {
                string candidate =
                    baseName + "_" +
                    index.ToString(CultureInfo.InvariantCulture);

                if (!names.Contains(candidate))
                {
                    return candidate;
                }

                index++;
            }

            // Reached only when suffixes 1 to 99999 are all taken; the suffix is then the current
            // time as hours, minutes and seconds, and this name is not checked against the set.
            return
                baseName + "_" +
                DateTime.Now.ToString("HHmmss", CultureInfo.InvariantCulture);
        }
    }
}
