/*
 * Attaches request context to an exception's Data dictionary before logging: provider, full
 * request URL, body, timeout, process name and request ID.
 */
using ValteTra.Helper;
using ReputationProvider.Common.Helper;
using System;
using System.Web;

namespace ReputationProvider.Core
{
    public static class ReputationProviderException
    {
        /// <summary>
        /// HTTP failures get the common entries plus the HTTP code and status. Each key goes in
        /// through Data.Add, which throws if the key already exists, so tagging the same exception
        /// twice fails.
        /// </summary>
        public static void AddHttpExceptionData(HttpException ex, IHttpConfiguration config, string requestData = null)
        {
            AddExceptionData(ex, config, requestData);
            ex.Data.Add("HttpCode", ex.GetHttpCode());
            ex.Data.Add("HttpStatus", ex.GetStatusCode());
        }

        public static void AddExceptionData(Exception ex, IHttpConfiguration config, string requestData = null)
        {
            ex.Data.Add("Provider", config.Provider);
            ex.Data.Add("RequestURL", ConstructRequestURI(config));
            ex.Data.Add("RequestContent", requestData);
            ex.Data.Add("RequestTimeout", config.Timeout);
            ex.Data.Add("RequestOrigin", ProcessHelper.TryGetCurrentProcessName());
            ex.Data.Add("RequestID", RequestIDGenerator.RequestID);
        }

        /// <summary>
        /// Gives the bare absolute URI when the parameters produce no query string, otherwise the
        /// URI with the encoded parameters appended.
        /// </summary>
        private static string ConstructRequestURI(IHttpConfiguration config)
        {
            // No parameters
            if (config.QueryParms.ToQueryString() == null)
            {
                return config.Uri.AbsoluteUri;
            }
            // At least one parameter
            else
            {
                // Adds a "?" (an "&" after an existing query) and then the encoded parameters.
                return config.Uri.AppendWithQuestionMark().AbsoluteUri + config.QueryParms.ToQueryString();
            }
        }
    }
}
