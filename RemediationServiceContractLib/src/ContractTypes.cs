/*
 * Declares the data contracts and enums exchanged with a duplex remediation service, and the
 * service and callback interfaces themselves. A client calls the one-way operations with a request
 * id of its own, and the outcome arrives later as a RequestInfo passed to the client's Notify
 * callback. The query operations return lists of ids through out parameters. Those ids can then be
 * resolved to full records with GetRequestById, GetQuarantineById or GetProcessTerminationById.
 * Enums marked with StringEnumConverter appear in Json.NET output as their member names rather
 * than their numbers.
 */
using System;
using System.Security.Principal;

namespace RemediationServiceContractLib
{
    /// <summary>
    /// Carries file hashes as strings into the remediation calls. It has no DataContract attribute,
    /// so the data contract serializer handles it by its default rules for plain types, which
    /// include public fields.
    /// </summary>
    public class TargetInfo
    {
        public string fileMD5;
        public string fileSha1;
    }
    /// <summary>
    /// One quarantine record. MD5 is raw bytes here, while GetQuarantineListByMD5 and TargetInfo
    /// take the hash as a string. RestoreId and DeleteId are nullable, so a record can hold no
    /// restore or delete request id.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public class Quarantine
    {
        [System.Runtime.Serialization.DataMember]
        public long Id { get; set; }
        [System.Runtime.Serialization.DataMember]
        public ClientIdentifier ClientId { get; set; }
        [System.Runtime.Serialization.DataMember]
        public DateTime DateTime { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string OriginalPath { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string ArchivePath { get; set; }
        [System.Runtime.Serialization.DataMember]
        public ulong ArchiveSize { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string Password { get; set; }
        [System.Runtime.Serialization.DataMember]
        public byte[] MD5 { get; set; }
        [System.Runtime.Serialization.DataMember]
        public ulong Size { get; set; }
        [System.Runtime.Serialization.DataMember]
        public System.IO.FileAttributes Attributes { get; set; }
        [System.Runtime.Serialization.DataMember]
        public DateTime LastModificationTime { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string IncidentId { get; set; }
        [System.Runtime.Serialization.DataMember]
        public long? RestoreId { get; set; }
        [System.Runtime.Serialization.DataMember]
        public long? DeleteId { get; set; }
    }
    [System.Runtime.Serialization.DataContract]
    public class Request
    {
        [System.Runtime.Serialization.DataMember]
        public long Id { get; set; }
        [System.Runtime.Serialization.DataMember]
        public ClientIdentifier ClientID { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string IncidentID { get; set; }
        [System.Runtime.Serialization.DataMember]
        public RequestType Type { get; set; }
        [System.Runtime.Serialization.DataMember]
        public RequestStatus Status { get; set; }
        [System.Runtime.Serialization.DataMember]
        public DateTime DateTime { get; set; }
        [System.Runtime.Serialization.DataMember]
        public DateTime? ReceivedTime { get; set; }
        [System.Runtime.Serialization.DataMember]
        public DateTime? CompletedTime { get; set; }
    }
    /// <summary>
    /// The payload of Notify, tying a RequestId to its Status, and to ErrorMessage when one is set.
    /// ReceivedTime and CompletedTime are nullable, so either can be absent.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public class RequestInfo
    {
        [System.Runtime.Serialization.DataMember]
        public long RequestId { get; set; }
        [System.Runtime.Serialization.DataMember]
        public long QuarantineId { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string IncidentId { get; set; }
        [System.Runtime.Serialization.DataMember]
        public ClientIdentifier ClientId { get; set; }
        [System.Runtime.Serialization.DataMember]
        public RequestStatus Status { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string ErrorMessage { get; set; }
        [System.Runtime.Serialization.DataMember]
        public DateTime? ReceivedTime { get; set; }
        [System.Runtime.Serialization.DataMember]
        public DateTime? CompletedTime { get; set; }
        [System.Runtime.Serialization.DataMember]
        public ulong Value { get; set; }
    }
    /// <summary>
    /// ProcessId is a long here, while TerminateProcess takes the pid as an int. It is paired with
    /// CreationTime, the same long the termination calls receive.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public class TerminatedProcess
    {
        [System.Runtime.Serialization.DataMember]
        public long Id { get; set; }
        [System.Runtime.Serialization.DataMember]
        public ClientIdentifier ClientId { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string IncidentId { get; set; }
        [System.Runtime.Serialization.DataMember]
        public long ProcessId { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string Path { get; set; }
        [System.Runtime.Serialization.DataMember]
        public long CreationTime { get; set; }
    }

    /// <summary>
    /// Json.NET writes these values by name, for example "UI" rather than 2, so renaming a member
    /// changes the JSON. The Description texts are display labels only; Master is shown as "All".
    /// </summary>
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum ClientIdentifier
    {
        [System.ComponentModel.Description("All")]
        Master = 0,
        [System.ComponentModel.Description("Internal")]
        Internal = 1,
        [System.ComponentModel.Description("Management UI")]
        UI = 2,
        [System.ComponentModel.Description("Anti Bot")]
        AB = 3,
        [System.ComponentModel.Description("Threat Emulation")]
        TE = 4,
        [System.ComponentModel.Description("Forensics")]
        EFR = 5,
        [System.ComponentModel.Description("Anti Malware")]
        AM = 6
    }
    /// <summary>
    /// Each value is a single bit, so values combine with OR. For example, OverwriteIfExists |
    /// DeleteQuarantinedFile is 3, and None (0) sets no option.
    /// </summary>
    [Flags]
    public enum FileRestoreFlags
    {
        None = 0,
        OverwriteIfExists = 1,
        DeleteQuarantinedFile = 2,
        CreateNewFileIfOriginalUnavailable = 4
    }

    /// <summary>
    /// Notify is one-way, so the service sends it without waiting for the client to handle it, and
    /// it must return void.
    /// </summary>
    public interface IRemediationClientCallback
    {
        [System.ServiceModel.OperationContract(IsOneWay = true)]
        void Notify(RequestInfo requestInfo);
    }
    /// <summary>
    /// CallbackContract makes the contract duplex, and SessionMode.Required demands a binding that
    /// supports sessions. ProtectionLevel asks for every message to be encrypted and signed.
    /// </summary>
    [System.ServiceModel.ServiceContract(
        CallbackContract = typeof(IRemediationClientCallback),
        SessionMode = System.ServiceModel.SessionMode.Required,
        ProtectionLevel = System.Net.Security.ProtectionLevel.EncryptAndSign)]
    public interface IRemediationService
    {
        [System.ServiceModel.OperationContract(IsOneWay = true)]
        void Subscribe();

        /// <summary>
        /// Because the call is one-way, it returns before the work is done, and its result is known
        /// only through Notify for the same requestId. The C# defaults apply at call sites that
        /// omit those arguments.
        /// </summary>
        [System.ServiceModel.OperationContract(IsOneWay = true)]
        void RemediateFile(long requestId, string path, RemediationType type, string incident_id, bool ignoreReputation = false, TargetInfo targetInfo=null);

        [System.ServiceModel.OperationContract(IsOneWay = true)]
        void RemediateFileStream(long requestId, string fileName, byte[] fileContent, string incident_id, TargetInfo targetInfo = null);

        [System.ServiceModel.OperationContract(IsOneWay = true)]
        void TerminateProcess(int pid, long creationTime, long requestId, string incident_id, bool ignoreReputation = false);

        [System.ServiceModel.OperationContract(IsOneWay = true)]
        void TerminateProcessByPath(string executable, long creationTime, long requestId, string incident_id, bool ignoreReputation = false, TargetInfo targetInfo = null);

        /// <summary>
        /// Unlike the operations around it, this one is request-reply: the caller blocks until the
        /// service answers, and faults reach the caller.
        /// </summary>
        [System.ServiceModel.OperationContract]
        void QuarantineImport(long requestId, string archivePath, bool changeOriginalPath = true);

        [System.ServiceModel.OperationContract(IsOneWay = true)]
        void RestoreFileFromQuarantine(long quarantineId, long requestId, string pathToRestore, FileRestoreFlags flags);

        [System.ServiceModel.OperationContract(IsOneWay = true)]
        void DeleteQuarantinedFileById(long quarantineId, long requestId);

        [System.ServiceModel.OperationContract(IsOneWay = true)]
        void DeleteAllQuarantinedFiles(long id);

        /// <summary>
        /// The ids it returns are meant to be passed to GetRequestById to fetch each Request.
        /// </summary>
        [System.ServiceModel.OperationContract]
        void GetRequestsList(out long[] ids);
        [System.ServiceModel.OperationContract]
        void GetQuarantineList(out long[] ids);
        [System.ServiceModel.OperationContract]
        void GetQuarantineListByIncidentId(string incidentId, out long[] ids);
        /// <summary>
        /// Returns a single long, not an array, despite the parameter name.
        /// </summary>
        [System.ServiceModel.OperationContract] 
        void GetNumberOfNotDeletedQuarantineFiles(out long ids);
        [System.ServiceModel.OperationContract]
        void GetQuarantineListByPath(string path, out long[] ids);
        [System.ServiceModel.OperationContract]
        void GetQuarantineListByMD5(string md5, out long[] ids);
        [System.ServiceModel.OperationContract]
        void GetProcessTerminationsByIncidentId(string incidentId, out long[] ids);

        /// <summary>
        /// Filters on three keys at once: incident, client and request type.
        /// </summary>
        [System.ServiceModel.OperationContract]
        void GetListFromDBByIncidentIDClientIDAndType(string incidentId, ClientIdentifier clientID, RequestType type, out long[] ids);

        [System.ServiceModel.OperationContract]
        void GetRequestById(long requestId, out Request request);
        [System.ServiceModel.OperationContract]
        void GetQuarantineById(long id, out Quarantine quarantine);
        /// <summary>
        /// Returns an array of records for one id.
        /// </summary>
        [System.ServiceModel.OperationContract]
        void GetProcessTerminationById(long id, out TerminatedProcess[] processes);
    }

    /// <summary>
    /// Every value is set explicitly, so reordering the members does not change the numbers behind
    /// existing values.
    /// </summary>
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum RequestType
    {
        Delete = 0,
        Quarantine = 1,
        Restore = 2,
        DeleteQuarantinedFile = 3,
        Terminate = 4,
        DeleteAllQuarantineFiles = 5
    }

    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum RemediationType
    {
        Backup = 0,
        Delete = 1,
        Quarantine = 2
    }

    /// <summary>
    /// Marked Obsolete, so any use produces a compiler warning. The service operations take
    /// ignoreReputation as a separate bool instead of this flag.
    /// </summary>
    [Flags,Obsolete]
    public enum QuarantineFlags
    {
        None = 0,
        QuarantineAndDelete = 0x01,
        IgnoreReputation = 0x02
    }

    /// <summary>
    /// Pending and InProgress are the only values that do not describe an end result. The rest
    /// report how a request ended, including partial and process-specific failures.
    /// </summary>
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum RequestStatus
    {
        Pending = 0,
        InProgress = 1,
        Success= 2, 
        Failure = 3, 
        Canceled = 4,
        FileNotExist = 5,
        ProcessNotExists = 6,
        RebootRequired = 7,
        FalsePositive = 8,
        PartialFailure = 9,
        FailedToTerminateProcess = 10
    }
}
