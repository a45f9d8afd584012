/*
 * Sets up the repository base for SQL Server with a connection string and a flag that says whether
 * tables may be created. It supplies the DDL for the EventLog table and its indexes, and it wraps
 * each connection it is handed in a new EventLogRepository.
 */
using System.Data;
using MinoVel.Core.Data;

namespace MinoVel.Data.Dapper
{
    public class EventLogRepositoryManager : DapperRepositoryManagerBase<IEventLogRepository>
    {
        public EventLogRepositoryManager(string connectionString, bool canCreateTable) : base(connectionString,
            DatabaseServerType.SqlServer, canCreateTable)
        {
        }

        protected override string GetTablesCreationQueries()
        {
            // The column order here is the ordinal order that SaveEvents' bulk copy writes into.
            // The unique clustered index on (NodeId, CreationTime DESC) uses IGNORE_DUP_KEY = ON,
            // so a second row for the same node at the exact same time is dropped with a warning
            // instead of failing the insert. The CreationTime index serves range scans by time
            // alone.
            return @"
                CREATE TABLE [dbo].[EventLog](
	                [UserId] UNIQUEIDENTIFIER NULL,
	                [CreationTime] DATETIME2(7) NOT NULL,
	                [EventType] INT NOT NULL,
	                [NodeId] UNIQUEIDENTIFIER NOT NULL,
	                [PropertyId] UNIQUEIDENTIFIER NULL,
                    [OldValueDataType] INT NULL,
	                [OldValue] VARBINARY(MAX) NULL,
                    [NewValueDataType] INT NULL,
                    [NewValue] VARBINARY(MAX) NULL,
                    [Description] NVARCHAR(MAX) NULL,  
                ) 

                CREATE UNIQUE CLUSTERED INDEX [EventLogDTIndex] ON [dbo].[EventLog]
                (
	                [NodeId] ASC,
	                [CreationTime] DESC
                )WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, IGNORE_DUP_KEY = ON, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)				

                CREATE NONCLUSTERED INDEX [EventLogCTIndex] ON [dbo].[EventLog]
                (
	                [CreationTime] ASC
                )WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)

				CREATE TABLE HashTable(
					Id UNIQUEIDENTIFIER,
					Hash INT NOT NULL);";
        }

        /// <summary>
        /// The new repository takes ownership of the connection and closes and disposes it when it
        /// is itself disposed.
        /// </summary>
        protected override IEventLogRepository GetRepositoryInternal(IDbConnection connection)
        {
            return new EventLogRepository(connection);
        }

        /// <summary>
        /// Nothing is released here because each repository handed out disposes its own connection.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
        }
    }
}
