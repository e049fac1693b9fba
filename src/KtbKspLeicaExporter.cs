using System.Linq;

namespace _valmeTia
{
    /// <summary>
    /// The KTB + KSP/KSE → Leica LandXML job of LeicaLandXmlExportForm: reads both files with KtbKspCivilParser,
    /// gives the section preview, and writes the file through KtbKspLeicaLandXmlExporter.
    /// </summary>
    internal static class KtbKspLeicaExporter
    {
        public static string MakeSafeFileName(string value) => KtbKspLeicaLandXmlExporter.MakeSafeFileName(value);

        public static KtbKspPreviewData LoadPreview(KtbKspLeicaExportRequest request)
        {
            KtbCivilModel ktb = KtbKspCivilParser.ReadKtb(request.KtbPath);
            KspCivilModel ksp = KtbKspCivilParser.ReadKsp(request.KspPath);
            var preview = new KtbKspPreviewData
            {
                AlignmentStartStation = ktb.StartStation,
                AlignmentEndStation = ktb.EndStation,
                HorizontalCurveCount = ktb.Elements.Count(x => x.Kind != KtbCivilElementKind.Line),
                ProfilePviCount = ktb.VerticalPvis.Count
            };
            foreach (KspCivilSection section in ksp.Sections.OrderBy(x => x.Station))
                preview.Sections.Add(new KtbKspPreviewSection(section.Station, section.Points.Select(p => new KtbKspPreviewPoint(p.Offset, p.Elevation, p.Code)).ToList()));
            return preview;
        }

        public static KtbKspLeicaExportResult Export(KtbKspLeicaExportRequest request)
        {
            KtbCivilModel ktb = KtbKspCivilParser.ReadKtb(request.KtbPath);
            KspCivilModel ksp = KtbKspCivilParser.ReadKsp(request.KspPath);
            KtbKspModuleXmlExportResult written = KtbKspLeicaLandXmlExporter.Export(ktb, ksp, new KtbKspModuleXmlExportRequest
            {
                OutputPath = request.OutputPath,
                AlignmentName = request.AlignmentName,
                SurfaceName = request.SurfaceName,
                WritePointCodes = request.WritePointCodes,
                WriteRoadRunnerInterpolation = request.WriteRoadRunnerInterpolation
            });
            return new KtbKspLeicaExportResult
            {
                SectionCount = written.SectionCount,
                PointCount = written.PointCount,
                HorizontalCurveCount = ktb.Elements.Count(x => x.Kind != KtbCivilElementKind.Line),
                ProfilePviCount = written.ProfilePviCount,
                StartStation = written.StartStation,
                EndStation = written.EndStation,
                AlignmentEndStation = ktb.EndStation,
                OutputPath = written.OutputPath
            };
        }
    }
}
