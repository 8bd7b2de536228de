using ValteTra.Core;
using ValteTra.Helper;
using ReputationProvider.Core;
using ReputationProvider.Entities.Core;
using ReputationProvider.Entities.Core.Enum;

namespace ReputationProvider.TC
{
    /// <summary>
    /// IP lookups go through the shared TC fetcher, so they share the 403 token-renewal retries.
    /// </summary>
    public class IPInfoProvider : ProviderBase<IPInfoConfiguration, IPInfoParser, DataFetcher>, IIPInfoProvider
    {
        #region IIPInfoProvider Members

        /// <summary>
        /// Retrieves all information about a given IP
        /// </summary>
        /// <param name="ip">IP to check</param>
        /// <param name="timeout">Timeout to retrieve info from server (in milliseconds). If set to null, the default value in configuration is used</param>
        /// <returns>An object containing all information about the given IP</returns>
        public JRepObject GetIPInfo(string ip, int? timeout)
        {
            // No context is passed, so the request body carries only the resource.
            return base.GetInfo(ip, timeout);
        }

        #endregion
    }
}
