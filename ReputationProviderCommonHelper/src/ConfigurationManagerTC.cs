/*
 * Reads the TC settings once into a process-wide singleton through the base class's _confManager:
 * a home page address, hash, URL, IP and token addresses resolved against it, a client key, a
 * Base64 switch, a token retry count and a timeout. TC_Token and TC_TokenRetry are not loaded here
 * and have public setters, so callers share their state through Instance.
 */
namespace ReputationProvider.Common.Helper
{
    using ValteTra.Core;
    using ValteTra.Helper;
    using System;

    public class ConfigurationManagerTC : ConfigurationManagerBase
    {
        public static readonly ConfigurationManagerTC Instance = new ConfigurationManagerTC();

        private ConfigurationManagerTC() : base(AssemblyHelper.GetCallingAssemblyPath())
        {
            // Parsed first because the four relative addresses below are resolved against it; a
            // relative path replaces the last segment of the base path unless that path ends in a
            // slash.
            this.TC_HomePageUri = new Uri(this._confManager.GetAppSetting<string>("TC_HomePageUri", null, true));
            this.TC_HashinfoUri = new Uri(this.TC_HomePageUri, this._confManager.GetAppSetting<string>("TC_Hashinfo_relativeUri", null, true));
            this.TC_URLInfoUri = new Uri(this.TC_HomePageUri, this._confManager.GetAppSetting<string>("TC_URLinfo_relativeUri", null, true));
            this.TC_IPInfoUri = new Uri(this.TC_HomePageUri, this._confManager.GetAppSetting<string>("TC_IPinfo_relativeUri", null, true));
            this.TC_EnableBase64 = this._confManager.GetAppSetting<bool>("TC_EnableBase64", false, true);
            this.TC_TokenUri = new Uri(this.TC_HomePageUri, this._confManager.GetAppSetting<string>("TC_Token_relativeUri", null, true));
            this.TC_ClientKey = this._confManager.GetAppSetting<string>("TC_ClientKey", null, true);
            this.TC_TokenRetryCount = this._confManager.GetAppSetting<int>("TC_TokenRetryCount", 0, true);
            this.TC_Timeout = this._confManager.GetAppSetting<int>("TC_Timeout", 0, true);
        }

        public Uri TC_HomePageUri { get; internal set; }

        public Uri TC_URLInfoUri { get; internal set; }

        public Uri TC_IPInfoUri { get; internal set; }

        public Uri TC_HashinfoUri { get; internal set; }

        public bool TC_EnableBase64 { get; internal set; }

        public int TC_Timeout { get; internal set; }

        public Uri TC_TokenUri { get; internal set; }

        public string TC_ClientKey { get; internal set; }

        /// <summary>
        /// Starts null and stays null until a caller assigns it.
        /// </summary>
        public string TC_Token { get; set; }

        public int TC_TokenRetryCount { get; internal set; }

        public int TC_TokenRetry { get; set; }
    }
}
