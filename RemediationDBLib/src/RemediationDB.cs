/*
 * Manages the single SQLite file RemediationDB.db under the directory passed to Initialize. It
 * creates the file and its tables, writes the schema version and, on Windows, grants the built-in
 * Users group full control. If the version query fails, it backs up the damaged file and recreates
 * the database once. The paths, connection string and repair state are static and shared by every
 * caller, so Initialize must run before any other member. Each query helper opens a short-lived
 * RemediationDBContext, runs one named SQL command and parses the id columns into Int64 values,
 * while the instance methods hand insert, load and update work to Request objects.
 */
using System;
using System.Collections;
using System.IO;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Data.Linq;
using System.Linq;
using RemediationCommon.Misc;
using ValteTra.Core;
using ValteTra.Helper;
using ValteTra.Helper.Log;
using RemediationServiceContractLib;
using Telemetry;
using RemediationCommon;
using RemediationCommon.Types;

namespace RemediationDBLib
{
    public class RemediationDB : IDisposable
    {
        /// <summary>
        /// Schema version this code writes. DbUpdateNeeded compares the stored version against it.
        /// </summary>
        private const int _currentDbVersion = 3;

        private static string _dbDirectory;
        private static string _dbBackupDirectory;
        private static string _dbCorruptedBackupDirectory;
        private static string _connectionString;

        /// <summary>
        /// Process-wide repair progress. It moves from None to Recreate to CannotHandle and is
        /// never reset, so at most one recreate happens per process.
        /// </summary>
        private static DBRepairOperation dbRepairState = DBRepairOperation.None;

        private static Type _source = typeof(RemediationDB);

        /// <summary>
        /// Creates the database file when it is missing and deletes the legacy .sdf file only in
        /// that case. Table creation and the version insert run on every call, whether or not the
        /// file already existed.
        /// </summary>
        public static void CreateDbIfNotExist()
        {
            string dbPath = Path.Combine(_dbDirectory, "RemediationDB.db");

            if (!File.Exists(dbPath))
            {
                SQLiteDB.Create(dbPath);

                // A failure to delete the legacy file is only logged, so the new database stays
                // usable.
                try
                {
                    string oldDbPath = Path.Combine(_dbDirectory, "RemediationDB.sdf");

                    if (File.Exists(oldDbPath))
                    {
                        File.Delete(oldDbPath);
                    }
                }
                catch (Exception ex)
                {
                    Loghelper.Instance.Error(typeof(RemediationDB), string.Format("Failed to delete old DB: {0}", ex.Message));
                }
            }

            try
            {
                using (var context = new RemediationDBContext())
                {
                    context.CreateTables();
                    SetDbVersion(context);
                }
            }
            catch (Exception ex)
            {
                Loghelper.Instance.ErrorFormat(typeof (RemediationDB), "Failure in CreateDbIfNotExist: {0}", ex.Message);
                throw;
            }
        }

        public static void DeleteDatabase()
        {
            string dbPath = Path.Combine(_dbDirectory, "RemediationDB.db");
            File.Delete(dbPath);
        }


        /// <summary>
        /// Returns true when the stored version is below 3, for example a stored 2 gives true. When
        /// a repair happened during this process, it also posts a success telemetry event.
        /// </summary>
        private static bool DbUpdateNeeded(out int localVersion)
        {
            localVersion = GetDBVersion();
            if (WasDBRepaired())
            {
                EPTelemetry.Instance.PostTelemetry(TelemetryStability.Remediation_DatabaseRepairSucceeded, "", "", dbRepairState.ToString(), "", "", "");
            }

            return (localVersion < _currentDbVersion);
        }

        /// <summary>
        /// Reads the version row from MetaDataInfo. On the first failure it recreates the database
        /// and calls itself once more. A second failure sets the state to CannotHandle and
        /// rethrows, which stops the recursion.
        /// </summary>
        private static int GetDBVersion()
        {
            try
            {
                using (var context = new RemediationDBContext())
                {
                    return context.ExecuteScalar<int>(SQLCommands.GetDBVersion, (int)MetadataInfoType.DbVersion);
                }
            }
            catch (Exception ex)
            {
                CallbackLogManager.Instance.InfoFormat(_source, "SQLite Error querying DB table MetaDataInfo: {0}, Handling phase: {1}", ex.ToString(), dbRepairState.ToString());
                
                // None becomes Recreate, so a recreate is attempted. Any earlier state becomes
                // CannotHandle, which skips the recreate.
                DBRepairOperation operation = SetRepairState();

                if (operation == DBRepairOperation.Recreate)
                {
                    RecreateDB();
                    return GetDBVersion();
                }

                CallbackLogManager.Instance.ErrorFormat(_source, "Could not repair or recreate the DB ");
                //propagate the first exception and hope it'll be handled by its parent
                throw ex;
            }
        }

