/*
 * Groups an ssdeep hash and block size with the file and URL request data for one reputation
 * lookup.
 */
using FR.Entities.RequestData;

namespace Entities.Context
{
    public class ReputationContext
    {
        public SsdeepContext Ssdeep { get; set; }
        public FileRequestData FileRequestData;
        public URLRequestData URLRequestData;
    }

    public class SsdeepContext
    {
        public string ssdeep_hash;
        public int ssdeep_block_size;
    }
}
