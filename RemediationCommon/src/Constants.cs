/*
 * Fixed strings shared by the remediation code: registry key paths and value names, database and
 * folder file names, a signer name, a log path and configuration file names. They are plain
 * constants with no logic; paths are built from them in other classes.
 */
namespace RemediationCommon
{
    public class Constants
    {
        /// <summary>
        /// These registry paths carry no hive prefix, so a base key has to be supplied wherever
        /// they are opened.
        /// </summary>
        public const string RemediationInstallDirRegistryPath = @"CheckPoint\Endpoint Security\Remediation";
        public const string EPSRegistryPath = @"CheckPoint\Endpoint Security";
        public const string DisplayHiddenButtonsRegistryName = "DisplayHiddenButtons";
        public const string IncidentStatisticsRegistryName = "IncidentStatisticsLastUpdate";
        public const string VerboseModeRegistryName = "ClientVerboseMode";
        public const string SBAStandaloneRegistryPath = @"CheckPoint\EFR";
        public const string SBAStandaloneRegistryName = "EFRInstallMode";
        public const string SBAStandaloneRegistryValue = "Standalone";
        public const string SkipSignatureRegistryName = "SkipSignatureCheck";

        public const string DbFileName = @"RemediationDB.db";
        public const string OldDbFileName = @"RemediationDB.sdf";
        public const string LastDBFileName = @"LastRemediationDB.db";
        public const string OrigDBFileName = @"OriginalRemediationDB.db";
        /// <summary>
        /// Both folder names are bare names; PathProvider joins them onto the policy data
        /// directory.
        /// </summary>
        public const string WorkingFolder = @"Working";
        public const string CorruptedBackupFolder = "CorruptedBackup";
        public const string CPsignature = "Check Point Software Technologies Ltd.";
        /// <summary>
        /// Contains an unexpanded environment variable, so it needs
        /// Environment.ExpandEnvironmentVariables before use as a path.
        /// </summary>
        public const string LogDataPath = @"%ProgramData%\Checkpoint\Endpoint Security\Remediation";
        public const string Log4netFile = "Log4net.config";
        public const string JsonLibDirectoryName = "Json_Net";
    }
}
