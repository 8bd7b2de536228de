using ReputationProvider.Entities.Core;
using ReputationProvider.Entities.TC.Enum;

namespace ReputationProvider.Entities.TC
{

    /// <summary>
    /// Full result for one URL lookup; the reputation part uses the URL classification set.
    /// </summary>
    public class JURLInfoDTO : JRepObject
    {
        /// <summary>
        /// Provide the Json Object by the specific constructor 
        /// of the JObject.
        /// Relevant to the Task
        /// </summary>
        public JURLInfoDTO(JRepObject obj)
            : base(obj, obj.ProviderName, obj.StatusCode, obj.StatusText, obj.Retry)
        {
        }

        /// <summary>
        /// url
        /// </summary>
        public string ResourceName { get; set; }

        /// <summary>
        /// reputation
        /// </summary>
        public JURLReputationDataDTO ReputationData { get; set; }

        /// <summary>
        /// context
        /// </summary>
        public JURLContextDataDTO Context { get; set; }

        /// <summary>
        /// "responseCode": "Success"
        /// </summary>
        public ResponseCodeTC ResponseCode { get; set; }

    }
}
