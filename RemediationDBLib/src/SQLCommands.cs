using System;
using RemediationServiceContractLib;


namespace RemediationDBLib
{
    public static class SQLCommands
    {
        /// <summary>
        /// The tables 
        /// </summary>
        public static readonly string TableSchema = 
            //Request Table
                            "CREATE TABLE IF NOT EXISTS Request(\n" +
                                "Id bigint PRIMARY KEY NOT NULL, \n" +

                                //thrifty rpc info 
                                "ClientId INTEGER NOT NULL, \n" +
                                "IncidentId TEXT, \n" +
                                
                                //request info
                                "Type INTEGER NOT NULL, \n" +
                                "Status INTEGER NOT NULL, \n" +
                                "DateTime INTEGER NOT NULL, \n" +
                                "ReceivedTime INTEGER, \n" +
                                "CompletedTime INTEGER);\n" +


                            //DeletionRequest Table
                            "CREATE TABLE IF NOT EXISTS DeletionRequest (\n" +
                                "RequestId bigint, \n" +
                                "FilePath TEXT, \n" +
                                "IgnoreReputation BOOLEAN NOT NULL, \n" +
                                "PRIMARY KEY(RequestId), " +
                                "FOREIGN KEY(RequestId) REFERENCES Request(Id));" +


                            //Quarantine Table
                            "CREATE TABLE IF NOT EXISTS Quarantine ( \n" +
                                "RequestId bigint, \n" +
                                "ArchivePath TEXT, \n" +
                                "ArchiveSize NUMERIC NOT NULL, \n" +
                                "Md5 TEXT, \n" +
                                "Size NUMERIC NOT NULL, \n" +
                                "Attributes INTEGER NOT NULL,\n" +
                                "LastModificationTime INTEGER NOT NULL, \n" +
                                "MachineName TEXT, \n" +


                                "RestoreId bigint, \n" +
                                "DeleteId bigint, \n" +

                                "PRIMARY KEY(RequestId), \n" +
                                "FOREIGN KEY(RequestId) REFERENCES Request(Id));\n" +

                             //MetaData Table
                             "CREATE TABLE IF NOT EXISTS MetaDataInfo ( \n" +
                                "Key INTEGER NOT NULL, \n" +
                                "Value TEXT, \n" +
                                "PRIMARY KEY(Key));\n" +

                             //ProcessTerminationRequest table
                             "CREATE TABLE IF NOT EXISTS ProcessTerminationRequest ( \n" +
                                "RequestId bigint,\n" +
                                "Pid bigint NOT NULL, \n" +
                                "Path TEXT, \n" +
                                "CreationTime bigint NOT NULL, \n" +
                                "IgnoreReputation BOOLEAN NOT NULL, \n" +
                                "PRIMARY KEY(RequestId,Pid), \n" +
                                "FOREIGN KEY(RequestId) REFERENCES Request(Id));\n" +

                             //QuarantinedFileDeletionRequest
                             "CREATE TABLE IF NOT EXISTS QuarantinedFileDeletionRequest ( \n" +
                                "RequestId bigint, \n" +
                                "QuarantineId bigint NOT NULL, \n" +
                                "PRIMARY KEY(RequestId),  \n" +
                                "FOREIGN KEY(RequestId) REFERENCES Request(Id));\n" +

                            //QuarantineRequest
                            "CREATE TABLE IF NOT EXISTS QuarantineRequest ( \n" +
                                "RequestId bigint, \n" +
                                "FilePath TEXT,\n" +
                                "IsFileStream BOOLEAN NOT NULL,\n" +
                                "PRIMARY KEY(RequestId), \n" +
                                "FOREIGN KEY(RequestId) REFERENCES Request(Id));\n" +

                            //RestorationRequest
                            "CREATE TABLE IF NOT EXISTS RestorationRequest ( \n" +
                                "RequestId bigint, \n" +
                                "QuarantineId bigint NOT NULL, \n" +
                                "CustomRestorePath TEXT, \n" +
                                "PRIMARY KEY(RequestId),  \n" +
                                "FOREIGN KEY(RequestId) REFERENCES Request(Id));";

