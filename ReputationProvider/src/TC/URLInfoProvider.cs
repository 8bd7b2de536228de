/*
 * Serves URL lookups by forwarding url, timeout and context unchanged to the inherited GetInfo of
 * a ProviderBase built over URLInfoConfiguration, URLInfoParser and DataFetcher.
 */
#region Using Directives

using Entities.Context;
using ReputationProvider.Core;
using ReputationProvider.Entities.Core;

#endregion

namespace ReputationProvider.TC
{
    /// <summary>
    ///     Web Reputation Provider Specific Implementation of IURLInfoProvider.
    /// </summary>
    public class URLInfoProvider
        : ProviderBase<URLInfoConfiguration, URLInfoParser, DataFetcher>, IURLInfoProvider
    {
        #region IURLInfoProvider Members

        public JRepObject GetURLInfo(string url, int? timeout, ReputationContext context)
        {
            return GetInfo(url, timeout, context);
        }
        #endregion
    }
}
