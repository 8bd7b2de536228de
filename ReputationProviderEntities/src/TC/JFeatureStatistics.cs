/*
 * One feature statistic row in a summary, mapped from camelCase JSON keys; classification and
 * confidence stay raw strings rather than enums, and risk is a double.
 */
using Newtonsoft.Json;

namespace ReputationProvider.Entities.TC
{
    public class JFeatureStatistics
    {
        [JsonProperty("featureName")]
        public string FeatureName { get; set; }

        [JsonProperty("resourceType")]
        public string ResourceType { get; set; }

        [JsonProperty("classification")]
        public string Classification { get; set; }

        [JsonProperty("confidence")]
        public string Confidence { get; set; }

        [JsonProperty("risk")]
        public double Risk { get; set; }

        [JsonProperty("indication")]
        public string Indication { get; set; }
    }
}
