using ReputationProvider.Entities.Core;

namespace ReputationProvider.Core
{
    /// <summary>
    /// Provides an interface for using various methods to retrieve reputation data.
    /// </summary>
    public interface IDataFetcher
    {
        /// <summary>
        /// Runs the request described by configuration and returns the result object.
        /// </summary>
        JRepObject GetInfo(IHttpConfiguration configuration);
        /// <summary>
        /// Hook run on every result, success or failure, just before it is returned.
        /// </summary>
        JRepObject SetStatusCode(JRepObject obj);
    }
}
