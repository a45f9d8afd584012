using MinoVel.Core.Data;
using System.Data;

namespace MinoVel.Data.Dapper
{
    /// <summary>
    /// Динамычный репозиторий для PostgreSql
    /// </summary>
    public sealed class ArchiveRepositoryManagerPostgreSql : DapperRepositoryManagerBase<IArchiveRepository>
    {
        #region ctor

        /// <inheritdoc />
        public ArchiveRepositoryManagerPostgreSql(string connectionString,
            bool canCreateDb)
            : base(connectionString, DatabaseServerType.PostgreSql, canCreateDb) { }

        #endregion

        /// <inheritdoc />
        protected override string GetTablesCreationQueries()
        {
            // The unique index on (PropertyId, CreationTime) rejects a second value for the same
            // item at the same moment, and the CreationTime index serves the purge by age.
            return
            @"
CREATE TABLE PropertyValueArch
(
    PropertyId uuid NOT NULL,
    CreationTime timestamp with time zone NOT NULL,
    Quality integer,
    UpdateTime timestamp with time zone NOT NULL,
    UserId uuid,
    DataType integer NOT NULL,
    DataValue bytea
);

CREATE UNIQUE INDEX PropertyValueDtIndex
    ON PropertyValueArch USING btree
    (PropertyId ASC NULLS LAST, CreationTime ASC NULLS LAST)
    TABLESPACE pg_default;

CREATE INDEX PropertyValueCTIndex
    ON PropertyValueArch USING btree
    (CreationTime ASC NULLS LAST)
    TABLESPACE pg_default;

CREATE TABLE HashTable(
	Id uuid,
	Hash integer NOT NULL);
";
        }

        /// <inheritdoc />
        protected override IArchiveRepository GetRepositoryInternal(IDbConnection connection)
         => new ArchiveRepositoryPostgreSql(connection);

        /// <summary>
        /// No resources of its own to release.
        /// </summary>
        protected override void Dispose(bool someShit) { }
    }
}
