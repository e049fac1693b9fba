/*
 * Holds counts of the culvert parts created in one build, along with warnings and an optional
 * excavation diagnostic log path, and turns them into a single Turkish status sentence for the
 * user. Callers fill in the properties and the Warnings list, and ToUserText reads them all only
 * when it is called.
 */
using System.Collections.Generic;


namespace _valmeTia.MenfezModulu.Services
{
    public sealed class CulvertBuildSummary
    {
        public int BarrelAnos { get; set; }
        public int BarrelSolids { get; set; }
        public int LeanConcreteAnos { get; set; }
        public int LeanConcreteSolids { get; set; }
        public int HeelSolids { get; set; }
        public int WingSolids { get; set; }
        public int ApronSolids { get; set; }
        public int ExcavationFeatureLines { get; set; }
        public int ExcavationSurfaces { get; set; }
        public int HeelExcavationSurfaces { get; set; }
        public string ExcavationDiagnosticLogPath { get; set; }
        /// <summary>
        /// The list reference is get-only, but callers add entries to it; ToUserText joins them
        /// with " | " after the sentence's closing period.
        /// </summary>
        public List<string> Warnings { get; } = new List<string>();


        public string ToUserText()
        {
            string text =
                "Gövde: " + BarrelAnos + " ano / " + BarrelSolids + " solid parça" +
                ", Grobeton: " + LeanConcreteAnos + " ano / " + LeanConcreteSolids + " solid parça" +
                ", Topuk: " + HeelSolids + " solid" +
                ", Kanat: " + WingSolids + " solid" +
                ", Apron/taban: " + ApronSolids + " solid";

            // The grading segment appears only when at least one excavation count is positive, so
            // a build without excavation shows no zero-count grading text; for example 0/0/0 skips
            // it, while 0/2/0 prints all three numbers.
            if (ExcavationFeatureLines > 0 || ExcavationSurfaces > 0 || HeelExcavationSurfaces > 0)
                text += ", Kazı/Grading: " +
                        ExcavationFeatureLines + " FeatureLine / " +
                        ExcavationSurfaces + " ana surface / " +
                        HeelExcavationSurfaces + " topuk surface";

            text += ".";
            if (Warnings.Count > 0)
                text += " Uyarı: " + string.Join(" | ", Warnings.ToArray());
            // The log path is shown only alongside warnings and only when it is not blank, so a
            // build without warnings never mentions the log.
            if (Warnings.Count > 0 && !string.IsNullOrWhiteSpace(ExcavationDiagnosticLogPath))
                text += " Kazı/Grading logu: " + ExcavationDiagnosticLogPath;
            return text;
        }
    }
}