        #region DB handling

        public static bool WasDBRepaired()
        {
            return dbRepairState != DBRepairOperation.None;
        }

        public DBRepairOperation GetRepairState()
        {
            return dbRepairState;
        }

        /// <summary>
        /// Sets the DB repair state
        /// </summary>
        /// <returns>The newly set state</returns>
        private static DBRepairOperation SetRepairState()
        {


            if (dbRepairState == DBRepairOperation.None)
            {
                dbRepairState = DBRepairOperation.Recreate;
            }
            else
            {
                dbRepairState = DBRepairOperation.CannotHandle;
            }

            return dbRepairState;
        }

        /// <summary>
        /// Order matters: the damaged file is copied aside before it is deleted, and a fresh file
        /// with tables and version is created before permissions are applied to it.
        /// </summary>
        private static void RecreateDB()
        {
            CallbackLogManager.Instance.ErrorFormat(_source, "Backing up the corrupted DB to {0}", _dbCorruptedBackupDirectory);
            CorruptedBackup();
            CallbackLogManager.Instance.ErrorFormat(_source, "Creating a new DB");
            DeleteDatabase();
            CreateDbIfNotExist();
            SetDbFullControlToUsers();
        }

        private static void SetDbVersion(RemediationDBContext context)
        {
            context.Execute(SQLCommands.InsertDBVersion, (int)MetadataInfoType.DbVersion, _currentDbVersion.ToString());
        }

        /// <summary>
        /// On Windows, makes sure the built-in Users group has an Allow FullControl rule on the
        /// database file, or on the given path. The rule is added only when none already exists.
        /// </summary>
        internal static void SetDbFullControlToUsers(string path = null)
        {
            var updated = false;

            // Unix has no Windows ACLs: the file keeps the permissions it was created with.
            if (EnvironmentHelper.IsUnix)
            {
                return;
            }

            if (path == null)
            {
                path = Path.Combine(_dbDirectory, "RemediationDB.db");
            }

            // Both explicit and inherited rules are read, and each identity is translated to a SID
            // so that the Users group is matched regardless of its localized account name.
            var fSecurity = File.GetAccessControl(path, System.Security.AccessControl.AccessControlSections.Access);
            var rules = fSecurity.GetAccessRules(true, true, typeof(System.Security.Principal.NTAccount));
            foreach (System.Security.AccessControl.AuthorizationRule rule in rules)
            {
                var sid = (System.Security.Principal.SecurityIdentifier)rule.IdentityReference.Translate(typeof(System.Security.Principal.SecurityIdentifier));
                if (sid.IsWellKnown(System.Security.Principal.WellKnownSidType.BuiltinUsersSid))
                {
                    var fsar = rule as System.Security.AccessControl.FileSystemAccessRule;
                    // Only an exact FullControl Allow rule counts as present. A Users rule with
                    // narrower rights, or a Deny rule, still leads to the new rule below.
                    if (fsar != null && fsar.FileSystemRights == System.Security.AccessControl.FileSystemRights.FullControl && fsar.AccessControlType == System.Security.AccessControl.AccessControlType.Allow)
                    {

                        updated = true;
                        break;
                    }
                }
            }

            if (!updated)
            {
                var identity = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null);
                var accessRule = new System.Security.AccessControl.FileSystemAccessRule(identity, System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.AccessControlType.Allow);

                // SetAccessRule replaces any existing Allow rules for the Users SID with this one
                // before the ACL is written back.
                fSecurity.SetAccessRule(accessRule);
                
                File.SetAccessControl(path, fSecurity);
            }
        }

