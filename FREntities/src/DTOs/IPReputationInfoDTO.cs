/*
 * Holds the reputation verdict for an IP address as a data contract that serializes to XML through
 * XMLHelper. The constructor and the OnDeserializing hook both create an empty Location, so Assign
 * can copy location values into an object that already exists. Assign first copies the base
 * fields, then the IP fields, but only when the source is also an IPReputationInfoDTO.
 */
using System.Runtime.Serialization;
using ValteTra.Helper;
using FR.Entities.Core;
using ReputationProvider.Entities.TC.Enum;

namespace FR.Entities.DTOs
{
    [DataContract(Name="IPReputationInfo", Namespace="")]
    public class IPReputationInfoDTO : ReputationInfoDTOBase
    {
        /// <summary>
        /// Risk starts at -1 on construction; DataContractSerializer does not run constructors or
        /// field initializers.
        /// </summary>
        private double _Risk = -1;

        public IPReputationInfoDTO(string resource)
            : base(resource)
        {
            // Classification is kept as the string form of IPClassification.Bad, not as the enum.
            Classification = IPClassification.Bad.GetEnumStringAttribute();
            Initialize();
        }
        
        [DataMember(Order = 2)]
        public string Classification { get; set; }

        [DataMember(Order = 3)]
        public Severity Severity { get; set; }

        [DataMember(Order = 4)]
        public Confidence Confidence { get; set; }

        [DataMember(Order = 5)]
        public double Risk
        {
            get { return _Risk; }
            set { _Risk = value; }
        }

        /// <summary>
        /// EmitDefaultValue = false leaves these elements out at their default: null for the
        /// strings and Location, and 0 for Asn.
        /// </summary>
        [DataMember(Order = 6, EmitDefaultValue = false)]
        public string MalwareFamily { get; set; }

        [DataMember(Order = 7, EmitDefaultValue = false)]
        public IPLocation Location { get; set; }

        [DataMember(Order = 8, EmitDefaultValue = false)]
        public double Asn { get; set; }

        [DataMember(Order = 9, EmitDefaultValue = false)]
        public string AsOwner { get; set; }
        
        public string ToString(bool Indent)
        {
            return XMLHelper.DataContractSerialize(this, Indent);
        }

        public override string ToString()
        {
            return ToString(false);
        }

        /// <summary>
        /// Without this hook, Location would be null during deserialization, because the serializer
        /// skips the constructor. If the XML has no Location element, the object keeps an empty
        /// IPLocation.
        /// </summary>
        [OnDeserializing]
        void OnDeserializing(StreamingContext context)
        {
            Initialize();
        }

        private void Initialize()
        {
            Location = new IPLocation();
        }

        public override void Assign(ReputationInfoDTOBase other_)
        {
            base.Assign(other_);
            
            // The as cast gives null for null or for another subtype, and then only the base
            // fields are copied.
            var other = other_ as IPReputationInfoDTO;

            if (other != null)
            {
                Classification = other.Classification;
                Severity = other.Severity;
                Confidence = other.Confidence;
                Risk = other.Risk;
                MalwareFamily = other.MalwareFamily;

                // Each field is copied into this object's own IPLocation, so the two DTOs never
                // share one Location instance.
                Location.AreaCode = other.Location.AreaCode;
                Location.City = other.Location.City;
                Location.CountryCode = other.Location.CountryCode;
                Location.CountryName = other.Location.CountryName;
                Location.DmaCode = other.Location.DmaCode;
                Location.Latitude = other.Location.Latitude;
                Location.Longitude = other.Location.Longitude;
                Location.MetroCode = other.Location.MetroCode;
                Location.PostalCode = other.Location.PostalCode;
                Location.Region = other.Location.Region;

                Asn = other.Asn;
                AsOwner = other.AsOwner;
            }
        }

    }
}
