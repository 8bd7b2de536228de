/*
 * Wraps WebClient for file downloads, streamed and buffered GETs, and form or string POSTs,
 * creating and disposing a new client for each call. The short overloads fill in the system web
 * proxy and UTF-8, then hand over to the full overloads, which replace a null proxy with the
 * user's default proxy and attach any caller headers. Get and Post turn a protocol-error
 * WebException into an HttpException that holds the status code and the body read by GetBody. The
 * extension methods build the form collection, header collection and URL-encoded query string
 * these calls send, and map an HttpException back to HttpStatusCode.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;

namespace ValteTra.Helper
{
    /// <summary>
    /// WebClient wrappers for download, GET and POST. HTTP error statuses are rethrown as
    /// HttpException carrying the response body.
    /// </summary>
    public static class HTTPHelper
    {
        /// <summary>
        /// Unlike Post and Get, a null proxy is not replaced with a default here; it is handed
        /// straight to WebClient.
        /// </summary>
        public static void DownloadFile(Uri uri, string fileName, IWebProxy proxy)
        {
            using (WebClient client = new WebClient()) {
                client.Proxy = proxy;
                // No WebException handling here, so an HTTP error status reaches the caller as a
                // raw WebException, not as HttpException.
                client.DownloadFile(uri, fileName);
            }
        }

        public static void DownloadFile(Uri uri, string fileName)
        {
            using (WebClient client = new WebClient()) {
                // Same as the overload above, but always uses the system web proxy.
                client.Proxy = WebRequest.GetSystemWebProxy();
                client.DownloadFile(uri, fileName);
            }
        }

        /// <summary>
        /// Returns an open response stream rather than buffered bytes, and errors are not wrapped
        /// into HttpException.
        /// </summary>
        public static Stream DownloadData(Uri uri, IWebProxy proxy)
        {
            using (WebClient client = new WebClient()) {
                client.Proxy = proxy;
                // The stream outlives the disposed WebClient; the caller must dispose it.
                return client.OpenRead(uri);
            }
        }

        /// <summary>
        /// As with the proxy overload, the caller owns and must dispose the returned stream.
        /// </summary>
        public static Stream DownloadData(Uri uri)
        {
            using (WebClient client = new WebClient()) {
                client.Proxy = WebRequest.GetSystemWebProxy();
                return client.OpenRead(uri);
            }
        }

        [Obsolete("Use HTTPHelperV40.Post() if framework >= 4.0")]
        public static string Post(Uri uri, IEnumerable<KeyValuePair<string, string>> parms, IWebProxy proxy, WebHeaderCollection headers = null, Encoding encoding = null)
        {
            if (parms == null) {
                // The argument name passed here is a full sentence, not the parameter name.
                throw new ArgumentNullException("parms is null - unable to Post");
            }

            if (encoding == null) {
                encoding = Encoding.UTF8;
            }

            if (proxy == null) {
                // A null proxy means the user's default proxy; the overloads without a proxy
                // argument pass the system proxy instead.
                proxy = ProxyHelper.GetDefaultUserProxy();
            }

            // Only assigned when the upload succeeds; every failure path leaves by throwing.
            string sRet = null;

            try {
                using (var client = new WebClient()) {
                    client.Encoding = encoding;
                    client.Proxy = proxy;

                    if (headers != null) {
                        // Replaces the client's whole header collection with the caller's
                        // instance.
                        client.Headers = headers;
                    }

                    // Sent as form-encoded name/value pairs; duplicate keys are kept.
                    var response = client.UploadValues(uri, parms.ToNameValueCollection());

                    // The response is decoded with the same encoding used for the request.
                    sRet = encoding.GetString(response);
                }
            } catch (WebException e) {
                // Only protocol errors carry an HttpWebResponse; timeouts, DNS and connection
                // failures are rethrown unchanged.
                if (e.Status == WebExceptionStatus.ProtocolError) {
                    var wrsp = (HttpWebResponse)e.Response;
                    // GetBody swallows read failures, so an unreadable body never hides the
                    // original status code.
                    var body = wrsp.GetBody();

                    // The body may be null if it could not be read.
                    throw new HttpException((int)wrsp.StatusCode, body, e);
                } else {
                    // A bare throw keeps the original exception and its stack trace for
                    // non-protocol failures.
                    throw;
                }
            }

            return sRet;
        }

        /// <summary>
        /// Sends the raw string as the request body, with no form encoding applied.
        /// </summary>
        [Obsolete("Use HTTPHelperV40.Post() if framework >= 4.0")]
        public static string Post(Uri uri, string data, IWebProxy proxy, WebHeaderCollection headers = null, Encoding encoding = null)
        {
            if (data == null) {
                throw new ArgumentNullException("data is null - unable to Post");
            }

            if (proxy == null) {
                proxy = ProxyHelper.GetDefaultUserProxy();
            }

            if (encoding == null) {
                encoding = Encoding.UTF8;
            }

            string sRet = null;

            try {
                using (var client = new WebClient()) {
                    client.Encoding = encoding;
                    client.Proxy = proxy;

                    if (headers != null) {
                        client.Headers = headers;
                    }

                    // UploadString turns data into bytes with client.Encoding and returns the
                    // reply as a string, so no manual GetString step is needed here.
                    sRet = client.UploadString(uri, data);
                }
            } catch (WebException e) {
                if (e.Status == WebExceptionStatus.ProtocolError) {
                    var wrsp = (HttpWebResponse)e.Response;
                    var body = wrsp.GetBody();

                    throw new HttpException((int)wrsp.StatusCode, body, e);
                } else {
                    throw;
                }
            }

            return sRet;
        }

        /// <summary>
        /// Passes the system proxy explicitly, so the user-default fallback in the full overload is
        /// not used; headers stay null and the encoding defaults to UTF-8.
        /// </summary>
        [Obsolete("Use HTTPHelperV40.Post() if framework >= 4.0")]
        public static string Post(Uri uri, IEnumerable<KeyValuePair<string, string>> parms)
        {
            var proxy = WebRequest.GetSystemWebProxy();

            return Post(uri, parms, proxy);
        }

        [Obsolete("Use HTTPHelperV40.Get() if framework >= 4.0")]
        public static string Get(Uri uri, IEnumerable<KeyValuePair<string, string>> parms, IWebProxy proxy, WebHeaderCollection headers = null, Encoding encoding = null)
        {
            string sRet = null;

            if (encoding == null) {
                encoding = Encoding.UTF8;
            }

            if (proxy == null) {
                proxy = ProxyHelper.GetDefaultUserProxy();
            }

            try {
                using (var client = new WebClient()) {
                    client.Encoding = encoding;
                    client.Proxy = proxy;
                    
                    if (headers != null) {
                        client.Headers = headers;
                    }

                    // A null parms skips the query; an empty sequence gives "" and appends only
                    // "?". ToQueryString is called twice.
                    var response = parms.ToQueryString() != null ?
                                client.DownloadData(AppendWithQuestionMark(uri).AbsoluteUri
                                                    + parms.ToQueryString()) :
                                client.DownloadData(uri.AbsoluteUri);

                    // The bytes are decoded with the caller's encoding, whatever charset the
                    // response declares.
                    sRet = encoding.GetString(response);
                }
            } catch (WebException e) {
                if (e.Status == WebExceptionStatus.ProtocolError) {
                    var wrsp = (HttpWebResponse)e.Response;
                    var body = wrsp.GetBody();

                    throw new HttpException((int)wrsp.StatusCode, body, e);
                } else {
                    throw;
                }
            }

            return sRet;
        }

        /// <summary>
        /// Takes no headers or encoding, and the whole body is buffered in memory before it is
        /// returned.
        /// </summary>
        [Obsolete("Use HTTPHelperV40.Get() if framework >= 4.0")]
        public static Stream Get(Uri uri, IEnumerable<KeyValuePair<string, string>> parms, IWebProxy proxy)
        {
            MemoryStream data = null;

            if (proxy == null) {
                proxy = ProxyHelper.GetDefaultUserProxy();
            }

            try {
                using (var client = new WebClient()) {
                    client.Proxy = proxy;

                    // Same query building as the string Get, but the bytes are returned as a
                    // MemoryStream.
                    var response = parms.ToQueryString() != null ?
                                client.DownloadData(AppendWithQuestionMark(uri).AbsoluteUri
                                                    + parms.ToQueryString()) :
                                client.DownloadData(uri.AbsoluteUri);

                    // The stream starts at position 0, so the caller can read it directly.
                    data = new MemoryStream(response);
                }
            } catch (WebException e) {
                if (e.Status == WebExceptionStatus.ProtocolError) {
                    var wrsp = (HttpWebResponse)e.Response;
                    var body = wrsp.GetBody();

                    throw new HttpException((int)wrsp.StatusCode, body, e);
                } else {
                    throw;
                }
            }

            return data;
        }

        [Obsolete("Use HTTPHelperV40.Get() if framework >= 4.0")]
        public static string Get(Uri uri, IEnumerable<KeyValuePair<string, string>> parms, Encoding encoding = null)
        {
            IWebProxy proxy = WebRequest.GetSystemWebProxy();

            if (encoding == null) {
                encoding = Encoding.UTF8;
            }

            // The named argument skips headers, so no custom headers are sent.
            return Get(uri, parms, proxy, encoding: encoding);
        }

        [Obsolete("Use HTTPHelperV40.Get() if framework >= 4.0")]
        public static string Get(Uri uri, Encoding encoding = null)
        {
            IWebProxy proxy = WebRequest.GetSystemWebProxy();

            if (encoding == null) {
                encoding = Encoding.UTF8;
            }

            // A null parms requests the URI exactly as given, without adding "?".
            return Get(uri, null, proxy, encoding: encoding);
        }

        /// <summary>
        /// Requests the URI exactly as given, with the system proxy, and returns the buffered body
        /// as a stream.
        /// </summary>
        public static Stream Get(Uri uri)
        {
            IWebProxy proxy = WebRequest.GetSystemWebProxy();

            return Get(uri, null, proxy);
        }

        public static Uri AppendWithQuestionMark(this Uri uri)
        {
            if (uri != null && !uri.AbsoluteUri.EndsWith("?")) {
                uri = new Uri(uri.AbsoluteUri + (uri.Query.Length == 0 ? "?" : "&"));
            }

            return uri;
        }

        /// <summary>
        /// A null response, a null stream or any read error is caught and gives null instead of an
        /// exception.
        /// </summary>
        public static string GetBody(this HttpWebResponse wrsp)
        {
            string body = null;

            try {
                using (var stm = wrsp.GetResponseStream()) {
                    using (var sr = new StreamReader(stm)) {
                        // Read with StreamReader's default UTF-8 decoding, regardless of the
                        // response charset.
                        body = sr.ReadToEnd();
                    }
                }
            } catch {
            }

            return body;
        }

        /// <summary>
        /// Pairs are added in sequence order. A null source throws NullReferenceException in the
        /// foreach.
        /// </summary>
        public static NameValueCollection ToNameValueCollection(this IEnumerable<KeyValuePair<string, string>> source)
        {
            NameValueCollection collection = new NameValueCollection();

            foreach (KeyValuePair<string, string> pair in source) {
                collection.Add(pair.Key, pair.Value);
            }

            return collection;
        }

        /// <summary>
        /// Add appends to a repeated header name instead of replacing its value.
        /// </summary>
        public static WebHeaderCollection ToWebHeaderCollection(this IEnumerable<KeyValuePair<string, string>> source)
        {
            WebHeaderCollection collection = new WebHeaderCollection();

            foreach (KeyValuePair<string, string> pair in source) {
                // WebHeaderCollection.Add rejects restricted or invalid header names by throwing.
                collection.Add(pair.Key, pair.Value);
            }

            return collection;
        }

        /// <summary>
        /// Null in gives null out, which Get uses to skip the query. Example: a="1", b="x&amp;y"
        /// gives "a=1&amp;b=x%26y". A null value gives "a=", and an empty sequence gives "".
        /// </summary>
        public static string ToQueryString(this IEnumerable<KeyValuePair<string, string>> source)
        {
            if (source == null) {
                return null;
            }

            var queryString = new List<string>();

            foreach (var item in source) {
                // Only values are URL-encoded; keys are sent as given.
                queryString.Add(item.Key + "=" + HttpUtility.UrlEncode(item.Value));
            }

            return string.Join("&", queryString.ToArray());
        }

        /// <summary>
        /// Maps the exception's numeric code through its string form. Example: 404 becomes "404",
        /// which parses to HttpStatusCode.NotFound.
        /// </summary>
        public static HttpStatusCode GetStatusCode(this HttpException exception)
        {
            HttpStatusCode result;

            // An unparsable code leaves default(HttpStatusCode), which is 0. Numeric strings parse
            // even when not defined, so any code is kept.
            EnumHelper.TryParse(exception.GetHttpCode().ToString(), out result);

            return result;
        }
    }
}
