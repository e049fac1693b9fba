/*
 * Reads a KTB horizontal-alignment file and an optional KSP/KSE cross-section file, and collects
 * the results in one object that decides which later steps are allowed. Analyze reads and
 * validates the KTB and sorts its validation issues into Errors or Warnings. If a KSP path is
 * given, it then reads the KSP and checks its station range against the KTB bounds through
 * KtbKspEngineeringTolerance. The gate properties build on each other: CanCreateSurface needs
 * CanExportXml, which needs CanCreateAlignment, HasKsp and a compatible range. SurfaceTopology is
 * only ever set to null here, so CanCreateSurface is false for a result that comes straight from
 * Analyze.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Acmgd = Autodesk.AutoCAD.ApplicationServices.Application;
using Acdb = Autodesk.AutoCAD.DatabaseServices;
using Aced = Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Windows;
using Autodesk.AutoCAD.Geometry;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace _valmeTia
{
    /// <summary>
    /// KTB/KSP MODÜLÜ ANALİZ SONUCU
    /// Tarayıcı çıktıları, doğrulama, topoloji ve uyarılar tek bir sonuç nesnesinde toplanır.
    /// </summary>
    internal sealed class KtbKspModuleAnalysis
    {
        /// <summary>
        /// The list references are readonly but the lists can still change; Analyze appends to them
        /// and ToSummary prints at most eight of each.
        /// </summary>
        public readonly List<string> Errors = new List<string>();
        public readonly List<string> Warnings = new List<string>();

        public KtbCivilModel Ktb;
        public KspCivilModel Ksp;
        public KtbValidationReport KtbValidation;
        public KspSurfaceTopologyResult SurfaceTopology;

        /// <summary>
        /// A KTB that was read but has no validation report does not qualify; the report must exist
        /// and be marked valid.
        /// </summary>
        public bool CanCreateAlignment
        {
            get { return Ktb != null && KtbValidation != null && KtbValidation.IsValid; }
        }

        public bool HasKsp
        {
            get { return Ksp != null && Ksp.Sections.Count > 0; }
        }

        /// <summary>
        /// This is recomputed by the tolerance helper on every access and not cached, so changing
        /// Ktb or Ksp changes later results.
        /// </summary>
        public double KspStartOverrun
        {
            get { return KtbKspEngineeringTolerance.StartOverrun(Ktb, Ksp); }
        }

        public double KspEndOverrun
        {
            get { return KtbKspEngineeringTolerance.EndOverrun(Ktb, Ksp); }
        }

        public bool KspRangeCompatible
        {
            get { return HasKsp && KtbKspEngineeringTolerance.IsKspRangeCompatible(Ktb, Ksp); }
        }

        /// <summary>
        /// The 1e-8 threshold treats floating-point noise as no overrun. For example, a start
        /// overrun of 0.0003 m counts as boundary tolerance, but 1e-9 m does not.
        /// </summary>
        public bool KspUsesBoundaryTolerance
        {
            get { return KspRangeCompatible && (KspStartOverrun > 0.00000001 || KspEndOverrun > 0.00000001); }
        }

        public bool CanExportXml
        {
            get { return CanCreateAlignment && HasKsp && KspRangeCompatible; }
        }

        public bool CanCreateSurface
        {
            get { return CanExportXml && SurfaceTopology != null && SurfaceTopology.IsValid; }
        }

        public string ToSummary()
        {
            // CurrentCulture controls the decimal separator, so under a Turkish locale 0.5 prints
            // as "0,500".
            CultureInfo tr = CultureInfo.CurrentCulture;
            StringBuilder sb = new StringBuilder();
            // The method returns before any other section, so KSP and topology details are never
            // reported when the KTB failed to load.
            if (Ktb == null) return "KTB okunamadı.";
            int l = Ktb.Elements.Count(x => x.Kind == KtbCivilElementKind.Line);
            int a = Ktb.Elements.Count(x => x.Kind == KtbCivilElementKind.Arc);
            int s = Ktb.Elements.Count(x => x.Kind == KtbCivilElementKind.Spiral);
            int o = Ktb.Elements.Count(x => x.IsOvoid);
            sb.AppendLine("KTB ANALİZİ");
            sb.AppendLine("Format: " + Ktb.SourceFormat);
            sb.AppendLine("KM: " + KtbKspCivilParser.FormatStation(Ktb.StartStation) + " - " + KtbKspCivilParser.FormatStation(Ktb.EndStation));
            sb.AppendLine("Line: " + l + " | Arc: " + a + " | Spiral: " + s + " | Ovoid: " + o);
            sb.AppendLine("Düşey PVI: " + Ktb.VerticalPvis.Count);
            if (Ktb.VerticalPvis.Count > 0)
                sb.AppendLine("Düşey KM: " + KtbKspCivilParser.FormatStation(Ktb.VerticalPvis.Min(x => x.Station)) + " - " + KtbKspCivilParser.FormatStation(Ktb.VerticalPvis.Max(x => x.Station)));
            if (Ktb.YatayPointCount > 0)
                sb.AppendLine("$YATAY some: " + Ktb.YatayPointCount + " | $GECIS ile tamamlanan değer: " + Ktb.GecisFallbackCount + " | Çelişki: " + Ktb.GecisConflictCount);
            if (KtbValidation != null)
            {
                sb.AppendLine("Geometri doğrulaması: " + (KtbValidation.IsValid ? "UYGUN" : "HATALI"));
                sb.AppendLine("Maks. KM süreksizliği: " + KtbValidation.MaxStationGap.ToString("0.000000", tr) + " m");
                sb.AppendLine("Maks. XY süreksizliği: " + KtbValidation.MaxPointGap.ToString("0.000000", tr) + " m");
                // Radians are converted to gon with 200/π. For example, 0.01 rad × 63.662 gives
                // "0.636620 gon".
                sb.AppendLine("Maks. teğet farkı: " + (KtbValidation.MaxTangentDifferenceRad * 200.0 / Math.PI).ToString("0.000000", tr) + " gon");
            }
            // At most eight parser warnings are printed, so long warning lists are cut short in
            // the summary.
            foreach (string w in Ktb.SourceWarnings.Take(8)) sb.AppendLine("UYARI: " + w);

            if (HasKsp)
            {
                sb.AppendLine();
                sb.AppendLine("KSP / KSE ANALİZİ");
                sb.AppendLine("Kesit: " + Ksp.Sections.Count + " | Nokta: " + Ksp.Sections.Sum(x => x.Points.Count) + " | Kod: " + Ksp.GetCodes().Count);
                sb.AppendLine("KM: " + KtbKspCivilParser.FormatStation(Ksp.MinStation) + " - " + KtbKspCivilParser.FormatStation(Ksp.MaxStation));
                // The checks run in order: out of range first, then within the end tolerance, and
                // otherwise an exact fit.
                if (!KspRangeCompatible)
                {
                    sb.AppendLine("KTB/KSP kilometre uyumu: HATALI");
                }
                else if (KspUsesBoundaryTolerance)
                {
                    sb.AppendLine("KTB/KSP kilometre uyumu: UYGUN (UÇ TOLERANSI)");
                    if (KspStartOverrun > 0.00000001)
                        sb.AppendLine("Başlangıç taşması: " + KspStartOverrun.ToString("0.000", tr) + " m → ilk teğet üzerinde ekstrapole edilir.");
                    if (KspEndOverrun > 0.00000001)
                        sb.AppendLine("Bitiş taşması: " + KspEndOverrun.ToString("0.000", tr) + " m → son teğet üzerinde ekstrapole edilir.");
                }
                else
                {
                    sb.AppendLine("KTB/KSP kilometre uyumu: UYGUN");
                }
            }

            if (SurfaceTopology != null)
            {
                sb.AppendLine();
                sb.AppendLine("YÜZEY TOPOLOJİ ANALİZİ");
                sb.AppendLine("Kullanılan kesit: " + SurfaceTopology.UsedSectionCount);
                sb.AppendLine("Temel üçgen: " + SurfaceTopology.PrimitiveTriangleCount);
                sb.AppendLine("Plan kesişimi: " + SurfaceTopology.RawIntersectionCount);
                sb.AppendLine("Sınırdaki kesişim vertexi: " + SurfaceTopology.BoundaryIntersectionVertexCount);
                sb.AppendLine("Dış halka: " + SurfaceTopology.OuterLoops.Count());
                sb.AppendLine("İç boşluk: " + SurfaceTopology.HoleLoops.Count());
                sb.AppendLine("Self-intersection: " + SurfaceTopology.SelfIntersectionCount);
                sb.AppendLine("Topoloji: " + (SurfaceTopology.IsValid ? "UYGUN" : "HATALI"));
                if (!string.IsNullOrWhiteSpace(SurfaceTopology.ErrorMessage)) sb.AppendLine("HATA: " + SurfaceTopology.ErrorMessage);
                foreach (string w in SurfaceTopology.Warnings.Take(8)) sb.AppendLine("UYARI: " + w);
            }

            foreach (string w in Warnings.Take(8)) sb.AppendLine("UYARI: " + w);
            foreach (string e in Errors.Take(8)) sb.AppendLine("HATA: " + e);
            // TrimEnd drops the newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }
    }

    /// <summary>
    /// KTB/KSP MODÜLÜ ANALİZ AKIŞI
    /// 1. KTB okunur ve geometri doğrulaması yapılır.
    /// 2. KSP/KSE okunur ve kilometre aralığı KTB sınırlarıyla karşılaştırılır.
    /// </summary>
    internal static class KtbKspAnalysisService
    {
        /// <summary>
        /// Every exception is caught and recorded, so the caller always gets a result, though it
        /// may be only partly filled. If ReadKtb throws, Ktb stays null and every Can* property is
        /// false. If ReadKsp throws, Ksp stays null while the KTB data and its issues are kept.
        /// </summary>
        public static KtbKspModuleAnalysis Analyze(string ktbPath, string kspPath, HashSet<string> includedCodes)
        {
            KtbKspModuleAnalysis result = new KtbKspModuleAnalysis();
            try
            {
                result.Ktb = KtbKspCivilParser.ReadKtb(ktbPath);
                result.KtbValidation = KtbKspCivilParser.Validate(result.Ktb);
                // Validation issues are split by IsError, so only errors block later steps;
                // warnings are only reported.
                if (result.KtbValidation != null)
                {
                    foreach (KtbValidationIssue issue in result.KtbValidation.Issues)
                    {
                        if (issue.IsError) result.Errors.Add(issue.Message);
                        else result.Warnings.Add(issue.Message);
                    }
                }

                // A blank or whitespace path skips the KSP entirely, so HasKsp and CanExportXml
                // stay false without any error being added.
                if (!string.IsNullOrWhiteSpace(kspPath))
                {
                    result.Ksp = KtbKspCivilParser.ReadKsp(kspPath);
                    if (!result.KspRangeCompatible)
                    {
                        // The 0.5 m in this message is a literal written here, not read from
                        // KtbKspEngineeringTolerance. Changing the tolerance means updating this
                        // text as well.
                        result.Errors.Add("KSP/KSE kilometre aralığı KTB yatay güzergâh sınırlarını mühendislik toleransından fazla aşıyor. KTB " +
                            KtbKspCivilParser.FormatStation(result.Ktb.StartStation) + " - " + KtbKspCivilParser.FormatStation(result.Ktb.EndStation) +
                            ", KSP " + KtbKspCivilParser.FormatStation(result.Ksp.MinStation) + " - " + KtbKspCivilParser.FormatStation(result.Ksp.MaxStation) +
                            ". İzin verilen uç farkı: " + 0.5.ToString("0.000", CultureInfo.CurrentCulture) + " m.");
                    }
                    else if (result.KspUsesBoundaryTolerance)
                    {
                        // The message lists only the ends that overrun by more than 1e-8 m. Trim
                        // removes the leading space from the first part.
                        string message = string.Empty;
                        if (result.KspStartOverrun > 0.00000001)
                            message += " başlangıç=" + result.KspStartOverrun.ToString("0.000", CultureInfo.CurrentCulture) + " m";
                        if (result.KspEndOverrun > 0.00000001)
                            message += " bitiş=" + result.KspEndOverrun.ToString("0.000", CultureInfo.CurrentCulture) + " m";
                        // The Count guard is needed because Max on an empty list would throw and
                        // the exception would be recorded as an error. For example, a last PVI at
                        // 1250.30 and a KSP maximum of 1250.62 differ by 0.32 m, so the profile
                        // note is added.
                        bool endsWithProfile = result.Ktb.VerticalPvis.Count > 0 && Math.Abs(result.Ktb.VerticalPvis.Max(x => x.Station) - result.Ksp.MaxStation) <= 0.5;
                        result.Warnings.Add("KSP/KSE uç kilometresi yatay KTB hesabını küçük miktarda aşıyor (" + message.Trim() + "). Bu fark " +
                            0.5.ToString("0.000", CultureInfo.CurrentCulture) + " m tolerans içindedir; geometri uç teğet üzerinde devam ettirilir." +
                            (endsWithProfile ? " KSP son kilometresi $DUSEY son kilometresiyle de uyumludur." : string.Empty));
                    }
                    // Bu aşamada yüzey/TIN topolojisi üretilmez.
                    result.SurfaceTopology = null;
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is kept; ToSummary then prints it among the first
                // eight errors.
                result.Errors.Add(ex.Message);
            }
            return result;
        }
    }
}
