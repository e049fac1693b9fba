/*
 * Merges flat import rows into an in-memory RasatDatabase. Each row is resolved to a set, then a
 * point (the SN/DN/BN observation) inside that set, then a period of that set, and finally the one
 * measurement keyed by those three ids is added or updated. ImportRows fills null database lists
 * and runs each row in its own try/catch, so a failing row only adds an error and a skip. The
 * helpers compare text trimmed and case-insensitively, create missing records only when the
 * matching option allows it, and write every count and message into the shared RasatImportResult.
 */
using _valmeTia.RasatModulu.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace _valmeTia.RasatModulu.Services
{
    public class RasatImportService
    {
        public RasatImportResult ImportRows(
            RasatDatabase database,
            List<RasatImportRow> rows)
        {
            // Delegates with the default option set, so both overloads behave the same apart from
            // the options.
            return ImportRows(database, rows, RasatImportOptions.CreateDefault());
        }

        public RasatImportResult ImportRows(
            RasatDatabase database,
            List<RasatImportRow> rows,
            RasatImportOptions options)
        {
            // The result object is returned on every path, including a null database, so callers
            // check Errors and Warnings instead of catching exceptions.
            RasatImportResult result = new RasatImportResult();

            if (database == null)
            {
                result.Errors.Add("RasatDatabase null geldi.");
                return result;
            }

            // This runs before the empty-rows check, so even an import with no rows replaces null
            // lists in the passed database. Later FirstOrDefault, Add and Max calls rely on these
            // lists being non-null.
            EnsureDatabaseLists(database);

            if (rows == null || rows.Count == 0)
            {
                result.Warnings.Add("Import edilecek satır bulunamadı.");
                return result;
            }

            // A null options argument falls back to the defaults rather than failing.
            if (options == null)
                options = RasatImportOptions.CreateDefault();

            for (int i = 0; i < rows.Count; i++)
            {
                RasatImportRow row = rows[i];

                try
                {
                    // Row numbers in messages are 1-based (i + 1), matching the position in the
                    // caller's list.
                    ImportSingleRow(database, row, options, result, i + 1);
                }
                catch (Exception ex)
                {
                    // Anything the row already changed before throwing, such as a newly created
                    // set or point, stays in the database. The row is still counted as skipped.
                    result.Errors.Add("Satır " + (i + 1).ToString() + " işlenemedi: " + ex.Message);
                    result.SkippedRowCount++;
                }
            }

            return result;
        }

        private void ImportSingleRow(
            RasatDatabase database,
            RasatImportRow row,
            RasatImportOptions options,
            RasatImportResult result,
            int rowNumber)
        {
            if (row == null)
            {
                result.Warnings.Add("Satır " + rowNumber.ToString() + ": boş satır atlandı.");
                result.SkippedRowCount++;
                return;
            }

			// SN is optional and only narrows the point match. DN and BN are required because
			// points are always matched on them.
			string sn = NormalizeText(row.SN);
			string dn = NormalizeText(row.DN);
			string bn = NormalizeText(row.BN);

            if (string.IsNullOrWhiteSpace(dn))
            {
                result.Errors.Add("Satır " + rowNumber.ToString() + ": DN boş olamaz.");
                result.SkippedRowCount++;
                return;
            }

            if (string.IsNullOrWhiteSpace(bn))
            {
                result.Errors.Add("Satır " + rowNumber.ToString() + ": BN boş olamaz.");
                result.SkippedRowCount++;
                return;
            }

            // DateTime.MinValue is the unset default, so it is rejected as an invalid date.
            if (row.Date == DateTime.MinValue)
            {
                result.Errors.Add("Satır " + rowNumber.ToString() + ": Tarih geçersiz.");
                result.SkippedRowCount++;
                return;
            }

            // A row needs at least one of YA or YM. Otherwise it would create or touch a
            // measurement with no value.
            if (!row.YA.HasValue && !row.YM.HasValue)
            {
                result.Warnings.Add("Satır " + rowNumber.ToString() + ": YA ve YM boş olduğu için atlandı.");
                result.SkippedRowCount++;
                return;
            }

            // Order matters: the point and period lookups are both scoped by set.Id. A null from
            // any helper means that helper already logged its own error, so only the skip counter
            // is raised here.
            RasatSet set = FindOrCreateSet(database, row, options, result, rowNumber);
            if (set == null)
            {
                result.SkippedRowCount++;
                return;
            }

            RasatPointDefinition point = FindOrCreatePoint(database, set, sn, dn, bn, options, result, rowNumber);
            if (point == null)
            {
                result.SkippedRowCount++;
                return;
            }

            RasatPeriod period = FindOrCreatePeriod(database, set.Id, row.Date, options, result, rowNumber);
            if (period == null)
            {
                result.SkippedRowCount++;
                return;
            }

            // A measurement is identified by the (SetId, PointId, PeriodId) triple. If more than
            // one matches, the first in list order is used.
            RasatMeasurement existingMeasurement = database.Measurements.FirstOrDefault(x =>
                x.SetId == set.Id &&
                x.PointId == point.Id &&
                x.PeriodId == period.Id);
				
			if (existingMeasurement == null)
            {
                // A new measurement copies YA and YM as given, nulls included. An empty source
                // becomes "Import".
                RasatMeasurement measurement = new RasatMeasurement();
                measurement.SetId = set.Id;
                measurement.PointId = point.Id;
                measurement.PeriodId = period.Id;
                measurement.YA = row.YA;
                measurement.YM = row.YM;
                measurement.DistanceScaleState = row.DistanceScaleState;
                measurement.Source = NormalizeText(row.Source);

                if (string.IsNullOrWhiteSpace(measurement.Source))
                    measurement.Source = "Import";

                database.Measurements.Add(measurement);
                result.AddedMeasurementCount++;

                // The note is applied after the measurement is stored, so the override gets the
                // measurement's final ids and value kinds.
                ApplyImportNoteIfNeeded(database, measurement, row.Note);
                return;
            }

            // An existing measurement is left untouched unless UpdateExistingMeasurement is set,
            // and the row then counts as skipped.
            if (!options.UpdateExistingMeasurement)
            {
                result.Warnings.Add("Satır " + rowNumber.ToString() + ": Aynı Set/Observation/Tarih ölçüsü mevcut olduğu için atlandı.");
                result.SkippedRowCount++;
                return;
            }

            // The update is partial: only values present in the row overwrite. A row carrying only
            // YA keeps the old YM and its DistanceScaleState, because the scale state is tied to
            // YM.
            if (row.YA.HasValue)
                existingMeasurement.YA = row.YA;

            if (row.YM.HasValue)
            {
                existingMeasurement.YM = row.YM;
                existingMeasurement.DistanceScaleState = row.DistanceScaleState;
            }

            // A blank source in the row keeps the measurement's previous source.
            string source = NormalizeText(row.Source);
            if (!string.IsNullOrWhiteSpace(source))
                existingMeasurement.Source = source;

            ApplyImportNoteIfNeeded(database, existingMeasurement, row.Note);

            result.UpdatedMeasurementCount++;
        }

        /// <summary>
        /// When SetId is given it alone decides the match and the names are ignored. Otherwise site
        /// name and set name must both match after trimming, case-insensitively, and a blank site
        /// name matches only sets whose site name is blank or null.
        /// </summary>
        private RasatSet FindOrCreateSet(
            RasatDatabase database,
            RasatImportRow row,
            RasatImportOptions options,
            RasatImportResult result,
            int rowNumber)
        {
            RasatSet foundSet = null;

            if (row.SetId.HasValue)
            {
                foundSet = database.Sets.FirstOrDefault(x => x.Id == row.SetId.Value);
            }
            else
            {
                string siteName = NormalizeText(row.SiteName);
                string setName = NormalizeText(row.SetName);

                if (string.IsNullOrWhiteSpace(setName))
                {
                    result.Errors.Add("Satır " + rowNumber.ToString() + ": SetId verilmemişse SetName boş olamaz.");
                    return null;
                }

                foundSet = database.Sets.FirstOrDefault(x =>
                    EqualsText(x.SiteName, siteName) &&
                    EqualsText(x.Name, setName));
            }

            if (foundSet != null)
                return foundSet;

            if (!options.CreateMissingSet)
            {
                result.Errors.Add("Satır " + rowNumber.ToString() + ": Rasat seti bulunamadı ve otomatik oluşturma kapalı.");
                return null;
            }

            // A created set keeps the row's SetId when one was given, so the caller's id is
            // honoured. Otherwise it gets max existing id + 1.
            foundSet = new RasatSet();

            if (row.SetId.HasValue)
                foundSet.Id = row.SetId.Value;
            else
                foundSet.Id = GetNextSetId(database);

            foundSet.SiteName = NormalizeText(row.SiteName);
            foundSet.Name = NormalizeText(row.SetName);

            // This fallback applies only when SetId was given without a name. For example, Id 7
            // gives "Import Rasat-7".
            if (string.IsNullOrWhiteSpace(foundSet.Name))
                foundSet.Name = "Import Rasat-" + foundSet.Id;

            foundSet.Description = "Import ile oluşturuldu.";
            foundSet.CreatedAt = DateTime.Now;
            foundSet.IsActive = true;

            if (foundSet.Points == null)
                foundSet.Points = new List<RasatPointDefinition>();

            database.Sets.Add(foundSet);
            result.AddedSetCount++;

            return foundSet;
        }

        /// <summary>
        /// Points are searched only inside the given set. With an SN all three keys must match.
        /// Without an SN, a single DN-BN match is accepted, several matches are an error, and no
        /// match falls through to creation.
        /// </summary>
        private RasatPointDefinition FindOrCreatePoint(
            RasatDatabase database,
            RasatSet set,
            string sn,
            string dn,
            string bn,
            RasatImportOptions options,
            RasatImportResult result,
            int rowNumber)
        {
            if (set.Points == null)
                set.Points = new List<RasatPointDefinition>();

            sn = NormalizeText(sn);

            RasatPointDefinition foundPoint = null;

            if (!string.IsNullOrWhiteSpace(sn))
            {
                foundPoint = set.Points.FirstOrDefault(x =>
                    EqualsText(x.SN, sn) &&
                    EqualsText(x.DN, dn) &&
                    EqualsText(x.BN, bn));
            }
            else
            {
                List<RasatPointDefinition> sameDnBn = set.Points
                    .Where(x =>
                        EqualsText(x.DN, dn) &&
                        EqualsText(x.BN, bn))
                    .ToList();

                if (sameDnBn.Count == 1)
                {
                    foundPoint = sameDnBn[0];
                }
                else if (sameDnBn.Count > 1)
                {
                    result.Errors.Add("Satır " + rowNumber.ToString() +
                        ": SN bilgisi yok ve aynı DN-BN için birden fazla gözlem mevcut. SN belirtilmeden güvenli eşleştirme yapılamaz. DN=" +
                        dn + ", BN=" + bn);
                    return null;
                }
            }

            if (foundPoint != null)
                return foundPoint;

            if (!options.CreateMissingPoint)
            {
                result.Errors.Add("Satır " + rowNumber.ToString() +
                    ": SN-DN-BN gözlemi bulunamadı ve otomatik oluşturma kapalı. SN=" +
                    sn + ", DN=" + dn + ", BN=" + bn);
                return null;
            }

            foundPoint = new RasatPointDefinition();
            // The point Id is unique across the whole database, while OrderNo counts within the
            // set. For example, if set A holds Ids 1 to 3 with OrderNo 1 to 3 and set B holds Id
            // 4, a new point in A gets Id 5 and OrderNo 4.
            foundPoint.Id = GetNextPointId(database);
            foundPoint.SetId = set.Id;
            foundPoint.OrderNo = GetNextOrderNo(set);
            foundPoint.SN = sn;
            foundPoint.DN = dn;
            foundPoint.BN = bn;
            foundPoint.IsActive = true;

            set.Points.Add(foundPoint);
            result.AddedPointCount++;

            return foundPoint;
        }

        private RasatPeriod FindOrCreatePeriod(
            RasatDatabase database,
            int setId,
            DateTime date,
            RasatImportOptions options,
            RasatImportResult result,
            int rowNumber)
        {
            // With CompareDateOnly, readings at 10:30 and 15:00 on the same day share one period,
            // and a new period stores the midnight date.
            DateTime normalizedDate = options.CompareDateOnly ? date.Date : date;

            RasatPeriod foundPeriod = database.Periods.FirstOrDefault(x =>
                x.SetId == setId &&
                IsSameDate(x.Date, normalizedDate, options.CompareDateOnly));

            if (foundPeriod != null)
                return foundPeriod;

            if (!options.CreateMissingPeriod)
            {
                result.Errors.Add("Satır " + rowNumber.ToString() + ": Tarih/periyot bulunamadı ve otomatik oluşturma kapalı.");
                return null;
            }

            foundPeriod = new RasatPeriod();
            foundPeriod.Id = GetNextPeriodId(database);
            foundPeriod.SetId = setId;
            foundPeriod.Date = normalizedDate;
            foundPeriod.Note = "Import ile oluşturuldu.";

            database.Periods.Add(foundPeriod);
            result.AddedPeriodCount++;

            return foundPeriod;
        }

        /// <summary>
        /// The note goes to a separate override for each value kind the measurement holds after the
        /// add or update. On an update, a YM kept from before still gets the note.
        /// </summary>
        private void ApplyImportNoteIfNeeded(
            RasatDatabase database,
            RasatMeasurement measurement,
            string note)
        {
            if (database == null || measurement == null)
                return;

            note = NormalizeText(note);

            if (string.IsNullOrWhiteSpace(note))
                return;

            if (measurement.YA.HasValue)
            {
                AddOrUpdateNoteOverride(database,
                    measurement.SetId,
                    measurement.PointId,
                    measurement.PeriodId,
                    RasatValueKind.YA,
                    note);
            }

            if (measurement.YM.HasValue)
            {
                AddOrUpdateNoteOverride(database,
                    measurement.SetId,
                    measurement.PointId,
                    measurement.PeriodId,
                    RasatValueKind.YM,
                    note);
            }
        }

        /// <summary>
        /// Overrides are keyed by set, point, period and value kind. A newly made override has
        /// Ignore and ManualEdit off and no manual value, so it carries only the note.
        /// </summary>
        private void AddOrUpdateNoteOverride(
            RasatDatabase database,
            int setId,
            int pointId,
            int periodId,
            RasatValueKind valueKind,
            string note)
        {
            RasatOverride existing = database.Overrides.FirstOrDefault(x =>
                x.SetId == setId &&
                x.PointId == pointId &&
                x.PeriodId == periodId &&
                x.ValueKind == valueKind);

            if (existing == null)
            {
                existing = new RasatOverride();
                existing.SetId = setId;
                existing.PointId = pointId;
                existing.PeriodId = periodId;
                existing.ValueKind = valueKind;
                existing.Ignore = false;
                existing.ManualEdit = false;
                existing.ManualValue = null;
                existing.Note = "";
                existing.UpdatedAt = DateTime.Now;

                database.Overrides.Add(existing);
            }

            if (string.IsNullOrWhiteSpace(existing.Note))
            {
                existing.Note = note;
            }
            else if (!existing.Note.Contains(note))
            {
                existing.Note = existing.Note + " | " + note;
            }

            existing.UpdatedAt = DateTime.Now;
        }

        private void EnsureDatabaseLists(RasatDatabase database)
        {
            if (database.Sets == null)
                database.Sets = new List<RasatSet>();

            if (database.Periods == null)
                database.Periods = new List<RasatPeriod>();

            if (database.Measurements == null)
                database.Measurements = new List<RasatMeasurement>();

            if (database.Overrides == null)
                database.Overrides = new List<RasatOverride>();

            // Summaries is filled too, although the import itself never reads it.
            if (database.Summaries == null)
                database.Summaries = new List<RasatSummary>();
        }

        /// <summary>
        /// Ids are max + 1, so gaps are not reused: ids 2 and 9 give 10. An empty list gives 1.
        /// </summary>
        private int GetNextSetId(RasatDatabase database)
        {
            if (database.Sets == null || database.Sets.Count == 0)
                return 1;

            return database.Sets.Max(x => x.Id) + 1;
        }

        /// <summary>
        /// Scans every set's points, skipping null point lists, so the new Id is larger than any
        /// point Id anywhere. With no points it returns 1.
        /// </summary>
        private int GetNextPointId(RasatDatabase database)
        {
            int max = 0;

            if (database.Sets != null)
            {
                foreach (RasatSet set in database.Sets)
                {
                    if (set.Points == null)
                        continue;

                    foreach (RasatPointDefinition point in set.Points)
                    {
                        if (point.Id > max)
                            max = point.Id;
                    }
                }
            }

            return max + 1;
        }

        /// <summary>
        /// Same max + 1 rule, but counted only within the one set.
        /// </summary>
        private int GetNextOrderNo(RasatSet set)
        {
            if (set == null || set.Points == null || set.Points.Count == 0)
                return 1;

            return set.Points.Max(x => x.OrderNo) + 1;
        }

        private int GetNextPeriodId(RasatDatabase database)
        {
            if (database.Periods == null || database.Periods.Count == 0)
                return 1;

            // Period ids are global, even though periods are looked up per set.
            return database.Periods.Max(x => x.Id) + 1;
        }

        private bool IsSameDate(DateTime a, DateTime b, bool compareDateOnly)
        {
            if (compareDateOnly)
                return a.Date == b.Date;

            return a == b;
        }

        /// <summary>
        /// Turning null into "" lets callers use IsNullOrWhiteSpace and comparisons without null
        /// checks.
        /// </summary>
        private string NormalizeText(string value)
        {
            if (value == null)
                return "";

            return value.Trim();
        }

        /// <summary>
        /// Because both sides are normalized first, null, "" and whitespace compare equal, and the
        /// comparison is ordinal ignoring case.
        /// </summary>
        private bool EqualsText(string a, string b)
        {
            return string.Equals(
                NormalizeText(a),
                NormalizeText(b),
                StringComparison.OrdinalIgnoreCase);
        }
    }
}
