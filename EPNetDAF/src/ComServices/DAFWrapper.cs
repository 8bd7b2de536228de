using System;
using System.IO;
using ValteTra.Helper;

namespace EPNetDAF.ComServices
{
    /// <summary>
    /// The one connection of the process to the endpoint agent: Configure chooses the kind and
    /// DAFBridge is then the agent's interface.
    /// </summary>
    public class DAFWrapper
    {
        public static readonly DAFWrapper Instance = new DAFWrapper();

        private DAFWrapper()
        {
        }

        public DAFType Type { get; private set; }

        public IDAF DAFBridge { get; private set; }

        public static bool IsSBAStandalone()
        {
            var installMode = (string)RegistryHelper.GetValueByPath(RegistryHelper.OpenKey_Software_x86(false), @"WeldeVel\EFR", "EFRInstallMode");
            return string.Compare(installMode, "Standalone", true) == 0;
        }

        public void Configure(DAFType type)
        {
            Type = type;
            DAFBridge = new NetDAF();
        }

        /// <summary>
        /// The agent's self-protection configuration, in the agent's folder.
        /// </summary>
        public static string GetSelfProtectionFileName()
        {
            var devAgentLocation = (string)RegistryHelper.GetValueByPath(RegistryHelper.OpenKey_Software_x86(), "WeldeVel\\Endpoint Security\\Device Agent", "Location");
            return Path.Combine(devAgentLocation, "vsconfig.xml");
        }
    }
}
