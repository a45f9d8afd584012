/*
 * Builds a transport for a component from its dynamic options, and holds two process-wide
 * repository managers in public static fields that any code can set and read.
 */
using MinoVel.Entities;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Config;
using MinoVel.Infrastructure.Data;
using MinoVel.Infrastructure.Log;
using MinoVel.Infrastructure.Protocol;
using MinoVel.Infrastructure.Security;
using log4net;
using MinoVel.Core.Protocol.Transport;

namespace MinoVel.Core
{
    public static class ComponentHelper
    {
        public static ITransport GetTransport(DynamicData options, string name)
        {
            // The "ComponentId" option is read with GetGuidOrDefault and passed as text to the
            // transport, together with the name and a fixed true flag.
            return new BeldenoImplementation(options.GetGuidOrDefault("ComponentId").ToString(), name, true);
        }

        #region Testing Implementation

        private static ILog _logger = LogManager.GetLogger(typeof(ComponentHelper));
        public static IRepositoryManager<IArchiveRepository> TestRepository;

        public static IRepositoryManager<IDataRepository> TestRepositoryManager;

        #endregion
    }
}
