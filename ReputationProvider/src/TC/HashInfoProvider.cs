using ValteTra.Core;
using ValteTra.Helper;
using ReputationProvider.Core;
using ReputationProvider.Entities.Core;
using ReputationProvider.Entities.Core.Enum;
using ReputationProvider.TC;
using Entities.Context;

namespace ReputationProvider.TC
{
    /// <summary>
    /// Hash lookups are posted to the hash-info URI with a body built from the file context.
    /// </summary>
    public class HashInfoProvider : ProviderBase<FileInfoConfiguration, HashInfoParser, DataFetcher>, IHashInfoProvider
    {
        #region IHashInfoProvider Members

        /// <summary>
        /// Retrieves all information about a given file
        /// </summary>
        /// <param name="hash">Hash value of to check</param>
        /// <param name="timeout">Timeout to retrieve info from server (in milliseconds). If set to null, the default value in configuration is used</param>
        /// <returns>An object containing all information about the given hash</returns>
        public JRepObject GetHashInfo(string hash, int? timeout, ReputationContext context)
        {
            // The context is passed through so the configuration can add file path, signature and
            // ssdeep data.
            return base.GetInfo(hash, timeout, context);
        }

        #endregion
    }
}
