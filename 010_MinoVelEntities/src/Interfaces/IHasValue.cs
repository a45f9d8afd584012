/*
 * Gives implementing entities a readable and writable PropertyValue.
 */
using MinoVel.Infrastructure.ObjectModel;

namespace MinoVel.Entities.Interfaces
{
    public interface IHasValue
    {
        PropertyValue Value { get; set; }
    }
}
