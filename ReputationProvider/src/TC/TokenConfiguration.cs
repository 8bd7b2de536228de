using System;
using System.Collections.Generic;
using ValteTra.Helper;
using ReputationProvider.Core;
using ReputationProvider.Common.Helper;

namespace ReputationProvider.TC
{
    /// <summary>
    /// TC token configuration 
    /// This configuration is used to request an access token
    /// from the TC token server
    /// </summary>
    public class TokenConfiguration : HttpConfigurationGetBase
    {
     
        internal const string ClientKey = "Client-Key";

       
        /// <summary>
        /// The key is passed in rather than read here, so the caller decides which client key is
        /// used.
        /// </summary>
        public TokenConfiguration(string clientKey)
        {
            // The token request sends no query parameters; the client key travels only as a
            // header.
            _parms = null;
            SetHeaders(clientKey);
            SetTimeout(null);
        }

        /// <summary>
        /// ReputationProvider specifying the source or the reputation
        /// the provider answer
        /// </summary>
        public override Entities.Core.Enum.ReputationProviderType Provider
        {
            get { return Entities.Core.Enum.ReputationProviderType.TC; }
        }

        public override Uri Uri
        {
            get { return ConfigurationManagerTC.Instance.TC_TokenUri; }
        }

        public override void SetHeaders(string clientKey)
        {
           
               Headers = new List<KeyValuePair<string, string>>
                        { new KeyValuePair<string, string>(ClientKey, clientKey)};
           
        }

        public override void SetTimeout(int? timeout)
        {
            _Timeout = timeout.HasValue ? timeout.Value : ConfigurationManagerTC.Instance.TC_Timeout;
        }

    
    }
}