       /// <summary>
       /// The query for getting a request by its ID 
       /// the string arg is:
       /// 0 -> requestId 
       /// </summary> 
        public static readonly string GetRequestById =
            "SELECT * FROM Request WHERE Id = {0};";

        /// <summary>
        /// The query for getting all requests that are not marked as complete or cancelled.
        /// </summary>
        public static readonly string GetUnfinishedRequests =
            "SELECT * FROM Request where Status = {0} OR Status = {1} OR Status = {2};";

        /// <summary>
        /// Returns every request id with no filter and no ORDER BY, so callers must not rely on the
        /// row order.
        /// </summary>
        public static readonly string GetRequestIds =
            "SELECT Id FROM Request;";

        /// <summary>
        /// The comparison is strict: with {0} = 1000 a request received at 1001 is returned but one
        /// at 1000 is not. Rows whose ReceivedTime is NULL never match.
        /// </summary>
        public static readonly string GetRequestIdsFromTime =
            "SELECT Id FROM Request WHERE ReceivedTime > {0};";

       /// <summary>
       /// The query for getting a update a request in database 
       /// the string args are: 
       /// 0 -> status 
       /// 1 -> ReceivedTime
       /// 2 -> CompletedTime
       /// 3 -> requestId
       /// </summary> 
        public static readonly string UpdateRequest = 
            "UPDATE Request SET Status = {0}, ReceivedTime = {1}, CompletedTime = {2} WHERE Id = {3};";

       /// <summary>
        /// The query for updateing the status of a request 
        /// the string args are: 
        /// 0 -> new status 
        /// 1 -> requestId 
        /// </summary> 
        public static readonly string UpdateRequestStatus = 
            "UPDATE Request SET Status = {0} WHERE Id = {1};";


             /// <summary>
            /// Querry to get request ids based on IncidentId and ClientId
            /// string args are:
            /// 0 -> table name 
            /// 1 -> incidentId,
            /// 2 -> ClientId
            /// </summary>
            public static readonly string GetListByIncidentAndClientID =
              "SELECT Id FROM Request JOIN {0} ON {0}.RequestId = Request.Id WHERE IncidentId = \"{1}\" AND ClientId = \"{2}\";";

        /// <summary>
        /// The query for all the request ids in the quarantine table
        /// </summary> 
        public static readonly string GetQuarantineIds =
            "SELECT RequestId FROM Quarantine;";

        /// <summary>
        /// The query for lookups of the quarantine information for a given 
        /// Quarantine ID, which is executed only if they RequestId exists
        /// in the quarantine table
        /// 0 -> requestId 
        /// </summary> 
        public static readonly string GetQuarantineById =
            "SELECT * FROM Quarantine WHERE RequestId = {0};";
        
        /// <summary>
        /// The query for lookups of the quarantine request given 
        /// the RequestId
        /// 0 -> requestId 
        /// </summary> 
        public static readonly string GetQuarantineRequestById =
            "SELECT * FROM QuarantineRequest WHERE RequestId = {0};";


        /// <summary> 
        /// Lookup of the quarantine information for a remediation requests 
        /// where the DeleteId is null
        /// </summary> 
        public static readonly string GetNotDeletedQuarantineIds =
           "SELECT RequestId FROM Quarantine WHERE DeleteId IS NULL;";

        /// <summary> 
        /// Get the total number of quarantines so far 
        /// </summary> 
        public static readonly string GetNumberOfNotDeletedQuarantines =
           "SELECT COUNT(RequestId) As count from Quarantine where DeleteId IS NULL;";

        /// <summary> 
        /// The query for checking whether a quarantine belong to a incident id
        /// </summary> 
        public static readonly string GetQuarantineListByIncidentId = 
            "SELECT Id FROM Request JOIN Quarantine ON Request.Id = Quarantine.RequestId WHERE IncidentId = \"{0}\";";

        /// <summary>
        /// The query for all the quarantines in the quarantine table 
        /// </summary> 
        public static readonly string GetQuarantineRequestIds =
           "SELECT RequestId, FilePath FROM QuarantineRequest";

        /// <summary> 
        /// The query for all the quarantine info from the quarantine table where the delete time has not been set 
        /// </summary> 
        public static readonly string GetQuarantineIDAndArchivePathNonDeletedQuarantines =
            "SELECT RequestId, ArchivePath FROM Quarantine WHERE DeleteId IS NULL;";

