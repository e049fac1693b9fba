/*
 * Turns each source's per-station PointF polylines into offset/elevation profile models and back,
 * and builds the condition and target contexts that the section rules read. A stored point's Y is
 * the station's render base minus its elevation, so both reading and writing depend on miniks
 * holding a finite base for that station. Writing a profile also refreshes the parallel vertex,
 * KM, min, max and base lists, which are indexed by source and then by station. Synthetic sources
 * are appended to every one of these lists and to listBox1 together, and are tracked by name so
 * that repeated requests reuse the same index.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using acdb = Autodesk.AutoCAD.DatabaseServices;

using _valmeTia.KesitDuzenleme.Civil3D;
using _valmeTia.KesitDuzenleme.Domain;
using _valmeTia.KesitDuzenleme.Geometry;
using _valmeTia.KesitDuzenleme.Rules;

namespace _valmeTia;

public partial class SectionsLengthen : Form
{
    /// <summary>
    /// Station and side are fixed when the context is built, while intersection and superelevation
    /// checks run lazily through delegates. IsCut and IsFill are set only when a reference source
    /// is given and yields a profile; otherwise they keep their defaults.
    /// </summary>
    private KesitKosulBaglami BuildConditionContextV2(KesitProfilModeli current, int sectionIndex, KesitTaraf side, int operationSourceIndex, int referenceSourceIndex)
    {
        var context = new KesitKosulBaglami
        {
            Station = GetStationValueV2(sectionIndex),
            Side = side == KesitTaraf.Sag ? "SAG" : "SOL"
        };

        // The dictionary is captured by the IntersectsSource delegate, so later checks use this
        // snapshot and not profiles written after this call.
        Dictionary<int, KesitProfilModeli> profiles = BuildProfilesByDisplayOrderV2(sectionIndex);
        foreach (int displayOrder in profiles.Keys)
        {
            context.AvailableSurfaceOrders.Add(displayOrder);
        }

        context.SurfaceCount = profiles.Count;

        KesitProfilModeli referenceProfile = referenceSourceIndex >= 0
            ? BuildProfileFromPointFsV2(referenceSourceIndex, sectionIndex)
            : null;

        if (referenceProfile != null)
        {
            KesitDurumu state = _ruleCutFillResolverV2.ResolveAtEndpoint(
                current, referenceProfile, side, _ruleGeometrySettingsV2.IntersectionTolerance);
            context.IsCut = state == KesitDurumu.Yarma;
            context.IsFill = state == KesitDurumu.Dolgu;
        }

        // Answers whether a ray cast outward from the current profile's open end reaches the
        // surface shown at the given display order. The processing surface itself is excluded, so
        // a profile is never reported as hitting itself.
        context.IntersectsSource = displayOrder =>
        {
            if (!profiles.TryGetValue(displayOrder, out KesitProfilModeli profile) ||
                profile == null)
            {
                return false;
            }

            if (profile.SourceIndex == operationSourceIndex)
            {
                return false;
            }

            // Taking the last point for the right side and the first point for the left side
            // relies on current.Noktalar being sorted by offset, which holds for profiles built by
            // BuildProfileFromPointFsV2.
            KesitNoktasi currentEnd = side == KesitTaraf.Sag
                ? current.Noktalar[current.Noktalar.Count - 1]
                : current.Noktalar[0];
            // Right looks toward increasing offset (+1) and left toward decreasing offset (-1).
            int direction = side == KesitTaraf.Sag ? 1 : -1;
            return _ruleIntersectionV2.TryRayPolylineIntersection(
                currentEnd,
                direction,
                0.0,
                profile,
                _ruleGeometrySettingsV2.IntersectionTolerance,
                out _,
                out _);
        };

        context.SuperelevationValue = token =>
        {
            // context.Station is read each time the delegate runs, not when it is created.
            return ResolveSuperelevationNullableV2(context.Station, token);
        };

        return context;
    }

    /// <summary>
    /// Unlike the condition context, the dictionary here keeps the processing surface as well;
    /// IslemSourceIndex is passed along with it.
    /// </summary>
    private KesitHedefBaglami BuildTargetContextV2(
        int sectionIndex,
        KesitTaraf side,
        int operationSourceIndex,
        int referenceSourceIndex)
    {
        var context = new KesitHedefBaglami
        {
            Taraf = side,
            IslemSourceIndex = operationSourceIndex,
            Tolerance = _ruleGeometrySettingsV2.IntersectionTolerance,
            ReferansProfil = referenceSourceIndex >= 0
                ? BuildProfileFromPointFsV2(referenceSourceIndex, sectionIndex)
                : null
        };

        Dictionary<int, KesitProfilModeli> profiles = BuildProfilesByDisplayOrderV2(sectionIndex);
        foreach (KeyValuePair<int, KesitProfilModeli> pair in profiles)
        {
            context.ProfilesByDisplayOrder[pair.Key] = pair.Value;
        }

        return context;
    }

    /// <summary>
    /// Keys are display orders, which are source index plus one; for example source 0 becomes key
    /// 1. Sources whose profile is null or empty at this station are left out, so the keys can have
    /// gaps.
    /// </summary>
    private Dictionary<int, KesitProfilModeli> BuildProfilesByDisplayOrderV2(int sectionIndex)
    {
        var profiles = new Dictionary<int, KesitProfilModeli>();
        // Only sources that have both point data and a listBox1 entry are considered.
        int maximumSourceCount = Math.Min(pointFsAll.Count, listBox1.Items.Count);
        for (int sourceIndex = 0; sourceIndex < maximumSourceCount; sourceIndex++)
        {
            KesitProfilModeli profile = BuildProfileFromPointFsV2(sourceIndex, sectionIndex);
            if (profile != null && profile.Noktalar.Count > 0)
            {
                profiles[sourceIndex + 1] = profile;
            }
        }

        return profiles;
    }

    /// <summary>
    /// Returns null when either index is out of range, when the station has no points, when its
    /// render base is not finite, or when every point is NaN or infinite. A synthetic source's
    /// placeholder row, which is a single NaN point, therefore yields null until a profile is
    /// written to it.
    /// </summary>
    private KesitProfilModeli BuildProfileFromPointFsV2(int sourceIndex, int sectionIndex)
    {
        if (sourceIndex < 0 || sourceIndex >= pointFsAll.Count)
        {
            return null;
        }

        if (sectionIndex < 0 || sectionIndex >= pointFsAll[sourceIndex].Count)
        {
            return null;
        }

        PointF[] pointFs = pointFsAll[sourceIndex][sectionIndex];
        if (pointFs == null || pointFs.Length == 0)
        {
            return null;
        }

        double renderBase = GetRenderBaseForStationV2(sectionIndex);
        if (!IsFiniteV2(renderBase))
        {
            return null;
        }

        // SourceName and SourceKey both use the listBox1 text, or "SOURCE_n" with a one-based n
        // when the list is shorter.
        var profile = new KesitProfilModeli
        {
            Station = GetStationValueV2(sectionIndex),
            SourceIndex = sourceIndex,
            SourceName = sourceIndex < listBox1.Items.Count
                ? listBox1.Items[sourceIndex].ToString()
                : "SOURCE_" + (sourceIndex + 1).ToString(),
            SourceKey = sourceIndex < listBox1.Items.Count
                ? listBox1.Items[sourceIndex].ToString()
                : "SOURCE_" + (sourceIndex + 1).ToString(),
            IsSynthetic = IsSyntheticSourceIndexV2(sourceIndex)
        };

        for (int i = 0; i < pointFs.Length; i++)
        {
            if (float.IsNaN(pointFs[i].X) || float.IsNaN(pointFs[i].Y))
            {
                continue;
            }

            if (float.IsInfinity(pointFs[i].X) || float.IsInfinity(pointFs[i].Y))
            {
                continue;
            }

            // With a render base of 100 and a stored Y of 2.5, the elevation is 97.5.
            // WriteProfileToSourceV2 applies the inverse.
            double elevation = renderBase - pointFs[i].Y;
            profile.Noktalar.Add(new KesitNoktasi(pointFs[i].X, elevation));
        }

        if (profile.Noktalar.Count == 0)
        {
            return null;
        }

        // Rule code treats the first and last points as the left and right ends, so the list must
        // be ordered by offset.
        profile.Noktalar.Sort((a, b) => a.Offset.CompareTo(b.Offset));
        return profile;
    }

    /// <summary>
    /// The arguments are checked before anything changes, so a throw leaves the stored data
    /// untouched.
    /// </summary>
    private void WriteProfileToSourceV2(int sourceIndex, int sectionIndex, KesitProfilModeli profile)
    {
        if (profile == null || profile.Noktalar.Count == 0)
        {
            throw new InvalidOperationException("Yazılacak kesit geometrisi boş.");
        }

        if (sourceIndex < 0 || sourceIndex >= pointFsAll.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(sourceIndex));
        }

        if (sectionIndex < 0 || sectionIndex >= pointFsAll[sourceIndex].Count)
        {
            throw new ArgumentOutOfRangeException(nameof(sectionIndex));
        }

        // When a station has no finite base yet, the profile's lowest elevation becomes the base
        // and is stored. For example, with a minimum of 95, a point at 97 is written as Y = -2.
        double renderBase = GetRenderBaseForStationV2(sectionIndex);
        if (!IsFiniteV2(renderBase))
        {
            renderBase = profile.Noktalar.Min(p => p.Elevation);
            // EnsureRenderBaseForStationV2 only fills a non-finite slot, so the first base set for
            // a station is kept.
            EnsureRenderBaseForStationV2(sectionIndex, renderBase);
        }

        List<KesitNoktasi> ordered = profile.Noktalar
            .OrderBy(p => p.Offset)
            .ToList();

        PointF[] pointFs = new PointF[ordered.Count];
        for (int i = 0; i < ordered.Count; i++)
        {
            double y = renderBase - ordered[i].Elevation;
            pointFs[i] = new PointF((float)ordered[i].Offset, (float)y);
        }

        pointFsAll[sourceIndex][sectionIndex] = pointFs;
        // Pads the metadata lists so the per-station rows cleared and written below exist for this
        // source.
        EnsureSectionMetadataSlotV2(sourceIndex, sectionIndex);

        AllSectionVertexesX[sourceIndex][sectionIndex].Clear();
        AllSectionVertexesKot[sourceIndex][sectionIndex].Clear();
        for (int i = 0; i < ordered.Count; i++)
        {
            AllSectionVertexesX[sourceIndex][sectionIndex].Add(ordered[i].Offset);
            AllSectionVertexesKot[sourceIndex][sectionIndex].Add(ordered[i].Elevation);
        }

        double minElevation = ordered.Min(p => p.Elevation);
        double maxElevation = ordered.Max(p => p.Elevation);
        SetSingleMetadataValueV2(AllSectionMinKot, sourceIndex, sectionIndex, minElevation);
        SetSingleMetadataValueV2(AllSectionMaxKot, sourceIndex, sectionIndex, maxElevation);
        // The base kot row receives the minimum elevation, not the render base used for Y.
        SetSingleMetadataValueV2(AllSectionBaseKot, sourceIndex, sectionIndex, minElevation);
        SetSingleMetadataValueV2(AllSectionKm, sourceIndex, sectionIndex, GetStationValueV2(sectionIndex));
    }

    /// <summary>
    /// The name is trimmed, so " A " and "A" map to the same source. A repeated request returns the
    /// existing index and creates nothing.
    /// </summary>
    private int EnsureSyntheticSourceV2(string requestedName)
    {
        string normalizedName = requestedName.Trim();
        if (_syntheticSourceIndicesV2.TryGetValue(normalizedName, out int existingIndex))
        {
            return existingIndex;
        }

        // A synthetic name may not reuse the name of a source already in listBox1 that is not
        // tracked as synthetic.
        int existingListIndex = listBox1.Items.IndexOf(normalizedName);
        if (existingListIndex >= 0)
        {
            throw new InvalidOperationException(
                $"'{normalizedName}' adı mevcut bir Civil 3D kesit kaynağı tarafından kullanılıyor. " +
                "Yeni kesit için farklı bir ad yazın.");
        }

        int desiredStationCount = listBox5.Items.Count;
        if (desiredStationCount <= 0)
        {
            throw new InvalidOperationException("Kesit Grubunda kullanılabilir Sample Line / KM bulunamadı.");
        }

        // The new index is the current count of pointFsAll. It matches the other parallel lists
        // only if they already have the same length, because one entry is appended to each of them
        // below.
        int newSourceIndex = pointFsAll.Count;
        List<PointF[]> pointFsForSource = new();
        List<List<double>> vertexXForSource = new();
        List<List<double>> vertexKotForSource = new();
        List<List<double>> kmForSource = new();
        List<List<double>> maxKotForSource = new();
        List<List<double>> minKotForSource = new();
        List<List<double>> baseKotForSource = new();
        List<List<Color>> colorsForSource = new();

        // Each station gets a NaN placeholder row, its real KM value and a cyan colour, which
        // keeps the new source aligned with existing sources station by station.
        for (int sectionIndex = 0; sectionIndex < desiredStationCount; sectionIndex++)
        {
            pointFsForSource.Add(new PointF[] { new PointF(float.NaN, float.NaN) });
            vertexXForSource.Add(new List<double> { double.NaN });
            vertexKotForSource.Add(new List<double> { double.NaN });
            kmForSource.Add(new List<double> { GetStationValueV2(sectionIndex) });
            maxKotForSource.Add(new List<double> { double.NaN });
            minKotForSource.Add(new List<double> { double.NaN });
            baseKotForSource.Add(new List<double> { double.NaN });
            colorsForSource.Add(new List<Color> { Color.Cyan });
        }

        pointFsAll.Add(pointFsForSource);
        AllSectionVertexesX.Add(vertexXForSource);
        AllSectionVertexesKot.Add(vertexKotForSource);
        AllSectionKm.Add(kmForSource);
        AllSectionMaxKot.Add(maxKotForSource);
        AllSectionMinKot.Add(minKotForSource);
        AllSectionBaseKot.Add(baseKotForSource);
        AllSectionColors.Add(colorsForSource);
        listBox1.Items.Add(normalizedName);

        _syntheticSourceIndicesV2[normalizedName] = newSourceIndex;
        listBox1.Invalidate();
        return newSourceIndex;
    }

    /// <summary>
    /// Start mode is read from the combo box, and a missing combo counts as 0. Mode 3 uses the
    /// typed fixed elevation, 1 uses the processing surface and 2 uses the reference surface, and
    /// each of these throws when it has no value. Any other index, including 0 and -1 for no
    /// selection, runs the automatic chain.
    /// </summary>
    private double ResolveNewSectionCenterElevationV2(int sectionIndex, int processingSourceIndex, int referenceSourceIndex)
    {
        int mode = _ruleStartModeComboV2 != null ? _ruleStartModeComboV2.SelectedIndex : 0;

        if (mode == 3)
        {
            if (!TryParseDoubleFlexibleV2(_ruleStartElevationTextBoxV2?.Text, out double fixedElevation))
            {
                throw new InvalidOperationException("Sabit kot için geçerli bir kot değeri girin.");
            }

            return fixedElevation;
        }

        if (mode == 1)
        {
            if (TryGetCenterElevationFromSourceV2(processingSourceIndex, sectionIndex, out double processingElevation))
            {
                return processingElevation;
            }

            throw new InvalidOperationException("Bu KM'de işlem yüzeyi 0 ofset kotu bulunamadı.");
        }

        if (mode == 2)
        {
            if (TryGetCenterElevationFromSourceV2(referenceSourceIndex, sectionIndex, out double referenceElevation))
            {
                return referenceElevation;
            }

            throw new InvalidOperationException("Bu KM'de referans yüzeyi 0 ofset kotu bulunamadı.");
        }

        // Automatic mode tries the processing surface, then the reference surface, then every
        // source in index order, and returns the first elevation found at offset 0.
        if (TryGetCenterElevationFromSourceV2(processingSourceIndex, sectionIndex, out double autoElevation))
        {
            return autoElevation;
        }

        if (TryGetCenterElevationFromSourceV2(referenceSourceIndex, sectionIndex, out autoElevation))
        {
            return autoElevation;
        }

        for (int sourceIndex = 0; sourceIndex < pointFsAll.Count; sourceIndex++)
        {
            if (TryGetCenterElevationFromSourceV2(sourceIndex, sectionIndex, out autoElevation))
            {
                return autoElevation;
            }
        }

        throw new InvalidOperationException("0 ofsette başlangıç kotu alınabilecek mevcut kesit yok. 'Başlangıç = Sabit kot' seçip kot değerini girin.");
    }

    /// <summary>
    /// Builds the source's profile at this station and interpolates its elevation at offset 0. It
    /// returns false when no profile exists or the interpolation fails.
    /// </summary>
    private bool TryGetCenterElevationFromSourceV2(int sourceIndex, int sectionIndex, out double elevation)
    {
        elevation = 0.0;
        KesitProfilModeli sourceProfile = BuildProfileFromPointFsV2(sourceIndex, sectionIndex);
        if (sourceProfile == null)
        {
            return false;
        }

        return _ruleIntersectionV2.TryInterpolateElevation(
            sourceProfile,
            0.0,
            _ruleGeometrySettingsV2.IntersectionTolerance,
            out elevation);
    }

    /// <summary>
    /// listBox2 holds the selected surfaces, and its first entry is the processing surface. The
    /// result is -1 when listBox2 is empty or its entry is not found in listBox1.
    /// </summary>
    private int GetProcessingSourceIndexV2()
    {
        if (listBox2.Items.Count < 1)
        {
            return -1;
        }

        return listBox1.Items.IndexOf(listBox2.Items[0]);
    }

    /// <summary>
    /// The second entry of listBox2 is the reference surface. The same -1 cases apply as for the
    /// processing surface.
    /// </summary>
    private int GetReferenceSourceIndexV2()
    {
        if (listBox2.Items.Count < 2)
        {
            return -1;
        }

        return listBox1.Items.IndexOf(listBox2.Items[1]);
    }

    /// <summary>
    /// Any exception from the alignment lookup or the provider, or a null alignment id, gives null.
    /// Callers therefore cannot tell a missing value from a failure.
    /// </summary>
    private double? ResolveSuperelevationNullableV2(double station, string token)
    {
        ObjectId alignmentId;
        try
        {
            alignmentId = getGuzergahId();
        }
        catch
        {
            return null;
        }

        if (alignmentId.IsNull)
        {
            return null;
        }

        try
        {
            return _ruleSuperelevationProviderV2.Resolve(
                alignmentId,
                station,
                token,
                false);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The status line always shows the counts, and a warning box appears only when there are
    /// errors. A trailing "..." marks that ErrorCount is larger than the number of error messages
    /// listed.
    /// </summary>
    private void ShowRuleApplySummaryV2(string title, RuleApplySummaryV2 summary)
    {
        string summaryText = summary.ErrorCount == 0
            ? $"{summary.SuccessCount} KM tamam"
            : $"{summary.SuccessCount} OK / {summary.ErrorCount} hata";
        SetRuleActionStatusV2(summaryText);

        if (summary.ErrorCount == 0)
        {
            return;
        }

        string message =
            $"Başarılı: {summary.SuccessCount}\r\n" +
            $"Hatalı/atlanmış: {summary.ErrorCount}";
        if (summary.Errors.Count > 0)
        {
            message += "\r\n\r\n" + string.Join("\r\n", summary.Errors.ToArray());
        }
        if (summary.ErrorCount > summary.Errors.Count)
        {
            message += "\r\n...";
        }

        MessageBox.Show(this, message, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Grows each metadata list to cover sourceIndex, then pads that source to one row per listBox5
    /// station. Of the per-station cells, only the vertex X and elevation cells are replaced when
    /// null.
    /// </summary>
    private void EnsureSectionMetadataSlotV2(int sourceIndex, int sectionIndex)
    {
        while (AllSectionVertexesX.Count <= sourceIndex)
        {
            AllSectionVertexesX.Add(new List<List<double>>());
        }

        while (AllSectionVertexesKot.Count <= sourceIndex)
        {
            AllSectionVertexesKot.Add(new List<List<double>>());
        }

        while (AllSectionKm.Count <= sourceIndex)
        {
            AllSectionKm.Add(new List<List<double>>());
        }

        while (AllSectionMaxKot.Count <= sourceIndex)
        {
            AllSectionMaxKot.Add(new List<List<double>>());
        }

        while (AllSectionMinKot.Count <= sourceIndex)
        {
            AllSectionMinKot.Add(new List<List<double>>());
        }

        while (AllSectionBaseKot.Count <= sourceIndex)
        {
            AllSectionBaseKot.Add(new List<List<double>>());
        }

        EnsureRowsV2(AllSectionVertexesX[sourceIndex], listBox5.Items.Count);
        EnsureRowsV2(AllSectionVertexesKot[sourceIndex], listBox5.Items.Count);
        EnsureRowsV2(AllSectionKm[sourceIndex], listBox5.Items.Count);
        EnsureRowsV2(AllSectionMaxKot[sourceIndex], listBox5.Items.Count);
        EnsureRowsV2(AllSectionMinKot[sourceIndex], listBox5.Items.Count);
        EnsureRowsV2(AllSectionBaseKot[sourceIndex], listBox5.Items.Count);

        if (AllSectionVertexesX[sourceIndex][sectionIndex] == null)
        {
            AllSectionVertexesX[sourceIndex][sectionIndex] = new List<double>();
        }

        if (AllSectionVertexesKot[sourceIndex][sectionIndex] == null)
        {
            AllSectionVertexesKot[sourceIndex][sectionIndex] = new List<double>();
        }
    }

    /// <summary>
    /// Padding rows hold a single NaN, the same placeholder used for new synthetic stations.
    /// </summary>
    private static void EnsureRowsV2(List<List<double>> rows, int count)
    {
        while (rows.Count < count)
        {
            rows.Add(new List<double> { double.NaN });
        }
    }

    /// <summary>
    /// Every metadata cell is a one-element list, and this replaces its contents in place.
    /// </summary>
    private static void SetSingleMetadataValueV2(List<List<List<double>>> container, int sourceIndex, int sectionIndex, double value)
    {
        List<double> row = container[sourceIndex][sectionIndex];
        row.Clear();
        row.Add(value);
    }

    /// <summary>
    /// A linear scan of the name-to-index map, so its cost grows with the number of synthetic
    /// sources.
    /// </summary>
    private bool IsSyntheticSourceIndexV2(int sourceIndex)
    {
        foreach (KeyValuePair<string, int> pair in _syntheticSourceIndicesV2)
        {
            if (pair.Value == sourceIndex)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Takes stations from source 0's KM rows. Rows that are null or empty are skipped, so list
    /// positions match section indices only when every row has a value.
    /// </summary>
    private void CaptureStationValuesFromLoadedDataV2()
    {
        _stationValuesV2.Clear();
        if (AllSectionKm.Count == 0)
        {
            return;
        }

        for (int i = 0; i < AllSectionKm[0].Count; i++)
        {
            if (AllSectionKm[0][i] != null && AllSectionKm[0][i].Count > 0)
            {
                _stationValuesV2.Add(AllSectionKm[0][i][0]);
            }
        }
    }

    /// <summary>
    /// Loads stations from the group's sample lines and skips objects that are not SampleLine.
    /// Values and captions are added in step, so _stationValuesV2 and listBox5 share indices.
    /// </summary>
    private void LoadStationsOnlyV2(SampleLineGroup sampleLineGroup, Transaction transaction)
    {
        _stationValuesV2.Clear();
        listBox5.Items.Clear();

        DeverEditoru kmNamer = new DeverEditoru();
        acdb.ObjectIdCollection sampleLineIds = sampleLineGroup.GetSampleLineIds();
        for (int i = 0; i < sampleLineIds.Count; i++)
        {
            if (transaction.GetObject(sampleLineIds[i], OpenMode.ForRead) is not SampleLine sampleLine)
            {
                continue;
            }

            _stationValuesV2.Add(sampleLine.Station);
            listBox5.Items.Add(kmNamer.kmName(sampleLine.Station.ToString(CultureInfo.InvariantCulture), 4));
        }

        // Each render base starts as NaN, so the first profile written at a station sets it.
        miniks = new double[_stationValuesV2.Count];
        for (int i = 0; i < miniks.Length; i++)
        {
            miniks[i] = double.NaN;
        }

        UpdateSelectionInfoV2();
    }

    /// <summary>
    /// Prefers the captured station list and falls back to source 0's KM row, throwing when neither
    /// has the index.
    /// </summary>
    private double GetStationValueV2(int sectionIndex)
    {
        if (sectionIndex >= 0 && sectionIndex < _stationValuesV2.Count)
        {
            return _stationValuesV2[sectionIndex];
        }

        if (AllSectionKm.Count > 0 &&
            sectionIndex >= 0 &&
            sectionIndex < AllSectionKm[0].Count &&
            AllSectionKm[0][sectionIndex] != null &&
            AllSectionKm[0][sectionIndex].Count > 0)
        {
            return AllSectionKm[0][sectionIndex][0];
        }

        throw new InvalidOperationException("KM değeri bulunamadı.");
    }

    /// <summary>
    /// Falls back to the numeric station with at most three decimals, so 1234.5678 becomes
    /// "1234.568", and to "KM ?" when no station is known.
    /// </summary>
    private string GetStationCaptionV2(int sectionIndex)
    {
        if (sectionIndex >= 0 && sectionIndex < listBox5.Items.Count)
        {
            return listBox5.Items[sectionIndex].ToString();
        }

        try
        {
            return GetStationValueV2(sectionIndex).ToString("0.###", CultureInfo.InvariantCulture);
        }
        catch
        {
            return "KM ?";
        }
    }

    /// <summary>
    /// NaN signals that no base is set yet; callers test for it with IsFiniteV2.
    /// </summary>
    private double GetRenderBaseForStationV2(int sectionIndex)
    {
        if (miniks != null &&
            sectionIndex >= 0 &&
            sectionIndex < miniks.Length)
        {
            return miniks[sectionIndex];
        }

        return double.NaN;
    }

    private void EnsureRenderBaseForStationV2(int sectionIndex, double centerElevation)
    {
        if (sectionIndex < 0)
        {
            return;
        }

        // Resizing keeps existing bases and fills new slots with NaN, covering every listBox5
        // station.
        if (miniks == null || miniks.Length < listBox5.Items.Count)
        {
            double[] resized = new double[listBox5.Items.Count];
            for (int i = 0; i < resized.Length; i++)
            {
                resized[i] = double.NaN;
            }

            if (miniks != null)
            {
                Array.Copy(miniks, resized, Math.Min(miniks.Length, resized.Length));
            }

            miniks = resized;
        }

        if (!IsFiniteV2(miniks[sectionIndex]))
        {
            miniks[sectionIndex] = centerElevation;
        }
    }

    /// <summary>
    /// Rejects NaN, infinities and any value whose magnitude is 8.988465674311579E+307 or more.
    /// </summary>
    private static bool IsFiniteV2(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value) && Math.Abs(value) < 8.988465674311579E+307;
    }

    /// <summary>
    /// The current culture is tried first, then commas are swapped for dots under the invariant
    /// culture. Under an English culture, "12,5" fails the first parse because NumberStyles.Float
    /// does not allow thousands separators, and then parses as 12.5.
    /// </summary>
    private static bool TryParseDoubleFlexibleV2(string text, out double value)
    {
        value = 0.0;
        string normalized = (text ?? string.Empty).Trim();
        if (double.TryParse(normalized, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
        {
            return true;
        }

        normalized = normalized.Replace(',', '.');
        return double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Clears the synthetic-name map, the captured stations and the status text. Entries already
    /// added to the source lists and listBox1 stay in place.
    /// </summary>
    private void ResetRuleExecutionStateV2()
    {
        _syntheticSourceIndicesV2.Clear();
        _stationValuesV2.Clear();
        SetRuleActionStatusV2(string.Empty);
    }
}
