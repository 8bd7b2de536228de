/*
 * Reuses the whole TC URL request setup (query parameter, JSON body, token headers, timeout) and
 * changes only the target address, which comes from TC_IPInfoUri.
 */
using ValteTra.Core;
using ValteTra.Helper;
using ReputationProvider.Common.Helper;

using FR.Entities;

using Newtonsoft.Json.Linq;

using ReputationProvider.Core;
using ReputationProvider.Entities.Core.Enum;
using ReputationProvider.Entities.Core.Entities;
using ReputationProvider.TC;

namespace ReputationProvider.TC
{
    public class IPInfoConfiguration : URLInfoConfiguration
    {
        private System.Type _source = typeof(IPInfoConfiguration);
        public IPInfoConfiguration() : base() { }

        public override System.Uri Uri
        {
            get { return ConfigurationManagerTC.Instance.TC_IPInfoUri; }
        }
    }
}
