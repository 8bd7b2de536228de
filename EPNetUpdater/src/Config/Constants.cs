/*
 * Shared constants for the updater. They include the Product enum, whose names become per-product
 * folder names and predefined-version keys, and the download-center values with a SOAP request
 * template. They also hold registry subkey and value names, status and log texts with format
 * placeholders, and the key prefixes and file names that ConfigurationManager relies on.
 */
using System.ComponentModel;
using EPNetUpdater.Misc;

namespace EPNetUpdater.Config
{
    public class Constants
    {
        /// <summary>
        /// Product.ToString() serves as the folder name under DataDirectory and as the
        /// PredefinedVersions key; only SBA gets an empty folder root, in
        /// ConfigurationManager.GetProductRoot.
        /// </summary>
        public enum Product
        {
            /// <summary>
            /// Description holds each product's display text; only ABS carries ImageUpdate(true),
            /// and every other product is marked false.
            /// </summary>
            [ImageUpdate(false)]
            [Description("SBA Core")]
            SBA = 0,
            [ImageUpdate(false)]
            [Description("Browser Extension")]
            IE = 1,
            [ImageUpdate(false)]
            [Description("Behavioral Guard Signatures")]
            ATPS = 2,
            [ImageUpdate(false)]
            [Description("Cyber Security Technologies")]
            CST = 3,
            [ImageUpdate(false)]
            [Description("Static Analysis")]
            STA = 4,
            [ImageUpdate(true)]
            [Description("Antibot Signatures")]
            ABS = 5
        }

        public const string ApplicationName = "EPNetUpdater";
        public const string Log4netFile = "EPNetUpdater.log4net.config";

        public const string DC_DefaultProductVersion = "e80.70";
        public const string DC_WindowsOS = "Windows";
        public const string DC_SBAClientId = "110";
        public const string DC_Key = "YOUR_DC_KEY";
        public const string UpdateDefinitionStr = "UpdateDefinition_";
        public const string DC_Uri = "https://updates.vendor.example//WebService/services/DownloadMetaDataService";
        /// <summary>
        /// The {0} to {5} placeholders fill, in order, userID, userPassword, client, Product,
        /// Version and CertificateKey; the OS element is fixed to Windows, matching DC_WindowsOS.
        /// </summary>
        public const string DC_PostRequestXML = @"<?xml version=""1.0"" encoding=""UTF-8""?><soapenv:Envelope xmlns:soapenv=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""><soapenv:Body><ns1:getMetaData userID=""{0}"" userPassword=""{1}"" client=""{2}"" stn=""0"" xmlns:ns1=""urn:downloadcenter""><ns1:MetaData><ns1:Product>{3}</ns1:Product><ns1:Version>{4}</ns1:Version><ns1:OS>Windows</ns1:OS><ns1:FileType></ns1:FileType><ns1:CertificateKey>{5}</ns1:CertificateKey></ns1:MetaData></ns1:getMetaData></soapenv:Body></soapenv:Envelope>";
        
        /// <summary>
        /// These are relative subkey paths: EndPointRegistryPath and WeldeVelRegistryPath hold the
        /// same value, and the Updater, ServiceMsg and UpdaterMsg paths sit beneath it.
        /// </summary>
        public const string EndPointRegistryPath = @"WeldeVel\Endpoint Security";
        public const string UpdaterRegistryPath = @"WeldeVel\Endpoint Security\TPCommon\Updater";
        public const string WeldeVelRegistryPath = @"WeldeVel\Endpoint Security";
        /// <summary>
        /// Registry value names used under the subkeys above.
        /// </summary>
        public const string UpdaterExecutePathValueName = @"UpdaterExecutePath";
        public const string StatusRegistryName = @"Status";
        public const string StateRegistryName = "State";
        public const string ProductVersionRegistryName = @"ProductVersion";
        public const string UpdateDefinitionRegistryName = "UpdateVersion";
        public const string StoppingBladesRegistryName = "UpdatingBlades";
        public const string MsiInstallationRegistryName = "MsiInstallation";
        public const string ReleaseRegistryName = "ReleaseName";
        public const string LastWorkingProxyRegistryName = "LastWorkingProxy";

        public const string ServiceMsgRegistryPath = @"WeldeVel\Endpoint Security\TPCommon\Updater\ServiceMsg";
        public const string UpdaterMsgRegistryPath = @"WeldeVel\Endpoint Security\TPCommon\Updater\UpdaterMsg";
        public const string MessageRegistryName = "Message";
        /// <summary>
        /// Token forms of the EnvVariables names that SetProduct keeps pointing at the current
        /// product's Working and Backup folders.
        /// </summary>
        public const string WorkingDirectory = @"%WorkingDirectory%";
        public const string BackupDirectory = @"%BackupDirectory%";

