/*
 * Lets a type report the id of the property it refers to.
 */
using System;

namespace MinoVel.Service.Models
{
    interface IHasPropertyId
    {
        Guid GetPropertyId();
    }
}
