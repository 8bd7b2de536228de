using System.Net;
using Entities.Context;
using ReputationProvider.Core;
using ReputationProvider.Entities.Core;

namespace ReputationProvider
{
    public abstract partial class ProviderBase<Configuration, Parser, DataFetcher>
    {
        /// <summary>
        /// Sets the request up for the resource, fetches it and parses an OK reply. Any other
        /// reply is returned as it came, so that callers can see Retry and the status.
        /// </summary>
        public JRepObject GetInfo(string resource, int? timeout, ReputationContext context = null)
        {
            _configuration.SetQueryParms(resource);
            _configuration.SetBodyContent(resource, context);
            _configuration.SetHeaders(resource);
            _configuration.SetTimeout(timeout);

            JRepObject result = _dataFetcher.GetInfo(_configuration);
            return result.StatusCode == HttpStatusCode.OK ? _parser.Parse(result) : result;
        }
    }
}
