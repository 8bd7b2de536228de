/*
 * Maps each component type to an integer code, and gives each code a Description attribute that
 * holds its display name. Real components use 0 to 16, internal and shared entries use 49 to 52,
 * and monitoring variants start at 1000. For a component coded 0 to 14, its monitoring entry is
 * 1001 plus that code: Media Encryption 0 gives 1001, and Anti Malware 5 gives 1006.
 */
using System.ComponentModel;

namespace EPNetDAF
{
    /// <summary>
    /// Component type codes. Monitoring variants equal 1000 plus the component code, for example
    /// Anti Malware 5 becomes 1006.
    /// </summary>
    public enum eBladeType
    {
        /// <summary>
        /// -1 stays apart from all real component codes.
        /// </summary>
        [Description("Unknown")]
        e_BladeType_Unknown = -1,
        /// <summary>
        /// Media Encryption takes 0, which is also the default value of an eBladeType field that
        /// was never assigned.
        /// </summary>
        [Description("Media Encryption")]
        e_BladeType_MediaEncryption = 0,
        [Description("Full Disk Encryption")]
        e_BladeType_FullDiskEncryption = 1,
        [Description("Secure Access")]
        e_BladeType_SecureAccess = 2,
        [Description("WebCheck")]
        e_BladeType_WebCheck = 3,
        [Description("Compliance")]
        e_BladeType_Compliance = 4,
        [Description("Anti Malware")]
        e_BladeType_AntiMalware = 5,
        [Description("Endpoint Connect")]
        e_BladeType_EndpointConnect = 6,
        [Description("Application Control")]
        e_BladeType_ApplicationControl = 7,
        [Description("UI")]
        e_BladeType_UI = 8,
        [Description("Url Filtering")]
        e_BladeType_UrlFiltering = 9,
        [Description("SecMobileDocs")]
        e_BladeType_SecMobileDocs = 10,
        [Description("Anti Bot")]
        e_BladeType_AntiBot = 11,
        [Description("DLP")]
        e_BladeType_DLP = 12,
        [Description("EFR")]
        e_BladeType_EFR = 13,
        /// <summary>
        /// efr is an alias that shares the value 13 and has no Description attribute of its own;
        /// because two names share 13, Enum.ToString and Enum.GetName on that value may return
        /// either name.
        /// </summary>
        efr = e_BladeType_EFR,
        [Description("Threat Emulation")]
        e_BladeType_ThreatEmulation = 14,
        /// <summary>
        /// Remediation 15 has no monitoring entry, so the 1001-plus-code pattern stops at Threat
        /// Emulation 14.
        /// </summary>
        [Description("Remediation")]
        e_BladeType_Remediation = 15,
        /* PoC blade*/
        [Description("Dummy blade for POC's")]
        e_BladeType_Dummy = 16,
        /// <summary>
        /// Internal and shared entries start at 49, apart from the component range 0 to 16.
        /// </summary>
        [Description("Internal Components")]
        e_BladeType_InternalComponents = 49,
        [Description("Common Client Settings")]
        e_BladeType_CommonClientSettings = 50,
		[Description("DAF Logger")]
		e_BladeType_DafLogger = 51,
        /// <summary>
        /// The internal and shared entries 49 to 52 have no monitoring variants.
        /// </summary>
        [Description("Push Operations Client")]
        e_BladeType_PushOperationsClient = 52,

        /// <summary>
        /// 1000 is the base of the monitoring range.
        /// </summary>
        [Description("Monitoring")]
        e_BladeType_MONITORING = 1000,
        [Description("Media Encryption Monitoring")]
        e_BladeType_MediaEncryption_MONITORING = 1001,
        [Description("Full Disk Encryption Monitoring")]
        e_BladeType_FullDiskEncryption_MONITORING= 1002,
        [Description("Secure Access Monitoring")]
        e_BladeType_SecureAccess_MONITORING = 1003,
        [Description("WebCheck Monitoring")]
        e_BladeType_WebCheck_MONITORING = 1004,
        [Description("Compliance Monitoring")]
        e_BladeType_Compliance_MONITORING = 1005,
        [Description("Anti Malware Monitoring")]
        e_BladeType_AntiMalware_MONITORING = 1006,
        [Description("Endpoint Connect Monitoring")]
        e_BladeType_EndpointConnect_MONITORING = 1007,
        [Description("Application Control Monitoring")]
        e_BladeType_ApplicationControl_MONITORING = 1008,
        [Description("UI Monitoring")]
        e_BladeType_UI_MONITORING = 1009,
        [Description("Url Filtering Monitoring")]
        e_BladeType_UrlFiltering_MONITORING = 1010,
        [Description("SecMobileDocs Monitoring")]
        e_BladeType_SecMobileDocs_MONITORING = 1011,
        [Description("Anti Bot Monitoring")]
        e_BladeType_AntiBot_MONITORING = 1012,
        [Description("DLP Monitoring")]
        e_BladeType_DLP_MONITORING = 1013,
        [Description("EFR Monitoring")]
        e_BladeType_EFR_MONITORING = 1014,
        /// <summary>
        /// Threat Emulation 14 gives 1015, the last entry that follows the pattern. The monitoring
        /// dummy after it is 1016, not 1001 plus 16.
        /// </summary>
        [Description("Threat Emulation Monitoring")]
        e_BladeType_ThreatEmulation_MONITORING = 1015,
        /* PoC blade*/
        [Description("Monitoring dummy blade for POC's")]
        e_BladeType_Dummy_MONITORING = 1016
    }
}
