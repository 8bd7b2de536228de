/*
 * Describes what DataFetcherBase and ReputationProviderException read to send and report a
 * request: target, provider, headers, query parameters, timeout, proxy and encoding, plus setters
 * that build those parts from a resource string.
 */
using Entities.Context;
using ReputationProvider.Entities.Core;
using ReputationProvider.Entities.Core.Enum;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace ReputationProvider.Core
{
    public interface IHttpConfiguration
    {
        ReputationProviderType Provider { get; }
        Uri Uri { get; }
        IList<KeyValuePair<string, string>> Headers { get; set; }
        int Timeout { get; }
        IWebProxy Proxy { get; }
        Encoding Encoding { get; }
        IList<KeyValuePair<string, string>> QueryParms { get; }
        void SetQueryParms(string resource);
        void SetBodyContent(string resource, ReputationContext context = null);
        void SetHeaders(string resource);
        /// <summary>
        /// A null timeout selects the implementation's default, 30000 in HttpConfigurationBase.
        /// </summary>
        void SetTimeout(int? timeout);
    }
}
