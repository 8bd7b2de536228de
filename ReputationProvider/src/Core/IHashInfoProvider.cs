#region Using Directives

using Entities.Context;
using ReputationProvider.Entities.Core;

#endregion

namespace ReputationProvider.Core
{
    /// <summary>
    ///     Defines the Hash Info provider common interface.
    /// </summary>
    public interface IHashInfoProvider : IProvider
    {
        #region Public Methods and Operators

        /// <summary>
        /// Looks up reputation for a hash; a null timeout means the default.
        /// </summary>
        JRepObject GetHashInfo(string hash, int? timeout, ReputationContext context);

        #endregion
    }
}
