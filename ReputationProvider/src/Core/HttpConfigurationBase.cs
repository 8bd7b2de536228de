/*
 * Holds the shared request settings read by DataFetcherBase: query parameters, headers, timeout,
 * proxy and UTF-8 encoding. Provider and Uri throw NotImplementedException until a derived class
 * overrides them, and the error tagging in ReputationProviderException reads both. Derived classes
 * fill _parms, _headers and the body through the virtual Set methods.
 */
#region Using Directives

using Entities.Context;
using ValteTra.Helper;
using ReputationProvider.Entities.Core;
using ReputationProvider.Entities.Core.Enum;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

#endregion

namespace ReputationProvider.Core
{
    public abstract class HttpConfigurationBase : IHttpConfiguration
    {
        #region Constants

        /// <summary>
        /// 30 * 1000 = 30000, stored whenever SetTimeout receives null.
        /// </summary>
        private const int DefaultTimeout = 30 * 1000;

        #endregion

        #region Fields

        protected IList<KeyValuePair<string, string>> _parms;

        protected IList<KeyValuePair<string, string>> _headers;

        protected int _Timeout;

        #endregion

        #region Constructors and Destructors

        public HttpConfigurationBase()
        {
            SetTimeout(null);
        }

        /// <summary>
        /// SetQueryParms is virtual and is called from this constructor, so a derived override runs
        /// before the derived constructor body and cannot rely on fields that body assigns.
        /// </summary>
        public HttpConfigurationBase(string resource)
        {
            SetQueryParms(resource);
            SetTimeout(null);
        }

        #endregion

        #region IHttpConfiguration Members

        public virtual Encoding Encoding { get { return Encoding.UTF8; } }

        public virtual IList<KeyValuePair<string, string>> Headers { get { return _headers; } set { _headers = value; } }

        public virtual IList<KeyValuePair<string, string>> QueryParms { get { return _parms; } }

        public virtual ReputationProviderType Provider { get { throw new NotImplementedException(); } }

        /// <summary>
        /// Asks ProxyHelper again on every read instead of keeping one proxy.
        /// </summary>
        public virtual IWebProxy Proxy { get { return ProxyHelper.GetDefaultUserProxy(); } }

        public virtual Uri Uri { get { throw new NotImplementedException(); } }

        public virtual int Timeout { get { return _Timeout; } }

        public virtual void SetQueryParms(string resource)
        {
            _parms = null;
        }

        public virtual void SetBodyContent(string resource, ReputationContext context = null)
        {
        }

        public virtual void SetHeaders(string resource)
        {
        }

        public virtual void SetTimeout(int? timeout)
        {
            // For example, SetTimeout(5000) stores 5000 and SetTimeout(null) stores 30000.
            _Timeout = timeout.HasValue ? timeout.Value : DefaultTimeout;
        }

        #endregion
    }
}
