/*
 * Holds the reputation result for one file: hashes, file metadata, signer names, scores, scanner
 * counts, verdict enums and optional summary data. Data members are written after those of the
 * base class, in the order given by their Order values. Both constructors and the deserializing
 * hook call Initialize, so SignedBy, MalwareTypes and RelatedFiles with its similar-files list
 * start out non-null. ToString returns the object as data contract XML.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using ValteTra.Helper;
using FR.Entities.Core;

namespace FR.Entities.DTOs
{
    /// <summary>
    /// Threat, Trust and Risk start at -1 to mean not yet set, as distinct from a real score of
    /// zero.
    /// </summary>
    [DataContract(Name="FileReputationInfo", Namespace="")]
    public class FileReputationInfoDTO : ReputationInfoDTOBase
    {
        /// <summary>
        /// These fields are always emitted, so a score that was never set is written as -1 rather
        /// than left out.
        /// </summary>
        int _Threat = -1;
        int _Trust = -1;
        double _Risk = -1;

        /// <summary>
        /// Initialize runs here and in the resource constructor, so a newly built object already
        /// has its collections.
        /// </summary>
        public FileReputationInfoDTO()
            : base()
        {
            this.Initialize();
        }
        
        /// <summary>
        /// Hash strings left null are omitted from the XML; an empty string is still written.
        /// </summary>
        [DataMember(Order=2, EmitDefaultValue=false)]
        public string Md5 { get; set; }

        [DataMember(Order=3, EmitDefaultValue=false)]
        public string Sha1 { get; set; }

        [DataMember(Order=4, EmitDefaultValue=false)]
        public string Sha256 { get; set; }

        [DataMember(Order=5, EmitDefaultValue=false)]
        public string OriginalFileName { get; set; }

        /// <summary>
        /// Always written, so a size of 0 appears in the XML even when unknown.
        /// </summary>
        [DataMember(Order=6)]
        public long FileSize { get; set; }

        [DataMember(Order = 7, EmitDefaultValue = false)]
        public string FileVersion { get; set; }

        [DataMember(Order = 8, EmitDefaultValue = false)]
        public string CompanyName { get; set; }

        /// <summary>
        /// No EmitDefaultValue here: the list is created in Initialize so an empty element is
        /// written, not left out.
        /// </summary>
        [DataMember(Order=9)]
        public SignerCollection SignedBy { get; set; }

        [DataMember(Order = 10, EmitDefaultValue = false)]
        public string FileType { get; set; }

        [DataMember(Order = 11, EmitDefaultValue = false)]
        public string FileTypeExtension { get; set; }

        [DataMember(Order = 12, EmitDefaultValue = false)]
        public string Trid { get; set; }

        [DataMember(Order=13, EmitDefaultValue = false)]
        public string Magic { get; set; }

        [DataMember(Order = 14, EmitDefaultValue = false)]
        public string MIMEType { get; set; }

        /// <summary>
        /// Threat is a plain wrapper over its field, so reading it before any set returns -1.
        /// </summary>
        [DataMember(Order = 15)]
        public int Threat
        {
            get { return this._Threat; }
            set { this._Threat = value; }
        }

        [DataMember(Order = 16)]
        public int Trust
        {
            get { return this._Trust; }
            set { this._Trust = value; }
        }

        /// <summary>
        /// Unlike the scores, the scanner counts have no -1 marker, so an unset count is written as
        /// 0.
        /// </summary>
        [DataMember(Order = 17)]
        public int TotalScanners { get; set; }

        [DataMember(Order = 18)]
        public int DetectByScanners { get; set; }

        [DataMember(Order = 19)]
        public bool IsWhite { get; set; }

        /// <summary>
        /// The enum members are always written; when never set they hold the enum's zero value.
        /// </summary>
        [DataMember(Order = 20)]
        public ReputationProvider.Entities.TC.Enum.FileClassification Classification { get; set; }

        [DataMember(Order = 21)]
        public ReputationProvider.Entities.TC.Enum.Severity Severity { get; set; }

        [DataMember(Order = 22)]
        public ReputationProvider.Entities.TC.Enum.Confidence Confidence { get; set; }

        [DataMember(Order = 23)]
        public double Risk 
        {
            get { return this._Risk; }
            set { this._Risk = value; }
        }

        [DataMember(Order = 24, EmitDefaultValue = false)]
        public string FirstSeen { get; set; }

        [DataMember(Order = 25, EmitDefaultValue = false)]
        public string MalwareFamily { get; set; }

        [DataMember(Order = 26, EmitDefaultValue = false)]
        public string ProtectionName { get; set; }
        
        /// <summary>
        /// With no EmitDefaultValue and the collections created in Initialize, MalwareTypes and
        /// RelatedFiles appear in the XML even when empty.
        /// </summary>
        [DataMember(Order = 27)]
        public MalwareTypesCollection MalwareTypes { get; set; }

        [DataMember(Order = 28)]
        public FileRelatedResources RelatedFiles { get; set; }

        [DataMember(Order = 29, EmitDefaultValue = false)]
        public string Ssdeep { get; set; }

        [DataMember(Order = 30, EmitDefaultValue = false)]
        public SummaryData Summary { get; set; }

        /// <summary>
        /// Initialize never sets Summary or TCVerdict, so both stay null and are left out of the
        /// XML unless assigned.
        /// </summary>
        [DataMember(Order = 31, EmitDefaultValue = false)]
        public TCVerdictData TCVerdict { get; set; }

        /// <summary>
        /// Constructors are not run when deserializing, so the collections are created here;
        /// without it, missing elements would leave them null.
        /// </summary>
        [OnDeserializing]
        void OnDeserializing(StreamingContext context)
        {
            this.Initialize();
        }

        void Initialize()
        {
            this.SignedBy = new SignerCollection();
            this.MalwareTypes = new MalwareTypesCollection();
            // The similar files list is created too, so callers can add to it without a null
            // check.
            this.RelatedFiles = new FileRelatedResources();
            this.RelatedFiles.SimilarFilesDetails = new List<FilesSimilarDetail>();
        }

        public string ToString(bool Indent)
        {
            return XMLHelper.DataContractSerialize(this, Indent);
        }

        /// <summary>
        /// Passing false gives compact XML without indentation.
        /// </summary>
        public override string ToString()
        {
            return ToString(false);
        }

        /// <summary>
        /// Sets Resource through the base constructor, then creates the collections.
        /// </summary>
        public FileReputationInfoDTO(string resource) : base(resource)
        {
            this.Initialize();
        }

        /// <summary>
        /// With no ItemName set, each signer is written under the default item element name for a
        /// string.
        /// </summary>
        [CollectionDataContract(Namespace = "")]
        public class SignerCollection : List<string>
        {
        }

        /// <summary>
        /// Each entry is written as a MalwareType element.
        /// </summary>
        [CollectionDataContract(Namespace="", ItemName="MalwareType")]
        public class MalwareTypesCollection : List<string>
        {
        }
    }
}
