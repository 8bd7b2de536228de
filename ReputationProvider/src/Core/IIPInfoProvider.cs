#region Using Directives

using ReputationProvider.Entities.Core;

#endregion

namespace ReputationProvider.Core
{
    /// <summary>
    ///     Defines the IP Info Provider common interface.
    /// </summary>
    public interface IIPInfoProvider
    {
        #region Public Methods and Operators

        /// <summary>
        /// A null timeout means the configured default.
        /// </summary>
        JRepObject GetIPInfo(string ip, int? timeout);

        #endregion
    }
}
