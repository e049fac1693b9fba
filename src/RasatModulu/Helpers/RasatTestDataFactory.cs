/*
 * Builds an in-memory RasatDatabase of sample sets, point definitions, dated periods, noisy
 * measurements and one override. The steps must run in this order: periods read the sets,
 * measurements read both the points and the periods, and the override looks up set 1's fourth
 * point and its eighth period by date. The random generator has a fixed seed, so the measurement
 * values repeat from run to run. The CreatedAt and UpdatedAt fields do not repeat, because they
 * take the current time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using _valmeTia.RasatModulu.Models;

namespace _valmeTia.RasatModulu.Helpers
{
    public static class RasatTestDataFactory
    {
        /// <summary>
        /// With these defaults there are 2 sets of 10 points and 20 periods per set, so 20 points
        /// and 40 periods in all.
        /// </summary>
        public static RasatDatabase CreateSampleDatabase()
        {
            return CreateSampleDatabase(
                setCount: 2,
                pointCountPerSet: 10,
                periodCount: 20);
        }

        public static RasatDatabase CreateSampleDatabase(
            int setCount,
            int pointCountPerSet,
            int periodCount)
        {
            RasatDatabase database = new RasatDatabase();

            CreateSetsAndPoints(
                database: database,
                setCount: setCount,
                pointCountPerSet: pointCountPerSet);

            CreatePeriodsForSets(
                database: database,
                periodCount: periodCount);

            CreateMeasurements(database);
            CreateSampleOverrides(database);

            return database;
        }

        private static void CreateSetsAndPoints(
            RasatDatabase database,
            int setCount,
            int pointCountPerSet)
        {
            // The point id counter runs across all sets, so ids are unique in the whole database:
            // set 1 gets 1–10 and set 2 gets 11–20.
            int pointId = 1;

            // If setCount is zero or negative, no sets are made. Every later step then adds
            // nothing, and the override step returns early.
            for (int setIndex = 1; setIndex <= setCount; setIndex++)
            {
                RasatSet set = new RasatSet
                {
                    Id = setIndex,
                    SiteName = "Test Şantiye",
                    Name = "Rasat-" + setIndex.ToString("00"),
                    Description = "Test rasat güzergahı",
                    CreatedAt = DateTime.Now,
                    IsActive = true
                };

                for (int orderNo = 1; orderNo <= pointCountPerSet; orderNo++)
                {
                    RasatPointDefinition point =
                        new RasatPointDefinition
                        {
                            Id = pointId,
                            SetId = set.Id,
                            OrderNo = orderNo,
                            DN = "P" + orderNo.ToString("00"),
                            BN = "P" + (orderNo + 1).ToString("00"),
                            IsActive = true
                        };

                    set.Points.Add(point);
                    pointId++;
                }

                database.Sets.Add(set);
            }
        }

        private static void CreatePeriodsForSets(
            RasatDatabase database,
            int periodCount)
        {
            // Periods are 3 days apart, and each set is shifted by Id−1 days. Set 1 gets Jan 1, 4,
            // 7…, and set 2 gets Jan 2, 5, 8…. Period ids run on across sets: 1–20 for set 1, then
            // 21–40.
            DateTime firstDate =
                new DateTime(2026, 1, 1);

            int periodId = 1;

            foreach (RasatSet set in database.Sets.OrderBy(x => x.Id))
            {
                for (int periodIndex = 0; periodIndex < periodCount; periodIndex++)
                {
                    RasatPeriod period =
                        new RasatPeriod
                        {
                            Id = periodId,
                            SetId = set.Id,
                            Date =
                                firstDate.AddDays(periodIndex * 3 + set.Id - 1),
                            Note =
                                set.Name + " test periyodu"
                        };

                    database.Periods.Add(period);

                    periodId++;
                }
            }
        }

        private static void CreateMeasurements(RasatDatabase database)
        {
            // The fixed seed only gives the same values if the loop order also stays the same.
            // Skipped periods draw no numbers, so changing the start indexes shifts the noise of
            // every later measurement.
            Random random = new Random(1453);

            foreach (RasatSet set in database.Sets)
            {
                // Sorting by date makes periodIndex chronological. Dates grow with the creation
                // index, so this order matches the creation order.
                List<RasatPeriod> periods =
                    database.Periods
                        .Where(x => x.SetId == set.Id)
                        .OrderBy(x => x.Date)
                        .ToList();

                foreach (RasatPointDefinition point in set.Points)
                {
                    int startPeriodIndex =
                        GetPointStartPeriodIndex(point);

                    for (
                        int periodIndex = 0;
                        periodIndex < periods.Count;
                        periodIndex++)
                    {
                        RasatPeriod period =
                            periods[periodIndex];

                        int scheduleIndex = periodIndex;
                        int observationNo = periodIndex + 1;

                        // Before its start index a point gets no measurement, and observationNo
                        // keeps counting from the first period of the set.
                        if (scheduleIndex < startPeriodIndex)
                            continue;

                        // The base values are exact. For set 1, point 4: YA = 100 + 10 + 1 = 111.0
                        // and YM = 50 + 7 = 57.0.
                        double ya =
                            100.0 +
                            (set.Id * 10.0) +
                            (point.OrderNo * 0.25);

                        double ym =
                            50.0 +
                            (point.OrderNo * 1.75);

                        // The noise lies in [−0.0005, 0.0005) for YA and in [−0.003, 0.003) for
                        // YM.
                        double yaNoise =
                            ((random.NextDouble() - 0.5) * 0.001);

                        double ymNoise =
                            ((random.NextDouble() - 0.5) * 0.006);

                        double yaFinal =
                            ya + yaNoise;

                        double ymFinal =
                            ym + ymNoise;

                        /*
                         * Rasat-01 DN4 için test şüphesi:
                         * 8. ölçümdeki YA kontrollü biçimde şüpheli hale gelsin.
                         */
                        if (set.Id == 1 &&
                            point.OrderNo == 4 &&
                            observationNo == 8)
                        {
                            // Observation 8 is period index 7, and point 4 starts at index 3, so
                            // this measurement exists. The 0.020 jump is 40 times the largest YA
                            // noise.
                            yaFinal += 0.020;
                        }

                        // This case needs at least 2 sets, 6 points and 12 periods. Point 6 starts
                        // at index 3, so index 11 is reached.
                        if (set.Id == 2 &&
                            point.OrderNo == 6 &&
                            observationNo == 12)
                        {
                            ymFinal += 0.030;
                        }

                        // Rounding to 4 places for YA and 3 for YM keeps the noise visible, since
                        // the YA noise is below 0.0005.
                        RasatMeasurement measurement =
                            new RasatMeasurement
                            {
                                SetId = set.Id,
                                PointId = point.Id,
                                PeriodId = period.Id,
                                YA = Math.Round(yaFinal, 4),
                                YM = Math.Round(ymFinal, 3),
                                Source = "Test"
                            };

                        database.Measurements.Add(measurement);
                    }
                }
            }
        }

        /// <summary>
        /// The mapping is: orders 1–3 start at index 0, 4–6 at 3, 7–8 at 6, and later ones at 9.
        /// With 20 periods, point 10 gets 11 measurements. If periodCount is at most the start
        /// index, the point gets none.
        /// </summary>
        private static int GetPointStartPeriodIndex(
            RasatPointDefinition point)
        {
            /*
             * Bu fonksiyon test verisine gerçekçi ölçüm başlangıcı kurar.
             */
            if (point.OrderNo <= 3)
                return 0;

            if (point.OrderNo <= 6)
                return 3;

            if (point.OrderNo <= 8)
                return 6;

            return 9;
        }

        private static void CreateSampleOverrides(RasatDatabase database)
        {
            RasatSet firstSet =
                database.Sets.FirstOrDefault(x => x.Id == 1);

            if (firstSet == null)
                return;

            RasatPointDefinition dn4 =
                firstSet.Points.FirstOrDefault(x => x.OrderNo == 4);

            if (dn4 == null)
                return;

            // Skip(7) picks the eighth period by date. This is the same period as observationNo 8,
            // whose YA was bumped above, so the override marks that suspicious value as ignored.
            // It is null when the set has fewer than 8 periods.
            RasatPeriod period7 =
                database.Periods
                    .Where(x => x.SetId == firstSet.Id)
                    .OrderBy(x => x.Date)
                    .Skip(7)
                    .FirstOrDefault();

            if (period7 == null)
                return;

            // Ignore is set, and no manual value is given.
            RasatOverride sampleOverride =
                new RasatOverride
                {
                    SetId = firstSet.Id,
                    PointId = dn4.Id,
                    PeriodId = period7.Id,
                    ValueKind = RasatValueKind.YA,
                    Ignore = true,
                    ManualEdit = false,
                    ManualValue = null,
                    Note =
                        "Test amaçlı ignore edilen şüpheli YA değeri",
                    UpdatedAt = DateTime.Now
                };

            database.Overrides.Add(sampleOverride);
        }
    }
}
