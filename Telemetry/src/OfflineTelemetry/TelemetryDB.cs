/*
 * Wraps a SQLite file named after the given name in a fixed folder under ProgramData, opening a
 * new SQLiteDB connection for every operation. The constructor builds the connection string,
 * creates the folder, file and table when the file is missing, and removes an older .sdf file of
 * the same name. PersistentTelemetry uses it to add, read one, delete one, delete a batch and
 * count stored requests.
 */
using System;
using System.Collections.Generic;
using SQLiteParameter = Mono.Data.Sqlite.SqliteParameter;
using System.IO;
using System.Linq;
using EPNetAssemblyResolver;
using ValteTra.Core;
using ValteTra.Helper;
using ValteTra.Helper.Log;

namespace Telemetry.OfflineTelemetry
{
    internal class TelemetryDB
    {
        private static readonly string _directory;
        internal static readonly ILog logger = CallbackLogManager.Instance;
        internal static readonly Type source = typeof(TelemetryDB);
        private static string _connectionString;

        /// <summary>
        /// Registers the SQLite library folder with the assembly resolver before any instance opens
        /// a connection.
        /// </summary>
        static TelemetryDB()
        {
            _directory = Environment.ExpandEnvironmentVariables(@"%ProgramData%\CheckPoint\TPCommon");
            AssemblyResolver.AddDirectory(Paths.SQLiteLibraryPath);
        }

        public TelemetryDB(string dbName)
        {
            // Example: a process named host gives host.db inside _directory.
            var path = Path.Combine(_directory, String.Concat(dbName, ".db"));
            _connectionString = GetConnectionString(path);
            InitDB(path);
            TryDeleteDeprecatedDB(dbName);
        }

        public void AddTelemetryEntry(string telemetryEntry)
        {
            using (var db = new SQLiteDB(_connectionString))
            {
                var entryParam = new SQLiteParameter
                {
                    ParameterName = "@Entry",
                    DbType = System.Data.DbType.String,
                    Value = telemetryEntry
                };

                db.ExecuteScalarSecure<int>(SQLCommands.AddEntry, entryParam);
            }
            // The count in this debug line comes from a second connection opened by GetCount after
            // the insert's connection is disposed.
            logger.Debug(source,
                string.Format("AddTelemetryEntry. current size: {0}", GetCount()));
        }

        public void DeleteTelemetryEntry(OfflineTelemetry entry)
        {
            SQLiteParameter idParam = new SQLiteParameter("@ID", System.Data.DbType.Int32)
            {
                Value = entry.Id.ToString()
            };

            using (var db = new SQLiteDB(_connectionString))
            {
                db.ExecuteScalarSecure<int>(SQLCommands.DeleteEntry, idParam);
            };

            logger.Debug(source,
                string.Format("DeleteTelemetryEntry. current size: {0}", GetCount()));
        }

        /// <summary>
        /// Removes up to numberToDelete rows chosen by the LIMIT subquery; the log reports the
        /// requested number, not the rows actually removed.
        /// </summary>
        public void DeleteOldestTelemetryEntries(int numberToDelete)
        {
            SQLiteParameter limitParam = new SQLiteParameter("@Limit", System.Data.DbType.Int32) { Value = numberToDelete };
            using (var db = new SQLiteDB(_connectionString))
            {
                db.ExecuteScalarSecure<int>(SQLCommands.DeleteOldestEntries, limitParam);
            };

            logger.Info(source,
                string.Format("DeleteOldestTelemetryEntries. Deleted {0} records", numberToDelete));
        }

        public OfflineTelemetry GetTelemetryEntry()
        {
            IEnumerable<System.Collections.Specialized.NameValueCollection> rows;
            using (var db = new SQLiteDB(_connectionString))
            {
                rows = db.ExecuteReader(SQLCommands.GetEntry);
            }

            // Returns null when the table is empty; otherwise it returns the one row from GetEntry
            // with its Id parsed to int.
            if (rows.Count() != 0)
            {
                var row = rows.FirstOrDefault();
                return new OfflineTelemetry
                {
                    Id = int.Parse(row["Id"]),
                    TelemetryEntry = row["TelemetryEntry"]
                };
            }

            return null;
        }

        public int GetCount()
        {
            using (var db = new SQLiteDB(_connectionString))
            {
                // COUNT(*) gives the number of stored requests, read as an int.
                return db.ExecuteScalarSecure<int>(SQLCommands.GetCount);
            };
        }

        private string GetConnectionString(string path)
        {
            return string.Format(@"Data Source = {0}", path);
        }

        /// <summary>
        /// The table is created only together with a new file, so an existing file is used as it
        /// is, without checking its schema.
        /// </summary>
        private void InitDB(string path)
        {
            if (!Directory.Exists(_directory))
            {
                Directory.CreateDirectory(_directory);
            }
            if (!File.Exists(path))
            {
                SQLiteDB.Create(path);
                using (var db = new SQLiteDB(_connectionString))
                {
                    db.Execute(SQLCommands.CreateTable);
                }
            }
        }

        private void TryDeleteDeprecatedDB(string dbName)
        {
            // Previous versions of the EP offline telemetry used an SDF database.
            // Those databases are no longer needed as we migrated to SQLite.
            // There's a possibility them being locked by previous EP components, hence we don't barf upon a deletion exception.
            var deprecatedDBPath = Path.Combine(_directory, String.Concat(dbName, ".sdf"));
            if (File.Exists(deprecatedDBPath))
            {
                try
                {
                    File.Delete(deprecatedDBPath);
                }
                catch (Exception ex)
                {
                    logger.WarnFormat(source, "Could not delete previous offline db {0} : {1}", dbName, ex.Message);
                }
            }
        }
    }
}
