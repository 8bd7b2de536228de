/*
 * Builds the TC file-hash lookup request. The resource goes both into a "resource" query parameter
 * and into a JSON POST body, and the request carries token and client-key headers and a timeout
 * taken from ConfigurationManagerTC. The resource constructor fills these in a fixed order. Header
 * setup asks TokenGenerator for the cached token, which generates one on first use. Optional
 * ReputationContext data (ssdeep, file path, extension, ck, signature) is merged into the body's
 * context object.
 */
using System.Collections.Generic;
using System.IO;
using ValteTra.Core;
using ValteTra.Helper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ReputationProvider.Core;
using ReputationProvider.Common.Helper;
using ReputationProvider.Entities.Core.Enum;
using FR.Entities;
using ReputationProvider.Entities.Core.Entities;
using Entities.Context;
using ReputationProvider.TC;

namespace ReputationProvider.TC
{
    public class FileInfoConfiguration : HttpConfigurationPostBase
    {
        private const string ClientKey = "Client-Key";
        private const string Token = "token";
        private System.Type _source = typeof(FileInfoConfiguration);
        public FileInfoConfiguration() : base() { }

        /// <summary>
        /// Building the headers can trigger a synchronous token request, so constructing with a
        /// resource may block on the network; the body built here carries no context.
        /// </summary>
        public FileInfoConfiguration(string resource) : base(resource)
        {
            SetQueryParms(resource);
            SetBodyContent(resource);
            SetHeaders(resource);
            SetTimeout(null);
        }

        public override ReputationProviderType Provider
        {
            get { return ReputationProviderType.TC; }
        }

        public override System.Uri Uri
        {
            get { return ConfigurationManagerTC.Instance.TC_HashinfoUri; }
        }

        /// <summary>
        /// The token header value comes from TokenGenerator.GetToken(), which reuses the cached
        /// token unless it is null or empty.
        /// </summary>
        public override void SetHeaders(string resource)
        {
            Headers = new List<KeyValuePair<string, string>>();
            Headers.Add(new KeyValuePair<string, string>(Token, TokenGenerator.GetToken()));
            Headers.Add(new KeyValuePair<string, string>(ClientKey, ConfigurationManagerTC.Instance.TC_ClientKey));
        }

        /// <summary>
        /// Builds a body of the form {"request":[{resource, findings, summary, context}]}. The
        /// context is always sent, even when empty, because the lines after it write into
        /// requestEntry["context"] and would throw if the key were missing.
        /// </summary>
        public override void SetBodyContent(string resource, ReputationContext context = null)
        {
            JObject requestEntry = new JObject();
            requestEntry.Add("resource", resource);
            requestEntry.Add("findings", RetrieveExtendedInformation);
            requestEntry.Add("summary", RetrieveSummaryInformation);
            JObject contextJson = new JObject();
            // The ssdeep object seeds the context only when it exists and SsdeepEnabled is true;
            // otherwise the context starts empty and the keys below are added to it.
            if ((context != null) && (context.Ssdeep != null) && context.FileRequestData?.SsdeepEnabled == true)
                contextJson = JObject.FromObject(context.Ssdeep);
            requestEntry.Add("context", contextJson);

            // Keys set here overwrite any same-named keys copied from the ssdeep object. For a
            // path of C:\tmp\a.exe, file_path is the full path and file_name is a.exe.
            if ((context != null) && context.FileRequestData?.FileInfo?.Path != null)
            {
                requestEntry["context"]["file_path"] = context.FileRequestData.FileInfo.Path;
                requestEntry["context"]["file_name"] = System.IO.Path.GetFileName(context.FileRequestData.FileInfo.Path);
            }

			if ((context != null) && context.FileRequestData?.FileInfo?.Extension != null)
			    requestEntry["context"]["file_type"] = context.FileRequestData.FileInfo.Extension;

			if ((context != null) && context.FileRequestData?.ck != null)
               requestEntry["context"]["ck"] = context.FileRequestData.ck; 
			if (context?.FileRequestData?.FileInfo?.Signature != null)
			{
                // The signature is serialized with null members dropped, so absent signature
                // fields do not appear as JSON nulls.
                requestEntry["context"]["digital_signature"] = JToken.FromObject(
		  		  context?.FileRequestData?.FileInfo?.Signature,
		  		  new JsonSerializer { NullValueHandling = NullValueHandling.Ignore });
			}

            JArray requestArray = new JArray();
			//-- Only send ssdeep and include tc verdict if Ssdeep flag is enabled -- //
            if ((context?.FileRequestData?.SsdeepEnabled == true) && (context?.FileRequestData?.IncludeTCVerdict == true))
            {
                requestEntry["context"]["include_tc_verdict"] = true;
            }           
            requestArray.Add(requestEntry);
            JObject query = new JObject();
            query.Add("request", requestArray);

            // With no context and resource abc, the result is
            // {"request":[{"resource":"abc","findings":true,"summary":true,"context":{}}]},
            // indented by JObject.ToString.
            _data = query.ToString();
        }

    

        public override void SetQueryParms(string resource)
        {
            _parms = new List<KeyValuePair<string, string>>();
            _parms.Add(new KeyValuePair<string, string>("resource", resource));
        }

        /// <summary>
        /// A null timeout falls back to TC_Timeout; any value given, including zero, is used as is.
        /// </summary>
        public override void SetTimeout(int? timeout)
        {
            _Timeout = timeout.HasValue ? timeout.Value : ConfigurationManagerTC.Instance.TC_Timeout;
        }

        /// <summary>
        /// Both flags default to true; derived classes may override them to change the findings and
        /// summary values written into the body.
        /// </summary>
        protected virtual bool RetrieveExtendedInformation
        {
            get
            {
                return true;
            }
        }

        protected virtual bool RetrieveSummaryInformation
        {
            get
            {
                return true;
            }
        }

    }
}
