/*
 * Runs monitoring form requests against a backend on the thread pool and pushes their results,
 * errors and busy state into a view. Catalog, matrix and detail loads each take a version from
 * their own gate, and they apply a result only while that version is still current. Imports,
 * baseline work and catalog additions skip the version check. Every step also checks CanApply,
 * which is false after Dispose, once the lifetime gate no longer holds its constructor version, or
 * when the view refuses results.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using _valmeTia.MonitoringModulu.Domain;

namespace _valmeTia.MonitoringModulu.UI
{
    internal sealed class MonitoringFormController : IDisposable
    {
        private readonly IMonitoringFormBackend backend;
        private readonly IMonitoringFormView view;
        /// <summary>
        /// Begin is called on this gate only in the constructor, so its version serves as the
        /// liveness token that CanApply checks.
        /// </summary>
        private readonly MonitoringRequestGate lifetimeGate = new MonitoringRequestGate();
        private readonly MonitoringRequestGate catalogGate = new MonitoringRequestGate();
        private readonly MonitoringRequestGate matrixGate = new MonitoringRequestGate();
        private readonly MonitoringRequestGate detailGate = new MonitoringRequestGate();
        private readonly long lifetimeVersion;
        /// <summary>
        /// Holds 0 while the controller is live and 1 after Dispose. It is read with Volatile and
        /// set with Interlocked so that checks running in continuations see the change.
        /// </summary>
        private int disposed;

        internal MonitoringFormController(IMonitoringFormBackend backend, IMonitoringFormView view)
        {
            this.backend = backend ?? throw new ArgumentNullException(nameof(backend));
            this.view = view ?? throw new ArgumentNullException(nameof(view));
            this.lifetimeVersion = this.lifetimeGate.Begin();
        }

        internal Task LoadRegionsAsync()
        {
            long version = this.catalogGate.Begin();
            // LoadStationsAsync and the add methods share catalogGate with this method, so
            // starting any of them can stop a pending region list from being applied.
            return this.ExecuteVersionedAsync(MonitoringBusyArea.Catalog, this.catalogGate, version, () => this.backend.GetRegions(), value => this.view.ReplaceRegions(value));
        }

        internal Task LoadStationsAsync(string regionId)
        {
            long version = this.catalogGate.Begin();
            return this.ExecuteVersionedAsync(MonitoringBusyArea.Catalog, this.catalogGate, version, () => this.backend.GetStations(regionId), value => this.view.ReplaceStations(value));
        }

        internal Task AddRegionAsync(string name)
        {
            // Begins the catalog gate and discards the version, so an earlier region or station
            // load fails its IsCurrent check. The added item goes through the unversioned path,
            // where only CanApply can stop it.
            this.catalogGate.Begin();
            return this.ExecuteAsync(MonitoringBusyArea.Catalog, () => this.backend.AddRegion(name), value => this.view.AddRegion(value));
        }

        internal Task AddStationAsync(string regionId, string name)
        {
            this.catalogGate.Begin();
            return this.ExecuteAsync(MonitoringBusyArea.Catalog, () => this.backend.AddStation(regionId, name), value => this.view.AddStation(value));
        }

        internal Task LoadMatrixAsync(MatrixQuery query)
        {
            long version = this.matrixGate.Begin();
            return this.LoadMatrixCoreAsync(query, version);
        }

        /// <summary>
        /// The gate receives the delay (200 ms by default) and supplies the version that the core
        /// load checks against. After that the load runs exactly as it does in LoadMatrixAsync.
        /// </summary>
        internal Task DebounceMatrixAsync(MatrixQuery query, int delayMilliseconds = 200)
        {
            return this.matrixGate.DebounceAsync(version => this.LoadMatrixCoreAsync(query, version), delayMilliseconds);
        }

        internal Task LoadObservationDetailsAsync(string aggregateId, int offset, int limit)
        {
            long version = this.detailGate.Begin();
            return this.LoadDetailCoreAsync(aggregateId, offset, limit, version);
        }

        internal void InvalidateQueries()
        {
            // After Dispose the gates are already disposed, so Begin is not called on them.
            if (Volatile.Read(ref this.disposed) != 0)
            {
                return;
            }

            // The returned versions are dropped. These calls only move each gate on, so results
            // from loads already running are no longer applied.
            this.catalogGate.Begin();
            this.matrixGate.Begin();
            this.detailGate.Begin();
        }

        internal Task ImportSessionAsync(MeasurementSessionCommit command)
        {
            // Import and both baseline methods use no gate, so overlapping calls each apply their
            // own result in the order they complete.
            return this.ExecuteAsync(MonitoringBusyArea.Import, () => this.backend.ImportSession(command), value => this.view.ShowImportResult(value));
        }

        internal Task PreviewBaselineAsync(BaselineSelection selection)
        {
            return this.ExecuteAsync(MonitoringBusyArea.Baseline, () => this.backend.PreviewBaseline(selection), value => this.view.ShowBaselinePreview(value));
        }

        internal Task CommitBaselineAsync(BaselinePreview preview, string reason, string actor)
        {
            return this.ExecuteAsync(MonitoringBusyArea.Baseline, () => this.backend.CommitBaseline(preview, reason, actor), value => this.view.ShowBaselineResult(value));
        }

        private async Task LoadMatrixCoreAsync(MatrixQuery query, long requestVersion)
        {
            // Checked before any work, so a request that is already superseded, for example by a
            // debounced successor, never sets the busy flag.
            if (!this.CanApply || !this.matrixGate.IsCurrent(requestVersion))
            {
                return;
            }

            this.view.SetBusy(MonitoringBusyArea.Matrix, true);
            try
            {
                MatrixPage result = await Task.Run(() => this.backend.GetMatrix(query));
                // Rechecked after the await, because the form may have been disposed or a newer
                // query begun while the backend was running.
                if (this.CanApply && this.matrixGate.IsCurrent(requestVersion))
                {
                    this.view.ShowMatrix(result);
                }
            }
            catch (Exception exception)
            {
                if (this.CanApply && this.matrixGate.IsCurrent(requestVersion))
                {
                    this.view.ShowError(exception);
                }
            }
            finally
            {
                // Busy is cleared even for a superseded request. Only a dead controller or view
                // skips this step.
                if (this.CanApply)
                {
                    this.view.SetBusy(MonitoringBusyArea.Matrix, false);
                }
            }
        }

        /// <summary>
        /// Works like LoadMatrixCoreAsync but for observation details. Offset and limit are passed
        /// straight to the backend with no range check here.
        /// </summary>
        private async Task LoadDetailCoreAsync(string aggregateId, int offset, int limit, long requestVersion)
        {
            if (!this.CanApply || !this.detailGate.IsCurrent(requestVersion))
            {
                return;
            }

            this.view.SetBusy(MonitoringBusyArea.Detail, true);
            try
            {
                ObservationDetailPage result = await Task.Run(() => this.backend.GetObservationDetails(aggregateId, offset, limit));
                if (this.CanApply && this.detailGate.IsCurrent(requestVersion))
                {
                    this.view.ShowObservationDetails(result);
                }
            }
            catch (Exception exception)
            {
                if (this.CanApply && this.detailGate.IsCurrent(requestVersion))
                {
                    this.view.ShowError(exception);
                }
            }
            finally
            {
                if (this.CanApply)
                {
                    this.view.SetBusy(MonitoringBusyArea.Detail, false);
                }
            }
        }

        private async Task ExecuteAsync<T>(MonitoringBusyArea area, Func<T> operation, Action<T> apply)
        {
            if (!this.CanApply)
            {
                return;
            }

            this.view.SetBusy(area, true);
            try
            {
                // The backend call runs on the thread pool. Any exception it throws surfaces at
                // this await and is routed to ShowError.
                T result = await Task.Run(operation);
                if (this.CanApply)
                {
                    apply(result);
                }
            }
            catch (Exception exception)
            {
                if (this.CanApply)
                {
                    this.view.ShowError(exception);
                }
            }
            finally
            {
                if (this.CanApply)
                {
                    this.view.SetBusy(area, false);
                }
            }
        }

        /// <summary>
        /// Example: LoadRegionsAsync takes version 5, and then LoadStationsAsync begins the same
        /// gate. If that moved the gate past 5, the region list that arrives afterwards fails
        /// IsCurrent and is dropped, along with any error it raised.
        /// </summary>
        private async Task ExecuteVersionedAsync<T>(MonitoringBusyArea area, MonitoringRequestGate requestGate, long requestVersion, Func<T> operation, Action<T> apply)
        {
            if (!this.CanApply || !requestGate.IsCurrent(requestVersion))
            {
                return;
            }

            this.view.SetBusy(area, true);
            try
            {
                T result = await Task.Run(operation);
                if (this.CanApply && requestGate.IsCurrent(requestVersion))
                {
                    apply(result);
                }
            }
            catch (Exception exception)
            {
                if (this.CanApply && requestGate.IsCurrent(requestVersion))
                {
                    this.view.ShowError(exception);
                }
            }
            finally
            {
                if (this.CanApply)
                {
                    this.view.SetBusy(area, false);
                }
            }
        }

        /// <summary>
        /// True only when the controller is not disposed, the lifetime gate is still at its
        /// constructor version, and the view will accept results.
        /// </summary>
        private bool CanApply => Volatile.Read(ref this.disposed) == 0 && this.lifetimeGate.IsCurrent(this.lifetimeVersion) && this.view.CanApplyResults;

        public void Dispose()
        {
            // Only the first call disposes the gates. The flag is set before they are disposed, so
            // CanApply is already false for any continuation that runs in the meantime.
            if (Interlocked.Exchange(ref this.disposed, 1) != 0)
            {
                return;
            }

            this.catalogGate.Dispose();
            this.matrixGate.Dispose();
            this.detailGate.Dispose();
            this.lifetimeGate.Dispose();
        }
    }
}
