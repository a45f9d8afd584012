using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text.RegularExpressions;
using Dapper;
using log4net;
using MinoVel.Core.Data;
using Npgsql;

namespace MinoVel.Data.Dapper
{
    /// <summary>
    /// Тип сервера БД
    /// </summary>
    public enum DatabaseServerType
    {
        SqlServer,
        PostgreSql
    }

    /// <summary>
    /// Базовый менеджер репозиториев на Dapper: проверяет или создает БД и на каждый запрос
    /// открывает новое соединение, которым владеет выданный репозиторий.
    /// </summary>
    public abstract class DapperRepositoryManagerBase<T> : IRepositoryManager<T>
    {
        private readonly ILog _logger = LogManager.GetLogger("RepositoryManager");

        protected string ConnectionString { get; }

        protected DatabaseServerType ServerType { get; }

        protected bool CanCreateDb { get; }

        protected DapperRepositoryManagerBase(string connectionString, DatabaseServerType serverType, bool canCreateDb)
        {
            ConnectionString = connectionString;
            ServerType = serverType;
            CanCreateDb = canCreateDb;
        }

        /// <summary>
        /// Скрипт создания таблиц БД
        /// </summary>
        protected abstract string GetTablesCreationQueries();

        /// <summary>
        /// Репозиторий поверх открытого соединения
        /// </summary>
        protected abstract T GetRepositoryInternal(IDbConnection connection);

        protected abstract void Dispose(bool disposing);

        /// <summary>
        /// Без права создания только проверяет соединение. С правом создания создает
        /// отсутствующую БД и выполняет в ней скрипт создания таблиц.
        /// </summary>
        public void Initialize(bool canCreateDb)
        {
            if (canCreateDb && !DatabaseExists())
            {
                CreateDatabase();
                using (var connection = OpenConnection(ConnectionString))
                {
                    // скрипт SQL Server разделен на пакеты строками GO
                    var batches = ServerType == DatabaseServerType.SqlServer
                        ? Regex.Split(GetTablesCreationQueries(), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase)
                        : new[] { GetTablesCreationQueries() };
                    foreach (var batch in batches.Where(b => !string.IsNullOrWhiteSpace(b)))
                    {
                        connection.Execute(batch);
                    }
                }
                _logger.InfoFormat("Создана БД {0}", GetDatabaseName());
                return;
            }

            using (OpenConnection(ConnectionString))
            {
            }
        }

        public T GetRepository()
        {
            return GetRepositoryInternal(OpenConnection(ConnectionString));
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private IDbConnection OpenConnection(string connectionString)
        {
            IDbConnection connection = ServerType == DatabaseServerType.PostgreSql
                ? (IDbConnection)new NpgsqlConnection(connectionString)
                : new SqlConnection(connectionString);
            connection.Open();
            return connection;
        }

        private string GetDatabaseName()
        {
            return ServerType == DatabaseServerType.PostgreSql
                ? new NpgsqlConnectionStringBuilder(ConnectionString).Database
                : new SqlConnectionStringBuilder(ConnectionString).InitialCatalog;
        }

        /// <summary>
        /// Соединение с сервером без указанной БД (служебная БД postgres или master)
        /// </summary>
        private IDbConnection OpenServerConnection()
        {
            if (ServerType == DatabaseServerType.PostgreSql)
            {
                return OpenConnection(new NpgsqlConnectionStringBuilder(ConnectionString) { Database = "postgres", Pooling = false }.ConnectionString);
            }
            return OpenConnection(new SqlConnectionStringBuilder(ConnectionString) { InitialCatalog = "master" }.ConnectionString);
        }

        private bool DatabaseExists()
        {
            using (var connection = OpenServerConnection())
            {
                var query = ServerType == DatabaseServerType.PostgreSql
                    ? "SELECT COUNT(*) FROM pg_database WHERE datname = @Name"
                    : "SELECT COUNT(*) FROM sys.databases WHERE name = @Name";
                return connection.ExecuteScalar<int>(query, new { Name = GetDatabaseName() }) > 0;
            }
        }

        private void CreateDatabase()
        {
            // имя БД нельзя передать параметром, поэтому оно экранируется как идентификатор
            var name = GetDatabaseName();
            using (var connection = OpenServerConnection())
            {
                connection.Execute(ServerType == DatabaseServerType.PostgreSql
                    ? "CREATE DATABASE \"" + name.Replace("\"", "\"\"") + "\""
                    : "CREATE DATABASE [" + name.Replace("]", "]]") + "]");
            }
        }
    }
}
