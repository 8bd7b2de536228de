#region Using Directives

using Entities.Context;
using ReputationProvider.Entities.Core;
using ReputationProvider.Entities.Core.Enum;

#endregion

namespace ReputationProvider.Core
{
    /// <summary>
    ///     Defines the base common interface for all reputation providers.
    /// </summary>
    public interface IProvider
    {
        ReputationProviderType Provider { get; }

        /// <summary>
        /// Fetches and parses reputation for resource; a null timeout means the default.
        /// </summary>
        JRepObject GetInfo(string resource, int? timeout, ReputationContext context);
    }
}
