/*
 * Request for a node's alarm archive, optionally with nested items and an optional date range; the
 * output format defaults to JSON.
 */
using System;



namespace MinoVel.Service.ViewModels
{
    public class AlarmArchsRqst
    {
        public AlarmArchsRqst()
        {
            OutputFormat      = EArchiveOutputFormat.Json;
        }
        

        public Guid NodeId { get; set; }
        public bool WithNestedItems { get; set; }
        public DateTime? DateStart { get; set; } 
        public DateTime? DateEnd { get; set; }
        public EArchiveOutputFormat OutputFormat { get; set; }
    }
}