        /// <summary>
        /// Copies the live file into the backup directory and overwrites any earlier copy. Failures
        /// are logged and not thrown.
        /// </summary>
        private static void Backup()
        {
            try
            {
                Directory.CreateDirectory(_dbBackupDirectory);
                File.Copy(Path.Combine(_dbDirectory, "RemediationDB.db"), Path.Combine(_dbBackupDirectory, "RemediationDB.db"), true);
            }
            catch (Exception ex)
            {
                CallbackLogManager.Instance.ErrorFormat(_source, "Error creating a backup for {0}", ex.Message);
            }
        }

        /// <summary>
        /// The first corrupted file is kept as OriginalRemediationDB.db. Every later corruption
        /// overwrites LastRemediationDB.db, so the original copy survives repeated failures.
        /// </summary>
        private static void CorruptedBackup()
        {
            try
            {
                Directory.CreateDirectory(_dbCorruptedBackupDirectory);
                //If a corrupted backup has not been saved yet, copy the original file.
                if (File.Exists(Path.Combine(_dbCorruptedBackupDirectory, "OriginalRemediationDB.db")))

                {
                    //copy the new corrupted file to the backup folder. copy to a file with prefix "Last" in the name.
                    File.Copy(Path.Combine(_dbDirectory, "RemediationDB.db"), Path.Combine(_dbCorruptedBackupDirectory, "LastRemediationDB.db"), true);
                }
                else
                {
                    File.Copy(Path.Combine(_dbDirectory, "RemediationDB.db"), Path.Combine(_dbCorruptedBackupDirectory, "OriginalRemediationDB.db"), true);
                }
            }
            catch (Exception ex)
            {
                CallbackLogManager.Instance.ErrorFormat(_source, "Error creating a corruption backup for {0}", ex.Message);
            }
        }

        /// <summary>
        /// This method is used to roll back the DB to the instance before a failed migration ((e.g. a crash in the midst of the update)
        /// </summary>
        private static void TryRollback()
        {
            try
            {
                File.Copy(Path.Combine(_dbBackupDirectory, "RemediationDB.db"), Path.Combine(_dbDirectory, "RemediationDB.db"), true);
            }
            catch (Exception ex)
            {
                LogExceptionTelemetryExtension.Error(CallbackLogManager.Instance, _source, "Failed rolling back database", ex, TelemetryStability.Remediation_DatabaseRollbackFailed);
            }
        }

        /// <summary>
        /// Removes the whole backup directory. Failures are only logged.
        /// </summary>
        private static void TryDeleteBackup()
        {
            try
            {
                DirectoryHelper.ForceDeleteDirectory(_dbBackupDirectory, false);
            }
            catch (Exception ex)
            {
                CallbackLogManager.Instance.ErrorFormat(_source, "Could not delete database backup: {0}", ex.Message);
            }
        }
        #endregion DB handling


        /// <summary>
        /// The connection string uses read-committed isolation, pooling with at most 100
        /// connections and WAL journaling. It must be set before any RemediationDBContext is
        /// constructed.
        /// </summary>
        public static void Initialize(string dbDirectory, string dbBackupDirectory, string dbCorruptedBackupDirectory)
        {
            _connectionString = String.Format("default isolationlevel=ReadCommitted;Data Source = {0};Version=3;Pooling=True;Max Pool Size=100; journal mode=WAL;", Path.Combine(dbDirectory, "RemediationDB.db"));
            RemediationDBContext.SetConnectionString(_connectionString);

            _dbDirectory = dbDirectory;
            _dbBackupDirectory = dbBackupDirectory;
            _dbCorruptedBackupDirectory = dbCorruptedBackupDirectory;
        }

        ~RemediationDB()
        {
        }

        // implement IDisposable
        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Creates the database if needed and then sets its permissions. Initialize must already
        /// have set the paths.
        /// </summary>
        public static void ConfigureDB()
        {
            CreateDbIfNotExist();
            SetDbFullControlToUsers();
        }

        public void AddRequest<T>(T request) where T : Request
        {
            request.AddRequest();
        }

        /// <summary>
        /// Loads only the base Request row. GetRequestById throws RequestIDNotFoundException when
        /// the id has no row.
        /// </summary>
        public void GetRequest(long id, out Request request)
        {
            request = new Request();
            request.GetRequestById(id);
        }