        public const string UpdaterPath = @"%ProgramFiles%\CheckPoint\Endpoint Security\TPCommon\Updater\Updater\EPNetUpdater.exe";
        /// <summary>
        /// Result messages for a run; none of these take format arguments.
        /// </summary>
        public const string MachineUpdatedSuccessfully = @"machine udpated successfully";
        public const string MachineFailedToUpdate = @"machine failed to update";
        public const string MachineRollbackedSuccessfully = "machine rollbacked successfully";
        public const string MachineFailedToRollback = @"machine failed to rollback";
        public const string MachineAlreadyUpdated = "machine already updated";
        public const string MachineNothingToUpdate = "machine nothing to update";
        public const string InstanceAlreadyRunning = "unable to start because an instance is already running";
        public const string ExternalProcessRunning = "Skipped update due to running process";

        public const string StopServiceFailRollback = "Stop service failed during rollback preparation";
        public const string StartServiceFailRollback = "Start service failed during rollback preparation after we did not manage to start it.";
        public const string ExceptionInRollbackPreparation = "An exception occurred during rollback preparation.";
        public const string StopServiceFailUpdatePreparation = "Stop service failed during upgrade preparation.";
        public const string StartServiceFailUpdatePreparation = "Start service failed during upgrade preparation after we did not manage to start it";
        public const string ExceptionInUpgradePreparation = "An exception occurred during upgrade preparation.";
        public const string ExceptionINRollback = "An exception occurred during rollback tasks.";
        public const string ExceptionInRun = "An exception occurred during run tasks.";
        /// <summary>
        /// From here on, most messages are format strings filled in order, e.g.
        /// CreateFolderException takes a path and then an exception message.
        /// </summary>
        public const string CreateFolderException = "CreateDirectory({0}) threw an exception: {1}";
        public const string ExceptionInDownloadMetaData = "FDT downloadMetadata threw an exception of type {0}: {1}";
        public const string ShouldNotGetHere = "Should never get here!! Exception: ";
        public const string FailedUpdateDefinition = "Failed to build update definition - archive {0} not found in the cloud";
        public const string GetSyncHTTPFailure = "GetSync failure code {0}. Message: {1}";
        public const string GetSyncFailure = "PostSync throw exception of type {0}. Message: {1}";
        /// <summary>
        /// Takes three arguments: the file path, the hash received in the metadata, and the locally
        /// calculated hash.
        /// </summary>
        public const string DefinitionNotVerified = "Failed to verify update definition - file hash is different the one specified in metadata - path={0} received={1} calculated={2}.";
        public const string FDTException = "FDT UnmanagedFDTException: {0}";
        public const string FDTGeneralException = "FDT downloadFile threw an exception of type {0}: {1}";
        public const string FailedVerifyContent = "Failed to verify update Content file: {0}";

        /// <summary>
        /// Group 1 captures the digits of a versioned definition name, e.g. UpdateDefinition_42.xml
        /// yields 42; UpdateDefinition_Reset.xml does not match.
        /// </summary>
        public const string UpdateVersionRegexPattern = @"UpdateDefinition_(\d+).xml";
        public const int RetryCount = 3;
        /// <summary>
        /// Along with ServiceStr below, these are the prefixes ConfigurationManager strips from
        /// appSetting keys, e.g. Blade:TESvc becomes TESvc.
        /// </summary>
        public const string BladeStr = "Blade:";
        public const string PredefinedVersionStr = "PredefinedVersionForProduct:";

        /// <summary>
        /// SetProduct writes these same names as literals when it builds RelDefinitionFullName and
        /// ResetDefinitionFullName.
        /// </summary>
        public const string RelevantDefinitionFileName = "relevant.xml";
        public const string ResetDefinitionFileName = "UpdateDefinition_Reset.xml";
        /// <summary>
        /// SetProduct joins these archive names to each product's HistoryDirectory.
        /// </summary>
        public const string ResetUpdaterArchiveFileName = "resetUpdater.zip";
        public const string ResetReplaceUpdaterArchiveFileName = "resetReplaceUpdater.zip";
        public const string ResetVersion = "0";
        public const string ReplaceUpdaterName = "EPNetReplaceUpdater.exe";
        public const string CPsignature = "WeldeVel Software Technologies Ltd.";
        public const int ServiceExitCommand = 157;
        public const string ServiceStr = "Service:";
        public const string FDT_QUERY_NO_RESULTS = "FDT_QUERY_NO_RESULTS";
    }
}
