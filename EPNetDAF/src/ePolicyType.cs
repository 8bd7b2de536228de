/*
 * Policy types taken by GetPolicy, each with an explicit number and a Description attribute
 * holding readable text. The numbers are sparse, running from 6 to 130, so members cannot be found
 * by counting, and any new member needs its own explicit value.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace EPNetDAF
{
	public enum ePolicyType
	{
		[Description("Firewall Smart Defence ")]
		ePolicyType_FirewallSmartDefence = 6,
		[Description("Firewall")]
		ePolicyType_Firewall = 10,
		[Description("Firewall Access Zones")]
		ePolicyType_FirewallAccessZones = 11,
		[Description("Anti Malware")]
		ePolicyType_AntiMalware = 20,
		[Description("Program Control")]
		ePolicyType_ProgramControl = 22,
		[Description("Media Encryption")] 
		ePolicyType_MediaEncryption = 30, 
		[Description("Media Encryption Scan")] 
		ePolicyType_MediaEncryptionScan= 31, 
		[Description("Media Encryption Rules")] 
		ePolicyType_MediaEncryptionRules= 32,
		[Description("Full Disk Encryption Device")]
		ePolicyType_FullDiskEncryptionDevice = 35,
		[Description("Full Disk Encryption User")]
		ePolicyType_FullDiskEncryptionUser = 36,
		[Description("Full Disk Encryption User On Device")]
		ePolicyType_FullDiskEncryptionUserOnDevice = 37,
		[Description("Full Disk Encryption Common")]
		ePolicyType_FullDiskEncryptionCommon = 38,
		[Description("Policy Activation Rules")]
		ePolicyType_PolicyActivationRules = 40,
		[Description("Device Agent Deployment")]
		ePolicyType_DeviceAgentDeployment = 45,
		[Description("Client Server List")]
		ePolicyType_ClientServerList = 50,
		[Description("Common Client Settings")]
		ePolicyType_CommonClientSettings = 51,
		[Description("Location Awareness")]
		ePolicyType_LocationAwareness = 55,
		[Description("Compliance")]
		ePolicyType_Compliance = 60,
		[Description("WebCheck")]
		ePolicyType_WebCheck = 70,
		[Description("Url Filtering GwPol")]
		ePolicyType_UrlFilteringGwPol = 77,
		[Description("Url Filtering EpPol")]
		ePolicyType_UrlFilteringEpPol = 78,
		[Description("Identity Awerness")]
		ePolicyType_IdentityAwerness = 80,
		[Description("SecMobileDocs Assignable")]
		ePolicyType_SecMobileDocsAssignable = 91,
		[Description("SecMobileDocs Inline")]
		ePolicyType_SecMobileDocsInline = 92,
		[Description("SecMobileDocs Global")]
		ePolicyType_SecMobileDocsGlobal = 93,
		[Description("AntiBot")]
		ePolicyType_AntiBot = 100,
		[Description("DLP_A")]
		ePolicyType_DLP_A = 110,
		[Description("EFR_A")]
		ePolicyType_EFR_A = 120,
		/// <summary>
		/// EFR is an alias with the same value, 120, as ePolicyType_EFR_A, so the two names compare
		/// equal. ToString or Enum.GetName on 120 may return either name. EFR has no Description of
		/// its own, so looking up the attribute by the name EFR finds none.
		/// </summary>
		EFR = ePolicyType_EFR_A,
		/// <summary>
		/// The explicit 130 keeps this member off 121, which it would take by default after the
		/// alias.
		/// </summary>
		[Description("Threat Emulation")]
		ePolicyType_ThreatEmulation = 130,
	}
}
