/*
 * Reads the VT settings once into a process-wide singleton through the base class's _confManager:
 * an API key, a home page address, file report and file search addresses resolved against it, an
 * allinfo string and a Base64 switch.
 */
namespace ReputationProvider.Common.Helper
{
    using ValteTra.Core;
    using ValteTra.Helper;
    using System;

    public sealed class ConfigurationManagerVT : ConfigurationManagerBase
    {
        /// <summary>
        /// Created eagerly by the type initializer; an unparsable home page or relative path makes
        /// the constructor throw, which surfaces as a TypeInitializationException on first access.
        /// </summary>
        public static readonly ConfigurationManagerVT Instance = new ConfigurationManagerVT();

        private ConfigurationManagerVT() : base(AssemblyHelper.GetCallingAssemblyPath())
        {
            this.VT_APIKey = this._confManager.GetAppSetting<string>("VT_APIKey", null, true);
            this.VT_HomePageUri = new Uri(this._confManager.GetAppSetting<string>("VT_HomePageUri", null, true));
            this.VT_FileReportUri = new Uri(this.VT_HomePageUri, this._confManager.GetAppSetting<string>("VT_fileReport_relativeUri", null, true));
            this.VT_FileSearchUri = new Uri(this.VT_HomePageUri, this._confManager.GetAppSetting<string>("VT_fileSearch_relativeUri", null, true));
            this.VT_AllInfo = this._confManager.GetAppSetting<string>("VT_allinfo", null, true);
            this.VT_EnableBase64 = this._confManager.GetAppSetting<bool>("VT_EnableBase64", false, true);
        }

        public Uri VT_HomePageUri { get; internal set; }

        public Uri VT_FileSearchUri { get; internal set; }

        public string VT_APIKey { get; internal set; }

        public string VT_AllInfo { get; internal set; }

        public Uri VT_FileReportUri { get; internal set; }

        public bool VT_EnableBase64 { get; internal set; }
    }
}
