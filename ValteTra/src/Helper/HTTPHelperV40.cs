using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using ValteTra.Helper.Log;
using log4net;

namespace ValteTra.Helper
{
    /// <summary>
    /// Utility class for HTTP requests comparable to IE
    /// #BF-258 Use default windows proxy settings
    /// </summary>
    public static class HTTPHelperV40
    {
        #region Post Async Functions

        /// <summary>
        /// Do synchronous Post on the URL
        /// </summary>
        /// <param name="uri">URL to Post to</param>
        /// <param name="proxy">Optional, Proxy info to use</param>
        /// <param name="headers">Optional, only if required by API</param>
        /// <param name="timeoutMilliSeconds">Optional, set the value to use for request timeout</param>
        /// <param name="requestContentType">Optional, use with encoding parameter defines the enconding mode - content type used with bodycontent content. If bodycontent is null,
        ///  this will not be used. Default type is application/x-www-form-urlencoded</param>
        ///  <param name="encoding">Optional, use with requestContentType parameter defines the enconding mode - encding mode format used with the bodycontent content. If bodycontent is null, this will not be used. Default mode is UTF-8 </param>
        /// <param name="proxyUri">Optional, URI of the proxy</param>
        /// <returns>response object with the result from the URL</returns>
        /// <exception cref="System.Web.HttpException">Thrown if requested URL has bad response code or does not exist</exception>
        private static HttpResponseMessage PostSync([SuppressMessage("Microsoft.Design", "CA1054:UriParametersShouldNotBeStrings", MessageId = "1#")]
            Uri uri, string bodycontentStr, out bool bypassedProxy,
            IEnumerable<KeyValuePair<string, string>> bodycontentParams,
            IEnumerable<KeyValuePair<string, string>> queryParms = null, IWebProxy proxy = null,
            IEnumerable<KeyValuePair<string, string>> headers = null, int? timeoutMilliSeconds = null,
            string requestContentType = null, Encoding encoding = null, string proxyUri = null)
        {
            // The response is assigned only through the out argument of the request helper and is
            // what the caller receives on success.
            HttpResponseMessage response = null;
            // A null proxy means the user's default Windows proxy; if that also comes back null
            // and no proxy URI is given, the request goes direct; no bypass retry is possible.
            if (proxy == null)
                proxy = ProxyHelper.GetDefaultUserProxy();
            try
            {
                using (var handler = new HttpClientHandler())
                {
                    // An explicit proxy URI takes precedence over the proxy object.
                    if (!String.IsNullOrEmpty(proxyUri))
                    {
                        handler.Proxy = new WebProxy(proxyUri);
                    }
                    else
                    {
                        handler.Proxy = proxy;
                    }
                    handler.UseProxy = (handler.Proxy != null);
                    bypassedProxy = false;
                    // The out flag must be assigned before this call, because the catch path
                    // either reassigns it or rethrows.
                    return PostAsyncHttpRequest(uri, bodycontentStr, bodycontentParams, queryParms, headers,
                            timeoutMilliSeconds, out response, handler, requestContentType, encoding);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including an HttpException for a non-success status code, triggers
                // one retry without a proxy when bypassing is allowed. Only one retry is made, and
                // an exception from it propagates unchanged.
                if (BypassProxyOnError() && proxy != null)
                {
                    CallbackLogManager.Instance.Debug(typeof(HTTPHelperV40), "trying to bypass proxy");
                    // A fresh handler is needed because the first one was disposed when its using
                    // block exited.
                    using (var handler = new HttpClientHandler())
                    {
                        handler.Proxy = null;
                        handler.UseProxy = false;
                        bypassedProxy = true;
                        return PostAsyncHttpRequest(uri, bodycontentStr, bodycontentParams, queryParms, headers,
                            timeoutMilliSeconds, out response, handler, requestContentType, encoding);
                    }
                }
                // A bare throw keeps the original stack trace for the caller.
                throw; //rethrow the exception
            }
        }

        /// <summary>
        /// Do Post Async HTTP request
        /// </summary>
        /// <param name="uri">URL to Post to</param>
        /// <param name="bodycontentParams">Optional, parameters to be added to the body content of the request</param>
        /// <param name="queryParms">Optional, parameters to be added to the query of the Url</param>
        /// <param name="headers">Optional, only if required by API</param>
        /// <param name="timeoutMilliSeconds">Optional, set the value to use for request timeout</param>
        /// <param name="response">response of the request</param>
        /// <param name="handler">handler to be used</param>
        /// <param name="bodycontentStr">Optional, body content of the request</param>
        /// <param name="requestContentType">Optional, use with encoding parameter defines the enconding mode - content type used with bodycontent content. If bodycontent is null,
        ///  this will not be used. Default type is application/x-www-form-urlencoded</param>
        ///  <param name="encoding">Optional, use with requestContentType parameter defines the enconding mode - encding mode format used with the bodycontent content. If bodycontent is null, this will not be used. Default mode is UTF-8 </param>
        /// <returns>response object with the result from the URL</returns>
        /// <exception cref="System.Web.HttpException">Thrown if requested URL has bad response code or does not exist</exception>
        private static HttpResponseMessage PostAsyncHttpRequest([SuppressMessage("Microsoft.Design", "CA1054:UriParametersShouldNotBeStrings", MessageId = "1#")]
            Uri uri, string bodycontentStr, IEnumerable<KeyValuePair<string, string>> bodycontentParams,
            IEnumerable<KeyValuePair<string, string>> queryParms, IEnumerable<KeyValuePair<string, string>> headers,
            int? timeoutMilliSeconds, out HttpResponseMessage response, HttpClientHandler handler, string requestContentType = null, Encoding encoding = null)
        {
            // Disposing the client also disposes the handler, so each handler serves exactly one
            // request.
            using (var client = new HttpClient(handler))
            {
                // Turning off "Expect: 100-continue" sends the body in one round trip instead of
                // waiting for the server's interim response first.
                client.DefaultRequestHeaders.ExpectContinue = false;
                if (headers != null)
                {
                    foreach (var header in headers)
                    {
                        // Add validates header names, so a content header such as Content-Type
                        // passed here throws instead of being applied.
                        client.DefaultRequestHeaders.Add(header.Key, header.Value);
                    }
                }
                if (timeoutMilliSeconds != null)
                {
                    // Casting to int limits the timeout to about 24.8 days; Timeout must be
                    // positive or infinite, so zero or negative values throw here.
                    client.Timeout = TimeSpan.FromMilliseconds((int)timeoutMilliSeconds);
                }
                HttpContent content = null;
                if (!string.IsNullOrEmpty(bodycontentStr))
                {
                    // Both content type and encoding are needed for a custom type; with only one
                    // of them, StringContent falls back to text/plain in UTF-8.
                    if (!string.IsNullOrEmpty(requestContentType) && encoding != null)
                        content = new StringContent(bodycontentStr, encoding, requestContentType);
                    else
                        content = new StringContent(bodycontentStr);
                }
                else
                {
                    // Used when the string body is null or empty; the public overload for
                    // key-value pairs guarantees at least one pair here.
                    content = new FormUrlEncodedContent(bodycontentParams);
                }
                // Appends the encoded query parameters after a '?' when the helper returns
                // non-null.
                if (HTTPHelper.ToQueryString(queryParms) != null)
                    response = client.PostAsync(HTTPHelper.AppendWithQuestionMark(uri).AbsoluteUri + HTTPHelper.ToQueryString(queryParms), content).Result;
                else
                    response = client.PostAsync(uri, content).Result;
                // Throws an HttpException carrying the status code and body, which the caller's
                // catch treats as a failure that may trigger the bypass retry.
                response.EnsureSuccessStatusCode_();
                return response;
            }
        }

        #endregion

        #region Post Sync Functions

        /// <summary>
        /// Do synchronous Post on the URL
        /// </summary>
        /// <param name="uri">URL to Post to</param>
        /// <param name="bodycontent">body content of the request</param>
        /// <param name="bypassProxy">bypass the proxy - set to true if proxy is not used</param>
        /// <param name="queryParms">Optional, parameters to be added to the query of the Url</param>        
        /// <param name="proxy">Optional, Proxy info to use</param>
        /// <param name="headers">Optional, only if required by API</param>
        /// <param name="timeoutMilliSeconds">Optional, set the value to use for request timeout</param>
        /// <param name="requestContentType">Optional, use with encoding parameter defines the enconding mode - content type used with bodycontent content. If bodycontent is null,
        ///  this will not be used. Default type is application/x-www-form-urlencoded</param>
        ///  <param name="encoding">Optional, use with requestContentType parameter defines the enconding mode - encding mode format used with the bodycontent content. If bodycontent is null, this will not be used. Default mode is UTF-8 </param>
        /// <param name="proxyUri">Optional, URI of the proxy</param>
        /// <returns>response object with the result from the URL</returns>
        /// <exception cref="System.Web.HttpException">Thrown if requested URL has bad response code or does not exist</exception>
        public static HttpResponseMessage PostSync([SuppressMessage("Microsoft.Design", "CA1054:UriParametersShouldNotBeStrings", MessageId = "1#")]
            Uri uri, string bodycontent, out bool bypassProxy,
            IEnumerable<KeyValuePair<string, string>> queryParms = null, IWebProxy proxy = null,
            IEnumerable<KeyValuePair<string, string>> headers = null, int? timeoutMilliSeconds = null, string requestContentType = null, Encoding encoding = null, string proxyUri = null)
        {
            // An empty string passes this check, and the shared path then sends the form-encoded
            // pairs instead, which are null.
            if (bodycontent == null)
                throw new ArgumentNullException("body content is null - unable to Post");
            return PostSync(uri, bodycontent, out bypassProxy, null, queryParms, proxy, headers,
                            timeoutMilliSeconds, requestContentType, encoding, proxyUri);
        }

        /// <summary>
        /// Do synchronous Post on the URL
        /// </summary>
        /// <param name="uri">URL to Post to</param>
        /// <param name="bodycontent">Optional, parameters to be added to the body content of the request</param>
        /// <param name="bypassProxy">bypass the proxy - set to true if proxy is not used</param>
        /// <param name="queryParms">Optional, parameters to be added to the query of the Url</param>        
        /// <param name="proxy">Optional, Proxy info to use</param>
        /// <param name="headers">Optional, only if required by API</param>
        /// <param name="timeoutMilliSeconds">Optional, set the value to use for request timeout</param>
        /// <param name="proxyUri">Optional, URI of the proxy</param>
        /// <returns>response object with the result from the URL</returns>
        /// <exception cref="System.Web.HttpException">Thrown if requested URL has bad response code or does not exist</exception>
        public static HttpResponseMessage PostSync([SuppressMessage("Microsoft.Design", "CA1054:UriParametersShouldNotBeStrings", MessageId = "1#")]
            Uri uri, IEnumerable<KeyValuePair<string, string>> bodycontent, out bool bypassProxy,
            IEnumerable<KeyValuePair<string, string>> queryParms = null, IWebProxy proxy = null,
            IEnumerable<KeyValuePair<string, string>> headers = null, int? timeoutMilliSeconds = null, string proxyUri = null)
        {
            // Rejects both null and empty collections, so the shared path never form-encodes
            // nothing.
            if (!bodycontent.SafeAny())
                throw new ArgumentNullException("body content is null or empty - unable to Post");
            return PostSync(uri, null, out bypassProxy, bodycontent, queryParms, proxy, headers,
                            timeoutMilliSeconds, null, null, proxyUri);
        }
        #endregion

        #region Get Async Functions
        /// <summary>
        /// Do synchronous Get on the URL
        /// </summary>
        /// <param name="uri">URL to Get from</param>
        /// <param name="queryParms">parameters to be added to the query of the URL</param>
        /// <param name="proxy">Proxy info to use</param>
        ///<param name="bypassedProxy">bypass proxy if error occurs</param>
        /// <param name="headers">Optional, only if required by API</param>        
        /// <param name="timeoutMilliSeconds">Optional, set the value to use for request timeout</param>
        /// <returns>response object with the result from the URL</returns>
        /// <exception cref="System.Web.HttpException">Thrown if requested URL has bad response code or does not exist</exception>
        public static HttpResponseMessage GetSync([SuppressMessage("Microsoft.Design", "CA1054:UriParametersShouldNotBeStrings", MessageId = "0#")]
            Uri uri, IEnumerable<KeyValuePair<string, string>> queryParms, IWebProxy proxy, out bool bypassedProxy,
            IEnumerable<KeyValuePair<string, string>> headers = null, int? timeoutMilliSeconds = null)
        {
            HttpResponseMessage response = null;
            // Same fallback rules as the POST path: a null default proxy means a direct request
            // with no retry.
            if (proxy == null)
                proxy = ProxyHelper.GetDefaultUserProxy();
            try
            {
                using (var handler = new HttpClientHandler())
                {
                    handler.Proxy = proxy;
                    handler.UseProxy = (proxy != null);
                    bypassedProxy = false;
                    return GetAsyncHttpRequest(uri, queryParms, headers, timeoutMilliSeconds, out response, handler);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a non-success status code, triggers a single retry
                // without a proxy when allowed.
                if (BypassProxyOnError() && proxy != null)
                {
                    CallbackLogManager.Instance.Debug(typeof(HTTPHelperV40), "trying to bypass proxy");
                    // The first handler was disposed along with its client, so the retry needs a
                    // new one.
                    using (var handler = new HttpClientHandler())
                    {
                        handler.Proxy = null;
                        handler.UseProxy = false;
                        bypassedProxy = true;
                        return GetAsyncHttpRequest(uri, queryParms, headers, timeoutMilliSeconds, out response, handler);
                    }
                }
                throw; //rethrow the exception
            }
        }

        /// <summary>
        /// Do Get Async HTTP request
        /// </summary>
        /// <param name="uri">URL to Get from</param>
        /// <param name="queryParms">parameters to be added to the query of the URL</param>        
        /// <param name="headers">Optional, only if required by API</param>        
        /// <param name="timeoutMilliSeconds">Optional, set the value to use for request timeout</param>
        /// <param name="response">response of the request</param>
        /// <param name="handler"> handler to be used</param>
        /// <returns>response object with the result from the URL</returns>
        /// <exception cref="System.Web.HttpException">Thrown if requested URL has bad response code or does not exist</exception>
        private static HttpResponseMessage GetAsyncHttpRequest([SuppressMessage("Microsoft.Design", "CA1054:UriParametersShouldNotBeStrings", MessageId = "0#")]
            Uri uri, IEnumerable<KeyValuePair<string, string>> queryParms, IEnumerable<KeyValuePair<string, string>> headers,
            int? timeoutMilliSeconds, out HttpResponseMessage response, HttpClientHandler handler)
        {
            using (var client = new HttpClient(handler))
            {
                client.DefaultRequestHeaders.ExpectContinue = false;
                if (headers != null)
                {
                    foreach (var header in headers)
                    {
                        client.DefaultRequestHeaders.Add(header.Key, header.Value);
                    }
                }
                if (timeoutMilliSeconds != null)
                {
                    client.Timeout = TimeSpan.FromMilliseconds((int)timeoutMilliSeconds);
                }
                string url = HTTPHelper.ToQueryString(queryParms) != null ? HTTPHelper.AppendWithQuestionMark(uri).AbsoluteUri + HTTPHelper.ToQueryString(queryParms) : uri.AbsoluteUri;
                // Blocking on .Result can deadlock under a synchronization context, and errors
                // arrive wrapped in an AggregateException.
                response = client.GetAsync(url).Result;
                response.EnsureSuccessStatusCode_();
                return response;
            }
        }
        #endregion

        #region Get Sync Functions

        /// <summary>
        /// Do synchronous Get on the URL
        /// </summary>
        /// <param name="uri">URL to Get from</param>
        /// <param name="queryParms">Optional, additional parameters to add to the URL query string</param>
        ///<param name="bypassProxy">bypass proxy if error occurs</param>
        /// <param name="timeoutMilliSeconds">Optional, set the value to use for request timeout</param>
        /// <returns>response object with the result from the URL</returns>
        /// <exception cref="System.Web.HttpException">Thrown if requested URL has bad response code or does not exist</exception>
        public static HttpResponseMessage GetSync([SuppressMessage("Microsoft.Design", "CA1054:UriParametersShouldNotBeStrings", MessageId = "0#")]
            Uri uri, IEnumerable<KeyValuePair<string, string>> queryParms, out bool bypassProxy, int? timeoutMilliSeconds = null)
        {
            // Passing a null proxy selects the user's default proxy, and no extra headers are
            // sent.
            return GetSync(uri, queryParms, null, out bypassProxy, null, timeoutMilliSeconds);
        }
        #endregion

        /// <summary>
        /// Read content of HttpContent synchronously
        /// </summary>
        /// <param name="content">http content to be read</param>
        /// <returns>string content of the http content</returns>
        public static string ReadAsStringSync(this HttpContent content)
        {
            var result = content.ReadAsStringAsync();
            // Blocks until the whole body has been buffered; an exception arrives wrapped in an
            // AggregateException.
            return result.Result;
        }

        // The proxy is bypassed on error only in verbose mode or outside the VALBEZA environment
        private static bool BypassProxyOnError()
        {
            // Bypassing is allowed when verbose mode is on, or whenever the VALBEZA environment
            // is not detected.
            return VerboseModeHelper.VerboseModeEnabled() || !VALBEZAHelper.IsVALBEZAEnvironment();
        }
    }

}
