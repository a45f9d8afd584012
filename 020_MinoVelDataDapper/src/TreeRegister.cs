/*
 * Builds the tree, archive and event log data managers from options and registers each in the
 * Unity container. Each manager reads its own connection string option, and the shared
 * DatabaseServerType option picks a PostgreSQL or SQL Server manager. A manager is initialized
 * first and only then registered. The managers are handled in that order, so an exception from one
 * Initialize call propagates out. The later managers are then never created, while earlier
 * registrations stay in the container.
 */
using Unity;
using MinoVel.Core.Data;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Interfaces;

namespace MinoVel.Data.Dapper
{
    public class TreeRegister : ISupplierCoreRegistrator
    {
        public void Register(DynamicData options, IUnityContainer container)
        {
            string connString = options.GetString("TreeConnectionString");
            string dbServerType = options.GetString("DatabaseServerType");
            // Fixed at false and passed to both the constructor and Initialize, so this path
            // always asks for no database creation.
            bool canCreateDb = false;
            // Инициализируем менеджер Дерева
            DapperRepositoryManagerBase<ITreeRepository> treeMng;
            // Only the exact, case-sensitive text PostgreSQL selects the PostgreSQL manager. Any
            // other value, including null or postgresql, falls back to SQL Server.
            if (dbServerType == "PostgreSQL")
            {
                treeMng = new TreeRepositoryManagerPostgreSql(connString, canCreateDb);
            }
            else
            {
                treeMng = new TreeRepositoryManager(connString, canCreateDb);
            }
            try
            {
                // Initialize runs before RegisterInstance, so a manager whose initialization
                // throws is never registered, and the catch rethrows the exception unchanged.
                treeMng.Initialize(canCreateDb);
                // регистрируем в зависимости
                container.RegisterInstance<IRepositoryManager<ITreeRepository>>(treeMng);
            }
            catch
            {
                throw;
            }

            string connStringData = options.GetString("DataConnectionString");
            DapperRepositoryManagerBase<IArchiveRepository> archiveMng;
            if (dbServerType == "PostgreSQL")
            {
                archiveMng = new ArchiveRepositoryManagerPostgreSql(connStringData, canCreateDb);
            }
            else
            {
                archiveMng = new ArchiveRepositoryManager(connStringData, canCreateDb);
            }
            try
            {
                archiveMng.Initialize(canCreateDb);
                // регистрируем в зависимости
                container.RegisterInstance<IRepositoryManager<IArchiveRepository>>(archiveMng);
            }
            catch
            {
                throw;
            }

            string connStringEvent = options.GetString("EventLoggerConnectionString");
            DapperRepositoryManagerBase<IEventLogRepository> eventLogMng;
            if (dbServerType == "PostgreSQL")
            {
                eventLogMng = new EventLogRepositoryManagerPostgreSql(connStringEvent, canCreateDb);
            }
            else
            {
                eventLogMng = new EventLogRepositoryManager(connStringEvent, canCreateDb);
            }
            try
            {
                eventLogMng.Initialize(canCreateDb);
                // регистрируем в зависимости
                container.RegisterInstance<IRepositoryManager<IEventLogRepository>>(eventLogMng);
            }
            catch
            {
                throw;
            }
        }

    }
}
