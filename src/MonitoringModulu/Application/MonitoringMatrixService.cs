/*
 * Wraps `MonitoringMatrixRepository` and validates paging and filter inputs before each load.
 * `GetMatrix` loads a page of targets, then a page of sessions, then the cells for those two
 * lists. It returns the offsets and has-more flags, so a caller can request the next page by
 * raising an offset.
 */
using System;
using System.Collections.Generic;
using _valmeTia.MonitoringModulu.Domain;
using _valmeTia.MonitoringModulu.Storage;

namespace _valmeTia.MonitoringModulu.Application
{
    internal sealed class MonitoringMatrixService
    {
        private readonly MonitoringMatrixRepository repository;

        /// <summary>
        /// The database is passed to the repository without a null check here.
        /// </summary>
        internal MonitoringMatrixService(MonitoringDatabase database)
        {
            repository = new MonitoringMatrixRepository(database);
        }

        internal MatrixPage GetMatrix(MatrixQuery query)
        {
            Validate(query);
            // Target and session paging are independent, each with its own offset, limit and
            // has-more flag.
            var targets = repository.LoadTargets(query, out var hasMoreTargets);
            var sessions = repository.LoadSessions(query, out var hasMoreSessions);
            // Cell loading takes both loaded lists, so it has to follow the two page loads.
            var cells = repository.LoadCells(targets, sessions);
            return new MatrixPage(
                targets,
                sessions,
                cells,
                query.TargetOffset,
                query.SessionOffset,
                hasMoreTargets,
                hasMoreSessions);
        }

        internal ObservationDetailPage GetObservationDetails(
            string aggregateId,
            int offset,
            int limit)
        {
            if (string.IsNullOrWhiteSpace(aggregateId))
            {
                throw new ArgumentException("Oturum ortalaması seçin.");
            }
            if (offset < 0) throw new ArgumentOutOfRangeException(nameof(offset));
            // The detail page size must lie between 1 and 500 inclusive.
            if (limit < 1 || limit > 500)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(limit),
                    "Ham detay sayfası 1–500 olmalı.");
            }
            return repository.LoadObservationDetails(aggregateId, offset, limit);
        }

        internal IReadOnlyList<string> GetMatchingSeriesIds(MatrixQuery query)
        {
            Validate(query);
            return repository.LoadMatchingSeriesIds(query);
        }

        /// <summary>
        /// Rules: a station is required, both offsets must be at least 0, target limit 1–200,
        /// session limit 1–60, and search text at most 200 characters, with null text counted as
        /// empty.
        /// </summary>
        private static void Validate(MatrixQuery query)
        {
            if (query == null) throw new ArgumentNullException(nameof(query));
            if (string.IsNullOrWhiteSpace(query.StationId))
            {
                throw new ArgumentException("İstasyon seçin.");
            }
            if (query.TargetOffset < 0) throw new ArgumentOutOfRangeException(nameof(query.TargetOffset));
            if (query.SessionOffset < 0) throw new ArgumentOutOfRangeException(nameof(query.SessionOffset));
            if (query.TargetLimit < 1 || query.TargetLimit > 200)
            {
                throw new ArgumentOutOfRangeException(nameof(query.TargetLimit), "Hedef sayfası 1–200 olmalı.");
            }
            if (query.SessionLimit < 1 || query.SessionLimit > 60)
            {
                throw new ArgumentOutOfRangeException(nameof(query.SessionLimit), "Oturum sayfası 1–60 olmalı.");
            }
            if ((query.SearchText ?? string.Empty).Length > 200)
            {
                throw new ArgumentException("Arama metni 200 karakteri geçemez.");
            }
        }
    }
}