        /// <summary>
        /// The query for search a quarantine by md5
        /// </summary> 
        public static readonly string GetQuarantineIdsByMd5 =
            "SELECT RequestId FROM Quarantine WHERE MD5 = \"{0}\";";

        /// <summary>
        /// The query for getting the size of the used space of the quarantine 
        /// </summary>
        public static readonly string CalculateSizeOfArchive =
           "SELECT SUM(ArchiveSize) FROM Quarantine WHERE DeleteId IS NULL;";

        /// <summary>
        /// The query for getting expired quarantine ids 
        /// the string args is: 
        /// 0 -> minimumTime 
        /// </summary> 
        public static readonly string GetQuarantineExpiredIds =
            "SELECT RequestId FROM Request JOIN Quarantine ON Request.Id = Quarantine.RequestId WHERE Quarantine.DeleteId IS NULL AND Request.DateTime < {0};";

        /// <summary>
        /// The query for getting all the not deleted quarantines ordered by request time 
        /// </summary>
        public static readonly string GetQuarantineIdsByQuota =
            "SELECT * FROM Request JOIN Quarantine ON Request.Id = Quarantine.RequestId WHERE Quarantine.DeleteId IS NULL ORDER BY Request.DateTime;";

        /// <summary>
        /// The query for updating the restore id in quarantine table
        /// the string args is: 
        /// 0 -> restoreId 
        /// 1 -> requestId
        /// </summary> 
        public static readonly string UpdateRestoreId =
            "UPDATE Quarantine SET RestoreId = {0} WHERE RequestId = {1};";

        /// <summary>
        /// The query for updating the restore id and delete id in quarantine table
        /// the string args are:
        /// 0 -> restoreId 
        /// 1 -> deleteId 
        /// 2 -> requestId 
        /// </summary> 
        public static readonly string UpdateRestoreAndDeleteIds =
            "UPDATE Quarantine SET RestoreId = {0}, DeleteId = {1} WHERE RequestId = {2};";

        /// <summary>
        /// The query for process termination lookup 
        /// the string arg is: 
        /// 0 -> requestId 
        /// </summary> 
        public static readonly string GetProcessTerminationRequestById =
            "SELECT * FROM ProcessTerminationRequest WHERE RequestId = {0};";

        /// <summary>
        /// The query for process termination list lookup based on incident id 
        /// the string arg is: 
        /// 0 -> incidentId 
        /// </summary> 
        public static readonly string GetTerminationListByIncidentId =
            "SELECT Id FROM Request JOIN ProcessTerminationRequest ON Request.Id = ProcessTerminationRequest.RequestId AND IncidentId = \"{0}\";";

        /// <summary>
        /// The query for deletion request lookup 
        /// the string arg is: 
        /// 0 -> requestId 
        /// </summary> 
        public static readonly string GetDeletionRequestById =
            "SELECT * FROM DeletionRequest WHERE RequestId = {0};";

        /// <summary>
        /// The query for quarantine deletion request lookup
        /// the string arg is: 
        /// 0 -> requestId 
        /// </summary> 
        public static readonly string GetQuarantinedFileDeletionRequestById =
            "SELECT * FROM QuarantinedFileDeletionRequest WHERE RequestId = {0};";


         /// <summary>
        /// The query for restoration lookup 
        /// the string arg is: 
        /// 0 -> requestId 
        /// </summary> 
        public static readonly string GetRestorationRequestById =
            "SELECT * FROM RestorationRequest WHERE RequestId = {0};";

        /// <summary>
        /// The metadatainfo query to set the database version
        /// 0 -> Key 
        /// 1 -> value 
        /// </summary> 
        public static readonly string InsertDBVersion =
            "INSERT OR IGNORE INTO MetaDataInfo (Key, Value) VALUES ({0}, \"{1}\");";

        /// <summary>
        /// 0 -> Keyor locatioin in the metadatainfo table
        /// </summary> 
        public static readonly string GetDBVersion =
            "SELECT Value FROM MetaDataInfo WHERE Key = {0};";


    }


}
