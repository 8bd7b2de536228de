using System.Collections.Generic;
using ReputationProvider.Entities.Core;

namespace ReputationProvider.Entities.TC.Enum
{
    /// <summary>
    /// Scan findings for a file. The detections text is split into two integers; following the
    /// order given above, "28 / 38" gives TotalScanners 28 and DetectByScanners 38.
    /// </summary>
    public class JFindingsDataDTO : JRepObject, System.IEquatable<JFindingsDataDTO>
    {
        /// <summary>
        /// "detections": "28 / 38",
        /// "[TotalScanners / DetectByScanners]"
        /// </summary>
        public int TotalScanners { get; set; }

        public int DetectByScanners { get; set; }
        /// <summary>
        /// "original_filename": "32._Extortion_email_-_URGENT_RESPONSE.PDF.zip",
        /// </summary>
        public string OriginalFileName { get; set; }
        /// <summary>
        /// "file_type": "Zip"
        /// </summary>
        public string FileType { get; set; }
        /// <summary>
        /// "file_size": 339238
        /// </summary>
        public long FileSize { get; set; }
        /// <summary>
        /// "file_version": "1.1.22655.23672"
        /// </summary>
        public string FileVersion { get; set; }
        /// <summary>
        /// "company":"adobe"
        /// </summary>
        public string Company { get; set; }
        /// <summary>
        /// "signed_by": [
        /// “Adobe Systems Incorporated”, 
        /// “VeriSign Class 3 Code Signing 2010 CA”, 
        /// “VeriSign Universal Root Certification Authority”]
        /// </summary>
        public IEnumerable<string> SignedBy { get; set; }

        /// <summary>
        ///  "first_seen": "2018-01-05T15:09:45Z"
        /// </summary>
        public string FirstSeen { get; set; }

        /// <summary>
        /// Compares every field except SignedBy, so two findings with different signers still count
        /// as equal.
        /// </summary>
        public bool Equals(JFindingsDataDTO other)
        {
            return other != null
                && this.TotalScanners == other.TotalScanners
                && this.DetectByScanners == other.DetectByScanners
                && this.OriginalFileName == other.OriginalFileName
                && this.FileType == other.FileType
                && this.FileSize == other.FileSize
                && this.FileVersion == other.FileVersion
                && this.Company == other.Company
                && this.FirstSeen == other.FirstSeen;
        }
    }
}
