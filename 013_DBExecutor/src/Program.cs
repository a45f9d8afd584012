/*
 * A command-line tool that picks a SQL Server operation from its first argument and reports the
 * outcome through the process exit code. The connection check, running a query from a file or from
 * text, and dropping a database each take the connection string as the second argument. The file
 * path ends in ExecuteSQLText, and DropDB rewrites the connection string, then reuses the check
 * and the text path. The tool's own codes are negative; a failing query instead returns the
 * server's error number, so callers must read positive values as SQL errors.
 */
using System;
using System.Data.SqlClient;
using System.IO;

namespace DBExecutor
{
    class Program
    {
        // Connection Codes
        private static int HAS_CONNECTION = -5;
        /// <summary>
        /// A successful connection check also gives a negative code (-5 above), so a caller of
        /// CHECK_C_S must test for -5, not for 0.
        /// </summary>
        private static int FILE_NOT_FOUND = -4;
        private static int FUNCTION_NOT_FOUND = -3;
        private static int NO_CONNECTION = -2;
        private static int WRONG_CS = -1;

        // NO_ERROR code
        private static int OK = 0;

        // Function Codes
        private const string CHECK_C_S = "CHECK_C_S";
        private const string EXEC_SQL_QUERY = "EXEC_SQL_QUERY";
        private const string EXEC_SQL_QUERY_TEXT = "EXEC_SQL_QUERY_TEXT";
        private const string DROP_DB = "DROP_DB";

        static int Main(string[] args)
        {
            // The first argument selects the operation, and each handler reads the rest by
            // position, so they must come in the expected order.
            switch (args[0])
            {
                case CHECK_C_S:
                    return CheckConnectionString(args);
                case EXEC_SQL_QUERY:
                    return ExecuteSQL(args);
                case EXEC_SQL_QUERY_TEXT:
                    return ExecuteSQLText(args);
                case DROP_DB:
                    return DropDB(args);
                default:
                    return FUNCTION_NOT_FOUND;
            }
        }

        private static int CheckConnectionString(string [] args)
        {
            // args[1] should be connection string
            string conn_string = args[1];

            try
            {
                // A malformed connection string makes the SqlConnection constructor throw
                // ArgumentException, which the outer try turns into WRONG_CS. A server that
                // refuses the connection raises SqlException on Open instead, giving
                // NO_CONNECTION.
                using (SqlConnection conn = new SqlConnection(conn_string))
                {
                    try
                    {
                        conn.Open();
                        return HAS_CONNECTION;
                    }
                    catch (SqlException e)
                    {
                        conn.Close();
                        Console.WriteLine("NO_CONNECTION e: " + e.ToString());
                        return NO_CONNECTION;
                    }
                    finally
                    {
                        // The finally block runs after the return on success too, so the
                        // connection is closed once it has been shown to open.
                        conn.Close();
                    }
                }
            }
            catch (ArgumentException)
            {
                return WRONG_CS;
            }
            
        }

        private static int ExecuteSQL(string [] args)
        {
            foreach(string arg in args)
            {
                Console.WriteLine(arg);
            }

            // args[1] should be connection string
            string conn_string = args[1];
            // args[2] is expected to be a .sql file name
            string file_path = args[2];
            string query_str = "";
            try
            {
                query_str = File.ReadAllText(file_path);
            }
            catch (FileNotFoundException file_q)
            {
                Console.WriteLine("FileNotFoundException: " + file_q.ToString());
                return FILE_NOT_FOUND;
            }
            Console.WriteLine(conn_string);
            // The empty first element keeps the connection string and the query at indices 1 and
            // 2, where ExecuteSQLText reads them.
            return ExecuteSQLText(new string[] { "", conn_string, query_str });
        }

        private static int ExecuteSQLText(string [] args)
        {
            int result = OK;
            // args[1] should be connection string
            string conn_string = args[1];
            // args[2] should be the SQL-query to execute
            string query_string = args[2];
            SqlDataReader data_reader = null;

            using (SqlConnection conn = new SqlConnection(conn_string))
            {
                try
                {
                    SqlCommand query = new SqlCommand(query_string, conn);

                    conn.Open();
                    // ExecuteReader runs the batch, and its rows are never read; the reader is
                    // only closed, so the result only shows whether a SqlException occurred.
                    data_reader = query.ExecuteReader();
                }
                catch (SqlException e)
                {
                    Console.WriteLine("in SqlException result: " + e.ToString());
                    // The server's error number becomes the exit code, so a failed statement exits
                    // with a positive value rather than OK.
                    return e.Number;
                }
                finally
                {
                    if (data_reader != null)
                    {
                        data_reader.Close();
                    }
                }
            }

            return result;

        }

        private static int DropDB(string [] args)
        {
            SqlConnectionStringBuilder str_builder = new SqlConnectionStringBuilder(args[1]);

            // https://msdn.microsoft.com/de-de/library/system.data.sqlclient.sqlconnectionstringbuilder.initialcatalog(v=vs.110).aspx
            string db_name = str_builder.InitialCatalog;
            // With the catalog removed, the check and the DROP connect to the server's default
            // database rather than the one being dropped.
            str_builder.Remove("Initial Catalog");

            if(CheckConnectionString(new string[] { "", str_builder.ConnectionString }) == NO_CONNECTION)
            {
                return NO_CONNECTION;
            }

            // Doubling each "]" keeps the name inside the bracketed identifier; for example, a]b
            // becomes [a]]b].
            return ExecuteSQLText(new string[] { "", str_builder.ConnectionString, "DROP DATABASE [" + db_name.Replace("]", "]]") + "]" });
        }

    }
}
