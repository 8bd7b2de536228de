#region Using Directives

using Entities.Context;
using ReputationProvider.Entities.Core;

#endregion

namespace ReputationProvider.Core
{
    /// <summary>
    ///     Defines the Web Reputation Info Provider common interface.
    /// </summary>
    public interface IURLInfoProvider
    {
        #region Public Methods and Operators

        /// <summary>
        /// Looks up reputation for a web address; a null timeout means the default.
        /// </summary>
        JRepObject GetURLInfo(string url, int? timeout, ReputationContext context);

        #endregion
    }
}
