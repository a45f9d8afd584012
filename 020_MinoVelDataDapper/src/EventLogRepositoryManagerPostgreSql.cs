using MinoVel.Core.Data;
using System.Data;
using System.Resources;

namespace MinoVel.Data.Dapper
{
    /// <summary>
    /// Creates the event-log schema on first use and hands out repositories bound to a connection
    /// from the base manager.
    /// </summary>
    public class EventLogRepositoryManagerPostgreSql : DapperRepositoryManagerBase<IEventLogRepository>
    {
        public EventLogRepositoryManagerPostgreSql(string connectionString, bool canCreateDb)
                : base(connectionString, DatabaseServerType.PostgreSql, canCreateDb)
        { }

        protected override string GetTablesCreationQueries()
        {
            // The unique index on (NodeId, CreationTime) keeps one event for the same node with the
            // same timestamp: as IGNORE_DUP_KEY on SQL Server, the trigger skips a repeated row
            // (also within one COPY) and the rest of the bulk save is stored.
            return @"
CREATE TABLE EventLog
(
    UserId uuid,
    CreationTime timestamp with time zone NOT NULL,
    EventType integer NOT NULL,
    NodeId uuid NOT NULL,
    PropertyId uuid,
    OldValueDataType integer,
    OldValue bytea,
    NewValueDataType integer,
    NewValue bytea,
    Description text
);

CREATE UNIQUE INDEX EventLogDTIndex
    ON EventLog USING btree
    (NodeId ASC NULLS LAST, CreationTime ASC NULLS LAST);

CREATE INDEX EventLogCTIndex
    ON EventLog USING btree
    (CreationTime ASC NULLS LAST);
	
CREATE TABLE HashTable(
	Id uuid,
	Hash integer NOT NULL);                

CREATE FUNCTION EventLog_IgnoreDup() RETURNS TRIGGER AS $$
BEGIN
    IF EXISTS (SELECT 1 FROM EventLog WHERE NodeId = NEW.NodeId AND CreationTime = NEW.CreationTime) THEN
        RETURN NULL;
    END IF;
    RETURN NEW;
END;
$$ LANGUAGE plpgsql;

CREATE TRIGGER EventLog_IgnoreDup
   BEFORE INSERT
   ON EventLog
   FOR EACH ROW
   EXECUTE FUNCTION EventLog_IgnoreDup();
";
        }

        protected override IEventLogRepository GetRepositoryInternal(IDbConnection connection)
        {
            return new EventLogRepositoryPostgreSql(connection);
        }

        /// <summary>
        /// Overridden as empty, so this class adds no cleanup of its own on dispose.
        /// </summary>
        protected override void Dispose(bool disposing)
        { }
    }
}
