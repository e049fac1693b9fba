/*
 * Defines gateway contracts for measuring, notifying, exporting, planning and syncing. Preview
 * returns MeasurementJob items, the same type MeasureAsync accepts. Every asynchronous method
 * takes a CancellationToken, while Preview runs synchronously without one.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using _valmeTia.MonitoringModulu.Domain;

namespace _valmeTia.MonitoringModulu.Contracts
{
    public interface IMonitoringFieldGateway
    {
        Task<IReadOnlyList<ReadingRecord>> MeasureAsync(MeasurementJob job, CancellationToken cancellation);
    }

    public interface IMonitoringNotificationGateway
    {
        Task SendAsync(Guid eventId, NotificationChannel channel, string recipientId, string message, CancellationToken cancellation);
    }

    public interface IMonitoringPdfExporter
    {
        /// <summary>
        /// Receives the report samples as a separate read-only list next to the request.
        /// </summary>
        Task ExportAsync(ReportRequest request, IReadOnlyList<ReportSample> snapshot, string path, CancellationToken cancellation);
    }

    public interface IMonitoringSchedulePlanner
    {
        IReadOnlyList<MeasurementJob> Preview(string regionId, DateTimeOffset from, DateTimeOffset until);
    }

    public interface IMonitoringSyncGateway
    {
        Task SubmitAsync(MeasurementEnvelope envelope, CancellationToken cancellation);
    }

    /// <summary>
    /// Three members; the default, 0, is Email.
    /// </summary>
    public enum NotificationChannel
    {
        Email,
        WhatsApp,
        Sms
    }
}
