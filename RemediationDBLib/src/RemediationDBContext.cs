/*
 * Wraps one SQLite connection per instance, built from a static connection string that must be set
 * beforehand through SetConnectionString. Callers create a context, run one statement and dispose
 * it. Non-query statements that fail with a "database is locked" message are retried, while scalar
 * and reader calls pass straight through with no retry.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using ValteTra.Helper;
using ValteTra.Helper.Log;

namespace RemediationDBLib
{
    public class RemediationDBContext : IDisposable
    {
        public SQLiteDB _connection;

        public static void SetConnectionString(string connection)
        {
            _connectionString = connection;
        }
        private static String _connectionString;

        public RemediationDBContext()
        {
            _connection = new SQLiteDB(_connectionString);
        }

        public void Dispose()
        {
            _connection.Dispose();
        }

        public void CreateTables()
        {
            _connection.Execute(SQLCommands.TableSchema);
        }

        /// <summary>
        /// If the first attempt fails with "database is locked" and a retry succeeds, the error is
        /// swallowed. Otherwise the original exception is thrown.
        /// </summary>
        public void Execute(String query, params Object[] parameters)
        {
            try
            {
                _connection.Execute(query, parameters);
            }
            catch (Exception exception)
            {
                CallbackLogManager.Instance.Error(typeof(RemediationDBContext), string.Format("Execute failed with exception {0}", exception.Message));
                if (!exception.Message.Contains("database is locked") || !HandleDatabaseLockedInNonQuery(query, parameters))
                    throw exception;
            }
        }

        /// <summary>
        /// Makes up to three further attempts back to back. It returns true on the first success,
        /// false after three lock failures, and throws any error that is not a lock error.
        /// </summary>
        private bool HandleDatabaseLockedInNonQuery(string query, params Object[] parameters)
        {
            for (var i = 0; i < 3; i++)
            {
                try
                {
                    _connection.Execute(query, parameters);
                    return true;
                }
                catch (Exception ex)
                {
                    if (!ex.Message.Contains("database is locked"))
                        throw ex;
                }
            }
            return false;
        }

        public T ExecuteScalar<T>(String query, params Object[] parameters)
        {
            return _connection.ExecuteScalar<T>(query, parameters);
        }

        public IEnumerable<NameValueCollection> ExecuteReader(String query, params Object[] parameters)
        {
            return _connection.ExecuteReader(query, parameters);
        }
    }
}
