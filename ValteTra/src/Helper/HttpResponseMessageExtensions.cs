using System.Net.Http;
using System.Web;

namespace ValteTra.Helper
{
    /// <summary>
    /// Extensions to HttpResponseMessage to provide EnsureSuccessStatusCode_
    /// </summary>
    public static class HttpResponseMessageExtensions
    {
        /// <summary>
        /// Throws an HttpException if the response does not indicate success.
        /// </summary>
        /// <param name="response">response to be checked</param>
        public static void EnsureSuccessStatusCode_(this HttpResponseMessage response)
        {
            if (!response.IsSuccessStatusCode)
            {
                string message = null;
                // The body is read twice, once to test and once to keep; reading works again only
                // because ReadAsStringAsync buffers the content.
                if (!string.IsNullOrWhiteSpace(HTTPHelperV40.ReadAsStringSync(response.Content)))
                {
                    message = HTTPHelperV40.ReadAsStringSync(response.Content);
                }
                else
                {
                    // Falls back to the reason phrase when the body is empty or only whitespace.
                    message = response.ReasonPhrase;
                }
                throw new HttpException((int)response.StatusCode, message);
            }
        }
    }
}
