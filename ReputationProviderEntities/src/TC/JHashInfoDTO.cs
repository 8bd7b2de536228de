using Newtonsoft.Json;
using ReputationProvider.Entities.Core;
using ReputationProvider.Entities.TC.Enum;

namespace ReputationProvider.Entities.TC
{
    /// <summary>
    /// Full result for one hash lookup, built around a JSON object together with its provider and
    /// status.
    /// </summary>
    public class JHashInfoDTO : JRepObject
    {
        /// <summary>
        /// Provide the Json Object by the specific constructor 
        /// of the JObject.
        /// Relevant to the Task
        /// </summary>
        public JHashInfoDTO(JRepObject obj)
            : base(obj, obj.ProviderName, obj.StatusCode, obj.StatusText, obj.Retry)
        {
        }

        /// <summary>
        /// hash
        /// </summary>
        public string ResourceName { get; set; }

        /// <summary>
        /// reputation
        /// </summary>
        public JReputationDataDTO ReputationData { get; set; }

        /// <summary>
        /// findings
        /// </summary>
        public JFindingsDataDTO Findings { get; set; }

        /// <summary>
        /// summary
        /// </summary>
        public JSummaryDataDTO Summary { get; set; }

        /// <summary>
        /// context
        /// </summary>
        public JFileContextDataDTO Context { get; set; }

        /// <summary>
        /// "responseCode": "Success"
        /// </summary>
        public ResponseCodeTC ResponseCode { get; set; }
    }
}
