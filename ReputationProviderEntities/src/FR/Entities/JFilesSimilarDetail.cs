/*
 * Maps one similar-file entry from snake_case JSON keys: hashes, classification text, file type,
 * malware family and an integer ssdeep similarity score; JFileRelatedResources keeps a list of
 * these.
 */
using Newtonsoft.Json;

namespace FR.Entities
{
    public class JFilesSimilarDetail
    {
        [JsonProperty("md5")]
        public string MD5 { get; set; }

        [JsonProperty("sha256")]
        public string SHA256 { get; set; }

        [JsonProperty("ssdeep")]
        public string Ssdeep { get; set; }

        [JsonProperty("classification")]
        public string Classification { get; set; }

        [JsonProperty("ssdeep_similarity")]
        public int SsdeepSimilarity { get; set; }

        [JsonProperty("file_type")]
        public string FileType { get; set; }

        [JsonProperty("malware_family")]
        public string MalwareFamily { get; set; }
    }
}
