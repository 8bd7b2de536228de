using System.Net;

namespace ValteTra.Helper
{
    public static class TLSHelper
    {
        private static readonly string EPSecurityRegistryPath = @"WeldeVel\Endpoint Security";
        private static readonly string TLSMode = "TLS12AndAboveMode";

        public static void SetTlsMode()
        {
            object obj;
            if (RegistryHelper.TryGetValueSoftwareX86(EPSecurityRegistryPath, TLSMode, out obj))
            {
                if (obj is int && (int)obj != 0)
                { 
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    return;
                }
            }
            ServicePointManager.SecurityProtocol = (SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12);
        }
    }
}
