/*
 * Groups the archived values of one property under its id and name; FileFormatHelper.ConvertToCsv
 * turns these into CSV rows.
 */
using System;
using System.Collections.Generic;
using MinoVel.Infrastructure.Common;
using MinoVel.Service.Models;



namespace MinoVel.Service.ViewModels.Read
{
    public class ArchivePropViewModel
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public List<Models.ViewModels.Read.ValueReadModel> Values { get; set; }

        
    }
}
