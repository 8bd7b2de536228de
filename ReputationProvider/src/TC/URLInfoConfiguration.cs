/*
 * Builds the TC URL lookup request: a "resource" query parameter, a JSON POST body wrapping the
 * resource in a one-element "request" array, token and client-key headers, and a timeout that
 * defaults to TC_Timeout. IPInfoConfiguration derives from it and changes only the address.
 */
using System.Collections.Generic;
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
    public class URLInfoConfiguration : HttpConfigurationPostBase
    {
        private const string ClientKey = "Client-Key";
        private const string Token = "token";
        private System.Type _source = typeof(URLInfoConfiguration);


        public URLInfoConfiguration() : base() { }

        /// <summary>
        /// SetHeaders may block on a token request when no token is cached; the body is built here
        /// without context.
        /// </summary>
        public URLInfoConfiguration(string resource) : base(resource)
        {
            SetQueryParms(resource);
            SetBodyContent(resource);
            SetHeaders(resource);
            SetTimeout(null);
        }

   

        /// <summary>
        /// ReputationProvider specifying the source or the reputation
        /// the provider answer
        /// </summary>
        public override ReputationProviderType Provider
        {
            get { return ReputationProviderType.TC; }
        }

        public override System.Uri Uri
        {
            get { return ConfigurationManagerTC.Instance.TC_URLInfoUri; }
        }

        public override void SetHeaders(string resource)
        {
            Headers = new List<KeyValuePair<string, string>>();
            // The token is read from TokenGenerator's cache, which fetches one first if none is
            // held.
            Headers.Add(new KeyValuePair<string, string>(Token, TokenGenerator.GetToken()));
            Headers.Add(new KeyValuePair<string, string>(ClientKey, ConfigurationManagerTC.Instance.TC_ClientKey));
        }

        public override void SetBodyContent(string resource, global::Entities.Context.ReputationContext context = null)
        {
            #region setting JSON request
            JObject requestEntry = new JObject();
            requestEntry.Add("resource", resource);
            // Without a context the entry has no "context" key at all, for example
            // {"request":[{"resource":"x"}]}.
            if (context != null)
            {
                // Each of the three values is added only when non-null, so a context with no URL
                // request data yields an empty context object.
                JObject contextJson = new JObject();
                string md5 = context.URLRequestData?.CommunicatingProcess?.MD5;
                if (md5 != null) contextJson.Add("communicating_process_md5", md5);
                string path = context.URLRequestData?.CommunicatingProcess?.Path;
                if (path != null) contextJson.Add("communicating_process_name", path);
                string destIp = context.URLRequestData?.DestinationIP;
                if (destIp != null) contextJson.Add("destination_ip", destIp);

                requestEntry.Add("context", contextJson);

            }
            
            // The single entry is wrapped in an array under "request", the same body shape used
            // for file hashes.
            JArray requestArray = new JArray();
            requestArray.Add(requestEntry);
            JObject query = new JObject();
            query.Add("request", requestArray);

            _data = query.ToString();
            #endregion
        }

        public override void SetQueryParms(string resource)
        {
            _parms = new List<KeyValuePair<string, string>>();
            _parms.Add(new KeyValuePair<string, string>("resource", resource));
        }

        /// <summary>
        /// A null timeout uses TC_Timeout from ConfigurationManagerTC.
        /// </summary>
        public override void SetTimeout(int? timeout)
        {
            _Timeout = timeout.HasValue ? timeout.Value : ConfigurationManagerTC.Instance.TC_Timeout;
        }

     
    }
}
