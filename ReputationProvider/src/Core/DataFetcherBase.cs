/*
 * Sends one HTTP request described by an IHttpConfiguration and turns the reply into a JRepObject
 * that carries the provider and a status code. GetInfo picks GET or POST from the verb fixed at
 * construction and reads the body as UTF-8 JSON. An empty body maps to NoContent, an HttpException
 * to its own status, and a timeout or any other failure to InternalServerError. Before a failure
 * result is built, the exception is tagged with request details by ReputationProviderException and
 * logged. Derived fetchers adjust the flow through three virtual hooks, PostFetchingData,
 * OnHttpException and SetStatusCode, called in that order.
 */
#region Using Directives

using ValteTra.Helper;
using FR.Entities.Telemetry;
using Newtonsoft.Json.Linq;
using ReputationProvider.Entities.Core;
using ReputationProvider.Entities.Core.Enum;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web;

#endregion

namespace ReputationProvider.Core
{
    public abstract class DataFetcherBase : IDataFetcher
    {
        #region Fields

        /// <summary>
        /// Only Get is singled out; every other value, Delete or Put included, takes the POST
        /// branch and needs an IHttpConfigurationPost.
        /// </summary>
        private readonly HttpVerbs _command;

        private readonly Type _source = typeof(DataFetcherBase);

        #endregion

        #region Constructors and Destructors

        public DataFetcherBase(HttpVerbs command)
        {
            _command = command;
        }

        #endregion

        #region Public Methods and Operators

        public virtual JRepObject GetInfo(IHttpConfiguration configuration)
        {
            JRepObject result = null;
            Stream stream = null;
            HttpResponseMessage response = null;
            string data = null;

            try
            {
                if (_command == HttpVerbs.Get)
                {
                    // A configuration of the other interface throws InvalidCastException here, and
                    // the general catch turns that into an InternalServerError result.
                    var configurationGet = (IHttpConfigurationGet)configuration;

                    var bypassedProxy = false;
                    // The blocking .Result holds the calling thread until the content stream is
                    // ready.
                    response = HTTPHelperV40.GetSync(configurationGet.Uri, configurationGet.QueryParms, configurationGet.Proxy, out bypassedProxy, configurationGet.Headers, configurationGet.Timeout);
                    stream = response.Content.ReadAsStreamAsync().Result;
                }
                else
                {
                    var configurationPost = (IHttpConfigurationPost)configuration;
                    // Captured before the request so the catch blocks can attach the POST body to
                    // the exception; on the GET path it stays null.
                    data = configurationPost.Data;

                    var bypassedProxy = false;
                    response = HTTPHelperV40.PostSync(configurationPost.Uri, configurationPost.Data, out bypassedProxy, configurationPost.QueryParms, configurationPost.Proxy, configurationPost.Headers, configurationPost.Timeout, null, null, null);
                    stream = response.Content.ReadAsStreamAsync().Result;
                }

                // A null or zero-length body skips parsing and yields an empty object with
                // NoContent instead of an error.
                if (stream != null && stream.Length > 0)
                {
                    stream = PostFetchingData(stream);
                    // The hook may replace the stream first; the text must be a JSON object, or
                    // JObject.Parse throws and the general catch returns InternalServerError with
                    // the exception text.
                    result = new JRepObject(JObject.Parse(StreamHelper.ToString(stream, Encoding.UTF8)), configuration.Provider);
                    result.StatusCode = HttpStatusCode.OK;
                }
                else
                {
                    result = new JRepObject(configuration.Provider);
                    result.StatusCode = HttpStatusCode.NoContent;
                }
            }
            catch (HttpException httpEx)
            {
                ReputationProviderException.AddHttpExceptionData(httpEx, configuration, data);

                LogHelper.LogError(_source, @"HTTP error", httpEx, TelemetryTypes.ReputationServerException);
                // The status comes from the HttpException itself and its message becomes
                // StatusText; OnHttpException may then replace this object.
                result = GetReputationObject(configuration.Provider, httpEx.GetStatusCode(), httpEx.Message);

                result = OnHttpException(httpEx, result);
            }
            catch (Exception ex)
            {
                string message;
                Exception exception;

                // A cancelled request surfaces through the blocking .Result as an
                // AggregateException, so this case is reported as a TimeoutException and the logs
                // and exception data show a timeout rather than the wrapper.
                if (ex is AggregateException && ex.InnerException is OperationCanceledException)
                {
                    message = "HTTP timeout";
                    exception = new TimeoutException(message);
                    ReputationProviderException.AddExceptionData(exception, configuration, data);
                }
                else
                {
                    message = "Unexcepted error in GetInfo";
                    exception = ex;
                    ReputationProviderException.AddExceptionData(exception, configuration, data);
                }

                LogHelper.LogError(_source, message, exception, TelemetryTypes.ReputationServerException);
                // Unlike the HTTP branch, StatusText gets the full exception text, stack trace
                // included.
                result = GetReputationObject(configuration.Provider, HttpStatusCode.InternalServerError, exception.ToString());
            }

            // Every path, success or failure, passes through SetStatusCode, so an override also
            // sees error results.
            return SetStatusCode(result);
        }

        /// <summary>
        /// Builds an empty object for the provider that carries only a status code and a text.
        /// </summary>
        private static JRepObject GetReputationObject(ReputationProviderType provider, HttpStatusCode statusCode, string message)
        {
            var result = new JRepObject(provider);
            result.StatusCode = statusCode;
            result.StatusText = message;

            return result;
        }

        public virtual JRepObject OnHttpException(HttpException httpEx, JRepObject obj)
        {
            return obj;
        }

        public virtual JRepObject SetStatusCode(JRepObject obj)
        {
            return obj;
        }

        /// <summary>
        /// Runs only on a non-empty body, before JSON parsing; by default it returns the stream
        /// unchanged.
        /// </summary>
        public virtual Stream PostFetchingData(Stream input)
        {
            return input;
        }

        #endregion
    }
}
