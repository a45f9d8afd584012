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
            // The unique index on (PropertyId, CreationTime) keeps one value for the same item at
            // the same moment: as IGNORE_DUP_KEY on SQL Server, the trigger skips a repeated row
            // (also within one COPY) and the rest are stored. The CreationTime index serves the
            // purge by age.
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

CREATE FUNCTION PropertyValueArch_IgnoreDup() RETURNS TRIGGER AS $$
BEGIN
    IF EXISTS (SELECT 1 FROM PropertyValueArch WHERE PropertyId = NEW.PropertyId AND CreationTime = NEW.CreationTime) THEN
        RETURN NULL;
    END IF;
    RETURN NEW;
END;
$$ LANGUAGE plpgsql;

CREATE TRIGGER PropertyValueArch_IgnoreDup
   BEFORE INSERT
   ON PropertyValueArch
   FOR EACH ROW
   EXECUTE FUNCTION PropertyValueArch_IgnoreDup();
";
        }

        /// <inheritdoc />
        protected override IArchiveRepository GetRepositoryInternal(IDbConnection connection)
         => new ArchiveRepositoryPostgreSql(connection);

        /// <summary>
        /// No resources of its own to release.
        /// </summary>
        protected override void Dispose(bool disposing) { }
    }
}
