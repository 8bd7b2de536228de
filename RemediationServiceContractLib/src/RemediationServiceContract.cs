using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml;
using Microsoft.Win32;

namespace RemediationServiceContractLib
{
    /// <summary>
    /// Holds the endpoint address that service host and clients must agree on; changing it breaks
    /// every client that still uses the old value.
    /// </summary>
    public static class RemediationServiceContract
    {
        public static string RemediationPipeUri
        {
            get
            {
                return "net.pipe://localhost/fileremediationservice";
            }
        }

        private const int DefaultServicePort = 8731;

        private static bool IsUnix
        {
            get { return Environment.OSVersion.Platform == PlatformID.Unix; }
        }

        /// <summary>
        /// The address of the service: the named pipe on Windows; where there are no named pipes, TCP
        /// on this machine, at the port of the ServicePort setting.
        /// </summary>
        public static string RemediationServiceUri
        {
            get
            {
                if (!IsUnix)
                {
                    return RemediationPipeUri;
                }
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\WeldeVel\Endpoint Security\Remediation"))
                {
                    object port = key == null ? null : key.GetValue("ServicePort");
                    return string.Format("net.tcp://localhost:{0}/fileremediationservice", port ?? DefaultServicePort);
                }
            }
        }

        /// <summary>
        /// The binding that goes with RemediationServiceUri, for the host and the clients alike:
        /// no receive timeout, and messages and arrays of any size.
        /// </summary>
        public static Binding CreateBinding()
        {
            if (IsUnix)
            {
                return new NetTcpBinding(SecurityMode.None) { ReceiveTimeout = TimeSpan.MaxValue, MaxReceivedMessageSize = Int32.MaxValue, ReaderQuotas = XmlDictionaryReaderQuotas.Max };
            }
            return new NetNamedPipeBinding() { ReceiveTimeout = TimeSpan.MaxValue, MaxReceivedMessageSize = Int32.MaxValue, ReaderQuotas = XmlDictionaryReaderQuotas.Max };
        }
    }
}
