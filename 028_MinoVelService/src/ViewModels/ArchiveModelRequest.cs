/*
 * Request for an archive export of the listed properties, with discretisation settings, an
 * optional date range, an output file name and a time-zone offset.
 */
using System;
using System.Collections.Generic;
using MinoVel.Entities;



namespace MinoVel.Service.ViewModels
{
    public class ArchiveModelRequest
    {
        public ArchiveModelRequest()
        {
            // Defaults give an empty, not null, property list, the Archive type and JSON output.
            Props             = new List<Guid>();
           
            ArchPropType      = EPropArchType.Archive;
            OutputFormat      = EArchiveOutputFormat.Json;

        }
        

        public EPropArchType ArchPropType { get; set; }
        public IEnumerable<Guid> Props { get; set; }
        public EDiscreteType DiscreteType { get; set; }
        public double DiscretePeriod { get; set; }
        public DateTime? DateStart { get; set; }
        public DateTime? DateEnd { get; set; } 
        public EArchiveOutputFormat OutputFormat { get; set; }
        public string FileName { get; set; }
        public int TimeZone { get; set; }  //  минута

    }
}
