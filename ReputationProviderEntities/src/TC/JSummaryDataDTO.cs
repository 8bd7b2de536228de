/*
 * Feature summary of a hash reply: per-feature statistics, feature name lists split into all,
 * malicious and benign, and their counts, mapped from JSON keys.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ReputationProvider.Entities.TC
{
    public class JSummaryDataDTO
    {
        [JsonProperty("featuresStatistics")]
        public IEnumerable<JFeatureStatistics> FeaturesStatistics { get; set; }

        [JsonProperty("malicious_features")]
        public IEnumerable<string> MaliciousFeatures { get; set; }

        [JsonProperty("features")]
        public IEnumerable<string> Features { get; set; }

        [JsonProperty("benign_features")]
        public IEnumerable<string> BenignFeatures { get; set; }

        /// <summary>
        /// Counts are separate fields; nothing here keeps them equal to the lengths of the lists.
        /// </summary>
        [JsonProperty("features_count")]
        public int FeaturesCount { get; set; }

        [JsonProperty("malicious_features_count")]
        public int MaliciousFeaturesCount { get; set; }

        [JsonProperty("benign_features_count")]
        public int BenignFeaturesCount { get; set; }
    }
}
