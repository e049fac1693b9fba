/*
 * Defines a storage contract: whole-database Load and Save, list queries keyed by int ids, and
 * overrides addressed by set, point, period and value kind.
 */
using System.Collections.Generic;
using _valmeTia.RasatModulu.Models;

namespace _valmeTia.RasatModulu.Storage
{
    public interface IRasatRepository
    {
        RasatDatabase Load();
        void Save(RasatDatabase database);
        List<RasatSet> GetSets();
        List<RasatPeriod> GetPeriods();
        List<RasatMeasurement> GetMeasurements(int setId, int pointId);
        List<RasatMeasurement> GetMeasurementsBySet(int setId);
        RasatOverride GetOverride(int setId, int pointId, int periodId, RasatValueKind valueKind);
        void AddOrUpdateOverride(RasatOverride rasatOverride);
        /// <summary>
        /// Removal takes only the four key parts, while AddOrUpdateOverride takes a whole
        /// RasatOverride.
        /// </summary>
        void RemoveOverride(int setId, int pointId, int periodId, RasatValueKind valueKind);
    }
}
