/*
 * Declares a service started with options passed as DynamicData.
 */
using MinoVel.Infrastructure.Common;

namespace MinoVel.Infrastructure
{
    public interface IService
    {
        void Start(DynamicData options);
    }
}
