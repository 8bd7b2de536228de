/*
 * A plain property bag describing one file: its original and quarantine locations, size,
 * attributes, times, hashes, owner and security descriptor. The nullable values let an unset field
 * stay distinct from a real zero or false. TelemetryHelper serializes an instance to JSON, and
 * from SetFileInfo only the path and hashes are filled.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Xml.Serialization;
using ValteTra.Core;
using ValteTra.Helper;
using RemediationServiceContractLib;

namespace RemediationCommon.Entities
{
    public class FileMetadata
    {
        /// <summary>
        /// XmlIgnore keeps the live security object, the two inheritance flags and the quarantine
        /// file name out of XmlSerializer output, while the string Sddl property is still
        /// serialized.
        /// </summary>
        [XmlIgnore]
        public FileSecurity FileSecurity { get; set; }

        [XmlIgnore]
        public bool? InheritsAccess { get; set; }

        [XmlIgnore]
        public bool? InheritsAudit { get; set; }

        public bool IsFileStream { get; set; }

        public FileAttributes? Attributes { get; set; }

        public ulong? OriginalFileSize { get; set; }

        public string OriginalPath { get; set; }
        public string QuarantinePath { get; set; }
        [XmlIgnore]
        public string QuarantineFileName { get; set; }
        
        public ClientIdentifier ClientId { get; set; }
        public DateTime? LastModificationTime { get; set; }

        public DateTime? QuarantineDate { get; set; }        

        public string ServiceVersion { get; set; }

        public string MD5HashString { get; set; }

        public string SHAHashString { get; set; }

        public string MachineName { get; set; }

        public string FileOwner { get; set; }

        public string Sddl { get; set; }        
    }
}
