/*
 * Static helpers that run a query text or a prepared SqlCommand, either on a fresh connection
 * opened from a connection string or on the connection of an existing SqlTransaction.
 * Connection-string overloads open and dispose their own connection on each call, while
 * transaction overloads borrow transaction.Connection and leave commit, rollback and disposal to
 * the caller. Every overload sets a 999-second timeout and catches any exception, writes a message
 * to the console and throws a new plain Exception holding only that text, so the inner exception
 * and its stack trace are not carried along. All overloads except ExecuteScalar(string,
 * SqlTransaction) call ValidateParameters first.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace NorlaTix.Common
{
    internal class SqlHelper
    {
        /// <summary>
        /// Executes a query and returns a <see cref="DataTable"/> object with the result.
        /// </summary>
        /// <param name="query">Query.</param>
        /// <param name="connectionString">Connection string.</param>
        /// <returns><see cref="DataTable"/> with query result.</returns>
        public static DataTable ExecuteDataTable(string query, string connectionString)
        {
            try
            {
                // Validation runs inside the try, so its exception is also rewrapped with the
                // query text by the catch below.
                ValidateParameters(query, connectionString);

                using (var conn = new SqlConnection(connectionString))
                {
                    conn.Open();

                    using (var comm = new SqlCommand(query, conn))
                    {
                        // CommandTimeout is in seconds, so 999 allows about 16.6 minutes before
                        // the command fails.
                        comm.CommandTimeout = 999;
                        var result = new DataTable();
                        // Fill loads the first result set; a query that returns no rows yields an
                        // empty DataTable, not null.
                        new SqlDataAdapter(comm).Fill(result);
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                // Unlike the NonQuery and Scalar messages, this one includes the full query text.
                var message = "Error: " + ex.Message + ". Al intentar ejecutar el siguiente query: " + query + " - ExecuteDataTable";
                Console.WriteLine(message);
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Executes a query and returns a <see cref="DataTable"/> object with the result.
        /// </summary>
        /// <param name="query">Query.</param>
        /// <param name="transaction">Sql transaction.</param>
        /// <returns><see cref="DataTable"/> with query result.</returns>
        public static DataTable ExecuteDataTable(string query, SqlTransaction transaction)
        {
            try
            {
                ValidateParameters(query, transaction);

                // The command borrows the transaction's connection; disposing the command does not
                // close that connection.
                using (var comm = new SqlCommand(query, transaction.Connection, transaction))
                {
                    comm.CommandTimeout = 999;
                    var result = new DataTable();
                    new SqlDataAdapter(comm).Fill(result);
                    return result;
                }
            }
            catch (Exception ex)
            {
                var message = "Error: " + ex.Message + ". Al intentar ejecutar el siguiente query: " + query + " - ExecuteDataTable";
                Console.WriteLine(message);
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Executes a Non query.
        /// </summary>
        /// <param name="query">Query.</param>
        /// <param name="connectionString">Connection string.</param>
        public static void ExecuteNonQuery(string query, string connectionString)
        {
            try
            {
                ValidateParameters(query, connectionString);

                // The command is created before the connection and attached only after Open; both
                // are disposed when the using blocks exit.
                using (SqlCommand comm = new SqlCommand(query))
                {
                    using (SqlConnection conn = new SqlConnection(connectionString))
                    {
                        conn.Open();
                        comm.Connection = conn;
                        comm.CommandTimeout = 999;
                        comm.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                // This message keeps only ex.Message, without the query text.
                var message = "Error: " + ex.Message;
                Console.WriteLine(message);
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Executes a Non query.
        /// </summary>
        /// <param name="query">Query.</param>
        /// <param name="transaction">Transaction.</param>
        public static void ExecuteNonQuery(string query, SqlTransaction transaction)
        {
            try
            {
                ValidateParameters(query, transaction);

                using (var comm = new SqlCommand(query, transaction.Connection, transaction))
                {
                    comm.CommandTimeout = 999;
                    comm.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                var message = "Error: " + ex.Message;
                Console.WriteLine(message);
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Ejecuta un comando en SQL
        /// </summary>
        /// <param name="query">Query.</param>
        /// <param name="connectionString">Connection string.</param>
        public static object ExecuteScalar(string query, string connectionString)
        {
            try
            {
                ValidateParameters(query, connectionString);

                using (SqlCommand comm = new SqlCommand(query))
                {
                    using (SqlConnection conn = new SqlConnection(connectionString))
                    {
                        conn.Open();
                        comm.Connection = conn;
                        comm.CommandTimeout = 999;
                        // The connection is disposed only after the scalar has been read; the
                        // result is null when no row comes back and DBNull when the first column
                        // holds NULL.
                        return comm.ExecuteScalar();
                    }
                }
            }
            catch (Exception ex)
            {
                var message = "Error: " + ex.Message + " - ExecuteScalar";
                Console.WriteLine(message);
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Ejecuta un comando en SQL
        /// </summary>
        /// <param name="command">Command.</param>
        /// <param name="connectionString">Connection string.</param>
        public static object ExecuteScalar(SqlCommand command, string connectionString)
        {
            try
            {
                // The null-conditional means a null command fails validation with its own message
                // instead of a NullReferenceException.
                ValidateParameters(command?.CommandText, connectionString);

                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    // The caller's command is not disposed here and is left pointing at the
                    // connection that this using block disposes.
                    command.Connection = conn;
                    command.CommandTimeout = 999;
                    return command.ExecuteScalar();
                }
            }
            catch (Exception ex)
            {
                var message = "Error: " + ex.Message + " - ExecuteScalar";
                Console.WriteLine(message);
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Ejecuta un comando en SQL
        /// </summary>
        /// <param name="command">Command.</param>
        /// <param name="transaction">Transaction.</param>
        public static object ExecuteScalar(SqlCommand command, SqlTransaction transaction)
        {
            try
            {
                ValidateParameters(command?.CommandText, transaction);

                // Both Connection and Transaction are set, because SqlClient requires a command on
                // a connection with a pending transaction to be enlisted in that transaction.
                command.Connection = transaction.Connection;
                command.Transaction = transaction;
                command.CommandTimeout = 999;
                return command.ExecuteScalar();
            }
            catch (Exception ex)
            {
                var message = "Error: " + ex.Message + " - ExecuteScalar";
                Console.WriteLine(message);
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Ejecuta un comando en SQL
        /// </summary>
        /// <param name="query">Query.</param>
        /// <param name="transaction">Transaction.</param>
        public static object ExecuteScalar(string query, SqlTransaction transaction)
        {
            try
            {
                // No ValidateParameters call here: a null transaction throws
                // NullReferenceException on transaction.Connection, which the catch rewraps like
                // any other error.
                using (var comm = new SqlCommand(query, transaction.Connection, transaction))
                {
                    comm.CommandTimeout = 999;
                    return comm.ExecuteScalar();
                }
            }
            catch (Exception ex)
            {
                var message = "Error: " + ex.Message + " - ExecuteScalar";
                Console.WriteLine(message);
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Null and empty values are rejected, but a whitespace-only query or connection string
        /// passes.
        /// </summary>
        private static void ValidateParameters(string query, string connectionString)
        {
            if (string.IsNullOrEmpty(query) || string.IsNullOrEmpty(connectionString))
                throw new Exception("No recibí los parámetros completos.");
        }

        /// <summary>
        /// Same check as above, but the connection side is accepted whenever the transaction object
        /// is non-null.
        /// </summary>
        private static void ValidateParameters(string query, SqlTransaction transaction)
        {
            if (string.IsNullOrEmpty(query) || transaction is null)
                throw new Exception("No recibí los parámetros completos.");
        }
    }
}