        public void GetQuarantine(long id, out Quarantine quarantine)
        {
            quarantine = new Quarantine();
            quarantine.GetRequestById(id);
        }

        /// <summary>
        /// Builds a Request carrying just the id, status and the two times. A null time is stored
        /// as 0.
        /// </summary>
        public void UpdateRequestStatusAndSubmit(RequestInfo requestInfo)
        {
            var request = new Request()
            {
                Id = requestInfo.RequestId,
                CompletedTime = requestInfo.CompletedTime,
                ReceivedTime = requestInfo.ReceivedTime,
                Status = requestInfo.Status
            };
            request.UpdateRequest();
        }

        public void UpdateRequestStatus(long requestId, RequestStatus status)
        {
            using (var context = new RemediationDBContext())
            {
                context.Execute(SQLCommands.UpdateRequestStatus, (int)status, requestId);
            }
        }

        /// <summary>
        /// Returns requests whose status matches the command's three status parameters. Each row is
        /// turned into a Request through InitializeRequest.
        /// </summary>
        public static IList<Request> GetUnfinishedRequests()
        {
            using (var context = new RemediationDBContext())
            {
                var entries = context.ExecuteReader(SQLCommands.GetUnfinishedRequests, (int)RequestStatus.InProgress,
                                                    (int)RequestStatus.Pending, (int)RequestStatus.Pending);
                var requests = new List<Request>(entries.Count());
                foreach (var entry in entries)
                {
                    var request = new Request();
                    request.InitializeRequest(entry);

                    requests.Add(request);
                }

                return requests;
            }
        }

        public static Int64[] GetRequestsList()
		{
            using (var context = new RemediationDBContext())
            {
                var entries = context.ExecuteReader(SQLCommands.GetRequestIds);
                return entries.Select(e => Int64.Parse(e["Id"])).ToArray();
            }
        }

        public static Int64[] GetRequestsList(DateTime fromTime)
        {
            using (var context = new RemediationDBContext())
            {
                // The cutoff is passed as Unix time to match how request times are stored.
                var entries = context.ExecuteReader(SQLCommands.GetRequestIdsFromTime, fromTime.ToUnixTime());
                return entries.Select(e => Int64.Parse(e["Id"])).ToArray();
            }
        }

        public static Int64[] GetQuarantineList() {
            using (var context = new RemediationDBContext()) {
                var entries = context.ExecuteReader(SQLCommands.GetQuarantineIds);
                return entries.Select(e => Int64.Parse(e["RequestId"])).ToArray();
            }
        }

        public static Int64[] GetNotDeletedQuarantineList() {
            using (var context = new RemediationDBContext()) {
                var entries = context.ExecuteReader(SQLCommands.GetNotDeletedQuarantineIds);
                return entries.Select(e => Int64.Parse(e["RequestId"])).ToArray();
            }

        }

        /// <summary>
        /// Returns -1 when the count query does not yield exactly one row. Otherwise it parses the
        /// "count" column.
        /// </summary>
        public static Int64 GetNumberOfNotDeletedQuarantineFiles() {
            using (var context = new RemediationDBContext()) {
                var entries = context.ExecuteReader(SQLCommands.GetNumberOfNotDeletedQuarantines);
                if (entries.Count() != 1)
                    return -1;
                return Int64.Parse(entries.First()["count"]);
            }
        }

        public static Int64[] GetQuarantineListByIncidentId(string incidentId) {
            using (var context = new RemediationDBContext()) {
                var entries = context.ExecuteReader(SQLCommands.GetQuarantineListByIncidentId, incidentId);
                return entries.Select(e => Int64.Parse(e["Id"])).ToArray();
            }

        }

        /// <summary>
        /// Reads every quarantine row and filters it in code with PathHelper.IsSame, so matching
        /// follows that helper's path comparison. It returns an empty array when nothing matches.
        /// </summary>
        public static Int64[] GetQuarantineListByPath(string path)
        {
            using (var context = new RemediationDBContext())
            {
                var entries = context.ExecuteReader(SQLCommands.GetQuarantineRequestIds);
                var listRequests = new List<Int64>();
                foreach (var entry in entries)
                {
                    if (PathHelper.IsSame(path, entry["FilePath"]))
                        listRequests.Add(Int64.Parse(entry["RequestId"]));
                }
                return listRequests.ToArray();
            }
        }

