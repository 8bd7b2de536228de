/*
 * Pairs a request id with its archive path and holds nothing else.
 */
using System;

namespace RemediationDBLib
{
    public class IdAndArchivePath
    {
        public long RequestId { get; set; }
        public String ArchivePath { get; set; }        
    }
}
