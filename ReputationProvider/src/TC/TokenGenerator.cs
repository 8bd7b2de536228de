/*
 * Keeps one TC access token in a static field, shared by every request configuration in the
 * process. GetToken returns the cached value. When the cache is empty or renewal is forced, it
 * calls GenerateToken with the configured client key. Both methods hold the same lock, so only one
 * token request runs at a time.
 */
using System;
using ValteTra.Helper;
using ValteTra.Helper.Log;
using ReputationProvider.Core;

namespace ReputationProvider.TC
{
    public static class TokenGenerator
    {
        private static string _token;

        private static System.Type _source = typeof(TokenGenerator);

       /// <summary>
       /// C# locks are reentrant, so GenerateToken can take this lock again while GetToken already
       /// holds it.
       /// </summary>
       private static Object _lock = new Object();

        internal static void GenerateToken(TokenConfiguration conf)
        {
            lock (_lock)
            {
                System.Net.Http.HttpResponseMessage res = null;
                try
                {
                    CallbackLogManager.Instance.Debug(_source, "Generate TC Token");
                    bool bypassedProxy;
                    res = HTTPHelperV40.GetSync(conf.Uri, conf.QueryParms,null, out bypassedProxy, conf.Headers, conf.Timeout);
                    // Only an OK response replaces the token; any other status leaves the previous
                    // token in place.
                    if (res.StatusCode==System.Net.HttpStatusCode.OK)
                    {
                        _token = HTTPHelperV40.ReadAsStringSync(res.Content);
                        CallbackLogManager.Instance.Debug(_source, "TC Token generated");
                    }
                }
                catch (System.Web.HttpException httpEx)
                {
                    ReputationProviderException.AddHttpExceptionData(httpEx, conf);
                    LogHelper.LogError(_source, "An HTTP error occurred in GenerateToken", httpEx, FR.Entities.Telemetry.TelemetryTypes.ReputationServerException);
                    
                    
                }
                catch (Exception e)
                {
                   

                    // A timed-out synchronous call surfaces as an AggregateException wrapping
                    // OperationCanceledException, and it is logged as a TimeoutException instead.
                    // Both catch blocks log and return without changing _token.
                    if (e is AggregateException && e.InnerException is OperationCanceledException)
                    {
                        var additionalInformation = "HTTP timeout - Unable to generate token";
                        var newEx = new TimeoutException(additionalInformation);
                        ReputationProviderException.AddExceptionData(newEx, conf);
                        LogHelper.LogError(_source, "HTTP timeout - Unable to generate token", newEx, FR.Entities.Telemetry.TelemetryTypes.ReputationServerException);
                      
                    }
                    else
                    {
                        ReputationProviderException.AddExceptionData(e, conf);
                        LogHelper.LogError(_source, "Unable to generate token", e, FR.Entities.Telemetry.TelemetryTypes.ReputationServerException);
                    }
                 
                  
              
                }
            }
        }



        public static string GetToken(bool forceGeneration=false)
        {

            lock (_lock)
            {
                // On the first call _token is null, so a token is fetched. Later calls return the
                // cache until a caller passes true, as DataFetcher does after a Forbidden
                // response.
                if (String.IsNullOrEmpty(_token)||forceGeneration)
                {
                    GenerateToken(new TokenConfiguration(Common.Helper.ConfigurationManagerTC.Instance.TC_ClientKey));
                }

                    
                // May return null, or the earlier token, if generation failed.
                return _token;
              }
            }
        

    }
}
