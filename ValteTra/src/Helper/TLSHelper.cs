/*
 * Sets the process-wide ServicePointManager protocol from a registry value. A nonzero integer
 * restricts new connections to TLS 1.2. A missing value, a zero, or a non-integer value allows TLS
 * 1.0, 1.1 and 1.2.
 */
using System.Net;

namespace ValteTra.Helper
{
    public static class TLSHelper
    {
        private static readonly string EPSecurityRegistryPath = @"WeldeVel\Endpoint Security";
        private static readonly string TLSMode = "TLS12AndAboveMode";

        public static void SetTlsMode()
        {
            object tlsModeValue;
            if (RegistryHelper.TryGetValueSoftwareX86(EPSecurityRegistryPath, TLSMode, out tlsModeValue))
            {
                if (tlsModeValue is int && (int)tlsModeValue != 0)
                { 
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    return;
                }
            }
            ServicePointManager.SecurityProtocol = (SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12);
        }
    }
}
