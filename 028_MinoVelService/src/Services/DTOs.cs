/*
 * Plain data shapes: argument objects carrying connection, node, PresId and date-range values, a
 * version number holder, and a generic envelope that puts a result under a Data property. Only
 * PropArgs and DataEnvelope hold any logic.
 */
using System;
using System.Collections.Generic;


namespace MinoVel.Service.Services
{
    public class PropArgs
    {
        public string ConnectionId { get; set; }
        public Guid NodeId { get; set; }
        [Obsolete]
        public string ClientId { get; set; }
        [Obsolete]
        public Guid Id { get; set; }
        public IEnumerable<Guid> Props { get; set; }
        public IEnumerable<IEnumerable<string>> Tags { get; set; }
        public bool WithoutAlarms { get; set; }
        /// <summary>
        /// Falls back to the obsolete Id only when NodeId is Guid.Empty, so NodeId wins when both
        /// are set. With NodeId empty and Id set, Id is returned; with both empty, Guid.Empty is
        /// returned.
        /// </summary>
        public Guid GetNodeId() => NodeId != Guid.Empty ? NodeId : Id;
    }

    public class PresArgs
    {
        public string ConnectionId { get; set; }
        public Guid NodeId { get; set; }
        public Guid PresId { get; set; }
    }

    public class EventLogArchsRqst
    {
        public Guid NodeId { get; set; }
        public bool WithNestedItems { get; set; }
        public DateTime DateStart { get; set; }
        public DateTime DateEnd { get; set; }
    }

    public class GeoArgs
    {
        public string ConnectionId { get; set; }
    }

    public class ReportRequestArgs
    {
        public DateTime DateStart { get; set; }
        public DateTime DateEnd { get; set; }
        public Guid PresId { get; set; }
        public Guid NodeId { get; set; }
    }

    public class Version
    {
        public string Number { get; set; }
    }

    /// <summary>
    /// The wrapper older clients expect around an answer.
    /// </summary>
    public class DataEnvelope<T>
    {
        public DataEnvelope(T data)
        {
            Data = data;
        }

        /// <summary>
        /// Get-only, so the wrapped value is set once by the constructor and cannot be replaced
        /// afterwards.
        /// </summary>
        public T Data { get; }
    }
}
