// Stand-in for the PostgreSQLCopyHelper package (not served): the members that MinoVel calls,
// over Npgsql's binary COPY. The rows go into the caller's connection and so into its open
// transaction, if it has one.
using System;
using System.Collections.Generic;
using System.Linq;
using Npgsql;
using NpgsqlTypes;

namespace PostgreSQLCopyHelper
{
    /// <summary>
    /// Builds a binary COPY of objects of type T into one table: each Map call adds a column and
    /// the function that gives its value; a null value is written as NULL.
    /// </summary>
    public class PostgreSQLCopyHelper<T>
    {
        private readonly string _tableName;
        private readonly List<Tuple<string, NpgsqlDbType, Func<T, object>>> _columns = new List<Tuple<string, NpgsqlDbType, Func<T, object>>>();

        public PostgreSQLCopyHelper(string tableName)
        {
            _tableName = tableName;
        }

        public PostgreSQLCopyHelper<T> MapUUID(string columnName, Func<T, Guid> getter) => Map(columnName, NpgsqlDbType.Uuid, x => getter(x));
        public PostgreSQLCopyHelper<T> MapUUID(string columnName, Func<T, Guid?> getter) => Map(columnName, NpgsqlDbType.Uuid, x => getter(x));
        public PostgreSQLCopyHelper<T> MapTimeStamp(string columnName, Func<T, DateTime> getter) => Map(columnName, NpgsqlDbType.Timestamp, x => getter(x));
        public PostgreSQLCopyHelper<T> MapInteger(string columnName, Func<T, int> getter) => Map(columnName, NpgsqlDbType.Integer, x => getter(x));
        public PostgreSQLCopyHelper<T> MapInteger(string columnName, Func<T, int?> getter) => Map(columnName, NpgsqlDbType.Integer, x => getter(x));
        public PostgreSQLCopyHelper<T> MapText(string columnName, Func<T, string> getter) => Map(columnName, NpgsqlDbType.Text, getter);
        public PostgreSQLCopyHelper<T> MapByteArray(string columnName, Func<T, byte[]> getter) => Map(columnName, NpgsqlDbType.Bytea, getter);

        private PostgreSQLCopyHelper<T> Map(string columnName, NpgsqlDbType type, Func<T, object> getter)
        {
            _columns.Add(Tuple.Create(columnName, type, getter));
            return this;
        }

        /// <summary>
        /// Copies all entities in one COPY command and commits it.
        /// </summary>
        public void SaveAll(NpgsqlConnection connection, IEnumerable<T> entities)
        {
            var command = "COPY " + _tableName + " (" + string.Join(", ", _columns.Select(c => c.Item1)) + ") FROM STDIN (FORMAT BINARY)";
            using (var importer = connection.BeginBinaryImport(command))
            {
                foreach (var entity in entities)
                {
                    importer.StartRow();
                    foreach (var column in _columns)
                    {
                        var value = column.Item3(entity);
                        if (value == null)
                            importer.WriteNull();
                        else
                            importer.Write(value, column.Item2);
                    }
                }
                importer.Complete();
            }
        }
    }
}
