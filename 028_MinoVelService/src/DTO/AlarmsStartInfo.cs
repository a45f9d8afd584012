/*
 * Carries the list of alarm values as a data transfer object.
 */
namespace MinoVel.Service.DTO
{
    using System.Collections.Generic;
    using MinoVel.Service.Models;

    public class AlarmsStartInfo
    {
        public List<AlarmValue> Alarms { get; set; }


    }
}
