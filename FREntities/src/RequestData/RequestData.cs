/*
 * Plain public-field carriers for the input of a reputation lookup. File details hold the path,
 * backup path, extension, MD5 and signature data. A file request adds option flags, and a URL
 * request adds the communicating process and the destination IP.
 */
using System.Collections.Generic;

namespace FR.Entities.RequestData
{
    public class BriefSignature
    {
        public string CN;
        public string SHA1;
    }

    public class DigitalSignature
    {
        /// <summary>
        /// This is held separately from signature_list, and nothing here requires it to be one of
        /// that list's entries.
        /// </summary>
        public BriefSignature last_signature;
        public List<BriefSignature> signature_list;
    }

    public class FileInformation
    {
        public string Path;
        public string BackupPath;
        public string Extension;
        public string MD5;

        public DigitalSignature Signature;
    }

    public class FileRequestData
    {
        public bool SsdeepEnabled;
        public bool IncludeTCVerdict;
        public string ck;
        public FileInformation FileInfo;
    }

    public class URLRequestData
    {
        public FileInformation CommunicatingProcess;
        public string DestinationIP;
    }
}