        public static List<IdAndArchivePath> GetIdAndPathUndeletedQuarantines() {
            var listRequests = new List<IdAndArchivePath>();
            IEnumerable<NameValueCollection> entries;
            using (var context = new RemediationDBContext()) {
                entries = context.ExecuteReader(SQLCommands.GetQuarantineIDAndArchivePathNonDeletedQuarantines);
            }
            foreach (var entry in entries) {
                listRequests.Add(new IdAndArchivePath(){RequestId = Int64.Parse(entry["RequestId"]),ArchivePath = entry["ArchivePath"]});
            }
            return listRequests;
        }

        public static Int64[] GetQuarantineListByMD5(Binary md5)
        {
            using (var context = new RemediationDBContext())
            {
                // The MD5 bytes are passed as a hex string.
                var entries = context.ExecuteReader(SQLCommands.GetQuarantineIdsByMd5, StringHelper.ByteArrayToHexString(md5.ToArray()));
                return entries.Select(e => Int64.Parse(e["RequestId"])).ToArray();
            }
        }

        public static Int64[] GetProcessTerminations(string incidentId)
        {
            using (var context = new RemediationDBContext())
            {
                var entries = context.ExecuteReader(SQLCommands.GetTerminationListByIncidentId, incidentId);
                return entries.Select(e => Int64.Parse(e["Id"])).ToArray();
            }
        }

        /// <summary>
        /// Maps the request type to the table name the command queries. Any other type returns null
        /// instead of an empty array, so callers must check for null.
        /// </summary>
        public static Int64[] GetListByClientIncidentAndType(string incidentId, ClientIdentifier clientID, RequestType type)
        {
            using (var context = new RemediationDBContext())
            {
                string entityName = String.Empty;

                switch (type)
                {
                    case RequestType.Delete:
                        entityName = "DeletionRequest";
                        break;
                    case RequestType.Quarantine:
                        entityName = "Quarantine";
                        break;
                    case RequestType.Restore:
                        entityName = "RestorationRequest";
                        break;
                    case RequestType.DeleteQuarantinedFile:
                        entityName = "QuarantinedFileDeletionRequest";
                        break;
                    case RequestType.Terminate:
                        entityName = "ProcessTerminationRequest";
                        break;
                    default:
                        return null;
                }

                var entries = context.ExecuteReader(SQLCommands.GetListByIncidentAndClientID, entityName, incidentId, (Int32)clientID);
                return entries.Select(e => Int64.Parse(e["Id"])).ToArray();
            }

        }

        public static Int64 GetQuarantineSize()
        {
            using (var context = new RemediationDBContext())
            {
                return context.ExecuteScalar<Int64>(SQLCommands.CalculateSizeOfArchive);
            }
        }

        public static List<Int64> GetQuarantineExpiredIds(int daysExpirationNumber)
        {
            using (var context = new RemediationDBContext())
            {
                // The cutoff is based on local time. With 30, only quarantines older than 30 days
                // before now are returned.
                var pastDate = DateTime.Now.AddDays(-1 * daysExpirationNumber);
                var entries = context.ExecuteReader(SQLCommands.GetQuarantineExpiredIds, pastDate.ToUnixTime());
                return new List<Int64>(entries.Select(e => Int64.Parse(e["RequestId"])).ToArray());
            }
        }

        /// <summary>
        /// Lazily yields ids in the command's order until the running archive size exceeds the
        /// quota. Each id is yielded before its size is added, so the entry that crosses the limit
        /// is included. With a quota of 100 and sizes 60, 50 and 40, it yields two ids: the sum 110
        /// passes 100 after the second. The context stays open until enumeration ends or is
        /// disposed.
        /// </summary>
        public static IEnumerable<Int64> GetQuarantineListByQuota(Int64 quotaInBytes)
        {
            using (var context = new RemediationDBContext())
            {
                var entries = context.ExecuteReader(SQLCommands.GetQuarantineIdsByQuota);
                ulong sum = 0;
                foreach (var entry in entries)
                {
                    yield return Int64.Parse(entry["RequestId"]);
                    var size = ulong.Parse(entry["ArchiveSize"]);
                    sum += size;
                    if ((Int64)sum > quotaInBytes)
                        break;
                }
            }
        }
    }
}
