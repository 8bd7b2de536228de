/*
 * Wraps a single Mono Sqlite connection, opened on demand by the Connection property. Every query
 * method takes _lock, builds a command on that connection, and returns one of three things. It
 * gives a scalar converted to T, every row copied into NameValueCollection objects, or the
 * affected row count. The methods taking object parameters format them into the query text, while
 * the Secure variants bind SqliteParameter objects. Transactions live in _transaction between
 * BeginTransaction and a commit or rollback. Dispose closes the connection and clears it, and a
 * later query opens a fresh one from the stored connection string.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using SQLiteConnection = Mono.Data.Sqlite.SqliteConnection;
using SQLiteTransaction = Mono.Data.Sqlite.SqliteTransaction;
using SQLiteCommand = Mono.Data.Sqlite.SqliteCommand;
using SQLiteParameter = Mono.Data.Sqlite.SqliteParameter;
using SQLiteDataReader = Mono.Data.Sqlite.SqliteDataReader;
using ValteTra.Helper.Log;

namespace ValteTra.Helper
{
    /// <summary>
    /// Simple helper class for accessing a local SQLite database via ADO.NET.
    /// It provides some shorthand methods and prevents some common exceptions.
    /// </summary>
    public class SQLiteDB : IDisposable
    {
        /// <summary>
        /// The field is null after Dispose. Connection recreates it on the next use.
        /// </summary>
        private SQLiteConnection _connection;
        private string _connectionString;
        private SQLiteTransaction _transaction;
        readonly object _lock = new object();

        public SQLiteDB(string connectionString)
        {
            this._connectionString = connectionString;
            this._connection = new SQLiteConnection(_connectionString);
        }        

        ~SQLiteDB() {
            Dispose(false);
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// When called from the finalizer with false, nothing is released. Only the true path
        /// closes the transaction and connection.
        /// </summary>
        public void Dispose(bool disposing) {
            lock (_lock) {
                if (disposing) {
                    // dispose of the managed and unmanaged resources
                    if (_transaction != null)
                        _transaction.Dispose();

                    if (_connection != null) {
                        _connection.Close();
                        _connection.Dispose();
                        _connection = null;
                    }
                }
            }
        }

        /// <summary>
        /// Creates an empty database file at path, separately from any instance.
        /// </summary>
        public static void Create(string path) {
            SQLiteConnection.CreateFile(path);
        }

        [Obsolete("this function is not secured -> use function ExecuteScalarSecure")]
        public T ExecuteScalar<T>(string query, params object[] parameters) {
            lock (_lock) {
                // Parameters are substituted into {0}-style placeholders with string.Format.
                string executeQuery = GenerateQuery(query, parameters);
                object value = null;
                using (SQLiteCommand cmd = new SQLiteCommand(Connection)) {
                    // Simple usage
                    cmd.CommandText = executeQuery;

                    value = cmd.ExecuteScalar();
                }
                // A NULL column, or a query returning no row, yields default(T), such as 0 for
                // int.
                if (value == DBNull.Value || value == null) {
                    return default(T);
                }
                // Convert.ChangeType turns, for example, SQLite's long into int. It throws when
                // the value cannot convert to T.
                return (T)Convert.ChangeType(value, typeof(T));
            }
        }

        public T ExecuteScalarSecure<T>(string query, params SQLiteParameter[] parameters) {
            lock (_lock) {
                object value = null;
                using (SQLiteCommand cmd = new SQLiteCommand(Connection)) {
                    // Simple usage
                    cmd.CommandText = query;
                    cmd.Parameters.AddRange(parameters);

                    value = cmd.ExecuteScalar();
                }
                if (value == DBNull.Value || value == null) {
                    return default(T);
                }
                return (T)Convert.ChangeType(value, typeof(T));
            }
        }

        public int Execute(string query, params object[] parameters) {
            int executionResult = 0;
            lock (_lock) {
                string executeQuery = GenerateQuery(query, parameters);             

                using (SQLiteCommand cmd = new SQLiteCommand(Connection)) {
                    cmd.CommandText = executeQuery;

                    // Returns the number of rows the statement changed.
                    executionResult = cmd.ExecuteNonQuery();
                }

                return executionResult;
            }
        }

        [Obsolete("this function is not secured -> use function ExecuteReaderSecure")]
        public IEnumerable<NameValueCollection> ExecuteReader(string query, params object[] parameters) {
            lock (_lock) {
                // All rows are copied before the lock is released, so the reader is closed by the
                // time the caller enumerates.
                List<NameValueCollection> ValueList = new List<NameValueCollection>();

                string executeQuery = GenerateQuery(query, parameters);             

                using (SQLiteCommand cmd = new SQLiteCommand(Connection)) {
                    cmd.CommandText = executeQuery;
                    using (SQLiteDataReader Reader = cmd.ExecuteReader()) {
                        while (Reader.Read()) {
                            ValueList.Add(GetValues(Reader));
                        }
                    }
                }

                return ValueList;
            }
        }

        public IEnumerable<NameValueCollection> ExecuteReaderSecure(string query, params SQLiteParameter[] parameters) {
            lock (_lock) {
                List<NameValueCollection> ValueList = new List<NameValueCollection>();
                using (SQLiteCommand cmd = new SQLiteCommand(Connection)) {
                    // Simple usage
                    cmd.CommandText = query;
                    cmd.Parameters.AddRange(parameters);
                    using (SQLiteDataReader Reader = cmd.ExecuteReader()) {
                        while (Reader.Read()) {
                            ValueList.Add(GetValues(Reader));
                        }
                    }
                }

                return ValueList;
            }
        }


        /// <summary>
        /// The text of each column of the current row, as System.Data.SQLite's GetValues gave it.
        /// </summary>
        private static NameValueCollection GetValues(SQLiteDataReader reader) {
            var values = new NameValueCollection(reader.FieldCount);
            for (int i = 0; i < reader.FieldCount; i++) {
                object value = reader.GetValue(i);
                // NULL becomes null and bool becomes "1" or "0". Other values use the invariant
                // culture, so 1.5 is always "1.5". Repeated column names are merged by
                // NameValueCollection under one key.
                values.Add(reader.GetName(i), value is DBNull ? null : value is bool b ? (b ? "1" : "0") : Convert.ToString(value, CultureInfo.InvariantCulture));
            }
            return values;
        }

        /// <summary>
        /// Generates a parameter-filled query.
        /// </summary>
        /// <param name="query">The query.</param>
        /// <param name="parameters">The parameters.</param>
        /// <returns></returns>
        private string GenerateQuery(string query, params object[] parameters) {
            // A null array leaves the query text untouched.
            return parameters == null ? query : string.Format(query, parameters);

        }

        /// <summary>
        /// Opens the connection the first time it is needed, and again after Dispose or a close.
        /// </summary>
        private SQLiteConnection Connection {
            get {
                if (_connection == null) {
                    _connection = new SQLiteConnection(_connectionString);
                }

                if (_connection.State == System.Data.ConnectionState.Closed) {
                    _connection.Open();
                }

                return _connection;
            }
        }

        public void BeginTransaction()
        {
            // The transaction stays in _transaction until CommitTransaction or RollbackTransaction
            // is called.
            _transaction = Connection.BeginTransaction();
        }

        public void CommitTransaction()
        {
            // Without BeginTransaction, commit only logs an error and returns.
            if (_transaction == null)
            {
                CallbackLogManager.Instance.ErrorFormat(typeof(SQLiteDB), "Unable to commit the transaction cause the transaction is null");
                return;
            }

            _transaction.Commit();
        }

        public void RollbackTransaction()
        {
            if (_transaction == null)
            {
                CallbackLogManager.Instance.ErrorFormat(typeof(SQLiteDB), "Unable to rollback the transaction cause the transaction is null");
                return;
            }

            _transaction.Rollback();
        }
    }
}
