using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ReputationProvider.Entities.Core.Enum;
using System;
using System.Net;

namespace ReputationProvider.Entities.Core
{
    /// <summary>
    /// Only members marked with JsonProperty are serialized, so Retry never appears in the output.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class JRepObject : JObject
    {
        [JsonProperty("providerName")]
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public ReputationProviderType ProviderName { get; set; }

        /// <summary>
        /// http status code
        /// HTTP status codes are three-digit codes that are grouped into five different classes:
        /// 1xx (Informational). The request was received, continuing process.
        /// 2xx (Successful). The request was successfully received, understood, and accepted
        /// 3xx (Redirection). Further action needs to be taken in order to complete the request.
        /// 4xx (Client Error). The request contains bad syntax or cannot be fulfilled.
        /// 5xx (Server Error). The server failed to fulfill an apparently valid request
        /// </summary>
        [JsonProperty("statusCode")]
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public HttpStatusCode StatusCode { get; set; }

        /// <summary>
        /// Has no JsonProperty, so it is left out of the JSON text and exists only in memory.
        /// </summary>
        public bool Retry { get; set; }

        /// <summary>
        /// Description that show according the statusCode value
        /// </summary>
        [JsonProperty("statusText")]
        public string StatusText { get; set; }

        /// <summary>
        /// constructor of the object based on the base class of JsonObject
        /// </summary>
        public JRepObject() : base() { }

        /// <summary>
        /// will set the objet from given JObject typed object
        /// </summary>
        /// <param name="obj"></param>
        public JRepObject(JObject obj, ReputationProviderType providerName, HttpStatusCode statusCode, string statusText, bool retry)
            : base(obj)
        {
            this.ProviderName = providerName;
            this.StatusCode = statusCode;
            this.StatusText = statusText;
            this.Retry = retry;
        }

        public JRepObject(JObject obj, ReputationProviderType providerType)
            : base(obj)
        {
            this.ProviderName = providerType;
        }

        public JRepObject(ReputationProviderType providerType)
            : base()
        {
            this.ProviderName = providerType;
        }

        /// <summary>
        /// toString that merge the json String of the JRepObject child
        /// including the JRepObject params (as abstract)
        /// </summary>
        /// <param name="formatting"></param>
        /// <returns></returns>
        public new string ToString(Newtonsoft.Json.Formatting formatting = Newtonsoft.Json.Formatting.None)
        {
            // Takes the JSON tokens held by the JObject base.
            var mergedObject = JObject.Parse(base.ToString());
            // Serializes the opted-in properties (provider, status code and status text), with
            // enums written as names.
            var value = JObject.Parse(JsonConvert.SerializeObject(this));
            // Values from the properties win over base tokens that have the same key.
            mergedObject.Merge(value);
            return mergedObject.ToString(formatting);
        }

    }
}
