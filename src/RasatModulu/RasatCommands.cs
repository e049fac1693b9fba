using Autodesk.AutoCAD.Runtime;
using _valmeTia.RasatModulu.Storage;
using _valmeTia.RasatModulu.TrigNivelman;
using _valmeTia.RasatModulu.UI;

namespace _valmeTia.RasatModulu
{
    /// <summary>
    /// The starts of the survey-observation and calculation tools: the ribbon's "1E1_RASAT " and
    /// "1E1_HESAP_ARACLARI " buttons and the telemetry ids 1E1_TRIGNIV and 1E1_NIVELMAN_GSI. Each
    /// opens its form behind the module's licence (5 Rasat, 8 calculations); the Rasat forms get
    /// the drawing's Rasat database.
    /// </summary>
    public static class RasatCommands
    {
        [CommandMethod("1E1_RASAT", CommandFlags.Session)]
        public static void OpenRasat()
        {
            Class6.OpenIfLicensed(5, () =>
            {
                IRasatRepository repository = new HybridRasatRepository(RasatStorageSettingsProvider.Current);
                return new RasatYonetimForm(repository.Load(), repository);
            });
        }

        [CommandMethod("1E1_TRIGNIV", CommandFlags.Session)]
        public static void OpenTrigLevelling()
        {
            Class6.OpenIfLicensed(5, () =>
            {
                IRasatRepository repository = new HybridRasatRepository(RasatStorageSettingsProvider.Current);
                return new TrigonometrikNivelmanForm(repository.Load(), 0, repository);
            });
        }

        [CommandMethod("1E1_NIVELMAN_GSI", CommandFlags.Session)]
        public static void OpenLevelling()
        {
            Class6.OpenIfLicensed(5, () => new NivelmanGsiForm());
        }

        [CommandMethod("1E1_HESAP_ARACLARI", CommandFlags.Session)]
        public static void OpenCalculationTools()
        {
            Class6.OpenIfLicensed(8, () => new Hesaplar());
        }
    }
}
