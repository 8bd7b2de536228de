using System;
using System.Net;
using System.Web;
using ValteTra.Core;
using ValteTra.Helper;
using ValteTra.Helper.Log;
using ReputationProvider.Core;
using ReputationProvider.Entities.Core;
using FR.Entities;
using ReputationProvider.Common.Helper;

namespace ReputationProvider.TC
{
    /// <summary>
    /// TC HTTP data fetcher
    /// Renews the TC token when the server answers Forbidden
    /// </summary>
    public class DataFetcher : DataFetcherBase
    {
        private System.Type _source = typeof(DataFetcher);
        /// <summary>
        /// Read once when the fetcher is built, so a later change to the configured URI does not
        /// reach an existing instance.
        /// </summary>
        private Uri _TokenURI = ConfigurationManagerTC.Instance.TC_TokenUri;


        /// <summary>
        /// Every new fetcher resets the shared retry counter to 1. The limit is therefore counted
        /// per fetcher creation, not per process.
        /// </summary>
        public DataFetcher() : base(HttpVerbs.Post)
        {
            //reset retry counter 
            ConfigurationManagerTC.Instance.TC_TokenRetry = 1;
        }
        #region HandleException
        /// <summary>
        /// Handle HTTP Exception
        /// </summary>
        /// <param name="httpEx">HTTP exception raised by the request</param>
        /// <param name="obj">Exception data returned</param>
        /// <returns></returns>
        public override JRepObject OnHttpException(HttpException httpEx, JRepObject obj)
        {
            // Only a 403 triggers a token renewal. It is retried while the counter is at most
            // TC_TokenRetryCount, so a count of 2 allows two renewals. Other errors pass through
            // unchanged.
            if (httpEx.GetStatusCode() == HttpStatusCode.Forbidden && 
                ConfigurationManagerTC.Instance.TC_TokenRetry <= ConfigurationManagerTC.Instance.TC_TokenRetryCount)
            {
                // Token might be expired
                CallbackLogManager.Instance.DebugFormat(_source, "Retry {0}/{1} to get TC Token", ConfigurationManagerTC.Instance.TC_TokenRetry, ConfigurationManagerTC.Instance.TC_TokenRetryCount);
                string token = TokenGenerator.GetToken(true);
                // If renewal fails the old token is kept, but the request is still retried and
                // counted.
                if (token != null)
                {
                    ConfigurationManagerTC.Instance.TC_Token = token;
                }
                obj.Retry = true;
                ConfigurationManagerTC.Instance.TC_TokenRetry= ConfigurationManagerTC.Instance.TC_TokenRetry +1;
            }
            return obj;
        }
        #endregion
    }
}
