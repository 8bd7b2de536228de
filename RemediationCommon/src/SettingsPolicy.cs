using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using EPNetDAF;
using System.IO;
using ValteTra.Helper;
using ValteTra.Helper.Log;
using EPNetDAF.ComServices;
using ValteTra.Core;
using System.Security.Permissions;
using System.Security.Principal;
using System.Xml;
using EPNetAssemblyResolver;
using RemediationCommon.Helper;

namespace RemediationCommon
{
    [System.SerializableAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://schema.checkpoint.com/RemediationPolicy/v1/")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "http://schema.checkpoint.com/RemediationPolicy/v1/", IsNullable = false)]
    public class SettingsPolicies
    {

        private EFRPolicy eFRPolicyField;

        private Settings settingsField;

        public SettingsPolicies()
        {
            this.EFRPolicy = new EFRPolicy();
            this.Settings = new Settings();
        }

        [System.Xml.Serialization.XmlElementAttribute(Namespace = "http://schema.checkpoint.com/policy/v1/")]
        public EFRPolicy EFRPolicy
        {
            get
            {
                return this.eFRPolicyField;
            }
            set
            {
                this.eFRPolicyField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Namespace = "http://schema.checkpoint.com/remediationSettings/v1/")]        
        public Settings Settings
        {
            get
            {
                return this.settingsField;
            }
            set
            {
                this.settingsField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://schema.checkpoint.com/policy/v1/")]
    public class EFRPolicyRemediationPolicyQuarantinePolicy
    {
        private long maxQuarantineSizeBytesField;

        private string folderToRestoreImportedFilesField;

        private long maxQuarantineSizeMBField;

        private EFRPolicyRemediationPolicyQuarantinePolicyQuarantineCopyDestination quarantineCopyDestinationField;

        private int quarantineExpirationDaysField;
        
        private string quarantineFolderField;

        private bool allowUsersToRestoreField;

        private bool allowUsersToDeleteField;

        public long MaxQuarantineSizeBytes
        {
            get
            {
                return maxQuarantineSizeBytesField != default(long) ? maxQuarantineSizeBytesField : maxQuarantineSizeMBField*1024*1024;
            }
            set
            {
                this.maxQuarantineSizeBytesField = value;
            }
        }

        public string FolderToRestoreImportedFiles
        {
            get
            {
                return folderToRestoreImportedFilesField != null ? Environment.ExpandEnvironmentVariables(this.folderToRestoreImportedFilesField) : folderToRestoreImportedFilesField;
            }
            set
            {
                this.folderToRestoreImportedFilesField = value;
            }
        }

        public long MaxQuarantineSizeMB
        {
            get
            {
                return this.maxQuarantineSizeMBField;
            }
            set
            {
                this.maxQuarantineSizeMBField = value;
            }
        }

        public EFRPolicyRemediationPolicyQuarantinePolicyQuarantineCopyDestination QuarantineCopyDestination
        {
            get
            {
                return this.quarantineCopyDestinationField;
            }
            set
            {
                this.quarantineCopyDestinationField = value;
            }
        }

        public int QuarantineExpirationDays
        {
            get
            {
                return this.quarantineExpirationDaysField;
            }
            set
            {
                this.quarantineExpirationDaysField = value;
            }
        }

        public string QuarantineFolder
        {
            get
            {

                return quarantineFolderField != null ? Environment.ExpandEnvironmentVariables(this.quarantineFolderField) : quarantineFolderField;
            }
            set
            {
                this.quarantineFolderField = value;
            }
        }

        public bool AllowUsersToRestore
        {
            get
            {
                return this.allowUsersToRestoreField;
            }
            set
            {
                this.allowUsersToRestoreField = value;
            }
        }
        public bool AllowUsersToDelete
        {
            get
            {
                return this.allowUsersToDeleteField;
            }
            set
            {
                this.allowUsersToDeleteField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://schema.checkpoint.com/policy/v1/")]
    public class EFRPolicyUepmPolicyInfo
    {

        private string policyNameField;

        private string policyDescriptionField;

        private int enforcementTypeField;

        private bool enforcementTypeFieldSpecified;

        private int securityLevelField;

        private bool securityLevelFieldSpecified;

        private int policyVersionField;

        private bool policyVersionFieldSpecified;

        private long installedOnField;

        private bool installedOnFieldSpecified;

        private string valueField;

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string policyName
        {
            get
            {
                return this.policyNameField;
            }
            set
            {
                this.policyNameField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string policyDescription
        {
            get
            {
                return this.policyDescriptionField;
            }
            set
            {
                this.policyDescriptionField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public int enforcementType
        {
            get
            {
                return this.enforcementTypeField;
            }
            set
            {
                this.enforcementTypeField = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool enforcementTypeSpecified
        {
            get
            {
                return this.enforcementTypeFieldSpecified;
            }
            set
            {
                this.enforcementTypeFieldSpecified = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public int securityLevel
        {
            get
            {
                return this.securityLevelField;
            }
            set
            {
                this.securityLevelField = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool securityLevelSpecified
        {
            get
            {
                return this.securityLevelFieldSpecified;
            }
            set
            {
                this.securityLevelFieldSpecified = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public int policyVersion
        {
            get
            {
                return this.policyVersionField;
            }
            set
            {
                this.policyVersionField = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool policyVersionSpecified
        {
            get
            {
                return this.policyVersionFieldSpecified;
            }
            set
            {
                this.policyVersionFieldSpecified = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public long installedOn
        {
            get
            {
                return this.installedOnField;
            }
            set
            {
                this.installedOnField = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool installedOnSpecified
        {
            get
            {
                return this.installedOnFieldSpecified;
            }
            set
            {
                this.installedOnFieldSpecified = value;
            }
        }

        [System.Xml.Serialization.XmlTextAttribute()]
        public string Value
        {
            get
            {
                return this.valueField;
            }
            set
            {
                this.valueField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://schema.checkpoint.com/policy/v1/")]
    [System.Xml.Serialization.XmlRootAttribute(ElementName ="RemediationPolicy", Namespace = "http://schema.checkpoint.com/policy/v1/", IsNullable = false)]
    public class EFRPolicyRemediationPolicy
    {
        public override string ToString()
        {
            return XMLHelper.XMLSerialize(this);
        }
        
        private EFRPolicyRemediationPolicyExclusionPolicy exclusionPolicyField;

        private EFRPolicyRemediationPolicyEntry[] exclusionListField;

        private EFRPolicyRemediationPolicyQuarantinePolicy quarantinePolicyField;

        public EFRPolicyRemediationPolicyExclusionPolicy ExclusionPolicy
        {
            get
            {
                return this.exclusionPolicyField;
            }
            set
            {
                this.exclusionPolicyField = value;
            }
        }

        [System.Xml.Serialization.XmlArrayItemAttribute("entry", IsNullable = false)]
        public EFRPolicyRemediationPolicyEntry[] ExclusionList
        {
            get
            {
                return this.exclusionListField;
            }
            set
            {
                this.exclusionListField = value;
            }
        }

        public EFRPolicyRemediationPolicyQuarantinePolicy QuarantinePolicy
        {
            get
            {
                return this.quarantinePolicyField;
            }
            set
            {
                this.quarantinePolicyField = value;
            }
        }
    }


    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://schema.checkpoint.com/remediationSettings/v1/")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "http://schema.checkpoint.com/remediationSettings/v1/", IsNullable = false)]
    public class Settings
    {

        private string logConfigurationFileField;

        private string folderToRestoreFileStreamsField;

        private string dataDirectoryField;

        private string passwordField;

        private int dumpCycleTimeField;

        public string LogConfigurationFile
        {
            get
            {
                return logConfigurationFileField != null ? Environment.ExpandEnvironmentVariables(this.logConfigurationFileField) : logConfigurationFileField;
            }
            set
            {
                this.logConfigurationFileField = value;
            }
        }

        public string FolderToRestoreFileStreams
        {
            get
            {
                return folderToRestoreFileStreamsField != null ? Environment.ExpandEnvironmentVariables(this.folderToRestoreFileStreamsField) : folderToRestoreFileStreamsField;
            }
            set
            {
                this.folderToRestoreFileStreamsField = value;
            }
        }

        public string DataDirectory
        {
            get
            {
                return dataDirectoryField != null ? Environment.ExpandEnvironmentVariables(this.dataDirectoryField) : dataDirectoryField;
            }
            set
            {
                this.dataDirectoryField = value;
            }
        }

        public string Password
        {
            get
            {
                return this.passwordField;
            }
            set
            {
                this.passwordField = value;
            }
        }

        public int DumpCycleTime
        {
            get
            {
                return this.dumpCycleTimeField;
            }
            set
            {
                this.dumpCycleTimeField = value;
            }
        }
    }

    public sealed class SettingsPolicyProvider
    {
        public static SettingsPolicyProvider Instance;
        private static string _currentEFRPolicyName = "";
        private int _currentEFRPolicyVersion = -1;

        private static readonly Type _source = typeof(SettingsPolicyProvider);
        private static object _lock = new object();

        public SettingsPolicies SettingsPolicies { get; set; }

        public event EventHandler PolicyReceived;

        
        static SettingsPolicyProvider()
        {
            AssemblyResolver.AddDirectory(Paths.TPCommonDirectory);
            Instance = new SettingsPolicyProvider();
        }


        private SettingsPolicyProvider()
        {
            if (DAFWrapper.IsSBAStandalone())
            {
                DAFWrapper.Instance.Configure(DAFType.Cipolla);
            }
            else
            {
                DAFWrapper.Instance.Configure(DAFType.Real);
            }

            DAFWrapper.Instance.DAFBridge.InitializeDAF(eBladeType.efr, new HashSet<ePAC>() { ePAC.dataVault });
            DAFWrapper.Instance.DAFBridge.PolicyReceived += DAFBridge_PolicyReceived;
            
            InitializeDefaultSettingsPolicies();
        }

        public void StartFetchPolicy()
        {
            CallbackLogManager.Instance.Info(_source, "Try fetching policies");
            Task.Run(() =>
                {
                    return FetchPolicies();
                });            
        }

        private bool FetchPolicies()
        {
            string policyMsg = DAFWrapper.Instance.DAFBridge.GetPolicy(ePolicyType.EFR, ePAC.dataVault);
            if (policyMsg.IsNullOrWhiteSpace())
            {
                return false;
            }
            return this.UpdatePolicy(policyMsg);
        }

        void DAFBridge_PolicyReceived(object sender, PolicyReceivedEventArgs e)
        {
            if (e.PolicyType == ePolicyType.EFR)
            {
                UpdatePolicy(e.PolicyXml);
            }
        }

        private void OnPolicyReceived(EventArgs e)
        {
            EventHandler handler = PolicyReceived;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        internal void InitializeDefaultSettingsPolicies()
        {
            string policy = null;
            try
            {
                //Use Settings policy first time as policy
                policy = EmbeddedResourceHelper.GetResourceString(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RemediationCommon.dll"),"DefaultSettingsPolicy.xml");
                CallbackLogManager.Instance.Info(_source, "Default Remediation policy received");
                CallbackLogManager.Instance.Debug(_source, string.Format("Policy= {0}", policy));
                this.SettingsPolicies = XMLHelper.XMLDeserializeObject<SettingsPolicies>(policy);
                ExclusionListHelper.Instance.UpdateExclusionList(XMLHelper.XMLSerialize<EFRPolicyRemediationPolicy>(this.SettingsPolicies.EFRPolicy.RemediationPolicy), true);
            }
            catch (Exception e)
            {
                CallbackLogManager.Instance.ErrorFormat(_source, "An exception occurred when initializing the settings and policy - exception={0}", e.ToString());
                throw;
            }
        }
        
        

        internal void UpdateSettings(Settings settings)
        {
            if (settings == null)
            {
                CallbackLogManager.Instance.Debug(_source, "Got empty settings");
                return;
            }
            this.SettingsPolicies.Settings = settings;
        }
        internal bool UpdatePolicy(string xml)
        {
            try
            {
                if (xml.IsNullOrWhiteSpace())
                {
                    CallbackLogManager.Instance.Debug(_source, "Got empty policy");
                    return false;
                }

                XmlDocument policyXmlDocument = new XmlDocument();
                policyXmlDocument.XmlResolver = null;
                policyXmlDocument.LoadXml(xml);
                var efrPolicy = XMLHelper.XMLDeserializeObject<EFRPolicy>(policyXmlDocument.OuterXml);

                lock (_lock)
                {
                    this.SettingsPolicies.EFRPolicy = efrPolicy;
                    if ((this.SettingsPolicies.EFRPolicy.UepmPolicyInfo.policyVersion == this._currentEFRPolicyVersion) &&
                        (this.SettingsPolicies.EFRPolicy.UepmPolicyInfo.policyName == SettingsPolicyProvider._currentEFRPolicyName))
                    {
                        CallbackLogManager.Instance.InfoFormat(_source, "The policy version '{0}', with policy name {1} is already loaded", this._currentEFRPolicyVersion, SettingsPolicyProvider._currentEFRPolicyName);
                        return true;
                    }
                    else
                    {
                        this._currentEFRPolicyVersion = this.SettingsPolicies.EFRPolicy.UepmPolicyInfo.policyVersion;
                        SettingsPolicyProvider._currentEFRPolicyName = this.SettingsPolicies.EFRPolicy.UepmPolicyInfo.policyName;

                        CallbackLogManager.Instance.Info(_source, String.Format("Update policy to version '{0}', Name: {1}", this._currentEFRPolicyVersion, SettingsPolicyProvider._currentEFRPolicyName));
                        CallbackLogManager.Instance.Debug(_source, String.Format("New Server Remediation policy received '{0}'", this.SettingsPolicies.EFRPolicy.RemediationPolicy.ToString()));
                        RemediationCommon.Helper.RegistryHelper.UpdateHiddenButtonsUIConfiguration(
                            Instance.SettingsPolicies.EFRPolicy.RemediationPolicy.QuarantinePolicy.AllowUsersToDelete,
                            Instance.SettingsPolicies.EFRPolicy.RemediationPolicy.QuarantinePolicy.AllowUsersToRestore);

                        RemediationCommon.Helper.ExclusionListHelper.Instance.UpdateExclusionList(XMLHelper.XMLSerialize<EFRPolicyRemediationPolicy>(
                            Instance.SettingsPolicies.EFRPolicy.RemediationPolicy));
                        OnPolicyReceived(EventArgs.Empty);
                    }   
                }
                return true;
            }
            catch (Exception e)
            {
                CallbackLogManager.Instance.ErrorFormat(_source, "An exception occurred when serializing the policy - exception={0}", e.ToString());
                return false;
            }
        }
    }
}
