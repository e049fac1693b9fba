/*
 * Declares three enums. Two begin with Unknown, so an unset value of either reads as Unknown.
 */
namespace _valmeTia.RasatModulu.Services
{
    public enum LeicaMeasurementPattern
    {
        Unknown,
        ABAB,
        ABBA
    }

    public enum RasatCogoLabelKind
    {
        Fixed,
        Adjusted
    }

    /// <summary>
    /// Eight formats numbered 0 to 7.
    /// </summary>
    public enum RasatObservationFileFormat
    {
        Unknown,
        LeicaYde,
        LeicaYmk,
        TrimbleHtml,
        LeicaExcel,
        DelimitedText,
        TrimbleJxl,
        TrimbleJob
    }
}
