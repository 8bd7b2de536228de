using Newtonsoft.Json;
using ReputationProvider.Entities.Core;
using ReputationProvider.Entities.TC.Enum;

namespace ReputationProvider.Entities.TC
{
    /// <summary>
    /// Full result for one IP lookup; the reputation part uses the IP classification set.
    /// </summary>
    public class JIPInfoDTO : JRepObject
    {
        /// <summary>
        /// Provide the Json Object by the specific constructor 
        /// of the JObject.
        /// Relevant to the Task
        /// </summary>
        public JIPInfoDTO(JRepObject obj)
            : base(obj, obj.ProviderName, obj.StatusCode, obj.StatusText, obj.Retry)
        {
        }

        /// <summary>
        /// IP
        /// </summary>
        public string ResourceName { get; set; }

        /// <summary>
        /// Reputation
        /// </summary>
        public JIPReputationDataDTO ReputationData { get; set; }

        /// <summary>
        /// context
        /// </summary>
        public JIPContextDataDTO Context { get; set; }

        /// <summary>
        /// "responseCode": "Success"
        /// </summary>
        public ResponseCodeTC ResponseCode { get; set; }
    }
}
