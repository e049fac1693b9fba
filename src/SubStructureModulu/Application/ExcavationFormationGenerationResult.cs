/*
 * Holds the counts and warnings gathered while excavation formations are generated, and turns the
 * counts into a one-line summary.
 */
using System.Collections.Generic;

namespace _valmeTia.SubStructureModulu.Application
{
    public sealed class ExcavationFormationGenerationResult
    {
        public int PipeBottomCount { get; set; }
        public int PipeWorkingCount { get; set; }
        public int ManholeBottomCount { get; set; }
        public int ManholeWorkingCount { get; set; }
        public int CorridorCount { get; set; }
        public int CorridorSourceCount { get; set; }
        public int SkippedCount { get; set; }
        /// <summary>
        /// Warnings is get-only and initialized, so it is never null.
        /// </summary>
        public List<string> Warnings { get; } = new List<string>();

        /// <summary>
        /// Any corridor switches the text to corridor form, which leaves out the working counts.
        /// For example, corridors 2, sources 5, pipe bottoms 3, manhole bottoms 2 and skipped 1
        /// give "Hat koridoru: 2 | Kaynak: 5 (Boru 3 / Baca 2) | Atlanan: 1". Warnings never appear
        /// in the text.
        /// </summary>
        public string ToUserText()
        {
            if (CorridorCount > 0)
            {
                return "Hat koridoru: " + CorridorCount.ToString()
                    + " | Kaynak: " + CorridorSourceCount.ToString()
                    + " (Boru " + PipeBottomCount.ToString()
                    + " / Baca " + ManholeBottomCount.ToString()
                    + ") | Atlanan: " + SkippedCount.ToString();
            }

            return "Boru: " + PipeBottomCount.ToString() + " taban / " + PipeWorkingCount.ToString()
                + " çalışma | Baca: " + ManholeBottomCount.ToString() + " taban / " + ManholeWorkingCount.ToString()
                + " çalışma | Atlanan: " + SkippedCount.ToString();
        }
    }
}
