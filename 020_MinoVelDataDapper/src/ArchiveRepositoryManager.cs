/*
 * Describes the SQL Server store for archived property values: the constructor fixes the server
 * type and hands the connection string and creation flag to the base manager,
 * GetTablesCreationQueries supplies the schema script, and GetRepositoryInternal wraps a
 * connection given by the base in an ArchiveRepository.
 */
using System.Data;
using Dapper;
using MinoVel.Core.Data;

namespace MinoVel.Data.Dapper
{
    /// <summary>
    /// Репозиторий архива данных.
    /// Для доступа к данным предоставляются таблицы
    /// - дерева PropertyValueArch (дата время, качество, значение), его значение - само значение или архив
    /// </summary>
    public sealed class ArchiveRepositoryManager : DapperRepositoryManagerBase<IArchiveRepository>
    {
        public ArchiveRepositoryManager(string connectionString, bool canCreateDb) : 
            base(connectionString, DatabaseServerType.SqlServer, canCreateDb) { }

        /// <summary>
        /// Because the clustered index on PropertyId and CreationTime is unique with IGNORE_DUP_KEY
        /// = ON, a second value for the same property and timestamp is dropped with a warning
        /// instead of failing the insert.
        /// </summary>
        protected override string GetTablesCreationQueries()
        {
            return @"
                CREATE TABLE [dbo].[PropertyValueArch](
	                [PropertyId] [uniqueidentifier] NOT NULL,
	                [CreationTime] [datetime2](7) NOT NULL,
	                [Quality] [int] NULL,
	                [UpdateTime] [datetime2](7) NOT NULL,
                    [UserId] UNIQUEIDENTIFIER NULL,
                    [DataType] INT NOT NULL,
                    [DataValue] VARBINARY(MAX) NULL
                ) 
                
                CREATE UNIQUE CLUSTERED INDEX [PropertyValueDtIndex] ON [dbo].[PropertyValueArch]
                (
	                [PropertyId] ASC,
	                [CreationTime] DESC
                )WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, IGNORE_DUP_KEY = ON, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)

                CREATE NONCLUSTERED INDEX [PropertyValueCTIndex] ON [dbo].[PropertyValueArch]
                (
	                [CreationTime] ASC
                )WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)

				CREATE TABLE HashTable(
					Id UNIQUEIDENTIFIER,
					Hash INT NOT NULL);";
        }

        /// <summary>
        /// A new ArchiveRepository is built on each call, bound to the connection passed in.
        /// </summary>
        protected override IArchiveRepository GetRepositoryInternal(IDbConnection connection)
        {
            return new ArchiveRepository(connection);
        }

        /// <summary>
        /// The class holds no fields, so it has nothing of its own to release.
        /// </summary>
        protected override void Dispose(bool disposing)
        {}
    }
}
