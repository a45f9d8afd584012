/*
 * Describes one property to read from the archive: its id, its archive type and optional discrete
 * settings, which default to None and 0.
 */
using System;
using MinoVel.Entities;

namespace MinoVel.Core.Bus.Data
{
    public class RequestArchiveItem
    {
        public Guid PropertyId { get; set; }
        public EPropArchType ArchType { get; set; }
        public EDiscreteType DiscreteType { get; private set; }
        public double DiscretePeriod { get; private set; }

        /// <summary>
        /// Leaves DiscreteType and DiscretePeriod at their defaults. Their setters are private, so
        /// only the other constructor can set them.
        /// </summary>
        public RequestArchiveItem()
        {
        }

        public RequestArchiveItem(Guid propertyId, EPropArchType archType, EDiscreteType discreteType = EDiscreteType.None,
                                  double discretePeriod = 0)
        {
            ArchType = archType;
            PropertyId = propertyId;
            DiscretePeriod = discretePeriod;
            DiscreteType = discreteType;
        }

        /// <summary>
        /// Omits the discrete settings, giving text such as "&lt;guid&gt;=&lt;ArchType&gt;".
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}={1}", PropertyId, ArchType);
        }
    }
}
