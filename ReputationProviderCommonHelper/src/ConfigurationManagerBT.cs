/*
 * Reads the BT settings once into a process-wide singleton through the base class's _confManager:
 * a home page address, a hash-info address resolved against it, credentials, flags, trust and
 * threat levels and a Base64 switch, each with a setter limited to the assembly.
 */
namespace ReputationProvider.Common.Helper
{
    using ValteTra.Core;
    using ValteTra.Helper;
    using System;

    public sealed class ConfigurationManagerBT : ConfigurationManagerBase
    {
        /// <summary>
        /// Built eagerly by the type initializer, so a constructor failure such as an unparsable
        /// URI shows up as a TypeInitializationException on first use of the class.
        /// </summary>
        public static readonly ConfigurationManagerBT Instance = new ConfigurationManagerBT();

        private ConfigurationManagerBT() : base(AssemblyHelper.GetCallingAssemblyPath())
        {
            this.BT_HomePageUri = new Uri(this._confManager.GetAppSetting<string>("BT_HomePageUri", null, true));
            // Needs BT_HomePageUri set first; a base path /api/ plus hashinfo gives /api/hashinfo,
            // but /api without the trailing slash gives /hashinfo.
            this.BT_HashinfoUri = new Uri(this.BT_HomePageUri, this._confManager.GetAppSetting<string>("BT_Hashinfo_relativeUri", null, true));
            this.BT_UserName = this._confManager.GetAppSetting<string>("BT_UserName", null, true);
            this.BT_Password = this._confManager.GetAppSetting<string>("BT_Password", null, true);
            this.BT_Flags = this._confManager.GetAppSetting<string>("BT_Flags", null, true);
            this.BT_TrustLevel = this._confManager.GetAppSetting<int>("BT_TrustLevel", 0, true);
            this.BT_ThreatLevel = this._confManager.GetAppSetting<int>("BT_ThreatLevel", 0, true);
            this.BT_EnableBase64 = this._confManager.GetAppSetting<bool>("BT_EnableBase64", false, true);
        }

        public Uri BT_HashinfoUri { get; internal set; }

        public Uri BT_HomePageUri { get; internal set; }

        public string BT_Password { get; internal set; }

        public string BT_UserName { get; internal set; }

        public string BT_Flags { get; internal set; }

        public int BT_TrustLevel { get; internal set; }

        public int BT_ThreatLevel { get; internal set; }

        public bool BT_EnableBase64 { get; internal set; }
    }
}
