/*
 * Event argument types that carry a matrix paging direction, the identifiers of a selected matrix
 * cell, and an aggregate with an offset for paging observations.
 */
using System;
using _valmeTia.MonitoringModulu.Domain;

namespace _valmeTia.MonitoringModulu.UI
{
    internal sealed class MatrixPageRequestEventArgs : EventArgs
    {
        internal MatrixPageRequestEventArgs(MatrixPageDirection direction) => this.Direction = direction;
        internal MatrixPageDirection Direction { get; }
    }

    /// <summary>
    /// Unlike the paging args, these properties are settable and have no constructor, so any of
    /// them may be null.
    /// </summary>
    internal sealed class MatrixCellEventArgs : EventArgs
    {
        internal string AggregateId { get; set; }
        internal string SeriesId { get; set; }
        internal string SessionId { get; set; }
    }

    internal sealed class ObservationPageRequestEventArgs : EventArgs
    {
        internal string AggregateId { get; set; }
        internal int Offset { get; set; }
    }
}
