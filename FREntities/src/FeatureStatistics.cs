/*
 * Defines the data contract types of a reputation report: per-feature statistics, IP location,
 * similar files, a feature summary, a verdict with classification, confidence and risk, a URL
 * filter category and phishing details. Every type uses an empty XML namespace. Each has
 * ToString(bool), which returns XMLHelper's data contract serialization of the object, indented on
 * request. ToString() gives the unindented form.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using ValteTra.Helper;

namespace FR.Entities 
{
    /// <summary>
    /// No member sets EmitDefaultValue=false, so null strings still appear as nil elements and a
    /// Risk of 0 is written.
    /// </summary>
    [DataContract(Name="FeatureStatistics", Namespace="")]
    public class FeatureStatistics
    {
        [DataMember]
        public string FeatureName { get; set; }

        [DataMember]
        public string ResourceType { get; set; }

        [DataMember]
        public string Classification { get; set; }

        /// <summary>
        /// Confidence here is a plain string, while TCVerdictData uses an enum type for it.
        /// </summary>
        [DataMember]
        public string Confidence { get; set; }

        [DataMember]
        public double Risk { get; set; }

        [DataMember]
        public string Indication { get; set; }
        
        public string ToString(bool Indent)
        {
            return XMLHelper.DataContractSerialize(this, Indent);
        }

        public override string ToString()
        {
            return ToString(false);
        }
    }

    /// <summary>
    /// EmitDefaultValue=false drops empty values from the XML, meaning null strings and any number
    /// equal to 0. A Latitude of exactly 0.0 is therefore absent and reads back as 0.
    /// </summary>
    [DataContract(Name="IPLocation", Namespace="")]
    public class IPLocation
    {
        [DataMember(Order = 2, EmitDefaultValue = false)]
        public string CountryCode { get; set; }

        [DataMember(Order = 3, EmitDefaultValue = false)]
        public string CountryName { get; set; }

        [DataMember(Order = 4, EmitDefaultValue = false)]
        public string Region { get; set; }

        [DataMember(Order = 5, EmitDefaultValue = false)]
        public string City { get; set; }

        [DataMember(Order = 6, EmitDefaultValue = false)]
        public string PostalCode { get; set; }

        [DataMember(Order = 7, EmitDefaultValue = false)]
        public double Latitude { get; set; }

        [DataMember(Order = 8, EmitDefaultValue = false)]
        public double Longitude { get; set; }

        [DataMember(Order = 9, EmitDefaultValue = false)]
        public double DmaCode { get; set; }

        [DataMember(Order = 10, EmitDefaultValue = false)]
        public double AreaCode { get; set; }

        /// <summary>
        /// MetroCode shares Order 2 with CountryCode. Equal orders are written alphabetically, so
        /// MetroCode follows CountryCode and comes before CountryName.
        /// </summary>
        [DataMember(Order = 2, EmitDefaultValue = false)]
        public double MetroCode { get; set; }

        public string ToString(bool Indent)
        {
            return XMLHelper.DataContractSerialize(this, Indent);
        }

        public override string ToString()
        {
            return ToString(false);
        }
    }

    /// <summary>
    /// The contract name keeps its own spelling; changing the Name value changes the XML element
    /// and breaks readers expecting it.
    /// </summary>
    [DataContract(Name = "FileReleatedResources", Namespace = "")]
    public class FileRelatedResources
    {
        /// <summary>
        /// This count is set independently of SimilarFilesDetails; nothing here keeps it equal to
        /// that list's count.
        /// </summary>
        [DataMember(Order = 2)]
        public int SimilarFilesFound { get; set; }

        [DataMember(Order = 3)]
        public List<FilesSimilarDetail> SimilarFilesDetails { get; set; }

        public string ToString(bool Indent)
        {
            return XMLHelper.DataContractSerialize(this, Indent);
        }

        public override string ToString()
        {
            return ToString(false);
        }
    }

    /// <summary>
    /// Describes one similar file. SsdeepSimilarity is a plain integer and is written even when it
    /// is 0.
    /// </summary>
    [DataContract(Name = "FilesSimilarDetail", Namespace = "")]
    public class FilesSimilarDetail
    {
        [DataMember(Order = 2)]
        public string MD5 { get; set; }

        [DataMember(Order = 3)]
        public string SHA256 { get; set; }

        [DataMember(Order = 4)]
        public string Ssdeep { get; set; }

        [DataMember(Order = 5)]
        public string Classification { get; set; }

        [DataMember(Order = 6)]
        public int SsdeepSimilarity { get; set; }

        [DataMember(Order = 7)]
        public string FileType { get; set; }

        [DataMember(Order = 8)]
        public string MalwareFamily { get; set; }

        public string ToString(bool Indent)
        {
            return XMLHelper.DataContractSerialize(this, Indent);
        }

        public override string ToString()
        {
            return ToString(false);
        }
    }

    /// <summary>
    /// The three count properties are set separately from the feature sequences, and no code here
    /// derives the counts from them.
    /// </summary>
    [DataContract(Name="Summary", Namespace="")]
    public class SummaryData
    {
        [DataMember]
        public List<FeatureStatistics> FeaturesStatistics { get; set; }

        [DataMember]
        public IEnumerable<string> MaliciousFeatures { get; set; }

        [DataMember]
        public IEnumerable<string> Features { get; set; }

        [DataMember]
        public IEnumerable<string> BenignFeatures { get; set; }

        [DataMember]
        public int FeaturesCount { get; set; }

        [DataMember]
        public int MaliciousFeaturesCount { get; set; }

        [DataMember]
        public int BenignFeaturesCount { get; set; }

        public string ToString(bool Indent)
        {
            return XMLHelper.DataContractSerialize(this, Indent);
        }

        public override string ToString()
        {
            return ToString(false);
        }
    }

    /// <summary>
    /// The type has only the three-argument constructor. Deserialization bypasses it and fills the
    /// members directly.
    /// </summary>
    [DataContract(Name="TCVerdict", Namespace="")]
    public class TCVerdictData
    {
        /// <summary>
        /// Enum members serialize by name, so renaming an enum member changes the XML.
        /// </summary>
        [DataMember]
        public ReputationProvider.Entities.TC.Enum.FileClassification Classification { get; set; }
        [DataMember]
        public ReputationProvider.Entities.TC.Enum.Confidence Confidence { get; set; }
        [DataMember]
        public double Risk { get; set; }
        public TCVerdictData(ReputationProvider.Entities.TC.Enum.FileClassification classification,
                             ReputationProvider.Entities.TC.Enum.Confidence confidence,
                             double risk)
	    {
            Classification = classification;
            Confidence = confidence;
            Risk = risk;
	    }

        public string ToString(bool Indent)
        {
            return XMLHelper.DataContractSerialize(this, Indent);
        }

        public override string ToString()
        {
            return ToString(false);
        }
    }

    [DataContract(Name = "FilterCategory", Namespace = "")]
    public class URLFilterCategory
    {
        /// <summary>
        /// An ID of 0 is left out of the XML, and so is a null Name.
        /// </summary>
        [DataMember(Order = 2, EmitDefaultValue = false)]
        public int ID { get; set; }

        [DataMember(Order = 3, EmitDefaultValue = false)]
        public string Name { get; set; }

        public string ToString(bool Indent)
        {
            return XMLHelper.DataContractSerialize(this, Indent);
        }

        public override string ToString()
        {
            return ToString(false);
        }
    }

    /// <summary>
    /// Brand and Type are left out of the XML when null.
    /// </summary>
    [DataContract(Name = "URLPhishing", Namespace = "")]
    public class URLPhishing
    {
        [DataMember(Order = 2, EmitDefaultValue = false)]
        public string Brand { get; set; }

        [DataMember(Order = 3, EmitDefaultValue = false)]
        public string Type { get; set; }

        public string ToString(bool Indent)
        {
            return XMLHelper.DataContractSerialize(this, Indent);
        }

        public override string ToString()
        {
            return ToString(false);
        }
    }
}
