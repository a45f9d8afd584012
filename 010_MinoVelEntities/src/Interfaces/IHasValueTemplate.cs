/*
 * Extends IHasValue with a value update time and an EUpdateValueMode.
 */
using MinoVel.Entities.Common;
using MinoVel.Infrastructure.Common;
using System;

namespace MinoVel.Entities.Interfaces
{
    public interface IHasValueTemplate : IHasValue
    {
        DateTime UpdateValueTime { get; set; }  
        EUpdateValueMode UpdateValueMode { get; set; }
    }
}
