/*
 * Property value read model for presentations that also keeps the cached format and measurement
 * unit, an archive type and raw values; GetPropertyId returns Id, which was set from the cached
 * property.
 */
using MinoVel.Entities;
using MinoVel.Infrastructure.Common;
using MinoVel.Service.Models.Cache;
using System;

namespace MinoVel.Service.Models.ViewModels.Read
{
    class PresPropValue : FullValueReadModel, IHasPropertyId
    {
        public PresPropValue(PropCache np) : base(np)
        {
            Format = np.Format;
            MeasUnit = np.MeasUnit;
        }

        public string Format { get; set; }
        public EPropArchType ArchType { get; set; }
        public PropertyValue[] Values { get; set; }

        public Guid GetPropertyId()
        {
            return this.Id;
        }
    }
}
