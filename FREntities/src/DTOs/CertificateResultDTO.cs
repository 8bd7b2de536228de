/*
 * Records the result of checking a file's certificate: its category, subject name, process flags,
 * X509 chain status flags and optional WinVerifyTrust result. Both flag enums go into XML as lists
 * of names through the two Serialized properties. On deserialization those lists are only stored,
 * and they become flag values the first time ProcessFlags or ChainStatusFlags is read. IsTrusted
 * derives a verdict from the category and the process flags, and ToString returns the data
 * contract XML.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography.X509Certificates;
using ValteTra.Helper;
using ValteTra.NativeCode;
using FR.Entities.Enum;

namespace FR.Entities.DTOs
{
    [DataContract(Name = "CertificateResultDTO", Namespace = "")]
    public class CertificateResultDTO
    {
        CertificateProcessFlags? _ProcessFlags;
        X509ChainStatusFlags? _ChainStatusFlags;
        ProcessFlagCollection _ProcessFlagsColl;
        ChainStatusFlagCollection _ChainStatusFlagsColl;


        /// <summary>
        /// This public field has no DataMember attribute, so it is not part of the data contract.
        /// </summary>
        public List<System.Tuple<string, string>> SignerChain;

        [DataMember(EmitDefaultValue=false)]
        public WinVerifyTrustResult? WinVerifyTrustResult;

        public CertificateResultDTO(string path)
        {
            this.FilePath = path;
            this.Initialize();
        }

        /// <summary>
        /// The private setter still lets the data contract serializer fill in the path when it
        /// reads XML.
        /// </summary>
        [DataMember]
        public string FilePath { get; private set; }

        [DataMember(EmitDefaultValue = false)]
        public CertificateCategory? Category { get; set; }

        [DataMember(EmitDefaultValue=false)]
        public string SubjectCommonName { get; set; }

        /// <summary>
        /// Written from ProcessFlags; the setter only stores the incoming names, which
        /// ProcessFlags turns back into flags when first read.
        /// </summary>
        [DataMember(Name="ProcessFlags")]
        public ProcessFlagCollection ProcessFlagsSerialized
        {
            get
            {
                return new ProcessFlagCollection(EnumHelper.ToIEnumerableString(this.ProcessFlags));
            }
            set
            {
                this._ProcessFlagsColl = value;
            }
        }


        /// <summary>
        /// This uses the same scheme as ProcessFlagsSerialized. Each read builds a new name list
        /// from ChainStatusFlags, and a write only stores the list until ChainStatusFlags converts
        /// it on first read.
        /// </summary>
        [DataMember(Name="ChainStatusFlags")]
        public ChainStatusFlagCollection ChainStatusFlagsSerialized
        {
            get
            {
                return new ChainStatusFlagCollection(EnumHelper.ToIEnumerableString(this.ChainStatusFlags));
            }
            set
            {
                this._ChainStatusFlagsColl = value;
            }
        }

        /// <summary>
        /// True only for category Good or GoodRoot with the Verified flag plus at least one of the
        /// two local-data flags. For example, Good with Verified alone gives false. The property is
        /// not a data member, so it is recomputed rather than serialized.
        /// </summary>
        public bool IsTrusted
        {
            get
            {
                if (this.Category != null &&
                    this.ProcessFlags.HasValue &&
                    (this.Category == CertificateCategory.Good || this.Category == CertificateCategory.GoodRoot) &&
                    this.ProcessFlags.Value.HasFlag(CertificateProcessFlags.Verified) &&
                    (this.ProcessFlags.Value.HasFlag(CertificateProcessFlags.SubjectNameFoundLocalData) || this.ProcessFlags.Value.HasFlag(CertificateProcessFlags.ThumbprintFoundLocalData)))
                {
                    return true;
                }
                
                return false;
            }
        }

        public CertificateProcessFlags? ProcessFlags
        {
	        get 
	        {
                // The stored names are converted only while no flag value is cached and the list
                // is non-empty. Once a value exists, from the setter or an earlier read, the list
                // is ignored.
                if (this._ProcessFlagsColl != null && this._ProcessFlagsColl.Count > 0 && !this._ProcessFlags.HasValue)
                {
                    var enums = EnumHelper.GetEnumFromKey<CertificateProcessFlags>(this._ProcessFlagsColl);

                    // The first converted value seeds the result and every value is then ORed in;
                    // repeating the first value does no harm. Converted values A and B give A | B.
                    this._ProcessFlags = enums.FirstOrDefault();
                    enums.ToList().ForEach(i => this._ProcessFlags = this._ProcessFlags | i);
                }

                return this._ProcessFlags;
	        }
	        set 
	        {
                this._ProcessFlags = value;
	        }
        }

        public X509ChainStatusFlags? ChainStatusFlags
        {
            get
            {
                // Applies the same lazy conversion as ProcessFlags to the stored chain-status
                // names.
                if (this._ChainStatusFlagsColl != null && this._ChainStatusFlagsColl.Count > 0 && !this._ChainStatusFlags.HasValue)
                {
                    var enums = EnumHelper.GetEnumFromKey<X509ChainStatusFlags>(this._ChainStatusFlagsColl);

                    this._ChainStatusFlags = enums.FirstOrDefault();
                    enums.ToList().ForEach(i => this._ChainStatusFlags = this._ChainStatusFlags | i);

                }

                return this._ChainStatusFlags;
            }
            set
            {
                this._ChainStatusFlags = value;
            }
        }

        /// <summary>
        /// The data contract serializer does not run constructors, so this gives both name lists
        /// the empty starting value the constructor would set, before any member is read.
        /// </summary>
        [OnDeserializing]
        void OnDeserializing(StreamingContext context)
        {
            this.Initialize();
        }

        void Initialize()
        {
            this._ProcessFlagsColl = new ProcessFlagCollection();
            this._ChainStatusFlagsColl = new ChainStatusFlagCollection();
        }



        public string ToString(bool Indent)
        {
            return XMLHelper.DataContractSerialize(this, Indent);
        }

        public override string ToString()
        {
            return ToString(false);
        }

        /// <summary>
        /// ProcessFlags is read first, so names still pending from deserialization become flags
        /// before the new flag is ORed in. With no value yet, the new flag becomes the whole value.
        /// </summary>
        public void AddProcessFlag(CertificateProcessFlags flag)
        {
            if (this.ProcessFlags.HasValue)
            {
                this.ProcessFlags = this.ProcessFlags | flag;
            }
            else
            {
                this.ProcessFlags = flag;
            }
        }

        /// <summary>
        /// Makes each stored name serialize as a ProcessFlag element with no XML namespace.
        /// </summary>
        [CollectionDataContract(ItemName = "ProcessFlag", Namespace = "")]
        public class ProcessFlagCollection : List<string>
        {
            public ProcessFlagCollection(IEnumerable<string> flags)
                : base(flags)
            {
              
            }

            public ProcessFlagCollection()
            {
            }
        }

        [CollectionDataContract(ItemName = "ChainStatusFlag", Namespace = "")]
        public class ChainStatusFlagCollection : List<string>
        {
            public ChainStatusFlagCollection(IEnumerable<string> flags)
                : base(flags)
            {
              
            }

            public ChainStatusFlagCollection()
            {
            }
        }
    }
}
